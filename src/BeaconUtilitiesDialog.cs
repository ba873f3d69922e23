using System.Text.Json;

namespace TorneVex;

/// <summary>
/// Finds Beacons and runs one action at a time on the selected one. Every failure ends in the
/// status line instead of escaping the dialog.
/// </summary>
internal sealed class BeaconUtilitiesDialog : Form
{
    readonly UtilityServer? server;
    readonly Func<int, string, CancellationToken, Task<IReadOnlyList<UtilityServer>>> discoverServers;
    readonly string? preferredBeaconId;
    readonly ListView beacons = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    readonly TextBox address = new() { Width = 150 };
    readonly Label status = new() { Dock = DockStyle.Fill, AutoEllipsis = true };
    readonly List<(Button Button, Func<bool> Ready)> actions = [];
    readonly CancellationTokenSource lifetime = new();
    bool busy;

    internal BeaconUtilitiesDialog(bool findOnShow, UtilityServer? server,
        Func<int, string, CancellationToken, Task<IReadOnlyList<UtilityServer>>> discoverServers, string? preferredBeaconId)
    {
        this.server = server; this.discoverServers = discoverServers; this.preferredBeaconId = preferredBeaconId;
        Text = "Beacon Utilities"; ClientSize = new Size(900, 520); MinimumSize = new Size(760, 420); StartPosition = FormStartPosition.CenterParent;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        var find = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var tools = new FlowLayoutPanel { Dock = DockStyle.Fill };
        beacons.Columns.Add("Name", 210); beacons.Columns.Add("Beacon ID", 210); beacons.Columns.Add("Address", 120); beacons.Columns.Add("Assigned server", 290);
        layout.Controls.Add(find); layout.Controls.Add(beacons); layout.Controls.Add(tools); layout.Controls.Add(status); Controls.Add(layout);
        Func<bool> always = () => true, selected = () => Selected is not null;
        Add(find, "Find Beacons", always, FindAsync);
        find.Controls.Add(new Label { Text = "Beacon address", AutoSize = true, Margin = new Padding(16, 8, 3, 0) }); find.Controls.Add(address);
        Add(find, "Find Address", always, async _ => ShowBeacons(await BeaconUtilitiesClient.DiscoverAddressAsync(address.Text, lifetime.Token), false));
        Add(tools, "Identify", selected, b => BeaconUtilitiesClient.IdentifyAsync(b!, lifetime.Token));
        Add(tools, "Pair", selected, b => PairAsync(b!));
        Add(tools, "Change Event", selected, b => ChangeEventAsync(b!));
        Add(tools, "Assign Server", selected, b => AssignServerAsync(b!));
        Add(tools, "Change Wi-Fi", selected, b => ChangeWifiAsync(b!));
        Add(tools, "Wi-Fi Setup via Bluetooth", always, BluetoothSetupAsync);
        Add(tools, "Diagnostics", selected, b => Task.FromResult(Open(new BeaconDiagnosticsDialog(b!))));
        Add(tools, "Factory Reset", selected, b => Task.FromResult(Open(new BeaconFactoryResetDialog(b!))));
        Add(tools, "Reboot", selected, b => PowerAsync(b!, "rebootBeacon"));
        Add(tools, "Shut Down", selected, b => PowerAsync(b!, "shutdownBeacon"));
        // Assignment over SSH needs the server Companion is connected to.
        Add(tools, "Assign to This Server (SSH)", () => server is not null, _ => Task.FromResult(Open(new BeaconServerDialog(server!.Address, server.Port, server.Folder))));
        beacons.SelectedIndexChanged += (_, _) => UpdateButtons();
        if (findOnShow) Shown += async (_, _) => await RunAsync("Find Beacons", FindAsync);
        FormClosed += (_, _) => lifetime.Cancel();
        UpdateButtons();
    }

    UtilityBeacon? Selected => beacons.SelectedItems.Count == 1 ? beacons.SelectedItems[0].Tag as UtilityBeacon : null;

