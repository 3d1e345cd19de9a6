using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Evralix.Core;

namespace Evralix.App;

/// <summary>
/// Local, content-free operating log. Never transmitted to the cloud; this writer scrubs
/// anything token-shaped that slips through. Best-effort by design — a logging fault must never
/// take the agent down, so write/rotate failures are swallowed.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    // daily file capped at ~5 MB; after that we stop writing and record one marker (never an unbounded disk fill)
    private const long MaxFileBytes = 5 * 1024 * 1024;

    // long opaque runs (64-hex device tokens) and labelled secrets; the regex catches the common case
    private static readonly Regex Secrets = new(@"(?i)(bearer\s+)[A-Za-z0-9._\-]+|\b[A-Za-z0-9_\-]{32,}\b|(token|secret|pin)\s*[=:]\s*\S+", RegexOptions.Compiled);

    private readonly string _dir;
    private readonly LogLevel _min;
    private StreamWriter? _writer;
    private bool _truncated;
    private readonly object _gate = new();
    private string _currentDay = "";

    public FileLoggerProvider(string? dir = null, LogLevel? min = null)
    {
        _dir = dir ?? EvralixPaths.LogsDir;
        // EVRALIX_LOG=debug, in any case, lowers the floor to Debug; any other value keeps
        // Information.
        _min = min ?? (string.Equals(Environment.GetEnvironmentVariable("EVRALIX_LOG"), "debug", StringComparison.OrdinalIgnoreCase) ? LogLevel.Debug : LogLevel.Information);
        Directory.CreateDirectory(_dir);
        Cleanup();
    }

    public ILogger CreateLogger(string categoryName) => new FileLog(this, categoryName);

    /// <summary>Scrubs anything token-shaped; used directly by the unit tests and by Write.</summary>
    public static string Scrub(string s) => Secrets.Replace(s, m => m.Groups[1].Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value + "[redacted]" : "[redacted]");

    internal void Write(LogLevel level, string category, string message, Exception? ex)
    {
        if (level < _min) return;
        var sb = new StringBuilder();
        sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [")
          .Append(level switch { LogLevel.Trace => "TRC", LogLevel.Debug => "DBG", LogLevel.Information => "INF", LogLevel.Warning => "WRN", LogLevel.Error => "ERR", _ => "CRT" })
          .Append("] ").Append(category.Split('.').Last()).Append(": ").Append(Scrub(message));
        // Only the exception type name and the scrubbed stack trace are written, never the
        // exception message.
        if (ex != null) sb.Append(" | ").Append(ex.GetType().Name).Append(Environment.NewLine).Append(Scrub(ex.StackTrace ?? ""));
        lock (_gate)
        {
            try
            {
                var day = DateTime.Now.ToString("yyyyMMdd");
                // The local date picks the file, and a new day resets the marker flag and prunes
                // old files.
                if (_writer == null || day != _currentDay)
                {
                    _writer?.Dispose();
                    // Append keeps entries across restarts, ReadWrite sharing lets the file be
                    // read while open, and omitting the BOM means reopening never puts one
                    // mid-file.
                    _writer = new StreamWriter(new FileStream(Path.Combine(_dir, $"evralix-{day}.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
                    _currentDay = day;
                    _truncated = false;
                    Cleanup();
                }
                // The size is checked before writing, so a file can pass the cap by one entry plus
                // the marker. The flag starts false in each process, so appending to an oversized
                // file adds one more marker.
                if (_writer.BaseStream.Length > MaxFileBytes)
                {
                    if (!_truncated)
                    {
                        _writer.WriteLine("... log file size limit reached ...");
                        _truncated = true;
                    }
                    return;
                }
                _writer.WriteLine(sb.ToString());
            }
            catch (IOException) { /* best-effort: disk trouble must not take the agent down */ }
            catch (UnauthorizedAccessException) { /* best-effort: access/lock changes must not take the agent down */ }
        }
    }

    private void Cleanup() // keep 7 newest daily files
    {
        try
        {
            // File names embed yyyyMMdd, so descending name order is newest first. One undeletable
            // file does not stop the rest from being deleted.
            foreach (var f in new DirectoryInfo(_dir).GetFiles("evralix-*.log").OrderByDescending(f => f.Name).Skip(7))
                try { f.Delete(); } catch { }
        }
        catch { }
    }

    public void Dispose()
    {
        lock (_gate) { _writer?.Dispose(); _writer = null; }
    }

    private sealed class FileLog : ILogger
    {
        private readonly FileLoggerProvider _p;
        private readonly string _cat;
        public FileLog(FileLoggerProvider p, string cat) { _p = p; _cat = cat; }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel l) => l >= _p._min && l != LogLevel.None;
        public void Log<TState>(LogLevel l, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> f)
        {
            if (!IsEnabled(l)) return;
            _p.Write(l, _cat, f(state, ex), ex);
        }
    }
}
