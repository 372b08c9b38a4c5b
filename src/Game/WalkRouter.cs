namespace FE3HAccess.Game;

/// <summary>Shortest walks on the map's walkable grid, one cell at a time
/// in the four grid directions.</summary>
internal static class WalkRouter
{
    /// <summary>
    /// Order matters: Path gives the earlier direction on equal runs, so ties go right, left, down,
    /// then up.
    /// </summary>
    private static readonly (int dx, int dz)[] Steps =
        { (1, 0), (-1, 0), (0, 1), (0, -1) };

    /// <summary>The distance from every walkable cell to the nearest
    /// <c>targets</c> member through walkable cells only, or -1 where no
    /// walking path connects them.</summary>
    internal static int[] Field(
        bool[] passable, int w, int h, IEnumerable<int> targets)
    {
        // Cells are stored row by row: index = z * w + x. For example, with w = 10, cell (3, 2) is
        // index 23.
        var dist = new int[w * h];
        // -1 marks unreached cells. Empty targets, or none walkable, leave the whole field at -1.
        Array.Fill(dist, -1);
        var q = new Queue<int>();
        foreach (var t in targets)
        {
            // Skips targets that are out of range or unwalkable. The dist check makes a repeated
            // target count only once.
            if (t >= 0 && t < dist.Length && passable[t] && dist[t] < 0)
            { dist[t] = 0; q.Enqueue(t); }
        }
        // Breadth-first from all targets at once, so each cell's first-set distance is its
        // shortest.
        while (q.Count > 0)
        {
            var c = q.Dequeue();
            var x = c % w;
            var z = c / w;
            foreach (var (dx, dz) in Steps)
            {
                int nx = x + dx, nz = z + dz;
                if (nx < 0 || nz < 0 || nx >= w || nz >= h) continue;
                int n = nz * w + nx;
                // A cell set once is never lowered, which holds because the queue is processed in
                // distance order.
                if (!passable[n] || dist[n] >= 0) continue;
                dist[n] = dist[c] + 1;
                q.Enqueue(n);
            }
        }
        return dist;
    }

    /// <summary>Walk one step at a time to a neighbour one nearer the goal,
    /// keeping the last direction while it still leads nearer, else taking
    /// the direction with the longest run. Null where the cell is cut off
    /// from what the field measured against.</summary>
    internal static List<int>? Path(int[] field, int w, int h, int start)
    {
        // -1 means no target is reachable, so there is no route to give.
        if (start < 0 || start >= field.Length || field[start] < 0)
            return null;
        var path = new List<int> { start };
        int at = start;
        int was = -1;              // the last direction taken
        // Stops at distance 0, so a path always ends on a target and begins with start itself.
        while (field[at] > 0)
        {
            int best = -1, bestRun = 0;
            for (int t = 0; t < Steps.Length; t++)
            {
                int run = Run(field, w, h, at, t);
                if (run == 0) continue;
                // Keeping the current heading takes priority over a longer run, so a straight leg
                // is not broken by a tie.
                if (t == was)
                { best = t; break; }
                if (run > bestRun) (best, bestRun) = (t, run);
            }
            if (best < 0) return null;   // unreachable from here: no path
            // Moves one cell. Every kept step lowers the field by exactly one, so the loop ends.
            at += Steps[best].dz * w + Steps[best].dx;
            was = best;
            path.Add(at);
        }
        return path;
    }

    /// <summary>How many steps in a direction keep the field falling by one
    /// each step from here.</summary>
    private static int Run(int[] field, int w, int h, int from, int d)
    {
        int n = 0, at = from;
        while (true)
        {
            int x = at % w + Steps[d].dx, z = at / w + Steps[d].dz;
            if (x < 0 || z < 0 || x >= w || z >= h) return n;
            int to = z * w + x;
            // Counts only cells that descend steadily. For example, from 5, neighbours 4, 3, 5
            // give a run of 2.
            if (field[to] < 0 || field[to] != field[at] - 1) return n;
            n++;
            at = to;
        }
    }

