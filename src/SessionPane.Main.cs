using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Configuration;
using System.Reflection;
using System.Text.Json;

namespace DravaLia;

/// <summary>
/// The pane's own part: its page and window, the start of the browser (in a worker or a personal
/// window) or of a worker process (in the main window), and the bridge between the two.
/// </summary>
public sealed partial class SessionPane
{
    private const string GameUrl = "https://play.melririx.com/";
    private static readonly Color Bg = StudioTheme.Background;
    private static readonly JsonSerializerOptions GiftCodeJsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static string? _gameLoginSource, _giftCodeSource, _connectionSource;
    // Read on first use: a missing resource then fails only the job that needs it.
    private static string GameLoginSource => _gameLoginSource ??= ReadGameLoginSource();
    private static string GiftCodeSource => _giftCodeSource ??= ReadGiftCodeSource();
    private static string ConnectionSource => _connectionSource ??= ReadScript("Connection.js");

    private ConnectionJournal? _connectionJournal;
    private WebView2? _webView;
    private CoreWebView2Environment? _environment;
    private RemoteSession? _remoteSession;
    private BrowserCpuLimiter? _cpuLimiter;
    private Socks5HttpBridge? _socksBridge;
    private Form? _window;
    private CancellationTokenSource? _ipProbeCancellation;
    private readonly Control _placeholder;
    private readonly Label _memoryLabel;
    private bool _connectionEnabled, _connectionNavigationFailed, _connectionRetrying, _starting, _userHidden,
        _backgroundRecoveryActive, _npcTripActive, _redeemingGiftCode, _memoryLowApplied, _hasCpuSample, _windowCloaked;
    private int _connectionLoginAttempts, _connectionReloadAttempts, _connectionStageAttempts,
        _connectionAssetBlockedStatus, _startEpoch, _gameLoginRevision;
    private long _connectionLoginRevision;
    private DateTime _connectionNextReloadUtc, _connectionModuleSinceUtc, _connectionWorldSinceUtc,
        _partyNextActionUtc, _connectionNextActionUtc, _previousCpuAt, _lastProbeUtc;
    private string _connectionBlocked = "", _lastProbe = "chưa kiểm tra";
    private string? _connectionLastNotice, _connectionCheckpointJson, _workerError;
    private readonly Dictionary<int, double> _previousProcessCpu = new();
    private readonly HashSet<string> _partyInvites = new();

