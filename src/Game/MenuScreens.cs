/*
 * Finds the one window the player is looking at among the live UI widgets and turns it into a
 * spoken MenuView and a side Panel. Top and Panel both walk ctx.Widgets, skip help bars and
 * widgets whose class is unknown, and keep only widgets that Read can actually read. Among those,
 * the highest layer wins, and a tie on one layer goes to the lower Rank. Read and PanelOf route
 * each widget kind to a reader, here or in a sibling screen class. The readers here share ListView
 * and TitleOf for rows and titles, and OccupantRows for people at a travel place.
 */
using System.Globalization;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// The generic screens, asked by widget class, never by index: each live page
/// is read through the class that serves it, and the pages share this one source.
internal static partial class MenuScreens
{
    /// <summary>
    /// Picks the frontmost readable window and returns its view. If no widget yields a view, it
    /// falls back to the game's help text.
    /// </summary>
    internal static MenuView? Top(MenuContext ctx)
    {
        // bestLayer starts at -1, so the first readable widget on layer 0 or above always takes
        // the lead. bestDepth starts at the largest int, so that first widget's rank also counts
        // as better.
        MenuView? best = null; int bestLayer = -1, bestDepth = int.MaxValue;
        foreach (var w in ctx.Widgets)
        {
            // Help bars never compete here; their text is only used as the fallback below.
            var cls = ctx.ClassOf(w); if (cls is null || cls.Kind == WidgetKind.HelpBar) continue;
            // A widget whose reader returns null cannot win, even on the top layer. This is how
            // closed or inactive windows that are still allocated get passed over.
            var view = Read(ctx, w, cls); if (view is null) continue;
            int depth = Rank(cls.Kind);
            // Higher layer wins outright, and on the same layer the lower rank wins. For example,
            // a YesNo (rank 0) and a List (rank 6) both on layer 3 give the YesNo, but a List on
            // layer 4 beats both. Both tests are strict, so of two widgets with equal layer and
            // rank the earlier one in ctx.Widgets stays.
            if (w.Layer > bestLayer || (w.Layer == bestLayer && depth < bestDepth)) { best = view; bestLayer = w.Layer; bestDepth = depth; }
        }
        if (best is not null) return best;
        string? help = ctx.HelpText();
        // The help text serves as both the key suffix and the title. Source marks the view as
        // coming from the help bar rather than from a window.
        return help is null ? null : new MenuView("help:" + help, help) { Source = "help" };
    }

    /// The side panel of the window Top picks, plus the cash line.
    internal static Panel? Panel(MenuContext ctx)
    {
        // Runs the same contest as Top but keeps the winning widget and class, because PanelOf
        // needs them rather than the view.
        UiWidget? won = null; WidgetClass? cls = null;
        int bestLayer = -1, bestDepth = int.MaxValue;
        foreach (var w in ctx.Widgets)
        {
            var c = ctx.ClassOf(w);
            if (c is null || c.Kind == WidgetKind.HelpBar || Read(ctx, w, c) is null) continue;
            int depth = Rank(c.Kind);
            // This is Top's winning test inverted: skip unless the layer is higher, or the layer
            // is equal and the rank lower. It must stay in step with Top, or the panel would
            // describe a different window from the one spoken.
            if (w.Layer <= bestLayer && (w.Layer != bestLayer || depth >= bestDepth)) continue;
            won = w; cls = c; bestDepth = depth; bestLayer = w.Layer;
        }
        // Read is called a second time for the winner so that WithMoney can fold its key, position
        // and place into the money-only panel key.
        var view = won is not null && cls is not null ? Read(ctx, won.Value, cls) : null;
        // WithMoney runs even when no widget won, so the cash line can be the whole panel.
        return WithMoney(ctx, won is not null && cls is not null ? PanelOf(ctx, won.Value, cls) : null, view);
    }

    /// The party's cash, added to the panel unless the panel already speaks it.
    private static Panel? WithMoney(MenuContext ctx, Panel? panel, MenuView? view)
    {
        // The cash reading is a pair: Item1 becomes the buffer's heading and Item2 its single
        // line.
        var money = MenuReader.Money(ctx);
        // With no cash reading, the panel, which may be null, passes through untouched.
        if (money is not { } m) return panel;
        // When a shop panel already holds the "you have" line in any of its buffers, the cash is
        // not added a second time.
        if (panel is not null && ShopList.YouHave(ctx) is { } you && panel.Buffers.Any(b => b.Items.Contains(you))) return panel;
        var row = new InfoBuffer(m.Item1, new[] { m.Item2 });
        // A money-only panel keys on the label plus the winning view's key, position and place, so
        // moving the cursor in that window yields a new key. Otherwise a copy of the panel gets
        // the row appended; the original list is left as it was.
        return panel is null
            ? new Panel($"money:{m.Item1}:{view?.Key}:{view?.Position}:{view?.Place}", new[] { row })
            : panel with { Buffers = panel.Buffers.Append(row).ToList() };
    }

    /// <summary>
    /// Arms are tested in order. The List arms therefore go, in turn, to a meal-partner person
    /// list, an activity-partner person list, any other person list, the dish row and the calendar
    /// options. Kinds without an arm give null, which leaves only the cash line.
    /// </summary>
    private static Panel? PanelOf(MenuContext ctx, UiWidget w, WidgetClass c) => c.Kind switch
    {
        WidgetKind.Shop => ShopList.Panel(ctx, w, c),
        WidgetKind.PanelItem => ShopList.PanelItemPanel(ctx, w, c),
        WidgetKind.Forge => ForgeView.Panel(ctx, w, c),
        WidgetKind.Status => StatusView.Panel(ctx, w, c),
        WidgetKind.Details => DetailsView.Panel(ctx, w, c),
        // A grid serving prep or a person list answers with the person at the cursor.
        WidgetKind.Grid when c.Prep || c.Items?.Person == true
            => GridPerson(ctx, w, c) is { } pl ? PrepGrid.Buffers(ctx, w, pl, c.Prep) : null,
        WidgetKind.List when c.Items?.Person == true && c.Fields.Has("prefRecord") => MonasteryScreens.MealPartnerPanel(ctx, w, c),
        WidgetKind.List when c.Items?.Person == true && c.Fields.Has("activityColumn") => MonasteryScreens.ActivityPartnerPanel(ctx, w, c),
        WidgetKind.List when c.Items?.Person == true => ctx.ListState(w.Address) is var (cursor, p) && cursor >= 0 && cursor < p.Count
            ? PrepGrid.Buffers(ctx, w, p[cursor], false) : null,
        WidgetKind.List when c.Fields.Has("dishRow") => MonasteryScreens.EventRowPanel(ctx, w, c),
        WidgetKind.List when c.Fields.Has("calendarPanel") => CalendarView.OptionsPanel(ctx, w, c),
        WidgetKind.Hire => InfoBuffers.WithItem(InfoBuffers.FromRow(Read(ctx, w, c)), ShopList.YouHave(ctx)),
        WidgetKind.Inventory or WidgetKind.UnitItems or WidgetKind.Trade or WidgetKind.Abilities
                 or WidgetKind.CombatArts or WidgetKind.Battalions or WidgetKind.Convoy
                 or WidgetKind.Reclass or WidgetKind.Replenish
            => InfoBuffers.FromRow(Read(ctx, w, c)),
        WidgetKind.TeaChoice => TeaTime.Panel(ctx, w, c),
        WidgetKind.FastTravel => FastTravelPanel(ctx, w, c),
        WidgetKind.BattleList => BattleList.Panel(ctx, w, c),
        WidgetKind.Seminar => SeminarView.Panel(ctx, w, c),
        WidgetKind.FacultyTraining => FacultyTraining.Panel(ctx, w, c),
        WidgetKind.Tournament => TournamentView.Panel(ctx, w, c),
        WidgetKind.CrestItems => JournalView.CrestPanel(ctx, w, c),
        WidgetKind.JournalUnits => JournalView.UnitsPanel(ctx, w, c),
        WidgetKind.JournalSkills or WidgetKind.SkillRanks or WidgetKind.ClassAbilities or WidgetKind.Appearance => JournalView.PersonPanel(ctx, w, c),
        WidgetKind.Goals => GoalsView.ListPanel(ctx, w, c),
        WidgetKind.GoalChoice => GoalsView.ChoicePanel(ctx, w, c),
        WidgetKind.GoalSkills => GoalsView.PickerPanel(ctx, w, c),
        WidgetKind.InstructStudents => LessonsView.StudentsPanel(ctx, w, c),
        WidgetKind.GroupTasks => InfoBuffers.FromRow(Read(ctx, w, c)),
        WidgetKind.GroupPicker => LessonsView.PickerPanel(ctx, w, c),
        WidgetKind.LectureQuestion => LessonsView.QuestionPanel(ctx, w, c),
        WidgetKind.GoalRequest => LessonsView.GoalRequestPanel(ctx, w, c),
        WidgetKind.TaskResult => InfoBuffers.FromRow(Read(ctx, w, c)),
        WidgetKind.Storehouse => InfoBuffers.FromRow(Read(ctx, w, c)),
        WidgetKind.QuestList => QuestList.Panel(ctx, w, c),
        WidgetKind.CountPrompt => CountPrompt.Panel(ctx, w, c),
        WidgetKind.CalendarDay => CalendarView.DayPanel(ctx, w, c),
        WidgetKind.CalendarEvents => CalendarView.EventPanel(ctx, w, c),
        WidgetKind.Roster => RosterView.Panel(ctx, w, c),
        WidgetKind.StatBonus => StatBonusView.Panel(ctx, w, c),
        WidgetKind.SaintStatues => SaintStatues.Panel(ctx, w, c),
        WidgetKind.Sauna => Sauna.Panel(ctx, w, c),
        WidgetKind.StudentCard => MonasteryScreens.StudentCardPanel(ctx, w, c),
        WidgetKind.QuestScreen => MonasteryScreens.QuestScreenPanel(ctx, w, c),
        WidgetKind.BulletinBoard => MonasteryScreens.BulletinBoardPanel(ctx, w, c)
                                    ?? InfoBuffers.FromRow(Read(ctx, w, c)),
        WidgetKind.HouseChoice or WidgetKind.BaitList or WidgetKind.ItemRows or WidgetKind.SeedList
                 or WidgetKind.CostList or WidgetKind.GardenPanel or WidgetKind.RecipeList
                 or WidgetKind.GiftList or WidgetKind.Undertakings
            => InfoBuffers.FromRow(Read(ctx, w, c)),
        WidgetKind.AdviceBox => MonasteryScreens.AdvicePanel(ctx, w, c),
        WidgetKind.ChoirResult => MonasteryScreens.ChoirResultPanel(ctx, w, c),
        _ => null,
    };

