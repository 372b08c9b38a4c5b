using System.Collections.Concurrent;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using FE3HAccess.Core;
using FE3HAccess.Game;

namespace FE3HAccess.Voice.Audio;

/// <summary>
/// Everything the mod plays, behind one output. Built once at startup; Volumes reapplies
/// the settings' levels when one changes.
/// </summary>
internal sealed class Sounds : IDisposable
{
    // A spot voice's gap between plays, and the fade SoundBank.Seamless joins a loop with.
    internal const int OneShotGap = 2646000;
    /// <summary>
    /// At 44.1 kHz the gap is 60 seconds (2,646,000 / 44,100) and the fade a quarter second (11,025
    /// / 44,100).
    /// </summary>
    internal const int LoopFade = 11025;

    // Everything that can sound, one mixer, one clock; see AudioOut.
    internal AudioOut Output { get; }

    // The six short sounds, with their current gains and their names for the log.
    private readonly (OneShot? shot, float gain, string name)[] _shots;

    // Shots now sounding, and the settings' previews with their volume knobs.
    private readonly HashSet<OneShot> _sounding = [];
    /// <summary>
    /// Keyed by the settings' volume key; each knob is read at preview time, so a preview always
    /// uses the current level.
    /// </summary>
    private readonly Dictionary<string, (OneShot shot, Func<float> volume)> _previews = [];

    internal BeaconVoice? Beacon { get; }

    // The knob's own gain (volume/100).
    internal float BeaconScale { get; private set; }

    internal BeaconVoice? TurnBeacon { get; }

    internal float TurnScale { get; private set; }

    // The four walls, north, south, west and east.
    internal BeaconVoice?[] Walls { get; } = new BeaconVoice?[4];

    internal float WallScale { get; private set; }

    internal BeaconVoice?[] Doors { get; } = new BeaconVoice?[4];

    internal float DoorScale { get; private set; }

    // The spot sounds' gains and lengths; missing sounds have none.
    private readonly float[] _spotGain = new float[2];
    /// <summary>
    /// Indexed by SpotKind; a missing sound keeps zero here, which callers read as empty.
    /// </summary>
    private readonly long[] _spotLength = new long[2];

    // A spot sound's gain, zero when the sound is missing.
    internal float SpotGain(SpotKind kind) => _spotGain[(int)kind];

    // A spot sound's length in milliseconds; missing sounds are empty.
    internal long SpotLengthMs(SpotKind kind) => _spotLength[(int)kind];

    /// <summary>
    /// Index 0 holds people and index 1 ground items; a missing file leaves its array empty, which
    /// SpotSounds bounds-checks against.
    /// </summary>
    internal BeaconVoice[][] SpotVoices { get; } = [[], []];

    /// <param name="load">Loads a .wav by file name as mono float samples at 44.1 kHz, or null when it is missing.</param>
    internal Sounds(AudioOut output, Settings settings, Func<string, float[]?> load)
    {
        Output = output;
        // The order here must match SoundName, since Play and Scale index this array by its value.
        // Every gain starts at zero until Volumes runs at the end of the constructor.
        _shots = [
            Shot(load("categoryFlip.wav"), 0.2f, "category"),
            Shot(load("categoryItem.wav"), 0.45f, "item"),
            Shot(load("beaconReach.wav"), 0.7f, "arrival"),
            Shot(load("thirdEyeSwitch.wav"), 1f, "turn"),
            Shot(Thud(), 0.35f, "bump"),
            Shot(Chime(), 0.3f, "press"),
        ];
        if (load("thirdEyeBeacon.wav") is { } turnSound)
        {
            TurnBeacon = new BeaconVoice(turnSound);
            output.Add(TurnBeacon);
            AddPreview("turn_beacon_volume", turnSound, 1.2f, () => TurnScale);
        }
        if (load("beacon2.wav") is { } beacon)
        {
            Beacon = new BeaconVoice(beacon);
            output.Add(Beacon);
            AddPreview("beacon_volume", beacon, 0.8f, () => BeaconScale);
        }
        // The four walls, each with a door voice beside it, both looped seamlessly.
        string[] wall = ["wallNorth.wav", "wallSouth.wav", "wallWest.wav", "wallEast.wav"];
        // Only one door file is loaded and looped once; all four door voices share it.
        var wallDoor = load("wallDoor.wav") is { } dw ? SoundBank.Seamless(dw, LoopFade) : null;
        for (int i = 0; i < 4; i++)
        {
            if (load(wall[i]) is { } wallSound)
            {
                var looping = SoundBank.Seamless(wallSound, LoopFade);
                // Walls are only previewed once, through the north wall's sound.
                Walls[i] = new BeaconVoice(looping) { Smooth = 15f / 100_000f };
                output.Add(Walls[i]!);
                // Only the north wall registers a preview; the four walls share one volume knob.
                if (i == 0) AddPreview("wall_volume", wallSound, 0.32f, () => WallScale);
            }
            if (wallDoor != null)
            {
                Doors[i] = new BeaconVoice(wallDoor) { Smooth = 15f / 100_000f };
                output.Add(Doors[i]!);
            }
        }
        if (wallDoor != null)
            AddPreview("door_volume", wallDoor, 0.55f, () => DoorScale);

        // The two spot sounds, people and items on the ground: four voices each.
        string[] spotFiles = ["npcBeacon.wav", "itemBeacon.wav"];
        string[] spotKeys = ["npc_volume", "ground_item_volume"];
        float[] gain = [2f, 1.8f];
        for (int k = 0; k < 2; k++)
        if (load(spotFiles[k]) is { } spot)
        {
            // Copied so the lambda keeps this pass's index rather than the loop variable.
            int kind = k;
            // Four voices share one sample buffer, so up to four of one kind can sound at once.
            SpotVoices[k] = Enumerable.Range(0, 4).Select(_ => new BeaconVoice(spot, OneShotGap)).ToArray();
            foreach (var v in SpotVoices[k]) output.Add(v);
            // Samples to milliseconds at 44.1 kHz: 88,200 samples give 2,000 ms.
            _spotLength[k] = spot.Length * 1000L / 44100;
            // The preview's base gain matches the one Volumes uses for the live spot voices (2 and
            // 1.8).
            AddPreview(spotKeys[k], spot, gain[k], () => kind == 0 ? _npcScale : _itemScale);
        }
        // The reel's click.
        AddPreview("reel_volume", BeatTrack.Click(BeatTrack.HighHz), BeatTrack.Gain, () => _reelScale);
        // The beats' timing is heard as the same click.
        _previews["reel_lead_ms"] = _previews["reel_volume"];

        // Run last so every shot, scale and spot gain reflects the settings from the start.
        Volumes(settings);
    }

