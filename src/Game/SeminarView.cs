using FE3HAccess.Memory;

namespace FE3HAccess.Game;

// The seminar's recipients list. The message table is a log of the selections,
// each entry pointing at a display-record for a unit. Walking the table at render
// time means the highlighted person reads with their skill focus as soon as the
// highlight moves.
internal static class SeminarView
{
    // The spoken form: the highlighted person, with their focus and description.
    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // The highlight index is checked against the list, so an out-of-range highlight yields no
        // view rather than an exception.
        if (ctx.ListState(w.Address) is not var (index, people) || index < 0 || index >= people.Count)
            return null;
        string? name = ctx.PersonName(people[index]);
        if (name is null)
            return null;
        var (skills, about) = Parts(ctx, c, people[index]);
        // The focus label is dropped when there are no skills or its message doesn't resolve.
        string? focus = skills.Count > 0 && ctx.Msg(c.Texts["focus"]) is { } label
            ? $"{label}: {string.Join(", ", skills)}" : null;
        return new MenuView($"seminar:{w.Address:X}",
            MenuView.Join(ctx.Msg(c.Title), c.Help == HelpRole.Title ? ctx.HelpText() : null),
            name,
            MenuView.Join(focus, about))
        { Place = (index, people.Count) };
    }

    internal static Panel? Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.ListState(w.Address) is not var (index, people) || index < 0 || index >= people.Count)
            return null;
        int person = people[index];
        var (skills, about) = Parts(ctx, c, person);
        var buffers = new List<InfoBuffer>
        {
            InfoBuffers.Of(ctx.Msg(c.Texts["about"]), about),
            InfoBuffers.Of(ctx.Msg(c.Texts["focus"]), skills.ToArray()),
        };
        // Prep buffers are added only when PrepGrid returns some; the panel still shows about and
        // focus without them.
        var prep = PrepGrid.Buffers(ctx, w, person, false);
        if (prep is not null)
            buffers.AddRange(prep.Buffers);
        return InfoBuffers.PanelOf($"seminar:{w.Address:X}:{person}", buffers.ToArray());
    }

    // The person's shown skills, each with its rank where one is known, and their description.
    private static (List<string> Skills, string? About) Parts(MenuContext ctx, WidgetClass c, int person)
    {
        var skills = new List<string>();
        // No entry for this person is information, not a failure.
        if (Entry(ctx, c, person) is not var (record, descriptions))
            return (skills, null);
        string? about = ctx.Msg(c.Texts["descriptions"].Plus(descriptions));
        var f = c.Fields;
        // Ranks come from the battle's unit record. Without the battle context or that unit's record,
        // the skill names go without them.
        var ranks = ctx.BattleCtx() is { } battle && Roster.Record(battle, person) is { } unit
            ? UnitRecord.SkillRanksAt(battle, unit, f.Int("skills")) : null;
        // Without the record's mask or the prep layout, no skills are listed and only the
        // description is returned.
        if (ctx.U16(record + f["recordSkills"]) is { } shown && ctx.Layout.Prep is { } prep)
            for (int i = 0; i < f.Int("skills"); i++)
            {
                // Bit i of the record's 16-bit mask marks skill i as shown.
                if ((shown >> i & 1) == 0)
                    continue;
                if (ctx.Msg(prep.Word("skillNames").Plus(i)) is not { } name)
                    continue;
                // Ranks are matched to skills by index; a skill past the end of the rank list goes
                // without one.
                string? rank = i < (ranks?.Count ?? 0) ? UnitRecord.RankName(ranks![i]) : null;
                skills.Add(rank is null ? name : $"{name} {rank}");
            }
        return (skills, about);
    }

    // The message table's first entry for this person: (display record, word). Searched up to
    // entryLimit + 1 entries deep.
    private static (ulong Record, int Word)? Entry(MenuContext ctx, WidgetClass c, int person)
    {
        var f = c.Fields;
        if (c.Table is { } st
            && st.TryResolve(ctx.Mem, ctx.MainBase, out ulong stateAddr)
            && ctx.Mem.TryReadPointer(stateAddr + f["tableCount"], out ulong table)
            && ctx.I32(table + 4) is { } entries)
            for (int j = 0; j < Math.Min(entries, f.Int("entryLimit") + 1); j++)
            {
                // Entries sit 0x18 bytes apart from stateAddr + 8, and each holds the
                // display-record pointer 8 bytes in.
                ulong p = stateAddr + 8 + (ulong)j * 0x18;
                // A null record pointer skips that entry, and the search goes on to the next one.
                if (ctx.Mem.TryReadPointer(p + 8, out ulong record) && record != 0
                    && ctx.U16(record + f["recordPerson"]) == person
                    && ctx.I32(p + f["entryText"]) is { } word)
                    return (record, word);
            }
        return null;
    }
}
