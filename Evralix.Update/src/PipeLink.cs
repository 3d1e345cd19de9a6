using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Evralix.Update.Windows;

namespace Evralix.Update;

/// The updater end of the Evralix supervision protocol: one pipe, many agent connections, line-delimited JSON. Each
/// connection reports its state and takes publishes; a quit is delivered to every live one (all users on a machine share
/// the updater).
public sealed partial class PipeLink : IAgentLink
{
    readonly string _name;
    readonly string _versionsDir;
    readonly IClock _clock;
    readonly IUpdateLog _log;
    readonly ISecretStore? _secrets;
    readonly Func<int, string?> _imageOf;
    readonly List<Conn> _conns = new();
    readonly object _gate = new();
    readonly CancellationTokenSource _cts = new();
    int _nextId;
    Task? _accept;

    // Ownership stays with SYSTEM / Administrators. Authenticated users get exactly what a hello/status exchange needs.
    public const PipeAccessRights UserRights = PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadExtendedAttributes |
                                               PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                                               PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize;
    bool _ownsName;
    /// <summary>
    /// Acks carry this placeholder until the first PublishStatus.
    /// </summary>
    UpdateStatusInfo _status = new("0.0.0", "idle", null, null, null, null, null);

    public event Action<AgentEvent>? Event;

    public IReadOnlyList<AgentSnapshot> Connected
    {
        // Only connections with an accepted hello/status are listed.
        get { lock (_gate) return _conns.Where(c => c.Snap is not null).Select(c => c.Snap!).ToList(); }
    }

    public PipeLink(string pipeName, string versionsDir, IClock clock, IUpdateLog log, ISecretStore? secrets = null,
        Func<int, string?>? clientImageResolver = null)
    {
        _name = pipeName; _versionsDir = Path.GetFullPath(versionsDir); _clock = clock; _log = log; _secrets = secrets;
        _imageOf = clientImageResolver ?? (_ => null);
    }

    public void Start() => _accept = Task.Run(() => AcceptLoopAsync(_cts.Token));

    public void PublishStatus(UpdateStatusInfo status)
    {
        var prev = _status; _status = status;
        // Only state, check or checkedAt changes push an ack to every agent. Other fields reach
        // agents on their next status reply.
        if (prev.State != status.State || prev.Check != status.Check || prev.CheckedAtMs != status.CheckedAtMs) _ = BroadcastAckAsync();
    }

    async Task BroadcastAckAsync()
    {
        List<Conn> targets;
        lock (_gate) targets = _conns.Where(c => c.Snap is not null).ToList();
        var json = AckJson();
        // One broken connection must not stop the broadcast to the rest.
        foreach (var c in targets) { try { await SendAsync(c, json).ConfigureAwait(false); } catch { } }
    }

    /// LocalSystem and Administrators get full control, authenticated users exactly what a hello/status exchange needs,
    /// and the current user full control.
    public static PipeSecurity BuildSecurity() => BuildSecurity(true);

