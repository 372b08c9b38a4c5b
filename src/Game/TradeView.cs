namespace FE3HAccess.Game;

/// <summary>
/// A trade screen's inventory row: the owner's name, the row's details and its item box.
/// An inventory that belongs to a roster record is named by its person; otherwise it is the
/// battle unit whose inventory the side's panel shows.
/// </summary>
internal static class TradeView
{
    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        var bc = ctx.BattleCtx();
        // Side is 0 or 1 and row non-negative; anything else gives no view.
        if (bc == null || ctx.I32(w.Address + f["side"]) is not { } side
            || side is < 0 or > 1 || ctx.I32(w.Address + f["row"]) is not { } row || row < 0) return null;
        // A panel whose inventory belongs to a roster record is named by the person and wins
        // outright.
        foreach (UiWidget p in ctx.Widgets) if (p.Class == f["panel"]
            && ctx.Mem.TryReadPointer(p.Address + f["inventory"], out ulong inventory)
            && Roster.RecordOfInventory(bc, inventory) is { } record)
            return Roster.Person(bc, record) is { } person
                && bc.PersonName(person) is { } name && DetailsView.Row(ctx,
                    bc, inventory, row, Equipped(ctx, f, inventory, row), true) is { } body
                ? new MenuView($"trade:{w.Address:X}", name, body, Box(ctx, bc, p, inventory, row))
                  { Position = side * 16 + row,
                    Place = (row, bc.Layout.Inventory.Slots) }
                : null;
        // Otherwise the selected unit picks the panel: side 0 is the panel holding its inventory,
        // side 1 one that does not.
        if (BattleReader.Scalar(ctx.Mem, ctx.MainBase, ctx.Battle, "selectedUnit") is not { } unit
            || unit == 0) return null;
        ulong? at = null;
        foreach (UiWidget p in ctx.Widgets) if (p.Class == f["panel"]
            && ctx.Mem.TryReadPointer(p.Address + f["inventory"], out ulong inv)
            && (side == 0 ? (long)inv == unit : (long)inv != unit)) at = inv;
        if (at is not { } address
            || BattleReader.SlotOfInventory(ctx.Mem, ctx.MainBase, ctx.Battle, address) is not { } slot) return null;
        BattleUnit man = BattleReader.Units(ctx.Mem, ctx.MainBase, ctx.Battle).FirstOrDefault(u => u.Slot == slot);
        // A default unit with zero flags means no unit held that slot.
        if (man.Flags == 0 || bc.UnitName(man) is not { } who
            || DetailsView.Row(ctx, bc, address, row, Equipped(ctx, f, address, row), true) is not { } rowBody) return null;
        UiWidget? mine = ctx.Widgets.Where(o => o.Class == f["panel"]
            && ctx.Mem.TryReadPointer(o.Address + f["inventory"], out ulong inv) && inv == address)
            .Select(o => (UiWidget?)o).FirstOrDefault();
        // Position keeps the two sides apart, 16 per side, so side 1 row 2 is 18; the box is
        // dropped when no panel shows this inventory.
        return new MenuView($"trade:{w.Address:X}", who, rowBody,
            mine is { } panel ? Box(ctx, bc, panel, address, row) : null)
            { Position = side * 16 + row, Place = (row, bc.Layout.Inventory.Slots) };
    }

    /// <summary>The row's carried item box, or nothing for an empty or out-of-range slot.</summary>
    private static string? Box(MenuContext ctx, BattleContext bc, UiWidget panel, ulong inventory, int row)
    {
        BattleInventory inv = bc.Layout.Inventory;
        // Both 0 and 0xFFFF in the slot's first word mean the slot holds nothing.
        if (row >= inv.Slots || ctx.U16(inventory + (ulong)row * inv.Stride) is not { } weapon
            || weapon is 0 or 0xFFFF) return null;
        // Equipped fields hold a 1-based row, 0 for none, so row 2 matches a stored 3.
        return ItemBox.Box(ctx, panel, weapon);
    }

    /// <summary>Whether the row holds the inventory's equipped weapon or item.</summary>
    private static bool Equipped(MenuContext ctx, Fields f, ulong inventory, int row) =>
        f.Has("equippedWeapon") && ((ctx.U16(inventory + f["equippedWeapon"]) is { } w && w == row + 1)
        || (ctx.U16(inventory + f["equippedItem"]) is { } a && a == row + 1));
}
