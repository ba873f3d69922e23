/*
 * Tests for the Beacon utilities: UDP discovery, the encrypted management API, diagnostics export
 * and display presentation rules, event choices, the Bluetooth transport, enrollment and the
 * Beacon displays tab. Fakes play the Beacon: LoopbackUdp answers one discovery or enrollment
 * datagram on a loopback socket, ManagementBeacon decrypts and answers management envelopes handed
 * to it as the client's transport, and BeaconBluetoothTests runs a TCP line server that the WinRT
 * stubs reach through TORNEVEX_BLUETOOTH. Form-level tests run inside MainFormHarness with a
 * LoopbackServer and read private fields or call private methods by name through Private.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace TorneVex.Tests;

/// <summary>A Beacon's UDP side on 127.0.0.1: answers one datagram with the replies built from it.</summary>
static class LoopbackUdp
{
    /// <summary>
    /// The sockets are bound to port 0, so this reads the port the system picked and the client
    /// under test is pointed at it.
    /// </summary>
    internal static int Port(UdpClient udp) => ((IPEndPoint)udp.Client.LocalEndPoint).Port;

    /// <summary>
    /// Runs on a worker task so the test can start the client's probe first and await both. It
    /// takes exactly one datagram, sends every reply built from it back to that sender in list
    /// order, and returns the request with the sender's endpoint so a test can send further
    /// datagrams to the same client.
    /// </summary>
    internal static Task<(JsonElement Request, IPEndPoint From)> Serve(UdpClient udp, Func<JsonElement, object[]> replies) => Task.Run(() =>
    {
        // Without this, a client that never sent would leave Receive blocked forever; with it
        // Receive throws after 5 seconds and the awaited task fails the test.
        udp.Client.ReceiveTimeout = 5000;
        var from = new IPEndPoint(IPAddress.Any, 0);
        using var document = JsonDocument.Parse(udp.Receive(ref from));
        // Clone is needed because the document is disposed when the lambda returns, after which
        // its RootElement could not be read.
        var request = document.RootElement.Clone();
        foreach (var reply in replies(request)) Send(udp, reply, from);
        return (request, from);
    });

    internal static void Send(UdpClient udp, object reply, IPEndPoint to)
    {
        // Byte arrays go out unchanged so a test can send a datagram that is not JSON; anything
        // else is serialized as a JSON object.
        var bytes = reply as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(reply);
        udp.Send(bytes, bytes.Length, to);
    }

    /// <summary>
    /// A valid reply must echo the nonce of the client's probe; replies built with any other nonce,
    /// such as "stale", act as answers to an earlier probe.
    /// </summary>
    internal static string Nonce(JsonElement request) => request.GetProperty("nonce").GetString()!;
}

/// <summary>The Beacon side of the encrypted management API, answering through the client's transport.</summary>
sealed class ManagementBeacon(string beaconId)
{
    /// <summary>
    /// A 32-digit hex pairing code; Hex turns it into the 16 bytes hashed into the pairing secret.
    /// Tests pass it either as is or as eight groups of four joined by hyphens.
    /// </summary>
    internal const string Code = "0123456789abcdef0123456789ABCDEF";
    /// <summary>
    /// Every path the client sent, in order, so a test can prove that a refused call never left the
    /// client.
    /// </summary>
    internal readonly List<string> Paths = [];
    /// <summary>
    /// PairingAvailable is reported in each challenge reply; Tamper flips one bit of every sealed
    /// reply so the client's tag check fails.
    /// </summary>
    internal bool PairingAvailable = true, Tamper;
    /// <summary>
    /// Reported by the status action and replaced by setEvent, so a test can read what the client
    /// assigned.
    /// </summary>
    internal (string EventType, string BoardType) Event = ("beam", "womens-beam");
    /// <summary>
    /// Base64 key proposed by the client in its pair action; it encrypts every later envelope not
    /// flagged as pairing.
    /// </summary>
    string? key;
    /// <summary>
    /// Replaced by a new random value on each /challenge request; every envelope must echo the
    /// latest one and it is bound into the AAD, so replies to an older challenge no longer decrypt.
    /// </summary>
    string challenge = "";

    /// <summary>
    /// Matches the client's transport delegate, so a client can be given side.Answer.
    /// /pairing-request and /challenge are answered in clear, while any other path is treated as an
    /// encrypted envelope and passed to Rpc.
    /// </summary>
    internal Task<JsonElement> Answer(string path, object value, CancellationToken _)
    {
        Paths.Add(path);
        object reply = path switch
        {
            "/pairing-request" => new { beaconId },
            "/challenge" => new { beaconId, protocol = "pelneno-management/1", pairingAvailable = PairingAvailable, challenge = challenge = Guid.NewGuid().ToString("N") },
            _ => Rpc(JsonSerializer.SerializeToElement(value))
        };
        // The reply goes through JSON so the client receives a JsonElement, as it would from a
        // real Beacon.
        return Task.FromResult(JsonSerializer.SerializeToElement(reply));
    }

    /// <summary>
    /// Decrypts the envelope, runs its action and seals the answer. An envelope for another beacon,
    /// client or challenge fails the tag check, because all three are part of the AAD.
    /// </summary>
    object Rpc(JsonElement envelope)
    {
        var clientId = envelope.GetProperty("clientId").GetString();
        Assert.Equal(challenge, envelope.GetProperty("challenge").GetString());
        // Pairing envelopes use SHA-256 of the UTF-8 text "pelneno-pairing-v1:" followed by the 16
        // code bytes, which gives a 32-byte AES-256 key; any other envelope uses the key stored by
        // an earlier pair action.
        var secret = envelope.GetProperty("pairing").GetBoolean()
            ? SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("pelneno-pairing-v1:").Concat(Hex(Code)).ToArray())
            : Convert.FromBase64String(key!);
        // For example "pelneno-management/1|beacon-gym1|<clientId>|<challenge>"; the reply's AAD
        // is this text followed by "|response".
        var aad = Encoding.UTF8.GetBytes($"pelneno-management/1|{beaconId}|{clientId}|{challenge}");
        var plain = Gcm(false, secret, Convert.FromBase64String(envelope.GetProperty("nonce").GetString()!), Convert.FromBase64String(envelope.GetProperty("ciphertext").GetString()!), aad);
        var message = JsonDocument.Parse(plain).RootElement;
        object answer;
        switch (message.GetProperty("action").GetString())
        {
            // pair stores the client's proposed key; a client built later on the same folder needs
            // no pairing, as the first test shows.
            case "pair": key = message.GetProperty("proposedKey").GetString(); answer = new { ok = true }; break;
            case "status": answer = new { ok = true, beaconId, eventType = Event.EventType, boardType = Event.BoardType, capabilities = new[] { "compBoardV1", "diagnosticsV1" } }; break;
            case "setEvent": Event = (message.GetProperty("eventType").GetString()!, message.GetProperty("boardType").GetString()!); answer = new { ok = true }; break;
            // The client is expected to raise this error text as the message of an
            // InvalidOperationException.
            default: answer = new { ok = false, error = "Unknown action." }; break;
        }
        // Each reply gets a fresh random 12-byte nonce, so the same key never encrypts two replies
        // under one nonce.
        var iv = new byte[12];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(iv);
        // The "|response" suffix makes the reply's AAD differ from the request's, so a request
        // sealed by the client cannot pass as a reply.
        var sealed_ = Gcm(true, secret, iv, JsonSerializer.SerializeToUtf8Bytes(answer), [.. aad, .. Encoding.UTF8.GetBytes("|response")]);
        // Changing the first ciphertext byte makes the client's tag check fail, which the test
        // expects as a CryptographicException.
        if (Tamper) sealed_[0] ^= 1;
        return new { nonce = Convert.ToBase64String(iv), ciphertext = Convert.ToBase64String(sealed_) };
    }

    /// <summary>AES-GCM with a 16-byte tag after the ciphertext, as the client sends and expects.</summary>
    static byte[] Gcm(bool encrypt, byte[] key, byte[] iv, byte[] input, byte[] aad)
    {
        // Encrypting appends the 128-bit tag to the ciphertext; decrypting expects that tag at the
        // end of input, and DoFinal throws InvalidCipherTextException when the tag does not match.
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, iv, aad));
        var output = new byte[cipher.GetOutputSize(input.Length)];
        cipher.DoFinal(output, cipher.ProcessBytes(input, 0, input.Length, output, 0));
        return output;
    }

    /// <summary>
    /// Reads two hex digits per byte in either case, so "0A1b" gives 0x0A, 0x1B; a trailing odd
    /// digit is ignored. The Bluetooth tests also use it to decode WRITE lines.
    /// </summary>
    internal static byte[] Hex(string hex) => [.. Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16))];
}

public class BeaconUtilitiesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own credential folder,
    /// which Dispose deletes with everything the clients stored there.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "beacon-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// Splits the 32-character code into eight groups of four, for example
    /// "0123-4567-89ab-cdef-0123-4567-89AB-CDEF".
    /// </summary>
    static string Grouped(string code) => string.Join("-", Enumerable.Range(0, 8).Select(i => code.Substring(i * 4, 4)));

    [Fact]
    public async Task FoundBeaconPairsOnceAndChangesItsEvent()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The dialog's Find Address path, with the discovery port of the loopback Beacon.
        var discovery = BeaconUtilitiesClient.DiscoverProbeAsync(IPAddress.Any, IPAddress.Loopback, LoopbackUdp.Port(udp), default);
        await LoopbackUdp.Serve(udp, r => [new { protocol = "pelneno-beacon/1", nonce = LoopbackUdp.Nonce(r), beaconId = "beacon-gym1", name = "Gym Beacon", serverName = "Main Gym" }]);
        // The reply carries no address, so the Beacon's address is taken from the datagram's
        // source, here 127.0.0.1.
        var beacon = Assert.Single(await discovery);
        Assert.Equal(("beacon-gym1", "Gym Beacon", "127.0.0.1", "Main Gym"), (beacon.Id, beacon.Name, beacon.Address, beacon.AssignedServer));

        var side = new ManagementBeacon(beacon.Id);
        using (var client = new BeaconManagementClient(beacon, folder, transport: side.Answer))
        {
            // The pairing steps run in the dialog's order: prepare first, then pair with the code
            // as the user types it, in groups.
            await client.PreparePairingAsync(default);
            await client.PairAsync(Grouped(ManagementBeacon.Code), default);
            var status = await client.SendAsync(new { action = "status" });
            // Leaderboard maps to event "all" and board "mens-history"; EnsureSupported passes
            // because the status lists compBoardV1.
            var choice = BeaconEventChoice.All.Single(c => c.Label == "Leaderboard");
            BeaconEventChoice.EnsureSupported(choice.BoardType, status);
            await client.SendAsync(new { action = "setEvent", eventType = choice.EventType, boardType = choice.BoardType });
        }
        Assert.Equal(("all", "mens-history"), side.Event);
        // The pairing is kept: a later client talks to the Beacon without pairing again.
        using var later = new BeaconManagementClient(beacon, folder, transport: side.Answer);
        Assert.True(later.HasCredential);
        // The status comes back through the key stored by the first client, and its board shows
        // that the setEvent took effect.
        Assert.Equal("mens-history", (await later.SendAsync(new { action = "status" })).GetProperty("boardType").GetString());
    }

    [Fact]
    public async Task ManagementRefusesUnpairedBadCodesImpostorsFailuresAndTamperedReplies()
    {
        var beacon = new UtilityBeacon("beacon-gym1", "Gym", "127.0.0.1", "");
        var side = new ManagementBeacon(beacon.Id);
        // An Id containing "/" and ".." is refused when the client is built, before any call.
        Assert.Throws<InvalidOperationException>(() => new BeaconManagementClient(beacon with { Id = "beacon-../x" }, folder, transport: side.Answer));
        using var client = new BeaconManagementClient(beacon, folder, transport: side.Answer);
        // Without a stored key the client refuses to send, and, as the Paths check below shows,
        // nothing reaches the Beacon.
        Assert.Contains("Pair this Companion", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(new { action = "status" }))).Message);
        // A code of only two groups is refused locally for its group count.
        Assert.Contains("eight groups", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.PairAsync("0123-4567", default))).Message);
        Assert.Empty(side.Paths);

        side.PairingAvailable = false;
        // The challenge reply says pairing is unavailable, so the client stops before sending any
        // key.
        Assert.Contains("Pairing is not available", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.PairAsync(ManagementBeacon.Code, default))).Message);
        side.PairingAvailable = true;
        // The ungrouped 32-digit code is accepted as well as the grouped one.
        await client.PairAsync(ManagementBeacon.Code, default);
        Assert.Equal("Unknown action.", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(new { action = "selfDestruct" }))).Message);
        side.Tamper = true;
        // The tampered reply fails authentication in the client and surfaces as
        // CryptographicException.
        await Assert.ThrowsAsync<CryptographicException>(() => client.SendAsync(new { action = "status" }));

        // The impostor shares the folder and the transport, but the side still answers as
        // "beacon-gym1", which does not match the Id this client expects.
        using var impostor = new BeaconManagementClient(beacon with { Id = "beacon-gym2" }, folder, transport: side.Answer);
        Assert.Contains("identity changed", (await Assert.ThrowsAsync<InvalidOperationException>(() => impostor.PreparePairingAsync(default))).Message);
    }

    [Fact]
    public async Task DiagnosticsShowRefusalsAndUnsupportedReportsOnTheStatusLine()
    {
        // A fresh random id means no stored pairing exists in the default location, so the dialog
        // reports the missing pairing on its status line.
        using (var unpaired = new BeaconDiagnosticsDialog(new UtilityBeacon("beacon-" + Guid.NewGuid().ToString("N"), "Gym", "127.0.0.1", "")))
        {
            await unpaired.RefreshAsync();
            Assert.Equal("Pair this Companion with the Beacon first.", Private.Field<Label>(unpaired, "status").Text);
        }

        using var dialog = new BeaconDiagnosticsDialog(new UtilityBeacon("beacon-gym1", "Gym", "127.0.0.1", ""),
            (_, _) => Task.FromResult(JsonDocument.Parse("{\"schemaVersion\":2}").RootElement));
        await dialog.RefreshAsync();
        Assert.Equal("Unsupported diagnostics format. Update Companion.", Private.Field<Label>(dialog, "status").Text);
    }

    [Fact]
    public void AssignOverSshStopsBeforeTheBeaconWhenTheServerHasNoIdentity()
    {
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, async _ =>
        {
            // discoverOnShow is false so the dialog does not search the network when it opens; the
            // address and password are typed into its private controls.
            using var dialog = new BeaconServerDialog("127.0.0.1", server.Port, "Live", discoverOnShow: false);
            Private.Field<ComboBox>(dialog, "beacons").Text = "127.0.0.1";
            Private.Field<TextBox>(dialog, "password").Text = "beacon-admin";
            await (Task)Private.Call(typeof(BeaconServerDialog), dialog, "AssignAsync")!;
            // The loopback server has no identity, so assignment stops with this status line.
            Assert.Equal("Setup stopped: Run PelneNo Beacon Setup Update on the scoring server first.", Private.Field<Label>(dialog, "status").Text);
        });
    }

    [Fact]
    public async Task AddressDiscoveryKeepsOnlyValidEchoedRepliesFromTheTypedAddress()
    {
        // Loopback, multicast and broadcast addresses and a name that is not an IP address are all
        // refused before any probe is sent.
        foreach (var typed in new[] { "127.0.0.1", "224.0.0.1", "255.255.255.255", "gym" })
            await Assert.ThrowsAsync<InvalidOperationException>(() => BeaconUtilitiesClient.DiscoverAddressAsync(typed, default));

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var stranger = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
        var discovery = BeaconUtilitiesClient.DiscoverProbeAsync(IPAddress.Any, IPAddress.Loopback, LoopbackUdp.Port(udp), default);
        var (request, from) = await LoopbackUdp.Serve(udp, r =>
        {
            var nonce = LoopbackUdp.Nonce(r);
            // Dropped in order: a stale nonce, a newer protocol version, an id with a space, a
            // reply with no id and a datagram that is not JSON. Only the last reply is kept.
            return
            [
                new { protocol = "pelneno-beacon/1", nonce = "stale", beaconId = "beacon-stale" },
                new { protocol = "pelneno-beacon/2", nonce, beaconId = "beacon-future" },
                new { protocol = "pelneno-beacon/1", nonce, beaconId = "beacon-bad id" },
                new { protocol = "pelneno-beacon/1", nonce },
                Encoding.UTF8.GetBytes("not json"),
                new { protocol = "pelneno-beacon/1", nonce, beaconId = "beacon-gym1", name = "Gym\u0007" + new string('x', 100), displayId = "d1", released = true, serverName = "Main" }
            ];
        });
        // The probe's own protocol name differs from the one the Beacon uses in its replies.
        Assert.Equal("pelneno-beacon-discovery/1", request.GetProperty("protocol").GetString());
        // A valid reply from another address than the typed one is not this Beacon.
        LoopbackUdp.Send(stranger, new { protocol = "pelneno-beacon/1", nonce = LoopbackUdp.Nonce(request), beaconId = "beacon-other" }, from);

        var beacon = Assert.Single(await discovery);
        Assert.Equal("beacon-gym1", beacon.Id);
        // The bell character is removed and the name is cut to 80 characters: "Gym" plus 77 x.
        Assert.Equal("Gym" + new string('x', 77), beacon.Name);
        // released is true, so the server shows as "Unassigned" although the reply names "Main".
        Assert.Equal(("d1", true, "Unassigned"), (beacon.DisplayId, beacon.Released, beacon.AssignedServer));
    }

    [Fact]
    public async Task SweepProbesBothBroadcastsAndSweepsHostsOnlyWhenNobodyAnswered()
    {
        var network = (IPAddress.Parse("10.77.0.5"), IPAddress.Parse("255.255.255.252"));
        var probed = new List<string>();
        static UtilityBeacon Beacon(string id, string name) => new(id, name, "10.77.0.6", "");
        Task<List<UtilityBeacon>> Answering(IPAddress source, IPAddress target, CancellationToken _)
        {
            lock (probed) probed.Add(target.ToString());
            return Task.FromResult(new List<UtilityBeacon> { Beacon("beacon-z", "Zulu"), Beacon("beacon-a", "Alpha") });
        }
        // The same network is passed twice, and the sweep delegate throws so the test fails if a
        // sweep runs while probes get answers.
        var found = await BeaconUtilitiesClient.DiscoverOnNetworksAsync([network, network], Answering, default,
            (_, _, _) => throw new InvalidOperationException("no sweep expected"));
        Assert.Equal(new[] { "10.77.0.7", "255.255.255.255" }, probed.OrderBy(p => p, StringComparer.Ordinal));
        // Both probes return both beacons, yet each appears once, sorted by name.
        Assert.Equal(new[] { "Alpha", "Zulu" }, found.Select(b => b.Name));

        IReadOnlyList<IPAddress>? swept = null;
        // When no probe gets an answer, the sweep runs instead.
        var hosts = await BeaconUtilitiesClient.DiscoverOnNetworksAsync([network], (_, _, _) => Task.FromResult(new List<UtilityBeacon>()), default,
            (_, targets, _) => { swept = targets; return Task.FromResult(new List<UtilityBeacon> { Beacon("beacon-h", "Host") }); });
        // The sweep covers both host addresses of the /30, including the computer's own address
        // 10.77.0.5.
        Assert.Equal(new[] { "10.77.0.5", "10.77.0.6" }, swept!.Select(a => a.ToString()));
        Assert.Equal("beacon-h", Assert.Single(hosts).Id);
    }
}

public class BeaconRulesTests
{
    /// <summary>
    /// Clone detaches the element from its document, so it stays readable after the parse.
    /// </summary>
    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    [Fact]
    public void DiagnosticsNeedTheCapabilityAndExportFormatsTheReport()
    {
        // Passes when capabilities is an array holding "diagnosticsV1".
        BeaconDiagnosticsReport.EnsureSupported(Json("""{"capabilities":["diagnosticsV1"]}"""));
        // Refused: no capabilities, a string instead of an array, and an array whose items do not
        // include diagnosticsV1.
        foreach (var status in new[] { "{}", """{"capabilities":"diagnosticsV1"}""", """{"capabilities":[1,"compBoardV1"]}""" })
            Assert.Contains("Diagnostics firmware update", Assert.Throws<InvalidOperationException>(() => BeaconDiagnosticsReport.EnsureSupported(Json(status))).Message);

        var report = Json("""
            {"generatedAt":"bogus","assignment":{"displayId":"d1","environment":"Live"},
             "health":{"wifi":{"state":"connected","signalPercent":72},"server":{"state":"weird"},"board":{"state":"stale"}},
             "uptimeSeconds":90061,"hours":24,"journalAvailable":false,"limited":true,
             "events":[
               {"at":"x","source":"server","outcome":"timeout","httpStatus":503,"reason":"connection_refused","nexusReasonCode":"display_busy","requestMilliseconds":120,"probeScheduled":false},
               {"source":"wifi\u0007","outcome":"disconnected","durationSeconds":12.0,"previousOutcome":"connected"}]}
            """);
        // The last argument is the firmware version shown in the heartbeat line.
        var text = BeaconDiagnosticsReport.Export(report, new UtilityBeacon("beacon-gym1", "Gym", "10.77.0.6", ""), "1.2.3");
        var lines = text.Split(["\r\n", "\n"], StringSplitOptions.None);
        Assert.Contains("Beacon: Gym (beacon-gym1)", lines);
        // The "bogus" timestamp becomes Unknown time rather than failing the export.
        Assert.Contains("Report generated: Unknown time", lines);
        Assert.Contains("Assigned display: d1 | Environment: Live", lines);
        // An unknown server state such as "weird" is shown as an invalid server response.
        Assert.Contains("Wi-Fi: Connected (signal 72%)    |    Assigned server: Invalid server response", lines);
        // 90061 seconds is 86400 + 3600 + 60 + 1, so 1 day, 1 hour and 1 minute; leftover seconds
        // are dropped. A "stale" board state means no validated heartbeat.
        Assert.Contains("Scoreboard heartbeat: No current validated board heartbeat    |    Beacon uptime: 1d 01h 01m    |    Firmware: 1.2.3", lines);
        Assert.Contains("Health sample not yet available. Refresh shortly.", lines);
        Assert.Contains("Requested history: last 24 hours.", lines);
        Assert.Contains("Journal unavailable: history could not be read.", lines);
        Assert.Contains("History limited: showing the most recent retained events that fit the response.", lines);
        // The event "at" of "x" also becomes Unknown time; status, reason and Nexus code are
        // turned into text, and probeScheduled false reads as rate-limited follow-up checks.
        var first = Array.IndexOf(lines, "Unknown time | server | Request timed out | HTTP 503; Connection refused; Nexus could not lock the display file (display_busy); Request took 120 ms; Follow-up checks rate-limited; Result: timeout");
        var second = Array.IndexOf(lines, "Unknown time | wifi | Connection recovered | Observed interruption approximately 12 seconds (sampled); Previous result: connected; Result: disconnected");
        // Events keep their report order on adjacent lines; the bell character after "wifi" is
        // removed.
        Assert.True(first > 0 && second == first + 1, text);

        // A report missing required members throws the KeyNotFoundException of
        // JsonElement.GetProperty.
        Assert.Throws<KeyNotFoundException>(() => BeaconDiagnosticsReport.Export(Json("""{"health":{},"hours":1,"journalAvailable":true,"limited":false}"""), new UtilityBeacon("beacon-a", "A", "10.77.0.6", ""), ""));
        // The value is 202 characters, so Text cuts it to 150; a value that is not a string gives
        // "".
        Assert.Equal(150, BeaconDiagnosticsReport.Text(Json($$"""{"n":"a\u0001{{new string('x', 200)}}"}"""), "n").Length);
        Assert.Equal("", BeaconDiagnosticsReport.Text(Json("""{"n":5}"""), "n"));
    }

    /// <summary>
    /// Starts each case from a beacon-only display named "Beam Beacon" and applies the case's
    /// settings.
    /// </summary>
    static DisplayAssignment Display(Action<DisplayAssignment> set)
    {
        var display = new DisplayAssignment { DisplayName = "Beam Beacon", IsBeaconOnly = true };
        set(display);
        return display;
    }

    /// <summary>
    /// Unpadded base64url text, the form in which Identity expects the companion's computer name.
    /// </summary>
    static string Shared(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void BeaconDisplayIdentityStatusLastSeenAndPreferredId()
    {
        // Identity shows the decoded computer name followed by the reserved id, the id alone when
        // no name is known, and a fallback text that depends on whether the reservation is known.
        Assert.Equal("Gym PC (beacon-a1)", BeaconDisplayPresentation.Identity(Display(d => { d.ReservedBeaconId = "beacon-a1"; d.Companion.ComputerName = Shared("Gym PC"); })));
        Assert.Equal("beacon-a1", BeaconDisplayPresentation.Identity(Display(d => d.ReservedBeaconId = "beacon-a1")));
        Assert.Equal("No Beacon assigned", BeaconDisplayPresentation.Identity(Display(d => d.ReservationKnown = true)));
        Assert.Equal("Assignment unavailable", BeaconDisplayPresentation.Identity(Display(_ => { })));

        // A display shows as "Displaying" only when board, validated session, active session and
        // companion all hold.
        var showing = Display(d => { d.Board.Available = d.Board.SessionValidated = d.ActiveSession.Active = d.Companion.Available = true; });
        Assert.Equal("Displaying", BeaconDisplayPresentation.Status(showing));
        // Hidden and the multiple-computer warning are joined with " · " ahead of the other state.
        Assert.Equal("Hidden · Multiple-computer warning", BeaconDisplayPresentation.Status(Display(d => { d.Hidden = d.MultipleComputerWarning = d.Board.Available = d.Board.SessionValidated = d.ActiveSession.Active = true; })));
        Assert.Equal("Online; board not reporting", BeaconDisplayPresentation.Status(Display(d => d.Companion.Available = true)));
        Assert.Equal("Unassigned", BeaconDisplayPresentation.Status(Display(d => d.ReservationKnown = true)));
        Assert.Equal("Not reporting", BeaconDisplayPresentation.Status(Display(d => { d.ReservationKnown = true; d.ReservedBeaconId = "beacon-a1"; })));

        // The companion's time is preferred over the board's; with neither, "Not available" is
        // shown.
        Assert.Equal("c", BeaconDisplayPresentation.LastSeen(Display(d => { d.Companion.LastSeenAt = "c"; d.Board.LastSeenAt = "b"; })));
        Assert.Equal("b", BeaconDisplayPresentation.LastSeen(Display(d => d.Board.LastSeenAt = "b")));
        Assert.Equal("Not available", BeaconDisplayPresentation.LastSeen(Display(_ => { })));

        // An underscore is allowed in the id, while a newline or a slash makes PreferredId return
        // "".
        Assert.Equal("beacon-a_1", BeaconDisplayPresentation.PreferredId(Display(d => d.ReservedBeaconId = "beacon-a_1")));
        Assert.Equal("", BeaconDisplayPresentation.PreferredId(Display(d => d.ReservedBeaconId = "beacon-a1\n")));
        Assert.Equal("", BeaconDisplayPresentation.PreferredId(Display(d => d.ReservedBeaconId = "beacon-a/1")));

        showing.Companion.LiveViewAvailable = true;
        showing.ActiveSession.DeviceId = "beacon-a1";
        // With live view available and a device in the session, the display can be viewed; the
        // multiple-computer warning then blocks it.
        Assert.True(BeaconDisplayPresentation.CanView(showing));
        showing.MultipleComputerWarning = true;
        Assert.False(BeaconDisplayPresentation.CanView(showing));
    }

    [Fact]
    public void EventChoicesKeepTheirOrderAndNeedFirmwareCapabilities()
    {
        // The list order is fixed, since index 5 must be the VT/BB split.
        Assert.Equal(new[] { "womens-vault", "womens-bars", "womens-beam", "womens-floor", "womens-4x1", "womens-split-vtbb", "womens-split-ubfx",
            "mens-floor", "mens-pommel", "mens-rings", "mens-vault", "mens-parallelbars", "mens-highbar", "mens-multi", "mens-6x1", "mens-history" },
            BeaconEventChoice.All.Select(c => c.BoardType));
        Assert.Equal("1x2 Split - VT/BB", BeaconEventChoice.All[5].ToString());
        Assert.Equal("all", BeaconEventChoice.All[5].EventType);

        // The beam board needs no capability, Leaderboard needs compBoardV1 and the splits need
        // split1x2V1.
        BeaconEventChoice.EnsureSupported("womens-beam", Json("{}"));
        BeaconEventChoice.EnsureSupported("mens-history", Json("""{"capabilities":["compBoardV1"]}"""));
        BeaconEventChoice.EnsureSupported("womens-split-ubfx", Json("""{"capabilities":["split1x2V1"]}"""));
        Assert.Equal("Update this Beacon firmware before assigning Leaderboard.",
            Assert.Throws<InvalidOperationException>(() => BeaconEventChoice.EnsureSupported("mens-history", Json("""{"capabilities":["split1x2V1"]}"""))).Message);
        // Capabilities given as a string instead of an array count as missing.
        Assert.Contains("1x2 Split - VT/BB", Assert.Throws<InvalidOperationException>(() => BeaconEventChoice.EnsureSupported("womens-split-vtbb", Json("""{"capabilities":"split1x2V1"}"""))).Message);

        // Event "all" maps to the women's 4x1 board and a single event maps to its women's board.
        Assert.Equal("womens-4x1", BeaconEventChoice.LegacyBoard("all"));
        Assert.Equal("womens-beam", BeaconEventChoice.LegacyBoard("beam"));
        // The dialog reads the Beacon's board, or the legacy board of its event type.
        BeaconEventChoice? Current(string status) => (BeaconEventChoice?)Private.Call(typeof(BeaconUtilitiesDialog), null, "CurrentEvent", Json(status));
        Assert.Equal("Women's 4x1", Current("""{"eventType":"all"}""")?.Label);
        Assert.Equal("Men's Rings", Current("""{"eventType":"rings","boardType":"mens-rings"}""")?.Label);
        // An unknown boardType gives null.
        Assert.Null(Current("""{"boardType":"mens-trampoline"}"""));
    }
}

/// <summary>The Beacon's Bluetooth bridge (the line protocol of stubs/WinRT) on 127.0.0.1, named by TORNEVEX_BLUETOOTH for each test.</summary>
public class BeaconBluetoothTests : IDisposable
{
    /// <summary>
    /// Bound to port 0 on loopback; the chosen port goes into TORNEVEX_BLUETOOTH, where the WinRT
    /// stubs find the bridge.
    /// </summary>
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// The variable is process-wide, so it is saved here and restored in Dispose for other tests.
    /// </summary>
    readonly string? savedBridge = Environment.GetEnvironmentVariable("TORNEVEX_BLUETOOTH");
    /// <summary>
    /// Every line received on any connection; guarded by a lock because each connection is served
    /// on its own task.
    /// </summary>
    readonly List<string> lines = [];
    /// <summary>
    /// Hex payloads for successive READ replies; once empty, each READ gets "000000".
    /// </summary>
    readonly Queue<string> reads = new();
    /// <summary>
    /// One 20-second limit shared by all operations of the test, so a stalled exchange fails
    /// instead of hanging.
    /// </summary>
    readonly CancellationTokenSource limit = new(TimeSpan.FromSeconds(20));
    /// <summary>
    /// Lines sent in answer to SCAN, before its END line.
    /// </summary>
    string[] adverts = [];
    bool radioOn = true;

    public BeaconBluetoothTests()
    {
        listener.Start();
        Environment.SetEnvironmentVariable("TORNEVEX_BLUETOOTH", "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        // Accepts connections until Dispose stops the listener, which makes AcceptTcpClientAsync
        // throw and ends the loop.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TORNEVEX_BLUETOOTH", savedBridge);
        listener.Stop();
    }

    /// <summary>
    /// Records each line, then answers with one line chosen by its first word: SCAN streams the
    /// adverts then END, POWER turns the radio on, STATE and MTU report, READ returns the next
    /// queued payload, and anything else, such as CONNECT, SERVICE, CHAR or WRITE, gets OK.
    /// </summary>
    void Serve(TcpClient client)
    {
        using (client)
        {
            var reader = new StreamReader(client.GetStream());
            var writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
            try
            {
                for (string? line; (line = reader.ReadLine()) != null;)
                {
                    lock (lines) lines.Add(line);
                    var word = line.Split(' ')[0];
                    if (word == "SCAN") foreach (var advert in adverts) writer.WriteLine(advert);
                    if (word == "POWER") radioOn = true;
                    writer.WriteLine(word switch
                    {
                        "SCAN" => "END",
                        "STATE" => radioOn ? "STATE ON" : "STATE OFF",
                        "MTU" => "MTU 23",
                        "READ" => "DATA " + (reads.Count > 0 ? reads.Dequeue() : "000000"),
                        _ => "OK"
                    });
                }
            }
            catch (IOException) { }
        }
    }

    static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

    /// <summary>
    /// One reply chunk: type byte 01, the declared total length as two bytes in BitConverter's byte
    /// order, then the text's UTF-8 bytes in hex.
    /// </summary>
    static string Data(int total, string text) => "01" + Hex(BitConverter.GetBytes((ushort)total)) + Hex(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Turns each WRITE line's hex back into the bytes the transport wrote, in the order they were
    /// sent.
    /// </summary>
    List<byte[]> Writes() { lock (lines) return [.. lines.Where(l => l.StartsWith("WRITE ")).Select(l => ManagementBeacon.Hex(l.Substring(6)))]; }

    async Task<BeaconBluetoothTransport> ConnectAsync()
    {
        var transport = new BeaconBluetoothTransport();
        // The 48-bit address is sent as 12 hex digits in the CONNECT line, as the check in the
        // first test shows.
        await transport.ConnectAsync(new BluetoothBeacon("beacon-0a1b2c3d", -61, 0x0A1B2C3D4E5F), limit.Token);
        return transport;
    }

    [Fact]
    public async Task RequestGoesInChunksAndTheReplyIsReadAfterNotReady()
    {
        const string answer = """{"ssid":"","networks":[{"ssid":"Gym","signal":80,"security":"wpa2"}]}""";
        // An all-zero reply first: the transport must treat it as not ready and ask again from
        // offset 0.
        reads.Enqueue("000000");
        // The 69-byte answer is queued as 14-byte chunks at offsets 0, 14, 28, 42 and 56, the last
        // holding 13 bytes.
        for (var offset = 0; offset < answer.Length; offset += 14) reads.Enqueue(Data(answer.Length, answer.Substring(offset, Math.Min(14, answer.Length - offset))));
        using var transport = await ConnectAsync();
        var reply = await transport.SendAsync("/wifi/networks", new { }, limit.Token);
        Assert.Equal("Gym", reply.GetProperty("networks")[0].GetProperty("ssid").GetString());
        // The connection steps run in order: connect, MTU, service, then characteristic.
        lock (lines) Assert.Equal(new[] { "CONNECT 0A1B2C3D4E5F", "MTU", "SERVICE c4fef6b8-72aa-4ab7-b87e-b856f041ad21", "CHAR c4fef6b9-72aa-4ab7-b87e-b856f041ad21" }, lines.Take(4));

        // Request chunks: type 1, one message id, sequence from 0, last flag on the last only, 12 bytes (MTU 23 - 11) each at most.
        var writes = Writes();
        // Each request chunk has an 8-byte header (type, 4-byte id, 2-byte sequence, last flag)
        // before its payload.
        var chunks = writes.Where(w => w[0] == 1).ToList();
        var id = chunks[0].Skip(1).Take(4).ToArray();
        for (var i = 0; i < chunks.Count; i++)
        {
            Assert.Equal(id, chunks[i].Skip(1).Take(4));
            Assert.Equal(i, BitConverter.ToUInt16(chunks[i], 5));
            Assert.Equal(i == chunks.Count - 1 ? 1 : 0, chunks[i][7]);
            Assert.InRange(chunks[i].Length - 8, 1, 12);
        }
        // The 36-byte request body therefore goes out as three chunks of 12 bytes.
        Assert.Equal("""{"path":"/wifi/networks","value":{}}""", Encoding.UTF8.GetString([.. chunks.SelectMany(c => c.Skip(8))]));
        // Reply reads: type 2, the same id, the offset received so far (repeated after not ready), 17 wanted (MTU 23 - 6).
        var requests = writes.Where(w => w[0] == 2).ToList();
        Assert.All(requests, r => Assert.Equal((9, 17), (r.Length, (int)BitConverter.ToUInt16(r, 7))));
        Assert.All(requests, r => Assert.Equal(id, r.Skip(1).Take(4)));
        // For 69 bytes this expects offsets 0, 0, 14, 28, 42 and 56: the repeated 0 follows the
        // not-ready reply.
        Assert.Equal(new[] { 0 }.Concat(Enumerable.Range(0, (answer.Length + 13) / 14).Select(i => i * 14)), requests.Select(r => (int)BitConverter.ToUInt16(r, 5)));
    }

    [Fact]
    public async Task ShortOversizedChangingAndFailedRepliesAreRefused()
    {
        using var transport = await ConnectAsync();
        Task<JsonElement> Send() => transport.SendAsync("/wifi/connect", new { ssid = "Gym", security = "wpa2", password = "secret", hidden = false }, limit.Token);
        // Two bytes are shorter than a chunk header.
        reads.Enqueue("0102");
        Assert.Equal("Invalid Bluetooth response.", (await Assert.ThrowsAsync<InvalidOperationException>(Send)).Message);
        // Seven bytes of text under a declared total of 4.
        reads.Enqueue(Data(4, """{"a":1}"""));
        Assert.Equal("Invalid Bluetooth response size.", (await Assert.ThrowsAsync<InvalidOperationException>(Send)).Message);
        // The declared total changes from 10 to 11 between two chunks of one reply, so each
        // failing call uses only its own queued reads.
        reads.Enqueue(Data(10, """{"a":"""));
        reads.Enqueue(Data(11, """1}"""));
        Assert.Equal("Invalid Bluetooth response size.", (await Assert.ThrowsAsync<InvalidOperationException>(Send)).Message);
        // A declared total of zero is refused too.
        reads.Enqueue("010000");
        Assert.Equal("Invalid Bluetooth response size.", (await Assert.ThrowsAsync<InvalidOperationException>(Send)).Message);
        const string failed = """{"ok":false,"error":"Wrong Wi-Fi password."}""";
        reads.Enqueue(Data(failed.Length, failed));
        // A reply with ok false becomes an exception carrying the Beacon's error text.
        Assert.Equal("Wrong Wi-Fi password.", (await Assert.ThrowsAsync<InvalidOperationException>(Send)).Message);
        const string joined = """{"ok":true,"ssid":"Gym","address":"10.77.0.6"}""";
        reads.Enqueue(Data(joined.Length, joined));
        Assert.Equal("10.77.0.6", (await Send()).GetProperty("address").GetString());
    }

    [Fact]
    public async Task RadioIsTurnedOnAndScanReportsOnlyVersionOneBeaconServiceData()
    {
        radioOn = false;
        // The stub bridge reports the radio off, so the client must send POWER ON.
        await BeaconBluetooth.EnsureRadioAsync(limit.Token);
        lock (lines) Assert.Contains("POWER ON", lines);

        const string service = "21AD41F056B87EB8B74AAA72B8F6FEC4";
        // Each advert gives address, signal and service data; only data made of these 16 bytes,
        // version 01 and exactly four id bytes is kept. The rejects are version 02, three id
        // bytes, one extra byte and a changed first byte; lower-case hex is accepted.
        adverts =
        [
            $"ADV 0A1B2C3D4E5F -61 {service}010A1B2C3D",
            $"ADV 111111111111 -40 {service}020A1B2C3D",
            $"ADV 222222222222 -40 {service}010A1B2C",
            $"ADV 333333333333 -40 {service}010A1B2C3D00",
            $"ADV 444444444444 -40 00{service.Substring(2)}010A1B2C3D",
            $"ADV 555555555555 -70 {service.ToLowerInvariant()}01ffeeddcc"
        ];
        var found = new List<BluetoothBeacon>();
        await BeaconBluetooth.ScanAsync(b => { lock (found) found.Add(b); }, limit.Token);
        // The id is "beacon-" plus the four id bytes in lower-case hex, and results come in scan
        // order.
        Assert.Equal(new[] { ("beacon-0a1b2c3d", (short)-61, 0x0A1B2C3D4E5FUL), ("beacon-ffeeddcc", (short)-70, 0x555555555555UL) },
            found.Select(b => (b.Id, b.Signal, b.Address)));

        // Without the variable the stubs have no bridge, so no adapter is found.
        Environment.SetEnvironmentVariable("TORNEVEX_BLUETOOTH", null);
        Assert.Contains("no available Bluetooth Low Energy adapter", (await Assert.ThrowsAsync<InvalidOperationException>(() => BeaconBluetooth.EnsureRadioAsync(limit.Token))).Message);
    }
}

public class BeaconEnrollmentTests
{
    /// <summary>
    /// The discovery candidates are handled only as object here, so their properties are read by
    /// name.
    /// </summary>
    static object? Property(object target, string name) => target.GetType().GetProperty(name)!.GetValue(target);

    [Fact]
    public async Task DiscoveryGivesOneCandidatePerBeaconWithItsEnrollmentDetails()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // A private static method of MainForm, given the endpoints to probe and a token.
        var discovery = (Task)Private.Call(typeof(MainForm), null, "DiscoverBeaconsAsync", new[] { new IPEndPoint(IPAddress.Loopback, LoopbackUdp.Port(udp)) }, CancellationToken.None)!;
        var (request, _) = await LoopbackUdp.Serve(udp, r =>
        {
            var nonce = LoopbackUdp.Nonce(r);
            var fresh = new { protocol = "pelneno-beacon/1", nonce, beaconId = "beacon-new1", name = "Gym Beacon", nexusAddress = "10.77.0.2", nexusPort = 10088, enrollmentPort = 47778, configured = false, displayId = "", serverId = "" };
            // Dropped: the stale nonce and the reply without an enrollment port. The duplicated
            // fresh reply becomes one candidate, and the configured Beacon is still listed.
            return
            [
                new { protocol = "pelneno-beacon/1", nonce = "stale", beaconId = "beacon-stale", enrollmentPort = 47778 },
                new { protocol = "pelneno-beacon/1", nonce, beaconId = "beacon-noport" },
                fresh, fresh,
                new { protocol = "pelneno-beacon/1", nonce, beaconId = "beacon-set1", enrollmentPort = 47778, configured = true }
            ];
        });
        Assert.Equal("pelneno-beacon-discovery/1", request.GetProperty("protocol").GetString());
        await discovery;
        // The task's result type is not named here, so Result is read by reflection too.
        var found = ((System.Collections.IEnumerable)Property(discovery, "Result")!).Cast<object>().ToList();
        Assert.Equal(new[] { "beacon-new1", "beacon-set1" }, found.Select(c => (string)Property(c, "BeaconId")!));
        Assert.Equal(("Gym Beacon", "127.0.0.1", "10.77.0.2", 10088, 47778, false),
            ((string)Property(found[0], "Name")!, (string)Property(found[0], "Address")!, (string)Property(found[0], "NexusAddress")!,
             (int)Property(found[0], "NexusPort")!, (int)Property(found[0], "EnrollmentPort")!, (bool)Property(found[0], "Configured")!));
        Assert.True((bool)Property(found[1], "Configured")!);
    }

    [Fact]
    public void EnrollmentSendsThisServerAndWaitsForThatBeaconsAnswer()
    {
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, async form =>
        {
            // The server address and identity set here are what the enrollment message must carry.
            Private.Field<ServerInfo>(form, "server").IPAddress = "10.77.0.2";
            var identity = Guid.NewGuid();
            typeof(MainForm).GetField("selectedServerIdentity", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, identity);
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Task<bool> Enroll() => (Task<bool>)Private.Call(typeof(MainForm), form, "EnrollBeaconAsync",
                new IPEndPoint(IPAddress.Loopback, LoopbackUdp.Port(udp)), "beacon-new1", "disp-7", "beam", CancellationToken.None)!;

            var enrolling = Enroll();
            // The refusal from another Beacon comes first and must be ignored; only the named
            // Beacon's answer settles the result.
            var (message, _) = await LoopbackUdp.Serve(udp, _ =>
            [
                new { protocol = "pelneno-beacon-enroll/1", beaconId = "beacon-other", ok = false },
                new { protocol = "pelneno-beacon-enroll/1", beaconId = "beacon-new1", ok = true }
            ]);
            Assert.True(await enrolling);
            Assert.Equal(("pelneno-beacon-enroll/1", "beacon-new1", "disp-7", "beam", "10.77.0.2", server.Port),
                (message.GetProperty("protocol").GetString(), message.GetProperty("beaconId").GetString(), message.GetProperty("displayId").GetString(),
                 message.GetProperty("eventType").GetString(), message.GetProperty("serverAddress").GetString(), message.GetProperty("serverPort").GetInt32()));
            Assert.Equal(Private.Field<string>(form, "ServerScriptFolder"), message.GetProperty("serverFolder").GetString());
            Assert.Equal(identity.ToString("D"), message.GetProperty("serverId").GetString());

            // A refusal from the named Beacon makes enrollment return false.
            var refused = Enroll();
            await LoopbackUdp.Serve(udp, _ => [new { protocol = "pelneno-beacon-enroll/1", beaconId = "beacon-new1", ok = false }]);
            Assert.False(await refused);
        });
    }
}

public class BeaconDisplaysTabTests
{
    [Fact]
    public void TabShowsBeaconOnlyDisplaysWithTheirCountAndHidesWhenNoneRemain()
    {
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, form =>
        {
            var tabs = Private.Field<TabControl>(form, "configuredDisplayTabs");
            var tab = Private.Field<TabPage>(form, "beaconDisplaysTab");
            var panel = Private.Field<BeaconDisplayPanel>(form, "beaconDisplayPanel");
            // The tab is hidden until a Beacon-only display is known.
            Assert.DoesNotContain(tab, tabs.TabPages.Cast<TabPage>());

            // Vault PC is not Beacon-only and Old Beacon is deleted, so only two displays count.
            var displays = new[]
            {
                new DisplayAssignment { DisplayId = "b1", DisplayName = "Beam Beacon", IsBeaconOnly = true, Hidden = true, ReservationKnown = true, ReservedBeaconId = "beacon-a1" },
                new DisplayAssignment { DisplayId = "c1", DisplayName = "Vault PC" },
                new DisplayAssignment { DisplayId = "b2", DisplayName = "Floor Beacon", IsBeaconOnly = true, Companion = { Available = true, LastSeenAt = "2025-03-01 10:00" } },
                new DisplayAssignment { DisplayId = "b3", DisplayName = "Old Beacon", IsBeaconOnly = true, Deleted = true }
            };
            Private.Call(typeof(MainForm), form, "UpdateBeaconDisplayTab", displays.AsEnumerable());
            Assert.Contains(tab, tabs.TabPages.Cast<TabPage>());
            Assert.Equal("Beacon Displays (2)", tab.Text);
            // Each row joins its columns: name, identity, status and last seen.
            var rows = panel.Displays.Items.Cast<ListViewItem>().Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
            Assert.Equal(new[]
            {
                "Beam Beacon | beacon-a1 | Hidden · Not reporting | Not available",
                "Floor Beacon | Assignment unavailable | Online; board not reporting | 2025-03-01 10:00"
            }, rows);
            Assert.StartsWith("1 Beacon display is hidden", Private.Field<Label>(panel, "notice").Text);

            // An empty list removes the tab again, and its count drops to zero.
            Private.Call(typeof(MainForm), form, "UpdateBeaconDisplayTab", Enumerable.Empty<DisplayAssignment>());
            Assert.DoesNotContain(tab, tabs.TabPages.Cast<TabPage>());
            Assert.Equal("Beacon Displays (0)", tab.Text);
            return Task.CompletedTask;
        });
    }
}
