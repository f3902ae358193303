/*
 * Turns raw image bytes from a binding into a frozen bitmap, one way only. The shared Instance
 * lets bindings reuse a single converter object.
 */
using System;
using System.Windows;

namespace Torvetia;

/// <summary>
/// Конвертер: byte[] → BitmapImage для биндинга изображения.
/// null/пусто → null, битое изображение → null (не роняем UI).
/// </summary>
public class BytesToImageConverter : System.Windows.Data.IValueConverter
{
    public static readonly BytesToImageConverter Instance = new();

    public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not byte[] bytes || bytes.Length == 0) return null;
        try
        {
            var img = new System.Windows.Media.Imaging.BitmapImage();
            using (var ms = new System.IO.MemoryStream(bytes))
            {
                img.BeginInit();
                // OnLoad decodes the whole image during EndInit, which is what allows the
                // MemoryStream to be disposed right after without leaving the bitmap unreadable.
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                img.EndInit();
            }
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            img.Freeze();
            return img;
        }
        catch
        {
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
