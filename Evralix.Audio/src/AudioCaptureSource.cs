using Evralix.Core;

namespace Evralix.Audio;

/// <summary>A block of captured audio, interleaved float samples, stamped with the time of its last sample.</summary>
public delegate void PcmBlockHandler(ReadOnlySpan<float> interleaved, int sampleRate, int channels, DateTimeOffset endTime);

/// <summary>Receives a block of mono samples.</summary>
public delegate void SpanSink(ReadOnlySpan<float> mono);

/// <summary>A running capture (process loopback, microphone or a recording) that delivers blocks until disposed.</summary>
public interface IAudioCaptureSource : IDisposable
{
    string Description { get; }
    event PcmBlockHandler? Block;
    /// <summary>The capture ended; the exception says why when it failed.</summary>
    event Action<Exception?>? Stopped;
    void Start();
}

/// <summary>A process whose voice audio is captured: its loopback while it plays sound, the mic while it uses one.</summary>
public sealed record VoiceTarget(int Pid, string Process, AppInfo App, string WindowTitle, bool IsUserMic, bool IsLoopback);
