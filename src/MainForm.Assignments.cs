/*
 * Stores and manages shared display records on a server reached over HTTP: it saves a display's
 * meet and session selection, creates new display definitions, and claims, launches, closes or
 * transfers a display's session for this device. Each request made directly here is a GET to a
 * script URL built from server.IPAddress and the port text box, with every value URI-escaped into
 * the query string and the reply read as JSON or as a board page. Opening a display runs
 * OpenAssignedDisplayAsync's guards, then AcquireDisplaySessionAsync, then LaunchDisplayAsync,
 * which probes the board URL, starts Edge or the default browser, and closes the session again if
 * the launch fails. State shared across these methods includes deviceId, displayWindows (window
 * handles keyed by display id), availableDisplays and deviceDisplayAssignments. Successful changes
 * end with RefreshDisplayAssignmentsAsync(false) so the shared list is reloaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorneVex;

public partial class MainForm
{
    /// <summary>
    /// Sends the whole selection in one query, with numbered parameters after the counts. For
    /// example, two meets and one session produce meetCount=2, sessionCount=1, then meet1, name1,
    /// meet2, name2 and session1. A Conflict reply reloads the assignments, informs the user and
    /// returns without an exception. Any other non-ok reply throws, so the caller must handle the
    /// failure.
    /// </summary>
    private async Task SaveMeetSelectionAsync(
        DisplayAssignment display,
        IReadOnlyList<MeetCatalogItem> meets,
        IReadOnlyList<string> sessions)
    {
        var port = txtPort.Text.Trim();
        // The endpoint ends in a slash so the script name and query can be appended directly.
        var endpoint = $"http://{server.IPAddress}:{port}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/";
        // Milliseconds since the Unix epoch, sent as the update time.
        var updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var query = new StringBuilder();
        // expectedRevision carries the revision this editor loaded. The mutation id is a fresh
        // GUID in "N" format (32 hex digits, no dashes), so every call sends a different value.
        query.Append("displaymeetselection_save_v1.nxscript?display=")
            .Append(Uri.EscapeDataString(display.DisplayId))
            .Append("&expectedRevision=")
            .Append(display.MeetSelection.Revision)
            .Append("&meetCount=")
            .Append(meets.Count)
            .Append("&sessionCount=")
            .Append(sessions.Count)
            .Append("&updated=")
            .Append(updated)
            .Append("&device=")
            .Append(Uri.EscapeDataString(deviceId))
            .Append("&surface=companion&mutation=")
            .Append(Uri.EscapeDataString("companion-" + Guid.NewGuid().ToString("N")));
        // Parameter numbers are 1-based: meets[0] is sent as meet1 and name1.
        for (var index = 0; index < meets.Count; index++)
        {
            query.Append("&meet").Append(index + 1).Append('=')
                .Append(Uri.EscapeDataString(meets[index].MeetId));
            // Names are passed through EncodeText first and then URI-escaped, so both encodings
            // apply to the value.
            query.Append("&name").Append(index + 1).Append('=')
                .Append(Uri.EscapeDataString(EncodeText(meets[index].MeetName)));
        }
        for (var index = 0; index < sessions.Count; index++)
        {
            query.Append("&session").Append(index + 1).Append('=')
                .Append(Uri.EscapeDataString(EncodeText(sessions[index])));
        }
        // GetStringAsync throws on a non-success status or after the 8-second timeout, so those
        // errors propagate to the caller rather than being reported here.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        var result = JsonSerializer.Deserialize<MeetSelectionSaveResponse>(
            await client.GetStringAsync(endpoint + query));
        // Conflict is checked before Ok. A null result (JSON "null") fails both checks and falls
        // through to the generic rejection message.
        if (result?.Conflict == true)
        {
            await RefreshDisplayAssignmentsAsync(false);
            MessageBox.Show(
                this,
                "Another Companion changed this display while the editor was open. The latest shared selection has been loaded; open Meet Selection and try again.",
                "Meet Selection Updated",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        if (result?.Ok != true)
        {
            throw new InvalidOperationException(result?.Error ?? "The server rejected the meet selection.");
        }
        await RefreshDisplayAssignmentsAsync(false);
        UpdateStatus("Meet and session selection saved for " + display
                                                             + ". Other Companion instances will update automatically.");
    }

    /// <summary>
    /// Returns the created display id, or "" when the user declines a rename or any step fails;
    /// failures are reported through UpdateStatus instead of thrown. It derives a label, a base
    /// name and an id prefix, checks the local list for a duplicate name, verifies that the server
    /// has the needed board, and then sends up to five create requests.
    /// </summary>
    private async Task<string> CreateDisplayDefinitionAsync(
        string eventType,
        string requestedName,
        string boardType = "",
        string[]? initialEvents = null)
    {
        // When SplitDisplay recognizes the board type, its Label is used and the switch below is
        // skipped.
        var split = SplitDisplay.ForBoardType(boardType);
        var creationLabel = split?.Label ?? boardType switch
        {
            "mens-6x1" => "Men's 6x1",
            "mens-history" => "Leaderboard",
            "mens-multi" => "Men's MultiEvent Display",
            "womens-multi" => "MultiEvent Display",
            "mens-floor" => "Men's Floor",
            "mens-pommel" => "Men's Pommel Horse",
            "mens-rings" => "Men's Rings",
            "mens-vault" => "Men's Vault",
            "mens-parallelbars" => "Men's Parallel Bars",
            "mens-highbar" => "Men's High Bar",
            _ => EventDisplayName(eventType)
        };
        // For mens-6x1 the name is normalized against "6x1", which EventDisplayName returns
        // unchanged. For example, eventType "beam" with the name "Beam Session A" becomes "Session
        // A".
        var baseDisplayName = NormalizeOrganizationalName(
            boardType == "mens-6x1" ? "6x1" : eventType,
            requestedName);
        // Split displays and every "mens-" board type use the board type as the id prefix,
        // womens-multi uses "multi", and all others use the event type. Continuing the example,
        // the base id is "beam-session-a".
        var displayPrefix = split is not null || boardType.StartsWith("mens-", StringComparison.Ordinal)
            ? boardType
            : boardType == "womens-multi"
                ? "multi"
                : eventType;
        var baseDisplayId = displayPrefix + "-" + CreateSlug(baseDisplayName);
        var localSuffix = 1;
        var localName = baseDisplayName;
        // Checks only the locally cached availableDisplays for the same event type and name,
        // ignoring case. If "Session A" exists, the name becomes "Session A (2)", then "(3)" and
        // so on; localSuffix ends equal to the appended number.
        while (availableDisplays.Any(display =>
                   string.Equals(display.EventType, eventType, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(display.DisplayName, localName, StringComparison.OrdinalIgnoreCase)))
        {
            localName = $"{baseDisplayName} ({++localSuffix})";
        }

        // Every exception in this block, including the explicit throws, is caught below and turned
        // into a status message and an empty return.
        try
        {
            var port = txtPort.Text.Trim();
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

            if (split is not null)
            {
                SplitDisplay.EnsureBeta(ServerScriptFolder);
                // For split boards, the server check is delegated to the split definition, using
                // this client and the board folder URL.
                await split.VerifyServerAsync(client, $"http://{server.IPAddress}:{port}/{ServerScriptFolder}/");
            }

            if (boardType == "womens-multi")
            {
                var boardUrl =
                    $"http://{server.IPAddress}:{port}/{ServerScriptFolder}/{SiteRoutes.Board(ServerScriptFolder, "multiboard_v1.nxscript")}";
                var boardPage = await client.GetStringAsync(boardUrl);
                if (!boardPage.Contains("EVENT_NAME=\"multi\"", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Install Server Setup 2.0.4 or newer before adding this display.");
                }
            }
            if (boardType == "mens-6x1")
            {
                var boardUrl =
                    $"http://{server.IPAddress}:{port}/{ServerScriptFolder}/{SiteRoutes.Board(ServerScriptFolder, "mens/6x1board.nxscript")}";
                var boardPage = await client.GetStringAsync(boardUrl);
                // All six apparatus keys must appear as data-event attributes. If any one is
                // missing, the board is treated as unsupported.
                var hasKnownEvents = new[]
                {
                    "floor", "pommel", "rings", "vault", "parallelbars", "highbar"
                }.All(key => boardPage.Contains("data-event=\"" + key + "\"", StringComparison.Ordinal));
                if (!hasKnownEvents)
                {
                    throw new InvalidOperationException(
                        "The selected server environment does not have a supported Men's 6x1 board. Update its server files before adding this display.");
                }
            }
            // Covers every other "mens-" board type. The default script name is built from the
            // event type, so eventType "rings" gives "mensringsboard_v1.nxscript".
            if (boardType.StartsWith("mens-", StringComparison.Ordinal) && boardType != "mens-6x1")
            {
                var boardScript = boardType switch
                {
                    "mens-history" => "menshistoryboard_v1.nxscript",
                    "mens-multi" => "mensmultiboard_v1.nxscript",
                    _ => "mens" + eventType + "board_v1.nxscript"
                };
                var boardUrl =
                    $"http://{server.IPAddress}:{port}/{ServerScriptFolder}/{SiteRoutes.Board(ServerScriptFolder, boardScript)}";
                string boardPage;
                // A failed fetch is rethrown with the board label in the message, keeping the
                // original as the inner exception.
                try
                {
                    boardPage = await client.GetStringAsync(boardUrl);
                }
                catch (HttpRequestException error)
                {
                    throw new InvalidOperationException(
                        creationLabel + " is not available in the selected server environment. Install its server files or select Beta (Testing) where the new boards are currently available.",
                        error);
                }
                // The page must contain both the type:"<boardType>" marker and eventID:2, or the
                // board counts as unsupported.
                if (!boardPage.Contains("type:\"" + boardType + "\"", StringComparison.Ordinal) ||
                    !boardPage.Contains("eventID:2", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "The selected server environment does not have a supported " + creationLabel +
                        " board. Update its server files before adding this display.");
                }
            }

            var confirmedRename = false;
            var confirmedDisplayId = "";
            // A local duplicate needs the user's consent before any request is sent. The confirmed
            // id appends the same suffix, for example "beam-session-a-2".
            if (localSuffix > 1)
            {
                var localPrompt =
                    $"A {creationLabel} display named {baseDisplayName} already exists.\r\n\r\n" +
                    $"Create {creationLabel}: {localName} instead?";
                if (MessageBox.Show(this, localPrompt, "Duplicate Display Name",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return "";
                }
                confirmedRename = true;
                confirmedDisplayId = baseDisplayId + "-" + localSuffix;
            }

            // A loop only repeats when the server asks for a rename confirmation, which is at most
            // five times. After five attempts the exception below is thrown and caught, and "" is
            // returned.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                // The base id, name and slug key are always sent; a rename the user accepted is
                // sent separately as confirmedDisplay.
                var query = new StringBuilder()
                    .Append("?mode=create")
                    .Append("&display=").Append(Uri.EscapeDataString(baseDisplayId))
                    .Append("&event=").Append(Uri.EscapeDataString(eventType))
                    .Append("&name=").Append(Uri.EscapeDataString(EncodeText(baseDisplayName)))
                    .Append("&nameKey=").Append(Uri.EscapeDataString(CreateSlug(baseDisplayName)));
                if (!string.IsNullOrEmpty(boardType))
                {
                    query.Append("&boardType=").Append(Uri.EscapeDataString(boardType));
                }
                // Sends 19 fallback triples for suffixes 2 through 20. For example,
                // candidate2Id=beam-session-a-2, candidate2Name is the encoded "Session A (2)",
                // and candidate2Key=session-a-2.
                for (var candidate = 2; candidate <= 20; candidate++)
                {
                    var candidateName = $"{baseDisplayName} ({candidate})";
                    query.Append("&candidate").Append(candidate).Append("Id=")
                        .Append(Uri.EscapeDataString(baseDisplayId + "-" + candidate))
                        .Append("&candidate").Append(candidate).Append("Name=")
                        .Append(Uri.EscapeDataString(EncodeText(candidateName)))
                        .Append("&candidate").Append(candidate).Append("Key=")
                        .Append(Uri.EscapeDataString(CreateSlug(candidateName)));
                }
                if (confirmedRename)
                {
                    query.Append("&confirmRename=1&confirmedDisplay=")
                        .Append(Uri.EscapeDataString(confirmedDisplayId));
                }
                // A fresh timestamp makes each request URL distinct.
                query.Append("&t=").Append(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                var url = $"http://{server.IPAddress}:{port}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/displaydefinition_save_v1.nxscript" + query;
                // GetAsync is used instead of GetStringAsync so the body of a non-success reply
                // can still be read for its error text. A body that is not JSON makes Parse throw,
                // and that is caught below.
                using var response = await client.GetAsync(url);
                var body = await response.Content.ReadAsStringAsync();
                using var result = JsonDocument.Parse(body);
                var root = result.RootElement;
                // The reply must succeed and carry an "ok" property that is true. If "ok" is not a
                // JSON boolean, GetBoolean throws and the outer catch handles it.
                if (!response.IsSuccessStatusCode || !root.TryGetProperty("ok", out var ok) ||
                    !ok.GetBoolean())
                {
                    throw new InvalidOperationException(root.TryGetProperty("error", out var error)
                        ? error.GetString() ?? "The server rejected the display."
                        : "The server rejected the display.");
                }

                // The server proposes another id and name. If the user accepts, the loop sends the
                // request again with confirmRename and that id.
                if (root.TryGetProperty("confirmationRequired", out var needsConfirmation) &&
                    needsConfirmation.GetBoolean())
                {
                    var proposedDisplayId = root.GetProperty("displayId").GetString() ?? "";
                    var proposedName = DisplayAssignment.DecodeSharedText(
                        root.GetProperty("displayName").GetString() ?? "");
                    var prompt =
                        $"That name is already in use.\r\n\r\n" +
                        $"Create {creationLabel}: {proposedName} instead?";
                    if (MessageBox.Show(this, prompt, "Duplicate Display Name",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    {
                        return "";
                    }
                    confirmedRename = true;
                    confirmedDisplayId = proposedDisplayId;
                    continue;
                }

                // GetProperty throws if "displayId" is missing, so a success reply without it ends
                // as a failed creation. When displayName is absent, the local base name is shown
                // instead.
                var displayId = root.GetProperty("displayId").GetString() ?? "";
                var finalName = root.TryGetProperty("displayName", out var finalDisplayName)
                    ? DisplayAssignment.DecodeSharedText(finalDisplayName.GetString() ?? "")
                    : baseDisplayName;
                // Multi boards get an initial event list: mens-multi always uses the six men's
                // apparatus, and womens-multi uses initialEvents or an empty list. If this step
                // fails, the user only sees a warning and the new id is still returned.
                if (boardType == "womens-multi" || boardType == "mens-multi")
                {
                    try
                    {
                            await MultiEventSetup.SaveInitialAsync(
                                client,
                                $"http://{server.IPAddress}:{port}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/",
                                displayId,
                                finalName,
                                boardType == "mens-multi"
                                    ? new[] { "floor", "pommel", "rings", "vault", "parallelbars", "highbar" }
                                    : initialEvents ?? Array.Empty<string>(),
                                boardType);
                    }
                    catch (Exception setupError)
                    {
                        MessageBox.Show(
                            this,
                            "The MultiEvent display was created, but its initial event selection could not be saved. Open its Control Panel to choose the events.\r\n\r\n"
                            + setupError.Message,
                            "Display created",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }
                UpdateStatus("Created " + creationLabel + " — " + finalName);
                return displayId;
            }

            throw new InvalidOperationException("The display name changed repeatedly while it was being reserved. Try again.");
        }
        catch (Exception exception)
        {
            UpdateStatus("Unable to create display: " + exception.Message);
            return "";
        }
    }

    /// <summary>
    /// Removes a leading event display name, and any spaces, hyphens, em dashes or colons after it,
    /// but only when text remains. For example, pommel with "Pommel Horse - Flight 1" gives "Flight
    /// 1", while "Pommel Horse" alone stays unchanged. The result is always trimmed.
    /// </summary>
    private static string NormalizeOrganizationalName(string eventType, string value)
    {
        var name = value.Trim();
        var eventName = EventDisplayName(eventType);
        if (name.StartsWith(eventName, StringComparison.OrdinalIgnoreCase))
        {
            var remainder = name[eventName.Length..].TrimStart(' ', '-', '—', ':');
            if (!string.IsNullOrWhiteSpace(remainder))
            {
                name = remainder;
            }
        }

        return name;
    }

    /// <summary>
    /// Lowercases the value and keeps only ASCII letters and digits. Each run of other characters
    /// becomes one dash, and no dash is added at the start. For example, "Session A (2)" builds
    /// "session-a-2-", which is trimmed to "session-a-2". Letters outside a–z, such as accented
    /// ones, count as separators. If nothing remains, the result is "display".
    /// </summary>
    private static string CreateSlug(string value)
    {
        var builder = new StringBuilder();
        var previousDash = false;
        foreach (var character in value.ToLowerInvariant())
        {
            if (character is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                builder.Append(character);
                previousDash = false;
            }
            else if (!previousDash && builder.Length > 0)
            {
                builder.Append('-');
                previousDash = true;
            }

            // Checked after each character, so the slug stops growing once it reaches 42
            // characters. A trailing dash at the cut is removed by the Trim below.
            if (builder.Length >= 42)
            {
                break;
            }
        }

        return builder.ToString().Trim('-') is { Length: > 0 } slug ? slug : "display";
    }

    /// <summary>
    /// Matches event types case-insensitively. "all" maps to "4x1", and any unknown type, such as
    /// "6x1", is returned unchanged with its original casing.
    /// </summary>
    private static string EventDisplayName(string eventType) => eventType.ToLowerInvariant() switch
    {
        "vault" => "Vault",
        "bars" => "Bars",
        "beam" => "Beam",
        "floor" => "Floor",
        "pommel" => "Pommel Horse",
        "rings" => "Rings",
        "parallelbars" => "Parallel Bars",
        "highbar" => "High Bar",
        "all" => "4x1",
        _ => eventType
    };

    private async void btnOpenAssignedDisplay_Click(object? sender, EventArgs e)
    {
        // assignedDisplay must be non-null; the pattern copies it into a local before the await.
        if (assignedDisplay is not { } display)
        {
            UpdateStatus("Select an assigned display first.");
            return;
        }

        await OpenAssignedDisplayAsync(display);
    }

    /// <summary>
    /// Runs its guards in a fixed order, and each one can stop the open: Beacon reservation, server
    /// connection, board script validity, an existing window, the multiple-computer warning,
    /// another device's active session, and confirmation of a transfer from the last user. Only
    /// after all of them does it record the device preference, acquire a session and launch.
    /// </summary>
    private async Task OpenAssignedDisplayAsync(DisplayAssignment display)
    {
        // A Beacon-only display passes this guard only when another device has it open, and then
        // reaches the live-view offer further down.
        if (display.IsBeaconOnly && !display.IsOpenOnAnotherDevice(deviceId))
        {
            UpdateStatus("This display is reserved for a physical Beacon. Use Beacon Utilities; PCs may use Live View when it is online.");
            return;
        }

        if (!server.Connected || string.IsNullOrWhiteSpace(server.IPAddress))
        {
            UpdateStatus("Connect to a NexusDB server first.");
            return;
        }
        var serverPort = txtPort.Text.Trim();
        // Rejects the board script before it is used to build any URL.
        if (!SiteRoutes.IsBoard(ServerScriptFolder, display.BoardScript))
        {
            UpdateStatus("The assigned display has an invalid board script.");
            return;
        }

        // A stored handle that can no longer be restored is dropped, and the open continues as a
        // new launch.
        if (displayWindows.TryGetValue(display.DisplayId, out var existingWindow))
        {
            if (DisplayWindowManager.RestoreWindow(existingWindow))
            {
                UpdateStatus("Restored " + display);
                return;
            }

            displayWindows.Remove(display.DisplayId);
        }

        if (display.MultipleComputerWarning)
        {
            MessageBox.Show(this,
                "This display has a multiple-computer warning. Close the duplicate scoreboards before opening it normally.",
                "Multiple Computers", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The host counts as a Beacon if the display is Beacon-only or if either the companion or
        // the active session reports host type "beacon", compared without case.
        if (display.IsOpenOnAnotherDevice(deviceId))
        {
            await OfferRemoteLiveViewAsync(
                display,
                display.ActiveSession.DeviceId,
                display.ActiveSession.ComputerName,
                display.ActiveSession.IpAddress,
                display.Companion.Available,
                display.Companion.LiveViewAvailable,
                display.IsBeaconOnly
                    || string.Equals(display.Companion.HostType, "beacon",
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(display.ActiveSession.HostType, "beacon",
                        StringComparison.OrdinalIgnoreCase));
            return;
        }

        // Applies only when no session is active and the display was last used by a different
        // device id; that user must confirm continuing its score queue here.
        if (!display.ActiveSession.Active && display.LastUsed.Found &&
            !string.IsNullOrWhiteSpace(display.LastUsed.DeviceId) &&
            !string.Equals(display.LastUsed.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            var computerName = DisplayAssignment.DecodeSharedText(display.LastUsed.ComputerName);
            if (string.IsNullOrWhiteSpace(computerName))
            {
                computerName = "another computer";
            }
            // OpenedAt is inserted exactly as stored; an empty value leaves the phrase out.
            var openedAt = string.IsNullOrWhiteSpace(display.LastUsed.OpenedAt)
                ? ""
                : " on " + display.LastUsed.OpenedAt;
            var transferPrompt =
                $"{display} is currently closed, but it was last used by {computerName}{openedAt}.\r\n\r\n" +
                $"Open it on this PC and continue its remaining score queue?";
            if (MessageBox.Show(this, transferPrompt, "Open Display on This PC?",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                UpdateStatus("Open canceled. " + display.GetStatusText(deviceId));
                return;
            }
        }

        // The device preference is recorded and saved before the session request, so it is kept
        // even if acquiring fails.
        EnsureDeviceDisplayPreference(display.DisplayId);
        await SaveDeviceDisplayPreferencesAsync();
        var session = await AcquireDisplaySessionAsync(display.DisplayId);
        // Null means AcquireDisplaySessionAsync already reported the reason in the status bar.
        if (session is null)
        {
            return;
        }
        // Another device won the session. The user is offered its live view, and the list is
        // refreshed to show the new owner.
        if (session.Conflict)
        {
            await OfferRemoteLiveViewAsync(
                display,
                session.DeviceId,
                session.ComputerName,
                session.IpAddress,
                session.CompanionAvailable,
                session.LiveViewAvailable,
                string.Equals(session.HostType, "beacon", StringComparison.OrdinalIgnoreCase));
            await RefreshDisplayAssignmentsAsync(false);
            return;
        }
        // The server reports that this device already holds the session, so the code looks for the
        // existing window instead of launching a second one.
        if (session.RestoreExisting)
        {
            var restoredWindow = DisplayWindowManager.RestoreDisplayWindow(display.DisplayId);
            if (restoredWindow != IntPtr.Zero)
            {
                displayWindows[display.DisplayId] = restoredWindow;
                UpdateStatus("Restored " + display);
            }
            else
            {
                UpdateStatus(display + " is already open on this PC. Use the Windows taskbar if its window is not visible.");
            }
            await RefreshDisplayAssignmentsAsync(false);
            return;
        }
        // A launch needs all three: Ok, Acquired and a non-empty SessionId.
        if (!session.Ok || !session.Acquired || string.IsNullOrWhiteSpace(session.SessionId))
        {
            UpdateStatus(string.IsNullOrWhiteSpace(session.Error)
                ? "The display could not be opened. Refresh and try again."
                : session.Error);
            return;
        }
        await LaunchDisplayAsync(display, session, serverPort);
    }

    /// <summary>
    /// Launches the board for a session this device holds, claimed or transferred.
    /// </summary>
    private async Task LaunchDisplayAsync(DisplayAssignment display, DisplaySessionResponse session, string serverPort)
    {
        // The launch id is a millisecond timestamp with a fixed prefix.
        var launchId = "companion-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var url = $"http://{server.IPAddress}:{serverPort}/{ServerScriptFolder}/{SiteRoutes.Board(ServerScriptFolder, display.BoardScript)}" +
                  $"?launch=control&launchId={Uri.EscapeDataString(launchId)}" +
                  $"&display={Uri.EscapeDataString(display.DisplayId)}" +
                  $"&device={Uri.EscapeDataString(deviceId)}" +
                  $"&session={Uri.EscapeDataString(session.SessionId)}";
        try
        {
            // Probes the exact launch URL with a 4-second timeout. A non-success status, or
            // "[Error]" anywhere in the body, releases the session with reason "launch-failed" so
            // the display is not left claimed.
            using (var availabilityClient = new HttpClient())
            {
                availabilityClient.Timeout = TimeSpan.FromSeconds(4);
                using var availabilityResponse = await availabilityClient.GetAsync(url);
                var availabilityBody = await availabilityResponse.Content.ReadAsStringAsync();
                if (!availabilityResponse.IsSuccessStatusCode ||
                    availabilityBody.Contains("[Error]", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateStatus($"Board script unavailable for {display}. " +
                        $"Verify {SiteRoutes.Board(ServerScriptFolder, display.BoardScript)} exists in /{ServerScriptFolder}/.");
                    await CloseDisplaySessionAsync(display.DisplayId, session.SessionId, "launch-failed");
                    return;
                }
            }

            var edgePath = FindMicrosoftEdge();
            if (!string.IsNullOrWhiteSpace(edgePath))
            {
                // Uses the monitor saved for this display when its device name matches a current
                // screen. Otherwise it uses the screen that contains this form.
                var binding = deviceDisplayAssignments.FirstOrDefault(item =>
                    string.Equals(item.DisplayId, display.DisplayId, StringComparison.OrdinalIgnoreCase));
                var targetScreen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(screen =>
                    string.Equals(screen.DeviceName, binding?.MonitorDeviceName,
                        StringComparison.OrdinalIgnoreCase)) ?? Screen.FromControl(this);
                var target = targetScreen.Bounds;
                // The Edge windows open before the launch are captured so that the newly created
                // window can be told apart afterwards.
                var existingEdgeWindows = DisplayWindowManager.CaptureEdgeWindows();
                // Opens the URL in app mode in a new window sized to the whole bounds of the
                // target screen.
                var arguments = $"--app=\"{url}\" --new-window " +
                                $"--window-position={target.Left},{target.Top} " +
                                $"--window-size={target.Width},{target.Height}";
                Process.Start(new ProcessStartInfo
                {
                    FileName = edgePath,
                    Arguments = arguments,
                    UseShellExecute = false
                });
                var positionedWindow = await DisplayWindowManager.PositionNewEdgeWindowAsync(
                    existingEdgeWindows, target);
                // The handle is stored only when positioning returned one, so a later open can
                // restore that window.
                if (positionedWindow != IntPtr.Zero)
                {
                    displayWindows[display.DisplayId] = positionedWindow;
                }
                UpdateStatus(positionedWindow != IntPtr.Zero
                    ? "Opened " + display + " at full screen size"
                    : "Opened " + display + "; Windows did not confirm the requested size");
            }
            else
            {
                OpenInDefaultBrowser(url);
                UpdateStatus("Opened " + display + " in the default browser because Microsoft Edge was not found");
            }
            await RefreshDisplayAssignmentsAsync(false);
        }
        catch (Exception exception)
        {
            await CloseDisplaySessionAsync(display.DisplayId, session.SessionId, "launch-failed");
            UpdateStatus("Unable to open the display: " + exception.Message);
        }
    }

    /// <summary>
    /// Makes one session id per call and reuses it across retries. It returns the first reply that
    /// is not Busy, whatever its other flags. Null is returned when all three attempts are busy or
    /// when any request or parse fails; both cases are reported through UpdateStatus.
    /// </summary>
    private async Task<DisplaySessionResponse?> AcquireDisplaySessionAsync(string displayId)
    {
        var sessionId = Guid.NewGuid().ToString("D");
        // Falls back to the registered address when no local IPv4 address is found.
        var deviceHost = GetLocalIPv4Address() ?? registeredLocalIp;
        var port = txtPort.Text.Trim();
        var baseUrl = $"http://{server.IPAddress}:{port}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/";
        var url = baseUrl + "displaysession_acquire_v1.nxscript" +
                  "?display=" + Uri.EscapeDataString(displayId) +
                  "&device=" + Uri.EscapeDataString(deviceId) +
                  "&session=" + Uri.EscapeDataString(sessionId) +
                  "&computer=" + Uri.EscapeDataString(EncodeText(Environment.MachineName)) +
                  "&ip=" + Uri.EscapeDataString(deviceHost);
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(5);
            // Waits 100, 200 and 300 ms after the first, second and third busy replies, so at most
            // 600 ms of waiting before giving up. A fresh t parameter is added on every attempt.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var body = await client.GetStringAsync(
                    url + "&t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                var response = JsonSerializer.Deserialize<DisplaySessionResponse>(body);
                if (response is null)
                {
                    throw new InvalidOperationException("The server returned an invalid display-session response.");
                }
                if (!response.Busy)
                {
                    return response;
                }
                // Two people can press Open at the same instant. One device wins quickly; the
                // client briefly waits for that winner's session identifier before declining.
                await Task.Delay(100 + attempt * 100);
            }
            UpdateStatus("The display is busy. Try again in a moment.");
        }
        catch (Exception exception)
        {
            UpdateStatus("Unable to request the display: " + exception.Message);
        }
        return null;
    }

    /// <summary>
    /// Releases a session on a best-effort basis: the reply is not examined, the timeout is 3
    /// seconds, and every exception is swallowed, so callers continue whatever happens.
    /// </summary>
    private async Task CloseDisplaySessionAsync(string displayId, string sessionId, string reason)
    {
        try
        {
            var port = txtPort.Text.Trim();
            var url = $"http://{server.IPAddress}:{port}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/displaysession_close_v1.nxscript" +
                      $"?display={Uri.EscapeDataString(displayId)}" +
                      $"&device={Uri.EscapeDataString(deviceId)}" +
                      $"&session={Uri.EscapeDataString(sessionId)}" +
                      $"&reason={Uri.EscapeDataString(reason)}";
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(3);
            await client.GetAsync(url);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Asks the server to move the display's session to this device under a new session id. The
    /// request repeats the display id as confirm= and includes the queue-risk acknowledgement. The
    /// method returns the reply only when it is Ok, Transferred and QueuePreserved and has a
    /// session id; otherwise it reports the error and returns null.
    /// </summary>
    private async Task<DisplaySessionResponse?> TransferDisplaySessionAsync(DisplayAssignment display)
    {
        if (!SiteRoutes.IsBoard(ServerScriptFolder, display.BoardScript))
        {
            UpdateStatus("The assigned display has an invalid board script.");
            return null;
        }

        var sessionId = Guid.NewGuid().ToString("D");
        var deviceHost = GetLocalIPv4Address() ?? registeredLocalIp;
        var port = txtPort.Text.Trim();
        var url =
            $"http://{server.IPAddress}:{port}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/displaysession_transfer_v1.nxscript" +
            $"?display={Uri.EscapeDataString(display.DisplayId)}" +
            $"&device={Uri.EscapeDataString(deviceId)}" +
            $"&session={Uri.EscapeDataString(sessionId)}" +
            $"&computer={Uri.EscapeDataString(EncodeText(Environment.MachineName))}" +
            $"&ip={Uri.EscapeDataString(deviceHost)}" +
            $"&confirm={Uri.EscapeDataString(display.DisplayId)}" +
            "&acknowledge=preserve-queue-risk";
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(6);
            var body = await client.GetStringAsync(url + "&t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var response = JsonSerializer.Deserialize<DisplaySessionResponse>(body);
            // A null reply fails the first test, so the later property reads only run on a
            // non-null response; its missing Error falls back to the default message.
            if (response?.Ok != true || !response.Transferred || !response.QueuePreserved ||
                string.IsNullOrWhiteSpace(response.SessionId))
            {
                throw new InvalidOperationException(
                    response?.Error ?? "The server did not complete the transfer safely.");
            }
            return response;
        }
        catch (Exception exception)
        {
            UpdateStatus("Unable to transfer the display: " + exception.Message);
            return null;
        }
    }
}
