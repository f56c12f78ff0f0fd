/*
 * Holds the JSON models for the PulseChain explorer's address and token-balance responses.
 * Amounts, decimals and other numeric fields are kept as strings, and PLSService parses the ones
 * it needs itself.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Services.BlockchainService
{
    public class Token
    {
        [JsonPropertyName("address")]
        public string Address { get; set; }

        [JsonPropertyName("circulating_market_cap")]
        public string CirculatingMarketCap { get; set; }

        [JsonPropertyName("decimals")]
        public string Decimals { get; set; }

        [JsonPropertyName("exchange_rate")]
        public string ExchangeRate { get; set; }

        [JsonPropertyName("holders")]
        public string Holders { get; set; }

        [JsonPropertyName("icon_url")]
        public string IconUrl { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("symbol")]
        public string Symbol { get; set; }

        [JsonPropertyName("total_supply")]
        public string TotalSupply { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// One token-balance entry, where Value is the raw amount in the token's smallest unit and
    /// Token supplies the decimals for scaling.
    /// </summary>
    public class TokenRoot
    {
        [JsonPropertyName("token")]
        public Token? Token { get; set; }

        [JsonPropertyName("token_id")]
        public string TokenId { get; set; }

        [JsonPropertyName("token_instance")]
        public string TokenInstance { get; set; }

        [JsonPropertyName("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// The property is named exactly like the JSON field, so it binds without a JsonPropertyName
    /// attribute.
    /// </summary>
    public class PlsToken
    {   
        public string coin_balance { get; set; }
    }
}
