/*
 * Reads menus, names and the calendar date out of game memory and words them for reading aloud.
 * MenuView holds one menu's key, title, item and detail plus where the item sits, and its static
 * helpers build the sentences: "n of m" positions, parts joined with sentence punctuation, and
 * name lists joined with "and". MenuContext pairs guest memory with the layout and the widgets on
 * screen. It resolves the UI and tutorial text bases once, then serves typed reads that return
 * null on failure, message lookups, person names, list state and help-bar text. MonasteryDate uses
 * a MenuContext to read the month and day, work out the weekday from the calendar's day records,
 * and word the date.
 */
using System.Globalization;
using System.Text;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

internal sealed record MenuView(string Key, string? Title, string? Item = null, string? Detail = null)
{
    internal string? Source { get; init; }

    internal int? Position { get; init; }

    internal string? Section { get; init; }
    internal string? Page { get; init; }
    /// <summary>
    /// Zero-based index and count; PlaceWords turns (2, 5) into "3 of 5".
    /// </summary>
    internal (int X, int Y)? Place { get; init; }
    internal bool ItemInTitle { get; init; }

    /// <summary>"n of m" for a one-based position within a count; null when the pair is out of range.</summary>
    internal static string? PlaceWords((int, int)? place)
    {
        // Rejects a missing pair, a count of zero or less, or an index outside 0..count-1, so (5,
        // 5) gives null.
        if (place is not (int index, int count) || count <= 0 || index < 0 || index >= count)
        {
            return null;
        }

        // The invariant culture keeps the digits unlocalised, and the index is shown one-based.
        return string.Create(CultureInfo.InvariantCulture, $"{index + 1} of {count}");
    }

    internal string ItemWithPlace
    {
        get
        {
            // With no readable place, or an item that is empty after trimming, the item is
            // returned untouched, null included.
            if (PlaceWords(Place) is not string where || Item?.TrimEnd() is not { Length: > 0 } item)
            {
                return Item;
            }

            // After an item that already ends a sentence the place follows a space ("Sword." gives
            // "Sword. 1 of 3"); otherwise it follows a comma ("Sword, 1 of 3").
            return EndsSentence(item) ? item + " " + where : item + ", " + where;
        }
    }

    internal static bool EndsSentence(string s) => EndsSentence(s.Length, k => s[k]);

    /// <summary>
    /// Both the string overload and Join use this through an index callback, so Join can check its
    /// StringBuilder without building a string.
    /// </summary>
    private static bool EndsSentence(int length, Func<int, char> at)
    {
        int i = length - 1;
        // Trailing quotes and closing brackets are skipped, so text ending in a full stop followed
        // by a closing quote still counts as ending a sentence.
        while (i >= 0 && at(i) is '"' or '\'' or ')' or '”')
        {
            i--;
        }

        // An empty string, or one made only of closers, gives false.
        return i >= 0 && at(i) is '.' or '!' or '?';
    }

    /// <summary>
    /// Joins with commas and a final "and" but no serial comma: ["A", "B", "C"] gives "A, B and C".
    /// A single name is returned as is.
    /// </summary>
    internal static string And(IReadOnlyList<string> names)
    {
        if (names.Count == 1)
        {
            return names[0];
        }

        return string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
    }

    internal static string? Join(params string?[] parts)
    {
        StringBuilder sb = new();
        foreach (string? part in parts)
        {
            // Each part is trimmed, and null or blank parts are dropped.
            string? text = part?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            if (sb.Length > 0)
            {
                // A full stop is added between parts only when the text so far doesn't already end
                // a sentence: ("Level 5", "Ready!", "Go") gives "Level 5. Ready! Go".
                sb.Append(EndsSentence(sb.Length, k => sb[k]) ? " " : ". ");
            }

            sb.Append(text);
        }

        // Null when every part was blank.
        return sb.Length == 0 ? null : sb.ToString();
    }
}

internal sealed class MenuContext
{
    /// <summary>
    /// Text bases resolved once at construction. A null here makes Msg, RawMsg or TutorialMsg
    /// return null.
    /// </summary>
    private readonly ulong? _ui;
    private readonly ulong? _tutorials;

