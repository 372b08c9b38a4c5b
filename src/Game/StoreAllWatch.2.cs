namespace FE3HAccess.Game;

// Spoken feedback for the store-all button on the Prepare Units inventory.
// While the storehouse column shows with the cursor on store-all, the unit's
// pouch is remembered; once the column is gone, the items that left the
// pouch are named.
internal sealed class StoreAllWatch
{
	private (int Unit, List<int> Items)? _armed;

	internal void Reset() => _armed = null;

	internal string? Update(MenuContext ctx)
	{
		var prep = ctx.Layout.Prep?.StoreAll;
		if (prep is null || ctx.BattleCtx() is not { } bc) return null;

		// The column is the menu widget carrying the store-all id list.
		var listFields = ctx.Layout.List;
		UiWidget? column = null;
		foreach (var w in ctx.Widgets)
			if (w.Class == prep["menu"] && ctx.U16(w.Address + listFields["idCount"]) is { } c
				&& c == prep.Int("menuIds"))
				column = w;

		if (column is { } col)
		{
			// Re-arm on every pass while the column shows, only when the
			// cursor rests on the store-all row.
			_armed = null;
			// The pouch is taken fresh on each pass, so the snapshot compared later is the one
			// from the last frame the column showed.
			if (ctx.ListState(col.Address) is var (row, ids)
				&& row >= 0 && row < ids.Count && ids[row] == prep.Int("storeAllId")
				&& Unit(ctx, prep) is { } chosen
				&& Roster.Record(bc, chosen) is { } record
				&& Items(ctx, bc, record) is { } pouch)
				_armed = (chosen, pouch);
			return null;
		}

		// Runs only on the first pass after the column closes; disarming here keeps the same
		// change from being announced twice.
		if (_armed is not var (unit, before)) return null;
		_armed = null;
		if (Roster.Record(bc, unit) is not { } rec || Items(ctx, bc, rec) is not { } after)
			return null;

		var sent = new List<int>(before);
		// Removes one occurrence per id, so duplicate items are matched by count: two vulneraries
		// before and one after reports one sent.
		foreach (var id in after) sent.Remove(id);
		// Nothing is spoken when nothing left the pouch, as when the column closes without the
		// action being taken.
		if (sent.Count == 0 || ctx.Layout.ItemData is not { } data) return null;

		return "Sent to the convoy: " + string.Join(", ", sent.Select(
			id => data.Name(ctx, id) ?? $"Item {id}"));
	}

	private static int? Unit(MenuContext ctx, Fields prep)
	{
		foreach (var w in ctx.Widgets)
			if (w.Class == prep["grid"]
				&& ctx.ListState(w.Address) is var (row, ids)
				&& ctx.I32(w.Address + ctx.Layout.List["column"]) is { } col)
			{
				// The grid stores units row by row; with 4 columns, row 2 and column 1 give index
				// 9.
				var index = row * prep.Int("columns") + col;
				return index < 0 || index >= ids.Count ? null : ids[index];
			}
		return null;
	}

	private static List<int>? Items(MenuContext ctx, BattleContext bc, ulong record)
	{
		var inv = bc.Layout.Inventory;
		var items = new List<int>();
		for (var i = 0; i < inv.Slots; i++)
		{
			// One unreadable slot drops the whole pouch rather than returning a partial list,
			// which would look like items were sent.
			if (ctx.U16(record + inv.Offset + (ulong)i * inv.Stride) is not { } raw) return null;
			// 0xFFFF marks an empty slot.
			if (raw != 0xFFFF) items.Add(raw);
		}
		return items;
	}
}
