/*
 * Drives the coin market screen, its search, the news feed and the AI review, checking both the
 * view models and which requests were made. A request is recognised by its URL showing up as a key
 * in Cache. Market() brings the screen to the state the window opens with before each market test.
 * Tests that need holdings add them with Hold and call the returned action in finally. They then
 * reload the portfolio, so later tests see the usual holdings again.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Core.ViewModels;
using CryptoApp.Core.ViewModels.ControlsViewModel;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.Caching;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Models.CryptoCompare;
using CryptoApp.Services.Services;
using Xunit;

namespace CryptoApp.Tests;

/// <summary>Jobs M1–M5, N1 and A1: the market screen, search, news and the AI review.</summary>
public class MarketNewsJobsTests
{
    /// <summary>
    /// The fourteen ids of the overall top list, in the order the first page returns them.
    /// </summary>
    static readonly string[] AllCoins = { "bitcoin", "ethereum", "tether", "solana", "usd-coin", "ripple", "dogecoin", "cardano", "polkadot", "chainlink", "litecoin", "uniswap", "euro-coin", "terrausd" };

    /// <summary>A request made with a caching time leaves its URL as the cache key.</summary>
    static bool Requested(string url) => Cache.TryGet<JsonElement>(url, out _);

    /// <summary>
    /// The page URL as the screen builds it. tail appends a category or an ids filter, so these
    /// strings must match the view model's character for character.
    /// </summary>
    static string MarketsUrl(int page, string tail = "") =>
        $"https://api.coingecko.com/api/v3/coins/markets?vs_currency=usd&order=market_cap_desc&per_page=250&page={page}&sparkline=false&price_change_percentage=24h,7d,30d{tail}";

    /// <summary>The coin market screen as the window opens it, showing the overall top list.</summary>
    static async Task<CoinMarketViewModel> Market()
    {
        var cm = TestApp.Get<CoinMarketViewModel>();
        // OnNavigated, the category list and a null category together reproduce opening the screen
        // on the overall list.
        cm.OnNavigated();
        await cm.RefreshCategoryList();
        cm.SelectedCategory = null;
        await cm.RefreshCoinList();
        // Waits for at least the fourteen coins of page one.
        TestApp.WaitFor(() => !cm.Isloading && cm.Coins?.Count >= 14);
        return cm;
    }

    /// <summary>Holds a coin in the wallet, tracking it unless it is already tracked; the returned action removes both again.</summary>
    static Action Hold(IDBContextWrapper db, string id, string symbol, string name, decimal count)
    {
        // The symbol is lower-cased for the tracked row and kept as given for the held row.
        var trackedAsset = new DbTrackedAsset { CoingeckoApiId = id, ShortName = symbol.ToLower(), Name = name, Blockchain = id };
        var held = new DbUserAddedAsset { CoingeckoApiId = id, ShortName = symbol, CoinCount = count, Blockchain = id, Storage = "stub" };
        // Checked first, so the undo only removes a tracked row that this call added.
        var alreadyTracked = db.RunExclusive(() => db.Instance.TrackedAssets.Any(t => t.CoingeckoApiId == id));
        db.RunExclusive(() => { if (!alreadyTracked) db.Instance.TrackedAssets.Add(trackedAsset); db.Instance.UserAddedAssets.Add(held); db.Instance.SaveChanges(); });
        return () => db.RunExclusive(() => { db.Instance.UserAddedAssets.Remove(held); if (!alreadyTracked) db.Instance.TrackedAssets.Remove(trackedAsset); db.Instance.SaveChanges(); });
    }

    static void ShowDetails(CoinMarketViewModel cm, Action select, string id)
    {
        select();
        // Waits until loading has ended and the details belong to the wanted id rather than to the
        // earlier selection.
        TestApp.WaitFor(() => !cm.IsSelectedCoinloading && cm.SelectedCoinFullData?.Id == id);
    }

    [Fact]
    public async Task M1_TopCoinsPageOneThenNextPageOnlyAfterAFullPage()
    {
        var cm = await Market();
        Assert.Equal(AllCoins, cm.Coins.Select(c => c.Id));
        var btc = cm.Coins[0];
        Assert.Equal(("Bitcoin", 67250m), (btc.Name, btc.CurrentPrice.Value));
        Assert.True(btc.MarketCap > 0 && btc.TotalVolume > 0 && btc.AthDate.HasValue && btc.PriceChangePercentage7DInCurrency.HasValue);
        Assert.True(Requested(MarketsUrl(1)));   // currency, order, 250 a page, page 1 and the caching time reach the URL

        // A short page (14 < 250) has no next page: nothing is asked and the list stays.
        await cm.LoadNextPageCommand.ExecuteAsync(null);
        Assert.False(Requested(MarketsUrl(2)));
        Assert.Equal(14, cm.Coins.Count);

        // After a full page the next page is asked for page 2 and replaces the list.
        typeof(CoinMarketViewModel).GetField("canLoadNextPage", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(cm, true);
        await cm.LoadNextPageCommand.ExecuteAsync(null);
        TestApp.WaitFor(() => Requested(MarketsUrl(2)) && !cm.Isloading);
        // Page 2 comes back empty and replaces the list instead of extending it.
        Assert.Empty(cm.Coins);

        cm.SelectedCategory = cm.Categories.First();   // a category change restarts at page 1
        cm.SelectedCategory = null;
        TestApp.WaitFor(() => !cm.Isloading && cm.Coins.Count == 14);
    }

    [Fact]
    public async Task M2_CategoriesNarrowTheListAndTrendingComesBestFirst()
    {
        var cm = await Market();
        // Categories are listed in name order.
        Assert.Equal(cm.Categories.Select(c => c.Name).OrderBy(n => n), cm.Categories.Select(c => c.Name));
        Assert.Contains(cm.Categories, c => c.Category_id == "stablecoins" && c.Name == "Stablecoins");
        Assert.Equal($"{cm.Categories.Count} categories found", cm.CategoryCountFormated);
        // Trending coins come best first.
        Assert.Equal(new[] { "solana", "dogecoin", "bitcoin" }, cm.TrendingCoins.Take(3).Select(t => t.Id));
        try
        {
            foreach (var (id, coins) in new[] { ("stablecoins", new[] { "tether", "usd-coin", "euro-coin", "terrausd" }), ("meme-token", new[] { "dogecoin" }) })
            {
                var category = cm.Categories.Single(c => c.Category_id == id);
                cm.SelectedCategory = category;
                // The category id is appended to the page-1 URL.
                TestApp.WaitFor(() => !cm.Isloading && Requested(MarketsUrl(1, "&category=" + id)));
                Assert.Equal(coins, cm.Coins.Select(c => c.Id));
                Assert.Equal(category.Name, cm.CurrentCategoryText);
            }
        }
        finally
        {
            cm.SelectedCategory = null;
            TestApp.WaitFor(() => !cm.Isloading && cm.Coins.Count == 14);
        }
        // With no category, the heading falls back to the overall list.
        Assert.Equal("Top 250 coins listed on Coingecko", cm.CurrentCategoryText);
    }

    [Fact]
    public async Task M3_DetailsFromTheListTrendingAndASearchHitAndAnUnknownIdKeepsThem()
    {
        var cm = await Market();
        ShowDetails(cm, () => cm.SelectedCoin = cm.Coins.Single(c => c.Id == "ethereum"), "ethereum");
        var eth = cm.SelectedCoinFullData;
        Assert.Equal(("Ethereum", "eth", 3480m), (eth.Name, eth.Symbol, eth.CurrentPrice.Value));
        // Market cap is formatted as dollars with two decimals.
        Assert.Equal("$418,000,000,000.00", eth.PriceDatas["Market Cap: "]);
        Assert.Equal("30.07.2015", eth.Infos["Genesis date: "]);
        Assert.Equal("3,400,000", eth.CommunityDatas["Twitter - Followers: "]);
        Assert.Equal("47,000", eth.DevelopperDatas["Stars: "]);
        Assert.Contains("Smart Contract Platform", eth.CategoriesShort);
        Assert.Contains(eth.UsefullLinks, l => l.Key == "GitHub: " && l.Value.Single() == "https://github.com/ethereum/go-ethereum");
        Assert.StartsWith("Ethereum is a programmable", eth.DescriptionDefault);
        Assert.Equal("https://images.coins.example/ethereum/small.png", eth.Image.Small.ToString());
        // Ethereum is not a stablecoin; usd-coin below is one.
        Assert.False(cm.IsStableCoin);

        ShowDetails(cm, () => cm.SelectedTrendingCoin = cm.TrendingCoins.Single(t => t.Id == "uniswap"), "uniswap");
        Assert.Equal(("uni", "ethereum"), (cm.SelectedCoinFullData.Symbol, cm.SelectedCoinFullData.Asset_platform_id));

        var search = cm.SearchViewModel;
        search.SearchText = "usd";
        // Search results arrive asynchronously, so the test waits for usd-coin to appear.
        TestApp.WaitFor(() => !search.IsSearching && search.CryptoList.Any(c => c.Id == "usd-coin"));
        ShowDetails(cm, () => search.SelectedCrypto = search.CryptoList.Single(c => c.Id == "usd-coin"), "usd-coin");
        Assert.True(cm.IsStableCoin);

        // An id the service does not know keeps the details shown and ends the loading state.
        search.SelectedCrypto = new SearchCoin { Id = "no-such-coin" };
        TestApp.WaitFor(() => !cm.IsSelectedCoinloading);
        // The pause gives a late answer time to replace the details, so the check below means
        // something.
        await Task.Delay(300);
        Assert.Equal("usd-coin", cm.SelectedCoinFullData.Id);
    }

    [Fact]
    public async Task M4_AddToPortfolioFromTheMarketTracksTheCoinOnceAndReloadsThePortfolio()
    {
        var cm = await Market();
        var db = TestApp.Get<IDBContextWrapper>();
        var popup = TestApp.Get<MainPopupViewModel>();
        var portfolio = TestApp.Get<PortfolioViewModel>();
        // Candidates with their lower-case symbols. The first one not already tracked is used, so
        // the add is not refused.
        var symbols = new Dictionary<string, string> { ["cardano"] = "ada", ["litecoin"] = "ltc", ["ripple"] = "xrp" };
        var tracked = db.RunExclusive(() => db.Instance.TrackedAssets.Select(t => t.ShortName.ToLower()).ToList());
        var coin = cm.Coins.First(c => symbols.ContainsKey(c.Id) && !tracked.Contains(symbols[c.Id]));
        ShowDetails(cm, () => cm.SelectedCoin = coin, coin.Id);
        Assert.False(cm.IsInPortfolio);
        DbTrackedAsset added = null;
        // Solana is held before the add, so the reload has an existing holding to list as well.
        var unholdSolana = Hold(db, "solana", "SOL", "Solana", 10);   // already held when the coin is added
        try
        {
            await popup.OpenPopupCommand.ExecuteAsync("AddNewInvestmentFromCoinMarketView");
            var add = Assert.IsType<AddEditTrackedAssetViewModel>(popup.PopupDataContext);
            Assert.True(popup.IsOpen && add.IsAddingNewItem);
            await add.ValidateCommand.ExecuteAsync(null);
            // Kept for finally, which removes the asset only if it received an Id.
            added = add.DbTrackedAsset;
            Assert.Null(add.ErrorMessage);
            Assert.False(popup.IsOpen);
            Assert.True(cm.IsInPortfolio);
            var row = db.RunExclusive(() => db.Instance.TrackedAssets.Single(t => t.CoingeckoApiId == coin.Id));
            Assert.Equal((symbols[coin.Id], coin.Id, $"https://images.coins.example/{coin.Id}/small.png"), (row.ShortName, row.Blockchain, row.Logo));

            // The portfolio reloads with the tracked ids in the request and its loading flag ends.
            var ids = db.RunExclusive(() => db.Instance.TrackedAssets.Select(t => t.CoingeckoApiId).ToArray());
            TestApp.WaitFor(() => !portfolio.Isloading);
            // The reload asks for every tracked id in one comma-joined markets request.
            Assert.True(Requested(MarketsUrl(1, "&ids=" + string.Join(",", ids))));
            Assert.Contains(portfolio.Investments, i => i.DbTrackedAsset.CoingeckoApiId == coin.Id);
            // The dialog's reload and the market's reload run one after the other: each holding is listed once.
            await Task.Delay(1000);
            var listed = portfolio.Investments.Select(i => i.DbTrackedAsset.CoingeckoApiId).ToList();
            // Duplicates would show up if the two reloads had interleaved.
            Assert.Equal(listed.Distinct(), listed);

            // Adding the same coin again is refused and the popup stays open until cancelled.
            await popup.OpenPopupCommand.ExecuteAsync("AddNewInvestmentFromCoinMarketView");
            var again = Assert.IsType<AddEditTrackedAssetViewModel>(popup.PopupDataContext);
            await again.ValidateCommand.ExecuteAsync(null);
            Assert.Equal("You already added this asset", again.ErrorMessage);
            Assert.True(popup.IsOpen);
            await again.CancelCommand.ExecuteAsync(null);
            Assert.False(popup.IsOpen);
            Assert.Single(db.RunExclusive(() => db.Instance.TrackedAssets.Where(t => t.CoingeckoApiId == coin.Id).ToList()));
        }
        finally
        {
            if (added?.Id > 0) db.RunExclusive(() => { db.Instance.TrackedAssets.Remove(added); db.Instance.SaveChanges(); });
            unholdSolana();
            await portfolio.Load(true);
            portfolio.Isloading = false;
        }
        Assert.False(cm.IsInPortfolio);
    }

    [Fact]
    public async Task M5_SearchNeedsTwoLettersKeepsOnlyTheLastKeystrokeAndAsksTheWebApp()
    {
        var search = (await Market()).SearchViewModel;
        // bit finds Bitcoin, text with spaces and & finds nothing, and sol finds Solana.
        foreach (var (text, names) in new[] { ("bit", new[] { "Bitcoin" }), ("bitcoin & ether", new string[0]), ("sol", new[] { "Solana" }) })
        {
            search.SearchText = text;
            // Searching starts as soon as the text is set.
            Assert.True(search.IsSearching);
            TestApp.WaitFor(() => !search.IsSearching);
            Assert.Equal(names, search.CryptoList.Select(c => c.Name));
        }
        var sol = search.CryptoList.Single();
        // Symbol, id, rank and thumbnail image are all read from the answer.
        Assert.Equal(("SOL", "solana", 4L, "https://images.coins.example/solana/thumb.png"), (sol.Symbol, sol.Id, sol.Market_cap_rank.Value, sol.Picture));

        // Typing on within 300 ms drops the earlier text: only "li" is searched.
        search.SearchText = "et";
        search.SearchText = "li";
        TestApp.WaitFor(() => !search.IsSearching);
        await Task.Delay(400);
        // Only the two ids are checked, not the order of the hits.
        Assert.Equal(new[] { "chainlink", "litecoin" }, search.CryptoList.Select(c => c.Id).OrderBy(i => i));

        // One letter clears the list and asks nothing.
        search.SearchText = "e";
        Assert.False(search.IsSearching);
        await Task.Delay(500);
        Assert.Empty(search.CryptoList);

        // Typing on while the web app is asked for the earlier text: only the newer text's answer is
        // shown, and the search goes on until it comes.
        var shown = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Records every list change and searching change in order, to show that no doge answer is
        // ever displayed.
        PropertyChangedEventHandler seen = (_, e) =>
        {
            if (e.PropertyName == nameof(search.CryptoList)) shown.Enqueue(string.Join(",", search.CryptoList.Select(c => c.Name)));
            if (e.PropertyName == nameof(search.IsSearching)) shown.Enqueue($"searching={search.IsSearching}");
        };
        var typist = new object();
        // When the search announces doge, the text switches to sol while that request is still
        // out.
        WeakReferenceMessenger.Default.Register<CryptoApp.Services.Message.UserMessage>(typist, (_, m) => { if (m.Value == "Searching doge") search.SearchText = "sol"; });
        search.PropertyChanged += seen;
        try
        {
            search.SearchText = "doge";
            TestApp.WaitFor(() => shown.Contains("Solana") && !search.IsSearching);
            // Exactly one searching start, then the Solana list, then one end: the doge answer
            // never reaches CryptoList.
            Assert.Equal(new[] { "searching=True", "Solana", "searching=False" }, shown);
        }
        finally
        {
            search.PropertyChanged -= seen;
            WeakReferenceMessenger.Default.UnregisterAll(typist);
        }
    }

    [Fact]
    public async Task N1_NewsFilteredByKeywordsAndOpeningAnArticleGoesToItsUrl()
    {
        var vm = TestApp.Get<NewsViewModel>();
        // No filter, so the whole feed is loaded.
        vm.Filters = "";
        await vm.Refresh();
        var all = vm.News.ToList();
        Assert.True(all.Count >= 7);
        var first = all.Single(n => n.url == "https://news.example/articles/101");
        // Tags are joined with ' | ' and split into categorylist.
        Assert.Equal("BTC | Market | ETF", first.tags);
        Assert.Equal(new List<string> { "BTC", "Market", "ETF" }, first.categorylist);
        // PublishedOn is the Unix publish time converted to local time.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1796765400).LocalDateTime, first.PublishedOn);
        Assert.EndsWith(" ago", first.PublishedAgo);
        // More than three tags keep the 2nd to 4th.
        Assert.Equal(new List<string> { "Stablecoins", "USDC", "USDT" }, all.Single(n => n.url.EndsWith("/103")).categorylist);

        // Filters are space-separated tags. An article stays if any of its tags equals any filter
        // word.
        foreach (var (filters, urls) in new[] { ("ETH", new[] { "102" }), ("Regulation SOL", new[] { "103", "104" }), ("NoSuchTag", new string[0]) })
        {
            vm.Filters = filters;
            await vm.Refresh();
            Assert.False(vm.IsLoading);
            Assert.All(urls, u => Assert.Contains(vm.News, n => n.url.EndsWith("/" + u)));
            Assert.All(vm.News, n => Assert.Contains(filters.Split(' '), f => n.tags.Split(" | ").Contains(f)));
            // The list is empty exactly when no article is expected.
            Assert.Equal(urls.Length == 0, vm.News.Count == 0);
        }

        // The last refresh, one filter word with no result, is tracked with those counts.
        TestApp.WaitFor(() => TestApp.Web.Tracked.LastOrDefault(t => t.EventName == "news_refreshed")?.Body.Contains("\"filters\":1,\"results\":0") == true);
        // Opening an article hands its url to the shell; with no opener on PATH no process starts.
        var navigator = TestApp.Get<Navigator>();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory().FullName);
        try
        {
            // With no opener, the start fails with a Win32Exception naming the url, which shows
            // that the link was handed to the shell.
            var error = await Assert.ThrowsAsync<Win32Exception>(() => navigator.OpenLinkCommand.ExecuteAsync(first));
            Assert.Contains(first.url, error.Message);
            await navigator.OpenLinkCommand.ExecuteAsync(new NewsData { url = "file:///etc/passwd" });   // not a web link: ignored
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task A1_AIReviewNamesTheHoldingsAndASecondAskTheSameDayIsRefused()
    {
        var ai = TestApp.Get<AIAgentViewModel>();
        var portfolio = TestApp.Get<PortfolioViewModel>();
        var db = TestApp.Get<IDBContextWrapper>();
        var name = TestApp.Get<SelectPortfolioViewModel>().CurrentPortfolio.Name;
        // The day's review is recorded as this temp file; one left by an earlier run is set aside and put back.
        var record = Path.Combine(Path.GetTempPath(), "EvneRen", $"temp_{name}_{DateTime.Now:yyyyMMdd}.html");
        // An existing record is kept in memory and deleted, so this run produces a fresh review.
        var earlier = File.Exists(record) ? File.ReadAllText(record) : null;
        if (earlier != null) File.Delete(record);
        // Polkadot with 40 coins gives a known row in the review table.
        var unholdPolkadot = Hold(db, "polkadot", "DOT", "Polkadot", 40);
        try
        {
            await portfolio.Load(true);
            Assert.True(portfolio.TotalInvestments > 0);
            await ai.AskAIAgentCommand.ExecuteAsync(null);
            Assert.Null(ai.ErrorMessage);
            // The review is shown from the record file.
            Assert.Equal(record, ai.HtmlUri.LocalPath);
            var html = File.ReadAllText(record);
            Assert.Contains($"Review of {name}", html);
            Assert.All(portfolio.Investments.Where(i => i.TotalCoinCount > 0), i => Assert.Contains($"<td>{i.Name}</td>", html));
            Assert.Contains("<td>Polkadot</td><td>40</td>", html);
            // Asking is disabled once the day's review exists.
            Assert.False(ai.CanAskAIAgent);

            // A second ask the same day shows the recorded review and asks nothing.
            File.WriteAllText(record, "<html>recorded</html>");
            await ai.AskAIAgentCommand.ExecuteAsync(null);
            Assert.Equal(record, ai.HtmlUri.LocalPath);
            Assert.Equal("<html>recorded</html>", File.ReadAllText(record));
            Assert.False(ai.CanAskAIAgent || ai.IsLoading);
        }
        finally
        {
            // Removes this run's record and restores the earlier one, if there was one.
            if (File.Exists(record)) File.Delete(record);
            if (earlier != null) File.WriteAllText(record, earlier);
            unholdPolkadot();
            await portfolio.Load(true);
            portfolio.Isloading = false;
        }
    }
}
