/*
 * Open order from Binance, Kraken, Bitfinex or Mexc, normalized into one shape. Direction, type
 * and context are stored as strings, alongside a signed USD value. Each constructor also takes the
 * asset's current price, which Xfactor and DistanceToCurrentPercentage compare against the order
 * price. The parameterless constructor leaves every field at its default.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System;
using System.Linq;

namespace CryptoApp.Services.DataObjects;
public class DbPendingOrder
{
    public int Id { get; set; }
    public DbPendingOrder() { }

    public DbPendingOrder(Binance.Net.Objects.Models.Spot.BinanceOrder order, decimal currentPrice)
    {
        AssetCurrentPrice = currentPrice;
        // Quantity is stored unsigned in every constructor, and direction is kept separately.
        CoinCount = Math.Abs(order.Quantity);
        Exchange = "Binance";
        Context = "Exchange";
        Symbol = order.Symbol;
        // Binance side and type are stored as their enum names.
        Direction = order.Side.ToString();
        OrderType = order.Type.ToString();
        // The Binance value is stored unsigned, while the Kraken, Bitfinex and Mexc constructors
        // make buys negative.
        ValueInUSD = Math.Abs(order.Price * order.Quantity);
        Price = order.Price;
    }

    public DbPendingOrder(Kraken.Net.Objects.Models.KrakenOrder order, decimal currentPrice, decimal exchangeRate)
    {
        AssetCurrentPrice = currentPrice;
        CoinCount = Math.Abs(order.Quantity);
        Exchange = "Kraken";
        Symbol = order.OrderDetails.Symbol;
        Direction = order.OrderDetails.Side == Kraken.Net.Enums.OrderSide.Buy ? "Buy" : "Sell";
        OrderType = order.OrderDetails.Type.ToString();
        Price = order.OrderDetails.Price;
        // Kraken buys are negative and sells positive, scaled by exchangeRate. For example, a buy
        // of 2 at 10 with a rate of 1.1 gives -22.
        ValueInUSD = order.OrderDetails.Side == Kraken.Net.Enums.OrderSide.Buy ? order.OrderDetails.Price * order.Quantity * -1 * exchangeRate : order.OrderDetails.Price * order.Quantity * exchangeRate;
        Context = "Exchange";
    }

    public DbPendingOrder(Bitfinex.Net.Objects.Models.BitfinexOrder order, decimal currentPrice)
    {
        AssetCurrentPrice = currentPrice;
        CoinCount = Math.Abs(order.Quantity);
        Exchange = "Bitfinex";
        Symbol = order.Symbol;
        // Bitfinex encodes side in the quantity sign, with positive meaning buy. The value is
        // negated, so a buy of 2 at 10 gives -20 and a sell of -2 at 10 gives 20.
        Direction = order.Quantity > 0 ? "Buy" : "Sell";
        OrderType = ConvertOrderTypeToString(order.Type);
        Price = order.Price;
        ValueInUSD = order.Price * order.Quantity * -1;
        // Types listed in IsBitfinexMarginOrderType become Margin, and all other types become
        // Exchange.
        Context = IsBitfinexMarginOrderType(order.Type) ? "Margin" : "Exchange";
    }

    /// <summary>
    /// Matches only the six plain, non-Exchange-prefixed order types named below.
    /// </summary>
    private static bool IsBitfinexMarginOrderType(Bitfinex.Net.Enums.OrderType type)
    {
        return type == Bitfinex.Net.Enums.OrderType.Limit ||
               type == Bitfinex.Net.Enums.OrderType.Market ||
               type == Bitfinex.Net.Enums.OrderType.Stop ||
               type == Bitfinex.Net.Enums.OrderType.StopLimit ||
               type == Bitfinex.Net.Enums.OrderType.TrailingStop ||
               type == Bitfinex.Net.Enums.OrderType.FillOrKill;
    }

    public DbPendingOrder(Mexc.Net.Objects.Models.Spot.MexcOrder order, decimal currentPrice)
    {
        AssetCurrentPrice = currentPrice;
        CoinCount = Math.Abs(order.Quantity);
        Exchange = "Mexc";
        Symbol = order.Symbol;
        Direction = order.Side == Mexc.Net.Enums.OrderSide.Buy ? "Buy" : "Sell";
        OrderType = order.OrderType.ToString();
        Price = order.Price;
        // Mexc buys are negative and sells positive, with no currency conversion.
        var usdSign = order.Side == Mexc.Net.Enums.OrderSide.Buy ? -1 : 1;
        ValueInUSD = order.Price * order.Quantity * usdSign;
        Context = "Exchange";
    }


    /// <summary>
    /// Maps ExchangeLimit to Limit, and both ExchangeStop and Stop to StopLoss. Every other type
    /// keeps its enum name.
    /// </summary>
    private string ConvertOrderTypeToString(Bitfinex.Net.Enums.OrderType type)
    {
        var original = type.ToString();
        switch(type)
        {
            case Bitfinex.Net.Enums.OrderType.ExchangeLimit:
                return "Limit";
            case Bitfinex.Net.Enums.OrderType.ExchangeStop:
                return "StopLoss";
            case Bitfinex.Net.Enums.OrderType.Stop:
                return "StopLoss";

            default:
                return original;
        }
    }

    internal string ToCsvRow()
    {
        // Numbers use default decimal ToString, so their format follows the current culture.
        return String.Join(",", new string[] { this.Exchange, this.Context, this.Symbol, this.Direction, this.OrderType, this.CoinCount.ToString(), this.Price.ToString(), this.Xfactor.ToString(), this.ValueInUSD.ToString() });
    }

    public decimal AssetCurrentPrice { get; set; }
    public decimal CoinCount { get; set; }
    public decimal DownSideValue { get; set; }
    public decimal UpSideValue { get; set; }
    public decimal Price { get; set; }

    /// <summary>
    /// Order price over current price, rounded to two decimals. For example, 110 against 100 gives
    /// 1.1, and a zero current price gives 0.
    /// </summary>
    public decimal Xfactor { get { return this.AssetCurrentPrice == 0 ? 0 : Decimal.Round(this.Price / this.AssetCurrentPrice, 2); } }

    public string Exchange { get; set; }
    public string Context { get; set; }
    public string Symbol { get; set; }

    [NotMapped]
    public string DisplaySymbol
    {
        get { return Tools.FormatPairSymbol(Symbol); }
    }

    /// <summary>Order price vs current price — negative means below current.</summary>
    [NotMapped]
    public decimal? DistanceToCurrentPercentage
    {
        get
        {
            // Returns null when no current price is known. Example: an order at 90 with a current
            // price of 100 gives -10.
            if (AssetCurrentPrice == 0)
                return null;
            return (Price - AssetCurrentPrice) / AssetCurrentPrice * 100m;
        }
    }

    public string OrderType { get; set; }
    public string Direction { get; set; }
    public decimal ValueInUSD { get; set; }
    public string ValueInBaseCurrency
    {
        get
        {
            // Built from unsigned CoinCount times Price, with the sign taken from Direction. It
            // does not depend on ValueInUSD.
            var signedValue = Tools.RoundPrice((CoinCount * Price) * Tools.ConvertOrderDirectionToInt(Direction));
            // The last three characters are compared case-sensitively, and only exact USD gets
            // dollar formatting. Any other suffix, such as SDT from BTCUSDT, is appended after the
            // number.
            var secondCurrency = Symbol.Substring(Symbol.Length - 3);
            if(secondCurrency == "USD")
                return Tools.DecToUsd(signedValue);
            else
                return signedValue + secondCurrency;

        }
    }
}
