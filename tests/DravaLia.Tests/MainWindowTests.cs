/*
 * Drives MainForm through its non-public handlers by reflection to check account jobs that need no
 * running game. It covers numbered windows, the low-memory setting, the search filter, removal and
 * exit.
 */
namespace DravaLia.Tests;

public class MainWindowTests
{
    [Fact]
    public void AccountJobsThatNeedNoGame() => Harness.Ui(async () =>
    {
        var form = new MainForm();
        form.Show();
        await Task.Delay(300);
        var sessions = Window.Field<List<SessionPane>>(form, "_sessions");
        // The launcher creates "TK n" once and reuses it.
        Window.Call(form, "OpenNumberedWindow", 7);
        Window.Call(form, "OpenNumberedWindow", 7);
        var pane = Assert.Single(sessions, p => p.Profile.Label == "TK 7");
        pane.DisposeAccountWindow();
        Assert.Contains(ProfileStore.Load(), p => p.Id == pane.Profile.Id);
        Window.Call(form, "SetAllLowMemory", true, true);
        // The saved profile is polled for up to 10 s rather than read only once.
        await Harness.Until(() => ProfileStore.Load().Single(p => p.Id == pane.Profile.Id).LowMemoryWhenHidden, 10);
        Window.Field<TextBox>(form, "_search").Text = "không có tài khoản này";
        // A search that matches nothing hides the account's card, which is reached through the
        // name label's parent.
        Assert.False(Window.Field<Dictionary<SessionPane, (Label Name, Label Proxy, Label State)>>(form, "_cards")[pane].Name.Parent!.Visible);
        // RemoveSelected shows a modal confirmation, so it is posted with BeginInvoke and answered
        // Yes by AnswerAsync from this body.
        form.BeginInvoke(new Action(() => Window.Call(form, "RemoveSelected")));
        await Window.AnswerAsync(DialogResult.Yes);
        Assert.DoesNotContain(pane, sessions);
        Assert.DoesNotContain(ProfileStore.Load(), p => p.Id == pane.Profile.Id);
        // Closing hides the window to the tray; Thoát hẳn closes it.
        form.Close();
        Assert.False(form.IsDisposed);
        Window.Call(form, "ExitCompletely");
        Assert.True(form.IsDisposed);
    });
}