    /// The person id under a grid's cursor: row and column over the grid's own column count.
    private static int? GridPerson(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // The cursor row and the id list come from the shared list state, and the column comes
        // from the list layout's "column" offset. Either read failing gives no person.
        if (ctx.ListState(w.Address) is not var (row, ids)
            || ctx.I32(w.Address + ctx.Layout.List["column"]) is not { } col) return null;
        // Cells are laid out row by row. With 4 columns, row 2 and column 1 give index 2*4+1 = 9.
        int i = row * c.Fields.Int("columns") + col;
        // An index outside the id list, including a negative one from a negative column, gives no
        // person rather than a wrong one.
        if (i < 0 || i >= ids.Count) return null;
        return ids[i];
    }

    /// How deep a page sits among windows on one layer: lower wins.
    private static int Rank(WidgetKind k) => k switch
    {
        WidgetKind.YesNo => 0,
        WidgetKind.Notice => 1,
        WidgetKind.Tutorial => 2,
        WidgetKind.Choice => 3,
        WidgetKind.TeaTalk or WidgetKind.TeaChoice or WidgetKind.TeaMenu => 3,
        WidgetKind.TeaPrompt => 8,
        WidgetKind.TextBox or WidgetKind.AdviceResult or WidgetKind.TrainingResult => 1,
        WidgetKind.ChoirResult or WidgetKind.TournamentCongrats or WidgetKind.TournamentEnd
            or WidgetKind.ChapterBanner or WidgetKind.StatBonus or WidgetKind.SaintStatues => 5,
        WidgetKind.Sauna or WidgetKind.SaunaResult => 5,
        WidgetKind.SaveList => 4,
        WidgetKind.Form or WidgetKind.Birthday => 5,
        WidgetKind.Inventory or WidgetKind.FastTravel or WidgetKind.Shop or WidgetKind.UnitItems
            or WidgetKind.Details or WidgetKind.Trade or WidgetKind.Pulse => 5,
        WidgetKind.Convoy or WidgetKind.Reclass or WidgetKind.Hire or WidgetKind.PanelItem
            or WidgetKind.Options or WidgetKind.Forge or WidgetKind.Replenish => 5,
        WidgetKind.Abilities or WidgetKind.CombatArts or WidgetKind.Battalions or WidgetKind.Support
            or WidgetKind.Status or WidgetKind.Rally => 5,
        WidgetKind.Victory or WidgetKind.Message or WidgetKind.ClassShowcase => 5,
        WidgetKind.HouseChoice or WidgetKind.StudentCard or WidgetKind.QuestScreen or WidgetKind.BaitList
            or WidgetKind.BulletinBoard or WidgetKind.ItemRows or WidgetKind.ProfessorExp or WidgetKind.SeedList
            or WidgetKind.CostList or WidgetKind.GardenPanel or WidgetKind.RecipeList or WidgetKind.Examine
            or WidgetKind.GiftList or WidgetKind.MealResult or WidgetKind.ItemPopup or WidgetKind.AdviceBox
            or WidgetKind.LectureQuestion or WidgetKind.GoalRequest or WidgetKind.TaskResult => 5,
        WidgetKind.List or WidgetKind.Grid or WidgetKind.BattleList or WidgetKind.QuestList
            or WidgetKind.UnitList or WidgetKind.Roster or WidgetKind.Seminar or WidgetKind.CalendarDay
            or WidgetKind.CalendarEvents or WidgetKind.Goals or WidgetKind.Storehouse
            or WidgetKind.FacultyTraining or WidgetKind.Undertakings or WidgetKind.Tournament
            or WidgetKind.TournamentMatch or WidgetKind.InstructStudents or WidgetKind.GroupTasks
            or WidgetKind.GroupPicker => 6,
        WidgetKind.CrestItems or WidgetKind.ProfessorLevel or WidgetKind.JournalSkills
            or WidgetKind.SkillRanks or WidgetKind.ClassAbilities or WidgetKind.Appearance => 5,
        WidgetKind.JournalUnits => 6,
        WidgetKind.GoalChoice or WidgetKind.GoalSkills or WidgetKind.CountPrompt => 5,
        WidgetKind.Log or WidgetKind.Conditions => 7,
        WidgetKind.Ring => 8,
        _ => 8,
    };

