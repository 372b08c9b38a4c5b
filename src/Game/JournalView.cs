/*
 * Builds the readable rows and info panels for several list screens by reading game memory through
 * the MenuContext: crests, prep levels, skills and skill ranks, class abilities, appearance
 * choices and the roster. Each entry point reads the widget's list state as a cursor index plus
 * item ids, and returns null when the cursor is out of range. It then resolves names from message
 * references and reads state at offsets held in the widget class's Fields. Shared helpers read the
 * game pointer, renown and pending cost, format a price with Points, and hand the joined text to
 * Row. A failed memory read or a missing text drops the whole row rather than giving a partial
 * one.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FE3HAccess.Game;

internal static class JournalView
{
    /// <summary>
    /// Invariant culture keeps costs and levels formatted the same whatever the user's locale.
    /// </summary>
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>
    /// Follows the pointer at MainBase plus the "game" offset and reads an unsigned 32-bit value at
    /// renownAt. It returns null when the pointer cannot be read or is zero.
    /// </summary>
    internal static long? Renown(MenuContext ctx, Fields f)
    {
        if (!ctx.Mem.TryReadPointer(ctx.MainBase + f["game"], out var game) || game == 0)
        {
            return null;
        }
        return ctx.U32(game + f["renownAt"]);
    }

    // Only a positive pending cost counts.
    private static int? Cost(MenuContext ctx, Fields f)
    {
        if (!ctx.Mem.TryReadPointer(ctx.MainBase + f["costSlot"], out var slot) || slot == 0)
        {
            return null;
        }
        // The pattern binds c only for a value above zero, so a failed read, zero or a negative
        // value all give null.
        return ctx.I32(slot) is > 0 and var c ? c : null;
    }

    // Empty parts are dropped; with nothing left there is no text at all.
    private static string? Comma(params string?[] parts)
    {
        // For example, Comma("Hair", null, "") gives "Hair", and Comma(null, "") gives null, which
        // callers catch with ?? to fall back to a single part.
        var some = parts.Where(s => !string.IsNullOrEmpty(s)).ToArray();
        return some.Length > 0 ? string.Join(", ", some!) : null;
    }

    /// <summary>
    /// Reads the same game pointer as Renown but returns the pointer itself, or null when it is
    /// unreadable or zero.
    /// </summary>
    private static ulong? Game(MenuContext ctx, Fields f)
    {
        return ctx.Mem.TryReadPointer(ctx.MainBase + f["game"], out var g) && g != 0 ? g : null;
    }

    /// <summary>
    /// Without the "pts" text there is no result at all. A missing "unavailable" text only drops
    /// that suffix.
    /// </summary>
    private static string? Points(MenuContext ctx, WidgetClass c, long cost, long? renown)
    {
        var pts = ctx.Msg(c.Texts["pts"]);
        if (pts is null)
        {
            return null;
        }
        var name = string.Create(C, $"{cost} {pts}");
        // With cost 300 and renown 250 the result is "300 <pts>, <unavailable>". With renown 300
        // or unknown it is just "300 <pts>", because equal renown counts as enough.
        return renown is { } r && r < cost
            ? ctx.Msg(c.Texts["unavailable"]) is { } un ? $"{name}, {un}" : name
            : name;
    }

    // Title and help are carried on every row.
    private static MenuView Row(MenuContext ctx, UiWidget w, WidgetClass c, string key,
        string title, string item, string? detail, (int, int) place, int position) =>
        new(key, MenuView.Join(title, c.Help == HelpRole.Title ? ctx.HelpText() : null), item, detail)
        { Place = place, Position = position };

    // The crest screen is an id-based list, so the name comes from the item
    // catalogue by its ordinal.
    internal static MenuView? CrestItems(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // CrestRow also has to succeed, so a crest with no catalogue name or unreadable flags
        // gives no row.
        if (ctx.ListState(w.Address) is not (var at, var items) ||
            at < 0 || at >= items.Count || CrestRow(ctx, c, items[at]) is not var (name, state))
        {
            return null;
        }
        // The description is carried only while the box is actually shown.
        var f = c.Fields;
        // When no widget of the box class exists, the zero Address check below treats the box as
        // hidden.
        var box = ctx.Widgets.FirstOrDefault(o => o.Class == f["box"]);
        string? detail;
        // Any bit of boxShown set in the flags byte counts as shown.
        if (box.Address != 0 && ctx.U8(box.Address + f["boxFlags"]) is { } flags &&
            (flags & f.Int("boxShown")) != 0)
        {
            // The catalogue id is itemFrom plus the list id. With itemFrom 100 and list id 3 this
            // is item 103, the same mapping CrestRow uses for the name.
            detail = ctx.Layout.ItemData?.Description(ctx, f.Int("itemFrom") + items[at]);
        }
        else
        {
            detail = null;
        }
        // The key carries only the widget address, so every crest on this list shares one key.
        return Row(ctx, w, c, $"crest:{w.Address:X}", ctx.Msg(c.Title), Comma(name, state) ?? name, detail,
            (at, items.Count), at);
    }

    /// <summary>
    /// Reads a 16-bit flag per crest at flagsAt plus id * 2, so id 5 is read at offset 10. A zero
    /// flag means acquired. Otherwise the state is the pending cost priced against renown, or null
    /// when there is no positive cost.
    /// </summary>
    private static (string, string?)? CrestRow(MenuContext ctx, WidgetClass c, int id)
    {
        var f = c.Fields;
        var iid = f.Int("itemFrom") + id;
        if (ctx.Layout.ItemData?.Name(ctx, iid) is not { } name ||
            Game(ctx, f) is not { } g || ctx.U16(g + f["flagsAt"] + (ulong)id * 2) is not { } flag)
        {
            return null;
        }
        return flag == 0 ? (name, ctx.Msg(c.Texts["acquired"]))
            : (name, Cost(ctx, f) is { } cost ? Points(ctx, c, cost, Renown(ctx, f)) : null);
    }

    // The whole description on the panel, not only its first buffer.
    internal static Panel? CrestPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // These are the same guards as CrestItems, so the panel exists exactly when the row would.
        if (ctx.ListState(w.Address) is not (var at, var items) ||
            at < 0 || at >= items.Count || CrestRow(ctx, c, items[at]) is not var (name, state))
        {
            return null;
        }
        // Unlike the row, the description is read whether or not the box is shown.
        var desc = ctx.Layout.ItemData?.Description(ctx, c.Fields.Int("itemFrom") + items[at]);
        // The cursor index in the key gives each crest its own panel.
        return InfoBuffers.PanelOf($"crest:{w.Address:X}:{at}", InfoBuffers.Of(name, state, desc));
    }

    // The row gives the state of the focused prep level.
    internal static MenuView? ProfLevel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // The cap byte comes from the game block at capAt. Without a prep layout, a professor
        // level or the cap, no row is built.
        if (ctx.ListState(w.Address) is not (var at, var levels) ||
            at < 0 || at >= levels.Count || ctx.Layout.Prep is not { } prep ||
            Professor.Level(ctx, prep) is not { } prof ||
            Game(ctx, c.Fields) is not { } game || ctx.U8(game + c.Fields["capAt"]) is not { } cap)
        {
            return null;
        }
        var current = prof.Level;
        var n = levels[at];
        // A list entry that has no rank name is dropped.
        if (UnitRecord.RankName(n) is not { } row)
        {
            return null;
        }
        var state = LevelState(ctx, c, n, current, cap);
        // The title is "<level> <rank>" only when both texts exist. Otherwise it falls back to the
        // widget's own title.
        var levelTitle = UnitRecord.RankName(current) is { } rank && ctx.Msg(c.Texts["level"]) is { } lvl
            ? $"{lvl} {rank}" : null;
        return Row(ctx, w, c, $"proflevel:{w.Address:X}", levelTitle ?? ctx.Msg(c.Title), Comma(row, state) ?? row,
            null, (at, levels.Count), at);
    }

    // Rungs at or below the current level are acquired, those above the cap
    // are locked, and the rest carry their price.
    private static string? LevelState(MenuContext ctx, WidgetClass c, int row, int current, int cap)
    {
        if (row <= current)
        {
            return ctx.Msg(c.Texts["acquired"]);
        }
        if (row > cap)
        {
            return ctx.Msg(c.Texts["locked"]);
        }
        // With current 2, cap 5 and step 100: row 2 is acquired, row 6 is locked, and row 4 costs
        // (4 - 2) * 100 = 200. The long cast keeps the product from overflowing int.
        return Cost(ctx, c.Fields) is { } step ? Points(ctx, c, (long)(row - current) * step, Renown(ctx, c.Fields)) : null;
    }

    // The skills screen: each row is one skill, with the rank read out of the
    // focused person's record.
    internal static MenuView? Skills(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // Person ids outside 0 to 1200 are rejected before the roster lookup.
        if (ctx.ListState(w.Address) is not (var at, var skills) || at < 0 || at >= skills.Count ||
            ctx.I32(w.Address + c.Fields["personAt"]) is not { } person || person < 0 || person > 1200 ||
            ctx.BattleCtx() is not { } b || Roster.Record(b, person) is not { } rec ||
            ctx.Layout.Prep is not { } prep)
        {
            return null;
        }
        var s = skills[at];
        // The skill name is the skillNames word advanced by the skill id.
        if (ctx.Msg(prep.Word("skillNames").Plus(s)) is not { } name)
        {
            return null;
        }
        // When GoalsView gives no rank words, the item is the bare skill name.
        var rank = GoalsView.RankWords(ctx, b, c, rec, person, s);
        var item = rank is not null ? $"{name} {rank}" : name;
        // The person id in the key makes the key change when the focused person changes.
        return Row(ctx, w, c, $"jskills:{w.Address:X}:{person}",
            MenuView.Join(ctx.Msg(c.Title), ctx.PersonName(person)), item, null, (at, skills.Count), at);
    }

    // On the child screen the rows are the ranks of one skill, read against
    // the person's record and the skill's cap.
    internal static MenuView? SkillRanks(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // The skill index must lie in 0 up to the "skills" count, because it indexes the record's
        // rank bytes and the cap table.
        if (ctx.ListState(w.Address) is not (var at, var ranks) ||
            at < 0 || at >= ranks.Count ||
            ctx.I32(w.Address + f["personAt"]) is not { } person ||
            ctx.I32(w.Address + f["skillAt"]) is not { } skill || skill < 0 || skill >= f.Int("skills") ||
            ctx.BattleCtx() is not { } b || Roster.Record(b, person) is not { } rec ||
            ctx.Layout.Prep is not { } prep)
        {
            return null;
        }
        // Offsets into the unit record come from the battle layout's "units" table, not from this
        // widget class.
        var units = b.Layout.Tables["units"].Fields;
        var level = ranks[at];
        // The person's current rank in this skill is one byte at skillRanks plus the skill index.
        if (UnitRecord.RankName(level) is not { } row ||
            ctx.U8(rec + units["skillRanks"].Offset + (ulong)skill) is not { } r)
        {
            return null;
        }
        // Each list entry is judged by LevelState against the current rank r and the skill's cap.
        // An unknown cap leaves the state out.
        var state = SkillCap(ctx, c, person, skill) is { } cap ? LevelState(ctx, c, level, r, cap) : null;
        // This text goes into the row's title slot, not its detail. When all three parts are
        // missing it becomes an empty string.
        var detail = MenuView.Join(ctx.Msg(c.Title), ctx.PersonName(person), ctx.Msg(prep.Word("skillNames").Plus(skill))) ?? "";
        // Position here is the list index, as in the other rows.
        return Row(ctx, w, c, $"skillranks:{w.Address:X}:{person}:{skill}", detail,
            Comma(row, state) ?? row, null, (at, ranks.Count), at);
    }

    // DLC characters are first mapped through the character table's dlc index
    // onto their row of the skill-cap table.
    private static int? SkillCap(MenuContext ctx, WidgetClass c, int person, int skill)
    {
        // Persons outside the inclusive dlcFrom to dlcTo range index the cap table directly.
        var f = c.Fields;
        var p = person;
        if (person >= f.Int("dlcFrom") && person <= f.Int("dlcTo"))
        {
            if (c.Table is not { } t || !t.TryResolve(ctx.Mem, ctx.MainBase, out var tab) ||
                !ctx.Mem.TryReadPointer(tab + f["tableCount"], out var data) ||
                ctx.I32(data + 4) is not { } n)
            {
                return null;
            }
            // Entries are 24 bytes after an 8-byte header, so person 3 is at tab + 80. A person at
            // or beyond the count n read at data + 4 falls back to entry 0.
            var entry = tab + 8 + (ulong)(person < n ? person : 0) * 24;
            // When this entry's record pointer is missing, entry 0's record at tab + 16 is tried
            // before giving up.
            if (!ctx.Mem.TryReadPointer(entry + 8, out var rec) || rec == 0)
            {
                if (!ctx.Mem.TryReadPointer(tab + 8 + 8, out rec) || rec == 0)
                {
                    return null;
                }
            }
            // An index of 255 marks no mapping, so no cap is known.
            if (ctx.U8(rec + f["dlcIndex"]) is not { } d || d == 255)
            {
                return null;
            }
            p = d;
        }
        // The cap byte is at capsAt + p * capStride + skill. For example, p 2, stride 11 and skill
        // 4 give capsAt + 26.
        return Game(ctx, f) is { } game && ctx.U8(game + f["capsAt"] + (ulong)(p * f.Int("capStride") + skill)) is { } cap
            ? cap : null;
    }

    // The expanded class screen answers both of its iterators. While the
    // tiers are focused, the row is the tier holding the cursor and names the
    // tier's abilities; otherwise the row is the ability itself and its state,
    // with the tier kept in the title.
    internal static MenuView? ClassAbilities(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (ctx.I32(w.Address + f["personAt"]) is not { } person || person < 0 || person > 1200 ||
            ctx.ListState(w.Address) is not (var at, var classes))
        {
            return null;
        }
        // The tier cursor lives on a separate widget found by class. When it is absent, both kinds
        // of row are null.
        var tw = ctx.Widgets.FirstOrDefault(o => o.Class == f["tiers"]);
        if (tw.Address == 0 || ctx.ListState(tw.Address) is not (var tat, var tiers) ||
            tat < 0 || tat >= tiers.Count || ctx.Msg(c.Items?.For(tiers[tat])) is not { } tier)
        {
            return null;
        }
        var name = MenuView.Join(ctx.Msg(c.Title), ctx.PersonName(person));
        // Every class row is built, even when only one is spoken, because the tier row joins them
        // all as its detail.
        var rows = Enumerable.Range(0, classes.Count).Select(i => ClassRow(ctx, c, classes[i], person)).ToList();
        // While the tier widget holds focus, the row is the tier, positioned by the tier cursor.
        if (Focused(ctx, tw.Address, f))
        {
            return Row(ctx, w, c, $"classab:{w.Address:X}:{person}",
                name, tier, MenuView.Join(rows.ToArray()), (tat, tiers.Count), tat);
        }
        // Ability positions are offset by 100, which keeps them apart from the tier positions used
        // above while there are fewer than 100 tiers. The key gains the tier index for the same
        // reason.
        return at >= 0 && at < classes.Count && rows[at] is { } state
            ? Row(ctx, w, c, $"classab:{w.Address:X}:{person}:{tat}", MenuView.Join(name, tier), state, null, (at, classes.Count), 100 + at)
            : null;
    }

    /// <summary>
    /// Every bit of focusBits must be set; a partial match is not focused.
    /// </summary>
    private static bool Focused(MenuContext ctx, ulong at, Fields f) =>
        ctx.U8(at + f["focusAt"]) is { } b && (b & f.Int("focusBits")) == f.Int("focusBits");

    private static string? ClassRow(MenuContext ctx, WidgetClass c, int cls, int person)
    {
        var f = c.Fields;
        // A class with no name or no positive pending cost gives no row at all.
        if (ctx.Msg(c.Texts["classes"].Plus(cls)) is not { } name ||
            Cost(ctx, f) is not { } cost)
        {
            return null;
        }
        var renown = Renown(ctx, f);
        var b = ctx.BattleCtx();
        var record = b is not null ? Roster.Record(b, person) : null;
        // Certificates are a bitfield. Class 11 is byte 1, bit 3. Without a record, mastered stays
        // null, meaning unknown.
        bool? mastered = record is { } r
            ? cls >= 0 && ctx.U8(r + f["certified"] + (ulong)(cls / 8)) is { } m && (m >> cls % 8 & 1) != 0
            : null;
        bool? passed = b is not null && record is { } rr ? ClassTiers.Mastered(b, rr, cls) : null;
        // Classes needCertA and needCertB lacking their certificate are greyed whatever the
        // renown. Other classes read as acquired when ClassTiers reports them passed, and are
        // priced otherwise.
        var state = (cls == f.Int("needCertA") || cls == f.Int("needCertB")) && mastered != true
            ? Greyed(ctx, c, cost)
            : passed is true ? ctx.Msg(c.Texts["acquired"]) : Points(ctx, c, cost, renown);
        // A certified, passed class reads as "<name>, <passed>, <acquired>".
        return Comma(name, mastered is true ? ctx.Msg(c.Texts["passed"]) : null, state);
    }

    // A tier whose prerequisite lacks its certificate: out of reach, named
    // with the cost.
    private static string? Greyed(MenuContext ctx, WidgetClass c, long cost)
    {
        // Unlike Points, the unavailable text is always appended, and both texts must exist.
        return ctx.Msg(c.Texts["pts"]) is { } pts && ctx.Msg(c.Texts["unavailable"]) is { } un
            ? string.Create(C, $"{cost} {pts}, {un}") : null;
    }

    // The appearance screen: the items are spoken as names rather than the
    // ids the list carries, and the worn entry is marked.
    internal static MenuView? Appearance(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (ctx.ListState(w.Address) is not (var at, var ids) || at < 0 || at >= ids.Count ||
            ctx.I32(w.Address + f["personAt"]) is not { } person ||
            ctx.I32(w.Address + f["optionAt"]) is not { } option ||
            ChoiceName(ctx, c, person, option, ids[at]) is not { } id || ctx.Msg(id) is not { } name)
        {
            return null;
        }
        // The title adds the option's own label after the person's name.
        var title = MenuView.Join(ctx.Msg(c.Title), ctx.PersonName(person), ctx.Msg(c.Items?.For(option)));
        // The entry is marked when WornRow's index equals the cursor index.
        var worn = WornRow(ctx, w, c, person, option, ids);
        return Row(ctx, w, c, $"appearance:{w.Address:X}:{person}:{option}", title,
            worn is { } k && k == at ? $"{name}, equipped" : name, null, (at, ids.Count), at);
    }

    // Which entry the focused character's record currently carries.
    private static int? WornRow(MenuContext ctx, UiWidget w, WidgetClass c, int person, int option, IReadOnlyList<int> ids)
    {
        var f = c.Fields;
        if (ctx.BattleCtx() is not { } b || Roster.Record(b, person) is not { } rec)
        {
            return null;
        }
        // Options 1 and 2 return the stored byte directly as the row index. Option 3 reduces a
        // flag bit to row 1 or 0. Option 0 searches the list for the stored value.
        switch (option)
        {
            case 1:
                return ctx.U8(rec + f["wornHair"]) is { } hair ? hair : null;
            case 2:
                return ctx.U8(rec + f["wornAccessory"]) is { } a ? a : null;
            case 3:
                return ctx.U8(rec + f["wornInBattle"]) is { } b2
                    ? (b2 & f.Int("wornInBattleBit")) != 0 ? 1 : 0 : null;
            case 0:
                if (ctx.U8(rec + f["wornAttire"]) is not { } a1 ||
                    ctx.U8(w.Address + f["wornFlagAt"]) is not { } flag)
                {
                    return null;
                }
                // Attires 10 and 9 are matched as 8 and 7.
                var a2 = a1 is 10 ? 8 : a1 is 9 ? 7 : a1;
                // For persons 0 and 1, values 3 and 4 always map to row 1 without a search.
                if (person <= 1 && a2 is 3 or 4)
                {
                    return 1;
                }
                var i = -1;
                // The loop keeps the last matching index, not the first.
                for (var k = 0; k < ids.Count; k++)
                {
                    if (ids[k] == a2)
                    {
                        i = k;
                    }
                }
                // When the value is absent from the list, row 0 is assumed only if the widget's
                // flag byte is zero.
                if (i < 0)
                {
                    return flag == 0 ? 0 : null;
                }
                return i;
            default:
                return null;
        }
    }

    // The text reference naming an appearance choice.
    private static MsgRef? ChoiceName(MenuContext ctx, WidgetClass c, int person, int option, int id)
    {
        var f = c.Fields;
        // Option 1 offsets from hairBase. Options 2 and 3 accept only ids 0 and 1. Every other
        // option depends on the person: persons up to 1 use a short map that gives null for
        // unknown ids, while the listed persons and all others map unknown ids to 61 instead.
        return option switch
        {
            1 => new MsgRef(1, f.Int("hairBase") + id),
            2 => id is 0 or 1 ? new(3, id == 0 ? 14 : 15) : null,
            3 => id is 0 or 1 ? new(3, id == 0 ? 34 : 33) : null,
            _ when person <= 1 => id switch
            {
                5 or 6 => new MsgRef(3, 12),
                2 => new MsgRef(3, 54),
                0 => new MsgRef(1, 1207),
                1 => new MsgRef(1, 1206),
                _ => (MsgRef?)null,
            },
            _ when person is (>= 26 and <= 33) or 1045 or 1046 => new MsgRef(3, id switch
            {
                7 or 9 => 21, 8 or 10 => 22, 5 or 6 => 12, 11 or 12 => 44, 13 or 14 => 47, 15 => 53, _ => 61,
            }),
            _ => new MsgRef(3, id switch
            {
                5 or 6 => 12,
                7 => 18,
                11 or 12 => 45,
                13 or 14 => 48,
                15 => 53,
                16 => 55,
                _ => 61,
            }),
        };
    }

    // The roster: each row is the unit at the focused index, with its level
    // and class as detail.
    internal static MenuView? Units(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // A person without a name gives no row, even when the record could be read.
        if (ctx.ListState(w.Address) is not (var at, var ids) || at < 0 || at >= ids.Count ||
            ctx.PersonName(ids[at]) is not { } name)
        {
            return null;
        }
        var person = ids[at];
        string? detail = null;
        // The detail is left out when there is no battle context or record.
        if (ctx.BattleCtx() is { } b && Roster.Record(b, person) is { } rec)
        {
            var t = b.Layout.Tables["units"].Fields;
            var lv = ctx.U8(rec + t["level"].Offset) is { } l ? (int?)l : null;
            var cls = ctx.U8(rec + t["class"].Offset) is { } k ? (int?)k : null;
            // For example, a level 12 unit reads as "level 12, <class name>". Either part is
            // dropped when unreadable.
            detail = Comma(lv is { } n ? string.Create(C, $"level {n}") : null,
                cls is { } jb ? b.Msg(b.Layout.Texts["class"].Plus(jb)) : null);
        }
        // Banner picks the heading from the roster's mode.
        return Row(ctx, w, c, $"junits:{w.Address:X}", Banner(ctx, c), name, detail, (at, ids.Count), at);
    }

    /// <summary>
    /// The person is bounded to 0 to 1200, as in the row handlers, before the panel buffers are
    /// built.
    /// </summary>
    internal static Panel? PersonPanel(MenuContext ctx, UiWidget w, WidgetClass c) =>
        ctx.I32(w.Address + c.Fields["personAt"]) is { } p and >= 0 and <= 1200
            ? PrepGrid.Buffers(ctx, w, p, false) : null;

    /// <summary>
    /// The panel follows the unit under the cursor instead of a stored person field.
    /// </summary>
    internal static Panel? UnitsPanel(MenuContext ctx, UiWidget w, WidgetClass c) =>
        ctx.ListState(w.Address) is (var at, var ids) && at >= 0 && at < ids.Count
            ? PrepGrid.Buffers(ctx, w, ids[at], false) : null;

    // The heading word follows the roster's mode.
    private static string? Banner(MenuContext ctx, WidgetClass c)
    {
        var f = c.Fields;
        var tw = ctx.Widgets.FirstOrDefault(o => o.Class == f["titleWidget"]);
        int? mode;
        // Only the three configured mode values are accepted. Any other value, or a missing title
        // widget, falls back to the widget title.
        if (tw.Address != 0 && ctx.I32(tw.Address + f["titleAt"]) is { } m &&
            (m == f.Int("titleA") || m == f.Int("titleB") || m == f.Int("titleC")))
        {
            mode = m;
        }
        else
        {
            mode = null;
        }
        // An accepted mode value is used directly as the index of a group 1 message.
        return mode is { } i ? ctx.Msg(new MsgRef(1, i)) : ctx.Msg(c.Title);
    }
}
