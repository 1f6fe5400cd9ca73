/*
 * Draws black shapes on a 200×200 white canvas with OpenCV, encodes them as PNG and traces them in
 * each mode, then checks the returned paths against the drawn geometry. Png makes the input and
 * Trace wraps it in a request. Bounds and AssertNear compare a path's extreme points to expected
 * pixel coordinates within a 4-pixel tolerance.
 */
using Mitania.ImageTracing;
using OpenCvSharp;

namespace Mitania.Tests;

// Traces images drawn here through ImageTraceService and its OpenCV engine, as the program does.
public class ImageTracingTests
{
    private static byte[] Png(Action<Mat> draw)
    {
        // The canvas is three-channel 8-bit and filled white, so every drawn shape is black on
        // white. The using disposes the native matrix once it has been encoded.
        using var image = new Mat(200, 200, MatType.CV_8UC3, Scalar.White);
        draw(image);
        return image.ImEncode(".png");
    }

    private static Task<ImageTraceResult> Trace(byte[] png, ImageTraceMode mode) =>
        new ImageTraceService().TraceAsync(new ImageTraceRequest { EncodedImageBytes = png, Mode = mode });

    /// <summary>
    /// Gives the axis-aligned bounding box of a path's points. LINQ Min and Max throw on an empty
    /// point list, so a path with no points fails the test here.
    /// </summary>
    private static (double MinX, double MinY, double MaxX, double MaxY) Bounds(TracedPath path) =>
        (path.Points.Min(p => p.X), path.Points.Min(p => p.Y), path.Points.Max(p => p.X), path.Points.Max(p => p.Y));

    /// <summary>
    /// Accepts values up to 4 pixels either side of the expected one. For example, an expected 50
    /// passes for anything from 46 to 54.
    /// </summary>
    private static void AssertNear(double expected, double actual) => Assert.InRange(actual, expected - 4, expected + 4);

    [OpenCvFact]
    public async Task SilhouetteOfAFilledSquareIsOneClosedPathAroundIt()
    {
        // The rectangle starts at (50, 60) and is 100 by 80, so it spans x 50 to 150 and y 60 to
        // 140. These are the four bounds checked below.
        var result = await Trace(Png(m => m.Rectangle(new Rect(50, 60, 100, 80), Scalar.Black, -1)), ImageTraceMode.Silhouette);

        var path = Assert.Single(result.Paths);
        Assert.True(path.Closed);
        var (minX, minY, maxX, maxY) = Bounds(path);
        AssertNear(50, minX);
        AssertNear(60, minY);
        AssertNear(150, maxX);
        AssertNear(140, maxY);
        Assert.Equal(200, result.SourceWidth);
    }

    [OpenCvFact]
    public async Task SilhouetteWithDetailsKeepsTheHoleOfARing()
    {
        // Thickness 24 spreads 12 px on each side of radius 60. The outer edge is at 100 ± 72 (28
        // and 172) and the inner edge at 100 ± 48 (52 and 148).
        var result = await Trace(Png(m => m.Circle(new Point(100, 100), 60, Scalar.Black, 24)), ImageTraceMode.SilhouetteWithDetails);

        Assert.All(result.Paths, p => Assert.True(p.Closed));
        // The path with the largest area is taken as the outer rim. The hole must be the single
        // path flagged IsHole.
        var outer = result.Paths.MaxBy(p => p.AreaPx)!;
        var (minX, _, maxX, _) = Bounds(outer);
        AssertNear(28, minX);
        AssertNear(172, maxX);
        var hole = Assert.Single(result.Paths, p => p.IsHole);
        var (holeMinX, _, holeMaxX, _) = Bounds(hole);
        AssertNear(52, holeMinX);
        AssertNear(148, holeMaxX);
    }

    [OpenCvFact]
    public async Task LineArtTracesEachStrokeAsAClosedOutline()
    {
        var result = await Trace(Png(m =>
        {
            // The two 6 px strokes lie 110 px apart, so each outline's y-range stays within 10 px
            // of its line, at 40 or 150.
            m.Line(new Point(20, 40), new Point(180, 40), Scalar.Black, 6);
            m.Line(new Point(20, 150), new Point(180, 150), Scalar.Black, 6);
        }), ImageTraceMode.LineArt);

        Assert.All(result.Paths, p => Assert.True(p.Closed));
        // Only non-hole paths are counted, so any inner contours the mode reports do not change
        // the count of two.
        var outlines = result.Paths.Where(p => !p.IsHole).ToList();
        Assert.Equal(2, outlines.Count);
        Assert.All(outlines, p => Assert.Equal(PathSemantic.Detail, p.Semantic));
        Assert.Contains(outlines, p => Bounds(p).MinY > 30 && Bounds(p).MaxY < 50);
        Assert.Contains(outlines, p => Bounds(p).MinY > 140 && Bounds(p).MaxY < 160);
    }

    [OpenCvFact]
    public async Task TechnicalCenterlineGivesOneOpenLineThroughTheStroke()
    {
        // The 9 px stroke runs along y = 100 from x 30 to 170. The centerline must stay within 4
        // px of 100 and cover more than 120 of the 140 px drawn.
        var result = await Trace(Png(m => m.Line(new Point(30, 100), new Point(170, 100), Scalar.Black, 9)), ImageTraceMode.TechnicalCenterline);

        var path = Assert.Single(result.Paths);
        Assert.False(path.Closed);
        Assert.Equal(PathSemantic.Centerline, path.Semantic);
        Assert.All(path.Points, p => AssertNear(100, p.Y));
        Assert.True(Bounds(path).MaxX - Bounds(path).MinX > 120);
    }

    [OpenCvFact]
    public async Task AnUnreadableImageFailsAndTheDefaultModeIsRefused()
    {
        // Four bytes that are not an image must make tracing fail with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Trace([1, 2, 3, 4], ImageTraceMode.Silhouette));
        var square = Png(m => m.Rectangle(new Rect(50, 50, 100, 100), Scalar.Black, -1));
        // The request leaves Mode unset, so it keeps the enum's default value, which the service
        // rejects as out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
            new ImageTraceService().TraceAsync(new ImageTraceRequest { EncodedImageBytes = square }));
    }
}
