/*
 * Checks gift codes from end to end. GiftCodeListStore.Parse turns pasted text into distinct codes
 * plus per-line errors, and SaveAt and LoadAt round-trip a list under a given root. A worker
 * process started through RemoteSession redeems codes, while a SessionPane that was never opened
 * answers without sending anything.
 */
namespace DravaLia.Tests;

public class GiftCodeTests
{
    [Fact]
    public void ParseMergesDuplicatesAndReportsInvalidLines()
    {
        var parsed = GiftCodeListStore.Parse("ABC\r\n\r\n  abc \nx y\nDEF-1_2\n" + new string('a', 129));
        Assert.Equal(new[] { "ABC", "DEF-1_2" }, parsed.Codes);
        Assert.Equal(1, parsed.DuplicateCount);
        Assert.Equal(2, parsed.Errors.Count);
        Assert.StartsWith("Dòng 4:", parsed.Errors[0]);
        Assert.StartsWith("Dòng 6:", parsed.Errors[1]);
        Assert.Single(GiftCodeListStore.Parse(new string('a', 128)).Codes);
        // C0 to C99 fill the list to 100 codes. A repeated c0 keeps it valid, but a new C100 makes
        // 101 codes and fails.
        var hundred = string.Join("\n", Enumerable.Range(0, 100).Select(i => "C" + i));
        Assert.True(GiftCodeListStore.Parse(hundred + "\nc0").IsValid);
        Assert.False(GiftCodeListStore.Parse(hundred + "\nC100").IsValid);
    }

    [Fact]
    public void ASavedListComesBack()
    {
        // This is a fresh folder, so the first load finds no saved list.
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Assert.Empty(GiftCodeListStore.LoadAt(root));
        GiftCodeListStore.SaveAt(["A", "B"], root);
        Assert.Equal(new[] { "A", "B" }, GiftCodeListStore.LoadAt(root));
    }

    [Fact]
    public void AWorkerRedeemsCodesWithTheGamesAnswer() => Harness.Ui(async () =>
    {
        WorkerState? last = null;
        // It is declared before construction so that the callback can copy Running back onto this
        // same session. last keeps the newest reported state.
        RemoteSession remote = null!;
        remote = new RemoteSession(m => { if (m.State != null) { remote.Running = m.State.Running; last = m.State; } },
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TryHost.exe"));
        using (remote)
        {
            var user = Harness.UniqueUser("gift");
            await remote.ConnectAsync(Harness.Account(user, user));
            // Redeeming waits until the reported state shows the character in the world, for up to
            // 90 s.
            await Harness.Until(() => last?.LiveConnection.World == true, 90);
            Assert.Equal("success", (await remote.RedeemGiftCodeAsync("WELCOME2026")).Status);
            // Redeeming the same code a second time is rejected, and so is an unknown code.
            Assert.Equal("rejected", (await remote.RedeemGiftCodeAsync("WELCOME2026")).Status);
            Assert.Equal("rejected", (await remote.RedeemGiftCodeAsync("NOPE123")).Status);
            await remote.SendAsync(new WorkerMessage { Kind = "stop" });
        }
        // An account that is not open answers at once, without sending the code.
        var closed = await new SessionPane(new AccountProfile()).RedeemGiftCodeAsync("X");
        Assert.Equal("unavailable", closed.Status);
        Assert.False(closed.Sent);
    });
}
