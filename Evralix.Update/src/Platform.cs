using System.Diagnostics;
using System.Reflection.PortableExecutable;

namespace Evralix.Update;

/// <summary>Every child process start goes through a <see cref="ProcessStartInfo"/> built
/// here (SPEC §11.2.1).</summary>
public static class HiddenStart
{
    public static ProcessStartInfo Info(string exe, IEnumerable<string>? args = null, string? workingDirectory = null)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory,
        };
        // Each entry goes into ArgumentList, which quotes it on its own, so an argument with
        // spaces or quotes stays one argument.
        if (args is not null) foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>Raw command line (the SETUP_CMD shape, SPEC §16.1.2: the setup argv ships as a raw
    /// command line string and is passed through verbatim).</summary>
    public static ProcessStartInfo InfoRaw(string exe, string arguments, string? workingDirectory = null)
    {
        // No args are passed here, so ArgumentList stays empty; Process.Start rejects a start info
        // that sets both ArgumentList and Arguments.
        var psi = Info(exe, null, workingDirectory);
        psi.Arguments = arguments;
        return psi;
    }
}

/// <summary>Console-subsystem detection from the PE headers (SPEC §11.2.1).</summary>
public static class PeInfo
{
    public const int WindowsGui = 2, WindowsCui = 3;

    public static int Subsystem(string path)
    {
        using var fs = File.OpenRead(path);
        using var pe = new PEReader(fs);
        // An image without a PE optional header reports Unknown, so it counts as neither console
        // nor GUI.
        return (ushort)(pe.PEHeaders.PEHeader?.Subsystem ?? System.Reflection.PortableExecutable.Subsystem.Unknown);
    }

    /// <summary>
    /// Only the console subsystem returns true; GUI and unknown images both return false.
    /// </summary>
    public static bool IsConsole(string path) => Subsystem(path) == WindowsCui;
}
