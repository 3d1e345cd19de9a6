// Stand-in for the Vortice DXGI/Direct3D11 members DxgiGrabber, DxgiTopology and WgcGrabber call (Vortice is net8+ only): a PC without DXGI, where creating a factory or device fails with DXGI_ERROR_UNSUPPORTED.
using System.Runtime.InteropServices;

namespace SharpGen.Runtime
{
    public readonly struct Result : IEquatable<Result>
    {
        public Result(int code) => Code = code;
        public Result(uint code) => Code = unchecked((int)code);
        public int Code { get; }
        public bool Success => Code >= 0;
        public bool Failure => Code < 0;
        public void CheckError() { if (Failure) throw new COMException("HRESULT 0x" + Code.ToString("X8"), Code); }
        public bool Equals(Result other) => Code == other.Code;
        public override bool Equals(object? obj) => obj is Result r && Equals(r);
        public override int GetHashCode() => Code;
        public static bool operator ==(Result a, Result b) => a.Code == b.Code;
        public static bool operator !=(Result a, Result b) => a.Code != b.Code;
        public override string ToString() => "HRESULT 0x" + Code.ToString("X8");
    }

    public abstract class ComObject : IDisposable
    {
        public IntPtr NativePointer { get; protected set; }
        public T QueryInterface<T>() where T : ComObject => throw Unsupported.Error();
        public T? QueryInterfaceOrNull<T>() where T : ComObject => null;
        public void Dispose() { }
    }

    internal static class Unsupported
    {
        public const uint DXGI_ERROR_UNSUPPORTED = 0x887A0004;
        public static Exception Error() => new COMException("DXGI/Direct3D is not available on this system", unchecked((int)DXGI_ERROR_UNSUPPORTED));
    }
}

namespace Vortice
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RawRect { public int Left, Top, Right, Bottom; }
}

namespace Vortice.Mathematics
{
    public readonly struct Box
    {
        public Box(int left, int top, int front, int right, int bottom, int back)
        { Left = left; Top = top; Front = front; Right = right; Bottom = bottom; Back = back; }
        public int Left { get; }
        public int Top { get; }
        public int Front { get; }
        public int Right { get; }
        public int Bottom { get; }
        public int Back { get; }
    }
}

namespace Vortice.Direct3D
{
    public enum DriverType { Unknown, Hardware }
    public enum FeatureLevel { Level_11_0 = 0xb000, Level_11_1 = 0xb100 }
}

namespace Vortice.DXGI
{
    using SharpGen.Runtime;

    public enum Format { Unknown = 0, R16G16B16A16_Float = 10, R10G10B10A2_UNorm = 24, B8G8R8A8_UNorm = 87, B8G8R8A8_UNorm_SRgb = 91 }
    public enum ModeRotation { Unspecified, Identity, Rotate90, Rotate180, Rotate270 }
    public enum ColorSpaceType { RgbFullG22NoneP709 = 0, RgbFullG2084NoneP2020 = 12 }
    [Flags] public enum AdapterFlags { None = 0, Remote = 1, Software = 2 }

    public readonly struct SampleDescription
    {
        public SampleDescription(uint count, uint quality) { Count = count; Quality = quality; }
        public uint Count { get; }
        public uint Quality { get; }
    }

    public static class ResultCode
    {
        public static readonly Result WaitTimeout = new(0x887A0027u), AccessLost = new(0x887A0026u),
            DeviceRemoved = new(0x887A0005u), DeviceReset = new(0x887A0007u), AccessDenied = new(0x887A002Bu);
    }

    public struct OutduplFrameInfo { public long LastPresentTime; public uint TotalMetadataBufferSize; }
    public struct Luid { public uint LowPart; public int HighPart; }
    public struct AdapterDescription1 { public string Description; public uint VendorId; public Luid Luid; public AdapterFlags Flags; }
    public struct OutputDescription
    {
        public string DeviceName; public Vortice.RawRect DesktopCoordinates; public bool AttachedToDesktop;
        public ModeRotation Rotation; public IntPtr Monitor;
    }
    public struct OutputDescription1 { public ColorSpaceType ColorSpace; }

