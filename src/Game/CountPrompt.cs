/*
 * Reads the game's quantity box from memory into a spoken menu view or an information panel. Both
 * read the question through a pointer field, the count and the item name, and both use Amount,
 * which adds a total price only when the price is positive. View gives null when any field cannot
 * be read.
 */
using System.Globalization;
using FE3HAccess.Core;

namespace FE3HAccess.Game;

/// <summary>The “how many?” box.</summary>
internal static class CountPrompt
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    internal static MenuView View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        string? text = ctx.Mem.TryReadPointer(w.Address + f["questionAt"], out ulong question) && question != 0
            ? ctx.Text(question) : null;
        // A count outside 0 to 999 is treated as no readable box.
        if (text is null || ctx.I32(w.Address + f["countAt"]) is not { } count
            || count < 0 || count > 999
            || ctx.I32(w.Address + f["focusAt"]) is not { } focus)
            return null!;

        string? item = ItemName(ctx, c, w);
        string amount = Amount(ctx, w, c, count);
        string id = $"count:{w.Address:X}";
        // A nonzero focus gives the count alone, with Position carrying the count itself.
        if (focus != 0)
            return new(id, MenuView.Join(text, item), amount)
            {
                Position = count,
            };

        // Otherwise the focused row is list index plus column, read from a table of 8-byte text
        // pointers; index 1 and column 2 read the entry at rowTexts plus 24.
        if (ctx.ListState(w.Address) is not ({ } index, var lines)
            || ctx.I32(w.Address + ctx.Layout.List["column"]) is not { } column
            || index < 0 || column < 0 || index + column >= lines.Count
            || !ctx.Mem.TryReadPointer(w.Address + f["rowTexts"] + (ulong)(index + column) * 8,
                out ulong at) || at == 0
            || ctx.Text(at) is not { } talk)
            return null!;
        // Row positions start at 1000, above the largest allowed count, so they never equal a
        // count position.
        return new(id, MenuView.Join(text, item), talk, amount)
        {
            Position = 1000 + index + column,
            Place = (index + column, lines.Count),
        };
    }

    /// <summary>The item’s name, or nothing when the slot holds no item the game
    /// can name.</summary>
    private static string? ItemName(MenuContext ctx, WidgetClass c, UiWidget w)
    {
        Fields f = c.Fields;
        if (ctx.I32(w.Address + f["itemAt"]) is not { } item || item < 0)
            return null;
        if (ctx.Layout.ItemData?.Name(ctx, item) is { } name)
            return name;
        // Without item data, the number is tried against the food range, then the gift range, and
        // names the item by its offset into that message table.
        if (item >= f.Int("foodFrom") && item <= f.Int("foodTo"))
            return ctx.Msg(c.Texts["foodNames"].Plus(item));
        return item >= f.Int("giftFrom") && item <= f.Int("giftTo")
            ? ctx.Msg(c.Texts["giftNames"].Plus(item)) : null;
    }

    /// <summary>The count, with the total price alongside when the box has a
    /// price. A box with no price says the number and nothing else.</summary>
    private static string Amount(MenuContext ctx, UiWidget w, WidgetClass c, int count)
    {
        string number = count.ToString(C);
        MsgRef unit = MenuReader.RenownShown(ctx) ? c.Texts["pts"] : c.Texts["gold"];
        // The product is taken as long so a large price times count cannot overflow; price 1200
        // and count 3 give 3600, written with grouping as 3,600.
        return ctx.I32(w.Address + c.Fields["priceAt"]) is { } price and > 0
                && ctx.Msg(c.Texts["total"]) is { } total && ctx.Msg(unit) is { } gold
            ? string.Create(C, $"{number}, {total} {(long)price * count:N0} {gold}")
            : number;
    }

    /// <summary>The count box as an information panel: the question, the item,
    /// the amount, the limit and what is held.</summary>
    internal static Panel Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        string? text = ctx.Mem.TryReadPointer(w.Address + f["questionAt"], out ulong question) && question != 0
            ? ctx.Text(question) : null;
        if (text is null || ctx.I32(w.Address + f["countAt"]) is not { } count)
            return null!;
        string? item = ItemName(ctx, c, w);
        string? limit = ctx.I32(w.Address + f["maxAt"]) is { } max and > 0
            ? string.Create(C, $"Up to {max}") : null;
        // What is held is added only for a priced box while renown is not shown.
        string held = ctx.I32(w.Address + c.Fields["priceAt"]) is { } price and > 0
            && !MenuReader.RenownShown(ctx) ? ShopList.YouHave(ctx) : null!;
        return InfoBuffers.PanelOf($"count:{w.Address:X}", InfoBuffers.Of(text,
            item, Amount(ctx, w, c, count), limit, held));
    }
}
