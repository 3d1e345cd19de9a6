/*
 * Updater status record; None is the empty default, with blank State and no error.
 */
namespace Evralix.Core;

public sealed record UpdateStatus(string State, string? LastError, DateTimeOffset? LastUpdateAt,
    string? UpdaterVersion, string? Check = null)
{
    public static readonly UpdateStatus None = new("", null, null, null, null);
}
