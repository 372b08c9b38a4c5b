/*
 * Builds a menu view for the pulse log list from game memory: it checks the list state, reads
 * charge and untapped counts, and shows the selected history entry's text and phase when the
 * history length matches the list; otherwise it shows only the position.
 */
using System.Collections.Generic;
using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>Past-events log overlay.</summary>
internal static class PulseView {
    /// <summary>
    /// Message item indices for the singular charge text, the plural charge text and the untapped
    /// label.
    /// </summary>
    private const int OneCharge = 1, Charges = 2, Untapped = 3;

    internal static MenuView View(MenuContext ctx, UiWidget w, WidgetClass c) {
        Fields f = c.Fields; Fields lf = ctx.Layout.List;
        // Returns null unless the list is active and the cursor lies within count, which is capped
        // at 4096.
        if (ctx.U8(w.Address + lf["active"]) != 1 || ctx.I32(w.Address + lf["cursor"]) is not int cursor ||
            ctx.I32(w.Address + lf["count"]) is not int count || count <= 0 || count > 4096 || cursor < 0 || cursor >= count)
            return null;
        BattleContext cx = ctx.BattleCtx();
        int? charges = cx != null ? (int?)BattleReader.ScalarOrNull(cx.Mem, cx.Main, cx.Layout, "pulseCharges") : null;
        int? untapped = null;
        foreach (UiWidget uw in ctx.Widgets)
            if (uw.Class == f["panel"]) untapped = ctx.I32(uw.Address + f["untapped"]);
        CultureInfo inv = CultureInfo.InvariantCulture;
        // The text for exactly 1 charge uses the singular message, and its placeholder becomes the
        // number.
        string chargeText = charges is >= 0 and < 100
            ? GameText.Clean(ctx.RawMsg(c.Items?.For(charges == 1 ? OneCharge : Charges))?.Replace("\u001b%d1", charges.Value.ToString(inv)))
            : null;
        string untappedText = untapped is >= 0 and < 100 && ctx.Msg(c.Items?.For(Untapped)) is { } u
            ? string.Create(inv, $"{u} {untapped.Value}.") : null;
        BattleContext hx = ctx.BattleCtx();
        IReadOnlyList<PulseEntry> history = hx == null ? null : PulseHistory.Entries(hx,
            id => ctx.Layout.ItemData?.Name(ctx, id));
        // The entry is used only when the history count equals count, so the cursor picks the same
        // row.
        if (history != null && history.Count == count) {
            PulseEntry entry = history[cursor];
            return new MenuView($"pulse:{w.Address:X}", chargeText, entry.Text,
                MenuView.Join(hx.PhaseWords(entry.Phase, entry.Turn), untappedText)) {
                Position = cursor, Place = (cursor, count) };
        }
        // With a cursor of 1 and a count of 5, this reads "Entry 2 of 5".
        return new MenuView($"pulse:{w.Address:X}", chargeText,
            MenuView.Join(string.Create(inv, $"Entry {cursor + 1} of {count}"), untappedText), null) { Position = cursor };
    }
}
