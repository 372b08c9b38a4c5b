using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>One battle inventory: where its slots begin, how far apart they
///     are and how many there are.</summary>
/// <param name="Offset">offset of the first slot past the inventory pointer</param>
/// <param name="Stride">bytes between slots</param>
/// <param name="Slots">slots in it</param>
/// <param name="Uses">offset of a slot's uses</param>
internal sealed record BattleInventory(
    ulong Offset,
    ulong Stride,
    int Slots,
    ulong Uses)
{
    /// <summary>Offset of the record's flags word.</summary>
    internal ulong Flags { get; init; }

    /// <summary>Where the drop flag sits in the flags word.</summary>
    internal int DropBit { get; init; }
}
