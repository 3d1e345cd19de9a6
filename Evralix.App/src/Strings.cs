/*
 * Holds every piece of user-facing English text for the app as compile-time constants, plus static
 * helpers that build sentences from runtime values such as counts, times, names and mode or
 * category codes. The constants carry no logic. The helpers choose wording with switch expressions
 * and conditionals, for example singular versus plural, a fallback when a name is blank, or a
 * default phrase for an unrecognised code. Codes are matched exactly and case-sensitively: an
 * unknown permission id comes back as the id itself, an unknown speaker code as given, and an
 * unknown alert category is skipped. Some helpers reuse other members, so TransOcrBody embeds
 * KeepsLocalFor, FirstRunTicketBody falls back to StatusAccountYours, and UpdateState returns
 * UpdateLineNote. No state is kept and no call order matters; times and dates are formatted with
 * the current culture.
 */
namespace Evralix.App;

/// <summary>
/// All user-facing text for the PC app, kept in one place and in plain English.
/// </summary>
public static class Strings
{
    /// <summary>
    /// The product name on its own. TrayHeader, the Tip constants and WebVersionPrefix each spell
    /// out the same word in their own literals, so a rename has to touch each of them. Public const
    /// values are copied into any other assembly that references them at compile time, so such
    /// assemblies must be rebuilt to see an edit.
    /// </summary>
    public const string TrayTitle = "Evralix";

    // Tray context menu
    public const string MenuMonitors = "What Evralix monitors";

    // The full notice
    public const string MenuDoes = "What Evralix does";
    public const string MenuStatus = "Status";
    /// <summary>
    /// The three trailing dots here are plain periods, as in the other items that open a further
    /// window; only TestRunning uses the single ellipsis character.
    /// </summary>
    public const string MenuConnect = "Connect this computer...";
    public const string MenuAcknowledge = "I understand what Evralix does...";
    /// <summary>
    /// PIN-gated menu labels come in three families: these with "(parent PIN)", MenuPause15Pin and
    /// its siblings with "(guardian PIN)", and MenuPause15Self and its siblings with no suffix.
    /// Nothing in this class selects between them.
    /// </summary>
    public const string MenuPause15 = "Pause for 15 minutes (parent PIN)";
    public const string MenuPause60 = "Pause for 1 hour (parent PIN)";
    /// <summary>
    /// Carries no PIN suffix in any family; only the pause and quit labels are marked as needing a
    /// PIN.
    /// </summary>
    public const string MenuResume = "Resume monitoring now";
    public const string MenuQuit = "Quit Evralix... (parent PIN)";

    // Simple statuses and the tray tooltip.
    public const string StateActive = "Active";
    /// <summary>
    /// The State words are short status values. TrayHeader wraps any of them, so
    /// TrayHeader(StatePaused) gives "Evralix - Paused".
    /// </summary>
    public const string StatePaused = "Paused";
    /// <summary>
    /// StateBlind, TipBlind, StBlind and HomeBlindTitle describe the same condition in four
    /// separate literals of different length.
    /// </summary>
    public const string StateBlind = "Can't see the screen";
    public const string StateOffline = "Offline";
    /// <summary>
    /// StateUnpaired, TipUnpaired, StNotConnected, StatusNotConnected and HomeUnpairedTitle each
    /// carry the not-connected idea with their own text, so changing one leaves the others as they
    /// are.
    /// </summary>
    public const string StateUnpaired = "Not connected";
    /// <summary>
    /// Same words as TipStopped without the "Evralix - " prefix. Each Tip constant spells that
    /// prefix inline rather than getting it from TrayHeader.
    /// </summary>
    public const string StateStopped = "Paused by your parent";
    public const string StateAwaitingAck = "Waiting for you to read the notice";
    /// <summary>
    /// Fixed tooltip texts. The paused tooltip has no constant because it carries a time;
    /// TipPausedUntil builds it.
    /// </summary>
    public const string TipUnpaired = "Evralix - Not connected yet";
    public const string TipBlind = "Evralix - Can't see the screen right now";
    public const string TipOffline = "Evralix - Offline, will retry";
    public const string TipActive = "Evralix - Active";
    public const string TipStopped = "Evralix - Paused by your parent";
    public const string TipAwaitingAck = "Evralix - Please read the notice";

    // Tray balloons
    public const string BalloonRunningTitle = "Evralix is running";
    /// <summary>
    /// BalloonRunningBody and BalloonRunningShort are two lengths of the same message. Both refer
    /// to the lantern icon, as PairNote, TransMonitorsSub and FirstRunDoneBody also do.
    /// </summary>
    public const string BalloonRunningBody =
        "The lantern icon stays here while Evralix is running. Click it to see what Evralix monitors.";
    public const string BalloonRunningShort =
        "Monitoring is now on. Click the lantern to see what Evralix monitors.";
    /// <summary>
    /// The matching body has no constant because it needs the end time; BalloonPausedBody builds
    /// it.
    /// </summary>
    public const string BalloonPausedTitle = "Evralix is paused";

    // Stopped by the parent
    public const string StoppedTitle = "Evralix is paused by your parent";
    /// <summary>
    /// Each "\n\n" starts a new paragraph, so the text renders as two blocks. The literal is split
    /// with "+" only to keep source lines short, and the compiler joins constant pieces into one
    /// string.
    /// </summary>
    public const string StoppedBody =
        "Your parent has turned Evralix off for now, so it has stopped looking at this computer. " +
        "The pictures and chats Evralix had kept here were deleted, and Evralix is not sending anything.\n\n" +
        "If your parent turns it on again, Evralix will start by itself and will tell you. " +
        "You can ask your parent about it any time.";
    /// <summary>
    /// Pairs with StoppedBody, which says Evralix will tell the user when it is turned on again.
    /// </summary>
    public const string ResumedBody =
        "Your parent turned Evralix back on. You can see what it does in the Evralix icon in the taskbar.";

    // Pair window
    public const string PairWindowTitle = "Connect this computer to Evralix";
    public const string PairHeaderTitle = "Connect this computer";
    public const string PairHeaderSubtitle = "Set up Evralix with your parent";
    public const string PairHeading = "Enter the code from your parent";
    /// <summary>
    /// The escaped quotes put "Add a device" in quotation marks. The 8-character length and the
    /// 15-minute life stated here are repeated in PairErrBadCode, FirstRunConnectBody,
    /// BalloonNotConnectedBody and HomeUnpairedDetail, each as its own literal, with no shared
    /// value behind them.
    /// </summary>
    public const string PairHelp =
        "Ask your parent to open the Evralix parent portal, choose your profile, then \"Add a device\". " +
        "It shows an 8-character code that works for 15 minutes.";
    public const string PairConnect = "Connect";
    public const string PairNotNow = "Not now";
    /// <summary>
    /// The trailing dots mark an in-progress state, like the other "-ing..." strings in the class.
    /// </summary>
    public const string PairConnecting = "Connecting...";
    /// <summary>
    /// The escaped quotes name the "What Evralix monitors" page, the same words as MenuMonitors and
    /// TransWindowTitle.
    /// </summary>
    public const string PairNote =
        "Evralix is visible by design. After you connect, you will see a notice about what it does, " +
        "and the lantern icon is shown in the taskbar while Evralix is running. " +
        "You can open \"What Evralix monitors\" at any time.";
    /// <summary>
    /// The PairErr strings give one message per failure kind: bad code, rate limit, no network,
    /// service-side problem, generic, and region. Every one except PairErrRegion tells the user
    /// what to do next.
    /// </summary>
    public const string PairErrBadCode =
        "That code didn't work. Check it and try again, or ask your parent for a new one (codes last 15 minutes).";
    /// <summary>
    /// Asks for a one-minute wait as fixed text; FirstRunWaitSeconds is the form that takes an
    /// exact number of seconds.
    /// </summary>
    public const string PairErrRateLimited =
        "Too many tries. Please wait a minute and try again.";
    public const string PairErrOffline =
        "Couldn't reach Evralix. Check your internet connection and try again.";
    public const string PairErrOther =
        "Something went wrong on our side. Please try again in a moment.";
    /// <summary>
    /// Differs from PairErrOther only in not saying the problem is on the service side.
    /// </summary>
    public const string PairErrGeneric =
        "Something went wrong. Please try again.";
    public const string PairErrRegion =
        "Evralix isn't available where this computer is right now.";

    // The full notice window
    public const string NoticeWindowTitle = "What Evralix does";
    public const string NoticeHeaderSubtitle = "A note for you";
    /// <summary>
    /// Identical to what KeepsLocalFor(8) returns, because that method wraps the same sentences
    /// around the number. If the real buffer length differs, the fixed "about 8" here no longer
    /// matches it.
    /// </summary>
    public const string KeepsLocal =
        "Evralix keeps the last few minutes (about 8) of the chat area on this PC, encrypted, " +
        "and removes it after that time. Evralix only sends text for checking when you are chatting, " +
        "and keeps it only if something worrying is found.";
    /// <summary>
    /// A heading only. None of the five notice section headings here has a body text defined in
    /// this class.
    /// </summary>
    public const string NoticeLooksFor = "What Evralix looks for";
    public const string NoticeDoesNot = "What Evralix does not do";
    public const string NoticeWhoSees = "Who sees what";
    public const string NoticeSwitchedOn = "What is switched on";
    public const string NoticeSwitchedOff = "What is switched off";
    /// <summary>
    /// NoticeOk and NoticeClose are two alternative button labels; NoticeAck is the longer
    /// acknowledgement wording.
    /// </summary>
    public const string NoticeOk = "OK, I understand";
    public const string NoticeClose = "Close";
    /// <summary>
    /// Same text as MenuMonitors and TransWindowTitle, kept as a separate constant.
    /// </summary>
    public const string NoticeMore = "What Evralix monitors";
    public const string NoticeAck = "I understand what Evralix does on this computer";
    public const string NoticeAckNotNow = "Not now";
    /// <summary>
    /// The " - " is a spaced hyphen, not a dash character, which matches the separator used in the
    /// Tip constants.
    /// </summary>
    public const string NoticeAckExplain =
        "This is not asking for your permission - that is your parent's choice. " +
        "It only records that you have read and understood this.";

