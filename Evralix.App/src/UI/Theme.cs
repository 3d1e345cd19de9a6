using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Evralix.App.UI;

/// <summary>
/// Shared look for the local pages (wizard, dashboard): Evralix branding — lantern navy
/// and amber — Segoe UI typography at least 13pt (spec §6.3), and spec-style state banners.
/// </summary>
public static class Theme
{
    public const float MinPt = 13f;

    // The private lantern (see Branding): navy panel + warm amber glow.
    public static Color Navy => Mode == ThemeMode.HighContrast ? SystemColors.WindowText : LanternIcon.Navy;
    public static Color Amber => LanternIcon.Amber;
    public static Color AmberHover => Color.FromArgb(255, 184, 74);

    /// <summary>The global UI mode, set by Configure (detected from Windows when no mode is given).</summary>
    public static ThemeMode Mode { get; private set; } = ThemeMode.Light;

    /// <summary>Text scale applied to sizes set through Theme.F and Px.</summary>
    public static double Scale { get; private set; } = 1.0;

    static Theme()
    {
        Configure(null);
    }

    /// <summary>Apply the UI mode and optional text scale (null mode = detect from Windows;
    /// a scale of zero or less = 1x). Call before any form content is built.</summary>
    public static void Configure(ThemeMode? mode, double scale = 1.0)
    {
        Mode = mode ?? Detect();
        Scale = scale <= 0 ? 1.0 : scale;
        _fonts.Clear();
        Palette = Mode switch
        {
            ThemeMode.Dark => DarkPalette,
            ThemeMode.HighContrast => HighContrastPalette(),
            _ => LightPalette,
        };
    }

    // High contrast when Windows runs in high contrast, Dark when apps are set to the dark
    // theme, otherwise Light. Any read failure falls back to Light rather than throwing
    // during form construction.
    private static ThemeMode Detect()
    {
        try
        {
            if (SystemInformation.HighContrast)
                return ThemeMode.HighContrast;
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            if (key?.GetValue("AppsUseLightTheme") is int v && v == 0)
                return ThemeMode.Dark;
        }
        catch (Exception)
        {
            // Unreadable registry state → Light.
        }

        return ThemeMode.Light;
    }

    // Pixel sizes scaled by the current text scale.
    public static int Px(int v) => (int)Math.Round(v * Scale);

    public sealed record Colors(
        Color Bg, Color CardBg, Color Text, Color Muted, Color Border,
        Color Good, Color Warn, Color Bad,
        Color GoodBg, Color WarnBg, Color BadBg, Color InfoBg,
        Color Link, Color Focus, Color ButtonBg, Color ButtonText,
        Color SecondaryBg, Color SecondaryHover, Color Hint);

    public static Colors Palette { get; private set; } = LightPalette;

    /// <summary>Light palette.</summary>
    private static readonly Colors LightPalette = new(
        Bg: Color.FromArgb(244, 246, 250), CardBg: Color.White,
        Text: Color.FromArgb(27, 42, 65), Muted: Color.FromArgb(75, 91, 114),
        Border: Color.FromArgb(195, 204, 218),
        Good: Color.FromArgb(20, 107, 58), Warn: Color.FromArgb(143, 82, 0),
        Bad: Color.FromArgb(168, 37, 26),
        GoodBg: Color.FromArgb(227, 245, 234), WarnBg: Color.FromArgb(255, 241, 214),
        BadBg: Color.FromArgb(253, 231, 228), InfoBg: Color.FromArgb(232, 238, 248),
        Link: Color.FromArgb(11, 79, 168), Focus: Color.FromArgb(11, 79, 168),
        ButtonBg: LanternIcon.Amber, ButtonText: LanternIcon.Navy,
        SecondaryBg: Color.White, SecondaryHover: Color.FromArgb(230, 235, 243),
        Hint: Color.FromArgb(91, 107, 130));

