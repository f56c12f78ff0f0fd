/*
 * Data classes for a news feed response, which is a status envelope around a list of articles,
 * plus a category definition built from keyword and phrase lists.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CryptoApp.Services.Models.CryptoCompare
{
    public class NewsResponse
    {
        public int Type { get; set; }
        public string Message { get; set; }
        public List<object> Promoted { get; set; }
        public List<NewsData> Data { get; set; }
        public bool HasWarning { get; set; }
    }
    /// <summary>
    /// categoryName defaults to empty, while the three word lists start null and must be assigned
    /// before use.
    /// </summary>
    public class NewsCategories
    {
        public string categoryName { get; set; } = "";
        public List<string> wordsAssociatedWithCategory { get; set; }
        public List<string> excludedPhrases { get; set; }
        public List<string> includedPhrases { get; set; }
    }
    /// <summary>
    /// One news article; tags is pipe-separated and published_on is in Unix seconds.
    /// </summary>
    public class NewsData
    {
        public string title { get; set; }
        public string body { get; set; }
        public string url { get; set; }
        public string tags { get; set; }
        public long published_on { get; set; }
        public List<string> categorylist { get; set; }
        /// <summary>
        /// PublishedOn and PublishedAgo are not filled from published_on here; they keep default
        /// values until other code sets them.
        /// </summary>
        public DateTime PublishedOn { get; set; }
        public string PublishedAgo { get; set; }
    }
}
