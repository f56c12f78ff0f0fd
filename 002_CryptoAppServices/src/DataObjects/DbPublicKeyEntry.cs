/*
 * Stored blockchain address with fixed JSON names and display helpers. Name is the chain name with
 * its first letter capitalized, Logo is looked up by that name, and FormattedShortAddress is a
 * shortened address.
 */
using System.Text.Json.Serialization;
using GraphQL.Client.Abstractions.Utilities;

namespace CryptoApp.Services.DataObjects;

public class DbPublicKeyEntry
{
    
    [JsonPropertyName("Id")]
    public int Id { get; set; }

    [JsonPropertyName("Blockchain")]
    public string Blockchain { get; set; }

    [JsonPropertyName("Storage")]
    public string Storage { get; set; }

    [JsonPropertyName("Address")]
    public string Address { get; set; }

    /// <summary>
    /// ToUpperFirst is the extension method from the imported GraphQL client utilities namespace.
    /// </summary>
    public string Name { get { return Blockchain.ToUpperFirst(); } }

    public string Logo
    {
        get
        {
            return Tools.GetLogo(Name, "pack://application:,,,/Resources/BlockchainLogo/QuestionMark.png");
        }
    }


    public string FormattedShortAddress
    {
        get
        {
            // Keeps the first and last six characters, so 0xAbCdEf0123456789 becomes
            // 0xAbCd...456789. An address shorter than six characters makes Substring throw.
            return Address.Substring(0, 6) + "..." + Address.Substring(Address.Length - 6);
        }
    }
}