    /// <summary>
    /// Maps a widget to its view by kind; null means the kind has no reader or the reader found
    /// nothing to say. Message reads its class title as the whole text. ClassShowcase rejects class
    /// indices outside 0 to 999 before looking up the name and description tables.
    /// </summary>
    internal static MenuView? Read(MenuContext ctx, UiWidget w, WidgetClass c) => c.Kind switch
    {
        WidgetKind.Title => Title(ctx, w, c),
        WidgetKind.YesNo => YesNo(ctx, w, c),
        // Its text is a cstring copied into the page's own buffer.
        WidgetKind.Notice => ctx.Text(w.Address + c.Fields["text"], 1024) is { } t
            ? new MenuView($"notice:{w.Address:X}:{t}", t) : null,
        WidgetKind.Tutorial => Tutorial(ctx, w, c),
        WidgetKind.List when c.ByCursor => CursorList(ctx, w, c),
        WidgetKind.List => ctx.ListState(w.Address) is var (cursor, p) && cursor >= 0 && cursor < p.Count
            ? Greyed(ctx, w, c, cursor, RowText(ctx, w, c, cursor, p[cursor]))
                is { } v ? v with { Place = (cursor, p.Count) } : null
            : null,
        WidgetKind.Shop => ShopList.View(ctx, w, c),
        WidgetKind.BattleList => BattleList.View(ctx, w, c),
        WidgetKind.QuestList => QuestList.View(ctx, w, c),
        WidgetKind.UnitItems => UnitItems(ctx, w, c),
        WidgetKind.Convoy => ConvoyView.View(ctx, w, c),
        WidgetKind.Reclass => ReclassView.View(ctx, w, c),
        WidgetKind.Inventory => Inventory(ctx, w, c),
        WidgetKind.FastTravel => FastTravel(ctx, w, c),
        WidgetKind.Grid => Grid(ctx, w, c),
        WidgetKind.Form => Form(ctx, w, c),
        WidgetKind.Birthday => Birthday(ctx, w, c),
        WidgetKind.SaveList => SaveSlots.View(ctx, w, c),
        WidgetKind.Choice => ChoiceOptions.View(ctx, w, c),
        WidgetKind.Log => LogView(ctx, w, c),
        WidgetKind.Ring => Ring(ctx, w, c),
        WidgetKind.Conditions => Conditions.View(ctx, w, c),
        WidgetKind.UnitList => UnitList.View(ctx, w, c),
        WidgetKind.Details => DetailsView.View(ctx, w, c),
        WidgetKind.Trade => TradeView.View(ctx, w, c),
        WidgetKind.Pulse => PulseView.View(ctx, w, c),
        WidgetKind.Abilities => AbilitiesView.Abilities(ctx, w, c),
        WidgetKind.CombatArts => AbilitiesView.CombatArts(ctx, w, c),
        WidgetKind.Battalions => BattalionsView.View(ctx, w, c),
        WidgetKind.Hire => HireView.View(ctx, w, c),
        WidgetKind.Replenish => HireView.Replenish(ctx, w, c),
        WidgetKind.PanelItem => ShopList.PanelItem(ctx, w, c),
        WidgetKind.Forge => ForgeView.View(ctx, w, c),
        WidgetKind.Options => OptionsView.View(ctx, w, c),
        WidgetKind.Support => SupportView.View(ctx, w, c),
        WidgetKind.Status => StatusView.View(ctx, w, c),
        WidgetKind.Rally => RallyView.View(ctx, w, c),
        WidgetKind.Roster => RosterView.View(ctx, w, c),
        WidgetKind.HouseChoice => MonasteryScreens.HouseChoice(ctx, w, c),
        WidgetKind.StudentCard => MonasteryScreens.StudentCard(ctx, w, c),
        WidgetKind.QuestScreen => MonasteryScreens.QuestScreen(ctx, w, c),
        WidgetKind.BaitList => MonasteryScreens.BaitList(ctx, w, c),
        WidgetKind.BulletinBoard => MonasteryScreens.BulletinBoard(ctx, w, c),
        WidgetKind.ItemRows => MonasteryScreens.ItemRows(ctx, w, c),
        WidgetKind.ProfessorExp => MonasteryScreens.ProfessorExp(ctx, w, c),
        WidgetKind.Examine => MonasteryScreens.Examine(ctx, w, c),
        WidgetKind.GiftList => MonasteryScreens.GiftList(ctx, w, c),
        WidgetKind.MealResult => MonasteryScreens.MealResult(ctx, w, c),
        WidgetKind.ItemPopup => MonasteryScreens.ItemPopup(ctx, w, c),
        WidgetKind.TextBox => MonasteryScreens.TextBox(ctx, w, c),
        WidgetKind.AdviceBox => MonasteryScreens.AdviceBox(ctx, w, c),
        WidgetKind.AdviceResult => MonasteryScreens.AdviceResult(ctx, w, c),
        WidgetKind.ChoirResult => MonasteryScreens.ChoirResult(ctx, w, c),
        WidgetKind.Seminar => SeminarView.View(ctx, w, c),
        WidgetKind.FacultyTraining => FacultyTraining.View(ctx, w, c),
        WidgetKind.TrainingResult => FacultyTraining.Result(ctx, w, c),
        WidgetKind.Undertakings => AbyssScreens.Undertakings(ctx, w, c),
        WidgetKind.Tournament => TournamentView.View(ctx, w, c),
        WidgetKind.TournamentMatch => TournamentFights.Match(ctx, w, c),
        WidgetKind.TournamentCongrats => TournamentFights.Congratulations(ctx, w, c),
        WidgetKind.TournamentEnd => TournamentFights.End(ctx, w, c),
        WidgetKind.ChapterBanner => ChapterBanner.Read(ctx, w, c),
        WidgetKind.StatBonus => StatBonusView.Read(ctx, w, c),
        WidgetKind.SaintStatues => SaintStatues.Read(ctx, w, c),
        WidgetKind.Sauna => Sauna.Read(ctx, w, c),
        WidgetKind.SaunaResult => Sauna.Result(ctx, w, c),
        WidgetKind.CrestItems => JournalView.CrestItems(ctx, w, c),
        WidgetKind.ProfessorLevel => JournalView.ProfLevel(ctx, w, c),
        WidgetKind.JournalSkills => JournalView.Skills(ctx, w, c),
        WidgetKind.SkillRanks => JournalView.SkillRanks(ctx, w, c),
        WidgetKind.ClassAbilities => JournalView.ClassAbilities(ctx, w, c),
        WidgetKind.JournalUnits => JournalView.Units(ctx, w, c),
        WidgetKind.Appearance => JournalView.Appearance(ctx, w, c),
        WidgetKind.Goals => GoalsView.List(ctx, w, c),
        WidgetKind.GoalChoice => GoalsView.Choice(ctx, w, c),
        WidgetKind.GoalSkills => GoalsView.SkillPicker(ctx, w, c),
        WidgetKind.InstructStudents => LessonsView.Students(ctx, w, c),
        WidgetKind.GroupTasks => LessonsView.Tasks(ctx, w, c),
        WidgetKind.GroupPicker => LessonsView.Picker(ctx, w, c),
        WidgetKind.LectureQuestion => LessonsView.Question(ctx, w, c),
        WidgetKind.GoalRequest => LessonsView.GoalRequest(ctx, w, c),
        WidgetKind.TaskResult => LessonsView.TaskResult(ctx, w, c),
        WidgetKind.Storehouse => StorehouseView.View(ctx, w, c),
        WidgetKind.CountPrompt => CountPrompt.View(ctx, w, c),
        WidgetKind.CalendarDay => CalendarView.DayCursor(ctx, w, c),
        WidgetKind.CalendarEvents => CalendarView.EventsList(ctx, w, c),
        WidgetKind.SeedList => MonasteryScreens.SeedList(ctx, w, c),
        WidgetKind.CostList => MonasteryScreens.CostList(ctx, w, c),
        WidgetKind.GardenPanel => MonasteryScreens.GardenPanel(ctx, w, c),
        WidgetKind.RecipeList => MonasteryScreens.RecipeList(ctx, w, c),
        WidgetKind.Victory => Victory(ctx, w, c),
        WidgetKind.TeaTalk => TeaTime.Talk(ctx, w, c),
        WidgetKind.TeaPrompt => TeaTime.Prompt(ctx, w, c),
        WidgetKind.TeaChoice => TeaTime.Choice(ctx, w, c),
        WidgetKind.TeaMenu => TeaTime.Menu(ctx, w, c),
        WidgetKind.Message => ctx.Msg(c.Title) is { } message
            ? new MenuView($"message:{w.Address:X}", message) : null,
        WidgetKind.ClassShowcase => ctx.I32(w.Address + c.Fields["classAt"]) is { } shown && shown >= 0 && shown < 1000
            && ctx.Msg(c.Items?.For(shown)) is { } className
            ? new MenuView($"classShowcase:{w.Address:X}:{shown}", className, ctx.Msg(c.Details?.For(shown)))
            : null,
        _ => null,
    };

    /// The ready-to-leave screen: the stage label and the turn line, then
    /// "MVP: name" when the game names one.
    private static MenuView? Victory(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // The battle index must lie in 0 to 10000 and name a stage label in the class's item
        // table, or there is no victory view at all.
        if (ctx.I32(w.Address + f["battle"]) is not { } battle || battle is < 0 or > 10000
            || ctx.Msg(c.Items?.For(battle)) is not { } label) return null;
        string? turn = null;
        if (ctx.BattleCtx() is { } bx
            && BattleReader.ScalarOrNull(ctx.Mem, ctx.MainBase, bx.Layout, "turn") is { } count
            && bx.Layout.Texts.TryGetValue("turn", out var t))
            turn = GameText.Clean(bx.Raw(t)?.Replace("\u001B%d1", count.ToString(CultureInfo.InvariantCulture)));
        // The MVP id is a u16 person id. When it cannot be read or has no name, the MVP line is
        // left out.
        string? mvp = ctx.U16(w.Address + f["mvp"]) is { } mvpId
            && ctx.PersonName(mvpId) is { } mvpName ? $"MVP: {mvpName}" : null;
        // The key is the window address alone, so the view stays the same while the screen is up.
        return new MenuView($"victory:{w.Address:X}", "Stage complete!",
            MenuView.Join(label, turn), mvp);
    }

