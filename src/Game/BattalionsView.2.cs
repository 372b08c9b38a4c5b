using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FE3HAccess.Game;

internal static class BattalionsView
{
    private const string Empty = "Empty";

    // A row of either battalion list, read from the unit the widget points at and the side the
    // widget records. null where the widget is not one of them or a field cannot be read.
    internal static MenuView View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        var rule = ctx.Layout.Battalions;
        ulong unit;
        int? side;
        // The unit pointer must lie at or above unitAt, because the record is found by stepping
        // back that far; a smaller value would wrap the unsigned subtraction.
        if (rule is null || !ctx.Mem.TryReadPointer(w.Address + f["unit"], out unit)
            || unit < f["unitAt"] || (side = ctx.I32(w.Address + f["side"])) is not (0 or 1))
        {
            return null;
        }
        // The widget points unitAt bytes into the unit's record, so this recovers the record's
        // start.
        var record = unit - f["unitAt"];

        // The list on the widget's side holds the cursor and the count, which place the row.
        var here = ctx.Widgets.Where(o => o.Class == (side == 0 ? f["left"] : f["right"])).ToList();
        var list = ctx.Layout.List;
        // Exactly one list widget of that side's class must exist; with none or several the row
        // cannot be placed, and a cursor outside 0 to count-1 is treated the same way.
        if (here.Count != 1 || ctx.I32(here[0].Address + list["cursor"]) is not { } at
            || ctx.I32(here[0].Address + list["count"]) is not { } count || at < 0 || at >= count)
        {
            return null;
        }
        var entry = rule.Entry;
        // On the unit's side this slot is replaced by the box's structure, so the values read
        // below come from what the box shows rather than from the unit's own entry.
        var slot = record + entry["atRecord"];
        if (side == 1)
        {
            var boxes = ctx.Widgets.Where(o => o.Class == f["box"]).ToList();
            if (boxes.Count != 1 || !ctx.Mem.TryReadPointer(boxes[0].Address + f["boxStruct"], out slot))
            {
                return null;
            }
        }
        if (ctx.U16(slot + entry["owner"]) is not { } owner
            || ctx.U16(slot + entry["exp"]) is not { } exp
            || ctx.U16(slot + entry["endurance"]) is not { } endurance
            || ctx.U8(slot + entry["battalion"]) is not { } wears
            || ctx.U8(slot + entry["gambit"]) is not { } holds)
        {
            return null;
        }
        // The key holds widget, record and side, so a different unit or side in the same widget
        // counts as a new row.
        var roster = $"battalions:{w.Address:X}:{record:X}:{side}";
        var abilities = ctx.Layout.Abilities;
        var context = side == 0
            ? (abilities is null ? null : AbilitiesView.UnitLine(ctx, abilities, record))
            : ctx.Msg(rule.Text("barracks"));
        // With no battalion the unit's side still reads its row as the none name or "Empty"; the
        // other side gives null.
        if (wears == entry.Int("none"))
        {
            return side == 0
                ? new MenuView(roster, context, ctx.Msg(rule.Text("names").Plus(wears)) ?? Empty) { Position = at, Place = (at, count) }
                : null;
        }

