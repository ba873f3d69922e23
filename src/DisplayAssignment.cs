using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorneVex;

/// <summary>
/// One configured scoreboard display of the server list (displayoperations_list_v1 "displays"),
/// or one legacy displaylists_v1 node built through the database constructor.
/// </summary>
internal sealed class DisplayAssignment
{
    public DisplayAssignment()
    {
    }

    /// <summary>
    /// Legacy list entry; database is the NexusDB database it came from ("PelneNoV1" or
    /// "PelneNoV1Testing").
    /// </summary>
    public DisplayAssignment(string database) => Database = database;

    internal string Database { get; } = "";
    public string ServerAddress { get; set; } = "";
    public int ServerPort { get; set; }
    public string ServerFolderName { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public string NodeName { get; set; } = "";
    public string DisplayType { get; set; } = "";
    public string DisplayState { get; set; } = "";
    public bool AssociatedWithThisDevice { get; set; }
    public List<string> HiddenEvents { get; } = [];
    public string AssociatedBoardType { get; set; } = "";
    public bool ReservationKnown { get; set; }
    public string ReservedBeaconId { get; set; } = "";

    [JsonPropertyName("displayId")] public string DisplayId { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("eventType")] public string EventType { get; set; } = "";
    [JsonPropertyName("boardScript")] public string BoardScript { get; set; } = "";
    [JsonPropertyName("hidden")] public bool Hidden { get; set; }
    [JsonPropertyName("deleted")] public bool Deleted { get; set; }
    [JsonPropertyName("isBeaconOnly")] public bool IsBeaconOnly { get; set; }
    [JsonPropertyName("olympicOrder")] public int OlympicOrder { get; set; }
    [JsonPropertyName("multipleComputerWarning")] public bool MultipleComputerWarning { get; set; }
    [JsonPropertyName("companion")] public DisplayCompanionState Companion { get; set; } = new();
    [JsonPropertyName("activeSession")] public DisplayActiveSession ActiveSession { get; set; } = new();
    [JsonPropertyName("lastUsed")] public DisplayLastUsed LastUsed { get; set; } = new();
    [JsonPropertyName("board")] public DisplayBoardState Board { get; set; } = new();
    [JsonPropertyName("meetSelection")] public DisplayMeetSelection MeetSelection { get; set; } = new();

    /// <summary>
    /// The device holding the active session; "" when none.
    /// </summary>
    public string DeviceId => ActiveSession.Active ? ActiveSession.DeviceId : "";

    /// <summary>
    /// A legacy entry needs its database, id and name.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Database) && !string.IsNullOrWhiteSpace(DisplayId) && !string.IsNullOrWhiteSpace(DisplayName);

    /// <summary>
    /// True when an active session is held by a device other than deviceId (ignoring case).
    /// </summary>
    public bool IsOpenOnAnotherDevice(string deviceId) => ActiveSession.Active &&
        !string.IsNullOrWhiteSpace(ActiveSession.DeviceId) &&
        !string.Equals(ActiveSession.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase);

    public string GetStatusText(string deviceId)
    {
        string Computer(string encoded, string fallback) => DecodeSharedText(encoded) is var name && !string.IsNullOrWhiteSpace(name) ? name : fallback;
        if (MultipleComputerWarning) return $"{this} has a multiple-computer warning.";
        if (IsOpenOnAnotherDevice(deviceId)) return $"{this} is open on {Computer(ActiveSession.ComputerName, "another computer")}.";
        if (ActiveSession.Active) return $"{this} is open" + (string.Equals(ActiveSession.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) ? " on this PC." : ".");
        return LastUsed.Found
            ? $"{this} is closed; it was last used by {Computer(LastUsed.ComputerName, "another computer")}" + (string.IsNullOrWhiteSpace(LastUsed.OpenedAt) ? "." : " on " + LastUsed.OpenedAt + ".")
            : $"{this} is closed.";
    }

    /// <summary>
    /// Reads the base64url UTF-8 text that MainForm.EncodeText writes, padding restored: "aGk"
    /// gives "hi". Text that does not decode gives fallback.
    /// </summary>
    internal static string DecodeSharedText(string value, string fallback = "")
    {
        if (value is null) return fallback;
        try
        {
            var base64 = value.Replace('-', '+').Replace('_', '/');
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
        }
        catch (FormatException)
        {
            return fallback;
        }
    }

    public override string ToString() => DisplayName;
}

internal sealed class DisplayCompanionState
{
    [JsonPropertyName("available")] public bool Available { get; set; }
    [JsonPropertyName("liveViewAvailable")] public bool LiveViewAvailable { get; set; }
    [JsonPropertyName("hostType")] public string HostType { get; set; } = "";
    /// <summary>Shared text; read it with DisplayAssignment.DecodeSharedText.</summary>
    [JsonPropertyName("computerName")] public string ComputerName { get; set; } = "";
    [JsonPropertyName("lastSeenAt")] public string LastSeenAt { get; set; } = "";
}

internal sealed class DisplayActiveSession
{
    [JsonPropertyName("active")] public bool Active { get; set; }
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    /// <summary>Shared text; read it with DisplayAssignment.DecodeSharedText.</summary>
    [JsonPropertyName("computerName")] public string ComputerName { get; set; } = "";
    [JsonPropertyName("ipAddress")] public string IpAddress { get; set; } = "";
    [JsonPropertyName("hostType")] public string HostType { get; set; } = "";
}

internal sealed class DisplayLastUsed
{
    [JsonPropertyName("found")] public bool Found { get; set; }
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    /// <summary>Shared text; read it with DisplayAssignment.DecodeSharedText.</summary>
    [JsonPropertyName("computerName")] public string ComputerName { get; set; } = "";
    [JsonPropertyName("openedAt")] public string OpenedAt { get; set; } = "";
}

internal sealed class DisplayBoardState
{
    [JsonPropertyName("available")] public bool Available { get; set; }
    [JsonPropertyName("sessionValidated")] public bool SessionValidated { get; set; }
    [JsonPropertyName("lastSeenAt")] public string LastSeenAt { get; set; } = "";
}

/// <summary>
/// This PC's monitor preference for one display. Kept in LocalDisplayPreferences; older ones come
/// from the server (deviceassignments_get_v1, displaylists_v1).
/// </summary>
internal sealed class DeviceDisplayAssignment
{
    [JsonPropertyName("assignmentId")] public string AssignmentId { get; set; } = "";
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("displayId")] public string DisplayId { get; set; } = "";
    [JsonPropertyName("monitorDeviceName")] public string MonitorDeviceName { get; set; } = "";
    [JsonPropertyName("automaticMonitorChoice")] public bool AutomaticMonitorChoice { get; set; }
    [JsonPropertyName("currentAssignment")] public int CurrentAssignment { get; set; }
    /// <summary>Written as HTML colour text ("#RRGGBB" or a colour name; "" for none).</summary>
    [JsonPropertyName("primaryColor"), JsonConverter(typeof(HtmlColorConverter))] public Color PrimaryColor { get; set; }

