/*
 * Plans and renders a printable calibration sheet of ArUco markers sized to fit a paper area given
 * in millimetres. TryCreateLayout must run first: it checks the area and produces a
 * ChessboardPrintLayout. CreatePrintVisual (for printing onto a page) and SavePng (for an image
 * file) both take that layout. Both paths go through CreateVisual, which paints a white canvas and
 * stretches a freshly generated 5 × 4 marker bitmap into the board rectangle, converting
 * millimetres to WPF device-independent units at 96 per inch.
 */
namespace Mitania;

using System;

/// <summary>
/// All values are millimetres. BoardLeftMm and BoardTopMm are measured from the top-left of the
/// area, and SquareSizeMm is the side of one marker, with gaps of 0.35 of that side between
/// neighbours.
/// </summary>
internal readonly record struct ChessboardPrintLayout(
    double AreaWidthMm,
    double AreaHeightMm,
    double SquareSizeMm,
    double BoardWidthMm,
    double BoardHeightMm,
    double BoardLeftMm,
    double BoardTopMm);

internal static class CameraChessboardPrintService
{
    private const double MillimetersPerInch = 25.4;
    private const double DipsPerInch = 96.0;
    private const double WhiteMarginMm = 8.0;
    private const double MinimumSquareSizeMm = 8.0;
    /// <summary>
    /// PNG export aims for 300 DPI but lowers the resolution so the longer side stays at or below
    /// 5000 pixels; see CalculatePngDpi.
    /// </summary>
    private const double PreferredPngDpi = 300.0;
    private const int MaximumPngSidePixels = 5000;
    /// <summary>
    /// TryCreateLayout and CreateArucoBoardBitmap both derive their proportions from these counts,
    /// so the printed board keeps the bitmap's aspect ratio.
    /// </summary>
    private const int SquaresX = 5;
    private const int SquaresY = 4;

    public static int SquareColumns => SquaresX;

    public static int SquareRows => SquaresY;

    public static bool TryCreateLayout(
        double areaWidthMm,
        double areaHeightMm,
        out ChessboardPrintLayout layout,
        out string error)
    {
        layout = default;
        error = string.Empty;
        // Rejects NaN, infinities, zero and negatives before any arithmetic, then caps each side
        // at 1000 mm.
        if (!double.IsFinite(areaWidthMm) ||
            !double.IsFinite(areaHeightMm) ||
            areaWidthMm <= 0.0 ||
            areaHeightMm <= 0.0)
        {
            error = "Inserisci larghezza e altezza valide.";
            return false;
        }
        if (areaWidthMm > 1000.0 || areaHeightMm > 1000.0)
        {
            error = "L'area massima gestita è 1000 × 1000 mm.";
            return false;
        }

        // The board must leave an 8 mm white margin on every side.
        var maximumBoardWidth = areaWidthMm - (WhiteMarginMm * 2.0);
        var maximumBoardHeight = areaHeightMm - (WhiteMarginMm * 2.0);
        // Sizes in units of one marker side: 5 markers plus 4 gaps of 0.35 give about 6.4, and 4
        // plus 3 × 0.35 gives about 5.05. The 0.35f literal is a float, so these values are only
        // approximate.
        double horizontalSpacingUnits = SquaresX + ((SquaresX - 1) * 0.35f);
        double verticalSpacingUnits = SquaresY + ((SquaresY - 1) * 0.35f);
        // The tighter dimension wins. For a 210 × 297 mm sheet, 194 / 6.4 ≈ 30.31 and 281 / 5.05 ≈
        // 55.6, so the square becomes 30.3 mm after rounding down.
        var calculatedSquareSize = Math.Min(
            maximumBoardWidth / horizontalSpacingUnits,
            maximumBoardHeight / verticalSpacingUnits);

        // Favor a slightly smaller tag over accidentally exceeding the free area on the printer.
        var squareSize = Math.Floor(calculatedSquareSize * 10.0) / 10.0;
        // Areas with a side of 16 mm or less give a zero or negative size and also fail here; a
        // width below roughly 67 mm cannot fit 8 mm markers.
        if (!double.IsFinite(squareSize) || squareSize < MinimumSquareSizeMm)
        {
            error = $"L'area è troppo piccola: servono marker ArUco di almeno {MinimumSquareSizeMm:0.#} mm.";
            return false;
        }

        // Continuing the A4 example, the board is about 193.9 × 153.0 mm, about 8.0 mm from the
        // left and 72.0 mm from the top.
        var boardWidth = squareSize * horizontalSpacingUnits;
        var boardHeight = squareSize * verticalSpacingUnits;
        layout = new ChessboardPrintLayout(
            areaWidthMm,
            areaHeightMm,
            squareSize,
            boardWidth,
            boardHeight,
            (areaWidthMm - boardWidth) / 2.0,
            (areaHeightMm - boardHeight) / 2.0);
        return true;
    }

