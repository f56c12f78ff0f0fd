/*
 * Colors a signed decimal with an interpolated brush: positive values blend from LightGreen toward
 * Green, negative values from LightPink toward Red, and zero is transparent. Convert splits the
 * ConverterParameter into a loss bound and a gain bound. ConvertDecimal scales the value against
 * the matching bound through GetPercentValue. ColorInterp then blends each ARGB channel with
 * LinearInterp.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace CryptoApp.WPF.Converter;

[ValueConversion(typeof(decimal), typeof(Brush))]
public class PercentToBrushConverter : IValueConverter
{
  public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
  {
    if (value is not decimal) return null;
    decimal decValue = (decimal)value;
    // Requires the parameter to be a string with two invariant-culture numbers separated by "|",
    // loss first and gain second.
    return ConvertDecimal ( decValue, ( parameter as string ).Split('|') );
  }

  private double GetPercentValue(double min, double max, double value)
  {
    // Returns the fraction of the range the value covers, and 1 outside [min, max]; e.g. a gain
    // bound of 5 gives 0.4 for a value of 2 and 1 for a value of 8.
    double perc = Math.Abs ( value / ( max - min ) );
    if (value < min) return 1D;
    if (value > max) return 1D;
    return perc;
  }

  public int LinearInterp(int start, int end, double percentage)
  {
    // Example: start 200, end 100 and 0.25 give 200 + round(-25) = 175.
    return start + (int)Math.Round ( percentage * ( end - start ) );
  }

  public Color ColorInterp(Color start, Color end, double percentage)
  {
    return Color.FromArgb(
        (byte)LinearInterp ( start.A, end.A, percentage ),
        (byte)LinearInterp ( start.R, end.R, percentage ),
        (byte)LinearInterp ( start.G, end.G, percentage ),
        (byte)LinearInterp ( start.B, end.B, percentage )
    );
  }

  public Color GradientPick(double percentage, Color Start, Color Center, Color End)
  {
    // Maps -0.5..0 from Start to Center and 0..1 from Center to End; -0.5 or less gives Start, and
    // 1 or more gives End.
    if ( percentage <= -0.5 )
      return Start;
    if ( -0.5 < percentage && percentage < 0 )
    {
      double perc = CalculatePercentage(-0.5, 0, percentage);
      return ColorInterp(Start, Center, perc);
    }
    if (percentage == 0)
      return Center;
    if (0 < percentage && percentage < 1)
    {
      double perc = CalculatePercentage(0, 1, percentage);
      return ColorInterp(Center, End, perc);
    }
    return End;
  }

  private static double CalculatePercentage(double minValue, double maxValue, double value)
  {
    try
    {
      double range = maxValue - minValue;
      // Example: the range -0.5..0 with value -0.25 gives 0.25 / 0.5 = 0.5.
      return ( value - minValue ) / range;
    }
    catch ( System.DivideByZeroException )
    {
      return 0;
    }
  }

  public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new System.NotSupportedException();

  private SolidColorBrush ConvertDecimal(decimal value, string[] parameters)
  {
    // The loss bound is read as a negative number: with "-10|5", a value of -4 gives |-4 / 10| =
    // 0.4 of the way toward Red.
    double lossPerc = double.Parse(parameters[0], System.Globalization.CultureInfo.InvariantCulture);
    double gainPerc = double.Parse(parameters[1], System.Globalization.CultureInfo.InvariantCulture);

    double curValue = decimal.ToDouble(value);

    if (curValue > 0)
    {
      double percentageValue = GetPercentValue(0, gainPerc, curValue);
      return new SolidColorBrush(ColorInterp(Colors.LightGreen, Colors.Green, percentageValue));
    }
    else if (curValue < 0)
    {
      double percentageValue = GetPercentValue(lossPerc, 0, curValue);
      return new SolidColorBrush(ColorInterp(Colors.LightPink, Colors.Red, percentageValue));
    }
    return new SolidColorBrush(Colors.Transparent);
  }



}
