/*
 * Checks a parent PIN against a stored PBKDF2-SHA256 hash and limits repeated attempts.
 * ParentPin.Verify tries several salt decodings, iteration counts and hash encodings so
 * differently written hashes still match, comparing in fixed time. ParentPinGate adds a failure
 * counter and lockout shared under one lock: Verify checks locally, while VerifyAsync first asks
 * an optional online checker and falls back to the local check. FailureLimitReached fires, outside
 * the lock, when a lockout begins.
 */
using System.Security.Cryptography;
using System.Text;
using Evralix.Core;

namespace Evralix.CloudClient;

public static class ParentPin
{
    public const int DefaultIterations = 210000;

    public static bool IsSet(AgentConfig cfg)
        => !string.IsNullOrWhiteSpace(cfg.ParentPinHash) && !string.IsNullOrWhiteSpace(cfg.ParentPinSalt);

    /// <summary>
    /// Yields salt forms in order: hex-decoded for even-length hex, base64-decoded when it parses,
    /// then raw UTF-8; "abcd" yields all three.
    /// </summary>
    public static IEnumerable<byte[]> SaltCandidates(string salt)
    {
        var s = salt.Trim();
        if (IsHex(s) && s.Length % 2 == 0) yield return Convert.FromHexString(s);
        if (TryBase64(s, out var b64)) yield return b64;
        yield return Encoding.UTF8.GetBytes(s);
    }

    public static string HashHex(string pin, byte[] salt, int iterations = DefaultIterations)
        => Convert.ToHexString(new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pin), salt, iterations, HashAlgorithmName.SHA256).GetBytes(32))
            .ToLowerInvariant();

    private static readonly int[] Fallbacks = { DefaultIterations, 100000, 600000, 10000 };

    public static bool Verify(string pin, string salt, string hash, int iterations = 0)
    {
        if (string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(hash)) return false;
        var h = hash.Trim();
        // An explicit count is tried first, then the other fallbacks: 300000 gives 300000, 210000,
        // 100000, 600000, 10000; zero uses the fallback list as is.
        var iters = iterations > 0 ? new[] { iterations }.Concat(Fallbacks.Where(x => x != iterations)).ToArray() : Fallbacks;
        if (h.StartsWith("pbkdf2$", StringComparison.OrdinalIgnoreCase))
        {
            var p = h.Split('$');
            // A "pbkdf2$count$hash" value pins the count to the embedded one and strips the
            // prefix; other shapes keep the whole string as the hash.
            if (p.Length == 3 && int.TryParse(p[1], out var it)) { iters = new[] { it }; h = p[2]; }
        }

        // Worst case derives once per salt form per count, up to 3 × 5 = 15 PBKDF2 runs per
        // attempt.
        foreach (var salt0 in SaltCandidates(salt))
        foreach (var it in iters)
        {
            var raw = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pin), salt0, it, HashAlgorithmName.SHA256).GetBytes(32);
            if (Matches(raw, h)) return true;
        }
        return false;
    }

    private static bool Matches(byte[] raw, string expected)
    {
        // The derived 32 bytes match as case-insensitive hex, exact base64, or base64 with '='
        // padding removed on both sides.
        if (FixedEq(Convert.ToHexString(raw).ToLowerInvariant(), expected.ToLowerInvariant())) return true;
        return FixedEq(Convert.ToBase64String(raw), expected)
            || FixedEq(Convert.ToBase64String(raw).TrimEnd('='), expected.TrimEnd('='));
    }

    /// <summary>
    /// Lengths are compared directly; only same-length contents go through the constant-time
    /// comparison.
    /// </summary>
    private static bool FixedEq(string a, string b)
        => a.Length == b.Length && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private static bool IsHex(string s) => s.Length > 0 && s.All(Uri.IsHexDigit);

    private static bool TryBase64(string s, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // Only non-empty lengths divisible by four are tried; malformed text returns false instead
        // of throwing.
        if (s.Length % 4 != 0 || s.Length == 0) return false;
        try { bytes = Convert.FromBase64String(s); return true; } catch (FormatException) { return false; }
    }
}

public sealed class ParentPinGate
{
    public const int MaxFailures = 5;
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(5);

    private readonly IConfigProvider _cfg;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<string, CancellationToken, Task<PinCheck?>>? _online;
    /// <summary>
    /// Shared by both verify paths and changed only under _gate.
    /// </summary>
    private int _failures;
    private DateTimeOffset? _lockedUntil;
    private readonly object _gate = new();

