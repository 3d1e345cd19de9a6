using Evralix.Core;

namespace Evralix.CloudClient;

/// <summary>
/// The device's local claim state (CloudSpec §9.4): requesting the claim code (short life,
/// delivered only to the device) and the one-step access to the Claim UI.
/// The code is held in memory only.
/// </summary>
public sealed class GraduationClaim
{
    private readonly CloudApi _api;
    private readonly CloudOptions _o;

    public GraduationClaim(CloudApi api, CloudOptions o) { _api = api; _o = o; }

    /// <summary>The currently displayed code in display format (<c>XXXX-XXXX</c>), if there is one.</summary>
    public string? Code { get; private set; }

    /// <summary>The code's expiry.</summary>
    public DateTimeOffset? CodeExpiresAt { get; private set; }

    /// <summary>The reason of the last unsuccessful request (an error code), if there was any.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Raised synchronously after every refresh, successful or not, and after Clear.
    /// </summary>
    public event Action? Changed;

    /// <summary>The full URL of the Claim UI, for the one-step button.</summary>
    public string ClaimUrl => _o.BaseUrl.TrimEnd('/') + "/app/claim";

    /// <summary>Claim code in display format: uppercase, with a hyphen after the fourth character.</summary>
    public static string Pretty(string code)
    {
        // Null becomes empty, and anything but letters and digits is dropped, so "ab12 cd34"
        // becomes "AB12CD34".
        var flat = new string((code ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // Only an eight-character result gets the hyphen, so "abc-12" comes back as "ABC12".
        return flat.Length == 8 ? flat[..4] + "-" + flat[4..] : flat;
    }

    /// <summary>
    /// Requesting a claim code. <c>false</c> on an error response or network error;
    /// the <see cref="LastError"/> holds the reason.
    /// </summary>
    public async Task<bool> RefreshCodeAsync(CancellationToken ct = default)
    {
        var r = await _api.RequestClaimCodeAsync(ct);
        // An empty or missing code counts as a failure.
        if (r.Ok && r.Value?.Code is { Length: > 0 } code)
        {
            Code = Pretty(code);
            CodeExpiresAt = DateTimeOffset.FromUnixTimeMilliseconds(r.Value.ExpiresAt);
            LastError = null;
            Changed?.Invoke();
            return true;
        }

        // A failure leaves the previous Code and expiry in place. The reason is the server's error
        // code if there is one, then "network", then the status, as in "http_503".
        LastError = r.ErrorCode ?? (r.NetworkError ? "network" : "http_" + r.Status);
        Changed?.Invoke();
        return false;
    }

    /// <summary>Drop the local code.</summary>
    public void Clear()
    {
        Code = null;
        CodeExpiresAt = null;
        LastError = null;
        Changed?.Invoke();
    }
}