    public static class DXGI
    {
        public static T CreateDXGIFactory1<T>() where T : ComObject => throw Unsupported.Error();
    }

    public class IDXGIFactory1 : ComObject
    {
        public Result EnumAdapters1(uint index, out IDXGIAdapter1 adapter) => throw Unsupported.Error();
    }

    public class IDXGIAdapter : ComObject { }

    public class IDXGIAdapter1 : IDXGIAdapter
    {
        public AdapterDescription1 Description1 => throw Unsupported.Error();
        public Result EnumOutputs(uint index, out IDXGIOutput output) => throw Unsupported.Error();
    }

    public class IDXGIOutput : ComObject
    {
        public OutputDescription Description => throw Unsupported.Error();
    }

    public class IDXGIOutput1 : IDXGIOutput
    {
        public IDXGIOutputDuplication DuplicateOutput(ComObject device) => throw Unsupported.Error();
    }

    public class IDXGIOutput6 : IDXGIOutput1
    {
        public OutputDescription1 Description1 => throw Unsupported.Error();
    }

    public class IDXGIDevice : ComObject { }
    public class IDXGIResource : ComObject { }

    public class IDXGIOutputDuplication : ComObject
    {
        public Result AcquireNextFrame(uint timeoutMs, out OutduplFrameInfo info, out IDXGIResource resource) => throw Unsupported.Error();
        public Result GetFrameDirtyRects(uint size, Vortice.RawRect[] rects, out uint required) => throw Unsupported.Error();
        public Result ReleaseFrame() => throw Unsupported.Error();
    }
}

namespace Vortice.Direct3D11
{
    using SharpGen.Runtime;
    using Vortice.Direct3D;
    using Vortice.DXGI;

    public enum MapMode { Read = 1 }
    public enum MapFlags { None = 0 }
    public enum ResourceUsage { Default = 0, Staging = 3 }
    [Flags] public enum BindFlags { None = 0, ShaderResource = 8 }
    [Flags] public enum CpuAccessFlags { None = 0, Read = 0x20000 }
    [Flags] public enum ResourceOptionFlags { None = 0 }
    [Flags] public enum DeviceCreationFlags { None = 0, BgraSupport = 0x20 }

    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
        public ResourceOptionFlags MiscFlags;
    }

    public struct MappedSubresource { public IntPtr DataPointer; public uint RowPitch; public uint DepthPitch; }

    public static class D3D11
    {
        public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[]? featureLevels, out ID3D11Device device, out FeatureLevel featureLevel, out ID3D11DeviceContext context)
        {
            device = null!; featureLevel = default; context = null!;
            return new Result(Unsupported.DXGI_ERROR_UNSUPPORTED);
        }
    }

    public class ID3D11Resource : ComObject { }

    public class ID3D11Texture2D : ID3D11Resource
    {
        public ID3D11Texture2D(IntPtr nativePtr) => NativePointer = nativePtr;
        public Texture2DDescription Description => throw Unsupported.Error();
    }

    public class ID3D11Device : ComObject
    {
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => throw Unsupported.Error();
    }

    public class ID3D11DeviceContext : ComObject
    {
        public void CopySubresourceRegion(ID3D11Resource dst, uint dstSubresource, uint dstX, uint dstY, uint dstZ,
            ID3D11Resource src, uint srcSubresource, Vortice.Mathematics.Box? srcBox = null) => throw Unsupported.Error();
        public void CopyResource(ID3D11Resource dst, ID3D11Resource src) => throw Unsupported.Error();
        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags) => throw Unsupported.Error();
        public void Unmap(ID3D11Resource resource, uint subresource) => throw Unsupported.Error();
    }
}
