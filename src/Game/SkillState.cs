using System;
using System.Collections.Generic;
using System.Linq;

namespace FE3HAccess.Game;

/// A unit's skill ranks plus its learned arts, abilities and spells.
internal sealed record SkillState(byte[] Ranks, byte[] Arts, byte[] Abilities,
    byte[] AbilitiesHigh, IReadOnlyList<int> Spells)
{
    internal static SkillState Of(BattleContext ctx, int slot)
    {
        if (BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, slot)
            is not { } rec)
            return null;
        return OfRecord(ctx, rec);
    }

    /// The same read for a unit record at a known address.
    internal static SkillState OfRecord(BattleContext ctx, ulong rec)
    {
        var f = ctx.Layout.Tables["units"].Fields;
        var num = ctx.Layout.Numbers;
        // Without the number table or any of the four fields nothing can be sized or placed, so no
        // state is built.
        if (num == null || !new[] {
                "skillRanks", "artsLearned",
                "abilitiesLearned", "abilitiesLearnedHigh",
            }.All(f.ContainsKey))
            return null;
        // The high ability bitset covers only the ids from abilityHighFrom up to abilityCount;
        // e.g. a count of 100 from 80 gives 20 bits in 3 bytes.
        int highCount = num.Int("abilityCount") - num.Int("abilityHighFrom");
        byte[] Bits(string field, int count)
        {
            var b = new byte[count];
            return ctx.Mem.TryRead(rec + f[field].Offset, b) ? b : null;
        }
        var ranks = Bits("skillRanks", num.Int("skillCount"));
        // Any failed read yields null rather than a partial state, so Gains never compares a
        // half-read unit.
        if (ranks == null) return null;
        // Bit counts round up to whole bytes: 10 arts need (10 + 7) / 8 = 2 bytes.
        var arts = Bits("artsLearned", (num.Int("artCount") + 7) / 8);
        if (arts == null) return null;
        var abilities = Bits("abilitiesLearned", (num.Int("abilityHighFrom") + 7) / 8);
        if (abilities == null) return null;
        var high = Bits("abilitiesLearnedHigh", (highCount + 7) / 8);
        if (high == null) return null;
        var spells = UnitRecord.SpellsAt(ctx, rec);
        if (spells == null)
            return null;
        return new SkillState(ranks, arts, abilities, high,
            spells.Select(s => s.Id).ToArray());
    }

    /// After-minus-before, as spoken lines: each rank that rose, then the
    /// learnings. When a class is given and its mastery ability is newly
    /// learned together with its mastery art (or the class has no art), the
    /// two are told as one mastered line; Paired reports that case.
    internal static (List<string> Lines, List<string> Learned, bool Paired) Gains(
        BattleContext ctx, SkillState before, SkillState now, int? cls = null)
    {
        var say = new List<string>();
        var learned = new List<string>();
        if (ctx.Layout.Numbers is not { } num)
            return (say, learned, false);
        var t = ctx.Layout.Texts;
        // Only ranks present in both states are compared; a rank that fell or stayed is not
        // spoken.
        for (int r = 0; r < now.Ranks.Length && r < before.Ranks.Length; r++)
            if (now.Ranks[r] > before.Ranks[r]
                && t.TryGetValue("skillNames", out var sk)
                && ctx.Msg(sk.Plus(r)) is { } skill
                && UnitRecord.RankName(now.Ranks[r]) is { } rank)
                say.Add($"{skill} {rank}");
        var artsNew = NewBits(before.Arts, now.Arts,
            num.Int("artCount")).ToList();
        var abilitiesNew = NewBits(before.Abilities, now.Abilities,
                num.Int("abilityHighFrom"))
            .Concat(NewBits(before.AbilitiesHigh, now.AbilitiesHigh,
                    num.Int("abilityCount") - num.Int("abilityHighFrom"))
                .Select(a => num.Int("abilityHighFrom") + a))
            .ToList();
        var (slot, artSlot) = cls is { } c ? Mastery(ctx, c) : (null, null);
        bool paired = slot is { } ab
            && abilitiesNew.Contains(ab)
            && (artSlot is not { } am || artsNew.Contains(am));
        // The mastery ability was newly learned but its art is not yet held, so the ability line
        // is held back.
        bool artPending = !paired && slot is { } ability
            && abilitiesNew.Contains(ability)
            && artSlot is { } art && !Has(now.Arts, art);
        string pair = paired && artSlot is { } pairedArt
            && Name(ctx, "abilityNames", slot.Value) is { } pairedAbility
            && Name(ctx, "artNames", pairedArt) is { } pairedArtName
            ? Rule(ctx, "masteredPair", pairedAbility, pairedArtName) : null;
        foreach (int a in artsNew)
        {
            // The art already spoken inside the mastered pair line is not told again.
            if (pair != null && a == artSlot)
                continue;
            AddLearning(ctx, learned, "learnedArt", "artNames", a);
        }
        // Spells are compared as id sets, so one that was present before is never reported even if
        // its order changed.
        foreach (int i in now.Spells.Except(before.Spells))
            AddLearning(ctx, learned, "learnedMagic", "spellNames",
                num.Int("spellFrom") + i);
        // The pair line goes after arts and spells and before the remaining abilities.
        if (pair != null) learned.Add(pair);
        foreach (int a in abilitiesNew)
        {
            if (pair != null && a == slot) continue;
            // the mastery ability is not told while its art is still unlearned
            if (artPending && a == slot) continue;
            AddLearning(ctx, learned, "learnedAbility", "abilityNames", a);
        }
        return (say, learned, paired);
    }

    /// The class's mastery ability and art, read from classAbilities at the
    /// class's record; a value of 0xFF means none.
    private static (int? Ability, int? Art) Mastery(BattleContext ctx, int cls)
    {
        if (!ctx.Layout.Tables.TryGetValue("classAbilities", out var ca)
            || cls < 0 || cls >= ca.Count
            || !ca.Fields.TryGetValue("mastery", out var f)
            || !ca.Fields.TryGetValue("masteryArt", out var a)
            || !ca.Chain.TryResolve(ctx.Mem, ctx.Main, out var root))
            return (null, null);
        // Each class has one fixed-stride record from the resolved root.
        ulong r = root + (ulong)cls * ca.Stride;
        int? Field(BattleField q)
            => BattleReader.Read(ctx.Mem, r + q.Offset, q.Type) is { } v and not 255
                ? (int)v : null;
        return (Field(f), Field(a));
    }

    /// <summary>
    /// Out-of-range or negative bit numbers read as unlearned instead of throwing.
    /// </summary>
    private static bool Has(byte[] bits, int n) =>
        n >= 0 && n / 8 < bits.Length && (bits[n / 8] >> (n % 8) & 1) != 0;

    /// Adds one learning line, its name looked up in the given name table.
    private static void AddLearning(BattleContext ctx, List<string> learned,
        string line, string names, int n)
    {
        if (Name(ctx, names, n) is not { } name)
            return;
        if (Rule(ctx, line, name) is { } text)
            learned.Add(text);
    }

    /// The rule's text with its markers cut and the names filled in order;
    /// null when the table lacks the rule.
    private static string Rule(BattleContext ctx, string key, params string[] subs)
    {
        if (!ctx.Layout.Texts.TryGetValue(key, out var at)
            || ctx.Raw(at) is not { } raw)
            return null;
        // Markers are cut before substitution so only the numbered placeholders remain; the first
        // name fills placeholder 1.
        raw = raw.Replace("\x1bQ", "");
        for (int i = 0; i < subs.Length; i++)
            raw = raw.Replace($"\x1b%s{i + 1}", subs[i]);
        return GameText.Clean(raw);
    }

    private static string Name(BattleContext ctx, string names, int n)
        => ctx.Layout.Texts.TryGetValue(names, out var t)
            ? ctx.Msg(t.Plus(n)) : null;

    private static IEnumerable<int> NewBits(byte[] before, byte[] now, int count)
    {
        // Stops at the shorter byte array, so a truncated read loses bits rather than indexing
        // past the end.
        for (int i = 0; i < count && i / 8 < now.Length && i / 8 < before.Length; i++)
            if ((now[i / 8] >> (i % 8) & 1) != 0
                && (before[i / 8] >> (i % 8) & 1) == 0)
                yield return i;
    }
}
