/*
 * Adapts Kraken Futures to the app's IFuturesService contract. It combines the Kraken.Net REST and
 * socket clients with a raw HttpClient that signs its own requests for the chart and account-log
 * endpoints. The constructor blocks until the exchange's symbol list is loaded, and that cached
 * list supplies the tick sizes and quantity precision used for rounding orders and computing
 * take-profit prices. Socket subscriptions feed handlers that map library models into PositionData
 * and BalanceData and raise the public events. Most trading calls return an error message or an
 * empty list instead of throwing, but the two hand-signed HTTP calls throw on a non-success
 * status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Collections;
using System.Web;
using Kraken.Net;
using Kraken.Net.Clients;
using Kraken.Net.Objects.Models.Socket.Futures;
using Kraken.Net.Enums;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects.Sockets;

namespace CryptoApp.Services.Services;

public sealed class KrakenFuturesService : IFuturesService, IDisposable
{
    /// <summary>
    /// Used only for the chart and account-log requests that this class signs itself; its base
    /// address comes from the constructor's environment argument, while both library clients are
    /// fixed to the live environment regardless of that argument.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _apiKey;
    /// <summary>
    /// The API secret is decoded from Base64 once and used as the HMAC-SHA512 key in
    /// CreateSignature; a secret that is not valid Base64 makes the constructor throw a
    /// FormatException before any client is created.
    /// </summary>
    private readonly byte[] _apiSecretBytes;
    private readonly KrakenRestClient _restClient;
    private readonly KrakenSocketClient _socketClient;
    /// <summary>
    /// Assigned once in the constructor and not refreshed afterwards, so a symbol listed after
    /// construction stays unknown to the precision lookups, PlaceOrderInternalAsync and the
    /// take-profit methods.
    /// </summary>
    private readonly List<Kraken.Net.Objects.Models.Futures.KrakenFuturesSymbol> _cachedSymbols;
    private bool _disposed;

    /// <summary>
    /// Lets JSON field names bind to the response model properties regardless of letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    
    // WebSocket event handlers
    public event Action<List<PositionData>>? PositionUpdated;
    /// <summary>
    /// Carries no payload; both the initial snapshot and every incremental update raise it, so
    /// listeners must fetch the current orders themselves, for example through GetOpenOrdersAsync.
    /// </summary>
    public event Action? OrdersUpdated;
    /// <summary>
    /// Raised once per balance message, carrying only the currencies whose quantity is above zero.
    /// </summary>
    public event Action<BalanceData>? BalanceUpdated;
    public event Action<string, decimal>? MarkPriceUpdated;
    
    // IFuturesService interface property
    public string ConnectionStatus => _connectionStatus;
    /// <summary>
    /// Only ConnectAsync writes this field; the separate Subscribe methods leave it unchanged
    /// whether or not they succeed.
    /// </summary>
    private string _connectionStatus = "Disconnected";

    /// <summary>
    /// Performs blocking network work: it waits for the symbol list before returning, and if that
    /// load fails it disposes the clients it just built and throws InvalidOperationException.
    /// </summary>
    public KrakenFuturesService(string apiKey, string apiSecret, string environment = "https://futures.kraken.com")
    {
        _apiKey = apiKey;
        _apiSecretBytes = Convert.FromBase64String(apiSecret);
        _http = new HttpClient { BaseAddress = new Uri(environment) };

        // Initialize Kraken.Net clients
        _restClient = new KrakenRestClient(options =>
        {
            options.OutputOriginalData = true;
            options.Environment = KrakenEnvironment.Live;
            // Both library clients get the raw secret string and sign their own requests; only the
            // hand-signed HttpClient path uses the decoded bytes.
            options.ApiCredentials = new ApiCredentials(apiKey, apiSecret);
        });

        _socketClient = new KrakenSocketClient(options =>
        {
            options.ApiCredentials = new ApiCredentials(apiKey, apiSecret);
            options.Environment = KrakenEnvironment.Live;
        });
        
        // Load symbols for precision queries (synchronous to avoid async constructor issues)
        var result = Task.Run(async () => await _restClient.FuturesApi.ExchangeData.GetSymbolsAsync()).GetAwaiter().GetResult();
        // The Task.Run wrapper above keeps the awaited continuation off the caller's
        // synchronization context, so the blocking GetResult cannot deadlock on a context it is
        // holding.
        if (!result.Success)
        {
            Dispose();
            throw new InvalidOperationException($"Failed to load symbols: {result.Error?.Message}");
        }
        // Materialised into a list so every later lookup scans memory instead of calling the
        // exchange.
        _cachedSymbols = result.Data.ToList();
    }
    
    /// <summary>
    /// Connect to Kraken WebSocket for real-time updates
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        // Subscribes to positions, open orders and balances one after another. The status and
        // return value depend only on the position and order subscriptions, so the outcome of the
        // balance subscription is not reflected. Any exception is caught, written into the status
        // text, and turned into false.
        try
        {
            _connectionStatus = "Connecting...";
            
            // Subscribe to real-time updates
            var posSub = await _socketClient.FuturesApi.SubscribeToOpenPositionUpdatesAsync(OnKrakenPositionUpdate);
            var ordersSub = await _socketClient.FuturesApi.SubscribeToOpenOrdersUpdatesAsync(
                false,
                snapshotHandler: _ => OrdersUpdated?.Invoke(),
                updateHandler: _ => OrdersUpdated?.Invoke()
            );
            await _socketClient.FuturesApi.SubscribeToBalanceUpdatesAsync(OnKrakenBalanceUpdate);
            
            if (posSub.Success && ordersSub.Success)
            {
                _connectionStatus = "Live";
                return true;
            }

            // Example: if the position subscription succeeds and the order subscription fails, the
            // status becomes "Partial" and the method still returns true.
            if (posSub.Success || ordersSub.Success)
            {
                _connectionStatus = "Partial";
                return true;
            }
            
            // When both subscriptions fail, the position error is shown first, then the order
            // error, then fixed fallback text.
            _connectionStatus = $"Error: {posSub.Error?.Message ?? ordersSub.Error?.Message ?? "Subscription failed"}";
            return false;
        }
        catch (Exception ex)
        {
            _connectionStatus = $"Error: {ex.Message}";
            return false;
        }
    }
    
    /// <summary>
    /// Subscribe to position updates (alternate method name for UI compatibility)
    /// </summary>
    public async Task SubscribeToPositionUpdatesAsync()
    {
        // The subscription result is discarded, so a failed subscribe is not reported to the
        // caller and ConnectionStatus stays as it was.
        await _socketClient.FuturesApi.SubscribeToOpenPositionUpdatesAsync(OnKrakenPositionUpdate);
    }
    
    /// <summary>
    /// Subscribe to order updates (alternate method name for UI compatibility)
    /// </summary>
    public async Task SubscribeToOrderUpdatesAsync()
    {
        // As with the position variant, the result is dropped; both the snapshot and the update
        // callbacks only raise OrdersUpdated.
        await _socketClient.FuturesApi.SubscribeToOpenOrdersUpdatesAsync(
            false,
            snapshotHandler: _ => OrdersUpdated?.Invoke(),
            updateHandler: _ => OrdersUpdated?.Invoke()
        );
    }
    
    /// <summary>
    /// Subscribe to balance updates (alternate method name for UI compatibility)
    /// </summary>
    public async Task SubscribeToBalanceUpdatesAsync()
    {
        // The result is dropped; updates reach OnKrakenBalanceUpdate, which raises BalanceUpdated.
        await _socketClient.FuturesApi.SubscribeToBalanceUpdatesAsync(OnKrakenBalanceUpdate);
    }

    // Market data (24h tickers not supported for Kraken futures)
    public Task<IReadOnlyList<Ticker24hData>> Get24hTickersAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<Ticker24hData>>(Array.Empty<Ticker24hData>());

    /// <summary>
    /// Served from the symbol cache with no network call; keeps only symbols starting with "PF" and
    /// sorts them with the default string comparer.
    /// </summary>
    public Task<IReadOnlyList<string>> GetAllPerpSymbolsAsync()
    {
        var symbols = _cachedSymbols
            .Select(s => s.Symbol)
            .Where(s => s.StartsWith("PF"))
            .OrderBy(s => s)
            .ToList();
        return Task.FromResult<IReadOnlyList<string>>(symbols);
    }

    public decimal? GetTickSize(string symbol)
    {
        // A blank symbol gives null, but a symbol missing from the cache or lacking a tick size
        // gives 0, so callers must treat 0 as unknown rather than as a real step.
        if (string.IsNullOrWhiteSpace(symbol))
            return null;
            
        var sym = _cachedSymbols.FirstOrDefault(s => s.Symbol == symbol);
        return sym?.TickSize ?? 0m;
    }

    public int GetQuantityPrecision(string symbol)
    {
        // Blank input, an unknown symbol and a symbol with zero precision all return 0, so
        // whole-contract rounding is the fallback in every case.
        if (string.IsNullOrWhiteSpace(symbol))
            return 0;
            
        var sym = _cachedSymbols.FirstOrDefault(s => s.Symbol == symbol);
        return (int)(sym?.ContractValueTradePrecision ?? 0);
    }

    public async Task<List<CandleData>> GetHistoricalCandlesAsync(
        string symbol,
        string resolution,
        DateTime? from = null,
        DateTime? to = null,
        CancellationToken ct = default)
    {
        // Times become Unix seconds through the DateTime to DateTimeOffset conversion, which
        // treats Utc kind as offset zero and Local or Unspecified kind as local time; non-UTC
        // values therefore shift the requested range by the local offset.
        var query = HttpUtility.ParseQueryString(string.Empty);
        if (from.HasValue)
            query["from"] = ((DateTimeOffset)from.Value).ToUnixTimeSeconds().ToString();
        if (to.HasValue)
            query["to"] = ((DateTimeOffset)to.Value).ToUnixTimeSeconds().ToString();
        
        var queryString = query.ToString() ?? string.Empty;
        // The symbol and resolution are placed into the path as given, without escaping.
        var path = $"/api/charts/v1/trade/{symbol}/{resolution}";
        var requestPath = path;
        if (!string.IsNullOrEmpty(queryString))
            requestPath += "?" + queryString;

        using var request = new HttpRequestMessage(HttpMethod.Get, requestPath);
        if (!string.IsNullOrEmpty(_apiKey))
        {
            request.Headers.Add("APIKey", _apiKey);
            // The signature covers the bare path plus the encoded query string, with no body and
            // no nonce. The key and signature headers are added only when an API key is set;
            // otherwise the request goes out unauthenticated.
            var signature = CreateSignature(path, queryString, string.Empty, string.Empty);
            request.Headers.Add("Authent", signature);
        }

        using var response = await _http.SendAsync(request, ct);
        // A non-success status throws HttpRequestException, unlike the trading methods, which
        // return messages.
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        var dataResponse = await JsonSerializer.DeserializeAsync<CandlesResponse>(stream, JsonOptions, ct);
        
        // A null response or a missing candle array gives an empty list; otherwise the fields are
        // copied one to one.
        return dataResponse?.Candles?.Select(c => new CandleData
        {
            Time = c.Time,
            Open = c.Open,
            High = c.High,
            Low = c.Low,
            Close = c.Close,
            Volume = c.Volume
        }).ToList() ?? new List<CandleData>();
    }

    public async Task<string?> PlaceOrderAsync(
        string symbol,
        string side,
        decimal quantity,
        string orderType,
        decimal? price = null,
        bool reduceOnly = false,
        string? positionSideOverride = null,
        CancellationToken ct = default)
    {
        // Convert string parameters to Kraken enums for internal call
        var krakenSide = side.Equals("Buy", StringComparison.OrdinalIgnoreCase) ? OrderSide.Buy : OrderSide.Sell;
        // Any side other than "Buy" (any casing) becomes a sell, and any type other than "Market"
        // becomes a limit order, so a misspelled value is sent as the fallback instead of being
        // rejected.
        var krakenOrderType = orderType.Equals("Market", StringComparison.OrdinalIgnoreCase) 
            ? FuturesOrderType.Market 
            : FuturesOrderType.Limit;
        
        // Validation, quantity rounding and tick snapping all happen in PlaceOrderInternalAsync;
        // reduceOnly and the token pass straight through.
        var error = await PlaceOrderInternalAsync(symbol, krakenSide, quantity, krakenOrderType, price, reduceOnly, ct);
        return error?.Message; // Return null if success or error message if failed
    }

    public async Task<string?> CancelOrderAsync(string orderId)
    {
        try
        {
            // Returns null on success; an exception from the client comes back as its message
            // instead of propagating.
            var result = await _restClient.FuturesApi.Trading.CancelOrderAsync(orderId);
            return result.Success ? null : result.Error?.Message;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public async Task<string?> CancelOpenOrdersForSymbolAsync(string symbol, string side, CancellationToken ct = default)
    {
        try
        {
            var krakenSide = side.Equals("Buy", StringComparison.OrdinalIgnoreCase) ? OrderSide.Buy : OrderSide.Sell;
            var ordersResult = await _restClient.FuturesApi.Trading.GetOpenOrdersAsync(ct);
            
            if (!ordersResult.Success)
                return ordersResult.Error?.Message;
            
            // Matches on exact symbol and side only. For example, side "Sell" cancels every open
            // sell order on that symbol, whatever its type or reduce-only flag.
            var ordersToCancel = ordersResult.Data
                .Where(o => o.Symbol == symbol && o.Side == krakenSide)
                .ToList();
                
            string? lastError = null;
            // Cancels one order at a time and keeps going after a failure. Only the last failure's
            // message is returned, so earlier ones are lost; null means every cancel succeeded or
            // nothing matched.
            foreach (var order in ordersToCancel)
            {
                var cancelResult = await _restClient.FuturesApi.Trading.CancelOrderAsync(order.OrderId, ct: ct);
                if (!cancelResult.Success)
                    lastError = cancelResult.Error?.Message;
            }
            
            return lastError;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    // Account & Orders
    public async Task<List<OpenOrderData>> GetOpenOrdersAsync(CancellationToken ct = default)
    {
        var result = await _restClient.FuturesApi.Trading.GetOpenOrdersAsync(ct);
        
        // A failed request returns an empty list, which looks the same as an account with no open
        // orders.
        if (!result.Success)
            return new List<OpenOrderData>();
            
        return result.Data.Select(o => new OpenOrderData
        {
            OrderId = o.OrderId,
            Symbol = o.Symbol,
            Side = o.Side == OrderSide.Buy ? "Buy" : "Sell",
            Type = o.Type.ToString(),
            Quantity = o.Quantity,
            Price = o.Price,
            ReduceOnly = o.ReduceOnly
        }).ToList();
    }

    public async Task<List<PositionData>> GetOpenPositionsAsync(CancellationToken ct = default)
    {
        var result = await _restClient.FuturesApi.Trading.GetOpenPositionsAsync(ct);
        
        // As with orders, a failed request is indistinguishable from having no positions.
        if (!result.Success)
            return new List<PositionData>();
            
        // Fields are read by reflection with fallback names, and a missing or unparsable field
        // becomes zero. Quantity is the absolute value of the first readable of Quantity, Size or
        // Balance; for example, a short of size 2 yields Balance -2 and Quantity 2.
        return result.Data.Select(p => new PositionData
        {
            Symbol = p.Symbol ?? string.Empty,
            // The REST size is unsigned; the side gives the sign, negative for a short.
            Balance = (p.Side == PositionSide.Short ? -1 : 1) * (TryGetDecimalProperty(p, "Balance", "Size", "Quantity") ?? 0m),
            ProfitAndLoss = TryGetDecimalProperty(p, "ProfitAndLoss", "Pnl", "UnrealizedPnl") ?? 0m,
            EntryPrice = TryGetDecimalProperty(p, "Price", "EntryPrice", "AvgEntryPrice") ?? 0m,
            MarkPrice = TryGetDecimalProperty(p, "MarkPrice", "Mark") ?? 0m,
            Quantity = Math.Abs(TryGetDecimalProperty(p, "Quantity", "Size", "Balance") ?? 0m)
        }).ToList();
    }

    /// <summary>
    /// Set missing take profit orders for all positions
    /// </summary>
    public async Task<string?> SetMissingTakeProfits(decimal takeProfitPercent, string? symbol = null, List<PositionData>? positions = null)
    {
        // For each selected position, computes a take-profit price from the entry price. It then
        // makes sure limit orders on the closing side at that price cover the whole size. Before
        // adding the shortfall, it cancels any reduce-only closing orders that sit at other
        // prices. Positions come from the caller when supplied, otherwise from a REST request.
        try
        {
            List<Kraken.Net.Objects.Models.Futures.KrakenFuturesPosition> krakenPositions;
            
            // If positions provided, use them; otherwise fetch
            if (positions != null)
            {
                // When the caller supplies positions, this list stays empty and only the
                // PositionData branch below runs.
                krakenPositions = new List<Kraken.Net.Objects.Models.Futures.KrakenFuturesPosition>();
            }
            else
            {
                var positionsResult = await _restClient.FuturesApi.Trading.GetOpenPositionsAsync();
                if (!positionsResult.Success)
                    return positionsResult.Error?.Message;
                krakenPositions = positionsResult.Data.ToList();
            }
                
            // Open orders are fetched once before the loops, so orders cancelled or placed for one
            // position are not seen when later positions are checked.
            var openOrdersResult = await _restClient.FuturesApi.Trading.GetOpenOrdersAsync();
            if (!openOrdersResult.Success)
                return openOrdersResult.Error?.Message;
                
            // When a symbol is given, both the orders and the positions are narrowed to it; the
            // filter is deferred and re-evaluated on each enumeration over the same fetched data.
            var openOrders = symbol != null 
                ? openOrdersResult.Data.Where(o => o.Symbol == symbol)
                : openOrdersResult.Data;
            string? lastError = null;
            
            // If using IFuturesService PositionData
            if (positions != null)
            {
                foreach (var position in positions.Where(p => symbol == null || p.Symbol == symbol))
                {
                    var entryPrice = position.EntryPrice;
                    // Positions without an entry price, or whose symbol has no cached tick size,
                    // are skipped silently and do not affect the returned message.
                    if (entryPrice <= 0)
                        continue;
                        
                    var tickSize = _cachedSymbols.FirstOrDefault(s => s.Symbol == position.Symbol)?.TickSize ?? 0;
                    if (tickSize <= 0)
                        continue;
                        
                    // The side comes from the sign of Balance, matching GetOpenPositionsAsync,
                    // where shorts are negative.
                    bool isLong = position.Balance > 0;
                    bool isShort = position.Balance < 0;
                    
                    if (!isLong && !isShort)
                        continue;
                    
                    var closeSide = isLong ? OrderSide.Sell : OrderSide.Buy;
                    var tpPct = takeProfitPercent / 100m;
                    var tpRaw = isLong ? entryPrice * (1 + tpPct) : entryPrice * (1 - tpPct);
                    // Example: a long at entry 123.4 with 1.5 percent gives 125.251; with tick 0.5
                    // that is 250.502 ticks, which rounds to 251, giving 125.5. A short at entry
                    // 100 with 2 percent and tick 0.5 gives 98.
                    var tpPrice = Math.Round(tpRaw / tickSize, 0, MidpointRounding.AwayFromZero) * tickSize;
                    
                    // Any limit order on the closing side at exactly tpPrice counts, reduce-only
                    // or not; decimal equality ignores trailing zeros, so 125.50 matches 125.5.
                    var existingTpQty = openOrders
                        .Where(o => o.Symbol == position.Symbol && o.Type == FuturesOrderType.Limit && 
                                    o.Side == closeSide && o.Price == tpPrice)
                        .Sum(o => Math.Abs(o.Quantity));
                    
                    var requiredQty = Math.Abs(position.Balance);
                    // Example: a position of 3 with 1 already resting at tpPrice needs 2. When
                    // resting orders already cover the size, nothing is cancelled or placed, and
                    // orders at other prices remain.
                    var needed = requiredQty - existingTpQty;
                    
                    if (needed > 0)
                    {
                        // Only reduce-only closing orders at a different price are cancelled;
                        // closing orders at other prices that are not reduce-only are left in
                        // place.
                        var mismatched = openOrders
                            .Where(o => o.Symbol == position.Symbol && o.Type == FuturesOrderType.Limit && 
                                        o.Side == closeSide && o.ReduceOnly == true && o.Price != tpPrice)
                            .ToList();
                            
                        foreach (var order in mismatched)
                        {
                            var cancelResult = await _restClient.FuturesApi.Trading.CancelOrderAsync(order.OrderId);
                            if (!cancelResult.Success)
                                lastError = cancelResult.Error?.Message;
                        }
                        
                        // This call goes straight to the library instead of through
                        // PlaceOrderInternalAsync, so the needed quantity is sent without rounding
                        // to the symbol's quantity precision.
                        var orderResult = await _restClient.FuturesApi.Trading.PlaceOrderAsync(
                            symbol: position.Symbol,
                            side: closeSide,
                            type: FuturesOrderType.Limit,
                            quantity: needed,
                            price: tpPrice,
                            reduceOnly: true
                        );
                        
                        // The failure is recorded and the loop continues with the next position.
                        if (!orderResult.Success)
                            lastError = orderResult.Error?.Message;
                    }
                }
            }
            else
            {
                // Using direct Kraken position data
                var filteredPositions = symbol != null ? krakenPositions.Where(p => p.Symbol == symbol) : krakenPositions;
                foreach (var position in filteredPositions)
                {
                    // Same calculation as the branch above, except the entry price and size come
                    // from reflection over the Kraken model and the side from its Side property.
                    var entryPrice = TryGetDecimalProperty(position, "Price", "EntryPrice", "AvgEntryPrice") ?? 0m;
                    if (entryPrice <= 0)
                        continue;
                        
                    var tickSize = _cachedSymbols.FirstOrDefault(s => s.Symbol == position.Symbol)?.TickSize ?? 0;
                    if (tickSize <= 0)
                        continue;
                        
                    bool isLong = position.Side == PositionSide.Long;
                    bool isShort = position.Side == PositionSide.Short;
                    
                    if (!isLong && !isShort)
                        continue;
                    
                    var closeSide = isLong ? OrderSide.Sell : OrderSide.Buy;
                    var tpPct = takeProfitPercent / 100m;
                    var tpRaw = isLong ? entryPrice * (1 + tpPct) : entryPrice * (1 - tpPct);
                    var tpPrice = Math.Round(tpRaw / tickSize, 0, MidpointRounding.AwayFromZero) * tickSize;
                    
                    var existingTpQty = openOrders
                        .Where(o => o.Symbol == position.Symbol && o.Type == FuturesOrderType.Limit && 
                                    o.Side == closeSide && o.Price == tpPrice)
                        .Sum(o => Math.Abs(o.Quantity));
                    
                    // The REST size is unsigned here, so the absolute value is the full amount the
                    // take-profit must cover.
                    var requiredQty = Math.Abs(TryGetDecimalProperty(position, "Quantity", "Size", "Balance") ?? 0m);
                    var needed = requiredQty - existingTpQty;
                    
                    if (needed > 0)
                    {
                        var mismatched = openOrders
                            .Where(o => o.Symbol == position.Symbol && o.Type == FuturesOrderType.Limit && 
                                        o.Side == closeSide && o.ReduceOnly == true && o.Price != tpPrice)
                            .ToList();
                            
                        foreach (var order in mismatched)
                        {
                            var cancelResult = await _restClient.FuturesApi.Trading.CancelOrderAsync(order.OrderId);
                            if (!cancelResult.Success)
                                lastError = cancelResult.Error?.Message;
                        }
                        
                        var orderResult = await _restClient.FuturesApi.Trading.PlaceOrderAsync(
                            symbol: position.Symbol,
                            side: closeSide,
                            type: FuturesOrderType.Limit,
                            quantity: needed,
                            price: tpPrice,
                            reduceOnly: true
                        );
                        
                        if (!orderResult.Success)
                            lastError = orderResult.Error?.Message;
                    }
                }
            }
            
            // Null means every attempted cancel and placement succeeded or nothing was needed;
            // otherwise this is the message of the last failure.
            return lastError;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Get account log using Kraken Futures v3 endpoint
    /// </summary>
    public async Task<AccountLogResponse> GetAccountLogAsync(IDictionary<string,string>? query = null, CancellationToken ct = default)
    {
        // The defaults apply only when the caller passes nothing. A non-empty query replaces them
        // entirely instead of merging, so a caller who adds a filter must also pass count and sort
        // if it wants them.
        var qsDict = HttpUtility.ParseQueryString(string.Empty);
        if (query == null || query.Count == 0)
        {
            qsDict["info"] = "futures trade";
            qsDict["count"] = "5000";
            qsDict["sort"] = "desc";
        }
        else
        {
            foreach (var kv in query)
                qsDict[kv.Key] = kv.Value;
        }
        // ParseQueryString's ToString URL-encodes the values, for example turning "futures trade"
        // into "futures+trade"; the same encoded text is both sent and signed, so the two always
        // agree.
        var queryString = qsDict.ToString() ?? string.Empty;
        var path = "/api/history/v3/account-log";
        var requestPath = path;
        if (!string.IsNullOrEmpty(queryString))
            requestPath += "?" + queryString;

        using var req = new HttpRequestMessage(HttpMethod.Get, requestPath);
        if (!string.IsNullOrEmpty(_apiKey))
        {
            req.Headers.Add("APIKey", _apiKey);
            var signature = CreateSignature(path, queryString, string.Empty, string.Empty);
            req.Headers.Add("Authent", signature);
        }

        using var res = await _http.SendAsync(req, ct);
        // A non-success status throws HttpRequestException instead of returning an empty log.
        res.EnsureSuccessStatusCode();
        await using var stream = await res.Content.ReadAsStreamAsync(ct);
        return (await JsonSerializer.DeserializeAsync<AccountLogResponse>(stream, JsonOptions, ct))!;
    }

    public async Task<List<TradeHistoryEntry>> GetTradeHistoryAsync(
        string? symbol = null,
        DateTime? startTime = null,
        DateTime? endTime = null,
        int limit = 500,
        CancellationToken ct = default)
    {
        // Not supported; returns an empty list
        await Task.CompletedTask;
        // Always returns an empty list; all arguments are ignored.
        return new List<TradeHistoryEntry>();
    }

    /// <summary>
    /// Internal place order using direct path integration
    /// </summary>
    private async Task<CryptoExchange.Net.Objects.Error?> PlaceOrderInternalAsync(
        string symbol,
        OrderSide side,
        decimal quantity,
        FuturesOrderType orderType,
        decimal? price = null,
        bool reduceOnly = false,
        CancellationToken ct = default)
    {
        // Checks the symbol against the cache, rounds the quantity, snaps a limit price to the
        // tick grid, then places the order. Every failure, including exceptions, comes back as an
        // Error object instead of being thrown.
        try
        {
            // Validate symbol
            if (string.IsNullOrWhiteSpace(symbol))
                return new CryptoExchange.Net.Objects.UnknownError("Symbol is required");
            
            // Find cached symbol for validation (this also ensures symbol is in our supported list)
            var cachedSymbol = _cachedSymbols.FirstOrDefault(s => s.Symbol == symbol);
            // The lookup is an exact, case-sensitive match, so a symbol in a different case is
            // rejected here.
            if (cachedSymbol == null)
                return new CryptoExchange.Net.Objects.UnknownError($"Symbol {symbol} not found in cached symbols");

            // Normalize quantity using exact precision from symbols endpoint (ContractValueTradePrecision)
            var qtyDecimals = (int)(cachedSymbol.ContractValueTradePrecision ?? 0);
            // Example with precision 2: 1.2345 becomes 1.23 and 0.125 becomes 0.13 (rounding away
            // from zero), while 0.004 becomes 0 and is rejected below.
            var normalizedQty = Math.Round(quantity, qtyDecimals, MidpointRounding.AwayFromZero);
            if (normalizedQty <= 0)
                return new CryptoExchange.Net.Objects.UnknownError($"Normalized quantity is zero or negative: {normalizedQty}");

            // Normalize price using TickSize from symbols endpoint (for limit orders)
            decimal? normalizedPrice = null;
            // Market orders skip this block and are sent with a null price, even if the caller
            // passed one.
            if (orderType == FuturesOrderType.Limit)
            {
                if (!price.HasValue || price.Value <= 0)
                    return new CryptoExchange.Net.Objects.UnknownError("Price is required for limit orders");
                    
                var tick = cachedSymbol.TickSize ?? 0m;
                if (tick <= 0m)
                    return new CryptoExchange.Net.Objects.UnknownError($"Tick size not found for {symbol}");
                
                // Snap price to tick
                var ticks = Math.Round(price.Value / tick, 0, MidpointRounding.AwayFromZero);
                // Example: price 100.37 with tick 0.5 is 200.74 ticks, which rounds to 201, giving
                // 100.5.
                normalizedPrice = ticks * tick;
            }

            // Use direct path integration for clean API calls
            var result = await _restClient.FuturesApi.Trading.PlaceOrderAsync(
                symbol: symbol,
                side: side,
                type: orderType,
                quantity: normalizedQty,
                price: normalizedPrice,
                reduceOnly: reduceOnly,
                ct: ct);
            
            return result.Success ? null : result.Error;
        }
        catch (Exception ex)
        {
            // The exception is kept as the inner exception, so callers can still inspect the
            // original.
            return new CryptoExchange.Net.Objects.UnknownError(ex.Message, ex);
        }
    }

    #region WebSocket Event Handlers

    private void OnKrakenPositionUpdate(DataEvent<KrakenFuturesOpenPositionUpdate> @event)
    {
        var positions = new List<PositionData>();
        
        // Balance is taken as reported by the socket model, with no side-based sign applied,
        // unlike GetOpenPositionsAsync.
        foreach (var position in @event.Data.Positions)
        {
            // Use reflection to access position properties since Kraken SDK naming can vary
            var balance = TryGetDecimalProperty(position, "Balance", "Size", "Quantity");
            var pnl = TryGetDecimalProperty(position, "ProfitAndLoss", "Pnl", "UnrealizedPnl");
            var entryPrice = TryGetDecimalProperty(position, "Price", "EntryPrice", "AvgEntryPrice");
            var markPrice = TryGetDecimalProperty(position, "MarkPrice", "Mark");
            
            positions.Add(new PositionData
            {
                Symbol = position.Symbol ?? string.Empty,
                Balance = balance ?? 0m,
                ProfitAndLoss = pnl ?? 0m,
                EntryPrice = entryPrice ?? 0m,
                MarkPrice = markPrice ?? 0m,
                Quantity = Math.Abs(TryGetDecimalProperty(position, "Quantity", "Size", "Balance") ?? 0m)
            });
        }
        
        // Raised with the complete list built from this message, including when it is empty.
        PositionUpdated?.Invoke(positions);
    }
    
    /// <summary>
    /// Helper method to safely get decimal properties from Kraken objects using reflection
    /// </summary>
    private static decimal? TryGetDecimalProperty(object obj, params string[] propertyNames)
    {
        // Tries the names in order and returns the first readable property that holds a decimal or
        // whose text parses as one. A property that is missing, null or unparsable falls through
        // to the next name, and null is returned when none works. Example: names Balance and Size
        // on an object with no Balance but Size 2.5 return 2.5.
        var type = obj.GetType();
        foreach (var propName in propertyNames)
        {
            var prop = type.GetProperty(propName);
            if (prop != null && prop.CanRead)
            {
                var value = prop.GetValue(obj);
                if (value is decimal decimalValue)
                    return decimalValue;
                // ToString and TryParse both use the current culture, so a numeric value of
                // another type round-trips through its text with matching separators.
                if (value != null && decimal.TryParse(value.ToString(), out var parsed))
                    return parsed;
            }
        }
        return null;
    }
    
    /// <summary>
    /// Walks Data.FlexFutures.Currencies through reflection. If any level is missing or null,
    /// BalanceUpdated still fires, with an empty dictionary.
    /// </summary>
    private void OnKrakenBalanceUpdate(DataEvent<KrakenFuturesBalancesUpdate> @event)
    {
        // Kraken uses multi-collateral system with Flex Futures currencies
        var accountBalances = new Dictionary<string, decimal>();
        
        // Access FlexFutures currencies dictionary
        var data = @event?.Data;
        if (data != null)
        {
            var flexFuturesProp = data.GetType().GetProperty("FlexFutures");
            if (flexFuturesProp != null)
            {
                var flexFutures = flexFuturesProp.GetValue(data);
                if (flexFutures != null)
                {
                    var currenciesProp = flexFutures.GetType().GetProperty("Currencies");
                    if (currenciesProp != null)
                    {
                        // The non-generic IDictionary lets the entries be enumerated without
                        // knowing the dictionary's generic key and value types.
                        var currencies = currenciesProp.GetValue(flexFutures) as IDictionary;
                        if (currencies != null)
                        {
                            foreach (DictionaryEntry entry in currencies)
                            {
                                // A null key becomes an empty string, and keys with the same text
                                // overwrite each other, so the last one wins.
                                var currency = entry.Key?.ToString() ?? string.Empty;
                                var balance = entry.Value;
                                if (balance != null)
                                {
                                    var quantityProp = balance.GetType().GetProperty("Quantity");
                                    if (quantityProp != null)
                                    {
                                        var quantityValue = quantityProp.GetValue(balance);
                                        // Only currencies whose quantity is a decimal above zero
                                        // are reported; an empty holding is left out of the
                                        // dictionary.
                                        if (quantityValue is decimal quantity && quantity > 0m)
                                        {
                                            accountBalances[currency] = quantity;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        
        BalanceUpdated?.Invoke(new BalanceData { Balances = accountBalances });
    }

    #endregion

    /// <summary>
    /// Example: "/derivatives/api/v3/orders" becomes "/api/v3/orders"; the paths built in this
    /// class start with "/api/" and pass through unchanged.
    /// </summary>
    private static string RemoveDerivativesPrefix(string path)
    {
        const string derivativesPrefix = "/derivatives";
        return path.StartsWith(derivativesPrefix, StringComparison.Ordinal) 
            ? path.Substring(derivativesPrefix.Length) 
            : path;
    }

    private string CreateSignature(string path, string queryString, string bodyString, string nonce)
    {
        // Kraken Futures signature algorithm (relative path MUST exclude /derivatives prefix):
        // 1) message = postData (queryString + bodyString)
        // 2) sha256 = SHA256(message + nonce + relativePath)
        // 3) signature = Base64( HMAC_SHA512(key, sha256) )
        var message = (queryString ?? string.Empty) + (bodyString ?? string.Empty);
        var relativePath = RemoveDerivativesPrefix(path);
        // With the empty body and nonce that both callers pass, the hashed text is just the query
        // string followed by the path, for example "count=5" then "/api/history/v3/account-log".
        var sha256Input = message + nonce + relativePath;

        byte[] sha256Hash;
        using (var sha256 = SHA256.Create())
        {
            sha256Hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(sha256Input));
        }

        // The HMAC key is the decoded secret bytes, not the Base64 text the library clients
        // receive.
        using var hmac = new HMACSHA512(_apiSecretBytes);
        var signatureBytes = hmac.ComputeHash(sha256Hash);
        return Convert.ToBase64String(signatureBytes);
    }

    public void Dispose()
    {
        // Calls after the first return here, so disposing twice does not dispose the clients
        // twice.
        if (_disposed) return;
        
        _http?.Dispose();
        _restClient?.Dispose();
        _socketClient?.Dispose();
        
        _disposed = true;
        GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// Handles a single position with the same take-profit calculation as SetMissingTakeProfits,
    /// but reports invalid input as a message. Open orders are fetched fresh on every call. A
    /// failed placement returns its message at once; otherwise the last cancel error, if any, is
    /// returned.
    /// </summary>
    public async Task<string?> SetMissingTakeProfit(PositionData position, decimal takeProfitPercent)
    {
        try
        {
            var entryPrice = position.EntryPrice;
            // A zero entry price or zero balance is reported back instead of being skipped
            // silently as in the bulk method.
            if (entryPrice <= 0 || Math.Abs(position.Balance) <= 0)
                return "Invalid position: entry price or balance is zero";
                
            var tickSize = _cachedSymbols.FirstOrDefault(s => s.Symbol == position.Symbol)?.TickSize ?? 0;
            if (tickSize <= 0)
                return $"Tick size not found for {position.Symbol}";
            
            bool isLong = position.Balance > 0;
            bool isShort = position.Balance < 0;
            
            if (!isLong && !isShort)
                return "Invalid position: balance is zero";
            
            var closeSide = isLong ? OrderSide.Sell : OrderSide.Buy;
            var tpPct = takeProfitPercent / 100m;
            var tpRaw = isLong ? entryPrice * (1 + tpPct) : entryPrice * (1 - tpPct);
            var tpPrice = Math.Round(tpRaw / tickSize, 0, MidpointRounding.AwayFromZero) * tickSize;
            
            // Check existing TP orders
            var openOrdersResult = await _restClient.FuturesApi.Trading.GetOpenOrdersAsync();
            if (!openOrdersResult.Success)
                return openOrdersResult.Error?.Message;
                
            // The deferred filter is enumerated twice below, over the same fetched data, with no
            // second request.
            var openOrders = openOrdersResult.Data.Where(o => o.Symbol == position.Symbol);
            var existingTpQty = openOrders
                .Where(o => o.Type == FuturesOrderType.Limit && 
                            o.Side == closeSide && 
                            o.Price == tpPrice)
                .Sum(o => Math.Abs(o.Quantity));
            
            var requiredQty = Math.Abs(position.Balance);
            // Example: a balance of -4 with 4 already resting at tpPrice gives needed 0, so
            // nothing is cancelled or placed.
            var needed = requiredQty - existingTpQty;
            
            if (needed > 0)
            {
                // Cancel conflicting TPs
                string? lastError = null;
                var mismatched = openOrders
                    .Where(o => o.Type == FuturesOrderType.Limit && 
                                o.Side == closeSide && 
                                o.ReduceOnly == true &&
                                o.Price != tpPrice)
                    .ToList();
                    
                foreach (var order in mismatched)
                {
                    var cancelResult = await _restClient.FuturesApi.Trading.CancelOrderAsync(order.OrderId);
                    if (!cancelResult.Success)
                        lastError = cancelResult.Error?.Message;
                }
                
                // Place new TP
                var orderResult = await _restClient.FuturesApi.Trading.PlaceOrderAsync(
                    symbol: position.Symbol,
                    side: closeSide,
                    type: FuturesOrderType.Limit,
                    quantity: needed,
                    price: tpPrice,
                    reduceOnly: true
                );
                
                if (!orderResult.Success)
                    return orderResult.Error?.Message;

                return lastError;
            }
            
            // Null here means the resting orders already cover the full size.
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
    
    public async Task<string?> SetMultipleTakeProfits(PositionData position, List<CryptoApp.Services.Models.TakeProfitLevel> takeProfitLevels, IEnumerable<OpenOrderData>? preFetchedOpenOrders = null)
    {
        await Task.CompletedTask;
        // Always returns this fixed message without contacting the exchange; all arguments are
        // ignored.
        return "Multi-level TP not supported on Kraken exchange";
    }
    
    public async Task<string?> PlaceStopMarketOrderAsync(string symbol, string side, decimal quantity, decimal stopPrice, bool isClosingLongPosition, CancellationToken ct = default)
    {
        await Task.CompletedTask;
        // Always returns this fixed message without contacting the exchange; all arguments are
        // ignored.
        return "STOP_MARKET orders not supported on Kraken exchange";
    }
}