    /// The log window: the selected entry, under its speaker when there is one.
    private static MenuView LogView(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // The window title falls back to "Log" when the layout's log text does not resolve.
        string title = ctx.Msg(ctx.Layout.Text("log")) ?? "Log";
        string? body = null; (int, int)? place = null;
        // An entry is read only when the dialogue log exists and the selected index lies in 0 to
        // count-1. The entry also has to carry text.
        if (ctx.Dialogue is { } dl
            && ctx.I32(w.Address + c.Fields["selected"]) is { } sel
            && ctx.I32(w.Address + c.Fields["count"]) is { } n
            && sel >= 0 && sel < n
            && DialogueLog.Read(ctx.Mem, ctx.MainBase, dl, sel) is { } e
            && e.Text is { } line)
        {
            // Narration without a speaker is spoken bare; otherwise it reads "Speaker: line".
            body = e.Speaker is null ? line : e.Speaker + ": " + line;
            place = (sel, n);
        }
        // A view is returned even when no entry could be read. The log window then still wins its
        // layer and speaks just its title.
        return new MenuView($"log:{w.Address:X}", title, body) { Place = place };
    }

    private static MenuView? Title(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // Both flags are single bytes, and only the exact value 1 counts as set.
        var f = c.Fields;
        // The opening screen has two states at one address: the logo splash
        // and the menu. Both are live flags on the instance, not inferred from the cursor.
        if (ctx.U8(w.Address + f["logoFlag"]) is 1) return new MenuView("title:logo", c.LogoSpeech);
        // With neither the logo nor the menu flag set, the title widget yields nothing, so another
        // window or the help text can win.
        if (ctx.U8(w.Address + f["menuFlag"]) is not 1) return null;
        // The ids array's length is read from the idCount field. Each id indexes the class's item
        // table.
        var ids = ctx.U16Array(w.Address + f["idCount"], w.Address + f["ids"]);
        // A missing array or a cursor outside it returns null rather than guessing a row.
        if (ctx.I32(w.Address + f["cursor"]) is not { } cursor || ids is null
            || cursor < 0 || cursor >= ids.Count) return null;
        // An id with no message is spoken as "Item n". Place gives the cursor and the number of
        // entries.
        return new MenuView("title:menu", c.Speech, ctx.Msg(c.Items?.For(ids[cursor])) ?? $"Item {ids[cursor]}")
            { Place = (cursor, ids.Count) };
    }

    private static MenuView? YesNo(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // The question is a cstring of up to 1024 bytes inside the widget. Without it the dialog
        // is not read at all.
        string? question = ctx.Text(w.Address + f["question"], 1024);
        if (question is null
            || ctx.I32(w.Address + f["cursor"]) is not { } cur
            || ctx.U32(w.Address + f["count"]) is not { } cnt) return null;
        // The answer is read only for a cursor within the count, and only when the count is at
        // most 8. Each choice is a fixed-size cstring slot. With a stride of 0x40, cursor 1 reads
        // the slot at choice+0x40, limited to 0x40 bytes.
        string? answer = cur >= 0 && cur < cnt && cnt <= 8
            ? ctx.Text(w.Address + f["choice"] + (ulong)cur * f["choiceStride"],
                       (int)f["choiceStride"])
            : null;
        // The key carries the question, so a new question at the same address is treated as a new
        // view. Position carries the raw cursor even when no answer was read.
        return new MenuView($"yesno:{w.Address:X}:{question}", question, answer, SaveSlots.BookmarkBoxWords(ctx)) { Position = cur };
    }

    private static MenuView? Tutorial(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // The tutorial is accepted only with a page count of 1 to 64, a page within that count,
        // and an id of at most 100000. Anything else is taken as not yet filled in.
        if (ctx.U32(w.Address + f["id"]) is not { } id || ctx.I32(w.Address + f["page"]) is not { } page
            || ctx.U32(w.Address + f["pageCount"]) is not { } count
            || count is 0 or > 64 || page < 0 || page >= count || id > 100_000) return null;
        // With the talk box up, its current line, under the speaker's name, is the page.
        if (f.Has("talkBox")
            && ctx.Widgets.FirstOrDefault(o => o.Class == f["talkBox"]) is { Address: not 0 } talk
            && ctx.I32(w.Address + f["talkPage"]) is { } tp && tp >= 0 && tp < count)
        {
            // The talk box's text is read from the talk widget found above, not from this tutorial
            // widget.
            string? line = ctx.Text(talk.Address + f["talkText"], 1024);
            // An empty line gives no body. A non-empty speaker name of up to 64 bytes prefixes the
            // line as "Name: line".
            string? spoken = string.IsNullOrEmpty(line) ? null
                : ctx.Text(talk.Address + f["talkName"], 64) is { Length: > 0 } speaker ? speaker + ": " + line : line;
            // In talk mode the page label uses the talk page index, not the tutorial's own page
            // field.
            return new MenuView($"tutorial:{w.Address:X}:{id}", ctx.TutorialMsg((int)id) ?? "Tutorial", spoken)
                { Page = $"Page {tp + 1} of {count}" };
        }
        // Otherwise the lines come from the tutorial table by this ID directly.
        string? linesText = null;
        var layout = ctx.Layout;
        // The tutorial record table must resolve before the page references can be read. The
        // page's message offset is added to the layout's pageTextBase to find its text.
        if (layout.TutorialRecords.TryResolve(ctx.Mem, ctx.MainBase, out var records)
            && GameText.TutorialPages(ctx.Mem, records, layout.Tutorials, (int)id) is { } refs
            && page < refs.Count && refs[page] is { } msg)
            linesText = ctx.TutorialMsg(layout.Tutorials.Int("pageTextBase") + msg);
        // The "Page 2 of 3" label is kept even when the page's lines could not be found.
        string pageText = MenuView.Join($"Page {page + 1} of {count}", linesText);
        return new MenuView($"tutorial:{w.Address:X}:{id}", ctx.TutorialMsg((int)id) ?? "Tutorial", pageText);
    }