    internal MenuContext(GuestMemory mem, ulong mainBase, MenuLayout layout, IReadOnlyList<UiWidget> widgets, DialogueLayout dialogue)
    {
        Mem = mem;
        MainBase = mainBase;
        Layout = layout;
        Widgets = widgets;
        Dialogue = dialogue;
        _ui = layout.UiText.TryResolve(mem, mainBase, out ulong ui) ? ui : null;
        _tutorials = layout.TutorialText.TryResolve(mem, mainBase, out ulong tu) ? tu : null;
    }

    internal GuestMemory Mem { get; }
    internal ulong MainBase { get; }
    internal MenuLayout Layout { get; }
    internal IReadOnlyList<UiWidget> Widgets { get; }
    internal DialogueLayout Dialogue { get; }
    internal BattleLayout? Battle { get; init; }

    internal TournamentState? Tournament { get; set; }

    internal Func<IReadOnlyList<MapPerson>>? MapPeople { get; init; }

    internal BattleContext? BattleCtx()
    {
        BattleLayout? l = Battle;
        // A new BattleContext is built on each call, sharing this memory, main base and UI text
        // layout; null without a battle layout.
        return l is null ? null : new BattleContext(Mem, MainBase, l, Layout.UiText, null);
    }

    internal bool OnScreen(ulong cls) => Widgets.Any(w => w.Class == cls);

    /// <summary>
    /// The layout picks the widget's class from its class id with three callbacks: whether a given
    /// class is on screen, the widget's id count read at the list layout's idCount offset, and
    /// whether a rule holds.
    /// </summary>
    internal WidgetClass? ClassOf(UiWidget w) => Layout.ClassFor(w.Class, OnScreen, () =>
    {
        ushort? count = U16(w.Address + Layout.List["idCount"]);
        return count.HasValue ? count.Value : null;
    }, Holds);

    private bool Holds(WhenRule r)
    {
        // A rule holds only when its address resolves, reads as a 32-bit int and equals the rule's
        // value. A failed read counts as not holding.
        return r.At.TryResolve(Mem, MainBase, out ulong a) && I32(a) is int v && v == r.Value;
    }

    internal string? PersonName(int id)
    {
        PersonTable? t = Layout.Persons;
        if (t is null)
        {
            return null;
        }

        // Ids 0 and 1 first try the typed player name, read up to 64 bytes. If that fails or
        // cleans to null, they fall through to the table.
        if (id is 0 or 1 && t.PlayerName.TryResolve(Mem, MainBase, out ulong pn)
            && GameText.Clean(Mem.TryReadCString(pn, 64)) is { } typed)
        {
            return typed;
        }

        // The name id is a 16-bit field at id * Stride + NameId. A zero name id is refused except
        // for ids 0 and 1.
        if (id < 0 || id >= t.Count || !t.Table.TryResolve(Mem, MainBase, out ulong table)
            || U16(table + (ulong)id * t.Stride + t.NameId) is not { } nameId
            || (nameId == 0 && id > 1))
        {
            return null;
        }

        return Msg(t.Names.Plus(nameId));
    }

    /// <summary>
    /// RawMsg keeps the text as stored, while Msg passes it through GameText.Clean.
    /// </summary>
    internal string? RawMsg(MsgRef? r) => r is MsgRef m && _ui is ulong u
        ? GameText.Msg(Mem, u, m.Table, m.Entry)
        : null;

    internal string? Msg(MsgRef? r) => r is MsgRef m && _ui is ulong u
        ? GameText.Clean(GameText.Msg(Mem, u, m.Table, m.Entry))
        : null;

    internal string? TutorialMsg(int entry)
    {
        // Tutorial entries come from table 1 of the tutorial text base.
        if (_tutorials is not ulong tu || GameText.Msg(Mem, tu, 1, entry, -1) is not string raw)
        {
            return null;
        }

        // The player-name code is replaced by the player's own name.
        return GameText.Clean(raw.Contains("\u001BS0", StringComparison.Ordinal)
            ? raw.Replace("\u001BS0", PersonName(0) ?? "") : raw);
    }

    internal string? Text(ulong address, int max = GameText.MaxText) => GameText.Clean(Mem.TryReadCString(address, max));

