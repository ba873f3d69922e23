// Stands in for the Beacon device (a small networked scoreboard player): its saved state, its power
// cycle (online, rebooting, off) and its "monitor", which is this program's log (pairing codes,
// factory-reset codes and the identify banner are printed there as "MONITOR: ...").
// Usage: Beacon --state DIR --id beacon-0a1b2c3d --name "Beacon 1" --address 10.77.0.21
//   [--bluetooth-port 47790] [--peer HOST:PORT]... [--enrollment-port 47778] [--ssid VenueNet]
//   first start only (seeds an assignment): [--event floor --display ID --server ADDRESS:PORT --folder Live --server-id GUID]
// DIR holds state.json and enrollment.json (the lab bind-mounts DIR at /var/lib/pelneno-beacon, where
// the Companion reads and rewrites enrollment.json over SSH; changes made there are picked up).
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var beacon = new Beacon(new Options(args));
await beacon.RunAsync();

sealed class Options
{
    public string State = "", Id = "", Name = "", Address = "", Ssid = "VenueNet";
    public string Event = "", Display = "", Server = "", Folder = "Live", ServerId = "";
    public int BluetoothPort = 47790, EnrollmentPort = 47778;
    public List<string> Peers = [];

    public Options(string[] args)
    {
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            var value = args[i + 1];
            switch (args[i])
            {
                case "--state": State = value; break;
                case "--id": Id = value; break;
                case "--name": Name = value; break;
                case "--address": Address = value; break;
                case "--bluetooth-port": BluetoothPort = int.Parse(value); break;
                case "--enrollment-port": EnrollmentPort = int.Parse(value); break;
                case "--peer": Peers.Add(value); break;
                case "--ssid": Ssid = value; break;
                case "--event": Event = value; break;
                case "--display": Display = value; break;
                case "--server": Server = value; break;
                case "--folder": Folder = value; break;
                case "--server-id": ServerId = value; break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        // The Bluetooth fingerprint is the id's 8 hex digits, so the stand-in takes only that shape.
        if (!Regex.IsMatch(Id, "^beacon-[0-9a-f]{8}$") || Name.Length == 0 || State.Length == 0 || !IPAddress.TryParse(Address, out _))
            throw new ArgumentException("Usage: Beacon --state DIR --id beacon-<8 hex> --name NAME --address IPv4 [options]");
    }
}

/// <summary>What the Beacon keeps in state.json.</summary>
sealed class State
{
    public string Name { get; set; } = "";
    public string EventType { get; set; } = "";
    public string BoardType { get; set; } = "";
    public string Ssid { get; set; } = "";
    public string Security { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Hidden { get; set; }
    /// <summary>Paired Companion client id → its AES-256 key (Base64).</summary>
    public Dictionary<string, string> Clients { get; set; } = [];
    /// <summary>The journal the diagnostics report reads, oldest first.</summary>
    public List<JsonObject> Events { get; set; } = [];
}

/// <summary>The server assignment in enrollment.json.</summary>
sealed record Assignment(string DisplayId, string ServerId, string Address, int Port, string Folder, string ServerName)
{
    public bool Configured => DisplayId.Length > 0 && Address.Length > 0 && Port > 0;
    public string ApiRoot => $"http://{Address}:{Port}/{(Folder == "Live" ? "Live/api" : Folder)}/";
}

sealed partial class Beacon
{
    const string Firmware = "4.2.0-standin";
    static readonly string[] Capabilities = ["diagnosticsV1", "compBoardV1", "split1x2V1", "rebootBeacon", "shutdownBeacon"];
    /// <summary>Board type → event type, every board a Beacon can show.</summary>
    static readonly Dictionary<string, string> Boards = new()
    {
        ["womens-vault"] = "vault", ["womens-bars"] = "bars", ["womens-beam"] = "beam", ["womens-floor"] = "floor",
        ["womens-4x1"] = "all", ["womens-split-vtbb"] = "all", ["womens-split-ubfx"] = "all", ["womens-multi"] = "all",
        ["mens-floor"] = "floor", ["mens-pommel"] = "pommel", ["mens-rings"] = "rings", ["mens-vault"] = "vault",
        ["mens-parallelbars"] = "parallelbars", ["mens-highbar"] = "highbar", ["mens-multi"] = "all", ["mens-6x1"] = "all",
        ["mens-history"] = "all"
    };
    static readonly JsonSerializerOptions Saving = new() { WriteIndented = true };

