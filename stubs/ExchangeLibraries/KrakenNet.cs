// Stand-in for the Kraken.Net client library (not served here): only the members this program calls,
// answering from the local exchange account book (spot under "kraken", futures under "krakenFutures").
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;
using CryptoExchange.Net.Testing;
using Kraken.Net.Enums;
using Kraken.Net.Objects.Models;
using Kraken.Net.Objects.Models.Futures;
using Kraken.Net.Objects.Models.Socket.Futures;
using Kraken.Net.Objects.Options;

namespace Kraken.Net
{
    public sealed class KrakenEnvironment
    {
        KrakenEnvironment() { }
        public static KrakenEnvironment Live { get; } = new();
    }
}

namespace Kraken.Net.Enums
{
    public enum OrderSide { Buy, Sell }
    public enum LedgerEntryType { Withdrawal, Deposit, Trade }
    public enum FuturesOrderType { Limit, Market }
    public enum PositionSide { Long, Short }
}

namespace Kraken.Net.Objects.Options
{
    public class KrakenRestOptions : CryptoExchange.Net.Objects.Options.RestClientOptions<KrakenEnvironment>
    {
        public KrakenRestOptions() { Environment = KrakenEnvironment.Live; }
    }

    public class KrakenSocketOptions : CryptoExchange.Net.Objects.Options.ClientOptions<KrakenEnvironment>
    {
        public KrakenSocketOptions() { Environment = KrakenEnvironment.Live; }
    }
}

namespace Kraken.Net.Objects.Models
{
    public class KrakenAssetInfo { public string AlternateName { get; set; } }
    public class KrakenRestTicker { public decimal OpenPrice { get; set; } }

    public class KrakenOrder
    {
        public decimal Quantity { get; set; }
        public KrakenOrderInfo OrderDetails { get; set; }
    }

    public class KrakenOrderInfo
    {
        public string Symbol { get; set; }
        public OrderSide Side { get; set; }
        public string Type { get; set; }
        public decimal Price { get; set; }
    }

    public class KrakenOpenOrdersPage { public Dictionary<string, KrakenOrder> Open { get; set; } }

    public class KrakenUserTrade
    {
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public IEnumerable<string> Trades { get; set; } = [];
        public string Symbol { get; set; }
        public DateTime Timestamp { get; set; }
        public string Type { get; set; }
        public OrderSide Side { get; set; }
        public decimal Fee { get; set; }
    }

    public class KrakenUserTradesPage { public Dictionary<string, KrakenUserTrade> Trades { get; set; } }

    public class KrakenLedgerEntry
    {
        public string Asset { get; set; }
        public LedgerEntryType Type { get; set; }
        public decimal Quantity { get; set; }
        public decimal Fee { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class KrakenLedgerPage { public Dictionary<string, KrakenLedgerEntry> Ledger { get; set; } }
}

namespace Kraken.Net.Objects.Models.Futures
{
    public class KrakenFuturesSymbol
    {
        public string Symbol { get; set; }
        public decimal? TickSize { get; set; }
        public decimal? ContractValueTradePrecision { get; set; }
    }

    public class KrakenFuturesOrder
    {
        public string OrderId { get; set; }
        public string Symbol { get; set; }
        public OrderSide Side { get; set; }
        public FuturesOrderType Type { get; set; }
        public decimal Quantity { get; set; }
        public decimal? Price { get; set; }
        public bool ReduceOnly { get; set; }
    }

    /// <summary>An open position. Size is signed here: negative for a short.</summary>
    public class KrakenFuturesPosition
    {
        public string Symbol { get; set; }
        public PositionSide Side { get; set; }
        public decimal Size { get; set; }
        public decimal Price { get; set; }
        public decimal MarkPrice { get; set; }
        public decimal UnrealizedPnl { get; set; }
    }

    public class KrakenFuturesBalances { public KrakenFuturesMarginAccount MultiCollateralMarginAccount { get; set; } }
    public class KrakenFuturesMarginAccount { public Dictionary<string, KrakenFuturesCurrency> Currencies { get; set; } }

    public class KrakenFuturesCurrency
    {
        public decimal Quantity { get; set; }
        public decimal Value { get; set; }
    }
}

namespace Kraken.Net.Objects.Models.Socket.Futures
{
    public class KrakenFuturesOpenPositionUpdate { public IEnumerable<KrakenFuturesPositionUpdate> Positions { get; set; } }
    public class KrakenFuturesPositionUpdate { public string Symbol { get; set; } }
    public class KrakenFuturesBalancesUpdate { }
}

namespace Kraken.Net.Clients
{
    public class KrakenRestClient : IDisposable
    {
        public KrakenRestClient(Action<KrakenRestOptions> optionsDelegate)
        {
            var options = new KrakenRestOptions();
            optionsDelegate(options);
            SpotApi = new KrakenSpotApi(options);
            FuturesApi = new KrakenFuturesApi(options);
        }

