using System.Text.Json.Nodes;
using Evralix.Update;
using Xunit;

namespace Evralix.Tests.Update;

public class UpdateEngineTests
{
    sealed class Transport(string body, byte[] zip) : IUpdateTransport
    {
        public int Checks;
        public string? SentETag;
        public bool Gone;   // the package is no longer served
        public Task<CheckResponse> CheckAsync(CheckRequest request, DeviceCredential? credential, CancellationToken ct)
        {
            Checks++;
            SentETag = request.ETag;
            return Task.FromResult(new CheckResponse(200, body, "\"r1\"", null, null, null, false));
        }

        public Task<PackageStream> OpenAsync(string path, long offset, CancellationToken ct) =>
            Task.FromResult(Gone ? new PackageStream(Stream.Null, 404, null, null)
                : new PackageStream(new MemoryStream(zip, (int)offset, zip.Length - (int)offset), offset > 0 ? 206 : 200, zip.Length, offset));
    }

    sealed class Procs : IProcessController
    {
        public readonly List<AgentProcess> Running = [];
        public int Started;
        public IReadOnlyList<AgentProcess> ListAgents() => Running.ToList();
        public bool Kill(int pid) => Running.RemoveAll(p => p.Pid == pid) > 0;
        public int StartAgents(string launcherExe) { Started++; return 1; }
        public int? ExitCodeOf(int pid) => null;
        public bool StartAgentInSession(int sessionId, string launcherExe) => false;
    }

    sealed class Link(Procs procs) : IAgentLink
    {
        public event Action<AgentEvent>? Event;
        public List<AgentSnapshot> Snaps = [];
        public UpdateStatusInfo? Last;
        public IReadOnlyList<AgentSnapshot> Connected => Snaps;
        public void PublishStatus(UpdateStatusInfo status) => Last = status;
        public Task<bool> RequestQuitAsync(string reason, TimeSpan timeout, CancellationToken ct)
        {
            Snaps.Clear();
            procs.Running.Clear();
            return Task.FromResult(true);
        }
        public void Dispose() { }
    }

    /// <summary>1.0.0 installed by hand and current; the check offers the signed release 1.1.0.</summary>
    private static (UpdateEngine Engine, InstallLayout Layout, Transport Tx, Procs Procs, Link Link) Setup()
    {
        var key = Fx.NewKey();
        var files = Fx.Files("Evralix.exe", "Evralix.Core.dll");
        var zip = Fx.Zip(files);
        var release = Envelopes.SignRelease(key, Fx.Id(key), Fx.Manifest("1.1.0", zip, files));
        var tx = new Transport(J.O(("release", JsonNode.Parse(release))), zip);

        var dir = Fx.TempDir();
        var layout = new InstallLayout(Path.Combine(dir, "root"), Path.Combine(dir, "data"));
        Directory.CreateDirectory(layout.VersionDir("1.0.0"));
        File.WriteAllText(layout.AgentExe("1.0.0"), "agent");
        File.WriteAllText(Path.Combine(layout.VersionDir("1.0.0"), PathRules.VerifiedMarker), "{}");
        new VersionPointer("1.0.0", null, 1).Write(layout.CurrentPointer);

        var procs = new Procs();
        var link = new Link(procs);
        var options = new EngineOptions { FirstCheckMin = TimeSpan.Zero, FirstCheckMax = TimeSpan.Zero, Delay = (_, _) => Task.CompletedTask };
        return (new UpdateEngine(options, layout, RootConfig.Empty, new SystemClock(), tx, procs, link,
            new PackageTests.RoomyDisk(), bootstrapKeyring: Fx.Ring([key])), layout, tx, procs, link);
    }

    /// <summary>The rig of <see cref="Setup"/> after the switch to 1.1.0 (current.json.bak holds the 1.0.0 pointer).</summary>
    private static async Task<(UpdateEngine Engine, InstallLayout Layout, Transport Tx)> Installed()
    {
        var (engine, layout, tx, _, _) = Setup();
        for (var i = 0; i < 5 && engine.State.InstalledAgent != "1.1.0"; i++) await engine.TickAsync();
        Assert.Equal("1.1.0", VersionPointer.Read(layout.CurrentPointer)!.Version);
        return (engine, layout, tx);
    }

    [Fact]
    public async Task Ticks_take_a_signed_release_from_check_to_ready_then_switch_when_idle()
    {
        var (engine, layout, tx, procs, link) = Setup();
        procs.Running.Add(new AgentProcess(100, "1.0.0", layout.AgentExe("1.0.0"), DateTimeOffset.UtcNow, 1));
        link.Snaps.Add(new AgentSnapshot(100, "1.0.0", true, true, "typing", false, true, true, null!, DateTimeOffset.UtcNow));

        await engine.TickAsync();
        Assert.Equal(1, tx.Checks);
        Assert.Equal("update", engine.State.LastResult);
        Assert.Equal(Phase.Download, engine.State.Pending!.Phase);

        await engine.TickAsync();   // downloaded and extracted; the busy agent holds the switch
        Assert.Equal(Phase.Ready, engine.State.Pending!.Phase);
        Assert.Equal("staged", link.Last!.State);
        Assert.True(layout.HasMarker(layout.VersionDir("1.1.0")));
        Assert.Contains("\"phase\":\"ready\"", File.ReadAllText(layout.StateFile));
        Assert.Equal("1.0.0", VersionPointer.Read(layout.CurrentPointer)!.Version);

        link.Snaps[0] = link.Snaps[0] with { Busy = false, At = DateTimeOffset.UtcNow };
        await engine.TickAsync();

        var ptr = VersionPointer.Read(layout.CurrentPointer)!;
        Assert.Equal(("1.1.0", "1.0.0"), (ptr.Version, ptr.Previous));
        Assert.Equal(1, procs.Started);
        Assert.Null(engine.State.Pending);
        Assert.Equal("probation", link.Last!.State);
        var saved = new StateStore(layout.StateFile).Load();
        Assert.Equal(("1.1.0", "1.1.0"), (saved.InstalledAgent, saved.Probation!.Version));
    }

    [Fact]
    public async Task A_deleted_pointer_is_rewritten_for_the_installed_version_within_a_tick()
    {
        var (engine, layout, _) = await Installed();
        File.Delete(layout.CurrentPointer);
        await engine.TickAsync();
        Assert.True(File.Exists(layout.CurrentPointer));
        Assert.Equal("1.1.0", VersionPointer.Read(layout.CurrentPointer)!.Version);
    }

    [Fact]
    public async Task A_deleted_version_folder_comes_back_from_its_package_and_when_that_is_lost_the_check_asks_afresh()
    {
        var (engine, layout, tx) = await Installed();
        Directory.Delete(layout.VersionDir("1.1.0"), true);
        await engine.TickAsync();
        Assert.True(File.Exists(layout.AgentExe("1.1.0")) && layout.HasMarker(layout.VersionDir("1.1.0")));
        Assert.Equal(("1.1.0", "1.1.0"), (VersionPointer.Read(layout.CurrentPointer)!.Version, engine.State.InstalledAgent));

        // Folder, cached package and download all gone: 1.0.0 runs meanwhile and the check fetches the release again.
        Directory.Delete(layout.VersionDir("1.1.0"), true);
        foreach (var zip in Directory.GetFiles(layout.CacheDir)) File.Delete(zip);
        tx.Gone = true;
        var checks = tx.Checks;
        await engine.TickAsync();
        Assert.Equal("1.0.0", VersionPointer.Read(layout.CurrentPointer)!.Version);
        Assert.Equal((checks + 1, null), (tx.Checks, tx.SentETag));
    }
}
