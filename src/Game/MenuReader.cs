using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FE3HAccess.Core;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// Whatever list the player is in front of — top or sub — announced on a settle.
internal sealed class MenuReader
{
    private readonly MenuLayout _l;
    private readonly DialogueLayout _dialogue;
    private readonly Action<string> _say;
    private readonly Action<string> _sayQueued;     // queued behind the current speech
    private readonly Action<string> _sayDialogue;   // conversation lines
    private string _pending;
    private int _pendingPolls;
    private readonly BattleLayout _battle;

    /// Live map people, handed to the screens that read them.
    private readonly Func<IReadOnlyList<MapPerson>> _mapPeople;
    private const int StaleHoldPolls = 4;

    // The storehouse lists.
    private readonly StoreAllWatch _storeAll = new();
    // Quest notices.
    private readonly QuestWatch _quests = new();
    // Training notices.
    private readonly TrainingWatch _training = new();
    // Support notices.
    private readonly SupportWatch _support = new();
    // The tournament bracket, handed to the screens through the context.
    private readonly TournamentWatch _tournament = new();
    // The lecture results board.
    private readonly LectureResults _results = new();

    /// The widgets the last poll read.
    internal IReadOnlyList<UiWidget> Widgets { get; private set; } = Array.Empty<UiWidget>();

    /// Whether a menu other than the help panel is up.
    internal bool ViewUp { get; private set; }

    internal MenuReader(MenuLayout layout, DialogueLayout dialogue, Action<string> say,
        BattleLayout battle = null, Action<string> sayQueued = null,
        Action<string> sayDialogue = null, Func<IReadOnlyList<MapPerson>> mapPeople = null)
    {
        _mapPeople = mapPeople;
        _l = layout;
        _dialogue = dialogue;
        _say = say;
        _battle = battle;
        // Voiced through the queue so it does not cut what is being spoken.
        _sayQueued = sayQueued ?? say;
        // Conversation lines go to their own voice when one is given.
        _sayDialogue = sayDialogue ?? say;
    }

    /// <summary>
    /// This clears every settle, money and notice state, so the next view that settles is announced
    /// as new.
    /// </summary>
    internal void Reset()
    {
        _candidate = null;
        _last = null;
        _beneath = null;
        _stable = 0;
        _nullPolls = 0;
        _lastChoice = null;
        _lastNote = null;
        _moneySaid = null;
        _closingPolls = 0;
        _moneyGone = 0;
        _moneyHold = 0;
        _pending = null;
        _pendingPolls = 0;
        _storeAll.Reset();
        _quests.Reset();
        _training.Reset();
        _support.Reset();
        _tournament.Reset();
        _results.Reset();
    }

    /// The results board as a panel.
    internal Panel ResultsPanel() => _results.Panel();

    private MenuView _candidate;
    private MenuView _last;
    /// The page a yes/no question was put in front of.
    private MenuView _beneath;
    /// The money words last announced.
    private string _moneySaid;
    /// Polls the help panel has been held while closing.
    private int _closingPolls;
    private const int ClosingHold = 6;
    /// Polls the money panel has been off screen.
    private int _moneyGone;
    /// Polls a money change has waited after the list settled.
    private int _moneyHold;
    /// Consecutive polls without the menu on screen.
    private int _nullPolls;
    /// Consecutive polls the current candidate has been seen.
    private int _stable;
    /// The item a choice announcement last named, so it is not spoken again.
    private string _lastChoice;

