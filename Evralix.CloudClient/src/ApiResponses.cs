/*
 * Immutable positional records that hold the cloud service's replies: heartbeat results, evidence
 * requests, an alert log and a self-notice with its text.
 */
using Evralix.Core;

namespace Evralix.CloudClient;

/// <summary>
/// Pending counts default to zero when omitted.
/// </summary>
public sealed record HeartbeatResponse(
    int ConfigVersion,
    EvidenceRequest[] EvidenceRequests,
    HeartbeatCommand[] Commands,
    int PendingEvidence = 0,
    int PendingAlerts = 0);

public sealed record EvidenceRequestsResponse(EvidenceRequest[] Requests, int Pending = 0);

public sealed record AlertLogItem(
    string Id, long CreatedAt, int Severity,
    string[] Categories, string App);

public sealed record AlertsLog(AlertLogItem[] Items);

/// <summary>
/// Array fields default to null, not empty arrays, so readers must check them.
/// </summary>
public sealed record NoticeText(
    string Title = "",
    string[]? Body = null,
    string[]? Categories = null,
    string[]? WhatWeDoNot = null,
    string WhoSeesWhat = "");

public sealed record NoticePurpose(string Id, string Title, bool Live);

public sealed record SelfNotice(string Version, string Sha256, string AgeBand, NoticeText Text);
