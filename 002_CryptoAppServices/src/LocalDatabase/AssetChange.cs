/*
 * One step in a coin's holdings history: the new amount and its difference from before.
 */
using System;

namespace CryptoApp.Services.LocalDatabase
{
    public class AssetChange
    {
        public string CoingeckoApiId { get; set; }
        public DateTime Date { get; set; }
        public decimal NewAmount { get; set; }
        public decimal AmountChanged { get; set; }
    }
}
