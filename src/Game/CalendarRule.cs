/*
 * Builds the calendar page's layout from its JSON element, turning each part into typed values and
 * throwing FormatException when a required piece is absent or malformed. Parse receives three
 * reader callbacks, for pointer chains, message references and field sets, and routes every lookup
 * through them with a location string so each error names its place. Required field and text names
 * are checked against fixed lists, and extra texts are kept alongside them.
 */
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// The calendar page's layout, read from menus.calendar: its fields, the chains to its
/// tables, the per-type day tables, and the fixed texts of its events.
/// </summary>
internal sealed record CalendarRule(
    Fields F,
    PointerChain PartTwo,
    PointerChain Route,
    PointerChain Tournaments,
    IReadOnlyList<(int Type, PointerChain Table, int Day, int Record)> DayTables,
    IReadOnlyDictionary<int, (MsgRef Name, MsgRef Description)> Fixed,
    IReadOnlyList<(MsgRef Menu, MsgRef Card)> MissionRoutes,
    IReadOnlyDictionary<string, MsgRef> Texts)
{
    private const string At = "menus.calendar";

    private static readonly string[] FieldNames =
    {
        "grid", "gridDay", "days", "events", "eventsDay", "description", "selected", "selectedBits",
        "dayStride", "dayMonth", "dayDay", "dayRecord", "eventCount", "eventEntries", "eventStride",
        "eventMax", "recordWeekday", "recordFlags", "recordDayType", "freeDay", "extraRows",
        "tournament", "tableLimit", "tableCount", "tournamentTitle", "tournamentReward",
        "personMax", "battleMax",
    };

    private static readonly string[] TextNames =
    {
        "missions", "missionDescriptions", "notices", "noticeDescriptions", "birthday",
        "battleNames", "battleDescriptions", "events", "eventDescriptions", "ongoing", "reward",
        "eventsHeading",
    };

    /// <summary>
    /// Throws KeyNotFoundException for a name not in the JSON; the names in TextNames are
    /// guaranteed present.
    /// </summary>
    internal MsgRef Text(string name) => Texts[name];

    internal static CalendarRule Parse(
        JsonElement e,
        Func<JsonElement, string, PointerChain> chain,
        Func<JsonElement, string, MsgRef> msg,
        Func<JsonElement, string, Fields> fields)
    {
        JsonElement J(string name) =>
            e.TryGetProperty(name, out JsonElement v) ? v
            : throw new FormatException($"layout: {At} needs '{name}'");

        Fields f = fields(e, At);
        foreach (string name in FieldNames)
        {
            // Each name is read once and the value discarded, so whatever the indexer does for an
            // absent name happens here, during parsing.
            _ = f[name];
        }

        (MsgRef, MsgRef) Pair(JsonElement v, string at)
        {
            // Exactly two entries are accepted, so ["a","b"] passes while ["a"] or ["a","b","c"]
            // throws.
            if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 2)
            {
                throw new FormatException("layout: " + at + " must be [name, description]");
            }
            return (msg(v[0], at), msg(v[1], at));
        }

        (int, PointerChain, int, int)[] dayTables = J("dayTables").EnumerateArray().Select((t, i) =>
        {
            // The index goes into the location, so a bad third entry reports
            // menus.calendar.dayTables[2].
            Fields o = fields(t, $"{At}.dayTables[{i}]");
            return (o.Int("type"), chain(t, "table"), o.Int("day"), o.Int("record"));
        }).ToArray();
        // NumberStyles.None allows digits only, so "3" becomes 3 while "-3" or " 3" throws; "03"
        // and "3" both become 3, and ToDictionary then throws ArgumentException for the duplicate.
        Dictionary<int, (MsgRef, MsgRef)> fixedEvents = J("fixed").EnumerateObject().ToDictionary(
            x => int.TryParse(x.Name, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int key)
                ? key : throw new FormatException("layout: menus.calendar.fixed keys must be event types"),
            x => Pair(x.Value, "menus.calendar.fixed." + x.Name));
        (MsgRef, MsgRef)[] missionRoutes = J("missionRoutes").EnumerateArray().Select((x, i) =>
            Pair(x, $"{At}.missionRoutes[{i}]")).ToArray();
        Dictionary<string, MsgRef> texts = J("texts").EnumerateObject().ToDictionary(
            x => x.Name, x => msg(x.Value, "menus.calendar.texts." + x.Name));

        // Runs after every text is built, so a malformed text throws before a missing one is
        // reported.
        foreach (string name in TextNames)
        {
            if (!texts.ContainsKey(name))
            {
                throw new FormatException($"layout: {At}.texts needs '{name}'");
            }
        }

        return new CalendarRule(
            f,
            chain(e, "partTwo"), chain(e, "route"), chain(e, "tournaments"),
            dayTables,
            fixedEvents,
            missionRoutes,
            texts);
    }
}