    // Parent PIN prompt
    public const string PinWindowTitle = "Parent PIN";
    /// <summary>
    /// The parent-mode subtitle; PinHeaderSubtitleSelf is the self-mode counterpart.
    /// </summary>
    public const string PinHeaderSubtitle = "This needs a parent";
    public const string PinConfirm = "Confirm";
    public const string PinCancel = "Cancel";
    /// <summary>
    /// Two paragraphs separated by "\n\n". The text says anyone can proceed while no PIN exists;
    /// nothing in this class checks whether one does.
    /// </summary>
    public const string PinNoneSet =
        "No parent PIN is set up yet, so anyone can do this for now.\n\n" +
        "Ask your parent to set a PIN in the Evralix parent portal.";
    /// <summary>
    /// Lowercase because PinPrompt and PinPromptSelf insert it after "to": PinPrompt(ActionQuit)
    /// gives "Enter the parent PIN to quit Evralix."
    /// </summary>
    public const string ActionQuit = "quit Evralix";
    /// <summary>
    /// Same pattern as ActionQuit. Pause actions come from ActionPause instead, so ActionPause("1
    /// hour") gives "pause Evralix for 1 hour".
    /// </summary>
    public const string ActionUninstall = "uninstall Evralix";

    // Transparency page
    public const string TransWindowTitle = "What Evralix monitors";

    // The transparency view: every monitor and its current value.
    public const string TransHeaderSubtitle = "Evralix is visible by design. This page describes what it does.";
    /// <summary>
    /// A single lowercase word. No helper in this class inserts it into another string.
    /// </summary>
    public const string TransYou = "you";
    /// <summary>
    /// The parent-set variant. TransMonitorsSubSelf and TransMonitorsSubDeviceOnly keep its second
    /// sentence word for word and change only the first.
    /// </summary>
    public const string TransMonitorsSub = "Set by your parent. Evralix is visible by design: the lantern icon is shown in the taskbar while it runs.";
    public const string TransOcrHead = "Chat text on screen";
    public const string TransTypedHead = "What you type in games, chat apps and web browsers";

    /// <summary>Shown when typed-message monitoring is switched off.</summary>
    public const string TransTypedOffBody =
        "Typed-message monitoring is off. Evralix does not look at what you type, so it cannot tell when you " +
        "start chatting in a game: chats in games are not monitored. Chat apps are only checked when your " +
        "parent has switched on reading the chat on screen.";
    /// <summary>
    /// The on counterpart of TransTypedOffBody. The two share no sentences, so wording about games
    /// and chat apps is kept in each one separately.
    /// </summary>
    public const string TransTypedBody =
        "What you type in chats and on web pages. In games Evralix only counts typing that looks like " +
        "chatting, not game keys. Pages such as sign-in and checkout are skipped. Evralix is designed to " +
        "skip password fields and card numbers.";
    public const string TransVoiceHead = "Voice chat";
    /// <summary>
    /// The "voice-transcription" line in PurposeWords makes the same promise not to save audio, in
    /// its own words.
    /// </summary>
    public const string TransVoiceBody = "Voice is turned into text on this computer. Evralix does not record, save or send the audio.";
    public const string TransShotsHead = "Short-term screenshots";
    /// <summary>
    /// Sums up parent-excluded apps in general terms; TransExcluded and TransExcludedLocal list
    /// such apps by name.
    /// </summary>
    public const string TransNeverRead = "Skipped: password fields (by design), and any app your parent excludes.";
    public const string TransSentHead = "What is sent to your parent";
    /// <summary>
    /// Its first two sentences match TransSentBodyLocal word for word. Only the ending differs:
    /// here kept chats reach the parent.
    /// </summary>
    public const string TransSentBody =
        "Only chats you took part in are checked: from about 5 minutes before you typed to 5 minutes after. " +
        "Names, emails, phone numbers and addresses are replaced on this computer before text is sent. " +
        "Chats that look fine are discarded and not kept; only chats with something worrying are kept and " +
        "reach your parent.";
    public const string TransWhySub = "These are the things your parent has switched on for you.";
    public const string TransWhyHead = "Why Evralix is on";
    public const string TransWhyNone = "Nothing is switched on right now.";
    public const string TransWhoHead = "Who can see alerts";
    /// <summary>
    /// Word for word the same as ModeGuardian. The two constants are independent, so an edit to one
    /// has to be copied to the other to keep them equal.
    /// </summary>
    public const string TransWhoDefault =
        "Your parent (the person who set Evralix up) sees alerts. Evralix does not offer any setting that shows " +
        "them to anyone else, and Evralix staff do not read your chats as part of running the service.";
    public const string TransTalkHead = "Talk to your parent";
    /// <summary>
    /// The heading form. TransDiscoveryOn and TransDiscoveryOff repeat these words with ": on" or
    /// ": off" as whole constants rather than building on this one.
    /// </summary>
    public const string TransDiscoveryHead = "Helping improve app support (anonymous)";
    public const string TransDiscoveryOn = "Helping improve app support (anonymous): on";
    public const string TransDiscoveryOff = "Helping improve app support (anonymous): off";
    /// <summary>
    /// Pairs with TransDiscoveryBodyOff. TransDiscoverySent heads a list of shared app names, and
    /// TransDiscoveryNone stands in when that list is empty.
    /// </summary>
    public const string TransDiscoveryBodyOn =
        "Sometimes, when you type in an app Evralix does not know yet, it tells us the app's name " +
        "so we can add support for it. It is designed to send only the app's name, not what you type " +
        "or what is on your screen, and it is not linked to your name.";
    public const string TransDiscoveryBodyOff =
        "Evralix is not sharing anything about the apps you use. Your parent can turn this on or off.";
    /// <summary>
    /// Ends with a colon so a list can follow it.
    /// </summary>
    public const string TransDiscoverySent = "Last apps shared (name only):";
    public const string TransDiscoveryNone = "Nothing has been shared yet.";
    public const string TransStatusHead = "Status";
    public const string TransStatusSub = "Updates every few seconds.";
    /// <summary>
    /// One of the two banner texts, with TransBannerGraduated; both state that nothing is being
    /// sent.
    /// </summary>
    public const string TransBannerStopped =
        "Evralix is paused by your parent. It has stopped looking at this computer and is not sending anything.";
    public const string TransReportsHead = "What was reported about you";
    /// <summary>
    /// The 30-day window is fixed text. TransReportsCount repeats "in the last 30 days" in its own
    /// literal, so both need changing together.
    /// </summary>
    public const string TransReportsSub = "The last 30 days. Only the basics are shown, not the chat itself.";
    public const string TransReportsU10 = "Your parent can see chats that were flagged. You can ask them about it any time.";
    /// <summary>
    /// TransReportsLoading, TransReportsError and TransReportsNone cover the loading, failed and
    /// empty outcomes of the reports section.
    /// </summary>
    public const string TransReportsLoading = "Loading...";
    public const string TransReportsError = "Can't load this right now. Try again when Evralix is online.";
    public const string TransReportsNone = "Nothing has been reported about you.";
    public const string TransRefresh = "Refresh";
    public const string TransClose = "Close";

    // Status rows
    public const string HistoryOff = "Not kept (off)";
    /// <summary>
    /// UpdateState returns this for "idle", "probation", the empty string and any state it does not
    /// recognise.
    /// </summary>
    public const string UpdateLineNote = "Evralix updates itself quietly in the background.";

    /// <summary>
    /// The label column of the status rows. Each is a short noun phrase with no trailing
    /// punctuation.
    /// </summary>
    public const string RowScreen = "Screen reading";
    public const string RowTyping = "Typing";
    public const string RowVoice = "Voice chat";
    public const string RowConnection = "Connection to Evralix";
    public const string RowParent = "Parent controls";
    public const string RowUpdate = "Updates";
    /// <summary>
    /// HistoryOff and HistoryOn(minutes) are the off and on wordings for this subject.
    /// </summary>
    public const string RowHistory = "Recent chat pictures";
    public const string RowLastShot = "Last screenshot";
    public const string RowLastLine = "Last chat line seen";
    public const string RowPending = "Waiting to be sent";
    public const string RowVersion = "Evralix version";

    /// <summary>
    /// Short status values. StWorkingNoAudio is StWorking with an audio note added in parentheses.
    /// </summary>
    public const string StNotRunning = "Not running";
    public const string StWorking = "Working";
    public const string StWorkingNoAudio = "Working (no audio is saved)";
    /// <summary>
    /// The parenthesis tells an "off by choice" state apart from StOff, which is the bare word.
    /// </summary>
    public const string StOffByParent = "Off (not turned on by your parent)";
    public const string StDegraded = "Working, but with problems";
    public const string StBlind = "Can't see the game screen right now";
    public const string StPausedState = "Paused";
    public const string StProblem = "Problem";
    public const string StPausedByParent = "Paused by a parent";
    /// <summary>
    /// StPausedByParent and StStoppedByParent word a pause and a stop differently.
    /// </summary>
    public const string StStoppedByParent = "Stopped by your parent";
    public const string StNotConnected = "Not connected yet";
    public const string StRemoved = "This computer was removed by your parent";
    public const string StMonitoringOn = "Monitoring is on";
    /// <summary>
    /// Lowercase so it reads as a value after a label; StatusNever is the separate, capitalised
    /// "Not yet" form.
    /// </summary>
    public const string StNever = "never";
    public const string StOff = "Off";
    public const string StNothing = "Nothing";

