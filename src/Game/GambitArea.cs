using FE3HAccess.Memory;
using System.Buffers.Binary;

namespace FE3HAccess.Game;

/// <summary>
/// Lays the gambit area out as a grid. The engine keeps an array of node
/// pointers; each node's kind says whether it marks a square of the area
/// or the target, and its position gives the square.
/// </summary>
internal static class GambitArea
{
    /// <summary>
    /// The area's squares as whole-square coordinates, or null when the
    /// layout has no grid to lay out or no target node stands in the
    /// target's square.
    /// </summary>
    public static IReadOnlyList<(int X, int Z)>? Squares(BattleContext ctx, int tx, int ty)
    {
        // A size of zero or less would make the square division meaningless, so the whole layout
        // is refused.
        var r = ctx.Layout.GambitArea;
        if (r is null || !r.Slots.TryResolve(ctx.Mem, ctx.Main, out var slots)
            || Float(ctx, r.OriginX) is not { } ox || Float(ctx, r.OriginZ) is not { } oz
            || Float(ctx, r.Size) is not { } size || size <= 0)
            return null;
        // The slots are 8-byte node pointers, read in one block.
        var bytes = new byte[r.Count * 8];
        if (!ctx.Mem.TryRead(slots, bytes)) return null;
        var squares = new List<(int X, int Z)>();
        var reached = false;
        for (var i = 0; i < r.Count; i++)
        {
            var node = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(i * 8));
            // Empty or unreadable slots are skipped and the rest still counts.
            if (node == 0 || !ctx.Mem.TryReadU32(node + r.KindAt, out var kind)) continue;
            if (kind != r.AreaKind && kind != r.TargetKind) continue;
            if (Float(ctx, node + r.X) is not { } x || Float(ctx, node + r.Z) is not { } z) continue;
            // Truncation toward zero: with origin 0 and size 2, x 5.9 gives square 2 but x -1
            // gives 0, the same as x 1.
            var sq = ((int)((x - ox) / size), (int)((z - oz) / size));
            // Target nodes are not squares of the area; they only confirm that the area belongs to
            // the given target square.
            if (kind == r.TargetKind) reached |= sq == (tx, ty);
            else squares.Add(sq);
        }
        // Without a target node at (tx, ty) the area is taken as belonging to something else, and
        // null is returned.
        return reached ? squares : null;
    }

    private static float? Float(BattleContext ctx, PointerChain chain) =>
        chain.TryResolve(ctx.Mem, ctx.Main, out var at) ? Float(ctx, at) : null;

    private static float? Float(BattleContext ctx, ulong at)
    {
        Span<byte> buf = stackalloc byte[4];
        return ctx.Mem.TryRead(at, buf) ? BinaryPrimitives.ReadSingleLittleEndian(buf) : null;
    }
}