    private float _npcScale, _itemScale, _reelScale;

    /// <summary>
    /// The settings' volumes, as gains. Zero silences a shot outright.
    /// </summary>
    internal void Volumes(Settings s)
    {
        // Rewrites the whole tuple because the array holds value tuples; only the gain changes.
        void Scale(SoundName n, int volume) => _shots[(int)n] = (_shots[(int)n].shot, volume / 100f, _shots[(int)n].name);

        Scale(SoundName.Category, s.CategoryVolume);
        Scale(SoundName.Item, s.ItemVolume);
        Scale(SoundName.Arrival, s.ArrivalVolume);
        Scale(SoundName.Turn, s.TurnSoundVolume);
        Scale(SoundName.Bump, s.BumpVolume);
        Scale(SoundName.Press, s.PressVolume);
        BeaconScale = s.BeaconVolume / 100f;
        TurnScale = s.TurnBeaconVolume / 100f;
        WallScale = s.WallVolume / 100f;
        DoorScale = s.DoorVolume / 100f;
        _npcScale = s.NpcVolume / 100f;
        _itemScale = s.GroundItemVolume / 100f;
        _reelScale = s.ReelVolume / 100f;

        // The 2 and 1.8 factors must stay in step with the gain array in the constructor.
        _spotGain[(int)SpotKind.Person] = SpotVoices[0].Length > 0 ? 2f * _npcScale : 0f;
        _spotGain[(int)SpotKind.Item] = SpotVoices[1].Length > 0 ? 1.8f * _itemScale : 0f;
    }

    /// <summary>
    /// The settings window's preview: hear one sound at its set level; nothing at zero.
    /// </summary>
    internal void Preview(string key, long nowMs)
    {
        var named = key switch
        {
            "category_volume" => SoundName.Category,
            "item_volume" => SoundName.Item,
            "arrival_volume" => SoundName.Arrival,
            "turn_sound_volume" => SoundName.Turn,
            "bump_volume" => SoundName.Bump,
            "press_volume" => SoundName.Press,
            _ => (SoundName?)null,
        };
        // The six shots preview through Play, so they get the same logging and zero check as live
        // play.
        if (named is { } name) { Play(name, nowMs); return; }
        Log.Info($"[Sound] preview {key}");
        // A knob at zero plays nothing; an unknown key does nothing beyond the log.
        if (_previews.TryGetValue(key, out var preview) && preview.volume() > 0)
        {
            preview.shot.Play(preview.volume());
            _sounding.Add(preview.shot);
            Output.Want(preview.shot, sounding: true, nowMs);
        }
    }

    /// <summary>
    /// A preview shot for a volume key, played at its knob's level.
    /// </summary>
    private void AddPreview(string key, float[] mono, float gain, Func<float> scale)
    {
        var shot = new OneShot(mono, gain);
        Output.Add(shot);
        _previews[key] = (shot, scale);
    }

