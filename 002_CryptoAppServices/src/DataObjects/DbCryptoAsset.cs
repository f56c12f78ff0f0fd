/*
 * Holding of one coin inside a portfolio, serialized to JSON under fixed property names. Stored
 * fields describe the coin, quantity and source. NotMapped members are either set at runtime or
 * computed, and none of them are stored.
 */
using CryptoApp.Services;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.DataObjects;
public class DbCryptoAsset
{
    public int Id { get; set; }
    public string UserEmail { get; set; }

    public int PortfolioId { get; set; }
    [JsonPropertyName("ShortName")]
    public string ShortName { get; set; }

    [JsonPropertyName("CoingeckoApiId")]
    public string CoingeckoApiId { get; set; }

    [JsonPropertyName("Blockchain")]
    public string Blockchain { get; set; }

    [JsonPropertyName("Logo")]
    public string Logo { get; set; }

    [JsonPropertyName("CoinCount")]
    public decimal CoinCount { get; set; }

    [JsonPropertyName("SourceType")]
    public string SourceType { get; set; }

    [JsonPropertyName("SourceKey")]
    public string SourceKey { get; set; }

    [JsonPropertyName("Storage")]
    public string Storage { get; set; }

    [JsonPropertyName("Comment")]
    public string Comment { get; set; }

    [JsonPropertyName("Address")]
    public string Address { get; set; }

    [JsonPropertyName("Data")]
    public string Data { get; set; }

    [JsonPropertyName("Exchange")]
    public string Exchange { get; set; }

    [JsonPropertyName("Context")]
    public string Context { get; set; }

    [JsonPropertyName("CurrentUSDValue")]
    public decimal CurrentUSDValue { get; set; }

    /// <summary>
    /// Filled at runtime, not loaded from storage. CurrentValue is zero until Price is set.
    /// </summary>
    [NotMapped]
    public decimal Price { get; set; }

    [NotMapped]
    public decimal CurrentValue
    {
        get
        {
            // Example: 0.5 coins at a Price of 60000 gives 30000.
            return CoinCount * Price;
        }
    }
    [NotMapped]
    public string CoinGeckoLink
    {
        get
        {
            // Appends CoingeckoApiId to the coin page path. An empty id yields the bare path.
            return "https://www.coingecko.com/en/coins/" + CoingeckoApiId;
        }
    }

    [NotMapped]
    public string Picture
    {
        get
        {
            if(!string.IsNullOrEmpty(Logo))
                return Logo;
            // When Logo is empty, the getter calls Tools.GetLogo with an empty name and the
            // packaged question-mark image as the fallback.
            return Tools.GetLogo("", "pack://application:,,,/Resources/BlockchainLogo/QuestionMark.png");
        }
    }
}
