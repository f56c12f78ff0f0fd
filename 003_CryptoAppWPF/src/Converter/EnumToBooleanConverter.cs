/*
 * Converts both ways between a value and a bool: Convert gives true when the value equals the
 * parameter. ConvertBack writes the parameter back on true and leaves the source unchanged on
 * false.
 */
using System;
using System.Windows.Data;

namespace CryptoApp.WPF.Converter;

public class EnumToBooleanConverter : IValueConverter
{
  public object Convert(object value, Type targetType, object param, System.Globalization.CultureInfo culture)
  {
    return value.Equals(param);
  }

  public object ConvertBack(object value, Type targetType, object param, System.Globalization.CultureInfo culture)
  {
    return (bool)value ? param : Binding.DoNothing;
  }
}
