namespace FE3HAccess.Game;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using FE3HAccess.Memory;

/// Where the game keeps the current scenario and its victory and defeat texts.
sealed record ConditionsRule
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
    internal LiveConditions? Live { get; init; }

    internal static ConditionsRule Parse(JsonElement b, string where,
        System.Func<JsonElement, string, PointerChain> chain, System.Func<JsonElement, string, MsgRef> msg,
        System.Func<JsonElement, string, Fields> fields)
    {
        // A missing property fails the whole layout and names the property path.
        JsonElement P(string name) => b.TryGetProperty(name, out var e) ? e : throw new System.FormatException($"layout: {where} needs '{name}'");
        var f = fields(b, where);
        var words = new Dictionary<string, MsgRef>();
        var w = P("words");
        foreach (var p in w.EnumerateObject()) words[p.Name] = msg(p.Value, where + ".words." + p.Name);
        // The ally and third-army words are optional. They are looked up with TryGetValue when
        // counting armies.
        foreach (var id in new[] { "victory", "defeat", "yourUnits", "enemyUnits", "untapped", "turn" })
            if (!words.ContainsKey(id)) throw new System.FormatException($"layout: {where}.words needs '{id}'");
        return new()
        {
            Game = chain(b, "game"), ModeField = f["mode"], HouseField = f["house"], ScenarioField = f["scenario"],
            Scenarios = chain(b, "scenarios"), Stride = f["stride"], Count = f.Int("count"),
            Victory = f["victory"], CasualDefeat = f["casualDefeat"], Defeat = f["defeat"],
            Texts = msg(P("texts"), where + ".texts"), Names = msg(P("names"), where + ".names"), Words = words,
            Live = b.TryGetProperty("battle", out w)
                ? new LiveConditions(chain(b, "battle"), f["liveVictory"], f["liveDefeat"],
                    f.Int("defeatFrom"), f.Int("computedFrom"), f.Int("computedTo"), f.Int("computedAlso"))
                : null,
        };
    }
}

/// <summary>
/// Where the battle keeps its live victory and defeat ids, and the scenarios
/// whose live defeat id is not used.
/// </summary>
internal sealed record LiveConditions(PointerChain Battle, ulong Victory, ulong Defeat,
    int DefeatFrom, int ComputedFrom, int ComputedTo, int ComputedAlso)
{
    /// <summary>
    /// Both ends of the range are inclusive. ComputedAlso adds one scenario outside it.
    /// </summary>
    internal bool Computes(int scenario) =>
        (scenario >= ComputedFrom && scenario <= ComputedTo) || scenario == ComputedAlso;
}

