using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FE3HAccess.Game;

// Speaks a fight as it is played: each strike from the game's strike list where it can be read,
// else one summary line from the forecast's figures. Afterwards it waits for the XP bar and the
// level-up page, and reports status changes, skill rank-ups and other units' level-ups.
internal sealed class CombatReader
{
    /// <summary>
    /// Not read by this class; the popup is given up after three absent polls by the literal in
    /// Update.
    /// </summary>
    internal const int EndPolls = 3;
    /// <summary>
    /// Polls the after-fight phase may run while waiting for the XP bar and level-up page. It ends
    /// early once every line is said.
    /// </summary>
    internal const int AfterPolls = 900;
    internal const int SettlePolls = 20;
    /// <summary>
    /// Polls a figure or page must hold still before it is taken as final.
    /// </summary>
    internal const int StatusPolls = 60;

    private readonly Action<string> _say;
    private Fighter? _atk, _def;
    private int _missing;
    private bool _fighting;
    private int _after;
    private bool _barSeen;
    private bool _levelSeen;
    // The gambit the forecast named, and its item.
    private string? _gambit;
    private int? _item;
    // The gambit supports rather than attacks.
    private bool _support;
    // Everyone's conditions as the fight came in, and the polls left to watch them change.
    private Dictionary<int, IReadOnlyList<int>>? _statusBefore;
    private int _statusWatch;
    // The strike list as first read, how many of its strikes were spoken, and who each record is.
    private IReadOnlyList<Strike>? _strikes;
    private int _strikesSaid;
    private Dictionary<ulong, Who>? _parts;
    // The two combatants' inventory records, the keys the strikes name them by.
    private ulong _atkKey, _defKey;
    // The forecast's might per hit, for what a killing strike dealt.
    private int? _atkMt, _defMt;
    // The defender's first strike has been spoken as a counter.
    private bool _countered;
    // The unit that moved last, where known.
    private readonly Func<int?>? _lastMoved;
    // Everyone on the team by their record, with the name they're spoken by.
    private readonly Dictionary<ulong, SkillWatch> _team = new();
    // An adjutant's stats at the moment the fight began, for their own level-up page.
    private readonly Dictionary<ulong, UnitStats> _adjutantBefore = new();
    // Counts each appearance of the skill-up banner, so a name is said once per showing.
    private int _showing;
    private bool _bannerUp;
    // The strike list was already being played when first read.
    private bool _strikesRefused;
    // The fight is a heal, and whether its line has been said.
    private bool _heal;
    private bool _healSaid;
    // The strike list changed under the reader after some strikes were said.
    private bool _strikesStale;
    // The opening line was said.
    private bool _opened;
    private bool _adjutantsTaken;
    // Another unit's level-up page, and the polls it has been up.
    private ulong _otherLevelUp;
    private int _otherLevelPolls;

    internal CombatReader(Action<string> say, Func<int?>? lastMoved = null)
    {
        _say = say;
        _lastMoved = lastMoved;
    }

    internal bool Busy => _fighting;

    internal void Reset()
    {
        _atk = _def = null;
        _gambit = null;
        _item = null;
        _support = false;
        _statusBefore = null;
        _statusWatch = 0;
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
        _missing = 0;
        _fighting = false;
        _after = 0;
        _barSeen = _levelSeen = false;
    }

    // Whether the combat popup is there at all.
    internal static bool Shown(BattleLayout l, IReadOnlyList<UiWidget> widgets) =>
        widgets.Any(w => l.CombatClasses.Contains(w.Class));

