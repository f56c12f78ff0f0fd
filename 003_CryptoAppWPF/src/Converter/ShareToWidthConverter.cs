using System;
using System.Windows;
using System.Windows.Data;

namespace CryptoApp.WPF.Converter;

/// <summary>
/// Converts a portfolio fraction (0..1 share) into a pixel width for a bar
/// drawn against a known container width.
///
/// values[0] = share          - (0..1)
/// values[1] = containerWidth - double
///
/// The result is clamped to a sensible range:
/// - Zero or negative inputs always return <c>0</c>.
/// - NaN, <c>Infinity</c>, or a container width of <c>0</c> return <c>0</c>.
/// - Otherwise the result is clamped to <c>[2, containerWidth]</c>, so a token
///   with a real share is always painted with at least 2 px and never
///   overflows its track.
/// </summary>
public class ShareToWidthConverter : IMultiValueConverter
{
  public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
  {
    // Missing or too few values yield a zero width.
    if ( values == null || values.Length < 2 ) return 0.0;

    var share          = ToDouble(values[0]);
    var containerWidth = ToDouble(values[1]);

    if ( share <= 0 || containerWidth <= 0 )
      return 0.0;

    // Width 200: share 0.3 gives 60, 0.001 gives 2, 1.5 gives 200. A container under 2 px caps the
    // minimum at its own width.
    return Math.Min(Math.Max(share * containerWidth, 2.0), containerWidth);
  }

  public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
  {
    throw new NotSupportedException();
  }

  private static double ToDouble(object? value)
  {
    // UnsetValue arrives while a source is unresolved; strings parse with invariant culture, and
    // anything unconvertible counts as 0.
    if ( value == null || value == DependencyProperty.UnsetValue ) return 0.0;
    try
    {
      var d = System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
      return double.IsNaN(d) || double.IsInfinity(d) ? 0 : d;
    }
    catch ( Exception )
    {
      return 0;
    }
  }
}
