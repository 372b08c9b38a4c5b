using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace FE3HAccess.Game;

/// <summary>
/// 25-unit grid over a map, built from its mesh geometry: where a body can stand, where it has room
/// around it, and where the doorways are.
///
/// Every cell keeps every height range solid geometry occupies there, so a floor is judged against the
/// ranges above it rather than a merge of them. Built whole per map when asked; reads nothing else.
/// </summary>
internal sealed class FineGrid
{
    /// <summary>Cell size, in world units.</summary>
    internal const float Cell = 25;
    /// <summary>The most a floor may rise or drop between neighbouring cells (one step).</summary>
    internal const float StepUp = 35;
    /// <summary>What must be free above a spot to be walkable at all.</summary>
    internal const float Body = 170;
    internal const int Radius = 2;   // cells: ±50, about a player body
    internal const int Pocket = 400;
    internal const int Unknown = 65535;
    private readonly bool[] _walk, _open, _door;
    private readonly short[] _floor;                 // walk floor y per cell; Absent where none
    internal const short Absent = short.MinValue;
    /// <summary>How far a caller's height may sit from the grid's floor and still match it.</summary>
    internal const double FloorSlack = 150;
    private readonly ushort[] _area;                 // connected open regions; 0 = not open
    private readonly int[] _areaSize;                // cells per region id
    internal int W { get; }
    internal int H { get; }
    internal int WalkableCount { get; }
    internal IReadOnlyList<(double X, double Z)> Doors { get; }

    private FineGrid(int w, int h, bool[] walk, bool[] open, bool[] door, IReadOnlyList<(double, double)> doors, short[] floor)
    { W = w; H = h; _walk = walk; _open = open; _door = door; Doors = doors; _floor = floor;
      WalkableCount = walk.Count(b => b);
      var a = Areas(open, w, h);
      _area = a.Area;
      _areaSize = a.Size; }

    /// <summary>Region a cell belongs to; 0 where the cell isn't open or lies outside the grid.</summary>
    internal int Component(int c) => c < 0 || c >= _area.Length ? 0 : _area[c];

    /// <summary>Cells in a region, to prefer the room the map is mostly made of.</summary>
    internal int ComponentSize(int area) => area <= 0 || area >= _areaSize.Length ? int.MaxValue : _areaSize[area];

    internal int? CellOf(double x, double z)
    {
        int cx = (int)Math.Floor(x / Cell), cz = (int)Math.Floor(z / Cell);
        return cx < 0 || cz < 0 || cx >= W || cz >= H ? null : cz * W + cx;
    }
    internal bool Walkable(double x, double z) => CellOf(x, z) is { } c && _walk[c];

    /// <summary>The ground here, read from the scene's own geometry, or null where nothing stood —
    /// open air, a field that was never entered. Same units as the game's own y, so it checks against
    /// anything that has one.</summary>
    internal double? FloorAt(double x, double z) => CellOf(x, z) is { } c && _floor[c] != Absent ? (double)_floor[c] : null;

    /// <summary>Walkable where the floor is known to agree, or where it isn't (nothing to contradict).</summary>
    internal bool Matches(double x, double y, double z)
    {
        // A height that is NaN or infinite cannot be compared, so it is accepted rather than
        // rejected.
        if (!double.IsFinite(y)) return true;                    // caller couldn't compute its own height
        return FloorAt(x, z) is not { } f || Math.Abs(f - y) <= FloorSlack;
    }
    internal bool Open(double x, double z) => CellOf(x, z) is { } c && _open[c];
    internal bool IsDoor(double x, double z) => CellOf(x, z) is { } c && _door[c];

    internal bool WalkableCell(int c) => c >= 0 && c < _walk.Length && _walk[c];
    internal bool OpenCell(int c) => c >= 0 && c < _open.Length && _open[c];

