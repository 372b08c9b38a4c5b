using System.Globalization;
using System.Text.Json;

namespace FE3HAccess.Game;

/// <summary>
/// The unit record's rules, from the layout's "battle.unitRecord" node:
/// how many spell slots each half holds, the marker bytes for empty spell and
/// item slots, how many skill ranks are shown, the army and battalion bits,
/// and the abilities that multiply spell uses (by spell type or by spell).
/// </summary>
internal sealed record UnitRecordRule(
    int SpellSlots, int NoSpell, int SpellFrom, int NoItem,
    int SkillsShown, int ExpBit, int BattalionBit,
    IReadOnlyDictionary<int, (int Class, int Times)> UsesTimes,
    IReadOnlyDictionary<int, (int Spell, int Times)> SpellTimes)
{
    internal int JoinedBit { get; init; }
    internal IReadOnlyList<int> HalfUsesClasses { get; init; } = [];
    internal int UsesMax { get; init; } = int.MaxValue;

    internal static UnitRecordRule Parse(JsonElement u)
    {
        const string Place = "battle.unitRecord";
        int Int(string name)
        {
            // Every number must be a non-negative int32. A missing, fractional or negative value
            // stops the layout from loading.
            if (!u.TryGetProperty(name, out var e) || !e.TryGetInt32(out var v) || v < 0)
                throw new FormatException($"layout: {Place} needs '{name}' as a whole number");
            return v;
        }
        Dictionary<int, (int, int)> Map(string name)
        {
            var d = new Dictionary<int, (int, int)>();
            if (!u.TryGetProperty(name, out var o) || o.ValueKind != JsonValueKind.Object)
                throw new FormatException($"layout: {Place} needs '{name}'");
            foreach (var p in o.EnumerateObject())
            {
                // Map keys must be plain unsigned decimal ability numbers, each mapping to exactly
                // [number, factor].
                if (!int.TryParse(p.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var key) ||
                    p.Value is not { ValueKind: JsonValueKind.Array } pair ||
                    pair.GetArrayLength() != 2 || !pair[0].TryGetInt32(out var a) || !pair[1].TryGetInt32(out var b))
                    throw new FormatException($"layout: {Place}.{name}.{p.Name} must be [number, factor]");
                // A repeated key keeps its last value rather than failing.
                d[key] = (a, b);
            }
            return d;
        }
        return new UnitRecordRule(
            Int("spellSlots"), Int("noSpell"), Int("spellFrom"), Int("noItem"),
            Int("skillsShown"), Int("expBit"), Int("battalionBit"),
            Map("usesTimes"), Map("spellTimes"))
        {
            JoinedBit = u.TryGetProperty("joinedBit", out _) ? Int("joinedBit") : 0,
            HalfUsesClasses = !u.TryGetProperty("halfUsesClasses", out var h) ? []
                : h.ValueKind == JsonValueKind.Array && h.EnumerateArray().All(x => x.TryGetInt32(out _))
                    ? h.EnumerateArray().Select(x => x.GetInt32()).ToArray()
                    : throw new FormatException("layout: battle.unitRecord.halfUsesClasses must be a list of class numbers"),
            UsesMax = u.TryGetProperty("usesMax", out _) ? Int("usesMax") : int.MaxValue,
        };
    }
}

/// <summary>
/// One built spell: the magic table's id and the unit's use count.
/// </summary>
internal readonly record struct Spell(int Id, int Uses);

/// <summary>
/// The unit record's reader-side meanings: the rank ladder, the level→exp
/// table, exp and joined state, the equipped weapon and item, built spells,
/// and skill ranks. Everything lays out from the layout's "battle" node.
/// </summary>
internal static class UnitRecord
{
    static readonly string[] Ranks =
        ["E", "E+", "D", "D+", "C", "C+", "B", "B+", "A", "A+", "S", "S+"];

    /// <summary>One skill-rank byte's meaning; null past the ladder.</summary>
    internal static string? RankName(int rank) =>
        rank >= 0 && rank < Ranks.Length ? Ranks[rank] : null;

    /// <summary>The exp a unit needs at a level; null when unreadable.</summary>
    internal static int? Need(BattleContext ctx, int level)
    {
        if (!ctx.Layout.Tables.TryGetValue("levelExp", out var t)
            || level < 0 || level >= t.Count
            || !t.Chain.TryResolve(ctx.Mem, ctx.Main, out var tb))
            return null;
        var f = t.Fields["need"];
        // A need of zero or less counts as unreadable, so ExpToNext and Gained report unknown
        // instead of using it.
        return BattleReader.Read(ctx.Mem, tb + (ulong)level * t.Stride + f.Offset, f.Type) is > 0 and var v
            ? (int)v : null;
    }

