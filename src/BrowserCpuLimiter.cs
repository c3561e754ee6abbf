using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DravaLia;

/// <summary>
/// One job object per account: a hard cap on the CPU rate of its processes, read back from Windows,
/// the list of its processes and an optional working-set budget. Failures throw Win32Exception.
/// </summary>
internal sealed class BrowserCpuLimiter : IDisposable
{
    private const long WorkingSetBudgetBytes = 170L * 1_048_576, WorkingSetFloorBytes = 16L * 1_048_576;
    private IntPtr _job;
    private bool? _workingSetBudget;

    internal BrowserCpuLimiter()
    {
        _job = NativeMethods.CreateJobObject(IntPtr.Zero, null);
        if (_job == IntPtr.Zero) throw new Win32Exception(NativeMethods.LastError());
    }

    /// <summary>
    /// The worker's own job. The worker process joins it, so the browser it starts later is in the
    /// job from its first instruction.
    /// </summary>
    internal static BrowserCpuLimiter ForDedicatedWorker()
    {
        var limiter = new BrowserCpuLimiter();
        try { limiter.Assign(Environment.ProcessId); }
        catch { limiter.Dispose(); throw; }
        return limiter;
    }

    /// <summary>The last cap known to be in force, 0 for none.</summary>
    internal int AppliedPercent { get; private set; }

    internal uint ActiveProcessCount => _job == IntPtr.Zero ? 0 : (uint)ProcessIds().Length;

    internal void Apply(IEnumerable<int> processIds, int percent)
    {
        var members = new HashSet<int>(ProcessIds());
        foreach (var id in processIds)
            if (members.Add(id)) Assign(id);
        SetWorkerRate(percent);
    }

    internal void SetWorkerRate(int percent)
    {
        SetRate(new NativeMethods.JobObjectCpuRateControl
        {
            ControlFlags = NativeMethods.CpuRateControlEnable | NativeMethods.CpuRateControlHardCap,
            CpuRate = (uint)Math.Clamp(percent, 1, 100) * 100
        });
        AppliedPercent = Math.Clamp(percent, 1, 100);
    }

    internal void Disable()
    {
        SetRate(default);
        AppliedPercent = 0;
    }

    internal int ReadAppliedPercent()
    {
        if (!NativeMethods.QueryInformationJobObject(_job, NativeMethods.JobObjectCpuRateControlInformation,
                out NativeMethods.JobObjectCpuRateControl rate, Marshal.SizeOf<NativeMethods.JobObjectCpuRateControl>(), IntPtr.Zero))
            throw new Win32Exception(NativeMethods.LastError());
        return AppliedPercent = (rate.ControlFlags & NativeMethods.CpuRateControlEnable) != 0 ? (int)(rate.CpuRate / 100) : 0;
    }

    /// <summary>Each process of the job is held to at most 170 MB of working set, or set free.</summary>
    internal void SetWorkingSetBudget(bool enabled)
    {
        if (_workingSetBudget == enabled) return;
        var limit = enabled ? new NativeMethods.JobObjectBasicLimit
        {
            LimitFlags = NativeMethods.JobObjectLimitWorkingSet,
            MinimumWorkingSetSize = new UIntPtr((ulong)WorkingSetFloorBytes),
            MaximumWorkingSetSize = new UIntPtr((ulong)WorkingSetBudgetBytes)
        } : default;
        if (!NativeMethods.SetInformationJobObject(_job, NativeMethods.JobObjectBasicLimitInformation, ref limit,
                Marshal.SizeOf<NativeMethods.JobObjectBasicLimit>()))
            throw new Win32Exception(NativeMethods.LastError());
        _workingSetBudget = enabled;
    }

    /// <summary>The working-set ceiling per process read back from the job, 0 for none.</summary>
    internal long ReadWorkingSetBudget()
    {
        if (!NativeMethods.QueryInformationJobObject(_job, NativeMethods.JobObjectBasicLimitInformation,
                out NativeMethods.JobObjectBasicLimit limit, Marshal.SizeOf<NativeMethods.JobObjectBasicLimit>(), IntPtr.Zero))
            throw new Win32Exception(NativeMethods.LastError());
        return (limit.LimitFlags & NativeMethods.JobObjectLimitWorkingSet) != 0 ? (long)limit.MaximumWorkingSetSize.ToUInt64() : 0;
    }

    internal int[] ProcessIds()
    {
        for (int capacity = 64; ; capacity *= 4)
        {
            int size = 8 + IntPtr.Size * capacity;
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (NativeMethods.QueryInformationJobObject(_job, NativeMethods.JobObjectBasicProcessIdList, buffer, size, IntPtr.Zero))
                {
                    var ids = new int[Marshal.ReadInt32(buffer, 4)];
                    for (int i = 0; i < ids.Length; i++) ids[i] = (int)Marshal.ReadIntPtr(buffer, 8 + i * IntPtr.Size).ToInt64();
                    return ids;
                }
                // A list longer than the buffer asks for a larger one.
                if (NativeMethods.LastError() != NativeMethods.ErrorMoreData || capacity >= 4096)
                    throw new Win32Exception(NativeMethods.LastError());
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }

    private void SetRate(NativeMethods.JobObjectCpuRateControl rate)
    {
        if (!NativeMethods.SetInformationJobObject(_job, NativeMethods.JobObjectCpuRateControlInformation, ref rate,
                Marshal.SizeOf<NativeMethods.JobObjectCpuRateControl>()))
            throw new Win32Exception(NativeMethods.LastError());
    }

    private void Assign(int processId)
    {
        var process = NativeMethods.OpenProcess(NativeMethods.ProcessSetQuota | NativeMethods.ProcessTerminate, false, processId);
        if (process == IntPtr.Zero)
        {
            // A process that ended after it was listed is skipped.
            if (NativeMethods.LastError() == NativeMethods.ErrorInvalidParameter) return;
            throw new Win32Exception(NativeMethods.LastError());
        }
        try
        {
            if (!NativeMethods.AssignProcessToJobObject(_job, process))
                throw new Win32Exception(NativeMethods.LastError());
        }
        finally { NativeMethods.CloseHandle(process); }
    }

    public void Dispose()
    {
        if (_job == IntPtr.Zero) return;
        NativeMethods.CloseHandle(_job);
        _job = IntPtr.Zero;
    }
}
