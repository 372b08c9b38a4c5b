using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

namespace FE3HAccess.Game;

/// <summary>Speaks the enemy threat at the cursored square. Fires once per square, after the square has stood
/// unchanged for <see cref="SettlePolls"/> ticks.</summary>
internal sealed class ThreatReader
{
    /// <summary>Ticks a square must stand before it is read.</summary>
    internal const int SettlePolls = 2;

    /// <summary>Ticks to wait for the range bitmap to change before reading reach anyway.</summary>
    internal const int ReachWaitPolls = 10;

    /// <summary>Ticks to wait for the enemy's planned attack once it can reach.</summary>
    internal const int TargetWaitPolls = 10;

    private readonly Action<string> _say;
    private (int x, int y, int? sel)? _square;
    private int _polls;
    private bool _done;

    private byte[]? _arrivalGrid;
    private int _targetWait;

    /// <summary>Spoken when the enemy reaches none of the player's units.</summary>
    private const string CantReach = "Can't reach your units.";

    /// <summary>Plan code for a gambit, which carries its item.</summary>
    private const long PlanGambit = 19;

    private static readonly long[] PlanAttacks = new[] { 0L, 3L };

    /// <summary>Threat value with only bit 31 set, which marks no attack.</summary>
    private const uint NoArc = 0x80000000;

    /// <summary>The value threatScan holds once the threat scan has finished.</summary>
    private const long ScanDone = 100;

    internal ThreatReader(Action<string> say) => _say = say;

    internal void Reset()
    {
        _square = null;
        _polls = 0;
        _done = false;
        _arrivalGrid = null;
        _targetWait = 0;
    }

    internal void Update(BattleContext ctx, BattleSnapshot? s)
    {
        if (s is null || s.Phase != Phase.Battle)
        {
            Reset();
            return;
        }

        int? sel = BattleReader.SelectedSlot(ctx.Mem, ctx.Main, ctx.Layout);
        (int x, int y, int? sel) square = (s.CursorX, s.CursorY, sel);

        // Any change of cursor x, y or selected slot counts as a new square, so moving away and
        // back reads the square again.
        if (_square is null || _square.Value != square)
        {
            _square = square;
            _polls = 0;
            _done = false;
            // The range bitmap is captured as it stands on arrival so that a later tick can tell
            // when it has been rewritten for the enemy under the cursor.
            _arrivalGrid = BattleReader.RangeBytes(ctx.Mem, ctx.Main, ctx.Layout, s);
            _targetWait = 0;
        }

        // The pre-increment counts this tick toward settling, so with SettlePolls at 2 a new
        // square is first read on the second tick that sees it.
        if (_done || ++_polls < SettlePolls)
        {
            return;
        }

        IReadOnlyList<BattleUnit> units = BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);
        BattleUnit? mover = null;
        // The loop keeps the last match, so if two units shared the selected slot the later one in
        // the list would be used.
        foreach (BattleUnit u in units)
        {
            if (u.Slot == sel && u.OnMap && u.Team == 0)
            {
                mover = u;
            }
        }

        string? line;

        if (mover is { } m)
        {
            // The threat scan must have finished before its results are read.
            if (ctx.Layout.Scalars.ContainsKey("threatScan"))
            {
                long? scan = BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, "threatScan");
                // Returning without setting _done keeps the square live, and the scan is polled
                // again on the next tick until it reports ScanDone.
                if (scan != ScanDone)
                {
                    return;
                }
            }

