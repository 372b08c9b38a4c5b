/*
 * Parses the battle section of the JSON layout into a BattleLayout. Every reader returns a value
 * or throws a FormatException whose message names the dotted key path. Parse first fills the
 * scalar, table, grid and text dictionaries and checks their required names. It then builds the
 * object, where the required members throw when absent and the optional rules become null or
 * empty. Tables are parsed before the initializer because the fog, large-unit and adjutant readers
 * take the units table, and fog also takes the scalars and grids.
 */
using System.Text.Json;
using FE3HAccess.Memory;
using static FE3HAccess.Game.GameLayout;

namespace FE3HAccess.Game;

/// <summary>
/// The battle half of <see cref="GameLayout"/>. Whatever it reads it checks, so a layout with a missing
/// or malformed entry fails at load with a message naming the key that's wrong.
/// </summary>
sealed class BattleLayout {
	/// <summary>
	/// Keyed by the JSON names. Each dictionary holds at least the names in its Required array
	/// below.
	/// </summary>
	internal required IReadOnlyDictionary<string, BattleScalar> Scalars { get; init; }
	internal required IReadOnlyDictionary<string, BattleTable> Tables { get; init; }
	internal required IReadOnlyDictionary<string, BattleGrid> Grids { get; init; }
	internal required IReadOnlyDictionary<string, MsgRef> Texts { get; init; }
	internal required PointerChain PlayerName { get; init; }
	internal required BattleInventory Inventory { get; init; }
	/// <summary>
	/// Holds at least one class, since BattleGate opens only after a widget of one of these classes
	/// appears.
	/// </summary>
	internal required IReadOnlyList<ulong> HudClasses { get; init; }

	/// <summary>
	/// Each optional rule below is null when its key is absent from the layout.
	/// </summary>
	internal SpellRangeRule? SpellRanges { get; init; }
	internal UnitRecordRule? UnitRecord { get; init; }
	internal NumbersRule? Numbers { get; init; }
	internal MarksRule? Marks { get; init; }
	internal GambitAreaRule? GambitArea { get; init; }
	internal FogRule? Fog { get; init; }
	internal LargeRule? Large { get; init; }
	internal MonsterRule? Monsters { get; init; }
	internal RosterRule? Roster { get; init; }
	internal StrikesRule? Strikes { get; init; }
	internal ulong? LevelUpUnit { get; init; }
	internal PathfinderRule? Pathfinder { get; init; }
	/// <summary>The first unit index past the units table and how many slots follow it, or null.</summary>
	internal (int First, int Count)? AdjutantSlots { get; init; }
	/// <summary>Unit-history menu: the object chain, node field offsets and text rows.</summary>
	internal HistoryRule? History { get; init; }
	/// <summary>The area-byte bit that marks a square showing its changed (alternate) terrain, or null.</summary>
	internal int? ChangedBit { get; init; }
	/// <summary>The terrains that are doors, open once their square is changed.</summary>
	internal IReadOnlySet<int> DoorTerrains { get; init; } = new HashSet<int>();
	/// <summary>The name of each siege action, by its item number.</summary>
	internal IReadOnlyDictionary<int, MsgRef> SiegeNames { get; init; } = new Dictionary<int, MsgRef>();

	/// <summary>
	/// Byte width of a field type, used to check that fields fit their strides. U64, or any other
	/// type, counts as 8.
	/// </summary>
	internal static int Size(FieldType t) => t switch {
		FieldType.U8 or FieldType.I8 => 1,
		FieldType.U16 or FieldType.I16 => 2,
		FieldType.U32 or FieldType.I32 => 4,
		_ => 8,
	};

