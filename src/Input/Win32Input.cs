using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace FE3HAccess.Input;

/// <summary>The user32 calls the mod's keys and window naming need.</summary>
internal static class Win32Input
{
    /// <summary>Key state, checked right now. Virtual-key codes are plain
    /// Windows constants.</summary>
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);

    /// <summary>The window in front, or 0.</summary>
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

    /// <summary>The pid that owns a window, in the same out slot the API uses.</summary>
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    /// <summary>A window's title, W suffix for utf-16. Returns the length copied.</summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int max);

    /// <summary>True while a virtual key is down: the high bit of the answer.</summary>
    internal static bool IsKeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>Pid of the window that has focus, or 0 when none does.</summary>
    internal static int ForegroundProcessId()
    {
        // Zero while focus is switching or no window has it.
        nint hwnd = GetForegroundWindow();
        if (hwnd == nint.Zero) return 0;
        // The pid is read from the out slot; the return value, a thread id, is not needed.
        GetWindowThreadProcessId(hwnd, out uint pid);
        return (int)pid;
    }

    /// <summary>The foreground window as a reader would name it: process,
    /// pid, title.</summary>
    internal static string ForegroundDescription()
    {
        nint hwnd = GetForegroundWindow();
        if (hwnd == nint.Zero) return "none";
        GetWindowThreadProcessId(hwnd, out uint pid);
        string processName;
        try
        {
            using Process p = Process.GetProcessById((int)pid);
            processName = p.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            processName = "?"; // exited between the lookups
        }
        var title = new StringBuilder(256);
        // The capacity caps the copy, so a longer title is cut to fit 256 characters including the
        // terminator.
        GetWindowTextW(hwnd, title, title.Capacity);
        return $"{processName}, pid {pid} ({title})";
    }
}