    /// <summary>Distance from (x,z) along a unit step to the first non-walkable cell, capped at limit,
    /// sampled every half cell.</summary>
    internal double Clear(double x, double z, double dx, double dz, double limit)
    {
        for (double d = FE3HAccess.Game.FineGrid.Cell / 2; d <= limit; d += FE3HAccess.Game.FineGrid.Cell / 2)
            if (!Walkable(x + dx * d, z + dz * d)) return d;
        return limit;
    }

    /// <summary>As Clear, but against open cells (enough free room for a body to stand on), so a turn
    /// stops where the body is actually stopped rather than where the point is.</summary>
    internal double BodyClear(double x, double z, double dx, double dz, double limit)
    {
        if (!Open(x, z)) return Clear(x, z, dx, dz, limit);
        for (double d = FE3HAccess.Game.FineGrid.Cell / 2; d <= limit; d += FE3HAccess.Game.FineGrid.Cell / 2)
            if (!Open(x + dx * d, z + dz * d)) return Math.Min(limit, d + Cell * 2);
        return limit;
    }

    /// <summary>
    /// Build from the mesh lists over a square world, flooding out from the seeds through whatever the
    /// coarse grid allows. A cell is walkable where the flood reaches it with Body of room above its floor.
    /// Doors are recorded separately and don't change walkability. Null when nothing is walkable.
    /// </summary>
    internal static FineGrid? Build(List<Mesh> solid, List<Mesh> doors, bool[] coarse, int cw, int ch, int coarseCell,
        IEnumerable<(float x, float y, float z)> seeds, int world = 64000,
        List<Mesh>? floors = null, Func<float, float, float>? ground = null, bool dilate = true)
    {
        // The grid is square and counts from the world origin; with the default of 64000 it is
        // 2560 by 2560 cells, and anything at a negative x or z is left out.
        int w = (int)(world / Cell), h = w;
        var t = Spans(solid, w, h);
        var door = new bool[w * h];
        foreach (int c in Spans(doors, w, h).Cells) door[c] = true;

        // Optional coarse dilation: a doorway between rooms is often thinner than a coarse cell, so the
        // neighbours of a walkable coarse cell are candidates too.
        var cand = dilate ? Dilate(coarse, cw, ch) : coarse;
        // This is how many fine cells span one coarse cell; the candidate test relies on
        // coarseCell being a whole multiple of 25.
        int per = (int)(coarseCell / Cell);
        // Floor meshes, when given, only help place the seeds.
        float[] floor = Flood(t, floors is { Count: > 0 } ? Spans(floors, w, h) : null,
            c => ((c % w) / per) < cw && ((c / w) / per) < ch && cand[(c / w) / per * cw + (c % w) / per],
            seeds, w, h, ground);
        var walk = new bool[w * h];
        var floorOut = new short[w * h];
        for (int i = 0; i < walk.Length; i++)
        {
            walk[i] = !float.IsNaN(floor[i]);
            // Heights are rounded and clamped one above short.MinValue, so a real floor can never
            // be read back as Absent; a floor of -40000 is stored as -32767.
            floorOut[i] = walk[i] ? (short)Math.Clamp(Math.Round(floor[i]), short.MinValue + 1, short.MaxValue) : Absent;
        }
        return walk.Any(b => b) ? new FineGrid(w, h, walk, Erode(walk, w, h), door, DoorMiddles(door, walk, w, h), floorOut) : null;
    }

    /// <summary>Per cell, the disjoint height ranges solid geometry occupies there, lowest first.
    /// Lo/Hi are each range's ends.</summary>
    private sealed class SpanTable
    {
        private readonly int[] start, count;
        private readonly float[] lo, hi;
        private readonly List<int> cells;
        public SpanTable(int[] start, int[] count, float[] lo, float[] hi, List<int> cells)
        { this.start = start; this.count = count; this.lo = lo; this.hi = hi; this.cells = cells; }
        internal List<int> Cells => cells;
        internal int Count(int c) => count[c];
        internal float Lo(int c, int k) => lo[start[c] + k];
        internal float Hi(int c, int k) => hi[start[c] + k];
    }

