using System.Globalization;

namespace FE3HAccess.Input;

/// <summary>Thread-safe holder for remote control. Handle writes the state
/// under a lock, and Pad, On and IsDown read it under the same lock.</summary>
internal sealed class RemoteControl
{
    /// <summary>
    /// One lock guards _down, _on and _pad together, so Drop clears all three as one step and no
    /// reader sees a half-cleared state.
    /// </summary>
    private readonly object _lock = new();
    private readonly bool[] _down = new bool[256];
    private bool _on;
    private PadState? _pad;

    // Structs copy on return, so the caller sees one snapshot.
    internal PadState? Pad { get { lock (_lock) return _pad; } }
    internal bool On { get { lock (_lock) return _on; } }

    /// <summary>True if this key is remotely down. Out of range is a miss.</summary>
    internal bool IsDown(int vk)
    {
        if (vk < 0 || vk > 255) return false;
        lock (_lock) return _down[vk];
    }

    /// <summary>One protocol line. False means unknown.</summary>
    internal bool Handle(string line)
    {
        string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A blank or all-space line splits to nothing and counts as unknown.
        if (p.Length == 0) return false;
        switch (p[0].ToLowerInvariant())
        {
            case "on" when p.Length == 1: lock (_lock) _on = true; return true;
            case "off" when p.Length == 1: Drop(); return true;
            case "ping" when p.Length == 1: return true;
            // Buttons are hex, hat and range decimal, then four signed axes: "pad 1A 3 100 0 0
            // -200 50" is eight tokens; any other count falls through as unknown.
            case "pad" when p.Length == 8
                && ushort.TryParse(p[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ushort buttons)
                && byte.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out byte hat)
                && byte.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out byte range):
            {
                var a = new short[4];
                for (int i = 0; i < 4; i++)
                    if (!short.TryParse(p[4 + i], NumberStyles.Integer, CultureInfo.InvariantCulture, out a[i])) return false;
                lock (_lock) _pad = new PadState((PadButtons)buttons, hat, range, a[0], a[1], a[2], a[3]);
                return true;
            }
            // The key code is hex and the state must be exactly "0" or "1", so "vk 41 1" sets
            // index 0x41 = 65.
            case "vk" when p.Length == 3
                && int.TryParse(p[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int vk)
                && vk is >= 0 and <= 255
                && p[2] is "0" or "1":
                lock (_lock) _down[vk] = p[2] == "1";
                return true;
        }
        return false;
    }

    internal void Drop()
    {
        lock (_lock) { _on = false; Array.Clear(_down); _pad = null; }
    }
}
