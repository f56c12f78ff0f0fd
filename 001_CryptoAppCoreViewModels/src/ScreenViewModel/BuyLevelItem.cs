/*
 * Buy-side level type; adds nothing to LevelItem and only narrows the element type of the buy
 * ladder.
 */
namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    public class BuyLevelItem : LevelItem
    {

    }
}
