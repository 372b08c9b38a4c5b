using System.Globalization;
using System.Numerics;

namespace FE3HAccess.Game;

/// <summary>
/// Speaks the threat picture on the battle map. With the cursor on an enemy it says which of
/// your units that enemy can reach and what its settled plan will attack. With one of your
/// units selected it says which enemies aim at it, with the predicted damage and hit of each.
/// </summary>
internal sealed class ThreatReader
{
        // After the cursor lands on a square the host needs a few frames to settle its reads;
        // nothing is spoken before this many polls on the same square.
        internal const int SettlePolls = 2;

        // How long to wait for the range grid to change from what it was on arrival before
        // answering with what it holds anyway.
        internal const int ReachWaitPolls = 10;

        // How long to wait for a planned target to show up before speaking the reach alone.
        internal const int TargetWaitPolls = 10;

        // How long the cursor has to rest on the selected unit before the arrows are spoken.
        internal const int ArrowPolls = 10;

        // The threat value that marks an enemy without an arc.
        private const uint NoArc = 2147483648u;

        // What `threatScan` holds once every unit's band is banked.
        private const long ScanDone = 100;

        /// <summary>
        /// Also the marker for "nobody in reach": Update compares the reach line against this value
        /// to decide whether to look for a plan.
        /// </summary>
        private const string CantReach = "Can't reach your units.";

        private readonly Action<string> _say;
        /// <summary>
        /// The selected slot is part of the key, so a change of selection alone restarts the count,
        /// as a cursor move does.
        /// </summary>
        private (int x, int y, int? slot)? _square;
        private int _polls;
        private bool _done;
        private byte[]? _arrivalGrid;
        private int _targetWait;
        // The unit last selected, and where it stood when that selection was first seen;
        // a different selection resets the arrow announcement.
        private int? _picked;
        private (int x, int y)? _pickedAt;
        private bool _arrowsSaid;

        internal ThreatReader (Action<string> say) => _say = say;

        // Back to nothing: used whenever the map is not showing.
        internal void Reset ()
        {
            _square = null;
            _polls = 0;
            _done = false;
            _arrivalGrid = null;
            _targetWait = 0;
            _picked = null;
            _pickedAt = null;
            _arrowsSaid = false;
        }

        // Polled while the map is showing. A new cursor square or selection starts the count
        // again; once it settles, one line is spoken for that square.
        internal void Update (BattleContext ctx, BattleSnapshot s)
        {
            if (s is null || s.Phase != Phase.Map)
            {
                Reset();
                return;
            }

            // A new selection, including none, allows the arrows to be spoken again. Otherwise
            // they are spoken at most once per selection, even if the cursor leaves and comes
            // back.
            int? pick = BattleReader.SelectedSlot(ctx.Mem, ctx.Main, ctx.Layout);
            if (pick != _picked)
            {
                _picked = pick;
                _pickedAt = null;
                _arrowsSaid = false;
            }

            var sq = (s.CursorX, s.CursorY, pick);
            if (_square != sq)
            {
                _square = sq;
                _polls = 0;
                _done = false;
                // This grid is taken on the first poll of the square, before settling, so the
                // reach wait can tell a fresh grid from the one left by the previous square. When
                // either read is null nothing counts as changed, and the full ReachWaitPolls wait
                // is used.
                _arrivalGrid = BattleReader.RangeBytes(ctx.Mem, ctx.Main, ctx.Layout, s);
                _targetWait = 0;
            }

            // The short circuit stops the count once the square is done. The first poll on a new
            // square brings _polls to 1 and returns, so with SettlePolls at 2 the second poll is
            // the first that reads anything.
            if (_done || ++_polls < SettlePolls)
            {
                return;
            }

            var units = BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);
            BattleUnit? mover = null;
            // With no selection, pick is null and no slot matches, so mover stays null and the
            // enemy branch runs.
            foreach (BattleUnit u in units)
            {
                if (u.Slot == pick && u.OnMap && u.Team == BattleReader.TeamPlayer)
                {
                    mover = u;
                }
            }

