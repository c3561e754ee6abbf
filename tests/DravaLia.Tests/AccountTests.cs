namespace DravaLia.Tests;

public class AccountTests
{
    private static AccountProfile Proxied(string mode, string host, int port, string user = "", string password = "") => new()
    {
        Label = mode + port, ProxyMode = mode, ProxyHost = host, ProxyPort = port, ProxyUser = user, ProxyPassword = password
    };

    [Fact]
    public void PasswordsLiveInTheSecretStoresOnlyWhileRemembered()
    {
        var profile = Proxied("http", "127.0.0.3", 3129, "demo", "demo-pass");
        profile.RememberProxyPassword = true;
        profile.GameUsername = "acc1"; profile.GamePassword = "secret"; profile.RememberGameLogin = true;
        ProfileStore.Save(new[] { profile });
        var json = File.ReadAllText(ProfileStore.FilePath);
        Assert.DoesNotContain("demo-pass", json);
        Assert.DoesNotContain("secret", json);
        var loaded = ProfileStore.Load().Single(p => p.Id == profile.Id);
        Assert.Equal("demo-pass", loaded.ProxyPassword);
        Assert.Equal("secret", loaded.GamePassword);
        profile.RememberProxyPassword = false;
        ProfileStore.Save(new[] { profile });
        Assert.Equal("", ProxySecretStore.Load(profile));
        Assert.Equal("", ProfileStore.Load().Single(p => p.Id == profile.Id).ProxyPassword);
        Assert.True(Guid.TryParseExact(new AccountProfile().Id, "N", out _));
    }

    [Fact]
    public void ImportKeepsExistingAccountsAndAddsTheRestOnTheDirectNetwork()
    {
        var invalid = new List<int>();
        var imported = AccountImport.Parse("Acc S4|zed|pw\nnguyen01|ngpass\nonly\nTK Lan|lan_02|lanpass\nLAN_02|again", invalid);
        Assert.Equal(new[] { 3 }, invalid);
        var plan = AccountImport.CreatePlan(imported, new[] { new AccountProfile { Label = "Acc S4" } });
        Assert.Equal(new[] { "nguyen01", "TK Lan" }, plan.NewProfiles.Select(p => p.Label));
        Assert.All(plan.NewProfiles, p => Assert.True(p.ProxyMode == "direct" && p.RememberGameLogin));
        Assert.Equal(2, plan.ExistingAccounts.Count);
    }

    [Fact]
    public void ProxyTestAnswersForEveryModeAndLogin()
    {
        var working = new[]
        {
            new AccountProfile(), Proxied("http", "127.0.0.2", 3128), Proxied("http", "127.0.0.3", 3129, "demo", "demo-pass"),
            Proxied("socks5", "127.0.0.4", 1080), Proxied("socks5", "127.0.0.5", 1081, "demo", "demo-pass")
        };
        foreach (var profile in working)
            Assert.True(ProxyDiagnostics.TestAsync(profile).GetAwaiter().GetResult().TransportOk, profile.Label);
        var http = ProxyDiagnostics.TestAsync(Proxied("http", "127.0.0.3", 3129, "demo", "wrong")).GetAwaiter().GetResult();
        Assert.False(http.TransportOk);
        Assert.Contains("407", http.Message);
        Assert.False(ProxyDiagnostics.TestAsync(Proxied("socks5", "127.0.0.5", 1081, "demo", "wrong")).GetAwaiter().GetResult().TransportOk);
    }

    [Fact]
    public void QuickTradeRulesComeBackWithTheProfile()
    {
        var profile = new AccountProfile { Label = "trade" };
        QuickTradePreferenceStore.Save(profile.Id, new QuickTradeRules { Enabled = true, TargetCharacter = "x", ItemIds = [5] });
        ProfileStore.Save(new[] { profile });
        Assert.Equal("x", ProfileStore.Load().Single(p => p.Id == profile.Id).QuickTrade.TargetCharacter);
    }
}
