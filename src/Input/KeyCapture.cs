using System.Runtime.InteropServices;

namespace FE3HAccess.Input;

/// <summary>
/// Takes keys away from Eden while it is in front: Ctrl+arrows for the info buffers (setting
/// buffers), and the mod menu's keys while it is open. Each is a registered hotkey, which Windows
/// keeps from the window in front; the key still shows as down to GetAsyncKeyState, so Hotkeys'
/// polling reads it as before. Call Update once a poll, from the thread that disposes this (a
/// hotkey belongs to the thread that registered it).
/// </summary>
internal sealed class KeyCapture : IDisposable
{
    private const uint MOD_CONTROL = 2, WM_HOTKEY = 0x0312, PM_REMOVE = 1;
    private const int VK_RETURN = 0x0D, VK_ESCAPE = 0x1B, VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28, VK_F1 = 0x70;

    private static readonly (uint Mods, int Vk)[] BufferKeys =
        [(MOD_CONTROL, VK_LEFT), (MOD_CONTROL, VK_UP), (MOD_CONTROL, VK_RIGHT), (MOD_CONTROL, VK_DOWN)];
    private static readonly (uint Mods, int Vk)[] MenuKeys =
        [(0, VK_UP), (0, VK_DOWN), (0, VK_LEFT), (0, VK_RIGHT), (0, VK_RETURN), (0, VK_ESCAPE), (0, VK_F1)];

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg { public nint Hwnd; public uint Message; public nint WParam, LParam; public uint Time; public int X, Y; public uint Private; }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(nint hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] private static extern bool PeekMessageW(out Msg msg, nint hwnd, uint first, uint last, uint remove);

    private bool _buffers, _menu;

    /// <summary>Takes or gives back each group of keys as the state asks.</summary>
    internal void Update(bool edenInFront, bool buffers, bool menuOpen)
    {
        Set(ref _buffers, edenInFront && buffers, 1, BufferKeys);
        Set(ref _menu, edenInFront && menuOpen, 101, MenuKeys);
        // The hotkeys' messages aren't needed (the keys are polled): they are thrown away so the
        // thread's queue never fills.
        while (PeekMessageW(out _, 0, WM_HOTKEY, WM_HOTKEY, PM_REMOVE)) { }
    }

    private static void Set(ref bool taken, bool take, int firstId, (uint Mods, int Vk)[] keys)
    {
        if (taken == take) return;
        taken = take;
        for (int i = 0; i < keys.Length; i++)
        {
            if (!take) UnregisterHotKey(0, firstId + i);
            // Another program holding the same hotkey leaves that key to Eden.
            else if (!RegisterHotKey(0, firstId + i, keys[i].Mods, (uint)keys[i].Vk))
                Log.Warn($"key {keys[i].Vk:X2} (modifiers {keys[i].Mods}) can't be taken from Eden: error {Marshal.GetLastPInvokeError()}");
        }
    }

    public void Dispose() => Update(false, false, false);
}
