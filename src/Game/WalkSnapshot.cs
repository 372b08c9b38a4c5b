/*
 * Immutable record of map and position values; Y, Hx and Hz stay NaN unless an initializer sets
 * them.
 */
namespace FE3HAccess.Game;

sealed record WalkSnapshot(
    int Map, int Width, int Height, double X, double Z, double Fx, double Fz,
    int Cell)
{
    internal double Y { get; init; } = double.NaN;
    internal double Hx { get; init; } = double.NaN;
    internal double Hz { get; init; } = double.NaN;
}
