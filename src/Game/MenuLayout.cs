/*
 * Turns the menus object of a JSON layout into a MenuLayout record, checks it, and later picks the
 * widget class record that matches what is on screen. Parse reads the layer walk, the message
 * tables, the tutorial and save records and each optional menus.* rule. It builds every entry of
 * 'classes' through ClassOf, then rejects out-of-range values and any widget kind whose rule,
 * fields or texts are absent. The checks written here throw FormatException with a message naming
 * the JSON path. The static readers Chain, Ref, FieldsOf and Obj are shared, and are also passed
 * to the other rule types' Parse methods so every section is read the same way.
 */
using System.Globalization;
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

// the menu screens this game drives in code. A widget is a class of objects: every record of that
// class names its own cursor, count and choices, so the chrome of a screen is read from every
// instance of it that is on screen rather than fixed in the layout file.
internal sealed record MenuLayout {
  // the root of the scene's layers, how many there are, the stride between layer heads and where a
  // node keeps the object it draws
  internal required PointerChain LayerRoot { get; init; }
  /// <summary>
  /// Parse keeps this between 1 and 64 and throws otherwise.
  /// </summary>
  internal required int LayerCount { get; init; }
  internal required ulong HeadStride { get; init; }
  internal required ulong NodeObjectOffset { get; init; } // from a node to the object it draws
  // the frames a widget must hold unchanged before it counts as open (SettlePolls) or closed
  // (ForgetPolls)
  internal int SettlePolls { get; init; } = 2;
  /// <summary>
  /// Parse requires SettlePolls to be at least 1 and ForgetPolls to be no lower than SettlePolls.
  /// Parse also writes its own defaults of 2 and 10 when the JSON leaves them out, so a default has
  /// to be changed both here and there.
  /// </summary>
  internal int ForgetPolls { get; init; } = 10;

  // the game's own message tables
  internal required PointerChain UiText { get; init; }
  internal required PointerChain TutorialText { get; init; }
  internal required PointerChain SceneText { get; init; }
  // how far into the scene text table to look
  internal required int SceneTextScan { get; init; }
  // menus.tutorials / menus.saves: where the tutorial and save records are kept and the fields
  // read from each
  internal required PointerChain TutorialRecords { get; init; }
  internal required Fields Tutorials { get; init; }
  internal required PointerChain SaveRecords { get; init; }
  internal required Fields Saves { get; init; }
  // menus.saves: the autosave slots, the text for each save status, and the tables the save
  // browser formats its slots with
  internal required IReadOnlyList<int> Autosaves { get; init; }
  /// <summary>
  /// Keyed by save status number. Parse reads each key from a JSON property name with int.Parse, so
  /// a key that is not a decimal integer fails the parse.
  /// </summary>
  internal required IReadOnlyDictionary<int, MsgRef> StatusText { get; init; }
  internal required IReadOnlyList<int> BattleStatuses { get; init; }
  internal required IReadOnlyList<int> ChapterMonths { get; init; }
  internal required IReadOnlyList<int> ScenarioTitles { get; init; }
  // menus.list: the fields of the one list widget the menus share.
  internal required Fields List { get; init; }
  // menus.text: the game's own words, named by how each widget uses them.
  internal required IReadOnlyDictionary<string, MsgRef> Texts { get; init; }
  /// <summary>
  /// ClassFor searches this list in the order of the JSON 'classes' array and returns the first
  /// match. A record with context, unless, whenIds or when is narrower than one without, so it must
  /// come before a catch-all record of the same class or the catch-all wins. If ClassFor is called
  /// without idCount or holds, a record that needs them never matches: null never equals a count,
  /// and a missing holds counts as false.
  /// </summary>
  internal required IReadOnlyList<WidgetClass> Classes { get; init; }
  // menus.persons: the table the roster reads names from.
  internal PersonTable? Persons { get; init; }
  // menus.itemData: the tables item data is read from.
  internal ItemData? ItemData { get; init; }
  // menus.abilities: where the Abilities and Combat Arts screens read each unit's skills from.
  internal AbilitiesRule? Abilities { get; init; }
  // menus.battalions: what the Battalions screen reads.
  internal BattalionRule? Battalions { get; init; }
  // menus.support: what the Support screen reads.
  internal SupportRule? Support { get; init; }
  // menus.fields
  internal FieldsRule? Fields { get; init; }
  // menus.prep: the prep menu, with its reclass screens.
  internal PrepRule? Prep { get; init; }
  // menus.money: the panel, gold and words of the money screens.
  internal MoneyRule? Money { get; init; }
  // menus.options: the Options screen.
  internal OptionsRule? Options { get; init; }
  // menus.personal
  internal PersonalRule? Personal { get; init; }
  // menus.mapIcons
  internal MapIconRule? MapIcons { get; init; }
  // menus.forge: the Forge and Repair Selection screens' state and recipe tables.
  internal ForgeRule? Forge { get; init; }
  // menus.calendar: the calendar's schedule.
  internal CalendarRule? Calendar { get; init; }

  /// <summary>
  /// Looks up a named line of menus.text. Parse calls this for every name in TextNames, so a record
  /// built by Parse is known to hold all of those names.
  /// </summary>
  internal MsgRef Text(string name) =>
    Texts.TryGetValue(name, out var t) ? t : throw new FormatException($"layout: menus.text needs '{name}'");

  // the one record of this class the reader should take as the screen the player is on, or null
  // while none of its records is on screen. The context has to hold at the same time, and an
  // unless must not.
  internal WidgetClass? ClassFor(ulong cls, Func<ulong, bool> onScreen,
                                 Func<int?>? idCount = null, Func<WhenRule, bool>? holds = null) =>
    Classes.FirstOrDefault(c => c.Class == cls
      && (c.Context is not { } x || onScreen(x))
      && (c.Unless is not { } u || !onScreen(u))
      && (c.IdCount is not { } n || idCount?.Invoke() == n)
      && (c.When is not { } w || (holds?.Invoke(w) ?? false)));

