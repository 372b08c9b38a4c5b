using System.Globalization;
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>The shape of battle data in the running game (<c>layout.battle</c>): the
/// scenario, quest and reward tables behind mission select.</summary>
internal sealed record BattleRule
{
    /// <summary>Pointer to the scenario table.</summary>
    internal required PointerChain Scenarios { get; init; }
    /// <summary>Size of a scenario record.</summary>
    internal required ulong ScenarioStride { get; init; }
    /// <summary>Offset of the scenario's kind field.</summary>
    internal required ulong KindField { get; init; }
    /// <summary>Offset of the scenario's level field.</summary>
    internal required ulong LevelField { get; init; }
    /// <summary>
    /// Scenario count limit and the kind values that mark paralogue, auxiliary and downloadable
    /// scenarios.
    /// </summary>
    internal required int MissionMax { get; init; }
    internal required int Paralogue { get; init; }
    internal required int Auxiliary { get; init; }
    internal required int Dlc { get; init; }
    /// <summary>Pointer to the quest table.</summary>
    internal required PointerChain Quests { get; init; }
    /// <summary>Size of a quest row.</summary>
    internal required ulong QuestStride { get; init; }
    /// <summary>Offset of the quest's level field.</summary>
    internal required ulong QuestLevel { get; init; }
    /// <summary>Offset of the quest's requester field.</summary>
    internal required ulong QuestRequester { get; init; }
    /// <summary>
    /// Row count of the quest table; NoQuest is the value meaning no quest is attached.
    /// </summary>
    internal required ulong QuestRows { get; init; }
    internal required int NoQuest { get; init; }
    /// <summary>Pointer to the difficulty scale.</summary>
    internal required PointerChain Difficulty { get; init; }
    /// <summary>Pointer to the per-scenario slot counts.</summary>
    internal required PointerChain Slots { get; init; }
    /// <summary>Pointer to the reward table.</summary>
    internal required PointerChain Rewards { get; init; }
    /// <summary>
    /// Slot, difficulty and quest additions are three-entry lists, enforced by Parse.
    /// </summary>
    internal required IReadOnlyList<int> SlotAdd { get; init; }
    internal required int NoSlotAdd { get; init; }
    internal required int DlcAdd { get; init; }
    internal required IReadOnlyList<int> DifficultyAdd { get; init; }
    internal required IReadOnlyList<int> QuestBonus { get; init; }
    internal required int DlcReward { get; init; }
    /// <summary>The quest-name table.</summary>
    internal required MsgRef QuestNames { get; init; }
    /// <summary>The type suffix, keyed by flavour.</summary>
    internal required IReadOnlyDictionary<string, MsgRef> Types { get; init; }
    /// <summary>The reward prefix.</summary>
    internal required MsgRef RewardLabel { get; init; }
    /// <summary>Reward names by reward key.</summary>
    internal required IReadOnlyDictionary<int, MsgRef> RewardNames { get; init; }
    /// <summary>Who asked for the quest.</summary>
    internal required MsgRef Requester { get; init; }
    /// <summary>Pointer to the quest description text.</summary>
    internal required PointerChain QuestText { get; init; }
    /// <summary>
    /// Table and column inside the quest text that hold the description.
    /// </summary>
    internal required int QuestTextTable { get; init; }
    internal required int QuestDescriptionColumn { get; init; }

    /// <summary>The point-gain block (layout.battle.points); null on a layout without it.</summary>
    internal BattleColumns? Columns { get; init; }

    /// <summary>Parse the battle group (<c>layout.battle</c>): required fields and
    /// shapes checked.</summary>
    internal static BattleRule Parse(JsonElement b, string where,
        Func<JsonElement, string, PointerChain> chain,
        Func<JsonElement, string, MsgRef> msg, Func<JsonElement, string, Fields> fields)
    {
        // Missing required properties throw with the group path, so a broken settings file names
        // the absent entry instead of failing later.
        JsonElement req(string name)
        {
            if (!b.TryGetProperty(name, out var v))
                throw new FormatException($"layout: {where} needs '{name}'");
            return v;
        }
        int[] list(string name)
        {
            var a = req(name);
            // Every element must fit an Int32; a single fraction, string or out-of-range number
            // fails the whole list rather than being skipped.
            if (a.ValueKind != JsonValueKind.Array
                || !a.EnumerateArray().All(x => x.TryGetInt32(out _)))
                throw new FormatException($"layout: {where}.{name} must be a list of integers");
            return a.EnumerateArray().Select(x => x.GetInt32()).ToArray();
        }
        // Each entry is parsed with its own path in the error context, so a bad message reference
        // names the exact key.
        Dictionary<string, MsgRef> names(string name) =>
            req(name).EnumerateObject().ToDictionary(p => p.Name, p => msg(p.Value, $"{where}.{name}.{p.Name}"));
        // Scalar offsets and counts are read through one field reader, so every numeric field is
        // checked the same way.
        var f = fields(b, where);
        var rules = new BattleRule
        {
            Scenarios = chain(b, "scenarios"), ScenarioStride = f["scenarioStride"],
            KindField = f["kind"], LevelField = f["level"],
            MissionMax = f.Int("missionMax"), Paralogue = f.Int("paralogue"),
            Auxiliary = f.Int("auxiliary"), Dlc = f.Int("dlc"),
            Quests = chain(b, "quests"), QuestStride = f["questStride"],
            QuestLevel = f["questLevel"], QuestRequester = f["questRequester"],
            QuestRows = f["questRows"], NoQuest = f.Int("noQuest"),
            Difficulty = chain(b, "difficulty"), Slots = chain(b, "slots"), Rewards = chain(b, "rewards"),
            SlotAdd = list("slotAdd"), NoSlotAdd = f.Int("noSlotAdd"), DlcAdd = f.Int("dlcAdd"),
            DifficultyAdd = list("difficultyAdd"), QuestBonus = list("questBonus"), DlcReward = f.Int("dlcReward"),
            QuestNames = msg(req("questNames"), $"{where}.questNames"), Types = names("types"),
            RewardLabel = msg(req("rewardLabel"), $"{where}.rewardLabel"),
            RewardNames = names("rewardNames").ToDictionary(
                p => int.TryParse(p.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var k)
                    ? k : throw new FormatException($"layout: {where}.rewardNames keys must be numbers"),
                p => p.Value),
            Requester = msg(req("requester"), $"{where}.requester"),
            QuestText = chain(b, "questText"), QuestTextTable = f.Int("questTextTable"),
            QuestDescriptionColumn = f.Int("questDescriptionColumn"),
            Columns = b.TryGetProperty("points", out _) ? BattleColumns.Parse(b, where, chain, msg, f) : null
        };
        // These four type keys must be present; other keys in the types object are kept too, so
        // extra flavours are allowed.
        foreach (var k in new[] { "mission", "paralogue", "auxiliary", "quest" })
            if (!rules.Types.ContainsKey(k)) throw new FormatException($"layout: {where}.types needs '{k}'");
        // Each list must hold exactly three numbers; any other length, including an empty list,
        // rejects the whole layout rather than being padded or cut.
        if (rules.SlotAdd.Count != 3 || rules.DifficultyAdd.Count != 3 || rules.QuestBonus.Count != 3)
            throw new FormatException($"layout: {where}: slotAdd, difficultyAdd and questBonus need 3 numbers each");
        return rules;
    }
}
