/*
 * Builds a strike-record layout from a JSON object, reading each field offset and the stride as
 * hex through GameLayout.ParseHex and taking max, noCrest and assistKind as plain integers, while
 * the count and list chains come from the caller. A missing or malformed property throws
 * FormatException naming the key, and so does a field whose end passes the stride.
 */
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// The "battle.strikes" layout key: where the strike records' count and list
/// live, how far apart the records are, and each field's offset inside a record.
/// Every field has to fit inside the stride.
/// </summary>
internal sealed record StrikesRule(
    PointerChain Count, PointerChain List, ulong Stride, int Max,
    ulong Striker, ulong Struck, ulong Damage, ulong Hit, ulong Crit,
    ulong Kill, ulong Played, ulong Recover, ulong Kind, ulong Crest, int NoCrest,
    int AssistKind, ulong Adjutant, ulong Guarded)
{
    internal static StrikesRule Parse(JsonElement m, PointerChain count, PointerChain list)
    {
        const string where = "battle.strikes";
        ulong Hex(string name)
        {
            if (!m.TryGetProperty(name, out var v))
                throw new FormatException($"layout: {where} needs '{name}'");
            return GameLayout.ParseHex(v);
        }
        // max must be an integer from 1 to 64; zero, a negative value or anything above 64 throws.
        var max = m.TryGetProperty("max", out var mx) && mx.TryGetInt32(out var mi) && mi is > 0 and <= 64
            ? mi : throw new FormatException($"layout: {where} needs 'max' from 1 to 64");
        int Int(string name)
        {
            // Unlike Hex, these values are read as int32 JSON numbers rather than through
            // ParseHex.
            if (!m.TryGetProperty(name, out var v) || !v.TryGetInt32(out var n))
                throw new FormatException($"layout: {where} needs '{name}' as a number");
            return n;
        }
        var r = new StrikesRule(count, list,
            Stride: Hex("stride"), Max: max,
            Striker: Hex("striker"), Struck: Hex("struck"),
            Damage: Hex("damage"), Hit: Hex("hit"), Crit: Hex("crit"), Kill: Hex("kill"),
            Played: Hex("played"), Recover: Hex("recover"), Kind: Hex("kind"),
            Crest: Hex("crest"), NoCrest: Int("noCrest"),
            AssistKind: Int("assistKind"), Adjutant: Hex("adjutant"), Guarded: Hex("guarded"));
        // Each term is a field's offset plus the byte width the check assumes for it (8, 4 or 1).
        // With stride 0x20, striker at 0x18 ends at 0x20 and passes, while striker at 0x19 ends at
        // 0x21 and throws.
        if (new[] {
                r.Striker + 8, r.Struck + 8, r.Damage + 4, r.Hit + 1, r.Crit + 1,
                r.Kill + 1, r.Played + 1, r.Recover + 4, r.Kind + 1, r.Crest + 1,
                r.Adjutant + 1, r.Guarded + 1 }.Any(e => e > r.Stride))
            throw new FormatException($"layout: {where}: its fields don't fit in the stride");
        return r;
    }
}
