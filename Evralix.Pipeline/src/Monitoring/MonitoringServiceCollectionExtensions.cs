using Evralix.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evralix.Pipeline;

public static class MonitoringServiceCollectionExtensions
{
    /// <summary>
    /// The joining end of monitoring: the pipeline state (<c>pipeline-state.json</c>, seen lines and learned aliases) and the
    /// <see cref="AnalysisPlanner"/>, which takes the transcript lines (<see cref="ITranscriptSink"/>) and runs with the host.
    /// </summary>
    public static IServiceCollection AddEvralixMonitoring(this IServiceCollection services)
    {
        services.AddSingleton(sp => new LocalState(Path.Combine(EvralixPaths.DataDir, "pipeline-state.json"), sp.GetService<ILogger<LocalState>>()));
        services.AddSingleton<AnalysisPlanner>();
        services.AddSingleton<ITranscriptSink>(sp => sp.GetRequiredService<AnalysisPlanner>());
        services.AddSingleton<IReadLines>(sp => sp.GetRequiredService<AnalysisPlanner>());
        services.AddHostedService(sp => sp.GetRequiredService<AnalysisPlanner>());
        return services;
    }
}
