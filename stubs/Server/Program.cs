// Stands in for the scoring server (the scoreboard host the Companion connects to). It serves the
// .nxscript API, the scoreboard and control pages and the live-view pages under the Live (API in
// Live/api) and Testing site folders, keeps devices, displays, sessions, meet selections and Beacon
// reservations in memory, and writes the Meet Summary count receipts that its boards would write.
// Usage: ScoringServer [--address 10.77.0.2] [--port 10088] [--receipts MEETSUMMARY_DIR] [--data server-data.json]
// MEETSUMMARY_DIR is the folder holding the live/ and beta/ gate folders that MeetSummarySharing reads.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;
using System.Collections.Specialized;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
var data = JsonDocument.Parse(File.ReadAllText(options.GetValueOrDefault("data",
    Path.Combine(AppContext.BaseDirectory, "server-data.json")))).RootElement;
var scoring = new Scoring(data, options.GetValueOrDefault("receipts"));
var listener = new HttpListener();
listener.Prefixes.Add($"http://{options.GetValueOrDefault("address", "127.0.0.1")}:{options.GetValueOrDefault("port", "10088")}/");
listener.Start();
Console.WriteLine("Scoring server stand-in listening on " + listener.Prefixes.First());
using var receiptTimer = new Timer(_ => scoring.WriteReceipts(), null, 1000, 1000);
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => scoring.HandleAsync(context));
}

sealed record Reply(int Status, string Type, byte[] Body);

sealed class Device
{
    public string Computer = "", Ip = "", Version = "", Role = "", HostType = "companion";
    public bool LiveAvailable;
    public DateTimeOffset Seen;
}

sealed record Session(string Id, string Device, string Computer, string Ip, string HostType, DateTimeOffset OpenedAt);

sealed class Selection
{
    public long Revision;
    public List<(string Id, string Name)> Meets = [];
    public List<string> Sessions = [];
}

sealed class Display
{
    public string Id = "", Name = "", NameKey = "", Event = "", Script = "", Beacon = "", Environment = "live";
    public bool Hidden, Deleted, Retired, BoardValidated;
    public Session? Active, LastUsed;
    public Selection Selection = new();
    public Dictionary<string, string> MeetSetup = [];
    public DateTimeOffset BoardAt, StrayBoardAt, LiveWanted;
    public byte[]? Frame;
    public Dictionary<long, int> Loads = [];
}

sealed class Scoring(JsonElement data, string? receipts)
{
    static readonly TimeSpan Fresh = TimeSpan.FromSeconds(30);
    static readonly string[] Women = ["vault", "bars", "beam", "floor"];
    static readonly string[] Men = ["floor", "pommel", "rings", "vault", "parallelbars", "highbar"];
    // Every scoreboard script with its board type and events, in Olympic order.
    static readonly (string Script, string Type, string[] Events)[] Boards =
    [
        ("vaultboard_v1.nxscript", "womens-vault", ["vault"]), ("barsboard_v1.nxscript", "womens-bars", ["bars"]),
        ("beamboard_v1.nxscript", "womens-beam", ["beam"]), ("floorboard_v1.nxscript", "womens-floor", ["floor"]),
        ("allboard_v1.nxscript", "womens-4x1", Women), ("splitvtbbboard_v1.nxscript", "womens-split-vtbb", ["vault", "beam"]),
        ("splitubfxboard_v1.nxscript", "womens-split-ubfx", ["bars", "floor"]), ("multiboard_v1.nxscript", "womens-multi", Women),
        .. Men.Select(e => ("mens" + e + "board_v1.nxscript", "mens-" + e, new[] { e })),
        ("mensmultiboard_v1.nxscript", "mens-multi", Men), ("6x1board.nxscript", "mens-6x1", Men),
        ("menshistoryboard_v1.nxscript", "mens-history", Men)
    ];

    readonly object gate = new();
    readonly string serverId = data.GetProperty("serverId").GetString()!, computerName = data.GetProperty("computerName").GetString()!;
    readonly HashSet<string> testingOnly = data.GetProperty("testingOnlyBoards").EnumerateArray().Select(b => b.GetString()!).ToHashSet();
    readonly Dictionary<string, Device> devices = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Display> displays = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<string>> opened = new(StringComparer.OrdinalIgnoreCase);
    readonly Selection universal = new();
    long receiptMinute;

