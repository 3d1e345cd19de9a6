using System.Text.Json;
using Evralix.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evralix.Audio;

public static class AudioServiceCollectionExtensions
{
    /// <summary>
    /// Wires the local voice pipeline and publishes the transcriber as <see cref="ISpeechToText"/>.
    /// </summary>
    public static IServiceCollection AddEvralixAudio(this IServiceCollection services, Action<VoiceOptions>? configure = null)
    {
        var o = new VoiceOptions();
        configure?.Invoke(o);
        if (Evralix.Core.VirtualMode.IsActive())
            VirtualAudioRegistration.Configure(services, o);
        else
            services.AddSingleton(o);
        services.AddSingleton<WhisperModelManager>();
        services.AddSingleton(sp =>
        {
            var voiceOptions = sp.GetRequiredService<VoiceOptions>();
            return new VoiceSessionGate(voiceOptions.SessionHangover, voiceOptions.Clock is null ? null : () => voiceOptions.Clock.UtcNow);
        });
        services.AddSingleton<IVoiceSessionHints>(sp => sp.GetRequiredService<VoiceSessionGate>());
        services.AddSingleton(sp => new WhisperSpeechToText(
            sp.GetRequiredService<WhisperModelManager>(),
            new WhisperOptions { Model = o.Model, Runtime = o.Runtime },
            sp.GetRequiredService<ILogger<WhisperSpeechToText>>()));
        services.AddSingleton<ISpeechToText>(sp => sp.GetRequiredService<WhisperSpeechToText>());
        // Expose the concrete transcriber as the richer seam as well.
        services.AddSingleton<IRichSpeechToText>(sp => sp.GetRequiredService<WhisperSpeechToText>());
        services.AddHostedService<VoiceService>();
        return services;
    }
}