    // Single-page window wording
    public const string NavLabel = "Evralix";
    /// <summary>
    /// The navigation labels, unlike most other texts, have no trailing punctuation.
    /// </summary>
    public const string NavHome = "Home";
    public const string NavAlerts = "Alerts";
    public const string NavAbout = "What Evralix does";
    public const string NavHelp = "Help";
    public const string NavSettings = "Settings";
    /// <summary>
    /// The "{n}" is literal text, not C# interpolation, because this is a plain constant. Whatever
    /// displays it has to substitute the number. The same holds for WebShowEarlier, WebShowLater
    /// and WebScreenshotOf with {n}, {i} and {time}.
    /// </summary>
    public const string NavNewCount = "{n} new";
    public const string SkipToContent = "Skip to content";
    public const string PauseQuitHead = "Pause or quit";
    /// <summary>
    /// Lists the four subjects the full notice's section headings cover: what Evralix does, what it
    /// looks for, what it does not do, and who sees what.
    /// </summary>
    public const string FullNoticeHint = "Everything Evralix does on this PC, what it looks for, what it never does and who sees what.";

    // Alert tabs
    public const string TabsLabel = "Show alerts";
    /// <summary>
    /// TabsLabel names the tab group; TabNew, TabReviewed and TabAll are its tabs.
    /// </summary>
    public const string TabNew = "New";
    public const string TabReviewed = "Reviewed";
    public const string TabAll = "All";
    public const string BackToAlerts = "All alerts";
    /// <summary>
    /// Points to the other two tabs by name, so renaming TabReviewed or TabAll makes this text
    /// stale.
    /// </summary>
    public const string EmptyNew = "Nothing new. Older alerts are under Reviewed and All.";
    public const string EmptyReviewed = "No reviewed alerts yet.";

    // Under-18 view of the alerts about them, on their own device.
    public const string ForYouTitle = "Alerts";
    /// <summary>
    /// One long string on a single source line. Its 30-day keep period matches AlertsSub and
    /// ModeSelfMore, each stated as separate literal text.
    /// </summary>
    public const string ForYouSub = "Your parent lets you read the alerts Evralix raises about your chats: the same alerts your parent sees, written for you. You can read them, not change or delete them. \"Reviewed\" means your parent has looked at it. They stay on this PC, encrypted, for 30 days.";
    /// <summary>
    /// Ends with the same "trust your own judgement" advice as AlertsEmpty.
    /// </summary>
    public const string ForYouEmpty = "No alerts right now. When Evralix raises an alert about one of your chats, your parent sees it and you can read it here too. Evralix can miss things, so trust your own judgement too.";
    public const string ForYouReadOnlyNote = "This is a read-only copy for you.";
    public const string AlertReviewed = "Reviewed";
    /// <summary>
    /// ReviewedHint and NewForParentHint explain the two review states to the under-18 reader;
    /// AlertReviewed is the badge word.
    /// </summary>
    public const string ReviewedHint = "Your parent has looked at this alert.";
    public const string NewForParentHint = "Your parent has not marked this alert as reviewed yet.";
    public const string MenuChildAlerts = "Alerts";
    /// <summary>
    /// A generic title and body that name no detail from the chat itself.
    /// </summary>
    public const string ChildAlertToastTitle = "Evralix noticed something in a chat";
    public const string ChildAlertToastBody = "Open Evralix to read it.";
    /// <summary>
    /// WhoSeesChildViewMore is this text's second sentence on its own.
    /// </summary>
    public const string WhoSeesChildView = "Your parent sees Evralix's alerts. You can read the same alerts here too.";
    public const string WhoSeesChildViewMore = "You can read these alerts here too.";

    /// <summary>
    /// NoticeShortWhoGuardian with one more sentence about reading those alerts on this PC.
    /// </summary>
    public const string NoticeShortWhoGuardianView = "Your parent is told when Evralix finds something that may be risky. You can read those alerts on this PC too.";

    // First-run window (links the installed Evralix to the account)
    public const string FirstRunWindowTitle = "Set up Evralix";
    public const string FirstRunHeaderSubtitle = "Linking this PC to your Evralix account";
    public const string FirstRunChecking = "Getting things ready...";
    public const string FirstRunConnectTitle = "Connect to your parent's account";
    /// <summary>
    /// Two paragraphs separated by "\n\n"; the second, in parentheses, covers an adult setting it
    /// up for themselves. The inner quotes are escaped.
    /// </summary>
    public const string FirstRunConnectBody =
        "Ask your parent to open Evralix on the website, choose your profile and press \"Add a device\". " +
        "They will see an 8-character code. Type it here.\n\n" +
        "(An adult setting Evralix up for themselves uses the code from their own Evralix account.)";
    public const string FirstRunConnectButton = "Connect";
    public const string FirstRunBrowserInstead = "Sign in with a web browser instead";

    // The tray balloon when this PC is not linked yet.
    public const string BalloonNotConnectedTitle = "Evralix is not connected yet";
    /// <summary>
    /// Refers to the same 8-character code that PairHelp and FirstRunConnectBody describe.
    /// </summary>
    public const string BalloonNotConnectedBody = "Click here to connect this PC. You will need the 8-character code from your parent.";
    public const string FirstRunContinue = "Continue";
    public const string FirstRunNotRight = "This is not right";
    /// <summary>
    /// Introduces the self notice. SelfNoticeWindowTitle and SelfNoticeAck carry the title and
    /// acceptance wording for it.
    /// </summary>
    public const string FirstRunSelfNoticeIntro =
        "Before Evralix starts on this PC, please read the notice that follows and accept it.";

    // After sign-in: linking the device (the button, the sign-in page, done).
    public const string FirstRunLinking = "Linking this PC...";
    public const string FirstRunSignInTitle = "Sign in to link this PC";
    /// <summary>
    /// Refers to "this code", which FirstRunYourCode labels. The code itself is not part of this
    /// class.
    /// </summary>
    public const string FirstRunSignInBody =
        "A page opened in your browser. Sign in to your Evralix account there and, if it asks, " +
        "enter this code. You do not need to type anything into this window.";
    public const string FirstRunYourCode = "Your code";
    /// <summary>
    /// Trailing dots mark it as a waiting state, like FirstRunLinking.
    /// </summary>
    public const string FirstRunWaiting = "Waiting for you to finish in the browser...";
    public const string FirstRunCopyCode = "Copy code";
    public const string FirstRunOpenAgain = "Open the page again";
    public const string FirstRunUseCode = "Use a pairing code instead";
    /// <summary>
    /// FirstRunTicketGone and FirstRunTicketUnavailable both end by sending the user to sign in:
    /// one covers a used or expired link, the other a link that can't be used on this PC.
    /// </summary>
    public const string FirstRunTicketGone =
        "This download link was already used or has expired, so please sign in to link this PC.";
    public const string FirstRunTicketUnavailable =
        "This download link can't be used on this PC, so please sign in to link it.";

    // Errors: what went wrong, what to do.
    public const string FirstRunOfflineTitle = "Couldn't reach Evralix";
    /// <summary>
    /// The escaped quotes name the FirstRunRetry button, "Try again". Renaming that button leaves
    /// this sentence quoting the old words.
    /// </summary>
    public const string FirstRunOfflineBody =
        "Evralix is installed. Linking this PC will continue when you are online: press \"Try again\", " +
        "or just start Evralix again later.";
    public const string FirstRunRetry = "Try again";
    public const string FirstRunRateLimited = "Evralix is busy right now. Please try again in a moment.";
    public const string FirstRunDeniedTitle = "Sign-in was cancelled";
    /// <summary>
    /// Says the PC was not linked and offers another try, matching the FirstRunRetry label.
    /// </summary>
    public const string FirstRunDeniedBody = "The sign-in was cancelled in the browser, so this PC was not linked. You can try again.";
    /// <summary>
    /// A short body with no matching title constant here.
    /// </summary>
    public const string FirstRunExpiredBody = "The code ran out of time. A new one is ready.";
    public const string FirstRunDoneTitle = "Evralix is on";
    /// <summary>
    /// Names the "Run a test" item, the same words as MenuRunTest. Its "about a minute" matches
    /// HomeRunTestHint and TestRunning.
    /// </summary>
    public const string FirstRunDoneBody =
        "The lantern icon stays in the taskbar while Evralix is running. " +
        "Recommended: right-click it and choose Run a test to check that everything works (about a minute). " +
        "You can skip this and close this window.";
    public const string FirstRunClose = "Close";
    public const string FirstRunCannotLinkTitle = "This PC can't be linked yet";
    /// <summary>
    /// Both this and FirstRunCannotLink tell the user to fix something in their account and then
    /// try again. This one names email confirmation; the other stays general.
    /// </summary>
    public const string FirstRunEmailNotVerified =
        "Please confirm your email address in your Evralix account first (the email we sent you), then try again.";
    public const string FirstRunCannotLink =
        "This profile can't be linked right now. Please check your Evralix account (permissions and settings), then try again.";

    // Tray menu (additions for the single-page flow)
    public const string MenuOpen = "Open Evralix";
    public const string MenuPause = "Pause";
    public const string MenuRunTest = "Run a test";
    /// <summary>
    /// Says a test alert is sent, which TestIntro describes as not a real message.
    /// </summary>
    public const string HomeRunTestHint = "Check that Evralix works from start to finish. It takes about a minute and sends a test alert.";

