/*
 * Reads the monastery walk once a poll into a WalkView and hands it to the walk navigator, the
 * auto-walker, the press zone and the bump, compass, section, spot and wall sounds. InitWalk
 * builds the readers only when the layout has walk, battle and menu parts; otherwise _walk stays
 * null, View returns null and the walk stays off. The last poll's view stays in _view for WalkKey,
 * WalkCategoryEnd and WalkPanel, and losing it stops the walker and quiets the spot and wall
 * sounds. A change of map number resets the reader and the section names before the new map is
 * read.
 */
using System.Diagnostics;
using FE3HAccess.Game;
using FE3HAccess.Input;
using FE3HAccess.Memory;
using FE3HAccess.Voice.Audio;

namespace FE3HAccess;

// Walking the monastery: one view a poll, handed to the navigator, the walker and the sounds.
internal sealed partial class App
{
    /// <summary>
    /// A failed wall grid build is reported to the log through this callback.
    /// </summary>
    private readonly FineGrids _fineGrids = new() { Failed = e => Log.Error("wall grid build failed", e) };
    private readonly Bump _bump = new();
    private readonly Compass _compass = new();
    private readonly SpotTurns _spotTurns = new(new Random());
    private readonly WallTones _wallTones = new();
    private readonly SectionTracker _sectionNames = new();
    private WalkReader? _walk;
    private WalkNavigator? _walkNav;
    private AutoWalker? _walker;
    private PressZone? _press;
    private Archive? _archive;
    private QuestMarks? _questMarks;
    // The last poll's view, for the keys; null off the walk.
    private WalkView? _view;
    /// <summary>
    /// -1 means no map seen since the last reset; MapPeople returns nothing while it stays
    /// negative.
    /// </summary>
    private int _walkMap = -1;

    private bool InWalk => _view != null;

    private void InitWalk()
    {
        if (_layout.Walk == null || _layout.Battle == null || _layout.Menus == null) return;
        _walk = new WalkReader(_layout.Walk, _layout.Battle, _layout.Menus.UiText);
        // The callback maps a person spot to SpotKind.Person and any other spot to SpotKind.Item
        // before handing it to SpotTurns.
        _walkNav = new WalkNavigator(Say, Say, _clock, _edge.Play, name => _sounds.Play(name, _clock()),
            _sounds.Beacon, _sounds.BeaconScale, p => _spotTurns.Select(p.Kind == WalkKind.Person ? SpotKind.Person : SpotKind.Item, p.Record, p.X, p.Z),
            _sounds.TurnBeacon, _sounds.TurnScale);
        _walker = new AutoWalker(_walkNav, _stick, Say, Say, _clock);
        _press = new PressZone(() => _sounds.Play(SoundName.Press, _clock()), Say);
        // An unpacked romfs folder, when Archive.Find locates one, wins; otherwise the game's
        // files are read through Eden, which can leave _archive null.
        _archive = Archive.Find(_settings.Romfs, AppContext.BaseDirectory) is { } folder ? new Archive(folder) : GameArchive();
    }

    // The game's files through Eden, when no unpacked romfs folder is set.
    private Archive? GameArchive()
    {
        if (_layout.TitleId is not { } title) return null;
        // Eden's user folder is found from its running program's path; note carries the reason
        // when nothing opens.
        var games = GameFiles.EdenGames.Open(GameFiles.EdenGames.UserFolder(EdenPath()), out var note);
        var archive = games?.Archive(title, out note);
        if (archive == null) Log.Info("the game's files are not found: " + note);
        return archive;
    }

    private void ResetWalk()
    {
        _walk?.Reset();
        _walkNav?.Reset();
        _walker?.Stop();
        _bump.Reset();
        _compass.Reset();
        _wallTones.Reset();
        _sectionNames.Reset();
        _spotSounds.Apply(_spotTurns.Reset(), false, _clock());
        QuietWalls();
        _view = null;
        _walkMap = -1;
    }

