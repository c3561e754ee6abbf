using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.Text.Json;

namespace DravaLia;

public sealed partial class SessionPane
{
    private void ApplyMemoryTarget(bool low)
    {
        if (_webView?.CoreWebView2 is null)
        {
            return;
        }

        try
        {
            _webView.CoreWebView2.MemoryUsageTargetLevel = low
                ? CoreWebView2MemoryUsageTargetLevel.Low
                : CoreWebView2MemoryUsageTargetLevel.Normal;
            _memoryLowApplied = low;
        }
        catch (Exception ex)
        {
            // On failure the level is reported as not applied, which the status text below relies
            // on.
            _memoryLowApplied = false;
            SetStatus("Không thể đổi mức RAM: " + ex.GetType().Name);
        }
    }

    private void ToggleLowMemory()
    {
        SetLowMemory(!Profile.LowMemoryWhenHidden);
    }

    public void SetLowMemory(bool enabled, bool persist = true)
    {
        // The flag is updated locally so this pane shows the new value. The worker applies and
        // persists it.
        if (_remoteSession is not null)
        {
            Profile.LowMemoryWhenHidden = enabled;
            SendWorkerCommand("ram", enabled, persist);
            return;
        }

        Profile.LowMemoryWhenHidden = enabled;
        // Passes UseLowMemoryInBackground, not enabled, so turning the option on while visible may
        // leave the level at Normal.
        ApplyMemoryTarget(UseLowMemoryInBackground);
        if (persist)
        {
            try
            {
                ProfileStore.UpdateOne(Profile);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Page.FindForm(),
                    "Đã đổi RAM cho phiên hiện tại nhưng chưa lưu được: " + ex.Message,
                    "Lưu cấu hình RAM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        SetStatus(!enabled
            ? "Đã TẮT RAM thấp"
            : IsHidden && !_memoryLowApplied
                ? "Đã bật tùy chọn RAM thấp; chưa áp dụng được cho WebView2"
                : IsHidden
                    ? "Đang chạy nền · RAM thấp đã áp dụng"
                    : "Đã bật RAM thấp · áp dụng khi chạy nền");
    }

    /// <summary>
    /// Returns 0 when neither a remote nor a local browser is running.
    /// </summary>
    public uint BrowserProcessId => _remoteSession?.BrowserPid ?? _webView?.CoreWebView2?.BrowserProcessId ?? 0;

    public async Task EditSupplyAsync()
    {
        if (_remoteSession is not null)
        {
            SendWorkerCommand("supply-dialog", false, true);
            return;
        }

        using var dialog = new AutoSupplyDialog(Profile);
        if (dialog.ShowDialog(Page.FindForm()) != DialogResult.OK)
        {
            return;
        }

        // Set before saving. If saving fails, the in-memory value stays changed, but auto-sale is
        // not reapplied.
        Profile.Supply = dialog.Result;
        try
        {
            SupplyPreferenceStore.Save(Profile.Id, Profile.Supply);
            ProfileStore.UpdateOne(Profile);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Page.FindForm(), "Không lưu được cấu hình: " + ex.Message,
                "Lỗi lưu NPC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ApplyAutoSaleAsync();
        NotifyChanged();
    }

    public async Task CheckPageVisibilityAsync()
    {
        if (_remoteSession is not null)
        {
            SendWorkerCommand("check", false, true);
            return;
        }

        if (!IsStarted || _webView?.CoreWebView2 is null)
        {
            MessageBox.Show(Page.FindForm(),
                "Chưa mở phiên game.\nTab này sẽ dùng proxy đã lưu theo nick: " + Profile.SavedProxyDisplay,
                "Kiểm tra nền");
            return;
        }

        try
        {
            var value = await _webView.CoreWebView2.ExecuteScriptAsync(
                "document.visibilityState");
            // ExecuteScriptAsync returns JSON, so the string result is decoded to drop its quotes.
            var visibility = JsonSerializer.Deserialize<string>(value) ?? "không xác định";
            MessageBox.Show(Page.FindForm(),
                $"document.visibilityState: {visibility}\n" +
                $"RAM thấp đã đặt mức API: {_memoryLowApplied} (không bảo đảm 400 MB)\n" +
                $"Nền nhẹ 3D: {PerformanceStatusText}\n" +
                $"Nút Ẩn 3D đã bấm: {(IsHidden ? "Có" : "Không")}\n" +
                $"Ưu tiên timer nền: {(Profile.KeepBackgroundTimers ? "Có" : "Không")}\n" +
                $"Proxy đang gắn theo nick: {Profile.SavedProxyDisplay}\n\n" +
                "Đây KHÔNG phải kết quả đo Auto hoặc nhặt đồ. Cần so sánh EXP/vật phẩm trong game.",
                "Trạng thái WebView2", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Page.FindForm(),
                "Không đọc được trạng thái trang: " + ex.GetType().Name,
                "Kiểm tra nền", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    public void ShowFarmComparison()
    {
        using var dialog = new FarmComparisonDialog(Profile.Label);
        dialog.ShowDialog(Page.FindForm());
    }

    public async Task ProbeBackgroundAsync()
    {
        if (_remoteSession is not null)
        {
            SendWorkerCommand("probe", false, true);
            return;
        }

        // Probing only makes sense while the game is hidden.
        if (!IsHidden || _webView?.CoreWebView2 is null)
        {
            return;
        }

        try
        {
            var script = _webView.CoreWebView2.ExecuteScriptAsync(
                "({ready:document.readyState,visibility:document.visibilityState})");
            // The script task is not cancelled. A slow reply from a hidden page is recorded as a
            // delay, not as a failure.
            var first = await Task.WhenAny(script, Task.Delay(5000));
            if (first != script)
            {
                _lastProbe = "quá 5 giây (có thể bị trễ)";
                _lastProbeUtc = DateTime.UtcNow;
                NotifyChanged();
                return;
            }

            using var reply = JsonDocument.Parse(await script);
            var ready = reply.RootElement.TryGetProperty("ready", out var readyElement)
                ? readyElement.GetString() ?? "?" : "?";
            var visibility = reply.RootElement.TryGetProperty("visibility", out var visibleElement)
                ? visibleElement.GetString() ?? "?" : "?";
            _lastProbe = "phản hồi: " + ready + "/" + visibility;
        }
        catch (Exception ex)
        {
            _lastProbe = "không phản hồi: " + ex.GetType().Name;
        }

        _lastProbeUtc = DateTime.UtcNow;
        NotifyChanged();
    }

    public void RecordFarmCheckpoint()
    {
        using var dialog = new FarmCheckpointDialog(Profile.Label, IsHidden);
        if (dialog.ShowDialog(Page.FindForm()) != DialogResult.OK)
        {
            return;
        }

        try
        {
            FarmCheckpointHistory.Append(this, dialog.ExpObserved, dialog.ItemsObserved, dialog.Note);
            MessageBox.Show(Page.FindForm(),
                "Đã lưu mốc kiểm tra THỦ CÔNG vào:\n" + FarmCheckpointHistory.PathOnDisk,
                "Mốc EXP / nhặt đồ", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Page.FindForm(), "Không thể lưu: " + ex.Message,
                "Lỗi ghi nhật ký", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    public void Reload()
    {
        if (_remoteSession is not null)
        {
            SendWorkerCommand("reload", false, true);
            return;
        }

        if (!IsStarted)
        {
            return;
        }

        // Pending automatic reload recovery is cancelled so it does not reload again on top of
        // this manual reload.
        CancelServerReloadRecovery();
        ShowGame();
        _webView?.CoreWebView2.Reload();
    }

    public void StopWithConfirmation()
    {
        if (!IsStarted && !IsStarting)
        {
            return;
        }

        if (MessageBox.Show(Page.FindForm(),
            "Ngừng phiên sẽ đóng WebView2. Auto online có thể dừng; không giống 'Ẩn game'.\nAnh chắc chắn muốn ngừng?",
            "Xác nhận ngừng", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        StopSilently();
        SetStatus("Đã ngừng phiên");
        // A worker or personal window runs until its window goes, so the stop ends that process,
        // as the card's "Đóng" does.
        if (IsDedicatedWorker) DisposeAccountWindow();
    }

    public void StopSilently()
    {
        StopConnectionMonitoring();
        CancelServerReloadRecovery();
        CancelBackgroundRecovery();
        CancelNpcTrip(false);
        // Cleared before Dispose, so anything that checks _remoteSession during disposal sees no
        // remote session.
        var remote = _remoteSession;
        _remoteSession = null;
        remote?.Dispose();
        // Teardown must continue even if the limiter throws.
        try { _cpuLimiter?.SetWorkingSetBudget(false); } catch { }
        // A dedicated worker keeps its limiter object and only disables it. Otherwise the limiter
        // is disposed and recreated on the next start.
        if (IsDedicatedWorker)
        {
            _cpuLimiter?.Disable();
        }
        else
        {
            _cpuLimiter?.Dispose();
            _cpuLimiter = null;
        }
        AppliedCpuLimitPercent = 0;
        // Bumping the epoch makes any gift-code poll still running return "unknown".
        _startEpoch++;
        _ipProbeCancellation?.Cancel();
        ReleaseExitIp?.Invoke(this);
        _window?.Hide();
        if (_webView is not null)
        {
            _webView.Dispose();
            _webView = null;
        }

        _environment = null;
        _socksBridge?.Dispose();
        _socksBridge = null;
        _userHidden = false;
        try { SetAccountCloak(false); } catch { }
        _memoryLowApplied = false;
        PerformanceStatusText = "";
        Ram170Status = Profile.ExperimentalRam170 ? "RAM170: chờ chạy nền" : "";
        _placeholder.Visible = true;
        EstimatedMemoryMb = 0;
        PrivateMemoryMb = 0;
        EstimatedCpuPercent = 0;
        WorkingSetSamples.Clear();
        _hasCpuSample = false;
        _previousProcessCpu.Clear();
        CpuEstimateReady = false;
        CpuLimitStatus = "CPU: đã ngừng";
        _lastProbe = "chưa kiểm tra";
        _lastProbeUtc = DateTime.MinValue;
        SetSaleStatus(Profile.AutoSellEquipment
            ? "Auto bán: Đã bật · chờ mở game"
            : "Auto bán: Tắt");
        NotifyChanged();
    }

    public void UpdateResourceStats()
    {
        UpdateResourceStats(new Dictionary<int, ResourceSample>());
    }

    internal void UpdateResourceStats(Dictionary<int, ResourceSample> cache)
    {
        if (_remoteSession is not null)
        {
            return;
        }
        if (_environment is null || !IsStarted)
        {
            _memoryLabel.Text = "RAM WebView2: —";
            return;
        }

        try
        {
            WorkingSetSamples.Clear();
            // Distinct keeps a process listed by both WebView2 and the limiter from being counted
            // twice.
            var processIds = _environment.GetProcessInfos()
                .Select(x => x.ProcessId)
                .Concat(IsDedicatedWorker ? new[] { Environment.ProcessId } : Array.Empty<int>())
                .Concat(IsDedicatedWorker && _cpuLimiter is not null ? _cpuLimiter.ProcessIds() : Array.Empty<int>())
                .Distinct()
                .ToArray();
            ApplyCpuLimit();
            ApplyRam170();
            long workingSetBytes = 0;
            long privateBytes = 0;
            double totalCpuMs = 0;
            var currentProcessCpu = new Dictionary<int, double>();
            foreach (var processId in processIds)
            {
                // A process can exit or deny access between listing and reading. That one is
                // skipped so the rest still form a sample.
                try
                {
                    // The cache is keyed by process id, so a caller sharing one dictionary across
                    // panes reads each process once per sweep.
                    if (!cache.TryGetValue(processId, out var sample))
                    {
                        using var process = Process.GetProcessById(processId);
                        sample = new ResourceSample(
                            process.WorkingSet64,
                            process.PrivateMemorySize64,
                            process.TotalProcessorTime.TotalMilliseconds);
                        cache[processId] = sample;
                    }
                    WorkingSetSamples[processId] = sample.WorkingSet;
                    workingSetBytes += sample.WorkingSet;
                    privateBytes += sample.PrivateBytes;
                    if (_previousProcessCpu.TryGetValue(processId, out var previousCpu))
                    {
                        // A process with no previous reading adds nothing this round. Max(0, …)
                        // drops a negative delta, as when an id now belongs to a process with less
                        // CPU time.
                        totalCpuMs += Math.Max(0, sample.CpuMs - previousCpu);
                    }
                    currentProcessCpu[processId] = sample.CpuMs;
                }
                catch (ArgumentException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            var now = DateTime.UtcNow;
            // The summed CPU delta is divided by wall time and core count. For example, 2000 ms of
            // CPU over 1000 ms on 8 cores gives 2000 / 1000 / 8 * 100 = 25%. The first call only
            // stores a baseline, and gaps of 250 ms or less are skipped as too noisy.
            var cpuElapsed = (now - _previousCpuAt).TotalMilliseconds;
            if (_hasCpuSample && cpuElapsed > 250)
            {
                EstimatedCpuPercent = Math.Max(0,
                    Math.Min(100, totalCpuMs / cpuElapsed / Environment.ProcessorCount * 100));
                CpuEstimateReady = true;
            }
            // The baseline is rebuilt from this round only, so processes that have exited stop
            // contributing.
            _previousProcessCpu.Clear();
            foreach (var pair in currentProcessCpu)
            {
                _previousProcessCpu[pair.Key] = pair.Value;
            }
            _previousCpuAt = now;
            _hasCpuSample = true;
            // 1_048_576 bytes = 1 MiB.
            EstimatedMemoryMb = workingSetBytes / 1_048_576.0;
            PrivateMemoryMb = privateBytes / 1_048_576.0;
            PeakMemoryMb = Math.Max(PeakMemoryMb, EstimatedMemoryMb);
            PeakPrivateMemoryMb = Math.Max(PeakPrivateMemoryMb, PrivateMemoryMb);
            _memoryLabel.Text = $"RAM WS ≈ {EstimatedMemoryMb:0} MB · CPU ≈ {EstimatedCpuPercent:0.0}%"
                                + (string.IsNullOrEmpty(PerformanceStatusText) ? "" : " · " + PerformanceStatusText);
            // Above 500 MB the label turns salmon as a visual warning.
            _memoryLabel.ForeColor = EstimatedMemoryMb > 500
                ? Color.LightSalmon : Color.LightSteelBlue;
            NotifyChanged();
        }
        catch (Exception)
        {
            _memoryLabel.Text = "RAM/CPU: chưa đo được";
        }
    }

    private static string ReadGameLoginSource()
    {
        using var stream = typeof(SessionPane).Assembly.GetManifestResourceStream(
            "DravaLia.Scripts.GameLogin.js")
            ?? throw new InvalidOperationException("Thiếu bộ điền đăng nhập game.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    internal async Task ApplyGameLoginAsync(bool replaceInputs = false)
    {
        var coreWebView = _webView?.CoreWebView2;
        if (coreWebView is null || Page.IsDisposed || !AutoSaleScript.IsGameOrigin(coreWebView.Source))
        {
            return;
        }
        // A password is passed only when remembering is on. It falls back to the credential store
        // when the profile holds none.
        var password = Profile.RememberGameLogin ? Profile.GamePassword : "";
        if (Profile.RememberGameLogin && password.Length == 0)
        {
            password = GameCredentialStore.Load(Profile);
        }
        // Each call carries a higher revision than the one before.
        var revision = ++_gameLoginRevision;
        var optionsJson = JsonSerializer.Serialize(
            new
            {
                enabled = Profile.RememberGameLogin,
                autoConnect = Profile.AutoReconnect,
                username = Profile.GameUsername,
                password,
                revision,
                replaceInputs
            });
        // Runs only in the top frame on the exact game origin; elsewhere the script returns false
        // without configuring anything.
        var script = "(() => { if(window !== window.top || location.origin !== 'https://play.melririx.com') return false;\n" +
            GameLoginSource + "; return window.__ylGameLogin?.configure(" + optionsJson + ") === true; })()";
        try
        {
            // Filling the login is best effort. A 3 s timeout or a dead WebView2 is ignored, and
            // WaitAsync only stops waiting without cancelling the script.
            await coreWebView.ExecuteScriptAsync(script).WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or
            System.Runtime.InteropServices.COMException)
        {
        }
    }

    public async Task EditGameLoginAsync()
    {
        if (_remoteSession is not null)
        {
            SendWorkerCommand("game-login-dialog", false, true);
            return;
        }

        if (IsStarted)
        {
            ShowGame();
        }

        if (Profile.RememberGameLogin && Profile.GamePassword.Length == 0)
        {
            Profile.GamePassword = GameCredentialStore.Load(Profile);
        }
        using var dialog = new GameLoginDialog(Profile);
        if (dialog.ShowDialog(Page.FindForm()) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Runs before the username is overwritten. This drops the stored password when it is
            // cleared or when the account name changes.
            if (dialog.ClearSavedPassword ||
                !string.Equals(Profile.GameUsername, dialog.GameUsername, StringComparison.Ordinal))
            {
                GameCredentialStore.Delete(Profile);
            }
            Profile.GameUsername = dialog.GameUsername;
            Profile.GamePassword = dialog.GamePassword;
            Profile.RememberGameLogin = dialog.RememberGameLogin;
            Profile.AutoReconnect = dialog.AutoReconnect;
            Profile.AutoRestoreParty = dialog.AutoRestoreParty;
            // Always moves forward by at least one, and to at least the current tick count, even
            // if the clock steps back.
            Profile.GameLoginRevision = Math.Max(Profile.GameLoginRevision + 1L,
                DateTime.UtcNow.Ticks);
            ProfileStore.UpdateOne(Profile);
            ResetConnectionRetry();
            await ApplyGameLoginAsync(true);
            SetStatus(Profile.RememberGameLogin
                ? "Đã lưu đăng nhập riêng cho tab này"
                : "Đã tắt nhớ đăng nhập của tab này");
            if (Profile.AutoReconnect && IsStarted && !Connection.InWorld &&
                (LiveConnection.Error.Length > 0 || LiveConnection.Paused.Length > 0))
            {
                await RetryConnectionAsync();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            SetStatus("Chưa lưu được đăng nhập game · thử lưu lại");
        }
    }

    private static string ReadGiftCodeSource()
    {
        using var stream = typeof(SessionPane).Assembly.GetManifestResourceStream(
            "DravaLia.Scripts.GiftCodes.js")
            ?? throw new InvalidOperationException("Thiếu bộ nhập giftcode.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    internal async Task<GiftCodeReply> RedeemGiftCodeAsync(string code)
    {
        // Exactly one valid code per call. A list is rejected rather than partly redeemed.
        var parsed = GiftCodeListStore.Parse(code);
        if (!parsed.IsValid || parsed.Codes.Count != 1)
        {
            return new GiftCodeReply { Status = "rejected", Message = "Mỗi lượt cần đúng một giftcode hợp lệ." };
        }
        if (_redeemingGiftCode)
        {
            return new GiftCodeReply { Status = "busy", Message = "Acc đang nhập một giftcode khác." };
        }
        if (Page.IsDisposed || !IsStarted)
        {
            return new GiftCodeReply { Message = "Acc chưa mở game." };
        }
        // Set only after the cheap checks, and cleared in finally, so an early rejection never
        // leaves the pane marked busy. The remote path is covered too.
        _redeemingGiftCode = true;
        try
        {
            var remote = _remoteSession;
            if (remote is not null)
            {
                return await remote.RedeemGiftCodeAsync(parsed.Codes[0]);
            }
            var coreWebView = _webView?.CoreWebView2;
            if (coreWebView is null || !AutoSaleScript.IsGameOrigin(coreWebView.Source))
            {
                return new GiftCodeReply { Message = "Chờ đúng trang play.melririx.com." };
            }
            if (_npcTripActive || _backgroundRecoveryActive)
            {
                return new GiftCodeReply
                {
                    Status = "busy",
                    Message = "Acc đang đi NPC hoặc nối lại game. Hãy chờ xong rồi nhập mã."
                };
            }
            // A fresh id per call lets the result poll read back only the answer for this begin
            // call.
            var id = Guid.NewGuid().ToString("N");
            var epoch = _startEpoch;
            var guard = "window===window.top && location.origin==='https://play.melririx.com'";
            var beginScript = "(() => { if (!(" + guard + ")) return null; " + GiftCodeSource +
                "; return window.__ylGiftCodes.begin(" + JsonSerializer.Serialize(id) + "," +
                JsonSerializer.Serialize(parsed.Codes[0]) + "); })()";
            var watch = Stopwatch.StartNew();
            var raw = await coreWebView.ExecuteScriptAsync(beginScript).WaitAsync(TimeSpan.FromSeconds(3));
            // Polls every 250 ms until the page reports a status other than "pending". Each script
            // call is capped at 3 s and the whole loop gives up after 18 s, so a redemption
            // returns within roughly 18 to 21 s.
            while (true)
            {
                // A stop or restart bumps _startEpoch, and a replaced WebView2 or navigation away
                // from the game also ends the loop. The result is then "unknown", because the code
                // may already have been submitted.
                if (Page.IsDisposed || epoch != _startEpoch || coreWebView != _webView?.CoreWebView2 ||
                    !AutoSaleScript.IsGameOrigin(coreWebView.Source))
                {
                    return UnknownGiftCodeResult();
                }
                // If the guard fails, the script returns null. That deserializes to null and is
                // treated as an unknown outcome.
                var current = JsonSerializer.Deserialize<GiftCodeReply>(raw, GiftCodeJsonOptions);
                if (current is null)
                {
                    return UnknownGiftCodeResult();
                }
                if (current.Status != "pending")
                {
                    return NormalizeGiftCodeReply(current);
                }
                if (watch.Elapsed >= TimeSpan.FromSeconds(18))
                {
                    return UnknownGiftCodeResult();
                }
                await Task.Delay(250);
                raw = await coreWebView.ExecuteScriptAsync("(() => { if (!(" + guard +
                    ")) return null; return window.__ylGiftCodes?.result(" + JsonSerializer.Serialize(id) +
                    ") || null; })()").WaitAsync(TimeSpan.FromSeconds(3));
            }
        }
        catch (Exception ex) when (ex is TimeoutException or JsonException or InvalidOperationException or
            System.Runtime.InteropServices.COMException or IOException)
        {
            return UnknownGiftCodeResult();
        }
        finally
        {
            _redeemingGiftCode = false;
        }
    }

    internal static GiftCodeReply UnknownGiftCodeResult()
    {
        // Sent is true because by the time this is returned the code may have reached the game.
        // Callers should not retry blindly.
        return new GiftCodeReply
        {
            Status = "unknown",
            Sent = true,
            Message = "Chưa xác định kết quả. Kiểm tra lịch sử giftcode trong game trước khi thử lại."
        };
    }

    internal static GiftCodeReply NormalizeGiftCodeReply(GiftCodeReply result)
    {
        // Only final statuses pass. "pending" or anything else unexpected from the page becomes
        // "unknown".
        if (result.Status is not ("success" or "rejected" or "unavailable" or "busy" or "unknown"))
        {
            return UnknownGiftCodeResult();
        }
        // Page text is shown in the UI, so control characters are stripped and the length is
        // capped at 300 characters.
        result.Message = new string((result.Message ?? "")
            .Where(c => !char.IsControl(c))
            .Take(300)
            .ToArray());
        if (result.Message.Length == 0)
        {
            result.Message = "Chưa có thông tin kết quả.";
        }
        return result;
    }

    public DateTime ExitIpCheckedUtc { get; private set; }

    /// <summary>
    /// Hides the exit IP wherever the status is displayed.
    /// </summary>
    public string MaskedExitIpStatus => string.IsNullOrEmpty(ExitIp)
        ? ExitIpStatus
        : ExitIpStatus.Replace(ExitIp, "***.***.***.***", StringComparison.Ordinal);

    internal Func<SessionPane, string, string>? ReserveExitIp { get; set; }

    internal Action<SessionPane>? ReleaseExitIp { get; set; }

    internal Func<SessionPane, string>? ValidateProxyBinding { get; set; }

    internal Action<CoreWebView2>? ConfigureIpProbe { get; set; }

    internal void ResetExitIp()
    {
        ExitIp = "";
        ExitIpCheckedUtc = DateTime.MinValue;
        ExitIpStatus = "IP: chưa kiểm tra";
        NotifyChanged();
    }

    private void OnProxyAuthentication(object? sender, CoreWebView2BasicAuthenticationRequestedEventArgs e)
    {
        // Credentials are given only to an HTTP proxy challenge from the configured host and port.
        // Any other challenge is left unanswered.
        if (Profile.ProxyMode != "http" || string.IsNullOrWhiteSpace(Profile.ProxyUser) ||
            !Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) ||
            !uri.Host.Equals(Profile.ProxyHost, StringComparison.OrdinalIgnoreCase) ||
            uri.Port != Profile.ProxyPort)
        {
            return;
        }
        e.Response.UserName = Profile.ProxyUser;
        e.Response.Password = Profile.ProxyPassword;
    }
}
