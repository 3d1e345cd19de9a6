using System.Drawing;

namespace Evralix.Capture.Grab;

/// <summary>One capture backend for a screen rectangle or a window.</summary>
public interface IFrameGrabber : IDisposable
{
    string Name { get; }
    /// <summary>The session is dead: the caller recreates it or falls back.</summary>
    bool Lost { get; }
    long Sequence { get; }
    /// <summary>null = no frame now.</summary>
    GrabbedRegion? Grab(Rectangle screenRect, nint hwnd, int timeoutMs);
    /// <summary>Changed pixels inside screenRect since cursor; -1 = unknown.</summary>
    long DirtyArea(Rectangle screenRect, ref long cursor);
}

/// <summary>The capture backends (DesktopCaptureService tries them window-first: Wgc, PrintWindow, WgcMonitor, Dxgi, Gdi).</summary>
public enum GrabBackend { Dxgi, Wgc, WgcMonitor, PrintWindow, Gdi }

/// <summary>A captured rectangle of the screen as top-down BGRA pixels.</summary>
public sealed class GrabbedRegion
{
    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
    /// <summary>Screen rectangle the pixels came from.</summary>
    public Rectangle Screen { get; }

    public GrabbedRegion(byte[] pixels, int width, int height, Rectangle screen)
    {
        Pixels = pixels;
        Width = width;
        Height = height;
        Screen = screen;
    }

    /// <summary>True when the capture is uniformly black.</summary>
    public bool IsBlack() => FrameStats.IsBlack(Pixels, Width, Height);
}

public static class FrameStats
{
    /// <summary>Order-sensitive FNV-style hash of the pixels; alpha bytes are ignored.</summary>
    public static ulong Hash(byte[] px, int w, int h)
    {
        if (w <= 0 || h <= 0) return 0;
        var span = Math.Min(px.Length, w * h * 4);
        // Fold whole qwords (two BGRA pixels each, alpha masked out), then the tail bytes.
        var words = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ulong>(px.AsSpan(0, span));
        ulong hash = 1469598103934665603;
        for (var i = 0; i < words.Length; i++)
        {
            hash = (hash ^ (words[i] & 0x00FFFFFF00FFFFFFUL)) * 1099511628211;
            hash ^= hash >> 31;
        }
        for (var i = words.Length * 8; i < span; i++)
        {
            if ((i & 3) == 3) continue;   // skip alpha
            hash = (hash ^ px[i]) * 1099511628211;
        }
        return hash;
    }

    /// <summary>True when the frame classifier reports the capture as black.</summary>
    public static bool IsBlack(byte[] px, int w, int h)
        => Screen.FrameClassifier.Classify(px, w, h).Kind == Screen.FrameKind.Black;
}
