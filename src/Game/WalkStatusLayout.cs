using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Where the walking soldiers quests get their linework from: the points
/// gauge's class and address, the quest table and its in-progress and
/// to-report entries, the table columns the goal and report texts are
/// keyed by, and the messages the goals are drawn from.
/// </summary>
internal sealed record WalkStatusLayout(
    ulong PointsClass, ulong PointsAt, int Quests, int InProgress,
    int ToReport, int GoalColumn, int ReportColumn, MsgRef Goals) {
    /// <summary>
    /// Experience and to-next texts are optional; builds that lack them leave these null.
    /// </summary>
    internal MsgRef? Exp { get; init; }
    internal MsgRef? ToNext { get; init; }
    /// <summary>The offer's active and limit values and its caption.</summary>
    internal (int Active, int Limit, ulong Caption)? Offer { get; init; }
    /// <summary>The name table the quests are indexed into by id.</summary>
    internal MsgRef? QuestNames { get; init; }
}
