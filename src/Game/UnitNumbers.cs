namespace FE3HAccess.Game;

/// <summary>
/// The per-slot stat figures from the layout's <c>numbers</c> rule.
/// Every figure on the unit page is re-derived from the unit record,
/// its class row and the item, ability, battalion and status rows the
/// record names. A term that cannot be read leaves its figure absent;
/// an unresolvable chain or an out-of-range row yields no number at all.
/// </summary>
internal static class UnitNumbers
{
    /// <summary>
    /// The figures of the slot's current record, or <c>null</c> when
    /// no number can be derived (no rule, an unresolvable chain, an
    /// out-of-range index, an unreadable class row).
    /// </summary>
    internal static Numbers Of(BattleContext ctx, int slot)
    {
        var rule = ctx.Layout.Numbers;
        if (rule == null) return null;
        // Each call loads a fresh Calc, so the row memo and any action binding never carry over
        // between calls.
        return Calc.Load(ctx, rule, slot)?.Result();
    }

    /// <summary>
    /// The same figures for a record outside the battle table, read at
    /// the rule's roster size. <c>classOverride</c>, when given, judges
    /// the record at that class instead of its own.
    /// </summary>
    internal static Numbers OfRoster(BattleContext ctx, ulong record,
                                     int? classOverride = null)
    {
        var rule = ctx.Layout.Numbers;
        if (rule == null) return null;
        return Calc.LoadRoster(ctx, rule, record, classOverride)?.Result();
    }

    /// <summary>
    /// The slot's figures with the planned weapon, spell or inventory
    /// slot in place of the current equipping, or <c>null</c> when none
    /// can be derived.
    /// </summary>
    internal static Numbers OnPlanned(BattleContext ctx, int slot, int planned)
    {
        var rule = ctx.Layout.Numbers;
        if (rule == null) return null;
        return Calc.Load(ctx, rule, slot)?.ResultOnPlanned(planned);
    }

    /// <summary>
    /// The slot's figures as altered by a siege, monster-art or gambit
    /// action, or <c>null</c> when the item is none of these or no
    /// number can be derived.
    /// </summary>
    internal static Numbers OnAction(BattleContext ctx, int slot, int item)
    {
        var rule = ctx.Layout.Numbers;
        if (rule == null) return null;
        Calc c = Calc.Load(ctx, rule, slot);
        if (c == null) return null;
        // Ranges are tried in the order siege, monster arts, gambit. The row is the offset into
        // the range, so item 103 with siegeFrom 100 binds siege row 3.
        if (item >= rule.Int("siegeFrom")
            && item < rule.Int("siegeFrom") + rule.Int("siegeCount"))
            return c.ResultOn("siege", item, item - rule.Int("siegeFrom"));
        if (item >= rule.Int("monsterArtFrom")
            && item < rule.Int("monsterArtFrom") + rule.Int("monsterArtCount"))
            return c.ResultOn("monsterArts", item,
                              item - rule.Int("monsterArtFrom"));
        if (item >= rule.Int("gambitFrom")
            && item < rule.Int("gambitFrom") + rule.Int("gambitCount"))
            return c.ResultOn("gambitItems", item,
                              item - rule.Int("gambitFrom"));
        return null;
    }

    /// <summary>
    /// The healing a unit's white-magic spell restores, or <c>null</c>
    /// when none can be derived: the spell's might plus a third of the
    /// magic stat plus the ability healing bonus, together with the
    /// spell's reach.
    /// </summary>
    internal static (int Value, (int Min, int Max)? Range)?
        Heal(BattleContext ctx, int slot, int spell)
    {
        var rule = ctx.Layout.Numbers;
        if (rule == null) return null;
        return Calc.Load(ctx, rule, slot)?.Heal(spell);
    }

    /// <summary>
    /// The distinct statuses the slot's abilities carry under the rally
    /// property, in first-seen order; <c>null</c> when no number can be
    /// derived.
    /// </summary>
    internal static IReadOnlyList<int> RallyStatuses(BattleContext ctx, int slot)
    {
        var rule = ctx.Layout.Numbers;
        if (rule == null) return null;
        return Calc.Load(ctx, rule, slot)?.Rallies();
    }

    /// <summary>
    /// One derivation: the unit record and its class row, with a
    /// per-derivation memo of every other row read.
    /// </summary>
    private sealed class Calc
    {
        private readonly BattleContext _ctx;
        private readonly NumbersRule _r;
        private readonly byte[] _rec;
        private readonly byte[] _cls;
        private readonly Dictionary<string, BattleField> _uf;
        private List<int> _abilities;
        private List<int> _uncertain;
        private bool? _outdoors;
        private bool _outdoorsRead;
        private readonly bool _roster;
        private byte[] _from;
        /// <summary>The action binding, absent for the current equipping.</summary>
        private Equip? _action;
        /// <summary>Whether the binding is a planned equipping rather than an action.</summary>
        private bool _planned;
        private bool _unreadable;
        private readonly Dictionary<(string Table, int Index), byte[]> _rows = new();

        private Calc(BattleContext ctx, NumbersRule r, byte[] rec, byte[] cls,
                     bool roster = false)
        {
            this._ctx = ctx;
            this._r = r;
            this._rec = rec;
            this._cls = cls;
            this._roster = roster;
            this._uf = ctx.Layout.Tables["units"].Fields.ToDictionary(
                p => p.Key, p => p.Value);
        }

