namespace FE3HAccess.Game;

/// <summary>
/// A polyline the node jumps are measured on: the distance along it is summed from point
/// to point.
/// </summary>
internal sealed class RouteLine
{
    private readonly (double X, double Z)[] _pts;
    private readonly double[] _along;

    internal RouteLine(IReadOnlyList<(double X, double Z)> points)
    {
        // An empty route would leave Length and End with nothing to index.
        if (points.Count == 0)
            throw new ArgumentException("a route needs a point", nameof(points));
        _pts = points.ToArray();
        _along = new double[_pts.Length];
        // _along[i] is the running length up to point i; points (0,0), (3,4), (3,10) give 0, 5,
        // 11.
        for (int i = 1; i < _pts.Length; i++)
            _along[i] = _along[i - 1] + Dist(_pts[i - 1], _pts[i]);
    }

    internal double Length => _along[^1];

    /// <summary>The last point of the line.</summary>
    internal (double X, double Z) End => _pts[^1];

    internal IReadOnlyList<(double X, double Z)> Points => _pts;
    internal double AlongAt(int i) => _along[i];

    private static double Dist((double X, double Z) a, (double X, double Z) b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>The point the given distance along the line lands on.</summary>
    internal (double X, double Z) PointAt(double along)
    {
        // Distances before the start land on the first point, and past the end on the last.
        if (along <= 0)
            return _pts[0];
        for (int i = 0; i < _pts.Length - 1; i++)
        {
            if (along <= _along[i + 1])
            {
                double span = _along[i + 1] - _along[i];
                // A zero-length segment takes its start point rather than dividing by zero.
                double f = span <= 0 ? 0 : (along - _along[i]) / span;
                return (_pts[i].X + (_pts[i + 1].X - _pts[i].X) * f,
                        _pts[i].Z + (_pts[i + 1].Z - _pts[i].Z) * f);
            }
        }
        return _pts[^1];
    }

    /// <summary>The nearest point of the line to a world position, among the segments between
    /// two distances along it: the distance along the line and the distance to it.</summary>
    internal (double Along, double Distance) Project(double x, double z, double from, double to)
    {
        // A single point has no segment, so it is the nearest point at distance 0 along.
        if (_pts.Length == 1)
            return (0, Dist(_pts[0], (x, z)));
        double best = double.MaxValue;
        double bestAlong = Math.Clamp(from, 0, Length);
        for (int i = 0; i < _pts.Length - 1; i++)
        {
            // Only segments within the allowed distances count.
            if (_along[i + 1] < from || _along[i] > to)
                continue;
            var (ax, az) = _pts[i];
            var (bx, bz) = _pts[i + 1];
            double dx = bx - ax, dz = bz - az;
            double len2 = dx * dx + dz * dz;
            // f is the foot of the perpendicular as a fraction of the segment, clamped to the
            // segment's ends.
            double f = len2 == 0 ? 0 : Math.Clamp(((x - ax) * dx + (z - az) * dz) / len2, 0, 1);
            double d = Dist((ax + dx * f, az + dz * f), (x, z));
            if (d < best)
            {
                best = d;
                bestAlong = _along[i] + f * (_along[i + 1] - _along[i]);
            }
        }
        // When no segment lies in the window, the answer is from clamped to the line, measured
        // straight to that point.
        return (bestAlong, best == double.MaxValue ? Dist(PointAt(bestAlong), (x, z)) : best);
    }
}
