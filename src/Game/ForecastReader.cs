using System.Linq;

namespace FE3HAccess.Game;

/// The battle forecast, spoken as it changes and read as a panel of items.
internal sealed class ForecastReader
{
    /// Polls to wait for a support gambit's area to fill before speaking.
    internal const int AreaPolls = 5;

    private readonly System.Action<string> _say;
    /// <summary>
    /// The last pair, healing and item spoken; an unchanged key stays silent.
    /// </summary>
    private (ForecastSide Atk, ForecastSide Def, int Heal, int? Item)? _last;
    /// <summary>
    /// The item whose gambit description was last spoken; null describes nothing.
    /// </summary>
    private int? _described;
    private int _areaWaits;
    private (ForecastSide Atk, ForecastSide Def, int Heal, int? Item)? _waitingFor;

    internal ForecastReader(System.Action<string> say) { _say = say; }

    internal void Reset()
    {
        _last = null;
        _described = null;
        _areaWaits = 0;
        _waitingFor = null;
    }

    /// The forecast is up: a widget bearing one of its classes.
    internal static bool Shown(BattleLayout l, System.Collections.Generic.IReadOnlyList<UiWidget> widgets)
    {
        return widgets.Any(w => l.ForecastClasses.Contains(w.Class));
    }

    /// Says the forecast when it opens and whenever the pair, the healing or the item changes.
    /// A column just opening on the last pair stays silent, and a support gambit's area that
    /// is not readable yet is waited for a few polls.
    internal void Update(
        BattleContext ctx, BattleSnapshot? s, System.Collections.Generic.IReadOnlyList<UiWidget> widgets)
    {
        // Resetting when the forecast closes makes the next opening speak even for the same pair.
        if (s == null || !Shown(ctx.Layout, widgets)) { Reset(); return; }
        var atk = Side(ctx, "atk");
        var def = Side(ctx, "def");
        // A side with a missing figure leaves all state alone rather than resetting, so a
        // half-read column does not make the forecast speak again.
        if (atk == null || def == null) return;
        // With no healing figure, the value is 0, which rules out the healing branch.
        int heal = (int)(BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "defHeal") ?? 0);
        int? item = (int?)BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "atkItem");
        var key = (atk, def, heal, item);
        if (_last == key) return;
        // A column just opening on the same pair is ignored without touching `_last`. Once its
        // figures fill in and match the previous pair, the next poll still finds `_last` equal and
        // stays silent.
        if (_last is { } p && Starting(atk, p.Atk) && Starting(def, p.Def)) return;
        // The wait counter belongs to one key, so any change in pair, healing or item restarts the
        // count.
        if (_waitingFor != key) { _waitingFor = key; _areaWaits = 0; }
        if (ctx.Layout.GambitArea != null && WaitsForArea(ctx, atk, def, item))
            if (++_areaWaits < AreaPolls) return;     // the area may still be coming
        _areaWaits = 0;
        // `_last` is set even when `Line` yields null, so an unnamed pair is not retried until
        // something in the key changes.
        _last = key;
        // The gambit description is spoken only when the item differs from the one last described.
        // `_described` moves only when a line is actually spoken.
        if (Line(ctx, atk, def, heal, item, describe: item != _described) is { } line)
        {
            _say(line);
            _described = item;
        }
    }

    /// Whether a column has just opened on the same pair: no hit or crit yet, the same square
    /// and might as before, and the earlier column had figures or no counter.
    private static bool Starting(ForecastSide now, ForecastSide was) =>
        now.Hit == 0 && now.Crit == 0 && now.X == was.X && now.Y == was.Y && now.Mt == was.Mt
        && (was.Hit != 0 || was.Crit != 0 || was.Count == 0);

    /// The forecast as a panel: each side's figures and weapon, or a support gambit's or a
    /// healing spell's own items. Null when nothing is showing, or no named unit stands on a
    /// side's square.
    internal static Panel? Panel(
        BattleContext ctx, MenuContext mc,
        System.Collections.Generic.IReadOnlyList<UiWidget> widgets)
    {
        if (!Shown(ctx.Layout, widgets)) return null;
        var atk = Side(ctx, "atk");
        var def = Side(ctx, "def");
        if (atk == null || def == null) return null;
        var units = BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);
        // The result is null unless both squares hold a unit and both units have names.
        if (BattleReader.UnitAt(units, atk.X, atk.Y) is not { } attacker ||
            BattleReader.UnitAt(units, def.X, def.Y) is not { } target
            || ctx.UnitName(attacker) is not { } atkName || ctx.UnitName(target) is not { } defName)
            return null;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        int heal = (int)(BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "defHeal") ?? 0);
        int? item = (int?)BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "atkItem");
        int? defItem = (int?)BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "defItem");
        // The panel's identity: both squares and both sides' items.
        string Signature() => string.Create(
            inv, $"forecast:{atk.X},{atk.Y}>{def.X},{def.Y}:{item}:{defItem}");
        if (SupportGambit(ctx, item, attacker, target))
        {
            // The suffix keeps a support panel apart from a combat panel on the same squares and
            // items.
            string identity = Signature() + ":support";
            return InfoBuffers.PanelOf(identity,
                InfoBuffers.Of(atkName, Gambit(ctx, attacker, item), Boost(ctx, units, item),
                    Affects(ctx, units, attacker, target, def),
                    GambitDescription(ctx, item)),
                InfoBuffers.Of(defName, $"HP {def.Hp} of {System.Math.Max(ctx.MaxHp(target), def.Hp)}"));
        }
        if (heal > 0 && HealingSpell(ctx, item))
        {
            // The same cap applies as on the spoken heal line.
            int maxHp = System.Math.Max(ctx.MaxHp(target), def.Hp);
            string verb = (ctx.Layout.Texts.TryGetValue("heal", out var label) ? ctx.Msg(label) : null)
                ?? "Heal";
            string healIdentity = Signature() + ":heal";
            return InfoBuffers.PanelOf(healIdentity,
                InfoBuffers.Of(atkName, $"{verb} {heal}", Weapon(ctx, mc, attacker, item)),
                InfoBuffers.Of(defName,
                    $"HP {def.Hp} of {maxHp}, after {System.Math.Min(maxHp, def.Hp + heal)}"));
        }
        return InfoBuffers.PanelOf(Signature(),
            InfoBuffers.Of(atkName,
                SideItems(atk, def, ctx.BarsWords(attacker))
                    .Append(Weapon(ctx, mc, attacker, item))
                    .Append(Boost(ctx, units, item))
                    .Append(GambitDescription(ctx, item)).ToArray()),
            InfoBuffers.Of(defName,
                SideItems(def, atk, ctx.BarsWords(target)).Append(Weapon(ctx, mc, target, defItem)).ToArray()));
    }

    /// One side of the panel: its HP before and after the exchange, the bars' words, and its
    /// damage, hit and crit, or "No counter".
    private static System.Collections.Generic.IEnumerable<string> SideItems(
        ForecastSide me, ForecastSide them, string bars = null)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Every strike is counted as landing, whatever the hit and crit. For HP 30 against Mt 12
        // twice, the result is 6; three times gives 0, not -6.
        yield return $"HP {me.Hp}, after {System.Math.Max(0, me.Hp - them.Mt * them.Count)}";
        if (bars != null) yield return bars;
        // A count of zero or less drops the damage, hit and crit figures.
        if (me.Count <= 0) { yield return "No counter"; yield break; }
        string times = me.Count switch
        {
            1 => "",
            2 => ", twice",
            _ => $", {me.Count} times",
        };
        yield return $"Damage {me.Mt}{times}";
        yield return $"Hit {me.Hit}";
        yield return $"Crit {me.Crit}";
    }

    /// The weapon a panel side would attack with, or null for an empty slot: a support gambit
    /// as `Gambit` names it, anything else by its item name.
    private static string Weapon(
        BattleContext ctx, MenuContext mc, BattleUnit unit, int? item) =>
        item is { } slot
            ? GambitName(ctx, slot) == null
                ? ItemBox.Name(mc, slot)
                : Gambit(ctx, unit, slot)
            : null;

    /// One side of the column, or null while any of its figures is missing.
    private static ForecastSide Side(BattleContext ctx, string p)
    {
        // The column's fields are keyed by side prefix plus figure, e.g. "atkHp".
        long? V(string n) => BattleReader.Scalar(ctx.Mem, ctx.Main, ctx.Layout, p + n);
        if (V("X") is not { } x || V("Y") is not { } y || V("Hp") is not { } hp
            || V("Mt") is not { } mt || V("Hit") is not { } hit || V("Crit") is not { } crit
            || V("Count") is not { } count) return null;
        return new ForecastSide((int)x, (int)y, (int)hp, (int)mt, (int)hit, (int)crit, (int)count);
    }

    /// "Huey, 14, 10. Gordin: HP 49, after 40. Damage 9, twice. Hit 85. Crit 0. Huey: HP 39,
    /// after 22. No counter." — null when no named unit stands where a side says it is.
    /// `heal` is the staff's healing, `item` the slot of what the attacker holds; `describe`
    /// speaks a support gambit's description.
    internal static string Line(
        BattleContext ctx, ForecastSide atk, ForecastSide def,
        int heal = 0, int? item = null, bool describe = false)
    {
        var units = BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);
        var attacker = BattleReader.UnitAt(units, atk.X, atk.Y);
        string atkName = attacker is { } a ? ctx.UnitName(a) : null;
        var target = BattleReader.UnitAt(units, def.X, def.Y);
        string defName = target is { } d ? ctx.UnitName(d) : null;
        if (atkName == null || defName == null) return null;
        // The target's name and square, counted from one.
        string targetWhere = $"{defName}, {def.X + 1}, {def.Y + 1}";
        // A dance forecast is this word and the target, nothing else.
        if (BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, "atkDance") == 1
            && ctx.Layout.Texts.TryGetValue("danceWord", out var word) &&
            ctx.Msg(word) is { } dance)
            return MenuView.Join([targetWhere, dance]);
        // `target` is non-null here because `defName` was found.
        if (heal > 0 && HealingSpell(ctx, item)) return HealLine(ctx, target.Value, defName, def.Hp, heal);
        // A spell with no might and no hit, cast on one's own side, is named rather than fought.
        if (atk.Mt == 0 && atk.Hit == 0
            && attacker is { } caster && target is { } other && SameSide(caster, other)
            && ActionItem.SpellName(ctx, item) is { } spell)
            return MenuView.Join([targetWhere, spell]);
        // A support gambit fights nobody: its name, boosts and who it affects.
        if (SupportGambit(ctx, item, attacker, target))
            return MenuView.Join([
                targetWhere,
                Gambit(ctx, attacker, item), Boost(ctx, units, item), Affects(ctx, units, attacker.Value, target.Value, def),
                describe ? GambitDescription(ctx, item) : null
            ]);
        return MenuView.Join([
            targetWhere,
            Gambit(ctx, attacker, item), Boost(ctx, units, item),
            SideText(atkName, atk, def, ctx.BarsWords(attacker.Value)),
            SideText(defName, def, atk, ctx.BarsWords(target.Value))
        ]);
    }

    /// Whether `item` is a spell whose `effect` is one of the healing kinds.
    internal static bool HealingSpell(BattleContext ctx, int? item)
    {
        if (item is not { } i) return false;
        var n = ctx.Layout.Numbers;
        // The slot must fall inside the magic table. A slot below `spellFrom`, or at least
        // `spellFrom` plus the table's count, is not a healing spell.
        if (n == null || i < n.Int("spellFrom")
            || !ctx.Layout.Tables.TryGetValue("magic", out var magic)
            || i - n.Int("spellFrom") >= magic.Count
            || !magic.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong mBase)) return false;
        var field = magic.Fields["effect"];
        // The row is base plus index times stride, plus the field's offset. Index 3 with stride 32
        // reads 96 bytes past the base.
        long? effect = BattleReader.Read(
            ctx.Mem, mBase + (ulong)(i - n.Int("spellFrom")) * magic.Stride + field.Offset, field.Type);
        return effect is long e && n.In("healEffects", (int)e);
    }

    /// The slot's position among the support gambits, or null for another weapon.
    private static int? GambitOf(BattleContext ctx, int? item)
    {
        var n = ctx.Layout.Numbers;
        // This is a half-open range. With `gambitFrom` 100 and `gambitCount` 10, slot 105 gives 5
        // and slot 110 gives null.
        return item is { } i && n != null
            && i >= n.Int("gambitFrom") && i < n.Int("gambitFrom") + n.Int("gambitCount")
            ? i - n.Int("gambitFrom")
            : null;
    }

    /// A support gambit's name, or null for another weapon.
    internal static string GambitName(BattleContext ctx, int? item)
    {
        return GambitOf(ctx, item) is not { } g || !ctx.Layout.Texts.TryGetValue("gambit", out var label) ? null
            : ctx.Msg(label.Plus(g));
    }

    /// A support gambit's own description, or null for another weapon and for rows with no
    /// description or just "-".
    internal static string GambitDescription(BattleContext ctx, int? item)
    {
        return GambitOf(ctx, item) is not { } g || !ctx.Layout.Texts.TryGetValue("gambitDescription", out var label)
            || ctx.Msg(label.Plus(g)) is not { Length: > 0 } text || text == "-" ? null : text;
    }

    /// Whether the slot holds a gambit whose `mt` is 0, used by one unit on another of its
    /// own side.
    internal static bool SupportGambit(
        BattleContext ctx, int? item, BattleUnit? user, BattleUnit? target)
    {
        if (GambitOf(ctx, item) is not { } gambit || user is not { } u || target is not { } t
            || !SameSide(u, t) || !ctx.Layout.Tables.TryGetValue("gambits", out var table)
            || gambit >= table.Count
            || !table.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong gBase)) return false;
        var field = table.Fields["mt"];
        // Only an exact 0 counts as support. A failed read or any other might makes the gambit a
        // fight.
        return BattleReader.Read(ctx.Mem, gBase + (ulong)gambit * table.Stride + field.Offset,
            field.Type) is 0L;
    }

    /// <summary>
    /// Teams 0 and 2 count as one side; any other team matches only itself.
    /// </summary>
    private static bool SameSide(BattleUnit a, BattleUnit b) =>
        a.Team == b.Team || (a.Team is BattleReader.TeamPlayer or BattleReader.TeamAlly && b.Team is BattleReader.TeamPlayer or BattleReader.TeamAlly);

    /// Whether this pair is a support gambit whose area has no squares to name yet.
    private static bool WaitsForArea(
        BattleContext ctx, ForecastSide atk, ForecastSide def, int? item)
    {
        // Anything other than a gambit is settled here without reading the units.
        if (GambitOf(ctx, item) == null) return false;
        var units = BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);
        return SupportGambit(ctx, item, BattleReader.UnitAt(units, atk.X, atk.Y),
                   BattleReader.UnitAt(units, def.X, def.Y))
               && GambitArea.Squares(ctx, def.X, def.Y) == null;
    }

    /// A support gambit's area: the user's side standing in it, the target's square first,
    /// each unit once. Null where there is no area or no one in it.
    private static string Affects(
        BattleContext ctx, System.Collections.Generic.IReadOnlyList<BattleUnit> units,
        BattleUnit user, BattleUnit target, ForecastSide def)
    {
        if (GambitArea.Squares(ctx, def.X, def.Y) is not { } squares) return null;
        var names = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.HashSet<int>();  // slots: two squares can be one unit
        // The target's square is put first so its unit is named first, even when the area lists
        // that square too.
        foreach (var (x, y) in squares.Prepend((def.X, def.Y)))
        {
            if (BattleReader.UnitAt(units, x, y) is { } u && SameSide(user, u)
                && seen.Add(u.Slot)
                && ctx.UnitName(u) is { } name)
                names.Add(name);
        }
        return names.Count == 0 ? null : "Affects " + MenuView.And(names);
    }

    /// The support gambit's boost: its label and the names of the units whose inventories the
    /// three boost entries point at, comma separated; null when nobody is found or the label
    /// isn't there.
    private static string Boost(BattleContext ctx,
        System.Collections.Generic.IReadOnlyList<BattleUnit> units, int? item)
    {
        if (GambitOf(ctx, item) == null || !ctx.Layout.Texts.TryGetValue("gambitBoost", out var label)
            || ctx.Msg(label) is not { } text) return null;
        var names = new System.Collections.Generic.List<string>();
        foreach (var key in new[] { "boost1", "boost2", "boost3" })
        {
            // A zero or unreadable boost entry is skipped, as is one whose inventory maps to no
            // slot.
            if (BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, key) is not { } addr || addr == 0L)
                continue;
            if (BattleReader.SlotOfInventory(ctx.Mem, ctx.Main, ctx.Layout, (ulong)addr)
                is not { } slot) continue;
            foreach (var u in units)
                if (u.Slot == slot && ctx.UnitName(u) is { } name) { names.Add(name); break; }
        }
        return names.Count == 0 ? null : $"{text}: " + string.Join(", ", names);
    }

    /// A support gambit's name with the user's uses left, or null for another weapon.
    private static string Gambit(BattleContext ctx, BattleUnit? attacker, int? item)
    {
        if (GambitName(ctx, item) is not { } name) return null;
        // The uses, where the units table has them.
        string uses = attacker is { } u && ctx.Layout.Tables["units"].Fields.ContainsKey("gambitUses")
            && BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "gambitUses") is { } n
            ? ItemBox.Uses(null, (int)n)
            : null;
        return uses == null ? name : $"{name}, {uses}";
    }

    /// A healing staff's forecast line: the target, the healing, and the target's HP with
    /// what it will be after, capped at its maximum.
    private static string HealLine(
        BattleContext ctx, BattleUnit target, string name, int hp, int heal)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The maximum is at least the current HP. With max 40, HP 35 and healing 10, this reads
        // "after 40".
        int maxHp = System.Math.Max(ctx.MaxHp(target), hp);
        string verb = (ctx.Layout.Texts.TryGetValue("heal", out var label) ? ctx.Msg(label) : null)
            ?? "Heal";
        return MenuView.Join([
            name,
            string.Create(inv, $"{verb} {heal}"),
            string.Create(inv, $"{name}: HP {hp} of {maxHp}, after {System.Math.Min(maxHp, hp + heal)}")
        ]);
    }

    /// One side's sentence: its HP before and after the exchange, the bars' words, and its
    /// damage, hit and crit, or "No counter".
    private static string SideText(string name, ForecastSide me, ForecastSide them,
        string bars = null)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The same rule as the panel: HP 30 against Mt 12 three times reads "after 0".
        int after = System.Math.Max(0, me.Hp - them.Mt * them.Count);
        string head = MenuView.Join([
            name + string.Create(inv, $": HP {me.Hp}, after {after}"),
            bars
        ]);
        if (me.Count <= 0) return MenuView.Join([head, "No counter"]);
        string times = me.Count switch
        {
            1 => "",
            2 => ", twice",
            _ => $", {me.Count} times",
        };
        return MenuView.Join([
            head,
            string.Create(inv, $"Damage {me.Mt}{times}"),
            string.Create(inv, $"Hit {me.Hit}"),
            string.Create(inv, $"Crit {me.Crit}")
        ]);
    }
}