    public ParentPinGate(IConfigProvider cfg, Func<DateTimeOffset>? clock = null)
        : this(cfg, null, clock) { }

    public ParentPinGate(IConfigProvider cfg, Func<string, CancellationToken, Task<PinCheck?>>? online,
        Func<DateTimeOffset>? clock = null)
    {
        _cfg = cfg;
        _online = online;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public bool IsPinSet => ParentPin.IsSet(_cfg.Current);
    /// <summary>
    /// Reports the lockout end only while it is still ahead; an expired lockout reads as null
    /// without being cleared.
    /// </summary>
    public DateTimeOffset? LockedUntil { get { lock (_gate) return _lockedUntil is { } u && u > _clock() ? u : null; } }

    public event Action? FailureLimitReached;

    public PinResult Verify(string pin)
    {
        var cfg = _cfg.Current;
        if (!ParentPin.IsSet(cfg)) return new PinResult(PinOutcome.NoPinSet);
        var gate = CheckLockout();
        if (gate is not null) return gate;
        // A null pin is checked as empty, which ParentPin.Verify rejects, so it counts as a
        // failure.
        return Record(ParentPin.Verify(pin ?? "", cfg.ParentPinSalt, cfg.ParentPinHash, cfg.ParentPinIterations));
    }

    public async Task<PinResult> VerifyAsync(string pin, CancellationToken ct = default)
    {
        var cfg = _cfg.Current;
        if (!ParentPin.IsSet(cfg)) return new PinResult(PinOutcome.NoPinSet);
        var gate = CheckLockout();
        if (gate is not null) return gate;

        if (_online is not null)
        {
            PinCheck? c = null;
            try { c = await _online(pin ?? "", ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { c = null; }
            switch (c?.Outcome)
            {
                case PinCheckOutcome.Ok:
                    return Record(true);
                case PinCheckOutcome.Wrong:
                    return Record(false);
                case PinCheckOutcome.Locked:
                    bool startedLock;
                    lock (_gate)
                    {
                        // A server-side lock replaces local state: the counter resets and the
                        // lockout lasts the server's positive RetryAfter, else the default five
                        // minutes.
                        _failures = 0;
                        _lockedUntil = _clock() + (c.RetryAfter is { } r && r > TimeSpan.Zero ? r : Lockout);
                        startedLock = true;
                    }
                    if (startedLock) FailureLimitReached?.Invoke();
                    return new PinResult(PinOutcome.LockedOut, 0, LockedUntil);
            }
        }

        // Reached with no online checker, a failed or null check, or an unhandled outcome.
        return Record(ParentPin.Verify(pin ?? "", cfg.ParentPinSalt, cfg.ParentPinHash, cfg.ParentPinIterations));
    }

    private PinResult? CheckLockout()
    {
        lock (_gate)
            if (_lockedUntil is { } u && u > _clock())
                return new PinResult(PinOutcome.LockedOut, 0, u);
        return null;
    }

    private PinResult Record(bool ok)
    {
        var startedLock = false;
        PinResult result;
        lock (_gate)
        {
            if (ok)
            {
                _failures = 0;
                _lockedUntil = null;
                return new PinResult(PinOutcome.Ok);
            }
            _failures++;
            // The fifth straight failure starts a five-minute lockout and resets the count; before
            // that AttemptsLeft counts down 4, 3, 2, 1.
            if (_failures >= MaxFailures)
            {
                _failures = 0;
                _lockedUntil = _clock() + Lockout;
                startedLock = true;
                result = new PinResult(PinOutcome.LockoutStarted, 0, _lockedUntil);
            }
            else
            {
                result = new PinResult(PinOutcome.Wrong, MaxFailures - _failures);
            }
        }
        // Raised after leaving the lock so handlers run without holding _gate.
        if (startedLock) FailureLimitReached?.Invoke();
        return result;
    }
}

public sealed record PinCheck(PinCheckOutcome Outcome, TimeSpan? RetryAfter = null);

public sealed record PinResult(PinOutcome Outcome, int AttemptsLeft = 0, DateTimeOffset? LockedUntil = null)
{
    /// <summary>
    /// A correct PIN and having no PIN configured both count as allowed.
    /// </summary>
    public bool Allowed => Outcome is PinOutcome.Ok or PinOutcome.NoPinSet;
}
