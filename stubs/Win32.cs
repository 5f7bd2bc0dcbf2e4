// Stand-in for what Win32 and the C runtime gave the native build: the critical-section and event
// calls, and the C runtime's memory calls, in managed code on NativeMethods. A critical section
// holds a handle to a managed lock, and an event handle is a handle to a managed wait handle.
using System;
using System.Runtime.InteropServices;
using System.Threading;

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct _RTL_CRITICAL_SECTION
{
    public IntPtr LockHandle;
}

internal static unsafe partial class NativeMethods
{
    public static void* malloc(ulong size)
    {
        return NativeMemory.Alloc((nuint)size);
    }

    public static void free(void* block)
    {
        NativeMemory.Free(block);
    }

    public static void* @new(ulong size)
    {
        return NativeMemory.Alloc((nuint)size);
    }

    public static void delete(void* block, ulong size)
    {
        NativeMemory.Free(block);
    }

    public static void InitializeCriticalSection(_RTL_CRITICAL_SECTION* cs)
    {
        cs->LockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(new object()));
    }

    public static void EnterCriticalSection(_RTL_CRITICAL_SECTION* cs)
    {
        Monitor.Enter(GCHandle.FromIntPtr(cs->LockHandle).Target);
    }

    public static void LeaveCriticalSection(_RTL_CRITICAL_SECTION* cs)
    {
        Monitor.Exit(GCHandle.FromIntPtr(cs->LockHandle).Target);
    }

    public static void DeleteCriticalSection(_RTL_CRITICAL_SECTION* cs)
    {
        GCHandle.FromIntPtr(cs->LockHandle).Free();
        cs->LockHandle = IntPtr.Zero;
    }

    public static void* CreateEvent(void* eventAttributes, int manualReset, int initialState, char* name)
    {
        var mode = manualReset != 0 ? EventResetMode.ManualReset : EventResetMode.AutoReset;
        return (void*)GCHandle.ToIntPtr(GCHandle.Alloc(new EventWaitHandle(initialState != 0, mode)));
    }

    private static EventWaitHandle GetEvent(void* handle)
    {
        return (EventWaitHandle)GCHandle.FromIntPtr((IntPtr)handle).Target;
    }

    public static int SetEvent(void* handle)
    {
        return GetEvent(handle).Set() ? 1 : 0;
    }

    public static int ResetEvent(void* handle)
    {
        return GetEvent(handle).Reset() ? 1 : 0;
    }

    /// <summary>
    /// Returns 0 (WAIT_OBJECT_0) when the event is signalled, else 258 (WAIT_TIMEOUT); INFINITE
    /// (0xFFFFFFFF) casts to -1, which waits for ever.
    /// </summary>
    public static uint WaitForSingleObject(void* handle, uint milliseconds)
    {
        return GetEvent(handle).WaitOne((int)milliseconds) ? 0u : 258u;
    }

    public static int CloseHandle(void* handle)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr((IntPtr)handle);
        ((EventWaitHandle)gcHandle.Target).Dispose();
        gcHandle.Free();
        return 1;
    }
}
