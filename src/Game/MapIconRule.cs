/*
 * Builds the map icon settings from one JSON section of the layout file. The settings hold pointer
 * chains, named fields, talk pairs, category end values, always-listed faculty ids and a message
 * reference. Parse reads the section's fields first and touches each required name before it
 * parses the list properties. Pointer chains, the message and the fields come from delegates the
 * caller passes in. A missing or misshapen list property stops parsing with a FormatException that
 * names the section.
 */
using System.Text.Json;
using FE3HAccess.Memory;
using static FE3HAccess.Game.GameLayout;

namespace FE3HAccess.Game;

/// The layout the map icons are decided from, read from the layout file's map icon section.
internal sealed record MapIconRule(
    PointerChain Game, PointerChain Npcs, PointerChain Seen, PointerChain SpecialFlags,
    PointerChain Talks, PointerChain Global, PointerChain Faculty, PointerChain Player, PointerChain Shop,
    IReadOnlyList<(int From, int To)> SpecialTalks,
    IReadOnlyList<ulong> CategoryEnds,
    IReadOnlyList<int> AlwaysFaculty,
    MsgRef Training,
    Fields F)
{
    /// <summary>
    /// Prefixed to every error message so a failure points at this section of the layout file.
    /// </summary>
    private const string Scope = "menus.mapIcons";

    /// <summary>
    /// Each of these names is looked up in the parsed fields once, before the lists are read.
    /// </summary>
    private static readonly string[] Needed =
    [
        "npcRecords", "npcSlots", "leader", "noLeader",
        "talks", "talkCount", "firstTalks", "groups", "groupStride", "groupLast", "groupExtra", "groupIndex", "talkMax", "entry", "person",
        "eventFlags", "eventFlagMax", "specialFrom",
        "talkCounts", "talkArrays", "talkArrayStride", "talkEntryStride", "kindA", "kindB", "maxCategory", "kindOn", "kindOff",
        "npcCount", "roster", "rosterCount", "rosterStride", "rosterPerson", "personMax", "unitFlags",
        "recruitedBit", "offBit", "merchantBits", "dimitriFlags", "dimitriBit",
        "facultyCount", "facultyEntries", "facultyStride", "facultyRecord", "facultyId", "facultyLimit", "recordPerson", "recordMask", "recordFixed",
        "facultyDone", "facultyDoneMax",
        "skills", "skillCount", "open",
        "trainingFlag",
        "quests", "trainingQuest", "questAccepted", "questDone", "chapterAt", "chapterTable", "chapterRecord", "noTraining",
        "merchant", "shopAt", "shopBit", "seteth", "setethChapter", "dimitri", "manuela"
    ];

    internal static MapIconRule Parse(
        JsonElement e,
        Func<JsonElement, string, PointerChain> chain,
        Func<JsonElement, string, MsgRef> msg,
        Func<JsonElement, string, Fields> fields)
    {
        // An absent property throws at once instead of yielding a default element.
        JsonElement Prop(string name) => e.TryGetProperty(name, out JsonElement l)
            ? l
            : throw new FormatException($"layout: {Scope} needs '{name}'");

        Fields F = fields(e, Scope);
        foreach (string name in Needed) _ = F[name];

        JsonElement st = Prop("specialTalks");
        if (st.ValueKind != JsonValueKind.Array)
            throw new FormatException($"layout: {Scope}.specialTalks must be a list");

        (int, int)[] special = st.EnumerateArray().Select(p =>
        {
            // Each entry must be a two-element array, so [3, 7] becomes the pair (3, 7), and any
            // other shape is rejected.
            if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() != 2)
                throw new FormatException($"layout: {Scope}.specialTalks takes [from, to] pairs");
            return (p[0].GetInt32(), p[1].GetInt32());
        }).ToArray();

        JsonElement ce = Prop("categoryEnds");
        if (ce.ValueKind != JsonValueKind.Array)
            throw new FormatException($"layout: {Scope}.categoryEnds must be a list");

        // Each element goes through ParseHex from the statically imported GameLayout.
        ulong[] ends = ce.EnumerateArray().Select(ParseHex).ToArray();

        JsonElement af = Prop("alwaysFaculty");
        if (af.ValueKind != JsonValueKind.Array)
            throw new FormatException($"layout: {Scope}.alwaysFaculty must be a list");

        int[] faculty = af.EnumerateArray().Select(x => x.GetInt32()).ToArray();

        // The Talks chain is read from the "talkManager" key, not "talks", which is a field name
        // in Needed.
        return new MapIconRule(
            chain(e, "game"), chain(e, "npcs"), chain(e, "seen"), chain(e, "specialFlags"),
            chain(e, "talkManager"), chain(e, "global"), chain(e, "faculty"), chain(e, "player"), chain(e, "shop"),
            special,
            ends,
            faculty,
            msg(Prop("training"), $"{Scope}.training"),
            F);
    }
}
