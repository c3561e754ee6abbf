/*
 * Runs one account session in a separate process and connects it to the parent over a named pipe.
 * Both sides exchange newline-delimited JSON `WorkerMessage` objects. `RemoteSession` creates a
 * current-user pipe with a random name, starts this executable with `--session-worker` and that
 * name, and must finish `ConnectAsync` before any queued send is written. `SessionWorker.Run`
 * checks the name, reads one init message, and hosts a `SessionPane` in a WinForms message loop. A
 * background task reads commands and marshals them onto the UI thread, while a two-second timer
 * reports state back. On both sides, a semaphore serializes writes, show/hide requests collapse to
 * the newest one, and gift code replies are matched to requests by `RequestId`.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DravaLia;

/// <summary>
/// Single envelope for every message in both directions. `Kind` selects the meaning, and only the
/// fields that kind uses are filled. String members default to "", so a field missing from the JSON
/// reads as empty, not null.
/// </summary>
internal sealed class WorkerMessage
{
    public string Kind { get; set; } = "";
    public bool Value { get; set; }
    /// <summary>
    /// Defaults to true, so a command without this field asks for the change to be saved. The
    /// worker still passes `Persist &amp;&amp; !fixture`.
    /// </summary>
    public bool Persist { get; set; } = true;
    /// <summary>
    /// Carries the proxy password only in the init message. The worker moves it into
    /// `Profile.ProxyPassword` and blanks this copy.
    /// </summary>
    public string Password { get; set; } = "";
    public string GamePassword { get; set; } = "";
    public string Error { get; set; } = "";
    public AccountProfile? Profile { get; set; }
    public WorkerState? State { get; set; }
    /// <summary>
    /// A 32-hex Guid in "N" form that pairs a `giftcode-redeem` request with its `giftcode-result`
    /// reply.
    /// </summary>
    public string RequestId { get; set; } = "";
    public string GiftCode { get; set; } = "";
    public GiftCodeReply? GiftCodeResult { get; set; }
    public PartyRestorePeer? PartyPeer { get; set; }
}

/// <summary>
/// Snapshot the worker builds with `pane.BuildWorkerState()` and sends in every "state" message.
/// </summary>
internal sealed class WorkerState
{
    public bool Running { get; set; }
    public bool Starting { get; set; }
    public bool Hidden { get; set; }
    public uint BrowserPid { get; set; }
    public int HostPid { get; set; }
    public double Cpu { get; set; }
    public bool CpuReady { get; set; }
    public double Memory { get; set; }
    public double PrivateMemory { get; set; }
    public int AppliedCpu { get; set; }
    public uint JobProcesses { get; set; }
    public DateTime IpChecked { get; set; }
    public string ExitIp { get; set; } = "";
    public string IpStatus { get; set; } = "";
    public bool MemoryLow { get; set; }
    public string CpuStatus { get; set; } = "";
    public string Ram170Status { get; set; } = "";
    public string RenderStatus { get; set; } = "";
    public string Status { get; set; } = "";
    public string SaleStatus { get; set; } = "";
    public DateTime LastProbeUtc { get; set; }
    public string LastProbe { get; set; } = "";
    public RecoveryCheckpoint LastRecovery { get; set; } = new();
    public string BackgroundRecoveryStatus { get; set; } = "";
    public bool OnlineWindowCloaked { get; set; }
    public bool BackgroundRecoveryActive { get; set; }
    public long FixturePulse { get; set; }
    public ConnectionInfo Connection { get; set; } = new();
    public ConnectionSnapshot LiveConnection { get; set; } = new();
    public Dictionary<int, long> WorkingSets { get; set; } = new();
    public AccountProfile Settings { get; set; } = new();
}

internal static class SessionWorker
{
    /// <summary>
    /// Blocks until the session's message loop ends. When `licenseIsCurrent` is null,
    /// `licenseIsCurrent?.Invoke() == false` is false, so the license check never stops the
    /// session.
    /// </summary>
    internal static void Run(string pipeName, Func<bool>? licenseIsCurrent = null)
    {
        // Accepts only the name format RemoteSession builds ("MelriRix.session." plus a lowercase
        // 32-hex Guid in "N" form). Any other name makes the worker exit without connecting.
        if (!Regex.IsMatch(pipeName,
                "^MelriRix[.]session[.][a-f0-9]{32}$"))
        {
            return;
        }

        // Waits at most 15000 ms for the parent's server pipe. Any failure ends the worker
        // silently.
        using var pipe = new NamedPipeClientStream(".", pipeName,
            PipeDirection.InOut, PipeOptions.Asynchronous);
        try { pipe.Connect(15000); } catch { return; }
        // Both reader and writer use `leaveOpen: true` and UTF-8 without a BOM. Disposing them
        // leaves the pipe open, and the first line parses as plain JSON.
        using var reader = new StreamReader(pipe, new UTF8Encoding(false),
            false, 4096, true);
        // Not in a using block. It is disposed in the final cleanup with `IOException` swallowed,
        // because the pipe may already be broken by then.
        var writer = new StreamWriter(pipe, new UTF8Encoding(false),
            4096, true) { AutoFlush = true };
        // The timer, command handlers and configure events can all write. Serializing them keeps
        // each JSON line whole.
        using var writeLock = new SemaphoreSlim(1);
        async Task WriteAsync(WorkerMessage message)
        {
            await writeLock.WaitAsync();
            try
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(message));
            }
            finally
            {
                writeLock.Release();
            }
        }
        // true: report state afterwards; false: end the session;
        // null: nothing further to do.
        async Task<bool?> ApplyAsync(SessionPane target, WorkerMessage command,
                                     bool fixture)
        {
            // An unrecognized `Kind` falls through to `return true`, so it still triggers a state
            // report. In fixture mode, "start" returns null, and network or dialog commands break
            // and report state without acting.
            switch (command.Kind)
            {
                case "start":
                    if (fixture) return null;
                    await target.StartOrShowAsync(); break;
                case "show": target.ShowGame(); break;
                case "hide": target.HideGame(); break;
                case "stop": return false;
                case "ram":
                    // Example: with `Persist=true` in fixture mode, `true && !true` passes false,
                    // so the RAM setting changes without being saved.
                    target.SetLowMemory(command.Value, command.Persist && !fixture); break;
                case "ram170":
                    target.SetRam170(command.Value, command.Persist && !fixture); break;
                case "game-login-dialog":
                    if (fixture) break;
                    await target.EditGameLoginAsync(); break;
                case "connection-retry":
                    if (fixture) break;
                    await target.RetryConnectionAsync(); break;
                case "connection-history":
                    if (fixture) break;
                    target.ShowConnectionHistory(); break;
                case "party-restore":
                    if (fixture || command.PartyPeer is null) break;
                    await target.InviteRememberedPartyAsync(
                        command.PartyPeer); break;
                case "giftcode-redeem":
                    // A malformed `RequestId` or an over-long code returns null and no reply is
                    // written. The parent's `RedeemGiftCodeAsync` then waits out its 25-second
                    // timeout and returns an unknown result.
                    if (!Guid.TryParseExact(command.RequestId, "N",
                            out _) ||
                        command.GiftCode.Length > GiftCodeListStore.MaxLength)
                    {
                        return null;
                    }
                    // The redemption is awaited inside the initializer, so the result line is
                    // written only after it finishes. Then `return true` also sends state.
                    await WriteAsync(new WorkerMessage
                    {
                        Kind = "giftcode-result",
                        RequestId = command.RequestId,
                        GiftCodeResult =
                            await target.RedeemGiftCodeAsync(
                                command.GiftCode)
                    });
                    break;
                case "saver":
                    target.SetBackgroundCpuSaver(
                        command.Value, command.Persist && !fixture); break;
                case "auto-priority":
                    target.SetBackgroundAutoPriority(
                        command.Value, command.Persist && !fixture); break;
                case "cpu-dialog": target.EditBackgroundCpuLimit(); break;
                case "sale-dialog":
                    await target.EditAutoSaleAsync(); break;
                case "supply-dialog":
                    if (fixture) break;
                    await target.EditSupplyAsync(); break;
                case "quick-trade-dialog":
                    if (fixture) break;
                    await target.ShowQuickTradeAsync(); break;
                case "sale-toggle":
                    target.SetWorkerSaleToggle(command.Value); break;
                case "npc-now":
                    await target.RequestNpcTripAsync(); break;
                case "check":
                    await target.CheckPageVisibilityAsync(); break;
                case "probe": await target.ProbeBackgroundAsync(); break;
                case "ip": await target.CheckExitIpAsync(command.Value); break;
                case "reload": target.Reload(); break;
            }
            return true;
        }
        // The first line must be the init message. Null means the parent closed the pipe before
        // sending it.
        string? first = reader.ReadLine();
        if (first is null) return;
        var init = JsonSerializer.Deserialize<WorkerMessage>(first);
        if (init?.Profile is null) return;
        // Fixture mode needs both the "fixture-init" kind and an id matching `cpu-fixture-` plus
        // 32 hex digits. A fixture-init with any other id is rejected on the next line.
        bool fixture = init.Kind == "fixture-init" &&
            Regex.IsMatch(init.Profile.Id ?? "", "^cpu-fixture-[a-f0-9]{32}$");
        if (init.Kind != "init" && !fixture) return;
        // Real sessions need a profile id that parses as an "N"-form Guid.
        if (!fixture && !Guid.TryParseExact(init.Profile.Id, "N", out _)) return;
        // Moves the secrets from the message fields into the profile, then blanks the message
        // copies.
        init.Profile.ProxyPassword = init.Password; init.Password = "";
        init.Profile.GamePassword = init.GamePassword;
        // The stored credential is loaded only when the profile remembers the login and the parent
        // sent no game password.
        if (!fixture && init.Profile.RememberGameLogin &&
            init.Profile.GamePassword.Length == 0)
        {
            init.Profile.GamePassword =
                GameCredentialStore.Load(init.Profile);
        }
        init.GamePassword = "";
        BrowserCpuLimiter budget;
        // If the CPU group cannot be created, the error is reported synchronously and the worker
        // exits before any window exists.
        try { budget = BrowserCpuLimiter.ForDedicatedWorker(); }
        catch (Exception ex)
        {
            WriteAsync(new WorkerMessage { Kind = "error", Error =
                "Chưa tạo được nhóm CPU riêng: " + ex.Message
            }).GetAwaiter().GetResult();
            return;
        }
        using (budget)
        {
            // The budget and the pane share the `using (budget)` scope, so the budget outlives the
            // message loop.
            var pane = new SessionPane(init.Profile) { IsDedicatedWorker = true };
            pane.AttachWorkerBudget(budget);
            var window = pane.EnsureAccountWindow();
            try
            {
                // The loop ends when this window closes or `ExitThread` is called.
                using var context = new ApplicationContext(window);
                // A WinForms timer ticks on the UI thread, so tick handlers run alongside command
                // handlers without locks.
                using var timer = new System.Windows.Forms.Timer { Interval = 2000 };
                // `ending` blocks any further sends and refreshes. `sending` stops state writes
                // from overlapping. `sampling` stops timer ticks from overlapping.
                bool ending = false, sending = false;
                bool sampling = false;
                var sampleClock = Stopwatch.StartNew();
                pane.ConfigureRequested += () =>
                    _ = WriteAsync(new WorkerMessage { Kind = "configure" });
                // Guards `pendingVisibility` and `visibilityQueued`, which the reader task and the
                // UI-thread drain loop both touch.
                var visibilityGate = new object();
                WorkerMessage? pendingVisibility = null;
                bool visibilityQueued = false;
                // If a send is already in flight, this one is dropped, not queued. A failed write
                // means the pipe is gone, so the session stops.
                async Task SendStateAsync()
                {
                    if (ending || sending) return;
                    sending = true;
                    try
                    {
                        await WriteAsync(new WorkerMessage
                        {
                            Kind = "state",
                            State = pane.BuildWorkerState()
                        });
                    }
                    catch { StopFromApp(); }
                    finally { sending = false; }
                }
                // Idempotent through `ending`. It stops the timer and pane, then ends the message
                // loop so `Application.Run` returns.
                void StopFromApp()
                {
                    if (ending) return;
                    ending = true;
                    timer.Stop();
                    pane.StopSilently();
                    context.ExitThread();
                }
                // Turns `ApplyAsync`'s tri-state result into actions. A failure is reported by
                // exception type name only. If even that write fails, the session stops.
                async Task HandleCommandAsync(WorkerMessage message)
                {
                    try
                    {
                        bool? applied = await ApplyAsync(pane, message, fixture);
                        if (applied is null) return;
                        if (applied == false)
                        {
                            StopFromApp(); return;
                        }
                        await SendStateAsync();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            await WriteAsync(new WorkerMessage { Kind = "error",
                                Error = "Lệnh phiên: " + ex.GetType().Name });
                        }
                        catch { StopFromApp(); }
                    }
                }
                // Called from the background reader task. Every command is marshalled to the
                // window's UI thread with `BeginInvoke`.
                void ApplyCommand(WorkerMessage command)
                {
                    // Only one show/hide is handled at a time; retain the
                    // newest request so the latest one is not lost.
                    if (command.Kind is "show" or "hide")
                    {
                        lock (visibilityGate)
                        {
                            pendingVisibility = command;
                            // While a drain loop is queued, a new request only overwrites the
                            // pending slot. Example: show, hide, show arriving while the first
                            // show runs leaves only the last show to apply next.
                            if (visibilityQueued) return;
                            visibilityQueued = true;
                        }
                        // The drain loop runs on the UI thread. It clears `visibilityQueued`
                        // inside the lock when the slot is empty, so a request arriving after that
                        // starts a fresh loop.
                        window.BeginInvoke(new Action(async () =>
                        {
                            while (!ending)
                            {
                                WorkerMessage? nextCommand;
                                lock (visibilityGate)
                                {
                                    nextCommand = pendingVisibility;
                                    pendingVisibility = null;
                                    if (nextCommand is null)
                                    {
                                        visibilityQueued = false;
                                        break;
                                    }
                                }
                                await HandleCommandAsync(nextCommand);
                                // Lets other queued UI messages run between consecutive visibility
                                // commands.
                                await Task.Yield();
                            }
                        }));
                        return;
                    }
                    // Each ordinary command is dispatched separately. One that awaits can
                    // interleave with commands dispatched after it.
                    window.BeginInvoke(new Action(async () =>
                        await HandleCommandAsync(command)));
                }
                // The async handler returns at its first await while the timer keeps firing.
                // `sampling` makes later ticks skip until this one finishes.
                timer.Tick += async (_, _) =>
                {
                    if (licenseIsCurrent?.Invoke() == false) { StopFromApp(); }
                    else if (!ending && !sampling)
                    {
                        sampling = true;
                        try
                        {
                            await pane.RefreshNpcTripAsync();
                            // `StopFromApp` may have run during the await, so `ending` is
                            // rechecked after each refresh step.
                            if (ending) return;
                            await pane.RefreshBackgroundRecoveryAsync();
                            if (ending) return;
                            // Connection and party refreshes are skipped for the offline CPU
                            // fixture.
                            if (!fixture) await pane.RefreshConnectionAsync();
                            if (!fixture && !ending)
                                await PartyPresenceCoordinator.RefreshAsync(pane);
                            if (ending) return;
                            // Resource diagnostics do not need the two-second
                            // recovery/NPC cadence. Keep that cadence live and
                            // refresh the heavier diagnostic set every five samples.
                            if (sampleClock.ElapsedMilliseconds >= 10000)
                            {
                                sampleClock.Restart();
                                pane.UpdateResourceStats();
                                await pane.RefreshPerformanceStatusAsync();
                                if (ending) return;
                                await pane.RefreshAutoSaleStatusAsync();
                            }
                            if (!ending) await SendStateAsync();
                        }
                        catch (Exception ex)
                        {
                            if (!ending)
                            {
                                try
                                {
                                    await WriteAsync(new WorkerMessage { Kind = "error",
                                        Error = "Theo dõi phiên: " + ex.GetType().Name });
                                }
                                catch { StopFromApp(); }
                            }
                        }
                        finally { sampling = false; }
                    }
                };
                // All live window messages are executed after Shown on the
                // worker's own UI thread.
                window.Shown += async (_, _) =>
                {
                    // A stale license stops the session before the timer or the reader starts.
                    if (licenseIsCurrent?.Invoke() == false) { StopFromApp(); return; }
                    timer.Start();
                    // The reader starts only once the window is shown, so every `BeginInvoke` from
                    // it has a live window to target.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            string? line;
                            // The loop ends at end-of-stream (the parent disposed its pipe), on a
                            // read or parse error, or once `ending` is set.
                            while (!ending && (line = await reader.ReadLineAsync()) != null)
                            {
                                var command = JsonSerializer.Deserialize<WorkerMessage>(line);
                                if (command is not null) ApplyCommand(command);
                            }
                        }
                        catch { }
                        finally
                        {
                            // Losing the pipe for any reason shuts the worker down on the UI
                            // thread, unless it is already ending or the window is gone.
                            if (!ending && !window.IsDisposed)
                            {
                                try { window.BeginInvoke(new Action(StopFromApp)); }
                                catch { }
                            }
                        }
                    });
                    try
                    {
                        // "ready" is written before the start begins, so the parent hears from the
                        // worker even when the start is slow.
                        await WriteAsync(new WorkerMessage { Kind = "ready" });
                        if (fixture) await pane.StartOfflineCpuFixtureAsync();
                        else await pane.StartOrShowAsync();
                    }
                    catch (Exception ex)
                    {
                        // The failed start's own state (its IP check) reaches the card first.
                        await SendStateAsync();
                        try
                        {
                            await WriteAsync(new WorkerMessage { Kind = "error",
                                Error = "Khởi tạo phiên: " + ex.Message });
                        }
                        catch { }
                        // A failed start ends the session after its state and error are sent.
                        StopFromApp();
                        return;
                    }
                    // First state report after a successful start. Later reports come from ticks
                    // and commands.
                    await SendStateAsync();
                };
                // Blocks until `ExitThread` runs or the window closes.
                try { Application.Run(context); }
                finally
                {
                    // Runs however the loop ended, including a closed window that never went
                    // through `StopFromApp`.
                    ending = true;
                    timer.Stop();
                    pane.StopSilently();
                    // The writer is disposed before the pipe. Its flush can throw `IOException` on
                    // a broken pipe, which is ignored.
                    try { writer.Dispose(); } catch (IOException) { }
                    pipe.Dispose();
                }
            }
            finally { window.Dispose(); }
        }
    }
}

/// <summary>
/// Parent-side handle for one worker process and its pipe. It owns both and releases them in
/// `Dispose`.
/// </summary>
internal sealed class RemoteSession : IDisposable
{
    /// <summary>
    /// Single-instance server pipe limited to the current user. The worker connects as its only
    /// client.
    /// </summary>
    private readonly NamedPipeServerStream _pipe;
    /// <summary>
    /// Completed after the init message is written. Asynchronous continuations keep waiting senders
    /// from running inline inside `ConnectAsync`.
    /// </summary>
    private readonly TaskCompletionSource _connected = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SemaphoreSlim _writeLock = new(1);
    private StreamWriter? _writer;
    /// <summary>
    /// Captured at construction. Every incoming message, the "ended" report and gift code replies
    /// run through posts to this context.
    /// </summary>
    private readonly SynchronizationContext _ui;
    private readonly Action<WorkerMessage> _received;
    private readonly Process _process;
    private bool _disposed;
    // Retain only the newest show/hide request; ordinary commands are
    // sent every time and strictly in order.
    private WorkerMessage? _pendingVisibility;
    /// <summary>
    /// The running visibility drain, or null when none is active.
    /// </summary>
    private Task? _visibilitySending;
    /// <summary>
    /// Pending redemptions keyed by `RequestId`. Entries are removed on reply, timeout, failure or
    /// session end.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<GiftCodeReply>>
        _giftCodeRequests = new();
    internal bool Starting { get; set; } = true;
    internal bool Running { get; set; }
    internal bool Hidden { get; set; }
    internal uint BrowserPid { get; set; }

    /// <summary>
    /// Must be constructed on a thread with a synchronization context, normally the UI thread, or
    /// it throws.
    /// </summary>
    internal RemoteSession(Action<WorkerMessage> received,
        string? workerExecutable = null)
    {
        _ui = SynchronizationContext.Current ??
              throw new InvalidOperationException("Thiếu luồng giao diện.");
        _received = received;
        // Produces the exact format the worker's name check accepts.
        string name = "MelriRix.session." +
                      Guid.NewGuid().ToString("N");
        _pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        string executable = workerExecutable ?? Environment.ProcessPath ??
            throw new InvalidOperationException(
                "Không tìm thấy file chương trình.");
        try
        {
            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            start.ArgumentList.Add("--session-worker");
            start.ArgumentList.Add(name);
            // If the process cannot start, the catch disposes the pipe before rethrowing, so no
            // server pipe is left without a worker.
            _process = Process.Start(start) ??
                throw new InvalidOperationException("Chưa tạo được phiên riêng.");
        }
        catch { _pipe.Dispose(); throw; }
    }

    /// <summary>
    /// Waits up to 20 seconds for the worker. On timeout, `OperationCanceledException` reaches the
    /// caller and `_connected` stays incomplete.
    /// </summary>
    internal async Task ConnectAsync(AccountProfile profile,
                                     bool fixture = false)
    {
        using var timeout = new CancellationTokenSource(
            TimeSpan.FromSeconds(20));
        await _pipe.WaitForConnectionAsync(timeout.Token);
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false), 4096,
            true) { AutoFlush = true };
        await WriteAsync(new WorkerMessage
        {
            Kind = fixture ? "fixture-init" : "init",
            Profile = profile,
            Password = profile.ProxyPassword,
            GamePassword = profile.GamePassword
        });
        // Only the game password is blanked in the parent after sending; `ProxyPassword` stays on
        // the profile.
        profile.GamePassword = "";
        _connected.TrySetResult();
        // Fire-and-forget. The loop reports its own end through an "ended" message.
        _ = ReadLoop();
    }

    /// <summary>
    /// Reads worker lines and posts each one to the UI context. Gift code results are resolved here
    /// and every other kind goes to `_received`.
    /// </summary>
    private async Task ReadLoop()
    {
        using var reader = new StreamReader(_pipe, new UTF8Encoding(false),
            false, 4096, true);
        try
        {
            string? line;
            while (!_disposed && (line = await reader.ReadLineAsync()) != null)
            {
                var message = JsonSerializer.Deserialize<WorkerMessage>(line);
                if (message is null) continue;
                _ui.Post(_ =>
                {
                    if (_disposed) return;
                    if (message.Kind == "giftcode-result")
                    {
                        // A reply whose id was already removed after a timeout or failure is
                        // dropped.
                        if (_giftCodeRequests.Remove(
                                message.RequestId, out var pending))
                        {
                            // A reply without a result becomes the unknown outcome. Others pass
                            // through `NormalizeGiftCodeReply`.
                            pending.TrySetResult(
                                message.GiftCodeResult is null
                                    ? SessionPane.UnknownGiftCodeResult()
                                    : SessionPane.NormalizeGiftCodeReply(
                                        message.GiftCodeResult));
                        }
                        return;
                    }
                    _received(message);
                }, null);
            }
        }
        catch { }
        finally
        {
            // An unexpectedly closed worker pipe is final: pending gift code
            // requests are settled and the session is reported as ended.
            _ui.Post(_ =>
            {
                // Settles any waiting redemptions first. "ended" is reported only when the owner
                // did not call `Dispose` itself.
                CompleteGiftCodeRequests();
                if (!_disposed) _received(new WorkerMessage { Kind = "ended" });
            }, null);
        }
    }
    /// <summary>
    /// Show and hide overwrite a single pending slot. Every caller gets the active drain task,
    /// which completes once the newest request is written.
    /// </summary>
    internal Task SendAsync(WorkerMessage message)
    {
        if (message.Kind is "show" or "hide")
        {
            _pendingVisibility = message;
            // A drain starts only when none is running.
            return _visibilitySending ??= DrainVisibilityAsync();
        }
        return SendOrdinaryAsync(message);
    }

    // Asks this account's own worker to redeem a gift code. If the worker
    // is gone or does not answer in time, an unknown outcome is returned
    // instead of implying the code was or was not consumed.
    internal async Task<GiftCodeReply> RedeemGiftCodeAsync(string code)
    {
        // Returns a readable "not ready" reply, not the unknown outcome, when the worker is not
        // running.
        if (_disposed || !Running)
            return new GiftCodeReply {
                Message = "Phiên tài khoản chưa sẵn sàng." };
        string id = Guid.NewGuid().ToString("N");
        var response = new TaskCompletionSource<GiftCodeReply>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so a fast reply already finds its entry.
        _giftCodeRequests.Add(id, response);
        using var timeout = new CancellationTokenSource(
            TimeSpan.FromSeconds(25));
        try
        {
            // One 25-second budget covers the connection wait, the lock, the write and the reply.
            // Example: if the connection takes 5 s, 20 s remain for the rest.
            await _connected.Task.WaitAsync(timeout.Token);
            await _writeLock.WaitAsync(timeout.Token);
            try
            {
                // Rechecked under the lock, because `Dispose` or a missing writer can appear while
                // waiting.
                if (_disposed || _writer is null)
                    return SessionPane.UnknownGiftCodeResult();
                string data = JsonSerializer.Serialize(new WorkerMessage
                {
                    Kind = "giftcode-redeem",
                    RequestId = id,
                    GiftCode = code
                });
                await _writer.WriteLineAsync(data.AsMemory(),
                    timeout.Token);
            }
            finally { _writeLock.Release(); }
            // A timeout here cancels the wait and falls into the catch, which returns the unknown
            // outcome.
            return await response.Task.WaitAsync(timeout.Token);
        }
        catch (Exception ex)
            when (ex is IOException or OperationCanceledException or
                  ObjectDisposedException)
        {
            // Only pipe, cancellation and disposal failures become unknown. Any other exception
            // reaches the caller.
            return SessionPane.UnknownGiftCodeResult();
        }
        finally { _giftCodeRequests.Remove(id); }
    }

    /// <summary>
    /// Uses `TrySetResult`, so entries already completed are unaffected. Called from both `Dispose`
    /// and the end of the read loop.
    /// </summary>
    private void CompleteGiftCodeRequests()
    {
        foreach (var pending in _giftCodeRequests.Values)
            pending.TrySetResult(SessionPane.UnknownGiftCodeResult());
        _giftCodeRequests.Clear();
    }

    /// <summary>
    /// Example: show then hide within 40 ms writes only the hide. The finally clears
    /// `_visibilitySending` so the next `SendAsync` starts a new drain.
    /// </summary>
    private async Task DrainVisibilityAsync()
    {
        try
        {
            // A short delay (40 ms) lets a quick follow-up click replace the
            // queued request; clicks during a write replace the pending item.
            await Task.Delay(40);
            await _connected.Task;
            while (!_disposed)
            {
                var message = _pendingVisibility;
                if (message is null) break;
                _pendingVisibility = null;
                await WriteAsync(message);
                // A request that arrived during the write gets another 40 ms to be replaced before
                // it is sent.
                if (_pendingVisibility is not null)
                    await Task.Delay(40);
            }
        }
        finally { _visibilitySending = null; }
    }
    /// <summary>
    /// Queued sends wait for `ConnectAsync`. After `Dispose`, the canceled `_connected` makes this
    /// throw.
    /// </summary>
    private async Task SendOrdinaryAsync(WorkerMessage message)
    {
        await _connected.Task;
        await WriteAsync(message);
    }
    /// <summary>
    /// Writes nothing after disposal or before a writer exists. The line is dropped without an
    /// error.
    /// </summary>
    private async Task WriteAsync(WorkerMessage message)
    {
        await _writeLock.WaitAsync();
        try
        {
            if (!_disposed && _writer is not null)
                await _writer.WriteLineAsync(JsonSerializer.Serialize(message));
        }
        finally { _writeLock.Release(); }
    }
    /// <summary>
    /// Sets `_disposed` first, so read-loop callbacks that are already posted ignore their
    /// messages.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CompleteGiftCodeRequests();
        // Canceling lets callers still waiting for a connection fail instead of waiting forever.
        _connected.TrySetCanceled();
        // Closing the pipe ends the worker's read loop, which shuts the
        // session down.
        _pipe.Dispose();
        // Releases only the process handle; `Process.Dispose` does not terminate the worker.
        _process.Dispose();
    }
}
