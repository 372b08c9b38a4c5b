using System.Globalization;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Follows the reel through its ring widget: the marker's position on
/// the bar, the judgement a drop in the gauge stands for with its
/// rating line, and the beat times leading up to the bar's middle.
/// </summary>
internal sealed class FishingReel
{
    internal const double BeatMs  = 300;
    internal const double FirstMs = 200;
    internal const int    Beats   = 3;

    private readonly ReelLayout _l;
    private readonly PointerChain _ui;
    private readonly ReelTiming _timing = new();
    private int? _gauge;
    private bool _up;
    private int _judged = -1;
    private (double R, double Mid, int? Frames, double FrameMs)? _pending;

    internal FishingReel(ReelLayout l, PointerChain uiText) { _l = l; _ui = uiText; }

    internal Poll Update(GuestMemory mem, ulong main, double nowMs, double leadMs)
    {
        // No ring widget: forget the reel and report nothing.
        if (!_l.RingWidget.TryResolve(mem, main, out var node)
            || !mem.TryReadU64(node, out var vtable)
            || vtable != main + _l.RingClass)
        {
            // Clearing _up stops a gauge drop on the next ring from being taken for a judgement
            // left over from this one.
            _gauge = null; _up = false; _pending = null;
            return new(null, _timing.Ring, null, null, null);
        }

        var mid   = Middle(mem, main);
        double? position = mid is { } m
            && F32(mem, main, _l.Slope) is { } k && k > 0
            && F32(mem, main, _l.Ring) is { } h && float.IsFinite(h)
            ? m - (h - 1) / k : null;
        _timing.Sample(nowMs, position);

        string? statement = null, note = null;
        if (_pending is { } pending)
        {
            var (r, mid2, frames, frameMs) = pending;
            _pending = null;
            var rating = I32(mem, main, _l.Rating);
            // Only ratings 0 to 3 are looked up as text; any other value leaves the statement
            // null, and Line then returns null.
            if (rating is >= 0 and <= 3
                && _ui.TryResolve(mem, main, out var table))
                statement = GameText.Clean(GameText.Msg(mem, table, _l.Words.Table,
                    _l.Words.Entry + rating.Value, -1));
            statement = Line(statement, rating, r, mid2);
            note      = Note(statement, r, mid2, frames, frameMs);
        }

        // A drop in the gauge while the marker is, or just was, on the
        // bar is a judgement; its rating is read on the next poll.
        var gauge    = I32(mem, main, _l.Gauge);
        // _up lets a drop count on the poll just after the marker left the bar, when position is
        // already null.
        var judged   = (position is not null || _up)
            && _gauge is { } before && gauge is { } now
            && now < before;
        _gauge = gauge; _up = position is not null;
        if (judged && (position ?? _timing.Position) is { } at && mid is { } at2)
        {
            _timing.End();
            // Marking the ring as judged stops beats for it until _timing moves on to another
            // ring.
            _judged = _timing.Ring;
            _pending = (at, at2, _timing.Frames, _timing.FrameMs);
            return new(position, _timing.Ring, null, statement, note);
        }

        // Three beats ending lead ms before the marker reaches the
        // middle, spaced evenly from the first beat but kept between
        // 150 ms and a full beat apart.
        IReadOnlyList<double>? beats = null;
        if (_timing.Ring != _judged && _timing.Frames is { } lapse && mid is { } x)
        {
            // TimeOf is read as the time of a frame number, so the middle fraction is scaled by
            // the frame count first.
            double middle  = _timing.TimeOf(x * lapse).Value - leadMs;
            double first   = _timing.TimeOf(0).Value + FirstMs;
            // For example, 700 ms from first beat to middle gives 350, clamped to 300, so the
            // beats fall at middle - 600, - 300 and 0.
            double spacing = Math.Clamp((middle - first) / 2, 150, BeatMs);
            beats = Enumerable.Range(0, Beats).Select(i => middle - (Beats - 1 - i) * spacing).ToArray();
        }

        return new(position, _timing.Ring, beats, statement, note);
    }

    internal static string? Line(string? word, int? index, double? position, double? mid) =>
        string.IsNullOrWhiteSpace(word)
            ? null
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(word.Trim().ToLowerInvariant())
              + (index is 0 or 1 && position is { } at && mid is { } centre
                  ? ", " + (at < centre ? "early" : "late")
                  : null);

    /// <summary>
    /// The judgement as frames: where the marker stopped, where the
    /// middle was, and how far apart the two were in milliseconds.
    /// </summary>
    private static string? Note(
        string? line, double r, double mid, int? frames, double frameMs) =>
        frames is not { } n
            ? $"{line ?? "no rating"}: position {r:0.000}, frame unknown"
            : $"{line ?? "no rating"}: frame {r * n - 1:0.#} of {n}," +
              $" the middle {mid * n:0.#}, {((r * n - 1) - mid * n) * frameMs:+0;-0;+0} ms," +
              $" {frameMs:0.00} ms a frame";

    private double? Middle(GuestMemory mem, ulong main)
    {
        Span<byte> w = stackalloc byte[16];
        if (!_l.Windows.TryResolve(mem, main, out var read) || !mem.TryRead(read, w)) return null;
        var ok  = BitConverter.ToInt32(w);
        var bad = BitConverter.ToInt32(w[4..]);
        var nor = BitConverter.ToInt32(w[8..]);
        var good = BitConverter.ToInt32(w[12..]);
        // The four window edges have to rise strictly and end at no more than 100; the middle is
        // the average of bad and nor, so 40 and 60 give 0.5.
        return 0 < ok && ok < bad && bad < nor && nor < good && good <= 100
            ? (bad / 100f + nor / 100f) * 0.5f
            : null;
    }

    private static float? F32(GuestMemory mem, ulong main, PointerChain c)
    {
        Span<byte> s = stackalloc byte[4];
        return c.TryResolve(mem, main, out var read) && mem.TryRead(read, s)
            ? BitConverter.ToSingle(s) : null;
    }

    private static int? I32(GuestMemory mem, ulong main, PointerChain c)
    {
        Span<byte> s = stackalloc byte[4];
        return c.TryResolve(mem, main, out var read) && mem.TryRead(read, s)
            ? BitConverter.ToInt32(s) : null;
    }

    internal sealed record Poll(
        double? Position, int Ring, IReadOnlyList<double>? Beats, string? Line, string? Note);
}
