using System.Text.Json;

namespace TorneVex;

internal sealed record CompanionRelease(Version Version, string Label, string Url, string Notes)
{
    internal static Version Normalize(string value)
    {
        var versionPart = value.Split('-')[0];
        if (!Version.TryParse(versionPart, out var version))
        {
            throw new InvalidDataException("Invalid application version.");
        }

        return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
    }

    internal static CompanionRelease Parse(byte[] data)
    {
        try
        {
            // Every failure, including missing properties and wrong JSON types, is rethrown as
            // InvalidDataException, so callers handle a single type.
            return ParseCore(data);
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("The Companion update information is invalid.", ex);
        }
    }

    private static CompanionRelease ParseCore(byte[] data)
    {
        using var document = JsonDocument.Parse(data);
        var root = document.RootElement;
        var versionText = root.GetProperty("version").GetString();
        var downloadUrl = root.GetProperty("downloadUrl").GetString();
        // A missing or null downloadUrl throws here and is wrapped by Parse.
        var downloadUri = new Uri(downloadUrl!, UriKind.Absolute);
        // Every check must pass. The size limit is 512 * 1024 * 1024 = 536,870,912 bytes, and the
        // hash must be exactly 64 lowercase hex characters.
        if (root.GetProperty("schemaVersion").GetInt32() != 1 ||
            root.GetProperty("product").GetString() != "PelneNo Companion" ||
            downloadUri.Scheme != Uri.UriSchemeHttps ||
            downloadUri.Host != "updates.example" ||
            !downloadUri.IsDefaultPort ||
            !string.IsNullOrEmpty(downloadUri.UserInfo) ||
            !System.Text.RegularExpressions.Regex.IsMatch(downloadUri.AbsolutePath, "^/downloads/companion/PelneNo-Companion-[0-9.]+[.]exe$") ||
            downloadUri.Query.Length != 0 ||
            downloadUri.Fragment.Length != 0 ||
            !System.Text.RegularExpressions.Regex.IsMatch(root.GetProperty("sha256").GetString() ?? "", "^[a-f0-9]{64}$") ||
            root.GetProperty("bytes").GetInt64() is < 1 or > 512 * 1024 * 1024)
        {
            throw new InvalidDataException("The Companion update information is invalid.");
        }

        var notes = root.TryGetProperty("releaseNotes", out var notesElement)
            ? notesElement.GetString() ?? ""
            : "";
        // Label keeps the raw version text while Version is normalized for comparison. Control
        // characters are removed from the notes before they are cut to 500 characters.
        return new CompanionRelease(
            Normalize(versionText!),
            versionText!,
            downloadUrl!,
            new string(notes.Where(c => !char.IsControl(c)).Take(500).ToArray()));
    }
}
