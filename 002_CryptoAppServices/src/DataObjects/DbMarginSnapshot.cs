/*
 * Point-in-time record of one exchange's margin account: equity, required equity, net equity
 * margin, total PnL, funding cost, position value and collateral value.
 */
using System;

namespace CryptoApp.Services.DataObjects;

public class DbMarginSnapshot
{
    public int Id { get; set; }
    public DateTime RecordDate { get; set; }
    public string Exchange { get; set; }
    public decimal Equity { get; set; }
    public decimal RequiredEquity { get; set; }
    public decimal NetEquityMargin { get; set; }
    public decimal TotalPnl { get; set; }
    public decimal FundingCost { get; set; }
    public decimal PositionValue { get; set; }
    public decimal CollateralValue { get; set; }
}
