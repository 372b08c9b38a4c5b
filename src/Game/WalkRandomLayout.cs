/*
 * Immutable record holding a pointer chain, entry count, stride and field offsets used to read
 * table entries.
 */
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

internal sealed record WalkRandomLayout(
    PointerChain Table,
    int Count,
    ulong Stride,
    ulong X,
    ulong Y,
    ulong Z,
    PointerChain Objects,
    int Slots,
    ulong Class,
    ulong Model,
    ulong Position,
    int ItemModel);
