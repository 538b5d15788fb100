using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Thirai.Services;

namespace Thirai.Controls;

/// <summary>A picture from its web address, for the tiles and the pages.</summary>
public sealed class UrlToImageConverter : IValueConverter
{
    /// <summary>Null for no address or a picture that can't be loaded.</summary>
    public static ImageSource? Load(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            return new BitmapImage(new Uri(url));
        }
        catch (Exception ex)
        {
            Log.Error("Could not load picture " + url, ex);
            return null;
        }
    }

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) => Load(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
