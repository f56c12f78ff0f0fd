/*
 * Messenger payload that carries a text value together with the Exception that caused it, for
 * error reporting.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using System;

namespace CryptoApp.Services.Message
{
	public class ErrorMessage : ValueChangedMessage<string>
	{
		public Exception Exception { get; }

		public ErrorMessage(Exception e, string value) : base(value)
		{
			this.Exception = e;
		}
	}
}
