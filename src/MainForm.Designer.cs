namespace TorneVex;

partial class MainForm
{
    /// <summary>
    /// Locations are in form coordinates, menu included: ConfigureMainLayout later moves every
    /// control into the scrolling panel below the menu, and ConfigureMultiDisplayControls moves
    /// the contents of grpEventControls into the Companion Displays tab. The band from 380 down to
    /// grpEventControls (450) is left for the universal meet group.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        lblTitle = new Label();
        lblVersion = new Label();
        lblConnectionStatus = new Label();
        lblServerAddress = new Label();
        txtServerAddress = new TextBox();
        lblPort = new Label();
        txtPort = new TextBox();
        lblDefaultPort = new Label();
        btnSearch = new Button();
        btnConnect = new Button();
        lblServers = new Label();
        lstServers = new ListBox();
        lblConnectedServer = new Label();
        lblStatus = new Label();
        grpComputerRole = new GroupBox();
        cmbOperatingRole = new ComboBox();
        lblRoleDescription = new Label();
        grpEventControls = new GroupBox();
        lblAssignedDisplay = new Label();
        btnChangeAssignment = new Button();
        btnOpenAssignedDisplay = new Button();
        grpComputerRole.SuspendLayout();
        grpEventControls.SuspendLayout();
        SuspendLayout();

        lblTitle.AutoSize = true;
        lblTitle.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
        lblTitle.Location = new Point(24, 34);
        lblTitle.Text = "pelneNo Companion";

        lblVersion.AutoSize = true;
        lblVersion.ForeColor = SystemColors.GrayText;

        lblConnectionStatus.AutoSize = true;
        lblConnectionStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblConnectionStatus.Location = new Point(24, 108);
        lblConnectionStatus.Text = "● Disconnected";

        lblServerAddress.AutoSize = true;
        lblServerAddress.Location = new Point(24, 132);
        lblServerAddress.Text = "Server address";
        txtServerAddress.Location = new Point(24, 152);
        txtServerAddress.Size = new Size(250, 23);
        txtServerAddress.TabIndex = 0;

        lblPort.AutoSize = true;
        lblPort.Location = new Point(286, 132);
        lblPort.Text = "Port";
        txtPort.Location = new Point(286, 152);
        txtPort.Size = new Size(70, 23);
        txtPort.TabIndex = 1;
        lblDefaultPort.AutoSize = true;
        lblDefaultPort.ForeColor = SystemColors.GrayText;
        lblDefaultPort.Location = new Point(364, 156);
        lblDefaultPort.Text = "Default: 10088";

        btnSearch.Location = new Point(24, 186);
        btnSearch.Size = new Size(150, 30);
        btnSearch.TabIndex = 2;
        btnSearch.Text = "Search Network";
        btnSearch.Click += btnSearch_Click;
        btnConnect.Location = new Point(184, 186);
        btnConnect.Size = new Size(120, 30);
        btnConnect.TabIndex = 3;
        btnConnect.Text = "Connect";
        btnConnect.Click += async (_, _) => await ConnectToServerAsync(false);

        lblServers.AutoSize = true;
        lblServers.Location = new Point(24, 224);
        lblServers.Text = "Servers found on this network";
        lstServers.IntegralHeight = false;
        lstServers.Location = new Point(24, 244);
        lstServers.Size = new Size(520, 84);
        lstServers.TabIndex = 4;
        lstServers.SelectedIndexChanged += lstServers_SelectedIndexChanged;

        lblConnectedServer.AutoSize = true;
        lblConnectedServer.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblConnectedServer.Location = new Point(24, 334);

        grpComputerRole.Location = new Point(570, 128);
        grpComputerRole.Size = new Size(406, 118);
        grpComputerRole.Text = "This computer's role";
        cmbOperatingRole.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbOperatingRole.Location = new Point(14, 24);
        cmbOperatingRole.Size = new Size(378, 23);
        cmbOperatingRole.SelectedIndexChanged += async (_, _) => await ChangeOperatingRoleAsync();
        lblRoleDescription.Location = new Point(14, 54);
        lblRoleDescription.Size = new Size(378, 56);
        grpComputerRole.Controls.Add(cmbOperatingRole);
        grpComputerRole.Controls.Add(lblRoleDescription);

        lblStatus.AutoEllipsis = true;
        lblStatus.Location = new Point(24, 356);
        lblStatus.Size = new Size(952, 22);
        lblStatus.Text = "Status: Ready";

        lblAssignedDisplay.AutoSize = true;
        lblAssignedDisplay.Location = new Point(18, 26);
        btnChangeAssignment.Click += btnChangeAssignment_Click;
        btnOpenAssignedDisplay.Click += btnOpenAssignedDisplay_Click;
        grpEventControls.Location = new Point(16, 450);
        grpEventControls.Size = new Size(968, 284);
        grpEventControls.Controls.Add(lblAssignedDisplay);
        grpEventControls.Controls.Add(btnChangeAssignment);
        grpEventControls.Controls.Add(btnOpenAssignedDisplay);

        ClientSize = new Size(1000, 600);
        Font = new Font("Segoe UI", 9F);
        Icon = SystemIcons.Application;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "pelneNo Companion";
        Controls.AddRange([lblTitle, lblConnectionStatus, lblServerAddress, txtServerAddress, lblPort, txtPort,
            lblDefaultPort, btnSearch, btnConnect, lblServers, lstServers, lblConnectedServer, grpComputerRole,
            lblStatus, grpEventControls, lblVersion]);
        grpComputerRole.ResumeLayout(false);
        grpEventControls.ResumeLayout(false);
        grpEventControls.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// The role box is also set from code (ConfigureOperatingRoleSelector assigns operatingRole
    /// first), so only a change to a different role is saved and registered. A first-run test
    /// persists no settings.
    /// </summary>
    private async Task ChangeOperatingRoleAsync()
    {
        if (cmbOperatingRole.SelectedIndex < 0 || (CompanionRole)cmbOperatingRole.SelectedIndex == operatingRole) return;
        operatingRole = (CompanionRole)cmbOperatingRole.SelectedIndex;
        if (!firstRunTest)
        {
            Settings.Default.OperatingRole = CompanionRoleOptions.ToToken(operatingRole);
            Settings.Default.Save();
        }
        ApplyOperatingRole();
        if (server.Connected) await RegisterDeviceAsync();
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (reconnectEnabled) await ConnectToServerAsync(true);
    }

    /// <summary>
    /// Closing the window only hides it to the tray; tray Exit and File ▸ Exit set exitRequested
    /// first, and Windows shutting down always ends the program.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!exitRequested && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            // Mono shows a hidden form again when ShowInTaskbar changes, so it changes first.
            ShowInTaskbar = false;
            Hide();
            trayIcon.Visible = true;
            if (!Settings.Default.HideToTrayNoticeDismissed)
            {
                using var notice = new TrayContinuationDialog();
                notice.ShowDialog();
                if (notice.DontShowAgain)
                {
                    Settings.Default.HideToTrayNoticeDismissed = true;
                    Settings.Default.Save();
                }
            }
            return;
        }
        // Pending connection work sees the cancellation and leaves the closing form alone.
        connectionLifetime.Cancel();
        trayIcon.Visible = false;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            connectionLifetime.Cancel();
            trayIcon.Dispose();
            deviceHeartbeatTimer.Dispose();
            reconnectTimer.Dispose();
            deviceHeartbeatClient.Dispose();
            meetSummary.Dispose();
            beaconHistory.Dispose();
            liveViewCaptureService.Dispose();
            components?.Dispose();
        }
        base.Dispose(disposing);
    }
}
