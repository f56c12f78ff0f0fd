/*
 * Holds a margin account summary and its closed positions; the two collections are created with
 * the object and have no setters, so code fills them in place rather than assigning new ones.
 */
using System;
using System.Collections.Generic;

namespace CryptoApp.Services.DataObjects
{
    public class BitfinexMarginStats
    {
        public Dictionary<string, decimal> TradableBalances { get; } = new();
        public decimal MarginBalance { get; set; }   
        public decimal MarginNet { get; set; }   
        public decimal MarginRequired { get; set; }   
        public decimal FrrDaily { get; set; }   
        public decimal MakerFee { get; set; }   
        public decimal TakerFee { get; set; }   
        public List<ClosedMarginPosition> ClosedPositions { get; } = new();
    }

    public class ClosedMarginPosition
    {
        public string Symbol { get; set; }
        public decimal Quantity { get; set; }      
        public decimal BasePrice { get; set; }      
        public decimal? ProfitLoss { get; set; }
        public decimal MarginFunding { get; set; }
        public DateTime? ClosedTime { get; set; }

        public string DisplaySymbol => Tools.FormatPairSymbol(Symbol);
        /// <summary>
        /// Only a negative quantity gives Short, so -0.5 reads Short and 0 reads Long.
        /// </summary>
        public string Side => Quantity < 0 ? "Short" : "Long";
    }
}
