using Microsoft.Web.WebView2.WinForms;

namespace DravaLia.Tests;

public class ConnectionTests
{
    [Fact]
    public void RecoveryRules()
    {
        // Recovery needs every value as given here: out of the world, disconnected, a third value
        // of 0 and an empty fourth. Changing any one of them blocks it.
        Assert.True(CharacterEntryIntentController.ShouldRecover(new(false, "disconnected", 0, "")));
        Assert.False(CharacterEntryIntentController.ShouldRecover(new(false, "disconnected", 3, "")));
        Assert.False(CharacterEntryIntentController.ShouldRecover(new(false, "disconnected", 0, "paused")));
        Assert.False(CharacterEntryIntentController.ShouldRecover(new(true, "world", 0, "")));
        // A different channel is enough to miss. An empty checkpoint matches nothing, not even an
        // empty snapshot.
        var checkpoint = new RecoveryCheckpoint { Account = "a", Character = "a-1", ChannelId = 2 };
        Assert.True(checkpoint.Matches(new ConnectionSnapshot { Account = "a", Character = "a-1", ChannelId = 2 }));
        Assert.False(checkpoint.Matches(new ConnectionSnapshot { Account = "a", Character = "a-1", ChannelId = 3 }));
        Assert.False(new RecoveryCheckpoint().Matches(new ConnectionSnapshot()));
        // A snapshot without a slot must not read as slot 0, which would trigger a reconnect.
        Assert.Equal(-1, System.Text.Json.JsonSerializer.Deserialize<ConnectionSnapshot>("{\"World\":true}")!.Slot);
    }

