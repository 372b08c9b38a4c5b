namespace FE3HAccess.Game;

/// <summary>
/// The map the search runs on: what each square costs for what unit, where other units stand,
/// and how far the selected unit can travel. Recomputed per unit.
/// </summary>
internal static class BattleMap {
    internal const int MaxMapSide = 64;
    private const int RealRangeMax = 10; // weapons below this id are literal ranges, not range codes

    /// <summary>The per-square movement cost for this unit, blocked squares at -1, with squares held by
    /// other units flagged. Null if the map or the unit's move type does not resolve.</summary>
    internal static PathGrid Grid(BattleContext ctx, BattleSnapshot s, BattleUnit unit, IReadOnlyList<BattleUnit> units)
    {
        var grid = ctx.Layout.Grids["terrain"];

        // Reject sizes before allocating. Height is capped at MaxMapSide, and one row of MapWidth
        // cells of Stride bytes must fit in RowStride, so every cell offset below stays inside the
        // buffer. The long cast keeps the product from overflowing int.
        if (s.MapWidth <= 0 || s.MapHeight <= 0 || s.MapHeight > MaxMapSide
            || (ulong)(s.MapWidth * (long)grid.Stride) > grid.RowStride
            || ClassField(ctx, unit.Class, "moveType") is not { } moveType
            || !grid.Chain.TryResolve(ctx.Mem, ctx.Main, out var terrain))
        {
            return null;
        }
        // Reads the whole map in one call, RowStride bytes per row. For example, a RowStride of
        // 256 and a height of 32 gives 8192 bytes.
        var raw = new byte[(int)grid.RowStride * s.MapHeight];
        if (!ctx.Mem.TryRead(terrain, raw)) return null;

        var cost = new PathGrid(s.MapWidth, s.MapHeight);
        var perTerrain = new Dictionary<int, int>(); // distinct codes are a handful; cost lookups memoised
        for (var y = 0; y < s.MapHeight; y++)
        {
            for (var x = 0; x < s.MapWidth; x++)
            {
                // The cell offset is row * RowStride + column * Stride. Long arithmetic keeps it
                // exact before the int cast.
                var code = (int)BattleReader.Field(raw.AsSpan((int)(y * (long)grid.RowStride + x * (long)grid.Stride)), grid.Field);
                if (!perTerrain.TryGetValue(code, out var c))
                {
                    // terrain code -> terrain-data row -> its tile type -> the move-cost column for this
                    // unit's move type. Rows that don't resolve, and costs of 0 or 255 and up, are impassable.
                    var cc = TableField(ctx, "terrainData", code, "tileType") is { } tile
                        && TableField(ctx, "moveCosts", (int)moveType, $"t{tile}") is { } v and > 0 and < 255
                        ? (int)v : -1;
                    // Blocked results are cached as -1 too, so a code that fails to resolve is
                    // looked up only once.
                    c = perTerrain[code] = cc;
                }
                cost.Cost[x, y] = c;
            }
        }

        // Occupancy, from BattleUnit.OnMap (flags 0x2 and not 0x20), tested per square of each footprint.
        var friendly = unit.Team is BattleReader.TeamPlayer or BattleReader.TeamAlly;
        foreach (var o in units)
        {
            // The unit never blocks its own squares. Units with flag 0x2 clear or 0x20 set take no
            // squares.
            if (!o.OnMap || o.Slot == unit.Slot) continue;
            for (var dy = 0; dy < o.Size; dy++)
                for (var dx = 0; dx < o.Size; dx++)
                {
                    // A unit of Size n covers n*n squares from its X,Y corner. Parts that fall
                    // outside the map are dropped.
                    var p = new Pt(o.X + dx, o.Y + dy);
                    if (!cost.Inside(p)) continue;
                    // A unit on the same side as the selected one only marks the square as
                    // occupied, so it can be passed through. Anything else blocks the square.
                    if (o.Team is BattleReader.TeamPlayer or BattleReader.TeamAlly == friendly) cost.Occupied[p.X, p.Y] = true;
                    else cost.Blocked[p.X, p.Y] = true; // an enemy square never ends the unit's move
                }
        }
        return cost;
    }

