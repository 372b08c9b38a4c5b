using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using FE3HAccess.Core;
using FE3HAccess.GameFiles;
namespace FE3HAccess.Game;
///<summary>DATA0 is an index of 32-byte entries — little-endian offset, two lengths and a compressed switch — and DATA1 the entries themselves. A compressed entry is zlib sections behind a small header holding the section count, the total length and each section's size.</summary>
internal sealed class Archive : IDisposable
{
    private readonly string? _folder;
    private readonly IStorage? _data0, _data1;
    internal Archive(string? folder)
    {
        _folder = folder;
        Folder = folder;
    }
    ///<summary>Over files already opened elsewhere; their owner disposes them.</summary>
    internal Archive(IStorage? data0, IStorage? data1, string? where = null)
    {
        _data0 = data0;
        _data1 = data1;
        Folder = where;
    }
    ///<summary>Where the files were read from, named in warnings.</summary>
    internal string? Folder { get; }
    ///<summary>The bytes an entry holds, decompressed if its flag says so. Null for any entry the archive does not hold.</summary>
    internal byte[]? Entry(int index)
    {
        if (_folder is null) return Read(_data0, _data1, index);
        FileStorage? a = null, b = null;
        try
        {
            string p0 = Path.Combine(_folder, "DATA0.bin"), p1 = Path.Combine(_folder, "DATA1.bin");
            // Both files must be present; the pair is opened fresh and closed each call.
            if (!File.Exists(p0) || !File.Exists(p1)) return null; // no set on disk, or a half-installed one
            a = new FileStorage(p0);
            b = new FileStorage(p1);
            return Read(a, b, index);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A set being copied or scanned reads as missing.
            Log.Warn($"archive {Folder} entry {index}: {e.Message}");
            return null;
        }
        finally
        {
            a?.Dispose(); b?.Dispose();
        }
    }
    private byte[]? Read(IStorage? d0, IStorage? d1, int index)
    {
        if (d0 is null || d1 is null || index < 0) return null;
        try
        {
            var rec = new byte[32];
            // The whole 32-byte index record must lie inside DATA0; the long sum avoids overflow
            // on large indexes.
            if ((index + 1L) * 32 > d0.Length || !d0.Read(index * 32L, rec)) return null;
            long offset = (long)BinaryPrimitives.ReadUInt64LittleEndian(rec);
            long stored = (long)BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(8));
            bool zip = rec[24] != 0;
            // Lengths past int.MaxValue cannot make an array, and the entry must end inside DATA1.
            if (offset < 0 || stored < 0 || stored > int.MaxValue || offset + stored > d1.Length) return null;
            var chunk = new byte[stored];
            if (!d1.Read(offset, chunk)) return null;
            return zip ? Inflate(chunk) : chunk;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException)
        {
            // A file being written, a malformed stream or lengths that run off the buffer all read as a missing entry.
            Log.Warn($"archive {Folder} entry {index}: {e.Message}");
            return null;
        }
    }
    public void Dispose() { } // both opened and closed per read; nothing outlives a call
    private static byte[]? Inflate(byte[] raw)
    {
        int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(4));
        int total = (int)BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(8));
        // The header is 12 bytes plus four bytes of size per section; a count needing more than
        // the entry holds is refused.
        if (count < 0 || 12L + 4L * count > raw.Length) return null;
        var o = new MemoryStream(total);
        int cursor = (12 + 4 * count + 127) & ~127; // the sizes are padded out before the first stream
        for (int i = 0; i < count; i++)
        {
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(12 + 4 * i));
            if (cursor + 4 > raw.Length) return null;
            int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(cursor));
            // Each section starts with a four-byte size; it is zlib only when that size equals its
            // length less those four bytes.
            if (size == length - 4)
                using (var z = new ZLibStream(new MemoryStream(raw, cursor + 4, size), CompressionMode.Decompress))
                    z.CopyTo(o);
            else
                // a section whose size does not match is stored as it is
                o.Write(raw, cursor, Math.Min(length, raw.Length - cursor));
            // Sections start on 128-byte boundaries, so the cursor rounds up after each; e.g. 140
            // + 200 rounds 340 up to 384.
            cursor = cursor + length + 127 & ~127;
        }
        // Output whose length differs from the header total is refused, so a short or overlong
        // result reads as missing.
        return o.Length == total ? o.ToArray() : null;
    }
    ///<summary>The named folder beside the given one; the given one itself when no name is given.</summary>
    internal static string? Beside(string romfs, string? name)
        => name is null ? romfs : Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(romfs)) ?? romfs, name);
    ///<summary>The setting, trimmed, when it names anything; else null.</summary>
    internal static string? Find(string? setting, string appFolder)
    {
        if (!string.IsNullOrWhiteSpace(setting)) return setting.Trim();
        return null;
    }
}
