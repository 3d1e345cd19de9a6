/*
 * Captures screen regions from one monitor through DXGI Desktop Duplication on a Direct3D 11
 * device. TryCreate enumerates adapters, takes the output matched to the monitor plus up to two
 * alternates showing the same monitor or rectangle, and returns the first grabber whose Init
 * succeeds, together with a per-adapter trail. Pump acquires frames, copies each desktop image
 * into a GPU shadow texture and records sequence-stamped dirty rectangles. Grab copies a rotated
 * sub-rectangle of the shadow into a CPU-readable staging texture and converts FP16, 10-bit or
 * 8-bit pixels to BGRA8. Grab, Poll, DirtyArea and Dispose serialize on one lock that guards the
 * textures and the dirty ledger.
 */
using System.Drawing;
using System.Threading;
using Evralix.Capture.Screen;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Evralix.Capture.Grab;

/// <summary>DXGI Desktop Duplication for one monitor. Rate-capped to the display refresh
/// (event-driven within it).</summary>
public sealed class DxgiGrabber : IFrameGrabber, IDisposable
{
    public string Name { get; } = "dxgi-dd";
    /// <summary>
    /// Set by Pump when acquisition reports lost access, a removed or reset device, denied access,
    /// or throws; once set, Grab and Poll no longer touch the duplication.
    /// </summary>
    public bool Lost { get; private set; }
    /// <summary>
    /// Incremented in Pump each time a desktop image is copied into the shadow; it stamps dirty
    /// entries and becomes the cursor that DirtyArea hands back.
    /// </summary>
    public long Sequence { get; private set; }
    public string? LastError { get; private set; }
    public Rectangle MonitorRect => _desktop;
    /// <summary>Raw desktop-image format from DXGI (FP16 or R10G10B10A2 for HDR).</summary>
    public Format SourceFormat => _shadow?.Description.Format ?? Format.Unknown;

    /// <summary>Duplication was refused with DXGI_ERROR_ACCESS_DENIED.</summary>
    public bool AccessDenied { get; private set; }
    /// <summary>The GPU/driver reset the device (DXGI_ERROR_DEVICE_*).</summary>
    public bool DeviceError { get; private set; }
    /// <summary>
    /// One of the DXGI_MODE_ROTATION constants below, taken from the output info in Init; it stays
    /// identity until then.
    /// </summary>
    public int Rotation => _rotation;

    public string? AdapterName { get; private set; } = "";
    /// <summary>
    /// Only TryCreate constructs instances, and it returns one only after Init succeeded.
    /// </summary>
    private DxgiGrabber(Rectangle desktop) { _desktop = desktop; }

    /// <summary>
    /// Creates a DXGI grabber for the output that shows the given monitor; matching
    /// outputs on other adapters are tried when the first choice fails.
    /// </summary>
    public static DxgiGrabber? TryCreate(nint hMonitor, out string? error)
    {
        // Passes an empty window rectangle and the default topology, and keeps only the error text
        // from the detailed create info.
        var r = TryCreate(hMonitor, Rectangle.Empty, null, out var info);
        error = info.Error;
        return r;
    }

