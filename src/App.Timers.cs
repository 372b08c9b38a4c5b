using FE3HAccess.Game;
using FE3HAccess.Memory;
using FE3HAccess.Voice;
using FE3HAccess.Voice.Audio;

namespace FE3HAccess;

// The countdowns (tea time, advice), fishing and the movies' scene descriptions.
internal sealed partial class App
{
    // The tea time tick counts the last seconds of a choice (the tick_volume row's words).
    private const int TickSeconds = 5;
    // The scene files, one a clip code, in this folder beside the app.
    private const string ScenesFolder = "scenes";

    private readonly Dictionary<ulong, TeaTimer> _teaTimers = [];
    private readonly Dictionary<ulong, AdviceTimer> _adviceTimers = [];
    private FishingReel? _reel;
    private FishingCues? _cues;
    private BeatTrack? _beats;
    private string? _clip;
    private IReadOnlyList<SceneLine> _scene = [];
    private int _sceneNext;
    private (int Volume, Earcon.Sound Sound)? _tick;

    // Tea time ticks the last seconds at tick_volume; the advice box warns once, in words.
    private void PollTimers(GuestMemory mem, IReadOnlyList<UiWidget> widgets)
    {
        if (_layout.Menus == null) return;
        foreach (var c in _layout.Menus.Classes)
        {
            if (c.Kind == WidgetKind.TeaChoice && c.Fields.Has("timer"))
            {
                if (!_teaTimers.TryGetValue(c.Class, out var tea)) _teaTimers[c.Class] = tea = new TeaTimer(TickSeconds, c.Fields.Int("timerRate"));
                var count = TeaTime.Countdown(mem, widgets, c.Fields);
                if (tea.Update(count?.From, count?.Seconds) != null && _settings.TickVolume > 0) Tick();
            }
            else if (c.Kind == WidgetKind.AdviceBox)
            {
                if (!_adviceTimers.TryGetValue(c.Class, out var advice))
                    _adviceTimers[c.Class] = advice = new AdviceTimer(c.Fields.Int("warnAt"), c.Fields.Int("timerRate"));
                // The timer window counts frames up to its limit.
                var w = widgets.FirstOrDefault(x => x.Class == c.Fields["timer"]);
                int? limit = null, count = null;
                if (w.Address != 0 && mem.TryReadU32(w.Address + c.Fields["timerLimit"], out var l)
                    && mem.TryReadU32(w.Address + c.Fields["timerCount"], out var n))
                    (limit, count) = ((int)l, (int)n);
                if (advice.Update(limit, count) is { } words) Say(words);
            }
        }
    }

    // The tick, made again when its volume changes.
    private void Tick()
    {
        if (_tick?.Volume != _settings.TickVolume)
            _tick = (_settings.TickVolume, new Earcon.Sound(Earcon.Tone(1000, 1000, 30, 0.5 * _settings.TickVolume / 100)));
        _tick.Value.Sound.Play();
    }

    // Fishing: the bite, the reel's beats and its verdict.
    private void PollFishing(GuestMemory mem, IReadOnlyList<UiWidget> widgets, long now)
    {
        if (_layout.Walk?.Fishing is not { } f) return;
        _cues ??= new FishingCues(f.Bite);
        if (_cues.Update(widgets.Select(w => w.Class)) == FishingCues.Cue.Bite)
            Say((f.Colour is { } colour ? FishColour.Word(mem, _main, colour) : null) ?? "Bite.");
        // A build whose layout gives no reel has no beats to play.
        if (_layout.Menus == null || f.Reel == null) return;
        _reel ??= new FishingReel(f.Reel, _layout.Menus.UiText);
        _beats ??= new BeatTrack(_sounds.Output);
        var poll = _reel.Update(mem, _main, now, _settings.ReelLeadMs);
        _beats.Play(poll.Beats, now, _settings.ReelVolume / 100f);
        if (poll.Line != null) Say(poll.Line);
        if (poll.Note != null) Log.Info("fishing: " + poll.Note);
    }

    // The scene descriptions: each line of the clip's file at its moment.
    private void PollScenes(GuestMemory mem, long now)
    {
        if (_layout.Movies == null) return;
        var movie = MovieReader.Read(mem, _main, _layout.Movies);
        if (movie?.Code != _clip)
        {
            _clip = movie?.Code;
            _sceneNext = 0;
            var path = _clip == null ? null : Path.Combine(AppContext.BaseDirectory, ScenesFolder, _clip + ".txt");
            _scene = path != null && File.Exists(path) ? SceneScript.Parse(File.ReadAllText(path), Log.Warn) : [];
        }
        if (movie == null) return;
        // A movie wound back starts its lines over from there; while they are off, the lines pass unspoken.
        while (_sceneNext > 0 && _scene[_sceneNext - 1].At > movie.Seconds) _sceneNext--;
        while (_sceneNext < _scene.Count && _scene[_sceneNext].At <= movie.Seconds)
        {
            var text = _scene[_sceneNext++].Text;
            if (_settings.SceneDescriptions) Say(text);
        }
    }
}
