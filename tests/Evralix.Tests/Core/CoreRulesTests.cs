using Evralix.Core;
using Xunit;

namespace Evralix.Tests.Core;

public class CoreRulesTests
{
    private static AgentConfig Config(params string[] purposes) => new()
    {
        Consent = new ConsentConfig { Purposes = purposes.ToDictionary(p => p, _ => true) },
        Policy = new PolicyConfig
        {
            Capture = new CaptureToggles { Ocr = true, Typed = true, Voice = true, Screenshots = true, BrowserTyping = true },
        },
        Discovery = new DiscoveryConfig { Enabled = true },
    };

    [Fact]
    public void Consent_gates_each_capture_by_its_purpose_and_stop()
    {
        var c = ConsentPolicy.Effective(Config(ConsentPolicy.MonitoringCore, ConsentPolicy.Voice));
        Assert.True(c.Policy.Capture.Ocr);
        Assert.True(c.Policy.Capture.Voice);
        Assert.False(c.Policy.Capture.Typed);
        Assert.False(c.Policy.Capture.BrowserTyping);
        Assert.False(c.Policy.Capture.Screenshots);
        Assert.True(c.Discovery.Enabled);

        var off = ConsentPolicy.Effective(Config(ConsentPolicy.MonitoringCore, ConsentPolicy.Voice), disabledSources: ["voice"]);
        Assert.False(off.Policy.Capture.Voice);
        Assert.True(off.Policy.Capture.Ocr);

        var stopped = ConsentPolicy.Effective(Config(ConsentPolicy.MonitoringCore), stopped: true);
        Assert.False(stopped.Policy.Capture.Ocr);
        Assert.False(stopped.Discovery.Enabled);

        var revoked = Config(ConsentPolicy.MonitoringCore) with { Consent = new ConsentConfig { Authority = "Revoked" } };
        Assert.False(ConsentPolicy.Effective(revoked).Policy.Capture.Ocr);
        var granted = Config(ConsentPolicy.MonitoringCore);
        Assert.Equal([ConsentPolicy.MonitoringCore], ConsentPolicy.LivePurposes(granted));
        Assert.Empty(ConsentPolicy.LivePurposes(granted with { Consent = granted.Consent with { Authority = "revoked" } }));
    }

    [Fact]
    public void Shared_pc_with_a_minor_turns_self_mode_into_device_only()
    {
        var self = new AgentConfig { Protection = new ProtectionConfig { Mode = "self" } };
        Assert.Equal("self", ProtectionPolicy.Mode(self));
        var shared = self with
        {
            Profiles = [new ChildProfile { Name = "Ann", AgeBand = "13-15" }, new ChildProfile { Name = "Ben", AgeBand = "adult" }],
        };
        Assert.Equal("device_only", ProtectionPolicy.Mode(shared));
        Assert.Equal("guardian", ProtectionPolicy.Mode(new AgentConfig()));
    }

    [Theory]
    [InlineData("authorized_quit", null, false, ExitClass.AuthorizedQuit)]
    [InlineData("closed_by_user", null, false, ExitClass.Terminated)]
    [InlineData(null, 0, true, ExitClass.SystemShutdown)]
    [InlineData(null, -1073741510, false, ExitClass.Terminated)] // 0xC000013A before the crash range
    [InlineData(null, -1073741819, false, ExitClass.Crash)]      // 0xC0000005
    [InlineData(null, 0, false, ExitClass.Unknown)]
    public void Exit_classifier_takes_marker_then_boot_then_code(string? marker, int? code, bool boot, ExitClass expected)
    {
        var f = new ExitFacts(DateTimeOffset.FromUnixTimeSeconds(0), code, TimeSpan.FromMinutes(1), marker, boot, false);
        Assert.Equal(expected, ExitClassifier.Classify(f));
        Assert.Equal(expected, ExitClasses.Parse(ExitClasses.Code(expected)));
    }

    [Fact]
    public void Restart_policy_backs_off_after_repeated_kills_in_ten_minutes()
    {
        var p = new RestartPolicy();
        var t = DateTimeOffset.FromUnixTimeSeconds(0);
        var delays = Enumerable.Range(0, 7).Select(i => p.Next(t.AddMinutes(i))).ToList();
        Assert.Equal(RestartPolicy.Normal, delays[3]);
        Assert.Equal(RestartPolicy.Backoff1, delays[4]);
        Assert.Equal(RestartPolicy.Backoff2, delays[6]);
        Assert.Equal(RestartPolicy.Normal, p.Next(t.AddMinutes(30)));
    }

    [Theory]
    [InlineData(true, true, 1, ActivityState.Asleep)]
    [InlineData(false, true, 1, ActivityState.Locked)]
    [InlineData(false, false, 5, ActivityState.Active)]
    [InlineData(false, false, 6, ActivityState.Idle)]
    [InlineData(false, false, null, ActivityState.Idle)]
    public void User_activity_decides_in_precedence_order(bool resume, bool locked, int? idleMin, ActivityState expected)
    {
        var f = new ActivityFacts(locked, false, false, false, resume, idleMin is { } m ? TimeSpan.FromMinutes(m) : null);
        Assert.Equal(expected, UserActivityPolicy.Decide(f));
    }

    [Fact]
    public void Telemetry_dedupes_by_signature_and_survives_save_and_load()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evx-tel-" + Guid.NewGuid())).FullName;
        var path = Path.Combine(dir, "telemetry.json");
        var hub = new TelemetryHub(path);
        hub.Report("error", "capture", "grab_failed", new InvalidOperationException("mail me at kid@example.com"));
        hub.Report("error", "capture", "grab_failed", new InvalidOperationException("mail me at kid@example.com"));
        hub.Report("warn", "audio", "no_model");
        Assert.Equal(2, hub.Pending);
        var e = hub.Snapshot().Single(x => x.Component == "capture");
        Assert.Equal(2, e.Count);
        Assert.DoesNotContain("kid@example.com", e.Message);
        hub.Save();

        var back = new TelemetryHub(path);
        Assert.Equal(2, back.Pending);
        back.Acknowledge(back.Snapshot());
        Assert.Equal(0, back.Pending);
    }

    [Fact]
    public void Exit_records_keep_newest_twenty_and_track_sent()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evx-exit-" + Guid.NewGuid())).FullName;
        var store = new ExitRecordStore(dir);
        for (var i = 0; i < 22; i++) store.Upsert(new ExitRecord("r" + i, "terminated", 1, i, null, 0, 0, false));
        Assert.Equal(ExitRecordStore.MaxRecords, store.All().Count);
        Assert.DoesNotContain(store.All(), r => r.Id == "r0");
        store.MarkSent("r21", 99);
        Assert.DoesNotContain(new ExitRecordStore(dir).Unsent(), r => r.Id == "r21");
        Assert.True(store.All().Single(r => r.Id == "r21").ClassValue.IsTamperConcern());
    }

    [Fact]
    public void Device_alert_normalizer_fills_companion_fields_and_strips_child_alerts()
    {
        var a = new DeviceAlert { Ref = "r7", Headline = "H", WhatHappened = "W", CreatedAt = 1500, ReadOnly = true,
            LineIds = ["l1"], WindowStartedAt = 10 };
        var n = DeviceAlertNormalizer.Normalize(a);
        Assert.Equal(("r7", "H", "W", 1500L), (n.Id, n.Title, n.Summary, n.UpdatedAt));
        Assert.Equal("child", n.Audience);
        Assert.Empty(n.LineIds);
        Assert.Equal(0, n.WindowStartedAt);
        Assert.Equal(["l1"], a.LineIds);
    }
}
