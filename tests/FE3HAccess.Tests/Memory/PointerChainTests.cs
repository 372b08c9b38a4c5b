/*
 * Checks PointerChain.TryResolve, which starts at main plus a first offset, then for each further
 * offset reads a pointer there and adds the offset. Failure comes on a zero or unreadable pointer.
 */
using FE3HAccess.Memory;
using Xunit;

namespace FE3HAccess.Tests.Memory;

public class PointerChainTests
{
    private const ulong Main = 0x8000_0000;

    [Fact]
    public void FollowsEachPointerAndAddsItsOffset()
    {
        // Trace: read at main+0x100 gives 0x9000_0000; adding 0x10 and reading there gives
        // 0xA000_0000; adding the last offset, 0x28, gives the result, with no read of the last
        // address.
        var fake = new FakeProcess().WritePtr(Main + 0x100, 0x9000_0000).WritePtr(0x9000_0010, 0xA000_0000);
        var mem = new GuestMemory(fake, 0);
        Assert.True(new PointerChain(0x100, [0x10, 0x28]).TryResolve(mem, Main, out var at));
        Assert.Equal(0xA000_0028UL, at);
        // With no offsets, the result is main+0x100 itself, with nothing read.
        Assert.True(new PointerChain(0x100, []).TryResolve(mem, Main, out at));
        Assert.Equal(Main + 0x100, at);
    }

    [Fact]
    public void FailsOnANullOrUnreadablePointer()
    {
        // Only the page at main is there: main+0x100 reads, the place it points to does not.
        const ulong arena = 0x10_0000_0000;
        // Only the single page at arena+main exists, so any read outside it fails.
        var fake = new FakeProcess(new MemoryRegion(arena + Main, 0x1000, MemConst.MEM_COMMIT, MemConst.MEM_PRIVATE))
            .WritePtr(arena + Main + 0x100, 0x9000_0000);
        var mem = new GuestMemory(fake, arena);
        // Reading at 0x9000_0010 fails, so the result is false and the out value is 0.
        Assert.False(new PointerChain(0x100, [0x10, 0x8]).TryResolve(mem, Main, out var at));
        Assert.Equal(0UL, at);
        // main+0x200 lies inside the page but was never written, so its pointer reads as zero and
        // the chain fails.
        Assert.False(new PointerChain(0x200, [0x10]).TryResolve(mem, Main, out _));
    }
}
