/*
 * Parse turns one JSON layout object into an immutable QuestRule, using caller-supplied delegates
 * to read pointer chains, message references and numeric fields. It builds the required members in
 * one object initializer. It then adds the optional reward-count and marks sections through `with`
 * copies. Before returning, it checks that every run of two-byte entries fits inside one record's
 * Stride. Every error is a FormatException that carries the `where` path.
 */
using System.Globalization;
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>The quest board's layout: where the records sit, the offsets of each field in a
/// record, and the messages used to speak them.</summary>
internal sealed record QuestRule
{
    internal required PointerChain Table { get; init; }
    /// <summary>
    /// Byte length of one record; each offset-plus-entries check in Parse compares against this
    /// value.
    /// </summary>
    internal required ulong Stride { get; init; }
    internal required ulong Money { get; init; }
    internal required ulong Renown { get; init; }
    internal required ulong Requester { get; init; }
    /// <summary>
    /// Offset of the item slots; ItemCount two-byte entries start here.
    /// </summary>
    internal required ulong Items { get; init; }
    internal required int ItemCount { get; init; }
    internal required ulong Battalions { get; init; }
    internal required int BattalionCount { get; init; }
    internal required int BattalionLimit { get; init; }
    internal required PointerChain Status { get; init; }
    internal required IReadOnlyDictionary<int, string> StatusWords { get; init; }
    internal required PointerChain Text { get; init; }
    internal required int TextTable { get; init; }
    internal required int DescriptionColumn { get; init; }
    internal required IReadOnlyList<(int First, int Count, MsgRef Name)> ItemNames { get; init; }
    internal required MsgRef BattalionNames { get; init; }
    internal required MsgRef RequesterLabel { get; init; }
    internal required MsgRef RewardLabel { get; init; }
    internal required MsgRef RenownWord { get; init; }
    internal required MsgRef Points { get; init; }
    internal required MsgRef MoneyWord { get; init; }
    internal required MsgRef Gold { get; init; }
    /// <summary>
    /// Null when the JSON has no "completedQuests" key; otherwise the completed state, the quest
    /// count and the page message.
    /// </summary>
    internal (int State, int Count, MsgRef Page)? Completed { get; init; }
    internal MsgRef? CompleteWord { get; init; }
    /// <summary>
    /// Empty when "tableRewards" is absent or is not a list.
    /// </summary>
    internal IReadOnlyList<int> TableRewards { get; init; } = [];
    /// <summary>
    /// Left empty, with HighStars at zero, unless the layout has a "rewardCounts" section.
    /// </summary>
    internal IReadOnlyList<(int First, int Last, ulong Item, ulong Good)> RewardCounts { get; init; } = [];
    internal int HighStars { get; init; }
    /// <summary>
    /// Null unless a "marks" section exists; Needs is also set only from inside that section.
    /// </summary>
    internal (ulong Targets, int TargetCount, int Giver, int Accepted, int Report)? Marks { get; init; }
    internal (ulong Needs, int NeedCount)? Needs { get; init; }

