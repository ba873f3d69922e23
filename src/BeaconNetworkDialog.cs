/*
 * Collects Wi-Fi settings for a Beacon in a modal dialog, and asks a Beacon to reboot or shut down
 * after the user confirms. The dialog is filled from a JSON object with "ssid" and "networks". It
 * checks name and password sizes in UTF-8 bytes before closing with OK, and it can rescan through
 * an optional callback. Callers then read Ssid, Security, Password and Hidden. BeaconPower sends a
 * status request, checks the capabilities and any running operation, asks for confirmation, and
 * then sends the power action with a new mutation id.
 */
#pragma warning disable CA1416, CS0618
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorneVex;

sealed class BeaconNetworkDialog : Form
{
    readonly ComboBox ssid = new() { Left = 20, Top = 110, Width = 410, DropDownStyle = ComboBoxStyle.DropDown };
    /// <summary>
    /// Passed to the refresh callback and cancelled in OnFormClosed, so a scan that finishes after
    /// the dialog closes is ignored.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly ComboBox security = new() { Left = 20, Top = 170, Width = 270, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// A limit of 64 characters leaves room for a 64-digit hexadecimal key as well as 63-byte
    /// passphrases.
    /// </summary>
    readonly TextBox password = new() { Left = 20, Top = 230, Width = 560, UseSystemPasswordChar = true, MaxLength = 64 };
    readonly CheckBox hidden = new() { Left = 20, Top = 270, Width = 250, Text = "Hidden Wi-Fi network" };
    internal string Ssid => ssid.Text;
    /// <summary>
    /// The index maps by position to the items added below, so both lists must keep the same order;
    /// index 2 means "open".
    /// </summary>
    internal string Security => new[] { "wpa-psk", "sae", "open" }[security.SelectedIndex];
    internal string Password => password.Text;
    internal bool Hidden => hidden.Checked;
    internal void ClearPassword() => password.Clear();
    /// <summary>
    /// GetProperty throws if "networks" is missing, or if "ssid" is missing when the first label
    /// shows the current network.
    /// </summary>
    internal BeaconNetworkDialog(JsonElement info, Func<CancellationToken, Task<JsonElement>>? refreshNetworks = null, bool bluetoothSetup = false, bool firstSetup = true)
    {
        Text = "Change Beacon Wi-Fi";
        if (bluetoothSetup) Text = "Set Up Beacon Wi-Fi via Bluetooth";
        ClientSize = new(610, 480); FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Controls.Add(new Label { Left = 20, Top = 16, Width = 560, Height = 68, Text = bluetoothSetup && firstSetup ? "Initial Wi-Fi setup over Bluetooth.\r\nChoose a network from the Beacon’s list or type its name.\r\nServer and event assignment will follow after Wi-Fi setup." : $"Current Wi-Fi: {info.GetProperty("ssid").GetString()}\r\nServer, event and Companion authorization stay saved.\r\nChoose a network from the list or type its name." });
        Controls.Add(new Label { Left = 20, Top = 88, Text = "Wi-Fi name", AutoSize = true });
        // A null name becomes an empty string; these initial entries are neither de-duplicated nor
        // sorted, unlike a refresh.
        foreach (var n in info.GetProperty("networks").EnumerateArray()) ssid.Items.Add(n.GetProperty("ssid").GetString() ?? "");
        Controls.Add(ssid);
        Controls.Add(new Label { Left = 20, Top = 148, Text = "Security", AutoSize = true });
        security.Items.AddRange(new object[] { "WPA/WPA2 Personal", "WPA3 Personal", "Open (no password)" }); security.SelectedIndex = 0;
        // Choosing Open clears the password, so Password returns no leftover text for an open
        // network.
        security.SelectedIndexChanged += (_, _) => { password.Enabled = security.SelectedIndex != 2; if (!password.Enabled) password.Clear(); };
        Controls.Add(security);
        Controls.Add(new Label { Left = 20, Top = 208, Text = "Wi-Fi password", AutoSize = true });
        Controls.Add(password); Controls.Add(hidden);
        Controls.Add(new Label { Left = 20, Top = 308, Width = 565, Height = 80, Text = bluetoothSetup ? "Credentials are encrypted and sent over Bluetooth. Keep this window open and stay near the Beacon. Connection results return over Bluetooth; this PC does not need to change Wi-Fi. If setup fails, retry through Bluetooth or use the original setup hotspot. Enterprise Wi-Fi and sign-in portals are not supported." : "Playback will pause and this connection may drop. Move this PC to the new network and keep Beacon Utilities open. Companion will find and confirm the Beacon automatically. Without confirmation within 3 minutes, it rolls back or opens its setup hotspot. Enterprise Wi-Fi and sign-in portals are not supported." });
        var apply = new Button { Left = 340, Top = 432, Width = 125, Text = "Change Network" };
        if (bluetoothSetup) apply.Text = "Connect Wi-Fi";
        apply.Click += (_, _) => {
            // The limit is in bytes, not characters: "café" counts as 5 bytes.
            var nameBytes = Encoding.UTF8.GetByteCount(ssid.Text);
            if (nameBytes < 1 || nameBytes > 32) { MessageBox.Show(this, "Enter a Wi-Fi name of 1–32 bytes."); return; }
            var passwordBytes = Encoding.UTF8.GetByteCount(password.Text);
            // A raw key is only accepted for WPA/WPA2, so 64 hex digits with WPA3 fail the 63-byte
            // limit below.
            var hexPsk = Security == "wpa-psk" && Regex.IsMatch(password.Text, "^[A-Fa-f0-9]{64}$");
            // Open networks skip this check; any other password of 7 bytes or of 64 non-hex bytes
            // is rejected.
            if (Security != "open" && !hexPsk && (passwordBytes < 8 || passwordBytes > 63)) { MessageBox.Show(this, "Enter an 8–63 byte Wi-Fi password, or a 64-digit hexadecimal WPA/WPA2 key."); return; }
            DialogResult = DialogResult.OK; Close();
        };
        var cancel = new Button { Left = 480, Top = 432, Width = 100, Text = "Cancel", DialogResult = DialogResult.Cancel };
        Controls.Add(apply); Controls.Add(cancel); CancelButton = cancel;
        // With no callback the button stays disabled, so the null-forgiving call below only runs
        // when a callback exists.
        var refresh = new Button { Left = 440, Top = 108, Width = 140, Height = 26, Text = "Refresh Networks", Enabled = refreshNetworks != null };
        var scanStatus = new Label { Left = 20, Top = 399, Width = 565, Height = 28, AutoEllipsis = true };
        Controls.Add(refresh); Controls.Add(scanStatus);
        refresh.Click += async (_, _) => {
            // Apply is disabled during a scan, so OK cannot be chosen while the list is being
            // replaced.
            refresh.Enabled = apply.Enabled = false; scanStatus.Text = "Scanning from the Beacon…";
            try {
                var scan = await refreshNetworks!(lifetime.Token);
                // The await can finish after the form has closed; touching the controls then would
                // act on a disposed form.
                if (IsDisposed || lifetime.IsCancellationRequested) return;
                var current = ssid.Text;
                // Empty names are dropped, and duplicate names from several access points are
                // merged before sorting.
                var names = scan.GetProperty("networks").EnumerateArray().Select(item => item.GetProperty("ssid").GetString() ?? "").Where(name => name.Length > 0).Distinct().OrderBy(name => name).ToArray();
                // Clearing the items could wipe the typed name, so the earlier text is put back.
                ssid.Items.Clear(); ssid.Items.AddRange(names); ssid.Text = current;
                scanStatus.Text = names.Length == 0 ? "No networks found. Check the hotspot and try again." : $"Found {names.Length} networks. Choose the exact name from the list.";
                // The list opens only when there is something to choose.
                ssid.DroppedDown = names.Length != 0;
            } catch (Exception ex) {
                // Messages from InvalidOperationException are shown as they are; any other failure
                // gets general text.
                if (!IsDisposed && !lifetime.IsCancellationRequested) scanStatus.Text = ex is InvalidOperationException ? ex.Message : "Refresh failed. Check the Beacon connection and try again.";
            } finally { if (!IsDisposed) refresh.Enabled = apply.Enabled = true; }
        };
    }
    /// <summary>
    /// Cancel comes before base handling so a running scan sees the request as soon as the form
    /// closes.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { lifetime.Cancel(); base.OnFormClosed(e); }
}
static class BeaconPower
{
    /// <summary>
    /// Precondition failures throw InvalidOperationException; a cancelled prompt and the send
    /// result come back as text to show.
    /// </summary>
    internal static async Task<string> RequestAsync(IWin32Window owner, BeaconManagementClient client, UtilityBeacon beacon, string action, CancellationToken token)
    {
        if (action is not ("rebootBeacon" or "shutdownBeacon")) throw new InvalidOperationException("Invalid power action.");
        if (!client.HasCredential) throw new InvalidOperationException("Pair this Companion with the Beacon first.");
        var status = await client.SendAsync(new { action = "status" }, token);
        // A missing or incomplete capabilities array is taken to mean the firmware lacks this
        // action.
        if (!status.TryGetProperty("capabilities", out var capabilities) || !capabilities.EnumerateArray().Any(c => c.GetString() == action)) throw new InvalidOperationException("Update this Beacon firmware to enable Reboot and Shut Down.");
        var operation = status.GetProperty("operation");
        // GetProperty requires an "operation" object in the status; only a state of "working"
        // blocks the request.
        if (operation.TryGetProperty("state", out var state) && state.GetString() == "working") throw new InvalidOperationException("Wait for the current Beacon operation to finish.");
        bool reboot = action == "rebootBeacon";
        var verb = reboot ? "Reboot Beacon" : "Shut Down Beacon";
        var consequence = reboot ? "The display will go offline while the Beacon restarts." : "You will need to press the power button to turn it back on.";
        // The second button, Cancel, is the default, so pressing Enter does not power the Beacon
        // off.
        if (MessageBox.Show(owner, $"{verb}: {beacon.Name} ({beacon.Id})?\r\n\r\n{consequence}\r\n\r\nServer assignment, Wi-Fi, pairing and saved assets will stay saved.", verb, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return "Cancelled.";
        // Failures after this point may come after the Beacon received the request, so they are
        // reported as unknown outcomes, not errors.
        try
        {
            // Each attempt gets a new id, and confirmBeacon names the intended Beacon along with
            // the action.
            var id = Guid.NewGuid().ToString("D");
            var response = await client.SendAsync(new { action, mutation = id, confirmBeacon = beacon.Id }, token);
            // Only an explicit scheduled value of true counts as success.
            if (!response.TryGetProperty("operation", out var info) || !info.TryGetProperty("scheduled", out var scheduled) || !scheduled.GetBoolean()) throw new InvalidOperationException("Beacon did not confirm scheduling. Check its status before retrying.");
            return reboot ? "Reboot scheduled. The Beacon will disconnect shortly; use Find Beacons after it returns." : "Shutdown scheduled. The Beacon will disconnect shortly. Press its power button when ready to use it again.";
        }
        catch (HttpRequestException) { return "Connection lost before confirmation. Check the Beacon before retrying; the power action may already be scheduled."; }
        catch (OperationCanceledException) { return "No confirmation received. Check the Beacon before retrying; the power action may already be scheduled."; }
    }
}
