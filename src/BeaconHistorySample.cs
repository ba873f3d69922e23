using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorneVex;

/// <summary>
/// The Beacon History samples that BeaconHistorySharing queues and uploads, and the scoped ids
/// shared with Meet Summary.
/// </summary>
internal static class BeaconHistorySample
{
    /// <summary>
    /// Most samples the upload queue holds; collection pauses while it is full.
    /// </summary>
    internal const int MaxSamples = 200;

    /// <summary>
    /// "beacon-" followed by 1 to 64 ASCII letters, digits, underscores or hyphens.
    /// </summary>
    internal static bool ValidDevice(string beaconId) => Regex.IsMatch(beaconId, @"\Abeacon-[A-Za-z0-9_-]{1,64}\z");

    /// <summary>
    /// The string property of an object, cleaned as BeaconDiagnosticsReport.Text does; "" when the
    /// element is not an object or the property is absent or not a string.
    /// </summary>
    internal static string Field(JsonElement element, string name) => BeaconDiagnosticsReport.Text(element, name);

    /// <summary>
    /// One sample (snake_case JSON) of a Beacon's status and diagnostics report for the window since
    /// to now. The display and meets are scoped ids (ScopeId), so no local name leaves this PC; a
    /// sample without a server has no display or meets. Only report events inside the window are
    /// kept.
    /// </summary>
    internal static string Create(string beaconId, JsonElement report, JsonElement status, Guid? server, string display,
        Guid[] meets, DateTimeOffset since, DateTimeOffset now)
    {
        var health = Child(report, "health");
        return JsonSerializer.Serialize(new
        {
            schema_version = 1,
            beacon_id = beaconId,
            server_id = server,
            display_id = server is { } id && display.Length > 0 ? ScopeId(id, "display", display) : (Guid?)null,
            meet_ids = meets,
            window_start_utc = Utc(since),
            window_end_utc = Utc(now),
            firmware = Field(status, "firmware"),
            event_type = Field(status, "eventType"),
            board_type = Field(status, "boardType"),
            environment = Field(Child(report, "assignment"), "environment"),
            uptime_seconds = Number(Child(report, "uptimeSeconds")),
            wifi_state = Field(Child(health, "wifi"), "state"),
            signal_percent = Number(Child(Child(health, "wifi"), "signalPercent")),
            server_state = Field(Child(health, "server"), "state"),
            board_state = Field(Child(health, "board"), "state"),
            journal_available = Child(report, "journalAvailable").ValueKind == JsonValueKind.True,
            limited = Child(report, "limited").ValueKind == JsonValueKind.True,
            events = Items(Child(report, "events"))
                .Where(e => DateTimeOffset.TryParse(Field(e, "at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) && at >= since && at <= now)
                .Select(e => new
                {
                    at = Field(e, "at"),
                    source = Field(e, "source"),
                    outcome = Field(e, "outcome"),
                    reason = Field(e, "reason"),
                    duration_seconds = Number(Child(e, "durationSeconds"))
                })
                .ToArray()
        });
    }

    /// <summary>
    /// Adds (or replaces) the Beacon's LAN address as "lan_ip".
    /// </summary>
    internal static string WithLanIp(string sample, string address) => Edit(sample, o => o["lan_ip"] = address);

    internal static string WithoutLanIp(string sample) => Edit(sample, o => o.Remove("lan_ip"));

    /// <summary>
    /// RFC 4122 version 5 (SHA-1) name-based id with the server id as namespace and the UTF-8 text
    /// kind + ":" + localId as name ("meet:12", "display:floor-a"), so every PC derives the same id.
    /// </summary>
    internal static Guid ScopeId(Guid server, string kind, string localId)
    {
        using var sha1 = SHA1.Create();
        var hash = sha1.ComputeHash(Network(server.ToByteArray()).Concat(Encoding.UTF8.GetBytes(kind + ":" + localId)).ToArray());
        var id = hash.Take(16).ToArray();
        id[6] = (byte)(id[6] & 0x0F | 0x50);
        id[8] = (byte)(id[8] & 0x3F | 0x80);
        return new Guid(Network(id));
    }

    /// <summary>
    /// Swaps the first three fields between Guid's little-endian byte order and RFC 4122 network
    /// order (the swap is its own inverse).
    /// </summary>
    private static byte[] Network(byte[] bytes)
    {
        Array.Reverse(bytes, 0, 4);
        Array.Reverse(bytes, 4, 2);
        Array.Reverse(bytes, 6, 2);
        return bytes;
    }

    private static string Edit(string sample, Action<JsonObject> change)
    {
        var value = JsonNode.Parse(sample)!.AsObject();
        change(value);
        return value.ToJsonString();
    }

    private static JsonElement Child(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) ? item : default;

    private static IEnumerable<JsonElement> Items(JsonElement value) =>
        value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : [];

    private static double? Number(JsonElement value) => value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    private static string Utc(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
