using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Services;

/// <summary>
/// Top-level shape of a search response: matching coins and categories.
/// </summary>
public class SearchResult
{
    [JsonPropertyName("coins")]
    public List<SearchCoin> Coins {  get; set; }

    [JsonPropertyName("categories")]
    public List<Category> Categories { get; set; }
}
