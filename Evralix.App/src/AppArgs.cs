using System;

namespace Evralix.App;

/// <summary>Command-line options for the application.</summary>
public sealed class AppArgs
{
    /// <summary>Run without any UI and start the agent (spec §21).</summary>
    public bool Headless { get; private set; }

    /// <summary>Connect using this code instead of saved settings.</summary>
    public string? PairCode { get; private set; }

    /// <summary>Run the watchdog check (spec §17).</summary>
    public bool Watchdog { get; private set; }

    /// <summary>Started by Windows in the background.</summary>
    public bool Autostart { get; private set; }

    /// <summary>Remove Evralix from this PC.</summary>
    public bool Uninstall { get; private set; }

    /// <summary>Check whether anything of Evralix is still on this PC.</summary>
    public bool VerifyUninstall { get; private set; }

    /// <summary>Clean up what the uninstall leaves behind.</summary>
    public bool UninstallCleanup { get; private set; }

    /// <summary>Go away cleanly so an update may take the files.</summary>
    public bool StopForUpdate { get; private set; }

    /// <summary>With uninstall, also remove the device's record.</summary>
    public bool Purge { get; private set; }

    /// <summary>First run since the install.</summary>
    public bool FirstRun { get; private set; }

    /// <summary>Where the installer can be found.</summary>
    public string? InstallerPath { get; private set; }

    /// <summary>Build tooling: write the icon to this path.</summary>
    public string? GenIconPath { get; private set; }

    /// <summary>Acceptance testing: stop the agent after this many seconds.</summary>
    public int? RunSeconds { get; private set; }

    /// <summary>Tooling and testing: open the named window.</summary>
    public string? ShowWindow { get; private set; }

    /// <summary>Tooling and testing: write a self-test to this path.</summary>
    public string? SelfTestOut { get; private set; }

    public static AppArgs Parse(string[] args)
    {
        var a = new AppArgs();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--headless":
                    a.Headless = true;
                    break;
                case "--pair":
                    a.PairCode = Next(args, ref i);
                    break;
                case "--watchdog":
                    a.Watchdog = true;
                    break;
                case "--autostart":
                    a.Autostart = true;
                    break;
                case "--uninstall":
                    a.Uninstall = true;
                    break;
                case "--verify-uninstall":
                    a.VerifyUninstall = true;
                    break;
                case "--uninstall-cleanup":
                    a.UninstallCleanup = true;
                    break;
                case "--stop-for-update":
                    a.StopForUpdate = true;
                    break;
                case "--purge":
                    a.Purge = true;
                    break;
                case "--first-run":
                    a.FirstRun = true;
                    break;
                case "--installer":
                    a.InstallerPath = Next(args, ref i);
                    break;
                case "--gen-icon":
                    a.GenIconPath = Next(args, ref i);
                    break;
                case "--run-seconds":
                    if (int.TryParse(Next(args, ref i), out var seconds)) a.RunSeconds = seconds;
                    break;
                case "--show-window":
                    a.ShowWindow = Next(args, ref i);
                    break;
                case "--self-test":
                    a.SelfTestOut = Next(args, ref i);
                    break;
            }
        }

        // Without a code on the command line, fall back to the environment.
        a.PairCode ??= Environment.GetEnvironmentVariable("EVRALIX_PAIR_CODE");
        if (string.IsNullOrWhiteSpace(a.PairCode)) a.PairCode = null;
        return a;
    }

    private static string Next(string[] args, ref int i) =>
        i + 1 < args.Length ? args[++i] : "";
}
