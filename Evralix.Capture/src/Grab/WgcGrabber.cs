using System.Drawing;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using static Vortice.Direct3D11.D3D11;

namespace Evralix.Capture.Grab;

/// <summary>
/// Window or monitor capture through Windows.Graphics.Capture. Every arriving frame is copied into a
/// shadow texture; Grab copies the requested rectangle of it to the CPU.
/// </summary>
public sealed class WgcGrabber : IFrameGrabber
{
    private static readonly Guid IID_GraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid IID_GraphicsCaptureSession3 = new("F2CDD966-22AE-5EA1-9596-3A289344C3BE");
    private static readonly Guid IID_Interop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    [DllImport("d3d11.dll", SetLastError = true, EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    [DllImport("combase.dll", EntryPoint = "RoGetActivationFactory")]
    private static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);

    [DllImport("combase.dll", EntryPoint = "WindowsCreateString", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string src, int len, out IntPtr hstring);

    [DllImport("combase.dll", EntryPoint = "WindowsDeleteString")]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface([In] ref Guid iid);
    }

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
        IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
    }

    public const string DisabledReason =
        "WGC disabled: Windows draws a visible capture border around the window " +
        "(owner setting AllowVisibleCaptureBorder is off)";

    private readonly nint _hwnd;
    private readonly bool _monitorMode;
    private readonly Rectangle _monitorRect;
    private readonly bool _hdr;
    private readonly object _gate = new();
    private int _seq;
    private volatile bool _have;
    private Point _origin;

    private ID3D11Device? _dev;
    private ID3D11DeviceContext? _ctx;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private IDirect3DDevice? _winrtDev;
    private DirectXPixelFormat _poolFormat = DirectXPixelFormat.B8G8R8A8UIntNormalized;
    private ID3D11Texture2D? _shadow;
    private int _shW, _shH;
    private Format _shFmt = Format.B8G8R8A8_UNorm;
    private ID3D11Texture2D? _staging;
    private int _stW, _stH;

    /// <summary>"suppressed" when IsBorderRequired=false took effect, otherwise "required: ..." or
    /// "unknown: ..." with the reason.</summary>
    public string Border { get; private set; } = "unknown";

    /// <summary>What the one-time Borderless access request returned, or why it could not run.
    /// Static because the request is made once per process.</summary>
    public static string BorderAccess { get; private set; } = "not requested";
    private static int _accessRequested;

    /// <summary>Number of capture sessions started in this process.</summary>
    private static int _sessionsStarted;
    public static int SessionsStarted => Volatile.Read(ref _sessionsStarted);

    /// <summary>True once a grabbed frame came from a 16-bit float or 10-bit surface; such frames are
    /// tone-mapped to 8-bit BGRA.</summary>
    public bool IsHdr { get; private set; }
    public Format SourceFormat => _shFmt;

    public bool Lost { get; private set; }
    public long Sequence => _seq;

    private WgcGrabber(nint hwndOrMonitor, bool monitorMode, Rectangle monitorRect, bool hdr)
    {
        _hwnd = hwndOrMonitor;
        _monitorMode = monitorMode;
        _monitorRect = monitorRect;
        _hdr = hdr;
    }

    public string Name => _monitorMode ? "wgc-monitor" : "wgc";

    public static WgcGrabber? TryCreate(nint hwnd, bool allowVisibleBorder, out string? error, bool hdr = false)
        => TryCreateCore(hwnd, false, Rectangle.Empty, hdr, allowVisibleBorder, out error);

    /// <summary>A whole monitor as a single surface.</summary>
    public static WgcGrabber? TryCreateForMonitor(nint hMonitor, Rectangle monitorRect, bool allowVisibleBorder, out string? error, bool hdr = false)
        => TryCreateCore(hMonitor, true, monitorRect, hdr, allowVisibleBorder, out error);

