using System.Text.Json;

namespace DravaLia;

/// <summary>
/// Per-account quick trade: hand the listed items (game item ids) to one character. Also kept in
/// quick-trade-preferences/&lt;id&gt;.json, which wins over profiles.json on load.
/// </summary>
public sealed class QuickTradeRules
{
    public bool Enabled { get; set; }
    public string TargetCharacter { get; set; } = "";
    public List<int> ItemIds { get; set; } = [];
}

/// <summary>
/// The twin of SupplyPreferenceStore.
/// </summary>
internal static class QuickTradePreferenceStore
{
    private static string PathFor(string id) => Guid.TryParseExact(id, "N", out _)
        ? System.IO.Path.Combine(ProfileStore.Root, "quick-trade-preferences", id + ".json") : null;

    internal static void Apply(AccountProfile profile)
    {
        var path = PathFor(profile.Id);
        if (path == null || !System.IO.File.Exists(path)) return;
        try
        {
            // A missing, oversized, unreadable, malformed or invalid file leaves profile.QuickTrade as it was.
            if (new System.IO.FileInfo(path).Length > 8192) return;
            var loaded = JsonSerializer.Deserialize<QuickTradeRules>(System.IO.File.ReadAllText(path));
            if (loaded != null && Valid(loaded)) profile.QuickTrade = loaded;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or JsonException) { }
    }

    internal static bool Valid(QuickTradeRules r) =>
        r.TargetCharacter != null && r.TargetCharacter.Length <= 64 && r.ItemIds != null && r.ItemIds.Count <= 100 && r.ItemIds.All(id => id > 0);

    internal static void Save(string profileId, QuickTradeRules rules)
    {
        var path = PathFor(profileId) ?? throw new ArgumentException("Mã tài khoản không hợp lệ");
        if (!Valid(rules)) throw new ArgumentException("Quy tắc giao dịch nhanh không hợp lệ");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        System.IO.File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(rules));
        System.IO.File.Move(path + ".tmp", path, true);
    }
}
