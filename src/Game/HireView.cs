/*
 * Builds the spoken text for the battalion hire, dismissal and replenish menus from list state,
 * battalion records and rate tables read out of game memory. View serves both the hire and
 * dismissal lists and tells them apart by the current help text; dismissal rows go through Own,
 * and hire rows through Price. Replenish calls ReplenishRow once for the cursor row and again for
 * every row to count the checked ones and total their cost. Record does the table scans behind
 * Price and Refund. A failed essential read makes a method return null, while a missing optional
 * label is only dropped from the joined text.
 */
using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>The hire and dismissal lists and the replenish list. Each one describes
/// the battalion under the cursor: its gambit, rank, price or refund, endurance and
/// bonuses.</summary>
internal static class HireView
{
    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.Layout.Battalions is not { } r) return null;
        // The row is the cursor position and sels maps each row to a battalion index, so the row
        // is bounds-checked before it is used as an index.
        if (ctx.ListState(w.Address) is not ({ } row, { } sels) || row < 0 || row >= sels.Count) return null;

        int i = sels[row];
        var bat = r.Battalion;
        int stride = bat.Int("stride");
        // Battalion i's record is stride bytes starting at i * stride from the resolved table; the
        // record, the table address and the name must all resolve.
        if (i >= bat.Int("count") || !r.Data.TryResolve(ctx.Mem, ctx.MainBase, out ulong t)
            || ctx.Bytes(t + (ulong)(i * stride), stride) is not { } data
            || ctx.Msg(r.Text("names").Plus(i)) is not { } name)
            return null;

        var f = c.Fields;
        string? help = ctx.HelpText();
        // The help text tells the hire list from the dismissal list.
        bool hire = help != null && help == ctx.Msg(new MsgRef(f.Int("hireHelpTable"), f.Int("hireHelpEntry")));
        // Without a dismissHelpEntry field, any help text other than the hire one counts as
        // dismissal; with it, help text matching neither entry gives no view.
        if (!hire && f.Has("dismissHelpEntry") && help != ctx.Msg(new MsgRef(f.Int("hireHelpTable"), f.Int("dismissHelpEntry"))))
            return null;

        if (!hire)
        {
            string? head = c.Help == HelpRole.Title ? help : null;
            // The row's owned record comes first because it carries level, experience and owner.
            if (Own(ctx, c, r, row) is var (ownText, ownInfo))
                return new MenuView("hire:" + w.Address.ToString("X") + ":own", head, ownText, ownInfo)
                    { Position = row, Place = (row, sels.Count) };
            // Without the row's own record, give the battalion's name and description.
            return new MenuView("hire:" + w.Address.ToString("X") + ":own", head, name,
                    ctx.Msg(r.Text("descriptions").Plus(i)))
                { Position = row, Place = (row, sels.Count) };
        }

        // A gambit offset past the end of the record gives -1, which yields no gambit name below
        // and is passed on as is to GambitBox.
        int gambit = f.Int("gambit") < data.Length ? data[f.Int("gambit")] : -1;
        string? g = gambit >= 0 && gambit < r.Gambit.Int("count") ? ctx.Msg(r.Text("gambitNames").Plus(gambit)) : null;
        // The rank byte indexes the ranks text table, and the rank is spoken only when both it and
        // the authority label resolve.
        string? rank = ctx.Msg(r.Text("ranks").Plus(data[bat.Int("rank")])) is { } rk
                     && ctx.Msg(r.Text("authority")) is { } au ? au + " " + rk : null;
        // Invariant N0 grouping turns a price of 1500 into "1,500" followed by the gold unit text.
        string? price = Price(ctx, c, i) is { } v && ctx.Layout.ItemData?.Gold is { } gold && ctx.Msg(gold) is { } unit
            ? v.ToString("N0", C) + " " + unit : null;
        string text = string.Join(", ", new[] { name, g, rank, price }.Where(s => s != null));

        // Little-endian 16-bit value: bytes 0x2C then 0x01 give 300.
        int endure = data[bat.Int("endurance")] | (data[bat.Int("endurance") + 1] << 8);
        string? endurance = ctx.Msg(r.Text("endurance")) is { } lb ? lb + " " + endure : null;

        // Bonuses are read at level 1 here, while the dismissal view passes the owned battalion's
        // level.
        string info = MenuView.Join(new[] { ctx.Msg(r.Text("descriptions").Plus(i)), endurance,
                              BattalionsView.Bonuses(ctx, r, data, 1), BattalionsView.GambitBox(ctx, r, gambit) });
        return new MenuView("hire:" + w.Address.ToString("X") + ":hire",
                c.Help == HelpRole.Title ? help : null, text, info)
            { Position = row, Place = (row, sels.Count) };
    }

    /// <summary>The dismissal list's own name and info for one row, read from the
    /// class's own row pointers.</summary>
    /// <returns>null when the row has no record yet.</returns>
    private static (string Text, string Info)? Own(MenuContext ctx, WidgetClass c, BattalionRule r, int row)
    {
        var f = c.Fields;
        var list = f.Has("ownRows") ? ctx.Widgets.FirstOrDefault(o => o.Class == f["ownRows"]) : default;
        // The row pointers are 8 bytes apart. With no ownRows field or no matching widget, the
        // default widget has address 0 and the method returns null.
        if (list.Address == 0 || !ctx.Mem.TryReadPointer(list.Address + f["ownRowsAt"] + (ulong)row * 8, out ulong sub)
            || sub == 0 || BattalionsView.ReadOwned(ctx, r, sub) is not { } own)
            return null;

        string rank = BattalionsView.Labeled(ctx, r, "authority", ctx.Msg(r.Text("ranks").Plus(own.Data[r.Battalion.Int("rank")])));
        string? assigned = own.Owner != r.Entry.Int("noOwner") && ctx.PersonName(own.Owner) is { } who
            && ctx.Msg(r.Text("assigned")) is { } na ? na + ": " + who : null;
        // A missing refund is read as 0, provided the gold unit text exists.
        string? refund = ctx.Layout.ItemData?.Gold is { } g && ctx.Msg(g) is { } u
            ? (Refund(ctx, c, own.Battalion) ?? 0).ToString("N0", C) + " " + u : null;
        string text = string.Join(", ", new[] { own.Name, BattalionsView.Labeled(ctx, r, "lv", own.Level.ToString(C)),
                                                BattalionsView.Labeled(ctx, r, "exp", own.Exp), rank, assigned, refund }.Where(s => s != null));

        string info = MenuView.Join(new[] { BattalionsView.Labeled(ctx, r, "endurance", $"{own.Endurance} of {own.Max}"),
                              ctx.Msg(r.Text("descriptions").Plus(own.Battalion)),
                              BattalionsView.Bonuses(ctx, r, own.Data, own.Level),
                              BattalionsView.GambitBox(ctx, r, own.Gambit) });
        return (text, info);
    }

    /// <summary>replenish: the battalion under the cursor, how many are checked and
    /// what the checked ones cost together, and which tab the list is on.</summary>
    internal static MenuView? Replenish(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (ctx.Layout.Battalions is not { } r) return null;
        if (ctx.ListState(w.Address) is not ({ } row, { } sels) || row < 0 || row >= sels.Count) return null;
        // The cursor row must have a readable entry pointer and check byte.
        if (ReplenishRow(ctx, w, c, r, row) is not var (own, ticked, need)) return null;

        string? gold = ctx.Layout.ItemData?.Gold is { } gr ? ctx.Msg(gr) : null;
        string? assigned = own.Owner != r.Entry.Int("noOwner") && ctx.PersonName(own.Owner) is { } who
            && ctx.Msg(r.Text("assigned")) is { } na ? na + ": " + who : null;
        string? cost = need is { } price && gold != null && c.Texts.TryGetValue("cost", out var pk)
            && ctx.Msg(pk) is { } p ? p + " " + price.ToString("N0", C) + " " + gold : null;
        string one = string.Join(", ", new[] { own.Name, ticked ? "checked" : null,
                                               BattalionsView.Labeled(ctx, r, "endurance", $"{own.Endurance} of {own.Max}"),
                                               BattalionsView.Labeled(ctx, r, "lv", own.Level.ToString(C)),
                                               BattalionsView.Labeled(ctx, r, "exp", own.Exp),
                                               assigned, cost }.Where(s => s != null));

        // The place is spoken only for a tab inside tabCount: tab 1 of 3 reads as its name, then
        // "2 of 3".
        int? tab = ctx.I32(w.Address + f["tab"]);
        string? place = tab is { } t && t >= 0 && t < f.Int("tabCount")
                    && c.Texts.TryGetValue("tabs", out var tl) && ctx.Msg(tl.Plus(t)) is { } tn
            ? tn + ", " + (t + 1) + " of " + f.Int("tabCount") : null;

        int ticks = 0, total = 0;
        bool paid = true;
        for (int j = 0; j < sels.Count; j++)
        {
            if (ReplenishRow(ctx, w, c, r, j) is not (_, var tk, var fee)) continue;
            int? owner = ctx.I32(w.Address + f["rows"] + (ulong)j * f["rowStride"] + f["owner"]);
            // On tab 0, a checked row whose owner is unreadable or outside 0..ownerMax is left out
            // of the count; on other tabs every checked row counts.
            if (!tk || tab == 0 && (owner is not { } o || o < 0 || o > f.Int("ownerMax"))) continue;
            ticks++;
            // One counted row with no rate clears paid, so the total is left out rather than given
            // short.
            if (fee is { } add) total += add; else paid = false;
        }

        // The count and total are given only when the tab could be read.
        string? acts = tab.HasValue && c.Texts.TryGetValue("toReplenish", out var al)
            && ctx.Msg(al) is { } act
            ? MenuView.Join(new[] { act + " " + ticks + " of " + sels.Count,
                paid && gold != null && c.Texts.TryGetValue("totalCost", out var tc) && ctx.Msg(tc) is { } pay
                    ? pay + " " + total.ToString("N0", C) + " " + gold : null })
            : null;
        // The tab is part of the id, so switching tabs gives a new view id even on the same row.
        string id = "replenish:" + w.Address.ToString("X") + ":" + tab;
        string info = MenuView.Join(new[] { c.Help == HelpRole.Title ? ctx.HelpText() : null, place });
        // While the button is focused it is read instead of the row.
        if (f.Has("onButton") && ctx.U8(w.Address + f["onButton"]) is { } on && on != 0
            && c.Texts.TryGetValue("button", out var bk) && ctx.Msg(bk) is { } button)
            return new MenuView(id, info, button, acts) { Position = -1 };
        return new MenuView(id, info, one, acts) { Position = row, Place = (row, sels.Count) };
    }

    /// <summary>One replenish row: its battalion, whether its check is set, and the
    /// cost to fill its endurance, which is null when there is no rate for its rank.</summary>
    private static (BattalionsView.Owned Battalion, bool Ticked, int? Need)? ReplenishRow(
        MenuContext ctx, UiWidget w, WidgetClass c, BattalionRule r, int row)
    {
        var f = c.Fields;
        // Each row is a fixed-stride block inline in the widget, starting at the rows offset.
        ulong b = w.Address + f["rows"] + (ulong)row * f["rowStride"];
        if (!ctx.Mem.TryReadPointer(b + f["entry"], out ulong e) || e == 0
            || BattalionsView.ReadOwned(ctx, r, e) is not { } own
            || ctx.U8(b + f["check"]) is not { } ticked)
            return null;
        int rank = own.Data[r.Battalion.Int("rank")];
        // The rate table holds one 32-bit rate per rank. Rate 20 with endurance 18 of 30 gives 20
        // * 12 = 240, and full or over-full endurance gives 0.
        int? need = rank < f.Int("rateCount") && c.Table?.TryResolve(ctx.Mem, ctx.MainBase, out ulong rt) == true
                 && ctx.I32(rt + (ulong)rank * 4) is { } rate
            ? rate * Math.Max(0, own.Max - own.Endurance)
            : null;
        return (own, ticked != 0, need);
    }

    /// <summary>The refund for dismissing a battalion, from the widget's table.</summary>
    private static uint? Refund(MenuContext ctx, WidgetClass c, int battalion) => Record(ctx, c, battalion, "refund");

    /// <summary>The price for hiring a battalion, from the widget's table.</summary>
    private static uint? Price(MenuContext ctx, WidgetClass c, int battalion) => Record(ctx, c, battalion, "price");

    private static uint? Record(MenuContext ctx, WidgetClass c, int battalion, string field)
    {
        var f = c.Fields;
        int stride = f.Int("stride"), count = f.Int("count");
        // The table is read whole, count * stride bytes, and then scanned in memory.
        if (c.Table is not { } rates || !rates.TryResolve(ctx.Mem, ctx.MainBase, out ulong t)
            || ctx.Bytes(t, stride * count) is not { } d)
            return null;
        for (int i = 0; i < count; i++)
        {
            int o = i * stride;
            // Entries with a zero price are skipped. The battalion id is a little-endian 16-bit
            // value, and the first matching entry supplies the requested field.
            if (BitConverter.ToUInt32(d, o + f.Int("price")) != 0
                && (d[o + f.Int("battalion")] | (d[o + f.Int("battalion") + 1] << 8)) == battalion)
                return BitConverter.ToUInt32(d, o + f.Int(field));
        }
        // No matching entry means no price or refund.
        return null;
    }

    /// <summary>
    /// The invariant culture keeps number grouping the same whatever the system locale is.
    /// </summary>
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;
}
