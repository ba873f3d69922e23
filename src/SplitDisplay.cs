/*
 * Describes the two 1x2 split boards, each pairing a top and bottom event, and derives their board
 * type and script names from the pair code. Lookups match a board type, label or script name
 * against the fixed list and return null when nothing matches. Callers can check that the folder
 * is the Beta (Testing) one and confirm the server hosts working board and control files.
 */
namespace TorneVex;

internal sealed record SplitDisplay(string Pair, string Label, string TopEvent, string BottomEvent, int Order)
{
    internal static readonly SplitDisplay[] All =
    [
        new("vtbb", "1x2 Split - VT/BB", "vault", "beam", 6),
        new("ubfx", "1x2 Split - UB/FX", "bars", "floor", 7),
    ];

    /// <summary>
    /// For "vtbb" this gives "womens-split-vtbb", "splitvtbbboard_v1.nxscript" and
    /// "controlsplitvtbb_v1.nxscript".
    /// </summary>
    internal string BoardType => "womens-split-" + Pair;
    internal string BoardScript => "split" + Pair + "board_v1.nxscript";
    internal string ControlScript => "controlsplit" + Pair + "_v1.nxscript";

    internal static SplitDisplay? ForBoardType(string boardType)
        => All.FirstOrDefault(split => split.BoardType == boardType);

    internal static SplitDisplay? ForLabel(string label)
        => All.FirstOrDefault(split => split.Label == label);

    internal static SplitDisplay? ForBoardScript(string boardScript)
        => All.FirstOrDefault(split => split.BoardScript == boardScript || "womens/" + split.BoardScript == boardScript);

    internal static void EnsureBeta(string folder)
    {
        if (folder != "Testing")
            throw new InvalidOperationException("The 1x2 Split boards require Beta (Testing).");
    }

    internal async Task VerifyServerAsync(HttpClient client, string siteRoot)
    {
        try
        {
            var board = await client.GetStringAsync(siteRoot + BoardScript + "?preview=1");
            var control = await client.GetStringAsync(siteRoot + ControlScript);
            if (board.Contains("data-event=\"" + TopEvent + "\"", StringComparison.Ordinal) &&
                board.Contains("data-event=\"" + BottomEvent + "\"", StringComparison.Ordinal) &&
                control.Contains(BoardType, StringComparison.Ordinal))
                return;
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("Install the " + Label + " board and control files on this Beta (Testing) server.", ex);
        }
        // Reached when both files downloaded but the content check failed.
        throw new InvalidOperationException("Install the " + Label + " board and control files on this Beta (Testing) server.");
    }
}
