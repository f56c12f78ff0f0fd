// Stand-in for the Bitfinex.Net client library (not served here): only the members this program calls,
// answering from the local exchange account book (under "bitfinex").
using Bitfinex.Net.Enums;
using Bitfinex.Net.Objects.Models;
using Bitfinex.Net.Objects.Options;
using CryptoExchange.Net.CommonObjects;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Testing;

namespace Bitfinex.Net
{
    public sealed class BitfinexEnvironment
    {
        BitfinexEnvironment() { }
        public static BitfinexEnvironment Live { get; } = new();
    }
}

namespace Bitfinex.Net.Enums
{
    public enum OrderType
    {
        Limit, Market, Stop, StopLimit, TrailingStop, FillOrKill, ImmediateOrCancel,
        ExchangeLimit, ExchangeMarket, ExchangeStop, ExchangeStopLimit, ExchangeTrailingStop,
    }

    public enum WalletType { Margin, Exchange, Funding }
}

namespace Bitfinex.Net.Objects.Options
{
    public class BitfinexRestOptions : CryptoExchange.Net.Objects.Options.RestClientOptions<BitfinexEnvironment>
    {
        public BitfinexRestOptions() { Environment = BitfinexEnvironment.Live; }
    }
}

namespace Bitfinex.Net.Objects.Models
{
    public class BitfinexTicker
    {
        public string Symbol { get; set; }
        public decimal LastPrice { get; set; }
    }

    public class BitfinexFundingTicker { public decimal FlashReturnRate { get; set; } }
    public class BitfinexWallet { public WalletType Type { get; set; } }

    /// <summary>An order; a negative quantity is a sell.</summary>
    public class BitfinexOrder
    {
        public string Symbol { get; set; }
        public OrderType Type { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>An active margin position; a negative quantity is a short.</summary>
    public class BitfinexPosition
    {
        public string Symbol { get; set; }
        public decimal Quantity { get; set; }
        public decimal BasePrice { get; set; }
        public decimal ProfitLoss { get; set; }
        public decimal ProfitLossPercentage { get; set; }
        public decimal LiquidationPrice { get; set; }
        public decimal MarginFunding { get; set; }
        public string MarginFundingType { get; set; }
        public decimal Leverage { get; set; }
        public DateTime? CreateTime { get; set; }
        public decimal? Collateral { get; set; }
        public decimal? MinCollateral { get; set; }
    }

    /// <summary>One fill; a negative quantity is a sell, and the fee is negative when paid.</summary>
    public class BitfinexTradeDetail
    {
        public long OrderId { get; set; }
        public string Symbol { get; set; }
        public DateTime Timestamp { get; set; }
        public OrderType OrderType { get; set; }
        public decimal? OrderPrice { get; set; }
        public decimal Quantity { get; set; }
        public decimal Fee { get; set; }
    }

    public class BitfinexPositionHistory
    {
        public string Symbol { get; set; }
        public decimal Quantity { get; set; }
        public decimal BasePrice { get; set; }
        public decimal? ProfitLoss { get; set; }
        public decimal MarginFunding { get; set; }
        public DateTime? UpdateTime { get; set; }
    }

    public class BitfinexMarginBase { public BitfinexMarginBaseInfo Data { get; set; } }

    public class BitfinexMarginBaseInfo
    {
        public decimal MarginBalance { get; set; }
        public decimal MarginNet { get; set; }
    }

    public class BitfinexMarginSymbol { public BitfinexMarginSymbolInfo Data { get; set; } }
    public class BitfinexMarginSymbolInfo { public decimal TradeableBalance { get; set; } }

    public class BitfinexSummary { public BitfinexSummaryFees Fees { get; set; } }

    public class BitfinexSummaryFees
    {
        public BitfinexMakerFees MakerFees { get; set; }
        public BitfinexTakerFees TakerFees { get; set; }
    }

    public class BitfinexMakerFees { public decimal MakerFee { get; set; } }
    public class BitfinexTakerFees { public decimal TakerFeeCrypto { get; set; } }

    /// <summary>A deposit (positive quantity) or withdrawal (negative quantity).</summary>
    public class BitfinexMovement
    {
        public string Asset { get; set; }
        public string AssetName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime UpdateTime { get; set; }
        public string Status { get; set; }
        public decimal Quantity { get; set; }
        public decimal Fee { get; set; }
        public string Address { get; set; }
        public string TransactionId { get; set; }
    }
}

namespace Bitfinex.Net.Clients
{
    public class BitfinexRestClient : IDisposable
    {
        public BitfinexRestClient(Action<BitfinexRestOptions> optionsDelegate)
        {
            var options = new BitfinexRestOptions();
            optionsDelegate(options);
            SpotApi = new BitfinexSpotApi(options);
        }

