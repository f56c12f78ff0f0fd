/*
 * Exercises the margin dashboard, the buy and sell grid planners, and the shell's status line, tab
 * navigation and link opening. The margin tests run inside WithBitfinex, which swaps the shared
 * database's Bitfinex connection and margin assets for a chosen demo key and collateral, then puts
 * the earlier rows back. Each key leads to a different account in the assertions. The grid tests
 * reset every input before adding levels. The link tests point PATH at an empty directory so that
 * no opener exists, then read the refused target out of the exception message.
 */
using System.Text.RegularExpressions;
using CryptoApp.Core;
using CryptoApp.Core.ViewModels;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Models.CryptoCompare;
using Xunit;

namespace CryptoApp.Tests;

/// <summary>Jobs G1–G2 (margin), T1–T2 (grid planners) and S3–S5 (status, navigation, links, tracking).</summary>
public class MarginToolsShellTests
{
    /// <summary>
    /// The exact error text shown when no Bitfinex connection is stored.
    /// </summary>
    const string NoKey = "Bitfinex API Key not found, please add one in the wallet tab.";

    /// <summary>
    /// Builds a margin wallet row: count is the coin amount and usd its dollar value.
    /// </summary>
    static DbExchangeAsset MarginAsset(string name, decimal count, decimal usd) =>
        new() { Exchange = "Bitfinex", Context = "Margin", ShortName = name, CoinCount = count, CurrentUSDValue = usd };

    /// <summary>The margin wallet of account 1 as a sync stores it (USD 8000, UST 2500 at 1.0005, BTC 0.05 at 64000).</summary>
    static DbExchangeAsset[] Account1Collateral() =>
        [MarginAsset("USD", 8000, 8000), MarginAsset("UST", 2500, 2501.25m), MarginAsset("BTC", 0.05m, 3200)];

    /// <summary>
    /// Runs <paramref name="body"/> with one "Bitfinex" connection (none when key is null) and the given margin
    /// collateral in the shared DB. Bitfinex rows stored by others are set aside meanwhile and put back after.
    /// </summary>
    static async Task WithBitfinex(string? key, DbExchangeAsset[] collateral, Func<MarginTradingViewModel, Task> body)
    {
        var db = TestApp.Get<IDBContextWrapper>().Instance;
        // The rows already present are kept in memory so the finally block can add them back once
        // the test's own rows are gone.
        var asideConnections = db.ExchangeConnections.Where(c => c.Name == "Bitfinex").ToList();
        var asideAssets = db.ExchangeAssets.Where(a => a.Exchange == "Bitfinex" && a.Context == "Margin").ToList();
        db.ExchangeConnections.RemoveRange(asideConnections);
        db.ExchangeAssets.RemoveRange(asideAssets);
        // The secret is the key with -key- replaced by -secret-, so bitfinex-demo-key-1 becomes
        // bitfinex-demo-secret-1. A null key stores no connection at all.
        var connection = key is null ? null : new DbExchangeConnection { Name = "Bitfinex", Key = key, Secret = key.Replace("-key-", "-secret-") };
        if (connection is not null) db.ExchangeConnections.Add(connection);
        db.ExchangeAssets.AddRange(collateral);
        db.SaveChanges();
        try
        {
            // The view model is resolved only after the rows are saved. The body has to call
            // ReLoad for the view model to read them.
            await body(TestApp.Get<MarginTradingViewModel>());
        }
        finally
        {
            // Removes exactly the objects added above, then restores the set-aside rows, all in
            // one SaveChanges.
            if (connection is not null) db.ExchangeConnections.Remove(connection);
            db.ExchangeAssets.RemoveRange(collateral);
            db.ExchangeConnections.AddRange(asideConnections);
            db.ExchangeAssets.AddRange(asideAssets);
            db.SaveChanges();
        }
    }

