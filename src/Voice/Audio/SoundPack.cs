using System.Text;

namespace FE3HAccess.Voice.Audio;

/// <summary>
/// The sounds in one bank file, each under its file name ("wallNorth.wav"), made by
/// --pack-sounds. The format, little-endian:
///   "FE3S" | u32 count | count x ( u16 name length | name, UTF-8 | u32 size | the file's bytes )
/// </summary>
internal static class SoundPack
{
    private static ReadOnlySpan<byte> Magic => "FE3S"u8;

    internal static byte[] Write(IEnumerable<(string key, byte[] data)> sounds)
    {
        var list = sounds.ToList();
        using var bank = new MemoryStream();
        using var w = new BinaryWriter(bank);
        w.Write(Magic);
        w.Write((uint)list.Count);
        foreach (var (key, data) in list)
        {
            var name = Encoding.UTF8.GetBytes(key);
            w.Write((ushort)name.Length);
            w.Write(name);
            w.Write((uint)data.Length);
            w.Write(data);
        }
        w.Flush();
        return bank.ToArray();
    }

    /// <summary>The bank's sounds by name, the case of the name not counting (they were file
    /// names). A bank that isn't one, or is cut short, throws InvalidDataException.</summary>
    internal static IReadOnlyDictionary<string, byte[]> Read(byte[] bank)
    {
        var sounds = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var r = new BinaryReader(new MemoryStream(bank));
        try
        {
            if (!r.ReadBytes(4).AsSpan().SequenceEqual(Magic)) throw new InvalidDataException("not a sound bank");
            uint count = r.ReadUInt32();
            for (uint i = 0; i < count; i++)
            {
                string name = Encoding.UTF8.GetString(Bytes(r, r.ReadUInt16()));
                sounds[name] = Bytes(r, (int)r.ReadUInt32());
            }
        }
        catch (EndOfStreamException) { throw new InvalidDataException("the sound bank is cut short"); }
        return sounds;
    }

    // Exactly n bytes; ReadBytes alone returns fewer at the end.
    private static byte[] Bytes(BinaryReader r, int n)
    {
        var b = r.ReadBytes(n);
        if (b.Length != n) throw new EndOfStreamException();
        return b;
    }
}
