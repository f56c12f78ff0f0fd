/*
 * Turns app and trading events into short HTML-formatted Telegram posts, each delivered through
 * the wrapped TelegramService's SendFormattedMessage, which adds the icon and title line. The four
 * plain log methods escape their free text before sending. The trading methods build their own
 * body markup with bold and code tags and format every money amount with two decimals. Icons come
 * from comparing the side with "Long" or "Buy" case-insensitively and from testing whether a PnL
 * is at least zero. The only state is the service and the app name used in titles.
 */
using CryptoApp.Services.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CryptoApp.Services.Services
{
    /// <summary>
    /// High-level logger that wraps TelegramService for trading events.
    /// </summary>
    public class TelegramLogger
    {
        private readonly TelegramService _telegramService;
        private readonly string _appName;

        public TelegramLogger(TelegramService telegramService, string appName)
        {
            // A missing service fails at construction. A null app name falls back to "CryptoApp",
            // so titles read like "CryptoApp - Info".
            _telegramService = telegramService ?? throw new ArgumentNullException(nameof(telegramService));
            _appName = appName ?? "CryptoApp";
        }

        /// <summary>
        /// Log general information
        /// </summary>
        public async Task LogInfo(string message)
        {
            // The text is HTML-encoded because it is sent with HTML parsing, so characters such as
            // "<" or "&" show literally instead of being read as markup.
            await _telegramService.SendFormattedMessage($"{_appName} - Info", System.Net.WebUtility.HtmlEncode(message), "ℹ️");
        }

        /// <summary>
        /// Log warnings
        /// </summary>
        public async Task LogWarning(string message)
        {
            await _telegramService.SendFormattedMessage($"{_appName} - Warning", System.Net.WebUtility.HtmlEncode(message), "⚠️");
        }

        /// <summary>
        /// Log errors
        /// </summary>
        public async Task LogError(string message)
        {
            await _telegramService.SendFormattedMessage($"{_appName} - Error", System.Net.WebUtility.HtmlEncode(message), "❌");
        }

        /// <summary>
        /// Log success messages
        /// </summary>
        public async Task LogSuccess(string message)
        {
            await _telegramService.SendFormattedMessage($"{_appName} - Success", System.Net.WebUtility.HtmlEncode(message), "✅");
        }

        /// <summary>
        /// Log trading order execution
        /// </summary>
        public async Task LogOrderExecuted(string symbol, string side, decimal quantity, decimal price, string orderType)
        {
            // Only "Buy", in any case, counts as buying. Every other side, including "Sell", gets
            // the red marker.
            string directionEmoji = side.Equals("Buy", StringComparison.OrdinalIgnoreCase) ? "🟢" : "🔴";
            // Value is quantity times price. For example, 0.5 at 60000 reads "$30000.00 @
            // $60000.00", with the side shown upper-cased.
            decimal value = quantity * price;
            var message = $"{directionEmoji} <b>{side.ToUpper()}</b> {symbol}: <b>${value:F2}</b> @ ${price:F2} ({orderType})";
            await _telegramService.SendFormattedMessage("📈 ORDER", message, "");
        }

        /// <summary>
        /// Log position opened
        /// </summary>
        public async Task LogPositionOpened(string symbol, string side, decimal quantity, decimal entryPrice)
        {
            // Only a case-insensitive "Long" gets the up chart, everything else the down chart.
            string sideIcon = side.Equals("Long", StringComparison.OrdinalIgnoreCase) ? "📈" : "📉";
            decimal value = quantity * entryPrice;
            var message = $"{sideIcon} <b>{side.ToUpper()}</b>\n" +
                         $"━━━━━━━━━━━━━━━━\n" +
                         $"💎 <b>{symbol}</b>\n" +
                         $"💵 Entry: <code>${entryPrice:F2}</code>\n" +
                         $"💰 Value: <code>${value:F2}</code>";
            await _telegramService.SendFormattedMessage("🟢 POSITION OPENED", message, "");
        }

        /// <summary>
        /// Log position increased
        /// </summary>
        public async Task LogPositionIncreased(string symbol, string side, decimal addedQuantity, decimal entryPrice, decimal newTotalQuantity)
        {
            string sideIcon = side.Equals("Long", StringComparison.OrdinalIgnoreCase) ? "📈" : "📉";
            // Both amounts use the entry price passed in. Adding 2 at 100 to reach a total of 5
            // reads "+$200.00 → Total: $500.00".
            decimal addedValue = addedQuantity * entryPrice;
            decimal totalValue = newTotalQuantity * entryPrice;
            var message = $"{sideIcon} <b>{side.ToUpper()}</b> {symbol}: +${addedValue:F2} → Total: <b>${totalValue:F2}</b> @ ${entryPrice:F2}";
            await _telegramService.SendFormattedMessage("🔼 POSITION INCREASED", message, "");
        }

        /// <summary>
        /// Log position closed
        /// </summary>
        public async Task LogPositionClosed(string symbol, string side, decimal quantity, decimal entryPrice, decimal exitPrice, decimal pnl)
        {
            // A PnL of exactly zero counts as profit.
            string pnlEmoji = pnl >= 0 ? "💰" : "📉";
            string pnlPrefix = pnl >= 0 ? "+" : "";
            string sideIcon = side.Equals("Long", StringComparison.OrdinalIgnoreCase) ? "📈" : "📉";
            string statusLabel = pnl >= 0 ? "PROFIT" : "LOSS";
            decimal value = quantity * entryPrice;
            // The amount is shown as its absolute value, with the sign carried by the label and
            // prefix. For example, -12.5 shows "LOSS: $12.50" and 3 shows "PROFIT: +$3.00".
            var message = $"{sideIcon} <b>{side.ToUpper()}</b>\n" +
                         $"━━━━━━━━━━━━━━━━\n" +
                         $"💎 <b>{symbol}</b>\n" +
                         $"💰 Value: <code>${value:F2}</code>\n" +
                         $"📥 Entry: <code>${entryPrice:F2}</code>\n" +
                         $"📤 Exit: <code>${exitPrice:F2}</code>\n" +
                         $"{pnlEmoji} {statusLabel}: <b>{pnlPrefix}${Math.Abs(pnl):F2}</b>";
            await _telegramService.SendFormattedMessage("🔴 POSITION CLOSED", message, "");
        }

        /// <summary>
        /// Log real-time status update
        /// </summary>
        public async Task LogStatusUpdate(int activePositions, decimal totalPnl, decimal totalMargin, string connectionStatus)
        {
            string pnlPrefix = totalPnl >= 0 ? "+" : "";
            string pnlEmoji = totalPnl >= 0 ? "💰" : "📉";
            // Contains is case-sensitive, so "Connected" or "Live" must appear exactly as written.
            // "Disconnected" has a lower-case "c" and gets the red marker. A null status throws
            // here.
            string connectionEmoji = connectionStatus.Contains("Connected") || connectionStatus.Contains("Live") ? "🟢" : "🔴";
            // Here the status text is HTML-encoded before it joins the markup, while the numbers
            // are formatted with two decimals.
            var message = $"{connectionEmoji} {System.Net.WebUtility.HtmlEncode(connectionStatus)} | 📊 {activePositions} | {pnlEmoji} {pnlPrefix}${totalPnl:F2} | 💼 ${totalMargin:F2}";
            await _telegramService.SendFormattedMessage("📊 STATUS UPDATE", message, "");
        }

        /// <summary>
        /// Log all positions with details
        /// </summary>
        public async Task LogPositionsSummary(List<PositionSummary> positions, decimal totalPnl)
        {
            // A null or empty list still sends a short notice rather than nothing.
            if (positions == null || positions.Count == 0)
            {
                await _telegramService.SendFormattedMessage("📊 POSITIONS", "No active positions", "");
                return;
            }

            // Each position adds a block of four lines between the two separator rules, and the
            // total line comes last.
            var summary = $"━━━━━━━━━━━━━━━━\n";
            
            foreach (var pos in positions)
            {
                string pnlPrefix = pos.PnL >= 0 ? "+" : "";
                string pnlEmoji = pos.PnL >= 0 ? "💚" : "❤️";
                // A null Side on any position throws here, and no summary is sent.
                string sideIcon = pos.Side.Equals("Long", StringComparison.OrdinalIgnoreCase) ? "📈" : "📉";
                decimal value = pos.Quantity * pos.EntryPrice;
                
                summary += $"\n{sideIcon} <b>{pos.Symbol}</b> ({pos.Side})\n" +
                          $"  💰 Value: <code>${value:F2}</code>\n" +
                          $"  📥 Entry: <code>${pos.EntryPrice:F2}</code> | 📍 Mark: <code>${pos.MarkPrice:F2}</code>\n" +
                          $"  {pnlEmoji} PnL: <b>{pnlPrefix}${pos.PnL:F2}</b>\n";
            }

            string totalEmoji = totalPnl >= 0 ? "💰" : "📉";
            string totalPrefix = totalPnl >= 0 ? "+" : "";
            summary += $"\n━━━━━━━━━━━━━━━━\n" +
                      $"{totalEmoji} <b>TOTAL PnL: {totalPrefix}${totalPnl:F2}</b>";

            // totalPnl is taken as passed, not summed from the positions, so the total shown can
            // differ from the sum of the listed PnLs.
            await _telegramService.SendFormattedMessage("📊 POSITIONS SUMMARY", summary, "");
        }
    }

    /// <summary>
    /// Position information for logging
    /// </summary>
    public class PositionSummary
    {
        public string Symbol { get; set; }
        /// <summary>
        /// Compared case-insensitively with "Long". Any other value is shown with the down icon.
        /// </summary>
        public string Side { get; set; } // "Long" or "Short"
        public decimal Quantity { get; set; }
        public decimal EntryPrice { get; set; }
        public decimal MarkPrice { get; set; }
        public decimal PnL { get; set; }
    }
}
