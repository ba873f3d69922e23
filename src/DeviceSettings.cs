using System.Text.Json;

namespace TorneVex;

/// <summary>
/// The persistent id of this installation, kept in Settings.DeviceId.
/// </summary>
internal static class DeviceIdentity
{
    /// <summary>
    /// Returns the saved id as GUID "D" text; the first call creates and saves one.
    /// </summary>
    internal static string GetOrCreate()
    {
        if (Guid.TryParse(Settings.Default.DeviceId, out var saved)) return saved.ToString("D");
        Settings.Default.DeviceId = Guid.NewGuid().ToString("D");
        Settings.Default.Save();
        return Settings.Default.DeviceId;
    }
}

/// <summary>
/// This PC's monitor preferences (a JSON list of DeviceDisplayAssignment). They are local to this
/// computer and never uploaded.
/// </summary>
internal static class LocalDisplayPreferences
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneNo Companion", "display-preferences.json");

    internal static bool Exists => File.Exists(FilePath);

    internal static List<DeviceDisplayAssignment> Load() =>
        JsonSerializer.Deserialize<List<DeviceDisplayAssignment>>(File.ReadAllText(FilePath)) ?? [];

    /// <summary>
    /// False, with an empty list, when the file is missing or unreadable.
    /// </summary>
    internal static bool TryLoad(out List<DeviceDisplayAssignment> assignments)
    {
        assignments = [];
        try
        {
            if (!Exists) return false;
            assignments = Load();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Written to a scratch file first, then moved over the old one, so a reader never sees a
    /// half-written file.
    /// </summary>
    internal static void Save(List<DeviceDisplayAssignment> assignments)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(assignments));
        File.Move(FilePath + ".tmp", FilePath, true);
    }
}

/// <summary>
/// Names, descriptions and tokens of CompanionRole, in enum order.
/// </summary>
internal static class CompanionRoleOptions
{
    private static readonly string[] Names = ["Display PC", "Server Control PC", "Both"];
    private static readonly string[] Descriptions =
    [
        "Opens scoreboards on this computer's monitors.",
        "Opens the Control Panel and Display Monitor. Scoreboards are not opened on this computer.",
        "Opens scoreboards on this computer's monitors and also the Control Panel and Display Monitor."
    ];
    /// <summary>
    /// Saved in Settings.OperatingRole and sent as &amp;role= to the server.
    /// </summary>
    private static readonly string[] Tokens = ["display", "server", "both"];

    internal static string ToDisplayName(CompanionRole role) => Names[(int)role];
    internal static string GetDescription(CompanionRole role) => Descriptions[(int)role];
    internal static string ToToken(CompanionRole role) => Tokens[(int)role];
    /// <summary>
    /// Unknown or empty text is the Display PC role.
    /// </summary>
    internal static CompanionRole Parse(string value) => (CompanionRole)Math.Max(0, Array.IndexOf(Tokens, value));
    internal static bool AllowsDisplayActions(CompanionRole role) => role is CompanionRole.DisplayPc or CompanionRole.Both;
}
