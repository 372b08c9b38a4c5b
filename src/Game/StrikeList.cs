namespace FE3HAccess.Game;

/// <summary>
/// A strike the engine recorded, decoded. The flags are plain booleans. Kind names the combat family
/// (v.0.9.0.48 EB28E3A1).
/// </summary>
readonly record struct Strike(ulong Striker, ulong Struck, int Damage, bool Hit, bool Crit, bool Kill,
    bool Played, int Recover = 0, int Kind = 0, int? Crest = null, int Skills = 0,
    bool Adjutant = false, bool Guarded = false);

/// <summary>Reads the engine's strike log.</summary>
static class StrikeList {
    // | One record per strike, up to a count word after the array: groupStrikeList
    // | 05B37FB0, downlist serializer 0C16D9A7; played and family: 0C7EC28C.
    // | v.0.9.0.48
    internal static IReadOnlyList<Strike>? Read(BattleContext ctx) {
        StrikesRule? rule = ctx.Layout.Strikes;
        if (rule is null || !rule.Count.TryResolve(ctx.Mem, ctx.Main, out ulong counter))
            return null;
        // A negative count or one above rule.Max is rejected before it sizes the buffer.
        if (BattleReader.Read(ctx.Mem, counter, FieldType.U32) is not { } n || n < 0 || n > rule.Max
            || !rule.List.TryResolve(ctx.Mem, ctx.Main, out ulong array))
            return null;

        int stride = (int)rule.Stride;
        var buf = new byte[(int)n * stride];
        // One read covers the whole array; a zero count skips it and returns an empty list.
        if (n > 0 && !ctx.Mem.TryRead(array, buf)) return null;

        var result = new Strike[n];
        for (int i = 0; i < n; i++) {
            var span = buf.AsSpan(i * stride, stride);
            // The Played byte holds two fields: bit 0 is Played and the bits above are Skills, so
            // 0x07 is played with Skills 3. A Crest byte equal to NoCrest becomes null.
            result[i] = new Strike(
                System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(span[(int)rule.Striker..]),
                System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(span[(int)rule.Struck..]),
                System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(span[(int)rule.Damage..]),
                span[(int)rule.Hit] != 0,
                span[(int)rule.Crit] != 0,
                span[(int)rule.Kill] != 0,
                (span[(int)rule.Played] & 1) != 0,
                System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(span[(int)rule.Recover..]),
                span[(int)rule.Kind],
                span[(int)rule.Crest] == rule.NoCrest ? null : span[(int)rule.Crest],
                span[(int)rule.Played] >> 1,
                span[(int)rule.Adjutant] != 0,
                span[(int)rule.Guarded] != 0);
        }
        return result;
    }
}
