/*
 * Tracks the window's license edition and feature policy, and implements the Photo Studio analysis
 * that checks a photo before it is engraved as a laser raster. A one-minute dispatcher timer and a
 * policy-change event both trigger a badge refresh, and both are detached when the window closes.
 * MeasurePhotoStudioTones reduces a bitmap to tone metrics. AnalyzePhotoStudioForLaser compares
 * the source with the prepared bitmap and returns a scored snapshot, which fills the analysis card
 * and seeds BuildPhotoStudioAutomaticCorrection; OptimizePhotoStudioAutomaticCorrection then
 * reprocesses the image and adjusts the settings until the estimated coverage is near a target.
 * The 1:1 preview window rasterizes the prepared image at the target DPI and draws it on white,
 * and small helpers move laser preflight rule modes between strings, combo boxes and preflight
 * reports.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfImage = System.Windows.Controls.Image;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfPolyline = System.Windows.Shapes.Polyline;
using WpfLine = System.Windows.Shapes.Line;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfBorder = System.Windows.Controls.Border;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using WpfGrid = System.Windows.Controls.Grid;
using WpfRowDefinition = System.Windows.Controls.RowDefinition;
using WpfThickness = System.Windows.Thickness;
using WpfGridLength = System.Windows.GridLength;
using WpfGridUnitType = System.Windows.GridUnitType;
using SKBitmap = SkiaSharp.SKBitmap;
using WpfWindow = System.Windows.Window;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfWindowStartupLocation = System.Windows.WindowStartupLocation;
using WpfStretch = System.Windows.Media.Stretch;
using Mitania.Licensing;

namespace Mitania;

public partial class MainWindow : WpfWindow
{
    /// <summary>
    /// Re-reads the current license on each access, so a license change is reflected without any
    /// cached flag to reset.
    /// </summary>
    private bool IsProInterfaceActive =>
        FeatureGate.HasProInterface(_licenseManager.CurrentLicense);

    /// <summary>
    /// Per-feature license check, passed as a method group to Any in
    /// IsAnyGeneratorFeatureAvailable.
    /// </summary>
    private bool IsProFeatureAvailable(ProductFeature feature) =>
        FeatureGate.CanUseFeature(_licenseManager.CurrentLicense, feature);

    /// <summary>
    /// True once any entry of GeneratorFeatures passes the license check; Any stops at the first
    /// match and returns false for an empty collection.
    /// </summary>
    private bool IsAnyGeneratorFeatureAvailable() =>
        GeneratorFeatures.Any(IsProFeatureAvailable);

    /// <summary>
    /// Runs its setup once per window: a background timer that polls for edition or policy changes
    /// and a subscription to policy pushes. Both are undone by the Closed handler registered at the
    /// end.
    /// </summary>
    private void InitializeProductEditionRuntime()
    {
        // The timer field also serves as the "already initialized" flag, so a repeated call
        // neither subscribes the handler twice nor starts a second timer.
        if (_productEditionRefreshTimer is not null)
        {
            return;
        }

        FeaturePolicyRuntime.ConfigurationChanged += FeaturePolicyRuntime_ConfigurationChanged;

        // Background priority keeps each tick behind input and rendering work on the UI
        // dispatcher.
        _productEditionRefreshTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMinutes(1)
        };
        _productEditionRefreshTimer.Tick += (_, _) =>
        {
            // The refresh is started and not awaited, so the version read just below may be the
            // one from before this refresh; a newer version is seen on a later tick or through
            // ConfigurationChanged.
            _ = FeatureConfigurationService.Shared.RefreshAsync();
            var edition = FeatureGate.ResolveEdition(_licenseManager.CurrentLicense);
            var featureConfigVersion = FeaturePolicyRuntime.CurrentVersion;
            // The badge is redrawn only when the resolved edition or the policy version differs
            // from the last applied pair, so ticks with no change do no UI work.
            if (_lastAppliedProductEdition != edition
                || _lastAppliedFeatureConfigVersion != featureConfigVersion)
            {
                UpdateLicenseModeBadge(_licenseManager.CurrentLicense);
            }
        };
        _productEditionRefreshTimer.Start();
        // Stops the timer and detaches the policy handler when the window closes, so policy
        // changes stop reaching a closed window.
        Closed += (_, _) =>
        {
            _productEditionRefreshTimer?.Stop();
            FeaturePolicyRuntime.ConfigurationChanged -= FeaturePolicyRuntime_ConfigurationChanged;
        };
    }

    /// <summary>
    /// Hands the refresh to this window's dispatcher through BeginInvoke instead of touching
    /// controls in the raising call.
    /// </summary>
    private void FeaturePolicyRuntime_ConfigurationChanged(object? sender, EventArgs e)
    {
        // Nothing is queued once the dispatcher has begun shutting down, because queued work would
        // not run then.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        // BeginInvoke queues the work without waiting, so the caller is not blocked; Background
        // priority lets pending input and layout run first.
        _ = Dispatcher.BeginInvoke(() =>
        {
            // Checked inside the queued callback because the window may be unloaded or not yet
            // loaded by the time the callback runs.
            if (!IsLoaded)
            {
                return;
            }

            UpdateLicenseModeBadge(_licenseManager.CurrentLicense);
            RefreshVirtualWorkspaceSheetPreviewStrip();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The colour bands at 74 and 58 are the same as the "Buona" and "Da migliorare" bands in
    /// AnalyzePhotoStudioForLaser, so the colour follows the label: a score of 66 shows amber with
    /// "Da migliorare", and 80 shows green with "Buona".
    /// </summary>
    private static void UpdatePhotoStudioAnalysisUi(PhotoStudioAnalysisUi ui, PhotoStudioAnalysisSnapshot snapshot)
    {
        ui.Score.Text = $"{snapshot.QualityScore}/100 · {Loc.T(snapshot.QualityLabel)}";
        ui.Score.Foreground = snapshot.QualityScore >= 74
            ? new WpfSolidColorBrush(WpfColor.FromRgb(126, 222, 159))
            : snapshot.QualityScore >= 58
                ? new WpfSolidColorBrush(WpfColor.FromRgb(240, 204, 105))
                : new WpfSolidColorBrush(WpfColor.FromRgb(255, 133, 118));
        // Only two texts exist: 74 and above reads as usable for the raster, and any lower score
        // gets the text pointing at the corrections listed below it.
        ui.Summary.Text = snapshot.QualityScore >= 74
            ? "La fotografia è in una condizione utile per il raster. Controlla comunque il materiale con un campione piccolo."
            : "L'analisi ha trovato fattori che possono far perdere dettaglio o scurire troppo l'incisione. Le correzioni sotto sono mirate a quei problemi.";
        // The "0.#" format shows percentages with at most one decimal, and whole numbers drop the
        // decimal.
        ui.SourceMetrics.Text = $"Sorgente · media {snapshot.Original.Mean:0} · ombre {snapshot.Original.ShadowsPercent:0.#}% · mezzitoni {snapshot.Original.MidtonesPercent:0.#}% · luci {snapshot.Original.HighlightsPercent:0.#}% · contrasto utile {snapshot.Original.UsefulContrastScore:0}/100";
        ui.PreparedMetrics.Text = $"Preparata · neri saturi {snapshot.Prepared.BlackClipPercent:0.#}% · bianchi saturi {snapshot.Prepared.WhiteClipPercent:0.#}% · dettaglio {snapshot.Prepared.DetailScore:0}/100 · micro-rumore {snapshot.Prepared.NoiseScore:0}/100";
        ui.RasterMetrics.Text = $"Raster · copertura laser {snapshot.EstimatedLaserCoveragePercent:0.#}% · zone dense {snapshot.DenseTilePercent:0.#}% · zone chiuse {snapshot.ClosedTilePercent:0.#}% · bordo {snapshot.BorderLaserCoveragePercent:0.#}% · griglia {snapshot.TargetPixelWidth}×{snapshot.TargetPixelHeight}";
        // Both histograms share one canvas: the source in grey underneath and the prepared image
        // in blue on top.
        DrawPhotoStudioHistogram(ui.Histogram, snapshot.Original.Histogram, snapshot.Prepared.Histogram);
        // The message cards are rebuilt from scratch on each update, so messages from an earlier
        // analysis do not pile up.
        ui.Messages.Children.Clear();
        foreach (var message in snapshot.Messages)
        {
            ui.Messages.Children.Add(CreatePhotoStudioAnalysisMessageCard(message));
        }
        // BuildCard creates both buttons disabled; enabling them here is what makes auto-prepare
        // and the 1:1 preview available after the first snapshot.
        ui.AutoPrepareButton.IsEnabled = true;
        ui.OneToOneButton.IsEnabled = true;
    }

    /// <summary>
    /// The accent colour picked by severity colours the 3-pixel left border and the title. Info and
    /// any other value fall through to the blue default.
    /// </summary>
    private static WpfBorder CreatePhotoStudioAnalysisMessageCard(PhotoStudioAnalysisMessage message)
    {
        var accent = message.Severity switch
        {
            PhotoStudioAnalysisSeverity.Critical => WpfColor.FromRgb(222, 90, 82),
            PhotoStudioAnalysisSeverity.Warning => WpfColor.FromRgb(215, 171, 75),
            _ => WpfColor.FromRgb(88, 154, 205)
        };
        var card = new WpfBorder
        {
            Background = new WpfSolidColorBrush(WpfColor.FromRgb(31, 31, 31)),
            BorderBrush = new WpfSolidColorBrush(accent),
            BorderThickness = new WpfThickness(3, 0, 0, 0),
            Padding = new WpfThickness(8, 5, 7, 6),
            Margin = new WpfThickness(0, 0, 0, 5)
        };
        var stack = new WpfStackPanel();
        stack.Children.Add(new WpfTextBlock
        {
            Text = message.Title,
            Foreground = new WpfSolidColorBrush(accent),
            FontWeight = FontWeights.SemiBold,
            FontSize = 11
        });
        stack.Children.Add(new WpfTextBlock
        {
            Text = message.Text,
            Foreground = new WpfSolidColorBrush(WpfColor.FromRgb(208, 214, 224)),
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new WpfThickness(0, 2, 0, 0)
        });
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Redraws the canvas from empty: three grey guides at a quarter, a half and three quarters of
    /// the height, then the source curve and the prepared curve, which is drawn second so it sits
    /// on top.
    /// </summary>
    private static void DrawPhotoStudioHistogram(WpfCanvas canvas, int[]? original, int[]? prepared)
    {
        canvas.Children.Clear();
        // ActualWidth is 0 before the first layout pass, so 380 is used then; a laid-out width
        // below 300 is raised to 300. Example: ActualWidth 250 gives 300, and ActualWidth 0 gives
        // 380.
        var width = Math.Max(300, canvas.ActualWidth > 0 ? canvas.ActualWidth : 380);
        // Uses the fixed Height that BuildCard sets to 96, raised to at least 90.
        var height = Math.Max(90, canvas.Height);
        for (var i = 1; i < 4; i++)
        {
            canvas.Children.Add(new WpfLine
            {
                X1 = 0,
                X2 = width,
                Y1 = height * i / 4.0,
                Y2 = height * i / 4.0,
                Stroke = new WpfSolidColorBrush(WpfColor.FromRgb(48, 48, 48)),
                StrokeThickness = 1
            });
        }
        AddHistogramPolyline(canvas, original, width, height, new WpfSolidColorBrush(WpfColor.FromRgb(125, 131, 141)), 1.2);
        AddHistogramPolyline(canvas, prepared, width, height, new WpfSolidColorBrush(WpfColor.FromRgb(105, 207, 255)), 1.7);
    }

    /// <summary>
    /// Plots the 256 bins on a log scale, so one very large bin, such as a white background, does
    /// not flatten the rest of the curve.
    /// </summary>
    private static void AddHistogramPolyline(WpfCanvas canvas, int[]? histogram, double width, double height, WpfBrush stroke, double thickness)
    {
        // Null arrays or arrays with fewer than 256 bins draw nothing; bins past index 255 are
        // ignored.
        if (histogram is null || histogram.Length < 256)
        {
            return;
        }
        var max = histogram.Max();
        // An all-zero histogram is skipped; it would also make the log scale log(1) = 0.
        if (max <= 0)
        {
            return;
        }
        var log = Math.Log(1 + max);
        var polyline = new WpfPolyline
        {
            Stroke = stroke,
            StrokeThickness = thickness,
            SnapsToDevicePixels = true
        };
        for (var index = 0; index < 256; index++)
        {
            // Maps bin 0 to x = 0 and bin 255 to x = width − 1, so the last point stays inside the
            // canvas.
            var x = index * (width - 1) / 255.0;
            // Scales each bin to the range 0..1, where the tallest bin gives 1. Example: with max
            // 9999, log(10000) ≈ 9.21, so a bin of 99 gives log(100) / 9.21 ≈ 0.5.
            var normalized = Math.Log(1 + histogram[index]) / Math.Max(0.0001, log);
            // Leaves a 2-pixel margin at the bottom and 4 pixels at the top: with height 96, an
            // empty bin plots at y = 94 and the tallest bin at y = 4.
            var y = height - 2 - normalized * (height - 6);
            polyline.Points.Add(new WpfPoint(x, y));
        }
        canvas.Children.Add(polyline);
    }

    /// <summary>
    /// Builds the first correction from the source's tone metrics alone, without processing any
    /// pixels; OptimizePhotoStudioAutomaticCorrection starts from this result.
    /// </summary>
    private static PhotoStudioSettings BuildPhotoStudioAutomaticCorrection(PhotoStudioAnalysisSnapshot snapshot)
    {
        var original = snapshot.Original;
        // darkRisk grows as the source gets darker: a mean of 64 gives about 0.75, and a mean of
        // 200 about 0.22.
        var darkRisk = 1 - Math.Clamp(original.Mean / 255.0, 0, 1);
        // coverageRisk is zero up to 36% estimated coverage and then rises by 1 for every 32
        // points above it. Example: 52% gives 0.5.
        var coverageRisk = Math.Max(0, (snapshot.EstimatedLaserCoveragePercent - 36) / 32.0);
        // Starts from the neutral defaults, so every field not set below keeps its neutral value.
        var settings = PhotoStudioSettings.CreateDefault();
        settings.Enabled = true;
        settings.ProfileName = "Auto · analisi";
        // Automatic levels are turned off; the input levels below are set from the measured 1st
        // and 99th percentiles instead.
        settings.AutoLevels = false;
        // Input black sits 2 below the 1st percentile and is capped at 24. Example: P01 = 10 gives
        // 8, and P01 = 40 gives 24.
        settings.InputBlack = Math.Clamp(original.P01 - 2, 0, 24);
        // The lower bound Math.Max(205, black + 16) is at most 205 because black is at most 24, so
        // the clamp range never inverts and white never falls below 205. Example: P99 = 180 with
        // black 8 gives 205.
        settings.InputWhite = Math.Clamp(original.P99 + 2, Math.Max(205, settings.InputBlack + 16), 255);
        // Example: coverageRisk 0.5 and darkRisk 0.75 give 4 + 12 + 0.30 × 38 = 27.4, which lies
        // inside the 2..34 clamp.
        settings.OutputBlack = Math.Clamp(4 + coverageRisk * 24 + Math.Max(0, darkRisk - 0.45) * 38, 2, 34);
        settings.OutputWhite = 255;
        // Example: coverageRisk 0.5 and 50% shadows give 8 + 15 + 20 × 0.45 = 32.
        settings.Shadows = Math.Clamp(8 + coverageRisk * 30 + Math.Max(0, original.ShadowsPercent - 30) * 0.45, 4, 42);
        // Example: coverageRisk 0.5 and a mean of 100 give 1.02 + 0.12 + 45/420 ≈ 1.247, which
        // lies inside 0.92..1.36.
        settings.MidtoneGamma = Math.Clamp(1.02 + coverageRisk * 0.24 + Math.Max(0, 145 - original.Mean) / 420.0, 0.92, 1.36);
        settings.MidtoneLift = Math.Clamp(coverageRisk * 12, 0, 14);
        // Highlights is −8 when more than 48% of pixels are highlights, +4 when fewer than 12%
        // are, and 0 otherwise.
        settings.Highlights = original.HighlightsPercent > 48 ? -8 : original.HighlightsPercent < 12 ? 4 : 0;
        // Example: 10% white-clipped pixels give 18 + 18 = 36.
        settings.HighlightProtection = Math.Clamp(18 + original.WhiteClipPercent * 1.8, 15, 58);
        // Raised only when more than 45% of the border is near white. Example: a border coverage
        // of 20% then gives 7 + 3.6 = 10.6; otherwise the value is 3.
        settings.WhiteProtection = Math.Clamp(original.BorderNearWhitePercent > 45 ? 7 + snapshot.BorderLaserCoveragePercent * 0.18 : 3, 2, 14);
        // Lower useful contrast selects stronger refinement, a higher clip limit and more local
        // contrast; below 35, both contrast settings also get 8.
        settings.AutoRefineStrength = original.UsefulContrastScore < 50 ? 38 : 22;
        settings.AutoRefineClipLimit = original.UsefulContrastScore < 42 ? 2.3 : 1.7;
        settings.AutoRefineTiles = 10;
        settings.LocalContrast = original.UsefulContrastScore < 55 ? 24 : 14;
        settings.LocalContrastRadius = 14;
        settings.Clarity = 8;
        settings.ClarityRadius = 2.5;
        // Denoise steps through 6, 16 and 28 as the noise score passes 45 and 62.
        settings.Denoise = original.NoiseScore > 62 ? 28 : original.NoiseScore > 45 ? 16 : 6;
        // Soft sources, with a detail score below 38, get a larger and wider sharpening.
        settings.SharpenAmount = original.DetailScore < 38 ? 58 : 36;
        settings.SharpenRadius = original.DetailScore < 38 ? 1.8 : 1.4;
        // The sharpening threshold rises from 3 to 7 when the noise score is above 50.
        settings.SharpenThreshold = original.NoiseScore > 50 ? 7 : 3;
        settings.ContrastPercent = original.UsefulContrastScore < 35 ? 8 : 0;
        settings.FilmContrast = original.UsefulContrastScore < 35 ? 8 : 0;
        return settings;
    }

    /// <summary>
    /// Refines the heuristic correction with up to four rounds of processing and measuring, nudging
    /// output black, shadows and gamma toward a coverage target. Each pass runs
    /// ProcessPhotoStudioBitmap and AnalyzePhotoStudioForLaser in full, so the cost is up to four
    /// process-and-measure rounds. When all four passes miss the target, the adjustments from the
    /// fourth pass are returned without being measured.
    /// </summary>
    private static PhotoStudioSettings OptimizePhotoStudioAutomaticCorrection(BitmapSource source, PhotoStudioAnalysisSnapshot initialAnalysis, PhotoStudioAnalysisContext context, System.Threading.CancellationToken cancellationToken)
    {
        var settings = BuildPhotoStudioAutomaticCorrection(initialAnalysis);
        // Grayscale output aims for 40% coverage, and every other mode aims for 36%.
        var targetCoverage = context.RasterSettings.Mode == WorkspaceImageAdjustmentMode.Grayscale ? 40 : 36;
        for (var pass = 0; pass < 4; pass++)
        {
            // Checked at the start of each pass and also passed into the processing and measuring
            // calls; cancellation surfaces as OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
            var prepared = ProcessPhotoStudioBitmap(source, settings, cancellationToken);
            var analysis = AnalyzePhotoStudioForLaser(source, prepared, context, cancellationToken);
            var delta = analysis.EstimatedLaserCoveragePercent - targetCoverage;
            // Stops once coverage is within ±3 points of the target and at most 4% of tiles are
            // closed. Example: target 36, coverage 38 and 2% closed tiles end the loop.
            if (Math.Abs(delta) <= 3 && analysis.ClosedTilePercent <= 4)
            {
                break;
            }
            // Coverage is too high, so the steps are capped. Example: delta 14 adds min(7, 3.32) =
            // 3.32 to output black, 2.4 to shadows and 0.0308 to gamma.
            if (delta > 0)
            {
                settings.OutputBlack = Math.Clamp(settings.OutputBlack + Math.Min(7, 1.5 + delta * 0.13), 0, 42);
                settings.Shadows = Math.Clamp(settings.Shadows + Math.Min(8, 1 + delta * 0.1), -20, 50);
                settings.MidtoneGamma = Math.Clamp(settings.MidtoneGamma + Math.Min(0.07, delta * 0.0022), 0.8, 1.45);
            }
            else
            {
                // Covers delta ≤ 0 and uses smaller caps. With delta exactly 0, as when only
                // closed tiles failed the check, output black still drops by 1 before the
                // closed-tile step below.
                var correction = -delta;
                settings.OutputBlack = Math.Clamp(settings.OutputBlack - Math.Min(5, 1 + correction * 0.10), 0, 42);
                settings.Shadows = Math.Clamp(settings.Shadows - Math.Min(5, correction * 0.08), -20, 50);
                settings.MidtoneGamma = Math.Clamp(settings.MidtoneGamma - Math.Min(0.05, correction * 0.0018), 0.8, 1.45);
            }
            // Applied on top of either coverage branch. Example: 20% closed tiles add 2.4 to
            // output black and 2 to shadows.
            if (analysis.ClosedTilePercent > 4)
            {
                settings.OutputBlack = Math.Clamp(settings.OutputBlack + Math.Min(6, analysis.ClosedTilePercent * 0.12), 0, 42);
                settings.Shadows = Math.Clamp(settings.Shadows + Math.Min(6, analysis.ClosedTilePercent * 0.10), -20, 50);
            }
            // A bright prepared border (mean of at least 218) that still receives more than 5%
            // coverage raises white protection by up to 3 per pass, with a ceiling of 18.
            if (analysis.Prepared.BorderMean >= 218 && analysis.BorderLaserCoveragePercent > 5)
            {
                settings.WhiteProtection = Math.Clamp(settings.WhiteProtection + Math.Min(3, analysis.BorderLaserCoveragePercent * 0.08), 0, 18);
            }
        }
        settings.ProfileName = "Auto · analisi";
        settings.Enabled = true;
        return settings;
    }

    /// <summary>
    /// Shows the prepared raster at one image pixel per display unit in a modal window; ShowDialog
    /// blocks the caller until the window closes. The work sits in an async Loaded handler with no
    /// await, so it runs synchronously on the UI thread while the window loads.
    /// </summary>
    private void ShowPhotoStudioOneToOnePreview(BitmapSource fullSource, PhotoStudioSettings settings, PhotoStudioAnalysisContext context, WpfWindow owner)
    {
        var previewWindow = new WpfWindow
        {
            Title = Loc.T("Anteprima raster 1:1"),
            Owner = owner,
            Width = 1_050,
            Height = 760,
            MinWidth = 760,
            MinHeight = 520,
            WindowStartupLocation = WpfWindowStartupLocation.CenterOwner,
            Background = new WpfSolidColorBrush(WpfColor.FromRgb(25, 25, 25)),
            Foreground = WpfBrushes.White
        };
        var root = new WpfGrid();
        root.RowDefinitions.Add(new WpfRowDefinition { Height = WpfGridLength.Auto });
        root.RowDefinitions.Add(new WpfRowDefinition { Height = new WpfGridLength(1, WpfGridUnitType.Star) });
        var status = new WpfTextBlock
        {
            Text = Loc.T("Preparazione anteprima…"),
            Foreground = new WpfSolidColorBrush(WpfColor.FromRgb(199, 207, 219)),
            Margin = new WpfThickness(10, 8, 10, 8)
        };
        root.Children.Add(status);
        var scroll = new WpfScrollViewer
        {
            HorizontalScrollBarVisibility = WpfScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = WpfScrollBarVisibility.Auto,
            Background = WpfBrushes.White
        };
        var image = new WpfImage
        {
            Stretch = WpfStretch.None,
            HorizontalAlignment = WpfHorizontalAlignment.Left,
            VerticalAlignment = WpfVerticalAlignment.Top,
            SnapsToDevicePixels = true
        };
        // Nearest-neighbour scaling keeps each raster dot a hard-edged block if WPF scales the
        // image for the screen.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        scroll.Content = image;
        WpfGrid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        previewWindow.Content = root;
        previewWindow.Loaded += async (_, _) =>
        {
            try
            {
                // Uses CancellationToken.None, so this processing cannot be cancelled.
                var bitmap = ProcessPhotoStudioBitmap(fullSource, settings, System.Threading.CancellationToken.None);
                // The preview size lies halfway between the placed size and the largest size the
                // source pixels support. Example: 100 mm placed and 254 mm maximum give 177 mm.
                var expandedWidthMm = context.ResultMaximumWidthMm * 0.5 + context.OriginalWidthMm * 0.5;
                var expandedHeightMm = context.ResultMaximumHeightMm * 0.5 + context.OriginalHeightMm * 0.5;
                // BuildGeometry returns null for an empty bitmap or a non-positive size; that null
                // is turned into an exception so the catch below reports it.
                var grid = WorkspaceImageRasterizer.BuildGeometry(bitmap, "Anteprima Photo Studio", Guid.NewGuid(), 0, 0, expandedWidthMm, expandedHeightMm, context.RasterSettings)
                    ?? throw new InvalidOperationException("Generazione anteprima non riuscita.");
                // A null base64 string becomes empty before decoding, and a null decode result
                // becomes an exception that the catch below reports.
                var raster = SKBitmap.Decode(Convert.FromBase64String(grid.RasterPreviewPngBase64 ?? string.Empty))
                    ?? throw new InvalidOperationException("Anteprima non disponibile.");
                // TargetDpi is taken from the same OutputDpi, so this ratio is 1 whenever
                // OutputDpi is positive; Math.Max keeps the scale at least 1.
                var scale = Math.Max(1, context.TargetDpi / Math.Max(0.0001, context.RasterSettings.OutputDpi));
                BitmapSource rendered = WorkspaceImageRasterizer.RenderWhiteRasterPreview(raster, scale, context.RasterSettings, (int)context.RasterSettings.Mode);
                // Freezing makes the bitmap read-only, so WPF can render it without tracking
                // changes.
                rendered.Freeze();
                image.Source = rendered;
                // The image size is pinned to the pixel counts of the 96-DPI bitmap, so each
                // bitmap pixel takes one device-independent unit inside the scroll viewer.
                image.Width = rendered.PixelWidth;
                image.Height = rendered.PixelHeight;
                status.Text = $"{Loc.T("Anteprima 1:1 a")} {context.TargetDpi:0} DPI · {rendered.PixelWidth}×{rendered.PixelHeight} px · {Loc.T("Non e' il disegno finale sul laser.")}";
            }
            catch (Exception ex)
            {
                // Any failure in the steps above lands in the status line instead of leaving the
                // event handler.
                status.Text = $"{Loc.T("Errore anteprima:")} {ex.Message}";
            }
        };
        previewWindow.ShowDialog();
    }

    /// <summary>
    /// Italian labels for the raster modes; any mode not listed, such as Direct, shows its enum
    /// name.
    /// </summary>
    private static string PhotoStudioRasterModeLabel(WorkspaceImageAdjustmentMode mode) => mode switch
    {
        WorkspaceImageAdjustmentMode.Grayscale => "Scala grigi",
        WorkspaceImageAdjustmentMode.Threshold => "Soglia",
        WorkspaceImageAdjustmentMode.Ordered => "Ordinato",
        WorkspaceImageAdjustmentMode.FloydSteinberg => "Dithering",
        WorkspaceImageAdjustmentMode.Jarvis => "Jarvis",
        WorkspaceImageAdjustmentMode.Stucki => "Stucki",
        WorkspaceImageAdjustmentMode.Atkinson => "Atkinson",
        WorkspaceImageAdjustmentMode.Newsprint => "Retino stampa",
        WorkspaceImageAdjustmentMode.Halftone => "Mezzetinte",
        WorkspaceImageAdjustmentMode.Sketch => "Schizzo",
        _ => mode.ToString()
    };
    /// <summary>
    /// Matches after trimming and lower-casing, so null, empty or unrecognised text gives the
    /// fallback. Constants that contain upper-case letters could never match.
    /// </summary>
    private static LaserPreflightRuleMode ParseLaserPreflightRuleMode(string? value, LaserPreflightRuleMode fallback)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            LaserPreflightModeOff => LaserPreflightRuleMode.Off,
            LaserPreflightModeWarning => LaserPreflightRuleMode.Warning,
            LaserPreflightModeBlock => LaserPreflightRuleMode.Block,
            _ => fallback
        };
    }

    /// <summary>
    /// Inverse of ParseLaserPreflightRuleMode, except that Warning and any unlisted enum value both
    /// serialize as the warning text, so an unlisted value reads back as Warning.
    /// </summary>
    private static string SerializeLaserPreflightRuleMode(LaserPreflightRuleMode mode)
    {
        return mode switch
        {
            LaserPreflightRuleMode.Off => LaserPreflightModeOff,
            LaserPreflightRuleMode.Block => LaserPreflightModeBlock,
            _ => LaserPreflightModeWarning
        };
    }

    /// <summary>
    /// Returns the mode stored in the selected item's Tag. No selection, an item that is not a
    /// ComboBoxItem, or a Tag that is not a mode gives the fallback.
    /// </summary>
    private static LaserPreflightRuleMode ReadLaserPreflightRuleMode(WpfComboBox comboBox, LaserPreflightRuleMode fallback)
    {
        return comboBox.SelectedItem is WpfComboBoxItem { Tag: LaserPreflightRuleMode mode }
            ? mode
            : fallback;
    }

    /// <summary>
    /// Selects the first item tagged with the mode. If none matches, item 0 is selected, or −1 for
    /// an empty box, so an unmatched mode is replaced by the first entry.
    /// </summary>
    private static void SelectLaserPreflightRuleMode(WpfComboBox comboBox, LaserPreflightRuleMode mode)
    {
        for (var index = 0; index < comboBox.Items.Count; index++)
        {
            if (comboBox.Items[index] is not WpfComboBoxItem item)
            {
                continue;
            }
            if (item.Tag is LaserPreflightRuleMode itemMode && itemMode == mode)
            {
                comboBox.SelectedIndex = index;
                return;
            }
        }
        comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Off, and any value not listed, adds nothing. Warning adds only a warning, and Block adds the
    /// message both to Errors and to ConfiguredBlockingIssues.
    /// </summary>
    private static void AddConfiguredPreflightIssue(LaserSafetyPreflightReport report, LaserPreflightRuleMode mode, string message)
    {
        switch (mode)
        {
            case LaserPreflightRuleMode.Warning:
                report.Warnings.Add(message);
                break;
            case LaserPreflightRuleMode.Block:
                report.Errors.Add(message);
                report.ConfiguredBlockingIssues.Add(message);
                break;
        }
    }

    private LaserPreflightRuleMode GetOutsideMachineAreaPreflightMode() =>
        _uiPreferences.PreflightOutsideMachineAreaMode;

    /// <summary>
    /// Only Block stops the job for items outside the machine area.
    /// </summary>
    private bool ShouldBlockOutsideMachineArea() =>
        GetOutsideMachineAreaPreflightMode() == LaserPreflightRuleMode.Block;

    /// <summary>
    /// Warning and Block both evaluate the machine-area check; only Off skips it.
    /// </summary>
    private bool ShouldEvaluateOutsideMachineArea() =>
        GetOutsideMachineAreaPreflightMode() != LaserPreflightRuleMode.Off;

    /// <summary>
    /// Photo Studio preparation of a raster image. Every value starts neutral, so a default
    /// instance leaves the image unchanged; the mixes are percentages of the Rec. 709 weights and
    /// the levels run 0..255. Stored as JSON on the image item.
    /// </summary>
    private sealed class PhotoStudioSettings
    {
        /// <summary>
        /// Off by default, so CreateDefault yields a disabled profile; both automatic corrections
        /// switch it on.
        /// </summary>
        public bool Enabled { get; set; }
        public string ProfileName { get; set; } = "Neutro";
        public double RedMix { get; set; } = 100;
        public double GreenMix { get; set; } = 100;
        public double BlueMix { get; set; } = 100;
        public double ExposureStops { get; set; }
        public double BrightnessPercent { get; set; }
        public double ContrastPercent { get; set; }
        public bool AutoLevels { get; set; }
        public double InputBlack { get; set; }
        public double InputWhite { get; set; } = 255;
        public double OutputBlack { get; set; }
        public double OutputWhite { get; set; } = 255;
        public double MidtoneGamma { get; set; } = 1;
        public double MidtoneLift { get; set; }
        public double Shadows { get; set; }
        public double Highlights { get; set; }
        public double FilmContrast { get; set; }
        public double ToneMapMidpoint { get; set; } = 50;
        public double ToneMapStrength { get; set; }
        public double HighlightProtection { get; set; }
        public double WhiteProtection { get; set; }
        public double Denoise { get; set; }
        public double AutoRefineStrength { get; set; }
        public double AutoRefineClipLimit { get; set; } = 2;
        public double AutoRefineTiles { get; set; } = 8;
        public double LocalContrast { get; set; }
        public double LocalContrastRadius { get; set; } = 12;
        public double Clarity { get; set; }
        public double ClarityRadius { get; set; } = 3;
        public double SharpenAmount { get; set; }
        public double SharpenRadius { get; set; } = 1;
        public double SharpenThreshold { get; set; }

        /// <summary>
        /// Same as new(): every property keeps the initializer default shown above.
        /// </summary>
        public static PhotoStudioSettings CreateDefault() => new();

        /// <summary>
        /// Every property is a bool, a double or a string, so the shallow copy shares nothing
        /// mutable with the original.
        /// </summary>
        public PhotoStudioSettings Clone() => (PhotoStudioSettings)MemberwiseClone();
    }

    /// <summary>
    /// The controls of the analysis card that UpdatePhotoStudioAnalysisUi fills in.
    /// </summary>
    private sealed class PhotoStudioAnalysisUi
    {
        /// <summary>
        /// Each control exists from construction, so BuildCard can style the same instances that
        /// UpdatePhotoStudioAnalysisUi later fills, without null checks.
        /// </summary>
        public WpfTextBlock Score { get; set; } = new();
        public WpfTextBlock Summary { get; set; } = new();
        public WpfTextBlock SourceMetrics { get; set; } = new();
        public WpfTextBlock PreparedMetrics { get; set; } = new();
        public WpfTextBlock RasterMetrics { get; set; } = new();
        public WpfCanvas Histogram { get; set; } = new();
        public WpfStackPanel Messages { get; set; } = new();
        public Button AutoPrepareButton { get; set; } = new();
        public Button OneToOneButton { get; set; } = new();
    }

    /// <summary>
    /// Severity picks the accent colour of the card, and Title and Text are shown as given.
    /// </summary>
    private sealed record PhotoStudioAnalysisMessage(PhotoStudioAnalysisSeverity Severity, string Title, string Text);

    /// <summary>
    /// What the analysis needs to know about the print: the physical size of the image, the
    /// pixels of its source and the raster settings it will be engraved with.
    /// </summary>
    private sealed class PhotoStudioAnalysisContext
    {
        /// <summary>
        /// Placed size in millimetres; OriginalWidthMm and OriginalHeightMm raise it to at least
        /// 0.1.
        /// </summary>
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        /// <summary>
        /// A zero pixel count makes ResultMaximumWidthMm and ResultMaximumHeightMm fall back to the
        /// placed size.
        /// </summary>
        public int SourcePixelWidth { get; set; }
        public int SourcePixelHeight { get; set; }
        public WorkspaceImageAdjustmentSettings RasterSettings { get; set; } = WorkspaceImageAdjustmentSettings.CreateDefault();

        /// <summary>
        /// 318 DPI is used whenever the raster settings carry no positive output DPI.
        /// </summary>
        public double TargetDpi => RasterSettings.OutputDpi > 0 ? RasterSettings.OutputDpi : 318;
        public double OriginalWidthMm => Math.Max(0.1, WidthMm);
        public double OriginalHeightMm => Math.Max(0.1, HeightMm);

        /// <summary>
        /// The largest print at which each source pixel still gives at least one raster dot.
        /// Example: 3000 pixels at 300 DPI give 254 mm.
        /// </summary>
        public double ResultMaximumWidthMm => SourcePixelWidth > 0 ? SourcePixelWidth / TargetDpi * 25.4 : OriginalWidthMm;
        /// <summary>
        /// Same rule as the width. Example: 2000 pixels at 318 DPI give about 159.7 mm.
        /// </summary>
        public double ResultMaximumHeightMm => SourcePixelHeight > 0 ? SourcePixelHeight / TargetDpi * 25.4 : OriginalHeightMm;
    }

    private static class PhotoStudioAnalysis
    {
        /// <summary>
        /// The context of a source image of the given pixels at the given density. Keeping the
        /// source density makes the raster DPI the source's own, so the analysis grid is the
        /// source grid; otherwise the default raster settings decide.
        /// </summary>
        public static PhotoStudioAnalysisContext CreateContext(int sourcePixelWidth, int sourcePixelHeight, double sourcePixelsPerMm, bool keepSourceDensity)
        {
            // An unknown or non-positive density is taken as 318 DPI, about 12.52 pixels per mm.
            // Example: 3000 pixels then span about 239.6 mm.
            var pixelsPerMm = sourcePixelsPerMm > 0 ? sourcePixelsPerMm : 318 / 25.4;
            var rasterSettings = WorkspaceImageAdjustmentSettings.CreateDefault();
            // Example: 10 pixels per mm becomes 254 DPI, which makes ResultMaximumWidthMm equal to
            // WidthMm.
            if (keepSourceDensity)
                rasterSettings.OutputDpi = pixelsPerMm * 25.4;
            return new PhotoStudioAnalysisContext
            {
                WidthMm = sourcePixelWidth / pixelsPerMm,
                HeightMm = sourcePixelHeight / pixelsPerMm,
                SourcePixelWidth = sourcePixelWidth,
                SourcePixelHeight = sourcePixelHeight,
                RasterSettings = rasterSettings
            };
        }
    }

    private static class PhotoStudioAnalysisUtility
    {
        /// <summary>
        /// Places the analysis card in the next row of the controls grid: score, summary, the
        /// three metric lines, the histogram, the messages and the two action buttons, which stay
        /// disabled until the first analysis is shown.
        /// </summary>
        public static void BuildCard(WpfGrid controls, ref int row, PhotoStudioAnalysisUi ui)
        {
            var panel = new WpfStackPanel();
            ui.Score.FontSize = 16;
            ui.Score.FontWeight = FontWeights.Bold;
            // Placeholder shown until the first snapshot replaces it through
            // UpdatePhotoStudioAnalysisUi.
            ui.Score.Text = Loc.T("Analisi in corso…");
            ui.Summary.TextWrapping = TextWrapping.Wrap;
            ui.Summary.Margin = new WpfThickness(0, 4, 0, 6);
            panel.Children.Add(new WpfTextBlock { Text = Loc.T("Analisi per il laser"), FontWeight = FontWeights.SemiBold, Margin = new WpfThickness(0, 0, 0, 4) });
            panel.Children.Add(ui.Score);
            panel.Children.Add(ui.Summary);
            foreach (var metrics in new[] { ui.SourceMetrics, ui.PreparedMetrics, ui.RasterMetrics })
            {
                metrics.TextWrapping = TextWrapping.Wrap;
                metrics.FontSize = 12;
                metrics.Margin = new WpfThickness(0, 0, 0, 2);
                panel.Children.Add(metrics);
            }
            // DrawPhotoStudioHistogram reads this fixed Height, because the canvas has no
            // ActualHeight before layout.
            ui.Histogram.Height = 96;
            ui.Histogram.Margin = new WpfThickness(0, 6, 0, 6);
            // Clipping keeps polyline points drawn against the fallback width from spilling
            // outside the card.
            ui.Histogram.ClipToBounds = true;
            panel.Children.Add(ui.Histogram);
            panel.Children.Add(ui.Messages);
            var buttons = new WpfStackPanel { Orientation = Orientation.Horizontal, Margin = new WpfThickness(0, 6, 0, 0) };
            ui.AutoPrepareButton.Content = Loc.T("Prepara automaticamente");
            ui.AutoPrepareButton.Padding = new WpfThickness(10, 4, 10, 4);
            ui.AutoPrepareButton.IsEnabled = false;
            ui.OneToOneButton.Content = Loc.T("Anteprima raster 1:1");
            ui.OneToOneButton.Padding = new WpfThickness(10, 4, 10, 4);
            ui.OneToOneButton.Margin = new WpfThickness(8, 0, 0, 0);
            ui.OneToOneButton.IsEnabled = false;
            buttons.Children.Add(ui.AutoPrepareButton);
            buttons.Children.Add(ui.OneToOneButton);
            panel.Children.Add(buttons);

            var card = new WpfBorder
            {
                Child = panel,
                Padding = new WpfThickness(10),
                Margin = new WpfThickness(0, 8, 0, 10),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new WpfThickness(1),
                BorderBrush = new WpfSolidColorBrush(WpfColor.FromRgb(72, 82, 96))
            };
            // Advances the caller's row counter, so the next control goes into the row below the
            // card.
            WpfGrid.SetRow(card, row++);
            // Spans every column; a grid with no column definitions still gets a span of 1.
            WpfGrid.SetColumnSpan(card, Math.Max(1, controls.ColumnDefinitions.Count));
            controls.Children.Add(card);
        }
    }

    /// <summary>
    /// Tone figures of one bitmap, on luminance 0 (black) to 255 (white).
    /// </summary>
    private sealed class PhotoStudioToneMetrics
    {
        /// <summary>
        /// One bin per luminance level, after the level is rounded to the nearest integer and
        /// clamped to 0..255.
        /// </summary>
        public int[] Histogram { get; init; } = new int[256];
        public double Mean { get; init; }
        public int P01 { get; init; }
        public int P99 { get; init; }
        public double ShadowsPercent { get; init; }
        public double MidtonesPercent { get; init; }
        public double HighlightsPercent { get; init; }
        public double BlackClipPercent { get; init; }
        public double WhiteClipPercent { get; init; }
        public double UsefulContrastScore { get; init; }
        public double DetailScore { get; init; }
        public double NoiseScore { get; init; }
        public double BorderMean { get; init; }
        public double BorderNearWhitePercent { get; init; }
    }

    private sealed class PhotoStudioAnalysisSnapshot
    {
        /// <summary>
        /// Original is measured from the source, and Prepared from the processed image that the
        /// coverage figures come from.
        /// </summary>
        public required PhotoStudioToneMetrics Original { get; init; }
        public required PhotoStudioToneMetrics Prepared { get; init; }
        public int QualityScore { get; init; }
        public string QualityLabel { get; init; } = string.Empty;
        public double EstimatedLaserCoveragePercent { get; init; }
        public double DenseTilePercent { get; init; }
        public double ClosedTilePercent { get; init; }
        public double BorderLaserCoveragePercent { get; init; }
        public int TargetPixelWidth { get; init; }
        public int TargetPixelHeight { get; init; }
        public IReadOnlyList<PhotoStudioAnalysisMessage> Messages { get; init; } = Array.Empty<PhotoStudioAnalysisMessage>();
    }

    /// <summary>
    /// Compares the source with the prepared bitmap as the laser will see it: dark is burnt, so
    /// the darkness of the prepared image is the laser coverage. The image is split in 16 × 16
    /// tiles; a tile darker than 70% is dense and one darker than 88% burns closed.
    /// </summary>
    private static PhotoStudioAnalysisSnapshot AnalyzePhotoStudioForLaser(BitmapSource source, BitmapSource prepared, PhotoStudioAnalysisContext context, System.Threading.CancellationToken cancellationToken)
    {
        // The source is measured only for its tone figures; its sampled luminance grid is
        // discarded.
        var original = MeasurePhotoStudioTones(source, cancellationToken, out _, out _, out _);
        // The prepared image's luminance, width and height refer to the sampled grid of at most
        // 512 pixels per side, which the tile pass reads.
        var preparedMetrics = MeasurePhotoStudioTones(prepared, cancellationToken, out var luminance, out var width, out var height);

        const int tiles = 16;
        var dense = 0;
        var closed = 0;
        var counted = 0;
        for (var ty = 0; ty < tiles; ty++)
        {
            for (var tx = 0; tx < tiles; tx++)
            {
                // Integer division spreads the remainder across the tiles. When a side has fewer
                // than 16 samples, some tiles come out empty and are skipped; with a width of 10,
                // tile 0 spans 0..0 and tile 1 spans 0..1.
                int x0 = tx * width / tiles, x1 = (tx + 1) * width / tiles, y0 = ty * height / tiles, y1 = (ty + 1) * height / tiles;
                if (x1 <= x0 || y1 <= y0)
                    continue;
                double sum = 0;
                for (var y = y0; y < y1; y++)
                    for (var x = x0; x < x1; x++)
                        sum += luminance[y * width + x];
                // Darkness is 1 − mean/255: a tile with mean 40 gives about 0.84, which makes it
                // dense but not closed.
                var darkness = 1 - sum / ((x1 - x0) * (y1 - y0)) / 255.0;
                counted++;
                if (darkness > 0.70) dense++;
                if (darkness > 0.88) closed++;
            }
        }

        // Coverage is the mean darkness of the prepared image: a mean of 153 gives 40%.
        var coverage = (255 - preparedMetrics.Mean) / 255.0 * 100;
        var borderCoverage = (255 - preparedMetrics.BorderMean) / 255.0 * 100;
        var densePercent = counted == 0 ? 0 : dense * 100.0 / counted;
        var closedPercent = counted == 0 ? 0 : closed * 100.0 / counted;
        // Pixel grid at the target DPI: 100 mm at 318 DPI gives 1252 pixels, never fewer than 1.
        var targetWidth = Math.Max(1, (int)Math.Round(context.OriginalWidthMm / 25.4 * context.TargetDpi));
        var targetHeight = Math.Max(1, (int)Math.Round(context.OriginalHeightMm / 25.4 * context.TargetDpi));

        var messages = new List<PhotoStudioAnalysisMessage>();
        var score = 100.0;
        // Each reported issue subtracts its penalty from 100 and adds its message, so the score
        // drops only for issues that appear in the list.
        void Add(PhotoStudioAnalysisSeverity severity, double penalty, string title, string text)
        {
            score -= penalty;
            messages.Add(new PhotoStudioAnalysisMessage(severity, title, text));
        }

        // Above 60% coverage the issue is critical with a penalty capped at 30, so 70% costs 24;
        // between 45% and 60% it is a warning, so 55% costs 8.
        if (coverage > 60)
            Add(PhotoStudioAnalysisSeverity.Critical, Math.Min(30, (coverage - 60) * 1.2 + 12), "Copertura laser eccessiva", "L'immagine preparata brucerebbe gran parte della superficie: schiarisci ombre e mezzitoni.");
        else if (coverage > 45)
            Add(PhotoStudioAnalysisSeverity.Warning, (coverage - 45) * 0.8, "Copertura laser alta", "Molte zone ricevono potenza alta: il legno può scurirsi più del previsto.");
        // More than 15% closed tiles is critical, otherwise a warning; the penalty is 0.9 per
        // point, capped at 24.
        if (closedPercent > 4)
            Add(closedPercent > 15 ? PhotoStudioAnalysisSeverity.Critical : PhotoStudioAnalysisSeverity.Warning, Math.Min(24, closedPercent * 0.9), "Zone chiuse", "Alcune aree diventano un unico nero pieno e perdono il dettaglio.");
        if (preparedMetrics.BlackClipPercent > 8)
            Add(PhotoStudioAnalysisSeverity.Warning, Math.Min(14, preparedMetrics.BlackClipPercent * 0.6), "Neri saturi", "Una parte delle ombre è schiacciata sul nero pieno.");
        // White clipping is only informational, costing 0.3 per point above 20%, capped at 8.
        if (preparedMetrics.WhiteClipPercent > 20)
            Add(PhotoStudioAnalysisSeverity.Info, Math.Min(8, (preparedMetrics.WhiteClipPercent - 20) * 0.3), "Bianchi saturi", "Le luci più chiare non riceveranno alcun passaggio del laser.");
        // This check uses the source's contrast, not the prepared image's: a score of 30 costs 4.
        if (original.UsefulContrastScore < 40)
            Add(PhotoStudioAnalysisSeverity.Warning, (40 - original.UsefulContrastScore) * 0.4, "Contrasto basso", "La fotografia ha pochi livelli utili: una correzione dei livelli aiuta il raster.");
        if (preparedMetrics.NoiseScore > 55)
            Add(PhotoStudioAnalysisSeverity.Warning, Math.Min(12, (preparedMetrics.NoiseScore - 55) * 0.4), "Rumore", "Il micro-rumore diventerà punti sparsi sul materiale: aumenta la riduzione rumore.");
        if (preparedMetrics.DetailScore < 25)
            Add(PhotoStudioAnalysisSeverity.Info, (25 - preparedMetrics.DetailScore) * 0.3, "Poco dettaglio", "I bordi sono morbidi: una nitidezza moderata rende l'incisione più leggibile.");
        // Warns when the source width is below 60% of the target grid: with a 1252-pixel grid, a
        // source narrower than 751.2 pixels warns. A zero width skips the check.
        if (context.SourcePixelWidth > 0 && context.SourcePixelWidth < targetWidth * 0.6)
            Add(PhotoStudioAnalysisSeverity.Warning, 8, "Risoluzione insufficiente", "La sorgente ha meno pixel della griglia raster: riduci le misure o i DPI.");
        if (borderCoverage > 12 && original.BorderNearWhitePercent > 45)
            Add(PhotoStudioAnalysisSeverity.Info, 4, "Bordo inciso", "Lo sfondo chiaro del bordo riceverebbe potenza: proteggi i bianchi.");

        // The score is clamped to 0..100 and rounded; 86 and above is "Ottima", 74 "Buona", 58 "Da
        // migliorare", and anything lower "Critica".
        var qualityScore = (int)Math.Round(Math.Clamp(score, 0, 100));
        return new PhotoStudioAnalysisSnapshot
        {
            Original = original,
            Prepared = preparedMetrics,
            QualityScore = qualityScore,
            QualityLabel = qualityScore >= 86 ? "Ottima" : qualityScore >= 74 ? "Buona" : qualityScore >= 58 ? "Da migliorare" : "Critica",
            EstimatedLaserCoveragePercent = coverage,
            DenseTilePercent = densePercent,
            ClosedTilePercent = closedPercent,
            BorderLaserCoveragePercent = borderCoverage,
            TargetPixelWidth = targetWidth,
            TargetPixelHeight = targetHeight,
            Messages = messages
        };
    }

    /// <summary>
    /// Reads the bitmap on at most 512 pixels per side. The border is the outer 5% on each side;
    /// detail is the mean gradient and noise the mean distance of a pixel from its 3 × 3 mean.
    /// </summary>
    private static PhotoStudioToneMetrics MeasurePhotoStudioTones(BitmapSource bitmap, System.Threading.CancellationToken cancellationToken, out double[] luminance, out int width, out int height)
    {
        // Converts to BGRA32 so that byte offsets +0 to +3 are always blue, green, red and alpha.
        BitmapSource converted = bitmap.Format == PixelFormats.Bgra32 ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        // Picks the sampling step so the larger side is at most 512 samples: 2000 pixels give a
        // step of 4, so 500 samples.
        var step = Math.Max(1, (int)Math.Ceiling(Math.Max(converted.PixelWidth, converted.PixelHeight) / 512.0));
        // Integer division drops the leftover edge pixels that do not fill a whole step.
        width = Math.Max(1, converted.PixelWidth / step);
        height = Math.Max(1, converted.PixelHeight / step);
        // The buffer holds the whole image at full resolution, although only every step-th pixel
        // of every step-th row is read.
        var stride = converted.PixelWidth * 4;
        var pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);
        luminance = new double[width * height];
        var histogram = new int[256];
        for (var y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                // Each sample is the top-left pixel of its step × step block; no averaging takes
                // place.
                var offset = y * step * stride + x * step * 4;
                // Transparent pixels count as the white of the material.
                var a = pixels[offset + 3] / 255.0;
                // Blending over white means a half-transparent black pixel reads as 127.5.
                var value = (0.114 * pixels[offset] + 0.587 * pixels[offset + 1] + 0.299 * pixels[offset + 2]) * a + 255 * (1 - a);
                luminance[y * width + x] = value;
                histogram[Math.Clamp((int)Math.Round(value), 0, 255)]++;
            }
        }

        var count = (double)(width * height);
        // Returns the first level at which the running count reaches the requested fraction: with
        // 1000 samples, P01 is the first level whose cumulative count is at least 10.
        int Percentile(double fraction)
        {
            var target = fraction * count;
            var running = 0.0;
            for (var level = 0; level < 256; level++)
            {
                running += histogram[level];
                if (running >= target) return level;
            }
            return 255;
        }
        // Percentage of samples in the inclusive level range, so Share(0, 4) counts five levels.
        double Share(int from, int to) => Enumerable.Range(from, to - from + 1).Sum(level => histogram[level]) * 100.0 / count;

        double gradient = 0, noise = 0, borderSum = 0;
        int borderCount = 0, borderWhite = 0;
        // The border band is one twentieth of each side, at least one sample: a 500-sample width
        // gives 25 on each side.
        int bx = Math.Max(1, width / 20), by = Math.Max(1, height / 20);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var value = luminance[y * width + x];
                // Adds the differences to the right and downward neighbours; the sum is later
                // divided by 2 × count, the largest possible number of pairs.
                if (x + 1 < width) gradient += Math.Abs(luminance[y * width + x + 1] - value);
                if (y + 1 < height) gradient += Math.Abs(luminance[(y + 1) * width + x] - value);
                // Noise is gathered only for interior samples but divided by the full count later,
                // so very small images score lower.
                if (x > 0 && y > 0 && x + 1 < width && y + 1 < height)
                {
                    double local = 0;
                    for (var dy = -1; dy <= 1; dy++)
                        for (var dx = -1; dx <= 1; dx++)
                            local += luminance[(y + dy) * width + x + dx];
                    // The 3 × 3 mean includes the centre sample itself.
                    noise += Math.Abs(value - local / 9);
                }
                if (x < bx || y < by || x >= width - bx || y >= height - by)
                {
                    borderSum += value;
                    borderCount++;
                    if (value >= 235) borderWhite++;
                }
            }
        }

        var p01 = Percentile(0.01);
        var p99 = Percentile(0.99);
        return new PhotoStudioToneMetrics
        {
            Histogram = histogram,
            Mean = luminance.Average(),
            P01 = p01,
            P99 = p99,
            ShadowsPercent = Share(0, 84),
            MidtonesPercent = Share(85, 170),
            HighlightsPercent = Share(171, 255),
            BlackClipPercent = Share(0, 4),
            WhiteClipPercent = Share(251, 255),
            UsefulContrastScore = Math.Clamp((Percentile(0.95) - Percentile(0.05)) / 2.2, 0, 100),
            DetailScore = Math.Clamp(gradient / Math.Max(1, 2 * count) / 18.0 * 100, 0, 100),
            NoiseScore = Math.Clamp(noise / Math.Max(1, count) / 8.0 * 100, 0, 100),
            BorderMean = borderCount == 0 ? 255 : borderSum / borderCount,
            BorderNearWhitePercent = borderCount == 0 ? 0 : borderWhite * 100.0 / borderCount
        };
    }

    /// <summary>
    /// Turns a bitmap into the raster the laser would burn: resampled to the output DPI over the
    /// given size and processed with the raster settings, kept as PNG.
    /// </summary>
    private static class WorkspaceImageRasterizer
    {
        /// <summary>
        /// Returns null for a bitmap without pixels or a non-positive size in millimetres.
        /// </summary>
        public static WorkspaceImageRasterGeometry? BuildGeometry(BitmapSource bitmap, string name, Guid id, double x, double y, double widthMm, double heightMm, WorkspaceImageAdjustmentSettings settings)
        {
            if (bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0 || widthMm <= 0 || heightMm <= 0)
                return null;

            var dpi = settings.OutputDpi > 0 ? settings.OutputDpi : 318;
            // Pixel size at the output DPI: 50 mm at 254 DPI gives 500 pixels, never fewer than 1.
            var pixelWidth = Math.Max(1, (int)Math.Round(widthMm / 25.4 * dpi));
            var pixelHeight = Math.Max(1, (int)Math.Round(heightMm / 25.4 * dpi));
            // Scales each axis on its own, so the aspect ratio follows the millimetre size rather
            // than the source pixels.
            var resampled = new TransformedBitmap(bitmap, new ScaleTransform((double)pixelWidth / bitmap.PixelWidth, (double)pixelHeight / bitmap.PixelHeight));
            // Frozen before processing so it can be read without change tracking.
            resampled.Freeze();
            var raster = ProcessWorkspaceImageBitmap(resampled, settings, false);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(raster));
            using var stream = new System.IO.MemoryStream();
            encoder.Save(stream);
            // Bounds are in millimetres at the given position; the raster travels as base64 PNG
            // text.
            return new WorkspaceImageRasterGeometry(id, name, new Rect(x, y, widthMm, heightMm), Convert.ToBase64String(stream.ToArray()));
        }

        /// <summary>
        /// Draws the raster on white, each dot as a block of scale × scale pixels. Dithered modes
        /// show hard black dots; grey modes keep their tones.
        /// </summary>
        public static BitmapSource RenderWhiteRasterPreview(SKBitmap raster, double scale, WorkspaceImageAdjustmentSettings settings, int mode)
        {
            // The scale is rounded to whole pixels and kept at least 1: 2.6 gives blocks of 3 × 3.
            var factor = Math.Max(1, (int)Math.Round(scale));
            var width = raster.Width * factor;
            var height = raster.Height * factor;
            // Every mode except Grayscale and Direct is thresholded at 128 to pure black or pure
            // white.
            var binary = (WorkspaceImageAdjustmentMode)mode is not (WorkspaceImageAdjustmentMode.Grayscale or WorkspaceImageAdjustmentMode.Direct);
            var pixels = new byte[width * height * 4];
            for (var y = 0; y < raster.Height; y++)
            {
                for (var x = 0; x < raster.Width; x++)
                {
                    var color = raster.GetPixel(x, y);
                    var a = color.Alpha / 255.0;
                    // Same white-background alpha blend and channel weights as
                    // MeasurePhotoStudioTones, so both read a pixel's level the same way.
                    var value = (0.114 * color.Blue + 0.587 * color.Green + 0.299 * color.Red) * a + 255 * (1 - a);
                    var level = (byte)(binary ? (value < 128 ? 0 : 255) : Math.Clamp((int)Math.Round(value), 0, 255));
                    for (var dy = 0; dy < factor; dy++)
                    {
                        // Byte offset of the first pixel of this block's row within the enlarged
                        // image.
                        var row = ((y * factor + dy) * width + x * factor) * 4;
                        for (var dx = 0; dx < factor; dx++)
                        {
                            var offset = row + dx * 4;
                            pixels[offset] = level;
                            pixels[offset + 1] = level;
                            pixels[offset + 2] = level;
                            // Output is fully opaque, so the preview always shows on white
                            // regardless of the raster's alpha.
                            pixels[offset + 3] = 255;
                        }
                    }
                }
            }

            // 96 DPI makes one bitmap pixel equal to one device-independent unit in WPF.
            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        }
    }

    /// <summary>
    /// BoundsMm holds the position and size in millimetres; the PNG text may be null.
    /// </summary>
    private sealed record WorkspaceImageRasterGeometry(Guid Id, string Name, Rect BoundsMm, string? RasterPreviewPngBase64);
}
