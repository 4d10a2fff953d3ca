/*
 * Turns a non-blank string path or URI into a BitmapImage for image bindings and passes an
 * existing ImageSource through unchanged. It yields null for anything else, and for a string that
 * the Uri or BitmapImage constructor rejects.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace cydetra.Controls.MainMenu.Converters;

public sealed class StringToImageSourceConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // если вдруг сюда прилетело уже готовое изображение — просто вернуть
        if (value is ImageSource src) return src;

        if (value is string s && !string.IsNullOrWhiteSpace(s))
        {
            try
            {
                return new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
            }
            catch
            {
                // битый путь — вернуть null, чтобы UI просто скрыл иконку
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Converting back is not supported; Binding.DoNothing leaves the source untouched.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
