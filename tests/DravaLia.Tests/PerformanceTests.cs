/*
 * Checks the background CPU and memory caps at several levels. It tests BrowserCpuLimiter
 * directly, and a fixture worker process whose hide, show and ram170 messages change the reported
 * caps. It also tests the per-account CPU dialog and the farm report, which compares an account's
 * last two EXP checkpoints.
 */
namespace DravaLia.Tests;

public class PerformanceTests
{
    [Fact]
    public void TheLimiterReadsBackItsRateAndBudget()
    {
        using var limiter = BrowserCpuLimiter.ForDedicatedWorker();
        limiter.SetWorkerRate(2);
        // Each setting is read back from the limiter, and Disable brings the applied rate back to
        // 0.
        Assert.Equal(2, limiter.ReadAppliedPercent());
        // The dedicated-worker limiter includes the current process.
        Assert.Contains(System.Diagnostics.Process.GetCurrentProcess().Id, limiter.ProcessIds());
        limiter.Disable();
        Assert.Equal(0, limiter.ReadAppliedPercent());
        limiter.SetWorkingSetBudget(true);
        // 170 MB is 170 × 1048576 = 178,257,920 bytes, and turning the budget off reads back 0.
        Assert.Equal(170L * 1048576, limiter.ReadWorkingSetBudget());
        limiter.SetWorkingSetBudget(false);
        Assert.Equal(0, limiter.ReadWorkingSetBudget());
    }

    [Fact]
    public void HidingCapsTheWorkerAndShowingLiftsIt() => Harness.Ui(async () =>
    {
        var states = new List<WorkerState>();
        using var remote = new RemoteSession(m => { if (m.State != null) states.Add(m.State); },
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TryHost.exe"));
        // The worker starts in fixture mode, and the wait below needs a running state with a
        // nonzero FixturePulse before any cap is set.
        await remote.ConnectAsync(new AccountProfile { Id = "cpu-fixture-" + Guid.NewGuid().ToString("N") }, fixture: true);
        await Harness.Until(() => states.Any(s => s.Running && s.FixturePulse > 0), 60);
        await remote.SendAsync(new WorkerMessage { Kind = "hide", Value = true });
        // Hiding applies the 2% cap, and showing later must bring AppliedCpu back to 0.
        await Harness.Until(() => states.Last() is { Hidden: true, AppliedCpu: 2 }, 20);
        Assert.Equal("CPU nền: trần 2%", states.Last().CpuStatus);
        // Persist = false switches the 170 MB cap without saving it. An empty status means the cap
        // is off.
        await remote.SendAsync(new WorkerMessage { Kind = "ram170", Value = true, Persist = false });
        await Harness.Until(() => states.Last().Ram170Status == "RAM170: trần 170 MB/tiến trình", 20);
        await remote.SendAsync(new WorkerMessage { Kind = "ram170", Value = false, Persist = false });
        await Harness.Until(() => states.Last().Ram170Status == "", 20);
        await remote.SendAsync(new WorkerMessage { Kind = "show", Value = true });
        await Harness.Until(() => states.Last() is { Hidden: false, AppliedCpu: 0 }, 20);
        await remote.SendAsync(new WorkerMessage { Kind = "stop" });
    });

    [Fact]
    public void TheCpuDialogSavesAndAppliesItsValues() => Harness.Ui(async () =>
    {
        var pane = new SessionPane(new AccountProfile { Id = "cpu-fixture-" + Guid.NewGuid().ToString("N"), Label = "cpu" }) { IsDedicatedWorker = true };
        pane.AttachWorkerBudget(BrowserCpuLimiter.ForDedicatedWorker());
        pane.EnsureAccountWindow().Show();
        await pane.StartOfflineCpuFixtureAsync();
        try
        {
            pane.HideGame();
            Assert.Equal(2, pane.AppliedCpuLimitPercent);
            // The dialog is modal, so it is opened with BeginInvoke and found by its title while
            // this body keeps running.
            pane.Page.BeginInvoke(new Action(pane.EditBackgroundCpuLimit));
            Form? dialog = null;
            await Harness.Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "CPU nền · cpu")) != null, 10);
            var rate = dialog!.Controls[0].Controls.OfType<NumericUpDown>().First();
            rate.Value = 1;
            // Applying 1 must both save it in the profile and apply it again to the hidden pane.
            dialog.Controls[0].Controls.OfType<Button>().Single(b => b.Text == "Áp dụng").PerformClick();
            await Harness.Until(() => !dialog.Visible, 10);
            Assert.Equal(1, pane.Profile.BackgroundCpuPercent);
            Assert.Equal(1, pane.AppliedCpuLimitPercent);
            Assert.Equal("CPU nền: trần 1%", pane.CpuLimitStatus);
        }
        finally { Harness.Stop(pane); }
    });

    [Fact]
    public void TheFarmComparisonReportsTheLastTwoCheckpoints()
    {
        var pane = new SessionPane(new AccountProfile { Label = "farm-" + Guid.NewGuid().ToString("N").Substring(0, 6) });
        FarmCheckpointHistory.Append(pane, 1000, 5, "a");
        Assert.Contains("hiện có 1", FarmComparison.CreateReport(pane.Profile.Label));
        // The first checkpoint is moved two hours back.
        var lines = File.ReadAllLines(FarmCheckpointHistory.PathOnDisk).ToList();
        // The last line with this label is the checkpoint just appended. Its first CSV field is a
        // quoted round-trip timestamp.
        var first = lines.FindLastIndex(l => l.Contains(pane.Profile.Label));
        var stamp = lines[first].Split(',')[0].Trim('"');
        lines[first] = lines[first].Replace(stamp, DateTime.Parse(stamp, null, System.Globalization.DateTimeStyles.RoundtripKind).AddHours(-2).ToString("o"));
        File.WriteAllLines(FarmCheckpointHistory.PathOnDisk, lines);
        FarmCheckpointHistory.Append(pane, 5000, null, "b");
        var report = FarmComparison.CreateReport(pane.Profile.Label);
        // The checkpoints are now 2 hours apart. EXP goes from 1000 to 5000, which is +4000, and
        // 4000 over 2 hours gives about 2000 per hour.
        Assert.Contains("EXP: 1000 → 5000 (+4000) · ≈ 2000/giờ", report);
        // The second checkpoint gave no item count, so the item line reports the count as missing.
        Assert.Contains("Vật phẩm: thiếu số", report);
    }
}