    private void PollWalk(GuestMemory mem, IReadOnlyList<UiWidget> widgets, long now)
    {
        // Fishing is polled before the view is read, so it runs whether or not a walk is up.
        PollFishing(mem, widgets, now);
        var was = _view;
        _view = View(mem, widgets);
        if (_view == null)
        {
            // Only on the poll the walk ends: the walker stops and the spot, wall and bump sounds
            // are cleared.
            if (was != null) { _walker?.Stop(); _spotSounds.Apply(_spotTurns.Reset(), false, now); QuietWalls(); _bump.Reset(); }
            _walkNav?.Follow(null);
            return;
        }
        var v = _view;
        var s = v.S;
        if (was == null) _compass.Reset();
        _walkNav!.Follow(v);
        var move = _walk!.MoveStick(mem, _main);
        // The walker learns whether the player is pressing a move key of their own.
        _walker!.Tick(v, UserMoving());
        _press!.Tick(v);
        // The bump gets the stick's length, so forward 0.6 and right 0.8 give 1.0; no stick
        // reading gives null.
        if (_bump.Update(move is { } p ? Math.Sqrt(p.Forward * p.Forward + p.Right * p.Right) : null, s.X, s.Z, now).Play)
            _sounds.Play(SoundName.Bump, now);
        if (_compass.Update(_walk.CameraStick(mem, _main), s.Fx, s.Fz, now) is { } bearing) Say(bearing);
        // A negative section means none, so no name is looked up.
        if (_sectionNames.Update(v.Section, v.Section >= 0 ? v.Sections?.Names[v.Section] : null, now) is { } section) Say(section);
        var spots = SpotTurns.PeopleOf(v).Concat(SpotTurns.ItemsOf(v)).ToList();
        var turns = _spotTurns.Tick(spots, s.X, s.Y, s.Z, s.Fx, s.Fz, now, _sounds.SpotLengthMs);
        _spotSounds.Apply(turns, _spotTurns.Sounding(now), now);
        // Wall and door tones are set only with the setting on and a fine grid built; voice i
        // drives wall channel i and door channel i with one pan.
        if (_settings.WallSounds && v.Fine is { } fine)
        {
            var voices = _wallTones.Update(fine, s.X, s.Z, s.Fx, s.Fz, _sounds.WallScale, _sounds.DoorScale);
            for (int i = 0; i < voices.Length; i++)
            {
                _sounds.Walls[i]?.Set(voices[i].Wall, voices[i].Pan);
                _sounds.Doors[i]?.Set(voices[i].Door, voices[i].Pan);
            }
        }
    }

    // The walk as the program sees it this poll, or null when not walking.
    private WalkView? View(GuestMemory mem, IReadOnlyList<UiWidget> widgets)
    {
        if (_walk == null || _walk.Snapshot(mem, _main) is not { } s) return null;
        if (s.Map != _walkMap) { _walk.Reset(); _walkMap = s.Map; _sectionNames.Reset(); }
        if (_walk.Passable(mem, _main, s) is not { } pass) return null;
        var l = _layout.Walk!;
        var ctx = MenuCtx(mem);
        // Quest marks come from the first menu class with a quest rule; they are kept in
        // _questMarks so MapPeople can mark the same people between polls.
        var marks = ctx.Layout.Classes.FirstOrDefault(k => k.Quests is not null)?.Quests is { } rule ? QuestMarks.Read(mem, _main, rule) : null;
        _questMarks = marks;
        var spots = _walk.Spots(mem, _main, s, id => ItemBox.Name(ctx, id));
        return new WalkView(s, pass, _walk.Places(mem, _main, s), l.CellSize)
        {
            People = _walk.People(mem, _main, s, marks is null ? null : marks.Person),
            Objects = spots?.Objects ?? [],
            Stairs = spots?.Stairs ?? [],
            Items = [.. (spots is null ? [] : _walk.Items(mem, _main, spots)).Concat(_walk.RandomItems(mem, _main, s))],
            Sections = _walk.Sections(mem, _main, s),
            Free = WalkReader.IsFree(l, widgets, _menus?.ViewUp ?? false),
            Fine = FineMeshes.Grid(_fineGrids, _archive, _settings.Romfs, l, s, pass, () => _walk.Seeds(mem, _main, s.Map)),
            LabelShown = spot => _walk.LabelShown(mem, _main, widgets, spot),
            Bubble = p => _walk.Bubble(mem, _main, p)!,
        };
    }