/// <summary>
/// Reads the current map's victory and defeat conditions, the turn and the
/// army counts.
/// </summary>
internal static class Conditions
{
    const int MaxRoute = 3;
    const int AshenWolves = 5;
    /// <summary>
    /// The conditions line for the widget. With no current scenario, or one past
    /// the end of the table, there are no condition texts.
    /// </summary>
    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (c.Conditions is not { } r || ctx.Battle is not { } b) return null;   // no standing line for this layout yet
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        int? scenario = null, mode = null, house = null;
        // Each of the three reads can fail on its own and leave its value null.
        if (r.Game.TryResolve(ctx.Mem, ctx.MainBase, out var game))
        {
            scenario = ctx.U8(game + r.ScenarioField) is { } sc ? sc : null;
            mode = ctx.U8(game + r.ModeField) is { } mo ? mo : null;
            house = ctx.U8(game + r.HouseField) is { } hu ? hu : null;
        }
        string? name = null, mapWord = null, variantWord = null;
        // Scenarios at or beyond Count have no table row. House AshenWolves gets no condition
        // texts at all.
        if (scenario is { } n && n < r.Count && house is { } hs && hs != AshenWolves
            && r.Scenarios.TryResolve(ctx.Mem, ctx.MainBase, out var arr))
        {
            // Rows are Stride bytes apart. For example, scenario 3 with a stride of 0x20 starts
            // 0x60 past the table.
            var rec = arr + (ulong)n * r.Stride;
            name = ctx.Msg(r.Names.Plus(n));
            // The battle's live ids take precedence. The scenario table is used only when they are
            // absent.
            var (kLive, dLive) = Live(ctx, r.Live);
            mapWord = kLive is { } k ? Text(ctx, r, k) : null;
            mapWord ??= ctx.U8(rec + r.Victory) is { } k2 ? Text(ctx, r, k2) : null;
            // Scenarios that Computes matches ignore the live defeat id and fall back to the
            // table.
            variantWord = dLive is { } d && !r.Live!.Computes(n) ? Text(ctx, r, d) : null;
            // Mode 0 has one casual defeat field. Otherwise the defeat byte is chosen by house:
            // house 2 reads Defeat + 2, and any house above MaxRoute reads Defeat itself.
            var dField = mode == 0 ? r.CasualDefeat : r.Defeat + (ulong)(hs > MaxRoute ? 0 : hs);
            variantWord ??= ctx.U8(rec + dField) is { } d2 ? Text(ctx, r, d2) : null;
        }
        var lines = new List<string>();
        // Active needs a readable phase other than 5. The turn and untapped lines depend on it.
        var active = BattleReader.Scalar(ctx.Mem, ctx.MainBase, b, "phase") is { } p && p != BattleReader.OutsideBattlePhase;
        // Out of a battle there is no turn to count.
        if (!c.Fields.Has("brief") && active &&
            BattleReader.Scalar(ctx.Mem, ctx.MainBase, b, "turn") is { } t)
            lines.Add(GameText.Clean(ctx.RawMsg(r.Words["turn"])?.Replace("\x1B%d1", t.ToString(inv))));
        lines.Add(Line(ctx, r, "victory", mapWord));
        lines.Add(Line(ctx, r, "defeat", variantWord));
        // The armies and the untapped list are brief, like the cursor's roll-ups.
        if (!c.Fields.Has("brief"))
        {
            var units = BattleReader.Units(ctx.Mem, ctx.MainBase, b).Where(u => u.OnMap).ToList();
            foreach (var (word, team) in ArmyWords)
            {
                // Armies with no units on the map are not spoken.
                var count = units.Count(u => u.Team == team);
                if (count > 0 && r.Words.TryGetValue(word, out var id))
                    lines.Add(string.Create(inv, $"{ctx.Msg(id)} {count}"));
            }
            // Untapped counts team 0 units whose flag value 4 is clear.
            if (active)
                lines.Add(string.Create(inv, $"{ctx.Msg(r.Words["untapped"])} {units.Count(u => u.Team == BattleReader.TeamPlayer && (u.Flags & 4) == 0)}"));
        }
        var s = MenuView.Join(lines.ToArray());
        if (s == null) return null;
        // Ends the spoken text with exactly one period.
        if (!s.EndsWith('.')) s += ".";
        return new MenuView($"conditions:{w.Address:X}", name, s, null);
    }

    /// <summary>
    /// The battle's live victory and defeat ids, both or neither. A defeat id
    /// below DefeatFrom counts as not set.
    /// </summary>
    static (int? victory, int? defeat) Live(MenuContext ctx, LiveConditions? l)
    {
        // Both bytes must read and the defeat id must reach DefeatFrom. Otherwise a readable
        // victory id is dropped as well.
        if (l != null && l.Battle.TryResolve(ctx.Mem, ctx.MainBase, out var bt)
            && ctx.U8(bt + l.Victory) is { } v && ctx.U8(bt + l.Defeat) is { } d && d >= l.DefeatFrom)
            return (v, d);
        return (null, null);
    }

    /// Condition text n, with its person-name code filled in.
    static string? Text(MenuContext ctx, ConditionsRule r, int n)
    {
        var s = ctx.RawMsg(r.Texts.Plus(n));
        // A missing person name leaves the code replaced by nothing.
        return s == null ? null : GameText.Clean(s.Replace("\x1BS0", ctx.PersonName(0) ?? ""));
    }

    /// <summary>
    /// Team numbers match Unit.Team. The array order is the order the armies are spoken in.
    /// </summary>
    static readonly (string Id, int Team)[] ArmyWords = { ("yourUnits", BattleReader.TeamPlayer), ("enemyUnits", BattleReader.TeamEnemy), ("allyUnits", BattleReader.TeamAlly), ("thirdArmy", BattleReader.TeamNeutral) };

    /// A heading and its text, or nothing when there is no text.
    static string? Line(MenuContext ctx, ConditionsRule r, string word, string? text) => text != null ? $"{ctx.Msg(r.Words[word])}: {text}" : null;
}
