using System;

namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
	internal static class BitfinexAmountFormat
	{
		public static string Format(decimal value, bool sign = false)
		{
			// Three precisions by size: 1234.5 gives "1,234.50", 1.5 gives "1.50", 0.00012 gives
			// "0.00012".
			decimal abs = Math.Abs(value);
			string format = ((abs >= 1000m) ? "#,##0.00" : ((abs >= 1m) ? "#,##0.00##" : "#,##0.########"));
			// The sign is placed by hand on the absolute value, so negatives always show "-" and
			// "+" appears only when sign is true and the value is not negative.
			return (value < 0m) ? ("-" + abs.ToString(format)) : (((!sign) ? string.Empty : "+") + abs.ToString(format));
		}
	}
}
