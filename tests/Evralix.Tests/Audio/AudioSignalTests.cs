using Evralix.Audio;
using Xunit;

namespace Evralix.Tests.Audio;

/// <summary>Generated test signals: a voiced, syllable-modulated "speech", a steady tone and faint noise.</summary>
internal static class Sig
{
    public static float[] Speech(double secs, float amp, int rate = 16000)
    {
        var x = new float[(int)(secs * rate)];
        double ph = 0;
        for (var i = 0; i < x.Length; i++)
        {
            var t = (double)i / rate;
            ph += 2 * Math.PI * (140 + 40 * Math.Sin(2 * Math.PI * .7 * t)) / rate;
            var env = Math.Abs(Math.Sin(Math.PI * 3.5 * t));
            x[i] = (float)(amp * env * (.6 * Math.Sin(ph) + .3 * Math.Sin(2 * ph) + .1 * Math.Sin(3 * ph)));
        }
        return x;
    }

    public static float[] Tone(double secs, double hz, float amp, int rate = 16000) =>
        Enumerable.Range(0, (int)(secs * rate)).Select(i => (float)(amp * Math.Sin(2 * Math.PI * hz * i / rate))).ToArray();

    public static float[] Noise(double secs, int rate = 16000, int seed = 7)
    {
        var r = new Random(seed);
        return Enumerable.Range(0, (int)(secs * rate)).Select(_ => (float)((r.NextDouble() - .5) * .002)).ToArray();
    }

    public static float[] Cat(params float[][] parts) => parts.SelectMany(p => p).ToArray();
}

public class AudioSignalTests
{
    private static readonly DateTimeOffset T0 = new(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Segmenter_cuts_speech_with_pre_roll_and_rejects_a_steady_tone()
    {
        var pcm = Sig.Cat(Sig.Tone(2.5, 1000, .3f), Sig.Noise(1), Sig.Speech(1.5, .3f), Sig.Noise(1));
        var seg = new SpeechSegmenter();
        var got = new List<SpeechSegment>();
        for (var i = 0; i < pcm.Length; i += 590)
        {
            var n = Math.Min(590, pcm.Length - i);
            seg.Feed(pcm.AsSpan(i, n), T0 + TimeSpan.FromSeconds((i + n) / 16000.0), got.Add);
        }
        seg.Flush(got.Add);

        var s = Assert.Single(got);
        Assert.True(seg.RejectedSteady >= 1);
        Assert.InRange((s.Start - T0).TotalSeconds, 3.1, 3.55);   // speech at 3.5 s, up to 300 ms pre-roll
        Assert.InRange(s.Duration, 1.5, 2.3);
        Assert.InRange(s.SpeechSeconds, .8, 1.6);
        Assert.Equal((int)Math.Round(s.Duration * 16000), s.Pcm.Length);
        s.Dispose();
        Assert.Equal(0, s.Pcm.Length);
    }

    [Fact]
    public void Resampler_keeps_a_voice_band_tone_and_removes_what_would_alias()
    {
        static (int Count, double Rms) Run(double hz)
        {
            var mono = Sig.Tone(1, hz, .5f, 48000);
            var stereo = mono.SelectMany(v => new[] { v, v }).ToArray();
            var rs = new StreamingResampler(48000, 16000);
            var outp = new List<float>();
            for (var i = 0; i < stereo.Length; i += 2 * 997)
                rs.Process(stereo.AsSpan(i, Math.Min(2 * 997, stereo.Length - i)), 2, m => outp.AddRange(m.ToArray()));
            var mid = outp.Skip(1000).Take(outp.Count - 2000).ToArray();
            return (outp.Count, Math.Sqrt(mid.Average(v => v * v)));
        }

        var (n, rms) = Run(440);
        Assert.InRange(n, 15900, 16000);
        Assert.InRange(rms, .5 / Math.Sqrt(2) * .95, .5 / Math.Sqrt(2) * 1.05);
        Assert.True(Run(12000).Rms < .02);
    }

    [Fact]
    public void Pipeline_fills_a_capture_gap_with_silence_so_speech_on_both_sides_stays_apart()
    {
        var got = new List<SpeechSegment>();
        using var p = new VoicePipeline(onSegment: got.Add);
        var speech = Sig.Speech(1, .3f, 48000);
        void Feed(double startSec)
        {
            for (var i = 0; i < speech.Length; i += 2400)
                p.Feed(speech.AsSpan(i, 2400), 48000, 1, T0 + TimeSpan.FromSeconds(startSec + (i + 2400) / 48000.0));
        }
        Feed(0);
        Feed(2);   // the capture delivered nothing for one second
        p.Flush();

        Assert.Equal(2, got.Count);
        Assert.InRange((got[0].Start - T0).TotalSeconds, -.05, .1);
        Assert.InRange((got[1].Start - T0).TotalSeconds, 1.65, 2.1);
        Assert.Equal(2, p.AudioSeconds, 3);
    }
}
