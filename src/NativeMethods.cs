/*
 * Declares the kernel32 and dwmapi entry points and the constants and structs they take. Callers
 * pass one of the JobObject info-class numbers to Set- or QueryInformationJobObject, together with
 * the matching struct and its byte size. Each struct must therefore keep the native field order. A
 * failed kernel32 call leaves an error code that LastError reads.
 */
using System.Runtime.InteropServices;

namespace DravaLia;

/// <summary>
/// The program's Windows calls: job objects (CPU rate cap, working-set budget, process list) and
/// DWM cloaking of an account window. Elsewhere stubs/NativeMethods.cs is compiled in its place.
/// </summary>
internal static class NativeMethods
{
    internal const int JobObjectBasicLimitInformation = 2, JobObjectBasicProcessIdList = 3,
        JobObjectCpuRateControlInformation = 15;
    internal const uint JobObjectLimitWorkingSet = 0x1;
    /// <summary>
    /// The CPU rate is in hundredths of a percent, so 2500 caps the job at 25% of total CPU when
    /// both flags are set.
    /// </summary>
    internal const uint CpuRateControlEnable = 0x1, CpuRateControlHardCap = 0x4;
    /// <summary>
    /// AssignProcessToJobObject needs a process handle opened with both terminate and set-quota
    /// rights.
    /// </summary>
    internal const uint ProcessTerminate = 0x1, ProcessSetQuota = 0x100;
    /// <summary>
    /// ErrorMoreData is what the process-id-list query reports when the buffer is too small for all
    /// ids.
    /// </summary>
    internal const int ErrorInvalidParameter = 87, ErrorMoreData = 234;
    private const int DwmwaCloak = 13;

    [StructLayout(LayoutKind.Sequential)]
    internal struct JobObjectCpuRateControl
    {
        public uint ControlFlags;
        public uint CpuRate;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct JobObjectBasicLimit
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        /// <summary>
        /// UIntPtr follows pointer width, so the struct is 64 bytes in a 64-bit process. The
        /// working-set sizes apply only when LimitFlags includes JobObjectLimitWorkingSet.
        /// </summary>
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern IntPtr CreateJobObject(IntPtr attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref JobObjectCpuRateControl info, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref JobObjectBasicLimit info, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool QueryInformationJobObject(IntPtr job, int infoClass, out JobObjectCpuRateControl info, int length, IntPtr returned);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool QueryInformationJobObject(IntPtr job, int infoClass, out JobObjectBasicLimit info, int length, IntPtr returned);

    /// <summary>JobObjectBasicProcessIdList: two DWORD counts, then the ids as ULONG_PTR.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool QueryInformationJobObject(IntPtr job, int infoClass, IntPtr info, int length, IntPtr returned);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr handle);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>
    /// Reads the error saved because of SetLastError = true. It must run right after the failing
    /// call, before another P/Invoke overwrites it.
    /// </summary>
    internal static int LastError() => Marshal.GetLastWin32Error();

    internal static void SetCloak(IntPtr window, bool cloaked)
    {
        int value = cloaked ? 1 : 0;
        // The call returns an HRESULT. ThrowExceptionForHR throws only for failure codes, so
        // success returns silently.
        Marshal.ThrowExceptionForHR(DwmSetWindowAttribute(window, DwmwaCloak, ref value, sizeof(int)));
    }
}
