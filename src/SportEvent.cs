namespace TorneVex;

internal static class SportEvent
{
    /// <summary>
    /// The scoreboard script of an event id: women's and shared events use "{event}board_v1",
    /// men-only apparatus "mens{event}board_v1". Unknown ids give the floor board.
    /// </summary>
    internal static string ScriptName(string eventType) => eventType switch
    {
        "vault" or "bars" or "beam" or "floor" or "all" => eventType + "board_v1.nxscript",
        "pommel" or "rings" or "parallelbars" or "highbar" => "mens" + eventType + "board_v1.nxscript",
        _ => "floorboard_v1.nxscript"
    };
}
