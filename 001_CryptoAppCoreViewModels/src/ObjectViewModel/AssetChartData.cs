/*
 * Data carrier for an asset chart: a jagged, nullable price series plus break-even and average in
 * and out price levels.
 */
namespace CryptoApp.Core.ViewModels.ObjectViewModel
{
    public class AssetChartData
    {
        public decimal BreakEvenPrice { get; set; }
        public decimal?[][]? Prices { get; set; }
        public decimal AvgPriceOut { get; set; }
        public decimal AvgPriceIn { get; set; }
    }
}
