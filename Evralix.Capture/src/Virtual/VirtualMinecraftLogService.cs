using Microsoft.Extensions.Hosting;

namespace Evralix.Capture.Virtual;

/// <summary>
/// Drives the Minecraft log in test mode: the tailer runs on the virtual clock and is fed the recording's
/// log lines as the clock reaches them.
/// </summary>
public sealed class VirtualMinecraftLogService : BackgroundService
{
    private readonly VirtualDesktopHost _host;
    private readonly MinecraftLogTailer _tailer;
    private readonly VirtualMinecraftLog _log;
    public bool Any => _log.Any;

    public VirtualMinecraftLogService(VirtualDesktopHost host, MinecraftLogTailer tailer)
    {
        _host = host;
        _tailer = tailer;
        _log = new(host.Desktop.Dir);
        // Set before any line is ingested, so the tailer's clock is virtual from the start.
        _tailer.UseVirtualSource(() => host.Clock.Now);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // With no log lines the service ends at once.
        if (!_log.Any) return;
        while (!ct.IsCancellationRequested)
        {
            // Polled every 100 ms, so delivery can lag the clock slightly, but each line keeps its
            // recorded timestamp.
            _log.Pump(_host.Clock.ElapsedMs, _host.Clock.Origin, _tailer);
            try { await Task.Delay(100, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        }
    }
}