        /// <summary>
        /// The same arithmetic over a roster record read at the rule's
        /// roster size. With <paramref name="classOverride"/> the record's
        /// class byte is replaced by the judged class and the record's own
        /// class row is kept for the mounted and HP adjustments.
        /// </summary>
        internal static Calc LoadRoster(BattleContext ctx, NumbersRule r,
                                        ulong record, int? classOverride = null)
        {
            BattleTable t = ctx.Layout.Tables["units"];
            int size = r.Int("rosterSize");
            if (size <= 0 || (ulong)size > t.Stride) return null;
            // The buffer keeps the battle stride so field offsets stay in bounds, but only the
            // first rosterSize bytes are read. Any field beyond them reads as zero.
            var rec = new byte[t.Stride];
            if (!ctx.Mem.TryRead(record, rec.AsSpan(0, size))) return null;
            // The own class is read before the override overwrites the class byte.
            int own = (int)Get(rec, t.Fields["class"]);
            if (classOverride is { } ov)
            {
                // The override can only be written into a one-byte class field, so a value outside
                // 0..255 or a wider field gives no result.
                if (ov < 0 || ov > 255
                    || t.Fields["class"].Type != FieldType.U8) return null;
                rec[t.Fields["class"].Offset] = (byte)ov;
            }
            int judged = (int)Get(rec, t.Fields["class"]);
            var c = new Calc(ctx, r, rec, Array.Empty<byte>(), roster: true);
            byte[] row = c.Row("classes", judged);
            if (row == null) return null;
            byte[] from = classOverride == null ? null
                : c.Row("classes", own);
            // Under an override, the own class row feeds the HP and mounted adjustments, so an
            // unreadable one gives no result.
            if (classOverride != null && from == null) return null;
            return new Calc(ctx, r, rec, row, roster: true) { _from = from };
        }

        internal static Calc Load(BattleContext ctx, NumbersRule r, int slot)
        {
            BattleTable t = ctx.Layout.Tables["units"];
            if (slot < 0 || slot >= t.Count
                || !t.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong t0))
                return null;
            var rec = new byte[t.Stride];
            if (!ctx.Mem.TryRead(t0 + (ulong)slot * t.Stride, rec)) return null;
            long classIdx = Get(rec, t.Fields["class"]);
            // This first Calc has no class row and serves only to read the class row through Row.
            // Its memo is dropped with it, and the returned Calc starts a fresh one.
            var c = new Calc(ctx, r, rec, Array.Empty<byte>());
            byte[] cls = c.Row("classes", (int)classIdx);
            if (cls == null) return null;
            return new Calc(ctx, r, rec, cls);
        }

        internal Numbers ResultOn(string table, int item, int row)
        {
            _action = new Equip(item, table, row, null);
            return Result();
        }

        /// <summary>
        /// The same arithmetic with the planned weapon in place: a spell
        /// index binds the spell, anything else the inventory slot.
        /// </summary>
        internal Numbers ResultOnPlanned(int planned)
        {
            // A value at or above spellFrom is a spell id; anything lower is a one-based inventory
            // slot number.
            _action = planned >= _r.Int("spellFrom")
                ? Lookup(planned, null)
                : Slot(planned);
            _planned = true;
            return Result();
        }

