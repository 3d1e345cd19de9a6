using System.Collections.Generic;
using System.Linq;
using Evralix.Core;
using Evralix.Storage;

namespace Evralix.App;

/// <summary>What to surface for freshly-arrived alerts: a toast line and whether to bring the window up.</summary>
public sealed record AlertPresentation(string ToastTitle, string ToastBody, bool OpenWindow,
    string? AlertId = null, bool ShowToast = true, bool ChildCopy = false);

/// <summary>
/// Decides how to tell the child about alerts that just arrived: what
/// to say in the toast, whether the top one is prominent enough to bring the
/// window up, and which alert the window opens on. Each alert is announced once.
/// </summary>
public static class AlertPresenter
{
    /// <summary>
    /// What to say about what just arrived and which window to bring up, or
    /// null where there is nothing to show. The text stays generic where it
    /// could carry identifying detail: the toast is an OS surface, not
    /// the product's protected one.
    /// </summary>
    public static AlertPresentation? Plan(IEnumerable<StoredAlert> arrived, DeviceAlertStore store, AgentConfig? cfg = null,
        System.DateTimeOffset? now = null)
    {
        var fresh = arrived
            // Against the store's own copy, never the payload it was handed: a
            // parent's review outranks a newer arriving copy. The
            // payload still stands where the store no longer holds the alert.
            .Select(a => store.Get(a.Alert.Id) ?? a)
            .Where(a => !a.ToastShown && a.State != "dismissed") // Each alert announces once.
            .ToList();
        if (fresh.Count == 0) return null;

        // Where every arrival is the child's read-only copy, its own rules apply.
        if (fresh.All(a => a.Alert.ReadOnly)) return PlanChildCopies(fresh, store, cfg, now);

        // Toasts speak of the agreement's alerts only.
        fresh = fresh.Where(a => !a.Alert.ReadOnly).ToList();

        var notable = fresh.Where(a => a.Alert.Severity >= 2).ToList();
        var open = fresh.Where(a => a.Alert.Severity >= 3 && !a.ProminentShown).ToList();

        // Each alert toasts and opens the window at most once, ever.
        foreach (var a in fresh) store.MarkToastShown(a.Alert.Id);
        foreach (var a in open) store.MarkProminentShown(a.Alert.Id);

        if (notable.Count == 0) return null;
        var toast = notable.Any(a => a.Alert.Severity >= 3) ? "Evralix has something important for you" : "Evralix has a note for you";
        var body = notable.Count > 1 ? Strings.AlertToastMany(notable.Count)
                 : notable[0].Alert.Sensitive || string.IsNullOrWhiteSpace(notable[0].Alert.Title)
            ? "Open Evralix to read it. It is shown only to you."
            : notable[0].Alert.Title;
        // The most severe of the notable ones, the newest among equals.
        var shown = notable.OrderByDescending(a => a.Alert.Severity).ThenByDescending(a => a.Alert.CreatedAt).First();
        return new AlertPresentation(toast, body, open.Count > 0, shown.Alert.Id);
    }

    /// <summary>
    /// A child's Supervised copy toasts only where the settings allow it and
    /// only for a recent alert. Where the setting is off, or nothing is recent,
    /// the copy still lands in the inbox.
    /// </summary>
    private static AlertPresentation? PlanChildCopies(
        List<StoredAlert> fresh, DeviceAlertStore store, AgentConfig? cfg,
        System.DateTimeOffset? now = null)
    {
        // Without the setting's reading no child copy toasts.
        var allowed = cfg is not null && ProtectionPolicy.ChildAlertsToast(cfg);
        var cutoff = (now ?? store.Now).AddDays(-1);
        var recent = fresh.Where(a => a.Alert.CreatedAt <= 0 || a.Alert.CreatedAt >= cutoff.ToUnixTimeMilliseconds()).ToList();
        var open = recent.Where(a => a.Alert.Severity >= 3 && !a.ProminentShown).ToList();

        // Each alert, toast or not, speaks once.
        foreach (var a in fresh) store.MarkToastShown(a.Alert.Id);
        foreach (var a in open) store.MarkProminentShown(a.Alert.Id);

        var toast = allowed && recent.Count > 0;
        if (!toast && open.Count == 0) return null;
        // The most severe of the recent ones, so the window opens on one of them
        // rather than on whatever happened to be newest overall.
        var shown = (recent.Count > 0 ? recent : fresh)
            .OrderByDescending(a => a.Alert.Severity).ThenByDescending(a => a.Alert.CreatedAt).First();
        return new AlertPresentation("Evralix noticed something in a chat", "Open Evralix to read it.",
            open.Count > 0, shown.Alert.Id, toast, true);
    }
}
