/*
 * Builds the main form's menu bar and the Meet Summary settings dialog, and adds thin
 * event-handler wrappers and small helper types for displays, servers, beacons and monitors.
 * ConfigureApplicationMenu wires File, Environment, Check for Updates and Help. The Meet Summary
 * entry opens OpenMeetSummaryAsync, which loads a meet catalog and collects a competition,
 * program, start date and reporting key. It passes them to the shared meetSummary object through
 * Configure or SendNowAsync. Environment choices are written to Settings and compared against
 * ServerScriptFolder to flag a pending restart. DisplayAssignmentComparer orders displays by
 * OlympicOrder, then by a natural-number comparison of names, then by id.
 */
using System.Diagnostics;
using System.Drawing;
using System.Buffers;
using System.Buffers.Binary;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
namespace TorneVex;

public partial class MainForm : Form
{
    /// <summary>
    /// The catalog stays empty when LocalSummaryVenue().Server is Guid.Empty or loading fails. The
    /// dialog still opens, but with an empty competition list, so Save with sharing on stops at
    /// "Choose a competition.".
    /// </summary>
    private async Task OpenMeetSummaryAsync()
    {
        IReadOnlyList<MeetCatalogItem> catalog = Array.Empty<MeetCatalogItem>();
        if (LocalSummaryVenue().Server != Guid.Empty)
        {
            // Only the listed exception types are swallowed here; any other exception from loading
            // the catalog propagates out of this method.
            try { catalog = await LoadMeetCatalogAsync(); }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException) { }
        }
        using var dialog = new Form { Text = "Meet Summary", ClientSize = new Size(540, 425), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
        // The check box starts from meetSummary.Enabled, but its state is only applied when Save
        // is clicked.
        var share = new CheckBox { Text = "Share aggregate Meet Summary reports with PelneNo", Checked = meetSummary.Enabled, Left = 18, Top = 16, Width = 505 };
        dialog.Controls.Add(share);
        // Local helper that creates a full-width label at the given top and height, adds it to the
        // dialog and returns it.
        Label label(string text, int top, int height) { var l = new Label { Text = text, Left = 18, Top = top, Width = 505, Height = height }; dialog.Controls.Add(l); return l; }
        label("Run on the ProScore server PC. Reports include display counts, score impressions, played animations and visible sponsor banners.", 46, 38);
        label("Competition to include", 91, 22);
        var competition = new ComboBox { Left = 18, Top = 114, Width = 505, DropDownStyle = ComboBoxStyle.DropDownList };
        competition.Items.AddRange(catalog.Cast<object>().ToArray());
        // Preselects the catalog entry whose MeetId matches the first meet in
        // universalMeetSelection. If there is no match, FirstOrDefault yields null and nothing is
        // selected.
        string? current = universalMeetSelection.Meets.FirstOrDefault()?.MeetId;
        competition.SelectedItem = catalog.FirstOrDefault(m => m.MeetId == current);
        label("Program                                      Competition start date", 153, 22);
        var program = new ComboBox { Left = 18, Top = 176, Width = 185, DropDownStyle = ComboBoxStyle.DropDownList }; program.Items.AddRange(["Women", "Men", "Both"]);
        var start = new DateTimePicker { Left = 222, Top = 176, Width = 180, Format = DateTimePickerFormat.Short };
        // Keeps the program box and start date in step with the chosen competition. The program
        // box is enabled only when the item uses men/women, and the selection falls back to
        // "Women" whenever the item's Program is not one of the three entries.
        void syncProgram()
        {
            var item = competition.SelectedItem as MeetCatalogItem;
            program.Enabled = item?.UsesMenWomen == true;
            program.SelectedItem = item?.UsesMenWomen == true && program.Items.Contains(item.Program) ? item.Program : "Women";
            // StartDateUtc is parsed with the invariant culture as UTC and only its date part is
            // kept. A null or unparseable value shows today instead.
            start.Value = (item?.StartDateUtc != null && DateTime.TryParse(item.StartDateUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var date)) ? date.Date : DateTime.Today;
        }
        // The handler is attached before the first call, so the preselected competition and any
        // later choice go through the same sync path.
        competition.SelectedIndexChanged += (_, _) => syncProgram();
        syncProgram();
        // Reusing the saved key is pre-ticked only when meetSummary holds no key and the
        // beacon-history.bin file exists under LocalApplicationData.
        var reuse = new CheckBox
        {
            Left = 18,
            Top = 215,
            Width = 505,
            Text = "Use this PC’s saved installation reporting key",
            Checked = !meetSummary.HasKey && File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneNo Companion", "beacon-history.bin")),
        };
        // The key box is disabled while the reuse option is ticked, so exactly one of the two key
        // sources is editable.
        var key = new TextBox { Left = 18, Top = 246, Width = 505, UseSystemPasswordChar = true, MaxLength = 68, Enabled = !reuse.Checked };
        // Once meetSummary already has a key, the reuse option is locked. Because it then also
        // starts unticked, the key box stays editable.
        reuse.Enabled = !meetSummary.HasKey;
        reuse.CheckedChanged += (_, _) => key.Enabled = !reuse.Checked;
        // The included-meets and status labels are built once when the dialog opens and are not
        // refreshed after Send now.
        label("Included competitions: " + string.Join(", ", meetSummary.Meets.Select(m => m.Name)), 282, 38);
        label(meetSummary.Status, 325, 45);
        // Send now is only enabled if sharing was already on when the dialog opened.
        var send = new Button { Text = "Send now", Left = 18, Top = 376, Width = 100, Enabled = meetSummary.Enabled };
        // A send succeeded when the sharer reports the delivered days.
        async Task<bool> sendNow() { await meetSummary.SendNowAsync(); return meetSummary.Status.EndsWith("Next check in 10 minutes.", StringComparison.Ordinal); }
        // The branches are checked in order. sendNow is awaited only when the box is ticked and
        // sharing is enabled with at least one meet. A false result shows meetSummary.Status as a
        // warning.
        send.Click += async (_, _) =>
        {
            if (share.Checked && !(meetSummary.Enabled && meetSummary.Meets.Count > 0)) MessageBox.Show(this, "Import and select a competition in the Meet Summary menu first.", "Meet Summary", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else if (!share.Checked && meetSummary.Enabled) MessageBox.Show(this, "Choose Save with sharing off to stop sending and clear this PC's installation key.", "Meet Summary", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else if (!share.Checked || await sendNow()) MessageBox.Show(this, "Meet Summary report sent.", "Meet Summary", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else MessageBox.Show(this, meetSummary.Status, "Meet Summary", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        dialog.Controls.Add(send);
        // Cancel closes the dialog through its DialogResult, without touching meetSummary.
        var save = new Button { Text = "Save", Left = 340, Top = 376, Width = 84 };
        var cancel = new Button { Text = "Cancel", Left = 437, Top = 376, Width = 84, DialogResult = DialogResult.Cancel };
        save.Click += async (_, _) =>
        {
            // With sharing unticked, Configure(false, "", null) runs only if sharing was on. The
            // dialog is closed before the message box is shown over the main form.
            if (!share.Checked)
            {
                if (meetSummary.Enabled) meetSummary.Configure(false, "", null);
                dialog.Close();
                MessageBox.Show(this, "Meet Summary sharing is off. This PC's installation key was cleared.", "Meet Summary", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The pattern test also rejects a null selection, which is what an empty or unmatched
            // catalog leaves.
            if (competition.SelectedItem is not MeetCatalogItem item) { MessageBox.Show(this, "Choose a competition.", "Meet Summary", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                // "is \"Men\" or \"Both\"" binds tighter than &&, so a disabled program box or any
                // other choice sends "women". The zone is stored as its IANA id when the Windows id
                // converts.
                meetSummary.Configure(true, reuse.Checked ? MeetSummarySharing.ReadSavedInstallationKey() : key.Text.Trim(), new SummaryMeet(item.MeetId, item.MeetName,
                    (program.Enabled && program.SelectedItem is "Men" or "Both" ? (string)program.SelectedItem : "Women").ToLowerInvariant(), DateOnly.FromDateTime(start.Value.Date),
                    TimeZoneConverter.TZConvert.TryWindowsToIana(TimeZoneInfo.Local.Id, out string? zone) ? zone : TimeZoneInfo.Local.Id));
                // The dialog closes only after Configure returns. On one of the caught exceptions
                // it stays open, so the user can correct the key or choice.
                dialog.Close();
                MessageBox.Show(this, "Meet Summary sharing is on. This PC heartbeats while its ProScore server is online.", "Meet Summary", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) when (ex is ArgumentException or CryptographicException or IOException or InvalidOperationException)
            {
                MessageBox.Show(this, ex.Message, "Meet Summary", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        // These controls are added after their handlers are wired. AcceptButton makes Enter run
        // the async Save handler, and CancelButton makes Esc close.
        dialog.Controls.AddRange([competition, program, start, reuse, key, save, cancel]);
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        // ShowDialog blocks until the dialog closes; the using declaration then disposes the form
        // and its controls.
        dialog.ShowDialog(this);
    }

    private void ConfigureApplicationMenu()
    {
        var menu = new MenuStrip { Name = "applicationMenu", Dock = DockStyle.Top };
        var file = new ToolStripMenuItem("&File");
        // Minimizing hides both the window and its taskbar button and shows the tray icon, which
        // is the remaining way back to the form.
        file.DropDownItems.Add(new ToolStripMenuItem("&Minimize to Tray", null, (_, _) => { ShowInTaskbar = false; Hide(); trayIcon.Visible = true; }));
        // The Meet Summary and Beacon History entries are left out when firstRunTest is set.
        if (!firstRunTest) file.DropDownItems.Add("Meet Summary…", null, async (_, _) => await OpenMeetSummaryAsync());
        if (!firstRunTest) file.DropDownItems.Add("Beacon History…", null, (_, _) => { using var dialog = new BeaconHistoryDialog(beaconHistory); dialog.ShowDialog(this); });
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add("E&xit", null, (_, _) => ExitFromTray());
        var updates = new ToolStripMenuItem("&Check for Updates");
        updates.Click += async (_, _) =>
        {
            // The item is disabled while a check runs so that clicks cannot start overlapping
            // checks. The finally block re-enables it after success or failure.
            updates.Enabled = false;
            try
            {
                using var http = ReleaseDownloads.CreateClient();
                // After 25 seconds the token cancels the read. The resulting
                // OperationCanceledException is handled by the same catch as network errors.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                // A fresh GUID in the query string makes each request URL distinct. 16 * 1024
                // (16384) is passed as ReadAsync's size argument.
                var release = CompanionRelease.Parse(await ReleaseDownloads.ReadAsync(http, "https://pelneno.com/downloads/companion/version.json?check=" + Guid.NewGuid().ToString("N"), 16 * 1024, deadline.Token));
                // Versions are compared after normalizing the installed ProductVersion. For
                // display, anything after the first '-' is dropped, so "1.4.0-beta" shows as
                // "1.4.0".
                if (release.Version <= CompanionRelease.Normalize(Application.ProductVersion))
                    MessageBox.Show(this, $"Companion {Application.ProductVersion.Split('-')[0]} is up to date.\r\nLatest published version: {release.Label}.", "Companion Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else if (MessageBox.Show(this, $"Companion {release.Label} is available.\r\nInstalled: {Application.ProductVersion.Split('-')[0]}\r\n\r\n{release.Notes}\r\n\r\nOpen the download in your browser?", "Companion Update Available", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                    OpenInDefaultBrowser(release.Url);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or JsonException or InvalidOperationException or UriFormatException or KeyNotFoundException or InvalidDataException or System.ComponentModel.Win32Exception)
            {
                // Every listed failure, including a timeout or a browser launch Win32Exception,
                // produces this same message.
                MessageBox.Show(this, "Could not check for Companion updates. Check this PC's internet connection and try again.", "Companion Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                updates.Enabled = true;
            }
        };
        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add("About Companion", null, (_, _) => MessageBox.Show(this, "PelneNo Companion " + Application.ProductVersion.Split('-')[0] + "\r\n10.0 Scoring\r\npelneno.com", "About Companion", MessageBoxButtons.OK, MessageBoxIcon.Information));
        // The label reflects ServerScriptFolder, the folder this process is running with, not the
        // saved setting.
        var environment = new ToolStripMenuItem("Environment: " + SiteRoutes.EnvironmentLabel(ServerScriptFolder));
        foreach (var folder in new[] { "Live", "Testing" })
        {
            var option = new ToolStripMenuItem(SiteRoutes.EnvironmentLabel(folder)) { Checked = folder == ServerScriptFolder };
            // Saving SiteFolder does not change ServerScriptFolder in this process. The label adds
            // "(restart pending)" when the chosen folder differs, and check marks move by matching
            // each item's text to the chosen folder's label.
            option.Click += (_, _) => { Settings.Default.SiteFolder = folder; Settings.Default.Save(); environment.Text = "Environment: " + SiteRoutes.EnvironmentLabel(ServerScriptFolder) + (folder == ServerScriptFolder ? "" : " (restart pending)"); foreach (ToolStripMenuItem item in environment.DropDownItems) item.Checked = item.Text == SiteRoutes.EnvironmentLabel(folder); MessageBox.Show(this, folder == ServerScriptFolder ? "The current environment remains selected." : "Next time Companion opens, it will use " + SiteRoutes.EnvironmentLabel(folder) + ". Exit Companion using File > Exit, then reopen it when your displays can be interrupted. Your selected server identity stays saved.", "Scoreboard Environment", MessageBoxButtons.OK, MessageBoxIcon.Information); };
            environment.DropDownItems.Add(option);
        }
        // Items appear left to right in this order: File, Environment, Check for Updates, Help.
        menu.Items.AddRange([file, environment, updates, help]);
        MainMenuStrip = menu;
        Controls.Add(menu);
        menu.BringToFront();
    }

    private void SelectAssignedDisplayClicked(object sender, EventArgs e) => SelectAssignedDisplay();
    /// <summary>
    /// These async void wrappers let WinForms event signatures await async work. Exceptions from
    /// that work are not returned to the event raiser.
    /// </summary>
    private async void ChangeAssignedMonitorClicked(object sender, EventArgs e) => await ChangeAssignedMonitorAsync();
    private async void EditSelectedMeetSelectionClicked(object sender, EventArgs e) => await EditSelectedMeetSelectionAsync();
    private async void OpenAllAssignedDisplaysClicked(object sender, EventArgs e) => await OpenAllAssignedDisplaysAsync();
    private async void OpenBeaconLiveView(DisplayAssignment display) => await OpenBeaconLiveViewAsync(display);
    private void ShowBeaconUtilitiesFor(DisplayAssignment display) => ShowBeaconUtilities(BeaconDisplayPresentation.PreferredId(display));
    /// <summary>
    /// The Control Panel window is opened with visible: false. The status line then tells the user
    /// where to find Manage Displays.
    /// </summary>
    private async void OpenManageDisplays() { await OpenServerWindowAsync("controlpanel_v1.nxscript", "Control Panel — Manage Displays", new(1280, 820), visible: false); UpdateStatus("In Control Panel, choose Manage Displays to review or restore hidden Beacon displays."); }

    /// <summary>
    /// A binding counts as available only if its DisplayId is non-blank and matches,
    /// case-insensitively, an entry in availableDisplays.
    /// </summary>
    private bool IsAssignedDisplayAvailable(DeviceDisplayAssignment binding) => !string.IsNullOrWhiteSpace(binding.DisplayId) && availableDisplays.Any(display => string.Equals(display.DisplayId, binding.DisplayId, StringComparison.OrdinalIgnoreCase));
    private sealed class DisplayAssignmentComparer : IComparer<DisplayAssignment>
    {
        public static DisplayAssignmentComparer Instance { get; } = new();
        public int Compare(DisplayAssignment? left, DisplayAssignment? right)
        {
            // Nulls sort before any assignment, and the same reference compares equal without
            // looking at fields.
            if (ReferenceEquals(left, right)) return 0;
            if (left == null) return -1;
            if (right == null) return 1;
            int result = left.OlympicOrder.CompareTo(right.OlympicOrder);
            if (result != 0) return result;
            result = NaturalCompare(left.DisplayName, right.DisplayName);
            // The case-insensitive DisplayId comparison breaks ties between names the natural
            // comparison treats as equal, such as "A01" and "A1".
            return result != 0 ? result : StringComparer.OrdinalIgnoreCase.Compare(left.DisplayId, right.DisplayId);
        }
        /// <summary>
        /// Runs of digits compare by numeric value and everything else compares case-insensitively.
        /// For example, in "Court 9" vs "Court 10", the runs "9" and "10" differ in length, so
        /// "Court 9" sorts first.
        /// </summary>
        private static int NaturalCompare(string left, string right)
        {
            var l = 0; var r = 0;
            while (l < left.Length && r < right.Length)
            {
                if (char.IsDigit(left[l]) && char.IsDigit(right[r]))
                {
                    // Leading zeros are skipped before measuring, so "007" and "7" give equal
                    // runs. An all-zero run ends up with length zero.
                    var leftNumberStart = l; var rightNumberStart = r;
                    while (leftNumberStart < left.Length && left[leftNumberStart] == '0') leftNumberStart++;
                    while (rightNumberStart < right.Length && right[rightNumberStart] == '0') rightNumberStart++;
                    var leftNumberEnd = leftNumberStart;
                    while (leftNumberEnd < left.Length && char.IsDigit(left[leftNumberEnd])) leftNumberEnd++;
                    var rightNumberEnd = rightNumberStart;
                    while (rightNumberEnd < right.Length && char.IsDigit(right[rightNumberEnd])) rightNumberEnd++;
                    // After stripping zeros, a longer digit run is a larger number. Comparing
                    // lengths first avoids parsing, so very long runs cannot overflow.
                    var magnitude = (leftNumberEnd - leftNumberStart).CompareTo(rightNumberEnd - rightNumberStart);
                    if (magnitude != 0) return magnitude;
                    // Runs of equal length are compared digit by digit; the first differing digit
                    // decides.
                    for (var offset = 0; offset < leftNumberEnd - leftNumberStart; offset++)
                    {
                        var digit = left[leftNumberStart + offset].CompareTo(right[rightNumberStart + offset]);
                        if (digit != 0) return digit;
                    }
                    // Both indexes jump past their whole digit run, including skipped zeros,
                    // before comparing continues.
                    l = leftNumberEnd; r = rightNumberEnd;
                    continue;
                }
                // Non-digit characters compare after ToUpperInvariant, so "court" and "COURT" are
                // equal here.
                var c = char.ToUpperInvariant(left[l]).CompareTo(char.ToUpperInvariant(right[r]));
                if (c != 0) return c;
                l++; r++;
            }
            // When one side runs out, the one with fewer characters left sorts first, so "Court"
            // comes before "Court A".
            return (left.Length - l).CompareTo(right.Length - r);
        }
    }
    private sealed class DiscoveredServer(string address, string computerName, string port)
    {
        public string Address { get; } = address;
        public string ComputerName { get; } = computerName;
        public string Port { get; } = port;
        /// <summary>
        /// The display text shows computer name and address only; Port is not included.
        /// </summary>
        public override string ToString() => ComputerName + " — " + Address;
    }
    private sealed record BeaconCandidate(string BeaconId, string Name, string Address, string NexusAddress, int NexusPort, int EnrollmentPort, bool Configured, string DisplayId, string ServerId);
    private sealed class MonitorChoice(Screen screen, int number)
    {
        public Screen Screen { get; } = screen;
        public int Number { get; } = number;
        /// <summary>
        /// Number comes from the caller, and the text adds the screen bounds, for example "Monitor
        /// 2 — 1920×1080".
        /// </summary>
        public override string ToString() => $"Monitor {Number} — {Screen.Bounds.Width}×{Screen.Bounds.Height}";
    }

}
