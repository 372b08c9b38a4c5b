/*
 * Reads the selected Abyss undertaking row from game memory and turns it into a menu view.
 * Undertakings takes the list position, the chapter and the completed count from the game object,
 * and asks Record for the row's cost, text key and required chapter. It uses the completed row's
 * cost as points spent so far. Details adds the confirmation box text and BannerTitle adds the
 * title. Any failed read yields null rather than a partial view.
 */
using System.Globalization;
using FE3HAccess.Memory;
namespace FE3HAccess.Game;
///<summary>The Abyss screens. Each undertaking row keeps its point cost, text key and chapter in its record, so this reads them from memory rather than opening an archive.</summary>
internal static class AbyssScreens
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;
    internal static MenuView? Undertakings(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // The list position must fall inside the list, or nothing is shown.
        if (ctx.ListState(w.Address) is not ({ } p, var at) || p < 0 || p >= at.Count)
            return null;
        if (Game(ctx, c) is not { } game)
            return null;
        if (ctx.U8(game + f["chapterAt"]) is not { } ch || ctx.U8(game + f["doneAt"]) is not { } done)
            return null;
        // Records are numbered from 1, so list index p reads record p + 1.
        if (Record(ctx, c, at[p] + 1) is not (var cost, var key, var needed))
            return null;
        if (ctx.Msg(c.Texts["pts"]) is not { } everywords)
            return null;
        // Before the required chapter, the locked text has its chapter placeholder filled, e.g.
        // needed 5 puts "5" into it.
        var name = ch >= needed ? ctx.Msg(c.Texts["names"].Plus(key))
                                : GameText.Clean(ctx.RawMsg(c.Texts["locked"])?.Replace("\x1b%d1", needed.ToString(C)));
        if (name is null) return null;
        // When nothing is done, spending is 0; otherwise it is the cost of record `done`.
        if ((done != 0 ? Record(ctx, c, done)?.Cost : 0) is not { } now) return null;
        // With done 3, list indices 0 to 2 count as done.
        bool spent = at[p] + 1 <= done;
        // For cost 1500 and now 400 this says 1,100; Math.Max stops it going below zero.
        string? left = !spent && ctx.Msg(c.Texts["needed"]) is { } w1
            ? string.Create(C, $"{w1} {Math.Max(0, cost - now):N0} {everywords}") : null;
        // Enabled flags are one byte per row, starting at the widget's enabled field.
        bool useless = !spent && ctx.U8(w.Address + f["enabled"] + (uint)p) is 0;
        string? unavailable = useless ? ctx.Msg(c.Texts["unavailable"]) : null;
        string? balance = ctx.Msg(c.Texts["spent"]) is { } w2 ? string.Create(C, $"{w2} {now:N0} {everywords}") : null;
        string title = MenuView.Join(BannerTitle(ctx, f["banner"], f["bannerUi"], f["bannerDlc"]), ctx.Msg(c.Title), balance,
            c.Help == HelpRole.Title ? ctx.HelpText() : null);
        string extra = string.Join(", ", new[] { name, spent ? "done" : null, left, unavailable }.Where(s => s != null));
        return new MenuView($"undertakings:{w.Address:X}", title, extra, Details(ctx, c)) { Position = p, Place = (p, at.Count) };
    }
    ///<summary>The confirmation box beside the list, found by its class and read only while its show bit says it is shown.</summary>
    private static string? Details(MenuContext ctx, WidgetClass c)
    {
        var f = c.Fields;
        var box = ctx.Widgets.FirstOrDefault(o => o.Class == f["box"]);
        if (box.Address == 0 || ctx.U32(box.Address + f["boxFlags"]) is not { } flags || (flags & (uint)f["boxShown"]) == 0)
            return null;
        if (!ctx.Mem.TryReadPointer(box.Address + f["boxText"], out var buf) || buf == 0 || ctx.Text(buf, 1024) is not { } said)
            return null;
        return GameText.Clean(said);
    }
    internal static string? BannerTitle(MenuContext ctx, ulong banner, ulong uiAt, ulong dlcAt)
    {
        var w = ctx.Widgets.FirstOrDefault(o => o.Class == banner);
        if (w.Address == 0) return null;
        // A negative id means none, so the dlc id is tried next.
        if (ctx.I32(w.Address + uiAt) is { } i && i >= 0 && ctx.Msg(new MsgRef(1, i)) is { } a) return a;
        if (ctx.I32(w.Address + dlcAt) is { } j && j >= 0 && ctx.Msg(new MsgRef(3, j)) is { } b) return b;
        return null;
    }
    private static ulong? Game(MenuContext ctx, WidgetClass c)
        => ctx.Mem.TryReadPointer(ctx.MainBase + c.Fields["game"], out var g) && g != 0 ? g : null;
    private static (int Cost, int Text, int Chapter)? Record(MenuContext ctx, WidgetClass c, int n)
    {
        var f = c.Fields;
        // Record n must lie in 1 to count - 1; its row pointer sits at table + 8 + n * 24 + 8.
        if (c.Table is not { } t || !t.TryResolve(ctx.Mem, ctx.MainBase, out var table)
            || !ctx.Mem.TryReadPointer(table + f["tableCount"], out var block) || ctx.I32(block + 4) is not { } count
            || n < 1 || n >= count || !ctx.Mem.TryReadPointer(table + 8 + (ulong)n * 24 + 8, out var row) || row == 0
            || ctx.U16(row + f["recordCost"]) is not { } cost || ctx.U8(row + f["recordText"]) is not { } key
            || ctx.U8(row + f["recordChapter"]) is not { } need)
            return null;
        return (cost, key, need);
    }
}
