/*
 * Drives the main window through its real connect, search, reconnect, role, display-list,
 * add-display, menu and tray paths against a local HTTP server, and checks labels, saved settings
 * and the requests each path sends. The MainScenario helpers build display-list JSON and read the
 * form's list and tray text, so each test can stay a short script. Every test class shares one
 * collection, and each test runs inside MainFormHarness.Run with a fresh LoopbackServer. Tests
 * that change Settings.Default open a SettingsScope first. Canned responses are swapped between
 * steps to push the form from one state into the next.
 */
using System.Windows.Forms;

namespace TorneVex.Tests;

/// <summary>
/// Builders and readers shared by the test classes: JSON bodies shaped like the server's display
/// responses, plus views of the form's list box and tray status item.
/// </summary>
static class MainScenario
{
    /// <summary>
    /// Builds one display object for a displays array. Booleans are written as the literals
    /// true/false because C# bool formatting gives "True"/"False", which JSON rejects. The $$ raw
    /// string keeps single braces literal and interpolates only inside double braces. Ids and names
    /// go in unescaped, so callers pass text without quotes or backslashes.
    /// </summary>
    internal static string Display(string id, string name, string eventType = "vault", int order = 0, bool hidden = false, bool deleted = false, bool beacon = false) =>
        $$"""{"displayId":"{{id}}","displayName":"{{name}}","eventType":"{{eventType}}","olympicOrder":{{order}},"hidden":{{(hidden ? "true" : "false")}},"deleted":{{(deleted ? "true" : "false")}},"isBeaconOnly":{{(beacon ? "true" : "false")}}}""";

    /// <summary>
    /// Wraps displays in an ok:true envelope. Called with no arguments, it yields an empty displays
    /// array, which is how a test simulates every display being removed.
    /// </summary>
    internal static string Displays(params string[] displays) => """{"ok":true,"displays":[""" + string.Join(",", displays) + "]}";

    /// <summary>
    /// Runs the form's own static EncodeText on the text, so expected request and response values
    /// match the form's encoding byte for byte and no copy of that rule lives in the tests.
    /// </summary>
    internal static string Shared(string text) => (string)Private.Call(typeof(MainForm), null, "EncodeText", text)!;

    /// <summary>
    /// Reads the names in the order the list box shows them, so the assertions check both filtering
    /// and sorting.
    /// </summary>
    internal static string[] ListedNames(MainForm form) =>
        [.. form.Get<ListBox>("assignedDisplayList").Items.Cast<AssignedDisplayListItem>().Select(item => item.Display.DisplayName)];

    /// <summary>
    /// The tray menu's status line, used to check that connection changes reach the tray as well as
    /// the window.
    /// </summary>
    internal static string TrayText(MainForm form) => form.Get<ToolStripMenuItem>("trayConnectionStatusItem").Text;
}

/// <summary>
/// All classes share one xUnit collection, so these tests never run in parallel. They share
/// Settings.Default, window handles and timers.
/// </summary>
[Collection("MainForm")]
public class MainFormStartTests
{
    [Fact]
    public void FirstRunTestUsesAThrowawayDeviceIdAndSavesNothing()
    {
        // The scope is opened before any setting is written, so the saved values below belong to
        // this test only.
        using var settings = new SettingsScope();
        string savedDevice = Guid.NewGuid().ToString("D");
        // Saved values that a first-run test must neither read nor overwrite: a device id, a
        // server address and the server role.
        Settings.Default.DeviceId = savedDevice;
        Settings.Default.LastServerAddress = "10.9.9.9";
        Settings.Default.OperatingRole = "server";
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, async form =>
        {
            // The first-run form makes up a new GUID device id instead of reusing the saved one,
            // marks its title, turns off automatic reconnect and falls back to the display role.
            string device = form.Get<string>("deviceId");
            Assert.NotEqual(savedDevice, device);
            Assert.True(Guid.TryParse(device, out _));
            Assert.EndsWith("— First-Run Test", form.Text);
            Assert.False(form.Get<bool>("reconnectEnabled"));
            Assert.Equal(CompanionRole.DisplayPc, form.Get<CompanionRole>("operatingRole"));
            // Connecting registers with the throwaway id, and the trailing '&' shows the id is a
            // whole query value. Afterwards the saved address and device id are still the pre-test
            // values, so a first-run session persists nothing.
            Assert.True(await form.ConnectAsync());
            Assert.Contains("device=" + device + "&", server.Seen("deviceregister_v1")[0]);
            Assert.Equal("10.9.9.9", Settings.Default.LastServerAddress);
            Assert.Equal(savedDevice, Settings.Default.DeviceId);
            // A normal start reads the saved installation instead.
            using var normal = new MainForm(false);
            // A form built with false in the same scope reads the saved device id and address and
            // enables reconnect, which proves the saved values were left intact.
            Assert.Equal(savedDevice, normal.Get<string>("deviceId"));
            Assert.Equal("10.9.9.9", normal.Get<TextBox>("txtServerAddress").Text);
            Assert.True(normal.Get<bool>("reconnectEnabled"));
        });
    }

    [Fact]
    public void ASecondLaunchSignalsTheRunningInstanceToRestoreItsWindow()
    {
        // The event name is made unique with a fresh GUID, so the test cannot signal a real
        // running instance or a parallel run. It lives in the session-local namespace.
        string name = @"Local\TorneVex.Restore.Test" + Guid.NewGuid().ToString("N");
        // This test owns the auto-reset event. Each Set releases exactly one waiter and then
        // resets.
        using var restore = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, async form =>
        {
            // The harness form starts hidden, so becoming visible can only come from the restore
            // signal.
            Assert.False(form.Visible);
            // Starts Program's wait loop on a background thread and does not await it, because it
            // keeps waiting for further requests.
            _ = Task.Run(() => Private.Call(typeof(MainForm).Assembly.GetType("TorneVex.Program")!, null, "WaitForRestoreRequests", restore, form));
            // Signals through the event by name, the way a second launch would, so this path runs
            // end to end from name lookup to Set.
            await Task.Run(() => Private.Call(typeof(MainForm).Assembly.GetType("TorneVex.Program")!, null, "SignalExistingInstance", name));
            // Showing happens asynchronously on the form's thread, so the test polls instead of
            // asserting straight away. A restored window must also come back to the taskbar.
            await MainFormHarness.WaitUntil(() => form.Visible);
            Assert.True(form.ShowInTaskbar);
            // Dispose comes before the final Set, so the wake-up from that Set reaches a form that
            // is already disposed.
            form.Dispose();
            restore.Set();
        });
    }
}

