/*
 * Gathers history samples from Beacons found on the network and uploads them one by one to a
 * reporting endpoint with a bearer token. The enrollment holds the token, start time, queue of
 * pending sample JSON strings and LAN-IP choice. It is kept on disk encrypted for the current
 * Windows user and rewritten after every queue change, so a restart resumes the queue. Start loads
 * it and Configure replaces or clears it; both then start a two-minute timer whose ticks run
 * CollectAsync. Each pass first drains the queue, then reads new samples from reachable Beacons,
 * then drains again. The busy flag keeps passes from overlapping, and the lifetime token lets
 * Configure and Dispose cancel one in progress.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorneVex;

internal sealed class BeaconHistorySharing : IDisposable {
    private readonly string path;
    private readonly Func<CancellationToken, Task<IReadOnlyList<UtilityBeacon>>> discover;
    private readonly Func<Guid, string, string, CancellationToken, Task<Guid[]>> resolveMeets;
    internal const int CheckIntervalMinutes = 2;
    /// <summary>
    /// 2 × 60,000 gives a tick every 120,000 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = CheckIntervalMinutes * 60_000 };
    /// <summary>
    /// Redirects are not followed, so a redirect reply is a non-success status in DeliverAsync;
    /// replies over 4096 bytes or slower than 12 s fail the pass.
    /// </summary>
    private readonly HttpClient upload;
    private CancellationTokenSource lifetime = new();
    private Enrollment? enrollment;
    /// <summary>
    /// Set for the whole of a pass; a tick or call arriving meanwhile returns at once rather than
    /// queuing.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Beacons from the latest discovery, keyed by device id ignoring case.
    /// </summary>
    private readonly Dictionary<string, UtilityBeacon> lastReachable = new(StringComparer.OrdinalIgnoreCase);

    internal bool ShareLanIp => enrollment?.ShareLanIp == true;
    internal bool Enabled => enrollment is not null;
    internal string Status { get; private set; } = "Sharing is off.";

    /// <summary>
    /// \A and \z anchor the whole string, so "cr1_" plus exactly 64 lowercase hex digits passes,
    /// while uppercase digits or a trailing newline fail.
    /// </summary>
    internal static bool ValidToken(string value) => Regex.IsMatch(value, "\\Acr1_[0-9a-f]{64}\\z");

    internal BeaconHistorySharing(
        Func<Guid, string, string, CancellationToken, Task<Guid[]>> resolveMeets,
        string? settingsPath = null,
        Func<CancellationToken, Task<IReadOnlyList<UtilityBeacon>>>? discover = null,
        HttpMessageHandler? handler = null) {
        path = settingsPath ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneNo Companion", "beacon-history.bin");
        this.discover = discover ?? BeaconUtilitiesClient.DiscoverAsync;
        upload = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) {
            Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 4096
        };
        this.resolveMeets = resolveMeets;
        // Any exception inside CollectAsync is caught there, so this async handler does not throw.
        timer.Tick += async (_, _) => await CollectAsync();
    }

    internal void Start() {
        try {
            if (!File.Exists(path)) return;
            // Decryption works only for the same Windows user; another user's file throws
            // CryptographicException and lands in the paused status below.
            byte[] read = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            try {
                var state = JsonSerializer.Deserialize<Enrollment>(read);
                // A saved file missing its queue deserializes with Pending null and is rejected
                // rather than loaded.
                if (state is null || !ValidToken(state.Token) || state.Pending is null) throw new InvalidDataException();
                enrollment = state;
                Status = "Sharing enabled.";
            } finally { CryptographicOperations.ZeroMemory(read); }
            // Reached only after a valid load; on any caught failure enrollment stays null and no
            // timer runs.
            timer.Start();
            _ = CollectAsync();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidDataException) {
            Status = "Sharing paused. Open Beacon History to re-enter the reporting key.";
        }
    }

    internal void Configure(bool enabled, string token, bool shareLanIp = false) {
        Enrollment? next = null;
        // An empty token with an existing enrollment keeps the token and only changes the LAN-IP
        // choice; an unchanged choice returns without restarting anything.
        if (enabled && token.Length == 0 && enrollment is { } existing) {
            if (existing.ShareLanIp == shareLanIp) return;
            // Turning the choice off strips addresses from already queued samples; turning it on
            // leaves them without one.
            List<string> pending = shareLanIp ? existing.Pending.ToList()
                : existing.Pending.Select(BeaconHistorySample.WithoutLanIp).ToList();
            next = existing with { ShareLanIp = shareLanIp, Pending = pending };
        } else if (enabled) {
            if (!ValidToken(token)) throw new InvalidDataException("Enter the installation reporting key.");
            // A new key starts an empty queue, and Since marks the lower bound handed to every
            // sample read later.
            next = new Enrollment(token, DateTimeOffset.UtcNow, [], shareLanIp);
        }
        // Deleting a missing file does not throw, but a missing folder does, hence the narrow
        // catch.
        if (next is null) {
            // clear also the atomic write's scratch file; it holds the same enrollment token
            try {
                File.Delete(path + ".tmp");
                File.Delete(path);
            } catch (DirectoryNotFoundException) { }
        } else Persist(next);
        timer.Stop();
        // Cancels a pass in progress; its cancellation ends quietly. That pass still holds busy,
        // so the CollectAsync call below may return at once and the next tick does the work.
        lifetime.Cancel(); lifetime.Dispose(); lifetime = new();
        lastReachable.Clear();
        enrollment = next;
        Status = Enabled ? "Sharing enabled." : "Sharing is off.";
        if (Enabled) {
            timer.Start();
            _ = CollectAsync();
        }
    }

    private void Persist(Enrollment state) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(state);
        string scratch = path + ".tmp";
        try {
            // The scratch file is moved over the target in one step, so a failed write leaves the
            // old file intact; finally removes the scratch file if the move never happened.
            File.WriteAllBytes(scratch, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
            File.Move(scratch, path, overwrite: true);
        } finally {
            CryptographicOperations.ZeroMemory(json);
            if (File.Exists(scratch)) File.Delete(scratch);
        }
    }

    private async Task<string?> ReadAsync(UtilityBeacon beacon, DateTimeOffset since, CancellationToken ct) {
        // A null result means this Beacon is skipped for the pass, not an error.
        if (!BeaconHistorySample.ValidDevice(beacon.Id)) return null;
        using var client = new BeaconManagementClient(beacon, null, 47780, TimeSpan.FromSeconds(12));
        if (!client.HasCredential) return null;
        JsonElement status = await client.SendAsync(new { action = "status" }, ct);
        BeaconDiagnosticsReport.EnsureSupported(status);
        JsonElement report = await client.SendAsync(new { action = "diagnostics", hours = 24 }, ct);
        DateTimeOffset now = DateTimeOffset.UtcNow;

        JsonElement running = status.GetProperty("assignment"), file = report.GetProperty("assignment");
        string display = BeaconHistorySample.Field(file, "displayId");
        string environment = BeaconHistorySample.Field(file, "environment");
        Guid? server = null;
        // The server id is used only when the running assignment agrees with the diagnostics
        // assignment: same non-empty display id, environment equal to scriptFolder, and not
        // released. Otherwise server stays null and no meets are looked up.
        if (Guid.TryParse(BeaconHistorySample.Field(running, "serverId"), out Guid serverId) && serverId != Guid.Empty
            && !string.IsNullOrEmpty(display) && display == BeaconHistorySample.Field(running, "displayId")
            && environment == BeaconHistorySample.Field(running, "scriptFolder")
            && (!running.TryGetProperty("released", out JsonElement released) || released.ValueKind != JsonValueKind.True))
            server = serverId;
        Guid[] meets = server is { } id ? await resolveMeets(id, environment, display, ct) : [];
        ct.ThrowIfCancellationRequested();

        string sample = BeaconHistorySample.Create(beacon.Id, report, status, server, display, meets, since, now);
        // The address is added according to the choice at read time.
        return ShareLanIp ? BeaconHistorySample.WithLanIp(sample, beacon.Address) : sample;
    }

    private async Task CollectAsync() {
        // The pass works on this enrollment object; if Configure swaps it, the old pass continues
        // only until its token is cancelled.
        if (busy || enrollment is not { } current) return;
        busy = true;
        CancellationToken ct = lifetime.Token;
        try {
            IReadOnlyList<UtilityBeacon> reachable = await discover(ct);
            ct.ThrowIfCancellationRequested();
            // The latest discovery's address replaces the one stored for the same device.
            foreach (UtilityBeacon beacon in reachable)
                lastReachable[beacon.Id] = beacon;
            // Ids gone from this discovery are dropped; ToList snapshots them so removal does not
            // disturb the enumeration.
            foreach (string id in lastReachable.Keys.Except(reachable.Select(b => b.Id), StringComparer.OrdinalIgnoreCase).ToList())
                lastReachable.Remove(id);

            // The existing queue must drain first; a refusing server stops the pass before any new
            // reads.
            if (!await DeliverAsync(current, ct)) return;
            foreach (UtilityBeacon beacon in lastReachable.Values.ToArray()) {
                // Reading stops once the queue holds MaxSamples entries.
                if (current.Pending.Count >= BeaconHistorySample.MaxSamples) break;
                ct.ThrowIfCancellationRequested();
                string? observed = await ReadAsync(beacon, current.Since, ct);
                // An identical string already queued is not added twice.
                if (observed is null || current.Pending.Contains(observed)) continue;
                current.Pending.Add(observed);
                // Saved after every addition, so a crash loses at most the sample being read.
                Persist(current);
            }
            // A pass that delivered everything clears the notice of an earlier failed one.
            if (await DeliverAsync(current, ct)) Status = "Sharing enabled.";
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
        } catch (Exception ex) {
            // An outage, an unreachable Beacon or an unexpected reply ends the pass; the queue
            // stays for the next one.
            Status = $"Beacon History check interrupted ({ex.Message}). {current.Pending.Count} samples pending.";
        } finally { busy = false; }
    }

    private async Task<bool> DeliverAsync(Enrollment current, CancellationToken ct) {
        // Oldest sample first, one request each; a sample leaves the queue only after the server
        // accepts it.
        while (current.Pending.Count > 0) {
            ct.ThrowIfCancellationRequested();
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://reporting.example/companion/reporting/api/v1/beacon-history");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.Token);
            request.Content = new StringContent(current.Pending[0], Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await upload.SendAsync(request, ct);
            ct.ThrowIfCancellationRequested();
            // Any other status, including redirects, keeps the queue and reports false with the
            // pending count.
            if (response.StatusCode is not HttpStatusCode.OK and not HttpStatusCode.Created) {
                Status = $"Upload returned HTTP {(int)response.StatusCode}. {current.Pending.Count} samples pending.";
                return false;
            }
            using JsonDocument result = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct));
            ct.ThrowIfCancellationRequested();
            string? uploadState = BeaconHistorySample.Field(result.RootElement, "status");
            // "already_accepted" counts as success so a resend after a lost reply does not block
            // the queue; any other body throws and is reported by CollectAsync.
            if (uploadState is not "accepted" and not "already_accepted") throw new InvalidDataException();
            current.Pending.RemoveAt(0);
            Persist(current);
        }
        return true;
    }

    /// <summary>
    /// Pending is mutated in place by passes and persisted with the rest of the record.
    /// </summary>
    private sealed record Enrollment(string Token, DateTimeOffset Since, List<string> Pending, bool ShareLanIp = false);
    /// <summary>
    /// Cancelling lifetime ends a pass in progress before the HTTP client is released.
    /// </summary>
    public void Dispose() { timer.Dispose(); lifetime.Cancel(); lifetime.Dispose(); upload.Dispose(); }
}