    /// <summary>
    /// These readers return null instead of throwing when memory can't be read. U16 decodes
    /// little-endian.
    /// </summary>
    internal byte? U8(ulong a) { Span<byte> b = stackalloc byte[1]; return Mem.TryRead(a, b) ? b[0] : null; }
    internal ushort? U16(ulong a) { Span<byte> b = stackalloc byte[2]; return Mem.TryRead(a, b) ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b) : null; }
    internal uint? U32(ulong a) => Mem.TryReadU32(a, out uint v) ? v : null;

    internal byte[]? Bytes(ulong a, int n)
    {
        // Sizes are capped at 64 KiB, and a size of zero gives an empty array without reading.
        if (n < 0 || n > 65536)
        {
            return null;
        }

        byte[] b = new byte[n];
        return n == 0 || Mem.TryRead(a, b) ? b : null;
    }

    internal int? I32(ulong a) => Mem.TryReadU32(a, out uint v) ? (int)v : null;

    internal IReadOnlyList<int>? U16Array(ulong countAddr, ulong arrayAddr)
    {
        // The count is a 16-bit value limited to 1024. Each id is a little-endian 16-bit value
        // widened to int.
        if (U16(countAddr) is not ushort n || n > 1024)
        {
            return null;
        }

        byte[] raw = new byte[n * 2];
        if (n > 0 && !Mem.TryRead(arrayAddr, raw))
        {
            return null;
        }

        int[] ids = new int[n];
        for (int i = 0; i < n; i++)
        {
            ids[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(i * 2));
        }

        return ids;
    }

    internal (int Cursor, IReadOnlyList<int> Ids)? ListState(ulong obj)
    {
        Fields f = Layout.List;
        // A list counts only while its active byte is exactly 1 and its cursor can be read. The
        // cursor is returned as read, not checked against the ids.
        if (U8(obj + f["active"]) is not 1 || I32(obj + f["cursor"]) is not int cur)
        {
            return null;
        }

        return U16Array(obj + f["idCount"], obj + f["ids"]) is { } ids ? (cur, ids) : null;
    }

    internal bool HelpClosing()
    {
        foreach (UiWidget w in Widgets)
        {
            // Only help bars whose class defines stateAt are checked. The result is true as soon
            // as one is in the state that the class names as closing.
            if (ClassOf(w) is { Kind: WidgetKind.HelpBar } c && c.Fields.Has("stateAt")
                && I32(w.Address + c.Fields["stateAt"]) is int s && s == c.Fields.Int("closing"))
            {
                return true;
            }
        }

        return false;
    }

    internal string? HelpText()
    {
        foreach (UiWidget w in Widgets)
        {
            if (ClassOf(w) is { Kind: WidgetKind.HelpBar } c)
            {
                // A help bar in its closing state is skipped.
                if (c.Fields.Has("stateAt") && I32(w.Address + c.Fields["stateAt"]) is int s && s == c.Fields.Int("closing"))
                {
                    continue;
                }

                // The first help bar that isn't closing supplies the text.
                return Text(w.Address + c.Fields["text"]);
            }
        }

        return null;
    }
}