[Collection("MainForm")]
public class MainFormSearchTests
{
    [Fact]
    public void ProbeFindsTheServerAndPickingItFillsAddressAndPort()
    {
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, async form =>
        {
            using var client = new HttpClient();
            // The form's server probe is called directly against the loopback port. A non-null
            // result means the host answered as a valid server.
            var found = await form.CallAsync("CheckForPelneNoServerAsync", client, "127.0.0.1", server.Port.ToString());
            Assert.NotNull(found);
            // The probe sends exactly one request, and it goes to the display-list script, so that
            // script alone decides whether an endpoint counts.
            Assert.Contains("/Live/api/display_list_v1.nxscript", Assert.Single(server.Requests));
            // The boxes are first set to a blank address and an unrelated port, so copying from
            // the selected entry shows up as a change in both.
            form.Get<TextBox>("txtServerAddress").Text = "";
            form.Get<TextBox>("txtPort").Text = "10088";
            var servers = form.Get<ListBox>("lstServers");
            // Setting SelectedIndex fires the list's selection handler. That handler writes the
            // found host and port into the text boxes.
            servers.Items.Add(found!);
            servers.SelectedIndex = 0;
            Assert.Equal("127.0.0.1", form.Get<TextBox>("txtServerAddress").Text);
            Assert.Equal(server.Port.ToString(), form.Get<TextBox>("txtPort").Text);
        });
    }

    [Fact]
    public void OnlyAnOkDisplayListCountsAndVerifiedEndpointsAreSkipped()
    {
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, async form =>
        {
            using var client = new HttpClient();
            Task<object?> Probe(string port) => form.CallAsync("CheckForPelneNoServerAsync", client, "127.0.0.1", port);
            // Three answers that must all be rejected: ok given as the string "true" instead of
            // the boolean, an HTML body, and a valid ok:true body with status 500.
            foreach (var (status, body) in new[] { (200, """{"ok":"true"}"""), (200, "<html>hello</html>"), (500, """{"ok":true}""") })
            {
                server.Json("display_list_v1", body, status);
                Assert.Null(await Probe(server.Port.ToString()));
            }
            // A disposed server leaves a port with no listener. The probe must return null there
            // rather than throw.
            var closed = new LoopbackServer();
            closed.Dispose();
            Assert.Null(await Probe(closed.Port.ToString()));

            // From here the probe runs through the nested ServerProbe object. Its fields are
            // filled by reflection so its skip and slot logic can be tested without a network
            // scan.
            server.Json("display_list_v1", """{"ok":true}""");
            var probeType = Private.Nested(typeof(MainForm), "ServerProbe");
            var probe = Activator.CreateInstance(probeType, true)!;
            // Sets public instance fields on the probe object. GetField without binding flags
            // finds only public members, so each named field must be public.
            void Set(string field, object value) => probeType.GetField(field)!.SetValue(probe, value);
            using var slots = new SemaphoreSlim(1);
            Set("owner", form); Set("client", client); Set("probes", slots); Set("portNumber", server.Port);
            // Verified endpoints are stored as host:port text. The second loopback host is marked
            // verified on the same port, so only that exact host is skipped.
            Set("serverPort", server.Port.ToString()); Set("verifiedEndpoints", new HashSet<string> { "127.0.0.2:" + server.Port });
            // The verified host reports as not unverified and is skipped. The other host has no
            // entry and would be probed.
            Assert.False((bool)Private.Call(probeType, probe, "IsUnverified", "127.0.0.2")!);
            Assert.True((bool)Private.Call(probeType, probe, "IsUnverified", "127.0.0.1")!);
            // ProbeAsync returns a generic Task whose result type is nested, so the test awaits it
            // as a plain Task and reads Result by reflection.
            var task = (Task)Private.Call(probeType, probe, "ProbeAsync", "127.0.0.1")!;
            await task;
            Assert.NotNull(task.GetType().GetProperty("Result")!.GetValue(task));
            // The one-slot semaphore is back to a count of one after the probe, so the slot is
            // released once the probe finishes.
            Assert.Equal(1, slots.CurrentCount);
        });
    }
}

