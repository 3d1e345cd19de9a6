using System.Collections.Concurrent;

namespace Evralix.Audio;

/// <summary>Signs that an app is in a voice session (it holds the mic, the child spoke in it).</summary>
public interface IVoiceSessionHints
{
    void Note(string process);
    bool IsLive(string process);
}

/// <summary>
/// Lets an app's played-back voices through only while it is in a voice session: a session lives for the
/// hangover after the last sign of it, so a game's cut-scenes or a video outside a call are not transcribed.
/// </summary>
public sealed class VoiceSessionGate : IVoiceSessionHints
{
    private readonly TimeSpan _hangover;
    private readonly Func<DateTimeOffset> _clock;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _last = new(StringComparer.OrdinalIgnoreCase);

    public VoiceSessionGate(TimeSpan hangover, Func<DateTimeOffset>? clock = null)
    {
        _hangover = hangover;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public void Note(string process) => _last[process] = _clock();

    public bool IsLive(string process) => _last.TryGetValue(process, out var t) && _clock() - t <= _hangover;
}
