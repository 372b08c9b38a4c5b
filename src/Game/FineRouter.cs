namespace FE3HAccess.Game;

/// <summary>
/// A* search and string-pulling over a <see cref="FineGrid"/>, and
/// nothing else, so it has no game in it and can be run against any
/// grid.
/// </summary>
internal static class FineRouter
{
    internal const int SnapStart = 8;
    internal const int SnapGoal  = 12;
    internal const int MaxNodes  = 400_000;

    /// <summary>
    /// Diagonal cost is the square root of two, so diagonal and straight walks compare by true
    /// length.
    /// </summary>
    private static readonly (int Dx, int Dz, float Cost)[] Moves =
    {
        (1, 0, 1f), (-1, 0, 1f), (0, 1, 1f), (0, -1, 1f),
        (1, 1, 1.4142135f), (1, -1, 1.4142135f), (-1, 1, 1.4142135f), (-1, -1, 1.4142135f),
    };

    // A diagonal step is taken only when both cells beside it are open,
    // so the search never cuts a wall's corner.

    internal static List<(double X, double Z)>? Route(
        FineGrid g, double sx, double sz, double gx, double gz,
        Func<int, bool>? blocked = null)
    {
        // startArea and goalArea are filled in only after both snaps, so the snaps use ok alone;
        // inStartArea and inGoalArea are called only after they are set.
        int startArea = 0, goalArea = 0;
        bool ok(int c)       => g.OpenCell(c) && blocked?.Invoke(c) != true;
        bool inStartArea(int c)   => ok(c) && g.Component(c) == startArea;
        bool inGoalArea(int c)   => ok(c) && g.Component(c) == goalArea;

        var start = Snap(g, sx, sz, SnapStart, ok);
        if (start is null) return null;
        var goal  = Snap(g, gx, gz, SnapGoal,  ok);
        if (goal is null) return null;
        int s = start.Value, e = goal.Value;
        startArea = g.Component(s);
        goalArea = g.Component(e);

        // Start and goal on different components: when one of them is
        // only a small island, step onto the other's component instead.
        if (startArea != goalArea && startArea != FineGrid.Unknown && goalArea != FineGrid.Unknown)
        {
            // A component of 400 cells or fewer counts as an island; the goal side is tried first,
            // then the start side, and two large components give no route.
            if (g.ComponentSize(goalArea) <= FineGrid.Pocket && Snap(g, gx, gz, SnapGoal, inStartArea) is int onto) e = onto;
            else if (g.ComponentSize(startArea) <= FineGrid.Pocket && Snap(g, sx, sz, SnapStart, inGoalArea) is int off) s = off;
            else return null;
        }

        var path = Path(g, s, e, ok);
        if (path is null) return null;
        // The exact goal point ends the route only when it lies in the goal cell; after a move
        // onto another component the centre of the new cell is used instead.
        return Pull(g, path, ok, (sx, sz),
            g.CellOf(gx, gz) == e ? (gx, gz) : Centre(g, e));
    }

    /// <summary>
    /// A route to the nearest cell a predicate accepts, like
    /// <see cref="Route"/> but to a goal that is an area rather than a
    /// point. Dijkstra over step cost, so the winning cell is the
    /// nearest by walking distance rather than nearest on the map. A
    /// start on a small component is first moved onto a large one
    /// nearby.
    /// </summary>
    internal static List<(double X, double Z)>? ToArea(
        FineGrid g, double sx, double sz, Func<int, bool> goal,
        Func<int, bool>? blocked = null)
    {
        int comp = 0;
        bool ok(int c)      => g.OpenCell(c) && blocked?.Invoke(c) != true;
        bool space(int c)   => ok(c)
            && g.Component(c) is int k && k != comp && g.ComponentSize(k) > FineGrid.Pocket;

        var start = Snap(g, sx, sz, SnapStart, ok);
        if (start is null) return null;
        int s = start.Value;
        comp = g.Component(s);
        if (comp != FineGrid.Unknown && g.ComponentSize(comp) <= FineGrid.Pocket)
        {
            if (Snap(g, sx, sz, SnapStart, space) is int n) s = n;
        }

        int width = g.W;
        var open  = new PriorityQueue<int, float>();
        var gval  = new Dictionary<int, float> { [s] = 0f };
        var back  = new Dictionary<int, int>();
        var done  = new HashSet<int>();
        open.Enqueue(s, 0f);

        while (open.Count > 0)
        {
            int c = open.Dequeue();
            // The queue can hold a cell more than once at older, higher costs; only the first
            // dequeue, at its lowest cost, is expanded.
            if (!done.Add(c)) continue;

            if (goal(c))
            {
                var path = new List<int> { c };
                while (back.TryGetValue(path[path.Count - 1], out int prev)) path.Add(prev);
                path.Reverse();
                return Pull(g, path, ok, (sx, sz), Centre(g, c));
            }
            // The cap is checked after the goal test, so a goal reached as node MaxNodes + 1 is
            // still returned before the search stops.
            if (done.Count > MaxNodes) break;

            int x = c % width, z = c / width;
            float cost = gval[c];
            foreach (var (dx, dz, step) in Moves)
            {
                int nx = x + dx, nz = z + dz;
                if (nx < 0 || nz < 0 || nx >= width || nz >= g.H) continue;
                int n = nz * width + nx;
                if (!ok(n) || done.Contains(n)) continue;
                // The two side cells share the diagonal's corner; if either is closed the step
                // would clip that corner.
                if (dx != 0 && dz != 0 && (!ok(z * width + nx) || !ok(nz * width + x))) continue;
                float next = cost + step;
                // A cell keeps the cheaper of two costs, so ties leave the first parent in place
                // and the path does not depend on queue order.
                if (gval.TryGetValue(n, out var had) && had <= next) continue;
                gval[n] = next;
                back[n] = c;
                open.Enqueue(n, next);
            }
        }
        return null;
    }

