namespace FE3HAccess.Game;

/// <summary>How a battle-map key hands the screen to the cursor.</summary>
internal static class CursorHold
{
    /// <summary>Holds when the key brings up a forecast, a fight or a pulse, or
    /// when conditions appear on the square that were not there before. Conditions
    /// that were already there leave only the cursor to be read.</summary>
    internal static CursorMode Of(bool forecast, bool fight, bool pulse,
        bool conditions, bool conditionsBefore) =>
        forecast || fight || pulse ? CursorMode.Hold
        : conditions ? (conditionsBefore ? CursorMode.CursorOnly : CursorMode.Hold)
        : CursorMode.Read;
}
