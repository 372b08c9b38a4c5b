using System.Collections.Generic;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Where the walking-place rule inputs live: the record manager and its record layout, the area table, the penalty and the hidden-place flags.
/// </summary>
internal sealed record WalkPlaceRuleLayout(
    PointerChain? Manager,
    ulong Records,
    int Slots,
    ulong Count,
    ulong Candidates,
    ulong Id,
    ulong X,
    ulong Z,
    ulong Rect,
    ulong Available,
    int Skip,
    PointerChain? Areas,
    int AreaSize,
    int AreaCell,
    int Penalty,
    IReadOnlyList<ulong> Hidden,
    int HiddenBit);
