using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace FE3HAccess.Game;

// The walk result: the snapshot, the passable cells and the places found, plus
// the roster sliced by kind (People, Objects, Items), the stairs and the floor's
// passable cells grouped into sections. `Sections` is null where it wasn't built.
// `Section` is the section holding the walk's start cell, or -1 where there are
// no sections or no start cell. `Free` defaults to true. `Fine` is the fine grid
// the view was built from. `LabelShown` and `Bubble` are optional callbacks; they
// are null where not supplied.
internal sealed record WalkView(WalkSnapshot S, bool[] Pass, IReadOnlyList<WalkPlace> Places, int CellSize)
{
    /// <summary>
    /// Defaults to empty arrays rather than null, so callers can enumerate People, Objects, Items
    /// and Stairs without a null check when init leaves them unset.
    /// </summary>
    internal IReadOnlyList<WalkPlace> People { get; init; } = System.Array.Empty<WalkPlace>();
    internal IReadOnlyList<WalkPlace> Objects { get; init; } = System.Array.Empty<WalkPlace>();
    internal IReadOnlyList<WalkPlace> Items { get; init; } = System.Array.Empty<WalkPlace>();
    internal IReadOnlyList<WalkStair> Stairs { get; init; } = System.Array.Empty<WalkStair>();
    internal WalkSectionsView? Sections { get; init; }

    /// <summary>
    /// Computed on every read rather than stored, so it follows the current start cell. It needs
    /// both Sections and a start cell from WalkNavigator.StartCell; if either is missing it falls
    /// back to -1.
    /// </summary>
    internal int Section { get => Sections != null && WalkNavigator.StartCell(this) is { } c ? Sections.At(c) : -1; }

    internal bool Free { get; init; } = true;
    internal FineGrid? Fine { get; init; }
    internal System.Func<int, bool>? LabelShown { get; init; }
    internal System.Func<WalkPlace, string>? Bubble { get; init; }
}
