using Microsoft.Web.WebView2.Core;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DravaLia;

/// <summary>
/// Background performance: the RAM 170 budget, the saver options, the performance and recovery
/// statuses, window cloaking and the offline CPU fixture.
/// </summary>
public sealed partial class SessionPane
{
    // A busy page with no network: each animation frame spins 8 ms and counts one pulse.
    private static readonly string FixturePage = "data:text/html," + Uri.EscapeDataString(
        "<title>cpu-fixture</title><script>window.__pulse=0;(function f(){const t=performance.now();" +
        "while(performance.now()-t<8);window.__pulse++;requestAnimationFrame(f)})()</script>");
    private static readonly TimeSpan ServerReloadAfter = TimeSpan.FromSeconds(90), ServerReloadDelay = TimeSpan.FromSeconds(15);
    private long _fixturePulse;
    private bool _fixtureMode, _backgroundRecoveryEnded;
    // _serverReloadDueUtc: default = none scheduled, MaxValue = this recovery already reloaded once.
    private DateTime _backgroundRecoverySinceUtc, _serverReloadDueUtc;

    private bool UseLowMemoryInBackground => Profile.LowMemoryWhenHidden && IsHidden;

    public void SetRam170(bool enabled, bool persist = true)
    {
        if (_remoteSession != null)
        {
            SendWorkerCommand("ram170", enabled, persist);
            Profile.ExperimentalRam170 = enabled;
            return;
        }
        Profile.ExperimentalRam170 = enabled;
        SaveProfileOption(persist, "RAM170");
        ApplyRam170();
        SetStatus(Ram170Status.Length > 0 ? Ram170Status : "Đã tắt RAM170");
    }

    /// <summary>The budget holds only while hidden; the status shows the ceiling read back from the job.</summary>
    private void ApplyRam170()
    {
        try
        {
            long ceiling = 0;
            if (_cpuLimiter != null)
            {
                _cpuLimiter.SetWorkingSetBudget(Profile.ExperimentalRam170 && IsHidden);
                ceiling = _cpuLimiter.ReadWorkingSetBudget();
            }
            Ram170Status = ceiling > 0 ? $"RAM170: trần {ceiling / 1_048_576} MB/tiến trình" :
                Profile.ExperimentalRam170 ? "RAM170: chờ chạy nền" : "";
        }
        catch (Win32Exception ex) { Ram170Status = $"RAM170: lỗi ({ex.NativeErrorCode})"; }
    }

    public void SetBackgroundCpuSaver(bool enabled, bool persist) =>
        SetBackgroundOption("saver", enabled, persist, () => Profile.BackgroundCpuSaver = enabled, "nền nhẹ");

    public void SetBackgroundAutoPriority(bool enabled, bool persist) =>
        SetBackgroundOption("auto-priority", enabled, persist, () => Profile.BackgroundAutoPriority = enabled, "giữ nhịp Auto");

    private void SetBackgroundOption(string kind, bool enabled, bool persist, Action set, string option)
    {
        set();
        if (_remoteSession != null) { SendWorkerCommand(kind, enabled, persist); return; }
        SaveProfileOption(persist, option);
        _ = RefreshPerformanceStatusAsync();
    }

    private void SaveProfileOption(bool persist, string option)
    {
        if (!persist) return;
        try { ProfileStore.UpdateOne(Profile); }
        catch (Exception ex) { SetStatus($"Đã đổi {option} nhưng chưa lưu được: {ex.Message}"); }
    }

