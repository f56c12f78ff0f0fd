/*
 * Tests the portfolio screen end to end by driving the shell view model from TestApp. Each test
 * writes rows straight into the shared database, reloads the portfolio and checks totals, order
 * lists, what-if figures, popup dialogs, portfolio switching and the update check. Database reads
 * and writes go through Db.RunExclusive. HoldLtc seeds a 10 LTC holding, loads it and selects it.
 * Reloaded waits for an action's reload to finish, and Open checks which dialog a popup key
 * produced. Filters, the selected tab, App.Version and the portfolio selection live on shared
 * objects, so each test restores what it changed in finally, and Cleanup deletes its rows.
 */
using CryptoApp.Core;
using CryptoApp.Core.ViewModels.ControlsViewModel;
using CryptoApp.Core.ViewModels.ObjectViewModel;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.LocalDatabase;
using CryptoApp.Services.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CryptoApp.Tests;

// Portfolio jobs P1–P6, D1–D3 through the shell. Rows made here are marked "PJT" or are LTC/DOGE orders and LTC targets; all removed after.
public class PortfolioJobsTests
{
    /// <summary>
    /// These properties are resolved through TestApp.Get on every access, not cached in fields. Pvm
    /// and Popup always go through the shell's current properties.
    /// </summary>
    static LoggedInViewModel Shell => TestApp.Get<LoggedInViewModel>();
    static PortfolioViewModel Pvm => Shell.PortfolioViewModel;
    static MainPopupViewModel Popup => Shell.MainPopupViewModel;
    static IDBContextWrapper Db => TestApp.Get<IDBContextWrapper>();

    /// <summary>
    /// Db.Instance is read inside the lambda, at call time. After a portfolio switch, reads
    /// therefore go to the newly opened database file.
    /// </summary>
    static T Run<T>(Func<ICryptoDBContext, T> f) => Db.RunExclusive(() => f(Db.Instance));
    /// <summary>
    /// The cast to DbContext gives EF Core's AddRange(params object[]), which routes each object to
    /// its entity set by its runtime type. One call can therefore store holdings, blockchain
    /// assets, exchange assets and orders together, and a single SaveChanges writes them all.
    /// </summary>
    static void Store(params object[] rows) => Db.RunExclusive(() => { ((DbContext)Db.Instance).AddRange(rows); Db.Instance.SaveChanges(); });

    /// <summary>
    /// Rows are matched by marker: Storage "PJT", Exchange "PJT" or Category "PJT". Orders are
    /// matched by their LTCUSD and DOGEUSD symbols and targets by the LTC symbol, so any such order
    /// or target in the database is removed as well, whoever created it.
    /// </summary>
    static void Cleanup() => Db.RunExclusive(() =>
    {
        var c = Db.Instance;
        c.UserAddedAssets.RemoveRange(c.UserAddedAssets.Where(a => a.Storage == "PJT"));
        c.BlockchainAssets.RemoveRange(c.BlockchainAssets.Where(a => a.Storage == "PJT"));
        c.ExchangeAssets.RemoveRange(c.ExchangeAssets.Where(a => a.Exchange == "PJT"));
        c.HistoricOrders.RemoveRange(c.HistoricOrders.Where(o => o.Symbol == "LTCUSD" || o.Symbol == "DOGEUSD"));
        c.AssetTargets.RemoveRange(c.AssetTargets.Where(t => t.Symbol == "LTC"));
        c.TrackedAssets.RemoveRange(c.TrackedAssets.Where(t => t.Category == "PJT"));
        c.SaveChanges();
    });

    static void Track(string id, string symbol) => Db.RunExclusive(() =>
    {
        // Track adds a row only when the id is missing. A coin that was already tracked keeps its
        // own category, so Cleanup leaves it alone. SaveChanges runs even when nothing was added.
        if (!Db.Instance.TrackedAssets.Any(t => t.CoingeckoApiId == id))
            Db.Instance.TrackedAssets.Add(new DbTrackedAsset { CoingeckoApiId = id, ShortName = symbol, Name = id, Category = "PJT" });
        Db.Instance.SaveChanges();
    });

    /// <summary>
    /// A user-added holding with Storage "PJT". P1 shows that such a holding adds to the
    /// investment's CoinCountOther.
    /// </summary>
    static DbUserAddedAsset Held(string symbol, string id, decimal count) => new() { ShortName = symbol, CoingeckoApiId = id, CoinCount = count, Storage = "PJT" };

    /// <summary>
    /// UsdChange is positive for "Buy" and negative for anything else. For example, Buy 1 at 51
    /// gives 51 and Sell 1 at 90 gives -90. ExecutedTime is local now minus daysAgo. Exchange "PJT"
    /// plays no part in cleanup, which matches orders by symbol.
    /// </summary>
    static DbHistoricOrder Order(string symbol, string dir, decimal amount, decimal price, int daysAgo, bool userAdded = false) => new()
    {
        Symbol = symbol, Direction = dir, ExecutedAmount = amount, AvgExecutedPrice = price, UsdChange = (dir == "Buy" ? 1 : -1) * amount * price,
        ExecutedTime = DateTime.Now.AddDays(-daysAgo), Context = "Exchange", Exchange = "PJT", OrderType = "Market", IsUserAdded = userAdded
    };

    /// <summary>
    /// Single throws unless exactly one investment has the id. A failed lookup therefore means the
    /// asset is either not tracked or listed twice.
    /// </summary>
    static InvestmentViewModel Inv(string id) => Pvm.Investments.Single(i => i.DbTrackedAsset.CoingeckoApiId == id);

