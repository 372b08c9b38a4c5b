using System.Globalization;

namespace FE3HAccess.Game;

// The dialogue scene files the story camera handler loads.
// One subtitle line per line: `MM:SS.ff <text>`, `#` starts a comment line. A line that has no time, no
// text or a time that won't read is reported through `warn` and skipped.
internal static class SceneScript
{
    internal static IReadOnlyList<SceneLine> Parse(string text, Action<string>? warn = null)
    {
        var lines = new List<SceneLine>();
        // Numbers start at 1 so a warning points at the line as a text editor counts it.
        foreach ((string raw, int number) in text.Split('\n').Select((s, i) => (s, i + 1)))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            int space = line.IndexOf(' ');
            // The text is everything after the first space, so spaces inside the text are kept.
            string msg = space > 0 ? line[(space + 1)..].Trim() : "";
            if (space <= 0 || msg.Length == 0 || !TryTime(line[..space], out double at))
                warn?.Invoke($"line {number}: {line}");
            else
                lines.Add(new SceneLine(at, msg));
        }
        // Lines come back sorted by time, not file order; OrderBy is stable, so lines sharing a
        // time keep their file order.
        return lines.OrderBy(l => l.At).ToList();
    }

    // "MM:SS.ff" - seconds must be exactly two digits and `<60`, and the fraction is optional but, when
    // there is a point, must not be empty.
    internal static bool TryTime(string s, out double seconds)
    {
        seconds = 0;
        int colon = s.IndexOf(':');
        // NumberStyles.None refuses signs and spaces, so minutes are bare digits of any length.
        if (colon <= 0 || !int.TryParse(s[..colon], NumberStyles.None, CultureInfo.InvariantCulture, out int minutes))
            return false;
        string rest = s[(colon + 1)..];
        int dot = rest.IndexOf('.');
        string whole = dot < 0 ? rest : rest[..dot];
        if (whole.Length != 2 || !int.TryParse(whole, NumberStyles.None, CultureInfo.InvariantCulture, out int secs) || secs >= 60)
            return false;
        double frac = 0;
        // A point with nothing after it fails, so "01:05." is rejected; "01:05.5" reads as 65.5
        // seconds.
        if (dot >= 0 && (rest.Length == dot + 1 || !double.TryParse("0" + rest[dot..], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out frac)))
            return false;
        // "02:07.25" gives 2 * 60 + 7 + 0.25 = 127.25 seconds.
        seconds = minutes * 60 + secs + frac;
        return true;
    }
}

// One subtitle line: the time it's shown at, and the text it carries.
internal sealed record SceneLine(double At, string Text);

// Settles a section name - the dialogue's speaker - before it is said. A name has to stay for HoldMs to be
// spoken, so a section passed through only to reach the next is never named, and the section just named
// isn't named again until another one has been.
internal sealed class SectionTracker
{
    internal const long HoldMs = 500;

    private int _said = -1, _candidate = -1;
    private long _since;

    /// <summary>
    /// _since is left as is; the next section seen overwrites it before it is read.
    /// </summary>
    internal void Reset() => _said = _candidate = -1;

    internal string? Update(int section, string? name, long nowMs)
    {
        if (section < 0)
            return null;
        // Any change of section restarts the hold clock, even when the new section is the one last
        // said.
        if (section != _candidate)
        {
            _candidate = section;
            _since = nowMs;
        }
        // A null name doesn't stop the clock, so a name that turns up after the hold is spoken on
        // that same update.
        if (section == _said || nowMs - _since < HoldMs || name is null)
            return null;
        _said = section;
        return name + ".";
    }
}
