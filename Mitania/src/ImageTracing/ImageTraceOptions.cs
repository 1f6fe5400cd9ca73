/*
 * Immutable set of tracing settings that can only be set through init accessors. The settings
 * cover raster size limits, tone adjustment, thresholding, morphology, contour filtering, path
 * simplification, and alpha and background handling. WithPreviewDefaults derives a copy for
 * previews in which only the working size limit differs from the original.
 */
namespace Mitania.ImageTracing;

public sealed class ImageTraceOptions
{
    /// <summary>
    /// WithPreviewDefaults replaces this with the smaller of itself and PreviewMaxDimension.
    /// </summary>
    public int WorkingMaxDimension { get; init; } = 1800;
    /// <summary>
    /// Copied unchanged into the preview copy, where it serves only to cap WorkingMaxDimension.
    /// </summary>
    public int PreviewMaxDimension { get; init; } = 900;

    public double Brightness { get; init; } = 0d;
    public double Contrast { get; init; } = 0.1d;
    public double Gamma { get; init; } = 1.0d;
    public int MedianBlurKernel { get; init; } = 3;
    public int GaussianBlurKernel { get; init; } = 0;

    public int Threshold { get; init; } = -1;
    public bool InvertForDarkLines { get; init; } = true;
    public int MorphOpenIterations { get; init; } = 1;
    public int MorphCloseIterations { get; init; } = 1;

    public int MinContourAreaPx { get; init; } = 64;
    public int MinHoleAreaPx { get; init; } = 12;
    public int MinBranchLengthPx { get; init; } = 10;
    public double SimplifyTolerancePx { get; init; } = 1.75;
    public double MinPointSpacingPx { get; init; } = 1.0;
    public bool SmoothPolylines { get; init; } = true;
    public int SmoothPasses { get; init; } = 1;
    public bool KeepHoles { get; init; } = true;

    public bool UseAdaptiveThresholdForLineArt { get; init; } = true;
    public int AdaptiveBlockSize { get; init; } = 31;
    public double AdaptiveC { get; init; } = 7.0;
    public bool PreferExternalContourOnly { get; init; } = false;
    public bool UseCenterlineForLineArt { get; init; } = true;
    public int CannyThreshold1 { get; init; } = 60;
    public int CannyThreshold2 { get; init; } = 150;
    public bool RemoveTinyIslands { get; init; } = true;

    public bool UseAlphaAsForeground { get; init; } = true;
    /// <summary>
    /// Being a byte, this can only hold values from 0 to 255.
    /// </summary>
    public byte AlphaThreshold { get; init; } = 8;
    public bool DetectUniformBackground { get; init; } = true;
    public double BackgroundTolerance { get; init; } = 28;
    public bool PreferLargestContour { get; init; } = false;
    public bool OrderHolesFirst { get; init; } = true;
    public int InternalDetailStrength { get; init; } = 65;
    public double CurveSmoothness { get; init; } = 26;
    public bool LowQualityContourMode { get; init; } = false;
    public double LowQualityContourStrength { get; init; } = 58;

    /// <summary>
    /// Builds a new instance because the properties are init-only. Every property is copied as it
    /// is except WorkingMaxDimension, which becomes Math.Min(PreviewMaxDimension,
    /// WorkingMaxDimension). With the defaults 900 and 1800, the copy works at 900. If
    /// WorkingMaxDimension were already 600, it would stay 600. Calling this again on the result
    /// changes nothing, because min(900, 900) is still 900.
    /// </summary>
    public ImageTraceOptions WithPreviewDefaults()
    {
        var preview = PreviewMaxDimension;
        // Taking the minimum ensures the preview copy never allows a larger working size than the
        // options it came from.
        var fast = Math.Min(preview, WorkingMaxDimension);
        // Any property added to the class must also be listed here, or the preview copy will
        // silently fall back to that property's default.
        return new ImageTraceOptions
        {
            WorkingMaxDimension = fast,
            PreviewMaxDimension = preview,
            Brightness = Brightness,
            Contrast = Contrast,
            Gamma = Gamma,
            MedianBlurKernel = MedianBlurKernel,
            GaussianBlurKernel = GaussianBlurKernel,
            Threshold = Threshold,
            InvertForDarkLines = InvertForDarkLines,
            MorphOpenIterations = MorphOpenIterations,
            MorphCloseIterations = MorphCloseIterations,
            MinContourAreaPx = MinContourAreaPx,
            MinHoleAreaPx = MinHoleAreaPx,
            MinBranchLengthPx = MinBranchLengthPx,
            SimplifyTolerancePx = SimplifyTolerancePx,
            MinPointSpacingPx = MinPointSpacingPx,
            SmoothPolylines = SmoothPolylines,
            SmoothPasses = SmoothPasses,
            KeepHoles = KeepHoles,
            UseAdaptiveThresholdForLineArt = UseAdaptiveThresholdForLineArt,
            AdaptiveBlockSize = AdaptiveBlockSize,
            AdaptiveC = AdaptiveC,
            PreferExternalContourOnly = PreferExternalContourOnly,
            UseCenterlineForLineArt = UseCenterlineForLineArt,
            CannyThreshold1 = CannyThreshold1,
            CannyThreshold2 = CannyThreshold2,
            RemoveTinyIslands = RemoveTinyIslands,
            UseAlphaAsForeground = UseAlphaAsForeground,
            AlphaThreshold = AlphaThreshold,
            DetectUniformBackground = DetectUniformBackground,
            BackgroundTolerance = BackgroundTolerance,
            PreferLargestContour = PreferLargestContour,
            OrderHolesFirst = OrderHolesFirst,
            InternalDetailStrength = InternalDetailStrength,
            CurveSmoothness = CurveSmoothness,
            LowQualityContourMode = LowQualityContourMode,
            LowQualityContourStrength = LowQualityContourStrength
        };
    }
}
