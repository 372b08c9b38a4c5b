/*
 * Turns an item or spell code into spoken text: its name, an equipped mark, use counts, numbers
 * read from battle tables in memory, and a description. Record maps a code to a table name and
 * row, and every reader then finds the record at the table's resolved base plus row times stride.
 * Numbers handles weapons and spells, Equipment handles equipment, and Range and Code put reach
 * into words. When a second code is given, the comparison overload passes its row so each number
 * also says how it changed.
 */
using System.Globalization;

namespace FE3HAccess.Game;

internal static class ItemBox
{
    internal static string? Words(MenuContext ctx, BattleContext bc, int id, int uses, bool equipped = false, string? usesWords = null)
    {
        // Codes 0 and 0xFFFF, or a layout without a Fields rule, give null before any memory is
        // read.
        if (id == 0 || id == 0xFFFF || ctx.Layout.Fields is not { } r) return null;
        // Codes at or above SpellFrom are spells, and their names and descriptions come from
        // message tables indexed by the code through Plus.
        bool spell = id >= r.SpellFrom;
        string? name = spell ? ctx.Msg(r.SpellNames.Plus(id)) : Name(ctx, id);
        if (name is null) return null;
        var d = spell ? ctx.Msg(r.SpellDescriptions.Plus(id)) : ctx.Layout.ItemData?.Description(ctx, id);
        var (rt, row) = Record(bc, id, spell);
        var numbers = Stats(ctx, bc, r, rt, row);
        // Words passed in by the caller win. Equipment shows no uses at all. Spells pass no
        // maximum, so they only get the plain "N uses" form.
        var u = usesWords ?? (rt == "equipment" ? null : Uses(spell ? null : ctx.Layout.ItemData?.MaxUses(ctx, id), uses));
        // Null parts are dropped, so a name "Sword" with "20 of 40 uses" and no equipped mark
        // reads "Sword, 20 of 40 uses".
        string head = string.Join(", ", new[] { name, equipped ? "equipped" : null, u }.Where(p => p is not null));
        return MenuView.Join(head, numbers, d);
    }

    internal static string? Stats(MenuContext ctx, BattleContext bc, int id)
    {
        if (id == 0 || id == 0xFFFF || ctx.Layout.Fields is not { } r) return null;
        var (rt, row) = Record(bc, id, id >= r.SpellFrom);
        return Stats(ctx, bc, r, rt, row);
    }

    internal static string? Stats(MenuContext ctx, BattleContext bc, int id, int against)
    {
        if (id == 0 || id == 0xFFFF || ctx.Layout.Fields is not { } r) return null;
        var (rt, row) = Record(bc, id, id >= r.SpellFrom);
        var (rt2, row2) = Record(bc, against, against >= r.SpellFrom);
        // The comparison runs only when both codes land in the same table and that table is
        // weapons or magic. Otherwise the plain numbers of the first code are given.
        if ((rt is "weapons" or "magic") && rt2 == rt)
            return Numbers(ctx, bc, r, rt, row, row2);
        return Stats(ctx, bc, r, rt, row);
    }

    /// <summary>
    /// Only these three table names give text, so a null table from Record gives null.
    /// </summary>
    private static string? Stats(MenuContext ctx, BattleContext bc, FieldsRule r, string? table, int row) =>
        table switch
        {
            "weapons" or "magic" => Numbers(ctx, bc, r, table, row),
            "equipment" => Equipment(ctx, bc, r, row),
            _ => null,
        };

    internal static string? Name(MenuContext ctx, int id)
    {
        if (id == 0 || id == 0xFFFF) return null;
        // Spells are checked first. A layout without a Fields rule sends every code to ItemData.
        if (ctx.Layout.Fields is { } r && id >= r.SpellFrom) return ctx.Msg(r.SpellNames.Plus(id));
        return ctx.Layout.ItemData?.Name(ctx, id);
    }

    internal static bool Shown(MenuContext ctx, UiWidget panel)
    {
        // The panel counts as shown only if its class matches the item box class and its flag byte
        // has the ItemShown bit set. An unreadable byte gives false.
        if (ctx.Layout.Fields is not { } r || panel.Class != r.ItemBox) return false;
        return ctx.U8(panel.Address + r.ItemFlags) is { } f && (f & r.ItemShown) != 0;
    }