    [Fact]
    public async Task MarginDashboardLoadsBothPositionsThroughBitfinexOrTellsThatNoConnectionExists()
    {
        await WithBitfinex(null, [], async vm =>
        {
            // With no connection stored, ReLoad reports NoKey instead of loading.
            await vm.ReLoad();
            Assert.Equal(NoKey, vm.ErrorMessage);
        });

        await WithBitfinex("bitfinex-demo-key-1", Account1Collateral(), async vm =>
        {
            await vm.ReLoad();
            Assert.Empty(vm.ErrorMessage);
            Assert.Equal(["tBTCUSD", "tETHBTC"], vm.MarginPositions.Select(p => p.Symbol));
            Assert.Equal([300m, 192m], vm.MarginPositions.Select(p => p.ProfitLossInUsd)); // ETH/BTC P/L converted at 64000
            Assert.Equal(70000m, vm.MarginPositions[0].TakeProfitPrice);
            Assert.Null(vm.MarginPositions[1].TakeProfitPrice); // its only order is a stop loss
            Assert.Equal("2 open · 2 active orders", vm.PositionSummaryText);
            Assert.Equal("$13,701.25", vm.TotalCollateralText);
            // Shares of the 13,701.25 collateral, largest first: 8000 is 58.4%, 3200 is 23.4% and
            // 2501.25 is 18.3%.
            Assert.Equal(["USD 58.4%", "BTC 23.4%", "UST 18.3%"], vm.CollateralBreakdown.Select(c => c.LegendText));
            Assert.Equal("$14,189.67", vm.EquityText);
            Assert.Equal("-$3.58", vm.TotalFundingCostText);
            Assert.Equal("232.6%", vm.NetEquityMarginText);
            Assert.Equal("MediumSeaGreen", vm.MarginHealthColor);
            Assert.Equal("$3,050.00", vm.RequiredEquityText); // Bitfinex's own margin minimum
            // 3,050 required over 14,189.67 of equity is 21.49%, shown as 21.5%.
            Assert.Equal("21.5% of equity used (margin call at 100%)", vm.MarginUsageText);
            Assert.Equal("No margin call", vm.CrashToleranceText);
            Assert.StartsWith("FRR fUST 0.021%/day", vm.FundingProjectedText);
            Assert.Contains(vm.AccountStats, s => s.Name == "Margin net (Bitfinex): " && s.FormatedValue == "$14,181.12");
            Assert.Contains(vm.AccountStats, s => s.Name == "Fees maker / taker: " && s.FormatedValue == "0.1% / 0.2%");
            Assert.Contains(vm.AccountStats, s => s.Name == "Tradable BTC/USD: " && s.FormatedValue == "$35,000.50");
            Assert.Equal(["tSOLUSD", "tBTCUSD"], vm.ClosedPositions.Select(p => p.Symbol)); // the 150-day-old one is out
            Assert.Equal("2 closed (3 months) · realized P/L +$2,270.00", vm.RealizedPnlText);
            Assert.True(DateTime.UtcNow - vm.Snapshots.Last().RecordDate < TimeSpan.FromMinutes(30));
            // Counted so the immediate second reload can be shown to add none.
            int snapshots = vm.Snapshots.Count;
            await vm.ReLoad();
            Assert.Equal(snapshots, vm.Snapshots.Count); // at most one snapshot per 30 minutes
        });

        // A wrong key is reported instead of showing the positions loaded before.
        await WithBitfinex("bitfinex-demo-key-9", [], async vm =>
        {
            await vm.ReLoad();
            // The load failure is reported, and the loading flag still ends.
            Assert.StartsWith("Cannot load Bitfinex exchange. Error message: ", vm.ErrorMessage);
            Assert.False(vm.IsLoading);
        });

        // A short counts at its full value: equity 10,198.50 over 6,600.00 of ETH sold.
        await WithBitfinex("bitfinex-demo-key-3", [MarginAsset("USD", 10000, 10000)], async vm =>
        {
            await vm.ReLoad();
            Assert.Equal(("$6,600.00", "$10,198.50"), (vm.TotalPositionValueText, vm.EquityText));
            // 10,198.50 over 6,600.00 is 154.5%, so the net equity margin is equity divided by
            // position value.
            Assert.Equal(("154.5%", "MediumSeaGreen"), (vm.NetEquityMarginText, vm.MarginHealthColor));
        });

        await WithBitfinex("bitfinex-demo-key-2", [], async vm =>
        {
            await vm.ReLoad();
            Assert.Empty(vm.MarginPositions);
            Assert.Equal("0 open · 0 active orders", vm.PositionSummaryText);
            // With no position value there is no ratio, so a dash is shown.
            Assert.Equal("—", vm.NetEquityMarginText);
            Assert.Equal(("—", "no open margin position"), (vm.CrashToleranceText, vm.CrashToleranceDetail));
            // The Margin net stat is absent when no position is open.
            Assert.DoesNotContain(vm.AccountStats, s => s.Name.StartsWith("Margin net"));
            Assert.Equal("No closed position in the last 3 months", vm.RealizedPnlText);
        });
    }

