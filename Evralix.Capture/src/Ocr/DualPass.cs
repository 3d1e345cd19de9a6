using System.Text.RegularExpressions;
using Evralix.Capture.Extract;
using Evralix.Capture.Profiles;
using Evralix.Core;

namespace Evralix.Capture.Ocr;

public static class DualPass
{
    public static IReadOnlyList<OcrLine> Merge(IReadOnlyList<OcrLine> plain, IReadOnlyList<OcrLine> norm, CompiledProfile? profile, SpeakerStyle style, string? namesFrom = null)
    {
        if (norm.Count == 0) return plain;
        if (plain.Count == 0) return norm;
        if (profile?.Profile.LineStyle.Bubbles == true) return UnionNames(plain, norm);

        var outList = new List<OcrLine>(norm.Count);
        var consumed = new HashSet<int>();
        foreach (var n in norm.OrderBy(l => l.Y))
        {
            var overlapping = plain.Select((p, i) => (p, i)).Where(x => Overlap(x.p, n) >= 0.5)
                .OrderBy(x => x.p.X).ToList();
            foreach (var (_, i) in overlapping) consumed.Add(i);

            // The norm line is not a badged line, or plain saw nothing beside it: prefer plain's
            // fragments stitched in reading order when they parse as badged with a clean name,
            // otherwise keep whichever single line is clearly more plausible.
            if (!(SpeakerParser.TryParse(profile, style, n.Text, out var pn, out var pd)
                    || SpeakerParser.LooksLikeSpeakerLine(n.Text, out pn, out pd))
                || overlapping.Count == 0)
            {
                if (overlapping.Count > 0)
                {
                    var stitched = string.Join(" ", overlapping.Select(x => x.p.Text));
                    if (SpeakerParser.TryParse(profile, style, stitched, out var stitchedName, out _) && CleanName(stitchedName))
                    {
                        var first = overlapping[0].p;
                        int left = overlapping.Min(x => x.p.X);
                        outList.Add(new OcrLine(stitched, first.Confidence, left, first.Y,
                            overlapping.Max(x => x.p.X + x.p.W) - left, first.H));
                        continue;
                    }
                }
                outList.Add(overlapping.Count > 0 && Plaus(overlapping[0].p.Text) > Plaus(n.Text) + 0.15f
                    ? overlapping[0].p : n);
                continue;
            }

            // Badged norm line with plain text beside it: plain may hold a better dialogue, or a
            // badge of its own whose name can be grafted on.
            string? norm2 = null; float conf = 0.9f;
            var plainText = string.Join(" ", overlapping.Select(x => x.p.Text));
            bool nameWinsHere = false;
            string? pm = null;
            if (SpeakerParser.TryParse(profile, style, plainText, out var nm, out var plainDialogue)
                || SpeakerParser.LooksLikeSpeakerLine(plainText, out nm, out plainDialogue))
            {
                norm2 = plainDialogue;
                nameWinsHere = CleanName(nm);
                if (plainText.EndsWith(plainDialogue, StringComparison.Ordinal))
                    pm = plainText[..^plainDialogue.Length];
            }
            else
            {
                // No badge in plain: only fragments right of the norm line's name area count as dialogue.
                var dialogueFrags = overlapping
                    .Where(x => x.p.X >= n.X + 0.18 * n.W || x.p.X >= n.X + 3 * Math.Max(6, n.H)).ToList();
                if (dialogueFrags.Count > 0)
                    norm2 = string.Join(" ", dialogueFrags.Select(x => x.p.Text));
            }

            string merged = pd;
            if (norm2 is not null)
            {
                var a = Plaus(norm2); var p = Plaus(pd);
                if ((TextSim.CanonSimilarity(TextSim.Canon(norm2), TextSim.Canon(pd)) >= 0.6
                        ? a + 0.02f >= p
                        : nameWinsHere ? a > p - 0.05f : a > p + 0.15f))
                    merged = norm2;
                conf = overlapping.Average(x => x.p.Confidence);
            }

            // plain carries a real tag (diacritics, underscores, CJK) that norm mangled: graft it on.
            if (nameWinsHere && pm is not null && TextSim.CanonSimilarity(TextSim.Canon(nm), TextSim.Canon(pn)) < 0.6
                && TextSim.Canon(nm).Length < TextSim.Canon(pn).Length + 2)
                nameWinsHere = false;
            if (namesFrom == "norm") nameWinsHere = false;
            string mergedText = nameWinsHere && pm is not null ? pm + merged
                : (n.Text.EndsWith(pd, StringComparison.Ordinal) ? n.Text[..^pd.Length] + merged : n.Text);
            outList.Add(new OcrLine(mergedText, Math.Max(n.Confidence, conf), n.X, n.Y, n.W, n.H));
        }

        // plain lines no norm line overlapped are kept as they are.
        for (int i = 0; i < plain.Count; i++)
            if (!consumed.Contains(i)) outList.Add(plain[i]);
        return outList.OrderBy(l => l.Y).ThenBy(l => l.X).ToList();
    }

    private static IReadOnlyList<OcrLine> UnionNames(IReadOnlyList<OcrLine> plain, IReadOnlyList<OcrLine> norm)
    {
        var outList = new List<OcrLine>(plain);
        foreach (var n in norm)
        {
            if (n.Text.Trim().Length < 2) continue;
            if (plain.Any(p => Overlap(p, n) >= 0.3 && !(p.X >= n.X + n.W || n.X >= p.X + p.W)))
                continue;
            outList.Add(n);
        }
        return outList.OrderBy(l => l.Y).ThenBy(l => l.X).ToList();
    }

    private static bool CleanName(string n) => Regex.IsMatch(n.Trim(), @"^[\p{L}\p{N}_]{2,32}$");

    private static float Plaus(string t) => (float)(0.6 * WordScore.Score(t) + 0.4 * OcrQuality.Plausibility(t));

    private static double Overlap(OcrLine a, OcrLine b)
    {
        int top = Math.Max(a.Y, b.Y), bot = Math.Min(a.Y + a.H, b.Y + b.H);
        if (bot <= top) return 0;
        return (double)(bot - top) / Math.Min(a.H, b.H);
    }
}