    internal static string? Box(MenuContext ctx, UiWidget panel, int item)
    {
        if (!Shown(ctx, panel) || ctx.Layout.Fields is not { } r) return null;
        var bc = ctx.BattleCtx();
        // Without a battle context there are no numbers, but the description is still given.
        string? numbers = bc is not null ? Stats(ctx, bc, item) : null;
        var d = item >= r.SpellFrom ? ctx.Msg(r.SpellDescriptions.Plus(item)) : ctx.Layout.ItemData?.Description(ctx, item);
        return MenuView.Join(numbers, d);
    }

    // "N of M uses" when a maximum between 2 and 99 is known; otherwise "1 use" or "N uses"
    // for a count below 100, and nothing for any other count
    internal static string? Uses(int? max, int uses)
    {
        // For example, a maximum of 40 with 20 uses gives "20 of 40 uses". No maximum with 1 use
        // gives "1 use", and 0 uses gives null.
        if (max is { } m and > 1 and < 100) return string.Create(C, $"{uses} of {m} uses");
        return uses switch { 1 => "1 use", > 1 and < 100 => string.Create(C, $"{uses} uses"), _ => null };
    }

    // The record behind an item code: the table it lives in and its row there
    private static (string? Table, int Row) Record(BattleContext bc, int id, bool spell)
    {
        // The spell row is the code minus spellFrom, using 4000 when the layout has no Numbers.
        if (spell) return ("magic", id - (bc.Layout.Numbers?.Int("spellFrom") ?? 4000));
        if (bc.Layout.Numbers is { } n)
        {
            int eq = n.Int("equipmentFrom");
            // Equipment is tested before weapons, and each span is bounded by its table's count.
            // For example, with equipmentFrom 600 and 200 rows, code 650 gives equipment row 50.
            if (id >= eq && id < eq + bc.Layout.Tables["equipment"].Count) return ("equipment", id - eq);
            int wp = n.Int("weaponFrom");
            if (id >= wp && id < wp + bc.Layout.Tables["weapons"].Count) return ("weapons", id - wp);
            return (null, 0);
        }
        // Without Numbers, fixed spans apply: code 610 gives equipment row 10, and code 25 gives
        // weapons row 15.
        if (id >= 10 && id < 600) return ("weapons", id - 10);
        if (id >= 600 && id < 1000) return ("equipment", id - 600);
        return (null, 0);
    }

    // A weapon's or spell's numbers; against another row of the same table, each number
    // carries how it changed
    private static string? Numbers(MenuContext ctx, BattleContext bc, FieldsRule r, string table, int row, int? against = null)
    {
        // A row outside the table or a base that cannot be resolved gives null.
        if (!bc.Layout.Tables.TryGetValue(table, out var t) || row < 0 || row >= t.Count) return null;
        if (!t.Chain.TryResolve(bc.Mem, bc.Main, out var b)) return null;
        ulong rec = b + (ulong)row * t.Stride;
        // The old record is set only when the compared row is in range. Otherwise Change adds
        // nothing and the range carries no "was" part.
        ulong? old = against is { } ag && ag >= 0 && ag < t.Count ? b + (ulong)ag * t.Stride : null;
        List<string> p = [];
        // A magic row whose effect is listed in HealEffects reads its mt field as "heal" and drops
        // crit and weight.
        bool heal = table == "magic" && Field("effect") is { } e && r.HealEffects.Contains(e);
        foreach ((string label, string field) in heal ? new[] { ("heal", "mt"), ("hit", "hit") } : new[] { ("mt", "mt"), ("hit", "hit"), ("crit", "crit") })
            if (Label(label) is { } w && Field(field) is { } v)
                p.Add(string.Create(C, $"{w} {v}") + Change(field, v));
        if (Label("rng") is { } rg && Range(bc, table, row, Field("minRange"), Field("maxRange")) is { } rgd)
        {
            // The null-forgiving operator holds because old is set only when against has a value.
            string? from = old is { } ob ? Range(bc, table, against!.Value, FieldAt(ob, "minRange"), FieldAt(ob, "maxRange")) : null;
            p.Add(from is not null && from != rgd ? $"{rg} {rgd} (was {from})" : $"{rg} {rgd}");
        }
        if (!heal && Label("wt") is { } wl && Field("wt") is { } wt) p.Add(string.Create(C, $"{wl} {wt}") + Change("wt", wt));
        // The type byte indexes TypeSkills to find a skill whose name is spoken. The rank byte 0
        // to 5 maps to E through S.
        if (Field("type") is { } ty && ty >= 0 && ty < r.TypeSkills.Count && ctx.Msg(r.SkillNames.Plus(r.TypeSkills[ty])) is { } sk
            && Field("rank") is { } rk && rk >= 0 && rk < ItemRanks.Length) p.Add($"{sk} {ItemRanks[rk]}");
        if (Field("effective") is { } eff && EffWords(ctx, eff) is { } ew) p.Add(ew);
        return p.Count > 0 ? string.Join(", ", p) : null;

        // A missing field or a failed read gives null, so that part is skipped and not shown as
        // zero.
        int? FieldAt(ulong at, string f) =>
            t.Fields.TryGetValue(f, out var fl) && BattleReader.Read(bc.Mem, at + fl.Offset, fl.Type) is { } v ? (int)v : null;

        int? Field(string f) => FieldAt(rec, f);

        // Equal values give nothing. A was of 10 and a new value of 7 gives " (down 3)".
        string Change(string f, int v) =>
            old is { } o && FieldAt(o, f) is { } was && was != v
                ? v <= was ? string.Create(C, $" (down {was - v})") : string.Create(C, $" (up {v - was})")
                : "";

        string? Label(string label) => r.Labels.TryGetValue(label, out var m) ? ctx.Msg(m) : null;
    }

