/*
 * Reads the game's strike list from memory into Strike values. Read resolves the count and list
 * addresses from the layout and rejects a count above Max. It reads every record in one block,
 * then decodes each fixed-stride record's fields at their layout offsets, as little-endian
 * integers and nonzero flag bytes.
 */
namespace FE3HAccess.Game;

// One record of the game's strike list: who struck whom, the damage, and
// the outcome flags.
internal readonly record struct Strike(ulong Striker, ulong Struck, int Damage,
	bool Hit, bool Crit, bool Kill, bool Played);

// Reads the strike list's records from game memory.
internal static class StrikeList
{
	internal static IReadOnlyList<Strike>? Read(BattleContext ctx)
	{
		var rule = ctx.Layout.Strikes;
		if (rule is null
			|| !rule.Count.TryResolve(ctx.Mem, ctx.Main, out var amountAddress)
			|| BattleReader.Read(ctx.Mem, amountAddress, FieldType.U32) is not { } raw
			|| raw < 0 || raw > rule.Max
			|| !rule.List.TryResolve(ctx.Mem, ctx.Main, out var address))
			return null;

		var count = (int)raw;
		var bytes = new byte[count * (int)rule.Stride];
		// With a count of zero the read is skipped, so an empty array comes back.
		if (count > 0 && !ctx.Mem.TryRead(address, bytes)) return null;

		var result = new Strike[count];
		for (var i = 0; i < count; i++)
		{
			// Record i starts at i times Stride; with a stride of 0x40, record 2 spans bytes 0x80
			// to 0xBF.
			var record = bytes.AsSpan(i * (int)rule.Stride, (int)rule.Stride);
			result[i] = new Strike(
				System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(record[(int)rule.Striker..]),
				System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(record[(int)rule.Struck..]),
				System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(record[(int)rule.Damage..]),
				record[(int)rule.Hit] != 0,
				record[(int)rule.Crit] != 0,
				record[(int)rule.Kill] != 0,
				record[(int)rule.Played] != 0);
		}
		return result;
	}
}
