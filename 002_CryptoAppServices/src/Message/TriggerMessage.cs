/*
 * Messenger payload that pairs a string value with an arbitrary object, plus an enum naming two
 * reload triggers.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using System;

namespace CryptoApp.Services.Message
{
	public class TriggerMessage : ValueChangedMessage<string>
	{
		public Object Object { get; }

		public TriggerMessage(Object obj, string value) : base(value)
		{
			this.Object = obj;
		}
	}

	public enum TriggerMessageType
	{
		ReloadPortfolio,
		ReloadWallet
	}
}
