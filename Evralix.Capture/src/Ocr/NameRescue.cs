/*
 * Re-reads OCR rows that should carry a speaker name but did not parse as one. Each chosen row
 * gets a padded, full-width crop that goes back through OcrPipeline.RunAsync at a few other
 * scales. RunAsync handles inline-speaker profiles and hands header-only profiles to
 * RunHeaderAsync; bubble layouts, empty input and profiles with neither a speaker nor a header
 * return unchanged. Both methods work on a copy of the lines, keep only the first re-read that
 * passes their checks, and stop after maxRows attempts, while alreadyTried lets the caller skip
 * text it has already attempted.
 */
using System.Text.RegularExpressions;

using Evralix.Capture.Extract;
using Evralix.Capture.Profiles;
using Evralix.Core;

namespace Evralix.Capture.Ocr;

/// <summary>
/// Second pass for the speaker name. Rows that did not parse as a speaker
/// line are re-cropped and re-read at other scales; a re-read is kept only
/// when it parses and its remainder still matches the original text.
/// </summary>
public static class NameRescue
{
    public static async Task<(IReadOnlyList<OcrLine> lines, int rescued)> RunAsync(
        IOcrEngine engine, byte[] roiBgra, int w, int h,
        IReadOnlyList<OcrLine> lines, CompiledProfile profile, SpeakerStyle style,
        OcrOptions baseOpts, Func<string, bool> alreadyTried,
        CancellationToken ct, int maxRows = 5)
    {
        if (profile.Profile.LineStyle.Bubbles || lines.Count == 0)
            return (lines, 0);

        if (profile.Speaker == null)
        {
            // Persistent-header profile: the name sits in a header row; rows
            // that read as a bare stamp are re-read.
            return profile.Header != null && profile.Profile.LineStyle.HeaderStyle != null
                ? await RunHeaderAsync(engine, roiBgra, w, h, lines, profile, baseOpts, alreadyTried, ct, maxRows).ConfigureAwait(false)
                : (lines, 0);
        }
        // The leftmost line start is the reference margin for telling row starts from shifted
        // rows.
        int margin = lines.Min(l => l.X);
        var res = lines.ToList();
        int rescued = 0, tried = 0;
        for (int i = 0; i < lines.Count && tried < maxRows; i++)
        {
            var line = lines[i];
            if (line.Text.Trim().Length < 4) continue;
            // A row is stuck when it starts at least max(24, 1.5·H) right of the margin; for H=20
            // that is 30 px.
            bool stuck = line.X >= margin + Math.Max(24, 3 * line.H / 2);
            // Otherwise only rows within max(6, H/2) of the margin are tried; with margin 10 and
            // H=20, X≤20 or X≥40 qualify and 21–39 are skipped.
            if (!stuck && !(line.X <= margin + Math.Max(6, line.H / 2))) continue;
            bool goodIfMatch = SpeakerParser.TryParse(profile, style, line.Text, out string nm, out _)
                && Regex.IsMatch(nm.Trim(), @"^[\p{L}\p{N}_ ]{2,32}$");
            // Skip rows that already parse with a plausible name, or look like a speaker line and
            // parse, or (when not stuck) follow a row ending at or beyond 90% of the rightmost
            // line edge.
            if (goodIfMatch || (SpeakerParser.LooksLikeSpeakerLine(line.Text, out _, out _) && SpeakerParser.TryParse(profile, style, line.Text, out _, out _)) || (!stuck && i > 0 && lines[i - 1].X + lines[i - 1].W >= 0.9 * lines.Max(q => q.X + q.W))) continue;

            if (alreadyTried(line.Text)) continue;
            // The count rises before the height check, so rows whose band is too thin still use up
            // an attempt.
            tried++;
            int pad = Math.Max(3, line.H / 3);
            int y0 = Math.Max(0, line.Y - pad), y1 = Math.Min(h, line.Y + line.H + pad);
            if (y1 - y0 < 8) continue;
            var crop = ImagePreprocessor.Crop(roiBgra, w, h, 0, y0, w, y1 - y0);
            // Scales tried in order: base+1, max(1, base−0.5), base+2, each capped at 4 below;
            // base 2 gives 3, 1.5, 4.
            foreach (double sc in new[] { baseOpts.Scale + 1.0, Math.Max(1.0, baseOpts.Scale - 0.5), baseOpts.Scale + 2.0 })
            {
                ct.ThrowIfCancellationRequested();
                var o2 = new OcrOptions { Scale = Math.Min(4.0, sc), Engine = "winrt", Resample = baseOpts.Resample };
                var fresh = await OcrPipeline.RunAsync(engine, crop, w, y1 - y0, o2, ct).ConfigureAwait(false);
                if (fresh.Count == 0) continue;
                string joined = string.Join(" ", fresh.OrderBy(g => g.X).Select(g => g.Text));
                // A re-read wins only if it parses with a 2–32 character name and its remainder is
                // at least 2 characters and still at least 50% similar to the original text, so
                // the message itself cannot change.
                bool ok = SpeakerParser.TryParse(profile, style, joined, out string nm2, out string rest)
                    && Regex.IsMatch(nm2.Trim(), @"^[\p{L}\p{N}_ ]{2,32}$")
                    && rest.Length >= 2
                    && TextSim.CanonSimilarity(TextSim.Canon(rest), TextSim.Canon(line.Text)) >= 0.5;
                if (!ok) continue;
                // Original geometry is kept; confidence is raised to at least 0.9.
                res[i] = new OcrLine(joined, Math.Max(line.Confidence, 0.9f), line.X, line.Y, line.W, line.H);
                rescued++; break;
            }
        }
        return (res, rescued);
    }