	internal static BattleLayout Parse(JsonElement b) {
		var sc = new Dictionary<string, BattleScalar>();
		// Assignment by name means a repeated JSON key keeps its last value.
		foreach (var f in Obj(b, "scalars", "battle").EnumerateObject())
			sc[f.Name] = new(Chain(f.Value, "battle.scalars." + f.Name), TypeOf(f.Value, "type", "battle.scalars." + f.Name));
		// Require throws at the first listed name that is missing.
		Require(sc, RequiredScalars, "battle.scalars");
		var tb = new Dictionary<string, BattleTable>();
		foreach (var f in Obj(b, "tables", "battle").EnumerateObject())
			tb[f.Name] = Table(f.Value, "battle.tables." + f.Name);
		// Requiring the table names first lets the next lines index tb safely.
		Require(tb, ["units", "classes", "terrainData", "moveCosts", "weapons", "persons"], "battle.tables");
		// BattleContext.PersonName reads nameId through the indexer, so it must exist.
		Require(tb["persons"].Fields, ["nameId"], "battle.tables.persons.fields");
		Require(tb["units"].Fields, UnitFields, "battle.tables.units.fields");
		Require(tb["classes"].Fields, ClassFields, "battle.tables.classes.fields");
		var gr = new Dictionary<string, BattleGrid>();
		foreach (var f in Obj(b, "grids", "battle").EnumerateObject())
			gr[f.Name] = Grid(f.Value, "battle.grids." + f.Name);
		Require(gr, RequiredGrids, "battle.grids");
		var tx = new Dictionary<string, MsgRef>();
		foreach (var f in Obj(b, "texts", "battle").EnumerateObject())
			tx[f.Name] = Ref(f.Value, "battle.texts." + f.Name);
		Require(tx, RequiredTexts, "battle.texts");
		// An exception thrown anywhere inside this initializer aborts the whole parse, and no
		// partial layout is returned.
		return new BattleLayout {
			Scalars = sc, Tables = tb, Grids = gr, Texts = tx,
			PlayerName = Chain(Obj(b, "playerName", "battle"), "battle.playerName"),
			Inventory = ParseInventory(Obj(b, "inventory", "battle")),
			HudClasses = b.TryGetProperty("hudClasses", out var h)
				&& h.ValueKind == JsonValueKind.Array && h.GetArrayLength() > 0
				? h.EnumerateArray().Select(ParseHex).ToArray()
				: throw new FormatException("layout: battle needs a non-empty 'hudClasses'"),
			QuietClasses = b.TryGetProperty("quietClasses", out var qc) && qc.ValueKind == JsonValueKind.Array
				? qc.EnumerateArray().Select(ParseHex).ToArray() : [],
			QuietUnless = Hexes(b, "quietUnless"),
			CombatClasses = b.TryGetProperty("combatClasses", out var cl) && cl.ValueKind == JsonValueKind.Array
				? cl.EnumerateArray().Select(ParseHex).ToArray() : [],
			ExpClasses = Hexes(b, "expClasses"),
			PrepClasses = Hexes(b, "prepClasses"),
			PrepMapClasses = Hexes(b, "prepMapClasses"),
			RangeCodes = b.TryGetProperty("rangeCodes", out var rc) && rc.ValueKind == JsonValueKind.Object
				? rc.EnumerateObject().ToDictionary(
					p => int.Parse(p.Name, System.Globalization.CultureInfo.InvariantCulture),
					p => p.Value.TryGetInt32(out var v) ? v
						: throw new FormatException("layout: battle.rangeCodes." + p.Name + " must be a number"))
				: new Dictionary<int, int>(),
			SpellRanges = b.TryGetProperty("spellRanges", out var sr) ? SpellRangeRule.Parse(sr) : null,
			LevelUpClasses = Hexes(b, "levelUpClasses"),
			SkillUpClasses = Hexes(b, "skillUpClasses"),
			ForecastClasses = b.TryGetProperty("forecastClasses", out var fc) && fc.ValueKind == JsonValueKind.Array
				? fc.EnumerateArray().Select(ParseHex).ToArray() : [],
			UnitRecord = b.TryGetProperty("unitRecord", out var ur) ? UnitRecordRule.Parse(ur) : null,
			Numbers = b.TryGetProperty("numbers", out var nm) ? NumbersRule.Parse(nm) : null,
			Marks = b.TryGetProperty("marks", out var mk)
				? MarksRule.Parse(mk, Chain(Obj(mk, "list", "battle.marks"), "battle.marks.list")) : null,
			Fog = b.TryGetProperty("fog", out var fg)
				? FogRule.Parse(fg, sc, gr, tb["units"]) : null,
			GambitArea = b.TryGetProperty("gambitArea", out var ga) ? GambitAreaOf(ga) : null,
			Large = b.TryGetProperty("large", out var lg) ? LargeRule.Parse(lg, tb["units"]) : null,
			Monsters = b.TryGetProperty("monsters", out var mo) ? MonstersOf(mo) : null,
			Roster = b.TryGetProperty("roster", out var ro)
				? RosterRule.Parse(ro, Chain(Obj(ro, "table", "battle.roster"), "battle.roster.table")) : null,
			LevelUpUnit = b.TryGetProperty("levelUpUnit", out var lu) ? ParseHex(lu) : null,
			Pathfinder = b.TryGetProperty("pathfinder", out var pf) ? PathfinderRule.Parse(pf) : null,
			AdjutantSlots = b.TryGetProperty("adjutantSlots", out var ad)
				? AdjutantSlotsOf(ad, tb["units"]) : null,
			History = b.TryGetProperty("history", out var hi) ? HistoryOf(hi) : null,
			Strikes = b.TryGetProperty("strikes", out var ey)
				? StrikesRule.Parse(ey, Chain(Obj(ey, "count", "battle.strikes"), "battle.strikes.count"),
					Chain(Obj(ey, "list", "battle.strikes"), "battle.strikes.list")) : null,
			// Like pathfinder.targetBit: absent means none, present must be a bit of the area byte.
			ChangedBit = !b.TryGetProperty("changedBit", out var cb) ? null
				: cb.TryGetInt32(out var cbit) && cbit is > 0 and < 256 ? cbit
				: throw new FormatException("layout: battle needs 'changedBit' as a bit of the area byte"),
			DoorTerrains = b.TryGetProperty("doorTerrains", out var dt) && dt.ValueKind == JsonValueKind.Array
				? dt.EnumerateArray().Select(x => x.TryGetInt32(out var v) && v >= 0 ? v
					: throw new FormatException("layout: battle.doorTerrains must be a list of terrain numbers")).ToHashSet()
				: new HashSet<int>(),
			SiegeNames = b.TryGetProperty("siegeNames", out var sn) && sn.ValueKind == JsonValueKind.Object
				? sn.EnumerateObject().ToDictionary(
					p => int.TryParse(p.Name, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) ? id
						: throw new FormatException("layout: battle.siegeNames." + p.Name + " must be an item number"),
					p => Ref(p.Value, "battle.siegeNames." + p.Name))
				: new Dictionary<int, MsgRef>(),
		};
	}