  /// <summary>
  /// Builds the record from the menus object m in one initializer, then checks ranges, required
  /// names, and that every kind used in 'classes' has the optional rule it reads. Optional rules
  /// stay null when their key is absent. A present key is handed to its own parser together with
  /// this type's Chain, Ref and FieldsOf readers.
  /// </summary>
  internal static MenuLayout Parse(JsonElement m) {
    // Only the numeric properties of menus land in this Fields: strings starting with 0x and
    // non-negative whole numbers, as FieldsOf keeps them. Nested objects such as 'saves' are
    // skipped, so layerCount, headStride and the other scalars must sit directly under menus.
    var menus = FieldsOf(m, "menus");
    // tutorials and saves must both be objects. Their 'records' chains and their fields are read
    // from inside them, and errors name them as menus.tutorials and menus.saves.
    var tut = Obj(m, "tutorials");
    var saves = Obj(m, "saves");
    // Initializer members are evaluated in written order, so when several entries are wrong, the
    // one listed first is the one reported. autosaves must be a JSON array, and each element is
    // read with GetInt32.
    var r = new MenuLayout {
      LayerRoot = Chain(m, "layerRoot"),
      LayerCount = menus.Int("layerCount"),
      HeadStride = menus["headStride"],
      NodeObjectOffset = menus["nodeObjectOffset"],
      SettlePolls = menus.Has("settlePolls") ? menus.Int("settlePolls") : 2,
      ForgetPolls = menus.Has("forgetPolls") ? menus.Int("forgetPolls") : 10,
      UiText = Chain(m, "uiText"), TutorialText = Chain(m, "tutorialText"), SceneText = Chain(m, "sceneText"),
      SceneTextScan = menus.Int("sceneTextScan"),
      TutorialRecords = Chain(tut, "records"), Tutorials = FieldsOf(tut, "menus.tutorials"),
      SaveRecords = Chain(saves, "records"), Saves = FieldsOf(saves, "menus.saves"),
      Autosaves = saves.TryGetProperty("autosaves", out var au) && au.ValueKind == JsonValueKind.Array
        ? au.EnumerateArray().Select(x => x.GetInt32()).ToArray()
        : throw new FormatException("layout: menus.saves needs 'autosaves'"),
      StatusText = Obj(saves, "statusText").EnumerateObject().ToDictionary(
        p => int.Parse(p.Name, CultureInfo.InvariantCulture), p => Ref(p.Value, $"menus.saves.statusText.{p.Name}")),
      BattleStatuses = Ints(saves, "battleStatuses"),
      ChapterMonths = Ints(saves, "chapterMonths"),
      ScenarioTitles = Ints(saves, "scenarioTitles"),
      List = FieldsOf(Obj(m, "list"), "menus.list"),
      Texts = Obj(m, "text").EnumerateObject()
        .ToDictionary(p => p.Name, p => Ref(p.Value, $"menus.text.{p.Name}")),
      Persons = m.TryGetProperty("persons", out var ps) ? PersonsOf(ps) : null,
      ItemData = m.TryGetProperty("itemData", out var items) ? ItemData.Parse(items, Chain, Ref, FieldsOf) : null,
      Abilities = m.TryGetProperty("abilities", out var abilities)
        ? AbilitiesRule.Parse(abilities, Chain, Ref, FieldsOf) : null,
      Battalions = m.TryGetProperty("battalions", out var battalions)
        ? BattalionRule.Parse(battalions, Chain, Ref, FieldsOf) : null,
      Support = m.TryGetProperty("support", out var support)
        ? SupportRule.Parse(support, Chain, FieldsOf) : null,
      Fields = m.TryGetProperty("fields", out var fields) ? FieldsRule.Parse(fields, Ref, FieldsOf) : null,
      Prep = m.TryGetProperty("prep", out var prep) ? PrepRule.Parse(prep, Chain, Ref, FieldsOf) : null,
      Money = m.TryGetProperty("money", out var money) ? MoneyOf(money) : null,
      Options = m.TryGetProperty("options", out var opt) ? OptionsRule.Parse(opt, Chain, Ref, FieldsOf) : null,
      Personal = m.TryGetProperty("personal", out var per) ? PersonalRule.Parse(per, Chain, Ref, FieldsOf) : null,
      MapIcons = m.TryGetProperty("mapIcons", out var icons) ? MapIconRule.Parse(icons, Chain, Ref, FieldsOf) : null,
      Forge = m.TryGetProperty("forge", out var forge) ? ForgeOf(forge) : null,
      Calendar = m.TryGetProperty("calendar", out var cal)
        ? CalendarRule.Parse(cal, Chain, Ref, FieldsOf)
        : null,
      Classes = m.TryGetProperty("classes", out var cs) && cs.ValueKind == JsonValueKind.Array
        ? cs.EnumerateArray().Select((c, i) => ClassOf(c, i)).ToArray()
        : throw new FormatException("layout: menus needs 'classes'"),
    };
    // The range checks run only after the whole record is built, so a missing key above is
    // reported before an out-of-range value here.
    if (r.LayerCount is < 1 or > 64) throw new FormatException("layout: menus.layerCount must be 1 to 64");
    if (r.SettlePolls < 1) throw new FormatException("layout: menus.settlePolls must be at least 1");
    if (r.ForgetPolls < r.SettlePolls)
      throw new FormatException("layout: menus.forgetPolls must be at least settlePolls");
    // In decimal, the allowed scan runs from 32 to 65536 inclusive.
    if (r.SceneTextScan is < 0x20 or > 0x10000)
      throw new FormatException("layout: menus.sceneTextScan must be 0x20 to 0x10000");
    // Each required name is looked up only for its check, and the value is discarded. This way a
    // layout lacking, say, 'pageSlots' is rejected at load time rather than on the tutorial
    // screen.
    foreach (var f in TutorialFields) _ = r.Tutorials[f];
    foreach (var f in SaveFields) _ = r.Saves[f];
    foreach (var f in ListFields) _ = r.List[f];
    foreach (var f in TextNames) r.Text(f); // each one must name a line of the table
    // An optional rule becomes required as soon as some class record uses a kind that reads it.
    // For example, a class of kind CombatArts with no menus.abilities fails here.
    if (r.Abilities is null && r.Classes.Any(c => c.Kind is WidgetKind.Abilities or WidgetKind.CombatArts))
      throw new FormatException($"layout: menus needs 'abilities' for the Abilities and Combat Arts screens");
    if (r.Battalions is null && r.Classes.Any(c => c.Kind == WidgetKind.Battalions))
      throw new FormatException($"layout: menus needs 'battalions' for the Battalions screen");
    if (r.Support is null && r.Classes.Any(c => c.Kind == WidgetKind.Support))
      throw new FormatException($"layout: menus needs 'support' for the Support screen");
    if (r.Options is null && r.Classes.Any(c => c.Kind == WidgetKind.Options))
      throw new FormatException($"layout: menus needs 'options' for the Options screen");
    if (r.Forge is null && r.Classes.Any(c => c.Kind == WidgetKind.Forge))
      throw new FormatException($"layout: menus needs 'forge' for the Forge and Repair Selection");
    // The calendar rule is also needed by a plain List class whose fields name 'calendarPanel',
    // not only by the two calendar kinds.
    if (r.Calendar is null && r.Classes.Any(c => c.Kind is WidgetKind.CalendarDay or WidgetKind.CalendarEvents
        || (c.Kind == WidgetKind.List && c.Fields.Has("calendarPanel"))))
      throw new FormatException($"layout: menus needs 'calendar' for the calendar's schedule");
    // Reclass lives inside prep, so a missing 'prep' and a prep without 'reclass' both fail once
    // any Reclass class exists.
    if (r.Prep?.Reclass is null && r.Classes.Any(c => c.Kind == WidgetKind.Reclass))
      throw new FormatException($"layout: menus.prep needs 'reclass' for the Reclass screens");
    return r;
  }

