/*
 * Shapes a detailed coin record read from JSON and turns it into display-ready text.
 * CoinFullDataModel adds read-only computed properties on top of the deserialized fields of
 * CoinFullDataById, MarketData and Links, and each getter rebuilds its result from those fields on
 * every read without storing anything. Most of these properties return label-to-text dictionaries
 * in which a missing nullable value becomes "Unknown". UsefullLinks instead turns the link fields
 * into labeled URL lists and drops groups that end up empty. The USD-based getters expect
 * MarketData and its "usd" entries to be present.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CryptoApp.Services.Services;

/// <summary>
/// Holds the price series of a seven-day sparkline as decimals.
/// </summary>
public class SparklineIn7D
{
    [JsonPropertyName("price")]
    public decimal[] Price { get; set; }
}

/// <summary>
/// Repository links of a coin; GitHub entries are parsed as Uri objects, while Bitbucket entries
/// stay untyped.
/// </summary>
public class ReposUrl
{
    [JsonPropertyName("github")]
    public Uri[] Github { get; set; }

    [JsonPropertyName("bitbucket")]
    public object[] Bitbucket { get; set; }
}

/// <summary>
/// Inherits the JSON-mapped fields; every member below except Asset_platform_id is a getter that
/// derives text or values from them.
/// </summary>
public class CoinFullDataModel : CoinFullDataById
{
    [JsonPropertyName("asset_platform_id")]
    public string Asset_platform_id { get; set; }

    /// <summary>
    /// Puts a dollar sign before the symbol in the query, so Symbol "btc" gives a query of "$btc";
    /// the symbol is appended unchanged.
    /// </summary>
    public string TwitterSearchUrl
    {
        get
        {
            return "https://twitter.com/search?q=$" + Symbol;
        }
    }

    /// <summary>
    /// The coin's Id forms the last path segment of the page address.
    /// </summary>
    public string CoinGeckoUrl
    {
        get
        {
            return "https://www.coingecko.com/en/coins/" + Id;
        }
    }

    /// <summary>
    /// Requires a "usd" key in CurrentPrice, because the indexer throws KeyNotFoundException
    /// otherwise; the value stored under that key may still be null.
    /// </summary>
    public decimal? CurrentPrice
    {
        get
        {
            return MarketData.CurrentPrice["usd"];
        }
    }

    /// <summary>
    /// Unlike CurrentPrice, checks for the key first, so a missing "usd" entry gives null instead
    /// of an exception; a present entry may also hold null.
    /// </summary>
    public decimal? PriceChangePercentage24HInCurrency
    {
        get
        {
            if (MarketData.PriceChangePercentage24HInCurrency.ContainsKey("usd"))
            {
                return MarketData.PriceChangePercentage24HInCurrency["usd"];
            }

            return null;
        }
    }

    /// <summary>
    /// Caps the list at three names plus a "..." marker: five categories A to E give [A, B, C,
    /// "..."], exactly three give all three without the marker, an empty array gives an empty list,
    /// and null gives null.
    /// </summary>
    public List<string> CategoriesShort
    {
        get
        {
            if (Categories != null && Categories.Count() > 3)
            {
                List<string> list = Categories.Take(3).ToList();
                list.Add("...");
                return list;
            }
            else if (Categories != null)
            {
                return Categories.ToList();
            }

            return null;
        }
    }

    /// <summary>
    /// Strips HTML tags from the English description with the lazy pattern &lt;.*?&gt;, which
    /// removes each span from a '&lt;' to the nearest '&gt;', so "&lt;a
    /// href="x"&gt;Bitcoin&lt;/a&gt; is" becomes "Bitcoin is". Because '.' does not match a
    /// newline, a tag split across lines stays in place. Requires an "en" key in Description.
    /// </summary>
    public string DescriptionDefault
    {
        get
        {
            return Regex.Replace(
                Description["en"].ToString(),
                "<.*?>",
                string.Empty
            );
        }
    }

    /// <summary>
    /// Market cap and volume are cast from decimal? to decimal before Tools.DecToUsd, so both need
    /// a non-null "usd" value. Total supply uses "N0" with the invariant culture, so 19654321.25
    /// shows as "19,654,321".
    /// </summary>
    public Dictionary<string, string> PriceDatas
    {
        get
        {
            return new Dictionary<string, string>
            {
                { "Market Cap: ", Tools.DecToUsd((decimal)MarketData.MarketCap["usd"]) },
                { "24 Hour Trading Vol: ", Tools.DecToUsd((decimal)MarketData.TotalVolume["usd"]) },
                { 
                    "Total supply: ",
                    MarketData.TotalSupply.HasValue
                        ? MarketData.TotalSupply.Value.ToString("N0", CultureInfo.InvariantCulture)
                        : "Unknown"
                }
            };
        }
    }

    /// <summary>
    /// A null value shows "Unknown". The date pattern yields text such as "03.01.2009", and the two
    /// numbers use parameterless ToString, so they follow the current culture rather than the
    /// invariant culture used in the other dictionaries.
    /// </summary>
    public Dictionary<string, string> Infos
    {
        get
        {
            return new Dictionary<string, string>
            {
                {
                    "Genesis date: ",
                    GenesisDate.HasValue ? GenesisDate.Value.ToString("dd.MM.yyyy") : "Unknown"
                },
                {
                    "Liquidity score: ",
                    LiquidityScore.HasValue ? LiquidityScore.ToString() : "Unknown"
                },
                {
                    "Block time in minutes: ",
                    BlockTimeInMinutes.HasValue ? BlockTimeInMinutes.ToString() : "Unknown"
                }
            };
        }
    }

    /// <summary>
    /// Formats with the invariant culture: "N" gives two decimals with comma grouping, so 1234.5
    /// shows as "1,234.50", while Twitter followers use "N0" and show no decimals. CommunityData is
    /// read without a null check, so it must be set.
    /// </summary>
    public Dictionary<string, string> CommunityDatas
    {
        get
        {
            return new Dictionary<string, string>
            {
                { 
                    "CommunityScore: ",
                    CommunityScore.HasValue ? CommunityScore.Value.ToString("N", CultureInfo.InvariantCulture) : "Unknown"
                },
                { 
                    "Reddit - 48h active accounts: ",
                    CommunityData.RedditAccountsActive48H.HasValue
                        ? CommunityData.RedditAccountsActive48H.Value.ToString("N", CultureInfo.InvariantCulture)
                        : "Unknown"
                },
                {
                    "Reddit - 48h average comments: ",
                    CommunityData.RedditAverageComments48H.HasValue
                        ? CommunityData.RedditAverageComments48H.Value.ToString("N", CultureInfo.InvariantCulture)
                        : "Unknown"
                },
                {
                    "Reddit - 48h average posts: ",
                    CommunityData.RedditAveragePosts48H.HasValue
                        ? CommunityData.RedditAveragePosts48H.Value.ToString("N", CultureInfo.InvariantCulture)
                        : "Unknown"
                },
                {
                    "Reddit - Subscribers: ",
                    CommunityData.RedditSubscribers.HasValue
                        ? CommunityData.RedditSubscribers.Value.ToString("N", CultureInfo.InvariantCulture)
                        : "Unknown"
                },
                {
                    "Telegram - Users: ",
                    CommunityData.TelegramChannelUserCount.HasValue
                        ? CommunityData.TelegramChannelUserCount.Value.ToString("N", CultureInfo.InvariantCulture)
                        : "Unknown"
                },
                {
                    "Twitter - Followers: ",
                    CommunityData.TwitterFollowers.HasValue
                        ? CommunityData.TwitterFollowers.Value.ToString("N0", CultureInfo.InvariantCulture)
                        : "Unknown"
                }
            };
        }
    }

    /// <summary>
    /// The score keeps two decimals through "N", and each count uses "N0", so 1500 becomes "1,500".
    /// DeveloperData is read without a null check and must be non-null.
    /// </summary>
    public Dictionary<string, string> DevelopperDatas
    {
        get
        {
            return new Dictionary<string, string>
            {
                {
                    "Developer score: ",
                    DeveloperScore.HasValue ? DeveloperScore.Value.ToString("N", CultureInfo.InvariantCulture) : "Unknown"
                },
                {
                    "Commit count 4 weeks: ",
                    DeveloperData.CommitCount4Weeks.HasValue
                        ? DeveloperData.CommitCount4Weeks.Value.ToString("N0", CultureInfo.InvariantCulture)
                        : "Unknown"
                },
                {
                    "PullRequest Contributors: ",
                    DeveloperData.PullRequestContributors.HasValue
                        ? DeveloperData.PullRequestContributors.Value.ToString("N0", CultureInfo.InvariantCulture)
                        : "Unknown"
                },
                {
                    "Stars: ",
                    DeveloperData.Stars.HasValue
                        ? DeveloperData.Stars.Value.ToString("N0", CultureInfo.InvariantCulture)
                        : "Unknown"
                },
                {
                    "Subscribers: ",
                    DeveloperData.Subscribers.HasValue
                        ? DeveloperData.Subscribers.Value.ToString("N0", CultureInfo.InvariantCulture)
                        : "Unknown"
                },
                {
                    "Closed issues: ",
                    DeveloperData.ClosedIssues.HasValue
                        ? DeveloperData.ClosedIssues.Value.ToString("N0", CultureInfo.InvariantCulture)
                        : "Unknown"
                },
                {
                    "Total issues: ",
                    DeveloperData.TotalIssues.HasValue
                        ? DeveloperData.TotalIssues.Value.ToString("N0", CultureInfo.InvariantCulture)
                        : "Unknown"
                }
            };
        }
    }

    /// <summary>
    /// Collects link groups under display labels and returns only the groups that hold at least one
    /// URL. The result is a lazy filter over a dictionary that is built again on each read.
    /// </summary>
    public IEnumerable<KeyValuePair<string, List<string>>> UsefullLinks
    {
        get
        {

            Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
            // When Links is null, the ?. chain yields null for the whole expression, so the entry
            // holds null and the final filter drops it; blank strings are removed from each array.
            dictionary.Add("Site: ", Links?.BlockchainSite.Where(l => !string.IsNullOrEmpty(l)).ToList());
            dictionary.Add("Home page: ", Links?.Homepage.Where(l => !string.IsNullOrEmpty(l)).ToList());
            dictionary.Add("Forum: ", Links?.OfficialForumUrl.Where(l => !string.IsNullOrEmpty(l)).ToList());
            dictionary.Add("Annoncement: ", Links?.AnnouncementUrl.Where(l => !string.IsNullOrEmpty(l)).ToList());
            // GitHub entries are Uri objects, so each one is listed in its absolute form instead
            // of being filtered for blanks.
            dictionary.Add("GitHub: ", Links?.ReposUrl?.Github.Select(l => l.AbsoluteUri).ToList());
            dictionary.Add("Chat: ", Links?.ChatUrl?.Where(l => !string.IsNullOrEmpty(l)).ToList());

            // Single-value links are added only when their identifier is non-empty, and each one
            // is prefixed with the service's base address.
            if (!string.IsNullOrEmpty(Links?.FacebookUsername))
                dictionary.Add("Facebook: ", new List<string> { "https://www.facebook.com/" + Links?.FacebookUsername });

            if (!string.IsNullOrEmpty(Links?.TelegramChannelIdentifier))
                dictionary.Add("Telegram: ", new List<string> { "https://t.me/" + Links?.TelegramChannelIdentifier });

            if (!string.IsNullOrEmpty(Links?.TwitterScreenName))
                dictionary.Add("Twitter: ", new List<string> { "https://twitter.com/" + Links?.TwitterScreenName });

            // The thread identifier is untyped, so its ToString text is tested and then appended
            // as the topic parameter.
            if (!string.IsNullOrEmpty(Links?.BitcointalkThreadIdentifier?.ToString()))
                dictionary.Add("BitcoinTalk: ", new List<string> { "https://bitcointalk.org/index.php?topic="+ Links?.BitcointalkThreadIdentifier?.ToString() });
            
            // The subreddit URL is listed exactly as given, with no prefix.
            if (!string.IsNullOrEmpty(Links?.SubredditUrl?.ToString()))
                dictionary.Add("Reddit: ", new List<string> { Links?.SubredditUrl?.ToString() });

            // Drops null or empty groups; for example, a coin with no forum URLs gets no "Forum: "
            // entry.
            return dictionary.Where(l => l.Value != null && l.Value.Count > 0);
        }
    }
}

/// <summary>
/// Deserialized fields of the detailed coin response, which the derived class reads to build its
/// display text.
/// </summary>
public class CoinFullDataById : CoinFullDataWithOutMarketData
{
    /// <summary>
    /// Price figures keyed by currency code; the getters above read only the "usd" entries.
    /// </summary>
    [JsonPropertyName("market_data")] public MarketData MarketData { get; set; }

    [JsonPropertyName("categories")] public string[] Categories { get; set; }

    /// <summary>
    /// Text keyed by language code; DescriptionDefault reads the "en" entry.
    /// </summary>
    [JsonPropertyName("description")] public Dictionary<string, string> Description { get; set; }

    [JsonPropertyName("genesis_date")] public DateTime? GenesisDate { get; set; }

    /// <summary>
    /// These nullable scores and timings stay null when the JSON value is null or absent, and the
    /// dictionaries above then show "Unknown".
    /// </summary>
    [JsonPropertyName("liquidity_score")] public double? LiquidityScore { get; set; }

    [JsonPropertyName("block_time_in_minutes")] public double? BlockTimeInMinutes { get; set; }

    [JsonPropertyName("community_score")] public double? CommunityScore { get; set; }

    [JsonPropertyName("developer_score")] public double? DeveloperScore { get; set; }

    /// <summary>
    /// UsefullLinks guards every access to this object with ?., so a null value yields no link
    /// groups.
    /// </summary>
    [JsonPropertyName("links")] public Links Links { get; set; }
}

/// <summary>
/// Each currency map may hold null values, and total supply is null when the response gives none.
/// </summary>
public class MarketData
{
    [JsonPropertyName("current_price")] public Dictionary<string, decimal?> CurrentPrice { get; set; }

    [JsonPropertyName("price_change_percentage_24h_in_currency")]
    public Dictionary<string, decimal?> PriceChangePercentage24HInCurrency { get; set; }

    [JsonPropertyName("market_cap")] public Dictionary<string, decimal?> MarketCap { get; set; }

    [JsonPropertyName("total_volume")] public Dictionary<string, decimal?> TotalVolume { get; set; }

    [JsonPropertyName("total_supply")] public decimal? TotalSupply { get; set; }
}

/// <summary>
/// The array fields may contain empty strings, which UsefullLinks filters out before listing them.
/// </summary>
public class Links
{
    [JsonPropertyName("homepage")] public string[] Homepage { get; set; }

    [JsonPropertyName("blockchain_site")] public string[] BlockchainSite { get; set; }

    [JsonPropertyName("official_forum_url")] public string[] OfficialForumUrl { get; set; }

    [JsonPropertyName("announcement_url")] public string[] AnnouncementUrl { get; set; }

    [JsonPropertyName("chat_url")] public string[] ChatUrl { get; set; }

    [JsonPropertyName("repos_url")] public ReposUrl ReposUrl { get; set; }

    [JsonPropertyName("facebook_username")] public string FacebookUsername { get; set; }

    [JsonPropertyName("telegram_channel_identifier")] public string TelegramChannelIdentifier { get; set; }

    [JsonPropertyName("twitter_screen_name")] public string TwitterScreenName { get; set; }

    /// <summary>
    /// Typed as object, so the JSON value is kept untyped whether it arrives as a number or a
    /// string.
    /// </summary>
    [JsonPropertyName("bitcointalk_thread_identifier")] public object BitcointalkThreadIdentifier { get; set; }

    [JsonPropertyName("subreddit_url")] public string SubredditUrl { get; set; }
}
