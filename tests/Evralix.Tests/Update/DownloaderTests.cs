using System.Net;
using System.Net.Sockets;
using Evralix.Update;
using Xunit;

namespace Evralix.Tests.Update;

public class DownloaderTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Download_resumes_a_part_file_with_a_range_request(bool serverHonoursRange)
    {
        var body = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
        var pkg = new PackageRef("agent/evralix-1.1.0.zip", Fx.Sha(body), body.Length, body.Length);
        var layout = new InstallLayout(Path.Combine(Fx.TempDir(), "root"), Path.Combine(Fx.TempDir(), "data"));
        layout.EnsureDataDirs();
        File.WriteAllBytes(layout.DownloadPart(pkg.Sha256), body.Take(100_000).ToArray());

        var port = Cloud.CloudEnv.FreePort();
        var ranges = new List<string?>();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext cx;
                try { cx = await server.GetContextAsync(); } catch { return; }
                var range = cx.Request.Headers["Range"];
                ranges.Add(cx.Request.Url!.AbsolutePath + " " + range);
                long from = serverHonoursRange && range is not null ? long.Parse(range.Substring(6).TrimEnd('-')) : 0;
                if (from > 0)
                {
                    cx.Response.StatusCode = 206;
                    cx.Response.AddHeader("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}");
                }
                cx.Response.ContentLength64 = body.Length - from;
                await cx.Response.OutputStream.WriteAsync(body, (int)from, (int)(body.Length - from));
                cx.Response.Close();
            }
        });
        using var http = new HttpTransport(new Uri($"http://127.0.0.1:{port}/"), "1.0.0");

        var outcome = await new Downloader(http, layout, new SystemClock(), NullLog.Instance)
            .DownloadAsync(pkg, () => DownloadBudget.Unlimited, CancellationToken.None);

        Assert.Equal(DownloadStatus.Completed, outcome.Status);
        Assert.Equal(layout.CachedPackage(pkg.Sha256), outcome.FilePath);
        Assert.Equal(body, File.ReadAllBytes(outcome.FilePath!));
        Assert.False(File.Exists(layout.DownloadPart(pkg.Sha256)));
        Assert.Equal(new[] { "/download/agent/evralix-1.1.0.zip bytes=100000-" }, ranges);
    }

    [Fact]
    public async Task Download_pauses_when_the_budget_says_so()
    {
        var layout = new InstallLayout(Path.Combine(Fx.TempDir(), "root"), Path.Combine(Fx.TempDir(), "data"));
        var pkg = new PackageRef("agent/x.zip", new string('a', 64), 10, 10);

        var outcome = await new Downloader(null!, layout, new SystemClock(), NullLog.Instance)
            .DownloadAsync(pkg, () => new DownloadBudget(BudgetKind.Pause, 0, "metered"), CancellationToken.None);

        Assert.Equal(DownloadStatus.Paused, outcome.Status);
    }
}
