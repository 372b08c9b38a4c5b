namespace FE3HAccess.Mod;

// What a key of the menu means: one press, one of these, whatever key it is.
internal enum MenuKey { Toggle, Up, Down, Left, Right, Enter, Back }
