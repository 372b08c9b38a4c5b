namespace FE3HAccess.Input;

/// <summary>
/// One reading of the controller, laid out as XInput's XINPUT_GAMEPAD: the buttons, the two
/// trigger bytes (ZL and ZR; the remote's "hat" and "range" fields) and the two sticks' axes,
/// -32768 to 32767, up and right positive.
/// </summary>
internal readonly record struct PadState(PadButtons Buttons, byte LeftTrigger, byte RightTrigger,
    short LeftX, short LeftY, short RightX, short RightY);
