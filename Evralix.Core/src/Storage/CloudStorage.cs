using System.Text.Json;
using Evralix.Core;

namespace Evralix.Core
{
    /// <summary>The durable upload queue as the authority coordinator and the UI see it.</summary>
    public interface IUploadQueue
    {
        int Count { get; }
        void Clear();
    }

    /// <summary>One queued upload: its window id and the payload, stored verbatim.</summary>
    public sealed record UploadBatch(string WindowId, string PayloadJson);

    /// <summary>The per-kind view of the queue that an uploader drains.</summary>
    public interface IBatchUploadQueue
    {
        event Action? BatchChanged;
        UploadBatch? PeekDueBatch(string kind, DateTimeOffset now);
        void CompleteBatch(string kind, string windowId);
        void FailBatch(string kind, string windowId, TimeSpan? retryAfter);
    }
}

namespace Evralix.Storage
{
    /// <summary>Durable upload queue: one protected file of batches per kind, rewritten on each change.
    /// A failed batch waits for the server's Retry-After, else for a doubling back-off.</summary>
    public sealed class UploadQueue : IUploadQueue, IBatchUploadQueue
    {
        private sealed record Item(string Kind, string WindowId, string PayloadJson, long DueAt, int Attempts);

        private readonly string _path;
        private readonly Func<DateTimeOffset> _clock;
        private readonly object _gate = new();
        private List<Item> _items;

        public UploadQueue(string dataDir, Func<DateTimeOffset>? clock = null)
        {
            _path = Path.Combine(dataDir, "upload-queue.dat");
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
            _items = Read<List<Item>>(_path) ?? [];
        }

        public event Action? BatchChanged;
        public int Count { get { lock (_gate) return _items.Count; } }

        public void Enqueue(string kind, string windowId, string payloadJson)
        {
            lock (_gate)
            {
                _items.RemoveAll(i => i.Kind == kind && i.WindowId == windowId);
                _items.Add(new Item(kind, windowId, payloadJson, 0, 0));
                Save();
            }
            BatchChanged?.Invoke();
        }

        public void Clear() { lock (_gate) { _items.Clear(); Save(); } }

        public UploadBatch? PeekDueBatch(string kind, DateTimeOffset now)
        {
            lock (_gate)
                return _items.FirstOrDefault(i => i.Kind == kind && i.DueAt <= now.ToUnixTimeMilliseconds()) is { } i
                    ? new UploadBatch(i.WindowId, i.PayloadJson) : null;
        }

        public void CompleteBatch(string kind, string windowId)
        {
            lock (_gate) if (_items.RemoveAll(i => i.Kind == kind && i.WindowId == windowId) > 0) Save();
        }

        public void FailBatch(string kind, string windowId, TimeSpan? retryAfter)
        {
            lock (_gate)
            {
                var ix = _items.FindIndex(i => i.Kind == kind && i.WindowId == windowId);
                if (ix < 0) return;
                var it = _items[ix];
                var wait = retryAfter ?? TimeSpan.FromSeconds(Math.Min(1800, 30 * Math.Pow(2, it.Attempts)));
                _items[ix] = it with { DueAt = (_clock() + wait).ToUnixTimeMilliseconds(), Attempts = it.Attempts + 1 };
                Save();
            }
        }

        private void Save() => Write(_path, _items);

        internal static T? Read<T>(string path) where T : class
        {
            var raw = SecretProtector.ReadProtected(path);
            try { return raw is null ? null : JsonSerializer.Deserialize<T>(raw, EvralixJson.Options); }
            catch (JsonException) { return null; }
        }