    internal void Update(BattleContext ctx, BattleSnapshot? s, IReadOnlyList<UiWidget> widgets)
    {
        // No snapshot means no battle, so every piece of per-fight state is dropped.
        if (s == null) { Reset(); return; }

        // Runs before the team is taken, so a level-up page is checked whether or not a fight is
        // on.
        OtherLevelUps(ctx, widgets);
        // The team is taken while no skill-up banner is up, so the banner compares against it.
        if (_team.Count == 0 && !widgets.Any(w => ctx.Layout.SkillUpClasses.Contains(w.Class)))
            TakeTeam(ctx);
        SkillUps(ctx, widgets);

        if (Shown(ctx.Layout, widgets))
        {
            _missing = 0;
            // The first poll with the popup opens a new fight. Later polls retry naming any
            // combatant whose square could not be read yet.
            if (!_fighting) Start(ctx, s.Phase);
            else if (_atk == null || _def == null) Capture(ctx, s.Phase);
            // Runs on every poll but takes the adjutants only once, after both combatants are
            // known.
            TakeAdjutants(ctx);
            // A list refused because it was already playing is never retaken in this fight.
            if (_strikes == null && !_strikesRefused) TakeStrikes(ctx, s.Phase);
            // A false from SayPlayed means the list in memory no longer matches the one taken.
            if (_strikes != null && !_strikesStale && !SayPlayed(ctx))
            {
                // The list changed before anything was said: read it again; else stop following it.
                if (_strikesSaid == 0)
                {
                    // Nothing has been said yet, so the new list can replace the old one without
                    // repeating a strike.
                    _strikes = null;
                    _parts = null;
                    TakeStrikes(ctx, s.Phase);
                    if (_strikes != null) SayPlayed(ctx);
                }
                else _strikesStale = true;
            }
            return;
        }
        else if (_fighting && ++_missing >= 3)
        {
            _fighting = false;
            // Heals and fights without a followed strike list fall back to the single forecast
            // line from Result. `_healSaid` keeps a heal from being said twice.
            if (_strikes != null && !_heal)
            {
                // The strikes not yet spoken, then where each combatant ended.
                if (!_strikesStale) SayRest();
                string? tail = Tail(ctx);
                if (tail != null) _say(tail);
            }
            else if (!_healSaid && Result(ctx) is { } result) _say(result);
            // Starts the after-fight phase, which watches for the XP bar and the level-up page
            // from scratch.
            _after = AfterPolls;
            _barSeen = _levelSeen = false;
            // Only supporting gambits get their condition changes spoken.
            if (_support)
            {
                _statusWatch = StatusPolls;
                SayStatuses(ctx);
            }
            return;
        }

        if (_after > 0)
        {
            _after--;
            if (_statusWatch > 0) { _statusWatch--; SayStatuses(ctx); }
            After(ctx, widgets);
        }
    }

