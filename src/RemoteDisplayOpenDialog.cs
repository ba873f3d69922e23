namespace TorneVex;

// Shown when the requested display is already open on another Windows device. The default action is remote
// viewing; ownership transfer is only offered behind an explicit action. Remote host and address are both shown.
sealed class RemoteDisplayOpenDialog : Form {
	/// <summary>
	/// At most one of OpenLiveView and TakeOver is set. Cancel or closing the window leaves both
	/// false.
	/// </summary>
	public bool OpenLiveView { get; private set; }
	public bool TakeOver { get; private set; }

	public RemoteDisplayOpenDialog(string displayName, string computerName, string ipAddress,
			bool liveViewAvailable, bool beaconHosted) {
		Text = "Display Already Open";
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		ClientSize = new Size(550, 210);
		Font = new Font("Segoe UI", 9f);

		// The address is appended only when it is non-blank. Otherwise just the computer name is
		// shown.
		string computer = string.IsNullOrWhiteSpace(ipAddress)
			? computerName
			: computerName + " at " + ipAddress;
		Label detail = new Label {
			AutoSize = false,
			Location = new Point(24, 22),
			Size = new Size(502, 92),
			Text = beaconHosted
				? displayName + " is hosted by PelneNo Beacon " + computer + ".\r\n\r\n" +
				  (liveViewAvailable
					? "Beacon displays cannot be transferred to this PC. You can open a view-only mirror or cancel."
					: "Beacon displays cannot be transferred to this PC. Its view-only mirror is currently unavailable.")
				: displayName + " is already open on " + computer + ".\r\n\r\n" +
				  (liveViewAvailable
					? "You can view it remotely, cancel, or use the administrative transfer action."
					: "Live View capture is unavailable there. You can cancel or use the administrative transfer action.")
		};

		// Disabled when live view is unavailable. For a Beacon-hosted display that leaves Cancel
		// as the only usable button.
		Button openLive = new Button {
			Location = new Point(188, 150),
			Size = new Size(116, 34),
			Text = beaconHosted ? "Open View-Only Mirror" : "Open Live View",
			Font = new Font("Segoe UI", 9f, FontStyle.Bold),
			Enabled = liveViewAvailable
		};
		openLive.Click += (_, _) => {
			OpenLiveView = true;
			DialogResult = DialogResult.OK;
			Close();
		};

		Button takeOver = new Button {
			Location = new Point(310, 150),
			Size = new Size(116, 34),
			Text = "Transfer / Take Over",
			Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
			// Beacon-hosted displays cannot be transferred, so the action is hidden for them.
			Visible = !beaconHosted
		};
		takeOver.Click += (_, _) => {
			TakeOver = true;
			DialogResult = DialogResult.OK;
			Close();
		};

		// Cancel relies on the button's DialogResult and sets no flag.
		Button cancel = new Button {
			Location = new Point(432, 150),
			Size = new Size(90, 34),
			Text = "Cancel",
			DialogResult = DialogResult.Cancel
		};

		if (beaconHosted) {
			// Only one action (Open View-Only Mirror) is offered, so it takes the wider slot next to Cancel.
			openLive.Location = new Point(274, 150);
			openLive.Size = new Size(152, 34);
		}

		Controls.Add(detail);
		Controls.Add(openLive);
		Controls.Add(takeOver);
		Controls.Add(cancel);
		// Enter maps to the live-view action and Esc to Cancel. Take-over is only reachable by an
		// explicit click.
		AcceptButton = openLive;
		CancelButton = cancel;
	}
}
