using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;
using Windows.Storage.Streams;

namespace SyvoTia.Windows.UI;

/// <summary>
/// Draws the landing page link as a QR code: black modules on white, as phone cameras expect.
/// </summary>
internal static class LandingQrRenderer
{
    private const int PixelsPerModule = 8;

    /// <summary>
    /// The code is encoded off the UI thread; the image is created on the calling (UI) thread.
    /// </summary>
    internal static async Task<ImageSource> RenderAsync(Uri uri)
    {
        var png = await Task.Run(() =>
        {
            using var data = QRCodeGenerator.GenerateQrCode(uri.AbsoluteUri, QRCodeGenerator.ECCLevel.M);
            return new PngByteQRCode(data).GetGraphic(PixelsPerModule);
        });
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(png.AsBuffer());
        stream.Seek(0);
        var image = new BitmapImage();
        await image.SetSourceAsync(stream);
        return image;
    }
}
