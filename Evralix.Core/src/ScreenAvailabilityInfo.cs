using System;

namespace Evralix.Core
{
    /// <summary>
    /// One window's current inability to be seen: its cause, the evidence for it and the capture backends that were tried.
    /// </summary>
    public sealed record ScreenAvailabilityInfo(
        string Process,
        ScreenCause Cause,
        double Confidence,
        DateTimeOffset Since,
        PresentationMode Mode,
        string[] Evidence,
        string[] BackendsTried);
}
