/*
 * Turns a Beacon diagnostics JSON report into readable text by mapping state codes, event outcomes
 * and failure details to fixed English phrases. Export assembles a header, a health summary,
 * caveats and one pipe-separated line per event. Every string read from the report passes through
 * Text, which strips control characters and caps the length, so malformed fields fall back to
 * empty or default wording. EnsureSupported is a separate check that throws unless the device
 * lists the diagnosticsV1 capability.
 */
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace TorneVex {
    // Diagnostics application rules and deterministic formatting.
    static class BeaconDiagnosticsReport {
        /// <summary>
        /// Returns the named string property with control characters removed, cut to 150
        /// characters. A non-object value, a missing property or a non-string value gives an empty
        /// string, which callers treat as absent.
        /// </summary>
        internal static string Text(JsonElement value, string property) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property, out var item) && item.ValueKind == JsonValueKind.String ? new string((item.GetString() ?? "").Where(c => !char.IsControl(c)).Take(150).ToArray()) : "";
        /// <summary>
        /// Only an array entry that is exactly the string diagnosticsV1 passes. A missing or
        /// non-array capabilities field throws the same update message.
        /// </summary>
        internal static void EnsureSupported(JsonElement current) { if (!(current.TryGetProperty("capabilities", out var items) && items.ValueKind == JsonValueKind.Array && items.EnumerateArray().Any(c => c.ValueKind == JsonValueKind.String && c.GetString() == "diagnosticsV1"))) throw new InvalidOperationException("This Beacon needs the Diagnostics firmware update. Install it with Beacon Utilities > Update Firmware, then reopen Diagnostics."); }
        /// <summary>
        /// Parses with the invariant culture and shows local time as the abbreviated month, the
        /// day, 12-hour time and the UTC offset. Unparsable text, including an empty string, gives
        /// Unknown time.
        /// </summary>
        internal static string Time(string value) => DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var time) ? time.ToLocalTime().ToString("MMM d, h:mm:ss tt zzz") : "Unknown time";
        /// <summary>
        /// Reads health[source].state. A missing source or state yields Unknown, while a present
        /// but unrecognized code yields Invalid server response, so absent data stays distinct from
        /// unexpected data.
        /// </summary>
        internal static string State(JsonElement health, string source) => (health.TryGetProperty(source, out var value) ? Text(value, "state") : "") switch {
            "healthy" => "Healthy", "connected" => "Connected", "disconnected" => "Disconnected", "timeout" => "Timed out",
            "network_error" => "Network request failed", "http_error" => "HTTP error", "identity_mismatch" => "Server identity mismatch", "not_assigned" => "Not assigned",
            "stale" => "No current validated board heartbeat", "other_device" => "Open on another device",
            "unavailable" => "Unavailable", "unknown" or "" => "Unknown", _ => "Invalid server response"
        };
        /// <summary>
        /// Signal percent appears only when it is an integer. Uptime must be a number from 0 to
        /// just under 315360000 seconds (ten 365-day years), and 93784 seconds formats as 1d 02h
        /// 03m. Without sampledAt, the last line tells the user to refresh instead of showing a
        /// time.
        /// </summary>
        internal static string Summary(JsonElement report, string firmware) { var health = report.GetProperty("health"); var signal = ""; if (health.TryGetProperty("wifi", out var wifi) && wifi.TryGetProperty("signalPercent", out var signalValue) && signalValue.ValueKind == JsonValueKind.Number && signalValue.TryGetInt32(out var percent)) signal = $" (signal {percent}%)"; var uptime = report.TryGetProperty("uptimeSeconds", out var uptimeValue) && uptimeValue.ValueKind == JsonValueKind.Number && uptimeValue.TryGetDouble(out var seconds) && seconds is >= 0 and < 315360000 ? TimeSpan.FromSeconds(seconds).ToString("d\\d\\ hh\\h\\ mm\\m", System.Globalization.CultureInfo.InvariantCulture) : "Unknown"; var sample = Text(health, "sampledAt"); return $"Wi-Fi: {State(health, "wifi")}{signal}    |    Assigned server: {State(health, "server")}\r\n" + $"Scoreboard heartbeat: {State(health, "board")}    |    Beacon uptime: {uptime}    |    Firmware: {firmware}\r\n" + (sample.Length == 0 ? "Health sample not yet available. Refresh shortly." : "Health sampled: " + Time(sample) + ". Checks run about every 15 seconds."); }
        /// <summary>
        /// A durationSeconds property of any kind, or outcome recovered, yields Connection
        /// recovered whatever the outcome says. Otherwise the outcome is mapped, and a missing or
        /// unlisted outcome falls to the final default.
        /// </summary>
        internal static string EventName(JsonElement item) {
            var outcome = Text(item, "outcome");
            return item.TryGetProperty("durationSeconds", out _) || outcome == "recovered" ? "Connection recovered" : outcome switch {
                "healthy" or "connected" => "Healthy observation", "started" => "Monitoring / display started", "disconnected" => "Wi-Fi disconnected", "timeout" => "Request timed out", "http_error" => "HTTP error", "identity_mismatch" => "Server identity mismatch", "network_error" => "Network request failed", "failed" => "Request failed", "probe" => "Failure network checks", "stale" => "Board heartbeat unavailable", "display_missing" => "Assigned display unavailable", "other_device" => "Display open on another device", "not_assigned" => "Not assigned", "unknown" => "Observation unavailable", _ => "Server response unavailable or invalid" };
        }
        /// <summary>
        /// Collects optional clauses in a fixed order and joins them with semicolons, always ending
        /// with the raw outcome. For httpStatus 503, reason http_error and outcome http_error with
        /// no other fields, the result is HTTP 503, then the http_error phrase, then Result:
        /// http_error.
        /// </summary>
        internal static string Details(JsonElement item) {
            var parts = new List<string>();
            if (item.TryGetProperty("httpStatus", out var status) && status.ValueKind == JsonValueKind.Number && status.TryGetInt32(out var code)) parts.Add("HTTP " + code);
            var reason = Text(item, "reason");
            // Unrecognized reason codes map to an empty string and add nothing, unlike State,
            // which reports unexpected codes.
            var category = reason switch { "connect_or_headers_timeout" => "Timed out connecting or waiting for HTTP headers", "response_body_timeout" => "Timed out reading the HTTP response", "connection_refused" => "Connection refused", "connection_reset" => "Connection reset", "network_unreachable" => "Network or host unreachable", "dns_failure" => "Name lookup failed", "http_error" => "Nexus returned an HTTP error", "invalid_response" => "Invalid Nexus response", "server_rejected" => "Nexus rejected the session request", "session_conflict" => "Session owned by another device", "session_changed" => "Nexus returned a different session", "network_error" => "Network request error", _ => "" };
            if (category.Length > 0) parts.Add(category);
            var nexus = Text(item, "nexusReasonCode");
            var nexusDetail = nexus switch {
                "invalid_request" => "Invalid session request", "display_not_found" => "Display not found",
                "device_not_registered" => "Device not registered", "display_busy" => "Nexus could not lock the display file", "display_retired" => "Assigned display was retired",
                "wrong_beacon_owner" => "Display is assigned to another Beacon", "beacon_requires_device" => "Display requires a physical Beacon", "storage_unavailable" => "Display Operations storage unavailable",
                "invalid_stored_session" => "Stored session record is invalid", "active_session_conflict" => "Another device holds an active session", "session_race_conflict" => "Another device acquired the session during the request", "session_changed_retry" => "Session changed while Nexus was acquiring it", _ => ""
            };
            // The raw code stays in parentheses beside the phrase, so the exported text still
            // names the device's exact code.
            if (nexusDetail.Length > 0) parts.Add(nexusDetail + " (" + nexus + ")");
            if (item.TryGetProperty("requestMilliseconds", out var duration) && duration.TryGetInt32(out var milliseconds)) parts.Add($"Request took {milliseconds} ms");
            if (item.TryGetProperty("failureId", out var id) && id.TryGetInt64(out var failureId)) parts.Add("Failure ID " + failureId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var gateway = Text(item, "gatewayProbe");
            // Free-form probe values are shown as received, with underscores turned into spaces.
            if (gateway.Length > 0) parts.Add("Gateway " + gateway.Replace('_', ' '));
            var nexusProbe = Text(item, "nexusProbe");
            if (nexusProbe.Length > 0) parts.Add("Assigned Nexus " + nexusProbe.Replace('_', ' '));
            // Only an explicit false adds the rate-limit note. A missing or true probeScheduled
            // adds nothing.
            if (item.TryGetProperty("probeScheduled", out var scheduled) && scheduled.ValueKind == JsonValueKind.False)
                parts.Add("Follow-up checks rate-limited");
            var probe = Text(item, "probeError");
            if (probe.Length > 0) parts.Add("Nexus probe: " + probe.Replace('_', ' '));
            var stage = Text(item, "probeStage");
            var stageText = stage switch { "connect_or_headers" => "connecting or waiting for HTTP headers", "read_body" => "reading the HTTP body", "decode" => "decoding the response", "validate" => "validating Nexus identity", _ => "" };
            if (stageText.Length > 0) parts.Add("Stage: " + stageText);
            var target = Text(item, "probeTarget");
            var targetText = target switch { "saved" => "saved server address", "rediscovered" => "rediscovered assigned server address", _ => "" };
            if (targetText.Length > 0) parts.Add("Target: " + targetText);
            if (item.TryGetProperty("probeErrno", out var errno) && errno.TryGetInt32(out var errnoValue)) parts.Add("Socket error number " + errnoValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (item.TryGetProperty("probeMilliseconds", out var probeMilliseconds) && probeMilliseconds.TryGetInt32(out var probeValue)) parts.Add($"Probe took {probeValue} ms");
            var wifiState = Text(item, "wifiState"); if (wifiState.Length > 0) parts.Add("Wi-Fi " + wifiState + " at this observation");
            // The value is formatted with at most one decimal place, so 12.34 prints 12.3 and 5.0
            // prints 5.
            if (item.TryGetProperty("durationSeconds", out var interval) && interval.ValueKind == JsonValueKind.Number && interval.TryGetDouble(out var seconds))
                parts.Add($"Observed interruption approximately {seconds:0.#} seconds (sampled)");
            var previous = Text(item, "previousOutcome"); if (previous.Length > 0) parts.Add("Previous result: " + previous);
            // This clause is added alongside the mapped event name to explain why the display was
            // not found.
            if (Text(item, "outcome") == "display_missing") parts.Add("The assigned display was absent from the startup catalog; it may be hidden or removed");
            parts.Add("Result: " + Text(item, "outcome"));
            return string.Join("; ", parts);
        }
        /// <summary>
        /// Builds the plain-text report line by line. The companion version comes from the
        /// assembly's informational version attribute and is left blank when that attribute is
        /// absent.
        /// </summary>
        internal static string Export(JsonElement report, UtilityBeacon beacon, string firmware) {
            var text = new StringBuilder();
            text.AppendLine("PelneNo Beacon Diagnostic Report").AppendLine("Beacon: " + beacon.Name + " (" + beacon.Id + ")");
            text.AppendLine("Companion: " + typeof(BeaconDiagnosticsReport).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion);
            text.AppendLine("Report generated: " + Time(Text(report, "generatedAt")));
            if (report.TryGetProperty("assignment", out var assignment))
                text.AppendLine("Assigned display: " + Text(assignment, "displayId") + " | Environment: " + Text(assignment, "environment"));
            text.AppendLine(Summary(report, firmware)).AppendLine();
            // hours, journalAvailable, limited and events are read with GetProperty, so a missing
            // one throws and no partial text is returned.
            text.AppendLine("Requested history: last " + report.GetProperty("hours").GetInt32() + " hours.");
            text.AppendLine("History contains retained, recognized Beacon events only; it is not a complete system log.");
            text.AppendLine("Durations are approximate observations. Missing records do not prove there was no interruption.");
            text.AppendLine("Server checks use the saved address and verify its assigned identity. An address change can also fail this check.");
            text.AppendLine("A current Wi-Fi connection does not prove Wi-Fi stayed connected between observations. Causes may be unknown.");
            if (!report.GetProperty("journalAvailable").GetBoolean()) text.AppendLine("Journal unavailable: history could not be read.");
            if (report.GetProperty("limited").GetBoolean()) text.AppendLine("History limited: showing the most recent retained events that fit the response.");
            text.AppendLine().AppendLine("Time | Source | Event | Details");
            // Each event becomes one line of time, source, event name and details. Because Text
            // strips control characters, a field value cannot spill an event onto extra lines.
            foreach (var item in report.GetProperty("events").EnumerateArray()) text.AppendLine(Time(Text(item, "at")) + " | " + Text(item, "source") + " | " + EventName(item) + " | " + Details(item));
            return text.ToString();
        }
    }
}
