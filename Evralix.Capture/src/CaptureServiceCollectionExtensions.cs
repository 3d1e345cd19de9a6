using Evralix.Capture.Profiles;
using Evralix.Capture.Rolling;
using Evralix.Capture.Screen;
using Evralix.Capture.Virtual;
using Evralix.Capture.Web;
using Evralix.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Evralix.Capture;

/// <summary>The capture module's services; the app's OptionalModules finds <see cref="AddEvralixCapture"/> by name.</summary>
public static class CaptureServiceCollectionExtensions
{
    /// <summary>
    /// Profiles, the app classifier, screen availability, the foreground tracker, the browser site lookup (process, title →
    /// host), the rolling frame buffer and the capture loop (a hosted service; its options bind from the "Capture" configuration section). In test mode with a recorded
    /// desktop (<see cref="VirtualDesktopHost.TryActivate"/>) the recording stands in for the foreground window,
    /// engagement, typing, process metadata and the game log, and its clock is the one virtual clock.
    /// </summary>
    public static IServiceCollection AddEvralixCapture(this IServiceCollection services)
    {
        var host = VirtualDesktopHost.Current ?? VirtualDesktopHost.TryActivate();
        services.AddSingleton(sp =>
        {
            var store = new ProfileStore { Inclusion = sp.GetService<IAppInclusion>() };
            host?.ConfigureProfiles(store);
            return store;
        });
        services.AddSingleton<IProfileStore>(sp => sp.GetRequiredService<ProfileStore>());
        services.AddSingleton<IAppClassifier>(sp => new AppClassifier(sp.GetRequiredService<ProfileStore>()));
        services.AddSingleton<ScreenAvailabilityTracker>();
        services.AddSingleton<IScreenAvailability>(sp => sp.GetRequiredService<ScreenAvailabilityTracker>());
        services.AddSingleton(sp => new MinecraftLogTailer(sp.GetService<ITranscriptSink>()));
        services.TryAddSingleton(sp =>
        {
            var o = new CaptureOptions();
            sp.GetService<IConfiguration>()?.GetSection("Capture").Bind(o);
            return o;
        });
        services.AddSingleton(_ => host?.SiteResolver ?? new BrowserSiteResolver());
        services.AddSingleton<Func<string, string, string?>>(sp => sp.GetRequiredService<BrowserSiteResolver>().Peek);
        services.AddSingleton(_ => new FrameBuffer());
        services.AddSingleton<IFrameStore>(sp => sp.GetRequiredService<FrameBuffer>());
        services.AddSingleton<DesktopCaptureService>();
        services.AddHostedService(sp => sp.GetRequiredService<DesktopCaptureService>());
        if (host is null)
        {
            services.AddSingleton<IForegroundTracker>(_ => new ForegroundTracker());
            return services;
        }
        services.AddSingleton(host);
        services.AddSingleton(host.Clock);
        services.AddSingleton<IForegroundTracker>(host.Tracker);
        services.AddSingleton<IEngagementState>(host.Engagement);
        services.AddSingleton<IProcessMetadata>(host.ProcessMetadata);
        services.AddSingleton<ITypingSessionSource>(sp =>
        {
            sp.GetService<IHealthMonitor>()?.SetInput(ComponentState.Running);
            return new VdrTypingSessionSource(host);
        });
        // The recording's keystrokes are the user's input: the last one, as long ago on the wall clock as on the recording's.
        services.AddSingleton<IUserActivitySource>(new VirtualUserActivitySource(() =>
            host.Desktop.Defs.Max(d => host.Engagement.LastChildActivity(d.Process)) is { } at ? DateTimeOffset.UtcNow - (host.Clock.Now - at) : null));
        services.AddHostedService<VirtualMinecraftLogService>();
        return services;
    }
}
