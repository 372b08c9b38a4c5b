/*
 * Turns the JSON object at menus.abilities into an immutable rule, throwing FormatException when a
 * required part is missing or has the wrong shape. Parse gets three callbacks that build pointer
 * chains, message references and field sets from sub-objects. This code checks only that each
 * required name is present and each value has the right JSON kind. Texts and words keep every
 * entry the layout gives, including extra ones.
 */
using System.Text;
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>The layout's menus.abilities: where the abilities page finds its record, the
/// skill, personal, class and arts tables, and its texts and words.</summary>
internal sealed record AbilitiesRule
{
    /// <summary>
    /// Keys that must exist in the "record" field set. The arrays below do the same for "skills",
    /// "personal", "classes" and "arts".
    /// </summary>
    private static readonly string[] RecordFields =
        ["person", "level", "class", "learned", "learnedHigh", "highFrom", "abilityCount", "equipped",
         "equippedSlots", "noAbility", "artsLearned", "artCount", "artsEquipped", "artSlots"];

    private static readonly string[] SkillFields =
        ["stride", "sort", "flags", "hiddenBit", "classAbilityBit", "classOnly", "classLimit"];

    private static readonly string[] PersonFields =
        ["stride", "count", "ability", "plus", "saveDataId", "bylethPlusFrom"];

    private static readonly string[] ClassFields = ["stride", "count", "first", "slots"];

    private static readonly string[] ArtFields =
        ["stride", "avoid", "might", "crit", "hit", "requiredClass", "cost", "maxRange", "minRange", "anyClass"];

    /// <summary>
    /// Every one of these must appear under "text"; Parse rejects the layout otherwise.
    /// </summary>
    private static readonly string[] TextNames =
        ["names", "descriptions", "artNames", "artDescriptions", "classNames", "class", "available",
         "availableArts", "cost", "personalArt", "rng", "mt", "hit", "crit", "avo", "trade"];

    private static readonly string[] WordNames = ["personal", "equipped"];

    internal required Fields Record { get; init; }
    internal required PointerChain Skills { get; init; }
    internal required Fields Skill { get; init; }
    internal required PointerChain Personal { get; init; }
    internal required Fields Person { get; init; }
    internal required IReadOnlyList<int> Byleth { get; init; }
    internal required PointerChain ClassTable { get; init; }
    internal required Fields Class { get; init; }
    internal required PointerChain Chapter { get; init; }
    internal required PointerChain Arts { get; init; }
    internal required Fields Art { get; init; }
    internal required IReadOnlyDictionary<string, MsgRef> Texts { get; init; }
    internal required IReadOnlyDictionary<string, string> Words { get; init; }

    /// <summary>
    /// For a rule built by Parse, every name in TextNames resolves; any other name works only if
    /// the layout happened to supply it.
    /// </summary>
    internal MsgRef Text(string name) => Texts[name];

    internal static AbilitiesRule Parse(
        JsonElement body, Func<JsonElement, string, PointerChain> chain,
        Func<JsonElement, string, MsgRef> msg, Func<JsonElement, string, Fields> fields)
    {
        const string where = "menus.abilities";
        // A property that exists but is not a JSON object (an array, a string, null) fails just
        // like a missing one.
        JsonElement Obj(string name)
        {
            if (!body.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Object)
                throw new FormatException($"layout: {where} needs '{name}'");
            return v;
        }

        Fields F(string name, string[] need)
        {
            var f = fields(Obj(name), $"{where}.{name}");
            // Each required key is indexed once and the value thrown away, so any error the Fields
            // indexer raises for an absent key happens at load rather than when the page reads it.
            foreach (var k in need) _ = f[k];
            return f;
        }

        var texts = new Dictionary<string, MsgRef>();
        // If the JSON repeats a name, the later value overwrites the earlier one.
        foreach (var p in Obj("text").EnumerateObject())
            texts[p.Name] = msg(p.Value, $"{where}.text.{p.Name}");
        foreach (var need in TextNames)
            if (!texts.ContainsKey(need)) throw new FormatException($"layout: {where}.text needs '{need}'");

        var words = new Dictionary<string, string>();
        foreach (var p in Obj("words").EnumerateObject())
        {
            if (p.Value.ValueKind != JsonValueKind.String)
                throw new FormatException($"layout: {where}.words.{p.Name} must be a string");
            words[p.Name] = p.Value.GetString()!;
        }
        foreach (var need in WordNames)
            if (!words.ContainsKey(need)) throw new FormatException($"layout: {where}.words needs '{need}'");

        var personal = Obj("personal");
        // Each element must be a number that fits an int, so 3.5 or 1e10 is rejected. An empty
        // list passes, which leaves Byleth empty.
        if (!personal.TryGetProperty("byleth", out var b) || b.ValueKind != JsonValueKind.Array
            || !b.EnumerateArray().All(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out _)))
            throw new FormatException($"layout: {where}.personal needs 'byleth' as a list of person numbers");
        var byleth = b.EnumerateArray().Select(x => x.GetInt32()).ToArray();

        // Unlike the table chains, which are read from each sub-object's "table" entry, the
        // chapter chain comes from "chapter" directly on the abilities object.
        return new AbilitiesRule
        {
            Record = F("record", RecordFields),
            Skills = chain(Obj("skills"), "table"), Skill = F("skills", SkillFields),
            Personal = chain(personal, "table"), Person = F("personal", PersonFields),
            Byleth = byleth,
            ClassTable = chain(Obj("classes"), "table"), Class = F("classes", ClassFields),
            Chapter = chain(body, "chapter"),
            Arts = chain(Obj("arts"), "table"), Art = F("arts", ArtFields),
            Texts = texts, Words = words
        };
    }
}
