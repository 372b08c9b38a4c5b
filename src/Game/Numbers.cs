namespace FE3HAccess.Game;

/// <summary>A combat ability a unit carries: its four values and whether it applies when the unit initiates.</summary>
internal readonly record struct CombatAbility(int C1, int C2, int M0, int M1, bool Initiating)
{
    /// <summary>The ability's property-value pairs.</summary>
    internal IReadOnlyList<(int Prop, int Value)> Props { get; init; } = [];
    /// <summary>Whether the unit may not have the ability at all (its hold could not be settled).</summary>
    internal bool Uncertain { get; init; }
}

/// <summary>
/// A unit's stats, its combat numbers and their bonuses, and the combat abilities behind them.
/// Filled for a battle unit or from a roster record.
/// </summary>
internal sealed class Numbers
{
    /// <summary>
    /// One entry per stat. A null entry means that stat could not be read.
    /// </summary>
    internal required IReadOnlyList<int?> Stats { get; init; }
    /// <summary>
    /// Empty when no bonuses were filled, so indexing must check the count.
    /// </summary>
    internal IReadOnlyList<int?> StatBonus { get; init; } = [];
    internal int? MaxHp { get; init; }
    internal int? Atk { get; init; }
    internal int? Hit { get; init; }
    internal int? Crit { get; init; }
    internal int? Avo { get; init; }
    internal int? MagicAvo { get; init; }
    internal int? As { get; init; }
    internal int? AtkBonus { get; init; }
    internal int? HitBonus { get; init; }
    internal int? CritBonus { get; init; }
    internal int? AsBonus { get; init; }
    internal int? AvoBonus { get; init; }
    internal int? PrtBonus { get; init; }
    internal int? RslBonus { get; init; }
    internal int? Prt { get; init; }
    internal int? Rsl { get; init; }

    // The unit's combat abilities, whether it has any, and whether any apply when it does not initiate.
    internal IReadOnlyList<CombatAbility> CombatAbilities { get; init; } = [];
    /// <summary>
    /// True if the unit has any combat ability, whether or not it applies when initiating.
    /// </summary>
    internal bool CombatTimeAbility => CombatAbilities.Count > 0;
    /// <summary>
    /// True when at least one ability applies without initiating, meaning on defence.
    /// </summary>
    internal bool DefenceCombatAbility => CombatAbilities.Any(a => !a.Initiating);
    internal int? WeaponType { get; init; }
    /// <summary>
    /// Zero unless it was set when the numbers were filled.
    /// </summary>
    internal int Effective { get; init; }
    internal bool Brave { get; init; }

    // Range, flags, and whether the attack is magic.
    internal (int min, int max)? Range { get; init; }
    internal int? Flags { get; init; }
    internal bool Magic { get; init; }

    // Standing sums of the damage dealt and taken, and of the avoid against physical and far
    // attacks; null when one of the abilities behind them can't be settled.
    internal int? Dealt { get; init; }
    internal int? Taken { get; init; }
    internal int? PhysicalAvo { get; init; }
    internal int? FarAvo { get; init; }
    /// <summary>The figures are for a gambit.</summary>
    internal bool Gambit { get; init; }
    /// <summary>The action item's own hit, for an action that is not the planned weapon.</summary>
    internal int? ActionHit { get; init; }
    /// <summary>The percent a status holds the unit's fighting figures to; 0 when none does.</summary>
    internal int FightPercent { get; init; }
    /// <summary>The hit changes with the distance to the target.</summary>
    internal bool FarRule { get; init; }
    /// <summary>An ability acts in the fight that the figures don't model.</summary>
    internal bool FightSpecial { get; init; }

    /// <summary>
    /// A fighting figure held to <see cref="FightPercent"/>, truncated: 15 at 50 percent gives 7.
    /// Unchanged when no status holds it.
    /// </summary>
    internal int ScaleFight(int value) => FightPercent == 0 ? value : value * FightPercent / 100;
}
