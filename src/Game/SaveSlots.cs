using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>
/// The save browser: each slot's record (menus.saves) read into words, the story tab it sits on,
/// and the chapter words the chapter banner shares. The only reader of the layout's saves part.
/// </summary>
internal static class SaveSlots
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>
    /// The slot at the list's cursor: the list's ids are slot numbers, and slot n's record sits
    /// recordSize * n past the save records. The title carries the story tab (tabField of the
    /// tabClass window: 0 the main story, else the side story).
    /// </summary>
    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.ListState(w.Address) is not var (cur, ids) || cur < 0 || cur >= ids.Count
            || Slot(ctx, ids[cur]) is not { } words) return null;
        var s = ctx.Layout.Saves;
        int? tab = ctx.Widgets.FirstOrDefault(o => o.Class == s["tabClass"]) is { Address: not 0 } bar
            ? ctx.I32(bar.Address + s["tabField"]) : null;
        string? story = tab is { } t ? ctx.Msg(ctx.Layout.Text(t == 0 ? "mainStory" : "sideStory")) : null;
        return new MenuView($"saves:{w.Address:X}:{tab}",
            MenuView.Join(ctx.Msg(c.Title), story, c.Help == HelpRole.Title ? ctx.HelpText() : null),
            words.Label, words.Body) { Position = ids[cur], Place = (cur, ids.Count) };
    }

    /// <summary>The slot a yes/no asks about (overwrite, load), from the save list beneath it.</summary>
    internal static string? BookmarkBoxWords(MenuContext ctx)
    {
        foreach (var w in ctx.Widgets)
            if (ctx.ClassOf(w) is { Kind: WidgetKind.SaveList }
                && ctx.ListState(w.Address) is var (cur, ids) && cur >= 0 && cur < ids.Count
                && Slot(ctx, ids[cur]) is { } words)
                return MenuView.Join(words.Label, words.Body);
        return null;
    }

    /// <summary>
    /// A slot's label ("Autosave", "File 3") and its words: no data for an empty status; else
    /// the chapter and house, the part, the status (in battle: the battle's name), the date, the
    /// difficulty and mode, the play time and the player's name.
    /// </summary>
    private static (string Label, string? Body)? Slot(MenuContext ctx, int slot)
    {
        var l = ctx.Layout;
        var s = l.Saves;
        if (slot < 0 || !l.SaveRecords.TryResolve(ctx.Mem, ctx.MainBase, out var records)) return null;
        ulong rec = records + (ulong)slot * s["recordSize"];
        // Files are numbered past the autosaves ahead of them, so the first file is "File 1".
        string label = l.Autosaves.Contains(slot) ? ctx.Msg(l.Text("autosave")) ?? "Autosave"
            : string.Create(C, $"{ctx.Msg(l.Text("file")) ?? "File"} {slot + 1 - l.Autosaves.Count(a => a < slot)}");
        if (ctx.U8(rec + s["status"]) is not { } status) return null;
        if (status == s.Int("emptyStatus")) return (label, ctx.Msg(l.Text("noData")));
        if (ctx.U8(rec + s["house"]) is not { } house || ctx.U8(rec + s["chapter"]) is not { } chapter
            || ctx.U8(rec + s["scenario"]) is not { } scenario) return (label, null);
        var (title, chapterWords, _, houseWords) = ChapterParts(ctx, house, chapter, scenario);
        bool side = house == s.Int("sideHouse");
        string? part = side ? null : ctx.Msg(l.Text(chapter >= s.Int("partTwoFrom") ? "partTwo" : "partOne"));
        string? state = l.BattleStatuses.Contains(status) ? ctx.Msg(l.Text("battleNameBase").Plus(scenario))
            : l.StatusText.TryGetValue(status, out var st) ? ctx.Msg(st) : null;
        // The day is shown with the month the chapter runs in; noDay leaves the date out.
        string? date = ctx.U8(rec + s["day"]) is { } day && day != s.Int("noDay") && chapter < l.ChapterMonths.Count
            && ctx.Msg(l.Text("monthNameBase").Plus(l.ChapterMonths[chapter])) is { } month
            ? string.Create(C, $"{month} {day}") : null;
        string? difficulty = ctx.U8(rec + s["difficulty"]) is { } d ? ctx.Msg(l.Text("difficultyBase").Plus(d)) : null;
        string? mode = ctx.U8(rec + s["mode"]) is { } m ? ctx.Msg(l.Text("modeBase").Plus(m)) : null;
        // Play time as hours and minutes: 3725 seconds read "1:02".
        string? time = ctx.U32(rec + s["seconds"]) is { } secs ? string.Create(C, $"{secs / 3600}:{secs / 60 % 60:00}") : null;
        string? name = ctx.Text(rec + s["name"], s.Int("nameBytes"));
        return (label, MenuView.Join(string.Join(", ", new[] { chapterWords, title, houseWords, part }.Where(p => p is not null)),
            state, date, string.Join(", ", new[] { difficulty, mode }.Where(p => p is not null)), time, name));
    }

    /// <summary>
    /// A chapter's words: the scenario's title (scenarioTitles[scenario] in table titleTable; a
    /// side-story chapter's from sideTitleBase), "Prologue" or "Chapter n", the number n (a side
    /// story counts from sideFirst), and the house: the side story's name, White Clouds before
    /// partTwoFrom, else the route (routeBase + house).
    /// </summary>
    internal static (string? Title, string? Chapter, int Number, string? House) ChapterParts(
        MenuContext ctx, byte house, int chapter, byte scenario)
    {
        var l = ctx.Layout;
        var s = l.Saves;
        bool side = house == s.Int("sideHouse");
        int number = side ? chapter - s.Int("sideFirst") + 1 : chapter;
        string? title = side ? number >= 1 ? ctx.Msg(l.Text("sideTitleBase").Plus(number - 1)) : null
            : scenario < l.ScenarioTitles.Count ? ctx.Msg(new MsgRef(s.Int("titleTable"), l.ScenarioTitles[scenario])) : null;
        string? words = !side && chapter == 0 ? ctx.Msg(l.Text("prologue"))
            : ctx.Msg(l.Text("chapter")) is { } cw ? string.Create(C, $"{cw} {number}") : null;
        string? houseWords = side ? ctx.Msg(l.Text("cinderedShadows"))
            : chapter < s.Int("partTwoFrom") ? ctx.Msg(l.Text("whiteClouds"))
            : ctx.Msg(l.Text("routeBase").Plus(house));
        return (title, words, number, houseWords);
    }
}
