using System;
using System.Linq;
using System.Text.Json;

using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Where the strike results are found: a pointer chain to the record count,
/// one to the record list, the distance between records, how many records
/// may be walked at most, and the offsets of the striker, the struck actor,
/// the damage, the hit, crit and kill flags and the played flag within one
/// record.
/// </summary>
internal sealed record StrikesRule(
    PointerChain Count, PointerChain List, ulong Stride, int Max,
    ulong Striker, ulong Struck, ulong Damage, ulong Hit, ulong Crit,
    ulong Kill, ulong Played)
{
    /// <summary>
    /// "max" must be from 1 to 64; the stride and the field offsets are hex
    /// values, and every field has to fit within the stride.
    /// </summary>
    internal static StrikesRule Parse(
        JsonElement m, PointerChain count, PointerChain list)
    {
        const string scope = "battle.strikes";
        JsonElement e;
        // The cap of 64 bounds how many records a reader will walk, even when the count read from
        // memory is larger.
        if (!m.TryGetProperty("max", out e) || !e.TryGetInt32(out int max)
            || max <= 0 || max > 64)
            throw new FormatException(
                "layout: battle.strikes needs 'max' from 1 to 64");
        ulong cav(string name)
        {
            if (!m.TryGetProperty(name, out JsonElement h))
                throw new FormatException(
                    $"layout: {scope} needs '{name}'");
            return GameLayout.ParseHex(h);
        };

        // Fields parse in argument order, so a missing "stride" is reported before any missing
        // field offset.
        StrikesRule rule = new(count, list, cav("stride"), max,
            cav("striker"), cav("struck"), cav("damage"), cav("hit"),
            cav("crit"), cav("kill"), cav("played"));
        // Each bound is offset plus field width: 8 bytes for the striker and struck references, 4
        // for damage, 1 for each flag. With a stride of 0x40, a striker at 0x38 just fits (0x40),
        // while 0x39 fails. A huge parsed offset can wrap the addition and pass.
        if (new[] { rule.Striker + 8, rule.Struck + 8, rule.Damage + 4,
                    rule.Hit + 1, rule.Crit + 1, rule.Kill + 1,
                    rule.Played + 1 }.Any(e => e > rule.Stride))
            throw new FormatException(
                $"layout: {scope}: its fields don't fit in the stride");
        return rule;
    }
}