    [Fact]
    public async Task CrashWhatIfMovesAllAssetsOrOneAndCrashToleranceFollowsTheCollateral()
    {
        await WithBitfinex("bitfinex-demo-key-1", Account1Collateral(), async vm =>
        {
            await vm.ReLoad();
            Assert.Equal("$14,189.67", vm.SimEquityText);
            // One slider moves every asset, so each SimAssetMoves entry follows it to -20.
            vm.SimulatedMove = -20;
            Assert.All(vm.SimAssetMoves, a => Assert.Equal(-20m, a.Move));
            Assert.Equal(("$12,269.69", "-$791.57", "19.9%", "MediumSeaGreen"), (vm.SimEquityText, vm.SimPnlText, vm.SimUsageText, vm.SimUsageColor));
            var btc = vm.SimAssetMoves.Single(a => a.Asset == "BTC");
            // BTC collateral of 3200 falls 20% to 2,560.00.
            Assert.Equal(("position $5,120.00 · collateral $2,560.00", "P/L -$983.20"), (btc.SimValueText, btc.SimPnlText));

            btc.Move = -50; // BTC alone falls further
            // Only BTC's further fall changes the result: equity drops from 12,269.69 to 9,389.69.
            Assert.Equal(("$9,389.69", "16.2%"), (vm.SimEquityText, vm.SimUsageText));
            vm.SimulatedMove = -100; // nothing left to maintain
            Assert.Equal(("—", "Gray"), (vm.SimUsageText, vm.SimUsageColor));
            await vm.ReLoad();
            Assert.Equal((0m, "$14,189.67"), (vm.SimulatedMove, vm.SimEquityText)); // a reload resets the what-if
        });

        // 3,000 USD only: (3,488.42 − 3,050) / (6,399.93 − 3,050) ≈ 13 % drop before the margin call
        await WithBitfinex("bitfinex-demo-key-1", [MarginAsset("USD", 3000, 3000)], async vm =>
        {
            await vm.ReLoad();
            Assert.Equal(("-13%", "IndianRed"), (vm.CrashToleranceText, vm.CrashToleranceColor));
        });

        await WithBitfinex("bitfinex-demo-key-1", [], async vm =>
        {
            await vm.ReLoad();
            // With no collateral, equity already sits at the required level, so the tolerance is
            // 0%.
            Assert.Equal(("0%", "equity is already at the margin call level"), (vm.CrashToleranceText, vm.CrashToleranceDetail));
            Assert.Equal(100m, vm.MarginUsage); // the gauge is capped
            vm.SimulatedMove = -20;
            // Against zero collateral, a 20% fall leaves nothing, which is shown as wiped out.
            Assert.Equal(("wiped out", "IndianRed"), (vm.SimUsageText, vm.SimUsageColor));
        });
    }

