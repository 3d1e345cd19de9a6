using Evralix.Pipeline;

namespace Evralix.App;

/// <summary>Home's Today line: the monitoring loop's counts for the current day.</summary>
public sealed class ActivityStats(AnalysisPlanner planner) : IActivityStats
{
    public ActivityDay? Today()
    {
        var (day, chats, scans, segments) = planner.Today();
        return new ActivityDay(day, new ActivityTotals(chats, scans, segments));
    }
}
