using System.Globalization;
using System.Linq;

namespace FE3HAccess.Game;

// Age and height for the person "i" dialog. Age starts from the stored value, moves on with
// part two and the calendar record of the current week; hidden and secret persons show a
// fixed word instead.
internal static class PersonalInfo
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    // Age then height, each when known. Null when nothing resolves.
    internal static string Words(MenuContext ctx, BattleContext bc, int person)
    {
        var r = ctx.Layout.Personal;
        if (r == null) return null;
        var persons = bc.Layout.Tables["persons"];
        if (person < 0 || person >= persons.Count ||
            !persons.Chain.TryResolve(bc.Mem, bc.Main, out var pBase))
            return null;
        // The record address is the resolved table base plus person times stride; a person index
        // outside the table has already returned null.
        ulong rec = pBase + (ulong)person * persons.Stride;
        int? F(string name)
        {
            if (persons.Fields.TryGetValue(name, out var f) &&
                BattleReader.Read(bc.Mem, rec + f.Offset, f.Type) is { } v) return (int)v;
            return null;
        }

        bool partTwo;
        if (!r.PartTwo.TryResolve(ctx.Mem, ctx.MainBase, out var flagAddr) ||
            ctx.U8(flagAddr) is not { } pt) return null;
        partTwo = pt == 1;

        string ageText;
        if (r.Hidden.Contains(person)) ageText = ctx.Msg(r.Unknown);
        else if (r.SecretPersons.Contains(person)) ageText = ctx.Msg(r.Secret);
        else if (Age(ctx, r, F("age"), F("birthMonth"), F("birthDay"), partTwo) is { } av)
            ageText = av.ToString(C);
        else ageText = null;
        // Height switches field with the part; a zero or negative value is left out rather than
        // said as a height.
        int? h = F(partTwo ? "heightAfter" : "heightBefore");
        string a = string.Join(", ", new[]
        {
            ageText != null && ctx.Msg(r.Age) is { } aw ? aw + " " + ageText : null,
            h is { } hv && hv > 0 && ctx.Msg(r.Height) is { } hw && ctx.Msg(r.Cm) is { } cm
                ? string.Create(C, $"{hw} {hv} {cm}") : null,
        }.Where(x => x != null));
        return a.Length > 0 ? a : null;
    }

    // Part two adds five years. A person without a birthday keeps that; otherwise the age
    // steps up once the birthday has passed in the school year of the current calendar
    // month, and once more by the record's year flag.
    private static int? Age(MenuContext ctx, PersonalRule r, int? baseAge, int? month,
        int? day, bool partTwo)
    {
        if (baseAge is not { } age || month is not { } mo || day is not { } pd) return null;
        if (partTwo) age += 5;
        // The no-birthday marker is compared against the stored day, so such persons skip the
        // calendar and keep the base age plus any part-two years.
        if (pd == r.F.Int("noBirthday")) return age;
        // A failed week or route read gives null; a known week with an empty record keeps the age
        // unchanged.
        if (Record(ctx, r) is not (true, var rec)) return null;
        if (rec is not { } re) return age;
        if (ctx.U8(re + r.F["month"]) is not { } rm ||
            ctx.U8(re + r.F["yearFlag"]) is not { } yf) return null;
        if (!r.Day.TryResolve(ctx.Mem, ctx.MainBase, out var dayAddr) ||
            ctx.U8(dayAddr) is not { } curDay) return null;
        // Stored months are shifted to one to twelve: 0 gives 1, 11 gives 12, and 12 wraps to 1.
        int refMonth = rm > 11 ? rm - 11 : rm + 1;
        // School months count from April: April is 0, March is 11, January is 9.
        static int School(int m) => m >= 4 ? m - 4 : m + 8;
        // The birthday counts as passed when its school month is earlier, or the same month with
        // the day not after the current day.
        if (School(mo) < School(refMonth) || (School(mo) == School(refMonth) && pd <= curDay))
            age++;
        // True only for flag values 1 and 3.
        if ((yf | 2) == 3) age++;
        return age;
    }

    internal static (bool known, ulong? record)? WeekRecord(MenuContext ctx, PersonalRule r) =>
        Record(ctx, r);

    private static (bool known, ulong? record)? Record(MenuContext ctx, PersonalRule r)
    {
        if (!r.Week.TryResolve(ctx.Mem, ctx.MainBase, out var weekAddr) ||
            ctx.I32(weekAddr) is not { } w) return null;
        return RecordAt(ctx, r, w);
    }

    // The month of the calendar record for a chapter.
    internal static int? CalendarMonth(MenuContext ctx, PersonalRule r, int chapter)
    {
        if (RecordAt(ctx, r, chapter) is { known: true, record: not null } e &&
            ctx.U8(e.record.Value + r.F["month"]) is { } m) return m > 11 ? m - 11 : m + 1;
        return null;
    }

    // The calendar record for a week. A week outside the calendar, or one whose entry is
    // empty, reads the first entry.
    private static (bool known, ulong? record)? RecordAt(MenuContext ctx, PersonalRule r, int week)
    {
        var F = r.F;
        if (!r.Route.TryResolve(ctx.Mem, ctx.MainBase, out var routeAddr) ||
            ctx.U8(routeAddr) is not { } rb) return null;
        // The route byte is read as signed, so 255 becomes -1 when looking up its calendar.
        int rt = (sbyte)rb;
        // Each route has its own calendar; any other route reads the shared one.
        ulong calField = r.Calendars.TryGetValue(rt, out var ca) ? ca : r.OtherCalendar;
        if (!ctx.Mem.TryReadPointer(ctx.MainBase + calField, out var calRoot) ||
            !ctx.Mem.TryReadPointer(calRoot, out var holder) ||
            !ctx.Mem.TryReadPointer(holder + F["managerCount"], out var counts) ||
            ctx.I32(counts + 4) is not { } n) return null;
        ulong slot = holder + F["entries"];
        ulong eslot = slot;
        // A week outside zero to count minus one, or one whose record pointer is zero, falls back
        // to the first entry.
        if (week >= 0 && week < n)
        {
            if (!ctx.Mem.TryReadU64(slot + (ulong)week * F["entryStride"] + F["entryRecord"],
                out var chosen)) return null;
            if (chosen != 0) eslot = slot + (ulong)week * F["entryStride"];
        }
        if (!ctx.Mem.TryReadU64(eslot + F["entryRecord"], out var erec)) return null;
        // Known is always true here; a zero record is returned as null so callers can tell an
        // empty entry from a failed read.
        return (true, erec != 0 ? erec : null);
    }
}
