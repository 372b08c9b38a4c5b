/*
 * Runs the mod: a loop at the poll rate that attaches to Eden's process, locates the game in its
 * memory, and each poll reads menus and dialogue first, then the battle, walk, timers and scenes
 * over the same widget list. The constructor wires speech, sounds, input and the mod menu, then
 * builds the battle and walk parts and binds the keys last, since the bound actions reach into
 * those parts. The navigation keys and controller chords go through Act, which handles speech
 * history itself and otherwise tries the battle map before the monastery. A setting changed by a
 * key or the menu is saved at once and applied where it has a live effect.
 */
using System.Diagnostics;
using System.Globalization;
using FE3HAccess.Core;
using FE3HAccess.Eden;
using FE3HAccess.Game;
using FE3HAccess.Input;
using FE3HAccess.Memory;
using FE3HAccess.Mod;
using FE3HAccess.Voice;
using FE3HAccess.Voice.Audio;

namespace FE3HAccess;

/// <summary>The main loop: finds the game in Eden, then polls every part at poll_hz and runs the
/// keys, until the quit key.</summary>
internal sealed partial class App : IDisposable
{
    // O twice within this span is the dialogue switch; one O acts once the span has passed.
    private const long DoubleMs = 400;
    // How often a missing or exited Eden is looked for again.
    private const long AttachRetryMs = 1000;

    private readonly Settings _settings;
    private readonly GameLayout _layout;
    private readonly Speech _speech;
    private readonly string _settingsPath;
    private readonly Action<bool> _setSapiFallback;
    private readonly Func<long> _clock = () => Environment.TickCount64;
    private readonly RemoteControl? _remote;
    private readonly RemoteMode _remoteMode;
    private readonly Hotkeys _hotkeys;
    private readonly ModMenu _menu;
    private readonly Sounds _sounds;
    private readonly SpotSounds _spotSounds;
    private readonly Earcon.Sound _edge = new(Earcon.Tone(300, 200, 60, 0.5));
    /// <summary>
    /// The two tones are kept as byte arrays so the joined sound below can reuse them.
    /// </summary>
    private static readonly byte[] DangerTone = Earcon.Tone(250, 250, 80, 0.4), MoveTone = Earcon.Tone(500, 900, 30, 0.3);
    private readonly Earcon.Sound _danger = new(DangerTone);
    private readonly Earcon.Sound _move = new(MoveTone);
    // Both at once as one sound: a second PlaySound stops the first.
    private readonly Earcon.Sound _dangerMove = new(Earcon.Join(DangerTone, MoveTone));
    private readonly EdenKeyMap _keyMap;
    private readonly KeySender _keys;
    private readonly EdenStickKeys _stick;
    private readonly PadKeys _pad;
    private readonly IPadSource _padSource = new XInputPad();
    private readonly KeyCapture _capture = new();
    private readonly BufferCursor _buffer = new();
    private readonly MenuReader? _menus;
    private readonly DialogueReader? _dialogue;

    /// <summary>
    /// Set by the quit key's action and read by Run's loop; volatile so the loop's next check sees
    /// a write from any thread.
    /// </summary>
    private volatile bool _quit;
    private IProcessMemory? _proc;
    private GuestMemory? _mem;
    private ulong _main;
    /// <summary>
    /// Null before the first attempt and after Detach; once Found, Attach stops trying until Eden
    /// exits.
    /// </summary>
    private LocateKind? _located;
    private string? _told;
    private long _nextAttach;
    /// <summary>
    /// long.MinValue means no O press is waiting; otherwise it holds the time of the press that may
    /// still be doubled.
    /// </summary>
    private long _wallKeyAt = long.MinValue;
    // The controller as this poll read it; null without one.
    private PadState? _padState;

    internal App(Settings settings, GameLayout layout, Speech speech, RemoteControl? remote, string settingsPath,
        Action<bool> setSapiFallback)
    {
        _settings = settings;
        _layout = layout;
        _speech = speech;
        _remote = remote;
        _settingsPath = settingsPath;
        _setSapiFallback = setSapiFallback;
        _remoteMode = new RemoteMode(remote, speech, Win32Input.IsKeyDown, EdenInFront);
        _hotkeys = new Hotkeys(_remoteMode.IsDown, _remoteMode.HotkeysActive);
        _sounds = new Sounds(AudioOut.Open(), settings,
            SoundBank.Loader(Path.Combine(AppContext.BaseDirectory, "sounds.bank"), Path.Combine(AppContext.BaseDirectory, "sounds")));
        _spotSounds = new SpotSounds(_sounds);
        _keyMap = EdenKeyMap.Load(EdenSetup.ConfigPath(null));
        _keys = new KeySender();
        _stick = new EdenStickKeys(_keys, _keyMap);
        _pad = new PadKeys(_keys, _keyMap);
        // Each Sounds row previews itself: the tick, the danger and move tones play their own
        // sounds, and any other key asks Sounds for a preview.
        _menu = new ModMenu([
            new SettingsTab("Sounds", ModRows.Audio(settings, Change, key => key switch
            {
                "tick_volume" => Tick, "danger_sound" => _danger.Play, "move_sound" => _move.Play,
                _ => () => _sounds.Preview(key, _clock()),
            })),
            new SettingsTab("Settings", ModRows.General(settings, Change)),
            new ControlsTab("Controls", () => [KeyList.Keyboard(settings, _keyMap), KeyList.Controller()]),
            new RestoreTab("Restore defaults"),
        ], _clock);
        if (layout.Menus != null)
            _menus = new MenuReader(layout.Menus, layout.Dialogue, Say, layout.Battle, SayQueued, SayDialogue, MapPeople);
        if (layout.Dialogue != null)
            _dialogue = new DialogueReader(layout.Dialogue, SayDialogue, _menus == null ? null : _menus.TakeChosen);
        InitBattle();
        InitWalk();
        Bind();
    }

