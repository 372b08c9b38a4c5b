namespace FE3HAccess.Game;

/// <summary>
/// The fog bit of each square of the 32×32 map, row by row (index y * 32 + x); set means out of
/// sight. Without cells (the grid could not be read) and outside the map nothing is out of sight.
/// </summary>
internal sealed class FogMap(bool[]? cells)
{
    internal const int Side = 32;

    private readonly bool[]? _cells = cells;

    internal bool OutOfSight(int x, int y)
        => _cells is { } c && x >= 0 && y >= 0 && x < Side && y < Side && c[y * Side + x];
}
