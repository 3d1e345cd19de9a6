using System.Security.Cryptography;
using System.Text;

namespace Evralix.Update;

public static class Rollout
{
    /// <summary>0..9999 bucket: first 4 bytes of SHA-256(key|releaseId), big-endian, mod 10000 (§7.3.4).</summary>
    public static int Bucket(string key, string releaseId)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(key + "|" + releaseId));
        // The uint cast keeps a first byte of 0x80 or more from going negative; e.g. bytes 00 00
        // 27 10 give 10000, bucket 0.
        return (int)((uint)((h[0] << 24) | (h[1] << 16) | (h[2] << 8) | h[3]) % 10000u);
    }

    /// <summary>
    /// A percent of 12.5 gives threshold 1250, admitting buckets 0..1249; a percent of 0 admits
    /// none.
    /// </summary>
    public static bool Inside(int bucket, double percent) =>
        bucket < (int)Math.Round(percent * 100, MidpointRounding.AwayFromZero);  // 100.00% ⇒ every bucket

    /// <summary>Which update_cohort(s) a device on a given channel is eligible for, most specific
    /// first (§7.3.4) — shared so staging and the status check apply the exact same cohort rules.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> AcceptedChannels =
        new Dictionary<string, string[]>
        {
            ["stable"] = ["stable"],
            ["beta"] = ["beta", "stable"],
            ["canary"] = ["canary", "beta", "stable"],
        };
}
