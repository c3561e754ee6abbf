using System.IO;
using System.Text.Json;
using System.Security.Principal;

namespace DravaLia;

/// <summary>
/// Persists every profile to one JSON file under local app data. Each read and write runs under a
/// named mutex scoped to the current Windows user.
/// </summary>
public static class ProfileStore
{
    private const string DataFolder = "MelriRixCommercial";
    private const string StoreMutexPrefix = $@"Local\MelriRixCommercial.ProfileStore.";
    /// <summary>
    /// The name ends with the user's SID (off Windows, the user name), so only sessions of the same
    /// user contend. If there is no SID, the name is the prefix alone.
    /// </summary>
    private static readonly Mutex StoreMutex = new(false, StoreMutexPrefix + (IsWindows ? WindowsIdentity.GetCurrent().User?.Value : Environment.UserName));
    internal static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
    /// <summary>
    /// Mono has no SID (WindowsIdentity.User throws) and its named mutexes are process-local, so
    /// there the outermost lease also holds a byte-range lock on profiles.lock, which excludes other
    /// processes. Only the mutex owner touches these two fields.
    /// </summary>
    private static FileStream? _processLock;
    private static int _leaseDepth;

    private static IDisposable LockStore()
    {
        // Tránh ghi chồng từ hai phiên ứng dụng của cùng người dùng.
        try
        {
            // Waits at most ten seconds, then fails with IOException instead of blocking forever.
            if (!StoreMutex.WaitOne(TimeSpan.FromSeconds(10)))
                throw new IOException("Cấu hình đang được phiên khác cập nhật.");
        }
        catch (AbandonedMutexException)
        {
            // Tiến trình từng giữ khóa đã kết thúc bất thường; nhận quyền và tiếp tục.
        }
        if (_leaseDepth++ == 0 && !IsWindows)
        {
            try { _processLock = LockFile(); }
            catch { _leaseDepth = 0; StoreMutex.ReleaseMutex(); throw; }
        }
        return new StoreLease();
    }

    internal static FileStream LockFile(string name = "profiles.lock", int seconds = 10)
    {
        Directory.CreateDirectory(Root);
        var file = new FileStream(Path.Combine(Root, name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Like the mutex, waits at most ten seconds unless told otherwise.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(50))
        {
            try { file.Lock(0, 1); return file; }
            catch (IOException) when (DateTime.UtcNow < deadline) { }
            catch (IOException) { file.Dispose(); throw new IOException("Cấu hình đang được phiên khác cập nhật."); }
        }
    }

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        DataFolder);

    public static string FilePath => Path.Combine(Root, "profiles.json");

    public static List<AccountProfile> Load()
    {
        using (LockStore())
        {
        // A missing file gives an empty list. A file that is there but can't be read fails the
        // call, so no caller takes it for an empty list and saves that over the stored profiles.
        if (!File.Exists(FilePath)) return [];
        try
        {
            var list = JsonSerializer.Deserialize<List<AccountProfile>>(File.ReadAllText(FilePath)) ?? [];
            foreach (var p in list)
            {
                // Fields absent from older JSON deserialize as null; filling them here spares
                // later code from null checks.
                p.GameNickname ??= "";
                p.GameUsername ??= "";
                p.ProxyUser ??= "";
                p.ProxyHost ??= "";
                p.Label ??= "TK";
                p.Supply ??= new SupplyRules();
                p.QuickTrade ??= new QuickTradeRules();
                UpgradeCpuBudget(p);
                UpgradeSaleQuickToggle(p);
            }
            // Keeps only Ids in Guid "N" form (32 hex digits), which later name a browser-data
            // folder. For a duplicate Id, the first entry in file order wins.
            var loaded = list
                .Where(p => Guid.TryParseExact(p.Id, "N", out _))
                .GroupBy(p => p.Id)
                .Select(g => g.First())
                .ToList();
            foreach (var p in loaded)
            {
                // Passwords are replaced from their own stores, or blanked when not remembered.
                p.ProxyPassword = p.RememberProxyPassword ? ProxySecretStore.Load(p) : "";
                p.GamePassword = p.RememberGameLogin ? GameCredentialStore.Load(p) : "";
                SupplyPreferenceStore.Apply(p);
                QuickTradePreferenceStore.Apply(p);
            }
            return loaded;
        }
        catch (Exception ex) when (ex is not IOException)
        {
            throw new IOException("Không đọc được " + FilePath + ": " + ex.Message, ex);
        }
        }
    }

