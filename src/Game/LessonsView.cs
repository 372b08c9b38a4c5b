/*
 * Turns the memory behind the monastery's instruction screens into spoken lines and browsable
 * panels. Each MenuView method reads a widget's list cursor and ids, then looks up names, texts
 * and per-person records through the MenuContext and the battle context. Most of them return null
 * when a required read fails, so a half-drawn screen says nothing. Each Panel method repeats the
 * same reads and keys its panel with the same prefix as its MenuView. All offsets, ranges and
 * message tables come from the widget class's Fields and Texts. Taste, Pair and PairWords are
 * shared by the task list, the picker and its confirmation window.
 */
using FE3HAccess.Memory;
using static FE3HAccess.Game.GoalsView;

namespace FE3HAccess.Game;

// The instruction screens of the monastery day: the student picker, the
// lecture question, the report on goals, and the group-task chooser.
internal static class LessonsView
{
    /// <summary>
    /// Indexed by the motivation level after clamping into 0 to 4, so a level of 7 still reads
    /// "full" and a negative one reads "empty".
    /// </summary>
    private static readonly string[] MotivationWords = { "empty", "a quarter", "half", "three quarters", "full" };

    /// <summary>
    /// Reads out the student under the list cursor, adding motivation when the roster record yields
    /// it, with the partner card as the detail line. The heading joins the screen title, the points
    /// in hand and, for the title help role, the help text.
    /// </summary>
    internal static MenuView Students(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var state = ctx.ListState(w.Address);
        // A cursor outside the id list means the list is not ready, so nothing is said rather than
        // reading an id that is not there.
        if (state is not { Cursor: var i, Ids.Count: var n } || i < 0 || i >= n) return null;
        string name = ctx.PersonName(state.Value.Ids[i]);
        if (name == null) return null;
        int person = state.Value.Ids[i];
        BattleContext bc = ctx.BattleCtx();
        // Without a battle context there is no roster record; motivation and the partner card are
        // then left out instead of dropping the whole line.
        ulong? record = bc is null ? null : Roster.Record(bc, person);
        int? motivation = GoalsView.Motivation(ctx, c, record);
        // For example, motivation 2 gives "Name, motivation half".
        string spoken = motivation is not { } m
            ? name
            : name + ", motivation " + MotivationWords[Math.Clamp(m, 0, MotivationWords.Length - 1)];

        // Needs both the battle context and the record; otherwise the detail is null.
        string partner = bc is null || record is not { } rec ? null : MonasteryScreens.PartnerCard(ctx, bc, rec, person);
        return new MenuView($"instruct:{w.Address:X}",
            MenuView.Join(ScreenTitle(ctx, c), Points(ctx, c),
                c.Help == HelpRole.Title ? ctx.HelpText() : null),
            spoken, partner) { Place = (i, n) };
    }