    private void Start(BattleContext ctx, int phase)
    {
        _fighting = true;
        // A new fight cancels any after-fight phase still running from the last one.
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
        // The team's skills are taken fresh, so rank-ups earned in this fight compare against the
        // state before it.
        TakeTeam(ctx);
        _item = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "atkItem") is { } it ? (int)it : null;
        _gambit = ForecastReader.GambitName(ctx, _item);
        _support = false;   // settled once both combatants are named, in Capture
        _statusWatch = 0;
        // Conditions are taken only when a gambit is named, because only a gambit's changes are
        // ever spoken.
        _statusBefore = _gambit != null ? Statuses(ctx) : null;
        Capture(ctx, phase);
    }

    // The two combatants, from the squares the popup names.
    private void Capture(BattleContext ctx, int phase)
    {
        var all = BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout);
        // `??=` keeps a combatant once found. Only a missing side is looked up again.
        _atk ??= FighterAt(ctx, all, "atk", phase, _lastMoved?.Invoke());
        _def ??= FighterAt(ctx, all, "def", phase, null);
        // Settled again on every capture, since it needs both units and either may arrive late.
        _support = _gambit != null && ForecastReader.SupportGambit(ctx, _item, _atk?.Unit, _def?.Unit);
    }

    // The conditions of everyone on the map, by slot.
    private static Dictionary<int, IReadOnlyList<int>> Statuses(BattleContext ctx)
    {
        var marks = new Dictionary<int, IReadOnlyList<int>>();
        foreach (var u in BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout))
            if (u.OnMap && UnitStatus.Of(ctx, u.Slot) is { } id) marks[u.Slot] = id;
        return marks;
    }

    // Every condition gained or lost since the fight began, said once.
    private void SayStatuses(BattleContext ctx)
    {
        // Without a "status" text, or once the changes were said, there is nothing to do.
        if (_statusBefore == null || !ctx.Layout.Texts.TryGetValue("status", out var name)) return;
        var all = BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout);
        var gained = new SortedDictionary<int, List<string>>();
        var lost = new SortedDictionary<int, List<string>>();
        foreach (var u in all)
        {
            // Only units on the map and visible that were recorded at the start are compared.
            // Units that appeared later are skipped.
            if (!u.OnMap || u.Hidden || !_statusBefore.TryGetValue(u.Slot, out var was)) continue;
            if (UnitStatus.Of(ctx, u.Slot) is not { } now) continue;
            if (UnitLabel.Of(ctx, u, Seen(all), u.X, u.Y, false) is not { } who) continue;
            // Units are grouped by condition id, so one line covers everyone who gained it. The
            // sorted dictionary keeps the order stable by id.
            foreach (var id in now.Except(was)) (gained.TryGetValue(id, out var g) ? g : gained[id] = new()).Add(who);
            foreach (var id in was.Except(now)) (lost.TryGetValue(id, out var g) ? g : lost[id] = new()).Add(who);
        }
        var parts = new List<string>();
        foreach (var (id, who) in gained)
            if (UnitStatus.Name(ctx, name, id) is { } word) parts.Add($"{MenuView.And(who)} {(who.Count == 1 ? "gains" : "gain")} {word}");
        foreach (var (id, who) in lost)
            if (UnitStatus.Name(ctx, name, id) is { } word) parts.Add($"{MenuView.And(who)} {(who.Count == 1 ? "loses" : "lose")} {word}");
        // Nothing changed yet: the watch continues on later polls until StatusPolls runs out.
        if (MenuView.Join(parts.ToArray()) is not { } line) return;
        _say(line);
        // Clearing the baseline makes this a once-only report.
        _statusWatch = 0;
        _statusBefore = null;
    }

    private static Fighter? FighterAt(BattleContext ctx, IReadOnlyList<BattleUnit> all, string p,
        int phase, int? moved)
    {
        var x = BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, p + "X");
        var y = BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, p + "Y");
        if (x is not { } cx || y is not { } cy
            || BattleReader.UnitAt(all, (int)cx, (int)cy) is not { } unit) return null;
        // In phases 1, 2 and 3 the plain name is used. Otherwise a label that can include the
        // position is built, except for the unit that just moved or a hidden one.
        string name = phase is 1 or 2 or 3 ? ctx.UnitName(unit)
            : UnitLabel.Of(ctx, unit, Seen(all), unit.X, unit.Y,
                moved != unit.Slot && !unit.Hidden);
        return new Fighter(unit, BattleReader.Stats(ctx.Mem, ctx.Main, ctx.Layout, unit.Slot), name)
        {
            Bars = ctx.HpBars(unit) ?? 1,
        };
    }

    // Skill rank-ups: while the banner is up, each team member's skills are compared with what
    // they were when the team was taken, and each gain is said once.
    private void SkillUps(BattleContext ctx, IReadOnlyList<UiWidget> widgets)
    {
        var banner = widgets.Any(w => ctx.Layout.SkillUpClasses.Contains(w.Class));
        // Counts rising edges only, so each new showing of the banner gets a new number.
        if (banner && !_bannerUp) _showing++;
        _bannerUp = banner;
        if (!banner) return;
        // Without a "class" field the class is passed as null to the gains check.
        var classField = ctx.Layout.Tables["units"].Fields.TryGetValue("class", out var f) ? f : (BattleField?)null;
        foreach (var (rec, w) in _team)
        {
            if (SkillState.OfRecord(ctx, rec) is not { } now) continue;
            int? cls = classField is { } c
                && BattleReader.Read(ctx.Mem, rec + c.Offset, c.Type) is { } v ? (int)v : null;
            SayGains(ctx, w, now, cls);
        }
    }

    private void SayGains(BattleContext ctx, SkillWatch w, SkillState now, int? cls)
    {
        var (skills, modes, mastered) = SkillState.Gains(ctx, w.Before, now, cls);
        // `HashSet.Add` returns false for gains already said, so each gain is spoken once across
        // showings. ToList runs the adds immediately, exactly once per item.
        var news = skills.Where(w.Said.Add).ToList();
        var marks = modes.Where(w.Said.Add).ToList();
        if (news.Count == 0 && marks.Count == 0) return;
        // Named once per showing of the banner.
        var first = w.NamedIn != _showing;
        w.NamedIn = _showing;
        var name = w.Name;
        // The mastery text goes with mode gains. When new skills are also present it follows them;
        // otherwise it leads the line.
        var mark = mastered && marks.Count > 0 ? Text(ctx, "classMastered") : null;
        var head = news.Count > 0 ? Text(ctx, "skillLevelUp") : mark;
        _say(MenuView.Join([
            head,
            first ? name : null,
            news.Count > 0 ? string.Join(", ", news) : null,
            news.Count > 0 ? mark : null,
            ..marks]));
    }

    // Everyone deployed on the player's team, then the adjutants, each with their skills now.
    private void TakeTeam(BattleContext ctx)
    {
        _team.Clear();
        foreach (var u in BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout))
        {
            // Only team 0 with a readable name is watched.
            if (u.Team != 0 || ctx.UnitName(u) is not { } name) continue;
            if (BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, u.Slot) is not { } rec) continue;
            if (SkillState.OfRecord(ctx, rec) is { } s) _team[rec] = new(name, s);
        }
        // With no adjutant slots in the layout, only deployed units are watched.
        if (ctx.Layout.AdjutantSlots is not var (first, count)) return;
        for (int slot = first; slot < first + count; slot++)
        {
            if (BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, slot) is not { } rec) continue;
            if (PersonOf(ctx, rec) is not { } person || ctx.PersonName(person) is not { } name) continue;
            if (SkillState.OfRecord(ctx, rec) is { } s) _team[rec] = new(name, s);
        }
    }

    // The stats of each adjutant assigned to one of the player's combatants, as the fight began.
    private void TakeAdjutants(BattleContext ctx)
    {
        // Waits for both combatants, then runs once per fight.
        if (_adjutantsTaken || _atk == null || _def == null) return;
        _adjutantsTaken = true;
        if (ctx.Layout.AdjutantSlots is not var (first, count)) return;
        foreach (var f in new[] { _atk, _def })
        {
            // Only a player's combatant whose partner is an adjutant is considered.
            if (f.Unit.Team != 0
                || Roster.Record(ctx, f.Unit.Person) is not { } rec
                || Roster.Partner(ctx, rec) is not { } partner
                || Roster.Record(ctx, partner) is not { } partnerRec
                || Roster.IsAdjutant(ctx, partnerRec) != true) continue;
            for (int slot = first; slot < first + count; slot++)
                if (BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, slot) is { } r
                    && PersonOf(ctx, r) == partner
                    && BattleReader.StatsAt(ctx.Mem, ctx.Layout, r) is { } stats)
                    _adjutantBefore[r + ctx.Layout.Inventory.Offset] = stats;
        }
    }

    private static int? PersonOf(BattleContext ctx, ulong record)
    {
        var f = ctx.Layout.Tables["units"].Fields["person"];
        return BattleReader.Read(ctx.Mem, record + f.Offset, f.Type) is { } p ? (int)p : null;
    }

    // The two combatants' inventory records, whose level-ups After says itself.
    private IEnumerable<ulong> Watched(BattleContext ctx)
    {
        foreach (var f in new[] { _atk, _def })
            if (f != null && InventoryAt(ctx, f.Unit.Slot) is { } k)
                yield return k;
    }

    // A level-up page for a unit other than the two combatants, said once it has been up for
    // SettlePolls polls. Its owner is read from the page itself.
    private void OtherLevelUps(BattleContext ctx, IReadOnlyList<UiWidget> widgets)
    {
        ulong onScreen = 0;
        if (ctx.Layout.LevelUpUnit is { } field)
            foreach (var w in widgets)
                if (ctx.Layout.LevelUpClasses.Contains(w.Class)
                    && ctx.Mem.TryReadU64(w.Address + field, out var u) && u != 0)
                { onScreen = u; break; }
        // A new page, or no page, restarts the settle count.
        if (onScreen == 0 || onScreen != _otherLevelUp) { _otherLevelUp = onScreen; _otherLevelPolls = 0; }
        if (onScreen == 0) return;
        // -1 marks the current page as said. The marker holds until the page changes.
        if (_otherLevelPolls < 0
            || ++_otherLevelPolls < SettlePolls
            || Watched(ctx).Contains(onScreen)) return;
        _otherLevelPolls = -1;
        // Whose record this is: a deployed unit's, else an adjutant's, else one on the roster.
        string? name = null;
        UnitStats? stats = null;
        // Deployed units are tried first, then adjutants, then the roster. Each source has its own
        // way of finding the record and name.
        if (BattleReader.SlotOfInventory(ctx.Mem, ctx.Main, ctx.Layout, onScreen) is { } slot)
        {
            foreach (var u in BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout))
                if (u.Slot == slot) name = ctx.UnitName(u);
            stats = BattleReader.Stats(ctx.Mem, ctx.Main, ctx.Layout, slot);
        }
        else if (BattleReader.AdjutantSlot(ctx.Mem, ctx.Main, ctx.Layout, onScreen) is { } adj
            && BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, adj) is { } rec
            && PersonOf(ctx, rec) is { } person)
        {
            name = ctx.PersonName(person);
            stats = BattleReader.StatsAt(ctx.Mem, ctx.Layout, rec);
        }
        else if (Roster.RecordOfInventory(ctx, onScreen) is { } carried
            && Roster.Person(ctx, carried) is { } rosterPerson)
        {
            name = ctx.PersonName(rosterPerson);
            stats = BattleReader.StatsAt(ctx.Mem, ctx.Layout, carried);
        }
        if (name == null || stats == null) return;
        // An adjutant taken into this fight has their gains said against what they were before it.
        _say(LevelUpLine(ctx, name,
            _adjutantBefore.TryGetValue(onScreen, out var was) && was.Level < stats.Level ? was : null,
            stats));
    }

    // A level-up line: the new level, and each stat that rose where the figures before are known.
    private static string LevelUpLine(BattleContext ctx, string name, UnitStats? before, UnitStats now)
    {
        var c = CultureInfo.InvariantCulture;
        var texts = ctx.Layout.Texts;
        var parts = new List<string>();
        if (before is { })
        {
            if (now.Hp > before.Hp) parts.Add(string.Create(c, $"{ctx.Msg(texts["hitPoints"])} plus {now.Hp - before.Hp}"));
            // Stats are matched by position across both lists. Stat i is named by the text key
            // "statBase" plus 1 + i.
            for (int i = 0; i < now.Stats.Count && i < before.Stats.Count; i++)
                if (now.Stats[i] > before.Stats[i])
                    parts.Add(string.Create(c, $"{ctx.Msg(texts["statBase"].Plus(1 + i))} plus {now.Stats[i] - before.Stats[i]}"));
        }
        return MenuView.Join(["Level up!", name, string.Create(c, $"{ctx.Msg(texts["level"]) ?? "Level"} {now.Level}"), string.Join(", ", parts)]);
    }

    // The battle's strike list, taken before its first strike is played, with a name and HP for
    // every record that strikes or is struck in it.
    private void TakeStrikes(BattleContext ctx, int phase)
    {
        if (_atk == null || _def == null) return;
        if (StrikeList.Read(ctx) is not { Count: > 0 } all) return;
        // Strikes name units by inventory address, so both combatants' addresses are needed to
        // tell them apart.
        if (InventoryAt(ctx, _atk.Unit.Slot) is not { } ak || InventoryAt(ctx, _def.Unit.Slot) is not { } dk) return;
        // A list that does not involve both combatants belongs to another fight and is ignored.
        if (!all.Any(k => k.Striker == ak || k.Struck == ak)
            || !all.Any(k => k.Striker == dk || k.Struck == dk)) return;
        var first = all[0];
        // Once the first strike has played, the list can't be followed from the start, so it is
        // refused for the rest of the fight.
        if (first.Played) { _strikesRefused = true; return; } // Too late once it's started.
        if (ForecastReader.HealingSpell(ctx, _item))
        {
            // A heal is said as one line once it has been played.
            _strikes = all;
            // A heal keeps no names, so StrikeLine never voices its strikes.
            _parts = [];
            _atkKey = ak;
            _defKey = dk;
            _heal = true;
            return;
        }
        var units = BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout);
        var atkHp = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "atkHp");
        var defHp = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "defHp");
        _atkMt = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "atkMt") is { } mt ? (int)mt : null;
        _defMt = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "defMt") is { } mf ? (int)mf : null;
        var atkName = ctx.UnitName(_atk.Unit);
        var defName = ctx.UnitName(_def.Unit);
        if (atkName == null || defName == null) return;
        // The same name twice: fall back to the labels that tell the two apart.
        if (atkName == defName) (atkName, defName) = (_atk.Name ?? atkName, _def.Name ?? defName);
        var parts = new Dictionary<ulong, Who>
        {
            [ak] = Who.Of(ctx, atkName, (int)(atkHp ?? _atk.Unit.Hp), _atk.Unit, _atk.Bars),
            [dk] = Who.Of(ctx, defName, (int)(defHp ?? _def.Unit.Hp), _def.Unit, _def.Bars),
        };
        // Anyone else the strikes name.
        foreach (var k in all)
            foreach (var key in new[] { k.Striker, k.Struck })
                if (!parts.ContainsKey(key))
                {
                    // Returning leaves `_strikes` null, so the list is retried on the next poll.
                    if (PartOf(ctx, units, key) is not { } who) return; // The unit is gone: nothing to say.
                    parts[key] = who;
                }
        _strikes = all;
        _parts = parts;
        _atkKey = ak;
        _defKey = dk;
        // Reading the list again after a change must not repeat the opening line or the gambit.
        if (_opened) return;
        _opened = true;
        // Phases 1, 2 and 3 open with who attacks whom, which a supporting gambit never gets.
        if (phase is 1 or 2 or 3 && !_support && _atk.Name is { } aname && _def.Name is { } dname)
            _say($"{aname} attacks {dname}");
        if (_gambit is { } gambit) _say(gambit);
    }

    private static ulong? InventoryAt(BattleContext ctx, int slot)
    {
        var t = ctx.Layout.Tables["units"];
        return t.Chain.TryResolve(ctx.Mem, ctx.Main, out var start)
            ? start + (ulong)slot * t.Stride + ctx.Layout.Inventory.Offset : null;
    }

    // The units that can be seen on the map.
    private static List<BattleUnit> Seen(IReadOnlyList<BattleUnit> all) =>
        all.Where(u => !u.Hidden).ToList();

    // A record's name and HP: the deployed unit holding it, else the adjutant or roster person behind it.
    private static Who? PartOf(BattleContext ctx, IReadOnlyList<BattleUnit> all, ulong key)
    {
        if (BattleReader.SlotOfInventory(ctx.Mem, ctx.Main, ctx.Layout, key) is { } slot)
        {
            foreach (var u in all)
                if (u.Slot == slot && UnitLabel.Of(ctx, u, Seen(all), u.X, u.Y, !u.Hidden) is { } here)
                    return Who.Of(ctx, here, u.Hp, u);
        }
        else
        {
            ulong? rec = BattleReader.AdjutantSlot(ctx.Mem, ctx.Main, ctx.Layout, key) is { } adj
                ? BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, adj)
                : Roster.RecordOfInventory(ctx, key);
            if (rec is { } && PersonOf(ctx, rec.Value) is { } person
                && ctx.PersonName(person) is { } name)
                return new Who(name, (int)(BattleReader.Read(ctx.Mem, rec.Value + ctx.Layout.Tables["units"].Fields["hp"].Offset,
                    FieldType.U8) ?? 0));
        }
        return null;
    }

    // Says each newly played strike. False when the list no longer matches the one taken.
    private bool SayPlayed(BattleContext ctx)
    {
        // An unreadable or empty list is not treated as a change.
        if (_strikes == null || StrikeList.Read(ctx) is not { Count: > 0 } now) return true;
        var taken = _strikes;
        // Everything but Played is compared: the same strikes with more of them played still
        // match.
        if (now.Count != taken.Count
            || now.Where((k, i) => k.Striker != taken[i].Striker || k.Struck != taken[i].Struck
                || k.Damage != taken[i].Damage || k.Hit != taken[i].Hit
                || k.Crit != taken[i].Crit || k.Kill != taken[i].Kill).Any())
            return false;
        if (_heal)
        {
            if (!_healSaid && now[0].Played)
            {
                _healSaid = true;
                // A heal's strikes are all counted as said at once, so SayRest adds nothing.
                _strikesSaid = now.Count;
                if (Result(ctx) is { } line) _say(line);
            }
            return true;
        }
        // Strikes are said strictly in order, stopping at the first one not yet played.
        while (_strikesSaid < now.Count && now[_strikesSaid].Played)
        {
            if (StrikeLine(taken[_strikesSaid]) is { } line) _say(line);
            _strikesSaid++;
        }
        return true;
    }

    // The strikes not yet said, once the fight is over.
    private void SayRest()
    {
        if (_strikes == null) return;
        while (_strikesSaid < _strikes.Count)
        {
            if (StrikeLine(_strikes[_strikesSaid]) is { } line) _say(line);
            _strikesSaid++;
        }
    }

    // One strike: who hit whom for how much, and a defeat or a lost HP bar where it killed.
    private string? StrikeLine(Strike k)
    {
        if (_support) return null;
        if (_parts == null || !_parts.TryGetValue(k.Striker, out var striker)
            || !_parts.TryGetValue(k.Struck, out var struck)) return null;
        // Only the defender's first strike is voiced as a counter.
        bool counter = !_countered && k.Striker == _defKey;
        if (counter) _countered = true;
        // A strike between anyone but the two combatants names its target.
        bool other = (k.Striker != _atkKey || k.Struck != _defKey) && (k.Striker != _defKey || k.Struck != _atkKey);
        string target = other ? " " + struck.Name : "";
        var c = CultureInfo.InvariantCulture;
        if (!k.Hit)
            return counter ? striker.Name + " counters and misses" + target : striker.Name + " misses" + target;
        // A killing strike's recorded damage is replaced by KillDamage. Damage is never negative.
        int dealt = Math.Max(0, k.Kill ? KillDamage(k, struck.Hp) : k.Damage);
        // HP is tracked per record as strikes play, clamped at 0, and later read by Tail.
        struck.Hp = Math.Max(0, struck.Hp - dealt);
        string amount = dealt == 0 ? "no damage" : dealt.ToString(c);
        string on = other ? " on " + struck.Name : "";
        string line = !k.Crit ? $"{striker.Name} {(counter ? "counters" : "hits")}{target} for {amount}"
            : !counter ? $"{striker.Name} lands a critical hit{on} for {amount}"
            : $"{striker.Name} counters with a critical hit{on} for {amount}";
        if (!k.Kill) return line;
        if (struck.Bars > 1)
        {
            struck.Bars--;
            // Losing a bar refills HP to the next bar's maximum where known, so later strikes
            // count down from it.
            if (struck.BarMax.TryGetValue(struck.Bars, out var max)) struck.Hp = max;
            return MenuView.Join([line, string.Create(c, $"{struck.Name} loses an HP bar, {struck.Bars} left")]);
        }
        return MenuView.Join([line, struck.Name + " defeated"]);
    }

    // What a killing strike dealt: the forecast's might (tripled on a critical), else what was left.
    private int KillDamage(Strike k, int targetHp)
    {
        int? mt = k.Striker == _atkKey ? _atkMt : k.Striker == _defKey ? _defMt : null;
        // The forecast's might when positive, tripled on a critical. For example, might 12 on a
        // critical gives 36.
        if (mt is { } m && m > 0) return m * (k.Crit ? 3 : 1);
        // Otherwise the recorded damage, capped at the HP left when any remains.
        return targetHp <= 0 ? k.Damage : Math.Min(k.Damage, targetHp);
    }

    // Where the combatants ended, after the strikes have been said.
    private string? Tail(BattleContext ctx)
    {
        if (_atk == null || _def == null || _parts == null) return null;
        var c = CultureInfo.InvariantCulture;
        var parts = _parts;
        return MenuView.Join([Left(_def, _defKey, "defHp", "defHpResult"),
            Left(_atk, _atkKey, "atkHp", "atkHpResult"),
            Down(_defKey, "defHpResult"),
            Down(_atkKey, "atkHpResult")]);

        // A combatant's HP, where they lost some and still stand.
        string? Left(Fighter f, ulong key, string before, string after)
        {
            var start = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, before);
            int hp = (int)(BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, after) ?? parts[key].Hp);
            // Said only for a combatant who lost HP and still stands. The forecast's starting HP
            // is the baseline where readable.
            if (hp <= 0 || (start is { } s ? hp >= s : hp >= f.Unit.Hp)) return null;
            // The maximum is raised to at least the current HP, so the line never reads "HP 30 of
            // 25".
            return string.Create(c, $"{parts[key].Name}: HP {hp} of {Math.Max(ctx.MaxHp(f.Unit, null), hp)}");
        }

        // A defeat the strikes couldn't say, once they stopped being followed.
        string? Down(ulong key, string after) =>
            _strikesStale && BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, after) is { } hp
                && hp <= 0 && parts[key].Hp > 0
                ? parts[key].Name + " defeated" : null;
    }

    // One line from the forecast's figures, where the strikes couldn't be followed.
    private string? Result(BattleContext ctx)
    {
        long? V(string p) => BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, p);
        if (_atk?.Name is not { } attacker || _def?.Name is not { } defender) return null;
        // A supporting gambit deals nothing: only its name, if not said already.
        if (_support)
        {
            // The gambit name alone, unless the opening line already said it.
            return _opened ? null : _gambit;
        }
        if (V("atkHp") is not { } ah0 || V("atkHpResult") is not { } ah1 || V("atkMt") is not { } aMt
            || V("atkCount") is not { } aN || V("defHp") is not { } dh0 || V("defHpResult") is not { } dh1
            || V("defMt") is not { } dMt || V("defCount") is not { } dN) return null;

        // A heal is recognised by a positive heal figure, defender HP that did not fall, and a
        // healing spell item.
        if (BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "defHeal") is { } hl && hl > 0 && dh1 >= dh0
            && ForecastReader.HealingSpell(ctx, _item))
        {
            var c = CultureInfo.InvariantCulture;
            int healed = (int)(dh1 - dh0);
            return MenuView.Join([healed <= 0 ? attacker + " heals " + defender
                    : string.Create(c, $"{attacker} heals {defender} for {healed}"),
                string.Create(c, $"{defender}: HP {dh1} of {Math.Max(ctx.MaxHp(_def.Unit, null), (int)dh1)}")]);
        }
        var atk = Part(ctx, attacker, (int)aMt, (int)aN, defender, _def.Unit, (int)dh0, (int)dh1);
        // The defender's part is skipped when they fell and the attacker's HP is unchanged, since
        // no counter happened.
        var def = dh1 == 0 && ah1 == ah0 ? null : Part(ctx, defender, (int)dMt, (int)dN, attacker, _atk.Unit, (int)ah0, (int)ah1);
        // The defender's fall is checked first. An attacker at 0 is reported only if the defender
        // still stands.
        var ko = dh1 == 0 ? Fallen(defender, _def) : ah1 == 0 ? Fallen(attacker, _atk) : null;
        return MenuView.Join([_opened ? null : _gambit, atk, def, ko]);
    }

    // A combatant brought to nought: defeated, or one HP bar down where they had more.
    private static string Fallen(string name, Fighter f) =>
        f.Bars <= 1
            ? name + " defeated"
            : string.Create(CultureInfo.InvariantCulture, $"{name} loses an HP bar, {f.Bars - 1} left");

    // Once the fight is over: the experience each of the player's combatants gained, and their
    // level-up, each said once its figures have settled.
    private void After(BattleContext ctx, IReadOnlyList<UiWidget> widgets)
    {
        var exp = widgets.Any(w => ctx.Layout.ExpClasses.Contains(w.Class));
        _barSeen |= exp;
        var lvl = widgets.Any(w => ctx.Layout.LevelUpClasses.Contains(w.Class));
        _levelSeen |= lvl;
        bool unsettled = false;
        foreach (var f in new[] { _atk, _def })
        {
            // Only player combatants with starting stats and a name are followed.
            if (f?.Unit.Team != 0 || f.Before is null || f.Name is null) continue;
            if (BattleReader.Stats(ctx.Mem, ctx.Main, ctx.Layout, f.Unit.Slot) is not { } now)
            {
                unsettled = true;
                continue;
            }
            // Any change restarts the stability count. The cap keeps the counter from overflowing
            // over a long wait.
            if (f.Seen == null || !Same(f.Seen, now)) { f.Seen = now; f.Stable = 0; }
            else if (f.Stable < int.MaxValue) f.Stable++;
            var c = CultureInfo.InvariantCulture;
            var texts = ctx.Layout.Texts;
            var moved = now.Level != f.Before.Level || now.Exp != f.Before.Exp;
            // The XP line, once the bar is gone or the figures have held still.
            if (!f.ExpSaid && moved
                && (_barSeen ? !exp : f.Stable >= SettlePolls))
            {
                if (UnitRecord.Gained(ctx, f.Before.Level, f.Before.Exp, now.Level, now.Exp) is { } gained && gained > 0)
                    _say(string.Create(c, $"{f.Name}: {gained} {ctx.Msg(texts["experience"]) ?? "Experience"}"));
                // Marked said even when no gain could be worked out, so the line isn't retried.
                f.ExpSaid = true;
            }
            var up = now.Hp > f.Before.Hp
                || now.Stats.Zip(f.Before.Stats).Any(p => p.First > p.Second);
            // The level-up line, once its page has shown and either the gains have settled or the page is gone.
            if (!f.LevelSaid && now.Level > f.Before.Level && _levelSeen
                && (up && f.Stable >= SettlePolls || !lvl))
            {
                _say(LevelUpLine(ctx, f.Name, f.Before, now));
                f.LevelSaid = true;
            }
            // A combatant still owed a line keeps the after-fight phase alive.
            if (!f.ExpSaid || now.Level > f.Before.Level && !f.LevelSaid) unsettled = true;
        }
        // With nothing left to say, the phase ends before AfterPolls runs out.
        if (!unsettled) _after = 0;
    }

    private static bool Same(UnitStats a, UnitStats b) =>
        a.Level == b.Level && a.Exp == b.Exp && a.Hp == b.Hp && a.Stats.SequenceEqual(b.Stats);

    private static string? Text(BattleContext ctx, string key) =>
        ctx.Layout.Texts.TryGetValue(key, out var r) ? ctx.Msg(r) : null;

    // One combatant's damage to the other, from the forecast's figures.
    private static string? Part(BattleContext ctx, string name, int mt, int count, string otherName,
        BattleUnit other, int otherHp, int otherAfter)
    {
        if (count <= 0) return null;
        var c = CultureInfo.InvariantCulture;
        var loss = otherHp - otherAfter;
        if (loss <= 0)
            return otherAfter > 0 ? mt > 0
                ? $"{name} misses"
                : $"{name} deals no damage" : null;
        // A loss above might × hits is taken as a critical. For example, might 5 × 2 hits = 10, so
        // a loss of 15 adds "critical".
        var dealt = string.Create(c, $"{name} deals {loss} damage{(loss > mt * count ? ", critical" : "")}");
        return otherAfter != 0
            ? MenuView.Join([dealt, string.Create(c, $"{otherName}: HP {otherAfter} of {ctx.MaxHp(other, null)}")])
            : dealt;
    }

    // A record's name and HP as the strikes play out, with the HP each remaining bar starts at.
    private sealed class Who
    {
        public Who(string name, int hp)
        {
            Name = name;
            Hp = hp;
            Bars = 1;
            BarMax = new Dictionary<int, int>();
        }

        internal string Name { get; }
        internal int Hp { get; set; }
        internal int Bars { get; set; }
        internal IReadOnlyDictionary<int, int> BarMax { get; init; }

        internal static Who Of(BattleContext ctx, string name, int hp, BattleUnit u, int? bars = null)
        {
            int count = bars ?? ctx.HpBars(u) ?? 1;
            var max = new Dictionary<int, int>();
            // Keys run from 1 to count − 1 and hold the HP a unit refills to when that many bars
            // remain.
            for (int bar = 1; bar < count; bar++)
                max[bar] = ctx.MaxHp(u, bar);
            return new Who(name, hp) { Bars = count, BarMax = max };
        }
    }

    // One of the two combatants, with their stats as the fight began and what has been said of them.
    private sealed class Fighter
    {
        public Fighter(BattleUnit unit, UnitStats? before, string? name)
        {
            Unit = unit;
            Name = name;
            Bars = 1;
            Before = before;
            // The stability check compares against the starting stats until a new reading replaces
            // them.
            Seen = before;
        }

        internal BattleUnit Unit { get; }
        internal string? Name { get; }
        internal int Bars { get; init; }
        internal UnitStats? Before { get; }
        internal UnitStats? Seen { get; set; }
        internal int Stable { get; set; }
        internal bool ExpSaid { get; set; }
        internal bool LevelSaid { get; set; }
    }

    // A team member's skills when taken, and the gains already said.
    private sealed class SkillWatch
    {
        public SkillWatch(string name, SkillState before)
        {
            Name = name;
            Before = before;
            Said = new HashSet<string>();
            // -1 never equals a showing count, which starts at 0 and only rises, so the first gain
            // spoken always carries the name.
            NamedIn = -1;
        }

        internal string Name { get; }
        internal SkillState Before { get; }
        internal HashSet<string> Said { get; }
        internal int NamedIn { get; set; }
    }
}
