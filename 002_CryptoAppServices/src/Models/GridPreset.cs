/*
 * Named group of orders for one symbol and side, each order with a price and a USD size. The class
 * also derives a total size, an order count and a price-range string for display.
 */
using System.Collections.Generic;
using System.Linq;

namespace CryptoApp.Services.Models
{
    public class GridPreset
    {
        public string Name { get; set; } = string.Empty;
        public string Symbol { get; set; } = string.Empty;
        public string Side { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool ExecuteFirstOrderAtMarket { get; set; }
        public List<GridOrder> Orders { get; set; } = new();

        // Total size
        public decimal TotalSizeUsd => Orders?.Sum(o => o.SizeUsd) ?? 0;
        /// <summary>
        /// Both this count and TotalSizeUsd fall back to 0 if Orders was set to null.
        /// </summary>
        public int OrderCount => Orders?.Count ?? 0;

        // Price range for display
        public string PriceRange
        {
            get
            {
                if (Orders == null || Orders.Count == 0)
                    return "-";
                var min = Orders.Min(o => o.Price);
                var max = Orders.Max(o => o.Price);
                // Example: prices 10 and 12.5 give "$10.00 - $12.50"; a single distinct price of
                // 10 gives "$10.00".
                return min == max ? $"${min:F2}" : $"${min:F2} - ${max:F2}";
            }
        }
    }

    public class GridOrder
    {
        public decimal Price { get; set; }
        public decimal SizeUsd { get; set; }
        public string? Note { get; set; }
    }
}
