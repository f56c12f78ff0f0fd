/*
 * Immutable legend and tooltip entry for one asset's share of a collateral total. Its label texts
 * and color are all computed once in the constructor.
 */
using CryptoApp.Services;

namespace CryptoApp.Core.ViewModels.ObjectViewModel
{
    public class CollateralShareViewModel
    {
        /// <summary>
        /// Named colors used for assets without a fixed color, chosen in turn by index.
        /// </summary>
        private static readonly string[] Palette =
        {
            "MediumPurple", "MediumSeaGreen", "IndianRed", "CadetBlue", "Orchid", "Peru", "SlateGray"
        };

        public CollateralShareViewModel(string asset, decimal usdValue, decimal share, int index)
        {
            Asset = asset;
            UsdValue = usdValue;
            Share = share;
            Color = ColorFor(asset, index);
            // share is a fraction: 0.255 renders as "25.5%", and 0.5 as "50%" because the 0.#
            // format drops a zero decimal.
            LegendText = $"{asset} {share * 100m:0.#}%";
            TooltipText = $"{asset} · {Tools.DecToUsd(usdValue, false)} · {share * 100m:0.#}% of the collateral";
        }

        public string Asset { get; }
        public decimal UsdValue { get; }
        public decimal Share { get; }
        public string Color { get; }
        public string LegendText { get; }
        public string TooltipText { get; }

        /// <summary>
        /// USD-based symbols and BTC always get fixed colors regardless of index. Other assets
        /// cycle through Palette, so index 8 maps to Palette[1], MediumSeaGreen.
        /// </summary>
        private static string ColorFor(string asset, int index)
        {
            if (Tools.IsUSDBasedSymbol(asset))
                return "SteelBlue";
            if (asset == "BTC")
                return "Goldenrod";
            return Palette[index % Palette.Length];
        }
    }
}