    /// <summary>
    /// Per cell, the height range each mesh covers at the cell's centre, sampled from every triangle
    /// that contains that centre (plus the edge fallback below). Ranges of one cell that overlap or lie
    /// within a unit of each other are merged; the rest stay separate, recorded at their own ends.
    /// </summary>
    private static SpanTable Spans(List<Mesh> shapes, int w, int h)
    {
        var raw = new List<(int cell, float lo, float hi)>();
        foreach (var m in shapes)
        {
            float minX = m.V.Min(v => v.X), maxX = m.V.Max(v => v.X), minZ = m.V.Min(v => v.Z), maxZ = m.V.Max(v => v.Z);
            // The box is widened by one cell on each side so Edges can reach cells whose centres
            // lie just past the mesh's footprint; with Cell 25, a mesh spanning x 0..100 gives
            // columns 0 to 4 before clamping to the grid.
            int i0 = Math.Max((int)Math.Floor(minX / Cell - 0.5) - 1, 0), i1 = Math.Min((int)Math.Ceiling(maxX / Cell - 0.5) + 1, w - 1);
            int j0 = Math.Max((int)Math.Floor(minZ / Cell - 0.5) - 1, 0), j1 = Math.Min((int)Math.Ceiling(maxZ / Cell - 0.5) + 1, h - 1);
            if (i1 < i0 || j1 < j0) continue;
            int bw = i1 - i0 + 1, bh = j1 - j0 + 1;
            float[] loArr = new float[bw * bh], hiArr = new float[bw * bh];
            Array.Fill(loArr, float.PositiveInfinity); Array.Fill(hiArr, float.NegativeInfinity);
            for (int tt = 0; tt + 2 < m.Tri.Length; tt += 3)
            {
                var a = m.V[m.Tri[tt]]; var b = m.V[m.Tri[tt + 1]]; var c = m.V[m.Tri[tt + 2]];
                float dx1 = b.X - a.X, dz1 = b.Z - a.Z, dx2 = c.X - a.X, dz2 = c.Z - a.Z;
                float den = dx1 * dz2 - dx2 * dz1;
                if (MathF.Abs(den) <= 1e-6f) continue;
                float tMinX = MathF.Min(a.X, MathF.Min(b.X, c.X)), tMaxX = MathF.Max(a.X, MathF.Max(b.X, c.X));
                float tMinZ = MathF.Min(a.Z, MathF.Min(b.Z, c.Z)), tMaxZ = MathF.Max(a.Z, MathF.Max(b.Z, c.Z));
                int sj0 = Math.Max((int)Math.Floor(tMinX / Cell - 0.5), i0), sj1 = Math.Min((int)Math.Ceiling(tMaxX / Cell - 0.5), i1);
                int sk0 = Math.Max((int)Math.Floor(tMinZ / Cell - 0.5), j0), sk1 = Math.Min((int)Math.Ceiling(tMaxZ / Cell - 0.5), j1);
                for (int k = sk0; k <= sk1; k++) for (int j = sj0; j <= sj1; j++)
                {
                    float px = (j + 0.5f) * Cell - a.X, pz = (k + 0.5f) * Cell - a.Z;
                    float wt1 = (px * dz2 - dx2 * pz) / den;
                    float wt2 = (dx1 * pz - px * dz1) / den;
                    // Small negative slack keeps centres that lie exactly on a shared edge inside
                    // at least one of the two triangles, instead of falling between them.
                    if (wt1 < -1e-6f || wt2 < -1e-6f || wt1 + wt2 > 1.000001f) continue;
                    float y = a.Y + wt1 * (b.Y - a.Y) + wt2 * (c.Y - a.Y);
                    int lix = (k - j0) * bw + (j - i0);
                    if (y < loArr[lix]) loArr[lix] = y;
                    if (y > hiArr[lix]) hiArr[lix] = y;
                }
            }
            Edges(m, i0, j0, bw, bh, loArr, hiArr);
            for (int lix = 0; lix < loArr.Length; lix++) if (float.IsFinite(loArr[lix]))
                raw.Add(((j0 + lix / bw) * w + i0 + lix % bw, loArr[lix], hiArr[lix]));
        }
        raw.Sort((p, q) => p.cell != q.cell ? p.cell.CompareTo(q.cell) : p.lo.CompareTo(q.lo));
        var start = new int[w * h]; var count = new int[w * h];
        var lo = new List<float>(raw.Count); var hi = new List<float>(raw.Count);
        var cells = new List<int>();
        for (int i = 0; i < raw.Count;)
        {
            int c = raw[i].cell;
            start[c] = lo.Count; cells.Add(c);
            float curLo = raw[i].lo, curHi = raw[i].hi; int n = 0;
            i++;
            for (; i < raw.Count && raw[i].cell == c; i++)
            {
                // Ranges closer than one unit are joined, so a floor and the wall that stands on
                // it form one range rather than a thin gap that Flood could read as headroom.
                if (raw[i].lo <= curHi + 1f) curHi = Math.Max(curHi, raw[i].hi);
                else { lo.Add(curLo); hi.Add(curHi); n++; curLo = raw[i].lo; curHi = raw[i].hi; }
            }
            lo.Add(curLo); hi.Add(curHi); n++;
            count[c] = n;
        }
        return new SpanTable(start, count, lo.ToArray(), hi.ToArray(), cells);
    }

