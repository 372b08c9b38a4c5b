namespace FE3HAccess.Game;

/// <summary>
/// Reports the units Store all sent to the convoy, read rather than taken from the button: the unit
/// keeps gear she cannot carry (v.0.9.0.48 c4201d38, 115E50C3) and the button stores more than that.
/// </summary>
sealed class StoreAllWatch {
    // The unit and her convoy items, read when the confirmation opens; later reads disagree.
    (int Unit, List<int> Items)? _armed;

    internal void Reset() => _armed = null;

    internal string? Update(MenuContext ctx) {
        Fields? prep = ctx.Layout.Prep?.StoreAll;
        var battle = prep is null ? null : ctx.BattleCtx();
        if (battle is null) return null;
        Fields f = ctx.Layout.List;
        UiWidget? confirm = null;
        foreach (UiWidget w in ctx.Widgets) {
            if (w.Class != prep["menu"]) continue;
            int? count = ctx.U16(w.Address + f["idCount"]);
            if (count == prep.Int("menuIds")) confirm = w;
        }
        if (confirm is { } cw) {
            // Cleared every frame the confirmation shows, so moving the cursor off Store all
            // disarms.
            _armed = null;
            var state = ctx.ListState(cw.Address);
            if (state is var (position, ids) && position >= 0 && position < ids.Count
                && ids[position] == prep.Int("storeAllId")
                && Unit(ctx, prep) is { } picked && Roster.Record(battle, picked) is { } record
                && Items(ctx, battle, record) is { } items) {
                _armed = (picked, items);
            }
            return null;
        }
        if (_armed is not var (unit, before)) return null;
        // Disarm before reading, so one confirmation reports at most once, even when the read
        // below fails.
        _armed = null;
        if (Roster.Record(battle, unit) is not { } rec) return null;
        List<int>? after = Items(ctx, battle, rec);
        if (after is null) return null;
        var sent = new List<int>(before);
        // List.Remove drops one occurrence per id, so duplicates count: before [5, 5, 7], after
        // [5] leaves [5, 7].
        foreach (int id in after) sent.Remove(id);
        if (sent.Count == 0 || ctx.Layout.ItemData is not { } data) return null;
        return "Sent to the convoy: " + string.Join(", ",
            sent.Select(id => data.Name(ctx, id) ?? $"Item {id}"));
    }

    // The prep list behind the confirmation; the ConvoyBand grid is the other list mounted at this
    // stage, and its detail record selects the same unit, so identifiers disambiguate (v.0.9.0.48).
    static int? Unit(MenuContext ctx, Fields prep) {
        foreach (UiWidget w in ctx.Widgets) {
            if (w.Class != prep["grid"]) continue;
            if (ctx.ListState(w.Address) is not var (page, ids)) continue;
            if (ctx.I32(w.Address + ctx.Layout.List["column"]) is not { } col) continue;
            // Page-major index: page 2 with 4 columns at column 1 gives 9.
            int index = page * prep.Int("columns") + col;
            // Only the first grid widget is consulted; an out-of-range index yields null.
            return index >= 0 && index < ids.Count ? ids[index] : null;
        }
        return null;
    }

    static List<int>? Items(MenuContext ctx, BattleContext bc, ulong record) {
        BattleInventory inv = bc.Layout.Inventory;
        var items = new List<int>();
        for (int i = 0; i < inv.Slots; i++) {
            // A failed slot read voids the whole list, so a partial read never shows up as stored
            // items.
            if (ctx.U16(record + inv.Offset + (ulong)i * inv.Stride) is not { } id) return null;
            // 0xffff marks an empty slot.
            if (id != 0xffff) items.Add(id);
        }
        return items;
    }
}
