using System.Text.Json;
using Evralix.Capture.Profiles;
using Evralix.Capture.Rolling;
using Evralix.CloudClient;
using Evralix.Core;
using Evralix.Pipeline;
using Evralix.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Evralix.Tests.Cloud;

public class CloudClientTests
{
    private static HeartbeatLoop Loop(CloudEnv e, IServiceProvider sp, AlertSync? alerts = null, NoticeService? notice = null) =>
        new(e.Api, e.Id, e.Cfg, new ConfigSync(e.Api, e.Cfg), new CommandProcessor(sp, e.O, NullLogger<CommandProcessor>.Instance),
            e.O, NullLogger<HeartbeatLoop>.Instance, alerts, profiles: new ProfileSync(e.Api, sp), apps: new AppsSnapshotSync(e.Api, sp), notice: notice);

    private static AuthorityCoordinator Authority(CloudEnv e, PauseState pause, UploadQueue queue) =>
        new(e.Cfg, e.Status, pause, new FrameBuffer(Path.Combine(e.Dir, "frames")), queue, new EvidenceWorker(e.Api, e.Cfg), e.O,
            NullLogger<AuthorityCoordinator>.Instance);

    [Fact]
    public async Task Pairing_stores_the_identity_and_asks_for_the_self_notice_first()
    {
        using var e = new CloudEnv();
        var secret = e.Id.DeviceSecret;
        Assert.Equal(32, secret.Length);
        var code = (string)e.Admin("admin/code", new { mode = "guardian", profile = "Ann" })["code"]!;
        var ok = await e.Api.PairAsync(code);
        Assert.True(ok.Ok);
        Assert.True(e.Id.IsPaired);
        Assert.Equal("Ann", e.Cfg.Raw.Child.Name);
        var again = new DeviceIdentity(e.O);
        Assert.Equal((ok.Value!.DeviceId, ok.Value.DeviceToken), (again.DeviceId, again.Token));
        Assert.Equal(secret, again.DeviceSecret);

        var used = await e.Api.PairAsync(code);
        Assert.Equal((404, "invalid_code"), (used.Status, used.ErrorCode));

        var self = (string)e.Admin("admin/code", new { mode = "self" })["code"]!;
        var first = await e.Api.PairAsync(self);
        Assert.Equal((400, "notice_ack_required"), (first.Status, first.ErrorCode));
        var n1 = (await e.Api.GetSelfNoticeAsync()).Value!;
        e.Admin("admin/notice", new { kind = "self", title = "Changed" });
        var stale = await e.Api.PairAsync(self, null, default, n1.Sha256);
        Assert.Equal((409, "notice_changed"), (stale.Status, stale.ErrorCode));
        var n2 = (await e.Api.GetSelfNoticeAsync()).Value!;
        Assert.NotEqual(n1.Sha256, n2.Sha256);
        Assert.True((await e.Api.PairAsync(self, null, default, n2.Sha256)).Ok);
        Assert.Equal("self", e.Cfg.Raw.Protection.Mode);
    }

    [Fact]
    public async Task Config_refresh_keeps_the_cache_on_304_and_applies_a_change()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        var sync = new ConfigSync(e.Api, e.Cfg);
        AgentConfig? changed = null;
        e.Cfg.Changed += c => changed = c;
        await sync.RefreshAsync(default);
        Assert.True((await e.Api.GetConfigAsync(e.Cfg.ETag)).NotModified);
        changed = null;
        await sync.RefreshAsync(default);
        Assert.Null(changed);

