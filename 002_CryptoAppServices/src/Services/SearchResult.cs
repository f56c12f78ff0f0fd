/*
 * Maps a search response into its matching coins and categories.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Services;

public class SearchResult
{
    [JsonPropertyName("coins")]
    public List<SearchCoin> Coins {  get; set; }

    [JsonPropertyName("categories")]
    public List<Category> Categories { get; set; }
}

/// <summary>
/// One matched coin: the JSON "thumb" field fills Picture, and the rank stays null when the
/// response gives none.
/// </summary>
public class SearchCoin
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("symbol")]
    public string Symbol { get; set; }

    [JsonPropertyName("market_cap_rank")]
    public long? Market_cap_rank { get; set; }

    [JsonPropertyName("thumb")]
    public string Picture { get; set; }
}

/// <summary>
/// One matched category with its id and display name.
/// </summary>
public class Category
{
    [JsonPropertyName("category_id")]
    public string Category_id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }
}