    // Self-test
    public const string TestWindowTitle = "Evralix test";
    public const string TestHeaderSubtitle = "Evralix is checking that it works";
    /// <summary>
    /// Shown before the run. TestPassed and TestFailed are the two end results.
    /// </summary>
    public const string TestIntro =
        "This is a quick test. Evralix types a harmless test message into the box below and checks " +
        "that the whole chain works. Nothing here is a real message.";
    public const string TestChatLabel = "Evralix test chat";
    /// <summary>
    /// Kept lowercase and without punctuation, unlike the rest of the text in this class.
    /// </summary>
    public const string TestPhrase = "hi this is a evralix self test please ignore";
    public const string TestRun = "Run the test";
    public const string TestTryAgain = "Try again";
    public const string TestCopyCode = "Copy code";
    public const string TestClose = "Close";
    public const string TestPassed = "Test passed: Evralix is working end to end.";
    /// <summary>
    /// Refers to "the step above". Step names come from TestStep, where any value not matched
    /// earlier gets the last label, "Alert delivered".
    /// </summary>
    public const string TestFailed = "Test did not finish. See the step above for what to check.";
    /// <summary>
    /// Uses the single "…" character, where every other in-progress text here uses three periods.
    /// </summary>
    public const string TestRunning = "Testing… this takes about a minute.";

    // The single Evralix window
    public const string HomeWindowTitle = "Evralix";
    public const string HomeHeaderSubtitle = "Here to help keep you safe online";
    public const string HomeOnTitle = "Evralix is on";
    public const string HomeOnDetail = "It is looking for risky messages in the games and apps you chat in.";
    public const string HomePausedTitle = "Evralix is paused";
    public const string HomeResume = "Turn Evralix back on";
    public const string HomeUnpairedTitle = "Evralix is not connected yet";
    /// <summary>
    /// The parenthesis covers the adult-self case, as in FirstRunConnectBody.
    /// </summary>
    public const string HomeUnpairedDetail =
        "Connect this PC so Evralix can start. You need the 8-character code from your parent (or from your own Evralix account).";
    /// <summary>
    /// A removed PC shares HomeConnect's button wording with the unpaired state.
    /// </summary>
    public const string HomeRemovedDetail = "This PC was removed from the account. Connect it again to turn Evralix back on.";
    public const string HomeConnect = "Connect this PC";
    public const string HomeOfflineTitle = "Evralix is on, but offline";
    public const string HomeOfflineDetail = "It keeps checking chats on this PC and will reconnect on its own.";
    public const string HomeBlindTitle = "Evralix may not see some windows right now";
    /// <summary>
    /// Says typing is still checked while the screen can't be read.
    /// </summary>
    public const string HomeBlindDetail = "Full-screen games and some apps can be hard for Evralix to read. What you type is still checked.";
    /// <summary>
    /// Two titles for the same stopped state, one saying parent and one saying guardian;
    /// HomeStoppedDetail serves both.
    /// </summary>
    public const string HomeStoppedTitleGuardian = "Paused by your parent";
    public const string HomeStoppedTitleOther = "Paused by your guardian";
    public const string HomeStoppedDetail = "Evralix is not checking chats until it is turned back on.";
    public const string HomeAwaitingTitle = "There is a short note to read";
    public const string HomeAwaitingDetail = "It explains what Evralix does on this PC.";
    public const string HomeReadNote = "Read it now";
    public const string HomeGraduatedTitle = "Parent controls have ended";
    /// <summary>
    /// HomeSeeNext is the button that pairs with this text.
    /// </summary>
    public const string HomeGraduatedDetail = "You turned 18. See what happens next.";
    public const string HomeSeeNext = "See what's next";

    // Home: the latest alert.
    public const string HomeAlertsHead = "Your latest alert";
    /// <summary>
    /// The quiet state used when there is no latest alert to show.
    /// </summary>
    public const string HomeAlertsQuiet = "All quiet";
    public const string HomeSeeAll = "See all alerts";
    public const string HomeOpenAlert = "Open this alert";

    // The alert explainer and today's counts.
    public const string HomeWhatHappened = "What happened";
    /// <summary>
    /// Says serious concerns go to the parent and are not shown on this PC.
    /// </summary>
    public const string HomeGuardianAlerts = "Serious concerns go to your parent. They are not shown on this PC.";
    public const string HomeTodayHead = "Today";

    // Shown while the embedded window opens.
    public const string WebWindowOpening = "Opening Evralix...";
    public const string HomeLooksAtBrowser =
        "Evralix also looks at what you type in web browsers (not passwords, card numbers or pages " +
        "such as sign-in and checkout).";
    /// <summary>
    /// Says the Today numbers are only counts; HomeTodayLine builds the count line itself.
    /// </summary>
    public const string HomeTodayNote =
        "Evralix's AI checks these chats. They are not shown to anyone unless something worrying " +
        "is found. These numbers are only counts.";

    // Status (simple list)
    public const string HomeStatusHead = "Status";
    /// <summary>
    /// Labels for the simple status list; the values for each have their own constants and helpers
    /// below.
    /// </summary>
    public const string StatusConnection = "Connection";
    public const string StatusProfile = "Protected profile";
    public const string StatusReading = "Reading";
    public const string StatusCheckIn = "Last check-in";
    public const string StatusVersion = "Version";
    public const string StatusWho = "Who sees alerts";
    public const string StatusShared = "Shared PC";
    public const string StatusSkipped = "Skipped";
    public const string StatusNotConnected = "Not connected";
    public const string StatusRemoved = "This PC was removed from the account";
    /// <summary>
    /// A full sentence, unlike the other short status values.
    /// </summary>
    public const string StatusOffline = "Offline right now. Evralix keeps working and reconnects on its own.";
    /// <summary>
    /// The three account phrases are lowercase so StatusConnectedTo can append them:
    /// StatusConnectedTo(StatusAccountParent) gives "Connected to your parent's account".
    /// StatusAccountYours is also the fallback in FirstRunTicketBody and FirstRunSharedBody.
    /// </summary>
    public const string StatusAccountParent = "your parent's account";
    public const string StatusAccountGuardian = "your guardian's account";
    public const string StatusAccountYours = "your account";

    public const string StatusNever = "Not yet";
    /// <summary>
    /// StatusUpToDate and UpdUpToDate hold the same text. These update phrases are lowercase so
    /// they read well as the second part of StatusVersionLine, which puts ", " between the version
    /// and the phrase.
    /// </summary>
    public const string StatusUpToDate = "up to date";
    public const string StatusUpdateReady = "update ready";
    public const string StatusUpdateComing = "update on its way";
    /// <summary>
    /// Both problem phrases end by saying Evralix keeps running.
    /// </summary>
    public const string StatusUpdateProblem = "the last update did not work, Evralix keeps running";
    public const string StatusUpdateUnknown = "cannot check for updates right now, Evralix keeps running";
    public const string CheckForUpdates = "Check for updates";
    /// <summary>
    /// UpdChecking, UpdDownloading and UpdInstalling are progress phrases; only UpdInstalling warns
    /// of a restart.
    /// </summary>
    public const string UpdChecking = "checking for updates...";
    public const string UpdDownloading = "downloading update...";
    public const string UpdInstalling = "installing update, Evralix restarts in a moment";
    public const string UpdUpToDate = "up to date";
    /// <summary>
    /// The restart balloon's title and body; the body says the restart takes only a few seconds.
    /// </summary>
    public const string UpdRestartBalloonTitle = "Evralix is updating";
    public const string UpdRestartBalloonBody = "Evralix will restart in a moment to finish the update. It only takes a few seconds.";
    /// <summary>
    /// The "who sees alerts" values: the parent only, the parent plus a read-only view for the
    /// child, and this PC only.
    /// </summary>
    public const string StatusWhoGuardian = "Your parent";
    public const string StatusWhoGuardianView = "Your parent, and you (read-only)";
    public const string StatusWhoLocal = "Only you, on this PC";

    // Evralix was closed since the last start.
    public const string ClosedBalloonTitle = "Evralix was closed and has started again";
    /// <summary>
    /// The body adds that a screen picture and the names of open programs are kept from just before
    /// the close.
    /// </summary>
    public const string ClosedBalloonBody =
        "Your parent is told when this happens. Evralix also keeps a picture of the screen " +
        "and the names of the programs that were open just before.";
    public const string StatusRecentTyping = "Recent typing";
    /// <summary>
    /// StatusTamperTypingOn and HomeLooksAtTamperRing state the same rule in two separate wordings.
    /// </summary>
    public const string StatusTamperTypingOn = "Keeps the last few minutes of what you type, encrypted on this PC, and shows it to your parent only if Evralix is closed from outside.";
    public const string HomeLooksAtTamperRing =
        "Keeps the last few minutes of what you type, encrypted on this PC. It is shown to your parent only if Evralix is closed from outside Evralix.";
    /// <summary>
    /// Points to the tray icon's right-click menu for pausing and quitting.
    /// </summary>
    public const string StatusTrayHint = "Pause or quit from the Evralix icon in the tray (right-click).";

    public const string HomeDoesHead = "What Evralix does and who sees what";
    public const string HomeDoesLooksAt = "What Evralix is doing";
    public const string HomeWhoSeesHead = "Who sees alerts";
    public const string HomeFullNotice = "Read the full notice";
    public const string HomeAllDetails = "All details and status";
    public const string HomeHelpHead = "Help and support";
    /// <summary>
    /// The only help text here; no hotline or contact detail is part of this class.
    /// </summary>
    public const string HomeHelpNone =
        "If something is worrying you, tell someone you trust.";
    public const string HomeSettings = "Details";
    public const string HomePause = "Pause";
    /// <summary>
    /// HomePause15 and HomePause60 carry no PIN note, unlike MenuPause15 and MenuPause60.
    /// </summary>
    public const string HomePause15 = "Pause for 15 minutes";
    public const string HomePause60 = "Pause for 1 hour";
    public const string HomeQuit = "Quit";