        public BitfinexSpotApi SpotApi { get; }
        /// <summary>
        /// This Dispose does nothing, while the Bitfinex.Net client releases its HTTP resources.
        /// </summary>
        public void Dispose() { }
    }

    public class BitfinexSpotApi
    {
        internal BitfinexSpotApi(BitfinexRestOptions o) { Account = new(o); ExchangeData = new(o); Trading = new(o); CommonSpotClient = new(o); }
        public BitfinexSpotAccount Account { get; }
        public BitfinexSpotExchangeData ExchangeData { get; }
        public BitfinexSpotTrading Trading { get; }
        public BitfinexCommonSpotClient CommonSpotClient { get; }
    }

    /// <summary>
    /// Every call in this stub ignores its cancellation token and answers synchronously from the
    /// book, while Bitfinex.Net sends an HTTP request that the token can cancel.
    /// </summary>
    public class BitfinexSpotExchangeData
    {
        readonly BitfinexRestOptions o;
        internal BitfinexSpotExchangeData(BitfinexRestOptions o) => this.o = o;

        public Task<WebCallResult<IEnumerable<BitfinexTicker>>> GetTickersAsync(CancellationToken ct = default) =>
            ExchangeBook.Answer<IEnumerable<BitfinexTicker>>(o.OutputOriginalData, b => b.Bitfinex.Tickers.ToList());

        public Task<WebCallResult<BitfinexFundingTicker>> GetFundingTickerAsync(string symbol, CancellationToken ct = default) =>
            ExchangeBook.Answer(o.OutputOriginalData, b => b.Bitfinex.FundingTickers.TryGetValue(symbol, out var t) ? t : throw new BookFault(10020, "symbol: invalid"));
    }

    public class BitfinexCommonSpotClient
    {
        readonly BitfinexRestOptions o;
        internal BitfinexCommonSpotClient(BitfinexRestOptions o) => this.o = o;

        /// <summary>
        /// Every order of the account is returned, and only Symbol and SourceObject are set; the
        /// Bitfinex.Net common order also carries the id, price, quantity, status and other fields
        /// the exchange reports.
        /// </summary>
        public Task<WebCallResult<IEnumerable<Order>>> GetOpenOrdersAsync(CancellationToken ct = default) =>
            BitfinexServer.Private<IEnumerable<Order>>(o, (a, _) => a.Orders.Select(x => new Order { Symbol = x.Symbol, SourceObject = x }).ToList());

        public Task<WebCallResult<IEnumerable<Balance>>> GetBalancesAsync(CancellationToken ct = default) =>
            BitfinexServer.Private<IEnumerable<Balance>>(o, (a, _) => a.Wallets
                .Select(w => new Balance { Asset = w.Asset, Total = w.Total, SourceObject = new BitfinexWallet { Type = w.Type } }).ToList());
    }

    public class BitfinexSpotTrading
    {
        readonly BitfinexRestOptions o;
        internal BitfinexSpotTrading(BitfinexRestOptions o) => this.o = o;

        /// <summary>Profit and loss are marked to the book's last price of the position's pair.</summary>
        public Task<WebCallResult<IEnumerable<BitfinexPosition>>> GetPositionsAsync(CancellationToken ct = default) =>
            BitfinexServer.Private<IEnumerable<BitfinexPosition>>(o, (a, b) => a.Positions.Select(p =>
            {
                var last = b.Tickers.FirstOrDefault(t => t.Symbol == p.Symbol)?.LastPrice;
                if (last.HasValue && p.BasePrice != 0)
                {
                    // With BasePrice 100, last price 110 and Quantity -2 (a short), ProfitLoss is
                    // (110 - 100) * -2 = -20 and the percentage is 10 / 100 * 100 * -1 = -10.
                    p.ProfitLoss = (last.Value - p.BasePrice) * p.Quantity;
                    p.ProfitLossPercentage = Math.Round((last.Value - p.BasePrice) / p.BasePrice * 100m * Math.Sign(p.Quantity), 4);
                }
                return p;
            }).ToList());

        /// <summary>Fills in the time window, newest first, at most <paramref name="limit"/>.</summary>
        public Task<WebCallResult<IEnumerable<BitfinexTradeDetail>>> GetUserTradesAsync(string? symbol = null, DateTime? startTime = null,
            DateTime? endTime = null, int? limit = null, CancellationToken ct = default) =>
            BitfinexServer.Private<IEnumerable<BitfinexTradeDetail>>(o, (a, _) => a.Trades
                .Where(t => (symbol == null || t.Symbol == symbol) && ExchangeBook.InRange(t.Timestamp, startTime, endTime))
                .OrderByDescending(t => t.Timestamp).Take(limit ?? 25).ToList());

