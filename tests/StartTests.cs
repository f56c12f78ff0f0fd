using CryptoApp.Core;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.LocalDatabase;
using Xunit;

namespace CryptoApp.Tests;

public class StartTests
{
    [Fact]
    public void DatabaseCreatesItsSchemaInANewFileAndStoresARow()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "new.db");
        using (var db = new CryptoDBContext(path))
        {
            db.TrackedAssets.Add(new DbTrackedAsset { CoingeckoApiId = "bitcoin", ShortName = "BTC", Name = "Bitcoin" });
            db.SaveChanges();
        }
        using var reopened = new CryptoDBContext(path);
        Assert.Equal("BTC", Assert.Single(reopened.TrackedAssets).ShortName);

        // A bare file name is a file in the current folder.
        var bare = Guid.NewGuid().ToString("N") + ".db";
        try { using (new CryptoDBContext(bare)) { } Assert.True(File.Exists(bare)); }
        finally { File.Delete(bare); }
    }

    [Fact]
    public void CompositionRootGivesTheShellWithEveryScreenAndTracksEvents()
    {
        var vm = TestApp.Get<LoggedInViewModel>();
        Assert.All(new object[] { vm.PortfolioViewModel, vm.WalletViewModel, vm.NewsViewModel, vm.SearchViewModel, vm.CoinMarketViewModel,
            vm.AppUpdateViewModel, vm.SelectPortfolioViewModel, vm.TradingToolsViewModel, vm.AIAgentViewModel, vm.KrakenViewModel,
            vm.MarginTradingViewModel, vm.BankTransactionsViewModel, vm.AboutViewModel, vm.MainPopupViewModel, vm.Navigator, vm.Dispatcher }, Assert.NotNull);
        Assert.Equal(new[] { "Total market cap", "BTC dominance", "ETH dominance" }, vm.GlobalDataInfos.Take(3).Select(i => i.Name));
        Assert.EndsWith("%", vm.GlobalDataInfos[1].FormatedValue);
        Assert.Same(vm.SelectPortfolioViewModel, TestApp.FirstPopup);

        Tracking.Track("test_event", new { value = 42 });
        TestApp.WaitFor(() => TestApp.Web.Tracked.Any(t => t.EventName == "test_event"));
        Assert.Contains("42", TestApp.Web.Tracked.Last(t => t.EventName == "test_event").Body);
    }
}
