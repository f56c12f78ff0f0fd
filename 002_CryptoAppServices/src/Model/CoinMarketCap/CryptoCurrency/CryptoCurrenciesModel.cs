/*
 * Data classes for one cryptocurrency listing, shaped for JSON binding with snake_case property
 * names that match the payload keys. Quote holds a USD object, which has no members here, and
 * Platform is empty as well.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Model.CoinMarketCap.CryptoCurrency
{
    public class Quote
    {
        public USD USD { get; set; }
    }

    public class CMCCrypto
    {
        public int id { get; set; }
        public string name { get; set; }
        public string symbol { get; set; }
        public string slug { get; set; }
        public int num_market_pairs { get; set; }
        public DateTime date_added { get; set; }
        /// <summary>
        /// Tags bind as untyped objects, so callers must cast or convert each element.
        /// </summary>
        public List<object> tags { get; set; }
        /// <summary>
        /// Supply figures are nullable doubles, so a null in the payload binds without error.
        /// </summary>
        public double? max_supply { get; set; }
        public double? circulating_supply { get; set; }
        public double? total_supply { get; set; }
        public Platform platform { get; set; }
        public int? cmc_rank { get; set; } // Marked as nullable since the value can be "null"
        public DateTime last_updated { get; set; }
        public Quote quote { get; set; }

    }

    public class USD
    {
    }

    public class Platform
    {
    }
}
