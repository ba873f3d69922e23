using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;

namespace TorneVex;

public partial class MainForm
{
    private const string NoMeetChoice = "(No meet)";

    /// <summary>
    /// The shared ("universal") meet selection sits in the band just above the Configured Displays
    /// group: two meet boxes, each with its own sessions button.
    /// </summary>
    private void ConfigureUniversalMeetControls()
    {
        universalMeetGroup.Text = "Meet Selection (all displays)";
        universalMeetGroup.SetBounds(grpEventControls.Left, grpEventControls.Top - 68, 968, 62);
        universalMeetGroup.Visible = false;
        for (int i = 0; i < universalMeetSelectors.Length; i++)
        {
            int index = i;
            var label = new Label { AutoSize = true, Location = new(12 + 478 * i, 27), Text = $"Meet {i + 1}" };
            universalMeetSelectors[i].DropDownStyle = ComboBoxStyle.DropDownList;
            universalMeetSelectors[i].SetBounds(66 + 478 * i, 23, 260, 23);
            // Choosing a meet saves at once; the guard keeps UpdateUniversalMeetUi's own changes
            // from being saved back.
            universalMeetSelectors[i].SelectedIndexChanged += async (_, _) =>
            {
                if (!updatingUniversalMeetUi) await SaveUniversalMeetSelectionAsync(SelectionSessions(universalMeetSelection));
            };
            universalSessionButtons[i].SetBounds(334 + 478 * i, 21, 130, 27);
            universalSessionButtons[i].Click += async (_, _) => await EditUniversalSessionsAsync(index);
            universalMeetGroup.Controls.AddRange([label, universalMeetSelectors[i], universalSessionButtons[i]]);
        }
        Controls.Add(universalMeetGroup);
    }

    private void UpdateUniversalMeetUi()
    {
        updatingUniversalMeetUi = true;
        int sessionCount = SelectionSessions(universalMeetSelection).Count;
        for (int i = 0; i < universalMeetSelectors.Length; i++)
        {
            var selector = universalMeetSelectors[i];
            selector.Items.Clear();
            selector.Items.Add(NoMeetChoice);
            selector.Items.AddRange(universalMeetCatalog.Cast<object>().ToArray());
            string? meetId = universalMeetSelection.Meets.ElementAtOrDefault(i)?.MeetId;
            selector.SelectedItem = universalMeetCatalog.FirstOrDefault(m => m.MeetId == meetId) ?? (object)NoMeetChoice;
            universalSessionButtons[i].Enabled = selector.SelectedItem is MeetCatalogItem;
            universalSessionButtons[i].Text = sessionCount == 0 ? "All Sessions" : $"Sessions ({sessionCount})";
        }
        updatingUniversalMeetUi = false;
    }

    private async Task EditUniversalSessionsAsync(int index)
    {
        if (universalMeetSelectors[index].SelectedItem is not MeetCatalogItem meet) return;
        var current = SelectionSessions(universalMeetSelection);
        using var dialog = new SessionSelectionDialog(meet.MeetName, meet.Sessions, current);
        if (dialog.ShowDialog(this) == DialogResult.OK) await SaveUniversalMeetSelectionAsync(dialog.SelectedSessions);
    }

    private async Task SaveUniversalMeetSelectionAsync(IReadOnlyList<string> sessions)
    {
        var meets = universalMeetSelectors.Select(selector => selector.SelectedItem).OfType<MeetCatalogItem>()
            .GroupBy(meet => meet.MeetId).Select(group => group.First()).ToList();
        await SaveSelectionAsync(new DisplayAssignment { DisplayId = "universal", DisplayName = "all displays", MeetSelection = universalMeetSelection }, meets, sessions);
        // A refused or skipped save puts the boxes back to the selection the server holds.
        UpdateUniversalMeetUi();
    }

    /// <summary>
    /// Sessions are kept as the shared text the program sent, so they are decoded for the dialog.
    /// </summary>
    private static List<string> SelectionSessions(DisplayMeetSelection selection) =>
        selection.Sessions.Select(DecodeText).ToList();

