using Evralix.Capture.Detect;
using Evralix.Capture.Extract;
using Evralix.Capture.Profiles;
using Evralix.Core;
using Xunit;

namespace Evralix.Tests.Capture;

public class DetectExtractTests
{
    static readonly string[] Said =
    {
        "Alice: hello there friend", "Bob: how are you doing", "Alice: pretty good thanks",
        "Carl: anyone up for a game", "Bob: sure let us go", "Alice: give me five minutes",
    };

    static List<OcrLine> Block(int n) =>
        Said.Take(n).Select((s, i) => new OcrLine(s, 0.9f, 100, 100 + 24 * i, 300, 16)).ToList();

    [Fact]
    public void ChatRegionDetector_promotes_an_appending_block_and_demotes_on_silence()
    {
        var t = new DateTimeOffset(2025, 5, 1, 18, 0, 0, TimeSpan.Zero);
        var still = new ChatRegionDetector();
        for (var i = 0; i < 5; i++) still.Observe(Block(4), 1000, 800, t.AddSeconds(i));
        Assert.NotEqual(DetectionState.Promoted, still.State);

        var d = new ChatRegionDetector();
        for (var n = 2; n <= 6 && d.State != DetectionState.Promoted; n++) d.Observe(Block(n), 1000, 800, t.AddSeconds(n));
        Assert.Equal(DetectionState.Promoted, d.State);
        Assert.Equal(SpeakerStyle.Colon, d.Region.Style);
        Assert.InRange(d.Region.X, 0.07, 0.1);
        Assert.InRange(d.Region.X + d.Region.W, 0.4, 0.43);

        d.Observe(Array.Empty<OcrLine>(), 1000, 800, t.AddMinutes(6));
        Assert.Equal(DetectionState.Probing, d.State);
        Assert.Null(d.Region);
    }

    [Fact]
    public void PaneLayout_finds_the_split_between_sidebar_and_conversation()
    {
        int w = 800, h = 500;
        var px = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var v = x < 200 ? 40 : y < 60 || y >= 440 ? 90 : 60;
                var i = (y * w + x) * 4;
                px[i] = px[i + 1] = px[i + 2] = (byte)v; px[i + 3] = 255;
            }
        var r = PaneLayout.Find(px, w, h);
        Assert.True(r.WidthFound);
        Assert.Contains(r.Splits, x => Math.Abs(x - 200) <= 4);
        Assert.InRange(r.Region.Left, 196, 206);
        Assert.Equal(w, r.Region.Right);
    }

    [Fact]
    public void SpeakerParser_reads_each_style_and_a_profile_pattern_despite_colon_misreads()
    {
        Assert.Equal(SpeakerStyle.Angle, SpeakerParser.DetectStyle("<Steve> anyone got iron"));
        Assert.Equal(SpeakerStyle.Bracket, SpeakerParser.DetectStyle("[Mod]: welcome back"));
        Assert.Equal(SpeakerStyle.Colon, SpeakerParser.DetectStyle("alice: see you there"));
        Assert.Equal(SpeakerStyle.Header, SpeakerParser.DetectStyle("Alice Today at 8:05 PM"));
        Assert.Null(SpeakerParser.DetectStyle("just some words"));

        Assert.True(SpeakerParser.TryParse(null, SpeakerStyle.Angle, "[12:01] <Steve> hi all", out var n, out var text));
        Assert.Equal(("Steve", "hi all"), (n, text));
        Assert.False(SpeakerParser.TryParse(null, SpeakerStyle.Colon, "https://example.org", out _, out _));

        var p = new CompiledProfile(new AppProfile
        {
            Id = "x", App = "X", Match = new MatchSpec { Process = new[] { "x" } },
            LineStyle = new LineStyle { SpeakerRegex = @"^(?<name>\w+):\s(?<text>.+)$", HeaderStyle = "discord" },
        });
        Assert.True(SpeakerParser.TryParse(p, SpeakerStyle.Auto, "Bob; hello there", out n, out text));
        Assert.Equal(("Bob", "hello there"), (n, text));
        Assert.True(SpeakerParser.IsHeader(p, "Alice — Today at 8:05 PM", out n));
        Assert.Equal("Alice", n);
        // An icon left of a name reads as brackets around it; "Isabel" only looks that way.
        Assert.Equal(("Steve", "Isabel"), (SpeakerRegistry.DeBracket("[Steve|"), SpeakerRegistry.DeBracket("Isabel")));
    }

    [Fact]
    public void WebNoise_tells_client_chrome_from_message_text()
    {
        Assert.True(WebNoise.IsNoise("Delivered"));
        Assert.True(WebNoise.IsNoise("You unsent a message"));
        Assert.True(WebNoise.IsPlaceholder("Voice message"));
        Assert.True(WebNoise.IsDateChip("Yesterday at 10:34 PM"));
        Assert.True(WebNoise.IsReplyLabel("You replied to Sam"));
        Assert.False(WebNoise.IsNoise("see you at the park"));
        Assert.False(WebNoise.IsStatus("seen that movie yet?"));

        var now = new DateTimeOffset(2025, 5, 1, 18, 0, 0, TimeSpan.Zero).ToLocalTime();
        var a = WebNoise.ParseAnchor("Yesterday at 10:34 PM", now)!.Value;
        Assert.Equal(now.Date.AddDays(-1).AddHours(22).AddMinutes(34), a.DateTime);
        Assert.Null(WebNoise.ParseAnchor("no time here", now));
    }

    static byte[] Rows(int w, int h, int offset)
    {
        var rnd = new Random(7);
        var lines = Enumerable.Range(0, h + 64).Select(_ => Enumerable.Range(0, w).Select(_ => rnd.Next(4) == 0 ? 230 : 30).ToArray()).ToArray();
        var px = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        {
            var src = y + offset;
            var blank = src % 12 >= 8;                   // text lines of 8 rows, 4 blank rows between
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                px[i] = px[i + 1] = px[i + 2] = (byte)(blank ? 30 : lines[src][x]);
                px[i + 3] = 255;
            }
        }
        return px;
    }

    [Fact]
    public void ScrollEstimator_measures_the_shift_between_two_captures()
    {
        var prev = ScrollEstimator.Signature(Rows(160, 120, 0), 160, 120);
        var moved = ScrollEstimator.Estimate(prev, ScrollEstimator.Signature(Rows(160, 120, 12), 160, 120))!.Value;
        Assert.Equal(12, moved.Shift);
        Assert.True(moved.Confident);
        var same = ScrollEstimator.Estimate(prev, ScrollEstimator.Signature(Rows(160, 120, 0), 160, 120))!.Value;
        Assert.Equal(0, same.Shift);
    }

    [Fact]
    public void BurstController_raises_on_scroll_holds_then_eases_back()
    {
        var t = new DateTimeOffset(2025, 5, 1, 18, 0, 0, TimeSpan.Zero);
        var b = new BurstController(2);
        Assert.Equal(2, b.Update(t, 0, 0.5, 20, false));
        Assert.Equal(4, b.Update(t, 1, 0.5, 20, false));
        Assert.Equal(4, b.Update(t.AddSeconds(2), 0, 0.5, 20, false));      // held
        Assert.Equal(2.8, b.Update(t.AddSeconds(4), 0, 0.5, 20, false), 3); // eases by 0.7
        Assert.Equal(8, b.Update(t.AddSeconds(5), 0, 0.5, 20, true));       // overlap lost
        Assert.Equal(8, b.Update(t.AddSeconds(6), 40, 0.5, 20, false));     // capped at MaxFps
        Assert.Equal(TimeSpan.FromSeconds(0.125), b.Period);
    }
}
