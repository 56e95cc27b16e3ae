/*
 * Blocks the calling thread for a requested number of milliseconds on one kernel waitable timer,
 * created with the high-resolution flag by the constructor, which throws if that timer cannot be
 * made. Each Wait re-arms the same timer for one relative deadline and then blocks until it
 * signals, and Dispose closes the handle.
 */
using System;
using System.Runtime.InteropServices;

// Sleeps on a Win32 high-resolution waitable timer, far finer than Thread.Sleep's scheduler tick.
internal sealed class PrecisionWaiter : IDisposable
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr CreateWaitableTimerExW(IntPtr attributes, string? name, uint flags, uint access);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetWaitableTimer(IntPtr timer, ref long due, int period, IntPtr routine, IntPtr arg, bool resume);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint WaitForSingleObject(IntPtr handle, uint ms);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr p);
    private IntPtr timer;
    // CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS.
    public PrecisionWaiter() { timer=CreateWaitableTimerExW(IntPtr.Zero,null,0x2,0x1F0003); if(timer==IntPtr.Zero) throw new Exception("HIRES_TIMER_UNAVAILABLE"); }
    public void Wait(double ms)
    {
        // A negative due time is relative, in 100 ns units.
        long due=-(long)(ms*10000);
        // For 1.5 ms the due time is -15000. The cast drops any fraction of a 100 ns unit, and
        // period 0 makes the timer fire once.
        if(!SetWaitableTimer(timer,ref due,0,IntPtr.Zero,IntPtr.Zero,false)) throw new Exception("HIRES_TIMER_FAILED");
        WaitForSingleObject(timer,0xFFFFFFFF);
    }
    public void Dispose() { if(timer!=IntPtr.Zero){ CloseHandle(timer); timer=IntPtr.Zero; } }
}
