namespace FE3HAccess.Mod;

// The sound a move in the menu makes.
internal enum MenuSound
{
    None,

    // Moving between rows and between panels.
    Category,
    /// <summary>
    /// Moving within a list of items.
    /// </summary>
    Item,

    // Hitting an end.
    Edge,
}
