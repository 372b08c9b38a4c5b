using System.IO.Pipes;
using FE3HAccess.Core;

namespace FE3HAccess.Input;

internal sealed partial class RemotePipe
{
    /// <summary>
    /// The pipe thread: one client at a time, each served until it closes its end, then the
    /// remote's state is dropped and the next client is let in, until Dispose. A pipe that can't
    /// be made (the name taken, no rights) or fails gives up: Stopped.
    /// </summary>
    private void Run()
    {
        try
        {
            NamedPipeServerStream server;
            lock (_gate)
            {
                // Dispose may have run before this thread started; it would not see a new stream.
                if (_stop.IsCancellationRequested) return;
                server = _server = new NamedPipeServerStream(_name, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
            _listening = true;
            while (true)
            {
                server.WaitForConnectionAsync(_stop.Token).GetAwaiter().GetResult();
                try { Serve(server); }
                // A client that breaks off mid-line ends its session like one that closes.
                catch (IOException e) when (!_stop.IsCancellationRequested) { Log.Info("remote: client lost: " + e.Message); }
                // Keys held by the client that left are let go.
                finally { _drop(); }
                // The same pipe waits for the next client, so one that comes meanwhile waits its turn.
                server.Disconnect();
            }
        }
        // Dispose ends a wait or a read with one of these; that is the way out, not a failure.
        catch (Exception e) when (_stop.IsCancellationRequested && e is OperationCanceledException or ObjectDisposedException or IOException) { }
        catch (Exception e) { Log.Error("remote: the pipe stopped", e); }
        finally
        {
            _listening = false;
            _stopped = true;
            lock (_gate) _server?.Dispose();
        }
    }
}
