// Stand-in for the WinRT projection members WgcGrabber calls (Windows.Graphics.Capture, Direct3D11 interop, CsWinRT marshalling; no net48 package): a PC without Windows.Graphics.Capture, where IsSupported() is false.
namespace WinRT
{
    public static class MarshalInterface<T>
    {
        public static T FromAbi(IntPtr ptr) => throw new PlatformNotSupportedException("WinRT is not available on this system");
        public static IntPtr FromManaged(T obj) => throw new PlatformNotSupportedException("WinRT is not available on this system");
        public static void DisposeAbi(IntPtr ptr) { }
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
    public interface IAsyncOperation<TResult> { }
    public struct Rect { public double X, Y, Width, Height; }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this global::Windows.Foundation.IAsyncOperation<T> op) => AsTask(op, CancellationToken.None);
        public static Task<T> AsTask<T>(this global::Windows.Foundation.IAsyncOperation<T> op, CancellationToken ct)
            => throw new PlatformNotSupportedException("WinRT is not available on this system");
    }
}

namespace Windows.Graphics
{
    public struct SizeInt32 { public int Width, Height; }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { R16G16B16A16Float = 10, B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable { }
    public interface IDirect3DSurface : IDisposable { }
}

namespace Windows.Graphics.Capture
{
    using Windows.Foundation;
    using Windows.Graphics.DirectX;
    using Windows.Graphics.DirectX.Direct3D11;

    public sealed class GraphicsCaptureSession : IDisposable
    {
        private GraphicsCaptureSession() { }
        public static bool IsSupported() => false;
        public bool IsCursorCaptureEnabled { get; set; }
        public void StartCapture() => throw new PlatformNotSupportedException();
        public void Dispose() { }
    }

    public sealed class GraphicsCaptureItem
    {
        private GraphicsCaptureItem() { }
        public SizeInt32 Size => default;
        public event TypedEventHandler<GraphicsCaptureItem, object>? Closed;
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        private Direct3D11CaptureFrame() { }
        public IDirect3DSurface Surface => throw new PlatformNotSupportedException();
        public SizeInt32 ContentSize => default;
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        private Direct3D11CaptureFramePool() { }
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size)
            => throw new PlatformNotSupportedException();
        public event TypedEventHandler<Direct3D11CaptureFramePool, object>? FrameArrived;
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => throw new PlatformNotSupportedException();
        public Direct3D11CaptureFrame? TryGetNextFrame() => null;
        public void Recreate(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size) => throw new PlatformNotSupportedException();
        public void Dispose() { }
    }
}
