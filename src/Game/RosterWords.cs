using System.Globalization;
using System.Linq;

namespace FE3HAccess.Game;

/// <summary>
/// What the unit screens add about one unit: weapons, staves, books and items one by one,
/// and what they have learned.
/// </summary>
internal static class RosterWords
{
	/// <summary>The items, one sentence for the selection and the record.</summary>
	internal static string? Items(MenuContext ctx, BattleContext bc, ulong record, bool equipped = false)
	{
		var all = ItemList(ctx, bc, record, equipped);
		// No items, or no label text, gives null rather than a bare label.
		return all.Count == 0 || ctx.Msg(ctx.Layout.Text("itemsLabel")) is not { } label
			? null
			: label + ": " + string.Join(", ", all);
	}

	/// <summary>The items as separate words, for the record's lines.</summary>
	internal static List<string> ItemList(MenuContext ctx, BattleContext bc, ulong record, bool equipped = false)
	{
		var fields = bc.Layout.Tables["units"].Fields;
		// Slots are stored one-based in the equipped fields, so slot i matches the value i + 1;
		// zero matches no slot.
		var equippedWeapon = equipped ? BattleReader.Read(ctx.Mem, record + fields["equippedWeapon"].Offset, FieldType.U16) : null;
		var equippedItem = equipped ? BattleReader.Read(ctx.Mem, record + fields["equippedItem"].Offset, FieldType.U16) : null;
		var result = new List<string>();
		for (int i = 0; i < bc.Layout.Inventory.Slots; i++)
		{
			var word = Slot(ctx, bc, record, i);
			if (word != null)
				result.Add(word + (equippedWeapon == i + 1 || equippedItem == i + 1 ? ", equipped" : ""));
		}
		return result;
	}

	/// <summary>One slot: the name with its uses.</summary>
	internal static string? Slot(MenuContext ctx, BattleContext bc, ulong record, int index)
	{
		var box = bc.Layout.Inventory;
		if (index < 0 || index >= box.Slots)
			return null;
		ulong offset = record + box.Offset + (ulong)index * box.Stride;
		// An id of 0 or 0xffff marks an empty slot, which adds no word.
		if (ctx.U16(offset) is not { } id || id == 0 || id == 0xffff)
			return null;
		if (ctx.U8(offset + box.Uses) is not { } uses || ctx.Layout.ItemData?.Name(ctx, id) is not { } name)
			return null;
		// Equipment keeps a value in the uses byte too; the item's range tells it apart.
		var range = ctx.Layout.ItemData.RangeOf(id);
		// Only an item whose range starts at the equipment value (600 unless the layout's numbers
		// say otherwise) loses its uses; an item with no range always gets them.
		var used = range is not null && range.From == (bc.Layout.Numbers?.Int("equipmentFrom") ?? 600)
			? null
			: ItemBox.Uses(ctx.Layout.ItemData.MaxUses(ctx, id), uses);
		return used == null ? name : name + " " + used;
	}

	/// <summary>Experience to the next level, if it has one.</summary>
	internal static string? Exp(MenuContext ctx, BattleContext bc, ulong record, int? level)
	{
		// A unit known not to have joined, or with no level or experience to read, gives no line;
		// an unknown joined state still reads.
		if (level is not { } lv || UnitRecord.Joined(bc, record) == false
			|| !bc.Layout.Tables["units"].Fields.TryGetValue("exp", out var field)
			|| BattleReader.Read(ctx.Mem, record + field.Offset, field.Type) is not { } exp
			|| UnitRecord.ExpToNext(bc, lv, (int)exp) is not { } to)
			return null;
		return string.Create(C, $"{to} to next level");
	}

	/// <summary>The record a roster place shows.</summary>
	internal static ulong? RecordOfInventory(MenuContext ctx, BattleContext bc, ulong inventory) =>
		Roster.RecordOfInventory(bc, inventory) is { } rec ? rec
		: BattleReader.SlotOfInventory(ctx.Mem, ctx.MainBase, bc.Layout, inventory) is { } slot
			? BattleReader.RecordOfSlot(ctx.Mem, ctx.MainBase, bc.Layout, slot) : null;

