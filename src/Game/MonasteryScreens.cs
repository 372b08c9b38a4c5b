using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>
/// The monastery's own screens: the house choice, a student's card, a quest offered or reported,
/// the boards, the gift, bait, seed and recipe lists, the meal, choir and advice results, the
/// popups and text boxes. Each reads the fields its kind must name (MenuLayout.Required), and a
/// screen that cannot be read is null, so it is not taken as up.
/// </summary>
internal static class MonasteryScreens
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    // ---- shared bits ------------------------------------------------------------------------

    /// The class's title with the help text when the class gives it the title role.
    private static string? Title(MenuContext ctx, WidgetClass c) =>
        MenuView.Join(ctx.Msg(c.Title), c.Speech, c.Help == HelpRole.Title ? ctx.HelpText() : null);

    /// The text a pointer in a window leads to; a null pointer is no text.
    private static string? Pointed(MenuContext ctx, ulong at) =>
        ctx.Mem.TryReadPointer(at, out var p) && p != 0 ? ctx.Text(p) : null;

    /// The list's cursor and ids, only when the cursor lies on a row.
    private static (int Cursor, IReadOnlyList<int> Ids)? Row(MenuContext ctx, ulong list) =>
        ctx.ListState(list) is var (cur, ids) && cur >= 0 && cur < ids.Count ? (cur, ids) : null;

    /// An item's name: the item registry first, spells through the fields rule.
    private static string? ItemName(MenuContext ctx, int id) =>
        ItemBox.Name(ctx, id) ?? ctx.Layout.ItemData?.Name(ctx, id);

    /// Stars are stored 0 to 4 and spoken 1 to 5, as the Storehouse box speaks them.
    private static string? Stars(int? s) =>
        s is >= 0 and < 5 ? string.Create(C, $"{s + 1} {(s == 0 ? "star" : "stars")}") : null;

    /// A row's "unavailable" when its enabled byte is 0.
    private static string? Greyed(MenuContext ctx, UiWidget w, WidgetClass c, int row) =>
        c.Fields.Has("enabled") && ctx.U8(w.Address + c.Fields["enabled"] + (ulong)row) == 0
        && ctx.Layout.Texts.TryGetValue("unavailable", out var m) ? ctx.Msg(m) : null;

    private static string? Joined(params string?[] parts)
    {
        var kept = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return kept.Count == 0 ? null : string.Join(", ", kept);
    }

    /// The row a person takes in the per-person tables: people below directBelow by their id,
    /// the wolves range through their save-data id, as LessonsView.Taste reads the likes grid.
    private static int? PersonRow(MenuContext ctx, BattleContext? bc, Fields f, int person)
    {
        if (person < f.Int("directBelow")) return person;
        if (bc is null || person < f.Int("wolvesFrom") || person > f.Int("wolvesTo")
            || !bc.Layout.Tables.TryGetValue("persons", out var persons)
            || !persons.Chain.TryResolve(ctx.Mem, ctx.MainBase, out var table)
            || BattleReader.Read(ctx.Mem, table + (ulong)person * persons.Stride + persons.Fields["saveDataId"].Offset,
                persons.Fields["saveDataId"].Type) is not { } id) return null;
        return (int)id;
    }

    private static readonly string[] MotivationWords = { "empty", "a quarter", "half", "three quarters", "full" };

    /// "Motivation half" for a student of the army; nothing for anyone else.
    private static string? MotivationLine(MenuContext ctx, WidgetClass c, BattleContext? bc, int person) =>
        bc is not null && Roster.Record(bc, person) is { } rec && GoalsView.Motivation(ctx, c, rec) is { } m
            ? "Motivation " + MotivationWords[Math.Clamp(m, 0, MotivationWords.Length - 1)] : null;

    /// Whether the partner list has marked this person's row as chosen.
    private static bool Chosen(MenuContext ctx, UiWidget w, WidgetClass c, int id) =>
        ctx.ListState(w.Address) is var (_, ids) && ids.ToList().IndexOf(id) is >= 0 and var row
        && ctx.U8(w.Address + c.Fields["chosen"] + (ulong)row) is 1;

    // ---- partner lists ----------------------------------------------------------------------

    /// <summary>
    /// A meal partner row: chosen, whether the person likes the dish being served, then motivation.
    /// The preference table sits behind the pointer at prefRecord: one row per person, prefStride
    /// apart, holding prefCount dish ids; the served dish is the i32 at dishModeAt.
    /// </summary>
    internal static MenuView? MealPartner(MenuContext ctx, WidgetClass c, UiWidget w, int id, MenuView view)
    {
        var f = c.Fields;
        var bc = ctx.BattleCtx();
        bool likes = ctx.I32(w.Address + f["dishModeAt"]) is { } dish && dish >= 0
            && ctx.Mem.TryReadPointer(ctx.MainBase + f["prefRecord"], out var prefs)
            && PersonRow(ctx, bc, f, id) is { } row
            && ctx.Bytes(prefs + (ulong)row * f["prefStride"], f.Int("prefCount")) is { } liked
            && liked.Contains((byte)dish);
        string item = Joined(view.Item, Chosen(ctx, w, c, id) ? "chosen" : null, likes ? "likes this meal" : null)!;
        return view with { Item = item, Detail = MenuView.Join(MotivationLine(ctx, c, bc, id), view.Detail) };
    }

    /// <summary>
    /// An activity partner row: chosen, then how often the two have done the activity, read from
    /// the table behind activityRecord (activityCount rows, activityStride apart, the count at
    /// activityColumn, out of activityMax), then motivation.
    /// </summary>
    internal static MenuView? ActivityPartner(MenuContext ctx, WidgetClass c, UiWidget w, int id, MenuView view)
    {
        var f = c.Fields;
        var bc = ctx.BattleCtx();
        string? times = PersonRow(ctx, bc, f, id) is { } row && row < f.Int("activityCount")
            && ctx.Mem.TryReadPointer(ctx.MainBase + f["activityRecord"], out var table)
            && ctx.U8(table + (ulong)row * f["activityStride"] + f["activityColumn"]) is { } n
            && ctx.Msg(c.Texts["activity"]) is { } word
            ? string.Create(C, $"{word} {Math.Min(n, f.Int("activityMax"))} of {f.Int("activityMax")}") : null;
        string item = Joined(view.Item, Chosen(ctx, w, c, id) ? "chosen" : null)!;
        return view with { Item = item, Detail = MenuView.Join(times, MotivationLine(ctx, c, bc, id), view.Detail) };
    }

    internal static Panel? MealPartnerPanel(MenuContext ctx, UiWidget w, WidgetClass c) =>
        PartnerPanel(ctx, w, c);

    internal static Panel? ActivityPartnerPanel(MenuContext ctx, UiWidget w, WidgetClass c) =>
        PartnerPanel(ctx, w, c);

    /// The partner's row, then the person's own buffers as the prep grid gives them.
    private static Panel? PartnerPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Row(ctx, w.Address) is not var (cur, ids)) return null;
        var row = InfoBuffers.FromRow(MenuScreens.Read(ctx, w, c));
        var grid = PrepGrid.Buffers(ctx, w, ids[cur], false);
        var buffers = (row?.Buffers ?? []).Concat(grid?.Buffers ?? []).ToArray();
        return InfoBuffers.PanelOf($"partner:{w.Address:X}:{ids[cur]}", buffers);
    }

    /// The Dining page's row with the served dish's description after it.
    internal static Panel? EventRowPanel(MenuContext ctx, UiWidget w, WidgetClass c) =>
        InfoBuffers.WithItem(InfoBuffers.FromRow(MenuScreens.Read(ctx, w, c)),
            MenuScreens.Dish(ctx, c) is { Description: { } d } ? d : null);

    // ---- houses and students ----------------------------------------------------------------

    /// <summary>
    /// The house choice: the house at the cursor (i32 at house, of count), then its students, u16
    /// person ids from studentFrom up to studentTo within the window.
    /// </summary>
    internal static MenuView? HouseChoice(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (ctx.I32(w.Address + f["house"]) is not { } house || ctx.I32(w.Address + f["count"]) is not { } count
            || house < 0 || house >= count || count > 16
            || ctx.Msg(c.Texts["nations"].Plus(house)) is not { } name) return null;
        var students = new List<string>();
        for (ulong at = f["studentFrom"]; at + 2 <= f["studentTo"]; at += 2)
            if (ctx.U16(w.Address + at) is { } p and not 0 and not 0xFFFF && ctx.PersonName(p) is { } who)
                students.Add(who);
        return new MenuView($"house:{w.Address:X}", Title(ctx, c), name,
            students.Count == 0 ? null : "Students: " + MenuView.And(students)) { Place = (house, count) };
    }

    /// <summary>
    /// A student's card: the personal ability, then the skills whose talent byte is a strength or a
    /// weakness. The words come from the layout's StudentCard class.
    /// </summary>
    internal static string? PartnerCard(MenuContext ctx, BattleContext bc, ulong record, int person) =>
        ctx.Layout.Classes.FirstOrDefault(k => k.Kind == WidgetKind.StudentCard) is { } c
            ? MenuView.Join(Card(ctx, c, bc, record, person).ToArray()) : null;

    private static List<string?> Card(MenuContext ctx, WidgetClass c, BattleContext bc, ulong record, int person)
    {
        var f = c.Fields;
        string? ability = ctx.Layout.Abilities is { } rule && UnitAbilities.Personal(ctx, rule, record) is { } a
            && ctx.Msg(rule.Text("names").Plus(a)) is { } an && ctx.Msg(c.Texts["ability"]) is { } aw
            ? $"{aw}: {an}" : null;
        var strengths = new List<string>();
        var weaknesses = new List<string>();
        if (bc.Layout.Tables.TryGetValue("persons", out var persons) && bc.Layout.Tables.TryGetValue("personSkills", out var talents)
            && person >= 0 && person < persons.Count
            && persons.Chain.TryResolve(ctx.Mem, ctx.MainBase, out var pb)
            && BattleReader.Read(ctx.Mem, pb + (ulong)person * persons.Stride + persons.Fields["saveDataId"].Offset,
                persons.Fields["saveDataId"].Type) is { } data && data < talents.Count
            && talents.Chain.TryResolve(ctx.Mem, ctx.MainBase, out var tb)
            && ctx.Bytes(tb + (ulong)data * talents.Stride + talents.Fields["strengths"].Offset, f.Int("skillCount")) is { } bytes)
            for (int k = 0; k < bytes.Length; k++)
            {
                if (!bc.Layout.Texts.TryGetValue("skillNames", out var names) || bc.Msg(names.Plus(k)) is not { } skill) continue;
                if (bytes[k] == f.Int("strengthValue")) strengths.Add(skill);
                else if (bytes[k] == f.Int("weaknessValue")) weaknesses.Add(skill);
            }
        string? Line(string text, List<string> skills) =>
            skills.Count > 0 && ctx.Msg(c.Texts[text]) is { } word ? $"{word}: {string.Join(", ", skills)}" : null;
        return [ability, Line("strengths", strengths), Line("weaknesses", weaknesses)];
    }

    internal static MenuView? StudentCard(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.I32(w.Address + c.Fields["person"]) is not { } person || ctx.PersonName(person) is not { } name) return null;
        string? card = ctx.BattleCtx() is { } bc && Roster.Record(bc, person) is { } rec
            ? MenuView.Join(Card(ctx, c, bc, rec, person).ToArray()) : null;
        return new MenuView($"studentCard:{w.Address:X}:{person}", Title(ctx, c), name, card);
    }

    internal static Panel? StudentCardPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.I32(w.Address + c.Fields["person"]) is not { } person || ctx.PersonName(person) is not { } name
            || ctx.BattleCtx() is not { } bc || Roster.Record(bc, person) is not { } rec) return null;
        var lines = Card(ctx, c, bc, rec, person);
        return InfoBuffers.PanelOf($"studentCard:{w.Address:X}:{person}",
            new[] { InfoBuffers.Of(name, lines.Where(l => l is not null).Select(l => l!).ToArray()) }
                .Concat(lines.Select(l => l is null ? null : InfoBuffers.Labeled(l))).ToArray());
    }

    // ---- quests and boards ------------------------------------------------------------------

    /// The class that carries the quest rule, which QuestList reads its parts through.
    private static WidgetClass? QuestClass(MenuContext ctx) =>
        ctx.Layout.Classes.FirstOrDefault(k => k.Quests is not null);

    /// A quest's text from the quest text table at the given column.
    private static string? QuestText(MenuContext ctx, QuestRule r, int quest, int column) =>
        r.Text.TryResolve(ctx.Mem, ctx.MainBase, out var text)
            ? GameText.Clean(GameText.Msg(ctx.Mem, text, r.TextTable, quest, column)) : null;

    /// <summary>
    /// A quest offered or reported by the person who asks it: the quest (i32 at quest), its
    /// state (i32 at report, a report from reportFrom up), the requester (i32 person at
    /// requester), and the buttons (text pointers 8 apart at buttons, cursor and count beside).
    /// An offer reads the quest's offerColumn text; a report says it is completed.
    /// </summary>
    internal static MenuView? QuestScreen(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (QuestClass(ctx) is not { Quests: { } r } qc
            || ctx.I32(w.Address + f["quest"]) is not { } quest || quest < 0
            || ctx.I32(w.Address + f["report"]) is not { } state
            || QuestList.Parts(ctx, qc, quest) is not { } parts) return null;
        bool report = state >= f.Int("reportFrom");
        string? button = ctx.I32(w.Address + f["buttonCursor"]) is { } b && ctx.I32(w.Address + f["buttonCount"]) is { } n
            && b >= 0 && b < n && n <= 8 ? Pointed(ctx, w.Address + f["buttons"] + (ulong)b * 8) : null;
        string? who = ctx.I32(w.Address + f["requester"]) is { } p ? ctx.PersonName(p) : null;
        string? body = report ? ctx.Msg(c.Texts["completed"]) : QuestText(ctx, r, quest, f.Int("offerColumn"));
        return new MenuView($"questScreen:{w.Address:X}:{quest}:{report}", MenuView.Join(who, parts.Name),
            button, MenuView.Join(body, report ? null : parts.Rewards));
    }

    internal static Panel? QuestScreenPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (QuestClass(ctx) is not { Quests: { } r } qc
            || ctx.I32(w.Address + f["quest"]) is not { } quest || quest < 0
            || QuestList.Parts(ctx, qc, quest) is not { } parts) return null;
        string? offer = QuestText(ctx, r, quest, f.Int("offerColumn"));
        return InfoBuffers.PanelOf($"questScreen:{w.Address:X}:{quest}",
            InfoBuffers.Of(parts.Name, parts.Requester),
            InfoBuffers.Of(offer is null ? null! : "Description", offer),
            InfoBuffers.Labeled(parts.Rewards));
    }

    /// <summary>
    /// The bulletin board's list. Row ids questsHeading and newsHeading are its two headings,
    /// which open and close (the byte at toggle is nonzero while the one under the cursor is
    /// open); none is the row an empty section shows; ids from questFrom, questCount of them, are
    /// quests, read with their board message at messageColumn; any other id is a news item.
    /// </summary>
    internal static MenuView? BulletinBoard(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (Row(ctx, w.Address) is not var (cur, ids)) return null;
        int id = ids[cur];
        string? item, detail = null;
        if (id == f.Int("questsHeading") || id == f.Int("newsHeading"))
        {
            bool open = ctx.U8(w.Address + f["toggle"]) is not (null or 0);
            item = Joined(ctx.Msg(c.Texts[id == f.Int("questsHeading") ? "questsHeading" : "newsHeading"]),
                ctx.Msg(c.Texts[open ? "collapse" : "expand"]));
        }
        else if (id == f.Int("none")) item = ctx.Msg(c.Texts["none"]);
        else if (BoardQuest(ctx, c, id) is var (_, q, parts))
        {
            item = parts.Name;
            detail = MenuView.Join(parts.Requester, QuestClass(ctx)?.Quests is { } r ? QuestText(ctx, r, q, f.Int("messageColumn")) : null);
        }
        else { item = ctx.Msg(c.Items?.For(id)); detail = ctx.Msg(c.Details?.For(id)); }
        return item is null ? null
            : new MenuView($"board:{w.Address:X}", Title(ctx, c), item, detail) { Place = (cur, ids.Count) };
    }

    private static (WidgetClass Class, int Quest, QuestList.QuestParts Parts)? BoardQuest(MenuContext ctx, WidgetClass c, int id)
    {
        int q = id - c.Fields.Int("questFrom");
        return q >= 0 && q < c.Fields.Int("questCount") && QuestClass(ctx) is { } qc
            && QuestList.Parts(ctx, qc, q) is { } parts ? (qc, q, parts) : null;
    }

    /// A quest row's panel as the quest board gives it; other rows have none of their own.
    internal static Panel? BulletinBoardPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Row(ctx, w.Address) is not var (cur, ids) || BoardQuest(ctx, c, ids[cur]) is not var (_, q, parts)) return null;
        string? message = QuestClass(ctx)?.Quests is { } r ? QuestText(ctx, r, q, c.Fields.Int("messageColumn")) : null;
        return InfoBuffers.PanelOf($"board:{w.Address:X}:{q}",
            InfoBuffers.Of(parts.Name, parts.Requester),
            InfoBuffers.Of(message is null ? null! : "Message", message),
            InfoBuffers.Of(parts.Description is null ? null! : "Description", parts.Description),
            InfoBuffers.Labeled(parts.Rewards));
    }

    // ---- item lists -------------------------------------------------------------------------

    /// The box beside a list: its item (u16 at boxItem) and how many are held (i32 at boxCount).
    private static (int Item, int Count, UiWidget Box)? BoxItem(MenuContext ctx, Fields f)
    {
        if (ctx.Widgets.FirstOrDefault(o => o.Class == f["box"]) is not { Address: not 0 } box
            || ctx.U16(box.Address + f["boxItem"]) is not { } item || item is 0 or 0xFFFF
            || ctx.I32(box.Address + f["boxCount"]) is not { } n) return null;
        return (item, n, box);
    }

    /// The bait list: the bait in the box beside the list, with how many are held.
    internal static MenuView? BaitList(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Row(ctx, w.Address) is not var (cur, ids) || BoxItem(ctx, c.Fields) is not var (item, n, _)
            || ItemName(ctx, item) is not { } name) return null;
        return new MenuView($"bait:{w.Address:X}", Title(ctx, c), string.Create(C, $"{name}, {n} held"),
            ctx.Layout.ItemData?.Description(ctx, item)) { Place = (cur, ids.Count) };
    }

    /// A gift row: the item, its grade as stars and the number held; greyed when it can't be given.
    internal static MenuView? GiftList(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Row(ctx, w.Address) is not var (cur, ids) || BoxItem(ctx, c.Fields) is not var (item, n, box)
            || ItemName(ctx, item) is not { } name) return null;
        string? total = ctx.Msg(c.Texts["total"]) is { } tw ? string.Create(C, $"{tw} {n}") : null;
        return new MenuView($"gift:{w.Address:X}", Title(ctx, c),
            Joined(name, Stars(ctx.I32(box.Address + c.Fields["boxGrade"])), total, Greyed(ctx, w, c, cur))!,
            ctx.Layout.ItemData?.Description(ctx, item)) { Place = (cur, ids.Count) };
    }

    /// <summary>
    /// Rows of items held in the window itself: rowCount rows at rows, rowStride apart, each the
    /// u16 item at rowItem and the u16 count at rowCount; the list's ids pick the row.
    /// </summary>
    internal static MenuView? ItemRows(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (Row(ctx, w.Address) is not var (cur, ids)) return null;
        ulong row = w.Address + f["rows"] + (ulong)ids[cur] * f["rowStride"];
        if (ctx.U16(row + f["rowItem"]) is not { } item || item is 0 or 0xFFFF
            || ItemName(ctx, item) is not { } name) return null;
        string text = ctx.U16(row + f["rowCount"]) is { } n and > 1 ? string.Create(C, $"{name} x{n}") : name;
        return new MenuView($"itemRows:{w.Address:X}", Title(ctx, c), text,
            ctx.Layout.ItemData?.Description(ctx, item)) { Place = (cur, ids.Count) };
    }

    /// <summary>
    /// The seed list: ids are seeds counted from itemFrom; stock holds the u8 count held per seed,
    /// selectedFrom the u8 count put in per seed, given the i32 total put in so far.
    /// </summary>
    internal static MenuView? SeedList(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (Row(ctx, w.Address) is not var (cur, ids)) return null;
        int seed = ids[cur], item = f.Int("itemFrom") + seed;
        if (ItemName(ctx, item) is not { } name) return null;
        string? held = ctx.U8(w.Address + f["stock"] + (ulong)seed) is { } n && ctx.Msg(c.Texts["total"]) is { } tw
            ? string.Create(C, $"{tw} {n}") : null;
        string? chosen = ctx.U8(w.Address + f["selectedFrom"] + (ulong)seed) is { } s and > 0
            && ctx.Msg(c.Texts["selected"]) is { } sw ? string.Create(C, $"{sw} {s}") : null;
        string? given = ctx.I32(w.Address + f["given"]) is { } g && ctx.Msg(c.Texts["given"]) is { } gw
            ? string.Create(C, $"{gw} {g}") : null;
        // The seed box, when the layout names one, adds the seed's grade.
        string? stars = f.Has("box") && ctx.Widgets.FirstOrDefault(o => o.Class == f["box"]) is { Address: not 0 } box
            && ctx.U16(box.Address + f["boxItem"]) == item ? Stars(ctx.I32(box.Address + f["boxStars"])) : null;
        return new MenuView($"seeds:{w.Address:X}", MenuView.Join(Title(ctx, c), given), Joined(name, stars, held, chosen)!,
            ctx.Layout.ItemData?.Description(ctx, item)) { Place = (cur, ids.Count) };
    }

    /// A priced list: each id's i32 cost in the class's table, costStride apart.
    internal static MenuView? CostList(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Row(ctx, w.Address) is not var (cur, ids)) return null;
        int id = ids[cur];
        string name = ctx.Msg(c.Items?.For(ctx, id)) ?? c.Items?.Literal(id) ?? $"Item {id}";
        string? cost = c.Table is { } t && t.TryResolve(ctx.Mem, ctx.MainBase, out var table)
            && ctx.I32(table + (ulong)id * c.Fields["costStride"]) is { } g && g > 0 && ctx.Msg(c.Texts["gold"]) is { } gw
            ? string.Create(C, $"{g:N0} {gw}") : null;
        return new MenuView($"costs:{w.Address:X}", Title(ctx, c), Joined(name, cost, Greyed(ctx, w, c, cur))!,
            ctx.Msg(c.Details?.For(id))) { Place = (cur, ids.Count) };
    }

    /// <summary>
    /// The garden's planting panel: the seeds given (i32 at seeds), the method chosen (i32 at
    /// methods, named from methodNames, its yield item from the class's table at itemFrom) and the
    /// row of the list window (class at list) the cursor is on.
    /// </summary>
    internal static MenuView? GardenPanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (ctx.I32(w.Address + f["methods"]) is not { } method || method < 0
            || ctx.Msg(c.Texts["methodNames"].Plus(method)) is not { } name) return null;
        string? given = ctx.I32(w.Address + f["seeds"]) is { } s && ctx.Msg(c.Texts["given"]) is { } gw
            ? string.Create(C, $"{gw} {s}") : null;
        string? yields = c.Table is { } t && t.TryResolve(ctx.Mem, ctx.MainBase, out var table)
            && ctx.U16(table + (ulong)method * 2) is { } it && ItemName(ctx, f.Int("itemFrom") + it) is { } iname ? iname : null;
        (int, int)? place = ctx.Widgets.FirstOrDefault(o => o.Class == f["list"]) is { Address: not 0 } list
            && Row(ctx, list.Address) is var (cur, ids) ? (cur, ids.Count) : null;
        string? methodLine = ctx.Msg(c.Texts["method"]) is { } mw ? $"{mw}: {name}" : name;
        return new MenuView($"garden:{w.Address:X}", Title(ctx, c), Joined(methodLine, yields)!, given) { Place = place };
    }

    /// <summary>
    /// The cooking list: each id's recipe in the class's table, recipeStride apart, with slots
    /// materials (u16 ids at materials) and their counts (u8 at counts); stock holds the u16
    /// count held of each material, indexed from itemFrom. The dish is named from itemNames.
    /// </summary>
    internal static MenuView? RecipeList(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (Row(ctx, w.Address) is not var (cur, ids) || ctx.Msg(c.Texts["itemNames"].Plus(ids[cur])) is not { } dish)
            return null;
        var needs = new List<string>();
        if (c.Table is { } t && t.TryResolve(ctx.Mem, ctx.MainBase, out var table))
        {
            ulong rec = table + (ulong)ids[cur] * f["recipeStride"];
            for (int i = 0; i < f.Int("slots"); i++)
            {
                if (ctx.U16(rec + f["materials"] + (ulong)i * 2) is not { } m || m is 0 or 0xFFFF
                    || ctx.U8(rec + f["counts"] + (ulong)i) is not { } need || need == 0
                    || ItemName(ctx, m) is not { } mname) continue;
                string? held = m >= f.Int("itemFrom") && ctx.U16(w.Address + f["stock"] + (ulong)(m - f.Int("itemFrom")) * 2) is { } h
                    && ctx.Msg(c.Texts["total"]) is { } tw ? string.Create(C, $"{tw} {h}") : null;
                needs.Add(Joined(mname, ctx.Msg(c.Texts["required"]) is { } rw ? string.Create(C, $"{rw} {need}") : null, held)!);
            }
        }
        string? materials = needs.Count > 0 && ctx.Msg(c.Texts["materials"]) is { } mw ? $"{mw}: {string.Join("; ", needs)}" : null;
        return new MenuView($"recipes:{w.Address:X}", Title(ctx, c), Joined(dish, Greyed(ctx, w, c, cur))!, materials)
            { Place = (cur, ids.Count) };
    }

    // ---- popups and boxes -------------------------------------------------------------------

    /// The professor's experience after an activity, as the i32 at expAfter.
    internal static MenuView? ProfessorExp(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.I32(w.Address + c.Fields["expAfter"]) is not { } exp || exp < 0) return null;
        string word = ctx.Layout.Texts.TryGetValue("exp", out var e) && ctx.Msg(e) is { } ew ? ew : "Exp";
        return new MenuView($"profExp:{w.Address:X}", Title(ctx, c) ?? "", string.Create(C, $"{word} {exp}"));
    }

    /// <summary>
    /// A thing examined page by page: the title behind titleAt; the page at page counts from
    /// firstPage up to lastPage in the class's items. While the bit swapBit of the i32 at pageSet,
    /// shifted down by swapShift, is set, pages swapA and swapB trade places.
    /// </summary>
    internal static MenuView? Examine(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        int count = f.Int("lastPage") - f.Int("firstPage") + 1;
        if (ctx.I32(w.Address + f["page"]) is not { } page || page < 0 || page >= count || count > 256) return null;
        int entry = f.Int("firstPage") + page;
        if (ctx.I32(w.Address + f["pageSet"]) is { } set && (set >> f.Int("swapShift") & f.Int("swapBit")) != 0)
            entry = entry == f.Int("swapA") ? f.Int("swapB") : entry == f.Int("swapB") ? f.Int("swapA") : entry;
        if (ctx.Msg(c.Items?.For(entry)) is not { } text) return null;
        return new MenuView($"examine:{w.Address:X}", Pointed(ctx, w.Address + f["titleAt"]) ?? Title(ctx, c) ?? "", text)
            { Page = count > 1 ? string.Create(C, $"Page {page + 1} of {count}") : null };
    }

    /// <summary>
    /// A meal's result once done (u8 at done): the two guests (i32 persons at first and second),
    /// whose support rose (u8 at firstUp and secondUp), by how much (i32 at bonds), and whether
    /// it was the big rise (u8 at big).
    /// </summary>
    internal static MenuView? MealResult(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (ctx.U8(w.Address + f["done"]) is not (not null and not 0)) return null;
        bool big = ctx.U8(w.Address + f["big"]) is not (null or 0);
        var up = new List<string>();
        foreach (var (who, rose) in new[] { ("first", "firstUp"), ("second", "secondUp") })
            if (ctx.I32(w.Address + f[who]) is { } p && p >= 0 && ctx.U8(w.Address + f[rose]) is not (null or 0)
                && ctx.PersonName(p) is { } name) up.Add(name);
        if (up.Count == 0) return null;
        string? line = ctx.Msg(c.Texts[(up.Count == 2 ? "both" : "one") + (big ? "Big" : "")]);
        string? bonds = ctx.I32(w.Address + f["bonds"]) is { } b && b > 0 && ctx.Msg(c.Texts[big ? "bondsBig" : "bonds"]) is { } bw
            ? string.Create(C, $"{bw} +{b}") : null;
        return new MenuView($"mealResult:{w.Address:X}:{string.Join("/", up)}", Title(ctx, c) ?? "",
            MenuView.Join(MenuView.And(up), line), bonds);
    }

    /// An item's popup: its name, grade, count, price and description, as the Storehouse box.
    internal static MenuView? ItemPopup(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        string? name = Pointed(ctx, w.Address + f["nameAt"])
            ?? (ctx.I32(w.Address + f["itemAt"]) is { } item && item > 0 ? ItemName(ctx, item) : null);
        if (name is null) return null;
        string? total = ctx.I32(w.Address + f["totalAt"]) is { } n && n >= 0 && ctx.Msg(c.Texts["total"]) is { } tw
            ? string.Create(C, $"{tw} {n}") : null;
        string? price = ctx.I32(w.Address + f["priceAt"]) is { } p && p > 0 && ctx.Msg(c.Texts["price"]) is { } pw
            && ctx.Msg(c.Texts["gold"]) is { } gw ? string.Create(C, $"{pw} {p:N0} {gw}") : null;
        return new MenuView($"itemPopup:{w.Address:X}:{name}", Title(ctx, c) ?? "",
            Joined(name, Stars(ctx.I32(w.Address + f["starsAt"])), total)!,
            MenuView.Join(price, Pointed(ctx, w.Address + f["descriptionAt"])));
    }

    /// A box of text under its title, each behind a pointer.
    internal static MenuView? TextBox(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        string? title = Pointed(ctx, w.Address + c.Fields["titleAt"]);
        if (Pointed(ctx, w.Address + c.Fields["textAt"]) is not { } text) return null;
        return new MenuView($"textBox:{w.Address:X}:{title}", title ?? Title(ctx, c) ?? "", text);
    }

    // ---- advice ------------------------------------------------------------------------------

    /// <summary>
    /// The advice box: the letter behind noteAt, and the answer at the cursor, held in the window
    /// answerStride apart from note. Its timer window (class at timer) counts frames up to its
    /// limit (i32s at timerLimit and timerCount, timerRate a second); the App's AdviceTimer warns
    /// from it.
    /// </summary>
    internal static MenuView? AdviceBox(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        var l = ctx.Layout.List;
        if (Pointed(ctx, w.Address + f["noteAt"]) is not { } note
            || ctx.I32(w.Address + l["cursor"]) is not { } cur || ctx.U32(w.Address + l["count"]) is not { } n
            || cur < 0 || cur >= n || n > 16) return null;
        string? answer = ctx.Text(w.Address + f["note"] + (ulong)cur * f["answerStride"], (int)f["answerStride"]);
        return new MenuView($"advice:{w.Address:X}", MenuView.Join(Title(ctx, c), note), answer)
            { Place = (cur, (int)n) };
    }

    /// The letter and every answer, then the time left.
    internal static Panel? AdvicePanel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (Pointed(ctx, w.Address + f["noteAt"]) is not { } note || ctx.U32(w.Address + ctx.Layout.List["count"]) is not { } n
            || n > 16) return null;
        var answers = Enumerable.Range(0, (int)n)
            .Select(i => ctx.Text(w.Address + f["note"] + (ulong)i * f["answerStride"], (int)f["answerStride"])!).ToArray();
        string? left = ctx.Widgets.FirstOrDefault(o => o.Class == f["timer"]) is { Address: not 0 } timer
            && ctx.I32(timer.Address + f["timerLimit"]) is { } limit && ctx.I32(timer.Address + f["timerCount"]) is { } count
            && count <= limit ? string.Create(C, $"{(limit - count) / f.Int("timerRate")} seconds left") : null;
        return InfoBuffers.PanelOf($"advice:{w.Address:X}",
            InfoBuffers.Sentences(note) ?? InfoBuffers.Of("Letter", note),
            InfoBuffers.Of("Answers", answers), InfoBuffers.Of(left is null ? null! : "Time", left));
    }

    /// Whether the person who wrote in was satisfied with the answer.
    internal static MenuView? AdviceResult(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.I32(w.Address + c.Fields["person"]) is not { } person || ctx.PersonName(person) is not { } name
            || ctx.U8(w.Address + c.Fields["satisfied"]) is not { } ok
            || ctx.Msg(c.Texts[ok != 0 ? "satisfied" : "unsatisfied"]) is not { } word) return null;
        return new MenuView($"adviceResult:{w.Address:X}:{person}:{ok}", name, word);
    }

    // ---- choir ------------------------------------------------------------------------------

    /// <summary>
    /// The choir's result once its state (i32 at state) is done: the singers (i32 persons at
    /// firstAt and secondAt, with the player's at playerAt), whose bonds rose, and the faith and
    /// authority skills (skill numbers faith, authority) as they stand. On a day whose event byte
    /// (dayEvent in the day record) is 1 to eventMax the rise is the big one.
    /// </summary>
    private static (string Title, List<string> Lines)? Choir(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (ctx.I32(w.Address + f["state"]) is not { } state || state != f.Int("done")) return null;
        bool big = MonasteryDate.DayRecord(ctx) is { } day and not 0
            && ctx.U8(day + f["dayEvent"]) is { } ev && ev >= 1 && ev <= f.Int("eventMax");
        var names = new[] { "firstAt", "secondAt" }
            .Select(k => ctx.I32(w.Address + f[k]) is { } p && p >= 0 ? ctx.PersonName(p) : null)
            .Where(n => n is not null).Select(n => n!).ToList();
        var lines = new List<string>();
        string sfx = big ? "Big" : "";
        string count = names.Count switch { >= 2 => "two", 1 => "one", _ => "" };
        if (names.Count > 0 && ctx.Msg(c.Texts[count + sfx]) is { } bond) lines.Add(MenuView.And(names) + ": " + bond);
        if (ctx.Msg(c.Texts["bonds" + sfx]) is { } bonds) lines.Add(bonds);
        if (ctx.Msg(c.Texts["authority" + sfx]) is { } auth) lines.Add(auth);
        if (ctx.BattleCtx() is { } bc && ctx.I32(w.Address + f["playerAt"]) is { } player
            && Roster.Record(bc, player) is { } rec)
            foreach (var skill in new[] { f.Int("faith"), f.Int("authority") })
                if (FacultyTraining.SkillLine(ctx, bc, c, rec, skill) is { } line) lines.Add(line);
        return lines.Count == 0 ? null : (Title(ctx, c) ?? "", lines);
    }

    internal static MenuView? ChoirResult(MenuContext ctx, UiWidget w, WidgetClass c) =>
        Choir(ctx, w, c) is var (title, lines)
            ? new MenuView($"choir:{w.Address:X}", title, lines[0], MenuView.Join(lines.Skip(1).ToArray())) : null;

    internal static Panel? ChoirResultPanel(MenuContext ctx, UiWidget w, WidgetClass c) =>
        Choir(ctx, w, c) is var (title, lines)
            ? InfoBuffers.PanelOf($"choir:{w.Address:X}", InfoBuffers.Of(title.Length > 0 ? title : "Choir", lines.ToArray()))
            : null;
}
