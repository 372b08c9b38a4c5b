using FE3HAccess.Core;
using FE3HAccess.Voice;

namespace FE3HAccess.Input;

/// <summary>While a remote holds control, keys come from it instead of the
/// real keyboard. Turning on announces it and mutes speech; turning off
/// unmutes speech and announces it. Hotkeys count from anywhere while on,
/// otherwise only while the game is in front.</summary>
internal sealed class RemoteMode
{
    private readonly RemoteControl? _control;
    private readonly Speech _speech;
    private readonly Func<int, bool> _realKeyDown;
    private readonly Func<bool> _edenInFront; // is the real game the foreground window
    private bool _on;

    public RemoteMode(RemoteControl? control, Speech speech, Func<int, bool> realKeyDown, Func<bool> edenInFront)
    {
        _control = control;
        _speech = speech;
        _realKeyDown = realKeyDown;
        _edenInFront = edenInFront;
    }

    internal void Tick()
    {
        // With no control, remote mode never turns on.
        bool on = _control?.On ?? false;
        // Acts only on a change, so announcements fire once per switch, not every tick.
        if (on == _on) return;
        _on = on;
        if (on)
        {
            // Speaks before muting so the announcement itself is heard.
            _speech.Say("Remote control on.");
            _speech.Muted = true;
        }
        else
        {
            // Unmutes first, or the off announcement would be silenced.
            _speech.Muted = false;
            _speech.Say("Remote control off.");
        }
    }

    /// <summary>Which keys count: the remote's while on, the real ones
    /// while off.</summary>
    internal bool IsDown(int vk) => _on ? _control!.IsDown(vk) : _realKeyDown(vk);

    /// <summary>Whether the hotkeys count: while on, yes from anywhere;
    /// otherwise only while the game is in front.</summary>
    internal bool HotkeysActive() => _on || _edenInFront();

    internal bool On => _on;
}