    /// <summary>The points where the route must turn, at most <c>max</c> of
    /// them: from each point, the farthest later point of the path that
    /// <see cref="Clear"/> still reaches in a straight line.</summary>
    internal static List<int> Waypoints(
        bool[] pass, int w, IReadOnlyList<int> path, int max = int.MaxValue)
    {
        var turns = new List<int>();
        for (int i = 0; i < path.Count - 1 && turns.Count < max;)
        {
            // At least the next cell is taken, so each pass moves forward even when nothing
            // farther is clear.
            int turn = i + 1;
            // Greedy: extends while the straight line from path[i] stays clear, and stops at the
            // first blocked point.
            while (turn + 1 < path.Count && Clear(pass, w, path[i], path[turn + 1]))
                turn++;
            // Without a cap, the last turn is always the path's final cell.
            turns.Add(path[turn]);
            i = turn;
        }
        return turns;
    }

    /// <summary>Whether a body 0.3 cells to each side can move in a straight
    /// line between two cell centres: sampled every 0.1 cell, each of its
    /// four corners must stand on a walkable cell.</summary>
    internal static bool Clear(bool[] pass, int w, int a, int b)
    {
        // 0.3 each side keeps the body within its own cell at a cell centre, since half a cell is
        // 0.5.
        const double half = 0.3;
        const double sample = 0.1;
        double ax = a % w + 0.5, az = a / w + 0.5;
        double bx = b % w + 0.5, bz = b / w + 0.5;
        // For example, 3 cells apart gives 30 intervals, so 31 samples including both ends.
        int steps = Math.Max(1, (int)Math.Ceiling(
            Math.Sqrt(Math.Pow(bx - ax, 2) + Math.Pow(bz - az, 2)) / sample));
        for (int i = 0; i <= steps; i++)
        {
            double u = (double)i / steps;
            double x = ax + (bx - ax) * u, z = az + (bz - az) * u;
            foreach (double sx in new[] { -half, half })
                foreach (double sz in new[] { -half, half })
                {
                    // Floor rather than a cast, so negative offsets round to the cell outside the
                    // grid.
                    int gx = (int)Math.Floor(x + sx), gz = (int)Math.Floor(z + sz);
                    int c = gz * w + gx;
                    // The gx test is needed because x beyond the row would wrap into the next
                    // row's index. A z outside the grid falls outside 0..Length.
                    if (gx < 0 || gx >= w || c < 0 || c >= pass.Length || !pass[c])
                        return false;
                }
        }
        return true;
    }

    /// <summary>The walkable cell nearest <c>cell</c>, searched outward by
    /// grid distance. Null where there is none within <c>reach</c>.</summary>
    internal static int? Nearest(bool[] pass, int w, int h, int cell, int reach)
    {
        int x0 = cell % w, z0 = cell / w;
        // r = 0 tests the cell itself. Each ring r holds the cells at Manhattan distance r, so the
        // first walkable cell found is a nearest one.
        for (int r = 0; r <= reach; r++)
            for (int dx = -r; dx <= r; dx++)
            {
                int dz = r - Math.Abs(dx);
                // Where dz is 0, the two tips coincide, so they are tested once.
                foreach (var z in dz == 0 ? new[] { 0 } : new[] { -dz, dz })
                {
                    int x = x0 + dx, zz = z0 + z;
                    if (x >= 0 && zz >= 0 && x < w && zz < h && pass[zz * w + x])
                        return zz * w + x;
                }
            }
        return null;
    }

    /// <summary>The direction and length of each leg, in cell steps: every
    /// turn closes one.</summary>
    internal static List<(int dx, int dz, int steps)> Legs(IReadOnlyList<int> path, int w)
    {
        var legs = new List<(int dx, int dz, int steps)>();
        for (int i = 1; i < path.Count; i++)
        {
            int dx = path[i] % w - path[i - 1] % w;
            int dz = path[i] / w - path[i - 1] / w;
            // Consecutive steps in the same direction merge. For example, the steps right, right,
            // down give (1,0,2) then (0,1,1).
            if (legs.Count > 0 && legs[^1].dx == dx && legs[^1].dz == dz)
                legs[^1] = (dx, dz, legs[^1].steps + 1);
            else
                legs.Add((dx, dz, 1));
        }
        return legs;
    }
}