    private void Say(string line) => _speech.Say(line);
    private void SayQueued(string line) => _speech.Say(line, interrupt: false);
    // With the dialogue switch off, its lines go silently into the history.
    private void SayDialogue(string line) => _speech.Say(line, silent: !_settings.Dialogue);

    private bool EdenInFront() => _proc != null && !_proc.HasExited && Win32Input.ForegroundProcessId() == _proc.ProcessId;

    internal void Run()
    {
        // The rate is clamped to 10 to 60 polls a second: a poll_hz of 30 gives 33.3 ms, and 100
        // is held to 60, 16.7 ms.
        var period = TimeSpan.FromMilliseconds(1000.0 / Math.Clamp(_settings.PollHz, 10, 60));
        var clock = Stopwatch.StartNew();
        while (!_quit)
        {
            var started = clock.Elapsed;
            try { Poll(_clock()); }
            catch (Exception e) { Log.Error("poll failed", e); }
            var rest = period - (clock.Elapsed - started);
            // A poll that took longer than the period starts the next one at once, with no sleep.
            if (rest > TimeSpan.Zero) Thread.Sleep(rest);
        }
    }

    private void Poll(long now)
    {
        // Input is read before Attach and the game, so keys still work while Eden is missing.
        _remoteMode.Tick();
        _capture.Update(EdenInFront(), _settings.Buffers, _menu.IsOpen);
        _hotkeys.Poll();
        PollPad();
        // A single O acts here once the span has run out with no second press: a press at 1000 ms
        // fires on the first poll after 1400 ms.
        if (_wallKeyAt != long.MinValue && now - _wallKeyAt > DoubleMs) { _wallKeyAt = long.MinValue; WallKey(); }
        Attach(now);
        if (_mem != null) PollGame(_mem, now);
        _sounds.Tick(now);
    }

    // Finds Eden and the game in it; again whenever Eden exits or the game isn't there yet.
    private void Attach(long now)
    {
        // An exited Eden is dropped first, so the search can start again.
        if (_proc != null && _proc.HasExited) Detach();
        if (_located == LocateKind.Found || now < _nextAttach) return;
        // Tries at most once a second while the game is not found.
        _nextAttach = now + AttachRetryMs;
        if (_proc == null)
        {
            try { _proc = WindowsProcessMemory.OpenByName(_settings.EdenProcess); }
            catch (Exception e) { Log.Error("opening Eden failed", e); return; }
            if (_proc == null) { Tell(LocateKind.NotReady, "Eden is not running."); return; }
        }
        var r = ArenaLocator.Locate(_proc, _layout.CodeChecks, _layout.RelocChecks);
        if (r.Kind == LocateKind.Found)
        {
            _mem = new GuestMemory(_proc, r.ArenaBase);
            _main = r.MainBase;
            Log.Info($"game found: arena {r.ArenaBase:X}, main {r.MainBase:X}");
            ResetGame();
        }
        Tell(r.Kind, r.Kind switch
        {
            LocateKind.Found => "Game found.",
            LocateKind.VersionMismatch => $"This game build doesn't match the layout {_layout.Version}.",
            _ => "The game isn't running yet.",
        });
    }

    // Each outcome is said once, when it changes.
    private void Tell(LocateKind kind, string line)
    {
        // _located is updated on every call, even when the line is the same and nothing is said.
        _located = kind;
        if (_told == line) return;
        _told = line;
        Say(line);
    }

    private void Detach()
    {
        // Keys held in Eden are let go before the process handle is dropped.
        ReleaseKeys();
        _proc?.Dispose();
        _proc = null;
        _mem = null;
        // Clearing _located lets Attach search again; _told is kept, so a repeated outcome line
        // isn't said twice.
        _located = null;
    }

