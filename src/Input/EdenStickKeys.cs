using FE3HAccess.Eden;
using FE3HAccess.Game;

namespace FE3HAccess.Input;

/// <summary>
/// The auto-walker's stick: Eden's left-stick keys held down, Half as the stick's modifier key
/// (Eden's slow push).
/// </summary>
internal sealed class EdenStickKeys(KeySender sender, EdenKeyMap map) : IStickKeys
{
    private readonly HeldKeys _held = new(sender);

    public void Hold(StickKeys keys)
    {
        var s = map.LeftStick;
        var want = new List<int>();
        // The modifier goes down first, so the stick is never read at full tilt for a moment.
        if (keys.HasFlag(StickKeys.Half)) want.Add(s.Modifier);
        if (keys.HasFlag(StickKeys.Up)) want.Add(s.Up);
        if (keys.HasFlag(StickKeys.Right)) want.Add(s.Right);
        if (keys.HasFlag(StickKeys.Down)) want.Add(s.Down);
        if (keys.HasFlag(StickKeys.Left)) want.Add(s.Left);
        _held.Hold(want);
    }

    public void ReleaseAll() => _held.ReleaseAll();
}