  /// <summary>
  /// Reads the i-th entry of menus.classes, where i only feeds the path menus.classes[i] used in
  /// messages. After building the record, it checks the per-kind requirements in this order: texts
  /// from RequiredTexts, the sub-rules some kinds need, the fields from Required, then the
  /// companion fields that the presence of certain fields pulls in.
  /// </summary>
  static WidgetClass ClassOf(JsonElement c, int i) {
    var where = $"menus.classes[{i}]";
    // Strings holding any digit are refused before Enum.TryParse, which would otherwise accept a
    // number written as a string as a kind. IsDefined then refuses any parsed value that is not a
    // declared member. Matching ignores case.
    var kind = c.TryGetProperty("kind", out var ke) && ke.GetString() is { } ks && !ks.Any(char.IsDigit)
      && Enum.TryParse<WidgetKind>(ks, true, out var k) && Enum.IsDefined(k)
      ? k : throw new FormatException($"layout: {where} has no known 'kind'");
    // 'help' is optional and yields None when absent. When present, it must name a role other than
    // None, so None cannot be written out explicitly.
    var help = c.TryGetProperty("help", out var he)
      ? he.GetString() is not { } hs || hs.Any(char.IsDigit) || !Enum.TryParse<HelpRole>(hs, true, out var h)
          || !Enum.IsDefined(h) || h == HelpRole.None
          ? throw new FormatException($"layout: {where}.help must be title or detail") : h
      : HelpRole.None;
    // Class is required. context, unless, modeField and the sub-rules stay null when absent, while
    // prep and byCursor are true only for a JSON true. whenIds must be a non-negative JSON number
    // that fits an int. The 'when' object supplies both the pointer chain (its base and offsets)
    // and the whole-number value compared against. Fields takes the record's own numeric
    // properties.
    var r = new WidgetClass {
      Class = c.TryGetProperty("class", out var cls)
        ? GameLayout.ParseHex(cls) : throw new FormatException($"layout: {where} needs 'class'"),
      Kind = kind,
      Context = c.TryGetProperty("context", out var ctx) ? GameLayout.ParseHex(ctx) : null,
      Unless = c.TryGetProperty("unless", out var un) ? GameLayout.ParseHex(un) : null,
      Prep = c.TryGetProperty("prep", out var pre) && pre.ValueKind == JsonValueKind.True,
      IdCount = c.TryGetProperty("whenIds", out var wib)
        ? wib.ValueKind == JsonValueKind.Number && wib.TryGetInt32(out var n) && n >= 0
          ? n : throw new FormatException($"layout: {where}.whenIds must be a whole number")
        : null,
      When = c.TryGetProperty("when", out var wh)
        ? new WhenRule(Chain(c, "when"),
            wh.TryGetProperty("value", out var wv) && wv.TryGetInt32(out var v)
            ? v : throw new FormatException($"layout: {where}.when needs a whole-number 'value'"))
        : null,
      Title = c.TryGetProperty("title", out var ti) ? Ref(ti, $"{where}.title") : null,
      Speech = c.TryGetProperty("speech", out var sp) ? sp.GetString() : null,
      LogoSpeech = c.TryGetProperty("logoSpeech", out var lsp) ? lsp.GetString() : null,
      Help = help,
      Items = Names(c, "items", where), Details = Names(c, "details", where), Tabs = Names(c, "tabs", where),
      Fields = FieldsOf(c, where),
      ModeField = c.TryGetProperty("modeField", out var mf) ? GameLayout.ParseHex(mf) : null,
      Arts = c.TryGetProperty("arts", out var arts) ? ArtsOf(arts, $"{where}.arts") : null,
      Table = c.TryGetProperty("table", out var tb) ? Chain(c, "table") : null,
      ByCursor = c.TryGetProperty("byCursor", out var bc) && bc.ValueKind == JsonValueKind.True,
      Battles = c.TryGetProperty("battles", out var ba) ? BattleRule.Parse(ba, $"{where}.battles", Chain, Ref, FieldsOf) : null,
      Quests = c.TryGetProperty("quests", out var qs) ? QuestRule.Parse(qs, $"{where}.quests", Chain, Ref, FieldsOf) : null,
      Conditions = c.TryGetProperty("conditions", out var cd) ? ConditionsRule.Parse(cd, $"{where}.conditions", Chain, Ref, FieldsOf) : null,
      Texts = c.TryGetProperty("texts", out var wt) && wt.ValueKind == JsonValueKind.Object
        ? wt.EnumerateObject().ToDictionary(p => p.Name, p => Ref(p.Value, $"{where}.texts.{p.Name}"))
        : new Dictionary<string, MsgRef>(),
    };
    // the texts a kind reads must name their slots, so a row the game never filed is caught here
    // rather than the screen naming the wrong thing at run time.
    foreach (var t in RequiredTexts(kind))
      if (!r.Texts.ContainsKey(t)) throw new FormatException($"layout: {where}.texts needs '{t}'");
    // Each of these kinds reads its own sub-rule or name rule, so the record must carry it.
    if (kind == WidgetKind.Conditions && r.Conditions is null)
      throw new FormatException($"layout: {where} needs 'conditions'");
    if (kind == WidgetKind.BattleList && r.Battles is null)
      throw new FormatException($"layout: {where} needs 'battles'");
    if (kind == WidgetKind.QuestList && r.Quests is null)
      throw new FormatException($"layout: {where} needs 'quests'");
    if (kind == WidgetKind.TeaMenu && r.Items is null)
      throw new FormatException($"layout: {where} needs 'items'");
    // The pattern covers the whole list of kinds and the && applies after it, so every listed kind
    // needs a 'table'. A table given on any other kind passes this check.
    if (kind is WidgetKind.FastTravel or WidgetKind.Convoy or WidgetKind.Hire or WidgetKind.SeedList
        or WidgetKind.CostList or WidgetKind.GardenPanel or WidgetKind.RecipeList or WidgetKind.Seminar
        or WidgetKind.Goals or WidgetKind.GoalChoice or WidgetKind.GoalSkills or WidgetKind.SkillRanks
        or WidgetKind.Undertakings or WidgetKind.Sauna or WidgetKind.SaunaResult && r.Table is null)
      throw new FormatException($"layout: {where} needs 'table'");
    // A record that gives 'arts' must also give 'modeField'.
    if (r.Arts is not null && r.ModeField is null)
      throw new FormatException($"layout: {where} has 'arts' but no 'modeField'");
    // Looks up each field Required lists for this kind; kinds that fall to the switch's default
    // need none.
    foreach (var f in Required(kind)) _ = r.Fields[f];
    // A Support screen with a renown panel needs five more fields and four texts, on top of the
    // three fields Required already asks of Support.
    if (kind == WidgetKind.Support && r.Fields.Has("renownPanel")) {
      foreach (var f in new[] { "panelMode", "panelAmount", "renownMode", "costSlot", "costTimes" }) _ = r.Fields[f];
      foreach (var t in new[] { "title", "pts", "unavailable", "locked" })
        if (!r.Texts.ContainsKey(t)) throw new FormatException($"layout: {where}.texts needs '{t}'");
    }
    // A HelpBar that names 'stateAt' must also name 'closing'.
    if (kind == WidgetKind.HelpBar && r.Fields.Has("stateAt")) {
      _ = r.Fields["closing"];
    }
    // From here, most checks fire on a trigger field rather than on kind. Naming 'unitHolder',
    // 'spellMode', 'optionTexts', 'dishFrom', 'shownAt' or 'prefRecord' pulls in its companion
    // fields whatever the kind; only the SeedList box check is tied to a kind.
    if (r.Fields.Has("unitHolder")) _ = r.Fields["holderInventory"];
    if (r.Fields.Has("spellMode")) { _ = r.Fields["spellRowsFrom"]; _ = r.Fields["spellFrom"]; }
    if (r.Fields.Has("optionTexts")) _ = r.Fields["optionMax"];
    if (kind == WidgetKind.SeedList && r.Fields.Has("box")) { _ = r.Fields["boxItem"]; _ = r.Fields["boxStars"]; }
    if (r.Fields.Has("dishFrom")) _ = r.Fields["dishAt"];
    if (r.Fields.Has("shownAt")) _ = r.Fields["shownBit"];
    // A preference record needs all twelve of these names.
    if (r.Fields.Has("prefRecord")) {
      foreach (var f in new[] { "prefStride", "prefCount", "directBelow", "wolvesFrom", "wolvesTo", "army",
        "armyBit", "motivation", "motivationStep", "motivationMax", "dishModeAt", "chosen" }) _ = r.Fields[f];
    }
    // A TeaChoice with a timer needs six timer fields. timerRate is not among them, and must read
    // above zero.
    if (kind == WidgetKind.TeaChoice && r.Fields.Has("timer")) {
      foreach (var f in new[] { "timerLimit", "timerLayout", "timerAnim", "animRes", "resFrames", "animFrame" })
        _ = r.Fields[f];
      if (r.Fields.Int("timerRate") <= 0)
        throw new FormatException($"layout: class {r.Class:x} needs a timerRate above 0");
    }
    // AdviceBox already lists timerRate in Required, and that loop has run by now, so only the
    // value is checked here: zero is refused as well as negatives.
    if (kind == WidgetKind.AdviceBox && r.Fields.Int("timerRate") <= 0)
      throw new FormatException($"layout: class {r.Class:x} needs a timerRate above 0");
    // A sessions title needs motivation and a motivationStep above zero, plus both texts 'session'
    // and 'sessions'.
    if (r.Fields.Has("sessionsTitle")) {
      _ = r.Fields["motivation"];
      if (r.Fields.Int("motivationStep") <= 0)
        throw new FormatException($"layout: class {r.Class:x} needs a motivationStep above 0");
      foreach (var t in new[] { "session", "sessions" })
        if (!r.Texts.ContainsKey(t)) throw new FormatException($"layout: class {r.Class:x} needs the text '{t}'");
    }
    // An activity column needs ten fields and the 'activity' text. These later messages name the
    // class in hex rather than the JSON path.
    if (r.Fields.Has("activityColumn")) {
      foreach (var f in new[] { "activityStride", "activityRecord", "activityCount", "activityMax",
        "army", "armyBit", "motivation", "motivationStep", "motivationMax", "chosen" }) _ = r.Fields[f];
      if (!r.Texts.ContainsKey("activity"))
        throw new FormatException($"layout: class {r.Class:x} needs the text 'activity'");
    }
    return r;
  }

