namespace Evralix.Capture.Rolling;

/// <summary>
/// Public fields with no locking here, so whoever updates these counters from several threads must
/// synchronize them.
/// </summary>
public sealed class BufferStats
{
    public int Frames;
    public int SpilledFrames;
    public int Scopes;
    public long Bytes;
    public long MemoryBytes;
    public long Offered;
    public long Stored;
    public long DroppedStatic;
    public long DroppedInactive;
    public long Rejected;
    public long EvictedExpired;
    public long EvictedCapacity;
    public long Purged;
    public long Spilled;
    public long SpillReads;
    public long SpillFailures;
    public long PeakFrames;
    public long PeakBytes;
    public long PeakMemoryBytes;
    public double AvgEncodeMs;
    public double AvgOfferMs;
}
