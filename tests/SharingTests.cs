/*
 * Drives the two sharing services and the update download chain end to end against local
 * endpoints. SharingKit provides temp folders, a bounded polling wait, a read of the private busy
 * flag and an upload handler that records each request's Authorization header and JSON body.
 * BeaconStandIn speaks the encrypted management protocol on loopback, so BeaconHistorySharing
 * reads status and diagnostics through its own client before uploading. MeetSummarySharing is fed
 * receipt files written into its epoch folder, and the update tests serve release JSON from an
 * HttpListener on a free port. Configure and Start begin a background pass, so tests wait for busy
 * to clear before asserting.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorneVex.Tests;

/// <summary>Temp folders, bounded waits and the captured uploads the sharing tests share.</summary>
static class SharingKit
{
    /// <summary>
    /// Shaped as cr1_ followed by 64 lowercase hex digits, which ValidToken accepts; the invalid
    /// keys used below are all derived from it.
    /// </summary>
    internal static readonly string Key = "cr1_" + new string('a', 32) + new string('0', 32);

    internal static string TempDir()
    {
        // A fresh GUID per folder keeps concurrently running tests from sharing storage.
        string dir = Path.Combine(Path.GetTempPath(), "t-sharing-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Only IOException is swallowed, so a failed cleanup in a finally block does not hide the
    /// test's own failure.
    /// </summary>
    internal static void Remove(string dir) { try { Directory.Delete(dir, true); } catch (IOException) { } }

    internal static async Task Until(Func<bool> done)
    {
        // The condition is checked before every 20 ms delay, so an already-true condition returns
        // at once; after 30 seconds the assertion fails with "timed out".
        for (var limit = DateTime.UtcNow.AddSeconds(30); !done(); await Task.Delay(20))
            Assert.True(DateTime.UtcNow < limit, "timed out");
    }

    /// <summary>
    /// Tests poll this flag to know when a background pass has finished.
    /// </summary>
    internal static bool Busy(object sharing) => Private.Field<bool>(sharing, "busy");

    /// <summary>An upload handler that records "authorization body" and answers from the body.</summary>
    internal static FakeHandler Uploads(List<(string Auth, JsonElement Body)> seen, Func<JsonElement, HttpResponseMessage> answer) =>
        new(request =>
        {
            // The handler delegate is synchronous, so the body is read with .Result; Clone
            // detaches the element from its JsonDocument.
            var body = JsonDocument.Parse(request.Content!.ReadAsStringAsync().Result).RootElement.Clone();
            // Uploads arrive from background passes while the test reads the list, hence the lock;
            // a request without an Authorization header throws here.
            lock (seen) seen.Add((request.Headers.Authorization!.ToString(), body));
            return answer(body);
        });

    internal static int FreePort()
    {
        // Binding port 0 lets the operating system pick a free port, which is released again so
        // the update listener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>
/// A Beacon's management API on 127.0.0.1:47780 (the port BeaconHistorySharing reads), answering
/// the encrypted "status" and "diagnostics" actions for paired clients.
/// </summary>
sealed class BeaconStandIn : IDisposable
{
    /// <summary>
    /// The protocol string is the first part of the additional authenticated data for every
    /// encrypted exchange.
    /// </summary>
    const string Protocol = "pelneno-management/1";
    readonly HttpListener listener = new();
    /// <summary>
    /// Maps each client id to its Beacon id and 32-byte AES key, filled by Pair and read by the
    /// serve loop.
    /// </summary>
    readonly Dictionary<string, (string Beacon, byte[] Key)> clients = new();
    readonly Guid server;
    /// <summary>
    /// Holds "beacon action" in the order requests were decrypted, which the tests compare against.
    /// </summary>
    internal readonly List<string> Actions = [];

    internal BeaconStandIn(Guid server)
    {
        this.server = server;
        listener.Prefixes.Add("http://127.0.0.1:47780/");
        listener.Start();
        // The serve loop runs in the background until Dispose closes the listener.
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Pairs a Beacon with this PC: the credential goes where BeaconManagementClient keeps it.</summary>
    internal UtilityBeacon Pair(string id)
    {
        // The id doubles as the Beacon's first two fields; the address is loopback and the display
        // is floor-a, which the uploads later report.
        var beacon = new UtilityBeacon(id, id, "127.0.0.1", "floor-a");
        // A random 32-byte key, so every pairing uses a distinct AES-256 key.
        var key = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(key);
        string client = "client-" + id;
        // The client is registered before the credential is saved, so the first request from the
        // sharing service already finds it.
        lock (clients) clients[client] = (id, key);
        using var management = new BeaconManagementClient(beacon);
        // The nested Credential type is built with the client id and the base64 key and handed to
        // SaveCredential, so the real client later loads it.
        var credential = Activator.CreateInstance(Private.Nested(typeof(BeaconManagementClient), "Credential"), client, Convert.ToBase64String(key));
        Private.Call(typeof(BeaconManagementClient), management, "SaveCredential", credential);
        return beacon;
    }

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop
            // quietly.
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            using var body = JsonDocument.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
            var request = body.RootElement;
            (string Beacon, byte[] Key) paired;
            lock (clients) paired = clients[request.GetProperty("clientId").GetString()!];
            string reply;
            // /challenge answers in plain JSON with a fresh challenge; every other path is handled
            // as an encrypted request.
            if (context.Request.Url!.AbsolutePath == "/challenge")
                reply = JsonSerializer.Serialize(new { beaconId = paired.Beacon, protocol = Protocol, challenge = Guid.NewGuid().ToString("N"), pairingAvailable = false });
            else
            {
                // The data binds protocol, Beacon id, client id and the challenge the client
                // echoes, so the ciphertext only decrypts in that same context.
                byte[] aad = Encoding.UTF8.GetBytes($"{Protocol}|{paired.Beacon}|{request.GetProperty("clientId").GetString()}|{request.GetProperty("challenge").GetString()}");
                byte[] plain = Gcm(false, paired.Key, Convert.FromBase64String(request.GetProperty("nonce").GetString()!), aad,
                    Convert.FromBase64String(request.GetProperty("ciphertext").GetString()!));
                string action = JsonDocument.Parse(plain).RootElement.GetProperty("action").GetString()!;
                lock (Actions) Actions.Add(paired.Beacon + " " + action);
                // The 12-byte nonce is the first 12 bytes of a new GUID.
                byte[] iv = Guid.NewGuid().ToByteArray().Take(12).ToArray();
                // The reply's data is the request's data plus "|response", so a request and its
                // reply never authenticate against the same bytes.
                byte[] cipher = Gcm(true, paired.Key, iv, aad.Concat(Encoding.UTF8.GetBytes("|response")).ToArray(), Encoding.UTF8.GetBytes(Answer(action)));
                reply = JsonSerializer.Serialize(new { nonce = Convert.ToBase64String(iv), ciphertext = Convert.ToBase64String(cipher) });
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Close sends the buffered reply and completes the exchange.
            context.Response.Close();
        }
    }

    /// <summary>AES-GCM with the tag after the ciphertext, as the management API sends it.</summary>
    static byte[] Gcm(bool encrypt, byte[] key, byte[] iv, byte[] aad, byte[] input)
    {
        var gcm = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
        // Uses a 128-bit tag; on decryption a tag mismatch makes DoFinal throw instead of
        // returning plaintext.
        gcm.Init(encrypt, new Org.BouncyCastle.Crypto.Parameters.AeadParameters(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), 128, iv, aad));
        // GetOutputSize accounts for the tag: encryption adds 16 bytes and decryption removes
        // them.
        var output = new byte[gcm.GetOutputSize(input.Length)];
        gcm.DoFinal(output, gcm.ProcessBytes(input, 0, input.Length, output, 0));
        return output;
    }

    /// <summary>
    /// Status carries firmware, board type, the diagnosticsV1 capability and an assignment with
    /// this server id, floor-a and Live. Any other action receives diagnostics with a connected
    /// wifi at 70 percent and one old wifi event.
    /// </summary>
    string Answer(string action) => JsonSerializer.Serialize(action == "status"
        ? (object)new { ok = true, firmware = "1.4.2", eventType = "floor", boardType = "women", capabilities = new[] { "diagnosticsV1" },
            assignment = new { serverId = server, displayId = "floor-a", scriptFolder = "Live" } }
        : new { ok = true, assignment = new { displayId = "floor-a", environment = "Live" }, uptimeSeconds = 3600, journalAvailable = true,
            health = new { wifi = new { state = "connected", signalPercent = 70 }, server = new { state = "healthy" }, board = new { state = "healthy" } },
            events = new[] { new { at = "2000-01-01T00:00:00Z", source = "wifi", outcome = "lost", reason = "", durationSeconds = 5 } } });

    /// <summary>
    /// Closing the listener also ends ServeAsync through its GetContextAsync catch.
    /// </summary>
    public void Dispose() => listener.Close();
}

/// <summary>
/// Beacon History sharing through BeaconHistorySharing with a Beacon stand-in on loopback. The Beacon credentials
/// live under LocalApplicationData, which these tests point at a temp folder (XDG_DATA_HOME).
/// </summary>
public class SharingBeaconHistoryTests
{
    /// <summary>Runs body with a temp folder and a Beacon stand-in, credentials kept under that folder.</summary>
    static async Task WithBeaconsAsync(Func<string, BeaconStandIn, Task> body)
    {
        // The previous XDG_DATA_HOME is kept so the finally block can restore it for later tests.
        string dir = SharingKit.TempDir(), saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
        try
        {
            using var beacons = new BeaconStandIn(Guid.NewGuid());
            await body(dir, beacons);
        }
        finally
        {
            // The variable is restored before the folder is removed, so nothing resolves into a
            // deleted path.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            SharingKit.Remove(dir);
        }
    }

    [Fact]
    public Task SharingCollectsUploadsWithTheKeyAndAddsTheLanAddressOnlyWhenChosen() => WithBeaconsAsync(ShareAsync);

    [Fact]
    public Task AFailedReadEndsThePassOnTheStatusLineAndAMovedBeaconIsReadAtItsNewAddress() => WithBeaconsAsync(async (dir, beacons) =>
    {
        var beacon = beacons.Pair("beacon-floor1");
        // Nothing answers at the address the Beacon was first discovered at.
        var found = beacon with { Address = "127.0.0.3" };
        var uploads = new List<(string Auth, JsonElement Body)>();
        // The meet resolver returns no meets, so this fact covers only reading and uploading.
        using var sharing = new BeaconHistorySharing((_, _, _, _) => Task.FromResult(new Guid[0]), Path.Combine(dir, "beacon-history.bin"),
            _ => Task.FromResult<IReadOnlyList<UtilityBeacon>>([found]), SharingKit.Uploads(uploads, _ => FakeHandler.Json("{\"status\":\"accepted\"}")));
        sharing.Configure(true, SharingKit.Key);
        await SharingKit.Until(() => !SharingKit.Busy(sharing));
        Assert.StartsWith("Beacon History check interrupted (", sharing.Status);

        found = beacon;
        // CollectAsync runs one pass directly, without waiting for a timer.
        await (Task)Private.Call(typeof(BeaconHistorySharing), sharing, "CollectAsync")!;
        // Only the second pass reaches the Beacon, reading status and then diagnostics in that
        // order.
        Assert.Equal(new[] { "beacon-floor1 status", "beacon-floor1 diagnostics" }, beacons.Actions);
        Assert.Single(uploads);
        Assert.Equal("Sharing enabled.", sharing.Status);
    });

    static async Task ShareAsync(string dir, BeaconStandIn beacons)
    {
        var meet = Guid.NewGuid();
        var beacon = beacons.Pair("beacon-floor1");
        var resolved = new List<string>();
        var uploads = new List<(string Auth, JsonElement Body)>();
        // The count is read after the current request is recorded, so requests 1 and 2 get 503 and
        // later ones get 201 accepted.
        using var handler = SharingKit.Uploads(uploads, _ => uploads.Count <= 2
            ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : FakeHandler.Json("{\"status\":\"accepted\"}", HttpStatusCode.Created));
        string settings = Path.Combine(dir, "beacon-history.bin");
        // Records the server, environment and display it is asked about and always returns the
        // single meet id.
        using var sharing = new BeaconHistorySharing((server, environment, display, _) =>
            {
                resolved.Add($"{server} {environment} {display}");
                return Task.FromResult(new[] { meet });
            }, settings, _ => Task.FromResult<IReadOnlyList<UtilityBeacon>>([beacon]), handler);

        sharing.Configure(true, SharingKit.Key, shareLanIp: true);
        await SharingKit.Until(() => !SharingKit.Busy(sharing));
        // The first pass uploads once, receives 503 and keeps the sample queued.
        var first = Assert.Single(uploads);
        Assert.Equal("Bearer " + SharingKit.Key, first.Auth);
        // The uploaded server id comes from the assignment in the Beacon's status reply.
        Guid serverId = first.Body.GetProperty("server_id").GetGuid();
        Assert.Equal($"{serverId} Live floor-a", Assert.Single(resolved));
        Assert.Equal(new[] { "beacon-floor1 status", "beacon-floor1 diagnostics" }, beacons.Actions);
        Assert.Equal("beacon-floor1", first.Body.GetProperty("beacon_id").GetString());
        // display_id is derived with ScopeId from server id, the kind "display" and the display
        // name, the same scheme used for meet ids.
        Assert.Equal(BeaconHistorySample.ScopeId(serverId, "display", "floor-a"), first.Body.GetProperty("display_id").GetGuid());
        Assert.Equal(meet, first.Body.GetProperty("meet_ids")[0].GetGuid());
        Assert.Equal("1.4.2", first.Body.GetProperty("firmware").GetString());
        Assert.Equal("Live", first.Body.GetProperty("environment").GetString());
        // signal_percent carries the 70 from the diagnostics wifi health, while the events array
        // arrives empty although diagnostics listed one event.
        Assert.Equal(70, first.Body.GetProperty("signal_percent").GetDouble());
        Assert.Empty(first.Body.GetProperty("events").EnumerateArray());
        // The LAN address is the Beacon's address and is present only because shareLanIp was
        // passed as true.
        Assert.Equal("127.0.0.1", first.Body.GetProperty("lan_ip").GetString());
        Assert.Equal("Upload returned HTTP 503. 1 samples pending.", sharing.Status);
        Assert.True(sharing.ShareLanIp && File.Exists(settings));

        // While the backlog cannot be sent, a pass reads no Beacon.
        await (Task)Private.Call(typeof(BeaconHistorySharing), sharing, "CollectAsync")!;
        // The second attempt also receives 503, and the Beacon action count stays at two.
        Assert.Equal(2, uploads.Count);
        Assert.Equal(2, beacons.Actions.Count);

        // Turning the option off keeps the key and queue, strips the address from the queued
        // sample, sends it, then reads the Beacon again.
        sharing.Configure(true, "", shareLanIp: false);
        await SharingKit.Until(() => !SharingKit.Busy(sharing));
        // Request 3 resends the queued sample and is accepted, then request 4 carries a freshly
        // read sample.
        Assert.Equal(4, uploads.Count);
        Assert.All(uploads.Skip(2), u => Assert.False(u.Body.TryGetProperty("lan_ip", out _)));
        // The equal window end shows request 3 is the queued sample with lan_ip removed, not a new
        // reading.
        Assert.Equal(first.Body.GetProperty("window_end_utc").GetString(), uploads[2].Body.GetProperty("window_end_utc").GetString());
        // The empty key passed to Configure kept the saved key, which the fresh sample still uses.
        Assert.Equal("Bearer " + SharingKit.Key, uploads[3].Auth);
        Assert.Equal(4, beacons.Actions.Count);
        Assert.Equal("Sharing enabled.", sharing.Status);

        sharing.Configure(false, "");
        Assert.False(sharing.Enabled);
        Assert.Equal("Sharing is off.", sharing.Status);
        // Turning sharing off deletes the settings file.
        Assert.False(File.Exists(settings));
    }
}

public class SharingBeaconQueueTests
{
    /// <summary>
    /// With no Beacons discovered, a pass can only drain the queue.
    /// </summary>
    static readonly Func<CancellationToken, Task<IReadOnlyList<UtilityBeacon>>> None = _ => Task.FromResult<IReadOnlyList<UtilityBeacon>>([]);
    static readonly Func<Guid, string, string, CancellationToken, Task<Guid[]>> NoMeets = (_, _, _, _) => Task.FromResult(new Guid[0]);

    [Fact]
    public async Task TheQueueSurvivesRestartsAndLosesOnlySamplesTheServerAccepted()
    {
        string dir = SharingKit.TempDir(), settings = Path.Combine(dir, "beacon-history.bin");
        try
        {
            var uploads = new List<(string Auth, JsonElement Body)>();
            // Any request would throw, so this first instance only writes the settings file.
            using (var first = new BeaconHistorySharing(NoMeets, settings, None, new FakeHandler(_ => throw new InvalidOperationException())))
            {
                var queued = new List<string> { "{\"n\":1}", "{\"n\":2}", "{\"n\":3}", "{\"n\":4}" };
                // The Enrollment carries the key, a timestamp, four queued JSON bodies tagged n
                // and a final false flag.
                var enrollment = Activator.CreateInstance(Private.Nested(typeof(BeaconHistorySharing), "Enrollment"), SharingKit.Key, DateTimeOffset.UtcNow, queued, false);
                Private.Call(typeof(BeaconHistorySharing), first, "Persist", enrollment);
            }
            // Samples 1 and 2 count as delivered (created and already accepted), while every later
            // one is rejected.
            using var handler = SharingKit.Uploads(uploads, body => body.GetProperty("n").GetInt32() switch
            {
                1 => FakeHandler.Json("{\"status\":\"accepted\"}", HttpStatusCode.Created),
                2 => FakeHandler.Json("{\"status\":\"already_accepted\"}"),
                _ => FakeHandler.Json("{\"status\":\"rejected\"}")
            });
            using (var second = new BeaconHistorySharing(NoMeets, settings, None, handler))
            {
                // Start loads the persisted enrollment and turns sharing on without calling
                // Configure.
                second.Start();
                Assert.True(second.Enabled);
                await SharingKit.Until(() => !SharingKit.Busy(second));
            }
            // Sample 3's rejection ends the pass, so sample 4 is never sent.
            Assert.Equal(new[] { 1, 2, 3 }, uploads.Select(u => u.Body.GetProperty("n").GetInt32()));

            var failed = new List<(string Auth, JsonElement Body)>();
            using (var third = new BeaconHistorySharing(NoMeets, settings, None, SharingKit.Uploads(failed, _ => FakeHandler.Json("{}", HttpStatusCode.InternalServerError))))
            {
                third.Start();
                await SharingKit.Until(() => !SharingKit.Busy(third));
                // Only samples 3 and 4 survived, so the next instance sends 3 first with the saved
                // key; its 500 stops the pass with 2 pending.
                Assert.Equal(3, Assert.Single(failed).Body.GetProperty("n").GetInt32());
                Assert.Equal("Bearer " + SharingKit.Key, failed[0].Auth);
                Assert.Equal("Upload returned HTTP 500. 2 samples pending.", third.Status);
            }

            // An unreadable file pauses sharing instead of starting with an empty queue.
            File.WriteAllBytes(settings, [1, 2, 3]);
            using var broken = new BeaconHistorySharing(NoMeets, settings, None, handler);
            broken.Start();
            // Start leaves sharing off with the paused status rather than starting over with an
            // empty queue.
            Assert.False(broken.Enabled);
            Assert.Equal("Sharing paused. Open Beacon History to re-enter the reporting key.", broken.Status);
            // An uppercased key fails the token check, so the unreadable file is left in place.
            Assert.Throws<InvalidDataException>(() => broken.Configure(true, SharingKit.Key.ToUpperInvariant()));
        }
        finally { SharingKit.Remove(dir); }
    }

    [Fact]
    public void KeysMustBeCr1AndSixtyFourLowercaseHexDigits()
    {
        Assert.True(BeaconHistorySharing.ValidToken(SharingKit.Key));
        // A trailing newline, an extra digit, a missing character, uppercase digits or a different
        // prefix are each refused.
        Assert.False(BeaconHistorySharing.ValidToken(SharingKit.Key + "\n"));
        Assert.False(BeaconHistorySharing.ValidToken(SharingKit.Key + "0"));
        Assert.False(BeaconHistorySharing.ValidToken(SharingKit.Key.Substring(1)));
        Assert.False(BeaconHistorySharing.ValidToken("cr1_" + new string('A', 64)));
        Assert.False(BeaconHistorySharing.ValidToken("cr2_" + new string('a', 64)));
    }

    [Fact]
    public void ScopedIdsAreStableVersionFiveNameIds()
    {
        // Python: uuid.uuid5(uuid.NAMESPACE_DNS, "meet:12"): any PC derives the same id.
        var dns = new Guid("6ba7b810-9dad-11d1-80b4-00c04fd430c8");
        Assert.Equal(new Guid("453747c7-7cae-59b4-ba88-8501f9f58c69"), BeaconHistorySample.ScopeId(dns, "meet", "12"));
        // The kind is part of the hashed name and the server id is the namespace, so changing
        // either gives a different id.
        Assert.NotEqual(BeaconHistorySample.ScopeId(dns, "display", "12"), BeaconHistorySample.ScopeId(dns, "meet", "12"));
        Assert.NotEqual(BeaconHistorySample.ScopeId(Guid.NewGuid(), "meet", "12"), BeaconHistorySample.ScopeId(dns, "meet", "12"));
    }
}

/// <summary>Meet Summary sharing through MeetSummarySharing with a temp storage folder (gate, receipts, settings).</summary>
public class SharingMeetSummaryTests
{
    /// <summary>
    /// The competition's local id is "12", matching the meet written into every receipt below; its
    /// zone is UTC.
    /// </summary>
    internal static readonly SummaryMeet Spring = new("12", "Spring Invitational", "women", DateOnly.FromDateTime(new DateTime(2025, 3, 1)), "UTC");

    /// <summary>
    /// Answers 201 and echoes the report's own report_id back.
    /// </summary>
    internal static FakeHandler Echo(List<(string Auth, JsonElement Body)> seen) => SharingKit.Uploads(seen,
        body => FakeHandler.Json("{\"report_id\":\"" + body.GetProperty("report_id").GetGuid() + "\"}", HttpStatusCode.Created));

    /// <summary>
    /// Receipts are key=value lines; effects and sponsors are always 1 and 2 here.
    /// </summary>
    internal static string Receipt(long minute, Guid display, string kind, string meet = "12", string manual = "", int scores = 1) =>
        $"minute={minute}\ndisplay={display}\nkind={kind}\nmeet={meet}\nmanual={manual}\nscores={scores}\neffects=1\nsponsors=2\n";

    /// <summary>
    /// Reads the epoch= line of the gate file and drops its six-character prefix to get the epoch
    /// folder name.
    /// </summary>
    internal static string Epoch(string dir) => File.ReadAllLines(Path.Combine(dir, "sharing.ini")).Single(l => l.StartsWith("epoch="))[6..];

    [Fact]
    public async Task SendNowReportsTheEnrolledCompetitionsCountsWithTheKey()
    {
        string dir = SharingKit.TempDir();
        try
        {
            var server = Guid.NewGuid();
            var uploads = new List<(string Auth, JsonElement Body)>();
            // "bad name!" is offered as a display but never reaches the gate file.
            using var sharing = new MeetSummarySharing("Live", () => (server, ["vault", "floor-a", "bad name!"]), dir, Echo(uploads));
            sharing.Start();
            sharing.Configure(true, SharingKit.Key, Spring);
            await SharingKit.Until(() => !SharingKit.Busy(sharing));
            Guid floor = BeaconHistorySample.ScopeId(server, "display", "floor-a"), vault = BeaconHistorySample.ScopeId(server, "display", "vault");
            string[] gate = File.ReadAllLines(Path.Combine(dir, "sharing.ini"));
            // After the first two lines the gate holds the enrolled meet, then each valid display
            // with its scope id in N format, sorted by name.
            Assert.Equal(new[] { "meets=12", "display.floor-a=" + floor.ToString("N"), "display.vault=" + vault.ToString("N") }, gate.Skip(2));
            // Enrolling sends nothing until receipts exist.
            Assert.Empty(uploads);

            // Receipts count time in whole minutes since the Unix epoch.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
            // Receipts are read from the folder named by the current epoch.
            Directory.CreateDirectory(Path.Combine(dir, Epoch(dir)));
            File.WriteAllText(Path.Combine(dir, Epoch(dir), "a.count"), Receipt(now, floor, "floor", manual: "m1", scores: 3));
            File.WriteAllText(Path.Combine(dir, Epoch(dir), "b.count"), Receipt(now, vault, "vault", manual: "m1", scores: 2));
            await sharing.SendNowAsync();

            var (auth, report) = Assert.Single(uploads);
            Assert.Equal("Bearer " + SharingKit.Key, auth);
            Assert.Equal(BeaconHistorySample.ScopeId(server, "meet", "12"), report.GetProperty("meet").GetProperty("meet_id").GetGuid());
            Assert.Equal("Spring Invitational", report.GetProperty("meet").GetProperty("meet_name").GetString());
            Assert.Equal("women", report.GetProperty("meet").GetProperty("program").GetString());
            Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), report.GetProperty("activity_date").GetString());
            Assert.Equal("live", report.GetProperty("environment").GetString());
            Assert.True(report.GetProperty("server_reachable").GetBoolean());
            // Both displays count as active, and the manual activation m1 appears on both but
            // counts once.
            Assert.Equal(2, report.GetProperty("active_displays").GetInt32());
            Assert.Equal(1, report.GetProperty("manual_activations").GetInt32());
            // 5 is the sum of scores 3 and 2 from the two receipts.
            Assert.Equal(5, report.GetProperty("displays").EnumerateArray().Sum(d => d.GetProperty("score_impressions").GetInt32()));
            Assert.EndsWith(" · 1 competition days reported. Next check in 10 minutes.", sharing.Status);

            sharing.Configure(false, "", null);
            // Turning off removes the gate file as well as disabling sharing.
            Assert.False(sharing.Enabled || File.Exists(Path.Combine(dir, "sharing.ini")));
            Assert.Equal("Sharing is off.", sharing.Status);
        }
        finally { SharingKit.Remove(dir); }
    }
}

public class SharingMeetRulesTests
{
    /// <summary>
    /// The ids sort in the order A, B, C, which the report's display order follows.
    /// </summary>
    static readonly Guid A = new("00000000-0000-0000-0000-00000000000a"), B = new("00000000-0000-0000-0000-00000000000b"), C = new("00000000-0000-0000-0000-00000000000c");

    /// <summary>
    /// Every receipt is for meet 12 with effects and sponsors set to zero.
    /// </summary>
    static SummaryReceipt R(long minute, Guid display, string kind, string manual = "", int scores = 1) => new(minute, display, manual, kind, "12", scores, 0, 0);

    [Fact]
    public void ReportCountsPeakOverAdjacentMinutesManualOnceAndAgesOnlyToday()
    {
        // Minute 99 has B and C, minute 100 has A and B, and minute 200 has A alone.
        var receipts = new[] { R(99, B, "beam"), R(99, C, "vault", "x"), R(100, A, "floor", "x", 3), R(100, B, "bars", "y"), R(200, A, "beam", scores: 5) };
        var day = MeetSummaryReport.Day(100, TimeZoneInfo.Utc);
        // Now is 30 seconds into minute 100, which is 6030 seconds since the Unix epoch.
        var (fingerprint, body) = MeetSummaryReport.Build(Guid.Empty, SharingMeetSummaryTests.Spring, "beta", day, receipts, DateTimeOffset.FromUnixTimeSeconds(100 * 60 + 30), Guid.NewGuid());
        // Minutes 99 and 100 together cover A, B and C, so active and peak are both 3; manual ids
        // x and y make 2, with x counted once.
        Assert.Equal("{\"rows\":5,\"active\":3,\"peak\":3,\"manual\":2}", fingerprint);
        var report = JsonDocument.Parse(body).RootElement;
        // Minute 100 falls on the first day of the Unix epoch.
        Assert.Equal("1970-01-01", report.GetProperty("activity_date").GetString());
        var displays = report.GetProperty("displays").EnumerateArray().ToArray();
        Assert.Equal(new[] { A, B, C }, displays.Select(d => d.GetProperty("display_id").GetGuid()));
        // Each display takes the kind of its earliest receipt: A keeps floor despite its later
        // beam receipt, and B keeps beam despite bars.
        Assert.Equal(new[] { "floor", "beam", "vault" }, displays.Select(d => d.GetProperty("display_type").GetString()));
        // Scores add up per display: A has 3 plus 5, B has 1 plus 1, C has 1.
        Assert.Equal(new[] { 8, 2, 1 }, displays.Select(d => d.GetProperty("score_impressions").GetInt32()));
        // Age is now minus the start of the display's last minute: B 6030 minus 6000 is 30, C 6030
        // minus 5940 is 90, and A's minute 200 lies after now and reads 0.
        Assert.Equal(new[] { 0, 30, 90 }, displays.Select(d => d.GetProperty("heartbeat_age_seconds").GetInt32()));

        (fingerprint, body) = MeetSummaryReport.Build(Guid.Empty, SharingMeetSummaryTests.Spring, "beta", day, receipts, DateTimeOffset.FromUnixTimeSeconds(2 * 86400), Guid.NewGuid());
        // Two days later nothing counts as active, while peak and manual still cover the whole
        // day.
        Assert.Equal("{\"rows\":5,\"active\":0,\"peak\":3,\"manual\":2}", fingerprint);
        // Ages are reported only on the day itself and are null afterwards.
        Assert.All(JsonDocument.Parse(body).RootElement.GetProperty("displays").EnumerateArray(),
            d => Assert.Equal(JsonValueKind.Null, d.GetProperty("heartbeat_age_seconds").ValueKind));
    }

    [Fact]
    public void DaysFollowTheMeetsTimeZoneAcrossMidnightAndDaylightSaving()
    {
        // The IANA zone id is resolved by the platform.
        var york = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
        long Minute(string utc) => DateTimeOffset.Parse(utc).ToUnixTimeSeconds() / 60;
        // 04:30 UTC in winter, with New York five hours behind, is the previous evening there,
        // while UTC keeps the same day.
        Assert.Equal("2025-03-01", MeetSummaryReport.Day(Minute("2025-03-02T04:30:00Z"), york).ToString("yyyy-MM-dd"));
        Assert.Equal("2025-03-02", MeetSummaryReport.Day(Minute("2025-03-02T04:30:00Z"), TimeZoneInfo.Utc).ToString("yyyy-MM-dd"));
        // After the daylight-saving change the offset is four hours, so 04:30 UTC is 00:30 local
        // and stays on the same day.
        Assert.Equal("2025-03-10", MeetSummaryReport.Day(Minute("2025-03-10T04:30:00Z"), york).ToString("yyyy-MM-dd"));
    }

    [Fact]
    public void ReceiptsParseKeyValueLinesAndRefuseMalformedFiles()
    {
        var display = Guid.NewGuid();
        // CRLF line endings and blank lines are accepted, a repeated key keeps its last value,
        // unknown keys are ignored and a missing manual reads as empty.
        var receipt = SummaryReceipt.Parse($"minute=5\r\n\r\ndisplay={display}\r\nkind=floor\r\nmeet=7\r\nmeet=12\r\nscores=3\r\neffects=1\r\nsponsors=2\r\nextra=1\r\n");
        Assert.Equal(new SummaryReceipt(5, display, "", "floor", "12", 3, 1, 2), receipt);
        string good = SharingMeetSummaryTests.Receipt(5, display, "floor");
        // In order: a line without '=', an empty key, an empty kind, a missing field, a negative
        // minute, a plus sign, a leading space, a count beyond int range and a display that is not
        // a GUID.
        foreach (var bad in new[]
        {
            good + "garbage\n", good + "=x\n", good.Replace("kind=floor", "kind="), good.Replace("sponsors=2\n", ""),
            good.Replace("minute=5", "minute=-5"), good.Replace("scores=1", "scores=+1"), good.Replace("scores=1", "scores= 1"),
            good.Replace("effects=1", "effects=99999999999"), good.Replace(display.ToString(), "floor-a")
        })
            Assert.Throws<InvalidDataException>(() => SummaryReceipt.Parse(bad));
    }

    [Fact]
    public async Task OnlyEnrolledMeetsAndOwnEpochsAreReportedAndBadCountsInterrupt()
    {
        string dir = SharingKit.TempDir();
        try
        {
            var server = Guid.NewGuid();
            var uploads = new List<(string Auth, JsonElement Body)>();
            // The Testing folder is reported as environment "beta".
            using var sharing = new MeetSummarySharing("Testing", () => (server, ["floor-a"]), dir, SharingMeetSummaryTests.Echo(uploads));
            sharing.Configure(true, SharingKit.Key, SharingMeetSummaryTests.Spring);
            await SharingKit.Until(() => !SharingKit.Busy(sharing));
            // stranger is an epoch folder this profile never created.
            string epoch = Path.Combine(dir, SharingMeetSummaryTests.Epoch(dir)), stranger = Path.Combine(dir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(epoch);
            Directory.CreateDirectory(stranger);
            var floor = BeaconHistorySample.ScopeId(server, "display", "floor-a");
            File.WriteAllText(Path.Combine(epoch, "a.count"), SharingMeetSummaryTests.Receipt(1000, floor, "floor", scores: 4));
            // Meet 99 is not enrolled, so its 50 scores are left out.
            File.WriteAllText(Path.Combine(epoch, "b.count"), SharingMeetSummaryTests.Receipt(1000, floor, "floor", meet: "99", scores: 50));
            // Counts under another epoch are ignored, so only the 4 from the own epoch appear.
            File.WriteAllText(Path.Combine(stranger, "c.count"), SharingMeetSummaryTests.Receipt(1000, floor, "floor", scores: 70));
            await sharing.SendNowAsync();
            var report = Assert.Single(uploads).Body;
            Assert.Equal("beta", report.GetProperty("environment").GetString());
            Assert.Equal(4, Assert.Single(report.GetProperty("displays").EnumerateArray()).GetProperty("score_impressions").GetInt32());

            // Nothing new: no second report. A malformed count file ends the check, keeping counts.
            await sharing.SendNowAsync();
            // Unchanged counts produce no second report.
            Assert.Single(uploads);
            File.WriteAllText(Path.Combine(epoch, "d.count"), "minute=oops\n");
            await sharing.SendNowAsync();
            // The malformed file ends the check with counts kept, rather than skipping the file.
            Assert.Equal("Meet Summary check interrupted. Local counts are retained for retry.", sharing.Status);

            // Off then on starts a new epoch; the older epoch's counts still belong to this meet.
            File.Delete(Path.Combine(epoch, "d.count"));
            sharing.Configure(false, "", null);
            // Enabling again with an empty key reuses the saved key and creates a new epoch.
            sharing.Configure(true, "", null);
            await SharingKit.Until(() => !SharingKit.Busy(sharing));
            Assert.NotEqual(Path.GetFileName(epoch), SharingMeetSummaryTests.Epoch(dir));
            Assert.Single(uploads);
        }
        finally { SharingKit.Remove(dir); }
    }

    [Fact]
    public async Task ConfigureRefusesWithoutServerKeyOrValidCompetitionAndForeignGates()
    {
        string dir = SharingKit.TempDir();
        try
        {
            // An empty server id is treated as not connected.
            var server = Guid.Empty;
            using var sharing = new MeetSummarySharing("Live", () => (server, ["floor-a"]), dir, new FakeHandler(_ => throw new InvalidOperationException()));
            // Returns the message of the InvalidOperationException that Configure throws.
            string Refusal(string key, SummaryMeet? meet) => Assert.Throws<InvalidOperationException>(() => sharing.Configure(true, key, meet)).Message;
            var spring = SharingMeetSummaryTests.Spring;
            Assert.StartsWith("Connect Companion", Refusal(SharingKit.Key, spring));
            server = Guid.NewGuid();
            // A key with a trailing newline, or an empty key when none is saved yet, is refused.
            Assert.Equal("Enter the reporting key issued for this installation.", Refusal(SharingKit.Key + "\n", spring));
            Assert.Equal("Enter the reporting key issued for this installation.", Refusal("", spring));
            // In order: a program outside the accepted set, a leading zero, a ten-digit id, a
            // blank name, a control character and a 161-character name.
            foreach (var bad in new[] { spring with { Program = "girls" }, spring with { LocalId = "012" }, spring with { LocalId = "1234567890" },
                         spring with { Name = " " }, spring with { Name = "Spring\u0007" }, spring with { Name = new string('x', 161) } })
                Assert.Equal("Choose a valid competition from ProScore.", Refusal(SharingKit.Key, bad));
            Assert.Equal("Choose a competition to report.", Refusal(SharingKit.Key, null));
            // A refused Configure writes neither the settings nor the gate file.
            Assert.False(sharing.Enabled || File.Exists(Path.Combine(dir, "settings.bin")) || File.Exists(Path.Combine(dir, "sharing.ini")));

            // Another profile's gate is never replaced.
            File.WriteAllText(Path.Combine(dir, "sharing.ini"), "owner=" + Guid.NewGuid().ToString("N") + "\r\n");
            // A gate owned by a different profile id is refused instead of replaced.
            Assert.StartsWith("Another Windows reporting profile", Refusal(SharingKit.Key, spring));
            File.Delete(Path.Combine(dir, "sharing.ini"));

            // Once enrolled with one server, another server is refused.
            sharing.Configure(true, SharingKit.Key, spring);
            await SharingKit.Until(() => !SharingKit.Busy(sharing));
            server = Guid.NewGuid();
            // After enrolling, a different server is refused even when no new key is given.
            Assert.StartsWith("Connect Companion", Refusal("", null));

            // Unreadable saved settings are never overwritten.
            File.WriteAllBytes(Path.Combine(dir, "settings.bin"), [1, 2, 3]);
            using var broken = new MeetSummarySharing("Live", () => (server, ["floor-a"]), dir);
            broken.Start();
            // Start reports the unreadable settings, and even turning off throws rather than
            // overwriting them.
            Assert.Equal("Cannot read saved Meet Summary settings.", broken.Status);
            Assert.Throws<InvalidOperationException>(() => broken.Configure(false, "", null));
        }
        finally { SharingKit.Remove(dir); }
    }
}

/// <summary>Check for Updates: the chain (ReleaseDownloads then CompanionRelease) over a loopback listener.</summary>
public class SharingUpdateTests
{
    /// <summary>
    /// The download file name uses only the part of the version before any '-'.
    /// </summary>
    static byte[] Release(string version) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
    {
        schemaVersion = 1, product = "PelneNo Companion", version, releaseNotes = "Notes",
        downloadUrl = "https://updates.example/downloads/companion/PelneNo-Companion-" + version.Split('-')[0] + ".exe",
        sha256 = new string('a', 64), bytes = 1000
    }));

    /// <summary>Serves answer(path and query) on 127.0.0.1 until disposed; a 3xx answer points back at the release file.</summary>
    static async Task Serve(Func<string, (int Status, byte[] Body)> answer, Func<string, Task> test)
    {
        string site = $"http://127.0.0.1:{SharingKit.FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(site);
        listener.Start();
        // The loop serves requests in the background and ends when the using block disposes the
        // listener.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                var (status, body) = answer(context.Request.Url!.PathAndQuery);
                context.Response.StatusCode = status;
                // A redirect would lead to the valid release file, so a refused redirect proves
                // ReadAsync does not follow it.
                if (status / 100 == 3) context.Response.RedirectLocation = site + "downloads/companion/version.json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        await test(site);
    }

    static async Task<CompanionRelease> CheckAsync(string url)
    {
        using var http = ReleaseDownloads.CreateClient();
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        // Reads are capped at 16 KiB and given 25 seconds before Parse runs.
        return CompanionRelease.Parse(await ReleaseDownloads.ReadAsync(http, url, 16 * 1024, deadline.Token));
    }

    [Fact]
    public Task CheckForUpdatesTellsANewerReleaseFromAnEqualOne()
    {
        string published = "2.1.0";
        var asked = new List<string>();
        return Serve(path => { lock (asked) asked.Add(path); return (200, Release(published)); }, async site =>
        {
            string check = "downloads/companion/version.json?check=" + Guid.NewGuid().ToString("N");
            var release = await CheckAsync(site + check);
            Assert.True(release.Version <= CompanionRelease.Normalize("2.1.0-rc"));
            // Exactly one request arrived, with the path and query unchanged.
            Assert.Equal("/" + check, Assert.Single(asked));
            // The answer delegate reads published on every request, so the next check sees the new
            // version.
            published = "2.2.0-beta";
            release = await CheckAsync(site + check);
            Assert.False(release.Version <= CompanionRelease.Normalize("2.1.0"));
            Assert.Equal("2.2.0-beta", release.Label);
            // Url carries the downloadUrl built from 2.2.0, the version with its suffix removed.
            Assert.Equal("https://updates.example/downloads/companion/PelneNo-Companion-2.2.0.exe", release.Url);
        });
    }

    [Fact]
    public Task DownloadsOverTheCapRedirectsAndErrorsAreRefused() => Serve(path => path switch
    {
        "/limit" => (200, new byte[16 * 1024]),
        "/over" => (200, new byte[16 * 1024 + 1]),
        "/moved" => (302, []),
        "/downloads/companion/version.json" => (200, Release("9.0.0")),
        _ => (404, [])
    }, async site =>
    {
        using var http = ReleaseDownloads.CreateClient();
        // A body of exactly the cap is returned in full, while one byte more throws
        // InvalidDataException.
        Assert.Equal(16 * 1024, (await ReleaseDownloads.ReadAsync(http, site + "limit", 16 * 1024, CancellationToken.None)).Length);
        await Assert.ThrowsAsync<InvalidDataException>(() => ReleaseDownloads.ReadAsync(http, site + "over", 16 * 1024, CancellationToken.None));
        // A 302 is not followed but raised as HttpRequestException, like the 404 for an unknown
        // path.
        await Assert.ThrowsAsync<HttpRequestException>(() => ReleaseDownloads.ReadAsync(http, site + "moved", 16 * 1024, CancellationToken.None));
        await Assert.ThrowsAsync<HttpRequestException>(() => ReleaseDownloads.ReadAsync(http, site + "gone", 16 * 1024, CancellationToken.None));
    });
}
