using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Mitania.LiveCanvas;

/// <summary>
/// Renders a URL as a black-on-white QR code bitmap for the pairing window.
/// </summary>
internal static class LiveCanvasQrCode
{
    /// <summary>
    /// Each module becomes a square of whole pixels, so the image is at most size pixels wide and
    /// stays sharp; the matrix already holds the quiet zone.
    /// </summary>
    public static ImageSource Render(string text, int size)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var modules = data.ModuleMatrix;
        var count = modules.Count;
        var scale = Math.Max(1, size / count);
        var width = count * scale;
        var pixels = new byte[width * width];
        for (var y = 0; y < width; y++)
        {
            var row = modules[y / scale];
            for (var x = 0; x < width; x++)
            {
                pixels[y * width + x] = row[x / scale] ? (byte)0 : (byte)255;
            }
        }

        var bitmap = BitmapSource.Create(width, width, 96, 96, PixelFormats.Gray8, null, pixels, width);
        bitmap.Freeze();
        return bitmap;
    }
}
