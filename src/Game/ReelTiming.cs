namespace FE3HAccess.Game;

/// Fits a reel's length in frames and its frame clock from sampled positions.
///
/// Positions run from 0 to 1 over a sequence; each sample must land near a
/// whole frame for the chosen length. The period is a least-squares fit over
/// the sequence, blended with the previous sequence's period.
internal sealed class ReelTiming
{
    internal const int MinFrames = 20;
    internal const int MaxFrames = 150;

    /// Counts within this distance of a whole number are judged whole.
    private const double Fit = 0.02;

    /// The gap that reads as a sequence ending and another beginning.
    private const double GapMs = 500;

    /// <summary>
    /// The nominal period is 1000 / 60 ms, about 16.67 ms per frame.
    /// </summary>
    private const double Nominal = 1000.0 / 60;

    /// Solved periods outside this band are rejected and the prior is kept.
    private const double MinFrameMs = 12;
    private const double MaxFrameMs = 25;

    /// <summary>
    /// Samples of the current sequence as time in ms and position from 0 to 1.
    /// </summary>
    private readonly List<(double T, double N)> _s = [];
    private int[] _n = [];
    private double _prior = Nominal;

    /// The prior period weighs as this many frames in a fit, and is carried
    /// over only from a sequence that spanned at least `LongRing` frames.
    private const int PriorWeight = 24;
    private const int LongRing = 30;

    private bool _ended;

    /// How many sequences have started.
    internal int Ring { get; private set; }

    /// The newest sample's position.
    internal double? Position => _s.Count > 0 ? _s[^1].N : null;

    internal double FrameMs { get; private set; } = Nominal;
    private double _lastT = double.NegativeInfinity;
    internal int? Frames { get; private set; }

    internal void Sample(double nowMs, double? position)
    {
        // Positions slightly above 1 are accepted as overshoot; anything beyond 1.05, negative or
        // not finite is ignored.
        if (position is not { } n || !double.IsFinite(n) || n < 0 || n > 1.05)
            return;

        // A new sequence starts on the first sample, after a long gap, when
        // the position runs backwards, or on any change after `End`.
        var fresh = _s.Count == 0 || nowMs - _lastT > GapMs ||
            n < _s[^1].N - 1e-6 || (_ended && n != _s[^1].N);
        _lastT = nowMs;

        if (fresh)
        {
            // Only a sequence that ran long enough hands its period on.
            if (Frames is { } ran && _n.Length > 1 && _n[^1] - _n[0] >= LongRing)
                _prior = FrameMs;
            FrameMs = _prior;
            _s.Clear();
            _ended = false;
            Frames = null;
            Ring++;
        }
        else if (n == _s[^1].N)
            return;

        _s.Add((nowMs, n));
        Solve();
    }

    /// Marks the current sequence as ended: the next changed sample starts a
    /// new sequence without waiting out the gap.
    internal void End() => _ended = true;

    /// The instant the game reached frame `n`, by its linear clock.
    internal double? TimeOf(double n) => Frames is null ? null : _origin + n * FrameMs;
    private double _origin;

    private void Solve()
    {
        if (_s.Count < 2) return;
        var span = _s[^1].T - _s[0].T;
        var err = double.MaxValue;
        var gap = double.MaxValue;
        int? best = null;

        // Every length from 20 to 150 frames is tried. A length fits only if every sample times it
        // lands within 0.02 of a whole frame.
        for (var L = MinFrames; L <= MaxFrames; L++)
        {
            var f0 = Whole(_s[0].N * L);
            var fN = Whole(_s[^1].N * L);
            if (f0 < 0 || fN <= f0 || _s.Any(s => Whole(s.N * L) < 0)) continue;

            // Closest to the nominal period wins; near ties go to the tighter fit.
            var e = Math.Abs(span / (fN - f0) - Nominal);
            var g = _s.Max(s => Math.Abs(s.N * L - Math.Round(s.N * L)));
            if (e < err - 1e-9 || (e < err + 1e-9 && g < gap))
                (err, gap, best) = (e, g, L);
        }

        // A best length whose period is more than 12.5 ms off the nominal is rejected, and the
        // earlier solution stands.
        if (best is not { } L2 || err > MaxFrameMs / 2) return;
        Frames = L2;
        _n = _s.Select(s => (int)Math.Round(s.N * L2)).ToArray();
        var dn = _n[^1] - _n[0];

        // Least squares for the frame period, blended with the prior.
        if (dn >= 6 && _s.Count >= 3)
        {
            var mx = _n.Average();
            var my = _s.Average(s => s.T);
            double num = 0, den = 0;
            for (var i = 0; i < _s.Count; i++)
            {
                num += (_n[i] - mx) * (_s[i].T - my);
                den += (_n[i] - mx) * (_n[i] - mx);
            }

            if (den > 0)
            {
                var ms = num / den;
                if (ms is >= MinFrameMs and <= MaxFrameMs)
                    FrameMs = (ms * dn + _prior * PriorWeight) / (dn + PriorWeight);
            }
        }

        // The clock's origin is the middle of the band every sample allows.
        var al = double.MaxValue;
        var at = double.MinValue;
        // A sample at frame n was seen between origin + n·period and origin + (n+1)·period. `al`
        // is the tightest upper bound on the origin and `at` is the tightest lower bound.
        for (var i = 0; i < _s.Count; i++)
        {
            al = Math.Min(al, _s[i].T - _n[i] * FrameMs);
            at = Math.Max(at, _s[i].T - (_n[i] + 1) * FrameMs);
        }

        _origin = (at + al) / 2;
    }

    private static int Whole(double v)
    {
        var r = Math.Round(v);
        // -1 marks a value that is not near a whole number; callers treat a negative result as no
        // fit.
        return Math.Abs(v - r) <= Fit ? (int)r : -1;
    }
}