    private async Task SaveSelectionAsync(DisplayAssignment display, IReadOnlyList<MeetCatalogItem> meets, IReadOnlyList<string> sessions)
    {
        try
        {
            await SaveMeetSelectionAsync(display, meets, sessions);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException)
        {
            UpdateStatus("Unable to save the meet selection: " + ex.Message);
        }
    }

    private async Task EditSelectedMeetSelectionAsync()
    {
        if (assignedDisplay is not { } display)
        {
            UpdateStatus("Select a configured display first.");
            return;
        }
        using var dialog = new Form { Text = "Meet Selection - " + display, ClientSize = new Size(410, 320), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
        var detail = new Label { Text = "Select the meets this display should show.", Location = new Point(16, 14), Size = new Size(378, 22) };
        var meets = new CheckedListBox { CheckOnClick = true, Location = new Point(16, 40), Size = new Size(378, 230) };
        foreach (var meet in universalMeetCatalog)
            meets.Items.Add(meet, display.MeetSelection.Meets.Any(selected => selected.MeetId == meet.MeetId));
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(204, 280), Size = new Size(90, 30) };
        var next = new Button { Text = "Sessions…", DialogResult = DialogResult.OK, Location = new Point(304, 280), Size = new Size(90, 30) };
        dialog.Controls.AddRange([detail, meets, cancel, next]);
        dialog.AcceptButton = next;
        dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var chosen = meets.CheckedItems.Cast<MeetCatalogItem>().ToList();
        var current = SelectionSessions(display.MeetSelection);
        using var sessions = new SessionSelectionDialog(string.Join(", ", chosen.Select(meet => meet.MeetName)), chosen.SelectMany(meet => meet.Sessions).ToList(), current);
        if (sessions.ShowDialog(this) != DialogResult.OK) return;
        await SaveSelectionAsync(display, chosen, sessions.SelectedSessions);
    }

    private void UpdateBeaconDisplayTab(IEnumerable<DisplayAssignment> displays)
    {
        beaconDisplayPanel.UpdateDisplays(displays);
        beaconDisplaysTab.Text = $"Beacon Displays ({beaconDisplayPanel.Count})";
        bool show = beaconDisplayPanel.Count > 0;
        if (show == configuredDisplayTabs.TabPages.Contains(beaconDisplaysTab)) return;
        if (show) configuredDisplayTabs.TabPages.Add(beaconDisplaysTab);
        else configuredDisplayTabs.TabPages.Remove(beaconDisplaysTab);
        // Beacon rows decide whether a role without display actions still shows the display group.
        ApplyOperatingRole();
    }

