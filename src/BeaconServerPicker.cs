/*
 * A modal dialog for picking a Beacon's destination server, either from a list filled by an
 * injected discovery delegate or by typing an IPv4 address and port. The constructor builds a
 * five-row layout and wires the events. Discovery runs when the form is shown, when the
 * environment changes and when Refresh is clicked, each time with the current port, a folder of
 * "Testing" or "Live", and a token that is cancelled on close. Picking a list item copies it into
 * the manual fields, so the result is always built from those fields. A valid choice sets
 * SelectedServer and closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorneVex;

internal sealed record UtilityBeacon(string Id, string Name, string Address, string DisplayId,
    bool Released = false, string EventType = "", string ServerName = "", string ServerId = "",
    string ServerAddress = "", string BoardType = "") {
    internal string AssignedServer => Released ? "Unassigned" : !string.IsNullOrWhiteSpace(ServerName) ? ServerName
        : !string.IsNullOrWhiteSpace(ServerAddress) && ServerAddress != "127.0.0.1" ? ServerAddress
        : (string.IsNullOrWhiteSpace(ServerId) && string.IsNullOrWhiteSpace(DisplayId) ? "Unassigned" : "Assigned — pair to view");
}
internal sealed record UtilityServer(string Address, int Port, string Folder, string Name) {
    public override string ToString() { return $"{Name} — {Address}:{Port}"; }
}

internal sealed class BeaconServerPicker : Form {
    private readonly Func<int, string, CancellationToken, Task<IReadOnlyList<UtilityServer>>> discover;
    private readonly ListBox servers = new(){ Dock = DockStyle.Fill };
    private readonly ComboBox environment = new(){ Width = 135, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox address = new(){ Width = 175 };
    private readonly NumericUpDown port = new(){ Minimum = 1, Maximum = 65535, Value = 10088, Width = 80 };
    private readonly Button refresh = new(){ Text = "Refresh Servers", AutoSize = true };
    private readonly Button choose = new(){ Text = "Use This Server", AutoSize = true };
    private readonly Label status = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Cancelled in FormClosed so a discovery still running stops instead of outliving the dialog.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    internal UtilityServer? SelectedServer { get; private set; }
    internal BeaconServerPicker(string current, string eventName, Func<int, string, CancellationToken, Task<IReadOnlyList<UtilityServer>>> discover, string currentFolder = "Live") {
        this.discover = discover;
        Text = "Choose Beacon Server"; ClientSize = new Size(760, 440); MinimumSize = new Size(720, 400); StartPosition = FormStartPosition.CenterParent;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), RowCount = 5, ColumnCount = 1 };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 62)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        panel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = $"Current server: {current}\r\nEvent retained: {eventName}\r\nChoose a destination for this Beacon. Companion’s connection stays unchanged." });
        panel.Controls.Add(servers);
        var manual = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
        manual.Controls.Add(new Label { Text = "Address", AutoSize = true, Margin = new Padding(0,5,8,0) }); manual.Controls.Add(address);
        manual.Controls.Add(new Label { Text = "Port", AutoSize = true, Margin = new Padding(12,5,8,0) }); manual.Controls.Add(port);
        environment.Items.AddRange(new object[] { "Live", "Beta (Testing)" }); environment.SelectedIndex = currentFolder == "Testing" ? 1 : 0;
        manual.Controls.Add(new Label { Text = "Environment", AutoSize = true, Margin = new Padding(8,5,0,0) }); manual.Controls.Add(environment);
        panel.Controls.Add(manual);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
        actions.Controls.Add(refresh); actions.Controls.Add(choose); var cancelButton = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        actions.Controls.Add(cancelButton); CancelButton = cancelButton; panel.Controls.Add(actions); panel.Controls.Add(status); Controls.Add(panel);
        servers.SelectedIndexChanged += (_, _) => { if (servers.SelectedItem is UtilityServer s) { address.Text = s.Address; port.Value = s.Port; } };
        refresh.Click += async (_, _) => await RefreshServersAsync();
        // Host names and IPv6 addresses are rejected; only a parsed IPv4 address passes.
        choose.Click += (_, _) => { if (!IPAddress.TryParse(address.Text.Trim(), out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) { status.Text = "Select a server or enter its IPv4 address."; return; }
            // Matches on the normalized address text and the port, so a known server keeps its
            // display name; otherwise the address itself becomes the name.
            var known = servers.Items.OfType<UtilityServer>().FirstOrDefault(s => s.Address == ip.ToString() && s.Port == (int)port.Value);
            // The folder comes from the environment box at click time, not from whichever search
            // filled the list.
            SelectedServer = new UtilityServer(ip.ToString(), (int)port.Value, environment.SelectedIndex == 1 ? "Testing" : "Live", known?.Name ?? ip.ToString()); DialogResult = DialogResult.OK; Close(); };
        environment.SelectedIndexChanged += async (_, _) => await RefreshServersAsync();
        Shown += async (_, _) => await RefreshServersAsync(); FormClosed += (_, _) => lifetime.Cancel();
    }
    private async Task RefreshServersAsync() {
        // Disabling these controls blocks a second search from starting while one is pending, and
        // clearing the list first keeps stale results from being chosen.
        refresh.Enabled = choose.Enabled = environment.Enabled = false; servers.Items.Clear(); status.Text = "Searching active networks…";
        try {
            // The form may have been closed during the await, so controls are not touched once it
            // is disposed.
            var found = await discover((int)port.Value, environment.SelectedIndex == 1 ? "Testing" : "Live", lifetime.Token); if (IsDisposed) return;
            // Cancellation from closing is silent, other failures show a message, and the finally
            // block re-enables the controls only while the form still exists.
            servers.Items.AddRange(found.Cast<object>().ToArray()); status.Text = found.Count == 0 ? "No servers found. Check the port, or enter the destination’s address." : "Select a destination, or enter an address for a server outside the scanned networks.";
        } catch (OperationCanceledException) { } catch { if (!IsDisposed) status.Text = "Search failed. Check the network or enter the server address."; }
        finally { if (!IsDisposed) refresh.Enabled = choose.Enabled = environment.Enabled = true; }
    }
}
