/*
 * Immutable value grouping a slot with X/Y coordinates; Person may be null.
 */
namespace FE3HAccess.Game;

internal readonly record struct StartSquare(int Slot, int X, int Y, int? Person);