    /// <summary>
    /// Each row shows the display and its status. The owner highlight keeps the last openable
    /// selection marked while a row that cannot be opened is selected; rows that cannot be opened
    /// are grey.
    /// </summary>
    private void DrawConfiguredDisplayItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || assignedDisplayList.Items[e.Index] is not AssignedDisplayListItem item) return;
        var display = item.Display;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        Color back = selected ? SystemColors.Highlight : e.Index == lastSelectableDisplayIndex ? SystemColors.GradientInactiveCaption : e.BackColor;
        Color fore = selected ? SystemColors.HighlightText : item.CanOpen ? e.ForeColor : SystemColors.GrayText;
        using (var brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, e.Bounds);
        const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        int split = e.Bounds.Width * 11 / 20;
        TextRenderer.DrawText(e.Graphics, display.ToString(), e.Font, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, split - 10, e.Bounds.Height), fore, flags);
        string status = display.MultipleComputerWarning ? "Multiple-computer warning"
            : display.IsOpenOnAnotherDevice(deviceId) ? "Open on " + (DisplayAssignment.DecodeSharedText(display.ActiveSession.ComputerName) is { Length: > 0 } name ? name : "another computer")
            : display.ActiveSession.Active ? "Open on this PC" : "Closed";
        TextRenderer.DrawText(e.Graphics, status, e.Font, new Rectangle(e.Bounds.X + split, e.Bounds.Y, e.Bounds.Width - split - 6, e.Bounds.Height), selected ? fore : SystemColors.GrayText, flags | TextFormatFlags.Right);
        e.DrawFocusRectangle();
    }

    private async Task ChangeAssignedMonitorAsync()
    {
        if (updatingAssignmentUi || assignedDisplayList.SelectedItem is not AssignedDisplayListItem item || assignedMonitorList.SelectedItem is not MonitorChoice choice) return;
        EnsureDeviceDisplayPreference(item.Display.DisplayId);
        var assignment = deviceDisplayAssignments.First(binding => string.Equals(binding.DisplayId, item.Display.DisplayId, StringComparison.OrdinalIgnoreCase));
        assignment.MonitorDeviceName = choice.Screen.DeviceName;
        assignment.AutomaticMonitorChoice = false;
        item.Assignment = assignment;
        await SaveDeviceDisplayPreferencesAsync();
        UpdateStatus($"{item.Display} opens on {choice} on this PC.");
    }

    /// <summary>
    /// A new preference starts on the primary monitor, as the list shows it.
    /// </summary>
    private void EnsureDeviceDisplayPreference(string displayId)
    {
        if (deviceDisplayAssignments.Any(binding => string.Equals(binding.DisplayId, displayId, StringComparison.OrdinalIgnoreCase))) return;
        deviceDisplayAssignments.Add(new DeviceDisplayAssignment { DeviceId = deviceId, DisplayId = displayId, MonitorDeviceName = Screen.PrimaryScreen?.DeviceName ?? "", AutomaticMonitorChoice = true });
    }

    private async Task OpenAllAssignedDisplaysAsync()
    {
        // A snapshot, because every open refreshes and rebuilds the list.
        foreach (var item in assignedDisplayList.Items.Cast<AssignedDisplayListItem>().Where(item => item.CanOpen).ToList())
            await OpenAssignedDisplayAsync(item.Display);
    }

    private async Task OfferRemoteLiveViewAsync(DisplayAssignment display, string ownerDeviceId, string computerName, string ipAddress, bool companionAvailable, bool liveViewAvailable, bool beaconHosted)
    {
        string computer = DisplayAssignment.DecodeSharedText(computerName);
        if (string.IsNullOrWhiteSpace(computer)) computer = string.IsNullOrWhiteSpace(ownerDeviceId) ? "another computer" : "device " + ownerDeviceId;
        using (var dialog = new RemoteDisplayOpenDialog(display.ToString(), computer, ipAddress, companionAvailable && liveViewAvailable, beaconHosted))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                UpdateStatus("Open canceled. " + display.GetStatusText(deviceId));
                return;
            }
            if (dialog.OpenLiveView)
            {
                await OpenLiveViewAsync(display);
                return;
            }
        }
        var session = await TransferDisplaySessionAsync(display);
        if (session is null) return;
        EnsureDeviceDisplayPreference(display.DisplayId);
        await SaveDeviceDisplayPreferencesAsync();
        await LaunchDisplayAsync(display, session, txtPort.Text.Trim());
    }

    private Task OpenBeaconLiveViewAsync(DisplayAssignment display) => OpenLiveViewAsync(display);

    /// <summary>
    /// The viewer page shows the latest frame the hosting device sends.
    /// </summary>
    private Task OpenLiveViewAsync(DisplayAssignment display) =>
        OpenBrowserPageAsync($"http://{server.IPAddress}:{txtPort.Text.Trim()}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/liveview_v1.nxscript?display={Uri.EscapeDataString(display.DisplayId)}",
            "Live View — " + display, new Size(960, 540), true);

    /// <summary>
    /// Server pages live beside the boards in the site folder. A visible window is centred on this
    /// form's screen; otherwise the browser places it.
    /// </summary>
    private Task OpenServerWindowAsync(string script, string title, Size size, bool visible = false) =>
        OpenBrowserPageAsync($"http://{server.IPAddress}:{txtPort.Text.Trim()}/{ServerScriptFolder}/{script}", title, size, visible);

    /// <summary>
    /// Same launch path as the boards: the page is probed first, then opened as an Edge app window,
    /// or in the default browser when Edge is absent. Failures are reported, never thrown.
    /// </summary>
    private async Task OpenBrowserPageAsync(string url, string title, Size size, bool visible)
    {
        if (!server.Connected || string.IsNullOrWhiteSpace(server.IPAddress))
        {
            UpdateStatus("Connect to a NexusDB server first.");
            return;
        }
        try
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(4) })
            using (var response = await client.GetAsync(url))
            {
                if (!response.IsSuccessStatusCode)
                {
                    UpdateStatus($"{title} is unavailable: {(int)response.StatusCode} {response.ReasonPhrase}");
                    return;
                }
            }
            var edgePath = FindMicrosoftEdge();
            if (string.IsNullOrWhiteSpace(edgePath))
            {
                OpenInDefaultBrowser(url);
                UpdateStatus("Opened " + title + " in the default browser because Microsoft Edge was not found");
                return;
            }
            var area = Screen.FromControl(this).WorkingArea;
            var position = visible ? $" --window-position={area.Left + Math.Max(0, (area.Width - size.Width) / 2)},{area.Top + Math.Max(0, (area.Height - size.Height) / 2)}" : "";
            Process.Start(new ProcessStartInfo { FileName = edgePath, Arguments = $"--app=\"{url}\" --new-window --window-size={size.Width},{size.Height}" + position, UseShellExecute = false });
            UpdateStatus("Opened " + title);
        }
        catch (Exception ex)
        {
            UpdateStatus("Unable to open " + title + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Mono's shell execute does not hand a URL to the desktop's opener, so outside Windows the URL
    /// goes to xdg-open.
    /// </summary>
    private static void OpenInDefaultBrowser(string url) =>
        Process.Start(OperatingSystem.IsWindows()
            ? new ProcessStartInfo { FileName = url, UseShellExecute = true }
            : new ProcessStartInfo { FileName = "xdg-open", Arguments = "\"" + url + "\"", UseShellExecute = false });

    /// <summary>
    /// msedge.exe from the Program Files folders, then from its App Paths registration; null when
    /// neither has it.
    /// </summary>
    private static string? FindMicrosoftEdge()
    {
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var root = Environment.GetFolderPath(folder);
            var path = Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
            if (root.Length > 0 && File.Exists(path)) return path;
        }
        return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe", "", null) is string registered && File.Exists(registered)
            ? registered
            : null;
    }

    /// <summary>
    /// The Meet Summary venue: the selected server and the displays it lists (hidden and deleted
    /// ones excluded).
    /// </summary>
    private (Guid Server, string[] Displays) LocalSummaryVenue() =>
        (selectedServerIdentity, availableDisplays.Select(display => display.DisplayId).ToArray());

    private async Task<IReadOnlyList<MeetCatalogItem>> LoadMeetCatalogAsync()
    {
        if (!server.Connected || string.IsNullOrWhiteSpace(server.IPAddress))
            throw new InvalidOperationException("Connect to the scoring server to load its meets.");
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var response = JsonSerializer.Deserialize<MeetCatalogResponse>(await client.GetStringAsync(
            $"http://{server.IPAddress}:{txtPort.Text.Trim()}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/meetlist_v1.nxscript?t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}"));
        if (response?.Ok != true) throw new InvalidOperationException("The server did not return its meet catalog.");
        return response.Meets.Where(item => !string.IsNullOrWhiteSpace(item.MeetId)).ToList();
    }

    /// <summary>
    /// Only the connected server can be asked; meets of any other server stay unknown.
    /// </summary>
    private async Task<Guid[]> ResolveHistoryMeetsAsync(Guid server, string environment, string displayId, CancellationToken cancellation)
    {
        if (!this.server.Connected || server != selectedServerIdentity) return [];
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var fetcher = new DisplaySelectionFetcher
        {
            client = client,
            root = $"http://{this.server.IPAddress}:{txtPort.Text.Trim()}/{SiteRoutes.ApiFolder(environment)}/",
            ct = cancellation,
            identity = server
        };
        var selection = await fetcher.FetchSelectionAsync(displayId);
        return selection?.Meets.Select(fetcher.GetMeetScopeId).ToArray() ?? [];
    }
}