    /// <summary>
    /// The extra rows are stored in the same call as the 10 LTC holding, before the load. The
    /// loaded investment is then both selected and returned.
    /// </summary>
    static async Task<InvestmentViewModel> HoldLtc(params object[] more)
    {
        Track("litecoin", "LTC");
        Store(more.Append(Held("LTC", "litecoin", 10)).ToArray());
        await Pvm.Load(true);
        Pvm.SelectedInvestment = Inv("litecoin");
        return Pvm.SelectedInvestment;
    }

    /// <summary>
    /// LastPriceUpdateTime is captured before act runs, so a reload that finishes during act still
    /// counts as a change. After the change, the test waits another 400 ms.
    /// </summary>
    static async Task Reloaded(Func<Task> act)
    {
        var last = Pvm.LastPriceUpdateTime;
        await act();
        TestApp.WaitFor(() => Pvm.LastPriceUpdateTime != last);
        await Task.Delay(400);
    }

    /// <summary>
    /// Assert.IsType requires the exact runtime type, not a subtype, and returns the data context
    /// cast to T.
    /// </summary>
    static async Task<T> Open<T>(string key)
    {
        await Popup.OpenPopupCommand.ExecuteAsync(key);
        Assert.True(Popup.IsOpen);
        return Assert.IsType<T>(Popup.PopupDataContext);
    }

    [Fact]
    public async Task P1_OverviewPricesHoldingsOfEverySourceAndTotalsThem()
    {
        try
        {
            Track("litecoin", "LTC"); Track("dogecoin", "DOGE");
            await Pvm.Load(true);
            // The counts are taken before storing, so the assertions compare deltas and hold
            // whatever the database already contains.
            var (ltcOther, ltcChain, dogeEx, cash) = (Inv("litecoin").CoinCountOther, Inv("litecoin").CoinCountBlockchain, Inv("dogecoin").CoinCountEchange, Pvm.TotalCash);
            // The rows cover each source: a user-added holding, a blockchain asset, an exchange
            // asset, and 250 USDC that is expected to count as cash rather than as an investment.
            Store(Held("LTC", "litecoin", 10), Held("USDC", "usd-coin", 250),
                new DbBlockchainAsset { ShortName = "LTC", CoingeckoApiId = "litecoin", CoinCount = 2, Blockchain = "litecoin", Address = "ltc1qpjtaddress00000001", Storage = "PJT" },
                new DbExchangeAsset { ShortName = "DOGE", CoingeckoApiId = "dogecoin", CoinCount = 1000, Exchange = "PJT", Context = "Spot" });
            await Pvm.Load(true);

            var ltc = Inv("litecoin"); var doge = Inv("dogecoin");
            Assert.Equal("litecoin", ltc.CoinMarketModel.Id);
            Assert.True(ltc.Price > 0 && doge.Price > 0);
            Assert.Equal((ltcOther + 10, ltcChain + 2, dogeEx + 1000), (ltc.CoinCountOther, ltc.CoinCountBlockchain, doge.CoinCountEchange));
            // CurrentValue is whole dollars. For example, 12 coins at 73.456 come to 881.472,
            // which Math.Round with its default to-even midpoint rule makes 881.
            Assert.Equal(Math.Round(ltc.TotalCoinCount * ltc.Price, 0), ltc.CurrentValue);
            Assert.Equal(cash + 250, Pvm.TotalCash);
            Assert.Contains(Pvm.CashItems, c => c.ShortName == "USDC" && c.ValueInUsd == 250);
            Assert.Equal(Pvm.Investments.Sum(i => i.CurrentValue), Pvm.TotalInvestments);
            // The portfolio value is exactly investments plus cash, with no rounding between the
            // two sums.
            Assert.Equal(Pvm.TotalInvestments + Pvm.TotalCash, Pvm.PortfolioValue);
            Assert.True(Pvm.PortfolioValueInBTC > 0);
            Assert.False(Pvm.IsPortfolioEmpty);
            Assert.Equal(Pvm.TotalCash, Pvm.AssetCategoryAllocation.Single(a => a.Name == "Fiat and Stable").ValueNumeric);
            // The storage allocation must list exactly these three names, in this order.
            Assert.Equal(new[] { "Exchange", "Blockchain", "Other" }, Pvm.AssetStorageAllocation.Select(a => a.Name));
            Assert.Contains(Pvm.AssetAllocation, a => a.Type == "Fiat" && a.ValueNumeric == Pvm.TotalCash);
        }
        finally { Cleanup(); }
    }

