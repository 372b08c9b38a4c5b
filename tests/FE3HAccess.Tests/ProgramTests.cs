using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace FE3HAccess.Tests;

// The program itself, started as README's main run starts it (LD_LIBRARY_PATH=stubs/build), in a
// folder of its own: remote on, its pipe under its own TMPDIR, its sound in FE3H_WAVE_OUT.
public sealed class ProgramTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("program").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Sends each line through the remote pipe, the last ones quitting; gives the left channel it played.
    private float[] Run(params string[] lines)
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory)) File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
        Directory.CreateDirectory(Path.Combine(_dir, "layouts"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "layouts", "fe3h-1.2.0-us.json"), Path.Combine(_dir, "layouts", "fe3h-1.2.0-us.json"));
        File.WriteAllText(Path.Combine(_dir, "fe3h-access.ini"), "remote = true\neden_process = no-such-eden\n");
        var start = new ProcessStartInfo(Path.Combine(_dir, "FE3HAccess")) { RedirectStandardOutput = true };
        start.Environment["TMPDIR"] = _dir;
        start.Environment["FE3H_WAVE_OUT"] = Path.Combine(_dir, "sound.wav");
        using var program = Process.Start(start)!;
        try
        {
            using var pipe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            var at = new UnixDomainSocketEndPoint(Path.Combine(_dir, "CoreFxPipe_fe3h-access-remote"));
            Assert.True(SpinWait.SpinUntil(() => { try { pipe.Connect(at); return true; } catch (SocketException) { return false; } }, 10000));
            foreach (var line in lines.Concat(["vk 11 1", "vk 10 1", "vk 51 1"]))
            {
                pipe.Send(Encoding.ASCII.GetBytes(line + "\n"));
                Thread.Sleep(150);
            }
            Assert.True(program.WaitForExit(10000), "the quit key ends the program");
        }
        finally { program.Kill(); }
        var wav = File.ReadAllBytes(Path.Combine(_dir, "sound.wav"));
        return [.. Enumerable.Range(0, (wav.Length - 44) / 8).Select(i => BinaryPrimitives.ReadSingleLittleEndian(wav.AsSpan(44 + 8 * i)))];
    }

    // Each sound's first and last sample: runs of samples apart by more than 10 ms of silence.
    private static List<(int First, int Last)> Sounds(float[] left)
    {
        var sounds = new List<(int, int)>();
        int first = -1, last = -1;
        for (int i = 0; i <= left.Length; i++)
        {
            if (i < left.Length && Math.Abs(left[i]) < 1e-4) continue;
            if (first >= 0 && (i == left.Length || i - last > 441)) { sounds.Add((first, last)); first = -1; }
            if (i < left.Length) { if (first < 0) first = i; last = i; }
        }
        return sounds;
    }

    private static int Ms((int First, int Last) s) => (s.Last - s.First + 1) * 1000 / 44100;

    // The pitch from first to last, in Hz: half the sign changes a second.
    private static double Hz(float[] left, int first, int last) =>
        Enumerable.Range(first, last - first).Count(i => left[i] < 0 != left[i + 1] < 0) * 44100.0 / 2 / (last - first);

    [Fact]
    public void TurningTheBattleSoundsOnPlaysEachOnesTone()
    {
        // F1, Enter on the sounds, down to Danger sound: off and on; the next row, Move sound: off and on.
        string[] keys = ["70", "0D", .. Enumerable.Repeat("28", 12), "25", "27", "28", "25", "27"];
        var left = Run(["on", .. keys.SelectMany(k => new[] { $"vk {k} 1", $"vk {k} 0" })]);
        var sounds = Sounds(left);
        Assert.Equal(2, sounds.Count);
        // Danger: a short low sound; Move: a short soft rising one.
        var (danger, move) = (sounds[0], sounds[1]);
        Assert.InRange(Ms(danger), 75, 80);
        Assert.InRange(Hz(left, danger.First, danger.Last), 0, 400);
        Assert.InRange(Ms(move), 25, 30);
        int middle = (move.First + move.Last) / 2;
        Assert.True(Hz(left, middle, move.Last) > 1.15 * Hz(left, move.First, middle));
    }
}
