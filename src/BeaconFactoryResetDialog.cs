/*
 * Runs a two-step factory reset of one Beacon through a management client. PrepareAsync asks the
 * Beacon for a new code and stores the request id it returns, then ResetAsync sends that id with
 * the code the user typed. The working flag blocks overlapping requests and blocks closing while a
 * call is in flight, and submitted marks that a reset may have been sent. UpdateButtons derives
 * every control's state from these flags plus the code and the checkbox. Closing with a prepared
 * but unsent request goes through CloseSafelyAsync, which tries to cancel it first, and the client
 * is disposed when the form closes.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json;

namespace TorneVex;

sealed class BeaconFactoryResetDialog : Form
{
    readonly BeaconManagementClient client;
    readonly Button request = new() { Text = "Show reset code on Beacon", AutoSize = true };
    readonly Button reset = new() { Text = "Erase and Reset Beacon", AutoSize = true, Enabled = false };
    readonly Button cancel = new() { Text = "Cancel", AutoSize = true };
    readonly TextBox code = new() { Width = 240, MaxLength = 20, Font = new Font("Consolas", 20) };
    readonly CheckBox understand = new() { AutoSize = true,
        Text = "I understand these settings will be erased." };
    readonly Label status = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Set by a prepare call and cleared once the reset is sent, the request is cancelled, or the
    /// dialog closes.
    /// </summary>
    string? requestId;
    bool working, submitted;

    internal BeaconFactoryResetDialog(UtilityBeacon beacon)
    {
        client = new BeaconManagementClient(beacon);
        Text = "Advanced / Factory Reset";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(690, 480);
        MinimumSize = new Size(710, 520);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20),
            ColumnCount = 1, RowCount = 6 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 170));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text =
            $"Factory reset {beacon.Name}\r\nDevice: {beacon.Id}\r\n\r\n" +
            "Erases saved networks and passwords, all Companion authorizations, event/server assignment, and local browser data. Playback stops.\r\n\r\n" +
            "Installed software and device ID remain. Scores and display history stay on the server. After reset, set up Wi-Fi using Bluetooth or the Beacon hotspot, pair Companion again, then Assign Server." });
        layout.Controls.Add(request);
        var entry = new FlowLayoutPanel { Dock = DockStyle.Fill };
        entry.Controls.Add(new Label { Text = "New 8-digit code from Beacon monitor:",
            AutoSize = true, Padding = new Padding(0, 12, 4, 0) });
        entry.Controls.Add(code);
        layout.Controls.Add(entry);
        layout.Controls.Add(understand);
        layout.Controls.Add(status);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft };
        actions.Controls.Add(cancel);
        actions.Controls.Add(reset);
        layout.Controls.Add(actions);
        Controls.Add(layout);
        CancelButton = cancel;
        cancel.Click += async (_, _) => await CloseSafelyAsync();
        request.Click += async (_, _) => await PrepareAsync();
        reset.Click += async (_, _) => await ResetAsync();
        code.TextChanged += (_, _) => UpdateButtons();
        understand.CheckedChanged += (_, _) => UpdateButtons();
        // With a pending request that was not submitted, the close is held back while
        // CloseSafelyAsync cancels it. When that method calls Close again, requestId is already
        // null, so the second close goes through.
        FormClosing += async (_, e) => {
            if (working) e.Cancel = true;
            else if (requestId is not null && !submitted) { e.Cancel = true; await CloseSafelyAsync(); }
        };
        FormClosed += (_, _) => client.Dispose();
    }

    void UpdateButtons()
    {
        request.Enabled = !working && !submitted;
        cancel.Enabled = !working;
        code.Enabled = understand.Enabled = !working && !submitted;
        // Dashes and spaces are ignored only for this check. "1234-5678" becomes "12345678", eight
        // digits, which enables reset, while the typed text is sent unchanged.
        var digits = code.Text.Replace("-", "").Replace(" ", "");
        reset.Enabled = !working && !submitted && requestId is not null &&
            understand.Checked && digits.Length == 8 &&
            digits.All(c => c is >= '0' and <= '9');
    }

    async Task PrepareAsync()
    {
        working = true; UpdateButtons();
        try
        {
            // An earlier request is cancelled on the Beacon before a new one is asked for.
            if (requestId is not null)
                await client.SendAsync(new { action = "cancelFactoryReset", requestId });
            requestId = null;
            var result = await client.SendAsync(new { action = "prepareFactoryReset" });
            requestId = result.GetProperty("requestId").GetString();
            // A new code makes the old entry stale, so the typed code and the confirmation are
            // both cleared.
            code.Clear(); understand.Checked = false;
            status.Text = "Read the NEW numeric reset code on this Beacon’s monitor. " +
                "Dashes are optional. It expires in five minutes. Showing the code does not reset the Beacon.";
        }
        catch (Exception e)
        {
            // InvalidOperationException messages are shown as they are, and other errors get a
            // general connection message.
            status.Text = e is InvalidOperationException
                ? e.Message
                : "Could not request verification. Check the Beacon connection and firmware.";
        }
        finally { working = false; UpdateButtons(); }
    }

    async Task ResetAsync()
    {
        working = true; UpdateButtons();
        try
        {
            var result = await client.SendAsync(new {
                action = "factoryReset", requestId, code = code.Text });
            // Once sent, the request is marked submitted and forgotten, which disables further
            // requests and keeps the close path from cancelling it.
            submitted = true; requestId = null;
            status.Text = result.TryGetProperty("restartNeeded", out var restart) &&
                restart.GetBoolean()
                ? "Reset is recorded, but its service could not start. Restart the Beacon to complete the reset. Its old settings will be erased before normal operation resumes."
                : "Reset accepted. The Beacon will disconnect and return to Network Setup. Allow up to two minutes. Follow its monitor to set up Wi-Fi, pair this PC again, and Assign Server. This window does not confirm reset completion.";
        }
        catch (InvalidOperationException e)
        {
            // Leaves submitted false and keeps requestId, so the user can correct the code and try
            // again.
            status.Text = e.Message;
        }
        catch (Exception)
        {
            // Any other failure may have come after the Beacon took the request, so the dialog
            // treats it as submitted and will not cancel or resend it.
            submitted = true; requestId = null;
            status.Text = "The connection ended after submission. Reset may have started. " +
                "Check the Beacon monitor for Network Setup before retrying. Reconnect and pair again after reset.";
        }
        finally
        {
            // The code is cleared in every outcome. After submission the Cancel button reads
            // Close, because nothing is left to cancel.
            code.Clear(); working = false; cancel.Text = submitted ? "Close" : "Cancel"; UpdateButtons();
        }
    }

    async Task CloseSafelyAsync()
    {
        // Also guards against re-entry from the FormClosing handler while a cancel is still
        // running.
        if (working) return;
        working = true; UpdateButtons();
        // The id is taken and cleared first, so the FormClosing handler lets the later Close
        // through even if the cancel fails.
        var pending = requestId; requestId = null;
        // A failed cancel is ignored so the dialog can still close.
        if (pending is not null && !submitted)
            try { await client.SendAsync(new { action = "cancelFactoryReset", requestId = pending }); }
            catch { }
        code.Clear();
        working = false;
        Close();
    }
}