    // The alert feed window
    public const string AlertsWindowTitle = "Your alerts";
    /// <summary>
    /// Says these alerts are kept encrypted on this PC.
    /// </summary>
    public const string AlertsWindowSub = "Shown only to you. Kept on this PC, encrypted.";
    public const string AlertsListHead = "Alerts";
    public const string AlertWhatHappened = "What happened";
    public const string AlertWhatYouCanDo = "What you can do";
    public const string AlertWhatWasSaid = "What was said";
    public const string AlertWhere1 = "Where";
    /// <summary>
    /// AlertCopied is the label shown in place of AlertCopySummary after a copy.
    /// </summary>
    public const string AlertCopySummary = "Copy summary";
    public const string AlertCopied = "Copied";
    public const string AlertDeleteThis = "Delete this alert";
    /// <summary>
    /// Marks the point in the shown lines where the concern begins; AlertEarlierContext and
    /// AlertHideEarlier cover the lines before it.
    /// </summary>
    public const string AlertConcernStarts = "Evralix's concern starts here";
    public const string AlertHideEarlier = "Hide earlier messages";
    public const string AlertEarlierContext = "Earlier";
    /// <summary>
    /// AlertNoLines covers an alert kept without chat text; AlertSelectOne covers an alert that is
    /// no longer on this PC.
    /// </summary>
    public const string AlertNoLines = "The text of this chat is not kept with this alert.";
    public const string AlertSelectOne = "This alert is no longer on this PC.";
    public const string AlertNew = "New";
    /// <summary>
    /// AlertYouWrote, AlertSpeakerYou and the quoted word in AlertLinesNote all read "You", each as
    /// its own constant.
    /// </summary>
    public const string AlertYouWrote = "You";

    // Short notice wording (the confirmation card)
    public const string NoticeShortWhat =
        "Evralix is installed on this PC to help keep you safe online. It looks for risky messages in the " +
        "games and apps you chat in, and it also looks at what you type in web browsers. You can see this " +
        "window and the Evralix icon any time.";
    /// <summary>
    /// The three NoticeShortWho texts cover the guardian, device-only and self cases that ModeText
    /// also distinguishes.
    /// </summary>
    public const string NoticeShortWhoGuardian = "Your parent is told when Evralix finds something that may be risky.";
    public const string NoticeShortWhoDeviceOnly =
        "Alerts are shown only to you, on this PC. Evralix does not offer any setting that sends them to your guardian.";
    /// <summary>
    /// The first sentence of NoticeShortWhoDeviceOnly on its own.
    /// </summary>
    public const string NoticeShortWhoSelf = "Alerts are shown only to you, on this PC.";
    public const string NoticeShortOk = "OK, got it";
    public const string NoticeReadFull = "Read the full notice";
    public const string NoticeShortWindowTitle = "About Evralix";
    /// <summary>
    /// Repeats NoticeShortWhat's middle sentence and adds that the user can remove Evralix whenever
    /// they want.
    /// </summary>
    public const string SelfNoticeShortWhat =
        "Evralix will run on this PC to help protect you online. It looks for risky messages in the " +
        "games and apps you chat in, and it also looks at what you type in web browsers. You can see this " +
        "window and the Evralix icon any time, and you can remove Evralix whenever you want.";

    // A guardian changed the alert mode. Shown the next time the mode is read.
    public const string ModeChangedTitle = "Your alert mode changed";
    public const string ModeChangedAck = "I understand";
    /// <summary>
    /// The same "not asking for your permission" framing as NoticeAckExplain.
    /// </summary>
    public const string ModeChangedNote =
        "This is not asking for your permission. It is here so you can see who gets alerts.";
    public const string ConfirmTitle = "Evralix";
    /// <summary>
    /// "\n\n" separates the question from the explanation. ConfirmUninstallSelf,
    /// ConfirmUninstallGraduated, ExitBlocked and ConfirmPauseSelf use the same layout.
    /// </summary>
    public const string ConfirmQuitSelf =
        "Quit Evralix?\n\nWhile it is closed, Evralix is not checking your chats and it does not send anything.";
    public const string ConfirmUninstallSelf =
        "Remove Evralix from this computer?\n\nEvralix will stop checking your chats, and the alerts and screenshots kept here will be deleted. You do not need anyone else's approval to do this.";
    public const string ConfirmUninstallGraduated =
        "Remove Evralix from this computer?\n\nYour parent's control has ended, so you can decide. The alerts and screenshots kept here will be deleted.";
    /// <summary>
    /// Says closing and removing are blocked until settings can be checked online.
    /// </summary>
    public const string ExitBlocked =
        "Evralix can't check its settings right now, so it can't be closed or removed from here.\n\nConnect to the internet and try again.";

    // Self-mode wording
    public const string PinWindowTitleSelf = "Your PIN";
    /// <summary>
    /// The self-mode PIN subtitle; PinPromptSelf gives the matching prompt sentence.
    /// </summary>
    public const string PinHeaderSubtitleSelf = "The PIN you set for yourself";
    public const string MenuPause15Self = "Pause for 15 minutes";
    public const string MenuPause60Self = "Pause for 1 hour";
    public const string MenuQuitSelf = "Quit Evralix...";
    /// <summary>
    /// The guardian-worded counterparts of MenuPause15, MenuPause60 and MenuQuit.
    /// </summary>
    public const string MenuPause15Pin = "Pause for 15 minutes (guardian PIN)";
    public const string MenuPause60Pin = "Pause for 1 hour (guardian PIN)";
    public const string MenuQuitPin = "Quit Evralix... (guardian PIN)";
    public const string PairHeaderSubtitleAny = "Set up Evralix on this computer";
    /// <summary>
    /// The escaped quotes name the "Add a device" step, as in PairHelp.
    /// </summary>
    public const string PairHelpSelf =
        "Setting Evralix up for yourself? Use the 8-character code from your own Evralix account " +
        "(\"Add a device\"). You will read and accept a short notice first.";
    public const string SelfNoticeWindowTitle = "Before Evralix starts";
    public const string SelfNoticeHeaderSubtitle = "Please read this. You decide whether Evralix goes on this computer.";
    /// <summary>
    /// A longer acceptance line than NoticeAck, stating that the user wants Evralix on the
    /// computer.
    /// </summary>
    public const string SelfNoticeAck = "I have read this and I want Evralix on this computer";
    public const string SelfNoticeNotNow = "Not now";
    public const string SelfNoticeAckExplain =
        "This records that you were told what Evralix does. You choose each permission in your " +
        "own account, and you can remove Evralix at any time.";
    /// <summary>
    /// PairErrSelfNoticeUnavailable, PairErrNoticeDeclined and PairErrNoticeChanged cover a notice
    /// that won't load, a notice that was declined, and a notice that changed while being read.
    /// </summary>
    public const string PairErrSelfNoticeUnavailable =
        "Couldn't load the notice you need to read first. Check your internet connection and try again.";
    public const string PairErrNoticeDeclined =
        "Evralix was not set up, because the notice was not accepted. You can try again any time.";
    public const string PairErrNoticeChanged =
        "The notice was updated while you were reading it. Please try again.";
    /// <summary>
    /// Names the Start menu as the way to reach the on-screen notice.
    /// </summary>
    public const string PairErrNeedsScreen =
        "This code is for an adult setting Evralix up for themselves, which needs them to read " +
        "and accept a notice on screen. Open Evralix from the Start menu to continue.";
    public const string SharedPcHead = "This PC is shared";
    /// <summary>
    /// A title only. MembersChangedBody builds the text that goes with it.
    /// </summary>
    public const string MembersChangedTitle = "Who Evralix covers on this PC changed";

    // After turning 18
    public const string StateGraduated = "You are now an adult";
    /// <summary>
    /// Like the other Tip constants, it spells the "Evralix - " prefix inline.
    /// </summary>
    public const string TipGraduated = "Evralix - Stopped. You are now an adult: open Evralix to continue or not";
    public const string MenuGraduation = "You are now an adult: continue with Evralix...";
    public const string GraduationNoticeAck = "OK, I understand";
    public const string GraduationNoticeTitle = "A change is coming when you turn 18";
    public const string GraduatedWindowTitle = "You are now an adult";
    public const string GraduatedHeaderSubtitle = "Evralix has stopped. You decide what happens next.";
    public const string GraduatedContinueHead = "If you want to continue";
    /// <summary>
    /// Each step carries its number and two spaces inside the text, so reordering steps means
    /// editing the digits. What follows steps 1 and 3 is not part of these strings.
    /// </summary>
    public const string GraduatedStep1 = "1.  Open this page on any device:";
    public const string GraduatedStep2 = "2.  Sign in, or create your own account, and choose to continue for yourself.";
    public const string GraduatedStep3 = "3.  Type this code when it asks for it:";
    public const string GraduatedStopHead = "If you do not want to continue";
    /// <summary>
    /// Refers to "the date above"; GraduatedUntil is the string here that states such a date.
    /// </summary>
    public const string GraduatedStopBody =
        "You don't have to do anything. After the date above Evralix will stay off and delete what it " +
        "kept. You can also remove it from Windows settings at any time.";
    public const string GraduatedCodeLoading = "Getting your code...";
    public const string GraduatedCodeError = "Couldn't get a code right now. Check your internet connection and press \"New code\".";
    public const string GraduatedCopyCode = "Copy code";
    public const string GraduatedCopyLink = "Copy link";
    public const string GraduatedNewCode = "New code";
    public const string GraduatedClose = "Close";
    /// <summary>
    /// Says a new code replaces the old one, and the old code stops working.
    /// </summary>
    public const string GraduatedNewCodeNote = "A new code replaces the old one. The old code stops working.";
    public const string GraduationEndedTitle = "Evralix has stopped";
    /// <summary>
    /// The 30 days match the decision period stated in GraduationNoticeBody; both are fixed text.
    /// </summary>
    public const string GraduationEndedBody =
        "The 30 days are over. Evralix stopped and removed what it kept on this computer.";
    /// <summary>
    /// The escaped quotes name the "continue" window that MenuGraduation opens from the icon.
    /// </summary>
    public const string TransBannerGraduated =
        "You are now an adult. Evralix has stopped looking at this PC and is not sending anything. " +
        "Open the \"continue\" window from the Evralix icon to decide what happens next.";

