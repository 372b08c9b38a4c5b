using System.Globalization;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// The faculty training screens: the list of a unit's skills with the level words the game
/// computes for each, the details the panel shows for the highlighted skill, the number of
/// sessions when the screen's title is the sessions one, and the word of a training result.
/// <para/>
/// The screen describes itself from the unit the panel carries — his name and, where the title
/// calls for it, the sessions — under the title the game gives the screen.
/// </summary>
internal static class FacultyTraining
{
    /// <summary>The menu over the main screen, or null when this is not its list.</summary>
    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // A selection outside the list, for example -1 with nothing highlighted, gives no view at
        // all.
        if (ctx.ListState(w.Address) is not var (selected, skills) || selected < 0 || selected >= skills.Count)
            return null;
        if (ctx.BattleCtx() is not { } bc) return null;
        if (PanelOf(ctx, c) is not { } panel || Unit(ctx, bc, c, panel) is not var (rec, person))
            return null;

        // Stays quiet while a lesson row is up, and while the panel shows another skill than
        // the one highlighted.
        if (c.Fields.Has("lessonRow")
            && ctx.Widgets.Any(x => x.Class == c.Fields["lessonRow"])) return null;
        int skill = skills[selected];
        // An unreadable skillAt does not block the view; only a readable value that differs from
        // the highlighted skill does.
        if (ctx.I32(panel + c.Fields["skillAt"]) is { } shown && shown != skill) return null;

        var line = SkillLine(ctx, bc, c, rec, skill);
        if (line is null) return null;

        var extra = Details(ctx, c, panel, skill);
        // A panel that shows the skill but has no readable rows still gives an empty detail rather
        // than null.
        var detail = extra is null ? null : MenuView.Join([.. extra]);

