/*
 * Drives AudioOut's mixer directly, with no device, to check the samples that Sounds, BeaconVoice,
 * BeatTrack, SoundBank.Seamless and SoundBank.Loader produce. Each test reads a fixed number of
 * stereo frames and compares them with values it works out from the same constants.
 */
using FE3HAccess.Core;
using FE3HAccess.Game;
using FE3HAccess.Voice;
using FE3HAccess.Voice.Audio;
using Xunit;

namespace FE3HAccess.Tests.Voice;

public class AudioTests
{
    // frames of the mixer (no device), as (left, right) arrays.
    private static (float[] l, float[] r) Read(AudioOut o, int frames)
    {
        // The mixer writes interleaved stereo, so even indices are left and odd indices are right.
        var b = new float[frames * 2];
        o.Mixer.Read(b, 0, b.Length);
        return (b.Where((_, i) => i % 2 == 0).ToArray(), b.Where((_, i) => i % 2 == 1).ToArray());
    }

    [Fact]
    public void AShotPlayedThroughSoundsComesOutOfTheMixerAtItsGain()
    {
        var output = new AudioOut();
        var settings = new Settings();
        // The loader always returns null, so the sound used is the built-in thud.
        var sounds = new Sounds(output, settings, _ => null);
        sounds.Play(SoundName.Bump, 0);
        var (l, r) = Read(output, 5000);
        var thud = Sounds.Thud();
        // The gain is 0.35 times the bump volume as a fraction; at a volume of 100 it is 0.35.
        float gain = 0.35f * settings.BumpVolume / 100f;
        for (int i = 0; i < 5000; i++)
        {
            // The first frames hold the thud scaled by the gain; the frames after it must be
            // silent.
            float want = i < thud.Length ? thud[i] * gain : 0;
            Assert.Equal(want, l[i], 5);
            Assert.Equal(want, r[i], 5);
        }
    }

    [Fact]
    public void TheBeatsTimingPreviewsTheReelsClick()
    {
        var output = new AudioOut();
        new Sounds(output, new Settings(), _ => null).Preview("reel_lead_ms", 0);
        // Previewing "reel_lead_ms" must put a sound into the left channel within 2000 frames.
        Assert.Contains(Read(output, 2000).l, s => s != 0);
    }

    [Fact]
    public void ABeaconsPanAndGainFollowSet()
    {
        var output = new AudioOut();
        // Every sample is 1, so each output is just the channel's gain. Smooth = 1 lets a new
        // setting reach full value within the ten frames read.
        var v = new BeaconVoice(Enumerable.Repeat(1f, 100).ToArray()) { Smooth = 1 };
        output.Add(v);
        // Gain 0.5 at pan -1 gives 0.5 on the left and nothing on the right.
        v.Set(0.5f, -1);
        v.Restart();
        var (l, r) = Read(output, 10);
        Assert.Equal(0.5f, l[9], 4);
        Assert.Equal(0f, r[9], 4);
        IBeacon beacon = v;
        // At pan 0.5 and gain 0.8, the right keeps 0.8 and the left gets half of it, 0.4.
        beacon.Set(new BeaconSettings(0, Pan: 0.5f, Gain: 0.8f, Openness: 1, Rate: 1));
        (l, r) = Read(output, 10);
        Assert.Equal(0.4f, l[9], 4);
        Assert.Equal(0.8f, r[9], 4);
        // After Stop, both channels are silent.
        beacon.Stop();
        (l, r) = Read(output, 10);
        Assert.All(l.Concat(r), s => Assert.Equal(0f, s));
    }

    [Fact]
    public void SeamlessJoinsALoopWithoutAStep()
    {
        // 10.37 cycles: as recorded the wrap jumps.
        var mono = Enumerable.Range(0, 44100).Select(i => (float)Math.Sin(2 * Math.PI * 10.37 * i / 44100)).ToArray();
        // The fade length is cut from the end, so a 44100-sample input leaves 44100 - LoopFade
        // samples.
        var loop = SoundBank.Seamless(mono, Sounds.LoopFade);
        Assert.Equal(44100 - Sounds.LoopFade, loop.Length);
        float steepest = loop.Zip(loop.Skip(1), (a, b) => Math.Abs(b - a)).Max();
        Assert.InRange(Math.Abs(loop[0] - loop[^1]), 0, steepest * 1.01f);
        // The wrap of the looped result steps no more than the steepest step inside it, allowing
        // 1%. The input's own wrap steps over ten times that.
        Assert.True(Math.Abs(mono[0] - mono[^1]) > 10 * steepest);
    }

    [Fact]
    public void BeatTrackPlacesEachBeatOnTheOutputsClock()
    {
        var output = new AudioOut();
        var track = new BeatTrack(output);
        Read(output, 1000);
        // Beats at 50, 100 and 150 ms from now (FishingReel has already moved them earlier by the lead).
        track.Play([1050, 1100, 1150], 1000, 1f);
        var (l, _) = Read(output, 10000);
        int[] starts = Enumerable.Range(1, l.Length - 1).Where(i => l[i] != 0 && l[i - 1] == 0).ToArray();
        // Each click's first nonzero sample falls one frame after its beat frame: 2205, 4410 and
        // 6615, each plus 1.
        Assert.Equal([2205 + 1, 4410 + 1, 6615 + 1], starts);
        // Frame 6616 is sample 1 of the third beat's click, which uses HighHz, times
        // BeatTrack.Gain.
        Assert.Equal(BeatTrack.Click(BeatTrack.HighHz)[1] * BeatTrack.Gain, l[6616], 5);
        // The same beats again do not sound twice.
        track.Play([1050, 1100, 1150], 1000, 1f);
        // Beats already scheduled are not queued again.
        Assert.All(Read(output, 10000).l, s => Assert.Equal(0f, s));
    }

    [Fact]
    public void TheLoaderReadsTheBankAsMono44100AndMissesAsNull()
    {
        // A stereo 22,050 Hz 16-bit file, left at half scale, right silent.
        var wav = new MemoryStream();
        // 2205 frames at 22,050 Hz is 0.1 s, so about 4410 samples at 44,100 Hz.
        using (var w = new NAudio.Wave.WaveFileWriter(wav, new NAudio.Wave.WaveFormat(22050, 16, 2)))
            for (int i = 0; i < 2205; i++) { w.WriteSample(0.5f); w.WriteSample(0f); }
        var bank = Path.GetTempFileName();
        File.WriteAllBytes(bank, SoundPack.Write([("wallNorth.wav", wav.ToArray())]));
        var load = SoundBank.Loader(bank, "/nonexistent");
        var mono = load("wallNorth.wav")!;
        // Resampling may shift the length a little, so 64 samples either way are allowed.
        Assert.InRange(mono.Length, 4410 - 64, 4410 + 64);
        // Left at 0.5 and right at 0 give 0.25 once mixed to mono.
        Assert.Equal(0.25f, mono[2000], 2);
        // A name that is not in the bank gives null, not an exception.
        Assert.Null(load("wallSouth.wav"));
    }
}
