/*
 * Margin position with stored exchange figures plus NotMapped values derived from them for
 * display. CreateTime, CurrentPrice, TakeProfitPrice and the collateral fields are set at runtime.
 * Derived percentages and display strings fall back to null or a dash when their inputs are zero
 * or missing.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System;

namespace CryptoApp.Services.DataObjects;
public class DbMarginPosition
{
    public int Id { get; set; }
    public string Symbol { get; set; }
    public decimal Quantity { get; set; }
    public decimal BasePrice { get; set; }
    public decimal MarginFunding { get; set; }

    public decimal ProfitLoss { get; set; }
    public decimal ProfitLossPercentage { get; set; }
    public decimal LiquidationPrice { get; set; }

    /// <summary>
    /// The internal setter restricts writes to this assembly. ProfitLossInUsd and
    /// MarginFundingInUsd below follow the same rule.
    /// </summary>
    public decimal Volume { get; internal set; }

    [NotMapped]
    public decimal ProfitLossInUsd { get; internal set; }

    [NotMapped]
    public decimal MarginFundingInUsd { get; internal set; }
    public decimal Leverage { get; set; }

    [NotMapped]
    public decimal CurrentPrice { get; set; }

    [NotMapped]
    public decimal? TakeProfitPrice { get; set; }

    [NotMapped]
    public DateTime? CreateTime { get; set; }

    [NotMapped]
    public string MarginFundingTypeName { get; set; }

    [NotMapped]
    public decimal Collateral { get; set; }

    [NotMapped]
    public decimal MinCollateral { get; set; }

    /// <summary>
    /// A missing CreateTime, or one before 2010, is invalid. An invalid time disables age and
    /// per-day funding.
    /// </summary>
    [NotMapped]
    public bool HasValidCreateTime => CreateTime.HasValue && CreateTime.Value.Year >= 2010;

    [NotMapped]
    public double AgeDays => HasValidCreateTime ? Math.Max((DateTime.UtcNow - CreateTime.Value).TotalDays, 0) : 0;

    /// <summary>
    /// Example: 3.6 days shows "4 d", and anything under one day shows "&lt; 1 d".
    /// </summary>
    [NotMapped]
    public string AgeDisplay => HasValidCreateTime ? (AgeDays >= 1 ? $"{AgeDays:0} d" : "< 1 d") : "—";

    /// <summary>
    /// Spreads MarginFundingInUsd evenly over the age. The value stays null until the position is
    /// at least one day old.
    /// </summary>
    [NotMapped]
    public decimal? FundingPerDayUsd => HasValidCreateTime && AgeDays >= 1
        ? Math.Round(MarginFundingInUsd / (decimal)AgeDays, 2)
        : null;

    [NotMapped]
    public decimal MaintenanceRequirementUsd
    {
        get
        {
            // A positive MinCollateral is returned as is. Otherwise the getter takes the absolute
            // notional at CurrentPrice, or at BasePrice when CurrentPrice is zero, times 5% for
            // tBTC symbols and 15% for all others. Example: quantity 2 at 30000 on tBTC gives
            // 3000.
            if (MinCollateral > 0)
                return MinCollateral;
            var price = (CurrentPrice != 0) ? CurrentPrice : BasePrice;
            var rate = Symbol != null && Symbol.StartsWith("tBTC") ? 0.05m : 0.15m;
            return Math.Round(Math.Abs(price * Quantity) * rate, 2);
        }
    }

    /// <summary>
    /// Example: base 100, funding 5 and quantity 10 give 99.5. The value is null when quantity is
    /// zero.
    /// </summary>
    [NotMapped]
    public decimal? BreakEvenPrice => Quantity != 0 ? BasePrice - (MarginFunding / Quantity) : null;

    [NotMapped]
    public string BreakEvenDisplay
    {
        get
        {
            if (!BreakEvenPrice.HasValue)
                return "—";

            var raw = BreakEvenPrice.Value;
            decimal rounded;
            if (Math.Abs(raw) >= 1)
                rounded = Math.Round(raw, 2);
            else
            {
                // Values below 1 keep about four significant digits. For example, 0.0123456 has a
                // Log10 floor of -2, so it rounds to 5 decimals, giving 0.01235. Zero substitutes
                // 1 so Log10 stays defined, and the digit count is clamped to 0–15.
                var digits = 3 - (int)Math.Floor(Math.Log10((double)Math.Abs(raw == 0 ? 1 : raw)));
                rounded = Math.Round(raw, Math.Min(Math.Max(digits, 0), 15));
            }

            return Tools.DecToUsd(rounded);
        }
    }

    [NotMapped]
    public string Side => Quantity < 0 ? "Short" : "Long";

    [NotMapped]
    public string DisplaySymbol
    {
        get { return Tools.FormatPairSymbol(Symbol); }
    }

    [NotMapped]
    public decimal? DistanceToLiquidationPercentage
    {
        get
        {
            // Signed percent relative to the current price. For example, liquidation at 80 with a
            // current price of 100 gives -20.
            if (LiquidationPrice == 0 || CurrentPrice == 0)
                return null;
            return (LiquidationPrice - CurrentPrice) / CurrentPrice * 100m;
        }
    }

    [NotMapped]
    public decimal? TakeProfitDistancePercentage
    {
        get
        {
            if (TakeProfitPrice == null || CurrentPrice == 0)
                return null;
            return (TakeProfitPrice.Value - CurrentPrice) / CurrentPrice * 100m;
        }
    }

    [NotMapped]
    public string LiquidationDisplay
    {
        get
        {
            if (LiquidationPrice == 0)
                return "—";
            var price = Tools.DecToUsd(Tools.RoundPrice(LiquidationPrice));
            if (!DistanceToLiquidationPercentage.HasValue)
                return price;
            // The sign is always shown with one decimal, for example "+12.5%" or "-3.0%".
            return $"{price}  ({DistanceToLiquidationPercentage.Value:+0.0;-0.0}%)";
        }
    }

    [NotMapped]
    public string TakeProfitDisplay
    {
        get
        {
            if (TakeProfitPrice == null)
                return "—";
            var price = Tools.DecToUsd(Tools.RoundPrice(TakeProfitPrice.Value));
            if (!TakeProfitDistancePercentage.HasValue)
                return price;
            return $"{price}  ({TakeProfitDistancePercentage.Value:+0.0;-0.0}%)";
        }
    }
}
