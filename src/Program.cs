/*
 * Captures one window with Windows Graphics Capture and hands each frame to a parent process as a
 * shared D3D11 texture, using JSON lines on stdin and stdout. Main reads one init line naming the
 * window, its expected owner pid and the parent pid. It builds the capture item, the devices, a
 * free-threaded frame pool and three shared texture slots. The loop drains release commands queued
 * by a stdin reader task, waits for the cadence deadline, and copies the newest frame into a free
 * slot. After a GPU event confirms the copy, it duplicates the slot's NT handle into the parent
 * and keeps the slot busy until the parent releases it. Resizes wait until every slot is released,
 * and failures are reported as an uppercase code plus the stage reached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT;

internal static class Program
{
    /// <summary>
    /// Keeps each JSON message an unbroken line if Send is ever reached from more than one thread.
    /// </summary>
    private static readonly object OutputLock = new();
    /// <summary>
    /// Volatile because the stdin reader task and the item's Closed handler set it while the frame
    /// loop reads it.
    /// </summary>
    private static volatile bool stopping;
    /// <summary>
    /// Last setup or loop step reached; it is reported in the error message so a failure can be
    /// placed.
    /// </summary>
    private static string stage = "INIT";

    [DllImport("combase.dll")] private static extern int RoInitialize(uint kind);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(string s, int n, out IntPtr p);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(IntPtr p);
    [DllImport("combase.dll")] private static extern int RoGetActivationFactory(IntPtr name, ref Guid iid, out IntPtr factory);
    [DllImport("d3d11.dll")] private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgi, out IntPtr device);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool DuplicateHandle(IntPtr sp, IntPtr sh, IntPtr tp, out IntPtr th, uint access, bool inherit, uint options);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr p);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr p);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    /// <summary>
    /// The method order must match the native vtable, because calls are dispatched by slot and not
    /// by name.
    /// </summary>
    [ComImport, Guid("3628e81b-3cac-4c60-b7f4-23ce0e0c3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ItemInterop { IntPtr CreateForWindow(IntPtr hwnd, ref Guid iid); IntPtr CreateForMonitor(IntPtr monitor, ref Guid iid); }
    /// <summary>
    /// Yields the native interface behind a WinRT Direct3D surface; the frame loop uses it to reach
    /// the frame's D3D11 texture.
    /// </summary>
    [ComImport, Guid("a9b3d012-3df2-4ee3-b8d1-8695f457d3c1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface SurfaceAccess { IntPtr GetInterface(ref Guid iid); }

    /// <summary>
    /// Busy is set when the handle is published to the parent and cleared only by replacing the
    /// slot after a release command.
    /// </summary>
    private sealed class Slot : IDisposable
    {
        public ID3D11Texture2D Texture;
        public IntPtr Handle;
        public bool Busy;
        public Slot(ID3D11Device dev, uint w, uint h)
        {
            // The format matches the frame pool's B8G8R8A8 format and the size matches the item,
            // as CopyResource needs. The two shared flags are needed for CreateSharedHandle.
            var d = new Texture2DDescription {
                Width=w, Height=h, MipLevels=1, ArraySize=1,
                Format=Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription=new SampleDescription(1,0),
                Usage=ResourceUsage.Default,
                BindFlags=BindFlags.RenderTarget | BindFlags.ShaderResource,
                MiscFlags=ResourceOptionFlags.SharedNTHandle | ResourceOptionFlags.Shared
            };
            Texture = dev.CreateTexture2D(ref d);
            using var r = Texture.QueryInterface<IDXGIResource1>();
            // Private child object, parent-only DuplicateHandle; never emit the name or NT handle.
            Handle = r.CreateSharedHandle(null, Vortice.DXGI.SharedResourceFlags.Read, null);
        }
        /// <summary>
        /// Closes only this process's handle; the copy duplicated into the parent is separate and
        /// stays the parent's to close.
        /// </summary>
        public void Dispose() { if (Handle != IntPtr.Zero) { CloseHandle(Handle); Handle = IntPtr.Zero; } Texture.Dispose(); }
    }

    /// <summary>
    /// One JSON object per stdout line is the whole output protocol.
    /// </summary>
    private static void Send(object value)
    {
        lock (OutputLock) Console.WriteLine(JsonSerializer.Serialize(value));
    }

    private static int Main()
    {
        var slots = new List<Slot>(); IntPtr parentProcess=IntPtr.Zero;
        try
        {
            // Kind 1 requests a multithreaded apartment.
            Marshal.ThrowExceptionForHR(RoInitialize(1));
            string? initLine = Console.ReadLine();
            // A missing or oversized init line exits with 2 and sends no error message.
            if (initLine == null || initLine.Length > 4096) return 2;
            using var initDoc = JsonDocument.Parse(initLine);
            var init = initDoc.RootElement;
            // The hwnd arrives as a decimal string. Checking that the window still belongs to
            // windowPid rejects a handle that now names another process's window.
            IntPtr hwnd=new(long.Parse(init.GetProperty("hwnd").GetString()!)); int pid=init.GetProperty("pid").GetInt32(); uint windowPid=init.GetProperty("windowPid").GetUInt32();
            if (!IsWindow(hwnd) || GetWindowThreadProcessId(hwnd,out var actualPid)==0 || actualPid!=windowPid) throw new Exception("SOURCE_CHANGED");
            if (!GraphicsCaptureSession.IsSupported()) throw new Exception("WGC_UNSUPPORTED");
            // The access mask combines synchronize and duplicate-handle rights; the latter is what
            // lets DuplicateHandle target the parent.
            parentProcess = OpenProcess(0x100040,false,pid); if (parentProcess==IntPtr.Zero) throw new Exception("PARENT_UNAVAILABLE");
            // The loop polls HasExited on this object, so the helper stops once the parent is
            // gone.
            using var parent = Process.GetProcessById(pid);
            // The reader task enqueues each "release" index. End of input, a line over 1024
            // characters, a line without "release" or a parse error ends the task and sets
            // stopping.
            var commands = new ConcurrentQueue<int>();
            // stdin is a tiny, hard-bounded control channel; release frees one child buffer.
            _ = Task.Run(() => { try { string? l; while ((l=Console.ReadLine())!=null) { if(l.Length>1024)break; using var doc=JsonDocument.Parse(l); if(doc.RootElement.TryGetProperty("release",out var r)) commands.Enqueue(r.GetInt32()); else break; } } catch {} stopping=true; });
            stage = "CREATE_ITEM";
            var interopGuid = typeof(ItemInterop).GUID;
            // 44 is the exact character count of the class name, which is passed as the HSTRING
            // length.
            WindowsCreateString("Windows.Graphics.Capture.GraphicsCaptureItem", 44, out IntPtr cls); IntPtr interop=IntPtr.Zero, ptr=IntPtr.Zero;
            GraphicsCaptureItem item;
            try {
                // The finally block releases the raw factory and item pointers and deletes the
                // HSTRING whether creation succeeds or throws.
                Marshal.ThrowExceptionForHR(RoGetActivationFactory(cls,ref interopGuid,out interop));
                var f=(ItemInterop)Marshal.GetObjectForIUnknown(interop);
                var itemGuid=new Guid("79c3f95b-31f7-4ec2-a464-632ef5d30760"); ptr=f.CreateForWindow(hwnd,ref itemGuid); item=MarshalInterface<GraphicsCaptureItem>.FromAbi(ptr); Marshal.ReleaseComObject(f);
            }
            finally { if(ptr!=IntPtr.Zero)Marshal.Release(ptr); if(interop!=IntPtr.Zero)Marshal.Release(interop); WindowsDeleteString(cls); }
            stage = "D3D_DEVICE";
            // Prefers feature level 11.1 and falls back to 11.0; a failing HRESULT throws, and the
            // catch reports the D3D_DEVICE stage.
            if(Vortice.Direct3D11.D3D11.D3D11CreateDevice(null,DriverType.Hardware,DeviceCreationFlags.BgraSupport,new[]{FeatureLevel.Level_11_1,FeatureLevel.Level_11_0},out ID3D11Device dev,out ID3D11DeviceContext ctx) is var hr && hr.Failure) hr.CheckError();
            using (dev) using (ctx)
            {
                using var dxgi = dev.QueryInterface<IDXGIDevice>();
                stage = "WINRT_DEVICE";
                // The frame pool needs the WinRT wrapper of the same device, so frames and slot
                // textures share one device for CopyResource.
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer,out IntPtr winrtDevicePtr)); IDirect3DDevice winrtDevice; try{winrtDevice=MarshalInterface<IDirect3DDevice>.FromAbi(winrtDevicePtr);}finally{Marshal.Release(winrtDevicePtr);}
                // Device lifetime: stop/dispose session and frame pool before callback/device cleanup.
                var size=item.Size; if(size.Width<1 || size.Height<1 || size.Width>8192 || size.Height>8192 || (long)size.Width*size.Height>16777216) throw new Exception("SIZE_UNSUPPORTED");
                // The size was just checked against 8192 per side and 16,777,216 pixels; 8192x2048
                // passes exactly, while 8192x4096 fails. The pool holds two buffers.
                stage = "FRAME_POOL";
                using var pool=Direct3D11CaptureFramePool.CreateFreeThreaded(winrtDevice,DirectXPixelFormat.B8G8R8A8UIntNormalized,2,size);
                stage = "CAPTURE_SESSION";
                // Closing the captured item ends the loop normally with an "ended" message instead
                // of an error.
                using var cap=pool.CreateCaptureSession(item); item.Closed += (_,__)=>stopping=true;
                stage = "SHARED_TEXTURES";
                // Three slots let the parent hold some frames while another is filled; a full set
                // means frames are dropped.
                for(int i=0;i<3;i++) slots.Add(new Slot(dev,(uint)size.Width,(uint)size.Height));
                // An event query signals when the GPU has finished the copy, before the handle is
                // handed over.
                using var done=dev.CreateQuery(new QueryDescription(QueryType.Event));
                stage = "HIRES_TIMER";
                using var timer=new PrecisionWaiter();
                // Incremented from the pool's callback thread, hence Interlocked, and only ever
                // reported, never used for pacing.
                long arrivalEvents=0;
                var cadence=new Cadence(30);
                pool.FrameArrived += (_,__)=>Interlocked.Increment(ref arrivalEvents);
                stage = "START_CAPTURE";
                cap.StartCapture();
                var clock=Stopwatch.StartNew();
                // With nextStat at 0, the first stats message goes out once 1000 ms have elapsed.
                int sent=0,drop=0;double nextStat=0;
                SizeInt32? pending=null; double pendingAt=0;
                long polls=0,retrievedFrames=0,emptyPolls=0,staleFramesDiscarded=0;
                long cadenceWaits=0,gpuWaitPolls=0;
                double cadenceRequestedMs=0,cadenceActualMs=0,maxCadenceOvershootMs=0;
                double gpuWaitTotalMs=0,maxGpuWaitMs=0,lastGpuWaitMs=0;
                double allocationTotalMs=0,maxAllocationMs=0;
                double? lastSourceAgeMs=null;
                // The closure reads the locals at call time, so each message carries current
                // values.
                object MetricsPayload()=>new{queueDepth=2,serviceMode="waitable-high-resolution",effectiveFps=30,
                    wallElapsedMs=clock.Elapsed.TotalMilliseconds,arrivalEvents=Interlocked.Read(ref arrivalEvents),
                    polls,retrievedFrames,emptyPolls,staleFramesDiscarded,cadenceMissedDeadlines=cadence.MissedDeadlines,
                    maxCadenceLatenessMs=cadence.MaxLatenessMs,
                    cadenceWaits,cadenceRequestedMs,cadenceActualMs,maxCadenceOvershootMs,
                    gpuWaitPolls,gpuWaitTotalMs,maxGpuWaitMs,lastGpuWaitMs,
                    allocationTotalMs,maxAllocationMs,lastSourceAgeMs};
                Send(new{type="ready",mode="wgc-native-d3d11",version="0.3.0-lab.3",width=size.Width,height=size.Height,slots=3,metrics=MetricsPayload()});
                // High-resolution deadline latency is counted, but never relabelled as source freshness.
                stage = "FRAME_LOOP";
                // Runs until input ends, the item closes or the parent exits.
                while(!stopping && !parent.HasExited)
                {
                    while(commands.TryDequeue(out int rel))
                    {
                        // An out-of-range index or a second release of a non-busy slot aborts the
                        // whole process with that code.
                        if(rel<0||rel>=slots.Count) throw new Exception("BAD_RELEASE");
                        if(!slots[rel].Busy) throw new Exception("DUPLICATE_RELEASE");
                        var allocationWatch=Stopwatch.StartNew();
                        // A released slot gets a new texture and handle rather than being reused,
                        // so the parent's earlier handle never sees newer frames; the cost is
                        // timed.
                        slots[rel].Dispose(); slots[rel]=new Slot(dev,(uint)size.Width,(uint)size.Height);
                        var allocationMs=allocationWatch.Elapsed.TotalMilliseconds;
                        allocationTotalMs+=allocationMs; maxAllocationMs=Math.Max(maxAllocationMs,allocationMs);
                    }
                    // The window is rechecked every iteration, so a destroyed or reassigned window
                    // ends capture with SOURCE_ENDED.
                    if(!IsWindow(hwnd) || GetWindowThreadProcessId(hwnd,out var current)==0 || current!=windowPid) throw new Exception("SOURCE_ENDED");
                    var now=clock.Elapsed.TotalMilliseconds;
                    // At most one stats message per second of loop time.
                    if(now-nextStat>=1000){Send(new{type="stats",version="0.3.0-lab.3",sent,drop,metrics=MetricsPayload()});nextStat=now;}
                    if(pending is {} next)
                    {
                        // A resize waits in 1 ms steps until the parent releases every slot, and
                        // fails after 3000 ms.
                        if(slots.Any(s=>s.Busy)){ if(now-pendingAt>3000)throw new Exception("RESIZE_BUSY"); timer.Wait(1); continue;}
                        foreach(var old in slots) old.Dispose(); slots.Clear(); size=next;
                        var reallocationWatch=Stopwatch.StartNew();
                        for(int i=0;i<3;i++) slots.Add(new Slot(dev,(uint)size.Width,(uint)size.Height));
                        var reallocationMs=reallocationWatch.Elapsed.TotalMilliseconds;
                        allocationTotalMs+=reallocationMs; maxAllocationMs=Math.Max(maxAllocationMs,reallocationMs);
                        // Slots are reallocated before the pool is recreated, so the next frame at
                        // the new size has matching targets.
                        pool.Recreate(winrtDevice,DirectXPixelFormat.B8G8R8A8UIntNormalized,2,size); pending=null;
                    }
                    // While the deadline is ahead it waits, then re-enters the loop so releases
                    // and window checks run again before polling.
                    var remaining=cadence.Remaining(now);
                    if(remaining>0)
                    {
                        var waitWatch=Stopwatch.StartNew();
                        timer.Wait(remaining);
                        var actualWaitMs=waitWatch.Elapsed.TotalMilliseconds;
                        cadenceWaits++;
                        cadenceRequestedMs+=remaining;
                        cadenceActualMs+=actualWaitMs;
                        maxCadenceOvershootMs=Math.Max(maxCadenceOvershootMs,Math.Max(0,actualWaitMs-remaining));
                        continue;
                    }
                    cadence.Advance(now);
                    var frame=pool.TryGetNextFrame();
                    polls++;
                    if(frame!=null) retrievedFrames++;
                    // Up to three newer frames replace the current one, so only the newest frame
                    // is copied and each older one is disposed and counted as stale.
                    if(frame!=null) for(int i=0;i<3;i++){var newer=pool.TryGetNextFrame(); if(newer is null)break; retrievedFrames++; staleFramesDiscarded++; frame.Dispose(); frame=newer;}
                    // Disposes the kept frame at the end of the iteration, including on every
                    // continue below.
                    using var latestFrame=frame;
                    if(frame is null){emptyPolls++;continue;}
                    // Age compares the Stopwatch clock in milliseconds with the frame's
                    // system-relative time; values outside 0 to 60000 ms are stored as null.
                    var systemAgeMs=Stopwatch.GetTimestamp()*1000.0/Stopwatch.Frequency-frame.SystemRelativeTime.TotalMilliseconds;
                    lastSourceAgeMs=systemAgeMs>=0 && systemAgeMs<60000?systemAgeMs:null;
                    // A changed content size skips the frame. An empty size is ignored, an
                    // oversized one fails, and otherwise a resize is queued with its start time.
                    if(frame.ContentSize.Width!=size.Width||frame.ContentSize.Height!=size.Height){var n=frame.ContentSize; if(n.Width<1||n.Height<1)continue; if(n.Width>8192||n.Height>8192||(long)n.Width*n.Height>16777216)throw new Exception("SIZE_UNSUPPORTED"); pending=n; pendingAt=now; continue;}
                    // With no free slot the frame is counted as dropped.
                    int slot=slots.FindIndex(s=>!s.Busy); if(slot<0){drop++;continue;}
                    var s=slots[slot];
                    var textureGuid=typeof(ID3D11Texture2D).GUID; using var source=new ID3D11Texture2D(WinRT.CastExtensions.As<SurfaceAccess>(frame.Surface).GetInterface(ref textureGuid));
                    var gpuWait=Stopwatch.StartNew();
                    // After the flush, GetData is polled every 0.5 ms until the event signals;
                    // more than 1000 ms fails with GPU_TIMEOUT.
                    ctx.CopyResource(s.Texture,source); ctx.End(done); ctx.Flush();
                    while(!ctx.GetData<int>(done,out int eventSignaled) || eventSignaled==0)
                    {
                        if(gpuWait.ElapsedMilliseconds>1000)throw new Exception("GPU_TIMEOUT");
                        gpuWaitPolls++;
                        timer.Wait(0.5);
                    }
                    lastGpuWaitMs=gpuWait.Elapsed.TotalMilliseconds;
                    gpuWaitTotalMs+=lastGpuWaitMs;
                    maxGpuWaitMs=Math.Max(maxGpuWaitMs,lastGpuWaitMs);
                    // Publish only after GPU copy completes; parent-only transfer mask.
                    if(!DuplicateHandle(GetCurrentProcess(),s.Handle,parentProcess,out IntPtr parentHandle,0,false,2)) throw new Exception("HANDLE_TRANSFER_FAILED");
                    s.Busy=true;
                    // captureTimeUs is this loop's clock at the deadline, not the source frame
                    // time; the handle value is sent as a decimal string.
                    sent++;Send(new{type="frame",slot,nativeHandle=parentHandle.ToInt64().ToString(),width=size.Width,height=size.Height,captureTimeUs=(long)(now*1000),sent,drop});
                }
            }
            Send(new{type="ended"}); return 0;
        }
        catch(Exception ex){
            // Only messages shaped like an uppercase code pass through, such as RESIZE_BUSY; any
            // other text becomes NATIVE_CAPTURE_FAILED.
            string code=ex.Message; if(!Regex.IsMatch(code,"^[A-Z_]{3,64}$")) code="NATIVE_CAPTURE_FAILED";
            Send(new{type="error",error=code,stage,hresult=ex.HResult}); return 1;
        }
        finally { foreach(var s in slots) s.Dispose(); if(parentProcess!=IntPtr.Zero)CloseHandle(parentProcess); }
    }
}
