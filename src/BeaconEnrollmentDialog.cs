/*
 * Modal dialog that reports a Beacon found at an address and lets the user pick one of five event
 * types for it. The caller reads SelectedEventType after an OK result. Both buttons close the form
 * by setting DialogResult, and Enter and Esc map to them through AcceptButton and CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorneVex;

sealed class BeaconEnrollmentDialog : Form
{
    readonly ComboBox eventSelector = new();

    public BeaconEnrollmentDialog(string beaconName, string address)
    {
        Text = "Add PelneNo Beacon";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(470, 225);
        Controls.Add(new Label
        {
            AutoSize = false,
            Location = new Point(22, 18),
            Size = new Size(426, 48),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Text = $"Companion found {beaconName} at {address}.\r\nChoose the event this Beacon will display."
        });
        Controls.Add(new Label
        {
            AutoSize = true,
            Location = new Point(22, 82),
            Text = "Beacon event"
        });
        // DropDownList blocks free text, so the value always comes from one of the listed choices.
        eventSelector.DropDownStyle = ComboBoxStyle.DropDownList;
        eventSelector.Location = new Point(22, 105);
        eventSelector.Size = new Size(426, 25);
        // Each choice pairs the event type returned to the caller with the label shown to the
        // user, and "all" is the 4x1 entry.
        eventSelector.Items.AddRange([
            new EventChoice("vault", "Vault: Beacon"),
            new EventChoice("bars", "Bars: Beacon"),
            new EventChoice("beam", "Beam: Beacon"),
            new EventChoice("floor", "Floor: Beacon"),
            new EventChoice("all", "4x1: Beacon")
        ]);
        // Preselects the first choice, vault, so pressing OK without touching the list still
        // returns a value.
        eventSelector.SelectedIndex = 0;
        Controls.Add(eventSelector);
        Controls.Add(new Label
        {
            AutoSize = false,
            ForeColor = SystemColors.GrayText,
            Location = new Point(22, 137),
            Size = new Size(426, 34),
            Text = "Companion will create the display name automatically and start the Beacon scoreboard."
        });
        var add = new Button
        {
            Text = "Add Beacon",
            DialogResult = DialogResult.OK,
            Location = new Point(262, 181),
            Size = new Size(90, 30)
        };
        var cancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(358, 181),
            Size = new Size(90, 30)
        };
        Controls.Add(add);
        Controls.Add(cancel);
        AcceptButton = add;
        CancelButton = cancel;
    }

    /// <summary>
    /// Falls back to "vault", the same as the preselected first entry, when SelectedItem is not an
    /// EventChoice.
    /// </summary>
    public string SelectedEventType =>
        (eventSelector.SelectedItem as EventChoice)?.EventType ?? "vault";

    sealed record EventChoice(string EventType, string Label)
    {
        /// <summary>
        /// The combo box shows each item's ToString, so the list shows only the label and not the
        /// event type.
        /// </summary>
        public override string ToString() => Label;
    }
}
