namespace FE3HAccess.Game;

/// <summary>
/// One finely read map's game files: the archive entries of its placements and of its shapes, the
/// RomFS folder beside the set one that holds them (null: the set one), the templates that stand no
/// wall and those that set the floor, and the optional ground height entry and part. See FineMeshes
/// for the entries' form.
/// </summary>
internal sealed record FineMap(int Placements, int Shapes, string? Romfs, IReadOnlySet<int> NotSolid, IReadOnlySet<int> FloorRefs)
{
    internal (int Entry, int Part)? Ground { get; init; }
    /// <summary>Whether the coarse cells' neighbours may hold fine cells too (doorways thinner than a cell).</summary>
    internal bool Dilate { get; init; } = true;
}
