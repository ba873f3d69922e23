/*
 * Builds a fixed, ordered list of event and board choices for a Beacon: women's boards first, then
 * one "all" entry per split display, then the men's boards. It also checks a Beacon status for the
 * firmware capability that a board needs.
 */
using System.Text.Json;

namespace TorneVex;

internal sealed record BeaconEventChoice(string EventType, string BoardType, string Label)
{
    public static readonly BeaconEventChoice[] All;

    static BeaconEventChoice()
    {
        var choices = new List<BeaconEventChoice>
        {
            new("vault", "womens-vault", "Women's Vault"),
            new("bars", "womens-bars", "Women's Bars"),
            new("beam", "womens-beam", "Women's Beam"),
            new("floor", "womens-floor", "Women's Floor"),
            new("all", "womens-4x1", "Women's 4x1")
        };
        // Every split display becomes event type "all" with its own board type and label.
        choices.AddRange(SplitDisplay.All.Select(
            split => new BeaconEventChoice("all", split.BoardType, split.Label)));
        choices.Add(new("floor", "mens-floor", "Men's Floor"));
        choices.Add(new("pommel", "mens-pommel", "Men's Pommel Horse"));
        choices.Add(new("rings", "mens-rings", "Men's Rings"));
        choices.Add(new("vault", "mens-vault", "Men's Vault"));
        choices.Add(new("parallelbars", "mens-parallelbars", "Men's Parallel Bars"));
        choices.Add(new("highbar", "mens-highbar", "Men's High Bar"));
        choices.Add(new("all", "mens-multi", "Men's MultiEvent"));
        choices.Add(new("all", "mens-6x1", "Men's 6x1"));
        choices.Add(new("all", "mens-history", "Leaderboard"));
        All = choices.ToArray();
    }

    public override string ToString() => Label;

    /// <summary>
    /// Throws when the board needs a capability that the status does not list. For example,
    /// "mens-history" needs "compBoardV1", any split board needs "split1x2V1", and every other
    /// board returns at once. A missing "capabilities" property, one that is not an array, or one
    /// with no matching string counts as unsupported.
    /// </summary>
    public static void EnsureSupported(string boardType, JsonElement status)
    {
        SplitDisplay? split = SplitDisplay.ForBoardType(boardType);
        string? requiredCapability = boardType == "mens-history" ? "compBoardV1"
            : split is not null ? "split1x2V1" : null;
        if (requiredCapability is null) return;
        if (!status.TryGetProperty("capabilities", out var capabilities) ||
            capabilities.ValueKind != JsonValueKind.Array ||
            !capabilities.EnumerateArray().Any(item =>
                item.ValueKind == JsonValueKind.String &&
                item.GetString() == requiredCapability))
        {
            // Only split boards and "mens-history" get this far, so the fallback label names the
            // Leaderboard.
            string label = split?.Label ?? "Leaderboard";
            throw new InvalidOperationException(
                $"Update this Beacon firmware before assigning {label}.");
        }
    }

    /// <summary>
    /// Maps an event type to a women's board: "all" gives "womens-4x1" and "beam" gives
    /// "womens-beam".
    /// </summary>
    public static string LegacyBoard(string eventType) =>
        eventType == "all" ? "womens-4x1" : $"womens-{eventType}";
}