        /// <summary>Closed positions last updated in the time window, newest first, at most <paramref name="limit"/>.</summary>
        public Task<WebCallResult<IEnumerable<BitfinexPositionHistory>>> GetPositionHistoryAsync(DateTime? startTime = null,
            DateTime? endTime = null, int? limit = null, CancellationToken ct = default) =>
            BitfinexServer.Private<IEnumerable<BitfinexPositionHistory>>(o, (a, _) => a.ClosedPositions
                .Where(p => ExchangeBook.InRange(p.UpdateTime, startTime, endTime))
                .OrderByDescending(p => p.UpdateTime).Take(limit ?? 50).ToList());
    }

    public class BitfinexSpotAccount
    {
        readonly BitfinexRestOptions o;
        internal BitfinexSpotAccount(BitfinexRestOptions o) => this.o = o;

        /// <summary>The raw answer is the exchange's array ["base", [userPl, userSwaps, marginBalance, marginNet, marginMin]].</summary>
        public Task<WebCallResult<BitfinexMarginBase>> GetBaseMarginInfoAsync(CancellationToken ct = default)
        {
            BitfinexMarginEntry m = null;
            return BitfinexServer.Private(o, (a, _) =>
            {
                m = a.Margin;
                return new BitfinexMarginBase { Data = new BitfinexMarginBaseInfo { MarginBalance = m.MarginBalance, MarginNet = m.MarginNet } };
            }, _ => new object[] { "base", new[] { m.UserPl, m.UserSwaps, m.MarginBalance, m.MarginNet, m.MarginMin } });
        }

        public Task<WebCallResult<BitfinexMarginSymbol>> GetSymbolMarginInfoAsync(string symbol, CancellationToken ct = default) =>
            BitfinexServer.Private(o, (a, _) => a.TradeableBalances.TryGetValue(symbol, out var tradeable)
                ? new BitfinexMarginSymbol { Data = new BitfinexMarginSymbolInfo { TradeableBalance = tradeable } }
                : throw new BookFault(10020, "symbol: invalid"));

        public Task<WebCallResult<BitfinexSummary>> Get30DaySummaryAndFeesAsync(CancellationToken ct = default) =>
            BitfinexServer.Private(o, (a, _) => new BitfinexSummary
            {
                Fees = new BitfinexSummaryFees
                {
                    MakerFees = new BitfinexMakerFees { MakerFee = a.Fees.MakerFee },
                    TakerFees = new BitfinexTakerFees { TakerFeeCrypto = a.Fees.TakerFeeCrypto },
                },
            });

        public Task<WebCallResult<IEnumerable<BitfinexMovement>>> GetMovementsAsync(CancellationToken ct = default) =>
            BitfinexServer.Private<IEnumerable<BitfinexMovement>>(o, (a, _) => a.Movements.OrderByDescending(m => m.StartTime).ToList());
    }

    static class BitfinexServer
    {
        internal static Task<WebCallResult<T>> Private<T>(BitfinexRestOptions o, Func<BitfinexBookAccount, BitfinexBook, T> answer, Func<T, object>? raw = null) =>
            ExchangeBook.Answer(o.OutputOriginalData, b => answer(ExchangeBook.Account(b.Bitfinex.Accounts, o.ApiCredentials, 10100,
                "apikey: invalid", "apikey: digest invalid"), b.Bitfinex), raw);
    }
}

namespace CryptoExchange.Net.Testing
{
    internal sealed class BitfinexBook
    {
        public List<BitfinexTicker> Tickers { get; set; } = new();
        public Dictionary<string, BitfinexFundingTicker> FundingTickers { get; set; } = new();
        public Dictionary<string, BitfinexBookAccount> Accounts { get; set; } = new();
    }

    internal sealed class BitfinexBookAccount : BookAccount
    {
        public List<BitfinexWalletEntry> Wallets { get; set; } = new();
        public List<BitfinexOrder> Orders { get; set; } = new();
        public List<BitfinexPosition> Positions { get; set; } = new();
        public List<BitfinexTradeDetail> Trades { get; set; } = new();
        public List<BitfinexPositionHistory> ClosedPositions { get; set; } = new();
        public List<BitfinexMovement> Movements { get; set; } = new();
        public BitfinexMarginEntry Margin { get; set; } = new();
        public BitfinexFeesEntry Fees { get; set; } = new();
        public Dictionary<string, decimal> TradeableBalances { get; set; } = new();
    }

    internal sealed class BitfinexWalletEntry
    {
        public WalletType Type { get; set; }
        public string Asset { get; set; }
        public decimal Total { get; set; }
    }

    internal sealed class BitfinexMarginEntry
    {
        public decimal UserPl { get; set; }
        public decimal UserSwaps { get; set; }
        public decimal MarginBalance { get; set; }
        public decimal MarginNet { get; set; }
        public decimal MarginMin { get; set; }
    }

    internal sealed class BitfinexFeesEntry
    {
        public decimal MakerFee { get; set; }
        public decimal TakerFeeCrypto { get; set; }
    }
}
