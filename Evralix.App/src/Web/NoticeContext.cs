using Evralix.App.UI;
using Evralix.CloudClient;

namespace Evralix.App.Web;

/// <summary>Everything the local notice form needs, decided from the agent and the config.</summary>
public sealed record NoticeContext(
    ChildNotice Notice, bool RequireAck, bool Adult, string ChildName, string Mode,
    bool ChildCanReadAlerts = false)
{
    /// <summary>True when an adult is asked to accept the notice.</summary>
    public bool Accept => Adult && RequireAck;
}