            line = ArcLine(ctx, s, units, m);
            _done = true;
        }
        else
        {
            // With no selected player unit, only an enemy of team 1 or 3 on the cursor gives a
            // line; any other square is marked done and stays silent.
            BattleUnit? occupant = BattleReader.UnitAt(units, s.CursorX, s.CursorY);
            if (occupant is not { Team: 1 or 3 })
            {
                _done = true;
                return;
            }

            // Wait until the range bitmap has changed for this enemy, or until the wait runs out.
            byte[]? grid = BattleReader.RangeBytes(ctx.Mem, ctx.Main, ctx.Layout, s);
            // A grid counts as fresh only when both the arrival snapshot and the current read
            // exist and differ; a null on either side leaves the reader waiting until the
            // ReachWaitPolls limit is reached.
            bool fresh = grid is not null && _arrivalGrid is not null && !grid.AsSpan().SequenceEqual(_arrivalGrid);
            if (!fresh && _polls < ReachWaitPolls)
            {
                return;
            }

            line = ReachLine(ctx, s, units, occupant.Value);
            // A null line means the enemy's own square is not yet in range, so the next tick tries
            // again without using up the target wait.
            if (line is null)
            {
                return;
            }

            if (line != CantReach)
            {
                string? wait = WillAttack(ctx, s, units, occupant.Value);
                if (wait is not null)
                {
                    line = $"{line} {wait}.";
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

    /// <summary>The allies a cursored enemy can reach, as a spoken line. <c>null</c> while the enemy's own square is
    /// not in range.</summary>
    internal static string? ReachLine(BattleContext ctx, BattleSnapshot s,
        IReadOnlyList<BattleUnit> units, BattleUnit enemy)
    {
        List<string>? reaches = ReachNames(ctx, s, units, enemy);
        return reaches is null ? null : reaches.Count == 0 ? CantReach
            : "Can reach: " + string.Join(", ", reaches) + ".";
    }

    /// <summary>The names of the allies standing on squares in range. <c>null</c> while the enemy's own square is not
    /// in range.</summary>
    private static List<string>? ReachNames(BattleContext ctx, BattleSnapshot s,
        IReadOnlyList<BattleUnit> units, BattleUnit enemy)
    {
        // Range masks the square's byte to its low two bits; zero or an unreadable square at the
        // enemy's own position means the range data does not yet belong to it.
        if (Range(ctx, s, enemy.X, enemy.Y) is null or 0)
        {
            return null;
        }

        var turn = new List<string>();
        foreach (BattleUnit u in units)
        {
            // Teams 0 and 2 are treated as the player's side for reach, while 1 and 3 are treated
            // as enemies elsewhere.
            if (u.OnMap && u.Team is 0 or 2 && Range(ctx, s, u.X, u.Y) is not (null or 0) &&
                ctx.UnitName(u) is { } name)
            {
                turn.Add(name);
            }
        }

        return turn;
    }

    /// <summary>Whom a cursored enemy's plan will attack, and with what. <c>null</c> while it has no plan on an
    /// ally.</summary>
    internal static string? WillAttack(BattleContext ctx, BattleSnapshot s,
        IReadOnlyList<BattleUnit> units, BattleUnit enemy)
    {
        // The pattern fails on either a missing plan or a target with no name, and both give null.
        if (Plan(ctx, units, enemy) is not (var target, var gambit) || ctx.UnitName(target) is not { } targetName)
        {
            return null;
        }

        if (gambit is not null)
        {
            return ForecastReader.GambitName(ctx, gambit) is { } spell
                ? $"Will attack {targetName} with {spell}" : $"Will attack {targetName}";
        }

        // When figures cannot be settled, the line names the target alone rather than giving
        // partial numbers.
        return string.Join(", ", new[] { "Will attack " + targetName }
            .Concat(PreviewParts(ctx, s, enemy, target) ?? Array.Empty<string>()));
    }

    /// <summary>The cursored enemy's plan and reach as info buffers: the planned attack with its weapon or gambit and
    /// figures, then the allies it can reach.</summary>
    internal static IEnumerable<InfoBuffer> EnemyBuffers(BattleContext ctx, BattleSnapshot s,
        IReadOnlyList<BattleUnit> units, BattleUnit enemy, Func<BattleUnit, string> weapon)
    {
        List<string>? names = ReachNames(ctx, s, units, enemy);
        if (names is null)
        {
            yield break;
        }

        if (Plan(ctx, units, enemy) is (var who, var gambit) && ctx.UnitName(who) is { } foe)
        {
            var head = InfoBuffers.Of("Will attack " + foe, gambit is not null
                ? new[] { ForecastReader.GambitName(ctx, gambit) }
                : new[] { weapon(enemy) }.Concat(PreviewParts(ctx, s, enemy, who) ?? Array.Empty<string>()).ToArray());
            if (head is not null)
            {
                yield return head;
            }
        }

        var buf = names.Count == 0
            ? InfoBuffers.Of(CantReach)
            : InfoBuffers.Of("Can reach", names.ToArray());
        if (buf is not null)
        {
            yield return buf;
        }
    }

    /// <summary>The name of the unit a cursored enemy's plan aims at; <c>null</c> without a plan on an ally.</summary>
    internal static string? Target(BattleContext ctx, IReadOnlyList<BattleUnit> units, BattleUnit enemy) =>
        Plan(ctx, units, enemy) is (var who, _) ? ctx.UnitName(who) : null;

    /// <summary>A cursored enemy's plan resolved to the unit it aims at and, for a gambit, its item.</summary>
    private static (BattleUnit target, int? item)? Plan(BattleContext ctx, IReadOnlyList<BattleUnit> units,
        BattleUnit enemy)
    {
        long? F(string r) => BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, enemy.Slot, r);

        // Only plans 0, 3 and the gambit code name a target worth speaking; a zero or missing arc
        // means the enemy has no attack at all.
        if (F("arc") is null or 0 || F("plan") is not { } plan || !(PlanAttacks.Contains(plan) || plan == PlanGambit)
            || F("planTarget") is not { } target || F("planTargetX") is not { } tx
            || F("planTargetY") is not { } ty
            || BattleReader.SlotOfInventory(ctx.Mem, ctx.Main, ctx.Layout, (ulong)target) is not { } who)
        {
            return null;
        }

        // A gambit whose item field cannot be read is marked -1 so that it stays distinct from a
        // non-gambit, which has null.
        int? item = plan == PlanGambit ? (int?)(F("planItem") ?? -1) : null;
        foreach (BattleUnit u in units)
        {
            // The inventory match alone is not enough, since the target must also stand on the
            // planned square and be on the player's side.
            if (u.Slot == who && u.OnMap && u.Team is 0 or 2 && u.X == tx && u.Y == ty)
            {
                return (u, item);
            }
        }

        return null;
    }

    /// <summary>The expected damage and hit of the enemy's attack on the target, joined. <paramref name="at"/> is the
    /// target's square when it is not where the target stands. <c>null</c> when the figures cannot be settled.</summary>
    internal static string? Preview(BattleContext ctx, BattleSnapshot s, BattleUnit enemy,
        BattleUnit target, (int x, int y)? at = null) => PreviewParts(ctx, s, enemy, target, at) is { } parts
            ? string.Join(", ", parts) : null;

    /// <summary>Preview's figures, unjoined.</summary>
    internal static string[]? PreviewParts(BattleContext ctx, BattleSnapshot s, BattleUnit enemy,
        BattleUnit target, (int x, int y)? at = null)
    {
        if (ctx.Layout.Numbers is not { } r || UnitNumbers.Of(ctx, enemy.Slot) is not { } self
            || UnitNumbers.Of(ctx, target.Slot) is not { } foe)
        {
            return null;
        }

        if (self.Atk is not { } atk || self.Hit is not { } hit || self.As is not { } rounds
            || foe.As is not { } foeRounds || (self.Magic ? foe.Rsl : foe.Prt) is not { } def
            || (self.Magic ? foe.MagicAvo : foe.Avo) is not { } foeAvo)
        {
            return null;
        }

        // Anything the plain figures do not cover refuses rather than guesses.
        if (MayApply(r, self, foe, defending: false) || MayApply(r, foe, self, defending: true)
            || EffectiveAgainst(ctx, r, self, target) is not false || self.Brave
            || self.Flags is not { } flags || (flags & ~r.Int("previewFlags")) != 0)
        {
            return null;
        }

        if (AdjutantBonus.Of(ctx, enemy) is not { } drawn || AdjutantBonus.Of(ctx, target) is not { } mine
            || (self.Magic && mine.Avo != 0))
        {
            return null;
        }
        atk += drawn.Mt;
        hit += drawn.Hit;
        foeAvo += mine.Avo;

        (int x, int y) = at ?? (target.X, target.Y);
        if (BattleReader.Square(ctx.Mem, ctx.Main, ctx.Layout, s, x, y) is not { } square
            || Terrain(ctx, square.Terrain) is not (var ter, var ter2, var res))
        {
            return null;
        }

        // Terrain bonuses are only counted for a target known not to fly.
        if ((ter != 0 || ter2 != 0 || res != 0) && Flier(ctx, r, target) is not false)
        {
            return null;
        }

        // Magic is refused on terrain with resistance or positive avoid, since only physical
        // terrain bonuses are added below.
        if (self.Magic && (res != 0 || ter > 0))
        {
            return null;
        }

        // For example, with doubleGap at 4, attack speed 9 against 5 gives a gap of 4 and the line
        // says twice.
        bool doubled = rounds - foeRounds >= r.Int("doubleGap");
        if (!self.Magic)
        {
            def += ter2;
            foeAvo += ter;
        }

        if (NumberWords.Label(ctx, "mt") is not { } mtLabel || NumberWords.Label(ctx, "hit") is not { } hitLabel)
        {
            return null;
        }

        // Damage has a floor of zero, and hit is clamped to between 0 and hitMax; for example, hit
        // 90 against avoid 30 gives 60.
        return new[] { string.Create(CultureInfo.InvariantCulture, $"{mtLabel} {int.Max(0, atk - def)}{(doubled ? ", twice" : "")}"),
            string.Create(CultureInfo.InvariantCulture, $"{hitLabel} {int.Clamp(hit - foeAvo, 0, r.Int("hitMax"))}") };
    }

    /// <summary>
    /// The defender's abilities that act only when it initiates are skipped, gambit abilities never
    /// count, and a self/foe ability counts only when both sides wield its weapon codes.
    /// </summary>
    private static bool MayApply(NumbersRule r, Numbers self, Numbers foe, bool defending) => self.CombatAbilities.Any(x =>
        !(defending && x.Initiating) && x.C2 != r.Int("c2Gambit")
        && (x.C2 != r.Int("c2SelfFoe") || (Wields(r, self, x.M0) && Wields(r, foe, x.M1))));

    /// <summary>
    /// An unknown weapon type counts as wielding, so such an ability is treated as one that may
    /// apply.
    /// </summary>
    private static bool Wields(NumbersRule r, Numbers u, int code) => u.WeaponType is not int type || (
        code == r.Int("magicWeaponCode")
            ? type == r.Int("typeBlack") || type == r.Int("typeWhite") || type == r.Int("typeDark")
            : type == code);

    /// <summary>Whether any type the weapon is effective against covers the target. <c>null</c> while a type cannot be
    /// looked up.</summary>
    private static bool? EffectiveAgainst(BattleContext ctx, NumbersRule r, Numbers a, BattleUnit target)
    {
        int winning = a.Effective & r.Int("effectiveMask");
        // The types checked run over the length of typeOnFoot, so effective bits beyond that list
        // are never tested.
        for (int type = 0; type < r.List("typeOnFoot").Count; type++)
        {
            if ((winning & (1 << type)) == 0)
            {
                continue;
            }

            bool? wins = IsType(ctx, r, target, type);
            // An unknown type returns at once, so one unreadable table makes the whole result
            // unknown.
            if (wins is not false)
            {
                return wins;
            }
        }

        return false;
    }

    /// <summary>Whether the unit is of the given type: by its person's type flags, by riding for mounted classes, or
    /// by its class's type bits. <c>null</c> when a table cannot be read.</summary>
    private static bool? IsType(BattleContext ctx, NumbersRule r, BattleUnit u, int type)
    {
        BattleTable t = ctx.Layout.Tables["classes"];
        if (u.Class < 0 || u.Class >= t.Count || !t.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong table))
        {
            return null;
        }

        ulong rec = table + (ulong)u.Class * t.Stride;
        long? classType = BattleReader.Read(ctx.Mem, rec + t.Fields["classType"].Offset, t.Fields["classType"].Type);
        long? property = BattleReader.Read(ctx.Mem, rec + t.Fields["property"].Offset, t.Fields["property"].Type);
        if (classType is not { } wears || property is not { } riding)
        {
            return null;
        }

        // A nonzero entry in typePersonBits lets the person's own flags add the type, which is
        // checked before the class bits.
        if (r.List("typePersonBits")[type] is { } bits and not 0)
        {
            BattleTable p = ctx.Layout.Tables["persons"];
            if (u.Person < 0 || u.Person >= p.Count || !p.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong persons)
                || BattleReader.Read(ctx.Mem, persons + (ulong)u.Person * p.Stride + p.Fields["typeFlags"].Offset,
                    p.Fields["typeFlags"].Type) is not { } flags)
            {
                return null;
            }

            if ((flags & bits) != 0)
            {
                return true;
            }
        }

        if ((property & r.Int("classMountedBit")) != 0 && r.List("typeOnFoot")[type] is { } foot and not 0)
        {
            if (BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "riding") is not { } ride)
            {
                return null;
            }

            // A mounted class that is not currently riding takes its type from typeOnFoot: a
            // positive entry means yes, and zero or a negative value means no.
            if ((ride & r.Int("ridingBit")) == 0)
            {
                return foot > 0;
            }
        }

        return (wears & (1L << type)) != 0;
    }

    /// <summary>Whether the unit's class has the flier type bit. <c>null</c> when the class cannot be read.</summary>
    private static bool? Flier(BattleContext ctx, NumbersRule r, BattleUnit u)
    {
        BattleTable t = ctx.Layout.Tables["classes"];
        if (!t.Fields.TryGetValue("classType", out BattleField field) || u.Class < 0 || u.Class >= t.Count
            || !t.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong table)
            || BattleReader.Read(ctx.Mem, table + (ulong)u.Class * t.Stride + field.Offset, field.Type) is not { } wears)
        {
            return null;
        }

        return (wears & r.Int("flierTypeBit")) != 0;
    }

    /// <summary>The terrain's avoidance, defence and resistance bonuses; <c>null</c> when the terrain has no readable
    /// record.</summary>
    private static (int avoid, int def, int res)? Terrain(BattleContext ctx, int terrain)
    {
        BattleTable t = ctx.Layout.Tables["terrainData"];
        if (terrain < 0 || terrain >= t.Count || !t.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong table))
        {
            return null;
        }

        ulong rec = table + (ulong)terrain * t.Stride;
        long? F(string name) => BattleReader.Read(ctx.Mem, rec + t.Fields[name].Offset, t.Fields[name].Type);
        return F("avoid") is { } a && F("defense") is { } d && F("resistance") is { } res
            ? ((int)a, (int)d, (int)res) : null;
    }

    /// <summary>The enemies whose planned attack targets the cursored square the selected unit would move to, as a
    /// spoken line; <c>null</c> when there are none.</summary>
    internal static string? ArcLine(BattleContext ctx, BattleSnapshot s, IReadOnlyList<BattleUnit> units, BattleUnit mover)
    {
        List<(BattleUnit unit, string text, string[]? figures)> hits = Attackers(ctx, s, units, mover);
        return hits.Count == 0 ? null
            : string.Create(CultureInfo.InvariantCulture, $"Attackable by {hits.Count}: {string.Join(". ", hits.Select(a => string.Join(", ", new[] { a.text }.Concat(a.figures ?? Array.Empty<string>()))))}.");
    }

    private static List<(BattleUnit unit, string text, string[]? figures)> Attackers(BattleContext ctx, BattleSnapshot s,
        IReadOnlyList<BattleUnit> units, BattleUnit mover)
    {
        var found = new List<(BattleUnit, string, string[]?)>();
        // No arcs are spoken while the cursor stays on the mover's own square or while the
        // square's range value is anything but 3.
        if ((mover.X, mover.Y) == (s.CursorX, s.CursorY) || Range(ctx, s, s.CursorX, s.CursorY) is not 3)
        {
            return found;
        }

        foreach (BattleUnit u in units)
        {
            if (u.OnMap && u.Team is (1 or 3) &&
                BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "threat") is { } bits
                && bits is not (0 or NoArc)
                && BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "planTargetX") == s.CursorX
                && BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "planTargetY") == s.CursorY)
            {
                string text = string.Join(", ", new[] { ctx.UnitName(u),
                    ctx.ClassName(u), string.Create(CultureInfo.InvariantCulture, $"{u.X + 1}, {u.Y + 1}") }.Where(p => !string.IsNullOrEmpty(p)));
                // Figures are computed with the mover placed on the cursored square, so terrain
                // comes from the destination.
                found.Add((u, text, PreviewParts(ctx, s, u, mover, (s.CursorX, s.CursorY))));
            }
        }

        return found;
    }

    /// <summary>The attackers of the selected unit's cursored square as info buffers: each attacker, its weapon, then
    /// the figures.</summary>
    internal static IEnumerable<InfoBuffer> ArcBuffers(BattleContext ctx, BattleSnapshot s,
        IReadOnlyList<BattleUnit> units, Func<BattleUnit, string> weapon)
    {
        if (s.Phase != Phase.Battle ||
            BattleReader.SelectedSlot(ctx.Mem, ctx.Main, ctx.Layout) is not { } sel)
        {
            yield break;
        }

        // This mirrors the threat scan wait in Update, so buffers stay empty until the scan has
        // finished.
        if (ctx.Layout.Scalars.ContainsKey("threatScan") &&
            BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, "threatScan") is not ScanDone)
        {
            yield break;
        }

        foreach (BattleUnit u in units)
        {
            if (u.Slot == sel && u.OnMap && u.Team == 0)
            {
                foreach ((BattleUnit unit, string text, string[]? figures) in Attackers(ctx, s, units, u))
                {
                    var line = InfoBuffers.Of(text, new[] { weapon(unit) }.Concat(figures ?? Array.Empty<string>()).ToArray());
                    if (line is not null)
                    {
                        yield return line;
                    }
                }
            }
        }
    }

    private static int? Range(BattleContext ctx, BattleSnapshot s, int x, int y) =>
        BattleReader.Square(ctx.Mem, ctx.Main, ctx.Layout, s, x, y) is { } sq ? sq.Range & 3 : null;
}