    /// <summary>
    /// String-pulling: from each kept cell, skip ahead while the straight
    /// line to the cell after stays clear, and keep the cell it stops at
    /// as a turn between the two endpoints.
    /// </summary>
    private static List<(double X, double Z)> Pull(
        FineGrid g, List<int> path, Func<int, bool> ok,
        (double X, double Z) start, (double X, double Z) end)
    {
        var points = new List<(double X, double Z)> { start };
        int i = 0;
        while (i < path.Count - 1)
        {
            int j = i + 1;
            while (j + 1 < path.Count
                && Clear(g, Centre(g, path[i]), Centre(g, path[j + 1]), ok))
                j++;
            // The last cell is not added as a turn, since the caller's end point takes its place.
            if (j < path.Count - 1) points.Add(Centre(g, path[j]));
            i = j;
        }
        points.Add(end);
        return points;
    }

    /// <summary>
    /// Cells are 25 units wide; cell 7 on a grid 5 wide has its centre at (62.5, 37.5).
    /// </summary>
    private static (double X, double Z) Centre(FineGrid g, int c)
        => ((c % g.W + 0.5) * FineGrid.Cell, (c / g.W + 0.5) * FineGrid.Cell);

    /// <summary>
    /// The nearest accepted cell, searching square rings outward from
    /// the point up to <paramref name="reach"/>; null when none is.
    /// </summary>
    private static int? Snap(FineGrid g, double x, double z, int reach, Func<int, bool> ok)
    {
        // Floor, not a cast, so negative coordinates map to the cell below instead of to cell 0.
        int cx = (int)Math.Floor(x / FineGrid.Cell), cz = (int)Math.Floor(z / FineGrid.Cell);
        for (int r = 0; r <= reach; r++)
        {
            int best = -1;
            double bestD = double.MaxValue;
            for (int dz = -r; dz <= r; dz++)
            for (int dx = -r; dx <= r; dx++)
                if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == r
                    && cx + dx >= 0 && cz + dz >= 0 && cx + dx < g.W && cz + dz < g.H
                    && ok((cz + dz) * g.W + (cx + dx)) is true
                    && dx * dx + dz * dz is var d && d < bestD)
                { bestD = d; best = (cz + dz) * g.W + (cx + dx); }
            // Each ring is searched completely and its nearest cell by Euclidean distance wins, so
            // a corner cell of the ring loses to an edge cell at the same ring.
            if (best >= 0) return best;
        }
        return null;
    }

    private static List<int>? Path(FineGrid g, int s, int e, Func<int, bool> ok)
    {
        int width = g.W;
        int ex = e % width, ez = e / width;
        float H(int c)
        {
            int ax = Math.Abs(c % width - ex), az = Math.Abs(c / width - ez);
            // Octile distance, max + (sqrt 2 - 1) * min; for a 3 by 5 offset that is 5 + 0.414 * 3
            // = 6.24. It never overestimates the step cost, so A* stays optimal.
            return Math.Max(ax, az) + 0.41421357f * Math.Min(ax, az);
        }

        var open = new PriorityQueue<int, float>();
        var gval = new Dictionary<int, float> { [s] = 0f };
        var came = new Dictionary<int, int>();
        var done = new HashSet<int>();
        open.Enqueue(s, H(s));

        while (open.Count > 0)
        {
            int c = open.Dequeue();
            // The goal is tested on dequeue, not on enqueue, so a cheaper route found later can
            // still replace the first one.
            if (c == e) { var p = new List<int> { e }; while (came.TryGetValue(p[p.Count - 1], out int prev)) p.Add(prev); p.Reverse(); return p; }
            // Past MaxNodes each dequeue is skipped, so the queue drains and the search returns
            // null without a route.
            if (!done.Add(c) || done.Count > MaxNodes) continue;
            int x = c % width, z = c / width;
            float cost = gval[c];
            foreach (var (dx, dz, step) in Moves)
            {
                int nx = x + dx, nz = z + dz;
                if (nx < 0 || nz < 0 || nx >= width || nz >= g.H) continue;
                int n = nz * width + nx;
                if (!ok(n) || done.Contains(n)) continue;
                if (dx != 0 && dz != 0 && (!ok(z * width + nx) || !ok(nz * width + x))) continue;
                float next = cost + step;
                if (gval.TryGetValue(n, out var had) && had <= next) continue;
                gval[n] = next;
                came[n] = c;
                open.Enqueue(n, next + H(n));
            }
        }
        return null;
    }

    /// <summary>
    /// Whether the straight segment between two points stays on
    /// accepted cells, sampled every quarter cell along it.
    /// </summary>
    private static bool Clear(
        FineGrid g, (double X, double Z) a, (double X, double Z) b, Func<int, bool> ok)
    {
        double dx = b.X - a.X, dz = b.Z - a.Z;
        // 6.25 is a quarter of a 25-unit cell; a 100-unit segment gives 16 steps and 17 samples,
        // both ends included.
        int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(dx * dx + dz * dz) / 6.25));
        for (int i = 0; i <= steps; i++)
        {
            double f = (double)i / steps;
            var cell = g.CellOf(a.X + dx * f, a.Z + dz * f);
            // A sample that falls off the grid counts as blocked.
            if (cell is not int c) return false;
            if (!ok(c)) return false;
        }
        return true;
    }
}
