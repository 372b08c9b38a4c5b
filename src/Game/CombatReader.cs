using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>
/// Watches the battle forecast and, once it is gone, says what the fight did.
/// </summary>
internal sealed class CombatReader
{
    /// <summary>
    /// EndPolls is how many polls in a row without a forecast end a fight. AfterPolls is how long
    /// experience and level-ups are watched after it.
    /// </summary>
    internal const int EndPolls = 3, AfterPolls = 900;
    // How long a gauge or level-up has to settle before it is read.
    internal const int SettlePolls = 20;
    // How long status changes are watched after a fight, and how many
    // unchanged readings count as settled.
    internal const int StatusPolls = 60, EffectPolls = 6;
    // How many polls a new assist pair must stand before it is said.
    internal const int AssistPolls = 15;
    // How long the target of an assist is watched for being moved.
    internal const int MoveWatchPolls = 150;
    private readonly Action<string> _say;
    // The two units of the current fight.
    private Fighter? _atk, _def;
    /// <summary>
    /// Polls in a row without a forecast during a fight.
    /// </summary>
    private int _missing;
    // A forecast has been seen and the fight has not ended yet.
    private bool _fighting;
    /// <summary>
    /// Polls left for watching experience and level-ups.
    /// </summary>
    private int _after;
    // Whether the experience bar and the level-up window have shown since the fight.
    private bool _barSeen, _levelSeen;
    // The name of the action the attacker picked, if it has one.
    private string? _gambit;
    // The item or spell the attacker picked.
    private int? _item;
    // Whether the picked action is a supporting one.
    private bool _support;
    // Statuses each unit had when the fight started.
    private Dictionary<int, IReadOnlyList<int>>? _statusBefore;
    /// <summary>
    /// Polls left in the status watch; 0 when none runs.
    /// </summary>
    private int _statusWatch;
    // Whether the picked action is an art, and the HP everyone had before it.
    private bool _art;
    private Dictionary<int, int>? _hpBefore;
    // The last reading of status changes, and how many polls it stood unchanged.
    private string? _effects;
    private int _effectsStable;
    // Lines held back until the status changes have been said.
    private readonly List<string> _held = [];
    // Pairs of slots whose fight has been narrated.
    private readonly List<(int, int)> _narrated = [];
    // An assist pair seen outside a forecast, and how long it has stood.
    private (ulong Striker, ulong Struck)? _assistSeen;
    /// <summary>
    /// Polls that a new assist pair has been counted.
    /// </summary>
    private int _assistPolls;
    /// <summary>
    /// The first assist reading of the battle has been taken as the baseline.
    /// </summary>
    private bool _assistBaseline;
    // The unit whose move is watched: slot, start square, name and polls left.
    private (int Slot, int X, int Y, string Name, int Polls)? _moveWatch;
    // The current pair has been noted as narrated.
    private bool _noted;
    // The fight's strikes, the units they name, and how many have been said.
    private IReadOnlyList<Strike>? _strikes;
    private int _strikesSaid;
    private Dictionary<ulong, Who>? _parts;
    /// <summary>
    /// Inventory records of the attacker and the defender, as the strike list names them.
    /// </summary>
    private ulong _atkKey, _defKey;
    /// <summary>The forecast's might for each side, for a killing strike's damage.</summary>
    private int? _atkMt, _defMt;
    /// <summary>
    /// The defender's first counter has been said.
    /// </summary>
    private bool _countered;
    // The last unit the player moved.
    private readonly Func<int?> _lastMoved;
    // How many times the skill-up banner has shown, and whether it shows now.
    private int _showing;
    private bool _bannerUp;
    // The strike list belonged to another fight.
    private bool _strikesRefused;
    // The fight is a heal or an assist, and whether its result was said.
    private bool _heal, _healSaid;
    // The strike list stopped matching after some strikes were said.
    private bool _strikesStale;
    // The opening line of the fight has been said.
    private bool _opened;
    // Whether the adjutants of this fight have been read.
    private bool _adjutantsTaken;
    // A level-up shown for a unit outside the fight, and how long it has shown.
    private ulong _otherLevelUp;
    /// <summary>
    /// Polls the other level-up has shown; -1 once it was said.
    /// </summary>
    private int _otherLevelPolls;
    // The phase the stats below were taken in.
    private int? _phaseOf;
    // Adjutant stats before this fight, by inventory record.
    private readonly Dictionary<ulong, UnitStats> _adjutantBefore = [];
    // Stats of the player's side at the start of the phase, by inventory record.
    private readonly Dictionary<ulong, UnitStats> _phaseStats = [];
    // Skills known at the start of the fight, by record.
    private readonly Dictionary<ulong, SkillWatch> _team
        = new Dictionary<ulong, SkillWatch>();

    internal CombatReader(Action<string> say, Func<int?>? lastMoved = null)
    {
        _say = say;
        _lastMoved = lastMoved;
    }

    /// <summary>A fight is in progress.</summary>
    internal bool Busy => _fighting;

    /// <summary>Forgets everything about the current battle.</summary>
    internal void Reset()
    {
        _atk = _def = null;
        _gambit = null;
        _item = null;
        _support = false;
        _statusBefore = null;
        _statusWatch = 0;
        _art = false;
        _hpBefore = null;
        _held.Clear();
        _effects = null;
        _effectsStable = 0;
        _assistSeen = null;
        _assistPolls = 0;
        _assistBaseline = false;
        _moveWatch = null;
        _narrated.Clear();
        _noted = false;
        _strikes = null;
        _parts = null;
        _strikesSaid = 0;
        _countered = false;
        _heal = _healSaid = false;
        _adjutantBefore.Clear();
        _team.Clear();
        _adjutantsTaken = false;
        _otherLevelUp = 0;
        _otherLevelPolls = 0;
        _phaseStats.Clear();
        _phaseOf = null;
        _missing = 0;
        _fighting = false;
        _after = 0;
        _barSeen = _levelSeen = false;
    }

    /// <summary>
    /// True while a combat forecast is on screen.
    /// </summary>
    internal static bool Shown(BattleLayout l, IReadOnlyList<UiWidget> widgets)
        => widgets.Any(w => l.CombatClasses.Contains(w.Class));

