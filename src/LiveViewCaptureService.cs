using System.Drawing.Imaging;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TorneVex;

/// <summary>
/// While connected, asks the server every 2 s which of this PC's open displays have live viewers
/// and posts a JPEG of each one's monitor. A failed round is dropped and the next round retries.
/// </summary>
internal sealed class LiveViewCaptureService : IDisposable
{
    private readonly string deviceId;
    private readonly Func<string?> apiRoot;
    private readonly Func<List<DeviceDisplayAssignment>> assignments;
    private readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(5) };
    private CancellationTokenSource? running;

    public LiveViewCaptureService(string deviceId, Func<string?> apiRoot, Func<List<DeviceDisplayAssignment>> assignments)
    {
        this.deviceId = deviceId;
        this.apiRoot = apiRoot;
        this.assignments = assignments;
    }

    public void Start()
    {
        if (running is not null) return;
        running = new CancellationTokenSource();
        _ = RunAsync(running.Token);
    }

    public void Stop()
    {
        running?.Cancel();
        running = null;
    }

    public void Dispose()
    {
        Stop();
        client.Dispose();
    }

    /// <summary>
    /// Started from the UI thread, so apiRoot and assignments are read there; only the capture
    /// runs on the thread pool.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                if (apiRoot() is { } root) await CaptureRoundAsync(root, cancellation);
            }
            catch (Exception)
            {
                // Server unreachable, bad answer or capture failure: the next round retries.
            }
            try
            {
                await Task.Delay(2000, cancellation);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private async Task CaptureRoundAsync(string root, CancellationToken cancellation)
    {
        var device = Uri.EscapeDataString(deviceId);
        using var response = await client.GetAsync($"{root}liveview_requests_v1.nxscript?device={device}", cancellation);
        response.EnsureSuccessStatusCode();
        using var requests = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var preferences = assignments();
        foreach (var displayId in requests.RootElement.GetProperty("displays").EnumerateArray().Select(item => item.GetString() ?? ""))
        {
            // Only displays opened from this PC have a monitor preference here.
            var preference = preferences.FirstOrDefault(item =>
                string.Equals(item.DisplayId, displayId, StringComparison.OrdinalIgnoreCase));
            if (preference is null) continue;
            var screen = Screen.AllScreens.FirstOrDefault(item =>
                string.Equals(item.DeviceName, preference.MonitorDeviceName, StringComparison.OrdinalIgnoreCase)) ?? Screen.PrimaryScreen;
            var bounds = screen.Bounds;
            var frame = await Task.Run(() => Capture(bounds), cancellation);
            using var content = new ByteArrayContent(frame);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            using var posted = await client.PostAsync(
                $"{root}liveview_frame_v1.nxscript?device={device}&display={Uri.EscapeDataString(displayId)}",
                content, cancellation);
            posted.EnsureSuccessStatusCode();
        }
    }

    private static byte[] Capture(Rectangle bounds)
    {
        using var bitmap = new Bitmap(bounds.Width, bounds.Height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Jpeg);
        return stream.ToArray();
    }
}
