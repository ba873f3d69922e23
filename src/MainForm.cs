/*
 * Builds and wires the main companion window. The constructor starts the meet summary and beacon
 * history sharing, starts the live view capture service and creates the heartbeat and reconnect
 * timers. The Configure methods then rearrange designer controls into a display tab page and a
 * three-row table layout. Connection changes go through SetConnectionState to the status label and
 * tray item. ApplyOperatingRole recomputes visibility, button enablement and window height from
 * the role and server.Connected, and is called repeatedly while the layout is built. It only
 * resizes the window once ConfigureMainLayout has placed serverControlsGroup inside the table.
 */
#pragma warning disable WFO5001
#pragma warning disable CA1416 // This companion application is Windows-only.
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;

namespace TorneVex;

public partial class MainForm : Form
{
    /// <summary>
    /// Built with ResolveHistoryMeetsAsync as its callback, and started only when the form is shown
    /// outside first-run test mode.
    /// </summary>
    private readonly BeaconHistorySharing beaconHistory;

    private System.ComponentModel.IContainer components;
    private Label lblTitle;
    private Label lblVersion;
    private Label lblConnectionStatus;
    private Label lblServerAddress;
    private TextBox txtServerAddress;
    private Button btnSearch;
    private Button btnConnect;
    private ListBox lstServers;
    private Label lblStatus;
    private Label lblPort;
    private TextBox txtPort;
    private Label lblDefaultPort;
    private Label lblServers;
    private Label lblConnectedServer;
    private GroupBox grpEventControls;
    private Label lblAssignedDisplay;
    private Button btnChangeAssignment;
    private Button btnOpenAssignedDisplay;
    private GroupBox grpComputerRole;
    private ComboBox cmbOperatingRole;
    private Label lblRoleDescription;
    private const int BeaconDiscoveryPort = 47777;
    private const string BeaconDiscoveryProtocol = "pelneno-beacon-discovery/1";
    private const string BeaconResponseProtocol = "pelneno-beacon/1";
    private const string BeaconEnrollmentProtocol = "pelneno-beacon-enroll/1";
    private readonly ServerInfo server = new();
    private readonly string deviceId;
    /// <summary>
    /// The 3-second timeout is well under the 10-second heartbeat interval, so a stalled request
    /// gives up before the next tick.
    /// </summary>
    private readonly HttpClient deviceHeartbeatClient = new() { Timeout = TimeSpan.FromSeconds(3) };
    private readonly bool firstRunTest;
    private readonly NotifyIcon trayIcon;
    private readonly ToolStripMenuItem trayOpenAssignedDisplayItem;
    private readonly ToolStripMenuItem trayOpenMonitorItem;
    private readonly ToolStripMenuItem trayConnectionStatusItem;
    private bool exitRequested;
    private readonly System.Windows.Forms.Timer deviceHeartbeatTimer;
    private readonly System.Windows.Forms.Timer reconnectTimer;
    private bool deviceHeartbeatInProgress;
    private bool displayRefreshInProgress;
    private bool localDisplayPreferencesLoaded;
    private int heartbeatsSinceDisplayRefresh;
    private readonly DisplayRefreshFeedback displayRefreshFeedback = new();
    private string registeredLocalIp = "";
    private bool connectionAttemptInProgress;
    private int heartbeatFailureCount;
    private int reconnectAttempt;
    private bool reconnectEnabled;
    private readonly CancellationTokenSource connectionLifetime = new();
    private readonly LiveViewCaptureService liveViewCaptureService;
    private Guid selectedServerIdentity;
    private readonly List<DisplayAssignment> availableDisplays = [];
    private readonly List<BeaconCandidate> discoveredBeacons = [];
    private readonly List<DeviceDisplayAssignment> deviceDisplayAssignments = [];
    /// <summary>
    /// Keys are compared case-insensitively, so display keys that differ only in letter case share
    /// one window entry.
    /// </summary>
    private readonly Dictionary<string, nint> displayWindows = new(StringComparer.OrdinalIgnoreCase);
    private readonly ListBox assignedDisplayList = new();
    private readonly TabControl configuredDisplayTabs = new();
    private readonly TabPage companionDisplaysTab = new("Companion Displays (0)");
    private readonly TabPage beaconDisplaysTab = new("Beacon Displays (0)");
    private readonly BeaconDisplayPanel beaconDisplayPanel = new();
    private readonly ComboBox assignedMonitorList = new();
    private readonly Button removeAssignedDisplayButton = new();
    private readonly Button openAllAssignedDisplaysButton = new();
    private readonly Button editMeetSelectionButton = new();
    private readonly GroupBox universalMeetGroup = new();
    /// <summary>
    /// Parallel two-element arrays: selector and session button at the same index belong together.
    /// </summary>
    private readonly ComboBox[] universalMeetSelectors = [new(), new()];
    private readonly Button[] universalSessionButtons = [new(), new()];
    private readonly List<MeetCatalogItem> universalMeetCatalog = [];
    private DisplayMeetSelection universalMeetSelection = new();
    private readonly MeetSummarySharing meetSummary;
    private readonly GroupBox serverControlsGroup = new();
    private readonly Button openControlPanelButton = new();
    private readonly Button openDisplayMonitorButton = new();
    private bool updatingUniversalMeetUi;
    private int preferredWindowHeight;
    private bool updatingAssignmentUi;
    /// <summary>
    /// -1 means no display has been selected yet.
    /// </summary>
    private int lastSelectableDisplayIndex = -1;
    private DisplayAssignment? assignedDisplay;
    private CompanionRole operatingRole;
    private CompanionConnectionState connectionState;
    /// <summary>
    /// Field initializers run before the constructor body, so this folder is ready for the
    /// meetSummary, live view URL and UtilityServer uses below.
    /// </summary>
    private readonly string ServerScriptFolder = SiteRoutes.SavedFolder(Settings.Default.SiteFolder);

