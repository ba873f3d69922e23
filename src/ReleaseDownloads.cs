namespace TorneVex;

/// <summary>
/// HTTP for Check for Updates.
/// </summary>
internal static class ReleaseDownloads
{
    /// <summary>
    /// Redirects are not followed, so the answer comes from the requested host itself.
    /// </summary>
    internal static HttpClient CreateClient() => new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// The body of a successful GET. A body over maxBytes throws InvalidDataException as soon as
    /// the limit is passed; a failure status throws HttpRequestException.
    /// </summary>
    internal static async Task<byte[]> ReadAsync(HttpClient client, string url, int maxBytes, CancellationToken cancellation)
    {
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadAsStreamAsync();
        using var data = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, cancellation)) > 0)
        {
            if (data.Length + read > maxBytes) throw new InvalidDataException("The download is larger than " + maxBytes + " bytes.");
            data.Write(buffer, 0, read);
        }
        return data.ToArray();
    }
}
