using System.Collections.Generic;
using System;

namespace FE3HAccess.Game;

// The layout's "battle.roster": the save's roster records, <count>
// of them <stride> bytes apart from the table base. The person id is
// a word at "person", the partner's person id a word at "partner",
// and the flag byte at "flags" holds the take-part, must-deploy and
// adjutant bits. An adjutant's aid is the class table's "aid" field,
// which "aidNames" maps to a text.
internal sealed record RosterRule(
    FE3HAccess.Memory.PointerChain Table, ulong Stride, int Count, ulong Person, ulong Flags,
    int TakesPart, int MustDeploy, int Adjutant, ulong Partner, int NoPerson,
    System.Collections.Generic.IReadOnlyDictionary<int, MsgRef> AidNames)
{
    internal ulong? Mastered { get; init; }
    internal int MasteredCount { get; init; }
    internal int DeployBit { get; init; }

    internal static RosterRule Parse(System.Text.Json.JsonElement r, FE3HAccess.Memory.PointerChain table)
    {
        ulong Hex(string name) => r.TryGetProperty(name, out var t) ? GameLayout.ParseHex(t)
            : throw new System.FormatException($"layout: battle.roster needs '{name}'");
        int Int(string name) => r.TryGetProperty(name, out var t) && t.TryGetInt32(out var n) && n >= 0 ? n
            : throw new System.FormatException($"layout: battle.roster needs '{name}' as a whole number");
        if (!r.TryGetProperty("aidNames", out var names) || names.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new System.FormatException("layout: battle.roster needs 'aidNames'");
        var aid = new System.Collections.Generic.Dictionary<int, MsgRef>();
        foreach (var pair in names.EnumerateObject())
        {
            // NumberStyles.None takes digits only, so a sign, a space or a hex key is refused
            // rather than read as some other key.
            if (!int.TryParse(pair.Name, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var key))
                throw new System.FormatException("layout: battle.roster.aidNames keys must be numbers");
            // Each name is a [table, entry] pair of whole numbers; anything else stops the parse
            // rather than leaving an aid without a text.
            if (pair.Value.ValueKind != System.Text.Json.JsonValueKind.Array || pair.Value.GetArrayLength() != 2
                || !pair.Value[0].TryGetInt32(out var tab) || !pair.Value[1].TryGetInt32(out var entry))
                throw new System.FormatException($"layout: battle.roster.aidNames.{pair.Name} must be [table, entry]");
            aid[key] = new MsgRef(tab, entry);
        }
        var rule = new RosterRule(table, Hex("stride"), Int("count"),
            Hex("person"), Hex("flags"), Int("takesPart"), Int("mustDeploy"), Int("adjutant"), Hex("partner"), Int("noPerson"), aid)
        {
            Mastered = r.TryGetProperty("mastered", out _) ? Hex("mastered") : null,
            MasteredCount = r.TryGetProperty("masteredCount", out _) ? Int("masteredCount") : 0,
            DeployBit = r.TryGetProperty("deployBit", out _) ? Int("deployBit") : 0,
        };
        // Each field is read at its offset inside a record, so a word needs two bytes and the flag
        // byte one before the stride ends; a count outside 1 to 1000 is refused, so the scans
        // never run on nothing or run far.
        if (rule.Person + 2 > rule.Stride || rule.Flags + 1 > rule.Stride || rule.Partner + 2 > rule.Stride
            || rule.Count is < 1 or > 1000)
            throw new System.FormatException("layout: battle.roster: its fields don't fit in the stride");
        // The mastered run is MasteredCount bytes from its offset, so offset 0x40 with 8 bytes
        // needs a stride of at least 0x48.
        if (rule.Mastered is { } mastered && mastered + (ulong)rule.MasteredCount > rule.Stride)
            throw new System.FormatException("layout: battle.roster: the mastered bytes don't fit in the stride");
        return rule;
    }
}

// Reads of the roster records in place.
internal static class Roster
{
    private static ulong? Base(BattleContext bc)
        => bc.Layout.Roster is { } r && r.Table.TryResolve(bc.Mem, bc.Main, out var b) ? b : null;
    private static long? Read(BattleContext bc, ulong at, FieldType t) => BattleReader.Read(bc.Mem, at, t);

    // The roster record a person id names, the first if more than
    // one carries it.
    internal static ulong? Record(BattleContext bc, int person)
    {
        // The no-person id marks an empty record, so asking for it would match the first empty
        // slot; a negative id can match no word.
        if (bc.Layout.Roster is not { } r || Base(bc) is not { } b
            || person < 0 || person == r.NoPerson) return null;
        for (int i = 0; i < r.Count; i++)
        {
            ulong record = b + (ulong)i * r.Stride;
            if (Read(bc, record + r.Person, FieldType.U16) == person) return record;
        }
        return null;
    }

    // The roster record an inventory belongs to: the inventory less
    // the inventory offset less the table base, if that lands on a
    // record.
    internal static ulong? RecordOfInventory(BattleContext bc, ulong inventory)
    {
        // Checked first because the subtraction is unsigned and would wrap below the first
        // inventory.
        if (bc.Layout.Roster is not { } r || Base(bc) is not { } b || inventory < b + bc.Layout.Inventory.Offset)
            return null;
        // With a table base 0x1000, an inventory offset 0x20 and a stride 0x100, inventory 0x1220
        // gives offset 0x200, which is record 2 at 0x1200.
        ulong offset = inventory - bc.Layout.Inventory.Offset - b;
        return offset % r.Stride == 0 && offset / r.Stride < (ulong)r.Count ? b + offset : null;
    }

    // Whether an address is one of the roster's records.
    internal static bool IsRecord(BattleContext bc, ulong record)
        => bc.Layout.Roster is { } r && Base(bc) is { } b
            && record >= b && (record - b) % r.Stride == 0 && (record - b) / r.Stride < (ulong)r.Count;

    internal static int? Person(BattleContext bc, ulong record) => bc.Layout.Roster is { } r && Read(bc, record + r.Person, FieldType.U16) is { } p && p != r.NoPerson ? (int)p : null;
    internal static int? Flags(BattleContext bc, ulong record) => bc.Layout.Roster is { } r && Read(bc, record + r.Flags, FieldType.U8) is { } f ? (int)f : null;
    /// <summary>
    /// An adjutant keeps the take-part bit but is not counted as deployed, so both rows and counts
    /// treat it apart.
    /// </summary>
    internal static bool? Deployed(BattleContext bc, ulong record) => bc.Layout.Roster is { } r && Flags(bc, record) is { } f ? (f & r.TakesPart) != 0 && (f & r.Adjutant) == 0 : null;
    internal static bool? IsAdjutant(BattleContext bc, ulong record) => bc.Layout.Roster is { } r && Flags(bc, record) is { } f ? (f & r.Adjutant) != 0 : null;
    internal static bool? MustDeploy(BattleContext bc, ulong record) => bc.Layout.Roster is { } r && Flags(bc, record) is { } f ? (f & r.MustDeploy) != 0 : null;

    // "deployed" and "must take part" unless choosing, then the
    // pair's words.
    internal static IEnumerable<string> RowWords(BattleContext bc, ulong record, bool choosing = false)
    {
        if (!choosing && Deployed(bc, record) == true) yield return "deployed";
        if (!choosing && MustDeploy(bc, record) == true) yield return "must take part";
        if (PairWords(bc, record, choosing) is { } w) yield return w;
    }

    // The partner a record names, trusted only when that partner's
    // own record names it back.
    internal static int? Partner(BattleContext bc, ulong record)
    {
        // A record naming itself or the no-person id has no partner.
        if (bc.Layout.Roster is not { } r || Person(bc, record) is not { } person
            || Read(bc, record + r.Partner, FieldType.U16) is not { } pid
            || pid == r.NoPerson || pid == person) return null;
        // Only a pair whose records name each other both ways counts, so a stale one-sided link is
        // dropped.
        if (Record(bc, (int)pid) is not { } other
            || Read(bc, other + r.Partner, FieldType.U16) != person) return null;
        return (int)pid;
    }

    // The aid name of the record's class, or null.
    internal static string AidName(BattleContext bc, ulong record)
    {
        var classes = bc.Layout.Tables["classes"];
        if (bc.Layout.Roster is not { } r
            || !classes.Fields.TryGetValue("aid", out var aid)
            || Read(bc, record + bc.Layout.Tables["units"].Fields["class"].Offset, FieldType.U8) is not { } job
            || job >= classes.Count || !classes.Chain.TryResolve(bc.Mem, bc.Main, out var base_)
            || Read(bc, base_ + (ulong)job * classes.Stride + aid.Offset, aid.Type) is not { } raw
            || !r.AidNames.TryGetValue((int)raw, out var @ref)) return null;
        return bc.Msg(@ref);
    }

    // An adjutant's aid and whom it is for; otherwise the partner's
    // aid and name, or, for a candidate, the record's own aid name.
    internal static string PairWords(BattleContext bc, ulong record, bool candidate = false)
    {
        int? other = Partner(bc, record);
        // An adjutant speaks its own aid, with the partner's name only when a mutual partner and a
        // name are both found.
        if (IsAdjutant(bc, record) == true)
            return AidName(bc, record) is not { } aid ? null
                : other is { } o && bc.PersonName(o) is { } gets ? $"{aid} for {gets}"
                : aid;
        // Others speak the partner's aid with the partner's name; without one, only a candidate
        // falls back to its own aid.
        return other is { } p && Record(bc, p) is { } pr
            && AidName(bc, pr) is { } partnerAid && bc.PersonName(p) is { } name ? $"{partnerAid}: {name}"
            : !candidate ? null
            : AidName(bc, record);
    }

    // (taking part, adjutants) over the whole roster, by the same
    // flag bits the rows read, or null without the save's roster.
    internal static (int Deployed, int Adjutants)? Counts(BattleContext bc)
    {
        if (bc.Layout.Roster is not { } r || Base(bc) is not { } b) return null;
        int deployed = 0, adjutants = 0;
        for (int i = 0; i < r.Count; i++)
        {
            ulong record = b + (ulong)i * r.Stride;
            // Empty records and unreadable flags are left out, so the totals match what the rows
            // can show.
            if (Person(bc, record) is null || Flags(bc, record) is not { } flags) continue;
            // The adjutant bit is tested first, so an adjutant with the take-part bit is counted
            // only as an adjutant.
            if ((flags & r.Adjutant) != 0) adjutants++;
            else if ((flags & r.TakesPart) != 0) deployed++;
        }
        return (deployed, adjutants);
    }
}
