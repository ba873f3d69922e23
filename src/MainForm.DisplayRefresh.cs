/*
 * Refreshes this form's view of the server's displays in one async pass. It reads the display
 * list, then the universal meet selection, and loads the meet catalog if it is still empty. When
 * beacon-only displays exist, it adds beacon reservations. It then reconciles this computer's
 * monitor preferences with the displays that are still available and updates the UI and status
 * line. The displayRefreshInProgress flag and the server address and identity captured at the
 * start tie the steps together, so results from a server the user has since left are never
 * applied.
 */
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorneVex;

public partial class MainForm : Form
{
    private async Task RefreshDisplayAssignmentsAsync(bool showNormalStatus = false)
    {
        // Returns without doing anything while disconnected, without an address, or while another
        // refresh is still awaiting. This keeps overlapping calls from interleaving their list
        // rebuilds.
        if (!this.server.Connected || string.IsNullOrWhiteSpace(this.server.IPAddress) || this.displayRefreshInProgress)
        {
            return;
        }

        displayRefreshInProgress = true;
        // These snapshots are compared at the apply step, because the user may switch or drop the
        // server during the awaits below.
        var serverAddressAtStart = server.IPAddress;
        var serverIdentityAtStart = selectedServerIdentity;
        btnChangeAssignment.Enabled = false;
        // Names the request or phase in progress, so the catch block can report where a failure
        // happened.
        var refreshStep = "display list (displayoperations_list_v1.nxscript)";
        try
        {
            var port = txtPort.Text.Trim();
            var baseUrl = $"http://{this.server.IPAddress}:{port}/{SiteRoutes.ApiFolder(this.ServerScriptFolder)}/";
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

            // The millisecond timestamp gives each request a distinct URL.
            var json = await client.GetStringAsync(baseUrl + "displayoperations_list_v1.nxscript?hidden=1&t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var response = JsonSerializer.Deserialize<DisplayListResponse>(json);
            // A null body and a body with Ok false both throw, and the catch below reports them as
            // a failure of the current step.
            if (response?.Ok != true)
            {
                throw new InvalidOperationException("The server did not return a valid display list.");
            }

            refreshStep = "shared meet selection (displaymeetselection_get_v1.nxscript)";
            var meetSelectionJson = await client.GetStringAsync(baseUrl + "displaymeetselection_get_v1.nxscript?display=universal&t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var meetSelection = JsonSerializer.Deserialize<DisplayMeetSelection>(meetSelectionJson);
            if (meetSelection?.Ok != true)
            {
                throw new InvalidOperationException("The server did not return the universal meet selection.");
            }

            universalMeetSelection = meetSelection;
            // The catalog is fetched only while empty, so once filled this method does not reload
            // it. A response without Ok leaves it empty without throwing, and the next refresh
            // tries again.
            if (universalMeetCatalog.Count == 0)
            {
                refreshStep = "meet catalog (meetlist_v1.nxscript)";
                var meetListJson = await client.GetStringAsync(baseUrl + "meetlist_v1.nxscript?t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                var meetList = JsonSerializer.Deserialize<MeetCatalogResponse>(meetListJson);
                if (meetList?.Ok == true)
                {
                    universalMeetCatalog.Clear();
                    // Meets with a blank MeetId are dropped.
                    universalMeetCatalog.AddRange(meetList.Meets.Where(item => !string.IsNullOrWhiteSpace(item.MeetId)));
                }
            }

            // Reservations are read only when a server identity is selected and at least one
            // listed display is beacon-only.
            if (selectedServerIdentity != Guid.Empty &&
                response.Displays.Any(d => d.IsBeaconOnly))
            {
                try
                {
                    using var request = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["action"] = "list",
                        ["serverId"] = selectedServerIdentity.ToString("D")
                    });
                    using var reservationResponse = await client.PostAsync(
                        baseUrl + "beacondisplay_retire_v1.nxscript",
                        request);
                    using var document = JsonDocument.Parse(await reservationResponse.Content.ReadAsStringAsync());
                    var root = document.RootElement;
                    // Reservation data is used only if the HTTP status, the ok flag and the
                    // returned serverId all agree with the identity captured at the start.
                    // Otherwise the displays keep their reservation fields unchanged.
                    if (reservationResponse.IsSuccessStatusCode &&
                        root.GetProperty("ok").GetBoolean() &&
                        Guid.TryParse(root.GetProperty("serverId").GetString(), out var reservationServer) &&
                        reservationServer == serverIdentityAtStart)
                    {
                        foreach (var reservation in root.GetProperty("displays").EnumerateArray())
                        {
                            // Retired reservations are skipped, so they never mark a display as
                            // reserved.
                            if (reservation.GetProperty("retired").GetBoolean())
                            {
                                continue;
                            }

                            // Matching here uses exact string equality on DisplayId.
                            var display = response.Displays.FirstOrDefault(d =>
                                d.DisplayId == reservation.GetProperty("displayId").GetString());
                            if (display != null)
                            {
                                display.ReservationKnown = true;
                                // A null beaconId is stored as an empty string.
                                display.ReservedBeaconId = reservation.GetProperty("beaconId").GetString() ?? "";
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
                {
                    // Reservation reads are defensive.
                }
            }

            // Applies the results only if the form is still connected to the same address and
            // identity as at the start. Otherwise everything fetched is discarded without a status
            // message.
            if (!(!this.server.Connected || this.server.IPAddress != serverAddressAtStart || this.selectedServerIdentity != serverIdentityAtStart))
            {
                // The beacon tab receives every listed display, including hidden and deleted ones.
                this.UpdateBeaconDisplayTab(response.Displays.OrderBy(d => d, DisplayAssignmentComparer.Instance));
                refreshStep = "local monitor preferences";

                // Captured before availableDisplays is rebuilt, so UpdateAssignedDisplayUi can
                // restore the selection. It is empty when nothing is selected.
                var selectedDisplayId = (this.assignedDisplayList.SelectedItem as AssignedDisplayListItem)?.Display.DisplayId ?? "";

                this.availableDisplays.Clear();
                // Only displays that are neither hidden nor deleted can be assigned.
                this.availableDisplays.AddRange(response.Displays.Where(d => !d.Hidden && !d.Deleted)
                    .OrderBy(display => display, DisplayAssignmentComparer.Instance));
                // Monitor preferences are local to this computer. Server discovery is used below
                // only for one-time recovery of older assignments that never existed on the PC.
                var preferenceDataChanged = "";
                // Preferences load once per form instance. An existing local file always wins, and
                // the server copy is consulted only when no local file exists.
                if (!localDisplayPreferencesLoaded)
                {
                    deviceDisplayAssignments.Clear();
                    if (LocalDisplayPreferences.Exists)
                    {
                        deviceDisplayAssignments.AddRange(LocalDisplayPreferences.Load());
                    }
                    else
                    {
                        refreshStep = "monitor preferences (deviceassignments_get_v1.nxscript)";
                        var deviceJson = await client.GetStringAsync(baseUrl + "deviceassignments_get_v1.nxscript?device=" +
                            Uri.EscapeDataString(this.deviceId) + "&t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        var deviceResponse = JsonSerializer.Deserialize<DeviceAssignmentsResponse>(deviceJson);
                        if (deviceResponse?.Ok == true && deviceResponse.Found && !string.IsNullOrWhiteSpace(deviceResponse.EncodedAssignments))
                        {
                            var decoded = DecodeText(deviceResponse.EncodedAssignments);
                            deviceDisplayAssignments.AddRange(JsonSerializer.Deserialize<List<DeviceDisplayAssignment>>(decoded) ?? new());
                        }

                        // Saved even when the server had nothing, so later refreshes find a local
                        // file and skip the server lookup.
                        LocalDisplayPreferences.Save(deviceDisplayAssignments);
                    }

                    localDisplayPreferencesLoaded = true;
                }

                refreshStep = "applying display list and monitor preferences";
                var beforeCleanupCount = deviceDisplayAssignments.Count;
                // Keeps bindings whose id is non-blank and matches an available display regardless
                // of case, and only the first binding per id. Example: bindings "A", "a" and "X",
                // where X is deleted, leave just "A", so the count goes from 3 to 1.
                var cleanedAssignments = deviceDisplayAssignments
                    .Where(binding =>
                        !string.IsNullOrWhiteSpace(binding.DisplayId) &&
                        availableDisplays.Any(display => string.Equals(display.DisplayId, binding.DisplayId, StringComparison.OrdinalIgnoreCase)))
                    .GroupBy(binding => binding.DisplayId, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();
                // Filtering can only remove entries, so a count change is enough to detect a
                // cleanup and trigger a rewrite and save.
                if (cleanedAssignments.Count != beforeCleanupCount)
                {
                    preferenceDataChanged = "One or more deleted, duplicate, or invalid monitor preferences were removed.";
                    deviceDisplayAssignments.Clear();
                    deviceDisplayAssignments.AddRange(cleanedAssignments);
                    await SaveDeviceDisplayPreferencesAsync();
                }
                this.UpdateAssignedDisplayUi(selectedDisplayId);
                this.UpdateUniversalMeetUi();
                // Given the current status text, the feedback object returns a message to show or
                // null.
                var refreshSucceeded = this.displayRefreshFeedback.Success(lblStatus.Text);
                // Status priority is the cleanup notice first, then the feedback message, then the
                // ordinary messages, which appear only when showNormalStatus is true.
                if (!string.IsNullOrWhiteSpace(preferenceDataChanged))
                {
                    this.UpdateStatus(preferenceDataChanged);
                }
                else if (refreshSucceeded != null)
                {
                    this.UpdateStatus(refreshSucceeded);
                }
                else if (showNormalStatus && response.Displays.Count == 0)
                {
                    this.UpdateStatus("No configured displays are registered on this server.");
                }
                else if (showNormalStatus && this.assignedDisplay != null)
                {
                    // Any open board window picks the "active" wording.
                    var hasOpenWindow = this.displayWindows.Values.Any(DisplayWindowManager.IsWindowOpen);
                    this.UpdateStatus(hasOpenWindow ? "Connected. A configured board window is active." :
                        "Connected. Configured displays are synchronized with the server.");
                }
                else if (showNormalStatus)
                {
                    this.UpdateStatus("Select a configured display.");
                }
            }
        }
        catch (Exception ex)
        {
            // Every exception ends here, including the ones thrown for invalid responses, and is
            // reported together with the step that was running.
            this.UpdateStatus(this.displayRefreshFeedback.Failure(refreshStep, ex));
        }
        finally
        {
            // Runs on success, failure and discarded results alike, so the guard is always
            // released and the button is always re-enabled.
            displayRefreshInProgress = false;
            btnChangeAssignment.Enabled = true;
        }
    }
}
