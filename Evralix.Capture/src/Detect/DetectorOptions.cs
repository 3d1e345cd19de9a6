/*
 * Holds detector tuning values with defaults; every property is init-only, so values can be
 * changed only in an object initializer when the instance is created and stay fixed afterwards.
 */
namespace Evralix.Capture.Detect;

public sealed class DetectorOptions {
  public TimeSpan Window { get; init; } = TimeSpan.FromSeconds(45);
  public double PromoteScore { get; init; } = 0.62;
  public int MinAppendEvents { get; init; } = 2;
  public int MaxAppendLines { get; init; } = 6;
  public double MatchThreshold { get; init; } = 0.78;
  public TimeSpan DemoteAfter { get; init; } = TimeSpan.FromMinutes(5);
  public TimeSpan RefineWindow { get; init; } = TimeSpan.FromMinutes(2);
}
