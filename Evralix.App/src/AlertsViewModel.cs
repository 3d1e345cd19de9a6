using System;
using System.Collections.Generic;
using System.Linq;
using Evralix.Core;

namespace Evralix.App;

/// <summary>
/// A device alert about one of the child's own chats, for the alert window
/// (SPEC §9.11). Child-safe by construction: it is built from the
/// alert's own fields, which the agent has already made child-safe, and carries
/// no account, machine, or household identifier. The inbox is display-only and
/// most recent first; dismissing is the one local action. Everything here is a
/// pure projection of the device alert store, so it is testable without WinForms.
/// </summary>
public sealed class AlertsViewModel
{
    private readonly Evralix.Storage.DeviceAlertStore _store;
    private readonly Func<Evralix.Core.AgentConfig> _cfg;
    private readonly Func<DateTimeOffset> _clock;

    public AlertsViewModel(Evralix.Storage.DeviceAlertStore store,
                             Func<Evralix.Core.AgentConfig> cfg,
                             Func<DateTimeOffset>? clock = null)
    {
        _store = store;
        _cfg = cfg;
        _clock = clock ?? (() => DateTimeOffset.Now);
        _store.Changed += () => Changed?.Invoke();
    }

    public event Action? Changed;

    /// <summary>The effective protection mode (SPEC §8.1b).</summary>
    public string Mode => Evralix.Core.ProtectionPolicy.Mode(_cfg());

    /// <summary>Whether an alert exists in this mode.</summary>
    public bool Visible => Evralix.Core.ProtectionPolicy.AlertsVisible(_cfg());

    /// <summary>Whether the child may only read (Supervised, SPEC §8.1b.1).</summary>
    public bool ReadOnly => Evralix.Core.ProtectionPolicy.AlertsReadOnly(_cfg());

    /// <summary>Show dismissed alerts too.</summary>
    public bool ShowDismissed { get; set; }

    /// <summary>Handed over in the child's voice.</summary>
    public string ModeText => ReadOnly
        ? "Your parent lets you read the alerts Evralix raises about your chats: the same alerts your parent sees, written for you. You can read them, not change or delete them. \"Reviewed\" means your parent has looked at it. They stay on this PC, encrypted, for 30 days."
        : Strings.ModeText(Mode);

    /// <summary>
    /// The grey note under the mode line in self-viewing: what happens to the
    /// alerts and the evidence (SPEC §8.1b). Null in any other mode.
    /// </summary>
    public string? ModeMore => Mode == "self"
        ? "Alerts, and the screenshots you allowed Evralix to keep, are kept on this PC, encrypted, for 30 days unless you delete them sooner. Evralix does not offer any setting that sends them to anyone."
        : null;

    /// <summary>
    /// The number on the tile badge: the unseen alerts. Zero in
    /// a device that does not keep alerts at all.
    /// </summary>
    public int UnreadCount => Visible ? _store.UnreadCount : 0;

    /// <summary>How many alerts are dismissed (for the restore toggle).</summary>
    public int DismissedCount =>
        _store.List().Count(a => a.State == "dismissed");

    public bool IsEmpty => Items().Count == 0;

    /// <summary>What to say when there is nothing to show.</summary>
    public string EmptyText => ReadOnly
        ? "No alerts right now. When Evralix raises an alert about one of your chats, your parent sees it and you can read it here too. Evralix can miss things, so trust your own judgement too."
        : ShowDismissed || DismissedCount <= 0
            ? "No alerts right now. Evralix only tells you when something looks like a real concern, and it can miss things, so trust your own judgement too."
            : "No open alerts. You dismissed the ones you had.";

    /// <summary>
    /// The inbox rows, newest first. Dismissed rows are hidden unless the child
    /// asked to see them. Empty where the agreement keeps no alerts, whatever
    /// the file still holds.
    /// </summary>
    public IReadOnlyList<AlertVm> Items()
    {
        if (!Visible) return Array.Empty<AlertVm>();
        var cfg = _cfg();
        return _store.List()
            .Where(a => ShowDismissed || a.State != "dismissed")
            .OrderByDescending(a => a.Alert.CreatedAt)
            .Select(a => ToVm(a, cfg))
            .ToList();
    }

