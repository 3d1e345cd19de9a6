namespace Evralix.Core;

/// <summary>A point-in-time view of the capture, audio and input components,
/// the active window and the process's resource use.</summary>
public sealed record HealthSnapshot(
    ComponentState Capture,
    double BlackFrameRatio,
    DateTimeOffset? LastFrameAt,
    int OcrErrors,
    ComponentState Audio,
    string AudioModel,
    ComponentState Input,
    string ActiveProcess,
    string ActiveApp,
    AppKind? ActiveKind,
    double CpuPct,
    double MemMb,
    int BufferFrames,
    int PendingWindows,
    DateTimeOffset? LastScanAt = null,
    string? NotReadingReason = null,
    IReadOnlyList<string>? ReadingApps = null);
