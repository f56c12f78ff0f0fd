/*
 * Fetches news articles and news categories from a web news feed through the inherited httpClient,
 * deserializing the JSON case-insensitively. GetNews builds its query from optional category
 * filters, then adds to each article a category list, a local publish time and an "ago" text. Both
 * methods send any exception as an ErrorMessage on the default weak-reference messenger and return
 * an empty list instead of throwing.
 */
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Models.CryptoCompare;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.Message;

namespace CryptoApp.Services.Services;

public class CryptoCompareService : ServiceBase, ICryptoCompareService
{
    public CryptoCompareService(HttpClient httpClient) : base(httpClient)
    {
    } 
    public async Task<List<NewsData>> GetNews(List<string> filters)
    {
        try
        {
            string categoriesString = "";
            // Null or empty filters leave out the categories parameter; ["BTC","ETH"] appends
            // "&categories=BTC,ETH".
            if(filters != null && filters.Count > 0)
            {
                categoriesString = "&categories=" + string.Join(",", filters);
            }
            string url = "https://api.newsfeed.example/News/GetNews?lang=EN" + categoriesString;

            string json = await httpClient.GetStringAsync(url);

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var news = JsonSerializer.Deserialize<List<NewsData>>(json, options);
            if (news == null)
                return new List<NewsData>();

            foreach(NewsData data in news)
            {
                if (data.tags != null)
                {
                    // When tags is null, categorylist keeps its deserialized value.
                    data.categorylist = data.tags.Split('|').ToList();
                }

                // Lists longer than three keep indexes 1 to 3, so "A|B|C|D" gives B,C,D; shorter
                // lists stay whole.
                if(data.categorylist != null && data.categorylist.Count > 3)
                    data.categorylist = data.categorylist.GetRange(1, 3);

                // published_on holds Unix seconds; the age is measured against local now.
                DateTimeOffset unixTime = DateTimeOffset.FromUnixTimeSeconds(data.published_on);
                DateTime dateTime = unixTime.LocalDateTime;

                data.PublishedOn = dateTime;
                data.PublishedAgo = (DateTime.Now - dateTime).ToReadableString() + " ago";
                // Spacing is added only after splitting, so categorylist holds unspaced tokens.
                if (data.tags != null)
                    data.tags = data.tags.Replace("|", " | ");
            }
            return news;

        }
        catch (Exception ex)
        {
            // Control then falls through to the empty list below.
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in CryptoCompareService.GetNews {ex.Message}"));
        }
        return new List<NewsData>();
    }
    public async Task<List<NewsCategories>> GetNewsCategories()
    {
        try
        {
            string url = "https://api.newsfeed.example/News/GetNewsCategories";
            string json = await httpClient.GetStringAsync(url);
            return JsonSerializer.Deserialize<List<NewsCategories>>(json,new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true}) ?? new List<NewsCategories>();
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in CryptoCompareService.GetNewsCategories {ex.Message}"));
            return new List<NewsCategories>();
        }
    }

}
