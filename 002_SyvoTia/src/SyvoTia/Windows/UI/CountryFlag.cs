using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SyvoTia.Windows.UI;

/// <summary>
/// A server's flag for the carousel and the settings list: the image under Assets/Flags where one
/// exists (the same files the shield uses, MainWindow.ApplyShieldFlag), otherwise the country code.
/// </summary>
internal static class CountryFlag
{
    internal static UIElement Create(string country, double width, double height)
    {
        var code = country.Trim().ToUpperInvariant();
        if (AssetName(code) is { } asset)
        {
            return new Image
            {
                Width = width,
                Height = height,
                Stretch = Stretch.UniformToFill,
                Source = new BitmapImage(new Uri($"ms-appx:///Assets/Flags/{asset}"))
            };
        }
        return new Border
        {
            Width = width,
            Height = height,
            Background = new SolidColorBrush(ColorHelper.FromArgb(255, 71, 101, 160)),
            Child = new TextBlock
            {
                Text = code,
                FontSize = Math.Min(width, height) * 0.4,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    private static string? AssetName(string code) => code switch
    {
        "US" => "flag_us.jpg",
        "GB" or "SG" or "KZ" or "BY" or "TR" or "RUDE" or "RUFR" or "RUNL" or "ARKAD" or "RUARKAD" or
            "FI" or "IT" or "BE" or "AM" or "ES" or "CZ" or "CH" or "GR" or "GE" => $"flag_{code.ToLowerInvariant()}.png",
        _ => null
    };
}