        public KrakenSpotApi SpotApi { get; }
        public KrakenFuturesApi FuturesApi { get; }
        public void Dispose() { }
    }

    public class KrakenSpotApi
    {
        internal KrakenSpotApi(KrakenRestOptions o) { Account = new(o); ExchangeData = new(o); Trading = new(o); }
        public KrakenSpotAccount Account { get; }
        public KrakenSpotExchangeData ExchangeData { get; }
        public KrakenSpotTrading Trading { get; }
    }

    public class KrakenFuturesApi
    {
        internal KrakenFuturesApi(KrakenRestOptions o) { Account = new(o); ExchangeData = new(o); Trading = new(o); }
        public KrakenFuturesAccount Account { get; }
        public KrakenFuturesExchangeData ExchangeData { get; }
        public KrakenFuturesTrading Trading { get; }
    }

    public class KrakenSpotAccount
    {
        readonly KrakenRestOptions o;
        internal KrakenSpotAccount(KrakenRestOptions o) => this.o = o;

        public Task<WebCallResult<Dictionary<string, decimal>>> GetBalancesAsync(CancellationToken ct = default) =>
            KrakenServer.Spot(o, a => new Dictionary<string, decimal>(a.Balances));

        /// <summary>
        /// Every matching entry comes back at once, where Kraken returns at most 50 ledger entries
        /// per call.
        /// </summary>
        public Task<WebCallResult<KrakenLedgerPage>> GetLedgerInfoAsync(IEnumerable<LedgerEntryType>? ledgerEntryTypes = null, CancellationToken ct = default) =>
            KrakenServer.Spot(o, a => new KrakenLedgerPage
            {
                Ledger = a.Ledger.Where(e => ledgerEntryTypes == null || ledgerEntryTypes.Contains(e.Value.Type)).ToDictionary(e => e.Key, e => e.Value),
            });
    }

    public class KrakenSpotExchangeData
    {
        readonly KrakenRestOptions o;
        internal KrakenSpotExchangeData(KrakenRestOptions o) => this.o = o;

        public Task<WebCallResult<Dictionary<string, KrakenAssetInfo>>> GetAssetsAsync(CancellationToken ct = default) =>
            ExchangeBook.Answer(o.OutputOriginalData, b => new Dictionary<string, KrakenAssetInfo>(b.Kraken.Assets));

        /// <summary>The pair may be named by its Kraken name ("XXBTZUSD") or its alternate name ("XBTUSD").</summary>
        public Task<WebCallResult<Dictionary<string, KrakenRestTicker>>> GetTickerAsync(string symbol, CancellationToken ct = default) =>
            ExchangeBook.Answer(o.OutputOriginalData, b =>
            {
                var pair = b.Kraken.Tickers.FirstOrDefault(t => string.Equals(t.Key, symbol, StringComparison.OrdinalIgnoreCase)
                                                             || string.Equals(t.Value.AltName, symbol, StringComparison.OrdinalIgnoreCase));
                if (pair.Value == null) throw new BookFault(null, "EQuery:Unknown asset pair");
                return new Dictionary<string, KrakenRestTicker> { [pair.Key] = new KrakenRestTicker { OpenPrice = pair.Value.OpenPrice } };
            });
    }

    public class KrakenSpotTrading
    {
        readonly KrakenRestOptions o;
        internal KrakenSpotTrading(KrakenRestOptions o) => this.o = o;

        public Task<WebCallResult<KrakenOpenOrdersPage>> GetOpenOrdersAsync(CancellationToken ct = default) =>
            KrakenServer.Spot(o, a => new KrakenOpenOrdersPage { Open = new Dictionary<string, KrakenOrder>(a.OpenOrders) });

        /// <summary>
        /// Every trade in the window comes back at once, where Kraken pages trade history at 50
        /// results per call.
        /// </summary>
        public Task<WebCallResult<KrakenUserTradesPage>> GetUserTradesAsync(DateTime? startTime = null, DateTime? endTime = null, CancellationToken ct = default) =>
            KrakenServer.Spot(o, a => new KrakenUserTradesPage
            {
                Trades = a.Trades.Where(t => ExchangeBook.InRange(t.Value.Timestamp, startTime, endTime)).ToDictionary(t => t.Key, t => t.Value),
            });
    }

    public class KrakenFuturesAccount
    {
        readonly KrakenRestOptions o;
        internal KrakenFuturesAccount(KrakenRestOptions o) => this.o = o;

