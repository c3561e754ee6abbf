using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DravaLia;

/// <summary>
/// One small file per profile and kind under secrets/, encrypted with ProtectedData for the current
/// user (Windows DPAPI; under Mono a key pair in the user's profile). The profile's Id is the
/// entropy, so a file copied to another profile does not decrypt. Ids that are not "N" GUIDs have no
/// file: Load gives "", Save and Delete do nothing.
/// </summary>
internal static class SecretFile
{
    private static string? PathFor(AccountProfile profile, string kind) => Guid.TryParseExact(profile.Id, "N", out _)
        ? Path.Combine(ProfileStore.Root, "secrets", profile.Id + "." + kind) : null;

    internal static string Load(AccountProfile profile, string kind)
    {
        var path = PathFor(profile, kind);
        if (path == null || !File.Exists(path)) return "";
        try
        {
            var data = ProtectedData.Unprotect(File.ReadAllBytes(path), Encoding.UTF8.GetBytes(profile.Id), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { return ""; }
    }

    /// <summary>
    /// A secret is kept only while it is remembered. A remembered but empty password leaves the stored
    /// one, so a profile whose password was blanked in memory keeps its saved login.
    /// </summary>
    internal static void Save(AccountProfile profile, string kind, bool remember, string secret)
    {
        var path = PathFor(profile, kind);
        if (path == null) return;
        if (!remember) { File.Delete(path); return; }
        if (string.IsNullOrEmpty(secret)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(profile.Id), DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path + ".tmp", data);
        File.Move(path + ".tmp", path, true);
    }

    internal static void Delete(AccountProfile profile, string kind)
    {
        var path = PathFor(profile, kind);
        if (path != null) File.Delete(path);
    }
}

internal static class ProxySecretStore
{
    internal static string Load(AccountProfile profile) => SecretFile.Load(profile, "proxy");
    internal static void Save(AccountProfile profile) => SecretFile.Save(profile, "proxy", profile.RememberProxyPassword, profile.ProxyPassword);
    internal static void Delete(AccountProfile profile) => SecretFile.Delete(profile, "proxy");
}

internal static class GameCredentialStore
{
    internal static string Load(AccountProfile profile) => SecretFile.Load(profile, "game");
    internal static void Save(AccountProfile profile) => SecretFile.Save(profile, "game", profile.RememberGameLogin, profile.GamePassword);
    internal static void Delete(AccountProfile profile) => SecretFile.Delete(profile, "game");
}