    [Fact]
    public async Task P1_LoadKeepsOneSnapshotPerDayAndRecordsCoinChanges()
    {
        try
        {
            await HoldLtc();
            // The count and value are recorded after the first load, so the added 3 LTC shows up
            // as the change between two loads.
            var (count, value) = (Inv("litecoin").TotalCoinCount, Pvm.PortfolioValue);
            Store(Held("LTC", "litecoin", 3));
            await Pvm.Load(true);

            // The change entry carries the amount 3, text ending in the coin id, and an up arrow
            // for an increase.
            Assert.Contains(Pvm.RecentCoinChanges, r => r.ValueNumeric == 3 && r.FormatedValue.EndsWith("litecoin") && r.Icon == "ArrowUp");
            // The history rows are materialized before Last, so the newest RecordDate is picked in
            // memory. That entry must hold the new total.
            Assert.Equal(count + 3, Run(c => c.CoinHistoryEntries.Where(h => h.CoingeckoApiId == "litecoin").OrderBy(h => h.RecordDate).ToList().Last().Amount));
            // Snapshots are filtered by date in memory. Two loads ran today (HoldLtc and the one
            // above), yet exactly one snapshot must exist for today, carrying the latest portfolio
            // value.
            var today = Run(c => c.SnapshotEntries.ToList()).Where(s => s.Date.Date == DateTime.Today).ToList();
            Assert.Equal(Pvm.PortfolioValue, Assert.Single(today).PortfolioValue);
            // Difference is the portfolio value now minus the value at the previous load.
            Assert.Equal(Pvm.PortfolioValue - value, Pvm.Difference);
            Assert.Contains(Pvm.PastPerformances, p => p.Name == "Since last update");
        }
        finally { Cleanup(); }
    }

    [Fact]
    public async Task P2_InvestmentShowsPagedOrdersDataLinesAndChartPerTimeFrame()
    {
        try
        {
            // Twelve buys of 1 LTC at 51 to 62, the i-th made i days ago. That gives CoinIn 12 and
            // AmountIn 600 + 78 = 678, so AvgPriceIn is 678 / 12 = 56.5. The cast to object fits
            // the params object[] argument.
            var ltc = await HoldLtc(Enumerable.Range(1, 12).Select(i => (object)Order("LTCUSD", "Buy", 1, 50 + i, i)).ToArray());
            Assert.Equal((12m, 678m, 56.5m), (ltc.CoinIn, ltc.AmountIn, ltc.AvgPriceIn));
            Assert.Contains(ltc.ExtraDatas, x => x.Name == "Amount In: " && x.FormatedValue == Tools.DecToUsd(ltc.AmountIn, false));
            // The order list shows 10 items first. One LoadMore brings the remaining 2, after
            // which CanLoadMore is false.
            Assert.Equal(10, ltc.HistoricOrders.Collection.Count);
            await ltc.HistoricOrders.LoadMoreCommand.ExecuteAsync(null);
            Assert.Equal(12, ltc.HistoricOrders.Collection.Count);
            Assert.False(ltc.HistoricOrders.CanLoadMore);

            // The chart loads asynchronously, first for the "1 year" frame that finally restores.
            TestApp.WaitFor(() => !ltc.AssetChartLoading && ltc.ChartData != null);
            int yearPoints = ltc.ChartData.Prices.Length;
            Assert.Equal(ltc.AvgPriceIn, ltc.ChartData.AvgPriceIn);
            Pvm.SelectedAssetChartDateTimeFrames = "1 week";
            // While reloading, ChartData may be null. The null-conditional comparison is then
            // false and the wait continues until a shorter series arrives.
            TestApp.WaitFor(() => !ltc.AssetChartLoading && ltc.ChartData?.Prices.Length < yearPoints);
        }
        finally { Pvm.SelectedAssetChartDateTimeFrames = "1 year"; Cleanup(); }
    }

    [Fact]
    public async Task P3_OrderFiltersNarrowTheListsAndTheDatePresetCutsTheTotals()
    {
        try
        {
            // Eleven buys of 1 at 60 add up to 660, and one buy of 2 at 40, 1100 days old, adds
            // 80, for AmountIn 740. There is also one user-added sell and one DOGE buy, making 13
            // LTCUSD orders in all.
            var orders = Enumerable.Range(1, 11).Select(i => Order("LTCUSD", "Buy", 1, 60, i))
                .Append(Order("LTCUSD", "Buy", 2, 40, 1100)).Append(Order("LTCUSD", "Sell", 1, 90, 5, userAdded: true)).Append(Order("DOGEUSD", "Buy", 100, 0.1m, 3));
            var ltc = await HoldLtc(orders.ToArray());
            Assert.Contains("DOGEUSD", Pvm.OrderSymbolFilterList);

            Pvm.OrderFilterBySelectedInvest = true;
            // Filtering by the selected investment changes the list title and limits the list to
            // LTCUSD orders.
            TestApp.WaitFor(() => Pvm.HistoricOrderTitle == "Historic orders between LTC and USD" && Pvm.HistoricOrders.Collection.All(o => o.Symbol == "LTCUSD"));
            // The 13 LTCUSD orders span more than the first page of 10, so LoadMore is needed to
            // count them all.
            await Pvm.HistoricOrders.LoadMoreCommand.ExecuteAsync(null);
            Assert.Equal(13, Pvm.HistoricOrders.Collection.Count(o => o.Symbol == "LTCUSD"));
            Pvm.OrderFilterUserAddedOnly = true;
            // Only the sell is user-added, so the filtered list holds exactly that order.
            TestApp.WaitFor(() => Pvm.HistoricOrders.Collection.All(o => o.IsUserAdded) && Pvm.HistoricOrders.Collection.Count == 1);
            Pvm.OrderFilterUserAddedOnly = false;
            Pvm.OrderFilterDirection = OrderDirection.Sell;
            // The sell is the only sell order, so the direction filter alone also leaves one row.
            TestApp.WaitFor(() => Pvm.HistoricOrders.Collection.Count == 1 && Pvm.HistoricOrders.Collection[0].Direction == "Sell");
            Pvm.OrderFilterDirection = OrderDirection.BuyAndSell;
            Pvm.OrderFilterBySelectedInvest = false;
            // Turning off the investment filter brings back every symbol, DOGEUSD included, and
            // restores the general title.
            TestApp.WaitFor(() => Pvm.HistoricOrderTitle == "All historic orders:" && Pvm.HistoricOrders.Collection.Any(o => o.Symbol == "DOGEUSD") && Pvm.HistoricOrders.Collection.Count > 1);
            Pvm.SelectedOrderSymbolFilter = "DOGEUSD";
            TestApp.WaitFor(() => Pvm.HistoricOrders.Collection.All(o => o.Symbol == "DOGEUSD"));
            // Setting the symbol filter to null removes it.
            Pvm.SelectedOrderSymbolFilter = null;

            Assert.Equal(740m, ltc.AmountIn);
            // Changing the preset reloads the portfolio. A one-year window drops the 1100-day-old
            // buy, so AmountIn falls from 740 to 660.
            await Reloaded(async () => Pvm.SelectedDateFilterPreset = "1 year");
            Assert.Equal(660m, Inv("litecoin").AmountIn);
            Assert.DoesNotContain(Pvm.HistoricOrders.Collection, o => o.ExecutedTime < DateTime.Now.AddYears(-1));
            Pvm.SelectedDateFilterPreset = "Custom";
            Assert.True(Pvm.IsCustomDateFilter);
            // A custom range starting four years back covers the 1100-day-old order again, which
            // brings AmountIn back to 740.
            await Reloaded(async () => Pvm.HistoryDateFrom = DateTime.Now.AddYears(-4));
            Assert.Equal(740m, Inv("litecoin").AmountIn);
        }
        finally
        {
            // Every shared filter is reset. Cleanup runs before the "All" reload, so the reloaded
            // portfolio no longer contains this test's rows.
            Pvm.OrderFilterBySelectedInvest = false; Pvm.OrderFilterUserAddedOnly = false;
            Pvm.OrderFilterDirection = OrderDirection.BuyAndSell; Pvm.SelectedOrderSymbolFilter = null;
            Cleanup();
            await Reloaded(async () => Pvm.SelectedDateFilterPreset = "All");
        }
    }

