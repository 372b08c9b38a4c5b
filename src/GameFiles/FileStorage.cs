using Microsoft.Win32.SafeHandles;

namespace FE3HAccess.GameFiles;

/// <summary>A file read in place, read-only, leaving it open to others. Reads at any offset from any thread.</summary>
internal sealed class FileStorage : IStorage, IDisposable
{
    private readonly SafeFileHandle _file;
    internal FileStorage(string path)
    {
        _file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        Length = RandomAccess.GetLength(_file);
    }
    public long Length { get; }
    public bool Read(long offset, Span<byte> buffer)
    {
        if (offset < 0 || offset + buffer.Length > Length) return false;
        while (!buffer.IsEmpty)
        {
            int n = RandomAccess.Read(_file, buffer, offset);
            if (n <= 0) return false; // the file shrank under us
            buffer = buffer[n..];
            offset += n;
        }
        return true;
    }
    public void Dispose() => _file.Dispose();
}

/// <summary>A stretch of another storage: a file inside a package, a section inside a content file.</summary>
internal sealed class SubStorage(IStorage under, long start, long length) : IStorage
{
    public long Length { get; } = length;
    public bool Read(long offset, Span<byte> buffer)
        => offset >= 0 && offset + buffer.Length <= Length && under.Read(start + offset, buffer);
}

/// <summary>Parts read as one: installed content kept as a folder of numbered pieces (00, 01, …).</summary>
internal sealed class PartsStorage : IStorage, IDisposable
{
    private readonly FileStorage[] _parts;
    internal PartsStorage(IEnumerable<string> paths)
    {
        _parts = [.. paths.Select(p => new FileStorage(p))];
        Length = _parts.Sum(p => p.Length);
    }
    public long Length { get; }
    public bool Read(long offset, Span<byte> buffer)
    {
        if (offset < 0 || offset + buffer.Length > Length) return false;
        foreach (var p in _parts)
        {
            if (buffer.IsEmpty) break;
            if (offset >= p.Length) { offset -= p.Length; continue; }
            int n = (int)Math.Min(buffer.Length, p.Length - offset);
            if (!p.Read(offset, buffer[..n])) return false;
            buffer = buffer[n..];
            offset = 0;
        }
        return true;
    }
    public void Dispose() { foreach (var p in _parts) p.Dispose(); }
}
