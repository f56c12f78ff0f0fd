/*
 * Named portfolio tied to a user email, serialized to JSON under fixed names. Required on Name
 * makes data-annotation validation reject a missing or empty name.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.DataObjects;

public class DbCryptoPortfolio
{
    public int Id { get; set; }

    [JsonPropertyName("UserEmail")]
    public string UserEmail { get; set; }

    [Required]
    [JsonPropertyName("Name")]
    public string Name { get; set; }

    [JsonPropertyName("Description")]
    public string Description { get; set; }
}
