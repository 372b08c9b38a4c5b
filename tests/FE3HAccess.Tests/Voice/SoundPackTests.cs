/*
 * Checks that SoundPack.Write and SoundPack.Read round-trip named byte arrays, empty ones
 * included, and that malformed input is refused.
 */
using FE3HAccess.Voice.Audio;
using Xunit;

namespace FE3HAccess.Tests.Voice;

public class SoundPackTests
{
    [Fact]
    public void ABankReadsBackEachSoundByItsName()
    {
        byte[] north = [(byte)'R', (byte)'I', (byte)'F', (byte)'F', 1, 2, 3], door = [];
        byte[] bank = SoundPack.Write([("wallNorth.wav", north), ("wallDoor.wav", door)]);
        var sounds = SoundPack.Read(bank);
        Assert.Equal(2, sounds.Count);
        // Lookup ignores case: "wallnorth.wav" finds the entry written as "wallNorth.wav".
        Assert.Equal(north, sounds["wallnorth.wav"]);
        Assert.Empty(sounds["wallDoor.wav"]);
        // A bank cut short by one byte, or bytes that are not a bank at all, throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SoundPack.Read(bank[..^1]));
        Assert.Throws<InvalidDataException>(() => SoundPack.Read(north));
    }
}
