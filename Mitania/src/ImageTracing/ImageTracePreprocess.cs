/*
 * Turns an image into a single-channel 0/255 mask for tracing, working on a copy shrunk so its
 * longest side fits a configured size. Each public entry point runs the same chain: resize,
 * optional alpha subject mask, grayscale, levels and gamma, blur, and a border-colour background
 * estimate used only when no usable alpha mask exists. A mode-specific builder then thresholds or
 * edge-detects the smoothed gray image. It either uses the subject mask as the silhouette or clips
 * its result to that mask, then cleans it with morphology and small-component removal. Outputs
 * carry the working size and per-axis scale factors for mapping traced coordinates back to the
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace Mitania.ImageTracing;

internal static class ImageTracePreprocess
{
    /// <summary>
    /// Unrecognised mode values fall back to the silhouette builder. The intermediate mats are
    /// disposed when this method returns. The returned binary mat is not disposed here and passes
    /// to the output. Builders that return a subject mask return a clone, so disposing alphaMask
    /// and backgroundMask here does not affect the result.
    /// </summary>
    public static PreprocessOutput BuildBinaryMask(Mat source, ImageTraceMode mode, ImageTraceOptions options)
    {
        using var working = ResizeToFit(source, options.WorkingMaxDimension, out var scaleX, out var scaleY);
        using var alphaMask = ExtractAlphaMask(working, options);
        using var bgr = ToBgr(working);
        using var gray = ToGray(working);
        using var leveled = ApplyLevels(gray, options);
        using var smoothed = ApplyBlur(leveled, options);
        // The background estimate runs only when alpha gave nothing usable, so alpha always wins
        // over border colour.
        using var backgroundMask = alphaMask is null && options.DetectUniformBackground ? EstimateForegroundFromBorder(bgr, options) : null;

        Mat binary = mode switch
        {
            ImageTraceMode.Silhouette => BuildSilhouetteMask(smoothed, alphaMask, backgroundMask, options),
            ImageTraceMode.SilhouetteWithDetails => BuildSilhouetteWithDetailsMask(smoothed, alphaMask, backgroundMask, options),
            ImageTraceMode.LineArt => BuildLineArtMask(smoothed, alphaMask, backgroundMask, options),
            ImageTraceMode.TechnicalCenterline => BuildCenterlineMask(smoothed, alphaMask, backgroundMask, options),
            _ => BuildSilhouetteMask(smoothed, alphaMask, backgroundMask, options),
        };

        return new PreprocessOutput(binary, working.Width, working.Height, scaleX, scaleY);
    }

    /// <summary>
    /// Uses the same preprocessing as BuildBinaryMask but yields only structural edge pixels.
    /// Cancellation is checked once up front and then inside the edge builder, between its
    /// expensive stages.
    /// </summary>
    public static PreprocessOutput BuildStructuralDetailRegions(Mat source, ImageTraceOptions options,
        System.Threading.CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var working = ResizeToFit(source, options.WorkingMaxDimension, out var scaleX, out var scaleY);
        using var alphaMask = ExtractAlphaMask(working, options);
        using var bgr = ToBgr(working);
        using var gray = ToGray(working);
        using var leveled = ApplyLevels(gray, options);
        using var smoothed = ApplyBlur(leveled, options);
        using var backgroundMask = alphaMask is null && options.DetectUniformBackground ? EstimateForegroundFromBorder(bgr, options) : null;
        return new PreprocessOutput(BuildStructuralEdgeMask(smoothed, alphaMask, backgroundMask, options, cancellationToken),
            working.Width, working.Height, scaleX, scaleY);
    }

    /// <summary>
    /// Always returns a new mat, either a clone or a resized copy, so callers can dispose it
    /// without touching source. A maxDimension of zero or less disables shrinking. Images are only
    /// ever reduced, which is why area interpolation is used.
    /// </summary>
    private static Mat ResizeToFit(Mat source, int maxDimension, out double scaleX, out double scaleY)
    {
        if (maxDimension <= 0)
        {
            scaleX = 1d;
            scaleY = 1d;
            return source.Clone();
        }

        var sourceWidth = source.Width;
        var sourceHeight = source.Height;
        var longestSide = Math.Max(sourceWidth, sourceHeight);
        if (longestSide <= maxDimension)
        {
            scaleX = 1d;
            scaleY = 1d;
            return source.Clone();
        }

        // For example, 2000×1000 with maxDimension 500 gives scale 0.25 and a 500×250 target.
        var scale = maxDimension / (double)longestSide;
        var targetWidth = Math.Max(1, (int)Math.Round(sourceWidth * scale));
        var targetHeight = Math.Max(1, (int)Math.Round(sourceHeight * scale));
        var resized = new Mat();
        Cv2.Resize(source, resized, new Size(targetWidth, targetHeight), 0d, 0d, InterpolationFlags.Area);
        // The scales are recomputed from the rounded target size rather than reused from scale, so
        // mapping back to source coordinates stays exact per axis. For example, 1000×333 fitted to
        // 500 becomes 500×166 (166.5 rounds to even), giving scaleX = 2 and scaleY ≈ 2.006.
        scaleX = sourceWidth / (double)targetWidth;
        scaleY = sourceHeight / (double)targetHeight;
        return resized;
    }

    /// <summary>
    /// Four channels drop alpha. Any count other than 3 or 4 is treated as single-channel gray.
    /// </summary>
    private static Mat ToBgr(Mat source)
    {
        if (source.Channels() == 3)
            return source.Clone();
        if (source.Channels() == 4)
        {
            var bgr = new Mat();
            Cv2.CvtColor(source, bgr, ColorConversionCodes.BGRA2BGR);
            return bgr;
        }

        var result = new Mat();
        Cv2.CvtColor(source, result, ColorConversionCodes.GRAY2BGR);
        return result;
    }

    private static Mat ToGray(Mat source)
    {
        if (source.Channels() == 1)
            return source.Clone();

        var gray = new Mat();
        Cv2.CvtColor(source, gray, source.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        return gray;
    }

    /// <summary>
    /// Applies out = gray × (1 + Contrast) + Brightness × 255, saturated to 8 bits, then optional
    /// gamma. For example, Contrast 0.2, Brightness -0.1 and pixel 101 give 121.2 - 25.5 = 95.7,
    /// stored as 96.
    /// </summary>
    private static Mat ApplyLevels(Mat gray, ImageTraceOptions options)
    {
        var alpha = 1d + options.Contrast;
        var beta = options.Brightness * 255d;
        var leveled = new Mat();
        gray.ConvertTo(leveled, MatType.CV_8UC1, alpha, beta);
        // A gamma within 0.0001 of 1 skips the lookup table entirely.
        if (Math.Abs(options.Gamma - 1d) < 0.0001)
            return leveled;

        using var lut = new Mat(1, 256, MatType.CV_8UC1);
        for (var i = 0; i < 256; i++)
        {
            // The table maps i to (i/255)^(1/gamma), so gamma above 1 lifts midtones. With gamma
            // 2, entry 64 becomes sqrt(0.251) × 255 ≈ 127.8, stored as 128. Gamma is floored at
            // 0.01 so the exponent never divides by zero or goes negative.
            var corrected = Math.Pow(i / 255d, 1d / Math.Max(0.01, options.Gamma));
            lut.Set(0, i, (byte)Math.Clamp((int)Math.Round(corrected * 255d), 0, 255));
        }

        var output = new Mat();
        Cv2.LUT(leveled, lut, output);
        // The unlevelled intermediate is released because only the LUT output is returned.
        leveled.Dispose();
        return output;
    }

    /// <summary>
    /// The median runs before the Gaussian, both in place on a clone. Kernels below 3 skip that
    /// stage, and even sizes are raised to the next odd value, so 4 becomes 5.
    /// </summary>
    private static Mat ApplyBlur(Mat gray, ImageTraceOptions options)
    {
        var output = gray.Clone();
        if (options.MedianBlurKernel >= 3)
            Cv2.MedianBlur(output, output, EnsureOdd(options.MedianBlurKernel));
        if (options.GaussianBlurKernel >= 3)
        {
            var kernel = EnsureOdd(options.GaussianBlurKernel);
            Cv2.GaussianBlur(output, output, new Size(kernel, kernel), 0d, 0d, BorderTypes.Reflect101);
        }
        return output;
    }

    /// <summary>
    /// Pixels with alpha strictly above the threshold become 255. The threshold is clamped to 254
    /// so fully opaque pixels can still pass.
    /// </summary>
    private static Mat? ExtractAlphaMask(Mat source, ImageTraceOptions options)
    {
        if (!options.UseAlphaAsForeground || source.Channels() < 4)
            return null;

        var mask = new Mat();
        Cv2.ExtractChannel(source, mask, 3);
        Cv2.Threshold(mask, mask, Math.Clamp((int)options.AlphaThreshold, 0, 254), 255d, ThresholdTypes.Binary);
        var nonZeroRatio = Cv2.CountNonZero(mask) / Math.Max(1d, mask.Rows * mask.Cols);
        // An almost entirely transparent or opaque alpha carries no shape, so null is returned and
        // the background or threshold paths take over. At 1000×1000 the lower bound is 10 pixels.
        if (nonZeroRatio <= 0.00001 || nonZeroRatio >= 0.99999)
        {
            mask.Dispose();
            return null;
        }
        return mask;
    }

    /// <summary>
    /// A pixel counts as foreground when its largest per-channel difference from the border median
    /// exceeds the tolerance, which is clamped to 2–120. For example, background (240,240,240) and
    /// pixel (250,200,240) differ by at most 40, so a tolerance of 30 marks the pixel as
    /// foreground.
    /// </summary>
    private static Mat? EstimateForegroundFromBorder(Mat bgr, ImageTraceOptions options)
    {
        if (!options.DetectUniformBackground || bgr.Rows < 8 || bgr.Cols < 8)
            return null;

        var background = ComputeBorderMedian(bgr);
        using var diff = new Mat();
        Cv2.Absdiff(bgr, new Scalar(background.blue, background.green, background.red), diff);
        // Split allocates one new mat per channel, and these are disposed as soon as the per-pixel
        // maximum is built.
        var channels = diff.Split();
        using var maxDiff = new Mat();
        using var combined = new Mat();
        Cv2.Max(channels[0], channels[1], maxDiff);
        Cv2.Max(maxDiff, channels[2], combined);
        foreach (var channel in channels) channel.Dispose();

        var mask = new Mat();
        var tolerance = Math.Clamp(options.BackgroundTolerance, 2d, 120d);
        Cv2.Threshold(combined, mask, tolerance, 255d, ThresholdTypes.Binary);
        PostMorph(mask, options, preserveFineLines: false);

        // Coverage under 0.2% or over 96% is treated as no uniform background, and null is
        // returned instead.
        var ratio = Cv2.CountNonZero(mask) / Math.Max(1d, mask.Rows * mask.Cols);
        if (ratio < 0.002 || ratio > 0.96)
        {
            mask.Dispose();
            return null;
        }
        return mask;
    }

    /// <summary>
    /// Every border pixel is sampled once: full top and bottom rows, then the side columns without
    /// their corners. A 10×8 image gives 20 + 12 = 32 samples, and index 16 takes the upper middle
    /// value. Channels are sorted independently, so the result need not match any actual border
    /// pixel.
    /// </summary>
    private static (double blue, double green, double red) ComputeBorderMedian(Mat bgr)
    {
        var blue = new List<byte>();
        var green = new List<byte>();
        var red = new List<byte>();
        var right = bgr.Cols - 1;
        var bottom = bgr.Rows - 1;
        for (var x = 0; x < bgr.Cols; x++)
        {
            Push(bgr.Get<Vec3b>(0, x));
            Push(bgr.Get<Vec3b>(bottom, x));
        }
        for (var y = 1; y < bottom; y++)
        {
            Push(bgr.Get<Vec3b>(y, 0));
            Push(bgr.Get<Vec3b>(y, right));
        }
        blue.Sort(); green.Sort(); red.Sort();
        var index = Math.Max(0, blue.Count / 2);
        return (blue[index], green[index], red[index]);

        void Push(Vec3b value)
        {
            blue.Add(value.Item0);
            green.Add(value.Item1);
            red.Add(value.Item2);
        }
    }

    /// <summary>
    /// An available subject mask is used directly as the silhouette. Otherwise dark pixels are
    /// thresholded, and adaptive thresholding is used only when the line-art adaptive option is on.
    /// </summary>
    private static Mat BuildSilhouetteMask(Mat gray, Mat? alphaMask, Mat? backgroundMask, ImageTraceOptions options)
    {
        var preferred = PreferredSubjectMask(alphaMask, backgroundMask);
        if (preferred is not null)
        {
            PostMorph(preferred, options, preserveFineLines: false);
            return preferred;
        }

        var thresholded = ThresholdDarkForeground(gray, options, allowAdaptive: options.UseAdaptiveThresholdForLineArt);
        PostMorph(thresholded, options, preserveFineLines: false);
        return thresholded;
    }

    /// <summary>
    /// Keeps the outer silhouette and the internal details as separate masks, and both are handed
    /// to the output.
    /// </summary>
    public static DetailPreprocessOutput BuildSilhouetteWithDetailMasks(Mat source, ImageTraceOptions options)
    {
        using var working = ResizeToFit(source, options.WorkingMaxDimension, out var scaleX, out var scaleY);
        using var alphaMask = ExtractAlphaMask(working, options);
        using var bgr = ToBgr(working);
        using var gray = ToGray(working);
        using var leveled = ApplyLevels(gray, options);
        using var smoothed = ApplyBlur(leveled, options);
        using var backgroundMask = alphaMask is null && options.DetectUniformBackground ? EstimateForegroundFromBorder(bgr, options) : null;
        var outer = BuildSilhouetteMask(smoothed, alphaMask, backgroundMask, options);
        var details = BuildInternalDetailMask(smoothed, alphaMask, backgroundMask, outer, options);
        return new DetailPreprocessOutput(outer, details, working.Width, working.Height, scaleX, scaleY);
    }

    /// <summary>
    /// The strength is clamped to 0–100, and 0 yields an all-black mask of the same size. Canny
    /// thresholds fall as strength rises. CannyThreshold1 100, CannyThreshold2 200 and strength 90
    /// give low 100 × 0.75 = 75 and high 200 × 0.791 ≈ 158, clamped to 20–120 and 60–220.
    /// </summary>
    private static Mat BuildInternalDetailMask(Mat gray, Mat? alphaMask, Mat? backgroundMask, Mat outerMask, ImageTraceOptions options)
    {
        var strength = Math.Clamp(options.InternalDetailStrength, 0, 100);
        if (strength <= 0)
            return new Mat(gray.Rows, gray.Cols, MatType.CV_8UC1, Scalar.Black);

        using var darkLines = ThresholdDarkForeground(gray, options, allowAdaptive: true);
        using var edges = new Mat();
        var low = Math.Clamp((int)Math.Round(options.CannyThreshold1 * (1.25 - strength / 180d)), 20, 120);
        var high = Math.Clamp((int)Math.Round(options.CannyThreshold2 * (1.20 - strength / 220d)), 60, 220);
        Cv2.Canny(gray, edges, low, high, 3, L2gradient: true);
        Cv2.Threshold(edges, edges, 0d, 255d, ThresholdTypes.Binary);

        var subject = PreferredSubjectMask(alphaMask, backgroundMask);
        if (subject is not null)
        {
            // The using statement disposes the cloned subject mask once both layers are clipped.
            using (subject)
            {
                Cv2.BitwiseAnd(darkLines, subject, darkLines);
                Cv2.BitwiseAnd(edges, subject, edges);
            }
        }

        // Eroding a copy of the silhouette by one pixel keeps its own boundary from reappearing as
        // interior detail.
        using var insetOuter = outerMask.Clone();
        using (var insetKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3)))
            Cv2.Erode(insetOuter, insetOuter, insetKernel, iterations: 1);
        Cv2.BitwiseAnd(darkLines, insetOuter, darkLines);
        Cv2.BitwiseAnd(edges, insetOuter, edges);

        // Below strength 55, only the dark-line layer contributes and Canny edges are discarded.
        if (strength < 55)
            edges.SetTo(Scalar.Black);

        var combined = new Mat();
        Cv2.BitwiseOr(darkLines, edges, combined);
        // The close uses a fixed 2×2 kernel and one pass, whatever iteration count is configured.
        if (options.MorphCloseIterations > 0)
        {
            using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2, 2));
            Cv2.MorphologyEx(combined, combined, MorphTypes.Close, kernel, iterations: 1);
        }
        // The area floor shrinks with strength. MinContourAreaPx 100 gives 38 at strength 60 and
        // 20 at strength 100, never below 2.
        var minArea = Math.Max(2, (int)Math.Round(options.MinContourAreaPx * (0.65 - strength * 0.0045)));
        RemoveSmallConnectedComponents(combined, minArea);
        return combined;
    }

    /// <summary>
    /// Merges interior details into one mask with the silhouette, using fixed Canny thresholds of
    /// 40 and 120. Two 5×5 erosions pull the inset about four pixels inside the outline, so edges
    /// along the outline itself are dropped.
    /// </summary>
    private static Mat BuildSilhouetteWithDetailsMask(Mat gray, Mat? alphaMask, Mat? backgroundMask, ImageTraceOptions options)
    {
        using var outer = BuildSilhouetteMask(gray, alphaMask, backgroundMask, options);
        using var darkLines = ThresholdDarkForeground(gray, options, allowAdaptive: true);
        using var edges = new Mat();
        Cv2.Canny(gray, edges, 40d, 120d, 3, L2gradient: true);
        Cv2.Threshold(edges, edges, 0d, 255d, ThresholdTypes.Binary);

        var preferred = PreferredSubjectMask(alphaMask, backgroundMask);
        if (preferred is not null)
        {
            using (preferred)
            {
                Cv2.BitwiseAnd(darkLines, preferred, darkLines);
                Cv2.BitwiseAnd(edges, preferred, edges);
            }
        }

        using var insetOuter = outer.Clone();
        using (var insetKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5)))
            Cv2.Erode(insetOuter, insetOuter, insetKernel, iterations: 2);
        Cv2.BitwiseAnd(darkLines, insetOuter, darkLines);
        Cv2.BitwiseAnd(edges, insetOuter, edges);

        // Only the edge layer is opened. Dark lines go straight to area filtering, with floors of
        // 10 and 12 pixels or half MinContourAreaPx.
        using (var cleanup = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3)))
            Cv2.MorphologyEx(edges, edges, MorphTypes.Open, cleanup, iterations: 1);
        RemoveSmallConnectedComponents(darkLines, Math.Max(10, options.MinContourAreaPx / 2));
        RemoveSmallConnectedComponents(edges, Math.Max(12, options.MinContourAreaPx / 2));

        var detailMask = new Mat();
        Cv2.BitwiseOr(darkLines, edges, detailMask);
        var combined = outer.Clone();
        Cv2.BitwiseOr(combined, detailMask, combined);
        return combined;
    }

    /// <summary>
    /// Thresholds dark strokes, clips them to the subject, then uses the finer 2×2 close so thin
    /// lines stay separate.
    /// </summary>
    private static Mat BuildLineArtMask(Mat gray, Mat? alphaMask, Mat? backgroundMask, ImageTraceOptions options)
    {
        var lines = ThresholdDarkForeground(gray, options, options.UseAdaptiveThresholdForLineArt);
        var preferred = PreferredSubjectMask(alphaMask, backgroundMask);
        if (preferred is not null)
        {
            using (preferred)
                Cv2.BitwiseAnd(lines, preferred, lines);
        }

        PostMorph(lines, options, preserveFineLines: true);
        return lines;
    }

    /// <summary>
    /// Finds Canny edges that also lie on dark, flow-aligned difference-of-Gaussian ridges. The
    /// bilateral colour sigma runs from 32 down to 20 at strength 100. The outer Gaussian is 1.6
    /// times the inner and is weighted -0.99, so flat areas give a small positive residue rather
    /// than zero.
    /// </summary>
    private static Mat BuildStructuralEdgeMask(Mat gray, Mat? alphaMask, Mat? backgroundMask, ImageTraceOptions options,
        System.Threading.CancellationToken cancellationToken)
    {
        var strength = Math.Clamp(options.InternalDetailStrength, 0, 100);
        if (strength <= 0)
            return new Mat(gray.Rows, gray.Cols, MatType.CV_8UC1, Scalar.Black);

        using var prepared = new Mat();
        var bilateralSigma = Math.Clamp(32d - 0.12 * strength, 18d, 32d);
        Cv2.BilateralFilter(gray, prepared, 5, bilateralSigma, 2.2, BorderTypes.Reflect101);
        cancellationToken.ThrowIfCancellationRequested();

        using var normalized = new Mat();
        prepared.ConvertTo(normalized, MatType.CV_32FC1, 1.0 / 255.0);
        var innerScale = 0.85 + 0.003 * strength;
        var outerScale = innerScale * 1.6;
        using var inner = new Mat();
        using var outer = new Mat();
        Cv2.GaussianBlur(normalized, inner, new Size(0, 0), innerScale, innerScale, BorderTypes.Reflect101);
        Cv2.GaussianBlur(normalized, outer, new Size(0, 0), outerScale, outerScale, BorderTypes.Reflect101);
        using var rawDetail = new Mat();
        Cv2.AddWeighted(inner, 1.0, outer, -0.99, 0.0, rawDetail, (int)MatType.CV_32FC1);

        using var gradientX = new Mat();
        using var gradientY = new Mat();
        using var gradientDirection = new Mat();
        // A scale of 0.125 normalises the 3×3 Sobel response. Phase returns gradient directions in
        // degrees within [0, 360).
        Cv2.Sobel(normalized, gradientX, MatType.CV_32FC1, 1, 0, 3, 0.125, delta: 0, BorderTypes.Reflect101);
        Cv2.Sobel(normalized, gradientY, MatType.CV_32FC1, 0, 1, 3, 0.125, delta: 0, BorderTypes.Reflect101);
        Cv2.Phase(gradientX, gradientY, gradientDirection, angleInDegrees: true);
        using var response = BuildFlowAlignedResponse(rawDetail, gradientDirection, cancellationToken);

        // A negative Threshold means neutral 128. Higher thresholds lower the factor, for example
        // 255 gives 0.72, which lowers both the emboss cut and the Canny bounds and admits more
        // pixels.
        var userThreshold = options.Threshold < 0 ? 128 : Math.Clamp(options.Threshold, 0, 255);
        var thresholdFactor = Math.Clamp(1.0 - (userThreshold - 128.0) / 455.0, 0.72, 1.28);
        // At strength 50 and a neutral threshold, emboss = 0.0082 - 0.00435 = 0.00385, high = 73
        // and low ≈ 30.7.
        var emboss = Math.Clamp((0.0082 - 0.000087 * strength) * thresholdFactor, 0.001, 0.0105);
        using var protrusion = new Mat();
        // With BinaryInv, responses at or below -emboss become 255. These are spots darker than
        // their surroundings after flow smoothing.
        Cv2.Threshold(response, protrusion, -emboss, 255d, ThresholdTypes.BinaryInv);
        using var protrusion8 = new Mat();
        protrusion.ConvertTo(protrusion8, MatType.CV_8UC1, 1.0, 0.0);
        // A one-pixel elliptical dilation lets Canny edges lying just beside a dark response still
        // pass the AND.
        using (var dilateKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
            Cv2.Dilate(protrusion8, protrusion8, dilateKernel, iterations: 1);

        var high = Math.Clamp((112d - 0.78 * strength) * Math.Sqrt(thresholdFactor), 28d, 118d);
        var low = Math.Clamp(high * 0.42, 12d, 52d);
        var edges = new Mat();
        Cv2.Canny(prepared, edges, low, high, 3, L2gradient: true);
        Cv2.BitwiseAnd(edges, protrusion8, edges);

        var subject = PreferredSubjectMask(alphaMask, backgroundMask);
        if (subject is not null)
        {
            using (subject)
                Cv2.BitwiseAnd(edges, subject, edges);
        }
        return edges;
    }

    /// <summary>
    /// Sorts gradient directions into 8 undirected bins 22.5° apart. Each pixel takes the response
    /// smoothed by a thin Gaussian elongated along its local structure, which runs perpendicular to
    /// the gradient. Bins share inclusive edges, so a boundary angle takes the later bin's value.
    /// The result stays zero where no mask applies. On any exception, including cancellation, the
    /// partial result is disposed before rethrowing.
    /// </summary>
    private static Mat BuildFlowAlignedResponse(Mat scaleResponse, Mat gradientDirection,
        System.Threading.CancellationToken cancellationToken)
    {
        var best = new Mat(scaleResponse.Rows, scaleResponse.Cols, MatType.CV_32FC1, Scalar.Black);
        try
        {
            for (var bin = 0; bin < 8; bin++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var center = bin * 22.5;
                var structureAngle = (center + 90.0) * Math.PI / 180.0;
                using var mask = BuildUndirectedAngleMask(gradientDirection, center, 11.25);
                using var kernel = BuildDirectionalGaussianKernel(structureAngle, radius: 5, alongSigma: 3.0, acrossSigma: 0.58);
                using var filtered = new Mat();
                Cv2.Filter2D(scaleResponse, filtered, MatType.CV_32FC1, kernel);
                filtered.CopyTo(best, mask);
            }
            return best;
        }
        catch
        {
            best.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Marks directions within the half width of the centre or its opposite, testing each with
    /// shifts of -360, 0 and +360, clipped to [0, 360]. Centre 0 with half width 11.25 gives [0,
    /// 11.25], [348.75, 360] and [168.75, 191.25]. The negative shift is skipped because its upper
    /// bound falls below its lower bound.
    /// </summary>
    private static Mat BuildUndirectedAngleMask(Mat directionDegrees, double centerDegrees, double halfWidthDegrees)
    {
        var mask = new Mat(directionDegrees.Rows, directionDegrees.Cols, MatType.CV_8UC1, Scalar.Black);
        for (var opposite = 0; opposite < 2; opposite++)
        {
            var wrapped = centerDegrees + opposite * 180.0;
            for (var wrap = -1; wrap <= 1; wrap++)
            {
                var shifted = wrapped + wrap * 360.0;
                var lower = Math.Max(0.0, shifted - halfWidthDegrees);
                var upper = Math.Min(360.0, shifted + halfWidthDegrees);
                if (upper < lower) continue;
                using var part = new Mat();
                Cv2.InRange(directionDegrees, new Scalar(lower), new Scalar(upper), part);
                Cv2.BitwiseOr(mask, part, mask);
            }
        }
        return mask;
    }

    /// <summary>
    /// Builds a (2r+1)² anisotropic Gaussian whose long axis points along angleRadians, normalised
    /// to sum 1. Radius 5 gives an 11×11 kernel, and sigmas of 3 and 0.58 make it a thin line. The
    /// 1e-12 floor guards the division.
    /// </summary>
    private static Mat BuildDirectionalGaussianKernel(double angleRadians, int radius, double alongSigma, double acrossSigma)
    {
        var size = radius * 2 + 1;
        var values = new double[size, size];
        var cos = Math.Cos(angleRadians);
        var sin = Math.Sin(angleRadians);
        var a = 2.0 * alongSigma * alongSigma;
        var b = 2.0 * acrossSigma * acrossSigma;
        var sum = 0.0;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var dx = x - radius;
                var dy = y - radius;
                var along = dx * cos + dy * sin;
                // Rotates each offset into the kernel frame, so along and across are measured
                // relative to the structure angle.
                var across = -dx * sin + dy * cos;
                var value = Math.Exp(-(along * along / a) - (across * across / b));
                values[y, x] = value;
                sum += value;
            }
        }

        var kernel = new Mat(size, size, MatType.CV_32FC1);
        var scale = Math.Max(1e-12, sum);
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                kernel.Set(y, x, (float)(values[y, x] / scale));
        return kernel;
    }

    /// <summary>
    /// Follows the same steps as the line-art mask: threshold, clip to the subject, then fine-line
    /// morphology.
    /// </summary>
    private static Mat BuildCenterlineMask(Mat gray, Mat? alphaMask, Mat? backgroundMask, ImageTraceOptions options)
    {
        var lines = ThresholdDarkForeground(gray, options, allowAdaptive: true);
        var preferred = PreferredSubjectMask(alphaMask, backgroundMask);
        if (preferred is not null)
        {
            using (preferred)
                Cv2.BitwiseAnd(lines, preferred, lines);
        }
        PostMorph(lines, options, preserveFineLines: true);
        return lines;
    }

    /// <summary>
    /// Alpha wins over the border estimate. A clone is returned so callers can modify or dispose it
    /// freely, and null means neither mask exists.
    /// </summary>
    private static Mat? PreferredSubjectMask(Mat? alphaMask, Mat? backgroundMask)
    {
        if (alphaMask is not null)
            return alphaMask.Clone();
        return backgroundMask?.Clone();
    }

    /// <summary>
    /// Uses adaptive Gaussian thresholding only when both the caller and the options allow it.
    /// Otherwise a non-negative Threshold is used as a fixed cut, and a negative one selects Otsu.
    /// InvertForDarkLines makes dark pixels 255, so with a threshold of 128, pixel 100 becomes
    /// foreground. Block sizes are forced odd and at least 3, so 10 becomes 11.
    /// </summary>
    private static Mat ThresholdDarkForeground(Mat gray, ImageTraceOptions options, bool allowAdaptive)
    {
        var binary = new Mat();
        if (allowAdaptive && options.UseAdaptiveThresholdForLineArt)
        {
            var block = Math.Max(3, EnsureOdd(options.AdaptiveBlockSize));
            Cv2.AdaptiveThreshold(gray, binary, 255d, AdaptiveThresholdTypes.GaussianC,
                options.InvertForDarkLines ? ThresholdTypes.BinaryInv : ThresholdTypes.Binary, block, options.AdaptiveC);
        }
        else if (options.Threshold >= 0)
        {
            Cv2.Threshold(gray, binary, options.Threshold, 255d,
                options.InvertForDarkLines ? ThresholdTypes.BinaryInv : ThresholdTypes.Binary);
        }
        else
        {
            Cv2.Threshold(gray, binary, 0d, 255d,
                (options.InvertForDarkLines ? ThresholdTypes.BinaryInv : ThresholdTypes.Binary) | ThresholdTypes.Otsu);
        }
        return binary;
    }

    /// <summary>
    /// Closing runs first to join small gaps, then opening removes specks, then islands below
    /// MinContourAreaPx are erased. Reversing the first two would let opening break thin joins
    /// before closing could repair them.
    /// </summary>
    private static void PostMorph(Mat binary, ImageTraceOptions options, bool preserveFineLines)
    {
        if (options.MorphCloseIterations > 0)
        {
            var closeKernelSize = preserveFineLines ? 2 : 3;
            using var closeKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(closeKernelSize, closeKernelSize));
            Cv2.MorphologyEx(binary, binary, MorphTypes.Close, closeKernel, iterations: options.MorphCloseIterations);
        }

        if (options.MorphOpenIterations > 0)
        {
            using var openKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
            Cv2.MorphologyEx(binary, binary, MorphTypes.Open, openKernel, iterations: options.MorphOpenIterations);
        }

        if (options.RemoveTinyIslands)
            RemoveSmallConnectedComponents(binary, options.MinContourAreaPx);
    }

    /// <summary>
    /// Fills black every listed contour, inner ones included, whose absolute polygon area is below
    /// minArea. ContourArea measures the traced outline, so a lone pixel scores 0. A minArea of 1
    /// or less leaves the mask untouched.
    /// </summary>
    private static void RemoveSmallConnectedComponents(Mat binary, int minArea)
    {
        if (minArea <= 1)
            return;

        using var clone = binary.Clone();
        Cv2.FindContours(clone, out var contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);
        foreach (var contour in contours)
        {
            if (Math.Abs(Cv2.ContourArea(contour)) < minArea)
                Cv2.DrawContours(binary, new[] { contour }, -1, Scalar.Black, thickness: -1);
        }
    }

    /// <summary>
    /// Median, Gaussian and adaptive block sizes must be odd, so even values are raised by one.
    /// </summary>
    private static int EnsureOdd(int value) => value % 2 == 0 ? value + 1 : value;
}