    [Fact]
    public async Task P4_WhatIfPresetAndPerInvestmentCountChangeTheTotalsUntilReset()
    {
        try
        {
            var ltc = await HoldLtc();
            // The "-50%" preset sets every WhatIfPrice to half the price, rounded through
            // Tools.RoundPrice.
            Pvm.SelectedWhatIfPreset = "-50%";
            Assert.All(Pvm.Investments, i => Assert.Equal(Tools.RoundPrice(i.Price * 0.5m), i.WhatIfPrice));
            // The what-if total is each investment's WhatIfValue plus cash, rounded to dollars,
            // and the delta subtracts the rounded real total. For example, 1000 invested plus 250
            // cash at half price gives 750, a delta of -500.
            var whatIfTotal = decimal.Round(Pvm.Investments.Sum(i => i.WhatIfValue) + Pvm.TotalCash, 0);
            Assert.Equal(Tools.DecToUsd(whatIfTotal, withShortApend: false), Pvm.WhatIfPortfolioValue);
            Assert.Equal(whatIfTotal - decimal.Round(Pvm.TotalInvestments + Pvm.TotalCash, 0), Pvm.WhatIfDelta);
            Assert.True(Pvm.WhatIfDelta < 0);

            var (delta, value) = (Pvm.WhatIfDelta, ltc.WhatIfValue);
            // Changing one investment's count shifts the portfolio delta by exactly that
            // investment's change in what-if value. Its own delta percent still reads -50 to zero
            // decimals.
            ltc.WhatIfCoinCount = ltc.TotalCoinCount * 2;
            Assert.Equal(delta + ltc.WhatIfValue - value, Pvm.WhatIfDelta);
            Assert.Equal(-50m, ltc.WhatIfDeltaPercent, 0);

            // Choosing the "half" preset afterwards leaves the delta where the manual count change
            // put it.
            Pvm.SelectedWhatIfPreset = "half";
            Assert.Equal(delta + ltc.WhatIfValue - value, Pvm.WhatIfDelta);

            Pvm.ResetWhatIfCommand.Execute(null);
            // Reset sets the delta to 0, puts the nullable what-if price and count back to the
            // real ones, and clears the preset to null.
            Assert.Equal((0m, ltc.Price, ltc.TotalCoinCount), (Pvm.WhatIfDelta, ltc.WhatIfPrice.Value, ltc.WhatIfCoinCount.Value));
            Assert.Null(Pvm.SelectedWhatIfPreset);
        }
        finally { Pvm.ResetWhatIfCommand.Execute(null); Cleanup(); }
    }

