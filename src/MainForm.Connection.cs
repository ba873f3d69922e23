/*
 * Connects the form to a display server over HTTP and keeps that session alive.
 * ConnectToServerAsync validates the address and port, tests the server, and commits the session.
 * It then registers the device, starts the heartbeat timer and loads display assignments.
 * Heartbeat failures are counted by RecordHeartbeatFailure, which hands off to ScheduleReconnect;
 * the reconnect timer's tick calls ConnectToServerAsync(true) again, which only accepts a server
 * whose identity matches the saved one. The methods share server.Connected,
 * selectedServerIdentity, connectionAttemptInProgress and the timers, and each step re-checks that
 * state after an await before acting. The file also fills the assigned-display and monitor lists
 * and builds the tray icon menu.
 */
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorneVex
{
    partial class MainForm
    {
        /// <summary>
        /// Returns true only when a session was committed. With automatic set it reuses the saved
        /// address and port and must find the server with the saved identity; otherwise it reads
        /// the text boxes. Returns false without doing anything while another attempt is running.
        /// </summary>
        private async Task<bool> ConnectToServerAsync(bool automatic)
        {
            if (connectionAttemptInProgress)
            {
                return false;
            }

            // Automatic attempts ignore whatever is currently typed in the boxes and use the last
            // saved connection.
            string serverAddress = automatic
                ? Settings.Default.LastServerAddress
                : txtServerAddress.Text.Trim();

            string serverPort = automatic
                ? Settings.Default.LastServerPort
                : txtPort.Text.Trim();

            if (string.IsNullOrWhiteSpace(serverAddress))
            {
                UpdateStatus("Please enter a server address.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(serverPort))
            {
                UpdateStatus("Please enter a server port.");
                return false;
            }

            // Rejects non-numeric text and anything outside 1–65535, so "0" or "70000" both stop
            // here before any UI is disabled.
            if (!int.TryParse(serverPort, out int portNumber)
                || portNumber < 1
                || portNumber > 65535)
            {
                UpdateStatus("Please enter a valid server port.");
                return false;
            }

            string folder = SiteRoutes.ApiFolder(ServerScriptFolder);

            // The t query value is the current Unix time in milliseconds, so each attempt requests
            // a different URL.
            string serverUrl =
                $"http://{serverAddress}:{serverPort}/{folder}/display_list_v1.nxscript?t=" +
                $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

            // From here to the try block the old session is torn down and the inputs are locked.
            // The finally block below re-enables these controls on every exit path once this point
            // is passed.
            btnConnect.Enabled = false;
            reconnectTimer.Stop();
            deviceHeartbeatTimer.Stop();
            btnSearch.Enabled = false;
            server.Connected = false;
            HideConnectedDisplays();
            txtServerAddress.Enabled = txtPort.Enabled = lstServers.Enabled = false;
            // Setting this before the first await is what makes the reentry check at the top
            // effective. It also makes RecordHeartbeatFailure ignore failures while the attempt
            // runs.
            connectionAttemptInProgress = true;
            SetConnectionState(automatic ? CompanionConnectionState.Reconnecting : CompanionConnectionState.Connecting);
            UpdateStatus((automatic ? "Reconnecting to " : "Testing connection to ") + serverAddress + "...");

            bool connected = false;

            try
            {
                if (automatic)
                {
                    // Without a saved identity there is nothing to match a rediscovered server
                    // against, so automatic reconnection is switched off rather than retried.
                    if (selectedServerIdentity == Guid.Empty)
                    {
                        reconnectEnabled = false;
                        SetDisconnected();
                        UpdateStatus("Select your server and click Connect once to save its permanent identity for automatic reconnection.");
                        return false;
                    }

                    UpdateStatus("Looking for the selected server by its permanent ID…");

                    // The probe client is shared by every candidate check inside FindAsync and is
                    // disposed once the search ends.
                    using (HttpClient probeClient = CreateProbeClient())
                    {
                        // FindAsync receives the wanted identity, the last known address, local
                        // candidate addresses and a delegate that reports the identity found at
                        // one address. A null result means no candidate matched.
                        string resolvedAddress = await ServerRediscovery.FindAsync(selectedServerIdentity, serverAddress, LocalCandidateAddresses(), async (string address, CancellationToken token) => (await ServerSetupCheck.CheckAsync(probeClient, new UtilityServer(address, portNumber, ServerScriptFolder, address), token)).Identity, connectionLifetime.Token);
                        if (resolvedAddress == null)
                        {
                            ScheduleReconnect();
                            return false;
                        }

                        // The server may have moved, for example to a new DHCP address. The URL is
                        // rebuilt so the test below goes to the resolved address.
                        serverAddress = resolvedAddress;
                        serverUrl = $"http://{serverAddress}:{serverPort}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/display_list_v1.nxscript";
                    }
                }

                // Runs for manual attempts too. Its identity is what gets saved as the permanent
                // identity when the connection succeeds.
                ServerSetupResult setup = await ServerSetupCheck.CheckAsync(new UtilityServer(serverAddress, portNumber, ServerScriptFolder, serverAddress), connectionLifetime.Token);
                // Guards against a different server answering at the remembered address. Such a
                // server is never adopted; the attempt waits and retries instead.
                if (automatic && setup.Identity != selectedServerIdentity)
                {
                    ScheduleReconnect();
                    return false;
                }

                // The 3-second timeout surfaces as TaskCanceledException, which is reported below
                // as a timeout.
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                using (HttpResponseMessage response = await client.GetAsync(serverUrl, connectionLifetime.Token))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        string content = await response.Content.ReadAsStringAsync();
                        bool jsonSuccess = false;

                        try
                        {
                            using JsonDocument doc = JsonDocument.Parse(content);

                            // Success requires a JSON object whose "ok" property is true. A
                            // non-boolean "ok" makes GetBoolean throw InvalidOperationException,
                            // which the general handler below reports as an unexpected error.
                            jsonSuccess =
                                doc.RootElement.TryGetProperty("ok", out JsonElement okValue) &&
                                okValue.GetBoolean();
                        }
                        catch (JsonException)
                        {
                            // The response is someone else's web server or an unrelated JSON response.
                        }

                        if (jsonSuccess)
                        {
                            // The form may have closed, or shutdown may have started, during the
                            // awaits above. Returning here avoids writing to disposed controls or
                            // saving settings for an abandoned session.
                            if (IsDisposed || connectionLifetime.IsCancellationRequested)
                            {
                                return false;
                            }

                            // Session state is committed in one block. Resetting both counters
                            // means the next failure sequence starts from a 5-unit reconnect delay
                            // again.
                            selectedServerIdentity = setup.Identity;
                            txtServerAddress.Text = serverAddress;
                            txtPort.Text = serverPort;
                            server.IPAddress = serverAddress;
                            server.Connected = true;
                            connected = true;
                            heartbeatFailureCount = 0;
                            reconnectAttempt = 0;
                            reconnectTimer.Stop();
                            // A first-run test connection does not arm automatic reconnection and
                            // is not saved below.
                            reconnectEnabled = !firstRunTest;
                            SetConnectionState(CompanionConnectionState.Connected);

                            // Persist a believed-good connection only after every connection step succeeds.
                            // Automatic connections also persist successful recovery to a new DHCP address.
                            if (!firstRunTest)
                            {
                                Settings.Default.LastServerAddress = serverAddress;
                                Settings.Default.LastServerPort = serverPort;
                                // Stored in "D" format (hyphenated). An empty identity is stored
                                // as an empty string rather than the all-zero GUID text.
                                Settings.Default.LastServerIdentity = selectedServerIdentity == Guid.Empty ? "" : selectedServerIdentity.ToString("D");
                                Settings.Default.Save();
                            }

                            string computerName = await GetSelectedOrResolvedComputerNameAsync(serverAddress);

                            ShowConnectedDisplays(computerName, serverAddress);
                            UpdateStatus("Connected to NexusDB");

                            // These run in order: registration first, then the first heartbeat,
                            // which can re-register if the local address changed, then the display
                            // refresh. The session is already marked connected, so each of them
                            // proceeds.
                            await RegisterDeviceAsync();
                            await StartDeviceHeartbeatAsync();
                            await RefreshDisplayAssignmentsAsync(true);
                            // The setup warning is shown only for manual, non-test connections, so
                            // an automatic reconnect never blocks on a modal box.
                            if (!automatic && !firstRunTest && !setup.Ready)
                            {
                                MessageBox.Show(this, setup.Problem + "\r\n\r\nThe server connection remains available for ordinary displays and controls.", "Beacon Server Setup Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                        else
                        {
                            SetDisconnected();
                            UpdateStatus("The server responded, but PelneNo server components are unavailable.");
                        }
                    }
                    else
                    {
                        SetDisconnected();
                        UpdateStatus($"NexusDB returned: {(int)response.StatusCode} {response.ReasonPhrase}");
                    }
                }
            }
            catch (OperationCanceledException) when (connectionLifetime.IsCancellationRequested)
            {
                return false;
            }
            catch (TaskCanceledException)
            {
                SetDisconnected();
                UpdateStatus("Connection timed out. Check the server address and port.");
            }
            catch (HttpRequestException ex)
            {
                SetDisconnected();
                UpdateStatus("Unable to connect: " + ex.Message);
            }
            catch (Exception ex)
            {
                SetDisconnected();
                UpdateStatus("Unexpected error: " + ex.Message);
            }
            finally
            {
                // The guard keeps a closed form's controls untouched. The in-progress flag is
                // cleared regardless, so a later attempt is not blocked.
                if (!IsDisposed)
                {
                    btnConnect.Enabled = btnSearch.Enabled = true;
                    txtServerAddress.Enabled = txtPort.Enabled = lstServers.Enabled = true;
                }
                connectionAttemptInProgress = false;
            }

            // Early returns inside the try skip this block. The rediscovery and identity-mismatch
            // paths schedule their own retry, and the missing-identity path has disabled
            // reconnection.
            if (!connected && automatic && reconnectEnabled)
            {
                ScheduleReconnect();
            }

            // New Beacons are offered once the attempt has ended, so the modal offer does not hold
            // up heartbeat handling.
            if (connected)
            {
                // Runs after the finally has cleared connectionAttemptInProgress, so heartbeats
                // are processed normally while the offer is open.
                await OfferNewBeaconsAsync();
            }

            return connected;
        }

        /// <summary>
        /// Ends the session without arming any retry. Callers that want automatic recovery use
        /// ScheduleReconnect instead.
        /// </summary>
        private void SetDisconnected()
        {
            deviceHeartbeatTimer.Stop();
            server.Connected = false;
            SetConnectionState(CompanionConnectionState.Disconnected);
            HideConnectedDisplays();
        }

        /// <summary>
        /// Tears down the session like SetDisconnected and arms the retry timer with a growing
        /// delay. Does nothing once the form is disposed or shutting down.
        /// </summary>
        private void ScheduleReconnect()
        {
            if (IsDisposed || connectionLifetime.IsCancellationRequested)
            {
                return;
            }

            deviceHeartbeatTimer.Stop();
            server.Connected = false;
            HideConnectedDisplays();
            SetConnectionState(CompanionConnectionState.Reconnecting);
            reconnectAttempt++;
            // Linear backoff capped at 30000: attempt 1 waits 5000, attempt 2 waits 10000, and
            // attempt 6 and every later attempt wait 30000. The counter is reset only by a
            // successful connection.
            reconnectTimer.Interval = Math.Min(30000, 5000 * Math.Max(1, reconnectAttempt));
            reconnectTimer.Start();
            UpdateStatus("Selected server unavailable. Companion will search again automatically; another server will not be selected.");
        }

        private async void ReconnectTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so the timer cannot fire again while the awaited attempt is still
            // running. The attempt restarts it through ScheduleReconnect if it fails.
            reconnectTimer.Stop();
            await ConnectToServerAsync(true);
        }

        /// <summary>
        /// Prefers the name already shown for the selected list entry when its address matches
        /// case-insensitively. Otherwise the name is looked up for the address.
        /// </summary>
        private async Task<string> GetSelectedOrResolvedComputerNameAsync(string serverAddress)
        {
            DiscoveredServer selected = lstServers.SelectedItem as DiscoveredServer;

            if (selected != null &&
                string.Equals(
                    selected.Address,
                    serverAddress,
                    StringComparison.OrdinalIgnoreCase))
            {
                return selected.ComputerName;
            }

            return await ResolveComputerNameAsync(serverAddress);
        }

        private async void btnSearch_Click(object sender, EventArgs e)
        {
            await SearchNetworkAsync();
        }

        private void lstServers_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Discovered entries fill both address and port. Plain text entries fill only the
            // address and leave the port unchanged.
            if (lstServers.SelectedItem is DiscoveredServer server)
            {
                txtServerAddress.Text = server.Address;
                txtPort.Text = server.Port;
                return;
            }

            string selected = lstServers.SelectedItem?.ToString();

            if (string.IsNullOrWhiteSpace(selected))
            {
                return;
            }

            // Remove the computer name prefix.
            int separatorIndex = selected.LastIndexOf(" — ", StringComparison.Ordinal);

            txtServerAddress.Text = separatorIndex >= 0
                ? selected.Substring(separatorIndex + 3)
                : selected;
        }

        /// <summary>
        /// Announces this device to the connected server. On success it records the local IPv4
        /// address it registered with, which the heartbeat later compares against.
        /// </summary>
        private async Task RegisterDeviceAsync()
        {
            // Registration needs an established session; it is called only after
            // ConnectToServerAsync commits one, or from a heartbeat.
            if (!server.Connected || string.IsNullOrWhiteSpace(server.IPAddress))
            {
                UpdateStatus("Cannot register display until connected to a NexusDB server.");
                return;
            }

            string serverPort = txtPort.Text.Trim();
            string computerName = Environment.MachineName;
            // "Unknown" is sent when no local IPv4 address is found. If that stays unchanged
            // between heartbeats, no re-registration is triggered.
            string localIp = GetLocalIPv4Address() ?? "Unknown";
            string version = Application.ProductVersion;
            long seen = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Free-text values go through EncodeText before URL escaping, so the server receives
            // them in URL-safe base64 form.
            string url =
                $"http://{server.IPAddress}:{serverPort}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/" +
                "deviceregister_v1.nxscript?" +
                "device=" + Uri.EscapeDataString(deviceId) +
                "&computer=" + Uri.EscapeDataString(EncodeText(computerName)) +
                "&ip=" + Uri.EscapeDataString(localIp) +
                "&version=" + Uri.EscapeDataString(EncodeText(version)) +
                "&role=" + Uri.EscapeDataString(CompanionRoleOptions.ToToken(operatingRole)) +
                // Registration intentionally does not claim these capabilities.
                "&display=" +
                "&event=" +
                $"&seen={seen}";

			try
            {
                using HttpClient client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(3);

                using HttpResponseMessage response = await client.GetAsync(url);

                // The body is read and parsed even for error status codes. Success still requires
                // both a success status and "ok" being true.
                string content = await response.Content.ReadAsStringAsync();
                bool registerJsonSuccess = false;

                try
                {
                    using JsonDocument doc = JsonDocument.Parse(content);

                    registerJsonSuccess =
                        response.IsSuccessStatusCode &&
                        doc.RootElement.TryGetProperty("ok", out JsonElement okValue) &&
                        okValue.GetBoolean();
                }
                catch (JsonException)
                {
                    // The response is someone else's web server or an unrelated JSON response.
                }

                // registeredLocalIp changes only here. A failed registration keeps the previous
                // value, so the heartbeat's address comparison keeps triggering retries.
                if (registerJsonSuccess)
                {
                    registeredLocalIp = localIp;
                    UpdateStatus("Registered this device (" + localIp + ")");
                }
                else
                {
                    UpdateStatus($"Registration failed: server returned {(int)response.StatusCode} {response.ReasonPhrase}. Companion will retry through heartbeat recovery.");
                }
            }
            catch (TaskCanceledException)
            {
                UpdateStatus("Registration timed out. Companion remains open and will retry after reconnection.");
            }
            catch (HttpRequestException ex)
            {
                UpdateStatus("Display registration failed: " + ex.Message + ". Companion remains running.");
            }
            catch (Exception ex)
            {
                UpdateStatus("Unexpected display registration error: " + ex.Message + ". Companion remains running.");
            }
        }

        /// <summary>
        /// Sends one heartbeat immediately and starts the timer only if the session survived it.
        /// During a connection attempt a failed first heartbeat is not counted, because
        /// RecordHeartbeatFailure returns early while an attempt is in progress.
        /// </summary>
        private async Task StartDeviceHeartbeatAsync()
        {
            await SendDeviceHeartbeatAsync();

            if (server.Connected)
            {
                deviceHeartbeatTimer.Start();
            }
        }

        private async void DeviceHeartbeatTimer_Tick(object sender, EventArgs e)
        {
            await SendDeviceHeartbeatAsync();

            // The counter is compared against 1, so a refresh follows every tick that leaves the
            // connection up, and the counter returns to zero each time.
            if (server.Connected && ++heartbeatsSinceDisplayRefresh >= 1)
            {
                heartbeatsSinceDisplayRefresh = 0;
                await RefreshDisplayAssignmentsAsync(false);
            }
        }

        /// <summary>
        /// Confirms the server's identity when one is known, then reports the device as alive. A
        /// success clears the failure count; each failure is passed to RecordHeartbeatFailure.
        /// Every await is followed by a check that the session it began with is still current.
        /// </summary>
        private async Task SendDeviceHeartbeatAsync()
        {
            // Never allow a slow older heartbeat to overlap the next tick.
            if (deviceHeartbeatInProgress)
            {
                return;
            }

            if (!server.Connected || string.IsNullOrWhiteSpace(server.IPAddress))
            {
                return;
            }

            deviceHeartbeatInProgress = true;
            // The first heartbeat runs inside the attempt that made the session; only an attempt
            // that starts later replaces it.
            bool startedInAttempt = connectionAttemptInProgress;
            try
            {
                string serverPort = txtPort.Text.Trim();

                if (selectedServerIdentity != Guid.Empty)
                {
                    // The identity and address are snapshotted so the check below can detect a
                    // reconnect to another address, or another identity, during the await.
                    Guid checkingIdentity = selectedServerIdentity;
                    string checkingAddress = server.IPAddress;
                    // int.Parse throws on an unparsable port box. The catch below turns that into
                    // a recorded heartbeat failure.
                    ServerSetupResult setup = await ServerSetupCheck.CheckAsync(new UtilityServer(server.IPAddress, int.Parse(serverPort), ServerScriptFolder, server.IPAddress), connectionLifetime.Token);
                    if (!server.Connected || connectionAttemptInProgress != startedInAttempt || selectedServerIdentity != checkingIdentity || server.IPAddress != checkingAddress)
                    {
                        return;
                    }

                    // A different identity at the same address counts as a failure, the same as an
                    // unreachable server.
                    if (setup.Identity != selectedServerIdentity)
                    {
                        RecordHeartbeatFailure();
                        return;
                    }
                }

                string localIp = GetLocalIPv4Address() ?? "Unknown";
                string version = Application.ProductVersion;
                long seen = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                string url =
                    $"http://{server.IPAddress}:{serverPort}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/" +
                    "deviceheartbeat_v1.nxscript?" +
                    "device=" + Uri.EscapeDataString(deviceId) +
                    "&computer=" + Uri.EscapeDataString(EncodeText(Environment.MachineName)) +
                    "&ip=" + Uri.EscapeDataString(localIp) +
                    "&version=" + Uri.EscapeDataString(EncodeText(version)) +
                    "&role=" + Uri.EscapeDataString(CompanionRoleOptions.ToToken(operatingRole)) +
                    "&liveCapable=1" +
                    "&liveAvailable=1" +
                    $"&seen={seen}";

                using HttpResponseMessage response =
                    await deviceHeartbeatClient.GetAsync(url);

                // Never apply a slow old response if the user disconnected
                // or a manual connection attempt has replaced the session.
                if (!server.Connected || connectionAttemptInProgress != startedInAttempt)
                {
                    return;
                }

                if (!response.IsSuccessStatusCode)
                {
                    RecordHeartbeatFailure();
                    return;
                }

                // Any successful heartbeat clears the count, so only consecutive failures reach
                // the reconnect threshold.
                heartbeatFailureCount = 0;

                // DHCP leases can change between discovery and heartbeat.
                // Re-register when the local address differs from the registered one.
                if (!string.IsNullOrWhiteSpace(registeredLocalIp) &&
                    !string.Equals(registeredLocalIp, localIp, StringComparison.OrdinalIgnoreCase))
                {
                    string previousAddress = registeredLocalIp;

                    await RegisterDeviceAsync();
                    // The message is shown only if RegisterDeviceAsync actually stored the new
                    // address. A failed re-registration leaves the old value, and the next
                    // heartbeat tries again.
                    if (string.Equals(registeredLocalIp, localIp, StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateStatus(
                            $"Network address changed from {previousAddress} to {localIp}. " +
                            "Device registration was updated.");
                    }
                }
            }
            catch (Exception)
            {
                // One missed heartbeat is not enough to discard a working
                // connection. Do not use SetDisconnected() here; that stops
                // the heartbeat timer.
                RecordHeartbeatFailure();
            }
            finally
            {
                deviceHeartbeatInProgress = false;
            }
        }

        /// <summary>
        /// Failures during a connection attempt or shutdown are not counted, since the attempt
        /// itself decides the outcome.
        /// </summary>
        private void RecordHeartbeatFailure()
        {
            if (connectionAttemptInProgress || connectionLifetime.IsCancellationRequested)
            {
                return;
            }

            heartbeatFailureCount++;

            // Example: one failed heartbeat leaves the count at 1 and changes nothing; a second
            // consecutive one reaches 2 and schedules a reconnect. That reconnect stops the
            // heartbeat timer, so counting stops until a new session starts.
            if (heartbeatFailureCount >= 2)
            {
                // Switch to the local recovery state only after more than one failure.
                if (reconnectEnabled && !reconnectTimer.Enabled)
                {
                    ScheduleReconnect();
                }
            }
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes with padding stripped, '+' turned into '-' and '/' into '_'.
        /// For example, "Hi" becomes "SGk=" and then "SGk".
        /// </summary>
        private static string EncodeText(string value)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value))
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>
        /// Used to decode each entry of a display's HiddenEvents array.
        /// </summary>
        private static string DecodeText(string value) => DisplayAssignment.DecodeSharedText(value, "[]");

        /// <summary>
        /// Rebuilds availableDisplays and deviceDisplayAssignments from the server's response,
        /// merged with this computer's locally saved assignments. On any unsuccessful response both
        /// lists are emptied and the assignment UI is cleared.
        /// </summary>
        private async Task LoadAvailableDisplaysAsync(bool showNormalStatus = true)
        {
            string serverPort = txtPort.Text.Trim();

            string url =
                $"http://{server.IPAddress}:{serverPort}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/" +
                $"displaylists_v1.nxscript?device={Uri.EscapeDataString(deviceId)}";

            try
            {
                using HttpClient client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(3);

                using HttpResponseMessage response =
                    await client.GetAsync(url);

                string content = await response.Content.ReadAsStringAsync();

                bool jsonSuccess = false;
                string errorCode = "";

                try
                {
                    using JsonDocument doc = JsonDocument.Parse(content);

                    if (response.IsSuccessStatusCode &&
                        doc.RootElement.TryGetProperty(
                            "ok",
                            out JsonElement okValue))
                    {
                        jsonSuccess = okValue.GetBoolean();
                    }

                    if (doc.RootElement.TryGetProperty(
                        "error",
                        out JsonElement errorValue))
                    {
                        // The server's error code, when present, replaces the HTTP status in the
                        // failure message. It is read even when the status is a success.
                        errorCode = errorValue.GetString() ?? "";
                    }
                }
                catch (JsonException)
                {
                    // The response was not our JSON API response.
                }

                if (!jsonSuccess)
                {
                    string message = string.IsNullOrWhiteSpace(errorCode)
                        ? $"Failed to load displays: {(int)response.StatusCode} {response.ReasonPhrase}"
                        : $"Failed to load displays: {errorCode}";

                    // Both lists are cleared before the UI update, so the rebuilt list comes out
                    // empty. The selection fields are reset after it.
                    deviceDisplayAssignments.Clear();
                    availableDisplays.Clear();
                    UpdateAssignedDisplayUi();
                    selectedAssignedDisplayId = "";
                    assignedDisplay = null;
                    btnOpenAssignedDisplay.Enabled = false;
                    removeAssignedDisplayButton.Enabled = false;
                    SetConnectedDisplaysText("No Displays Found");

                    UpdateStatus(message);
                    return;
                }

                string json = ExtractJsonObjectField(content, "json");
                string nodesJson = ExtractJsonFieldValue(json, "nodes");
                string assignmentsJson = ExtractJsonFieldValue(json, "assignments");

                availableDisplays.Clear();
                deviceDisplayAssignments.Clear();

                // Local entries for this device go in first. The duplicate check below then skips
                // any server assignment for the same DisplayId, so the local copy wins.
                if (LocalDisplayPreferences.TryLoad(out List<DeviceDisplayAssignment> local))
                {
                    deviceDisplayAssignments.AddRange(local.Where(item => string.Equals(item.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)));
                }

                // Counts only server assignments actually added. It supplies the index given to
                // entries whose key is in localPreferenceKeys.
                int currentAssignmentIndex = 0;

                if (!string.IsNullOrWhiteSpace(assignmentsJson)
                    && assignmentsJson != "[]")
                {
                    foreach (string assignmentObject in SplitJsonArray(assignmentsJson))
                    {
                        DeviceDisplayAssignment assignment =
                            new DeviceDisplayAssignment();

                        assignment.AssignmentId =
                            ExtractJsonFieldValue(assignmentObject, "AssignmentId");

                        assignment.DeviceId =
                            ExtractJsonFieldValue(assignmentObject, "DeviceId");

                        assignment.DisplayId =
                            ExtractJsonFieldValue(assignmentObject, "DisplayId");

                        assignment.MonitorDeviceName =
                            ExtractJsonFieldValue(assignmentObject, "MonitorDeviceName");
                        // An empty monitor name means the server has no choice on record. The
                        // assignment is flagged as automatic and placed on the primary screen, or
                        // given an empty name if there is none.
                        if (string.IsNullOrWhiteSpace(assignment.MonitorDeviceName))
                        {
                            assignment.AutomaticMonitorChoice = true;
                            assignment.MonitorDeviceName = Screen.PrimaryScreen?.DeviceName ?? "";
                        }

                        string localIndex =
                            ExtractJsonFieldValue(assignmentObject, "CurrentAssignment");
                        // The key is DeviceId, a newline, then DisplayId. For a matching key the
                        // server's index is replaced: after two assignments have been added, the
                        // next matching one gets 3.
                        if (localPreferenceKeys.Contains(
                            assignment.DeviceId + "\n" + assignment.DisplayId))
                        {
                            localIndex = (currentAssignmentIndex + 1)
                                .ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }

                        if (int.TryParse(
                            localIndex,
                            out int parsedAssignmentIndex))
                        {
                            assignment.CurrentAssignment = parsedAssignmentIndex;
                        }

                        string color =
                            ExtractJsonFieldValue(assignmentObject, "PrimaryColor");

                        if (!string.IsNullOrWhiteSpace(color))
                        {
                            try
                            {
                                // FromHtml accepts forms such as "#RRGGBB" or named colours. Any
                                // text it rejects leaves PrimaryColor at its default.
                                assignment.PrimaryColor =
                                    System.Drawing.ColorTranslator.FromHtml(color);
                            }
                            catch
                            {
                                // Ignore invalid colours.
                            }
                        }

                        if (assignment.IsValid)
                        {
                            if (!deviceDisplayAssignments.Any(item => string.Equals(item.DisplayId, assignment.DisplayId, StringComparison.OrdinalIgnoreCase)))
                            {
                                deviceDisplayAssignments.Add(assignment);
                                currentAssignmentIndex++;
                            }
                            // Runs for every valid assignment, including duplicates skipped just
                            // above.
                            savedMonitorChoiceKeys.Remove(assignment.DeviceId + "\n" + assignment.DisplayId);
                        }
                    }
                }

                List<ConnectedDisplayComputer> currentDisplays = ParseConnectedDisplayComputers(content);

                ShowConnectedDisplays(currentDisplays);

                if (!string.IsNullOrWhiteSpace(nodesJson)
                    && nodesJson != "[]")
                {
                    foreach (string objectText in SplitJsonArray(nodesJson))
                    {
                        // The constructor argument depends on whether the script folder is
                        // "Testing", compared case-insensitively.
                        DisplayAssignment display = new DisplayAssignment(string.Equals(ServerScriptFolder, "Testing", StringComparison.OrdinalIgnoreCase) ? "PelneNoV1Testing" : "PelneNoV1")
                        {
                            ServerAddress = server.IPAddress,
                            ServerPort = int.Parse(serverPort),
                            ServerFolderName = ServerScriptFolder,
                            DisplayId = ExtractJsonFieldValue(objectText, "DisplayId"),
                            DisplayName = ExtractJsonFieldValue(objectText, "DisplayName"),
                            ComputerName = ExtractJsonFieldValue(objectText, "ComputerName"),
                            NodeName = ExtractJsonFieldValue(objectText, "NodeName"),
                            DisplayType = ExtractJsonFieldValue(objectText, "DisplayType")
                        };

                        string displayState =
                            ExtractJsonFieldValue(objectText, "DisplayState");

                        if (!string.IsNullOrWhiteSpace(displayState))
                        {
                            display.DisplayState = displayState;
                        }
                        string state = display.DisplayState;
                        // Displays in any of these three states are parsed but not added to the
                        // list below.
                        bool archived = state == "Ended" || state == "Cancelled"
                            || state == "Cancelled before starting";

                        // Compares the display's own DeviceId with this device's id, ignoring
                        // case.
                        if (string.Equals(
                            display.DeviceId,
                            deviceId,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            display.AssociatedWithThisDevice = true;
                        }

                        string hiddenEvents = ExtractJsonFieldValue(objectText, "HiddenEvents");
                        if (!string.IsNullOrWhiteSpace(hiddenEvents) && hiddenEvents != "[]")
                        {
                            display.HiddenEvents.AddRange(SplitJsonArray(hiddenEvents).Select(DecodeText));
                        }

                        string associatedBoard =
                            ExtractJsonFieldValue(objectText, "AssociatedBoardType");

                        if (!string.IsNullOrWhiteSpace(associatedBoard))
                        {
                            display.AssociatedBoardType = associatedBoard;
                        }

                        if (display.IsValid && !archived)
                        {
                            availableDisplays.Add(display);
                        }
                    }
                }

                UpdateAssignedDisplayUi();

                // Runs only after a successful load. Preferences are saved afterwards, so the
                // merged local and server assignments are written back locally.
                await LoadServerSubnetAsync();
                await SaveDeviceDisplayPreferencesAsync();

                if (showNormalStatus)
                {
                    UpdateStatus(availableDisplays.Count > 0 ? $"Available displays from NexusDB: {availableDisplays.Count}" : "No displays defined on NexusDB");
                }
            }
            catch (TaskCanceledException)
            {
                UpdateStatus("Loading displays timed out.");
            }
            catch (HttpRequestException ex)
            {
                UpdateStatus("Unable to load displays: " + ex.Message);
            }
            catch (Exception ex)
            {
                UpdateStatus("Unexpected display loading error: " + ex.Message);
            }
        }

        /// <summary>
        /// Refills the assigned-display list and keeps the current choice. The selection comes from
        /// the given id, or else the currently selected item, or else the first openable entry, or
        /// else the first entry; an empty list ends up with index -1.
        /// </summary>
        private void UpdateAssignedDisplayUi(string selectedDisplayId = "")
        {
            if (string.IsNullOrWhiteSpace(selectedDisplayId))
            {
                selectedDisplayId = (assignedDisplayList.SelectedItem as AssignedDisplayListItem)?.Display.DisplayId ?? "";
            }

            // While the flag is set, SelectAssignedDisplay returns early. The list can therefore
            // be cleared and refilled without running the selection logic on partial contents; it
            // is run once explicitly below.
            updatingAssignmentUi = true;
            assignedDisplayList.Items.Clear();

            // Hidden, deleted and beacon-only displays are left out. A display with no stored
            // assignment gets a placeholder on the primary screen.
            foreach (DisplayAssignment display in availableDisplays.Where(d => !d.IsBeaconOnly && !d.Hidden && !d.Deleted))
            {
                DeviceDisplayAssignment assignment = deviceDisplayAssignments.FirstOrDefault(item => string.Equals(item.DisplayId, display.DisplayId, StringComparison.OrdinalIgnoreCase));
                if (assignment == null)
                {
                    assignment = new DeviceDisplayAssignment { DisplayId = display.DisplayId, MonitorDeviceName = Screen.PrimaryScreen?.DeviceName ?? "" };
                }

                assignedDisplayList.Items.Add(new AssignedDisplayListItem { Display = display, Assignment = assignment, CurrentDeviceId = deviceId });
            }

            int selectedIndex = -1;
            for (int i = 0; i < assignedDisplayList.Items.Count; i++)
            {
                AssignedDisplayListItem item = assignedDisplayList.Items[i] as AssignedDisplayListItem;
                if (item != null && string.Equals(item.Display.DisplayId, selectedDisplayId, StringComparison.OrdinalIgnoreCase))
                {
                    selectedIndex = i;
                    break;
                }
            }

            if (selectedIndex < 0)
            {
                for (int i = 0; i < assignedDisplayList.Items.Count; i++)
                {
                    AssignedDisplayListItem item = assignedDisplayList.Items[i] as AssignedDisplayListItem;
                    if (item != null && item.CanOpen)
                    {
                        selectedIndex = i;
                        break;
                    }
                }

                if (selectedIndex < 0 && assignedDisplayList.Items.Count > 0)
                {
                    selectedIndex = 0;
                }
            }

            assignedDisplayList.SelectedIndex = selectedIndex;
            // May be -1 when the list is empty.
            lastSelectableDisplayIndex = selectedIndex;
            assignedDisplay =
                (assignedDisplayList.SelectedItem as AssignedDisplayListItem)?.Display;

            updatingAssignmentUi = false;
            SelectAssignedDisplay();
            btnChangeAssignment.Text = "Add Display";
            companionDisplaysTab.Text = $"Companion Displays ({assignedDisplayList.Items.Count})";
            openAllAssignedDisplaysButton.Enabled = assignedDisplayList.Items.Cast<AssignedDisplayListItem>().Any(item => item.CanOpen);
            UpdateTrayDisplayAction();
        }

        /// <summary>
        /// Applies the selected list item to the buttons and the monitor list. It returns early
        /// while either list is being rebuilt.
        /// </summary>
        private void SelectAssignedDisplay()
        {
            if (updatingAssignmentUi)
            {
                return;
            }

            AssignedDisplayListItem selected =
                assignedDisplayList.SelectedItem as AssignedDisplayListItem;
            // lastSelectableDisplayIndex moves only to items that can be opened, so a non-openable
            // selection keeps the previous value.
            if (selected?.CanOpen ?? false)
            {
                lastSelectableDisplayIndex = assignedDisplayList.SelectedIndex;
            }

            assignedDisplay = selected?.Display;
            btnOpenAssignedDisplay.Enabled = selected != null && universalMeetSelection.Configured;
            editMeetSelectionButton.Enabled = selected != null;
            // "Open Live View" wins when the display is open on another device and live view is
            // available. Otherwise an unconfigured meet selection shows "Select Meet First".
            btnOpenAssignedDisplay.Text =
                selected?.Display.IsOpenOnAnotherDevice(deviceId) == true && selected.Display.Companion.LiveViewAvailable ? "Open Live View" : selected != null && !universalMeetSelection.Configured ? "Select Meet First" : "Open Selected";
            removeAssignedDisplayButton.Enabled = false;

            updatingAssignmentUi = true;
            assignedMonitorList.Items.Clear();

            foreach (Screen screen in Screen.AllScreens)
            {
                // Monitors are numbered from 1 in Screen.AllScreens order. Because the items are
                // added in that same order, the FindIndex result below is also a list index.
                int screenNumber = Array.IndexOf(Screen.AllScreens, screen) + 1;

                assignedMonitorList.Items.Add(
                    new MonitorChoice(screen, screenNumber)
                );
            }

            if (selected != null)
            {
                int monitorIndex = Screen.AllScreens
                    .ToList()
                    .FindIndex(screen =>
                        string.Equals(
                            screen.DeviceName,
                            selected.Assignment.MonitorDeviceName,
                            StringComparison.OrdinalIgnoreCase
                        )
                    );

                // Falls back to the first monitor when the saved device name matches none of the
                // current screens, for example after a monitor is unplugged.
                assignedMonitorList.SelectedIndex =
                    monitorIndex >= 0 ? monitorIndex : 0;
            }

            updatingAssignmentUi = false;

            // Update the owner highlight immediately.
            assignedDisplayList.Invalidate();

            UpdateTrayDisplayAction();
        }

        /// <summary>
        /// Builds the tray menu: restore, open the selected display, display monitor, connection
        /// status and exit. The display and monitor items are form fields, so
        /// UpdateTrayDisplayAction can enable, disable and rename them later.
        /// </summary>
        private NotifyIcon CreateTrayIcon()
        {
            ContextMenuStrip menu = new ContextMenuStrip();

            ToolStripMenuItem openItem =
                new ToolStripMenuItem(
                    "Open PelneNo Companion",
                    null,
                    (_, _) => RestoreFromTray());
            openItem.Font = new Font(
                openItem.Font,
                FontStyle.Bold);

            trayOpenAssignedDisplayItem.Click += async (_, _) =>
            {
                // Reads assignedDisplay when the item is clicked, not when the menu is built, so
                // the current selection is opened.
                DisplayAssignment display =
                    assignedDisplay;

                if (display != null)
                {
                    await OpenAssignedDisplayAsync(
                        display
                    );
                }
            };

            trayOpenMonitorItem.Click += async (_, _) =>
            {
                await OpenServerWindowAsync(
                    "displaymonitor_v1.nxscript",
                    "Display Monitor",
                    new Size(
                        720,
                        520
                    ),
                    true
                );
            };

            ToolStripMenuItem exitItem =
                new ToolStripMenuItem(
                    "Exit PelneNo Companion",
                    null,
                    (_, _) => ExitFromTray());

            menu.Items.Add(openItem);
            menu.Items.Add(trayOpenAssignedDisplayItem);
            menu.Items.Add(trayOpenMonitorItem);
            menu.Items.Add(
                new ToolStripSeparator()
            );
            menu.Items.Add(
                trayConnectionStatusItem
            );
            menu.Items.Add(
                new ToolStripSeparator()
            );
            menu.Items.Add(exitItem);

            NotifyIcon icon =
                new NotifyIcon
                {
                    ContextMenuStrip = menu,
                    Icon = Icon ?? SystemIcons.Application,
                    Text = "PelneNo Companion",
                    Visible = true
                };

            icon.DoubleClick += (_, _) => RestoreFromTray();
            return icon;
        }

        private void UpdateTrayDisplayAction()
        {
            AssignedDisplayListItem selected = assignedDisplayList.SelectedItem as AssignedDisplayListItem;
            // Disabled when nothing is selected, when the display carries a multiple-computer
            // warning, or when the operating role does not allow display actions.
            trayOpenAssignedDisplayItem.Enabled = selected != null && !selected.Display.MultipleComputerWarning && CompanionRoleOptions.AllowsDisplayActions(operatingRole);
            trayOpenAssignedDisplayItem.Text =
                selected?.Display.IsOpenOnAnotherDevice(deviceId) == true
                    && selected.Display.Companion.LiveViewAvailable
                    ? "Open Selected Live View"
                    : "Open Selected Display";
            // The monitor window needs a live session and is not offered in the DisplayPc role.
            trayOpenMonitorItem.Enabled = server.Connected && operatingRole != CompanionRole.DisplayPc;
        }

        private void RestoreFromTray()
        {
            // The taskbar entry is restored first, then the window is shown, un-minimized if
            // needed, and brought forward.
            ShowInTaskbar = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        internal void RestoreFromExternalLaunch()
        {
            RestoreFromTray();
        }

        private void ExitFromTray()
        {
            // Remove the icon immediately so Windows does not briefly keep it.
            exitRequested = true;
            trayIcon.Visible = false;
            Close();
        }

        private async void btnChangeAssignment_Click(object sender, EventArgs e)
        {
            // Refreshes before the dialog so it works from current server data, and again after a
            // definition is created so the new display appears in the list.
            await RefreshDisplayAssignmentsAsync(true);

            using DisplayAssignmentDialog dialog =
                new DisplayAssignmentDialog(
                    true,
                    ServerScriptFolder == "Testing"
                );

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            string displayId =
                await CreateDisplayDefinitionAsync(
                    dialog.SelectedEventType,
                    dialog.EnteredDisplayName,
                    dialog.SelectedBoardType,
                    dialog.SelectedEvents
                );

            // An empty id means no definition was created, so the second refresh is skipped.
            if (string.IsNullOrWhiteSpace(displayId))
            {
                return;
            }

            await RefreshDisplayAssignmentsAsync(true);
        }

        /// <summary>
        /// Writes the assignments to local storage only, synchronously, and returns an already
        /// completed task. A save error is shown in the status line instead of being thrown to the
        /// caller.
        /// </summary>
        private Task SaveDeviceDisplayPreferencesAsync()
        {
            // A display-monitor choice is physical to this computer and must
            // never be uploaded to NexusDB for another computer to inherit.
            try
            {
                LocalDisplayPreferences.Save(deviceDisplayAssignments);
            }
            catch (Exception ex)
            {
                UpdateStatus("Local display monitor preference could not be saved: " + ex.Message + " Companion remains running.");
            }

            return Task.CompletedTask;
        }
    }
}