    /// The selected unit's inventory page: an art row in arts mode, a spell row
    /// in spell mode, otherwise the item at the row's slot.
    private static MenuView? Inventory(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // The list cursor indexes the id list. A cursor outside it gives no view.
        if (ctx.ListState(w.Address) is not var (cursor, ids) || cursor < 0 || cursor >= ids.Count) return null;
        var place = (cursor, ids.Count);
        // In arts mode, the mode field holds the arts mode value and the row id is an art id, read
        // through Art.
        if (c.Arts is { } arts && c.ModeField is { } artsAt && ctx.U16(w.Address + artsAt) == arts.Mode)
            return Art(ctx, w, f, ids[cursor]) is { } art ? art with { Place = place } : null;
        int id = ids[cursor];
        // A row is a spell when its id is at or past spellFrom, or when the list is in spell mode
        // and the id is at or past spellRowsFrom. In the first case the spell index is id minus
        // spellFrom, so spellFrom+3 gives spell 3. In the second case the id is used as it stands.
        if (f.Has("spellMode")
            && (id >= f.Int("spellFrom")
                || c.ModeField is { } spellAt && ctx.U16(w.Address + spellAt) == f.Int("spellMode")
                    && id >= f.Int("spellRowsFrom")))
            return Spell(ctx, w, c, id >= f.Int("spellFrom") ? id - f.Int("spellFrom") : id) is { } spell
                ? spell with { Place = place } : null;
        // Stock rows are 1-based, so id 1 reads inventory slot 0.
        int slot = id - 1;
        // The selected unit's inventory is reached through a pointer at main base plus the
        // "selected" offset. It is not stored in the widget.
        if (slot < 0 || !ctx.Mem.TryReadPointer(ctx.MainBase + f["selected"], out var inv)) return null;
        ulong slotAt = inv + (ulong)slot * f["slotStride"];
        // An item id of 65535 is treated as an empty slot and yields no view.
        if (ctx.U16(slotAt) is not { } item || item == 65535
            || ctx.U8(slotAt + f["uses"]) is not { } uses) return null;
        var registry = ctx.Layout.ItemData;
        // The item registry's name is preferred. Failing that, ids at or past itemFrom look in the
        // details table and lower ids look in the items table.
        string? name = registry?.Name(ctx, item)
            ?? ctx.Msg(item >= f.Int("itemFrom") ? c.Details?.For(item) : c.Items?.For(item));
        if (name is null) return null;
        var range = registry?.RangeOf(item);
        // The uses text is dropped for items that fall in a registry range other than the first
        // whose start lies below itemFrom. Every other item gets ItemBox.Uses with its maximum and
        // current uses.
        string? usesText = range is not null && range.From != registry!.Ranges[0].From && range.From < f.Int("itemFrom")
            ? null : ItemBox.Uses(registry?.MaxUses(ctx, item), uses);
        // The item counts as equipped when either half of the unit's equipped pair equals this
        // slot's 1-based number. This needs a battle context and a unit that owns this inventory.
        bool equipped = ctx.BattleCtx() is { } bc
            && BattleReader.SlotOfInventory(ctx.Mem, ctx.MainBase, bc.Layout, inv) is { } unit
            && UnitRecord.Equipped(bc, unit) is { } held
            && (held.Item1 == slot + 1 || held.Item2 == slot + 1);
        // Parts that are null are dropped before joining, giving for example "name, equipped" or
        // "name, uses".
        string text = string.Join(", ", new[] { name, equipped ? "equipped" : null, usesText }.Where(p => p is not null));
        // The third part is the item box text, present only while that box window is up.
        return new MenuView($"inventory:{w.Address:X}", null, text, BoxOver(ctx, item)) { Place = place };
    }

    /// A spell row for the selected unit: its name, uses and heal range.
    private static MenuView? Spell(MenuContext ctx, UiWidget w, WidgetClass c, int spell)
    {
        // A spell row needs a battle context, layout fields, the selected unit and a spell name at
        // SpellNames plus spellFrom plus the spell index. Any of these missing gives no view.
        if (ctx.BattleCtx() is not { } bc || ctx.Layout.Fields is not { } fields
            || !ctx.Mem.TryReadPointer(ctx.MainBase + c.Fields["selected"], out var selected)
            || BattleReader.SlotOfInventory(ctx.Mem, ctx.MainBase, bc.Layout, selected) is not { } slot
            || ctx.Msg(fields.SpellNames.Plus(c.Fields.Int("spellFrom") + spell)) is not { } name)
            return null;
        // The unit's live state is found by slot. It may be absent, and it is passed on to
        // SpellUses either way.
        var state = BattleReader.Units(ctx.Mem, ctx.MainBase, bc.Layout)
            .FirstOrDefault(u => u.Slot == slot);
        string? uses = DetailsView.SpellUses(ctx, bc, state, spell);
        // A worn spell is matched by its full id, spellFrom plus the index, against the first half
        // of the equipped pair.
        if (UnitRecord.Equipped(bc, slot) is { } worn && worn.Item1 == c.Fields.Int("spellFrom") + spell)
            name += ", equipped";
        string? heal = null;
        if (UnitNumbers.Heal(bc, slot, spell) is { } healed)
        {
            var cu = CultureInfo.InvariantCulture;
            // The heal word comes from the battle layout's "heal" text and falls back to "Heal".
            string healWord = (bc.Layout.Texts.TryGetValue("heal", out var label) ? bc.Msg(label) : null) ?? "Heal";
            string summary = string.Create(cu, $"{healWord} {healed.Item1}");
            // The range part appears only with a span and a range word. A span of 1 to 2 reads
            // "word 1 to 2", and a span of 2 to 2 reads just "word 2".
            string? stretch = healed.Item2 is { } span
                && bc.Layout.Texts.TryGetValue("rng", out var rng) && bc.Msg(rng) is { } word
                ? span.Item1 != span.Item2
                    ? string.Create(cu, $"{word} {span.Item1} to {span.Item2}")
                    : string.Create(cu, $"{word} {span.Item2}")
                : null;
            heal = string.Join(", ", new[] { summary, stretch }.Where(p => p is not null));
        }
        // The item box text for the spell's full id is joined after the heal line.
        heal = MenuView.Join(heal, BoxOver(ctx, c.Fields.Int("spellFrom") + spell));
        // Position is the spell index, not the list row.
        return new MenuView($"inventory:{w.Address:X}", null, uses is null ? name : name + ", " + uses, heal) { Position = spell };
    }