        internal Numbers Result()
        {
            // Any absent part makes the whole figure absent rather than a partial sum.
            static int? Add(params int?[] parts) =>
                parts.Any(p => !p.HasValue) ? null : parts.Sum();

            int?[] s = Enumerable.Range(0, 9).Select(this.Stat).ToArray();
            int? str = s[0], mag = s[1], dex = s[2], spd = s[3], lck = s[4],
                 def = s[5], res = s[6];
            Equip? weapon = Weapon();
            Equip? item = Item();

            int? WeaponField(string field) =>
                weapon is { Record: { } table, Index: { } index }
                    ? Field(table, index, field) : null;
            int? ItemField(string field) =>
                item is { Record: { } table, Index: { } index }
                    ? Field(table, index, field) : null;

            // Attack, hit, crit and reach exist only for a weapon that
            // deals damage: not broken, not a creator weapon.
            bool attacks = weapon is { Record: { } wRecord, Index: { } wIndex } w
                && Field(wRecord, wIndex, "effect") is int effect
                && (_action.HasValue && !_planned || _r.In("damageEffects", effect))
                && !(wRecord == "weapons" && w.Uses == 0)
                && !IsCreator(w);
            int? type = WeaponField("type");
            int? flags = WeaponField("flags");
            // A weapon whose flags cannot be read cannot be judged magic or physical, so it deals
            // no attack. This also keeps flags.Value below from being read on null. Above, an
            // unplanned action attacks whatever its effect, while the current or planned weapon
            // needs a damage effect. Only weapons-table rows count as broken at zero uses.
            if (attacks && flags == null) attacks = false;
            bool magic = attacks && (flags.Value & _r.Int("magicFlag")) != 0;

            // No weapon weighs nothing. An unresolved, creator or broken weapon leaves the weight
            // absent, and with it attack speed, As and Avo.
            int? wt;
            if (weapon is not { } q) wt = 0;
            else if (q.Record == null || IsCreator(q)
                     || q.Record == "weapons" && q.Uses == 0) wt = null;
            else wt = WeaponField("wt");
            int? itemWt = item == null ? 0 : ItemField("wt");
            int? load = wt + itemWt;
            int? weight = load + Sum(_r.Int("propWeight"));
            // Speed less the weight above a fifth of strength, never below zero. With spd 12, str
            // 14 and weight 8 this gives 12 - (8 - 2) = 6. A weight at or under str / 5 costs
            // nothing.
            int? attackSpeed = spd is int sp && str is int st && weight is int wg
                ? Math.Max(0, sp - Math.Max(0, wg - st / 5))
                : (int?)null;

            // Attack, hit and crit bonuses exist only when attacking. Only a magic attack adds the
            // magic-attack property.
            int? atkBonus = attacks ? Add(
                magic ? Sum(_r.Int("propMagicAtk")) : 0,
                Sum(_r.Int("propMt")),
                Battalion(_r.Int("kindAtk"), magic)) : null;
            int? hitBonus = attacks ? Add(
                Sum(_r.Int("propHit")),
                StatusSum(_r.Int("statusHit")),
                Battalion(_r.Int("kindHit"))) : null;
            int? critBonus = attacks ? Add(
                Sum(_r.Int("propCrit")),
                Battalion(_r.Int("kindCrit"))) : null;
            int? asBonus = Add(Sum(_r.Int("propAs")),
                               Battalion(_r.Int("kindAs")));
            int? avoBonus = Add(Sum(_r.Int("propAvo")),
                                StatusSum(_r.Int("statusAvo")),
                                Battalion(_r.Int("kindAvo")));
            int? prtBonus = Add(Sum(_r.Int("propPrt")),
                                Battalion(_r.Int("kindPrt")));
            int? rslBonus = Add(Sum(_r.Int("propRsl")),
                                Battalion(_r.Int("kindRsl")));

            // Attack, hit, crit and reach are absent when not attacking. A gambit also adds charm
            // over the rule's divisor, and an unknown charm leaves attack absent. Magic hit uses
            // the halved dex and luck: 9 and 6 give 7. StatBonus is the derived stat less
            // StatBase: 18 over a base of 15 shows 3.
            var numbers = new Numbers
            {
                Stats = s,
                StatBonus = Enumerable.Range(0, 9)
                    .Select(i => s[i] is int v
                        ? (int?)(v - StatBase(i)) : null).ToArray(),
                MaxHp = MaxHp(),
                // A gambit adds the charm stat over the rule's divisor.
                Atk = attacks
                    ? Add(WeaponField("mt"), magic ? mag : str, atkBonus,
                          _action?.Record == "gambitItems"
                              ? s[8] is int cha
                                  ? cha / _r.Int("gambitAtkChaDivisor")
                                  : (int?)null
                              : 0)
                    : null,
                Hit = attacks
                    ? Add(WeaponField("hit"),
                          magic ? Half(dex, lck) : dex, hitBonus)
                    : null,
                Crit = attacks
                    ? Add(WeaponField("crit"), Half(dex, lck), critBonus)
                    : null,
                As = Add(attackSpeed, asBonus),
                Avo = Add(attackSpeed, avoBonus),
                MagicAvo = Add(Half(spd, lck), Sum(_r.Int("propAvo")),
                               Sum(_r.Int("propMagicAvo")),
                               StatusSum(_r.Int("statusAvo")),
                               Battalion(_r.Int("kindMagicAvo"), false)),
                Prt = Add(def, item == null ? 0 : ItemField("mt"), prtBonus),
                Rsl = Add(res, rslBonus),
                AtkBonus = atkBonus, HitBonus = hitBonus, CritBonus = critBonus,
                AsBonus = asBonus, AvoBonus = avoBonus,
                PrtBonus = prtBonus, RslBonus = rslBonus,
                Range = attacks ? Range(weapon.Value) : null,
                Magic = magic,
                CombatAbilities = CombatOnly(),
                Dealt = Sum(_r.Int("propDealt")),
                Taken = Sum(_r.Int("propTaken")),
                PhysicalAvo = Sum(_r.Int("propPhysicalAvo")),
                FarAvo = Sum(_r.Int("propFarAvo")),
                Gambit = _action?.Record == "gambitItems",
                ActionHit = _action.HasValue && !_planned
                    ? WeaponField("hit") : null,
                FightPercent = AnyStatusOf(_r.Int("statusOff"))
                    ? _r.Int("statusOffPercent") : 0,
                FarRule = type == _r.Int("typeBow")
                    && weapon is { Record: "weapons" } bow
                    && !_r.In("noWeaponAbility", bow.Id)
                    && WeaponField("noFarRule") is int nr && nr >= 0,
                FightSpecial = _r.List("fightSpecials").Any(
                    id => Sum(id) != 0),
                WeaponType = type,
                Effective = WeaponField("effective") ?? 0,
                Brave = flags is int fl
                    && (fl & _r.Int("braveFlag")) != 0,
                Flags = flags
            };
            return numbers;
        }

        /// <summary>The heal sum of a white-magic spell.</summary>
        internal (int Value, (int Min, int Max)? Range)? Heal(int spell)
        {
            if (Field("magic", spell, "effect") is not { } e
                || !_r.In("healEffects", e)
                || Field("magic", spell, "mt") is not { } mt
                || Stat(_r.Int("magStat")) is not { } mag
                || Sum(_r.Int("propWhiteHeal")) is not { } hb)
                return null;
            // The third of magic is truncated: might 10, magic 14 and healing bonus 5 give 10 + 4
            // + 5 = 19.
            int h = mt + mag / 3 + hb;
            // The spell row is turned back into an item id because Lookup subtracts spellFrom
            // again.
            int spellIdx = _r.Int("spellFrom") + spell;
            return (h, Range(Lookup(spellIdx, null)));
        }

