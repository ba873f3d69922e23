/*
 * Turns one meet's per-minute display receipts for a single meet-local day into a JSON summary
 * report and a compact four-number result. Build resolves the meet's time zone, uses Day to decide
 * whether the requested day is today, then derives the peak, active and manual counts and one row
 * per display from the same receipt list. It serializes both objects and returns the compact
 * result first and the full report second.
 */
namespace TorneVex;

/// <summary>
/// Meet-wide daily summary report built from display receipts.
/// </summary>
internal static class MeetSummaryReport
{
    /// <summary>Meet-local day of a Unix minute in the meet's time zone.</summary>
    internal static DateOnly Day(long minute, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeSeconds(minute * 60), zone).DateTime);

    /// <summary>Report object (<c>{schema_version, report_id, meet, activity_date, captured_at_utc,
    /// environment, server_reachable, active_displays, peak_displays, manual_activations, is_final,
    /// displays}</c>) plus the compact four-number result object <c>{rows, active, peak, manual}</c>.</summary>
    internal static (string Fingerprint, string Body) Build(
        Guid server,
        SummaryMeet meet,
        string environment,
        DateOnly day,
        IReadOnlyList<SummaryReceipt> receipts,
        DateTimeOffset now,
        Guid reportId,
        bool? reachable = true)
    {
        TimeZoneInfo zone = TimeZoneConverter.TZConvert.GetTimeZoneInfo(meet.Zone);
        // Today-only fields, namely active count and heartbeat ages, depend on this comparison of
        // the current meet-local day with the requested one.
        bool today = Day(now.ToUnixTimeSeconds() / 60, zone) == day;
        // Requires at least one receipt, since Max over no minute groups throws.
        int peak = receipts.GroupBy(r => r.Minute).Max(g => g.Select(r => r.Display).Distinct().Count());
        var rows = receipts.GroupBy(r => r.Minute).ToDictionary(g => g.Key, g => g.Select(r => r.Display).Distinct().ToArray());
        // Widens the peak to any two adjacent minutes: minute 100 with {A,B} and minute 101 with
        // {B,C} give a peak of 3.
        foreach (var pair in rows)
        {
            if (rows.TryGetValue(pair.Key - 1, out Guid[]? older))
                peak = Math.Max(peak, pair.Value.Union(older).Count());
        }

        // Counts distinct non-empty Manual values, so repeated receipts of one activation count
        // once.
        int manual = receipts.Where(r => r.Manual.Length > 0).Select(r => r.Manual).Distinct().Count();
        // The meet_id written to the report is this scope id, not the meet's local id.
        var scope = BeaconHistorySample.ScopeId(server, "meet", meet.LocalId);
        var groups = receipts.GroupBy(r => r.Display)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                long latest = g.Max(r => r.Minute);
                // Seconds since the start of the display's latest minute, clamped at zero: now
                // 6030 s with latest minute 100 gives 30.
                int? age = today ? (int?)Math.Clamp(now.ToUnixTimeSeconds() - latest * 60, 0, int.MaxValue) : null;
                // Display type comes from the earliest receipt, with ties broken by Kind order.
                var first = g.OrderBy(r => r.Minute).ThenBy(r => r.Kind).First();
                return new
                {
                    display_id = g.Key,
                    display_type = first.Kind,
                    score_impressions = g.Sum(r => r.Scores),
                    high_score_plays = g.Sum(r => r.Effects),
                    sponsor_impressions = g.Sum(r => r.Sponsors),
                    heartbeat_age_seconds = age
                };
            })
            .ToArray();
        // Counts displays seen in the current or previous minute, and is zero on any other day.
        int active = today ? receipts.Where(r => r.Minute == now.ToUnixTimeSeconds() / 60 || r.Minute == now.ToUnixTimeSeconds() / 60 - 1).Select(r => r.Display).Distinct().Count() : 0;
        string report = System.Text.Json.JsonSerializer.Serialize(new
        {
            schema_version = 1,
            report_id = reportId,
            meet = new { meet_id = scope, meet_name = meet.Name, program = meet.Program, start_date = meet.Start, end_date = (string?)null, time_zone = meet.Zone },
            activity_date = day,
            captured_at_utc = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            environment,
            server_reachable = reachable,
            active_displays = active,
            peak_displays = peak,
            manual_activations = manual,
            is_final = false,
            displays = groups
        });
        // The compact result fills the Fingerprint slot of the returned tuple, and the report
        // fills Body.
        string result = System.Text.Json.JsonSerializer.Serialize(new { rows = receipts.Count, active, peak, manual });
        return (result, report);
    }
}
