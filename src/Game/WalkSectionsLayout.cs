using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// The game's own area readings: the region byte within each cell record, the area rectangle table
/// (count, stride, the names it is numbered into) and the rules naming pieces no rectangle covers.
/// </summary>
internal sealed record WalkSectionsLayout(ulong Region, PointerChain Areas, int AreaCount, ulong AreaStride,
    MsgRef AreaNames, IReadOnlyList<SectionRule> Rules)
{
    /// <summary>Maps with their own rules; a map not listed reads the rectangles and the shared rules.</summary>
    internal IReadOnlyDictionary<int, MapSections> Maps { get; init; } = new Dictionary<int, MapSections>();
}

/// <summary>One map's section rules, and whether its area rectangles are read as well.</summary>
internal sealed record MapSections(bool Areas, IReadOnlyList<SectionRule> Rules);

/// <summary>A name for a piece of one of these regions: only the piece holding Cell when given, and
/// only one keeping to MinX and right of it when given.</summary>
internal sealed record SectionRule(IReadOnlyList<int> Regions, MsgRef Name, (int X, int Z)? Cell, int? MinX);
