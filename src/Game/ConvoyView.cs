using System;
using System.Globalization;
using System.Linq;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// The convoy list: the item under the cursor, its uses, and where it is kept.
internal static class ConvoyView
{
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        ulong table;
        // Any unreadable field, an inactive panel, or a count or tab outside its range means this
        // is not a convoy to read.
        if (ctx.Widgets.FirstOrDefault(o => o.Class == c.Fields["panel"]) is not { Address: not 0ul } panel
            || ctx.U32(panel.Address + c.Fields["active"]) != 1
            || c.Table is not { } chain || !chain.TryResolve(ctx.Mem, ctx.MainBase, out table)
            || ctx.I32(panel.Address + c.Fields["count"]) is not { } count
            || ctx.I32(panel.Address + c.Fields["cursor"]) is not { } cursor
            || ctx.I32(panel.Address + c.Fields["tab"]) is not { } tab
            || count is < 0 or > 1024 || tab is < 0 or > ((1 << 4) - 1)) return null;

        // The panel's top row: a list that can grow below the screen's height scrolls,
        // and the cursor is the row's index within the whole list.
        if (c.Fields.Has("top"))
        {
            if (ctx.I32(panel.Address + c.Fields["top"]) is not { } top || top < 0) return null;
            // Cursor arrives relative to the visible rows; adding top makes it an index into the
            // whole list.
            cursor += top;
        }

        int scan = c.Fields.Int("scan");
        string? title = ctx.Msg(c.Title), page = ctx.Msg(c.Items?.For(tab));
        string place = $"convoy:{w.Address:X}";

        // An empty list has no rows to read.
        if (count == 0)
            return new MenuView(place, title, "Empty", Detail: null) { Page = page };   // Empty is an answer, not a failure.

        // A cursor outside the list would read a row that isn't there.
        if (cursor < 0 || cursor >= count
            || !ctx.Mem.TryReadPointer(panel.Address + c.Fields["rows"], out var rows)) return null;

        var row = rows + (ulong)cursor * c.Fields["rowStride"];
        if (!ctx.Mem.TryReadPointer(row, out var stored) || !ctx.Mem.TryReadU64(row + 8, out var idb)) return null;

        // The item pointer is either within the table (no idb — a convoy row):
        bool convoy = idb == 0 && stored >= table
            && stored < table + (ulong)(scan * 4L) && (stored - table) % 4 == 0;
        // or within a character's own slot array at idb.
        ulong slotStride = c.Fields["slotStride"];
        // A worn item points at one of the character's slots, on a slotStride boundary within the
        // slot array.
        bool worn = idb != 0 && stored >= idb
            && stored < idb + (ulong)c.Fields.Int("slots") * slotStride && (stored - idb) % slotStride == 0;
        if (!convoy && !worn)
            return null;

        // Each entry holds the item id, its uses, and a recorded count at byte 3; id 0xFFFF ends
        // the table.
        if (ctx.U16(stored) is not { } itemId || itemId == 0xFFFF
            || ctx.U8(stored + 2) is not { } useCount || ctx.U8(stored + 3) is not { } recorded) return null;

        var data = ctx.Layout.ItemData;
        if (data?.Name(ctx, itemId) is not { } name) return null;   // Not one of the game's items: a misread row.
        var found = data.RangeOf(itemId);
        // Items in a range other than the first that starts before itemFrom have no uses spoken.
        string? use = found != null && found.From != data.Ranges[0].From
            && found.From < c.Fields.Int("itemFrom")
            ? null : ItemBox.Uses(data.MaxUses(ctx, itemId), useCount);

        string? holder;
        if (!worn)
        {
            // A convoy row is read by the count it records, for example "3 in the convoy".
            holder = string.Create(C, $"{recorded} in the convoy");
        }
        else if (ctx.U16(idb + c.Fields["personAt"]) is not { } wearer
            || ctx.PersonName(wearer) is not { } named)
            holder = null;
        else holder = "held by " + named;
        // A worn item whose holder can't be named is treated as a misread row.
        if (holder is null) return null;

        return new MenuView(place, title,
            string.Join(", ", new[] { name, use, holder }.Where(p => p != null)),
            Box(ctx, panel, itemId))
        { Position = cursor, Section = Unit(ctx, w, c.Fields), Page = page, Place = (cursor, count) };
    }

    // How many rows the table holds before its terminator, looking at most at scan rows.
    internal static int? Stored(MenuContext ctx, PointerChain table, int scan)
    {
        if (!table.TryResolve(ctx.Mem, ctx.MainBase, out var address)) return null;
        // Each entry is 4 bytes, so scan entries need scan * 4 bytes read at once.
        if (ctx.Bytes(address, scan * 4) is not { } bytes) return null;
        int stored = 0;
        while (stored < scan && BitConverter.ToUInt16(bytes, stored * 4) != 0xFFFF) stored++;
        return stored;
    }

    // Which unit this box is for, when the class names one; nothing when it can't be read.
    static string? Unit(MenuContext ctx, UiWidget w, Fields f)
    {
        // A zero pointer means the box names no unit.
        if (!f.Has("unit") || !ctx.Mem.TryReadPointer(w.Address + f["unit"], out var unit) || unit == 0) return null;
        if (ctx.U16(unit + f["personAt"]) is not { } person) return null;
        return ctx.PersonName(person);
    }

    static string? Box(MenuContext ctx, UiWidget panel, int item) => ItemBox.Box(ctx, panel, item);
}
