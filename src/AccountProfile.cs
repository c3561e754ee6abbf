/*
 * Holds the settings of one account tab as a settings object serialized with System.Text.Json;
 * properties marked JsonIgnore, the two passwords and every derived display string, stay out of
 * the serialized form. The computed properties build proxy and name text from the stored fields,
 * and TryGetCharacterSlot turns a "#N" nickname into a zero-based slot index.
 */
using System.Text.Json.Serialization;

namespace DravaLia;

/// <summary>
/// One account tab. Passwords live in ProxySecretStore and GameCredentialStore, never in
/// profiles.json.
/// </summary>
public sealed class AccountProfile
{
    /// <summary>
    /// A new instance gets a fresh 32-digit hex GUID without hyphens; deserialization replaces it
    /// when the JSON carries an Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = "TK";
    public string GameNickname { get; set; } = "";
    public string GameUsername { get; set; } = "";
    [JsonIgnore] public string GamePassword { get; set; } = "";
    public bool RememberGameLogin { get; set; }
    public bool AutoReconnect { get; set; } = true;
    public bool AutoRestoreParty { get; set; }
    public long GameLoginRevision { get; set; }
    public string ProxyMode { get; set; } = "direct";
    public string ProxyHost { get; set; } = "";
    public int ProxyPort { get; set; }
    public string ProxyUser { get; set; } = "";
    [JsonIgnore] public string ProxyPassword { get; set; } = "";
    public bool RememberProxyPassword { get; set; }
    public int BackgroundCpuPercent { get; set; } = 2;
    public int BackgroundBudgetRevision { get; set; }
    public int BackgroundFpsBoost { get; set; }
    public bool KeepBackgroundTimers { get; set; }
    public bool NativeBackgroundMode { get; set; }
    public bool ExperimentalFps15 { get; set; }
    public bool BackgroundAutoPriority { get; set; }
    public bool BackgroundSkipScreenDraws { get; set; }
    public bool BackgroundCpuSaver { get; set; }
    public bool LowMemoryWhenHidden { get; set; }
    // The 170 MB budget; profiles.json keeps the flag's earlier name.
    [JsonPropertyName("ExperimentalRam250")] public bool ExperimentalRam170 { get; set; }
    public bool AutoSellEquipment { get; set; }
    public bool SellProtectedEquipment { get; set; }
    public bool SaleEcoMode { get; set; }
    public bool AutoFindSaleNpc { get; set; }
    public int SaleNpcFreeSlots { get; set; } = 5;
    public int AutoSaleQuickToggleRevision { get; set; }
    public SupplyRules Supply { get; set; } = new();
    public QuickTradeRules QuickTrade { get; set; } = new();

    [JsonIgnore] public string ProxyAuthority => ProxyHost + ":" + ProxyPort;
    [JsonIgnore] public string ProxyLabel => ProxyMode is "http" or "socks5" ? ProxyMode + "://" + ProxyAuthority : "Mạng gốc";
    /// <summary>
    /// Hides the host and shows the upper-cased mode and the port, adding a login note when
    /// ProxyUser is set, so the label can be shown without revealing where the proxy is.
    /// </summary>
    [JsonIgnore] public string MaskedProxyLabel => ProxyMode is "http" or "socks5"
        ? ProxyMode.ToUpperInvariant() + " ***:" + ProxyPort + (string.IsNullOrEmpty(ProxyUser) ? "" : " · có đăng nhập")
        : "Mạng gốc";
    [JsonIgnore] public string SavedProxyDisplay => ProxyLabel + (string.IsNullOrEmpty(ProxyUser) ? "" : " · user " + ProxyUser);
    /// <summary>
    /// A blank or whitespace-only nickname falls back to the tab label.
    /// </summary>
    [JsonIgnore] public string NickOrLabel => string.IsNullOrWhiteSpace(GameNickname) ? Label : GameNickname;

    /// <summary>
    /// A nickname written as "#N" (N from 1 to 6) names the character slot to pick when the game
    /// asks for one.
    /// </summary>
    public bool TryGetCharacterSlot(out int slot)
    {
        slot = -1;
        var text = GameNickname.Trim();
        // Surrounding spaces are trimmed first; "#0", "#7", "# 3" and "#12" are rejected and slot
        // stays -1.
        if (text.Length != 2 || text[0] != '#' || text[1] is < '1' or > '6') return false;
        // Converts the digit to a zero-based index: "#3" gives slot 2.
        slot = text[1] - '1';
        return true;
    }

    /// <summary>
    /// Adds 1 back for display, so "#3" shows as "ô 3/6".
    /// </summary>
    public string CharacterSlotDescription() => TryGetCharacterSlot(out var slot) ? $"ô {slot + 1}/6" : "chưa chọn ô";
}
