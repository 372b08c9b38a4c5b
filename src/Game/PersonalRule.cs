/*
 * Builds a PersonalRule from the "menus.personal" layout section: message references, number
 * lists, pointer chains, a route-keyed calendar address map and field offsets. Parse resolves
 * chains, messages and fields through delegates supplied by the caller, and throws FormatException
 * naming the key that is missing or malformed. Optional day tables and weekday or month messages
 * are set through init properties after construction.
 */
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

internal sealed record PersonalRule(MsgRef Age, MsgRef Height, MsgRef Cm, MsgRef Unknown, MsgRef Secret,
                                    IReadOnlyList<int> Hidden, IReadOnlyList<int> SecretPersons,
                                    PointerChain PartTwo, PointerChain Route, PointerChain Week,
                                    PointerChain Day, IReadOnlyDictionary<int, ulong> Calendars,
                                    ulong OtherCalendar, Fields F)
{
    /// <summary>
    /// Stays null when the section has no "dayTables" object.
    /// </summary>
    internal ulong? DayPartOne  { get; init; }
    /// <summary>
    /// Stays empty when "dayTables" or its "partTwo" object is absent.
    /// </summary>
    internal IReadOnlyDictionary<int, ulong> DayPartTwo { get; init; } = new Dictionary<int, ulong>();
    internal MsgRef? Weekdays { get; init; }
    internal MsgRef? Months { get; init; }

    internal static PersonalRule Parse(JsonElement e,
        Func<JsonElement, string, PointerChain> chain, Func<JsonElement, string, MsgRef> msg,
        Func<JsonElement, string, Fields> fields)
    {
        JsonElement Prop(string name)
            => e.TryGetProperty(name, out var v) ? v : throw new FormatException($"layout: menus.personal needs '{name}'");
        // Needs an array whose elements all fit in Int32, so [1, 2.5] throws while [] yields an
        // empty array.
        int[] Ints(string name)
        {
            if (Prop(name).ValueKind != JsonValueKind.Array
                || !Prop(name).EnumerateArray().All(x => x.TryGetInt32(out _)))
                throw new FormatException($"layout: menus.personal.{name} must be a list of numbers");
            return Prop(name).EnumerateArray().Select(x => x.GetInt32()).ToArray();
        }

        Fields f = fields(e, "menus.personal");
        if (Prop("calendars").ValueKind != JsonValueKind.Object)
            throw new FormatException("layout: menus.personal.calendars must be an object");
        // NumberStyles.None accepts only plain digits, so "3" maps to 3 but "-1" or " 3" throws; a
        // repeated key makes ToDictionary throw.
        var calendars = Prop("calendars").EnumerateObject().ToDictionary(
            p => int.TryParse(p.Name, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var r)
                 ? r : throw new FormatException("layout: menus.personal.calendars keys must be routes"),
            p => GameLayout.ParseHex(p.Value));
        // The looked-up values are discarded, so any check the Fields indexer makes on these names
        // runs before the record is built.
        foreach (var k in new[] { "otherCalendar", "managerCount", "entries", "entryStride", "entryRecord",
                                  "month", "yearFlag", "noBirthday" })
            _ = f[k];

        ulong? dayPartOne = null;
        var dayPartTwo = new Dictionary<int, ulong>();
        if (e.TryGetProperty("dayTables", out var dt))
        {
            // These day fields are looked up only when day tables are present.
            foreach (var k in new[] { "dayCount", "dayLimit", "dayMonth", "dayDay", "dayWeekday" })
                _ = f[k];
            if (!dt.TryGetProperty("partOne", out var p1))
                throw new FormatException("layout: menus.personal.dayTables needs 'partOne'");
            dayPartOne = GameLayout.ParseHex(p1);
            // A "partTwo" that is not an object is skipped without error, and a repeated route key
            // overwrites the earlier one.
            if (dt.TryGetProperty("partTwo", out var p2) && p2.ValueKind == JsonValueKind.Object)
                foreach (var p in p2.EnumerateObject())
                    dayPartTwo[int.TryParse(p.Name, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var r)
                               ? r : throw new FormatException("layout: menus.personal.dayTables.partTwo keys must be routes")]
                        = GameLayout.ParseHex(p.Value);
        }
        // OtherCalendar is read from the field set f, not from a JSON property.
        return new PersonalRule(
            msg(Prop("age"), "menus.personal.age"), msg(Prop("height"), "menus.personal.height"),
            msg(Prop("cm"), "menus.personal.cm"), msg(Prop("unknown"), "menus.personal.unknown"),
            msg(Prop("secret"), "menus.personal.secret"), Ints("hidden"), Ints("secretPersons"),
            chain(e, "partTwo"), chain(e, "route"), chain(e, "week"), chain(e, "day"),
            calendars, f["otherCalendar"], f)
        { DayPartOne = dayPartOne, DayPartTwo = dayPartTwo,
          Weekdays = e.TryGetProperty("weekdays", out var wd) ? msg(wd, "menus.personal.weekdays") : null,
          Months = e.TryGetProperty("months", out var mo) ? msg(mo, "menus.personal.months") : null };

    }
}