            string? line;
            if (mover is { } picked)
            {
                // With the cursor still on the selected unit, the arrows of every enemy aiming
                // at it are spoken once, after the wait and after the threat scan has finished.
                _pickedAt ??= (picked.X, picked.Y);
                // _pickedAt was set just above, so it is never null here. The arrows are spoken
                // only while the selected unit still stands where it stood when the selection was
                // first seen and the cursor rests on it; once it has moved, the arc line below
                // answers instead.
                if (!_arrowsSaid && _pickedAt is var p && p!.Value.x == picked.X && p.Value.y == picked.Y
                    && picked.X == s.CursorX && picked.Y == s.CursorY)
                {
                    // ArrowPolls counts from arrival on the square, settle polls included.
                    if (_polls < ArrowPolls)
                    {
                        return;
                    }
                    if (ctx.Layout.Scalars.ContainsKey ("threatScan"))
                    {
                        long? scan = BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, "threatScan");
                        // Returning without setting _done keeps polling, so the line comes once
                        // the scan reaches ScanDone.
                        if (scan is null || scan.Value != ScanDone)
                        {
                            return;
                        }
                    }
                    // The square is marked done even when there is nothing to say, so no arc line
                    // follows the arrows on this square.
                    _arrowsSaid = true;
                    _done = true;
                    string? arrows = ArrowsLine(ctx, s, units, picked);
                    if (arrows is not null)
                    {
                        _say(arrows);
                    }
                    return;
                }