    private void ResetGame()
    {
        _menus?.Reset();
        _dialogue?.Reset();
        ResetBattle();
        ResetWalk();
    }

    private void PollGame(GuestMemory mem, long now)
    {
        // Menus and dialogue poll first so the widget list the other parts share is this poll's.
        _menus?.Poll(mem, _main);
        _dialogue?.Poll(mem, _main);
        var widgets = _menus?.Widgets ?? Array.Empty<UiWidget>();
        PollBattle(mem, widgets, now);
        PollWalk(mem, widgets, now);
        PollTimers(mem, widgets);
        PollScenes(mem, now);
    }

    // The keys, as the settings name them; each acts on what is up: the battle map, the
    // monastery, or nothing.
    private void Bind()
    {
        var s = _settings;
        void Add(string key, Action action) => _hotkeys.Add(Hotkey.Parse(key), action);
        Add(s.KeyRepeat, () => Act(ModKey.Repeat));
        Add(s.KeyHistoryBack, () => Act(ModKey.HistoryBack));
        Add(s.KeyHistoryForward, () => Act(ModKey.HistoryForward));
        Add(s.KeyQuit, () => _quit = true);
        Add(s.KeySceneDescriptions, () => Flip("scene_descriptions", !s.SceneDescriptions, "Scene descriptions"));
        // Most navigation actions take two keys, both bound to the same action.
        foreach (var k in new[] { s.KeyCategoryPrev, s.KeyCategoryPrev2 }) Add(k, () => Act(ModKey.CategoryPrev));
        foreach (var k in new[] { s.KeyCategoryNext, s.KeyCategoryNext2 }) Add(k, () => Act(ModKey.CategoryNext));
        foreach (var k in new[] { s.KeyItemPrev, s.KeyItemPrev2 }) Add(k, () => Act(ModKey.ItemPrev));
        foreach (var k in new[] { s.KeyItemNext, s.KeyItemNext2 }) Add(k, () => Act(ModKey.ItemNext));
        foreach (var k in new[] { s.KeyItemFirst, s.KeyItemFirst2 }) Add(k, () => Act(ModKey.ItemFirst));
        foreach (var k in new[] { s.KeyItemLast, s.KeyItemLast2 }) Add(k, () => Act(ModKey.ItemLast));
        foreach (var k in new[] { s.KeyCategoryFirst, s.KeyCategoryFirst2 }) Add(k, () => CategoryEnd(first: true));
        foreach (var k in new[] { s.KeyCategoryLast, s.KeyCategoryLast2 }) Add(k, () => CategoryEnd(first: false));
        Add(s.KeyDistance, () => Act(ModKey.Distance));
        Add(s.KeyPath, () => Act(ModKey.Path));
        Add(s.KeyTerrain, () => Act(ModKey.Terrain));
        Add(s.KeyAutoWalk, () => Act(ModKey.AutoWalk));
        // O is held back by WallKeyPressed so that a second press within DoubleMs can become the
        // dialogue switch.
        Add(s.KeyWallSounds, WallKeyPressed);
        // The info buffers.
        _hotkeys.Add(new Hotkey(true, false, false, 0x25), () => BufferKeyPressed(BufferKey.Prev));
        _hotkeys.Add(new Hotkey(true, false, false, 0x27), () => BufferKeyPressed(BufferKey.Next));
        _hotkeys.Add(new Hotkey(true, false, false, 0x26), () => BufferKeyPressed(BufferKey.Up));
        _hotkeys.Add(new Hotkey(true, false, false, 0x28), () => BufferKeyPressed(BufferKey.Down));
        // The mod menu: F1 from anywhere, the rest only while it is open.
        _hotkeys.Add(new Hotkey(false, false, false, 0x70), () => MenuPress(MenuKey.Toggle));
        // 0x25 to 0x28 are the Windows virtual-key codes for Left, Up, Right and Down, 0x0D is
        // Enter and 0x1B Escape; the buffer keys above use the same arrow codes with the first
        // Hotkey flag set.
        foreach (var (vk, key) in new[] { (0x26, MenuKey.Up), (0x28, MenuKey.Down), (0x25, MenuKey.Left),
                     (0x27, MenuKey.Right), (0x0D, MenuKey.Enter), (0x1B, MenuKey.Back) })
            _hotkeys.Add(new Hotkey(false, false, false, vk), () => { if (_menu.IsOpen) MenuPress(key); });
    }

    // The mod's own actions, from a key or a controller chord.
    private void Act(ModKey key)
    {
        // Repeat, history and scan act whatever screen is up; the rest go to the battle map, then
        // the monastery.
        switch (key)
        {
            case ModKey.Repeat: _speech.RepeatLast(); return;
            case ModKey.HistoryBack: _speech.Step(-1); return;
            case ModKey.HistoryForward: _speech.Step(1); return;
            // A scan chord from the controller runs WallKey at once, without the double-press
            // wait.
            case ModKey.Scan: WallKey(); return;
        }
        if (!BattleKey(key)) WalkKey(key);
    }

