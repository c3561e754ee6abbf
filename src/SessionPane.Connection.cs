using Microsoft.Web.WebView2.Core;
using System.Text.Json;

namespace DravaLia;

/// <summary>
/// Automatic login, channel and character entry, and reconnection, driven from RefreshConnectionAsync.
/// </summary>
public sealed partial class SessionPane
{
    /// <summary>
    /// On the login screen the page script is given the remembered channel and character ahead of
    /// time, so it walks on as soon as the saved login passes.
    /// </summary>
    private void WarmServerSelectIfEnabled()
    {
        if (!Profile.RememberGameLogin || !Profile.AutoReconnect || LastRecovery.ChannelId <= 0 ||
            _webView?.CoreWebView2 is not { } core) return;
        _ = core.ExecuteScriptAsync(ReconnectScript(ReconnectTarget(LiveConnection)));
    }

    /// <summary>
    /// Hands the saved login to GameLogin.js again with a new revision, which allows one more submit.
    /// At most every 10 s; after 4 tries the caller stops automatic login.
    /// </summary>
    private async Task TryLoginAsync(CoreWebView2 core, ConnectionSnapshot state, DateTime now)
    {
        if (!Profile.RememberGameLogin || !Profile.AutoReconnect || _connectionLoginAttempts >= 4 ||
            now < _connectionNextActionUtc) return;
        _connectionNextActionUtc = now.AddSeconds(10);
        _connectionLoginAttempts++;
        ConnectionNotice("login", $"Tự đăng nhập bằng tài khoản đã lưu ({_connectionLoginAttempts}/4)");
        SetStatus("Đang tự đăng nhập");
        await ApplyGameLoginAsync(true);
    }

    /// <summary>
    /// Asks the page script to walk to the remembered channel and character (from a dropped session,
    /// the channel screen or the character screen). Once sent, not again for 8 s, so one walk can finish.
    /// </summary>
    private async Task TryReconnectAsync(CoreWebView2 core, ConnectionSnapshot state, DateTime now, bool disconnected)
    {
        if (!Profile.AutoReconnect || now < _connectionNextActionUtc) return;
        var target = ReconnectTarget(state);
        // Without a remembered place only a saved login enters the game by itself.
        if (target.character.Length == 0 && LastRecovery.ChannelId <= 0 && !Profile.RememberGameLogin) return;
        var raw = await core.ExecuteScriptAsync(ReconnectScript(target)).WaitAsync(TimeSpan.FromSeconds(3));
        if (raw != "\"reconnect-sent\"") return;
        _connectionNextActionUtc = now.AddSeconds(8);
        var where = $"kênh {target.channel} · " + (target.character.Length > 0 ? target.character :
            target.slot >= 0 ? $"ô {target.slot + 1}/6" : "nhân vật đầu");
        ConnectionNotice(disconnected ? "reconnect" : "enter",
            (disconnected ? "Mất kết nối · tự nối lại " : "Tự vào game · ") + where);
        SetStatus((disconnected ? "Đang nối lại " : "Đang vào ") + where);
    }

    /// <summary>
    /// The remembered place when it belongs to the account on screen; otherwise the game's own last
    /// channel (or 1) and the configured slot (or the first).
    /// </summary>
    private (int channel, int slot, string character) ReconnectTarget(ConnectionSnapshot state)
    {
        var own = LastRecovery.ChannelId > 0 && (state.Account.Length == 0 || state.Account == LastRecovery.Account);
        if (own) return (LastRecovery.ChannelId, LastRecovery.Slot, LastRecovery.Character);
        var channel = int.TryParse(state.NativeTarget.Replace("channel-", ""), out var quick) && quick > 0 ? quick : 1;
        return (channel, Profile.TryGetCharacterSlot(out var slot) ? slot : 0, "");
    }

    private static string ReconnectScript((int channel, int slot, string character) target) =>
        "window.__ylConnection?.reconnect(" + JsonSerializer.Serialize(
            new { target.channel, target.slot, target.character }) + ")";

    internal Task AcceptRememberedPartyAsync() =>
        _connectionEnabled && LiveConnection.World && _webView?.CoreWebView2 is { } core ?
            TryAcceptRememberedPartyAsync(core, LiveConnection, DateTime.UtcNow) : Task.CompletedTask;
}
