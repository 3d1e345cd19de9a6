/*
 * Scores how alike two OCR strings are. Canon folds text into a lowercase key of letters and
 * digits with look-alike characters merged, and Levenshtein counts single-character edits using
 * two rolling rows. Similarity turns that distance into a score from 0 to 1 over the longer key,
 * while Cer divides it by the reference length instead.
 */
using System.Text;

namespace Evralix.Capture.Extract;

public static class TextSim
{
    public static string Canon(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var raw in s)
        {
            var c = char.ToLowerInvariant(raw);
            // Look-alikes collapse onto one letter, so "Hi!" and "hll" both become "hll". An
            // uppercase 'I' is caught here because it has already been lowercased.
            if (c == '0') c = 'o';
            else if (c is '1' or 'i' or '|' or '!') c = 'l';
            else if (c == '\u2019' || c == '\u2018') continue;
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    public static int Levenshtein(string a, string b)
    {
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }

    /// <summary>0..1, 1 = identical (case-insensitive).</summary>
    public static double Similarity(string a, string b)
    {
        var ca = Canon(a);
        var cb = Canon(b);
        return CanonSimilarity(ca, cb);
    }

    /// <summary>0..1 similarity of two already-canonicalized strings.</summary>
    public static double CanonSimilarity(string ca, string cb)
    {
        if (ca.Length == 0 && cb.Length == 0) return 1;
        var max = Math.Max(ca.Length, cb.Length);
        if (max == 0) return 1;

        var lenGap = Math.Abs(ca.Length - cb.Length);
        // Keys whose lengths differ by more than half the longer one score 0 without running the
        // distance: "abc" against "abcdefg" has a gap of 4, which is more than 3.5.
        if (lenGap > max * 0.5)
            return 0;

        if (ca == cb)
            return 1;

        // For example, "hello" against "hallo" has distance 1 and max 5, so the score is 0.8.
        return 1.0 - (double)Levenshtein(ca, cb) / max;
    }

    /// <summary>Character error rate: distance(ref, hyp) / len(ref), on whitespace-stripped input.</summary>
    public static double Cer(string reference, string hypothesis)
    {
        string Strip(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var r = Strip(reference);
        var h = Strip(hypothesis);
        // An empty reference scores 0 only against an empty hypothesis. Otherwise the rate can
        // exceed 1 when the hypothesis is longer.
        if (r.Length == 0) return h.Length == 0 ? 0 : 1;
        return (double)Levenshtein(r, h) / r.Length;
    }
}
