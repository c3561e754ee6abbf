/*
 * Runs real worker sessions. One pane opens directly and one through a SOCKS5 proxy, and each must
 * report its own exit IP and reach the login phase. The direct pane must then hide, show and close
 * as its window buttons dictate. A proxy on port 1 must fail the start, ExitIpRegistry must let
 * accounts share a normalized IP, and a worker process must report its session state over
 * RemoteSession.
 */
namespace DravaLia.Tests;

public class SessionTests
{
    [Fact]
    public void DirectAndSocksSessionsOpenTheGameThroughTheirOwnExitIp() => Harness.Ui(async () =>
    {
        var direct = await Harness.StartAsync(Harness.Account("direct"));
        var socks = Harness.Account("socks");
        socks.ProxyMode = "socks5"; socks.ProxyHost = "127.0.0.5"; socks.ProxyPort = 1081;
        socks.ProxyUser = "demo"; socks.ProxyPassword = "demo-pass";
        var proxied = await Harness.StartAsync(socks);
        try
        {
            foreach (var pane in new[] { direct, proxied })
            {
                Assert.True(pane.IsStarted);
                Assert.True(pane.BrowserProcessId > 0);
                // The game page runs the injected connection script.
                await Harness.Until(() => pane.LiveConnection.Phase == "login", 30, pane.RefreshConnectionAsync);
            }
            Assert.Equal("127.0.0.1", direct.ExitIp);
            Assert.Equal("127.0.0.5", proxied.ExitIp);
            direct.HideGame();
            Assert.True(direct.IsHidden);
            direct.ShowGame();
            Assert.False(direct.IsHidden);
            // The X on the account's own window runs it in the background and keeps the session.
            direct.Page.FindForm()!.Close();
            Assert.True(direct.IsStarted && direct.IsHidden);
            // Its "Đóng" asks first; a yes ends the session and the window the worker runs on.
            var stop = direct.Page.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Đóng");
            // The confirmation is modal, so the click is posted and answered from here. No keeps
            // the session and Yes ends it.
            direct.Page.BeginInvoke(new Action(stop.PerformClick));
            await Window.AnswerAsync(DialogResult.No);
            Assert.True(direct.IsStarted);
            direct.Page.BeginInvoke(new Action(stop.PerformClick));
            await Window.AnswerAsync(DialogResult.Yes);
            Assert.False(direct.IsStarted);
            // Ending the session also disposes the account window, so the page no longer has a
            // form.
            Assert.Null(direct.Page.FindForm());
        }
        finally { Harness.Stop(direct); Harness.Stop(proxied); }
        // Calling Stop on a session that has already ended leaves it stopped.
        Assert.False(direct.IsStarted);
    });

    [Fact]
    public void AProxyThatDoesNotAnswerFailsTheStart() => Harness.Ui(async () =>
    {
        var profile = Harness.Account("wrong-port");
        // Port 1 does not answer as a proxy, so the exit-IP check fails and StartOrShowAsync
        // throws before the session counts as started.
        profile.ProxyMode = "socks5"; profile.ProxyHost = "127.0.0.4"; profile.ProxyPort = 1;
        var pane = new SessionPane(profile) { IsDedicatedWorker = true };
        pane.AttachWorkerBudget(BrowserCpuLimiter.ForDedicatedWorker());
        pane.EnsureAccountWindow().Show();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(pane.StartOrShowAsync);
        Assert.StartsWith("IP: lỗi kiểm tra", error.Message);
        Assert.False(pane.IsStarted);
        Assert.StartsWith("Chưa mở được phiên", pane.StatusText);
        pane.DisposeAccountWindow();
    });

    [Fact]
    public void AccountsMayShareAnExitIpThatMustBeAnIp()
    {
        var registry = new ExitIpRegistry();
        Assert.True(registry.TryReserve("a", "Acc A", "127.0.0.1", out _));
        // The padded text and the IPv4-mapped IPv6 form both normalize to 127.0.0.1. Sharing an IP
        // is allowed, so the conflict text is empty.
        Assert.True(registry.TryReserve("b", "Acc B", " ::ffff:127.0.0.1 ", out var conflict));
        Assert.Equal("", conflict);
        Assert.Equal("127.0.0.1", ExitIpRegistry.Normalize(" ::ffff:127.0.0.1 "));
        // Text that is not an IP throws instead of returning false.
        Assert.Throws<FormatException>(() => registry.TryReserve("c", "Acc C", "không phải IP", out _));
    }

    [Fact]
    public void AWorkerProcessReportsItsSession() => Harness.Ui(async () =>
    {
        var states = new List<WorkerMessage>();
        var profile = Harness.Account("worker");
        using var remote = new RemoteSession(states.Add, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TryHost.exe"));
        await remote.ConnectAsync(profile);
        // Waits for a state that is running, no longer starting and has a browser process id.
        await Harness.Until(() => states.Any(m => m.State is { Running: true, Starting: false, BrowserPid: > 0 }), 60);
        var state = states.Last(m => m.Kind == "state").State!;
        Assert.Equal("127.0.0.1", state.ExitIp);
        Assert.Equal(profile.Id, state.Settings.Id);
        await remote.SendAsync(new WorkerMessage { Kind = "hide" });
        await Harness.Until(() => states.Last(m => m.Kind == "state").State!.Hidden, 20);
        await remote.SendAsync(new WorkerMessage { Kind = "stop" });
        // After stop, the worker sends an ended message.
        await Harness.Until(() => states.Any(m => m.Kind == "ended"), 20);
    });
}
