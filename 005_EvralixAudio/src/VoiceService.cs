using System.Threading.Channels;
using Evralix.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NAudio.Wave;

namespace Evralix.Audio;

/// <summary>
/// Options for the voice subsystem. <see cref="Runtime"/> picks which Whisper runtime the transcriber uses;
/// the default derives from the environment via <see cref="WhisperOptions.RuntimeFromEnvironment"/>.
/// </summary>
public sealed class VoiceOptions
{
    public WhisperModelSpec Model { get; set; } =
        WhisperModelSpec.ById(Environment.GetEnvironmentVariable("EVRALIX_WHISPER_MODEL")) ?? WhisperModelSpec.BaseEn;

    public WhisperRuntimePreference Runtime { get; set; } = WhisperOptions.RuntimeFromEnvironment();

    public TimeSpan ScanInterval { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan ModelRetryInterval { get; set; } = TimeSpan.FromMinutes(15);
    public int MaxQueuedSegments { get; set; } = 4; // shed load rather than grow an unbounded backlog
    public bool EnableMic { get; set; } = true;
    public SegmenterOptions Segmenter { get; set; } = new();

    /// <summary>
    /// How long a voice session stays alive after the last segment that addressed it.
    /// </summary>
    public TimeSpan SessionHangover { get; set; } = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Enumerates the audio sessions to probe.
    /// </summary>
    public Func<IReadOnlyList<AudioSessionInfo>>? SessionProvider { get; set; }
    /// <summary>Enumerates the audio sessions probed before capture.</summary>
    public Func<IReadOnlyList<AudioSessionInfo>>? CaptureSessionProvider { get; set; }
    public Func<IAudioCaptureSource>? MicFactory { get; set; }
    public Func<bool>? MicDeviceExists { get; set; }
    public Func<int, IAudioCaptureSource>? LoopbackFactory { get; set; }

    /// <summary>
    /// Injectable clock for time-dependent decisions. <c>null</c> (the default) uses the wall clock.
    /// </summary>
    public IClock? Clock { get; set; }

    /// <summary>Snapshot of the live voice target set.</summary>
    public Func<IReadOnlyList<VoiceTarget>>? TargetProvider { get; set; }

    public Func<string, int?>? RootPidResolver { get; set; }
}

public sealed class VoiceStats
{
    public long Segments, Transcribed, DroppedByFilter, DroppedQueue, DroppedDuplicate, DroppedGate, Published;
    public double AudioSecondsTranscribed, SttSeconds;
    public double RealTimeFactor => AudioSecondsTranscribed > 0 ? SttSeconds / AudioSecondsTranscribed : 0;
}
