namespace FE3HAccess.Game;

/// <summary>A floor's player-facing sections: a per-cell section id over the
/// floor's own walkmesh cells, and the names by id (per-floor ids).</summary>
internal sealed record WalkSectionsView(int[] Of, IReadOnlyList<string> Names)
{
    /// <summary>The section at floor-local cell <paramref name="cell"/>, or -1
    /// off the floor grid.</summary>
    internal int At(int cell)
        => cell >= 0 && cell < Of.Length ? Of[cell] : -1;
}
