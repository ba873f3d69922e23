/*
 * Static helpers that turn a DisplayAssignment into display strings and a live-view check: whether
 * it can be viewed, an identity label, a status phrase, a last-seen time and a validated Beacon
 * id.
 */
using System.Text.RegularExpressions;

namespace TorneVex;

static class BeaconDisplayPresentation
{
    /// <summary>
    /// Every condition must hold; a multiple-computer warning alone blocks viewing.
    /// </summary>
    internal static bool CanView(DisplayAssignment d) => d.IsBeaconOnly &&
        d.ActiveSession.Active && d.Companion.Available && d.Companion.LiveViewAvailable &&
        !string.IsNullOrWhiteSpace(d.ActiveSession.DeviceId) && !d.MultipleComputerWarning;

    internal static string Identity(DisplayAssignment d)
    {
        // With a reserved id, the decoded computer name is prefixed when present, e.g. "Desk
        // (beacon-7)"; otherwise the id is shown alone.
        if (!string.IsNullOrWhiteSpace(d.ReservedBeaconId))
        {
            var name = DisplayAssignment.DecodeSharedText(d.Companion.ComputerName);
            return string.IsNullOrWhiteSpace(name) ? d.ReservedBeaconId : $"{name} ({d.ReservedBeaconId})";
        }
        // With no reserved id, ReservationKnown separates a confirmed empty assignment from an
        // unknown one.
        return d.ReservationKnown ? "No Beacon assigned" : "Assignment unavailable";
    }

    internal static string Status(DisplayAssignment d)
    {
        // The first matching case wins, so a warning overrides the displaying state even while the
        // board reports a validated session.
        var phase = d.MultipleComputerWarning ? "Multiple-computer warning"
            : d.Board.Available && d.Board.SessionValidated && d.ActiveSession.Active ? "Displaying"
            : d.Companion.Available ? "Online; board not reporting"
            : d.ReservationKnown && string.IsNullOrEmpty(d.ReservedBeaconId) ? "Unassigned" : "Not reporting";
        return (d.Hidden ? "Hidden · " : "") + phase;
    }

    /// <summary>
    /// The Companion's time is preferred, then the board's, and "Not available" is used only when
    /// both are empty.
    /// </summary>
    internal static string LastSeen(DisplayAssignment d) => string.IsNullOrEmpty(d.Companion.LastSeenAt) ? (string.IsNullOrEmpty(d.Board.LastSeenAt) ? "Not available" : d.Board.LastSeenAt) : d.Companion.LastSeenAt;

    internal static string PreferredId(DisplayAssignment d)
    {
        // Accepts only the whole string "beacon-" followed by 1 to 64 letters, digits, underscores
        // or hyphens; anything else yields an empty string.
        return Regex.IsMatch(d.ReservedBeaconId, @"\Abeacon-[A-Za-z0-9_-]{1,64}\z")
            ? d.ReservedBeaconId : "";
    }
}
