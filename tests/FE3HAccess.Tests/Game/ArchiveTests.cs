using System.Buffers.Binary;
using System.IO.Compression;
using FE3HAccess.Game;
using Xunit;

namespace FE3HAccess.Tests.Game;

public sealed class ArchiveTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("romfs").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // One zlib section behind its header (a section count, the total, the section's length),
    // padded to 128 bytes, the section's own four-byte size first.
    private static byte[] Compressed(byte[] plain)
    {
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(plain);
        var entry = new byte[128 + 4 + z.Length];
        BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(8), plain.Length);
        BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(12), (int)z.Length + 4);
        BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(128), (int)z.Length);
        z.ToArray().CopyTo(entry, 132);
        return entry;
    }

    // DATA0: 32-byte index records (offset, stored length, plain length, the compressed switch) for two
    // entries, the second maybe compressed; DATA1: the entries.
    internal static void WriteTwo(string dir, byte[] first, byte[] second, int secondPlain, bool compressed = false)
    {
        var index = new byte[64];
        BinaryPrimitives.WriteInt64LittleEndian(index.AsSpan(8), first.Length);
        BinaryPrimitives.WriteInt64LittleEndian(index.AsSpan(16), first.Length);
        BinaryPrimitives.WriteInt64LittleEndian(index.AsSpan(32), first.Length);
        BinaryPrimitives.WriteInt64LittleEndian(index.AsSpan(40), second.Length);
        BinaryPrimitives.WriteInt64LittleEndian(index.AsSpan(48), secondPlain);
        index[56] = (byte)(compressed ? 1 : 0);
        File.WriteAllBytes(Path.Combine(dir, "DATA0.bin"), index);
        File.WriteAllBytes(Path.Combine(dir, "DATA1.bin"), [.. first, .. second]);
    }

    [Fact]
    public void ASmallCompressedEntryAtDataOnesEndIsReadWhole()
    {
        byte[] first = [1, 2, 3, 4], plain = [.. Enumerable.Range(0, 40).Select(i => (byte)(i % 7))], second = Compressed(plain);
        WriteTwo(_dir, first, second, plain.Length, true);
        var archive = new Archive(_dir);
        Assert.Equal(plain, archive.Entry(1));
        Assert.Equal(first, archive.Entry(0));
    }
}
