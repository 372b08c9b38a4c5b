using System.IO.Pipes;
using System.Text;
using FE3HAccess.Core;

namespace FE3HAccess.Input;

/// <summary>The named pipe a remote app talks through: UTF-8, a line per
/// message, and the first thing written to a client is the hello line.</summary>
internal sealed partial class RemotePipe : IDisposable
{
    internal const string DefaultName = "fe3h-access-remote";

    /// <summary>
    /// Runs on the pipe thread, so it must tolerate being called beside game-thread reads.
    /// </summary>
    private readonly Func<string, bool> _handle; // one protocol line; false is unknown
    private readonly Action _drop;
    private readonly string _hello;
    private readonly string _name;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Guards _server so Dispose and the serving thread never race on the same stream.
    /// </summary>
    private readonly object _gate = new();
    private NamedPipeServerStream? _server;
    private volatile bool _listening;
    private volatile bool _stopped;

    internal RemotePipe(RemoteControl control, string hello, string name = DefaultName)
        : this(control.Handle, control.Drop, hello, name) { }

    internal RemotePipe(Func<string, bool> handle, Action drop, string hello, string name = DefaultName)
    {
        _handle = handle; _drop = drop; _hello = hello; _name = name;
    }

    internal bool Listening => _listening;

    /// <summary>True once the pipe gave up.</summary>
    internal bool Stopped => _stopped;

    internal void Start() => new Thread(Run) { IsBackground = true, Name = "remote pipe" }.Start();

    private void Serve(NamedPipeServerStream server)
    {
        // No byte-order mark, so the hello line starts with its first real character.
        var utf8 = new UTF8Encoding(false);
        // AutoFlush sends the hello at once; leaveOpen keeps the server stream alive for the
        // reader that follows.
        using var writer = new StreamWriter(server, utf8, 1024, leaveOpen: true)
        { AutoFlush = true, NewLine = "\n" };
        writer.WriteLine(_hello);
        using var reader = new StreamReader(server, utf8, false, 1024, leaveOpen: true);
        // Null means the client closed its end, which ends this session.
        for (string? line = reader.ReadLine(); line != null; line = reader.ReadLine())
            if (!_handle(line)) Log.Warn("remote: unknown line '" + line + "'");
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Disposing the stream unblocks a pending read or wait that cancellation alone would not
        // reach.
        lock (_gate) _server?.Dispose();
    }
}
