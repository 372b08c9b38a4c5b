namespace FE3HAccess.Game;

/// <summary>
/// What a nearby spot is: a person or a ground item.
/// </summary>
internal enum SpotKind { Person, Item }

// What auto-walk is heading to.
internal enum WalkKind { Place, Person, Object, Exit, Stair, Item }

// The sounds for a square of the battle map.
[Flags]
internal enum StepSound
{
    /// <summary>
    /// The values are 0, 1 and 2 by default. A new flag needs an explicit power of two: the next
    /// implicit value, 3, would equal Danger | Move.
    /// </summary>
    None,    // nothing here
    Danger,  // a square in the Danger Area
    Move,    // a square the unit can step onto: the blue area
}
