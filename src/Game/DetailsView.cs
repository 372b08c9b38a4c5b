using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>
/// A unit's details: the item rows of its inventory with the box beside them, and the lines the
/// unit screens share (an inventory row, a spell's uses, the combat arts and abilities).
/// </summary>
internal static class DetailsView
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>
    /// One inventory row: the item's name, "equipped" when it is, and its uses ("3 of 40 uses";
    /// none for equipment). <paramref name="inventory"/> is the first slot's address. An empty
    /// slot is null, or "Empty" when <paramref name="empty"/> asks for every row to speak.
    /// </summary>
    internal static string? Row(MenuContext ctx, BattleContext bc, ulong inventory, int row, bool equipped, bool empty)
    {
        var box = bc.Layout.Inventory;
        if (row < 0 || row >= box.Slots) return null;
        ulong slot = inventory + (ulong)row * box.Stride;
        if (ctx.U16(slot) is not { } id) return null;
        if (id is 0 or 0xFFFF) return empty ? "Empty" : null;
        if (ctx.U8(slot + box.Uses) is not { } uses || ItemBox.Name(ctx, id) is not { } name) return null;
        // Equipment keeps a value in its uses byte too; its range tells it apart, as in RosterWords.
        var range = ctx.Layout.ItemData?.RangeOf(id);
        string? used = range is not null && range.From == (bc.Layout.Numbers?.Int("equipmentFrom") ?? 600)
            ? null : ItemBox.Uses(ctx.Layout.ItemData?.MaxUses(ctx, id), uses);
        return string.Join(", ", new[] { name, equipped ? "equipped" : null, used }.Where(p => p is not null));
    }

    /// <summary>A battle unit's uses of one of its spells, against the full count it may hold.</summary>
    internal static string? SpellUses(MenuContext ctx, BattleContext bc, BattleUnit u, int spell)
    {
        if (u.Flags == 0 || BattleReader.RecordOfSlot(ctx.Mem, ctx.MainBase, bc.Layout, u.Slot) is not { } record) return null;
        // A spell the record does not list has no uses to give.
        return RosterWords.Spells(ctx, bc, record).Where(s => s.Id == spell).Select(s => (int?)s.Uses).FirstOrDefault()
            is { } uses ? RosterWords.SpellUses(ctx, bc, record, spell, uses) : null;
    }

    /// <summary>
    /// The combat arts the record has equipped, labelled; with <paramref name="learned"/> the
    /// arts its class brings follow them.
    /// </summary>
    internal static string? Arts(MenuContext ctx, WidgetClass c, ulong record, bool learned)
    {
        if (ctx.Layout.Abilities is not { } r || UnitAbilities.EquippedArts(ctx, r, record) is not { } equipped) return null;
        int none = r.Record.Int("artCount");
        var ids = equipped.Where(a => a < none).ToList();
        if (learned && UnitAbilities.Arts(ctx, r, record) is var (forClass, _))
            ids.AddRange(forClass.Where(a => !ids.Contains(a)));
        var names = ids.Select(a => ctx.Msg(r.Text("artNames").Plus(a))).Where(n => n is not null).ToList();
        return names.Count == 0 || ctx.Msg(ctx.Layout.Text("artsLabel")) is not { } label
            ? null : $"{label}: {string.Join(", ", names)}";
    }

    /// <summary>The record's abilities, labelled: its personal one, its class's, then those it has equipped.</summary>
    internal static string? Abilities(MenuContext ctx, WidgetClass c, ulong record, int cls)
    {
        if (ctx.Layout.Abilities is not { } r) return null;
        int none = r.Record.Int("noAbility");
        var ids = new List<int>();
        if (UnitAbilities.Personal(ctx, r, record) is { } personal) ids.Add(personal);
        ids.AddRange(UnitAbilities.ClassAbilities(ctx, r, cls) ?? []);
        ids.AddRange(UnitAbilities.Equipped(ctx, r, record) ?? []);
        var names = ids.Where(a => a != none).Distinct().Select(a => ctx.Msg(r.Text("names").Plus(a)))
            .Where(n => n is not null).ToList();
        return names.Count == 0 || ctx.Msg(ctx.Layout.Text("abilitiesLabel")) is not { } label
            ? null : $"{label}: {string.Join(", ", names)}";
    }

    /// <summary>
    /// The details page's row: the list's ids are 1-based inventory slots, or spells from
    /// magicFrom; the panel window (class at panel) holds the inventory pointer at inventory.
    /// </summary>
    private static (MenuView View, int Item)? Read(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (ctx.BattleCtx() is not { } bc || ctx.ListState(w.Address) is not var (cur, ids) || cur < 0 || cur >= ids.Count
            || ctx.Widgets.FirstOrDefault(o => o.Class == f["panel"]) is not { Address: not 0 } panel
            || !ctx.Mem.TryReadPointer(panel.Address + f["inventory"], out var inv)) return null;
        int id = ids[cur];
        var owner = Roster.RecordOfInventory(bc, inv) is { } rec && Roster.Person(bc, rec) is { } p ? bc.PersonName(p) : null;
        string? help = c.Help == HelpRole.Title ? ctx.HelpText() : null;
        string key = $"details:{w.Address:X}:{inv:X}";
        if (id >= f.Int("magicFrom"))
        {
            // A spell row: its name and uses from the unit the inventory belongs to.
            int spell = id - f.Int("magicFrom");
            if (ctx.Layout.Fields is not { } fields
                || ctx.Msg(fields.SpellNames.Plus(fields.SpellFrom + spell)) is not { } name) return null;
            string? uses = RosterWords.RecordOfInventory(ctx, bc, inv) is { } r
                && RosterWords.Spells(ctx, bc, r).Where(s => s.Id == spell).Select(s => (int?)s.Uses).FirstOrDefault() is { } u
                ? RosterWords.SpellUses(ctx, bc, r, spell, u) : null;
            int item = fields.SpellFrom + spell;
            return (new MenuView(key, MenuView.Join(owner, help), uses is null ? name : name + ", " + uses, Box(ctx, bc, item))
                { Position = cur, Place = (cur, ids.Count) }, item);
        }
        int slot = id - 1;
        // Equipped fields hold the 1-based slot, as the trade screen reads them.
        bool equipped = f.Has("equippedWeapon") && (ctx.U16(inv + f["equippedWeapon"]) == id
            || ctx.U16(inv + f["equippedItem"]) == id);
        if (slot < 0 || Row(ctx, bc, inv, slot, equipped, true) is not { } row
            || ctx.U16(inv + (ulong)slot * bc.Layout.Inventory.Stride) is not { } held) return null;
        return (new MenuView(key, MenuView.Join(owner, help), row, Box(ctx, bc, held))
            { Position = cur, Place = (cur, ids.Count) }, held);
    }

    /// The item's numbers and description, as the item box gives them.
    private static string? Box(MenuContext ctx, BattleContext bc, int item) =>
        item is 0 or 0xFFFF ? null
        : MenuView.Join(ItemBox.Stats(ctx, bc, item),
            ctx.Layout.Fields is { } r && item >= r.SpellFrom ? ctx.Msg(r.SpellDescriptions.Plus(item))
                : ctx.Layout.ItemData?.Description(ctx, item));

    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c) => Read(ctx, w, c)?.View;

    /// The row as a panel, with the owner's own buffer after it.
    internal static Panel? Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Read(ctx, w, c) is not var (view, _)) return null;
        var row = InfoBuffers.FromRow(view);
        var unit = ctx.BattleCtx() is { } bc && ctx.Widgets.FirstOrDefault(o => o.Class == c.Fields["panel"]) is { Address: not 0 } p
            && ctx.Mem.TryReadPointer(p.Address + c.Fields["inventory"], out var inv)
            ? RosterWords.UnitBuffer(ctx, bc, inv) : null;
        return InfoBuffers.PanelOf(string.Create(C, $"details:{w.Address:X}:{view.Position}"),
            (row?.Buffers ?? []).Append(unit).ToArray()!);
    }
}
