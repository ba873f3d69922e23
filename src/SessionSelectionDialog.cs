/*
 * Modal picker that lists a meet's sessions as checkboxes and returns the ones left checked. An
 * empty selection is described to the user as allowing every session.
 */
namespace TorneVex;

sealed class SessionSelectionDialog : Form {
	readonly CheckedListBox sessions = new CheckedListBox();

	public SessionSelectionDialog(string meetName, IReadOnlyList<string> availableSessions,
			IReadOnlyList<string> selectedSessions) {
		Text = "Select Sessions - " + meetName;
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		ClientSize = new System.Drawing.Size(410, 360);

		var detail = new Label {
			Text = "Select the sessions this meet should display.\r\nLeave every session unchecked to allow all sessions.",
			Location = new System.Drawing.Point(16, 14),
			Size = new System.Drawing.Size(378, 42)
		};
		// One click toggles a box, instead of first selecting the row.
		sessions.CheckOnClick = true;
		sessions.Location = new System.Drawing.Point(16, 62);
		sessions.Size = new System.Drawing.Size(378, 238);
		// Selected sessions are merged in even if they are no longer available, so a saved choice
		// stays visible. Blanks are dropped, duplicates collapse ignoring case, and the list is
		// sorted ignoring case. Example: available {"b","A"} and selected {"a"} gives a checked
		// "A" followed by "b".
		foreach (var session in availableSessions.Concat(selectedSessions).Where(value => !string.IsNullOrWhiteSpace(value))
				.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase)) {
			sessions.Items.Add(session, selectedSessions.Contains(session, StringComparer.OrdinalIgnoreCase));
		}

		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel,
			Location = new System.Drawing.Point(204, 316), Size = new System.Drawing.Size(90, 30) };
		var save = new Button { Text = "Use Sessions", DialogResult = DialogResult.OK,
			Location = new System.Drawing.Point(304, 316), Size = new System.Drawing.Size(90, 30) };

		Controls.Add(detail);
		Controls.Add(sessions);
		Controls.Add(cancel);
		Controls.Add(save);
		AcceptButton = save;
		CancelButton = cancel;
	}

	/// <summary>
	/// Read from the live check state, so names come back with the casing shown in the list, which
	/// may differ from the caller's selected list.
	/// </summary>
	public List<string> SelectedSessions => sessions.CheckedItems.Cast<string>().ToList();
}
