using System.Linq;

namespace FE3HAccess.Game;

// The Storehouse screens: a tabbed list of stored items. The focused row
// reads the item box's name, stars and uses, then its price (or renown
// cost) and description.
internal static class StorehouseView
{
	private static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

	internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
	{
		var f = c.Fields;
		if (ctx.U8(w.Address + ctx.Layout.List["active"]) != 1
			|| ctx.I32(w.Address + f["tab"]) is not { } tab
			|| tab < 0 || tab >= f.Int("tabCount")
			|| ctx.I32(w.Address + ctx.Layout.List["cursor"]) is not { } cursor
			|| ctx.U16(w.Address + ctx.Layout.List["idCount"]) is not { } count)
			return null;

		var page = ctx.Msg(c.Tabs?.For(tab));
		// Tabs are zero-based in memory but spoken from one, e.g. tab 2 of 5 is read as "3 of 5".
		var position = page is null ? null : string.Create(C, $"{page}, {tab + 1} of {f.Int("tabCount")}");
		var title = MenuView.Join(Title(ctx, c), position,
			c.Help is HelpRole.Title ? ctx.HelpText() : null);
		var id = $"storehouse:{w.Address:X}:{tab}";
		// An empty tab still yields a view so the tab change is announced; the cursor is not
		// checked in that case.
		if (count == 0) return new MenuView(id, title, "Empty");
		if (cursor < 0 || cursor >= count) return null;
		if (Box(ctx, c) is not { } box)
			return null;
		return new MenuView(id, title, box.Label, box.Detail) { Position = cursor, Place = (cursor, count) };
	}

	// The focused item's box: name, stars and uses form the label; the
	// price (or renown cost) and the description form the detail.
	private static (string Name, string Label, string? Detail)? Box(MenuContext ctx, WidgetClass c)
	{
		var f = c.Fields;
		// A default widget has address 0, which is how the check below detects that no item box is
		// on screen.
		var box = ctx.Widgets.FirstOrDefault(o => o.Class == f["box"]);
		if (box.Address == 0
			|| !ctx.Mem.TryReadPointer(box.Address + f["nameAt"], out var np) || np == 0
			|| ctx.Text(np, 1024) is not { } name)
			return null;
		var description = ctx.Mem.TryReadPointer(box.Address + f["descriptionAt"], out var dp) && dp != 0
			? ctx.Text(dp, 1024) : null;
		// The stored value is zero-based, so 0 reads "1 star" and 4 reads "5 stars"; anything
		// outside 0 to 4 leaves the stars out.
		var stars = ctx.I32(box.Address + f["starsAt"]) is { } s && s is >= 0 and < 5
			? s == 0 ? "1 star" : string.Create(C, $"{s + 1} stars")
			: null;
		var uses = ctx.I32(box.Address + f["totalAt"]) is { } total && total >= 0
			&& ctx.Msg(c.Texts["total"]) is { } totalWord
			? string.Create(C, $"{totalWord} {total}")
			: null;
		// While renown is shown, the renown cost takes the gold price's place.
		string? cost;
		if (!MenuReader.RenownShown(ctx))
			cost = ctx.I32(box.Address + f["priceAt"]) is { } price && price > 0
				&& ctx.Msg(c.Texts["price"]) is { } priceWord
				&& ctx.Msg(c.Texts["gold"]) is { } goldWord
				? string.Create(C, $"{priceWord} {price:N0} {goldWord}")
				: null;
		else
			cost = ctx.I32(box.Address + f["renownAt"]) is { } pts && pts >= 0
				&& ctx.Msg(c.Texts["pts"]) is { } ptsWord
				? string.Create(C, $"{pts:N0} {ptsWord}")
				: null;
		// Missing stars or uses are dropped so no empty entries appear between commas.
		var label = string.Join(", ", new[] { name, stars, uses }.Where(x => x != null));
		return (name, label, MenuView.Join(cost, description));
	}

	private static string? Title(MenuContext ctx, WidgetClass c)
	{
		var banner = MenuReader.RenownShown(ctx)
			? AbyssScreens.BannerTitle(ctx, c.Fields["banner"], c.Fields["bannerUi"], c.Fields["bannerDlc"])
			: null;
		return banner ?? ctx.Msg(c.Title);
	}
}
