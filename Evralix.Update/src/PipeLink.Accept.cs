using System.IO.Pipes;
using System.Text;
using Evralix.Update.Windows;

namespace Evralix.Update;

public sealed partial class PipeLink
{
    /// Keeps one listening instance of the pipe; each connection is served on its own task.
    async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                // The ACL is a Windows object; elsewhere the pipe is a socket under the user's temp folder.
                pipe = Native.IsWindows
                    ? new NamedPipeServerStream(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, BuildSecurity())
                    : new NamedPipeServerStream(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                _ownsName = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.Warn($"pipe {_name} cannot be created ({e.GetType().Name}){(_ownsName ? "" : "; the name may be held by another process")}");
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                continue;
            }
            try { await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { pipe.Dispose(); return; }
            catch (IOException) { pipe.Dispose(); continue; }
            var c = new Conn
            {
                Id = Interlocked.Increment(ref _nextId), Pipe = pipe,
                Writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" },
            };
            lock (_gate) _conns.Add(c);
            _ = Task.Run(() => ServeAsync(c, ct));
        }
    }
}
