using System.Runtime.InteropServices;

namespace PRIDENEX.Evdabex;

/// A sleep finer than Thread.Sleep's millisecond: a high-resolution waitable timer where Windows has one. Wait returns
/// false when there is no such timer, and the caller then sleeps its own way.
internal sealed partial class RKTimer : IDisposable
{
    const uint high_resolution = 2;          // CREATE_WAITABLE_TIMER_HIGH_RESOLUTION
    const uint all_access = 0x1F0003;        // TIMER_ALL_ACCESS

    IntPtr handle;

    public RKTimer()
    {
        if (OperatingSystem.IsWindows()) handle = CreateWaitableTimerExW(IntPtr.Zero, IntPtr.Zero, high_resolution, all_access);
    }

    public bool Wait(double milliseconds)
    {
        if (handle == IntPtr.Zero) return false;
        // A negative due time is relative, in 100 ns units.
        long due = -Math.Max(1, (long)(milliseconds * 10_000));
        return SetWaitableTimer(handle, in due, 0, IntPtr.Zero, IntPtr.Zero, false) && WaitForSingleObject(handle, uint.MaxValue) == 0;
    }

    public void Dispose()
    {
        if (handle == IntPtr.Zero) return;
        CloseHandle(handle);
        handle = IntPtr.Zero;
    }

    [LibraryImport("kernel32")]
    private static partial IntPtr CreateWaitableTimerExW(IntPtr attributes, IntPtr name, uint flags, uint access);

    [LibraryImport("kernel32")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetWaitableTimer(IntPtr timer, in long due, int period, IntPtr routine, IntPtr argument, [MarshalAs(UnmanagedType.Bool)] bool resume);

    [LibraryImport("kernel32")]
    private static partial uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [LibraryImport("kernel32")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(IntPtr handle);
}
