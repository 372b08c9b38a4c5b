/*
 * Reads the battle map once a poll and hands one snapshot and context to every battle reader, then
 * serves the battle keys from what that poll left behind. PollBattle feeds the HP tracker and lets
 * the gate decide whether a battle is up; the gated result goes into _bctx and _snap for the key
 * methods and BattlePanel. With no battle those stay null, the key methods return false, and Act
 * passes the key on to the monastery.
 */
using FE3HAccess.Game;
using FE3HAccess.Input;
using FE3HAccess.Memory;
using FE3HAccess.Voice.Audio;

namespace FE3HAccess;

// The battle map: one snapshot and context a poll, handed to every battle reader.
internal sealed partial class App
{
    private readonly BattleGate _gate = new();
    private readonly HpTracker _hp = new();
    private readonly BattleCamera _camera = new();
    /// <summary>
    /// The readers marked null! are assigned in InitBattle, which the constructor runs before Bind,
    /// so neither a poll nor a key meets them unset.
    /// </summary>
    private CursorReader _cursor = null!;
    private CombatReader _combat = null!;
    private ForecastReader _forecast = null!;
    private ThreatReader _threat = null!;
    private PhaseReader _phase = null!;
    private TurnStartReader _turnStart = null!;
    private EnemyPhaseReader _enemyPhase = null!;
    private DangerAreaReader _dangerArea = null!;
    private MarkReader _marks = null!;
    private StartPositions _starts = null!;
    private BattleLogReader _battleLog = null!;
    private Navigator _nav = null!;
    // The last poll's battle, for the keys; null off the battle map.
    private BattleContext? _bctx;
    private BattleSnapshot? _snap;
    private IReadOnlyList<UiWidget> _widgets = [];
    private bool _conditionsBefore;

    private void InitBattle()
    {
        _cursor = new CursorReader(Say, StepSound);
        _enemyPhase = new EnemyPhaseReader(Say);
        _combat = new CombatReader(Say, () => _enemyPhase.LastMoved);
        _forecast = new ForecastReader(Say);
        _threat = new ThreatReader(Say);
        _phase = new PhaseReader(Say);
        _turnStart = new TurnStartReader(Say);
        _dangerArea = new DangerAreaReader(Say);
        _marks = new MarkReader(Say);
        _starts = new StartPositions(Say);
        // _combat.Narrated is read here, so the combat reader has to be built before this line.
        _battleLog = new BattleLogReader(Say, _combat.Narrated);
        _nav = new Navigator(Say, SayQueued, _clock, _edge.Play, name => _sounds.Play(name, _clock()));
    }

    // The danger and move sounds of a cursor step, each by its setting.
    private void StepSound(StepSound step)
    {
        // Each sound needs its flag in the step and its setting; with both, the single joined
        // sound plays in place of two.
        bool danger = step.HasFlag(Game.StepSound.Danger) && _settings.DangerSound, move = step.HasFlag(Game.StepSound.Move) && _settings.MoveSound;
        (danger && move ? _dangerMove : danger ? _danger : move ? _move : null)?.Play();
    }

    /// <summary>
    /// Clearing _bctx and _snap makes the battle keys return false until a poll finds a battle
    /// again.
    /// </summary>
    private void ResetBattle()
    {
        _gate.Reset();
        _hp.Reset();
        _camera.Reset();
        _cursor.Reset();
        _combat.Reset();
        _forecast.Reset();
        _threat.Reset();
        _turnStart.Reset();
        _enemyPhase.Reset();
        _starts.Reset();
        _battleLog.Reset();
        _nav.Reset();
        _bctx = null;
        _snap = null;
    }