    internal static QuestRule Parse(JsonElement q, string where,
        Func<JsonElement, string, PointerChain> chain, Func<JsonElement, string, MsgRef> msg,
        Func<JsonElement, string, Fields> fields)
    {
        // Numeric reader for q: the indexer gives ulong offsets and Int gives int values, as the
        // assignments below use them.
        var f = fields(q, where);
        // Local helper that throws instead of returning a default, so a missing key names its full
        // path.
        JsonElement Need(string name)
        {
            if (!q.TryGetProperty(name, out var e))
                throw new FormatException($"layout: {where} needs '{name}'");
            return e;
        }
        MsgRef Read(string name) => msg(Need(name), where + "." + name);
        // Keys are parsed with NumberStyles.None, so only plain digits pass: "3" becomes 3, while
        // "-1" or " 3" throws. A null value also throws.
        var words = Need("statusWords").EnumerateObject().ToDictionary(
            p => int.TryParse(p.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                ? value : throw new FormatException($"layout: {where}.statusWords keys must be numbers"),
            p => p.Value.GetString() ?? throw new FormatException(
                $"layout: {where}.statusWords.{p.Name} must be a string"));
        // This holds the item name ranges, which are always required and must be a list.
        var nameRanges = Need("itemNames");
        if (nameRanges.ValueKind != JsonValueKind.Array)
            throw new FormatException($"layout: {where}.itemNames must be a list");
        // Each range yields its first id, its count and its name message, in that order, matching
        // the ItemNames tuple.
        var names = nameRanges.EnumerateArray().Select((r, i) =>
        {
            var item = fields(r, $"{where}.itemNames[{i}]");
            var from = item.Int("from");
            var count = item.Int("count");
            if (!r.TryGetProperty("names", out var itemNames))
                throw new FormatException($"layout: {where}.itemNames[{i}] needs 'names'");
            return (from, count, msg(itemNames, $"{where}.itemNames[{i}].names"));
        }).ToArray();
        var rule = new QuestRule
        {
            Table = chain(q, "table"), Stride = f["stride"], Money = f["money"],
            Renown = f["renown"], Requester = f["requester"],
            Items = f["items"], ItemCount = f.Int("itemCount"),
            Battalions = f["battalions"], BattalionCount = f.Int("battalionCount"),
            BattalionLimit = f.Int("battalionLimit"), Status = chain(q, "status"),
            StatusWords = words, Text = chain(q, "text"), TextTable = f.Int("textTable"),
            DescriptionColumn = f.Int("descriptionColumn"), ItemNames = names,
            BattalionNames = Read("battalionNames"),
            RequesterLabel = Read("requesterLabel"), RewardLabel = Read("rewardLabel"),
            RenownWord = Read("renownWord"), Points = Read("points"),
            MoneyWord = Read("moneyWord"), Gold = Read("gold"),
            Completed = !q.TryGetProperty("completedQuests", out _) ? null
                : (f.Int("completedState"), f.Int("questCount"), Read("completedQuests")),
            CompleteWord = !q.TryGetProperty("completeWord", out _) ? null : Read("completeWord"),
            TableRewards = q.TryGetProperty("tableRewards", out var tableRewards)
                && tableRewards.ValueKind == JsonValueKind.Array
                ? tableRewards.EnumerateArray().Select(e => e.GetInt32()).ToArray() : [],
        };
        if (q.TryGetProperty("rewardCounts", out var counts))
        {
            var at = where + ".rewardCounts";
            // A "rewardCounts" object without a "groups" list is rejected rather than treated as
            // empty.
            if (!counts.TryGetProperty("groups", out var groups) || groups.ValueKind != JsonValueKind.Array)
                throw new FormatException($"layout: {at} needs 'groups'");
            var rewardGroups = groups.EnumerateArray().Select((g, i) =>
            {
                var group = fields(g, $"{at}.groups[{i}]");
                // Fields map in order to First, Last, Item and Good: from, to, low, high.
                return (group.Int("from"), group.Int("to"), group["low"], group["high"]);
            }).ToArray();
            // highStars is read from the rewardCounts object itself, not from q.
            rule = rule with { RewardCounts = rewardGroups, HighStars = fields(counts, at).Int("highStars") };
        }
        if (q.TryGetProperty("marks", out var marks))
        {
            var mark = fields(marks, where + ".marks");
            rule = rule with
            {
                Marks = (mark["targets"], mark.Int("targetCount"), mark.Int("giver"),
                    mark.Int("accepted"), mark.Int("report")),
            };
            // Each target is two bytes. For example, targets 0x40 with targetCount 4 ends at 0x48,
            // which must not exceed Stride; ending exactly at Stride is allowed.
            if ((ulong)((long)mark["targets"] + mark.Int("targetCount") * 2L) > rule.Stride)
                throw new FormatException($"layout: {where}.marks: the targets run past the record");
            if (marks.TryGetProperty("needs", out var _))
            {
                // The needs offset and needCount come from the marks object, just as targets do.
                rule = rule with { Needs = (mark["needs"], mark.Int("needCount")) };
                if ((ulong)((long)mark["needs"] + mark.Int("needCount") * 2L) > rule.Stride)
                    throw new FormatException($"layout: {where}.marks: the items to bring run past the record");
            }
        }
        // This same end-of-record rule is applied to the required item and battalion runs after
        // the optional sections. For example, Items 0x10 with ItemCount 3 ends at 0x16.
        if ((ulong)((long)rule.Items + rule.ItemCount * 2L) > rule.Stride
            || (ulong)((long)rule.Battalions + rule.BattalionCount * 2L) > rule.Stride)
            throw new FormatException($"layout: {where}: the items or battalions run past the record");
        return rule;
    }
}
