/*
 * Windows Forms dialog that fetches a Beacon's diagnostics for a chosen time window and shows it
 * three ways: a health line, a newest-first event list with per-row details, and a full text log
 * that can be copied or saved. RefreshAsync runs when the form is first shown, on Refresh and on
 * each window change. It either calls the injected load delegate or asks BeaconManagementClient
 * for status and then diagnostics, and passes the JSON to ApplyReport. ApplyReport fills every
 * view and stores the text in reportText, which the copy and save handlers read. The lifetime
 * token given to each request is cancelled when the form closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorneVex
{
    internal sealed class BeaconDiagnosticsDialog : Form
    {
        readonly UtilityBeacon beacon;
        /// <summary>
        /// When set, RefreshAsync skips the status request and firmware read and passes only the
        /// hour count and lifetime token to this delegate.
        /// </summary>
        readonly Func<int, CancellationToken, Task<JsonElement>> load;
        /// <summary>
        /// Cancelled by FormClosed; every request made in RefreshAsync receives its token.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        readonly ComboBox window = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 155 };
        readonly Button refresh = new Button { Text = "Refresh", AutoSize = true };
        readonly Button copy = new Button { Text = "Copy Report", AutoSize = true, Enabled = false };
        readonly Button save = new Button { Text = "Save Diagnostic Report", AutoSize = true, Enabled = false };
        readonly Label health = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, Text = "Reading Beacon diagnostics..." };
        readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
        readonly ListView history = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        readonly TextBox details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        readonly TextBox log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Font = new Font("Consolas", 9) };
        /// <summary>
        /// Stays empty until the first successful ApplyReport; Copy and Save start disabled so they
        /// cannot act on it before then.
        /// </summary>
        string reportText = "";
        /// <summary>
        /// Set only on the client path, from the status reply; with an injected loader it keeps its
        /// initial value.
        /// </summary>
        string firmware = "Unknown";
        /// <summary>
        /// True while a load is running; RefreshAsync returns at once if a load is already in
        /// progress.
        /// </summary>
        bool busy;

        internal BeaconDiagnosticsDialog(UtilityBeacon beacon,
            Func<int, CancellationToken, Task<JsonElement>> load = null)
        {
            this.beacon = beacon;
            this.load = load;
            Text = "Beacon Diagnostics — " + beacon.Name;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(850, 550);
            ClientSize = new Size(1050, 670);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16),
                ColumnCount = 1, RowCount = 6 };
            // Children fill the single column in the order they are added: intro, toolbar and
            // health get fixed heights, the tabs take the remaining height, and the footnote and
            // status lines follow.
            foreach (var height in new[] { 35, 42, 78 })
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.Controls.Add(new Label { Dock = DockStyle.Fill,
                Text = "Current health and retained connection history. Read-only; uses this Companion's existing pairing." });
            var list = new FlowLayoutPanel { Dock = DockStyle.Fill };
            window.Items.AddRange(new object[] { "Last hour", "Last 6 hours", "Last 24 hours" });
            // Index 1 maps to 6 hours in RefreshAsync's table; the change handler is attached
            // later, so this assignment does not start a load.
            window.SelectedIndex = 1;
            list.Controls.AddRange(new Control[] { window, refresh, copy, save });
            root.Controls.Add(list);
            root.Controls.Add(health);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            var historyTab = new TabPage("Connection History");
            var logTab = new TabPage("Detailed Log");
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            history.Columns.Add("Time (local)", 205);
            history.Columns.Add("Source", 85);
            history.Columns.Add("Event", 235);
            history.Columns.Add("Details", 570);
            // The Details column keeps at least 180 px and otherwise takes the client width minus
            // 530, e.g. a 1000 px list gives 470.
            history.SizeChanged += delegate { history.Columns[3].Width = Math.Max(180,
                history.ClientSize.Width - 530); };
            // Full details appear only for a single selected row; with no rows or several rows
            // selected, the prompt is shown instead.
            history.SelectedIndexChanged += delegate { details.Text = history.SelectedItems.Count == 1 ?
                history.SelectedItems[0].Tag as string ?? "" : "Select a row for full details."; };
            layout.Controls.Add(history);
            layout.Controls.Add(details);
            historyTab.Controls.Add(layout);
            logTab.Controls.Add(log);
            tabs.TabPages.Add(historyTab);
            tabs.TabPages.Add(logTab);
            root.Controls.Add(tabs);
            root.Controls.Add(new Label { Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText,
                Text = "Sampled observations; causes may be unknown. History depends on retained logs and may not survive reboot. Server probes check the saved address. Detailed Log shows recognized events with sensitive fields omitted." });
            root.Controls.Add(status);
            Controls.Add(root);

            refresh.Click += async delegate { await RefreshAsync(); };
            window.SelectedIndexChanged += async delegate { await RefreshAsync(); };
            copy.Click += delegate {
                // Clipboard.SetText raises ExternalException when the clipboard cannot be opened,
                // so the user is pointed to saving instead.
                try { Clipboard.SetText(reportText); status.Text = "Report copied."; }
                catch (ExternalException) { status.Text = "Clipboard unavailable. Try Save Diagnostic Report."; }
            };
            save.Click += delegate {
                using var dialog = new SaveFileDialog {
                    Filter = "Text report (*.txt)|*.txt",
                    FileName = "Beacon-Diagnostics-" + beacon.Id + "-" +
                        DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt"
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try {
                    // UTF8Encoding(false) writes the report without a byte-order mark.
                    File.WriteAllText(dialog.FileName, reportText, new UTF8Encoding(false));
                    status.Text = "Report saved.";
                }
                catch (IOException) { status.Text = "Could not save the report. Choose another location."; }
                catch (UnauthorizedAccessException) {
                    status.Text = "Could not save the report. Choose another location."; }
            };
            // The first load waits until the form is displayed, so failures can be reported on the
            // visible status line.
            Shown += async delegate { await RefreshAsync(); };
            FormClosed += delegate { lifetime.Cancel(); };
        }

        internal async Task RefreshAsync()
        {
            // Maps list indexes 0, 1 and 2 to 1, 6 and 24 hours; Math.Max turns an index of -1
            // (nothing selected) into 0, which gives 1 hour.
            int hours = new[] { 1, 6, 24 }[Math.Max(0, window.SelectedIndex)];
            // One load at a time: the window choice and Refresh are off until it ends, so an older
            // result cannot overwrite a newer one.
            if (busy) return;
            // The controls are disabled before the first await, so no second refresh can start
            // during the load.
            busy = true; window.Enabled = refresh.Enabled = false;
            // A refusal (not paired, no Diagnostics support), an unreachable Beacon or an
            // unsupported report is shown on the status line; a request that ran out of time is
            // reported as such. Once the window has closed nothing is shown.
            try
            {
                // The return still runs the finally block, which re-enables the controls.
                if (load != null) { ApplyReport(await load(hours, lifetime.Token)); return; }
                using var client = new BeaconManagementClient(beacon);
                var current = await client.SendAsync(new { action = "status" }, lifetime.Token);
                // Checking the status reply first lets an unsupported Beacon be rejected before
                // diagnostics are requested.
                BeaconDiagnosticsReport.EnsureSupported(current);
                firmware = BeaconDiagnosticsReport.Text(current, "firmware");
                // ApplyReport's format check throws inside this try, so an unsupported report ends
                // up on the status line like any other failure.
                ApplyReport(await client.SendAsync(new { action = "diagnostics", hours }, lifetime.Token));
            }
            catch (Exception ex)
            {
                // A cancelled token becomes the timeout message, while other errors show their own
                // message; the IsDisposed check keeps disposed controls from being touched.
                if (!IsDisposed) status.Text = ex is OperationCanceledException ? "No answer from the Beacon in time." : ex.Message;
            }
            finally { busy = false; if (!IsDisposed) window.Enabled = refresh.Enabled = true; }
        }

        internal void ApplyReport(JsonElement result)
        {
            // This check runs before any control changes, so a rejected report leaves the previous
            // view intact.
            if (result.GetProperty("schemaVersion").GetInt32() != 1)
                throw new InvalidOperationException("Unsupported diagnostics format. Update Companion.");
            var report = BeaconDiagnosticsReport.Export(result, beacon,
                string.IsNullOrEmpty(firmware) ? "Unknown" : firmware);
            health.Text = BeaconDiagnosticsReport.Summary(result,
                string.IsNullOrEmpty(firmware) ? "Unknown" : firmware);
            history.BeginUpdate();
            history.Items.Clear();
            // Reversing the array puts its last entry at the top, which matches the "Newest first"
            // status text.
            foreach (var item in result.GetProperty("events").EnumerateArray().Reverse())
                history.Items.Add(new ListViewItem(new[] {
                    BeaconDiagnosticsReport.Time(BeaconDiagnosticsReport.Text(item, "at")),
                    BeaconDiagnosticsReport.Text(item, "source"),
                    BeaconDiagnosticsReport.EventName(item),
                    BeaconDiagnosticsReport.Details(item) }) {
                    // The row keeps its details text in Tag, and the selection handler copies it
                    // into the details box.
                    Tag = BeaconDiagnosticsReport.Details(item) });
            history.EndUpdate(); details.Text = "Select a row for full details.";
            // The log tab and the copy and save actions all use the same exported text.
            reportText = report; log.Text = report;
            copy.Enabled = save.Enabled = true;
            // The first matching case wins: an unreadable journal, then a limited history, then an
            // empty list, then a count; e.g. 12 events with neither flag set gives "12 retained
            // events...".
            status.Text = !result.GetProperty("journalAvailable").GetBoolean()
                ? "History unavailable: Beacon journal could not be read."
                : result.GetProperty("limited").GetBoolean()
                ? "History limited to the most recent retained events. Choose a shorter window for recent problems."
                : history.Items.Count == 0
                ? "No recognized events in the retained history. This does not rule out an interruption."
                : history.Items.Count + " retained events. Newest first; no cause inferred.";
        }
    }
}
