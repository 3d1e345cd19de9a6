using Evralix.Core;
using Evralix.Pipeline;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Evralix.Tests.Pipeline;

public class StateTests
{
    private DateTimeOffset _now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Engagement_holds_for_the_configured_window_and_quiets_after_end()
    {
        var minutes = 2;
        var t = new EngagementTracker(() => new AgentConfig { Windows = new WindowsConfig { EngagementMinutes = minutes } }, () => _now);
        var engaged = new List<string>();
        t.Engaged += engaged.Add;

        t.Note("Game.exe", _now);
        t.Note("game", _now);
        Assert.Equal(["game"], engaged);
        Assert.True(t.IsEngaged("GAME.EXE") && t.AnyEngaged);
        _now += TimeSpan.FromMinutes(2) + TimeSpan.FromSeconds(1);
        Assert.False(t.IsEngaged("game") || t.AnyEngaged);
        minutes = 0;   // clamped to one minute
        t.Note("game", _now - TimeSpan.FromSeconds(59));
        Assert.True(t.IsEngaged("game"));
        _now += TimeSpan.FromSeconds(2);
        Assert.False(t.IsEngaged("game"));

        t.Note("chat", _now);
        t.End("chat.exe");
        Assert.False(t.IsEngaged("chat"));
        Assert.Null(t.LastChildActivity("chat"));
        t.Note("chat", _now);
        Assert.False(t.IsEngaged("chat"));
        t.ChildTyping("chat", "Lobby", _now);
        Assert.True(t.IsEngaged("chat"));
        t.ChildSpeech("chat", _now - TimeSpan.FromSeconds(30));
        Assert.Equal(_now, t.LastChildActivity("chat"));
    }

    [Fact]
    public void Pause_resume_and_expiry()
    {
        var changes = 0;
        using var p = new PauseState(() => _now);
        p.Changed += () => changes++;
        p.PauseUntil(_now.AddHours(1), "parent");
        Assert.True(p.IsPaused);
        Assert.Equal((_now.AddHours(1), "parent"), (p.PausedUntil!.Value, p.Source));
        p.Resume("self");
        Assert.False(p.IsPaused);
        Assert.Null(p.PausedUntil);
        Assert.Equal(("self", 2), (p.Source, changes));
        p.PauseUntil(_now.AddMinutes(5), "parent");
        _now = _now.AddMinutes(6);
        Assert.False(p.IsPaused);

        using var real = new PauseState();
        using var expired = new ManualResetEventSlim();
        real.PauseUntil(DateTimeOffset.UtcNow.AddMilliseconds(150), "parent");
        real.Changed += expired.Set;
        Assert.True(expired.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal("timer", real.Source);
        Assert.False(real.IsPaused);

        real.PauseUntil(DateTimeOffset.UtcNow.AddMilliseconds(150), "parent");
        expired.Reset();
        real.Resume("parent");
        expired.Reset();
        Assert.False(expired.Wait(500));   // the resumed pause's timer no longer fires
        Assert.Equal("parent", real.Source);
    }

    private sealed class Frames : IFrameStore
    {
        public int Count => 7;
        public void PurgeOlderThan(DateTimeOffset cutoff) { }
        IReadOnlyList<FrameInfo> IFrameStore.Frames(DateTimeOffset from, DateTimeOffset to) => [];
        public byte[]? Read(long id) => null;
    }

    [Fact]
    public void Health_snapshot_reports_what_was_set()
    {
        var sp = new ServiceCollection().AddSingleton<IFrameStore, Frames>().BuildServiceProvider();
        using var h = new HealthMonitor(sp, startSampling: false) { Clock = () => _now };
        h.SetCapture(ComponentState.Running, 0.25, _now);
        h.SetCapture(ComponentState.Degraded, 0.5, null);
        h.SetAudio(ComponentState.Running, "tiny");
        h.SetInput(ComponentState.Running);
        h.RecordOcrError();
        h.RecordOcrError();
        h.SetActive("Game.EXE", "Game", AppKind.Game);
        h.SetPendingWindows(3);
        h.NoteScan(_now);
        h.NoteScan(_now.AddSeconds(-5));
        h.SetReadingApps(["Game"]);
        h.SetReading("waiting");
        h.NoteTyping("game.exe", chat: false, "", _now);

        var s = h.Snapshot();
        Assert.Equal((ComponentState.Degraded, 0.5, _now, 2), (s.Capture, s.BlackFrameRatio, s.LastFrameAt!.Value, s.OcrErrors));
        Assert.Equal((ComponentState.Running, "tiny", ComponentState.Running), (s.Audio, s.AudioModel, s.Input));
        Assert.Equal(("Game.EXE", "Game", AppKind.Game, 7, 3), (s.ActiveProcess, s.ActiveApp, s.ActiveKind!.Value, s.BufferFrames, s.PendingWindows));
        Assert.Equal(_now, s.LastScanAt);
        Assert.Equal("typing_not_chat", s.NotReadingReason);
        Assert.Equal(["Game"], s.ReadingApps);
        Assert.InRange(s.CpuPct, 0, 100);
        Assert.True(s.MemMb > 0);

        _now += TimeSpan.FromMinutes(6);
        s = h.Snapshot();
        Assert.Equal("waiting", s.NotReadingReason);
        Assert.Empty(s.ReadingApps!);
        h.NoteTyping("game", chat: true, "", _now);
        Assert.Equal("waiting", h.Snapshot().NotReadingReason);
    }

    [Fact]
    public void Local_state_learns_aliases_and_seen_lines_across_restarts()
    {
        var path = Path.Combine(Path.GetTempPath(), "evx-state-" + Guid.NewGuid().ToString("N") + ".json");
        using (var s = new LocalState(path))
        {
            Assert.True(s.LearnAlias("Chatter", "kiddo"));
            Assert.False(s.LearnAlias("chatter", "kiddo"));
            Assert.False(s.LearnAlias("chatter", " "));
            for (var i = 0; i < 20; i++) s.LearnAlias("game", "a" + i);
            Assert.True(s.MarkSeen("h1"));
            Assert.False(s.MarkSeen("h1"));
        }
        using var again = new LocalState(path);
        Assert.Equal(["kiddo"], again.LearnedAliases("CHATTER"));
        Assert.Equal(20, again.LearnedAliases("game").Count);
        Assert.True(again.LearnAlias("game", "a20"));
        Assert.DoesNotContain("a0", again.LearnedAliases("game"));
        Assert.False(again.MarkSeen("h1"));
        Assert.Empty(again.LearnedAliases("other"));
    }
}
