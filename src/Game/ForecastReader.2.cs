/*
 * Watches the battle forecast and speaks a one-line summary only when the attacker, defender, heal
 * amount or attacker item changes. It also builds a per-unit info panel from the same memory
 * values. Both paths read each side's position, HP, damage, hit, crit and strike count from
 * layout-named fields, find the units on those squares, and pick one of three forms: a support
 * gambit on an ally, a healing spell with a positive heal, or a two-sided attack exchange. Update
 * keeps the last spoken forecast, the item whose gambit description was spoken, and a short wait
 * for a support gambit's area between calls.
 */
using System.Globalization;

namespace FE3HAccess.Game;

/// Speaks the battle forecast when it changes and builds its info panel. Healing uses a two-person
/// layout because its second HP bar is not a counter-attack.
internal sealed class ForecastReader
{
    /// <summary>
    /// How many Update calls a support gambit line is held back while its area is unreadable: calls
    /// one to four return early, and the fifth speaks even without the area.
    /// </summary>
    internal const int AreaPolls = 5;
    private readonly Action<string> _say;
    /// <summary>
    /// Attacker, defender, heal and attacker item last acted on; Update returns early while the new
    /// reading equals it, so one forecast is spoken once.
    /// </summary>
    private (ForecastSide, ForecastSide, int, int?)? _last;
    /// <summary>
    /// Item of the last spoken line; the gambit description is spoken only when the item differs,
    /// so retargeting with the same gambit skips it.
    /// </summary>
    private int? _described;
    private int _areaWaits;
    /// <summary>
    /// Forecast the wait counter belongs to; kept apart from _last because a waiting forecast has
    /// not been spoken yet.
    /// </summary>
    private (ForecastSide, ForecastSide, int, int?)? _waitingFor;

    internal ForecastReader(Action<string> say) => _say = say;

    internal void Reset() { _last = null; _described = null; _areaWaits = 0; _waitingFor = null; }

    /// <summary>
    /// The forecast counts as shown when any widget's class is one of the layout's forecast
    /// classes.
    /// </summary>
    internal static bool Shown(BattleLayout l, IReadOnlyList<UiWidget> widgets) =>
        widgets.Any(w => l.ForecastClasses.Contains(w.Class));