    /// <summary>
    /// Centres the area on the printable page. When the area is larger than the page in one
    /// direction, the offset is clamped to zero, so the area starts at the page edge on that side.
    /// </summary>
    public static System.Windows.Media.DrawingVisual CreatePrintVisual(
        double printableWidthMm,
        double printableHeightMm,
        ChessboardPrintLayout layout)
    {
        var canvasWidthDip = MillimetersToDips(printableWidthMm);
        var canvasHeightDip = MillimetersToDips(printableHeightMm);
        var offsetX = Math.Max(0.0, (printableWidthMm - layout.AreaWidthMm) / 2.0);
        var offsetY = Math.Max(0.0, (printableHeightMm - layout.AreaHeightMm) / 2.0);
        return CreateVisual(
            canvasWidthDip,
            canvasHeightDip,
            offsetX + layout.BoardLeftMm,
            offsetY + layout.BoardTopMm,
            layout.BoardWidthMm,
            layout.BoardHeightMm);
    }

    /// <summary>
    /// Renders only the area, not a whole page, and writes it as a PNG, replacing any existing file
    /// at path. Returns the DPI that was used.
    /// </summary>
    public static double SavePng(string path, ChessboardPrintLayout layout)
    {
        var pngDpi = CalculatePngDpi(layout.AreaWidthMm, layout.AreaHeightMm);
        // Pixel size follows the DPI: a 210 mm side at 300 DPI is 210 / 25.4 × 300 ≈ 2480 px. The
        // same DPI goes to RenderTargetBitmap, so the canvas of about 794 DIP maps onto exactly
        // that many pixels.
        var pixelWidth = Math.Max(1, (int)Math.Round(layout.AreaWidthMm / MillimetersPerInch * pngDpi));
        var pixelHeight = Math.Max(1, (int)Math.Round(layout.AreaHeightMm / MillimetersPerInch * pngDpi));
        var canvasWidthDip = MillimetersToDips(layout.AreaWidthMm);
        var canvasHeightDip = MillimetersToDips(layout.AreaHeightMm);
        var visual = CreateVisual(
            canvasWidthDip,
            canvasHeightDip,
            layout.BoardLeftMm,
            layout.BoardTopMm,
            layout.BoardWidthMm,
            layout.BoardHeightMm);

        var renderTarget = new System.Windows.Media.Imaging.RenderTargetBitmap(
            pixelWidth,
            pixelHeight,
            pngDpi,
            pngDpi,
            System.Windows.Media.PixelFormats.Pbgra32);
        renderTarget.Render(visual);
        // Freezing makes the bitmap read-only before it is wrapped in a frame for the encoder.
        renderTarget.Freeze();

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTarget));
        using var stream = System.IO.File.Create(path);
        encoder.Save(stream);
        return pngDpi;
    }

    /// <summary>
    /// Inverse of MillimetersToDips: 96 DIP is 25.4 mm.
    /// </summary>
    public static double DipsToMillimeters(double dips) => dips / DipsPerInch * MillimetersPerInch;

    /// <summary>
    /// Only the board comes from the bitmap. The margins are the white background rectangle that
    /// covers the whole canvas.
    /// </summary>
    private static System.Windows.Media.DrawingVisual CreateVisual(
        double canvasWidthDip,
        double canvasHeightDip,
        double boardLeftMm,
        double boardTopMm,
        double boardWidthMm,
        double boardHeightMm)
    {
        var visual = new System.Windows.Media.DrawingVisual();
        // Disposing the context when the method ends closes it, which commits the drawing to the
        // visual.
        using var context = visual.RenderOpen();
        context.DrawRectangle(
            System.Windows.Media.Brushes.White,
            null,
            new System.Windows.Rect(0, 0, canvasWidthDip, canvasHeightDip));
        // The marker bitmap is regenerated for each visual and stretched to the board rectangle in
        // DIPs.
        var boardBitmap = CreateArucoBoardBitmap();
        context.DrawImage(
            boardBitmap,
            new System.Windows.Rect(
                MillimetersToDips(boardLeftMm),
                MillimetersToDips(boardTopMm),
                MillimetersToDips(boardWidthMm),
                MillimetersToDips(boardHeightMm)));
        return visual;
    }

    private static System.Windows.Media.Imaging.BitmapSource CreateArucoBoardBitmap()
    {
        const int markerSidePixels = 180;
        // With 180 px markers the gap is 63 px, giving a 1152 × 909 bitmap whose ratio matches the
        // 6.4 : 5.05 layout units, so stretching keeps the markers square. The 24 px floor matters
        // only for smaller markers.
        var gapPixels = Math.Max(24, (int)Math.Round(markerSidePixels * 0.35));
        var width = SquaresX * markerSidePixels + (SquaresX - 1) * gapPixels;
        var height = SquaresY * markerSidePixels + (SquaresY - 1) * gapPixels;
        using var dictionary = OpenCvSharp.Aruco.CvAruco.GetPredefinedDictionary(
            OpenCvSharp.Aruco.PredefinedDictionaryType.Dict4X4_50);
        // Single-channel 8-bit image filled with 255, so every pixel not overwritten by a marker
        // is white.
        using var image = new OpenCvSharp.Mat(height, width, OpenCvSharp.MatType.CV_8UC1, OpenCvSharp.Scalar.All(255));
        for (var row = 0; row < SquaresY; row++)
        {
            for (var column = 0; column < SquaresX; column++)
            {
                // IDs run row by row from 0 to 19, all within the 50 markers of the 4×4
                // dictionary.
                var markerId = (row * SquaresX) + column;
                using var marker = new OpenCvSharp.Mat();
                var stride = markerSidePixels + gapPixels;
                // The last argument is the marker border width in bits.
                dictionary.GenerateImageMarker(markerId, markerSidePixels, marker, 1);
                var x = column * stride;
                var y = row * stride;
                // This sub-matrix shares memory with image, so the copy writes the marker straight
                // into its grid cell; for example, row 1, column 2 lands at x = 486, y = 243.
                using var destination = new OpenCvSharp.Mat(image, new OpenCvSharp.Rect(x, y, markerSidePixels, markerSidePixels));
                marker.CopyTo(destination);
            }
        }
        return CameraCalibrationEngine.ToBitmapSource(image);
    }

    private static double CalculatePngDpi(double widthMm, double heightMm)
    {
        // Example: a 1000 mm side is about 39.37 in, so 5000 / 39.37 ≈ 127 DPI; sides up to about
        // 423 mm keep 300 DPI.
        double maximumSideInches = Math.Max(widthMm, heightMm) / MillimetersPerInch;
        // Guards against a non-positive size, which a layout from TryCreateLayout never has.
        if (maximumSideInches <= 0.0)
        {
            return PreferredPngDpi;
        }
        return Math.Min(PreferredPngDpi, MaximumPngSidePixels / maximumSideInches);
    }

    private static double MillimetersToDips(double millimeters) =>
        millimeters / MillimetersPerInch * DipsPerInch;
}
