using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// The gambit-area picker's settings on the map: its slot list and length, where
/// a slot's kind sits and which kinds mark the area and the target, the x and z
/// fields, and the map's origin and size.
/// </summary>
internal sealed record GambitAreaRule(
    PointerChain Slots, int Count, ulong KindAt, uint AreaKind, uint TargetKind,
    ulong X, ulong Z, PointerChain OriginX, PointerChain OriginZ, PointerChain Size);
