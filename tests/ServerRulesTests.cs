/*
 * Pins the site-routing, server-rediscovery, setup-check, release-parsing and display-naming rules
 * with xUnit facts that call the production helpers directly. Each class builds its inputs inside
 * the fact. ServerRediscovery gets an in-memory identity probe that records every address it is
 * asked about. ServerSetupCheck gets an HttpClient over a FakeHandler that returns one canned
 * answer. CompanionRelease parses serialized JSON bytes, and MainForm's naming helpers are reached
 * through Private.Call. No state is shared between facts.
 */
using System.Net;

namespace TorneVex.Tests;

public class SiteRoutesTests
{
    [Fact]
    public void LiveKeepsApiAndBoardSubfoldersWhileOtherFoldersAreFlat()
    {
        Assert.Equal("Live/api", SiteRoutes.ApiFolder("Live"));
        Assert.Equal("Testing", SiteRoutes.ApiFolder("Testing"));
        // Under Live a bare board file name gains the womens/ subfolder.
        Assert.Equal("womens/beamboard_v1.nxscript", SiteRoutes.Board("Live", "beamboard_v1.nxscript"));
        // Under Testing a womens/ prefix is dropped, so the same board resolves to a flat name.
        Assert.Equal("beamboard_v1.nxscript", SiteRoutes.Board("Testing", "womens/beamboard_v1.nxscript"));
        Assert.Equal("mens/6x1board.nxscript", SiteRoutes.Board("Testing", "6x1board.nxscript"));
    }

    [Fact]
    public void UnknownFoldersAndBoardsAreRefused()
    {
        // SavedFolder falls back to Live for a folder it does not recognise instead of throwing,
        // while ApiFolder and Folder below throw ArgumentException on a parent-directory segment
        // or a trailing newline.
        Assert.Equal("Live", SiteRoutes.SavedFolder("Beta"));
        Assert.Throws<ArgumentException>(() => SiteRoutes.ApiFolder("Live/../x"));
        Assert.Throws<ArgumentException>(() => SiteRoutes.Folder("Live\n"));
        // IsBoard answers false rather than throwing, both for an unlisted script and for a folder
        // name containing a space.
        Assert.False(SiteRoutes.IsBoard("Live", "controlpanel_v1.nxscript"));
        Assert.False(SiteRoutes.IsBoard("bad folder", "beamboard_v1.nxscript"));
    }
}

public class ServerRediscoveryTests
{
    [Fact]
    public async Task FindsOnlyTheServerWithTheSavedIdentity()
    {
        var wanted = Guid.NewGuid();
        var identities = new Dictionary<string, Guid> { ["10.0.0.2"] = Guid.NewGuid(), ["10.0.0.3"] = wanted, ["10.0.0.4"] = wanted };
        var probed = new List<string>();
        // The probe records each address under a lock, so the count stays correct if FindAsync
        // probes concurrently.
        Task<Guid> Identity(string address, CancellationToken _) { lock (probed) probed.Add(address); return Task.FromResult(address != null && identities.TryGetValue(address, out var id) ? id : Guid.Empty); }

        Assert.Equal("10.0.0.3", await ServerRediscovery.FindAsync(wanted, "10.0.0.1", ["10.0.0.1", "10.0.0.2", "10.0.0.3", "10.0.0.4", "10.0.0.2"], Identity, default));
        Assert.Single(probed, "10.0.0.1");
        Assert.Single(probed, "10.0.0.2");
        // A null saved address with no matching candidate yields null.
        Assert.Null(await ServerRediscovery.FindAsync(Guid.NewGuid(), null, ["10.0.0.2", "10.0.0.3"], Identity, default));
    }

    [Fact]
    public async Task SavedAddressWinsAndAnEmptyIdentityProbesNothing()
    {
        var wanted = Guid.NewGuid();
        var probes = 0;
        // Every probe answers the wanted identity, so probes counts exactly how many addresses
        // were tried.
        Task<Guid> Identity(string address, CancellationToken _) { Interlocked.Increment(ref probes); return Task.FromResult(wanted); }
        // The saved address matches on its first probe, so the candidate list is never probed and
        // the count stays at 1.
        Assert.Equal("10.0.0.9", await ServerRediscovery.FindAsync(wanted, "10.0.0.9", ["10.0.0.2"], Identity, default));
        Assert.Equal(1, probes);
        // An empty wanted identity returns null before any probe, leaving the count unchanged.
        Assert.Null(await ServerRediscovery.FindAsync(Guid.Empty, "10.0.0.9", ["10.0.0.2"], Identity, default));
        Assert.Equal(1, probes);
    }
}

public class ServerSetupCheckTests
{
    /// <summary>
    /// Every request gets the same answer, so each fact controls the whole response the check sees.
    /// </summary>
    static Task<ServerSetupResult> Check(HttpResponseMessage answer) =>
        ServerSetupCheck.CheckAsync(new HttpClient(new FakeHandler(_ => answer)), new UtilityServer("10.0.0.5", 10088, "Live", "Gym"));