[Collection("MainForm")]
public class MainFormConnectTests
{
    [Fact]
    public void ConnectRegistersTheDeviceStartsTheHeartbeatAndLoadsTheDisplays()
    {
        using var server = new LoopbackServer();
        // The two displays are served with Vault A at order 0 and Beam A at order 3, so the
        // expected list order also follows the order rule.
        server.Json("displayoperations_list_v1", MainScenario.Displays(MainScenario.Display("vault-a", "Vault A"), MainScenario.Display("beam-a", "Beam A", "beam", 3)));
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            // The window shows connected, and the server label ends with the address in
            // parentheses.
            Assert.Equal("● Connected", form.Get<Label>("lblConnectionStatus").Text);
            Assert.StartsWith("Connected Server: ", form.Get<Label>("lblConnectedServer").Text);
            Assert.EndsWith("(127.0.0.1)", form.Get<Label>("lblConnectedServer").Text);
            Assert.Equal("Status: Connected. Configured displays are synchronized with the server.", form.Status());
            var register = Assert.Single(server.Seen("deviceregister_v1"));
            // Registration sends the display role token, bounded by '&' on both sides, together
            // with this form's device id.
            Assert.Contains("&role=display&", register);
            Assert.Contains("device=" + form.Get<string>("deviceId"), register);
            // Connecting sends one heartbeat at once and then leaves the repeating heartbeat timer
            // running.
            Assert.Single(server.Seen("deviceheartbeat_v1"));
            Assert.True(form.Get<System.Windows.Forms.Timer>("deviceHeartbeatTimer").Enabled);
            Assert.Equal(["Vault A", "Beam A"], MainScenario.ListedNames(form));
        });
    }

    [Fact]
    public void InvalidInputIsRefusedBeforeAnyRequestAndServerFailuresDisconnect()
    {
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, async form =>
        {
            var address = form.Get<TextBox>("txtServerAddress");
            var port = form.Get<TextBox>("txtPort");
            // Each row pairs bad input with its status message. Whitespace counts as no address,
            // an empty port is missing, and both 70000 (above the 65535 limit) and 0 are rejected
            // as out of range.
            foreach (var (a, p, message) in new[] { (" ", "10088", "Please enter a server address."), ("127.0.0.1", "", "Please enter a server port."), ("127.0.0.1", "70000", "Please enter a valid server port."), ("127.0.0.1", "0", "Please enter a valid server port.") })
            {
                address.Text = a; port.Text = p;
                Assert.False(await form.ConnectAsync());
                Assert.Equal("Status: " + message, form.Status());
            }
            // None of the rejected attempts sent a request, so validation runs before any network
            // call.
            Assert.Empty(server.Requests);

            address.Text = "127.0.0.1"; port.Text = server.Port.ToString();
            // A reply of ok:false means the server answered but lacks the expected components. It
            // fails with its own message, separate from a transport error.
            server.Json("display_list_v1", """{"ok":false}""");
            Assert.False(await form.ConnectAsync());
            Assert.Equal("Status: The server responded, but PelneNo server components are unavailable.", form.Status());
            // With status 500 the message carries the numeric code and the reason phrase, even
            // though the body says ok:true.
            server.Json("display_list_v1", """{"ok":true}""", 500);
            Assert.False(await form.ConnectAsync());
            Assert.Equal("Status: NexusDB returned: 500 Internal Server Error", form.Status());
            Assert.Equal("● Disconnected", form.Get<Label>("lblConnectionStatus").Text);
            Assert.Empty(server.Seen("deviceregister_v1"));
            // After a failed connect the form reads disconnected, has not registered, and lets the
            // user edit the address and try again.
            Assert.True(form.Get<Button>("btnConnect").Enabled && address.Enabled);
        });
    }

    [Fact]
    public void AServerWithoutIdentityWarnsSetupRequiredButStaysConnectedAndIsSaved()
    {
        using var settings = new SettingsScope();
        // The saved address is cleared first, so finding it afterwards proves this connect wrote
        // it. With firstRunTest off, settings are saved.
        Settings.Default.LastServerAddress = "";
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, async form =>
        {
            var seen = new List<string>();
            // The setup warning is a modal box. The Dismiss scope records its text and closes it
            // so ConnectAsync can finish.
            using (MainFormHarness.Dismiss(seen))
                Assert.True(await form.ConnectAsync());
            // The loopback server has no identity, so the form warns that setup is required. The
            // connection still counts as successful.
            Assert.StartsWith("Beacon Server Setup Required: 127.0.0.1 (127.0.0.1:" + server.Port + ") has not been initialized", Assert.Single(seen));
            Assert.Equal("● Connected", form.Get<Label>("lblConnectionStatus").Text);
            Assert.Equal("127.0.0.1", Settings.Default.LastServerAddress);
            Assert.Equal(server.Port.ToString(), Settings.Default.LastServerPort);
            // Address and port are saved, while the identity is saved as empty, matching the
            // server's lack of one.
            Assert.Equal("", Settings.Default.LastServerIdentity);
        }, firstRunTest: false);
    }
}

