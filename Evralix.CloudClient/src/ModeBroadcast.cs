/*
 * Two immutable records describing a mode change and a member-name list.
 */
namespace Evralix.CloudClient;

public sealed record ModeNotice(string ChangeId, string From, string To, long At, string By);

public sealed record MembersNotice(string Key, string[] Names, long At);