    /// <summary>Dark palette.</summary>
    private static readonly Colors DarkPalette = new(
        Bg: Color.FromArgb(15, 23, 36), CardBg: Color.FromArgb(26, 36, 53),
        Text: Color.FromArgb(234, 240, 248), Muted: Color.FromArgb(176, 189, 207),
        Border: Color.FromArgb(59, 74, 98),
        Good: Color.FromArgb(92, 224, 140), Warn: Color.FromArgb(251, 192, 74),
        Bad: Color.FromArgb(255, 143, 128),
        GoodBg: Color.FromArgb(21, 58, 41), WarnBg: Color.FromArgb(66, 50, 18),
        BadBg: Color.FromArgb(71, 31, 27), InfoBg: Color.FromArgb(34, 48, 72),
        Link: Color.FromArgb(143, 194, 255), Focus: Color.FromArgb(143, 194, 255),
        ButtonBg: LanternIcon.Amber, ButtonText: LanternIcon.Navy,
        SecondaryBg: Color.FromArgb(34, 48, 72), SecondaryHover: Color.FromArgb(44, 60, 88),
        Hint: Color.FromArgb(176, 189, 207));

    /// <summary>High-contrast palette driven entirely by the system color scheme;
    /// built anew on every Configure call.</summary>
    private static Colors HighContrastPalette() => new(
        Bg: SystemColors.Window, CardBg: SystemColors.Window,
        Text: SystemColors.WindowText, Muted: SystemColors.WindowText,
        Border: SystemColors.WindowText,
        Good: SystemColors.WindowText, Warn: SystemColors.WindowText,
        Bad: SystemColors.WindowText,
        GoodBg: SystemColors.Window, WarnBg: SystemColors.Window,
        BadBg: SystemColors.Window, InfoBg: SystemColors.Window,
        Link: SystemColors.HotTrack, Focus: SystemColors.Highlight,
        ButtonBg: SystemColors.Highlight, ButtonText: SystemColors.HighlightText,
        SecondaryBg: SystemColors.Window, SecondaryHover: SystemColors.Control,
        Hint: SystemColors.WindowText);

    /// <summary>Header texts on the navy bar; in High contrast both use the window color.</summary>
    public static Color HeaderText => Mode == ThemeMode.HighContrast ? SystemColors.Window : Color.White;
    public static Color HeaderSubText => Mode == ThemeMode.HighContrast ? SystemColors.Window : Color.FromArgb(212, 220, 234);

    public static Color Bg => Palette.Bg;
    public static Color CardBg => Palette.CardBg;
    public static Color Text => Palette.Text;
    public static Color Muted => Palette.Muted;
    public static Color Border => Palette.Border;
    public static Color Good => Palette.Good;
    public static Color Warn => Palette.Warn;
    public static Color Bad => Palette.Bad;

    /// <summary>Severity colors/background for spec-style state texts (3=bad, 2=warn, else info).</summary>
    public static (Color Fg, Color Bg) Severity(int s)
    {
        return s >= 3 ? (Bad, Palette.BadBg)
             : s == 2 ? (Warn, Palette.WarnBg)
             : (Muted, Palette.InfoBg);
    }

    private static readonly Dictionary<(string, float, FontStyle), Font> _fonts = new();

    public static Font F(string family, float pt, FontStyle style = FontStyle.Regular)
    {
        float scaled = (float)(pt * Scale);
        lock (_fonts)
        {
            if (!_fonts.TryGetValue((family, scaled, style), out var f))
                _fonts[(family, scaled, style)] = f = new Font(family, scaled, style);
            return f;
        }
    }

    public static Font Base => F("Segoe UI", 14);
    public static Font Small => F("Segoe UI", MinPt);
    public static Font Bold => F("Segoe UI Semibold", 14);
    public static Font H1 => F("Segoe UI Semibold", 20);
    public static Font H2 => F("Segoe UI Semibold", 16);
    public static Font Title => F("Segoe UI Semibold", 24);
    public static Font Big => F("Segoe UI", 16);
    public static Font BigBold => F("Segoe UI Semibold", 16);
    public static Font BigSmall => F("Segoe UI", 14);
    public static Font Mono(float pt = 28) => F("Consolas", pt, FontStyle.Bold);

