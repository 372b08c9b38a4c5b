/*
 * Reads the support bond between two characters from game memory and turns it into menu text.
 * SupportRule is built once from a JSON layout section and holds the pointer chains and byte
 * offsets for the pair table, the points array, the threshold table and the roster. SupportRanks
 * turns a points total and a pair row's two flag bytes into a rank index from 0 to 7. SupportView
 * finds the pair row, reads its points and the thresholds, works out the lead's gender and builds
 * a MenuView. When a read fails the view methods return null.
 */
namespace FE3HAccess.Game;

using FE3HAccess.Memory;

// Where the support tables live in memory and which bytes in a pair row mean what.
internal sealed record SupportRule
{
    /// <summary>
    /// Parse reads each of these names through the pairs field set and throws the value away, so
    /// every lookup is made once at load time rather than when a row is first read.
    /// </summary>
    private static readonly string[] PairFields =
    {
        "stride", "count", "a", "b",
        "flags", "flags2",
        "l1", "l2", "l3", "l4", "l5", "l6",
        "sAny", "sMale", "sFemale",
        "femaleByleth",
    };

    private static readonly string[] ThresholdFields = { "count" };
    private static readonly string[] RosterFields = { "stride", "count", "person" };

    internal required PointerChain Pairs { get; init; }
    internal required Fields Pair { get; init; }
    internal required PointerChain Points { get; init; }
    internal required PointerChain Thresholds { get; init; }
    internal required Fields Threshold { get; init; }
    internal required PointerChain Roster { get; init; }
    internal required Fields RosterF { get; init; }
    /// <summary>
    /// Offset into a person record; Male reads one byte there and treats 0 as male.
    /// </summary>
    internal required ulong Gender { get; init; }

    /// <summary>
    /// Built anew on each access from the pair layout, one bit mask per rank from C to A+ plus the
    /// three S masks.
    /// </summary>
    internal SupportFlags Masks => new(
        Pair.Int("l1"), Pair.Int("l2"), Pair.Int("l3"),
        Pair.Int("l4"), Pair.Int("l5"), Pair.Int("l6"),
        Pair.Int("sAny"), Pair.Int("sMale"), Pair.Int("sFemale"));

    /// <summary>
    /// The caller supplies chain and fields, which turn a JSON object into a pointer chain or a
    /// field set. pairs, thresholds and roster must be JSON objects, while points and gender are
    /// read straight from the support section itself.
    /// </summary>
    internal static SupportRule Parse(
        System.Text.Json.JsonElement s,
        System.Func<System.Text.Json.JsonElement, string, PointerChain> chain,
        System.Func<System.Text.Json.JsonElement, string, Fields> fields)
    {
        System.Text.Json.JsonElement Obj(string name)
        {
            if (!s.TryGetProperty(name, out System.Text.Json.JsonElement d) ||
                d.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                throw new System.FormatException($"layout: {"menus.support"} needs '{name}'");
            }

            return d;
        }

        Fields F(string name, string[] need)
        {
            Fields f = fields(Obj(name), "menus.support." + name);
            foreach (var e in need)
            {
                // Discarded read whose only purpose is the lookup of the key.
                _ = f[e];
            }

            return f;
        }

        // Used only for the gender offset.
        Fields g = fields(s, "menus.support");
        return new SupportRule
        {
            Pairs = chain(Obj("pairs"), "table"),
            Pair = F("pairs", PairFields),
            Points = chain(s, "points"),
            Thresholds = chain(Obj("thresholds"), "table"),
            Threshold = F("thresholds", ThresholdFields),
            Roster = chain(Obj("roster"), "table"),
            RosterF = F("roster", RosterFields),
            Gender = g["gender"],
        };
    }
}

internal static class SupportRanks
{
    // Index 0..7. Anything outside has no name.
    private static readonly string[] Names = { null, "C", "C+", "B", "B+", "A", "A+", "S" };

    // Points is cumulative, so the rank is how many thresholds you are past.
    internal static int Level(int points, System.Collections.Generic.IReadOnlyList<int> thresholds)
    {
        // Counts the thresholds strictly below points. With thresholds 10, 30, 60 a total of 30
        // gives level 1 and 31 gives level 2. A table longer than seven entries can push this past
        // 7, which Current clamps.
        return System.Linq.Enumerable.Count(thresholds, t => points > t);
    }

