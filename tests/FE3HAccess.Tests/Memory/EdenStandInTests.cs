/*
 * Runs the EdenStandIn process on a text image and reads it through the real WindowsProcessMemory.
 * The test locates the arena and base with ArenaLocator, reads a pointer, an integer and two
 * strings through GuestMemory, then rewrites the image without the module and expects NotReady.
 * Each load of the image prints a line on the process's standard output, which the test waits on.
 */
using FE3HAccess.Memory;
using Xunit;

namespace FE3HAccess.Tests.Memory;

/// <summary>The memory reader over a running Eden stand-in (stubs/build/eden, with
/// LD_LIBRARY_PATH=stubs/build for kernel32.dll.so).</summary>
[Collection("eden")]
public class EdenStandInTests
{
    /// <summary>
    /// Main is the module's guest address from the image; Heap is where the global at main+0x10000
    /// points.
    /// </summary>
    private const ulong Main = 0x80000000, Heap = 0x200000000;
    private const string Code = "FD7BBFA9FD0300911F2003D5000080521F2003D51F2003D5FD7BC1A8C0035FD6";

    /// <summary>
    /// The relocation pairs main+0x1000 → main+0x800 and main+0x1008 → main+0x40 are the ones the
    /// test's RelocCheck entries expect.
    /// </summary>
    private const string Module = $"""
        module 0x80000000 0x100000
        main+0x0 bytes {Code}
        main+0x1000 ptr main+0x800
        main+0x1008 ptr main+0x40
        """;

    /// <summary>
    /// Guest addresses; the strings sit at heap+0x10 and heap+0x40.
    /// </summary>
    private const string Data = """
        # a global pointing at a heap object
        0x80010000 ptr 0x200000000
        0x200000000 u32 0xC0FFEE
        0x200000010 utf8 "Caf\u00e9 open"
        0x200000040 utf16 "Star \u2606 road"
        """;

    [Fact]
    public void LocatesAndReadsTheStandInThenNotReadyWithoutTheModule()
    {
        string image = Path.GetTempFileName();
        File.WriteAllText(image, Module + "\n" + Data + "\n");
        var eden = EdenStandIn.Start(image);
        // Eden prints a line after each load of its image.
        string Loaded() => eden.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)).Result!;
        try
        {
            // The first loaded line gives the host address of the arena.
            ulong arena = EdenStandIn.Arena(Loaded());
            using var proc = WindowsProcessMemory.Open(eden.Id);
            CodeCheck[] checks = [CodeCheck.Of(0, Convert.FromHexString(Code))];
            // Offsets are relative to the module: slot 0x1000 should resolve to target 0x800, slot
            // 0x1008 to target 0x40.
            RelocCheck[] relocs = [new(0x1000, 0x800), new(0x1008, 0x40)];

            Assert.Equal(new LocateResult(LocateKind.Found, arena, Main), ArenaLocator.Locate(proc, checks, relocs));
            // GuestMemory adds the arena to each guest address, so the test reads at Main +
            // 0x10000 directly.
            var mem = new GuestMemory(proc, arena);
            Assert.True(mem.TryReadPointer(Main + 0x10000, out ulong obj));
            Assert.Equal(Heap, obj);
            Assert.True(mem.TryReadU32(obj, out uint value));
            Assert.Equal(0xC0FFEEu, value);
            // The limit is 64 units; each string ends with a terminator well within it.
            Assert.Equal("Caf\u00e9 open", mem.TryReadCString(obj + 0x10, 64, TextEncoding.Utf8));
            Assert.Equal("Star \u2606 road", mem.TryReadCString(obj + 0x40, 64, TextEncoding.Utf16));

            // The same Eden re-reads its image: without the module the game is not ready.
            File.WriteAllText(image, Data + "\n");
            // After the image is rewritten, the same process reloads and prints a new line
            // starting with "eden: pid".
            Assert.StartsWith("eden: pid", Loaded());
            // The same open handle and the same checks now give NotReady, because the module's
            // code and relocations are gone.
            Assert.Equal(LocateKind.NotReady, ArenaLocator.Locate(proc, checks, relocs).Kind);

            eden.Kill();
            eden.WaitForExit();
            // The memory handle reports the exit once the process has ended.
            Assert.True(proc.HasExited);
        }
        finally
        {
            // If an assertion threw before the kill, the process is killed here, so no process
            // outlives the test.
            if (!eden.HasExited) { eden.Kill(); }
            eden.Dispose();
            File.Delete(image);
        }
    }
}
