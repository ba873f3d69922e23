using System.Globalization;

namespace TorneVex;

/// <summary>
/// A competition enrolled in Meet Summary sharing: the scoring database's local meet id, its
/// name, program ("women", "men" or "both"), start date and time-zone id.
/// </summary>
internal sealed record SummaryMeet(string LocalId, string Name, string Program, DateOnly Start, string Zone);

/// <summary>
/// One "*.count" file a scoreboard writes under the Meet Summary epoch folder: the counts of one
/// display for one minute.
/// </summary>
internal sealed record SummaryReceipt(long Minute, Guid Display, string Manual, string Kind, string Meet, int Scores, int Effects, int Sponsors)
{
    /// <summary>
    /// The file is UTF-8 text of key=value lines (LF or CRLF; blank lines are skipped; a repeated
    /// key keeps its last value; other keys are ignored):
    /// <code>
    /// minute=29000000        Unix minute (UTC seconds / 60), digits only
    /// display=&lt;guid&gt;         the display's scoped id, as listed in sharing.ini
    /// kind=floor             display type, not empty
    /// meet=12                local meet id, not empty
    /// manual=&lt;id&gt;            manual-activation id; optional, empty or absent when none
    /// scores=3               score impressions, digits only
    /// effects=1              high-score plays, digits only
    /// sponsors=5             sponsor banner impressions, digits only
    /// </code>
    /// A line without "=", a missing key or a bad number or guid throws InvalidDataException.
    /// </summary>
    internal static SummaryReceipt Parse(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            var split = line.IndexOf('=');
            if (split < 1) throw new InvalidDataException("Malformed Meet Summary count line.");
            values[line[..split]] = line[(split + 1)..];
        }
        string Value(string key) => values.TryGetValue(key, out var value) && value.Length > 0 ? value
            : throw new InvalidDataException("Meet Summary count file has no " + key + ".");
        T Parsed<T>(string key, bool ok, T value) => ok ? value : throw new InvalidDataException("Meet Summary count file has an invalid " + key + ".");
        return new SummaryReceipt(
            Parsed("minute", long.TryParse(Value("minute"), NumberStyles.None, CultureInfo.InvariantCulture, out var minute), minute),
            Parsed("display", Guid.TryParse(Value("display"), out var display), display),
            values.TryGetValue("manual", out var manual) ? manual : "",
            Value("kind"),
            Value("meet"),
            Parsed("scores", int.TryParse(Value("scores"), NumberStyles.None, CultureInfo.InvariantCulture, out var scores), scores),
            Parsed("effects", int.TryParse(Value("effects"), NumberStyles.None, CultureInfo.InvariantCulture, out var effects), effects),
            Parsed("sponsors", int.TryParse(Value("sponsors"), NumberStyles.None, CultureInfo.InvariantCulture, out var sponsors), sponsors));
    }
}