    /// <summary>
    /// A rim or balustrade at a cell corner isn't caught by the algebra above: its outline crosses the
    /// footprint without any triangle containing the centre. Those cells fall back to the nearest point
    /// of the mesh's outline — but only those, and only within 12.5 (half a cell) — nudged just inside
    /// it and sampled there.
    /// </summary>
    private static void Edges(Mesh m, int i0, int j0, int bw, int bh, float[] lo, float[] hi)
    {
        var outline = Hull(m.V);
        if (outline.Count < 3) return;
        for (int lix = 0; lix < lo.Length; lix++)
        {
            if (float.IsFinite(lo[lix])) continue;
            float px = (i0 + lix % bw + 0.5f) * Cell, pz = (j0 + lix / bw + 0.5f) * Cell;
            float best = float.PositiveInfinity; float bPx = 0, bPz = 0; bool inside = true;
            for (int k = 0; k < outline.Count; k++)
            {
                var (ax, az) = outline[k]; var (bx, bz) = outline[(k + 1) % outline.Count];
                float ex = bx - ax, ez = bz - az;
                if (ex * (pz - az) - ez * (px - ax) < 0f) inside = false;
                float l2 = ex * ex + ez * ez;
                float u = l2 <= 0 ? 0 : Math.Clamp(((px - ax) * ex + (pz - az) * ez) / l2, 0f, 1f);
                float qx = ax + ex * u, qz = az + ez * u;
                float dist2 = (qx - px) * (qx - px) + (qz - pz) * (qz - pz);
                if (dist2 < best) { best = dist2; bPx = qx; bPz = qz; }
            }
            // A centre inside the hull was already missed by every triangle, so it stands over a
            // hole; only outside centres within half a cell are rim cases.
            if (inside || best >= (Cell / 2) * (Cell / 2)) continue;
            float d = MathF.Sqrt(best);
            // Nudging half a unit toward the outline puts the sample inside the hull, so it lands
            // on a triangle rather than exactly on its edge.
            if (d > 1e-4f) { bPx += (bPx - px) / d * 0.5f; bPz += (bPz - pz) / d * 0.5f; }
            for (int tt = 0; tt + 2 < m.Tri.Length; tt += 3)
            {
                var a = m.V[m.Tri[tt]]; var b = m.V[m.Tri[tt + 1]]; var c = m.V[m.Tri[tt + 2]];
                float dx1 = b.X - a.X, dz1 = b.Z - a.Z, dx2 = c.X - a.X, dz2 = c.Z - a.Z;
                float den = dx1 * dz2 - dx2 * dz1;
                if (MathF.Abs(den) <= 1e-6f) continue;
                float rx = bPx - a.X, rz = bPz - a.Z;
                float wt1 = (rx * dz2 - dx2 * rz) / den, wt2 = (dx1 * rz - rx * dz1) / den;
                if (wt1 < -1e-6f || wt2 < -1e-6f || wt1 + wt2 > 1 + 1e-6f) continue;
                float y = a.Y + wt1 * (b.Y - a.Y) + wt2 * (c.Y - a.Y);
                if (y < lo[lix]) lo[lix] = y; if (y > hi[lix]) hi[lix] = y;
            }
        }
    }

