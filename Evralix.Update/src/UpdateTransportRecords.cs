/*
 * Immutable records carry update-check data: the fields sent with a check, the status and headers
 * returned, a device credential, and a downloaded package stream.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Evralix.Update;

public sealed record DeviceCredential(string DeviceId, string Token);

public sealed record CheckResponse(
    int Status,
    string? Body,
    string? ETag,
    DateTimeOffset? ServerDate,
    TimeSpan? RetryAfter,
    string? ErrorCode,
    bool UsedDeviceToken);

public sealed record CheckRequest(
    string Version,
    string UpdaterVersion,
    string Arch,
    int KeyringSequence,
    string AdvisoryFingerprint,
    string InstallId,
    string State,
    string? ErrorCode,
    string? ErrorVersion,
    long? HighestSequence,
    string? Channel,
    string? ETag);

/// <summary>
/// Disposing the record disposes Body, so whoever holds the record owns the stream.
/// </summary>
public sealed record PackageStream(Stream Body, int Status, long? TotalLength, long? RangeStart) : IDisposable
{
    public void Dispose() => Body.Dispose();
}