    /// <summary>
    /// The statement order matters here: firstRunTest is assigned before
    /// ConfigureOperatingRoleSelector reads it, and the tray status item exists before
    /// SetConnectionState writes to it.
    /// </summary>
    public MainForm(bool firstRunTest = false)
    {
        // Must come first, because every Configure method below touches designer-created controls.
        InitializeComponent();
        beaconHistory = new(ResolveHistoryMeetsAsync);
        meetSummary = new(ServerScriptFolder, LocalSummaryVenue);
        // In first-run test mode both sharing services are constructed but never started.
        if (!firstRunTest) Shown += (_, _) => meetSummary.Start();
        if (!firstRunTest) Shown += (_, _) => beaconHistory.Start();
        ConfigureMultiDisplayControls();
        ConfigureUniversalMeetControls();
        ConfigureBranding();
        trayOpenAssignedDisplayItem = new ToolStripMenuItem("Open Selected Display");
        trayOpenMonitorItem = new ToolStripMenuItem("Open Display Monitor");
        trayConnectionStatusItem = new ToolStripMenuItem("Connection: Disconnected") { Enabled = false };
        trayIcon = CreateTrayIcon();
        this.firstRunTest = firstRunTest;
        // Restored only outside test mode; an unparseable saved value leaves the identity at
        // Guid.Empty.
        if (!firstRunTest && Guid.TryParse(Settings.Default.LastServerIdentity, out var savedIdentity)) selectedServerIdentity = savedIdentity;
        // Test mode uses a fresh random id each run instead of the persisted device identity.
        deviceId = firstRunTest ? Guid.NewGuid().ToString("D") : DeviceIdentity.GetOrCreate();
        liveViewCaptureService = new LiveViewCaptureService(deviceId,
            () => server.Connected && !string.IsNullOrWhiteSpace(server.IPAddress)
                ? $"http://{server.IPAddress}:{txtPort.Text.Trim()}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/"
                : null,
            () => deviceDisplayAssignments.ToList());
        // Starts even in first-run test mode; it only reaches a server when the URL delegate
        // returns non-null.
        liveViewCaptureService.Start();
        // Both timers are only created and subscribed here; nothing in this constructor starts
        // them.
        deviceHeartbeatTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        deviceHeartbeatTimer.Tick += DeviceHeartbeatTimer_Tick;
        reconnectTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        reconnectTimer.Tick += ReconnectTimer_Tick;
        // Automatic reconnect needs a saved server address and is never enabled in test mode.
        reconnectEnabled = !firstRunTest && !string.IsNullOrWhiteSpace(Settings.Default.LastServerAddress);
        ConfigureOperatingRoleSelector();
        ConfigureServerControls();
        // The menu must exist before ConfigureMainLayout reads MainMenuStrip.Height.
        ConfigureApplicationMenu();
        ConfigureMainLayout();
        // First call after ConfigureMainLayout, so the earlier calls skipped resizing and this one
        // applies the role's window height.
        ApplyOperatingRole();

        // Nothing is connected in a fresh companion process.
        lblConnectedServer.Visible = false;
        grpEventControls.Visible = false;
        // Set explicitly so the later visibility checks, which all test server.Connected, start
        // hidden.
        server.Connected = false;
        SetConnectionState(CompanionConnectionState.Disconnected);

        txtServerAddress.Text = firstRunTest ? "" : Settings.Default.LastServerAddress;
        // Falls back to port 10088 in test mode or when the saved port is blank.
        txtPort.Text = firstRunTest || string.IsNullOrWhiteSpace(Settings.Default.LastServerPort) ? "10088" : Settings.Default.LastServerPort;
        if (firstRunTest)
        {
            // Overwrites the title set by ConfigureBranding; splitting on '-' keeps only the part
            // before any suffix, e.g. "1.4.0-beta" becomes "1.4.0".
            Text = "pelneNo Companion " + Application.ProductVersion.Split('-')[0] + " — First-Run Test";
            UpdateStatus("First-run test mode — no saved installation settings loaded");
        }
    }