    [Fact]
    public async Task BuyGridOfFiveLevelsShowsBreakEvenAndTargetAndDropsALevelEditedToZero()
    {
        // Every input is set and the levels are cleared first, so earlier use of the view model
        // cannot change the results.
        var vm = TestApp.Get<TradingToolsViewModel>();
        (vm.InitialPrice, vm.GapGridInPercent, vm.InitialOrderSize, vm.OrderSizeIncrement, vm.TargetInPercentAboveBE) = (100000, 25, 500, 50, 5);
        await vm.ClearInLevelsCommand.ExecuteAsync(null);
        for (int i = 0; i < 5; i++)
            await vm.AddNewInLevelCommand.ExecuteAsync(null);

        // Each level is 25% below the one before: 100000 × 0.75 = 75000, then × 0.75 = 56250, and
        // so on.
        Assert.Equal([100000m, 75000m, 56250m, 42187.5m, 31640.625m], vm.InLevels.Select(l => l.Price));
        // Order size grows by the 50 increment, starting from 500.
        Assert.Equal([500m, 550m, 600m, 650m, 700m], vm.InLevels.Select(l => l.OrderSize));
        var last = vm.InLevels[4];
        // Invested is 500 + 550 + 600 + 650 + 700 = 3000. Break-even is 3000 / 0.060 coins =
        // 50000, the target 5% above it is 52500, and the gain is 0.060 × 52500 − 3000 = 150.
        Assert.Equal((3000m, 0.060m, 50000m, 52500m, 150m), (last.TotalInvested, last.TotalCoins, last.BEPrice, last.PriceTarget, last.GainAtTarget));
        // After two levels, 1050 invested over 0.012 coins gives 87500.
        Assert.Equal(87500m, vm.InLevels[1].BEPrice);

        vm.TargetInPercentAboveBE = 10;
        // At 10% the target becomes 50000 × 1.1 = 55000.
        Assert.Equal(55000m, vm.InLevels[4].PriceTarget);

        // A price set to zero removes that level, and the remaining levels renumber from 0.
        vm.InLevels[2].Price = 0;
        Assert.Equal([100000m, 75000m, 42187.5m, 31640.625m], vm.InLevels.Select(l => l.Price));
        Assert.Equal([0, 1, 2, 3], vm.InLevels.Select(l => l.Level));
        // The remaining sizes 500 + 550 + 650 make 1700, and 1700 / 0.027 ≈ 62963.0.
        Assert.Equal((1700m, 62963.0m), (vm.InLevels[2].TotalInvested, vm.InLevels[2].BEPrice));
        // A size set to zero also removes its level. The next level becomes the first and shows no
        // move from itself.
        vm.InLevels[0].OrderSize = 0;
        Assert.Equal(75000m, vm.InLevels[0].Price);
        Assert.Equal(0m, vm.InLevels[0].PriceMovePercent);
    }

    [Fact]
    public async Task SellGridDoublesFromTwentyAndSellsHalfTheCoinsAtEachLevel()
    {
        var vm = TestApp.Get<TradingToolsViewModel>();
        (vm.InitialOrderSize, vm.GapGridOutPercent, vm.SellPercentOfCoins) = (500, 100, 50);
        // Starts from an empty list, so the four added levels are the only ones.
        await vm.ClearOutLevelsCommand.ExecuteAsync(null);
        for (int i = 0; i < 4; i++)
            await vm.AddNewOutLevelCommand.ExecuteAsync(null);

        // At a 100% gap each price doubles.
        Assert.Equal([20m, 40m, 80m, 160m], vm.OutLevels.Select(l => l.Price));
        Assert.Equal([1, 2, 3, 4], vm.OutLevels.Select(l => l.Level));
        // The move is measured from the first level's 20: 40 is +100%, 80 is +300% and 160 is
        // +700%.
        Assert.Equal([0m, 100m, 300m, 700m], vm.OutLevels.Select(l => l.PriceMovePercent));
        // Each level sells half the coins still held: 12.5 remain after the first sale, so 6.25
        // are sold next. The minus sign marks a sale.
        Assert.Equal([-12.5m, -6.25m, -3.1m, -1.55m], vm.OutLevels.Select(l => l.CoinToBuySell));
        Assert.Equal([12.5m, 6.25m, 3.15m, 1.6m], vm.OutLevels.Select(l => l.TotalCoins));
        Assert.Equal([500m, 1000m, 1500m, 2000m], vm.OutLevels.Select(l => l.GainAtTarget));

        vm.OutLevels[1].Price = 100; // edited above 80: the levels are sorted again
        Assert.Equal([20m, 80m, 100m, 160m], vm.OutLevels.Select(l => l.Price));
        // After re-sorting, the figures are recomputed for the new order.
        Assert.Equal((-2.5m, 2000m), (vm.OutLevels[2].CoinToBuySell, vm.OutLevels[3].GainAtTarget));

        vm.OutLevels[2].Price = 0; // a level edited to zero is dropped, as for buy levels
        Assert.Equal([20m, 80m, 160m], vm.OutLevels.Select(l => l.Price));
        Assert.Equal([1, 2, 3], vm.OutLevels.Select(l => l.Level));
        // The move is still measured from 20, so 160 stays at +700%.
        Assert.Equal(700m, vm.OutLevels[2].PriceMovePercent);
    }

