/*
 * Contract for a futures exchange client. It connects, reads perpetual symbols with their tick
 * size and quantity precision, and fetches candles, trade history, 24h tickers and the account
 * log. It also places, cancels and lists orders and positions, and sets take-profit and stop
 * orders. Updates for positions, orders, balance and mark prices are raised as events. It extends
 * IDisposable, so its owner must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CryptoApp.Services.Services;

public interface IFuturesService : IDisposable
{
    Task<bool> ConnectAsync();
    string ConnectionStatus { get; }

    Task<IReadOnlyList<string>> GetAllPerpSymbolsAsync();
    decimal? GetTickSize(string symbol);
    int GetQuantityPrecision(string symbol);
    Task<List<CandleData>> GetHistoricalCandlesAsync(string symbol, string resolution, DateTime? from = null, DateTime? to = null, CancellationToken ct = default);
    /// <summary>
    /// The result comes back as a string; price is optional and reduceOnly defaults to false.
    /// </summary>
    Task<string> PlaceOrderAsync(string symbol, string side, decimal quantity, string orderType, decimal? price = null, bool reduceOnly = false, string? positionSideOverride = null, CancellationToken ct = default);
    Task<string> CancelOrderAsync(string orderId);
    Task<string> CancelOpenOrdersForSymbolAsync(string symbol, string? side, CancellationToken ct = default);
    Task<List<OpenOrderData>> GetOpenOrdersAsync(CancellationToken ct = default);
    Task<List<PositionData>> GetOpenPositionsAsync(CancellationToken ct = default);
    /// <summary>
    /// preFetchedOpenOrders may be left null; otherwise the caller supplies open orders it already
    /// holds.
    /// </summary>
    Task<string> SetMultipleTakeProfits(PositionData position, List<Models.TakeProfitLevel> takeProfitLevels, IEnumerable<OpenOrderData>? preFetchedOpenOrders = null);
    [Obsolete("Use SetMultipleTakeProfits instead")]
    Task<string> SetMissingTakeProfit(PositionData position, decimal takeProfitPercent);
    Task<string> PlaceStopMarketOrderAsync(string symbol, string side, decimal quantity, decimal stopPrice, bool isClosingLongPosition, CancellationToken ct = default);
    Task<AccountLogResponse> GetAccountLogAsync(IDictionary<string, string>? query = null, CancellationToken ct = default);
    /// <summary>
    /// Returns up to 500 entries by default; the symbol and the time range are optional.
    /// </summary>
    Task<List<TradeHistoryEntry>> GetTradeHistoryAsync(string? symbol = null, DateTime? startTime = null, DateTime? endTime = null, int limit = 500, CancellationToken ct = default);
    Task<IReadOnlyList<Ticker24hData>> Get24hTickersAsync(CancellationToken ct = default);
    event Action<List<PositionData>>? PositionUpdated;   // updated open positions
    event Action? OrdersUpdated;                         // order update arrived
    event Action<BalanceData>? BalanceUpdated;           // wallet / balance update
    event Action<string, decimal>? MarkPriceUpdated;
    Task SubscribeToPositionUpdatesAsync();  // Start listening to WS positions
    Task SubscribeToOrderUpdatesAsync();     // Start listening to WS orders
    Task SubscribeToBalanceUpdatesAsync();
}