    public static Label Label(string text, Font? font = null, Color? color = null, int maxWidth = 0)
    {
        var l = new Label
        {
            Text = text,
            AutoSize = true,
            Font = font ?? Base,
            ForeColor = color ?? Text,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, Px(6)),
            UseMnemonic = false, // "&..." in text (e.g. file names) must not strip a char / grab Alt+key
        };
        if (maxWidth > 0)
            l.MaximumSize = new Size(Px(maxWidth), 0);
        return l;
    }

    /// <summary>Keyboard-reachable inline action (spec §4.1/§6.3): AccessibleRole Link,
    /// colored with Palette.Link.</summary>
    public static LinkLabel Link(string text, Action onClick, Font? font = null)
    {
        var l = new LinkLabel
        {
            Text = text,
            AutoSize = true,
            Font = font ?? Small,
            LinkColor = Palette.Link,
            ActiveLinkColor = Palette.Link,
            VisitedLinkColor = Palette.Link,
            DisabledLinkColor = Muted,
            LinkBehavior = LinkBehavior.AlwaysUnderline,
            BackColor = Color.Transparent,
            Margin = new Padding(0, Px(4), Px(14), Px(4)),
            TabStop = true,
            UseMnemonic = false,
            AccessibleRole = AccessibleRole.Link,
        };
        l.LinkClicked += (_, _) => onClick();
        return l;
    }

    /// <summary>Visible focus: while focused, the border thickens to at least 3px in the
    /// Focus color; on losing focus the normal border returns.</summary>
    private static void FocusRing(Button b, Color normalBorder, int normalSize)
    {
        b.GotFocus += (_, _) => { b.FlatAppearance.BorderSize = Math.Max(3, normalSize); b.FlatAppearance.BorderColor = Palette.Focus; };
        b.LostFocus += (_, _) => { b.FlatAppearance.BorderSize = normalSize; b.FlatAppearance.BorderColor = normalBorder; };
    }

    public static Button Primary(string text, int width = 160)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            MinimumSize = new Size(Px(width), Px(48)),
            FlatStyle = FlatStyle.Flat,
            BackColor = Palette.ButtonBg,
            ForeColor = Palette.ButtonText,
            Font = F("Segoe UI Semibold", 14),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
            Padding = new Padding(Px(10), Px(4), Px(10), Px(4)),
            Margin = new Padding(0, 0, Px(10), Px(6)),
            UseMnemonic = false,
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = Mode == ThemeMode.HighContrast ? SystemColors.Highlight : AmberHover;
        FocusRing(b, Palette.ButtonBg, 0);
        // Spec §6.3 disabled state: grey fill, muted text, and no cursor implying clickability.
        b.EnabledChanged += (_, _) =>
        {
            b.BackColor = b.Enabled ? Palette.ButtonBg : Palette.Border;
            b.ForeColor = b.Enabled ? Palette.ButtonText : Muted;
            b.Cursor = b.Enabled ? Cursors.Hand : Cursors.Default;
        };
        return b;
    }

    public static Button Secondary(string text, int width = 160)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            MinimumSize = new Size(Px(width), Px(48)),
            FlatStyle = FlatStyle.Flat,
            BackColor = Palette.SecondaryBg,
            ForeColor = Text,
            Font = Base,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
            Padding = new Padding(Px(10), Px(4), Px(10), Px(4)),
            Margin = new Padding(0, 0, Px(10), Px(6)),
            UseMnemonic = false,
        };
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.BorderColor = Border;
        b.FlatAppearance.MouseOverBackColor = Palette.SecondaryHover;
        FocusRing(b, Border, 1);
        return b;
    }

    /// <summary>Branded title bar for the local pages.</summary>
    public static Panel Header(string title, string subtitle, int height = 88)
    {
        int h = Px(Math.Max(height, 72));
        var bar = new Panel { Dock = DockStyle.Top, Height = h, BackColor = Navy };

        int mark = Px(46);
        var icon = new PictureBox
        {
            Size = new Size(mark, mark),
            Location = new Point(Px(22), (h - mark) / 2),
            // Rendered larger and scaled down by the picture box.
            Image = LanternIcon.Render(104),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            AccessibleName = "Evralix",
        };
        // Title above the subtitle, vertically centered in the bar.
        var texts = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(Px(84), Px(10)),
            Margin = Padding.Empty,
        };
        texts.Controls.AddRange(new Control[]
        {
            new Label
            {
                Text = title,
                AutoSize = true,
                Font = H1,
                ForeColor = HeaderText,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                UseMnemonic = false,
                MaximumSize = new Size(Px(620), 0),
            },
            new Label
            {
                Text = subtitle,
                AutoSize = true,
                Font = Small,
                ForeColor = HeaderSubText,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                UseMnemonic = false,
                MaximumSize = new Size(Px(620), 0),
            },
        });
        bar.Controls.AddRange(new Control[] { icon, texts });
        texts.Location = new Point(Px(84), Math.Max(Px(4), (h - Px(3) - texts.PreferredSize.Height) / 2));

        // Amber accent line on the bottom edge.
        bar.Paint += (_, e) =>
        {
            using var b = new SolidBrush(Amber);
            e.Graphics.FillRectangle(b, 0, bar.Height - Px(3), bar.Width, Px(3));
        };
        return bar;
    }

    /// <summary>Common form setup: font, colors, autoscale, icon.</summary>
    public static void ApplyForm(Form f, string title, Size clientSize)
    {
        f.Text = title;
        f.Font = Base;
        f.BackColor = Bg;
        f.ForeColor = Text;
        f.AutoScaleMode = AutoScaleMode.Dpi;
        f.ClientSize = new Size(Px(clientSize.Width), Px(clientSize.Height));
        f.StartPosition = FormStartPosition.CenterScreen;
        f.Icon = LanternIcon.AppIcon(32);
        f.KeyPreview = true;
    }

    /// <summary>Test seam: when set, replaces the screen's working area used by KeepOnScreen.</summary>
    public static Rectangle? WorkAreaOverride { get; set; }

    /// <summary>Keeps a window within the working area of its screen: when shown and when moved (to
    /// another screen, where the DPI may differ; Mono has no Form.DpiChanged), MinimumSize and the size itself are shrunk to at most 96% of the working area.
    /// Maximized windows are left alone.</summary>
    public static void KeepOnScreen(Form f)
    {
        f.Shown += (_, _) => ClampToWorkArea(f);
        f.Move += (_, _) => ClampToWorkArea(f);
        if (WorkAreaOverride.HasValue)
            ClampToWorkArea(f);
    }

    private static void ClampToWorkArea(Form f)
    {
        if (f.WindowState == FormWindowState.Maximized)
            return;
        var wa = WorkAreaOverride ?? Screen.FromControl(f).WorkingArea;
        int maxW = (int)(wa.Width * 0.96), maxH = (int)(wa.Height * 0.96);
        f.MinimumSize = new Size(Math.Min(f.MinimumSize.Width, maxW), Math.Min(f.MinimumSize.Height, maxH));
        if (f.Width > maxW || f.Height > maxH)
            f.Size = new Size(Math.Min(f.Width, maxW), Math.Min(f.Height, maxH));
    }

    public class CardPanel : FlowLayoutPanel
    {
        /// <summary>Back-compat child target (callers previously added controls to _card.Body).</summary>
        public FlowLayoutPanel Body => this;

        public CardPanel(string title, string? subtitle = null)
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(Px(18), Px(14), Px(18), Px(8));
            BackColor = CardBg;
            Margin = new Padding(0, 0, 0, Px(14));
            Dock = DockStyle.Fill;

            Controls.Add(Theme.Label(title, H2, maxWidth: 0));
            if (subtitle != null)
                Controls.Add(Theme.Label(subtitle, Small, Muted, maxWidth: 500));

            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var p = new Pen(Border);
            e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    public static void StyleInput(TextBox t)
    {
        t.BackColor = Mode == ThemeMode.HighContrast ? SystemColors.Window
            : Mode == ThemeMode.Dark ? Color.FromArgb(34, 48, 72) : Color.White;
        t.ForeColor = Text;
        t.BorderStyle = BorderStyle.FixedSingle;
    }

    /// <summary>Own WCAG ratio math so contrast is testable.</summary>
    public static double Luminance(Color c)
    {
        static double L(double v) { v /= 255; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
        return 0.2126 * L(c.R) + 0.7152 * L(c.G) + 0.0722 * L(c.B);
    }

    public static double Contrast(Color a, Color b)
    {
        double hi = Luminance(a), lo = Luminance(b);
        if (hi < lo) (hi, lo) = (lo, hi);
        return (hi + 0.05) / (lo + 0.05);
    }
}