    public static DxgiGrabber? TryCreate(nint hMonitor, Rectangle windowRect,
        IDxgiTopology? topology, out DxgiCreateInfo info)
    {
        // Per-adapter (name, outcome) pairs in attempt order; the outcome is "ok" or the failing
        // HRESULT as eight hex digits.
        var trail = new List<(string, string)>();
        // These flags record whether any attempt failed with a given HRESULT class, so a caller
        // can tell denial, unsupported duplication and device loss apart once every attempt has
        // failed.
        var sawDenied = false;
        var sawUnsupported = false;
        var sawDeviceError = false;

        IReadOnlyList<DxgiAdapterInfo> all;
        // A null topology falls back to a new DxgiTopology; an enumeration exception ends creation
        // with an empty trail and all flags false.
        try { all = (topology ?? new DxgiTopology()).Enumerate(); }
        catch (Exception ex)
        {
            info = new DxgiCreateInfo(null, trail, false, false, false, false,
                "enumeration failed: " + ex.Message);
            return null;
        }
        var multiGpu = AdapterOutputMatcher.IsMultiGpu(all);

        var choice = AdapterOutputMatcher.Choose(all, hMonitor, windowRect);
        if (choice is null)
        {
            info = new DxgiCreateInfo(null, trail, false, false, false, multiGpu,
                "no DXGI output found for the monitor");
            return null;
        }

        // A matching output on another adapter (cloned display) can succeed where the
        // chosen one is device-busy; try the primary pick first, then the alternates.
        var attempts = new List<(DxgiAdapterInfo a, DxgiOutputInfo o)> { (choice.Adapter, choice.Output) };
        // Alternates qualify when they report the same monitor handle or the same desktop
        // rectangle as the chosen output; at most two are kept, so Init runs at most three times.
        attempts.AddRange(choice.Alternates
            .Where(t => t.Item2.Monitor == choice.Output.Monitor || t.Item2.DesktopRect == choice.Output.DesktopRect)
            .Take(2));

        string? lastFail = null;
        foreach (var (a, o) in attempts)
        {
            // Each attempt builds a fresh grabber sized to that output's desktop rectangle; a
            // failed one is disposed before the next attempt, releasing any device it already
            // created.
            var g = new DxgiGrabber(o.DesktopRect) { AdapterName = a.Name };
            try
            {
                g.Init(a.Index, o);
                trail.Add((a.Name, "ok"));
                info = new DxgiCreateInfo(choice, trail, false, false, false, multiGpu, null);
                return g;
            }
            catch (Exception ex)
            {
                g.Dispose();
                // The cast lets the negative int compare with the hex constants; e.g. an HResult
                // of -2147024891 becomes 0x80070005.
                var hr = (uint)ex.HResult;
                lastFail = $"{a.Name}: 0x{hr:X8} {ex.Message}";
                trail.Add((a.Name, $"0x{hr:X8}"));
                // E_ACCESSDENIED
                if (hr == 0x80070005) sawDenied = true;
                // E_NOINTERFACE / DXGI_ERROR_UNSUPPORTED
                if (hr is 0x80004002 or 0x887A0004) sawUnsupported = true;
                // DXGI_ERROR_DEVICE_REMOVED / DXGI_ERROR_DEVICE_RESET
                if (hr is 0x887A0005 or 0x887A0007) sawDeviceError = true;
            }
        }

        // Reached only when every attempt threw; the message comes from the last adapter tried.
        info = new DxgiCreateInfo(choice, trail, sawDenied, sawUnsupported, sawDeviceError,
            multiGpu, lastFail ?? "duplication could not be created");
        return null;
    }

    /// <summary>
    /// Copied from the output info in Init; Grab uses it to pick PQ tone mapping over plain bit
    /// truncation for 10-bit desktops.
    /// </summary>
    public bool HdrActive { get; private set; }

