using CryptoApp.Services.Models;
using CryptoApp.Services.Message;
using CryptoApp.Services.Services;
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Services
{
    /// <summary>
    /// Production-ready Aster Futures service with correct field mappings
    /// Implements IFuturesService for universal exchange support
    /// </summary>
    public sealed class AsterFuturesService : IFuturesService, IDisposable
    {
        // ==================== FIELDS ====================

        private readonly HttpClient _http;
        private readonly string _apiKey;
        private readonly string _apiSecret;
        private readonly Dictionary<string, AsterSymbolInfo> _cachedSymbols;
        private bool _disposed;

        // WebSocket fields
        private ClientWebSocket? _webSocket;
        private CancellationTokenSource? _wsCancellation;
        private string? _listenKey; // Aster uses ListenKey pattern (similar to Binance)
        private System.Threading.Timer? _listenKeyRefreshTimer;
        private const int ListenKeyExpirationMinutes = 60; // Aster expires listen key after 60 minutes
        private const int ListenKeyRefreshIntervalMinutes = 45; // Refresh at 45 mins to be safe

        // WebSocket health monitoring
        private Task? _webSocketMonitorTask;
        private int _webSocketReconnectAttempts = 0;
        private const int MaxReconnectAttempts = 5; // Allow 5 attempts
        private const int ReconnectDelayMs = 2000; // 2 seconds between retries
        private string _connectionStatus = "Disconnected";
        private DateTime _lastListenKeyRefreshUtc = DateTime.UtcNow;

        // Real-time mark price tracking
        private readonly Dictionary<string, decimal> _latestMarkPrices = new();
        private readonly object _markPriceLock = new();

        // Market data WebSocket for mark prices
        private ClientWebSocket? _marketDataWebSocket;
        private readonly SemaphoreSlim _marketDataLock = new(1, 1);

        // Background task tracking for cleanup
        private readonly List<Task> _backgroundTasks = new();
        private readonly object _taskLock = new();

        // Server time synchronization
        private DateTime _lastTimeSyncUtc = DateTime.MinValue;
        private const int TimeSyncIntervalMinutes = 30;
        private long _serverTimeOffset = 0; // Offset in milliseconds between local and server time

        // ==================== EVENTS ====================
        public event Action<List<PositionData>>? PositionUpdated;
        public event Action? OrdersUpdated;
        public event Action<BalanceData>? BalanceUpdated;
        public event Action<string, decimal>? MarkPriceUpdated; // symbol, markPrice

        // ==================== PROPERTIES ====================
        /// <summary>
        /// Gets the current WebSocket connection status
        /// </summary>
        public string ConnectionStatus => _connectionStatus;

        // ==================== MANUAL POSITION HISTORY EVENTS ====================
        // Note: Aster doesn't have native position history events in this implementation
        // Positions are refreshed manually via GetOpenPositionsAsync calls

        // ==================== CONSTANTS ====================
        // Official production endpoints
        private const string ProductionBaseUrl = "https://fapi.asterdex.com";
        private const string WebSocketBaseUrl = "wss://fstream.asterdex.com";

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        // ==================== INTERFACE COMPLIANCE ====================

        /// <summary>
        /// Constructor - creates an HttpClient with request counting
        /// </summary>
        public AsterFuturesService(string apiKey, string apiSecret, string? baseUrl = null)
        {
            _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
            _apiSecret = apiSecret ?? throw new ArgumentNullException(nameof(apiSecret));

            var url = baseUrl ?? ProductionBaseUrl;

            // Wrap handler with request counting
            var countingHandler = new HttpRequestCountingHandler("AsterFuturesService", null);

            _http = new HttpClient(countingHandler)
            {
                BaseAddress = new Uri(url),
                Timeout = TimeSpan.FromSeconds(30)
            };

            _cachedSymbols = new Dictionary<string, AsterSymbolInfo>();
        }

        /// <summary>
        /// Connects and initializes the service - loads symbols and authenticates
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            // Each step throws into the catch below only if it rethrows. LoadSymbolsAsync and
            // InitializeWebSocketAsync log and rethrow their errors; only the early returns of
            // ConnectWebSocketAsync (no listen key) still let "Live" be reported without a socket.
            try
            {
                _connectionStatus = "Connecting...";

                // Synchronize server time first to prevent ±1000ms errors
                await SynchronizeServerTimeAsync();

                await LoadSymbolsAsync();
                await InitializeWebSocketAsync();
                await SubscribeToPositionUpdatesAsync();
                await SubscribeToOrderUpdatesAsync();
                await SubscribeToBalanceUpdatesAsync();

                _connectionStatus = "Live";
                return true;
            }
            catch (Exception ex)
            {
                _connectionStatus = "Error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Subscribes to real-time position updates via WebSocket
        /// </summary>
        public async Task SubscribeToPositionUpdatesAsync()
        {
            // WebSocket already subscribed via account stream in InitializeWebSocketAsync
            await Task.CompletedTask;
        }

        /// <summary>
        /// Subscribes to real-time order updates via WebSocket
        /// </summary>
        public async Task SubscribeToOrderUpdatesAsync()
        {
            // WebSocket already subscribed via account stream in InitializeWebSocketAsync
            await Task.CompletedTask;
        }

        /// <summary>
        /// Subscribes to real-time balance updates via WebSocket
        /// </summary>
        public async Task SubscribeToBalanceUpdatesAsync()
        {
            // WebSocket already subscribed via account stream in InitializeWebSocketAsync
            await Task.CompletedTask;
        }

        /// <summary>
        /// Gets symbol metadata - uses cached data from LoadSymbolsAsync
        /// </summary>
        public async Task<IReadOnlyList<string>> GetAllPerpSymbolsAsync()
        {
            // Ensure symbols are loaded
            if (_cachedSymbols.Count == 0)
            {
                // If the load fails, the list stays empty and every call retries the load.
                await LoadSymbolsAsync();
            }
            return _cachedSymbols.Keys.ToList();
        }

        /// <summary>
        /// Gets tick size for a symbol from cached symbol metadata
        /// </summary>
        public decimal? GetTickSize(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
                return null;

            if (!_cachedSymbols.TryGetValue(symbol, out var symbolInfo))
                return null;

            return symbolInfo.TickSize;
        }

        /// <summary>
        /// Gets quantity precision for a symbol from cached symbol metadata
        /// </summary>
        public int GetQuantityPrecision(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
                return 0;

            if (!_cachedSymbols.TryGetValue(symbol, out var symbolInfo))
                return 0;

            return symbolInfo.QuantityPrecision;
        }

        /// <summary>
        /// Get 24h ticker statistics for all perpetual futures (IFuturesService implementation)
        /// </summary>
        public async Task<IReadOnlyList<Ticker24hData>> Get24hTickersAsync(CancellationToken ct = default)
        {
            try
            {
                // Aster: GET /fapi/v1/ticker/24hr endpoint
                var endpoint = "/fapi/v1/ticker/24hr";
                var request = new HttpRequestMessage(HttpMethod.Get, endpoint);

                var response = await _http.SendAsync(request, ct);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync(ct);
                var tickers = JsonSerializer.Deserialize<List<JsonElement>>(json, JsonOptions);

                var result = new List<Ticker24hData>();
                if (tickers != null)
                {
                    foreach (var element in tickers)
                    {
                        if (element.ValueKind == JsonValueKind.Object &&
                            element.TryGetProperty("symbol", out var symbolProp))
                        {
                            var symbol = symbolProp.GetString() ?? string.Empty;
                            if (string.IsNullOrWhiteSpace(symbol)) continue;

                            var lastPrice = element.TryGetProperty("lastPrice", out var lpProp) ? JsonNumberOrZero(lpProp) : 0;
                            var priceChangePercent = element.TryGetProperty("priceChangePercent", out var pcProp) ? JsonNumberOrZero(pcProp) : 0;
                            var volume = element.TryGetProperty("volume", out var volProp) ? JsonNumberOrZero(volProp) : 0;
                            var quoteVolume = element.TryGetProperty("quoteVolume", out var qvProp) ? JsonNumberOrZero(qvProp) : 0;

                            result.Add(new Ticker24hData
                            {
                                Symbol = symbol,
                                LastPrice = lastPrice,
                                PriceChangePercent = priceChangePercent,
                                Volume = volume,
                                QuoteVolume = quoteVolume
                            });
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching 24h tickers: {ex.Message}");
                return Array.Empty<Ticker24hData>();
            }
        }

        /// <summary>
        /// Get historical candlestick data for a symbol (IFuturesService implementation)
        /// </summary>
        public async Task<List<CandleData>> GetHistoricalCandlesAsync(
            string symbol,
            string resolution,
            DateTime? from = null,
            DateTime? to = null,
            CancellationToken ct = default)
        {
            try
            {
                // Aster: GET /fapi/v1/klines endpoint
                var endpoint = "/fapi/v1/klines";
                var queryParams = new List<string>
                {
                    $"symbol={symbol}",
                    $"interval={MapResolution(resolution)}"
                };

                if (from.HasValue)
                    queryParams.Add($"startTime={((DateTimeOffset)from.Value).ToUnixTimeMilliseconds()}");
                if (to.HasValue)
                    queryParams.Add($"endTime={((DateTimeOffset)to.Value).ToUnixTimeMilliseconds()}");

                // One request returns at most 1000 candles, and there is no paging.
                queryParams.Add("limit=1000"); // Max per request

                var queryString = string.Join("&", queryParams);
                var url = $"{endpoint}?{queryString}";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                var response = await _http.SendAsync(request, ct);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync(ct);
                var klines = JsonSerializer.Deserialize<List<JsonElement>>(json, JsonOptions);

                var candles = new List<CandleData>();
                if (klines != null)
                {
                    foreach (var kline in klines)
                    {
                        // Rows with fewer than six fields are skipped. The prices arrive as
                        // strings, and numeric values throw into the catch, which empties the
                        // result.
                        if (kline.ValueKind == JsonValueKind.Array && kline.GetArrayLength() >= 6)
                        {
                            candles.Add(new CandleData
                            {
                                // Index 0: Open time
                                Time = DateTimeOffset.FromUnixTimeMilliseconds(kline[0].GetInt64()).UtcDateTime,
                                // Index 1: Open price
                                Open = Decimal.Parse(kline[1].GetString() ?? "0", CultureInfo.InvariantCulture),
                                // Index 2: High price
                                High = Decimal.Parse(kline[2].GetString() ?? "0", CultureInfo.InvariantCulture),
                                // Index 3: Low price
                                Low = Decimal.Parse(kline[3].GetString() ?? "0", CultureInfo.InvariantCulture),
                                // Index 4: Close price
                                Close = Decimal.Parse(kline[4].GetString() ?? "0", CultureInfo.InvariantCulture),
                                // Index 5: Volume
                                Volume = Decimal.Parse(kline[5].GetString() ?? "0", CultureInfo.InvariantCulture)
                            });
                        }
                    }
                }

                return candles;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching candles: {ex.Message}");
                return new List<CandleData>();
            }
        }

        /// <summary>
        /// Place a futures order with normalized parameters
        /// Implementation for Aster exchange with unified interface
        /// </summary>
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
            try
            {
                FileLogger.Log("PlaceOrder", $"ENTER symbol={symbol} side={side} type={orderType} qty={quantity} price={price} reduceOnly={reduceOnly} positionSideOverride={positionSideOverride}");
                // Round quantity to symbol precision
                var precision = GetQuantityPrecision(symbol);
                // An unknown symbol gets precision 0, so the quantity is rounded to a whole number
                // and can reach 0 for fractional sizes.
                var roundedQuantity = Math.Round(quantity, precision, MidpointRounding.AwayFromZero);

                // Round price to symbol's tick size to avoid "precision not expected" error
                decimal? roundedPrice = null;
                if (orderType.Equals("Limit", StringComparison.OrdinalIgnoreCase) && price.HasValue)
                {
                    var tickSize = GetTickSize(symbol) ?? 0.01m;
                    // The price snaps to the nearest multiple of tickSize. Example: 101.237 with
                    // tick 0.05 gives round(2024.74) = 2025, times 0.05 = 101.25. A missing symbol
                    // falls back to a 0.01 tick.
                    roundedPrice = Math.Round(price.Value / tickSize, 0, MidpointRounding.AwayFromZero) * tickSize;
                }

                var parameters = new Dictionary<string, string>
                {
                    ["symbol"] = symbol,
                    ["side"] = side.ToUpperInvariant(),
                    ["type"] = orderType.ToUpperInvariant(),
                    ["quantity"] = roundedQuantity.ToString(CultureInfo.InvariantCulture)
                };

                // positionSide MUST always be LONG or SHORT (never BOTH) for proper hedge mode TP/SL orders.
                // If an explicit override is provided, trust the caller entirely.
                // Otherwise use the order side to derive the correct position side.
                string resolvedPositionSide;
                if (!string.IsNullOrEmpty(positionSideOverride))
                {
                    resolvedPositionSide = positionSideOverride.ToUpperInvariant();
                }
                else
                {
                    // The side is already compared case-insensitively, so the second BUY check
                    // adds nothing. Anything other than buy maps to SHORT.
                    resolvedPositionSide = side.Equals("Buy", StringComparison.OrdinalIgnoreCase) ||
                                           side.Equals("BUY", StringComparison.OrdinalIgnoreCase)
                        ? "LONG"
                        : "SHORT";
                }
                parameters["positionSide"] = resolvedPositionSide;

                if (roundedPrice.HasValue)
                    parameters["price"] = roundedPrice.Value.ToString(CultureInfo.InvariantCulture);

                if (orderType.Equals("Limit", StringComparison.OrdinalIgnoreCase))
                    parameters["timeInForce"] = "GTC"; // Good-till-cancelled

                // Note: reduceOnly is handled by positionSide in Hedge Mode
                // reduceOnly parameter causes -1106 error in Hedge Mode
                _ = reduceOnly;

                // Values are escaped here, and CreateAuthenticatedRequest signs this escaped text
                // as-is.
                var queryString = string.Join("&", parameters.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));
                var endpoint = $"/fapi/v1/order?{queryString}";

                FileLogger.Log("PlaceOrder", $"REQUEST {symbol} side={parameters["side"]} type={parameters["type"]} qty={parameters["quantity"]} positionSide={parameters.GetValueOrDefault("positionSide")} price={parameters.GetValueOrDefault("price")}");

                var request = CreateAuthenticatedRequest(HttpMethod.Post, endpoint);
                var response = await _http.SendAsync(request, ct);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync(ct);
                    FileLogger.Log("PlaceOrder", $"FAILED {symbol} HTTP {response.StatusCode}: {errorContent}");
                    // Return the actual error message instead of null
                    return $"HTTP {response.StatusCode}: {errorContent}";
                }

                var result = await response.Content.ReadAsStringAsync(ct);
                FileLogger.Log("PlaceOrder", $"OK {symbol} response={result}");

                return null; // null = success
            }
            catch (Exception ex)
            {
                FileLogger.Log("PlaceOrder", $"EXCEPTION {symbol}: {ex.Message}");
                return ex.Message;
            }
        }

        /// <summary>
        /// Cancel an order by ID with error handling
        /// </summary>
        public async Task<string?> CancelOrderAsync(string orderId)
        {
            try
            {
                // Must find symbol first from open orders
                var openOrders = await GetOpenOrdersAsync();
                // Cancel works by order id alone, so it first lists all open orders to learn the
                // symbol. An order that filled in the meantime returns the not-found message and
                // no request is sent.
                var order = openOrders.FirstOrDefault(o => o.OrderId == orderId);

                if (order == null)
                    return "Order not found or already closed";

                var endpoint = $"/fapi/v1/order?symbol={order.Symbol}&orderId={orderId}";
                var request = CreateAuthenticatedRequest(HttpMethod.Delete, endpoint);
                var response = await _http.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    return $"HTTP {response.StatusCode}: {errorContent}";
                }
                return null; // null = success
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Cancel all open orders for a symbol and position side with error handling
        /// </summary>
        public async Task<string?> CancelOpenOrdersForSymbolAsync(string symbol, string side, CancellationToken ct = default)
        {
            try
            {
                var openOrders = await GetOpenOrdersAsync(ct);
                // Cancel only orders matching the position side (Long or Short)
                var ordersToCancel = openOrders
                    .Where(o => o.Symbol == symbol && o.Side.Equals(side, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                string? lastError = null;
                foreach (var order in ordersToCancel)
                {
                    // Each cancel re-fetches the open orders. Only the last failure message is
                    // kept, and earlier errors are overwritten.
                    var result = await CancelOrderAsync(order.OrderId);
                    if (result != null)
                        lastError = result;
                }
                return lastError;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Get all open orders with normalized data
        /// Aster-specific implementation of OpenOrderData
        /// </summary>
        public async Task<List<OpenOrderData>> GetOpenOrdersAsync(CancellationToken ct = default)
        {
            try
            {
                var endpoint = "/fapi/v1/openOrders";
                var request = CreateAuthenticatedRequest(HttpMethod.Get, endpoint);
                var response = await _http.SendAsync(request, ct);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync(ct);
                var orders = JsonSerializer.Deserialize<List<AsterOrder>>(content, JsonOptions);

                var result = new List<OpenOrderData>();
                if (orders != null)
                {
                    foreach (var ord in orders)
                    {
                        // Price fallback chain: stopPrice (for STOP/TAKE_PROFIT) -> activatePrice (for trailing stops) -> price (for normal TP)
                        var effectivePrice = ord.StopPrice ?? ord.ActivatePrice ?? ord.Price;

                        // Warn about orders with no price
                        if (effectivePrice == null || effectivePrice == 0m)
                        {
                            Console.WriteLine($"Warning: Order {ord.OrderId} ({ord.Type}) for {ord.Symbol} has no price.");
                            Console.WriteLine($"  StopPrice={ord.StopPriceString}, ActivatePrice={ord.ActivatePriceString}, Price={ord.PriceString}");
                            // This finds the first occurrence of the order id anywhere in the raw
                            // JSON, which may be a different field, and backs up 50 characters for
                            // context. The -1 not-found case is clamped by Math.Max.
                            var snippetStart = Math.Max(0, content.IndexOf(ord.OrderId.ToString()) - 50);
                            Console.WriteLine($"  Raw JSON snippet: {content.Substring(snippetStart, Math.Min(200, content.Length - snippetStart))}");
                        }

                        result.Add(new OpenOrderData
                        {
                            OrderId = ord.OrderId.ToString(),
                            Symbol = ord.Symbol,
                            Side = CapitalizeFirst(ord.Side), // Normalize "buy" -> "Buy"
                            PositionSide = ord.PositionSide,  // Preserve "LONG" or "SHORT" from Aster API
                            Type = CapitalizeFirst(ord.Type), // Normalize "limit" -> "Limit"
                            Quantity = ord.OrigQty, // Use original qty as current qty for open orders
                            Price = effectivePrice,
                            ReduceOnly = ord.ReduceOnly || ord.Type.Equals("TAKE_PROFIT", StringComparison.OrdinalIgnoreCase) ||
                                       ord.Type.Equals("TAKE_PROFIT_MARKET", StringComparison.OrdinalIgnoreCase) ||
                                       ord.Type.Equals("STOP_LOSS", StringComparison.OrdinalIgnoreCase) ||
                                       ord.Type.Equals("STOP_LOSS_MARKET", StringComparison.OrdinalIgnoreCase) ||
                                       ord.Type.Equals("STOP_MARKET", StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching open orders: {ex.Message}");
                // Return empty list on error (not null, per IFuturesService contract)
                return new List<OpenOrderData>();
            }
        }

        /// <summary>
        /// Get all open positions with normalized data
        /// Aster-specific implementation of PositionData
        /// </summary>
        public async Task<List<PositionData>> GetOpenPositionsAsync(CancellationToken ct = default)
        {
            try
            {
                var endpoint = "/fapi/v2/positionRisk";
                var request = CreateAuthenticatedRequest(HttpMethod.Get, endpoint);
                var response = await _http.SendAsync(request, ct);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync(ct);
                var positions = JsonSerializer.Deserialize<List<AsterPosition>>(content, JsonOptions);

                // Filter positions and normalize field names to unified PositionData
                return positions?
                    .Where(p => Math.Abs(p.PositionAmt) > 0) // Only non-zero positions
                    .Select(p => new PositionData
                    {
                        Symbol = p.Symbol,
                        Balance = p.PositionAmt,              // Signed: positive=long, negative=short
                        ProfitAndLoss = p.UnRealizedProfit,   // Aster uses "unRealizedProfit"
                        EntryPrice = decimal.Parse(p.EntryPrice, CultureInfo.InvariantCulture),
                        MarkPrice = decimal.Parse(p.MarkPrice, CultureInfo.InvariantCulture),
                        Quantity = Math.Abs(p.PositionAmt),   // Absolute value
                        PositionSide = p.PositionSide         // "LONG", "SHORT", or "BOTH"
                    })
                    .ToList() ?? new List<PositionData>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching positions: {ex.Message}");
                return new List<PositionData>();
            }
        }

        /// <summary>
        /// Sets a single take profit order for a position
        /// </summary>
        public async Task<string?> SetMissingTakeProfit(PositionData position, decimal takeProfitPercent)
        {
            try
            {
                // This guards against an invalid position before any network call. The percent is
                // not range-checked, and for a short, 100% or more gives a TP at or below zero.
                if (position.EntryPrice <= 0 || Math.Abs(position.Balance) <= 0) return "Invalid position: entry price or balance is zero";

                var openOrders = await GetOpenOrdersAsync();
                var isLong = position.Balance > 0;
                var closeSide = isLong ? "Sell" : "Buy";

                // Calculate TP price
                var tpMultiplier = takeProfitPercent / 100m;
                decimal tpPrice;
                if (isLong)
                {
                    // LONG: TP is ABOVE entry
                    tpPrice = position.EntryPrice * (1 + tpMultiplier);
                }
                else
                {
                    // SHORT: TP is BELOW entry
                    tpPrice = position.EntryPrice * (1 - tpMultiplier);
                }

                // Round to tick size
                var tickSize = GetTickSize(position.Symbol) ?? 0.01m;
                tpPrice = Math.Round(tpPrice / tickSize, 0, MidpointRounding.AwayFromZero) * tickSize;

                // Check existing reduce-only orders that match our target for the same side
                var matchingOrders = openOrders
                    .Where(o => o.Symbol == position.Symbol &&
                               o.Side == closeSide &&
                               o.ReduceOnly &&
                               o.Price.HasValue &&
                               Math.Abs(o.Price.Value - tpPrice) < tickSize &&
                               (o.Type.Equals("TAKE_PROFIT_MARKET", StringComparison.OrdinalIgnoreCase) || 
                                o.Type.Equals("TAKE_PROFIT", StringComparison.OrdinalIgnoreCase))
                    )
                    .ToList();

                var totalMatchingQty = matchingOrders.Sum(o => Math.Abs(o.Quantity));
                // Only the uncovered quantity is placed. Example: balance 3 with a 2-unit matching
                // TP places 1 more. The 0.0001 threshold ignores dust differences.
                var neededQty = Math.Abs(position.Balance) - totalMatchingQty;

                if (neededQty > 0.0001m)
                {
                    // Need to add new TP or verify alignment. 
                    // To be safe and consistent, cancel non-matching and place a fresh one.
                    var nonMatchingOrders = openOrders
                        .Where(o => o.Symbol == position.Symbol &&
                                   o.Side == closeSide &&
                                   o.ReduceOnly &&
                                   o.Price.HasValue &&
                                   Math.Abs(o.Price.Value - tpPrice) >= tickSize &&
                                   (o.Type.Equals("TAKE_PROFIT_MARKET", StringComparison.OrdinalIgnoreCase) || 
                                    o.Type.Equals("TAKE_PROFIT", StringComparison.OrdinalIgnoreCase))
                        )
                        .ToList();

                    string? lastError = null;
                    foreach (var order in nonMatchingOrders)
                    {
                        var cancelResult = await CancelOrderAsync(order.OrderId);
                        if (cancelResult != null)
                            lastError = cancelResult;
                    }

                    // A placement error takes precedence, and the last cancel error is returned
                    // only when placement succeeds.
                    return await PlaceTakeProfitOrderAsync(
                        position.Symbol,
                        closeSide,
                        neededQty,
                        tpPrice,
                        isLong) ?? lastError;
                }

                return null; // Already has sufficient matching TP
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Helper method to place TAKE_PROFIT_MARKET order
        /// </summary>
        private async Task<string?> PlaceTakeProfitOrderAsync(
            string symbol,
            string side,
            decimal quantity,
            decimal stopPrice,
            bool closingLongPosition,
            CancellationToken ct = default)
        {
            try
            {
                // Round quantity to symbol precision
                var precision = GetQuantityPrecision(symbol);
                var roundedQuantity = Math.Round(quantity, precision, MidpointRounding.AwayFromZero);

                // Round stopPrice to tick size
                var tickSize = GetTickSize(symbol) ?? 0.01m;
                // The stop price is re-rounded here, so callers may pass unrounded prices.
                var roundedStopPrice = Math.Round(stopPrice / tickSize, 0, MidpointRounding.AwayFromZero) * tickSize;

                var parameters = new Dictionary<string, string>
                {
                    ["symbol"] = symbol,
                    ["side"] = side.ToUpperInvariant(),
                    ["type"] = "TAKE_PROFIT_MARKET",
                    ["quantity"] = roundedQuantity.ToString(CultureInfo.InvariantCulture),
                    ["stopPrice"] = roundedStopPrice.ToString(CultureInfo.InvariantCulture),
                    ["timeInForce"] = "GTE_GTC"  // Good Till Expiration/Good Till Cancel
                };

                // positionSide MUST always be LONG or SHORT (never BOTH) for proper TAKE_PROFIT_MARKET orders
                string positionSide = closingLongPosition ? "LONG" : "SHORT";
                parameters["positionSide"] = positionSide;

                var queryString = string.Join("&", parameters.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));
                var endpoint = $"/fapi/v1/order?{queryString}";

                var request = CreateAuthenticatedRequest(HttpMethod.Post, endpoint);
                var response = await _http.SendAsync(request, ct);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync(ct);
                    return $"HTTP {response.StatusCode}: {errorContent}";
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Places a STOP_MARKET order to close a position if price hits stopPrice
        /// Supports both stop-loss (SL) and trailing-stop-loss (TSL)
        /// </summary>
        public async Task<string?> PlaceStopMarketOrderAsync(
            string symbol,
            string side,
            decimal quantity,
            decimal stopPrice,
            bool isClosingLongPosition,
            CancellationToken ct = default)
        {
            try
            {
                // Round quantity to symbol precision
                var precision = GetQuantityPrecision(symbol);
                var roundedQuantity = Math.Round(quantity, precision, MidpointRounding.AwayFromZero);

                // Round stopPrice to tick size
                var tickSize = GetTickSize(symbol) ?? 0.01m;
                var roundedStopPrice = Math.Round(stopPrice / tickSize, 0, MidpointRounding.AwayFromZero) * tickSize;

                var parameters = new Dictionary<string, string>
                {
                    ["symbol"] = symbol,
                    ["side"] = side.ToUpperInvariant(),
                    ["type"] = "STOP_MARKET",
                    ["quantity"] = roundedQuantity.ToString(CultureInfo.InvariantCulture),
                    ["stopPrice"] = roundedStopPrice.ToString(CultureInfo.InvariantCulture),
                    ["timeInForce"] = "GTE_GTC"  // Good Till Expiration/Good Till Cancel
                };

                // positionSide MUST always be LONG or SHORT (never BOTH) for proper STOP_MARKET orders
                string positionSide = isClosingLongPosition ? "LONG" : "SHORT";
                parameters["positionSide"] = positionSide;

                var queryString = string.Join("&", parameters.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));
                var endpoint = $"/fapi/v1/order?{queryString}";

                var request = CreateAuthenticatedRequest(HttpMethod.Post, endpoint);
                var response = await _http.SendAsync(request, ct);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync(ct);
                    return $"HTTP {response.StatusCode}: {errorContent}";
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Sets multiple take profit levels for a position at staggered price distances and position sizes.
        /// Each level sells a portion of the position at a progressively higher/lower price.
        /// </summary>
        public async Task<string?> SetMultipleTakeProfits(PositionData position, List<TakeProfitLevel> takeProfitLevels, IEnumerable<OpenOrderData>? preFetchedOpenOrders = null)
        {
            try
            {
                FileLogger.Log("SetMultipleTP", $"ENTER symbol={position?.Symbol} balance={position?.Balance} entry={position?.EntryPrice} levels={takeProfitLevels?.Count}");
                if (takeProfitLevels == null || takeProfitLevels.Count == 0)
                    return "No take profit levels configured";

                var entryPrice = position.EntryPrice;
                if (entryPrice <= 0 || Math.Abs(position.Balance) <= 0) return "Invalid position: entry price or balance is zero";

                var isLong = position.Balance > 0;
                var closeSide = isLong ? "Sell" : "Buy";
                FileLogger.Log("SetMultipleTP", $"{position.Symbol} isLong={isLong} closeSide={closeSide}");
                var positionSizeUsd = Math.Abs(position.Balance) * entryPrice;

                // Calculate target prices and quantities for each TP level
                var tickSize = GetTickSize(position.Symbol) ?? 0.01m;

                // Track "Virtual TP" state: cumulative USD value of all TPs we expect to place
                var expectedTPs = new List<(decimal price, decimal qty)>();

                var remainingUsd = positionSizeUsd;

                foreach (var level in takeProfitLevels)
                {
                    // Determine TP price distance
                    var priceDistance = level.PriceDistance > 0
                        ? level.PriceDistance
                        : entryPrice * level.PercentDistance / 100m;

                    // Calculate final TP price
                    decimal targetPrice;
                    if (isLong)
                        targetPrice = entryPrice + priceDistance;
                    else
                        targetPrice = entryPrice - priceDistance;

                    // Round to tick size
                    targetPrice = Math.Round(targetPrice / tickSize, 0, MidpointRounding.AwayFromZero) * tickSize;

                    // Calculate TP quantity (remaining position size minus target position size after TP)
                    // The difference is the size to close at this level
                    var tpCloseSizeUsd = remainingUsd - level.TargetPositionSizeUsd;
                    if (tpCloseSizeUsd <= 0) continue; // Skip if no size to close at this level

                    // Convert USD to contract quantity
                    var tpQuantity = tpCloseSizeUsd / entryPrice;
                    var precision = GetQuantityPrecision(position.Symbol);
                    tpQuantity = Math.Round(tpQuantity, precision, MidpointRounding.AwayFromZero);

                    if (tpQuantity <= 0) continue;

                    expectedTPs.Add((targetPrice, tpQuantity));
                    // remainingUsd advances only when a level is kept, so a skipped level does not
                    // consume size.
                    remainingUsd = level.TargetPositionSizeUsd;
                }

                // Get existing TP orders
                var ordersList = preFetchedOpenOrders?.ToList() ?? await GetOpenOrdersAsync();
                var existingTPs = ordersList
                    .Where(o => o.Symbol == position.Symbol &&
                               o.ReduceOnly &&
                               o.Side == closeSide &&
                               (o.Type.Equals("TAKE_PROFIT_MARKET", StringComparison.OrdinalIgnoreCase) ||
                                o.Type.Equals("TAKE_PROFIT", StringComparison.OrdinalIgnoreCase)))
                    .Select(o => new { Order = o, Price = o.Price ?? 0m, Quantity = o.Quantity })
                    .ToList();

                // If TP counts match and prices are within tolerance, skip update
                if (existingTPs.Count == expectedTPs.Count)
                {
                    var allMatch = true;
                    // Use a small quantity tolerance for floating-point comparisons
                    var qtyTolerance = (decimal)Math.Pow(0.1, GetQuantityPrecision(position.Symbol));
                    foreach (var expected in expectedTPs)
                    {
                        var matchingExisting = existingTPs.FirstOrDefault(ex =>
                            Math.Abs(ex.Price - expected.price) < tickSize * 0.5m &&
                            Math.Abs(ex.Quantity - expected.qty) < qtyTolerance);
                        
                        if (matchingExisting == null)
                        {
                            allMatch = false;
                            break;
                        }
                    }

                    if (allMatch)
                    {
                        Console.WriteLine($"✓ TP orders for {position.Symbol} already correct - skipping update");
                        return null; // Skip to avoid -4130 "already pending" error
                    }
                }

                // If we reach here, we need to update TP orders
                Console.WriteLine($"⚙️ Updating TP orders for {position.Symbol}: {existingTPs.Count} existing → {expectedTPs.Count} expected");

                // Cancel ALL existing reduce-only TP orders for this symbol and side
                string? lastError = null;
                // All current TP orders for the side are cancelled before new ones are placed.
                // Failures here do not stop placement.
                foreach (var ex in existingTPs)
                {
                    var cancelResult = await CancelOrderAsync(ex.Order.OrderId);
                    if (cancelResult != null) lastError = cancelResult;
                }

                // Place all new TP orders in one batch (Aster doesn't have batch order API in this implementation, so place individually)
                var errors = new List<string>();

                // Get current mark price to detect TPs that are already "in the past"
                decimal currentPrice = 0;
                // The cached mark price is 0 when the symbol has no market-data subscription yet.
                // In that case no level is treated as already passed.
                lock (_markPriceLock) { _latestMarkPrices.TryGetValue(position.Symbol, out currentPrice); }
                FileLogger.Log("SetMultipleTP", $"{position.Symbol} markPrice={currentPrice} expectedTPs={string.Join(",", expectedTPs.Select(t => $"({t.price}@{t.qty})"))}");

                foreach (var (price, qty) in expectedTPs)
                {
                    // For LONG: TP is already passed if current price >= TP price
                    // For SHORT: TP is already passed if current price <= TP price
                    var alreadyPassed = currentPrice > 0 && (isLong ? currentPrice >= price : currentPrice <= price);

                    if (alreadyPassed)
                    {
                        // Fire a reduce-only MARKET order to capture the move immediately
                        var positionSide = isLong ? "LONG" : "SHORT";
                        FileLogger.Log("SetMultipleTP", $"⚡ MARKET CLOSE {position.Symbol} side={closeSide} positionSide={positionSide} qty={qty} tpPrice={price} mark={currentPrice} (TP already passed)");
                        // reduceOnly=true is ignored by PlaceOrderAsync, and the explicit
                        // positionSide carries the close intent.
                        var mktResult = await PlaceOrderAsync(position.Symbol, closeSide, qty,
                            "Market", null, true, positionSide);
                        if (mktResult != null)
                        {
                            FileLogger.Log("SetMultipleTP", $"❌ MARKET CLOSE FAILED {position.Symbol}: {mktResult}");
                            errors.Add($"Market close @ {price}: {mktResult}");
                        }
                    }
                    else
                    {
                        var result = await PlaceTakeProfitOrderAsync(
                            position.Symbol,
                            closeSide,
                            qty,
                            price,
                            isLong
                        );

                        if (result != null)
                            errors.Add($"TP @ {price}: {result}");
                    }
                }

                return errors.Count > 0 ? string.Join("; ", errors) : lastError;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        #region Aster-Specific Methods

        /// <summary>
        /// Get account history log (transactions) from Aster
        /// </summary>
        public async Task<AccountLogResponse?> GetAccountLogAsync(
            IDictionary<string, string>? query = null,
            CancellationToken ct = default)
        {
            try
            {
                // Convert query dictionary to querystring
                var queryStrings = new List<string>();
                // With no query, the call asks for the latest 1000 records.
                if (query == null || query.Count == 0)
                {
                    // Empty query = return latest records
                    queryStrings.Add("limit=1000"); // Max limit
                }
                else
                {
                    foreach (var kvp in query)
                    {
                        // Map "count" to Aster's "limit" parameter
                        if (kvp.Key == "count")
                            queryStrings.Add($"limit={Uri.EscapeDataString(kvp.Value)}");
                        else if (kvp.Key != "info" && kvp.Key != "sort") // Exclude API-specific filters
                            queryStrings.Add($"{kvp.Key}={Uri.EscapeDataString(kvp.Value)}");
                    }
                }

                var queryString = queryStrings.Count > 0 ? "?" + string.Join("&", queryStrings) : string.Empty;

                var endpoint = $"/fapi/v1/income{queryString}";
                var request = CreateAuthenticatedRequest(HttpMethod.Get, endpoint);

                var response = await _http.SendAsync(request, ct);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync(ct);
                var incomeList = JsonSerializer.Deserialize<List<AsterIncome>>(content, JsonOptions);

                if (incomeList == null) return null;

                // Convert Aster income records to AccountLogEntry
                var logs = incomeList
                    .Where(income => income.IncomeType == "REALIZED_PNL") // Only include realized P&L entries
                    .Select(income => {
                        // Use invariant culture to handle both +/- decimal signs
                        var parsedIncome = decimal.TryParse(income.Income, NumberStyles.Any, CultureInfo.InvariantCulture, out var val) ? val : 0m;
                        var tranIdStr = income.TranId.ToString();
                        return new AccountLogEntry
                        {
                            Asset = income.Asset,
                            Symbol = income.Symbol,
                            BookingUid = tranIdStr,
                            Date = DateTimeOffset.FromUnixTimeMilliseconds(income.Time).LocalDateTime,
                            Id = income.TranId,
                            Info = income.Info,
                            RealizedPnl = parsedIncome,
                            // For balance tracking, we use the income amount as a proxy
                            NewBalance = Math.Abs(parsedIncome), // Absolute value for display
                            OldBalance = 1m, // Minimum value to satisfy required check (not real data)
                            Contract = income.Symbol
                        };
                    })
                    .ToList();

                return new AccountLogResponse
                {
                    AccountUid = string.Empty, // Aster doesn't use UIDs
                    Logs = logs
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching account log: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get trade history for all symbols - properly groups multi-fill orders into logical trade entries
        /// Groups raw trade executions into positions (open+reduce) rather than individual fills
        /// </summary>
        public async Task<List<TradeHistoryEntry>> GetTradeHistoryAsync(
            string? symbol = null,
            DateTime? startTime = null,
            DateTime? endTime = null,
            int limit = 500,
            CancellationToken ct = default)
        {
            try
            {
                // Aster API limit is 7 days. Chunk the queries.
                var allTrades = new List<AsterUserTrade>();

                if (startTime.HasValue && endTime.HasValue)
                {
                    var totalSpan = endTime.Value - startTime.Value;
                    if (totalSpan.TotalDays > 7)
                    {
                        // Chunk into 7-day intervals
                        var currentRangeStart = startTime.Value;
                        // The range is split into windows of at most 7 days, end-exclusive as it
                        // advances. Example: a 16-day span becomes 7 + 7 + 2. Each window is still
                        // capped by limit, so a busy window can return only part of its fills.
                        while (currentRangeStart < endTime.Value)
                        {
                            var currentRangeEnd = currentRangeStart.AddDays(7);
                            if (currentRangeEnd > endTime.Value) currentRangeEnd = endTime.Value;

                            var chunkTrades = await FetchTradeChunkAsync(symbol, currentRangeStart, currentRangeEnd, limit, ct);
                            allTrades.AddRange(chunkTrades);

                            currentRangeStart = currentRangeEnd;
                        }
                    }
                    else
                    {
                        allTrades = await FetchTradeChunkAsync(symbol, startTime, endTime, limit, ct);
                    }
                }
                else
                {
                    allTrades = await FetchTradeChunkAsync(symbol, startTime, endTime, limit, ct);
                }

                if (allTrades.Count == 0)
                    return new List<TradeHistoryEntry>();

                // Group by symbol first, then process chronologically within each symbol
                // Sort by time ascending for chronological processing
                var tradesBySymbol = allTrades
                    .OrderBy(t => t.Time)
                    .GroupBy(t => t.Symbol)
                    .ToDictionary(g => g.Key, g => g.ToList());

                var tradeHistory = new List<TradeHistoryEntry>();

                Console.WriteLine($"📊 GetTradeHistoryAsync: Fetched {allTrades.Count} raw trades across {tradesBySymbol.Count} symbols");

                // Process each symbol's trades chronologically
                foreach (var (tradeSymbol, symbolTrades) in tradesBySymbol)
                {
                    Console.WriteLine($"  🔹 Processing {symbolTrades.Count} trades for {tradeSymbol}");
                    // Track running position for this symbol
                    decimal currentPosition = 0;
                    decimal positionWeightedEntryNotional = 0m; // Track weighted average entry (QTY * PRICE)
                    // This placeholder stands in before the first opening fill. A reduce seen
                    // before any open (history starting mid-position) takes Side null and
                    // EntryTime MinValue from it.
                    TradeHistoryEntry openTrade = new TradeHistoryEntry
                    {
                        Symbol = tradeSymbol,
                        EntryTime = DateTime.MinValue,
                        Quantity = 0m
                    };
                    bool inPosition = false;

                    foreach (var trade in symbolTrades)
                    {
                        // Determine trade direction: BUY = positive, SELL = negative
                        var isBuy = trade.Side.Equals("BUY", StringComparison.OrdinalIgnoreCase);
                        var netQty = isBuy ? trade.Qty : -trade.Qty;
                        var tradeValue = trade.Price * trade.Qty;

                        // Track previous position before this trade
                        var prevPosition = currentPosition;

                        // Update position
                        currentPosition += netQty;

                        // Position transitions are classified from the running net quantity (buys
                        // add, sells subtract). A fill that flips sign, for example +2 then SELL 5
                        // giving -3, sets isReducing and isFlipping: the flip is logged as a close
                        // of 2, and the rest opens a new -3 leg at the fill's price.
                        bool isOpening = (prevPosition == 0 && currentPosition != 0);
                        bool isAdding = (prevPosition > 0 && netQty > 0) || (prevPosition < 0 && netQty < 0);
                        bool isReducing = (prevPosition > 0 && netQty < 0) || (prevPosition < 0 && netQty > 0);
                        bool isClosing = (prevPosition != 0 && currentPosition == 0);
                        bool isFlipping = prevPosition * currentPosition < 0;

                        Console.WriteLine($"    {trade.Side} {trade.Qty:F8} @ ${trade.Price:F2} | Pos: {prevPosition:F8} → {currentPosition:F8} | {(isOpening ? "OPEN" : isAdding ? "ADD" : isReducing ? "REDUCE" : isClosing ? "CLOSE" : "?")} | API PnL: ${trade.RealizedPnl:F4}");

                        // Opening new position or adding to existing position (same direction)
                        if (isOpening || isAdding)
                        {
                            // USE AVERAGE COST LOGIC: Entry price = Total Cost / Total Qty
                            if (isBuy)
                                positionWeightedEntryNotional += tradeValue;
                            else
                                positionWeightedEntryNotional -= tradeValue;

                            if (!inPosition)
                            {
                                // First open of this position
                                openTrade = new TradeHistoryEntry
                                {
                                    Symbol = trade.Symbol,
                                    Side = currentPosition > 0 ? "Long" : "Short",
                                    EntryPrice = trade.Price,
                                    Quantity = trade.Qty,
                                    Commission = trade.Commission,
                                    CommissionAsset = trade.CommissionAsset,
                                    EntryTime = DateTimeOffset.FromUnixTimeMilliseconds(trade.Time).UtcDateTime,
                                    TradeId = trade.Id,
                                    OrderId = trade.OrderId
                                };
                                inPosition = true;
                            }
                            else
                            {
                                // Update average entry price
                                var newAverageEntry = Math.Abs(currentPosition) > 0
                                    ? Math.Abs(positionWeightedEntryNotional / currentPosition)
                                    : 0m;

                                openTrade.EntryPrice = newAverageEntry;
                                openTrade.Quantity += trade.Qty;
                                openTrade.Commission += trade.Commission; // Accumulate commissions
                            }
                        }
                        // Reducing position or closing completely
                        else if (isReducing || isClosing)
                        {
                            // TRUST AST API PERFECTLY: Do not use notional math for Realized PnL.
                            var closedQty = Math.Min(Math.Abs(netQty), Math.Abs(prevPosition));

                            // USE AVERAGE COST LOGIC for Return on Cost calculations
                            var averageEntryAtClose = Math.Abs(prevPosition) > 0
                                ? Math.Abs(positionWeightedEntryNotional / prevPosition)
                                : 0m;

                            // Reduce our running entry basis proportionately (for average cost calculations)
                            positionWeightedEntryNotional -= (positionWeightedEntryNotional / Math.Abs(prevPosition)) * closedQty;

                            // Trust Asters API perfectly: Realized PnL = Raw PnL - Commission
                            decimal closedTradePnl = trade.RealizedPnl - trade.Commission;

                            var closedTrade = new TradeHistoryEntry
                            {
                                Symbol = trade.Symbol,
                                Side = openTrade.Side,
                                EntryPrice = averageEntryAtClose,
                                ClosePrice = trade.Price,
                                Quantity = closedQty,
                                Commission = trade.Commission, // THIS FILL's fee only (not original!)
                                CommissionAsset = trade.CommissionAsset,
                                RealizedPnl = closedTradePnl, // KEYSTONE: Log API truth
                                EntryTime = openTrade.EntryTime,
                                CloseTime = DateTimeOffset.FromUnixTimeMilliseconds(trade.Time).UtcDateTime,
                                TradeId = trade.Id,
                                OrderId = trade.OrderId
                            };

                            tradeHistory.Add(closedTrade);
                            
                            Console.WriteLine($"      💰 Realized PnL: ${closedTradePnl:F4} (API: ${trade.RealizedPnl:F4}, fee: ${trade.Commission:F4})");

                            if (isClosing)
                            {
                                inPosition = false;
                                positionWeightedEntryNotional = 0m;
                            }
                            else if (isFlipping)
                            {
                                positionWeightedEntryNotional = currentPosition * trade.Price;
                                openTrade = new TradeHistoryEntry
                                {
                                    Symbol = trade.Symbol,
                                    Side = currentPosition > 0 ? "Long" : "Short",
                                    EntryPrice = trade.Price,
                                    Quantity = Math.Abs(currentPosition),
                                    CommissionAsset = trade.CommissionAsset,
                                    EntryTime = DateTimeOffset.FromUnixTimeMilliseconds(trade.Time).UtcDateTime,
                                    TradeId = trade.Id,
                                    OrderId = trade.OrderId
                                };
                            }
                            else
                            {
                                openTrade.Quantity = Math.Abs(currentPosition);
                            }
                        }
                    }
                }

                // Return all processed trade entries ordered by CloseTime descending (most recent first)
                return tradeHistory.OrderByDescending(t => t.CloseTime).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in GetTradeHistoryAsync: {ex.Message}");
                return new List<TradeHistoryEntry>();
            }
        }

        /// <summary>
        /// Helper method to fetch a chunk of user trades safely under the 7 day limit.
        /// </summary>
        private async Task<List<AsterUserTrade>> FetchTradeChunkAsync(
            string? symbol,
            DateTime? startTime,
            DateTime? endTime,
            int limit,
            CancellationToken ct)
        {
            var queryParams = new List<string>();

            if (!string.IsNullOrEmpty(symbol))
                queryParams.Add($"symbol={symbol}");

            if (startTime.HasValue)
            {
                var startUnixMs = ((DateTimeOffset)startTime.Value).ToUnixTimeMilliseconds();
                queryParams.Add($"startTime={startUnixMs}");
            }

            if (endTime.HasValue)
            {
                var endUnixMs = ((DateTimeOffset)endTime.Value).ToUnixTimeMilliseconds();
                queryParams.Add($"endTime={endUnixMs}");
            }

            queryParams.Add($"limit={limit}");
            var queryString = string.Join("&", queryParams);

            var endpoint = $"/fapi/v1/userTrades?{queryString}";
            var request = CreateAuthenticatedRequest(HttpMethod.Get, endpoint);

            using (var response = await _http.SendAsync(request, ct))
            {
                response.EnsureSuccessStatusCode();

                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                var trades = await JsonSerializer.DeserializeAsync<List<AsterUserTrade>>(stream, JsonOptions, ct);
                return trades ?? new List<AsterUserTrade>();
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Load exchange symbol metadata - called in ConnectAsync
        /// </summary>
        private async Task LoadSymbolsAsync()
        {
            try
            {
                var endpoint = "/fapi/v1/exchangeInfo";
                var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                var response = await _http.SendAsync(request);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                var exchangeInfo = JsonSerializer.Deserialize<AsterExchangeInfo>(json, JsonOptions);

                // The cache is cleared before parsing. If the request fails it is left untouched,
                // but a response with no symbols leaves it empty.
                _cachedSymbols.Clear();

                if (exchangeInfo?.Symbols != null)
                {
                    var perpSymbols = exchangeInfo.Symbols
                        .Where(s => s.ContractType?.Equals("PERPETUAL", StringComparison.OrdinalIgnoreCase) == true
                               && s.Status?.Equals("TRADING", StringComparison.OrdinalIgnoreCase) == true);

                    foreach (var symbol in perpSymbols)
                    {
                        var priceFilter = symbol.Filters?.FirstOrDefault(f => f.FilterType == "PRICE_FILTER");
                        var lotSizeFilter = symbol.Filters?.FirstOrDefault(f => f.FilterType == "LOT_SIZE");

                        _cachedSymbols[symbol.Symbol] = new AsterSymbolInfo
                        {
                            Symbol = symbol.Symbol,
                            Type = symbol.ContractType ?? "PERPETUAL",
                            TickSize = priceFilter?.TickSize ?? 0.01m,
                            QuantityPrecision = symbol.QuantityPrecision
                        };
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load symbols: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Gets account balances for USDC
        /// </summary>
        private async Task<BalanceData> GetBalancesAsync(CancellationToken ct = default)
        {
            try
            {
                var endpoint = "/fapi/v2/balance";
                var request = CreateAuthenticatedRequest(HttpMethod.Get, endpoint);
                var response = await _http.SendAsync(request, ct);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync(ct);
                var balances = JsonSerializer.Deserialize<List<AsterBalance>>(content, JsonOptions);

                // Extract balances with non-zero values (showing USDC and any other assets)
                // For all assets: show balance if > 0 (non-zero), except USDC which requires > 1
                var balanceDict = balances
                    ?.Where(b => b.Asset.Equals("USDC", StringComparison.OrdinalIgnoreCase)
                                 || b.Asset.Equals("USDT", StringComparison.OrdinalIgnoreCase)
                                 || b.Asset.Equals("USDF", StringComparison.OrdinalIgnoreCase)
                                 ? b.Balance > 1m
                                 : b.Balance > 0)
                    .ToDictionary(b => b.Asset, b => b.Balance)
                    ?? new Dictionary<string, decimal>();

                return new BalanceData
                {
                    Balances = balanceDict
                };
            }
            catch
            {
                // Any failure yields an empty balance map, which FetchInitialDataAsync treats as
                // no update.
                return new BalanceData { Balances = new Dictionary<string, decimal>() };
            }
        }

        /// <summary>
        /// Initializes WebSocket connection for real-time updates
        /// Follows Aster official pattern: ListenKey → connect → handle events
        /// With health monitoring and auto-reconnect
        /// </summary>
        private async Task InitializeWebSocketAsync()
        {
            try
            {
                // Create cancellation for background tasks
                _wsCancellation = new CancellationTokenSource();
                _webSocketReconnectAttempts = 0;

                await ConnectWebSocketAsync();

                // Start health monitor task
                _webSocketMonitorTask = Task.Run(() => MonitorWebSocketHealthAsync(), _wsCancellation.Token);
                lock (_taskLock)
                {
                    _backgroundTasks.Add(_webSocketMonitorTask);
                }

                Console.WriteLine("✓ WebSocket initialization complete");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ WebSocket init failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Establishes WebSocket connection with listen key handling
        /// </summary>
        private async Task ConnectWebSocketAsync()
        {
            try
            {
                // Step 1: Get listen key
                var endpoint = "/fapi/v1/listenKey";
                var request = CreateAuthenticatedRequest(HttpMethod.Post, endpoint);
                // _wsCancellation must already exist, so this method may only run after
                // InitializeWebSocketAsync has set it.
                var response = await _http.SendAsync(request, _wsCancellation!.Token);

                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"❌ Failed to get listen key: {response.StatusCode}");
                    return;
                }

                var content = await response.Content.ReadAsStringAsync(_wsCancellation.Token);
                using var listenKeyDoc = JsonDocument.Parse(content);

                // Official response has "listenKey" property
                if (!listenKeyDoc.RootElement.TryGetProperty("listenKey", out var keyElement))
                {
                    Console.WriteLine("❌ Listen key not found in response");
                    return;
                }

                _listenKey = keyElement.GetString();
                // The refresh time is stamped before the empty-key check, so the monitor's
                // 55-minute emergency refresh is reset even for an unusable key.
                _lastListenKeyRefreshUtc = DateTime.UtcNow;

                if (string.IsNullOrEmpty(_listenKey))
                {
                    Console.WriteLine("❌ Listen key is empty");
                    return;
                }

                Console.WriteLine($"✓ WebSocket listen key obtained");
                
                // Close old WebSocket if it exists
                if (_webSocket != null && _webSocket.State == WebSocketState.Open)
                {
                    try
                    {
                        await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Reconnecting", System.Threading.CancellationToken.None);
                    }
                    catch { }
                }
                _webSocket?.Dispose();
                
                // Step 2: Connect to WebSocket with new listen key
                _webSocket = new ClientWebSocket();
                var wsUrl = $"{WebSocketBaseUrl}/ws/{_listenKey}";

                await _webSocket.ConnectAsync(new Uri(wsUrl), _wsCancellation.Token);
                Console.WriteLine($"✓ WebSocket connected to {wsUrl}");

                // Mark connection as restored
                _webSocketReconnectAttempts = 0;

                // Step 3: Fetch initial positions and balances (in case WebSocket doesn't push them immediately)
                await FetchInitialDataAsync();

                // Step 4: Start message receiver
                var receiverTask = Task.Run(() => ReceiveWebSocketMessagesAsync(), _wsCancellation.Token);
                lock (_taskLock)
                {
                    _backgroundTasks.Add(receiverTask);
                }

                // Step 5: Start listen key keep-alive (ping every 45 minutes)
                StartListenKeyKeepAlive();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ WebSocket connection failed: {ex.Message}");
                // The exception is rethrown so ReconnectWebSocketAsync sees the failure and
                // schedules another attempt. Early returns above do not throw, so they count as
                // success.
                throw;
            }
        }

        /// <summary>
        /// Fetches initial position and balance data from REST API
        /// Called after WebSocket connects to ensure we have latest data
        /// </summary>
        private async Task FetchInitialDataAsync()
        {
            try
            {
                // Fetch current positions
                var positions = await GetOpenPositionsAsync(System.Threading.CancellationToken.None);
                if (positions.Count > 0)
                {
                    Console.WriteLine($"✓ Loaded {positions.Count} initial positions");
                    
                    // Subscribe to market data for the position symbols
                    var symbols = positions.Select(p => p.Symbol).Distinct().ToList();
                    if (symbols.Count > 0)
                    {
                        Console.WriteLine($"🔔 Subscribing to market data for {symbols.Count} symbols: {string.Join(", ", symbols)}");
                        await SubscribeToMarketDataAsync(symbols);
                    }
                    
                    PositionUpdated?.Invoke(positions);
                }

                // Fetch balances
                var balances = await GetBalancesAsync(System.Threading.CancellationToken.None);
                if (balances.Balances.Count > 0)
                {
                    Console.WriteLine($"✓ Loaded {balances.Balances.Count} balances");
                    BalanceUpdated?.Invoke(balances);
                }

                // Notify listeners to refresh open orders
                OrdersUpdated?.Invoke();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠ Error fetching initial data: {ex.Message}");
            }
        }

        /// <summary>
        /// Monitors WebSocket connection health and triggers reconnection if needed
        /// - Checks WebSocket state every 30 seconds
        /// - Reconnects if connection drops
        /// - Includes smart fallback: refreshes positions every 2 minutes in background
        /// </summary>
        private async Task MonitorWebSocketHealthAsync()
        {
            const int healthCheckIntervalMs = 30000; // Check every 30 seconds
            var lastPositionCheckUtc = DateTime.UtcNow;
            var positionCheckIntervalSec = 120; // Check positions every 2 minutes as fallback

            try
            {
                // The loop runs while a socket object exists. It is not ended when reconnects are
                // exhausted; it just keeps calling ReconnectWebSocketAsync, which returns at the
                // cap.
                while (_webSocket != null && _wsCancellation != null && !_wsCancellation.Token.IsCancellationRequested)
                {
                    await Task.Delay(healthCheckIntervalMs, _wsCancellation.Token);

                    // Check if WebSocket is still connected
                    if (_webSocket.State != WebSocketState.Open)
                    {
                        Console.WriteLine($"⚠ WebSocket connection lost (State: {_webSocket.State})");
                        _connectionStatus = "Reconnecting...";

                        // Attempt reconnection
                        await ReconnectWebSocketAsync();
                        // The fallback timer is reset after a reconnect, because
                        // ConnectWebSocketAsync already fetched positions.
                        lastPositionCheckUtc = DateTime.UtcNow; // Reset fallback timer
                        continue;
                    }

                    // Check listen key expiration (Aster listen keys expire after 1 hour)
                    // If it's been more than 55 minutes since last refresh, try to refresh
                    if ((DateTime.UtcNow - _lastListenKeyRefreshUtc).TotalMinutes > 55)
                    {
                        Console.WriteLine("⚠ Listen key nearing expiration, attempting emergency refresh...");
                        var endpoint = "/fapi/v1/listenKey";
                        var request = CreateAuthenticatedRequest(HttpMethod.Put, endpoint);

                        try
                        {
                            var response = await _http.SendAsync(request, _wsCancellation.Token);
                            if (response.IsSuccessStatusCode)
                            {
                                _lastListenKeyRefreshUtc = DateTime.UtcNow;
                                Console.WriteLine("✓ Emergency listen key refresh successful");
                            }
                        }
                        catch { }
                    }

                    // SMART FALLBACK: Periodically refresh position list in case WebSocket is delayed
                    // This helps catch closures that might be slow to be pushed via WebSocket
                    if ((DateTime.UtcNow - lastPositionCheckUtc).TotalSeconds > positionCheckIntervalSec)
                    {
                        Console.WriteLine($"📋 Performing background position refresh (health check)");
                        // The time is stamped before the call, so a slow or failing refresh does
                        // not retry on every 30-second tick.
                        lastPositionCheckUtc = DateTime.UtcNow; // Update IMMEDIATELY

                        try
                        {
                            var positions = await GetOpenPositionsAsync(_wsCancellation.Token);
                            // An empty result is not raised here, so this path never clears UI
                            // rows.
                            if (positions.Count > 0)
                            {
                                PositionUpdated?.Invoke(positions);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"⚠ Background position check failed: {ex.Message}");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("WebSocket health monitor cancelled");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ WebSocket health monitor error: {ex.Message}");
            }
        }

        /// <summary>
        /// Reconnects WebSocket with linear backoff
        /// </summary>
        private async Task ReconnectWebSocketAsync()
        {
            // After 5 failures no more attempts are made, because nothing here resets the counter
            // except a successful connect.
            if (_webSocketReconnectAttempts >= MaxReconnectAttempts)
            {
                Console.WriteLine($"❌ WebSocket reconnection failed after {MaxReconnectAttempts} attempts");
                _connectionStatus = "WebSocket disconnected - max retries exceeded";
                return;
            }

            _webSocketReconnectAttempts++;
            // The wait grows linearly. Example: attempts 1..5 wait 2, 4, 6, 8 and 10 seconds.
            var delayMs = ReconnectDelayMs * _webSocketReconnectAttempts; // Linear backoff

            Console.WriteLine($"🔄 WebSocket reconnection attempt {_webSocketReconnectAttempts}/{MaxReconnectAttempts} (waiting {delayMs}ms)");

            try
            {
                if (_wsCancellation != null && !_wsCancellation.Token.IsCancellationRequested)
                {
                    await Task.Delay(delayMs, _wsCancellation.Token);
                    await ConnectWebSocketAsync();
                    _connectionStatus = "Live";
                    Console.WriteLine("✓ WebSocket reconnected successfully");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠ Reconnection attempt {_webSocketReconnectAttempts} failed: {ex.Message}");
                // The retry is started without awaiting and without a wait in this frame. The
                // counter cap at MaxReconnectAttempts ends the chain.
                _ = ReconnectWebSocketAsync(); // Schedule another attempt
            }
        }

        /// <summary>
        /// Starts background task to keep ListenKey alive (prevents expiration at 1 hour)
        /// </summary>
        private void StartListenKeyKeepAlive()
        {
            _listenKeyRefreshTimer?.Dispose();
            _listenKeyRefreshTimer = new System.Threading.Timer(
                async _ =>
                {
                    try
                    {
                        if (string.IsNullOrEmpty(_listenKey))
                            return;

                        var endpoint = "/fapi/v1/listenKey";
                        var request = CreateAuthenticatedRequest(HttpMethod.Put, endpoint);
                        var response = await _http.SendAsync(request);

                        if (response.IsSuccessStatusCode)
                        {
                            _lastListenKeyRefreshUtc = DateTime.UtcNow;
                            Console.WriteLine("✓ Listen key refreshed");
                        }
                        else
                        {
                            Console.WriteLine($"⚠ Listen key refresh failed: {response.StatusCode}");
                            // If listen key expired, reconnect WebSocket (don't block timer callback)
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                Console.WriteLine("⚠ Listen key likely expired, attempting reconnection...");
                                _ = ReconnectWebSocketAsync();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"⚠ Listen key refresh error: {ex.Message}");
                    }
                },
                null,
                TimeSpan.FromMinutes(ListenKeyRefreshIntervalMinutes),
                TimeSpan.FromMinutes(ListenKeyRefreshIntervalMinutes)
            );
        }

        /// <summary>
        /// Receives and processes WebSocket messages from Aster user data stream
        /// </summary>
        private async Task ReceiveWebSocketMessagesAsync()
        {
            // A frame larger than the buffer arrives in several reads and is joined until
            // EndOfMessage. Decoding each read separately can split a multibyte UTF-8 character.
            var buffer = new byte[8192];
            var messageBuilder = new StringBuilder();

            try
            {
                // The loop ends when the socket leaves Open. The health monitor, not this loop,
                // performs reconnection.
                while (_webSocket != null && _webSocket.State == WebSocketState.Open && !_wsCancellation!.Token.IsCancellationRequested)
                {
                    var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _wsCancellation.Token);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Console.WriteLine("WebSocket closed by server");
                        break;
                    }

                    var message = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    messageBuilder.Append(message);

                    if (result.EndOfMessage)
                    {
                        var fullMessage = messageBuilder.ToString();
                        messageBuilder.Clear();

                        try
                        {
                            HandleWebSocketMessage(fullMessage);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error handling WebSocket message: {ex.Message}");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("WebSocket receive cancelled");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WebSocket error: {ex.Message}");
            }
        }

        /// <summary>
        /// Parses JSON element that could be a string or number to decimal (Aster API quirk)
        /// </summary>
        internal static decimal JsonNumberOrZero(JsonElement prop)
        {
            // Unparseable values and any kind other than string or number become 0 rather than
            // throwing.
            return prop.ValueKind switch
            {
                JsonValueKind.String => decimal.TryParse(prop.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var str) ? str : 0m,
                JsonValueKind.Number => prop.TryGetDecimal(out var num) ? num : 0m,
                _ => 0m
            };
        }

        /// <summary>
        /// Handles incoming WebSocket messages and routes to appropriate handler
        /// </summary>
        private void HandleWebSocketMessage(string message)
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;

            // Check for event type
            if (!root.TryGetProperty("e", out var eventTypeElement))
                return;

            var eventType = eventTypeElement.GetString();

            switch (eventType)
            {
                case "ACCOUNT_UPDATE":
                    HandleAccountUpdate(root);
                    break;

                case "ORDER_TRADE_UPDATE":
                    // Order events carry no payload to listeners, which must re-query open orders.
                    OrdersUpdated?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Handles ACCOUNT_UPDATE WebSocket message (Aster format)
        /// Correct structure: { "e": "ACCOUNT_UPDATE", "a": { "P": [...], "B": [...] } }
        /// Where P = positions and B = balances (different from Binance position format)
        /// </summary>
        private void HandleAccountUpdate(JsonElement root)
        {
            try
            {
                // Aster uses "a" not "data" for account update events
                if (!root.TryGetProperty("a", out var accountElement))
                {
                    return;
                }

                // Parse positions from "P" property (Aster's position array)
                if (accountElement.TryGetProperty("P", out var positionsElement))
                {
                    var positions = new List<PositionData>();
                    // This set holds the symbols that are still open, and it
                    // becomes the mark-price subscription list.
                    var openPositionSymbols = new HashSet<string>(); // Track symbols that still have open positions
                    var closedPairs = new List<string>(); // Track NAME_PS pairs closed for targeted refresh

                    foreach (var p in positionsElement.EnumerateArray())
                    {
                        var symbol = p.GetProperty("s").GetString() ?? "";
                        // "pa" is read as a string. A numeric or missing field throws, and the
                        // catch below abandons the whole update.
                        if (decimal.TryParse(p.GetProperty("pa").GetString() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out var amt))
                        {
                            if (Math.Abs(amt) > 0)
                            {
                                openPositionSymbols.Add(symbol); // Mark as still open
                                var entryPriceStr = p.GetProperty("ep").GetString() ?? "0";
                                var unrealStr = p.GetProperty("up").GetString() ?? "0";
                                var pSide = p.GetProperty("ps").GetString() ?? "BOTH";

                                decimal.TryParse(entryPriceStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var ep);
                                decimal.TryParse(unrealStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var unreal);

                                // If there is no live mark price yet, the entry price stands in as
                                // the mark.
                                var markPrice = ep;
                                lock (_markPriceLock)
                                {
                                    if (_latestMarkPrices.TryGetValue(symbol, out var latestPrice))
                                        markPrice = latestPrice;
                                }

                                positions.Add(new PositionData
                                {
                                    Symbol = symbol,
                                    Balance = amt,
                                    ProfitAndLoss = unreal,
                                    EntryPrice = ep,
                                    MarkPrice = markPrice,
                                    Quantity = Math.Abs(amt),
                                    PositionSide = pSide
                                });
                            }
                            else
                            {
                                // Position fully closed (amt = 0) - log for debugging
                                var pSide = p.GetProperty("ps").GetString() ?? "BOTH";
                                var posKey = $"{symbol}_{pSide}";
                                closedPairs.Add(posKey);
                                Console.WriteLine($"    Position closed: {symbol} {pSide}");
                            }
                        }
                    }

                    // Always fire PositionUpdated when positions change
                    // This ensures the UI updates when positions are opened or closed
                    if (positions.Count > 0)
                    {
                        PositionUpdated?.Invoke(positions);
                        // Every account update with open positions reconnects the market-data
                        // stream, replacing the previous stream; reconnects run one at a time.
                        _ = SubscribeToMarketDataAsync(openPositionSymbols.ToList());
                    }

                    // Always fire PositionUpdated for closed positions to force UI update
                    // Even if no positions remain open, the UI must know to clear those rows
                    if (closedPairs.Count > 0)
                    {
                        Console.WriteLine($"📌 Detected {closedPairs.Count} closed positions: {string.Join(", ", closedPairs)}");
                        Console.WriteLine($"   Triggering full position refresh to ensure UI sync...");
                        // An empty list is the signal for listeners to do a full refresh. It is
                        // sent after any partial list above.
                        PositionUpdated?.Invoke(new List<PositionData>()); // Trigger full refresh
                    }
                }

                // Parse balances from "B" property (Aster's balance array)
                if (accountElement.TryGetProperty("B", out var balancesElement))
                {
                    var balances = new Dictionary<string, decimal>();

                    foreach (var b in balancesElement.EnumerateArray())
                    {
                        var asset = b.GetProperty("a").GetString() ?? "";
                        if (decimal.TryParse(b.GetProperty("wb").GetString() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out var bal))
                        {
                            // Track USDC, USDT, USDF and non-zero positive balances for other assets
                            if (asset.Equals("USDC", StringComparison.OrdinalIgnoreCase)
                                || asset.Equals("USDT", StringComparison.OrdinalIgnoreCase)
                                || asset.Equals("USDF", StringComparison.OrdinalIgnoreCase)
                                ? bal > 1m
                                : bal > 0)
                            {
                                balances[asset] = bal;
                            }
                        }
                    }

                    if (balances.Count > 0)
                    {
                        BalanceUpdated?.Invoke(new BalanceData { Balances = balances });
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in HandleAccountUpdate: {ex.Message}");
            }
        }

        /// <summary>
        /// Subscribes to market data stream for position symbols to keep mark prices updated
        /// </summary>
        public async Task SubscribeToMarketDataAsync(List<string> symbols)
        {
            Console.WriteLine($"📊 SubscribeToMarketDataAsync called with {symbols.Count} symbols");
            
            // An empty list leaves any existing market-data stream running.
            if (symbols.Count == 0) 
            {
                Console.WriteLine("   ⚠ No symbols provided, skipping");
                return;
            }

            await _marketDataLock.WaitAsync();
            try
            {
                // Close existing market data WebSocket if any
                if (_marketDataWebSocket != null && _marketDataWebSocket.State == WebSocketState.Open)
                {
                    Console.WriteLine("   🔄 Closing existing market data WebSocket");
                    // The old socket is closed but not disposed. Its receiver loop ends when the
                    // state leaves Open.
                    await _marketDataWebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Resubscribing", CancellationToken.None);
                }

                // Combined-stream URL form: lowercase symbol@markPrice joined by '/'. Example:
                // btcusdt@markPrice/ethusdt@markPrice.
                var streamSymbols = symbols.Select(s => $"{s.ToLowerInvariant()}@markPrice").ToList();
                var streams = string.Join("/", streamSymbols);
                var wsUrl = $"{WebSocketBaseUrl}/stream?streams={streams}";
                
                Console.WriteLine($"   🌐 Connecting to: {wsUrl}");

                _marketDataWebSocket = new ClientWebSocket();
                await _marketDataWebSocket.ConnectAsync(new Uri(wsUrl), CancellationToken.None);
                Console.WriteLine($"✅ Market data WebSocket connected for {symbols.Count} symbols");
                Console.WriteLine($"   State: {_marketDataWebSocket.State}");

                // Track market data receiver for cleanup
                var receiverTask = Task.Run(() => ReceiveMarketDataAsync(), CancellationToken.None);
                lock (_taskLock)
                {
                    _backgroundTasks.Add(receiverTask);
                }
                Console.WriteLine("   ✓ Market data receiver task started");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Market data WebSocket failed: {ex.Message}");
                Console.WriteLine($"   Type: {ex.GetType().Name}");
                Console.WriteLine($"   Stack: {ex.StackTrace}");
            }
            finally
            {
                _marketDataLock.Release();
            }
        }

        /// <summary>
        /// Receives market data messages from market data WebSocket
        /// </summary>
        private async Task ReceiveMarketDataAsync()
        {
            var buffer = new byte[4096];
            var messageBuilder = new StringBuilder();

            Console.WriteLine("📡 Market data WebSocket receiver started");

            try
            {
                // No cancellation token is used, so this loop ends only when the socket closes or
                // errors.
                while (_marketDataWebSocket != null &&
                       _marketDataWebSocket.State == WebSocketState.Open)
                {
                    var result = await _marketDataWebSocket.ReceiveAsync(
                        new ArraySegment<byte>(buffer),
                        CancellationToken.None);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Console.WriteLine("⚠ Market data WebSocket closed by server");
                        break;
                    }

                    var message = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    messageBuilder.Append(message);

                    if (result.EndOfMessage)
                    {
                        var fullMessage = messageBuilder.ToString();
                        messageBuilder.Clear();

                        // Log first 200 chars of message for debugging
                        Console.WriteLine($"📨 Market data message received: {fullMessage.Substring(0, Math.Min(200, fullMessage.Length))}...");

                        try
                        {
                            HandleMarketDataMessage(fullMessage);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"❌ Error handling market data: {ex.Message}");
                            Console.WriteLine($"   Stack: {ex.StackTrace}");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Market data WebSocket receive cancelled");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Market data WebSocket error: {ex.Message}");
                Console.WriteLine($"   Stack: {ex.StackTrace}");
            }
            finally
            {
                Console.WriteLine("📡 Market data WebSocket receiver stopped");
            }
        }

        /// <summary>
        /// Handles market data mark price updates
        /// </summary>
        private void HandleMarketDataMessage(string message)
        {
            Console.WriteLine($"🔍 HandleMarketDataMessage called");
            
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;

            // Aster market data uses "data" property for mark price updates
            if (root.TryGetProperty("data", out var dataElement))
            {
                Console.WriteLine($"   ✓ Found 'data' property");
                
                if (dataElement.TryGetProperty("s", out var symbolElement) &&
                    dataElement.TryGetProperty("p", out var priceElement))
                {
                    var symbol = symbolElement.GetString();
                    var priceStr = priceElement.GetString();
                    
                    Console.WriteLine($"   ✓ Parsed symbol={symbol}, price={priceStr}");

                    if (!string.IsNullOrEmpty(symbol) &&
                        decimal.TryParse(priceStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var markPrice))
                    {
                        Console.WriteLine($"   💰 Updating mark price for {symbol}: {markPrice}");

                        lock (_markPriceLock)
                        {
                            // Writes go under the lock because SetMultipleTakeProfits and
                            // HandleAccountUpdate read this map from other threads.
                            _latestMarkPrices[symbol] = markPrice;
                        }

                        // Notify listeners of mark price update
                        Console.WriteLine($"   📢 Firing MarkPriceUpdated event");
                        MarkPriceUpdated?.Invoke(symbol, markPrice);
                    }
                    else
                    {
                        Console.WriteLine($"   ⚠ Failed to parse: symbol empty={string.IsNullOrEmpty(symbol)}, priceStr={priceStr}");
                    }
                }
                else
                {
                    Console.WriteLine($"   ⚠ Missing 's' or 'p' property in data");
                }
            }
            else
            {
                Console.WriteLine($"   ⚠ No 'data' property found in message");
            }
        }

        /// <summary>
        /// Refreshes current open positions from REST API to include latest market data updates
        /// </summary>
        private async Task RefreshPositionsWithLatestPricesAsync()
        {
            try
            {
                var positions = await GetOpenPositionsAsync();
                if (positions.Count > 0)
                {
                    // Update mark prices from our real-time cache
                    foreach (var position in positions)
                    {
                        lock (_markPriceLock)
                        {
                            if (_latestMarkPrices.TryGetValue(position.Symbol, out var realtimePrice))
                            {
                                position.MarkPrice = realtimePrice;
                            }
                        }
                    }

                    PositionUpdated?.Invoke(positions);
                }
            }
            catch
            {
                // Ignore errors in background refresh
            }
        }

        /// <summary>
        /// Synchronizes local time with Aster server time to prevent timestamp errors
        /// Aster requires timestamps within recvWindow (±1000ms) - this prevents -1021 errors
        /// </summary>
        private async Task SynchronizeServerTimeAsync()
        {
            try
            {
                // Repeated calls within TimeSyncIntervalMinutes return at once, so only the first
                // call (MinValue) or a stale sync hits the network.
                if (_lastTimeSyncUtc != DateTime.MinValue)
                {
                    var timeSinceLastSyncMinutes = (DateTime.UtcNow - _lastTimeSyncUtc).TotalMinutes;
                    if (timeSinceLastSyncMinutes < TimeSyncIntervalMinutes)
                    {
                        return; // Skip - recently synced
                    }
                }

                // Get local time before request (for round-trip compensation)
                var localTimeBefore = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                var request = new HttpRequestMessage(HttpMethod.Get, "/fapi/v1/time");
                var response = await _http.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"⚠ Server time endpoint returned {response.StatusCode} - using local time");
                    _serverTimeOffset = 0;
                    // The sync time is recorded even when the endpoint fails, so the next retry
                    // waits a full interval instead of firing on every request.
                    _lastTimeSyncUtc = DateTime.UtcNow;
                    return;
                }

                var localTimeAfter = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var roundTripTime = localTimeAfter - localTimeBefore;
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);

                if (doc.RootElement.TryGetProperty("serverTime", out var timeElement))
                {
                    var serverTime = timeElement.GetInt64();
                    
                    // Adjust for network round-trip latency (assume symmetric RTT split)
                    var adjustedLocalTime = localTimeBefore + (roundTripTime / 2);
                    // The offset is server minus the request midpoint. Example: local before 1000,
                    // RTT 200, server 1150 gives an offset of 1150 - 1100 = +50 ms, which is added
                    // to every signed timestamp.
                    _serverTimeOffset = serverTime - adjustedLocalTime;
                    _lastTimeSyncUtc = DateTime.UtcNow;
                    Console.WriteLine($"✓ Server time synchronized (offset: {_serverTimeOffset}ms, RTT: {roundTripTime}ms)");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠ Server time sync failed: {ex.Message}");
                _serverTimeOffset = 0;
            }
        }

        /// <summary>
        /// Creates authenticated HTTP request with timestamp and signature
        /// </summary>
        private HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string endpoint)
        {
            // Ensure time is synchronized every 30 minutes (non-blocking)
            if (DateTime.UtcNow - _lastTimeSyncUtc > TimeSpan.FromMinutes(TimeSyncIntervalMinutes))
            {
                _ = SynchronizeServerTimeAsync(); // Fire and forget
            }

            // Apply server time offset to local time (synchronized to server)
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _serverTimeOffset;

            // Parse endpoint to separate path and query string
            var queryString = endpoint.Contains('?') && new Uri(endpoint, UriKind.Relative) != null && endpoint.Contains('?')
                ? endpoint.Substring(endpoint.IndexOf('?') + 1)
                : string.Empty;

            // Add timestamp and recvWindow to query string
            var recvWindow = "5000"; // 5 seconds window for clock skew tolerance
            var fullQuery = string.IsNullOrEmpty(queryString)
                ? $"timestamp={timestamp}&recvWindow={recvWindow}"
                : $"{queryString}&timestamp={timestamp}&recvWindow={recvWindow}";

            // Create signature
            var signature = CreateSignature(fullQuery);

            // Build URL with all parameters
            var separator = endpoint.Contains('?') ? "&" : "?";
            // Parameters are appended to the original endpoint rather than to fullQuery, so the
            // caller's query must already be URL-escaped exactly as it was signed.
            var url = $"{endpoint}{separator}timestamp={timestamp}&recvWindow={recvWindow}&signature={signature}";

            var request = new HttpRequestMessage(method, url);

            // API key header
            request.Headers.Add("X-MBX-APIKEY", _apiKey);

            return request;
        }

        /// <summary>
        /// Creates HMAC SHA256 signature for request
        /// </summary>
        private string CreateSignature(string payload)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_apiSecret));
            var signatureBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
            // The signature is sent as lowercase hex of HMAC-SHA256 over the query, keyed with the
            // UTF-8 API secret.
            return Convert.ToHexString(signatureBytes).ToLowerInvariant();
        }

        /// <summary>
        /// Maps Lighter resolution format to Aster interval format
        /// </summary>
        private static string MapResolution(string resolution)
        {
            // Minute counts map to interval names, and anything unlisted is passed through
            // unchanged.
            return resolution switch
            {
                "1" => "1m",
                "3" => "3m",
                "5" => "5m",
                "15" => "15m",
                "30" => "30m",
                "60" => "1h",
                "120" => "2h",
                "240" => "4h",
                "360" => "6h",
                "480" => "8h",
                "720" => "12h",
                "D" or "1D" => "1d",
                "3D" => "3d",
                "W" or "1W" => "1w",
                "M" or "1M" => "1M",
                _ => resolution
            };
        }

        /// <summary>
        /// Capitalizes first letter of string (normalize from exchange API)
        /// </summary>
        private static string CapitalizeFirst(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            // The rest of the string is lowercased. Example: TAKE_PROFIT_MARKET becomes
            // Take_profit_market, which is why type comparisons elsewhere ignore case.
            return char.ToUpperInvariant(input[0]) + input.Substring(1).ToLowerInvariant();
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            // Dispose is idempotent through _disposed. The flag is set only at the end, so
            // concurrent calls are not excluded.
            if (_disposed) return;

            // Stop timers first
            _listenKeyRefreshTimer?.Dispose();
            // The timer is stopped and the token cancelled before waiting, so loops exit instead
            // of reconnecting during teardown.
            _wsCancellation?.Cancel();

            // Wait for background tasks to complete (with timeout)
            Task[] tasksToWait;
            lock (_taskLock)
            {
                tasksToWait = _backgroundTasks.ToArray();
                _backgroundTasks.Clear();
            }

            // Wait for monitor task with timeout
            var monitorTask = _webSocketMonitorTask;
            var ws = _webSocket;
            var marketWs = _marketDataWebSocket;
            var http = _http;
            var listenKey = _listenKey;

            // Run cleanup in background and wait briefly for it
            var cleanupTask = Task.Run(() =>
            {
                try
                {
                    // Wait for monitor task with timeout
                    if (monitorTask != null)
                    {
                        try
                        {
                            // The monitor can be sleeping in Task.Delay. Cancellation above ends
                            // that delay, so this wait normally returns quickly.
                            monitorTask.Wait(TimeSpan.FromSeconds(5));
                        }
                        catch { }
                    }

                    // Close WebSocket connections gracefully
                    if (ws != null && ws.State == WebSocketState.Open)
                    {
                        try
                        {
                            ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Disposing", CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
                        }
                        catch { }
                    }

                    if (marketWs != null && marketWs.State == WebSocketState.Open)
                    {
                        try
                        {
                            marketWs.CloseAsync(WebSocketCloseStatus.NormalClosure, "Disposing", CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
                        }
                        catch { }
                    }

                    // Wait for background tasks to complete
                    if (tasksToWait.Length > 0)
                    {
                        try
                        {
                            Task.WaitAll(tasksToWait, TimeSpan.FromSeconds(10));
                        }
                        catch { }
                    }

                    // Attempt to close listen key
                    if (!string.IsNullOrEmpty(listenKey))
                    {
                        try
                        {
                            var endpoint = "/fapi/v1/listenKey";
                            // The listen key is deleted last so that the stream is already closed.
                            // This request still needs _http, which may be disposed once the
                            // 2-second wait below expires.
                            var request = CreateAuthenticatedRequest(HttpMethod.Delete, endpoint);
                            http.SendAsync(request).Wait(TimeSpan.FromSeconds(5));
                        }
                        catch { }
                    }
                }
                catch { }
            });

            try
            {
                // The caller is blocked for at most 2 seconds, and the inner waits of up to 30
                // seconds continue in the background.
                cleanupTask.Wait(TimeSpan.FromSeconds(2));
            }
            catch { }

            // Dispose resources after a short wait for cleanup
            _wsCancellation?.Dispose();
            _webSocket?.Dispose();
            _marketDataWebSocket?.Dispose();
            _http?.Dispose();

            _disposed = true;
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Aster Response Models

        /// <summary>
        /// This is the exchangeInfo response. Only symbols is read.
        /// </summary>
        private class AsterExchangeInfo
        {
            [JsonPropertyName("symbols")]
            public List<AsterSymbolDetail>? Symbols { get; set; }
        }

        private class AsterSymbolDetail
        {
            [JsonPropertyName("symbol")]
            public string Symbol { get; set; } = string.Empty;

            [JsonPropertyName("contractType")]
            public string? ContractType { get; set; }

            [JsonPropertyName("status")]
            public string? Status { get; set; }

            [JsonPropertyName("quantityPrecision")]
            public int QuantityPrecision { get; set; }

            [JsonPropertyName("pricePrecision")]
            public int PricePrecision { get; set; }

            [JsonPropertyName("filters")]
            public List<AsterFilter>? Filters { get; set; }
        }

        private class AsterFilter
        {
            [JsonPropertyName("tickSize")]
            public decimal TickSize { get; set; }

            [JsonPropertyName("minPrice")]
            public decimal MinPrice { get; set; }

            [JsonPropertyName("maxPrice")]
            public decimal MaxPrice { get; set; }

            [JsonPropertyName("minQty")]
            public decimal MinQty { get; set; }

            [JsonPropertyName("maxQty")]
            public decimal MaxQty { get; set; }

            [JsonPropertyName("stepSize")]
            public decimal StepSize { get; set; }

            [JsonPropertyName("filterType")]
            public string FilterType { get; set; } = string.Empty;
        }

        /// <summary>
        /// Per-symbol rounding data is cached by LoadSymbolsAsync and read by every order path.
        /// </summary>
        private class AsterSymbolInfo
        {
            public string Symbol { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
            public decimal TickSize { get; set; }
            public int QuantityPrecision { get; set; }
        }

        /// <summary>
        /// Numeric fields arrive as strings and are parsed on demand, with 0 meaning absent for
        /// prices.
        /// </summary>
        private class AsterOrder
        {
            [JsonPropertyName("orderId")]
            public long OrderId { get; set; }

            [JsonPropertyName("symbol")]
            public string Symbol { get; set; } = string.Empty;

            [JsonPropertyName("status")]
            public string Status { get; set; } = string.Empty;

            [JsonPropertyName("clientOrderId")]
            public string ClientOrderId { get; set; } = string.Empty;

            [JsonPropertyName("side")]
            public string Side { get; set; } = string.Empty;

            [JsonPropertyName("type")]
            public string Type { get; set; } = string.Empty;

            [JsonPropertyName("origQty")]
            public string OrigQtyString { get; set; } = "0";

            [JsonIgnore]
            public decimal OrigQty => ParseDecimalRequired(OrigQtyString);

            [JsonPropertyName("executedQty")]
            public string ExecutedQtyString { get; set; } = "0";

            [JsonPropertyName("price")]
            public string PriceString { get; set; } = "0";

            [JsonIgnore]
            public decimal? Price => ParseDecimalOptional(PriceString);

            [JsonPropertyName("avgPrice")]
            public string AvgPriceString { get; set; } = "0";

            [JsonPropertyName("cumQuote")]
            public string CumQuoteString { get; set; } = "0";

            [JsonPropertyName("stopPrice")]
            public string StopPriceString { get; set; } = "0";

            [JsonIgnore]
            public decimal? StopPrice => ParseDecimalOptional(StopPriceString);

            [JsonPropertyName("positionSide")]
            public string PositionSide { get; set; } = string.Empty;

            [JsonPropertyName("workingType")]
            public string WorkingType { get; set; } = string.Empty;

            [JsonPropertyName("origType")]
            public string OrigType { get; set; } = string.Empty;

            [JsonPropertyName("timeInForce")]
            public string TimeInForce { get; set; } = string.Empty;

            [JsonPropertyName("reduceOnly")]
            public bool ReduceOnly { get; set; }

            [JsonPropertyName("closePosition")]
            public bool ClosePosition { get; set; }

            [JsonPropertyName("activatePrice")]
            public string? ActivatePriceString { get; set; }

            [JsonPropertyName("priceRate")]
            public string? PriceRateString { get; set; }

            [JsonIgnore]
            public decimal? ActivatePrice => ParseDecimalOptional(ActivatePriceString);

            [JsonPropertyName("priceProtect")]
            public bool PriceProtect { get; set; }

            [JsonPropertyName("time")]
            public long Time { get; set; }

            [JsonPropertyName("updateTime")]
            public long UpdateTime { get; set; }

            private static decimal ParseDecimalRequired(string value)
            {
                if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
                    return result;
                return 0m;
            }

            private static decimal? ParseDecimalOptional(string? value)
            {
                // A zero or empty price is treated as absent so that the ?? fallback chain in
                // GetOpenOrdersAsync moves on to the next price field. Negative values also become
                // null.
                if (string.IsNullOrWhiteSpace(value) || value == "0" || value == "0.0" || value == "0.00")
                    return null;
                if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
                    return result > 0 ? result : null;
                return null;
            }
        }

        private class AsterPosition
        {
            [JsonPropertyName("symbol")]
            public string Symbol { get; set; } = string.Empty;

            /// <summary>
            /// positionAmt is signed, with negative values for short. It is read through
            /// AllowReadingFromString.
            /// </summary>
            [JsonPropertyName("positionAmt")]
            public decimal PositionAmt { get; set; }

            /// <summary>
            /// Entry and mark prices are kept as strings and parsed with decimal.Parse, so a
            /// malformed value throws and empties the position list.
            /// </summary>
            [JsonPropertyName("entryPrice")]
            public string EntryPrice { get; set; } = "0";

            [JsonPropertyName("markPrice")]
            public string MarkPrice { get; set; } = "0";

            [JsonPropertyName("unRealizedProfit")]
            public decimal UnRealizedProfit { get; set; }

            [JsonPropertyName("positionSide")]
            public string PositionSide { get; set; } = string.Empty;
        }

        private class AsterBalance
        {
            [JsonPropertyName("asset")]
            public string Asset { get; set; } = string.Empty;

            [JsonPropertyName("balance")]
            public decimal Balance { get; set; }

            [JsonPropertyName("availableBalance")]
            public decimal AvailableBalance { get; set; }
        }

        /// <summary>
        /// Response model for Aster income account history endpoint (/fapi/v1/income)
        /// </summary>
        private class AsterIncome
        {
            [JsonPropertyName("symbol")]
            public string Symbol { get; set; } = string.Empty;

            [JsonPropertyName("incomeType")]
            public string IncomeType { get; set; } = string.Empty;

            [JsonPropertyName("income")]
            public string Income { get; set; } = "0";

            [JsonPropertyName("asset")]
            public string Asset { get; set; } = string.Empty;

            [JsonPropertyName("time")]
            public long Time { get; set; }

            [JsonPropertyName("tranId")]
            public long TranId { get; set; }

            [JsonPropertyName("tradeId")]
            public string TradeId { get; set; } = string.Empty;

            [JsonPropertyName("info")]
            public string Info { get; set; } = string.Empty;
        }

        /// <summary>
        /// Response model for Aster account trade endpoint (/fapi/v1/userTrades)
        /// </summary>
        private class AsterUserTrade
        {
            /// <summary>
            /// Fields of /fapi/v1/userTrades. Price, qty, commission and realizedPnl may arrive as
            /// strings and are read as decimals.
            /// </summary>
            [JsonPropertyName("buyer")]
            public bool Buyer { get; set; }

            [JsonPropertyName("commission")]
            public decimal Commission { get; set; }

            [JsonPropertyName("commissionAsset")]
            public string CommissionAsset { get; set; } = string.Empty;

            [JsonPropertyName("id")]
            public long Id { get; set; }

            [JsonPropertyName("maker")]
            public bool Maker { get; set; }

            [JsonPropertyName("orderId")]
            public long OrderId { get; set; }

            [JsonPropertyName("price")]
            public decimal Price { get; set; }

            [JsonPropertyName("qty")]
            public decimal Qty { get; set; }

            [JsonPropertyName("quoteQty")]
            public decimal QuoteQty { get; set; }

            [JsonPropertyName("realizedPnl")]
            public decimal RealizedPnl { get; set; }

            [JsonPropertyName("side")]
            public string Side { get; set; } = string.Empty;

            [JsonPropertyName("positionSide")]
            public string PositionSide { get; set; } = string.Empty;

            [JsonPropertyName("symbol")]
            public string Symbol { get; set; } = string.Empty;

            [JsonPropertyName("time")]
            public long Time { get; set; }
        }

        #endregion
    }
}
