using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// The Tea Party conversation and Extra Time menu, in one place because a
/// conversation's choices and the Extra Time buttons arrive in the same panel
/// and must not overwrite each other.
/// </summary>
internal static class TeaTime
{
    internal static MenuView Talk(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        var what = ctx.Text(w.Address + f["textAt"], 1024);
        if (what == null || what.Length == 0) return null;
        var speaker = ctx.Text(w.Address + f["nameAt"], 64);
        var said = speaker is { Length: > 0 } ? speaker + ": " + what : what;
        // The key carries the text, so each new line in the same widget is spoken.
        return new MenuView($"teatalk:{w.Address:X}:{said}", null, said);
    }

    internal static MenuView Prompt(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        var rounds = f.Int("rounds");
        // A zero talk flag means no conversation is running, so there is no prompt.
        if (ctx.U8(w.Address + f["talkAt"]) is null or 0) return null;
        if (ctx.I32(w.Address + f["roundsAt"]) is not { } r || r < 1 || r > rounds) return null;
        if (ctx.Msg(c.Title) is not { } head) return null;
        // The read value counts down. With 3 rounds, r = 3 gives round 1 and r = 1 gives round 3.
        var round = rounds + 1 - r;
        return new MenuView($"teaprompt:{w.Address:X}:{round}", head, $"Round {round} of {rounds}");
    }

    /// <summary>
    /// A conversation's choices, with the focused one as the item.
    /// </summary>
    internal static MenuView Choice(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Words(ctx, w, c) is not { } words) return null;
        if (ctx.I32(w.Address + c.Fields["cursor"]) is not { } cur || cur < 0 || cur >= words.Count) return null;

