using System.Text.RegularExpressions;
using Evralix.Capture.Extract;
using Evralix.Core;

namespace Evralix.Capture;

/// <summary>
/// Chat lines of the Minecraft client log ("[12:00:01] [Render thread/INFO]: [CHAT] &lt;Steve&gt; hi") as transcript
/// lines: the speaker from the angle form, system lines without one.
/// </summary>
public sealed class MinecraftLogTailer(ITranscriptSink? sink = null)
{
    private static readonly Regex Chat = new(@"\[CHAT\]\s*(?<text>\S.*)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private Func<DateTimeOffset> _clock = () => DateTimeOffset.UtcNow;
    private int _seq;

    /// <summary>Lines come from a replayed log; a line without a time of its own is stamped by this clock.</summary>
    public void UseVirtualSource(Func<DateTimeOffset> clock) => _clock = clock;

    public void Ingest(string line, string process, DateTimeOffset at)
    {
        var m = Chat.Match(line ?? "");
        if (!m.Success) return;
        var body = m.Groups["text"].Value.Trim();
        var named = SpeakerParser.TryParse(null, SpeakerStyle.Angle, body, out var name, out var text);
        var proc = Path.GetFileNameWithoutExtension(process ?? "").ToLowerInvariant();
        sink?.Publish(new TranscriptLine(Guid.NewGuid().ToString("N"), at == default ? _clock() : at, "log:" + proc, proc, proc,
            "", named ? name : null, named ? text : body, false, "log", 1f, null, Interlocked.Increment(ref _seq)));
    }
}