  // menus.persons: how the roster's name table is walked.
  static PersonTable PersonsOf(JsonElement p) {
    // count, stride and nameId come from the numeric properties of the persons object. 'table' and
    // 'playerName' are pointer-chain objects beside them and must be present too.
    var menus = FieldsOf(p, "menus.persons");
    var table = Chain(p, "table");
    int count = menus.Int("count");
    ulong stride = menus["stride"], nameId = menus["nameId"];
    return new PersonTable(table, count, stride, nameId,
      p.TryGetProperty("names", out var names)
        ? Ref(names, "menus.persons.names")
        : throw new FormatException("layout: menus.persons needs 'names'"),
      Chain(p, "playerName"));
  }

  // menus.money: the panel and gold the money screens read and the words they name it by. Renown
  // is only told where 'renownWord' comes with 'points' and 'modeAt'.
  static MoneyRule MoneyOf(JsonElement m) {
    // panel is required and parsed as hex. gold, word and unit are required as well, and each
    // fails with its own message.
    var panel = m.TryGetProperty("panel", out var p)
      ? GameLayout.ParseHex(p) : throw new FormatException("layout: menus.money needs 'panel'");
    var gold = Chain(m, "gold");
    var word = m.TryGetProperty("word", out var wo)
      ? Ref(wo, "menus.money.word") : throw new FormatException("layout: menus.money needs 'word'");
    var unit = m.TryGetProperty("unit", out var un)
      ? Ref(un, "menus.money.unit") : throw new FormatException("layout: menus.money needs 'unit'");
    // When absent, ModeAt and AmountAt fall back to 0 and RenownMode to -1. RenownMode is read
    // with GetInt32, so it has to be a plain JSON number.
    var r = new MoneyRule(panel, gold, word, unit) {
      ModeAt = m.TryGetProperty("modeAt", out var ma) ? GameLayout.ParseHex(ma) : 0,
      RenownMode = m.TryGetProperty("renownMode", out var rm) ? rm.GetInt32() : -1,
      AmountAt = m.TryGetProperty("amountAt", out var aa) ? GameLayout.ParseHex(aa) : 0,
      RenownWord = m.TryGetProperty("renownWord", out var rw) ? Ref(rw, "menus.money.renownWord") : null,
      Points = m.TryGetProperty("points", out var pts) ? Ref(pts, "menus.money.points") : null,
      Renown = m.TryGetProperty("renown", out var ren) ? Chain(m, "renown") : null,
    };
    // Because ModeAt defaults to 0, its value cannot show whether modeAt was written, so the check
    // looks for the property itself. renownWord is refused when points is missing or when modeAt
    // is missing.
    if (r.RenownWord is not null && (r.Points is null || !m.TryGetProperty("modeAt", out _)))
      throw new FormatException($"layout: menus.money has 'renownWord' but not 'points' and 'modeAt'");
    return r;
  }