        e.Config(new { child = new { name = "Robin" }, policy = new { capture = new { typed = true } } });
        await sync.RefreshAsync(default);
        Assert.Equal("Robin", changed?.Child.Name);
        Assert.True(e.Cfg.Raw.Policy.Capture.Typed);
        Assert.False(e.Cfg.Current.Policy.Capture.Typed); // no typed-input purpose granted
        var cached = new ConfigProvider(e.O);
        Assert.True(cached.HasCachedConfig);
        Assert.Equal(("Robin", e.Cfg.ETag), (cached.Raw.Child.Name, cached.ETag));
    }

    [Fact]
    public async Task Heartbeat_hands_pause_resume_and_stop_to_the_command_processor()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        using var pause = new PauseState(() => e.Now);
        var sp = new ServiceCollection().AddSingleton<IPauseControl>(pause).AddSingleton(e.Status).BuildServiceProvider();
        var loop = Loop(e, sp);
        var until = e.Now.AddHours(1).ToUnixTimeMilliseconds();
        e.Admin("admin/command", new { command = new { type = "pause_until", until } });
        await loop.StartAsync(default);
        for (int i = 0; i < 100 && !pause.IsPaused; i++) await Task.Delay(50);
        await loop.StopAsync(default);
        Assert.Equal(until, pause.PausedUntil?.ToUnixTimeMilliseconds());
        Assert.NotNull(e.Status.LastHeartbeatAt);

        e.Admin("admin/command", new { command = new { type = "resume" } });
        Assert.True(await loop.BeatAsync(BeatReason.Scheduled, default));
        Assert.False(pause.IsPaused);
        e.Admin("admin/command", new { command = new { type = "stop" } });
        await loop.BeatAsync(BeatReason.Event, default);
        Assert.True(e.Status.AuthorityRevoked);
        Assert.Equal(3, e.Received("heartbeat").Count);
    }

    [Fact]
    public async Task Alerts_pull_into_the_store_once_and_retractions_remove_them()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        var store = new DeviceAlertStore(e.Dir, () => e.Now);
        var sync = new AlertSync(e.Api, store);
        var arrived = new List<StoredAlert>();
        sync.AlertsArrived += arrived.AddRange;
        var loop = Loop(e, new ServiceCollection().BuildServiceProvider(), sync);
        var id = (string)e.Admin("admin/alert", new { alert = new { audience = "child", severity = 3, headline = "Asked for your address", app = "ChatApp" } })["id"]!;

        await loop.BeatAsync(BeatReason.Start, default);
        var a = Assert.Single(store.List());
        Assert.Equal((id, "Asked for your address", true), (a.Alert.Id, a.Alert.Title, a.Alert.ReadOnly));
        Assert.Single(arrived);
        Assert.Equal(1, store.UnreadCount);
        Assert.Equal(0, await sync.SyncAsync());
        Assert.NotNull(new DeviceAlertStore(e.Dir).Get(id));
        Assert.Equal("ChatApp", Assert.Single((await e.Api.GetAlertsLogAsync()).Value!.Items).App);
        store.MarkSeen(id);
        Assert.Equal(0, store.UnreadCount);

        e.Admin("admin/retract", new { id });
        await loop.BeatAsync(BeatReason.Scheduled, default);
        Assert.Empty(store.List());
    }

    private static string Batch(params string[] processes) => JsonSerializer.Serialize(
        new AppSightingBatch(processes.Select(p => new AppSighting(p, null, null, null, null, "some", 0.5, "fg", "2026-01-01")).ToArray()),
        EvralixJson.Options);

    [Fact]
    public async Task Sightings_upload_notes_only_what_the_cloud_accepted_and_waits_on_429()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        var queue = new UploadQueue(e.Dir, () => e.Now);
        var log = new DiscoveryLog(e.Cfg, e.O);
        var up = new SightingsUploader(e.Api, queue, e.Id, e.Cfg, e.O,
            new ServiceCollection().AddSingleton<IDiscoveryLog>(log).BuildServiceProvider(), NullLogger<SightingsUploader>.Instance);
        queue.Enqueue(SightingsUploader.Kind, "w0", Batch("a.exe"));
        e.Config(new { discovery = new { enabled = true } });
        await new ConfigSync(e.Api, e.Cfg).RefreshAsync(default);
        Assert.True(await up.UploadOneAsync(default)); // purpose not granted: discovery stops
        Assert.False(e.Cfg.Current.Discovery.Enabled);

        e.Config(new { consent = new { purposes = new Dictionary<string, bool> { ["app-discovery"] = true } } });
        await new ConfigSync(e.Api, e.Cfg).RefreshAsync(default);
        var t1 = e.Now;
        queue.Enqueue(SightingsUploader.Kind, "w1", Batch("a.exe", "a.exe", "b.exe"));
        Assert.True(await up.UploadOneAsync(default));
        e.Now = t1.AddMinutes(1);
        queue.Enqueue(SightingsUploader.Kind, "w2", Batch("a.exe", "c.exe"));
        Assert.True(await up.UploadOneAsync(default));
        Assert.Equal(0, queue.Count);
        var recent = log.Recent.ToDictionary(s => s.Process, s => s.At);
        Assert.Equal(["a.exe", "b.exe", "c.exe"], recent.Keys.OrderBy(k => k));
        Assert.Equal((t1, e.Now), (recent["a.exe"], recent["c.exe"])); // a.exe was rejected the second time

        e.Admin("admin/throttle", new { path = "api/agent/sightings", seconds = 120 });
        queue.Enqueue(SightingsUploader.Kind, "w3", Batch("d.exe"));
        Assert.False(await up.UploadOneAsync(default));
        Assert.Null(queue.PeekDueBatch(SightingsUploader.Kind, e.Now.AddSeconds(119)));
        Assert.Equal("w3", new UploadQueue(e.Dir).PeekDueBatch(SightingsUploader.Kind, e.Now.AddSeconds(120))?.WindowId);
    }

    [Fact]
    public async Task Parent_pin_gate_locks_out_after_five_wrong_pins_and_follows_the_cloud()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        const string salt = "00112233445566778899aabbccddeeff";
        e.Config(new { parentPinSalt = salt, parentPinHash = "pbkdf2$1000$" + ParentPin.HashHex("2468", Convert.FromHexString(salt), 1000) });
        await new ConfigSync(e.Api, e.Cfg).RefreshAsync(default);

        var gate = new ParentPinGate(e.Cfg, () => e.Now);
        for (int i = 1; i < 5; i++)
        {
            var r = gate.Verify("1111");
            Assert.Equal((PinOutcome.Wrong, 5 - i), (r.Outcome, r.AttemptsLeft));
        }
        Assert.Equal(PinOutcome.LockoutStarted, gate.Verify("1111").Outcome);
        Assert.Equal(PinOutcome.LockedOut, gate.Verify("2468").Outcome);
        e.Now += ParentPinGate.Lockout;
        Assert.Equal(PinOutcome.Ok, gate.Verify("2468").Outcome);

        var online = new ParentPinGate(e.Cfg, e.Api.CheckPinAsync, () => e.Now);
        Assert.Equal(PinOutcome.Ok, (await online.VerifyAsync("2468")).Outcome);
        Assert.Equal(PinOutcome.Wrong, (await online.VerifyAsync("1111")).Outcome);
        e.Admin("admin/throttle", new { path = "api/agent/pin/verify", seconds = 60 });
        var locked = await online.VerifyAsync("2468");
        Assert.Equal((PinOutcome.LockedOut, e.Now.AddSeconds(60)), (locked.Outcome, locked.LockedUntil));
    }

    [Fact]
    public void Uninstall_policy_decides_from_mode_pin_rule_and_graduation()
    {
        ExitRequirement D(AgentConfig c, ConfirmedRule? rule = null, bool paired = true, bool live = false) =>
            UninstallPolicy.Decide(c, rule, "d1", paired, live).Requirement;
        var guardian = new AgentConfig { ParentPinHash = "h", ParentPinSalt = "s" };
        var self = new AgentConfig { Protection = new ProtectionConfig { Mode = "self" }, Uninstall = new UninstallConfig { PinRequired = false } };
        Assert.Equal(ExitRequirement.Confirm, D(guardian, paired: false));
        Assert.Equal(ExitRequirement.GuardianPin, D(guardian));
        Assert.Equal(ExitRequirement.Blocked, D(new AgentConfig()));
        var rule = UninstallPolicy.RuleOf(guardian, "d1", 0);
        Assert.Equal(ExitRequirement.GuardianPin, D(guardian, rule));
        Assert.Equal(ExitRequirement.Blocked, D(guardian with { ParentPinHash = "other" }, rule));
        Assert.Equal(ExitRequirement.Confirm, D(self, live: true));
        Assert.Equal(ExitRequirement.SelfPin, D(self with { ParentPinHash = "h", ParentPinSalt = "s" }, live: true));
        Assert.Equal(ExitRequirement.SelfPin, D(self with { Uninstall = new UninstallConfig() }, live: true));
        var graduated = guardian with { Protection = new ProtectionConfig { Graduation = new GraduationConfig { State = "graduated" } } };
        Assert.Equal(ExitRequirement.Confirm, D(graduated, live: true));
    }

    [Fact]
    public async Task Exit_authorizer_checks_live_frees_a_removed_pc_and_falls_back_to_the_saved_rule()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        e.Config(new { parentPinHash = "pbkdf2$1000$ab", parentPinSalt = "00" });
        var rules = new UninstallRuleStore(e.Dir);
        var exit = new ExitAuthorizer(e.Cfg, e.Id, e.Api, e.O, rules);
        Assert.Equal(ExitRequirement.GuardianPin, (await exit.DecideAsync(true, TimeSpan.FromSeconds(10))).Requirement);
        Assert.Equal("pbkdf2$1000$ab", e.Cfg.Raw.ParentPinHash);
        Assert.Equal(e.Id.DeviceId, rules.Load()?.DeviceId);

        e.Admin("admin/revoke", new { });
        Assert.Equal(ExitRequirement.Confirm, (await exit.DecideAsync(true, TimeSpan.FromSeconds(10))).Requirement);
        Assert.True(e.Status.Unauthorized);

        e.Server.Dispose();
        Assert.Equal(ExitRequirement.GuardianPin, (await exit.DecideAsync(true, TimeSpan.FromSeconds(10))).Requirement);
        e.Cfg.Apply(e.Cfg.Raw with { ParentPinHash = null });
        Assert.Equal(ExitRequirement.Blocked, (await exit.DecideAsync(true, TimeSpan.FromSeconds(10))).Requirement);
    }

    [Fact]
    public async Task Notice_receipts_reach_the_cloud_and_wait_while_it_refuses()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        var notice = new NoticeService(e.Api, e.Cfg, e.O);
        var n = (await notice.RefreshAsync())!;
        Assert.True(notice.NeedsShowing(n));
        await notice.RecordShownAsync(n);
        Assert.False(notice.NeedsShowing(n));
        Assert.Equal(0, notice.UnsentReceipts);

        e.Admin("admin/throttle", new { path = "api/agent/event-results", seconds = 30 });
        await notice.RecordTeenAckAsync(n);
        Assert.Equal(1, new NoticeService(e.Api, e.Cfg, e.O).UnsentReceipts);
        await notice.FlushReceiptsAsync();
        Assert.Equal(0, notice.UnsentReceipts);
        var events = e.Received("events");
        Assert.Equal(["child_notice_shown", "teen_ack"], events.Select(x => (string)x!["type"]!));
        Assert.All(events, x => Assert.Equal(n.Sha256, (string)x!["detail"]!));

        e.Admin("admin/notice", new { kind = "child", title = "Updated" });
        Assert.True(notice.NeedsShowing((await notice.RefreshAsync())!));
    }

    [Fact]
    public async Task Protection_notices_a_guardian_mode_change_and_ends_an_expired_graduation()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        var store = new DeviceAlertStore(e.Dir, () => e.Now);
        var rules = new UninstallRuleStore(e.Dir);
        var sync = new ConfigSync(e.Api, e.Cfg);
        var evidence = new EvidenceWorker(e.Api, e.Cfg);
        var prot = new ProtectionService(e.Cfg, e.Id, e.Status, new LocalDataWiper(store, e.Dir), rules, e.O,
            NullLogger<ProtectionService>.Instance, sync, evidence);
        prot.Evaluate();
        evidence.Add([new EvidenceRequest("ev1", 0, 1)]);
        e.Config(new { protection = new { mode = "self", changedBy = "guardian", changeId = "c1", since = 5 } });
        await sync.RefreshAsync(default);
        var mode = Assert.Single(prot.PendingNotices);
        Assert.Equal(("c1", "guardian", "self"), (mode.ChangeId, mode.From, mode.To));
        Assert.Equal(0, evidence.PendingCount);
        Assert.NotNull(rules.Load());
        prot.AcknowledgeNotice("c1");
        Assert.Empty(prot.PendingNotices);

        store.Upsert(new DeviceAlert { Id = "a1" });
        var claimUntil = e.Now.AddDays(-2).ToUnixTimeMilliseconds();
        e.Config(new { protection = new { graduation = new { state = "graduated", date = claimUntil, claimUntil } } });
        await sync.RefreshAsync(default);
        Assert.Equal(GraduationPhase.Expired, prot.Phase);
        Assert.True(prot.CheckGraduationExpiry());
        Assert.False(e.Id.IsPaired);
        Assert.False(e.Cfg.HasCachedConfig);
        Assert.Empty(store.List());
        Assert.Null(rules.Load());
        Assert.False(File.Exists(Path.Combine(e.Dir, "protection.dat")));
    }

    [Fact]
    public async Task Revoked_device_stops_capture_and_purges_the_queue_at_its_next_call()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        using var pause = new PauseState(() => e.Now);
        var queue = new UploadQueue(e.Dir, () => e.Now);
        await Authority(e, pause, queue).StartAsync(default);
        queue.Enqueue(AnalyzeUploader.Kind, "w1", "{}");
        e.Admin("admin/revoke", new { });
        Assert.False(await Loop(e, new ServiceCollection().BuildServiceProvider()).BeatAsync(BeatReason.Start, default));
        Assert.True(e.Status.AuthorityRevoked);
        Assert.True(pause.IsPaused && !e.Cfg.Current.Policy.Capture.Ocr);
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public async Task Config_with_the_authority_active_again_resumes()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        using var pause = new PauseState(() => e.Now);
        var authority = Authority(e, pause, new UploadQueue(e.Dir, () => e.Now));
        await authority.StartAsync(default);
        var loop = Loop(e, new ServiceCollection().BuildServiceProvider());
        e.Config(new { consent = new { authority = "revoked" } });
        await loop.BeatAsync(BeatReason.Start, default);
        Assert.True(authority.Stopped);
        e.Config(new { consent = new { authority = "active" } });
        await loop.BeatAsync(BeatReason.Scheduled, default);
        Assert.False(authority.Stopped || pause.IsPaused || e.Status.AuthorityRevoked);
    }

    [Fact]
    public async Task Config_fetch_that_failed_is_made_up_at_the_next_beat()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        var loop = Loop(e, new ServiceCollection().BuildServiceProvider());
        await loop.BeatAsync(BeatReason.Start, default);
        e.Config(new { child = new { name = "Robin" } });
        e.Admin("admin/throttle", new { path = "api/agent/config", seconds = 5 });
        await loop.BeatAsync(BeatReason.Scheduled, default);
        Assert.NotEqual("Robin", e.Cfg.Raw.Child.Name);
        await loop.BeatAsync(BeatReason.Scheduled, default);
        Assert.Equal("Robin", e.Cfg.Raw.Child.Name);
    }

    [Fact]
    public async Task Capture_profiles_come_at_the_first_beat_and_when_the_version_moves()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        object Profile(string id) => new[] { new { id, app = "Chat", kind = "browser", match = new { process = new[] { "chat" } } } };
        e.Admin("admin/profiles", new { profiles = Profile("cloud-1") });
        var store = new ProfileStore();
        var loop = Loop(e, new ServiceCollection().AddSingleton<IProfileStore>(store).BuildServiceProvider());
        await loop.BeatAsync(BeatReason.Start, default);
        Assert.Equal("cloud-1", Assert.Single(store.Profiles).Profile.Id);
        e.Admin("admin/profiles", new { profiles = Profile("cloud-2") });
        await loop.BeatAsync(BeatReason.Scheduled, default);
        Assert.Equal("cloud-2", Assert.Single(store.Profiles).Profile.Id);
    }

    [Fact]
    public async Task Notice_receipt_that_failed_is_sent_after_the_next_heartbeat()
    {
        using var e = new CloudEnv();
        await e.PairAsync();
        var notice = new NoticeService(e.Api, e.Cfg, e.O);
        e.Admin("admin/throttle", new { path = "api/agent/event-results", seconds = 30 });
        await notice.RecordShownAsync((await notice.RefreshAsync())!);
        Assert.Equal(1, notice.UnsentReceipts);
        await Loop(e, new ServiceCollection().BuildServiceProvider(), notice: notice).BeatAsync(BeatReason.Scheduled, default);
        Assert.Equal(0, notice.UnsentReceipts);
        Assert.Equal("child_notice_shown", (string)Assert.Single(e.Received("events"))!["type"]!);
    }

    [Fact]
    public async Task Code_written_as_shown_pairs()
    {
        using var e = new CloudEnv();
        var code = (string)e.Admin("admin/code", new { mode = "guardian" })["code"]!;
        Assert.True((await e.Api.PairAsync(code.Substring(0, 4) + "-" + code.Substring(4))).Ok);
    }
}
