/*
 * Reads the layout file's battle numbers object into named whole numbers, named lists and
 * status-byte groups, then serves lookups by name. Parse walks each property once. Numbers and
 * "0x" strings become ints, arrays become lists, and the statusGroups object maps each decimal key
 * to its list. After that pass, each name in IntNames and ListNames must be present, so later
 * lookups with those names always find an entry.
 */
namespace FE3HAccess.Game;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// The battle's numbers from the layout file: record offsets and bits, kinds,
/// word windows, statuses, caps and the lists of codes, each looked up by name.
/// </summary>
internal sealed class NumbersRule
{
    /// <summary>Every number, by the name the code reads it by, each checked
    /// at load: a missing line in the layout file fails loading.</summary>
    private static readonly string[] IntNames =
    [
        // record deltas and bits
        "ridingBit", "classMountedBit", "monsterBelow", "buffSlots",
        "statusBytes", "abilitySlots", "bylethPlusBit",
        "personalByPersonBelow", "personalBySaveFrom", "personalBySaveCount",
        "statFirst", "moveStat",
        "propMt", "propHit", "propCrit", "propAvo", "propMagicAvo", "propPrt",
        "propRsl", "propAs", "propMagicAtk", "propWeight", "propBowRange",
        "propMagicRange", "propBlackRange", "propDarkRange", "propWhiteRange",
        "propCircadian", "propCreator",
        // proficiency mask rows
        "c1Always", "c2Hp", "c2Weapon", "anyBlackDark",
        // kinds
        "typeBow", "typeBlack", "typeWhite", "typeDark",
        // word windows
        "weaponFrom", "equipmentFrom", "spellFrom", "gambitFrom", "gambitCount",
        // statuses
        "statusAll", "statusStatFirst", "statusHit", "statusAvo", "statusOff",
        // windows, caps and roster rules
        "statMax", "moveMax", "rangeMax", "rangeCodesFrom", "hpMax",
        "battalionLevelMax", "battalionExpPerLevel", "noBattalionFrom",
        "doubleGap", "hitMax",
        "kindAtk", "kindHit", "kindCrit", "kindAvo", "kindMagicAvo",
        "kindPrt", "kindRsl", "kindAs",
        "magicFlag", "braveFlag", "previewFlags",
        "supportReach", "rosterSize", "c1Initiates", "supportFrom", "flierTypeBit", "adjutantLevels",
        "propWhiteHeal", "magStat", "propRally", "c2Gambit", "c2SelfFoe", "magicWeaponCode", "effectiveMask", "skillCount", "artCount",
        "abilityHighFrom", "abilityCount",
    ];

    /// <summary>
    /// Lists that must be present at load; extra arrays in the file are kept as well and can be
    /// read by name.
    /// </summary>
    private static readonly string[] ListNames =
    [
        "noAbility", "bylethPersons", "itemPropsSkipped",
        "circadianIndoors", "circadianOutdoors", "c2Pass", "c2Battalion", "combatProps", "damageEffects", "offensiveMagicEffects", "noWeaponAbility",
        "statusCounted", "statusNoMove", "aiNoMove",
        "healEffects", "typeOnFoot", "typePersonBits",
    ];

    private readonly IReadOnlyDictionary<string, int> _ints;
    private readonly IReadOnlyDictionary<string, int[]> _lists;

    // The {status byte: statuses} groups, for parts that read the same byte.
    internal IReadOnlyDictionary<int, int[]> StatusGroups { get; }

    /// <summary>
    /// A name absent from the file throws KeyNotFoundException here; only names listed above are
    /// sure to exist.
    /// </summary>
    internal int Int(string name) => _ints[name];
    internal IReadOnlyList<int> List(string name) => _lists[name];
    /// <summary>
    /// Linear search: In("c2Pass", 3) is true only when 3 appears in that list.
    /// </summary>
    internal bool In(string list, int value) => _lists[list].Contains(value);

    private NumbersRule(IReadOnlyDictionary<string, int> ints,
        IReadOnlyDictionary<string, int[]> lists, IReadOnlyDictionary<int, int[]> groups)
    { _ints = ints; _lists = lists; StatusGroups = groups; }

    internal static NumbersRule Parse(JsonElement n)
    {
        var ints = new Dictionary<string, int>();
        var lists = new Dictionary<string, int[]>();
        var groups = new Dictionary<int, int[]>();
        // A key seen twice keeps its last value, since each branch assigns through the indexer.
        foreach (var p in n.EnumerateObject())
        {
            // Keys starting with an underscore are ignored whatever their value, so they are never
            // checked.
            if (p.Name.StartsWith('_')) continue;
            // A number that is not a 32-bit integer, such as 3.5 or 3000000000, fails TryGetInt32
            // and reaches the final throw. A hex value above int.MaxValue throws OverflowException
            // from the checked cast.
            if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out int v))
                ints[p.Name] = v;
            else if (p.Value.ValueKind == JsonValueKind.String
                && p.Value.GetString() is string s && s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                ints[p.Name] = checked((int)GameLayout.ParseHex(p.Value));
            else if (p.Value.ValueKind == JsonValueKind.Array)
                lists[p.Name] = Ints(p.Value, $"battle.numbers.{p.Name}");
            else if (p.Name == "statusGroups" && p.Value.ValueKind == JsonValueKind.Object)
                foreach (var g in p.Value.EnumerateObject())
                    groups[int.TryParse(g.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int b) ? b
                            : throw new FormatException($"layout: battle.numbers.statusGroups.{g.Name} must be a status bit")] =
                        Ints(g.Value, $"battle.numbers.statusGroups.{g.Name}");
            else throw new FormatException($"layout: battle.numbers.{p.Name} must be a whole number, a list or statusGroups");
        }
        // These checks run after the whole pass, so the order of entries in the file does not
        // matter.
        foreach (var name in IntNames)
            if (!ints.ContainsKey(name)) throw new FormatException($"layout: battle.numbers needs '{name}'");
        foreach (var name in ListNames)
            if (!lists.ContainsKey(name)) throw new FormatException($"layout: battle.numbers needs '{name}'");
        return new(ints, lists, groups);
    }

    /// <summary>
    /// All elements are checked before any is read, so one bad element fails the whole list. An
    /// empty array passes and yields an empty list.
    /// </summary>
    private static int[] Ints(JsonElement a, string where) =>
        a.ValueKind == JsonValueKind.Array && a.EnumerateArray().All(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out _))
            ? [.. a.EnumerateArray().Select(x => x.GetInt32())]
            : throw new FormatException($"layout: {where} must be a list of whole numbers");
}
