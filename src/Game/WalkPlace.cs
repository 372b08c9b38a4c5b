/*
 * Immutable place record whose optional values start as NaN, -1 or null.
 */
namespace FE3HAccess.Game;

sealed record WalkPlace(int Record, string Name, int Cell)
{
    /// <summary>
    /// X and Z start as NaN, so Exact stays false unless an initializer sets both.
    /// </summary>
    internal double X { get; init; } = double.NaN;
    internal double Z { get; init; } = double.NaN;
    internal WalkKind Kind { get; init; }
    /// <summary>
    /// Section, Spot, Item, Line and Home keep -1 unless an initializer sets them.
    /// </summary>
    internal int Section { get; init; } = -1;
    internal int Spot { get; init; } = -1;
    internal double Y { get; init; } = double.NaN;
    internal bool Exact => !double.IsNaN(X) && !double.IsNaN(Z);
    internal bool Crowd { get; init; }
    internal bool Talks { get; init; }
    /// <summary>
    /// Quest has no default and stays null unless set.
    /// </summary>
    internal string Quest { get; init; }
    internal int Item { get; init; } = -1;
    internal int Line { get; init; } = -1;
    internal int Home { get; init; } = -1;
}
