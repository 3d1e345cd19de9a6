using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evralix.CloudClient;
using Evralix.StandIn;
using Xunit;

namespace Evralix.Tests.Cloud;

/// <summary>The stand-in cloud on a free 127.0.0.1 port, a fresh data folder, and the client objects over them.</summary>
internal sealed class CloudEnv : IDisposable
{
    public readonly StandInServer Server;
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "evx-cloud-" + Guid.NewGuid().ToString("N"));
    public DateTimeOffset Now = DateTimeOffset.UtcNow;
    public readonly CloudOptions O;
    public readonly DeviceIdentity Id;
    public readonly CloudStatus Status;
    public readonly ConfigProvider Cfg;
    public readonly CloudApi Api;

    /// <summary>A free loopback port for a test listener.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public CloudEnv()
    {
        Server = new StandInServer(FreePort()).Start();
        Directory.CreateDirectory(Dir);
        O = new CloudOptions { BaseUrl = Server.BaseUrl, DataDirectory = Dir, Clock = () => Now };
        Id = new DeviceIdentity(O);
        Status = new CloudStatus(O);
        Cfg = new ConfigProvider(O);
        Api = new CloudApi(O, Id, Status, Cfg);
    }

    public JsonNode Admin(string path, object? body = null)
    {
        using var web = new WebClient { Encoding = Encoding.UTF8 };
        return JsonNode.Parse(body is null ? web.DownloadString(Server.BaseUrl + path)
            : web.UploadString(Server.BaseUrl + path, JsonSerializer.Serialize(body)))!;
    }

    public JsonNode Config(object patch) => Admin("admin/config", new { config = patch });

    public async Task PairAsync(string mode = "guardian")
    {
        var code = (string)Admin("admin/code", new { mode })["code"]!;
        Assert.True((await Api.PairAsync(code)).Ok);
    }

    public JsonArray Received(string kind) => Admin("admin/received")["received"]?[kind] as JsonArray ?? new JsonArray();

    public void Dispose()
    {
        Server.Dispose();
        try { Directory.Delete(Dir, true); } catch (Exception) { }
    }
}
