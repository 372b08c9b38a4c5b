/*
 * Computes a unit's combat numbers (stats, max HP, attack, hit, critical, attack speed, avoid,
 * protection, resilience, weapon range, healing and rally statuses) from bytes read out of game
 * memory through the battle layout and the numbers rule. Each public entry point builds a private
 * Calc, either from a battle slot or from a raw roster record, and then asks it for one result.
 * Calc reads the unit record once, caches every table row it touches, and resolves the unit's
 * abilities once; every aggregation shares those caches. Values are nullable throughout: when any
 * part of a number cannot be read or told, that number comes back null rather than estimated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FE3HAccess.Game;

/// <summary>
/// Combat values for a unit read from the battle tables: stats and battle numbers, with the bonuses
/// from its class, equipment, buffs, statuses, abilities and battalion.
/// </summary>
internal static class UnitNumbers
{
    /// <summary>
    /// Null when the layout has no numbers rule, or when the slot, the unit record or its class row
    /// cannot be read.
    /// </summary>
    internal static Numbers? Of(BattleContext ctx, int slot)
    {
        if (ctx.Layout.Numbers is not { } r) return null;
        if (Calc.Load(ctx, r, slot) is not { } calc) return null;
        return calc.Result();
    }

    /// <summary>Numbers for a unit record read directly, optionally as another class.</summary>
    internal static Numbers? OfRoster(BattleContext ctx, ulong record, int? classOverride = null)
    {
        // Roster mode skips battle-only terms such as statuses, buffs from the attach flag,
        // current HP and move restrictions.
        if (ctx.Layout.Numbers is not { } r) return null;
        return Calc.LoadRoster(ctx, r, record, classOverride)?.Result();
    }

    /// <summary>
    /// Null when the rule is missing, the unit cannot be loaded, or the spell is not a readable
    /// healing spell.
    /// </summary>
    internal static (int Amount, (int Min, int Max)? Range)? Heal(BattleContext ctx, int slot, int spell)
    {
        if (ctx.Layout.Numbers is not { } r) return null;
        return Calc.Load(ctx, r, slot)?.Heal(spell);
    }

    /// <summary>The rally statuses this unit's abilities grant. Null when unreadable.</summary>
    internal static IReadOnlyList<int>? RallyStatuses(BattleContext ctx, int slot)
    {
        if (ctx.Layout.Numbers is not { } r) return null;
        return Calc.Load(ctx, r, slot)?.Rallies();
    }

    /// <summary>One unit's record and the table rows its numbers are computed from, each row read once.</summary>
    private sealed class Calc
    {
        private readonly BattleContext _ctx;
        private readonly NumbersRule _r;
        private readonly byte[] _rec;            // the unit's whole record
        /// <summary>
        /// The class row the stats are computed against; after a class override this is the
        /// overriding class.
        /// </summary>
        private readonly byte[] _cls;
        private readonly Dictionary<string, BattleField> _uf; // unit-record field map
        private List<int>? _abilities;           // resolved once per calc, shared by every aggregation
        private List<int>? _uncertain;           // personal abilities whose choice cannot be read
        private bool? _outdoors;                 // cached; null when unknown
        private bool _outdoorsRead;
        private readonly bool _roster;     // no battle context: battle-only terms skipped
        private byte[]? _from;             // the record's own class row, when the class is overridden
        /// <summary>
        /// Set when a class-ability or personal-ability row cannot be read; from then on every Sum
        /// returns null.
        /// </summary>
        private bool _unreadable;

        /// <summary>
        /// Row cache keyed by table and index; failed reads are cached as null too, so they are not
        /// retried within one Calc.
        /// </summary>
        private readonly Dictionary<(string, int), byte[]?> _rows = new();

        private Calc(BattleContext ctx, NumbersRule r, byte[] rec, byte[] cls, bool roster = false)
        {
            _ctx = ctx; _r = r; _rec = rec; _cls = cls; _roster = roster;
            // Copies the units table's field map so U can look fields up by name without going
            // back through the layout.
            _uf = ctx.Layout.Tables["units"].Fields.ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// Reads only the first rosterSize bytes of the record into a buffer of the full stride, so
        /// any fields past that size read as zero.
        /// </summary>
        internal static Calc? LoadRoster(BattleContext ctx, NumbersRule r, ulong record, int? classOverride = null)
        {
            var units = ctx.Layout.Tables["units"];
            int size = r.Int("rosterSize");
            // The roster size must be positive and must fit in one unit stride, or the partial
            // read would overflow the buffer.
            if (size <= 0 || (ulong)size > units.Stride) return null;
            var rec = new byte[units.Stride];
            if (!ctx.Mem.TryRead(record, rec.AsSpan(0, size))) return null;

            var class_ = units.Fields["class"];
            // The class as stored in the record, kept so the original class row can be read after
            // the override is written.
            int wire = (int)Get(rec, class_, 0);
            if (classOverride is not null)
            {
                // The override is written as a single byte, so it must fit in a byte and the class
                // field must be one unsigned byte.
                if (classOverride.Value is < 0 or > 255 || class_.Type != FieldType.U8) return null;
                rec[(int)class_.Offset] = (byte)classOverride.Value;
            }
            int cls = (int)Get(rec, class_, 0);
            // This first Calc has an empty class row and serves only to read table rows through
            // Row; calling C on it would fail.
            var c = new Calc(ctx, r, rec, [], roster: true);
            if (c.Row("classes", cls) is not { } clsRow) return null;
            var original = classOverride is null ? null : c.Row("classes", wire);
            // An override needs the original class row, which Stat and MaxHp use to adjust for the
            // class change.
            if (classOverride is not null && original is null) return null;
            return new Calc(ctx, r, rec, clsRow, roster: true) { _from = original };
        }

        internal static Calc? Load(BattleContext ctx, NumbersRule r, int slot)
        {
            var units = ctx.Layout.Tables["units"];
            // The slot must lie inside the units table, and the table's start must be reachable
            // through its pointer chain.
            if (slot < 0 || slot >= units.Count || !units.Chain.TryResolve(ctx.Mem, ctx.Main, out var start))
                return null;
            var rec = new byte[units.Stride];
            if (!ctx.Mem.TryRead(start + (ulong)slot * units.Stride, rec)) return null;
            int cid = (int)Get(rec, units.Fields["class"], 0);

            var c = new Calc(ctx, r, rec, []);
            if (c.Row("classes", cid) is not { } clsRow) return null;
            return new Calc(ctx, r, rec, clsRow);
        }

        /// <summary>
        /// Reads all nine stats through Stat, then builds each battle number from stats, weapon and
        /// item fields, ability and equipment property sums, statuses and the battalion. Each piece
        /// may be null, and Add turns the whole number null when any piece is.
        /// </summary>
        internal Numbers Result()
        {
            // For example parts [5, 3, 2] give 10, while [5, null, 2] give null.
            int? Add(int?[] parts) => parts.Any(p => !p.HasValue) ? null : parts.Sum();
            var s = Enumerable.Range(0, 9).Select(Stat).ToArray();
            var (str, mag, dex, spd, lck, def, res) = (s[0], s[1], s[2], s[3], s[4], s[5], s[6]);
            var weapon = Weapon();
            var item = Item();
            int? WeaponField(string field) =>
                weapon is { Record: { } wr, Index: { } wi } ? Field(wr, wi, field, 0) : null;
            int? ItemField(string field) =>
                item is { Record: { } ir, Index: { } ii } ? Field(ir, ii, field, 0) : null;
            // Bonus is the current stat minus the stat from record, class and mount alone, so it
            // covers buffs, abilities, statuses and the battalion.
            int? Bonus(int i) => s[i] is { } p ? p - StatBase(i) : null;

            // The weapon counts as a weapon only when its effect is a damage effect, it is not a
            // weapons-table entry with zero uses, and it carries no creator property.
            bool is_weapon = weapon is { Record: { } wrec, Index: { } widx } w
                && Field(wrec, widx, "effect", 0) is { } e && _r.In("damageEffects", e)
                && !(wrec == "weapons" && w.Uses == 0)
                && !IsCreator(w);
            int? type = WeaponField("type");
            int? flags = WeaponField("flags");
            // Without readable flags the weapon is not treated as one, which also keeps the flags
            // dereference below from failing.
            if (is_weapon && flags is null) is_weapon = false;
            bool magic = is_weapon && (flags!.Value & _r.Int("magicFlag")) != 0;
            // No weapon weighs 0; an unclassified, creator or zero-use weapon gives null weight,
            // which leaves attack speed null.
            int? wt = weapon is not { } wq ? 0
                : wq.Record != null && !IsCreator(wq) && !(wq.Record == "weapons" && wq.Uses == 0)
                    ? WeaponField("wt")
                    : null;
            // Null in any term, such as an unreadable item weight, makes the total weight null.
            int? weight = wt + (item is null ? 0 : ItemField("wt")) + Sum(_r.Int("propWeight"));
            // Weight above a fifth of strength slows the unit. For example speed 12, strength 13
            // and weight 7 give 12 - max(0, 7 - 2) = 7, never below 0.
            int? as_ = spd is { } sp && str is { } st && weight is { } wg
                ? Math.Max(0, sp - Math.Max(0, wg - st / 5))
                : null;
            // These bonus terms exclude the weapon's might and the unit's stat; both are added
            // only in the final Atk, so the bonus fields can be shown separately.
            int? atk = is_weapon
                ? Add([magic ? Sum(_r.Int("propMagicAtk")) : 0, Sum(_r.Int("propMt")),
                       Battalion(_r.Int("kindAtk"), magic)])
                : null;
            int? hit = is_weapon
                ? Add([Sum(_r.Int("propHit")), StatusSum(_r.Int("statusHit")),
                       Battalion(_r.Int("kindHit"))]) : null;
            int? crit = is_weapon ? Add([Sum(_r.Int("propCrit")), Battalion(_r.Int("kindCrit"))]) : null;
            int? astat = Add([Sum(_r.Int("propAs")), Battalion(_r.Int("kindAs"))]);
            int? avoid = Add([Sum(_r.Int("propAvo")), StatusSum(_r.Int("statusAvo")),
                              Battalion(_r.Int("kindAvo"))]);
            int? prt = Add([Sum(_r.Int("propPrt")), Battalion(_r.Int("kindPrt"))]);
            int? rsl = Add([Sum(_r.Int("propRsl")), Battalion(_r.Int("kindRsl"))]);

            // Hit uses dexterity for physical weapons but the dexterity and luck average for
            // magic; MagicAvo starts from the speed and luck average rather than attack speed.
            return new Numbers
            {
                Stats = s,
                StatBonus = Enumerable.Range(0, 9).Select(Bonus).ToArray(),
                MaxHp = MaxHp(),
                Atk = is_weapon ? Add([WeaponField("mt"), magic ? mag : str, atk]) : null,
                Hit = is_weapon ? Add([WeaponField("hit"), magic ? Half(dex, lck) : dex, hit]) : null,
                Crit = is_weapon ? Add([WeaponField("crit"), Half(dex, lck), crit]) : null,
                As = Add([as_, astat]),
                Avo = Add([as_, avoid]),
                MagicAvo = Add([Half(spd, lck), Sum(_r.Int("propAvo")), Sum(_r.Int("propMagicAvo")),
                                StatusSum(_r.Int("statusAvo")), Battalion(_r.Int("kindMagicAvo"))]),
                Prt = Add([def, item is null ? 0 : ItemField("mt"), prt]),
                Rsl = Add([res, rsl]),
                AtkBonus = atk, HitBonus = hit, CritBonus = crit, AsBonus = astat,
                AvoBonus = avoid, PrtBonus = prt, RslBonus = rsl,
                Range = is_weapon ? Range(weapon!.Value) : null,
                Magic = magic,
                CombatAbilities = CombatOnly(),
                WeaponType = type,
                Effective = WeaponField("effective") ?? 0,
                Brave = flags is { } f && (f & _r.Int("braveFlag")) != 0,
                Flags = flags,
            };
        }

        /// <summary>Healing amount and range of a healing spell cast by this unit.</summary>
        internal (int Amount, (int Min, int Max)? Range)? Heal(int spell)
        {
            // The spell's effect must be listed as a healing effect, and its might, the unit's
            // magic and the heal bonus must all be readable.
            if (Field("magic", spell, "effect", 0) is not { } e || !_r.In("healEffects", e)) return null;
            if (Field("magic", spell, "mt", 0) is not { } mt) return null;
            if (Stat(_r.Int("magStat")) is not { } mag) return null;
            if (Sum(_r.Int("propWhiteHeal")) is not { } bonus) return null;
            // For example might 10, magic 14 and a bonus of 5 heal 10 + 14 / 3 + 5 = 19, with
            // integer division.
            int amount = mt + mag / 3 + bonus;
            // Spell ids are placed after spellFrom, so this id makes Lookup resolve row spell of
            // the magic table, which Range then reads.
            int slot = _r.Int("spellFrom") + spell;
            return (amount, Range(Lookup(slot, null)));
        }

        /// <summary>Distinct rally statuses granted by this unit's abilities.</summary>
        internal List<int> Rallies()
        {
            // Collects the values of every rally property on the unit's abilities, without
            // checking whether the ability's condition holds.
            var rally = _r.Int("propRally");
            return Abilities().SelectMany(Props).Where(p => p.Prop == rally).Select(p => p.Value).Distinct()
                .ToList();
        }

        /// <summary>
        /// Integer average that truncates: 11 and 6 give 8; null when either side is null.
        /// </summary>
        private static int? Half(int? a, int? b) => a is { } x && b is { } y ? (x + y) / 2 : null;

        /// <summary>
        /// True when either property slot of the equipped row is the creator property.
        /// </summary>
        private bool IsCreator(Equip w) =>
            w is { Record: { } rec, Index: { } i }
            && (Field(rec, i, "prop1", 0) == _r.Int("propCreator")
                || Field(rec, i, "prop2", 0) == _r.Int("propCreator"));

        /// <summary>
        /// Returns 0, not null, when the unit has no attached battalion, has an off-type status, or
        /// its battalion id is at or above noBattalionFrom.
        /// </summary>
        private int? Battalion(int kind, bool magic = false)
        {
            int battalion = U("battalion", 0);
            if (!Attached() || AnyStatusOf(_r.Int("statusOff")) || battalion >= _r.Int("noBattalionFrom"))
                return 0;
            // For example 250 experience at 100 per level gives level 2, capped at
            // battalionLevelMax.
            int level = Math.Min(U("battalionExp", 0) / _r.Int("battalionExpPerLevel"), _r.Int("battalionLevelMax"));
            // Magic attack reads its own bonus and growth columns; every other kind indexes the
            // bonus and growth arrays by kind.
            bool magAtk = kind == _r.Int("kindAtk") && magic;
            int? bonus = magAtk ? Field("battalionData", battalion, "magAtk", 0)
                : Field("battalionData", battalion, "bonus", kind);
            int? growth = magAtk ? Field("battalionData", battalion, "magAtkGrowth", 0)
                : Field("battalionData", battalion, "growth", kind);
            // Growth is in tenths per level: bonus 3, growth 5 and level 4 give 3 + 20 / 10 = 5.
            return bonus is { } b && growth is { } g ? b + g * level / 10 : null;
        }

        /// <summary>
        /// Minimum and maximum reach of the wielded row; null when any needed field, code or range
        /// bonus cannot be read.
        /// </summary>
        private (int Min, int Max)? Range(Equip w)
        {
            if (w is not { Record: { } rec, Index: { } i }
                || Field(rec, i, "minRange", 0) is not { } min
                || Field(rec, i, "maxRange", 0) is not { } max
                || Field(rec, i, "type", 0) is not { } type)
                return null;
            // Maximum values at or above rangeCodesFrom are codes, not distances, and are resolved
            // through CodeReach.
            if (max >= _r.Int("rangeCodesFrom"))
            {
                if (CodeReach(max) is not { } reach) return null;
                max = reach;
            }
            // Starts at zero so the null-propagating additions below turn null if any range bonus
            // sum is unknown.
            int? extra = 0;
            if (rec == "magic")
            {
                if (Field(rec, i, "effect", 0) is { } e && _r.In("offensiveMagicEffects", e))
                    extra += Sum(_r.Int("propMagicRange"));
                if (type == _r.Int("typeBlack")) extra += Sum(_r.Int("propBlackRange"));
                else if (type == _r.Int("typeDark")) extra += Sum(_r.Int("propDarkRange"));
                else if (type == _r.Int("typeWhite")) extra += Sum(_r.Int("propWhiteRange"));
            }
            else if (type == _r.Int("typeBow") && max >= 2)
                extra += Sum(_r.Int("propBowRange"));
            if (extra is not { } add) return null;
            // Range bonuses extend only the maximum, which is capped at rangeMax.
            return (min, Math.Min(max + add, _r.Int("rangeMax")));
        }

        /// <summary>
        /// Null when the layout has no spell range table or the code is in neither map.
        /// </summary>
        private int? CodeReach(int code)
        {
            if (_ctx.Layout.SpellRanges is not { } ranges) return null;
            // Divisor codes scale with magic: magic 25 and divisor 2 give 12, never below 1.
            if (ranges.MagDivisors.TryGetValue(code, out int divisor))
                return Stat(_r.Int("magStat")) is { } mag ? Math.Max(1, mag / divisor) : null;
            return ranges.Reach.TryGetValue(code, out int reach) ? reach : null;
        }

        /// <summary>Abilities whose effect depends on a combat condition, for the combat preview.</summary>
        private List<CombatAbility> CombatOnly()
        {
            // Holds abilities with a condition that only a battle decides; unconditional ones are
            // already counted by Sum.
            var keep = new List<CombatAbility>();
            // Abilities() runs before _uncertain is read, since it is the receiver, so the
            // uncertain list always exists here.
            foreach (var id in Abilities().Concat(_uncertain!))
            {
                int? c = Field("skills", id, "c1", 0);
                // Skips unreadable skills and those whose condition type is the always type.
                if (c is null || c.Value == _r.Int("c1Always")) continue;
                // Kept only when at least one property slot is a combat property; unread condition
                // fields become -1.
                if (!Props(id).Any(p => _r.In("combatProps", p.Prop))) continue;
                keep.Add(new(
                    c.Value,
                    Field("skills", id, "c2", 0) ?? -1,
                    Field("skills", id, "m0", 0) ?? -1,
                    Field("skills", id, "m1", 0) ?? -1,
                    c.Value == _r.Int("c1Initiates")));
            }
            return keep;
        }

        // --- readers ---------------------------------------------------------------------------

        private static long Get(byte[] b, BattleField f, int index = 0)
        {
            // The index is added to the field offset as a byte count, not scaled by the field
            // width.
            int at = (int)f.Offset + index;
            return f.Type switch
            {
                FieldType.U8 => b[at],
                FieldType.I8 => unchecked((sbyte)b[at]),
                FieldType.U16 => BitConverter.ToUInt16(b, at),
                FieldType.I16 => BitConverter.ToInt16(b, at),
                FieldType.U32 => BitConverter.ToUInt32(b, at),
                FieldType.I32 => BitConverter.ToInt32(b, at),
                _ => (long)BitConverter.ToUInt64(b, at),
            };
        }

        /// <summary>
        /// U reads a named field of the unit record; C reads a named field of the current class
        /// row.
        /// </summary>
        private int U(string field, int index = 0) => (int)Get(_rec, _uf[field], index);
        private int C(string field, int index = 0) =>
            (int)Get(_cls, _ctx.Layout.Tables["classes"].Fields[field], index);

        /// <summary>
        /// Returns null for an unknown table, an index outside its count, an unresolved chain or a
        /// failed read.
        /// </summary>
        private byte[]? Row(string table, int index)
        {
            if (_rows.TryGetValue((table, index), out var cached)) return cached;
            byte[]? row = null;
            if (_ctx.Layout.Tables.TryGetValue(table, out var t) && index >= 0 && index < t.Count
                && t.Chain.TryResolve(_ctx.Mem, _ctx.Main, out var s))
            {
                row = new byte[t.Stride];
                if (!_ctx.Mem.TryRead(s + (ulong)index * t.Stride, row)) row = null;
            }
            _rows[(table, index)] = row;
            return row;
        }

        /// <summary>
        /// Null only when the row cannot be read.
        /// </summary>
        private int? Field(string table, int index, string field, int offset = 0)
        {
            if (Row(table, index) is not { } row) return null;
            return (int)Get(row, _ctx.Layout.Tables[table].Fields[field], offset);
        }

        /// <summary>
        /// Null when the layout declares no scalar by this name.
        /// </summary>
        private long? Scalar(string name) =>
            _ctx.Layout.Scalars.ContainsKey(name) ? BattleReader.Scalar(_ctx.Mem, _ctx.Main, _ctx.Layout, name) : null;

        /// <summary>The unit's own, personal and class abilities; empty slots are omitted.</summary>
        private List<int> Abilities()
        {
            // The first call fills both ability lists; later calls return the cached list, and the
            // uncertain list stays as built then.
            if (_abilities is not null) return _abilities;
            _abilities = [];
            _uncertain = [];
            // Own ability slots first, skipping ids listed as no ability.
            for (int i = 0; i < _r.Int("abilitySlots"); i++)
                if (!_r.In("noAbility", U("abilities", i))) _abilities.Add(U("abilities", i));
            Personal(_abilities, _uncertain);
            // Three class abilities from the class-abilities row for the record's class field; an
            // unreadable row marks the whole calc unreadable.
            for (int i = 0; i < 3; i++)
                if (Field("classAbilities", U("class", 0), "first", i) is { } a)
                {
                    if (!_r.In("noAbility", a)) _abilities.Add(a);
                }
                else if (Row("classAbilities", U("class", 0)) is null) _unreadable = true;
            return _abilities;
        }

        // The personal ability: the default or the extended one, as the saved flag says. When the
        // flag is unavailable and the two differ, both are recorded as uncertain.
        private void Personal(List<int> abilities, List<int> uncertain)
        {
            // Persons below personalByPersonBelow use their own id as the personal entry; persons
            // in the save range take it from their saveDataId; anyone else uses the record's
            // personalAbility field directly.
            int p = U("person", 0);
            int slot = p - _r.Int("personalBySaveFrom");
            int? payload;
            if (p < _r.Int("personalByPersonBelow")) payload = p;
            else if (slot >= 0 && slot < _r.Int("personalBySaveCount"))
                payload = Field("persons", p, "saveDataId", 0);
            else
            {
                if (!_r.In("noAbility", U("personalAbility", 0))) abilities.Add(U("personalAbility", 0));
                return;
            }

            // The default and extended abilities must both be readable, or the unit's sums become
            // unknown.
            if (payload is not { } tree || Field("personal", tree, "ability", 0) is not { } def
                || Field("personal", tree, "plus", 0) is not { } ext) { _unreadable = true; return; }
            int picked;
            // Order decides: the record bit for bylethPersons comes first, then the saved scalar
            // flag, then the case where only one choice is possible.
            if (_r.In("bylethPersons", p) && (U("bylethPlus", 0) & _r.Int("bylethPlusBit")) != 0)
                picked = ext;
            else if (Scalar("personalPlus") is { } flag)
                picked = flag == 1 ? ext : def;
            else if (_r.In("noAbility", ext) || ext == def)
                picked = def;
            else
            {
                // Both candidates go on the uncertain list, which Sum treats as unknown for any
                // property they touch.
                uncertain.Add(def);
                uncertain.Add(ext);
                return;
            }
            // An extended choice of no ability falls back to the default.
            if (_r.In("noAbility", picked)) picked = def;
            if (!_r.In("noAbility", picked)) abilities.Add(picked);
        }

        /// <summary>True when the skill's effect applies, false when it does not, null when it
        /// cannot be told.</summary>
        private bool? Counts(int a)
        {
            // The row check keeps the forced reads below from being null.
            if (Row("skills", a) is null) return null;
            int type = Field("skills", a, "c1", 0)!.Value;
            int mode = Field("skills", a, "c2", 0)!.Value;
            int m0 = Field("skills", a, "m0", 0)!.Value;
            int m1 = Field("skills", a, "m1", 0)!.Value;
            // Only the always condition type can hold outside a battle preview; other types are
            // reported through CombatOnly instead.
            if (type != _r.Int("c1Always")) return false;
            if (_r.In("c2Pass", mode)) return true;
            // Battalion mode: 0 needs an attached battalion, 1 needs none, 3 always holds, any
            // other value cannot be told.
            if (_r.In("c2Battalion", mode))
                return m0 switch
                {
                    0 => Attached(),
                    1 => !Attached(),
                    3 => true,
                    _ => null,
                };
            if (mode == _r.Int("c2Hp")) return HpCondition(m0, m1);
            if (mode == _r.Int("c2Weapon")) return WeaponCondition(m0, m1);
            return null;
        }

        /// <summary>
        /// The threshold is a percentage of max HP: max 40 at 50 percent gives 20, and mode 2 then
        /// holds while current HP is at least 20.
        /// </summary>
        private bool? HpCondition(int percent, int mode)
        {
            if (MaxHp() is not { } max) return null;
            int threshold = max * percent / 100;
            // A roster unit is taken to be at full HP.
            int current = _roster ? max : U("hp", 0);
            return mode switch
            {
                0 => threshold == current,
                1 => threshold != current,
                2 => threshold <= current,
                3 => threshold >= current,
                _ => null,
            };
        }

        private bool? WeaponCondition(int type, int mode)
        {
            // No weapon fails the condition; an unclassified weapon leaves it unknown.
            if (Weapon() is not { } wielded) return false;
            if (wielded.Record is null) return null;
            // Gambit ids and ids listed under noWeaponAbility never satisfy a weapon condition.
            if (wielded.Id >= _r.Int("gambitFrom") && wielded.Id < _r.Int("gambitFrom") + _r.Int("gambitCount")
                || _r.In("noWeaponAbility", wielded.Id))
                return false;
            // Only mode 0 is handled; other modes or an unreadable weapon type give null.
            if (mode != 0 || WeaponType(wielded) is not { } t) return null;
            // Types up to typeDark compare directly; anyBlackDark matches either of the two magic
            // types.
            if (type <= _r.Int("typeDark")) return t == type;
            if (type == _r.Int("anyBlackDark")) return t == _r.Int("typeBlack") || t == _r.Int("typeDark");
            return null;
        }

        /// <summary>The (property, value) pairs of a skill's three slots.</summary>
        private IEnumerable<(int Prop, int Value)> Props(int a)
        {
            // A slot with property 0 is empty; the paired value field is read only for filled
            // slots.
            for (int s = 0; s < 3; s++)
                if (Field("skills", a, $"p{s}", 0) is { } p && p != 0) yield return (p, Field("skills", a, $"v{s}", 0)!.Value);
        }

        /// <summary>A property's sum from abilities and equipment. null when any source can't be read.</summary>
        private int? Sum(int prop)
        {
            int total = 0;
            bool unknown = false;
            // Runs first so the uncertain list and the unreadable flag are set before they are
            // read.
            Abilities();
            if (_unreadable) return null;
            int circadian = _r.Int("propCircadian");
            // Circadian abilities add their value to a property listed as indoor or outdoor,
            // depending on the map.
            bool circ = _r.In("circadianIndoors", prop) || _r.In("circadianOutdoors", prop);

            // Uncertain abilities never contribute; one that touches the property makes the sum unknown.
            foreach (int combat in Abilities().Concat(_uncertain!.Select(u => -1 - u)))
            {
                bool isTop = combat < 0; int a = isTop ? -1 - combat : combat;
                var props = Props(a).ToList();
                bool sees = props.Any(p => p.Prop == prop || (circ && p.Prop == circadian));
                // Uncertain abilities get no Counts; a condition that cannot be told, or a missing
                // skill row, makes the sum unknown when it could touch the property.
                if ((isTop ? null : Counts(a)) is not { } fires)
                    unknown |= sees || Row("skills", a) is null;
                else if (fires)
                {
                    foreach (var (p, vrow) in props)
                    {
                        if (p == prop) total += vrow;
                        if (p == circadian && circ)
                        {
                            // An unknown map setting makes the sum unknown but still lets the
                            // other property slots count.
                            if (Outdoors() is not { } outdoors) { unknown = true; continue; }
                            if (outdoors ? _r.In("circadianOutdoors", prop) : _r.In("circadianIndoors", prop))
                                total += vrow;
                        }
                    }
                }
            }

            // Weapon and item property slots are added unless the property is listed as skipped
            // for items.
            if (!_r.In("itemPropsSkipped", prop))
                foreach (var outfit in new[] { Weapon(), Item() })
                {
                    if (outfit is not { Record: { } er, Index: { } i }) continue;
                    if (Field(er, (int)i, "prop1", 0) == prop) total += Field(er, (int)i, "value1", 0)!.Value;
                    if (Field(er, (int)i, "prop2", 0) == prop) total += Field(er, (int)i, "value2", 0)!.Value;
                }
            return unknown ? null : total;
        }

        private bool? Outdoors()
        {
            // _outdoorsRead lets a null result stay cached instead of being read again.
            if (_outdoorsRead) return _outdoors;
            _outdoorsRead = true;
            // When both override scalars are nonzero, outdoorsValue decides; otherwise the current
            // map's stage row does.
            if (Scalar("outdoorsSet") is { } set && Scalar("outdoorsSet2") is { } set2 && set != 0 && set2 != 0)
                return _outdoors = Scalar("outdoorsValue") is { } value ? value != 0 : null;
            return _outdoors = Scalar("mapId") is { } id
                && Field("stages", (int)id, "outdoors", 0) is { } o ? o != 0 : null;
        }

        /// <summary>
        /// Id is the raw equipped id, Record the table it resolves to, Index its row in that table,
        /// Uses the remaining uses where known.
        /// </summary>
        private readonly record struct Equip(int Id, string? Record, int? Index, int? Uses);

        private Equip? Weapon()
        {
            // 0xFFFF means nothing equipped; ids from spellFrom on are spells, and smaller values
            // are one-based inventory slots.
            int w = U("equippedWeapon", 0);
            if (w == 0xFFFF) return null;
            return w >= _r.Int("spellFrom") ? Lookup(w, null) : Slot(w);
        }

        private Equip? Item()
        {
            int x = U("equippedItem", 0);
            return x == 0xFFFF ? null : Slot(x);
        }

        /// <summary>
        /// Returns null for a slot outside the inventory or an empty slot.
        /// </summary>
        private Equip? Slot(int oneBased)
        {
            var inv = _ctx.Layout.Inventory;
            if (oneBased < 1 || oneBased > inv.Slots) return null;
            // For example slot 2 with stride 4 and offset 0x100 reads the item id at 0x104.
            int off = (int)(inv.Offset + (oneBased - 1) * (long)inv.Stride);
            int id = BitConverter.ToUInt16(_rec, off);
            return id == 0xFFFF ? null : Lookup(id, _rec[off + (int)inv.Uses]);
        }

        /// <summary>Classifies an equipped id against the game's declared ranges.</summary>
        private Equip Lookup(int id, int? uses)
        {
            // Checked in order: spells, then equipment, then weapons; ids in none of those ranges
            // get a null Record and Index.
            if (id >= _r.Int("spellFrom")) return new(id, "magic", id - _r.Int("spellFrom"), uses);
            if (id >= _r.Int("equipmentFrom") && id < _r.Int("equipmentFrom") + _ctx.Layout.Tables["equipment"].Count)
                return new(id, "equipment", id - _r.Int("equipmentFrom"), uses);
            if (id >= _r.Int("weaponFrom") && id < _r.Int("weaponFrom") + _ctx.Layout.Tables["weapons"].Count)
                return new(id, "weapons", id - _r.Int("weaponFrom"), uses);
            return new(id, null, null, uses);
        }

        private int? WeaponType(Equip w) =>
            w.Record is { } r && w.Index is { } i && Field(r, i, "type", 0) is { } t ? t : null;

        // The game's own attach byte, without claiming a battalion identity.
        private bool Attached() => !_roster && _ctx.Layout.UnitRecord is { } ur
            && (U("battalionFlags", 0) & ur.BattalionBit) != 0;

        private IEnumerable<int> StatusBits()
        {
            if (_roster) yield break;
            // Bit i lies in status byte i / 8 at position i % 8: bit 11 is byte 1, position 3.
            for (int i = 0; i < _r.Int("statusBytes") * 8; i++)
                if ((U("status", i / 8) >> i % 8 & 1) != 0) yield return i;
        }

        /// <summary>Strongest positive plus strongest negative value among the active statuses of a type.</summary>
        private int? StatusSum(int type)
        {
            // For example active values +3, +5, -2 and -4 give 5 - 4 = 1; values of 0 are ignored;
            // any unreadable active status row gives null.
            int up = 0, down = 0;
            foreach (int bit in StatusBits())
            {
                if (Field("statuses", bit, "type", 0) is not { } t
                    || Field("statuses", bit, "value", 0) is not { } v) return null;
                if (t != type) continue;
                if (v >= 1) up = Math.Max(up, v);
                else if (v < 0) down = Math.Min(down, v);
            }
            return up + down;
        }

        private bool AnyStatusOf(int type) =>
            StatusBits().Any(i => Field("statuses", i, "type", 0) == type);

        /// <summary>
        /// Per-stat battalion boost, or 0 under the same conditions that zero Battalion.
        /// </summary>
        private int? BattalionBoost(int stat) =>
            Attached() && !AnyStatusOf(_r.Int("statusOff")) && U("battalion", 0) < _r.Int("noBattalionFrom")
                ? Field("battalionData", U("battalion", 0), "boosts", stat)
                : 0;

        private int? Stat(int s)
        {
            // In battle, movement is 0 under a no-move AI or an immobilizing or off status; an AI
            // id outside the table is ignored.
            int move = _r.Int("moveStat");
            if (s == move && !_roster)
            {
                int ai = U("ai", 0);
                if (ai < _ctx.Layout.Tables["ais"].Count)
                {
                    if (Field("ais", ai, "move", 0) is not { } aiMove) return null;
                    if (_r.In("aiNoMove", aiMove)) return 0;
                }
                if (StatusBits().Any(b => _r.In("statusNoMove", b)) || AnyStatusOf(_r.Int("statusOff")))
                    return 0;
            }
            // Stat field from the record plus the class bonus.
            int value = U(BattleLayout.StatFields[s], 0) + C("bonus", s);
            bool mounted = (C("property", 0) & _r.Int("classMountedBit")) != 0;
            // The mounted change applies only when the class is mounted and the riding bit is set;
            // after a class override a mounted class with a nonzero change leaves the stat
            // unknown.
            if (mounted && (U("riding", 0) & _r.Int("ridingBit")) != 0)
                value += C("mountedChange", s);
            else if (_from != null && mounted && C("mountedChange", s) != 0)
                return null;
            // In battle, each point of the triple field adds 3 to every stat but movement.
            if (s != move && !_roster) value += U("triple", 0) * 3;
            for (int j = 0; j < _r.Int("buffSlots"); j++)
            {
                int buff = U("buffs", j);
                // Buff ids outside the buff table are treated as empty slots.
                if (buff < _ctx.Layout.Tables["buffs"].Count)
                {
                    if (Field("buffs", buff, "stats", s) is not { } add) return null;
                    value += add;
                }
            }
            // Stat properties are numbered from statFirst, so stat s sums property statFirst + s.
            if (BattalionBoost(s) is not { } boost || Sum(_r.Int("statFirst") + s) is not { } props) return null;
            value += boost + props;
            if (StatusBits().Any())
            {
                // Any active status in a group for this stat, or of a counted type, leaves the
                // stat unknown.
                if (StatusBits().Any(b => _r.StatusGroups.TryGetValue(b, out var group) && group.Contains(s)))
                    return null;
                if (StatusBits().Any(b => Field("statuses", b, "type", 0) is not { } t || _r.In("statusCounted", t)))
                    return null;
                int? all = s != move ? StatusSum(_r.Int("statusAll")) : 0;
                if (all is not { } a || StatusSum(_r.Int("statusStatFirst") + s) is not { } own) return null;
                value += a + own;
            }
            // Movement below 1 is 0 and is capped at moveMax; other stats are clamped to 0 through
            // statMax.
            return s == move
                ? value < 1 ? 0 : Math.Min(value, _r.Int("moveMax"))
                : Math.Clamp(value, 0, _r.Int("statMax"));
        }

        private int StatBase(int s)
        {
            // The mounted change is applied whenever the class is mounted, without checking the
            // riding bit.
            int value = U(BattleLayout.StatFields[s], 0) + C("bonus", s);
            if ((C("property", 0) & _r.Int("classMountedBit")) != 0) value += C("mountedChange", s);
            if (s != _r.Int("moveStat")) return Math.Clamp(value, 0, _r.Int("statMax"));
            return value >= 1 ? Math.Min(value, _r.Int("moveMax")) : 0;
        }

        private int? MaxHp()
        {
            // Null when the class's monster field is below monsterBelow.
            if (C("monster", 0) < _r.Int("monsterBelow")) return null;
            // The HP bonus always counts for a roster unit; in battle only when its flag is set.
            int hp = U("baseHp", 0) + (_roster || U("hpBonusOn", 0) != 0 ? U("hpBonus", 0) : 0);
            if (_from != null)
                hp += C("hpBonus", 0) - (int)Get(_from, _ctx.Layout.Tables["classes"].Fields["hpBonus"], 0);
            for (int i = 0; i < _r.Int("buffSlots"); i++)
            {
                int buff = U("buffs", i);
                if (buff < _ctx.Layout.Tables["buffs"].Count)
                {
                    if (Field("buffs", buff, "hp", 0) is not { } add) return null;
                    hp += add;
                }
            }
            // The total is clamped to the range 0 through hpMax.
            return Math.Clamp(hp, 0, _r.Int("hpMax"));
        }
    }
}