    private static async Task<(IReadOnlyList<OcrLine> lines, int rescued)> RunHeaderAsync(
        IOcrEngine engine, byte[] roiBgra, int w, int h,
        IReadOnlyList<OcrLine> lines, CompiledProfile profile,
        OcrOptions baseOpts, Func<string, bool> alreadyTried, CancellationToken ct, int maxRows)
    {
        // Rows are visited top to bottom, but k keeps each row's original index so the replacement
        // lands in the right slot.
        var order = lines.Select((l, k) => (l, k)).OrderBy(x => x.l.Y).ToList();
        var res = lines.ToList();
        int rescued = 0, tried = 0;
        for (int oi = 0; oi < order.Count && tried < maxRows; oi++)
        {
            var (line, i) = order[oi];
            if (!SpeakerParser.HeaderStampOnly.IsMatch(line.Text.Trim())) continue;
            string next = oi + 1 < order.Count ? order[oi + 1].l.Text : "";
            // The key pairs the stamp with the following row's text, so an identical stamp above
            // different content is still tried.
            if (alreadyTried(line.Text + "|" + next)) continue;
            tried++;
            int pad = Math.Max(3, line.H / 3);
            int y0 = Math.Max(0, line.Y - pad), y1 = Math.Min(h, line.Y + line.H + pad);
            if (y1 - y0 < 8) continue;
            var crop = ImagePreprocessor.Crop(roiBgra, w, h, 0, y0, w, y1 - y0);
            // Attempts: base scale with normalization and linear resampling, then base+1 with the
            // caller's resampling and no normalization, then base+1 normalized.
            foreach ((double sc, bool unified) in new[] { (baseOpts.Scale, true), (baseOpts.Scale + 1.0, false), (baseOpts.Scale + 1.0, true) })
            {
                ct.ThrowIfCancellationRequested();
                var o2 = new OcrOptions { Scale = Math.Min(4.0, sc), Engine = "winrt", Resample = unified ? "linear" : baseOpts.Resample, Normalize = unified };
                var fresh = await OcrPipeline.RunAsync(engine, crop, w, y1 - y0, o2, ct).ConfigureAwait(false);
                if (fresh.Count == 0) continue;
                string joined = string.Join(" ", fresh.OrderBy(g => g.X).Select(g => g.Text)).Trim();
                if (!SpeakerParser.IsHeader(profile, joined, out string nm)) continue;
                // Header names may also contain '.' and '-', and must include at least one letter.
                if (!Regex.IsMatch(nm.Trim(), @"^[\p{L}\p{N}_.\- ]{2,32}$")) continue;
                if (!nm.Any(char.IsLetter)) continue;
                // Reject re-reads that still look stamp-only.
                if (SpeakerParser.HeaderStampOnly.IsMatch(joined)) continue;
                // The re-read may start further left than the original line;
                // widen the bounds to cover it.
                int fx = fresh.Min(g => g.X);
                // The right edge stays put while the left edge moves to the re-read start; X=50,
                // W=100, fx=30 gives X=30, W=120.
                res[i] = new OcrLine(joined, Math.Max(line.Confidence, 0.9f), Math.Min(fx, line.X), line.Y, Math.Max(line.W, line.X + line.W - fx), line.H);
                rescued++; break;
            }
        }
        return (res, rescued);
    }
}
