/*
 * Exercises what the application sets up at start. A database context given a file path creates
 * its schema there and keeps rows across a reopen, and a bare file name lands in the current
 * folder. The composition root resolves the logged-in shell with every screen, popup and service
 * filled in, and events sent through Tracking reach TestApp.Web. The second test also builds a
 * PelmeTraClient on an HttpClient the caller owns, whose handler holds back the first request. The
 * client must then retry the timed-out post and leave that HttpClient usable after it is disposed.
 */
using CryptoApp.Core;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.LocalDatabase;
using PelmeTra.Client;
using System.Net.Http.Json;
using Xunit;

namespace CryptoApp.Tests;

public class StartTests
{
    [Fact]
    public void DatabaseCreatesItsSchemaInANewFileAndStoresARow()
    {
        // The Guid folder does not exist yet, so the test passing shows the context also creates
        // the missing directory; a fresh name keeps runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "new.db");
        using (var db = new CryptoDBContext(path))
        {
            db.TrackedAssets.Add(new DbTrackedAsset { CoingeckoApiId = "bitcoin", ShortName = "BTC", Name = "Bitcoin" });
            db.SaveChanges();
        }
        // A second context on the same path proves the row reached the file rather than staying
        // only in the first context.
        using var reopened = new CryptoDBContext(path);
        Assert.Equal("BTC", Assert.Single(reopened.TrackedAssets).ShortName);

        // A bare file name is a file in the current folder.
        var bare = Guid.NewGuid().ToString("N") + ".db";
        // The empty using block only opens and disposes the context; the finally deletes the file
        // even when the assertion fails.
        try { using (new CryptoDBContext(bare)) { } Assert.True(File.Exists(bare)); }
        finally { File.Delete(bare); }
    }

    [Fact]
    public async Task CompositionRootGivesTheShellWithEveryScreenAndTracksEvents()
    {
        var vm = TestApp.Get<LoggedInViewModel>();
        Assert.All(new object[] { vm.PortfolioViewModel, vm.WalletViewModel, vm.NewsViewModel, vm.SearchViewModel, vm.CoinMarketViewModel,
            vm.AppUpdateViewModel, vm.SelectPortfolioViewModel, vm.TradingToolsViewModel, vm.AIAgentViewModel, vm.KrakenViewModel,
            vm.MarginTradingViewModel, vm.BankTransactionsViewModel, vm.AboutViewModel, vm.MainPopupViewModel, vm.Navigator, vm.Dispatcher }, Assert.NotNull);
        // The first three global entries come in this fixed order, so index 1 below is BTC
        // dominance, formatted as a percentage.
        Assert.Equal(new[] { "Total market cap", "BTC dominance", "ETH dominance" }, vm.GlobalDataInfos.Take(3).Select(i => i.Name));
        Assert.EndsWith("%", vm.GlobalDataInfos[1].FormatedValue);
        // Assert.Same requires the first opened popup to be the very portfolio selection instance
        // the shell holds.
        Assert.Same(vm.SelectPortfolioViewModel, TestApp.FirstPopup);

        Tracking.Track("test_event", new { value = 42 });
        // The event is sent in the background, so the recorded requests are polled instead of
        // checked at once.
        TestApp.WaitFor(() => TestApp.Web.Tracked.Any(t => t.EventName == "test_event"));
        Assert.Contains("42", TestApp.Web.Tracked.Last(t => t.EventName == "test_event").Body);

        // A tracking client on its own HttpClient, as the start builds it: a post that times out is
        // retried, and disposing the tracking client leaves the caller's HttpClient usable.
        var http = new HttpClient(new FirstRequestHangs(), false) { BaseAddress = new Uri(App.PelmeTraEndpoint), Timeout = TimeSpan.FromSeconds(1) };
        // The HttpClient was built with disposeHandler false and a one-second timeout; the short
        // RetryBaseDelay lets the retry after that timeout arrive within the wait below.
        var client = new PelmeTraClient(new PelmeTraOptions { Endpoint = App.PelmeTraEndpoint, ApiKey = App.PelmeTraApiKey, RetryBaseDelay = TimeSpan.FromMilliseconds(10) }, http);
        client.Track("after_timeout");
        TestApp.WaitFor(() => TestApp.Web.Tracked.Any(t => t.EventName == "after_timeout"), 10);
        await client.DisposeAsync();
        Assert.True((await http.PostAsJsonAsync("track", new { EventName = "caller_post" })).IsSuccessStatusCode);
    }

    /// <summary>The stand-in servers, except that the first request gets no answer until it is cancelled.</summary>
    class FirstRequestHangs() : DelegatingHandler(TestApp.Web)
    {
        /// <summary>
        /// Counts requests across threads, so only the first one to increment sees 1 and hangs.
        /// </summary>
        int sent;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The infinite delay ends only when the HttpClient timeout cancels the token, which
            // throws and fails that request; later requests go straight to TestApp.Web.
            if (Interlocked.Increment(ref sent) == 1) await Task.Delay(Timeout.Infinite, cancellationToken);
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
