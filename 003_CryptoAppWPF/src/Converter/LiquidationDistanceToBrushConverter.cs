/*
 * Maps a decimal distance to one of three fixed brushes by its absolute size, so the sign is
 * ignored; any non-decimal input gets a gray brush.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace CryptoApp.WPF.Converter;

[ValueConversion(typeof(decimal), typeof(Brush))]
public class LiquidationDistanceToBrushConverter : IValueConverter
{
  public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
  {
    if (value is not decimal decValue)
      return new SolidColorBrush(Colors.Gray);

    // Example: -7.5 becomes 7.5, which is below 10, so it gets the first brush; exactly 10 falls
    // into the second band and exactly 25 into the third.
    double dist = Math.Abs(decimal.ToDouble(decValue));

    if (dist < 10) return new SolidColorBrush(Color.FromRgb(0xE2, 0x4B, 0x4A)); // #E24B4A
    if (dist < 25) return new SolidColorBrush(Color.FromRgb(0xEF, 0x9F, 0x27)); // #EF9F27
    return new SolidColorBrush(Color.FromRgb(0x2E, 0xA2, 0x6D));                // #2EA26D
  }

  public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
