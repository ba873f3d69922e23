// Stands in for the Beacon device's display side: once assigned it checks the scoring server's identity,
// heartbeats as host type "beacon", claims its display session and loads its board (each load is the
// board's heartbeat), posts live-view frames while viewers ask for them, and keeps the health sample
// and journal the diagnostics report shows.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

sealed partial class Beacon
{
    static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(5) };
    string? session;
    bool released;
    long failureId;
    /// <summary>Latest health per source ("server", "board") and since when a failure lasts.</summary>
    readonly Dictionary<string, (string State, DateTimeOffset Since)> health = [];
    DateTimeOffset sampledAt;

    static string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static string BoardPath(string boardType, string folder)
    {
        var script = boardType switch
        {
            "womens-4x1" => "allboard_v1.nxscript", "mens-6x1" => "6x1board.nxscript",
            _ when boardType.StartsWith("womens-") => boardType[7..].Replace("-", "") + "board_v1.nxscript",
            _ => "mens" + boardType[5..] + "board_v1.nxscript"
        };
        return folder == "Live" ? (script.StartsWith("mens") || script.StartsWith("6x1") ? "mens/" : "womens/") + script
            : script.StartsWith("6x1") ? "mens/" + script : script;
    }

    async Task ServerLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var showing = false;
            try { showing = await CheckAsync(token); }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException)
            {
                // A reply of the wrong shape (e.g. a text where a flag belongs).
                Observe("server", "failed", ("reason", "invalid_response"));
            }
            // Between rounds the showing Beacon sends a frame a second while a live viewer wants them.
            for (var second = 0; second < 10; second++)
            {
                if (showing) await SendFrameAsync(token);
                await Task.Delay(1000, token);
            }
        }
    }

    /// <summary>One round against the assigned server; true when the board is showing.</summary>
    async Task<bool> CheckAsync(CancellationToken token)
    {
        var a = assignment;
        var query = $"device={Uri.EscapeDataString(Id)}&computer={Encode(state.Name)}&ip={options.Address}";
        sampledAt = DateTimeOffset.UtcNow;
        if (!a.Configured || state.BoardType.Length == 0)
        {
            released = false;
            Observe("server", "not_assigned"); Observe("board", "not_assigned");
            return false;
        }
        var identity = await GetAsync(a.ApiRoot + "serveridentity_v1.nxscript", token);
        if (identity.Outcome is not null) { Observe("server", identity.Outcome, identity.Details); Observe("board", "unknown"); return false; }
        var serverId = identity.Json?["serverId"]?.GetValue<string>() ?? "";
        if (a.ServerId.Length > 0 && !a.ServerId.Equals(serverId, StringComparison.OrdinalIgnoreCase))
        {
            Observe("server", "identity_mismatch"); Observe("board", "unknown");
            return false;
        }
        if (identity.Json?["computerName"]?.GetValue<string>() is { Length: > 0 } computer && computer != a.ServerName && a == assignment)
            WriteAssignment(a with { ServerName = computer });
        var heartbeat = await GetAsync(a.ApiRoot + $"deviceheartbeat_v1.nxscript?{query}&version={Encode(Firmware)}&role=beacon&hostType=beacon&liveCapable=1&liveAvailable=1&seen={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", token);
        Observe("server", heartbeat.Outcome ?? "healthy", heartbeat.Details);
        if (heartbeat.Outcome is not null) return false;

        if (session is null)
        {
            var claim = Guid.NewGuid().ToString("D");
            var acquired = await GetAsync(a.ApiRoot + $"displaysession_acquire_v1.nxscript?display={Uri.EscapeDataString(a.DisplayId)}&{query}&session={claim}&hostType=beacon&t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", token);
            released = acquired.Status == 404;
            var answer = acquired.Json;
            if (acquired.Status == 404) { Observe("board", "display_missing", ("nexusReasonCode", "display_not_found")); return false; }
            if (acquired.Outcome is not null) { Observe("board", acquired.Outcome, acquired.Details); return false; }
            if (answer?["conflict"]?.GetValue<bool>() == true) { Observe("board", "other_device", ("reason", "session_conflict"), ("nexusReasonCode", "active_session_conflict")); return false; }
            if (answer?["ok"]?.GetValue<bool>() != true || answer["sessionId"]?.GetValue<string>() is not { Length: > 0 } held)
            {
                Say("Display session refused: " + answer?["error"]);
                Observe("board", "failed", ("reason", "server_rejected"));
                return false;
            }
            session = held;
            Monitor($"Showing display {a.DisplayId} ({state.BoardType}) from {a.Address}:{a.Port}.");
        }
        var board = await GetAsync($"http://{a.Address}:{a.Port}/{a.Folder}/{BoardPath(state.BoardType, a.Folder)}?launch=beacon&display={Uri.EscapeDataString(a.DisplayId)}&device={Uri.EscapeDataString(Id)}&session={session}", token, json: false);
        // A refused board load (session taken over, display gone) drops the claim; the next round claims again.
        if (board.Status == 409) { session = null; Observe("board", "stale", ("httpStatus", 409), ("reason", "session_changed")); return false; }
        Observe("board", board.Outcome ?? "healthy", board.Details);
        if (board.Outcome is not null) { session = null; return false; }
        return true;
    }

    /// <summary>Posts a frame when a live viewer wants this display.</summary>
    async Task SendFrameAsync(CancellationToken token)
    {
        var a = assignment;
        var wanted = await GetAsync(a.ApiRoot + $"liveview_requests_v1.nxscript?device={Uri.EscapeDataString(Id)}", token);
        if (wanted.Json?["displays"] is not JsonArray displays || !displays.Any(d => d?.GetValue<string>() == a.DisplayId)) return;
        using var frame = new ByteArrayContent(Frame());
        frame.Headers.ContentType = new("image/jpeg");
        try { using var _ = await Http.PostAsync(a.ApiRoot + $"liveview_frame_v1.nxscript?device={Uri.EscapeDataString(Id)}&display={Uri.EscapeDataString(a.DisplayId)}", frame, token); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested) { }
    }

    /// <summary>GET; Outcome is null on success, else the journal outcome with its details.</summary>
    async Task<(int Status, JsonNode? Json, string? Outcome, (string, JsonNode?)[] Details)> GetAsync(string url, CancellationToken token, bool json = true)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            using var response = await Http.GetAsync(url, token);
            var text = await response.Content.ReadAsStringAsync(token);
            (string, JsonNode?)[] details = [("httpStatus", (int)response.StatusCode), ("requestMilliseconds", (int)watch.ElapsedMilliseconds)];
            if (!response.IsSuccessStatusCode || text.Contains("[Error]"))
                return ((int)response.StatusCode, Parse(text), "http_error", [.. details, ("reason", "http_error")]);
            if (!json) return (200, null, null, details);
            return Parse(text) is { } node ? (200, node, null, details) : (200, null, "failed", [.. details, ("reason", "invalid_response")]);
        }
        catch (Exception ex) when (!token.IsCancellationRequested && ex is HttpRequestException or TaskCanceledException)
        {
            var reason = ex is TaskCanceledException ? "connect_or_headers_timeout"
                : (ex.InnerException as SocketException)?.SocketErrorCode switch
                {
                    SocketError.ConnectionRefused => "connection_refused", SocketError.ConnectionReset => "connection_reset",
                    SocketError.NetworkUnreachable or SocketError.HostUnreachable => "network_unreachable", _ => "network_error"
                };
            return (0, null, ex is TaskCanceledException ? "timeout" : "network_error", [("reason", reason), ("requestMilliseconds", (int)watch.ElapsedMilliseconds)]);
        }
    }

    static JsonNode? Parse(string text)
    {
        try { return JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Updates one source's health; a change is journaled, and a return to healthy after a failure
    /// as "recovered" with how long it lasted.
    /// </summary>
    void Observe(string source, string outcome, params (string, JsonNode?)[] details)
    {
        (string State, DateTimeOffset Since) previous;
        var now = DateTimeOffset.UtcNow;
        lock (gate)
        {
            if (health.TryGetValue(source, out previous) && previous.State == outcome) return;
            health[source] = (outcome, now);
        }
        var failed = outcome is not ("healthy" or "not_assigned" or "unknown");
        if (outcome == "healthy" && previous.State is { } old && old is not ("healthy" or "not_assigned" or "unknown"))
            Record(source, "recovered", [.. details, ("durationSeconds", Math.Round((now - previous.Since).TotalSeconds, 1)), ("previousOutcome", old)]);
        else if (failed) Record(source, outcome, [.. details, ("failureId", Interlocked.Increment(ref failureId)), ("wifiState", "connected")]);
        else Record(source, outcome, details);
    }

    /// <summary>The report BeaconDiagnosticsReport reads: health now and the journal of the last hours.</summary>
    object Diagnostics(int hours)
    {
        if (hours is < 1 or > 168) return Fail("Choose 1 to 168 hours.");
        var since = DateTimeOffset.UtcNow.AddHours(-hours);
        List<JsonObject> events;
        (string State, DateTimeOffset Since) server, board;
        lock (gate)
        {
            events = state.Events.Where(e => DateTimeOffset.Parse(e["at"]!.GetValue<string>()) >= since).Select(e => (JsonObject)e.DeepClone()).ToList();
            server = health.GetValueOrDefault("server", ("unknown", DateTimeOffset.MinValue));
            board = health.GetValueOrDefault("board", ("unknown", DateTimeOffset.MinValue));
        }
        // The newest events that fit in about 16 KB (the reply is capped at 32 KiB after sealing).
        var kept = new List<JsonObject>();
        var size = 0;
        foreach (var item in Enumerable.Reverse(events))
        {
            size += item.ToJsonString().Length + 1;
            if (size > 16000) break;
            kept.Insert(0, item);
        }
        var signal = Network(state.Ssid)?.Signal;
        return new
        {
            ok = true, schemaVersion = 1, generatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), hours,
            uptimeSeconds = Math.Round((DateTimeOffset.UtcNow - onlineAt).TotalSeconds), journalAvailable = true, limited = kept.Count < events.Count,
            assignment = new { displayId = assignment.DisplayId, environment = assignment.Folder },
            health = new
            {
                sampledAt = sampledAt == default ? "" : sampledAt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                wifi = signal is { } percent ? (object)new { state = "connected", signalPercent = percent } : new { state = "disconnected" },
                server = new { state = server.State }, board = new { state = board.State == "display_missing" ? "unavailable" : board.State }
            },
            events = kept
        };
    }

    /// <summary>
    /// A live-view frame: a 160×96 grayscale baseline JPEG whose 8×8 blocks are flat (DC only) — the
    /// id's fingerprint as a bit row, and a bar that grows with the seconds.
    /// </summary>
    byte[] Frame()
    {
        const int columns = 20, rows = 12;
        var fingerprint = Convert.FromHexString(Id[7..]);
        var second = DateTime.Now.Second;
        int Level(int x, int y) => y == 1 && x >= 2 && x < 18 ? ((fingerprint[(x - 2) / 4] >> (7 - (x - 2) % 4 * 2)) & 1) * 200 + 30
            : y is 7 or 8 && x < second * columns / 60 + 1 ? 235 : 40 + y * 6;
        var output = new MemoryStream();
        void Bytes(params byte[] data) => output.Write(data);
        // Start, quantisation table (all 16), frame header, DC table (standard luminance), AC table
        // with the end-of-block symbol alone, scan header.
        Bytes(0xFF, 0xD8, 0xFF, 0xDB, 0, 67, 0);
        Bytes([.. Enumerable.Repeat((byte)16, 64)]);
        Bytes(0xFF, 0xC0, 0, 11, 8, 0, rows * 8, 0, columns * 8, 1, 1, 0x11, 0);
        Bytes(0xFF, 0xC4, 0, 31, 0x00, 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11);
        Bytes(0xFF, 0xC4, 0, 20, 0x10, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0x00);
        Bytes(0xFF, 0xDA, 0, 8, 1, 1, 0x00, 0, 63, 0);
        (int Code, int Length)[] dc = [(0, 2), (2, 3), (3, 3), (4, 3), (5, 3), (6, 3), (14, 4), (30, 5), (62, 6), (126, 7), (254, 8), (510, 9)];
        int buffer = 0, count = 0, previous = 0;
        void Bits(int value, int length)
        {
            for (var i = length - 1; i >= 0; i--)
            {
                buffer = buffer << 1 | (value >> i) & 1;
                if (++count < 8) continue;
                output.WriteByte((byte)buffer);
                if (buffer == 0xFF) output.WriteByte(0);
                (buffer, count) = (0, 0);
            }
        }
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < columns; x++)
            {
                // A flat block of level v has DC coefficient 8·(v − 128), quantised by 16.
                var value = (Level(x, y) - 128) / 2;
                var difference = value - previous;
                previous = value;
                var size = difference == 0 ? 0 : 32 - int.LeadingZeroCount(Math.Abs(difference));
                Bits(dc[size].Code, dc[size].Length);
                Bits(difference < 0 ? difference - 1 : difference, size);
                Bits(0, 1);
            }
        if (count > 0) Bits(0x7F, 8 - count);
        Bytes(0xFF, 0xD9);
        return output.ToArray();
    }
}
