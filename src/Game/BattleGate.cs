namespace FE3HAccess.Game;

/// <summary>
/// Lets a battle snapshot through once the battle HUD has mounted, and closes again when the snapshot is gone or
/// the UI goes quiet. A preparation snapshot passes while the HUD or the preparation map shows.
/// </summary>
internal sealed class BattleGate
{
    private bool _open;

    internal void Reset() => _open = false;

    internal BattleSnapshot? Pass(BattleLayout l, BattleSnapshot? s, IReadOnlyList<UiWidget> widgets)
    {
        // A missing snapshot or a quiet UI closes the gate, so the HUD has to mount again before
        // it reopens.
        if (s is null || BattleReader.Quiet(l, widgets))
        {
            _open = false;
            return null;
        }
        bool mounted = widgets.Any(w => l.HudClasses.Contains(w.Class));
        // Preparation snapshots skip the latch and are checked afresh on every call.
        if (s.Prep)
            return !mounted && !widgets.Any(w => l.PrepMapClasses.Contains(w.Class)) ? null : s;
        // Once the gate opens, it stays open without the HUD until the gate closes.
        if (!_open && mounted)
            _open = true;
        return _open ? s : null;
    }
}