        public Task<WebCallResult<KrakenFuturesBalances>> GetBalancesAsync(CancellationToken ct = default) =>
            KrakenServer.Futures(o, (a, _) => new KrakenFuturesBalances
            {
                MultiCollateralMarginAccount = new KrakenFuturesMarginAccount { Currencies = new Dictionary<string, KrakenFuturesCurrency>(a.Currencies) },
            });
    }

    public class KrakenFuturesExchangeData
    {
        readonly KrakenRestOptions o;
        internal KrakenFuturesExchangeData(KrakenRestOptions o) => this.o = o;

        public Task<WebCallResult<IEnumerable<KrakenFuturesSymbol>>> GetSymbolsAsync(CancellationToken ct = default) =>
            ExchangeBook.Answer<IEnumerable<KrakenFuturesSymbol>>(o.OutputOriginalData, b => b.KrakenFutures.Symbols.ToList());
    }

    public class KrakenFuturesTrading
    {
        readonly KrakenRestOptions o;
        internal KrakenFuturesTrading(KrakenRestOptions o) => this.o = o;

        public Task<WebCallResult<IEnumerable<KrakenFuturesOrder>>> GetOpenOrdersAsync(CancellationToken ct = default) =>
            KrakenServer.Futures<IEnumerable<KrakenFuturesOrder>>(o, (a, _) => a.OpenOrders.ToList());

        public Task<WebCallResult<KrakenFuturesOrder>> CancelOrderAsync(string? orderId = null, CancellationToken ct = default) =>
            KrakenServer.Futures(o, (a, _) =>
            {
                var order = a.OpenOrders.FirstOrDefault(x => x.OrderId == orderId) ?? throw new BookFault(null, "notFound: no open order " + orderId);
                a.OpenOrders.Remove(order);
                return order;
            });

        /// <summary>Positions with their mark price from the book and the unrealized profit at that mark.</summary>
        public Task<WebCallResult<IEnumerable<KrakenFuturesPosition>>> GetOpenPositionsAsync(CancellationToken ct = default) =>
            KrakenServer.Futures<IEnumerable<KrakenFuturesPosition>>(o, (a, f) => a.Positions.Select(p =>
            {
                var size = p.Side == PositionSide.Short ? -Math.Abs(p.Size) : Math.Abs(p.Size);
                var mark = f.MarkPrices.TryGetValue(p.Symbol, out var m) ? m : p.Price;
                return new KrakenFuturesPosition { Symbol = p.Symbol, Side = p.Side, Size = size, Price = p.Price, MarkPrice = mark, UnrealizedPnl = (mark - p.Price) * size };
            }).ToList());

        /// <summary>A limit order rests in the open orders; a market order fills at once at the mark price into the position.</summary>
        public Task<WebCallResult<KrakenFuturesOrder>> PlaceOrderAsync(string symbol, OrderSide side, FuturesOrderType type, decimal quantity,
            decimal? price = null, bool reduceOnly = false, CancellationToken ct = default) =>
            KrakenServer.Futures(o, (a, f) =>
            {
                if (f.Symbols.All(s => s.Symbol != symbol)) throw new BookFault(null, "invalidArgument: unknown symbol " + symbol);
                if (quantity <= 0) throw new BookFault(null, "invalidArgument: size must be positive");
                if (type == FuturesOrderType.Limit && (price ?? 0) <= 0) throw new BookFault(null, "invalidArgument: limitPrice required");
                var order = new KrakenFuturesOrder { OrderId = Guid.NewGuid().ToString(), Symbol = symbol, Side = side, Type = type, Quantity = quantity, Price = price, ReduceOnly = reduceOnly };
                // In this stub a limit order never fills, even at a price that crosses the mark.
                // On Kraken it can fill at once.
                if (type == FuturesOrderType.Limit) { a.OpenOrders.Add(order); return order; }
                // A market order fills in full at the book's mark price with no fee, rather than
                // against an order book as on Kraken.
                var mark = f.MarkPrices.TryGetValue(symbol, out var m) ? m : throw new BookFault(null, "marketSuspended: no mark price for " + symbol);
                var position = a.Positions.FirstOrDefault(p => p.Symbol == symbol);
                var held = position == null ? 0 : (position.Side == PositionSide.Short ? -Math.Abs(position.Size) : Math.Abs(position.Size));
                var delta = side == OrderSide.Buy ? quantity : -quantity;
                if (reduceOnly && (held == 0 || Math.Sign(delta) == Math.Sign(held))) throw new BookFault(null, "wouldNotReducePosition");
                var after = reduceOnly && Math.Abs(delta) > Math.Abs(held) ? 0 : held + delta;
                if (position != null) a.Positions.Remove(position);
                if (after != 0)
                {
                    var entry = position != null && Math.Sign(after) == Math.Sign(held) ? (Math.Abs(after) > Math.Abs(held) ? (position.Price * Math.Abs(held) + mark * quantity) / Math.Abs(after) : position.Price) : mark;
                    a.Positions.Add(new KrakenFuturesPosition { Symbol = symbol, Side = after > 0 ? PositionSide.Long : PositionSide.Short, Size = Math.Abs(after), Price = entry });
                }
                order.Price = mark;
                return order;
            });
    }

