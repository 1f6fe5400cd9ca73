/*
 * Defines the data types the main window uses for image tracing, image adjustment presets and SVG
 * CSS styling, plus the preprocessing step that turns a raster into masks and statistics for
 * tracing. TracePreprocessPipeline.Run works in a fixed order: it tone-adjusts the grey channel,
 * blurs it, picks a threshold, builds and cleans a stroke mask, derives and cleans a subject mask
 * from that stroke mask, and then erodes the subject into a core mask. It finishes by measuring
 * ratios and counts, some from the adjusted grey and some from the raw BGRA pixels. The settings
 * classes use property initializers as their defaults, and the SVG CSS types hold per-class and
 * per-id style values that are layered with Merge.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Drawing = System.Drawing;
using IOPath = System.IO.Path;
using WinPoint = System.Windows.Point;
using WinSize = System.Windows.Size;
using Cursors = System.Windows.Input.Cursors;
using Forms = System.Windows.Forms;
using Cv = OpenCvSharp;
using SkiaSharp;
using SkiaImage = SkiaSharp.SKImage;
using SkiaImageInfo = SkiaSharp.SKImageInfo;
using SkiaColor = SkiaSharp.SKColor;
using SkiaColorType = SkiaSharp.SKColorType;
using SkiaBitmap = SkiaSharp.SKBitmap;
using SkiaCanvas = SkiaSharp.SKCanvas;
using SkiaPaint = SkiaSharp.SKPaint;
using SkiaPath = SkiaSharp.SKPath;
using SkiaMatrix = SkiaSharp.SKMatrix;
using SkiaStrokeCap = SkiaSharp.SKStrokeCap;
using SkiaStrokeJoin = SkiaSharp.SKStrokeJoin;
using SkiaRect = SkiaSharp.SKRect;
using SkiaRoundStrokeCap = SkiaSharp.SKStrokeCap;
using SkiaRoundStrokeJoin = SkiaSharp.SKStrokeJoin;
using SkiaMaskFilter = SkiaSharp.SKMaskFilter;
using SkiaPathFillType = SkiaSharp.SKPathFillType;
using SkiaPathOp = SkiaSharp.SKPathOp;

namespace Mitania;

public partial class MainWindow : Window
{
    private readonly record struct MaskBoundaryEdge(WinPoint A, WinPoint B, Rect Bounds);
    /// <summary>
    /// Named bundle of image panel settings. By default it uses the "Jarvis" mode, a threshold of
    /// 150, a power range of 0 to 100 percent, gamma 1.0, 50 cells per inch at 22.5 degrees, and
    /// 318 DPI.
    /// </summary>
    private sealed class ImagePanelPreset
    {
        public string Name { get; set; } = "Base";
        public string Mode { get; set; } = "Jarvis";
        public double Brightness { get; set; }
        /// <summary>
        /// Defaults to 0, whereas WorkspaceImageAdjustmentSettings.Contrast defaults to 1.0, so
        /// these two contrast fields do not share the same neutral value.
        /// </summary>
        public double ContrastPercent { get; set; }
        public double Gamma { get; set; } = 1.0;
        public double CellsPerInch { get; set; } = 50.0;
        public double DitherAngleDegrees { get; set; } = 22.5;
        public double Dpi { get; set; } = 318;
        public int Threshold { get; set; } = 150;
        public double MaxPowerPercent { get; set; } = 100;
        public double MinPowerPercent { get; set; }
        public double EnhanceRadius { get; set; }
        public double EnhanceAmountPercent { get; set; }
        public bool Negative { get; set; }
        public PhotoStudioSettings PhotoStudio { get; set; } = PhotoStudioSettings.CreateDefault();
    }
    /// <summary>
    /// Holds references to every trace studio control. All members are required init properties, so
    /// the compiler rejects any object initializer that leaves one out, and the set cannot be
    /// swapped after construction. The Host elements are stored separately from the sliders they
    /// contain.
    /// </summary>
    private sealed class ImageTraceStudioUi
    {
        public required ComboBox ModeCombo { get; init; }
        public required TextBlock ModeDescription { get; init; }
        public required ComboBox ThresholdModeCombo { get; init; }
        public required Slider BrightnessSlider { get; init; }
        public required Slider ContrastSlider { get; init; }
        public required Slider GammaSlider { get; init; }
        public required FrameworkElement ManualThresholdHost { get; init; }
        public required Slider ManualThresholdSlider { get; init; }
        public required FrameworkElement AdaptiveBlockHost { get; init; }
        public required Slider AdaptiveBlockSlider { get; init; }
        public required FrameworkElement AdaptiveCHost { get; init; }
        public required Slider AdaptiveCSlider { get; init; }
        public required Slider BlurSlider { get; init; }
        public required Slider MinFeatureSlider { get; init; }
        public required FrameworkElement MinHoleHost { get; init; }
        public required Slider MinHoleSlider { get; init; }
        public required Slider SimplifySlider { get; init; }
        public required Slider SmoothnessSlider { get; init; }
        public required CheckBox LowQualityContourCheck { get; init; }
        public required Slider LowQualityContourStrengthSlider { get; init; }
        public required Slider MorphOpenSlider { get; init; }
        public required Slider MorphCloseSlider { get; init; }
        public required CheckBox CloseGapsCheck { get; init; }
        public required CheckBox InvertCheck { get; init; }
        public required CheckBox RemoveBackgroundCheck { get; init; }
        public required CheckBox PreferLargestCheck { get; init; }
        public required CheckBox OrderHolesFirstCheck { get; init; }
        public required CheckBox UseAlphaCheck { get; init; }
        public required CheckBox DetectBackgroundCheck { get; init; }
        public required Slider BackgroundToleranceSlider { get; init; }
        public required CheckBox KeepOriginalCheck { get; init; }
        public required Slider FadeImageSlider { get; init; }
        public required CheckBox ShowNodesCheck { get; init; }
        public required System.Windows.Controls.Image PreviewImage { get; init; }
        public required TextBlock PreviewStatus { get; init; }
        public required TextBlock DiagnosticsText { get; init; }
        public required Button GenerateButton { get; init; }
    }
    private readonly record struct IntSpan(int Start, int End);
    /// <summary>
    /// Everything Run produces in one pass: the tone-adjusted grey, the three masks, the threshold
    /// actually used, and image statistics. DarkPixelRatio, SubjectPixelRatio and BrightPixelRatio
    /// are fractions between 0 and 1.
    /// </summary>
    private sealed class TracePreprocessResult
    {
        public required int Width { get; init; }
        public required int Height { get; init; }
        public required byte[] WorkingGray { get; init; }
        public required bool[] StrokeMask { get; init; }
        public required bool[] SubjectMask { get; init; }
        public required bool[] SubjectCoreMask { get; init; }
        public required int Threshold { get; init; }
        public required double DarkPixelRatio { get; init; }
        public required double SubjectPixelRatio { get; init; }
        public required double TransparentPixelRatio { get; init; }
        public required double AverageSaturation { get; init; }
        public required double BrightPixelRatio { get; init; }
        public required double EdgePixelRatio { get; init; }
        public required int ColorBucketCount { get; init; }
    }
    private static class TracePreprocessPipeline
    {
        /// <summary>
        /// The order of steps matters, because each mask is built from the cleaned result of the
        /// step before it. Changing the order changes which pixels survive.
        /// </summary>
        public static TracePreprocessResult Run(RasterTraceImage raster, ImageTraceOptions options, MainWindow owner)
        {
            // Tone adjustment runs before blurring and thresholding, so the Otsu threshold is
            // computed on the adjusted grey rather than on the original pixels.
            var working = ApplyTracePreprocess(raster.Gray, options.Brightness, options.Contrast, options.Gamma);
            // When BlurPasses is zero or negative, the loop is skipped and the grey passes through
            // unchanged.
            for (int i = 0; i < options.BlurPasses; i++)
            {
                working = ApplyBoxBlur3x3(working, raster.Width, raster.Height);
            }

            // Only Manual mode uses ManualThreshold. Every other threshold mode, whatever its
            // name, gets an Otsu threshold here.
            int threshold = options.ThresholdMode == ImageThresholdMode.Manual
                ? options.ManualThreshold
                : ComputeOtsuThreshold(working);

            var stroke = BuildDarkMask(working, raster.Width, raster.Height, threshold, options.Invert);
            // Closing with radius 1 happens only when CloseGaps is set, and it runs before small
            // components are removed, so bridged fragments can survive as one piece.
            if (options.CloseGaps)
            {
                stroke = ApplyMorphologicalClose(stroke, raster.Width, raster.Height, 1);
            }

            // The stroke size floor is half of MinFeaturePixels, using integer division, but never
            // below 1. For example, 40 gives 20, while 1 or 0 both give 1.
            stroke = RemoveSmallComponents(stroke, raster.Width, raster.Height, Math.Max(1, options.MinFeaturePixels / 2));
            // The subject mask comes from the stroke mask after its small specks have been
            // removed, not from the raw threshold.
            var subject = BuildSilhouetteMaskFromDarkStrokes(stroke, raster.Width, raster.Height);
            if (options.CloseGaps)
            {
                subject = ApplyMorphologicalClose(subject, raster.Width, raster.Height, 1);
            }

            // The subject threshold is the larger of 12 and twice
            // MinFeaturePixels. For example, with MinFeaturePixels = 40 the floor is at least 80
            // pixels.
            subject = RemoveSmallComponents(subject, raster.Width, raster.Height, Math.Max(12, options.MinFeaturePixels * 2));

            // The double erosion shrinks the subject inward. A thin subject can vanish entirely,
            // and the check below then falls back to the full subject mask, so the core is empty
            // only when the subject itself is empty.
            var subjectCore = ErodeMask(subject, raster.Width, raster.Height);
            subjectCore = ErodeMask(subjectCore, raster.Width, raster.Height);
            if (!subjectCore.Any(v => v))
            {
                // After this fallback, subjectCore and subject are the same array, so writing to
                // one changes the other.
                subjectCore = subject;
            }

            // Math.Max(1, Length) keeps a zero-size mask from dividing by zero, and the ratio then
            // comes out as 0.
            double darkRatio = (double)stroke.Count(v => v) / Math.Max(1, stroke.Length);
            double subjectRatio = (double)subject.Count(v => v) / Math.Max(1, subject.Length);
            // The transparency, saturation and colour-bucket measurements read the raw BGRA
            // pixels. The bright and edge measurements read the tone-adjusted, blurred grey.
            double transparentRatio = ComputeTransparentPixelRatio(raster.Bgra);
            double saturation = ComputeAverageSaturation(raster.Bgra, raster.Width, raster.Height);
            double brightRatio = ComputeBrightPixelRatio(working);
            double edgeRatio = ComputeEdgeDensity(working, raster.Width, raster.Height);
            int colorBuckets = EstimateQuantizedColorCount(raster.Bgra, raster.Width, raster.Height);

            return new TracePreprocessResult
            {
                Width = raster.Width,
                Height = raster.Height,
                WorkingGray = working,
                StrokeMask = stroke,
                SubjectMask = subject,
                SubjectCoreMask = subjectCore,
                Threshold = threshold,
                DarkPixelRatio = darkRatio,
                SubjectPixelRatio = subjectRatio,
                TransparentPixelRatio = transparentRatio,
                AverageSaturation = saturation,
                BrightPixelRatio = brightRatio,
                EdgePixelRatio = edgeRatio,
                ColorBucketCount = colorBuckets
            };
        }

        // Share of near-white grey pixels (235 and above) after the tone settings.
        private static double ComputeBrightPixelRatio(byte[] gray) =>
            (double)gray.Count(v => v >= 235) / Math.Max(1, gray.Length);
    }
    /// <summary>
    /// Import preparation defaults to a threshold of 128 with ConvertToBitmap and RemoveBackground
    /// both on. Mode has no initializer, so it starts at the enum's zero value.
    /// </summary>
    private sealed class ImageImportPreparationSettings
    {
        public PreparedImageMode Mode { get; set; }
        public double Brightness { get; set; }
        public double Contrast { get; set; }
        public bool ConvertToBitmap { get; set; } = true;
        public bool RemoveBackground { get; set; } = true;
        public int Threshold { get; set; } = 128;
    }
    private sealed class WorkspaceImageAdjustmentSettings
    {
        public WorkspaceImageAdjustmentMode Mode { get; set; }
        public bool Negative { get; set; }
        public double Brightness { get; set; }
        public double Contrast { get; set; } = 1.0;
        public double Gamma { get; set; } = 1.0;
        public int Threshold { get; set; } = 150;
        public double MinPowerPercent { get; set; }
        public double MaxPowerPercent { get; set; } = 100;
        public double EnhanceRadius { get; set; }
        public double EnhanceAmount { get; set; }
        public double CellsPerInch { get; set; } = 50.0;
        public double DitherAngleDegrees { get; set; } = 22.5;
        public double OutputDpi { get; set; } = 318;
        public PhotoStudioSettings PhotoStudio { get; set; } = PhotoStudioSettings.CreateDefault();

        /// <summary>
        /// Sets the same values as the property initializers, except that Mode is set explicitly to
        /// Grayscale. A plain new() leaves Mode at the enum's zero value instead.
        /// </summary>
        public static WorkspaceImageAdjustmentSettings CreateDefault()
        {
            return new WorkspaceImageAdjustmentSettings
            {
                Mode = WorkspaceImageAdjustmentMode.Grayscale,
                Brightness = 0,
                Contrast = 1.0,
                Gamma = 1.0,
                Threshold = 150,
                MinPowerPercent = 0,
                MaxPowerPercent = 100,
                Negative = false,
                EnhanceRadius = 0,
                EnhanceAmount = 0,
                CellsPerInch = 50.0,
                DitherAngleDegrees = 22.5,
                OutputDpi = 318,
                PhotoStudio = PhotoStudioSettings.CreateDefault()
            };
        }
    }
    /// <summary>
    /// Style lookup tables keyed by CSS class name and by element id. Ordinal comparison makes the
    /// keys case-sensitive, so "Logo" and "logo" are separate entries.
    /// </summary>
    private sealed class SvgCssRules
    {
        public Dictionary<string, SvgCssStyle> ClassStyles { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, SvgCssStyle> IdStyles { get; } = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// A partial set of CSS properties, where null means the property is unset at this level.
    /// </summary>
    private readonly record struct SvgCssStyle(string? Fill, string? Stroke, string? Display, string? Visibility)
    {
        public string? Fill { get; init; } = Fill;
        public string? Stroke { get; init; } = Stroke;
        public string? Display { get; init; } = Display;
        public string? Visibility { get; init; } = Visibility;
        /// <summary>
        /// Whitespace-only values count as empty here. Merge, however, uses ?? and so treats a
        /// whitespace string as set, meaning it still overrides the base value.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Fill) &&
                               string.IsNullOrWhiteSpace(Stroke) &&
                               string.IsNullOrWhiteSpace(Display) &&
                               string.IsNullOrWhiteSpace(Visibility);
        /// <summary>
        /// Builds a new style in which each non-null field of the overlay wins and each null field
        /// keeps this style's value; neither input is changed. For example, a base of Fill "red"
        /// and Stroke "blue" merged with an overlay of Fill "none" and Stroke null gives Fill
        /// "none" and Stroke "blue".
        /// </summary>
        public SvgCssStyle Merge(SvgCssStyle overlay)
        {
            return new SvgCssStyle(
                overlay.Fill ?? Fill,
                overlay.Stroke ?? Stroke,
                overlay.Display ?? Display,
                overlay.Visibility ?? Visibility);
        }
    }
    private readonly partial record struct SvgViewport(
        double MinX,
        double MinY,
        double ViewBoxWidth,
        double ViewBoxHeight,
        double WidthMm,
        double HeightMm,
        bool HasExplicitPhysicalSize);
}
