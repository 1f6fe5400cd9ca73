/*
 * Holds the event handlers and helpers behind several main-window dialogs: G-code settings, the
 * gear and comic-cloud generators, a responsive dialog layout, the GRBL console window and the
 * image panel preview. The two generator contexts share one flow. Every field edit re-reads all
 * text boxes through a validator, draws the outlines with DrawGeneratorItemsPreview and reports
 * the footprint against the machine area. Generate validates again, lets the owner place the
 * items, takes an undo snapshot and only then adds them. Each context keeps references to its
 * controls and to the owning MainWindow, and closes its dialog by setting DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Shapes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using MessageBox = global::Mitania.Localization.LocalizedMessageBox;

namespace Mitania;

public partial class MainWindow : Window
{
    private sealed partial class ProfessionalGCodeSettingsDialogState
    {
        /// <summary>
        /// Writes a 25-value snapshot back into the owner's _uiPreferences, one tuple item per
        /// setting. The tuple is positional, so callers must fill it in exactly this order, with
        /// Item1 the coordinate decimals and Item25 the recovery journal interval. Two swapped
        /// items of the same type, such as two doubles, would still compile and silently restore
        /// the wrong setting.
        /// </summary>
        internal void RestorePreviousSettings((int, double, double, double, bool, bool, bool, GCodeLaserTravelStrategy, GCodeMultiPassStrategy, double, bool, bool, GCodeArcFitMode, double, double, double, GrblStreamingMode, GrblRxBufferSizeMode, int, int, int, bool, bool, bool, int) previous)
        {
            owner._uiPreferences.GCodeCoordinateDecimals = previous.Item1;
            owner._uiPreferences.GCodeCutSimplificationToleranceMm = previous.Item2;
            owner._uiPreferences.GCodeEngraveSimplificationToleranceMm = previous.Item3;
            owner._uiPreferences.GCodeDuplicatePointToleranceMm = previous.Item4;
            owner._uiPreferences.GCodeAdaptiveHighSpeedOptimization = previous.Item5;
            owner._uiPreferences.GCodeOptimizeTravelOrder = previous.Item6;
            owner._uiPreferences.GCodeCutInternalsFirst = previous.Item7;
            owner._uiPreferences.GCodeLaserTravelMode = previous.Item8;
            owner._uiPreferences.GCodeMultiPassMode = previous.Item9;
            owner._uiPreferences.GCodePathStartDwellMilliseconds = previous.Item10;
            owner._uiPreferences.GCodeIncludeProfessionalHeader = previous.Item11;
            owner._uiPreferences.GCodeIncludeDetailedComments = previous.Item12;
            owner._uiPreferences.GCodeArcFitMode = previous.Item13;
            owner._uiPreferences.GCodeArcFitToleranceMm = previous.Item14;
            owner._uiPreferences.GCodeArcMinimumRadiusMm = previous.Item15;
            owner._uiPreferences.GCodeArcMinimumSweepDegrees = previous.Item16;
            owner._uiPreferences.GCodeStreamingMode = previous.Item17;
            owner._uiPreferences.GCodeRxBufferSizeMode = previous.Item18;
            owner._uiPreferences.GCodeManualRxBufferBytes = previous.Item19;
            owner._uiPreferences.GCodeRxSafetyMarginBytes = previous.Item20;
            owner._uiPreferences.GCodeMaximumInFlightLines = previous.Item21;
            owner._uiPreferences.GCodeDetailedBufferLog = previous.Item22;
            owner._uiPreferences.LaserJobJournalEnabled = previous.Item23;
            owner._uiPreferences.LaserInterruptedRecoveryEnabled = previous.Item24;
            owner._uiPreferences.LaserRecoveryJournalUpdateEveryLines = previous.Item25;
        }

        /// <summary>
        /// Changes only the precision group: the decimals combo index and the cut, engrave and
        /// duplicate-point tolerance boxes. Every other control keeps its current value. The values
        /// are written as text into the boxes, just like typed input.
        /// </summary>
        internal void ApplyPrecisionPreset_Click(object sender, RoutedEventArgs e)
        {
            decimalsCombo.SelectedIndex = 3;
            cutToleranceBox.Text = Loc.T("0.005");
            engraveToleranceBox.Text = Loc.T("0.01");
            duplicateToleranceBox.Text = Loc.T("0.001");
        }

        /// <summary>
        /// Writes the same four values that ResetDefaults_Click writes for the precision group.
        /// </summary>
        internal void ApplyBalancedPreset_Click(object sender, RoutedEventArgs e)
        {
            decimalsCombo.SelectedIndex = 2;
            cutToleranceBox.Text = Loc.T("0.02");
            engraveToleranceBox.Text = Loc.T("0.015");
            duplicateToleranceBox.Text = Loc.T("0.005");
        }

        /// <summary>
        /// Uses decimals index 1 and wider cut (0.05) and duplicate (0.01) tolerances. The engrave
        /// tolerance stays at the balanced 0.015.
        /// </summary>
        internal void ApplyFastPreset_Click(object sender, RoutedEventArgs e)
        {
            decimalsCombo.SelectedIndex = 1;
            cutToleranceBox.Text = Loc.T("0.05");
            engraveToleranceBox.Text = Loc.T("0.015");
            duplicateToleranceBox.Text = Loc.T("0.01");
        }

        /// <summary>
        /// Resets every control in the dialog, not only the precision group. The method changes
        /// controls only. _uiPreferences is left untouched until a save handler runs
        /// TryApplyAndSave.
        /// </summary>
        internal void ResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            decimalsCombo.SelectedIndex = 2;
            cutToleranceBox.Text = Loc.T("0.02");
            engraveToleranceBox.Text = Loc.T("0.015");
            duplicateToleranceBox.Text = Loc.T("0.005");
            adaptiveHighSpeedCheck.IsChecked = true;
            optimizeTravelCheck.IsChecked = true;
            internalsFirstCheck.IsChecked = true;
            travelStrategyCombo.SelectedIndex = 0;
            multiPassCombo.SelectedIndex = 0;
            dwellBox.Text = Loc.T("0");
            includeHeaderCheck.IsChecked = true;
            includeCommentsCheck.IsChecked = true;
            arcModeCombo.SelectedIndex = 1;
            arcToleranceBox.Text = Loc.T("0.02");
            arcMinimumRadiusBox.Text = Loc.T("0.5");
            arcMinimumSweepBox.Text = Loc.T("10");
            streamingModeCombo.SelectedIndex = 1;
            bufferSizeModeCombo.SelectedIndex = 0;
            manualBufferBytesBox.Text = Loc.T("128");
            safetyMarginBytesBox.Text = Loc.T("8");
            maximumInFlightLinesBox.Text = Loc.T("24");
            detailedBufferLogCheck.IsChecked = false;
            jobJournalCheck.IsChecked = true;
            interruptedRecoveryCheck.IsChecked = false;
            recoveryUpdateLinesBox.Text = Loc.T("25");
            // UpdateDependentControls runs after every control holds its default, so it sees the complete reset state.
            UpdateDependentControls();
        }

        /// <summary>
        /// In WPF, setting DialogResult to false closes the modal dialog and makes ShowDialog
        /// return false.
        /// </summary>
        internal void Cancel_Click(object sender, RoutedEventArgs e)
        {
            dialog.DialogResult = false;
        }

        internal void Save_Click(object sender, RoutedEventArgs e)
        {
            // When TryApplyAndSave(true) returns false the dialog stays open, so the user can correct the
            // values.
            if (TryApplyAndSave(true))
            {
                // Setting DialogResult to true closes the modal dialog, so this line runs only for
                // values that were accepted.
                dialog.DialogResult = true;
            }
        }

        /// <summary>
        /// Runs the same validation as Save_Click. It then closes this dialog and chains into the
        /// custom G-code settings dialog.
        /// </summary>
        internal void SaveAndOpenCustomSettings_Click(object sender, RoutedEventArgs e)
        {
            if (!TryApplyAndSave(true))
            {
                return;
            }

            // When TryApplyAndSave fails, the method returns before this point, so the dialog stays open and
            // the custom settings dialog is never queued.
            dialog.DialogResult = true;
            // Il dialogo personalizzato si apre solo dopo la chiusura di questo.
            owner.Dispatcher.BeginInvoke(new Action(OpenCustomGCodeSettings));
        }

        /// <summary>
        /// Reuses the main window's click handler for the custom settings command. It passes the
        /// owner as sender and a new RoutedEventArgs, so the dialog opens exactly as if that
        /// command had been clicked.
        /// </summary>
        internal void OpenCustomGCodeSettings()
        {
            owner.OpenCustomGCodeSettings_Click(owner, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Fits the generated outlines into the canvas at one scale: polylines through their absolute
    /// points, every other shape as its box or ellipse. Engraved items are blue, the rest red.
    /// </summary>
    private static void DrawGeneratorItemsPreview(Canvas canvas, IReadOnlyList<WorkspaceItem> items, string emptyMessage)
    {
        // Collects drawable shapes before any drawing. A polyline with fewer than two absolute
        // points is skipped, and so is any other item with zero or negative width or height. A
        // degenerate item therefore never enters the bounds union or the scale.
        var shapes = new List<(WorkspaceItem Item, List<Point>? Points, Rect Bounds)>();
        foreach (var item in items)
        {
            if (item.Kind == WorkspaceItemKind.Polyline)
            {
                var points = GetAbsolutePolylinePoints(item);
                if (points.Count >= 2)
                    shapes.Add((item, points, GetBoundsFromPoints(points)));
            }
            else if (item.Width > 0 && item.Height > 0)
            {
                shapes.Add((item, null, new Rect(item.X, item.Y, item.Width, item.Height)));
            }
        }

        // With nothing to draw, the empty message goes to DrawFrameGeneratorPreviewError, and the
        // method returns before this method clears or draws anything.
        if (shapes.Count == 0)
        {
            DrawFrameGeneratorPreviewError(canvas, emptyMessage);
            return;
        }

        canvas.Children.Clear();
        // The union starts from the first shape's own bounds, so the combined box covers only real
        // shapes. Rect is a struct, and Union grows this local copy in place.
        var all = shapes[0].Bounds;
        foreach (var shape in shapes)
            all.Union(shape.Bounds);
        // An ActualWidth or ActualHeight of 20 or less, such as 0 before the canvas has been laid
        // out, falls back to 440 × 320. This keeps the scale finite and positive.
        double canvasWidth = canvas.ActualWidth > 20 ? canvas.ActualWidth : 440;
        double canvasHeight = canvas.ActualHeight > 20 ? canvas.ActualHeight : 320;
        const double margin = 20;
        // One uniform scale fits both axes inside a 20-unit margin. Example: a 440 × 320 canvas
        // and 100 × 50 mm bounds give min(400/100, 280/50) = min(4, 5.6) = 4. Bounds narrower than
        // 1 are treated as 1, and the result never drops below 0.01.
        double scale = Math.Max(0.01, Math.Min((canvasWidth - margin * 2) / Math.Max(1, all.Width), (canvasHeight - margin * 2) / Math.Max(1, all.Height)));
        // Centres the scaled bounds and shifts them so that bounds.X lands on the left edge of the
        // centred box. Continuing the example with bounds.X = 10: (440 − 400)/2 − 10·4 = −20. A
        // point at X = 10 then maps to −20 + 40 = 20.
        double originX = (canvasWidth - all.Width * scale) / 2 - all.X * scale;
        double originY = (canvasHeight - all.Height * scale) / 2 - all.Y * scale;
        var cut = new SolidColorBrush(Color.FromRgb(255, 86, 92));
        var engrave = new SolidColorBrush(Color.FromRgb(112, 196, 255));
        foreach (var (item, points, bounds) in shapes)
        {
            // Only OperationKind.Cut is drawn red. Every other operation gets the blue engrave
            // brush.
            Brush stroke = item.Operation == OperationKind.Cut ? cut : engrave;
            Shape visual;
            if (points != null)
            {
                visual = new Polyline { Points = new PointCollection(points.Select(point => new Point(originX + point.X * scale, originY + point.Y * scale))) };
                // A closed polyline repeats its first point, because a WPF Polyline does not draw
                // the closing segment by itself.
                if (item.IsClosedPolyline)
                    ((Polyline)visual).Points.Add(((Polyline)visual).Points[0]);
            }
            else
            {
                // Ellipse and Circle items become an Ellipse filling their box. Any other
                // non-polyline kind is drawn as a Rectangle of its box.
                visual = item.Kind is WorkspaceItemKind.Ellipse or WorkspaceItemKind.Circle
                    ? new Ellipse { Width = bounds.Width * scale, Height = bounds.Height * scale }
                    : new Rectangle { Width = bounds.Width * scale, Height = bounds.Height * scale };
                Canvas.SetLeft(visual, originX + bounds.X * scale);
                Canvas.SetTop(visual, originY + bounds.Y * scale);
            }

            visual.Stroke = stroke;
            visual.StrokeThickness = 1;
            // Disabling hit testing lets mouse input on the preview pass through to the canvas
            // underneath.
            visual.IsHitTestVisible = false;
            canvas.Children.Add(visual);
        }
    }

    /// <summary>
    /// Reads the gear dialog fields. Holes are checked only when enabled: the bore must stay inside
    /// the root circle and the bolt holes between the bore and the root circle.
    /// </summary>
    private static bool TryReadGearGeneratorSettings(
        string teethText, string outerDiameterText, string rootDiameterText, string tipWidthText,
        string boreDiameterText, string boltCountText, string boltCircleText, string boltHoleText,
        string columnsText, string rowsText, string gapXText, string gapYText,
        bool hasBore, bool hasBoltHoles, out GearGeneratorSettings settings, out string error)
    {
        // The out values are assigned first because every return path, including the failure
        // paths, must have set them.
        settings = default;
        error = null;
        // The optional values start at 0 and are only overwritten when their feature is enabled.
        // So settings carries 0 for a disabled bore or disabled bolt holes, whatever their boxes
        // contain.
        double boreDiameter = 0, boltCircle = 0, boltHole = 0;
        int boltCount = 0;
        // The checks form one else-if chain. The first failing check sets the error and skips the
        // rest, so the user sees one message at a time. Only the final branch returns true.
        if (!TryEvaluateIntegerInput(teethText, out int teeth, 6, 300)) error = Loc.T("Numero denti valido: 6-300.");
        else if (!TryEvaluateNumericInput(outerDiameterText, out double outerDiameter) || outerDiameter < 5 || outerDiameter > 2000) error = Loc.T("Diametro esterno valido: 5-2000 mm.");
        else if (!TryEvaluateNumericInput(rootDiameterText, out double rootDiameter) || rootDiameter <= 0 || rootDiameter >= outerDiameter) error = Loc.T("Il diametro di fondo deve essere positivo e minore del diametro esterno.");
        else if (!TryEvaluateNumericInput(tipWidthText, out double tipPercent) || tipPercent < 5 || tipPercent > 95) error = Loc.T("Larghezza punta valida: 5-95%.");
        else if (hasBore && (!TryEvaluateNumericInput(boreDiameterText, out boreDiameter) || boreDiameter <= 0 || boreDiameter >= rootDiameter)) error = Loc.T("Il foro centrale deve essere positivo e minore del diametro di fondo.");
        else if (hasBoltHoles && (!TryEvaluateIntegerInput(boltCountText, out boltCount, 1, 64)
                 || !TryEvaluateNumericInput(boltCircleText, out boltCircle) || !TryEvaluateNumericInput(boltHoleText, out boltHole)
                 || boltHole <= 0 || boltCircle - boltHole <= (hasBore ? boreDiameter : 0) || boltCircle + boltHole >= rootDiameter)) error = Loc.T("I fori di fissaggio devono stare tra il foro centrale e il diametro di fondo.");
        else if (!TryEvaluateIntegerInput(columnsText, out int columns, 1, 100) || !TryEvaluateIntegerInput(rowsText, out int rows, 1, 100)) error = Loc.T("Righe e colonne valide: 1-100.");
        else if (!TryEvaluateNumericInput(gapXText, out double gapX) || !TryEvaluateNumericInput(gapYText, out double gapY) || gapX < 0 || gapY < 0) error = Loc.T("Le distanze tra copie non possono essere negative.");
        else
        {
            settings = new GearGeneratorSettings(teeth, outerDiameter, rootDiameter, tipPercent, hasBore, boreDiameter, hasBoltHoles, boltCount, boltCircle, boltHole, columns, rows, gapX, gapY);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Holds the gear dialog's controls and preview state. Its methods are the handlers wired to
    /// those controls, and most of them end in RefreshPreview.
    /// </summary>
    private sealed class GearGeneratorDialogContext
    {
        public CheckBox boreCheck;
        public TextBox boreDiameterBox;
        public CheckBox boltCheck;
        public TextBox boltCountBox;
        public TextBox boltCircleBox;
        public TextBox boltHoleBox;
        public TextBox teethBox;
        public TextBox outerDiameterBox;
        public TextBox rootDiameterBox;
        public TextBox tipWidthBox;
        public TextBox columnsBox;
        public TextBox rowsBox;
        public TextBox gapXBox;
        public TextBox gapYBox;
        /// <summary>
        /// Is true only while lastPreviewSettings holds the result of the most recent successful
        /// read. PreviewCanvas_SizeChanged relies on this to redraw without re-reading the boxes.
        /// </summary>
        public bool hasPreviewSettings;
        public TextBlock previewText;
        public Canvas previewCanvas;
        public GearGeneratorSettings lastPreviewSettings;
        public MainWindow owner;
        public Window dialog;
        public CheckBox centerCheck;

        /// <summary>
        /// Dims and disables the inputs of an unchecked option at opacity 0.45. Their text is still
        /// passed to the validator, but it is ignored there because of the matching flag.
        /// </summary>
        internal void UpdateOptionalFieldStates()
        {
            bool boreEnabled = boreCheck.IsChecked == true;
            boreDiameterBox.IsEnabled = boreEnabled;
            boreDiameterBox.Opacity = boreEnabled ? 1.0 : 0.45;

            bool boltEnabled = boltCheck.IsChecked == true;
            foreach (TextBox box in new[] { boltCountBox, boltCircleBox, boltHoleBox })
            {
                box.IsEnabled = boltEnabled;
                box.Opacity = boltEnabled ? 1.0 : 0.45;
            }
        }

        /// <summary>
        /// Runs on every field change. It updates the enabled states, validates all fields, and
        /// then either shows the error or draws the items and a summary line.
        /// </summary>
        internal void RefreshPreview()
        {
            UpdateOptionalFieldStates();
            if (!TryReadGearGeneratorSettings(
                    teethBox.Text, outerDiameterBox.Text, rootDiameterBox.Text, tipWidthBox.Text,
                    boreDiameterBox.Text, boltCountBox.Text, boltCircleBox.Text, boltHoleBox.Text,
                    columnsBox.Text, rowsBox.Text, gapXBox.Text, gapYBox.Text,
                    boreCheck.IsChecked == true, boltCheck.IsChecked == true,
                    out GearGeneratorSettings settings, out string error))
            {
                // Clearing the flag stops a later resize from redrawing settings that no longer
                // match the boxes.
                hasPreviewSettings = false;
                // When the validator gave no message, a generic localized invalid-values text is
                // used.
                previewText.Text = error ?? Loc.K("Validation.InvalidValues");
                DrawFrameGeneratorPreviewError(previewCanvas, previewText.Text);
                return;
            }

            lastPreviewSettings = settings;
            hasPreviewSettings = true;
            List<WorkspaceItem> items = owner.CreateGearGeneratorItems(settings);
            DrawGeneratorItemsPreview(previewCanvas, items, "Nessun percorso da mostrare.");
            Rect bounds = owner.GetGeneratedItemsBounds(items);
            (double machineWidth, double machineHeight) = owner.GetConfiguredMachineArea();
            // The footprint must leave 10 mm of slack on each axis. Example: machine width 300 and
            // footprint width 295 give 295 > 290, so the summary shows FUORI even though the parts
            // would nominally fit.
            bool fitsMachine = bounds.Width <= machineWidth - 10.0 && bounds.Height <= machineHeight - 10.0;
            // The bolt-hole segment is added only when holes are enabled, otherwise nothing is
            // inserted into the summary.
            string boltText = settings.HasBoltHoles
                ? Loc.F("Dynamic.222", $" · {settings.BoltHoleCount} fori Ø {Fmt(settings.BoltHoleDiameter)} su PCD {Fmt(settings.BoltCircleDiameter)}")
                : string.Empty;
            previewText.Text = Loc.F("Dynamic.223", $"{settings.Columns} × {settings.Rows} · {settings.Teeth} denti · Ø {Fmt(settings.OuterDiameter)} mm · punta {Fmt(settings.ToothTipPercent)}%{boltText} · ingombro {Fmt(bounds.Width)} × {Fmt(bounds.Height)} mm · area macchina: {(fitsMachine ? Loc.T("OK") : Loc.T("FUORI"))}.");
        }

        /// <summary>
        /// Every text box and both check boxes route to RefreshPreview, so the preview follows each
        /// keystroke. Half-typed values show their error until they become valid again.
        /// </summary>
        internal void Field_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshPreview();
        }

        internal void BoreCheck_Checked(object sender, RoutedEventArgs e)
        {
            RefreshPreview();
        }

        internal void BoreCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            RefreshPreview();
        }

        internal void BoltCheck_Checked(object sender, RoutedEventArgs e)
        {
            RefreshPreview();
        }

        internal void BoltCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            RefreshPreview();
        }

        /// <summary>
        /// On resize, redraws from the cached settings instead of re-reading the boxes. While the
        /// last read was invalid, the canvas keeps its error drawing.
        /// </summary>
        internal void PreviewCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (hasPreviewSettings)
            {
                DrawGeneratorItemsPreview(previewCanvas, owner.CreateGearGeneratorItems(lastPreviewSettings), "Nessun percorso da mostrare.");
            }
        }

        internal void Cancel_Click(object sender, RoutedEventArgs e)
        {
            dialog.DialogResult = false;
        }

        internal void Generate_Click(object sender, RoutedEventArgs e)
        {
            // Validates again rather than trusting the preview state, so the items are built from
            // the boxes as they are at the moment of the click.
            if (!TryReadGearGeneratorSettings(
                    teethBox.Text, outerDiameterBox.Text, rootDiameterBox.Text, tipWidthBox.Text,
                    boreDiameterBox.Text, boltCountBox.Text, boltCircleBox.Text, boltHoleBox.Text,
                    columnsBox.Text, rowsBox.Text, gapXBox.Text, gapYBox.Text,
                    boreCheck.IsChecked == true, boltCheck.IsChecked == true,
                    out GearGeneratorSettings settings, out string error))
            {
                MessageBox.Show(error ?? Loc.T("Controlla i parametri dell'ingranaggio."), Loc.T("Generatore ingranaggi"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            List<WorkspaceItem> items = owner.CreateGearGeneratorItems(settings);
            // When placement returns false, the handler stops before any undo snapshot or
            // workspace change, and the dialog stays open.
            if (!owner.TryPlaceGeneratedItems(items, centerCheck.IsChecked == true, Loc.T("Generatore ingranaggi")))
            {
                return;
            }

            // The undo snapshot is taken before the first item is added, so it holds the workspace
            // without the generated items.
            owner.SaveStateForUndo("GearGenerator_Click");
            foreach (WorkspaceItem item in items)
            {
                owner.AddWorkspaceItem(item, true, true);
            }

            if (items.Count > 0)
            {
                // Selects only the first generated item, and only when at least one was produced.
                owner.SelectItem(items[0]);
            }

            // The dialog is closed before the status message is shown, and only after the items
            // are in the workspace.
            dialog.DialogResult = true;
            owner.UpdateStatus(Loc.F("FinalDynamic.091", $"Ingranaggi generati: {settings.Columns} × {settings.Rows}, {settings.Teeth} denti, Ø {Fmt(settings.OuterDiameter)} mm."));
        }
    }

    /// <summary>
    /// Mirrors the gear dialog context for comic clouds. Edits trigger validation and preview,
    /// resizes redraw from cached settings, and Generate places the items, takes an undo snapshot,
    /// adds them and closes the dialog.
    /// </summary>
    private sealed class ComicCloudGeneratorDialogContext
    {
        public ComboBox tailCombo;
        public TextBox tailLengthBox;
        public TextBox tailPositionBox;
        public TextBox tailOpeningBox;
        public TextBox tailCurveBox;
        public TextBox widthBox;
        public TextBox heightBox;
        public TextBox lobesBox;
        public TextBox puffinessBox;
        public TextBox columnsBox;
        public TextBox rowsBox;
        public TextBox gapXBox;
        public TextBox gapYBox;
        public ComboBox styleCombo;
        public bool hasPreviewSettings;
        public TextBlock previewText;
        public Canvas previewCanvas;
        public ComicCloudGeneratorSettings lastPreviewSettings;
        public MainWindow owner;
        public Window dialog;
        public CheckBox centerCheck;

        internal void UpdateTailFieldStates()
        {
            // Tail index 0 is treated as no tail, so the four tail inputs are disabled and dimmed.
            // Any other index enables them.
            bool tailEnabled = tailCombo.SelectedIndex > 0;
            foreach (TextBox box in new[] { tailLengthBox, tailPositionBox, tailOpeningBox, tailCurveBox })
            {
                box.IsEnabled = tailEnabled;
                box.Opacity = tailEnabled ? 1.0 : 0.45;
            }
        }

        /// <summary>
        /// Follows the same sequence as the gear preview, but also refreshes on style and tail
        /// selection changes. Both combo indexes are passed straight to the validator.
        /// </summary>
        internal void RefreshPreview()
        {
            UpdateTailFieldStates();
            if (!TryReadComicCloudGeneratorSettings(
                    widthBox.Text, heightBox.Text, lobesBox.Text, puffinessBox.Text,
                    tailLengthBox.Text, tailPositionBox.Text, tailOpeningBox.Text, tailCurveBox.Text,
                    columnsBox.Text, rowsBox.Text, gapXBox.Text, gapYBox.Text,
                    styleCombo.SelectedIndex, tailCombo.SelectedIndex,
                    out ComicCloudGeneratorSettings settings, out string error))
            {
                hasPreviewSettings = false;
                previewText.Text = error ?? Loc.K("Validation.InvalidValues");
                DrawFrameGeneratorPreviewError(previewCanvas, previewText.Text);
                return;
            }

            lastPreviewSettings = settings;
            hasPreviewSettings = true;
            List<WorkspaceItem> items = owner.CreateComicCloudGeneratorItems(settings);
            DrawGeneratorItemsPreview(previewCanvas, items, "Nessun percorso da mostrare.");
            Rect bounds = owner.GetGeneratedItemsBounds(items);
            (double machineWidth, double machineHeight) = owner.GetConfiguredMachineArea();
            bool fitsMachine = bounds.Width <= machineWidth - 10.0 && bounds.Height <= machineHeight - 10.0;
            string styleText = Loc.T(settings.StyleLabel);
            // With no tail, the summary shows only a localized none label. Otherwise it shows the
            // tail's label and its curvature.
            string tailText = settings.TailIndex == 0
                ? Loc.T("Nessuna")
                : $"{Loc.T(settings.TailLabel)} · {Loc.T("Curvatura codina")} {Fmt(settings.TailCurve)}";
            previewText.Text = Loc.F("Dynamic.224", $"{settings.Columns} × {settings.Rows} · {Fmt(settings.Width)} × {Fmt(settings.Height)} mm · {settings.Lobes} gobbe · {styleText} · {tailText} · ingombro {Fmt(bounds.Width)} × {Fmt(bounds.Height)} mm · area macchina: {(fitsMachine ? Loc.T("OK") : Loc.T("FUORI"))}.");
        }

        internal void Field_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshPreview();
        }

        internal void StyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshPreview();
        }

        internal void TailCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshPreview();
        }

        internal void PreviewCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (hasPreviewSettings)
            {
                // Uses the cached settings, so a resize never re-validates the boxes. Nothing is
                // drawn while the last read was invalid.
                DrawGeneratorItemsPreview(previewCanvas, owner.CreateComicCloudGeneratorItems(lastPreviewSettings), "Nessun percorso da mostrare.");
            }
        }

        internal void Cancel_Click(object sender, RoutedEventArgs e)
        {
            dialog.DialogResult = false;
        }

        internal void Generate_Click(object sender, RoutedEventArgs e)
        {
            // Validates again at click time. On failure, a warning box shows the specific error,
            // or a generic cloud-parameters text when there is none.
            if (!TryReadComicCloudGeneratorSettings(
                    widthBox.Text, heightBox.Text, lobesBox.Text, puffinessBox.Text,
                    tailLengthBox.Text, tailPositionBox.Text, tailOpeningBox.Text, tailCurveBox.Text,
                    columnsBox.Text, rowsBox.Text, gapXBox.Text, gapYBox.Text,
                    styleCombo.SelectedIndex, tailCombo.SelectedIndex,
                    out ComicCloudGeneratorSettings settings, out string error))
            {
                MessageBox.Show(error ?? Loc.T("Controlla i parametri della nuvoletta."), Loc.T("Generatore nuvolette fumetto"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            List<WorkspaceItem> items = owner.CreateComicCloudGeneratorItems(settings);
            if (!owner.TryPlaceGeneratedItems(items, centerCheck.IsChecked == true, Loc.T("Generatore nuvolette fumetto")))
            {
                return;
            }

            // The undo snapshot comes after placement succeeds and before the first item is added,
            // as in the gear generator.
            owner.SaveStateForUndo("ComicCloudGenerator_Click");
            foreach (WorkspaceItem item in items)
            {
                owner.AddWorkspaceItem(item, true, true);
            }

            if (items.Count > 0)
            {
                owner.SelectItem(items[0]);
            }

            dialog.DialogResult = true;
            owner.UpdateStatus(Loc.F("FinalDynamic.092", $"Nuvolette fumetto generate: {settings.Columns} × {settings.Rows}, formato {Fmt(settings.Width)} × {Fmt(settings.Height)} mm."));
        }
    }

    /// <summary>
    /// Holds the state that the assembly preview ordering helpers share: placed panel transforms,
    /// the base item, whether the layout has gables, the pair edges and the panel lookup. Its
    /// methods answer questions against that shared state.
    /// </summary>
    private sealed class AssemblyPreviewOrderingContext
    {
        public Dictionary<WorkspaceItem, Transform3D> transforms;
        public WorkspaceItem baseItem;
        public bool layoutHasGables;
        public IReadOnlyList<AssemblyPreviewPairEdge3D> edges;
        public IReadOnlyDictionary<WorkspaceItem, AssemblyPreviewPanel3D> panelByItem;

        internal bool IsPlacedNonBasePanel(AssemblyPreviewPanel3D panel)
        {
            // A panel counts as placed once it has a transform. The base item is excluded by
            // reference, even though it has a transform itself.
            return transforms.ContainsKey(panel.Item) && !ReferenceEquals(panel.Item, baseItem);
        }

        internal int GetRoofPanelRank(AssemblyPreviewPanel3D panel)
        {
            // Returns 1 only when the layout has gables and the panel passes the roof test. Every
            // other panel, including roof-like panels in a layout without gables, ranks 0.
            if (!layoutHasGables || !LooksLikeAssemblyPreviewRoofPanel(panel))
            {
                return 0;
            }

            return 1;
        }

        internal int CountMountedConstraints(AssemblyPreviewPanel3D panel)
        {
            // Forwards to the shared counter with this context's edges, transforms and panel map,
            // so every count is taken against the same placement state.
            return CountAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem);
        }

        internal bool IsConstraintTargetPlaced(AssemblyPreviewMountedConstraint constraint)
        {
            // A target is placed exactly when it has an entry in transforms.
            return transforms.ContainsKey(constraint.TargetItem);
        }
    }

    /// <summary>
    /// Switches a dialog body between side-by-side and stacked layouts whenever the dialog loads or
    /// resizes.
    /// </summary>
    private sealed class ResponsiveDialogLayoutContext
    {
        public Window dialog;
        public double breakpoint;
        public Grid body;
        public FrameworkElement settingsHost;
        public FrameworkElement previewHost;

        internal void ApplyResponsiveLayout()
        {
            // Stacks only when the measured width is known and below the breakpoint. Before
            // layout, ActualWidth is 0, which fails the > 1 test and gives the side-by-side
            // layout.
            bool stacked = dialog.ActualWidth > 1.0 && dialog.ActualWidth < breakpoint;
            // The definitions are cleared and rebuilt on every call, so repeated size changes
            // never add extra rows or columns.
            body.ColumnDefinitions.Clear();
            body.RowDefinitions.Clear();
            if (!stacked)
            {
                // Impostazioni a sinistra, anteprima a destra.
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(390) });
                // A fixed 390-unit settings column, a 12-unit gap and a star column for the
                // preview. The preview goes in column 2 so that it skips the gap.
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12.0) });
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
                body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
                Grid.SetColumn(settingsHost, 0);
                Grid.SetRow(settingsHost, 0);
                Grid.SetColumn(previewHost, 2);
                Grid.SetRow(previewHost, 0);
                return;
            }

            // Finestra stretta: impostazioni sopra, anteprima sotto.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            // The settings take about 52% of the height and the preview 48%, with a fixed 12-unit
            // gap row between them. The preview is placed in row 2.
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.52, GridUnitType.Star) });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12.0) });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.48, GridUnitType.Star) });
            Grid.SetColumn(settingsHost, 0);
            Grid.SetRow(settingsHost, 0);
            Grid.SetColumn(previewHost, 0);
            Grid.SetRow(previewHost, 2);
        }

        internal void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyResponsiveLayout();
        }

        internal void Dialog_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyResponsiveLayout();
        }
    }

    /// <summary>
    /// Scales the preview image about its centre, then pans it: a pixel p lands on
    /// centre + (p - centre) * scale + pan, the mapping the wheel zoom solves for.
    /// </summary>
    private static void ApplyImagePanelPreviewTransform(System.Windows.Controls.Image image, double scale, Vector pan)
    {
        // A render origin of (0.5, 0.5) makes the scale act about the image centre rather than its
        // top-left corner.
        image.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        // The group applies scale first and then translate, so the pan is in display units and is
        // not multiplied by the scale. Example: with scale 2 and pan (10, 0), a pixel 30 right of
        // centre lands 30·2 + 10 = 70 right of centre.
        image.RenderTransform = new TransformGroup { Children = { new ScaleTransform(scale, scale), new TranslateTransform(pan.X, pan.Y) } };
    }

    private sealed class GrblConsoleWindowContext
    {
        public MainWindow owner;
        public GrblConsoleWindow consoleWindow;

        /// <summary>
        /// Unsubscribing stops the closed console from calling back into the owner. The owner's
        /// field is cleared only if it still points at this window, so a newer console registered
        /// there is not lost.
        /// </summary>
        internal void ConsoleWindow_Closed(object sender, EventArgs e)
        {
            consoleWindow.ConnectionConfirmed -= owner.SynchronizeMainLaserConnectionFromConsole;
            if (ReferenceEquals(owner._grblConsoleWindow, consoleWindow))
            {
                owner._grblConsoleWindow = null;
            }
        }
    }

    private sealed partial class ImagePanelDialogContext
    {
        /// <summary>
        /// Item3 of each preview tuple is the Image that receives the shared zoom and pan.
        /// </summary>
        public (Border, Border, Image, TextBlock) originalPreview;
        /// <summary>
        /// Zoom factor shared by both previews. It is 1 after a reset and kept between 0.25 and 8
        /// by the wheel handler.
        /// </summary>
        public double previewScale;
        public Vector previewPan;
        public (Border, Border, Image, TextBlock) processedPreview;
        /// <summary>
        /// Is null when no drag is in progress. A left press sets it to the press point in the
        /// sender's coordinates.
        /// </summary>
        public Point? dragStart;
        public Vector dragPanStart;
        public bool refreshingPresetCombo;
        public ComboBox presetCombo;
        public bool hasStoredSettings;
        public List<ImagePanelPreset> userPresets;
        public ComboBox modeCombo;
        public bool syncingResolution;
        public TextBox dpiBox;
        public TextBox intervalBox;
        public ComboBox directionCombo;
        public WorkspaceItem imageItem;
        public int sourcePixelWidth;
        public int sourcePixelHeight;
        public bool directImageEnabled;
        public WorkspaceLayer imageRasterLayer;
        public TextBox cellsBox;
        public TextBox angleBox;
        public CheckBox negativeCheckBox;
        public Button photoStudioButton;
        public TextBlock photoStudioState;
        public (Grid, Slider, TextBox, string) contrastRow;
        public (Grid, Slider, TextBox, string) brightnessRow;
        public (Grid, Slider, TextBox, string) gammaRow;
        public (Grid, Slider, TextBox, string) enhanceRadiusRow;
        public (Grid, Slider, TextBox, string) enhanceAmountRow;
        public TextBlock imageHint;
        public Grid layerFields;
        public FrameworkElement thresholdRow;
        public FrameworkElement minPowerRow;
        public FrameworkElement maxPowerRow;
        public TextBox thresholdBox;
        public TextBox minPowerBox;
        public WorkspaceImageAdjustmentSettings initialSettings;
        public TextBox maxPowerBox;
        public PhotoStudioSettings photoStudioSettings;
        public SolidColorBrush mutedBrush;
        public DispatcherTimer previewTimer;
        public int previewRequestId;
        public CancellationTokenSource previewCancellation;
        public BitmapSource processingSource;
        public CheckBox invertDisplayCheckBox;
        public bool grayscalePowerInitialized;
        public double currentLayerPowerPercent;
        public MainWindow owner;
        public BitmapSource previewSource;
        public Window dialog;
        public string sourcePath;

        /// <summary>
        /// Applies the same scale and pan to the original and processed images, so the two previews
        /// always show the same region.
        /// </summary>
        internal void ApplyPreviewTransform()
        {
            ApplyImagePanelPreviewTransform(originalPreview.Item3, previewScale, previewPan);
            ApplyImagePanelPreviewTransform(processedPreview.Item3, previewScale, previewPan);
        }

        internal void ResetPreviewView()
        {
            previewScale = 1.0;
            previewPan = new Vector(0.0, 0.0);
            ApplyPreviewTransform();
        }

        internal void Preview_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch multiplies or divides the scale by 1.12, whatever the size of
            // Delta. Example: three notches in from 1 give about 1.405. The clamp stops the scale
            // at 8 zooming in and at 0.25 zooming out.
            double factor = e.Delta > 0 ? 1.12 : 1.0 / 1.12;
            previewScale = Math.Clamp(previewScale * factor, 0.25, 8.0);
            ApplyPreviewTransform();
            e.Handled = true;
        }

        /// <summary>
        /// Only a left press starts a drag. It stores where the press happened and the pan at that
        /// moment, so later movement can be measured from that starting point.
        /// </summary>
        internal void Preview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            FrameworkElement element = (FrameworkElement)sender;
            dragStart = e.GetPosition(element);
            dragPanStart = previewPan;
            // Capturing the mouse keeps its events coming to this element while the button is
            // held, even after the pointer leaves it.
            element.CaptureMouse();
            e.Handled = true;
        }
    }
}
