namespace FE3HAccess.Game;

/// <summary>
/// Which squares a marked enemy can reach with their action: their move off the path's own
/// costs, plus their weapon or attack spell's reach from every square they can stop on.
/// </summary>
internal static class MarkedReach
{
    /// <summary>The marked enemies, in list order, as inventory slots; null while the list
    /// can't be read.</summary>
    internal static IReadOnlyList<int>? Slots(BattleContext ctx)
    {
        var m = ctx.Layout.Marks;
        if (m is null || !m.List.TryResolve(ctx.Mem, ctx.Main, out var list)
            || !ctx.Mem.TryReadU32(list + m.Count, out var count) || count > m.Max)
        {
            return null; // the list isn't readable yet
        }

        var slots = new List<int>();
        if (!ctx.Mem.TryReadU64(list + m.First, out var node))
        {
            return null;
        }

        for (uint i = 0; i < count && node != 0; i++)
        {
            if (!ctx.Mem.TryReadU64(node + m.NodeUnit, out var unit)
                || !ctx.Mem.TryReadU64(node + m.NodeNext, out var next))
            {
                // A node that can't be read ends the walk, and the slots gathered so far are kept.
                break;
            }

            // A unit with no inventory slot is skipped, so the result can be shorter than the
            // count.
            if (BattleReader.SlotOfInventory(ctx.Mem, ctx.Main, ctx.Layout, unit) is { } iv)
            {
                slots.Add(iv);
            }

            node = next;
        }

        return slots;
    }

    private static readonly (int, int)[] Steps = { (0, -1), (0, 1), (-1, 0), (1, 0) };

    internal static IReadOnlySet<Pt>? Area(BattleContext ctx, BattleSnapshot s, BattleUnit enemy,
        IReadOnlyList<BattleUnit> units)
    {
        var m = ctx.Layout.Marks;
        if (m is null || BattleMap.Grid(ctx, s, enemy, units) is not { } grid)
        {
            return null;
        }

        var move = Mv(ctx, enemy);
        var me = new Pt(enemy.X, enemy.Y);
        var cost = new Dictionary<Pt, int> { [me] = 0 };
        var pq = new PriorityQueue<Pt, int>();
        pq.Enqueue(me, 0);
        while (pq.TryDequeue(out var at, out var c))
        {
            // Stale queue entries are skipped. A square may be queued again at a lower cost, and
            // only its lowest cost is expanded.
            if (c > cost[at])
            {
                continue;
            }

            foreach (var (dx, dy) in Steps)
            {
                var n = new Pt(at.X + dx, at.Y + dy);
                // A negative cost means the square can't be crossed. Blocked squares can't be
                // entered at all, while occupied squares can be passed through.
                if (!grid.Inside(n) || grid.Cost[n.X, n.Y] < 0 || grid.Blocked[n.X, n.Y])
                {
                    continue;
                }

                // The cost is that of entering the square, so the start square is free. For
                // example, with move 5, two squares costing 1 and 3 reach a total of 4.
                var nc = c + grid.Cost[n.X, n.Y];
                if (nc <= move && (!cost.TryGetValue(n, out var known) || known > nc))
                {
                    cost[n] = nc;
                    pq.Enqueue(n, nc);
                }
            }
        }

        var areas = new HashSet<Pt>();
        var ranges = Ranges(ctx, m, enemy);
        foreach (var stop in cost.Keys)
        {
            if (stop != me && grid.Occupied[stop.X, stop.Y])
            {
                continue; // can pass through a square, can't end on one
            }

            areas.Add(stop);
            foreach (var (min, max) in ranges)
            {
                // This scans the bounding square and keeps the Manhattan ring from min to max. For
                // example, min 1 and max 2 covers 12 squares around the stop.
                for (var dx = -max; dx <= max; dx++)
                {
                    for (var dy = -max; dy <= max; dy++)
                    {
                        var d = Math.Abs(dx) + Math.Abs(dy);
                        var t = new Pt(stop.X + dx, stop.Y + dy);
                        if (d >= min && d <= max && grid.Inside(t))
                        {
                            areas.Add(t);
                        }
                    }
                }
            }
        }

        return areas;
    }

