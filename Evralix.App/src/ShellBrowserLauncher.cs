using System;
using System.Diagnostics;

namespace Evralix.App;

/// <summary>Default browser launch for the device-pair flow. Only absolute http(s) URLs are opened.</summary>
public sealed class ShellBrowserLauncher : IBrowserLauncher
{
    public bool Open(string url)
    {
        // The scheme check runs before the shell launch, so file paths and other protocol handlers
        // are never opened.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)
            || !(u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp))
            return false;
        try
        {
            Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception) { return false; }
    }
}