    [JsonIgnore] public bool IsValid => !string.IsNullOrWhiteSpace(DeviceId) && !string.IsNullOrWhiteSpace(DisplayId);

    private sealed class HtmlColorConverter : JsonConverter<Color>
    {
        public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => ColorTranslator.FromHtml(reader.GetString() ?? "");
        public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options) => writer.WriteStringValue(ColorTranslator.ToHtml(value));
    }
}

/// <summary>
/// A row of the configured-display list: a server display with this PC's monitor preference.
/// </summary>
internal sealed class AssignedDisplayListItem
{
    public DisplayAssignment Display { get; set; } = new();
    public DeviceDisplayAssignment Assignment { get; set; } = new();
    public string CurrentDeviceId { get; set; } = "";

    /// <summary>
    /// Openable here: no multiple-computer warning and not open on another device.
    /// </summary>
    public bool CanOpen => !Display.MultipleComputerWarning && !Display.IsOpenOnAnotherDevice(CurrentDeviceId);

    public override string ToString() => Display.ToString();
}

/// <summary>
/// A computer the legacy displaylists_v1 answer lists as showing a display.
/// </summary>
internal sealed record ConnectedDisplayComputer(string ComputerName, string DisplayName);

/// <summary>
/// Status-line text for display-list refreshes.
/// </summary>
internal sealed class DisplayRefreshFeedback
{
    private string? failure;

    /// <summary>
    /// Names the stage that failed and remembers the message for Success.
    /// </summary>
    internal string Failure(string step, Exception error) => failure = $"Display refresh failed during {step}: {error.Message}";

    /// <summary>
    /// After a failure, returns a recovery message once, and only while the failure message is
    /// still the current status; otherwise null.
    /// </summary>
    internal string? Success(string currentStatus)
    {
        var shown = failure != null && currentStatus.EndsWith(failure, StringComparison.Ordinal);
        failure = null;
        return shown ? "Display list refreshed. The earlier problem has cleared." : null;
    }
}