    [Fact]
    public async Task StatusShowsEachServiceMessageThenClearsItAndTellsTheTimeSinceTheLastUpdate()
    {
        var shell = TestApp.Get<LoggedInViewModel>();
        // RequestCount rises with each service request, and one margin reload makes at least
        // eight.
        int before = shell.RequestCount;
        await WithBitfinex("bitfinex-demo-key-1", [], vm => vm.ReLoad());
        Assert.True(shell.RequestCount - before >= 8);
        Assert.Contains("Loading Bitfinex assets: Success", shell.PortfolioViewModel.ActivityLog);
        Assert.Contains("Bitfinex: get margin info", shell.PortfolioViewModel.ActivityLog);
        // Right after the reload the status line holds the last request's message, and it then
        // clears on its own.
        Assert.Equal("Bitfinex: get closed positions", shell.UserMessage);
        TestApp.WaitFor(() => shell.UserMessage == string.Empty, 10);

        var db = TestApp.Get<IDBContextWrapper>().Instance;
        // lastUpdate is the stored row the shell reads. Its value is kept so finally can restore
        // or remove the row.
        var row = db.UserDatas.FirstOrDefault(d => d.Name == "lastUpdate");
        var original = row?.Value;
        if (row is null) db.UserDatas.Add(row = new DbUserData { Name = "lastUpdate" });
        try
        {
            // Stores a timestamp string, reloads it through the shell and returns the text shown.
            async Task<string> since(string stored) { row.Value = stored; db.SaveChanges(); await shell.LoadPortfolioLastUpdate(); return shell.TimeSinceLastUpdate; }
            Assert.Equal("2 hours ago", await since(DateTime.Now.AddHours(-2).ToString()));
            // 77 hours is 3 × 24 + 5, shown as 3 days, 5 hours.
            Assert.Equal("3 days, 5 hours ago", await since(DateTime.Now.AddHours(-77).ToString()));
            Assert.Equal("Recently", await since(DateTime.Now.ToString()));
            Assert.Equal("Recently", await since("not a date")); // an unreadable value changes nothing
        }
        finally
        {
            // A row created here is removed, and an existing row gets its old value back.
            if (original is null) db.UserDatas.Remove(row); else row.Value = original;
            db.SaveChanges();
            await shell.LoadPortfolioLastUpdate();
        }
    }