[Collection("MainForm")]
public class MainFormReconnectTests
{
    [Fact]
    public void TwoHeartbeatFailuresInARowStartReconnecting()
    {
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            form.Set("reconnectEnabled", true);
            var reconnect = form.Get<System.Windows.Forms.Timer>("reconnectTimer");
            // Heartbeat results go fail, succeed, fail. The success in the middle resets the
            // failure count, so one failure at a time never starts reconnecting.
            foreach (var status in new[] { 500, 200, 500 })
            {
                server.Json("deviceheartbeat_v1", """{"ok":true}""", status);
                await form.CallAsync("SendDeviceHeartbeatAsync");
            }
            // After that sequence the tray still says connected and the reconnect timer is off.
            Assert.Equal("Connection: Connected", MainScenario.TrayText(form));
            Assert.False(reconnect.Enabled);
            // Status 500 is still configured, so this call is the second failure in a row and
            // switches to reconnecting.
            await form.CallAsync("SendDeviceHeartbeatAsync");
            Assert.Equal("● Reconnecting", form.Get<Label>("lblConnectionStatus").Text);
            Assert.Equal("Connection: Reconnecting", MainScenario.TrayText(form));
            Assert.True(reconnect.Enabled);
            // The first reconnect waits 5000 ms, heartbeats stop, and the status names the
            // unavailable server.
            Assert.Equal(5000, reconnect.Interval);
            Assert.False(form.Get<System.Windows.Forms.Timer>("deviceHeartbeatTimer").Enabled);
            Assert.StartsWith("Status: Selected server unavailable.", form.Status());
            // The timer is stopped by hand so no reconnect attempt fires after the test ends.
            reconnect.Stop();
        });
    }

    [Fact]
    public void BackoffGrowsByFiveSecondsUpToThirtyAndAConnectResetsIt()
    {
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, async form =>
        {
            var reconnect = form.Get<System.Windows.Forms.Timer>("reconnectTimer");
            var intervals = new List<int>();
            // Seven schedule calls with no connect between them. Each adds 5000 ms up to a 30000
            // ms cap: 5000, 10000 … 30000, and the seventh stays at 30000.
            for (int attempt = 0; attempt < 7; attempt++)
            {
                await form.CallAsync("ScheduleReconnect");
                intervals.Add(reconnect.Interval);
            }
            Assert.Equal([5000, 10000, 15000, 20000, 25000, 30000, 30000], intervals);
            // A successful connect stops the pending reconnect and resets the backoff, so the next
            // schedule starts again at 5000 ms.
            Assert.True(await form.ConnectAsync());
            Assert.False(reconnect.Enabled);
            await form.CallAsync("ScheduleReconnect");
            Assert.Equal(5000, reconnect.Interval);
            reconnect.Stop();
        });
    }

    [Fact]
    public void AutomaticReconnectWithoutASavedIdentityStopsInsteadOfSearching()
    {
        using var settings = new SettingsScope();
        using var server = new LoopbackServer();
        // An address and port are saved, but no server identity is set here.
        Settings.Default.LastServerAddress = "127.0.0.1";
        Settings.Default.LastServerPort = server.Port.ToString();
        MainFormHarness.Run(server, async form =>
        {
            form.Set("reconnectEnabled", true);
            // Passing true marks the connect as automatic. With no saved identity, it gives up
            // without probing or searching, so the server sees no request.
            Assert.False((bool)(await form.CallAsync("ConnectToServerAsync", true))!);
            // Reconnect is switched off and its timer stopped, so the form does not retry. The
            // status tells the user to connect once by hand.
            Assert.False(form.Get<bool>("reconnectEnabled"));
            Assert.False(form.Get<System.Windows.Forms.Timer>("reconnectTimer").Enabled);
            Assert.Equal("Status: Select your server and click Connect once to save its permanent identity for automatic reconnection.", form.Status());
            Assert.Empty(server.Requests);
        });
    }
}