	/// <summary>One unit's side of Enter: name, rank, level, HP and skills.</summary>
	internal static InfoBuffer? UnitBuffer(MenuContext ctx, BattleContext bc, ulong inventory)
	{
		// The roster list gives the record directly; the battle's slots are the fallback.
		var unit = bc.Layout.Tables["units"];
		ulong record;
		Numbers? numbers;
		// The roster's record comes first; the battle slot is used only when the roster has none
		// for this place.
		if (Roster.RecordOfInventory(bc, inventory) is { } at)
		{
			record = at;
			numbers = UnitNumbers.OfRoster(bc, at);
		}
		else if (BattleReader.SlotOfInventory(ctx.Mem, ctx.MainBase, bc.Layout, inventory) is { } slot
			&& BattleReader.RecordOfSlot(ctx.Mem, ctx.MainBase, bc.Layout, slot) is { } rec)
		{
			record = rec;
			numbers = UnitNumbers.Of(bc, slot);
		}
		else
		{
			return null;
		}
		// Without a person name the whole buffer is dropped, even when level and class read.
		if (ctx.U16(record + unit.Fields["person"].Offset) is not { } person || bc.PersonName(person) is not { } name)
			return null;
		int? @class = ctx.U8(record + unit.Fields["class"].Offset) is { } c ? c : null;
		int? lv = ctx.U8(record + unit.Fields["level"].Offset) is { } level ? level : null;
		var words = new List<string>();
		// The null entries stand for missing parts; InfoBuffers.Of receives them as they are.
		words.Add(lv == null ? null! : string.Create(C, $"Level {lv}"));
		words.Add(@class == null ? null! : bc.Msg(bc.Layout.Texts["class"].Plus(@class.Value))!);
		words.Add(numbers?.MaxHp is { } max ? string.Create(C, $"HP {max} of {max}") : null!);
		words.AddRange(InfoBuffers.Split(UnitRecord.SkillListAt(bc, record)));
		return InfoBuffers.Of(name, words.ToArray());
	}

	/// <summary>The unit's learned spells with their uses.</summary>
	internal static string? LearnedMagic(MenuContext ctx, BattleContext bc, ulong record)
	{
		// An empty list of spells still reads as the label with the none text, not as null.
		string none = ctx.Msg(ctx.Layout.Text("none"))!;
		var words = Spells(ctx, bc, record)
			.Select(s => SpellWords(ctx, bc, record, s.Id, s.Uses))
			.Where(s => s != null)
			.ToList();
		return ctx.Msg(ctx.Layout.Text("learnedMagicLabel")) is not { } label
			? null
			: label + ": " + (words.Count > 0 ? string.Join(", ", words) : none);
	}

	internal static IEnumerable<Spell> Spells(MenuContext ctx, BattleContext bc, ulong record)
	{
		if (bc.Layout.UnitRecord is not { } rule)
			yield break;
		var unit = bc.Layout.Tables["units"].Fields;
		// Black spells come before white spells, each read slot by slot at the same index in the
		// spell and uses arrays.
		foreach (var (ids, uses) in new[] { ("blackSpells", "blackUses"), ("whiteSpells", "whiteUses") })
			for (int i = 0; i < rule.SpellSlots; i++)
				if (ctx.U8(record + unit[ids].Offset + (ulong)i) is { } spell && spell != rule.NoSpell
					&& ctx.U8(record + unit[uses].Offset + (ulong)i) is { } u)
					yield return new Spell(spell, u);
	}

	/// <summary>One spell's name with its uses.</summary>
	internal static string? SpellWords(MenuContext ctx, BattleContext bc, ulong record, int spell, int uses)
	{
		if (ctx.Layout.Fields is not { } fields
			|| ctx.Msg(fields.SpellNames.Plus(fields.SpellFrom + spell)) is not { } name)
			return null;
		var usesText = SpellUses(ctx, bc, record, spell, uses);
		return usesText == null ? name : name + " " + usesText;
	}

	/// <summary>The spell's uses, against the full count the unit's class and abilities give it.</summary>
	internal static string? SpellUses(MenuContext ctx, BattleContext bc, ulong record, int spell, int uses)
	{
		var ids = new List<int>();
		var unit = bc.Layout.Tables["units"].Fields;
		// Without a class no full count can be worked out, so the uses read alone.
		long? k = unit.TryGetValue("class", out var field)
			? BattleReader.Read(ctx.Mem, record + field.Offset, field.Type) : null;
		if (ctx.Layout.Abilities is { } rule)
		{
			if (UnitAbilities.Equipped(ctx, rule, record) is { } ab)
				ids.AddRange(ab);
			if (k is { } kls && UnitAbilities.ClassAbilities(ctx, rule, (int)kls) is { } ca)
				ids.AddRange(ca);
		}
		int? stock = k is { } cls ? UnitRecord.FullUses(bc, spell, ids, (int)cls) : null;
		// A unit holding more uses than the computed full count reads its uses alone instead of a
		// wrong "5 of 3".
		if (stock is not { } full || uses > full)
			return ItemBox.Uses(null, uses);
		return string.Create(C, $"{uses} of {full} uses");
	}

	private static readonly CultureInfo C = CultureInfo.InvariantCulture;
}