    public async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var query = HttpUtility.ParseQueryString(request.Url!.Query);
        using var buffer = new MemoryStream();
        await request.InputStream.CopyToAsync(buffer);
        var body = buffer.ToArray();
        if (request.ContentType?.StartsWith("application/x-www-form-urlencoded") == true)
            query.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
        Reply reply;
        try { lock (gate) reply = Route(request.HttpMethod, request.Url.AbsolutePath, query, body); }
        catch (Exception ex) { reply = Json(new { ok = false, error = ex.Message }, 500); }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery} -> {reply.Status}");
        context.Response.StatusCode = reply.Status;
        context.Response.ContentType = reply.Type;
        context.Response.Headers["Cache-Control"] = "no-store";
        await context.Response.OutputStream.WriteAsync(reply.Body);
        context.Response.Close();
    }

    static Reply Json(object value, int status = 200) => new(status, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));
    static Reply Html(string text, int status = 200) => new(status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\">" + text + "</body></html>"));
    static readonly Reply NotFound = new(404, "text/plain", "Not found"u8.ToArray());
    static string EncodeText(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string DecodeText(string? value)
    {
        var text = (value ?? "").Replace('-', '+').Replace('_', '/');
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='))); }
        catch (FormatException) { return ""; }
    }
    static string When(DateTimeOffset time) => time == default ? "" : time.ToString("yyyy-MM-dd HH:mm:ss'Z'");
    static bool Recent(DateTimeOffset time) => DateTimeOffset.UtcNow - time < Fresh;
    static string HtmlEncode(string text) => WebUtility.HtmlEncode(text);

    Reply Route(string method, string path, NameValueCollection q, byte[] body)
    {
        var parts = path.TrimStart('/').Split('/', 2);
        if (parts.Length < 2 || parts[0] is not ("Live" or "Testing")) return NotFound;
        string folder = parts[0], rel = parts[1];
        // Boards follow SiteRoutes.Board: Live keeps womens/ and mens/ subfolders, other folders are
        // flat except the 6x1 board. Testing-only boards are missing from Live.
        foreach (var board in Boards)
        {
            var prefixed = (board.Script.StartsWith("mens") || board.Script == "6x1board.nxscript" ? "mens/" : "womens/") + board.Script;
            if (rel == (folder == "Live" || board.Script == "6x1board.nxscript" ? prefixed : board.Script) &&
                (folder != "Live" || !testingOnly.Contains(board.Script)))
                return BoardPage(board, q);
        }
        // Live keeps the API scripts in its api subfolder; the operator pages answer in both places.
        var api = folder != "Live" ? rel : rel.StartsWith("api/") ? rel[4..] : null;
        var script = rel.StartsWith("api/") ? rel[4..] : rel;
        if (script is "controlpanel_v1.nxscript" or "displaymonitor_v1.nxscript") return OperatorPage(script, q);
        if (script.StartsWith("controlsplit") && Boards.FirstOrDefault(b => b.Script == script[7..].Replace("_v1", "board_v1")) is { Script: not null } split &&
            (folder != "Live" || !testingOnly.Contains(split.Script)))
            return Html($"<title>Control {split.Type}</title></head><body><script>var BOARD_TYPE=\"{split.Type}\";</script>" +
                string.Concat(split.Events.Select(e => $"<div data-event=\"{e}\"></div>")));
        var device = q["device"] ?? "";
        Display? display = q["display"] is { } id && displays.TryGetValue(id, out var found) ? found : null;
        switch (api)
        {
            case "serveridentity_v1.nxscript":
                return Json(new { ok = true, schemaVersion = 1, serverId, computerName });
            case "display_list_v1.nxscript":
                return Json(new { ok = true, serverId, computerName, displays = displays.Values.Count(d => !d.Deleted) });
            case "deviceregister_v1.nxscript":
            case "deviceheartbeat_v1.nxscript":
                if (device.Length == 0) return Json(new { ok = false, error = "Missing device." }, 400);
                if (!devices.TryGetValue(device, out var known)) devices[device] = known = new Device();
                known.Computer = q["computer"] ?? known.Computer;
                known.Ip = q["ip"] ?? known.Ip;
                known.Version = q["version"] ?? known.Version;
                known.Role = q["role"] ?? known.Role;
                known.HostType = q["hostType"] ?? known.HostType;
                known.LiveAvailable = q["liveCapable"] == "1" && q["liveAvailable"] == "1" || q["liveCapable"] is null && known.LiveAvailable;
                known.Seen = DateTimeOffset.UtcNow;
                return Json(new { ok = true, deviceId = device, serverId });
            case "displayoperations_list_v1.nxscript":
                return Json(new { ok = true, displays = displays.Values.Where(d => q["hidden"] == "1" || !d.Hidden && !d.Deleted).Select(Describe).ToList() });
            case "displaylists_v1.nxscript":
                return Json(new { ok = true, json = new {
                    nodes = displays.Values.Select(d => new { DisplayId = d.Id, DisplayName = d.Name, ComputerName = d.Active?.Computer ?? "",
                        NodeName = d.Id, DisplayType = d.Event, DisplayState = d.Deleted ? "Ended" : d.Active is null ? "Closed" : "Open",
                        HiddenEvents = Array.Empty<string>(), AssociatedBoardType = Type(d) }),
                    assignments = Opened(device).Select((id, index) => new { AssignmentId = device + "/" + id, DeviceId = device, DisplayId = id, CurrentAssignment = index + 1 }),
                    computers = devices.Values.Where(d => Recent(d.Seen)).Select(d => new { computerName = d.Computer, address = d.Ip }) } });
            case "deviceassignments_get_v1.nxscript":
                var bindings = Opened(device).Select(id => new { deviceId = device, displayId = id, monitorDeviceName = "" }).ToList();
                return Json(new { ok = true, found = bindings.Count > 0, encodedAssignments = bindings.Count > 0 ? EncodeText(JsonSerializer.Serialize(bindings)) : "" });
            case "meetlist_v1.nxscript":
                return Json(new { ok = true, meets = data.GetProperty("meets") });
            case "displaymeetselection_get_v1.nxscript":
                return q["display"] == "universal" ? Json(Describe(universal))
                    : display is null ? Json(new { ok = false, error = "Unknown display." }, 404) : Json(Describe(display.Selection));
            case "displaymeetselection_save_v1.nxscript":
                return SaveSelection(q["display"] == "universal" ? universal : display?.Selection, q);
            case "displaydefinition_save_v1.nxscript":
                return CreateDisplay(q);
            case "setMeetStarted_v1.nxscript":
            case "save_meet_v1.nxscript":
                if (q["id"] is not { } meetDisplay || !displays.TryGetValue(meetDisplay, out var target))
                    return Json(new { ok = false, save_success = false, error = "Unknown display." }, 404);
                foreach (var key in q.AllKeys) target.MeetSetup[key!] = q[key]!;
                return Json(new { ok = true, save_success = true });
            case "displaysession_acquire_v1.nxscript":
            case "displaysession_transfer_v1.nxscript":
                // Boards write their receipts under the environment (live or beta) they were opened in.
                if (display is not null) display.Environment = folder == "Live" ? "live" : "beta";
                return api.StartsWith("displaysession_acquire") ? Acquire(display, device, q) : Transfer(display, device, q);
            case "displaysession_close_v1.nxscript":
                var closes = display?.Active is { } open && open.Id == q["session"] && open.Device == device;
                if (closes) { display!.Active = null; display.BoardValidated = false; }
                return Json(new { ok = display is not null, closed = closes, reason = q["reason"] ?? "" });
            case "beacondisplay_retire_v1.nxscript":
                if (q["serverId"] != serverId) return Json(new { ok = false, error = "This is not that server." }, 409);
                if (q["action"] == "retire" && display is not null) display.Retired = true;
                else if (q["action"] != "list") return Json(new { ok = false, error = "Unknown action." }, 400);
                return Json(new { ok = true, serverId, displays = displays.Values.Where(d => d.Beacon.Length > 0)
                    .Select(d => new { displayId = d.Id, beaconId = d.Beacon, retired = d.Retired }) });
            case "liveview_v1.nxscript":
                if (display is null) return Html("<title>Live View</title></head><body>[Error] Unknown display.", 404);
                display.LiveWanted = DateTimeOffset.UtcNow;
                return Html($"<meta http-equiv=\"refresh\" content=\"2\"><title>Live View — {HtmlEncode(display.Name)}</title></head><body style=\"margin:0;background:#000;color:#fff\">" +
                    (display.Frame is null ? $"<p>Waiting for a frame from {HtmlEncode(DecodeText(display.Active?.Computer))}…</p>"
                        : $"<img style=\"width:100%\" alt=\"{HtmlEncode(display.Name)}\" src=\"liveview_frame_v1.nxscript?display={Uri.EscapeDataString(display.Id)}&amp;t={DateTime.UtcNow.Ticks}\">"));
            case "liveview_requests_v1.nxscript":
                return Json(new { ok = true, displays = displays.Values.Where(d => Recent(d.LiveWanted) && d.Active?.Device == device).Select(d => d.Id) });
            case "liveview_frame_v1.nxscript" when method == "POST":
                if (display?.Active?.Device != device || device.Length == 0) return Json(new { ok = false, error = "This device does not hold the display session." }, 403);
                display.Frame = body;
                return Json(new { ok = true });
            case "liveview_frame_v1.nxscript":
                if (display is null) return NotFound;
                display.LiveWanted = DateTimeOffset.UtcNow;
                return display.Frame is null ? NotFound : new Reply(200, "image/jpeg", display.Frame);
        }
        return NotFound;
    }

    IEnumerable<string> Opened(string device) => opened.GetValueOrDefault(device, []).Where(id => displays.TryGetValue(id, out var d) && !d.Deleted);
    static string Type(Display d) => Boards.First(b => b.Script == d.Script).Type;
    bool Online(string? device) => device is not null && devices.TryGetValue(device, out var d) && Recent(d.Seen);

    object Describe(Selection s) => new
    {
        ok = true, configured = s.Meets.Count > 0, revision = s.Revision,
        meets = s.Meets.Select(m => new { meetId = m.Id, meetName = m.Name }), sessions = s.Sessions
    };

    object Describe(Display d)
    {
        // The companion is the session holder, or else the Beacon the display is reserved for.
        var host = d.Active?.Device ?? (d.Beacon.Length > 0 && !d.Retired ? d.Beacon : null);
        var device = host is not null ? devices.GetValueOrDefault(host) : null;
        return new
        {
            displayId = d.Id, displayName = d.Name, eventType = d.Event, boardType = Type(d), boardScript = d.Script,
            hidden = d.Hidden, deleted = d.Deleted, isBeaconOnly = d.Beacon.Length > 0 && !d.Retired,
            olympicOrder = Array.FindIndex(Boards, b => b.Script == d.Script) + 1,
            multipleComputerWarning = d.Active is not null && Recent(d.StrayBoardAt),
            companion = new { available = Online(host), liveViewAvailable = Online(host) && device!.LiveAvailable,
                hostType = d.Active?.HostType ?? device?.HostType ?? "", computerName = device?.Computer ?? d.Active?.Computer ?? "",
                lastSeenAt = When(device?.Seen ?? default) },
            activeSession = new { active = d.Active is not null, deviceId = d.Active?.Device ?? "", computerName = d.Active?.Computer ?? "",
                ipAddress = d.Active?.Ip ?? "", hostType = d.Active?.HostType ?? "" },
            lastUsed = new { found = d.LastUsed is not null, deviceId = d.LastUsed?.Device ?? "", computerName = d.LastUsed?.Computer ?? "",
                openedAt = When(d.LastUsed?.OpenedAt ?? default) },
            board = new { available = Recent(d.BoardAt), sessionValidated = d.Active is not null && d.BoardValidated, lastSeenAt = When(d.BoardAt) },
            meetSelection = Describe(d.Selection)
        };
    }

    Reply SaveSelection(Selection? selection, NameValueCollection q)
    {
        if (selection is null) return Json(new { ok = false, error = "Unknown display." }, 404);
        if (!long.TryParse(q["expectedRevision"], out var expected) || expected != selection.Revision)
            return Json(new { ok = false, conflict = true, revision = selection.Revision, error = "The selection changed since it was loaded." });
        var catalog = data.GetProperty("meets").EnumerateArray().Select(m => m.GetProperty("meetId").GetString()).ToHashSet();
        var meets = Enumerable.Range(1, int.Parse(q["meetCount"] ?? "0")).Select(i => (Id: q["meet" + i] ?? "", Name: DecodeText(q["name" + i]))).ToList();
        if (meets.FirstOrDefault(m => !catalog.Contains(m.Id)) is { Id: not null } unknown)
            return Json(new { ok = false, conflict = false, error = "Unknown meet " + unknown.Id + "." });
        selection.Meets = meets;
        // Sessions stay the shared text (base64url) the program sent.
        selection.Sessions = Enumerable.Range(1, int.Parse(q["sessionCount"] ?? "0")).Select(i => q["session" + i] ?? "").ToList();
        selection.Revision++;
        return Json(new { ok = true, conflict = false, revision = selection.Revision });
    }

    Reply CreateDisplay(NameValueCollection q)
    {
        if (q["mode"] != "create") return Json(new { ok = false, error = "Unsupported mode." }, 400);
        string eventType = q["event"] ?? "", boardType = q["boardType"] ?? "";
        var script = boardType == "" ? eventType + "board_v1.nxscript" : Boards.FirstOrDefault(b => b.Type == boardType).Script;
        if (!Boards.Any(b => b.Script == script)) return Json(new { ok = false, error = "Unknown board type." }, 400);
        var candidates = new[] { (Id: q["display"] ?? "", Name: DecodeText(q["name"]), Key: q["nameKey"] ?? "") }
            .Concat(Enumerable.Range(2, 19).Select(n => (Id: q[$"candidate{n}Id"] ?? "", Name: DecodeText(q[$"candidate{n}Name"]), Key: q[$"candidate{n}Key"] ?? "")))
            .ToList();
        if (candidates.Any(c => !System.Text.RegularExpressions.Regex.IsMatch(c.Id, @"\A[A-Za-z0-9_.-]{1,64}\z") && c.Id.Length > 0) ||
            candidates[0].Id.Length == 0 || candidates[0].Name.Trim().Length == 0)
            return Json(new { ok = false, error = "Invalid display id or name." }, 400);
        bool Free((string Id, string Name, string Key) c) => c.Id.Length > 0 && !displays.ContainsKey(c.Id) &&
            !displays.Values.Any(d => !d.Deleted && d.Event == eventType && string.Equals(d.NameKey, c.Key, StringComparison.OrdinalIgnoreCase));
        // A confirmed rename asks for that candidate; otherwise the requested name itself.
        var chosen = q["confirmRename"] == "1" ? candidates.FirstOrDefault(c => c.Id == q["confirmedDisplay"]) : candidates[0];
        if (chosen.Id is null || !Free(chosen))
        {
            // Nothing is reserved; the first free candidate is proposed for confirmation.
            var proposal = candidates.Skip(1).FirstOrDefault(Free);
            return proposal.Id is null ? Json(new { ok = false, error = "Every candidate name is already in use. Choose another name." })
                : Json(new { ok = true, confirmationRequired = true, displayId = proposal.Id, displayName = EncodeText(proposal.Name) });
        }
        displays[chosen.Id] = new Display { Id = chosen.Id, Name = chosen.Name, NameKey = chosen.Key, Event = eventType, Script = script };
        return Json(new { ok = true, created = true, displayId = chosen.Id, displayName = EncodeText(chosen.Name) });
    }

    Reply Acquire(Display? display, string device, NameValueCollection q)
    {
        if (display is null || display.Deleted) return Json(new { ok = false, error = "Unknown display." }, 404);
        var hostType = q["hostType"] ?? devices.GetValueOrDefault(device)?.HostType ?? "companion";
        if (display.Active is { } held)
        {
            // The same device gets its running board back while that board still reports;
            // otherwise its old claim is replaced below.
            if (held.Device == device && Recent(display.BoardAt) && display.BoardValidated)
                return Json(new { ok = true, restoreExisting = true, sessionId = held.Id });
            if (held.Device != device)
                return Json(new { ok = true, conflict = true, deviceId = held.Device, computerName = held.Computer, ipAddress = held.Ip,
                    companionAvailable = Online(held.Device), liveViewAvailable = Online(held.Device) && devices[held.Device].LiveAvailable,
                    hostType = held.HostType });
        }
        if (display.Beacon.Length > 0 && !display.Retired && display.Beacon != device)
            return Json(new { ok = false, error = "This display is reserved for Beacon " + display.Beacon + "." });
        if (device.Length == 0 || string.IsNullOrEmpty(q["session"])) return Json(new { ok = false, error = "Missing device or session." }, 400);
        if (hostType == "beacon") { display.Beacon = device; display.Retired = false; }
        return Json(new { ok = true, acquired = true, sessionId = Claim(display, device, hostType, q).Id });
    }

    Reply Transfer(Display? display, string device, NameValueCollection q)
    {
        if (display is null || display.Deleted) return Json(new { ok = false, error = "Unknown display." }, 404);
        if (q["confirm"] != display.Id || q["acknowledge"] != "preserve-queue-risk")
            return Json(new { ok = false, error = "The transfer was not confirmed." }, 400);
        if (display.Active?.HostType == "beacon" || display.Beacon.Length > 0 && !display.Retired)
            return Json(new { ok = false, error = "Beacon displays cannot be transferred to a PC." }, 409);
        if (device.Length == 0 || string.IsNullOrEmpty(q["session"])) return Json(new { ok = false, error = "Missing device or session." }, 400);
        var previous = display.Active?.Device ?? "";
        return Json(new { ok = true, acquired = true, transferred = true, queuePreserved = true, previousDeviceId = previous,
            sessionId = Claim(display, device, "companion", q).Id });
    }

    Session Claim(Display display, string device, string hostType, NameValueCollection q)
    {
        display.Active = display.LastUsed = new Session(q["session"]!, device, q["computer"] ?? "", q["ip"] ?? "", hostType, DateTimeOffset.UtcNow);
        display.BoardValidated = false;
        if (!opened.TryGetValue(device, out var list)) opened[device] = list = [];
        if (!list.Contains(display.Id, StringComparer.OrdinalIgnoreCase)) list.Add(display.Id);
        return display.Active;
    }

    Reply BoardPage((string Script, string Type, string[] Events) board, NameValueCollection q)
    {
        var name = board.Type.Split('-', 2)[1];
        var page = $"<script>var EVENT_NAME=\"{name}\";var BOARD={{type:\"{board.Type}\",eventID:{(board.Type.StartsWith("mens") ? 2 : 1)}}};</script>" +
            string.Concat(board.Events.Select(e => $"<div class=\"event\" data-event=\"{e}\"></div>"));
        if (q["display"] is not { } id) return Html($"<title>{board.Script} preview</title></head><body>{page}");
        // A Beacon shows the board of the event it is set to, whatever board the display was made with.
        if (!displays.TryGetValue(id, out var display) || display.Deleted || display.Script != board.Script && display.Active?.HostType != "beacon")
            return Html($"<title>Scoreboard</title></head><body>[Error] Display {HtmlEncode(id)} does not use this board.", 404);
        // Every board load is a board heartbeat; a load under a session that is not the active one is
        // a duplicate scoreboard (multiple-computer warning).
        var now = DateTimeOffset.UtcNow;
        if (display.Active?.Id != q["session"] || display.Active?.Device != q["device"])
        {
            if (display.Active is not null) display.StrayBoardAt = now;
            return Html($"<title>{HtmlEncode(display.Name)}</title></head><body>[Error] This display session is no longer active on this computer.", 409);
        }
        display.BoardAt = now;
        display.BoardValidated = true;
        display.Loads[now.ToUnixTimeSeconds() / 60] = display.Loads.GetValueOrDefault(now.ToUnixTimeSeconds() / 60) + 1;
        return Html($"<title>{HtmlEncode(display.Name)}</title></head><body data-display=\"{HtmlEncode(display.Id)}\"><h1>{HtmlEncode(display.Name)}</h1>{page}");
    }

    Reply OperatorPage(string script, NameValueCollection q)
    {
        // The Control Panel's Manage Displays actions: ?display=ID&action=hide|show|delete|restore|retire.
        if (q["display"] is { } id && displays.TryGetValue(id, out var target))
            switch (q["action"])
            {
                case "hide": target.Hidden = true; break;
                case "show": target.Hidden = false; break;
                case "delete": target.Deleted = true; target.Active = null; break;
                case "restore": target.Deleted = false; break;
                case "retire": target.Retired = true; break;
            }
        var control = script == "controlpanel_v1.nxscript";
        var rows = displays.Values.Select(d => $"<tr><td>{HtmlEncode(d.Id)}</td><td>{HtmlEncode(d.Name)}</td><td>{Type(d)}</td>" +
            $"<td>{(d.Active is { } s ? HtmlEncode(DecodeText(s.Computer)) + " (" + s.HostType + ")" : "closed")}</td><td>{(Recent(d.BoardAt) ? "reporting" : "not reporting")}</td>" +
            $"<td>{(d.Deleted ? "deleted" : d.Hidden ? "hidden" : "visible")}{(d.Beacon.Length > 0 ? " · Beacon " + HtmlEncode(d.Beacon) + (d.Retired ? " (retired)" : "") : "")}</td>" +
            $"<td>{HtmlEncode(string.Join(" ", d.MeetSetup.Where(p => p.Key is "started" or "file").Select(p => p.Key + "=" + p.Value)))}</td>" +
            (control ? string.Concat(new[] { "hide", "show", "delete", "restore", "retire" }.Select(a => $"<td><a href=\"?display={Uri.EscapeDataString(d.Id)}&amp;action={a}\">{a}</a></td>")) : "") + "</tr>");
        return Html($"<title>{(control ? "Control Panel" : "Display Monitor")} — {HtmlEncode(computerName)}</title></head><body><h1>{(control ? "Control Panel" : "Display Monitor")}</h1>" +
            "<table><tr><th>Display</th><th>Name</th><th>Board</th><th>Session</th><th>Board</th><th>State</th><th>MultiEvent</th>" +
            (control ? "<th colspan=\"5\">Manage</th>" : "") + "</tr>" + string.Concat(rows) + "</table>" +
            (control ? "" : "<h2>Devices</h2><table><tr><th>Device</th><th>Computer</th><th>Address</th><th>Role</th><th>Host</th><th>Version</th><th>Last seen</th></tr>" +
                string.Concat(devices.Select(p => $"<tr><td>{HtmlEncode(p.Key)}</td><td>{HtmlEncode(DecodeText(p.Value.Computer))}</td><td>{HtmlEncode(p.Value.Ip)}</td><td>{HtmlEncode(p.Value.Role)}</td>" +
                    $"<td>{HtmlEncode(p.Value.HostType)}</td><td>{HtmlEncode(DecodeText(p.Value.Version))}</td><td>{When(p.Value.Seen)}{(Recent(p.Value.Seen) ? "" : " (offline)")}</td></tr>")) + "</table>"));
    }

    /// <summary>
    /// Once a minute ends, writes one count receipt per display that the sharing.ini of its
    /// environment (receipts/live or receipts/beta) names and whose session is open, for the first
    /// shared meet its (or else the universal) selection shows.
    /// </summary>
    public void WriteReceipts()
    {
        var minute = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
        if (receipts is null) return;
        lock (gate)
        {
            var ended = receiptMinute;
            if (minute == ended) return;
            receiptMinute = minute;
            // The first tick only starts the clock; the minute it lands in has not been watched.
            if (ended == 0) return;
            foreach (var environment in new[] { "live", "beta" })
                WriteReceipts(Path.Combine(receipts, environment), environment, ended);
            foreach (var display in displays.Values) display.Loads = display.Loads.Where(p => p.Key > ended).ToDictionary();
        }
    }

    void WriteReceipts(string root, string environment, long ended)
    {
        var ini = Path.Combine(root, "sharing.ini");
        if (!File.Exists(ini)) return;
        var settings = File.ReadAllLines(ini).Select(line => line.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        var meets = settings.GetValueOrDefault("meets", "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var (key, scope) in settings.Where(s => s.Key.StartsWith("display.")))
        {
            if (!displays.TryGetValue(key[8..], out var d) || d.Active is null || d.Environment != environment ||
                !settings.TryGetValue("epoch", out var epoch)) continue;
            var meet = (d.Selection.Meets.Count > 0 ? d.Selection : universal).Meets.Select(m => m.Id).FirstOrDefault(meets.Contains);
            if (meet is null) continue;
            var folder = Directory.CreateDirectory(Path.Combine(root, epoch)).FullName;
            var file = Path.Combine(folder, $"{d.Id}-{ended}.count");
            File.WriteAllText(file + ".tmp", Receipt(ended, scope, meet, Type(d), d.Loads.GetValueOrDefault(ended)));
            File.Move(file + ".tmp", file, true);
        }
    }

    static string Receipt(long minute, string display, string meet, string kind, int scores) =>
        $"minute={minute}\ndisplay={display}\nmeet={meet}\nkind={kind}\nscores={scores}\neffects=0\nsponsors=0\nmanual=\n";
}
