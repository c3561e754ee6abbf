/*
 * Tracks the game page's connection inside a WebView2 pane and drives automatic recovery.
 * RefreshConnectionAsync is the polling step: it reads a JSON snapshot from the page script, picks
 * a block reason, stores a recovery checkpoint of account, channel and party, records the
 * observation in the journal, and then runs login, reconnect, slot selection or a cache-bypassing
 * reload depending on the phase. Retry counters, timestamps, _connectionBlocked and
 * _connectionAssetBlockedStatus are shared with the navigation and response handlers, and
 * ResetConnectionRetry clears them. Until InitializeConnection sets _connectionEnabled, the
 * handlers return early. The file also caps background CPU for the WebView processes, and forwards
 * actions to _remoteSession when one exists.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DravaLia;

public sealed partial class SessionPane
{
    /// <summary>
    /// Starts from the journal's saved info and checkpoint and captures the profile's login
    /// revision, so that RefreshConnectionAsync can later notice a changed revision once the pane
    /// is in world.
    /// </summary>
    private void InitializeConnection()
    {
        _connectionJournal = new(ConnectionFile(Profile));
        Connection = _connectionJournal.Info;
        LastRecovery = _connectionJournal.Checkpoint;
        LiveConnection = new();
        _connectionEnabled = true;
        _connectionLoginRevision = Profile.GameLoginRevision;
        ResetConnectionRetry();
    }

    /// <summary>
    /// Puts automatic recovery back to its first stage: no block reason, zeroed counters, default
    /// timestamps (read as "not started" or "due now"), no pending party invites and no remembered
    /// asset refusal. Used at init and on a manual retry.
    /// </summary>
    private void ResetConnectionRetry()
    {
        _connectionBlocked = "";
        _connectionLoginAttempts = _connectionReloadAttempts = _connectionStageAttempts = 0;
        _connectionNextReloadUtc = _connectionModuleSinceUtc = _connectionNextActionUtc =
            _partyNextActionUtc = default;
        _partyInvites.Clear();
        _connectionAssetBlockedStatus = 0;
    }

    /// <summary>
    /// Deduplicates on the message text alone, not on the kind, so repeated polls with an unchanged
    /// status add one journal entry. Before the journal exists the message is still remembered but
    /// nothing is written.
    /// </summary>
    private void ConnectionNotice(string kind, string message)
    {
        if (message == _connectionLastNotice) return;
        _connectionLastNotice = message;
        _connectionJournal?.Add(kind, message, DateTime.UtcNow);
    }

    /// <summary>
    /// The earliest matching condition wins. Example: a snapshot with World true and Paused
    /// "manual" gets the pause text, not the in-world text, because the pause test comes first.
    /// </summary>
    private static string ConnectionDetail(ConnectionSnapshot s) => s.ModuleFailed ?
        "Lỗi tải file game" + (s.ModuleAsset.Length > 0 ?
        " · " + Path.GetFileName(s.ModuleAsset) : "") :
        s.BootFailed ? "Khởi động game thất bại" :
        s.Paused.Length > 0 ? PauseText(s.Paused) :
        s.Error == "credentials" ? "Sai tài khoản/mật khẩu · lưu lại đăng nhập để thử tiếp" :
        s.Error == "verification" ? "Cần xác minh trong cửa sổ game" :
        s.World ? (s.Loading ? "Đang chuyển bản đồ" : "Đã vào thế giới game") :
        s.NativeBusy ? "Game đang tự khôi phục kết nối" :
        s.Phase switch
        {
            "login" => "Đang ở màn đăng nhập",
            "server-select" => "Đang chọn kênh",
            "character-select" => "Đang chọn nhân vật",
            "authenticating" => "Đang xác thực đăng nhập",
            "entering-world" => "Đang vào thế giới game",
            "reconnecting-game" or "reconnecting" => "Mất kết nối · game đang nối lại",
            "disconnected" => "Đã mất kết nối game",
            "connecting" => "Đang kết nối máy chủ",
            _ => "Đang tải game · chưa xác nhận vào thế giới",
        };

    /// <summary>
    /// Unknown codes, including any "world-exit:..." code, fall through to the generic paused text.
    /// </summary>
    private static string PauseText(string code) => code switch
    {
        "session-replaced" => "Phiên bị đăng nhập ở nơi khác · dừng tự nối lại",
        "session-terminated" => "Máy chủ kết thúc phiên · cần kiểm tra trong game",
        "offline-bot" => "Đã giao cho bot offline · dừng tự nối lại",
        "manual" => "Đang thao tác thủ công · tạm dừng tự nối lại",
        "verification" => "Cần xác minh trong cửa sổ game",
        _ => "Tự nối lại đang tạm dừng",
    };

    /// <summary>
    /// Every navigation records a loading observation and clears the last in-world sighting, so the
    /// 20-second short-gap grace in RefreshConnectionAsync does not carry across a reload.
    /// </summary>
    private void OnConnectionNavigationStarting()
    {
        if (!_connectionEnabled) return;
        _connectionNavigationFailed = false;
        _connectionJournal?.Observe("loading", false, "Đang tải lại trang game", DateTime.UtcNow);
        LiveConnection = new() { Phase = "loading" };
        _connectionWorldSinceUtc = default;
    }

    private void OnConnectionNavigationCompleted(bool success)
    {
        // This flag feeds the "page" block reason and makes RetryConnectionAsync choose a hard
        // reload.
        if (_connectionEnabled) _connectionNavigationFailed = !success;
    }

    /// <summary>
    /// Returns true only when a 401/403 asset refusal has been recorded, the pane is not in world,
    /// and the target is an absolute game-origin URI with a module-recovery query parameter. In
    /// that case it also sets the detail and status. Otherwise it returns false and changes
    /// nothing.
    /// </summary>
    private bool PauseBlockedModuleNavigation(string uri)
    {
        if (!_connectionEnabled || _connectionAssetBlockedStatus == 0 ||
            Connection.InWorld || !AutoSaleScript.IsGameOrigin(uri)) return false;
        // The pattern requires the parameter at the start of the query or after ? or &. For
        // example "?a=1&module-recovery=2" matches and "?xmodule-recovery=1" does not.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var target) ||
            !System.Text.RegularExpressions.Regex.IsMatch(
                target.Query, @"(?:^|[?&])module-recovery="))
            return false;
        Connection.Detail =
            $"Máy chủ từ chối tải file (HTTP {_connectionAssetBlockedStatus}) · đã dừng vòng tải lại";
        SetStatus(Connection.Detail);
        return true;
    }

    /// <summary>
    /// Handles responses only from this pane's own WebView. It acts only on error statuses (400 and
    /// up) for .js, .mjs or .css files under /assets/ on the game host. Exceptions are swallowed so
    /// a malformed event cannot escape the event handler.
    /// </summary>
    private void OnConnectionAssetResponse(
        object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        if (!_connectionEnabled || sender != _webView?.CoreWebView2) return;
        try
        {
            // AbsolutePath excludes the query, so "/assets/app.mjs?v=1" is tested as
            // "/assets/app.mjs". Names with spaces or other characters outside the class are
            // ignored.
            if (e.Response.StatusCode < 400 ||
                !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) ||
                uri.GetLeftPart(UriPartial.Authority) != "https://play.melririx.com" ||
                !System.Text.RegularExpressions.Regex.IsMatch(
                    uri.AbsolutePath, @"^/assets/[a-zA-Z0-9_./-]+\.(?:m?js|css)$")) return;
            ConnectionNotice("asset-error",
                $"File game lỗi HTTP {e.Response.StatusCode} · {System.IO.Path.GetFileName(uri.AbsolutePath)}");
            // Only 401 and 403 mark the asset-access block. Other error codes are logged only.
            // Nothing in this handler clears the mark; ResetConnectionRetry does.
            if (e.Response.StatusCode is 401 or 403)
            {
                _connectionAssetBlockedStatus = e.Response.StatusCode;
                _connectionBlocked = "asset-access";
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Polls the page once and reacts to the result. It is skipped while starting or when the page
    /// is off the game origin. Every script call waits at most 3 s, and timeout, COM and
    /// invalid-operation failures only change the detail text.
    /// </summary>
    internal async Task RefreshConnectionAsync()
    {
        if (!_connectionEnabled || _starting || _webView?.CoreWebView2 == null) return;
        var core = _webView.CoreWebView2;
        if (!AutoSaleScript.IsGameOrigin(core.Source)) return;
        try
        {
            var raw = await core.ExecuteScriptAsync("window.__ylConnection?.snapshot()")
                .WaitAsync(TimeSpan.FromSeconds(3));
            // An empty or "null" result means the page script has not exposed a snapshot.
            if (string.IsNullOrWhiteSpace(raw) || raw == "null")
            {
                var idleNow = DateTime.UtcNow;
                // Within 20 s of the last in-world snapshot, a missing snapshot is treated as an
                // in-world loading gap, so a map change does not start stage recovery.
                if (_connectionWorldSinceUtc != default &&
                    idleNow - _connectionWorldSinceUtc < TimeSpan.FromSeconds(20))
                {
                    LiveConnection = new()
                    {
                        ClientPresent = true,
                        World = true,
                        Loading = true,
                        Phase = "loading",
                        Signal = "snapshot ngắn hạn",
                    };
                }
                else
                {
                    // No client and no recent world sighting: escalate in stages keyed on
                    // _connectionStageAttempts and the _connectionModuleSinceUtc marker. The
                    // signal reports a slow retry while attempts are 3 to 5.
                    LiveConnection = new()
                    {
                        Signal = _connectionStageAttempts is >= 3 and < 6 ?
                            "chưa thấy client · thử lại chậm" : "chưa thấy client",
                    };
                    // Stage one allows up to six restore calls while the marker is 45 s to 10 min
                    // old. A default marker gives a gap far above 10 min, so the branch stays
                    // closed until a marker is set. The increment is the last operand, so it
                    // counts only when the time window holds.
                    if (idleNow >= _connectionModuleSinceUtc &&
                        idleNow - _connectionModuleSinceUtc >= TimeSpan.FromSeconds(45) &&
                        idleNow - _connectionModuleSinceUtc < TimeSpan.FromMinutes(10) &&
                        ++_connectionStageAttempts <= 6)
                    {
                        // Moving the marker 75 s ahead fails the first test until then, and then
                        // 45 s more are needed. Set at t, the next restore is due at t + 120 s.
                        _connectionModuleSinceUtc = idleNow.AddSeconds(75);
                        try
                        {
                            // The attempt has already been counted when this call times out or
                            // fails, and the failure is ignored.
                            await core.ExecuteScriptAsync("window.__ylSetup?.restore(true)")
                                .WaitAsync(TimeSpan.FromSeconds(3));
                            ConnectionNotice("stage-recovery",
                                $"Game chưa xuất trạng thái · nạp lại ({_connectionStageAttempts}/6)");
                        }
                        catch (Exception ex) when (ex is TimeoutException or
                            InvalidOperationException or COMException)
                        {
                        }
                    }
                    else if (_connectionStageAttempts is >= 6 and < 12 &&
                        _connectionNextReloadUtc <= idleNow &&
                        idleNow - _connectionModuleSinceUtc >= TimeSpan.FromMinutes(4))
                    {
                        // Stage two covers attempts 6 to 11. It runs once the marker is at least 4
                        // min old and the 60-second reload timer set by HardReloadConnectionAsync
                        // has passed. The counter rises even if the reload returns early because
                        // one is already running.
                        ++_connectionStageAttempts;
                        await HardReloadConnectionAsync(core, false);
                    }
                    else if (_connectionStageAttempts >= 12)
                    {
                        // After 12 attempts escalation stops. Only ResetConnectionRetry or a
                        // login-revision change seen in world clears this block.
                        _connectionBlocked = "client-stalled";
                    }
                }
            }
            else
            {
                // Only a snapshot from the page moves the in-world sighting.
                LiveConnection = JsonSerializer.Deserialize<ConnectionSnapshot>(raw) ?? new();
                // Only a snapshot from the page moves the last in-world sighting, so the short-gap
                // state above ends 20 s after it.
                if (LiveConnection.World) _connectionWorldSinceUtc = DateTime.UtcNow;
            }
            // && binds tighter than ||, so a block is set when any one of these holds: a
            // credentials or verification error; a pause other than empty, "manual" or
            // "world-exit:..."; a module or boot failure; a failed navigation; two reloads used
            // while in "loading" or "reconnecting-game"; four login attempts while NativeBusy.
            // Nothing in this test clears an existing block.
            var state = LiveConnection;
            // The block reason is chosen in a fixed order: module/boot failure, then asset
            // refusal, page failure, credentials/verification, pause, and otherwise "stalled". A
            // "manual" pause or a world exit (handled below) does not block.
            if (state.Error is "credentials" or "verification" || state.Paused is not ("" or "manual") &&
                !state.Paused.StartsWith("world-exit:", StringComparison.Ordinal) ||
                state.ModuleFailed || state.BootFailed || _connectionNavigationFailed ||
                _connectionReloadAttempts >= 2 && state.Phase is "loading" or "reconnecting-game" ||
                _connectionLoginAttempts >= 4 && state.NativeBusy) _connectionBlocked = state.ModuleFailed || state.BootFailed ? "module" : _connectionAssetBlockedStatus > 0 ? "asset-access" : _connectionNavigationFailed ? "page" : state.Error is "credentials" or "verification" ? state.Error : state.Paused is not ("" or "manual") ? "paused" : "stalled";
            // The checkpoint and journal are updated on every poll, including polls that end
            // blocked or run no recovery action.
            UpdateRecoveryCheckpoint(state);
            _connectionJournal?.Observe(state.Phase, state.World,
                ConnectionDetail(state), DateTime.UtcNow, state.ServerPingMs,
                state.FrameMs, out _);
            // Reloading Connection from the journal makes InWorld and the timestamps reflect the
            // observation just recorded.
            Connection = _connectionJournal?.Info ?? Connection;
            if (state.World)
            {
                // A login revision that differs from the one captured earlier, seen while in
                // world, clears the block and every counter. Storing the new revision makes this
                // happen once per change.
                if (_connectionLoginRevision != Profile.GameLoginRevision)
                {
                    _connectionLoginRevision = Profile.GameLoginRevision;
                    _connectionBlocked = "";
                    _connectionReloadAttempts = _connectionLoginAttempts = _connectionStageAttempts = 0;
                }
                // Reaching the world always clears the login attempt count.
                _connectionLoginAttempts = 0;
            }
            var now = DateTime.UtcNow;
            if (!state.World)
            {
                // Pending party invites are dropped whenever the pane is out of world.
                _partyInvites.Clear();
                if (state.ModuleFailed || state.BootFailed)
                {
                    // The first failure time is kept on later polls, so the stage-recovery windows
                    // are measured from the first failing poll.
                    if (_connectionModuleSinceUtc == default)
                        _connectionModuleSinceUtc = now;
                }
                else if (!_connectionRetrying && state.ClientPresent && state.Error.Length == 0 &&
                    state.Paused.Length == 0 && state.Phase is not (
                        "connecting" or "reconnecting" or "authenticating" or "entering-world"))
                {
                    // The client is present with no error or pause, and is not in an active
                    // connecting phase, so the page is idle outside the world. This starts the
                    // marker and allows reloads.
                    if (_connectionModuleSinceUtc == default)
                        _connectionModuleSinceUtc = now;
                    // HardReloadConnectionAsync counts the attempt, so two reloads run.
                    if (_connectionReloadAttempts < 2)
                        await HardReloadConnectionAsync(core, false);
                }
                else
                {
                    // Any other out-of-world state (a reload running, a connecting phase, an error
                    // or a pause) clears the marker and the reload count.
                    _connectionModuleSinceUtc = default;
                    _connectionReloadAttempts = 0;
                }
            }
            else LastPartyStatus = PartyDescription(state);
            // Because ConnectionNotice deduplicates, only changes in the party status reach the
            // journal.
            if (state.World && Profile.AutoRestoreParty &&
                _connectionLastNotice != LastPartyStatus)
                ConnectionNotice("party", LastPartyStatus);
            // After the block check the poll takes exactly one action branch, in this order:
            // module failure, then a nickname error with a saved slot, then an asset refusal, then
            // the phase switch. A module failure also brings a hidden or unstarted game into view.
            if (state.ModuleFailed)
            {
                _connectionStageAttempts = 0;
                if (!IsStarted || IsHidden) ShowGame();
                SetStatus("File game tải lỗi · đang yêu cầu trang tải mới");
            }
            else if (state.Error == "nickname" && Profile.TryGetCharacterSlot(out var target))
            {
                try
                {
                    // The reply is JSON-encoded, so the success check compares against the quoted
                    // string "character-slot".
                    var slotReply = await core.ExecuteScriptAsync(
                        "window.__ylSetup?.click(" + target + ")").WaitAsync(TimeSpan.FromSeconds(3));
                    ConnectionNotice("select-config",
                        slotReply == "\"character-slot\"" ?
                            "Đã chọn ô nhân vật đã lưu · " + Profile.CharacterSlotDescription() :
                            "Đã gửi lệnh chọn ô nhân vật · chờ game picker tải lại");
                    SetStatus(slotReply == "\"character-slot\"" ?
                        "Đã chọn ô nhân vật đã lưu" : "Đang chờ game nạp lại layout 6 ô");
                }
                catch (Exception ex) when (ex is TimeoutException or
                    InvalidOperationException or COMException)
                {
                    SetStatus("Chưa chọn được ô nhân vật theo cấu hình");
                }
                // The stage count is reset after every slot attempt, whether or not it succeeded.
                _connectionStageAttempts = 0;
            }
            else if (_connectionAssetBlockedStatus > 0)
            {
                _connectionStageAttempts = 0;
                SetStatus($"Máy chủ từ chối tải file game (HTTP {_connectionAssetBlockedStatus})");
            }
            else
            {
                switch (state.Phase)
                {
                    case "login":
                        WarmServerSelectIfEnabled();
                        // TryLoginAsync is called on every login-screen poll. Once the count
                        // reaches 4, the stalled notice and status are posted each poll, and the
                        // journal keeps one entry because of deduplication.
                        await TryLoginAsync(core, state, now);
                        if (_connectionLoginAttempts < 4) break;
                        ConnectionNotice("login-stalled",
                            "Vẫn ở màn đăng nhập · dừng tự đăng nhập, giữ mật khẩu để thử tiếp");
                        SetStatus("Chưa qua được màn đăng nhập sau 4 lần");
                        break;
                    // Wrong credentials get a notice and status only. No automatic action is
                    // taken.
                    case "credentials":
                        ConnectionNotice("credentials",
                            "Sai nhập liệu/mật khẩu · mở KT, sửa rồi bấm Retry để thử");
                        SetStatus("Sai tài khoản/mật khẩu · nhấn KT · Retry");
                        break;
                    case "server-select":
                        if (!state.NativeBusy)
                        {
                            // This restore call has no 3 s timeout. Its failures go to the outer
                            // catch, which skips TryReconnectAsync for this poll.
                            await core.ExecuteScriptAsync("window.__ylSetup?.restore(true)");
                            ConnectionNotice("select-config", state.NativeTarget.Length > 0 ?
                                "Bỏ trạng thái của game · nạp lại 6 kênh" : "Đang mở lại layout 6 kênh");
                            SetStatus("Đang chuẩn hóa bố cục kênh");
                        }
                        else
                        {
                            ConnectionNotice("select-config", "Đợi game nạp 6 nút kênh");
                            SetStatus("Đã có layout · đang chờ 6 kênh");
                        }
                        await TryReconnectAsync(core, state, now, false);
                        break;
                    case "character-select":
                        await TryReconnectAsync(core, state, now, false);
                        break;
                    case "reconnecting-game":
                    case "reconnecting":
                        // Clearing the marker keeps stage recovery from timing a reconnect the
                        // game is already running. A reconnect is attempted only for a saved slot
                        // 0 to 5.
                        _connectionModuleSinceUtc = default;
                        if (state.Slot is >= 0 and < 6)
                            await TryReconnectAsync(core, state, now, false);
                        break;
                    // Case guards are tried in order, so a world-exit pause takes this case and
                    // any other disconnect takes the next one. Both require that no block is set.
                    // Only the server-menu exit with a live client is reconnected in place; other
                    // exits reload.
                    case "disconnected" when _connectionBlocked.Length == 0 && state.Paused.StartsWith("world-exit:", StringComparison.Ordinal):
                        if (state.Paused == "world-exit:server-menu" && state.ClientPresent)
                            await TryReconnectAsync(core, state, now, true);
                        else await HardReloadConnectionAsync(core, false);
                        break;
                    case "disconnected" when _connectionBlocked.Length == 0:
                        // ShouldRecover decides between a hard reload and a direct reconnect. The
                        // block reason passed to it is always empty here, because the guard
                        // requires it.
                        if (CharacterEntryIntentController.ShouldRecover(new(
                                state.World, state.Phase, LastRecovery.ChannelId,
                                _connectionBlocked)))
                            await HardReloadConnectionAsync(core, false);
                        else await TryReconnectAsync(core, state, now, true);
                        break;
                    default:
                        _connectionLoginAttempts = 0;
                        break;
                }
            }
            // Any phase other than login or credentials resets the count, so the 4-attempt limit
            // only builds up over consecutive login-screen polls.
            if (state.Phase is not ("login" or "credentials"))
                _connectionLoginAttempts = 0;
        }
        catch (COMException ex)
        {
            // A COM failure only changes the detail. Counters and the block stay as they were.
            Connection.Detail = $"Web2 tạm không phúc đáp ({ex.GetType().Name})";
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException)
        {
            Connection.Detail = $"Web2 tạm không phúc đáp ({ex.GetType().Name})";
        }
        // The journal is saved after every poll unless monitoring was stopped during one of the
        // awaits.
        if (_connectionEnabled) _connectionJournal?.Save();
    }

    /// <summary>
    /// Needs an account, a character and a positive channel, otherwise it does nothing. A party is
    /// recorded only when it is active, has a leader and has more than one member. Within 5 min of
    /// connecting to the same target, with the same leader and the party not paused, earlier
    /// members are merged back in. With no party on the same target and no pause, the previous
    /// party is carried forward. The JSON comparison avoids a save on every poll.
    /// </summary>
    private void UpdateRecoveryCheckpoint(ConnectionSnapshot state)
    {
        if (_connectionJournal == null || state.Account.Length == 0 ||
            state.Character.Length == 0 || state.ChannelId <= 0) return;
        var checkpoint = new RecoveryCheckpoint
        {
            Account = state.Account,
            ServerId = state.ServerId,
            ChannelId = state.ChannelId,
            Character = state.Character,
            Slot = state.Slot,
        };
        var sameTarget = LastRecovery.Matches(state);
        if (state.PartyActive && state.PartyLeader.Length > 0 && state.PartyMembers.Count > 1)
        {
            checkpoint.PartyLeader = state.PartyLeader;
            // Example: members A, B, "", A become [A, B]. Empty names are removed, duplicates
            // collapse, and at most 8 are kept.
            checkpoint.PartyMembers = [.. state.PartyMembers.Select(m => m.Name)
                .Where(n => n.Length > 0).Distinct().Take(8)];
            if (sameTarget && !state.PartyPaused &&
                LastRecovery.PartyLeader == checkpoint.PartyLeader &&
                Connection.ConnectedUtc is { } recovered &&
                DateTime.UtcNow - recovered < TimeSpan.FromMinutes(5))
                checkpoint.PartyMembers = [.. checkpoint.PartyMembers.Union(
                    LastRecovery.PartyMembers).Take(8)];
        }
        else if (sameTarget && !state.PartyPaused)
        {
            checkpoint.PartyLeader = LastRecovery.PartyLeader;
            checkpoint.PartyMembers = [.. LastRecovery.PartyMembers];
        }
        // Load may return null, in which case the checkpoint is kept as built.
        PartyRestorePreference.Load()?.Apply(checkpoint, state);
        var json = JsonSerializer.Serialize(checkpoint);
        if (json == _connectionCheckpointJson) return;
        _connectionCheckpointJson = json;
        LastRecovery = checkpoint;
        _connectionJournal.Checkpoint = checkpoint;
        _connectionJournal.Save();
    }

    private string PartyDescription(ConnectionSnapshot state)
    {
        // Checked in order: auto-restore off, then a manual pause, then an active party, then a
        // remembered leader, then the hint to join once.
        if (!Profile.AutoRestoreParty) return "PT: tắt tự khôi phục";
        if (state.PartyPaused) return "PT: đã dừng theo thao tác thủ công";
        return state.PartyActive ? $"PT: {state.PartyMembers.Count} người · trưởng {state.PartyLeader}" :
            LastRecovery.PartyLeader.Length > 0 ? $"PT: chờ nhóm cũ · trưởng {LastRecovery.PartyLeader}" :
            "PT: vào nhóm một lần để ghi nhớ";
    }

    /// <summary>
    /// Builds the argument serialized into restoreParty. For "accept" no peer is given, so peer is
    /// null and peerWorld is 0.
    /// </summary>
    private object PartyOptions(string action, PartyRestorePeer? peer = null) => new
    {
        action, owner = LastRecovery.Account, character = LastRecovery.Character,
        leader = LastRecovery.PartyLeader, members = LastRecovery.PartyMembers,
        peer = peer?.Name, peerWorld = peer?.WorldId ?? 0,
    };

    /// <summary>
    /// Accepts only an incoming invite from the remembered leader, for the same target, while not
    /// in a party and not paused. The 15 s throttle is set before the call, so a call that fails or
    /// times out still waits out the gap.
    /// </summary>
    private async Task TryAcceptRememberedPartyAsync(
        CoreWebView2 core, ConnectionSnapshot state, DateTime now)
    {
        if (!Profile.AutoRestoreParty || !LastRecovery.Matches(state) || state.PartyActive ||
            state.PartyPaused || now < _partyNextActionUtc || state.IncomingLeader.Length == 0 ||
            state.IncomingLeader != LastRecovery.PartyLeader) return;
        _partyNextActionUtc = now.AddSeconds(15);
        var options = PartyOptions("accept");
        var raw = await core.ExecuteScriptAsync(
            "window.__ylConnection?.restoreParty(" +
            JsonSerializer.Serialize(options) + ")").WaitAsync(TimeSpan.FromSeconds(3));
        if (raw == "\"party-accept-sent\"")
            ConnectionNotice("party", "Đã nhận lời mời từ trưởng PT đã nhớ · chờ xác nhận nhóm");
    }

    internal async Task InviteRememberedPartyAsync(PartyRestorePeer peer)
    {
        // With a remote session the request is forwarded without awaiting and nothing is logged
        // here.
        if (_remoteSession != null)
        {
            _ = _remoteSession.SendAsync(new WorkerMessage { Kind = "party-restore", PartyPeer = peer });
            return;
        }
        if (!IsStarted || !_connectionEnabled ||
            _webView?.CoreWebView2 is not { } core) return;
        // There is no catch here, so a timeout after 5 s reaches the caller.
        var raw = await core.ExecuteScriptAsync(
            "window.__ylConnection?.restoreParty(" +
            JsonSerializer.Serialize(PartyOptions("invite", peer)) + ")")
            .WaitAsync(TimeSpan.FromSeconds(5));
        ConnectionNotice("party", raw == "\"party-invite-sent\"" ?
            $"Đã mời lại {peer.Name} vào PT đã nhớ" :
            $"Chưa gửi được lời mời lại {peer.Name} · chờ đúng màn nhân vật trưởng nhóm");
    }

    /// <summary>
    /// Only one reload runs at a time. The attempt is counted and the next reload is pushed 60 s
    /// out before the DevTools call, so a failed call still counts as an attempt. The finally block
    /// always clears the flag.
    /// </summary>
    private async Task HardReloadConnectionAsync(CoreWebView2 core, bool manual)
    {
        if (_connectionRetrying || !AutoSaleScript.IsGameOrigin(core.Source)) return;
        _connectionRetrying = true;
        _connectionReloadAttempts++;
        _connectionNextReloadUtc = DateTime.UtcNow.AddSeconds(60);
        try
        {
            Connection.Detail = $"Đang tải mới game, bỏ qua cache ({_connectionReloadAttempts}/2)";
            ConnectionNotice("reload", manual ? "Người dùng yêu cầu tải mới, bỏ qua cache" :
                "Thử tải mới file game, bỏ qua cache");
            SetStatus(Connection.Detail);
            await core.CallDevToolsProtocolMethodAsync("Page.reload", "{\"ignoreCache\":true}")
                .WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or COMException)
        {
            Connection.Detail = "Đã yêu cầu tải mới · chờ trạng thái game";
        }
        finally { _connectionRetrying = false; }
    }

    /// <summary>
    /// A manual retry does nothing while in world unless the module failed. Otherwise it resets
    /// recovery, resets the page script and reapplies the login. It then hard-reloads if the last
    /// polled snapshot shows any failure, error or pause, or no client; if not, it polls once.
    /// </summary>
    public async Task RetryConnectionAsync()
    {
        if (_remoteSession != null)
        {
            SendWorkerCommand("connection-retry", false, true);
            return;
        }
        if (!IsStarted) { await StartOrShowAsync(); return; }
        ShowGame();
        if (Connection.InWorld && !LiveConnection.ModuleFailed)
        {
            SetStatus("Acc đang ở trong game");
            return;
        }
        ResetConnectionRetry();
        CancelServerReloadRecovery();
        if (_webView?.CoreWebView2 is not { } core ||
            !AutoSaleScript.IsGameOrigin(core.Source)) return;
        try
        {
            await core.ExecuteScriptAsync("window.__ylConnection?.reset()")
                .WaitAsync(TimeSpan.FromSeconds(3));
            await ApplyGameLoginAsync(true);
            if (LiveConnection.ModuleFailed || LiveConnection.BootFailed ||
                _connectionNavigationFailed || !LiveConnection.ClientPresent ||
                LiveConnection.Error.Length > 0 || LiveConnection.Paused.Length > 0)
                await HardReloadConnectionAsync(core, true);
            else await RefreshConnectionAsync();
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or COMException)
        {
            SetStatus("Chưa gửi được lệnh nối lại · kiểm tra trang game");
        }
    }

    public void ShowConnectionHistory()
    {
        if (_remoteSession != null)
        { SendWorkerCommand("connection-history", false, true); return; }
        // The dialog reads through delegates, so it sees the current journal each time. When no
        // journal exists, it reads from and clears the profile's file through a new journal.
        using var dialog = new ConnectionHistoryDialog(Profile.Label,
             () => _connectionJournal?.Info ?? Connection,
             () => _connectionJournal?.Events ?? new ConnectionJournal(
                 ConnectionFile(Profile)).Events,
             () => (_connectionJournal ?? new ConnectionJournal(ConnectionFile(Profile))).Clear());
        dialog.ShowDialog(Page.FindForm());
    }

    private void StopConnectionMonitoring()
    {
        // Stop is recorded only while enabled, so a second call adds no journal entry.
        if (_connectionEnabled) _connectionJournal?.Stop(DateTime.UtcNow);
        _connectionEnabled = false;
        LiveConnection = new();
        Connection.InWorld = false;
        Connection.Phase = "stopped";
        Connection.DisconnectedUtc = null;
        Connection.Detail = "Đã ngừng phiên";
    }

    internal bool IsDedicatedWorker { get; set; }
    /// <summary>
    /// A dedicated worker must have its limiter attached before ApplyCpuLimit, otherwise applying
    /// throws and the status reports an error.
    /// </summary>
    internal void AttachWorkerBudget(BrowserCpuLimiter limiter) => _cpuLimiter = limiter;
    /// <summary>
    /// Reports 0 when no limiter is attached.
    /// </summary>
    internal uint CpuGroupProcessCount => _cpuLimiter?.ActiveProcessCount ?? 0;
    public int AppliedCpuLimitPercent { get; private set; }

    /// <summary>
    /// The cap applies only while hidden, with an environment and no background recovery or NPC
    /// trip. Otherwise the limiter is disabled. The percentage is always clamped to 1 to 2, so a
    /// stored 5 becomes 2 and 0 becomes 1.
    /// </summary>
    private void ApplyCpuLimit()
    {
        if (!IsHidden || _environment == null ||
            _backgroundRecoveryActive || _npcTripActive)
        {
            try
            {
                _cpuLimiter?.Disable();
                AppliedCpuLimitPercent = 0;
                CpuLimitStatus = _npcTripActive ? "CPU: tạm nới để đi bán đồ" :
                    _backgroundRecoveryActive ? "CPU: tạm nới để game tự nối lại" :
                    $"CPU nền: bấm Chạy nền · trần {Math.Clamp(Profile.BackgroundCpuPercent, 1, 2)}%";
            }
            catch (Win32Exception ex)
            { CpuLimitStatus = $"CPU nền: lỗi bỏ trần ({ex.NativeErrorCode})"; }
            return;
        }
        try
        {
            if (IsDedicatedWorker)
            {
                if (_cpuLimiter == null)
                    throw new InvalidOperationException("Thiếu nhóm CPU khởi tạo trước WebView.");
                _cpuLimiter.SetWorkerRate(Math.Clamp(Profile.BackgroundCpuPercent, 1, 2));
            }
            else
            {
                // Outside worker mode the limiter is created on first use and applied to the
                // environment's current browser process ids.
                _cpuLimiter ??= new BrowserCpuLimiter();
                _cpuLimiter.Apply(_environment.GetProcessInfos().Select(p => p.ProcessId),
                    Math.Clamp(Profile.BackgroundCpuPercent, 1, 2));
            }
            // Reading the rate back and comparing it makes an unconfirmed cap go to the catch, so
            // the status never claims a cap that was not read back.
            AppliedCpuLimitPercent = _cpuLimiter.ReadAppliedPercent();
            if (AppliedCpuLimitPercent !=
                Math.Clamp(Profile.BackgroundCpuPercent, 1, 2))
                throw new InvalidOperationException("Windows chưa xác nhận trần CPU.");
            CpuLimitStatus = $"CPU nền: trần {AppliedCpuLimitPercent}%";
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or COMException)
        {
            // On failure the reported percentage is whatever the limiter last recorded, or 0 when
            // there is none.
            AppliedCpuLimitPercent = _cpuLimiter?.AppliedPercent ?? 0;
            CpuLimitStatus = $"CPU nền: lỗi ({(ex as Win32Exception)?.NativeErrorCode.ToString() ?? "chưa áp dụng"})";
        }
    }

    public void EditBackgroundCpuLimit()
    {
        if (_remoteSession != null)
        { SendWorkerCommand("cpu-dialog", false, true); return; }
        // The form is created outside a using statement and disposed in the finally block below.
        var dialog = new Form { Text = "CPU nền · " + Profile.Label,
            ClientSize = new(560, 540), BackColor = Bg, ForeColor = StudioTheme.Text,
            Font = new("Segoe UI", 10), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
        try
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection =
                FlowDirection.TopDown, Padding = new(18), WrapContents = false };
            var label = StudioTheme.Label("Trần CPU cả nhóm WebView của tab khi chạy nền (%)", 10, false, null);
            var native = new CheckBox { Text = "Nền như Chrome · để game chuyển Auto cho server", AutoSize = true, ForeColor = StudioTheme.Accent, Checked = Profile.NativeBackgroundMode, Margin = new(0, 0, 0, 10) };
            var priority = new CheckBox { Text = "Giữ nhịp Auto nền (vẫn giới hạn CPU)", AutoSize = true, ForeColor = StudioTheme.Text, Checked = Profile.BackgroundAutoPriority, Margin = new(0,0,0,10) };
            var rate = new NumericUpDown { Minimum = 1, Maximum = 2,
                Value = Math.Clamp(Profile.BackgroundCpuPercent, 1, 2), Width = 100 };
            var screenDraws = new CheckBox { Text = "Giảm vẽ WebGL ra màn hình khi ẩn", AutoSize = true, ForeColor = StudioTheme.Text, Checked = Profile.BackgroundSkipScreenDraws, Margin = new(0,8,0,10) };
            var boostLabel = StudioTheme.Label("Tăng nhịp cập nhật nền thêm (FPS)", 10, false, null);
            var boost = new NumericUpDown { Minimum = 0, Maximum = 5,
                Value = Math.Clamp(Profile.BackgroundFpsBoost, 0, 5), Width = 100 };
            var target = StudioTheme.Label("", 10, false, StudioTheme.Accent);
            // The estimate is 16.67 / (1 + boost): a boost of 0 gives 16.7 ms and a boost of 2
            // gives 5.6 ms.
            boost.ValueChanged += (_, _) => target.Text =
                "Mục tiêu ước tính: " + (16.67 / (1 + (double)boost.Value)).ToString("0.0") + " ms/lần";
            target.Text = "Mục tiêu ước tính: " + (16.67 / (1 + (double)boost.Value)).ToString("0.0") + " ms/lần";
            priority.CheckedChanged += (_, _) => screenDraws.Enabled = !priority.Checked;
            // Native mode disables the other controls. The starting enabled state is set after the
            // handlers are attached, so the dialog opens consistent with the saved profile.
            native.CheckedChanged += (_, _) => { priority.Enabled = rate.Enabled = screenDraws.Enabled = boost.Enabled = !native.Checked; }; screenDraws.Enabled = !priority.Checked; if (native.Checked) priority.Enabled = rate.Enabled = screenDraws.Enabled = boost.Enabled = false;
            var note = StudioTheme.Label(
                "Mặc định: nhịp nền tự nhiên, không ép 60 callback/giây.\n" +
                "Không sửa timer, hàm vẽ hoặc trạng thái hiển thị của game.\n" +
                "Theo dõi phản hồi server; chưa nhận sẽ báo chưa xác nhận.\n" +
                "Đổi chế độ Chrome cần đóng/mở lại phiên đó khi thuận tiện.\n" +
                "CPU/RAM thực phụ thuộc game; không cam kết 400 MB/acc.", 10, false, StudioTheme.Muted);
            foreach (var control in new Control[]
                { label, boostLabel, target, note })
            {
                control.Dock = DockStyle.None; control.AutoSize = true;
                control.MaximumSize = new(520, 0); control.Margin = new(0, 0, 0, 8);
            }
            panel.Controls.Add(native); panel.Controls.Add(priority);
            panel.Controls.Add(label); panel.Controls.Add(rate);
            panel.Controls.Add(screenDraws);
            panel.Controls.Add(boostLabel); panel.Controls.Add(boost);
            panel.Controls.Add(target); panel.Controls.Add(note);
            // The profile is updated and the cap reapplied even if saving fails, in which case a
            // warning is shown. Saving is skipped in fixture mode.
            var apply = StudioTheme.Button("Áp dụng", (_, _) =>
            {
                Profile.NativeBackgroundMode = native.Checked; Profile.BackgroundAutoPriority = priority.Checked;
                Profile.BackgroundCpuPercent = Math.Clamp((int)rate.Value, 1, 2); Profile.BackgroundSkipScreenDraws = screenDraws.Checked;
                Profile.BackgroundFpsBoost = Math.Clamp((int)boost.Value, 0, 5);
                try { if (!_fixtureMode) ProfileStore.UpdateOne(Profile); }
                catch (Exception ex) { MessageBox.Show(dialog, "Đã áp dụng cho phiên này nhưng chưa lưu được: " + ex.Message, "CPU nền", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                ApplyCpuLimit(); NotifyChanged();
                dialog.DialogResult = DialogResult.OK;
            }, 130, true);
            panel.Controls.Add(apply);
            dialog.Controls.Add(panel);
            dialog.AcceptButton = apply;
            dialog.ShowDialog(Page.FindForm());
        }
        finally
        {
            dialog.Dispose(); }
    }

    public bool CpuEstimateReady { get; private set; }

    public AccountProfile Profile { get; }
    public Panel Page { get; }
    public event Action? Changed;

    /// <summary>
    /// When a remote session exists its Running flag decides. Otherwise the pane counts as started
    /// once the WebView core exists.
    /// </summary>
    public bool IsStarted => _remoteSession?.Running ?? _webView?.CoreWebView2 != null;
    public bool IsStarting => _starting || (_remoteSession?.Starting ?? false);
    /// <summary>
    /// Never hidden while not started.
    /// </summary>
    public bool IsHidden => IsStarted && (_remoteSession?.Hidden ?? _userHidden);
    public bool MemoryLowApplied => _memoryLowApplied;
    public DateTime LastBackgroundProbeUtc => _lastProbeUtc;
    public string LastBackgroundProbe => _lastProbe;
    public double EstimatedMemoryMb { get; private set; }
    public double EstimatedCpuPercent { get; private set; }
    public double PrivateMemoryMb { get; private set; }
    public double PeakMemoryMb { get; private set; }
    public double PeakPrivateMemoryMb { get; private set; }
    public string ProfileInfo => Profile.NickOrLabel + " · " + Profile.MaskedProxyLabel;
}
