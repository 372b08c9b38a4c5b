/*
 * Builds the spoken summary of a stage's objectives and armies from game memory, using
 * where-to-read data that ConditionsRule parses from the layout JSON. View follows the game
 * pointer chain to read scenario, mode and house bytes, then uses the scenario to index a table of
 * stride-sized records, whose victory and defeat bytes select message texts. It then adds the turn
 * number, on-map unit counts per team and the player's unacted units, joining all present lines
 * into one MenuView. Any part it cannot read is left out rather than failing the whole view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// Where a stage's objectives and the words around them are found.
internal sealed record ConditionsRule
{
    internal required PointerChain Game { get; init; }
    internal required ulong ModeField { get; init; }
    internal required ulong HouseField { get; init; }
    internal required ulong ScenarioField { get; init; }
    internal required PointerChain Scenarios { get; init; }
    internal required ulong Stride { get; init; }
    internal required int Count { get; init; }
    internal required ulong Victory { get; init; }
    internal required ulong CasualDefeat { get; init; }
    internal required ulong Defeat { get; init; }
    internal required MsgRef Texts { get; init; }
    internal required MsgRef Names { get; init; }
    internal required IReadOnlyDictionary<string, MsgRef> Words { get; init; }

    internal static ConditionsRule Parse(JsonElement b, string where,
        Func<JsonElement, string, PointerChain> chain,
        Func<JsonElement, string, MsgRef> msg,
        Func<JsonElement, string, Fields> fields)
    {
        // A missing required property stops parsing with a FormatException that names both the
        // rule and the property.
        JsonElement P(string name) => b.TryGetProperty(name, out var v) ? v
            : throw new FormatException($"layout: {where} needs '{name}'");

        Fields f = fields(b, where);
        var words = new Dictionary<string, MsgRef>();
        foreach (var w in P("words").EnumerateObject())
            words[w.Name] = msg(w.Value, where + ".words." + w.Name);
        // Only these six words are required; "allyUnits" and "thirdArmy" may be absent, because
        // View looks them up with TryGetValue.
        foreach (string key in new[] { "victory", "defeat", "yourUnits", "enemyUnits", "untapped", "turn" })
            if (!words.ContainsKey(key))
                throw new FormatException($"layout: {where}.words needs '{key}'");

        return new ConditionsRule
        {
            Game = chain(b, "game"), ModeField = f["mode"], HouseField = f["house"], ScenarioField = f["scenario"],
            Scenarios = chain(b, "scenarios"), Stride = f["stride"], Count = f.Int("count"),
            Victory = f["victory"], CasualDefeat = f["casualDefeat"], Defeat = f["defeat"],
            Texts = msg(P("texts"), where + ".texts"), Names = msg(P("names"), where + ".names"),
            Words = words,
        };
    }
}

/// The last stage's objectives and the army, read out when asked. Nothing here
/// changes what the screen does.
internal static class Conditions
{
    /// <summary>
    /// A house byte of AshenWolves gets no name or objectives at all, and a house above MaxRoute
    /// reads the base defeat field without an offset.
    /// </summary>
    const int MaxRoute = 3, AshenWolves = 5;

    // Same numbering as the roster's teams.
    static readonly (string Word, int Team)[] ArmyWords = [("yourUnits", 0), ("enemyUnits", 1), ("allyUnits", 2), ("thirdArmy", 3)];

    /// <summary>
    /// Returns null when the class has no conditions rule or no battle is in progress.
    /// </summary>
    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var r = c.Conditions;
        if (r is null || ctx.Battle is not { } b) return null;

        var inv = System.Globalization.CultureInfo.InvariantCulture;

        // Reading the game's state into what the board can show.
        int? scenario = null, mode = null, house = null;
        // If the chain fails, all three stay null: the name and objectives are skipped, but the
        // turn and army lines can still appear.
        if (r.Game.TryResolve(ctx.Mem, ctx.MainBase, out var scenarioPtr))
        {
            scenario = ctx.U8(scenarioPtr + r.ScenarioField) is { } s ? s : null;
            mode = ctx.U8(scenarioPtr + r.ModeField) is { } m ? m : null;
            house = ctx.U8(scenarioPtr + r.HouseField) is { } hh ? hh : null;
        }

        string? name = null, victory = null, defeat = null;
        // The scenario must be below Count so that the record read stays inside the table.
        if (scenario is { } sc && sc < r.Count && house is { } tag and not AshenWolves && r.Scenarios.TryResolve(ctx.Mem, ctx.MainBase, out var battle))
        {
            // For example, scenario 2 with a stride of 0x20 reads the record at battle + 0x40.
            ulong of = battle + (ulong)sc * r.Stride;
            name = ctx.Msg(r.Names.Plus(sc));
            if (ctx.U8(of + r.Victory) is { } v) victory = Text(ctx, r, v);
            // Mode 0 reads CasualDefeat; any other mode, including an unread one, reads Defeat
            // plus the house tag, so tag 2 reads Defeat + 2 and tag 4 reads Defeat + 0.
            if (ctx.U8(of + (mode == 0 ? r.CasualDefeat : r.Defeat + (ulong)(tag > MaxRoute ? 0 : tag))) is { } f) defeat = Text(ctx, r, f);
        }

        // What the map is telling the player in this state: whose turn, and who is left.
        var lines = new List<string?>();
        // A phase that is unread or equals 5 counts as not live; a class with a "brief" field
        // drops the turn and army lines.
        bool brief = c.Fields.Has("brief"), live = BattleReader.Scalar(ctx.Mem, ctx.MainBase, b, "phase") is not (null or 5);

        if (!brief && live && BattleReader.Scalar(ctx.Mem, ctx.MainBase, b, "turn") is { } turn)
        {
            // The turn message carries a placeholder that is replaced by the current turn number
            // before cleaning.
            lines.Add(GameText.Clean(ctx.RawMsg(r.Words["turn"])?.Replace("\u001B%d1", turn.ToString(inv))));
        }

        lines.Add(OneLine("victory", victory));
        lines.Add(OneLine("defeat", defeat));

        if (!brief)
        {
            var units = BattleReader.Units(ctx.Mem, ctx.MainBase, b).Where(u => u.OnMap).ToList();
            foreach (var (word, team) in ArmyWords)
            {
                // A team with no units on the map adds no line.
                int n = units.Count(u => u.Team == team);
                if (n > 0 && r.Words.TryGetValue(word, out var message))
                    lines.Add(string.Create(inv, $"{ctx.Msg(message)} {n}"));
            }
            // The count of the player's units that may still act and have not,
            // while the battle is under way.
            if (live)
                lines.Add(string.Create(inv, $"{ctx.Msg(r.Words["untapped"])} {units.Count(u => u.Team == 0 && (u.Flags & 4) == 0)}"));
        }

        string? text = MenuView.Join([.. lines]);
        // When Join returns null, nothing is voiced; otherwise the text is made to end with a full
        // stop.
        if (text is null) return null;
        if (!text.EndsWith('.')) text += ".";

        return new MenuView(
            $"conditions:{w.Address:X}",
            name, text,
            PortraitBox: null);

        // "Victory: defeat the … boss" — labelled; nothing when the text is missing.
        string? OneLine(string word, string? text)
            => text is null ? null : ctx.Msg(r.Words[word]) + ": " + text;
    }

    static string? Text(MenuContext ctx, ConditionsRule r, int n)
    {
        // An unreadable message yields null, so OneLine leaves that objective out; the name
        // placeholder falls back to an empty string when person 0 has no name.
        string? raw = ctx.RawMsg(r.Texts.Plus(n));
        if (raw is null) return null;
        return GameText.Clean(raw.Replace("\u001BS0", ctx.PersonName(0) ?? ""));
    }
}
