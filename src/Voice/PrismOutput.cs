namespace FE3HAccess.Voice;

/// <summary>
/// Speech through Prism: a running screen reader when there is one, else the Windows SAPI voice
/// while SapiFallback is on, else silence. The choice is made again when Prism reports that a
/// backend came or went, and when the setting flips.
/// </summary>
internal sealed class PrismOutput : ISpeechOutput, IDisposable
{
    // Prism's voices that speak on their own: no screen reader is behind them.
    private static readonly string[] Voices = ["SAPI", "OneCore", "Speech Dispatcher"];

    // Null when Prism could not be loaded: everything is silent.
    private readonly IPrismApi? _api;
    // Output runs on the speech thread, SapiFallback is set from the main one.
    private readonly object _lock = new();
    private bool _sapi;
    private nint _backend;

    internal PrismOutput(IPrismApi? api, bool sapi)
    {
        (_api, _sapi) = (api, sapi);
        lock (_lock) Pick();
    }

    internal static PrismOutput Open(bool initialSapi)
    {
        try { return new PrismOutput(new PrismNative(), initialSapi); }
        catch (Exception e)
        {
            Log.Error("speech: Prism could not be loaded, nothing will be spoken", e);
            return new PrismOutput(null, initialSapi);
        }
    }

    /// <summary>Use the SAPI voice when no screen reader is running.</summary>
    internal bool SapiFallback
    {
        get { lock (_lock) return _sapi; }
        set
        {
            lock (_lock)
            {
                if (_sapi == value) return;
                _sapi = value;
                Pick();
            }
        }
    }

    public void Output(string text, bool interrupt)
    {
        lock (_lock)
        {
            if (_api == null) return;
            if (_api.TakeChanged()) Pick();
            if (_backend == 0) return;
            var error = _api.Output(_backend, text, interrupt);
            if (error != 0) Log.Warn($"speech: {_api.Name(_backend)} failed to speak ({_api.ErrorName(error)}): {text}");
        }
    }

    public void Stop()
    {
        lock (_lock)
            if (_api != null && _backend != 0) _api.Stop(_backend);
    }

    // Called under the lock. Backends come in Prism's priority order, screen readers first.
    private void Pick()
    {
        if (_api == null) return;
        if (_backend != 0) { _api.Free(_backend); _backend = 0; }
        var ids = _api.Backends();
        foreach (var id in ids)
            if (!Voices.Contains(_api.NameOf(id)) && (_backend = _api.Start(id)) != 0) break;
        if (_backend == 0 && _sapi)
            foreach (var id in ids)
                if (_api.NameOf(id) == "SAPI" && (_backend = _api.Start(id)) != 0) break;
        Log.Info(_backend != 0 ? "speech: speaking through " + _api.Name(_backend)
            : "speech: no screen reader is running" + (_sapi ? " and the Windows voice can't start" : " and the Windows voice is off") + ": silent");
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_api == null) return;
            if (_backend != 0) { _api.Free(_backend); _backend = 0; }
            _api.Dispose();
        }
    }
}
