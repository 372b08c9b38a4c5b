namespace FE3HAccess.Input;

// Where the controller state comes from, one call a poll.
internal interface IPadSource
{
    /// <summary>
    /// Null when no controller state could be read this poll.
    /// </summary>
    PadState? Read();
}