    /// <summary>
    /// Called every poll: detects the start and end of a fight and says
    /// what happened in it.
    /// </summary>
    internal void Update(BattleContext ctx, BattleSnapshot? s,
        IReadOnlyList<UiWidget> widgets)
    {
        // No snapshot means no battle, so every watch is dropped.
        if (s == null) { Reset(); return; }
        // A new phase: the stats are taken afresh.
        if (_phaseOf != s.Phase)
        {
            _phaseOf = s.Phase;
            TakePhaseStats(ctx);
            // A new phase first says any status lines still pending.
            EndWatch();
        }
        OtherLevelUps(ctx, widgets);
        // The skill baseline is not taken while the banner shows, since the gains would already be
        // in it.
        if (_team.Count == 0
            && !widgets.Any(w =>
                ctx.Layout.SkillUpClasses.Contains(w.Class)))
            TakeTeam(ctx);
        SkillUps(ctx, widgets);
        bool combat = Shown(ctx.Layout, widgets);
        // Assists are looked for only while no forecast shows and no fight runs.
        if (!combat && !_fighting) WatchAssist(ctx, s.Phase);
        WatchMove(ctx);
        if (combat)
        {
            // A forecast gone for fewer than EndPolls polls in a row does not end the fight.
            _missing = 0;
            if (!_fighting)
            {
                Start(ctx, s.Phase);
            }
            else if (_atk == null || _def == null)
            {
                // Fighters that could not be found yet are looked for again on each poll.
                Capture(ctx, s.Phase);
            }
            TakeAdjutants(ctx);
            if (_strikes == null && !_strikesRefused) TakeStrikes(ctx, s.Phase);
            // A strike list that no longer matches is taken again if nothing
            // of it was said yet; otherwise it is given up.
            if (_strikes != null && !_strikesStale && !SayPlayed(ctx))
            {
                if (_strikesSaid == 0)
                {
                    _strikes = null;
                    _parts = null;
                    TakeStrikes(ctx, s.Phase);
                    if (_strikes != null) SayPlayed(ctx);
                }
                else
                {
                    _strikesStale = true;
                }
            }
            return;
        }
        if (_fighting)
        {
            _missing++;
            // After EndPolls polls in a row without a forecast, the fight is over.
            if (_missing >= EndPolls)
            {
                _fighting = false;
                // A heal or assist with a strike list, or a fight with none, is said from the
                // forecast's result unless that was already said.
                if (_strikes != null && !_heal)
                {
                    if (!_strikesStale) SayRest(ctx);
                    string? tail = Tail(ctx);
                    if (tail != null) _say(tail);
                }
                else if (!_healSaid)
                {
                    string? result = Result(ctx);
                    if (result != null) _say(result);
                }
                _after = AfterPolls;
                _barSeen = _levelSeen = false;
                // Status changes land after the fight: they are watched for a while.
                _statusWatch = StatusPolls;
                // The first status reading is taken at once, so the count toward EffectPolls
                // starts now.
                SayEffects(ctx);
                return;
            }
        }
        if (_statusWatch > 0)
        {
            SayEffects(ctx);
            // While an art's experience bar or level-up window shows, the status watch does not
            // count down.
            bool gaining = _art && widgets.Any(w =>
                ctx.Layout.ExpClasses.Contains(w.Class)
                || ctx.Layout.LevelUpClasses.Contains(w.Class));
            // SayEffects may already have ended the watch. The first check keeps the count from
            // going below zero.
            if (_statusWatch > 0 && !gaining && --_statusWatch == 0)
                EndWatch();
        }
        // After runs for at most AfterPolls polls after a fight or an assist.
        if (_after > 0) { _after--; After(ctx, widgets); }
    }

    /// <summary>
    /// An assist shows no forecast: its pair is read from the strike list
    /// and said once it has stood for a while.
    /// </summary>
    private void WatchAssist(BattleContext ctx, int phase)
    {
        // Nothing is done when the layout has no strike rule or the list cannot be read.
        if (ctx.Layout.Strikes is not { } rule || StrikeList.Read(ctx) is not { } strikes) return;
        (ulong Striker, ulong Struck)? pair = strikes.Count > 0 && strikes[0].Kind == rule.AssistKind
            ? (strikes[0].Striker, strikes[0].Struck)
            : null;
        // The first reading is only a baseline, so an assist already in the list when watching
        // starts is never said.
        if (!_assistBaseline)
        {
            _assistBaseline = true;
            _assistSeen = pair;
            return;
        }
        // No assist at the head of the list resets the count.
        if (pair == null)
        {
            _assistSeen = null;
            _assistPolls = 0;
            return;
        }
        // Only polls that show a pair other than the last one said are counted, and a poll with no
        // assist resets the count. With 15, the pair is said on the 15th such poll, and the same
        // pair is never said twice in a row.
        if (pair == _assistSeen || ++_assistPolls < AssistPolls) return;
        _assistSeen = pair;
        _assistPolls = 0;
        // Units are matched to the strike by their inventory record.
        var all = BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout);
        BattleUnit? user = null, target = null;
        foreach (BattleUnit u in all)
        {
            if (InventoryAt(ctx, u.Slot) == strikes[0].Striker) user = u;
            if (InventoryAt(ctx, u.Slot) == strikes[0].Struck) target = u;
        }
        if (user is not { } giver || target is not { } taker) return;

        // Phases 1 to 3 use map labels; other phases use the plain unit name.
        string? Label(BattleUnit u) => phase is 1 or 2 or 3
            ? UnitLabel.Of(ctx, u, Seen(all), u.X, u.Y, !u.Hidden)
            : ctx.UnitName(u);