    /// <summary>D3D11 device on the adapter and duplication of the output that shows the monitor.</summary>
    private void Init(int adapterIndex, DxgiOutputInfo output)
    {
        // The factory and adapter are released when Init ends; the device, context and duplication
        // made from them stay in fields until Dispose.
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        factory.EnumAdapters1((uint)adapterIndex, out var adapter).CheckError();
        using (adapter)
        {
            // D3D11 needs the Unknown driver type when an explicit adapter is passed; BgraSupport
            // enables the B8G8R8A8 formats.
            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, null,
                out _dev, out _, out _ctx).CheckError();
            // Outputs are scanned by index until one reports the requested monitor handle; the
            // loop stops at the first duplication or when EnumOutputs fails past the last output.
            // Any exception here propagates to TryCreate, which records its HResult.
            for (uint i = 0; _dup is null && adapter.EnumOutputs(i, out var o).Success; i++)
                using (o)
                    if (o.Description.Monitor == output.Monitor)
                        using (var o1 = o.QueryInterface<IDXGIOutput1>())
                            _dup = o1.DuplicateOutput(_dev);
        }
        // No output on this adapter shows the monitor, so TryCreate moves on to the next
        // candidate.
        if (_dup is null) throw new InvalidOperationException("output not found on adapter " + adapterIndex);
        _rotation = output.Rotation;
        HdrActive = output.HdrActive;
    }

    public GrabbedRegion? Grab(Rectangle screenRect, IntPtr hwnd, int timeoutMs)
    {
        lock (_gate)
        {
            // After Dispose the fields are null, and after loss Lost is set, so Grab returns null
            // rather than use released objects.
            if (Lost || _dup is null || _ctx is null || _dev is null) return null;
            // Until the first frame has arrived wait for it (at least 100 ms); afterwards
            // only poll — DXGI itself paces to the display refresh.
            if (!Pump(_haveFrame ? 0 : Math.Max(100, timeoutMs))) return null;
            // Pump returns true on a timeout even when nothing was ever copied; without a shadow
            // there is nothing to read.
            if (!_haveFrame || _shadow is null) return null;

            // Only the part of the request inside this monitor is captured; e.g. screenRect
            // (1800,0,400,300) on a desktop (0,0,1920,1080) gives (1800,0,120,300).
            var inter = Rectangle.Intersect(screenRect, _desktop);
            if (inter.Width < 1 || inter.Height < 1) return null;
            // Logical region → physical desktop-texture coords (display rotation).
            var src = OutputRotation.ToPhysical(new Rectangle(
                inter.X - _desktop.X, inter.Y - _desktop.Y, inter.Width, inter.Height),
                _desktop.Width, _desktop.Height, _rotation);
            // The shadow's format mirrors the last acquired desktop texture.
            var fmt = _shadow.Description.Format;
            var isFp16 = fmt == Format.R16G16B16A16_Float;  // scene-linear HDR desktop
            var isRgb10 = fmt == Format.R10G10B10A2_UNorm;  // 10-bit desktop (PQ when HDR is on)
            if (!isFp16 && !isRgb10 && fmt != Format.B8G8R8A8_UNorm
                && fmt != Format.B8G8R8A8_UNorm_SRgb)
            {
                LastError = "unsupported desktop format " + fmt;
                return null;
            }
            // The sRGB variant is staged as plain B8G8R8A8_UNorm; staging is recreated only when
            // size or format changes.
            EnsureStaging(src.Width, src.Height, fmt == Format.B8G8R8A8_UNorm_SRgb ? Format.B8G8R8A8_UNorm : fmt);

            // The box uses the physical source rectangle with exclusive right and bottom; the
            // region lands at the staging origin.
            _ctx.CopySubresourceRegion(_staging!, 0, 0, 0, 0, _shadow, 0,
                new Vortice.Mathematics.Box(src.X, src.Y, 0, src.Right, src.Bottom, 1));
            // Map blocks until the GPU copy is readable; the finally below unmaps even when a
            // conversion throws.
            var map = _ctx.Map(_staging!, 0, MapMode.Read, MapFlags.None);
            try
            {
                byte[] px;
                // Rows can be padded, with RowPitch larger than width times bytes per pixel, so
                // every conversion steps rows by pitch.
                var pitch = (int)map.RowPitch;
                if (isFp16)
                {
                    // Scene-linear FP16: auto-exposure estimate, then tone-map to SDR.
                    IsHdr = true;
                    // The whole pitched block is copied so the tone mapper can find each row at y
                    // * pitch.
                    var raw = new byte[pitch * src.Height];
                    System.Runtime.InteropServices.Marshal.Copy(map.DataPointer, raw, 0, raw.Length);
                    var white = HdrTonemap.EstimateWhite(raw, src.Width, src.Height, pitch);
                    px = HdrTonemap.ToBgra8(raw, src.Width, src.Height, pitch, white);
                }
                else if (isRgb10)
                {
                    var raw = new byte[pitch * src.Height];
                    System.Runtime.InteropServices.Marshal.Copy(map.DataPointer, raw, 0, raw.Length);
                    // With HDR on, 10-bit codes are treated as PQ and tone-mapped against an
                    // estimated white; otherwise the top 8 bits of each channel are kept.
                    if (HdrActive)
                    {
                        IsHdr = true;
                        px = HdrTonemap.Pq10ToBgra8(raw, src.Width, src.Height, pitch,
                            HdrTonemap.EstimateWhiteNits(raw, src.Width, src.Height, pitch));
                    }
                    else
                        px = HdrTonemap.Rgb10ToBgra8(raw, src.Width, src.Height, pitch);
                }
                else
                {
                    // Rows are copied one at a time to drop pitch padding and pack width*4 bytes
                    // per row; e.g. width 100 with pitch 512 keeps 400 of every 512 bytes.
                    px = new byte[src.Width * src.Height * 4];
                    for (var y = 0; y < src.Height; y++)
                        System.Runtime.InteropServices.Marshal.Copy(
                            map.DataPointer + y * pitch, px, y * src.Width * 4, src.Width * 4);
                }
                // Re-orient to the logical capture orientation (90/270 swap dimensions).
                if (_rotation is Rot90 or Rot180 or Rot270)
                    px = OutputRotation.Unrotate(px, src.Width, src.Height, _rotation, out _, out _);
                // CONTRACT: pixels/width/height and Screen must all be in LOGICAL
                // orientation. On a rotated output inter != src (dims swap) — never
                // stamp screenRect into a physical-size frame.
                return new GrabbedRegion(px, inter.Width, inter.Height, inter);
            }
            finally { _ctx.Unmap(_staging!, 0); }
        }
    }

    /// <summary>
    /// Acquires at most one frame, waiting up to timeoutMs. Returns true on success or a plain
    /// timeout and false on failure; lost access, device removal or reset and denied access also
    /// set Lost, while other failure codes set only LastError.
    /// </summary>
    private bool Pump(int timeoutMs)
    {
        OutduplFrameInfo info;
        try
        {
            var res = _dup!.AcquireNextFrame((uint)timeoutMs, out info, out var resource);
            if (res.Failure)
            {
                // A timeout means no new frame; returning true lets Grab serve the existing
                // shadow.
                if (res == ResultCode.WaitTimeout) return true;
                if (res == ResultCode.AccessLost || res == ResultCode.DeviceRemoved
                    || res == ResultCode.DeviceReset || res == ResultCode.AccessDenied)
                {
                    Lost = true;
                    LastError = res.ToString();
                    if (res == ResultCode.AccessDenied) AccessDenied = true;
                    if (res == ResultCode.DeviceRemoved || res == ResultCode.DeviceReset)
                        DeviceError = true;
                    return false;
                }
                LastError = res.ToString();
                return false;
            }
            using (resource!)
            {
                // Parsed as LastPresentTime != 0 || (metadata present && _haveFrame): a new
                // desktop image is copied, and a metadata-only update is copied only once a first
                // frame exists.
                if (info.LastPresentTime != 0 || info.TotalMetadataBufferSize > 0 && _haveFrame)
                {
                    using var tex = resource.QueryInterface<ID3D11Texture2D>();
                    EnsureShadow(tex.Description);
                    _ctx!.CopyResource(_shadow!, tex);
                    _haveFrame = true;
                    Sequence++;
                    // Dirty rects of this frame feed DirtyArea.
                    if (info.TotalMetadataBufferSize > 0 && info.LastPresentTime != 0)
                    {
                        // Metadata size over the rect size bounds how many dirty rects fit; e.g.
                        // 64 bytes over a 16-byte RawRect gives 4 slots, and at least one slot is
                        // allocated.
                        var n = (int)(info.TotalMetadataBufferSize
                            / System.Runtime.InteropServices.Marshal.SizeOf<Vortice.RawRect>());
                        var rects = new Vortice.RawRect[Math.Max(1, n)];
                        try
                        {
                            // The buffer size goes in as bytes and got comes back as bytes
                            // written, converted to a rect count below.
                            _dup.GetFrameDirtyRects((uint)(rects.Length * System.Runtime.InteropServices.Marshal.SizeOf<Vortice.RawRect>()),
                                rects, out var got);
                            var count = (int)(got / System.Runtime.InteropServices.Marshal.SizeOf<Vortice.RawRect>());
                            for (var k = 0; k < count && k < rects.Length; k++)
                            {
                                var r = rects[k];
                                var logical = new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
                                // Dirty rects arrive in PHYSICAL desktop coords: convert the
                                // rect around the physical size, THEN translate.
                                var rot = _rotation is Rot90 or Rot180 or Rot270;
                                // On rotated outputs the rect goes through ToPhysical with width
                                // and height swapped and the inverse rotation; in every case it is
                                // then offset by the desktop origin.
                                var physical = rot
                                    ? OutputRotation.ToPhysical(logical,
                                        _desktop.Height, _desktop.Width, Inverse(_rotation))
                                    : logical;
                                // The current Sequence tag lets DirtyArea sum only entries newer
                                // than a client's cursor.
                                _dirty.Add((Sequence, new Rectangle(
                                    _desktop.X + physical.X, _desktop.Y + physical.Y, physical.Width, physical.Height)));
                            }
                        }
                        catch { _dirty.Add((Sequence, _desktop)); }
                    }
                    else
                    {
                        _dirty.Add((Sequence, _desktop)); // no dirty info = assume full change
                    }
                    // Bound memory.
                    if (_dirty.Count > 4000) _dirty.RemoveRange(0, _dirty.Count - 2000);
                }
            }
            // The frame is released after every successful acquire, copied or not, because the
            // next AcquireNextFrame needs the previous frame released.
            _dup.ReleaseFrame();
        }
        catch (Exception ex)
        {
            // Any exception during acquire, copy or release marks the grabber Lost, so later Grab
            // and Poll calls return early.
            LastError = ex.Message;
            Lost = true;
            // DXGI_ERROR_DEVICE_REMOVED / DXGI_ERROR_DEVICE_RESET
            var hr = (uint)ex.HResult;
            if (hr is 0x887A0005 or 0x887A0007) DeviceError = true;
            return false;
        }
        return true;
    }

    /// <summary>Inverse of a display rotation (90 ↔ 270).</summary>
    private static int Inverse(int rotation) => rotation switch
    {
        Rot90 => Rot270,
        Rot270 => Rot90,
        _ => rotation,
    };

    /// <summary>
    /// Keeps a default-usage copy of the acquired desktop so it outlives ReleaseFrame; it is
    /// recreated only when width, height or format differ.
    /// </summary>
    private void EnsureShadow(Texture2DDescription src)
    {
        if (_shadow is not null
            && _shadow.Description.Width == src.Width && _shadow.Description.Height == src.Height
            && _shadow.Description.Format == src.Format) return;
        _shadow?.Dispose();
        var td = new Texture2DDescription
        {
            Width = src.Width, Height = src.Height, MipLevels = 1, ArraySize = 1,
            Format = src.Format, SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None, MiscFlags = ResourceOptionFlags.None,
        };
        _shadow = _dev!.CreateTexture2D(td);
    }

    /// <summary>True once an HDR (FP16/PQ) desktop image has been captured.</summary>
    public bool IsHdr { get; private set; }

    /// <summary>
    /// CPU-readable texture sized to the requested region rather than the whole desktop; the cached
    /// size and format skip recreation on repeated grabs of the same shape.
    /// </summary>
    private void EnsureStaging(int w, int h, Format fmt)
    {
        if (_staging is not null && _stW == w && _stH == h && _stFmt == fmt) return;
        _staging?.Dispose();
        var td = new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = fmt, SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read, MiscFlags = ResourceOptionFlags.None,
        };
        _staging = _dev!.CreateTexture2D(td);
        _stW = w; _stH = h; _stFmt = fmt;
    }

    /// <summary>Dirty area (pixels) inside screenRect since the previous query of this
    /// client, capped at the area of screenRect; a full screen when dirty info is
    /// unavailable.</summary>
    public long DirtyArea(Rectangle screenRect, ref long cursor)
    {
        // Walks the ledger from newest to oldest, stops at the first entry at or below the cursor,
        // and sums overlaps with screenRect. Overlapping rects count twice, hence the cap; e.g. a
        // 100x100 rect fully dirty in two frames sums 20000 and returns 10000. Entries trimmed
        // from the ledger are no longer counted.
        lock (_gate)
        {
            // Walk back over the entries newer than the cursor.
            long ledger = 0;
            for (var i = _dirty.Count - 1; i >= 0; i--)
            {
                var (seq, rc) = _dirty[i];
                if (seq <= cursor) break;
                var inter = Rectangle.Intersect(rc, screenRect);
                if (!inter.IsEmpty) ledger += (long)inter.Width * inter.Height;
            }
            // The next call counts only frames pumped after this one.
            cursor = Sequence;
            return Math.Min(ledger, (long)screenRect.Width * screenRect.Height);
        }
    }

    /// <summary>
    /// Advances the duplication without copying pixels out, keeping the shadow and dirty ledger
    /// current; it does nothing once Lost is set.
    /// </summary>
    public void Poll(int timeoutMs = 0) { lock (_gate) { if (!Lost && _dup is not null) Pump(timeoutMs); } }

    /// <summary>
    /// Releases dependents before the device under the lock, then nulls the fields so Grab and Poll
    /// see them gone and return early.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _staging?.Dispose(); _shadow?.Dispose(); _dup?.Dispose(); _ctx?.Dispose(); _dev?.Dispose();
            _staging = null; _shadow = null; _dup = null; _ctx = null; _dev = null;
        }
    }

    // DXGI_MODE_ROTATION values.
    private const int RotIdentity = 1, Rot90 = 2, Rot180 = 3, Rot270 = 4;

    private ID3D11Device? _dev;
    private ID3D11DeviceContext? _ctx;
    private IDXGIOutputDuplication? _dup;
    /// <summary>
    /// _shadow holds the whole last desktop image in physical orientation; _staging holds only the
    /// last grabbed region.
    /// </summary>
    private ID3D11Texture2D? _shadow, _staging;
    private int _stW, _stH;
    /// <summary>
    /// The monitor's logical desktop rectangle; region and dirty-rect math translate by its origin.
    /// </summary>
    private readonly Rectangle _desktop;
    private bool _haveFrame;
    private Format _stFmt;
    private int _rotation = RotIdentity;
    /// <summary>
    /// Guards all mutable state below across Grab, Poll, DirtyArea and Dispose.
    /// </summary>
    private readonly object _gate = new();
    // Sequence-stamped dirty ledger.
    private readonly List<(long seq, Rectangle r)> _dirty = new();
}
