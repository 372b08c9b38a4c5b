using FE3HAccess.Memory;
using System.Text.Json;

namespace FE3HAccess.Game;

/// <summary>Where monster data sits in memory and which messages name it.</summary>
///
/// <param name="Manager">The unit manager's pointer chain; <see cref="Count"/>,
/// <see cref="Entries"/> and <see cref="Stride"/> are offsets from it.
/// <see cref="RecordAt"/> is where one record's values begin.</param>
internal sealed record MonsterRule(
    PointerChain Manager, ulong Count, ulong Entries, ulong Stride,
    ulong RecordAt, int Max, ulong Bars, ulong Latent,
    ulong LatentNeed, int LatentCount, ulong BarrierAbilities,
    int BarrierAbilityCount, IReadOnlySet<int> None, MsgRef AbilityNames,
    MsgRef BarrierNames, IReadOnlyDictionary<string, MsgRef> Words)
{
    /// <summary>
    /// These five are init-only and optional, so a rule built without them keeps zero and default
    /// values.
    /// </summary>
    internal ulong HpPercents { get; init; }
    internal int PercentCount { get; init; }
    internal int DifficultyStep { get; init; }
    internal PointerChain Difficulty { get; init; }
    /// <summary>
    /// HpCap is an int while the record's offsets are ulong, so it holds a value rather than a
    /// position.
    /// </summary>
    internal int HpCap { get; init; }
}
