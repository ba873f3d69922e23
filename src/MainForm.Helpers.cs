/*
 * Nested helper classes of MainForm that hold captured state and small predicates for LINQ
 * queries, dialog event handlers and network probes. DisplayFilters, ReservationMatch and
 * SelectedMeetMatch supply filters and selectors over displays, device bindings and meets.
 * MeetSummaryDialogState keeps the Meet Summary dialog's controls together with the owning form,
 * so its handlers can read those controls and update owner.meetSummary. DisplaySelectionFetcher
 * and ServerProbe carry an HttpClient and settings into async calls. Every public field must be
 * assigned before any method that reads it runs.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.IO.Pipes;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.Json;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace TorneVex;

public partial class MainForm : Form
{
        private sealed partial class DisplayFilters
        {
            /// <summary>
            /// Whitespace-only meet IDs count as missing, the same as null or empty ones.
            /// </summary>
            internal bool
     HasMeetId(MeetCatalogItem
     item) { return !string.IsNullOrWhiteSpace(item.
     MeetId); }
            internal bool IsBeaconOnly(
    DisplayAssignment d) { return d.
    IsBeaconOnly; }
            internal DisplayAssignment
    SelectDisplay(DisplayAssignment d) { return
d
    ; }
            /// <summary>
            /// A display counts as visible only when it is neither hidden nor deleted.
            /// </summary>
            internal bool IsVisible(
    DisplayAssignment d) { return ! d.
    Hidden && ! d.Deleted; }
            internal DisplayAssignment
    SelectAssignment(DisplayAssignment display) { return       display; }
            internal string GetDisplayId(DeviceDisplayAssignment binding) { return binding.DisplayId  ; }
            /// <summary>
            /// GroupBy never yields an empty group, so First cannot throw here. Only the first
            /// binding for each key is kept.
            /// </summary>
            internal DeviceDisplayAssignment
    FirstInGroup(System.Linq.IGrouping<string, DeviceDisplayAssignment> group) { return group.First(); }
        }
    private sealed class ReservationMatch
    {
        public JsonElement reservation;

        /// <summary>
        /// GetProperty throws KeyNotFoundException when the reservation has no displayId property.
        /// A JSON null matches only a display whose DisplayId is null.
        /// </summary>
        internal bool MatchesReservation(DisplayAssignment d) => d.DisplayId == reservation.GetProperty("displayId").GetString();
    }

    private sealed class MeetSummaryDialogState
    {
        public Form dialog;

        public string current;

        public ComboBox competition;

        public MainForm owner;

        public ComboBox program;

        public DateTimePicker start;

        public TextBox key;

        public CheckBox reuse;

        public Button send;

        public CheckBox share;

        /// <summary>
        /// Every label is placed at the same left edge and width, so callers give only the vertical
        /// position.
        /// </summary>
        internal void
    AddLabel(string text, int top, int height = 22)
        {
        dialog.Controls.Add(new System.Windows.Forms.Label
        { Text = text, Left = 18, Top = top, Width = 505, Height = height });
        }

        internal bool IsCurrentMeet(MeetCatalogItem m) => m.MeetId == current;

        internal void UpdateMeetFields()
        {
            MeetCatalogItem? selected = competition.SelectedItem as MeetCatalogItem;

            // When nothing is selected, the lookup ID is null and matches only meets whose LocalId
            // is null.
            SummaryMeet? existing = owner.meetSummary.Meets.FirstOrDefault(m => m.LocalId == selected?.MeetId);

            // The indices must stay in step with the women/men/both array in OnSaveClick. A value
            // that is missing or not recognised clears the selection with -1.
            program.SelectedIndex = existing?.Program switch
            {
                "women" => 0,
                "men" => 1,
                "both" => 2,
                _ => -1
            };

            // Start date comes from the shared meet first, then from the catalog's UTC start if it
            // parses (its UTC date), otherwise today.
            start.Value = existing?.Start.ToDateTime(TimeOnly.MinValue) ??
                (DateTime.TryParse(selected?.StartDateUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime s) ? s.Date : DateTime.Today);

            // A meet that is already shared keeps its saved program and start date, so both fields
            // are locked.
            start.Enabled = program.Enabled = existing is null;
        }

        internal void
    OnMeetChanged(object
    sender, EventArgs
    e) { UpdateMeetFields(); }

        /// <summary>
        /// The typed key is ignored while the saved installation key is reused, so its box is
        /// disabled.
        /// </summary>
        internal void OnReuseChanged(object sender, EventArgs e) => key.Enabled = !reuse.Checked;

        /// <summary>
        /// The button stays disabled during the await so it cannot be clicked twice. The dialog may
        /// be closed while the send runs, so controls are touched only if it still exists.
        /// </summary>
        internal async void OnSendNowClick(object sender, EventArgs e)
        {
            send.Enabled = false;
            await owner.meetSummary.SendNowAsync();
            if (!dialog.IsDisposed)
            {
                send.Enabled = owner.meetSummary.Enabled;
                MessageBox.Show(dialog, owner.meetSummary.Status, "Meet Summary");
            }
        }

        internal void
    OnSaveClick(object
    sender, EventArgs
    e)
        {
            try
            {
                SummaryMeet? meet = null;

                // A new SummaryMeet is built only when sharing is on and the selected meet is not
                // already shared. In every other case null is passed to Configure.
                if (share.Checked)
                {
                    MeetCatalogItem? selected = competition.SelectedItem
                        as MeetCatalogItem;

                    if (selected is not null &&
                        !owner.meetSummary.Meets.Any(m => m.LocalId == selected.MeetId))
                    {
                        // The catch block below shows this message to the user word for word.
                        if (program.SelectedIndex < 0)
                            throw new InvalidOperationException("Choose the competition’s program.");

                        string timeZone = TimeZoneInfo.Local.Id;

                        // A Windows zone ID is replaced by its IANA name when a mapping exists,
                        // for example "W. Europe Standard Time" becomes "Europe/Berlin". Otherwise
                        // the Windows ID is sent.
                        if (TimeZoneConverter.TZConvert.TryWindowsToIana(timeZone, out string? zone))
                            timeZone = zone;

                        meet = new SummaryMeet(
                            selected.MeetId,
                            selected.MeetName,
                            new[] { "women", "men", "both" }[program.SelectedIndex],
                            DateOnly.FromDateTime(start.Value),
                            timeZone);
                    }
                }

                // The trimmed text is used whenever sharing is off or reuse is unchecked.
                string installationKey = share.Checked && reuse.Checked
                    ? MeetSummarySharing.ReadSavedInstallationKey()
                    : key.Text.Trim();

                owner.meetSummary.
                    Configure(share.Checked, installationKey, meet);

                // The dialog stays open on failure, because this line is reached only when
                // Configure succeeds.
                dialog.DialogResult = DialogResult.OK;
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException
                   or InvalidOperationException or System.Security.Cryptography.CryptographicException
                   or JsonException)
            {
                // Only validation messages are shown as they are. The other listed failures get a
                // generic message, and any exception type not listed propagates.
                MessageBox.Show(
                    dialog,
                    ex is InvalidOperationException ? ex.Message :
                    "Could not save Meet Summary settings on this PC.",
                    "Meet Summary",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }

    private sealed class SelectedMeetMatch
    {
        public MeetCatalogItem? selected;
        internal bool
    MatchesSelected(SummaryMeet m) =>
      m.LocalId == selected?.MeetId;
    }

    private sealed class DisplaySelectionFetcher
    {
        public HttpClient client;

        public string root;

        public CancellationToken
    ct;

        public Guid identity;

        /// <summary>
        /// GetStringAsync throws on a non-success status. A response body of "null" deserializes to
        /// null.
        /// </summary>
        internal async Task<DisplayMeetSelection?> FetchSelectionAsync(string     target) { return JsonSerializer.
        Deserialize<DisplayMeetSelection>
        (await client.GetStringAsync        (root + "displaymeetselection_get_v1.nxscript?display=" + Uri.EscapeDataString(target), ct)); }
        internal Guid GetMeetScopeId(DisplayMeetSelectionItem     m) { return BeaconHistorySample.

        ScopeId(     identity, "meet", m.MeetId)    ; }
    }

    private sealed class ServerProbe
    {
        public int portNumber;

    public MainForm owner;

    public string serverPort;

    public HashSet<string> verifiedEndpoints;

    public SemaphoreSlim probes;

    public HttpClient client;

    internal bool IsUnverified(string address) => !verifiedEndpoints.Contains($"{address}:{portNumber}");

        internal async Task<DiscoveredServer
    ?> ProbeAsync(string address)
    {
        // The semaphore limits how many probes run at once. The finally block releases the slot
        // even when the check throws.
        await probes.WaitAsync();

        try
        {
            return await
            owner.CheckForPelneNoServerAsync
            (client, address, serverPort);
        }
        finally { probes.Release(); }
    }
    }
}