	/// <summary>
	/// Absent keys leave these lists and maps empty instead of null. A key whose value is not an
	/// array also gives an empty list.
	/// </summary>
	internal IReadOnlyList<ulong> QuietClasses { get; init; } = [];
	internal IReadOnlyList<ulong> QuietUnless { get; init; } = [];
	internal IReadOnlyList<ulong> CombatClasses { get; init; } = [];
	internal IReadOnlyList<ulong> ExpClasses { get; init; } = [];
	internal IReadOnlyList<ulong> PrepClasses { get; init; } = [];
	internal IReadOnlyList<ulong> PrepMapClasses { get; init; } = [];
	/// <summary>
	/// Keys must parse as integers under the invariant culture. A value that is not a 32-bit
	/// integer throws with the key named.
	/// </summary>
	internal IReadOnlyDictionary<int, int> RangeCodes { get; init; } = new Dictionary<int, int>();
	internal IReadOnlyList<ulong> LevelUpClasses { get; init; } = [];
	internal IReadOnlyList<ulong> SkillUpClasses { get; init; } = [];
	internal IReadOnlyList<ulong> ForecastClasses { get; init; } = [];
	/// <summary>
	/// Scalars every layout must define. Parse checks them through Require.
	/// </summary>
	internal static readonly string[] RequiredScalars = ["cursorX", "cursorY", "turn", "phase",
		"dangerShown", "mapCellsWide", "mapCellsHigh", "selectedUnit"];
	internal static readonly string[] StatFields = ["str", "mag", "dex", "spd", "lck", "def", "res", "mov", "cha"];
	/// <summary>
	/// The stat fields are spread in, so every unit table must carry all nine stats as well.
	/// </summary>
	internal static readonly string[] UnitFields = ["slot", "team", "x", "y", "flags", "hp", "baseHp", "level",
		"class", "person", "name", "exp", .. StatFields];
	internal static readonly string[] ClassFields = ["hpBonus"];
	/// <summary>
	/// Grids and texts every layout must name. Missing ones fail at load.
	/// </summary>
	internal static readonly string[] RequiredGrids = ["terrain", "range", "danger"];
	internal static readonly string[] RequiredTexts = ["person", "class", "terrain", "phase", "turn"];

