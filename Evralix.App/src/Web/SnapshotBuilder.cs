/*
 * Turns the live agent into bounded, plain records for the page. The constructor builds one
 * HomeViewModel and one AlertsViewModel over the AgentController, and every later call reads
 * through them. State assembles the whole UiState on each call: status, today's counts, status
 * panel, info block and alert list, plus an optional first-run block and short notice. Detail
 * builds one alert's page and adds screenshot metadata from LocalEvidence. Every string passes
 * through Cap or CapN, every list through Take, and numbers are clamped, so the page always
 * receives sizes within fixed limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Evralix.App.UI;
using Evralix.CloudClient;
using Evralix.Core;

namespace Evralix.App.Web;

/// <summary>
/// Reads the live agent and writes one immutable <see cref="UiState"/>.
///
/// It turns the rich view-models into the cut-down shapes that cross the bridge: single-line,
/// capped text, plain string tags for the enums, no timestamps other than epoch milliseconds.
/// </summary>
public sealed class SnapshotBuilder
{
    /// <summary>
    /// Kept so State can read the unread count straight from the agent's alert store.
    /// </summary>
    private readonly AgentController _c;
    private readonly HomeViewModel _home;
    private readonly AlertsViewModel _alerts;

    /// <summary>
    /// The two view models are created once here and reused by every State and Detail call.
    /// </summary>
    public SnapshotBuilder(AgentController c)
    {
        _c = c;
        _home = new HomeViewModel(c);
        // The config is passed as a lambda, so the view model reads c.Config.Raw each time it
        // calls it, not a value fixed at construction. ShowDismissed is on so dismissed alerts are
        // in the list; State separates active ones from them itself.
        _alerts = new AlertsViewModel(c.Alerts, () => c.Config.Raw) { ShowDismissed = true };
    }

    /// <summary>The read model behind the Alerts page.</summary>
    public AlertsViewModel Alerts => _alerts;

    public HomeViewModel Home => _home;

    // ────────────────────────────────────────────────── ids

    /// <summary>An id from the page that is safe to look up: letters, digits, '.', '_' and '-', and short.</summary>
    public static bool IdOk(string? id) => id != null && IdRx.IsMatch(id);

    /// <summary>
    /// Anchored, 1 to 64 characters from the set: "a1-b.c" matches, while "" and "a/b" do not.
    /// </summary>
    private static readonly Regex IdRx = new("^[A-Za-z0-9._-]{1,64}$", RegexOptions.CultureInvariant);

    // ────────────────────────────────────────────────── caps

    /// <summary>One line, capped. The page is not trusted to keep text short or single-line.</summary>
    private static string Cap(string? s, int n)
    {
        // Null and empty both become "", so callers never pass null on.
        if (string.IsNullOrEmpty(s)) return "";
        // When over the limit, n-1 characters are kept and "…" is added, so the result is exactly
        // n long: Cap("abcdef", 4) gives "abc…".
        return s.Length > n ? s[..(n - 1)] + "…" : s;
    }

    /// <summary>
    /// Whitespace-only text becomes null here, so the field is left out rather than sent blank:
    /// CapN("  ", 10) is null, while Cap("  ", 10) returns "  ".
    /// </summary>
    private static string? CapN(string? s, int n) => string.IsNullOrWhiteSpace(s) ? null : Cap(s, n);

    /// <summary>
    /// Materialises at most n items, so a long source is only read up to the limit.
    /// </summary>
    private static T[] Take<T>(IEnumerable<T> e, int n) => e.Take(n).ToArray();

    // ────────────────────────────────────────────────── strings

    /// <summary>The words the page is allowed to show.</summary>
    public static SortedDictionary<string, string> Labels() => new(StringComparer.Ordinal)
    {
        ["appName"] = "Evralix",
        ["tagline"] = "Here to help keep you safe online",
        ["back"] = "Back",
        ["loading"] = "Loading...",
        ["version"] = "Evralix",
        ["navLabel"] = "Evralix",
        ["navHome"] = "Home",
        ["navAlerts"] = "Alerts",
        ["navAbout"] = "What Evralix does",
        ["navHelp"] = "Help",
        ["navSettings"] = "Settings",
        ["navNewCount"] = "{n} new",
        ["skipToContent"] = "Skip to content",
        ["pauseQuitHead"] = "Pause or quit",
        ["fullNoticeHint"] = "Everything Evralix does on this PC, what it looks for, what it never does and who sees what.",
        ["tabsLabel"] = "Show alerts",
        ["tabNew"] = "New",
        ["tabReviewed"] = "Reviewed",
        ["tabAll"] = "All",
        ["backToAlerts"] = "All alerts",
        ["emptyNew"] = "Nothing new. Older alerts are under Reviewed and All.",
        ["emptyReviewed"] = "No reviewed alerts yet.",
        ["newBadge"] = "New",
        ["updatedBadge"] = "Updated",
        ["reviewedBadge"] = "Reviewed",
        ["reviewedHint"] = "Your parent has looked at this alert.",
        ["newForParentHint"] = "Your parent has not marked this alert as reviewed yet.",
        ["allQuiet"] = "All quiet",
        ["seeAllAlerts"] = "See all alerts",
        ["openAlert"] = "Open this alert",
        ["today"] = "Today",
        ["todayNote"] = "Evralix's AI checks these chats. They are not shown to anyone unless something worrying is found. These numbers are only counts.",
        ["doesHead"] = "What Evralix does and who sees what",
        ["looksAt"] = "What Evralix is doing",
        ["whoSeesHead"] = "Who sees alerts",
        ["readFullNotice"] = "Read the full notice",
        ["helpHead"] = "Help and support",
        ["statusHead"] = "Status",
        ["guardianAlertsLine"] = "Serious concerns go to your parent. They are not shown on this PC.",
        ["runTest"] = "Run a test",
        ["runTestHint"] = "Check that Evralix works from start to finish. It takes about a minute and sends a test alert.",
        ["alertsTitle"] = "Your alerts",
        ["alertsBackToHome"] = "Home",
        ["selectAlert"] = "This alert is no longer on this PC.",
        ["showDismissed"] = "Show alerts I dismissed",
        ["hideDismissed"] = "Hide alerts I dismissed",
        ["deleteAll"] = "Delete all alerts",
        ["whatHappened"] = "What happened",
        ["whyRaised"] = "Why Evralix raised this",
        ["whatYouCanDo"] = "What you can do",
        ["whereToGetHelp"] = "Where to get help",
        ["copySummary"] = "Copy summary",
        ["copied"] = "Copied",
        ["dismissAlert"] = "Mark as reviewed",
        ["deleteAlert"] = "Delete this alert",
        ["forYouTitle"] = "Alerts",
        ["forYouSub"] = "Your parent lets you read the alerts Evralix raises about your chats: the same alerts your parent sees, written for you. You can read them, not change or delete them. \"Reviewed\" means your parent has looked at it. They stay on this PC, encrypted, for 30 days.",
        ["forYouEmpty"] = "No alerts right now. When Evralix raises an alert about one of your chats, your parent sees it and you can read it here too. Evralix can miss things, so trust your own judgement too.",
        ["readOnlyNote"] = "This is a read-only copy for you.",
        ["whatWasSaid"] = "What was said",
        ["concernStarts"] = "Evralix's concern starts here",
        ["showEarlier"] = "Show {n} earlier messages",
        ["showLater"] = "Show {n} later messages",
        ["you"] = "You",
        ["noLines"] = "The text of this chat is not kept with this alert.",
        ["screenshots"] = "Screenshots I kept",
        ["noScreenshots"] = "No screenshots were kept for this alert.",
        ["screenshotOf"] = "Screenshot {i} of {n}, taken at {time}",
        ["lightboxClose"] = "Close",
        ["lightboxPrev"] = "Previous screenshot",
        ["lightboxNext"] = "Next screenshot",
        ["lightboxHint"] = "Use the left and right arrow keys to move between screenshots. Press Escape to close.",
        ["codeLabel"] = "Code",
        ["codePlaceholder"] = "XXXX-XXXX",
        ["noticeBack"] = "Back",
        ["fullNoticeTitle"] = "What Evralix does",
        ["looksFor"] = "What Evralix looks for",
        ["doesNot"] = "What Evralix does not do",
        ["whoSees"] = "Who sees what",
        ["switchedOn"] = "What is switched on",
        ["switchedOff"] = "What is switched off",
        ["talkToSomeone"] = "Talk to your parent",
    };

    // ────────────────────────────────────────────────── views-of

    private static string ToneOf(HomeTone t) => t switch
    {
        HomeTone.Good => "good", HomeTone.Warn => "warn", HomeTone.Bad => "bad", _ => "neutral"
    };

    /// <summary>
    /// Any HomeAction not named here, including None, comes out as "none".
    /// </summary>
    private static string ActionOf(HomeAction a) => a switch
    {
        HomeAction.Connect => "connect", HomeAction.Resume => "resume",
        HomeAction.ReadNote => "readNote", HomeAction.SeeNext => "seeNext", _ => "none"
    };

    /// <summary>
    /// The default arm turns every HomeKind not named above into "graduated".
    /// </summary>
    private static string KindOf(HomeKind k) => k switch
    {
        HomeKind.On => "on", HomeKind.Paused => "paused",
        HomeKind.Unpaired => "unpaired", HomeKind.Removed => "removed",
        HomeKind.Offline => "offline", HomeKind.Blind => "blind",
        HomeKind.Stopped => "stopped", HomeKind.AwaitingNote => "awaitingNote",
        _ => "graduated"
    };

    private static UiResource Res(HelpResource r)
    {
        var url = r.Url;
        // A link is kept only if BridgeParser.IsHttps accepts it and it is at most 300 characters;
        // otherwise the resource is sent as text with no link.
        var usableUrl = url != null && BridgeParser.IsHttps(url) && url.Length <= 300 ? url : null;
        // Kind is narrowed to three tags: "crisis" and "report" pass through, and anything else,
        // null included, becomes "support".
        var kind = r.Kind is "crisis" or "report" ? r.Kind : "support";
        return new(Cap(r.Title, 120), Cap(r.Text, 400), usableUrl, kind);
    }

    /// <summary>
    /// The review state is only passed on for a read-only alert, and only as "new" or "reviewed".
    /// </summary>
    private static string? ReviewOf(AlertVm a) =>
        a.ReadOnly && a.Review is ("new" or "reviewed") ? a.Review : null;

    /// <summary>
    /// Severity is clamped to 1..4, so 0 becomes 1 and 7 becomes 4. The summary here is capped at
    /// 600 characters; Detail allows 1500.
    /// </summary>
    public UiAlertItem Item(AlertVm a) => new(
        a.Id, Cap(a.Headline, 200), Cap(a.Summary, 600),
        Math.Clamp(a.Severity, 1, 4), Cap(a.SeverityLabel, 60), a.CreatedAtMs, Cap(a.Where, 160),
        a.IsNew, a.IsDismissed, Cap(a.Tag, 80), ReviewOf(a));

    // ────────────────────────────────────────────────── pieces

    public UiConnect? Connect(FirstRunViewModel? vm)
    {
        // A null view model means State sends no first-run block.
        if (vm == null) return null;
        // Working, and any stage not listed, is reported as "working".
        var stage = vm.Stage switch
        {
            FirstRunStage.Connect => "connect",
            FirstRunStage.ConfirmTicket => "confirm",
            FirstRunStage.SignIn => "signin",
            FirstRunStage.Paired => "paired",
            FirstRunStage.Offline => "offline",
            FirstRunStage.Failed => "failed",
            _ => "working"
        };
        // The busy look is shown for Connect as well as Working, but only Connect lets the user
        // type a code. A button's text is sent only when its Visible flag is set.
        var busyVisual = vm.Stage is FirstRunStage.Connect or FirstRunStage.Working;
        return new(
            stage, Cap(vm.Title, 200), Cap(vm.Body, 900), CapN(vm.Note, 500), CapN(vm.UserCode, 32),
            vm.PrimaryVisible ? CapN(vm.PrimaryText, 80) : null,
            vm.SecondaryVisible ? CapN(vm.SecondaryText, 80) : null,
            CanTypeCode: vm.Stage == FirstRunStage.Connect, Working: busyVisual);
    }

    /// <summary>
    /// The short notice shown before Evralix starts, with the accept or acknowledge choices.
    /// </summary>
    public static UiNotice? Notice(NoticeContext? n)
    {
        // With no context, State sends no notice.
        if (n == null) return null;
        // A missing text is replaced with a placeholder NoticeText, so the later read of
        // WhoSeesWhat does not hit null.
        var text = n.Notice.Text ?? new NoticeText("", null, null, null, "");
        // Accept is true only for an adult with RequireAck. It decides everything below: with
        // accept, two buttons and the consent footnote; for a child with RequireAck, one "OK"
        // button and a footnote saying no permission is asked; in every other case, one button and
        // no footnote.
        var accept = n.Accept;
        return new UiNotice(
            n.Adult,
            accept,
            Cap(n.Adult ? "Before Evralix starts" : Strings.NoticeShortGreeting(n.ChildName), 120),
            Cap(n.Adult
                ? "Evralix will run on this PC to help protect you online. It looks for risky messages in the games and apps you chat in, and it also looks at what you type in web browsers. You can see this window and the Evralix icon any time, and you can remove Evralix whenever you want."
                : "Evralix is installed on this PC to help keep you safe online. It looks for risky messages in the games and apps you chat in, and it also looks at what you type in web browsers. You can see this window and the Evralix icon any time.", 700),
            Cap(NoticeSummaryForm.WhoLine(n.Mode, text.WhoSeesWhat, n.ChildCanReadAlerts), 500),
            accept ? "I have read this and I want Evralix on this computer" : "OK, got it",
            accept ? "Not now" : null,
            accept
                ? "This records that you were told what Evralix does. You choose each permission in your own account, and you can remove Evralix at any time."
                : n.RequireAck && !n.Adult
                    ? "This is not asking for your permission - that is your parent's choice. It only records that you have read and understood this."
                    : null,
            "Read the full notice");
    }

    /// <summary>
    /// The full notice, with the purposes split into "switched on" and "switched off".
    /// </summary>
    public static UiFullNotice FullNotice(ChildNotice notice, bool adult, IReadOnlyCollection<string>? live = null)
    {
        // The same placeholder text is used as in Notice, and a null purpose list counts as empty.
        var text = notice.Text ?? new NoticeText("", null, null, null, "");
        var purposes = notice.Purposes ?? Array.Empty<NoticePurpose>();

        // A null view falls back to the server's own word for each one.
        var on = purposes.Where(p => live == null ? p.Live : live.Contains(p.Id)).ToList();
        // Except removes the purposes already in on, and as a set operation it also drops
        // duplicates. With A marked Live and B not, a null live gives on [A] and off [B]; live =
        // {"B"} gives on [B] and off [A].
        var off = purposes.Except(on).ToList();

        // Each list has its own cap, for example up to 40 paragraphs of 1500 characters and 20
        // purposes on each side. The talk-to-parent line is sent only to a child.
        return new(
            Adult: adult,
            Title: Cap(text.Title, 200),
            Subtitle: Cap(adult ? "Please read this. You decide whether Evralix goes on this computer." : "A note for you", 200),
            Paragraphs: Take((text.Body ?? Array.Empty<string>()).Select(x => Cap(x, 1500)), 40),
            LooksFor: Take((text.Categories ?? Array.Empty<string>()).Select(x => Cap(x, 200)), 40),
            DoesNot: Take((text.WhatWeDoNot ?? Array.Empty<string>()).Select(x => Cap(x, 300)), 40),
            WhoSees: CapN(text.WhoSeesWhat, 900),
            On: Take(on.Select(p => Cap(Strings.PurposeWords(p.Id), 300)), 20),
            Off: Take(off.Select(p => Cap(Strings.PurposeWords(p.Id), 300)), 20),
            Talk: adult ? null : CapN(Strings.NoticeTalkToParent(notice.GuardianContact), 400));
    }

    // ────────────────────────────────────────────────── the whole snapshot

    public UiState State(UiIntent intent, FirstRunViewModel? firstRun, NoticeContext? notice, string theme = "system")
    {
        var status = _home.Status();
        // Alerts whose id fails IdOk are dropped before the cap of 200 is applied, so those slots
        // hold only alerts the page can later open through Detail.
        var items = _alerts.Items().Where(a => IdOk(a.Id)).Select(Item).ToArray();
        // The first 200 are kept in the order the view model returns them.
        var bounded = items.Take(200).ToArray();
        // The active count comes from the bounded list, so it never exceeds 200, even when the
        // store holds more.
        var active = bounded.Where(i => !i.IsDismissed).ToArray();
        var today = _home.Today();

        // A null day gives no today block. Totals above int.MaxValue are clamped before the cast,
        // so 3,000,000,000 becomes 2,147,483,647 instead of wrapping.
        var uiToday = today == null ? null : new UiToday(
            (int)Math.Min(int.MaxValue, today.Totals.ChatsDetected),
            (int)Math.Min(int.MaxValue, today.Totals.TextScans),
            (int)Math.Min(int.MaxValue, today.Totals.SegmentsReviewed),
            Cap(Strings.HomeTodayLine(
                today.Totals.ChatsDetected, today.Totals.TextScans, today.Totals.SegmentsReviewed), 200));

        // At most 10 rows. Tone is narrowed to good, warn or neutral, so "bad" shows as neutral.
        // At is kept only when present and not negative. An action and its text pass only for
        // "checkUpdates".
        var panel = new UiPanel(
            Take(_home.StatusRows().Select(r => new UiRow(
                Cap(r.Id, 24), Cap(r.Label, 60), Cap(r.Value, 300),
                r.Tone is "good" or "warn" ? r.Tone : "neutral",
                r.At is { } at and >= 0 ? at : null,
                // The button beside a row only ever does one thing: ask for a check.
                r.Action == "checkUpdates" ? r.Action : null,
                r.Action == "checkUpdates" ? CapN(r.ActionText, 60) : null)), 10),
            Cap("Pause or quit from the Evralix icon in the tray (right-click).", 200));

        // Each text is capped and lists are limited to 20 lines and 12 resources, the resources
        // being filtered through Res.
        var info = new UiInfo(
            Cap(_home.WhoSees(), 900),
            CapN(_home.WhoSeesMore, 900),
            Take(_home.LooksAt().Select(x => Cap(x, 300)), 20),
            CapN(_home.HelpContact, 400),
            Take(_home.Resources.Select(Res), 12));

        // When alerts are not shown, the unread count is sent as 0 rather than read from the
        // store.
        var alerts = new UiAlertsBlock(
            _home.ShowAlerts, _home.ReadOnlyAlerts,
            active.Length, _home.ShowAlerts ? _c.Alerts.UnreadCount : 0,
            Cap(_alerts.EmptyText, 400), bounded);

        // Labels() builds a new dictionary on every call, so each snapshot carries its own copy.
        return new UiState(
            Cap(_home.Version, 40),
            theme,
            intent,
            Labels(),
            new UiStatus(KindOf(status.Kind), Cap(status.Title, 160), Cap(status.Detail, 500),
                ToneOf(status.Tone), ActionOf(status.Action), CapN(status.ActionText, 80)),
            _home.Mode, Cap(_home.ChildName, 80), uiToday,
            CapN(_home.NotReadingLine(), 200), panel, alerts, info,
            Connect(firstRun), Notice(notice));
    }

    // ────────────────────────────────────────────────── the alert page

    public UiAlertDetail? Detail(string id, LocalEvidence? evidence)
    {
        // Detail repeats the checks State uses, so an alert that could not be listed cannot be
        // opened by id either.
        var a = _alerts.Find(id);
        // Returns null when the alert is missing, when the alerts view is not Visible, or when its
        // id fails IdOk.
        if (a == null || !_alerts.Visible || !IdOk(a.Id)) return null;

        // Only metadata for each frame is sent, never the image bytes: the index, time, process,
        // width and height clamped to 1..8192, and the JPEG byte length capped at 8,000,000. At
        // most 40 frames; with no evidence the list is empty.
        var frames = evidence?.Frames.Select((f, i) => new UiFrame(
                i, f.Ts, Cap(f.Process, 80),
                Math.Clamp(f.W, 1, 8192), Math.Clamp(f.H, 1, 8192), Math.Min(f.Jpeg.Length, 8_000_000)))
            .Take(40).ToArray()
            ?? Array.Empty<UiFrame>();

        // The alert's resources are copied into HelpResource so they go through the same link and
        // kind rules as Res. Line ids are made from position ("l0", "l1", …), time is floored at
        // 0, and at most 300 lines of 2000 characters are sent.
        return new UiAlertDetail(
            a.Id, Cap(a.Headline, 200), Math.Clamp(a.Severity, 1, 4), Cap(a.SeverityLabel, 60),
            a.CreatedAtMs, Cap(a.Where, 160), a.IsNew, a.IsDismissed, a.Updated,
            Cap(a.Summary, 1500), Cap(a.Why, 1500), Take(a.Guidance.Select(x => Cap(x, 400)), 12),
            Cap(a.Tag, 80),
            Take(a.Resources.Select(r => Res(new HelpResource
            {
                Title = r.Title, Text = r.Text, Url = r.Url, Kind = r.Kind
            })), 12),
            Take(a.Lines.Select((l, i) => new UiLine(
                Cap($"l{i}", 64), Cap(l.Speaker, 80), l.IsYou, l.IsContext, Math.Max(0, l.T), Cap(l.Text, 2000))), 300),
            frames, a.ReadOnly, ReviewOf(a));
    }
}
