/*
 * Messenger payload that wraps a single string as its value, for log text.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CryptoApp.Services.Message
{
    public class LogMessage : ValueChangedMessage<string>
    {
        public LogMessage(string value) : base(value)
        {
        }
    }
}
