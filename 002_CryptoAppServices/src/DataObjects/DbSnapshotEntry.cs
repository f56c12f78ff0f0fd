/*
 * Dated portfolio snapshot with values in BTC and total market cap. Crypto figures are derived
 * from cash, so value 1000 with cash 200 gives TotalCrypto 800.
 */
using System;

namespace CryptoApp.Services.DataObjects;
public class DbSnapshotEntry
{
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public decimal PortfolioValue { get; set; }
    public decimal PortfolioValueInBTC { get; set; }
    public decimal TotalMarketCapValue { get; set; }
    public decimal CashPercent { get; set; }
    public decimal TotalCash { get; set; }
    public decimal TotalCrypto { get { return PortfolioValue - TotalCash; } }

    public decimal CryptoPercent { get { return 100m - CashPercent; } }
}
