using System.Collections.Generic;
using System.Linq;

namespace FE3HAccess.Game;

/// <summary>Spoken names for a battle beat's action (a gambit, a monster art or a siege command),
/// a unit's weapon, a strike's skills and its crest.</summary>
internal static class ActionItem
{
    /// <summary>The action's name, or null when none of the sources defines the beat.</summary>
    internal static string? Name(BattleContext ctx, int? item)
        => ForecastReader.GambitName(ctx, item) ?? MonsterArt(ctx, item) ?? Siege(ctx, item);

    /// <summary>Whether the beat is an art (a gambit or a monster art) rather than a siege
    /// command.</summary>
    internal static bool IsArt(BattleContext ctx, int? item)
        => ForecastReader.GambitName(ctx, item) is not null || MonsterArt(ctx, item) is not null;

    /// <summary>A unit's equipped weapon, spoken by its number. Null when the field cannot be
    /// read.</summary>
    internal static string? Equipped(BattleContext ctx, BattleUnit u)
    {
        // An unreadable equipped field gives null rather than "no weapon".
        if (BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "equippedWeapon") is not {} eq)
            return null;
        return Weapon(ctx, u, eq);
    }

    /// <summary>Spoken name of a weapon number: a spell by its name, else the weapon text of the
    /// inventory slot it names. None (0 or 65535), a slot past the inventory or an empty slot is
    /// null.</summary>
    internal static string? Weapon(BattleContext ctx, BattleUnit u, long w)
    {
        // 0 and 65535 both mean no weapon. Numbers from spellFrom up are spells, tested before the
        // inventory range.
        if (w is 0 or 65535 || ctx.Layout.Numbers is not {} nr)
            return null;
        if (w >= nr.Int("spellFrom"))
            return SpellName(ctx, (int)w);
        var inv = ctx.Layout.Inventory;
        // Weapon numbers below spellFrom are 1-based inventory slots: slot w is read at Offset +
        // (w - 1) * Stride, so slot 3 with stride 8 sits 16 bytes past Offset. A stored 65535 is
        // an empty slot.
        if (w > inv.Slots || BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, u.Slot) is not {} rec
            || !ctx.Layout.Texts.TryGetValue("weapon", out var wp)
            || BattleReader.Read(ctx.Mem, rec + inv.Offset + (ulong)(w - 1) * inv.Stride,
                FieldType.U16) is not {} num || num == 65535)
            return null;
        // Sentence breaks inside the weapon text are spoken as commas.
        return ctx.Msg(wp.Plus((int)num))?.Replace(". ", ", ");
    }

    /// <summary>Spoken name of a spell: its history text, counted from the first spell number.</summary>
    internal static string? SpellName(BattleContext ctx, int? item)
    {
        // The spell's row counts from spellFrom and must fall within the magic table; with
        // spellFrom 100, item 103 reads spell text 3.
        if (item is not {} i || ctx.Layout.Numbers is not {} nr || ctx.Layout.History is not {} hr
            || !ctx.Layout.Tables.TryGetValue("magic", out var magic)
            || i < nr.Int("spellFrom") || i - nr.Int("spellFrom") >= magic.Count)
            return null;
        return ctx.Msg(hr.Names["spells"].Plus(i - nr.Int("spellFrom")));
    }

    /// <summary>The skills a strike's flags name, spoken as a list of names.</summary>
    internal static string? SkillNames(BattleContext ctx, Strike k)
    {
        if (k.Skills == 0 || !ctx.Layout.Texts.TryGetValue("fightSkills", out var sb))
            return null;
        var names = new List<string>();
        // Only the low seven flag bits are read; bit n names skill text n.
        for (var bit = 0; bit < 7; bit++)
            if ((k.Skills >> bit & 1) != 0 && ctx.Msg(sb.Plus(bit)) is { } skill)
                names.Add(skill);
        // Flags whose names all fail to read give null, not an empty list.
        return names.Count == 0 ? null : string.Join(", ", names);
    }

    /// <summary>The strike's crest, spoken as its name.</summary>
    internal static string? CrestName(BattleContext ctx, Strike k)
        => k.Crest is { } c && ctx.Layout.Texts.TryGetValue("crest", out var cb) ? ctx.Msg(cb.Plus(c)) : null;

    /// <summary>Spoken name of a monster art (its history text).</summary>
    private static string? MonsterArt(BattleContext ctx, int? item)
    {
        // The range is half-open: monsterArtFrom up to, but not including, monsterArtFrom +
        // monsterArtCount.
        if (item is not {} i || ctx.Layout.Numbers is not {} nr || ctx.Layout.History is not {} hr
            || i < nr.Int("monsterArtFrom") || i >= nr.Int("monsterArtFrom") + nr.Int("monsterArtCount"))
            return null;
        return ctx.Msg(hr.Names["monsterArts"].Plus(i - nr.Int("monsterArtFrom")));
    }

    /// <summary>Spoken name of a numbered siege defense action.</summary>
    private static string? Siege(BattleContext ctx, int? item)
        => item is { } i && ctx.Layout.SiegeNames.TryGetValue(i, out var m) ? ctx.Msg(m) : null;
}
