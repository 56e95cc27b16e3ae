// Stand-in for the Windows host's Direct3D 11 and DXGI, behind the Vortice and SharpGen.Runtime types that Program
// uses. Textures are descriptions only; a frame's source texture is the native surface object of host.c.
using System;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace SharpGen.Runtime
{
    public readonly struct Result
    {
        public readonly int Code; public Result(int code) { Code = code; }
        public bool Failure => Code < 0;
        public void CheckError() { if (Failure) Marshal.ThrowExceptionForHR(Code); }
    }
    public class CppObject : IDisposable
    {
        public IntPtr NativePointer { get; protected set; }
        public void Dispose() { if (NativePointer != IntPtr.Zero) Marshal.Release(NativePointer); NativePointer = IntPtr.Zero; }
    }
    public class ComObject : CppObject { public T QueryInterface<T>() where T : ComObject, new() => new T(); }
}
namespace Vortice.Direct3D
{
    public enum DriverType { Hardware = 1 }
    public enum FeatureLevel { Level_11_0 = 0xb000, Level_11_1 = 0xb100 }
}
namespace Vortice.DXGI
{
    public enum Format { B8G8R8A8_UNorm = 87 }
    public enum SharedResourceFlags : uint { Read = 0x80000000 }
    public struct SampleDescription { public uint Count, Quality; public SampleDescription(uint count, uint quality) { Count = count; Quality = quality; } }
    public class IDXGIAdapter : SharpGen.Runtime.ComObject { }
    public class IDXGIDevice : SharpGen.Runtime.ComObject { }
    public class IDXGIResource1 : SharpGen.Runtime.ComObject
    {
        [DllImport("kernel32.dll")] private static extern IntPtr NewHandle(long value);
        public IntPtr CreateSharedHandle(object? attributes, SharedResourceFlags access, string? name) => NewHandle(1);
    }
}
namespace Vortice.Direct3D11
{
    using SharpGen.Runtime;
    [Flags] public enum DeviceCreationFlags { BgraSupport = 0x20 }
    public enum ResourceUsage { Default }
    [Flags] public enum BindFlags { ShaderResource = 0x8, RenderTarget = 0x20 }
    [Flags] public enum ResourceOptionFlags { Shared = 0x2, SharedNTHandle = 0x800 }
    public enum QueryType { Event }
    public struct QueryDescription { public QueryType Type; public QueryDescription(QueryType type) { Type = type; } }
    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize; public Format Format; public SampleDescription SampleDescription;
        public ResourceUsage Usage; public BindFlags BindFlags; public ResourceOptionFlags MiscFlags;
    }
    public static class D3D11
    {
        /// <summary>
        /// This always succeeds with fresh objects and ignores every argument, unlike Direct3D 11,
        /// which can fail to create a device for the given driver type and feature levels.
        /// </summary>
        public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType type, DeviceCreationFlags flags, FeatureLevel[] levels, out ID3D11Device device, out ID3D11DeviceContext context)
        { device = new ID3D11Device(); context = new ID3D11DeviceContext(); return new Result(0); }
    }
    public class ID3D11Device : ComObject
    {
        public ID3D11Texture2D CreateTexture2D(in Texture2DDescription d) => new ID3D11Texture2D { Description = d };
        public ID3D11Query CreateQuery(QueryDescription d) => new ID3D11Query();
    }
    public class ID3D11Query : ComObject { internal bool Signaled; }
    public class ID3D11Texture2D : ComObject
    {
        public Texture2DDescription Description;
        public ID3D11Texture2D() { }
        // The surface object of host.c holds its width and height after its vtable pointer and count.
        public ID3D11Texture2D(IntPtr p) { NativePointer = p; Description.Width = (uint)Marshal.ReadInt64(p, 2 * IntPtr.Size); Description.Height = (uint)Marshal.ReadInt64(p, 3 * IntPtr.Size); }
    }
    public class ID3D11DeviceContext : ComObject
    {
        /// <summary>
        /// This copies no pixels and throws on a size mismatch, whereas Direct3D 11 copies the
        /// texture and reports no error through this call.
        /// </summary>
        public void CopyResource(ID3D11Texture2D dst, ID3D11Texture2D src)
        { if (dst.Description.Width != src.Description.Width || dst.Description.Height != src.Description.Height) throw new COMException("COPY_SIZE_MISMATCH", unchecked((int)0x80070057)); }
        public void End(ID3D11Query query) => query.Signaled = true;
        public void Flush() { }
        /// <summary>
        /// The query counts as done as soon as End has run, while a Direct3D 11 event query
        /// completes only after the GPU finishes the commands issued before it.
        /// </summary>
        public bool GetData<T>(ID3D11Query query, out T data) { data = query.Signaled ? (T)(object)1 : default!; return query.Signaled; }
    }
}
