using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

// The battalions' layout: the entry fields, the table of battalion records, the gambit dictionary,
// the gambit uses and the texts they are read out with.
internal sealed record BattalionRule
{
    /// <summary>
    /// EntryFields also requires noOwner, none, expPerLevel and maxLevel, beyond those listed here.
    /// </summary>
    internal required Fields Entry { get; init; }           // atRecord, owner, exp, endurance, battalion, gambit
    internal required PointerChain Data { get; init; }      // the table of battalion records
    internal required Fields Battalion { get; init; }       // stride, count, endurance, the eight stat vectors, rank
    internal required PointerChain Gambits { get; init; }   // the gambit dictionary
    internal required Fields Gambit { get; init; }          // stride, count, mt, hit, weaponType, whiteMagic
    internal required PointerChain Uses { get; init; }      // how many times a "uses" gambit keeps working
    internal required Fields Use { get; init; }             // stride, count, uses, area
    internal required IReadOnlyDictionary<string, MsgRef> Texts { get; init; }

    /// <summary>
    /// Throws KeyNotFoundException for a name not in the layout. Parse only guarantees the names in
    /// TextNames.
    /// </summary>
    internal MsgRef Text(string name) => Texts[name];

    static readonly string[] EntryFields = { "atRecord", "owner", "exp", "endurance", "battalion", "gambit", "noOwner", "none", "expPerLevel", "maxLevel" };
    static readonly string[] DataFields = { "stride", "count", "endurance", "physAtk", "physAtkGrowth", "magAtk", "magAtkGrowth",
        "hit", "hitGrowth", "crit", "critGrowth", "avo", "avoGrowth", "prt", "prtGrowth", "rsl", "rslGrowth", "cha", "rank" };
    static readonly string[] GambitFields = { "stride", "count", "mt", "hit", "weaponType", "whiteMagic" };
    static readonly string[] UseFields = { "stride", "count", "uses", "area" };
    static readonly string[] TextNames = { "names", "descriptions", "gambitNames", "gambitDescriptions", "barracks",
        "endurance", "battalionLevel", "lv", "exp", "max", "assigned", "authority", "ranks",
        "gambit", "physAtk", "magAtk", "hit", "crit", "avo", "prt", "rsl", "cha", "mt", "heal" };

    // Throws on a declared shape that is missing, so a wrong layout answers nothing rather than wrong words.
    internal static BattalionRule Parse(JsonElement b, Func<JsonElement, string, PointerChain> chain,
                                        Func<JsonElement, string, MsgRef> msg, Func<JsonElement, string, Fields> fields)
    {
        JsonElement Obj(string name)
        {
            // A missing section, or one that is not a JSON object, fails the whole parse and names
            // the section.
            if (!b.TryGetProperty(name, out var o) || o.ValueKind != JsonValueKind.Object)
                throw new FormatException($"layout: menus.battalions needs '{name}'");
            return o;
        }
        Fields F(string name, string[] need)
        {
            var f = fields(Obj(name), "menus.battalions." + name);
            // Each needed field is looked up once and the value thrown away. This only makes the
            // indexer throw now for a missing field, not later while reading.
            foreach (var n in need) _ = f[n];
            return f;
        }
        var text = new Dictionary<string, MsgRef>();
        // Every entry under text is kept, even extra ones. Only the TextNames are required, and a
        // repeated name keeps its last value.
        foreach (var t in Obj("text").EnumerateObject())
            text[t.Name] = msg(t.Value, "menus.battalions.text." + t.Name);
        foreach (var n in TextNames) if (!text.ContainsKey(n)) throw new FormatException($"layout: menus.battalions.text needs '{n}'");

        // data, gambits and gambitUses each supply both a pointer chain under "table" and their
        // field sets from the same object.
        return new BattalionRule
        {
            Entry = F("entry", EntryFields),
            Data = chain(Obj("data"), "table"),
            Battalion = F("data", DataFields),
            Gambits = chain(Obj("gambits"), "table"),
            Gambit = F("gambits", GambitFields),
            Uses = chain(Obj("gambitUses"), "table"),
            Use = F("gambitUses", UseFields),
            Texts = text
        };
    }
}
