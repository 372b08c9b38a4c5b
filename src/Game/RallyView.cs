using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>
/// Rally: for the unit under the cursor, the statuses its rally gives, each read as a stat
/// bonus from the game's status table, or by the status name where that cannot be read.
/// </summary>
internal static class RallyView
{
    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // Outside a battle context there is no rally view.
        if (ctx.BattleCtx() is not { } bc) return null;
        if (BattleReader.Snapshot(ctx.Mem, ctx.MainBase, bc.Layout) is not { } snap ||
            BattleReader.SelectedSlot(ctx.Mem, ctx.MainBase, bc.Layout) is not { } slot ||
            BattleReader.UnitAt(BattleReader.Units(ctx.Mem, ctx.MainBase, bc.Layout),
                snap.CursorX, snap.CursorY) is not { } unit ||
            bc.UnitName(unit) is not { } name ||
            UnitNumbers.RallyStatuses(bc, slot) is not { Count: > 0 } stats)
            return null;

        var words = new List<string>();
        foreach (var s in stats)
            if (Gain(bc, s) is { } word) words.Add(word);
        // If no status yields a bonus or a name, nothing is shown.
        if (words.Count == 0) return null;
        return new MenuView($"rally:{w.Address:X}:{unit.Slot}",
            ctx.Msg(c.Title), name + ": " + string.Join(", ", words), null);
    }

    /// <summary>The status as "Strength plus 2", from the game's stat names, or else its status name.</summary>
    static string? Gain(BattleContext bc, int status)
    {
        // The layout must hold a "statuses" table with "value" and "type" fields, or the indexers
        // throw.
        var t = bc.Layout.Tables["statuses"];
        if (!t.Chain.TryResolve(bc.Mem, bc.Main, out var table) ||
            status < 0 || status >= t.Count)
            return null;
        var rec = table + (uint)status * t.Stride;
        if (BattleReader.Read(bc.Mem, rec + t.Fields["value"].Offset, t.Fields["value"].Type) is { } v &&
            BattleReader.Read(bc.Mem, rec + t.Fields["type"].Offset, t.Fields["type"].Type) is { } ty &&
            ty is >= 2 and <= 10 && bc.Layout.Texts.TryGetValue("statBase", out var bank) &&
            bc.Msg(bank.Plus((int)ty - 1)) is { } stat)
            return string.Create(CultureInfo.InvariantCulture, $"{stat} {(v < 0 ? "minus" : "plus")} {Math.Abs(v)}");
        // Any other type, or an unreadable value or type, falls back to the status name.
        return bc.Layout.Texts.TryGetValue("status", out var names) ? UnitStatus.Name(bc, names, status) : null;
    }
}
