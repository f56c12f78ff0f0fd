/*
 * Models held coin positions: a shared base holds the amount, the price and display helpers, and
 * subclasses add where the coins sit. Properties marked NotMapped are left out of the database
 * table. The DeFi helpers read key=value pairs from PositionData, which only the blockchain
 * subclass fills, from its stored Data text. Every other asset therefore reports no protocol and
 * an empty yield summary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.DataObjects
{
    public class DbAsset
    {
        public int Id { get; set; }

        [JsonPropertyName("ShortName")]
        public string ShortName { get; set; }
        [JsonPropertyName("CoingeckoApiId")]
        public  string CoingeckoApiId { get; set; }  
        [JsonPropertyName("Blockchain")]
        public string Blockchain { get; set; }   
        [JsonPropertyName("Logo")]
        public string Logo { get; set; }   

        [JsonPropertyName("CoinCount")]
        public decimal CoinCount { get; set; }   
        [JsonPropertyName("Price")]
        [NotMapped]
        public decimal Price { get; set; }

        /// <summary>
        /// Derived on each read, so 2.5 coins at a price of 40 give 100; Price is not stored, so
        /// after loading it is zero until something sets it.
        /// </summary>
        [NotMapped]
        public decimal CurrentValue { get => CoinCount * Price; }
        [NotMapped]
        public string CoinGeckoLink { get => "https://www.coingecko.com/en/coins/" + CoingeckoApiId; }
        [NotMapped]
        public string Picture
        {
            get
            {
                // A null or empty logo falls back to the packaged question-mark image.
                if (string.IsNullOrEmpty(Logo))
                {
                    return Tools.GetLogo(string.Empty, "pack://application:,,,/Resources/BlockchainLogo/QuestionMark.png");
                }
                return Logo;
            }
        }
        [NotMapped]
        public virtual string PositionData { get => null;}

        [NotMapped]
        public bool IsDefiPosition => !string.IsNullOrEmpty(GetDataValue("protocol"));

        [NotMapped]
        public string YieldSummary
        {
            get
            {
                var parts = new List<string>();
                // Both values parse with the invariant culture, so a stored apy of 0.05 is read as
                // 0.05 whatever the user's locale, and the P2 format shows it as five percent with
                // two decimals.
                if (decimal.TryParse(GetDataValue("apy"), NumberStyles.Float, CultureInfo.InvariantCulture, out var apy))
                    parts.Add($"{apy:P2} APY");
                // A pnlUsd of -12.5 gives PnL -$12.50; a value that is missing or does not parse
                // is left out, and with neither present the result is empty.
                if (decimal.TryParse(GetDataValue("pnlUsd"), NumberStyles.Float, CultureInfo.InvariantCulture, out var pnl))
                    parts.Add($"PnL {(pnl < 0 ? "-" : "+")}${Math.Abs(pnl):N2}");
                return string.Join(" · ", parts);
            }
        }

        /// <summary>
        /// Scans the &amp;-separated pairs and returns the value of the first pair whose key
        /// matches ignoring case, or null. A pair with no '=' or an empty key is skipped, and the
        /// value keeps any later '=' characters, so for protocol=x&amp;APY=0.05 the key apy gives
        /// 0.05.
        /// </summary>
        protected string GetDataValue(string key)
        {
            if (string.IsNullOrEmpty(PositionData)) return null;
            foreach (var part in PositionData.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var idx = part.IndexOf('=');
                if (idx > 0 && part[..idx].Equals(key, StringComparison.OrdinalIgnoreCase))
                    return part[(idx + 1)..];
            }
            return null;
        }
    }

    public class DbUserAddedAsset : DbAsset
    {

        public string Comment { get; set; }   
        public string Storage { get; set; }
    }

    public class DbBlockchainAsset : DbAsset
    {

        [JsonPropertyName("Address")]
        public string Address { get; set; }   
        [JsonPropertyName("Storage")]
        public string Storage { get; set; }   
        [JsonPropertyName("Data")]
        public string Data { get; set; }   
        [NotMapped]
        public string Comment { get; set; }   
        [NotMapped]
        public override string PositionData { get => Data; }
    }

    public class DbExchangeAsset : DbAsset
    {
        
        public string Exchange { get; set; }
        public string Context { get; set; }   
        public decimal CurrentUSDValue { get; set; }
        [NotMapped]
        public string Storage { get; set; }
        [NotMapped]
        public string Comment { get; set; }
    }

    public class DbAssetTarget
    {
        public int Id { get; set; }   
        public string Symbol { get; set; }
        public decimal Price { get; set; }
        public decimal CoinCount { get; set; }
        public decimal Value => Price * CoinCount;
        public string FormatedValue => $"Sell {CoinCount} {Symbol}";   
    }
}