    public static PipeSecurity BuildSecurity(bool includeCurrentUser)
    {
        var ps = new PipeSecurity();
        ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            UserRights, AccessControlType.Allow));
        // Passing false leaves only SYSTEM, Administrators and authenticated users.
        if (includeCurrentUser)
        {
            using var me = WindowsIdentity.GetCurrent();
            ps.AddAccessRule(new PipeAccessRule(me.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        }
        return ps;
    }

    async Task ServeAsync(Conn c, CancellationToken ct)
    {
        try
        {
            using var reader = new StreamReader(c.Pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            // ClientPid stays 0 when the OS cannot report it. The image is then null, and every
            // message that needs an installed binary is rejected.
            c.ClientPid = Native.TryGetPipeClientPid(c.Pipe);
            c.ClientImage = c.ClientPid != 0 ? _imageOf(c.ClientPid) : null;
            while (!ct.IsCancellationRequested && c.Pipe.IsConnected)
            {
                var line = await ReadLineBoundedAsync(reader, ct).ConfigureAwait(false);
                if (line is null) break;
                try { await HandleAsync(c, line).ConfigureAwait(false); } catch (JsonException) { /* a malformed line is skipped, not fatal */ }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or JsonException or InvalidOperationException)
        {
            // A line above the per-line cap throws InvalidOperationException, which must drop only this connection.
        }
        finally
        {
            // The connection is removed before disposal, so broadcasts and quits started
            // afterwards never target a closing pipe.
            lock (_gate) _conns.Remove(c);
            var snap = c.Snap;
            try { c.Pipe.Dispose(); } catch { }
            // RequestQuitAsync waits on this. Continuations run asynchronously, so waiters never
            // run inline inside this finally.
            c.Closed.TrySetResult();
            // Only connections whose hello/status was accepted raise Disconnected. Anonymous or
            // rejected callers leave no event.
            if (snap is not null) Event?.Invoke(new AgentEvent(AgentEventKind.Disconnected, snap));
        }
    }

    /// StreamReader.ReadLine on a pipe has no buffer ceiling, so read one line into a length-capped builder. Lines here
    /// are a few hundred bytes; 4 KiB is comfortably above any of them.
    static async Task<string?> ReadLineBoundedAsync(StreamReader r, CancellationToken ct)
    {
        var sb = new System.Text.StringBuilder();
        var buf = new char[1];
        while (true)
        {
            // A zero-length read means the client closed. A trailing unterminated fragment is
            // still returned, and an empty one ends the loop with null. A '\r' before '\n' stays
            // in the line; the JSON parser treats it as whitespace.
            if (await r.ReadAsync(buf.AsMemory(), ct).ConfigureAwait(false) == 0) return sb.Length == 0 ? null : sb.ToString();
            if (buf[0] == '\n') return sb.ToString();
            // The check runs before appending, so a line may hold exactly 4096 chars and the next
            // non-newline char throws. The cap counts UTF-16 chars, not bytes.
            if (sb.Length >= 4096) throw new InvalidOperationException("line too long");
            sb.Append(buf[0]);
        }
    }

    async Task HandleAsync(Conn c, string line)
    {
        using var doc = JsonDocument.Parse(line);
        var r = doc.RootElement;
        // Non-object lines or lines without a string "t" are ignored silently, not counted as
        // rejections.
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("t", out var t) || t.ValueKind != JsonValueKind.String) return;
        var image = c.ClientImage; var imageVersion = PipeCallers.AgentVersion(image, _versionsDir);
        switch (t.GetString()!)
        {
            case "hello":
            case "status":
            {
                // Only a binary from our install root, whose running version is that of that directory component, may publish
                // liveness.
                var version = Val("version"); if (!SemVer.IsValid(version)) return;
                int pid = r.TryGetProperty("pid", out var p) && p.TryGetInt32(out var pn) ? pn : 0;
                // The claimed pid must equal the pid the OS reports for the pipe client, and the
                // claimed version must equal the version directory the client's image runs from.
                // Otherwise the message is counted as rejected.
                if (imageVersion is null || imageVersion != version || pid != c.ClientPid) { Reject(t.GetString()!); return; }
                var busyReason = Val("busyReason");
                var snap = new AgentSnapshot(pid, version, Bool("healthy"), Bool("busy"),
                    busyReason.Length == 0 ? null : busyReason[..Math.Min(40, busyReason.Length)], Bool("fullscreen"),
                    Bool("configLoaded"), Bool("captureStarted"),
                    null, _clock.UtcNow, Bool("supervise"));
                // A repeated hello reports Connected again, not LastSeen.
                var kind = c.Snap is null || t.GetString() == "hello" ? AgentEventKind.Connected : AgentEventKind.LastSeen;
                c.Snap = snap;
                Event?.Invoke(new AgentEvent(kind, snap));
                await SendAsync(c, AckJson()).ConfigureAwait(false);
                return;
            }
            case "bye":
            {
                if (imageVersion is null) { Reject("bye"); return; }
                // A bye before any accepted status gets a placeholder snapshot versioned "0.0.0",
                // carrying only the OS-reported pid.
                var snap = (c.Snap ?? new AgentSnapshot(c.ClientPid, "0.0.0", false, false, null, false, false, false, null, _clock.UtcNow, false)) with { ByeReason = Val("reason") };
                snap = snap with { Pid = snap.Pid != 0 ? snap.Pid : c.ClientPid };
                Event?.Invoke(new AgentEvent(AgentEventKind.Bye, snap));
                return;
            }
            case "launch-exit":
            {
                // The launcher reports a child exit.
                var version = Val("version"); if (!SemVer.IsValid(version)) return;
                int pid = r.TryGetProperty("pid", out var p) && p.TryGetInt32(out var pn) ? pn : 0;
                // A missing or non-integer code becomes -1, which a real exit code of -1 also
                // produces.
                int code = r.TryGetProperty("code", out var c2) && c2.TryGetInt32(out var cn) ? cn : -1;
                // Only the launcher may speak this, only for an installed version directory, and only once that pid no
                // longer runs an installed agent binary.
                if (!PipeCallers.IsLauncher(c.ClientImage, _versionsDir) || pid <= 0 ||
                    !Directory.Exists(Path.Combine(_versionsDir, version)) || PipeCallers.AgentVersion(_imageOf(pid), _versionsDir) is not null)
                { Reject("launch-exit"); return; }
                Event?.Invoke(new AgentEvent(AgentEventKind.LaunchExit, new AgentSnapshot(pid, version, false, false, null, false, false, false,
                    "exit:" + code, _clock.UtcNow, false)));
                return;
            }
            case "check-now":
            {
                // Re-check on the next tick. Version-matched against the caller's binary exactly like liveness.
                var version = Val("version");
                int pid = r.TryGetProperty("pid", out var p) && p.TryGetInt32(out var pn) ? pn : 0;
                if (!SemVer.IsValid(version) || imageVersion is null || imageVersion != version || pid != c.ClientPid) { Reject("check-now"); return; }
                Event?.Invoke(new AgentEvent(AgentEventKind.CheckNow, c.Snap ?? new AgentSnapshot(pid, version, false, false, null, false, false, false, null, _clock.UtcNow, false)));
                await SendAsync(c, AckJson()).ConfigureAwait(false);
                return;
            }
            case "provision":
            {
                // Enrolment transport: the device credential is handed over the pipe, so the stored secret is the
                // updater's own write.
                // Only an installed agent binary may provision — an anonymous local pipe writer must not be able to
                // swap the device credential.
                if (imageVersion is null) { Reject("provision"); return; }
                var id = Val("deviceId"); var tok = Val("token");
                // Ids of 1–64 chars and tokens of 20–128 chars are accepted. Anything else is
                // dropped without counting as a rejection.
                if (id.Length is 0 or > 64 || tok.Length is < 20 or > 128) return;
                _secrets?.Save(new DeviceCredential(id, tok));
                _log.Info("device credential provisioned");
                return;
            }
        }
        string Val(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        bool Bool(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
    }

    /// The pipe is reachable by any local user, so a rejected message is an event, not an invariant violation — but an
    /// accumulating rejection count would be the only trace of a caller that is not this install's own binary (a bug, or
    /// a forgery attempt).
    int _rejected;
    public int Rejected => Volatile.Read(ref _rejected);
    void Reject(string kind)
    {
        var n = Interlocked.Increment(ref _rejected);
        // Logging happens on the 1st, 100th, 200th… rejection, so a flood cannot fill the log.
        if (n == 1 || n % 100 == 0)
        {
            _log.Warn($"pipe message refused: caller is not an installed Evralix binary ({kind}; {n} refused so far)");
            SecurityEvents.Report("pipe_caller_rejected", kind);
        }
    }

    string AckJson() => J.O(("t", "ack"), ("updater", _status.UpdaterVersion), ("state", _status.State),
        ("error", _status.LastError), ("lastUpdateAt", _status.LastUpdateAtMs), ("installed", _status.InstalledVersion),
        ("check", _status.Check), ("checkedAt", _status.CheckedAtMs));

    static async Task SendAsync(Conn c, string json)
    {
        // Broadcasts and replies may write concurrently; serialise them on the shared writer.
        await c.WriteGate.WaitAsync().ConfigureAwait(false);
        try { await c.Writer.WriteLineAsync(json).ConfigureAwait(false); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        finally { c.WriteGate.Release(); }
    }

    public async Task<bool> RequestQuitAsync(string reason, TimeSpan timeout, CancellationToken ct)
    {
        List<Conn> targets;
        lock (_gate) targets = _conns.Where(c => c.Snap is not null).ToList();
        var json = J.O(("t", "quit"), ("reason", reason));
        // SendAsync swallows write failures, so a dead pipe falls through to waiting on its Closed
        // task.
        foreach (var c in targets) await SendAsync(c, json).ConfigureAwait(false);
        // With no accepted agents, the quit counts as delivered at once.
        if (targets.Count == 0) return true;
        var all = Task.WhenAll(targets.Select(c => c.Closed.Task));
        // When ct is cancelled, the delay task completes first and the result is false rather than
        // an exception.
        return await Task.WhenAny(all, Task.Delay(timeout, ct)).ConfigureAwait(false) == all;
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Disposing each pipe fails its pending read, so every ServeAsync reaches its finally.
        lock (_gate) foreach (var c in _conns) { try { c.Pipe.Dispose(); } catch { } }
    }

    sealed class Conn
    {
        public int Id;
        public NamedPipeServerStream Pipe = null!;
        public StreamWriter Writer = null!;
        public AgentSnapshot? Snap;
        public int ClientPid;
        public string? ClientImage;
        public readonly TaskCompletionSource Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly SemaphoreSlim WriteGate = new(1, 1);
    }
}

public static class LaunchReporter
{
    /// Tell the updater how the child exited. Returns true only when the report was written to a live updater.
    public static bool ReportExit(string pipeName, string version, int pid, int exitCode, long lifetimeMs, int attempts = 3)
    {
        for (var i = 0; i < attempts; i++)
        {
            try
            {
                using var c = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.None);
                // The timeout is in milliseconds, so three attempts can take roughly nine seconds
                // in all.
                c.Connect(3000);
                // The "\n" terminator matches the server's line reader. AutoFlush pushes the line
                // out before disposal.
                using var w = new StreamWriter(c, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                w.WriteLine(J.O(("t", "launch-exit"), ("version", version), ("pid", pid), ("code", exitCode), ("lifetimeMs", lifetimeMs)));
                return true;
            }
            catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { }
        }
        return false;
    }
}
