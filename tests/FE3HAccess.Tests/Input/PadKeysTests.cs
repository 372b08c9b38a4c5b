/*
 * Checks PadKeys, which turns each polled PadState into key presses sent to Eden through a
 * KeySender, and into actions (mod keys, menu keys, StopWalk) for the program. ZL works as a chord
 * trigger, and a button that the menu or a chord took is held back from Eden until it is let go.
 * Each test polls one frame at a time and compares the key events recorded in _sent.
 */
using FE3HAccess.Eden;
using FE3HAccess.Game;
using FE3HAccess.Input;
using FE3HAccess.Mod;
using Xunit;

namespace FE3HAccess.Tests.Input;

public class PadKeysTests
{
    // Every key event the program sends, as "+C" (down) and "-C" (up).
    private readonly List<string> _sent = [];
    private readonly KeySender _keys;
    private readonly PadKeys _pad;

    public PadKeysTests()
    {
        // The sender's delegate records every event as its key name with a "+" for down or a "-"
        // for up, so the tests compare plain strings.
        _keys = new KeySender((vk, down) => _sent.Add((down ? "+" : "-") + KeyList.VkName(vk)));
        _pad = new PadKeys(_keys, EdenKeyMap.Default);
    }

    /// <summary>
    /// Only the buttons, the triggers and the left stick are set; the right stick stays centred.
    /// </summary>
    private static PadState Pad(PadButtons b = PadButtons.None, byte zl = 0, byte zr = 0, short lx = 0, short ly = 0) =>
        new(b, zl, zr, lx, ly, 0, 0);

    [Fact]
    public void ZlAndDownGiveTheNextItemAndNothingToEden()
    {
        // ZL alone, held down, yields no action and sends no key while it is still down.
        Assert.Empty(_pad.Poll(Pad(zl: 255), false));
        Assert.Equal([new PadAction(PadActionKind.Key, ModKey.ItemNext)], _pad.Poll(Pad(PadButtons.Down, zl: 255), false));
        // Used in a chord, ZL isn't the game's when it is let go.
        Assert.Empty(_pad.Poll(Pad(), false));
        Assert.Empty(_pad.Poll(Pad(), false));
        Assert.Empty(_sent);
    }

    [Fact]
    public void TheRightFaceButtonIsEdensAAndTheMenusEnterWhileItIsOpen()
    {
        Assert.Empty(_pad.Poll(Pad(PadButtons.B), false));
        _pad.Poll(Pad(), false);
        // The first B press, with the menu closed, went to Eden as C. With the menu open the same
        // press becomes the menu's Enter and sends nothing.
        Assert.Equal([new PadAction(PadActionKind.Menu, Menu: MenuKey.Enter)], _pad.Poll(Pad(PadButtons.B), true));
        Assert.Equal(["+C", "-C"], _sent);
    }

    [Fact]
    public void ZlAloneIsTheGamesZlWhenLetGo()
    {
        _pad.Poll(Pad(zl: 255), false);
        Assert.Empty(_sent);
        _pad.Poll(Pad(), false);
        _pad.Poll(Pad(), false);
        // ZL held alone goes to Eden as R only after it is released: the release poll presses R
        // and the next poll lets it go.
        Assert.Equal(["+R", "-R"], _sent);
    }

    [Fact]
    public void AStickPushHoldsTheStickKeysAndAHalfPushTheSlowKey()
    {
        // A full push up (32767) presses W; a half push (12000) keeps W down and adds Shift; the
        // centred stick lets both go. Each moved-stick poll also returns StopWalk.
        Assert.Equal([new PadAction(PadActionKind.StopWalk)], _pad.Poll(Pad(ly: 32767), false));
        Assert.Equal([new PadAction(PadActionKind.StopWalk)], _pad.Poll(Pad(ly: 12000), false));
        _pad.Poll(Pad(), false);
        Assert.Equal(["+W", "+Shift", "-W", "-Shift"], _sent);
    }

    [Fact]
    public void AFullPushLeftOrDownHoldsItsKey()
    {
        // Moving from full left to full down lets A go before pressing S.
        _pad.Poll(Pad(lx: short.MinValue), false);
        _pad.Poll(Pad(ly: short.MinValue), false);
        Assert.Equal(["+A", "-A", "+S"], _sent);
    }

    [Fact]
    public void AButtonTheMenuTookStaysAwayFromEdenUntilLetGo()
    {
        Assert.Equal([new PadAction(PadActionKind.Menu, Menu: MenuKey.Toggle)], _pad.Poll(Pad(PadButtons.Start), true));
        // Start stays down after the menu took it and sends nothing; only a fresh press after
        // release reaches Eden as M.
        _pad.Poll(Pad(PadButtons.Start), false);
        _pad.Poll(Pad(), false);
        Assert.Empty(_sent);
        _pad.Poll(Pad(PadButtons.Start), false);
        Assert.Equal(["+M"], _sent);
    }

    [Fact]
    public void AChordsButtonStaysAwayFromEdenWhenItsTriggerIsLetGoFirst()
    {
        _pad.Poll(Pad(zl: 255), false);
        Assert.Equal([new PadAction(PadActionKind.Key, ModKey.Path)], _pad.Poll(Pad(PadButtons.A, zl: 255), false));
        // A stays down after ZL is released, but the chord already used it, so Eden gets nothing.
        _pad.Poll(Pad(PadButtons.A), false);
        Assert.Empty(_sent);
    }

    [Fact]
    public void TheWalkersKeysAndThePadsShareAKeyUntilBothLetGo()
    {
        // The walker and the pad share one KeySender. The walker's release drops Shift but leaves
        // W down while the pad still pushes up, and only the sender's own ReleaseAll lets W go.
        var walker = new EdenStickKeys(_keys, EdenKeyMap.Default);
        walker.Hold(StickKeys.Up | StickKeys.Half);
        _pad.Poll(Pad(ly: 32767), false);
        walker.ReleaseAll();
        Assert.Equal(["+Shift", "+W", "-Shift"], _sent);
        _keys.ReleaseAll();
        Assert.Equal("-W", _sent[^1]);
    }
}
