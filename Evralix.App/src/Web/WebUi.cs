using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Evralix.Core;
using Microsoft.Web.WebView2.Core;

namespace Evralix.App.Web;

/// <summary>The Edge WebView2 UI surface, process-wide.</summary>
public static class WebUi
{
    public const string Host = "app.evralix.example";

    public const string Origin = "https://" + Host;

    public const string EvidenceHost = "evidence.evralix.example";

    public const string EvidenceOrigin = "https://" + EvidenceHost;

    /// <summary>Set when the embedded UI broke once; every later launch goes straight to the
    /// classic window instead of trying WebView2 again.</summary>
    private static volatile string? _broken;

    /// <summary>The availability check runs off disk plus native probes — never re-run it on
    /// every window opening, only when the folder changes.</summary>
    private static readonly object Gate = new();

    private static WebUiStatus? _cached;

    /// <summary>
    /// Count of windows constructed and not yet closed. Profile cleanup keys off it so it never
    /// deletes while a browser is using the folder.
    /// </summary>
    private static int _open;

    /// <summary>Number of UI windows open right now.</summary>
    public static int OpenWindows => Volatile.Read(ref _open);

    internal static void Opened() => Interlocked.Increment(ref _open);

    internal static int Closed() => Interlocked.Decrement(ref _open);

    public static void MarkBroken(string reason)
    {
        _broken = reason;
        // Telemetry failure is swallowed so marking a window broken can never throw out of a
        // failure path.
        try { Telemetry.Warn("webview2", "ui_failed_classic_fallback", reason); } catch { }
    }

    public static string? BrokenReason => _broken;

    /// <summary>Test code can drive both outcomes through the live code path: clear the cache
    /// to re-read the runtime, set a reason to exercise a failure.</summary>
    public static void ResetForTests()
    {
        _broken = null;
        lock (Gate) _cached = null;
    }

    public static bool Disabled =>
        global::Evralix.Core.TestHooks.Env("EVRALIX_NO_WEB_UI") == "1";

    /// <summary>Whether the embedded UI can run here, and which version provides it. Never
    /// throws: every "no" comes with a human-readable reason.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static WebUiStatus Check(string? folder = null)
    {
        folder ??= UiAssets.Folder();

        if (Disabled) return WebUiStatus.No("switched off (EVRALIX_NO_WEB_UI)", folder);
        // This is checked before the cache, so a failure recorded later overrides an earlier
        // cached "ok".
        if (_broken is { } prior) return WebUiStatus.No("failed earlier: " + prior, folder);

        lock (Gate)
        {
            // The match is case-insensitive because the key is a Windows path. A different folder
            // re-runs both the asset check and the runtime check.
            if (_cached is { } cached && string.Equals(cached.Folder, folder, StringComparison.OrdinalIgnoreCase))
                return cached;

            // Asset problems are reported and cached before the runtime is ever probed.
            var asset = UiAssets.Verify(folder);
            if (asset != null)
                return _cached = WebUiStatus.No(asset, folder);
            try
            {
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                WebUiStatus status = string.IsNullOrEmpty(version)
                    ? WebUiStatus.No("WebView2 runtime not installed", folder)
                    : new WebUiStatus(true, "ok", version, folder);
                _cached = status;
                return status;
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Every outcome, including exceptions, is cached for this folder, so Check never
                // throws.
                return _cached = WebUiStatus.No("WebView2 runtime not installed", folder);
            }
            catch (Exception ex)
            {
                return _cached = WebUiStatus.No(
                    $"WebView2 runtime check failed ({ex.GetType().Name})", folder);
            }
        }
    }

    /// <summary>The profile directory WebView2 uses for its browser processes and cache.</summary>
    public static string UserDataFolder => Path.Combine(EvralixPaths.DataDir, "webview2");

    /// <summary>Content caches are rebuilt safely; session data lives in memory (private mode).
    /// Deletes the profile directory only while no window is open.</summary>
    public static void CleanupStale()
    {
        // Deleting while a window is open would pull the profile out from under its browser
        // processes.
        if (OpenWindows > 0) return;
        try { if (Directory.Exists(UserDataFolder)) Directory.Delete(UserDataFolder, recursive: true); }
        catch (Exception) { }
    }
}