        internal static void Write<T>(string path, T value)
        {
            try { SecretProtector.WriteProtected(path, JsonSerializer.SerializeToUtf8Bytes(value, EvralixJson.Options)); }
            catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The alerts received on this PC, kept encrypted for 30 days, with the evidence kept for them. The ids of the
    /// alerts removed here are kept as long, so that a later pull doesn't bring them back.</summary>
    public sealed class DeviceAlertStore
    {
        public static readonly TimeSpan Keep = TimeSpan.FromDays(30);
        private const string FileName = "alerts.dat", RemovedName = "alerts-removed.dat", EvidenceDir = "alert-evidence";

        private readonly string _path, _removedPath, _evidence;
        private readonly Func<DateTimeOffset> _clock;
        private readonly object _gate = new();
        private List<StoredAlert> _items;
        private readonly Dictionary<string, long> _removed;

        public DeviceAlertStore(string dataDir, Func<DateTimeOffset>? clock = null)
        {
            _path = Path.Combine(dataDir, FileName);
            _evidence = Path.Combine(dataDir, EvidenceDir);
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
            var cutoff = (Now - Keep).ToUnixTimeSeconds();
            var stored = UploadQueue.Read<List<StoredAlert>>(_path) ?? [];
            _items = stored.Where(a => a.ReceivedAt >= cutoff).ToList();
            foreach (var old in stored.Where(a => a.ReceivedAt < cutoff)) try { File.Delete(EvidencePath(old.Alert.Id)); } catch (Exception) { }
            _removedPath = Path.Combine(dataDir, RemovedName);
            _removed = (UploadQueue.Read<Dictionary<string, long>>(_removedPath) ?? []).Where(r => r.Value >= cutoff).ToDictionary(r => r.Key, r => r.Value);
        }

        public event Action? Changed;
        public DateTimeOffset Now => _clock();
        public int UnreadCount { get { lock (_gate) return _items.Count(a => a.State == "new"); } }

        public IReadOnlyList<StoredAlert> List() { lock (_gate) return _items.OrderByDescending(a => a.Alert.CreatedAt).ToList(); }

        public StoredAlert? Get(string id) { lock (_gate) return _items.FirstOrDefault(a => a.Alert.Id == id); }

        /// <summary>Stores an arriving alert; a known one takes the new content and keeps its local state.
        /// Returns the stored copy when the alert is new, else null; one removed here is not taken again.</summary>
        public StoredAlert? Upsert(DeviceAlert alert)
        {
            StoredAlert? added = null;
            lock (_gate)
            {
                if (_removed.ContainsKey(alert.Id)) return null;
                var ix = _items.FindIndex(a => a.Alert.Id == alert.Id);
                if (ix >= 0) _items[ix] = _items[ix] with { Alert = alert };
                else _items.Add(added = new StoredAlert { Alert = alert, ReceivedAt = Now.ToUnixTimeSeconds() });
                Save();
            }
            Changed?.Invoke();
            return added;
        }

        public void MarkSeen(string id) => Change(id, a => a.State == "new" ? a with { State = "seen" } : a);
        public bool Dismiss(string id) => Change(id, a => a with { State = "dismissed", DismissedAt = Now.ToUnixTimeSeconds() });
        public void MarkToastShown(string id) => Change(id, a => a with { ToastShown = true });
        public void MarkProminentShown(string id) => Change(id, a => a with { ProminentShown = true });

        public bool Delete(string id)
        {
            bool removed;
            lock (_gate) { removed = _items.RemoveAll(a => a.Alert.Id == id) > 0; if (removed) Save(); Forget([id]); }
            try { File.Delete(EvidencePath(id)); } catch (Exception) { }
            if (removed) Changed?.Invoke();
            return removed;
        }

        public int DeleteAll()
        {
            int n;
            lock (_gate) { n = _items.Count; var ids = _items.Select(a => a.Alert.Id).ToList(); _items.Clear(); WipeFiles(Path.GetDirectoryName(_path)!); Forget(ids); }
            Changed?.Invoke();
            return n;
        }

        public LocalEvidence? LoadEvidence(string id) => UploadQueue.Read<LocalEvidence>(EvidencePath(id));

        /// <summary>Keeps the frames and lines of an alert's window beside it, encrypted, and counts them in the stored alert.</summary>
        public StoredAlert? KeepEvidence(string id, LocalEvidence evidence)
        {
            if (evidence.Frames.Count + evidence.TextLines.Count == 0) return Get(id);
            Directory.CreateDirectory(_evidence);
            UploadQueue.Write(EvidencePath(id), evidence);
            Change(id, a => a with { Screenshots = evidence.Frames.Count, TextLines = evidence.TextLines.Count });
            return Get(id);
        }

        /// <summary>A reminder of the alert went out (at sign-in or later).</summary>
        public void MarkNudged(string id, DateTimeOffset at, bool signIn) =>
            Change(id, a => a with { Nudges = a.Nudges + 1, LastNudgeAt = at.ToUnixTimeSeconds(), NudgedSignIn = a.NudgedSignIn || signIn });

        public static void WipeFiles(string dataDir)
        {
            foreach (var f in new[] { FileName, RemovedName }) try { File.Delete(Path.Combine(dataDir, f)); } catch (Exception) { }
            try { if (Directory.Exists(Path.Combine(dataDir, EvidenceDir))) Directory.Delete(Path.Combine(dataDir, EvidenceDir), true); } catch (Exception) { }
        }

        private string EvidencePath(string id) =>
            Path.Combine(_evidence, string.Concat(id.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')) + ".dat");

        private bool Change(string id, Func<StoredAlert, StoredAlert> f)
        {
            lock (_gate)
            {
                var ix = _items.FindIndex(a => a.Alert.Id == id);
                if (ix < 0) return false;
                _items[ix] = f(_items[ix]);
                Save();
            }
            Changed?.Invoke();
            return true;
        }

        private void Save() => UploadQueue.Write(_path, _items);

        private void Forget(IReadOnlyCollection<string> ids)
        {
            if (ids.Count == 0) return;   // nothing removed: no file written
            foreach (var id in ids) _removed[id] = Now.ToUnixTimeSeconds();
            UploadQueue.Write(_removedPath, _removed);
        }
    }

    /// <summary>Removes what this PC keeps locally: the alerts and their evidence, and the captured frames.</summary>
    public sealed class LocalDataWiper
    {
        private readonly DeviceAlertStore _alerts;
        private readonly string _dataDir;

        public LocalDataWiper(DeviceAlertStore alerts, string dataDir) { _alerts = alerts; _dataDir = dataDir; }

        public void WipeAlerts() => _alerts.DeleteAll();

        public void WipeAll()
        {
            WipeAlerts();
            try { if (Directory.Exists(Path.Combine(_dataDir, "frames"))) Directory.Delete(Path.Combine(_dataDir, "frames"), true); }
            catch (Exception) { }
        }
    }
}
