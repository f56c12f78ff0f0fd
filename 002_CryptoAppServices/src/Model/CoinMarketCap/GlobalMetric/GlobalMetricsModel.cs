/*
 * Data classes for global market metrics: BTC and ETH dominance, plus total market cap reached
 * through Data, then Quote, then USD.
 */
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Model.CoinMarketCap.GlobalMetric
{
    public class Data
    {
        public double btc_dominance { get; set; }
        public double eth_dominance { get; set; }

        [JsonPropertyName("Quote")]
        public Quote Quote { get; set; }
    }

    public class Quote
    {
        [JsonPropertyName("USD")]
        public USD USD { get; set; }
    }

    public class USD
    {
        public double total_market_cap { get; set; }
    }
}
