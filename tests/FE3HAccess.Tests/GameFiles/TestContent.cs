using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace FE3HAccess.Tests.GameFiles;

/// <summary>
/// Writes an Eden user folder with made-up keys: keys/prod.keys, and the title's program NCA
/// (a RomFS holding DATA0.bin and DATA1.bin, AES-CTR encrypted, its header AES-XTS encrypted)
/// either in an NSP in a game folder listed by config/qt-config.ini, or installed in nand as two pieces.
/// </summary>
internal static class TestContent
{
    internal const ulong Title = 0x0100000000F3A000; // made up
    internal static readonly byte[] HeaderKey = Fill(32, 1), KeyAreaKey = Fill(16, 0x40), SectionKey = Fill(16, 0x80);

    internal static void UserFolder(string root, bool installed, params byte[][] entries)
    {
        Directory.CreateDirectory(Path.Combine(root, "keys"));
        File.WriteAllText(Path.Combine(root, "keys", "prod.keys"),
            $"header_key = {Convert.ToHexString(HeaderKey)}\nkey_area_key_application_00 = {Convert.ToHexString(KeyAreaKey)}\n");
        // DATA0: a 32-byte record per entry (offset, stored length, length, not compressed); DATA1: the entries.
        var index = new byte[32 * entries.Length];
        for (int i = 0, at = 0; i < entries.Length; at += entries[i++].Length)
        {
            BinaryPrimitives.WriteInt64LittleEndian(index.AsSpan(32 * i), at);
            BinaryPrimitives.WriteInt64LittleEndian(index.AsSpan(32 * i + 8), entries[i].Length);
            BinaryPrimitives.WriteInt64LittleEndian(index.AsSpan(32 * i + 16), entries[i].Length);
        }
        var nca = Nca(RomFs(("DATA0.bin", index), ("DATA1.bin", entries.SelectMany(e => e).ToArray())));
        if (installed)
        {
            var dir = Directory.CreateDirectory(Path.Combine(root, "nand", "user", "Contents", "registered", "00000012", "0a1b2c.nca")).FullName;
            File.WriteAllBytes(Path.Combine(dir, "00"), nca[..0x800]);
            File.WriteAllBytes(Path.Combine(dir, "01"), nca[0x800..]);
            return;
        }
        var games = Directory.CreateDirectory(Path.Combine(root, "games")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        File.WriteAllText(Path.Combine(root, "config", "qt-config.ini"),
            $"[UI]\nPaths\\gamedirs\\1\\path={games.Replace('\\', '/')}\nPaths\\gamedirs\\1\\deep_scan=false\nPaths\\gamedirs\\2\\path=SDMC\nPaths\\gamedirs\\size=2\n");
        // PFS0: header, one 0x18-byte entry, the name table, the NCA.
        var pfs = new byte[0x38];
        "PFS0"u8.CopyTo(pfs);
        pfs[4] = 1;
        pfs[8] = 0x10;
        BinaryPrimitives.WriteInt64LittleEndian(pfs.AsSpan(0x18), nca.Length);
        "0a1b2c.nca"u8.CopyTo(pfs.AsSpan(0x28));
        File.WriteAllBytes(Path.Combine(games, "game.nsp"), [.. pfs, .. nca]);
    }

    // Header 0x50, the root folder (0x18), two file entries (0x20 each, then the 9-byte name padded to 12), the data.
    private static byte[] RomFs((string Name, byte[] Data) a, (string Name, byte[] Data) b)
    {
        const int files = 0x68, data = 0xC0;
        var r = new byte[data + 5 + a.Data.Length + b.Data.Length];
        long[] header = [0x50, 0x50, 0, 0x50, 0x18, files, 0, files, 0x58, data];
        for (int i = 0; i < header.Length; i++) BinaryPrimitives.WriteInt64LittleEndian(r.AsSpan(8 * i), header[i]);
        BinaryPrimitives.WriteUInt64LittleEndian(r.AsSpan(0x54), ulong.MaxValue); // no sibling or subfolder
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(0x60), uint.MaxValue);
        long at = 5; // unaligned on purpose
        foreach (var (f, i) in new[] { a, b }.Select((f, i) => (f, i)))
        {
            var e = r.AsSpan(files + 0x2C * i);
            BinaryPrimitives.WriteUInt32LittleEndian(e[4..], i == 0 ? 0x2Cu : uint.MaxValue);
            BinaryPrimitives.WriteInt64LittleEndian(e[8..], at);
            BinaryPrimitives.WriteInt64LittleEndian(e[16..], f.Data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(e[24..], uint.MaxValue);
            BinaryPrimitives.WriteInt32LittleEndian(e[28..], 9);
            Encoding.ASCII.GetBytes(f.Name).CopyTo(e[32..]);
            f.Data.CopyTo(r, data + at);
            at += f.Data.Length;
        }
        return r;
    }

    private static byte[] Nca(byte[] romfs)
    {
        int blocks = (romfs.Length + 0x1FF) / 0x200;
        var n = new byte[0xC00 + blocks * 0x200];
        "NCA3"u8.CopyTo(n.AsSpan(0x200));
        BinaryPrimitives.WriteInt64LittleEndian(n.AsSpan(0x208), n.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(n.AsSpan(0x210), Title);
        BinaryPrimitives.WriteInt32LittleEndian(n.AsSpan(0x240), 6);
        BinaryPrimitives.WriteInt32LittleEndian(n.AsSpan(0x244), 6 + blocks);
        using var aes = Aes.Create();
        aes.Key = KeyAreaKey;
        aes.EncryptEcb(SectionKey, PaddingMode.None).CopyTo(n, 0x320);
        // Section 0: RomFS (0), IVFC hashes (3), AES-CTR (3); its IVFC level 6 is the whole RomFS.
        n[0x402] = 0; n[0x403] = 3; n[0x404] = 3;
        "IVFC"u8.CopyTo(n.AsSpan(0x408));
        BinaryPrimitives.WriteInt64LittleEndian(n.AsSpan(0x408 + 0x90), romfs.Length);
        const ulong upper = 0x0000000200000001;
        BinaryPrimitives.WriteUInt64LittleEndian(n.AsSpan(0x540), upper);
        romfs.CopyTo(n, 0xC00);
        aes.Key = SectionKey;
        for (int at = 0xC00; at < n.Length; at += 16)
        {
            var ctr = new byte[16];
            BinaryPrimitives.WriteUInt64BigEndian(ctr, upper);
            BinaryPrimitives.WriteUInt64BigEndian(ctr.AsSpan(8), (ulong)at >> 4);
            var ks = aes.EncryptEcb(ctr, PaddingMode.None);
            for (int i = 0; i < 16; i++) n[at + i] ^= ks[i];
        }
        // AES-XTS over the first 0xC00 bytes, sector s tweaked by s big-endian.
        using var k1 = Aes.Create();
        k1.Key = HeaderKey[..16];
        aes.Key = HeaderKey[16..];
        for (int s = 0; s < 6; s++)
        {
            var t = new byte[16];
            BinaryPrimitives.WriteInt64BigEndian(t.AsSpan(8), s);
            t = aes.EncryptEcb(t, PaddingMode.None);
            for (int at = s * 0x200; at < (s + 1) * 0x200; at += 16)
            {
                var b = k1.EncryptEcb(n.AsSpan(at, 16).ToArray().Select((x, i) => (byte)(x ^ t[i])).ToArray(), PaddingMode.None);
                for (int i = 0; i < 16; i++) n[at + i] = (byte)(b[i] ^ t[i]);
                var carry = t[15] >> 7;
                for (int i = 15; i > 0; i--) t[i] = (byte)(t[i] << 1 | t[i - 1] >> 7);
                t[0] = (byte)(t[0] << 1 ^ carry * 0x87);
            }
        }
        return n;
    }

    private static byte[] Fill(int length, int from) => [.. Enumerable.Range(from, length).Select(i => (byte)i)];
}
