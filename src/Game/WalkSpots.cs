namespace FE3HAccess.Game;

/// <summary>The living, own walkmesh's objects and stair triggers, in their own
/// (world) coordinates. Mirrors <see cref="Walkmesh"/> for traversal.</summary>
internal sealed record WalkSpots(
    IReadOnlyList<WalkPlace> Objects,
    IReadOnlyList<WalkStair> Stairs)
{
    /// <summary>
    /// Defaults to empty so callers that set no item spots never see null.
    /// </summary>
    internal IReadOnlyList<WalkPlace> ItemSpots { get; init; } = Array.Empty<WalkPlace>();
}
