using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>Watches the tournament panel to judge wins, and its battle result panel for the prize.</summary>
internal sealed class TournamentWatch
{
    /// <summary>
    /// One poll of the cup: returns nothing until a lobby arms it or a fight is seen, then the
    /// running state on every poll.
    /// </summary>
    internal TournamentState? Update(MenuContext ctx)
    {
        WidgetClass? lobby = null, match = null, congrats = null, end = null, professor = null;
        foreach (var wc in ctx.Layout.Classes)
        {
            switch (wc.Kind)
            {
                // Only the first class of each kind counts, so a later duplicate in the layout is
                // ignored.
                case WidgetKind.Tournament: lobby ??= wc; break;
                case WidgetKind.TournamentMatch: match ??= wc; break;
                case WidgetKind.TournamentCongrats: congrats ??= wc; break;
                case WidgetKind.TournamentEnd: end ??= wc; break;
                case WidgetKind.ProfessorExp: professor ??= wc; break;
            }
        }
        // A professor's exp summary is its own screen.
        if (professor != null && ctx.OnScreen(professor.Class)) { Reset(); return null; }

        // The lobby on screen starts a fresh cup each time it shows, so rounds count from zero
        // again.
        if (lobby != null && ctx.OnScreen(lobby.Class) && Find(ctx, lobby.Fields["panel"]) is { } panel)
        {
            Reset();
            _armed = true;
            _title = ctx.I32(panel + lobby.Fields["titleAt"]);
            _itemHidden = ctx.U8(panel + lobby.Fields["itemHiddenAt"]) is not 0;
        }
        else if (match != null && Find(ctx, match.Class) is { } node)
        {
            Fields f = match.Fields;
            if (ctx.I32(node + f["rightPerson"]) is { } person && ctx.I32(node + f["leftHp"]) is { } myHp
                && ctx.I32(node + f["rightHp"]) is { } theirHp)
            {
                // The node on screen is the fight being shown, one way or another.
                if (myHp > 0 && theirHp > 0 && person != _opponent)
                {
                    _opponent = person;
                    _won = false;
                    // Both gauges above zero with a new right-hand person marks the next fight;
                    // rounds count only once armed.
                    if (_armed) _round++;
                }
                // The win is the last round ending with the left side standing and the right at
                // zero.
                if (_armed && myHp > 0 && theirHp == 0 && _round == f.Int("rounds")) _won = true;

                // The panel's own result carries the prize: read once, when the fight is won.
                if (_armed && myHp > 0 && theirHp == 0 && _paid != _round)
                {
                    // Marking the round paid keeps the prize from being added again on every poll
                    // the result stays up.
                    _paid = _round;
                    // The gold shown is the fight's own stake beside the won-so-far, and the item
                    // is the fight's own roll when it rolled one.
                    _prize = _prize is { } before
                        ? before + TournamentFights.Prize(ctx, match, node, _round - 1) : null;
                }
                // Read every poll so the state shows the current fight's stake.
                _gold = ctx.I32(node + f["rewardGold"]);
                _item = ctx.I32(node + f["rewardItem"]);
            }
        }

        bool cup = congrats != null && ctx.OnScreen(congrats.Class);
        bool closed = end != null && ctx.OnScreen(end.Class);
        if (cup || closed)
        {
            _congrats |= cup;
            _banner |= closed && _armed;
            // Any poll with the cup or end screen up restarts the count toward forgetting.
            _gone = 0;
        }
        else if ((_congrats || _banner) && ++_gone >= ctx.Layout.ForgetPolls)
        {
            Reset();
        }

        // An unarmed watcher that has seen no opponent has nothing to say.
        if (!_armed && _opponent < 0) return null;
        // Once armed it is the state for every screen until the cup is reset.
        return new TournamentState(
            _armed && _round > 0 ? _round : null,
            _armed ? _title : null, _won, _gold, _item, _armed ? _prize : null, _armed && _itemHidden);
    }

    /// <summary>
    /// Back to the cup's start: prize at zero, not null, so the first won fight can add to it.
    /// </summary>
    internal void Reset()
    {
        _armed = _won = _congrats = _banner = _itemHidden = false;
        _round = 0;
        _opponent = -1;
        _paid = _gone = 0;
        _title = _gold = _item = null;
        // Zero rather than null: once a fight's prize is unreadable it stays null until the next
        // reset.
        _prize = 0;
    }

    /// <summary>First live widget of a class: none on screen at once, so the first is it.</summary>
    private static ulong? Find(MenuContext ctx, ulong cls)
    {
        // A zero address is skipped as not live.
        foreach (UiWidget w in ctx.Widgets)
            if (w.Class == cls && w.Address != 0) return w.Address;
        return null;
    }

    // Which fight each round paid for, and where the cup is up to.
    private bool _armed;
    private bool _won;
    private bool _congrats;
    private bool _banner;
    private bool _itemHidden;
    private int _round;
    private int _opponent = -1;
    private int _paid;
    private int _gone;
    // What the done fights awarded between them: nothing at the cup's start, so the first
    // new fight's own stake is already the whole of it.
    private int? _prize = 0;
    // The offering's title index, and the shown fight's reward gold and item.
    private int? _title;
    private int? _gold;
    private int? _item;
}
