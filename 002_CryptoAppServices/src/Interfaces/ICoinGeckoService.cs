/*
 * Contract for CoinGecko data: coin lists, global data, categories, per-coin details, charts,
 * paged market listings, search and trending coins. Most calls take a nullable cachingTime.
 * SearchCachedCoinNames and SetCoinList take none, and IsExistingShortName is the only synchronous
 * lookup.
 */
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CryptoApp.Services.Interfaces;
public interface ICoinGeckoService
{
    Task<List<CoinList>> GetCoinList(TimeSpan? cachingTime);
    Task<GlobalData> GetGlobalData(TimeSpan? cachingTime);
    bool IsExistingShortName(string shortname, TimeSpan? cachingTime);
    Task<List<Category>> GetCategoryList(TimeSpan? cachingTime);
    Task<CoinFullDataModel> GetAllCoinDataWithId(string id, TimeSpan? cachingTime);
    Task<decimal> GetBitcoinPrice(TimeSpan? cachingTime);
    Task<MarketChartById> GetMarketChartsByCoinId(string assetId, string currency, string days, TimeSpan? cachingTime);
    Task<List<CoinMarketModel>> GetCoinMarkets(
        string vsCurrency,
        string order,
        int perPage,
        int page,
        bool sparkline,
        string[] ids,
        string category,
        string priceChange,
        TimeSpan? cachingTime);
    Task<SearchResult> Search(string search, TimeSpan? cachingTime);
    Task<SearchResult> SearchCachedCoinNames(string search);
    Task<List<TrendingCoin>> GetTrendingSearch(TimeSpan? cachingTime);
    /// <summary>
    /// Returns a bare Task, so whatever it fills in has to be written into the passed asset or
    /// elsewhere rather than returned.
    /// </summary>
    Task FillAssetMissingFields(DbAsset asset, TimeSpan? cachingTime);
    void SetCoinList(List<CoinList> coinList);
}