    [Fact]
    public async Task SelectingATabRunsItsScreenAndRecordsPageViewedAtTheTrackingEndpoint()
    {
        var shell = TestApp.Get<LoggedInViewModel>();
        var nav = TestApp.Get<Navigator>();
        // Counts the tracked page_viewed events whose JSON body names the page.
        int Viewed(string page) => TestApp.Web.Tracked.Count(t => t.EventName == "page_viewed" && t.Body.Contains($"\"page\":\"{page}\""));

        int news = Viewed("NewsViewModel");
        // News and filters are cleared, so a non-empty list afterwards can only come from the
        // screen that selecting the tab runs.
        shell.NewsViewModel.News = null;
        shell.NewsViewModel.Filters = string.Empty;
        nav.SelectedTab = shell.NewsViewModel;
        Assert.Same(shell.NewsViewModel, nav.SelectedTab);
        TestApp.WaitFor(() => shell.NewsViewModel.News?.Count > 0);
        TestApp.WaitFor(() => Viewed("NewsViewModel") > news);
        var post = TestApp.Web.Tracked.Last(t => t.EventName == "page_viewed");
        // The event is posted to /track with the app's API key.
        Assert.Equal(("/track", App.PelmeTraApiKey), (post.Path, post.ApiKey));

        await WithBitfinex(null, [], async margin =>
        {
            int viewed = Viewed("MarginTradingViewModel");
            // Cleared, so seeing NoKey afterwards shows that the tab ran the margin screen's load.
            margin.ErrorMessage = string.Empty;
            nav.SelectedTab = margin;
            TestApp.WaitFor(() => margin.ErrorMessage == NoKey);
            TestApp.WaitFor(() => Viewed("MarginTradingViewModel") > viewed);
        });

        nav.SelectedTab = null; // no screen: nothing to run
        Assert.Null(nav.SelectedTab);
    }

    /// <summary>The link OpenLinkCommand hands to the shell; with no opener on PATH the shell's refusal names it.</summary>
    static async Task<string?> Opened(object? link)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // An empty temp directory as PATH leaves no program to open links with, so any attempt to
        // open one throws.
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory().FullName);
        try
        {
            // No exception means nothing was handed to the shell.
            var error = await Record.ExceptionAsync(() => TestApp.Get<Navigator>().OpenLinkCommand.ExecuteAsync(link));
            // The failed start's message quotes the target between process ' and ', and the regex
            // captures it.
            return error is null ? null : Regex.Match(error.Message, "process '([^']*)'").Groups[1].Value;
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task OpenLinkResolvesKeywordsUrlsExplorerLinksAndNewsAndOpensNothingForTheRest()
    {
        // Keywords map to fixed pages.
        Assert.Equal("https://www.coingecko.com/", await Opened("openCoingeko"));
        Assert.Equal(App.PrivacyPolicyPage, await Opened("openPrivacyPolicyPage"));
        // The scheme is matched regardless of case and written in lower case, and the space is
        // escaped as %20.
        Assert.Equal("https://example.org/a%20b", await Opened("HTTPS://example.org/a b"));
        // A bitcoin address opens its explorer address page, while an xpub opens the xpub page
        // instead.
        Assert.Equal("https://www.blockchain.com/explorer/addresses/btc/bc1qexample",
            await Opened(new DbPublicKeyEntry { Blockchain = "bitcoin", Address = "bc1qexample" }));
        Assert.Equal("https://www.blockchain.com/explorer/assets/btc/xpub/xpub6Example",
            await Opened(new DbPublicKeyEntry { Blockchain = "bitcoin", Address = "xpub6Example" }));
        // An ethereum asset opens a profile page by its address.
        Assert.Equal("https://debank.com/profile/0xabc", await Opened(new DbBlockchainAsset { Blockchain = "ethereum", Address = "0xabc" }));
        Assert.Equal("https://news.example/articles/1", await Opened(new NewsData { url = "https://news.example/articles/1" }));

        // Unknown keywords, text that only starts like http, non-web schemes, unsupported chains
        // and null all open nothing.
        Assert.Null(await Opened("openNothing"));
        Assert.Null(await Opened("httpnotalink"));
        Assert.Null(await Opened("ftp://example.org/file"));
        Assert.Null(await Opened(new DbPublicKeyEntry { Blockchain = "dogecoin", Address = "D123" }));
        Assert.Null(await Opened(null));
    }
}
