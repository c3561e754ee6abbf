namespace DravaLia.Tests;

public class AutomationTests
{
    private static AccountProfile Seller(string user, bool sell)
    {
        var profile = Harness.Account(user, user);
        profile.AutoSellEquipment = sell;
        // Confirmation is off, so a trip buys without waiting for an answer. The targets are 30
        // health and 20 mana potions.
        profile.Supply = new SupplyRules
        {
            NativeAutoPurchaseEnabled = true, EnableHealthPurchase = true, HealthPotionItemId = 1001, HealthTargetCount = 30,
            HealthMaxUnitPrice = 50, EnableManaPurchase = true, ManaPotionItemId = 2001, ManaTargetCount = 20,
            ManaMaxUnitPrice = 50, MaxSpendPerVisit = 5000, RequireConfirmation = false
        };
        return profile;
    }

    /// <summary>
    /// Each poll refreshes the trip before the sale status, for up to 60 s.
    /// </summary>
    private static Task TripAsync(SessionPane pane, Func<bool> done) => Harness.Until(done, 60, async () =>
    {
        await pane.RefreshNpcTripAsync();
        await pane.RefreshAutoSaleStatusAsync();
    });

    [Fact]
    public void OnlyTheGameOriginGetsThePageScripts()
    {
        // Only https on the default port of this exact host counts. Another host, another port or
        // http is refused.
        Assert.True(AutoSaleScript.IsGameOrigin("https://play.melririx.com/"));
        Assert.False(AutoSaleScript.IsGameOrigin("https://play.webgame.example/"));
        Assert.False(AutoSaleScript.IsGameOrigin("https://play.melririx.com:8443/"));
        Assert.False(AutoSaleScript.IsGameOrigin("http://play.melririx.com/"));
    }

    [Fact]
    public void ATripSellsUnprotectedEquipmentAndBuysPotionsToTheTarget() => Harness.Ui(async () =>
    {
        var user = Harness.UniqueUser("sale");
        var pane = await Game.EnterAsync(Seller(user, true));
        try
        {
            await Game.SetBagAsync(user, 1000);
            await pane.RequestNpcTripAsync();
            // Of the five equipment items SetBagAsync puts in the bag, 504 is protected and 505 is
            // locked. Three are sold and those two remain.
            await TripAsync(pane, () => pane.SaleStatusText.Contains("đã bán 3"));
            // Health goes from the 5 in the bag up to the target of 30, and mana from none to 20.
            var account = await Harness.PollAsync(() => Game.AccountAsync(user), a => Game.Count(a, 2001) == 20, 30);
            Assert.Equal(30, Game.Count(account, 1001));
            var equipment = account["items"]!.AsArray().Where(i => (string?)i!["kind"] == "equipment").Select(i => (int)i!["itemId"]!);
            Assert.Equal(new[] { 504, 505 }, equipment.OrderBy(i => i));
            Assert.Contains(pane.SaleStatusText, DiagnosticsHistory.Summary(new[] { pane }));
        }
        finally { Harness.Stop(pane); }
    });

    [Fact]
    public void WithSaleOffNothingIsSoldAndShortGoldBuysNothing() => Harness.Ui(async () =>
    {
        var user = Harness.UniqueUser("nosale");
        var pane = await Game.EnterAsync(Seller(user, false));
        try
        {
            // With sale off and only 100 gold, the trip reports short gold and the bag stays as
            // set: 5 equipment, 5 health, 0 mana.
            await Game.SetBagAsync(user, 100);
            await pane.RequestNpcTripAsync();
            await TripAsync(pane, () => pane.SaleStatusText.Contains("thiếu vàng"));
            var account = await Game.AccountAsync(user);
            Assert.Equal(5, account["items"]!.AsArray().Count(i => (string?)i!["kind"] == "equipment"));
            Assert.Equal(5, Game.Count(account, 1001));
            Assert.Equal(0, Game.Count(account, 2001));
        }
        finally { Harness.Stop(pane); }
    });

    [Fact]
    public void AnNpcTripLiftsTheCpuCapAndCanBeCancelled() => Harness.Ui(async () =>
    {
        var user = Harness.UniqueUser("trip");
        var pane = await Game.EnterAsync(Seller(user, true));
        try
        {
            await Game.SetBagAsync(user, 1000);
            await pane.RequestNpcTripAsync();
            await TripAsync(pane, () => pane.CpuLimitStatus == "CPU: tạm nới để đi bán đồ");
            // A second request while the trip runs cancels it, and the account leaves the NPC.
            await pane.RequestNpcTripAsync();
            Assert.Equal("Đã hủy lượt đi NPC", pane.StatusText);
            await Harness.PollAsync(() => Game.AccountAsync(user), a => !a["atNpc"]!.GetValue<bool>(), 20);
        }
        finally { Harness.Stop(pane); }
    });
}
