using System.Text.Json;

using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Where the area a gambit works by is found: the gambit slots and how many
/// there are, the offset of the kind within a slot, the area and target
/// kind values, the offsets of the X and Z coordinates, and the pointer
/// chains to the area's origin and size.
/// </summary>
internal sealed record GambitAreaRule(
    PointerChain Slots, int Count, ulong KindAt, uint AreaKind,
    uint TargetKind, ulong X, ulong Z, PointerChain OriginX,
    PointerChain OriginZ, PointerChain Size);
