using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SyvoTia.Windows.UI;

/// <summary>
/// A server's flag for the carousel and the settings list: the image under Assets/Flags where one
/// exists (AssetName, which the shield's flag uses too), otherwise the country code.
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

    /// <summary>
    /// The asset file for an upper-case country code, or null where none is shipped.
    /// </summary>
    internal static string? AssetName(string code) => code switch
    {
        "US" => "flag_us.jpg",
        "GB" => "flag_gb.png",
        "SG" => "flag_sg.png",
        "KZ" => "flag_kz.png",
        "BY" => "flag_by.png",
        "TR" => "flag_tr.png",
        "RUDE" => "flag_rude.png",
        "RUFR" => "flag_rufr.png",
        "RUNL" => "flag_runl.png",
        "ARKAD" => "flag_arkad.png",
        "RUARKAD" => "flag_ruarkad.png",
        "FI" => "flag_fi.png",
        "IT" => "flag_it.png",
        "BE" => "flag_be.png",
        "AM" => "flag_am.png",
        "ES" => "flag_es.png",
        "CZ" => "flag_cz.png",
        "CH" => "flag_ch.png",
        "GR" => "flag_gr.png",
        "GE" => "flag_ge.png",
        _ => null
    };
}