    public SessionPane(AccountProfile profile)
    {
        Profile = profile;
        Page = new Panel { Dock = DockStyle.Fill, BackColor = Bg, ForeColor = StudioTheme.Text, Text = profile.Label };
        // The welcome artwork stands where the game will be until the session opens.
        _placeholder = new WelcomeArtwork { Dock = DockStyle.Fill, BackColor = Bg };
        _memoryLabel = StudioTheme.Label("RAM WebView2: —", 9, false, Color.LightSteelBlue);
        _memoryLabel.Dock = DockStyle.Bottom;
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = StudioTheme.Surface, Padding = new(4) };
        void Add(string text, EventHandler action, int width) => actions.Controls.Add(StudioTheme.Button(text, action, width));
        Add("Hiện", async (_, _) => await StartOrShowAsync(), 70);
        Add("Chạy nền", (_, _) => HideGame(), 90);
        Add("Nạp lại", (_, _) => Reload(), 80);
        Add("Sửa tải / nối lại", async (_, _) => await RetryConnectionAsync(), 140);
        Add("Đăng nhập game…", async (_, _) => await EditGameLoginAsync(), 140);
        Add("Nhật ký kết nối", (_, _) => ShowConnectionHistory(), 130);
        Add("Kiểm tra nền", async (_, _) => await CheckPageVisibilityAsync(), 110);
        Add("Check IP", async (_, _) => await CheckExitIpAsync(), 90);
        Add("Proxy…", (_, _) => ConfigureRequested?.Invoke(), 80);
        Add("CPU nền…", (_, _) => EditBackgroundCpuLimit(), 95);
        Add("Nền nhẹ 3D", (_, _) => SetBackgroundCpuSaver(!Profile.BackgroundCpuSaver, true), 100);
        Add("Giữ nhịp Auto", (_, _) => SetBackgroundAutoPriority(!Profile.BackgroundAutoPriority, true), 115);
        Add("RAM thấp", (_, _) => ToggleLowMemory(), 90);
        Add("RAM 170 MB", (_, _) => SetRam170(!Profile.ExperimentalRam170), 110);
        Add("Bán đồ…", async (_, _) => await EditAutoSaleAsync(), 85);
        Add("Auto bán bật/tắt", (_, _) => SetWorkerSaleToggle(!Profile.AutoSellEquipment), 135);
        Add("Tiếp tế NPC…", async (_, _) => await EditSupplyAsync(), 115);
        Add("Kế hoạch tiếp tế", (_, _) => MessageBox.Show(Page.FindForm(),
            NpcSupplyPlanner.Explain(Profile.Supply, null, null), "Kế hoạch tiếp tế · " + Profile.Label), 135);
        Add("Đi NPC ngay", async (_, _) => await RequestNpcTripAsync(), 105);
        Add("Giao dịch nhanh…", async (_, _) => await ShowQuickTradeAsync(), 135);
        Add("Mốc farm…", (_, _) => RecordFarmCheckpoint(), 95);
        Add("So sánh farm", (_, _) => ShowFarmComparison(), 110);
        Add("Đóng", (_, _) => StopWithConfirmation(), 70);
        Page.Controls.Add(_placeholder);
        Page.Controls.Add(_memoryLabel);
        Page.Controls.Add(actions);
        Page.Click += (_, _) => Selected?.Invoke();
        Ram170Status = Profile.ExperimentalRam170 ? "RAM170: chờ chạy nền" : "";
        SaleStatusText = Profile.AutoSellEquipment ? "Auto bán: Đã bật · chờ mở game" : "Auto bán: Tắt";
        ExitIpStatus = "IP: chưa kiểm tra";
    }

    public event Action? Selected;
    public event Action? ConfigureRequested;
    internal ConnectionInfo Connection { get; private set; } = new();
    internal RecoveryCheckpoint LastRecovery { get; private set; } = new();
    internal ConnectionSnapshot LiveConnection { get; private set; } = new();
    // The card reads the party line from Connection, so both names hold one value.
    public string LastPartyStatus { get => Connection.PartyStatus; private set => Connection.PartyStatus = value; }
    public string CpuLimitStatus { get; private set; } = "";
    public string PerformanceStatusText { get; private set; } = "";
    public string Ram170Status { get; private set; } = "";
    public string StatusText { get; private set; } = "";
    public string SaleStatusText { get; private set; } = "";
    public string BackgroundRecoveryStatus { get; private set; } = "";
    public string ExitIp { get; private set; } = "";
    public string ExitIpStatus { get; private set; } = "";
    public uint RemoteCpuGroupCount { get; private set; }
    public int VisibilityRequestEpoch { get; private set; }
    public Dictionary<int, long> WorkingSetSamples { get; } = new();

    internal static string ConnectionFile(AccountProfile profile) =>
        Path.Combine(ProfileStore.Root, "diagnostics", "connections", profile.Id + ".json");

    private static string ReadScript(string name)
    {
        using var stream = typeof(SessionPane).Assembly.GetManifestResourceStream("DravaLia.Scripts." + name)
            ?? throw new InvalidOperationException("Thiếu mã trang " + name + ".");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private void SetStatus(string text)
    {
        StatusText = text;
        NotifyChanged();
    }

    private void NotifyChanged()
    {
        if (Page.IsDisposed) return;
        if (_window != null && !_window.IsDisposed)
            _window.Text = ProfileInfo + (StatusText.Length > 0 ? " · " + StatusText : "");
        Changed?.Invoke();
    }

    public async Task StartOrShowAsync()
    {
        if (IsStarted || IsStarting)
        {
            ShowGame();
            return;
        }
        Selected?.Invoke();
        if (ValidateProxyBinding?.Invoke(this) is { } invalid)
        {
            SetStatus(invalid);
            MessageBox.Show(Page.FindForm(), invalid, "Proxy tài khoản", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _starting = true;
        _startEpoch++;
        SetStatus("Đang mở phiên…");
        try
        {
            if (!IsDedicatedWorker)
            {
                // The main window runs each account in a worker process: this same program, or the
                // entry program that hosts it.
                _workerError = null;
                _remoteSession = new RemoteSession(OnWorkerMessage, Assembly.GetEntryAssembly()?.Location);
                await _remoteSession.ConnectAsync(Profile);
                SetStatus("Đã mở phiên riêng · đang tải game");
                // The start ends with the worker's first report after its own start, or its end.
                for (int i = 0; i < 600 && _remoteSession is { Starting: true }; i++) await Task.Delay(200);
                return;
            }
            var arguments = "";
            if (Profile.ProxyMode is "http" or "socks5")
            {
                // Chromium talks to the loopback bridge, which holds the proxy login in-process.
                _socksBridge = new Socks5HttpBridge(Profile);
                arguments = "--proxy-server=http://127.0.0.1:" + _socksBridge.LocalPort;
            }
            var core = await CreateBrowserAsync(ProfileStore.GetBrowserDataFolder(Profile), arguments);
            core.NavigationStarting += (_, e) =>
            {
                if (PauseBlockedModuleNavigation(e.Uri)) { e.Cancel = true; return; }
                OnConnectionNavigationStarting();
            };
            core.NavigationCompleted += async (_, e) =>
            {
                OnConnectionNavigationCompleted(e.IsSuccess);
                await ApplyGameLoginAsync();
                await ApplyAutoSaleAsync();
            };
            core.WebResourceResponseReceived += OnConnectionAssetResponse;
            core.BasicAuthenticationRequested += OnProxyAuthentication;
            core.WebMessageReceived += OnWebMessageReceived;
            await core.AddScriptToExecuteOnDocumentCreatedAsync(ConnectionSource);
            ConfigureIpProbe?.Invoke(core);
            _placeholder.Visible = false;
            // The exit IP is checked through the browser and its proxy before the game loads.
            // A proxy that does not answer fails the start here, with the check's message.
            await CheckExitIpAsync(false);
            if (ExitIp.Length == 0) throw new InvalidOperationException(ExitIpStatus);
            InitializeConnection();
            core.Navigate(GameUrl);
            SetStatus("Đang tải game");
        }
        catch (Exception ex)
        {
            _starting = false;
            StopSilently();
            SetStatus("Chưa mở được phiên: " + ex.Message);
            if (IsDedicatedWorker) throw;
        }
        finally
        {
            _starting = false;
            NotifyChanged();
        }
    }

    /// <summary>The environment and WebView steps shared by the game start and the CPU fixture.</summary>
    private async Task<CoreWebView2> CreateBrowserAsync(string dataFolder, string arguments)
    {
        _environment = await CoreWebView2Environment.CreateAsync(null, dataFolder,
            new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = arguments });
        _webView = new WebView2 { Dock = DockStyle.Fill };
        Page.Controls.Add(_webView);
        _webView.BringToFront();
        await _webView.EnsureCoreWebView2Async(_environment);
        return _webView.CoreWebView2!;
    }

    public void ShowGame()
    {
        VisibilityRequestEpoch++;
        if (_remoteSession != null)
        {
            SendWorkerCommand("show", true, true);
            return;
        }
        if (!IsStarted) return;
        _userHidden = false;
        try { SetAccountCloak(false); } catch { }
        if (_window != null)
        {
            _window.Show();
            if (_window.WindowState == FormWindowState.Minimized) _window.WindowState = FormWindowState.Normal;
            _window.Activate();
        }
        ApplyCpuLimit();
        ApplyMemoryTarget(UseLowMemoryInBackground);
        ApplyRam170();
        SetStatus("Đang hiện game");
    }

    public void HideGame()
    {
        VisibilityRequestEpoch++;
        if (_remoteSession != null)
        {
            SendWorkerCommand("hide", true, true);
            return;
        }
        if (!IsStarted) return;
        _userHidden = true;
        // The window is cloaked, not closed, so the page keeps running in the background.
        try { SetAccountCloak(true); } catch { }
        ApplyCpuLimit();
        ApplyMemoryTarget(UseLowMemoryInBackground);
        ApplyRam170();
        SetStatus(CpuLimitStatus.Length > 0 ? "Đang chạy nền · " + CpuLimitStatus : "Đang chạy nền");
    }

    public Form EnsureAccountWindow()
    {
        if (_window != null && !_window.IsDisposed) return _window;
        _window = new Form
        {
            Text = ProfileInfo, ClientSize = new(1280, 800), BackColor = Bg,
            ForeColor = StudioTheme.Text, Font = new("Segoe UI", 9), StartPosition = FormStartPosition.CenterScreen
        };
        _window.Controls.Add(Page);
        // A user's close keeps the session: the main process only hides the window, a worker or a
        // personal window runs on in the background as "Chạy nền" does. Other closes still close.
        _window.FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            if (IsDedicatedWorker) HideGame(); else _window.Hide();
        };
        return _window;
    }

    public void ShowAccountWindow()
    {
        var window = EnsureAccountWindow();
        window.Show();
        if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
        window.Activate();
    }

    public void DisposeAccountWindow()
    {
        var window = _window;
        _window = null;
        if (window == null) return;
        window.Controls.Remove(Page);
        window.Dispose();
    }

    public void RefreshProfileDetails()
    {
        Page.Text = Profile.Label;
        NotifyChanged();
    }

    private void SendWorkerCommand(string kind, bool value, bool persist)
    {
        var remote = _remoteSession;
        if (remote == null) return;
        _ = SendSafelyAsync(remote, new WorkerMessage { Kind = kind, Value = value, Persist = persist });
    }

    private async Task SendSafelyAsync(RemoteSession remote, WorkerMessage message)
    {
        try { await remote.SendAsync(message); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            SetStatus("Phiên riêng không nhận lệnh: " + ex.GetType().Name);
        }
    }

    private void OnWorkerMessage(WorkerMessage message)
    {
        var remote = _remoteSession;
        if (remote == null) return;
        switch (message.Kind)
        {
            case "ready": SetStatus("Phiên riêng đã sẵn sàng · đang mở game"); break;
            case "configure": ConfigureRequested?.Invoke(); break;
            case "error": SetStatus(_workerError = message.Error); break;
            case "ended":
                // The worker's last error, such as a failed start, stays on the card.
                var error = _workerError;
                StopSilently();
                SetStatus(error ?? "Phiên riêng đã kết thúc");
                break;
            case "state" when message.State is { } state:
                ApplyWorkerState(remote, state);
                break;
        }
    }

    private void ApplyWorkerState(RemoteSession remote, WorkerState state)
    {
        remote.Running = state.Running;
        remote.Starting = state.Starting;
        remote.Hidden = state.Hidden;
        remote.BrowserPid = state.BrowserPid;
        EstimatedCpuPercent = state.Cpu;
        CpuEstimateReady = state.CpuReady;
        EstimatedMemoryMb = state.Memory;
        PrivateMemoryMb = state.PrivateMemory;
        PeakMemoryMb = Math.Max(PeakMemoryMb, EstimatedMemoryMb);
        PeakPrivateMemoryMb = Math.Max(PeakPrivateMemoryMb, PrivateMemoryMb);
        AppliedCpuLimitPercent = state.AppliedCpu;
        RemoteCpuGroupCount = state.JobProcesses;
        if (state.ExitIp.Length > 0 && state.ExitIp != ExitIp)
        {
            // The registry of exit IPs lives in the main window, so the reservation is made here.
            var conflict = ReserveExitIp?.Invoke(this, state.ExitIp);
            ExitIpStatus = conflict is null ? state.IpStatus : $"IP {state.ExitIp} trùng với {conflict}";
        }
        else if (state.ExitIp.Length == 0 || !ExitIpStatus.Contains(" trùng với ")) ExitIpStatus = state.IpStatus;
        ExitIp = state.ExitIp;
        ExitIpCheckedUtc = state.IpChecked;
        _memoryLowApplied = state.MemoryLow;
        CpuLimitStatus = state.CpuStatus;
        Ram170Status = state.Ram170Status;
        PerformanceStatusText = state.RenderStatus;
        SaleStatusText = state.SaleStatus;
        _lastProbeUtc = state.LastProbeUtc;
        _lastProbe = state.LastProbe;
        LastRecovery = state.LastRecovery;
        BackgroundRecoveryStatus = state.BackgroundRecoveryStatus;
        _backgroundRecoveryActive = state.BackgroundRecoveryActive;
        _windowCloaked = state.OnlineWindowCloaked;
        Connection = state.Connection;
        LiveConnection = state.LiveConnection;
        WorkingSetSamples.Clear();
        foreach (var pair in state.WorkingSets) WorkingSetSamples[pair.Key] = pair.Value;
        CopyWorkerSettings(state.Settings);
        _memoryLabel.Text = $"RAM WS ≈ {EstimatedMemoryMb:0} MB · CPU ≈ {EstimatedCpuPercent:0.0}% · PID {state.BrowserPid}";
        if (state.Status.Length > 0) StatusText = state.Status;
        NotifyChanged();
    }

    /// <summary>
    /// Dialogs opened in the worker save the options there; the main window takes them over so its
    /// next save keeps them. Identity and proxy fields stay the main window's.
    /// </summary>
    private void CopyWorkerSettings(AccountProfile settings)
    {
        if (settings.Id != Profile.Id) return;
        Profile.GameUsername = settings.GameUsername;
        Profile.RememberGameLogin = settings.RememberGameLogin;
        Profile.AutoReconnect = settings.AutoReconnect;
        Profile.AutoRestoreParty = settings.AutoRestoreParty;
        Profile.GameLoginRevision = settings.GameLoginRevision;
        Profile.BackgroundCpuPercent = settings.BackgroundCpuPercent;
        Profile.BackgroundFpsBoost = settings.BackgroundFpsBoost;
        Profile.NativeBackgroundMode = settings.NativeBackgroundMode;
        Profile.BackgroundAutoPriority = settings.BackgroundAutoPriority;
        Profile.BackgroundSkipScreenDraws = settings.BackgroundSkipScreenDraws;
        Profile.BackgroundCpuSaver = settings.BackgroundCpuSaver;
        Profile.LowMemoryWhenHidden = settings.LowMemoryWhenHidden;
        Profile.ExperimentalRam170 = settings.ExperimentalRam170;
        Profile.AutoSellEquipment = settings.AutoSellEquipment;
        Profile.SellProtectedEquipment = settings.SellProtectedEquipment;
        Profile.SaleEcoMode = settings.SaleEcoMode;
        Profile.AutoFindSaleNpc = settings.AutoFindSaleNpc;
        Profile.SaleNpcFreeSlots = settings.SaleNpcFreeSlots;
        Profile.Supply = settings.Supply ?? Profile.Supply;
        Profile.QuickTrade = settings.QuickTrade ?? Profile.QuickTrade;
    }

    internal WorkerState BuildWorkerState() => new()
    {
        Running = IsStarted,
        Starting = IsStarting,
        Hidden = IsHidden,
        BrowserPid = BrowserProcessId,
        HostPid = Environment.ProcessId,
        Cpu = EstimatedCpuPercent,
        CpuReady = CpuEstimateReady,
        Memory = EstimatedMemoryMb,
        PrivateMemory = PrivateMemoryMb,
        AppliedCpu = AppliedCpuLimitPercent,
        JobProcesses = CpuGroupProcessCount,
        IpChecked = ExitIpCheckedUtc,
        ExitIp = ExitIp,
        IpStatus = ExitIpStatus,
        MemoryLow = _memoryLowApplied,
        CpuStatus = CpuLimitStatus,
        Ram170Status = Ram170Status,
        RenderStatus = PerformanceStatusText,
        Status = StatusText,
        SaleStatus = SaleStatusText,
        LastProbeUtc = _lastProbeUtc,
        LastProbe = _lastProbe,
        LastRecovery = LastRecovery,
        BackgroundRecoveryStatus = BackgroundRecoveryStatus,
        OnlineWindowCloaked = _windowCloaked,
        BackgroundRecoveryActive = _backgroundRecoveryActive,
        FixturePulse = _fixturePulse,
        Connection = Connection,
        LiveConnection = LiveConnection,
        WorkingSets = new(WorkingSetSamples),
        Settings = Profile
    };

    public async Task CheckExitIpAsync(bool persist = true)
    {
        if (_remoteSession != null)
        {
            // The worker checks through its own browser; its next state report carries the answer.
            var asked = ExitIpCheckedUtc;
            SendWorkerCommand("ip", persist, true);
            for (int i = 0; i < 100 && _remoteSession != null && ExitIpCheckedUtc == asked; i++)
                await Task.Delay(200);
            return;
        }
        if (_webView?.CoreWebView2 is not { } core)
        {
            ExitIpStatus = "IP: chưa mở phiên";
            NotifyChanged();
            return;
        }
        var echo = ConfigurationManager.AppSettings["ExitIpEchoUrl"];
        if (string.IsNullOrWhiteSpace(echo))
        {
            ExitIpStatus = "IP: chưa cấu hình địa chỉ kiểm tra";
            NotifyChanged();
            return;
        }
        _ipProbeCancellation?.Cancel();
        var cancel = _ipProbeCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        ExitIpStatus = "IP: đang kiểm tra…";
        NotifyChanged();
        try
        {
            // fetch runs inside the page, so the answer comes through the browser's own proxy.
            var reply = await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new
            {
                expression = "fetch(" + JsonSerializer.Serialize(echo) + ",{cache:'no-store'}).then(r=>r.text())",
                awaitPromise = true,
                returnByValue = true
            })).WaitAsync(cancel.Token);
            using var document = JsonDocument.Parse(reply);
            var root = document.RootElement;
            if (root.TryGetProperty("exceptionDetails", out _) || !root.GetProperty("result").TryGetProperty("value", out var value))
                throw new InvalidOperationException("Không đọc được IP qua proxy.");
            var ip = ExitIpRegistry.Normalize(value.GetString() ?? "");
            var conflict = ReserveExitIp?.Invoke(this, ip);
            ExitIp = ip;
            ExitIpCheckedUtc = DateTime.UtcNow;
            ExitIpStatus = conflict is null ? $"IP: {ip} · {DateTime.Now:HH:mm:ss}" : $"IP {ip} trùng với {conflict}";
            if (persist) ConnectionNotice("ip", ExitIpStatus);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException or FormatException or
            InvalidOperationException or JsonException or KeyNotFoundException or System.Runtime.InteropServices.COMException)
        {
            if (cancel.IsCancellationRequested && _ipProbeCancellation != cancel) return;
            ExitIpCheckedUtc = DateTime.UtcNow;
            ExitIpStatus = "IP: lỗi kiểm tra (" + (ex is FormatException or InvalidOperationException ? ex.Message : ex.GetType().Name) + ")";
        }
        NotifyChanged();
    }
}

internal readonly record struct ResourceSample(long WorkingSet, long PrivateBytes, double CpuMs);