[Collection("MainForm")]
public class MainFormRoleTests
{
    [Fact]
    public void ChangingTheRoleSavesItAndRegistersAgain()
    {
        using var settings = new SettingsScope();
        Settings.Default.OperatingRole = "display";
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, async form =>
        {
            // Dismiss with an empty list only closes the setup-required box that connecting to
            // this server shows.
            using (MainFormHarness.Dismiss([]))
                Assert.True(await form.ConnectAsync());
            // In the display role the control-panel button is disabled.
            Assert.False(form.Get<Button>("openControlPanelButton").Enabled);
            // The combo index is taken from the enum value, so this relies on the combo items
            // following enum order.
            form.Get<ComboBox>("cmbOperatingRole").SelectedIndex = (int)CompanionRole.ServerControlPc;
            // The role change registers again on its own, without a connect call, so the test
            // polls until a second registration arrives.
            await MainFormHarness.WaitUntil(() => server.Seen("deviceregister_v1").Length == 2);
            Assert.Contains("&role=server&", server.Seen("deviceregister_v1")[1]);
            Assert.Equal("server", Settings.Default.OperatingRole);
            Assert.Equal(CompanionRoleOptions.GetDescription(CompanionRole.ServerControlPc), form.Get<Label>("lblRoleDescription").Text);
            Assert.True(form.Get<Button>("openControlPanelButton").Enabled);
            // The server role enables the control panel, shows the new description, saves the
            // token "server" and disables the companion-displays tab.
            Assert.False(form.Get<TabPage>("companionDisplaysTab").Enabled);
        }, firstRunTest: false);
    }

    [Fact]
    public void RoleTokensRoundTripAndUnknownTextIsTheDisplayRole()
    {
        // Every role survives ToToken followed by Parse, and the tokens come out in enum order as
        // display, server, both.
        foreach (CompanionRole role in Enum.GetValues(typeof(CompanionRole)))
            Assert.Equal(role, CompanionRoleOptions.Parse(CompanionRoleOptions.ToToken(role)));
        Assert.Equal(["display", "server", "both"], Enum.GetValues(typeof(CompanionRole)).Cast<CompanionRole>().Select(CompanionRoleOptions.ToToken));
        // Parse matches tokens exactly: "Server" with a capital letter and the empty string both
        // fall back to the display role.
        Assert.Equal(CompanionRole.DisplayPc, CompanionRoleOptions.Parse("Server"));
        Assert.Equal(CompanionRole.DisplayPc, CompanionRoleOptions.Parse(""));
        // Only the pure server-control role forbids display actions. Both still allows them.
        Assert.True(CompanionRoleOptions.AllowsDisplayActions(CompanionRole.DisplayPc));
        Assert.False(CompanionRoleOptions.AllowsDisplayActions(CompanionRole.ServerControlPc));
        Assert.True(CompanionRoleOptions.AllowsDisplayActions(CompanionRole.Both));
    }
}

