namespace Evralix.Core;

/// <summary>One captured screen frame: when it was taken, its size, the
/// process it came from and its encoded byte count.</summary>
public sealed record FrameInfo(long Id, DateTimeOffset Time, int Width, int Height, string Process, int Bytes);
