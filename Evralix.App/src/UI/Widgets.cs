namespace Evralix.App.UI;

/// <summary>The small building blocks the native pages share: wrapping text, cards with a colour bar, disclosure panels,
/// the severity mark and chips.</summary>
public static class Widgets
{
    /// <summary>Keeps the auto-sized labels of a surface wrapping at the surface's width, less each label's inset.</summary>
    public sealed class WrapGroup
    {
        private readonly Control _host;
        private readonly List<(Control Label, int Inset)> _items = new();

        public WrapGroup(Control host)
        {
            _host = host;
            host.Resize += (_, _) => { foreach (var (l, i) in _items) Fit(l, i); };
        }

        public void Add(Control label, int inset)
        {
            _items.Add((label, inset));
            Fit(label, inset);
        }

        public void Clear() => _items.Clear();

        private void Fit(Control l, int inset) =>
            l.MaximumSize = new Size(Math.Max(Theme.Px(120), _host.ClientSize.Width - Theme.Px(inset)), 0);
    }

    /// <summary>A card: a stack of controls on a tinted background with a coloured bar down its left edge.</summary>
    public class BarPanel : FlowLayoutPanel
    {
        private readonly Color _bar;

        public BarPanel(Color bar, Color bg)
        {
            _bar = bar;
            BackColor = bg;
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            WrapContents = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(Theme.Px(16), Theme.Px(8), Theme.Px(12), Theme.Px(8));
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var b = new SolidBrush(_bar);
            e.Graphics.FillRectangle(b, 0, 0, Theme.Px(5), Height);
        }
    }

    /// <summary>A titled section that opens and closes from its header.</summary>
    public sealed class Expander : FlowLayoutPanel
    {
        private readonly string _title;

        public Expander(string title, bool open)
        {
            _title = title;
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            WrapContents = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Theme.CardBg;
            Padding = new Padding(Theme.Px(12), Theme.Px(6), Theme.Px(12), Theme.Px(6));
            var header = new Button
            {
                AutoSize = true, FlatStyle = FlatStyle.Flat, Font = Theme.H2, ForeColor = Theme.Text, BackColor = Theme.CardBg,
                TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, AccessibleName = title, Cursor = Cursors.Hand,
            };
            header.FlatAppearance.BorderSize = 0;
            header.Click += (_, _) => { Expanded = !Expanded; Toggled?.Invoke(); };
            Header = header;
            Body = new FlowLayoutPanel
            {
                FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent,
            };
            Controls.Add(Header);
            Controls.Add(Body);
            Expanded = open;
        }

        public Control Header { get; }
        public Control Body { get; }
        public event Action? Toggled;

        public bool Expanded
        {
            get => Body.Visible;
            set
            {
                Body.Visible = value;
                Header.Text = (value ? "▾  " : "▸  ") + _title;
                Header.AccessibleDescription = value ? "expanded" : "collapsed";
            }
        }
    }

    /// <summary>The severity mark: a filled circle in the severity's colour with an exclamation mark.</summary>
    public sealed class SeverityIcon : Control
    {
        private readonly int _severity;

        public SeverityIcon(int severity, int size)
        {
            _severity = severity;
            Size = new Size(Theme.Px(size), Theme.Px(size));
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            AccessibleRole = AccessibleRole.Graphic;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var b = new SolidBrush(Theme.Severity(_severity).Fg);
            e.Graphics.FillEllipse(b, 1, 1, Width - 3, Height - 3);
            TextRenderer.DrawText(e.Graphics, _severity >= 2 ? "!" : "i", Theme.F("Segoe UI Semibold", Height * 0.4f),
                ClientRectangle, Theme.Mode == ThemeMode.Dark ? Theme.Bg : Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>A short tag on a tinted background.</summary>
    public static Control Chip(string text, Color fg, Color bg) => new Label
    {
        Text = text, AutoSize = true, Font = Theme.Small, ForeColor = fg, BackColor = bg, UseMnemonic = false,
        Padding = new Padding(Theme.Px(6), Theme.Px(1), Theme.Px(6), Theme.Px(1)),
        Margin = new Padding(0, Theme.Px(4), Theme.Px(8), 0),
    };
}
