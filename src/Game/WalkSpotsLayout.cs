/*
 * Immutable description of a walk-spot table in memory: a pointer chain, entry count, stride and
 * per-field offsets, plus optional init-only fields that stay null when unset.
 */
using FE3HAccess.Memory;
using System.Collections.Generic;

namespace FE3HAccess.Game;

internal sealed record WalkSpotsLayout(
    PointerChain Table,
    int Count,
    ulong Stride,
    ulong X,
    ulong Z,
    ulong Chapters,
    ulong Label,
    ulong Warp,
    ulong Routes,
    MsgRef LabelNames,
    PointerChain Chapter)
{
    internal ulong? Y { get; init; }

    internal ulong? Type { get; init; }

    internal string? ItemType { get; init; }

    internal string? AmiiboType { get; init; }

    internal ulong? Item { get; init; }

    internal int NoItem { get; init; } = 65535;

    internal PointerChain? Out { get; init; }

    internal ulong? Book { get; init; }

    internal MsgRef? BookNames { get; init; }

    /// <summary>
    /// Defaults to an empty set, so membership checks work without null tests.
    /// </summary>
    internal IReadOnlySet<int> Graves { get; init; } = new HashSet<int>();

    internal MsgRef? GraveName { get; init; }

    internal WalkRandomLayout? Random { get; init; }

    internal IReadOnlySet<int> AbyssMaps { get; init; } = new HashSet<int>();

    /// <summary>
    /// OnMap tests this bit in a spot's routes byte; with the default 32, routes 0x21 on a map
    /// outside AbyssMaps is rejected.
    /// </summary>
    internal int AbyssRoute { get; init; } = 32;

    internal ulong? AbyssAlways { get; init; }

    /// <summary>
    /// A spot belongs to the map when its abyss route bit agrees with whether the map is an abyss map.
    /// </summary>
    internal bool OnMap(byte routes, int map) => (routes & AbyssRoute) != 0 == AbyssMaps.Contains(map);
}
