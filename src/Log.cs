/*
 * Appends timestamped, level-tagged lines to one shared file; Init and every write take the same
 * lock, so reopening never interleaves with a write.
 */
namespace FE3HAccess;

/// <summary>The program's log: one file, lines from any thread. Before Init, or after
/// Init(null), lines go nowhere.</summary>
internal static class Log
{
    private static readonly object Gate = new();
    private static StreamWriter? _file;

    internal static string? FilePath { get; private set; }

    internal static void Init(string? path)
    {
        lock (Gate)
        {
            // Closes any earlier file first, so calling Init again switches files without leaking
            // the old handle.
            _file?.Dispose();
            _file = null;
            FilePath = path;
            if (path == null) return;
            // Append keeps earlier lines, ReadWrite sharing lets other processes open the file
            // meanwhile, and AutoFlush writes each line out at once.
            _file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }
    }

    internal static void Info(string message) => Write("info", message);

    internal static void Warn(string message) => Write("warn", message);

    /// <summary>
    /// The exception is added through its ToString text after a colon.
    /// </summary>
    internal static void Error(string message, Exception e) => Write("error", message + ": " + e);

    private static void Write(string level, string message)
    {
        lock (Gate) _file?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
    }
}