	/// <summary>
	/// Count must be 1 to 512. The origin and size are each reached through a pointer chain of
	/// their own.
	/// </summary>
	static GambitAreaRule GambitAreaOf(JsonElement g) {
		var count = g.TryGetProperty("count", out var c) && c.TryGetInt32(out var n) && n is > 0 and <= 512 ? n
			: throw new FormatException("layout: battle.gambitArea needs 'count' from 1 to 512");
		return new(Chain(Obj(g, "slots", "battle.gambitArea"), "battle.gambitArea.slots"), count,
			Hex(g, "kindAt", "battle.gambitArea"), (uint)Hex(g, "areaKind", "battle.gambitArea"),
			(uint)Hex(g, "targetKind", "battle.gambitArea"), Hex(g, "x", "battle.gambitArea"), Hex(g, "z", "battle.gambitArea"),
			Chain(Obj(g, "originX", "battle.gambitArea"), "battle.gambitArea.originX"),
			Chain(Obj(g, "originZ", "battle.gambitArea"), "battle.gambitArea.originZ"),
			Chain(Obj(g, "size", "battle.gambitArea"), "battle.gambitArea.size"));
	}

	/// <summary>
	/// Both numbers must be positive. The first slot may not overlap the units table, so with a
	/// units count of 50, "from" 50 passes and 49 throws.
	/// </summary>
	static (int, int) AdjutantSlotsOf(JsonElement a, BattleTable units) {
		const string what = "layout: " + "battle.adjutantSlots";
		int Int(string name) => a.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) && n > 0
			? n : throw new FormatException($"{what} needs a positive '{name}'");
		var first = Int("from");
		var count = Int("count");
		if (first < units.Count) throw new FormatException(what + " must start after the units table's count");
		return (first, count);
	}

	/// <summary>
	/// Refs reads one object of text references and checks the names that HistoryRule requires for
	/// it.
	/// </summary>
	static HistoryRule HistoryOf(JsonElement h) {
		Dictionary<string, MsgRef> Refs(string name, string[] required) {
			var d = new Dictionary<string, MsgRef>();
			foreach (var f in Obj(h, name, "battle.history").EnumerateObject())
				d[f.Name] = Ref(f.Value, $"{"battle.history"}.{name}.{f.Name}");
			Require(d, required, "battle.history." + name);
			return d;
		}
		var rule = new HistoryRule(Chain(Obj(h, "object", "battle.history"), "battle.history.object"),
			Hex(h, "turns", "battle.history"), Hex(h, "lists", "battle.history"),
			Hex(h, "turn", "battle.history"), Hex(h, "seq", "battle.history"), Hex(h, "phase", "battle.history"),
			Hex(h, "type", "battle.history"), Hex(h, "unit1", "battle.history"), Hex(h, "id", "battle.history"),
			Hex(h, "unit2", "battle.history"), Hex(h, "value", "battle.history"),
			Refs("texts", HistoryRule.TextNames), Refs("names", HistoryRule.NameNames));
		// Each field offset plus its width must stay inside a 0x30-byte node. Turn, seq and value
		// are taken as two bytes, the others as one. For example, value at 0x2E ends at 0x30 and
		// passes, while 0x2F throws.
		if (new[] { rule.Turn + 2, rule.Seq + 2, rule.Phase + 1, rule.Type + 1, rule.Unit1 + 1,
				rule.Id + 1, rule.Unit2 + 1, rule.Value + 2 }.Any(e => e > 0x30))
			throw new FormatException("layout: battle.history: a node field lies past 0x30");
		return rule;
	}

	/// <summary>
	/// The integers read through Int must be positive. The hex offsets are only required to be
	/// present.
	/// </summary>
	static MonsterRule MonstersOf(JsonElement m) {
		const string what = "battle.monsters";
		int Int(string n) => m.TryGetProperty(n, out var v) && v.TryGetInt32(out var i) && i > 0
			? i : throw new FormatException($"layout: {what} needs '{n}' as a positive whole number");
		if (!m.TryGetProperty("none", out var none) || none.ValueKind != JsonValueKind.Array)
			throw new FormatException("layout: " + what + " needs 'none' as a list");
		// A repeated id in "none" appears only once in the set.
		var noneIds = none.EnumerateArray().Select(x => x.GetInt32()).ToHashSet();
		var words = new Dictionary<string, MsgRef>();
		foreach (var f in Obj(m, "words", "battle.monsters").EnumerateObject())
			words[f.Name] = Ref(f.Value, "battle.monsters.words." + f.Name);
		// These three words must be present; any others are kept as well.
		Require(words, ["barrier", "barrierAbility", "latent"], "battle.monsters.words");
		return new(Chain(Obj(m, "manager", what), what + ".manager"), Hex(m, "count", what), Hex(m, "entries", what),
			Hex(m, "stride", what), Hex(m, "record", what), Int("max"), Hex(m, "bars", what),
			Hex(m, "latent", what), Hex(m, "latentNeed", what), Int("latentCount"),
			Hex(m, "barrierAbilities", what), Int("barrierAbilityCount"), noneIds,
			Ref(m.GetProperty("abilityNames"), what + ".abilityNames"),
			Ref(m.GetProperty("barrierNames"), what + ".barrierNames"), words) {
			// The HP-percentage part of the rule is set through init members. BattleContext.MaxHp
			// uses HpCap there to cap a monster's scaled HP.
			HpPercents = Hex(m, "hpPercents", what), PercentCount = Int("percentCount"),
			DifficultyStep = Int("difficultyStep"),
			Difficulty = Chain(Obj(m, "difficulty", what), what + ".difficulty"), HpCap = Int("hpCap") };
	}

	/// <summary>
	/// An absent or non-array key gives an empty array.
	/// </summary>
	static ulong[] Hexes(JsonElement b, string name) =>
		b.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
			? a.EnumerateArray().Select(ParseHex).ToArray() : [];

	/// <summary>
	/// Offset, stride and uses are required, and slots must be positive. Flags is 0 when absent,
	/// and so is dropBit when absent or not an integer.
	/// </summary>
	static BattleInventory ParseInventory(JsonElement iv) {
		var off = Hex(iv, "offset", "battle.inventory");
		var stride = Hex(iv, "stride", "battle.inventory");
		var slots = iv.TryGetProperty("slots", out var s) && s.TryGetInt32(out var count) && count > 0
			? count : throw new FormatException("layout: battle.inventory needs a positive 'slots'");
		var uses = Hex(iv, "uses", "battle.inventory");
		return new(off, stride, slots, uses) {
			Flags = iv.TryGetProperty("flags", out _) ? Hex(iv, "flags", "battle.inventory") : 0,
			DropBit = iv.TryGetProperty("dropBit", out var db) && db.TryGetInt32(out var b) ? b : 0,
		};
	}

	/// <summary>
	/// The table object itself carries the base and offsets of its pointer chain. Count must be
	/// positive.
	/// </summary>
	static BattleTable Table(JsonElement t, string where) {
		if (!t.TryGetProperty("count", out var c) || !c.TryGetInt32(out var count) || count <= 0)
			throw new FormatException("layout: " + where + " needs a positive 'count'");
		var stride = Hex(t, "stride", where);
		var fields = new Dictionary<string, BattleField>();
		foreach (var f in Obj(t, "fields", where).EnumerateObject()) {
			var field = Field(f.Value, where + ".fields." + f.Name);
			// A field must end within one record. With stride 0x10, a u32 at 0xC ends at 0x10 and
			// passes, while one at 0xD is rejected.
			if ((ulong)((long)field.Offset + Size(field.Type)) > stride)
				throw new FormatException($"layout: {where}.fields.{f.Name} doesn't fit in the stride");
			fields[f.Name] = field;
		}
		return new(Chain(t, where), count, stride, fields);
	}

	/// <summary>
	/// Without rowStride, rows are taken to be one cell stride apart. A row stride smaller than the
	/// cell stride is rejected.
	/// </summary>
	static BattleGrid Grid(JsonElement g, string where) {
		var stride = Hex(g, "stride", where);
		var row = g.TryGetProperty("rowStride", out _) ? Hex(g, "rowStride", where) : stride;
		if (!g.TryGetProperty("field", out var f)) throw new FormatException("layout: " + where + " needs 'field'");
		var field = Field(f, where + ".field");
		if ((ulong)((long)field.Offset + Size(field.Type)) > stride || row < stride)
			throw new FormatException("layout: " + where + " field, stride and rowStride don't fit together");
		return new(Chain(g, where), stride, row, field);
	}

	/// <summary>
	/// Reads a two-element array: the hex offset, then the type name.
	/// </summary>
	static BattleField Field(JsonElement v, string where) {
		if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 2)
			throw new FormatException("layout: " + where + " must be [\"0x offset\", \"type\"]");
		return new(ParseHex(v[0]), TypeName(v[1].GetString(), where));
	}

	/// <summary>
	/// A missing type reaches TypeName as null and is reported as unknown.
	/// </summary>
	static FieldType TypeOf(JsonElement o, string name, string where) =>
		TypeName(o.TryGetProperty(name, out var v) ? v.GetString() : null, where);

	/// <summary>
	/// There is no signed 64-bit name, so "i64" is rejected.
	/// </summary>
	static FieldType TypeName(string? s, string where) => s switch {
		"u8" => FieldType.U8, "i8" => FieldType.I8, "u16" => FieldType.U16, "i16" => FieldType.I16,
		"u32" => FieldType.U32, "i32" => FieldType.I32, "u64" => FieldType.U64,
		_ => throw new FormatException($"layout: {where} has unknown type '{s}'"),
	};

	/// <summary>
	/// Both elements must be 32-bit integers: the string table, then the entry.
	/// </summary>
	static MsgRef Ref(JsonElement v, string where) {
		if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 2
			|| !v[0].TryGetInt32(out var t) || !v[1].TryGetInt32(out var e))
			throw new FormatException("layout: " + where + " must be [table, entry]");
		return new(t, e);
	}

	/// <summary>
	/// Base is required. Offsets must be an array, which may be empty.
	/// </summary>
	static PointerChain Chain(JsonElement c, string where) {
		var b = Hex(c, "base", where);
		var o = c.TryGetProperty("offsets", out var of) && of.ValueKind == JsonValueKind.Array
			? of.EnumerateArray().Select(ParseHex).ToArray()
			: throw new FormatException("layout: " + where + " needs 'offsets'");
		return new(b, o);
	}

	/// <summary>
	/// A missing key throws; a present one is parsed by ParseHex.
	/// </summary>
	static ulong Hex(JsonElement o, string name, string where) =>
		o.TryGetProperty(name, out var v) ? ParseHex(v) : throw new FormatException($"layout: {where} needs '{name}'");

	/// <summary>
	/// The property must exist and be a JSON object.
	/// </summary>
	static JsonElement Obj(JsonElement o, string name, string where) =>
		o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object
			? v : throw new FormatException($"layout: {where} needs '{name}'");

	static void Require<T>(IReadOnlyDictionary<string, T> d, IEnumerable<string> names, string where) {
		foreach (var n in names) if (!d.ContainsKey(n))
			throw new FormatException($"layout: {where} needs '{n}'");
	}
}