    /// Every poll reads the screen again and announces when a view settles on a change.
    internal void Poll(GuestMemory mem, ulong mainBase)
    {
        // The context is built again on every poll, so screens only see widgets from the current
        // read.
        var ui = new MenuContext(mem, mainBase, _l, UiLayers.Read(mem, mainBase, _l), _dialogue)
        {
            Battle = _battle,
            MapPeople = _mapPeople
        };
        // The bracket is updated before the screens run because they read it through the context.
        ui.Tournament = _tournament.Update(ui);
        var v = MenuScreens.Top(ui);
        Widgets = ui.Widgets;
        // The help panel alone does not count as a menu being up.
        ViewUp = v != null && v.Source != "help";
        Note(ui, v);                                                            // log only
        // Shops show their own money; it is kept as said rather than spoken.
        var now = MoneyWords(ui);
        // The shop's amount is stored as already said, so leaving the shop does not announce a
        // change that was on screen the whole time.
        if (v?.Key.StartsWith("shop:", StringComparison.Ordinal) == true)
        {
            if (now != null) _moneySaid = now;
            now = null;
        }

        var storeAll = _storeAll.Update(ui);
        var quest = _quests.Update(ui);
        var train = _training.Update(ui);
        var supports = _support.Update(ui);
        var results = _results.Update(ui);
        // The board's closing lines, in the queue behind what is being spoken.
        if (results != null) _sayQueued(results);
        var row = _results.Row(ui);
        if (row != null) _say(row);
        // New notices restart the pending count, so several notices arriving over a few polls are
        // joined into one line instead of being spoken apart.
        if (storeAll != null || quest != null || train != null || supports != null)
            (_pending, _pendingPolls) = (MenuView.Join(_pending, storeAll, quest, train, supports), 0);
        else if (_pending != null && ++_pendingPolls >= _l.ForgetPolls)
        {
            // Pending notices that no settled view picked up within ForgetPolls quiet polls are
            // spoken on their own.
            _say(_pending);
            _pending = null;
        }

        // The money words last said are forgotten once the panel has been gone
        // for ForgetPolls polls in a row.
        var moneyRule = _l.Money;
        if (moneyRule != null && ui.OnScreen(moneyRule.Panel)) _moneyGone = 0;
        else if (_moneyGone < _l.ForgetPolls && ++_moneyGone == _l.ForgetPolls) _moneySaid = null;

        // A help panel that only repeats the last list's title or detail is not a new menu.
        if (v?.Source == "help" && _last is { Source: not "help" } &&
            (_last.Title?.Contains(v.Title) == true || _last.Detail == v.Title))
            v = null;

        // While the help panel closes, nothing settles for up to ClosingHold polls.
        if (ui.HelpClosing() && _closingPolls < ClosingHold)
        {
            _closingPolls++;
            _candidate = null; _stable = 0;
            return;
        }
        // Once the help panel has stopped closing, the hold is re-armed for the next close; a
        // close that outlasts ClosingHold polls goes on to the normal checks.
        if (!ui.HelpClosing()) _closingPolls = 0;

        // The screen changed; what lives there now is unknown.
        if (v == null)
        {
            (_candidate, _stable) = (null, 0);
            // After ForgetPolls empty polls the same list shows again as new.
            if (_nullPolls < int.MaxValue) _nullPolls++;
            // Clearing the last view makes the next settle use the full announcement with title,
            // page and item.
            if (_nullPolls >= _l.ForgetPolls) _last = null;
            return;
        }
        _nullPolls = 0;

        // Same view as before.
        if (v == _candidate)
        {
            // The count is capped so a view held for a very long time does not overflow back below
            // the settle count and announce again.
            if (_stable < int.MaxValue) _stable++;
        }
        // A different view: start over.
        else (_candidate, _stable) = (v, 1);

        // A different list with the same detail waits a little longer.
        var settle = _last != null && v.Key != _last.Key && v.Detail != null && v.Detail == _last.Detail
            ? _l.SettlePolls + 4
            : _l.SettlePolls;

        // Going back from a yes/no question to the page beneath it waits longer.
        if (_last is { Position: 0 } chooser && chooser.Key.StartsWith("yesno:", StringComparison.Ordinal)
            && _beneath?.Key == v.Key)
            settle = _l.SettlePolls + _l.ForgetPolls;

        // Only the exact poll the view reaches its settle count announces it; every poll before or
        // after returns here, so a view that stays up is spoken once.
        if (_stable != settle)
        {
            // After the view has settled, a money change is spoken on its own
            // once it has held for ForgetPolls polls.
            if (_stable > settle && now != null && now != _moneySaid)
            {
                // The hold counts only polls after the settle with the same unspoken money; any
                // other poll resets it, so a flickering amount waits ForgetPolls polls again.
                if (++_moneyHold >= _l.ForgetPolls)
                { _moneySaid = now; _moneyHold = 0; _say(now); }
            }
            else _moneyHold = 0;
            return;
        }

        _moneyHold = 0;
        if (v.Key.StartsWith("yesno:", StringComparison.Ordinal))
        {
            // Only the first question in a run of yes/no views records the page beneath, so a
            // question followed by another question still returns to the original page.
            if (_last?.Key.StartsWith("yesno:", StringComparison.Ordinal) != true) _beneath = _last;
        }
        else _beneath = null;

        // Money is passed in only when it differs from what was last said; it is marked as said
        // only after the announcement has been built.
        var money = now != null && now != _moneySaid ? now : null;
        var said = Announcement(_last, v, money);

        // Conversation lines go to the dialogue voice, after anything pending;
        // otherwise pending lines lead the announcement.
        var tea = v.Key.StartsWith("teatalk:", StringComparison.Ordinal);
        if (_pending != null)
        {
            // A conversation line keeps its own voice, so the pending notices are spoken first on
            // the main voice instead of being joined to it.
            if (tea) _say(_pending);
            else said = MenuView.Join(_pending, said);
            _pending = null;
        }

        if (money != null) _moneySaid = money;
        _last = v;
        // Remembered so that TakeChosen can drop the same item when the choice path has just
        // spoken it.
        if (v.Key.StartsWith("choice:", StringComparison.Ordinal)) _lastChoice = v.Item;
        if (said != null) (tea ? _sayDialogue : _say)(said);
    }

