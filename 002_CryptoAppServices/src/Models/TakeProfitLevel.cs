/*
 * Take-profit target given as a price distance, an optional fractional percent distance and an
 * absolute target position size in USD.
 */
namespace CryptoApp.Services.Models
{
    public sealed class TakeProfitLevel
    {
        public decimal PriceDistance { get; set; }               // e.g. 200           
        public decimal PercentDistance { get; set; }             // e.g. 0.01, meaning 1%
        public decimal TargetPositionSizeUsd { get; set; }       // e.g. 2000  (absolute)

        /// <summary>
        /// PercentDistance stays 0 with this overload.
        /// </summary>
        public TakeProfitLevel(decimal priceDistance, decimal targetPositionSizeUsd)
        {
            PriceDistance = priceDistance;
            TargetPositionSizeUsd = targetPositionSizeUsd;
        }

        public TakeProfitLevel(decimal priceDistance, decimal percentDistance, decimal targetPositionSizeUsd)
        {
            PriceDistance = priceDistance;
            PercentDistance = percentDistance;
            TargetPositionSizeUsd = targetPositionSizeUsd;
        }

        /// <summary>
        /// Leaves all three values at 0, for use with serializers or object initializers.
        /// </summary>
        public TakeProfitLevel()
        {
        }
    }
}
