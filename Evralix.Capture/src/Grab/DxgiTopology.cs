using System.Drawing;
using Evralix.Capture.Screen;
using Vortice.DXGI;

namespace Evralix.Capture.Grab;

/// <summary>How a DXGI grabber creation went: the choice, each adapter tried and the failures seen.</summary>
public sealed record DxgiCreateInfo(OutputChoice? Choice, IReadOnlyList<(string Adapter, string Result)> Trail,
    bool AccessDenied, bool Unsupported, bool DeviceError, bool MultiGpu, string? Error);

/// <summary>The adapters and outputs a duplication target is chosen from.</summary>
public interface IDxgiTopology
{
    IReadOnlyList<DxgiAdapterInfo> Enumerate();
}

/// <summary>The DXGI factory walk.</summary>
public sealed class DxgiTopology : IDxgiTopology
{
    public IReadOnlyList<DxgiAdapterInfo> Enumerate()
    {
        var list = new List<DxgiAdapterInfo>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            using (adapter)
            {
                var d = adapter.Description1;
                var outputs = new List<DxgiOutputInfo>();
                for (uint j = 0; adapter.EnumOutputs(j, out var output).Success; j++)
                    using (output)
                    {
                        var od = output.Description;
                        var r = od.DesktopCoordinates;
                        using var o6 = output.QueryInterfaceOrNull<IDXGIOutput6>();
                        outputs.Add(new DxgiOutputInfo(od.Monitor, od.DeviceName,
                            new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), (int)od.Rotation,
                            od.AttachedToDesktop, o6?.Description1.ColorSpace == ColorSpaceType.RgbFullG2084NoneP2020));
                    }
                list.Add(new DxgiAdapterInfo((int)i, ((long)d.Luid.HighPart << 32) | d.Luid.LowPart, d.Description,
                    d.VendorId, (d.Flags & AdapterFlags.Software) != 0, (d.Flags & AdapterFlags.Remote) != 0, outputs));
            }
        return list;
    }
}