    private void ConfigureBranding()
    {
        // Same suffix stripping as the test-mode title, e.g. "2.1.0-rc1" shows as "2.1.0".
        string version = Application.ProductVersion.Split('-')[0];
        Text = "pelneNo Companion " + version;
        lblTitle.Visible = false;
        lblVersion.Text = "Version " + version;
        // Keep the build marker fixed in the low-right corner, even when the window is resized.
        lblVersion.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        // Positioned against the current ClientSize. ConfigureMainLayout later moves lblVersion
        // into a table row and replaces this anchor, so this placement only holds until then.
        lblVersion.Location = new Point(ClientSize.Width - lblVersion.PreferredWidth - 14, ClientSize.Height - lblVersion.PreferredHeight - 10);
        // The banner spans Y 34 to 98, so 108 keeps the status label just below it.
        lblConnectionStatus.Top = 108;

        var banner = new PictureBox
        {
            Location = new Point(24, 34),
            Size = new Size(ClientSize.Width - 48, 64),
            BackColor = Color.Black,
            SizeMode = PictureBoxSizeMode.Zoom,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
            TabStop = false
        };
        // Matching by suffix tolerates whatever prefix the manifest resource name carries; if
        // nothing matches, the banner stays a plain black strip.
        string? resourceName = typeof(MainForm).Assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("TorneVexBrandBanner.png", StringComparison.OrdinalIgnoreCase));
        if (resourceName is not null)
        {
            using var stream = typeof(MainForm).Assembly.GetManifestResourceStream(resourceName);
            if (stream is not null)
            {
                using var image = Image.FromStream(stream);
                // Copying into a new Bitmap lets the stream and the decoded image both be
                // disposed. An image loaded with Image.FromStream needs its stream kept open.
                banner.Image = new Bitmap(image);
            }
        }
        Controls.Add(banner);
        // Sent behind the designer controls so the banner never covers them; the status label is
        // then raised explicitly.
        banner.SendToBack();
        lblConnectionStatus.BringToFront();
    }

    private void UpdateStatus(string message)
    {
        lblStatus.Text = "Status: " + message;
    }

    private void UpdateConnectionIndicator()
    {
        // Connecting and Reconnecting share the orange colour; anything other than Connected or
        // those two shows red.
        if (connectionState == CompanionConnectionState.Connected)
        {
            lblConnectionStatus.Text = "● Connected";
            lblConnectionStatus.ForeColor = Color.Green;
        }
        else if (connectionState is CompanionConnectionState.Connecting or CompanionConnectionState.Reconnecting)
        {
            string progress = connectionState == CompanionConnectionState.Connecting ? "Connecting" : "Reconnecting";
            lblConnectionStatus.Text = "● " + progress;
            lblConnectionStatus.ForeColor = Color.DarkOrange;
        }
        else
        {
            lblConnectionStatus.Text = "● Disconnected";
            lblConnectionStatus.ForeColor = Color.Red;
        }
        // The tray uses the enum name directly, e.g. "Connection: Reconnecting".
        trayConnectionStatusItem.Text = "Connection: " + connectionState.ToString();
    }

    /// <summary>
    /// Keeps the field and both indicators in step; assigning connectionState anywhere else would
    /// leave the label and tray stale.
    /// </summary>
    private void SetConnectionState(CompanionConnectionState state)
    {
        connectionState = state;
        UpdateConnectionIndicator();
    }

    private void ShowConnectedDisplays(string displayName, string address)
    {
        lblConnectedServer.Text = $"Connected Server: {displayName} ({address})";
        lblConnectedServer.Visible = true;
        // ApplyOperatingRole shows the display group only when server.Connected is already true,
        // so callers must set it before calling this.
        ApplyOperatingRole();
    }

    private void HideConnectedDisplays()
    {
        lblConnectedServer.Visible = false;
        grpEventControls.Visible = false;
        universalMeetGroup.Visible = false;
        // Clears the Beacon tab with an empty list, while the other groups are hidden directly
        // without going through ApplyOperatingRole.
        UpdateBeaconDisplayTab([]);
    }

    private void ConfigureOperatingRoleSelector()
    {
        cmbOperatingRole.Items.Clear();
        cmbOperatingRole.Items.Add(CompanionRoleOptions.ToDisplayName(CompanionRole.DisplayPc));
        cmbOperatingRole.Items.Add(CompanionRoleOptions.ToDisplayName(CompanionRole.ServerControlPc));
        cmbOperatingRole.Items.Add(CompanionRoleOptions.ToDisplayName(CompanionRole.Both));
        operatingRole = firstRunTest ? CompanionRole.DisplayPc : CompanionRoleOptions.Parse(Settings.Default.OperatingRole);
        // Casting the role to an index relies on the three items above being added in the same
        // order as the enum's underlying values.
        cmbOperatingRole.SelectedIndex = (int)operatingRole;
        ApplyOperatingRole();
    }

    private void ApplyOperatingRole()
    {
        lblRoleDescription.Text = CompanionRoleOptions.GetDescription(operatingRole);
        // A display surface exists when connected and either the role allows display actions or
        // Beacon displays are present. For example, ServerControlPc with two Beacon displays still
        // shows the group and gets the 858 height.
        bool hasDisplaySurface = server.Connected && (CompanionRoleOptions.AllowsDisplayActions(operatingRole) || beaconDisplayPanel.Count > 0);
        grpEventControls.Visible = hasDisplaySurface;
        companionDisplaysTab.Enabled = CompanionRoleOptions.AllowsDisplayActions(operatingRole);
        // When the companion tab is disabled, selection moves to the Beacon tab, but only if that
        // page is currently among the tabs.
        if (!companionDisplaysTab.Enabled && configuredDisplayTabs.TabPages.Contains(beaconDisplaysTab))
            configuredDisplayTabs.SelectedTab = beaconDisplaysTab;
        universalMeetGroup.Visible = server.Connected;
        // Always shown from here on, even though ConfigureServerControls hides it first.
        serverControlsGroup.Visible = true;
        openControlPanelButton.Enabled = server.Connected && operatingRole != CompanionRole.DisplayPc;
        openDisplayMonitorButton.Enabled = server.Connected && operatingRole != CompanionRole.DisplayPc;
        // The compact 574-pixel height applies only to ServerControlPc with no display surface;
        // every other case gets 858.
        int requiredHeight = operatingRole == CompanionRole.ServerControlPc && !hasDisplaySurface ? 574 : 858;
        // preferredWindowHeight starts at 0, so the first call after layout always resizes; later
        // calls resize only when the required height changes.
        if (serverControlsGroup.Parent is TableLayoutPanel && preferredWindowHeight != requiredHeight)
        {
            preferredWindowHeight = requiredHeight;
            if (WindowState == FormWindowState.Normal)
            {
                var workingArea = Screen.FromControl(this).WorkingArea;
                var preferredSize = SizeFromClientSize(new Size(ClientSize.Width, requiredHeight));
                // Capped to the screen's working area so a small screen never gets a window taller
                // than it can show.
                Size = new Size(Math.Min(preferredSize.Width, workingArea.Width), Math.Min(preferredSize.Height, workingArea.Height));
                // The Math.Max bounds keep Clamp's minimum no greater than its maximum when the
                // window fills the whole working area.
                if (Visible) Location = new Point(Math.Clamp(Left, workingArea.Left, Math.Max(workingArea.Left, workingArea.Right - Width)), Math.Clamp(Top, workingArea.Top, Math.Max(workingArea.Top, workingArea.Bottom - Height)));
            }
        }
        UpdateTrayDisplayAction();
    }

    private void ConfigureMainLayout()
    {
        // The scrollable panel takes the 100% row. The server controls get a fixed 76-pixel row
        // and the version label an auto-sized row beneath.
        var contentPanel = new Panel { Size = ClientSize, Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
        var layoutRoot = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        layoutRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layoutRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layoutRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        layoutRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        int menuHeight = MainMenuStrip.Height;
        // ToArray snapshots the collection because moving each control into contentPanel removes
        // it from Controls during the loop.
        foreach (Control control in Controls.Cast<Control>().Where(c => c != MainMenuStrip && c != serverControlsGroup && c != lblVersion).ToArray())
        {
            var location = control.Location;
            contentPanel.Controls.Add(control);
            // Controls shift up by the menu height since the panel already starts below the menu,
            // clamped at 0. With a 24-pixel menu, the banner at Y 34 moves to 10.
            control.Location = new Point(location.X, Math.Max(0, location.Y - menuHeight));
        }
        layoutRoot.Controls.Add(contentPanel, 0, 0);
        serverControlsGroup.Dock = DockStyle.Fill;
        serverControlsGroup.Margin = new Padding(12, 2, 12, 2);
        layoutRoot.Controls.Add(serverControlsGroup, 0, 1);
        lblVersion.Anchor = AnchorStyles.Right;
        lblVersion.Margin = new Padding(0, 0, 14, 5);
        layoutRoot.Controls.Add(lblVersion, 0, 2);
        Controls.Add(layoutRoot);
        // Bringing the Fill-docked table to the front makes it dock last, so it fills the space
        // left under the menu strip.
        layoutRoot.BringToFront();
    }

    private void ConfigureServerControls()
    {
        serverControlsGroup.Text = "Server Controls";
        serverControlsGroup.Padding = new Padding(8, 4, 8, 6);
        // Hidden until ApplyOperatingRole, called at the end of this method, makes it visible.
        serverControlsGroup.Visible = false;

        openControlPanelButton.Text = "Open Control Panel";
        openControlPanelButton.Dock = DockStyle.Fill;
        openControlPanelButton.Click += async (_, _) => await OpenServerWindowAsync("controlpanel_v1.nxscript", "Control Panel", new Size(1280, 820));
        openDisplayMonitorButton.Text = "Open Display Monitor";
        openDisplayMonitorButton.Dock = DockStyle.Fill;
        openDisplayMonitorButton.Click += async (_, _) => await OpenServerWindowAsync("displaymonitor_v1.nxscript", "Display Monitor", new Size(720, 520), true);
        var openUtilitiesButton = new Button { Text = "Beacon Utilities", Dock = DockStyle.Fill };
        openUtilitiesButton.Click += (_, _) => ShowBeaconUtilities();
        var buttonRow = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 3 };
        // Three equal percentage columns, each 100/3 ≈ 33.3% of the row width.
        for (int i = 0; i < buttonRow.ColumnCount; i++) buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / buttonRow.ColumnCount));
        buttonRow.Controls.Add(openControlPanelButton, 0, 0);
        buttonRow.Controls.Add(openDisplayMonitorButton, 1, 0);
        buttonRow.Controls.Add(openUtilitiesButton, 2, 0);
        serverControlsGroup.Controls.Add(buttonRow);
        ApplyOperatingRole();
    }

    private void ConfigureMultiDisplayControls()
    {
        grpEventControls.Text = "Configured Displays";
        grpEventControls.Height = 284;
        grpEventControls.Width = 968;
        grpEventControls.Top = 450;
        // Temporary height; ApplyOperatingRole later resizes the window to 574 or 858 once the
        // table layout exists.
        ClientSize = new Size(ClientSize.Width, 680);
        lblVersion.Top = ClientSize.Height - 24;

        lblAssignedDisplay.Visible = false;

        assignedDisplayList.Location = new(18, 26);
        assignedDisplayList.IntegralHeight = false;
        assignedDisplayList.Size = new(650, 214);
        assignedDisplayList.DrawMode = DrawMode.OwnerDrawVariable;
        assignedDisplayList.ItemHeight = 21;
        assignedDisplayList.DrawItem += DrawConfiguredDisplayItem;
        assignedDisplayList.SelectedIndexChanged += (_, _) => SelectAssignedDisplay();

        var monitorLabel = new Label { AutoSize = true, Location = new(680, 28), Text = "Display monitor" };
        assignedMonitorList.DropDownStyle = ComboBoxStyle.DropDownList;
        assignedMonitorList.Location = new(680, 50);
        assignedMonitorList.Size = new(260, 23);
        // This handler also fires on programmatic selection changes, not only on user picks.
        assignedMonitorList.SelectedIndexChanged += async (_, _) => await ChangeAssignedMonitorAsync();

        btnChangeAssignment.Location = new(18, 250);
        btnChangeAssignment.Size = new(130, 30);
        btnChangeAssignment.Text = "Add Display";
        editMeetSelectionButton.Location = new(160, 250);
        editMeetSelectionButton.Size = new(145, 30);
        editMeetSelectionButton.Text = "Meet Selection";
        editMeetSelectionButton.Visible = false;
        editMeetSelectionButton.Click += async (_, _) => await EditSelectedMeetSelectionAsync();
        btnOpenAssignedDisplay.Location = new(680, 82);
        btnOpenAssignedDisplay.Size = new(260, 42);
        btnOpenAssignedDisplay.Text = "Open Selected";
        removeAssignedDisplayButton.Visible = false;
        openAllAssignedDisplaysButton.Location = new(680, 136);
        openAllAssignedDisplaysButton.Size = new(260, 32);
        openAllAssignedDisplaysButton.Text = "Open Available Displays";
        openAllAssignedDisplaysButton.Click += async (_, _) => await OpenAllAssignedDisplaysAsync();

        grpEventControls.Controls.Add(assignedDisplayList);
        grpEventControls.Controls.Add(monitorLabel);
        grpEventControls.Controls.Add(assignedMonitorList);
        grpEventControls.Controls.Add(editMeetSelectionButton);
        grpEventControls.Controls.Add(openAllAssignedDisplaysButton);
        grpEventControls.Text = "";
        // The tab control takes the group's full 968×284 area and becomes its only child once the
        // loop below empties the group.
        configuredDisplayTabs.SetBounds(0, 0, 968, 284);
        configuredDisplayTabs.TabPages.Add(companionDisplaysTab);
        // Move the companion display controls into their own page, separate from the Beacon tab.
        foreach (Control control in grpEventControls.Controls.Cast<Control>().ToArray())
        {
            // Every moved control shifts up 22 pixels, and controls at the 18-pixel left margin
            // move to 10.
            control.Top -= 22;
            if (control.Left == 18) control.Left = 10;
            companionDisplaysTab.Controls.Add(control);
        }
        assignedDisplayList.Top = 5;
        // Overrides the loop's shift, putting both buttons at 223 on the same row.
        btnChangeAssignment.Top = editMeetSelectionButton.Top = 250 - 27;
        beaconDisplaysTab.Controls.Add(beaconDisplayPanel);
        grpEventControls.Controls.Add(configuredDisplayTabs);
        beaconDisplayPanel.ViewLive += async display => await OpenBeaconLiveViewAsync(display);
        beaconDisplayPanel.OpenUtilities += display =>
            ShowBeaconUtilities(BeaconDisplayPresentation.PreferredId(display));
        beaconDisplayPanel.ManageDisplays += async () =>
        {
            // Awaited first so the guidance message appears after the Control Panel window has
            // been opened.
            await OpenServerWindowAsync("controlpanel_v1.nxscript", "Control Panel — Manage Displays", new Size(1280, 820));
            UpdateStatus("In Control Panel, choose Manage Displays to review or restore hidden Beacon displays.");
        };
    }

    private void ShowBeaconUtilities(string? preferredBeaconId = null)
    {
        // A current server is offered only when connected and the port text parses. The name comes
        // from the discovered entry with the same address, or falls back to the IP address.
        UtilityServer? currentServer = server.Connected && int.TryParse(txtPort.Text, out var port)
            ? new UtilityServer(server.IPAddress, port, ServerScriptFolder,
                lstServers.Items.OfType<DiscoveredServer>().FirstOrDefault(s => s.Address == server.IPAddress)?.ComputerName
                ?? server.IPAddress)
            : null;
        // Shown modally; the using declaration disposes the dialog once ShowDialog returns.
        using var utilities = new BeaconUtilitiesDialog(true, currentServer,
            DiscoverUtilityServersAsync, preferredBeaconId);
        utilities.ShowDialog(this);
    }
}