    [Fact]
    public async Task P5_FlipTurnsAnOrderAroundAndMovesItsValueBetweenInAndOut()
    {
        try
        {
            // Selling 2 at 100 puts 200 into AmountOut through a UsdChange of -200.
            var ltc = await HoldLtc(Order("LTCUSD", "Sell", 2, 100, 20));
            var (amountIn, amountOut) = (ltc.AmountIn, ltc.AmountOut);
            // The flip command is run once with no order selected. It must complete, and nothing
            // is asserted about that call.
            Pvm.SelectedDbHistoricOrder = null;
            await Pvm.FlipHistoricOrderDirectionCommand.ExecuteAsync(null);

            // The test reads Direction, UsdChange and IsUserAdded from this same object after the
            // flip, without querying again, so the command must change the instance it is given.
            var order = Run(c => c.HistoricOrders.Single(o => o.Symbol == "LTCUSD"));
            Pvm.SelectedDbHistoricOrder = order;
            await Pvm.FlipHistoricOrderDirectionCommand.ExecuteAsync(null);
            Assert.Equal(("Buy", 200m, true), (order.Direction, order.UsdChange, order.IsUserAdded));
            // After a flip to Buy, the 200 moves from AmountOut to AmountIn, and the order is
            // marked user-added.
            Assert.Equal((amountIn + 200, amountOut - 200), (Inv("litecoin").AmountIn, Inv("litecoin").AmountOut));
            // After the reload, the selected investment is the reloaded LTC object.
            Assert.Same(Inv("litecoin"), Pvm.SelectedInvestment);

            // Flipping again restores Sell, -200 and the original totals.
            await Pvm.FlipHistoricOrderDirectionCommand.ExecuteAsync(null);
            Assert.Equal(("Sell", -200m), (order.Direction, order.UsdChange));
            Assert.Equal((amountIn, amountOut), (Inv("litecoin").AmountIn, Inv("litecoin").AmountOut));
        }
        finally { Cleanup(); }
    }

    [Fact]
    public async Task P6_TrackedAssetDialogAddsSearchedCoinsByIdRefusesMistakesEditsAndDeletes()
    {
        var tracked = Run(c => c.TrackedAssets.Select(t => t.CoingeckoApiId).ToList());
        // The test needs two of these coins that are not yet tracked. Otherwise it fails here,
        // before creating anything.
        var coins = new[] { "cardano", "polkadot", "ripple", "chainlink", "uniswap", "solana" }.Except(tracked).Take(2).ToList();
        Assert.Equal(2, coins.Count);
        try
        {
            // Validating with no coin selected shows an error and leaves the same dialog open.
            var empty = await Open<AddEditTrackedAssetViewModel>("AddNewInvestment");
            await empty.ValidateCommand.ExecuteAsync(null);
            Assert.Equal("Please select an asset", empty.ErrorMessage);
            Assert.Same(empty, Popup.PopupDataContext);
            await empty.CancelCommand.ExecuteAsync(null);

            foreach (var id in coins)
            {
                var dlg = await Open<AddEditTrackedAssetViewModel>("AddNewInvestment");
                // On the second pass, the test first submits the coin added on the first pass,
                // which must be refused. Symbol "X" does not matter for that check.
                if (id == coins[1])
                {
                    // A coin already tracked is refused; the one picked next is the one added.
                    dlg.SearchViewModel.SelectedCrypto = new SearchCoin { Id = coins[0], Symbol = "X" };
                    await dlg.ValidateCommand.ExecuteAsync(null);
                    Assert.Equal("You already added this asset", dlg.ErrorMessage);
                }
                dlg.SearchViewModel.SearchText = id;
                // Search results arrive asynchronously, so the test waits until the wanted id
                // appears in the list.
                TestApp.WaitFor(() => dlg.SearchViewModel.CryptoList.Any(c => c.Id == id));
                dlg.SearchViewModel.SelectedCrypto = dlg.SearchViewModel.CryptoList.First(c => c.Id == id);
                await Reloaded(() => dlg.ValidateCommand.ExecuteAsync(null));
                Assert.False(Popup.IsOpen);
                var row = Run(c => c.TrackedAssets.Single(t => t.CoingeckoApiId == id));
                // The stored row takes its ShortName from the chosen coin's Symbol and must also
                // have a Blockchain value.
                Assert.Equal(dlg.SearchViewModel.SelectedCrypto.Symbol, row.ShortName);
                Assert.False(string.IsNullOrEmpty(row.Blockchain));
            }
            await Pvm.Load(true);
            Assert.All(coins, id => Assert.True(Inv(id).Price > 0));

            var again = await Open<AddEditTrackedAssetViewModel>("AddNewInvestment");
            again.SearchViewModel.SelectedCrypto = new SearchCoin { Id = coins[0], Symbol = "X" };
            await again.ValidateCommand.ExecuteAsync(null);
            Assert.Equal("You already added this asset", again.ErrorMessage);
            await again.CancelCommand.ExecuteAsync(null);

            // An edit dialog opens for the selected investment. The changed category shows up in
            // the category allocation after the reload.
            Pvm.SelectedInvestment = Inv(coins[0]);
            var edit = await Open<AddEditTrackedAssetViewModel>("EditInvestment");
            Assert.False(edit.IsAddingNewItem);
            edit.DbTrackedAsset.Category = "PJT edit";
            await Reloaded(() => edit.ValidateCommand.ExecuteAsync(null));
            Assert.Contains(Pvm.AssetCategoryAllocation, a => a.Name == "PJT edit");

            foreach (var id in coins)
            {
                Pvm.SelectedInvestment = Inv(id);
                var del = await Open<DeleteTrackedAssetViewModel>("DeleteInvestment");
                // The delete dialog's message names the coin id.
                Assert.Contains(id, del.Message);
                await Reloaded(() => del.ValidateCommand.ExecuteAsync(null));
                Assert.DoesNotContain(Pvm.Investments, i => i.DbTrackedAsset.CoingeckoApiId == id);
            }
        }
        finally
        {
            // The two coins are removed by id whatever stage the test reached. This also covers
            // the edited "PJT edit" category, which Cleanup's marker would not match.
            Db.RunExclusive(() => { Db.Instance.TrackedAssets.RemoveRange(Db.Instance.TrackedAssets.Where(t => coins.Contains(t.CoingeckoApiId))); Db.Instance.SaveChanges(); });
        }
    }