    public static void Save(IEnumerable<AccountProfile> profiles)
    {
        using (LockStore())
        {
        Directory.CreateDirectory(Root);
        var temp = FilePath + ".tmp";
        var list = profiles.ToList();
        List<AccountProfile> persisted;
        try
        {
            // Re-reads the file on disk so newer game-login data saved by another session can be
            // merged below.
            persisted = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<AccountProfile>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (JsonException)
        {
            persisted = [];
        }
        // Entries with no Id are skipped. Among duplicates, the one with the highest
        // GameLoginRevision wins.
        var persistedById = persisted
            .Where(p => p != null && !string.IsNullOrEmpty(p.Id))
            .GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.GameLoginRevision).First());
        foreach (var profile in list)
        {
            if (persistedById.TryGetValue(profile.Id, out var saved))
                MergeGameLoginMetadata(profile, saved);
        }
        foreach (var p in list)
        {
            // Applies the same limits as UpgradeCpuBudget and marks both upgrades done, so
            // reloading this file changes nothing.
            p.BackgroundCpuPercent = Math.Clamp(p.BackgroundCpuPercent, 1, 2);
            p.BackgroundBudgetRevision = 2;
            p.AutoSaleQuickToggleRevision = Math.Max(p.AutoSaleQuickToggleRevision, 1);
            ProxySecretStore.Save(p);
            GameCredentialStore.Save(p);
        }
        // Writing to a temp file and then moving it over the target means a failed write leaves
        // the previous file whole.
        File.WriteAllText(temp, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, FilePath, true);
        }
    }

    internal static void MergeGameLoginMetadata(AccountProfile incoming, AccountProfile saved)
    {
        if (!string.Equals(incoming.Id, saved.Id, StringComparison.Ordinal)) return;
        // Only a strictly newer saved revision wins; equal revisions keep the incoming values.
        if (saved.GameLoginRevision <= incoming.GameLoginRevision)
            return;

        // Giữ dữ liệu mịn hơn của bản được tải vào, nhưng thông tin tài khoản game mới hơn
        // phải sống sót qua lần lưu tổng thể kế tiếp của phiên cũ.
        incoming.GameUsername = saved.GameUsername ?? "";
        incoming.RememberGameLogin = saved.RememberGameLogin;
        incoming.AutoReconnect = saved.AutoReconnect;
        incoming.AutoRestoreParty = saved.AutoRestoreParty;
        incoming.GameLoginRevision = saved.GameLoginRevision;
        // Mật khẩu cũ trong bộ nhớ bản này không được ghi đè lần lưu mới hơn.
        incoming.GamePassword = "";
    }

    public static void UpdateOne(AccountProfile profile)
    {
        using (LockStore())
        {
        // Load and Save take the same mutex again. A Mutex is reentrant on its owning thread and
        // each nested lease releases once, so the whole read-modify-write stays exclusive.
        var all = Load();
        var idx = all.FindIndex(p => p.Id == profile.Id);
        if (idx >= 0) all[idx] = profile; else all.Add(profile);
        Save(all);
        }
    }

    /// <summary>Mỗi hồ sơ một thư mục dữ liệu trình duyệt riêng.</summary>
    public static string GetBrowserDataFolder(AccountProfile profile) =>
        Path.Combine(Root, "browser-data", profile.Id);

    /// <summary>
    /// One-time migration: auto-sell becomes on for every profile. Profiles that had it off also
    /// get protected-gear selling off.
    /// </summary>
    internal static void UpgradeSaleQuickToggle(AccountProfile profile)
    {
        if (profile.AutoSaleQuickToggleRevision >= 1)
            return;
        if (!profile.AutoSellEquipment)
            profile.SellProtectedEquipment = false;
        profile.AutoSellEquipment = true;
        profile.AutoSaleQuickToggleRevision = 1;
    }

    internal static void UpgradeCpuBudget(AccountProfile profile)
    {
        if (profile.BackgroundBudgetRevision >= 2)
            return;
        // Only a value of 1 from before any revision is raised to 2. At revision 1, a value of 1
        // stays 1.
        if (profile.BackgroundBudgetRevision < 1 && profile.BackgroundCpuPercent == 1)
            profile.BackgroundCpuPercent = 2;
        profile.BackgroundCpuPercent = Math.Clamp(profile.BackgroundCpuPercent, 1, 2);
        profile.BackgroundBudgetRevision = 2;
    }

    /// <summary>
    /// ReleaseMutex only works on the owning thread, so a lease must be disposed on the thread that
    /// took it.
    /// </summary>
    private sealed class StoreLease : IDisposable
    {
        public void Dispose()
        {
            if (--_leaseDepth == 0) { _processLock?.Dispose(); _processLock = null; }
            StoreMutex.ReleaseMutex();
        }
    }
}
