using System.Globalization;
using FE3HAccess.Memory;
namespace FE3HAccess.Game;
// A unit's battalion: read from the unit's record on the battalion screens, or from the box's
// record on the barracks side. It reports the battalion, its type, endurance, level and experience,
// the authority it demands and who it is assigned to, its stat bonuses and its gambit.
// The level is the experience over the per-level amount plus one, capped at the maximum level.
// Nothing here writes to the game.
internal static class BattalionsView
{
    private const string Empty = "Empty";
    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // The unit pointer must be at least the unitAt offset, so the subtraction below cannot
        // wrap the unsigned address. Only sides 0 and 1 are handled.
        if (ctx.Layout.Battalions is not { } r
            || !ctx.Mem.TryReadPointer(w.Address + c.Fields["unit"], out var unit) || unit < c.Fields["unitAt"]
            || ctx.I32(w.Address + c.Fields["side"]) is not { } side
            || side is not (0 or 1))
            return null;
        var unitAt = unit - c.Fields["unitAt"];
        // Exactly one list box for the side must be showing. With none or several, the cursor is
        // ambiguous and nothing is reported.
        var boxes = ctx.Widgets.Where(o => o.Class == c.Fields[side == 0 ? "left" : "right"]).ToList();
        // The cursor must fall inside the list, because it becomes the reported position.
        if (boxes.Count != 1 || ctx.I32(boxes[0].Address + ctx.Layout.List["cursor"]) is not { } cursor
            || ctx.I32(boxes[0].Address + ctx.Layout.List["count"]) is not { } count
            || cursor < 0 || cursor >= count)
            return null;
        var entry = r.Entry;
        var rec = unitAt + entry["atRecord"];
        // On the barracks side the record is the one the box points to.
        if (side == 1)
        {
            var boxWidgets = ctx.Widgets.Where(o => o.Class == c.Fields["box"]).ToList();
            // A failed pointer read returns before the overwritten record address is used.
            if (boxWidgets.Count != 1 || !ctx.Mem.TryReadPointer(boxWidgets[0].Address + c.Fields["boxStruct"], out rec))
                return null;
        }
        if (ctx.U16(rec + entry["owner"]) is not { } owner || ctx.U16(rec + entry["exp"]) is not { } exp
            || ctx.U16(rec + entry["endurance"]) is not { } wear || ctx.U8(rec + entry["battalion"]) is not { } b
            || ctx.U8(rec + entry["gambit"]) is not { } gambit)
            return null;
        // The key holds the widget, the unit and the side, so a change of any of them is a new
        // view.
        var key = $"battalions:{w.Address:X}:{unitAt:X}:{side}";
        // The line is about the unit, whose battalion it is, and either list is about that same battalion.
        var line = side != 0 ? ctx.Msg(r.Text("barracks"))
            : ctx.Layout.Abilities is { } abilities ? AbilitiesView.UnitLine(ctx, abilities, unitAt) : null;
        // With no battalion, the unit's side still names the empty slot. The barracks side has
        // nothing to describe.
        if (b == entry.Int("none"))
            return side != 0 ? null : new MenuView(key, line,
                ctx.Msg(r.Text("names").Plus(b)) ?? Empty, null) { Position = cursor, Place = (cursor, count) };
        var fields = r.Battalion;
        var stride = fields.Int("stride");
        // The index is checked against the table's count before its stride-sized entry is read.
        if (b >= fields.Int("count") || !r.Data.TryResolve(ctx.Mem, ctx.MainBase, out var list)
            || ctx.Bytes(list + (ulong)(b * stride), stride) is not { } data
            || ctx.Msg(r.Text("names").Plus(b)) is not { } name)
            return null;
        var ic = CultureInfo.InvariantCulture;
        var perLevel = entry.Int("expPerLevel");
        var cap = entry.Int("maxLevel");
        // The level is the experience over the per-level amount plus one, capped at the maximum.
        // With 100 per level, 250 experience gives level 3, or the cap if that is lower. The
        // per-level amount must not be zero, or the division throws.
        var level = Math.Min(cap, exp / perLevel + 1);
        // This is the experience gathered within the current level, not what is still needed. With
        // 100 per level, 250 reads as 50. At the cap it becomes the "max" text, and if that text
        // is null the label drops out.
        var tnl = level != cap ? (exp % perLevel).ToString(ic) : ctx.Msg(r.Text("max"));
        // Full endurance is two little-endian bytes in the battalion's data. Bytes 0x2C then 0x01
        // give 300.
        var full = data[fields.Int("endurance")] | data[fields.Int("endurance") + 1] << 8;
        var parts = new List<string?> { name, TypeWord(ctx, r, data) };
        // A battalion whose authority the unit lacks is marked; a unit whose ranks cannot be read says nothing.
        if (side == 1 && TooLow(ctx, r, data, unitAt) is true && r.Texts.TryGetValue("unavailable", out var barred))
            parts.Add(ctx.Msg(barred));
        parts.Add(Labeled(ctx, r, "endurance", string.Create(ic, $"{wear} of {full}")));
        parts.Add(Labeled(ctx, r, side == 0 ? "battalionLevel" : "lv", level.ToString(ic)));
        parts.Add(Labeled(ctx, r, "exp", tnl));
        if (side == 1)
        {
            parts.Add(Labeled(ctx, r, "authority", ctx.Msg(r.Text("ranks").Plus(data[fields.Int("rank")]))));
            if (owner != entry.Int("noOwner") && ctx.PersonName(owner) is { } ownerName
                && ctx.Msg(r.Text("assigned")) is { } noun)
                parts.Add(noun + ": " + ownerName);
        }
        var head = string.Join(", ", parts.Where(x => x != null));
        // On the barracks side the bonuses are compared with the battalion the unit already has.
        var own = side == 1 && ReadOwned(ctx, r, unitAt + entry["atRecord"]) is { } owned
            ? Values(r, owned.Data, owned.Level) : null;
        var box = MenuView.Join([ctx.Msg(r.Text("descriptions").Plus(b)),
            Bonuses(ctx, r, data, level, own), GambitBox(ctx, r, gambit)]);
        return new MenuView(key, line, head, box) { Position = cursor, Place = (cursor, count) };
    }
    // The battalion's type words, one per set bit of its type byte; none set says nothing.
    internal static string? TypeWord(MenuContext ctx, BattalionRule r, byte[] rec)
    {
        var f = r.Battalion;
        if (!f.Has("type") || !r.Texts.TryGetValue("types", out var table)) return null;
        var v = rec[f.Int("type")]; var list = new List<string>();
        // Bit n names types entry n. A type byte of 0b101 reads as entries 0 and 2, joined with
        // "and".
        for (var b = 0; b < f.Int("typeBits"); b++)
            if ((v & 1 << b) != 0 && ctx.Msg(table.Plus(b)) is { } w) list.Add(w);
        return list.Count == 0 ? null : string.Join(" and ", list);
    }
    // Whether the unit's authority rank is below what the battalion demands; null when the ranks cannot be read.
    private static bool? TooLow(MenuContext ctx, BattalionRule r, byte[] rec, ulong record)
    {
        var f = r.Battalion;
        if (!f.Has("authoritySkill") || ctx.BattleCtx() is not { } battle
            || UnitRecord.SkillRanksAt(battle, record, f.Int("authoritySkill") + 1) is not { } ranks) return null;
        // The battalion's rank byte is scaled by rankStep to match the unit's rank values.
        return ranks[f.Int("authoritySkill")] < rec[f.Int("rank")] * f.Int("rankStep");
    }
    // The battalion line of a unit's record and its gambit line.
    internal static (string Line, string Gambit)? Own(MenuContext ctx, BattalionRule r, ulong entry, bool attached, bool withExp = true)
    {
        var f = r.Entry;
        if (ctx.U16(entry + f["exp"]) is not { } exp || ctx.U16(entry + f["endurance"]) is not { } wear
            || ctx.U8(entry + f["battalion"]) is not { } battalion || ctx.U8(entry + f["gambit"]) is not { } gambit)
            return null;
        // A battalion that is not attached reads the same as having none.
        if (battalion == f.Int("none") || !attached)
            return (ctx.Msg(r.Text("names").Plus(f.Int("none"))) ?? Empty, null);
        var b = r.Battalion;
        var stride = b.Int("stride");
        if (battalion >= b.Int("count") || !r.Data.TryResolve(ctx.Mem, ctx.MainBase, out var list)
            || ctx.Bytes(list + (ulong)(battalion * stride), stride) is not { } data
            || ctx.Msg(r.Text("names").Plus(battalion)) is not { } name)
            return null;
        var ic = CultureInfo.InvariantCulture;
        var perLevel = f.Int("expPerLevel");
        var cap = f.Int("maxLevel");
        var level = Math.Min(cap, exp / perLevel + 1);
        var tnl = level != cap ? (exp % perLevel).ToString(ic) : ctx.Msg(r.Text("max"));
        var full = data[b.Int("endurance")] | data[b.Int("endurance") + 1] << 8;
        string?[] parts = [name, Labeled(ctx, r, "endurance", string.Create(ic, $"{wear} of {full}")),
            Labeled(ctx, r, "battalionLevel", level.ToString(ic)),
            withExp ? Labeled(ctx, r, "exp", tnl) : null];
        return (string.Join(", ", parts.Where(x => x != null)), Gambit(ctx, r, gambit));
    }
    // A short battalion line: the name, the gambit (with its uses when asked) and the endurance.
    internal static string? Short(MenuContext ctx, BattalionRule r, ulong entry, bool attached, bool uses = false)
    {
        var f = r.Entry;
        if (ctx.U16(entry + f["endurance"]) is not { } wear || ctx.U8(entry + f["battalion"]) is not { } battalion
            || ctx.U8(entry + f["gambit"]) is not { } gambit)
            return null;
        if (battalion == f.Int("none") || !attached)
            return ctx.Msg(r.Text("names").Plus(f.Int("none"))) ?? Empty;
        var b = r.Battalion;
        var stride = b.Int("stride");
        if (battalion >= b.Int("count") || !r.Data.TryResolve(ctx.Mem, ctx.MainBase, out var list)
            || ctx.Bytes(list + (ulong)(battalion * stride), stride) is not { } data
            || ctx.Msg(r.Text("names").Plus(battalion)) is not { } name)
            return null;
        var full = data[b.Int("endurance")] | data[b.Int("endurance") + 1] << 8;
        var gambitName = gambit >= r.Gambit.Int("count") ? null : ctx.Msg(r.Text("gambitNames").Plus(gambit));
        if (uses && gambitName != null && r.Uses.TryResolve(ctx.Mem, ctx.MainBase, out var useList)
            && ctx.U8(useList + gambit * r.Use["stride"] + r.Use["uses"]) is { } n)
            gambitName = string.Create(CultureInfo.InvariantCulture, $"{gambitName} {n} of {n} uses");
        string?[] parts = [name, gambitName,
            Labeled(ctx, r, "endurance", string.Create(CultureInfo.InvariantCulture, $"{wear} of {full}"))];
        return string.Join(", ", parts.Where(x => x != null));
    }
    // The level and experience of a record's battalion, for the level-up reports.
    internal static string? Level(MenuContext ctx, BattalionRule r, ulong entry)
    {
        var f = r.Entry;
        if (ctx.U16(entry + f["exp"]) is not { } exp || ctx.U8(entry + f["battalion"]) is not { } b
            || b == f.Int("none")) return null;
        var ic = CultureInfo.InvariantCulture;
        var perLevel = f.Int("expPerLevel");
        var cap = f.Int("maxLevel");
        var level = Math.Min(cap, exp / perLevel + 1);
        var tnl = level != cap ? (exp % perLevel).ToString(ic) : ctx.Msg(r.Text("max"));
        string?[] list = [Labeled(ctx, r, "battalionLevel", level.ToString(ic)),
            Labeled(ctx, r, "exp", tnl)];
        // The result is null only when neither label resolves.
        return list.Any(x => x != null) ? string.Join(", ", list.Where(x => x != null)) : null;
    }
    // The eight-byte record at an address.
    internal static Owned? ReadOwned(MenuContext ctx, BattalionRule r, ulong entry) =>
        ctx.Bytes(entry, 8) is { } e ? FromEntry(ctx, r, e) : null;
    // The battalion off one record's bytes; null if it has none or its data cannot be read.
    internal static Owned? FromEntry(MenuContext ctx, BattalionRule r, byte[] e)
    {
        var f = r.Entry;
        // Two-byte fields are little-endian.
        int U16(string t) => e[f.Int(t)] | e[f.Int(t) + 1] << 8;
        var owner = U16("owner");
        var exp = U16("exp");
        var wear = U16("endurance");
        var battalion = e[f.Int("battalion")];
        var gambit = e[f.Int("gambit")];
        if (battalion == f.Int("none"))
            return null;
        var b = r.Battalion;
        var stride = b.Int("stride");
        if (battalion >= b.Int("count") || !r.Data.TryResolve(ctx.Mem, ctx.MainBase, out var list)
            || ctx.Bytes(list + (ulong)(battalion * stride), stride) is not { } data
            || ctx.Msg(r.Text("names").Plus(battalion)) is not { } name)
            return null;
        var ic = CultureInfo.InvariantCulture;
        var perLevel = f.Int("expPerLevel");
        var cap = f.Int("maxLevel");
        var level = Math.Min(cap, exp / perLevel + 1);
        var tnl = level != cap ? (exp % perLevel).ToString(ic) : ctx.Msg(r.Text("max"));
        return new Owned(name, battalion, level, tnl, wear,
            data[b.Int("endurance")] | data[b.Int("endurance") + 1] << 8, data, gambit, owner);
    }
    internal static string Labeled(MenuContext ctx, BattalionRule r, string label, string? value)
        => value is not null && ctx.Msg(r.Text(label)) is { } noun ? noun + " " + value : null!;
    private static readonly string[] BoxStats = ["physAtk", "magAtk", "hit", "crit", "avo", "prt", "rsl", "cha"];
    // The stat bonuses in BoxStats' order at a level; charm does not grow.
    internal static int[] Values(BattalionRule r, byte[] rec, int level) => [.. BoxStats.Select(s =>
        s == "cha" ? rec[r.Battalion.Int(s)] : (sbyte)rec[r.Battalion.Int(s)] + rec[r.Battalion.Int(s + "Growth")] * (level - 1) / 10)];
    // The bonus line; with the unit's own values, each differing stat reads as a change. Null when no label resolves.
    internal static string Bonuses(MenuContext ctx, BattalionRule r, byte[] rec, int level, int[]? own = null)
    {
        var values = Values(r, rec, level);
        var list = new List<string>();
        for (var i = 0; i < BoxStats.Length; i++)
            if (ctx.Msg(r.Text(BoxStats[i])) is { } label)
                list.Add(own != null && own[i] != values[i]
                    ? $"{label} {Signed(own[i])} to {Signed(values[i])}" : label + " " + Signed(values[i]));
        return list.Count == 0 ? null! : string.Join(", ", list);
    }
    /// <summary>
    /// Zero reads as "+0".
    /// </summary>
    private static string Signed(int v) => string.Create(CultureInfo.InvariantCulture, $"{(v < 0 ? "-" : "+")}{Math.Abs(v)}");
    // The words for a gambit's area type; an unknown type says nothing.
    internal static string? AreaWords(int type)
        => Areas.TryGetValue(type, out var words) ? words : null;
    // The level-up dialog: the battalion's name, its new level and the stats that changed from the level before.
    internal static MenuView? LevelUp(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // The battle's own experience screens take precedence.
        if (ctx.Battle is { } bl && ctx.Widgets.Any(o => bl.ExpClasses.Contains(o.Class))) return null;
        if (ctx.Layout.Battalions is not { } r) return null;
        var ownerWidget = ctx.Widgets.FirstOrDefault(o => o.Class == f["owner"]);
        // An address of 0 is taken to mean no owner widget was found.
        if (ownerWidget.Address == 0
            || !ctx.Mem.TryReadPointer(ownerWidget.Address + f["unit"], out var unit) || unit < f["unitAt"])
            return null;
        var before = unit - f["unitAt"] + r.Entry["atRecord"];
        // Below level 2 there is no earlier level to compare with.
        if (ReadOwned(ctx, r, before) is not { } owned || owned.Level < 2) return null;
        // The record already holds the new level, so the previous bonuses are recomputed from the
        // same data one level lower.
        var prev = Values(r, owned.Data, owned.Level - 1);
        var cur = Values(r, owned.Data, owned.Level);
        var changes = new List<string>();
        for (var i = 0; i < BoxStats.Length; i++)
            if (cur[i] != prev[i] && ctx.Msg(r.Text(BoxStats[i])) is { } label)
                changes.Add($"{label} {Signed(prev[i])} to {Signed(cur[i])}");
        // The level is part of the key, so each new level is announced as a new view.
        var key = string.Create(CultureInfo.InvariantCulture, $"battalionUp:{before:X}:{owned.Level}");
        var levelLine = ctx.Msg(c.Texts["level"]) is { } word ? string.Create(CultureInfo.InvariantCulture, $"{word} {owned.Level}") : null;
        var body = MenuView.Join([owned.Name, levelLine, changes.Count > 0 ? string.Join(", ", changes) : null]);
        return new MenuView(key, ctx.Msg(c.Title), body, null);
    }
    // The gambit's page: its line, its description and its area.
    internal static string GambitBox(MenuContext ctx, BattalionRule r, int gambit)
    {
        // A gambit outside the table has no page.
        if (gambit < 0 || gambit >= r.Gambit.Int("count")) return null;
        var area = r.Uses.TryResolve(ctx.Mem, ctx.MainBase, out var uses)
            && ctx.U8(uses + (ulong)gambit * r.Use["stride"] + r.Use["area"]) is { } t
            && AreaWords(t) is { } area2 ? "Area: " + area2 + "." : null;
        return MenuView.Join([Gambit(ctx, r, gambit), ctx.Msg(r.Text("gambitDescriptions").Plus(gambit)), area]);
    }
    // The gambit's line: its name, its uses, its might (or healing for white magic) and its hit.
    internal static string Gambit(MenuContext ctx, BattalionRule r, int gambit)
    {
        if (gambit >= r.Gambit.Int("count") || ctx.Msg(r.Text("gambitNames").Plus(gambit)) is not { } name
            || ctx.Msg(r.Text("gambit")) is not { } noun) return null!;
        var ic = CultureInfo.InvariantCulture;
        var list = new List<string> { name };
        if (r.Uses.TryResolve(ctx.Mem, ctx.MainBase, out var uses) && ctx.U8(uses + (ulong)gambit * r.Use["stride"] + r.Use["uses"]) is { } n)
            list.Add(n == 1 ? "1 use" : string.Create(ic, $"{n} uses"));
        if (r.Gambits.TryResolve(ctx.Mem, ctx.MainBase, out var gambits))
        {
            var at = gambits + (ulong)gambit * r.Gambit["stride"];
            // White magic gambits label their might as healing.
            var wm = ctx.U8(at + r.Gambit["weaponType"]) is { } wt && wt == r.Gambit.Int("whiteMagic");
            // A might of zero is left out. Might and hit are read as signed bytes.
            if (ctx.U8(at + r.Gambit["mt"]) is { } mt && mt != 0 && ctx.Msg(r.Text(wm ? "heal" : "mt")) is { } w1)
                list.Add(string.Create(ic, $"{w1} {(sbyte)mt}"));
            if (ctx.U8(at + r.Gambit["hit"]) is { } hit && ctx.Msg(r.Text("hit")) is { } w2)
                list.Add(string.Create(ic, $"{w2} {(sbyte)hit}"));
        }
        return noun + ": " + string.Join(", ", list);
    }
    // The gambit area types the table describes; any other type says nothing.
    private static readonly IReadOnlyDictionary<int, string> Areas = new Dictionary<int, string>
    {
        [1] = "the target and the 4 squares next to it",
        [2] = "a triangle: 5 squares across through the target, 3 behind them, then 1",
        [3] = "the target and the square behind it",
        [5] = "every square within 2 of the target",
        [6] = "the target and the 3 squares behind it",
        [7] = "the target and the square on each side of it",
        [8] = "5 squares across through the target, 2 rows deep",
        [12] = "3 squares across through the target, 2 rows deep",
        [13] = "the target and the 2 squares behind it",
    };
    /// <summary>
    /// Exp is the experience within the level, or the max text. Max is full endurance.
    /// </summary>
    internal sealed record Owned(string Name, int Battalion, int Level, string? Exp, int Endurance, int Max, byte[] Data, int Gambit, int Owner);
}