    /// <summary>
    /// Uses the same cursor rule as Students, but gives no panel at all without a battle context or
    /// roster record. The key carries the person, so moving to another student gives a fresh panel.
    /// Goal comes from GoalsView through the static import.
    /// </summary>
    internal static Panel StudentsPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.ListState(w.Address) is not { Cursor: var i } state || i < 0 || i >= state.Ids.Count) return null;
        BattleContext bc = ctx.BattleCtx();
        if (bc is null) return null;
        int person = state.Ids[i];
        if (Roster.Record(bc, person) is not { } record) return null;
        return InfoBuffers.PanelOf($"instruct:{w.Address:X}:{person}",
            Buffers(ctx, w, c, bc, record, person, Goal(ctx, c, record)).ToArray());
    }

    // Points in hand.
    private static string Points(MenuContext ctx, WidgetClass c)
    {
        // A zero game pointer or a count of 100 or more counts as not loaded, so no points are
        // said. With a label L and a count of 7 the result is "L 7".
        if (!ctx.Mem.TryReadPointer(ctx.MainBase + c.Fields["game"], out ulong game) || game == 0
            || ctx.U8(game + c.Fields["pointsAt"]) is not { } points || points >= 100)
            return null;
        string label = ctx.Msg(c.Texts["points"]);
        return label is null ? null : FormattableString.Invariant($"{label} {points}");
    }

    // The screen's heading, from the widget that draws it. Every role the game
    // gives a title shares the class, so the role decides which word.
    private static string ScreenTitle(MenuContext ctx, WidgetClass c)
    {
        // The first widget of the title class wins if its role is between 1 and 99999 and resolves
        // in message table 1. The class's own title is the fallback.
        foreach (UiWidget w in ctx.Widgets)
            if (w.Class == c.Fields["titleWidget"]
                && ctx.I32(w.Address + c.Fields["titleAt"]) is { } role && role is > 0 and < 100000
                && ctx.Msg(new MsgRef(1, role)) is { } title)
                return title;
        return ctx.Msg(c.Title);
    }

    /// <summary>
    /// Says the answer under the cursor, headed by the asking person's name and the question text.
    /// The key holds the person, so a new asker gives a new view.
    /// </summary>
    internal static MenuView Question(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.ListState(w.Address) is not { Cursor: var i, Ids.Count: var n } || i < 0 || i >= n)
            return null;
        string answer = Answer(ctx, w, c, i);
        // An answer slot without a pointer drops the whole line, as does an unknown person.
        if (answer is null || ctx.I32(w.Address + c.Fields["personAt"]) is not { } person
            || ctx.PersonName(person) is not { } name) return null;
        string text = QuestionText(ctx, c, person);
        return new MenuView($"lectureQuestion:{w.Address:X}:{person}",
            text == null ? name : name + ": " + text, answer, null) { Place = (i, n) };
    }

    internal static Panel QuestionPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // Unlike Question, this needs no valid cursor, only the count. The buffer holds the
        // question text, which can be null, followed by answers 0 to n-1; answers past the eighth
        // come out null.
        if (ctx.ListState(w.Address) is not { Ids.Count: var n }
            || ctx.I32(w.Address + c.Fields["personAt"]) is not { } person
            || ctx.PersonName(person) is not { } name) return null;
        var buffer = new List<string> { QuestionText(ctx, c, person) };
        buffer.AddRange(Enumerable.Range(0, n).Select(i => Answer(ctx, w, c, i)));
        return InfoBuffers.PanelOf($"lectureQuestion:{w.Address:X}:{person}",
            InfoBuffers.Of(name, buffer.ToArray()));
    }

    // One of the eight answers, nothing when the pointer is not set.
    private static string Answer(MenuContext ctx, UiWidget w, WidgetClass c, int i)
        => i is >= 0 and < 8
            && ctx.Mem.TryReadPointer(w.Address + c.Fields["answers"] + (ulong)i * c.Fields["answerStride"], out ulong p) && p != 0
            ? ctx.Text(p, 1024) : null;

    private static string QuestionText(MenuContext ctx, WidgetClass c, int person)
    {
        Fields f = c.Fields;
        // Persons from dlcFrom to dlcTo, both ends included, read from the DLC script, whose table
        // is indexed from zero. With dlcFrom 10, person 12 is row 2.
        bool dlc = person >= f.Int("dlcFrom") && person <= f.Int("dlcTo");
        if (!ctx.Mem.TryReadPointer(ctx.MainBase + f[dlc ? "scriptDlc" : "script"], out ulong script)
            || script == 0) return null;
        // The column follows the game's part. Only a partTwoAt byte of exactly 1 picks the
        // part-two column; a missing game pointer falls back to part one.
        bool second = ctx.Mem.TryReadPointer(ctx.MainBase + f["game"], out ulong game) && game != 0
            && ctx.U8(game + f["partTwoAt"]) is 1;
        return GameText.Clean(GameText.Msg(ctx.Mem, script, f.Int("questionTable"),
            dlc ? person - f.Int("dlcFrom") : person, f.Int(second ? "partTwoColumn" : "partOneColumn")));
    }

    /// <summary>
    /// Handles the yes/no window for a goal change: button 0 reads the yes text and 1 the no text.
    /// Any other value gives no view.
    /// </summary>
    internal static MenuView GoalRequest(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        if (ctx.I32(w.Address + f["personAt"]) is not { } person
            || ctx.PersonName(person) is not { } name
            || ctx.I32(w.Address + f["buttonAt"]) is not { } button || button is < 0 or > 1)
            return null;
        if (ctx.Msg(c.Texts[button == 0 ? "yes" : "no"]) is not { } spoken) return null;
        // Goals appear here as descriptions only; the panel adds their names.
        string from = GoalWords(ctx, c, w.Address + f["fromAt"], false);
        string to = GoalWords(ctx, c, w.Address + f["toAt"], false);
        string request = RequestText(ctx, c, w, person);
        string body = MenuView.Join(request != null ? name + ": " + request : name, ctx.Msg(c.Texts["question"]),
            from == null ? null : "From: " + from, to == null ? null : "To: " + to);
        // Position takes the button index, so yes is place 0 and no is place 1.
        return new MenuView($"goalRequest:{w.Address:X}:{person}", body, spoken, null) { Position = button };
    }

    // The request and the question, then the goals before and after, under the
    // person's name.
    internal static Panel GoalRequestPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        if (ctx.I32(w.Address + f["personAt"]) is not { } person
            || ctx.PersonName(person) is not { } name) return null;
        string from = GoalWords(ctx, c, w.Address + f["fromAt"], true);
        string to = GoalWords(ctx, c, w.Address + f["toAt"], true);
        return InfoBuffers.PanelOf($"goalRequest:{w.Address:X}:{person}", InfoBuffers.Of(name,
            RequestText(ctx, c, w, person), ctx.Msg(c.Texts["question"]),
            from == null ? null : "From: " + from, to == null ? null : "To: " + to));
    }

    private static string RequestText(MenuContext ctx, WidgetClass c, UiWidget w, int person)
    {
        Fields f = c.Fields;
        // Uses the same DLC range rule as QuestionText, but the DLC side reads its own request
        // table.
        bool dlc = person >= f.Int("dlcFrom") && person <= f.Int("dlcTo");
        // The request byte chooses the column, so two requests from the same person read different
        // lines.
        if (ctx.U8(w.Address + f["requestAt"]) is not { } request || !ctx.Mem.TryReadPointer(
            ctx.MainBase + f[dlc ? "scriptDlc" : "script"], out ulong script) || script == 0) return null;
        return GameText.Clean(GameText.Msg(ctx.Mem, script, f.Int(dlc ? "requestTableDlc" : "requestTable"),
            dlc ? person - f.Int("dlcFrom") : person, request));
    }

    // A goal's description, with its name first for the line that announces the
    // change. A goal id outside 0 to 255 gives no words.
    private static string GoalWords(MenuContext ctx, WidgetClass c, ulong at, bool named)
    {
        // Both the description and the name are found by adding the goal id to a base message. A
        // missing name still leaves the description.
        if (ctx.I32(at) is not { } goal || goal is < 0 or > 255
            || ctx.Msg(c.Texts["descriptions"].Plus(goal)) is not { } description) return null;
        return !named ? description
            : ctx.Msg(c.Texts["names"].Plus(goal)) is not { } name ? description : name + ". " + description;
    }

    /// <summary>
    /// Reads out the task under the cursor with who holds it and how they feel about it, e.g.
    /// "Name, A and B, A likes it". The task description is the detail line.
    /// </summary>
    internal static MenuView Tasks(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.ListState(w.Address) is not { Cursor: var i, Ids: { Count: var n } ids } || i < 0 || i >= n)
            return null;
        BattleContext bc = ctx.BattleCtx();
        if (bc is null) return null;
        int task = ids[i];
        if (TaskName(ctx, c, task) is not { } name) return null;
        // Pair scans the roster records, so this shows at most two people as the assignments stand
        // in memory.
        var pair = Pair(bc, c, task);
        var spoken = new List<string> { name };
        // An empty pair is said as "unassigned". A pair whose names all fail says only the task
        // name.
        if (pair.Count == 0) spoken.Add("unassigned");
        else
        {
            var people = pair.Select(p => (p, n: ctx.PersonName(p))).Where(p => p.n != null).ToList();
            if (people.Count > 0) spoken.Add(string.Join(" and ", people.Select(p => p.n)));
            foreach (var (id, who) in people)
            {
                // A taste of zero or an unreadable grid adds nothing for that person.
                if (Taste(ctx, bc, c, id, task) is { } t && t != 0) spoken.Add(who + " " + (t > 0 ? "likes" : "dislikes") + " it");
            }
        }

        return new MenuView($"groupTasks:{w.Address:X}",
            MenuView.Join(ScreenTitle(ctx, c), c.Help == HelpRole.Title ? ctx.HelpText() : null),
            string.Join(", ", spoken), Description(ctx, c, task)) { Place = (i, n) };
    }

    // The settlement of a doubles task: who gained what, and what that skill has
    // reached.
    internal static MenuView TaskResult(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        if (ctx.BattleCtx() is not { } bc) return null;
        var lines = new List<string>();
        int? task = null;
        foreach (var block in new[] { "blockA", "blockB" })
        {
            ulong at = w.Address + f[block];
            // Any failed read, a negative gain or a skill outside 0 to skills-1 in either block
            // abandons the whole result, not just that line.
            if (ctx.I32(at + f["personAt"]) is not { } person || ctx.PersonName(person) is not { } name
                || ctx.I32(at + f["skillAt"]) is not { } skill || skill is < 0 || skill >= f.Int("skills")
                || SkillName(ctx, skill) is not { } skillName
                || ctx.I32(at + f["gainAt"]) is not { } gain || gain < 0
                || ctx.I32(at + f["beforeAt"]) is not { } before
                || Roster.Record(bc, person) is not { } record) return null;
            // The task comes from the first block whose record holds an id below taskCount; ??=
            // keeps it once it is set.
            task ??= ctx.U8(record + f["taskAt"]) is { } t && t < f.Int("taskCount") ? t : null;
            // If the stored experience already differs from before, the current standing comes
            // from StatusView. If it still equals before, the rank is worked out from the stored
            // rank byte and before plus gain.
            string now = ctx.U16(record + f["skillExp"] + (ulong)skill * 2) is not { } after ? null
                : after != before
                    ? StatusView.SkillWords(ctx, bc, record, skill, f["skillExp"])
                    : ctx.U8(record + bc.Layout.Tables["units"].Fields["skillRanks"].Offset + (ulong)skill) is { } rank
                        ? RankWords(bc, rank, before + gain) : null;
            // Gives "A: S +3, now R" when a standing is known, otherwise only the gain.
            lines.Add(now != null
                ? FormattableString.Invariant($"{name}: {skillName} +{gain}, now {now}")
                : FormattableString.Invariant($"{name}: {skillName} +{gain}"));
        }

        // The header is null when neither record gave a valid task.
        string header = task is { } t2 ? TaskName(ctx, c, t2) : null;
        return new MenuView($"taskResult:{w.Address:X}",
            MenuView.Join(ScreenTitle(ctx, c), header), MenuView.Join(lines.ToArray()), null);
    }

    // The rank an experience has reached, with what is left to the next rank
    // when that is known.
    private static string RankWords(BattleContext bc, int rank, int exp)
    {
        BattleTable steps = bc.Layout.Tables["skillSteps"];
        // Need gives the step size for rank r. It is null when r is outside the table or the
        // table's chain does not resolve.
        long? Need(int r) => r < 0 || r >= steps.Count
            || !steps.Chain.TryResolve(bc.Mem, bc.Main, out ulong at)
                ? null
                : BattleReader.Read(bc.Mem, (ulong)((long)at + r * (long)steps.Stride)
                    + steps.Fields["need"].Offset, FieldType.U16);
        // Only one step is taken. With rank 2, a need of 100 and exp 130, the rank becomes 3 with
        // 30 carried over.
        if (Need(rank) is { } step and > 0 && exp >= step) { rank++; exp -= (int)step; }
        string word = UnitRecord.RankName(rank);
        // Continuing the example, a need of 150 for rank 3 gives "word, 120 to next". A next need
        // of zero, or one below the carried experience, leaves the bare word.
        return word == null ? null
            : Need(rank) is { } next && next >= exp && next > 0
                ? FormattableString.Invariant($"{word}, {next - exp} to next") : word;
    }

    /// <summary>
    /// Null when the layout has no prep rule.
    /// </summary>
    private static string SkillName(MenuContext ctx, int k)
        => ctx.Layout.Prep is PrepRule prep ? ctx.Msg(prep.Word("skillNames").Plus(k)) : null;

    /// <summary>
    /// Two windows share this widget. A buttonsAt of 1 means the Execute/Cancel confirmation;
    /// anything else means the person list. Both need the task panel widget and the task id it
    /// holds.
    /// </summary>
    internal static MenuView Picker(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        if (ctx.ListState(w.Address) is not { Cursor: var i, Ids: { Count: var n } ids } || i < 0 || i >= n
            || ctx.BattleCtx() is not { } bc || TaskPanel(ctx, c) is not { } panel
            || ctx.I32(panel + f["panelTask"]) is not { } task
            || TaskName(ctx, c, task) is not { } taskName) return null;

        // The support rank and the expected stars form the detail line of both windows.
        string pair = PairWords(ctx, bc, c, panel, task) is { } words
            ? MenuView.Join(words.left, words.right) : null;
        if (ctx.I32(w.Address + f["buttonsAt"]) is 1)
        {
            if (ctx.I32(panel + f["buttonAt"]) is not { } button || button is < 0 or > 1
                || ctx.Msg(c.Texts[button == 0 ? "execute" : "cancel"]) is not { } chosen) return null;
            // The two people placed on the panel; slots whose id or name fails are skipped.
            var names = (new[] { f["panelA"], f["panelB"] })
                .Select(o => ctx.I32(panel + o) is { } p ? ctx.PersonName(p) : null)
                .OfType<string>().ToList();
            return new MenuView($"groupPicker:{w.Address:X}:buttons",
                MenuView.Join(taskName + ": " + string.Join(" and ", names), pair), chosen, null) { Position = button };
        }
        int person = ids[i];
        if (ctx.PersonName(person) is not { } name) return null;
        var spoken = new List<string> { name };
        // The chosen and enabled bytes are one per list row, indexed by the row number.
        bool marked = ctx.U8(w.Address + f["chosen"] + (ulong)i) is 1;
        if (marked) spoken.Add("chosen");
        if (Taste(ctx, bc, c, person, task) is { } t && t != 0) spoken.Add(t > 0 ? "likes this task" : "dislikes this task");
        // TaskSkillRank may be null; OfType drops it when joining, as it drops a missing
        // "unavailable" text.
        spoken.Add(TaskSkillRank(ctx, bc, c, person, task));
        // A row already chosen is not called unavailable, even when its enabled byte is 0.
        if (!marked && ctx.U8(w.Address + f["enabled"] + (ulong)i) is 0) spoken.Add(ctx.Msg(c.Texts["unavailable"]));
        // Every chosen row goes into the heading, not only the cursor's, e.g. "A and B chosen".
        string taking = Enumerable.Range(0, n)
            .Where(i => ctx.U8(w.Address + f["chosen"] + (ulong)i) is 1)
            .Select(i => ctx.PersonName(ids[i]))
            .OfType<string>().ToList() is { Count: > 0 } yes
                ? string.Join(" and ", yes) + " chosen" : null;
        return new MenuView($"groupPicker:{w.Address:X}", MenuView.Join(taskName, taking,
            c.Help == HelpRole.Title ? ctx.HelpText() : null), string.Join(", ", spoken.OfType<string>()), pair) { Place = (i, n) };
    }

    internal static Panel PickerPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        // Uses the same guards as Picker. The first buffer holds the task, its description and the
        // pair lines; the person's grid buffers follow only in the list window.
        if (ctx.ListState(w.Address) is not { Cursor: var i, Ids: { Count: var n } ids } || i < 0 || i >= n
            || ctx.BattleCtx() is not { } bc || TaskPanel(ctx, c) is not { } panel
            || ctx.I32(panel + f["panelTask"]) is not { } task
            || TaskName(ctx, c, task) is not { } taskName) return null;
        var lines = PairWords(ctx, bc, c, panel, task);

        var buffer = new List<InfoBuffer>
        {
            InfoBuffers.Of(taskName, Description(ctx, c, task), lines?.left, lines?.right),
        };
        int person = ids[i];
        if (ctx.I32(w.Address + f["buttonsAt"]) is not 1 && PrepGrid.Buffers(ctx, w, person, false) is { } grid)
            buffer.AddRange(grid.Buffers);

        // buttonsAt is part of the key because the Execute/Cancel window and
        // the person list do not continue each other; at equal cursor rows the
        // key would otherwise keep the first window's panel.
        return InfoBuffers.PanelOf(
            $"groupPicker:{w.Address:X}:{person}:{ctx.I32(w.Address + f["buttonsAt"])}", buffer.ToArray());
    }

    /// <summary>
    /// Returns the first widget of the panel class, or null when none is on screen.
    /// </summary>
    private static ulong? TaskPanel(MenuContext ctx, WidgetClass c)
    {
        foreach (UiWidget w in ctx.Widgets)
            if (w.Class == c.Fields["panel"]) return w.Address;
        return null;
    }

    // The task's skill and the person's rank in it, skill name first.
    private static string TaskSkillRank(MenuContext ctx, BattleContext bc, WidgetClass c, int person, int task)
    {
        Fields f = c.Fields;
        // skill is a byte, so only its upper bound needs checking. The rank comes from the units
        // table's skillRanks bytes, one per skill.
        if (task is < 0 || task >= f.Int("taskCount")
            || !ctx.Mem.TryReadPointer(ctx.MainBase + f["tasks"], out ulong tasks) || tasks == 0
            || ctx.U8(tasks + f["recordsAt"] + (ulong)task * f["taskStride"] + f["taskSkill"]) is not { } skill
            || skill >= f.Int("skills")
            || Roster.Record(bc, person) is not { } record
            || ctx.U8(record + bc.Layout.Tables["units"].Fields["skillRanks"].Offset + skill) is not { } rank
            || UnitRecord.RankName(rank) is not { } word
            || ctx.Layout.Prep is not PrepRule prep || ctx.Msg(prep.Word("skillNames").Plus(skill)) is not { } skillName)
            return null;
        // A skill name S and a rank word W give "S W".
        return skillName + " " + word;
    }

    // The pair's support rank, and the stars the task is expected to earn.
    private static (string left, string right)? PairWords(MenuContext ctx, BattleContext bc, WidgetClass c,
        ulong panel, int task)
    {
        Fields f = c.Fields;
        // Both ids must lie in 0 to 1200 and differ, and every rank and text must resolve.
        if (ctx.I32(panel + f["panelA"]) is not { } a || ctx.I32(panel + f["panelB"]) is not { } b
            || a is < 0 or > 1200 || b is < 0 || b > 1200 || a == b
            || ctx.Layout.Support is not { } support
            || SupportView.PairRanks(ctx, support, a, b) is not ({ } before, { } after)
            || ctx.Msg(c.Texts["supportLevel"]) is not { } label || ctx.Msg(c.Texts["expected"]) is not { } verb)
            return null;
        // An after of 0 reads "none". Otherwise the current rank's name is used, or "no rank" when
        // before has no name.
        string now = after != 0 ? SupportRanks.Name(before) ?? "no rank" : "none";
        string rank = after > before ? label + " " + now + ", up to " + SupportRanks.Name(after)
            : label + " " + now;
        // If either person's taste is missing, both lines are dropped.
        if (Taste(ctx, bc, c, a, task) is not { } tasteA || Taste(ctx, bc, c, b, task) is not { } tasteB)
            return null;

        // Each like adds a star and each dislike takes one off. Support adds a base of one star
        // plus one for every two levels, and the total is clamped to 0 to 5. With before 0 and
        // both liking, (20+20+20)/20 = 3. With before 3 the base is 60, so two likes give 5. Two
        // dislikes at before 0 give -20, which is clamped to 0.
        int stars = Math.Clamp(Math.Sign(tasteA) * 20 + Math.Sign(tasteB) * 20
            + 20 * (1 + (before + 1) / 2), 0, 100) / 20;
        return (rank, FormattableString.Invariant($"{verb} {stars} of 5 stars"));
    }

    /// <summary>
    /// Ids outside 0 to taskCount-1 give null.
    /// </summary>
    private static string TaskName(MenuContext ctx, WidgetClass c, int task)
        => task is >= 0 && task < c.Fields.Int("taskCount")
            ? ctx.Msg(c.Texts["names"].Plus(task)) : null;

    /// <summary>
    /// Newlines become spaces, so the description reads as one line.
    /// </summary>
    private static string Description(MenuContext ctx, WidgetClass c, int task)
        => task is >= 0 && task < c.Fields.Int("taskCount")
            && ctx.Msg(c.Texts["descriptions"].Plus(task)) is { } text
                ? text.Replace('\n', ' ') : null;

    /// <summary>
    /// Walks the roster records in order and keeps the first two whose person id is at most 1200
    /// and whose task byte equals task. A missing roster rule or an unresolved table gives an empty
    /// list, not null.
    /// </summary>
    internal static List<int> Pair(BattleContext bc, WidgetClass c, int task)
    {
        var pair = new List<int>();
        if (bc.Layout.Roster is not RosterRule roster
            || !roster.Table.TryResolve(bc.Mem, bc.Main, out ulong r)) return pair;
        for (int i = 0; i < roster.Count && pair.Count < 2; i++)
        {
            ulong rec = r + (ulong)i * roster.Stride;
            // A failed read gives null, which never equals task, so that record is skipped.
            if (BattleReader.Read(bc.Mem, rec + roster.Person, FieldType.U16) is { } p && p <= 1200
                && BattleReader.Read(bc.Mem, rec + c.Fields["taskAt"], FieldType.U8) == task)
                pair.Add((int)p);
        }
        return pair;
    }

    /// <summary>
    /// Gives the person's signed liking for a task: positive for likes, negative for dislikes, zero
    /// for neutral. It is null only when the grid pointer is missing or the cell can't be read.
    /// </summary>
    internal static int? Taste(MenuContext ctx, BattleContext bc, WidgetClass c, int person, int task)
    {
        Fields f = c.Fields;
        if (!ctx.Mem.TryReadPointer(ctx.MainBase + f["likes"], out ulong grid) || grid == 0) return null;
        int row;
        // Ids below directBelow index the grid directly. Ids in the wolves range map through their
        // saveDataId in the persons table. Every other id gets row -1.
        if (person < f.Int("directBelow")) row = person;
        else if (person >= f.Int("wolvesFrom") && person <= f.Int("wolvesTo")
            && bc.Layout.Tables["persons"] is { Chain: var chain } persons
            && chain.TryResolve(ctx.Mem, ctx.MainBase, out ulong entry)
            && BattleReader.Read(ctx.Mem, (ulong)((long)entry + person * (long)persons.Stride)
                + persons.Fields["saveDataId"].Offset, persons.Fields["saveDataId"].Type) is { } id)
            row = (int)id;
        else row = -1;
        // A person without a row counts as neutral, 0, rather than unknown.
        if (row < 0 || row >= f.Int("likeCount")) return 0;
        // The byte is read as signed, so 255 becomes -1, a dislike.
        return ctx.U8(grid + f["recordsAt"] + (ulong)row * f["likeStride"] + (ulong)task) is { } b ? (sbyte)b : null;
    }
}