    private void CategoryEnd(bool first)
    {
        if (!BattleCategoryEnd(first)) WalkCategoryEnd(first);
    }

    // O: the scanner in a battle, the wall sounds in the monastery; twice, the dialogue switch.
    private void WallKeyPressed()
    {
        var now = _clock();
        // A second press within DoubleMs, say at 1300 ms after one at 1000 ms, clears the pending
        // press and flips the dialogue switch instead.
        if (_wallKeyAt != long.MinValue && now - _wallKeyAt <= DoubleMs)
        {
            _wallKeyAt = long.MinValue;
            Flip("dialogue", !_settings.Dialogue, "Dialogue");
            return;
        }
        _wallKeyAt = now;
    }

    private void WallKey()
    {
        // A battle takes the press as a scan; the wall sounds flip only when no battle took it and
        // a walk is up.
        if (!BattleScan() && InWalk) Flip("wall_sounds", !_settings.WallSounds, "Wall sounds");
    }

    // A switch turned by its key: saved, applied and said.
    private void Flip(string key, bool on, string name)
    {
        Change(key, on ? "true" : "false");
        Say($"{name} {(on ? "on" : "off")}.");
    }

    private void BufferKeyPressed(BufferKey key)
    {
        // Buffer keys do nothing with buffers switched off or no game memory.
        if (!_settings.Buffers || _mem == null) return;
        var answer = _buffer.Press(Panel(_mem)!, key);
        // An edge answer plays the edge sound in place of any words.
        if (answer.Edge) _edge.Play();
        else if (answer.Text != null) Say(answer.Text);
    }

    // The panel the buffer keys read: the screen's, else the battle's.
    private Game.Panel? Panel(GuestMemory mem)
    {
        if (_layout.Menus == null) return null;
        var ctx = MenuCtx(mem);
        // The screen's own panel comes first, then menu results, the battle forecast or cursor
        // square, and last the monastery status.
        return MenuScreens.Panel(ctx) ?? _menus?.ResultsPanel() ?? BattlePanel(ctx) ?? WalkPanel(ctx);
    }

    private void MenuPress(MenuKey key)
    {
        var answer = _menu.Press(key);
        if (answer.Line != null) Say(answer.Line);
        switch (answer.Sound)
        {
            case MenuSound.Category: _sounds.Play(SoundName.Category, _clock()); break;
            case MenuSound.Item: _sounds.Play(SoundName.Item, _clock()); break;
            case MenuSound.Edge: _edge.Play(); break;
        }
    }

    // A setting changed from the mod menu or a key: kept, saved, and applied at once.
    private void Change(string key, string value)
    {
        // The setting is stored and written to the settings file before any live effect below.
        _settings.Set(key, value);
        SettingsFile.Save(_settingsPath, (key, value));
        switch (key)
        {
            case "sapi_fallback": _setSapiFallback(_settings.SapiFallback); break;
            case "controller" when !_settings.Controller: _pad.Release(); break;
            case "wall_sounds" when !_settings.WallSounds: QuietWalls(); break;
            // Any key ending in _volume reloads the sound volumes and passes the beacon scales to
            // the walk navigator.
            case var k when k.EndsWith("_volume", StringComparison.Ordinal): _sounds.Volumes(_settings); VolumesChanged(); break;
        }
    }

    // The controller: passed to Eden as its keys, with the mod's chords taken out.
    private void PollPad()
    {
        // Null with the controller setting off; in remote mode the remote's pad, else the local
        // XInput pad.
        _padState = !_settings.Controller ? null : _remoteMode.On ? _remote?.Pad : _padSource.Read();
        if (!_settings.Controller) return;
        // Chords the pad reader picks out come back as actions and run here instead of reaching
        // Eden.
        foreach (var action in _pad.Poll(_padState, _menu.IsOpen))
            switch (action.Kind)
            {
                case PadActionKind.Key: Act(action.Key); break;
                case PadActionKind.Buffer: BufferKeyPressed(action.Buffer); break;
                case PadActionKind.Menu: MenuPress(action.Menu); break;
                case PadActionKind.Dialogue: Flip("dialogue", !_settings.Dialogue, "Dialogue"); break;
                case PadActionKind.StopSpeech: _speech.Stop(); break;
                case PadActionKind.StopWalk: StopWalk(); break;
            }
    }

    /// <summary>Lets go of every key the program holds in Eden. Safe from any thread, any number
    /// of times.</summary>
    internal void ReleaseKeys() => _keys.ReleaseAll();

    public void Dispose()
    {
        ReleaseKeys();
        _capture.Dispose();
        _sounds.Dispose();
        _proc?.Dispose();
    }
}
