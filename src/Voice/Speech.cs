using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace FE3HAccess.Voice;

/// <summary>Where spoken text goes.</summary>
internal interface ISpeechOutput
{
    void Output(string text, bool interrupt);
    void Stop() { }
}

internal sealed class Speech : IDisposable
{
    private readonly ISpeechOutput _out;
    private readonly Thread _worker;
    /// <summary>
    /// Counts queued messages plus the one being spoken. Flush waits on it.
    /// </summary>
    private int _pending;
    private volatile bool _muted;
    private volatile string? _only;

    // Grace after a protected message: while it holds, speech from any other source does not
    // interrupt, it is queued behind.
    internal const long GraceMs = 1500;

    // The same text from a different source within this window is dropped as a duplicate.
    internal const long DuplicateMs = 2000;

    // Injectable clock so the grace window can run on a virtual time; by default the OS tick count.
    private readonly Func<long> _clock;

    private readonly SpeechHistory _history = new();
    private readonly object _lock = new();
    private readonly BlockingCollection<(string Text, bool Interrupt)> _queue = new();
    private string? _lastText;
    private string? _lastSource;
    private long _lastAt;
    private long _protectedUntil = long.MinValue;
    private string? _protectedSource;

    /// <summary>Muted: speech is dropped before it reaches the queue, so unmuting cannot replay
    /// what was missed.</summary>
    internal bool Muted { get => _muted; set => _muted = value; }

    /// <summary>Speak only messages from the named source (a file stem such as "probe"); null
    /// speaks everything. Silenced messages are still recorded in the history but never queued,
    /// so clearing this does not replay what was missed.</summary>
    internal string? Only { get => _only; set => _only = value; }

    internal Speech(ISpeechOutput output, Func<long>? clockMs = null)
    {
        _out = output;
        _clock = clockMs ?? (() => Environment.TickCount64);
        _worker = new Thread(Run) { IsBackground = true, Name = "speech" };
        _worker.Start();
    }

    internal void Say(string text, bool interrupt = true,
                      [CallerFilePath] string callerFile = "", bool protect = false, bool silent = false)
    {
        // Runs of whitespace collapse to one space, so "  a \n b " becomes "a b". Text that ends
        // up empty is dropped.
        text = Normalize(text);
        if (text.Length == 0) return;
        // The source is the caller's file stem; a call from ".../App.cs" gives "App".
        var source = Path.GetFileNameWithoutExtension(callerFile);
        if (_only != null && source != _only)
            silent = true;
        var now = _clock();
        // Silent messages are still recorded for the history keys.
        if (silent)
        {
            lock (_lock) _history.Add(text);
            Log.Info($"[Speech] {source}: {text}  (not spoken)");
            return;
        }
        lock (_lock)
        {
            // Only a different source counts as a duplicate. The same source repeating itself is
            // spoken again. Dropped text does not reach the history.
            if (text == _lastText && source != _lastSource && now - _lastAt < DuplicateMs)
            {
                Log.Info($"[Speech] dropped duplicate from {source}: {text}");
                return;
            }
            (_lastText, _lastSource, _lastAt) = (text, source, now);
            _history.Add(text);
            // The source named by Only may always interrupt.
            if (interrupt && now < _protectedUntil && source != _protectedSource
                && source != _only)
                interrupt = false; // the protected message is still speaking and must not be cut off
            // A protected message is itself subject to any grace already running, then starts its
            // own.
            if (protect) { _protectedUntil = now + GraceMs; _protectedSource = source; }
        }
        Log.Info($"[Speech] {source}: {text}{(interrupt ? "" : "  (queued)")}");
        Enqueue(text, interrupt);
    }

    /// <summary>Silence now and discard everything queued.</summary>
    internal void Stop()
    {
        while (_queue.TryTake(out _)) Interlocked.Decrement(ref _pending);
        Log.Info("[Speech] stopped");
        if (!_muted) _out.Stop();
    }

    internal void RepeatLast()
    {
        string? last;
        lock (_lock) last = _history.Last();
        SayHistory(last ?? "No history.");
    }

    internal void Step(int dir)
    {
        string? said;
        lock (_lock) said = _history.Step(dir);
        SayHistory(said ?? "No history.");
    }

    private void SayHistory(string text)
    {
        Log.Info("[Speech] History: " + text);
        // History playback always interrupts and skips the duplicate, grace and Only rules. It is
        // not added to the history again.
        Enqueue(text, true);
    }

    /// <summary>Let queued speech finish; used at shutdown so the last word is heard.</summary>
    internal void Flush(int timeoutMs = 2000)
    {
        var stopwatch = Stopwatch.StartNew();
        // Polls every 5 ms and gives up at the timeout even if speech remains.
        while (Volatile.Read(ref _pending) > 0 && stopwatch.ElapsedMilliseconds < timeoutMs)
            Thread.Sleep(5);
    }

    internal static string Normalize(string s) =>
        string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Queue a message for the speech worker. Muted messages are dropped before they can count
    /// as pending, so unmuting cannot replay what was missed.
    /// </summary>
    private void Enqueue(string text, bool interrupt)
    {
        if (_muted) return;
        // The count goes up before the add, so Flush never sees zero while a message waits.
        Interlocked.Increment(ref _pending);
        _queue.Add((text, interrupt));
    }

    private void Run()
    {
        foreach (var (text, interrupt) in _queue.GetConsumingEnumerable())
        {
            // A failing output is logged so the worker keeps running.
            try { _out.Output(text, interrupt); }
            catch (Exception e) { Log.Error("speech output failed", e); }
            finally { Interlocked.Decrement(ref _pending); }
        }
    }

    public void Dispose()
    {
        // The consuming loop ends once the remaining items are spoken. Join waits at most one
        // second.
        _queue.CompleteAdding();
        _worker.Join(1000);
    }
}

/// <summary>
/// The last things that were spoken, newest last, for the history keys: repeat the newest line,
/// or step back and forth through the list.
/// </summary>
internal sealed class SpeechHistory
{
    private readonly int _max;
    private readonly List<string> _lines = new();
    /// <summary>
    /// _nav equal to Count means past the newest line, so the first Step(-1) lands on the newest.
    /// </summary>
    private int _nav = -1;

    internal SpeechHistory(int max = 100) => _max = max;

    internal int Count => _lines.Count;

    internal void Add(string line)
    {
        // Consecutive identical lines are stored once. Any add resets navigation to past the
        // newest.
        if (_lines.Count == 0 || _lines[^1] != line)
        {
            _lines.Add(line);
            // Past _max (100 by default) the oldest line is dropped.
            if (_lines.Count > _max) _lines.RemoveAt(0);
        }
        _nav = _lines.Count;
    }

    internal string? Last()
    {
        _nav = _lines.Count;
        return _lines.Count == 0 ? null : _lines[^1];
    }

    internal string? Step(int dir)
    {
        if (_lines.Count == 0) return null;
        if (_nav < 0 || _nav > _lines.Count - 1) _nav = _lines.Count;
        var next = _nav + dir;
        // Movement is clamped at both ends with a spoken marker. With 3 lines at index 2, Step(1)
        // gives "Newest. " plus line 2.
        if (next < 0) { _nav = 0; return "Start of history. " + _lines[0]; }
        if (next > _lines.Count - 1) { _nav = _lines.Count - 1; return "Newest. " + _lines[^1]; }
        _nav = next;
        return _lines[_nav];
    }
}
