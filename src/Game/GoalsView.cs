/*
 * Builds the spoken views and info panels for the student goals screens: the student list, the
 * goal choice and the custom goal's skill picker. Each entry point takes the cursor and its list
 * from the widget's list state, finds the student's roster record through the battle context, and
 * composes text from message tables. The views and panels share helpers: Goal reads the record's
 * goal byte, GoalSkills turns a goal into focus skills through a skill mask, SkillWords, RankWords
 * and Talent name each skill with its rank and talent, and Motivation reads the record's
 * motivation. Every panel is built from Buffers, so the three screens show the same details, and
 * their keys embed the widget address and the person.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

// Student goals: the student list, the goal choice and the custom goal's skill picker,
// each with its info panel.
internal static class GoalsView
{
    internal static MenuView List(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // No list state, or a cursor outside the list, gives no view.
        if (ctx.ListState(w.Address) is not var (at, persons) || at < 0 || at >= persons.Count) return null;
        string student = ctx.PersonName(persons[at]);
        if (student == null) return null;
        BattleContext bc = ctx.BattleCtx();
        // Without a battle context the record stays null, so FocusAndMotivation finds no goal,
        // focus skills or motivation.
        ulong? rec = bc == null ? null : Roster.Record(bc, persons[at]);
        return new MenuView($"goals:{w.Address:X}",
            MenuView.Join(ctx.Msg(c.Title), c.Help == HelpRole.Title ? ctx.HelpText() : null),
            student, FocusAndMotivation(ctx, c, bc, rec, persons[at])) { Place = (at, persons.Count) };
    }

    // The goal's focus skills (or the goal's name when there are none), then motivation.
    internal static string FocusAndMotivation(MenuContext ctx, WidgetClass c, BattleContext bc, ulong? rec, int person)
    {
        int? goal = rec is ulong r ? Goal(ctx, c, r) : null;
        List<string> words = bc == null || rec == null ? new() : FocusWords(ctx, bc, c, rec.Value, person, goal);
        // The goal's name is spoken only when it yields no focus words, as for the custom goal or
        // an unresolvable goal table; otherwise the skills stand for the goal.
        if (words.Count == 0 && goal is int g && ctx.Msg(c.Texts["names"].Plus(g)) is string one) words.Insert(0, one);
        int? motivation = Motivation(ctx, c, rec);
        // Motivation is already capped at motivationMax, and the clamp keeps the index inside the
        // five words even if that max exceeds 4; with a step of 25, a held 60 gives 2, "half".
        string motivationLine = motivation is int value ? "Motivation " + MotivationWords[Math.Clamp(value, 0, MotivationWords.Length - 1)] : null;
        return MenuView.Join(words.Concat(new[] { motivationLine }).ToArray());
    }

    internal static Panel ListPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.ListState(w.Address) is not var (at, persons) || at < 0 || at >= persons.Count) return null;
        BattleContext bc = ctx.BattleCtx();
        if (bc == null || Roster.Record(bc, persons[at]) is not { } rec) return null;
        return InfoBuffers.PanelOf($"goals:{w.Address:X}:{persons[at]}",
            Buffers(ctx, w, c, bc, rec, persons[at], Goal(ctx, c, rec)).ToArray());
    }

    // The goal with its focus skills, then every skill's level, then motivation, then the
    // preparation grid.
    internal static List<InfoBuffer> Buffers(MenuContext ctx, UiWidget w, WidgetClass c, BattleContext bc, ulong rec, int person, int? goal)
    {
        // The goal buffer must stay first, because ChoicePanel drops it with Skip(1) and puts its
        // own goal buffer in its place.
        List<InfoBuffer> buffers = new()
        {
            InfoBuffers.Of(ctx.Msg(c.Texts["goals"]),
                new[] { goal is int g ? ctx.Msg(c.Texts["names"].Plus(g)) : null }.Concat(FocusWords(ctx, bc, c, rec, person, goal)).ToArray()),
            InfoBuffers.Of(ctx.Msg(c.Texts["skillLevel"]),
                Enumerable.Range(0, c.Fields.Int("skills")).Select(k => SkillWords(ctx, bc, c, rec, person, k)).ToArray()),
        };
        if (Motivation(ctx, c, rec) is int motivation)
            buffers.Add(InfoBuffers.Of("Motivation",
                string.Create(C, $"{motivation} of {c.Fields.Int("motivationMax")}")));
        // The preparation grid's buffers are added only when PrepGrid returns one.
        if (PrepGrid.Buffers(ctx, w, person, false) is { } grid) buffers.AddRange(grid.Buffers);
        return buffers;
    }

    internal static MenuView Choice(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.ListState(w.Address) is not var (at, choices) || at < 0 || at >= choices.Count) return null;
        BattleContext bc = ctx.BattleCtx();
        // The student comes from the unit widget, not from the list, whose entries here are goal
        // ids.
        if (bc == null || Student(ctx, c) is not int person || Roster.Record(bc, person) is not { } rec) return null;
        int chosen = choices[at];
        string row = ctx.Msg(c.Texts["names"].Plus(chosen));
        if (row == null) return null;
        // The highlighted goal is marked equipped when it equals the goal byte already in the
        // record.
        string placed = Goal(ctx, c, rec) == chosen ? row + ", equipped" : row;
        return new MenuView($"goalChoice:{w.Address:X}:{person}",
            MenuView.Join(ctx.Msg(c.Title), ctx.PersonName(person), c.Help == HelpRole.Title ? ctx.HelpText() : null),
            placed, MenuView.Join(new List<string> { ctx.Msg(c.Texts["descriptions"].Plus(chosen)) }.Concat(FocusWords(ctx, bc, c, rec, person, chosen)).ToArray()))
        { Place = (at, choices.Count) };
    }

    internal static Panel ChoicePanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.ListState(w.Address) is not var (at, choices) || at < 0 || at >= choices.Count) return null;
        BattleContext bc = ctx.BattleCtx();
        if (bc == null || Student(ctx, c) is not int person || Roster.Record(bc, person) is not { } rec) return null;
        int chosen = choices[at];
        List<InfoBuffer> buffers = new()
        {
            InfoBuffers.Of(ctx.Msg(c.Texts["names"].Plus(chosen)),
                new[] { ctx.Msg(c.Texts["descriptions"].Plus(chosen)) }.Concat(FocusWords(ctx, bc, c, rec, person, chosen)).ToArray()),
        };
        // The student's own buffers follow, without the goal list.
        buffers.AddRange(Buffers(ctx, w, c, bc, rec, person, Goal(ctx, c, rec)).Skip(1));
        return InfoBuffers.PanelOf($"goalChoice:{w.Address:X}:{person}:{chosen}", buffers.ToArray());
    }

    internal static MenuView SkillPicker(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        if (ctx.ListState(w.Address) is not var (at, picks) || at < 0 || at >= picks.Count) return null;
        if (ctx.U8(w.Address + f["slotAt"]) is not byte slot || Student(ctx, c) is not int person) return null;
        int skill = picks[at];
        // The picker's none value reads the none text; any other pick must lie in 0..skills-1 and
        // need the prep layout for its name, or the view is dropped.
        string item = skill == f.Int("none") ? ctx.Msg(c.Texts["none"]) : skill >= 0 && skill < f.Int("skills") && ctx.Layout.Prep is { } prep ? ctx.Msg(prep.Word("skillNames").Plus(skill)) : null;
        if (item == null) return null;
        // The enabled bytes are one per list row, indexed by the cursor; a 0 adds the unavailable
        // text.
        if (ctx.U8(w.Address + f["enabled"] + (ulong)at) is 0 &&
            ctx.Msg(c.Texts["unavailable"]) is string unavailable) item += ", " + unavailable;
        // Only real skills get a rank; the none pick, outside the skill range, gets none.
        string rank = ctx.BattleCtx() is { } bc && skill < f.Int("skills") && Roster.Record(bc, person) is ulong rec ? RankWords(ctx, bc, c, rec, person, skill) : null;
        // Slot 1 is the first skill; every other slot value is spoken as the second.
        string kind = slot == 1 ? "First skill" : "Second skill";
        return new MenuView($"goalSkills:{w.Address:X}:{person}:{slot}",
            MenuView.Join(ctx.Msg(c.Title), ctx.PersonName(person), kind,
                c.Help == HelpRole.Title ? ctx.HelpText() : null), item, rank) { Place = (at, picks.Count) };
    }

    internal static Panel PickerPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.BattleCtx() is not { } bc || Student(ctx, c) is not int person || Roster.Record(bc, person) is not { } rec) return null;
        return InfoBuffers.PanelOf($"goalSkills:{w.Address:X}:{person}",
            Buffers(ctx, w, c, bc, rec, person, Goal(ctx, c, rec)).ToArray());
    }

    private static int? Student(MenuContext ctx, WidgetClass c)
    {
        // A unit widget whose Address is 0 counts as absent, and a unit index outside 0..1200 is
        // rejected.
        UiWidget unit = ctx.Widgets.FirstOrDefault(o => o.Class == c.Fields["unitWidget"]);
        return unit.Address != 0 && ctx.I32(unit.Address + c.Fields["unitAt"]) is int at && at >= 0 && at <= 1200 ? at : null;
    }

    internal static int? Goal(MenuContext ctx, WidgetClass c, ulong rec) =>
        ctx.U8(rec + c.Fields["goalAt"]) is byte b ? b : null;

    // Focus skills of a goal: the first two bits set in the skill mask of the goal's table entry
    // (the first entry when the goal is out of range). The custom goal has none here.
    internal static List<int> GoalSkills(MenuContext ctx, WidgetClass c, int? goal)
    {
        List<int> skills = new();
        Fields f = c.Fields;
        if (goal is not int g || g == f.Int("custom") ||
            c.Table is not { } chain || !chain.TryResolve(ctx.Mem, ctx.MainBase, out ulong records) ||
            !ctx.Mem.TryReadPointer(records + f["tableCount"], out ulong counts) ||
            ctx.I32(counts + 4) is not int variants) return skills;
        // Goal table entries are 24 bytes apart from records+8, with the mask pointer 8 bytes into
        // each; goal 3 reads records+88, and a goal past the variant count falls back to entry 0.
        int variant = g < variants ? g : 0;
        if (!ctx.Mem.TryReadPointer(records + 8 + (ulong)variant * 24 + 8, out ulong pointer) || pointer == 0)
            if (!ctx.Mem.TryReadPointer(records + 8 + 8, out pointer) || pointer == 0) return skills;
        if (ctx.U16(pointer) is not ushort mask) return skills;
        // Bits are taken lowest first and at most two are kept, so a mask of 0b1011 gives skills 0
        // and 1.
        for (int s = 0; s < f.Int("skills") && skills.Count < 2; s++)
            if ((mask >> s & 1) != 0) skills.Add(s);
        return skills;
    }

    private static List<string> FocusWords(MenuContext ctx, BattleContext bc, WidgetClass c, ulong rec, int person, int? goal) =>
        GoalSkills(ctx, c, goal).Select(k => SkillWords(ctx, bc, c, rec, person, k)).Where(s => s != null).Select(s => s).ToList();

    private static string SkillWords(MenuContext ctx, BattleContext bc, WidgetClass c, ulong rec, int person, int k)
    {
        if (ctx.Layout.Prep is not { } prep || ctx.Msg(prep.Word("skillNames").Plus(k)) is not { } name ||
            RankWords(ctx, bc, c, rec, person, k) is not { } value) return null;
        return name + " " + value;
    }

    // The rank, then the talent: strength or weakness.
    internal static string RankWords(MenuContext ctx, BattleContext bc, WidgetClass c, ulong rec, int person, int k)
    {
        // The rank comes from StatusView, reading experience at the skillExp offset; a null rank
        // drops the whole skill.
        string rank = StatusView.SkillWords(ctx, bc, rec, k, c.Fields["skillExp"]);
        if (rank == null) return null;
        // A null talent is left out, so a plain skill reads as its rank alone.
        return string.Join(", ", new[] { rank, Talent(bc, c, person, k) }.Where(s => s != null));
    }

    private static string Talent(BattleContext bc, WidgetClass c, int person, int k)
    {
        BattleTable persons = bc.Layout.Tables["persons"], talents = bc.Layout.Tables["personSkills"];
        // The person's saveDataId byte picks the row of the personSkills table, and the byte at
        // strengths plus the skill index holds that skill's talent.
        if (person < 0 || person >= persons.Count || !persons.Chain.TryResolve(bc.Mem, bc.Main, out ulong personBase) ||
            BattleReader.Read(bc.Mem, (ulong)((long)personBase + person * (long)persons.Stride) + persons.Fields["saveDataId"].Offset, FieldType.U8) is not long data ||
            data >= talents.Count || !talents.Chain.TryResolve(bc.Mem, bc.Main, out ulong talentBase) ||
            BattleReader.Read(bc.Mem, (ulong)((long)talentBase + data * (long)talents.Stride) + talents.Fields["strengths"].Offset + (ulong)k, FieldType.U8) is not long value)
            return null;
        // Values other than the two configured ones give no talent word.
        return value == c.Fields.Int("strengthValue") ? "strength" :
            value == c.Fields.Int("weaknessValue") ? "weakness" : null;
    }

    internal static int? Motivation(MenuContext ctx, WidgetClass c, ulong? rec)
    {
        Fields f = c.Fields;
        // Motivation is read only when the army byte has armyBit set; the held byte divided by
        // motivationStep is capped at motivationMax, so with a step of 25 and a max of 4, a held
        // 110 gives 4.
        return rec is ulong r && ctx.U8(r + f["army"]) is byte mask && (mask & f.Int("armyBit")) != 0 &&
            ctx.U8(r + f["motivation"]) is byte held ? Math.Min(held / f.Int("motivationStep"), f.Int("motivationMax")) : null;
    }

    private static readonly CultureInfo C = CultureInfo.InvariantCulture;
    /// <summary>
    /// Indexed by the motivation step, from 0 for empty to 4 for full.
    /// </summary>
    private static readonly string[] MotivationWords = { "empty", "a quarter", "half", "three quarters", "full" };
}
