// Stand-in for src/NativeMethods.cs, the program's Windows calls (kernel32 job objects, dwmapi window
// cloaking), compiled in its place when not building on Windows (see src/DravaLia.csproj). It keeps the
// state the calls set and reads it back, with Windows' checks of the arguments; it limits nothing: no CPU
// rate, working set or cloak takes effect. As on Windows, the processes a job member starts later belong
// to the job too: the process list holds the assigned processes still alive and their descendants, read
// from /proc.
using System.Runtime.InteropServices;

namespace DravaLia;

internal static class NativeMethods
{
    internal const int JobObjectBasicLimitInformation = 2, JobObjectBasicProcessIdList = 3,
        JobObjectCpuRateControlInformation = 15;
    internal const uint JobObjectLimitWorkingSet = 0x1;
    internal const uint CpuRateControlEnable = 0x1, CpuRateControlHardCap = 0x4;
    internal const uint ProcessTerminate = 0x1, ProcessSetQuota = 0x100;
    internal const int ErrorInvalidParameter = 87, ErrorMoreData = 234;
    private const int DwmwaCloak = 13, ErrorInvalidHandle = 6, ErrorBadLength = 24;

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
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
    }

    private sealed class Job
    {
        public JobObjectCpuRateControl Rate;
        public JobObjectBasicLimit Limit;
        public readonly HashSet<int> Assigned = new();
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<IntPtr, Job> Jobs = new();
    private static readonly Dictionary<IntPtr, int> Processes = new();
    private static readonly Dictionary<IntPtr, bool> Cloaked = new();
    private static long _nextHandle = 0x1000;
    [ThreadStatic] private static int _lastError;

    internal static int LastError() => _lastError;

    private static bool Fail(int error)
    {
        _lastError = error;
        return false;
    }

    private static IntPtr NewHandle() => new(Interlocked.Add(ref _nextHandle, 4));

    /// <summary>
    /// The attributes and the name are ignored, and every call makes a new job, unlike Windows,
    /// where a name already in use opens the existing job.
    /// </summary>
    internal static IntPtr CreateJobObject(IntPtr attributes, string? name)
    {
        lock (Gate)
        {
            var handle = NewHandle();
            Jobs[handle] = new Job();
            return handle;
        }
    }

    internal static bool SetInformationJobObject(IntPtr job, int infoClass, ref JobObjectCpuRateControl info, int length)
    {
        lock (Gate)
        {
            if (!Jobs.TryGetValue(job, out var state)) return Fail(ErrorInvalidHandle);
            if (infoClass != JobObjectCpuRateControlInformation) return Fail(ErrorInvalidParameter);
            if (length != Marshal.SizeOf<JobObjectCpuRateControl>()) return Fail(ErrorBadLength);
            bool enabled = (info.ControlFlags & CpuRateControlEnable) != 0;
            // Windows takes a rate of 1..10000 (percent × 100) when enabled, and no other flag without it.
            if (enabled ? info.CpuRate is < 1 or > 10000 : info.ControlFlags != 0) return Fail(ErrorInvalidParameter);
            state.Rate = info;
            return true;
        }
    }

    internal static bool SetInformationJobObject(IntPtr job, int infoClass, ref JobObjectBasicLimit info, int length)
    {
        lock (Gate)
        {
            if (!Jobs.TryGetValue(job, out var state)) return Fail(ErrorInvalidHandle);
            if (infoClass != JobObjectBasicLimitInformation) return Fail(ErrorInvalidParameter);
            if (length != Marshal.SizeOf<JobObjectBasicLimit>()) return Fail(ErrorBadLength);
            if ((info.LimitFlags & JobObjectLimitWorkingSet) != 0 && (info.MinimumWorkingSetSize == UIntPtr.Zero ||
                info.MaximumWorkingSetSize.ToUInt64() < info.MinimumWorkingSetSize.ToUInt64()))
                return Fail(ErrorInvalidParameter);
            state.Limit = info;
            return true;
        }
    }

    /// <summary>
    /// The returned pointer is ignored in this and the other two query overloads, so no length is
    /// written back; Windows writes the byte count there when it is not null.
    /// </summary>
    internal static bool QueryInformationJobObject(IntPtr job, int infoClass, out JobObjectCpuRateControl info, int length, IntPtr returned)
    {
        info = default;
        lock (Gate)
        {
            if (!Jobs.TryGetValue(job, out var state)) return Fail(ErrorInvalidHandle);
            if (infoClass != JobObjectCpuRateControlInformation) return Fail(ErrorInvalidParameter);
            if (length < Marshal.SizeOf<JobObjectCpuRateControl>()) return Fail(ErrorBadLength);
            info = state.Rate;
            return true;
        }
    }

    internal static bool QueryInformationJobObject(IntPtr job, int infoClass, out JobObjectBasicLimit info, int length, IntPtr returned)
    {
        info = default;
        lock (Gate)
        {
            if (!Jobs.TryGetValue(job, out var state)) return Fail(ErrorInvalidHandle);
            if (infoClass != JobObjectBasicLimitInformation) return Fail(ErrorInvalidParameter);
            if (length < Marshal.SizeOf<JobObjectBasicLimit>()) return Fail(ErrorBadLength);
            info = state.Limit;
            return true;
        }
    }

    internal static bool QueryInformationJobObject(IntPtr job, int infoClass, IntPtr info, int length, IntPtr returned)
    {
        List<int> members;
        lock (Gate)
        {
            if (!Jobs.TryGetValue(job, out var state)) return Fail(ErrorInvalidHandle);
            if (infoClass != JobObjectBasicProcessIdList) return Fail(ErrorInvalidParameter);
            if (length < 8 + IntPtr.Size) return Fail(ErrorBadLength);
            members = Members(state.Assigned);
        }
        int fit = Math.Min(members.Count, (length - 8) / IntPtr.Size);
        Marshal.WriteInt32(info, 0, members.Count);
        Marshal.WriteInt32(info, 4, fit);
        for (int i = 0; i < fit; i++) Marshal.WriteIntPtr(info, 8 + i * IntPtr.Size, new IntPtr(members[i]));
        return fit == members.Count || Fail(ErrorMoreData);
    }

    /// <summary>
    /// The access the process handle was opened with is not checked here, unlike Windows, which
    /// needs PROCESS_SET_QUOTA and PROCESS_TERMINATE on it.
    /// </summary>
    internal static bool AssignProcessToJobObject(IntPtr job, IntPtr process)
    {
        lock (Gate)
        {
            if (!Jobs.TryGetValue(job, out var state) || !Processes.TryGetValue(process, out var id))
                return Fail(ErrorInvalidHandle);
            state.Assigned.Add(id);
            return true;
        }
    }

    internal static IntPtr OpenProcess(uint access, bool inherit, int processId)
    {
        if (!Directory.Exists("/proc/" + processId))
        {
            _lastError = ErrorInvalidParameter;
            return IntPtr.Zero;
        }
        lock (Gate)
        {
            var handle = NewHandle();
            Processes[handle] = processId;
            return handle;
        }
    }

    /// <summary>
    /// Closing a job handle drops its state at once here; on Windows the job lives on while another
    /// handle to it or any process in it remains.
    /// </summary>
    internal static bool CloseHandle(IntPtr handle)
    {
        lock (Gate) return Jobs.Remove(handle) | Processes.Remove(handle) || Fail(ErrorInvalidHandle);
    }

    private static int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size)
    {
        // E_INVALIDARG, as DWM answers for a null window or a wrong size.
        if (window == IntPtr.Zero || attribute != DwmwaCloak || size != sizeof(int)) return unchecked((int)0x80070057);
        lock (Gate) Cloaked[window] = value != 0;
        return 0;
    }

    internal static void SetCloak(IntPtr window, bool cloaked)
    {
        int value = cloaked ? 1 : 0;
        Marshal.ThrowExceptionForHR(DwmSetWindowAttribute(window, DwmwaCloak, ref value, sizeof(int)));
    }

    /// <summary>The assigned processes still running, then their descendants, from /proc/*/stat.</summary>
    private static List<int> Members(HashSet<int> assigned)
    {
        var children = new Dictionary<int, List<int>>();
        var live = new HashSet<int>();
        foreach (var folder in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(folder), out var id)) continue;
            try
            {
                // "pid (name) state ppid …"; the name may hold spaces or brackets.
                var stat = File.ReadAllText(folder + "/stat");
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                if (fields[0] == "Z") continue;
                live.Add(id);
                int parent = int.Parse(fields[1]);
                if (!children.TryGetValue(parent, out var list)) children[parent] = list = new();
                list.Add(id);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or IndexOutOfRangeException) { }
        }
        var members = assigned.Where(live.Contains).ToList();
        var seen = new HashSet<int>(members);
        for (int i = 0; i < members.Count; i++)
            if (children.TryGetValue(members[i], out var list))
                foreach (var child in list)
                    if (seen.Add(child)) members.Add(child);
        return members;
    }
}