    readonly Options options;
    readonly object gate = new();
    readonly string statePath, enrollmentPath;
    readonly DateTimeOffset bootedAt = DateTimeOffset.UtcNow;
    State state = new();
    string enrollmentText = "";
    Assignment assignment = new("", "", "", 0, "Live", "");
    /// <summary>Set by a power action, a factory reset or a Wi-Fi join: "reboot", "shutdown", "reset" or "network".</summary>
    TaskCompletionSource<string> restart = new();
    bool powered, working;
    DateTimeOffset onlineAt;

    public Beacon(Options options)
    {
        this.options = options;
        Directory.CreateDirectory(options.State);
        statePath = Path.Combine(options.State, "state.json");
        enrollmentPath = Path.Combine(options.State, "enrollment.json");
        if (File.Exists(statePath)) state = JsonSerializer.Deserialize<State>(File.ReadAllText(statePath))!;
        else
        {
            // First start: the name and Wi-Fi it was set up with, and the optional seeded assignment.
            state = new State { Name = options.Name, Ssid = options.Ssid, Security = options.Ssid.Length > 0 ? Network(options.Ssid)?.Security ?? "open" : "",
                Password = options.Ssid.Length > 0 ? Network(options.Ssid)?.Password ?? "" : "" };
            if (options.Event.Length > 0) (state.EventType, state.BoardType) = (options.Event, LegacyBoard(options.Event));
            if (options.Server.Length > 0)
            {
                var colon = options.Server.LastIndexOf(':');
                WriteAssignment(new(options.Display, options.ServerId, options.Server[..colon], int.Parse(options.Server[(colon + 1)..]), options.Folder, ""));
            }
            Save();
        }
        ReadAssignment();
    }

    string Id => options.Id;
    /// <summary>The 48-bit Bluetooth address: C0DE and the id's fingerprint.</summary>
    internal string BleAddress => "C0DE" + Id[7..].ToUpperInvariant();
    internal bool Powered => powered;
    bool InNetworkSetup => state.Ssid.Length == 0;

    static string LegacyBoard(string eventType) => eventType == "all" ? "womens-4x1" : "womens-" + eventType;