    private void PollBattle(GuestMemory mem, IReadOnlyList<UiWidget> widgets, long now)
    {
        var l = _layout.Battle;
        if (l == null) return;
        var raw = BattleReader.Snapshot(mem, _main, l, BattleReader.PrepScreen(l, widgets));
        _hp.Update(raw, raw == null ? [] : BattleReader.Units(mem, _main, l));
        // The context is built even when no battle is up, because the first six readers below
        // update with a null snapshot too.
        var ctx = new BattleContext(mem, _main, l, _layout.Menus?.UiText, _hp);
        var s = _gate.Pass(l, raw, widgets);
        (_bctx, _snap, _widgets) = (s == null ? null : ctx, s, widgets);
        var kinds = Kinds(widgets);
        bool pulse = kinds.Contains(WidgetKind.Pulse), conditions = kinds.Contains(WidgetKind.Conditions);

        // These readers run before the null check, so they also get the poll whose snapshot is
        // null.
        _combat.Update(ctx, s, widgets);
        _forecast.Update(ctx, s, widgets);
        _enemyPhase.Update(ctx, s, pulse);
        _turnStart.Update(ctx, s, _combat.Busy, pulse);
        _battleLog.Update(ctx, s, pulse);
        _dangerArea.Update(ctx, s);
        if (s == null)
        {
            _nav.Follow(ctx, s);
            _cursor.Reset();
            _threat.Reset();
            _conditionsBefore = false;
            _camera.Reset();
            return;
        }
        _phase.Update(ctx, s);
        _marks.Update(ctx, s);
        _starts.Update(ctx, raw!);
        // CursorHold.Of weighs the forecast, a busy combat, the pulse widget and the conditions
        // screen now and on the last poll; in Hold mode the cursor gets Hold in place of its
        // Update.
        switch (CursorHold.Of(ForecastReader.Shown(l, widgets), _combat.Busy, pulse, conditions, _conditionsBefore))
        {
            case CursorMode.Hold: _cursor.Hold(s); break;
            default: _cursor.Update(ctx, s); break;
        }
        // Saved only after CursorHold.Of has used the old value, so the next poll compares against
        // this one.
        _conditionsBefore = conditions;
        _threat.Update(ctx, s);
        // The guide's next leg after the square the cursor moved to, behind its line.
        _nav.Follow(ctx, s);
        // The camera stick: the controller's, else Eden's right-stick keys.
        var keys = _keyMap.RightStick;
        // A right-stick X of 16384 gives 16384 / 32768 = 0.5; with no controller state, the right
        // key gives 1, the left key -1, and neither gives null.
        var stick = _padState?.RightX / 32768.0
            ?? (_remoteMode.IsDown(keys.Right) ? 1 : _remoteMode.IsDown(keys.Left) ? -1 : null);
        // The first argument is false only while the menu reader reports its view up.
        var line = _camera.Update(!_menus?.ViewUp ?? true, true, stick, BattleCamera.Bearing(ctx), BattleCamera.Zoom(ctx), now);
        if (line != null) Say(line);
    }

    // The widget kinds on screen now.
    private HashSet<WidgetKind> Kinds(IReadOnlyList<UiWidget> widgets) =>
        _layout.Menus == null ? [] :
        [.. widgets.SelectMany(w => _layout.Menus.Classes.Where(c => c.Class == w.Class).Select(c => c.Kind))];

    // A mod key on the battle map; false when no battle is up.
    private bool BattleKey(ModKey key)
    {
        if (_bctx is not { } c || _snap is not { } s) return false;
        switch (key)
        {
            case ModKey.CategoryPrev: _nav.CategoryPrev(c, s); break;
            case ModKey.CategoryNext: _nav.CategoryNext(c, s); break;
            case ModKey.ItemPrev: _nav.ItemPrev(c, s); break;
            case ModKey.ItemNext: _nav.ItemNext(c, s); break;
            case ModKey.ItemFirst: _nav.ItemFirst(c, s); break;
            case ModKey.ItemLast: _nav.ItemLast(c, s); break;
            case ModKey.Distance: _nav.Distance(c, s); break;
            case ModKey.Path: _nav.FullPath(c, s); break;
            case ModKey.Terrain: _cursor.Describe(c, s); break;
            // Keys the battle has no use for, such as AutoWalk, return false so the walk gets
            // them.
            default: return false;
        }
        return true;
    }

    private bool BattleCategoryEnd(bool first)
    {
        if (_bctx is not { } c || _snap is not { } s) return false;
        if (first) _nav.CategoryFirst(c, s);
        else _nav.CategoryLast(c, s);
        return true;
    }

    /// <summary>
    /// True when a battle took the scan, which stops WallKey from flipping the wall sounds.
    /// </summary>
    private bool BattleScan()
    {
        if (_bctx is not { } c || _snap is not { } s) return false;
        _nav.Scan(c, s);
        return true;
    }

    // The forecast while it shows, else the square under the cursor.
    private Game.Panel? BattlePanel(MenuContext mc) =>
        _bctx is not { } c || _snap is not { } s ? null
        : ForecastReader.Panel(c, mc, _widgets) ?? CursorReader.Panel(c, mc, s);
}
