/*
 * Coin tracked by its CoinGecko id, with name, ticker, price, category, logo and chain. Unlike
 * DbCryptoAsset, it holds no quantity or owner.
 */
namespace CryptoApp.Services.DataObjects;
public class DbTrackedAsset
{
    public int Id { get; set; }
    public string CoingeckoApiId { get; set; }
    public string ShortName { get; set; }
    public string Name { get; set; }
    public decimal Price { get; set; }
    public string Category { get; set; }
    public string Logo { get; set; }
    public string Blockchain { get; set; }
}