    // An effective byte's words: the label, then the name of every set bit
    internal static string? EffWords(MenuContext ctx, int bits, MsgRef? label = default)
    {
        // A given label replaces the "eff" label. Without a names table or label text, nothing is
        // said.
        if (ctx.Layout.Fields is not { } r || r.EffNames is not { } en
            || (label ?? (r.Labels.TryGetValue("eff", out var el) ? (MsgRef?)el : null)) is not { } l
            || ctx.Msg(l) is not { } lw) return null;
        // Only bits 0 to EffBits minus 1 are tested, so bits 5 names bits 0 and 2. A zero byte or
        // any missing name drops the whole text.
        var names = Enumerable.Range(0, r.EffBits).Where(b => (bits >> b & 1) != 0).Select(b => ctx.Msg(en.Plus(b))).ToList();
        return names.Count > 0 && names.All(n => n is not null) ? $"{lw} {string.Join(", ", names)}" : null;
    }

    // A weapon's or spell's effective byte; 0 when there is none to read
    internal static int Effective(BattleContext bc, int id)
    {
        if (id == 0 || id == 0xFFFF) return 0;
        // The spell test here uses Numbers' spellFrom, or 4000, because there is no MenuContext to
        // supply a Fields rule.
        var (rt, row) = Record(bc, id, id >= (bc.Layout.Numbers is { } n ? n.Int("spellFrom") : 4000));
        if (rt is not ("weapons" or "magic") || !bc.Layout.Tables.TryGetValue(rt, out var t)
            || row < 0 || row >= t.Count || !t.Fields.TryGetValue("effective", out var f)
            || !t.Chain.TryResolve(bc.Mem, bc.Main, out var b)) return 0;
        // A failed read also gives 0, the same as having no effective byte.
        return BattleReader.Read(bc.Mem, b + (ulong)row * t.Stride + f.Offset, f.Type) is { } v ? (int)v : 0;
    }

    // A weapon's skill and rank index; nothing when the item is no weapon or a byte reads nothing
    internal static (int Type, int Rank)? WeaponRank(MenuContext ctx, BattleContext bc, int id)
    {
        if (id == 0 || id == 0xFFFF || ctx.Layout.Fields is not { } r) return null;
        // Passing false sends every code through the item spans, and only a weapons row goes on.
        var (rt, row) = Record(bc, id, false);
        if (rt != "weapons" || !bc.Layout.Tables.TryGetValue("weapons", out var t) || row < 0 || row >= t.Count
            || !t.Chain.TryResolve(bc.Mem, bc.Main, out var b)) return null;
        ulong rec = b + (ulong)row * t.Stride;
        int? F(string f) => t.Fields.TryGetValue(f, out var fld) && BattleReader.Read(bc.Mem, rec + fld.Offset, fld.Type) is { } v ? (int)v : null;
        // The result holds the skill id taken from TypeSkills, not the raw type index.
        return F("type") is { } ty and >= 0 && ty < r.TypeSkills.Count && F("rank") is { } rk and >= 0 && rk < ItemRanks.Length ? (r.TypeSkills[ty], rk) : null;
    }