    [Fact]
    public async Task P6_TargetDialogsAddEditAndDeleteTargetsAndProjectTheirValue()
    {
        try
        {
            var ltc = await HoldLtc();
            // The test adds two targets: 3 coins at 300 and 4 coins at 200.
            foreach (var (price, count) in new[] { (300m, 3m), (200m, 4m) })
            {
                var add = await Open<AddEditAssetTargetViewModel>("AddNewAssetTarget");
                (add.DbAssetTarget.Price, add.DbAssetTarget.CoinCount) = (price, count);
                await add.ValidateCommand.ExecuteAsync(null);
                Assert.False(Popup.IsOpen);
            }
            // The first target reached is the 200 one, worth 4 × 200 = 800. Reaching all targets
            // is worth 900 + 800 = 1700.
            Assert.Equal((2, 800m, 1700m), (ltc.AssetTargets.Count, ltc.FirstTargetReachedValue, ltc.AllTargetsReachedValue));
            // The x-factor is the first target price divided by the current price.
            Assert.Equal(200m / ltc.Price, ltc.XFactor1stTarget);
            // The warning counts the coins not covered by a target: the total minus 3 + 4.
            Assert.Equal($"Warning: {ltc.TotalCoinCount - 7} coins are without target", ltc.TargetMessageWarning);
            // The summary sums every investment's value and formats it with N2 in the current
            // culture.
            Assert.Equal("$" + Pvm.Investments.Sum(i => i.AllTargetsReachedValue).ToString("N2"), Pvm.AllTargetReached);

            // The first listed target is the 200 one; the Price == 200 lookup below reads it back.
            ltc.SelectedDbAssetTarget = ltc.AssetTargets[0];
            var edit = await Open<AddEditAssetTargetViewModel>("EditAssetTarget");
            edit.DbAssetTarget.CoinCount = 99;
            await edit.CancelCommand.ExecuteAsync(null);
            // Cancel leaves the stored count at 4.
            Assert.Equal(4m, Run(c => c.AssetTargets.Single(t => t.Symbol == "LTC" && t.Price == 200)).CoinCount);
            edit = await Open<AddEditAssetTargetViewModel>("EditAssetTarget");
            // Raising 200 to 250 keeps the target below 300, so it stays first and is worth 4 ×
            // 250 = 1000.
            edit.DbAssetTarget.Price = 250;
            await edit.ValidateCommand.ExecuteAsync(null);
            Assert.Equal(1000m, ltc.FirstTargetReachedValue);

            // A reference to a target that gets deleted is kept, so the test can try deleting it a
            // second time.
            var gone = ltc.AssetTargets[0];
            foreach (var target in ltc.AssetTargets.ToList())
            {
                ltc.SelectedDbAssetTarget = target;
                var del = await Open<DeleteAssetTargetViewModel>("DeleteAssetTarget");
                await del.ValidateCommand.ExecuteAsync(null);
                Assert.False(Popup.IsOpen);
            }
            Assert.Equal((0, 0m), (ltc.AssetTargets.Count, ltc.AllTargetsReachedValue));
            Assert.Equal((0m, ""), (ltc.XFactor1stTarget, ltc.TargetMessageWarning));
            ltc.SelectedDbAssetTarget = gone;
            var again = await Open<DeleteAssetTargetViewModel>("DeleteAssetTarget");
            await again.ValidateCommand.ExecuteAsync(null);
            // Deleting a target that no longer exists sets ErrorMessage to "error" and keeps the
            // popup open.
            Assert.Equal("error", again.ErrorMessage);
            Assert.True(Popup.IsOpen);
            await again.CancelCommand.ExecuteAsync(null);
        }
        finally { Cleanup(); }
    }

