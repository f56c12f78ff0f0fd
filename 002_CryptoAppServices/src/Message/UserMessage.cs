/*
 * Messenger payload wrapping one status string; the blockchain services send progress text with
 * it.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CryptoApp.Services.Message
{
	public class UserMessage : ValueChangedMessage<string>
	{
		public UserMessage(string value) : base(value)
		{
		}
	}
}
