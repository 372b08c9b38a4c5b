/*
 * Speaks Danger Area on or off when the danger display flag changes, keeping the last seen state
 * between updates.
 */
namespace FE3HAccess.Game;

/// <summary>Says Danger Area on or off when the map’s danger display changes.</summary>
internal sealed class DangerAreaReader
{
    private readonly Action<string> _say;
    private bool? _on;
    internal DangerAreaReader(Action<string> say) => _say = say;
    internal void Reset() => _on = null;
    internal void Update(BattleContext ctx, BattleSnapshot? snapshot)
    {
        if (snapshot is null) { _on = null; return; }
        if (BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "dangerShown")
            is not { } shown)
            return;
        bool on = shown != 0;
        // The first reading after a reset or a missing snapshot only records the state, so nothing
        // is spoken for it.
        bool changed = _on is { } was && was != on;
        _on = on;
        if (!changed) return;
        string name = ctx.Layout.Texts.TryGetValue("dangerArea", out var at)
            && ctx.Msg(at) is { } text ? text : "Danger Area";
        _say(name + (on ? " on" : " off"));
    }
}
