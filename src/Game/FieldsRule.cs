/*
 * Builds the immutable set of Fields menu settings from one JSON object in a layout file. Parse
 * reads the numeric entries through the supplied fields callback and the message references
 * through the msg callback. It checks and converts the integer lists, the label object and the
 * hex-keyed grid maps itself. A missing required key or a wrong JSON shape raises a
 * FormatException whose message names the path under menus.fields.
 */
namespace FE3HAccess.Game;

/// <summary>
/// The cursorwalk menu facts for the Fields family (menus.fields): which flags
/// mark shown UI boxes, where the item/spell/skill lists live, the menu labels
/// and grids, and what the equipment skill-bonus bytes mean.
/// </summary>
internal sealed record FieldsRule(
    ulong HelpBox, ulong HelpFlags, int HelpShown, ulong HelpTitle, ulong HelpText,
    ulong ItemBox, ulong ItemFlags, int ItemShown, ulong Item, ulong Uses, ulong PanelFlags,
    int Selected, ulong Cursor, ulong Column, int SpellFrom,
    MsgRef SpellNames, MsgRef SpellDescriptions, MsgRef SkillNames,
    IReadOnlyList<int> TypeSkills,
    IReadOnlyDictionary<string, MsgRef> Labels,
    IReadOnlyDictionary<ulong, IReadOnlyList<IReadOnlyList<string>>> Maps,
    IReadOnlyList<int> HealEffects)
{
    /// <summary>Names of the equipment spell-grant bits; absent means the dump has
    /// no spell-grant table.</summary>
    internal MsgRef? EffNames { get; init; }
    /// <summary>Bits set on in the spell-grant mask at this build.</summary>
    internal int EffBits { get; init; }

    /// <summary>Names of the skill-bonus bit-bytes; empty when the dump has none.</summary>
    internal IReadOnlyDictionary<int, MsgRef> BonusLabels { get; init; } = new Dictionary<int, MsgRef>();

    /// <summary>
    /// The callbacks receive the JSON value plus a dotted path for their error messages, and the
    /// result keeps whatever numbers and MsgRefs they return.
    /// </summary>
    internal static FieldsRule Parse(System.Text.Json.JsonElement e,
        Func<System.Text.Json.JsonElement, string, MsgRef> msg, Func<System.Text.Json.JsonElement, string, Fields> fields)
    {
        // Throwing here, rather than falling back to a default, makes a missing required entry
        // fail the whole layout load.
        System.Text.Json.JsonElement Req(string name) =>
            e.TryGetProperty(name, out var v) ? v : throw new FormatException($"layout: {"menus.fields"} needs '{name}'");
        // Only an array whose elements all fit in Int32 passes, so [3, 7] gives {3, 7}, while [3,
        // 7.5] or a bare number throws; an empty array yields an empty list.
        int[] IntList(string name) =>
            Req(name).ValueKind == System.Text.Json.JsonValueKind.Array && Req(name).EnumerateArray().All(x => x.TryGetInt32(out _))
                ? Req(name).EnumerateArray().Select(x => x.GetInt32()).ToArray()
                : throw new FormatException($"layout: {"menus.fields"}.{name} must be a list of whole numbers");

        var f = fields(e, "menus.fields");
        if (Req("labels").ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new FormatException("layout: menus.fields.labels must be an object");
        // Keys are the JSON property names as written, so two labels with the same name make
        // ToDictionary throw.
        var labels = Req("labels").EnumerateObject().ToDictionary(p => p.Name, p => msg(p.Value, "menus.fields.labels." + p.Name));
        var typeSkills = IntList("typeSkills");
        var maps = new Dictionary<ulong, IReadOnlyList<IReadOnlyList<string>>>();
        if (Req("maps").ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new FormatException("layout: menus.fields.maps must be an object");
        foreach (var p in Req("maps").EnumerateObject())
        {
            if (!p.Name.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("layout: menus.fields.maps keys must be 0x classes");
            // The digits after the prefix are read as hexadecimal, so "0x1A" becomes 26; "0x1a"
            // and "0x01A" give the same key, and the later one overwrites the earlier.
            var key = Convert.ToUInt64(p.Name[2..], 16);
            if (p.Value.ValueKind != System.Text.Json.JsonValueKind.Array)
                throw new FormatException($"layout: {"menus.fields"}.maps.{p.Name} must be rows");
            // JSON null cells stay null, so a grid row can have gaps; a cell that is neither null
            // nor a string makes GetString throw.
            maps[key] = p.Value.EnumerateArray()
                .Select(row => row.ValueKind == System.Text.Json.JsonValueKind.Array
                    ? (IReadOnlyList<string>)row.EnumerateArray().Select(c => c.ValueKind == System.Text.Json.JsonValueKind.Null ? null : c.GetString()).ToArray()
                    : throw new FormatException($"layout: {"menus.fields"}.maps.{p.Name} rows must be lists")
                ).ToArray();
        }
        return new FieldsRule(
            f["helpBox"], f["helpFlags"], f.Int("helpShown"), f["helpTitle"], f["helpText"],
            f["itemBox"], f["itemFlags"], f.Int("itemShown"), f["item"], f["uses"], f["panelFlags"],
            f.Int("selected"), f["cursor"], f["column"], f.Int("spellFrom"),
            msg(Req("spellNames"), "menus.fields.spellNames"), msg(Req("spellDescriptions"), "menus.fields.spellDescriptions"),
            msg(Req("skillNames"), "menus.fields.skillNames"), typeSkills, labels, maps, IntList("healEffects"))
        {
            // effBits is read only when effNames is present, so a layout without the spell-grant
            // table needs no effBits and gets 0; bonusLabels keys must parse as int, and "3" and
            // "03" would collide in ToDictionary.
            EffNames = e.TryGetProperty("effNames", out var ef) ? msg(ef, "menus.fields.effNames") : null,
            EffBits = e.TryGetProperty("effNames", out _) ? f.Int("effBits") : 0,
            BonusLabels = e.TryGetProperty("bonusLabels", out var bl)
                ? (bl.ValueKind == System.Text.Json.JsonValueKind.Object ? bl : throw new FormatException("layout: menus.fields.bonusLabels must be an object"))
                    .EnumerateObject().ToDictionary(p => int.TryParse(p.Name, out var b) ? b : throw new FormatException("layout: menus.fields.bonusLabels keys must be whole numbers"),
                        p => msg(p.Value, "menus.fields.bonusLabels." + p.Name))
                : new Dictionary<int, MsgRef>()
        };
    }
}
