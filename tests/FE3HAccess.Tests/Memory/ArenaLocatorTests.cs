/*
 * Checks ArenaLocator.Locate, which searches a process's memory regions for Eden's guest arena and
 * the game's module base. It compares code bytes at a known offset and derives the base from
 * relocated pointers. A FakeProcess supplies the regions and the written bytes.
 */
using FE3HAccess.Memory;
using Xunit;

namespace FE3HAccess.Tests.Memory;

public class ArenaLocatorTests
{
    /// <summary>
    /// The module begins MainBase bytes into the arena, so its host address is Arena + MainBase.
    /// </summary>
    private const ulong Arena = 0x7F00_0000_0000, MainBase = 0x100000, Module = Arena + MainBase;
    private static readonly byte[] Code = [0x1F, 0x20, 0x03, 0xD5, 0xC0, 0x03, 0x5F, 0xD6];
    // Another build's code at the same place.
    private static readonly byte[] Other = [0xFD, 0x7B, 0xBF, 0xA9, 0xFD, 0x03, 0x00, 0x91];
    /// <summary>
    /// Each check names a module offset and the target it should hold. The slot holds MainBase +
    /// target, so subtracting the target gives the base: 0x105000 - 0x5000 = 0x100000.
    /// </summary>
    private static readonly RelocCheck[] Relocs = [new(0x800, 0x5000), new(0x808, 0x6000)];

    // Eden's arena: a reservation of 2^39 bytes whose mapped views start at the module.
    private static FakeProcess Eden(int views)
    {
        // A reservation of MainBase bytes, then one committed mapped page per view, then a
        // reservation filling the rest of GuestMemory.ArenaSize.
        var regions = new List<MemoryRegion> { new(Arena, MainBase, MemConst.MEM_RESERVE, MemConst.MEM_PRIVATE) };
        for (int i = 0; i < views; i++)
            regions.Add(new(Module + (ulong)i * 0x1000, 0x1000, MemConst.MEM_COMMIT, MemConst.MEM_MAPPED));
        ulong end = Module + (ulong)views * 0x1000;
        regions.Add(new(end, Arena + GuestMemory.ArenaSize - end, MemConst.MEM_RESERVE, MemConst.MEM_PRIVATE));
        // The code goes at module+0x40, and the two relocation slots point at MainBase plus each
        // expected target.
        return new FakeProcess([.. regions]).Write(Module + 0x40, Code)
            .WriteU64(Module + 0x800, MainBase + 0x5000).WriteU64(Module + 0x808, MainBase + 0x6000);
    }

    [Fact]
    public void FindsTheArenaAndTheModuleBase()
    {
        var r = ArenaLocator.Locate(Eden(64), [CodeCheck.Of(0x40, Code)], Relocs);
        // With 64 views, matching code and two relocations agreeing, the result carries the arena
        // and the base.
        Assert.Equal(new LocateResult(LocateKind.Found, Arena, MainBase), r);
    }

    [Fact]
    public void ARunningGameWithOtherCodeIsAVersionMismatch()
    {
        var r = ArenaLocator.Locate(Eden(64), [CodeCheck.Of(0x40, Other)], Relocs);
        Assert.Equal(LocateKind.VersionMismatch, r.Kind);
    }

    [Fact]
    public void NoGameYetOrNoAgreedBaseIsNotReady()
    {
        // Eden is up but the game's views aren't mapped yet.
        Assert.Equal(LocateKind.NotReady, ArenaLocator.Locate(Eden(3), [CodeCheck.Of(0x40, Other)], Relocs).Kind);
        // The code matches but only one relocation gives the base.
        var eden = Eden(64).WriteU64(Module + 0x808, 0);
        // Zeroing the second slot leaves only one relocation giving MainBase, which is not enough
        // to call the base agreed.
        Assert.Equal(LocateKind.NotReady, ArenaLocator.Locate(eden, [CodeCheck.Of(0x40, Code)], Relocs).Kind);
    }
}
