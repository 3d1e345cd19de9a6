using System.Drawing.Drawing2D;

namespace Evralix.App.UI;

/// <summary>
/// The lantern mark, drawn in code at any size: a navy tile with an amber lantern. Tray icons add a dot in the state's colour,
/// and a red badge when there are unread alerts. <see cref="WriteIco"/> writes the app icon as a multi-size .ico (PNG frames).
/// </summary>
public static class LanternIcon
{
    public static readonly Color Navy = Color.FromArgb(16, 37, 74);
    public static readonly Color Amber = Color.FromArgb(245, 166, 35);

    public static string StateLabel(TrayState s) => s switch
    {
        TrayState.Active => "On",
        TrayState.Paused => "Paused",
        TrayState.Unpaired => "Not connected",
        TrayState.Blind => "Can't see the screen",
        TrayState.Offline => "Offline",
        TrayState.Stopped => "Paused by your parent",
        TrayState.AwaitingAck => "Please read the notice",
        _ => "Stopped",
    };

    public static Color StateColor(TrayState s) => s switch
    {
        TrayState.Active => Color.FromArgb(46, 160, 90),
        TrayState.Paused or TrayState.Stopped or TrayState.AwaitingAck => Color.FromArgb(230, 140, 20),
        TrayState.Blind or TrayState.Offline => Color.FromArgb(120, 132, 150),
        TrayState.Unpaired => Color.FromArgb(200, 60, 50),
        _ => Color.FromArgb(150, 160, 175),
    };

    /// <summary>The mark alone, <paramref name="px"/> square.</summary>
    public static Image Render(int px)
    {
        var bmp = new Bitmap(px, px);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float u = px / 16f;
        using (var tile = Rounded(new RectangleF(0, 0, px, px), 3 * u))
        using (var navy = new SolidBrush(Navy)) g.FillPath(navy, tile);
        using (var glow = new SolidBrush(Color.FromArgb(90, Amber))) g.FillEllipse(glow, 3 * u, 4 * u, 10 * u, 10 * u);
        using var amber = new SolidBrush(Amber);
        using var pen = new Pen(Amber, Math.Max(1f, 1.2f * u));
        g.DrawArc(pen, 6 * u, 1.5f * u, 4 * u, 4 * u, 180, 180);           // handle
        g.FillRectangle(amber, 5.5f * u, 3.5f * u, 5 * u, 1.5f * u);         // cap
        using (var body = Rounded(new RectangleF(5 * u, 5.5f * u, 6 * u, 7 * u), 1.5f * u)) g.FillPath(amber, body);
        using (var flame = new SolidBrush(Color.FromArgb(255, 244, 214))) g.FillEllipse(flame, 6.8f * u, 7 * u, 2.4f * u, 4 * u);
        g.FillRectangle(amber, 5 * u, 12.5f * u, 6 * u, 1.5f * u);           // base
        return bmp;
    }

    public static Icon AppIcon(int px) => ToIcon((Bitmap)Render(px));

    public static Icon TrayIcon(TrayState s, int px) => ToIcon(Tray(s, px, false));

    public static Icon TrayIconWithBadge(TrayState s, int px) => ToIcon(Tray(s, px, true));

    static Bitmap Tray(TrayState s, int px, bool badge)
    {
        var bmp = (Bitmap)Render(px);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float d = px * 0.42f;
        using (var ring = new SolidBrush(Navy)) g.FillEllipse(ring, px - d - 1, px - d - 1, d + 1, d + 1);
        using (var dot = new SolidBrush(StateColor(s))) g.FillEllipse(dot, px - d, px - d, d - 1, d - 1);
        if (badge)
            using (var red = new SolidBrush(Color.FromArgb(220, 38, 38))) g.FillEllipse(red, px - d, 0, d, d);
        return bmp;
    }

    static Icon ToIcon(Bitmap bmp)
    {
        using (bmp)
        {
            using var ms = new MemoryStream();
            WriteIco(ms, [bmp]);
            ms.Position = 0;
            return new Icon(ms);
        }
    }

    /// <summary>Build hook: the app icon as an .ico with 16, 32, 48 and 256 pixel frames.</summary>
    public static void WriteIco(string path)
    {
        var frames = new[] { 16, 32, 48, 256 }.Select(px => (Bitmap)Render(px)).ToList();
        try
        {
            using var f = File.Create(path);
            WriteIco(f, frames);
        }
        finally { frames.ForEach(b => b.Dispose()); }
    }

    /// <summary>ICONDIR, one ICONDIRENTRY per frame, then each frame: a 32-bit DIB with its AND mask, or PNG data at 256 px.</summary>
    static void WriteIco(Stream s, IReadOnlyList<Bitmap> frames)
    {
        var data = frames.Select(b => b.Width >= 256 ? Png(b) : Dib(b)).ToList();
        var w = new BinaryWriter(s);
        w.Write((short)0); w.Write((short)1); w.Write((short)frames.Count);
        var offset = 6 + 16 * frames.Count;
        for (var i = 0; i < frames.Count; i++)
        {
            w.Write((byte)(frames[i].Width >= 256 ? 0 : frames[i].Width));
            w.Write((byte)(frames[i].Height >= 256 ? 0 : frames[i].Height));
            w.Write((byte)0); w.Write((byte)0); w.Write((short)1); w.Write((short)32);
            w.Write(data[i].Length); w.Write(offset);
            offset += data[i].Length;
        }
        data.ForEach(w.Write);
        w.Flush();
    }

    static byte[] Png(Bitmap b)
    {
        using var m = new MemoryStream();
        b.Save(m, System.Drawing.Imaging.ImageFormat.Png);
        return m.ToArray();
    }

    static byte[] Dib(Bitmap b)
    {
        int n = b.Width, mask = (n + 31) / 32 * 4;
        using var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write(40); w.Write(n); w.Write(2 * n); w.Write((short)1); w.Write((short)32);
        w.Write(0); w.Write(n * n * 4 + mask * n); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        for (var y = n - 1; y >= 0; y--)
            for (var x = 0; x < n; x++) w.Write(b.GetPixel(x, y).ToArgb());
        w.Write(new byte[mask * n]);   // all opaque: the alpha channel decides
        w.Flush();
        return m.ToArray();
    }

    static GraphicsPath Rounded(RectangleF r, float radius)
    {
        var p = new GraphicsPath();
        var d = radius * 2;
        p.AddArc(r.X, r.Y, d, d, 180, 90);
        p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }
}
