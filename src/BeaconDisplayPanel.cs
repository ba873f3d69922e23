/*
 * Shows Beacon-only display assignments in a four-column list, with a notice strip above it and an
 * action bar below it, and raises events so the host can open the live view, the utilities or
 * display management. The host pushes data in through UpdateDisplays, which rebuilds the rows,
 * keeps the earlier selection by display id and refreshes the notice. Selection changes go through
 * UpdateActions, which sets the buttons and the selection label from the current Selected value.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorneVex;

sealed class BeaconDisplayPanel : UserControl
{
    /// <summary>
    /// Raised only if the selected row still passes CanView when the button is clicked, not merely
    /// because the button was enabled.
    /// </summary>
    internal event Action<DisplayAssignment>? ViewLive;
    internal event Action<DisplayAssignment>? OpenUtilities;
    internal event Action? ManageDisplays;

    internal int Count => Displays.Items.Count;
    /// <summary>
    /// The cast depends on UpdateDisplays setting every row's Tag to its DisplayAssignment.
    /// </summary>
    internal int HiddenCount =>
        Displays.Items.Cast<ListViewItem>().Count(i => ((DisplayAssignment)i.Tag!).Hidden);
    internal readonly ListView Displays = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false
    };
    readonly Label notice = new()
    {
        Dock = DockStyle.Fill,
        ForeColor = Color.FromArgb(132, 83, 0),
        AutoEllipsis = true
    };
    readonly Button manage = new() { Text = "Open Manage Displays", AutoSize = true };
    readonly Button live = new()
    {
        Text = "View Live",
        AutoSize = true,
        Enabled = false
    };
    readonly Button utilities = new()
    {
        Text = "Beacon Utilities",
        AutoSize = true,
        Enabled = false
    };
    readonly Label selection = new()
    {
        AutoSize = false,
        Width = 460,
        Height = 30,
        AutoEllipsis = true,
        TextAlign = ContentAlignment.MiddleLeft
    };

    internal BeaconDisplayPanel()
    {
        Dock = DockStyle.Fill;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 3, 8, 3),
            ColumnCount = 1,
            RowCount = 3
        };
        // The three rows are filled in the order controls are added: the 34 px notice strip, then
        // the list taking the remaining height, then the 38 px action bar.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));

        var notices = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        notices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The manage button sizes to its text and the notice label takes the rest of the width.
        notices.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        notices.Controls.Add(notice);
        notices.Controls.Add(manage);
        layout.Controls.Add(notices);

        Displays.Columns.Add("Display", 300);
        Displays.Columns.Add("Assigned Beacon", 195);
        Displays.Columns.Add("Status", 235);
        Displays.Columns.Add("Last seen (server time)", 185);
        layout.Controls.Add(Displays);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            Padding = new Padding(0, 3, 0, 0)
        };
        actions.Controls.Add(selection);
        actions.Controls.Add(live);
        actions.Controls.Add(utilities);
        layout.Controls.Add(actions);
        Controls.Add(layout);
        Displays.SelectedIndexChanged += (_, _) => UpdateActions();
        live.Click += (_, _) =>
        {
            if (Selected is { } display && BeaconDisplayPresentation.CanView(display))
                ViewLive?.Invoke(display);
        };
        utilities.Click += (_, _) =>
        {
            if (Selected is { } display) OpenUtilities?.Invoke(display);
        };
        manage.Click += (_, _) => ManageDisplays?.Invoke();
    }

    /// <summary>
    /// Null unless exactly one row is selected, which with MultiSelect off means null when nothing
    /// is selected.
    /// </summary>
    internal DisplayAssignment? Selected =>
        Displays.SelectedItems.Count == 1
            ? Displays.SelectedItems[0].Tag as DisplayAssignment
            : null;

    void UpdateActions()
    {
        // Same test as the View Live click handler, so the button state and the action it triggers
        // agree.
        live.Enabled = Selected is { } display && BeaconDisplayPresentation.CanView(display);
        utilities.Enabled = Selected is not null;
        selection.Text = Selected?.ToString()
            ?? "Select a Beacon display. Local playback is unavailable.";
    }

    internal void UpdateDisplays(IEnumerable<DisplayAssignment> displays)
    {
        // Read before the list is cleared so the same display can be selected again after the
        // rebuild.
        var previous = Selected?.DisplayId ?? "";
        Displays.BeginUpdate();
        Displays.Items.Clear();
        // Only Beacon-only displays that are not deleted get a row, and hidden ones are still
        // listed and counted.
        foreach (var display in displays.Where(d => d.IsBeaconOnly && !d.Deleted))
        {
            var item = new ListViewItem([
                display.ToString(),
                BeaconDisplayPresentation.Identity(display),
                BeaconDisplayPresentation.Status(display),
                BeaconDisplayPresentation.LastSeen(display)
            ])
            { Tag = display };
            Displays.Items.Add(item);
            if (display.DisplayId == previous) item.Selected = true;
        }
        // If the earlier display is gone or nothing was selected, the first row is selected so the
        // action buttons have a target.
        if (Displays.SelectedItems.Count == 0 && Displays.Items.Count > 0)
            Displays.Items[0].Selected = true;
        Displays.EndUpdate();
        // For example 1 hidden gives "1 Beacon display is hidden", and 3 hidden give "3 Beacon
        // displays are hidden".
        notice.Text = HiddenCount > 0
            ? $"{HiddenCount} Beacon display{(HiddenCount == 1 ? " is" : "s are")} hidden in Control Panel > Manage Displays."
            : "Configured on this scoring server. Missing heartbeats do not prove the Beacon is offline.";
        notice.ForeColor = HiddenCount > 0 ? Color.FromArgb(132, 83, 0) : SystemColors.GrayText;
        // The shortcut to Manage Displays shows only while at least one listed display is hidden.
        manage.Visible = HiddenCount > 0;
        // Run once more after the rebuild so the buttons and the selection label match the final
        // selection and the new rows.
        UpdateActions();
    }
}
