namespace FE3HAccess.Game;

// The directions, as keys held down. Half is the stick barely leaning: the game's
// slow walking.
[Flags]
internal enum StickKeys { None = 0, Up = 1, Right = 2, Down = 4, Left = 8, Half = 16 }
