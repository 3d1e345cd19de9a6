namespace Evralix.Capture.Rolling;

/// <summary>
/// Records compare every field, so scopes sharing a Key can still differ.
/// </summary>
public sealed record ChatScope(string Key, string Process, string Title, string ProfileId,
    double MinFps = 0, double MaxFps = 0);

public sealed record BufferedFrame(
    long Id,
    string ScopeKey,
    DateTimeOffset Time,
    int Width,
    int Height,
    ulong Hash,
    int Bytes,
    string Conv,
    int Epoch,
    int Moved);