    // The screens' context, as MenuReader builds it, over the last poll's widgets.
    private MenuContext MenuCtx(GuestMemory mem) =>
        new(mem, _main, _layout.Menus!, _menus?.Widgets ?? UiLayers.Read(mem, _main, _layout.Menus!), _layout.Dialogue)
        {
            Battle = _layout.Battle,
            MapPeople = MapPeople,
        };

    // The people on the map now, for the screens that list them.
    private IReadOnlyList<MapPerson> MapPeople() =>
        _walk == null || _mem == null || _walkMap < 0 ? []
        : _walk.MapPeople(_mem, _main, _walkMap, _questMarks is { } q ? q.Person : null);

    // A mod key in the monastery.
    private void WalkKey(ModKey key)
    {
        if (_walkNav == null || _view is not { } v) return;
        switch (key)
        {
            case ModKey.CategoryPrev: _walkNav.CategoryPrev(v); break;
            case ModKey.CategoryNext: _walkNav.CategoryNext(v); break;
            case ModKey.ItemPrev: _walkNav.ItemPrev(v); break;
            case ModKey.ItemNext: _walkNav.ItemNext(v); break;
            case ModKey.ItemFirst: _walkNav.ItemFirst(v); break;
            case ModKey.ItemLast: _walkNav.ItemLast(v); break;
            case ModKey.Distance: _walkNav.Distance(v); break;
            case ModKey.Path: _walkNav.FullPath(v); break;
            // BattleKey returns false for AutoWalk, so it reaches here even while a battle context
            // exists.
            case ModKey.AutoWalk: _walker!.Toggle(v); break;
            // Terrain only reaches here when no battle took it, and speaks only with a status
            // layout and attached memory.
            case ModKey.Terrain when _layout.Walk?.Status is { } status && _mem != null:
                if (MonasteryStatus.Words(MenuCtx(_mem), status, SectionName(v)) is { } words) Say(words);
                break;
        }
    }

    private void WalkCategoryEnd(bool first)
    {
        if (_walkNav == null || _view is not { } v) return;
        if (first) _walkNav.CategoryFirst(v);
        else _walkNav.CategoryLast(v);
    }

    private static string SectionName(WalkView v) => v.Section >= 0 ? v.Sections?.Names[v.Section] ?? "" : "";

    private Game.Panel? WalkPanel(MenuContext mc) =>
        _view is { } v && _layout.Walk?.Status is { } status ? MonasteryStatus.Panel(mc, status, SectionName(v)) : null;

    /// <summary>
    /// Ticks the walker with the last view as though the player were pressing a move key.
    /// </summary>
    private void StopWalk() => _walker?.Tick(_view, true);

    // A move key of Eden's pressed by the player, not held by the program.
    private bool UserMoving()
    {
        var k = _keyMap.LeftStick;
        // A key code of 0 is unbound, and keys the program holds down itself through the key
        // sender are left out, so presses the program makes don't count as the player's.
        return new[] { k.Up, k.Left, k.Down, k.Right }.Any(vk => vk != 0 && _remoteMode.IsDown(vk) && !_keys.Holds(vk));
    }

    // Eden's program, for its portable user folder; null when it can't be read.
    private string? EdenPath()
    {
        // The first process by that name is used; reading its main module can fail with these
        // exceptions, which give null.
        try { return Process.GetProcessesByName(_settings.EdenProcess).FirstOrDefault()?.MainModule?.FileName; }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { return null; }
    }

    private void QuietWalls()
    {
        foreach (var voice in _sounds.Walls.Concat(_sounds.Doors)) voice?.Set(0, 0);
    }

    // The beacons follow their volume rows at once.
    private void VolumesChanged()
    {
        if (_walkNav == null) return;
        _walkNav.BeaconVolume = _sounds.BeaconScale;
        _walkNav.TurnVolume = _sounds.TurnScale;
    }
}