    // Who can see alerts, per alert mode
    public static string ModeText(string mode) => mode switch
    {
        "self" => ModeSelf,
        "device_only" => ModeDeviceOnly,
        _ => ModeGuardian,
    };
    public const string ModeHead = "Who can see your alerts";
    /// <summary>
    /// ModeText returns this for "self". Its matches are exact and case-sensitive, so "Self" falls
    /// through to the guardian wording.
    /// </summary>
    public const string ModeSelf =
        "Alerts are shown only to you. Evralix does not offer any setting that shows them to anyone else.";
    /// <summary>
    /// ModeText returns this for "device_only".
    /// </summary>
    public const string ModeDeviceOnly =
        "Alerts are shown only to you. Your guardian can see that Evralix is running and can remove it, " +
        "but Evralix does not offer any setting that shows your alerts to your guardian.";
    /// <summary>
    /// ModeText's default. It is returned for "guardian" and also for any other value, including
    /// null, because a null string matches no constant pattern and falls to the discard arm.
    /// </summary>
    public const string ModeGuardian =
        "Your parent (the person who set Evralix up) sees alerts. Evralix does not offer any setting that " +
        "shows them to anyone else, and Evralix staff do not read your chats as part of running the service.";
    /// <summary>
    /// The longer self-mode text; it adds the 30-day encrypted keep period to ModeSelf.
    /// </summary>
    public const string ModeSelfMore =
        "Alerts, and the screenshots you allowed Evralix to keep, are kept on this PC, encrypted, for 30 days " +
        "unless you delete them sooner. Evralix does not offer any setting that sends them to anyone.";
    public const string ModeSelfSub = "You set Evralix up for yourself. You can remove it at any time.";
    /// <summary>
    /// ModeSelfSub and ModeDeviceOnlySub are short lines under the mode heading for the self and
    /// device-only cases.
    /// </summary>
    public const string ModeDeviceOnlySub = "Your guardian chose the private option for you.";

    // "What Evralix monitors" in self mode / device-only mode.
    public const string TransMonitorsSubSelf = "You chose this. Evralix is visible by design: the lantern icon is shown in the taskbar while it runs.";
    public const string TransMonitorsSubDeviceOnly = "Set by your guardian. Evralix is visible by design: the lantern icon is shown in the taskbar while it runs.";
    /// <summary>
    /// Plain concatenation. A null name adds nothing, so the result is "What Evralix monitors for "
    /// with nothing after the trailing space.
    /// </summary>
    public static string TransMonitorsFor(string name) => "What Evralix monitors for " + name;
    public const string TransSentHeadLocal = "What leaves this computer";
    /// <summary>
    /// Starts with the same two sentences as TransSentBody, then says the note is written for the
    /// user and sent back to this computer.
    /// </summary>
    public const string TransSentBodyLocal =
        "Only chats you took part in are checked: from about 5 minutes before you typed to 5 minutes after. " +
        "Names, emails, phone numbers and addresses are replaced on this computer before text is sent. " +
        "Chats that look fine are discarded and not kept. If something worrying is found, the note about it " +
        "is written for you and sent back to this computer. Evralix does not offer any setting that tells " +
        "anyone else or sends screenshots.";
    public const string TransYourOwnAccount = "Your account";
    /// <summary>
    /// Lists what the signing-up account can see and says alerts and chats are not shown to it.
    /// </summary>
    public const string TransYourOwnAccountBody =
        "The account you signed up with can see that Evralix is running, the health of this computer " +
        "and which permissions are on. It is not shown your alerts or your chats.";

    // The alerts window
    public const string AlertsHead = "Alerts for you";
    /// <summary>
    /// Repeats the 30-day keep period stated in ForYouSub and ModeSelfMore.
    /// </summary>
    public const string AlertsSub = "These are shown only to you. They are kept on this computer, encrypted, for 30 days unless you delete them sooner.";
    public const string AlertsEmpty = "No alerts right now. Evralix only tells you when something looks like a real concern, and it can miss things, so trust your own judgement too.";
    /// <summary>
    /// The empty state when every alert has been dismissed, as opposed to AlertsEmpty.
    /// </summary>
    public const string AlertsEmptyDismissed = "No open alerts. You dismissed the ones you had.";
    public const string AlertShowDismissed = "Show alerts I dismissed";
    public const string AlertHideDismissed = "Hide alerts I dismissed";
    public const string AlertDetails = "Read more";
    public const string AlertLess = "Show less";
    /// <summary>
    /// The button reads "Mark as reviewed", while AlertShowDismissed and AlertHideDismissed speak
    /// of dismissed alerts.
    /// </summary>
    public const string AlertDismiss = "Mark as reviewed";
    public const string AlertDelete = "Delete";
    public const string AlertShots = "Show the screenshots I kept";
    public const string AlertDeleteAll = "Delete all alerts";
    /// <summary>
    /// AlertDeleteAllConfirm and AlertDeleteConfirm both warn that deletion can't be undone and
    /// covers the kept screenshots and text.
    /// </summary>
    public const string AlertDeleteAllConfirm =
        "Delete all alerts and the screenshots and text kept for them on this computer? This can't be undone.";
    public const string AlertDeleteConfirm =
        "Delete this alert and the screenshots and text kept for it? This can't be undone.";
    public const string AlertWhyHead = "Why Evralix raised this";
    public const string AlertGuidanceHead = "What you can do";
    public const string AlertLinesHead = "What was flagged";
    /// <summary>
    /// The quoted "You" matches AlertSpeakerYou.
    /// </summary>
    public const string AlertLinesNote = "Names and personal details are hidden. Lines you wrote are marked \"You\".";
    public const string AlertHelpHead = "Where to get help";
    public const string AlertSpeakerYou = "You";
    public const string AlertUpdated = "Updated";
    public const string AlertToastTitle = "Evralix has a note for you";
    /// <summary>
    /// The severe-title variant of AlertToastTitle; AlertToastGeneric is the shared body.
    /// </summary>
    public const string AlertToastTitleSevere = "Evralix has something important for you";
    public const string AlertToastGeneric = "Open Evralix to read it. It is shown only to you.";
    /// <summary>
    /// MenuAlertsNew builds the counted form of this label.
    /// </summary>
    public const string MenuAlerts = "Your alerts";

    // Screenshot viewer
    public const string ShotsWindowTitle = "Screenshots Evralix kept";
    public const string ShotsHeaderSubtitle = "Kept on this computer, encrypted, and removed with the alert.";
    /// <summary>
    /// Covers both a case where nothing was kept and a case where it was already deleted.
    /// </summary>
    public const string ShotsNone = "No screenshots or text were kept for this alert, or they were already deleted.";
    public const string ShotsPrev = "Previous";
    public const string ShotsNext = "Next";
    public const string ShotsTextHead = "The chat around that time (names hidden)";

    // Embedded browser shell
    public const string WebBack = "Back";
    public const string WebLoading = "Loading...";
    public const string WebAlertsHome = "Home";
    /// <summary>
    /// Literal {n} placeholders, as with NavNewCount. AlertShowEarlier is the method form, with a
    /// singular case.
    /// </summary>
    public const string WebShowEarlier = "Show {n} earlier messages";
    public const string WebShowLater = "Show {n} later messages";
    public const string WebScreenshots = "Screenshots I kept";
    public const string WebNoScreenshots = "No screenshots were kept for this alert.";
    /// <summary>
    /// Three literal placeholders, {i}, {n} and {time}, none filled in by this class.
    /// </summary>
    public const string WebScreenshotOf = "Screenshot {i} of {n}, taken at {time}";
    public const string WebLightboxClose = "Close";
    public const string WebLightboxPrev = "Previous screenshot";
    public const string WebLightboxNext = "Next screenshot";
    /// <summary>
    /// Describes keyboard controls for the lightbox: the arrow keys move between screenshots and
    /// Escape closes it.
    /// </summary>
    public const string WebLightboxHint = "Use the left and right arrow keys to move between screenshots. Press Escape to close.";
    public const string WebCodeLabel = "Code";
    /// <summary>
    /// Four characters, a hyphen and four more: the same eight characters the pairing texts
    /// mention.
    /// </summary>
    public const string WebCodePlaceholder = "XXXX-XXXX";
    public const string WebVersionPrefix = "Evralix";
    public const string WebWindowTitleHome = "Evralix";
    public const string WebLinkFailed = "That link could not be opened.";
    public const string WebActionFailed = "That did not work. Please try again.";

    /// <summary>
    /// Puts the state after a fixed prefix, so TrayHeader(StateOffline) gives "Evralix - Offline".
    /// </summary>
    public static string TrayHeader(string state) => $"Evralix - {state}";