        /// <summary>The unit's distinct rally statuses, first seen order.</summary>
        internal List<int> Rallies() =>
            Abilities().SelectMany(Props)
                .Where(p => p.Prop == _r.Int("propRally")).Select(p => p.Value)
                .Distinct().ToList();

        private static int? Half(int? a, int? b) =>
            a is { } x && b is { } y ? (x + y) / 2 : (int?)null;

        /// <summary>Whether the weapon carries the creator property.</summary>
        private bool IsCreator(Equip w) =>
            w.Record is { } table && w.Index is int index
            && (Field(table, index, "prop1") == _r.Int("propCreator")
                || Field(table, index, "prop2") == _r.Int("propCreator"));

        /// <summary>
        /// The attached battalion's bonus of one kind, grown by its level;
        /// zero with no battalion, a disabled one or an off status.
        /// </summary>
        private int? Battalion(int kind, bool magic = false)
        {
            int id = U("battalion", 0);
            // A roster record never has a battalion, so its bonus is zero there.
            if (!Attached()
                || AnyStatusOf(_r.Int("statusOff"))
                || id >= _r.Int("noBattalionFrom")) return 0;
            // The level counts whole steps of experience, capped at the rule's maximum.
            int level = Math.Min(U("battalionExp", 0)
                          / _r.Int("battalionExpPerLevel"),
                                 _r.Int("battalionLevelMax"));
            // A magic attack bonus comes from the battalion's own magic fields rather than the
            // kind-indexed entry.
            int? bonusBase = kind == _r.Int("kindAtk") && magic
                ? Field("battalionData", id, "magAtk")
                : Field("battalionData", id, "bonus", kind);
            int? growth = kind == _r.Int("kindAtk") && magic
                ? Field("battalionData", id, "magAtkGrowth")
                : Field("battalionData", id, "growth", kind);
            // Growth is in tenths per level, truncated: base 3, growth 5 and level 4 give 3 + 20 /
            // 10 = 5.
            return bonusBase is not int b || growth is not int gr
                ? null
                : b + gr * level / 10;
        }

        /// <summary>
        /// The equip's reach: its minimum and maximum, a coded maximum
        /// resolved through the spell-range rule, plus the range abilities
        /// of its kind, capped at the rule's maximum.
        /// </summary>
        private (int Min, int Max)? Range(Equip w)
        {
            if (w.Record is not { } table || w.Index is not int index
                || Field(table, index, "minRange") is not int min
                || Field(table, index, "maxRange") is not int max
                || Field(table, index, "type") is not int type)
                return null;
            // A maximum at or above rangeCodesFrom is a code, not a distance, and is resolved
            // first.
            if (max >= _r.Int("rangeCodesFrom"))
            {
                if (CodeReach(max) is not int reach) return null;
                max = reach;
            }
            // The bonus stays nullable so that an absent range-ability sum makes the whole reach
            // absent.
            int? bonus = 0;
            if (table == "magic")
            {
                if (Field(table, index, "effect") is int effect
                    && _r.In("offensiveMagicEffects", effect))
                    bonus += Sum(_r.Int("propMagicRange"));
                // At most one type-specific bonus applies, on top of the offensive-magic bonus. A
                // bow gains its bonus only when it already reaches 2.
                if (type == _r.Int("typeBlack"))
                    bonus += Sum(_r.Int("propBlackRange"));
                else if (type == _r.Int("typeDark"))
                    bonus += Sum(_r.Int("propDarkRange"));
                else if (type == _r.Int("typeWhite"))
                    bonus += Sum(_r.Int("propWhiteRange"));
            }
            else if (type == _r.Int("typeBow") && max >= 2)
                bonus += Sum(_r.Int("propBowRange"));
            if (bonus is not int extra) return null;
            // Only the maximum is raised and capped; the minimum stays as the row gives it.
            return (min, Math.Min(max + extra, _r.Int("rangeMax")));
        }

        /// <summary>
        /// A coded reach: the magic stat over the code's divisor (at least
        /// one), else the code's fixed reach; null when neither is known.
        /// </summary>
        private int? CodeReach(int code)
        {
            SpellRangeRule rule = _ctx.Layout.SpellRanges;
            if (rule is null) return null;
            // A divisor takes precedence over a fixed reach for the same code. Magic 15 over
            // divisor 2 reaches 7, and a low magic still reaches 1.
            if (rule.MagDivisors.TryGetValue(code, out int divisor))
                return Stat(_r.Int("magStat")) is int mag
                    ? Math.Max(1, mag / divisor) : (int?)null;
            return rule.Reach.TryGetValue(code, out int reach)
                ? reach : (int?)null;
        }