    /// <summary>Convex hull of a mesh's ground-plane footprint (Andrew's monotone chain).</summary>
    private static List<(float x, float z)> Hull(Vector3[] v)
    {
        var pts = v.Select(q => (q.X, q.Z)).Distinct().OrderBy(q => q.X).ThenBy(q => q.Z).ToList();
        if (pts.Count < 3) return pts;
        var h = new List<(float x, float z)>();
        foreach (var p in pts)
        {
            while (h.Count >= 2 && Cross(h[^2], h[^1], p) <= 0) h.RemoveAt(h.Count - 1);
            h.Add(p);
        }
        // The upper chain may only pop back to the last point of the lower chain, never into it;
        // h.Count + 1 leaves that point and its predecessor in place.
        int lower = h.Count + 1;
        for (int i = pts.Count - 2; i >= 0; i--)
        {
            while (h.Count >= lower && Cross(h[^2], h[^1], pts[i]) <= 0) h.RemoveAt(h.Count - 1);
            h.Add(pts[i]);
        }
        // The last point added is the first point again, which closes the chain.
        h.RemoveAt(h.Count - 1);
        return h;
    }

    private static bool[] Dilate(bool[] a, int w, int h)
    {
        var r = (bool[])a.Clone();
        for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) if (a[j * w + i])
        {
            if (i > 0) r[j * w + i - 1] = true; if (i + 1 < w) r[j * w + i + 1] = true;
            if (j > 0) r[(j - 1) * w + i] = true; if (j + 1 < h) r[(j + 1) * w + i] = true;
        }
        return r;
    }

    /// <summary>True if solid geometry takes up the body's room above a floor: any range reaching
    /// higher than a step and starting lower than Body above it.</summary>
    private static bool Blocked(SpanTable t, int c, float floor)
    {
        for (int k = 0; k < t.Count(c); k++)
        {
            float lo = t.Lo(c, k), hi = t.Hi(c, k);
            // A range that tops out within a step of the floor is something to step onto, not a
            // blocker; one starting Body or more above leaves headroom. With a floor at 0, a span
            // from 20 to 30 is ignored, and one from 100 to 400 blocks.
            if (lo < floor + Body && hi > floor + StepUp) return true;
        }
        return false;
    }

    /// <summary>
    /// Flood the walkable cells out from the seeds, through the cells <paramref name="cand"/> allows;
    /// NaN where the flood never stood. A seed's floor is the highest base of a tall range near its
    /// height within two cells' reach, else the highest top just under it, else its own height; with a
    /// ground function, the highest top within a step of the ground, else the ground itself. Each
    /// neighbour takes the highest top within a step of the floor it came from that has Body of room
    /// above it, else that same floor, else the ground where it is within a step. A cell is only entered
    /// where nothing blocks the body above its floor.
    /// </summary>
    private static float[] Flood(SpanTable t, SpanTable? refs, Func<int, bool> cand,
        IEnumerable<(float x, float y, float z)> seeds, int w, int h, Func<float, float, float>? ground = null)
    {
        var floor = new float[w * h];
        Array.Fill(floor, float.NaN);
        var q = new Queue<int>();
        foreach (var (sx, sy, sz) in seeds)
        {
            int cx = (int)Math.Floor(sx / Cell), cz = (int)Math.Floor(sz / Cell);
            if (cx < 0 || cz < 0 || cx >= w || cz >= h) continue;
            int c = cz * w + cx;
            if (!cand(c) || !float.IsNaN(floor[c])) continue;
            float? based = null, top = null;
            var tables = refs is null ? new[] { t } : new[] { t, refs };
            // The two-cell stride samples every other cell across ±40 cells (±1000 units), which
            // is enough to find a building's base near a seed at far less cost.
            for (int j = cz - 40; j <= cz + 40; j += 2) for (int i = cx - 40; i <= cx + 40; i += 2)
            {
                if (i < 0 || j < 0 || i >= w || j >= h) continue;
                int p = j * w + i;
                foreach (var s in tables)
                    for (int k = 0; k < s.Count(p); k++)
                    {
                        float lo = s.Lo(p, k);
                        // Only spans taller than 300 count as a base, so a step or table near the
                        // seed's height isn't taken for the floor a building stands on.
                        if (s.Hi(p, k) - lo > 300f && lo >= sy - 130f && lo <= sy + 30f && (based is null || lo > based)) based = lo;
                    }
            }
            for (int k = 0; k < t.Count(c); k++)
            {
                float hi = t.Hi(c, k);
                if (hi >= sy - 150f && hi <= sy + 30f && (top is null || hi > top)) top = hi;
            }
            float f = based ?? top ?? sy;
            if (ground is not null)
            {
                float g = ground((cx + 0.5f) * Cell, (cz + 0.5f) * Cell);
                if (float.IsFinite(g))
                {
                    float? near = null;
                    for (int k = 0; k < t.Count(c); k++)
                        if (Math.Abs(t.Hi(c, k) - g) <= StepUp && (near is null || t.Hi(c, k) > near)) near = t.Hi(c, k);
                    f = near ?? g;
                }
            }
            // Every seed, like every cell the flood enters, is first checked for room above its
            // floor; a blocked seed starts nothing.
            if (!Blocked(t, c, f)) { floor[c] = f; q.Enqueue(c); }
        }
        while (q.Count > 0)
        {
            int c = q.Dequeue();
            float f = floor[c];
            int x = c % w, y = c / w;
            foreach (int n in new[] { x + 1 < w ? c + 1 : -1, x > 0 ? c - 1 : -1,
                                      y + 1 < h ? c + w : -1, y > 0 ? c - w : -1 })
            {
                // A cell keeps the first floor that reaches it; later paths never revisit it, so
                // the breadth-first order decides which floor a stacked cell takes.
                if (n < 0 || !float.IsNaN(floor[n]) || !cand(n)) continue;
                float? best = null;
                int cnt = t.Count(n);
                for (int k = 0; k < cnt; k++)
                {
                    float hi = t.Hi(n, k);
                    if (hi < f - StepUp || hi > f + StepUp) continue;
                    // The headroom above a top is measured to the next range's base; the last
                    // range has unlimited room.
                    float next = k + 1 < cnt ? t.Lo(n, k + 1) : float.PositiveInfinity;
                    if (next - hi >= Body && (best is null || hi > best)) best = hi;
                }
                // With no surface within a step, the neighbour inherits the current floor, which
                // lets the flood carry over cells that have no geometry.
                float at = best ?? f;
                if (best is null && ground is not null)
                {
                    float g = ground((n % w + 0.5f) * Cell, (n / w + 0.5f) * Cell);
                    if (float.IsFinite(g))
                    {
                        // A ground height more than a step from here marks a drop or a climb, so
                        // the neighbour is never entered from this cell.
                        if (Math.Abs(g - f) > StepUp) continue;
                        at = g;
                    }
                }
                if (!Blocked(t, n, at)) { floor[n] = at; q.Enqueue(n); }
            }
        }
        return floor;
    }

    private static bool[] Erode(bool[] walk, int w, int h)
    {
        var o = new bool[walk.Length];
        var offs = new List<(int dx, int dy)>();
        for (int dy = -Radius; dy <= Radius; dy++) for (int dx = -Radius; dx <= Radius; dx++)
            if (dx * dx + dy * dy <= Radius * Radius) offs.Add((dx, dy));
        for (int j = 0; j < h; j++) for (int i = 0; i < w; i++)
        {
            if (!walk[j * w + i]) continue;
            bool clear = true;
            foreach (var (dx, dy) in offs)
            {
                int x = i + dx, y = j + dy;
                if (x < 0 || y < 0 || x >= w || y >= h || !walk[y * w + x]) { clear = false; break; }
            }
            o[j * w + i] = clear;
        }
        return o;
    }

    private static (ushort[] Area, int[] Size) Areas(bool[] open, int w, int h)
    {
        var area = new ushort[open.Length];
        var size = new List<int> { 0 };
        var st = new Stack<int>();
        for (int start = 0; start < open.Length; start++)
        {
            if (!open[start] || area[start] != 0) continue;
            // A map with more regions than this simply stops distinguishing them: the preference is an
            // enhancement, never worth a failed build.
            ushort id = size.Count < Unknown ? (ushort)size.Count : (ushort)Unknown;
            int n = 0;
            area[start] = id; st.Push(start);
            while (st.Count > 0)
            {
                int c = st.Pop(); n++;
                int x = c % w, y = c / w;
                if (x + 1 < w && open[c + 1] && area[c + 1] == 0) { area[c + 1] = id; st.Push(c + 1); }
                if (x > 0 && open[c - 1] && area[c - 1] == 0) { area[c - 1] = id; st.Push(c - 1); }
                if (y + 1 < h && open[c + w] && area[c + w] == 0) { area[c + w] = id; st.Push(c + w); }
                if (y > 0 && open[c - w] && area[c - w] == 0) { area[c - w] = id; st.Push(c - w); }
            }
            // Each size index matches its region id, because ids are given in the same order as
            // sizes are added.
            if (id != Unknown) size.Add(n);
        }
        return (area, size.ToArray());
    }

    private static List<(double x, double z)> DoorMiddles(bool[] door, bool[] walk, int w, int h)
    {
        var seen = new bool[door.Length];
        var middles = new List<(double, double)>();
        var q = new Queue<int>();
        for (int start = 0; start < door.Length; start++)
        {
            // Door cells that are not walkable are skipped and split a doorway, so each middle is
            // the centroid of a walkable run of door cells only.
            if (!door[start] || seen[start] || !walk[start]) continue;
            seen[start] = true; q.Enqueue(start);
            double sx = 0, sz = 0; int n = 0;
            while (q.Count > 0)
            {
                int c = q.Dequeue();
                sx += (c % w + 0.5) * Cell; sz += (c / w + 0.5) * Cell; n++;
                int cx = c % w, cy = c / w;
                foreach (int d in new[] { cx + 1 < w ? c + 1 : -1, cx > 0 ? c - 1 : -1,
                                          cy + 1 < h ? c + w : -1, cy > 0 ? c - w : -1 })
                    if (d >= 0 && door[d] && !seen[d] && walk[d]) { seen[d] = true; q.Enqueue(d); }
            }
            middles.Add((sx / n, sz / n));
        }
        return middles;
    }

    /// <summary>Twice the signed area of the triangle o, a, b: positive when a to b turns left.</summary>
    internal static float Cross((float x, float z) o, (float x, float z) a, (float x, float z) b)
        => (a.x - o.x) * (b.z - o.z) - (a.z - o.z) * (b.x - o.x);
}
