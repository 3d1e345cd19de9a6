using System.Security.Cryptography;
using System.Text.Json;
using Evralix.Core;
using Microsoft.Extensions.Logging;

namespace Evralix.CloudClient;

public enum BeatReason { None, Start, Interval, Event, UserActive, Retry, Scheduled = Interval }

public enum PinOutcome
{
    /// <summary>The PIN matches.</summary>
    Ok,

    /// <summary>No PIN has ever been set — a guardian must set one in the portal.</summary>
    NoPinSet,

    /// <summary>Wrong PIN.</summary>
    Wrong,

    /// <summary>Too many attempts; locked for now.</summary>
    LockedOut,

    /// <summary>This wrong attempt pushed the device over the limit and started the lockout.</summary>
    LockoutStarted,

    Verified = Ok
}

public enum ExitRequirement { Confirm, GuardianPin, SelfPin, Blocked, PairedDevice, Self = Confirm, Free = Confirm, Parent = SelfPin, ParentPin = GuardianPin, Pin = GuardianPin }