        /// <summary>
        /// The possessed abilities whose first condition is not "always"
        /// and that carry a combat property.
        /// </summary>
        private List<CombatAbility> CombatOnly()
        {
            var list = new List<CombatAbility>();
            // Abilities() must run before _uncertain is read, because it fills that list. The
            // receiver is evaluated before the Concat argument, so this order holds.
            foreach (int a in Abilities().Concat(_uncertain))
            {
                if (Field("skills", a, "c1") is not int c1) continue;
                // Only abilities whose first condition is not "always" are listed; always-on ones
                // are folded into the sums through Counts instead. Unreadable c2, m0 or m1 read as
                // -1.
                if (c1 != _r.Int("c1Always")
                    && Props(a).Any(p => _r.In("combatProps", p.Prop)))
                    list.Add(new CombatAbility(c1,
                        Field("skills", a, "c2") ?? -1,
                        Field("skills", a, "m0") ?? -1,
                        Field("skills", a, "m1") ?? -1,
                        c1 == _r.Int("c1Initiates"))
                    {
                        Props = Props(a).ToList(),
                        Uncertain = _uncertain.Contains(a)
                    });
            }
            return list;
        }

        /// <summary>Little-endian value at the field's offset+index.</summary>
        private static long Get(byte[] b, BattleField f, int index = 0)
        {
            // The index is a byte count added to the field's offset, not an element number:
            // U("status", 2) reads the third byte.
            int o = (int)f.Offset + index;
            return f.Type switch
            {
                FieldType.U8 => b[o],
                FieldType.I8 => (sbyte)b[o],
                FieldType.U16 => BitConverter.ToUInt16(b, o),
                FieldType.I16 => BitConverter.ToInt16(b, o),
                FieldType.U32 => BitConverter.ToUInt32(b, o),
                FieldType.I32 => BitConverter.ToInt32(b, o),
                _ => (long)BitConverter.ToUInt64(b, o)
            };
        }

        private int U(string field, int index = 0) => (int)Get(_rec, _uf[field], index);
        /// <summary>The class row's named field at an entry index.</summary>
        private int C(string field, int index = 0) =>
            (int)Get(_cls, _ctx.Layout.Tables["classes"].Fields[field], index);
        /// <summary>
        /// A table row at an index, memoised across the Calc's lifetime;
        /// null when the table, index or chain cannot be read.
        /// </summary>
        private byte[] Row(string table, int index)
        {
            if (_rows.TryGetValue((table, index), out var hit)) return hit;
            byte[] row = null;
            if (_ctx.Layout.Tables.TryGetValue(table, out BattleTable t)
                && index >= 0 && index < t.Count
                && t.Chain.TryResolve(_ctx.Mem, _ctx.Main, out ulong t0))
            {
                row = new byte[t.Stride];
                if (!_ctx.Mem.TryRead(t0 + (ulong)index * t.Stride, row))
                    row = null;
            }
            // Failed reads are memoised as null too, so each row is attempted at most once per
            // Calc.
            return _rows[(table, index)] = row;
        }
        private int? Field(string table, int index, string field, int offset = 0)
        {
            // Row is consulted before Tables[table], so a table missing from the layout yields
            // null rather than throwing.
            byte[] row = Row(table, index);
            return row == null
                ? null
                : (int)Get(row, _ctx.Layout.Tables[table].Fields[field], offset);
        }
        /// <summary>The current-game scalar, null when unresolved.</summary>
        private long? Scalar(string name) =>
            _ctx.Layout.Scalars.ContainsKey(name)
                ? BattleReader.Scalar(_ctx.Mem, _ctx.Main, _ctx.Layout, name)
                : null;

        /// <summary>
        /// The possessed abilities: the equipped slots, the personal
        /// ability and the class's abilities. Personal abilities whose
        /// choice cannot be decided go to the uncertain list.
        /// </summary>
        private List<int> Abilities()
        {
            if (_abilities != null) return _abilities;
            _abilities = new List<int>();
            _uncertain = new List<int>();
            for (int i = 0; i < _r.Int("abilitySlots"); i++)
                if (!_r.In("noAbility", U("abilities", i)))
                    _abilities.Add(U("abilities", i));
            Personal(_abilities, _uncertain);
            // The class-ability row is indexed by the record's class byte, which under an override
            // is the judged class. A none entry is skipped; only an unreadable row marks the set
            // unreadable.
            for (int i = 0; i < 3; i++)
                if (Field("classAbilities", U("class", 0), "first", i) is int a
                    && !_r.In("noAbility", a))
                    _abilities.Add(a);
                else if (Row("classAbilities", U("class", 0)) == null)
                    _unreadable = true;
            return _abilities;
        }

        private void Personal(List<int> abilities, List<int> uncertain)
        {
            int person = U("person", 0);
            int byIndex = person - _r.Int("personalBySaveFrom");
            int? at;
            // A person below personalByPersonBelow is its own personal row. One in the save range
            // is mapped through the persons table. Any other takes the record's personal ability
            // byte directly.
            if (person < _r.Int("personalByPersonBelow"))
                at = person;
            else if (byIndex >= 0
                     && byIndex < _r.Int("personalBySaveCount"))
                at = Field("persons", person, "saveDataId");
            else
            {
                if (!_r.In("noAbility", U("personalAbility", 0)))
                    abilities.Add(U("personalAbility", 0));
                return;
            }
            if (at is not int row
                || Field("personal", row, "ability") is not int basic
                || Field("personal", row, "plus") is not int plus)
            {
                _unreadable = true;
                return;
            }
            int chosen;
            // Listed persons take the plus ability when the record's plus bit is set. Otherwise a
            // personalPlus scalar of 1 picks plus, and any other value picks basic.
            if (_r.In("bylethPersons", person)
                && (U("bylethPlus", 0) & _r.Int("bylethPlusBit")) != 0)
                chosen = plus;
            else
            {
                long? pref = Scalar("personalPlus");
                if (pref is { } p) chosen = p == 1 ? plus : basic;
                else if (_r.In("noAbility", plus) || plus == basic) chosen = basic;
                else
                {
                    // With no scalar and two distinct real choices, both go to the uncertain list
                    // and neither is counted.
                    uncertain.Add(basic);
                    uncertain.Add(plus);
                    return;
                }
            }
            // A chosen none falls back to basic, which is added only if it is itself a real
            // ability.
            if (_r.In("noAbility", chosen)) chosen = basic;
            if (!_r.In("noAbility", chosen)) abilities.Add(chosen);
        }