    /// <summary>
    /// The line for a square: "Can be reached by" the marked enemies that reach it, each by
    /// name where the name is unique, else by class (or name), with one-based coordinates
    /// where that alone doesn't tell them apart.
    /// </summary>
    internal static string? Line(BattleContext ctx, BattleSnapshot s, IReadOnlyList<BattleUnit> units, int x, int y)
    {
        var here = new Pt(x, y);
        var hits = new List<BattleUnit>();
        foreach (var slot in Slots(ctx) ?? Array.Empty<int>())
        {
            foreach (var u in units)
            {
                if (u.Slot == slot && u.OnMap && Area(ctx, s, u, units) is { } area && area.Contains(here))
                {
                    hits.Add(u);
                }
            }
        }

        if (hits.Count == 0)
        {
            // If none of the marked enemies reaches the square, the line stays general and does
            // not name anyone.
            return "Can be reached by a marked enemy";
        }

        var names = hits.Select(u => ctx.UnitName(u) ?? "").ToList();
        var classes = hits.Select(u => ctx.ClassName(u) ?? "").ToList();
        var parts = new List<string>();
        for (var i = 0; i < hits.Count; i++)
        {
            if (names.Count(n => n == names[i]) == 1 && names[i].Length > 0)
            {
                parts.Add(names[i]); // no class, no coordinates
                continue;
            }

            // the class where there is one, else the name; coordinates when that repeats
            var sameLabel = Enumerable.Range(0, hits.Count).Count(j => names[j] == names[i] && classes[j] == classes[i]);
            var label = classes[i].Length > 0 ? classes[i] : names[i];
            // Coordinates are added when the class, or the name standing in for it, is shared or
            // empty. They are one-based, and TrimStart removes the leading space when the label is
            // empty.
            parts.Add(sameLabel != 1 || label.Length <= 0
                ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{label} at {hits[i].X + 1}, {hits[i].Y + 1}").TrimStart()
                : label);
        }

        // For example, three parts become "A, B and C".
        var list = parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1];
        return "Can be reached by " + list;
    }

    /// <summary>
    /// The numbers table's move column, falling back to the map record's own move.
    /// </summary>
    private static int Mv(BattleContext ctx, BattleUnit u)
        => ctx.Layout.Numbers is { } numbers
            && UnitNumbers.Of(ctx, u.Slot)?.Stats[numbers.Int("moveStat")] is { } cell
                ? cell
                : BattleMap.Move(ctx, u);

    /// <summary>
    /// The ranges an enemy's action can carry: every weapon in the inventory slots, and
    /// every spell with uses left whose effect code counts as an attack.
    /// </summary>
    private static List<(int, int)> Ranges(BattleContext ctx, MarksRule m, BattleUnit u)
    {
        var ranges = new List<(int, int)>();
        if (ctx.Layout.Tables["units"] is { } t && t.Chain.TryResolve(ctx.Mem, ctx.Main, out var rec))
        {
            for (var i = 0; i < ctx.Layout.Inventory.Slots; i++)
            {
                if (BattleReader.Read(ctx.Mem, rec + (ulong)u.Slot * t.Stride + ctx.Layout.Inventory.Offset
                    + (ulong)i * ctx.Layout.Inventory.Stride, FieldType.U16) is { } item
                    && item >= m.WeaponFrom && item < m.WeaponBelow && BattleMap.WeaponRange(ctx, (int)item) is { } r)
                {
                    ranges.Add(r);
                }
            }
        }

        if (UnitRecord.Spells(ctx, u.Slot) is { } spells && ctx.Layout.Tables.TryGetValue("magic", out var magic)
            && magic.Chain.TryResolve(ctx.Mem, ctx.Main, out var srec))
        {
            foreach (var sp in spells)
            {
                if (sp.Uses == 0 || sp.Id >= magic.Count)
                {
                    continue;
                }

                var r = srec + (ulong)sp.Id * magic.Stride;
                long? F(string t) => BattleReader.Read(ctx.Mem, r + magic.Fields[t].Offset, magic.Fields[t].Type);
                if (F("effect") is { } ef && m.AttackEffects.Contains((int)ef)
                    && F("minRange") is { } lo && F("maxRange") is { } hi && hi >= 1 && hi < m.RangeCodesFrom)
                {
                    ranges.Add(((int)Math.Max(1, lo), (int)hi));
                }
            }
        }

        return ranges;
    }
}