    /// <summary>
    /// "t" is the current culture's short time pattern. A null t formats as nothing, so the text
    /// ends with "until " and a trailing space.
    /// </summary>
    public static string TipPausedUntil(DateTime? t) => $"Evralix - Paused until {t:t}";

    /// <summary>
    /// Same short-time format as TipPausedUntil, but the parameter is not nullable here.
    /// </summary>
    public static string BalloonPausedBody(DateTime until) =>
        $"Monitoring is paused until {until:t}.";

    /// <summary>The "what is kept" line, worded from the buffer length.</summary>
    public static string KeepsLocalFor(int minutes) =>
        $"Evralix keeps the last few minutes (about {minutes}) of the chat area on this PC, encrypted, " +
        "and removes it after that time. Evralix only sends text for checking when you are chatting, " +
        "and keeps it only if something worrying is found.";

    /// <summary>The "Talk to your parent" tail. Names the contact only when it is known.</summary>
    public static string NoticeTalkToParent(string? contact) =>
        string.IsNullOrWhiteSpace(contact)
            ? "Questions? Talk to your parent. They can change what Evralix does any time."
            : "Questions? Talk to your parent (" + contact + "). They can change what Evralix does any time.";

    /// <summary>Parent-readable wording for a permission id from the app's current policy.</summary>
    public static string PurposeWords(string id) => id switch
    {
        "monitoring-core" => "Checking chats in the games and apps you use for things that may be risky",
        "typed-input-capture" => "Reading what you type, including in web browsers (password fields are skipped)",
        "voice-transcription" => "Turning voice chat into text on this computer (Evralix does not save the audio)",
        "screenshot-evidence" => "Keeping a temporary screenshot history on this computer (about 30 minutes)",
        "third-party-ai-processing" => "AI checks flagged text (an AI service)",
        "alert-notifications" => "Telling your parent about serious things",
        "app-discovery" => "Helping improve app support: sharing only the name of an app you type in that Evralix does not know yet (not what you type)",
        _ => id,
    };

    /// <summary>
    /// PinPrompt(ActionPause("15 minutes")) gives "Enter the parent PIN to pause Evralix for 15
    /// minutes."
    /// </summary>
    public static string PinPrompt(string action) => $"Enter the parent PIN to {action}.";

    /// <summary>
    /// Picks "try" only when left is exactly 1: 3 gives "3 tries left", 1 gives "1 try left" and 0
    /// gives "0 tries left".
    /// </summary>
    public static string PinWrong(int left) =>
        $"That PIN isn't right. {left} {(left == 1 ? "try" : "tries")} left.";

    /// <summary>
    /// The lock end time is shown in short-time form, so a lock lasting past midnight shows no
    /// date.
    /// </summary>
    public static string PinLocked(DateTime until) =>
        $"Too many wrong PINs. Try again at {until:t}.";

    /// <summary>Action wording for the PIN prompt.</summary>
    public static string ActionPause(string len) => $"pause Evralix for {len}";

    // The transparency view helpers.
    public static string TransOcrBody(int bufferMinutes) =>
        $"Evralix reads chat text shown in games and apps. The reading happens on this computer. {KeepsLocalFor(Math.Max(1, bufferMinutes))}";

    /// <summary>
    /// Unlike TransOcrBody, which clamps with Math.Max(1, bufferMinutes), minutes is used as given
    /// here, so 0 gives "for 0 minutes".
    /// </summary>
    public static string TransShotsBody(int minutes) =>
        $"Pictures of the screen are kept on this computer for {minutes} minutes, encrypted. They are only sent to your parent if a chat is flagged.";

    /// <summary>
    /// The list is inserted as given; any joining or separators come from the caller.
    /// </summary>
    public static string TransExcluded(string list) => $"Skipped (your parent excluded these): {list}";

    /// <summary>
    /// "report(s)" is fixed whatever n is, so 1 gives "1 report(s) in the last 30 days."
    /// </summary>
    public static string TransReportsCount(int n) => $"{n} report(s) in the last 30 days.";

    /// <summary>
    /// Matches exact band strings. An unknown band, including null, gives the empty string, so the
    /// age sentence disappears without a placeholder.
    /// </summary>
    public static string AgeText(string band) => band switch
    {
        "u10" => "Because of your age, your parent can see the flagged part of a chat.",
        "10-12" => "Because of your age, your parent gets a short summary and a small piece of the chat.",
        "13-15" => "Your parent is only alerted about serious things, with a small piece of the chat.",
        "16-17" => "Your parent is only alerted about the most serious things, with a small piece of the chat.",
        _ => "",
    };

    /// <summary>One line saying what version is installed and when it arrived.</summary>
    public static string VersionLine(string version, DateTimeOffset? updatedAt) =>
        updatedAt is { } t ? $"Version {version}, updated {t.ToLocalTime():d MMM yyyy}" : "Version " + version;

    /// <summary>
    /// The on counterpart of HistoryOff; 30 gives "Last 30 minutes of the chat area, kept on this
    /// PC (encrypted)".
    /// </summary>
    public static string HistoryOn(int minutes) =>
        $"Last {minutes} minutes of the chat area, kept on this PC (encrypted)";

    /// <summary>
    /// Groups update states into three wordings. "staged" gives the preparing line, "rolled_back"
    /// gives the failure line, and "idle", "" and any unknown state, including null, give
    /// UpdateLineNote.
    /// </summary>
    public static string UpdateState(string state) => state switch
    {
        "idle" or "probation" or "" => UpdateLineNote,
        "downloading" or "staged" or "applying" => "An update is being prepared quietly.",
        "repairing" or "rolled_back" or "degraded" or "error" =>
            "The last update did not work. Evralix is designed to keep running, and your parent can see this.",
        _ => UpdateLineNote,
    };

    /// <summary>
    /// The count is inserted as given, so 0 gives "Alerts (0 new)".
    /// </summary>
    public static string MenuChildAlertsNew(int n) => $"Alerts ({n} new)";

    /// <summary>
    /// Only n == 1 gets the singular; 0 gives "Evralix: 0 new alerts for you".
    /// </summary>
    public static string TipUnreadForYou(int n) =>
        n == 1 ? "Evralix: 1 new alert for you" : $"Evralix: {n} new alerts for you";

    // First-run window: the "is this right" card before signing in.
    public static string FirstRunTicketTitle(string? profile) =>
        string.IsNullOrWhiteSpace(profile) ? "Installing Evralix" : "Installing Evralix for " + profile;

    /// <summary>
    /// Null or blank values fall back separately. With both missing the result is "Installing
    /// Evralix for this person (linked to your account). Is this right?", the account part coming
    /// from StatusAccountYours.
    /// </summary>
    public static string FirstRunTicketBody(string? profile, string? accountMasked) =>
        $"Installing Evralix for {(string.IsNullOrWhiteSpace(profile) ? "this person" : profile)} " +
        $"(linked to {(string.IsNullOrWhiteSpace(accountMasked) ? StatusAccountYours : accountMasked)}). Is this right?";

    /// <summary>
    /// names is inserted as given and is not checked for blank.
    /// </summary>
    public static string FirstRunSharedTitle(string names) => "Installing Evralix for " + names + " (shared PC)";

    /// <summary>
    /// Uses the same account fallback as FirstRunTicketBody; names is used without a blank check.
    /// </summary>
    public static string FirstRunSharedBody(string names, string? accountMasked) =>
        $"This PC is shared by {names}. Evralix is set up for all of them, using the strictest settings of any of them " +
        $"(linked to {(string.IsNullOrWhiteSpace(accountMasked) ? StatusAccountYours : accountMasked)}). Is this right?";

    /// <summary>
    /// The number is inserted as given.
    /// </summary>
    public static string FirstRunWaitSeconds(int s) => $"Please wait {s} seconds before trying again.";

    // Tray menu with the count of new alerts.
    public static string MenuOpenNew(int n) => n == 1 ? "Open Evralix (1 new alert)" : $"Open Evralix ({n} new alerts)";

    // Self-test step labels.
    public static string TestStep(SelfCheckStep s) => s switch
    {
        SelfCheckStep.ReadingScreen => "Reading the screen",
        SelfCheckStep.ReadingTyping => "Reading typing",
        SelfCheckStep.Sending => "Sending to Evralix",
        SelfCheckStep.Checking => "Check by Evralix",
        _ => "Alert delivered",
    };

    /// <summary>
    /// A null until drops the time and says "until it is turned back on"; otherwise the culture's
    /// short time is used, for example "It is not checking chats until 17:45." in a 24-hour
    /// culture.
    /// </summary>
    public static string HomePausedDetail(DateTime? until) =>
        until is null ? "It is not checking chats until it is turned back on." :
        $"It is not checking chats until {until:t}.";

    /// <summary>
    /// Adds the count only when n is greater than 1, so 0 and 1 both give plain HomeSeeAll and 4
    /// gives "See all alerts (4)".
    /// </summary>
    public static string HomeSeeAllCount(int n) => n > 1 ? $"See all alerts ({n})" : HomeSeeAll;

    /// <summary>
    /// Worded from segments alone: 1 gives "1 chat reviewed by AI", while 0 or 7 take "chats".
    /// </summary>
    public static string HomeTodayLine(long chats, long scans, long segments) =>
        $"{segments} {(segments == 1 ? "chat" : "chats")} reviewed by AI";

    /// <summary>
    /// The reason is placed inside parentheses as given.
    /// </summary>
    public static string HomeNotReading(string reason) => "Evralix is not reading this app (" + reason + ")";

