using System.Net.Http;
using System.Security.Cryptography;
using Evralix.Core;
using Microsoft.Extensions.Logging;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace Evralix.Audio;

/// <summary>A speech-to-text engine over 16 kHz mono PCM.</summary>
public interface ISpeechToText
{
    string ModelId { get; }
    /// <summary>Loads the model, fetching it when missing; false while no model can be had.</summary>
    Task<bool> LoadAsync(CancellationToken ct);
    Task<string> TranscribeAsync(ReadOnlyMemory<float> pcm16k, CancellationToken ct);
}

/// <summary>One recognised stretch of a segment: offsets into the segment, text and the engine's confidence.</summary>
public sealed record SpeechPiece(TimeSpan Start, TimeSpan End, string Text, float Probability, float NoSpeechProbability);

/// <summary>The transcriber with timing and confidence per recognised stretch.</summary>
public interface IRichSpeechToText : ISpeechToText
{
    Task<IReadOnlyList<SpeechPiece>> TranscribeRichAsync(ReadOnlyMemory<float> pcm16k, CancellationToken ct);
}

/// <summary>A hash-pinned Whisper (ggml) model file; the SHA-1 values are the ones the model publisher lists.</summary>
public sealed record WhisperModelSpec(string Id, string Sha1)
{
    public static readonly WhisperModelSpec TinyEn = new("tiny.en", "c78c86eb1a8faa21b369bcd33207cc90d64ae9df");
    public static readonly WhisperModelSpec Tiny = new("tiny", "bd577a113a864445d4c299885e0cb97d4ba92b5f");
    public static readonly WhisperModelSpec BaseEn = new("base.en", "137c40403d78fd54d454da0f9bd998f78703390c");
    public static readonly WhisperModelSpec Base = new("base", "465707469ff3a37a2b9b8d8f89f2f99de7299dac");
    public static readonly WhisperModelSpec SmallEn = new("small.en", "db8a495a91d927739e50b3fc1cc4c6b8f6c2d022");
    public static readonly WhisperModelSpec Small = new("small", "55356645c2b361a969dfd0ef2c5a50d530afd8d5");
    private static readonly WhisperModelSpec[] All = [TinyEn, Tiny, BaseEn, Base, SmallEn, Small];

    public string FileName => "ggml-" + Id + ".bin";
    public string Language => Id.EndsWith(".en", StringComparison.Ordinal) ? "en" : "auto";

    public static WhisperModelSpec? ById(string? id) =>
        All.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Which native Whisper runtime to load.</summary>
public enum WhisperRuntimePreference { Auto, Cpu, Gpu }

public sealed class WhisperOptions
{
    public WhisperModelSpec Model { get; set; } = WhisperModelSpec.BaseEn;
    public WhisperRuntimePreference Runtime { get; set; }

    /// <summary>EVRALIX_WHISPER_RUNTIME (auto, cpu or gpu), default auto.</summary>
    public static WhisperRuntimePreference RuntimeFromEnvironment() =>
        Enum.TryParse<WhisperRuntimePreference>(Environment.GetEnvironmentVariable("EVRALIX_WHISPER_RUNTIME"), true, out var r)
            ? r : WhisperRuntimePreference.Auto;
}

/// <summary>
/// Keeps Whisper models under the models folder: a model missing there is fetched from the service's download
/// area and kept only when its hash matches.
/// </summary>
public sealed class WhisperModelManager
{
    private readonly ILogger<WhisperModelManager>? _log;

    public WhisperModelManager(ILogger<WhisperModelManager>? log = null) => _log = log;

    public static string Dir => Path.Combine(EvralixPaths.ModelsDir, "whisper");
    public static string BaseUrl => (TestHooks.Env("EVRALIX_API_BASE") ?? "https://service.example").TrimEnd('/') + "/download/models/";

    /// <summary>The verified model's path, or null when it can't be had (logged).</summary>
    public async Task<string?> EnsureAsync(WhisperModelSpec m, CancellationToken ct)
    {
        var path = Path.Combine(Dir, m.FileName);
        var part = path + ".part";
        try
        {
            if (File.Exists(path) && Verify(path, m.Sha1)) return path;
            _log?.LogInformation("Downloading Whisper model {Model}", m.Id);
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            using (var resp = await http.GetAsync(BaseUrl + m.FileName, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var dst = File.Create(part);
                await src.CopyToAsync(dst, 81920, ct).ConfigureAwait(false);
            }
            if (!Verify(part, m.Sha1)) throw new InvalidDataException("SHA-1 mismatch for " + m.FileName);
            File.Delete(path);
            File.Move(part, path);
            return path;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            try { File.Delete(part); } catch { /* ignore */ }
            _log?.LogWarning("Whisper model {Model} unavailable: {Error}", m.Id, ex.Message);
            return null;
        }
    }

    public static bool Verify(string path, string sha1)
    {
        using var fs = File.OpenRead(path);
        using var h = SHA1.Create();
        return Convert.ToHexString(h.ComputeHash(fs)).Equals(sha1, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Local transcription through whisper.cpp; one segment at a time.</summary>
public sealed class WhisperSpeechToText : IRichSpeechToText, IDisposable
{
    private readonly WhisperModelManager _models;
    private readonly WhisperOptions _o;
    private readonly ILogger<WhisperSpeechToText> _log;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private WhisperFactory? _factory;
    private WhisperProcessor? _proc;

    public WhisperSpeechToText(WhisperModelManager models, WhisperOptions options, ILogger<WhisperSpeechToText> log)
    { _models = models; _o = options; _log = log; }

    public string ModelId => _o.Model.Id;

    public async Task<bool> LoadAsync(CancellationToken ct)
    {
        if (_proc != null) return true;
        var path = await _models.EnsureAsync(_o.Model, ct).ConfigureAwait(false);
        if (path == null) return false;
        try
        {
            if (_o.Runtime == WhisperRuntimePreference.Cpu) RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx];
            if (_o.Runtime == WhisperRuntimePreference.Gpu)
                RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.Cuda, RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx];
            _factory = WhisperFactory.FromPath(path);
            _proc = _factory.CreateBuilder().WithLanguage(_o.Model.Language).WithProbabilities().Build();
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning("Whisper model {Model} failed to load: {Error}", ModelId, ex.Message);
            _factory?.Dispose(); _factory = null;
            return false;
        }
    }

    public async Task<IReadOnlyList<SpeechPiece>> TranscribeRichAsync(ReadOnlyMemory<float> pcm16k, CancellationToken ct)
    {
        var list = new List<SpeechPiece>();
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await foreach (var s in _proc!.ProcessAsync(pcm16k, ct).ConfigureAwait(false))
                list.Add(new SpeechPiece(s.Start, s.End, s.Text.Trim(), s.Probability, s.NoSpeechProbability));
        }
        finally { _lock.Release(); }
        return list;
    }

    public async Task<string> TranscribeAsync(ReadOnlyMemory<float> pcm16k, CancellationToken ct) =>
        string.Join(" ", (await TranscribeRichAsync(pcm16k, ct).ConfigureAwait(false)).Select(p => p.Text));

    public void Dispose() { _proc?.Dispose(); _factory?.Dispose(); }
}
