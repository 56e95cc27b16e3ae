// Stand-in for the Windows host's WinRT side: Windows.Graphics.Capture, its types, and the WinRT.Runtime calls that
// Program makes. Frames come from a thread while the window is in the STUB_WINDOWS file (see host.c).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Windows.Foundation { public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args); }
namespace Windows.Graphics { public struct SizeInt32 { public int Width, Height; } }
namespace Windows.Graphics.DirectX { public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 } }
namespace Windows.Graphics.DirectX.Direct3D11
{
    public sealed class IDirect3DDevice { public IDirect3DDevice(long value) { } }
    public sealed class IDirect3DSurface { internal IntPtr Abi; }
}
namespace WinRT
{
    public static class MarshalInterface<T>
    {
        // The native object keeps its value (the item's window) after its vtable pointer and count.
        public static T FromAbi(IntPtr p) => (T)Activator.CreateInstance(typeof(T), Marshal.ReadInt64(p, 2 * IntPtr.Size));
    }
    public static class CastExtensions { public static T As<T>(this object o) => (T)Marshal.GetObjectForIUnknown(((IDirect3DSurface)o).Abi); }
}
namespace Windows.Graphics.Capture
{
    using Windows.Foundation;
    public sealed class GraphicsCaptureItem
    {
        [DllImport("user32.dll")] private static extern bool StubWindow(IntPtr hwnd, out uint pid, out int w, out int h);
        internal readonly IntPtr Hwnd;
        public GraphicsCaptureItem(long hwnd) { Hwnd = new IntPtr(hwnd); }
        internal SizeInt32? Window() => StubWindow(Hwnd, out _, out int w, out int h) ? new SizeInt32 { Width = w, Height = h } : null;
        public SizeInt32 Size => Window() ?? default;
        public event TypedEventHandler<GraphicsCaptureItem, object>? Closed;
        internal void Close() => Closed?.Invoke(this, null!);
    }
    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        private readonly Direct3D11CaptureFramePool pool; private bool disposed;
        internal Direct3D11CaptureFrame(Direct3D11CaptureFramePool pool, SizeInt32 content) { this.pool = pool; ContentSize = content; }
        public SizeInt32 ContentSize { get; }
        public IDirect3DSurface Surface { get; } = new IDirect3DSurface();
        public TimeSpan SystemRelativeTime { get; } = TimeSpan.FromMilliseconds(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        public void Dispose() { lock (pool) { if (disposed) return; disposed = true; pool.InUse--; } Marshal.Release(Surface.Abi); }
    }
    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        [DllImport("combase.dll")] private static extern IntPtr NewObject(long a, long b);
        private readonly Queue<Direct3D11CaptureFrame> queue = new(); private int buffers; private SizeInt32 size;
        internal int InUse; internal bool Disposed;
        /// <summary>
        /// Only the buffer count and size are kept, and the device and pixel format are ignored,
        /// unlike the Windows frame pool, which creates its surfaces on that device in that format.
        /// </summary>
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size) => new() { buffers = buffers, size = size };
        public event TypedEventHandler<Direct3D11CaptureFramePool, object>? FrameArrived;
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => new(this, item);
        public void Recreate(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size)
        {
            Direct3D11CaptureFrame[] old;
            lock (this) { this.buffers = buffers; this.size = size; old = queue.ToArray(); queue.Clear(); }
            foreach (var f in old) f.Dispose();
        }
        public Direct3D11CaptureFrame? TryGetNextFrame() { lock (this) return queue.Count > 0 ? queue.Dequeue() : null; }
        // A frame needs a free buffer: queued frames and frames not yet disposed hold one each.
        internal void Deliver(SizeInt32 content)
        {
            lock (this) {
                if (Disposed || InUse >= buffers) return;
                var f = new Direct3D11CaptureFrame(this, content); f.Surface.Abi = NewObject(size.Width, size.Height);
                InUse++; queue.Enqueue(f);
            }
            FrameArrived?.Invoke(this, null!);
        }
        public void Dispose() { lock (this) Disposed = true; }
    }
    public sealed class GraphicsCaptureSession : IDisposable
    {
        private readonly Direct3D11CaptureFramePool pool; private readonly GraphicsCaptureItem item;
        internal GraphicsCaptureSession(Direct3D11CaptureFramePool pool, GraphicsCaptureItem item) { this.pool = pool; this.item = item; }
        /// <summary>
        /// This always gives true, whereas the Windows call gives false on systems where
        /// Windows.Graphics.Capture is unavailable.
        /// </summary>
        public static bool IsSupported() => true;
        // 60 frames a second while the window exists; once it is gone the item closes and capture stops.
        public void StartCapture() => new Thread(() => {
            while (!pool.Disposed) {
                if (item.Window() is not { } content) { item.Close(); return; }
                pool.Deliver(content); Thread.Sleep(1000 / 60);
            }
        }) { IsBackground = true }.Start();
        public void Dispose() => pool.Dispose();
    }
}
