/*
 * Exercises the main form's display workflow against a loopback HTTP server. It covers claiming a
 * display and launching its board, saving meet selections with revision checks, taking over a
 * display held by another PC, opening server pages, posting live-view frames, and the rules behind
 * status text and openability. FakeBrowser puts a logging xdg-open script first on PATH, so every
 * launch becomes a line the tests can read back. DisplayScenario builds the server's canned
 * endpoints and reads the form's members by name. The form tests share the "MainForm" xUnit
 * collection, so they never run in parallel, which matters because FakeBrowser changes the
 * process-wide PATH.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace TorneVex.Tests;

/// <summary>An xdg-open at the front of PATH that logs each URL it is given; PATH is restored on Dispose.</summary>
sealed class FakeBrowser : IDisposable
{
    /// <summary>
    /// A new GUID in "N" format names the folder, so two instances never share a script or a log,
    /// even when a folder from an earlier run is left behind.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "tornevex-browser-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// PATH is captured when the field initializers run, before the constructor prepends the
    /// folder, so Dispose writes back the value from before this instance existed.
    /// </summary>
    readonly string? path = Environment.GetEnvironmentVariable("PATH");

    internal FakeBrowser()
    {
        Directory.CreateDirectory(folder);
        string script = Path.Combine(folder, "xdg-open");
        // The script appends only its first argument and a newline to the file named opened, so
        // each launch adds exactly one line and Urls maps one line to one URL.
        File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$1\" >> '" + folder + "/opened'\n");
        // Waiting for chmod to exit means the script is executable before PATH points at it, so a
        // launch that follows at once can still run it.
        using (var chmod = Process.Start("chmod", "755 '" + script + "'")) chmod.WaitForExit();
        // Prepending the folder makes the PATH lookup find this script before any real xdg-open.
        // If PATH was unset, the value is the folder followed by a bare separator.
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
    }

    /// <summary>
    /// Returns an empty array until the first launch creates the log, so polls such as Urls.Length
    /// == 1 read zero instead of throwing.
    /// </summary>
    internal string[] Urls => File.Exists(Path.Combine(folder, "opened")) ? File.ReadAllLines(Path.Combine(folder, "opened")) : [];

    public void Dispose()
    {
        // PATH is restored before the folder is deleted, so a launch that happens after Dispose
        // can't resolve to a deleted script. A null saved value removes the variable again.
        Environment.SetEnvironmentVariable("PATH", path);
        Directory.Delete(folder, true);
    }
}

static class DisplayScenario
{
    /// <summary>
    /// The universal selection is configured at revision 3 with meet M1. Later tests rely on both
    /// values: the first universal box shows M1, and a refused save sends expectedRevision=3.
    /// </summary>
    internal const string Configured = """{"ok":true,"configured":true,"revision":3,"meets":[{"meetId":"M1"}],"sessions":[]}""";
    /// <summary>
    /// M1 lists its sessions in reverse order and M2 has no sessions. The editor test checks item 0
    /// and expects Session 1 in the save, so that assertion depends on how the form orders these.
    /// </summary>
    internal const string Catalog = """{"ok":true,"meets":[{"meetId":"M1","meetName":"State Meet","sessions":["Session 2","Session 1"]},{"meetId":"M2","meetName":"Regional"}]}""";

    /// <summary>
    /// The `more` text is spliced raw inside the object, so it must begin with a comma, as HeldBy
    /// and the inline fragments do. Values are inserted unescaped, so ids, names and scripts must
    /// already be valid JSON string content.
    /// </summary>
    internal static string Display(string id, string name, string board, string more = "") =>
        $$"""{"displayId":"{{id}}","displayName":"{{name}}","eventType":"floor","boardScript":"{{board}}"{{more}}}""";

    internal static string HeldBy(string device, string computer) =>
        $$""","activeSession":{"active":true,"deviceId":"{{device}}","computerName":"{{MainScenario.Shared(computer)}}","ipAddress":"10.0.0.9"},"companion":{"available":true,"liveViewAvailable":true}""";

    /// <summary>A server listing the displays with a configured universal selection, claims granted as S-{display}, and board pages present.</summary>
    internal static LoopbackServer Server(params string[] displays)
    {
        var server = new LoopbackServer();
        server.Json("displayoperations_list_v1", MainScenario.Displays(displays));
        server.Json("displaymeetselection_get_v1", Configured);
        server.Json("meetlist_v1", Catalog);
        // Echoes the request's display parameter into the session id, so a claim for floor-a
        // returns S-floor-a and tests can match launch URLs to claims without per-test scripts.
        server.Scripts["displaysession_acquire_v1"] = (request, _) => (200, "application/json", $$"""{"ok":true,"acquired":true,"sessionId":"S-{{request.QueryString["display"]}}"}""");
        // Every page a launch or server button can fetch answers with an HTML body. One test later
        // swaps floorboard_v1 for an error body to drive the launch-failed path.
        foreach (var board in new[] { "floorboard_v1", "beamboard_v1", "vaultboard_v1", "controlpanel_v1", "displaymonitor_v1", "liveview_v1" })
            server.Scripts[board] = (_, _) => (200, "text/html", "<html>page</html>");
        return server;
    }

    /// <summary>
    /// Builds the expected start of a launched board URL, ending in "?launch=control&amp;".
    /// StartsWith then proves launch=control is the first query parameter, while the display,
    /// device and session tail is checked separately with EndsWith.
    /// </summary>
    internal static string BoardUrl(LoopbackServer server, MainForm form, string script)
    {
        string folder = form.Get<string>("ServerScriptFolder");
        return $"http://127.0.0.1:{server.Port}/{folder}/{SiteRoutes.Board(folder, script)}?launch=control&";
    }

    /// <summary>
    /// Calls OnClick as declared for Button, so the button's Click handlers run as they do for a
    /// user click, without the control being shown or focused.
    /// </summary>
    internal static void Click(Control button) => Private.Call(typeof(Button), button, "OnClick", EventArgs.Empty);

    /// <summary>
    /// Returns a callback for MainFormHarness.Dismiss. It flattens the dialog's nested controls,
    /// picks the first button whose text matches exactly, and clicks it. If no button matches, it
    /// does nothing.
    /// </summary>
    internal static Action<Form> ClickButton(string text) => dialog =>
    {
        if (dialog.Controls.Cast<Control>().SelectMany(MainFormHarness.Flatten).OfType<Button>().FirstOrDefault(b => b.Text == text) is { } button) Click(button);
    };

    /// <summary>
    /// Single throws unless exactly one row has the id. The row returned is the form's own object,
    /// so tests that change LastUsed or BoardScript change what the form sees.
    /// </summary>
    internal static DisplayAssignment Listed(MainForm form, string id) => form.Get<List<DisplayAssignment>>("availableDisplays").Single(d => d.DisplayId == id);
}

[Collection("MainForm")]
public class MainDisplayOpenTests
{
    [Fact]
    public void OpenSelectedClaimsTheDisplayAndOpensItsBoardInTheDefaultBrowser()
    {
        using var server = DisplayScenario.Server(DisplayScenario.Display("floor-a", "Floor A", "floorboard_v1.nxscript"));
        using var browser = new FakeBrowser();
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            var open = form.Get<Button>("btnOpenAssignedDisplay");
            Assert.True(open.Enabled);
            DisplayScenario.Click(open);
            // The launch finishes asynchronously after the click, so the test waits for both the
            // browser log and the status text before checking them.
            await MainFormHarness.WaitUntil(() => browser.Urls.Length == 1 && form.Status().Contains("Opened Floor A in the default browser"));
            string device = form.Get<string>("deviceId");
            // Exactly one claim is expected. Its query starts with display and then device, and
            // more parameters follow.
            Assert.Contains("?display=floor-a&device=" + device + "&", Assert.Single(server.Seen("displaysession_acquire_v1")));
            Assert.StartsWith(DisplayScenario.BoardUrl(server, form, "floorboard_v1.nxscript"), browser.Urls[0]);
            // The session value S-floor-a comes from the acquire script's echo, which shows that
            // the launch URL carries the id the claim returned.
            Assert.EndsWith($"&display=floor-a&device={device}&session=S-floor-a", browser.Urls[0]);
        });
    }

    [Fact]
    public void ClosedDisplayLastUsedElsewhereAsksBeforeTakingItsQueue()
    {
        // openedAt is passed through verbatim and appears as "on 10:02" in both the prompt and the
        // status text asserted below.
        string lastUsed = $$""","lastUsed":{"found":true,"deviceId":"judges-pc","computerName":"{{MainScenario.Shared("Judges PC")}}","openedAt":"10:02"}""";
        using var server = DisplayScenario.Server(DisplayScenario.Display("floor-a", "Floor A", "floorboard_v1.nxscript", lastUsed));
        // The claim is refused, so answering Yes ends at the server's error. That lets the test
        // count claims without a browser.
        server.Json("displaysession_acquire_v1", """{"ok":false,"error":"The server is closing this meet."}""");
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            var display = DisplayScenario.Listed(form, "floor-a");
            var seen = new List<string>();
            // Answering No must cancel before any claim is sent. The empty acquire list checked
            // below proves that.
            using (MainFormHarness.Dismiss(seen, DialogResult.No)) await form.CallAsync("OpenAssignedDisplayAsync", display);
            Assert.StartsWith("Open Display on This PC?: Floor A is currently closed, but it was last used by Judges PC on 10:02.", Assert.Single(seen));
            Assert.Equal("Status: Open canceled. Floor A is closed; it was last used by Judges PC on 10:02.", form.Status());
            Assert.Empty(server.Seen("displaysession_acquire_v1"));

            // Answering Yes sends exactly one claim, and the refusal's error text becomes the
            // status.
            using (MainFormHarness.Dismiss(seen, DialogResult.Yes)) await form.CallAsync("OpenAssignedDisplayAsync", display);
            Assert.Single(server.Seen("displaysession_acquire_v1"));
            Assert.Equal("Status: The server is closing this meet.", form.Status());

            // The last user being this PC asks nothing.
            display.LastUsed.DeviceId = form.Get<string>("deviceId").ToUpperInvariant();
            seen.Clear();
            // The last user's device id is now the form's own id in uppercase. The form asks
            // nothing and claims directly, so the comparison ignores case, and the claim count
            // reaches 2.
            using (MainFormHarness.Dismiss(seen, DialogResult.No)) await form.CallAsync("OpenAssignedDisplayAsync", display);
            Assert.Empty(seen);
            Assert.Equal(2, server.Seen("displaysession_acquire_v1").Length);
        });
    }

    [Fact]
    public void ClaimOutcomesThatMustNotLaunchABoard()
    {
        using var server = DisplayScenario.Server(
            DisplayScenario.Display("floor-a", "Floor A", "floorboard_v1.nxscript"),
            DisplayScenario.Display("bcn-1", "Beacon Beam", "beamboard_v1.nxscript", ""","isBeaconOnly":true"""));
        using var browser = new FakeBrowser();
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            string device = form.Get<string>("deviceId");
            await form.CallAsync("OpenAssignedDisplayAsync", DisplayScenario.Listed(form, "bcn-1"));
            Assert.Contains("reserved for a physical Beacon", form.Status());
            Assert.Empty(server.Seen("displaysession_acquire_v1"));

            var floor = DisplayScenario.Listed(form, "floor-a");
            // With a busy reply on every attempt, the form sends three claims in total before
            // reporting busy.
            server.Json("displaysession_acquire_v1", """{"ok":true,"busy":true}""");
            await form.CallAsync("OpenAssignedDisplayAsync", floor);
            Assert.Equal("Status: The display is busy. Try again in a moment.", form.Status());
            var claims = server.Seen("displaysession_acquire_v1");
            Assert.Equal(3, claims.Length);
            // The retries repeat one claim.
            Assert.Single(claims.Select(c => c.Substring(0, c.IndexOf("&t=", StringComparison.Ordinal))).Distinct());

            // restoreExisting with an old session id is reported as already open here. The final
            // empty browser log shows that no new launch follows.
            server.Json("displaysession_acquire_v1", """{"ok":true,"restoreExisting":true,"sessionId":"S-old"}""");
            await form.CallAsync("OpenAssignedDisplayAsync", floor);
            Assert.StartsWith("Status: Floor A is already open on this PC.", form.Status());

            // A board page reporting an error releases the claim it was launched for.
            server.Json("displaysession_acquire_v1", """{"ok":true,"acquired":true,"sessionId":"S-7"}""");
            // The board page now answers with an error body. The form treats this as a failed
            // launch even though the HTTP status is 200.
            server.Scripts["floorboard_v1"] = (_, _) => (200, "text/html", "[Error] script failed");
            await form.CallAsync("OpenAssignedDisplayAsync", floor);
            string folder = form.Get<string>("ServerScriptFolder");
            // The status names the board route that SiteRoutes.Board builds and the folder it was
            // expected in.
            Assert.Equal($"Status: Board script unavailable for Floor A. Verify {SiteRoutes.Board(folder, "floorboard_v1.nxscript")} exists in /{folder}/.", form.Status());
            // Exactly one close request goes out, and it carries the claimed session S-7 and
            // reason=launch-failed, so the failed launch gives back its claim.
            Assert.EndsWith($"?display=floor-a&device={device}&session=S-7&reason=launch-failed", Assert.Single(server.Seen("displaysession_close_v1")));
            // None of the four outcomes above opened a browser, which covers the refused, busy,
            // restored and failed cases together.
            Assert.Empty(browser.Urls);
        });
    }

    [Fact]
    public void OpenAvailableDisplaysOpensEveryOpenableRowAndSkipsOneOpenElsewhere()
    {
        using var server = DisplayScenario.Server(
            DisplayScenario.Display("floor-a", "Floor A", "floorboard_v1.nxscript"),
            DisplayScenario.Display("beam-b", "Beam B", "beamboard_v1.nxscript"),
            DisplayScenario.Display("vault-c", "Vault C", "vaultboard_v1.nxscript", DisplayScenario.HeldBy("judges-pc", "Judges PC")));
        using var browser = new FakeBrowser();
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            Assert.True(form.Get<Button>("openAllAssignedDisplaysButton").Enabled);
            var seen = new List<string>();
            // Dismiss answers Cancel, yet seen must stay empty: the open-all path skips the held
            // row without prompting at all.
            using (MainFormHarness.Dismiss(seen, DialogResult.Cancel)) await form.CallAsync("OpenAllAssignedDisplaysAsync");
            await MainFormHarness.WaitUntil(() => browser.Urls.Length == 2);
            Assert.Empty(seen);
            // Splitting on '?' and '&' and taking element 1 keeps the first query parameter, so
            // "…?display=floor-a&device=…" becomes "display=floor-a". Sorting removes any
            // dependence on the order of the claims.
            var claimed = server.Seen("displaysession_acquire_v1").Select(c => c.Split('?', '&')[1]).OrderBy(d => d);
            Assert.Equal(["display=beam-b", "display=floor-a"], claimed);
            Assert.Contains(browser.Urls, url => url.StartsWith(DisplayScenario.BoardUrl(server, form, "beamboard_v1.nxscript")) && url.EndsWith("&session=S-beam-b"));
            Assert.Contains(browser.Urls, url => url.StartsWith(DisplayScenario.BoardUrl(server, form, "floorboard_v1.nxscript")) && url.EndsWith("&session=S-floor-a"));
        });
    }

    [Fact]
    public void ChosenMonitorIsSavedAsThisPcsPreferenceForTheDisplay()
    {
        using var server = DisplayScenario.Server(DisplayScenario.Display("floor-a", "Floor A", "floorboard_v1.nxscript"));
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            // The store starts empty, so the later Count == 1 wait proves the monitor choice wrote
            // exactly one entry.
            Assert.Empty(LocalDisplayPreferences.Load());
            var monitors = form.Get<ComboBox>("assignedMonitorList");
            // Setting -1 and then 0 forces a real SelectedIndex change even if index 0 was already
            // selected, so the form's selection handler runs.
            monitors.SelectedIndex = -1;
            monitors.SelectedIndex = 0;
            await MainFormHarness.WaitUntil(() => LocalDisplayPreferences.Load().Count == 1);
            var saved = LocalDisplayPreferences.Load().Single();
            Assert.Equal("floor-a", saved.DisplayId);
            Assert.Equal(form.Get<string>("deviceId"), saved.DeviceId);
            Assert.Equal(Screen.AllScreens[0].DeviceName, saved.MonitorDeviceName);
            // A monitor picked by hand is stored with the automatic choice off.
            Assert.False(saved.AutomaticMonitorChoice);
            Assert.StartsWith("Status: Floor A opens on Monitor 1", form.Status());
        });
    }
}

[Collection("MainForm")]
public class MainDisplayMeetSelectionTests
{
    [Fact]
    public void MeetSelectionEditorSavesAgainstTheRevisionItOpenedWith()
    {
        // This display has its own selection at revision 7, unconfigured, so the editor must send
        // that revision rather than the universal revision 3.
        using var server = DisplayScenario.Server(DisplayScenario.Display("floor-a", "Floor A", "floorboard_v1.nxscript",
            ""","meetSelection":{"ok":true,"configured":false,"revision":7,"meets":[],"sessions":[]}"""));
        server.Json("displaymeetselection_save_v1", """{"ok":true}""");
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            var seen = new List<string>();
            // Both dialogs the click raises are answered OK. The callback ticks item 0 in the
            // single CheckedListBox at the top level of whichever dialog has one.
            using (MainFormHarness.Dismiss(seen, DialogResult.OK, dialog => dialog.Controls.OfType<CheckedListBox>().Single().SetItemChecked(0, true)))
            {
                DisplayScenario.Click(form.Get<Button>("editMeetSelectionButton"));
                await MainFormHarness.WaitUntil(() => form.Status().Contains("selection saved for Floor A"));
            }
            // Two dialogs were seen, one per OK answer given above.
            Assert.Equal(2, seen.Count);
            string save = Assert.Single(server.Seen("displaymeetselection_save_v1"));
            // The save carries the display's own revision 7 and the counts of the single ticked
            // meet and session.
            Assert.Contains("?display=floor-a&expectedRevision=7&meetCount=1&sessionCount=1&", save);
            Assert.Contains($"&meet1=M1&name1={MainScenario.Shared("State Meet")}&session1={MainScenario.Shared("Session 1")}", save);
            Assert.Contains("&device=" + form.Get<string>("deviceId") + "&", save);
        });
    }

    [Fact]
    public void ConflictReloadsTheNewerRevisionAndOtherRefusalsAreReported()
    {
        int revision = 7;
        using var server = DisplayScenario.Server();
        // The list script reads `revision` on every request, so a reload after the conflict sees
        // whatever value the save script left.
        server.Scripts["displayoperations_list_v1"] = (_, _) => (200, "application/json", MainScenario.Displays(DisplayScenario.Display("floor-a", "Floor A", "floorboard_v1.nxscript",
            $$""","meetSelection":{"ok":true,"configured":true,"revision":{{revision}},"meets":[{"meetId":"M2"}],"sessions":[]}""")));
        // The save raises the revision to 8 before it answers with a conflict, as if another
        // writer had saved first.
        server.Scripts["displaymeetselection_save_v1"] = (_, _) => { revision = 8; return (200, "application/json", """{"ok":false,"conflict":true}"""); };
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            List<MeetCatalogItem> meets = [new() { MeetId = "M1", MeetName = "State Meet" }];
            var seen = new List<string>();
            using (MainFormHarness.Dismiss(seen))
                await form.CallAsync("SaveSelectionAsync", DisplayScenario.Listed(form, "floor-a"), meets, new List<string>());
            Assert.StartsWith("Meet Selection Updated: Another Companion changed this display", Assert.Single(seen));
            Assert.Contains("&expectedRevision=7&", Assert.Single(server.Seen("displaymeetselection_save_v1")));
            // After the conflict the form reloaded the list, so the row now carries revision 8.
            Assert.Equal(8, DisplayScenario.Listed(form, "floor-a").MeetSelection.Revision);

            server.Json("displaymeetselection_save_v1", """{"ok":false,"error":"Display was deleted."}""");
            await form.CallAsync("SaveSelectionAsync", DisplayScenario.Listed(form, "floor-a"), meets, new List<string>());
            Assert.Equal("Status: Unable to save the meet selection: Display was deleted.", form.Status());
            // The second save sends the reloaded revision 8, which shows that later saves use the
            // refreshed row and not the first one.
            Assert.Contains("&expectedRevision=8&", server.Seen("displaymeetselection_save_v1")[1]);
        });
    }

    [Fact]
    public void ChoosingAUniversalMeetSavesItForAllDisplaysAndUnlocksOpenSelected()
    {
        string selection = """{"ok":true,"configured":false,"revision":0,"meets":[],"sessions":[]}""";
        using var server = DisplayScenario.Server(DisplayScenario.Display("floor-a", "Floor A", "floorboard_v1.nxscript"));
        // The get script returns whatever `selection` holds now, so after the save it reports the
        // configured revision 1.
        server.Scripts["displaymeetselection_get_v1"] = (_, _) => (200, "application/json", selection);
        server.Scripts["displaymeetselection_save_v1"] = (_, _) => { selection = """{"ok":true,"configured":true,"revision":1,"meets":[{"meetId":"M1"}],"sessions":[]}"""; return (200, "application/json", """{"ok":true}"""); };
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            var open = form.Get<Button>("btnOpenAssignedDisplay");
            // With no universal meet configured, the open button is disabled and asks for a meet
            // first.
            Assert.Equal(("Select Meet First", false), (open.Text, open.Enabled));
            var first = form.Get<ComboBox[]>("universalMeetSelectors")[0];
            // Index 1 is the first catalog meet, M1. The next test shows that a box can also hold
            // the text item "(No meet)".
            first.SelectedIndex = 1;
            await MainFormHarness.WaitUntil(() => form.Status().Contains("selection saved for all displays"));
            string save = Assert.Single(server.Seen("displaymeetselection_save_v1"));
            // Universal saves use the display id "universal" and the revision read at load, here
            // 0.
            Assert.Contains("?display=universal&expectedRevision=0&meetCount=1&sessionCount=0&", save);
            Assert.Contains($"&meet1=M1&name1={MainScenario.Shared("State Meet")}", save);
            // Once the get reports a configured selection, the button is enabled and reads "Open
            // Selected".
            Assert.Equal(("Open Selected", true), (open.Text, open.Enabled));
            Assert.Equal("M1", Assert.IsType<MeetCatalogItem>(first.SelectedItem).MeetId);
        });
    }

    [Fact]
    public void UniversalBoxesSaveEachMeetOnceAndFallBackWhenTheSaveIsRefused()
    {
        using var server = DisplayScenario.Server(DisplayScenario.Display("floor-a", "Floor A", "floorboard_v1.nxscript"));
        // Every save is refused, which drives the fallback path.
        server.Json("displaymeetselection_save_v1", """{"ok":false,"error":"Selection is locked."}""");
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            var boxes = form.Get<ComboBox[]>("universalMeetSelectors");
            // Loading the server's selection into the boxes saves nothing back.
            Assert.Equal("M1", Assert.IsType<MeetCatalogItem>(boxes[0].SelectedItem).MeetId);
            Assert.Empty(server.Seen("displaymeetselection_save_v1"));
            // Choosing M1 in box 1 repeats the meet already in box 0.
            boxes[1].SelectedIndex = 1;
            await MainFormHarness.WaitUntil(() => form.Status().Contains("Selection is locked."));
            // The save carries meetCount=1 although M1 sits in two boxes, because each meet is
            // saved once. The revision is 3, from Configured.
            Assert.Contains("&expectedRevision=3&meetCount=1&", Assert.Single(server.Seen("displaymeetselection_save_v1")));
            // After the refusal, box 1 falls back to the "(No meet)" item.
            Assert.Equal("(No meet)", boxes[1].SelectedItem);
        });
    }
}

[Collection("MainForm")]
public class MainDisplayRemoteTests
{
    [Fact]
    public void TakingOverADisplayOpenElsewhereTransfersItsSessionAndLaunchesTheBoard()
    {
        using var server = DisplayScenario.Server(DisplayScenario.Display("floor-a", "Floor A", "floorboard_v1.nxscript", DisplayScenario.HeldBy("judges-pc", "Judges PC")));
        // The transfer reply confirms that the queue was kept and hands over session S-9.
        server.Json("displaysession_transfer_v1", """{"ok":true,"transferred":true,"queuePreserved":true,"sessionId":"S-9"}""");
        using var browser = new FakeBrowser();
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            // The only display is held elsewhere, so the main button offers Live View instead of
            // an open.
            Assert.Equal("Open Live View", form.Get<Button>("btnOpenAssignedDisplay").Text);
            var seen = new List<string>();
            // The prompt is answered by clicking its "Transfer / Take Over" button.
            using (MainFormHarness.Dismiss(seen, DialogResult.OK, DisplayScenario.ClickButton("Transfer / Take Over")))
                await form.CallAsync("OpenAssignedDisplayAsync", DisplayScenario.Listed(form, "floor-a"));
            await MainFormHarness.WaitUntil(() => browser.Urls.Length == 1);
            // The prompt names the holder and its address from HeldBy.
            Assert.StartsWith("Display Already Open: Floor A is already open on Judges PC at 10.0.0.9.", Assert.Single(seen));
            string device = form.Get<string>("deviceId");
            string transfer = Assert.Single(server.Seen("displaysession_transfer_v1"));
            Assert.Contains("?display=floor-a&device=" + device + "&", transfer);
            // The transfer repeats the display id as confirm and adds the acknowledge parameter.
            Assert.Contains("&confirm=floor-a&acknowledge=preserve-queue-risk", transfer);
            // No acquire request goes out, because the transfer is itself the claim.
            Assert.Empty(server.Seen("displaysession_acquire_v1"));
            Assert.StartsWith(DisplayScenario.BoardUrl(server, form, "floorboard_v1.nxscript"), browser.Urls[0]);
            // The launch uses the session id from the transfer reply, S-9.
            Assert.EndsWith($"&display=floor-a&device={device}&session=S-9", browser.Urls[0]);
        });
    }

    [Fact]
    public void RemoteDialogOpensLiveViewOrCancelsWithoutTransferring()
    {
        using var server = DisplayScenario.Server(DisplayScenario.Display("floor-a", "Floor A", "floorboard_v1.nxscript", DisplayScenario.HeldBy("judges-pc", "Judges PC")));
        using var browser = new FakeBrowser();
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            var display = DisplayScenario.Listed(form, "floor-a");
            // Cancelling the held-elsewhere prompt only sets a status. The empty transfer log at
            // the end covers both branches.
            using (MainFormHarness.Dismiss([], DialogResult.Cancel)) await form.CallAsync("OpenAssignedDisplayAsync", display);
            Assert.Equal("Status: Open canceled. Floor A is open on Judges PC.", form.Status());

            using (MainFormHarness.Dismiss([], DialogResult.OK, DisplayScenario.ClickButton("Open Live View")))
                await form.CallAsync("OpenAssignedDisplayAsync", display);
            await MainFormHarness.WaitUntil(() => browser.Urls.Length == 1);
            // Live View opens under the API folder with only the display id, with no device or
            // session parameters.
            Assert.Equal($"http://127.0.0.1:{server.Port}/{SiteRoutes.ApiFolder(form.Get<string>("ServerScriptFolder"))}/liveview_v1.nxscript?display=floor-a", browser.Urls[0]);
            Assert.Empty(server.Seen("displaysession_transfer_v1"));
        });
    }

    [Fact]
    public void TransferIsRefusedUnlessTheServerPreservedTheQueue()
    {
        using var server = DisplayScenario.Server(DisplayScenario.Display("floor-a", "Floor A", "floorboard_v1.nxscript", DisplayScenario.HeldBy("judges-pc", "Judges PC")));
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            var display = DisplayScenario.Listed(form, "floor-a");
            // A transfer reply without queuePreserved counts as a failure. The method returns null
            // and reports that the transfer was not completed.
            server.Json("displaysession_transfer_v1", """{"ok":true,"transferred":true,"queuePreserved":false,"sessionId":"S-9"}""");
            Assert.Null(await form.CallAsync("TransferDisplaySessionAsync", display));
            Assert.Equal("Status: Unable to transfer the display: The server did not complete the transfer safely.", form.Status());

            server.Json("displaysession_transfer_v1", """{"ok":false,"error":"The holder refused the transfer."}""");
            // A refusal returns null, and the server's error becomes the status.
            Assert.Null(await form.CallAsync("TransferDisplaySessionAsync", display));
            Assert.Equal("Status: Unable to transfer the display: The holder refused the transfer.", form.Status());

            server.Json("displaysession_transfer_v1", """{"ok":true,"transferred":true,"queuePreserved":true,"sessionId":"S-9"}""");
            // On success the method returns the response itself, so callers take SessionId from
            // it.
            Assert.Equal("S-9", Assert.IsType<DisplaySessionResponse>(await form.CallAsync("TransferDisplaySessionAsync", display)).SessionId);

            // The control panel script is refused as a board script before any request, so the
            // transfer count stays at 3.
            display.BoardScript = "controlpanel_v1.nxscript";
            Assert.Null(await form.CallAsync("TransferDisplaySessionAsync", display));
            Assert.Equal("Status: The assigned display has an invalid board script.", form.Status());
            Assert.Equal(3, server.Seen("displaysession_transfer_v1").Length);
        });
    }
}

[Collection("MainForm")]
public class MainDisplayServerControlsTests
{
    [Fact]
    public void OpenControlPanelOpensTheSiteFolderPageInTheDefaultBrowser()
    {
        using var server = DisplayScenario.Server();
        using var browser = new FakeBrowser();
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            // The role change registers the device again; its status must land before the click's.
            form.Get<Label>("lblStatus").Text = "";
            // Choosing the server-control role enables the control-panel button and registers the
            // device again.
            form.Get<ComboBox>("cmbOperatingRole").SelectedIndex = (int)CompanionRole.ServerControlPc;
            await MainFormHarness.WaitUntil(() => form.Status().StartsWith("Status: Registered this device"));
            var controlPanel = form.Get<Button>("openControlPanelButton");
            Assert.True(controlPanel.Enabled);
            DisplayScenario.Click(controlPanel);
            await MainFormHarness.WaitUntil(() => browser.Urls.Length == 1);
            // The control panel opens directly in the site folder, not in the API folder that Live
            // View uses.
            Assert.Equal($"http://127.0.0.1:{server.Port}/{form.Get<string>("ServerScriptFolder")}/controlpanel_v1.nxscript", browser.Urls[0]);
            // The status reports that the default browser was used instead.
            Assert.Equal("Status: Opened Control Panel in the default browser because Microsoft Edge was not found", form.Status());
        });
    }

    [Fact]
    public void ServerControlsNeedAConnectionAndARoleOtherThanDisplayPc()
    {
        using var server = DisplayScenario.Server();
        using var browser = new FakeBrowser();
        MainFormHarness.Run(server, async form =>
        {
            // Both server buttons follow the same enablement rule.
            var buttons = new[] { form.Get<Button>("openControlPanelButton"), form.Get<Button>("openDisplayMonitorButton") };
            var role = form.Get<ComboBox>("cmbOperatingRole");
            // Even with a role that allows them, the buttons stay disabled while there is no
            // connection.
            role.SelectedIndex = (int)CompanionRole.Both;
            Assert.All(buttons, b => Assert.False(b.Enabled));
            Assert.True(await form.ConnectAsync());
            Assert.All(buttons, b => Assert.True(b.Enabled));
            // Switching to the display role disables the buttons at once, even though the form is
            // still connected.
            role.SelectedIndex = (int)CompanionRole.DisplayPc;
            Assert.All(buttons, b => Assert.False(b.Enabled));
            // Waiting for the registration with role=display keeps its status from landing after
            // the status asserted below, as in the control-panel test.
            await MainFormHarness.WaitUntil(() => server.Seen("deviceregister_v1").Any(r => r.Contains("&role=display&")));

            // A missing page is reported and nothing is launched.
            server.Json("displaymonitor_v1", "{}", 404);
            // The window open is called directly with the page's script, title and size, skipping
            // the button.
            await form.CallAsync("OpenServerWindowAsync", "displaymonitor_v1.nxscript", "Display Monitor", new System.Drawing.Size(720, 520), true);
            // The status includes the HTTP code, and the empty browser log shows that nothing was
            // launched.
            Assert.StartsWith("Status: Display Monitor is unavailable: 404", form.Status());
            Assert.Empty(browser.Urls);
        });
    }
}

/// <summary>
/// The service is built directly and needs no form, no PATH change and no collection.
/// </summary>
public class MainDisplayLiveViewTests
{
    [Fact]
    public async Task RequestedDisplayOpenedHereGetsJpegFramesOnlyWhileConnected()
    {
        using var server = new LoopbackServer();
        // The server asks for two displays, but only one of them is assigned to this device.
        server.Json("liveview_requests_v1", """{"ok":true,"displays":["beam-b","floor-a"]}""");
        var frames = new List<string>();
        // Each frame request records its content type, query and the first 12 characters of its
        // body. The lock is needed because the service posts from its own thread.
        server.Scripts["liveview_frame_v1"] = (request, body) =>
        {
            lock (frames) frames.Add(request.ContentType + " " + request.Url.Query + " " + body.Substring(0, Math.Min(12, body.Length)));
            return (200, "application/json", """{"ok":true}""");
        };
        // The root provider starts out null, and the service must send nothing until it returns a
        // URL.
        string? root = null;
        // The assignment uses the uppercase id FLOOR-A and a monitor name the test does not expect
        // to match any screen.
        using var service = new LiveViewCaptureService("dev-1", () => root,
            () => [new DeviceDisplayAssignment { DeviceId = "dev-1", DisplayId = "FLOOR-A", MonitorDeviceName = "gone" }]);
        service.Start();
        // Half a second with no root must produce no requests at all.
        await Task.Delay(500);
        lock (server.Requests) Assert.Empty(server.Requests);

        // The provider is read again on a later cycle, so setting the root is enough to start
        // polling.
        root = $"http://127.0.0.1:{server.Port}/Live/api/";
        await MainFormHarness.WaitUntil(() => { lock (frames) return frames.Count > 0; });
        service.Stop();
        Assert.Contains("?device=dev-1", server.Seen("liveview_requests_v1")[0]);
        string frame;
        lock (frames) frame = frames[0];
        // The lowercase floor-a from the request list matches the uppercase assignment, so the
        // match ignores case, and the body is posted as image/jpeg.
        Assert.StartsWith("image/jpeg ?device=dev-1&display=floor-a ", frame);
        // The JPEG JFIF marker falls within the first 12 characters, so its presence shows that a
        // JPEG was posted.
        Assert.Contains("JFIF", frame);
        // beam-b is requested but not assigned here, so no frame is ever posted for it.
        Assert.All(server.Seen("liveview_frame_v1"), posted => Assert.Contains("&display=floor-a", posted));
    }
}

public class MainDisplayRuleTests
{
    /// <summary>
    /// Builds a display whose session is active and held by the given device, with an optional
    /// computer name.
    /// </summary>
    static DisplayAssignment Held(string device, string computer = "") =>
        new() { DisplayName = "Floor A", ActiveSession = new() { Active = true, DeviceId = device, ComputerName = computer } };

    /// <summary>
    /// Openability is judged through the list item from the point of view of device pc-1.
    /// </summary>
    static bool CanOpen(DisplayAssignment display) => new AssignedDisplayListItem { Display = display, CurrentDeviceId = "pc-1" }.CanOpen;

    [Fact]
    public void StatusAndOpenabilityFollowWhoHoldsTheSession()
    {
        string judges = MainScenario.Shared("Judges PC");
        // Only an active session held by a different, non-blank device id counts as open
        // elsewhere. Ids are compared ignoring case, and an inactive session never counts.
        Assert.True(Held("pc-2").IsOpenOnAnotherDevice("pc-1"));
        Assert.False(Held("PC-1").IsOpenOnAnotherDevice("pc-1"));
        Assert.False(Held(" ").IsOpenOnAnotherDevice("pc-1"));
        Assert.False(new DisplayAssignment { ActiveSession = new() { DeviceId = "pc-2" } }.IsOpenOnAnotherDevice("pc-1"));

        // The status names the holder when a computer name is known, falls back to "another
        // computer" when it is not, and says "this PC" for the current device.
        Assert.Equal("Floor A is open on Judges PC.", Held("pc-2", judges).GetStatusText("pc-1"));
        Assert.Equal("Floor A is open on another computer.", Held("pc-2").GetStatusText("pc-1"));
        Assert.Equal("Floor A is open on this PC.", Held("PC-1").GetStatusText("pc-1"));
        // A blank holder id gives a plain "is open" with no holder named.
        Assert.Equal("Floor A is open.", Held("").GetStatusText("pc-1"));
        Assert.Equal("Floor A is closed; it was last used by Judges PC on 10:02.",
            new DisplayAssignment { DisplayName = "Floor A", LastUsed = new() { Found = true, ComputerName = judges, OpenedAt = "10:02" } }.GetStatusText("pc-1"));
        Assert.Equal("Floor A is closed.", new DisplayAssignment { DisplayName = "Floor A" }.GetStatusText("pc-1"));
        var warned = Held("pc-2", judges);
        warned.MultipleComputerWarning = true;
        // The multiple-computer warning overrides the holder text.
        Assert.Equal("Floor A has a multiple-computer warning.", warned.GetStatusText("pc-1"));

        // A warned display or one held elsewhere can't be opened. One held here or with no session
        // at all can.
        Assert.False(CanOpen(warned));
        Assert.False(CanOpen(Held("pc-2")));
        Assert.True(CanOpen(Held("PC-1")));
        Assert.True(CanOpen(new DisplayAssignment()));
    }
}