    private static WgcGrabber? TryCreateCore(nint handle, bool monitor, Rectangle monitorRect, bool hdr, bool allowVisibleBorder, out string? error)
    {
        error = null;
        if (!allowVisibleBorder)
        {
            error = DisabledReason;
            return null;
        }
        try
        {
            if (!GraphicsCaptureSession.IsSupported())
            {
                error = "WGC not supported";
                return null;
            }
            // HDR tries a float pool first and falls back to 8-bit BGRA.
            bool[] order = hdr ? [true, false] : [false];
            foreach (var h in order)
            {
                var g = new WgcGrabber(handle, monitor, monitorRect, h);
                try { g.Init(); return g; }
                catch (Exception ex) { g.Dispose(); error = ex.Message; }
            }
            return null;
        }
        catch (Exception ex) { error = ex.Message; return null; }
    }

    private void Init()
    {
        D3D11CreateDevice(null, DriverType.Hardware,
            DeviceCreationFlags.BgraSupport,
            [Vortice.Direct3D.FeatureLevel.Level_11_1, Vortice.Direct3D.FeatureLevel.Level_11_0],
            out _dev, out _, out _ctx).CheckError();

        using var dxgi = _dev!.QueryInterface<IDXGIDevice>();
        int hr = CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var winrt);
        Marshal.ThrowExceptionForHR(hr);
        _winrtDev = WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(winrt);
        Marshal.Release(winrt);

        var interop = GetInterop();
        var guid = IID_GraphicsCaptureItem;
        nint itemAbi = _monitorMode ? interop.CreateForMonitor(_hwnd, ref guid) : interop.CreateForWindow(_hwnd, ref guid);
        _item = WinRT.MarshalInterface<GraphicsCaptureItem>.FromAbi(itemAbi);
        Marshal.Release(itemAbi);

