/*
 * Shows a fixed-size modal notice that the companion keeps running in the system tray, with a
 * checkbox to suppress it in future. The caller reads DontShowAgain after the dialog closes.
 */
namespace TorneVex;

internal sealed class TrayContinuationDialog : Form
{
    /// <summary>
    /// Reads the checkbox directly, so it still holds the user's choice after ShowDialog returns.
    /// </summary>
    public bool DontShowAgain => dontShowAgain.Checked;
    private readonly CheckBox dontShowAgain = new();

    public TrayContinuationDialog()
    {
        Text = "PelneNo Companion Is Still Running";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(460, 190);
        Font = new Font("Segoe UI", 9F);

        var title = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            Location = new Point(22, 20),
            Text = "PelneNo Companion will continue running."
        };
        var message = new Label
        {
            Location = new Point(24, 58),
            Size = new Size(410, 48),
            Text = "The application is staying active in the system tray to maintain server connectivity, device registration, and status updates."
        };
        dontShowAgain.AutoSize = true;
        dontShowAgain.Location = new Point(25, 116);
        dontShowAgain.Text = "Don't show this again";
        // Setting DialogResult closes the modal dialog with OK when clicked.
        var ok = new Button
        {
            DialogResult = DialogResult.OK,
            Location = new Point(334, 145),
            Size = new Size(100, 30),
            Text = "OK"
        };
        // Pressing Enter also triggers OK, giving the same closing result.
        AcceptButton = ok;
        Controls.AddRange([title, message, dontShowAgain, ok]);
    }
}
