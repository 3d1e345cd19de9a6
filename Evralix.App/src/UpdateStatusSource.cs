namespace Evralix.Core;

/// <summary>The update status the app shows and reports (UpdateLink is the one source).</summary>
public interface IUpdateStatusSource
{
    UpdateStatus Current { get; }
}