  // menus.forge: the recipe table the Forge draws its rows from, the owned list it shares with the
  // Repair Selection, and both screens' names. A recipe row must be wide enough for the fields
  // read out of it.
  static ForgeRule ForgeOf(JsonElement m) {
    // All thirteen ForgeFields must be present before the stride arithmetic below reads them.
    Fields b = FieldsOf(m, "menus.forge");
    foreach (var f in ForgeFields) _ = b[f];
    // The stride must reach amount+1, result+2 and price+4. With price at 8 the stride must be at
    // least 12, so a stride of 10 is refused even if the other two fit. count must be 1 to 4096.
    return b.Int("stride") < b.Int("amount") + 1 || b.Int("stride") < b.Int("result") + 2
      || b.Int("stride") < b.Int("price") + 4 || b.Int("count") is < 1 or > 4096
      ? throw new FormatException("layout: menus.forge: the recipe records are too short for their fields")
      : new ForgeRule(Chain(m, "recipes"), Chain(m, "owned"), b, R("materialNames"), R("forgeTitle"),
          R("repairTitle"), R("cost")) {
        Resources = m.TryGetProperty("resources", out _) ? R("resources") : null,
      };
    // R is a local function declared after the return, which C# allows, and it throws naming the
    // missing key. Resources is the one optional text here.
    MsgRef R(string name) => m.TryGetProperty(name, out var v)
      ? Ref(v, $"menus.forge.{name}")
      : throw new FormatException($"layout: menus.forge needs '{name}'");
  }

  // menus.*.arts: the combat arts table, its names and descriptions, and the mode that selects it.
  static ArtsRule ArtsOf(JsonElement a, string where) {
    // The stride and the five stat offsets come from the arts object's numeric properties. 'mode'
    // is checked first, then 'names', 'descriptions' and 'table', in argument order.
    var menus = FieldsOf(a, where);
    // mode must be a JSON number that fits an int.
    var mode = a.TryGetProperty("mode", out var md) && md.TryGetInt32(out var v)
      ? v : throw new FormatException($"layout: {where} needs 'mode'");
    return new ArtsRule(mode,
      a.TryGetProperty("names", out var na)
        ? Ref(na, $"{where}.names") : throw new FormatException($"layout: {where} needs 'names'"),
      a.TryGetProperty("descriptions", out var de)
        ? Ref(de, $"{where}.descriptions") : throw new FormatException($"layout: {where} needs 'descriptions'"),
      Chain(a, "table"), menus["stride"], menus["might"], menus["hit"], menus["crit"], menus["avoid"], menus["cost"]);
  }

