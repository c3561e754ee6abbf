using System.Net;
using System.Net.Sockets;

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
        // Neither password may appear in the saved JSON; Load brings them back from the secret
        // stores.
        var json = File.ReadAllText(ProfileStore.FilePath);
        Assert.DoesNotContain("demo-pass", json);
        Assert.DoesNotContain("secret", json);
        var loaded = ProfileStore.Load().Single(p => p.Id == profile.Id);
        Assert.Equal("demo-pass", loaded.ProxyPassword);
        Assert.Equal("secret", loaded.GamePassword);
        // Turning Remember off must also empty the stored proxy password.
        profile.RememberProxyPassword = false;
        ProfileStore.Save(new[] { profile });
        Assert.Equal("", ProxySecretStore.Load(profile));
        Assert.Equal("", ProfileStore.Load().Single(p => p.Id == profile.Id).ProxyPassword);
        // A new profile's Id is a Guid in "N" form: 32 hex digits, no dashes.
        Assert.True(Guid.TryParseExact(new AccountProfile().Id, "N", out _));
    }

    [Fact]
    public void AProfileFileThatCannotBeReadIsNotWrittenOver() => Harness.Ui(async () =>
    {
        ProfileStore.Save(new[] { new AccountProfile { Label = "kept" } });
        // Without its closing ']' the array cannot be parsed; the file must still be unchanged at
        // the end.
        var damaged = File.ReadAllText(ProfileStore.FilePath).TrimEnd().TrimEnd(']');
        File.WriteAllText(ProfileStore.FilePath, damaged);
        try
        {
            Assert.Throws<IOException>(() => ProfileStore.UpdateOne(new AccountProfile { Label = "new" }));
            // The main window says so and ends its start instead of showing no accounts.
            var form = new MainForm();
            // Posted rather than called, so AnswerAsync is already waiting when the start shows
            // its message box.
            SynchronizationContext.Current!.Post(_ => form.Show(), null);
            Assert.StartsWith("Không đọc được", await Window.AnswerAsync(DialogResult.OK));
            await Harness.Until(() => form.IsDisposed, 10);
            Assert.Equal(damaged, File.ReadAllText(ProfileStore.FilePath));
        }
        finally { File.Delete(ProfileStore.FilePath); }
    });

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
    public async Task TheProxyBridgeSendsEachPlainRequestToItsOwnHost()
    {
        // Two plain-HTTP hosts that keep connections alive, each answering with the port it was reached on.
        using var origin = new HttpListener();
        var ports = new int[2];
        for (int i = 0; i < ports.Length; i++)
        {
            // Port 0 lets the system choose a free port, released again for HttpListener to take.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start(); ports[i] = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            // A wildcard host, so requests carrying the names below still match.
            origin.Prefixes.Add($"http://*:{ports[i]}/");
        }
        origin.Start();
        _ = Task.Run(async () =>
        {
            while (origin.IsListening)
            {
                var context = await origin.GetContextAsync();
                var body = System.Text.Encoding.ASCII.GetBytes(context.Request.LocalEndPoint.Port.ToString());
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        using var bridge = new Socks5HttpBridge(Proxied("socks5", "127.0.0.4", 1080));
        using var client = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:" + bridge.LocalPort) });
        // Loopback addresses would bypass the proxy; the stand-in names map to this machine.
        var hosts = new[] { "play.melririx.com", "ip.echo.example" };
        // Hosts alternate, so a kept-alive connection reused for the other host would return the
        // wrong port.
        for (int i = 0; i < 4; i++)
            Assert.Equal(ports[i % 2].ToString(), await client.GetStringAsync($"http://{hosts[i % 2]}:{ports[i % 2]}/"));
    }

    [Fact]
    public void QuickTradeRulesComeBackWithTheProfile()
    {
        var profile = new AccountProfile { Label = "trade" };
        // The rules are stored apart under the profile Id; Load must attach them.
        QuickTradePreferenceStore.Save(profile.Id, new QuickTradeRules { Enabled = true, TargetCharacter = "x", ItemIds = [5] });
        ProfileStore.Save(new[] { profile });
        Assert.Equal("x", ProfileStore.Load().Single(p => p.Id == profile.Id).QuickTrade.TargetCharacter);
    }
}