    public class KrakenSocketClient : IDisposable
    {
        public KrakenSocketClient(Action<KrakenSocketOptions> optionsDelegate)
        {
            var options = new KrakenSocketOptions();
            optionsDelegate(options);
            FuturesApi = new KrakenSocketFuturesApi(options);
        }

        public KrakenSocketFuturesApi FuturesApi { get; }
        public void Dispose() { }
    }

    /// <summary>Subscriptions are accepted for a known futures key, but no update is ever pushed.</summary>
    public class KrakenSocketFuturesApi
    {
        readonly KrakenRestOptions o;
        internal KrakenSocketFuturesApi(KrakenSocketOptions options) => o = new KrakenRestOptions { ApiCredentials = options.ApiCredentials };

        public Task<CallResult> SubscribeToOpenPositionUpdatesAsync(Action<DataEvent<KrakenFuturesOpenPositionUpdate>> handler, CancellationToken ct = default) => Subscribe();

        public Task<CallResult> SubscribeToOpenOrdersUpdatesAsync(bool verbose, Action<DataEvent<IEnumerable<KrakenFuturesOrder>>> snapshotHandler,
            Action<DataEvent<KrakenFuturesOrder>> updateHandler, CancellationToken ct = default) => Subscribe();

        public Task<CallResult> SubscribeToBalanceUpdatesAsync(Action<DataEvent<KrakenFuturesBalancesUpdate>> handler, CancellationToken ct = default) => Subscribe();

        async Task<CallResult> Subscribe() => new CallResult((await KrakenServer.Futures(o, (_, _) => true)).Error);
    }

    static class KrakenServer
    {
        internal static Task<WebCallResult<T>> Spot<T>(KrakenRestOptions o, Func<KrakenBookAccount, T> answer) =>
            ExchangeBook.Answer(o.OutputOriginalData, b => answer(ExchangeBook.Account(b.Kraken.Accounts, o.ApiCredentials, null, "EAPI:Invalid key", "EAPI:Invalid signature")));

        internal static Task<WebCallResult<T>> Futures<T>(KrakenRestOptions o, Func<KrakenFuturesBookAccount, KrakenFuturesBook, T> answer) =>
            ExchangeBook.Answer(o.OutputOriginalData, b => answer(ExchangeBook.Account(b.KrakenFutures.Accounts, o.ApiCredentials, null,
                "authenticationError: invalid API key", "authenticationError: invalid signature"), b.KrakenFutures));
    }
}

namespace CryptoExchange.Net.Testing
{
    internal sealed class KrakenBook
    {
        public Dictionary<string, KrakenAssetInfo> Assets { get; set; } = new();
        public Dictionary<string, KrakenTickerEntry> Tickers { get; set; } = new();
        public Dictionary<string, KrakenBookAccount> Accounts { get; set; } = new();
    }

    internal sealed class KrakenTickerEntry
    {
        public string AltName { get; set; }
        public decimal OpenPrice { get; set; }
    }

    internal sealed class KrakenBookAccount : BookAccount
    {
        public Dictionary<string, decimal> Balances { get; set; } = new();
        public Dictionary<string, KrakenOrder> OpenOrders { get; set; } = new();
        public Dictionary<string, KrakenUserTrade> Trades { get; set; } = new();
        public Dictionary<string, KrakenLedgerEntry> Ledger { get; set; } = new();
    }

    internal sealed class KrakenFuturesBook
    {
        public List<KrakenFuturesSymbol> Symbols { get; set; } = new();
        public Dictionary<string, decimal> MarkPrices { get; set; } = new();
        public Dictionary<string, KrakenFuturesBookAccount> Accounts { get; set; } = new();
    }

    internal sealed class KrakenFuturesBookAccount : BookAccount
    {
        public Dictionary<string, KrakenFuturesCurrency> Currencies { get; set; } = new();
        public List<KrakenFuturesOrder> OpenOrders { get; set; } = new();
        public List<KrakenFuturesPosition> Positions { get; set; } = new();
    }
}
