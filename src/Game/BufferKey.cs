namespace FE3HAccess.Game;

// One key of the information buffers.
internal enum BufferKey
{
    /// <summary>
    /// Previous and next buffer, and one item up or down.
    /// </summary>
    Prev, Next, Up, Down,
}