        var list = string.Join(", ", words);
        return new MenuView($"teachoice:{w.Address:X}:{list}", list, words[cur])
        {
            Place = (cur, words.Count),
            ItemInTitle = true,
        };
    }

    /// <summary>
    /// Extra Time's panel, which shares the holder with the conversation's.
    ///
    /// Only reachable buttons are counted for the position.
    /// A label which does not render comes out of the strings table.
    /// </summary>
    internal static MenuView Menu(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        var buttons = f.Int("choices");
        // Counts outside 1 to 8 are taken as a bad read and give nothing.
        if (buttons <= 0 || buttons > 8) return null;
        if (ctx.I32(w.Address + f["cursor"]) is not { } n || n < 0 || n >= buttons) return null;

        var lit = false;
        var at = -1;
        var reach = 0;
        string there = null;
        for (var i = 0; i < buttons; i++)
        {
            if (ctx.U8(w.Address + f["buttons"] + (uint)i * f["buttonStride"] + f["setUpAt"]) is not { } u) return null;
            if (ctx.U8(w.Address + f["reachAt"] + (uint)i) is not { } r) return null;
            // The panel counts as shown only if at least one button is set up.
            lit |= u != 0;
            // Unreachable buttons take no position. With button 1 unreachable and the cursor on
            // button 2 of 4, Place is (1, 3).
            if (r == 0) continue;
            if (i == n) { at = reach; there = ctx.Msg(c.Items?.For(i)); }
            reach++;
        }
        // A cursor on an unreachable button leaves there null, so nothing is announced.
        if (!lit || there == null) return null;

        return new MenuView($"teamenu:{w.Address:X}", "Extra Time", there) { Place = (at, reach) };
    }

    /// <summary>
    /// Every choice a conversation offers, followed by the seconds left.
    /// </summary>
    internal static Panel Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Choice(ctx, w, c) is not { } v) return null;
        if (Words(ctx, w, c) is not { } words) return null;
        // The key is Choice's key, so the panel follows the same choice set.
        return InfoBuffers.PanelOf(v.Key,
            InfoBuffers.Of("Choices", words.Cast<string>().Append(SecondsLeft(ctx, c)).ToArray()));
    }

    /// <summary>
    /// The seconds a choice still has.
    ///
    /// The countdown is read off the timer's animation frame.
    /// </summary>
    static string SecondsLeft(MenuContext ctx, WidgetClass c)
    {
        var e = Countdown(ctx.Mem, ctx.Widgets, c.Fields);
        if (e == null) return null;
        var left = TeaTimer.SecondsLeft(e.Value.Limit, e.Value.Count, c.Fields.Int("timerRate"));
        return left == 1 ? "1 second left" : $"{left} seconds left";
    }

    internal static (int Limit, int Count)? Countdown(Memory.GuestMemory mem, IReadOnlyList<UiWidget> widgets, Fields f)
    {
        if (!f.Has("timer")) return null;
        var t = widgets.FirstOrDefault(w => w.Class == f["timer"]);
        // With no timer widget, the default comes back with address zero.
        if (t.Address == 0) return null;

        ulong layout, anim, res;
        Span<byte> b = stackalloc byte[4];
        if (!mem.TryReadU32(t.Address + f["timerLimit"], out var limit) || limit > 100_000 || limit == 0) return null;
        if (!mem.TryReadPointer(t.Address + f["timerLayout"], out layout)
            || !mem.TryReadPointer(layout + f["timerAnim"], out anim)
            || !mem.TryReadPointer(anim + f["animRes"], out res)
            || !mem.TryRead(res + f["resFrames"], b[..2])) return null;
        // The frame count is a little-endian 16-bit value.
        var frames = b[0] | (b[1] << 8);
        if (frames == 0 || !mem.TryRead(anim + f["animFrame"], b)) return null;
        // The current frame is a 32-bit float, rebuilt from little-endian bytes.
        var at = BitConverter.Int32BitsToSingle(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
        if (float.IsNaN(at) || at < 0 || at > frames) return null;

        // Limit 600, 100 frames, frame 25: count = round(600 × 0.75) = 450, so this returns (600,
        // 450).
        var count = (int)Math.Round(limit * (1 - at / frames));
        return ((int)limit, count);
    }

    /// <summary>
    /// One word per choice, in button order.
    /// </summary>
    static IReadOnlyList<string> Words(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        var n = f.Int("choices");
        if (n <= 0 || n > 8) return null;

        var words = new string[n];
        for (var i = 0; i < n; i++)
        {
            if (ctx.I32(w.Address + f["idsAt"] + (uint)i * 4) is not { } id || id < 0) return null;
            MsgRef? at;
            if (f.Has("numbersAt"))
            {
                if (ctx.I32(w.Address + f["numbersAt"] + (uint)i * 4) is not { } number || number < 0) return null;
                // With numbersAt present, the id picks a text group and the number is the offset
                // within it.
                if (!c.Texts.TryGetValue($"group{id}", out var stride)) return null;
                at = stride.Plus(number);
            }
            else
            {
                at = c.Items?.For(id);
            }
            if (ctx.Msg(at) is not { } word) return null;
            words[i] = Trail(word);
        }
        return words;
    }

    /// <summary>
    /// A word without its trailing ellipsis.
    /// </summary>
    static string Trail(string word)
    {
        var t = word.TrimEnd();
        while (t.EndsWith("...", StringComparison.Ordinal)) t = t[..^3].TrimEnd();
        if (t.EndsWith('…')) t = t[..^1].TrimEnd();
        return t.Length == 0 ? word : t;
    }
}

/// <summary>The seconds a timed choice has left, each of them exactly once.</summary>
internal sealed class TeaTimer(int fromSeconds, int framesPerSecond)
{
    readonly int _from = fromSeconds;
    readonly int _rate = framesPerSecond;
    int _lastCount = -1;
    int _lastTick = int.MaxValue;

    /// <summary>
    /// Limit 600, count 150, rate 60 gives 450 / 60 + 1 = 8. The + 1 makes a partial last second
    /// count as 1. A rate of zero or below gives 0.
    /// </summary>
    internal static int SecondsLeft(int limit, int count, int rate) =>
        rate > 0 ? (limit - count) / rate + 1 : 0;

    internal int? Update(int? limit, int? count)
    {
        // No limit means no timer, so state resets and the next countdown starts fresh.
        if (limit is not { } max) { _lastCount = -1; _lastTick = int.MaxValue; return null; }
        if (count is not { } at || max <= 0 || at < 0 || at > max || _rate <= 0) return null;

        // A count that goes backwards means a new countdown, so seconds may be said again.
        if (at < _lastCount) _lastTick = int.MaxValue;
        _lastCount = at;

        var left = SecondsLeft(max, at, _rate);
        // Each second is returned once as it falls, and only from fromSeconds down to 1.
        if (left < 1 || left > _from || left >= _lastTick) return null;
        _lastTick = left;
        return left;
    }
}
