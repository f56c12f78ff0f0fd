/*
 * Holds one row of level values; the toolkit generates a public property for each field that
 * raises change notifications only when the new value differs, and the class computes nothing
 * itself, so every value is assigned by its users.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    public partial class LevelItem : ObservableObject
    {
        [ObservableProperty]
        private int level;

        [ObservableProperty]
        private decimal orderSize;

        [ObservableProperty]
        private decimal price;

        [ObservableProperty]
        private decimal priceMovePercent;

        [ObservableProperty]
        private decimal coinToBuySell;

        [ObservableProperty]
        private decimal investmentValue;

        [ObservableProperty]
        private decimal totalCoins;

        [ObservableProperty]
        private decimal gainAtTarget;

        [ObservableProperty]
        private decimal totalInvested;

        /// <summary>
        /// The generated property upper-cases the field's first letter, so this surfaces as BEPrice
        /// and the next as BEPriceDistancePercent.
        /// </summary>
        [ObservableProperty]
        private decimal bEPrice;

        [ObservableProperty]
        private decimal bEPriceDistancePercent;

        [ObservableProperty]
        private decimal priceTarget;

        [ObservableProperty]
        private decimal priceTargetDistancePercent;

        [ObservableProperty]
        private decimal investmentValueAtTarget;
    }
}