[Collection("MainForm")]
public class MainFormDisplayListTests
{
    [Fact]
    public void TheListShowsVisibleDisplaysInOrderWithTabCountsAndFollowsTheHeartbeat()
    {
        using var server = new LoopbackServer();
        // Seven displays: the hidden Floor and the deleted Bars Old must be dropped, and the
        // beacon-only Floor must go to the beacon tab instead of the main list.
        server.Json("displayoperations_list_v1", MainScenario.Displays(
            MainScenario.Display("beam", "Beam", "beam", 3), MainScenario.Display("v10", "Vault 10", order: 1), MainScenario.Display("v2", "Vault 2", order: 1),
            MainScenario.Display("fx", "Floor", "floor", 4, hidden: true), MainScenario.Display("ub-old", "Bars Old", "bars", 2, deleted: true),
            MainScenario.Display("ub", "Bars", "bars", 2), MainScenario.Display("bcn", "Beacon Floor", "floor", 4, beacon: true)));
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            // Sorted by order first (1, 2, 3), then by natural name within order 1, so "Vault 2"
            // comes before "Vault 10".
            Assert.Equal(["Vault 2", "Vault 10", "Bars", "Beam"], MainScenario.ListedNames(form));
            Assert.Equal("Companion Displays (4)", form.Get<TabPage>("companionDisplaysTab").Text);
            // The tab captions count their own lists: four companion displays and one beacon
            // display. The beacon tab is present because it has an entry.
            Assert.Equal("Beacon Displays (1)", form.Get<TabPage>("beaconDisplaysTab").Text);
            Assert.Contains(form.Get<TabPage>("beaconDisplaysTab"), form.Get<TabControl>("configuredDisplayTabs").TabPages.Cast<TabPage>());

            // The next response keeps only Beam, and calling the heartbeat tick handler directly
            // must make the list follow it.
            server.Json("displayoperations_list_v1", MainScenario.Displays(MainScenario.Display("beam", "Beam", "beam", 3)));
            Private.Call(typeof(MainForm), form, "DeviceHeartbeatTimer_Tick", null, EventArgs.Empty);
            await MainFormHarness.WaitUntil(() => MainScenario.ListedNames(form).Length == 1);
            Assert.Equal("Companion Displays (1)", form.Get<TabPage>("companionDisplaysTab").Text);
            // Once no beacon display is left, the beacon tab is taken out of the tab control
            // instead of showing a count of zero.
            Assert.DoesNotContain(form.Get<TabPage>("beaconDisplaysTab"), form.Get<TabControl>("configuredDisplayTabs").TabPages.Cast<TabPage>());
        });
    }

    [Fact]
    public void AFailedRefreshNamesItsStageKeepsTheListAndReportsRecovery()
    {
        using var server = new LoopbackServer();
        server.Json("displayoperations_list_v1", MainScenario.Displays(MainScenario.Display("v1", "Vault 1")));
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            // The display list now comes back empty, but the later meet-selection stage fails, so
            // the whole refresh must fail.
            server.Json("displayoperations_list_v1", MainScenario.Displays());
            // Answering ok:false from the meet-selection script makes that stage fail after the
            // display list itself has loaded.
            server.Json("displaymeetselection_get_v1", """{"ok":false}""");
            await form.CallAsync("RefreshDisplayAssignmentsAsync", false);
            Assert.Equal("Status: Display refresh failed during shared meet selection (displaymeetselection_get_v1.nxscript): The server did not return the universal meet selection.", form.Status());
            // The status names the failed stage and its script, and the old list stays on screen,
            // so a partial refresh never replaces it.
            Assert.Equal(["Vault 1"], MainScenario.ListedNames(form));
            server.Json("displaymeetselection_get_v1", """{"ok":true}""");
            // Once the stage succeeds, the refresh notes that the earlier problem has cleared and
            // applies the empty list.
            await form.CallAsync("RefreshDisplayAssignmentsAsync", false);
            Assert.Equal("Status: Display list refreshed. The earlier problem has cleared.", form.Status());
            Assert.Empty(MainScenario.ListedNames(form));
        });
    }

    [Fact]
    public void DisplaysSortByOrderThenNaturalNameThenId()
    {
        // The comparer is a singleton exposed through a static Instance property on a nested type,
        // so it is read by reflection.
        var comparer = (IComparer<DisplayAssignment>)Private.Nested(typeof(MainForm), "DisplayAssignmentComparer").GetProperty("Instance")!.GetValue(null)!;
        int Compare(string left, string right, int leftOrder = 0, int rightOrder = 0, string leftId = "a", string rightId = "b") =>
            Math.Sign(comparer.Compare(new DisplayAssignment { DisplayName = left, OlympicOrder = leftOrder, DisplayId = leftId }, new DisplayAssignment { DisplayName = right, OlympicOrder = rightOrder, DisplayId = rightId }));
        // Runs of digits compare by number: 2 < 10 and 99 < 120, where plain text order would put
        // both pairs the other way.
        Assert.Equal(-1, Compare("Vault 2", "Vault 10"));
        Assert.Equal(-1, Compare("Vault 99", "Vault 120"));
        // Olympic order wins over name, so Z with order 1 sorts before A with order 2.
        Assert.Equal(-1, Compare("Z", "A", 1, 2));
        // A name that is a prefix of another sorts first, and letters compare without case, so
        // "floor b" comes after "FLOOR A".
        Assert.Equal(-1, Compare("Floor", "Floor B"));
        Assert.Equal(1, Compare("floor b", "FLOOR A"));
        // "007" and "7" have the same value, so the id breaks the tie: a before b gives -1, and z
        // after Y gives 1.
        Assert.Equal(-1, Compare("Vault 007", "Vault 7"));
        Assert.Equal(1, Compare("Vault 007", "Vault 7", leftId: "z", rightId: "Y"));
        // Names and ids both compare without case, so Beam/x and BEAM/X are equal.
        Assert.Equal(0, Compare("Beam", "BEAM", leftId: "x", rightId: "X"));
        // A null display sorts before any real one.
        Assert.Equal(-1, comparer.Compare(null, new DisplayAssignment()));
    }
}

[Collection("MainForm")]
public class MainFormAddDisplayTests
{
    /// <summary>
    /// Calls the form's create method with an empty or given board type and null as the last
    /// argument. The result is the new display id, or "" when nothing was created.
    /// </summary>
    static Task<object?> Create(MainForm form, string eventType, string name, string boardType = "") =>
        form.CallAsync("CreateDisplayDefinitionAsync", eventType, name, boardType, null);

