namespace Evralix.Audio
{
    /// <summary>Audio session state of one process: active, system-sounds session, peak level and device name.</summary>
    public sealed record AudioSessionInfo(int Pid, bool Active, bool SystemSounds, float Peak, string Device);
}
