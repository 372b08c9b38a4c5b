/*
 * Groups a pointer chain, eleven ulong values and two string-keyed MsgRef maps into one immutable
 * record, with two fixed arrays of key strings.
 */
using System.Collections.Generic;
using FE3HAccess.Game;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// As a record, two rules are equal only when every member matches, and the two dictionaries are
/// compared by reference, not by content.
/// </summary>
internal sealed record HistoryRule(
    PointerChain Object, ulong Turns, ulong Lists, ulong Turn, ulong Seq, ulong Phase,
    ulong Type, ulong Unit1, ulong Id, ulong Unit2, ulong Value,
    IReadOnlyDictionary<string, MsgRef> Texts, IReadOnlyDictionary<string, MsgRef> Names)
{
    internal static readonly string[] TextNames =
    [
        "fight", "began", "dealt", "usedSpell", "defeated", "fell", "chest",
        "steal", "rally", "dance", "restored", "moved", "waited", "usedItem",
        "tookAction", "usedArt", "usedName", "sothis",
    ];

    internal static readonly string[] NameNames = ["arts", "spells", "gambits", "monsterArts"];
}
