namespace FE3HAccess.Game;

/// <summary>The battle phase numbers as <c>BattleSnapshot.Phase</c> holds them: 0 is the player's
/// phase, 1 to 3 the computer armies' (CombatReader, EnemyPhaseReader), and
/// <see cref="BattleReader.OutsideBattlePhase"/> outside a fight.</summary>
internal static class Phase
{
    /// <summary>The player's phase.</summary>
    internal const int Player = 0;

    /// <summary>The map while the player moves on it: the player's phase, as CursorReader and Navigator read it.</summary>
    internal const int Map = Player;
}
