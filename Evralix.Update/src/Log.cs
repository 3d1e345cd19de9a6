/*
 * Provides three IUpdateLog sinks: one discards messages, one keeps level-prefixed lines in a
 * locked in-memory list for tests to inspect, and one appends timestamped lines to a file per UTC
 * day. Each sink tags lines I, W or E. The file sink catches exceptions from directory creation,
 * writing and pruning, so logging never throws into the update.
 */
using System.Text;

namespace Evralix.Update;

/// <summary>แสดงผล null — ใช้เมื่อ caller ไม่อยาก log</summary>
public sealed class NullLog : IUpdateLog
{
    public static readonly NullLog Instance = new();
    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message, Exception? ex = null) { }
}

/// <summary>เก็บใน memory (test ที่ต้องตรวจ "ใครบ่นว่าอะไร")</summary>
public sealed class MemoryLog : IUpdateLog
{
    private readonly List<string> _lines = [];
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads keep
    /// adding.
    /// </summary>
    public IReadOnlyList<string> Lines { get { lock (_lines) return _lines.ToList(); } }
    private void Add(string l) { lock (_lines) _lines.Add(l); }
    public void Info(string message) => Add("I " + message);
    public void Warn(string message) => Add("W " + message);
    public void Error(string message, Exception? ex = null)
        => Add("E " + message + (ex == null ? "" : " " + ex.GetType().Name));
    /// <summary>
    /// Ordinal substring match against each stored line, including its level prefix.
    /// </summary>
    public bool Contains(string needle)
        => Lines.Any(l => l.Contains(needle, StringComparison.Ordinal));
}

/// <summary>
/// เขียนลงไฟล์รายวันใต้ dir ที่กำหนด — append ทุกครั้งที่เขียน โดยไม่ batch
///
/// best-effort: write ที่ error → swallow; log อย่าทำ update fail
/// </summary>
public sealed class FileUpdateLog : IUpdateLog
{
    private readonly string _dir;
    private readonly object _gate = new();

    public FileUpdateLog(string dir)
    {
        _dir = dir;
        try { Directory.CreateDirectory(dir); } catch { }
    }

    private void Write(string level, string message)
    {
        try
        {
            lock (_gate)
            {
                // The file name carries the UTC date, so each UTC day starts a new file.
                var path = Path.Combine(_dir, $"updater-{DateTime.UtcNow:yyyyMMdd}.log");
                File.AppendAllText(path,
                    $"{DateTime.UtcNow:O} {level} {message}{Environment.NewLine}",
                    Encoding.UTF8);
                // Pruning runs only when a write lands in the first two seconds of an hour; if
                // nothing is logged then, old files stay.
                if (DateTime.UtcNow.Minute == 0 && DateTime.UtcNow.Second < 2)
                {
                    Prune();
                }
            }
        }
        catch (Exception) { /* swallow — log อย่าเด้ง update */ }
    }

    /// <summary>ตัดไฟล์เก่ากว่า 7 วัน — กันไม่ให้ log โตแบบ unbounded</summary>
    private void Prune()
    {
        try
        {
            foreach (var f in Directory.GetFiles(_dir, "updater-*.log"))
            {
                // Goes by last-write time, so a file appended within seven days is kept whatever
                // date its name holds.
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-7))
                    File.Delete(f);
            }
        }
        catch (Exception) { }
    }

    public void Info(string message)   => Write("I", message);
    public void Warn(string message)   => Write("W", message);
    public void Error(string message, Exception? ex = null)
        => Write("E", message + (ex == null ? "" : $" ({ex.GetType().Name}: {Scrub(ex.Message)})"));

    /// <summary>
    /// Cuts the exception message to its first 200 characters; shorter ones pass unchanged.
    /// </summary>
    private static string Scrub(string s) => s.Length <= 200 ? s : s[..200];
}
