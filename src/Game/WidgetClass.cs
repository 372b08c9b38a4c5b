/*
 * Init-only description of one widget class: Class, Kind and Fields must be set in every object
 * initializer, while the other members fall back to null, false or their type's default when
 * omitted.
 */
using System.Collections.Generic;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

internal sealed class WidgetClass
{
    internal required ulong Class { get; init; }
    internal required WidgetKind Kind { get; init; }
    internal ulong? Context { get; init; }
    internal ulong? Unless { get; init; }
    internal bool Prep { get; init; }
    internal int? IdCount { get; init; }
    internal WhenRule? When { get; init; }
    internal MsgRef? Title { get; init; }
    internal string? Speech { get; init; }
    internal string? LogoSpeech { get; init; }
    internal HelpRole Help { get; init; }
    internal NameRule? Items { get; init; }
    internal NameRule? Details { get; init; }
    internal NameRule? Tabs { get; init; }
    internal required Fields Fields { get; init; }
    internal ulong? ModeField { get; init; }
    internal ArtsRule? Arts { get; init; }
    internal PointerChain? Table { get; init; }
    internal bool ByCursor { get; init; }
    internal BattleRule? Battles { get; init; }
    internal QuestRule? Quests { get; init; }
    internal ConditionsRule? Conditions { get; init; }
    /// <summary>
    /// Defaults to an empty dictionary, so a widget class built without Texts still has a non-null
    /// map to query.
    /// </summary>
    internal IReadOnlyDictionary<string, MsgRef> Texts { get; init; } = new Dictionary<string, MsgRef>();
}
