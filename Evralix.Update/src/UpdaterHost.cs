/*
 * Runs the updater service: `UpdaterHost` prepares the data folder, builds the default
 * collaborators for anything the options leave null, and then calls the engine's tick over and
 * over until it is cancelled or asks for a restart. `HttpTransport` is the network side. It sends
 * update checks to a device endpoint and falls back to a public one, and it streams package
 * downloads, which can resume from an offset. `ProcessChildRunner` starts a child updater and
 * passes it this process's ID, and kills the child's process tree on cancellation. `PipeCallers`
 * decides from a process image path whether the caller is the versioned agent or the launcher.
 * `SecurityEvents` forwards event reports to an optional sink.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Evralix.Update.Windows;

namespace Evralix.Update;

/// <summary>Installs the concrete processes/platform/HTTP and runs the engine forever.</summary>
public static class UpdaterHost
{
    /// <summary>The updater's own version: the informational version without build metadata, falling back
    /// to the assembly version; <c>0.0.0</c> when neither is present or the result is malformed.</summary>
    public static string DetectVersion(Assembly? asm = null)
    {
        // The entry assembly is used first, and this library's own assembly only when there is no
        // entry assembly (for example under some test hosts).
        asm ??= Assembly.GetEntryAssembly() ?? typeof(UpdaterHost).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? asm.GetName().Version?.ToString(3)
                   ?? "0.0.0";
        var plus = info.IndexOf('+');
        // For example, "1.4.2+abc123" becomes "1.4.2", and then must still pass `SemVer.IsValid`
        // or the method falls back to "0.0.0".
        if (plus >= 0) info = info[..plus];                             // strip git-hash build metadata
        return SemVer.IsValid(info) ? info : "0.0.0";
    }

    /// <summary>
    /// Returns `RestartForUpdate` when a tick asks for a new updater, and `Stopped` on
    /// cancellation. The `using` declarations dispose the pipe link and any owned HTTP transport on
    /// either return.
    /// </summary>
    public static async Task<int> RunAsync(HostOptions o, CancellationToken ct, IUpdateLog? log = null)
    {
        var installLayout = new InstallLayout(o.InstallRoot, o.DataDir);
        var data = installLayout.Data;

        // The ACLs must be in place before the first file is written; hardening needs an elevated context.
        if (Acl.IsPrivileged())
        {
            // The trailing separator is trimmed so that `GetDirectoryName` returns the parent
            // folder: "C:\A\B\" would otherwise give "C:\A\B", while "C:\A\B" gives "C:\A".
            var programData = Path.GetDirectoryName(data.TrimEnd(Path.DirectorySeparatorChar)) ?? data;
            // ACL hardening is best-effort; any exception is swallowed so the host still starts.
            try { Acl.SecureProgramData(programData, data, log); }
            catch (Exception) { }  // do not break host start
        }

        // The directories are created only after the ACL step, so they inherit the hardened
        // permissions.
        installLayout.EnsureDataDirs();
        // A state file whose owner is not trusted is removed together with its backup.
        if (Acl.IsPrivileged() && !Acl.OwnerIsTrusted(installLayout.StateFile) && File.Exists(installLayout.StateFile))
        {
            try
            {
                // The state file is removed before its ".bak" copy. Deletion is best-effort and
                // its errors are ignored.
                PackageInstaller.SafeDeletePath(installLayout.StateFile);
                PackageInstaller.SafeDeletePath(installLayout.StateFile + ".bak");
            }
            catch (Exception)
            {
            }
        }

        // A default file log is created only after `EnsureDataDirs`, so `LogsDir` exists by then.
        log ??= new FileUpdateLog(installLayout.LogsDir);
        var clock = new SystemClock();
        var secrets = new DpapiSecretStore(Path.Combine(data, "credential.dat"), true);
        // Injected controllers from the options take precedence; the WTS controller is the
        // default.
        var processController = o.Processes ?? new WtsProcessController(installLayout.VersionsDir);

        // The last argument maps a caller's process ID to its image path.
        using var link = new PipeLink(o.PipeName, installLayout.VersionsDir, clock, log, secrets,
            (pid) => Native.ImagePath(pid));

        // An HTTP transport is built only when none is injected. When one is, `http` is null, the
        // `using` does nothing, and the `http!` below is never reached.
        using var http = o.Transport is null
            ? new HttpTransport(o.ApiBase, o.UpdaterVersion)
            : null;
        var sessions = o.Sessions ?? new WtsSessionProbe();

        // A reporter is created, started and disposed here only when none is injected; an injected
        // reporter's lifetime stays with whoever supplied it. The credential is loaded through a
        // lambda on each use instead of once at start-up.
        QueuedEventReporter? ownReporter = o.Reporter is null
            ? new QueuedEventReporter(o.ApiBase, () => secrets.Load(),
                Path.Combine(data, "events-queue.json"), log)
            : null;
        ownReporter?.Start();
        var reporter = o.Reporter ?? ownReporter;

        var engine = new UpdateEngine(o.Engine, installLayout, o.Roots ?? RootConfig.Load(), clock,
            o.Transport ?? http!, processController, link,
            new WindowsPlatform(), log, null,
            null, secrets, o.Bootstrap, sessions, reporter);

        // The pipe starts listening only after the engine exists, just before the first tick.
        link.Start();
        log.Info($"updater {o.UpdaterVersion} running (install {installLayout.Root}, data {data}, api {o.ApiBase.Host})");

        // Tick, wait the tick interval, repeat - until shutdown or until a pass requested a restart.
        while (!ct.IsCancellationRequested)
        {
            // A cancellation ends the loop. `SimulatedCrash` is let through so it escapes
            // `RunAsync`; every other exception is logged and the loop carries on with the next
            // pass.
            try { await engine.TickAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception e) when (e is not SimulatedCrash) { log.Error("tick failed", e); }

            // The restart flag is checked even after a failed tick.
            if (engine.RestartRequested)
            {
                log.Info("restarting into the new updater");
                // The own reporter is disposed explicitly because this return skips the disposal
                // after the loop.
                ownReporter?.Dispose();
                return UpdateEngine.ExitCodes.RestartForUpdate;
            }
            // Cancelling during the wait also ends the loop cleanly with `Stopped`.
            try { await Task.Delay(o.TickInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        ownReporter?.Dispose();
        return UpdateEngine.ExitCodes.Stopped;
    }
}

/// <summary>Process mode: run the fresh updater as a child (it dies with us via --parent).</summary>
public sealed class ProcessChildRunner : IChildRunner
{
    /// <summary>
    /// Appends " --parent &lt;pid&gt;" to the caller's arguments and returns the child's exit code.
    /// If the token is cancelled, the child is killed and the cancellation is rethrown.
    /// </summary>
    public async Task<int> RunAsync(string exePath, string arguments, CancellationToken ct)
    {
        // Pass our PID so the child can exit when this process dies.
        var start = HiddenStart.InfoRaw(exePath, arguments + " --parent " + Environment.ProcessId);
        using var p = Process.Start(start) ?? throw new InvalidOperationException("could not start the updater");
        try
        {
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // `Kill(true)` ends the whole process tree. Errors from it, such as the child having
            // already exited, are ignored.
            try { p.Kill(true); } catch { }
            throw;
        }
        return p.ExitCode;
    }
}

/// <summary>HTTP(S) transport against the Evralix updates API. HTTPS is required except for loopback.</summary>
public sealed class HttpTransport : IUpdateTransport, IPackageSource, IDisposable
{
    /// <summary>
    /// Both clients share one handler, created with `disposeHandler: false`, so disposing one
    /// client leaves the handler usable for the other.
    /// </summary>
    private readonly HttpClient _http;    // API calls: short timeout
    private readonly HttpClient _download; // package stream without deadline
    private readonly Uri _base;
    private readonly string _version;
    private static readonly Regex ContentRange = new(@"^bytes (\d+)-(\d+)/(\d+|\*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public HttpTransport(Uri baseUri, string updaterVersion, HttpMessageHandler? handler = null)
    {
        // HTTPS is required unless the host is a loopback address.
        if (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback)
            throw new InvalidOperationException("the update base URL must use https (plain http is only allowed for localhost)");
        _base = new Uri(baseUri.ToString().TrimEnd('/') + "/");
        _version = updaterVersion;
        handler ??= new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 3,
        };
        _http = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(30) };
        _download = new HttpClient(handler, disposeHandler: false) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        // Both clients send the same User-Agent carrying the updater version.
        foreach (var c in new[] { _http, _download })
            c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EvralixUpdater/" + updaterVersion + " (Windows)");
    }

    /// <summary>
    /// A null value omits the parameter entirely, while an empty string still produces "&amp;k=".
    /// </summary>
    private static string Q(string k, string? v) => v is null ? "" : "&" + k + "=" + Uri.EscapeDataString(v);

    /// <summary>
    /// `arch` comes first and has no leading "&amp;". Numbers are formatted with the invariant
    /// culture. `InstallId` is inserted by interpolation without escaping.
    /// </summary>
    private string Query(CheckRequest r, bool publicEndpoint)
    {
        var q = $"arch={Uri.EscapeDataString(r.Arch)}" +
                Q("v", r.Version) + Q("uv", r.UpdaterVersion) +
                $"&kr={r.KeyringSequence.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                Q("ad", r.AdvisoryFingerprint) + $"&iid={r.InstallId}" + Q("st", r.State) +
                Q("err", r.ErrorCode) + Q("errv", r.ErrorVersion);
        // `seq` is added only when `HighestSequence` has a value.
        if (r.HighestSequence is { } hs) q += "&seq=" + hs.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (publicEndpoint) q += Q("ch", r.Channel); // the channel is only sent to the public endpoint
        return q;
    }

    /// <summary>
    /// With a credential, the device endpoint is tried first with the bearer token and ETag. Any
    /// status other than 401/403/404 is returned as is, including status 0 from transport errors.
    /// On the public endpoint the ETag is sent only when no credential was given.
    /// </summary>
    public async Task<CheckResponse> CheckAsync(CheckRequest request, DeviceCredential? credential, CancellationToken ct)
    {
        if (credential is not null)
        {
            var authed = await GetAsync(new Uri(_base, "api/agent/update?" + Query(request, false)),
                request.ETag, credential.Token, ct, true).ConfigureAwait(false);
            // 401/403/404 on the device endpoint: fall back to the public endpoint
            if (authed.Status is not (401 or 403 or 404)) return authed;
        }
        return await GetAsync(new Uri(_base, "api/public/update?" + Query(request, true)),
            credential is null ? request.ETag : null, null, ct, false).ConfigureAwait(false);
    }

    /// <summary>
    /// The body is read only for 200 responses. Errors are returned as status 0 with an error code:
    /// "timeout" when the cancellation did not come from `ct` (the client's 30-second timeout), or
    /// "network_error". A caller's own cancellation propagates. `auth` is simply echoed into the
    /// response.
    /// </summary>
    private async Task<CheckResponse> GetAsync(Uri uri, string? etag, string? bearer, CancellationToken ct, bool auth)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (etag is not null) req.Headers.TryAddWithoutValidation("If-None-Match", etag);
        if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        try
        {
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            string? body = null;
            if (resp.StatusCode == HttpStatusCode.OK)
            {
                // The cap is 4,194,304. It is checked against the declared length first and then
                // against the string length, because `Content-Length` may be absent.
                if (resp.Content.Headers.ContentLength is > 4 * 1024 * 1024)
                    return new CheckResponse(502, null, null, null, null, "response_too_large", auth);
                body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (body.Length > 4 * 1024 * 1024)
                    return new CheckResponse(502, null, null, null, null, "response_too_large", auth);
            }
            var ra = resp.Headers.RetryAfter;
            // Retry-After is used either as a delta or as a date minus now. A date already in the
            // past gives a negative wait.
            var wait = ra?.Delta ?? (ra?.Date is { } d ? d - DateTimeOffset.UtcNow : (TimeSpan?)null);
            return new CheckResponse((int)resp.StatusCode, body, resp.Headers.ETag?.Tag, resp.Headers.Date, wait, null, auth);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return new CheckResponse(0, null, null, null, null, "timeout", auth); }
        catch (HttpRequestException)
        { return new CheckResponse(0, null, null, null, null, "network_error", auth); }
    }

    /// <summary>
    /// A positive offset sends "Range: bytes=offset-". Any status other than 200/206 returns an
    /// empty stream with that status.
    /// </summary>
    public async Task<PackageStream> OpenAsync(string path, long offset, CancellationToken ct)
    {
        var uri = new Uri(_base, "download/" + path);
        var req = new HttpRequestMessage(HttpMethod.Get, uri);
        if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);
        HttpResponseMessage resp;
        // A transport failure becomes an `UpdateException` with code "download_interrupted",
        // wrapping the original exception.
        try { resp = await _download.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (HttpRequestException e) { req.Dispose(); throw new UpdateException("download_interrupted", null, true, e); }
        var status = (int)resp.StatusCode;
        if (status is not (200 or 206))
        { resp.Dispose(); req.Dispose(); return new PackageStream(Stream.Null, status, null, null); }
        long? total = null, start = null;
        // For 206, `start` and `total` come from Content-Range (`total` is null when the length is
        // "*"). For 200, `start` stays null, so a server that ignored the range can be detected.
        if (status == 206 && resp.Content.Headers.ContentRange is { } cr) { start = cr.From; total = cr.Length; }
        else if (status == 200) total = resp.Content.Headers.ContentLength;
        // The returned stream takes ownership of both the response and the request.
        return new PackageStream(new OwnedStream(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), resp, req),
            status, total, start);
    }

    /// <summary>Stream plus owned request/response: closing it disposes them too.</summary>
    private sealed class OwnedStream : Stream
    {
        private readonly Stream _inner;
        private readonly IDisposable[] _owners;
        /// <summary>
        /// Only reading is forwarded. Seeking, length, position and writing all throw, as the
        /// download is a forward-only network stream.
        /// </summary>
        public OwnedStream(Stream inner, params IDisposable[] owners) { _inner = inner; _owners = owners; }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] b, int o, int c) => _inner.Read(b, o, c);
        public override Task<int> ReadAsync(byte[] b, int o, int c, CancellationToken ct)
            => _inner.ReadAsync(b, o, c, ct);
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            // The inner stream is disposed first, then the owners in the order given (response,
            // then request).
            if (disposing) { _inner.Dispose(); foreach (var o in _owners) o.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Only the two clients are disposed here. Because they were built with `disposeHandler:
    /// false`, the handler itself is not disposed by this call.
    /// </summary>
    public void Dispose() { _http.Dispose(); _download.Dispose(); }
}

/// <summary>
/// Who may call the updater pipe: the agent inside this root's <c>versions\</c> folder and the launcher
/// next to that folder.
/// </summary>
public static class PipeCallers
{
    /// <summary>
    /// The agent in `versions\` and the launcher in the root share this image name; only the
    /// location tells them apart.
    /// </summary>
    public const string AgentImage = "Evralix.exe";

    /// <summary>The agent's version when the image is the agent in this root's <c>versions\</c>, else null.</summary>
    public static string? AgentVersion(string? image, string versionsDir)
    {
        if (string.IsNullOrEmpty(image)) return null;
        string full, vdir;
        try
        {
            full = Path.GetFullPath(image);
            // `GetFullPath` resolves ".." segments, and the trailing separator stops a sibling
            // such as "versions2" from matching the "versions" prefix.
            vdir = Path.GetFullPath(versionsDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        if (!full.StartsWith(vdir, StringComparison.OrdinalIgnoreCase)) return null;
        // For example, "C:\R\versions\1.2.0\Evralix.exe" splits into ["1.2.0", "Evralix.exe"] and
        // returns "1.2.0". Deeper paths, other file names, or folder names that are not valid
        // SemVer return null.
        var rest = full[vdir.Length..].Split(Path.DirectorySeparatorChar);
        if (rest.Length != 2 || !string.Equals(rest[1], AgentImage, StringComparison.OrdinalIgnoreCase)
            || !SemVer.IsValid(rest[0])) return null;
        return rest[0];
    }

    /// <summary>True when the image is the launcher in the install root (the parent of <c>versions\</c>).</summary>
    public static bool IsLauncher(string? image, string versionsDir)
    {
        if (string.IsNullOrEmpty(image)) return false;
        try
        {
            // The root is the parent of `versions`; the image must equal "<root>\Evralix.exe",
            // compared case-insensitively.
            var root = Path.GetDirectoryName(Path.GetFullPath(versionsDir).TrimEnd(Path.DirectorySeparatorChar))!;
            return string.Equals(Path.GetFullPath(image), Path.Combine(root, AgentImage), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { return false; }
    }
}

/// <summary>Security events raised by the core and handed to a sink installed by the host.
/// Without a sink, reports are dropped.</summary>
public static class SecurityEvents
{
    /// <summary>code: event code. detail: short description.</summary>
    public static Action<string, string>? Sink { get; set; }
    public static void Report(string code, string detail)
    {
        // Exceptions thrown by the sink are swallowed, so reporting never fails the caller.
        try { Sink?.Invoke(code, detail); }
        catch (Exception) { }
    }
}
