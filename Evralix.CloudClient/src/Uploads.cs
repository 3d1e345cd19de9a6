using System.Text.Json;
using System.Text.RegularExpressions;
using Evralix.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evralix.CloudClient;

/// <summary>
/// Drains the analysis windows (queue kind <c>analyze</c>) to the cloud. A refusal a retry cannot fix drops the window;
/// anything else waits for Retry-After or the queue's back-off.
/// </summary>
public sealed class AnalyzeUploader : BackgroundService
{
    public const string Kind = "analyze";
    private static readonly Regex PathRx = new(@"\$?\.?(?<p>[A-Za-z_]\w*(?:\[\d*\]|\.[A-Za-z_]\w*)+)|\$\.(?<p>[A-Za-z_]\w*)", RegexOptions.Compiled);

    private readonly CloudApi _api;
    private readonly IBatchUploadQueue _queue;
    private readonly DeviceIdentity _id;
    private readonly CloudOptions _o;
    private readonly ILogger<AnalyzeUploader> _log;
    private readonly SemaphoreSlim _signal = new(0, int.MaxValue);

    public AnalyzeUploader(CloudApi api, IBatchUploadQueue queue, DeviceIdentity id, CloudOptions o, ILogger<AnalyzeUploader> log)
    {
        _api = api; _queue = queue; _id = id; _o = o; _log = log;
        queue.BatchChanged += () => _signal.Release();
    }

    /// <summary>The field path named in a refusal (<c>lines[].text</c>), never the message around it.</summary>
    public static string? FieldPath(string? errorMessage) =>
        errorMessage is not null && PathRx.Match(errorMessage) is { Success: true } m ? Regex.Replace(m.Groups["p"].Value, @"\[\d+\]", "[]") : null;

    public async Task<bool> UploadOneAsync(CancellationToken ct)
    {
        if (!_id.IsPaired || _api.Status.AuthorityRevoked) return false;
        if (_queue.PeekDueBatch(Kind, _o.Clock()) is not { } batch) return false;
        var r = await _api.PostAnalyzeAsync(batch.PayloadJson, ct);
        if (r.Ok || r.Status is 400 or 404 or 413 or 422)
        {
            if (!r.Ok) _log.LogWarning("Analysis window refused (HTTP {Status} {Code} {Path}); dropped", r.Status, r.ErrorCode, FieldPath(r.ErrorMessage));
            _queue.CompleteBatch(Kind, batch.WindowId);
            return true;
        }
        _queue.FailBatch(Kind, batch.WindowId, r.RetryAfter);
        return false;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                bool handled = false;
                try { handled = await UploadOneAsync(ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { _log.LogWarning(ex, "Analysis upload error ({Type})", ex.GetType().Name); }
                if (!handled) await _signal.WaitAsync(TimeSpan.FromSeconds(10), ct);
            }
        }
        catch (OperationCanceledException) { }
    }
}

/// <summary>Sends one event to the cloud right away, within a time limit (e.g. "uninstall").</summary>
public sealed class EventReporter
{
    private readonly CloudApi _api;
    private readonly DeviceIdentity _id;

    public EventReporter(CloudApi api, DeviceIdentity id) { _api = api; _id = id; }

    public async Task SendNowAsync(string type, string detail, TimeSpan timeout)
    {
        if (!_id.IsPaired) return;
        using var cts = new CancellationTokenSource(timeout);
        try { await _api.PostEventResultAsync(type, detail, cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }
}

/// <summary>What app discovery shared, so the child can see it.</summary>
public interface IDiscoveryLog
{
    bool Active { get; }
    IEnumerable<SentSighting> Recent { get; }
    void NoteSent(IEnumerable<string> processes, DateTimeOffset now);
}

/// <summary>The last app names sent by discovery, kept in <c>discovery-log.json</c>.</summary>
public sealed class DiscoveryLog : IDiscoveryLog
{
    public const int Keep = 50;
    private readonly ConfigProvider _cfg;
    private readonly string _path;
    private readonly List<SentSighting> _items;

    public DiscoveryLog(ConfigProvider cfg, CloudOptions o)
    {
        _cfg = cfg;
        _path = Path.Combine(o.DataDirectory, "discovery-log.json");
        try { _items = File.Exists(_path) ? JsonSerializer.Deserialize<List<SentSighting>>(File.ReadAllText(_path), EvralixJson.Options) ?? [] : []; }
        catch (Exception) { _items = []; }
    }

    public bool Active => _cfg.Current.Discovery.Enabled;
    public IEnumerable<SentSighting> Recent { get { lock (_items) return _items.ToList(); } }

    public void NoteSent(IEnumerable<string> processes, DateTimeOffset now)
    {
        lock (_items)
        {
            foreach (var p in processes) { _items.RemoveAll(s => s.Process == p); _items.Add(new SentSighting(p, now)); }
            if (_items.Count > Keep) _items.RemoveRange(0, _items.Count - Keep);
            try { File.WriteAllText(_path, JsonSerializer.Serialize(_items, EvralixJson.Options)); } catch (IOException) { }
        }
    }
}