    [Fact]
    public async Task P6_ManualOrderDialogsBuySellEditAndDeleteWithTheirEffectOnTheTotals()
    {
        try
        {
            var ltc = await HoldLtc();
            var (amountIn, amountOut, coinIn, coinOut) = (ltc.AmountIn, ltc.AmountOut, ltc.CoinIn, ltc.CoinOut);
            var made = new List<DbHistoricOrder>();
            // Buying 5 at 80 gives a UsdChange of 400, and selling 2 at 120 gives -240. The dialog
            // itself fills in the symbol, the "Exchange" context and the user-added flag.
            foreach (var (dir, amount, price) in new[] { ("Buy", 5m, 80m), ("Sell", 2m, 120m) })
            {
                var add = await Open<AddEditHistoricOrderViewModel>("AddNewHistoricOrder");
                (add.DbHistoricOrder.Direction, add.DbHistoricOrder.ExecutedAmount, add.DbHistoricOrder.AvgExecutedPrice) = (dir, amount, price);
                await Reloaded(() => add.ValidateCommand.ExecuteAsync(null));
                made.Add(add.DbHistoricOrder);
            }
            Assert.Equal(("LTCUSD", "Exchange", true, 400m, -240m), (made[0].Symbol, made[0].Context, made[0].IsUserAdded, made[0].UsdChange, made[1].UsdChange));
            // The investment is fetched again after the reloads before its totals are read.
            ltc = Inv("litecoin");
            Assert.Equal((amountIn + 400, amountOut + 240, coinIn + 5, coinOut + 2), (ltc.AmountIn, ltc.AmountOut, ltc.CoinIn, ltc.CoinOut));
            // NetInvested is AmountIn minus AmountOut, rounded to dollars.
            Assert.Equal(Math.Round(ltc.AmountIn - ltc.AmountOut, 0), ltc.NetInvested);

            Pvm.SelectedInvestment = ltc;
            Pvm.SelectedDbHistoricOrder = made[0];
            var edit = await Open<AddEditHistoricOrderViewModel>("EditHistoricOrder");
            edit.DbHistoricOrder.ExecutedAmount = 99;
            await edit.CancelCommand.ExecuteAsync(null);
            // The order keeps ExecutedAmount 5 after the cancelled edit.
            Assert.Equal(5m, made[0].ExecutedAmount);
            edit = await Open<AddEditHistoricOrderViewModel>("EditHistoricOrder");
            edit.DbHistoricOrder.ExecutedAmount = 6;
            await Reloaded(() => edit.ValidateCommand.ExecuteAsync(null));
            // Six at 80 gives a UsdChange of 480. AmountIn rises by 480 in total, because the sell
            // counts only toward AmountOut.
            Assert.Equal((480m, amountIn + 480), (made[0].UsdChange, Inv("litecoin").AmountIn));

            foreach (var order in made)
            {
                Pvm.SelectedDbHistoricOrder = order;
                var del = await Open<DeleteHistoricOrderViewModel>("DeleteHistoricOrder");
                await Reloaded(() => del.ValidateCommand.ExecuteAsync(null));
                Assert.Null(del.ErrorMessage);
            }
            Assert.Equal((amountIn, amountOut), (Inv("litecoin").AmountIn, Inv("litecoin").AmountOut));
            // SelectedDbHistoricOrder still points to the last deleted order, so this delete fails
            // with "error".
            var again = await Open<DeleteHistoricOrderViewModel>("DeleteHistoricOrder");
            await Reloaded(() => again.ValidateCommand.ExecuteAsync(null));
            Assert.Equal("error", again.ErrorMessage);
        }
        finally { Cleanup(); }
    }

    [Fact]
    public async Task P6_EditInvestmentBalanceOpensTheWalletTabOnlyWhenConfirmed()
    {
        try
        {
            await HoldLtc();
            Shell.Navigator.SelectedTabIndex = 0;
            // This dialog's data context is exactly the base popup type.
            var ask = await Open<PopupDataContextBaseViewModel>("EditInvestmentBalance");
            Assert.Equal("Go to wallet tab", ask.YesContent);
            await ask.CancelCommand.ExecuteAsync(null);
            Assert.Equal((0, false), (Shell.Navigator.SelectedTabIndex, Popup.IsOpen));
            ask = await Open<PopupDataContextBaseViewModel>("EditInvestmentBalance");
            await ask.ValidateCommand.ExecuteAsync(null);
            Assert.Equal((1, false), (Shell.Navigator.SelectedTabIndex, Popup.IsOpen));

            // With no investment selected, the balance popup does not open at all.
            Pvm.SelectedInvestment = null;
            await Popup.OpenPopupCommand.ExecuteAsync("EditInvestmentBalance");
            Assert.False(Popup.IsOpen);
        }
        finally { Shell.Navigator.SelectedTabIndex = 0; Cleanup(); }
    }

