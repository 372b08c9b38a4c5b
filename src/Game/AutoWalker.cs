using FE3HAccess.Core;

namespace FE3HAccess.Game;

// Walks the guide's route without input: each poll it holds the command that points down the route
// from the position it was read from, through the same steering the manual walk uses. The press is
// released on every exit path, so the game never keeps phantom movement.
//
// Any real movement from the player ends it at once: the controls win.
//
// Off the controls it lets go of any held move and waits. Coming back within the grace carries on;
// off the controls for longer, it stops as a named pause.
internal sealed class AutoWalker
{
    // How far along the route the held command points.
    internal const double AimAhead = 150.0;
    // Within this much of the end, moves are held at half tilt.
    internal const double HalfTilt = 300.0;

    // Real progress along the route, so a detour around a block still counts as getting there.
    internal const double MinGain = 50.0;
    // Length of one steering cycle.
    internal const long CycleMs = 200;
    /// <summary>
    /// Time without real progress before the walk counts as stuck and tries a re-plan. It is
    /// measured from the last gain, the start, a return to the controls or a route change.
    /// </summary>
    internal const long StuckMs = 1500;
    // Held off the controls this long before the walk counts as stalled: a cutscene or a menu can run the
    // player somewhere the route no longer means, which is a stop to wait out, not to walk on top of.
    internal const long GraceMs = 500;
    /// <summary>
    /// Re-plans allowed per walk. The fifth stuck check ends the walk even if another re-plan would
    /// succeed, because the count is never reset while the walk runs.
    /// </summary>
    internal const int MaxReplans = 4;

    readonly WalkNavigator _nav;
    readonly IStickKeys _keys;
    readonly Action<string> _say;
    readonly Action<string> _note;
    readonly Func<long> _clock;
    readonly long _timeoutMs;
    bool _active;
    WalkPlace _target = null!;
    long _start;
    long _lastGain;
    double _best;
    int _replans;
    int _routeVersion;
    /// <summary>
    /// Negative means currently on the controls. Otherwise it holds the clock time the player was
    /// first seen off them.
    /// </summary>
    long _awaySince = -1;

    internal AutoWalker(WalkNavigator nav, IStickKeys keys, Action<string> say, Action<string> note,
                        Func<long> clockMs, long timeoutMs = 60000)
    {
        _nav = nav;
        _keys = keys;
        _say = say;
        _note = note;
        _clock = clockMs;
        _timeoutMs = timeoutMs;
    }

    internal bool Active => _active;

    internal void Toggle(WalkView? v)
    {
        // A second toggle while walking cancels, so one key both starts and stops the walk.
        if (_active) { End("Walk cancelled.", _say); return; }
        // Starting needs a readable view with the player on the controls. Otherwise nothing
        // happens and nothing is said.
        if (v == null || !v.Free) return;
        WalkPlace? target = _nav.StartWalk(v);
        if (target == null) return;
        _active = true;
        _target = target;
        _start = _clock();
        _lastGain = _start;
        // Progress is measured against the distance left at the start, so the first gain must beat
        // it by MinGain.
        _best = _nav.Remaining;
        _replans = 0;
        _awaySince = -1;
        _routeVersion = _nav.RouteVersion;
        Log.Info($"[Walk] to {target.Name}, {_nav.Remaining:F0} units");
    }