        /// <summary>Whether an ability's conditions hold for this unit.
        /// Null when undecidable.</summary>
        private bool? Counts(int a)
        {
            if (Row("skills", a) is null) return null;
            // The row was read just above, so these fields are present.
            int c1 = Field("skills", a, "c1")!.Value;
            int c2 = Field("skills", a, "c2")!.Value;
            int m0 = Field("skills", a, "m0")!.Value;
            int m1 = Field("skills", a, "m1")!.Value;
            // An ability whose first condition is not "always" never counts toward a standing
            // figure.
            if (c1 != _r.Int("c1Always")) return false;
            if (_r.In("c2Pass", c2)) return true;
            // Battalion codes: 0 needs a battalion, 1 needs none, and 3 always holds. Any other
            // code is undecidable.
            if (_r.In("c2Battalion", c2)) return m0 switch
            {
                0 => Attached(),
                1 => !Attached(),
                3 => true,
                _ => null
            };
            if (c2 == _r.Int("c2Hp")) return HpCondition(m0, m1);
            if (c2 == _r.Int("c2Weapon")) return WeaponCondition(m0, m1);
            return null;
        }

        private bool? HpCondition(int percent, int mode)
        {
            if (MaxHp() is not int max) return null;
            // Truncated: max 40 at 50 percent gives 20, so mode 2 holds at 20 HP or more. A roster
            // record is judged at full HP.
            int need = max * percent / 100;
            int cur = _roster ? max : U("hp", 0);
            return mode switch
            {
                0 => need == cur,
                1 => need != cur,
                2 => need <= cur,
                3 => need >= cur,
                _ => null
            };
        }

        private bool? WeaponCondition(int type, int mode)
        {
            Equip? w = Weapon();
            if (w == null) return false;              // bare hands
            if (w.Value.Record == null) return null;
            // Gambits and listed weapons never meet a weapon condition.
            if ((w.Value.Id >= _r.Int("gambitFrom")
                    && w.Value.Id < _r.Int("gambitFrom") + _r.Int("gambitCount"))
                || _r.In("noWeaponAbility", w.Value.Id)) return false;
            // Only mode 0 is decided. A type up to typeDark names one weapon type, and
            // anyBlackDark matches either black or dark.
            if (mode != 0 || WeaponType(w.Value) is not int t) return null;
            if (type <= _r.Int("typeDark")) return t == type;
            if (type == _r.Int("anyBlackDark"))
                return t == _r.Int("typeBlack") || t == _r.Int("typeDark");
            return null;
        }

        /// <summary>
        /// The ability's property-value pairs: each non-zero property
        /// paired with its own value.
        /// </summary>
        private IEnumerable<(int Prop, int Value)> Props(int a)
        {
            // A zero property id marks an empty pair. Each value is read from the same row as its
            // property.
            for (int i = 0; i < 3; i++)
                if (Field("skills", a, $"p{i}") is int p && p != 0)
                    yield return (p, Field("skills", a, $"v{i}")!.Value);
        }

        /// <summary>
        /// The sum of a property over the possessed abilities plus the
        /// equipped weapon and item. An ability whose conditions cannot be
        /// decided and that carries the property makes the result absent.
        /// </summary>
        private int? Sum(int prop)
        {
            int total = 0;
            bool unknown = false;
            // Runs first so that _unreadable is settled before the check below. An unreadable
            // personal or class-ability row makes every property sum absent.
            Abilities();
            if (_unreadable) return null;
            int circadian = _r.Int("propCircadian");
            bool circ = _r.In("circadianIndoors", prop)
                || _r.In("circadianOutdoors", prop);
            // Uncertain abilities travel as -1 - id so one loop can tell them from possessed ones:
            // ability 5 becomes -6 and decodes back to 5. They never count toward the sum. They
            // only make a sum that carries their property absent.
            foreach (int entry in Abilities().Concat(_uncertain.Select(u => -1 - u)))
            {
                bool uncertain = entry < 0;
                int a = uncertain ? -1 - entry : entry;
                List<(int Prop, int Value)> props = Props(a).ToList();
                bool relevant = props.Any(
                    p => p.Prop == prop || circ && p.Prop == circadian);
                bool? counts = uncertain ? null : Counts(a);
                // An undecidable ability makes the result absent only if it carries the property,
                // or if its row cannot be read at all.
                if (counts == null)
                    unknown |= relevant || Row("skills", a) == null;
                else if (counts == true)
                {
                    foreach (var (p, v) in props)
                    {
                        if (p == prop) total += v;
                        if (p == circadian && circ)
                        {
                            // An unknown indoor or outdoor state makes a circadian-carrying sum
                            // absent. The value adds only when the side matches the property's
                            // list.
                            if (Outdoors() is not bool outdoors)
                            {
                                unknown = true;
                                continue;
                            }
                            if (outdoors
                                    ? _r.In("circadianOutdoors", prop)
                                    : _r.In("circadianIndoors", prop))
                                total += v;
                        }
                    }
                }
            }
            // Weapon and item properties add to the sum unless the rule skips that property. A
            // bound action stands in for the weapon.
            if (!_r.In("itemPropsSkipped", prop))
            {
                foreach (Equip? e in new[] { Weapon(), Item() })
                {
                    if (e is not { Record: { } table, Index: { } index }) continue;
                    if (Field(table, index, "prop1") == prop)
                        total += Field(table, index, "value1").Value;
                    if (Field(table, index, "prop2") == prop)
                        total += Field(table, index, "value2").Value;
                }
            }
            return unknown ? null : total;
        }

