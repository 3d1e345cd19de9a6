namespace Evralix.Capture.Ocr;

/// <summary>
/// Counters of the default-policy safety net. Everything stays grep-able evidence for the ring trigger.
/// </summary>
public sealed class SafetyNetStats
{
    /// <summary>OCR calls that went through the safety-net read.</summary>
    public long Calls;
    /// <summary>Calls that triggered the WinRT safety net (a failed or empty PP-OCR row read).</summary>
    public long Triggers;
    /// <summary>Rows that lost their ink inside otherwise healthy reads.</summary>
    public long RowsFailed;
    /// <summary>Whole-screen lines accepted because they fill a failed row and sit in no cleanly-read one.</summary>
    public long RowsRecovered;
    /// <summary>The row reader threw.</summary>
    public long Exceptions;
    /// <summary>Calls slower than <c>PpOcrOptions.MaxCallMs</c>.</summary>
    public long Timeouts;
    /// <summary>Calls that used the engine strike/bypass escape hatch and went straight to WinRT.</summary>
    public long BypassCalls;
    /// <summary>Calls where the default policy had no usable model.</summary>
    public long ModelUnavailable;
    /// <summary>Text-like pictures where segmentation found no row, recovered whole-screen.</summary>
    public long NoRowsWithInk;
    /// <summary>Last net trigger reason.</summary>
    public string? LastReason;

    /// <inheritdoc />
    public override string ToString() =>
        $"calls={Calls} triggers={Triggers} rowsFailed={RowsFailed} recovered={RowsRecovered} exceptions={Exceptions} timeouts={Timeouts} bypass={BypassCalls} modelUnavailable={ModelUnavailable} noRows={NoRowsWithInk} last={LastReason ?? "-"}";
}