    internal static void Log(string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {text}");
    void Say(string text) => Log($"[{Id}] {text}");
    /// <summary>What the Beacon shows on its monitor.</summary>
    void Monitor(string text) => Say("MONITOR: " + text);

    public async Task RunAsync()
    {
        var bridge = new Bridge(this, options);
        _ = bridge.RunAsync();
        while (true)
        {
            using var life = new CancellationTokenSource();
            lock (gate) { restart = new(); powered = true; working = false; onlineAt = DateTimeOffset.UtcNow; session = null; }
            Record("beacon", "started");
            Monitor(InNetworkSetup
                ? $"{state.Name} — Network Setup. Set up Wi-Fi with Companion over Bluetooth ({BleAddress})."
                : $"{state.Name} ({Id}) on Wi-Fi {state.Ssid} at {options.Address}.");
            List<Func<Task>> services = InNetworkSetup ? [] : StartServices(life.Token);
            var reason = await restart.Task;
            life.Cancel();
            foreach (var stop in services) await stop();
            if (reason == "network") continue;
            lock (gate) powered = false;
            if (reason == "shutdown")
            {
                Monitor("Shut down. Press the power button to start again.");
                // The bridge here also carries the peers' Bluetooth, so the process stays for them.
                if (options.Peers.Count == 0) return;
                await Task.Delay(Timeout.Infinite);
            }
            Say("Rebooting: offline for 5 seconds.");
            await Task.Delay(5000);
        }
    }

    /// <summary>Starts what runs while the Beacon is on the network; returns how to stop each.</summary>
    List<Func<Task>> StartServices(CancellationToken token)
    {
        var stops = new List<Func<Task>>();
        foreach (var start in new Func<CancellationToken, Func<Task>>[] { StartDiscovery, StartEnrollment, StartHttp })
        {
            try { stops.Add(start(token)); }
            catch (Exception ex) { Say("Service failed to start: " + ex.Message); }
        }
        var loops = Task.WhenAll(ServerLoopAsync(token), WatchEnrollmentAsync(token));
        stops.Add(async () => { try { await loops; } catch (OperationCanceledException) { } });
        return stops;
    }

    void Save()
    {
        lock (gate)
        {
            File.WriteAllText(statePath + ".tmp", JsonSerializer.Serialize(state, Saving));
            File.SetUnixFileMode(statePath + ".tmp", UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(statePath + ".tmp", statePath, true);
        }
    }

    void ReadAssignment()
    {
        lock (gate)
        {
            var text = File.Exists(enrollmentPath) ? File.ReadAllText(enrollmentPath) : "";
            var file = text.Length > 0 ? JsonNode.Parse(text)!.AsObject() : new JsonObject();
            string Text(string key) => file[key]?.GetValueKind() == JsonValueKind.String ? file[key]!.GetValue<string>() : "";
            var port = file["nexusPort"]?.GetValueKind() == JsonValueKind.Number ? file["nexusPort"]!.GetValue<int>() : 0;
            var folder = Text("nexusFolder");
            var next = new Assignment(Text("displayId"), Text("serverId"), Text("nexusAddress"), port, folder.Length > 0 ? folder : "Live", Text("serverName"));
            // The saved name belongs to the old server when someone else pointed the Beacon elsewhere.
            if (enrollmentText.Length > 0 && (next.Address, next.Port) != (assignment.Address, assignment.Port)) next = next with { ServerName = "" };
            enrollmentText = text;
            if (next != assignment) session = null;
            assignment = next;
        }
    }

    /// <summary>Writes enrollment.json (readable by the administrator account), keeping any other keys.</summary>
    void WriteAssignment(Assignment value)
    {
        lock (gate)
        {
            var file = File.Exists(enrollmentPath) ? JsonNode.Parse(File.ReadAllText(enrollmentPath))!.AsObject() : new JsonObject();
            file["beaconId"] = Id; file["displayId"] = value.DisplayId; file["serverId"] = value.ServerId;
            file["nexusAddress"] = value.Address; file["nexusPort"] = value.Port; file["nexusFolder"] = value.Folder;
            file["serverName"] = value.ServerName;
            var text = file.ToJsonString(Saving);
            File.WriteAllText(enrollmentPath + ".tmp", text);
            File.SetUnixFileMode(enrollmentPath + ".tmp", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            File.Move(enrollmentPath + ".tmp", enrollmentPath, true);
            enrollmentText = text;
            if (value != assignment) session = null;
            assignment = value;
        }
    }

    /// <summary>Picks up an assignment written by someone else (install_server_identity.py over SSH).</summary>
    async Task WatchEnrollmentAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            await Task.Delay(2000, token);
            string text;
            try { text = File.Exists(enrollmentPath) ? File.ReadAllText(enrollmentPath) : ""; }
            catch (IOException) { continue; }
            if (text == enrollmentText) continue;
            try { ReadAssignment(); }
            catch (JsonException) { continue; }
            Say($"enrollment.json changed: server {assignment.Address}:{assignment.Port}/{assignment.Folder}, display {assignment.DisplayId}.");
            Record("server", "started", ("reason", "assignment_changed"));
        }
    }

    /// <summary>Adds one journal event (kept to the newest 500).</summary>
    void Record(string source, string outcome, params (string Key, JsonNode? Value)[] details)
    {
        var item = new JsonObject { ["at"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"), ["source"] = source, ["outcome"] = outcome };
        foreach (var (key, value) in details) item[key] = value;
        lock (gate)
        {
            state.Events.Add(item);
            if (state.Events.Count > 500) state.Events.RemoveRange(0, state.Events.Count - 500);
        }
        Save();
    }
}