        /// <summary>Whether the battle is outdoors, null when unknown; read once.</summary>
        private bool? Outdoors()
        {
            // The separate flag memoises an unknown result, which _outdoors alone cannot tell
            // apart from not yet read.
            if (_outdoorsRead) return _outdoors;
            _outdoorsRead = true;
            // An explicit outdoors value is used only when both set scalars are non-zero.
            // Otherwise the current stage's row decides.
            if (Scalar("outdoorsSet") is long set && Scalar("outdoorsSet2") is long set2
                && set != 0 && set2 != 0)
                return _outdoors = Scalar("outdoorsValue") is long value
                    ? value != 0 : (bool?)null;
            return _outdoors = Scalar("mapId") is long map
                && Field("stages", (int)map, "outdoors") is int o
                ? o != 0 : (bool?)null;
        }

        /// <summary>The bound action, else the equipped weapon or spell.</summary>
        private Equip? Weapon()
        {
            if (_action.HasValue) return _action;
            int id = U("equippedWeapon", 0);
            // 0xFFFF marks no weapon. Ids at or above spellFrom are spells; lower ones are
            // inventory slot numbers.
            if (id == 0xFFFF) return null;
            if (id >= _r.Int("spellFrom")) return Lookup(id, null);
            return Slot(id);
        }

        private Equip? Item()
        {
            int id = U("equippedItem", 0);
            return id != 0xFFFF ? Slot(id) : null;
        }

        /// <summary>The inventory slot's item, one-based; null when empty.</summary>
        private Equip? Slot(int oneBased)
        {
            BattleInventory inv = _ctx.Layout.Inventory;
            if (oneBased < 1 || oneBased > inv.Slots) return null;
            // Computed in long so the offset arithmetic cannot overflow before the cast.
            int at = (int)((long)inv.Offset + (oneBased - 1) * (long)inv.Stride);
            int id = BitConverter.ToUInt16(_rec, at);
            if (id == 0xFFFF) return null;
            // The uses byte sits at inv.Uses within the slot.
            return Lookup(id, _rec[at + (int)inv.Uses]);
        }

        /// <summary>The table and row an item id belongs to.</summary>
        private Equip Lookup(int id, int? uses)
        {
            // Spells have no upper bound and are tried first; equipment and then weapons are
            // bounded by their table counts. An id in none keeps a null table and row, which
            // callers treat as unresolved.
            if (id >= _r.Int("spellFrom"))
                return new Equip(id, "magic", id - _r.Int("spellFrom"), uses);
            if (id >= _r.Int("equipmentFrom")
                && id < _r.Int("equipmentFrom") + _ctx.Layout.Tables["equipment"].Count)
                return new Equip(id, "equipment", id - _r.Int("equipmentFrom"), uses);
            if (id >= _r.Int("weaponFrom")
                && id < _r.Int("weaponFrom") + _ctx.Layout.Tables["weapons"].Count)
                return new Equip(id, "weapons", id - _r.Int("weaponFrom"), uses);
            return new Equip(id, null, null, uses);
        }

        private int? WeaponType(Equip w) =>
            w.Record is { } table && w.Index is int index
                ? Field(table, index, "type") : null;

        /// <summary>Whether a battalion is attached (never on a roster record).</summary>
        private bool Attached() =>
            !_roster && _ctx.Layout.UnitRecord is { } rule
            && (U("battalionFlags", 0) & rule.BattalionBit) != 0;

        /// <summary>The set status bits of the unit (none on a roster record).</summary>
        private IEnumerable<int> StatusBits()
        {
            if (_roster) yield break;
            // Bit i lives in byte i / 8 at bit i % 8, lowest first: bit 11 is byte 1, bit 3.
            for (int i = 0; i < _r.Int("statusBytes") * 8; i++)
                if ((U("status", i / 8) >> i % 8 & 1) != 0)
                    yield return i;
        }

        /// <summary>
        /// The largest positive plus the most negative value of the unit's
        /// statuses of one type; null when a status row cannot be read.
        /// </summary>
        private int? StatusSum(int type)
        {
            int up = 0;
            int down = 0;
            foreach (int bit in StatusBits())
            {
                if (Field("statuses", bit, "type") is not int t
                    || Field("statuses", bit, "value") is not int v)
                    return null;
                if (t != type) continue;
                // Only the strongest boost and the strongest drop count, not every value: +3, +5
                // and -2 give 5 - 2 = 3. A zero is ignored. An unreadable row of any status,
                // whatever its type, makes the sum absent.
                if (v >= 1) up = Math.Max(up, v);
                else if (v < 0) down = Math.Min(down, v);
            }
            return up + down;
        }

