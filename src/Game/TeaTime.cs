using FE3HAccess.Memory;

namespace FE3HAccess.Game;

// The Tea Time minigame: its chatter box, the round prompt, the topic choices,
// the extra time menu and the countdown. The offsets are the window class's
// fields in the layout.

internal static class TeaTime
{
    /// <summary>
    /// The chatter box line, spoken as "name: text" when a speaker is named. Null while the box
    /// holds no text.
    /// </summary>
    internal static MenuView? Talk(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        string text = ctx.Text(w.Address + f["textAt"], GameText.MaxText);
        if (text is not { Length: > 0 }) return null;

        string name = ctx.Text(w.Address + f["nameAt"], 64);
        // A missing or empty name leaves the text alone rather than speaking a bare colon.
        string line = name is { Length: > 0 } ? name + ": " + text : text;
        // The line is part of the key, so each new line of chatter reads as a new view even at the
        // same address.
        return new MenuView($"teatalk:{w.Address:X}:{line}", null, line, null);
    }

    // The counter holds the rounds left out of the prompt's capacity; the
    // round spoken counts up from one.
    internal static MenuView? Prompt(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        int capacity = f.Int("rounds");
        // A zero talk flag means no prompt is showing, so nothing is spoken.
        if (ctx.U8(w.Address + f["talkAt"]) is not { } talk || talk == 0)
            return null;
        // A count outside one to capacity is taken as not yet set up.
        if (ctx.I32(w.Address + f["roundsAt"]) is not { } left || left < 1 || left > capacity)
            return null;

        string? menu = ctx.Msg(c.Title);
        if (menu is null) return null;

        // With capacity 3, left 3 gives round 1 and left 1 gives round 3.
        int round = capacity + 1 - left;
        return new MenuView($"teaprompt:{w.Address:X}:{round}", menu, $"Round {round} of {capacity}", null);
    }

    /// <summary>The selected word, the cursor as ordinal and the words joined
    /// as the group. Null when the words or the cursor cannot be read.</summary>
    internal static MenuView? Choice(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        IReadOnlyList<string>? words = Words(ctx, w, c);
        if (words is null) return null;
        if (ctx.I32(w.Address + c.Fields["cursor"]) is not { } at || at < 0 || at >= words.Count)
            return null;

        string group = string.Join(", ", words);
        // The group is in the key, so a new set of words is a new menu while cursor moves within
        // it are not.
        return new MenuView($"teachoice:{w.Address:X}:{group}", group, words[at],
                            null) { Place = (at, words.Count), ItemInTitle = true };
    }

    /// <summary>The extra time choices, the cursor as ordinal among the
    /// reachable ones. Null while none is set up or the selected one cannot
    /// be named.</summary>
    internal static MenuView? Menu(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        int count = f.Int("choices");
        // The choice count comes from the layout; more than eight is refused before any per-item
        // reads.
        if (count is <= 0 or > 8 ||
            ctx.I32(w.Address + f["cursor"]) is not { } at ||
            at < 0 || at >= count) return null;

        bool enabled = false;
        int place = -1, reachable = 0;
        string? name = null;
        for (int i = 0; i < count; i++)
        {
            // Each button is a record at buttonStride apart, while the reach flags are single
            // bytes side by side.
            if (ctx.U8(w.Address + f["buttons"] + (ulong)i * f["buttonStride"] + f["setUpAt"]) is not { } setUp ||
                ctx.U8(w.Address + f["reachAt"] + (ulong)i) is not { } reach)
                return null;

            // The menu counts as set up if any button is, whether or not it is reachable.
            enabled |= setUp != 0;
            if (reach == 0) continue;

            // The place counts only reachable choices before the cursor, so with choices 0 and 2
            // reachable and the cursor on 2, it is 1 of 2. A cursor on an unreachable choice
            // leaves the name null and the menu unspoken.
            if (i == at) { place = reachable; name = ctx.Msg(c.Items?.For(i)); }
            reachable++;
        }

        return !enabled || name is null
            ? null
            : new MenuView($"teamenu:{w.Address:X}", "Extra Time", name, null) { Place = (place, reachable) };
    }

