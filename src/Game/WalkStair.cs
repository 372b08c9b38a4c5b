/*
 * Immutable stair record; Name stays null and X, Z stay NaN unless initialized.
 */
namespace FE3HAccess.Game;

sealed record WalkStair(int Record, int Cell, int Landing)
{
    internal string Name { get; init; }
    internal double X { get; init; } = double.NaN;
    internal double Z { get; init; } = double.NaN;
}
