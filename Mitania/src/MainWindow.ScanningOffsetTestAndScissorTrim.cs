/*
 * Holds the two workspace features of the main window: generating a laser scanning-offset test
 * pattern and the scissor tool that trims vectors between intersections. For the test, settings
 * are clamped and checked, then one layout computed from them feeds the summary text, the canvas
 * preview and the real items. The layer ids returned by CreateScanningOffsetTestLayers must exist
 * before BuildScanningOffsetTestItems runs. For the scissor, hovering resolves a target through
 * TryResolveScissorTrim and TryFindScissorTrimTarget and draws red overlays, with a time and
 * distance throttle kept in shared fields. A click resolves again from scratch before editing the
 * workspace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set on each computed hover to the latest resolution, or to null when nothing resolves.
        /// The click path does not read it and calls TryResolveScissorTrim itself.
        /// </summary>
        private ScissorTrimResolution? _scissorTrimPreviewResolution;

        /// <summary>
        /// Returns the first failing rule as an Italian message for the user, or null when the
        /// settings can be used. The checks run in order: step count, speed range, line interval
        /// against block height, and then the calibration table.
        /// </summary>
        private string? ValidateScanningOffsetTestSettings(LaserTestSettings settings)
        {
            if (settings.ScanningOffsetSpeedSteps < 2)
            {
                return "Per il test offset servono almeno due velocità.";
            }

            if (settings.MaxSpeed <= settings.MinSpeed)
            {
                return "La velocità massima del test offset deve essere maggiore della minima.";
            }

            if (settings.ScanningOffsetLineIntervalMm >= settings.ScanningOffsetBlockHeightMm)
            {
                return "L'intervallo delle righe deve essere più piccolo dell'altezza del campione.";
            }

            // Only calibration points with a non-zero speed count as measured. The tiny threshold
            // treats zero or near-zero table rows as empty, so a table of blank rows still blocks
            // the corrected column.
            int calibratedSpeedCount = NormalizeScanningOffsetCalibrationPoints(_appConfig.Machine.ScanningOffsetCalibrationPoints)
                .Count(point => point.SpeedMmMin > 0.000001);

            // The corrected column needs at least two real speeds. A table with one measured
            // speed, or none, rejects the settings only when the comparison is switched on.
            if (settings.ScanningOffsetIncludeCorrected && calibratedSpeedCount < 2)
            {
                return "La colonna CON PROFILO richiede almeno due velocità reali nella tabella. Prima genera il test SENZA OFFSET, misura, compila la tabella e poi attiva il confronto.";
            }

            return null;
        }

        /// <summary>
        /// Scanning offset shows at high engraving speeds, so the rows span the fast range: the
        /// fill-interval test speed of the machine type is the top row, a quarter of it the first.
        /// </summary>
        private void ApplyScanningOffsetTestDefaults(LaserTestSettings settings)
        {
            bool isCo2 = LaserSpeedUnits.IsCo2(_appConfig.Machine.LaserType);
            // With CO2 the rows span 3000 to 12000, and otherwise 1000 to 4000, since the minimum
            // is always a quarter of the maximum.
            settings.MaxSpeed = isCo2 ? 12000.0 : 4000.0;
            settings.MinSpeed = settings.MaxSpeed / 4.0;
            settings.ScanningOffsetSpeedSteps = 4;
            settings.ScanningOffsetPowerPercent = 15.0;
            settings.ScanningOffsetLineLengthMm = 50.0;
            settings.ScanningOffsetBlockHeightMm = 10.0;
            // A 0.5 mm interval inside a 10 mm block gives 20 scan lines per sample and passes the
            // interval check in validation.
            settings.ScanningOffsetLineIntervalMm = 0.5;
            settings.ScanningOffsetOverscanPercent = 5.0;
            settings.ScanningOffsetIncludeCorrected = true;
        }

        /// <summary>
        /// Clamps every value to the ranges of the fill-interval test, then swaps reversed speeds.
        /// Validation still rejects equal speeds and an interval not below the block height.
        /// </summary>
        private static void NormalizeScanningOffsetTestSettings(LaserTestSettings settings)
        {
            // All speeds are kept in 1..20000 before the swap, so the swap works on values that
            // are already in range.
            settings.MinSpeed = Math.Clamp(settings.MinSpeed, 1.0, 20000.0);
            settings.MaxSpeed = Math.Clamp(settings.MaxSpeed, 1.0, 20000.0);
            settings.ScanningOffsetSpeedSteps = Math.Clamp(settings.ScanningOffsetSpeedSteps, 2, 21);
            settings.ScanningOffsetPowerPercent = Math.Clamp(settings.ScanningOffsetPowerPercent, 0.1, 100.0);
            settings.ScanningOffsetLineLengthMm = Math.Clamp(settings.ScanningOffsetLineLengthMm, 5.0, 200.0);
            settings.ScanningOffsetBlockHeightMm = Math.Clamp(settings.ScanningOffsetBlockHeightMm, 2.0, 40.0);
            settings.ScanningOffsetLineIntervalMm = Math.Clamp(settings.ScanningOffsetLineIntervalMm, 0.05, 2.0);
            settings.ScanningOffsetOverscanPercent = Math.Clamp(settings.ScanningOffsetOverscanPercent, 0.0, 50.0);

            // Example: min 30000 and max 500 clamp to 20000 and 500 and then swap to 500..20000.
            // Equal values are left as they are and fail validation later.
            if (settings.MaxSpeed < settings.MinSpeed)
            {
                (settings.MinSpeed, settings.MaxSpeed) = (settings.MaxSpeed, settings.MinSpeed);
            }
        }

        /// <summary>
        /// Speed labels sit in a left column, the raw blocks next to them and the corrected blocks
        /// (when asked for) in a second column; a header row holds the column titles. With margin
        /// 3 and header 5 the first row starts at 8 mm, rows one block height plus 2 mm apart.
        /// </summary>
        private static ScanningOffsetTestLayout CalculateScanningOffsetTestLayout(LaserTestSettings settings)
        {
            const double margin = 3.0;
            const double labelWidth = 12.0;
            const double headerHeight = 5.0;
            const double columnGap = 4.0;
            const double rowGap = 2.0;
            // Math.Max guards against zero steps, so the height formula never uses a negative row
            // count.
            int rows = Math.Max(1, settings.ScanningOffsetSpeedSteps);
            // Example with the defaults: rawX = 3 + 12 + 4 = 19 and correctedX = 19 + 50 + 4 = 73.
            double rawX = margin + labelWidth + columnGap;
            double correctedX = rawX + settings.ScanningOffsetLineLengthMm + columnGap;
            // The width ends after the corrected column only when that column is drawn. Otherwise
            // the raw column is the last one.
            double lastColumnX = settings.ScanningOffsetIncludeCorrected ? correctedX : rawX;
            double firstRowY = margin + headerHeight;

            return new ScanningOffsetTestLayout
            {
                TotalWidth = lastColumnX + settings.ScanningOffsetLineLengthMm + margin,
                TotalHeight = firstRowY + rows * settings.ScanningOffsetBlockHeightMm + (rows - 1) * rowGap + margin,
                Margin = margin,
                LabelWidth = labelWidth,
                HeaderHeight = headerHeight,
                ColumnGap = columnGap,
                RowGap = rowGap,
                RawX = rawX,
                CorrectedX = correctedX,
                FirstRowY = firstRowY
            };
        }

        private string BuildScanningOffsetTestSummary(LaserTestSettings settings)
        {
            ScanningOffsetTestLayout layout = CalculateScanningOffsetTestLayout(settings);
            // Same measured-speed count as in validation, so the summary warns exactly when
            // validation would reject the corrected column.
            int calibratedSpeedCount = NormalizeScanningOffsetCalibrationPoints(_appConfig.Machine.ScanningOffsetCalibrationPoints)
                .Count(point => point.SpeedMmMin > 0.000001);

            // Three cases: raw only, comparison with a calibrated table, or comparison asked for
            // while the table has fewer than two measured speeds.
            string correctedText = settings.ScanningOffsetIncludeCorrected
                ? calibratedSpeedCount >= 2
                    ? $"confronto grezzo/corretto usando {calibratedSpeedCount} velocità misurate"
                    : "confronto richiesto, ma la tabella non è ancora calibrata"
                : "solo campioni grezzi";

            // The footprint shown is the layout's total size in mm, the same size that
            // BuildScanningOffsetTestItems places on the workspace.
            return
                $"Offset scansione · {settings.ScanningOffsetSpeedSteps} velocità {FormatSpeedForCurrentUnit(settings.MinSpeed)}-{FormatSpeedForCurrentUnit(settings.MaxSpeed)} · " +
                $"righe {Fmt(settings.ScanningOffsetLineIntervalMm)} mm · overscan {Fmt(settings.ScanningOffsetOverscanPercent)}% · " +
                $"{correctedText} · ingombro {Fmt(layout.TotalWidth)} × {Fmt(layout.TotalHeight)} mm.";
        }

        private void DrawScanningOffsetTestPreview(
            Canvas canvas,
            double x,
            double y,
            double width,
            double height,
            LaserTestSettings settings)
        {
            ScanningOffsetTestLayout layout = CalculateScanningOffsetTestLayout(settings);
            // X and Y have separate scales, so the whole pattern is stretched to fill the given
            // box rather than keeping its aspect ratio. The Math.Max keeps a very small layout
            // from dividing by a value below 1.
            double scaleX = width / Math.Max(1.0, layout.TotalWidth);
            double scaleY = height / Math.Max(1.0, layout.TotalHeight);

            double rawBlockX = x + layout.RawX * scaleX;
            double correctedBlockX = x + layout.CorrectedX * scaleX;
            double blockWidth = settings.ScanningOffsetLineLengthMm * scaleX;
            double blockHeight = settings.ScanningOffsetBlockHeightMm * scaleY;

            // Column titles sit a fixed 3 px below the top of the box instead of at the scaled
            // header height.
            AddPreviewText(canvas, "SENZA", rawBlockX, y + 3, 9, FontWeights.SemiBold);

            if (settings.ScanningOffsetIncludeCorrected)
            {
                AddPreviewText(canvas, "CON PROFILO", correctedBlockX, y + 3, 9, FontWeights.SemiBold);
            }

            for (int rowIndex = 0; rowIndex < settings.ScanningOffsetSpeedSteps; rowIndex++)
            {
                // Same row formula as the real items, in mm, scaled afterwards. With the defaults
                // row 1 starts at 8 + 1·12 = 20 mm.
                double rowY = y + (layout.FirstRowY + rowIndex * (settings.ScanningOffsetBlockHeightMm + layout.RowGap)) * scaleY;
                double speed = InterpolateLaserTest(settings.MinSpeed, settings.MaxSpeed, settings.ScanningOffsetSpeedSteps, rowIndex);
                double displaySpeed = LaserSpeedUnits.ToDisplayUnit(speed, CurrentSpeedUnitMode);

                AddPreviewText(
                    canvas,
                    Math.Round(displaySpeed).ToString(CultureInfo.InvariantCulture),
                    x + 3,
                    rowY + Math.Max(0, blockHeight / 2 - 6),
                    8,
                    FontWeights.Normal);

                DrawScanningOffsetPreviewBlock(canvas, rawBlockX, rowY, blockWidth, blockHeight, settings, _laserTestPreviewEngraveBrush);

                if (settings.ScanningOffsetIncludeCorrected)
                {
                    DrawScanningOffsetPreviewBlock(
                        canvas,
                        correctedBlockX,
                        rowY,
                        blockWidth,
                        blockHeight,
                        settings,
                        new SolidColorBrush(Color.FromRgb(112, 218, 151)));
                }
            }
        }

        private static void DrawScanningOffsetPreviewBlock(
            Canvas canvas,
            double x,
            double y,
            double width,
            double height,
            LaserTestSettings settings,
            Brush stroke)
        {
            // The real number of scan lines that fit in the block. Example: 10 mm / 0.5 mm = 20.
            int maxWorkingRows = (int)Math.Floor(settings.ScanningOffsetBlockHeightMm / settings.ScanningOffsetLineIntervalMm);
            // At least 2 lines, so top and bottom edges always show, and at most 24 so dense
            // settings stay readable. 20 lines stays 20, 100 lines becomes 24.
            int previewRows = Math.Clamp(maxWorkingRows, 2, 24);
            // Dividing by rows minus one puts the first line on the block's top edge and the last
            // on its bottom edge. Twenty rows over 40 px gives about 2.1 px spacing.
            double previewSpacing = height / Math.Max(1, previewRows - 1);

            for (int previewRow = 0; previewRow < previewRows; previewRow++)
            {
                double previewY = y + previewRow * previewSpacing;
                canvas.Children.Add(new Line
                {
                    X1 = x,
                    X2 = x + width,
                    Y1 = previewY,
                    Y2 = previewY,
                    Stroke = stroke,
                    StrokeThickness = 0.75
                });
            }
        }

        private LaserScanningOffsetTestLayerSet CreateScanningOffsetTestLayers(LaserTestSettings settings)
        {
            // Looks up a layer by name without regard to case, so running the test again reuses
            // the same layers instead of adding copies. The properties below are reset every time,
            // whether the layer was found or created.
            WorkspaceLayer GetOrCreate(string name, OperationKind operation, string color)
            {
                WorkspaceLayer? existing = _workspaceLayers.FirstOrDefault(layer =>
                    string.Equals(layer.Name, name, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    // A new layer gets a 32-digit hex GUID id and an order just past the current
                    // layers. NormalizeLayerOrders tidies the orders after all layers exist.
                    existing = new WorkspaceLayer
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Name = name,
                        Operation = operation,
                        Order = _workspaceLayers.Count
                    };
                    _workspaceLayers.Add(existing);
                }

                // Rewriting the name fixes its casing to the test's own spelling when a
                // differently cased layer matched.
                existing.Name = name;
                existing.Color = color;
                existing.IsVisible = true;
                existing.IsLocked = false;
                existing.IsOutputEnabled = true;
                existing.Operation = operation;
                existing.KerfOffset = 0;
                existing.Passes = 1;
                existing.EnableAirAssist = false;
                existing.LaserMode = NormalizeLayerLaserMode(_appConfig.Machine.DefaultLaserMode);
                return existing;
            }

            // Default layers are ensured first, so the test layers are appended after them.
            EnsureDefaultWorkspaceLayers();
            WorkspaceLayer rawLayer = GetOrCreate("Test offset - Senza compensazione", OperationKind.EngraveFill, "#FF5FBEFF");
            WorkspaceLayer? correctedLayer = settings.ScanningOffsetIncludeCorrected
                ? GetOrCreate("Test offset - Con compensazione", OperationKind.EngraveFill, "#FF70DA97")
                : null;
            WorkspaceLayer labelsLayer = GetOrCreate("Test offset - Etichette", OperationKind.Engrave, "#FFD8DEE9");

            // Null is filtered out when the corrected column is off. The trailing ! only silences
            // the nullable warning.
            foreach (WorkspaceLayer layer in new[] { rawLayer, correctedLayer }.Where(layer => layer != null)!)
            {
                layer.PowerPercent = settings.ScanningOffsetPowerPercent;
                // The layer speed is just a base value. Each block sets its own speed through
                // WorkSpeedOverride in BuildScanningOffsetTestItems.
                layer.WorkSpeed = settings.MinSpeed;
                layer.FillSpacing = settings.ScanningOffsetLineIntervalMm;
                layer.FillAngleDegrees = 0;
                layer.FillCrossHatch = false;
                layer.FillSmartTraversal = false;
                layer.FillOverscanEnabled = true;
                layer.FillOverscanPercent = settings.ScanningOffsetOverscanPercent;
                layer.FillOutlineEnabled = false;
                // Bidirectional fill is needed for the test, because the offset shows up as a
                // shift between forward and backward lines. Overscan lets the head reach speed
                // before each line starts.
                layer.ScanDirectionMode = ScanDirectionBidirectional;
            }

            // The only setting that differs between the two fill layers is the offset mode. Any
            // difference seen in the burned blocks therefore comes from the compensation.
            rawLayer.ScanningOffsetMode = ScanningOffsetDisabled;

            if (correctedLayer != null)
            {
                correctedLayer.ScanningOffsetMode = ScanningOffsetEnabled;
            }

            // Labels use at most 15% power, and at least 1%, even when the samples run hotter.
            // They scan one way so the text is not affected by the offset being measured.
            labelsLayer.PowerPercent = Math.Clamp(settings.ScanningOffsetPowerPercent, 1.0, 15.0);
            labelsLayer.WorkSpeed = settings.MinSpeed;
            labelsLayer.ScanDirectionMode = ScanDirectionUnidirectional;
            labelsLayer.ScanningOffsetMode = ScanningOffsetDisabled;

            NormalizeLayerOrders();
            return new LaserScanningOffsetTestLayerSet
            {
                RawLayerId = rawLayer.Id,
                CorrectedLayerId = correctedLayer?.Id ?? string.Empty,
                LabelLayerId = labelsLayer.Id
            };
        }

        private List<WorkspaceItem> BuildScanningOffsetTestItems(
            LaserTestSettings settings,
            LaserScanningOffsetTestLayerSet layers)
        {
            var items = new List<WorkspaceItem>();
            ScanningOffsetTestLayout layout = CalculateScanningOffsetTestLayout(settings);
            // Text height in mm, shared by the column headers and the speed labels.
            double labelHeight = 3.2;

            // The header text starts at the top margin above the raw column. Its 3.2 mm height
            // fits inside the 5 mm header band before the first row.
            AddPowerSpeedSingleLineTextItems(
                items,
                layout.RawX,
                layout.Margin,
                "SENZA OFFSET",
                labelHeight,
                OperationKind.Engrave,
                settings.MinSpeed,
                Math.Clamp(settings.ScanningOffsetPowerPercent, 1.0, 15.0),
                "Etichetta test offset",
                layers.LabelLayerId);

            if (settings.ScanningOffsetIncludeCorrected)
            {
                AddPowerSpeedSingleLineTextItems(
                    items,
                    layout.CorrectedX,
                    layout.Margin,
                    "CON OFFSET",
                    labelHeight,
                    OperationKind.Engrave,
                    settings.MinSpeed,
                    Math.Clamp(settings.ScanningOffsetPowerPercent, 1.0, 15.0),
                    "Etichetta test offset",
                    layers.LabelLayerId);
            }

            for (int rowIndex = 0; rowIndex < settings.ScanningOffsetSpeedSteps; rowIndex++)
            {
                double speed = InterpolateLaserTest(settings.MinSpeed, settings.MaxSpeed, settings.ScanningOffsetSpeedSteps, rowIndex);
                double displaySpeed = LaserSpeedUnits.ToDisplayUnit(speed, CurrentSpeedUnitMode);
                // Below 100 display units one optional decimal is kept, otherwise the value is
                // rounded to a whole number. Example: 3000 becomes "V3000", 12.34 becomes "V12.3".
                string speedLabel = "V" + displaySpeed.ToString(displaySpeed < 100 ? "0.#" : "0", CultureInfo.InvariantCulture);
                // Same row position as the preview, so row 0 starts at 8 mm and each later row 12
                // mm lower with the defaults.
                double rowY = layout.FirstRowY + rowIndex * (settings.ScanningOffsetBlockHeightMm + layout.RowGap);

                AddPowerSpeedSingleLineTextItems(
                    items,
                    layout.Margin,
                    rowY + Math.Max(0, (settings.ScanningOffsetBlockHeightMm - labelHeight) / 2.0),
                    speedLabel,
                    labelHeight,
                    OperationKind.Engrave,
                    settings.MinSpeed,
                    Math.Clamp(settings.ScanningOffsetPowerPercent, 1.0, 15.0),
                    "Velocità test offset",
                    layers.LabelLayerId);

                WorkspaceItem rawItem = WorkspaceItem.CreateRectangle(
                    layout.RawX,
                    rowY,
                    settings.ScanningOffsetLineLengthMm,
                    settings.ScanningOffsetBlockHeightMm);

                // The speed label in the name pairs each raw block with its corrected block in the
                // same row.
                rawItem.Name = "Offset grezzo " + speedLabel;
                rawItem.Operation = OperationKind.EngraveFill;
                rawItem.LayerId = layers.RawLayerId;
                // The real test speed comes from this per-item override. Every row gets its
                // interpolated speed while all items share one layer.
                rawItem.WorkSpeedOverride = speed;
                rawItem.PowerPercentOverride = settings.ScanningOffsetPowerPercent;
                rawItem.StrokeThickness = 0.25;
                items.Add(rawItem);

                if (settings.ScanningOffsetIncludeCorrected)
                {
                    WorkspaceItem correctedItem = WorkspaceItem.CreateRectangle(
                        layout.CorrectedX,
                        rowY,
                        settings.ScanningOffsetLineLengthMm,
                        settings.ScanningOffsetBlockHeightMm);

                    correctedItem.Name = "Offset corretto " + speedLabel;
                    correctedItem.Operation = OperationKind.EngraveFill;
                    correctedItem.LayerId = layers.CorrectedLayerId;
                    correctedItem.WorkSpeedOverride = speed;
                    correctedItem.PowerPercentOverride = settings.ScanningOffsetPowerPercent;
                    correctedItem.StrokeThickness = 0.25;
                    items.Add(correctedItem);
                }
            }

            return items;
        }

        private void UpdateScissorTrimHover(Point canvasPoint, Point viewportPoint)
        {
            // Leaving the scissor tool, or having no canvas, clears both the overlay and the
            // throttle state.
            if (_currentTool != WorkspaceTool.Scissor || WorkspaceCanvas == null)
            {
                ClearScissorTrimPreview();
                return;
            }

            // Limita i ricalcoli della preview quando il puntatore si è mosso pochissimo.
            DateTime now = DateTime.UtcNow;
            // A hover is skipped only when both hold: the pointer moved less than 0.35 viewport
            // units and less than 25 ms have passed. The NaN point set by ClearScissorTrimPreview
            // fails IsFinitePoint, so the first hover after a reset always recomputes.
            if (IsFinitePoint(_lastScissorTrimPreviewViewportPoint)
                && (viewportPoint - _lastScissorTrimPreviewViewportPoint).Length < 0.35
                && (now - _lastScissorTrimPreviewUtc).TotalMilliseconds < 25)
            {
                return;
            }

            _lastScissorTrimPreviewViewportPoint = viewportPoint;
            _lastScissorTrimPreviewUtc = now;

            if (!TryResolveScissorTrim(canvasPoint, viewportPoint, out ScissorTrimResolution? resolution, out string resolveMessage) || resolution == null)
            {
                _scissorTrimPreviewResolution = null;
                ClearScissorTrimPreviewVisuals();
                // The cross cursor means a click will do nothing. The hint shows the reason given
                // by the resolver.
                Mouse.OverrideCursor = Cursors.Cross;
                if (HintTextBlock != null)
                {
                    HintTextBlock.Text = resolveMessage;
                }
                return;
            }

            _scissorTrimPreviewResolution = resolution;
            ShowScissorTrimPreview(resolution.PreviewPaths);
            // The hand cursor means a click will trim or delete.
            Mouse.OverrideCursor = Cursors.Hand;
            if (HintTextBlock != null)
            {
                // The hint says whether the click deletes the whole object or only the red
                // stretch, and lists the Ctrl and Shift modifiers used in
                // TryApplyTrimScissorAtCanvasPoint.
                string hintAction = resolution.RemoveWholeItem
                    ? "nessuna intersezione: il click elimina l'intero oggetto"
                    : "il tratto rosso verrà rimosso fino alle intersezioni";
                HintTextBlock.Text = Loc.F(
                    "Dynamic.148",
                    $"Forbici: {hintAction} | Ctrl = non unire automaticamente | Shift = conserva il tratto rimosso");
            }
        }

        private void ClearScissorTrimPreview()
        {
            _scissorTrimPreviewResolution = null;
            // Resetting the point to NaN and the time to MinValue makes the next hover skip the
            // throttle.
            _lastScissorTrimPreviewViewportPoint = new Point(double.NaN, double.NaN);
            _lastScissorTrimPreviewUtc = DateTime.MinValue;
            ClearScissorTrimPreviewVisuals();
        }

        private void ClearScissorTrimPreviewVisuals()
        {
            // The list is cleared even without a canvas, so stale polylines are never removed
            // again later.
            if (WorkspaceCanvas != null)
            {
                foreach (Polyline visual in _scissorTrimPreviewVisuals)
                {
                    WorkspaceCanvas.Children.Remove(visual);
                }
            }

            _scissorTrimPreviewVisuals.Clear();
        }

        private void ShowScissorTrimPreview(IReadOnlyList<List<Point>> paths)
        {
            // Old overlays are removed first, so each hover shows only the current paths.
            ClearScissorTrimPreviewVisuals();
            if (WorkspaceCanvas == null || paths.Count == 0)
            {
                return;
            }

            // The canvas scale from its RenderTransform. A near-zero value falls back to 1 so the
            // thickness division stays finite.
            double zoom = Math.Abs(WorkspaceCanvas.RenderTransform.Value.M11);
            if (zoom < 0.0001)
            {
                zoom = 1.0;
            }

            // Rosso puro e leggermente più spesso della linea originale:
            // deve risultare immediato dove termina il vettore perso.
            double visualThickness = 3.2 / zoom;
            var previewBrush = new SolidColorBrush(Color.FromRgb(255, 66, 72));
            // One frozen brush is shared by all overlay polylines.
            if (previewBrush.CanFreeze)
            {
                previewBrush.Freeze();
            }

            foreach (List<Point> path in paths)
            {
                // A polyline needs two points to show a segment, so shorter paths are skipped.
                if (path.Count < 2)
                {
                    continue;
                }

                // IsHitTestVisible is off so the overlay does not take the mouse hits meant for
                // the vector beneath it.
                var visual = new Polyline
                {
                    Stroke = previewBrush,
                    StrokeThickness = visualThickness,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    IsHitTestVisible = false,
                    Opacity = 0.96,
                    SnapsToDevicePixels = false
                };

                foreach (Point point in path)
                {
                    visual.Points.Add(point);
                }

                // A very high Z index keeps the overlay above the workspace items.
                Panel.SetZIndex(visual, int.MaxValue - 16);
                WorkspaceCanvas.Children.Add(visual);
                _scissorTrimPreviewVisuals.Add(visual);
            }
        }

        /// <summary>
        /// Rifila il vettore sotto il puntatore fino alle intersezioni, oppure elimina l'intero
        /// oggetto se non ci sono intersezioni. Shift conserva il tratto rimosso sul layer attivo,
        /// Ctrl disattiva l'unione automatica dei tratti risultanti.
        /// </summary>
        private bool TryApplyTrimScissorAtCanvasPoint(Point canvasPoint, Point viewportPoint, out string message)
        {
            message = "Forbici: passa il mouse sopra il tratto da rifilare.";

            // The trim is resolved again at click time rather than reusing the hover result. The
            // modifiers below are also read at click time.
            if (!TryResolveScissorTrim(canvasPoint, viewportPoint, out ScissorTrimResolution? resolution, out string resolveMessage) || resolution == null)
            {
                message = resolveMessage;
                return false;
            }

            WorkspaceItem source = resolution.Item;
            // The hovered item may have been removed or replaced since the hover. Its preview is
            // then dropped and nothing changes.
            if (!_workspaceItems.Contains(source))
            {
                message = "Forbici: l'oggetto è cambiato. Ripassa il puntatore sul tratto e riprova.";
                ClearScissorTrimPreview();
                return false;
            }

            // Locked and grouped objects are checked again right before any edit.
            if (IsItemLocked(source))
            {
                message = "Forbici: oggetto bloccato. Sbloccalo prima di rifilarlo.";
                return false;
            }

            if (IsScissorTrimGrouped(source))
            {
                message = "Forbici: gli oggetti raggruppati vanno prima separati.";
                return false;
            }

            bool keepRemoved = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            bool autoJoin = !Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            string originalLayerId = source.LayerId;

            // The state is saved before any edit, so one undo brings back the original object.
            SaveStateForUndo("TryApplyTrimScissorAtCanvasPoint");

            // Paths are rebuilt and normalized the same way as in TryFindScissorTrimTarget.
            // resolution.PathIndex therefore points to the same path here, because both count
            // every path, including ones too short to hit.
            List<List<Point>> sourcePaths = BuildToolPaths(source)
                .Select(path => NormalizeScissorTrimPath(path, IsPathEffectivelyClosed(source, path)))
                .ToList();

            var resultItems = new List<WorkspaceItem>();
            var keptRemovedItems = new List<WorkspaceItem>();

            if (resolution.RemoveWholeItem)
            {
                if (keepRemoved)
                {
                    // With Shift every path of the deleted object survives as its own polyline on
                    // the selected layer. Clearing the group id keeps these out of the source's
                    // group.
                    foreach (List<Point> path in sourcePaths)
                    {
                        bool closed = IsClosedScissorTrimPath(path);
                        WorkspaceItem keptItem = CreateScissorPolylineFromPath(source, PrepareScissorTrimPathForItem(path, closed), closed, "tratto conservato");
                        ApplySelectedLayerToNewItem(keptItem);
                        keptItem.ObjectGroupId = null;
                        keptRemovedItems.Add(keptItem);
                    }
                }

                RemoveWorkspaceItem(source, false);
            }
            else
            {
                for (int pathIndex = 0; pathIndex < sourcePaths.Count; pathIndex++)
                {
                    // Paths other than the hovered one are kept unchanged as separate polylines.
                    // Splitting the object is needed because the trimmed path can no longer share
                    // one item with them.
                    if (pathIndex != resolution.PathIndex)
                    {
                        List<Point> path = sourcePaths[pathIndex];
                        bool closed = IsClosedScissorTrimPath(path);
                        WorkspaceItem pathItem = CreateScissorPolylineFromPath(source, PrepareScissorTrimPathForItem(path, closed), closed, "percorso");
                        pathItem.ObjectGroupId = null;
                        resultItems.Add(pathItem);
                        continue;
                    }

                    foreach (List<Point> keptPath in resolution.KeptPaths)
                    {
                        // Pieces shorter than 0.05 are dropped rather than becoming almost
                        // invisible items.
                        if (GetPathLength(keptPath) < 0.05)
                        {
                            continue;
                        }

                        // Trimmed pieces are created open, even when they came from a closed path.
                        WorkspaceItem trimmedItem = CreateScissorPolylineFromPath(source, keptPath, false, "rifilato");
                        trimmedItem.ObjectGroupId = null;
                        resultItems.Add(trimmedItem);
                    }
                }

                // The removed stretch is kept only with Shift and only if it has at least two
                // points. It goes to the selected layer, not the source's layer.
                if (keepRemoved && resolution.RemovedPath.Count >= 2)
                {
                    WorkspaceItem removedItem = CreateScissorPolylineFromPath(source, resolution.RemovedPath, false, "tratto conservato");
                    ApplySelectedLayerToNewItem(removedItem);
                    removedItem.ObjectGroupId = null;
                    keptRemovedItems.Add(removedItem);
                }

                RemoveWorkspaceItem(source, false);
            }

            // Result items are added before auto-join. The join looks for them in the workspace
            // and may remove some, which is why selection checks membership afterwards.
            foreach (WorkspaceItem item in resultItems)
            {
                AddWorkspaceItem(item, false, true);
            }

            int joinCount = 0;
            WorkspaceItem? itemToSelect = resultItems.FirstOrDefault();
            if (autoJoin && resultItems.Count > 0)
            {
                // Ctrl turns joining off. Selection prefers the joined item, then the first result
                // still in the workspace.
                joinCount = TryAutoJoinScissorTrimResults(resultItems, out WorkspaceItem? joinedItem);
                itemToSelect = joinedItem ?? resultItems.FirstOrDefault(item => _workspaceItems.Contains(item));
            }

            // Kept removed stretches are added after the join, so they are never merged back into
            // the trimmed result.
            foreach (WorkspaceItem item in keptRemovedItems)
            {
                AddWorkspaceItem(item, false, true);
            }

            if (itemToSelect != null && _workspaceItems.Contains(itemToSelect))
            {
                SelectItem(itemToSelect);
            }
            else
            {
                SelectItem(null);
            }

            ClearScissorTrimPreview();
            ForceScissorSelectionVisualRefresh();
            UpdateInspector();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();

            // The note differs when the active layer is the original one, since the kept stretch
            // then sits on the same layer as the result.
            string keptText = keepRemoved
                ? string.Equals(originalLayerId, _selectedLayerId, StringComparison.Ordinal)
                    ? " Tratto conservato sul layer attivo (che coincide con quello originale)."
                    : " Tratto rimosso conservato sul layer attivo."
                : string.Empty;
            // The join text reports the join count, says nothing when joining ran with no joins,
            // or says Ctrl turned joining off.
            string joinText = autoJoin && joinCount > 0
                ? $" Unioni automatiche eseguite: {joinCount}."
                : autoJoin
                    ? string.Empty
                    : " Unione automatica disattivata con Ctrl.";

            message = resolution.RemoveWholeItem
                ? "Forbici: oggetto senza intersezioni eliminato." + keptText + joinText
                : "Forbici: tratto rifilato fino alle intersezioni." + keptText + joinText;
            return true;
        }

        private bool TryResolveScissorTrim(
            Point canvasPoint,
            Point viewportPoint,
            out ScissorTrimResolution? resolution,
            out string message)
        {
            resolution = null;
            message = "Forbici: passa il mouse sopra un vettore. Il tratto che verrà eliminato diventa rosso.";

            if (!TryFindScissorTrimTarget(canvasPoint, viewportPoint, out ScissorTrimPathRef? target, out double hoverDistance, out string findMessage) || target == null)
            {
                message = findMessage;
                return false;
            }

            // Intersections are found along the hovered path only. Their count decides between
            // trimming a stretch and removing the whole object.
            List<ScissorTrimIntersection> intersections = FindScissorTrimIntersections(target);
            double pathLength = GetPathLength(target.Points);
            // Paths no longer than 0.05 are rejected before any interval is built.
            if (pathLength <= 0.05)
            {
                message = "Forbici: il percorso è troppo corto per essere rifilato.";
                return false;
            }

            // An open path needs one intersection to cut off an end. A closed loop needs two,
            // because a single cut only opens the loop without separating a piece. Below that the
            // whole object is removed.
            if (intersections.Count == 0 || (target.Closed && intersections.Count < 2))
            {
                // The preview for whole removal covers every path of the object, not just the
                // hovered one, since all of them go away.
                List<List<Point>> wholePaths = BuildToolPaths(target.Item)
                    .Select(path => NormalizeScissorTrimPath(path, IsPathEffectivelyClosed(target.Item, path)))
                    .Where(path => path.Count >= 2)
                    .ToList();

                resolution = new ScissorTrimResolution
                {
                    Item = target.Item,
                    PathIndex = target.PathIndex,
                    SourcePath = target.Points,
                    SourceClosed = target.Closed,
                    PreviewPaths = wholePaths,
                    KeptPaths = new List<List<Point>>(),
                    RemovedPath = target.Points.ToList(),
                    RemoveWholeItem = true,
                    HoverDistanceAlongPath = hoverDistance,
                    TrimStartDistance = 0,
                    TrimEndDistance = pathLength
                };
                message = "Forbici: nessuna intersezione trovata. Il click elimina l'intero oggetto.";
                return true;
            }

            // The start and end distances along the path bound the stretch around the hover
            // position between its nearest intersections. When they cannot be set, no trim is
            // offered.
            if (!TryBuildScissorTrimInterval(target.Points, target.Closed, hoverDistance, intersections, out double startDistance, out double endDistance))
            {
                message = "Forbici: non riesco a determinare il tratto tra le intersezioni. Sposta leggermente il puntatore.";
                return false;
            }

            // The red preview and the removed stretch are the same list, extracted between the two
            // distances. For closed paths the range can wrap past the path's start.
            List<Point> trimmedPath = ExtractScissorTrimRange(target.Points, startDistance, endDistance, target.Closed);
            if (trimmedPath.Count < 2 || GetPathLength(trimmedPath) < 0.05)
            {
                message = "Forbici: tratto troppo piccolo. Sposta leggermente il puntatore.";
                return false;
            }

            // Kept pieces are the parts of the path outside the removed range. Pieces with fewer
            // than two points or shorter than 0.05 are dropped here so the apply step gets only
            // usable pieces.
            List<List<Point>> keptPaths = BuildScissorTrimKeptPaths(target.Points, target.Closed, startDistance, endDistance)
                .Where(path => path.Count >= 2 && GetPathLength(path) >= 0.05)
                .ToList();

            resolution = new ScissorTrimResolution
            {
                Item = target.Item,
                PathIndex = target.PathIndex,
                SourcePath = target.Points,
                SourceClosed = target.Closed,
                PreviewPaths = new List<List<Point>> { trimmedPath },
                KeptPaths = keptPaths,
                RemovedPath = trimmedPath,
                RemoveWholeItem = false,
                HoverDistanceAlongPath = hoverDistance,
                TrimStartDistance = startDistance,
                TrimEndDistance = endDistance
            };
            return true;
        }

        private bool TryFindScissorTrimTarget(
            Point canvasPoint,
            Point viewportPoint,
            out ScissorTrimPathRef? target,
            out double hoverDistance,
            out string message)
        {
            target = null;
            hoverDistance = 0;
            message = "Forbici: nessun vettore valido sotto il puntatore.";

            // The item under the pointer is tried first. All other visible items follow in reverse
            // list order.
            WorkspaceItem? directItem = GetItemAtViewportPoint(viewportPoint, false);
            List<WorkspaceItem> candidates = new List<WorkspaceItem>();
            if (directItem != null)
            {
                candidates.Add(directItem);
            }

            candidates.AddRange(_workspaceItems
                .Where(item => !ReferenceEquals(item, directItem) && IsItemVisible(item))
                .Reverse());

            double zoom = Math.Abs(WorkspaceCanvas?.RenderTransform.Value.M11 ?? 1.0);
            if (zoom < 0.0001)
            {
                zoom = 1.0;
            }

            // La soglia dipende dallo zoom: restituisce sempre circa
            // ScissorTrimHitViewportPixels pixel schermo. Il minimo
            // evita hit impossibili anche quando l'operatore zooma al massimo.
            double maxHitDistance = Math.Max(0.08, ScissorTrimHitViewportPixels / zoom);
            double bestDistance = double.MaxValue;
            // These flags only choose the failure message. Grouped and locked items are never
            // chosen as targets.
            bool foundGroupedCandidate = false;
            bool foundLockedCandidate = false;

            foreach (WorkspaceItem item in candidates)
            {
                // Items the scissor cannot handle, or hidden ones, are ignored even as reasons for
                // a message.
                if (!IsScissorTrimSupportedItem(item) || !IsItemVisible(item))
                {
                    continue;
                }

                if (IsScissorTrimGrouped(item))
                {
                    // Come in CorelDRAW: quando l'oggetto appartiene a un gruppo,
                    // la forbice NON lo rifila automaticamente. Prima bisogna fare
                    // "Dissocia gruppo" e poi lavorare sul singolo vettore.
                    if (DistanceToScissorTrimItem(canvasPoint, item) <= maxHitDistance)
                    {
                        foundGroupedCandidate = true;
                    }
                    continue;
                }

                if (IsItemLocked(item))
                {
                    // Oggetto bloccato: non viene modificato dalla forbice.
                    if (DistanceToScissorTrimItem(canvasPoint, item) <= maxHitDistance)
                    {
                        foundLockedCandidate = true;
                    }
                    continue;
                }

                List<List<Point>> paths = BuildToolPaths(item);
                for (int pathIndex = 0; pathIndex < paths.Count; pathIndex++)
                {
                    List<Point> path = paths[pathIndex];
                    // Each path is normalized with its own closed flag, and the same normalized
                    // points are stored in the target for later trimming.
                    bool closed = IsPathEffectivelyClosed(item, path);
                    List<Point> normalized = NormalizeScissorTrimPath(path, closed);
                    if (normalized.Count < 2)
                    {
                        continue;
                    }

                    if (TryProjectPointAlongScissorTrimPath(
                        canvasPoint,
                        normalized,
                        out double pointDistance,
                        out double pathDistance))
                    {
                        // Only a strictly closer hit replaces the best one, so on equal distances
                        // the earlier candidate wins.
                        if (pointDistance <= maxHitDistance && pointDistance < bestDistance)
                        {
                            bestDistance = pointDistance;
                            hoverDistance = pathDistance;
                            target = new ScissorTrimPathRef
                            {
                                Item = item,
                                PathIndex = pathIndex,
                                Points = normalized,
                                Closed = closed
                            };
                        }
                    }
                }

                // A hit on the item under the pointer ends the search at once, even if another
                // item's path is closer. Otherwise every candidate is scanned for the nearest
                // path.
                if (target != null && ReferenceEquals(item, directItem))
                {
                    break;
                }
            }

            if (target != null)
            {
                return true;
            }

            // When nothing can be trimmed, a nearby grouped object is reported before a nearby
            // locked one. Without either, the default message stays.
            if (foundGroupedCandidate)
            {
                message = "Forbici: questo oggetto è raggruppato. Separalo prima di rifilarlo.";
            }
            else if (foundLockedCandidate)
            {
                message = "Forbici: questo oggetto è bloccato. Sbloccalo prima di rifilarlo.";
            }

            return false;
        }
    }
}
