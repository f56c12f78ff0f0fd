/*
 * Immutable record of one incoming chat message, holding chat id, optional username and text,
 * display name and timestamp, all set once by the constructor.
 */
using System;

#nullable enable

namespace CryptoApp.Services.Message
{
    public sealed class TelegramIncomingMessage
    {
        public TelegramIncomingMessage(long chatId, string? username, string displayName, string? text, DateTimeOffset timestamp)
        {
            ChatId = chatId;
            Username = username;
            DisplayName = displayName;
            Text = text;
            Timestamp = timestamp;
        }

        public long ChatId { get; }

        /// <summary>
        /// Declared nullable, unlike DisplayName, so readers must handle a null username.
        /// </summary>
        public string? Username { get; }

        public string DisplayName { get; }

        public string? Text { get; }

        public DateTimeOffset Timestamp { get; }
    }
}
