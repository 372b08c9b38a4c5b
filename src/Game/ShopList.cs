/*
 * Builds the spoken rows and info panels for item lists read from game memory: shop lists offering
 * or buying items, and the items a unit carries. Row reads the list state and the unit whose
 * inventory is shown. It then decides whether the list is the unit's own items, a buy list or a
 * sell list, and formats price, uses, stock and availability to suit. PanelItemRow does the same
 * for the item a unit panel points at, finding its slot by address arithmetic. Both fill a Parts
 * record, which ItemBuffer turns into the item half of a panel, with the unit half added when an
 * inventory address and battle context exist.
 */
using System;
using System.Globalization;
using System.Linq;

namespace FE3HAccess.Game;

/// <summary>Shop rows (offer or stock) and the held list at a panel.</summary>
internal static class ShopList
{
    /// <summary>
    /// Keeps only the MenuView from Row and gives null when Row finds no row.
    /// </summary>
    internal static MenuView View(MenuContext ctx, UiWidget w, WidgetClass c) =>
        Row(ctx, w, c)?.Item1;

    /// <summary>
    /// Gives null both when there is no row and when the row has no Parts, which is the "No items"
    /// row of an empty list. The panel key joins the view key and list position, so each row gets
    /// its own key.
    /// </summary>
    internal static Panel Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var row = Row(ctx, w, c);
        if (row is null || row.Value.Item2 is not { } parts)
            return null;
        var (view, _) = row.Value;
        return InfoBuffers.PanelOf($"{view.Key}:{view.Position}",
            ItemBuffer(parts), parts.Inventory is { } inv && ctx.BattleCtx() is { } bc
                ? RosterWords.UnitBuffer(ctx, bc, inv) : null);
    }

    private static CultureInfo C => CultureInfo.InvariantCulture;

    /// <summary>One item packaged whole — name, price, limited, unavailable, equipped, and its stats
    /// and description once each. Shared by the shop and item panels.</summary>
    private static InfoBuffer ItemBuffer(Parts p) =>
        InfoBuffers.Of(p.Name, new[] { p.Price, p.Limited, p.Unavailable, p.Equipped ? "equipped" : null,
            p.Uses, p.Stars }.Concat(InfoBuffers.Split(p.Stats)).Append(p.Description).Append(p.Money)
            .ToArray());

    /// <summary>
    /// Gives null when item data or list state is missing, when the index is outside the list, or
    /// when the list is empty and no unit is found.
    /// </summary>
    private static (MenuView, Parts)? Row(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var data = ctx.Layout.ItemData;
        if (data is null || ctx.ListState(w.Address) is not var (index, ids))
            return default;
        var f = c.Fields;
        var unit = Unit(ctx, c);
        string who = unit?.Person is { } person ? ctx.PersonName(person) : null;
        // The key carries the widget address and the person, so switching to another unit's list
        // yields a new key.
        string key = $"shop:{w.Address:X}:{unit?.Person}";
        string lead = MenuView.Join(who, c.Help == HelpRole.Title
            ? ctx.HelpText() : null);
        if (ids.Count == 0)
            return unit is not null ? (new MenuView(key, lead, "No items"), null) : default;
        if (index < 0 || index >= ids.Count)
            return default;
        int id = ids[index];
        var held = unit?.Held;
        // The list counts as the unit's own items only when the held ids match the list ids in the
        // same order: held [5, 12] against ids [5, 12] matches, [12, 5] does not.
        bool ownItems = held is { Count: var count } && count == ids.Count
            && held.Select(x => x.Id).SequenceEqual(ids);
        var range = data.RangeOf(id);
        bool indexed = range is { Indexed: true };
        string help = indexed ? ctx.HelpText() : null;
        // Sell mode needs an indexed range and current help text equal to the class's sellHelp
        // message.
        bool sell = !ownItems && indexed && help is not null
            && c.Texts.TryGetValue("sellHelp", out var sellHelp)
            && help == ctx.Msg(sellHelp);
        // For indexed ranges, buy mode is chosen by the buyHelp message. Otherwise a list longer
        // than the slot count counts as a shop offer: with 6 slots, a 20-item list is a buy list.
        bool buy = !ownItems && !sell
            && (indexed ? help is not null
                && c.Texts.TryGetValue("buyHelp", out var buyHelp)
                && help == ctx.Msg(buyHelp) : ids.Count > f.Int("slots"));
        string name = data.Name(ctx, id) ?? $"Item {id}";
        int? cap = data.MaxUses(ctx, id);
        // Uses are spoken only when the cap is 2 to 99; a cap of 1 or 100 and above is left out.
        bool usesCounts = cap is > 1 and < 100;
        var cost = data.Prices(ctx, id);
        string uses = null, stock = null, unavailable = null;
        uint? price = null;
        bool equipped = false;
        if (ownItems)
        {
            var (_, usesLeft, slot) = held[index];
            uses = usesCounts ? FormattableString.Invariant($"{usesLeft} of {cap} uses") : null;
            if (cost?.Item2 is { } full && cap is > 0)
                price = usesCounts ? (uint)((ulong)((long)full * usesLeft + cap.Value - 1) / (ulong)cap.Value) : full;
            // Equipped marks hold the slot number plus one, so slot 0 matches a mark of 1.
            equipped = Array.IndexOf(unit!.Value.EquippedIndex, slot + 1) >= 0;
        }
        else if (buy)
        {
            uses = usesCounts ? FormattableString.Invariant($"{cap} uses") : null;
            price = cost?.Item1;
            // Stock is one byte per row at the widget's stock offset. Values 0 and 255 are not
            // spoken; 3 is spoken as the limited text followed by 3.
            if (f.Has("stock") && ctx.U8(w.Address + f["stock"] + (ulong)index) is { } stockLeft
                && stockLeft is > 0 and < byte.MaxValue
                && ctx.Layout.Texts.TryGetValue("limited", out var limited)
                && ctx.Msg(limited) is { } limitedText)
                stock = FormattableString.Invariant($"{limitedText.TrimEnd()} {stockLeft}");
            // && binds tighter than ||, so AtCap alone marks the item unavailable, even when no
            // unit or battle context is found.
            if (unit is { Inventory: var invBuy } && ctx.BattleCtx() is { } bcBuy
                && AboveRank(ctx, bcBuy, id, invBuy)
                || AtCap(ctx, f, id))
                if (ctx.Layout.Texts.TryGetValue("unavailable", out var notAllowed))
                    unavailable = ctx.Msg(notAllowed);
        }
        else if (sell)
        {
            // The sell price comes from the item box beside the list, not from the price table.
            price = BoxSellPrice(ctx, f, id);
            // Unlike the buy branch, any stock byte is spoken here, zero included.
            if (f.Has("stock") && ctx.U8(w.Address + f["stock"] + (ulong)index) is { } stockCount
                && c.Texts.TryGetValue("stock", out var sellStock)
                && ctx.Msg(sellStock) is { } sellStockText)
                stock = FormattableString.Invariant($"{sellStockText.Trim()} {stockCount}");
        }
        var battle = ctx.BattleCtx();
        string bits = battle is not null ? ItemBox.Stats(ctx, battle, id) : null;
        string stars = data.Stars(ctx, id) is { } starCount
            ? FormattableString.Invariant(
                $"{(starCount == 1 ? "1 star" : $"{starCount} stars")}") : null;
        // Invariant N0 grouping turns 1234 into "1,234", followed by the gold message or "G" when
        // that message is missing.
        string p = price is { } v
            ? FormattableString.Invariant(
                $"{v:N0} {(ctx.Msg(data.Gold) ?? "G")}") : null;
        // Null parts are dropped, so the comma list holds only what applies to this row.
        string detail = string.Join(", ",
            new[] { name, equipped ? "equipped" : null, p, stock, unavailable }.Where(x => x is not null));
        string info = uses is null && stars is null && bits is null
            ? null : string.Join(", ", new[] { uses, stars, bits }.Where(x => x is not null));
        string desc = data.Description(ctx, id);
        string want = YouHave(ctx);
        var view = new MenuView(key, lead, detail,
            MenuView.Join(info, desc, want)) { Position = index, Place = (index, ids.Count) };
        return (view, new Parts(name, p, stock, unavailable, equipped, uses, bits, desc,
            unit?.Inventory, stars, want));
    }

    /// <summary>Whether the count already held of <paramref name="id"/> has reached its limit.</summary>
    private static bool AtCap(MenuContext ctx, Fields f, int id)
    {
        // Applies only to ids in [heldFrom, heldFrom + heldCount) and needs a nonzero storage
        // pointer read at the main base plus the game offset.
        if (!f.Has("heldAt") || id < f.Int("heldFrom")
            || id >= f.Int("heldFrom") + f.Int("heldCount")
            || !ctx.Mem.TryReadPointer(ctx.MainBase + f["game"], out var storage) || storage == 0)
            return false;
        // Each id has a count byte: with heldFrom 100, id 103 reads the byte at heldAt + 3 and
        // compares it with heldMax.
        return ctx.U8(storage + f["heldAt"] + (ulong)(id - f.Int("heldFrom"))) is { } held
            && held >= f.Int("heldMax");
    }

    /// <summary>What the box beside the list would sell for.</summary>
    private static uint? BoxSellPrice(MenuContext ctx, Fields f, int id)
    {
        if (!f.Has("itemBox")) return null;
        // Only the first widget of the item-box class is consulted. Its sell value is used only
        // when it shows the same item id and is positive.
        var panel = ctx.Widgets.FirstOrDefault(o => o.Class == f["itemBox"]);
        if (panel.Address == 0
            || ctx.I32(panel.Address + f["boxItemAt"]) != id
            || ctx.I32(panel.Address + f["boxSellAt"]) is not { } sell || sell <= 0)
            return null;
        return (uint)sell;
    }

    /// <summary>Whether the item is above the unit's rank in its weapon skill (the skill rank ÷ 2).</summary>
    private static bool AboveRank(MenuContext ctx, BattleContext bc, int id, ulong inventory)
    {
        // The weapon rank gives a skill index and a required length; an index past the unit's
        // skill ranks counts as not above.
        if (ItemBox.WeaponRank(ctx, bc, id) is not var (colour, length)
            || RosterWords.RecordOfInventory(ctx, bc, inventory) is not { } record
            || UnitRecord.SkillRanksAt(bc, record) is not { Count: var n }
                ranks || colour >= n)
            return false;
        // Integer halving: a rank of 9 becomes 4, so a length of 5 is above it.
        return length > ranks[colour] / 2;
    }

    /// <summary>The player's gold with its unit name, as "You have 120,000 G".</summary>
    internal static string YouHave(MenuContext ctx)
    {
        var rule = ctx.Layout.Money;
        // Gives null when the money rule is missing, its address does not resolve, the gold read
        // fails or the unit text is missing.
        if (rule?.Gold.TryResolve(ctx.Mem, ctx.MainBase, out var a) != true
            || ctx.U32(a) is not { } gold
            || ctx.Msg(rule.Unit) is not { } unit)
            return null;
        return FormattableString.Invariant($"You have {gold:N0} {unit}");
    }

    /// <summary>The pieces of one item row, for its panel.</summary>
    private sealed record Parts(string Name, string Price, string Limited,
        string Unavailable, bool Equipped, string Uses, string Stats, string Description,
        ulong? Inventory, string Stars = null, string Money = null);

    /// <summary>The row of the item a unit panel points at: name, uses, equipped and the person.</summary>
    internal static MenuView PanelItem(MenuContext ctx, UiWidget w, WidgetClass c) =>
        PanelItemRow(ctx, w, c)?.Item1;

    internal static Panel PanelItemPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var row = PanelItemRow(ctx, w, c);
        if (row is null)
            return null;
        var (view, parts) = row.Value;
        return InfoBuffers.PanelOf($"{view.Key}:{view.Position}",
            ItemBuffer(parts), parts.Inventory is { } inv && ctx.BattleCtx() is { } bc
                ? RosterWords.UnitBuffer(ctx, bc, inv) : null);
    }

    private static (MenuView, Parts)? PanelItemRow(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        var data = ctx.Layout.ItemData;
        if (data is null || ctx.ListState(w.Address) is not var (index, ids)
            || index < 0 || index >= ids.Count)
            return default;
        // The first unit panel with both pointers readable decides the result. If its item pointer
        // is bad, null is returned without trying other panels.
        foreach (var o in ctx.Widgets)
        {
            if (o.Class != f["unitPanel"]
                || !ctx.Mem.TryReadPointer(o.Address + f["item"], out var item)
                || !ctx.Mem.TryReadPointer(o.Address + f["inventory"], out var inv))
                continue;
            // With 6 slots and stride 8, the item must lie within the 48 bytes from inv and sit at
            // a multiple of 8 from it.
            if (item < inv || item >= (ulong)((long)inv + f.Int("slots") * (long)f["slotStride"])
                || (item - inv) % f["slotStride"] != 0)
                return default;
            // 0xFFFF marks an empty slot, so no row is given for it.
            if (ctx.U16(item) is not {} id || id == 0xFFFF
                || ctx.U8(item + f["uses"]) is not {} used)
                return default;
            int? person = ctx.U16(inv + f["person"]) is { } p ? p : null;
            string who = person is { } q ? ctx.PersonName(q) : null;
            string name = data.Name(ctx, id) ?? $"Item {id}";
            string usesText = ItemBox.Uses(data.MaxUses(ctx, id), used);
            // One-based slot number: an item 16 bytes past inv with stride 8 is slot 3, compared
            // below with the equipped marks.
            int roster = (int)((item - inv) / f["slotStride"]) + 1;
            // Both marks are checked only when the equippedWeapon field exists.
            bool equipped = f.Has("equippedWeapon")
                && (ctx.U16(inv + f["equippedWeapon"]) == roster
                    || ctx.U16(inv + f["equippedItem"]) == roster);
            string bits = ctx.BattleCtx() is { } bc ? ItemBox.Stats(ctx, bc, id) : null;
            string info = usesText is null && bits is null ? null
                : string.Join(", ", new[] { usesText, bits }.Where(x => x is not null));
            string desc = data.Description(ctx, id);
            var view = new MenuView(
                $"panelItem:{w.Address:X}:{person}",
                MenuView.Join(who, c.Help == HelpRole.Title ? ctx.HelpText() : null),
                equipped ? name + ", equipped" : name,
                MenuView.Join(info, desc)) { Position = index, Place = (index, ids.Count) };
            return (view, new Parts(name, null, null, null, equipped, usesText, bits, desc,
                inv));
        }
        return default;
    }

    /// <summary>The unit whose inventory the list shows: its held items with their uses and
    /// slots, its person, its equipped slots and the inventory's address.</summary>
    private static (
            System.Collections.Generic.List<(int Id, int Uses, int Index)> Held,
            int? Person, int[] EquippedIndex, ulong Inventory)?
        Unit(MenuContext ctx, WidgetClass c)
    {
        var f = c.Fields;
        // Unit panels are searched first, then the optional holders. The first widget of the
        // listed class with a nonzero inventory pointer supplies the unit.
        var pool = new System.Collections.Generic.List<(ulong, ulong)>
        {
            (f["unitPanel"], f["inventory"]),
        };
        if (f.Has("unitHolder"))
            pool.Add((f["unitHolder"], f["holderInventory"]));
        foreach (var (cls, offset) in pool)
        {
            foreach (var w in ctx.Widgets)
            {
                if (w.Class != cls
                    || !ctx.Mem.TryReadPointer(w.Address + offset, out var inv) || inv == 0)
                    continue;
                var held = new System.Collections.Generic.List<(int, int, int)>();
                for (int i = 0; i < f.Int("slots"); i++)
                {
                    ulong slot = inv + (ulong)i * f["slotStride"];
                    // One failed read drops the whole unit rather than skipping the slot.
                    if (ctx.U16(slot) is not {} item || ctx.U8(slot + f["uses"]) is not {} used)
                        return null;
                    if (item != 0xFFFF)
                        held.Add((item, used, i));
                }
                // Missing fields are skipped, so the array holds zero to two marks, with -1 where
                // a read fails.
                var marks = new[] { "equippedWeapon", "equippedItem" }.Where(f.Has)
                    .Select(n => ctx.U16(inv + f[n]) is { } m ? (int)m : -1).ToArray();
                // The person is null when its read fails.
                return (held, ctx.U16(inv + f["person"]) is { } u ? (int)u : null, marks, inv);
            }
        }
        return null;
    }
}
