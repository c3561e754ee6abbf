namespace DravaLia;

public sealed partial class SessionPane
{
    private long _fixturePulse;
    private bool UseLowMemoryInBackground => Profile.LowMemoryWhenHidden && IsHidden;
    public void SetRam250(bool enabled, bool persist = true) => throw new NotImplementedException("issue 10");
    private void ApplyRam250() { }
    public void SetBackgroundCpuSaver(bool enabled, bool persist) => throw new NotImplementedException("issue 10");
    public void SetBackgroundAutoPriority(bool enabled, bool persist) => throw new NotImplementedException("issue 10");
    public Task RefreshPerformanceStatusAsync() => Task.CompletedTask;
    public Task RefreshBackgroundRecoveryAsync() => Task.CompletedTask;
    private void CancelBackgroundRecovery() { }
    private void CancelServerReloadRecovery() { }
    private void SetAccountCloak(bool cloaked)
    {
        if (_window is { IsHandleCreated: true }) NativeMethods.SetCloak(_window.Handle, cloaked);
        _windowCloaked = cloaked;
    }
    internal Task StartOfflineCpuFixtureAsync() => throw new NotImplementedException("issue 10");
}
