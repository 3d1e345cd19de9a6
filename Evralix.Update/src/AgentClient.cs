using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Evralix.Update;

/// <summary>
/// Named-pipe client from the agent to the updater that launched it.
/// The agent sends a health report when a link forms ("hello") and then
/// at an interval ("status"). It can also send a check-now request, a
/// bye and a one-way credential provision. The updater answers with
/// "ack" status frames and may send "quit". The server end is checked
/// once per link. An unverified peer still receives health reports, but
/// never the credential, and its quit and check-now are not honoured.
/// </summary>
public sealed class AgentClient : IDisposable
{
    private readonly string _name;
    private readonly Func<AgentReport> _report;
    private readonly Func<PipeStream, string?> _serverCheck;
    private readonly IUpdateLog _log;
    private readonly TimeSpan _interval;
    private PipeStream? _pipe;
    private StreamWriter? _writer;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Task? _run;
    private int _refusedServers;
    private int _connectFailures;
    private volatile bool _serverTrusted;

    /// <summary>The verified updater asks the agent to quit; carries the reason.</summary>
    public event Action<string>? QuitRequested;

    /// <summary>Status acknowledgements received from the updater.</summary>
    public event Action<UpdateStatusInfo>? StatusReceived;

    /// <summary>A link was dialled and its server end verified. The
    /// updater replays anything the agent must receive rather than trust
    /// a send that may have gone nowhere.</summary>
    public event Action? Connected;

    /// <summary>The most recent status acknowledged (null until one arrives).</summary>
    public UpdateStatusInfo? LastStatus { get; private set; }

    public bool IsConnected => _pipe?.IsConnected == true;

    /// <summary>
    /// The link is up and its server end was verified against the
    /// updater that was launched. Only then is the raw device credential
    /// handed over, and only then is a check-now request sent.
    /// </summary>
    public bool IsServerTrusted => _serverTrusted && IsConnected;

    /// <summary>
    /// Total number of links whose pipe-server end could not be shown
    /// to run as the updater that was launched.
    /// </summary>
    public int RefusedServers => System.Threading.Volatile.Read(ref _refusedServers);

    /// <param name="pipeName">Plain name (the caller adds `\\.\pipe\`).</param>
    /// <param name="report">Produces the current state when asked (called
    /// from the link thread; must not block on the agent).</param>
    /// <param name="serverCheck">Runs once per fresh link, before any
    /// frame is read from the stream and before <see cref="Connected"/>
    /// fires. A <c>null</c> result means the peer is the process that was
    /// launched; any other result names why it was refused.</param>
    public AgentClient(string pipeName, Func<AgentReport> report,
        Func<PipeStream, string?> serverCheck,
        IUpdateLog? log = null, TimeSpan? interval = null)
    {
        _name = pipeName;
        _report = report;
        _serverCheck = serverCheck;
        _log = log ?? NullLog.Instance;
        _interval = interval ?? TimeSpan.FromSeconds(15);
    }

    public void Start() => _run = Task.Run(() => RunAsync(_cts.Token));

    /// <summary>Link-check result meaning "do not check": the peer is the
    /// process that was launched.</summary>
    public static readonly Func<PipeStream, string?> NoServerCheck = _ => null;

    private async Task RunAsync(CancellationToken ct)
    {
        // Each link opens with a "hello" frame and sends "status" after that; this is reset to
        // "hello" at every fresh link.
        string kind = "hello";
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", _name, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Waits up to 2000 ms for a server. A timeout raises TimeoutException, which is
                // handled below as a connect failure before the 5 s retry pause.
                await pipe.ConnectAsync(2000, ct).ConfigureAwait(false);
                // The other end proves itself first — before any frame is
                // read and before anything is handed over.
                string? refused;
                // A check that throws counts as a refusal, so a failing check never grants trust.
                try { refused = _serverCheck(pipe); }
                catch (Exception) { refused = "check_failed"; }
                // The verdict is set before the writer is published, so the first send on this
                // link already sees this link's verdict.
                _serverTrusted = refused is null;
                if (!_serverTrusted)
                {
                    // This dialer is not the updater we launched: keep
                    // reporting health, but hand over nothing and obey no
                    // quit on this link.
                    int refusals = Interlocked.Increment(ref _refusedServers);
                    // Throttled: logs and reports only the 1st, 50th, 100th… refusal. The count is
                    // never reset, so it spans all links.
                    if (refusals == 1 || refusals % 50 == 0)
                    {
                        _log.Warn($"updater pipe: server end not verified ({refused}); reporting health but NOT handing over the credential or obeying quit " +
                            $"({refusals} so far)");
                        SecurityEvents.Report("pipe_server_unverified", refused ?? "unknown");
                    }
                }
                else _log.Info("updater pipe: server end verified");
                _pipe = pipe;
                // AutoFlush makes each frame leave as soon as it is written. "\n" ends every
                // frame. UTF8Encoding(false) writes no BOM ahead of the first frame.
                _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                // leaveOpen keeps the reader's disposal from closing the pipe. The pipe is closed
                // by its own using.
                using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
                kind = "hello";
                // Fires only for a verified link, and before the read loop starts.
                if (_serverTrusted) Connected?.Invoke();
                // One cancellation scope per link: the reader is cancelled
                // when the link dies.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                Task readTask = ReadLoopAsync(reader, linked.Token);
                // The link ends when the pipe drops, on cancellation, or when the read loop
                // finishes (end of stream or an unparsable frame).
                while (!ct.IsCancellationRequested && pipe.IsConnected && !readTask.IsCompleted)
                {
                    await SendReportAsync(kind).ConfigureAwait(false);
                    kind = "status";
                    // Wakes early when the read loop ends, so a dead link is noticed without
                    // waiting out the full interval.
                    await Task.WhenAny(readTask, Task.Delay(_interval, ct)).ConfigureAwait(false);
                }
                // Stops the reader before the pipe and reader are disposed by their using scopes.
                linked.Cancel();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or ObjectDisposedException)
            {
                int failures = Interlocked.Increment(ref _connectFailures);
                // Logs only the 1st, 100th, 200th… failure. The counter is never reset by a
                // successful link.
                if (failures == 1 || failures % 100 == 0)
                {
                    _log.Warn($"updater pipe: cannot connect ({ex.GetType().Name}; {failures} so far)");
                    if (ex is UnauthorizedAccessException) SecurityEvents.Report("pipe_connect_denied", "access_denied");
                }
            }
            finally { _pipe = null; _writer = null; }
            // Pauses 5 s after both failed and ended links, so a server that keeps dropping is not
            // redialled in a tight loop.
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task SendReportAsync(string kind)
    {
        var report = _report();
        await SendAsync(J.O(
            ("t", kind), ("v", 1), ("pid", Environment.ProcessId),
            ("version", report.Version), ("healthy", report.Healthy),
            ("busy", report.Busy), ("busyReason", report.BusyReason),
            ("fullscreen", report.Fullscreen), ("configLoaded", report.ConfigLoaded),
            ("captureStarted", report.CaptureStarted), ("supervise", report.Supervise))).ConfigureAwait(false);
    }

