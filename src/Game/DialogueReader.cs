using System.Text;
using FE3HAccess.Core;
using FE3HAccess.Memory;
using FE3HAccess.Voice;

namespace FE3HAccess.Game;

/// <summary>
/// Reads newly finished dialogue lines out of the dialogue log (<see cref="DialogueLog"/>).
/// Speaker and text come out of the same record, so the speaker can never be one line behind
/// the words it speaks — which is what reading two separate buffers gave. A line is announced
/// once its entry has stopped changing, and never again: the log keeps old entries around, so a
/// reader that tracks "the newest text" would read every line a second time each time it came
/// back to the conversation.
/// </summary>
internal sealed class DialogueReader
{
    private readonly DialogueLayout _l;
    private readonly Action<string> _say;
    private readonly Func<string, bool>? _skip;

    private (int Seq, string Text)? _candidate;
    private int _stable;
    private (int Seq, string Text)? _lastSpoken;
    private string? _lastProblem;
    private string? _lastCounterNote;

    internal DialogueReader(DialogueLayout layout, Action<string> say, Func<string, bool>? skip = null)
    {
        _l = layout;
        _say = say;
        _skip = skip;
    }

    internal void Reset()
    {
        _candidate = null;
        _stable = 0;
        _lastSpoken = null;
        _lastProblem = null;
        _lastCounterNote = null;
    }

    internal void Poll(GuestMemory mem, ulong mainBase)
    {
        NoteCounters(mem, mainBase);
        var read = ReadNewest(mem, mainBase, out var problem);
        // Each distinct problem is logged once, when it first appears; a run of the same failure
        // stays out of the log.
        if (problem != _lastProblem)
        {
            if (problem != null) Log.Info("dialogue: " + problem);
            _lastProblem = problem;
        }

        // A failed or empty read clears the settle count, so a line must be read unchanged
        // SettlePolls times in a row with nothing in between before it can speak.
        if (read is null) { _candidate = null; _stable = 0; return; }

        if (read == _candidate) _stable++;
        else { _candidate = read; _stable = 1; }

        // Equality, not "at least": the line speaks on the one poll the count reaches SettlePolls,
        // and the polls after that, while it stays the same, do nothing.
        if (_stable != _l.SettlePolls) return;

        // Sequence and text are compared together, so the same words at a new slot speak again,
        // and the same slot rewritten with new text speaks too.
        if (read != _lastSpoken)
        {
            _lastSpoken = read;
            // The choice menu reads the line it belongs to itself; repeating it while the menu
            // is open buries the options under it. Checked here, at the moment a line would
            // speak, so a line whose menu never came up speaks as usual.
            if (_skip?.Invoke(read.Value.Text) == true)
            {
                Log.Info($"dialogue: skipped '{read.Value.Text}' (the choice menu already read it)");
                return;
            }
            _say(read.Value.Text);
        }
    }

    /// <summary>The newest speakable line and its sequence number, or null with the reason.</summary>
    private (int Seq, string Text)? ReadNewest(GuestMemory mem, ulong mainBase, out string? problem)
    {
        problem = null;
        if (DialogueLog.State(mem, mainBase, _l) is not { } state) { problem = "log counter unreadable"; return null; }
        // Clearing _lastSpoken on an empty log lets the first line of a fresh log speak even when
        // it matches the last line spoken, sequence and all.
        if (state.Total == 0) { _lastSpoken = null; problem = "log empty"; return null; }

        var entry = DialogueLog.EntryAt(mainBase, _l, state.Newest);

        var raw = mem.TryReadCString(entry + _l.TextOffset, _l.TextMaxBytes, _l.TextEncoding);
        if (raw is null) { problem = $"no terminated text in log entry at 0x{entry:X}"; return null; }

        var text = Clean(raw);
        if (text is null) { problem = $"rejected text at 0x{entry:X}: {Escape(raw)}"; return null; }

        // A missing or rejected speaker is not a failure: the line then speaks as the text alone.
        var speaker = Clean(mem.TryReadCString(entry + _l.SpeakerOffset, _l.SpeakerMaxBytes,
                                               _l.TextEncoding));
        return (state.Newest, speaker is null ? text : speaker + ": " + text);
    }


    /// <summary>
    /// Warns, once per way of being wrong, when the log's counters stop showing the pattern the
    /// offsets were measured against: filled slots counting up to the capacity, the cursor
    /// following them, hitting the end, and starting over. A store that lost that pattern is
    /// being read at the wrong offset, and the number that comes of it says nothing about that;
    /// it reads like inattention. Logged so a build measured against an updated game writes the
    /// finding down instead of going quiet.
    /// </summary>
    private void NoteCounters(GuestMemory mem, ulong mainBase)
    {
        string? note = null;
        if (mem.TryReadU32(mainBase + _l.CountOffset, out var count)
            && mem.TryReadU32(mainBase + _l.NextOffset, out var next))
        {
            // Example with capacity 50: count 12 with next 12 fits the pattern, count 12 with next
            // 7 does not; once count reaches 50, any next below 50 fits.
            if (count > _l.Capacity || next >= _l.Capacity || (count < _l.Capacity && next != count))
                note = $"log counters outside the measured pattern: count {count} "
                     + $"(main+0x{_l.CountOffset:X}), next {next} (main+0x{_l.NextOffset:X})";
        }
        // A note that clears and later comes back is logged again.
        if (note == _lastCounterNote) return;
        if (note != null) Log.Info("dialogue: " + note);
        _lastCounterNote = note;
    }

    /// <summary>
    /// Normalises one line as it comes out of the log, or returns null for anything that is not
    /// speech — a bank name, an enum, a path, control characters. The strip patterns go first:
    /// they remove the inline commands, and with them any letters those commands contributed,
    /// so what remains is judged as typed text rather than rescued by letters planted in it.
    /// </summary>
    private string? Clean(string? raw)
    {
        if (raw is null) return null;
        // Patterns run in list order, each on the output of the one before.
        foreach (var pattern in _l.StripPatterns) raw = pattern.Replace(raw, "");
        var text = Speech.Normalize(raw);
        return TextDecode.LooksLikeText(text) ? text : null;
    }

    private static string Escape(string s)
    {
        var sb = new StringBuilder();
        // The escaped copy is capped at 120 characters, so one bad entry cannot flood the log.
        var shown = s.Length > 120 ? s[..120] : s;
        foreach (char c in shown) sb.Append(char.IsControl(c) ? $"\\x{(int)c:X2}" : c);
        return sb.ToString();
    }
}
