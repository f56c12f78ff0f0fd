/*
 * Wraps the CoinGecko v3 REST endpoints the app uses. Each public method builds a URL under
 * RootUrl and fetches and deserializes it through Tools.ThrottledGetRequest, passing the base
 * class's retry settings and the caller's caching time. Any exception becomes an ErrorMessage sent
 * on WeakReferenceMessenger.Default, and the method returns a fallback value instead. Two results
 * are kept between calls: the full coin list, which GetCoinList fills once or SetCoinList replaces
 * and which IsExistingShortName and SearchCachedCoinNames read, and the bitcoin row of the latest
 * GetCoinMarkets page, which GetBitcoinPrice prefers over a separate request.
 * FillAssetMissingFields chains Search, GetCoinMarkets and GetAllCoinDataWithId to complete a
 * stored asset.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Services;

/// <summary>
/// Cached results live in instance fields, so the calls that fill a cache and the calls that read
/// it must go through the same instance.
/// </summary>
public class CoinGeckoService : ServiceBase, ICoinGeckoService
{
    public const string RootUrl = "https://api.coingecko.com/api/v3";

    /// <summary>
    /// Cached result of the coin list endpoint; null or empty means not loaded yet, which makes
    /// GetCoinList fetch it and IsExistingShortName fail.
    /// </summary>
    private List<CoinList> coinList;

    /// <summary>
    /// Bitcoin entry of the most recent successful GetCoinMarkets response; it is overwritten on
    /// every such call and becomes null when that page did not contain bitcoin.
    /// </summary>
    private CoinMarketModel btcCoinMarketModel;

    public CoinGeckoService(HttpClient client) : base(client)
    {
        // Checking first keeps a second instance built on the same HttpClient from adding the
        // User-Agent value twice.
        if (!httpClient.DefaultRequestHeaders.Contains("User-Agent"))
        {
            httpClient.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
        }
    }

    public async Task<GlobalData> GetGlobalData(TimeSpan? cachingTime)
    {
        try
        {
            string url = RootUrl + "/global";

            return await Tools
                .ThrottledGetRequest<GlobalData>(httpClient, url, maxRetryCount, retryDelay, cachingTime, "Get global data from Coingecko", null, "Get global data from Coingecko: Success");
        }
        catch (Exception ex)
        {
            // Errors are reported, not thrown, so callers get null and must check for it.
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in {nameof(CoinGeckoService)}.{nameof(GetGlobalData)} {ex.Message}"));
        }
        return null;
    }

    public async Task<List<CoinList>> GetCoinList(TimeSpan? cachingTime)
    {
        try
        {
            // The request is made only while the cache is empty; once filled, later calls return
            // the cached list and their cachingTime has no effect.
            if (coinList == null || coinList.Count == 0)
            {
                string url = RootUrl + "/coins/list";

                List<CoinList> coinListResult = await Tools
                    .ThrottledGetRequest<List<CoinList>>(httpClient, url, maxRetryCount, retryDelay, cachingTime, "Get coin list", null, "Get coin list: Success");

                if (coinListResult is not null)
                {
                    // Stores a new list holding the fetched items rather than the deserialized
                    // list object itself.
                    coinList = new(coinListResult);
                }
                else
                {
                    // A null result leaves the cache as it was, so the method returns null or the
                    // earlier empty list and the next call tries again.
                    WeakReferenceMessenger.Default.Send(new LogMessage($"Error in {nameof(CoinGeckoService)}.{nameof(GetCoinList)}: serialisedResult is null. Url = {url}"));
                }
            }

        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in {nameof(CoinGeckoService)}.{nameof(GetCoinList)} {ex.Message}"));
        }
        // After a failure this is still the previous cache value, which may be null.
        return coinList;
    }

    public async Task<List<Category>> GetCategoryList(TimeSpan? cachingTime)
    {
        try
        {
            string url = RootUrl + "/coins/categories";

            return await Tools
                .ThrottledGetRequest<List<Category>>(httpClient, url, maxRetryCount, retryDelay, cachingTime, "Get category list from Coingecko", null, "Get category list from Coingecko: Success");
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in {nameof(CoinGeckoService)}.{nameof(GetCategoryList)} {ex.Message}"));
        }
        return null;
    }

    public bool IsExistingShortName(string shortname, TimeSpan? cachingTime)
    {
        try
        {
            // Works only on the cached list and makes no request, so GetCoinList or SetCoinList
            // must have run first; otherwise the thrown exception is reported and false is
            // returned.
            if (coinList == null || coinList.Count == 0)
            {
                throw new Exception("coinList is empty, GetCoinList must be called first");
            }

            // Both sides are upper-cased, so "btc" matches "BTC"; several coins may share a symbol
            // and any one of them counts as a match.
            var coinFinded = coinList.Where(d => d.Symbol.ToUpper() == shortname.ToUpper()).FirstOrDefault();
            return coinFinded != null;
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in {nameof(CoinGeckoService)}.{nameof(IsExistingShortName)} {ex.Message}"));
        }
        return false;
    }

    public async Task FillAssetMissingFields(DbAsset asset, TimeSpan? cachingTime)
    {
        try
        {
            // The id lookup runs only when the asset has none; an existing id is kept untouched.
            if (string.IsNullOrEmpty(asset.CoingeckoApiId))
            {
                var searchResult = await Search(asset.ShortName, cachingTime);
                string searchedId = string.Empty;
                // At first, only search hits whose symbol equals the asset's short name, ignoring
                // case, are candidates.
                if (searchResult?.Coins is { Count: > 0 } coins)
                {
                    var symbolMatches = coins
                        .Where(c => !string.IsNullOrEmpty(c.Symbol) && c.Symbol.Equals(asset.ShortName, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    SearchCoin? bestMatch = null;
                    if (symbolMatches.Count == 1)
                    {
                        bestMatch = symbolMatches[0];
                    }
                    else if (symbolMatches.Count > 1)
                    {
                        // With several candidates, market caps decide. For example, if two coins
                        // share the symbol ABC and the markets call returns caps of 5,000,000 and
                        // 120,000, the first coin's id wins; entries with no cap or a cap of zero
                        // are ignored.
                        string[] ids = symbolMatches.Select(c => c.Id).ToArray();

                        List<CoinMarketModel> marketData = await GetCoinMarkets(vsCurrency: "usd", order: "market_cap_desc",
                            perPage: 250, page: 1, sparkline: false, ids: ids, category: null, priceChange: "24h", cachingTime: cachingTime);
                        CoinMarketModel best = marketData?
                            .Where(m => m.MarketCap.HasValue && m.MarketCap.Value > 0)
                            .OrderByDescending(m => m.MarketCap.Value)
                            .FirstOrDefault();

                        // When no candidate has a usable cap, the one with the lowest
                        // Market_cap_rank is taken; coins without a rank sort last because they
                        // use long.MaxValue.
                        bestMatch = best != null
                            ? symbolMatches.FirstOrDefault(c => c.Id == best.Id)
                            : symbolMatches.OrderBy(c => c.Market_cap_rank ?? long.MaxValue).FirstOrDefault();
                    }

                    // If no symbol matches exactly, this falls back to the best-ranked coin among
                    // all search hits, so a short name that was only a partial match still yields
                    // an id.
                    if (bestMatch == null)
                    {
                        bestMatch = coins.OrderBy(c => c.Market_cap_rank ?? long.MaxValue).FirstOrDefault();
                    }

                    if (bestMatch != null)
                    {
                        searchedId = bestMatch.Id;
                        asset.Logo = bestMatch.Picture;
                    }
                }

                // When the search finds nothing, the id is set to an empty string;
                // string.IsNullOrEmpty still treats that as missing, so a later call searches
                // again.
                asset.CoingeckoApiId = searchedId;
            }

            // Blockchain comes from the coin's Asset_platform_id. When that is empty or the lookup
            // returns nothing, the coin's own id is used instead, so a coin with id "bitcoin" gets
            // Blockchain "bitcoin".
            if (string.IsNullOrEmpty(asset.Blockchain))
            {
                CoinFullDataModel coinFullDataModel = await GetAllCoinDataWithId(asset.CoingeckoApiId, cachingTime);
                if (coinFullDataModel is not null && !string.IsNullOrEmpty(coinFullDataModel.Asset_platform_id))
                {
                    asset.Blockchain = coinFullDataModel.Asset_platform_id;
                }
                else
                {
                    asset.Blockchain = asset.CoingeckoApiId;
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is reported and swallowed, so the asset may be left partly filled.
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in {nameof(CoinGeckoService)}.{nameof(FillAssetMissingFields)} {ex.Message}"));
        }
    }

    /// <summary>
    /// Parameters are appended in a fixed order and are not URL-escaped; ids are comma-joined and
    /// added only when the array is non-empty, category only when it has text. Example: "usd",
    /// "market_cap_desc", 250, 1, false, {"a","b"}, null, "24h" yield urlWs +
    /// "?vs_currency=usd&amp;order=market_cap_desc&amp;per_page=250&amp;page=1&amp;sparkline=false&amp;price_change_percentage=24h&amp;ids=a,b".
    /// </summary>
    public static string GenerateUrlForCoinMarkets(string urlWs, string vsCurrency, string order, int perPage, int page, bool sparkline, string[] ids, string category, string priceChange)
    {
        string vsCur = string.Format("vs_currency={0}", vsCurrency);
        string orderStr = string.Format("&order={0}", order);
        string perPageStr = string.Format("&per_page={0}", perPage);
        string pageStr = string.Format("&page={0}", page);
        string sparklineStr = string.Format("&sparkline={0}", sparkline ? "true" : "false");
        // Always built, but appended only further down when category has a value.
        string categoryStr = string.Format("&category={0}", category);
        string priceChangeStr = string.Format("&price_change_percentage={0}", priceChange);

        string url = urlWs + "?" + vsCur + orderStr + perPageStr + pageStr + sparklineStr + priceChangeStr;

        if (ids != null && ids.Count() > 0)
        {
            string idsStr = string.Format("&ids={0}", string.Join(",", ids));
            url += idsStr;
        }

        if (!string.IsNullOrEmpty(category))
        {
            url += categoryStr;
        }

        return url;
    }

    public async Task<List<CoinMarketModel>> GetCoinMarkets(string vsCurrency, string order, int perPage, int page, bool sparkline, string[] ids, string category, string priceChange, TimeSpan? cachingTime)
    {
        try
        {
            string urlWS = RootUrl + "/coins/markets";
            string url = GenerateUrlForCoinMarkets(urlWS, vsCurrency, order, perPage, page, sparkline, ids, category, priceChange);

            List<CoinMarketModel> coinMarketModels =
                await Tools.ThrottledGetRequest<List<CoinMarketModel>>(httpClient, url, maxRetryCount, retryDelay, cachingTime, "Get coin markets", null, "Get coin markets: Success");
            // A null result is turned into an empty list, so callers of this method never receive
            // null.
            if (coinMarketModels is null)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(null, $"Error in {nameof(CoinGeckoService)}.{nameof(GetCoinMarkets)}: serialisedResult est null. Url: {url}"));
                return new();
            }

            // Refreshes the bitcoin cache from this page; a page without bitcoin clears it to
            // null.
            btcCoinMarketModel = coinMarketModels.Where(m => m.Id == "bitcoin").FirstOrDefault();

            return coinMarketModels;
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in {nameof(CoinGeckoService)}.{nameof(GetCoinMarkets)} {ex.Message}"));
        }
        return new();
    }

    public async Task<CoinFullDataModel> GetAllCoinDataWithId(string id, TimeSpan? cachingTime)
    {
        try
        {
            // Localization and tickers are switched off while market, community and sparkline data
            // are requested; the id is inserted without escaping.
            string url = $"{RootUrl}/coins/{id}?localization=false&tickers=false&market_data=true&community_data=true&sparkline=true";

            return await Tools
                .ThrottledGetRequest<CoinFullDataModel>(httpClient, url, maxRetryCount, retryDelay, cachingTime, $"Get all coin data for {id}", null, $"Get all coin data for {id}: Success");
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in {nameof(CoinGeckoService)}.{nameof(GetAllCoinDataWithId)} {ex.Message}"));
        }
        return null;
    }

    public async Task<decimal> GetBitcoinPrice(TimeSpan? cachingTime)
    {
        try
        {
            // Uses the cached markets row first, saving a request; its price is in the vsCurrency
            // of the GetCoinMarkets call that filled it.
            if (btcCoinMarketModel is not null && btcCoinMarketModel.CurrentPrice != 0)
            {
                return btcCoinMarketModel.CurrentPrice.Value;
            }

            // Otherwise the full bitcoin record is fetched and its "usd" entry read; if that entry
            // is missing, the method falls through to 0.
            var btcData = await GetAllCoinDataWithId("bitcoin", cachingTime);
            if (btcData?.MarketData?.CurrentPrice is not null && btcData.MarketData.CurrentPrice.ContainsKey("usd"))
            {
                return btcData.MarketData.CurrentPrice["usd"].Value;
            }
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in {nameof(CoinGeckoService)}.{nameof(GetBitcoinPrice)} {ex.Message}"));
        }
        // Zero means no price could be obtained.
        return 0;
    }

    public async Task<MarketChartById> GetMarketChartsByCoinId(string assetId, string currency, string days, TimeSpan? cachingTime)
    {
        try
        {
            // assetId, currency and days are all inserted as given, without escaping.
            string url = $"{RootUrl}/coins/{assetId}/market_chart?vs_currency={currency}&days={days}";

            return await Tools.ThrottledGetRequest<MarketChartById>(httpClient, url, maxRetryCount, retryDelay, cachingTime, $"Loading chart for {assetId}", null, $"Loading chart for {assetId}: Success");
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in {nameof(CoinGeckoService)}.{nameof(GetMarketChartsByCoinId)} {ex.Message}"));
        }
        return null;
    }

    public async Task<SearchResult> Search(string search, TimeSpan? cachingTime)
    {
        try
        {
            // Uri.EscapeDataString keeps spaces and symbols from user input inside the query
            // parameter.
            string url = string.Format(RootUrl + "/search?query={0}", Uri.EscapeDataString(search));

            // Unlike the other requests, this one passes a retry count of 0, a two-second delay
            // and an empty success message instead of the base settings.
            return await Tools.ThrottledGetRequest<SearchResult>(httpClient, url, 0, TimeSpan.FromSeconds(2), cachingTime, $"Search {search} in coingecko", null, string.Empty);
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in {nameof(CoinGeckoService)}.{nameof(Search)} {ex.Message}"));
        }
        return null;
    }

    public async Task<SearchResult> SearchCachedCoinNames(string search)
    {
        try
        {
            // Matches coin names by prefix, ignoring case, against the cached list, loading it
            // first if needed; for "bit", "Bitcoin" matches but "Wrapped Bitcoin" does not.
            var coins = (await GetCoinList(null)).Where(x => x.Name.ToLower().StartsWith(search.ToLower())).ToList();

            var searchResult = new SearchResult();
            searchResult.Coins = new List<SearchCoin>();
            foreach (var coin in coins)
            {
                // Results reuse the SearchCoin shape of the online search but carry no picture.
                searchResult.Coins.Add(new SearchCoin() { Id = coin.Id, Name = coin.Name, Picture = null, Symbol = coin.Symbol });
            }
            return searchResult;
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in {nameof(CoinGeckoService)}.{nameof(Search)} {ex.Message}"));
        }
        // Null is returned on failure, including when the coin list could not be loaded.
        return null;
    }

    public async Task<List<TrendingCoin>> GetTrendingSearch(TimeSpan? cachingTime)
    {
        try
        {
            string url = RootUrl + "/search/trending";

            TrendingCoinsResult trendingCoinsResult =
                await Tools.ThrottledGetRequest<TrendingCoinsResult>(httpClient, url, maxRetryCount, retryDelay, cachingTime, "Get trending coin from Coingecko", null, "Get trending coin from Coingecko: Success");

            // A missing response or coin array yields an empty list rather than null.
            if (trendingCoinsResult?.Coins is null) return new();

            // Each trending entry wraps its coin in Item, which is unwrapped here.
            return trendingCoinsResult.Coins.Select(t => t.Item).ToList();

        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in {nameof(CoinGeckoService)}.{nameof(GetTrendingSearch)} {ex.Message}"));
        }
        return new();
    }

    public void SetCoinList(List<CoinList> coinList)
    {
        // Stores the given list instance itself, not a copy; passing null or an empty list makes
        // the next GetCoinList call fetch again, and IsExistingShortName fails until then.
        this.coinList = coinList;
    }
}