                // The threat scan has to have finished before its results mean anything; a build
                // without the value just answers on the number of polls.
                if (ctx.Layout.Scalars.ContainsKey ("threatScan"))
                {
                    long? scan = BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, "threatScan");
                    if (scan is null || scan.Value != ScanDone)
                    {
                        return;
                    }
                }
                line = ArcLine(ctx, s, units, picked);
                _done = true;
            }
            else
            {
                BattleUnit? enemy = BattleReader.UnitAt(units, s.CursorX, s.CursorY);
                // An empty square or a non-hostile unit ends the square silently.
                if (enemy is not { Team: BattleReader.TeamEnemy or BattleReader.TeamNeutral })
                {
                    _done = true;
                    return;
                }

                // Wait until the range grid differs from the one seen on arrival, or until the
                // wait runs out.
                byte[]? now = BattleReader.RangeBytes(ctx.Mem, ctx.Main, ctx.Layout, s);
                bool changed = now is not null && _arrivalGrid is not null
                               && !now.AsSpan().SequenceEqual(_arrivalGrid);
                if (!changed && _polls < ReachWaitPolls)
                {
                    return;
                }
                line = ReachLine(ctx, s, units, enemy.Value);
                // Null means the enemy's own square is not marked in the grid yet. The square
                // stays open and is retried on every poll, past the reach wait.
                if (line is null)
                {
                    return;
                }
                // When the enemy can reach someone, lead with what its plan attacks; give the
                // plan a few polls to appear, then say the reach alone.
                if (line != CantReach)
                {
                    string? will = WillAttack(ctx, s, units, enemy.Value);
                    if (will is not null)
                    {
                        line = will + ". " + line;
                    }
                    else if (++_targetWait < TargetWaitPolls)
                    {
                        return;
                    }
                }
                _done = true;
            }
            if (line is not null)
            {
                _say(line);
            }
        }

        // Which of your units the enemy can reach.
        internal static string? ReachLine (BattleContext ctx, BattleSnapshot s,
            IReadOnlyList<BattleUnit> units, BattleUnit enemy)
        {
            var names = ReachNames(ctx, s, units, enemy);
            // Null means the reach is unknown and nothing is said; an empty list means it is known
            // and nobody is in it.
            return names is null ? null : names.Count == 0
                ? CantReach
                : "Can reach: " + string.Join(", ", Counted(names)) + ".";
        }

        // Repeated names folded into one with their count.
        private static IEnumerable<string> Counted (IEnumerable<string> names) => names
            .GroupBy(n => n)
            .Select(g => g.Count() == 1 ? g.Key : FormattableString.Invariant($"{g.Key} times {g.Count()}"));

        // The names behind ReachLine, so the buffers can show them too.
        private static List<string>? ReachNames (BattleContext ctx, BattleSnapshot s,
            IReadOnlyList<BattleUnit> units, BattleUnit enemy)
        {
            // Null while the enemy's own square is not in range; otherwise the player and
            // allied units standing in range.
            int? reach = Range(ctx, s, enemy.X, enemy.Y);
            // A zero is treated like an unreadable square: no reach is reported.
            if (reach is null or 0)
            {
                return null;
            }

            var names = new List<string>();
            foreach (BattleUnit u in units)
            {
                // Any nonzero range bits count as in reach. Units without a readable name are left
                // out. Repeated names are kept so that Counted can fold them.
                if (u.OnMap && u.Team is BattleReader.TeamPlayer or BattleReader.TeamAlly
                    && Range(ctx, s, u.X, u.Y) is > 0)
                {
                    string? nm = ctx.UnitName(u);
                    if (nm is not null)
                    {
                        names.Add(nm);
                    }
                }
            }
            return names;
        }

        // Plan kinds that attack with the held weapon or a spell, and those that name an item.
        private static readonly long[] PlanAttacks = [0, 3];
        private static readonly long[] PlanNamed = [1, 15, 19, 29];

        // What the enemy's plan attacks, with what, and the predicted numbers.
        internal static string? WillAttack (BattleContext ctx, BattleSnapshot s,
            IReadOnlyList<BattleUnit> units, BattleUnit enemy)
        {
            if (Plan(ctx, units, enemy) is not (var u, var item) || ctx.UnitName(u) is not { } n)
            {
                return null;
            }

            return Attack(ctx, s, "Will attack " + n, enemy, u, item);
        }

        // The planned attack and the reach, as segments of their own.
        internal static IEnumerable<InfoBuffer> EnemyBuffers (BattleContext ctx, BattleSnapshot s,
            IReadOnlyList<BattleUnit> units, BattleUnit enemy, Func<BattleUnit, string> weapon)
        {
            var names = ReachNames(ctx, s, units, enemy);
            if (names is null)
            {
                yield break;
            }

            // A naming plan is voiced with the item's name and the action's numbers. Any other
            // plan uses the caller's weapon text and the plain preview, which may give no numbers.
            if (Plan(ctx, units, enemy) is (var u, var item)
                && ctx.UnitName(u) is { } n
                && InfoBuffers.Of("Will attack " + n,
                    item is { } named
                        ? [ActionItem.Name(ctx, named), ..PlanNumbers(ctx, s, enemy, u, named)]
                        : [weapon(enemy), ..PreviewParts(ctx, s, enemy, u) ?? []])
                    is { } attack)
            {
                yield return attack;
            }

            // With nobody in reach, the segment is titled with CantReach and holds no parts.
            if ((names.Count == 0 ? new InfoBuffer(CantReach, []) : InfoBuffers.Of("Can reach", Counted(names).ToArray()))
                is { } reach)
            {
                yield return reach;
            }
        }

        // The name of the unit the enemy's plan attacks.
        internal static string? Target (BattleContext ctx, IReadOnlyList<BattleUnit> units,
            BattleUnit enemy) => Plan(ctx, units, enemy)?.target is { } u ? ctx.UnitName(u) : null;

        // How many enemies have a planned attack, and those of them aimed at the selected unit,
        // each with its label and what it would do. Absent when no enemy has a plan.
        internal static string? ArrowsLine (BattleContext ctx, BattleSnapshot s,
            IReadOnlyList<BattleUnit> units, BattleUnit picked)
        {
            int count = 0;
            var lines = new List<string>();
            foreach (BattleUnit u in units)
            {
                if (!u.OnMap || u.Team is not (BattleReader.TeamEnemy or BattleReader.TeamNeutral)
                    || Plan(ctx, units, u) is not (var target, var named))
                {
                    continue;
                }

                // Every enemy with a plan is counted, wherever it aims. Only those aimed at the
                // selected slot are listed, and one whose label cannot be read is counted but not
                // listed.
                count++;
                if (target.Slot != picked.Slot)
                {
                    continue;
                }

                if (UnitLabel.Of(ctx, u, units, u.X, u.Y, true) is { } label)
                {
                    lines.Add(Attack(ctx, s, label, u, target, named));
                }
            }

            if (count == 0)
            {
                return null;
            }

            var f = CultureInfo.InvariantCulture;
            string name = ctx.UnitName(picked) ?? "";
            // For example, three planned enemies with one aimed at the selected unit give "3
            // arrows" followed by "1 at <name>: …". With none aimed there, the second part is
            // "None at <name>".
            return MenuView.Join(string.Create(f, $"{count} {(count == 1 ? "arrow" : "arrows")}"),
                lines.Count == 0 ? "None at " + name
                    : string.Create(f, $"{lines.Count} at {name}: {string.Join("; ", lines)}"));
        }

        // The enemy's planned attack while one of your units is selected; absent otherwise.
        internal static string? HeldArrow (BattleContext ctx, BattleSnapshot s,
            IReadOnlyList<BattleUnit> units, BattleUnit enemy)
            => BattleReader.SelectedSlot(ctx.Mem, ctx.Main, ctx.Layout) is not null
               && Plan(ctx, units, enemy) is (var u, var item)
               && ctx.UnitName(u) is { } name
                ? Attack(ctx, s, "Will attack " + name, enemy, u, item)
                : null;

        // `item` is the item the plan names; absent, the attack is signed by `With`.
        private static string Attack (BattleContext ctx, BattleSnapshot s, string words,
            BattleUnit enemy, BattleUnit target, int? item)
            => string.Join(", ", [With(ctx, enemy, item) is { } named ? words + " with " + named : words,
                ..PlanNumbers(ctx, s, enemy, target, item)]);

        // The predicted numbers for a planned attack, for the named item when there is one.
        private static IEnumerable<string> PlanNumbers (BattleContext ctx, BattleSnapshot s,
            BattleUnit enemy, BattleUnit target, int? item)
            => PreviewParts(ctx, s, enemy, target, null, item, item is not null) ?? [];

        // How a planned attack by `u` is signed: the named item, a spell queued by plan 3,
        // the weapon the plan settled on, or the equipped weapon otherwise.
        private static string? With (BattleContext ctx, BattleUnit u, int? named)
        {
            if (named is not null)
            {
                return ActionItem.Name(ctx, named);
            }

            // Plan 3 names any readable planItem as a spell. This differs from Planned, which
            // keeps a spell only when it differs from the equipped weapon and is at or past
            // spellFrom.
            if (BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "plan") == 3
                && BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "planItem") is { } spell)
            {
                return ActionItem.SpellName(ctx, (int)spell);
            }

            return Planned(ctx, u) is { } item ? ActionItem.Weapon(ctx, u, item) : ActionItem.Equipped(ctx, u);
        }

        // What the enemy's settled plan attacks: the player or allied unit in the planned target
        // slot, standing on the planned target square when one is set, with the item a naming
        // plan chose (-1 when it cannot be read). Null without an arc or an attacking plan.
        private static (BattleUnit target, int? item)? Plan (BattleContext ctx,
            IReadOnlyList<BattleUnit> units, BattleUnit enemy)
        {
            long? F (string name) => BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, enemy.Slot, name);

            // A zero or unreadable arc, a plan kind in neither list, or any planned field that
            // cannot be read means no plan is reported.
            if (F ("arc") is not { } arc || arc == 0
                || F ("plan") is not { } plan || !(PlanAttacks.Contains(plan) || PlanNamed.Contains(plan))
                || F ("planTarget") is not { } targetRef
                || F ("planTargetX") is not { } tx
                || F ("planTargetY") is not { } ty
                || BattleReader.SlotOfInventory(ctx.Mem, ctx.Main, ctx.Layout, (ulong)targetRef) is not { } slot)
            {
                return null;
            }

            // Only naming plans carry an item. For them, an unreadable planItem becomes -1 rather
            // than null, so the attack is still treated as named.
            int? item = PlanNamed.Contains(plan) ? (F ("planItem") is { } chosen ? (int)chosen : -1) : null;
            foreach (BattleUnit u in units)
            {
                // A negative planTargetX means no target square was set, so the slot alone
                // decides. Otherwise the unit must also stand on the planned square. The first
                // match wins.
                if (u.Slot == slot && u.OnMap && u.Team is BattleReader.TeamPlayer or BattleReader.TeamAlly
                    && (tx < 0 || u.X == tx && u.Y == ty))
                {
                    return (u, item);
                }
            }

            return null;
        }

        // The predicted numbers joined into one line.
        internal static string? Preview (BattleContext ctx, BattleSnapshot s,
            BattleUnit enemy, BattleUnit target, (int x, int y)? at = null) =>
            PreviewParts(ctx, s, enemy, target, at) is { } parts
                ? string.Join(", ", parts) : null;

        // The predicted damage and hit of `enemy` against `target`, as separate words; `at` is
        // the square the target is taken to stand on. Null when any number it needs cannot be
        // read or the attack is one the prediction does not model.
        internal static string[]? PreviewParts (BattleContext ctx, BattleSnapshot s,
            BattleUnit enemy, BattleUnit target, (int x, int y)? at = null, int? action = null, bool named = false)
        {
            // A named attack with no action item has no numbers. EffectiveAgainst answering true
            // or null both end the preview: effective damage is not modelled, and an unknown type
            // cannot be ruled out.
            if (ctx.Layout.Numbers is not { } r
                || (named
                    ? action is { } nameda ? UnitNumbers.OnAction(ctx, enemy.Slot, nameda) : null
                    : Planned(ctx, enemy) is { } plan ? UnitNumbers.OnPlanned(ctx, enemy.Slot, plan) : UnitNumbers.Of(ctx, enemy.Slot))
                is not { } a
                || UnitNumbers.Of(ctx, target.Slot) is not { } d
                || a.Atk is not { } atk || a.Hit is not { } hit || a.As is not { } asAtk
                || d.As is not { } asDef || (a.Magic ? d.Rsl : d.Prt) is not { } guard
                || (a.Magic ? d.MagicAvo : d.Avo) is not { } avo
                || EffectiveAgainst(ctx, r, a, target) is not false)
            {
                return null;
            }

            // A brave weapon, or flags the preview does not model, leave a plain attack unpredicted.
            if (!named
                && (a.Brave || a.Flags is not { } flags || (flags & ~r.Int("previewFlags")) != 0))
            {
                return null;
            }

            if (AdjutantBonus.Of(ctx, enemy) is not { } attackerAid
                || AdjutantBonus.Of(ctx, target) is not { } targetAid)
            {
                return null;
            }

            (int x, int y) stand = at ?? (target.X, target.Y);
            (int x, int y) from = Stand(ctx, enemy);
            if (FightBonus.Of (ctx, r, enemy, a, target, d, from, stand) is not { } m)
            {
                return null;
            }

            // The fight bonus is scaled together with the base; the adjutant bonus is added after
            // scaling.
            atk = a.ScaleFight(atk + m.Atk) + attackerAid.Mt;
            hit = a.ScaleFight(hit + m.Hit) + attackerAid.Hit;
            if (a.Gambit)
            {
                if (a.ActionHit is not { } cast || a.Stats.Count < 9
                    || a.Stats[8] is not { } cha || d.Stats.Count < 9
                    || d.Stats[8] is not { } wary)
                {
                    return null;
                }

                int limit = r.Int("gambitHitLimit");
                // Gambit hit replaces the weapon hit. For example, a charm of 20 against 14 with
                // gambitHitPerCha 2 and a limit of 10 gives a change of 12, clamped to 10, so hit
                // is cast + 10 plus the bonuses.
                hit = cast + Math.Clamp((cha - wary) * r.Int("gambitHitPerCha"), -limit, limit) + m.Hit + attackerAid.Hit;
            }

            // The target's adjutant avoid counts only against physical attacks. LaterAvoid is
            // added after scaling.
            avo = d.ScaleFight(avo + m.OwnAvoid) + (a.Magic ? 0 : targetAid.Avo) + m.LaterAvoid;
            guard = d.ScaleFight(guard + m.Guard);
            if (BattleReader.Square(ctx.Mem, ctx.Main, ctx.Layout, s, stand.x, stand.y)
                    is not { } square
                || Terrain(ctx, square.Terrain) is not var (tav, tdef, tres))
            {
                return null;
            }

            // Terrain bonuses count only for a single-square target that is not a flier.
            if ((tav | tdef | tres) != 0)
            {
                if (target.Size > 1 || IsType(ctx, r, target,
                        BitOperations.TrailingZeroCount(r.Int("flierTypeBit"))) is not { } flier)
                {
                    return null;
                }

                if (!flier)
                {
                    guard += a.Magic ? tres : tdef;
                    if (!a.Magic)
                    {
                        avo += tav;
                    }
                }
            }

            // This comes after terrain, so a gambit ignores terrain avoid as well as the target's
            // own.
            if (a.Gambit)
            {
                avo = 0;
            }

            // Attacks with a distance rule add a hit change by the distance from where the
            // attacker stands to the target's square.
            if (a.FarRule)
            {
                // The distance is in squares along both axes. For example, from (2, 3) to (5, 7)
                // it is 3 + 4 = 7.
                if (FarHit (ctx, r, Math.Abs(from.x - stand.x) + Math.Abs(from.y - stand.y)) is not { } far)
                {
                    return null;
                }

                hit += far;
            }

            string? mt = NumberWords.Label(ctx, "mt"), hitLbl = NumberWords.Label(ctx, "hit");
            if (mt is null || hitLbl is null)
            {
                return null;
            }

            var f = CultureInfo.InvariantCulture;
            // A double is only predicted for plain attacks. For example, scaled attack speeds of
            // 12 against 7 with a doubleGap of 4 differ by 5, so ", twice" is added.
            string twice = !named
                           && a.ScaleFight(asAtk + m.AttackerAs) - d.ScaleFight(asDef + m.TargetAs)
                           >= r.Int("doubleGap")
                ? ", twice"
                : "";
            return
            [
                string.Create(f, $"{mt} {Math.Max(0, atk - guard + m.Damage)}{twice}"),
                string.Create(f, $"{hitLbl} {Math.Clamp(hit - avo, 0, r.Int("hitMax"))}"),
            ];
        }

        // The item a plan settled on when it differs from the equipped weapon: a spell for
        // plan 3, an inventory row for plan 0; null otherwise.
        private static int? Planned (BattleContext ctx, BattleUnit u)
        {
            if (BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "plan") is not { } plan
                || BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "planItem") is not { } item
                || BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "equippedWeapon") is not { } equipped
                || item == equipped
                || ctx.Layout.Numbers is not { } r)
            {
                return null;
            }

            // A planItem equal to the equipped weapon was already turned away above, so only a
            // different spell or inventory row is returned.
            if (plan == 3 && item >= r.Int("spellFrom"))
            {
                return (int)item;
            }

            if (plan == 0 && item >= 1 && item <= ctx.Layout.Inventory.Slots)
            {
                return (int)item;
            }

            return null;
        }

        // The hit change by distance: none below 3, otherwise read from the distance table,
        // the hard one from the set difficulty on. Null when the difficulty cannot be read.
        private static int? FarHit (BattleContext ctx, NumbersRule r, int distance)
        {
            // Short distances return before the difficulty is read, so a layout without it still
            // answers for them.
            if (distance < 3)
            {
                return 0;
            }

            IReadOnlyList<int> far = r.List("farHit");
            // Longer distances use the last entry. For example, a table of 6 entries read at
            // distance 9 uses index 5.
            int d = Math.Min(distance, far.Count - 1);
            if (!ctx.Layout.Scalars.ContainsKey ("difficulty")
                || BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, "difficulty") is not { } lvl)
            {
                return null;
            }

            return lvl >= r.Int("farHardFrom") ? r.List("farHitHard")[d] : far[d];
        }

        // Where the attack would be made from: the planned standing spot, or the unit's own
        // square when no spot is planned.
        private static (int, int) Stand (BattleContext ctx, BattleUnit enemy) =>
            BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, enemy.Slot, "planX") is { } x
            && BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, enemy.Slot, "planY") is { } y
            && x >= 0 && y >= 0
                ? ((int)x, (int)y)
                : (enemy.X, enemy.Y);

        // Whether any of the attack's effective types applies to the target; null when that
        // cannot be read.
        private static bool? EffectiveAgainst (BattleContext ctx, NumbersRule r, Numbers a, BattleUnit target)
        {
            int types = a.Effective & r.Int("effectiveMask");
            // The first effective type that is true or unreadable decides. An unreadable one comes
            // back as null so that the preview gives up.
            for (int bit = 0; bit < r.List("typeOnFoot").Count; bit++)
            {
                if ((types & (1 << bit)) != 0 && IsType(ctx, r, target, bit) is var answer && answer != false)
                {
                    return answer;
                }
            }

            return false;
        }

        // Whether a unit is of a type: the person's own type flags first, then, for a mounted
        // class, whether the unit is riding, and otherwise the class's type mask.
        private static bool? IsType (BattleContext ctx, NumbersRule r, BattleUnit u, int type)
        {
            BattleTable t = ctx.Layout.Tables["classes"];
            if (u.Class < 0 || u.Class >= t.Count || !t.Chain.TryResolve (ctx.Mem, ctx.Main, out ulong head))
            {
                return null;
            }

            // The class record lies Class × Stride bytes past the table head.
            ulong rec = head + (ulong)u.Class * t.Stride;
            if (BattleReader.Read (ctx.Mem, rec + t.Fields["classType"].Offset, t.Fields["classType"].Type) is not { } ty
                || BattleReader.Read (ctx.Mem, rec + t.Fields["property"].Offset, t.Fields["property"].Type) is not { } prop)
            {
                return null;
            }

            int bit = r.List("typePersonBits")[type];
            // A zero entry means the type has no person flag. A set flag answers true straight
            // away; a clear one goes on to the class checks.
            if (bit != 0)
            {
                BattleTable p = ctx.Layout.Tables["persons"];
                if (u.Person < 0 || u.Person >= p.Count || !p.Chain.TryResolve (ctx.Mem, ctx.Main, out ulong head2)
                    || BattleReader.Read (ctx.Mem, (ulong)((long)head2 + u.Person * (long)p.Stride) + p.Fields["typeFlags"].Offset,
                        p.Fields["typeFlags"].Type) is not { } flags)
                {
                    return null;
                }

                if ((flags & bit) != 0)
                {
                    return true;
                }
            }

            // A mounted class off its mount answers by the on-foot table.
            if ((prop & r.Int("classMountedBit")) != 0
                && r.List("typeOnFoot")[type] is var ground and not 0)
            {
                if (BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "riding") is not { } riding)
                {
                    return null;
                }

                if ((riding & r.Int("ridingBit")) == 0)
                {
                    return ground > 0;
                }
            }

            // type is a bit index into the class type mask.
            return (ty & (1L << type)) != 0;
        }

        // A terrain cell's avoid, defense and resistance from the game's terrain table.
        private static (int A, int D, int R)? Terrain (BattleContext ctx, int terrain)
        {
            BattleTable t = ctx.Layout.Tables["terrainData"];
            if (terrain < 0 || terrain >= t.Count
                || !t.Chain.TryResolve (ctx.Mem, ctx.Main, out ulong head))
            {
                return null;
            }

            ulong rec = head + (ulong)terrain * t.Stride;

            long? I (string name) => BattleReader.Read (ctx.Mem, rec + t.Fields[name].Offset, t.Fields[name].Type);
            // Any unreadable field makes the whole terrain entry absent.
            return I ("avoid") is { } a && I ("defense") is { } d && I ("resistance") is { } res ? ((int)a, (int)d, (int)res) : null;
        }

        // The enemies aiming at the cursor's square, each with who it is and its predicted numbers.
        internal static string? ArcLine (BattleContext ctx, BattleSnapshot s,
            IReadOnlyList<BattleUnit> units, BattleUnit mover)
        {
            var attackers = Attackers(ctx, s, units, mover);
            // For example, "Attackable by 2: <who>, <numbers>. <who>, <numbers>." An attacker
            // whose numbers cannot be predicted is listed with who it is alone.
            return attackers.Count == 0 ? null
                : FormattableString.Invariant($"Attackable by {attackers.Count}: {
                    string.Join(". ", attackers.Select(a => string.Join(", ",
                        new[] { a.who }.Concat(a.numbers ?? []))))}.");
        }

        // Every standing enemy whose threat is set and whose planned target is the cursor's
        // square, while the square is fully in range and the mover stands there (after it has
        // moved) or the square is empty (a square it may move to, as CursorReader.Panel asks).
        private static List<(BattleUnit u, string who, string[]? numbers)> Attackers (BattleContext ctx, BattleSnapshot s,
            IReadOnlyList<BattleUnit> units, BattleUnit mover)
        {
            var a = new List<(BattleUnit u, string who, string[]? numbers)>();
            // Attackers are looked for only while the mover or no unit stands on the cursor's
            // square and both range bits are set there.
            if ((mover.X, mover.Y) != (s.CursorX, s.CursorY)
                    && BattleReader.UnitAt(units, s.CursorX, s.CursorY) is not null
                || Range(ctx, s, s.CursorX, s.CursorY) != 3)
            {
                return a;
            }

            var f = CultureInfo.InvariantCulture;
            foreach (BattleUnit u in units)
            {
                if (u.OnMap && u.Team is BattleReader.TeamEnemy or BattleReader.TeamNeutral
                    && BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "threat") is { } t
                    && t != 0 && t != NoArc
                    && BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "planTargetX") is { } tx
                    && tx == s.CursorX
                    && BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "planTargetY") is { } ty
                    && ty == s.CursorY)
                {
                    string who = string.Join(", ", new[] { ctx.UnitName(u), ctx.ClassName(u),
                        string.Create(f, $"{u.X + 1}, {u.Y + 1}") }.Where(p => !string.IsNullOrEmpty(p)));
                    // The prediction places the mover on the cursor's square.
                    a.Add((u, who, PreviewParts(ctx, s, u, mover, (s.CursorX, s.CursorY))));
                }
            }

            return a;
        }

        // The attackers of the selected unit as segments of their own: who, weapon, numbers.
        internal static IEnumerable<InfoBuffer> ArcBuffers (BattleContext ctx, BattleSnapshot s,
            IReadOnlyList<BattleUnit> units, Func<BattleUnit, string> weapon)
        {
            if (s.Phase != Phase.Map || BattleReader.SelectedSlot(ctx.Mem, ctx.Main, ctx.Layout) is not { } sel)
            {
                yield break;
            }

            // The threat scan has to have finished before its results can be believed.
            if (ctx.Layout.Scalars.ContainsKey ("threatScan")
                && (BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, "threatScan") is not { } scan || scan != ScanDone))
            {
                yield break;
            }

            foreach (BattleUnit u in units)
            {
                // Only the selected player unit on the map gets segments.
                if (u.Slot != sel || !u.OnMap || u.Team != BattleReader.TeamPlayer)
                {
                    continue;
                }

                foreach ((BattleUnit atk, string who, string[]? numbers)
                         in Attackers(ctx, s, units, u))
                {
                    if (InfoBuffers.Of(who, [weapon(atk), ..numbers ?? []]) is { } buffer)
                    {
                        yield return buffer;
                    }
                }
            }
        }

        /// <summary>
        /// Only the low two bits of the square's range are kept, so the result is 0 to 3, or null
        /// when the square cannot be read.
        /// </summary>
        private static int? Range (BattleContext ctx, BattleSnapshot s, int x, int y) =>
            BattleReader.Square (ctx.Mem, ctx.Main, ctx.Layout, s, x, y) is { } sq
                ? sq.Range & 3
                : null;
}
