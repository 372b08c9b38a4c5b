using System.Runtime.InteropServices;

namespace FE3HAccess.Input;

/// <summary>The first Xbox-style controller, read through XInput.</summary>
internal sealed class XInputPad : IPadSource
{
    // XINPUT_STATE: the packet number, then XINPUT_GAMEPAD.
    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint Packet;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short LeftX, LeftY, RightX, RightY;
    }

    // 0 when read; ERROR_DEVICE_NOT_CONNECTED when there is no controller in that place.
    [DllImport("xinput1_4.dll")] private static extern uint XInputGetState(uint userIndex, out XInputState state);

    public PadState? Read() => XInputGetState(0, out var s) == 0
        ? new PadState((PadButtons)s.Buttons, s.LeftTrigger, s.RightTrigger, s.LeftX, s.LeftY, s.RightX, s.RightY)
        : null;
}