    // An equipment item's protection, weight and bonus property
    private static string? Equipment(MenuContext ctx, BattleContext bc, FieldsRule r, int row)
    {
        if (!bc.Layout.Tables.TryGetValue("equipment", out var t) || row < 0 || row >= t.Count) return null;
        if (!t.Chain.TryResolve(bc.Mem, bc.Main, out var b)) return null;
        ulong rec = b + (ulong)row * t.Stride;
        List<string> p = [];
        if (Label("prt") is { } pr && Field("prt") is { } prv) p.Add($"{pr} {Signed(prv)}");
        if (Label("wt") is { } wt && Field("wt") is { } wt2) p.Add(string.Create(C, $"{wt} {wt2}"));
        // Only the first bonus slot is read, and only a nonzero value with a known label is
        // spoken.
        if (Field("prop1") is { } pid && r.BonusLabels.TryGetValue(pid, out var pl) && Field("value1") is { } pv && pv != 0)
            if (ctx.Msg(pl) is { } pn) p.Add($"{pn} {Signed(pv)}");
        return p.Count > 0 ? string.Join(", ", p) : null;

        int? Field(string f) =>
            t.Fields.TryGetValue(f, out var fl) && BattleReader.Read(bc.Mem, rec + fl.Offset, fl.Type) is { } v ? (int)v : null;

        string? Label(string label) => r.Labels.TryGetValue(label, out var m) ? ctx.Msg(m) : null;
    }

    /// <summary>
    /// Positive values read "+3", negative "-3", and zero "+0".
    /// </summary>
    private static string Signed(int v) => v.ToString("+0;-0;+0", C);

    // A weapon's range from the battle map; a spell's from its record, or a range code's words
    private static string? Range(BattleContext bc, string table, int row, int? min, int? max)
    {
        // The battle map's weapon range, looked up with row plus 10, comes before the record's
        // fields. Equal ends give one number, and 1 and 2 give "1 to 2".
        if (table == "weapons" && BattleMap.WeaponRange(bc, row + 10) is (var a, var b))
            return a == b ? b.ToString(C) : string.Create(C, $"{a} to {b}");
        if (min is not { } lo || max is not { } hi || hi < 1) return null;
        // A maximum at or above rangeCodesFrom (100 by default) is a range code, not a distance.
        if (hi >= (bc.Layout.Numbers?.Int("rangeCodesFrom") ?? 100)) return Code(bc, hi);
        // The minimum is raised to at least 1, so a minimum of 0 and a maximum of 2 read "1 to 2".
        lo = Math.Max(1, lo);
        return lo == hi ? hi.ToString(C) : string.Create(C, $"{lo} to {hi}");
    }

    // A range code's words: a magic-divided reach, a fixed reach, or an endless one
    private static string? Code(BattleContext bc, int code)
    {
        if (bc.Layout.SpellRanges is not { } sr) return null;
        if (sr.MagDivisors.TryGetValue(code, out int d))
            return Text("rangeMag") is { } mag ? string.Create(C, $"1 to {mag}/{d}") : null;
        if (sr.Reach.TryGetValue(code, out int fixedReach)) return fixedReach.ToString(C);
        // A code in none of the three sets gives null.
        return sr.Endless.Contains(code) && Text("rangeEndless") is { } ends ? "1 to " + ends : null;

        string? Text(string name) =>
            bc.Layout.Texts.TryGetValue(name, out var m) ? bc.Msg(m) : null;
    }

    /// <summary>
    /// Invariant culture keeps digits and signs the same whatever the system locale is.
    /// </summary>
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>
    /// Indexed by a weapon's rank byte, so only 0 to 5 have a letter.
    /// </summary>
    private static readonly string[] ItemRanks = ["E", "D", "C", "B", "A", "S"];
}
