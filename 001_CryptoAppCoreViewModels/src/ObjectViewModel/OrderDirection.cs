/*
 * Order sides to filter by: buys, sells, or both together.
 */
namespace CryptoApp.Core.ViewModels.ObjectViewModel
{
    public enum OrderDirection
    {
        BuyAndSell,
        Buy,
        Sell
    }
}