    [Fact]
    public void TheJournalRecordsConnectionsAndKeepsTheLastEvents()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        var journal = new ConnectionJournal(path);
        // A fixed UTC clock keeps the displayed durations exact.
        var t0 = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
        journal.Observe("server-select", false, "x", t0);
        // Entering the world counts as a change and stamps ConnectedUtc.
        journal.Observe("world", true, "in", t0.AddSeconds(5), 10, 16.7, out var changed);
        Assert.True(changed && journal.Info.InWorld && journal.Info.ConnectedUtc == t0.AddSeconds(5));
        var count = journal.Events.Count;
        // Loading while still in the world is no change and adds no event.
        journal.Observe("loading", true, "map", t0.AddSeconds(9), 0, 0, out changed);
        Assert.False(changed);
        Assert.Equal(count, journal.Events.Count);
        journal.Observe("disconnected", false, "lost", t0.AddMinutes(1));
        Assert.Equal(t0.AddMinutes(1), journal.Info.DisconnectedUtc);
        // Disconnected at minute 1 and shown at minute 3, so it reads 2 minutes.
        Assert.Equal("Mất kết nối 2 phút · lost", journal.Info.Display(t0.AddMinutes(3)));
        // The journal keeps only the last 200 events. After 250 adds, e50 to e249 remain, and a
        // fresh journal read from the saved file ends with e249.
        for (int i = 0; i < 250; i++) journal.Add("test", "e" + i, t0);
        Assert.Equal(200, journal.Events.Count);
        journal.Save();
        Assert.Equal("e249", new ConnectionJournal(path).Events.Last().Message);
        // Clear empties the file as well as the list.
        journal.Clear();
        Assert.Empty(new ConnectionJournal(path).Events);
    }

    [Fact]
    public void ASavedLoginEntersTheWorldAndComesBackAfterADisconnection() => Harness.Ui(async () =>
    {
        var user = Harness.UniqueUser("conn");
        var pane = await Game.EnterAsync(Harness.Account(user, user));
        try
        {
            await Harness.GameAdminAsync("disconnect?user=" + user + "&reason=drop");
            // Each wait refreshes the connection itself, so the pane must get back into the world
            // within 60 s.
            await Harness.Until(() => pane.Connection.DisconnectedUtc != null, 20, pane.RefreshConnectionAsync, 1000);
            await Harness.Until(() => pane.Connection.InWorld, 60, pane.RefreshConnectionAsync, 2000);
            // Leaving the world to the server menu reconnects by itself too.
            await Harness.GameAdminAsync("disconnect?user=" + user + "&reason=exit");
            await Harness.Until(() => !pane.Connection.InWorld, 20, pane.RefreshConnectionAsync, 1000);
            await Harness.Until(() => pane.Connection.InWorld, 60, pane.RefreshConnectionAsync, 2000);
            // The history lists the events and clears them.
            var window = pane.Page.FindForm()!;
            // This is posted, not called, so the wait below can look for the history window while
            // it is open.
            window.BeginInvoke(new Action(pane.ShowConnectionHistory));
            Form? dialog = null;
            await Harness.Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Controls.Find("connectionEvents", true).Length > 0)) != null, 10);
            var list = (ListView)dialog!.Controls.Find("connectionEvents", true)[0];
            Assert.Contains(list.Items.Cast<ListViewItem>(), i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Any(s => s.Text == "disconnect"));
            // Normal login, channel and character screens are no stalled client: nothing was reloaded.
            Assert.DoesNotContain(list.Items.Cast<ListViewItem>(), i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Any(s => s.Text == "reload"));
            dialog.Close();
        }
        finally { Harness.Stop(pane); }
        // A stopped account's history clears the journal file that it lists.
        var stopped = new SessionPane(pane.Profile);
        // Reading Handle creates the control's handle, which BeginInvoke needs.
        _ = stopped.Page.Handle;
        stopped.Page.BeginInvoke(new Action(stopped.ShowConnectionHistory));
        Form? history = null;
        await Harness.Until(() => (history = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Controls.Find("connectionEvents", true).Length > 0)) != null, 10);
        var clear = history!.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).First(b => b.Text == "Xóa nhật ký");
        history.BeginInvoke(new Action(clear.PerformClick));
        // Clearing asks first, and Yes confirms it.
        await Window.AnswerAsync(DialogResult.Yes);
        history.Close();
        Assert.Empty(new ConnectionJournal(SessionPane.ConnectionFile(pane.Profile)).Events);
    });

    [Fact]
    public void ASilentOrStuckClientIsRecovered() => Harness.Ui(async () =>
    {
        var user = Harness.UniqueUser("stall");
        var pane = await Game.EnterAsync(Harness.Account(user, user));
        var core = pane.Page.Controls.OfType<WebView2>().Single().CoreWebView2!;
        try
        {
            // A page that stops reporting counts as in the world for 20 s after the last report, not for ever.
            await core.ExecuteScriptAsync("window.__ylConnection.snapshot = () => null");
            await pane.RefreshConnectionAsync();
            Assert.True(pane.LiveConnection.World);
            await Harness.Until(() => !pane.LiveConnection.World, 40, pane.RefreshConnectionAsync, 2000);
            // A client stuck loading outside the world gets two hard reloads, counted 1/2 and 2/2.
            const string stuck = "sessionStorage.loads = +(sessionStorage.loads || 0) + 1; " +
                "window.__ylConnection.snapshot = () => ({ Phase: 'loading', ClientPresent: true })";
            // Registered for every new document and also run on the current one. Each reload
            // therefore counts itself in sessionStorage, which survives reloads, and stays stuck.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(stuck);
            await core.ExecuteScriptAsync(stuck);
            await pane.RefreshConnectionAsync();
            Assert.Equal("Đang tải mới game, bỏ qua cache (1/2)", pane.StatusText);
            // These are four more passes over about 10 s. A count of 3 is the first load plus
            // exactly two reloads, so no third reload came. ExecuteScriptAsync answers in JSON,
            // hence the quotes.
            for (int i = 0; i < 4; i++) { await Task.Delay(2500); await pane.RefreshConnectionAsync(); }
            Assert.Equal("\"3\"", await core.ExecuteScriptAsync("sessionStorage.loads"));
        }
        finally { Harness.Stop(pane); }
    });

    [Fact]
    public void AWrongPasswordShowsTheCredentialsStatus() => Harness.Ui(async () =>
    {
        var user = Harness.UniqueUser("bad");
        var profile = Harness.Account(user, user);
        profile.GamePassword = "nope";
        // This uses StartAsync, not EnterAsync, because this login never reaches the world.
        var pane = await Harness.StartAsync(profile);
        try
        {
            await Harness.Until(() => pane.LiveConnection.Error == "credentials", 60, pane.RefreshConnectionAsync, 2000);
            await pane.RefreshConnectionAsync();
            Assert.Equal("Sai tài khoản/mật khẩu · nhấn KT · Retry", pane.StatusText);
            var account = await Harness.GameAdminAsync("state");
            // The bad password must leave the server with no logged-in session for this user.
            Assert.DoesNotContain(account["accounts"]!.AsArray(), a => (string?)a!["user"] == user && (bool)a["loggedIn"]!);
        }
        finally { Harness.Stop(pane); }
    });

    /// <summary>
    /// Two drops, two reconnects and a 40 s watch need a 400 s limit instead of the 180 s default.
    /// </summary>
    [Fact]
    public void APartyReformsAfterTheMemberReconnectsUnlessAnotherLeaderIsPreferred() => Harness.Ui(async () =>
    {
        string leaderUser = Harness.UniqueUser("lead"), memberUser = Harness.UniqueUser("memb");
        var leaderProfile = Harness.Account(leaderUser, leaderUser); leaderProfile.AutoRestoreParty = true;
        var memberProfile = Harness.Account(memberUser, memberUser); memberProfile.AutoRestoreParty = true;
        var leader = await Game.EnterAsync(leaderProfile);
        var member = await Game.EnterAsync(memberProfile);
        var panes = new[] { leader, member };
        // Each pass refreshes a pane's connection before its party presence, leader first.
        async Task Pass()
        {
            foreach (var pane in panes)
            {
                await pane.RefreshConnectionAsync();
                await PartyPresenceCoordinator.RefreshAsync(pane);
            }
        }
        Task<string> Script(SessionPane pane, string script) =>
            pane.Page.Controls.OfType<WebView2>().Single().CoreWebView2!.ExecuteScriptAsync(script);
        // The preference file sits in the data folder every test shares, so finally deletes it.
        var preference = Path.Combine(ProfileStore.Root, "party-restore-preference.json");
        try
        {
            // A character's name is its user followed by "-1".
            await Script(leader, $"game.party.invite('{memberUser}-1',0)");
            await Harness.Until(() => member.LiveConnection.IncomingLeader.Length > 0, 20, Pass, 1000);
            await Script(member, $"game.party.accept('{leaderUser}-1')");
            await Harness.Until(() => member.LastRecovery.PartyLeader == leaderUser + "-1" &&
                leader.LastRecovery.PartyMembers.Contains(memberUser + "-1"), 30, Pass, 1000);
            await Harness.GameAdminAsync("disconnect?user=" + memberUser + "&reason=drop");
            await Harness.Until(() => !member.LiveConnection.World, 20, Pass, 1000);
            // After the drop, the party forms again under the same leader.
            await Harness.Until(() => member.LiveConnection.PartyActive && member.LiveConnection.PartyLeader == leaderUser + "-1", 90, Pass, 2000);
            // A preference naming another leader keeps the party apart.
            File.WriteAllText(preference, System.Text.Json.JsonSerializer.Serialize(new PartyRestorePreference
            {
                Schema = 1, LeaderProfileId = Guid.NewGuid().ToString("N"), LeaderName = "other-1", ServerId = "mr1",
                ChannelId = member.LiveConnection.ChannelId, Members = ["other-1", memberUser + "-1"]
            }));
            await Harness.GameAdminAsync("disconnect?user=" + memberUser + "&reason=drop");
            await Harness.Until(() => !member.LiveConnection.World, 20, Pass, 1000);
            await Harness.Until(() => member.Connection.InWorld, 60, Pass, 2000);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // For 40 s of passes the member must stay out of any party.
            while (clock.Elapsed.TotalSeconds < 40) { await Pass(); Assert.False(member.LiveConnection.PartyActive); await Task.Delay(2000); }
        }
        finally
        {
            File.Delete(preference);
            Harness.Stop(leader); Harness.Stop(member);
        }
    }, 400);
}
