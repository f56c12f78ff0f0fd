/*
 * Maps a trending-coins response, in which each list entry wraps its coin inside an "item" object
 * holding the coin id and an integer score.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Services
{
    public class TrendingCoinsResult
    {
        [JsonPropertyName("coins")]
        public List<Trending> Coins { get; set; }
    }
    public class Trending
    {
        [JsonPropertyName("item")]
        public TrendingCoin Item { get; set; }
    }

    public class TrendingCoin
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("score")]
        public int Score { get; set; }
    }
}
