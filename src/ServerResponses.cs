using System.Text.Json.Serialization;

namespace TorneVex;

/// <summary>
/// displayoperations_list_v1.nxscript (hidden and deleted displays included with hidden=1).
/// </summary>
internal sealed class DisplayListResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("displays")] public List<DisplayAssignment> Displays { get; set; } = [];
}

/// <summary>
/// displaymeetselection_get_v1.nxscript, also each display's "meetSelection". Revision goes back
/// as expectedRevision when saving.
/// </summary>
internal sealed class DisplayMeetSelection
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("configured")] public bool Configured { get; set; }
    [JsonPropertyName("revision")] public long Revision { get; set; }
    [JsonPropertyName("meets")] public List<DisplayMeetSelectionItem> Meets { get; set; } = [];
    [JsonPropertyName("sessions")] public List<string> Sessions { get; set; } = [];
}

internal sealed class DisplayMeetSelectionItem
{
    [JsonPropertyName("meetId")] public string MeetId { get; set; } = "";
}

/// <summary>
/// displaymeetselection_save_v1.nxscript; Conflict when expectedRevision is stale.
/// </summary>
internal sealed class MeetSelectionSaveResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("conflict")] public bool Conflict { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>
/// meetlist_v1.nxscript.
/// </summary>
internal sealed class MeetCatalogResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("meets")] public List<MeetCatalogItem> Meets { get; set; } = [];
}

/// <summary>
/// One competition of the meet catalog. Program is "Women", "Men" or "Both"; StartDateUtc is an
/// ISO 8601 UTC date-time.
/// </summary>
internal sealed class MeetCatalogItem
{
    [JsonPropertyName("meetId")] public string MeetId { get; set; } = "";
    [JsonPropertyName("meetName")] public string MeetName { get; set; } = "";
    [JsonPropertyName("program")] public string Program { get; set; } = "";
    [JsonPropertyName("usesMenWomen")] public bool UsesMenWomen { get; set; }
    [JsonPropertyName("startDateUtc")] public string StartDateUtc { get; set; } = "";
    [JsonPropertyName("sessions")] public List<string> Sessions { get; set; } = [];

    public override string ToString() => MeetName;
}

/// <summary>
/// displaysession_acquire_v1 / displaysession_transfer_v1.nxscript. On Conflict the holder's
/// device, computer (shared text), address and companion state are filled in.
/// </summary>
internal sealed class DisplaySessionResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("busy")] public bool Busy { get; set; }
    [JsonPropertyName("conflict")] public bool Conflict { get; set; }
    [JsonPropertyName("acquired")] public bool Acquired { get; set; }
    [JsonPropertyName("restoreExisting")] public bool RestoreExisting { get; set; }
    [JsonPropertyName("transferred")] public bool Transferred { get; set; }
    [JsonPropertyName("queuePreserved")] public bool QueuePreserved { get; set; }
    [JsonPropertyName("sessionId")] public string SessionId { get; set; } = "";
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("computerName")] public string ComputerName { get; set; } = "";
    [JsonPropertyName("ipAddress")] public string IpAddress { get; set; } = "";
    [JsonPropertyName("companionAvailable")] public bool CompanionAvailable { get; set; }
    [JsonPropertyName("liveViewAvailable")] public bool LiveViewAvailable { get; set; }
    [JsonPropertyName("hostType")] public string HostType { get; set; } = "";
}

/// <summary>
/// deviceassignments_get_v1.nxscript: EncodedAssignments is shared text (base64url) of a JSON
/// list of DeviceDisplayAssignment.
/// </summary>
internal sealed class DeviceAssignmentsResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("found")] public bool Found { get; set; }
    [JsonPropertyName("encodedAssignments")] public string EncodedAssignments { get; set; } = "";
}