    // Called once per frame loop with whether the player pressed a move key this frame.
    internal void Tick(WalkView? v, bool userKeys)
    {
        if (!_active) return;
        long now = _clock();
        // Anything pressed is taken as the player stopping it.
        if (userKeys) { End("Walk cancelled.", _say); return; }
        // The guide ending on its own is not announced here. Stop only releases the keys and
        // leaves the guide as it is.
        if (!_nav.Guiding) { Log.Info("[Walk] ended with the guide"); Stop(); return; }   // arrived, freed or guide cancelled elsewhere

        if (v == null || !v.Free)
        {
            // Off the controls: let go of any move being held and wait.
            _keys.ReleaseAll();
            // The first frame away only records the time. The grace is counted from the next
            // frames, with the keys already released.
            if (_awaySince < 0) { _awaySince = now; return; }
            if (now - _awaySince >= GraceMs) { End("Auto walk stopped.", _note); return; }   // a pause, not a failure
            return;
        }

        // Back on the controls before the grace ran out: the time away does not count as being stuck.
        if (_awaySince >= 0) _lastGain = now;
        _awaySince = -1;

        // The route changed mid-walk: count the remaining distance down from the new route.
        if (_nav.RouteVersion != _routeVersion)
        {
            _routeVersion = _nav.RouteVersion;
            _best = _nav.Remaining;
            _lastGain = now;
            // Keeps the old target when the navigator reports none, so the stuck message still has
            // a name to give.
            if (_nav.GuidedTarget is { } t) _target = t;
        }

        // The timeout runs from the start and is not reset by progress or re-plans, so a walk that
        // keeps re-planning still ends.
        if (now - _start >= _timeoutMs) { End("Walk timed out.", _note); return; }

        double rem = _nav.Remaining;
        // A gain has to beat the best distance by more than MinGain. For example, with best 1000,
        // a remaining 960 is not progress but 940 is. This keeps small jitter from resetting the
        // stuck timer.
        if (rem < _best - MinGain) { _best = rem; _lastGain = now; }
        else if (now - _lastGain >= StuckMs)
        {
            _keys.ReleaseAll();   // blocked: stop pushing into the wall while it re-plans
            // Close enough already: end next to the object.
            if (_nav.ArriveNear(v)) { Log.Info("[Walk] ended next to the object"); Stop(); return; }
            // Re-plan around the wall detected ahead, if any.
            (double bx, double bz)? blocked = BlockAhead(v);
            // The replan count is raised before Replan is tried, so a walk allows at most
            // MaxReplans re-plans. The fifth stuck check ends it without trying again.
            if (++_replans > MaxReplans || !_nav.Replan(v, blocked))
            {
                // Says where the target actually is, so the last steps can be finished by hand.
                int steps = Math.Max(1, (int)Math.Round(WalkNavigator.DistanceTo(v, _target) / v.CellSize));
                End($"Stopped, couldn't get through. {_target.Name} is {steps} steps away.", _note);
                return;
            }
            Log.Info($"[Walk] stuck at {v.S.X:F0}, {v.S.Z:F0}: re-plan {_replans}, blocked at {blocked?.bx:F0}, {blocked?.bz:F0}");
            // A fresh route starts a fresh stuck window. The version is taken too, so the next
            // poll does not treat this route as a change made elsewhere.
            _best = _nav.Remaining; _lastGain = now; _routeVersion = _nav.RouteVersion;
            return;
        }

        // With no point ahead on the route, nothing is held until one appears.
        if (_nav.Aim(AimAhead) is not (var ax, var az)) { _keys.ReleaseAll(); return; }
        double dx = ax - v.S.X, dz = az - v.S.Z;
        // A zero-length direction has no sign to steer by: release and wait.
        if (dx * dx + dz * dz < 1.0) { _keys.ReleaseAll(); return; }

        // The last argument is the phase within the 200 ms cycle, from 0 up to just under 1. For
        // example, at now = 1250 it is 50/200 = 0.25.
        StickKeys steer = Steer.Keys(v.S.Fx, v.S.Fz, dx, dz, (now % CycleMs) / (double)CycleMs);
        _keys.Hold(rem < HalfTilt ? steer | StickKeys.Half : steer);
    }

    // The point the walk is blocked at: a short way along the route when standing on walkable fine
    // ground, otherwise one cell along the route, if that lies on the grid and is neither the current
    // cell nor the start cell. Null when there is none.
    (double bx, double bz)? BlockAhead(WalkView v)
    {
        // On walkable fine ground the blocked point is taken 75 units ahead, without the grid
        // checks below.
        if (v.Fine != null && v.Fine.Walkable(v.S.X, v.S.Z)) return _nav.Aim(75.0);
        if (_nav.Aim(v.CellSize) is not (var px, var pz)) return null;
        // The cell index is row-major, so z counts rows of Width cells.
        int cx = (int)(px / v.CellSize), cz = (int)(pz / v.CellSize);
        int cell = cz * v.S.Width + cx;
        // The current cell and the start cell are never reported as blocked, since that would mark
        // the ground the walk stands on or sets out from.
        if (cx >= 0 && cz >= 0 && cx < v.S.Width && cz < v.S.Height
            && cell != v.S.Cell && cell != WalkNavigator.StartCell(v))
            return (px, pz);
        return null;
    }

    /// <summary>
    /// Ends the walk and the guide together. The line is logged and goes to the given output,
    /// spoken or noted.
    /// </summary>
    void End(string line, Action<string> say)
    {
        Log.Info($"[Walk] {line}");
        Stop();
        _nav.StopGuide();
        say(line);
    }

    internal void Stop()
    {
        _keys.ReleaseAll();
        _active = false;
    }
}