        var size = _item.Size;
        _poolFormat = _hdr ? DirectXPixelFormat.R16G16B16A16Float : DirectXPixelFormat.B8G8R8A8UIntNormalized;
        // FreeThreaded (not Create): Create raises its events on a DispatcherQueue this thread does not pump.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_winrtDev!, _poolFormat, 2, size);
        _pool.FrameArrived += OnFrame;
        _session = _pool.CreateCaptureSession(_item);
        try { _session.IsCursorCaptureEnabled = false; } catch { /* older Windows 10 builds lack this property */ }
        // Stop the Windows 11 capture border (IGraphicsCaptureSession3.IsBorderRequired=false).
        Border = TrySuppressBorder(_session);
        _item.Closed += (_, _) => Lost = true;
        Interlocked.Increment(ref _sessionsStarted);
        _session.StartCapture();
    }

    private static string TrySuppressBorder(GraphicsCaptureSession session)
    {
        try
        {
            // Request Borderless access once per process; its result is only reported.
            if (Interlocked.Exchange(ref _accessRequested, 1) == 0)
                BorderAccess = RequestBorderless();
            var rw = WinRT.MarshalInterface<GraphicsCaptureSession>.FromManaged(session);
            try
            {
                var iid = IID_GraphicsCaptureSession3;
                int qi = Marshal.QueryInterface(rw, ref iid, out var s3);
                if (qi != 0) return "required: IGraphicsCaptureSession3 not available (Windows < 11 / build < 22000)";
                try
                {
                    var vtbl = Marshal.ReadIntPtr(s3);
                    // IUnknown(3) + IInspectable(3) = slots 0-5, then IsBorderRequired get/put at
                    // slots 6/7. The HRESULT is reported as a reason instead of an exception.
                    var put = Marshal.GetDelegateForFunctionPointer<PutBool>(Marshal.ReadIntPtr(vtbl, 7 * IntPtr.Size));
                    var get = Marshal.GetDelegateForFunctionPointer<GetBool>(Marshal.ReadIntPtr(vtbl, 6 * IntPtr.Size));
                    int h = put(s3, 0);
                    get(s3, out byte now);
                    return (h == 0 && now == 0) ? "suppressed" : $"required: IsBorderRequired=false rejected (hr=0x{h:X8}, access={BorderAccess})";
                }
                finally { Marshal.Release(s3); }
            }
            finally { WinRT.MarshalInterface<GraphicsCaptureSession>.DisposeAbi(rw); }
        }
        catch (Exception ex) { return "unknown: " + ex.Message; }
    }

    /// <summary>GraphicsCaptureAccess.RequestAccessAsync(Borderless), called through reflection because
    /// the API may be missing from the projection. Waits at most 2 s for the result.</summary>
    private static string RequestBorderless()
    {
        try
        {
            var t = typeof(GraphicsCaptureSession).Assembly.GetType("Windows.Graphics.Capture.GraphicsCaptureAccess")!;
            var kind = typeof(GraphicsCaptureSession).Assembly.GetType("Windows.Graphics.Capture.GraphicsCaptureAccessKind")!;
            if (t is null || kind is null) return "api not in projection";
            var m = t.GetMethod("RequestAccessAsync", [kind])!;
            if (m is null) return "api not in projection";
            var op = m.Invoke(null, [Enum.Parse(kind, "Borderless")]);
            if (op is null) return "no result";
            var asTask = typeof(System.WindowsRuntimeSystemExtensions).GetMethods()
                .First(x => x.Name == "AsTask" && x.GetParameters().Length == 1 && x.GetGenericArguments().Length == 1)
                .MakeGenericMethod(op.GetType().GetInterfaces().First(i => i.IsGenericType && i.Name.StartsWith("IAsyncOperation")).GetGenericArguments()[0]);
            var task = (Task)asTask.Invoke(null, [op])!;
            if (!task.Wait(2000)) return "timeout";
            return "result=" + task.GetType().GetProperty("Result")?.GetValue(task)?.ToString();
        }
        catch (Exception ex) { return "failed: " + (ex.InnerException?.Message ?? ex.Message); }
    }

    private static IGraphicsCaptureItemInterop GetInterop()
    {
        Marshal.ThrowExceptionForHR(WindowsCreateString("Windows.Graphics.Capture.GraphicsCaptureItem", "Windows.Graphics.Capture.GraphicsCaptureItem".Length, out var cls));
        try
        {
            var iid = IID_Interop;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(cls, ref iid, out var fac));
            try { return (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(fac); }
            finally { Marshal.Release(fac); }
        }
        finally { WindowsDeleteString(cls); }
    }

    private void OnFrame(Direct3D11CaptureFramePool pool, object? _)
    {
        try
        {
            using var frame = pool.TryGetNextFrame();
            if (frame is null) return;
            lock (_gate)
            {
                if (_ctx is null) return;
                nint surfaceAbi = WinRT.MarshalInterface<IDirect3DSurface>.FromManaged(frame.Surface);
                try
                {
                    var access = (IDirect3DDxgiInterfaceAccess)Marshal.GetObjectForIUnknown(surfaceAbi);
                    var iid = IID_ID3D11Texture2D;
                    using var tex = new ID3D11Texture2D(access.GetInterface(ref iid));
                    var td = tex.Description;
                    EnsureShadow((int)td.Width, (int)td.Height, td.Format);
                    _ctx.CopyResource(_shadow!, tex);
                }
                finally { WinRT.MarshalInterface<IDirect3DSurface>.DisposeAbi(surfaceAbi); }
                _have = true;
                _seq++;
            }
            if (frame.ContentSize.Width != _item!.Size.Width || frame.ContentSize.Height != _item.Size.Height)
                pool.Recreate(_winrtDev!, _poolFormat, 2, _item.Size);
        }
        catch (Exception ex) { LastError = ex.Message; }
    }

    public string? LastError { get; private set; }

    private void EnsureShadow(int w, int h, Format fmt)
    {
        if (_shadow is not null && _shW == w && _shH == h && _shFmt == fmt) return;
        _shadow?.Dispose();
        _shFmt = fmt;
        _shadow = _dev!.CreateTexture2D(new Texture2DDescription
        {
            Format = fmt, Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            SampleDescription = new(1, 0), Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
        });
        _shW = w; _shH = h;
    }

    /// <summary>Copy a screen rectangle out of the live capture surface. Blocks up to timeoutMs (at
    /// least 50 ms) until the first frame has arrived, because a capture session with no frames returns nothing.</summary>
    public GrabbedRegion? Grab(Rectangle screenRect, nint hwnd, int timeoutMs)
    {
        if (_monitorMode)
        {
            _origin = _monitorRect.Location;
        }
        else
        {
            var geom = ForegroundTracker.GetGeometry(_hwnd);
            if (geom is null)
            {
                Lost = true;
                return null;
            }
            _origin = new Point(geom.Value.Left, geom.Value.Top);
        }

        var deadline = Environment.TickCount + Math.Max(50, timeoutMs);
        while (!_have && Environment.TickCount < deadline) Thread.Sleep(5);
        lock (_gate)
        {
            if (!_have || _shadow is null || _ctx is null || _dev is null) return null;
            var r = new Rectangle(screenRect.X - _origin.X, screenRect.Y - _origin.Y, screenRect.Width, screenRect.Height);
            r = Rectangle.Intersect(r, new Rectangle(0, 0, _shW, _shH));
            if (r.Width < 1 || r.Height < 1) return null;

            var fmt = _shFmt == Format.B8G8R8A8_UNorm_SRgb ? Format.B8G8R8A8_UNorm : _shFmt;
            if (fmt is not (Format.B8G8R8A8_UNorm or Format.R16G16B16A16_Float or Format.R10G10B10A2_UNorm)) { LastError = "unsupported capture format " + fmt; return null; }
            if (_staging is null || _stW != r.Width || _stH != r.Height || _staging.Description.Format != fmt)
            {
                _staging?.Dispose();
                _staging = _dev.CreateTexture2D(new Texture2DDescription
                {
                    Format = fmt, Width = (uint)r.Width, Height = (uint)r.Height, MipLevels = 1, ArraySize = 1,
                    SampleDescription = new(1, 0), Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
                });
                _stW = r.Width; _stH = r.Height;
            }
            _ctx.CopySubresourceRegion(_staging, 0, 0, 0, 0, _shadow, 0, new Vortice.Mathematics.Box(r.X, r.Y, 0, r.Right, r.Bottom, 1));

            var map = _ctx.Map(_staging, 0, MapMode.Read, MapFlags.None);
            try
            {
                int pitch = (int)map.RowPitch;
                byte[] bgra;
                if (fmt == Format.B8G8R8A8_UNorm)
                {
                    bgra = new byte[r.Width * r.Height * 4];
                    for (int y = 0; y < r.Height; y++)
                        Marshal.Copy(map.DataPointer + y * pitch, bgra, y * r.Width * 4, r.Width * 4);
                }
                else
                {
                    IsHdr = true;
                    var raw = new byte[pitch * r.Height];
                    Marshal.Copy(map.DataPointer, raw, 0, raw.Length);
                    if (fmt == Format.R10G10B10A2_UNorm)
                    {
                        bgra = HdrTonemap.Rgb10ToBgra8(raw, r.Width, r.Height, pitch);
                    }
                    else
                    {
                        bgra = HdrTonemap.ToBgra8(raw, r.Width, r.Height, pitch, HdrTonemap.EstimateWhite(raw, r.Width, r.Height, pitch));
                    }
                }
                return new GrabbedRegion(bgra, r.Width, r.Height,
                    new Rectangle(r.X + _origin.X, r.Y + _origin.Y, r.Width, r.Height));
            }
            finally { _ctx.Unmap(_staging, 0); }
        }
    }

    public long DirtyArea(Rectangle screenRect, ref long cursor)
    {
        long area = Sequence > cursor ? (long)screenRect.Width * screenRect.Height : 0;
        cursor = Sequence;
        return area;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            try { if (_pool is not null) _pool.FrameArrived -= OnFrame; } catch { }
            try { _session?.Dispose(); } catch { }
            try { _pool?.Dispose(); } catch { }
            _staging?.Dispose();
            _shadow?.Dispose();
            _ctx?.Dispose();
            _dev?.Dispose();
            _session = null; _pool = null; _staging = null; _shadow = null; _ctx = null; _dev = null;
        }
    }

    private delegate int PutBool(nint self, byte value);

    private delegate int GetBool(nint self, out byte value);
}
