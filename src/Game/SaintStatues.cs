using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>
/// One statue's levels: its bonuses, how far the player has come and what the next level
/// costs, with the spent pool.
/// </summary>
internal static class SaintStatues
{
	/// <summary>The list, or the screen the focused statue reads as.</summary>
	internal static MenuView? Read(MenuContext ctx, UiWidget w, WidgetClass c)
	{
		if (ctx.ListState(w.Address) is not { } l || l.Cursor < 0 || l.Cursor >= l.Ids.Count)
			return null;
		int statue = l.Ids[l.Cursor];
		if (Name(ctx, c, statue) is not { } name)
			return null;
		(int Spent, int Level, int? Next)? info = Statue(ctx, c, statue);
		Fields f = c.Fields;
		// The bonus list, when it has the focus, reads its selected bonus.
		var bonusList = ctx.Widgets.FirstOrDefault(o => o.Class == f["bonusList"]);
		// The bonus list reads only while every bit of focusBits is set in its focus byte.
		if (bonusList.Address != 0 && ctx.U8(bonusList.Address + f["focus"]) is { } focus
			&& (focus & f.Int("focusBits")) == f.Int("focusBits")
			&& ctx.ListState(bonusList.Address) is { } inner
			&& inner.Cursor >= 0 && inner.Cursor < inner.Ids.Count)
			return new MenuView($"statueBonuses:{bonusList.Address:X}:{statue}", name, Row(ctx, c, statue, inner.Ids[inner.Cursor], info),
				ctx.Layout.Fields is { } fieldsRule ? FieldBox.Help(ctx, fieldsRule)?.text : null)
			{
				Place = (inner.Cursor, inner.Ids.Count),
			};
		// The spent pool and, below the last level, the next bonus with what it still needs.
		string? v = info is { } st
			? MenuView.Join(new[]
			{
				Spent(ctx, c, st.Spent),
				st.Next is { } next && Bonus(ctx, c, statue, st.Level) is { } bonus
					? bonus + ", " + Needed(ctx, c, next) : null,
			})
			: null;
		// A statue whose level can't be read still reads its name, with no detail line.
		return new MenuView($"statues:{w.Address:X}", ctx.Msg(c.Title)!, name, v!) { Place = (l.Cursor, l.Ids.Count) };
	}

	/// <summary>The screen the reader gets: the statue, what the pool has spent and each bonus.</summary>
	internal static Panel? Panel(MenuContext ctx, UiWidget w, WidgetClass c)
	{
		if (ctx.ListState(w.Address) is not { } l || l.Cursor < 0 || l.Cursor >= l.Ids.Count)
			return null;
		int statue = l.Ids[l.Cursor];
		if (Name(ctx, c, statue) is not { } name || Statue(ctx, c, statue) is not { } info)
			return null;
		var words = new List<string> { Spent(ctx, c, info.Spent)! };
		// Every level up to maxLevel gets a row, acquired, needed or plain.
		for (int k = 0; k < c.Fields.Int("maxLevel"); k++)
			words.Add(Row(ctx, c, statue, k, info)!);
		return InfoBuffers.PanelOf($"statues:{w.Address:X}:{statue}", new[] { InfoBuffers.Of(name, words.ToArray()) });
	}

	/// <summary>One bonus: "acquired" below the statue's level, what is still needed at it.</summary>
	private static string? Row(MenuContext ctx, WidgetClass c, int statue, int k, (int Spent, int Level, int? Next)? s)
	{
		if (Bonus(ctx, c, statue, k) is not { } bonus)
			return null;
		if (s is not { } st)
			return bonus;
		// Levels below the current one read as acquired, the current one as what it still needs,
		// later ones as the bonus alone.
		return k < st.Level ? (ctx.Msg(c.Texts["acquired"]) is { } acquired ? bonus + ", " + acquired : bonus)
			: k == st.Level && st.Next is { } next ? bonus + ", " + Needed(ctx, c, next)
			: bonus;
	}

	private static string? Name(MenuContext ctx, WidgetClass c, int statue) =>
		statue < 0 || statue >= c.Fields.Int("statueCount") ? null
			: ctx.Msg(c.Texts["statues"].Plus(statue));

	private static string? Bonus(MenuContext ctx, WidgetClass c, int statue, int k) =>
		k < 0 || k >= c.Fields.Int("maxLevel") ? null
			: ctx.Msg(c.Texts["bonuses"].Plus(statue * c.Fields.Int("bonusStride") + k));

	/// <summary>"Spent Pts 245 pts": the counter and the unit of the pool it is spent from.</summary>
	private static string? Spent(MenuContext ctx, WidgetClass c, int spent) =>
		ctx.Msg(c.Texts["spent"]) is not { } label || ctx.Msg(c.Texts["pts"]) is not { } pts
			? null
			: string.Create(C, $"{label} {spent:N0} {pts}");

	/// <summary>
	/// Fallback words keep the cost readable when the game's texts are missing.
	/// </summary>
	private static string? Needed(MenuContext ctx, WidgetClass c, int needed) =>
		string.Create(C, $"{ctx.Msg(c.Texts["needed"]) ?? "Needed"} {needed:N0} {ctx.Msg(c.Texts["pts"]) ?? "pts"}");

	/// <summary>The statue's level, the points it cost and what the next level still needs.</summary>
	private static (int Spent, int Level, int? Next)? Statue(MenuContext ctx, WidgetClass c, int statue)
	{
		var f = c.Fields;
		if (!ctx.Mem.TryReadPointer(ctx.MainBase + f["game"], out var record) || ctx.U8(record + f["levelsAt"] + (ulong)statue) is not { } b)
			return null;
		// A stored level above maxLevel is capped so cost lookups and rows stay in range.
		int level = Math.Min(b, f.Int("maxLevel"));
		if (Cost(ctx, f, statue, level) is not { } spent)
			return null;
		// Next is the difference between the two levels' cumulative costs; costs 100 and 250 need
		// 150 more. At maxLevel there is none.
		int? next = level < f.Int("maxLevel") && Cost(ctx, f, statue, level + 1) is { } to
			? to - spent : null;
		return (spent, level, next);
	}

	/// <summary>The points a statue's level costs, from the game's cost table; null when it has
	/// no entry there.</summary>
	private static int? Cost(MenuContext ctx, Fields f, int statue, int level)
	{
		if (!ctx.Mem.TryReadPointer(ctx.MainBase + f["costSlot"], out var a)
			|| !ctx.Mem.TryReadPointer(a, out var table)
			|| !ctx.Mem.TryReadPointer(table + f["costCount"], out var entries)
			|| ctx.I32(entries + 4) is not { } n)
			return null;
		// costLimit caps the loop against a bad count read from memory.
		for (int i = 0; i < Math.Min(n, f.Int("costLimit")); i++)
		{
			// Empty or unreadable entries are skipped, not treated as the end.
			if (!ctx.Mem.TryReadPointer(table + f["costEntries"] + (ulong)i * f["costEntryStride"] + f["costRecord"], out var r)
				|| r == 0)
				continue;
			// The first entry matching both statue and level wins.
			if (ctx.U8(r + f["costStatue"]) is { } s && s == statue
				&& ctx.U8(r + f["costLevel"]) is { } b && b == level)
				return ctx.U16(r + f["costAt"]) is { } at ? at : null;
		}
		return null;
	}

	private static readonly CultureInfo C = CultureInfo.InvariantCulture;
}
