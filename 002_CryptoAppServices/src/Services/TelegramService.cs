/*
 * Sends text to a Telegram chat through the Bot API and polls the same API for incoming messages.
 * Outgoing text goes from SendFormattedMessage into SendTelegramDirect, which posts it with HTML
 * parsing. When the bot token is blank, the text is forwarded to a client-log endpoint on a
 * separate server instead. Each send reports failure as false and logs it rather than throwing.
 * StartListening runs a background loop that long-polls getUpdates and keeps the highest update id
 * seen, so each update is fetched once; it broadcasts text messages from the configured chat
 * through the weak-reference messenger. StopListeningAsync cancels and awaits that loop.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CryptoApp.Services.Services
{
    public class TelegramService : ServiceBase
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly string _botToken;
        private readonly string _chatId;
        /// <summary>
        /// Highest update id read so far. Each poll asks for the id after it, so Telegram drops
        /// updates already seen. It starts at 0, so the first poll uses offset 1.
        /// </summary>
        private int _lastUpdateId;
        /// <summary>
        /// StartListening sets this together with _listeningTask, and StopListeningAsync clears
        /// both.
        /// </summary>
        private System.Threading.CancellationTokenSource _listeningCts;
        private Task _listeningTask;

        public TelegramService(HttpClient client, string botToken, string chatId) : base(client)
        {
            // Null values throw, but empty or whitespace strings are accepted. A blank token
            // switches sending to the server endpoint.
            _botToken = botToken ?? throw new ArgumentNullException(nameof(botToken));
            _chatId = chatId ?? throw new ArgumentNullException(nameof(chatId));
        }

        public async Task<bool> SendTelegramDirect(string message)
        {
            try
            {
                // Blank text returns false without sending any request.
                if (string.IsNullOrWhiteSpace(message))
                    return false;
                
                // If no direct token, use server endpoint
                if (string.IsNullOrWhiteSpace(_botToken))
                    return await SendViaServerAsync(message);
                
                // Telegram's bot sendMessage method. HTML parse mode means the text must be valid
                // Telegram HTML, so callers escape free text and add only simple tags.
                string apiUrl = $"https://api.telegram.org/bot{_botToken}/sendMessage";
                var content = new StringContent(
                    JsonSerializer.Serialize(new
                    {
                        chat_id = _chatId,
                        text = message,
                        parse_mode = "HTML"
                    }),
                    Encoding.UTF8,
                    "application/json"
                );

                HttpResponseMessage response = await httpClient.PostAsync(apiUrl, content);
                
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is logged next to the status code, so the reason Telegram
                    // rejected the text can be seen.
                    string error = await response.Content.ReadAsStringAsync();
                    Log.Warn($"Failed to send Telegram message. StatusCode: {response.StatusCode}");
                    Log.Warn($"Telegram error response: {error}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Network errors and timeouts end here and become false, so a send never throws to
                // its caller.
                Log.Error(ex, $"Error sending Telegram message");
                return false;
            }
        }

        public async Task<bool> SendFormattedMessage(string title, string message, string emoji = "📊")
        {
            // Title is escaped and wrapped in bold HTML and the body, already HTML, follows on a
            // new line, e.g. "📊 <b>STATUS</b>\nbody".
            string formattedMessage = $"{emoji} <b>{System.Net.WebUtility.HtmlEncode(title)}</b>\n{message}";
            return await SendTelegramDirect(formattedMessage);
        }
        
        private async Task<bool> SendViaServerAsync(string message)
        {
            try
            {
                // The base is trimmed of any trailing slash before the path is appended, so the
                // two never join with a double slash.
                string serverUrl = "https://api.evneren.example/".TrimEnd('/') + "/api/clientlog";
                // The body carries the text as "log" and this machine's name as "tenant".
                var content = new StringContent(
                    JsonSerializer.Serialize(new
                    {
                        log = message,
                        tenant = System.Environment.MachineName
                    }),
                    Encoding.UTF8,
                    "application/json"
                );

                HttpResponseMessage response = await httpClient.PostAsync(serverUrl, content);
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warn($"Failed to send client log to server. StatusCode: {response.StatusCode}");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error sending client log to server");
                return false;
            }
        }

        /// <summary>
        /// Starts background listening loop that polls Telegram for incoming messages
        /// </summary>
        public void StartListening(TimeSpan? pollDelay = null)
        {
            // A call while a loop is still running does nothing. A finished or never-started loop
            // is replaced, with a default delay of one second between polls.
            if (_listeningTask is { IsCompleted: false })
                return;

            _listeningCts = new CancellationTokenSource();
            var delay = pollDelay ?? TimeSpan.FromSeconds(1);

            // Task.Run runs the loop on the thread pool, so StartListening returns at once.
            _listeningTask = Task.Run(() => ListenLoopAsync(delay, _listeningCts.Token));
        }

        public async Task StopListeningAsync()
        {
            if (_listeningCts == null)
                return;

            // Cancelling ends the pending HTTP request or delay. The loop catches cancellation
            // itself and exits, so the await normally completes without throwing, and the catch
            // only covers a cancellation that escapes it.
            _listeningCts.Cancel();
            if (_listeningTask != null)
            {
                try
                {
                    await _listeningTask;
                }
                catch (OperationCanceledException)
                {
                    // expected when cancellation token is triggered
                }
            }

            // The fields are cleared so a later StartListening creates a fresh source and task,
            // and a second stop returns early.
            _listeningCts.Dispose();
            _listeningCts = null;
            _listeningTask = null;
        }

        /// <summary>
        /// Each round fetches updates, sends every message through the messenger, then waits
        /// pollDelay. When no message arrives, one round can take up to the 25-second poll timeout
        /// plus that delay.
        /// </summary>
        private async Task ListenLoopAsync(TimeSpan pollDelay, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var messages = await FetchUpdatesAsync(cancellationToken);
                    foreach (var telegramMessage in messages)
                    {
                        WeakReferenceMessenger.Default.Send(telegramMessage);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are logged, and the loop keeps going after the usual delay, so
                    // one bad round does not stop listening.
                    Log.Error(ex, "Error in Telegram listen loop");
                }

                try
                {
                    await Task.Delay(pollDelay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task<IReadOnlyList<TelegramIncomingMessage>> FetchUpdatesAsync(CancellationToken cancellationToken)
        {
            var result = new List<TelegramIncomingMessage>();
            // timeout=25 asks Telegram to hold the request open up to 25 seconds until an update
            // arrives. The offset one past the last seen id confirms all earlier updates.
            var pollUrl = $"https://api.telegram.org/bot{_botToken}/getUpdates?timeout=25&offset={_lastUpdateId + 1}";

            HttpResponseMessage response;
            try
            {
                response = await httpClient.GetAsync(pollUrl, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the loop can stop. Any other failure is logged and
                // yields an empty list.
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to poll Telegram updates");
                return result;
            }

            if (!response.IsSuccessStatusCode)
            {
                string error = await response.Content.ReadAsStringAsync(cancellationToken);
                Log.Warn($"Failed to poll Telegram updates. StatusCode: {response.StatusCode}");
                Log.Warn($"Telegram poll error response: {error}");
                return result;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var jsonDocument = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            // A reply without "ok": true, or without "result", gives no messages and leaves
            // _lastUpdateId unchanged, so the same offset is asked for again.
            if (!jsonDocument.RootElement.TryGetProperty("ok", out var okElement) || !okElement.GetBoolean())
                return result;

            if (!jsonDocument.RootElement.TryGetProperty("result", out var resultElement))
                return result;

            foreach (var item in resultElement.EnumerateArray())
            {
                // The id advances before the filters below, so updates without text or from
                // another chat are also confirmed and never fetched again.
                if (item.TryGetProperty("update_id", out var updateIdElement))
                {
                    var updateId = updateIdElement.GetInt32();
                    if (updateId > _lastUpdateId)
                    {
                        _lastUpdateId = updateId;
                    }
                }

                if (!item.TryGetProperty("message", out var messageElement))
                    continue;

                if (!messageElement.TryGetProperty("text", out var textElement))
                    continue;

                var text = textElement.GetString() ?? string.Empty;
                // A message without a chat id gets 0.
                var chatId = messageElement.TryGetProperty("chat", out var chatElement) && chatElement.TryGetProperty("id", out var chatIdElement)
                    ? chatIdElement.GetInt64()
                    : 0;

                // Chat ids are compared as strings, so a configured "12345" matches chat 12345. A
                // blank configured id accepts every chat.
                if (!string.IsNullOrWhiteSpace(_chatId) && chatId.ToString() != _chatId)
                    continue;

                string? username = null;
                string? name = null;

                if (messageElement.TryGetProperty("from", out var fromElement))
                {
                    if (fromElement.TryGetProperty("username", out var usernameElement))
                    {
                        username = usernameElement.GetString();
                    }

                    string? firstName = null;
                    string? lastName = null;

                    if (fromElement.TryGetProperty("first_name", out var firstNameElement))
                    {
                        firstName = firstNameElement.GetString();
                    }

                    if (fromElement.TryGetProperty("last_name", out var lastNameElement))
                    {
                        lastName = lastNameElement.GetString();
                    }

                    // Only non-blank parts are joined. A first name alone gives just that name,
                    // with no trailing space, and neither part leaves name null.
                    if (!string.IsNullOrWhiteSpace(firstName) || !string.IsNullOrWhiteSpace(lastName))
                    {
                        name = string.Join(" ", new[] { firstName, lastName }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    }
                }

                // Telegram dates are Unix seconds. A missing date falls back to the polling time
                // in UTC.
                var date = messageElement.TryGetProperty("date", out var dateElement)
                    ? DateTimeOffset.FromUnixTimeSeconds(dateElement.GetInt64())
                    : DateTimeOffset.UtcNow;

                result.Add(new TelegramIncomingMessage(chatId, username, name, text, date));
            }

            return result;
        }
    }
}
