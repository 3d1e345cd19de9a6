using Evralix.Core;

namespace Evralix.CloudClient;

/// <summary>
/// The two forms a ticket can take.
/// </summary>
public enum TicketKind { Code, Token }

/// <summary>
/// Where a ticket was found: the installer's file name, or the HostUrl or ReferrerUrl of its
/// Zone.Identifier stream.
/// </summary>
public enum TicketSource { FileName, ZoneIdentifierHostUrl, ZoneIdentifierReferrerUrl }
