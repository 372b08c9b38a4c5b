using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using FE3HAccess.Game;

namespace FE3HAccess.GameFiles;

/// <summary>
/// The game's own files as Eden has them: its keys (prod.keys and title.keys in its user folder's
/// keys folder), the game folders its settings list (NSP and XCI packages, loose NCAs) and the
/// content installed in its nand and sdmc folders. Nothing is copied: files are read in place.
/// </summary>
internal sealed class EdenGames
{
    private readonly Dictionary<string, byte[]> _keys;
    private readonly byte[] _headerKey;
    private readonly List<(string Path, bool Deep)> _gameFolders;
    private readonly string[] _installed;

    private EdenGames(Dictionary<string, byte[]> keys, byte[] headerKey, List<(string, bool)> gameFolders, string[] installed)
    {
        _keys = keys;
        _headerKey = headerKey;
        _gameFolders = gameFolders;
        _installed = installed;
    }

    /// <summary>Eden's user folder: the portable "user" folder beside its program, else the per-user one (%APPDATA%\eden). Null when neither is there.</summary>
    internal static string? UserFolder(string? edenExePath)
    {
        if (Path.GetDirectoryName(edenExePath) is { Length: > 0 } dir && Directory.Exists(Path.Combine(dir, "user")))
            return Path.Combine(dir, "user");
        var own = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "eden");
        return Directory.Exists(own) ? own : null;
    }

    /// <summary>Eden's keys and places. Null without prod.keys and its header_key; the note says what is missing.</summary>
    internal static EdenGames? Open(string? userFolder, out string note)
    {
        if (userFolder is null || !Directory.Exists(userFolder)) { note = "Eden's user folder wasn't found"; return null; }
        string keysDir = Path.Combine(userFolder, "keys"), prod = Path.Combine(keysDir, "prod.keys"), title = Path.Combine(keysDir, "title.keys");
        if (!File.Exists(prod)) { note = $"no keys: {prod} is missing"; return null; }
        var missing = new List<string>();
        Dictionary<string, byte[]> keys;
        List<(string, bool)> folders = [];
        try
        {
            keys = ReadKeys(prod);
            if (File.Exists(title)) foreach (var (k, v) in ReadKeys(title)) keys.TryAdd(k, v);
            else missing.Add("no title.keys, so content with a rights ID can't be opened");
            // Eden on Windows keeps its settings in user\config; elsewhere straight in its folder.
            var config = new[] { Path.Combine(userFolder, "config", "qt-config.ini"), Path.Combine(userFolder, "qt-config.ini") }.FirstOrDefault(File.Exists);
            if (config is null) missing.Add("no qt-config.ini, so no game folders");
            else if ((folders = GameFolders(config)).Count == 0) missing.Add("no game folder in " + config);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            note = "Eden's files can't be read: " + e.Message;
            return null;
        }
        if (!keys.TryGetValue("header_key", out var headerKey) || headerKey.Length != 32) { note = $"{prod} has no header_key"; return null; }
        var installed = new[] { Path.Combine(userFolder, "nand", "user", "Contents", "registered"), Path.Combine(userFolder, "sdmc", "Nintendo", "Contents", "registered") }
            .Where(Directory.Exists).ToArray();
        if (installed.Length == 0) missing.Add("no installed content");
        note = $"keys from {keysDir}, {folders.Count} game folder(s), {installed.Length} installed content folder(s)" + string.Concat(missing.Select(m => "; " + m));
        return new EdenGames(keys, headerKey, folders, installed);
    }

    /// <summary>
    /// The title's archive over DATA0.bin and DATA1.bin in its program content's RomFS, read in
    /// place. Null when no content of the title opens; the note says where it was read from, or why not.
    /// </summary>
    internal Archive? Archive(ulong titleId, out string note)
    {
        int looked = 0, unreadable = 0;
        string? failed = null;
        var opened = new HashSet<IDisposable>();
        IDisposable? keep = null;
        try
        {
            foreach (var (where, nca, file) in Contents())
            {
                opened.Add(file);
                looked++;
                if (Nca.Header(nca, _headerKey) is not { } h) { unreadable++; continue; }
                if (!Nca.ProgramOf(h, titleId)) continue;
                if (Nca.RomFs(nca, h, _keys, out var why) is { } romfs && DataFiles(romfs, out why) is (IStorage data0, IStorage data1))
                {
                    // The archive reads through this file for as long as the program runs.
                    keep = file;
                    note = "read from " + where;
                    return new Archive(data0, data1, where);
                }
                failed ??= $"{where}: {why}";
            }
        }
        finally
        {
            foreach (var f in opened) if (f != keep) f.Dispose();
        }
        note = failed ?? $"no program content for it among {looked} content file(s) in {_gameFolders.Count} game folder(s) and {_installed.Length} installed content folder(s)"
            + (unreadable > 0 ? $"; {unreadable} of them did not open with header_key (a wrong key?)" : "");
        return null;
    }

    // Every NCA in the game folders and the installed content, with the file it is read from. A
    // file none of whose content is handed out is closed here; the rest the caller closes.
    private IEnumerable<(string Where, IStorage Nca, IDisposable File)> Contents()
    {
        foreach (var (dir, deep) in _gameFolders)
            foreach (var path in Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = deep }))
            {
                var ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext is not (".nsp" or ".xci" or ".nca") || Opened(path) is not { } file) continue;
                int handed = 0;
                List<(string Name, IStorage Data)> ncas = ext == ".nca" ? [(Path.GetFileName(path), file)] : ext == ".nsp" ? Partition(file) : Partition(Secure(file));
                foreach (var (name, nca) in ncas.Where(n => n.Name.EndsWith(".nca", StringComparison.OrdinalIgnoreCase)))
                {
                    handed++;
                    yield return (ext == ".nca" ? path : Path.Combine(path, name), nca, file);
                }
                if (handed == 0) file.Dispose();
            }
        // Installed content: each NCA a file, or a folder of its pieces 00, 01, …
        foreach (var dir in _installed)
            foreach (var path in Directory.EnumerateFileSystemEntries(dir, "*.nca", new EnumerationOptions { RecurseSubdirectories = true }))
            {
                IStorage? nca = null;
                try { nca = Directory.Exists(path) ? new PartsStorage(Directory.GetFiles(path).Order(StringComparer.Ordinal)) : new FileStorage(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                if (nca is IDisposable file) yield return (path, nca, file);
            }
    }

    private static FileStorage? Opened(string path)
    {
        try { return new FileStorage(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    // A cartridge image: the root partition (its offset at 0x130 of the "HEAD" header) holds the
    // "secure" partition, which holds the content.
    private static IStorage Secure(IStorage xci)
    {
        var h = new byte[0x40];
        if (xci.Length < 0x140 || !xci.Read(0x100, h) || !h.AsSpan(0, 4).SequenceEqual("HEAD"u8)) return new SubStorage(xci, 0, 0);
        long root = BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(0x30));
        if (root < 0 || root >= xci.Length) return new SubStorage(xci, 0, 0);
        return Partition(new SubStorage(xci, root, xci.Length - root)).FirstOrDefault(p => p.Name == "secure").Data ?? new SubStorage(xci, 0, 0);
    }

    // A PFS0 (NSP) or HFS0 (XCI) partition: a 16-byte header (magic, file count, name table size),
    // 0x18- or 0x40-byte entries (data offset, size, name offset), the names, then the data.
    private static List<(string Name, IStorage Data)> Partition(IStorage s)
    {
        var files = new List<(string, IStorage)>();
        var head = new byte[16];
        if (s.Length < 16 || !s.Read(0, head)) return files;
        int size = head.AsSpan(0, 4).SequenceEqual("PFS0"u8) ? 0x18 : head.AsSpan(0, 4).SequenceEqual("HFS0"u8) ? 0x40 : 0;
        long count = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4)), start = 16 + count * size + BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(8));
        if (size == 0 || start > s.Length) return files;
        var table = new byte[start - 16];
        if (!s.Read(16, table)) return files;
        for (int i = 0; i < count; i++)
        {
            long at = BinaryPrimitives.ReadInt64LittleEndian(table.AsSpan(i * size)), length = BinaryPrimitives.ReadInt64LittleEndian(table.AsSpan(i * size + 8));
            long name = count * size + BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i * size + 16));
            if (at < 0 || length < 0 || start + at + length > s.Length || name >= table.Length) continue;
            int end = Array.IndexOf(table, (byte)0, (int)name);
            files.Add((Encoding.UTF8.GetString(table, (int)name, (end < 0 ? table.Length : end) - (int)name), new SubStorage(s, start + at, length)));
        }
        return files;
    }

    // DATA0.bin and DATA1.bin from one folder of the RomFS. Its 0x50-byte header gives the file
    // table (offset 0x38, size 0x40) and where file data starts (0x48); each file entry is its
    // folder, next sibling, data offset (u64), size (u64), hash link and name length, then the
    // name padded to four bytes.
    private static (IStorage, IStorage)? DataFiles(IStorage romfs, out string note)
    {
        var h = new byte[0x50];
        if (romfs.Length < h.Length || !romfs.Read(0, h) || BinaryPrimitives.ReadInt64LittleEndian(h) != 0x50)
        {
            note = "its RomFS did not decrypt (a wrong key?)";
            return null;
        }
        long table = BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(0x38)), size = BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(0x40));
        long data = BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(0x48));
        var t = new byte[table >= 0 && size is >= 0 and < int.MaxValue && table + size <= romfs.Length ? size : 0];
        if (t.Length > 0 && romfs.Read(table, t))
        {
            var byFolder = new Dictionary<uint, IStorage?[]>();
            for (int at = 0; at + 0x20 <= t.Length;)
            {
                uint folder = BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(at));
                long offset = BinaryPrimitives.ReadInt64LittleEndian(t.AsSpan(at + 8)), length = BinaryPrimitives.ReadInt64LittleEndian(t.AsSpan(at + 16));
                int nameLength = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(at + 28)), (uint)(t.Length - at - 0x20));
                var name = Encoding.UTF8.GetString(t, at + 0x20, nameLength);
                int which = name.Equals("DATA0.bin", StringComparison.OrdinalIgnoreCase) ? 0 : name.Equals("DATA1.bin", StringComparison.OrdinalIgnoreCase) ? 1 : -1;
                if (which >= 0 && offset >= 0 && length >= 0 && data + offset + length <= romfs.Length)
                {
                    if (!byFolder.TryGetValue(folder, out var pair)) byFolder[folder] = pair = new IStorage?[2];
                    pair[which] = new SubStorage(romfs, data + offset, length);
                    if (pair[0] is { } d0 && pair[1] is { } d1) { note = ""; return (d0, d1); }
                }
                at += 0x20 + (nameLength + 3 & ~3);
            }
        }
        note = "its RomFS holds no DATA0.bin and DATA1.bin";
        return null;
    }

    // Lines "name = hex" (prod.keys: key names; title.keys: rights IDs).
    private static Dictionary<string, byte[]> ReadKeys(string path)
    {
        var keys = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadLines(path))
        {
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            try { keys[line[..eq].Trim()] = Convert.FromHexString(line[(eq + 1)..].Trim()); }
            catch (FormatException) { } // a line that isn't a key
        }
        return keys;
    }

    // Qt's settings list the folders as "Paths\gamedirs\N\path=…" with "…\N\deep_scan=true" to
    // look in their subfolders too; Eden's own entries (SDMC, UserNAND, SysNAND) are no folders.
    private static List<(string, bool)> GameFolders(string config)
    {
        var paths = new SortedDictionary<int, string>();
        var deep = new HashSet<int>();
        foreach (var line in File.ReadLines(config))
        {
            var m = Regex.Match(line, @"^Paths\\gamedirs\\(\d+)\\(path|deep_scan)=(.*)$");
            if (!m.Success) continue;
            int n = int.Parse(m.Groups[1].Value);
            var value = m.Groups[3].Value.Trim().Trim('"').Replace(@"\\", @"\");
            if (m.Groups[2].Value == "path") paths[n] = value;
            else if (value == "true") deep.Add(n);
        }
        return [.. paths.Where(p => Path.IsPathRooted(p.Value) && Directory.Exists(p.Value)).Select(p => (p.Value, deep.Contains(p.Key)))];
    }
}
