using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evralix.Update;

/// <summary>
/// Report of a freshly started agent to the updater.
/// </summary>
public sealed record AgentReport(
    string Version,
    bool Healthy,
    bool Busy,
    string? BusyReason,
    bool Fullscreen,
    bool ConfigLoaded,
    bool CaptureStarted,
    bool Supervise = false);