    /// <summary>
    /// One alert by id, for the alert window's own screen. Null where
    /// the store holds no such alert.
    /// </summary>
    public AlertVm? Find(string id)
    {
        var a = _store.Get(id);
        return a is null ? null : ToVm(a, _cfg());
    }

    /// <summary>
    /// The agreed resource picker for this entry: what an alert chose for
    /// itself when it chose some, otherwise what the Settings configured. The two
    /// never mix.
    /// </summary>
    private static AlertVm ToVm(StoredAlert s, Evralix.Core.AgentConfig cfg)
    {
        var a = s.Alert;
        var resources = (a.Resources is { Length: > 0 } chosen ? chosen : cfg.HelpResources ?? [])
            .Select(r => new AlertResourceVm(r.Title, r.Text, r.Url, r.Kind))
            .ToList();
        var lines = a.FlaggedLines.OrderBy(l => l.T)
            .Select(l => new AlertLineVm(l.Child ? "You" : Strings.AlertSpeaker(l.Who),
                l.Text, l.Child, l.Ctx ?? false,
                DateTimeOffset.FromUnixTimeMilliseconds(l.T).ToLocalTime().ToString("t"), l.T))
            .ToList();
        return new AlertVm(
            a.Id, a.Title, a.Summary, a.Why, a.Guidance, lines, resources,
            a.Severity, Strings.AlertSeverity(a.Severity),
            DateTimeOffset.FromUnixTimeMilliseconds(a.CreatedAt).ToLocalTime().ToString("g"),
            Strings.AlertWhere(a.App, a.Site),
            s.State == "new", s.State == "dismissed",
            a.Updated, s.Screenshots, s.TextLines, a.Sensitive, a.CreatedAt,
            Strings.AlertTag(a.Categories),
            a.ReadOnly,
            a.ReadOnly ? (a.Reviewed ? "reviewed" : "new") : null);
    }

    /// <summary>
    /// The alert the window opens on. Dismissed alerts never decide
    /// which one the child lands on.
    /// </summary>
    public AlertVm? Newest()
    {
        if (!Visible) return null;
        var shown = _store.List().Where(a => a.State != "dismissed")
            .OrderByDescending(a => a.Alert.CreatedAt).ToList();
        // Where the child only reads, the newest one not yet seen comes
        // first, else the newest open one.
        var pick = ReadOnly
            ? shown.FirstOrDefault(a => a.State == "new") ?? shown.FirstOrDefault()
            : shown.FirstOrDefault();
        return pick is null ? null : ToVm(pick, _cfg());
    }

    /// <summary>The alert window's own list: the open alerts, newest first, dismissed ones removed regardless of the toggle.</summary>
    public IReadOnlyList<AlertVm> Open()
    {
        if (!Visible) return new List<AlertVm>();
        return _store.List()
            .Where(a => a.State != "dismissed")
            .OrderByDescending(a => a.Alert.CreatedAt)
            .Select(a => ToVm(a, _cfg()))
            .ToList();
    }

    /// <summary>How many alerts are still open.</summary>
    public int OpenCount => Visible
        ? _store.List().Count(a => a.State != "dismissed")
        : 0;

    /// <summary>The inbox was opened.</summary>
    public void MarkSeen(string id) => _store.MarkSeen(id);

    /// <summary>
    /// Remove one alert and every screenshot of it (SPEC §9.11.1). Only
    /// where this is the device's own copy: a parent's review is theirs to keep.
    /// </summary>
    public bool Delete(string id) => !ReadOnly && _store.Delete(id);

    /// <summary>
    /// Remove everything the device has kept, with the same limit.
    /// </summary>
    public int DeleteAll() => !ReadOnly ? _store.DeleteAll() : 0;

    public bool Dismiss(string id) => !ReadOnly && _store.Dismiss(id);

    /// <summary>
    /// What the device kept as evidence for one alert, for the window's own
    /// "View the screenshots" (SPEC §10.1.1). Null where there is no
    /// trace to show.
    /// </summary>
    public Evralix.Core.LocalEvidence? Screenshots(string id)
    {
        var e = _store.LoadEvidence(id);
        return e is null || (e.Frames.Count == 0 && e.TextLines.Count == 0) ? null : e;
    }
}