        /// <summary>
        /// An unreadable status row compares unequal and is not counted.
        /// </summary>
        private bool AnyStatusOf(int type) =>
            StatusBits().Any(i => Field("statuses", i, "type") == type);

        private int? BattalionBoost(int stat)
        {
            if (Attached() && !AnyStatusOf(_r.Int("statusOff"))
                && U("battalion", 0) < _r.Int("noBattalionFrom"))
                return Field("battalionData", U("battalion", 0), "boosts", stat);
            return 0;
        }

        /// <summary>
        /// One stat: the unit's base plus class bonus, mounted change,
        /// buffs, battalion boost, abilities and statuses, clamped.
        /// </summary>
        private int? Stat(int s)
        {
            int move = _r.Int("moveStat");
            if (s == move && !_roster)
            {
                int ai = U("ai", 0);
                // An ai index past the table skips the ai check. An in-range row with a no-move
                // value pins move at 0.
                if (ai < _ctx.Layout.Tables["ais"].Count)
                {
                    if (Field("ais", ai, "move") is not int aiMove) return null;
                    if (_r.In("aiNoMove", aiMove)) return 0;
                }
                if (StatusBits().Any(b => _r.In("statusNoMove", b))
                    || AnyStatusOf(_r.Int("statusOff")))
                    return 0;
            }
            int value = U(BattleLayout.StatFields[s], 0) + C("bonus", s);
            bool mounted = (C("property", 0) & _r.Int("classMountedBit")) != 0;
            // The mounted change applies only while the record's riding bit is set.
            if (mounted && (U("riding", 0) & _r.Int("ridingBit")) != 0)
                value += C("mountedChange", s);
            else if (_from != null && mounted && C("mountedChange", s) != 0)
                return null;
            if (s != move && !_roster)
                value += U("triple", 0) * 3;
            for (int i = 0; i < _r.Int("buffSlots"); i++)
            {
                int buff = U("buffs", i);
                // An index past the buffs table is an empty slot. An unreadable row in range makes
                // the stat absent.
                if (buff >= _ctx.Layout.Tables["buffs"].Count) continue;
                if (Field("buffs", buff, "stats", s) is not int add) return null;
                value += add;
            }
            if (BattalionBoost(s) is not int boost
                || Sum(_r.Int("statFirst") + s) is not int fromAbilities)
                return null;
            value += boost + fromAbilities;
            if (StatusBits().Any())
            {
                // A status grouped with this stat, or one of a type the rule counts, leaves the
                // stat absent.
                if (StatusBits().Any(b => _r.StatusGroups.TryGetValue(b, out int[] group)
                                          && group.Contains(s)))
                    return null;
                if (StatusBits().Any(b => Field("statuses", b, "type") is not int t
                                          || _r.In("statusCounted", t)))
                    return null;
                // The all-stat status term does not apply to move.
                if ((s != move ? StatusSum(_r.Int("statusAll")) : 0) is not int all
                    || StatusSum(_r.Int("statusStatFirst") + s) is not int own)
                    return null;
                value += all + own;
            }
            // Move below 1 reads 0 and is capped at moveMax. Other stats clamp to 0..statMax.
            return s == move
                ? value < 1 ? 0 : Math.Min(value, _r.Int("moveMax"))
                : Math.Clamp(value, 0, _r.Int("statMax"));
        }

        /// <summary>The stat's base: unit base plus class bonus and mounted change.</summary>
        private int StatBase(int s)
        {
            int value = U(BattleLayout.StatFields[s], 0) + C("bonus", s);
            // Here the mounted change is added for any mounted class, with no riding, buff,
            // ability or status terms.
            if ((C("property", 0) & _r.Int("classMountedBit")) != 0)
                value += C("mountedChange", s);
            if (s != _r.Int("moveStat"))
                return Math.Clamp(value, 0, _r.Int("statMax"));
            return value >= 1 ? Math.Min(value, _r.Int("moveMax")) : 0;
        }

        private int? MaxHp()
        {
            // A class whose monster field is below monsterBelow gives no HP figure.
            if (C("monster", 0) < _r.Int("monsterBelow")) return null;
            // The record's HP bonus always counts on a roster record, but only when hpBonusOn is
            // set otherwise.
            int hp = U("baseHp", 0)
                + (_roster || U("hpBonusOn", 0) != 0 ? U("hpBonus", 0) : 0);
            // Under an override the judged class's HP bonus replaces the own class's: 10 against
            // an own 4 adds 6.
            if (_from != null)
                hp += C("hpBonus", 0)
                    - (int)Get(_from, _ctx.Layout.Tables["classes"].Fields["hpBonus"]);
            for (int i = 0; i < _r.Int("buffSlots"); i++)
            {
                int buff = U("buffs", i);
                if (buff >= _ctx.Layout.Tables["buffs"].Count) continue;
                if (Field("buffs", buff, "hp") is not int add) return null;
                hp += add;
            }
            return Math.Clamp(hp, 0, _r.Int("hpMax"));
        }

        /// <summary>An item binding: its id, table, row and remaining uses.</summary>
        private readonly record struct Equip(int Id, string Record, int? Index,
                                             int? Uses);
    }
}
