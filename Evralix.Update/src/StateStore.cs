using System.Security.Cryptography;
using System.Text.Json;

namespace Evralix.Update;

/// <summary>
/// Durable updater state. Writes are atomic via <see cref="AtomicFile"/>, so an interrupted write
/// leaves either the old or the new generation, and a missing/corrupt file degrades to a fresh state.
/// </summary>
public sealed class StateStore
{
    private readonly string _path;
    private readonly IFaults _faults;
    private readonly IUpdateLog _log;

    public StateStore(string path, IFaults? faults = null, IUpdateLog? log = null)
    {
        _path = path;
        _faults = faults ?? NoFaults.Instance;
        _log = log ?? NullLog.Instance;
    }

    /// <summary>Loads the state, falling back to <c>.bak</c>, then to a fresh state.</summary>
    public UpdateState Load()
    {
        var text = AtomicFile.ReadWithBackup(_path, t =>
        {
            try
            {
                var s = JsonSerializer.Deserialize(t, StateJsonContext.Default.UpdateState);
                // Any schema other than 1 is rejected here, so the reader falls back to .bak.
                return s != null && s.Schema == 1;
            }
            catch (JsonException) { return false; }
        });
        // The second deserialize cannot return null: the validator already accepted this text.
        var st = text == null
            ? new UpdateState()
            : JsonSerializer.Deserialize(text, StateJsonContext.Default.UpdateState)!;
        // Warns only when a file existed but neither generation validated; a first run stays
        // silent.
        if (text == null && (File.Exists(_path) || File.Exists(_path + ".bak")))
            _log.Warn("state file unreadable; starting from a fresh state");
        // 16 random bytes give a 32-character id; it persists only once Save runs.
        if (string.IsNullOrEmpty(st.InstallId))
            st.InstallId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        return st;
    }

    /// <summary>Persists the state atomically (old generation kept as <c>.bak</c>).</summary>
    public void Save(UpdateState st)
    {
        _faults.At("state.save");
        AtomicFile.Write(_path, JsonSerializer.Serialize(st, StateJsonContext.Default.UpdateState), _faults);
    }
}