    /// <summary>
    /// The playable unit's exp; null on enemies, units without the exp bit
    /// in their army byte, and unreadable.
    /// </summary>
    internal static int? Exp(BattleContext ctx, BattleUnit u)
    {
        // Only team 0 whose army byte has the rule's exp bit set carries exp. Everything else
        // returns null, even if an exp byte exists.
        if (u.Team != BattleReader.TeamPlayer || ctx.Layout.UnitRecord is not { ExpBit: var m }
            || BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "army") is not { } army
            || (army & m) == 0
            || BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "exp") is not { } e)
            return null;
        return (int)e;
    }

    /// <summary>
    /// Whether a unit has its battalion attached, per the rule's bit.
    /// Null when there's no rule or the bytes don't read.
    /// </summary>
    internal static bool? BattalionAttached(BattleContext ctx, int slot) =>
        ctx.Layout.UnitRecord is { BattalionBit: var m }
            && BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, slot, "battalionFlags") is { } f
            ? (f & m) != 0 : null;

    /// <summary>
    /// Whether this record has joined, per the units table's "joined" byte.
    /// Null when the rule has no bit or the byte doesn't read.
    /// </summary>
    internal static bool? Joined(BattleContext ctx, ulong record) =>
        ctx.Layout.UnitRecord is { JoinedBit: > 0 } r
        && ctx.Layout.Tables["units"].Fields.TryGetValue("joined", out var f)
        && BattleReader.Read(ctx.Mem, record + f.Offset, f.Type) is { } v
            ? (v & r.JoinedBit) != 0 : null;

    /// <summary>Exp left to the next level; null when unknown.</summary>
    internal static int? ExpToNext(BattleContext ctx, int level, int exp) =>
        Need(ctx, level) is { } n && n >= exp ? n - exp : null;

    /// <summary>
    /// Exp gained between two readings of a level and its exp: the same
    /// level subtracts, gained levels add the need of each level crossed,
    /// and a lower level or an unreadable need is unknown.
    /// </summary>
    internal static int? Gained(BattleContext ctx, int level0, int exp0, int level1, int exp1)
    {
        // Same level: the plain difference, which can be negative if exp was read lower the second
        // time.
        if (level1 == level0) return exp1 - exp0;
        if (level1 < level0) return null;
        // Start from the exp difference and add each crossed level's need. With needs 100 at level
        // 3 and 120 at level 4, going from (3, 80) to (5, 10) gives 10 - 80 + 100 + 120 = 150.
        var gained = exp1 - exp0;
        for (var l = level0; l < level1; l++)
        {
            // One unreadable need makes the whole gain unknown rather than an undercount.
            if (Need(ctx, l) is not { } n) return null;
            gained += n;
        }
        return gained;
    }

    /// <summary>The equipped weapon and item ids; null when the record won't read.</summary>
    internal static (int Weapon, int Item)? Equipped(BattleContext ctx, int slot) =>
        BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, slot, "equippedWeapon") is { } w
        && BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, slot, "equippedItem") is { } it
            ? ((int)w, (int)it) : null;

    /// <summary>The unit's built spells, black and white halves in order; null when unreadable.</summary>
    internal static IReadOnlyList<Spell>? Spells(BattleContext ctx, int slot)
    {
        var t = ctx.Layout.Tables["units"];
        return t.Chain.TryResolve(ctx.Mem, ctx.Main, out var tb)
            ? SpellsAt(ctx, tb + (ulong)slot * t.Stride) : null;
    }

    /// <summary>
    /// Spells from a record's bytes; null when the rule or bytes aren't readable.
    /// </summary>
    internal static IReadOnlyList<Spell>? SpellsAt(BattleContext ctx, ulong rec)
    {
        if (ctx.Layout.UnitRecord is not { } rule) return null;
        var t = ctx.Layout.Tables["units"];
        var spells = new List<Spell>();
        foreach (var (sp, us) in new[] { ("blackSpells", "blackUses"), ("whiteSpells", "whiteUses") })
        {
            var ids = new byte[rule.SpellSlots];
            var uses = new byte[rule.SpellSlots];
            // Both halves are read as SpellSlots bytes each. A failed read in either half drops
            // the whole list, not just that half.
            if (!ctx.Mem.TryRead(rec + t.Fields[sp].Offset, ids)
                || !ctx.Mem.TryRead(rec + t.Fields[us].Offset, uses))
                return null;
            for (var i = 0; i < rule.SpellSlots; i++)
                if (ids[i] != rule.NoSpell) spells.Add(new Spell(ids[i], uses[i]));
        }
        return spells;
    }

    /// <summary>
    /// Full in-battle uses of a built spell: the magic table's count,
    /// multiplied by the unit's use-amplifying abilities, then halved for
    /// the listed classes, capped by the rule's cap.
    /// </summary>
    internal static int? FullUses(BattleContext ctx, int spell, IEnumerable<int> abilities, int cls)
    {
        if (!ctx.Layout.Tables.TryGetValue("magic", out var t) || spell < 0 || spell >= t.Count
            || !t.Chain.TryResolve(ctx.Mem, ctx.Main, out var tb))
            return null;
        var row = tb + (ulong)spell * t.Stride;
        if (BattleReader.Read(ctx.Mem, row + t.Fields["uses"].Offset, t.Fields["uses"].Type) is not { } raw
            || BattleReader.Read(ctx.Mem, row + t.Fields["type"].Offset, t.Fields["type"].Type) is not { } type)
            return null;
        var times = 1;
        if (ctx.Layout.UnitRecord is { } rule)
        {
            foreach (var ab in abilities)
            {
                // Abilities don't stack: the largest applicable factor wins, whether it matches by
                // spell type or by spell id.
                if (rule.UsesTimes.TryGetValue(ab, out var ut) && ut.Class == type)
                    times = Math.Max(times, ut.Times);
                if (rule.SpellTimes.TryGetValue(ab, out var st) && st.Spell == spell)
                    times = Math.Max(times, st.Times);
            }
            // The factor is applied before halving and the cap, so a cap set below the factored
            // count always wins.
            var effective = (int)raw * times;
            // Halving rounds up, so an odd count like 5 becomes 3 and a single use stays 1.
            if (rule.HalfUsesClasses.Contains(cls)) effective = (effective + 1) / 2;
            return Math.Min(effective, rule.UsesMax);
        }
        // Without a unit-record rule no factor, halving or cap applies, and the table's raw count
        // is returned.
        return (int)raw;
    }

    /// <summary>
    /// The unit's skill ranks, slots in order, from the record; null when
    /// the rule or ranks aren't readable.
    /// </summary>
    internal static IReadOnlyList<int>? SkillRanks(BattleContext ctx, int slot)
    {
        var t = ctx.Layout.Tables["units"];
        return t.Chain.TryResolve(ctx.Mem, ctx.Main, out var tb)
            ? SkillRanksAt(ctx, (ulong)((long)tb + slot * (long)t.Stride)) : null;
    }

    /// <summary>
    /// Skill ranks from a record's bytes, per the build's shown slots; null
    /// when the rule or ranks aren't readable.
    /// </summary>
    internal static IReadOnlyList<int>? SkillRanksAt(BattleContext ctx, ulong record, int? count = null)
    {
        if (ctx.Layout.UnitRecord is not { } rule) return null;
        // Callers can read a different number of ranks than SkillsShown by passing count.
        var ranks = new byte[count ?? rule.SkillsShown];
        return ctx.Mem.TryRead(record + ctx.Layout.Tables["units"].Fields["skillRanks"].Offset, ranks)
            ? ranks.Select(x => (int)x).ToArray() : null;
    }

    /// <summary>"Skill Level: Sword S+, Lance A+, the rest E"; null when unreadable.</summary>
    internal static string? SkillLine(BattleContext ctx, int slot) =>
        SkillList(ctx, slot) is { } list
            ? $"{(ctx.Layout.Texts.TryGetValue("skillLevel", out var m) ? ctx.Msg(m) : null) ?? "Skill Level"}: {list}"
            : null;

    /// <summary>The ranked skill names alone ("Sword S+, Lance A+, the rest E") —
    /// the shape other pages compose their own lines around.</summary>
    internal static string? SkillList(BattleContext ctx, int slot) =>
        SkillRanks(ctx, slot) is { } ranks ? ListOf(ctx, ranks) : null;

    /// <summary>Skill names and ranks from a record's bytes; null when the
    /// text, rules, or ranks aren't readable.</summary>
    internal static string? SkillListAt(BattleContext ctx, ulong record) =>
        SkillRanksAt(ctx, record) is { } ranks ? ListOf(ctx, ranks) : null;

    static string? ListOf(BattleContext ctx, IReadOnlyList<int> ranks)
    {
        if (!ctx.Layout.Texts.TryGetValue("skillNames", out var names)) return null;
        var held = new List<string>();
        var any = false;
        for (var i = 0; i < ranks.Count; i++)
        {
            // Any rank past the ladder fails the whole line rather than leaving a skill out.
            if (RankName(ranks[i]) is not { } r) return null;
            // Rank 0 is the first ladder entry, E. Those skills are folded into "the rest E"
            // instead of being named one by one.
            if (ranks[i] == 0) { any = true; continue; }
            // Skill names are consecutive messages from the "skillNames" base, one per slot index.
            if (ctx.Msg(names.Plus(i)) is not { } n) return null;
            held.Add($"{n} {r}");
        }
        // With no skill above E the line is "all E". When every slot is above E, the "the rest E"
        // tail is left off.
        return held.Count == 0 ? "all E"
            : any ? $"{string.Join(", ", held)}, the rest E"
            : string.Join(", ", held);
    }
}