        return new MenuView(
            $"facultyTraining:{w.Address:X}:{person}",
            MenuView.Join([Title(ctx, c), ctx.PersonName(person), Sessions(ctx, c, rec)]),
            line, detail) { Place = (selected, skills.Count) };
    }

    /// <summary>
    /// The main screen as a read-out panel: the highlighted skill's details when the panel
    /// shows them, the per-skill lines under the screen's title, and the unit's grid.
    /// </summary>
    internal static Panel? Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.ListState(w.Address) is not var (selected, skills)
            || selected < 0 || selected >= skills.Count) return null;
        if (ctx.BattleCtx() is not { } bc) return null;
        if (PanelOf(ctx, c) is not { } panel || Unit(ctx, bc, c, panel) is not (var rec, var person))
            return null;

        int skill = skills[selected];
        var buffers = new List<InfoBuffer>();

        // The highlighted skill's details go first, under the skill's name.
        var detail = Details(ctx, c, panel, skill);
        if (detail is not null && SkillName(ctx, bc, skill) is { } skillName)
            buffers.Add(InfoBuffers.Of(ctx.Msg(c.Texts["details"]),
                        [skillName, .. detail]));

        buffers.Add(InfoBuffers.Of(Title(ctx, c),
                    skills.Select(k => SkillLine(ctx, bc, c, rec, k)!).ToArray()));
        if (PrepGrid.Buffers(ctx, w, person, false) is { } grid)
            buffers.AddRange(grid.Buffers);
        return InfoBuffers.PanelOf(
            $"facultyTraining:{w.Address:X}:{person}:{skill}", buffers.ToArray());
    }

    /// <summary>
    /// The word of a training result: the bad kind reads as the first word of the bank, the
    /// good kind and the two after it as the next three. Other kinds are not part of this screen.
    /// </summary>
    internal static MenuView? Result(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (!ctx.Mem.TryReadPointer(w.Address + f["layoutAt"], out var layout) || layout == 0) return null;
        if (ctx.I32(layout + f["kindAt"]) is not { } kind) return null;
        int bad = f.Int("kindBad"), good = f.Int("kindGood");
        // Only bad, good, good + 1 and good + 2 pass, and they map to words 0, 0+1, 0+2 and 0+3.
        // With good 5: kind 7 reads word 3.
        if (kind != bad && (kind < good || kind > good + 2)) return null;
        var number = kind == bad ? 0 : kind - good + 1;
        if (ctx.Msg(c.Texts["words"].Plus(number)) is not { } word) return null;
        return new MenuView($"trainingResult:{w.Address:X}:{kind}",
            CultureInfo.InvariantCulture.TextInfo.ToTitleCase(word.Trim().ToLowerInvariant()), null, null);
    }

    private static string Title(MenuContext ctx, WidgetClass c)
        => TitleId(ctx, c) is { } id
            ? ctx.Msg(new MsgRef(1, id)) ?? ctx.Msg(c.Title)!
            : ctx.Msg(c.Title)!;

    private static int? TitleId(MenuContext ctx, WidgetClass c)
        => ctx.Widgets
            .Where(w => w.Class == c.Fields["titleWidget"])
            .Select(w => ctx.I32(w.Address + c.Fields["titleAt"]))
            .Where(id => id is > 0 and < 100000)
            .FirstOrDefault();

    /// <summary>"12 sessions" over the sessions panel, so pressing down to a skill re-reads
    /// how far along the training is. Null outside that panel, where no session count is part
    /// of the screen.</summary>
    private static string? Sessions(MenuContext ctx, WidgetClass c, ulong record)
    {
        var f = c.Fields;
        if (!f.Has("sessionsTitle") || TitleId(ctx, c) != f.Int("sessionsTitle")
            || ctx.U8(record + f["motivation"]) is not { } m) return null;
        // Integer division: with a motivationStep of 20, motivation 250 reads as 12 sessions.
        int sessions = m / f.Int("motivationStep");
        return GameText.Clean(
            ctx.RawMsg(c.Texts[sessions == 1 ? "session" : "sessions"])
                ?.Replace("\x1B%d1", sessions.ToString(CultureInfo.InvariantCulture)));
    }

    private static ulong? PanelOf(MenuContext ctx, WidgetClass c)
    {
        ulong panelClass = c.Fields["panel"];
        foreach (var w in ctx.Widgets)
            if (w.Class == panelClass) return w.Address;
        return null;
    }

    private static (ulong Record, int Person)? Unit(
        MenuContext ctx, BattleContext bc, WidgetClass c, ulong panel)
    {
        if (UnitRecord(ctx, bc, panel + c.Fields["unitAt"], c.Fields["recordBack"]) is not { } rec
            || bc.Layout.Roster is not { } roster
            || ctx.U16(rec + roster.Person) is not { } person || person == roster.NoPerson) return null;
        return (rec, person);
    }

    /// <summary>
    /// The unit record behind the pointer at <paramref name="at"/>, or null when there is not
    /// one there. The pointer lands <paramref name="recordBack"/> bytes into the record, which
    /// must be one the roster knows.
    /// </summary>
    internal static ulong? UnitRecord(MenuContext ctx, BattleContext bc, ulong at, ulong recordBack)
    {
        // The card < recordBack check keeps the subtraction from wrapping around below zero before
        // the roster sees the address.
        if (!ctx.Mem.TryReadPointer(at, out var card) || card < recordBack
            || !Roster.IsRecord(bc, card - recordBack)) return null;
        return card - recordBack;
    }

    private static string? SkillName(MenuContext ctx, BattleContext bc, int skill)
        => bc.Layout.Texts.TryGetValue("skillNames", out var bank) ? bc.Msg(bank.Plus(skill)) : null;

    /// <summary>
    /// A line for a training result: the skill's name, the gain when known, and the skill's
    /// level words as they stand now. Null when the words do not resolve.
    /// </summary>
    /// <param name="gain">The amount the game gave the row, read from the result window.</param>
    internal static string? ResultLine(
        MenuContext ctx, BattleContext bc, WidgetClass c, ulong record, int skill, int? gain)
    {
        if (SkillName(ctx, bc, skill) is not { } name
            || StatusView.SkillWords(ctx, bc, record, skill, c.Fields["skillExp"]) is not { } words)
            return null;
        // "Intelligence +1, now 380 / 500".
        var gained = gain is { } g ? FormattableString.Invariant($" +{g}") : null;
        return $"{name}{gained}, now {words}";
    }

    /// <summary>A per-skill line as the list draws it — the skill name over its level words —
    /// or null when the reading fails.</summary>
    internal static string? SkillLine(
        MenuContext ctx, BattleContext bc, WidgetClass c, ulong record, int skill)
    {
        if (SkillName(ctx, bc, skill) is not { } name
            || StatusView.SkillWords(ctx, bc, record, skill, c.Fields["skillExp"]) is not { } words)
            return null;
        return $"{name} {words}";
    }

    /// <summary>
    /// The selected skill's detail lines as the panel shows them, with the gained total last,
    /// or null when the panel is not showing that skill.
    /// </summary>
    private static List<string>? Details(MenuContext ctx, WidgetClass c, ulong panel, int skill)
    {
        var f = c.Fields;
        if (ctx.I32(panel + f["skillAt"]) is not { } shown || shown != skill
            || ctx.I32(panel + f["totalAt"]) is not { } total) return null;

        var lines = new List<string>();
        for (int row = 0; row < f.Int("rows"); row++)
        {
            // Labels are an array of 8-byte pointers and icons an array of 4-byte ints, both
            // indexed by row; values use the class's own stride.
            if (!ctx.Mem.TryReadPointer(panel + f["labelsAt"] + (ulong)row * 8, out var label)
                || label == 0) continue;
            // Past the first row, a row without an icon is not shown.
            if (row > 0 && ctx.I32(panel + f["iconsAt"] + (ulong)row * 4) is null or -1) continue;
            if (ctx.Text(label, 1024) is not { } text) continue;
            if (ctx.Text(panel + f["valuesAt"] + (ulong)row * f["valueStride"], 1024) is not { Length: > 0 } value)
                continue;
            lines.Add($"{text} {value}");
        }
        // The gained total is added only when its label resolves, and always as the last line.
        if (ctx.Msg(c.Texts["gained"]) is { } gained)
            lines.Add($"{gained} {total}");
        return lines;
    }
}