    [Fact]
    public void AddsAWomensDisplayNamedWithoutItsEvent()
    {
        using var server = new LoopbackServer();
        // The canned save reply holds the name in the form's encoded form, the same way the server
        // would send it back.
        server.Json("displaydefinition_save_v1", $$"""{"ok":true,"displayId":"vault-session-a","displayName":"{{MainScenario.Shared("Session A")}}"}""");
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            Assert.Equal("vault-session-a", await Create(form, "vault", "Vault - Session A"));
            var request = Assert.Single(server.Seen("displaydefinition_save_v1"));
            // "Vault - Session A" for event vault is sent as "Session A" with the event prefix
            // removed, along with nameKey session-a and a ready "-2" fallback id.
            Assert.Contains("?mode=create&display=vault-session-a&event=vault&name=" + MainScenario.Shared("Session A") + "&nameKey=session-a&candidate2Id=vault-session-a-2&", request);
            // With an empty board type, no boardType parameter is sent at all.
            Assert.DoesNotContain("boardType=", request);
            Assert.Equal("Status: Created Vault — Session A", form.Status());
        });
    }

    [Fact]
    public void DuplicateNamesAreRenamedOnlyAfterTheUserAgrees()
    {
        using var server = new LoopbackServer();
        // The script answers by query: without confirmRename it asks for confirmation and offers
        // the "-2" id, and with it the reply echoes back the confirmed id.
        server.Scripts["displaydefinition_save_v1"] = (request, _) => request.QueryString["confirmRename"] == "1"
            ? (200, "application/json", $$"""{"ok":true,"displayId":"{{request.QueryString["confirmedDisplay"]}}","displayName":"{{MainScenario.Shared("Session A (2)")}}"}""")
            : (200, "application/json", $$"""{"ok":true,"confirmationRequired":true,"displayId":"vault-session-a-2","displayName":"{{MainScenario.Shared("Session A (2)")}}"}""");
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            var seen = new List<string>();
            // Yes accepts the offered rename. The box shows the server's message and offers the
            // renamed display.
            using (MainFormHarness.Dismiss(seen, DialogResult.Yes))
                Assert.Equal("vault-session-a-2", await Create(form, "vault", "Session A"));
            Assert.Equal(["Duplicate Display Name: That name is already in use.\r\n\r\nCreate Vault: Session A (2) instead?"], seen);
            // The second request confirms the rename and names the exact id the server offered.
            Assert.Contains("&confirmRename=1&confirmedDisplay=vault-session-a-2&", server.Seen("displaydefinition_save_v1")[1]);

            // A name already listed for the same event is asked about before any request; No creates nothing.
            form.Get<List<DisplayAssignment>>("availableDisplays").Add(new DisplayAssignment { DisplayId = "vault-session-a", DisplayName = "session a", EventType = "Vault" });
            seen.Clear();
            // The local list already holds "session a" for event "Vault", which matches in spite
            // of case, so the box comes up before any request. Answering No returns "".
            using (MainFormHarness.Dismiss(seen, DialogResult.No))
                Assert.Equal("", await Create(form, "vault", "Session A"));
            Assert.Equal(["Duplicate Display Name: A Vault display named Session A already exists.\r\n\r\nCreate Vault: Session A (2) instead?"], seen);
            // The request count stays at two, so declining the local duplicate sent nothing.
            Assert.Equal(2, server.Seen("displaydefinition_save_v1").Length);
        });
    }

    [Fact]
    public void SplitOutsideBetaAndServerRefusalsCreateNothing()
    {
        using var server = new LoopbackServer();
        server.Json("displaydefinition_save_v1", """{"ok":false,"error":"The display limit was reached."}""");
        MainFormHarness.Run(server, async form =>
        {
            Assert.True(await form.ConnectAsync());
            // A split board type is refused outside Beta before any request, which is why the save
            // script never sees one.
            Assert.Equal("", await Create(form, "vault", "Session A", "womens-split-vtbb"));
            Assert.Equal("Status: Unable to create display: The 1x2 Split boards require Beta (Testing).", form.Status());
            Assert.Empty(server.Seen("displaydefinition_save_v1"));
            // A normal create reaches the server, and the server's error text goes into the status
            // line unchanged.
            Assert.Equal("", await Create(form, "beam", "Session A"));
            Assert.Equal("Status: Unable to create display: The display limit was reached.", form.Status());
        });
    }
}

[Collection("MainForm")]
public class MainFormMenuTests
{
    /// <summary>
    /// Finds a top-level menu by ordinal text prefix. Menu captions keep their mnemonic ampersand,
    /// so the Help menu is matched as "&amp;Help".
    /// </summary>
    static ToolStripMenuItem MenuItem(MainForm form, string prefix) =>
        form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(item => item.Text.StartsWith(prefix, StringComparison.Ordinal));

