/*
 * Describes where battle values sit in memory: a typed scalar behind a pointer chain, a field's
 * offset and type, a fixed-stride table and a two-dimensional grid.
 */
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>A scalar reached through a pointer chain.</summary>
internal sealed record BattleScalar(PointerChain Chain, FieldType Type);

internal readonly record struct BattleField(ulong Offset, FieldType Type);

internal sealed record BattleTable(PointerChain Chain, int Count, ulong Stride,
    IReadOnlyDictionary<string, BattleField> Fields);

internal sealed record BattleGrid(PointerChain Chain, ulong Stride, ulong RowStride, BattleField Field);