    internal static string Name(int level)
    {
        // Level 0 and out-of-range levels give null, which callers replace with "no rank".
        return level >= 0 && level < Names.Length ? Names[level] : null;
    }

    /// <summary>
    /// Levels 1 to 6 each test their own mask in flags. S needs the shared S bit in flags and then
    /// a gender bit, taken from flags for a male lead but from flags2 for a female one.
    /// </summary>
    internal static bool Allowed(int level, byte flags, byte flags2, bool male, SupportFlags m)
    {
        return level switch
        {
            1 => (flags & m.C) != 0,
            2 => (flags & m.CPlus) != 0,
            3 => (flags & m.B) != 0,
            4 => (flags & m.BPlus) != 0,
            5 => (flags & m.A) != 0,
            6 => (flags & m.APlus) != 0,
            7 => (flags & m.SAny) != 0 &&
                 (male ? (flags & m.SMale) != 0 : (flags2 & m.SFemale) != 0),
            _ => false,
        };
    }

    internal static int Current(int level, byte flags, byte flags2, bool male, SupportFlags m)
    {
        // Walks down from the reached level to the highest rank the pair row permits. If points
        // reach B+ (4) but the row lacks the B+ bit and has B, the result is 3.
        for (int i = System.Math.Min(level, 7); i >= 1; i--)
        {
            if (Allowed(i, flags, flags2, male, m))
            {
                return i;
            }
        }

        return 0;
    }

    internal static int Max(byte flags, byte flags2, bool male, SupportFlags m)
    {
        // Highest rank the row permits at all, whatever the points.
        return Current(7, flags, flags2, male, m);
    }

    internal static int? Next(int current, byte flags, byte flags2, bool male, SupportFlags m)
    {
        // Skips ranks the row does not permit; null when no higher rank exists.
        for (int i = current + 1; i <= 7; i++)
        {
            if (Allowed(i, flags, flags2, male, m))
            {
                return i;
            }
        }

        return null;
    }
}

internal static class SupportView
{
    internal static MenuView View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields cf = c.Fields;
        SupportRule r = ctx.Layout.Support;
        if (r == null)
        {
            return null;
        }

        var list = ctx.ListState(w.Address);
        // The cursor must index into the list's ids, because it selects the partner.
        if (list == null || list.Value.Cursor < 0 || list.Value.Cursor >= list.Value.Ids.Count)
        {
            return null;
        }

