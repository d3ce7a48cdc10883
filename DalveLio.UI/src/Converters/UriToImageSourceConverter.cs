/*
 * Builds a WPF BitmapImage from a bound Uri, optionally decoding it at a smaller pixel size taken
 * from a "WxH" converter parameter; conversion back is not supported.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace DalveLio.UI.Converters;

internal class UriToImageSourceConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null value yields null, so an unset source shows no image instead of throwing.
        if (value == null)
        {
            return null;
        }

        if (!(value is System.Uri))
        {
            throw new ArgumentException("value type must be Uri.", nameof(value));
        }

        BitmapImage bitmapImage = new BitmapImage();
        bitmapImage.BeginInit();
        // Decode sizes only take effect when set between BeginInit and EndInit; "80x80" sets both
        // to 80, while no match or digits too large for int leave the full size.
        if (parameter is string parameterStr && !string.IsNullOrEmpty(parameterStr))
        {
            // Match WxH (e.g. "80x80", "192x192"), regardless of surrounding characters.
            var match = Regex.Match(parameterStr, @"(?<width>\d+)x(?<height>\d+)");
            if (match.Success
                && int.TryParse(match.Groups["width"].Value, out int width)
                && int.TryParse(match.Groups["height"].Value, out int height))
            {
                bitmapImage.DecodePixelWidth = width;
                bitmapImage.DecodePixelHeight = height;
            }
        }

        bitmapImage.UriSource = value as Uri;
        bitmapImage.EndInit();

        return bitmapImage;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
