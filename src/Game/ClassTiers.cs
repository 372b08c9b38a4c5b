/*
 * Builds a unit record's class list: the classes in the requested tiers it is certified for, each
 * marked current or mastered, plus a flag for classes beyond the bitmask.
 */
using FE3HAccess.Memory;

namespace FE3HAccess.Game;
internal static class ClassTiers
{
    internal static bool? Mastered(BattleContext bc, ulong record, int cls)
    {
        // One byte per class from the Mastered offset; null when the layout lacks it, the index is
        // out of range or the read fails.
        if (bc.Layout.Roster is { Mastered: { } array } && cls >= 0 && cls < bc.Layout.Roster.MasteredCount &&
            BattleReader.Read(bc.Mem, record + array + (ulong)cls, FieldType.U8) is { } flag) return flag != 0;
        return null;
    }
    internal static string Marked(string name, bool current, bool? mastered)
    {
        var marks = new List<string>();
        if (current) marks.Add("current"); if (mastered == true) marks.Add("mastered");
        return marks.Count == 0 ? name : $"{name} ({string.Join(", ", marks)})";
    }
    internal static Row? Of(BattleContext bc, ulong record, ulong certifiedAt, IReadOnlyCollection<int> tiers)
    {
        var classes = bc.Layout.Tables["classes"];
        var certificate = new byte[8];
        if (!bc.Mem.TryRead(record + certifiedAt, certificate) || BattleReader.Read(bc.Mem, record + bc.Layout.Tables["units"].Fields["class"].Offset, FieldType.U8) is not { } current || !classes.Chain.TryResolve(bc.Mem, bc.Main, out var table)) return null;
        int? Tier(int k) => BattleReader.Read(bc.Mem, (ulong)((long)table + k * (long)classes.Stride) + classes.Fields["tier"].Offset, FieldType.I8) is { } t ? (int)t : null;
        var max = certificate.Length * 8;
        var names = new List<string>();
        // The 8-byte certificate covers classes 0 to 63, class 13 being bit 5 of byte 1; classes
        // past 63 are listed only when current.
        for (int k = 0; k < classes.Count; k++) if ((k < max ? ((certificate[k / 8] >> (k % 8)) & 1) != 0 : k == current) && Tier(k) is { } tier && tiers.Contains(tier) && bc.Msg(bc.Layout.Texts["class"].Plus(k)) is { } name) names.Add(Marked(name, k == current, Mastered(bc, record, k)));
        bool monster(int k) => bc.Layout.Numbers is { } rule && BattleReader.Read(bc.Mem, (ulong)((long)table + k * (long)classes.Stride) + classes.Fields["monster"].Offset, FieldType.U8) is { } monsterClass && monsterClass < rule.Int("monsterBelow");
        bool Unknown(int k) => k != current && Tier(k) is { } tier && tiers.Contains(tier) && !monster(k);
        // Unknown is true when some class past 63 is not current, is in a requested tier and is
        // not a monster class, so the mask cannot show it.
        return new Row(names, Enumerable.Range(max, Math.Max(0, classes.Count - max)).Any(Unknown));
    }
    internal readonly record struct Row(IReadOnlyList<string> Names, bool Unknown);
}
