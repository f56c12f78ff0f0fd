// Stand-in for the Mexc.Net client library (not served here): only the members this program calls,
// answering from the local exchange account book (under "mexc").
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Testing;
using Mexc.Net.Enums;
using Mexc.Net.Objects.Models.Spot;
using Mexc.Net.Objects.Options;

namespace Mexc.Net
{
    public sealed class MexcEnvironment
    {
        MexcEnvironment() { }
        public static MexcEnvironment Live { get; } = new();
    }
}

namespace Mexc.Net.Enums
{
    public enum OrderStatus { New, PartiallyFilled, Filled }
    public enum OrderSide { Buy, Sell }
}

namespace Mexc.Net.Objects.Options
{
    public class MexcRestOptions : CryptoExchange.Net.Objects.Options.RestClientOptions<MexcEnvironment>
    {
        public MexcRestOptions() { Environment = MexcEnvironment.Live; }
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(20);
    }
}

namespace Mexc.Net.Objects.Models.Spot
{
    public class MexcAccountInfo { public IEnumerable<MexcBalance> Balances { get; set; } }

    public class MexcBalance
    {
        public string Asset { get; set; }
        public decimal Total { get; set; }
    }

    public class MexcPrice
    {
        public string Symbol { get; set; }
        public decimal Price { get; set; }
    }

    public class MexcOrder
    {
        public string OrderId { get; set; }
        public string Symbol { get; set; }
        public OrderSide Side { get; set; }
        public string OrderType { get; set; }
        public OrderStatus Status { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public decimal QuantityFilled { get; set; }
        public DateTime? UpdateTime { get; set; }
    }

    public class MexcUserTrade
    {
        public string OrderId { get; set; }
        public string Symbol { get; set; }
    }
}

namespace Mexc.Net.Clients
{
    public class MexcRestClient : IDisposable
    {
        public MexcRestClient(Action<MexcRestOptions> optionsDelegate)
        {
            var options = new MexcRestOptions();
            optionsDelegate(options);
            SpotApi = new MexcSpotApi(options);
        }

        public MexcSpotApi SpotApi { get; }
        public void Dispose() { }
    }

    public class MexcSpotApi
    {
        internal MexcSpotApi(MexcRestOptions o) { Account = new(o); ExchangeData = new(o); Trading = new(o); }
        public MexcSpotAccount Account { get; }
        public MexcSpotExchangeData ExchangeData { get; }
        public MexcSpotTrading Trading { get; }
    }

    public class MexcSpotAccount
    {
        readonly MexcRestOptions o;
        internal MexcSpotAccount(MexcRestOptions o) => this.o = o;

        public Task<WebCallResult<MexcAccountInfo>> GetAccountInfoAsync(CancellationToken ct = default) =>
            MexcServer.Private(o, (a, _) => new MexcAccountInfo { Balances = a.Balances.ToList() });
    }

    public class MexcSpotExchangeData
    {
        readonly MexcRestOptions o;
        internal MexcSpotExchangeData(MexcRestOptions o) => this.o = o;

        public Task<WebCallResult<IEnumerable<MexcPrice>>> GetPricesAsync(CancellationToken ct = default) =>
            ExchangeBook.Answer<IEnumerable<MexcPrice>>(o.OutputOriginalData, b => b.Mexc.Prices.ToList());
    }

    public class MexcSpotTrading
    {
        /// <summary>The exchange lists only orders of the last 7 days; older ones are reached through the trades.</summary>
        static readonly TimeSpan OrderWindow = TimeSpan.FromDays(7);
        readonly MexcRestOptions o;
        internal MexcSpotTrading(MexcRestOptions o) => this.o = o;

        public Task<WebCallResult<IEnumerable<MexcOrder>>> GetOrdersAsync(string symbol, CancellationToken ct = default) =>
            MexcServer.Private<IEnumerable<MexcOrder>>(o, (a, b) => KnownSymbol(b, symbol, a.Orders
                .Where(x => x.Symbol == symbol && ExchangeBook.InRange(x.UpdateTime, DateTime.UtcNow - OrderWindow, null)).ToList()));

        public Task<WebCallResult<IEnumerable<MexcUserTrade>>> GetUserTradesAsync(string symbol, CancellationToken ct = default) =>
            MexcServer.Private<IEnumerable<MexcUserTrade>>(o, (a, b) => KnownSymbol(b, symbol, a.Trades.Where(t => t.Symbol == symbol).ToList()));

        public Task<WebCallResult<MexcOrder>> GetOrderAsync(string symbol, string? orderId = null, CancellationToken ct = default) =>
            MexcServer.Private(o, (a, b) => KnownSymbol(b, symbol, a.Orders.FirstOrDefault(x => x.Symbol == symbol && x.OrderId == orderId))
                ?? throw new BookFault(-2013, "Order does not exist."));

        static T KnownSymbol<T>(MexcBook book, string symbol, T answer) =>
            book.Prices.Any(p => p.Symbol == symbol) ? answer : throw new BookFault(-1121, "Invalid symbol.");
    }

    static class MexcServer
    {
        internal static Task<WebCallResult<T>> Private<T>(MexcRestOptions o, Func<MexcBookAccount, MexcBook, T> answer) =>
            ExchangeBook.Answer(o.OutputOriginalData, b => answer(ExchangeBook.Account(b.Mexc.Accounts, o.ApiCredentials, 10072,
                "Api key info invalid", "Signature for this request is not valid."), b.Mexc));
    }
}

namespace CryptoExchange.Net.Testing
{
    internal sealed class MexcBook
    {
        public List<MexcPrice> Prices { get; set; } = new();
        public Dictionary<string, MexcBookAccount> Accounts { get; set; } = new();
    }

    internal sealed class MexcBookAccount : BookAccount
    {
        public List<MexcBalance> Balances { get; set; } = new();
        public List<MexcOrder> Orders { get; set; } = new();
        public List<MexcUserTrade> Trades { get; set; } = new();
    }
}