    /// <summary>
    /// Appends the account phrase as given, usually one of the lowercase StatusAccount strings.
    /// </summary>
    public static string StatusConnectedTo(string account) => "Connected to " + account;
    /// <summary>
    /// apps is inserted as given after the colon.
    /// </summary>
    public static string StatusReadingIn(string apps) => "Reading chats in: " + apps;
    /// <summary>
    /// A null why drops the parenthesis. An empty string is not null, so "" gives a trailing " ()".
    /// </summary>
    public static string StatusNotReadingAny(string? why) =>
        why is null ? "Not reading any app right now" : "Not reading any app right now (" + why + ")";
    /// <summary>
    /// The code sits in parentheses as given; the result is lowercase, like the other update
    /// phrases.
    /// </summary>
    public static string UpdCouldNotCheck(string code) => "could not check right now (" + code + ")";
    /// <summary>
    /// Joins with ", ": StatusVersionLine(v, StatusUpdateReady) gives v followed by ", update
    /// ready".
    /// </summary>
    public static string StatusVersionLine(string version, string update) => version + ", " + update;

    /// <summary>
    /// Four wordings from two inputs. A null list gives a sentence with no list, and local switches
    /// between "you" and "your parent". With a list, it is appended after a colon, for example
    /// (list "Chat", local true) gives "Password fields, and the apps you left out: Chat".
    /// </summary>
    public static string StatusSkippedWords(string? list, bool local) =>
        list is null
            ? (local ? "Password fields, and any app you leave out" : "Password fields, and any app your parent leaves out")
            : (local ? "Password fields, and the apps you left out: " : "Password fields, and the apps your parent left out: ") + list;

    /// <summary>
    /// Only n == 1 gets the singular; 0 gives "Show 0 earlier messages".
    /// </summary>
    public static string AlertShowEarlier(int n) => n == 1 ? "Show 1 earlier message" : $"Show {n} earlier messages";
    /// <summary>
    /// From 60 minutes up, integer division and remainder split the value: 125 gives "2 h 5 min
    /// later", 60 gives "1 h 0 min later". Below 60 minutes stay as they are, so 59 gives "59 min
    /// later".
    /// </summary>
    public static string AlertGapLater(int minutes) =>
        minutes >= 60 ? $"{minutes / 60} h {minutes % 60} min later" : $"{minutes} min later";

    /// <summary>
    /// Returns the label of the first category code it knows, in array order, so ["XYZ", "BUL",
    /// "SEX"] gives "Bullying". Codes match exactly and case-sensitively.
    /// </summary>
    public static string AlertTag(string[] categories)
    {
        // A null array is replaced by an empty collection, so null and empty input both reach the
        // final "Flagged".
        foreach (var c in categories ?? [])
        {
            // An unknown code maps to "", which the length check below treats as "keep looking".
            var word = c switch
            {
                "GRM" => "Possible grooming",
                "SEX" => "Sexual content",
                "STX" => "Pressure for images",
                "BUL" => "Bullying",
                "SHM" => "Self-harm",
                "VIO" => "Threat or violence",
                "DRG" => "Drugs",
                "PII" => "Personal details",
                "SCM" => "Possible scam",
                "HAT" => "Hate",
                "OFP" => "Moving the chat elsewhere",
                "GFT" => "Gifts or game currency",
                "AGE" => "Questions about age or place",
                _ => "",
            };
            // Stops at the first non-empty label, so later categories never affect the result.
            if (word.Length > 0) return word;
        }
        // Reached when no code is known, or the array is null or empty.
        return "Flagged";
    }

    /// <summary>
    /// A null or whitespace name gives "Hi!"; otherwise the name is used as given, for example "Hi
    /// Sam!".
    /// </summary>
    public static string NoticeShortGreeting(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "Hi!" : "Hi " + name + "!";

    /// <summary>
    /// The local counterpart of TransShotsBody; minutes is not clamped here either.
    /// </summary>
    public static string TransShotsBodyLocal(int minutes) =>
        $"Pictures of the screen are kept on this computer for {minutes} minutes, encrypted. " +
        "Evralix does not offer any setting that sends them anywhere. When Evralix raises an alert, some of them " +
        "can be kept with it so you can look at them later; you can delete them at any time.";

    /// <summary>
    /// The local counterpart of TransExcluded; the list is inserted as given.
    /// </summary>
    public static string TransExcludedLocal(string list) => "Skipped (excluded in your settings): " + list;

    /// <summary>
    /// Only n == 1 is singular; 0 gives "0 new alerts".
    /// </summary>
    public static string AlertsUnread(int n) => n == 1 ? "1 new alert" : $"{n} new alerts";

    // Alert detail wording.
    public static string AlertSpeaker(string who) => who switch
    {
        "" or "UNKNOWN" => "Someone",
        // A voice-transcript turn has no name to show: it is text from the microphone.
        "V1" => "Voice chat",
        var w when w.Length > 1 && w[0] == 'P' && int.TryParse(w.AsSpan(1), out var n) => $"Person {n}",
        _ => who,
    };

    /// <summary>
    /// Ranges: any value up to 1, including 0 and negatives, gives "For your information"; 2 and 3
    /// have their own labels; 4 and above give "Emergency".
    /// </summary>
    public static string AlertSeverity(int s) => s switch
    {
        <= 1 => "For your information",
        2 => "Worth your attention",
        3 => "Urgent",
        _ => "Emergency",
    };

    /// <summary>
    /// A null or blank site leaves just the app name; otherwise the site goes in parentheses, so
    /// ("Chat", "forum") gives "Chat (forum)".
    /// </summary>
    public static string AlertWhere(string app, string? site) =>
        string.IsNullOrWhiteSpace(site) ? app : app + " (" + site + ")";

    /// <summary>
    /// Always plural, so it reads correctly only for counts above 1; AlertToastTitle with
    /// AlertToastGeneric covers a single note.
    /// </summary>
    public static string AlertToastMany(int n) => $"{n} new notes. Open Evralix to read them. They are shown only to you.";
    /// <summary>
    /// The count is inserted as given, so 0 gives "Your alerts (0 new)".
    /// </summary>
    public static string MenuAlertsNew(int n) => $"Your alerts ({n} new)";
    /// <summary>
    /// i and n are inserted as given; no range check is made.
    /// </summary>
    public static string ShotsCount(int i, int n) => $"Picture {i} of {n}";

    // The message when the alert mode changes, worded for the new mode.
    public static string ModeChangedBody(string to) => to switch
    {
        "device_only" =>
            "Your guardian changed your alert mode to private.\n\n" +
            "From now on alerts are shown only to you, on this computer. Your guardian can see that " +
            "Evralix is running and can remove it, but Evralix does not offer any setting that shows " +
            "your alerts to your guardian.",
        "guardian" =>
            "Your guardian changed your alert mode so that they see your alerts.\n\n" +
            "From now on, if Evralix finds something worrying, an alert goes to your guardian in the Evralix portal. The alerts you had on this computer were deleted.",
        _ =>
            "Your guardian changed how alerts work for you. Open the Evralix window to see who can see what.",
    };

    // Self-mode / device-only wording for confirmations and the shared-PC members line.
    public static string ConfirmPauseSelf(string len) =>
        "Pause Evralix for " + len + "?\n\nWhile it is paused, Evralix is not checking your chats.";

    /// <summary>
    /// The self-mode form of PinPrompt; PinPromptSelf(ActionQuit) gives "Enter your PIN to quit
    /// Evralix."
    /// </summary>
    public static string PinPromptSelf(string action) =>
        "Enter your PIN to " + action + ".";

    /// <summary>
    /// names is inserted as given; MembersChangedBody instead joins a list through
    /// Core.SharedPc.JoinNames.
    /// </summary>
    public static string SharedPcBody(string names) =>
        "This computer is shared by " + names + ". Evralix checks chats for all of them.";

    /// <summary>
    /// The repeat notice when a guardian changes who Evralix covers on this PC.
    /// </summary>
    public static string MembersChangedBody(IReadOnlyList<string> names) =>
        (names.Count == 0
            ? "Evralix now covers one person on this PC, as set in the Evralix account."
            : "Evralix on this PC now covers " + Core.SharedPc.JoinNames(names) + ".") +
        "\n\nThis is changed in the Evralix account by the guardian. This notice does not change what Evralix does with your chats.";

    /// <summary>The notice before the coming-of-age date; 18 is only the default age.</summary>
    public static string GraduationNoticeBody(DateTime date, int adultAge = 18) =>
        $"On {date:d MMMM yyyy} you turn {adultAge}.\n\n" +
        "On that day your parent's control of Evralix ends, and Evralix stops checking chats on this " +
        $"computer, unless you choose to continue in self-protection mode, where alerts are shown only to you.\n\n" +
        "You will have 30 days after that day to decide. If you do nothing, Evralix stops and your profile " +
        "is deleted. After that day your parent no longer has access to anything of yours in Evralix.\n\n" +
        "The Evralix window on this computer will show you what to do.";

    /// <summary>Template for the local window/balloon after graduation (before continuing).</summary>
    public static string GraduatedBody(int adultAge = 18) =>
        $"You are now {adultAge}. Evralix stops checking chats on this PC unless you choose to continue in self-protection mode (alerts shown only to you).\n\n" +
        "Right now Evralix has stopped looking at this PC and is not sending anything. Your parent no longer has access to anything about you in Evralix.";

    /// <summary>
    /// "d MMMM yyyy" gives the day number, the current culture's full month name and a four-digit
    /// year, the same format GraduationNoticeBody uses.
    /// </summary>
    public static string GraduatedUntil(DateTime until) =>
        $"You have until {until:d MMMM yyyy}. If you do nothing, Evralix stays off, and the alerts and pictures kept on this computer and your profile are deleted.";
}