    /// <summary>Choices and a remaining seconds line, from the window's own words
    /// and the countdown reading.</summary>
    internal static Panel? Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Choice(ctx, w, c) is not { } selected ||
            Words(ctx, w, c) is not { } words) return null;

        // The seconds line is appended as null when the countdown cannot be read.
        IEnumerable<string?> lines = words.Cast<string?>().Append(SecondsLeft(ctx, c));
        return InfoBuffers.PanelOf(selected.Key, InfoBuffers.Of("Choices", lines.ToArray()));
    }

    /// <summary>The timer's limit and its count, read from the timer's
    /// animation frame. Null while the timer cannot be read.</summary>
    internal static (int From, int Seconds)? Countdown(GuestMemory mem, IReadOnlyList<UiWidget> widgets, Fields f)
    {
        if (!f.Has("timer")) return null;
        UiWidget w = widgets.FirstOrDefault(x => x.Class == f["timer"]);
        // No timer widget gives the default, whose address is zero.
        if (w.Address == 0) return null;

        Span<byte> b = stackalloc byte[4];
        if (!mem.TryReadU32(w.Address + f["timerLimit"], out uint limit) ||
            limit is 0 or > 100000 ||
            !mem.TryReadPointer(w.Address + f["timerLayout"], out ulong layout) ||
            !mem.TryReadPointer(layout + f["timerAnim"], out ulong anim) ||
            !mem.TryReadPointer(anim + f["animRes"], out ulong res) ||
            !mem.TryRead(res + f["resFrames"], b[..2])) return null;
        // The frame count is a little-endian 16-bit value.
        int frames = b[0] | b[1] << 8;
        if (frames == 0 || !mem.TryRead(anim + f["animFrame"], b)) return null;

        // The current frame is a little-endian float, read as raw bits.
        float frame = BitConverter.Int32BitsToSingle(b[0] | b[1] << 8 | b[2] << 16 | b[3] << 24);
        // Frames run down from the total, so frame == frames means nothing has elapsed.
        if (float.IsNaN(frame) || frame < 0 || frame > frames) return null;

        // With limit 600 and frame 150 of 300 frames, elapsed is 300 and the count returned is
        // 300.
        int elapsed = (int)Math.Round(limit * (1 - frame / frames));
        return ((int)limit, elapsed);
    }

    private static string? SecondsLeft(MenuContext ctx, WidgetClass c)
    {
        if (Countdown(ctx.Mem, ctx.Widgets, c.Fields) is not (int limit, int count)) return null;

        // The rate turns the count into seconds, counting the second in progress.
        int left = TeaTimer.SecondsLeft(limit, count, c.Fields.Int("timerRate"));
        return left == 1 ? "1 second left" : $"{left} seconds left";
    }

    // The choices' words, either from the item list or, where the window keeps
    // numbers, from the text group named by each id.
    private static IReadOnlyList<string>? Words(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields f = c.Fields;
        int count = f.Int("choices");
        if (count is <= 0 or > 8) return null;

        var words = new string[count];
        for (int i = 0; i < count; i++)
        {
            if (ctx.I32(w.Address + f["idsAt"] + (ulong)i * 4) is not { } id || id < 0)
                return null;

            MsgRef? msg;
            if (f.Has("numbersAt"))
            {
                // The id picks the text group and the number the entry within it.
                if (ctx.I32(w.Address + f["numbersAt"] + (ulong)i * 4) is not { } number || number < 0 ||
                    !c.Texts.TryGetValue($"group{id}", out MsgRef group))
                    return null;
                msg = group.Plus(number);
            }
            else
            {
                msg = c.Items?.For(id);
            }

            string? word = ctx.Msg(msg);
            if (word is null) return null;
            words[i] = Trail(word);
        }
        return words;
    }

    // Drops trailing ellipses; keeps the word as it was if nothing else is left.
    private static string Trail(string word)
    {
        string t = word.TrimEnd();
        // Repeated "..." endings are all removed, then one single ellipsis character.
        while (t.EndsWith("...", StringComparison.Ordinal))
            t = t[..^3].TrimEnd();
        if (t.EndsWith('…'))
            t = t[..^1].TrimEnd();
        // A word made only of ellipses is kept as read, so no choice is spoken as empty.
        return t.Length > 0 ? t : word;
    }
}
