// Stands in for the Beacon device: its network services — discovery (UDP 47777), enrollment (UDP, the
// port it advertises), identify (HTTP 47779) and pairing plus the encrypted management API (HTTP
// 47780) — and the actions they carry.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

sealed partial class Beacon
{
    const string ManagementProtocol = "pelneno-management/1", IdentifyProtocol = "pelneno-beacon-identify/1";
    const string DiscoveryProtocol = "pelneno-beacon-discovery/1", ResponseProtocol = "pelneno-beacon/1", EnrollProtocol = "pelneno-beacon-enroll/1";
    const int DiscoveryPort = 47777, IdentifyPort = 47779, ManagementPort = 47780;
    /// <summary>The Wi-Fi networks in range (the last one is hidden: it does not broadcast its name).</summary>
    static readonly (string Ssid, int Signal, string Security, string Password, bool Hidden)[] Networks =
    [
        ("VenueNet", 82, "wpa-psk", "scoring2025", false), ("VenueNet-Officials", 67, "sae", "officials2025", false),
        ("Gym-Guest", 48, "open", "", false), ("Scoring-Hidden", 35, "wpa-psk", "hidden2025", true)
    ];

    readonly Dictionary<string, (string Client, DateTimeOffset Expires)> challenges = [];
    readonly HashSet<string> mutations = [];
    /// <summary>The open pairing-code window: the client it was opened for, the code-derived key, failures.</summary>
    (string Client, byte[] Key, DateTimeOffset Expires, int Failures)? pairing;
    DateTimeOffset pairingLockedUntil, identifiedAt;
    (string RequestId, string Code, DateTimeOffset Expires, int Failures)? reset;

    static (string Ssid, int Signal, string Security, string Password, bool Hidden)? Network(string ssid) =>
        Networks.Where(n => n.Ssid == ssid).Select(n => ((string, int, string, string, bool)?)n).FirstOrDefault();

    static string Text(JsonElement e, string key) => e.GetProperty(key).GetString() ?? "";

    // Discovery: any protocol-matching probe gets the Beacon's identity and assignment.
    Func<Task> StartDiscovery(CancellationToken token)
    {
        // Broadcasts arrive only on a socket bound to any address; on loopback (tests) the Beacon binds
        // its own address so that several can share the machine.
        var address = IPAddress.Parse(options.Address);
        var udp = new UdpClient(new IPEndPoint(IPAddress.IsLoopback(address) ? address : IPAddress.Any, DiscoveryPort)) { EnableBroadcast = true };
        var loop = UdpLoopAsync(udp, token, message =>
        {
            if (Text(message, "protocol") != DiscoveryProtocol || Text(message, "nonce") is not { Length: > 0 and <= 128 } nonce) return null;
            var a = assignment;
            return new { protocol = ResponseProtocol, nonce, beaconId = Id, name = state.Name, displayId = a.DisplayId, released,
                eventType = state.EventType, serverName = a.ServerName, serverId = a.ServerId, nexusAddress = a.Address,
                boardType = state.BoardType, nexusPort = a.Port, enrollmentPort = options.EnrollmentPort, configured = a.Configured };
        });
        return async () => { udp.Dispose(); await loop; };
    }

