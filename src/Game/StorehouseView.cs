namespace FE3HAccess.Game;

using System.Globalization;

/// <summary>
/// The Storehouse grid: its tabs, the box beneath the cursor (name, stars, gold, description), and the
/// contents state. The grid is class 4E778ED1 (v.0.9.0.48 0C6BFD4D), shared with Item Prep's item list;
/// the mounted page owns the address.
/// </summary>
static class StorehouseView {
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c) {
        Fields f = c.Fields;
        int? active = ctx.U8(w.Address + ctx.Layout.List["active"]);
        if (active != 1) return null;
        int? tab = ctx.I32(w.Address + f["tab"]);
        // The tab must fall within tabCount before it names a tab or reads as "3 of 5" for index
        // 2.
        if (tab is not { } t || t < 0 || t >= f.Int("tabCount")) return null;
        int? pos = ctx.I32(w.Address + ctx.Layout.List["cursor"]);
        if (pos is not { } p) return null;
        ushort? count = ctx.U16(w.Address + ctx.Layout.List["idCount"]);
        if (count is not { } n) return null;

        string? tabText = ctx.Msg(c.Tabs?.For(t));
        string? tabLine = tabText is null ? null : string.Create(C, $"{tabText}, {t + 1} of {f.Int("tabCount")}");
        // Title: the storehouse name and its current tab. Watches never fire for their own first
        // frame, so the reader owns the opening title (v.0.9.0.48 LL_Y2L09IT8).
        string? title = MenuView.Join(Title(ctx, c), tabLine, c.Help == HelpRole.Title ? ctx.HelpText() : null);
        string identity = $"storehouse:{w.Address:X}:{t}";
        // An empty tab is reported before the cursor check, whose range it would always fail.
        if (n == 0) return new MenuView(identity, title, "Empty");
        if (p < 0 || p >= n) return null;
        var box = Box(ctx, c);
        if (box is null) return null;
        return new MenuView(identity, title, box.Value.Text, box.Value.Detail) { Position = p, Place = (p, n) };
    }

    // | The box beneath the cursor: name, stars, price or Renown, description. Names and
    // | descriptions only; the profile's maximum and the auxiliary skill detail stay silent.
    // | v.0.9.0.48 0C6BFD4D
    static (string Name, string Text, string Detail)? Box(MenuContext ctx, WidgetClass c) {
        Fields f = c.Fields;
        UiWidget box = ctx.Widgets.FirstOrDefault(o => o.Class == f["box"]);
        if (box.Address == 0 || !ctx.Mem.TryReadPointer(box.Address + f["nameAt"], out ulong nameAt)
                              || nameAt == 0 || ctx.Text(nameAt, GameText.MaxText) is not { } name) return null;
        string? desc = ctx.Mem.TryReadPointer(box.Address + f["descriptionAt"], out ulong descAt)
                       && descAt != 0 ? ctx.Text(descAt, GameText.MaxText) : null;
        // Stars are stored 0 to 4 and spoken 1 to 5: 0 reads "1 star", 3 reads "4 stars".
        string? stars = ctx.I32(box.Address + f["starsAt"]) is { } s && s is >= 0 and < 5
            ? string.Create(C, $"{s + 1} {(s == 0 ? "star" : "stars")}") : null;
        string? total = ctx.I32(box.Address + f["totalAt"]) is { } tot && tot >= 0
                        && ctx.Msg(c.Texts["total"]) is { } totalLabel
            ? string.Create(C, $"{totalLabel} {tot}") : null;
        // Where Renown shows it replaces the price; a Renown of 0 is spoken, a price of 0 is not.
        // The invariant culture groups 12500 as "12,500".
        string? value = MenuReader.RenownShown(ctx)
            ? ctx.I32(box.Address + f["renownAt"]) is { } r && r >= 0 && ctx.Msg(c.Texts["pts"]) is { } pts
                ? string.Create(C, $"{r:N0} {pts}") : null
            : ctx.I32(box.Address + f["priceAt"]) is { } pr && pr > 0 && ctx.Msg(c.Texts["price"]) is { } price
              && ctx.Msg(c.Texts["gold"]) is { } gold
                ? string.Create(C, $"{price} {pr:N0} {gold}") : null;
        // Text carries name, stars and total, skipping missing parts; value and description go to
        // the detail.
        return (name, string.Join(", ", new[] { name, stars, total }.Where(x => x is not null)), MenuView.Join(value, desc));
    }

    // | The screen's name: the Abyss banner where Renown shows, else the class title (v.0.9.0.48 LL_Y2L09IT8).
    static string? Title(MenuContext ctx, WidgetClass c) {
        Fields f = c.Fields;
        // The banner is tried only where Renown shows, falling back to the class title when it
        // yields null.
        return (MenuReader.RenownShown(ctx)
            ? AbyssScreens.BannerTitle(ctx, f["banner"], f["bannerUi"], f["bannerDlc"]) : null)
            ?? ctx.Msg(c.Title);
    }
}