    [Fact]
    public void ChoosingBetaSavesTheFolderForTheNextStart()
    {
        using var settings = new SettingsScope();
        // The environment starts as Live, so choosing Beta is a real change.
        Settings.Default.SiteFolder = "Live";
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, form =>
        {
            var environment = MenuItem(form, "Environment:");
            Assert.Equal("Environment: Live", environment.Text);
            var seen = new List<string>();
            using (MainFormHarness.Dismiss(seen))
                environment.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == "Beta (Testing)").PerformClick();
            Assert.Equal("Testing", Settings.Default.SiteFolder);
            // The caption keeps the folder that is running and adds a restart note. The checkmarks
            // move to Beta, and the notice explains when it applies.
            Assert.Equal("Environment: Live (restart pending)", environment.Text);
            Assert.Equal([false, true], environment.DropDownItems.OfType<ToolStripMenuItem>().Select(item => item.Checked));
            Assert.Contains("Next time Companion opens, it will use Beta (Testing).", Assert.Single(seen));
            // The running form keeps using the Live script folder. Only a form built afterwards
            // reads the saved Testing folder.
            Assert.Equal("Live", form.Get<string>("ServerScriptFolder"));
            using var next = new MainForm(true);
            Assert.Equal("Testing", next.Get<string>("ServerScriptFolder"));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void MeetSummaryShowsTheCatalogStartDateOnAPcBehindUtc()
    {
        using var server = new LoopbackServer();
        server.Json("meetlist_v1", """{"ok":true,"meets":[{"meetId":"12","meetName":"Spring","startDateUtc":"2025-03-14T00:00:00Z"}]}""");
        // The TZ value is saved first so the finally block can put it back. Clearing
        // TimeZoneInfo's cache makes the local zone be read again.
        string? zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        TimeZoneInfo.ClearCachedData();
        try
        {
            MainFormHarness.Run(server, async form =>
            {
                Assert.True(await form.ConnectAsync());
                // Gives the form a non-empty server identity, since this loopback server leaves it
                // with none.
                form.Set("selectedServerIdentity", Guid.NewGuid());
                var shown = new List<DateTime>();
                // The dialog callback picks the first meet and records the date picker's value.
                // Cancel then closes the dialog without saving.
                using (MainFormHarness.Dismiss([], DialogResult.Cancel, dialog =>
                {
                    dialog.Controls.OfType<ComboBox>().First().SelectedIndex = 0;
                    shown.Add(dialog.Controls.OfType<DateTimePicker>().Single().Value);
                }))
                    await form.CallAsync("OpenMeetSummaryAsync");
                // The start date is midnight UTC, and the picker must show that calendar date, not
                // the previous day that a local conversion behind UTC would give.
                Assert.Equal(new DateTime(2025, 3, 14), shown[0].Date);
            });
        }
        finally
        {
            // Puts back the saved TZ value and clears the cache again so later tests see the
            // original local zone.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void AboutNamesTheVersion()
    {
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, form =>
        {
            var seen = new List<string>();
            using (MainFormHarness.Dismiss(seen))
                MenuItem(form, "&Help").DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == "About Companion").PerformClick();
            // The About text uses the product version cut before the first '-', so any pre-release
            // suffix is dropped.
            Assert.Equal("About Companion: PelneNo Companion " + Application.ProductVersion.Split('-')[0] + "\r\n10.0 Scoring\r\npelneno.com", Assert.Single(seen));
            return Task.CompletedTask;
        });
    }
}

[Collection("MainForm")]
public class MainFormTrayTests
{
    [Fact]
    public void ClosingHidesToTheTrayAndDontShowAgainSilencesTheNotice()
    {
        using var settings = new SettingsScope();
        Settings.Default.HideToTrayNoticeDismissed = false;
        using var server = new LoopbackServer();
        MainFormHarness.Run(server, async form =>
        {
            var tray = form.Get<NotifyIcon>("trayIcon");
            var seen = new List<string>();
            // The callback ticks the only checkbox in the notice before it closes, which stands
            // for the user choosing not to see the notice again.
            using (MainFormHarness.Dismiss(seen, act: dialog => MainFormHarness.Flatten(dialog).OfType<CheckBox>().Single().Checked = true))
            {
                form.Show();
                form.Close();
                await MainFormHarness.WaitUntil(() => !form.Visible);
            }
            // Closing only hides the form: it stays undisposed, leaves the taskbar, and keeps the
            // tray icon visible.
            Assert.False(form.IsDisposed);
            Assert.False(form.ShowInTaskbar);
            Assert.True(tray.Visible);
            Assert.StartsWith("PelneNo Companion Is Still Running: ", Assert.Single(seen));
            Assert.True(Settings.Default.HideToTrayNoticeDismissed);

            // With the notice dismissed, a second close hides silently. There is nothing to wait
            // for, so a short delay gives a stray dialog time to show up.
            using (MainFormHarness.Dismiss(seen))
            {
                form.Show();
                form.Close();
                await Task.Delay(200);
            }
            Assert.Single(seen);
            Assert.False(form.IsDisposed || form.Visible);

            // Exit from the tray really ends the session: it cancels the connection lifetime token
            // and hides the tray icon.
            tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Exit PelneNo Companion").PerformClick();
            Assert.True(form.Get<CancellationTokenSource>("connectionLifetime").IsCancellationRequested);
            Assert.False(tray.Visible);
        });
    }

    [Fact]
    public void TrayMenuFollowsConnectionSelectionAndRole()
    {
        using var server = new LoopbackServer();
        server.Json("displayoperations_list_v1", MainScenario.Displays(MainScenario.Display("v1", "Vault 1")));
        MainFormHarness.Run(server, async form =>
        {
            var items = form.Get<NotifyIcon>("trayIcon").ContextMenuStrip.Items.OfType<ToolStripMenuItem>();
            // The tray menu has a fixed order and starts out showing disconnected.
            Assert.Equal(["Open PelneNo Companion", "Open Selected Display", "Open Display Monitor", "Connection: Disconnected", "Exit PelneNo Companion"], items.Select(item => item.Text));
            var openSelected = form.Get<ToolStripMenuItem>("trayOpenAssignedDisplayItem");
            var openMonitor = form.Get<ToolStripMenuItem>("trayOpenMonitorItem");
            Assert.False(openSelected.Enabled);
            Assert.True(await form.ConnectAsync());
            Assert.Equal("Connection: Connected", MainScenario.TrayText(form));
            Assert.True(openSelected.Enabled);
            // Connected in the display role: opening the selected display is enabled and the
            // monitor is not.
            Assert.False(openMonitor.Enabled);
            // Switching to the server role flips both items, so the tray follows the role as well
            // as the connection.
            form.Get<ComboBox>("cmbOperatingRole").SelectedIndex = (int)CompanionRole.ServerControlPc;
            await MainFormHarness.WaitUntil(() => openMonitor.Enabled);
            Assert.False(openSelected.Enabled);
        });
    }
}
