/*
 * Data holders for exchange results (orders, trades, tickers, positions, balances, candles), plus
 * types bound to JSON for an account-log response and a candles response. The JSON types map wire
 * names onto properties through JsonPropertyName attributes read by System.Text.Json. KrakenCandle
 * receives prices and volume as strings. It exposes parsed decimals and a UTC time through
 * computed properties marked JsonIgnore, so these are left out when the object is serialized.
 * Apart from these conversions and TradeHistoryEntry's notional value, the types carry no
 * behaviour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Services
{
    /// <summary>
    /// Represents an open derivatives order from the exchange.
    /// </summary>
    public class OpenOrderData
    {
        public string OrderId { get; set; } = string.Empty;
        public string Symbol { get; set; } = string.Empty;
        public string Side { get; set; } = string.Empty; // BUY or SELL
        public string Type { get; set; } = string.Empty; // LIMIT, MARKET, STOP, etc
        public decimal Quantity { get; set; }
        /// <summary>
        /// Nullable, so an order without a price can be represented.
        /// </summary>
        public decimal? Price { get; set; }
        public bool ReduceOnly { get; set; }
        /// <summary>
        /// This property has an internal setter and no initializer. It stays null unless code in
        /// this assembly sets it, unlike the other string members, which start empty.
        /// </summary>
        public string PositionSide { get; internal set; }
    }

    /// <summary>
    /// Represents a closed order from trade history.
    /// </summary>
    public class TradeHistoryEntry
    {
        public string Symbol { get; set; } = string.Empty;
        public string Side { get; set; } = string.Empty;
        public decimal EntryPrice { get; set; }
        public decimal ClosePrice { get; set; }
        public decimal Quantity { get; set; }
        public decimal Commission { get; set; }
        public string CommissionAsset { get; set; } = string.Empty;
        public decimal RealizedPnl { get; set; }
        public DateTime EntryTime { get; set; }
        public DateTime CloseTime { get; set; }
        public long TradeId { get; set; }
        public long OrderId { get; set; }
        /// <summary>
        /// Notional at entry price, computed from the absolute quantity so that a negative quantity
        /// still gives a positive value: -0.5 at 60000 gives 30000.
        /// </summary>
        public decimal ValueUsd => Math.Abs(Quantity) * EntryPrice;
    }

    /// <summary>
    /// Represents 24-hour statistics for a symbol.
    /// </summary>
    public class Ticker24hData
    {
        public string Symbol { get; set; } = string.Empty;
        public decimal LastPrice { get; set; }
        public decimal PriceChangePercent { get; set; }
        public decimal Volume { get; set; }
        public decimal QuoteVolume { get; set; }
    }

    /// <summary>
    /// Represents position data from the exchange.
    /// </summary>
    public class PositionData
    {
        public string Symbol { get; set; } = string.Empty;
        public decimal Balance { get; set; }  // symbols size from API
        public decimal ProfitAndLoss { get; set; }
        public decimal EntryPrice { get; set; }
        public decimal MarkPrice { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>
        /// Defaults to BOTH when the source does not set a side.
        /// </summary>
        public string PositionSide { get; set; } = "BOTH";
    }
  
    /// <summary>
    /// Represents balance information for multiple assets.
    /// </summary>
    public class BalanceData
    {
        /// <summary>
        /// Starts as an empty dictionary rather than null, so lookups on a fresh instance need no
        /// null check.
        /// </summary>
        public Dictionary<string, decimal> Balances { get; set; } = new();

    }

    /// <summary>
    /// OHLCV candlestick data
    /// </summary>
    public class CandleData
    {
        /// <summary>
        /// Properties match KrakenCandle's computed Time, Open, High, Low, Close and Volume by name
        /// and type, so a candle can be copied across one member at a time.
        /// </summary>
        public DateTime Time { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal Volume { get; set; }
    }

/// <summary>
/// Top-level account-log payload. Logs starts as an empty list, so a response without that field
/// deserializes with no entries.
/// </summary>
public sealed class AccountLogResponse
{
    [JsonPropertyName("accountUid")]
    public string AccountUid { get; set; } = string.Empty;

    [JsonPropertyName("logs")]
    public List<AccountLogEntry> Logs { get; set; } = new();
}

/// <summary>
/// One entry of the account log. Fields that apply only to some entries are nullable and
/// deserialize as null when absent. Date, Id, NewBalance and OldBalance are non-nullable and fall
/// back to their default values when missing.
/// </summary>
public sealed class AccountLogEntry
{
    [JsonPropertyName("asset")]
    public string Asset { get; set; } = string.Empty;

    [JsonPropertyName("booking_uid")]
    public string BookingUid { get; set; } = string.Empty;

    [JsonPropertyName("contract")]
    public string? Contract { get; set; }

    [JsonPropertyName("collateral")]
    public string? Collateral { get; set; }

    /// <summary>
    /// Read by System.Text.Json's DateTime converter, which expects an ISO 8601 string.
    /// </summary>
    [JsonPropertyName("date")]
    public DateTime Date { get; set; }

    [JsonPropertyName("execution")]
    public string? Execution { get; set; }

    [JsonPropertyName("fee")]
    public decimal? Fee { get; set; }

    [JsonPropertyName("funding_rate")]
    public decimal? FundingRate { get; set; }

    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("info")]
    public string Info { get; set; } = string.Empty;

    [JsonPropertyName("margin_account")]
    public string MarginAccount { get; set; } = string.Empty;

    [JsonPropertyName("mark_price")]
    public decimal? MarkPrice { get; set; }

    [JsonPropertyName("new_average_entry_price")]
    public decimal? NewAverageEntryPrice { get; set; }

    [JsonPropertyName("new_balance")]
    public decimal NewBalance { get; set; }

    [JsonPropertyName("old_average_entry_price")]
    public decimal? OldAverageEntryPrice { get; set; }

    [JsonPropertyName("old_balance")]
    public decimal OldBalance { get; set; }

    [JsonPropertyName("realized_funding")]
    public decimal? RealizedFunding { get; set; }

    [JsonPropertyName("realized_pnl")]
    public decimal? RealizedPnl { get; set; }

    [JsonPropertyName("trade_price")]
    public decimal? TradePrice { get; set; }

    [JsonPropertyName("conversion_spread_percentage")]
    public decimal? ConversionSpreadPercentage { get; set; }

    [JsonPropertyName("liquidation_fee")]
    public decimal? LiquidationFee { get; set; }

    [JsonPropertyName("position_uid")]
    public string? PositionUid { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }
}
    /// <summary>
    /// Candles starts as an empty list, so a payload without that field yields no candles rather
    /// than null.
    /// </summary>
    public sealed class CandlesResponse
    {
        [JsonPropertyName("candles")]
        public List<KrakenCandle> Candles { get; set; } = new();

        [JsonPropertyName("more_candles")]
        public bool MoreCandles { get; set; }
    }

    /// <summary>
    /// Candle as received on the wire: time as Unix milliseconds, open, high, low, close and volume
    /// as strings.
    /// </summary>
    public sealed class KrakenCandle
    {
        [JsonPropertyName("time")]
        public long TimeUnixMilliseconds { get; set; }

        [JsonPropertyName("open")]
        public string OpenString { get; set; } = string.Empty;

        [JsonPropertyName("high")]
        public string HighString { get; set; } = string.Empty;

        [JsonPropertyName("low")]
        public string LowString { get; set; } = string.Empty;

        [JsonPropertyName("close")]
        public string CloseString { get; set; } = string.Empty;

        [JsonPropertyName("volume")]
        public string VolumeString { get; set; } = string.Empty;

        /// <summary>
        /// Converts milliseconds since the Unix epoch to a UTC DateTime. A value of 60000 is one
        /// minute after the epoch.
        /// </summary>
        [JsonIgnore]
        public DateTime Time => DateTimeOffset.FromUnixTimeMilliseconds(TimeUnixMilliseconds).UtcDateTime;

        /// <summary>
        /// Parses with the invariant culture, so a dot is always the decimal separator.
        /// NumberStyles.Any also accepts signs, thousands separators, currency symbols and
        /// exponents. Text that fails to parse yields 0 instead of throwing, so a zero here may
        /// come from bad input.
        /// </summary>
        [JsonIgnore]
        public decimal Open => decimal.TryParse(OpenString, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0m;

        /// <summary>
        /// Same parsing rule as Open: invariant culture, and 0 when parsing fails.
        /// </summary>
        [JsonIgnore]
        public decimal High => decimal.TryParse(HighString, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0m;

        /// <summary>
        /// Same parsing rule as Open: invariant culture, and 0 when parsing fails.
        /// </summary>
        [JsonIgnore]
        public decimal Low => decimal.TryParse(LowString, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0m;

        /// <summary>
        /// Same parsing rule as Open: invariant culture, and 0 when parsing fails.
        /// </summary>
        [JsonIgnore]
        public decimal Close => decimal.TryParse(CloseString, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0m;

        /// <summary>
        /// Same parsing rule as Open. A volume of 0 cannot be told apart from text that failed to
        /// parse.
        /// </summary>
        [JsonIgnore]
        public decimal Volume => decimal.TryParse(VolumeString, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0m;
    }



}