        var battalion = rule.Battalion;
        var stride = battalion.Int("stride");
        byte[] data;
        // The index is checked against the roster count before it is multiplied by the stride, so
        // no read falls past the fixed roster.
        if (wears >= battalion.Int("count") || !rule.Data.TryResolve(ctx.Mem, ctx.MainBase, out var address)
            || (data = ctx.Bytes(address + (ulong)(wears * stride), stride)) is null
            || ctx.Msg(rule.Text("names").Plus(wears)) is not { } name)
        {
            return null;
        }
        var culture = CultureInfo.InvariantCulture;
        var perLevel = entry.Int("expPerLevel");
        var ceiling = entry.Int("maxLevel");
        // Levels start at 1 and rise by one every perLevel points, capped at the ceiling; with
        // perLevel 100 and ceiling 5, exp 250 gives level 3 and exp 900 gives 5.
        var level = System.Math.Min(ceiling, exp / perLevel + 1);
        // At the ceiling the remainder means nothing, so the max word stands in for it; below it
        // the remainder is the experience gained inside the current level.
        var toNext = level == ceiling ? ctx.Msg(rule.Text("max")) : (exp % perLevel).ToString(culture);
        // The roster's full endurance is two bytes, low byte first; bytes 0x2C, 0x01 give 300.
        var endurances = data[battalion.Int("endurance")] | (data[battalion.Int("endurance") + 1] << 8);
        var facts = new List<string> { name, TypeWord(ctx, rule, data) };
        // TooLow gives null when no battle context is open, and then no unavailable word is added.
        if (side == 1 && TooLow(ctx, rule, data, record) is true
            && rule.Texts.TryGetValue("unavailable", out var blocked))
        {
            facts.Add(ctx.Msg(blocked));
        }
        facts.Add(Labeled(ctx, rule, "endurance", FormattableString.Invariant($"{endurance} of {endurances}")));
        facts.Add(Labeled(ctx, rule, side == 0 ? "battalionLevel" : "lv", level.ToString(culture)));
        facts.Add(Labeled(ctx, rule, "exp", toNext));
        if (side == 1)
        {
            facts.Add(Labeled(ctx, rule, "authority", ctx.Msg(rule.Text("ranks").Plus(data[battalion.Int("rank")]))));
            if (owner != entry.Int("noOwner") && ctx.PersonName(owner) is { } inMemory && ctx.Msg(rule.Text("assigned")) is { } assigned)
            {
                facts.Add(assigned + ": " + inMemory);
            }
        }
        var parts = string.Join(", ", facts.Where(x => x is not null));
        // On the unit's side the owned battalion's own values are named beside the box's where they differ.
        var own = side == 1 ? ReadOwned(ctx, rule, record + entry["atRecord"]) : null;
        var description = MenuView.Join(
            ctx.Msg(rule.Text("descriptions").Plus(wears)),
            Bonuses(ctx, rule, data, level, own is null ? null : Values(rule, own.Data, own.Level)),
            GambitBox(ctx, rule, holds));
        return new MenuView(roster, context, parts, description) { Position = at, Place = (at, count) };
    }

    // An owned battalion entry with its name, level and roster data resolved.
    internal sealed record Owned(string Name, int Battalion, int Level, string Exp, int Endurance, int Max, byte[] Data, int Gambit, int Owner);

    internal static string TypeWord(MenuContext ctx, BattalionRule r, byte[] rec)
    {
        var b = r.Battalion;
        if (!b.Has("type") || !r.Texts.TryGetValue("types", out var words))
        {
            return null;
        }
        // The type byte is a bit mask; each set bit below typeBits adds its word, so bits 0 and 2
        // set give two words joined by "and".
        var mask = rec[b.Int("type")];
        var kinds = new List<string>();
        for (var i = 0; i < b.Int("typeBits"); i++)
        {
            if ((mask & (1 << i)) != 0 && ctx.Msg(words.Plus(i)) is { } word)
            {
                kinds.Add(word);
            }
        }
        return kinds.Count == 0 ? null : string.Join(" and ", kinds);
    }

    // Whether the unit's authority rank is below what the battalion needs, read from the
    // battle context. null when there is none.
    private static bool? TooLow(MenuContext ctx, BattalionRule r, byte[] rec, ulong @record)
    {
        var b = r.Battalion;
        if (!b.Has("authoritySkill") || ctx.BattleCtx() is not { } battle
            || UnitRecord.SkillRanksAt(battle, @record, b.Int("authoritySkill") + 1) is not { } skills)
        {
            return null;
        }
        // Each rank step of the battalion needs rankStep skill points; rank 3 with step 10 needs
        // at least 30.
        return skills[b.Int("authoritySkill")] < rec[b.Int("rank")] * b.Int("rankStep");
    }

    // The attached battalion's line (name, endurance, level and, when asked, experience) and its
    // gambit. A freed or detached entry is the bare "Empty" name. null when the entry, the data,
    // or the name cannot be resolved.
    internal static (string, string)? Own(MenuContext ctx, BattalionRule r, ulong entry, bool attached, bool withExp = true)
    {
        var e = r.Entry;
        if (ctx.U16(entry + e["exp"]) is not { } exp || ctx.U16(entry + e["endurance"]) is not { } endurance
            || ctx.U8(entry + e["battalion"]) is not { } wears || ctx.U8(entry + e["gambit"]) is not { } holds)
        {
            return null;
        }
        // A detached entry reads as empty even when a battalion index is still stored in it.
        if (wears == e.Int("none") || !attached)
        {
            return (ctx.Msg(r.Text("names").Plus(e.Int("none"))) ?? Empty, null);
        }
        var battalion = r.Battalion;
        var stride = battalion.Int("stride");
        byte[] data;
        string name;
        if (wears >= battalion.Int("count") || !r.Data.TryResolve(ctx.Mem, ctx.MainBase, out var address)
            || (data = ctx.Bytes(address + (ulong)(wears * stride), stride)) is null
            || (name = ctx.Msg(r.Text("names").Plus(wears))) is null)
        {
            return null;
        }
        var culture = CultureInfo.InvariantCulture;
        var perLevel = e.Int("expPerLevel");
        var ceiling = e.Int("maxLevel");
        var level = System.Math.Min(ceiling, exp / perLevel + 1);
        var toNext = level == ceiling ? ctx.Msg(r.Text("max")) : (exp % perLevel).ToString(culture);
        var endurances = data[battalion.Int("endurance")] | (data[battalion.Int("endurance") + 1] << 8);
        var facts = new[]
        {
            name,
            Labeled(ctx, r, "endurance", FormattableString.Invariant($"{endurance} of {endurances}")),
            Labeled(ctx, r, "battalionLevel", level.ToString(culture)),
            withExp ? Labeled(ctx, r, "exp", toNext) : null,
        };
        return (string.Join(", ", facts.Where(x => x is not null)), Gambit(ctx, r, holds));
    }

    // The attached battalion's identity alone: its name, gambit and endurance, or the freed
    // "Empty". null when the entry, the data, or the name cannot be resolved.
    internal static string Short(MenuContext ctx, BattalionRule r, ulong entry, bool attached, bool uses = false)
    {
        var e = r.Entry;
        if (ctx.U16(entry + e["endurance"]) is not { } endurance || ctx.U8(entry + e["battalion"]) is not { } wears || ctx.U8(entry + e["gambit"]) is not { } holds)
        {
            return null;
        }
        if (wears == e.Int("none") || !attached)
        {
            return ctx.Msg(r.Text("names").Plus(e.Int("none"))) ?? Empty;
        }
        var battalion = r.Battalion;
        var stride = battalion.Int("stride");
        byte[] data;
        string name;
        if (wears >= battalion.Int("count") || !r.Data.TryResolve(ctx.Mem, ctx.MainBase, out var address)
            || (data = ctx.Bytes(address + (ulong)(wears * stride), stride)) is null
            || (name = ctx.Msg(r.Text("names").Plus(wears))) is null)
        {
            return null;
        }
        var endurances = data[battalion.Int("endurance")] | (data[battalion.Int("endurance") + 1] << 8);
        var gambitName = holds < r.Gambit.Int("count") ? ctx.Msg(r.Text("gambitNames").Plus(holds)) : null;
        if (uses && gambitName is not null && r.Uses.TryResolve(ctx.Mem, ctx.MainBase, out var usesBase)
            && ctx.U8(usesBase + (ulong)holds * r.Use["stride"] + r.Use["uses"]) is { } count)
        {
            // The same count fills both sides of "of", so this speaks the full number of uses, not
            // the uses left.
            gambitName = FormattableString.Invariant($"{gambitName} {count} of {count} uses");
        }
        return string.Join(", ", new[] { name, gambitName, Labeled(ctx, r, "endurance", FormattableString.Invariant($"{endurance} of {endurances}")) }.Where(x => x is not null));
    }

    // The battalion's level and the experience toward the next one; the ceiling word at the
    // top level. null when no battalion is attached or nothing can be named.
    internal static string Level(MenuContext ctx, BattalionRule r, ulong entry)
    {
        var e = r.Entry;
        if (ctx.U16(entry + e["exp"]) is not { } exp || ctx.U8(entry + e["battalion"]) is not { } wears || wears == e.Int("none"))
        {
            return null;
        }
        var culture = CultureInfo.InvariantCulture;
        var perLevel = e.Int("expPerLevel");
        var ceiling = e.Int("maxLevel");
        var level = System.Math.Min(ceiling, exp / perLevel + 1);
        var toNext = level == ceiling ? ctx.Msg(r.Text("max")) : (exp % perLevel).ToString(culture);
        var found = new[] { Labeled(ctx, r, "battalionLevel", level.ToString(culture)), Labeled(ctx, r, "exp", toNext) };
        // null only when neither label can be named, so one missing text does not silence the
        // other.
        return found.Any(x => x is not null) ? string.Join(", ", found.Where(x => x is not null)) : null;
    }

    // An owned battalion with its levels, from the entry's eight bytes.
    internal static Owned ReadOwned(MenuContext ctx, BattalionRule r, ulong entry)
    {
        // Eight bytes cover every entry field that FromEntry reads by offset.
        var record = ctx.Bytes(entry, 8);
        return record is null ? null : FromEntry(ctx, r, record);
    }

    // The entry's fields, resolved at one site so the offsets are written in one place. Null
    // where no battalion is attached or the fixed roster does not name it.
    internal static Owned FromEntry(MenuContext ctx, BattalionRule r, byte[] e)
    {
        var entry = r.Entry;
        // Fields are little-endian within the copied bytes, matching how ctx reads them from
        // memory.
        int U16(string t) => e[entry.Int(t)] | (e[entry.Int(t) + 1] << 8);
        var owner = U16("owner");
        var exp = U16("exp");
        var endurance = U16("endurance");
        var wears = e[entry.Int("battalion")];
        var holds = e[entry.Int("gambit")];
        if (wears == entry.Int("none"))
        {
            return null;
        }
        var battalion = r.Battalion;
        var stride = battalion.Int("stride");
        byte[] data;
        string name;
        if (wears >= battalion.Int("count") || !r.Data.TryResolve(ctx.Mem, ctx.MainBase, out var address)
            || (data = ctx.Bytes(address + (ulong)(wears * stride), stride)) is null
            || (name = ctx.Msg(r.Text("names").Plus(wears))) is null)
        {
            return null;
        }
        var perLevel = entry.Int("expPerLevel");
        var ceiling = entry.Int("maxLevel");
        var level = System.Math.Min(ceiling, exp / perLevel + 1);
        var toNext = level == ceiling ? ctx.Msg(r.Text("max")) : (exp % perLevel).ToString(CultureInfo.InvariantCulture);
        return new Owned(name, wears, level, toNext, endurance, data[battalion.Int("endurance")] | (data[battalion.Int("endurance") + 1] << 8), data, holds, owner);
    }

    // A label and its value, or null where either is missing.
    internal static string Labeled(MenuContext ctx, BattalionRule r, string label, string value)
        => value is not null && ctx.Msg(r.Text(label)) is { } name ? name + " " + value : null;

    // The stats the game prints in its box, in reading order. Charm is read as a plain byte
    // without growth.
    private static readonly string[] BoxStats = { "physAtk", "magAtk", "hit", "crit", "avo", "prt", "rsl", "cha" };

    // The values are worked out from the base and growth bytes at the given level.
    // own, when given, is a second reading, named beside the other where they differ.
    internal static string Bonuses(MenuContext ctx, BattalionRule r, byte[] rec, int level, int[] own = null)
    {
        var values = Values(r, rec, level);
        var parts = new List<string>();
        for (var i = 0; i < BoxStats.Length; i++)
        {
            if (ctx.Msg(r.Text(BoxStats[i])) is { } name)
            {
                // Where the owned reading differs the stat is spoken as owned value "to" box
                // value, such as "+2 to +5"; otherwise only the box value is spoken.
                parts.Add(own is not null && own[i] != values[i] ? FormattableString.Invariant($"{name} {Signed(own[i])} to {Signed(values[i])}") : name + " " + Signed(values[i]));
            }
        }
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    internal static int[] Values(BattalionRule r, byte[] rec, int level)
        => BoxStats.Select(s => s == "cha" ? rec[r.Battalion.Int(s)] : (sbyte)rec[r.Battalion.Int(s)] + (rec[r.Battalion.Int(s + "Growth")] * (level - 1) / 10)).ToArray();

    // A value with its sign always written.
    private static string Signed(int v) => FormattableString.Invariant($"{(v < 0 ? "-" : "+")}{System.Math.Abs(v)}");

    // The words for a gambit's area type. null where the type is not known.
    internal static string AreaWords(int type)
        => Areas.TryGetValue(type, out var words) ? words : null;

    // The gambit area types and the words for them.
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

    // The gambit's detail: its line, its description and the area it covers.
    internal static string GambitBox(MenuContext ctx, BattalionRule r, int gambit)
    {
        // A negative or out-of-range gambit gives nothing; Gambit checks only the upper bound,
        // since a negative index is ruled out here.
        if (gambit < 0 || gambit >= r.Gambit.Int("count"))
        {
            return null;
        }
        string area = null;
        if (r.Uses.TryResolve(ctx.Mem, ctx.MainBase, out var uses) && ctx.U8(uses + (ulong)gambit * r.Use["stride"] + r.Use["area"]) is { } type
            && AreaWords(type) is { } words)
        {
            area = "Area: " + words + ".";
        }
        return MenuView.Join(Gambit(ctx, r, gambit), ctx.Msg(r.Text("gambitDescriptions").Plus(gambit)), area);
    }

    // The gambit's name, its uses, and its might and hit. null where it cannot be named.
    internal static string Gambit(MenuContext ctx, BattalionRule r, int gambit)
    {
        string word, heading;
        if (gambit >= r.Gambit.Int("count") || (word = ctx.Msg(r.Text("gambitNames").Plus(gambit))) is null || (heading = ctx.Msg(r.Text("gambit"))) is null)
        {
            return null;
        }
        var facts = new List<string> { word };
        if (r.Uses.TryResolve(ctx.Mem, ctx.MainBase, out var uses) && ctx.U8(uses + (ulong)gambit * r.Use["stride"] + r.Use["uses"]) is { } allowed)
        {
            // The singular is kept for exactly one use.
            facts.Add(allowed == 1 ? "1 use" : FormattableString.Invariant($"{allowed} uses"));
        }
        if (r.Gambits.TryResolve(ctx.Mem, ctx.MainBase, out var gambits))
        {
            var row = gambits + (ulong)gambit * r.Gambit["stride"];
            var type = ctx.U8(row + r.Gambit["weaponType"]) is { } weaponType ? (int?)weaponType : null;
            // When the weapon type cannot be read, type is null and never equals the white magic
            // value, so power is read as might.
            var healing = type == r.Gambit.Int("whiteMagic");
            // Zero might is left out; might and hit are signed bytes, so 0xFE reads as -2.
            if (ctx.U8(row + r.Gambit["mt"]) is { } mt && mt != 0 && ctx.Msg(r.Text(healing ? "heal" : "mt")) is { } power)
            {
                facts.Add(FormattableString.Invariant($"{power} {(sbyte)mt}"));
            }
            if (ctx.U8(row + r.Gambit["hit"]) is { } hit && ctx.Msg(r.Text("hit")) is { } accuracy)
            {
                facts.Add(FormattableString.Invariant($"{accuracy} {(sbyte)hit}"));
            }
        }
        return FormattableString.Invariant($"{heading}: {string.Join(", ", facts)}");
    }
}