    void Add(Control panel, string text, Func<bool> ready, Func<UtilityBeacon?, Task<string>> run)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += async (_, _) => await RunAsync(text, run);
        panel.Controls.Add(button); actions.Add((button, ready));
    }

    void UpdateButtons() { foreach (var (button, ready) in actions) button.Enabled = !busy && ready(); }

    /// <summary>
    /// The Beacon is taken at the start, so a selection change during the action does not move it.
    /// A cancellation while the dialog is open is a request that ran out of time.
    /// </summary>
    async Task RunAsync(string name, Func<UtilityBeacon?, Task<string>> run)
    {
        var beacon = Selected;
        busy = true; UpdateButtons(); status.Text = name + "…";
        try { var result = await run(beacon); if (!IsDisposed) status.Text = result; }
        catch (Exception ex) { if (!IsDisposed) status.Text = name + " failed: " + (ex is OperationCanceledException ? "no answer in time." : ex.Message); }
        finally { busy = false; if (!IsDisposed) UpdateButtons(); }
    }

    async Task<string> FindAsync(UtilityBeacon? _) => ShowBeacons(await BeaconUtilitiesClient.DiscoverAsync(lifetime.Token), true);

    /// <summary>
    /// A sweep replaces the list; a typed address adds or replaces its Beacon. A sweep selects the
    /// preferred Beacon and an address lookup the one it found; otherwise the earlier selection stays.
    /// </summary>
    string ShowBeacons(IReadOnlyList<UtilityBeacon> found, bool sweep)
    {
        var previous = Selected?.Id;
        var rows = (sweep ? found : beacons.Items.Cast<ListViewItem>().Select(i => (UtilityBeacon)i.Tag!).Where(b => found.All(f => f.Id != b.Id)).Concat(found)).OrderBy(b => b.Name).ToList();
        var pick = (sweep ? rows.FirstOrDefault(b => b.Id == preferredBeaconId) : found.FirstOrDefault())
            ?? rows.FirstOrDefault(b => b.Id == previous) ?? rows.FirstOrDefault();
        beacons.BeginUpdate(); beacons.Items.Clear();
        foreach (var b in rows) beacons.Items.Add(new ListViewItem([b.Name, b.Id, b.Address, b.AssignedServer]) { Tag = b }).Selected = b == pick;
        beacons.EndUpdate();
        return found.Count == 0 ? "No Beacon answered. Check that it is on this network, or enter its address."
            : $"Found {found.Count} Beacon{(found.Count == 1 ? "" : "s")}.";
    }

    async Task<string> PairAsync(UtilityBeacon beacon)
    {
        using var client = new BeaconManagementClient(beacon);
        // Preparing makes the Beacon show the pairing code on its monitor.
        await client.PreparePairingAsync(lifetime.Token);
        var code = new TextBox { Font = new Font("Consolas", 14) };
        if (Ask("Pair Beacon", $"Enter the code shown on {beacon.Name}’s monitor:", code, () => code.Text) is not { } text) return "Pairing cancelled.";
        await client.PairAsync(text, lifetime.Token);
        return $"This PC is paired with {beacon.Name}.";
    }

    /// <summary>
    /// The Beacon's board from status; a Beacon reporting only its event type maps to its legacy board.
    /// </summary>
    static BeaconEventChoice? CurrentEvent(JsonElement current)
    {
        var board = BeaconDiagnosticsReport.Text(current, "boardType");
        if (board.Length == 0) board = BeaconEventChoice.LegacyBoard(BeaconDiagnosticsReport.Text(current, "eventType"));
        return BeaconEventChoice.All.FirstOrDefault(c => c.BoardType == board);
    }

    async Task<string> ChangeEventAsync(UtilityBeacon beacon)
    {
        using var client = new BeaconManagementClient(beacon);
        var current = await client.SendAsync(new { action = "status" }, lifetime.Token);
        var events = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        events.Items.AddRange(BeaconEventChoice.All);
        events.SelectedItem = CurrentEvent(current) ?? BeaconEventChoice.All[0];
        if (Ask("Change Beacon Event", $"Event shown by {beacon.Name}:", events, () => events.SelectedItem as BeaconEventChoice) is not { } choice) return "Event unchanged.";
        BeaconEventChoice.EnsureSupported(choice.BoardType, current);
        await client.SendAsync(new { action = "setEvent", eventType = choice.EventType, boardType = choice.BoardType }, lifetime.Token);
        return $"{beacon.Name} now shows {choice.Label}.";
    }

    async Task<string> AssignServerAsync(UtilityBeacon beacon)
    {
        using var client = new BeaconManagementClient(beacon);
        var current = await client.SendAsync(new { action = "status" }, lifetime.Token);
        var name = BeaconDiagnosticsReport.Text(current, "serverName");
        var folder = BeaconDiagnosticsReport.Text(current, "serverFolder");
        using var picker = new BeaconServerPicker(name.Length > 0 ? name : beacon.AssignedServer, CurrentEvent(current)?.Label ?? "Not set",
            discoverServers, folder.Length > 0 ? folder : server?.Folder ?? "Live");
        if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedServer is not { } chosen) return "Server unchanged.";
        // The Beacon is given the server's permanent identity, so a server without one is refused.
        var setup = await ServerSetupCheck.CheckAsync(chosen, lifetime.Token);
        if (!setup.Ready) throw new InvalidOperationException(setup.Problem);
        await client.SendAsync(new { action = "setServer", serverAddress = chosen.Address, serverPort = chosen.Port,
            serverFolder = chosen.Folder, serverName = chosen.Name, serverId = setup.Identity.ToString("D") }, lifetime.Token);
        return $"{beacon.Name} now uses {chosen}.";
    }

    async Task<string> ChangeWifiAsync(UtilityBeacon beacon)
    {
        using var client = new BeaconManagementClient(beacon);
        var info = await client.SendAsync(new { action = "wifiNetworks" }, lifetime.Token);
        using var dialog = new BeaconNetworkDialog(info, token => client.SendAsync(new { action = "wifiNetworks" }, token));
        if (dialog.ShowDialog(this) != DialogResult.OK) return "Wi-Fi unchanged.";
        try { await client.SendAsync(new { action = "setWifi", ssid = dialog.Ssid, security = dialog.Security, password = dialog.Password, hidden = dialog.Hidden }, lifetime.Token); }
        finally { dialog.ClearPassword(); }
        return $"{beacon.Name} is moving to {dialog.Ssid}. Move this PC to that network, then use Find Beacons.";
    }

    async Task<string> BluetoothSetupAsync(UtilityBeacon? _)
    {
        await BeaconBluetooth.EnsureRadioAsync(lifetime.Token);
        status.Text = "Scanning for Beacons over Bluetooth…";
        // Reports arrive on the watcher's thread; the latest signal of each Beacon is kept.
        var seen = new Dictionary<string, BluetoothBeacon>();
        await BeaconBluetooth.ScanAsync(found => { lock (seen) seen[found.Id] = found; }, lifetime.Token);
        if (seen.Count == 0) return "No Beacon found over Bluetooth. Move closer to a Beacon in Network Setup and try again.";
        var nearby = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(BluetoothBeacon.Id) };
        nearby.Items.AddRange(seen.Values.OrderByDescending(b => b.Signal).ToArray<object>()); nearby.SelectedIndex = 0;
        if (Ask("Set Up Beacon Wi-Fi via Bluetooth", "Beacon (strongest signal first):", nearby, () => nearby.SelectedItem as BluetoothBeacon) is not { } target) return "Bluetooth setup cancelled.";
        using var transport = new BeaconBluetoothTransport();
        await transport.ConnectAsync(target, lifetime.Token);
        var info = await transport.SendAsync("/wifi/networks", new { }, lifetime.Token);
        using var dialog = new BeaconNetworkDialog(info, token => transport.SendAsync("/wifi/networks", new { }, token), bluetoothSetup: true);
        if (dialog.ShowDialog(this) != DialogResult.OK) return "Bluetooth setup cancelled.";
        JsonElement joined;
        try { joined = await transport.SendAsync("/wifi/connect", new { ssid = dialog.Ssid, security = dialog.Security, password = dialog.Password, hidden = dialog.Hidden }, lifetime.Token); }
        finally { dialog.ClearPassword(); }
        return $"{target.Id} joined {BeaconDiagnosticsReport.Text(joined, "ssid")} at {BeaconDiagnosticsReport.Text(joined, "address")}. Use Find Beacons, then Pair.";
    }

    async Task<string> PowerAsync(UtilityBeacon beacon, string action)
    {
        using var client = new BeaconManagementClient(beacon);
        return await BeaconPower.RequestAsync(this, client, beacon, action, lifetime.Token);
    }

    string Open(Form dialog)
    {
        using (dialog) dialog.ShowDialog(this);
        return "";
    }

    /// <summary>
    /// Small modal prompt around one input. read runs before the prompt is disposed; null means
    /// cancelled.
    /// </summary>
    T? Ask<T>(string title, string prompt, Control input, Func<T?> read) where T : class
    {
        using var form = new Form { Text = title, ClientSize = new Size(440, 130), FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 250, Top = 94 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 340, Top = 94 };
        input.SetBounds(16, 44, 404, input.Height);
        form.Controls.AddRange([new Label { Text = prompt, Left = 16, Top = 16, Width = 404, Height = 22 }, input, ok, cancel]);
        form.AcceptButton = ok; form.CancelButton = cancel;
        return form.ShowDialog(this) == DialogResult.OK ? read() : null;
    }
}
