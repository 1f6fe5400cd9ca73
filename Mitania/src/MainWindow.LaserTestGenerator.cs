/*
 * Builds what the laser test generator needs from one LaserTestSettings object: a one-line Italian
 * summary, a scaled preview on a WPF Canvas, and the real workspace items. Each method branches on
 * settings.Kind. Fill interval, photo engraving, scanning offset and power/speed take their size
 * from their own Calculate...Layout helpers. The other kinds use settings.Width and Height.
 * GenerateLaserTestV2 reuses the summary in its status message, so the preview, the summary and
 * the generated items all read the same settings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Mitania;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Kinds that have their own summary builder return early. The rest get a label from the switch
    /// below, plus a kind-specific text or the generic area/power/speed/grid line. Any kind not
    /// named in the switch, PowerSpeed included, gets the "Potenza / velocità" label.
    /// </summary>
    private string BuildLaserTestSummary(LaserTestSettings settings)
    {
        if (settings.Kind == LaserTestKind.FillInterval)
        {
            return BuildFillIntervalTestSummary(settings);
        }

        if (settings.Kind == LaserTestKind.PhotoEngraving)
        {
            return BuildPhotoEngravingTestSummary(settings);
        }

        if (settings.Kind == LaserTestKind.ScanningOffset)
        {
            return BuildScanningOffsetTestSummary(settings);
        }

        string kindLabel = settings.Kind switch
        {
            LaserTestKind.Kerf => "Kerf / taglio",
            LaserTestKind.Focus => "Focus",
            LaserTestKind.Scale => "Scala / calibrazione",
            LaserTestKind.Material => "Materiale rapido",
            _ => "Potenza / velocità"
        };

        // Kerf reports the first and last slot offsets of the row. It also reports MinPower and
        // MinSpeed, which the kerf test uses as its single cutting setting.
        if (settings.Kind == LaserTestKind.Kerf)
        {
            double first = GetKerfTestValue(settings, 0);
            // Math.Max keeps the index at 0 when Columns is 0, so the first and last values are
            // then the same.
            double last = GetKerfTestValue(settings, Math.Max(0, settings.Columns - 1));
            return $"{kindLabel} · {settings.Columns} prove · kerf {FormatKerfTestValue(first)} / {FormatKerfTestValue(last)} mm · passo {Fmt(settings.KerfStepMm)} mm · taglio {Fmt(settings.MinPower)}% / {FormatSpeedForCurrentUnit(settings.MinSpeed)}.";
        }

        if (settings.Kind == LaserTestKind.PowerSpeed)
        {
            string modeSummary = settings.PowerSpeedMode == PowerSpeedTestMode.CutLines
                ? $"taglio linee x{settings.SamplePasses}"
                : $"riempimento {Fmt(settings.FillSpacingMm)} mm x{settings.SamplePasses}";
            string outerCutSummary = settings.IncludeOuterCut
                ? $"contorno esterno {Fmt(settings.OuterCutPower)}% / {FormatSpeedForCurrentUnit(settings.OuterCutSpeed)} x{settings.OuterCutPasses}"
                : "senza taglio esterno";
            // The layout is computed here so the reported footprint matches the one the preview
            // and generator use. The footprint appears after the sizing text in both sizing modes,
            // so in total-size mode the same dimensions are printed twice.
            PowerSpeedTestLayout powerSpeedLayout = CalculatePowerSpeedTestLayout(settings);
            string sizingSummary = settings.PowerSpeedSizing == PowerSpeedSizingMode.SingleCell
                ? $"casella {Fmt(powerSpeedLayout.CellSize)} mm"
                : $"dimensione totale {Fmt(powerSpeedLayout.TotalWidth)} x {Fmt(powerSpeedLayout.TotalHeight)} mm";
            string informationSummary = settings.IncludeTestInformation
                ? " · dati test: " + GetAutomaticLaserTestMachineLabel()
                : string.Empty;

            return $"{kindLabel} · {modeSummary} · {sizingSummary} · ingombro {Fmt(powerSpeedLayout.TotalWidth)} x {Fmt(powerSpeedLayout.TotalHeight)} mm · potenza {Fmt(settings.MinPower)}-{Fmt(settings.MaxPower)}% · velocità {FormatSpeedForCurrentUnit(settings.MinSpeed)}-{FormatSpeedForCurrentUnit(settings.MaxSpeed)} · griglia {settings.Columns} x {settings.Rows} · {outerCutSummary}{informationSummary}.";
        }

        // Focus, Scale and Material fall through to this generic line based on the requested area.
        return $"{kindLabel} · area {Fmt(settings.Width)} x {Fmt(settings.Height)} mm · potenza {Fmt(settings.MinPower)}-{Fmt(settings.MaxPower)}% · velocità {FormatSpeedForCurrentUnit(settings.MinSpeed)}-{FormatSpeedForCurrentUnit(settings.MaxSpeed)} · griglia {settings.Columns} x {settings.Rows}.";
    }

    /// <summary>
    /// Rebuilds the whole preview on each call. It picks the content size in mm, fits it into the
    /// canvas, draws the outer frame, and then hands the placed rectangle to the drawer for the
    /// kind.
    /// </summary>
    private void DrawLaserTestPreview(Canvas canvas, LaserTestSettings settings)
    {
        canvas.Children.Clear();
        // ActualWidth and ActualHeight are 0 before layout, so 520x360 is used then. The Math.Max
        // calls keep the canvas at least 420x300.
        double canvasWidth = Math.Max(420, canvas.ActualWidth > 0 ? canvas.ActualWidth : 520);
        double canvasHeight = Math.Max(300, canvas.ActualHeight > 0 ? canvas.ActualHeight : 360);
        canvas.Width = canvasWidth; canvas.Height = canvasHeight;

        // Layout-based kinds replace the requested size with their computed total, which can
        // include margins and label space.
        double contentW = settings.Width, contentH = settings.Height;
        if (settings.Kind == LaserTestKind.PowerSpeed)
        {
            PowerSpeedTestLayout powerSpeedLayout = CalculatePowerSpeedTestLayout(settings);
            contentW = powerSpeedLayout.TotalWidth;
            contentH = powerSpeedLayout.TotalHeight;
        }
        else if (settings.Kind == LaserTestKind.FillInterval)
        {
            FillIntervalTestLayout fillTestLayout = CalculateFillIntervalTestLayout(settings);
            contentW = fillTestLayout.TotalWidth;
            contentH = fillTestLayout.TotalHeight;
        }
        else if (settings.Kind == LaserTestKind.PhotoEngraving)
        {
            PhotoEngravingTestLayout photoLayout = CalculatePhotoEngravingTestLayout(settings);
            contentW = photoLayout.TotalWidth;
            contentH = photoLayout.TotalHeight;
        }
        else if (settings.Kind == LaserTestKind.ScanningOffset)
        {
            ScanningOffsetTestLayout scanOffsetLayout = CalculateScanningOffsetTestLayout(settings);
            contentW = scanOffsetLayout.TotalWidth;
            contentH = scanOffsetLayout.TotalHeight;
        }

        const double pad = 22;
        // This is one uniform scale with a 22-unit margin on each side, so proportions are kept.
        // For example, a 520x360 canvas and 100x60 mm content give min(476/100, 316/60) = 4.76.
        // The clamp then cuts this to 4, so the drawing is 400x240 and is centred at offset
        // (60,60).
        double scale = Math.Min((canvasWidth - pad*2) / contentW, (canvasHeight - pad*2) / contentH);
        // The clamp can let the drawing exceed the canvas when the content is very large (scale
        // below what fits), or leave it small when it is tiny.
        scale = Math.Clamp(scale, .5, 4);
        double drawW = contentW * scale, drawH = contentH * scale;
        double offsetX = (canvasWidth - drawW) / 2, offsetY = (canvasHeight - drawH) / 2;

        // The frame uses the cut brush only where it stands for a real cut: always for Kerf, and
        // for PowerSpeed or PhotoEngraving only when IncludeOuterCut is set. Otherwise it is a
        // guide outline.
        Rectangle frame = new Rectangle { Width=drawW, Height=drawH, Stroke=(settings.Kind==LaserTestKind.PowerSpeed||settings.Kind==LaserTestKind.PhotoEngraving)?(settings.IncludeOuterCut?_laserTestPreviewCutBrush:_laserTestPreviewGuideBrush):settings.Kind==LaserTestKind.Kerf?_laserTestPreviewCutBrush:_laserTestPreviewGuideBrush, StrokeThickness=(settings.Kind==LaserTestKind.PowerSpeed||settings.Kind==LaserTestKind.PhotoEngraving||settings.Kind==LaserTestKind.Kerf)?1.2:1, Fill=Brushes.Transparent };
        // A dashed stroke shows that the frame is only a boundary guide because no outer cut will
        // be generated.
        if ((settings.Kind==LaserTestKind.PowerSpeed||settings.Kind==LaserTestKind.PhotoEngraving) && !settings.IncludeOuterCut) frame.StrokeDashArray = new DoubleCollection { 4, 3 };
        Canvas.SetLeft(frame, offsetX); Canvas.SetTop(frame, offsetY); canvas.Children.Add(frame);

        switch (settings.Kind)
        {
            case LaserTestKind.Kerf:
                DrawKerfLaserTestPreview(canvas, offsetX, offsetY, drawW, drawH, settings);
                break;
            case LaserTestKind.Focus:
                DrawFocusLaserTestPreview(canvas, offsetX, offsetY, drawW, drawH, settings);
                break;
            case LaserTestKind.Scale:
                DrawScaleLaserTestPreview(canvas, offsetX, offsetY, drawW, drawH);
                break;
            case LaserTestKind.PhotoEngraving:
                DrawPhotoEngravingTestPreview(canvas, offsetX, offsetY, drawW, drawH, settings);
                break;
            case LaserTestKind.FillInterval:
                DrawFillIntervalTestPreview(canvas, offsetX, offsetY, drawW, drawH, settings);
                break;
            case LaserTestKind.ScanningOffset:
                DrawScanningOffsetTestPreview(canvas, offsetX, offsetY, drawW, drawH, settings);
                break;

            // PowerSpeed and Material both use the matrix drawer, which tells them apart by Kind.
            default:
                DrawMatrixLaserTestPreview(canvas, offsetX, offsetY, drawW, drawH, settings);
                break;
        }
    }

    /// <summary>
    /// Generates the test into the workspace. It takes the undo snapshot, optionally clears, builds
    /// the layers and items, centres them, adds them, and then does one refresh pass.
    /// </summary>
    private void GenerateLaserTestV2(LaserTestSettings settings)
    {
        // The snapshot is taken before the optional clear, so undo restores the workspace as it
        // was before the clear as well.
        SaveStateForUndo(nameof(GenerateLaserTestV2));
        if (settings.ClearCanvasBeforeGenerate) ClearWorkspaceForLaserTest();
        // Each layer set is created only for its own kind and before the items, because the item
        // builders below receive it and assign items to its layers. For the other kinds these stay
        // null.
        LaserPowerSpeedLayerSet? layerSet = settings.Kind == LaserTestKind.PowerSpeed ? CreateLaserPowerSpeedTestLayers(settings) : null;
        LaserPhotoTestLayerSet? photoLayerSet = settings.Kind == LaserTestKind.PhotoEngraving ? CreateLaserPhotoTestLayers(settings) : null;
        LaserFillIntervalTestLayerSet? fillLayerSet = settings.Kind == LaserTestKind.FillInterval ? CreateFillIntervalTestLayers(settings) : null;
        LaserScanningOffsetTestLayerSet? scanOffsetLayerSet = settings.Kind == LaserTestKind.ScanningOffset ? CreateScanningOffsetTestLayers(settings) : null;
        List<WorkspaceItem> items;
        switch (settings.Kind)
        {
            case LaserTestKind.Kerf: items = BuildKerfLaserTestItems(settings); break;
            case LaserTestKind.Focus: items = BuildFocusLaserTestItems(settings); break;
            case LaserTestKind.Scale: items = BuildScaleLaserTestItems(settings); break;
            // Material uses the same grid builder as power/speed but passes no layer set.
            case LaserTestKind.Material: items = BuildMatrixLaserTestItems(settings, "TEST MATERIALE", null); break;
            case LaserTestKind.PhotoEngraving: items = BuildPhotoEngravingTestItems(settings, photoLayerSet); break;
            case LaserTestKind.FillInterval: items = BuildFillIntervalTestItems(settings, fillLayerSet); break;
            case LaserTestKind.ScanningOffset: items = BuildScanningOffsetTestItems(settings, scanOffsetLayerSet); break;

            default: items = BuildMatrixLaserTestItems(settings, "POTENZA / VELOCITA", layerSet); break;
        }
        // Centring runs on the complete list before anything is added, so the whole test moves as
        // one block.
        CenterLaserTestItemsOnMachine(items);
        // Per-item panel updates and render refreshes are suppressed here. They are done once in
        // the calls that follow.
        foreach (WorkspaceItem item in items) AddWorkspaceItem(item, updateOperationPanel: false, queueSkiaRefresh: false);
        // Clears the selection so none of the new items is left selected; sizing, render, fit and
        // panel updates then run in this order.
        SelectItem(null);
        EnsureWorkspaceSurfaceSize();
        QueueSkiaWorkspaceRenderRefresh();
        FitWorkspaceToView();
        UpdateOperationPanelUI();
        UpdateStatus(Loc.F("FinalDynamic.071", $"Test laser V2 generato: {BuildLaserTestSummary(settings)}"));
    }
}
