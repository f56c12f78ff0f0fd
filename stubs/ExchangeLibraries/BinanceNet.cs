// Stand-in for the Binance.Net client library (not served here): only the members this program calls,
// answering from the local exchange account book (under "binance").
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Spot;
using Binance.Net.Objects.Options;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Testing;

namespace Binance.Net
{
    public sealed class BinanceEnvironment
    {
        BinanceEnvironment() { }
        public static BinanceEnvironment Live { get; } = new();
    }
}

namespace Binance.Net.Enums
{
    public enum OrderStatus { New, PartiallyFilled, Filled, Expired }
    public enum OrderSide { Buy, Sell }
}

namespace Binance.Net.Objects.Options
{
    public class BinanceRestOptions : CryptoExchange.Net.Objects.Options.RestClientOptions<BinanceEnvironment>
    {
        public BinanceRestOptions() { Environment = BinanceEnvironment.Live; }
    }
}

namespace Binance.Net.Objects.Models.Spot
{
    public class BinanceAccountInfo { public IEnumerable<BinanceBalance> Balances { get; set; } }

    public class BinanceBalance
    {
        public string Asset { get; set; }
        public decimal Total { get; set; }
    }

    public class BinancePrice
    {
        public string Symbol { get; set; }
        public decimal Price { get; set; }
    }

    public class BinanceOrder
    {
        public string Symbol { get; set; }
        public OrderSide Side { get; set; }
        public string Type { get; set; }
        public OrderStatus Status { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>A filled order is filled in full, any other has no fill, unless the book gives one.</summary>
        public decimal QuantityFilled { get => quantityFilled ?? (Status == OrderStatus.Filled ? Quantity : 0); set => quantityFilled = value; }
        decimal? quantityFilled;
        public DateTime? UpdateTime { get; set; }
    }
}

namespace Binance.Net.Clients
{
    public class BinanceRestClient : IDisposable
    {
        public BinanceRestClient(Action<BinanceRestOptions> optionsDelegate)
        {
            var options = new BinanceRestOptions();
            optionsDelegate(options);
            SpotApi = new BinanceSpotApi(options);
        }

        public BinanceSpotApi SpotApi { get; }
        /// <summary>
        /// This Dispose does nothing, while the Binance.Net client releases its HTTP resources.
        /// </summary>
        public void Dispose() { }
    }

    public class BinanceSpotApi
    {
        internal BinanceSpotApi(BinanceRestOptions o) { Account = new(o); ExchangeData = new(o); Trading = new(o); }
        public BinanceSpotAccount Account { get; }
        public BinanceSpotExchangeData ExchangeData { get; }
        public BinanceSpotTrading Trading { get; }
    }

    public class BinanceSpotAccount
    {
        readonly BinanceRestOptions o;
        internal BinanceSpotAccount(BinanceRestOptions o) => this.o = o;

        /// <summary>
        /// The cancellation token is ignored in this stub, which answers at once from the book;
        /// Binance.Net passes it on to the HTTP request.
        /// </summary>
        public Task<WebCallResult<BinanceAccountInfo>> GetAccountInfoAsync(CancellationToken ct = default) =>
            BinanceServer.Private(o, (a, _) => new BinanceAccountInfo { Balances = a.Balances.ToList() });
    }

    public class BinanceSpotExchangeData
    {
        readonly BinanceRestOptions o;
        internal BinanceSpotExchangeData(BinanceRestOptions o) => this.o = o;

        public Task<WebCallResult<IEnumerable<BinancePrice>>> GetPricesAsync(CancellationToken ct = default) =>
            ExchangeBook.Answer<IEnumerable<BinancePrice>>(o.OutputOriginalData, b => b.Binance.Prices.ToList());
    }

    public class BinanceSpotTrading
    {
        readonly BinanceRestOptions o;
        internal BinanceSpotTrading(BinanceRestOptions o) => this.o = o;

        /// <summary>All orders of the pair, open and past.</summary>
        public Task<WebCallResult<IEnumerable<BinanceOrder>>> GetOrdersAsync(string symbol, CancellationToken ct = default) =>
            BinanceServer.Private<IEnumerable<BinanceOrder>>(o, (a, b) => b.Prices.Any(p => p.Symbol == symbol)
                ? a.Orders.Where(x => x.Symbol == symbol).ToList()
                : throw new BookFault(-1121, "Invalid symbol."));
    }

    static class BinanceServer
    {
        internal static Task<WebCallResult<T>> Private<T>(BinanceRestOptions o, Func<BinanceBookAccount, BinanceBook, T> answer) =>
            ExchangeBook.Answer(o.OutputOriginalData, b => answer(ExchangeBook.Account(b.Binance.Accounts, o.ApiCredentials, -2015,
                "Invalid API-key, IP, or permissions for action.", "Signature for this request is not valid."), b.Binance));
    }
}

namespace CryptoExchange.Net.Testing
{
    internal sealed class BinanceBook
    {
        public List<BinancePrice> Prices { get; set; } = new();
        public Dictionary<string, BinanceBookAccount> Accounts { get; set; } = new();
    }

    internal sealed class BinanceBookAccount : BookAccount
    {
        public List<BinanceBalance> Balances { get; set; } = new();
        public List<BinanceOrder> Orders { get; set; } = new();
    }
}
