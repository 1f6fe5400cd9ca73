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
    private bool IsProInterfaceActive =>
        FeatureGate.HasProInterface(_licenseManager.CurrentLicense);

    private bool IsProFeatureAvailable(ProductFeature feature) =>
        FeatureGate.CanUseFeature(_licenseManager.CurrentLicense, feature);

    private bool IsAnyGeneratorFeatureAvailable() =>
        GeneratorFeatures.Any(IsProFeatureAvailable);

    private void InitializeProductEditionRuntime()
    {
        // The timer doubles as the initialised flag, so a second call subscribes nothing twice.
        if (_productEditionRefreshTimer is not null)
        {
            return;
        }

        FeaturePolicyRuntime.ConfigurationChanged += FeaturePolicyRuntime_ConfigurationChanged;

        _productEditionRefreshTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMinutes(1)
        };
        _productEditionRefreshTimer.Tick += (_, _) =>
        {
            // The refresh is not awaited, so the version compared below is the one current when
            // the tick runs.
            _ = FeatureConfigurationService.Shared.RefreshAsync();
            var edition = FeatureGate.ResolveEdition(_licenseManager.CurrentLicense);
            var featureConfigVersion = FeaturePolicyRuntime.CurrentVersion;
            // The badge is redrawn only when the edition or feature configuration version differs
            // from the last applied one.
            if (_lastAppliedProductEdition != edition
                || _lastAppliedFeatureConfigVersion != featureConfigVersion)
            {
                UpdateLicenseModeBadge(_licenseManager.CurrentLicense);
            }
        };
        _productEditionRefreshTimer.Start();
        // The event is static and holds this window through its handler, so it is removed when the
        // window closes.
        Closed += (_, _) =>
        {
            _productEditionRefreshTimer?.Stop();
            FeaturePolicyRuntime.ConfigurationChanged -= FeaturePolicyRuntime_ConfigurationChanged;
        };
    }

    private void FeaturePolicyRuntime_ConfigurationChanged(object? sender, EventArgs e)
    {
        // Once the dispatcher is shutting down, queued work would never run.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        // BeginInvoke queues the update on the window's dispatcher, so controls are not touched
        // from the raising thread.
        _ = Dispatcher.BeginInvoke(() =>
        {
            // The event can arrive before the window is loaded or after it has been unloaded.
            if (!IsLoaded)
            {
                return;
            }

            UpdateLicenseModeBadge(_licenseManager.CurrentLicense);
            RefreshVirtualWorkspaceSheetPreviewStrip();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private static void UpdatePhotoStudioAnalysisUi(PhotoStudioAnalysisUi ui, PhotoStudioAnalysisSnapshot snapshot)
    {
        ui.Score.Text = $"{snapshot.QualityScore}/100 · {Loc.T(snapshot.QualityLabel)}";
        // Score bands are green from 74, amber from 58 and red below. The summary text only
        // distinguishes 74 and above.
        ui.Score.Foreground = snapshot.QualityScore >= 74
            ? new WpfSolidColorBrush(WpfColor.FromRgb(126, 222, 159))
            : snapshot.QualityScore >= 58
                ? new WpfSolidColorBrush(WpfColor.FromRgb(240, 204, 105))
                : new WpfSolidColorBrush(WpfColor.FromRgb(255, 133, 118));
        ui.Summary.Text = snapshot.QualityScore >= 74
            ? "La fotografia è in una condizione utile per il raster. Controlla comunque il materiale con un campione piccolo."
            : "L'analisi ha trovato fattori che possono far perdere dettaglio o scurire troppo l'incisione. Le correzioni sotto sono mirate a quei problemi.";
        ui.SourceMetrics.Text = $"Sorgente · media {snapshot.Original.Mean:0} · ombre {snapshot.Original.ShadowsPercent:0.#}% · mezzitoni {snapshot.Original.MidtonesPercent:0.#}% · luci {snapshot.Original.HighlightsPercent:0.#}% · contrasto utile {snapshot.Original.UsefulContrastScore:0}/100";
        ui.PreparedMetrics.Text = $"Preparata · neri saturi {snapshot.Prepared.BlackClipPercent:0.#}% · bianchi saturi {snapshot.Prepared.WhiteClipPercent:0.#}% · dettaglio {snapshot.Prepared.DetailScore:0}/100 · micro-rumore {snapshot.Prepared.NoiseScore:0}/100";
        ui.RasterMetrics.Text = $"Raster · copertura laser {snapshot.EstimatedLaserCoveragePercent:0.#}% · zone dense {snapshot.DenseTilePercent:0.#}% · zone chiuse {snapshot.ClosedTilePercent:0.#}% · bordo {snapshot.BorderLaserCoveragePercent:0.#}% · griglia {snapshot.TargetPixelWidth}×{snapshot.TargetPixelHeight}";
        DrawPhotoStudioHistogram(ui.Histogram, snapshot.Original.Histogram, snapshot.Prepared.Histogram);
        ui.Messages.Children.Clear();
        foreach (var message in snapshot.Messages)
        {
            ui.Messages.Children.Add(CreatePhotoStudioAnalysisMessageCard(message));
        }
        // The buttons are enabled only once a snapshot has been shown.
        ui.AutoPrepareButton.IsEnabled = true;
        ui.OneToOneButton.IsEnabled = true;
    }

    private static WpfBorder CreatePhotoStudioAnalysisMessageCard(PhotoStudioAnalysisMessage message)
    {
        // Any severity other than Critical or Warning uses the informational blue.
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

    private static void DrawPhotoStudioHistogram(WpfCanvas canvas, int[]? original, int[]? prepared)
    {
        canvas.Children.Clear();
        // Before layout ActualWidth is 0, so 380 is used. Width never drops below 300 and height
        // never below 90.
        var width = Math.Max(300, canvas.ActualWidth > 0 ? canvas.ActualWidth : 380);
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
        // The original is added first so the prepared curve draws on top of it.
        AddHistogramPolyline(canvas, original, width, height, new WpfSolidColorBrush(WpfColor.FromRgb(125, 131, 141)), 1.2);
        AddHistogramPolyline(canvas, prepared, width, height, new WpfSolidColorBrush(WpfColor.FromRgb(105, 207, 255)), 1.7);
    }

    private static void AddHistogramPolyline(WpfCanvas canvas, int[]? histogram, double width, double height, WpfBrush stroke, double thickness)
    {
        // Histograms with fewer than 256 bins are not drawn. Longer ones use only the first 256
        // bins.
        if (histogram is null || histogram.Length < 256)
        {
            return;
        }
        var max = histogram.Max();
        if (max <= 0)
        {
            return;
        }
        // Log scaling keeps small bins visible next to one dominant bin.
        var log = Math.Log(1 + max);
        var polyline = new WpfPolyline
        {
            Stroke = stroke,
            StrokeThickness = thickness,
            SnapsToDevicePixels = true
        };
        for (var index = 0; index < 256; index++)
        {
            var x = index * (width - 1) / 255.0;
            var normalized = Math.Log(1 + histogram[index]) / Math.Max(0.0001, log);
            // An empty bin sits at height - 2 and the largest bin at 4. Example: height 90 gives y
            // from 88 to 4.
            var y = height - 2 - normalized * (height - 6);
            polyline.Points.Add(new WpfPoint(x, y));
        }
        canvas.Children.Add(polyline);
    }

    /// <summary>
    /// Derives a first correction from one analysis snapshot. darkRisk is 0 for a white mean and 1
    /// for a black mean. coverageRisk is 0 at or below 36% coverage and reaches 1 at 68%.
    /// </summary>
    private static PhotoStudioSettings BuildPhotoStudioAutomaticCorrection(PhotoStudioAnalysisSnapshot snapshot)
    {
        var original = snapshot.Original;
        var darkRisk = 1 - Math.Clamp(original.Mean / 255.0, 0, 1);
        var coverageRisk = Math.Max(0, (snapshot.EstimatedLaserCoveragePercent - 36) / 32.0);
        var settings = PhotoStudioSettings.CreateDefault();
        settings.Enabled = true;
        settings.ProfileName = "Auto · analisi";
        settings.AutoLevels = false;
        settings.InputBlack = Math.Clamp(original.P01 - 2, 0, 24);
        // InputBlack is at most 24, so the lower bound here is always 205. The white point
        // therefore stays at least 181 levels above the black point.
        settings.InputWhite = Math.Clamp(original.P99 + 2, Math.Max(205, settings.InputBlack + 16), 255);
        // Example: mean 100 gives darkRisk 0.608, and coverage 52% gives coverageRisk 0.5.
        // OutputBlack is then 4 + 12 + 0.158 × 38 ≈ 22, within the 2..34 range.
        settings.OutputBlack = Math.Clamp(4 + coverageRisk * 24 + Math.Max(0, darkRisk - 0.45) * 38, 2, 34);
        settings.OutputWhite = 255;
        settings.Shadows = Math.Clamp(8 + coverageRisk * 30 + Math.Max(0, original.ShadowsPercent - 30) * 0.45, 4, 42);
        // Example: coverageRisk 0.5 and mean 100 give 1.02 + 0.12 + 45/420 ≈ 1.247.
        settings.MidtoneGamma = Math.Clamp(1.02 + coverageRisk * 0.24 + Math.Max(0, 145 - original.Mean) / 420.0, 0.92, 1.36);
        settings.MidtoneLift = Math.Clamp(coverageRisk * 12, 0, 14);
        // Bright images get their highlights lowered by 8 and very dark ones raised by 4.
        settings.Highlights = original.HighlightsPercent > 48 ? -8 : original.HighlightsPercent < 12 ? 4 : 0;
        settings.HighlightProtection = Math.Clamp(18 + original.WhiteClipPercent * 1.8, 15, 58);
        // Example: a border 60% near-white with 20% border coverage gives 7 + 3.6 = 10.6.
        // Otherwise the fixed value is 3.
        settings.WhiteProtection = Math.Clamp(original.BorderNearWhitePercent > 45 ? 7 + snapshot.BorderLaserCoveragePercent * 0.18 : 3, 2, 14);
        settings.AutoRefineStrength = original.UsefulContrastScore < 50 ? 38 : 22;
        settings.AutoRefineClipLimit = original.UsefulContrastScore < 42 ? 2.3 : 1.7;
        settings.AutoRefineTiles = 10;
        settings.LocalContrast = original.UsefulContrastScore < 55 ? 24 : 14;
        settings.LocalContrastRadius = 14;
        settings.Clarity = 8;
        settings.ClarityRadius = 2.5;
        settings.Denoise = original.NoiseScore > 62 ? 28 : original.NoiseScore > 45 ? 16 : 6;
        settings.SharpenAmount = original.DetailScore < 38 ? 58 : 36;
        settings.SharpenRadius = original.DetailScore < 38 ? 1.8 : 1.4;
        settings.SharpenThreshold = original.NoiseScore > 50 ? 7 : 3;
        settings.ContrastPercent = original.UsefulContrastScore < 35 ? 8 : 0;
        settings.FilmContrast = original.UsefulContrastScore < 35 ? 8 : 0;
        return settings;
    }

    /// <summary>
    /// Tunes the automatic correction toward a target laser coverage of 40% for grayscale and 36%
    /// for every other mode. It runs at most four passes, and each pass processes and re-analyses
    /// the full image. Settings changed on the fourth pass are returned without another analysis.
    /// </summary>
    private static PhotoStudioSettings OptimizePhotoStudioAutomaticCorrection(BitmapSource source, PhotoStudioAnalysisSnapshot initialAnalysis, PhotoStudioAnalysisContext context, System.Threading.CancellationToken cancellationToken)
    {
        var settings = BuildPhotoStudioAutomaticCorrection(initialAnalysis);
        var targetCoverage = context.RasterSettings.Mode == WorkspaceImageAdjustmentMode.Grayscale ? 40 : 36;
        for (var pass = 0; pass < 4; pass++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var prepared = ProcessPhotoStudioBitmap(source, settings, cancellationToken);
            var analysis = AnalyzePhotoStudioForLaser(source, prepared, context, cancellationToken);
            var delta = analysis.EstimatedLaserCoveragePercent - targetCoverage;
            // The loop stops only when coverage is within 3 points of the target and closed tiles
            // are at or below 4%. Otherwise the settings are nudged again.
            if (Math.Abs(delta) <= 3 && analysis.ClosedTilePercent <= 4)
            {
                break;
            }
            // Too much coverage lightens the result. Example: coverage 50 against target 36 gives
            // delta 14, so OutputBlack rises by min(7, 3.32) = 3.32, Shadows by min(8, 2.4) = 2.4
            // and MidtoneGamma by min(0.07, 0.0308) = 0.0308.
            if (delta > 0)
            {
                settings.OutputBlack = Math.Clamp(settings.OutputBlack + Math.Min(7, 1.5 + delta * 0.13), 0, 42);
                settings.Shadows = Math.Clamp(settings.Shadows + Math.Min(8, 1 + delta * 0.1), -20, 50);
                settings.MidtoneGamma = Math.Clamp(settings.MidtoneGamma + Math.Min(0.07, delta * 0.0022), 0.8, 1.45);
            }
            else
            {
                var correction = -delta;
                settings.OutputBlack = Math.Clamp(settings.OutputBlack - Math.Min(5, 1 + correction * 0.10), 0, 42);
                settings.Shadows = Math.Clamp(settings.Shadows - Math.Min(5, correction * 0.08), -20, 50);
                settings.MidtoneGamma = Math.Clamp(settings.MidtoneGamma - Math.Min(0.05, correction * 0.0018), 0.8, 1.45);
            }
            // This runs after the coverage step, so closed tiles push toward lighter even on a
            // pass that just darkened. Example: 20% closed adds 2.4 to OutputBlack and 2 to
            // Shadows.
            if (analysis.ClosedTilePercent > 4)
            {
                settings.OutputBlack = Math.Clamp(settings.OutputBlack + Math.Min(6, analysis.ClosedTilePercent * 0.12), 0, 42);
                settings.Shadows = Math.Clamp(settings.Shadows + Math.Min(6, analysis.ClosedTilePercent * 0.10), -20, 50);
            }
            // Border protection only grows across passes, by at most 3 per pass, capped at 18.
            if (analysis.Prepared.BorderMean >= 218 && analysis.BorderLaserCoveragePercent > 5)
            {
                settings.WhiteProtection = Math.Clamp(settings.WhiteProtection + Math.Min(3, analysis.BorderLaserCoveragePercent * 0.08), 0, 18);
            }
        }
        // Name and Enabled are set again on the returned settings.
        settings.ProfileName = "Auto · analisi";
        settings.Enabled = true;
        return settings;
    }

    private void ShowPhotoStudioOneToOnePreview(BitmapSource fullSource, PhotoStudioSettings settings, PhotoStudioAnalysisContext context, WpfWindow owner)
    {
        var previewWindow = new WpfWindow
        {
            Title = Loc.T("Anteprima raster 1:1"),
            Owner = owner,
            Width = 1_050,
            Height = StandardMainWindowMinimumHeight,
            MinWidth = StandardMainWindowMinimumHeight,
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
        // Nearest-neighbour scaling keeps each raster dot a hard-edged block instead of blending
        // neighbours.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        scroll.Content = image;
        WpfGrid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        previewWindow.Content = root;
        previewWindow.Loaded += async (_, _) =>
        {
            try
            {
                var bitmap = ProcessPhotoStudioBitmap(fullSource, settings, System.Threading.CancellationToken.None);
                // The preview is sized halfway between the result maximum and the original size.
                // Example: 200 mm and 100 mm give 150 mm.
                var expandedWidthMm = context.ResultMaximumWidthMm * 0.5 + context.OriginalWidthMm * 0.5;
                var expandedHeightMm = context.ResultMaximumHeightMm * 0.5 + context.OriginalHeightMm * 0.5;
                var grid = WorkspaceImageRasterizer.BuildGeometry(bitmap, "Anteprima Photo Studio", Guid.NewGuid(), 0, 0, expandedWidthMm, expandedHeightMm, context.RasterSettings)
                    ?? throw new InvalidOperationException("Generazione anteprima non riuscita.");
                var raster = SKBitmap.Decode(Convert.FromBase64String(grid.RasterPreviewPngBase64 ?? string.Empty))
                    ?? throw new InvalidOperationException("Anteprima non disponibile.");
                // Pixels per raster dot, never below 1, so the preview is never shrunk. Example:
                // 600 DPI target over 300 DPI raster gives 2. The Max guards against a zero raster
                // DPI.
                var scale = Math.Max(1, context.TargetDpi / Math.Max(0.0001, context.RasterSettings.DotsPerInch));
                BitmapSource rendered = WorkspaceImageRasterizer.RenderWhiteRasterPreview(raster, scale, context.RasterSettings, (int)context.RasterSettings.Mode);
                // Frozen so the bitmap can no longer be modified before it is shown.
                rendered.Freeze();
                image.Source = rendered;
                image.Width = rendered.PixelWidth;
                image.Height = rendered.PixelHeight;
                status.Text = $"{Loc.T("Anteprima 1:1 a")} {context.TargetDpi:0} DPI · {rendered.PixelWidth}×{rendered.PixelHeight} px · {Loc.T("Non e' il disegno finale sul laser.")}";
            }
            catch (Exception ex)
            {
                status.Text = $"{Loc.T("Errore anteprima:")} {ex.Message}";
            }
        };
        previewWindow.ShowDialog();
    }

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
    /// Input is trimmed and lower-cased before matching, so the mode constants must be lowercase to
    /// ever match. Null, empty or unknown text yields the fallback.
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
    /// Any mode other than Off or Block is written as Warning.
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

    private static LaserPreflightRuleMode ReadLaserPreflightRuleMode(WpfComboBox comboBox, LaserPreflightRuleMode fallback)
    {
        // Only an item whose Tag is a LaserPreflightRuleMode counts. Other items and no selection
        // yield the fallback.
        return comboBox.SelectedItem is WpfComboBoxItem { Tag: LaserPreflightRuleMode mode }
            ? mode
            : fallback;
    }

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
        // With no matching item the first item is selected, or nothing if the list is empty.
        comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Off adds nothing. Block records the message both as an error and as a configured blocking
    /// issue.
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

    private bool ShouldBlockOutsideMachineArea() =>
        GetOutsideMachineAreaPreflightMode() == LaserPreflightRuleMode.Block;

    private bool ShouldEvaluateOutsideMachineArea() =>
        GetOutsideMachineAreaPreflightMode() != LaserPreflightRuleMode.Off;

    /// <summary>
    /// Photo Studio preparation of a raster image. Every value starts neutral, so a default
    /// instance leaves the image unchanged; the mixes are percentages of the Rec. 709 weights and
    /// the levels run 0..255. Stored as JSON on the image item.
    /// </summary>
    private sealed class PhotoStudioSettings
    {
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

        public static PhotoStudioSettings CreateDefault() => new();

        public PhotoStudioSettings Clone() => (PhotoStudioSettings)MemberwiseClone();
    }

    /// <summary>
    /// The controls of the analysis card that UpdatePhotoStudioAnalysisUi fills in.
    /// </summary>
    private sealed class PhotoStudioAnalysisUi
    {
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

    private sealed record PhotoStudioAnalysisMessage(PhotoStudioAnalysisSeverity Severity, string Title, string Text);
}
