using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Evralix.Core;

namespace Evralix.App.Web;

/// <summary>Saved and restored window placement, clamped to the current displays so a
/// window never comes back off-screen. Keeps the window usable on small and large screens.</summary>
public static class WindowPlacement
{
    public sealed record Saved(int X, int Y, int W, int H, bool Maximized);

    /// <summary>The first window aims for ~85% of the working area; never so small the
    /// layout breaks, never so large it becomes unusable on a big monitor.</summary>
    public static readonly Size MaxFirst = new(1400, 980);

    public static readonly Size SmallScreen = new(1100, 760);

    public static string FilePath => Path.Combine(EvralixPaths.DataDir, "window.json");

    public static Saved? Load(string? path = null)
    {
        // Any missing, unreadable or malformed file gives null, which means default placement.
        try { var p = path ?? FilePath; return File.Exists(p) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(p)) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>Best-effort persistence when the window closes: only the observable geometry
    /// (the restored size for a maximized window), so the next launch reproduces what was used.</summary>
    public static void Save(Form f, string? path = null)
    {
        try
        {
            // Minimized geometry is not saved, so the previous file stays.
            if (f.WindowState == FormWindowState.Minimized) return;
            var bounds = f.WindowState == FormWindowState.Maximized ? f.RestoreBounds : f.Bounds;
            var p = path ?? FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, JsonSerializer.Serialize(new Saved(
                bounds.X, bounds.Y, bounds.Width, bounds.Height,
                f.WindowState == FormWindowState.Maximized)));
        }
        catch (Exception) { }
    }

    /// <summary>Pure: given a saved placement and the usable area(s), where does the window
    /// go and is it maximized? (the testable half of the wiring.)</summary>
    public static (Rectangle Bounds, bool Maximized) Decide(
        Saved? saved, IReadOnlyList<Rectangle> workAreas, Rectangle primary, Size minimum)
    {
        // A zero or negative saved size counts as nothing saved.
        if (saved is { W: > 0, H: > 0 })
        {
            var wanted = new Rectangle(saved.X, saved.Y, Math.Max(saved.W, minimum.Width), Math.Max(saved.H, minimum.Height));
            // Keep a real amount of the window's grab area (title bar) on screen, not just
            // its corner, so no restore point can leave the window unclickable.
            var grab = new Rectangle(wanted.X + 40, wanted.Y, Math.Max(1, wanted.Width - 80), 32);
            // The grab strip is 32 pixels tall and inset 40 pixels at each side: with X=100 and
            // W=800 it spans x 140–860. If no area overlaps it, FirstOrDefault gives
            // Rectangle.Empty.
            var area = workAreas.FirstOrDefault(a => a.IntersectsWith(grab));
            if (area != Rectangle.Empty)
            {
                // The window is shrunk to fit, then moved fully inside: in a 0–1920 area, an
                // 800-wide window saved at X=1500 lands at X=1120.
                var w = Math.Min(wanted.Width, area.Width);
                var h = Math.Min(wanted.Height, area.Height);
                var x = Math.Clamp(wanted.X, area.Left, area.Right - w);
                var y = Math.Clamp(wanted.Y, area.Top, area.Bottom - h);
                return (new Rectangle(x, y, w, h), saved.Maximized);
            }
        }
        // On a primary work area below 1100×760, the first window opens maximized.
        var small = primary.Width < SmallScreen.Width || primary.Height < SmallScreen.Height;
        // 85% of the screen, clamped between minimum and MaxFirst, each capped at the screen size.
        // A 1920×1040 area gives 1632 → 1400 wide and 884 high, centred at left 260.
        var tw = Math.Clamp((int)(primary.Width * 0.85), Math.Min(minimum.Width, primary.Width), Math.Min(MaxFirst.Width, primary.Width));
        var th = Math.Clamp((int)(primary.Height * 0.85), Math.Min(minimum.Height, primary.Height), Math.Min(MaxFirst.Height, primary.Height));
        return (new Rectangle(primary.Left + (primary.Width - tw) / 2, primary.Top + (primary.Height - th) / 2, tw, th), small);
    }

    /// <summary>Manual placement: the window keeps its own ~85% of the screen, stays on a
    /// visible display, and restores its saved frame.</summary>
    public static void Apply(Form f, string? path = null)
    {
        var areas = Screen.AllScreens.Select(s => s.WorkingArea).ToList();
        var primary = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;
        var (bounds, maximize) = Decide(Load(path), areas, primary, f.MinimumSize);
        // Manual, so the Bounds set next are honoured.
        f.StartPosition = FormStartPosition.Manual;
        f.Bounds = bounds;
        // Bounds are set first so they become the restore size when un-maximized.
        if (maximize) f.WindowState = FormWindowState.Maximized;
        f.FormClosing += (_, _) => Save(f, path);
    }
}