internal static class MonasteryDate
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    internal static (int Month, int Day, int? DayOfWeek)? Read(MenuContext ctx)
    {
        if (ctx.Layout.Personal is not { } r || MonthDay(ctx, r) is not (int m, int d))
        {
            return null;
        }

        return (m, d, Weekday(ctx, r, m, d));
    }

    private static (int Month, int Day)? MonthDay(MenuContext ctx, PersonalRule r)
    {
        // The week record stores the month zero-based (0..11), so a stored 3 gives month 4. The
        // day comes from a separate counter and must be 1..31.
        if (PersonalInfo.WeekRecord(ctx, r) is not (true, ulong wr)
            || ctx.U8(wr + r.F["month"]) is not byte monthId || monthId > 11
            || !r.Day.TryResolve(ctx.Mem, ctx.MainBase, out ulong dayCounter)
            || ctx.U8(dayCounter) is not byte day || day is 0 or > 31)
        {
            return null;
        }

        return (monthId + 1, day);
    }

    /// <summary>
    /// The date as "month/day", preceded by the weekday name and followed by the month name
    /// where those can be read; null when the date itself cannot be read.
    /// </summary>
    internal static string? Words(MenuContext ctx)
    {
        if (ctx.Layout.Personal is not { } r || Read(ctx) is not (int m, int d, var dow))
        {
            return null;
        }

        string words = string.Create(C, $"{m}/{d}");
        // Weekday and month names are message references offset by the weekday number and by the
        // one-based month.
        if (dow is int w && r.Weekdays is { } names && ctx.Msg(names.Plus(w)) is string day)
        {
            words = day + " " + words;
        }

        return r.Months is { } months && ctx.Msg(months.Plus(m)) is string name ? words + ", " + name : words;
    }

    internal static int? WeekdayOf(MenuContext ctx, int month, int day)
    {
        return ctx.Layout.Personal is not { } r ? null : Weekday(ctx, r, month, day);
    }

    private static int? Weekday(MenuContext ctx, PersonalRule r, int month, int day)
    {
        if (Records(ctx, r) is not { } records)
        {
            return null;
        }

        // Records store months zero-based. Days 1 to 31 are tried in order, so the earliest
        // recorded day of that month is the anchor.
        int storedMonth = month - 1;
        for (int counter = 1; counter <= 31; counter++)
        {
            foreach ((int m, int d, int w, ulong _) in records)
            {
                if (m == storedMonth && d == counter)
                {
                    // The anchor's weekday is shifted by the day difference and kept in 0..6:
                    // anchor weekday 0 on day 3, asked for day 1, gives ((0 + 1 - 3) % 7 + 7) % 7
                    // = 5.
                    return ((w + day - d) % 7 + 7) % 7;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The day record for the current month and day; null when the date or the records cannot
    /// be read, zero when no record matches.
    /// </summary>
    internal static ulong? DayRecord(MenuContext ctx)
    {
        if (ctx.Layout.Personal is not { } p || MonthDay(ctx, p) is not (int month, int number)
            || Records(ctx, p) is not { } records)
        {
            return null;
        }

        foreach ((int m, int d, int _, ulong record) in records)
        {
            // Compares the stored zero-based month with the one-based month.
            if (m == month - 1 && d == number)
            {
                return record;
            }
        }

        return 0;
    }

    private static List<(int Month, int Day, int Weekday, ulong Record)>? Records(MenuContext ctx, PersonalRule r)
    {
        if (!r.PartTwo.TryResolve(ctx.Mem, ctx.MainBase, out ulong pt) || ctx.U8(pt) is not byte two
            || !r.Route.TryResolve(ctx.Mem, ctx.MainBase, out ulong rt) || ctx.U8(rt) is not byte route)
        {
            return null;
        }

        // A part-two flag other than 1 uses DayPartOne. A flag of 1 looks up the part-two table by
        // the route byte read as signed, and an unknown route gives null.
        ulong? table = two != 1 ? r.DayPartOne
            : r.DayPartTwo.TryGetValue((sbyte)route, out ulong a) ? a : null;
        // The table offset is relative to MainBase and is followed through two pointers. The day
        // count is the int 4 bytes past the array pointer read at dayCount.
        if (table is not ulong address || !ctx.Mem.TryReadPointer(ctx.MainBase + address, out ulong s)
            || !ctx.Mem.TryReadPointer(s, out ulong p) || !ctx.Mem.TryReadPointer(p + r.F["dayCount"], out ulong arr)
            || ctx.I32(arr + 4) is not int days)
        {
            return null;
        }

        List<(int, int, int, ulong)> records = [];
        // At most dayLimit entries are read. A failed entry read drops the whole list, while zero
        // records or unreadable fields are skipped.
        for (int i = 0; i < Math.Min(days, r.F.Int("dayLimit")); i++)
        {
            if (!ctx.Mem.TryReadU64(p + r.F["entries"] + (ulong)i * r.F["entryStride"] + r.F["entryRecord"], out ulong rec))
            {
                return null;
            }

            if (rec != 0 && ctx.U8(rec + r.F["dayMonth"]) is byte m && ctx.U8(rec + r.F["dayDay"]) is byte d
                && ctx.U8(rec + r.F["dayWeekday"]) is byte w)
            {
                records.Add((m, d, w, rec));
            }
        }

        return records;
    }
}