    private async Task SendAsync(string json)
    {
        // Reads the field once, so a concurrent link teardown cannot null it between the check and
        // the write.
        var w = _writer;
        if (w is null) return; // not connected
        // Serialises writers (the report timer and the public calls) so two frames never
        // interleave on one line.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await w.WriteLineAsync(json).ConfigureAwait(false); }
        catch (IOException) { } // the read loop notices the breakage
        catch (ObjectDisposedException) { }
        finally { _gate.Release(); }
    }

    private async Task ReadLoopAsync(StreamReader reader, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line is null) return;
                // Each line is one JSON document. A malformed line raises JsonException, which
                // ends this loop and with it the link.
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                string? kind = root.TryGetProperty("t", out var t) ? t.GetString() : null;
                if (kind == "quit")
                {
                    // Only the updater that launched the viewer may end it;
                    // a quit from an unverified peer is ignored.
                    if (!_serverTrusted)
                    {
                        _log.Warn("ignored a quit from an unverified updater pipe server");
                        SecurityEvents.Report("pipe_quit_ignored", "unverified");
                        continue;
                    }
                    // The reason is an empty string when it is missing or null.
                    QuitRequested?.Invoke(root.TryGetProperty("reason", out var r) ? r.GetString() ?? "" : "");
                }
                else if (kind == "ack")
                {
                    // Missing or non-string fields fall back to "0.0.0" for the updater and "idle"
                    // for the state. The other fields stay null.
                    var info = new UpdateStatusInfo(
                        Str("updater") ?? "0.0.0", Str("state") ?? "idle", Str("error"),
                        Num("lastUpdateAt"), Str("installed"),
                        Str("check"), Num("checkedAt"));
                    LastStatus = info;
                    StatusReceived?.Invoke(info);
                }

                // A value of the wrong JSON kind reads as null rather than throwing.
                string? Str(string n) => root.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
                long? Num(string n) => root.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt64() : null;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Asks the updater to check for updates now. The updater's answer
    /// arrives later as an `ack` (see <see cref="StatusReceived"/>).
    /// Returns false without sending anything when the server end is not
    /// verified.
    /// </summary>
    public async Task<bool> RequestCheckNowAsync()
    {
        // Requires both a verified verdict and a live pipe.
        if (!IsServerTrusted)
        {
            // An order to check for updates is only sent to a verified peer.
            _log.Warn("not asking an unverified updater pipe server to check for updates");
            return false;
        }
        var report = _report();
        await SendAsync(J.O(("t", "check-now"), ("v", 1),
            ("pid", Environment.ProcessId), ("version", report.Version))).ConfigureAwait(false);
        _log.Info("asked the updater to check for updates now");
        return true;
    }

    /// <summary>
    /// Says the agent is stopping for a reason ("update"/"shutdown").
    /// </summary>
    public async Task SendByeAsync(string reason) =>
        await SendAsync(J.O(("t", "bye"), ("reason", reason))).ConfigureAwait(false);

    /// <summary>
    /// Provisions the updater's device-id credential (one-way). The token
    /// is the raw credential, so a peer whose server end is not verified
    /// gets nothing.
    /// </summary>
    public async Task ProvisionAsync(string deviceId, string token)
    {
        if (!_serverTrusted)
        {
            _log.Warn("not handing the device credential to an unverified updater pipe server");
            return;
        }
        // With no link up, SendAsync drops this frame without error.
        await SendAsync(J.O(("t", "provision"), ("deviceId", deviceId), ("token", token))).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _pipe?.Dispose(); } catch { }
        // Not awaited: a process tearing down must not block on a pipe.
    }
}
