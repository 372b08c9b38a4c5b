/*
 * Builds the spoken line and the info panel for the row selected in the forge menu. Read finds the
 * box widget that holds both the shown item and the held item. When the two item ids match, Read
 * describes a repair priced from the shop record; otherwise it describes a forge priced from the
 * recipe table. Read returns the menu view together with three buffers (the held item's stats, the
 * shown item's details, and the price). View keeps only the menu view, while Panel lays out the
 * three buffers.
 */
using System.Buffers.Binary;

namespace FE3HAccess.Game;

/// <summary>
/// The boxes the forge menu draws: a repair when the item stays the same,
/// otherwise the recipe that names the weapon it becomes.
/// </summary>
internal static class ForgeView
{
    /// <summary>
    /// View and Panel each call Read, so each call reads game memory again.
    /// </summary>
    public static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c) =>
        Read(ctx, w, c)?.View;

    public static Panel? Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Read(ctx, w, c) is not { } v) return null;
        // The panel key joins the view key and the selected row, so each row gets its own panel.
        // The price buffer also gets the gold line from ShopList, and OfType drops that line when
        // it is null.
        return InfoBuffers.PanelOf($"{v.View.Key}:{v.View.Position}",
            [v.Detail, v.Stats, v.Price is { } p ? p with { Items = p.Items.Append(ShopList.YouHave(ctx)).OfType<string>().ToList() } : null]);
    }

    private static (MenuView View, InfoBuffer? Detail, InfoBuffer? Stats, InfoBuffer? Price)? Read(
        MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var rule = ctx.Layout.Forge;
        var data = ctx.Layout.ItemData;
        // Read returns null unless the layout has both forge and item data, the widget's list
        // state gives a row d inside its option list, and After finds exactly one source box.
        if (rule is null || data is null
            || ctx.ListState(w.Address) is not (var d, var option) || d < 0 || d >= option.Count
            || After(ctx, rule) is not (var after, var source)) return null;
        var f = rule.Fields;
        // The after pointer holds the shown item id, with that item's maximum uses at +2. The
        // source pointer holds the held item id, with its current uses at the slotUses offset. Ids
        // 0 and 0xffff are treated as empty and give null.
        if (ctx.U16(after) is not { } before
            || ctx.U16(after + 2) is not { } beforeMax
            || ctx.U16(source) is not { } active
            || ctx.U8(source + f["slotUses"]) is not { } activeUses
            || before is 0 or 0xffff || active is 0 or 0xffff
            || data.Name(ctx, before) is not { } name) return null;

        var gold = ctx.Msg(data.Gold) ?? "G";
        var mat = ctx.Msg(rule.Cost);
        var battle = ctx.BattleCtx();
        var target = data.Name(ctx, active);
        var targetStats = target is null ? null : InfoBuffers.Of(target,
            [ItemBox.Uses(data.MaxUses(ctx, active), activeUses),
                .. InfoBuffers.Split(battle is { } b ? ItemBox.Stats(ctx, b, active) : null)]);
        var resources = rule.Resources is { } cr ? ctx.Msg(cr) : null;

        // Matching ids mean the item stays the same, so this row is a repair rather than a recipe.
        if (before == active)
        {
            var buy = data.ShopRecord(ctx, active);
            // The shop record must be longer than the repairAmount index before its bytes are
            // read.
            if (buy is null || buy.Length <= f.Int("repairAmount")) return null;
            var full = BinaryPrimitives.ReadUInt32LittleEndian(buy.AsSpan((int)data.Buy));
            // A repair costs half the full buy price, using integer division; for example, 1001
            // gives 500.
            var repairPrice = mat is null ? null
                : FormattableString.Invariant($"{mat} {full / 2:N0} {gold}");
            var material = Materials(ctx, rule, buy[f.Int("repairMaterial")], buy[f.Int("repairAmount")]);
            var info =
                MenuView.Join(FormattableString.Invariant($"{activeUses} to {beforeMax} uses"),
                    material, repairPrice);
            var v = new MenuView($"forge:{w.Address:X}:repair",
                ctx.Msg(rule.RepairTitle), name, info)
            { Position = d, Place = (d, option.Count) };
            return (v, targetStats, InfoBuffers.Of(name, FormattableString.Invariant($"{beforeMax} of {beforeMax} uses")),
                InfoBuffers.Of(resources, material, repairPrice));
        }

        // For a forge, the option entry is a recipe index into a table of count records, each
        // stride bytes long.
        var recipe = option[d];
        var stride = f.Int("stride");
        if (recipe >= f.Int("count") || !rule.Recipes.TryResolve(ctx.Mem, ctx.MainBase, out var recipes))
            return null;
        var record = ctx.Bytes(recipes + (ulong)(recipe * stride), stride);
        // The record's result id plus weaponFrom must equal the shown item id; for example, result
        // 5 with weaponFrom 100 matches item 105. On any other value, the row and the recipe
        // disagree and Read returns null.
        if (record is null || BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(f.Int("result"))) + f.Int("weaponFrom") != before)
            return null;
        // These stats compare the forged item with the held one.
        var forgeStats = battle is { } bc ? ItemBox.Stats(ctx, bc, before, active) : null;
        var head = string.Join(", ", new[] { FormattableString.Invariant($"{beforeMax} uses"), forgeStats }
            .Where(p => p != null));
        var forgePrice = mat is null ? null
            : FormattableString.Invariant(
                $"{mat} {BinaryPrimitives.ReadInt32LittleEndian(record.AsSpan(f.Int("price"))):N0} {gold}");
        var forgeMaterial = Materials(ctx, rule, record[f.Int("material")], record[f.Int("amount")]);
        var forgeDescription = data.Description(ctx, before);
        var forge = new MenuView($"forge:{w.Address:X}:forge", ctx.Msg(rule.ForgeTitle), name,
            MenuView.Join(head, forgeDescription, forgeMaterial, forgePrice))
        { Position = d, Place = (d, option.Count) };
        return (forge, targetStats,
            InfoBuffers.Of(name, [FormattableString.Invariant($"{beforeMax} uses"), .. InfoBuffers.Split(forgeStats), forgeDescription]),
            InfoBuffers.Of(resources, [forgeMaterial, forgePrice]));
    }

    /// <summary>
    /// After checks every widget of the box class that has a nonzero source pointer. A second such
    /// widget, or a missing or zero after pointer, makes it return null, so only one unambiguous
    /// box is ever used.
    /// </summary>
    private static (ulong After, ulong Source)? After(MenuContext ctx, ForgeRule r)
    {
        var f = r.Fields;
        (ulong After, ulong Source)? result = null;
        foreach (var w in ctx.Widgets)
        {
            if (w.Class != f["box"] || !ctx.Mem.TryReadPointer(w.Address + f["source"], out var s) || s == 0) continue;
            if (result.HasValue || !ctx.Mem.TryReadPointer(w.Address + f["after"], out var a) || a == 0) return null;
            result = (a, s);
        }
        return result;
    }

    /// <summary>The material a forge needs and how much of it is owned.</summary>
    private static string? Materials(MenuContext ctx, ForgeRule r, int material, int amount)
    {
        // An amount of 0 or a material of 0xff means no material is needed. The name comes from
        // the material-name message shifted by the material number.
        if (amount == 0 || material == 0xff || ctx.Msg(r.MaterialNames.Plus(material)) is not { } name)
            return null;
        var needed = FormattableString.Invariant($"{name}: {amount} needed");
        // Owned counts are one byte per material, indexed by material number from the resolved
        // bag. If the bag cannot be read, only the needed amount is returned.
        if (!r.Owned.TryResolve(ctx.Mem, ctx.MainBase, out var bag) || ctx.U8(bag + (uint)material) is not { } owned)
            return needed;
        return FormattableString.Invariant($"{needed}, you have {owned}");
    }
}
