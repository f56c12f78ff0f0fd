/*
 * Declares plain data classes that System.Text.Json fills from CoinGecko responses, with each
 * property bound to its JSON field through JsonPropertyName. The service deserializes
 * MarketChartById and lists of CoinList directly, and CoinFullDataWithOutMarketData extends
 * CoinList with the non-market parts of a coin record. Nullable value types let absent or null
 * JSON numbers arrive as null, and #nullable disable turns off nullable reference annotations
 * here.
 */
#nullable disable
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Services
{
    /// <summary>
    /// Each array holds one inner array of nullable decimals per data point, kept exactly as the
    /// JSON lists them.
    /// </summary>
    public class MarketChartById
    {
        [JsonPropertyName("prices")]
        public decimal?[][] Prices { get; set; }

        [JsonPropertyName("market_caps")]
        public decimal?[][] MarketCaps { get; set; }

        [JsonPropertyName("total_volumes")]
        public decimal?[][] TotalVolumes { get; set; }
    }

    /// <summary>
    /// Also the base class of CoinFullDataWithOutMarketData, so these four fields bind the same way
    /// in full coin records.
    /// </summary>
    public class CoinList
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("symbol")]
        public string Symbol { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("platforms")]
        public Dictionary<string, string> Platforms { get; set; }
    }

    /// <summary>
    /// Has no JsonPropertyName attributes, so Result and Error bind according to the serializer's
    /// naming settings.
    /// </summary>
    public class CoinGeckoResult<T>
    {
        public T Result { get; set; }
        public string Error { get; set; }
    }


    /// <summary>
    /// Every value is a nullable double, so fractional averages and missing counts both
    /// deserialize.
    /// </summary>
    public class CommunityData
    {
        [JsonPropertyName("facebook_likes")]
        public double?
            FacebookLikes { get; set; }

        [JsonPropertyName("twitter_followers")]
        public double? TwitterFollowers { get; set; }

        [JsonPropertyName("reddit_average_posts_48h")]
        public double? RedditAveragePosts48H { get; set; }

        [JsonPropertyName("reddit_average_comments_48h")]
        public double? RedditAverageComments48H { get; set; }

        [JsonPropertyName("reddit_subscribers")]
        public double? RedditSubscribers { get; set; }

        [JsonPropertyName("reddit_accounts_active_48h")]
        public double? RedditAccountsActive48H { get; set; }

        [JsonPropertyName("telegram_channel_user_count")]
        public double? TelegramChannelUserCount { get; set; }
    }

    public class DeveloperData
    {
        [JsonPropertyName("forks")]
        public long? Forks { get; set; }

        [JsonPropertyName("stars")]
        public long? Stars { get; set; }

        [JsonPropertyName("subscribers")]
        public long? Subscribers { get; set; }

        [JsonPropertyName("total_issues")]
        public long? TotalIssues { get; set; }

        [JsonPropertyName("closed_issues")]
        public long? ClosedIssues { get; set; }

        [JsonPropertyName("pull_requests_merged")]
        public long? PullRequestsMerged { get; set; }

        [JsonPropertyName("pull_request_contributors")]
        public long? PullRequestContributors { get; set; }

        /// <summary>
        /// Keys and values are taken as the JSON object gives them; a null value stays null.
        /// </summary>
        [JsonPropertyName("code_additions_deletions_4_weeks")]
        public Dictionary<string, long?> CodeAdditionsDeletions4Weeks { get; set; }

        [JsonPropertyName("commit_count_4_weeks")]
        public long? CommitCount4Weeks { get; set; }

        /// <summary>
        /// Elements are plain longs, so every entry in the JSON array must be a number.
        /// </summary>
        [JsonPropertyName("last_4_weeks_commit_activity_series")]
        public long[] Last4WeeksCommitActivitySeries { get; set; }
    }

    /// <summary>
    /// Each JSON string must parse as a Uri, or deserialization fails.
    /// </summary>
    public class Image
    {
        [JsonPropertyName("thumb")] public Uri Thumb { get; set; }

        [JsonPropertyName("small")] public Uri Small { get; set; }

        [JsonPropertyName("large")] public Uri Large { get; set; }
    }

    public class PublicInterestStats
    {
        [JsonPropertyName("alexa_rank")] public long? AlexaRank { get; set; }

        [JsonPropertyName("bing_matches")] public long? BingMatches { get; set; }
    }

    /// <summary>
    /// Inherits id, symbol, name and platforms from CoinList and adds the descriptive parts of a
    /// full coin record, without its market figures.
    /// </summary>
    public class CoinFullDataWithOutMarketData : CoinList
    {
        [JsonPropertyName("image")] public Image Image { get; set; }

        [JsonPropertyName("community_data")] public CommunityData CommunityData { get; set; }

        [JsonPropertyName("developer_data")] public DeveloperData DeveloperData { get; set; }

        [JsonPropertyName("public_interest_stats")]
        public PublicInterestStats PublicInterestStats { get; set; }

        /// <summary>
        /// Read as a DateTimeOffset, so any offset in the timestamp is kept; null when the field is
        /// absent.
        /// </summary>
        [JsonPropertyName("last_updated")] public DateTimeOffset? LastUpdated { get; set; }

        [JsonPropertyName("localization")]
        public Dictionary<string, string> Localization { get; set; }
    }

    /// <summary>
    /// Every field here is optional and stays null or empty when the JSON omits it.
    /// </summary>
    public class Roi
    {
        [JsonPropertyName("times")]
        public decimal? Times { get; set; }

        [JsonPropertyName("currency")]
        public string Currency { get; set; }

        [JsonPropertyName("percentage")]
        public decimal? Percentage { get; set; }
    }
}