    internal void Update(BattleContext ctx, BattleSnapshot s, IReadOnlyList<UiWidget> widgets)
    {
        // A hidden forecast or missing snapshot clears all state, so the next forecast is spoken
        // fresh.
        if (s == null || !Shown(ctx.Layout, widgets)) { Reset(); return; }
        // An unreadable side returns without Reset, so the remembered state survives a partial
        // read.
        if (Side(ctx, "atk") is not { } atk || Side(ctx, "def") is not { } def) return;
        // An unreadable heal becomes 0, which rules out the heal form.
        int heal = (int)(BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "defHeal") ?? 0);
        int? item = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "atkItem") is { } i ? (int)i : null;
        if (_last == (atk, def, heal, item)) return;
        // Restart the wait for the gambit area whenever the forecast changes.
        if (_waitingFor != (atk, def, heal, item))
        {
            _waitingFor = (atk, def, heal, item);
            _areaWaits = 0;
        }
        // Waiting applies only when the layout defines a gambit area and the forecast is a support
        // gambit whose squares cannot yet be read.
        if (ctx.Layout.GambitArea != null && WaitsForArea(ctx, atk, def, item) && ++_areaWaits < AreaPolls)
            return;
        _areaWaits = 0;
        // Set before the text is known, so if Line returns null because a unit is unnamed, the
        // same forecast is not retried until it changes.
        _last = (atk, def, heal, item);
        string text = Line(ctx, atk, def, heal, item, describe: item != _described);
        if (text == null) return;
        _say(text);
        _described = item;
    }

    /// <summary>
    /// Stateless counterpart of Update; returns null when the forecast is hidden, a side is
    /// unreadable, or either unit is missing or unnamed.
    /// </summary>
    internal static Panel Panel(BattleContext ctx, MenuContext mc, IReadOnlyList<UiWidget> widgets)
    {
        if (!Shown(ctx.Layout, widgets)
            || Side(ctx, "atk") is not { } atk || Side(ctx, "def") is not { } def) return null;
        IReadOnlyList<BattleUnit> units = BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);
        if (BattleReader.UnitAt(units, atk.X, atk.Y) is not { } a
            || BattleReader.UnitAt(units, def.X, def.Y) is not { } b
            || ctx.UnitName(a) is not { } an || ctx.UnitName(b) is not { } dn) return null;
        int heal = (int)(BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "defHeal") ?? 0);
        int? atkItem = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "atkItem") is { } ai ? (int)ai : null;
        int? defItem = BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "defItem") is { } di ? (int)di : null;
        // The key includes both squares and both items, so a new target or weapon gives a distinct
        // panel.
        string key = FormattableString.Invariant($"forecast:{atk.X},{atk.Y}>{def.X},{def.Y}:{atkItem}:{defItem}");
        // In the support form the target only shows HP, since a support gambit does no damage.
        if (SupportGambit(ctx, atkItem, a, b))
            return InfoBuffers.PanelOf(key + ":support",
                InfoBuffers.Of(an, Gambit(ctx, a, atkItem), Affects(ctx, units, a, b, def), GambitDescription(ctx, atkItem)),
                InfoBuffers.Of(dn, FormattableString.Invariant($"HP {def.Hp} of {Math.Max(ctx.MaxHp(b, null), def.Hp)}")));
        if (heal > 0 && HealingSpell(ctx, atkItem))
        {
            // If the read maximum is below current HP, current HP is used, so HP 32 with a read
            // max of 30 shows "HP 32 of 32".
            int max = Math.Max(ctx.MaxHp(b, null), def.Hp);
            string word = (ctx.Layout.Texts.TryGetValue("heal", out MsgRef ref_) ? ctx.Msg(ref_) : null) ?? "Heal";
            return InfoBuffers.PanelOf(key + ":heal",
                InfoBuffers.Of(an, FormattableString.Invariant($"{word} {heal}"), Weapon(ctx, mc, a, atkItem)),
                InfoBuffers.Of(dn, FormattableString.Invariant($"HP {def.Hp} of {max}, after {Math.Min(max, def.Hp + heal)}")));
        }
        // Only the attacker lists the gambit description; the defender's weapon comes from the
        // defender's own item.
        return InfoBuffers.PanelOf(key,
            InfoBuffers.Of(an, SideItems(atk, def, ctx.BarsWords(a)).Append(Weapon(ctx, mc, a, atkItem))
                .Append(GambitDescription(ctx, atkItem)).ToArray()),
            InfoBuffers.Of(dn, SideItems(def, atk, ctx.BarsWords(b)).Append(Weapon(ctx, mc, b, defItem)).ToArray()));
    }
    private static IEnumerable<string> SideItems(ForecastSide me, ForecastSide them, string bars = null)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Remaining HP assumes every enemy strike lands at full damage, floored at 0: HP 25
        // against damage 9 three times gives 25 - 27, shown as 0.
        yield return FormattableString.Invariant($"HP {me.Hp}, after {Math.Max(0, me.Hp - them.Mt * them.Count)}");
        if (bars != null) yield return bars;
        // A count of zero or less means this side cannot strike back, so damage, hit and crit are
        // left out.
        if (me.Count <= 0) { yield return "No counter"; yield break; }
        // One strike adds nothing, two reads ", twice", and any other count reads ", N times".
        string times = me.Count switch { 1 => "", 2 => ", twice", _ => FormattableString.Invariant($", {me.Count} times") };
        yield return FormattableString.Invariant($"Damage {me.Mt}{times}");
        yield return FormattableString.Invariant($"Hit {me.Hit}");
        yield return FormattableString.Invariant($"Crit {me.Crit}");
    }

    /// <summary>
    /// Gambit items name the gambit with its remaining uses; other items take their name from
    /// ItemBox; no item gives null.
    /// </summary>
    private static string Weapon(BattleContext ctx, MenuContext mc, BattleUnit unit, int? item)
        => item is not { } i ? null : GambitName(ctx, i) == null ? ItemBox.Name(mc, i) : Gambit(ctx, unit, i);

    private static ForecastSide Side(BattleContext ctx, string p)
    {
        // Field names join the side prefix to a suffix, for example "atk" and "Hp" read "atkHp".
        long? V(string n) => BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, p + n);
        long? x = V("X"), y = V("Y"), hp = V("Hp"), mt = V("Mt"), hit = V("Hit"), crit = V("Crit"), count = V("Count");
        // A side exists only when all seven fields read.
        return x == null || y == null || hp == null || mt == null || hit == null || crit == null || count == null
            ? null
            : new ForecastSide((int)x, (int)y, (int)hp, (int)mt, (int)hit, (int)crit, (int)count);
    }

    /// <summary>The forecast for an attacker, target, and optional item. Null unless both units are named.</summary>
    internal static string Line(BattleContext ctx, ForecastSide atk, ForecastSide def,
        int heal = 0, int? item = null, bool describe = false)
    {
        IReadOnlyList<BattleUnit> units = BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);
        BattleUnit? a = BattleReader.UnitAt(units, atk.X, atk.Y);
        string an = a is { } au ? ctx.UnitName(au) : null;
        BattleUnit? b = BattleReader.UnitAt(units, def.X, def.Y);
        string dn = b is { } bu ? ctx.UnitName(bu) : null;
        // Null when either square has no unit or the unit has no name.
        if (an == null || dn == null) return null;
        // The heal form is checked before the support form; a non-null dn means b had a value.
        if (heal > 0 && HealingSpell(ctx, item)) return HealLine(ctx, b.Value, dn, def.Hp, heal);
        // Squares are spoken one-based: square 0, 4 reads "1, 5".
        string address = FormattableString.Invariant($"{dn}, {def.X + 1}, {def.Y + 1}");
        if (SupportGambit(ctx, item, a, b))
            return MenuView.Join(address, Gambit(ctx, a, item), Affects(ctx, units, a.Value, b.Value, def),
                describe ? GambitDescription(ctx, item) : null);
        return MenuView.Join(address, Gambit(ctx, a, item), SideText(an, atk, def, ctx.BarsWords(a.Value)), SideText(dn, def, atk, ctx.BarsWords(b.Value)));
    }

    /// <summary>Whether the item is a spell whose magic-table effect is one of the healing effects.</summary>
    internal static bool HealingSpell(BattleContext ctx, int? item)
    {
        // The spell's row is item minus spellFrom and must lie inside the magic table, whose base
        // must resolve: item 105 with spellFrom 100 reads row 5 at base + 5 × stride + the effect
        // field's offset.
        if (item is not { } i || ctx.Layout.Numbers is not { } rule || i < rule.Int("spellFrom")
            || !ctx.Layout.Tables.TryGetValue("magic", out BattleTable magic)
                || i - rule.Int("spellFrom") >= magic.Count
                || !magic.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong table)) return false;
        BattleField effect = magic.Fields["effect"];
        return BattleReader.Read(ctx.Mem, table + ((ulong)(i - rule.Int("spellFrom")) * magic.Stride) + effect.Offset, effect.Type)
                is { } e && rule.In("healEffects", (int)e);
    }
    /// <summary>
    /// Maps an item in the range gambitFrom up to gambitFrom + gambitCount to its zero-based gambit
    /// index; anything else gives null.
    /// </summary>
    private static int? GambitOf(BattleContext ctx, int? item) => item is { } i && ctx.Layout.Numbers is { } r
        && i >= r.Int("gambitFrom") && i < r.Int("gambitFrom") + r.Int("gambitCount") ? i - r.Int("gambitFrom") : null;
    /// <summary>
    /// The gambit's name text is the gambit base text reference advanced by the gambit index;
    /// GambitDescription below treats an empty or "-" text as no description.
    /// </summary>
    internal static string GambitName(BattleContext ctx, int? item)
        => GambitOf(ctx, item) is { } g && ctx.Layout.Texts.TryGetValue("gambit", out MsgRef refs)
            ? ctx.Msg(refs.Plus(g)) : null;
    /// <summary>The gambit's description, or null when it has none.</summary>
    internal static string GambitDescription(BattleContext ctx, int? item)
        => GambitOf(ctx, item) is { } g && ctx.Layout.Texts.TryGetValue("gambitDescription", out MsgRef refs)
            && ctx.Msg(refs.Plus(g)) is { Length: > 0 } s && s != "-" ? s : null;
    /// <summary>
    /// A gambit is support when both units exist, are on the same side, and the gambit table row's
    /// mt field reads exactly 0.
    /// </summary>
    internal static bool SupportGambit(BattleContext ctx, int? item, BattleUnit? user, BattleUnit? target)
        => GambitOf(ctx, item) is { } gambit && user is { } a && target is { } b
            && SameSide(a, b) && ctx.Layout.Tables.TryGetValue("gambits", out BattleTable table)
            && gambit < table.Count && table.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong address)
            && BattleReader.Read(ctx.Mem, address + ((ulong)gambit * table.Stride) + table.Fields["mt"].Offset,
                table.Fields["mt"].Type) is { } mt
            && mt == 0;

    /// <summary>
    /// Any team matches itself, and teams 0 and 2 also count as one side.
    /// </summary>
    private static bool SameSide(BattleUnit a, BattleUnit b) =>
        a.Team == b.Team || ((a.Team is 0 or 2) && (b.Team is 0 or 2));
    /// <summary>A support gambit waits until its area around the target square can be read.</summary>
    private static bool WaitsForArea(BattleContext ctx, ForecastSide atk, ForecastSide def, int? item)
    {
        // Non-gambit items never wait, which skips the unit read.
        if (GambitOf(ctx, item) == null) return false;
        IReadOnlyList<BattleUnit> units = BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);
        return SupportGambit(ctx, item, BattleReader.UnitAt(units, atk.X, atk.Y), BattleReader.UnitAt(units, def.X, def.Y))
            && GambitArea.Squares(ctx, def.X, def.Y) == null;
    }
    /// <summary>Names the allied units inside the gambit's area, starting with the target square.</summary>
    private static string Affects(BattleContext ctx, IReadOnlyList<BattleUnit> units,
        BattleUnit user, BattleUnit target, ForecastSide def)
    {
        if (GambitArea.Squares(ctx, def.X, def.Y) is not { } squares) return null;
        List<string> names = [];
        HashSet<int> seen = [];
        // The target square comes first so the target is named first; tracking slots keeps a unit
        // that is also inside the area from being named twice.
        foreach ((int x, int y) in squares.Prepend((def.X, def.Y)))
        {
            // Only units on the user's side are listed.
            if (BattleReader.UnitAt(units, x, y) is not { } unit || !SameSide(user, unit) || !seen.Add(unit.Slot)) continue;
            if (ctx.UnitName(unit) is { } name) names.Add(name);
        }
        return names.Count == 0 ? null : "Affects " + MenuView.And(names);
    }

    private static string Gambit(BattleContext ctx, BattleUnit? attacker, int? item)
    {
        if (GambitName(ctx, item) is not { } name) return null;
        // Uses are added only when the units table has a gambitUses field and the value reads.
        string uses = attacker is { } unit
            && ctx.Layout.Tables["units"].Fields.ContainsKey("gambitUses")
            && BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, unit.Slot, "gambitUses") is { } count
                ? ItemBox.Uses(null, (int)count) : null;
        return uses != null ? name + ", " + uses : name;
    }
    private static string HealLine(BattleContext ctx, BattleUnit target, string name, int hp, int heal)
    {
        CultureInfo box = CultureInfo.InvariantCulture;
        int max = Math.Max(ctx.MaxHp(target, null), hp);
        string word = (ctx.Layout.Texts.TryGetValue("heal", out MsgRef ref_) ? ctx.Msg(ref_) : null) ?? "Heal";
        // The name leads the line and repeats before the HP figures, which are capped at the
        // maximum as in the heal panel.
        return MenuView.Join(name, FormattableString.Invariant($"{word} {heal}"),
            FormattableString.Invariant($"{name}: HP {hp} of {max}, after {Math.Min(max, hp + heal)}"));
    }

    /// <summary>
    /// Same figures as SideItems, joined into one line that starts with the unit's name.
    /// </summary>
    private static string SideText(string name, ForecastSide me, ForecastSide them, string bars = null)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        int after = Math.Max(0, me.Hp - them.Mt * them.Count);
        string times = me.Count switch { 1 => "", 2 => ", twice", _ => FormattableString.Invariant($", {me.Count} times") };
        string text = MenuView.Join(FormattableString.Invariant($"{name}: HP {me.Hp}, after {after}"), bars);
        return me.Count <= 0 ? MenuView.Join(text, "No counter")
            : MenuView.Join(text, FormattableString.Invariant($"Damage {me.Mt}{times}"),
                FormattableString.Invariant($"Hit {me.Hit}"), FormattableString.Invariant($"Crit {me.Crit}"));
    }
}
