using System.Globalization;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// The monastery calendar: the open month's days and their events, and the chosen day's and
/// event's words, read off the calendar's widgets and the day records they point at.
/// </summary>
internal static class CalendarView
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>One absolute day: where it sits and which events fall on it.</summary>
    private sealed record Day(
        ulong At,
        int Month,
        int DayOfMonth,
        ulong Record,
        IReadOnlyList<(int Type, int Id)> Events);

    /// <summary>The day node at this address, or null where the node means no day.</summary>
    private static Day? ReadDay(MenuContext ctx, CalendarRule r, ulong at)
    {
        Fields f = r.F;
        // Out-of-range month, day or event count marks the node as no day, which also ends the
        // month walk.
        if (at == 0
            || ctx.U8(at + f["dayMonth"]) is not byte month
            || ctx.U8(at + f["dayDay"]) is not byte day
            || month < 1 || month > 12 || day < 1 || day > 31
            || ctx.I32(at + f["eventCount"]) is not int n
            || n < 0 || n > f.Int("eventMax"))
            return null;
        ulong record = ctx.Mem.TryReadPointer(at + f["dayRecord"], out ulong p) ? p : 0;
        var events = new List<(int Type, int Id)>();
        for (int i = 0; i < n; i++)
        {
            ulong entry = at + f["eventEntries"] + (ulong)i * f["eventStride"];
            // Each event entry holds its type as a 32-bit value at the start and its id as a
            // 16-bit value four bytes in; one unreadable entry drops the whole day.
            if (ctx.I32(entry) is not int type || ctx.U16(entry + 4) is not ushort id)
                return null;
            events.Add((type, id));
        }
        return new Day(at, month, day, record, events);
    }

    /// <summary>A grid or list cell's day node; null where there is no such cell or the node isn't a day.</summary>
    private static Day? DayOf(MenuContext ctx, CalendarRule r, ulong cls, ulong field)
    {
        UiWidget cell = ctx.Widgets.FirstOrDefault(o => o.Class == cls);
        return cell.Address != 0 && ctx.Mem.TryReadPointer(cell.Address + field, out ulong d)
            ? ReadDay(ctx, r, d)
            : null;
    }

    /// <summary>Every day of the open month, walking the day nodes from the month's first.</summary>
    private static List<Day>? Month(MenuContext ctx, CalendarRule r)
    {
        Day? today = DayOf(ctx, r, r.F["grid"], r.F["gridDay"]);
        if (today == null)
            return null;
        var days = new List<Day>();
        // Day nodes sit one dayStride apart, so stepping back DayOfMonth-1 strides from the grid's
        // day reaches the 1st; for day 5 that is four strides back.
        ulong first = today.At - (ulong)(today.DayOfMonth - 1) * r.F["dayStride"];
        // No month runs past 31 days.
        for (int d = 1; d <= 31; d++)
        {
            Day? next = ReadDay(ctx, r, first + (ulong)(d - 1) * r.F["dayStride"]);
            // The walk stops at the first node that is unreadable, belongs to another month or
            // breaks the day sequence, so a short month ends without reading past its last day.
            if (next == null || next.Month != today.Month || next.DayOfMonth != d)
                break;
            days.Add(next);
        }
        return days;
    }

    /// <summary>Month, day and weekday in words; numbers where there is no weekday to name.</summary>
    private static string DayWords(MenuContext ctx, CalendarRule r, Day d)
    {
        string date = string.Create(C, $"{d.Month}/{d.DayOfMonth}");
        // The day record's weekday wins when it is in 0–6; otherwise the weekday is worked out
        // from the date, and with neither the date is read as numbers alone.
        int? wd = d.Record is not 0 && ctx.U8(d.Record + r.F["recordWeekday"]) is byte w && w < 7
            ? w
            : MonasteryDate.WeekdayOf(ctx, d.Month, d.DayOfMonth);
        return wd is int w0 && ctx.Layout.Personal?.Weekdays is { } weekdays
            && ctx.Msg(weekdays.Plus(w0)) is string name ? $"{name} {date}" : date;
    }

    /// <summary>The current route as a signed byte; null where it can't be read.</summary>
    private static int? Route(MenuContext ctx, CalendarRule r)
        => r.Route.TryResolve(ctx.Mem, ctx.MainBase, out ulong it)
           && ctx.U8(it) is byte raw ? (sbyte)raw : null;

    /// <summary>
    /// One record off a table's list, or null where the index is out of range or the table
    /// can't be read.
    /// </summary>
    private static ulong? TableRecord(MenuContext ctx, CalendarRule r, PointerChain table, int index)
    {
        if (index < 0 || index > r.F.Int("tableLimit")
            || !table.TryResolve(ctx.Mem, ctx.MainBase, out ulong it)
            || !ctx.Mem.TryReadPointer(it + r.F["tableCount"], out ulong list)
            || ctx.I32(list + 4) is not int n)
            return null;
        // An index past the list's count reads the first row, and a row with no record
        // falls back to the first row's record.
        ulong rec = it + 8 + (ulong)(index < n ? index : 0) * 24;
        if (!ctx.Mem.TryReadPointer(rec + 8, out ulong r0) || r0 == 0)
            if (!ctx.Mem.TryReadPointer(it + 8 + 8, out r0) || r0 == 0)
                return null;
        return r0;
    }

    /// <summary>The event's words: its title and its description, or null with no title.</summary>
    private static (string Name, string? Description)? Event(
        MenuContext ctx, CalendarRule r, Day d, int type, int id)
    {
        Fields f = r.F;
        switch (type)
        {
            case 0: // Mission
                if (!r.PartTwo.TryResolve(ctx.Mem, ctx.MainBase, out ulong partTwo)
                    || ctx.U8(partTwo) is not byte pt)
                    return null;
                // Before part two, missions come from the shared mission texts with no route
                // split.
                if (pt == 0)
                    return Text(r.Text("missions").Plus(id), r.Text("missionDescriptions").Plus(id));
                int? route = Route(ctx, r);
                // Only a non-negative route inside MissionRoutes names a mission in part two; any
                // other route gives no title rather than a wrong one.
                return route is >= 0 and int ri && ri < r.MissionRoutes.Count
                    ? Text(r.MissionRoutes[ri].Item1.Plus(id), r.MissionRoutes[ri].Item2.Plus(id))
                    : null;
            case 1: // Notice
                return Text(r.Text("notices").Plus(id), r.Text("noticeDescriptions").Plus(id));
            case 2: // Birthday, named when a roster says who sits in that place
            case 3:
                // Ids above personMax are skipped before looking up a name, so the roster is never
                // asked about an unknown slot.
                if (id <= f.Int("personMax")
                    && ctx.PersonName(id) is string who
                    && ctx.RawMsg(r.Text("birthday")) is string template
                    && GameText.Clean(template.Replace("\x1b%s1", who)) is string bd)
                    return (bd, null);
                return null;
            case 5: // Battle
                return id > f.Int("battleMax")
                    ? null
                    : Text(r.Text("battleNames").Plus(id), r.Text("battleDescriptions").Plus(id));
            case 15: // Tournament
                if (Tournament(ctx, r, d) is not ulong tn
                    || ctx.U8(tn + f["tournamentTitle"]) is not byte title)
                    return null;
                return Text(r.Text("events").Plus(title), r.Text("eventDescriptions").Plus(title));
        }
        // Types not handled above fall to fixed texts first, then to per-day tables; the first
        // DayTables entry with a matching type decides, even when it yields nothing.
        if (r.Fixed.TryGetValue(type, out (MsgRef Name, MsgRef Desc) fx))
            return Text(fx.Name, fx.Desc);
        foreach ((int t, PointerChain tbl, int sel, int tit) in r.DayTables)
            if (t == type)
                return d.Record is not 0
                    && ctx.U8(d.Record + (ulong)sel) is byte s
                    && TableRecord(ctx, r, tbl, s) is ulong rec
                    && ctx.U8(rec + (ulong)tit) is byte title
                        ? Text(r.Text("events").Plus(title), r.Text("eventDescriptions").Plus(title))
                        : null;
        return null;

        // One resolved title and description; the description answers only where it is a
        // different text from the title, and no title is no event this reader names.
        (string Name, string? Description)? Text(MsgRef name, MsgRef? description)
        {
            if (ctx.Msg(name) is not string n)
                return null;
            // A description that points at the same text as the title is dropped so the same words
            // are not read twice.
            return (n, description is MsgRef desc && desc != name ? ctx.Msg(desc) : null);
        }
    }

    /// <summary>Every event of the day this reader can name.</summary>
    private static List<(string Name, string? Description)> Events(MenuContext ctx, CalendarRule r, Day d)
        => d.Events
            .Select(e => Event(ctx, r, d, e.Type, e.Id))
            .Where(e => e.HasValue)
            .Select(e => e!.Value)
            .ToList();

    /// <summary>The day's tournament record, off the day's slot for the current route; a route outside 1–3 reads slot 0.</summary>
    private static ulong? Tournament(MenuContext ctx, CalendarRule r, Day d)
        => d.Record is not 0
           && Route(ctx, r) is int route
           && ctx.U8(d.Record + r.F["tournament"] + (ulong)(route is >= 1 and <= 3 ? route : 0)) is byte c
                ? TableRecord(ctx, r, r.Tournaments, c)
                : null;

    /// <summary>One day's events as one line of words, the day's words where there are none.</summary>
    private static string DayLine(MenuContext ctx, CalendarRule r, Day d)
        => Events(ctx, r, d).Select(e => e.Name).ToList() is { Count: > 0 } names
            ? $"{DayWords(ctx, r, d)}: {string.Join(", ", names)}"
            : DayWords(ctx, r, d);

    /// <summary>
    /// The day's tournament title and its reward, if the day holds a tournament.
    /// </summary>
    private static (string? Title, string? Reward) Ongoing(MenuContext ctx, CalendarRule r, Day? today)
    {
        if (today == null || Tournament(ctx, r, today) is not ulong tn)
            return (null, null);
        string? title = ctx.U8(tn + r.F["tournamentTitle"]) is byte tt
            ? ctx.Msg(r.Text("ongoing").Plus(tt))
            : null;
        string? reward = ctx.U16(tn + r.F["tournamentReward"]) is ushort g
            && ctx.Layout.ItemData?.Name(ctx, g) is string gn
            && ctx.Msg(r.Text("reward")) is string rw
                ? $"{rw}: {gn}"
                : null;
        return (title, reward);
    }

    internal static Panel? OptionsPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.Layout.Calendar is not { } r)
            return null;
        List<Day>? month = Month(ctx, r);
        // Today is matched by the monastery date's day within the walked month, falling back to
        // the grid's chosen cell when the date or the month can't be read or the day isn't in it.
        Day? today = MonasteryDate.Read(ctx) is (_, int day, _) && month != null
            ? month.FirstOrDefault(d => d.DayOfMonth == day) ?? DayOf(ctx, r, r.F["grid"], r.F["gridDay"])
            : DayOf(ctx, r, r.F["grid"], r.F["gridDay"]);
        (string? tournament, string? reward) = Ongoing(ctx, r, today);
        var buffers = new List<InfoBuffer>
        {
            InfoBuffers.Of(MonasteryDate.Words(ctx), tournament, reward),
        };
        if (today != null)
            buffers.Add(InfoBuffers.Of(
                ctx.Msg(r.Text("eventsHeading")),
                Events(ctx, r, today).Select(e => e.Name).ToArray()));
        if (month is { Count: > 0 })
            buffers.Add(InfoBuffers.Of(
                ctx.Layout.Personal?.Months is { } months
                    && ctx.Msg(months.Plus(month[0].Month)) is string name
                        ? name
                        : string.Create(C, $"Month {month[0].Month}"),
                month.Where(d => Events(ctx, r, d).Count > 0)
                    .Select(d => DayLine(ctx, r, d))
                    .ToArray()));
        // The panel key changes with the open widget and the day, so moving to another day opens a
        // new region.
        return InfoBuffers.PanelOf($"calendar:{w.Address:X}:{today?.DayOfMonth}", buffers.ToArray());
    }

    /// <summary>Whether this day is the one chosen; the set sits in every cell's own bits.</summary>
    private static bool Selected(MenuContext ctx, CalendarRule r, UiWidget w)
        => ctx.U8(w.Address + r.F["selected"]) is byte s
           && (s & r.F.Int("selectedBits")) == r.F.Int("selectedBits");

    /// <summary>The chosen day's name for the cell's cursor readout; null where none is chosen.</summary>
    internal static MenuView? DayCursor(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.Layout.Calendar is not { } r || !Selected(ctx, r, w)
            || DayOf(ctx, r, r.F["grid"], r.F["gridDay"]) is not { } d)
            return null;
        return new MenuView(
            $"calendarDay:{w.Address:X}",
            c.Help == HelpRole.Title ? ctx.HelpText() : null,
            DayLine(ctx, r, d),
            null)
        { Position = d.Month * 100 + d.DayOfMonth };
    }

    /// <summary>The chosen day as an info panel; a new day is a new region.</summary>
    internal static Panel? DayPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.Layout.Calendar is not { } r
            || DayOf(ctx, r, r.F["grid"], r.F["gridDay"]) is not { } d)
            return null;
        List<(string Name, string? Description)> events = Events(ctx, r, d);
        var buffers = new List<InfoBuffer> { InfoBuffers.Of(DayWords(ctx, r, d), events.Select(e => e.Name).ToArray()) };
        buffers.AddRange(events.Select(e => InfoBuffers.Of(e.Name, e.Description)));
        return InfoBuffers.PanelOf($"calendarDay:{w.Address:X}:{d.Month}:{d.DayOfMonth}", buffers.ToArray());
    }

    /// <summary>The chosen day's events as a list each; no cursor while none is chosen.</summary>
    internal static MenuView? EventsList(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.Layout.Calendar is not { } r || !Selected(ctx, r, w)
            || ctx.I32(w.Address + ctx.Layout.List["cursor"]) is not int row
            || DayOf(ctx, r, r.F["events"], r.F["eventsDay"]) is not { } d)
            return null;
        int extra = Extra(ctx, r, d);
        // The list shows one row before the extra rows and the day's events, so row extra + 1 is
        // the first event; with 2 extra rows, row 3 maps to event 0.
        int at = row - extra - 1;
        // Rows before the events, such as the heading and extra rows, give no cursor readout.
        return at >= 0 && at < d.Events.Count
            && Event(ctx, r, d, d.Events[at].Type, d.Events[at].Id) is (string name, _)
                ? new MenuView(
                    $"calendarEvents:{w.Address:X}:{d.Month}:{d.DayOfMonth}",
                    MenuView.Join(ctx.Msg(r.Text("eventsHeading")), DayWords(ctx, r, d)),
                    name,
                    null)
                    { Place = (at, d.Events.Count) }
                : null;
    }

    /// <summary>
    /// The rows the list shows before this day's events: some only for a passed free day whose
    /// flags are not all set.
    /// </summary>
    private static int Extra(MenuContext ctx, CalendarRule r, Day d)
    {
        Fields f = r.F;
        // A day has passed when it comes earlier in the school year, which counts from April:
        // April is 0, March is 11, so a January day comes after a December one.
        static int School(int m) => m >= 4 ? m - 4 : m + 8;
        return d.Record is not 0
            && MonasteryDate.Read(ctx) is (int month, int today, _)
            && (School(month), today).CompareTo((School(d.Month), d.DayOfMonth)) > 0
            && ctx.U8(d.Record + f["recordDayType"]) is byte dt
                ? dt == f.Int("freeDay")
                  && ctx.U8(d.Record + f["recordFlags"]) is byte fl && (fl & 0xf) != 0xf
                    ? f.Int("extraRows")
                    : 0
                : 0;
    }

    /// <summary>The chosen event's words: its title and the shown text, or its description where none is shown.</summary>
    internal static Panel? EventPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.Layout.Calendar is not { } r
            || ctx.I32(w.Address + ctx.Layout.List["cursor"]) is not int row
            || DayOf(ctx, r, r.F["events"], r.F["eventsDay"]) is not { } d)
            return null;
        int extra = Extra(ctx, r, d);
        // The same row-to-event mapping as in EventsList; both must keep the same offset or the
        // spoken event and the shown one drift apart.
        int at = row - extra - 1;
        if (at < 0 || at >= d.Events.Count
            || Event(ctx, r, d, d.Events[at].Type, d.Events[at].Id) is not (string name, var description))
            return null;
        // Text the widget already shows is preferred, capped at 1024 characters; the event's own
        // description is used only where that text is blank.
        string? full = ctx.Text(w.Address + r.F["description"], 1024);
        return InfoBuffers.PanelOf(
            $"calendarEvents:{w.Address:X}:{d.Month}:{d.DayOfMonth}:{at}",
            InfoBuffers.Of(name, string.IsNullOrWhiteSpace(full) ? description : full));
    }
}
