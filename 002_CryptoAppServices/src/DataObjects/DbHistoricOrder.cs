/*
 * Executed order record that formats itself for display and CSV export. It compares itself with
 * another order by execution time to the second, symbol and direction.
 */
using System.Linq;
using System;

namespace CryptoApp.Services.DataObjects;
public class DbHistoricOrder
{
    public int Id { get; set; }
    public decimal fees { get; set; }
    public decimal AvgExecutedPrice { get; set; }
    public int SubTradeCount { get; set; }
    public decimal ExecutedAmount { get; set; }
    public decimal UsdChange { get; set; }

    public string ValueInBaseCurrency
    {
        get
        {
            // The absolute executed value is signed by Tools.ConvertOrderDirectionToInt(Direction)
            // and then rounded by Tools.RoundPrice.
            var signedValue = Tools.RoundPrice(Math.Abs(ExecutedAmount * AvgExecutedPrice) * Tools.ConvertOrderDirectionToInt(Direction));

            // The quote currency comes from the end of Symbol: first the last three letters,
            // lowercased. If those are in neither Tools.StableCoinList nor Tools.FiatList, the
            // last four letters are used instead. For example, BTCUSDT gives sdt, then usdt if sdt
            // is not listed.
            var secondCurrency = Symbol.Substring(Symbol.Length - 3).ToLower();
            if (!Tools.StableCoinList.Contains(secondCurrency) && !Tools.FiatList.Contains(secondCurrency) && Symbol.Length >= 4)
            {
                secondCurrency = Symbol.Substring(Symbol.Length - 4).ToLower();
            }

            // Only lowercase usd gets dollar formatting. Any other code is appended directly after
            // the number.
            if (secondCurrency == "usd")
                return Tools.DecToUsd(signedValue);
            else
                return signedValue + secondCurrency;
        }
    }
    public string Symbol { get; set; }
    public DateTime ExecutedTime { get; set; }
    public string Exchange { get; set; }
    public string Context { get; set; }
    public string Direction { get; set; }
    public string OrderType { get; set; }

    public bool IsUserAdded { get; set; }
    public string FormatedValue
    {
        get
        {
            return this.ToCsvRow();
        }

    }
    public string ToCsvRow()
    {
        return String.Join(",", new string[] { ExecutedTime.ToString("dd/MM/yyyy HH:mm:ss"), Exchange, Context, Symbol, Direction, OrderType, ExecutedAmount.ToString(), AvgExecutedPrice.ToString(), UsdChange.ToString() });
    }

    public bool IsTheSame(DbHistoricOrder item)
    {
        // Both times pass through the same seconds-precision format, so orders that differ only
        // below one second count as the same.
        return ExecutedTime.ToString("dd/MM/yyyy HH:mm:ss") == item.ExecutedTime.ToString("dd/MM/yyyy HH:mm:ss") && Symbol == item.Symbol && Direction == item.Direction;
    }
}