  // the fields each kind reads, which a screen's record must name
  static string[] Required(WidgetKind k) => k switch {
    WidgetKind.Title => ["logoFlag", "menuFlag", "cursor", "idCount", "ids"],
    WidgetKind.YesNo => ["question", "choice", "choiceStride", "cursor", "count"],
    WidgetKind.Notice or WidgetKind.HelpBar => ["text"],
    WidgetKind.Tutorial => ["id", "page", "pageCount"],
    WidgetKind.Form => ["value"],
    WidgetKind.Birthday => ["field", "month", "day"],
    WidgetKind.Grid => ["columns"],
    WidgetKind.Ring => ["cursor"],
    WidgetKind.Details => ["panel", "inventory", "magicFrom"],
    WidgetKind.Trade => ["side", "row", "panel", "inventory"],
    WidgetKind.Pulse => ["panel", "untapped"],
    WidgetKind.Abilities or WidgetKind.CombatArts => ["unit", "unitAt", "side", "left", "right", "box", "boxFlags", "boxShown"],
    WidgetKind.Battalions => ["unit", "unitAt", "side", "left", "right", "box", "boxStruct"],
    WidgetKind.Support => ["side", "unit", "ready"],
    WidgetKind.Status => ["unitPanel", "unitAt", "recordAt", "tabBar", "tab", "xMode", "statusTab", "skillsTab", "classesTab", "classes2Tab", "notesTab",
      "classPanel", "equipPanel", "itemsPanel", "magicPanel", "classMagicPanel", "battalionPanel", "artsPanel",
      "gambitRow", "noSpell", "skillCount", "skillExp", "certified", "noCrest",
      "strengthValue", "weaknessValue", "tierStart", "tierBeginner", "tierIntermediate", "tierAdvanced", "tierMaster", "tierSpecial", "tierUnique"],
    WidgetKind.UnitList => ["army", "yourArmy", "enemyArmy", "tabBar", "tab"],
    WidgetKind.Log => ["selected", "count"],
    WidgetKind.Inventory => ["selected", "slotStride", "uses", "itemFrom"],
    WidgetKind.FastTravel => ["place", "warpStride", "warpName", "occupants"],
    WidgetKind.Shop => ["unitPanel", "inventory", "slots", "slotStride", "uses", "person"],
    WidgetKind.UnitItems => ["panel", "item", "uses", "magicFrom", "inventory", "slots", "slotStride", "slotUses"],
    WidgetKind.Victory => ["mvp", "battle"],
    WidgetKind.PanelItem => ["unitPanel", "item", "inventory", "person", "uses", "slots", "slotStride"],
    WidgetKind.Hire => ["stride", "count", "price", "battalion", "gambit", "hireHelpTable", "hireHelpEntry"],
    WidgetKind.ClassShowcase => ["classAt"],
    WidgetKind.Replenish => ["rows", "rowStride", "owner", "entry", "check", "tab", "tabCount", "ownerMax", "rateCount"],
    WidgetKind.Roster => ["cursor", "ids", "count", "maxCount"],
    WidgetKind.HouseChoice => ["house", "count", "studentFrom", "studentTo"],
    WidgetKind.StudentCard => ["person", "strengthValue", "weaknessValue", "skillCount"],
    WidgetKind.QuestScreen => ["quest", "report", "requester", "buttons", "buttonCursor", "buttonCount", "offerColumn", "reportFrom"],
    WidgetKind.BaitList => ["box", "boxItem", "boxCount"],
    WidgetKind.BulletinBoard => ["toggle", "questsHeading", "newsHeading", "none", "questFrom", "questCount", "messageColumn"],
    WidgetKind.ItemRows => ["rows", "rowStride", "rowItem", "rowCount"],
    WidgetKind.ProfessorExp => ["expAfter"],
    WidgetKind.GiftList => ["box", "boxItem", "boxCount", "boxGrade", "enabled"],
    WidgetKind.MealResult => ["done", "first", "second", "big", "bonds", "firstUp", "secondUp"],
    WidgetKind.ItemPopup => ["itemAt", "nameAt", "descriptionAt", "totalAt", "starsAt", "priceAt"],
    WidgetKind.TextBox => ["titleAt", "textAt"],
    WidgetKind.AdviceBox => ["note", "noteAt", "answerStride", "timer", "timerLimit", "timerCount", "timerRate", "warnAt"],
    WidgetKind.AdviceResult => ["person", "satisfied"],
    WidgetKind.Seminar => ["tableCount", "entryLimit", "recordSkills", "recordPerson", "entryText", "skills"],
    WidgetKind.FacultyTraining => ["panel", "unitAt", "recordBack", "skillAt", "labelsAt", "iconsAt", "valuesAt",
      "valueStride", "rows", "totalAt", "skillExp", "titleWidget", "titleAt"],
    WidgetKind.TrainingResult => ["layoutAt", "kindAt", "kindBad", "kindGood", "row", "unitAt", "recordBack", "skillAt", "skillExp", "skills"],
    WidgetKind.SupportUp => ["personAt"],
    WidgetKind.Undertakings => ["tableCount", "recordCost", "recordText", "recordChapter", "game",
      "chapterAt", "doneAt", "enabled", "banner", "bannerUi", "bannerDlc", "box", "boxFlags", "boxShown", "boxText"],
    WidgetKind.Tournament =>
      ["panel", "titleAt", "levelAt", "magicAt", "usedAt", "goldAt", "itemAt", "itemHiddenAt", "noSpell", "weaponFrom",
        "brawlType", "brawlBit", "card", "cardUnit", "recordBack", "magicSkill", "banner", "bannerUi", "bannerDlc"],
    WidgetKind.TournamentMatch =>
      ["leftUnit", "rightUnit", "leftPerson", "rightPerson", "leftHp", "rightHp",
        "rewardGold", "rewardItem", "recordBack", "rounds", "tableCount", "recordItem", "recordPrizes"],
    WidgetKind.CrestItems => ["game", "renownAt", "costSlot", "itemFrom", "flagsAt", "box", "boxFlags", "boxShown"],
    WidgetKind.ProfessorLevel => ["game", "renownAt", "costSlot", "capAt"],
    WidgetKind.JournalSkills => ["personAt", "skillExp", "strengthValue", "weaknessValue"],
    WidgetKind.SkillRanks => ["game", "renownAt", "costSlot", "personAt", "skillAt", "skills", "capsAt",
      "capStride", "dlcFrom", "dlcTo", "tableCount", "dlcIndex"],
    WidgetKind.ClassAbilities => ["game", "renownAt", "costSlot", "personAt",
      "tiers", "focusAt", "focusBits", "certified", "needCertA", "needCertB"],
    WidgetKind.JournalUnits => ["titleWidget", "titleAt", "titleA", "titleB", "titleC"],
    WidgetKind.Appearance => ["game", "personAt", "optionAt", "hairBase",
      "flagAt", "flagBit", "wornAttire", "wornHair", "wornAccessory", "wornInBattle", "wornInBattleBit", "wornFlagAt"],
    WidgetKind.Goals or WidgetKind.GoalChoice => ["tableCount", "goalAt", "custom", "skills", "skillExp",
      "strengthValue", "weaknessValue", "army", "armyBit", "motivation", "motivationStep", "motivationMax",
      "unitWidget", "unitAt"],
    WidgetKind.GoalSkills => ["tableCount", "goalAt", "custom", "skills", "skillExp",
      "strengthValue", "weaknessValue", "army", "armyBit", "motivation", "motivationStep", "motivationMax",
      "unitWidget", "unitAt", "slotAt", "enabled", "none"],
    WidgetKind.InstructStudents => ["tableCount", "goalAt", "custom", "skills", "skillExp",
      "strengthValue", "weaknessValue", "army", "armyBit", "motivation", "motivationStep", "motivationMax",
      "titleWidget", "titleAt", "game", "pointsAt"],
    WidgetKind.GroupTasks => ["titleWidget", "titleAt", "taskAt", "taskCount", "likes", "recordsAt",
      "likeStride", "likeCount", "directBelow", "wolvesFrom", "wolvesTo"],
    WidgetKind.LectureQuestion => ["personAt", "answers", "answerStride", "script", "scriptDlc", "dlcFrom", "dlcTo",
      "game", "partTwoAt", "questionTable", "partOneColumn", "partTwoColumn"],
    WidgetKind.TaskResult => ["titleWidget", "titleAt", "blockA", "blockB", "gainAt", "beforeAt", "personAt",
      "skillAt", "taskAt", "taskCount", "skills", "skillExp"],
    WidgetKind.WeekResults => ["titleWidget", "titleAt", "resultsTitle", "army", "armyBit", "firstStudent",
      "wolvesFrom", "wolvesTo", "skills", "skillExp"],
    WidgetKind.GoalRequest => ["personAt", "fromAt", "toAt", "requestAt", "buttonAt",
      "script", "scriptDlc", "requestTable", "requestTableDlc", "dlcFrom", "dlcTo"],
    WidgetKind.GroupPicker => ["taskCount", "likes", "recordsAt", "likeStride", "likeCount",
      "directBelow", "wolvesFrom", "wolvesTo", "tasks", "taskStride", "taskSkill", "skills",
      "panel", "panelTask", "panelA", "panelB", "buttonsAt", "buttonAt", "chosen", "enabled"],
    WidgetKind.Storehouse => ["box", "nameAt", "descriptionAt", "totalAt", "starsAt", "priceAt", "tab", "tabCount",
      "renownAt", "banner", "bannerUi", "bannerDlc"],
    WidgetKind.CountPrompt => ["questionAt", "itemAt", "countAt", "maxAt", "priceAt", "focusAt", "rowTexts",
      "foodFrom", "foodTo", "giftFrom", "giftTo"],
    WidgetKind.ChoirResult =>
      ["state", "done", "count", "progressSlot", "progressAt", "progressFrom", "dayEvent", "eventMax", "eventSlot",
        "eventEntries", "eventCount", "eventStride", "eventRecord", "eventBoost",
        "firstAt", "secondAt", "playerAt", "faith", "authority", "skillExp"],
    WidgetKind.Examine => ["titleAt", "firstPage", "lastPage", "page", "pageSet",
      "swapA", "swapB", "swapShift", "swapBit"],
    WidgetKind.SeedList => ["itemFrom", "selectedFrom", "stock", "given"],
    WidgetKind.ChapterBanner => ["game", "chapterAt", "houseAt", "scenarioAt", "battle", "battleBelow", "quest", "questBelow"],
    WidgetKind.CostList => ["costStride"],
    WidgetKind.RecipeList => ["itemFrom", "stock", "recipeStride", "materials", "counts", "slots"],
    WidgetKind.GardenPanel => ["list", "itemFrom", "seeds", "methods"],
    WidgetKind.Convoy => ["panel", "rows", "count", "cursor", "tab", "active",
      "rowStride", "slots", "slotStride", "personAt", "scan", "itemFrom"],
    WidgetKind.TeaTalk => ["textAt", "nameAt"],
    WidgetKind.TeaPrompt => ["talkAt", "roundsAt", "rounds"],
    WidgetKind.TeaChoice => ["cursor", "idsAt", "choices"],
    WidgetKind.TeaMenu => ["cursor", "buttons", "buttonStride", "setUpAt", "reachAt", "choices"],
    WidgetKind.StatBonus => ["personAt", "classAt", "classBelow", "beforeAt", "afterAt", "statCount"],
    WidgetKind.SaintStatues => ["game", "levelsAt", "statueCount", "maxLevel", "costSlot", "costCount",
      "costEntries", "costEntryStride", "costRecord", "costStatue", "costLevel",
      "costAt", "costLimit", "bonusStride", "bonusList", "focus", "focusBits"],
    WidgetKind.Sauna => ["list", "mode", "saunaMode", "sauna", "byleth", "guest",
      "bylethState", "guestState", "bylethWarmth", "guestWarmth", "used", "bond", "relaxed", "dizzy",
      "turnsSlot", "lineSlot", "lineCount", "lineLimit", "linePerson", "line",
      "bondSlot", "bondCount", "bondPercent", "entries", "entryStride", "entryRecord"],
    WidgetKind.SaunaResult => ["mode", "saunaMode", "sauna", "byleth", "guest", "bylethState", "guestState",
      "relaxed", "outcome", "gameSlot", "roster", "rosterCount", "rosterStride", "rosterPerson",
      "personMax", "flags", "veryBit", "skipBit"],
    _ => []
  };