    // Enrollment: a new (unconfigured) Beacon takes its display and server from the Companion.
    Func<Task> StartEnrollment(CancellationToken token)
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(options.Address), options.EnrollmentPort));
        var loop = UdpLoopAsync(udp, token, message =>
        {
            if (Text(message, "protocol") != EnrollProtocol || Text(message, "beaconId") != Id) return null;
            string displayId = Text(message, "displayId"), eventType = Text(message, "eventType"), address = Text(message, "serverAddress"),
                folder = Text(message, "serverFolder"), serverId = Text(message, "serverId");
            var port = message.GetProperty("serverPort").GetInt32();
            string? error = assignment.Configured ? "This Beacon is already assigned. Use Beacon Utilities to change it."
                : !Regex.IsMatch(displayId, @"\A[A-Za-z0-9_.-]{1,64}\z") ? "Invalid display id."
                : !Boards.ContainsKey(LegacyBoard(eventType)) ? "Unknown event type."
                : !IsServer(address, port, folder, serverId) ? "Invalid server assignment." : null;
            if (error is null)
            {
                lock (gate) (state.EventType, state.BoardType) = (eventType, LegacyBoard(eventType));
                Save();
                WriteAssignment(new(displayId, serverId, address, port, folder, ""));
                Record("server", "started", ("reason", "enrolled"));
                Monitor($"Enrolled: display {displayId} ({eventType}) on {address}:{port}/{folder}.");
            }
            return error is null ? new { protocol = EnrollProtocol, beaconId = Id, ok = true }
                : (object)new { protocol = EnrollProtocol, beaconId = Id, ok = false, error };
        });
        return async () => { udp.Dispose(); await loop; };
    }

    static bool IsServer(string address, int port, string folder, string serverId) =>
        IPAddress.TryParse(address, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork && port is >= 1 and <= 65535 &&
        Regex.IsMatch(folder, @"\A[A-Za-z0-9_-]{1,40}\z") && Guid.TryParseExact(serverId, "D", out var id) && id != Guid.Empty;

    async Task UdpLoopAsync(UdpClient udp, CancellationToken token, Func<JsonElement, object?> answer)
    {
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await udp.ReceiveAsync(token); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            try
            {
                using var document = JsonDocument.Parse(received.Buffer);
                if (answer(document.RootElement) is { } reply)
                    await udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(reply), received.RemoteEndPoint, token);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or SocketException) { }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { return; }
        }
    }

    // HTTP: identify on 47779, pairing and the encrypted API on 47780.
    Func<Task> StartHttp(CancellationToken token)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{options.Address}:{IdentifyPort}/");
        listener.Prefixes.Add($"http://{options.Address}:{ManagementPort}/");
        listener.Start();
        var loop = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                _ = Task.Run(() => HandleAsync(context));
            }
        });
        return async () => { listener.Close(); await loop; };
    }

    async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        int status; object reply;
        try
        {
            var body = new MemoryStream();
            await request.InputStream.CopyToAsync(body);
            using var document = request.HttpMethod == "POST" ? JsonDocument.Parse(body.ToArray()) : JsonDocument.Parse("{}");
            var message = document.RootElement;
            (status, reply) = (request.LocalEndPoint.Port, request.HttpMethod, request.Url!.AbsolutePath) switch
            {
                (IdentifyPort, "GET", "/identity") => (200, new { ok = true, protocol = IdentifyProtocol, beaconId = Id, name = state.Name, firmware = Firmware }),
                (IdentifyPort, "POST", "/identify") => Identify(message),
                (ManagementPort, "POST", "/pairing-request") => PairingRequest(message),
                (ManagementPort, "POST", "/challenge") => Challenge(message),
                (ManagementPort, "POST", "/rpc") => Rpc(message),
                _ => (404, new { ok = false, error = "Not found." })
            };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            (status, reply) = (400, new { ok = false, error = "Malformed request." });
        }
        Say($"{request.HttpMethod} {request.Url!.Port}{request.Url.AbsolutePath} from {request.RemoteEndPoint.Address} -> {status}");
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(reply));
        context.Response.Close();
    }

    (int, object) Identify(JsonElement message)
    {
        if (Text(message, "protocol") != IdentifyProtocol || Text(message, "beaconId") != Id)
            return (409, new { ok = false, protocol = IdentifyProtocol, beaconId = Id, error = "This is a different Beacon." });
        lock (gate)
        {
            // One banner at a time: another request within 10 seconds is refused with the wait.
            var wait = (int)Math.Ceiling((identifiedAt.AddSeconds(10) - DateTimeOffset.UtcNow).TotalSeconds);
            if (wait > 0) return (429, new { ok = false, retryAfterSeconds = wait, error = "Identify is rate limited." });
            identifiedAt = DateTimeOffset.UtcNow;
        }
        Monitor($"IDENTIFY banner for 8 seconds: \"{state.Name}\" ({Id}) at {options.Address}.");
        return (200, new { ok = true, protocol = IdentifyProtocol, beaconId = Id });
    }

    /// <summary>Opens a ten-minute window with a fresh 32-hex-digit code shown on the monitor.</summary>
    (int, object) PairingRequest(JsonElement message)
    {
        var client = Text(message, "clientId");
        if (!Guid.TryParse(client, out _)) return (400, new { ok = false, error = "Invalid client id." });
        var now = DateTimeOffset.UtcNow;
        var code = RandomNumberGenerator.GetBytes(16);
        lock (gate)
        {
            if (pairingLockedUntil > now)
                return (409, new { ok = false, error = $"Pairing is locked after wrong codes. Retry in {(int)Math.Ceiling((pairingLockedUntil - now).TotalSeconds)} seconds." });
            if (pairing is { } open && open.Client != client && open.Expires > now)
                return (409, new { ok = false, error = "Another PC is pairing with this Beacon. Wait for its ten-minute code window to expire, then retry." });
            pairing = (client, PairingKey(code), now.AddMinutes(10), 0);
        }
        var hex = Convert.ToHexString(code);
        Monitor("PAIRING CODE (10 minutes): " + string.Join("-", Enumerable.Range(0, 8).Select(i => hex.Substring(i * 4, 4))));
        return (200, new { ok = true, protocol = ManagementProtocol, beaconId = Id, expiresInSeconds = 600 });
    }

    static byte[] PairingKey(byte[] code) => SHA256.HashData([.. Encoding.UTF8.GetBytes("pelneno-pairing-v1:"), .. code]);

    (int, object) Challenge(JsonElement message)
    {
        var client = Text(message, "clientId");
        var challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        var now = DateTimeOffset.UtcNow;
        bool available;
        lock (gate)
        {
            foreach (var old in challenges.Where(c => c.Value.Expires < now).Select(c => c.Key).ToList()) challenges.Remove(old);
            challenges[challenge] = (client, now.AddMinutes(1));
            available = pairing is { } open && open.Client == client && open.Expires > now;
        }
        return (200, new { ok = true, protocol = ManagementProtocol, beaconId = Id, challenge, pairingAvailable = available });
    }

    /// <summary>
    /// One encrypted request: AES-256-GCM under the client's key (or the pairing-code key), associated
    /// data "protocol|beaconId|clientId|challenge"; the reply is sealed with the same plus "|response".
    /// </summary>
    (int, object) Rpc(JsonElement message)
    {
        string client = Text(message, "clientId"), challenge = Text(message, "challenge");
        var withCode = message.GetProperty("pairing").GetBoolean();
        var iv = Convert.FromBase64String(Text(message, "nonce"));
        var combined = Convert.FromBase64String(Text(message, "ciphertext"));
        var now = DateTimeOffset.UtcNow;
        byte[] key;
        lock (gate)
        {
            if (!challenges.Remove(challenge, out var issued) || issued.Client != client || issued.Expires < now)
                return (403, new { ok = false, error = "Challenge expired or unknown." });
            if (withCode)
            {
                if (pairing is not { } open || open.Client != client || open.Expires < now) return (403, new { ok = false, error = "No pairing window is open." });
                key = open.Key;
            }
            else if (state.Clients.TryGetValue(client, out var saved)) key = Convert.FromBase64String(saved);
            else return (403, new { ok = false, error = "This PC is not paired." });
        }
        if (iv.Length != 12 || combined.Length < 16) return (400, new { ok = false, error = "Malformed request." });
        var aad = Encoding.UTF8.GetBytes($"{ManagementProtocol}|{Id}|{client}|{challenge}");
        using var aes = new AesGcm(key, 16);
        var plain = new byte[combined.Length - 16];
        try { aes.Decrypt(iv, combined.AsSpan(0, plain.Length), combined.AsSpan(plain.Length), plain, aad); }
        catch (CryptographicException)
        {
            if (withCode) WrongPairingCode();
            return (403, new { ok = false, error = "Authorization failed." });
        }
        object answer;
        using (var document = JsonDocument.Parse(plain)) answer = Act(document.RootElement, client, withCode);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
        var replyIv = RandomNumberGenerator.GetBytes(12);
        var sealedBytes = new byte[bytes.Length + 16];
        aes.Encrypt(replyIv, bytes, sealedBytes.AsSpan(0, bytes.Length), sealedBytes.AsSpan(bytes.Length), [.. aad, .. "|response"u8]);
        return (200, new { ok = true, nonce = Convert.ToBase64String(replyIv), ciphertext = Convert.ToBase64String(sealedBytes) });
    }

    /// <summary>Five wrong codes close the window and lock pairing for a minute.</summary>
    void WrongPairingCode()
    {
        lock (gate)
        {
            if (pairing is not { } open) return;
            pairing = open with { Failures = open.Failures + 1 };
            if (open.Failures + 1 < 5) return;
            pairing = null;
            pairingLockedUntil = DateTimeOffset.UtcNow.AddMinutes(1);
        }
        Monitor("Pairing locked for one minute after five wrong codes.");
    }

    object Act(JsonElement message, string client, bool withCode)
    {
        var action = Text(message, "action");
        if (withCode != (action == "pair"))
            return Fail(withCode ? "Only pairing is allowed with a pairing code." : "This PC is already paired. Pair again from Beacon Utilities to replace its key.");
        try
        {
            return action switch
            {
                "pair" => Pair(message, client),
                "status" => Status(),
                "diagnostics" => Diagnostics(message.GetProperty("hours").GetInt32()),
                "wifiNetworks" => new { ok = true, ssid = state.Ssid, networks = Scan() },
                "setWifi" => JoinWifi(message) is { } error ? Fail(error) : new { ok = true },
                "setEvent" => SetEvent(message),
                "setServer" => SetServer(message),
                "prepareFactoryReset" => PrepareReset(),
                "factoryReset" => FactoryReset(message),
                "cancelFactoryReset" => CancelReset(message),
                "rebootBeacon" or "shutdownBeacon" => Power(message, action),
                _ => Fail("Unknown action. Update this Beacon's firmware.")
            };
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return Fail("Invalid " + action + " request.");
        }
    }

    static object Fail(string error) => new { ok = false, error };

    object Pair(JsonElement message, string client)
    {
        var key = Convert.FromBase64String(Text(message, "proposedKey"));
        if (key.Length != 32) return Fail("The proposed key must be 32 bytes.");
        lock (gate) { state.Clients[client] = Convert.ToBase64String(key); pairing = null; }
        Save();
        Monitor("Paired with Companion " + client + ".");
        return new { ok = true, beaconId = Id };
    }

    object Status()
    {
        var a = assignment;
        return new
        {
            ok = true, beaconId = Id, name = state.Name, firmware = Firmware, ssid = state.Ssid, eventType = state.EventType,
            boardType = state.BoardType, serverName = a.ServerName, serverAddress = a.Address, serverPort = a.Port, serverFolder = a.Folder,
            serverId = a.ServerId, displayId = a.DisplayId, capabilities = Capabilities,
            operation = new { state = working ? "working" : "idle" },
            assignment = new { serverId = a.ServerId, displayId = a.DisplayId, scriptFolder = a.Folder, released }
        };
    }

    object[] Scan() => Networks.Select(n => new { ssid = n.Hidden ? "" : n.Ssid, signal = Math.Clamp(n.Signal + Random.Shared.Next(-4, 5), 0, 100), security = n.Security }).ToArray<object>();

    /// <summary>Joins a network in range; null on success, else why it failed.</summary>
    string? JoinWifi(JsonElement message)
    {
        string ssid = Text(message, "ssid"), security = Text(message, "security"), password = Text(message, "password");
        var hidden = message.TryGetProperty("hidden", out var h) && h.ValueKind == JsonValueKind.True;
        var network = Network(ssid);
        var error = network is not { } n || n.Hidden && !hidden ? $"Wi-Fi network \"{ssid}\" was not found."
            : n.Security != security ? $"\"{ssid}\" uses {n.Security} security, not {security}."
            : n.Security != "open" && n.Password != password ? $"Could not join \"{ssid}\": wrong password." : null;
        if (error is not null) { Record("wifi", "disconnected", ("reason", "network_error"), ("wifiState", "join_failed")); return error; }
        lock (gate) (state.Ssid, state.Security, state.Password, state.Hidden) = (ssid, security, password, hidden);
        Save();
        Record("wifi", "connected", ("wifiState", "connected"));
        Monitor($"Joined Wi-Fi {ssid}.");
        return null;
    }

    object SetEvent(JsonElement message)
    {
        string eventType = Text(message, "eventType"), boardType = Text(message, "boardType");
        if (!Boards.TryGetValue(boardType, out var expected) || expected != eventType) return Fail("Unknown event or board.");
        lock (gate) (state.EventType, state.BoardType) = (eventType, boardType);
        Save();
        Monitor($"Now showing {boardType}.");
        return new { ok = true };
    }

    object SetServer(JsonElement message)
    {
        string address = Text(message, "serverAddress"), folder = Text(message, "serverFolder"), serverId = Text(message, "serverId");
        var port = message.GetProperty("serverPort").GetInt32();
        if (!IsServer(address, port, folder, serverId)) return Fail("Invalid server assignment.");
        WriteAssignment(assignment with { Address = address, Port = port, Folder = folder, ServerId = serverId, ServerName = Text(message, "serverName") });
        Record("server", "started", ("reason", "assignment_changed"));
        Monitor($"Server set to {address}:{port}/{folder}.");
        return new { ok = true };
    }

    object PrepareReset()
    {
        var code = RandomNumberGenerator.GetInt32(100_000_000).ToString("D8");
        var requestId = Guid.NewGuid().ToString("D");
        lock (gate) reset = (requestId, code, DateTimeOffset.UtcNow.AddMinutes(5), 0);
        Monitor($"FACTORY RESET CODE (5 minutes): {code[..4]}-{code[4..]}");
        return new { ok = true, requestId, expiresInSeconds = 300 };
    }

    object FactoryReset(JsonElement message)
    {
        var code = Text(message, "code").Replace("-", "").Replace(" ", "");
        lock (gate)
        {
            if (reset is not { } open || open.RequestId != Text(message, "requestId") || open.Expires < DateTimeOffset.UtcNow)
                return Fail("This reset request expired. Show a new reset code.");
            if (open.Code != code)
            {
                reset = open.Failures + 1 < 5 ? open with { Failures = open.Failures + 1 } : null;
                return Fail(reset is null ? "Too many wrong codes. Show a new reset code." : "The reset code does not match the Beacon monitor.");
            }
            reset = null; working = true;
        }
        Monitor("Factory reset accepted. Erasing settings…");
        _ = Task.Run(async () =>
        {
            await Task.Delay(2000);
            lock (gate)
            {
                state = new State { Name = state.Name, Events = state.Events };
                File.Delete(enrollmentPath);
                enrollmentText = "";
                assignment = new("", "", "", 0, "Live", "");
                session = null; pairing = null; released = false;
            }
            Save();
            Record("wifi", "disconnected", ("reason", "factory_reset"));
            restart.TrySetResult("reset");
        });
        return new { ok = true, restartNeeded = false };
    }

    object CancelReset(JsonElement message)
    {
        bool cancelled;
        lock (gate)
        {
            cancelled = reset is { } open && open.RequestId == Text(message, "requestId");
            if (cancelled) reset = null;
        }
        if (cancelled) Monitor("Factory reset cancelled.");
        return new { ok = true, cancelled };
    }

    object Power(JsonElement message, string action)
    {
        var mutation = Text(message, "mutation");
        if (Text(message, "confirmBeacon") != Id) return Fail("This request was meant for another Beacon.");
        if (!Guid.TryParse(mutation, out _)) return Fail("Invalid request id.");
        var reply = new { ok = true, operation = new { scheduled = true, action, mutation, delaySeconds = 3 } };
        lock (gate)
        {
            // The same confirmed request sent again is answered without scheduling twice.
            if (mutations.Contains(mutation)) return reply;
            if (working) return Fail("Wait for the current Beacon operation to finish.");
            mutations.Add(mutation); working = true;
        }
        Monitor(action == "rebootBeacon" ? "Reboot in 3 seconds." : "Shutting down in 3 seconds.");
        _ = Task.Delay(3000).ContinueWith(_ => restart.TrySetResult(action == "rebootBeacon" ? "reboot" : "shutdown"));
        return reply;
    }
}
