namespace Evralix.Update;

/// <summary>Why a download could not complete. <see cref="Transient"/> says whether trying again later is right.</summary>
public sealed class UpdateException(string code, string? detail = null, bool transient = false, Exception? inner = null)
    : Exception(detail is null ? code : $"{code}: {detail}", inner)
{
    public string Code { get; } = code;
    public bool Transient { get; } = transient;
}

/// <summary>How much downloading is allowed right now, and why.</summary>
public sealed record DownloadBudget(BudgetKind Kind, int BytesPerSecond = 0, string? Reason = null)
{
    public static readonly DownloadBudget Unlimited = new(BudgetKind.Go, 0, null);
}

public sealed record DownloadOutcome(DownloadStatus Status, string? FilePath, long BytesNow);

/// <summary>
/// Fetches a release package into the staging area.
/// </summary>
public sealed class Downloader
{
    private readonly IPackageSource _src;
    private readonly InstallLayout _layout;
    private readonly IClock _clock;
    private readonly IUpdateLog _log;
    private readonly IFaults _faults;

    /// <summary>
    /// The wait between attempts. Real time by default; a property so a test
    /// can keep the retry path without keeping the wait.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

    public Downloader(IPackageSource src, InstallLayout layout, IClock clock, IUpdateLog log, IFaults? faults = null)
    {
        _src = src; _layout = layout; _clock = clock; _log = log; _faults = faults ?? NoFaults.Instance;
    }

    /// <summary>
    /// Brings <c>cache/&lt;sha&gt;.zip</c> into place: resumes <c>downloads/&lt;sha&gt;.zip.part</c> with a ranged
    /// request, obeys the budget (pause, bytes per second), and moves the part into the cache once its
    /// size and SHA-256 match the signed package.
    /// </summary>
    public async Task<DownloadOutcome> DownloadAsync(PackageRef pkg, Func<DownloadBudget> budget, CancellationToken ct)
    {
        var cached = _layout.CachedPackage(pkg.Sha256);
        if (File.Exists(cached) && new FileInfo(cached).Length == pkg.Size && Integrity.Sha256File(cached) == pkg.Sha256)
            return new DownloadOutcome(DownloadStatus.Completed, cached, pkg.Size);
        _layout.EnsureDataDirs();
        var part = _layout.DownloadPart(pkg.Sha256);
        for (var attempt = 1; ; attempt++)
        {
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > pkg.Size) { TryDelete(part); have = 0; }
            if (budget().Kind == BudgetKind.Pause) return new DownloadOutcome(DownloadStatus.Paused, null, have);
            try
            {
                if (have < pkg.Size)
                {
                    using var ps = await _src.OpenAsync(pkg.Path, have, ct).ConfigureAwait(false);
                    if (ps.Status is not (200 or 206))
                        throw new UpdateException("http_" + ps.Status, null, ps.Status >= 500 || ps.Status is 0 or 408 or 429);
                    if (ps.Status == 200) have = 0;   // the range was not honoured: start over
                    else if (ps.RangeStart != have) { TryDelete(part); throw new UpdateException("download_range_mismatch", null, true); }
                    if (have > 0) _log.Info($"download of {pkg.Path} resumed at {have} of {pkg.Size} bytes");
                    var paused = await CopyAsync(ps.Body, part, have, pkg.Size, budget, ct).ConfigureAwait(false);
                    have = new FileInfo(part).Length;
                    if (paused) return new DownloadOutcome(DownloadStatus.Paused, null, have);
                    if (have < pkg.Size) return new DownloadOutcome(DownloadStatus.Incomplete, null, have);
                }
                _faults.At("download.before-verify");
                if (Integrity.Sha256File(part) != pkg.Sha256)
                {
                    TryDelete(part);
                    throw new UpdateException("package_hash_mismatch", pkg.Path, true);
                }
                if (File.Exists(cached)) File.Delete(cached);
                File.Move(part, cached);
                _faults.At("download.after-move");
                return new DownloadOutcome(DownloadStatus.Completed, cached, pkg.Size);
            }
            catch (Exception ex) when (attempt < 3 && !ct.IsCancellationRequested
                && (ex is UpdateException { Transient: true } or IOException))
            {
                _log.Warn($"download of {pkg.Path} failed ({(ex as UpdateException)?.Code ?? ex.GetType().Name}); attempt {attempt} of 3");
                await Delay(TimeSpan.FromSeconds(5 * attempt), ct).ConfigureAwait(false);
            }
            catch (IOException ex) when (!ct.IsCancellationRequested)
            {
                throw new UpdateException("download_interrupted", ex.Message, true, ex);
            }
        }
    }

    /// <summary>Appends the body to the part file at <paramref name="at"/>; true when the budget paused it.</summary>
    private async Task<bool> CopyAsync(Stream body, string part, long at, long size, Func<DownloadBudget> budget, CancellationToken ct)
    {
        using var fs = new FileStream(part, at == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None);
        var buf = new byte[81920];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long sent = 0;
        int r;
        while ((r = await body.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
        {
            if (at + sent + r > size)
            {
                fs.Dispose();
                TryDelete(part);
                throw new UpdateException("download_too_large", null, false);
            }
            await fs.WriteAsync(buf, 0, r, ct).ConfigureAwait(false);
            sent += r;
            var b = budget();
            if (b.Kind == BudgetKind.Pause) return true;
            if (b.BytesPerSecond > 0)
            {
                var ahead = TimeSpan.FromSeconds((double)sent / b.BytesPerSecond) - clock.Elapsed;
                if (ahead > TimeSpan.Zero) await Task.Delay(ahead, ct).ConfigureAwait(false);
            }
        }
        return false;
    }

    private static void TryDelete(string p)
    {
        try { File.Delete(p); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
