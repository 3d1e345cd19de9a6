namespace Evralix.Core;

/// <summary>The status board read by the dashboard, telemetry and the updater link.</summary>
public interface IHealthMonitor
{
    HealthSnapshot Snapshot();
    void SetAudio(ComponentState state, string? model);
    void SetInput(ComponentState state);
    void SetCapture(ComponentState state, double blackFrameRatio, DateTimeOffset? lastFrameAt);
    void SetActive(string? process, string? app, AppKind? kind);
    void NoteScan(DateTimeOffset at);
    void SetReading(string? notReadingReason);
    void SetReadingApps(IReadOnlyList<string> apps);
    void NoteLine(DateTimeOffset at);
    void RecordOcrError();
}

public interface IPauseState
{
    bool IsPaused { get; }
    DateTimeOffset? PausedUntil { get; }
}

public interface IPauseControl : IPauseState
{
    void PauseUntil(DateTimeOffset until, string source);
    void Resume(string source);
}

/// <summary>Which apps the child is using right now.</summary>
public interface IEngagementState
{
    event Action<string>? Engaged;
    bool IsEngaged(string process);
    DateTimeOffset? LastChildActivity(string process);
    bool AnyEngaged { get; }
}

/// <summary>Explicit proof of the child's own activity in an app.</summary>
public interface IChildActivity
{
    void ChildSpeech(string process, DateTimeOffset time);
    void ChildTyping(string process, string windowTitle, DateTimeOffset time);
}

public enum TypingCloseReason { IdleWithoutSubmit }

public sealed record TypingSessionInfo(
    string SessionId, string Process, string? ProfileId, string Title,
    DateTimeOffset OpenedAt, DateTimeOffset At, TypingCloseReason? Reason, DateTimeOffset? LastChatTypingAt);

public sealed record TypingBurstInfo(string SessionId, string Process, string? ProfileId, DateTimeOffset From, DateTimeOffset To, int Keys = 0);

public interface ITypingSessionSource
{
    event Action<TypingSessionInfo>? Opened;
    event Action<TypingSessionInfo>? Closed;
    event Action<TypingBurstInfo>? ChatTyping;
    IReadOnlyList<TypingSessionInfo> Active { get; }
}

public interface IAppInclusion
{
    InclusionDecision Decide(string process, string title);
}

public interface IAppSnapshotSink
{
    AppSnapshotResult Update(string envelopeJson, string? etag);
}

/// <summary>The rolling frame buffer.</summary>
public interface IFrameStore
{
    int Count { get; }
    void PurgeOlderThan(DateTimeOffset cutoff);
    /// <summary>The frames kept from <paramref name="from"/> to <paramref name="to"/>, oldest first.</summary>
    IReadOnlyList<FrameInfo> Frames(DateTimeOffset from, DateTimeOffset to);
    /// <summary>A kept frame's JPEG bytes; null once it is gone.</summary>
    byte[]? Read(long id);
}

/// <summary>The lines the monitoring loop read lately, as it sent them (names hidden), for the evidence kept with an alert.</summary>
public interface IReadLines
{
    IReadOnlyList<EvidenceTextLine> Lines(DateTimeOffset from, DateTimeOffset to);
}

public interface IProcessMetadata
{
    ProcessFacts? ForProcess(string processName);
    ProcessFacts? ForWindow(nint hwnd, string processName);
}

/// <summary>
/// Counts analysis submissions by trigger kind (interim-pause, max-segment, segment-end,
/// session-closed, urgent) over the last 24 hours, for the health gauges.
/// </summary>
public static class SubmissionRate
{
    private static readonly TimeSpan Day = TimeSpan.FromHours(24);
    private static readonly List<(DateTimeOffset At, string Kind)> _sent = new();

    public static void Record(string kind, DateTimeOffset at)
    {
        lock (_sent) _sent.Add((at, kind));
    }

    /// <summary>Submissions in the last hour, the busiest hour of the last 24, the 24-hour total and the 24-hour count per kind.</summary>
    public static (int LastHour, int MaxPerHour, int Day, IReadOnlyDictionary<string, int> ByKind) Snapshot(DateTimeOffset now)
    {
        lock (_sent)
        {
            _sent.RemoveAll(s => now - s.At > Day);
            _sent.Sort((a, b) => a.At.CompareTo(b.At));
            int last = 0, max = 0;
            var byKind = new Dictionary<string, int>();
            for (int i = 0, j = 0; i < _sent.Count; i++)
            {
                while (_sent[i].At - _sent[j].At >= TimeSpan.FromHours(1)) j++;
                max = Math.Max(max, i - j + 1);
                if (now - _sent[i].At <= TimeSpan.FromHours(1)) last++;
                byKind[_sent[i].Kind] = byKind.TryGetValue(_sent[i].Kind, out var n) ? n + 1 : 1;
            }
            return (last, max, _sent.Count, byKind);
        }
    }
}
