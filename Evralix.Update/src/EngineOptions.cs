/*
 * Holds mutable settings, each with a default, for an update engine. They cover first-check and
 * normal check timing with jitter fractions, degraded and network backoff limits, and health and
 * crash-loop windows. They also cover busy deferral and quit timeouts, integrity check periods,
 * byte rates, two retry schedules and a replaceable delay function. Every property has a public
 * setter, so callers can change any default after construction, and no value is checked here.
 */
namespace Evralix.Update;
public sealed class EngineOptions
{
    public string Arch { get; set; } = "x64";
    public string RunningUpdaterVersion { get; set; } = "0.0.0";

    public TimeSpan NormalInterval { get; set; } = TimeSpan.FromMinutes(60);
    public double NormalJitter { get; set; } = 0.15;
    public TimeSpan FirstCheckMin { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan FirstCheckMax { get; set; } = TimeSpan.FromMinutes(3);

    public TimeSpan DegradedBase { get; set; } = TimeSpan.FromMinutes(2);
    public double DegradedFactor { get; set; } = 1.5;
    public TimeSpan DegradedCap { get; set; } = TimeSpan.FromMinutes(10);
    public double DegradedJitter { get; set; } = 0.2;

    public TimeSpan NetworkBackoffBase { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan NetworkBackoffCap { get; set; } = TimeSpan.FromMinutes(60);

    public TimeSpan HealthDeadline { get; set; } = TimeSpan.FromMinutes(10);

    public int CrashLoopCount { get; set; } = 3;
    public TimeSpan CrashLoopWindow { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan ProvenAfter { get; set; } = TimeSpan.FromMinutes(10);

    public TimeSpan MaxBusyDeferral { get; set; } = TimeSpan.FromHours(24);
    public TimeSpan UrgentGrace { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan QuitTimeout { get; set; } = TimeSpan.FromSeconds(20);
    public TimeSpan SnapshotFresh { get; set; } = TimeSpan.FromSeconds(90);

    public TimeSpan IntegrityQuick { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan IntegrityFull { get; set; } = TimeSpan.FromHours(12);

    /// <summary>
    /// Defaults to 2,097,152 bytes per second (2 MiB); the busy rate below is 262,144, one eighth
    /// of it.
    /// </summary>
    public int NormalBytesPerSecond { get; set; } = 2 * 1024 * 1024;
    public int BusyBytesPerSecond { get; set; } = 256 * 1024;

    public int MaxAttempts { get; set; } = 8;
    /// <summary>
    /// Six ascending steps from one to sixty minutes. The initializer builds a new array for each
    /// instance, so editing an element changes only that instance's schedule.
    /// </summary>
    public TimeSpan[] RetryBackoff { get; set; } =
        { TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(60) };
    /// <summary>
    /// Five shorter steps, from ten seconds up to five minutes.
    /// </summary>
    public TimeSpan[] DegradedRetryBackoff { get; set; } =
        { TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5) };

    public TimeSpan PausedRetry { get; set; } = TimeSpan.FromSeconds(30);

    // Overridable (e.g. for tests); the default uses Task.Delay.
    public Func<TimeSpan, CancellationToken, Task> Delay { get; set; } =
        (t, ct) => Task.Delay(t, ct);
}
