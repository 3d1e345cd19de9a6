using System.Collections.Generic;

namespace Evralix.Core;

/// <summary>An alert we received, kept locally so it survives restarts. <c>State</c> is <c>new</c> until acknowledged, then <c>seen</c> or <c>dismissed</c> on this machine.</summary>
public sealed record StoredAlert
{
    /// <summary>
    /// Defaults to an empty alert, so a record built without one never holds null here.
    /// </summary>
    public DeviceAlert Alert { get; init; } = new();
    public long ReceivedAt { get; init; } // unix seconds when we stored it

    /// <summary>
    /// Init-only, so moving to "seen" or "dismissed" means copying with a `with` expression; the
    /// old record still reads "new".
    /// </summary>
    public string State { get; init; } = "new"; // "new" | "seen" | "dismissed"
    public long? DismissedAt { get; init; }

    /// <summary>
    /// Tracked apart from ProminentShown; one being shown says nothing of the other.
    /// </summary>
    public bool ToastShown { get; init; }
    public bool ProminentShown { get; init; }

    /// <summary>Nudges already delivered (gentle escalation stops at <see cref="MaxNudges"/>).</summary>
    public int Nudges { get; init; }
    public long LastNudgeAt { get; init; }
    /// <summary>A "deleted" nudge already went out for the currently-observed in-use episode — suppresses repeats per episode.</summary>
    public bool NudgedInUse { get; init; }
    /// <summary>A "the user just signed out" nudge already went out for the currently-observed sign-out episode.</summary>
    public bool NudgedSignIn { get; init; }

    /// <summary>
    /// A const is copied into calling code at compile time, so changing this value needs those
    /// callers rebuilt.
    /// </summary>
    public const int MaxNudges = 3;

    public int Screenshots { get; init; }
    public int TextLines { get; init; }
}

/// <summary>One locally-kept frame from the looking-down window, shown only on the device.</summary>
public sealed record LocalEvidenceFrame(long Ts, int W, int H, string Process, byte[] Jpeg);
/// <summary>The device's own evidence: the recent frames plus the text read on the device.</summary>
public sealed record LocalEvidence(IReadOnlyList<LocalEvidenceFrame> Frames, string TextSource, IReadOnlyList<EvidenceTextLine> TextLines);

/// <summary>The Task Manager sign-out command's answer — a code and when it stops working.</summary>
public sealed record ClaimCodeResponse(string Code, long ExpiresAt); // unix seconds code stops working
/// <summary>How graduation is going, as asked of the backend. <c>State</c> is one of idle/claimed/issued; <c>ClaimUntil</c> only while claimed; <c>CodeIssued</c> distinguishes "close it on the server" from "ask them to check Task Manager".</summary>
public sealed record GraduationStatus(string State, long Date, long? ClaimUntil, bool CodeIssued);
