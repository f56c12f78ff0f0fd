/*
 * Represents one coin row from a market list and adds display text to it. CoinMarkets holds the
 * JSON fields, and CoinMarketModel passes market cap and volume to Tools.ToKMB and describes the
 * all-time-high date as an age in days.
 */
using System;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Services;

public class CoinMarketModel : CoinMarkets
{
    public string MarketcapFormated
    {
        get
        {
            return Tools.ToKMB(this.MarketCap);
        }
    }

    public string VolumeFormated
    {
        get
        {
            return Tools.ToKMB(this.TotalVolume);
        }
    }

    /// <summary>
    /// Counts whole days since the all-time high against the local clock; TimeSpan.Days truncates,
    /// so 3 days 20 hours gives "3 days ago". A null date gives "Unknown ATH".
    /// </summary>
    public string ATHAgo
    {
        get
        {
            if (AthDate.HasValue)
            {
                TimeSpan difference = (DateTime.Now - AthDate.Value);

                return $"{difference.Days} days ago";
            }

            return "Unknown ATH";
        }
    }
}

public class CoinMarkets
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("image")]
    public string Image { get; set; }

    [JsonPropertyName("current_price")]
    public decimal? CurrentPrice { get; set; }

    [JsonPropertyName("market_cap")]
    public decimal? MarketCap { get; set; }

    [JsonPropertyName("total_volume")]
    public decimal? TotalVolume { get; set; }

    [JsonPropertyName("ath_date")]
    public DateTime? AthDate { get; set; }

    [JsonPropertyName("price_change_percentage_24h_in_currency")]
    public decimal? PriceChangePercentage24HInCurrency { get; set; }

    [JsonPropertyName("price_change_percentage_7d_in_currency")]
    public decimal? PriceChangePercentage7DInCurrency { get; set; }
}