    [Fact]
    public async Task ReadyOnlyForSchemaOneWithARealIdentity()
    {
        var id = Guid.NewGuid();
        // Ready needs ok true, schemaVersion 1 and a non-empty serverId, and Identity carries the
        // parsed id; schema 2 or Guid.Empty both fail.
        var ready = await Check(FakeHandler.Json($"{{\"ok\":true,\"schemaVersion\":1,\"serverId\":\"{id:D}\"}}"));
        Assert.True(ready.Ready);
        Assert.Equal(id, ready.Identity);
        Assert.False((await Check(FakeHandler.Json($"{{\"ok\":true,\"schemaVersion\":2,\"serverId\":\"{id:D}\"}}"))).Ready);
        Assert.False((await Check(FakeHandler.Json($"{{\"ok\":true,\"schemaVersion\":1,\"serverId\":\"{Guid.Empty:D}\"}}"))).Ready);
    }

    [Fact]
    public async Task ProblemsNameTheirCause()
    {
        // A 404 maps to the missing-component message, a 500 names its status, an ok:false error
        // maps to the not-initialized text, and a non-JSON body reads as unreadable.
        Assert.Contains("missing its Beacon server setup component", (await Check(FakeHandler.Json("{}", HttpStatusCode.NotFound))).Problem);
        Assert.Contains("HTTP 500", (await Check(FakeHandler.Json("{}", HttpStatusCode.InternalServerError))).Problem);
        Assert.Contains("has not been initialized", (await Check(FakeHandler.Json("{\"ok\":false,\"error\":\"Identity NOT INITIALIZED\"}"))).Problem);
        Assert.Contains("unreadable", (await Check(FakeHandler.Json("<html>"))).Problem);
    }
}

public class CompanionReleaseTests
{
    /// <summary>
    /// The defaults form a release that parses. Each argument breaks one field, a null sha becomes
    /// 64 lowercase 'a' digits, and the notes carry a control character.
    /// </summary>
    static byte[] Release(string url = "https://updates.example/downloads/companion/PelneNo-Companion-2.1.0.exe", string sha = null!, long bytes = 1000, string product = "PelneNo Companion") =>
        System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
        {
            schemaVersion = 1, product, version = "2.1.0-beta", downloadUrl = url,
            sha256 = sha ?? new string('a', 64), bytes, releaseNotes = "Fixes\u0007 things"
        }));

    [Fact]
    public void ParsesAValidReleaseAndNormalizesItsVersion()
    {
        var release = CompanionRelease.Parse(Release());
        Assert.Equal(new Version(2, 1, 0, 0), release.Version);
        Assert.Equal("2.1.0-beta", release.Label);
        Assert.Equal("Fixes things", release.Notes);
        Assert.True(release.Version > CompanionRelease.Normalize("2.0.9"));
        Assert.Equal(release.Version, CompanionRelease.Normalize("2.1"));
    }

    [Fact]
    public void RefusesDownloadsThatFailAnyCheck()
    {
        // In order, the bad documents use a plain http scheme, another host, a query string,
        // uppercase hex digits, zero bytes, a different product, and a document missing every
        // field but schemaVersion.
        foreach (var bad in new[]
        {
            Release(url: "http://updates.example/downloads/companion/PelneNo-Companion-2.1.0.exe"),
            Release(url: "https://evil.example/downloads/companion/PelneNo-Companion-2.1.0.exe"),
            Release(url: "https://updates.example/downloads/companion/PelneNo-Companion-2.1.0.exe?x=1"),
            Release(sha: new string('A', 64)),
            Release(bytes: 0),
            Release(product: "Other"),
            System.Text.Encoding.UTF8.GetBytes("{\"schemaVersion\":1}")
        })
            Assert.Throws<InvalidDataException>(() => CompanionRelease.Parse(bad));
        // A version with no numeric part is refused.
        Assert.Throws<InvalidDataException>(() => CompanionRelease.Normalize("beta"));
    }
}

public class DisplayNamingTests
{
    /// <summary>
    /// Both helpers are static, so null is passed as the instance and the result is cast back to
    /// string.
    /// </summary>
    static string Slug(string value) => (string)Private.Call(typeof(MainForm), null, "CreateSlug", value)!;
    static string Normalize(string eventType, string value) => (string)Private.Call(typeof(MainForm), null, "NormalizeOrganizationalName", eventType, value)!;

    [Fact]
    public void SlugsKeepLettersAndDigitsWithSingleDashes()
    {
        // Letters are lowercased and each run of other characters collapses to one dash, with no
        // dash left at either end.
        Assert.Equal("session-a-2", Slug("Session A (2)"));
        // Input without any letter or digit falls back to "display", and a 61-character input is
        // cut to at most 42.
        Assert.Equal("display", Slug("—!"));
        Assert.True(Slug(new string('x', 30) + " " + new string('y', 30)).Length <= 42);
    }

    [Fact]
    public void LeadingEventNamesAreStrippedUnlessNothingRemains()
    {
        // A leading event name and its separator are removed, but a value that is only the event
        // name is kept whole; for event type all, a leading "4x1:" label is removed too.
        Assert.Equal("Session 2", Normalize("vault", "Vault - Session 2"));
        Assert.Equal("Vault", Normalize("vault", "Vault"));
        Assert.Equal("Finals", Normalize("all", "4x1: Finals"));
    }
}