    /// Consume a pending announcement if `line` was just spoken by the choice path.
    internal bool TakeChosen(string line)
    {
        if (_lastChoice == null || line != _lastChoice) return false;
        _lastChoice = null;
        return true;
    }

    /// What to say when a decided view replaces whatever list settled before it.
    ///
    /// Pure, so it is tested apart from the game.
    internal static string Announcement(MenuView last, MenuView now, string money = null)
    {
        // With no current view there is nothing to say, even when money is given.
        if (now == null) return null;

        // The money words, when they changed, are said as part of the same announcement.
        var item = now.ItemWithPlace;
        // A new key or title counts as a new list. When the item is part of the title, only its
        // place is added, so the item is not said twice.
        if (last == null || last.Key != now.Key || last.Title != now.Title)
            return MenuView.Join(now.Title, money, now.Section, now.Page,
                now.ItemInTitle ? MenuView.PlaceWords(now.Place) : item, now.Detail);

        // Same area, different section: the title is not repeated.
        if (last.Section != now.Section)
            return MenuView.Join(money, now.Section,
                // The page is named only when it changed too.
                last.Page != now.Page ? now.Page : null, item, now.Detail);

        // Same section and a new page: the page, item and detail are said without the title or
        // section.
        if (last.Page != now.Page)
            return MenuView.Join(money, now.Page, item, now.Detail);

        // Nothing but the money changed.
        if (last.Item == now.Item && last.Detail == now.Detail
            && last.Position == now.Position
            && last.Place == now.Place)
            return money;

        // Same page, where the item, detail, position or place moved: only what changed is said,
        // with any money first.
        return MenuView.Join(money, item, now.Detail);
    }

    /// The money panel's words as one line, or null when none is on screen.
    internal static string MoneyWords(MenuContext ctx) =>
        Money(ctx) is { } m ? $"{m.Item1} {m.Item2}" : null;

    /// The money labels apart: renown on a renown panel, otherwise gold —
    /// null when the screen shows no money panel.
    internal static (string, string)? Money(MenuContext ctx)
    {
        var rule = ctx.Layout.Money;
        if (rule == null || !ctx.OnScreen(rule.Panel)) return null;
        // The renown amount, from its holder when it resolves, else off the panel.
        if (rule.RenownWord is { } renown && RenownShown(ctx)
            && ctx.Widgets.FirstOrDefault(o => o.Class == rule.Panel) is var panel
            && panel.Address != 0)
        {
            // The holder is preferred when it resolves; otherwise the amount is read from the
            // panel at AmountAt. A negative or unreadable amount returns null and does not fall
            // back to gold.
            var amount = rule.Renown is { } holder && holder.TryResolve(ctx.Mem, ctx.MainBase, out var at)
                ? ctx.I32(at) : ctx.I32(panel.Address + rule.AmountAt);
            if (amount is { } n && n >= 0 && ctx.Msg(renown) is { } nword && ctx.Msg(rule.Points) is { } npts)
                return (nword, string.Create(CultureInfo.InvariantCulture, $"{n:N0} {npts}"));
            return null;
        }
        return Gold(ctx);
    }

    /// Whether the money panel is the renown kind, by the panel's mode field.
    internal static bool RenownShown(MenuContext ctx)
    {
        var rule = ctx.Layout.Money;
        return rule is not null && rule.RenownWord != null
            && ctx.Widgets.FirstOrDefault(o => o.Class == rule.Panel) is
                { Address: var p } && p != 0
            && (ctx.I32(p + rule.ModeAt) is { } mode && mode >= rule.RenownMode);
    }

    /// Gold's label and the running count with its unit. Null when any part
    /// cannot be read.
    internal static (string, string)? Gold(MenuContext ctx)
    {
        var rule = ctx.Layout.Money;
        return rule is not null && rule.Gold.TryResolve(ctx.Mem, ctx.MainBase, out var at)
            && ctx.U32(at) is { } gold && ctx.Msg(rule.Word) is { } word
            && ctx.Msg(rule.Unit) is { } unit
                ? (word, string.Create(CultureInfo.InvariantCulture, $"{gold:N0} {unit}")) : null;
    }

    /// A one-shot dump on change: the widget walk and the menu the reading chose.
    private string _lastNote;

    private void Note(MenuContext ctx, MenuView view)
    {
        var tree = string.Join(" ", ctx.Widgets.Select(w =>
            $"L{w.Layer}:{w.Class:x}" + (ctx.ClassOf(w) is { } wc ? "=" + wc.Kind : "?")));
        var line = $"menu: [{tree}] -> {view?.Key ?? "none"}" + (view?.Source is { } s ? $" ({s})" : "");
        // Logged only when the widget tree or the chosen key changes, so an unchanged screen
        // writes one line and no more.
        if (line == _lastNote) return;
        _lastNote = line;
        Log.Info(line);
    }
}