    /// <summary>
    /// Reads the page's frame time and server ping from the last connection snapshot. In native
    /// background mode a hidden pane reports whether the server still answers ("Auto server").
    /// </summary>
    public Task RefreshPerformanceStatusAsync()
    {
        if (_remoteSession != null) return Task.CompletedTask;
        var live = LiveConnection;
        var text = !IsStarted || _fixtureMode ? "" :
            Profile.NativeBackgroundMode && IsHidden
                ? (!live.World ? "Auto server: chưa vào game" :
                    live.ServerPingMs > 0 ? $"Auto server: server phản hồi · ping {live.ServerPingMs:0} ms" : "Auto server: chưa xác nhận")
                : live.FrameMs > 0
                    ? $"Khung hình ≈ {live.FrameMs:0.0} ms" + (IsHidden && Profile.BackgroundCpuSaver ? " · nền nhẹ 3D" : "") +
                      (IsHidden && Profile.BackgroundAutoPriority ? " · giữ nhịp Auto" : "")
                    : "";
        if (text != PerformanceStatusText)
        {
            PerformanceStatusText = text;
            NotifyChanged();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// While hidden and the game is out of the world (reconnecting, reloading, choosing a channel or
    /// character), the CPU cap is lifted until it is in the world again.
    /// After 90 s without success a page reload is scheduled 15 s ahead (cancellable); 90 s after
    /// that reload the recovery ends and the cap returns until the pane is shown or in the world.
    /// </summary>
    public async Task RefreshBackgroundRecoveryAsync()
    {
        if (_remoteSession != null || _starting || _webView?.CoreWebView2 is not { } core) return;
        if (_fixtureMode)
        {
            // The fixture has no game to recover; its tick reads the page's pulse count instead.
            try
            {
                if (long.TryParse(await core.ExecuteScriptAsync("window.__pulse|0").WaitAsync(TimeSpan.FromSeconds(3)), out var pulse))
                    _fixturePulse = pulse;
            }
            catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or COMException) { }
            return;
        }
        var live = LiveConnection;
        var now = DateTime.UtcNow;
        bool recoverable = live.Error.Length == 0 &&
            (live.Paused.Length == 0 || live.Paused.StartsWith("world-exit:", StringComparison.Ordinal));
        if (!IsHidden || live.World || !recoverable)
        {
            if (!IsHidden || live.World) _backgroundRecoveryEnded = false;
            CancelBackgroundRecovery();
            return;
        }
        if (!_backgroundRecoveryActive)
        {
            // Any out-of-world phase counts: a drop passes through a reload, the channel and the
            // character screens faster than the two-second snapshots.
            if (_backgroundRecoveryEnded || live.Phase.Length == 0) return;
            _backgroundRecoveryActive = true;
            _backgroundRecoverySinceUtc = now;
            BackgroundRecoveryStatus = "Nền: game đang nối lại · tạm bỏ trần CPU";
            ConnectionNotice("background-recovery", BackgroundRecoveryStatus);
            ApplyCpuLimit();
            NotifyChanged();
            return;
        }
        if (now - _backgroundRecoverySinceUtc < ServerReloadAfter) return;
        if (_serverReloadDueUtc == default)
        {
            _serverReloadDueUtc = now + ServerReloadDelay;
            BackgroundRecoveryStatus = $"Nền: nối lại quá {ServerReloadAfter.TotalSeconds:0} giây · tải lại trang lúc {_serverReloadDueUtc.ToLocalTime():HH:mm:ss}";
        }
        else if (_serverReloadDueUtc != DateTime.MaxValue)
        {
            if (now < _serverReloadDueUtc) return;
            _serverReloadDueUtc = DateTime.MaxValue;
            _backgroundRecoverySinceUtc = now;
            ConnectionNotice("reload", "Nối lại nền quá lâu · tải lại trang game");
            core.Reload();
            BackgroundRecoveryStatus = "Nền: đã tải lại trang · chờ vào game";
        }
        else
        {
            CancelBackgroundRecovery();
            _backgroundRecoveryEnded = true;
            BackgroundRecoveryStatus = "Nền: chưa tự nối lại được · giữ trần CPU, bấm Sửa tải / nối lại";
            ConnectionNotice("background-recovery", BackgroundRecoveryStatus);
        }
        NotifyChanged();
    }

    private void CancelBackgroundRecovery()
    {
        _serverReloadDueUtc = default;
        if (!_backgroundRecoveryActive && BackgroundRecoveryStatus.Length == 0) return;
        bool lift = _backgroundRecoveryActive;
        _backgroundRecoveryActive = false;
        BackgroundRecoveryStatus = "";
        if (lift) ApplyCpuLimit();
        NotifyChanged();
    }

    /// <summary>Cancels a scheduled reload; the recovery goes on and waits its full time again.</summary>
    private void CancelServerReloadRecovery()
    {
        if (_serverReloadDueUtc == default || _serverReloadDueUtc == DateTime.MaxValue) return;
        _serverReloadDueUtc = default;
        _backgroundRecoverySinceUtc = DateTime.UtcNow;
        BackgroundRecoveryStatus = "Nền: đã hủy lịch tải lại · game vẫn đang nối lại";
        NotifyChanged();
    }

    private void SetAccountCloak(bool cloaked)
    {
        if (_window is { IsHandleCreated: true }) NativeMethods.SetCloak(_window.Handle, cloaked);
        _windowCloaked = cloaked;
    }

    /// <summary>
    /// The worker's fixture mode: a browser with no proxy and its own temporary data folder runs a
    /// local busy page; the pulses it counts show how far the CPU cap slows it.
    /// </summary>
    internal async Task StartOfflineCpuFixtureAsync()
    {
        _fixtureMode = true;
        _starting = true;
        SetStatus("Đang mở phiên đo CPU…");
        try
        {
            var core = await CreateBrowserAsync(Path.Combine(Path.GetTempPath(), "DravaLia", Profile.Id), "");
            _placeholder.Visible = false;
            core.Navigate(FixturePage);
            SetStatus("Phiên đo CPU đang chạy");
        }
        catch (Exception ex)
        {
            _starting = false;
            StopSilently();
            SetStatus("Chưa mở được phiên đo CPU: " + ex.Message);
            throw;
        }
        finally
        {
            _starting = false;
            NotifyChanged();
        }
    }
}
