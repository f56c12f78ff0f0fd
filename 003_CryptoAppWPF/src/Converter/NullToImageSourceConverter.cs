using System.Collections.Concurrent;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace CryptoApp.WPF.Converter;

public class NullToImageSourceConverter : IValueConverter
{
  // Caché estática (compartida en todos los bindings que usen este converter).
  private static readonly ConcurrentDictionary<string, BitmapImage?> _cache = new();

  /// <summary>
  /// The static cache is shared by every binding and never pruned; exact path strings are keys, so
  /// two spellings of one file load twice.
  /// </summary>
  public object? Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
  {
    // Si no hay ruta, devolvemos null.
    if (value == null) return null;

    string path = value.ToString() ?? "";
    if (string.IsNullOrWhiteSpace(path)) return null;

    // Convertimos (cacheando) el path a BitmapImage. Si la carga falla, guardamos null
    // en el cache para no reintentar en cada aparición del item.
    return _cache.GetOrAdd(path, static (string p) =>
    {
      try
      {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption    = BitmapCacheOption.OnDemand;
        // Decoding waits until the image is first used, so the catch sees only setup errors, such
        // as a relative path rejected by UriKind.Absolute.
        bmp.CreateOptions  = BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile;
        bmp.UriSource      = new System.Uri(p, System.UriKind.Absolute);
        bmp.EndInit();
        return bmp;
      }
      catch
      {
        return null;
      }
    });
  }

  public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
      throw new System.NotSupportedException();
}
