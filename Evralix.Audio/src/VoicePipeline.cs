using NAudio.CoreAudioApi;
using NAudio.Wave;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evralix.Core;
using System.Threading.Channels;
using System.Collections.Concurrent;

namespace Evralix.Audio;

public sealed class VoicePipeline : IDisposable
{
    private readonly SpeechSegmenter _seg;
    private StreamingResampler? _rs;
    private int _rate, _channels;
    private DateTimeOffset _lastEnd = default;

    public SpeechSegmenter Segmenter => _seg;
    /// <summary>Audio-time seconds fed to this pipeline.</summary>
    public double AudioSeconds { get; private set; }
    public Action<SpeechSegment>? OnSegment { get; set; }

    public VoicePipeline(SegmenterOptions? options = null, Action<SpeechSegment>? onSegment = null)
    {
        _seg = new SpeechSegmenter(options);
        OnSegment = onSegment;
    }

    public void Feed(ReadOnlySpan<float> interleaved, int sampleRate, int channels, DateTimeOffset endTime)
    {
        // Empty or channel-less blocks are dropped without advancing _lastEnd.
        if (interleaved.Length == 0 || channels <= 0) return;
        // A rate or channel change discards the resampler state and starts a fresh 16 kHz stream.
        if (_rs is null || sampleRate != _rate || channels != _channels)
        {
            _rs?.Dispose();
            _rs = new StreamingResampler(sampleRate, 16000);
            _rate = sampleRate;
            _channels = channels;
        }
        // For example, 960 floats at 2 channels and 48000 Hz give 0.01 s.
        var blockSecs = (double)interleaved.Length / channels / sampleRate;
        var blockStart = endTime - TimeSpan.FromSeconds(blockSecs);
        if (_lastEnd != default)
        {
            var gap = blockStart - _lastEnd;
            if (gap > TimeSpan.FromMilliseconds(150))
            {
                // Gaps over 150 ms become silence, capped at 3 s (48000 samples) and fed in
                // 16000-sample chunks, each stamped with its own end time before blockStart.
                var gapSamples = (int)(Math.Min(gap.TotalSeconds, 3.0) * 16000);
                while (gapSamples > 0)
                {
                    var n = Math.Min(gapSamples, Zeros.Length);
                    _seg.Feed(Zeros.AsSpan(0, n), blockStart - TimeSpan.FromSeconds((gapSamples - n) / 16000.0), Emit);
                    gapSamples -= n;
                }
            }
        }
        _lastEnd = endTime;
        AudioSeconds += blockSecs;
        _rs.Process(interleaved, channels, new SpanSink(mono => _seg.Feed(mono, endTime, Emit)));
    }

    private static readonly float[] Zeros = new float[16000];

    private void Emit(SpeechSegment s)
    {
        var cb = OnSegment;
        // With no subscriber the segment is disposed here; otherwise the callback owns it.
        if (cb is null) { s.Dispose(); return; }
        cb(s);
    }

    public void Flush() => _seg.Flush(Emit);
    public void Dispose() { _rs?.Dispose(); _seg.Dispose(); }
}
