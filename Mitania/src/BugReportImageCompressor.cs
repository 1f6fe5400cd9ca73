using System.IO;
using Mitania.Licensing;
using SkiaSharp;

namespace Mitania;

/// <summary>
/// Prepares an image for a bug report: it is scaled down so its longer side is at most 1920
/// pixels, laid on white (JPEG has no transparency) and encoded as JPEG, carried inline as base64.
/// </summary>
internal static class BugReportImageCompressor
{
    private const int MaximumSidePixels = 1920;
    private const int JpegQuality = 82;

    public static BugReportAttachmentItem Compress(string sourcePath)
    {
        using var original = SKBitmap.Decode(sourcePath)
            ?? throw new InvalidDataException(Loc.T("Il file non contiene un'immagine leggibile."));
        // Smaller images keep their size; e.g. 3840x2160 becomes 1920x1080.
        var scale = Math.Min(1.0, (double)MaximumSidePixels / Math.Max(original.Width, original.Height));
        var width = Math.Max(1, (int)Math.Round(original.Width * scale));
        var height = Math.Max(1, (int)Math.Round(original.Height * scale));

        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.White);
        using (var image = SKImage.FromBitmap(original))
            surface.Canvas.DrawImage(image, new SKRect(0, 0, width, height), new SKSamplingOptions(SKCubicResampler.Mitchell));
        using var snapshot = surface.Snapshot();
        using var jpeg = snapshot.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);

        return new BugReportAttachmentItem
        {
            SourcePath = sourcePath,
            Payload = new BugReportAttachmentPayload
            {
                FileName = Path.GetFileNameWithoutExtension(sourcePath) + ".jpg",
                ContentType = "image/jpeg",
                DataBase64 = Convert.ToBase64String(jpeg.ToArray())
            }
        };
    }
}