        if (Label(giver) is not { } userName || Label(taker) is not { } targetName) return;
        _item = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "atkItem") is { } item
            ? (int)item
            : null;
        _say(AssistLine(ctx, userName, targetName));
        // Recorded so that Narrated can match this pair.
        _narrated.Add((giver.Slot, taker.Slot));
        _atk = new Fighter(giver, BattleReader.Stats(ctx.Mem, ctx.Main, ctx.Layout, giver.Slot), userName);
        _def = new Fighter(taker, BattleReader.Stats(ctx.Mem, ctx.Main, ctx.Layout, taker.Slot), targetName);
        // An assist keeps no strike list: After has the two units to watch.
        _strikes = null;
        _parts = null;
        _after = AfterPolls;
        _barSeen = _levelSeen = false;
        // The target is watched for MoveWatchPolls polls to see whether it leaves its square.
        _moveWatch = (taker.Slot, taker.X, taker.Y, targetName, MoveWatchPolls);
    }

    /// <summary>
    /// Says where the watched unit went once it has left its square.
    /// </summary>
    private void WatchMove(BattleContext ctx)
    {
        if (_moveWatch is not { } watch) return;
        var (slot, gx, gy, line, polls) = watch;
        // The watch counts down on every poll and ends after its last one, whether or not the unit
        // moved.
        _moveWatch = polls <= 1 ? null : (slot, gx, gy, line, polls - 1);
        foreach (BattleUnit u in BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout))
        {
            if (u.Slot != slot) continue;
            if (u.X == gx && u.Y == gy) continue;
            // Squares are said counting from one: square 0, 4 is said as "1, 5".
            _say(string.Create(CultureInfo.InvariantCulture, $"{line} moves to {u.X + 1}, {u.Y + 1}"));
            _moveWatch = null;
            return;
        }
    }

    /// <summary>
    /// The line for an assist: the dance or spell used, when it is known.
    /// </summary>
    private string AssistLine(BattleContext ctx, string user, string target)
    {
        // The dance word is used when atkDance is 1. Otherwise the spell name is used, and with
        // neither the line just says "assists".
        string? verb = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout,
                           "atkDance") == 1
                       && ctx.Layout.Texts.TryGetValue("danceWord", out var d)
            ? ctx.Msg(d) : ActionItem.SpellName(ctx, _item);
        return verb != null ? $"{user} uses {verb} on {target}" : $"{user} assists {target}";
    }

    /// <summary>
    /// Ends the status watch: says the last status reading, or else the
    /// held lines.
    /// </summary>
    private void EndWatch()
    {
        _statusWatch = 0;
        _statusBefore = null;
        // A status reading replaces the held lines: an art's misses held back are dropped when a
        // reading exists, and said only when there is none.
        if (_effects is { } effects)
        {
            _held.Clear();
            _say(effects);
        }
        _effects = null;
        _effectsStable = 0;
        foreach (string line in _held) _say(line);
        _held.Clear();
    }

    private void Start(BattleContext ctx, int phase)
    {
        // Any status lines pending from the last fight are said before this one starts.
        EndWatch();
        _noted = false;
        _fighting = true;
        _after = 0;
        _atk = _def = null;
        _strikes = null;
        _parts = null;
        _strikesSaid = 0;
        _countered = false;
        _strikesRefused = false;
        _heal = _healSaid = false;
        _strikesStale = false;
        _opened = false;
        _adjutantBefore.Clear();
        _adjutantsTaken = false;
        // The skill baseline is taken again at the start of every fight.
        TakeTeam(ctx);
        _item = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "atkItem") is { } item
            ? (int)item
            : null;
        _gambit = ActionItem.Name(ctx, _item);
        _art = ActionItem.IsArt(ctx, _item);
        _support = false;
        _statusBefore = Statuses(ctx);
        // An art's damage is read from the units' HP: what they had is remembered.
        _hpBefore = _art
            ? BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout)
                .GroupBy(u => u.Slot).ToDictionary(g => g.Key, g => g.Last().Hp)
            : null;
        Capture(ctx, phase);
    }

    /// <summary>
    /// The two units on the forecast, and whether the action supports.
    /// </summary>
    private void Capture(BattleContext ctx, int phase)
    {
        var all = BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout);
        _atk ??= FighterAt(ctx, all, "atk", phase, _lastMoved?.Invoke());
        _def ??= FighterAt(ctx, all, "def", phase);
        // Worked out again on each call, since a fighter may only be found later.
        _support = _gambit != null
                   && ForecastReader.SupportGambit(ctx, _item,
                       _atk?.Unit, _def?.Unit);
        // The pair is noted once per fight.
        if (!_noted && _atk != null && _def != null)
        {
            _noted = true;
            _narrated.Add((_atk.Unit.Slot, _def.Unit.Slot));
        }
    }

    /// <summary>
    /// Whether a fight between these two was narrated (once per fight).
    /// A second unit of 255 matches any.
    /// </summary>
    internal bool Narrated(int unit1, int unit2)
    {
        // A unit2 of 255 matches any partner. A match is removed, so each noted fight answers true
        // only once.
        int at = _narrated.FindIndex(f => f.Item1 == unit1
                                         && (f.Item2 == unit2 || unit2 == 255));
        if (at < 0) return false;
        _narrated.RemoveAt(at);
        return true;
    }

    /// <summary>
    /// The statuses of every unit on the map.
    /// </summary>
    private static Dictionary<int, IReadOnlyList<int>> Statuses(BattleContext ctx)
    {
        var map = new Dictionary<int, IReadOnlyList<int>>();
        foreach (BattleUnit u in BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout))
        {
            // Only units on the map are read. A unit whose statuses cannot be read has no entry
            // and so shows no change later.
            if (!u.OnMap) continue;
            var set = UnitStatus.Of(ctx, u.Slot);
            if (set != null) map[u.Slot] = set;
        }
        return map;
    }

    /// <summary>
    /// Statuses gained or lost since the fight started, and the HP an art
    /// took; said once the reading has stood unchanged for a while.
    /// </summary>
    private void SayEffects(BattleContext ctx)
    {
        // Nothing is done outside a watch or when the layout has no status names.
        if (_statusBefore == null
            || !ctx.Layout.Texts.TryGetValue("status", out MsgRef names)) return;

        string? Named(IEnumerable<int> set)
            => MenuView.And(set.Select(n => UnitStatus.Name(ctx, names, n)).OfType<string>().ToList());

        var all = BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout);
        var gains = new SortedDictionary<int, List<string>>();
        var losses = new SortedDictionary<int, List<string>>();
        var falls = new List<string>();
        foreach (BattleUnit u in all)
        {
            if (u.Hidden) continue;
            if (UnitLabel.Of(ctx, u, Seen(all), u.X, u.Y, true) is not { } who) continue;
            // A unit off the map or at 0 HP is read as having no statuses, so it shows neither
            // gains nor losses.
            var set = u.OnMap && u.Hp > 0 ? UnitStatus.Of(ctx, u.Slot) : null;
            var gained = new List<int>();
            var lost = new List<int>();
            if (set != null && _statusBefore.TryGetValue(u.Slot, out var before))
            {
                gained.AddRange(set.Except(before));
                lost.AddRange(before.Except(set));
            }
            // A unit an art hurt gets one line with its HP and its status changes, instead of
            // being grouped.
            if (HpLost(ctx, u) is { } hpLine)
            {
                falls.Add(string.Join(", ",
                    new[] { $"{who} {hpLine}", gained.Count > 0 ? "gains " + Named(gained) : null,
                            lost.Count > 0 ? "loses " + Named(lost) : null }
                    .Where(s => s != null)));
                continue;
            }
            // Other changes are grouped by status, so one line names every unit that gained it, in
            // status order.
            foreach (int n in gained)
                (gains.TryGetValue(n, out var l) ? l : gains[n] = l = []).Add(who);
            foreach (int n in lost)
                (losses.TryGetValue(n, out var l) ? l : losses[n] = l = []).Add(who);
        }
        foreach ((int id, List<string> who) in gains)
            if (UnitStatus.Name(ctx, names, id) is { } name)
                falls.Add($"{MenuView.And(who)} {(who.Count == 1 ? "gains" : "gain")} {name}");
        foreach ((int id, List<string> who) in losses)
            if (UnitStatus.Name(ctx, names, id) is { } name)
                falls.Add($"{MenuView.And(who)} {(who.Count == 1 ? "loses" : "lose")} {name}");
        string? reading = MenuView.Join(falls.ToArray());
        // A reading is said only once it has stood unchanged for EffectPolls more polls: with 6,
        // the same text must come back on seven polls in a row. Any change restarts the count, and
        // a null reading never ends the watch by itself.
        if (reading != _effects) { _effects = reading; _effectsStable = 0; }
        else if (reading != null && ++_effectsStable >= EffectPolls) EndWatch();
    }

    /// <summary>
    /// The HP an art took from a unit that no strike names as hit; null
    /// when nothing was lost.
    /// </summary>
    private string? HpLost(BattleContext ctx, BattleUnit u)
    {
        // Only an art with a strike list and the HP taken before it gives a line.
        if (!_art || _strikes == null || _hpBefore == null
            || !_hpBefore.TryGetValue(u.Slot, out int before) || u.Hp >= before)
            return null;
        // A unit a landed strike names is left to the strike lines.
        if (InventoryAt(ctx, u.Slot) is { } rec
            && _strikes.Any(k => k.Hit && k.Struck == rec)) return null;
        // The maximum said is never below the current HP.
        return u.Hp > 0
            ? string.Create(CultureInfo.InvariantCulture,
                $"loses {before - u.Hp} HP, {u.Hp} of {Math.Max(ctx.MaxHp(u), u.Hp)}")
            : "defeated";
    }

    /// <summary>The unit at the forecast's square for one side.</summary>
    private static Fighter? FighterAt(BattleContext ctx, IReadOnlyList<BattleUnit> all,
        string p, int phase, int? moved = null)
    {
        // The forecast's square for the side is read from its "X" and "Y" scalars.
        if (BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, p + "X") is not { } ax
            || BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, p + "Y") is not { } ay
            || BattleReader.UnitAt(all, (int)ax, (int)ay) is not { } u) return null;
        string? label = phase is 1 or 2 or 3
            ? UnitLabel.Of(ctx, u, Seen(all), u.X, u.Y, moved != u.Slot && !u.Hidden)
            : ctx.UnitName(u);
        return new Fighter(u, BattleReader.Stats(ctx.Mem, ctx.Main, ctx.Layout, u.Slot), label)
        {
            Bars = ctx.HpBars(u) ?? 1
        };
    }

    /// <summary>
    /// While the skill-up banner shows, says what each unit of the team
    /// has gained since the fight started.
    /// </summary>
    private void SkillUps(BattleContext ctx, IReadOnlyList<UiWidget> widgets)
    {
        bool up = widgets.Any(w => ctx.Layout.SkillUpClasses.Contains(w.Class));
        // Each new showing of the banner is counted, so a unit is named once per showing.
        if (up && !_bannerUp) _showing++;
        _bannerUp = up;
        if (!up) return;
        BattleField? cls = ctx.Layout.Tables["units"].Fields.TryGetValue("class", out var f)
            ? f : null;
        foreach ((ulong record, var w) in _team)
            if (SkillState.OfRecord(ctx, record) is { } now)
                SayGains(ctx, w, now,
                    cls is { } c
                        ? BattleReader.Read(ctx.Mem, record + c.Offset, c.Type) is { } v
                            ? (int)v : null
                        : null);
    }

    /// <summary>
    /// A unit's skill gains against what it knew when the fight started;
    /// each gain is said once, the unit's name once per showing.
    /// </summary>
    private void SayGains(BattleContext ctx, SkillWatch w, SkillState now, int? cls)
    {
        string? Word(string key)
            => ctx.Layout.Texts.TryGetValue(key, out MsgRef m) ? ctx.Msg(m) : null;

        var (names, thresholds, mastered) = SkillState.Gains(ctx, w.Before, now, cls);
        // HashSet.Add is true only the first time, so each gain is said once across all showings.
        List<string> said = names.Where(w.Said.Add).ToList();
        List<string> reaches = thresholds.Where(w.Said.Add).ToList();
        if (said.Count == 0 && reaches.Count == 0) return;
        // NamedIn starts at -1, so the first gain of a unit always names it.
        bool banner = w.NamedIn != _showing;
        w.NamedIn = _showing;
        string name = w.Name;
        string? crown = mastered && reaches.Count > 0
            ? Word("classMastered") : null;
        // When only thresholds were reached, the mastered word, if any, heads the line.
        string? head = said.Count > 0 ? Word("skillLevelUp") : crown;
        _say(MenuView.Join(new[] { head, banner ? name : null,
            said.Count > 0 ? string.Join(", ", said) : null,
            said.Count > 0 ? crown : null }.Concat(reaches).ToArray()));
    }

    /// <summary>The skills of every unit on the player's side and of the
    /// adjutants, by record.</summary>
    private void TakeTeam(BattleContext ctx)
    {
        _team.Clear();
        foreach (BattleUnit u in BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout))
        {
            // Only units on the player's side are taken, then every adjutant slot.
            if (u.Team != BattleReader.TeamPlayer
                || ctx.UnitName(u) is not { } name
                || BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, u.Slot) is not { } rec
                || SkillState.OfRecord(ctx, rec) is not { } now) continue;
            _team[rec] = new(name, now);
        }
        if (ctx.Layout.AdjutantSlots is not { } slots) return;
        var (first, count) = slots;
        for (int slot = first, n = first + count; slot < n; slot++)
        {
            if (BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, slot) is not { } rec
                || PersonOf(ctx, rec) is not { } personIndex
                || ctx.PersonName(personIndex) is not { } memberName
                || SkillState.OfRecord(ctx, rec) is not { } now) continue;
            _team[rec] = new(memberName, now);
        }
    }

    /// <summary>The stats of the fighters' adjutants before the fight,
    /// taken once per fight.</summary>
    private void TakeAdjutants(BattleContext ctx)
    {
        // Taken once per fight, and only once both fighters are known.
        if (_adjutantsTaken || _atk == null || _def == null) return;
        _adjutantsTaken = true;
        if (ctx.Layout.AdjutantSlots is not { } slots) return;
        var (first, count) = slots;
        foreach (Fighter f in new[] { _atk, _def })
        {
            // Only player-side fighters whose partner is an adjutant are looked at.
            if (f.Unit.Team != BattleReader.TeamPlayer
                || Roster.Record(ctx, f.Unit.Person) is not { } record
                || Roster.Partner(ctx, record) is not { } partner
                || Roster.Record(ctx, partner) is not { } partnerRecord
                || Roster.IsAdjutant(ctx, partnerRecord) != true) continue;
            for (int slot = first; slot < first + count; slot++)
            {
                if (BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, slot) is not { } rec
                    || PersonOf(ctx, rec) != partner
                    || BattleReader.StatsAt(ctx.Mem, ctx.Layout, rec) is not { } stats) continue;
                // Keyed by record plus the inventory offset, the same key OtherLevelUps looks up.
                _adjutantBefore[rec + ctx.Layout.Inventory.Offset] = stats;
            }
        }
    }

    /// <summary>The character a record belongs to, read from its "person"
    /// field; null when the read fails.</summary>
    private static int? PersonOf(BattleContext ctx, ulong record)
    {
        BattleField field = ctx.Layout.Tables["units"].Fields["person"];
        return BattleReader.Read(ctx.Mem, record + field.Offset, field.Type)
            is { } index ? (int)index : null;
    }

    /// <summary>The inventory records of the current fighters.</summary>
    private IEnumerable<ulong> Watched(BattleContext ctx)
    {
        foreach (Fighter? f in new[] { _atk, _def })
            if (f != null && InventoryAt(ctx, f.Unit.Slot) is { } inv)
                yield return inv;
    }

    /// <summary>
    /// A level-up shown for a unit outside the current fight: said once,
    /// after it has shown for a while.
    /// </summary>
    private void OtherLevelUps(BattleContext ctx, IReadOnlyList<UiWidget> widgets)
    {
        ulong now = 0;
        if (ctx.Layout.LevelUpUnit is { } offset)
            foreach (UiWidget w in widgets)
                if (ctx.Layout.LevelUpClasses.Contains(w.Class)
                    && ctx.Mem.TryReadU64(w.Address + offset, out ulong r) && r != 0)
                {
                    now = r;
                    break;
                }
        // A different record, or none, restarts the count.
        if (now != _otherLevelUp) { _otherLevelUp = now; _otherLevelPolls = 0; }
        if (now == 0) return;
        // Fighters' own level-ups are left to After. _otherLevelPolls is -1 once said, so each
        // shown record is said once.
        if (_otherLevelPolls >= 0
            && ++_otherLevelPolls >= SettlePolls
            && !Watched(ctx).Contains(now))
        {
            _otherLevelPolls = -1;   // one look
            string? name = null;
            UnitStats? after = null;
            if (BattleReader.SlotOfInventory(ctx.Mem, ctx.Main, ctx.Layout, now) is { } slot)
            {
                foreach (BattleUnit u in BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout))
                    if (u.Slot == slot) name = ctx.UnitName(u);
                after = BattleReader.Stats(ctx.Mem, ctx.Main, ctx.Layout, slot);
            }
            else if (BattleReader.AdjutantSlot(ctx.Mem, ctx.Main, ctx.Layout, now)
                     is { } adjutantSlot
                     && BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout,
                            adjutantSlot) is { } memberRecord
                     && PersonOf(ctx, memberRecord) is { } memberPerson)
            {
                name = ctx.PersonName(memberPerson);
                after = BattleReader.StatsAt(ctx.Mem, ctx.Layout, memberRecord);
            }
            else if (Roster.RecordOfInventory(ctx, now) is { } bodyRecord
                     && Roster.Person(ctx, bodyRecord) is { } bodyPerson)
            {
                name = ctx.PersonName(bodyPerson);
                after = BattleReader.StatsAt(ctx.Mem, ctx.Layout, bodyRecord);
            }
            if (name == null || after == null) return;
            // The baseline is the adjutant's pre-fight stats when they are of a lower level.
            // Otherwise it is the phase stats, but only when they are exactly one level below. At
            // level 5 then 6 the gains are listed; from 5 to 7 only the new level is said.
            UnitStats? before = _adjutantBefore.TryGetValue(now, out var b)
                                && b.Level < after.Level
                ? b
                : _phaseStats.TryGetValue(now, out var t)
                      && t.Level + 1 == after.Level
                    ? t : null;
            _say(LevelUpLine(ctx, name, before, after));
            // Kept so that a second level-up in the same phase is measured from this one.
            _phaseStats[now] = after;
        }
    }

    /// <summary>The stats of the player's side and of the adjutants at the
    /// start of the phase, by inventory record.</summary>
    private void TakePhaseStats(BattleContext ctx)
    {
        _phaseStats.Clear();
        foreach (BattleUnit u in BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout))
        {
            if (u.Team != BattleReader.TeamPlayer
                || InventoryAt(ctx, u.Slot) is not { } inv
                || BattleReader.Stats(ctx.Mem, ctx.Main, ctx.Layout, u.Slot) is not { } stats) continue;
            _phaseStats[inv] = stats;
        }
        if (ctx.Layout.AdjutantSlots is not { } slots) return;
        var (first, count) = slots;
        for (int slot = first; slot < first + count; slot++)
        {
            if (BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, slot) is not { } record
                || BattleReader.StatsAt(ctx.Mem, ctx.Layout, record) is not { } stats) continue;
            // Adjutants are keyed by record plus the inventory offset, like the units above.
            _phaseStats[record + ctx.Layout.Inventory.Offset] = stats;
        }
    }

    /// <summary>The level-up line: the new level and, with a baseline, what
    /// each stat gained.</summary>
    private static string LevelUpLine(BattleContext ctx, string name,
        UnitStats? before, UnitStats now)
    {
        var inv = CultureInfo.InvariantCulture;
        var texts = ctx.Layout.Texts;
        var grew = new List<string>();
        if (before != null)
        {
            if (now.Hp > before.Hp)
                grew.Add(string.Create(inv, $"{ctx.Msg(texts["hitPoints"])} plus {now.Hp - before.Hp}"));
            // Stats are compared index by index up to the shorter list. Stat i is named by
            // statBase plus 1 + i, so the first stat uses statBase plus 1.
            for (int i = 0; i < now.Stats.Count && i < before.Stats.Count; i++)
                if (now.Stats[i] > before.Stats[i])
                    grew.Add(string.Create(inv,
                        $"{ctx.Msg(texts["statBase"].Plus(1 + i))} plus {now.Stats[i] - before.Stats[i]}"));
        }
        return MenuView.Join(new[] { "Level up!", name,
            string.Create(inv, $"{ctx.Msg(texts["level"]) ?? "Level"} {now.Level}"),
            string.Join(", ", grew) });
    }

    /// <summary>
    /// The fight's strike list, taken once it names both fighters, and the
    /// fight's opening line.
    /// </summary>
    private void TakeStrikes(BattleContext ctx, int phase)
    {
        if (_atk == null || _def == null) return;
        var all = StrikeList.Read(ctx);
        if (all == null || all.Count == 0) return;
        // A list that does not name both fighters belongs to another fight.
        if (InventoryAt(ctx, _atk.Unit.Slot) is not { } atkInv
            || InventoryAt(ctx, _def.Unit.Slot) is not { } defInv
            || !all.Any(k => k.Striker == atkInv || k.Struck == atkInv)
            || !all.Any(k => k.Striker == defInv || k.Struck == defInv)) return;
        // An assist is said at once.
        if (ctx.Layout.Strikes is { } rule
            && all[0].Kind == rule.AssistKind)
        {
            _strikes = all;
            _parts = [];
            _atkKey = atkInv;
            _defKey = defInv;
            _heal = _healSaid = true;
            _assistSeen = (all[0].Striker, all[0].Struck);
            _assistPolls = 0;
            if (!_opened && _atk.Name != null && _def.Name != null)
            {
                _opened = true;
                _say(AssistLine(ctx, _atk.Name, _def.Name));
            }
            return;
        }
        // A list already played belongs to an earlier fight.
        if (all[0].Played) { _strikesRefused = true; return; }
        // A healing spell is said from its result.
        if (ForecastReader.HealingSpell(ctx, _item))
        {
            _strikes = all;
            _parts = [];
            _atkKey = atkInv;
            _defKey = defInv;
            _heal = true;
            return;
        }
        var units = BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout);
        var aHp = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "atkHp");
        var dHp = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "defHp");
        _atkMt = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "atkMt") is { } mt ? (int)mt : null;
        _defMt = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "defMt") is { } mf ? (int)mf : null;
        string? aName = ctx.UnitName(_atk.Unit), dName = ctx.UnitName(_def.Unit);
        if (aName == null || dName == null) return;
        // Two units with one name are told apart by the forecast's labels.
        if (aName == dName) { aName = _atk.Name ?? aName; dName = _def.Name ?? dName; }
        var parts = new Dictionary<ulong, Who>
        {
            [atkInv] = Who.Of(ctx, aName, (int)(aHp ?? _atk.Unit.Hp), _atk.Unit, _atk.Bars),
            [defInv] = Who.Of(ctx, dName, (int)(dHp ?? _def.Unit.Hp), _def.Unit, _def.Bars)
        };
        foreach (Strike k in all)
            foreach (ulong ck in new[] { k.Striker, k.Struck })
                if (!parts.ContainsKey(ck))
                {
                    Who? who = PartOf(ctx, units, ck);
                    if (who == null) return;   // someone else's fight: try again next poll
                    parts[ck] = who;
                }
        _strikes = all;
        _parts = parts;
        _atkKey = atkInv;
        _defKey = defInv;
        if (_opened) return;
        _opened = true;
        // The attack wording is used only in phases 1 to 3 and not for a supporting action.
        bool attack = phase is 1 or 2 or 3 && !_support;
        if (_gambit is { } gambit)
        {
            _say(attack && _atk.Name is { } an && _def.Name is { } dn
                ? $"{an} uses {gambit} on {dn}"
                : gambit);
            return;
        }
        if (attack && _atk.Name is { } a0 && _def.Name is { } d0)
            _say($"{a0} attacks {d0}");
    }

    /// <summary>
    /// A unit's inventory record: the table's base, then a fixed stride.
    /// </summary>
    private static ulong? InventoryAt(BattleContext ctx, int slot)
    {
        BattleTable units = ctx.Layout.Tables["units"];
        // For example, slot 3 gives block + 3 × stride + the inventory offset.
        return units.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong block)
            ? block + (ulong)slot * units.Stride + ctx.Layout.Inventory.Offset
            : null;
    }

    /// <summary>The units that are not hidden.</summary>
    private static IReadOnlyList<BattleUnit> Seen(IReadOnlyList<BattleUnit> all)
        => all.Where(u => !u.Hidden).ToList();

    /// <summary>
    /// Who a strike is about, by inventory record: a unit on the map, or
    /// else an adjutant or roster member named by character.
    /// </summary>
    private static Who? PartOf(BattleContext ctx,
        IReadOnlyList<BattleUnit> all, ulong key)
    {
        if (BattleReader.SlotOfInventory(ctx.Mem, ctx.Main, ctx.Layout, key) is { } tableSlot)
        {
            foreach (BattleUnit u in all)
                if (u.Slot == tableSlot && UnitLabel.Of(ctx, u, Seen(all), u.X, u.Y, !u.Hidden) is { } label)
                    return Who.Of(ctx, label, u.Hp, u);
            // A table slot with no labelled unit gives null, which makes TakeStrikes try again.
            return null;
        }
        ulong? record = BattleReader.AdjutantSlot(ctx.Mem, ctx.Main, ctx.Layout, key) is { } adjutantSlot
            ? BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, adjutantSlot)
            : Roster.RecordOfInventory(ctx, key);
        if (record is not { } memberRecord
            || PersonOf(ctx, memberRecord) is not { } memberPerson
            || ctx.PersonName(memberPerson) is not { } memberName) return null;
        var offset = ctx.Layout.Tables["units"].Fields["hp"].Offset;
        // HP is read as one byte; a failed read counts as 0.
        int memberHp = (int)(BattleReader.Read(ctx.Mem, memberRecord + offset,
            FieldType.U8) ?? 0);
        return new Who(memberName, memberHp);
    }

    /// <summary>
    /// Says the strikes that have played so far; false when the list no
    /// longer matches the one taken.
    /// </summary>
    private bool SayPlayed(BattleContext ctx)
    {
        // A list that cannot be read, or is empty, counts as matching.
        if (_strikes == null || StrikeList.Read(ctx) is not { Count: > 0 } now) return true;
        // Strikes are compared by position on every field but Played.
        if (now.Count != _strikes.Count
            || now.Where((k, i) => k.Striker != _strikes[i].Striker
                                   || k.Struck != _strikes[i].Struck
                                   || k.Damage != _strikes[i].Damage
                                   || k.Hit != _strikes[i].Hit
                                   || k.Crit != _strikes[i].Crit
                                   || k.Kill != _strikes[i].Kill).Any())
            return false;
        if (_heal)
        {
            // A heal is said once, when its first strike plays, and all its strikes count as said.
            if (!_healSaid && now[0].Played)
            {
                _healSaid = true;
                _strikesSaid = now.Count;
                if (Result(ctx) is { } result)
                    _say(MenuView.Join(new[] { ActionItem.CrestName(ctx, now[0]), result }));
            }
            return true;
        }
        // Strikes are said in order, stopping at the first one not yet played.
        while (_strikesSaid < now.Count && now[_strikesSaid].Played)
        {
            if (StrikeLine(ctx, _strikes[_strikesSaid]) is { } line) _say(line);
            _strikesSaid++;
        }
        return true;
    }

    /// <summary>Says the strikes not said yet.</summary>
    private void SayRest(BattleContext ctx)
    {
        if (_strikes == null) return;
        while (_strikesSaid < _strikes.Count)
        {
            if (StrikeLine(ctx, _strikes[_strikesSaid]) is { } line) _say(line);
            _strikesSaid++;
        }
    }

    /// <summary>The line for one strike: who hit whom and for how much.</summary>
    private string? StrikeLine(BattleContext ctx, Strike k)
    {
        // A supporting action says no strike lines.
        if (_support) return null;
        if (_parts == null || !_parts.TryGetValue(k.Striker, out Who? striker)
            || !_parts.TryGetValue(k.Struck, out Who? struck)) return null;
        // An adjutant's follow-up is told under the adjutant's name.
        if (k.Adjutant && AdjutantName(ctx, k.Striker) is { } aide)
            striker = new Who(aide, 0);
        // Only the defender's first strike that is not an adjutant's is worded as a counter. Later
        // strikes read as plain hits.
        bool counter = !_countered && k.Striker == _defKey && !k.Adjutant;
        if (counter) _countered = true;
        // The target is named only when it is not the other fighter.
        bool other = (k.Striker != _atkKey || k.Struck != _defKey)
                     && (k.Striker != _defKey || k.Struck != _atkKey);
        string target = other ? " " + struck.Name : "";
        var inv = CultureInfo.InvariantCulture;
        // An art's misses are held back so they come after its status changes.
        if (!k.Hit && _art)
        {
            _held.Add(striker.Name + " misses" + target);
            return null;
        }
        string? aid = MenuView.Join(new[]
            { AidWords(ctx, k), ActionItem.CrestName(ctx, k), ActionItem.SkillNames(ctx, k) });
        if (!k.Hit)
            return MenuView.Join(new[] { aid,
                counter ? striker.Name + " counters and misses" + target : striker.Name + " misses" + target,
                Regained(striker, k) });
        // A killing strike's recorded damage is replaced by KillDamage. Negative damage counts as 0.
        int damage = Math.Max(0, k.Kill ? KillDamage(k, struck.Hp) : k.Damage);
        // HP is tracked so that recovery and bar losses later in the list start from the right
        // value.
        struck.Hp = Math.Max(0, struck.Hp - damage);
        string amount = damage == 0 ? "no damage" : damage.ToString(inv);
        string hit = !k.Crit
            ? $"{striker.Name} {(counter ? "counters" : "hits")}{target} for {amount}"
            : counter
                ? $"{striker.Name} counters with a critical hit{(other ? " on " + struck.Name : "")} for {amount}"
                : $"{striker.Name} lands a critical hit{(other ? " on " + struck.Name : "")} for {amount}";
        if (!k.Kill) return MenuView.Join(new[] { aid, hit, Regained(striker, k) });
        // A kill on a unit with several HP bars takes one bar and refills HP from that bar's
        // maximum. With 3 bars, Bars becomes 2 and Hp becomes BarMax[2]. BarMax holds keys 1 to
        // n-1.
        if (struck.Bars > 1)
        {
            struck.Bars--;
            if (struck.BarMax.TryGetValue(struck.Bars, out int max)) struck.Hp = max;
            return MenuView.Join(new[] { aid, hit,
                string.Create(inv, $"{struck.Name} loses an HP bar, {struck.Bars} left"),
                Regained(striker, k) });
        }
        return MenuView.Join(new[] { aid, hit, struck.Name + " defeated", Regained(striker, k) });
    }

    /// <summary>What a killing strike dealt: the forecast's might (tripled on a critical), else what was left.</summary>
    private int KillDamage(Strike k, int targetHp)
    {
        int? mt = k.Striker == _atkKey ? _atkMt : k.Striker == _defKey ? _defMt : null;
        // The forecast's might when positive, tripled on a critical. For example, might 12 on a
        // critical gives 36.
        if (mt is { } m && m > 0) return m * (k.Crit ? 3 : 1);
        // Otherwise the recorded damage, capped at the HP left when any remains.
        return targetHp <= 0 ? k.Damage : Math.Min(k.Damage, targetHp);
    }

    /// <summary>The name of the adjutant riding with an inventory record.</summary>
    private static string? AdjutantName(BattleContext ctx, ulong key)
        => BattleReader.SlotOfInventory(ctx.Mem, ctx.Main, ctx.Layout, key) is { } slot
           && AdjutantBonus.PersonOf(ctx, slot) is { } person
            ? ctx.PersonName(person)
            : null;

    /// <summary>The words for an adjutant's follow-up or guard.</summary>
    private static string? AidWords(BattleContext ctx, Strike k)
    {
        if (k.Adjutant)
            return ctx.Layout.Texts.TryGetValue("adjutantFollowUp", out MsgRef follow)
                ? ctx.Msg(follow) : null;
        if (!k.Guarded || !ctx.Layout.Texts.TryGetValue("adjutantGuard", out MsgRef guard)
            || ctx.Msg(guard) is not { } words) return null;
        return AdjutantName(ctx, k.Struck) is { } name ? words + ", " + name : words;
    }

    /// <summary>The HP the striker recovered with the strike.</summary>
    private static string? Regained(Who who, Strike k)
    {
        // Recovery is capped at the HP missing when a maximum is known. With max 30, HP 25 and 8
        // recovered, 5 is said.
        int amount = who.Max > 0 ? Math.Min(k.Recover, who.Max - who.Hp) : k.Recover;
        if (amount <= 0) return null;
        who.Hp += amount;
        return string.Create(CultureInfo.InvariantCulture, $"{who.Name} recovers {amount} HP");
    }

    /// <summary>The closing HP of both fighters after the strikes.</summary>
    private string? Tail(BattleContext ctx)
    {
        if (_atk == null || _def == null || _parts == null) return null;
        var inv = CultureInfo.InvariantCulture;
        Dictionary<ulong, Who> parts = _parts;

        string? Closing(Fighter f, ulong key, string before, string after)
        {
            long? was = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, before);
            int hp = (int)(BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, after)
                           ?? parts[key].Hp);
            // Nothing is said for a fighter at 0 HP or at no less than its starting HP. The
            // starting HP is the forecast's value, or else the unit's HP.
            if (hp <= 0 || (was is { } w ? hp >= w : hp >= f.Unit.Hp)) return null;
            return string.Create(inv,
                $"{parts[key].Name}: HP {hp} of {Math.Max(ctx.MaxHp(f.Unit), hp)}");
        }

        string? Defeated(ulong key, string after)
        {
            // Defeats are said here only when the strike list went stale, since the strike lines
            // already say them otherwise.
            if (!_strikesStale
                || BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, after) is not { } hp
                || hp > 0 || parts[key].Hp <= 0) return null;
            return parts[key].Name + " defeated";
        }

        return MenuView.Join(new[]
        {
            Closing(_def, _defKey, "defHp", "defHpResult"),
            Closing(_atk, _atkKey, "atkHp", "atkHpResult"),
            Defeated(_defKey, "defHpResult"),
            Defeated(_atkKey, "atkHpResult")
        });
    }

    /// <summary>The fight's result read from the forecast's before and after values.</summary>
    private string? Result(BattleContext ctx)
    {
        long? V(string name) => BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, name);

        if (_atk?.Name is not { } a || _def?.Name is not { } d) return null;
        // A supporting action says only its name, and only when no opening line was said.
        if (_support) return _opened ? null : _gambit;
        long? atkHp = V("atkHp"), atkAfter = V("atkHpResult"), atkMt = V("atkMt"), atkCount = V("atkCount"),
            defHp = V("defHp"), defAfter = V("defHpResult"), defMt = V("defMt"), defCount = V("defCount");
        if (atkHp == null || atkAfter == null || atkMt == null || atkCount == null
            || defHp == null || defAfter == null || defMt == null || defCount == null) return null;
        // A heal is reported when the forecast shows healing, the HP did not drop, and the item is
        // a healing spell.
        if (BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "defHeal") is > 0
            && defAfter >= defHp && ForecastReader.HealingSpell(ctx, _item))
        {
            var inv = CultureInfo.InvariantCulture;
            int healed = (int)(defAfter.Value - defHp.Value);
            string heals = healed <= 0
                ? a + " heals " + d
                : string.Create(inv, $"{a} heals {d} for {healed}");
            return MenuView.Join(new[] { heals,
                string.Create(inv,
                    $"{d}: HP {defAfter} of {Math.Max(ctx.MaxHp(_def.Unit), (int)defAfter.Value)}") });
        }
        string? dealt = Part(ctx, a, (int)atkMt.Value, (int)atkCount.Value, d, _def.Unit,
            (int)defHp.Value, (int)defAfter.Value);
        // The defender's part is skipped when it fell and the attacker's HP did not change.
        string? taken = defAfter == 0 && atkAfter == atkHp
            ? null
            : Part(ctx, d, (int)defMt.Value, (int)defCount.Value, a, _atk.Unit,
                (int)atkHp.Value, (int)atkAfter.Value);
        // The defender's fall is checked first; only one fall is said.
        string? fallen = defAfter == 0 ? Fallen(d, _def)
            : atkAfter == 0 ? Fallen(a, _atk) : null;
        return MenuView.Join(new[] { _opened ? null : _gambit, dealt, taken, fallen });
    }

    /// <summary>A defeat, or the loss of one of several HP bars.</summary>
    private static string Fallen(string name, Fighter f)
        => f.Bars <= 1
            ? name + " defeated"
            : string.Create(CultureInfo.InvariantCulture, $"{name} loses an HP bar, {f.Bars - 1} left");

    /// <summary>What one side dealt to the other.</summary>
    private static string? Part(BattleContext ctx, string name, int mt, int count,
        string otherName, BattleUnit other, int otherHp, int otherAfter)
    {
        // A side with no strikes says nothing.
        if (count <= 0) return null;
        var inv = CultureInfo.InvariantCulture;
        int dealt = otherHp - otherAfter;
        // When nothing was dealt and the target is at 0 HP, nothing is said. Otherwise a side with
        // might says it misses, and one without says it deals no damage.
        if (dealt <= 0)
        {
            if (otherAfter <= 0) return null;
            return mt > 0 ? name + " misses" : name + " deals no damage";
        }
        // Damage beyond might times strike count is taken as a critical. With might 7 and 2
        // strikes, 21 damage reads as critical.
        string crit = dealt > mt * count ? ", critical" : "";
        string line = string.Create(inv, $"{name} deals {dealt} damage{crit}");
        return otherAfter != 0
            ? MenuView.Join(new[] { line,
                string.Create(inv, $"{otherName}: HP {otherAfter} of {ctx.MaxHp(other)}") })
            : line;
    }

    /// <summary>
    /// After the fight: the experience gained and the level-up of the
    /// player's fighters, once their values have settled.
    /// </summary>
    private void After(BattleContext ctx, IReadOnlyList<UiWidget> widgets)
    {
        bool bar = widgets.Any(w => ctx.Layout.ExpClasses.Contains(w.Class));
        _barSeen |= bar;
        bool level = widgets.Any(w => ctx.Layout.LevelUpClasses.Contains(w.Class));
        _levelSeen |= level;
        bool pending = false;
        foreach (Fighter? f in new[] { _atk, _def })
        {
            if (f == null || f.Unit.Team != BattleReader.TeamPlayer || f.Before is not { } before || f.Name == null) continue;
            if (BattleReader.Stats(ctx.Mem, ctx.Main, ctx.Layout, f.Unit.Slot) is not { } now)
            {
                pending = true;
                continue;
            }
            if (f.Seen == null || !Same(f.Seen, now))
            {
                f.Seen = now;
                f.Stable = 0;
            }
            else if (f.Stable < int.MaxValue)
            {
                f.Stable++;
            }
            var inv = CultureInfo.InvariantCulture;
            var texts = ctx.Layout.Texts;
            bool changed = now.Level != before.Level || now.Exp != before.Exp;
            // Experience is said once the bar has shown and gone. If no bar has shown, it is said
            // after the stats stood unchanged for SettlePolls polls.
            if (!f.ExpSaid && changed && (_barSeen ? !bar : f.Stable >= SettlePolls))
            {
                int? gained = UnitRecord.Gained(ctx, before.Level, before.Exp, now.Level, now.Exp);
                if (gained > 0)
                    _say(string.Create(inv,
                        $"{f.Name}: {gained} {ctx.Msg(texts["experience"]) ?? "Experience"}"));
                f.ExpSaid = true;
            }
            bool grew = now.Hp > before.Hp
                        || now.Stats.Zip(before.Stats).Any(p => p.First > p.Second);
            // A level-up is said only after the level-up window has shown. Then it waits for the
            // gains to appear and settle, or for the window to close.
            if (!f.LevelSaid && now.Level > before.Level && _levelSeen
                && (grew && f.Stable >= SettlePolls || !level))
            {
                _say(LevelUpLine(ctx, f.Name, before, now));
                f.LevelSaid = true;
            }
            // A fighter still owing its experience or level-up line keeps the watch going. When
            // none does, _after drops to 0 and the watch stops early.
            if (!f.ExpSaid || now.Level > before.Level && !f.LevelSaid) pending = true;
        }
        if (!pending) _after = 0;
    }

    private static bool Same(UnitStats a, UnitStats b)
        => a.Level == b.Level && a.Exp == b.Exp && a.Hp == b.Hp && a.Stats.SequenceEqual(b.Stats);

    /// <summary>
    /// A unit as the strikes change it: name, HP and HP bars.
    /// </summary>
    private sealed class Who(string name, int hp)
    {
        internal string Name { get; } = name;
        /// <summary>
        /// Changed as strikes are said.
        /// </summary>
        internal int Hp { get; set; } = hp;
        /// <summary>HP bars the unit has left.</summary>
        internal int Bars { get; set; } = 1;
        /// <summary>Maximum HP, or 0 where nothing says.</summary>
        internal int Max { get; init; }
        /// <summary>Each further bar's maximum.</summary>
        internal IReadOnlyDictionary<int, int> BarMax { get; init; } = new Dictionary<int, int>();

        internal static Who Of(BattleContext ctx, string name, int hp, BattleUnit u,
            int? bars = null)
        {
            int n = bars ?? ctx.HpBars(u) ?? 1;
            var extra = new Dictionary<int, int>();
            for (int i = 1; i < n; i++)
                extra[i] = ctx.MaxHp(u, i);
            return new Who(name, hp) { Bars = n, BarMax = extra, Max = ctx.MaxHp(u) };
        }
    }

    /// <summary>
    /// One side of a fight: the unit, its stats before the fight, and what
    /// has been said about it since.
    /// </summary>
    private sealed class Fighter(BattleUnit unit, UnitStats? before, string? name)
    {
        internal BattleUnit Unit { get; } = unit;
        internal string? Name { get; } = name;
        internal int Bars { get; init; } = 1;
        internal UnitStats? Before { get; } = before;
        /// <summary>
        /// Starts as the stats before the fight, so the first matching reading already counts
        /// toward settling.
        /// </summary>
        internal UnitStats? Seen { get; set; } = before;
        internal int Stable { get; set; }
        internal bool ExpSaid { get; set; }
        internal bool LevelSaid { get; set; }
    }

    /// <summary>A unit's skills at the start of the fight, and the gains
    /// said since.</summary>
    private sealed class SkillWatch(string name, SkillState before)
    {
        internal string Name { get; } = name;
        internal SkillState Before { get; } = before;
        internal HashSet<string> Said { get; } = [];
        /// <summary>
        /// -1 matches no showing, so the first gain always names the unit.
        /// </summary>
        internal int NamedIn { get; set; } = -1;
    }
}
