using System;
using System.Globalization;
using System.Linq;

namespace FE3HAccess.Game;

/// <summary>The Between-Worlds screens that the normal readers do not cover.</summary>
internal static class AbyssScreens
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>The undertakings list: the selected entry's name (or the locked text with its
    /// prerequisite chapter), whether it is done, the points still needed and whether it is
    /// unavailable; the title adds the points spent so far.</summary>
    internal static MenuView? Undertakings(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (ctx.ListState(w.Address) is not ({ } sel, var entries) || sel < 0 || sel >= entries.Count)
            return null;
        if (Game(ctx, c) is not {} game || ctx.U8(game + f["chapterAt"]) is not {} chapter
            || ctx.U8(game + f["doneAt"]) is not {} done
            || Record(ctx, c, entries[sel] + 1) is not {} rec
            || ctx.Msg(c.Texts["pts"]) is not {} pts)
            return null;
        var (cost, tid, prereq) = rec;
        // The entry is locked while the chapter is below its prerequisite. The locked text's
        // "\x1b%d1" placeholder takes the prerequisite chapter number.
        var name = chapter >= prereq
            ? ctx.Msg(c.Texts["names"].Plus(tid))
            : GameText.Clean(ctx.RawMsg(c.Texts["locked"])?.Replace("\x1b%d1", prereq.ToString(C)));
        if (name is null)
            return null;
        // The points already spent: the cost of the last finished undertaking.
        var spentSoFar = done != 0 ? Record(ctx, c, done)?.Cost : 0;
        if (spentSoFar is not {} used)
            return null;
        // done counts finished records, so with done 3, records 1 to 3 are cleared.
        var cleared = entries[sel] + 1 <= done;
        var need = cleared ? null : ctx.Msg(c.Texts["needed"]) is {} word
            ? string.Create(C, $"{word} {Math.Max(0, cost - used):N0} {pts}") : null;
        // The enabled flags are one byte per entry, indexed by the selection.
        var unstarted = !cleared && ctx.U8(w.Address + f["enabled"] + (ulong)sel) is 0
            ? ctx.Msg(c.Texts["unavailable"]) : null;
        var spent = ctx.Msg(c.Texts["spent"]) is {} word2 ? string.Create(C, $"{word2} {used:N0} {pts}") : null;
        var title = MenuView.Join(BannerTitle(ctx, f["banner"], f["bannerUi"], f["bannerDlc"]),
            ctx.Msg(c.Title), spent, c.Help == HelpRole.Title ? ctx.HelpText() : null);
        var text = string.Join(", ", new[] { name, cleared ? "done" : null, need, unstarted }
            .Where(static s => s != null));
        return new MenuView($"undertakings:{w.Address:X}", title, text, Details(ctx, c))
        {
            Position = sel, Place = (sel, entries.Count)
        };
    }

    /// <summary>The modal box beside the list: its plain text, when shown.</summary>
    private static string? Details(MenuContext ctx, WidgetClass c)
    {
        var f = c.Fields;
        var box = ctx.Widgets.FirstOrDefault(o => o.Class == f["box"]);
        // No matching widget reads as address 0. The box speaks only while its shown flag is set.
        if (box.Address == 0
            || ctx.U32(box.Address + f["boxFlags"]) is not {} fl || (fl & f["boxShown"]) == 0
            || !ctx.Mem.TryReadPointer(box.Address + f["boxText"], out var at) || at == 0
            || ctx.Text(at, 1024) is not {} raw)
            return null;
        return GameText.Clean(raw);
    }

    /// <summary>The banner widget's title: its UI text, else its DLC text.</summary>
    internal static string? BannerTitle(MenuContext ctx, ulong banner, ulong uiAt, ulong dlcAt)
    {
        if (ctx.Widgets.FirstOrDefault(o => o.Class == banner) is not { Address: not 0 } b)
            return null;
        // Negative ids are unset. The UI name comes from message group 1, and the DLC name from
        // group 3.
        if (ctx.I32(b.Address + uiAt) is { } ui && ui >= 0
            && ctx.Msg(new MsgRef(1, ui)) is { } boardName)
            return boardName;
        return ctx.I32(b.Address + dlcAt) is { } dlc && dlc >= 0
            && ctx.Msg(new MsgRef(3, dlc)) is { } worldName
                ? worldName : null;
    }

    /// <summary>The game's pointer to the current game's data; null when unset.</summary>
    private static ulong? Game(MenuContext ctx, WidgetClass c)
        => ctx.Mem.TryReadPointer(ctx.MainBase + c.Fields["game"], out var g) && g != 0 ? g : null;

    /// <summary>A record: its point cost, the name text id, and the prerequisite chapter the game
    /// keys the locked label on.</summary>
    private static (int Cost, int Tid, int Prereq)? Record(MenuContext ctx, WidgetClass c, int n)
    {
        var f = c.Fields;
        if (c.Table is { } ch && ch.TryResolve(ctx.Mem, ctx.MainBase, out var baseAt)
            && ctx.Mem.TryReadPointer(baseAt + f["tableCount"], out var tp)
            && ctx.I32(tp + 4) is { } count
            && n >= 1 && n < count
            && ctx.Mem.TryReadPointer(baseAt + 8 + (ulong)n * 24 + 8, out var row) && row != 0
            && ctx.U16(row + f["recordCost"]) is { } cost
            && ctx.U8(row + f["recordText"]) is { } tid
            && ctx.U8(row + f["recordChapter"]) is { } prereq)
            return (cost, tid, prereq);
        return null;
    }
}