        var sides = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Where(ctx.Widgets, o => o.Class == cf["side"]));
        // With no side panel this is the Renown screen, and only if the widget class defines that
        // panel.
        if (sides.Count == 0 && cf.Has("renownPanel"))
        {
            return RenownRow(ctx, w, c, r, list.Value.Cursor, list.Value.Ids);
        }

        // Exactly one side panel must exist. Its unit id has to fit in 16 bits because the pair
        // table stores ids as two bytes.
        if (sides.Count != 1 || ctx.I32(sides[0].Address + cf["unit"]) is not int a || a < 0 || a > 0xFFFF)
        {
            return null;
        }

        int other = list.Value.Ids[list.Value.Cursor];

        // p is the pair row index, which also indexes the points array of two-byte totals. The
        // ready byte sits at one byte per list row after the ready offset.
        if (Pair(ctx, r, a, other) is not (int p, byte flags, byte flags2)
            || !r.Points.TryResolve(ctx.Mem, ctx.MainBase, out ulong ptsBase)
            || ctx.U16(ptsBase + (ulong)p * 2) is not ushort points
            || Thresholds(ctx, r) is not int[] ths
            || ctx.U8(w.Address + cf["ready"] + (ulong)list.Value.Cursor) is not byte ready
            || ctx.PersonName(other) is not string partner)
        {
            return null;
        }

        bool male = Male(ctx, r);
        SupportFlags m = r.Masks;
        int cur = SupportRanks.Current(SupportRanks.Level(points, ths), flags, flags2, male, m);
        int max = SupportRanks.Max(flags, flags2, male, m);

        // The next rank is only offered when the row's ready byte says a talk is waiting.
        var next = ready == 1 ? SupportRanks.Next(cur, flags, flags2, male, m) : null;

        var parts = new System.Collections.Generic.List<string> { partner, SupportRanks.Name(cur) ?? "no rank" };
        if (next != null)
        {
            parts.Add(SupportRanks.Name(next.Value) + " support ready");
        }

        if (max > cur)
        {
            parts.Add("up to " + SupportRanks.Name(max));
        }

        // The key holds the widget address and the lead id, so switching lead gives a fresh key.
        return new MenuView(
            $"support:{w.Address:X}:{a}", ctx.PersonName(a), string.Join(", ", parts))
        {
            Position = list.Value.Cursor,
            Place = (list.Value.Cursor, list.Value.Ids.Count),
        };
    }

    // The screen without a side panel but with a Renown panel: the row is the lead's own support, and its next talk costs Renown.
    private static MenuView RenownRow(
        MenuContext ctx, UiWidget w, WidgetClass c, SupportRule r, int cursor, System.Collections.Generic.IReadOnlyList<int> ids)
    {
        Fields cf = c.Fields;

        UiWidget panel = System.Linq.Enumerable.FirstOrDefault(
            ctx.Widgets, o => o.Class == cf["renownPanel"]);
        // UiWidget is a value type here, so an address of 0 means FirstOrDefault found no panel.
        // The panel mode must be at least the Renown mode value.
        if (panel.Address == 0
            || ctx.I32(panel.Address + cf["panelMode"]) is not int v
            || v < cf.Int("renownMode"))
        {
            return null;
        }

        // The total is read where the game keeps it; the panel's own field is the fallback.
        PointerChain renown = ctx.Layout.Money?.Renown;
        int? renownHave = renown != null && renown.TryResolve(ctx.Mem, ctx.MainBase, out ulong ga)
            ? ctx.I32(ga)
            : ctx.I32(panel.Address + cf["panelAmount"]);
        if (renownHave == null)
        {
            return null;
        }

        int other = ids[cursor];
        // The lead is person 0 on this screen.
        if (Pair(ctx, r, 0, other) is not (int p, byte f1, byte f2)
            || !r.Points.TryResolve(ctx.Mem, ctx.MainBase, out ulong pb)
            || ctx.U16(pb + (ulong)p * 2) is not ushort n
            || Thresholds(ctx, r) is not int[] th
            || ctx.PersonName(other) is not string who)
        {
            return null;
        }

        bool male = Male(ctx, r);
        SupportFlags m = r.Masks;
        int level = SupportRanks.Level(n, th);
        int cur = SupportRanks.Current(level, f1, f2, male, m);
        int max = SupportRanks.Max(f1, f2, male, m);

        var parts = new System.Collections.Generic.List<string> { who, SupportRanks.Name(cur) ?? "no rank" };
        if (max > cur)
        {
            parts.Add("up to " + SupportRanks.Name(max));
        }

        // Compares the raw level, not cur, so a cost line appears while points have not reached
        // the row's top rank.
        if (level < max)
        {
            // The cost comes through a pointer at costSlot, must be positive and is scaled by
            // costTimes. With 5 and 100 the cost is 500.
            int? cost = ctx.Mem.TryReadPointer(ctx.MainBase + cf["costSlot"], out ulong cp) && cp != 0
                && ctx.I32(cp) is int t && t > 0
                ? t * cf.Int("costTimes")
                : null;
            string text = cost != null && ctx.Msg(c.Texts["pts"]) is string s ? $"{cost} {s}" : null;
            if (ctx.U8(w.Address + cf["ready"] + (ulong)cursor) is not byte rd)
            {
                return null;
            }

            // A nonzero ready byte gives the cost text alone. Otherwise a known cost above the
            // Renown held reads as unavailable, and any other case reads as locked. A null text is
            // dropped by the filter below.
            if (rd != 0)
            {
                parts.Add(text);
            }
            else if (text != null && renownHave < cost)
            {
                parts.Add(text + ", " + ctx.Msg(c.Texts["unavailable"]));
            }
            else
            {
                parts.Add(ctx.Msg(c.Texts["locked"]));
            }
        }

        string key = $"support:renown:{w.Address:X}";
        string extra = ctx.HelpText();
        return new MenuView(key,
            MenuView.Join(ctx.Msg(c.Texts["title"]), ctx.PersonName(0), extra),
            string.Join(", ", System.Linq.Enumerable.Where(parts, s => !string.IsNullOrEmpty(s))))
        {
            Position = cursor,
            Place = (cursor, ids.Count),
        };
    }

    // The current rank between two people, or null when it cannot be read.
    internal static int? Rank(MenuContext ctx, SupportRule r, int a, int b)
    {
        return PairRanks(ctx, r, a, b) is (int cur, int) ? cur : null;
    }

    /// <summary>
    /// Tells cases apart. An unreadable pair table gives null, while a readable table with no row
    /// for the two people gives (0, 0).
    /// </summary>
    internal static (int Current, int Max)? PairRanks(MenuContext ctx, SupportRule r, int a, int b)
    {
        if (!r.Pairs.TryResolve(ctx.Mem, ctx.MainBase, out ulong pbase)
            || ctx.Bytes(pbase, r.Pair.Int("stride") * r.Pair.Int("count")) == null)
        {
            return null;
        }

        if (Pair(ctx, r, a, b) is not (int p, byte f1, byte f2))
        {
            return (0, 0);
        }

        if (!r.Points.TryResolve(ctx.Mem, ctx.MainBase, out ulong pb)
            || ctx.U16(pb + (ulong)p * 2) is not ushort n
            || Thresholds(ctx, r) is not int[] th)
        {
            return null;
        }

        bool male = Male(ctx, r);
        return (SupportRanks.Current(SupportRanks.Level(n, th), f1, f2, male, r.Masks),
            SupportRanks.Max(f1, f2, male, r.Masks));
    }

    private static (int At, byte Flags, byte Flags2)? Pair(MenuContext ctx, SupportRule r, int a, int b)
    {
        // The femaleByleth id shares the rows of person 0.
        if (a == r.Pair.Int("femaleByleth")) a = 0;
        if (b == r.Pair.Int("femaleByleth")) b = 0;

        int stride = r.Pair.Int("stride");
        int count = r.Pair.Int("count");
        if (!r.Pairs.TryResolve(ctx.Mem, ctx.MainBase, out ulong pb)
            || ctx.Bytes(pb, stride * count) is not byte[] rows)
        {
            return null;
        }

        int oa = r.Pair.Int("a");
        int ob = r.Pair.Int("b");
        for (int i = 0; i < count; i++)
        {
            int at = i * stride;
            // Ids are little-endian 16-bit values, and a row matches the two people in either
            // order.
            int u = rows[at + oa] | (rows[at + oa + 1] << 8);
            int o = rows[at + ob] | (rows[at + ob + 1] << 8);
            if ((u == a && o == b) || (u == b && o == a))
            {
                return (i, rows[at + r.Pair.Int("flags")], rows[at + r.Pair.Int("flags2")]);
            }
        }

        return null;
    }

    private static int[] Thresholds(MenuContext ctx, SupportRule r)
    {
        // The thresholds are count little-endian 16-bit values.
        int n = r.Threshold.Int("count");
        if (!r.Thresholds.TryResolve(ctx.Mem, ctx.MainBase, out ulong tb)
            || ctx.Bytes(tb, n * 2) is not byte[] buf)
        {
            return null;
        }

        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Range(0, n),
            i => buf[i * 2] | (buf[i * 2 + 1] << 8)));
    }

    /// <summary>
    /// Reports male whenever the roster or person table cannot be resolved, and also when no lead
    /// row is found.
    /// </summary>
    private static bool Male(MenuContext ctx, SupportRule r)
    {
        Fields f = r.RosterF;
        ulong p = 0;
        bool ok = r.Roster.TryResolve(ctx.Mem, ctx.MainBase, out p);
        PersonTable t = ctx.Layout.Persons;
        ulong pbase = 0;
        bool ok2 = t != null && t.Table.TryResolve(ctx.Mem, ctx.MainBase, out pbase);
        if (!ok || !ok2)
        {
            return true;
        }

        for (int row = 0; row < f.Int("count"); row++)
        {
            // The lead is the first roster row that holds person 0 or 1.
            if (ctx.U16(p + (ulong)row * f["stride"] + f["person"]) is ushort id && id < 2)
            {
                // A gender byte of 0 means male; an unreadable byte also counts as male.
                return ctx.U8(pbase + (ulong)id * t.Stride + r.Gender) is byte g ? g == 0 : true;
            }
        }

        return true;
    }
}

