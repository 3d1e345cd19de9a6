// Stand-in for the cloud service and the update service (none can be had here): one small HTTP server on 127.0.0.1
// that serves the paths the agent's CloudApi (Evralix.CloudClient) and the updater's transport (Evralix.Update) call, with its state in memory,
// plus plain admin calls (admin/...) for tests and tries. Start: mono StandInServer.exe [port] (or EVRALIX_STANDIN_PORT).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Evralix.StandIn;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<Func<Call, bool>> _routes = new();
    private readonly Dictionary<string, (int Count, int Seconds)> _throttle = new();

    public StandInServer(int port)
    {
        Port = port;
        _listener.Prefixes.Add(BaseUrl);
        Cloud = new Cloud(this);
        _routes.Add(Throttle);
        _routes.Add(Cloud.Handle);
        _routes.Add(new Update(this).Handle);
    }

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/";
    public Cloud Cloud { get; }

    public static int Main(string[] args)
    {
        int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p
            : int.TryParse(Environment.GetEnvironmentVariable("EVRALIX_STANDIN_PORT"), out p) ? p : 5080;
        using var server = new StandInServer(port).Start();
        Console.WriteLine("Stand-in service listening on " + server.BaseUrl);
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
        return 0;
    }

    public StandInServer Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => Serve(new Call(ctx)));
            }
        });
        return this;
    }

    public void Dispose() { try { _listener.Close(); } catch (Exception) { } }

    private void Serve(Call call)
    {
        try { if (!_routes.Any(r => r(call))) call.Error(404, "not_found"); }
        catch (Exception ex) { call.Error(500, "server_error", ex.Message); }
    }

    /// <summary>POST admin/throttle {path, seconds, count}: the next <c>count</c> calls to <c>path</c> get 429 with Retry-After.</summary>
    private bool Throttle(Call c)
    {
        lock (_throttle)
        {
            if (c.Is("POST", "admin/throttle"))
            {
                _throttle[(string)c.Body!["path"]!] = ((int?)c.Body["count"] ?? 1, (int?)c.Body["seconds"] ?? 30);
                c.Reply(200, new JsonObject { ["ok"] = true });
                return true;
            }
            if (!_throttle.TryGetValue(c.Path, out var t) || t.Count <= 0) return false;
            _throttle[c.Path] = (t.Count - 1, t.Seconds);
            c.Error(429, "rate_limited", retryAfter: t.Seconds);
            return true;
        }
    }
}

/// <summary>One request: method, path without slashes, body text and JSON, and the reply helpers.</summary>
public sealed class Call
{
    private readonly HttpListenerContext _ctx;

    public Call(HttpListenerContext ctx)
    {
        _ctx = ctx;
        Method = ctx.Request.HttpMethod;
        Path = ctx.Request.Url.AbsolutePath.Trim('/');
        using var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        Text = r.ReadToEnd();
        try { Body = Text.Length > 0 ? JsonNode.Parse(Text) : null; } catch (Exception) { Body = null; }
    }

    public string Method { get; }
    public string Path { get; }
    public string Text { get; }
    public JsonNode? Body { get; }
    public HttpListenerRequest Request => _ctx.Request;
    public HttpListenerResponse Response => _ctx.Response;
    public string? Query(string name) => _ctx.Request.QueryString[name];
    public string? Header(string name) => _ctx.Request.Headers[name];
    public string? Bearer => Header("Authorization") is { } a && a.StartsWith("Bearer ") ? a.Substring(7) : null;

    public bool Is(string method, string path) => Method == method && Path == path;

    public void Reply(int status, JsonNode? body = null, string? etag = null, int? retryAfter = null) =>
        Send(status, body is null ? [] : Encoding.UTF8.GetBytes(body.ToJsonString()), "application/json", etag, retryAfter);

    public void Error(int status, string code, string? message = null, int? retryAfter = null) =>
        Reply(status, new JsonObject { ["error"] = code, ["message"] = message ?? code }, retryAfter: retryAfter);

    public void Send(int status, byte[] data, string contentType, string? etag = null, int? retryAfter = null)
    {
        var res = _ctx.Response;
        res.StatusCode = status;
        res.ContentType = contentType;
        if (etag is not null) res.AddHeader("ETag", etag);
        if (retryAfter is { } s) res.AddHeader("Retry-After", s.ToString());
        res.ContentLength64 = data.Length;
        if (data.Length > 0) res.OutputStream.Write(data, 0, data.Length);
        res.Close();
    }
}