    private static MenuView? FastTravel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // Without a resolved place and name there is no view.
        if (FastTravelPlace(ctx, w, c) is not var (place, nameId, name)) return null;
        string? who = null;
        // Only the first occupants widget that has readable list state is used. The loop breaks
        // after it, and who stays null when none is found.
        foreach (var r in ctx.Widgets)
        {
            if (r.Class != f["occupants"]) continue;
            if (ctx.ListState(r.Address) is not { } people) continue;
            var rows = new OccupantRows(ctx);
            // The tab defaults to 0 when the field is absent or cannot be read.
            int tab = f.Has("occupantsTab")
                ? ctx.I32(r.Address + f["occupantsTab"]) is { } t ? t : 0 : 0;
            // Focus holds only when every bit of occupantsFocusBits is set in the focus byte.
            if (f.Has("occupantsFocus")
                && ctx.U8(r.Address + f["occupantsFocus"]) is { } bits
                && (bits & f.Int("occupantsFocusBits")) == f.Int("occupantsFocusBits"))
            {
                // With the list's own row focused, the chosen row speaks alone.
                return people.Item1 is >= 0 and var picker && picker < people.Item2.Count
                    && rows.Row(people.Item2[picker], true) is { } own
                    ? new MenuView($"fastTravelRow:{r.Address:X}:{tab}", null, own)
                        { Position = picker, Place = (picker, people.Item2.Count) }
                    : null;
            }
            // These names carry quest marks but no map icons. People without a name are dropped.
            var names = people.Item2.Select(id => rows.Row(id)).Where(n => n is not null).ToList();
            // On a nonzero tab the line becomes the place's detail text followed by "Resources:"
            // and the list.
            if (tab != 0)
            {
                who = ctx.Msg(c.Details?.For(nameId));
                if (names.Count > 0)
                    who = (who is null ? "" : who + " ") + "Resources: " + string.Join(", ", names);
                break;
            }
            // On tab 0 an empty list says "No one".
            who = names.Count == 0 ? "No one" : "Occupants: " + string.Join(", ", names);
            // OtherMarks adds people marked at this place who are not in the occupant list.
            var marked = rows.OtherMarks(place, people.Item2).Select(p => p.Name).ToList();
            // The count picks the singular, so two marks read "2 quest marks: a, b".
            if (marked.Count > 0)
                who += string.Create(CultureInfo.InvariantCulture,
                    $". {marked.Count} quest {(marked.Count == 1 ? "mark" : "marks")}: {string.Join(", ", marked)}");
            break;
        }
        // The place name is the item and the occupant line is the detail.
        return new MenuView($"fastTravel:{w.Address:X}", null, name, who);
    }

    private static (int Place, byte NameId, string Name)? FastTravelPlace(
        MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // The place index must lie in 0 to 255 and the warp table must resolve.
        if (c.Table is not { } table
            || !table.TryResolve(ctx.Mem, ctx.MainBase, out var detail)
            || ctx.I32(w.Address + f["place"]) is not { } place
            || place < 0 || place > 255) return null;
        // Each warp record is warpStride bytes long. Its name id is a single byte at warpName,
        // looked up in the item table.
        if (ctx.U8(detail + (ulong)place * f["warpStride"] + f["warpName"]) is not { } nameId
            || ctx.Msg(c.Items?.For(nameId)) is not { } name) return null;
        return (place, nameId, name);
    }

    /// The travel window's panel: who is at the chosen place and the quest marks there.
    private static Panel? FastTravelPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // The panel needs both a resolved place and an occupant table layout; the name parts are
        // not used here.
        if (FastTravelPlace(ctx, w, c) is not var (place, _, _) || !f.Has("occupantTable")) return null;
        if (ctx.Widgets.FirstOrDefault(o => o.Class == f["occupants"]) is not { Address: not 0 } who) return null;
        var seen = new List<int>();
        // Each place has its own block of occupant ids, occupantPlace bytes apart, inside the
        // occupants widget.
        ulong people = who.Address + f["occupantTable"] + (ulong)place * f["occupantPlace"];
        // Ids are u32 values 4 bytes apart. A single failed read drops the whole panel, and ids
        // equal to occupantNone are skipped.
        for (int s = 0; s < f.Int("occupantSlots"); s++)
            if (ctx.U32(people + (ulong)s * 4) is not { } id) return null;
            else if (id != f["occupantNone"]) seen.Add((int)id);
        var rows = new OccupantRows(ctx);
        // Panel rows include map icons, unlike the spoken line.
        var names = seen.Select(id => rows.Row(id, true)).Where(n => n is not null).ToList();
        // Quest lines list occupants that carry a mark, shown through Row, then other marked
        // people at the place as "name, quest".
        var marked = seen.Where(id => rows.Mark(id) is not null)
            .Select(id => rows.Row(id)).Where(n => n is not null)
            .Concat(rows.OtherMarks(place, seen).Select(p => p.Name + ", " + p.Quest)).ToList();
        // Empty sections still appear, reading "No one" and "None".
        return InfoBuffers.PanelOf($"fastTravel:{w.Address:X}:{place}",
            InfoBuffers.Of("Occupants", names.Count == 0 ? new[] { "No one" } : names.ToArray()),
            InfoBuffers.Of("Quests", marked.Count == 0 ? new[] { "None" } : marked.ToArray()));
    }

    /// The unit items page: the panel's own inventory slots, then the held item past them.
    private static MenuView? UnitItems(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // The page is read only while the shared list's active byte is 1. Place is attached only
        // when the count can be read.
        if (ctx.U8(w.Address + ctx.Layout.List["active"]) != 1
            || ctx.I32(w.Address + ctx.Layout.List["cursor"]) is not { } row) return null;
        (int, int)? place = ctx.I32(w.Address + ctx.Layout.List["count"]) is { } n ? (row, n) : null;
        // The help bar gives the title only for Title-role classes. A titleFrom widget's text
        // replaces it when that widget exists and its text reads.
        string? help = c.Help == HelpRole.Title ? ctx.HelpText() : null;
        if (f.Has("titleFrom")
            && ctx.Widgets.FirstOrDefault(o => o.Class == f["titleFrom"]) is { Address: not 0 } from)
            help = ctx.Text(from.Address + f["titleText"], 1024) ?? help;
        // Every path inside the loop returns, so the first widget of the panel class decides the
        // view. With no such widget the page says nothing.
        foreach (var panel in ctx.Widgets)
        {
            if (panel.Class != f["panel"]) continue;
            // The inventory pointer may be unreadable. Slot rows then give nothing, while the
            // held-item row still reads.
            ulong? inv = ctx.Mem.TryReadPointer(panel.Address + f["inventory"], out var inv0) ? inv0 : null;
            // The unit's name is put before the title when the inventory record carries a person
            // id.
            if (f.Has("personAt")
                && inv is not null
                && ctx.U16(inv.Value + f["personAt"]) is { } unit)
                help = MenuView.Join(ctx.PersonName(unit), help);
            // With a person field, the key carries the inventory address, so switching units gives
            // a new key.
            string p = f.Has("personAt") && inv is not null
                ? $"unitItems:{w.Address:X}:{inv.Value:X}" : $"unitItems:{w.Address:X}";
            bool equipped;
            ushort item, uses;
            // Rows below the slot count are inventory slots. The row at or past it is the panel's
            // held item.
            if (row < f.Int("slots"))
            {
                if (inv is not { } slots) return null;
                ulong slotAt = slots + (ulong)row * f["slotStride"];
                if (ctx.U16(slotAt) is not { } cell || ctx.U8(slotAt + f["slotUses"]) is not { } cellUses)
                    return null;
                item = cell;
                uses = cellUses;
                // A slot is equipped when either the equipped weapon or the equipped item field
                // holds this row's 1-based number.
                equipped = f.Has("equippedWeapon")
                    && (ctx.U16(slots + f["equippedWeapon"]) == row + 1
                        || ctx.U16(slots + f["equippedItem"]) == row + 1);
            }
            else
            {
                if (ctx.U16(panel.Address + f["item"]) is not { } held
                    || ctx.U16(panel.Address + f["uses"]) is not { } heldUses) return null;
                item = held;
                uses = heldUses;
                // The held item counts as equipped only when it is magic and its full id equals
                // the equipped weapon field.
                equipped = item >= f.Int("magicFrom")
                    && f.Has("equippedWeapon")
                    && inv is not null
                    && ctx.U16(inv.Value + f["equippedWeapon"]) == item;
            }
            // Ids 0 and 65535 both read as an empty row.
            if (item == 0 || item == 65535)
                return new MenuView(p, help, "Empty") { Position = row, Place = place };
            var registry = ctx.Layout.ItemData;
            bool magic = item >= f.Int("magicFrom");
            // Magic ids at or past magicFrom take names from the item table; others use the
            // registry. Either falls back to "Item n".
            string name = (magic ? ctx.Msg(c.Items?.For(item)) : registry?.Name(ctx, item)) ?? $"Item {item}";
            int? max = magic ? null : registry?.MaxUses(ctx, item);
            string? useText;
            // A stock item's uses are spoken only when its maximum lies in 2 to 99, for example "3
            // of 40 uses". A magic item asks RosterWords with its offset into the battle inventory
            // and falls back to "n uses".
            if (!magic)
                useText = max is > 1 and < 100
                    ? FormattableString.Invariant($"{uses} of {max} uses") : null;
            else
                useText = (ctx.BattleCtx() is { } bc && inv is { } invAt
                        && invAt >= bc.Layout.Inventory.Offset
                        ? RosterWords.SpellUses(ctx, bc, invAt - bc.Layout.Inventory.Offset,
                            item - f.Int("magicFrom"), uses)
                        : null)
                    ?? FormattableString.Invariant($"{uses} uses");
            // Stats and descriptions are read only while this panel's item box is shown.
            bool shown = ItemBox.Shown(ctx, panel);
            string? stats = shown && ctx.BattleCtx() is { } bc2 ? ItemBox.Stats(ctx, bc2, item) : null;
            // The gauge is null only when both the uses text and the stats are absent.
            string? gauge = useText is null && stats is null
                ? null : string.Join(", ", new[] { useText, stats }.Where(s => s is not null));
            string? desc = !shown ? null
                : magic ? ctx.Layout.Fields is { } descFields ? ctx.Msg(descFields.SpellDescriptions.Plus(item)) : null
                : registry?.Description(ctx, item);
            return new MenuView(p, help, equipped ? name + ", equipped" : name, MenuView.Join(gauge, desc))
                { Position = row, Place = place };
        }
        return null;
    }

    /// The item box beside a row, when its window is up.
    private static string? BoxOver(MenuContext ctx, int item)
    {
        // The box widget is found by the class the layout names for item boxes. Without it no box
        // text is given.
        if (ctx.Layout.Fields is not { } f
            || ctx.Widgets.FirstOrDefault(o => o.Class == f.ItemBox) is not { Address: not 0 } box) return null;
        return ItemBox.Box(ctx, box, item);
    }

    private static MenuView? Art(MenuContext ctx, UiWidget w, Fields f, int id)
    {
        // The effective value is computed only while the box is up. Otherwise 0 is passed to
        // ArtRow.
        bool up = BoxUp(ctx);
        int eff = 0;
        // The selected unit's equipped item is resolved to its id, and ItemBox turns that into the
        // effective figure.
        if (up && ctx.BattleCtx() is { } bc
            && ctx.Mem.TryReadPointer(ctx.MainBase + f["selected"], out var sel)
            && BattleReader.SlotOfInventory(ctx.Mem, ctx.MainBase, bc.Layout, sel) is { } slot
            && UnitRecord.Equipped(bc, slot) is var (eqId, _))
            eff = ItemBox.Effective(bc, EquippedItem(ctx, bc, sel, eqId));
        // Position is the art id, not the list row.
        return AbilitiesView.ArtRow(ctx, id, up, eff) is var (name, help)
            ? new MenuView($"inventory:{w.Address:X}", null, name, help) { Position = id }
            : null;
    }

    /// The equipped item's id: a spell as it stands, a stock item by its
    /// slot's stored id, 65535 when neither fits.
    internal static int EquippedItem(MenuContext ctx, BattleContext bc, ulong inv, int equipped)
    {
        // Ids at or past spellFrom are already full ids. The cutoff falls back to 4000 when the
        // battle layout has no numbers.
        if (equipped >= (bc.Layout.Numbers?.Int("spellFrom") ?? 4000)) return equipped;
        var slots = bc.Layout.Inventory;
        // Stock equips are 1-based slot numbers. Equipped 2 reads the u16 at inv plus one stride.
        // Zero, numbers past the slot count, or a failed read give 65535.
        return equipped >= 1 && equipped <= slots.Slots
            && ctx.U16(inv + (ulong)(equipped - 1) * slots.Stride) is { } id
            ? id : 65535;
    }

    /// <summary>
    /// Enabled flags are one byte per row starting at the "enabled" offset. Only a byte of exactly
    /// 0 marks the row greyed, and then only if the "unavailable" text resolves.
    /// </summary>
    private static MenuView? Greyed(MenuContext ctx, UiWidget w, WidgetClass c, int row, MenuView? v)
    {
        // A greyed row says so; its own list's enabled bytes carry it.
        if (v is null || !c.Fields.Has("enabled")
            || ctx.U8(w.Address + c.Fields["enabled"] + (ulong)row) != 0
            || !ctx.Layout.Texts.TryGetValue("unavailable", out var m)
            || ctx.Msg(m) is not { } unavail) return v;
        return v with { Item = v.Item + ", " + unavail };
    }

    /// A row's own text, read through its pointer; absent or empty keeps the
    /// id-column reading.
    private static MenuView? RowText(MenuContext ctx, UiWidget w, WidgetClass c, int row, int id)
    {
        // Lists without row texts are read by id alone.
        if (!c.Fields.Has("rowTexts")) return ListView(ctx, w, c, id);
        // Row text pointers are 8 bytes apart. A zero or unreadable pointer gives no text.
        string? raw = ctx.Mem.TryReadPointer(w.Address + c.Fields["rowTexts"] + (ulong)row * 8, out var t)
            && t != 0 ? GameText.Clean(ctx.Mem.TryReadCString(t, GameText.MaxText)) : null;
        // Blank text falls back to the id reading only when the class has an item table; otherwise
        // the row says nothing.
        if (string.IsNullOrWhiteSpace(raw)) return c.Items is not null ? ListView(ctx, w, c, id) : null;
        // The row's own text replaces only the item. Title and detail still come from the id
        // reading.
        return ListView(ctx, w, c, id) is { } v ? v with { Item = raw } : null;
    }

    /// A cursor-moved list: the cursor is read live, gated on the list's active byte.
    private static MenuView? CursorList(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // These offsets come from the shared list layout, not from the class's own fields.
        var l = ctx.Layout.List;
        if (ctx.U8(w.Address + l["active"]) != 1
            || ctx.I32(w.Address + l["cursor"]) is not { } cur
            || ctx.U32(w.Address + l["count"]) is not { } n
            || n > 64 || cur < 0 || cur >= n) return null;
        // The cursor itself serves as the id, and the count is capped at 64.
        return ListView(ctx, w, c, cur) is { } v ? v with { Place = (cur, (int)n) } : null;
    }

    private static MenuView? ListView(MenuContext ctx, UiWidget w, WidgetClass c, int id)
    {
        int i = id;
        // A keyed list offsets its ids by the cursor of another widget. With key cursor 2,
        // keyStride 10 and id 3, i becomes 23. Only the table lookups use i; person, convoy and
        // dish checks keep the raw id.
        if (c.Fields.Has("keyedBy"))
        {
            if (ctx.Widgets.FirstOrDefault(o => o.Class == c.Fields["keyedBy"]) is not { Address: not 0 } key
                || ctx.I32(key.Address + ctx.Layout.List["cursor"]) is not { } k || k < 0) return null;
            i = k * c.Fields.Int("keyStride") + id;
        }
        // Help is fetched for any role but None and is later used as either the title or the
        // detail.
        string? help = c.Help == HelpRole.None ? null : ctx.HelpText();
        // The convoy row needs its "convoy" label, or the row gives nothing.
        if (c.Fields.Has("convoyId") && id == c.Fields.Int("convoyId"))
        {
            // The convoy row names its occupancy.
            if (ctx.Msg(c.Texts["convoy"]) is not { } label) return null;
            string? title2 = TitleOf(ctx, c, help, w);
            // The stock line reads "word n of capacity" and is left out when the table, count or
            // word is missing.
            string? stored = c.Table is { } table
                && ConvoyView.Stored(ctx, table, c.Fields.Int("scan")) is { } n
                && ctx.Msg(c.Texts["stock"]) is { } word
                ? FormattableString.Invariant($"{word} {n} of {c.Fields.Int("capacity")}") : null;
            return new MenuView($"list:{c.Class:X}:{w.Address:X}", title2, label, stored);
        }
        string? name;
        // The name is tried in order: person, tutorial message, offset tutorial message, item
        // message, literal, "Item n".
        if (c.Items?.Person == true) name = ctx.PersonName(id);
        else if (c.Items?.Tutorial == true) name = ctx.TutorialMsg(i) ?? $"Item {i}";
        else if (c.Items?.TutorialBase is { } tb) name = ctx.TutorialMsg(tb + i) ?? $"Item {i}";
        else name = ctx.Msg(c.Items?.For(ctx, i)) ?? c.Items?.Literal(i) ?? $"Item {i}";
        // Only the person path can leave the name null. Every other path ends in a fallback text.
        if (name is null) return null;
        // Detail-role classes show the help text instead of the details table.
        string? detail = c.Help == HelpRole.Detail ? help : ctx.Msg(c.Details?.For(i));
        // The Dining menu's dish row carries its dish after the meal name.
        if (c.Fields.Has("dishRow") && id == c.Fields.Int("dishRow")
            && Dish(ctx, c) is { } dish) name += ", " + dish.Name;
        // The key uses the class and address but not the row. Moves within the list are told apart
        // by Place.
        var view = new MenuView($"list:{c.Class:X}:{w.Address:X}", TitleOf(ctx, c, help, w), name, detail);
        // Meal and activity partner lists wrap the plain view with their own extra lines.
        if (c.Items?.Person == true && c.Fields.Has("prefRecord"))
            return MonasteryScreens.MealPartner(ctx, c, w, id, view);
        if (c.Items?.Person == true && c.Fields.Has("activityColumn"))
            return MonasteryScreens.ActivityPartner(ctx, c, w, id, view);
        return view;
    }

    /// <summary>
    /// Parts join in this order: date, class title, tab, fixed speech, help for Title roles, dish.
    /// The widget is needed only for the dish check.
    /// </summary>
    private static string? TitleOf(MenuContext ctx, WidgetClass c, string? help, UiWidget? w = null) =>
        MenuView.Join(c.Fields.Has("dateTitle") ? MonasteryDate.Words(ctx) : null,
            ctx.Msg(c.Title),
            TabOf(ctx, c),
            c.Speech,
            c.Help == HelpRole.Title ? help : null,
            DishOf(ctx, c, w));

    /// Today's dish for a Dining page's title; silent when the page's list
    /// already holds the dish row, which speaks it in its own name.
    private static string? DishOf(MenuContext ctx, WidgetClass c, UiWidget? w)
    {
        if (Dish(ctx, c) is not var (name, desc)) return null;
        // When the list's ids include the dish row's id, that row already says the dish, so the
        // title stays quiet.
        if (c.Fields.Has("dishRow") && w is { } win
            && ctx.ListState(win.Address) is var (_, shown)
            && shown.Contains(c.Fields.Int("dishRow"))) return null;
        // Brief pages give the dish name only; others add its description.
        return c.Fields.Has("dishBrief") ? name : MenuView.Join(name, desc);
    }

    /// The served dish, name and description: null off Dining or before the
    /// day's window is up.
    internal static (string Name, string? Description)? Dish(MenuContext ctx, WidgetClass c)
    {
        // The dish index is read from the day widget named by dishFrom. A negative index, a
        // missing widget or a name that does not resolve gives null.
        if (!c.Fields.Has("dishFrom")
            || ctx.Widgets.FirstOrDefault(o => o.Class == c.Fields["dishFrom"]) is not { Address: not 0 } day
            || ctx.I32(day.Address + c.Fields["dishAt"]) is not { } at || at < 0
            || !c.Texts.TryGetValue("dishNames", out var names)
            || ctx.Msg(names.Plus(at)) is not { } name) return null;
        // The description is optional and is indexed by the same dish index.
        return (name, c.Texts.TryGetValue("dishDescriptions", out var descs)
            ? ctx.Msg(descs.Plus(at)) : null);
    }

    /// The page's own tab, read live: its name and place among the tabs.
    private static string? TabOf(MenuContext ctx, WidgetClass c)
    {
        var f = c.Fields;
        // The tab byte must lie below tabCount and name a label in the class's tab table.
        if (c.Tabs is null || !f.Has("tabWidget")
            || ctx.Widgets.FirstOrDefault(o => o.Class == f["tabWidget"]) is not { Address: not 0 } host
            || ctx.U8(host.Address + f["tabAt"]) is not { } tab
            || tab >= f.Int("tabCount")
            || ctx.Msg(c.Tabs.For(tab)) is not { } label) return null;
        // Speaks for example "Label, 2 of 4" from a 0-based tab 1 of 4.
        return string.Format(CultureInfo.InvariantCulture, "{0}, {1} of {2}", label, tab + 1, f.Int("tabCount"));
    }

    /// A grid's selected cell: row and column over the grid's own column count.
    private static MenuView? Grid(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.ListState(w.Address) is not var (row, ids)
            || ctx.I32(w.Address + ctx.Layout.List["column"]) is not { } col)
            return null;
        // Same row-major index as GridPerson: columns times row plus column.
        int i = row * c.Fields.Int("columns") + col;
        if (i < 0 || i >= ids.Count || ListView(ctx, w, c, ids[i]) is not { } inner) return null;
        // Place counts flat cells, not rows.
        inner = inner with { Place = (i, ids.Count) };
        // Prep grids hand the view and person id to PrepGrid to add unit detail.
        return c.Prep ? PrepGrid.View(ctx, w, inner, ids[i]) : inner;
    }

    private static MenuView? Ring(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // While busy the ring refuses input, so nothing is spoken.
        if (c.Fields.Has("busy") && ctx.U8(w.Address + c.Fields["busy"]) != 0) return null;
        // The ring's cursor must lie in 0 to 15 and is read as the item id.
        if (ctx.I32(w.Address + c.Fields["cursor"]) is not { } cursor || cursor is < 0 or >= 16) return null;
        return ListView(ctx, w, c, cursor);
    }

    private static MenuView? Form(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // Values outside 0 to 16 are rejected. The value indexes the item table.
        if (ctx.I32(w.Address + c.Fields["value"]) is not { } value || value is < 0 or > 16) return null;
        // The title falls back to an empty string, so the view always has one.
        string title = TitleOf(ctx, c, c.Help == HelpRole.None ? null : ctx.HelpText(), default) ?? "";
        // Without a name the form reads "Form n", with n one more than the value.
        return new MenuView($"form:{w.Address:X}", title, ctx.Msg(c.Items?.For(value)) ?? $"Form {value + 1}");
    }

    // The month and day menu: a left/right widget like Form whose value is a
    // date. The month name comes from the game's own name strings.
    private static MenuView? Birthday(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // The month must lie in 1 to 12 and the day in 1 to 31. The field value picks which one is
        // spoken.
        if (ctx.I32(w.Address + f["field"]) is not { } field
            || ctx.U8(w.Address + f["month"]) is not { } month
            || ctx.U8(w.Address + f["day"]) is not { } day
            || month is < 1 or > 12 || day is < 1 or > 31) return null;
        // A nonzero field speaks the day, and zero speaks the month with its name. When the name
        // is missing, the interpolation leaves "Month 3, ", and TrimEnd cuts it back to "Month 3".
        string label = field != 0
            ? $"{ctx.Msg(ctx.Layout.Text("day")) ?? "Day"} {day}"
            : $"{ctx.Msg(ctx.Layout.Text("month")) ?? "Month"} {month}, {ctx.Msg(ctx.Layout.Text("monthNameBase").Plus(month))}"
                .TrimEnd(',', ' ');
        // Built the same way as Form's title.
        string title = TitleOf(ctx, c, c.Help == HelpRole.None ? null : ctx.HelpText(), default) ?? "";
        return new MenuView($"birthday:{w.Address:X}", title, label);
    }

    /// The rows of a place's occupants: each person's name, quest mark and,
    /// when asked, the map icons beside them.
    private sealed class OccupantRows
    {
        /// <summary>
        /// The context is kept to read names, texts and memory while rows are built.
        /// </summary>
        private readonly MenuContext _ctx;
        /// <summary>
        /// Quest marks are read once per instance, from the first class that has a quest rule.
        /// </summary>
        private readonly QuestMarks? _marks;
        /// <summary>
        /// Map people are fetched once. An absent provider gives an empty list.
        /// </summary>
        private readonly IReadOnlyList<MapPerson> _people;
        /// <summary>
        /// The icon session is created on first use and then reused for every row.
        /// </summary>
        private MapRowIcons.Session? _icons;

        internal OccupantRows(MenuContext ctx)
        {
            _ctx = ctx;
            var rule = ctx.Layout.Classes.FirstOrDefault(k => k.Quests is not null)?.Quests;
            _marks = rule is not null ? QuestMarks.Read(ctx.Mem, ctx.MainBase, rule) : null;
            // MapPeople is a delegate that may be unset. The empty array keeps the lookups below
            // working without null checks.
            _people = ctx.MapPeople?.Invoke() ?? Array.Empty<MapPerson>();
        }

        /// <summary>
        /// Marks from the quest table take precedence over a quest carried by the map person.
        /// </summary>
        internal string? Mark(int id)
            => _marks?.Person(id) ?? _people.FirstOrDefault(p => p.Person == id)?.Quest;

        /// <summary>
        /// Only people at this place with a quest who are not already named are returned.
        /// </summary>
        internal IEnumerable<MapPerson> OtherMarks(int place, IReadOnlyCollection<int> named)
            => _people.Where(p => p.Place == place && p.Quest != null && !named.Contains(p.Person));

        internal string? Row(int id, bool icons = false)
        {
            // A person without a name gives no row at all, not even a mark.
            if (_ctx.PersonName(id) is not { } name) return null;
            var parts = new List<string> { name };
            if (Mark(id) is { } mark) parts.Add(mark);
            if (icons && _ctx.Layout.MapIcons is { } rule)
            {
                // The session is created only when icons are asked for and the layout has an icon
                // rule.
                _icons ??= new MapRowIcons.Session(_ctx.Mem, _ctx.MainBase, rule);
                // The not-talked-to check needs the person's nonzero map record.
                if (_people.FirstOrDefault(p => p.Person == id) is { Record: not 0 } person
                    && _icons.NotTalkedTo(person.Record) == true)
                    parts.Add("not talked to");
                // The chapter is passed as a delegate, so the week record is read only when the
                // training check needs it.
                if (_icons.FacultyTraining(id, () => WeekChapter(rule)) == true
                    && _ctx.Msg(rule.Training) is { } training)
                    parts.Add(training);
            }
            return string.Join(", ", parts);
        }

        private int? WeekChapter(MapIconRule rule)
        {
            // The chapter is read only when the week record's flag is true and a record address
            // exists. Otherwise it is null.
            if (_ctx.Layout.Personal is not { } personal
                || PersonalInfo.WeekRecord(_ctx, personal) is not { } week || !week.Item1
                || week.Item2 is not { } record
                || _ctx.U8(record + rule.F["chapterRecord"]) is not { } chapter) return null;
            return chapter;
        }
    }
}