    /// <summary>A dull thud: a 90 ms tone falling from 440 to 300 Hz, decaying to silence - the sound of bumping a wall or person.</summary>
    internal static float[] Thud()
    {
        // 0.09 × 44,100 = 3,969 samples.
        const int n = 3969;                // 90 ms at 44.1 kHz
        var samples = new float[n];
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / n;
            double freq = 440 - 140 * t;              // falls from 440 to 300 Hz
            // Phase is accumulated rather than computed from time so the falling pitch stays
            // continuous.
            phase += 2 * Math.PI * freq / 44100;
            // 176.4 samples is 4 ms, so the first 4 ms ramp up from zero and the tail ends at
            // exactly zero.
            double env = Math.Min(1.0, i / 176.4) * Math.Pow(1 - t, 2);  // 4 ms attack, quadratic decay (zero at the end)
            samples[i] = (float)(Math.Sin(phase) * env);
        }
        return samples;
    }

    /// <summary>A small two-note chime (G5 then D6, 200 ms) for a confirmed selection; the sine plus a little second harmonic reads as bright rather than shrill.</summary>
    internal static float[] Chime()
    {
        // 3,087 samples is 70 ms; 8,820 is 200 ms, leaving 130 ms for the second note.
        const int first = 3087, n = 8820;  // 70 ms, then the rest of 200 ms, at 44.1 kHz
        var samples = new float[n];
        for (int i = 0; i < n; i++)
        {
            bool second = i >= first;
            // Each note restarts its own clock and envelope at its start.
            int j = second ? i - first : i;
            int notes = second ? n - first : first;
            double freq = second ? 1175 : 784;        // G5, then D6
            double t = j / 44100.0;
            // 220.5 samples is 5 ms of attack; the decay reaches zero at the note's end.
            double env = Math.Min(1.0, j / 220.5) * Math.Pow(1 - (double)j / notes, 1.5);  // fast attack, tapering decay
            // Scaled by 0.8 so the sine plus a quarter-amplitude harmonic peaks below 1.
            samples[i] = (float)(0.8 * env * (Math.Sin(2 * Math.PI * freq * t) + 0.25 * Math.Sin(4 * Math.PI * freq * t)));
        }
        return samples;
    }

    private (OneShot? shot, float gain, string name) Shot(float[]? mono, float gain, string name)
    {
        // A missing file leaves a null shot, which Play skips while still logging the name.
        if (mono is null) return (null, 0, name);
        var shot = new OneShot(mono, gain);
        Output.Add(shot);
        // The gain starts at zero; Volumes sets the real one.
        return (shot, 0, name);
    }

    /// <summary>Plays one of the short sounds at its set level; logged either way.</summary>
    internal void Play(SoundName name, long nowMs)
    {
        var (shot, gain, log) = _shots[(int)name];
        Log.Info($"[Sound] {log}");
        if (shot is null || gain <= 0) return;
        shot.Play(gain);
        _sounding.Add(shot);
        Output.Want(shot, sounding: true, nowMs);
    }

    /// <summary>Retires the shots that have finished, then ticks the output.</summary>
    internal void Tick(long nowMs)
    {
        // Copied first because finished shots are removed from the set inside the loop.
        foreach (var shot in _sounding.ToArray())
            if (!shot.Active)
            {
                _sounding.Remove(shot);
                // The output is told each shot has stopped before it ticks.
                Output.Want(shot, sounding: false, nowMs);
            }
        Output.Tick(nowMs);
    }

    public void Dispose() => Output.Dispose();
}

/// <summary>
/// One scene's spot sounds: applies the game's spot commands to the voices
/// <see cref="Sounds"/> holds.
/// </summary>
internal sealed class SpotSounds
{
    private readonly Sounds _sounds;
    public SpotSounds(Sounds sounds) => _sounds = sounds;

    /// <param name="commands">The new targets: levels, pan, openness, starts and stops.</param>
    internal void Apply(IReadOnlyList<SpotCommand> commands, bool sounding, long nowMs)
    {
        foreach (var c in commands)
        {
            var voice = _sounds.SpotVoices[(int)c.Kind];
            // Commands naming a voice that doesn't exist, including any for a missing sound, are
            // dropped.
            if (c.Voice < 0 || c.Voice >= voice.Length) continue;
            var v = voice[c.Voice];
            // A stop skips the level, pan and openness updates.
            if (c.Stop) { v.Playing = false; continue; }
            float gain = c.Gain * _sounds.SpotGain(c.Kind);
            v.Openness = c.Open;
            v.Set(gain, c.Pan);
            // A start at zero gain, such as a knob at zero or a missing sound, is ignored. The gap
            // is the same 60 seconds as OneShotGap.
            if (c.Start && gain > 0) { v.GapFrames = Sounds.OneShotGap; v.Playing = true; v.Restart(); }
        }
        // The output is told once per batch whether this scene's spot sounds should be heard.
        _sounds.Output.Want(this, sounding, nowMs);
    }
}
