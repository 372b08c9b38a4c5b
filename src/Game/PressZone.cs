using System;
using System.Collections.Generic;

namespace FE3HAccess.Game;

/// <summary>
/// Finds the one place the player is facing while walking freely and
/// acts once each time the player enters a new place. Candidates have a
/// reach and a facing cone. The place already held gets a wider margin,
/// so the choice does not flicker at the edge.
/// </summary>
internal sealed class PressZone
{
    /// <summary>
    /// Extra reach, in the same units as positions, that the held place keeps beyond its own reach.
    /// </summary>
    internal const double Slack = 40;
    internal const double FaceDegrees = 45;
    /// <summary>
    /// Half angle of the held place's cone, wider than the 45 degrees a new place needs.
    /// </summary>
    internal const double StayDegrees = 60;
    /// <summary>
    /// Places whose height differs by more than this are taken to be on another floor and skipped.
    /// </summary>
    internal const double OtherFloor = 300;
    internal const int LeavePolls = 3;
    private readonly Action _press;
    private readonly Action<string> _say;

    /// <summary>The place last entered.</summary>
    private (WalkKind Kind, int Record)? _in;
    private int _away;

    internal PressZone(Action press, Action<string> say)
    {
        _press = press;
        _say = say;
    }

    /// <summary>
    /// <paramref name="v"/> is the player's view while walking, or null
    /// otherwise. Null forgets the current place.
    /// </summary>
    internal void Tick(WalkView? v)
    {
        if (v is null) { _in = null; _away = 0; return; }
        // A missing heading leaves both the held place and the away count as they are.
        if (!v.Free || double.IsNaN(v.S.Hx) || double.IsNaN(v.S.Hz)) return;
        Candidate? seen = Pressable(v, _in);
        if (seen is null)
        {
            // The held place is only let go after several polls without any.
            if (_in is not null && ++_away >= LeavePolls) { _in = null; _away = 0; }
            return;
        }
        _away = 0;
        (WalkKind kind, int record) = seen.Key;
        // Pressing happens only on a change of place, so standing still in front of one acts once.
        if (_in is null || kind != _in.Value.Kind || record != _in.Value.Record) Enter(v, seen);
        _in = seen.Key;
    }

    /// <summary>
    /// Entering a place presses. A person is pressed only if they talk,
    /// and their bubble text, if any, is spoken.
    /// </summary>
    private void Enter(WalkView v, Candidate c)
    {
        // Doors, stairs and items always press. A person presses only when they talk.
        if (c.Person is not { } p) { _press(); return; }
        if (p.Talks) _press();
        if (v.Bubble?.Invoke(p) is { } b) _say(b);
    }

    /// <summary>
    /// The place the player is facing. <paramref name="current"/> keeps a
    /// wider reach and cone so the match does not flicker at the edge.
    /// </summary>
    private static Candidate? Pressable(WalkView v, (WalkKind Kind, int Record)? current)
    {
        Candidate? stay = null, best = null;
        double bestDeg = double.MaxValue;
        foreach (var c in Candidates(v))
        {
            (WalkKind kind, int record) = c.Key;
            bool held = current is { } k && kind == k.Kind && record == k.Record;
            double deg = Faced(v, c.X, c.Z, c.Reach, FaceDegrees);
            // Only the held place gets the wider reach and cone, so it can stay matched after
            // drifting slightly out of the normal ones.
            bool keep = held && !double.IsNaN(Faced(v, c.X, c.Z, c.Reach + Slack, StayDegrees));
            if (double.IsNaN(deg) && !keep) continue;
            // Objects and stairs carry a NaN height, so this floor check never drops them.
            if (!double.IsNaN(c.Y) && !double.IsNaN(v.S.Y) && Math.Abs(c.Y - v.S.Y) > OtherFloor) continue;
            if (!c.Shown()) continue;
            if (keep) stay = c;
            // Among faced places, the lower rank wins, and between equal ranks the nearer one
            // wins.
            if (!double.IsNaN(deg) && (best is null || Rank(c) < Rank(best) || (Rank(c) == Rank(best) && deg < bestDeg))) { bestDeg = deg; best = c; }
        }
        // The held place only loses to one of better rank.
        return stay is null || (best is not null && Rank(best) < Rank(stay)) ? best : stay;
    }

    /// <summary>
    /// People who only have a line rank below talkers, doors, stairs and items.
    /// </summary>
    private static int Rank(Candidate c) => c.Person is { Talks: false } ? 1 : 0;

    /// <summary>
    /// Every place that can be entered: people who talk or have a line,
    /// objects and stairs whose label is shown, and items.
    /// </summary>
    private static IEnumerable<Candidate> Candidates(WalkView v)
    {
        foreach (var c in v.People)
            if (c.Exact && (c.Talks || c.Line >= 0))
                yield return new((WalkKind.Person, c.Record), c.X, c.Z, c.Y, 120, () => true, c);
        foreach (var o in v.Objects)
            if (o.Exact)
                yield return new((WalkKind.Object, o.Spot), o.X, o.Z, double.NaN, 160, () => v.LabelShown?.Invoke(o.Spot) == true);
        foreach (var s in v.Stairs)
            if (!double.IsNaN(s.X) && !double.IsNaN(s.Z))
                yield return new((WalkKind.Stair, s.Record), s.X, s.Z, double.NaN, 160, () => v.LabelShown?.Invoke(s.Record) == true);
        foreach (var i in v.Items)
            if (i.Exact)
                yield return new((WalkKind.Item, i.Record), i.X, i.Z, i.Y, 200, () => true);
    }

    /// <summary>
    /// The distance to the point if it lies within reach and inside the
    /// facing cone of the given half angle, or NaN. Very close points
    /// count regardless of heading.
    /// </summary>
    private static double Faced(WalkView v, double x, double z, double reach, double degrees)
    {
        double dx = x - v.S.X, dz = z - v.S.Z, dist = Math.Sqrt(dx * dx + dz * dz);
        if (dist > reach) return double.NaN;
        // With a unit heading, the ratio is the cosine of the angle off heading. With heading
        // (0,1), a point at (50,50) gives 50/70.7 ≈ 0.707 = cos 45°, just inside. Within 30 units,
        // heading is ignored.
        if (dist >= 30 && !((dx * v.S.Hx + dz * v.S.Hz) / dist >= Math.Cos(degrees * Math.PI / 180))) return double.NaN;
        return dist;
    }

    /// <summary>
    /// A place, its position and reach, whether it is shown right now,
    /// and the person it belongs to, if any.
    /// </summary>
    private sealed record Candidate((WalkKind Kind, int Record) Key, double X, double Z, double Y, double Reach, Func<bool> Shown, WalkPlace? Person = null);
}