  // the texts each kind reads out of the game's own files, which its record must name, so a
  // layout that goes without one is caught when it is read.
  static string[] RequiredTexts(WidgetKind kind) => kind switch {
    WidgetKind.HouseChoice => ["nations"],
    WidgetKind.StudentCard => ["ability", "strengths", "weaknesses"],
    WidgetKind.QuestScreen => ["completed"],
    WidgetKind.BulletinBoard => ["questsHeading", "newsHeading", "expand", "collapse", "none"],
    WidgetKind.SeedList => ["selected", "total", "given"],
    WidgetKind.ChapterBanner => ["quest", "line", "prologueLine"],
    WidgetKind.StatBonus => ["classes", "hitPoints", "stats", "statsHeading"],
    WidgetKind.SaintStatues => ["statues", "bonuses", "spent", "needed", "pts", "acquired"],
    WidgetKind.SaunaResult => ["support", "both", "one", "oneVery"],
    WidgetKind.GiftList => ["total"],
    WidgetKind.MealResult => ["bonds", "bondsBig", "both", "bothBig", "one", "oneBig"],
    WidgetKind.ItemPopup => ["total", "price", "gold"],
    WidgetKind.CostList => ["gold"],
    WidgetKind.AdviceResult => ["satisfied", "unsatisfied"],
    WidgetKind.ChoirResult => ["bonds", "bondsBig", "three", "threeBig", "two", "twoBig", "one", "oneBig",
      "authority", "authorityBig"],
    WidgetKind.RecipeList => ["materials", "required", "total", "itemNames"],
    WidgetKind.GardenPanel => ["given", "method", "methodNames"],
    WidgetKind.Seminar => ["about", "focus", "descriptions"],
    WidgetKind.FacultyTraining => ["details", "gained"],
    WidgetKind.TrainingResult => ["words"],
    WidgetKind.Undertakings => ["names", "locked", "needed", "pts", "spent", "unavailable"],
    WidgetKind.Tournament =>
      ["names", "descriptions", "level", "orHigher", "magicUsed", "weaponUsed", "reward",
        "gold", "unavailable", "info"],
    WidgetKind.TournamentMatch =>
      ["round", "quarterfinals", "semifinals", "finals", "prize", "gold", "level", "hp"],
    WidgetKind.TournamentCongrats => ["names", "gained", "rewarded"],
    WidgetKind.TournamentEnd => ["rewarded"],
    WidgetKind.CrestItems => ["acquired", "pts", "unavailable"],
    WidgetKind.ProfessorLevel or WidgetKind.SkillRanks => ["acquired", "locked", "pts", "unavailable", "level"],
    WidgetKind.ClassAbilities => ["acquired", "pts", "unavailable", "passed", "classes"],
    WidgetKind.Goals or WidgetKind.GoalChoice => ["names", "descriptions", "goals", "skillLevel"],
    WidgetKind.GoalSkills => ["names", "descriptions", "goals", "skillLevel", "none", "unavailable"],
    WidgetKind.InstructStudents => ["names", "goals", "skillLevel", "points"],
    WidgetKind.GroupTasks => ["names", "descriptions"],
    WidgetKind.GoalRequest => ["question", "yes", "no", "descriptions", "names"],
    WidgetKind.WeekResults => ["results"],
    WidgetKind.TaskResult => ["names"],
    WidgetKind.GroupPicker => ["names", "descriptions", "supportLevel", "expected", "execute", "cancel",
      "unavailable"],
    WidgetKind.Storehouse => ["total", "price", "gold", "pts"],
    WidgetKind.CountPrompt => ["total", "gold", "foodNames", "giftNames", "pts"],
    _ => []
  };