    [Fact]
    public async Task D1_PortfoliosAreCreatedSwitchedToAndBackImportedAndDeleted()
    {
        var sp = Shell.SelectPortfolioViewModel;
        var original = sp.CurrentPortfolio;
        var originalPath = Db.Instance.DbPath;
        // The popup's data context is the shell's own SelectPortfolioViewModel instance.
        Assert.Same(sp, await Open<SelectPortfolioViewModel>("SelectPortfolio"));
        sp.AddNewPortfolio();
        var created = sp.PortfolioConfig.Portfolios.Last();
        // A new portfolio's database file is its name plus ".db" inside App.DbFolder.
        Assert.Equal(Path.Join(App.DbFolder, created.Name + ".db"), created.DBPath);
        try
        {
            sp.PortfolioConfig.SelectedPortfolio = null;
            await sp.ValidateCommand.ExecuteAsync(null);
            // Validating with nothing selected shows an error and keeps the current database.
            Assert.Equal(("Select a portfolio", originalPath), (sp.ErrorMessage, Db.Instance.DbPath));

            sp.PortfolioConfig.SelectedPortfolio = sp.PortfolioConfig.Portfolios.Single(p => p.Name == "DemoPortfolio");
            await Reloaded(() => sp.ValidateCommand.ExecuteAsync(null));
            Assert.True(sp.IsDemoPortfolio);
            // The demo portfolio holds only BTC and ETH, and its value is their sum with no cash.
            Assert.Equal(new[] { "BTC", "ETH" }, Pvm.Investments.Select(i => i.ShortName).OrderBy(s => s));
            Assert.Equal(Pvm.Investments.Sum(i => i.CurrentValue), Pvm.PortfolioValue);

            // From a portfolio just updated to one never updated: the update time is not carried over.
            Db.RunExclusive(() =>
            {
                // "lastUpdate" is looked up by key and created if missing. Its value is then set
                // to now in the demo database.
                var row = Db.Instance.UserDatas.Find("lastUpdate");
                if (row == null) Db.Instance.UserDatas.Add(row = new DbUserData { Name = "lastUpdate" });
                row.Value = DateTime.Now.ToString();
                Db.Instance.SaveChanges();
            });
            await Shell.LoadPortfolioLastUpdate();
            Assert.Equal("Recently", Shell.TimeSinceLastUpdate);
            sp.PortfolioConfig.SelectedPortfolio = created;
            await Reloaded(() => sp.ValidateCommand.ExecuteAsync(null));
            Assert.Equal((created.DBPath, true), (Db.Instance.DbPath, Pvm.IsPortfolioEmpty));
            Assert.Empty(Pvm.Investments);
            // The new portfolio has no lastUpdate of its own, so it reads "Never" and is not
            // marked recently updated.
            Assert.Equal(("Never", false), (Shell.TimeSinceLastUpdate, Shell.IsRecentlyUpdated));
        }
        finally
        {
            sp.PortfolioConfig.SelectedPortfolio = original;
            // The test switches back, and waits for the reload, only when a switch happened.
            if (Db.Instance.DbPath != originalPath) await Reloaded(() => sp.ValidateCommand.ExecuteAsync(null));
        }
        Assert.Equal((originalPath, original), (Db.Instance.DbPath, sp.CurrentPortfolio));
        Assert.False(sp.IsDemoPortfolio);

        // Importing the new file adds a second entry with the same name. Both entries are then
        // deleted by selecting each one in turn.
        sp.ImportPortfolio(created.DBPath);
        var imported = sp.PortfolioConfig.Portfolios.Last();
        Assert.Equal(created.Name, imported.Name);
        foreach (var entry in new[] { imported, created })
        {
            sp.PortfolioConfig.SelectedPortfolio = entry;
            sp.DeletePortfolio();
            Assert.DoesNotContain(entry, sp.PortfolioConfig.Portfolios);
        }
        sp.PortfolioConfig.SelectedPortfolio = original;
        await sp.ValidateCommand.ExecuteAsync(null);
        // The saved JSON config must no longer list the deleted file and must keep the original
        // portfolio selected.
        var saved = Newtonsoft.Json.JsonConvert.DeserializeObject<PortfolioConfig>(File.ReadAllText(Path.Join(App.DbFolder, "PortfolioConfig")));
        Assert.DoesNotContain(saved.Portfolios, p => p.DBPath == created.DBPath);
        Assert.Equal(original.DBPath, saved.SelectedPortfolio.DBPath);

        // A row that cannot be opened: the program goes on with the portfolio it had, and the next start opens that one.
        var broken = new PortfolioItemViewModel { Name = "" };
        sp.PortfolioConfig.Portfolios.Add(broken);
        try
        {
            sp.PortfolioConfig.SelectedPortfolio = broken;
            await sp.ValidateCommand.ExecuteAsync(null);
            // The failed open reports an error, while the current portfolio and the open database
            // stay unchanged.
            Assert.Equal(("This file is not a database.", original, originalPath), (sp.ErrorMessage, sp.CurrentPortfolio, Db.Instance.DbPath));
            _ = Run(c => c.TrackedAssets.ToList());   // the open database still answers
            // A fresh view model reads the saved config, which still selects the original
            // database.
            Assert.Equal(originalPath, new SelectPortfolioViewModel().CurrentPortfolio.DBPath);
        }
        finally
        {
            // After removing the broken entry, the test validates the original again.
            sp.PortfolioConfig.Portfolios.Remove(broken);
            sp.PortfolioConfig.SelectedPortfolio = original;
            await sp.ValidateCommand.ExecuteAsync(null);
        }

        // The next start selects the list's own entry; an empty or broken config starts from the folder's files.
        var next = new SelectPortfolioViewModel();
        // Contains uses the entries' equality, so the current portfolio must match one of the
        // list's entries.
        Assert.Contains(next.CurrentPortfolio, next.PortfolioConfig.Portfolios);
        var configPath = Path.Join(App.DbFolder, "PortfolioConfig");
        var config = File.ReadAllText(configPath);
        try
        {
            // An empty config and one that is not JSON both still produce a list containing the
            // original file, plus a current portfolio. The file's text is put back in finally.
            foreach (var text in new[] { "", "{ not json" })
            {
                File.WriteAllText(configPath, text);
                next = new SelectPortfolioViewModel();
                Assert.Contains(next.PortfolioConfig.Portfolios, p => p.DBPath == originalPath);
                Assert.NotNull(next.CurrentPortfolio);
            }
        }
        finally { File.WriteAllText(configPath, config); }
    }

    [Fact]
    public async Task D2_D3_AboutShowsVersionAndFoldersAndUpdateCheckComparesVersions()
    {
        var about = await Open<AboutViewModel>("DisplayAbout");
        // The installation folder shown is the process's current directory.
        Assert.Equal((App.Version, Environment.CurrentDirectory, App.DbFolder), (about.Version, about.InstallationFolder, about.DatabasePath));
        await about.ValidateCommand.ExecuteAsync(null);
        Assert.False(Popup.IsOpen);

        var update = Shell.AppUpdateViewModel;
        var version = App.Version;
        try
        {
            // With the running version, the check reports a required update. A version string of
            // "1.1.95" makes it report none, as does text that is not a version.
            Assert.True(await update.CheckForRequiredUpdate());
            Assert.StartsWith("A new version is available", update.Message);
            App.Version = "1.1.95";
            Assert.False(await update.CheckForRequiredUpdate());
            App.Version = "not a version";
            Assert.False(await update.CheckForRequiredUpdate());
        }
        finally { App.Version = version; }
    }
}
