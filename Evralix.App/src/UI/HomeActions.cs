using Evralix.Core;
using System;
using System.Windows.Forms;

namespace Evralix.App.UI;

/// <summary>
/// What the Home window does when its buttons are used. The program hands these in, so the
/// window stays layout. Each action does nothing unless it is set.
/// </summary>
public sealed class HomeActions
{
    /// <summary>
    /// Every default is a no-op delegate, so the window can invoke any action without a null check;
    /// init fixes each action once construction finishes.
    /// </summary>
    public Action Connect { get; init; } = () => { };
    public Action Resume { get; init; } = () => { };
    public Action ReadNote { get; init; } = () => { };
    public Action SeeNext { get; init; } = () => { };
    public Action OpenDetails { get; init; } = () => { };
    public Action OpenFullNotice { get; init; } = () => { };
    public Action<TimeSpan> Pause { get; init; } = _ => { };
    public Action Quit { get; init; } = () => { };
    public Action<string> OpenAlerts { get; init; } = _ => { };
    public Action RunTest { get; init; } = () => { };
    public Action CheckUpdates { get; init; } = () => { };
}
