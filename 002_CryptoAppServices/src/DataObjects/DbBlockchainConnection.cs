/*
 * Holds a named API key, identified by an integer Id.
 */
namespace CryptoApp.Services.DataObjects;

public class DbBlockchainConnection
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string ApiKey { get; set; }
}