    /// <summary>This unit's movement: the units-table base (`mov`) plus its class's move bonus
    /// (`movBonus`). Either part that doesn't resolve counts as 0.</summary>
    internal static int Move(BattleContext ctx, BattleUnit unit)
    {
        var units = ctx.Layout.Tables["units"];
        var mov = units.Fields["mov"];
        // If the table chain does not resolve, the base counts as 0, and the move is then the
        // class bonus alone.
        var raw = units.Chain.TryResolve(ctx.Mem, ctx.Main, out var b) ? BattleReader.Read(ctx.Mem, b + (ulong)unit.Slot * units.Stride + mov.Offset, mov.Type) : null;
        return (raw is { } m ? (int)m : 0) + (int)(ClassField(ctx, unit.Class, "movBonus") ?? 0);
    }

    /// <summary>Min and max attack range of the first inventory item that is a weapon with a range.
    /// Ids below 10 or from 1000 up are skipped. 1-1 if none is found.</summary>
    internal static (int Min, int Max) Range(BattleContext ctx, BattleUnit unit)
    {
        var layout = ctx.Layout;
        var units = layout.Tables["units"];
        if (!units.Chain.TryResolve(ctx.Mem, ctx.Main, out var b)) return (1, 1);
        var inv = b + (ulong)unit.Slot * units.Stride + layout.Inventory.Offset;
        for (var slot = 0; slot < layout.Inventory.Slots; slot++)
        {
            // The inventory is read as U16 ids, one slot per Stride. An unreadable slot is skipped
            // rather than ending the search.
            if (BattleReader.Read(ctx.Mem, inv + (ulong)slot * layout.Inventory.Stride, FieldType.U16) is not { } raw
                || raw is >= 1000 or < RealRangeMax) continue;
            // The first slot that yields a range wins, so inventory order decides which weapon is
            // used.
            if (WeaponRange(ctx, (int)raw) is { } r) return r;
        }
        return (1, 1);
    }

    /// <summary>Min/max range of the weapon with this id. Max codes up to 10 are literal ranges, larger
    /// ones go through the layout's range-code map (1 if unknown); min is clamped to 1..max.
    /// Null if the row doesn't resolve or the item has no range.</summary>
    internal static (int Min, int Max)? WeaponRange(BattleContext ctx, int id)
    {
        // Weapon rows are indexed from id 10. For example, id 12 reads row 2, and ids below 10
        // give a negative row, which TableField rejects.
        if (TableField(ctx, "weapons", id - RealRangeMax, "minRange") is not { } rc
            || TableField(ctx, "weapons", id - RealRangeMax, "maxRange") is not { } mc
            || mc < 1) return null;
        // A max above 10 is a code, not a distance. An unmapped code falls back to 1.
        var max = mc <= RealRangeMax ? (int)mc : ctx.Layout.RangeCodes.TryGetValue((int)mc, out var cap) ? cap : 1;
        // Min is kept between 1 and max. For example, a min of 0 with a max of 3 gives (1, 3), and
        // a min of 5 with a max of 2 gives (2, 2).
        return ((int)Math.Clamp(rc, 1, max), max);
    }

    /// <summary>The class-table move type for this unit (the row <see cref="Passable"/> indexes), or
    /// null if it doesn't resolve. The search itself runs through <see cref="Grid"/>'s costs.</summary>
    internal static int? MoveType(BattleContext ctx, BattleUnit unit)
        => ClassField(ctx, unit.Class, "moveType") is { } mt ? (int)mt : null;

    /// <summary>Can a unit of this move type stand on this terrain? The terrain-data row's tile type names
    /// the move-costs column. Null if either lookup doesn't resolve.</summary>
    internal static bool? Passable(BattleContext ctx, int terrain, int moveType)
    {
        if (TableField(ctx, "terrainData", terrain, "tileType") is not { } tile
            || TableField(ctx, "moveCosts", moveType, $"t{tile}") is not { } cost) return null;
        // Uses the same rule as Grid: 0 and 255 and up mean impassable.
        return cost > 0 && cost < 255;
    }

    private static long? ClassField(BattleContext ctx, int cls, string field) => TableField(ctx, "classes", cls, field);

    /// <summary>A named field of a named table's row, null outside the rows it declares, for an unknown
    /// field, or if the table doesn't resolve.</summary>
    internal static long? TableField(BattleContext ctx, string table, int row, string field)
    {
        var t = ctx.Layout.Tables[table];
        // The row is checked against the declared Count before any memory is read, so negative or
        // past-end rows never produce an address.
        return row < 0 || row >= t.Count || !t.Fields.TryGetValue(field, out var f) || !t.Chain.TryResolve(ctx.Mem, ctx.Main, out var b)
            ? null : BattleReader.Read(ctx.Mem, b + (ulong)row * t.Stride + f.Offset, f.Type);
    }
}
