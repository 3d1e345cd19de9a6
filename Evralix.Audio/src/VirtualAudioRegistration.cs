using Evralix.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Evralix.Audio;

/// <summary>DI wiring for virtual runner audio replay.</summary>
internal static class VirtualAudioRegistration
{
    /// <summary>
    /// Register the shared virtual clock and configure recorded-audio sources into the
    /// VoiceService options.
    /// </summary>
    public static void Configure(IServiceCollection services, VoiceOptions o)
    {
        // The recording directory and speed are read once here, at registration, not when the
        // options are resolved.
        var dir = VirtualMode.RecordingDir;
        var speed = VirtualMode.Speed;
        // One clock for the whole world, started at registration.
        services.TryAddSingleton<VirtualClock>(new VirtualClock(DateTimeOffset.UtcNow, speed));
        // The factory configures the passed options object in place and registers that same
        // instance.
        services.AddSingleton(sp=>{
        var clock=sp.GetRequiredService<VirtualClock>();
        new VirtualAudioSource(VirtualAudioRecording.Load(dir),clock,
            sp.GetRequiredService<IAppClassifier>(),sp.GetService<IForegroundTracker>()).Configure(o);
        return o;
        });
    }
}
