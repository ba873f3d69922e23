/*
 * Turns per-minute display count files into per-competition, per-day reports and posts them to a
 * reporting service with a bearer key. Settings and the upload queue live in one State object,
 * saved encrypted for the current Windows user. Start must run first to load that state and start
 * the timer. Configure checks and swaps in a new state and writes or removes a gate file naming
 * the owner, the current epoch, the competitions and the hashed display ids. Each tick refreshes
 * the gate, then at most every ten minutes builds snapshots on a worker thread, queues the changed
 * ones and uploads them in order.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorneVex;

internal sealed partial class MeetSummarySharing : IDisposable
{
    private readonly string environment, root, preference;
    /// <summary>
    /// Returns the local server id and display names; it is read again on every Configure and every
    /// tick.
    /// </summary>
    private readonly Func<(Guid Server,string[] Displays)> venue;
    private readonly HttpClient http;
    /// <summary>
    /// Ticks once a minute; uploads are throttled separately through nextUpload.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 60_000 };
    /// <summary>
    /// Configure replaces this source, so cancelling it abandons an in-flight tick that still holds
    /// the previous state.
    /// </summary>
    private CancellationTokenSource lifetime = new();
    private State state = new();
    /// <summary>
    /// Parsed count files, keyed by path; a file already parsed is not read again while this object
    /// lives.
    /// </summary>
    private readonly Dictionary<string, SummaryReceipt> readReceipts = new();
    /// <summary>
    /// Set when saved settings could not be read, so that Configure refuses instead of overwriting
    /// them with defaults.
    /// </summary>
    private bool busy, loadFailed;
    private DateTimeOffset nextUpload;
    internal bool Enabled => state.Enabled;
    internal bool HasKey => state.Token.Length > 0;
    internal IReadOnlyList<SummaryMeet> Meets => state.Meets;
    internal string Status { get; private set; } = "Sharing is off.";

    internal MeetSummarySharing(string folder, Func<(Guid Server,string[] Displays)> venue,
        string? storage = null, HttpMessageHandler? handler = null)
    {
        // Only the exact folder name "Live" selects live; any other value, including null, selects
        // beta.
        environment = folder == "Live" ? "live" : "beta";
        this.venue = venue;
        // Redirects are refused, requests time out after 15 seconds, and a response body over 4 KB
        // fails the request.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) {
            Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 4 * 1024 };
        // When storage is given, both the count data and the settings file are kept under that one
        // folder.
        root = storage ?? Path.Combine("C:\\ProScore5\\Server\\PelneNoData\\MeetSummary", environment);
        preference = storage is null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelneNo Companion", $"meet-summary-{environment}.bin")
            : Path.Combine(storage, "settings.bin");
        timer.Tick += async (_,_) => await TickAsync();
    }

    /// <summary>
    /// Returns an empty string when the file is absent or its Token is JSON null; the decrypted
    /// bytes are zeroed after parsing.
    /// </summary>
    internal static string ReadSavedInstallationKey()
    {
        string path = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "PelneNo Companion", "beacon-history.bin");
        if (!File.Exists(path)) return "";
        byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        try { using JsonDocument document = JsonDocument.Parse(data); return document.RootElement
            .GetProperty("Token").GetString() ?? ""; }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    internal void Start()
    {
        try
        {
            // Without a settings file the defaults stay in place: disabled, no key, and a fresh
            // owner id.
            if (File.Exists(preference))
            {
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(preference), null,
                    DataProtectionScope.CurrentUser);
                // A file that deserializes to null counts as corrupt.
                try { state = JsonSerializer.Deserialize<State>(data) ?? throw new InvalidDataException(); }
                finally { CryptographicOperations.ZeroMemory(data); }
            }
            // If loading throws, this line is skipped, so the timer never starts and loadFailed
            // blocks Configure.
            timer.Start();
            if (Enabled) _ = TickAsync();
        }
        catch (Exception ex) when (Recoverable(ex))
        {
            loadFailed = true; Status = "Cannot read saved Meet Summary settings.";
        }
    }

    /// <summary>
    /// Only these exception types are absorbed by Start and TickAsync; any others propagate.
    /// </summary>
    private static bool Recoverable(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or JsonException or CryptographicException
        or InvalidDataException or InvalidOperationException or HttpRequestException
        or OperationCanceledException or TimeZoneNotFoundException;

    private void Save(State value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(preference)!);
        byte[] source = JsonSerializer.SerializeToUtf8Bytes(value);
        // Writing to a temp file and then moving it over the target avoids leaving a half-written
        // settings file.
        try { File.WriteAllBytes(preference + ".tmp",
                ProtectedData.Protect(source, null, DataProtectionScope.CurrentUser));
            File.Move(preference + ".tmp", preference, true); }
        finally { CryptographicOperations.ZeroMemory(source); }
    }

    internal void Configure(bool enable, string token, SummaryMeet? meet)
    {
        if (loadFailed) throw new InvalidOperationException(Status);
        var local = venue();
        // Deep copy through a JSON round-trip, so a failed check leaves the live state untouched.
        State value = JsonSerializer.Deserialize<State>(JsonSerializer.Serialize(state))!;
        if (enable)
        {
            // The local server must be known and must match the server this state was first bound
            // to.
            if (local.Server == Guid.Empty || (value.Server != Guid.Empty && value.Server != local.Server))
                throw new InvalidOperationException("Connect Companion to this PC’s ProScore server before enabling reporting.");
            // Each off-to-on switch adds a new epoch; old epochs are kept and still read by
            // Snapshots.
            if (!value.Enabled) value.Epochs.Add(Guid.NewGuid());
            // An empty token keeps the saved key.
            if (token.Length > 0) value.Token = token;
            if (!BeaconHistorySharing.ValidToken(value.Token))
                throw new InvalidOperationException("Enter the reporting key issued for this installation.");
            // A competition already listed, matched by LocalId, is ignored; a new one needs a 1–9
            // digit id without a leading zero, a trimmed name of 1–160 characters with no control
            // characters, and one of the three programs.
            if (meet is not null && !value.Meets.Any(m => m.LocalId == meet.LocalId))
            {
                if (!LocalCompetition().IsMatch(meet.LocalId) ||
                    meet.Name.Trim().Length is < 1 or > 160 || meet.Name.Any(char.IsControl) ||
                    meet.Program is not ("men" or "women" or "both"))
                    throw new InvalidOperationException("Choose a valid competition from ProScore.");
                value.Meets.Add(meet);
            }
            if (value.Meets.Count == 0) throw new InvalidOperationException("Choose a competition to report.");
            value.Server = local.Server;
        }
        value.Enabled = enable;
        // Runs before disabling or saving, so a gate owned by another profile stops the change
        // with nothing altered.
        ValidateOwnership();
        if (!enable) RemoveGate();
        Save(value);
        // Cancels only after Save succeeds, so a failed save keeps the old state and its running
        // tick.
        lifetime.Cancel(); lifetime.Dispose(); lifetime = new CancellationTokenSource();
        // MinValue makes the next tick upload immediately.
        state = value; nextUpload = DateTimeOffset.MinValue;
        Status = enable ? "Sharing enabled. Waiting for visible display activity." : "Sharing is off.";
        if (enable) { WriteGate(local.Displays); _ = TickAsync(); }
    }

    private string Gate => Path.Combine(root, "sharing.ini");
    private void ValidateOwnership()
    {
        // A missing gate passes; an existing one must contain this state's owner line.
        if (File.Exists(Gate) && !File.ReadLines(Gate).Contains("owner=" + state.Owner.ToString("N")))
            throw new InvalidOperationException("Another Windows reporting profile owns this server’s Meet Summary collection.");
    }
    private void RemoveGate() { if (File.Exists(Gate)) File.Delete(Gate); }
    private void WriteGate(string[] displays)
    {
        ValidateOwnership(); Directory.CreateDirectory(root);
        var lines = new List<string> { "owner=" + state.Owner.ToString("N"),
            "epoch=" + state.Epochs[^1].ToString("N"),
            "meets=" + string.Join(",", state.Meets.Select(m => m.LocalId)) };
        // Names are filtered to 1–64 safe characters, de-duplicated and sorted so that the file
        // content is stable between ticks.
        foreach (string display in displays.Where(d => FileDisplay().IsMatch(d)).Distinct().Order())
            lines.Add("display." + display.ToLowerInvariant() +
                "=" + BeaconHistorySample.ScopeId(state.Server, "display", display).ToString("N"));
        string next = string.Join("\r\n", lines) + "\r\n";
        // Identical content is not rewritten.
        if (File.Exists(Gate) && File.ReadAllText(Gate) == next) return;
        File.WriteAllText(Gate + ".tmp", next, new UTF8Encoding(false)); File.Move(Gate + ".tmp", Gate, true);
    }

    /// <summary>
    /// Builds one report per competition and local day from every epoch's count files, returning
    /// only reports whose fingerprint is neither delivered nor already queued for that key.
    /// </summary>
    private List<Pending> Snapshots(State current, bool? reachable, CancellationToken ct)
    {
        var receipts = new List<SummaryReceipt>();
        foreach (Guid epoch in current.Epochs)
        {
            string directory = Path.Combine(root, epoch.ToString("N"));
            if (!Directory.Exists(directory)) continue;
            foreach (string file in Directory.EnumerateFiles(directory, "*.count"))
            {
                ct.ThrowIfCancellationRequested();
                if (!readReceipts.TryGetValue(file, out SummaryReceipt receipt))
                    readReceipts[file] = receipt = SummaryReceipt.Parse(File.ReadAllText(file));
                receipts.Add(receipt);
            }
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Each non-empty Manual value stays only on its earliest receipt, with ties broken by meet
        // id; e.g. the same value at minute 5 for meet 2 and minute 3 for meet 1 survives only on
        // the minute-3 receipt.
        Dictionary<string, SummaryReceipt> firstPlay = receipts.Where(r => r.Manual.Length > 0)
            .GroupBy(r => r.Manual).ToDictionary(g => g.Key, g => g.OrderBy(r => r.Minute)
                .ThenBy(r => r.Meet, StringComparer.Ordinal).First());
        receipts = receipts.Select(r => r.Manual.Length > 0 &&
            (firstPlay[r.Manual].Minute != r.Minute || firstPlay[r.Manual].Meet != r.Meet) ? r with { Manual = "" } : r).ToList();
        var pending = new List<Pending>();
        // Stored kinds come first; TryAdd in minute order then fixes each new meet/display pair to
        // its earliest kind, and every receipt is rewritten to use that kind.
        var kinds = new Dictionary<string, string>(current.DisplayKinds);
        foreach (SummaryReceipt receipt in receipts.OrderBy(r => r.Minute).ThenBy(r => r.Kind, StringComparer.Ordinal))
            kinds.TryAdd(receipt.Meet + "/" + receipt.Display.ToString("N"), receipt.Kind);
        receipts = receipts.Select(r => r with {
            Kind = kinds[r.Meet + "/" + r.Display.ToString("N")] }).ToList();
        foreach (SummaryMeet meet in current.Meets)
        {
            // An unknown zone throws TimeZoneNotFoundException, which aborts the whole tick.
            TimeZoneInfo zone = TimeZoneConverter.TZConvert.GetTimeZoneInfo(meet.Zone);
            foreach (var days in receipts.Where(r => r.Meet == meet.LocalId)
                         .GroupBy(r => MeetSummaryReport.Day(r.Minute, zone)))
            {
                string key = meet.LocalId + "/" + days.Key.ToString("yyyy-MM-dd");
                // A fresh id per build; the server must echo it back as report_id before the
                // report counts as delivered.
                Guid id = Guid.NewGuid();
                var report = MeetSummaryReport.Build(current.Server, meet, environment, days.Key,
                    days.ToList(), now, id, reachable);
                // An older queued report for the same key is kept; only an exact key and
                // fingerprint match is skipped.
                if (current.Delivered.GetValueOrDefault(key) != report.Fingerprint &&
                    !current.Pending.Any(p => p.Key == key && p.Fingerprint == report.Fingerprint))
                    pending.Add(new Pending(key, report.Fingerprint, report.Body, id));
            }
        }
        return pending;
    }

    /// <summary>
    /// Clears the throttle, but is still ignored while another tick is busy or sharing is off.
    /// </summary>
    internal Task SendNowAsync() { nextUpload = DateTimeOffset.MinValue; return TickAsync(); }
    private async Task TickAsync()
    {
        if (busy || !Enabled) return;
        // Captures the token and state before the first await so a concurrent Configure cannot mix
        // two states in one run.
        CancellationToken ct = lifetime.Token; State current = state; busy = true;
        try
        {
            var local = venue();
            // The gate is refreshed every minute, but only while the same server is visible with
            // displays.
            if (local.Server == current.Server && local.Displays.Length > 0) WriteGate(local.Displays);
            if (DateTimeOffset.UtcNow < nextUpload) return;
            // Set before any work, so a failed run also waits ten minutes unless SendNowAsync is
            // called.
            nextUpload = DateTimeOffset.UtcNow.AddMinutes(10);
            List<Pending> snapshots = await Task.Run(() => Snapshots(
                current, local.Server == current.Server ? true : null, ct), ct);
            ct.ThrowIfCancellationRequested();
            // Records each reported display's type so later snapshots keep reusing it.
            foreach (Pending prepared in snapshots)
            {
                string meet = prepared.Key.Split('/')[0];
                using JsonDocument document = JsonDocument.Parse(prepared.Body);
                foreach (JsonElement display in document.RootElement.GetProperty("displays").EnumerateArray())
                    current.DisplayKinds.TryAdd(meet + "/" +
                        display.GetProperty("display_id").GetGuid().ToString("N"),
                        display.GetProperty("display_type").GetString()!);
            }
            // Queued reports are saved before sending so they survive a restart.
            current.Pending.AddRange(snapshots); Save(current);
            while (current.Pending.Count > 0)
            {
                // Reports are sent oldest first and each success is saved at once.
                ct.ThrowIfCancellationRequested(); Pending pending = current.Pending[0];
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    "https://pelneno.example/companion/reporting/api/v1/reports");
                request.Headers.Authorization = new("Bearer", current.Token);
                request.Content = new StringContent(pending.Body, Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await http.SendAsync(request, ct);
                ct.ThrowIfCancellationRequested();
                // Any other status leaves the report at the head of the queue and ends the run.
                if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.Created))
                {
                    Status = $"Upload returned HTTP {(int)response.StatusCode}. {current.Pending.Count} reports pending.";
                    return;
                }
                using JsonDocument accepted = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct));
                ct.ThrowIfCancellationRequested();
                // A missing or mismatched report_id throws and leaves the report queued.
                if (!accepted.RootElement.TryGetProperty("report_id", out JsonElement id) ||
                    !id.TryGetGuid(out Guid receipt) || receipt != pending.Id) throw new InvalidDataException();
                current.Delivered[pending.Key] = pending.Fingerprint;
                current.Pending.RemoveAt(0); Save(current);
            }
            Status = $"{DateTime.Now:t} · {current.Delivered.Count} competition days reported. Next check in 10 minutes.";
        }
        catch (Exception ex) when (Recoverable(ex)) {
            // A cancellation caused by Configure or Dispose leaves the status text as they set it.
            if (!ct.IsCancellationRequested)
                Status = "Meet Summary check interrupted. Local counts are retained for retry.";
        }
        finally { busy = false; }
    }

    public void Dispose() { timer.Dispose(); lifetime.Cancel(); lifetime.Dispose(); http.Dispose(); }

    private sealed class State
    {
        /// <summary>
        /// Generated once for a new state and then persisted; it identifies this profile in the
        /// gate file.
        /// </summary>
        public Guid Owner { get; set; } = Guid.NewGuid();
        public bool Enabled { get; set; }
        public Guid Server { get; set; }
        public string Token { get; set; } = "";
        public List<Guid> Epochs { get; set; } = new();
        public List<SummaryMeet> Meets { get; set; } = new();
        public Dictionary<string, string> DisplayKinds { get; set; } = new();
        /// <summary>
        /// Maps a competition-day key to the fingerprint of its last accepted report.
        /// </summary>
        public Dictionary<string, string> Delivered { get; set; } = new();
        public List<Pending> Pending { get; set; } = new();
    }
    private sealed record Pending(string Key, string Fingerprint, string Body, Guid Id);
    /// <summary>
    /// A new Regex is built on every call.
    /// </summary>
    private static Regex LocalCompetition() => new(@"\A[1-9][0-9]{0,8}\z");
    private static Regex FileDisplay() => new(@"\A[A-Za-z0-9_.-]{1,64}\z");
}
