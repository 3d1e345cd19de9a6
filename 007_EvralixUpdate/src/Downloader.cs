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

    private static void TryDelete(string p)
    {
        try { File.Delete(p); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
