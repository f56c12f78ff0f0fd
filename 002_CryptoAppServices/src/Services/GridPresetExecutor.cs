using CryptoApp.Services.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CryptoApp.Services.Services
{
    /// <summary>
    /// Executes grid presets by placing orders
    /// </summary>
    public class GridPresetExecutor
    {
        private readonly IFuturesService _futuresService;

        public GridPresetExecutor(IFuturesService futuresService)
        {
            _futuresService = futuresService ?? throw new ArgumentNullException(nameof(futuresService));
        }

        /// <summary>
        /// Execute a preset by placing all grid orders
        /// </summary>
        public async Task<ExecutionResult> ExecutePresetAsync(
            GridPreset preset,
            decimal currentMarketPrice,
            CancellationToken ct = default)
        {
            // Reads preset.Name before the try block, so a null preset throws
            // ArgumentNullException or NullReferenceException here instead of coming back as a
            // result with Error set.
            var result = new ExecutionResult { PresetName = preset.Name };

            try
            {
                // Validate preset
                if (string.IsNullOrWhiteSpace(preset.Symbol))
                {
                    result.Error = "Symbol is required";
                    return result;
                }

                if (preset.Orders == null || preset.Orders.Count == 0)
                {
                    result.Error = "Preset has no orders defined";
                    return result;
                }

                if (currentMarketPrice <= 0)
                {
                    result.Error = "Invalid market price. Please ensure symbol is loaded with live price data.";
                    return result;
                }

                // Determine if orders are valid relative to current market price
                bool isBuyOrder = preset.Side.Equals("Buy", StringComparison.OrdinalIgnoreCase);
                
                // For BUY orders: all limit orders must be BELOW current market price (otherwise they execute immediately as market)
                // For SELL orders: all limit orders must be ABOVE current market price
                var validOrders = new List<GridOrder>();
                var skippedDetails = new List<string>();

                foreach (var order in preset.Orders)
                {
                    // First order is always kept when it is to be executed at market
                    if (preset.Orders.IndexOf(order) == 0 && preset.ExecuteFirstOrderAtMarket)
                    {
                        validOrders.Add(order);
                        continue;
                    }

                    bool shouldSkip = false;
                    // An order priced exactly at the market counts as crossing and is skipped, for
                    // both sides.
                    if (isBuyOrder && order.Price >= currentMarketPrice)
                    {
                        shouldSkip = true;
                    }
                    else if (!isBuyOrder && order.Price <= currentMarketPrice)
                    {
                        shouldSkip = true;
                    }

                    if (shouldSkip)
                    {
                        // Skipped prices are shown with two decimals, so a price like 0.0825
                        // appears as "$0.08" here.
                        skippedDetails.Add($"${order.Price:F2}");
                        result.SkippedOrders++;
                        Console.WriteLine($"  ⚠️ SKIPPED: {preset.Side} @ ${order.Price:F2} (would execute at market)");
                    }
                    else
                    {
                        validOrders.Add(order);
                    }
                }

                // If no valid orders, fail the preset
                if (validOrders.Count == 0)
                {
                    // This message reports all preset orders as crossing, though the first one may
                    // have been exempted by the market rule above.
                    result.Error = $"❌ All {preset.Orders.Count} orders would execute at market price (${currentMarketPrice:F2}). " +
                                 $"No valid limit orders to place. For {preset.Side.ToUpper()} orders, limit prices must be " +
                                 $"{(isBuyOrder ? "BELOW" : "ABOVE")} current market price.";
                    return result;
                }

                // Cancel existing orders for this symbol and side before placing new ones
                Console.WriteLine($"📋 Canceling existing {preset.Side} orders for {preset.Symbol}...");
                // Existing orders are cancelled only once there is at least one new order to place,
                // so a run whose orders are all skipped leaves the working orders in place.
                var cancelResult = await _futuresService.CancelOpenOrdersForSymbolAsync(preset.Symbol, preset.Side, ct);
                // A non-null return from the cancel call is treated as a warning only, and
                // placement continues.
                if (cancelResult != null)
                {
                    result.Warnings.Add($"Cancel orders warning: {cancelResult}");
                }

                // Sort by price - for BUY descending (closer to market first), for SELL ascending
                var orderedOrders = isBuyOrder 
                    ? new List<GridOrder>(validOrders.OrderByDescending(o => o.Price))
                    : new List<GridOrder>(validOrders.OrderBy(o => o.Price));

                Console.WriteLine($"📊 Placing {orderedOrders.Count} valid orders " +
                                $"(first as {(preset.ExecuteFirstOrderAtMarket ? "MARKET" : "LIMIT")})...");
                
                if (result.SkippedOrders > 0)
                {
                    Console.WriteLine($"⚠️ {result.SkippedOrders} order(s) skipped: {string.Join(", ", skippedDetails)}");
                }

                // Execute all valid orders
                for (int i = 0; i < orderedOrders.Count; i++)
                {
                    var order = orderedOrders[i];

                    string? orderError;
                    
                    // First order in filtered list: execute at MARKET if requested
                    if (i == 0 && preset.ExecuteFirstOrderAtMarket)
                    {
                        // Only index 0 of the sorted list can go out as a market order; every
                        // other order is placed as a limit.
                        orderError = await PlaceMarketOrder(preset, order, currentMarketPrice, ct);
                    }
                    else
                    {
                        orderError = await PlaceLimitOrder(preset, order, ct);
                    }

                    // A failed order is counted and recorded, and the loop moves on to the
                    // remaining orders instead of stopping.
                    if (orderError != null)
                    {
                        result.FailedOrders++;
                        result.Errors.Add($"Order at ${order.Price} ({order.SizeUsd} USD): {orderError}");
                    }
                    else
                    {
                        result.SuccessfulOrders++;
                    }

                    // Small delay between orders to avoid rate limiting
                    await Task.Delay(50, ct);
                }

                // Success needs at least one placed order and no failures; skipped orders do not
                // count against it.
                result.Success = result.FailedOrders == 0 && result.SuccessfulOrders > 0;
                return result;
            }
            catch (Exception ex)
            {
                result.Error = $"Execution failed: {ex.Message}";
                return result;
            }
        }

        private async Task<string?> PlaceMarketOrder(GridPreset preset, GridOrder order, decimal currentMarketPrice, CancellationToken ct)
        {
            try
            {
                var qtyPrecision = _futuresService.GetQuantityPrecision(preset.Symbol);

                // Calculate quantity from USD amount at the live price the market order fills near
                decimal quantity = Math.Round(order.SizeUsd / currentMarketPrice, qtyPrecision);

                Console.WriteLine($"  → [MARKET] {preset.Side} {quantity} " + 
                                $"(~${order.SizeUsd}) {(string.IsNullOrWhiteSpace(order.Note) ? "" : $"[{order.Note}]")}");

                return await _futuresService.PlaceOrderAsync(
                    preset.Symbol,
                    preset.Side,
                    quantity,
                    "Market",
                    null, // No price for market orders
                    false,
                    null,
                    ct);
            }
            catch (Exception ex)
            {
                // Exceptions become the error text, so the caller counts this order as failed
                // rather than aborting the whole run.
                return ex.Message;
            }
        }

        private async Task<string?> PlaceLimitOrder(GridPreset preset, GridOrder order, CancellationToken ct)
        {
            try
            {
                // When the symbol has no tick size, 0.01 is used. A zero tick size would throw
                // DivideByZeroException, which is caught below and reported as this order's error.
                var tickSize = _futuresService.GetTickSize(preset.Symbol) ?? 0.01m;
                var qtyPrecision = _futuresService.GetQuantityPrecision(preset.Symbol);

                // Round price to tick size
                decimal roundedPrice = Math.Round(order.Price / tickSize, 0) * tickSize;

                // Calculate quantity
                decimal quantity = Math.Round(order.SizeUsd / roundedPrice, qtyPrecision);

                Console.WriteLine($"  → [LIMIT] {preset.Side} {quantity} @ ${roundedPrice} " +
                                $"(${order.SizeUsd}) {(string.IsNullOrWhiteSpace(order.Note) ? "" : $"[{order.Note}]")}");

                return await _futuresService.PlaceOrderAsync(
                    preset.Symbol,
                    preset.Side,
                    quantity,
                    "Limit",
                    roundedPrice,
                    false,
                    null,
                    ct);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Represents the result of executing a preset
        /// </summary>
        public class ExecutionResult
        {
            public string PresetName { get; set; } = "";
            public bool Success { get; set; }
            public int SuccessfulOrders { get; set; }
            public int FailedOrders { get; set; }
            public int SkippedOrders { get; set; }
            public List<string> Errors { get; set; } = new();
            public List<string> Warnings { get; set; } = new();
            public string? Error { get; set; }

            public string GetSummary()
            {
                // Error takes priority over the counts, so a failed run shows only the message.
                if (!string.IsNullOrEmpty(Error))
                    return $"❌ {Error}";

                if (Success)
                {
                    var summary = $"✅ {SuccessfulOrders} orders placed successfully";
                    if (SkippedOrders > 0)
                        summary += $" ({SkippedOrders} skipped - would execute at market)";
                    return summary;
                }

                // Reached whenever Success is false, including the case of zero placed and zero
                // failed orders.
                return $"⚠️ Partial: {SuccessfulOrders} succeeded, {FailedOrders} failed" +
                       (SkippedOrders > 0 ? $", {SkippedOrders} skipped" : "");
            }
        }
    }
}
