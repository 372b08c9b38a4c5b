namespace FE3HAccess.Input;

// The controller's buttons, as XInput reports them.
[Flags]
internal enum PadButtons : ushort
{
    /// <summary>
    /// The XInput bit values. 0x400 and 0x800 are not listed, so those bits never map to a name
    /// here.
    /// </summary>
    None,
    Up = 1,
    Down = 2,
    Left = 4,
    Right = 8,
    Start = 0x10,
    Back = 0x20,
    L3 = 0x40,       // left stick click
    R3 = 0x80,       // right stick click
    LB = 0x100,
    RB = 0x200,
    A = 0x1000,
    B = 0x2000,
    X = 0x4000,
    Y = 0x8000,
}