  // how a class names its items, details or tabs: by the person, by the tutorial, from a base row,
  // or from a map of rows
  static NameRule? Names(JsonElement c, string name, string where) {
    // An absent key gives null. Among the shown checks, a null rule is refused only for TeaMenu's
    // items.
    if (!c.TryGetProperty(name, out var n)) return null;
    // The forms are tried in a fixed order: person, tutorial, tutorialBase, base, map. The first
    // one present wins and later keys in the same object are ignored. A person or tutorial set to
    // anything but true falls through to the next form.
    if (n.TryGetProperty("person", out var pe) && pe.ValueKind == JsonValueKind.True)
      return new() { Person = true };
    if (n.TryGetProperty("tutorial", out var tu) && tu.ValueKind == JsonValueKind.True)
      return new() { Tutorial = true };
    // tutorialBase must be a non-negative number that fits an int.
    if (n.TryGetProperty("tutorialBase", out var tb))
      return new NameRule { TutorialBase = tb.TryGetInt32(out var v) && v >= 0
        ? v : throw new FormatException($"layout: {where}.{name}.tutorialBase must be a whole number") };
    // base is a [table, entry] pair. The optional 'extra' adds rows keyed by item number.
    if (n.TryGetProperty("base", out var b))
      return new NameRule { Base = Ref(b, $"{where}.{name}.base"),
        Extra = n.TryGetProperty("extra", out var x) ? RefMap(x, $"{where}.{name}.extra") : null };
    if (n.TryGetProperty("map", out var mm)) {
      // An 'alt', when present, needs its own 'when' chain, a whole-number 'value' and a 'map'.
      // Literal keys must be plain digits, and a literal whose value is JSON null is refused.
      var map = RefMap(mm, $"{where}.{name}.map");
      // another map of rows, used while the value read at 'when' is the one given
      var alts = n.TryGetProperty("alt", out var alt)
        ? new NameAlt(Chain(alt, "when"),
            alt.TryGetProperty("value", out var av) && av.TryGetInt32(out var v)
            ? v : throw new FormatException($"layout: {where}.{name}.alt needs 'value'"),
            RefMap(alt.TryGetProperty("map", out var am)
              ? am : throw new FormatException($"layout: {where}.{name}.alt needs 'map'"),
            $"{where}.{name}.alt.map"))
        : null;
      // fixed strings keyed by item number
      var literals = n.TryGetProperty("literal", out var lit) && lit.ValueKind == JsonValueKind.Object
        ? lit.EnumerateObject().ToDictionary(
            p => int.TryParse(p.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var k) ? k
              : throw new FormatException($"layout: {where}.{name}.literal keys must be item numbers"),
            p => p.Value.GetString() ?? throw new FormatException($"layout: {where}.{name}.literal.{p.Name} must be a string"))
        : null;
      return new NameRule { Map = map, Alt = alts, Literals = literals };
    }
    // An object holding none of the five forms is refused, though the message names only base and
    // map.
    throw new FormatException($"layout: {where}.{name} needs 'base' or 'map'");
  }

  /// <summary>
  /// Keys are parsed with NumberStyles.None, so only plain digits count: "12" passes, while "+12",
  /// " 12" and "-1" are refused. Two keys with the same number, such as "7" and "07", make
  /// ToDictionary throw an ArgumentException rather than a FormatException.
  /// </summary>
  static Dictionary<int, MsgRef> RefMap(JsonElement map, string where) => map.ValueKind != JsonValueKind.Object
    ? throw new FormatException($"layout: {where} must be an object")
    : map.EnumerateObject().ToDictionary(
        p => int.TryParse(p.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var k) ? k
          : throw new FormatException($"layout: {where} keys must be item numbers"),
        p => Ref(p.Value, $"{where}.{p.Name}"));

  /// <summary>
  /// A message reference is a two-element array of numbers, table first and entry second, so [3,
  /// 120] gives MsgRef(3, 120). Any other shape, length or element kind is refused.
  /// </summary>
  static MsgRef Ref(JsonElement v, string where) => v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 2
    && v[0].ValueKind == JsonValueKind.Number && v[1].ValueKind == JsonValueKind.Number
    ? new MsgRef(v[0].GetInt32(), v[1].GetInt32())
    : throw new FormatException($"layout: {where} must be [table, entry]");

  /// <summary>
  /// Every element is tested before any is read, so a list holding one fraction or one out-of-range
  /// value is refused whole. An empty array passes and gives an empty list.
  /// </summary>
  static int[] Ints(JsonElement m, string name) =>
    m.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
    && a.EnumerateArray().All(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out _))
      ? a.EnumerateArray().Select(x => x.GetInt32()).ToArray()
      : throw new FormatException($"layout: menus needs '{name}' as a list of integers");

  /// <summary>
  /// Only a JSON object counts: a present key holding an array or a string fails the same way as a
  /// missing one. The message says 'menus' whatever object m is.
  /// </summary>
  static JsonElement Obj(JsonElement m, string name) =>
    m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object
      ? v : throw new FormatException($"layout: menus needs '{name}'");

  /// <summary>
  /// A pointer chain is an object with a hex 'base' and an 'offsets' array whose elements each go
  /// through GameLayout.ParseHex. An empty offsets array is accepted.
  /// </summary>
  static PointerChain Chain(JsonElement m, string name) {
    var o = Obj(m, name);
    var b = o.TryGetProperty("base", out var bb)
      ? GameLayout.ParseHex(bb) : throw new FormatException($"layout: {name} needs 'base'");
    var offs = o.TryGetProperty("offsets", out var ofs) && ofs.ValueKind == JsonValueKind.Array
      ? ofs.EnumerateArray().Select(GameLayout.ParseHex).ToArray()
      : throw new FormatException($"layout: {name} needs 'offsets'");
    return new PointerChain(b, offs);
  }

  /// <summary>
  /// Collects the scalar numeric properties of obj into a name-to-ulong map. Strings beginning 0x,
  /// in any case, go through ParseHex, and numbers that fit UInt64 are kept as they are. Everything
  /// else is skipped without error: objects, arrays, booleans, other strings, and negative or
  /// fractional numbers. That is why one JSON object can mix fields with sub-objects and names. A
  /// later duplicate name overwrites an earlier one.
  /// </summary>
  static Fields FieldsOf(JsonElement obj, string where) {
    var d = new Dictionary<string, ulong>();
    foreach (var p in obj.EnumerateObject())
      if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { } s
          && s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        d[p.Name] = GameLayout.ParseHex(p.Value);
      else if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetUInt64(out var n))
        d[p.Name] = n;
    return new Fields(d, where);
  }

  // the fields each menus.tutorials / saves entry must name
  static readonly string[] TutorialFields = ["headerBack", "magic", "pageSlots", "pageTextBase"];
  /// <summary>
  /// All nineteen names here must be in menus.saves for Parse to accept the layout.
  /// </summary>
  static readonly string[] SaveFields = ["recordSize", "status", "seconds", "house", "chapter", "day",
    "scenario", "difficulty", "mode", "name", "nameBytes", "sideFirst", "sideHouse", "emptyStatus", "noDay",
    "partTwoFrom", "tabClass", "tabField", "titleTable"];
  /// <summary>
  /// The six fields the shared list widget must give in menus.list.
  /// </summary>
  static readonly string[] ListFields = ["active", "cursor", "column", "count", "idCount", "ids"];
  // the menus.text entries the format and the date line are read by
  static readonly string[] TextNames = ["autosave", "file", "noData", "prologue", "chapter", "cleared",
    "difficultyBase", "modeBase", "month", "day", "monthNameBase", "log", "mainStory", "sideStory", "partOne",
    "partTwo", "whiteClouds", "routeBase", "cinderedShadows", "sideTitleBase", "battleNameBase"];
  /// <summary>
  /// ForgeOf checks these before its stride arithmetic, which reads stride, count, price, result
  /// and amount from this set.
  /// </summary>
  static readonly string[] ForgeFields = ["box", "after", "source", "slotUses", "stride", "count", "price",
    "material", "result", "amount", "repairMaterial", "repairAmount", "weaponFrom"];
}
