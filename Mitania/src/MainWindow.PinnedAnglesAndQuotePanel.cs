/*
 * Manages pinned CAD measurements ("quote") in the main window: it builds an angle measurement out
 * of two linear ones, creates the right-click menu for each measurement, and runs a side panel
 * that shows and edits the selected one. The panel is filled from _selectedPinnedMeasurement by
 * UpdateQuotePropertiesPanel. The edited text is parsed back by TryReadQuotePanelValues or
 * TryReadQuoteStylePanelValues, and the button handlers then write the result to the measurement.
 * Changes to the _pinnedMeasurements list or to a measurement are preceded by SaveStateForUndo.
 * They are followed by a redraw and by a panel refresh or status message, so the canvas and the
 * text boxes stay in step with the stored values.
 */
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using System.Drawing;
using System.Drawing.Text;
using Brushes = System.Windows.Media.Brushes;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;
using PathGeometry = System.Windows.Media.PathGeometry;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ColorDialog = System.Windows.Forms.ColorDialog;
using ComboBox = System.Windows.Controls.ComboBox;
using File = System.IO.File;
using FrameworkElement = System.Windows.FrameworkElement;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Panel = System.Windows.Controls.Panel;
using MessageBox = System.Windows.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;
using Mitania.Licensing;
using Mitania.Localization;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using Cursor = System.Windows.Input.Cursor;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using Rectangle = System.Windows.Shapes.Rectangle;
using RectangleF = System.Drawing.RectangleF;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Ellipse = System.Windows.Shapes.Ellipse;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using TextAlignment = System.Windows.TextAlignment;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using IComponentConnector = System.Windows.Markup.IComponentConnector;
using IStyleConnector = System.Windows.Markup.IStyleConnector;
using Xaml = System.Windows.Markup.XamlReader;
using Clipboard2 = System.Windows.Clipboard;
using System.Xml.Linq;
using System.Net.Http;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Media.TextFormatting;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the angle from this linear measurement and another pinned linear one. It shows a
        /// status message and returns if no partner exists or the two lines cannot form a valid
        /// angle.
        /// </summary>
        private void CreatePinnedAngleFromPreviousLinearMeasurement(PinnedMeasurementAnnotation measurement)
        {
            // Takes the linear measurement with the highest Index below this one. ReferenceEquals
            // excludes the measurement itself. Example: with linear indices 2, 5 and 7 and
            // measurement 5, the partner is 2.
            var first = _pinnedMeasurements
                .Where(m => m.Kind == PinnedMeasurementKind.Linear && !ReferenceEquals(m, measurement) && m.Index < measurement.Index)
                .OrderByDescending(m => m.Index)
                .FirstOrDefault();

            // When nothing comes earlier, the code falls back to the highest-indexed other linear
            // measurement. Example: with indices 2, 5 and 7 and measurement 2, the partner is 7.
            if (first is null)
                first = _pinnedMeasurements
                    .Where(m => m.Kind == PinnedMeasurementKind.Linear && !ReferenceEquals(m, measurement))
                    .OrderByDescending(m => m.Index)
                    .FirstOrDefault();

            // Reached when this is the only linear measurement, so there is nothing to pair it
            // with.
            if (first is null)
            {
                UpdateStatus("Quote CAD: servono due quote lineari fissate per creare una quota angolare.");
                return;
            }

            // Fails when either arm would be 0.05 or shorter, measured from the computed vertex.
            if (!TryBuildPinnedAngle(first, measurement, out var vertex, out var firstArmEnd, out var secondArmEnd))
            {
                UpdateStatus("Quote CAD: impossibile creare la quota angolare da queste due quote.");
                return;
            }

            // The counter is only advanced after the geometry succeeds, so a failed attempt uses
            // up no index. SaveStateForUndo is called before the counter and list change.
            int nextIndex = _pinnedMeasureCounter + 1;
            // The vertex goes into Start, arm A's end into End and arm B's end into
            // AngleSecondEnd. BuildPinnedMeasurementMetricText and the panel captions read angles
            // in this layout.
            var angle = new PinnedMeasurementAnnotation
            {
                Index = nextIndex,
                Kind = PinnedMeasurementKind.Angle,
                Start = vertex,
                End = firstArmEnd,
                AngleSecondEnd = secondArmEnd
            };
            ApplyDefaultStyleToPinnedMeasurement(angle);
            SaveStateForUndo(nameof(CreatePinnedAngleFromPreviousLinearMeasurement));
            _pinnedMeasureCounter = nextIndex;
            _pinnedMeasurements.Add(angle);
            RenderPinnedMeasurement(angle);
            UpdateStatus(Loc.F("Status.071", $"Quote CAD: quota angolare #{angle.Index} creata dalle quote #{first.Index} e #{measurement.Index}."));
        }

        /// <summary>
        /// Tries all four pairings of one endpoint from each line and treats the two endpoints
        /// closest together as the shared corner. The far endpoint of each line becomes its arm
        /// end. Example: first (0,0)-(10,0) and second (10,0.2)-(10,10). The closest pair is (10,0)
        /// and (10,0.2), at distance 0.2, so the arms end at (0,0) and (10,10).
        /// </summary>
        private static bool TryBuildPinnedAngle(
            PinnedMeasurementAnnotation first,
            PinnedMeasurementAnnotation second,
            out Point vertex,
            out Point firstArmEnd,
            out Point secondArmEnd)
        {
            var firstCandidates = new[]
            {
                (Origin: first.Start, End: first.End),
                (Origin: first.End, End: first.Start)
            };
            var secondCandidates = new[]
            {
                (Origin: second.Start, End: second.End),
                (Origin: second.End, End: second.Start)
            };

            double bestDistance = double.MaxValue;
            Point bestA = default;
            Point bestB = default;
            firstArmEnd = default;
            secondArmEnd = default;

            // The comparison is strict, so on a tie the pairing found first wins. The search order
            // begins with first.Start against second.Start.
            foreach (var a in firstCandidates)
            foreach (var b in secondCandidates)
            {
                double d = (a.Origin - b.Origin).Length;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    bestA = a.Origin;
                    bestB = b.Origin;
                    firstArmEnd = a.End;
                    secondArmEnd = b.End;
                }
            }

            // The vertex is the midpoint of the two nearest endpoints, so the lines need not
            // touch. In the example above the vertex is (10,0.1).
            vertex = new Point((bestA.X + bestB.X) / 2.0, (bestA.Y + bestB.Y) / 2.0);
            // Rejects the angle when either arm end lies within 0.05 of the vertex. This happens,
            // for example, when a source line has zero length.
            return (firstArmEnd - vertex).Length > 0.05 && (secondArmEnd - vertex).Length > 0.05;
        }

        /// <summary>
        /// Returns the unsigned angle between two vectors, from 0 to 180 degrees, using the dot
        /// product. If the product of the two lengths is 1e-6 or less, it returns 0 instead of
        /// dividing.
        /// </summary>
        private static double GetSmallestAngleDegrees(Vector a, Vector b)
        {
            double dot = a.X * b.X + a.Y * b.Y;
            double denom = a.Length * b.Length;
            if (denom <= 1e-6) return 0.0;
            // Clamp keeps rounding errors from pushing the ratio slightly past ±1, where Acos
            // would return NaN. Example: (1,0) and (0,1) give a dot of 0 and 90 degrees.
            return Math.Acos(Math.Clamp(dot / denom, -1.0, 1.0)) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Wraps any angle into [0, 2π) by adding or subtracting one full turn per loop pass.
        /// Example: -π/2 becomes 3π/2.
        /// </summary>
        private static double NormalizeRadians(double angle)
        {
            double twoPi = Math.PI * 2.0;
            while (angle < 0) angle += twoPi;
            while (angle >= twoPi) angle -= twoPi;
            return angle;
        }


        /// <summary>
        /// Builds a new menu for each measurement. Every handler captures that measurement, so the
        /// actions always target the measurement that was right-clicked.
        /// </summary>
        private ContextMenu CreatePinnedMeasurementContextMenu(PinnedMeasurementAnnotation measurement)
        {
            MenuItem? createAngleMenuItem = null;
            // The angle action is offered only on linear measurements, because only linear
            // measurements can serve as the arms.
            if (measurement.Kind == PinnedMeasurementKind.Linear)
            {
                createAngleMenuItem = new MenuItem { Header = Loc.T("Crea quota angolare con quota precedente") };
                createAngleMenuItem.Click += (_, _) => CreatePinnedAngleFromPreviousLinearMeasurement(measurement);
            }

            var propertiesMenuItem = new MenuItem { Header = Loc.F("RuntimeUI.007", $"Proprietà quota #{measurement.Index}...") };
            propertiesMenuItem.Click += (_, _) =>
            {
                // Distance constraints open their own properties dialog. Every other kind shares
                // the generic one.
                if (measurement.Kind == PinnedMeasurementKind.DistanceConstraint)
                    ShowDistanceConstraintPropertiesDialog(measurement);
                else
                    ShowPinnedMeasurementPropertiesDialog(measurement);
            };

            var centerLabelMenuItem = new MenuItem { Header = Loc.F("RuntimeUI.008", $"Centra etichetta quota #{measurement.Index}") };
            centerLabelMenuItem.Click += (_, _) =>
            {
                // Saves an undo step only when the label really is offset by more than 0.0001.
                // Centering an already centered label therefore adds no undo entry, but it still
                // redraws and reports.
                if (Math.Abs(measurement.LabelOffsetX) > 0.0001 || Math.Abs(measurement.LabelOffsetY) > 0.0001)
                    SaveStateForUndo(nameof(CreatePinnedMeasurementContextMenu));
                measurement.LabelOffsetX = 0.0;
                measurement.LabelOffsetY = 0.0;
                RedrawPinnedMeasurements();
                UpdateStatus(Loc.F("FinalDynamic.082", $"Metro: etichetta quota #{measurement.Index} ricentrata."));
            };

            var deleteOneMenuItem = new MenuItem { Header = Loc.F("RuntimeUI.009", $"Elimina quota #{measurement.Index}") };
            deleteOneMenuItem.Click += (_, _) => RemovePinnedMeasurement(measurement, true);

            var deleteAllMenuItem = new MenuItem { Header = Loc.T("Elimina tutte le quote") };
            deleteAllMenuItem.Click += (_, _) =>
            {
                ClearPinnedMeasurements(true);
                UpdateStatus("Metro: tutte le quote fissate sono state eliminate.");
            };

            var menu = new ContextMenu();
            // The angle item and its separator appear only when the item was created. Linear
            // measurements therefore have one more section than other kinds.
            if (createAngleMenuItem is not null)
            {
                menu.Items.Add(createAngleMenuItem);
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(propertiesMenuItem);
            menu.Items.Add(centerLabelMenuItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(deleteOneMenuItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(deleteAllMenuItem);
            return menu;
        }

        /// <summary>
        /// Shows the panel, dock module and header only when the ConstructionCad feature is
        /// available and a measurement is selected. Otherwise it collapses all three. The other
        /// handlers call it after every change so the text boxes reflect the stored values.
        /// </summary>
        private void UpdateQuotePropertiesPanel()
        {
            if (QuotePropertiesPanel == null) return;

            if (!IsProFeatureAvailable(ProductFeature.ConstructionCad))
            {
                QuotePropertiesPanel.Visibility = Visibility.Collapsed;
                if (QuotePropertiesDockModule != null) QuotePropertiesDockModule.Visibility = Visibility.Collapsed;
                if (QuotePropertiesHeaderTextBlock != null) QuotePropertiesHeaderTextBlock.Visibility = Visibility.Collapsed;
                return;
            }

            var measurement = _selectedPinnedMeasurement;
            if (measurement == null)
            {
                QuotePropertiesPanel.Visibility = Visibility.Collapsed;
                if (QuotePropertiesDockModule != null) QuotePropertiesDockModule.Visibility = Visibility.Collapsed;
                if (QuotePropertiesHeaderTextBlock != null) QuotePropertiesHeaderTextBlock.Visibility = Visibility.Collapsed;
                return;
            }

            if (QuotePropertiesDockModule != null) QuotePropertiesDockModule.Visibility = Visibility.Visible;
            QuotePropertiesPanel.Visibility = Visibility.Visible;
            if (QuotePropertiesHeaderTextBlock != null) QuotePropertiesHeaderTextBlock.Visibility = Visibility.Visible;
            QuotePropertiesTitleTextBlock.Text = Loc.F("Direct.025", $"Quota #{measurement.Index}");
            QuotePropertiesKindTextBlock.Text = measurement.Kind switch
            {
                PinnedMeasurementKind.Angle => "Quota angolare",
                PinnedMeasurementKind.DistanceConstraint => measurement.IsPermanentDistanceConstraint ? "Vincolo di distanza" : "Quota di posizionamento",
                _ => "Quota lineare"
            };
            QuotePropertiesMetricTextBlock.Text = BuildPinnedMeasurementMetricText(measurement);

            // For distance constraints the coordinate boxes are read-only, so their points are
            // shown but cannot be typed over here.
            bool isDistanceConstraint = measurement.Kind == PinnedMeasurementKind.DistanceConstraint;
            QuoteStartXTextBox.IsReadOnly = isDistanceConstraint;
            QuoteStartYTextBox.IsReadOnly = isDistanceConstraint;
            QuoteEndXTextBox.IsReadOnly = isDistanceConstraint;
            QuoteEndYTextBox.IsReadOnly = isDistanceConstraint;
            QuoteSecondXTextBox.IsReadOnly = isDistanceConstraint;
            QuoteSecondYTextBox.IsReadOnly = isDistanceConstraint;
            // In an angle, End holds the end of arm A rather than a line end, so the captions are
            // swapped to the arm labels.
            QuoteEndXCaptionTextBlock.Text = measurement.Kind == PinnedMeasurementKind.Angle
                ? Loc.K("Workspace.AngleArmAX")
                : Loc.K("Workspace.EndX");
            QuoteEndYCaptionTextBlock.Text = measurement.Kind == PinnedMeasurementKind.Angle
                ? Loc.K("Workspace.AngleArmAY")
                : Loc.K("Workspace.EndY");
            // The second-arm row is shown only for angles. Its boxes are still filled from
            // AngleSecondEnd for every kind, so they always contain parseable text.
            QuoteSecondArmPanel.Visibility = measurement.Kind == PinnedMeasurementKind.Angle ? Visibility.Visible : Visibility.Collapsed;

            QuoteStartXTextBox.Text = FormatQuotePanelNumber(measurement.Start.X);
            QuoteStartYTextBox.Text = FormatQuotePanelNumber(measurement.Start.Y);
            QuoteEndXTextBox.Text = FormatQuotePanelNumber(measurement.End.X);
            QuoteEndYTextBox.Text = FormatQuotePanelNumber(measurement.End.Y);
            QuoteSecondXTextBox.Text = FormatQuotePanelNumber(measurement.AngleSecondEnd.X);
            QuoteSecondYTextBox.Text = FormatQuotePanelNumber(measurement.AngleSecondEnd.Y);
            QuoteLabelOffsetXTextBox.Text = FormatQuotePanelNumber(measurement.LabelOffsetX);
            QuoteLabelOffsetYTextBox.Text = FormatQuotePanelNumber(measurement.LabelOffsetY);
            QuoteStrokeScaleTextBox.Text = FormatQuotePanelNumber(GetPinnedMeasurementStrokeScale(measurement));
            QuoteArrowHeadsCheckBox.IsChecked = measurement.ShowArrowheads;
            UpdateQuoteLabelsVisibilityToggleVisual();
            // An empty color falls back to #FFFFD668. This is the same default that
            // GetSelectedQuoteColorHex and TryReadQuotePanelValues use.
            SelectQuoteColorComboBoxValue(string.IsNullOrWhiteSpace(measurement.ColorHex) ? "#FFFFD668" : measurement.ColorHex);
        }



        /// <summary>
        /// Shows two separate settings on the toggle. The global CAD-label setting enables or
        /// disables the button, and the ShowPinnedMeasurementLabels preference sets its checked
        /// state and tooltip.
        /// </summary>
        private void UpdateQuoteLabelsVisibilityToggleVisual()
        {
            if (QuoteLabelsVisibilityToggleButton is null)
                return;

            bool cadLabelsEnabled = ShouldShowCadMeasurementLabels();
            QuoteLabelsVisibilityToggleButton.IsEnabled = cadLabelsEnabled;
            QuoteLabelsVisibilityToggleButton.IsChecked = _uiPreferences.ShowPinnedMeasurementLabels;
            QuoteLabelsVisibilityToggleButton.ToolTip = !cadLabelsEnabled
                ? "Le etichette delle quote sono disattivate in Impostazioni → Canvas ed etichette."
                : _uiPreferences.ShowPinnedMeasurementLabels
                    ? "Etichette sempre visibili. Clicca per mostrarle solo al passaggio del puntatore."
                    : "Etichette automatiche: visibili sotto il puntatore. Clicca per mostrarle tutte.";
        }

        private void QuoteLabelsVisibilityToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // By the time Click runs, the toggle has already flipped IsChecked, so the new state
            // is read from the button.
            bool showAll = QuoteLabelsVisibilityToggleButton?.IsChecked == true;
            // When the button already matches the preference, the visual is only resynced. No save
            // is made and no status is shown.
            if (_uiPreferences.ShowPinnedMeasurementLabels == showAll)
            {
                UpdateQuoteLabelsVisibilityToggleVisual();
                return;
            }

            _uiPreferences.ShowPinnedMeasurementLabels = showAll;
            UpdateAllPinnedMeasurementLabelVisibility();
            UpdateQuoteLabelsVisibilityToggleVisual();

            // A failed configuration save is swallowed. The new preference still applies in memory
            // for the current session.
            try
            {
                CaptureCurrentConfigurationIntoAppConfig();
                SaveAppConfigurationToDisk();
            }
            catch
            {
                // Il salvataggio non blocca l'uso immediato dello strumento quote.
            }

            UpdateStatus(showAll
                ? "Quote CAD: tutte le etichette sono visibili."
                : "Quote CAD: etichette automatiche, visibili solo su selezione o passaggio del puntatore.");
        }

        /// <summary>
        /// Selects the item whose Tag matches the color, ignoring case. If no item matches, the
        /// first item is selected. A color missing from the list is therefore shown as item 0, and
        /// Apply writes item 0's color back.
        /// </summary>
        private void SelectQuoteColorComboBoxValue(string colorHex)
        {
            if (QuoteColorComboBox == null)
                return;

            foreach (var item in QuoteColorComboBox.Items)
            {
                if (item is ComboBoxItem cbi && string.Equals(cbi.Tag?.ToString(), colorHex, StringComparison.OrdinalIgnoreCase))
                {
                    QuoteColorComboBox.SelectedItem = cbi;
                    return;
                }
            }

            QuoteColorComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the selected item's Tag, or #FFFFD668 when nothing is selected or the tag is
        /// blank.
        /// </summary>
        private string GetSelectedQuoteColorHex()
        {
            if (QuoteColorComboBox?.SelectedItem is ComboBoxItem cbi && !string.IsNullOrWhiteSpace(cbi.Tag?.ToString()))
                return cbi.Tag.ToString()!;
            return "#FFFFD668";
        }

        /// <summary>
        /// Formats with up to three decimals and '.' as separator whatever the system culture.
        /// Example: 1.23456 becomes "1.235" and 12.5 becomes "12.5".
        /// </summary>
        private static string FormatQuotePanelNumber(double value)
            => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds the one-line summary under the panel title. The text depends on the kind:
        /// distance, angle with arm lengths, or length with direction.
        /// </summary>
        private static string BuildPinnedMeasurementMetricText(PinnedMeasurementAnnotation measurement)
        {
            if (measurement.Kind == PinnedMeasurementKind.DistanceConstraint)
            {
                string perm = measurement.IsPermanentDistanceConstraint ? "Vincolo permanente" : "Posizionamento singolo";
                // A permanent constraint shows its stored target distance. A one-off placement
                // shows the current distance between Start and End.
                double accuracy = Math.Abs((measurement.End - measurement.Start).Length);
                double target = measurement.IsPermanentDistanceConstraint ? measurement.ConstraintDistanceMm : accuracy;
                return $"Distanza: {target:0.##} mm | {perm}";
            }

            if (measurement.Kind == PinnedMeasurementKind.Angle)
            {
                // Both arms are measured from Start, which holds the vertex. Arms of 0.05 or
                // shorter leave the angle at 0.
                var first = measurement.End - measurement.Start;
                var second = measurement.AngleSecondEnd - measurement.Start;
                double angle = 0;
                if (first.Length > 0.05 && second.Length > 0.05)
                {
                    // AngleBetween returns signed degrees, and Abs turns them into the unsigned
                    // opening. Example: arms (10,0) and (0,10) give 90°.
                    angle = Math.Abs(Vector.AngleBetween(first, second));
                    if (angle > 180.0) angle = 360.0 - angle;
                }
                return $"Angolo: {angle:0.#}° | A: {first.Length:0.##} mm | B: {second.Length:0.##} mm";
            }

            // Linear kind: Atan2 gives the direction in degrees before NormalizeDegrees. Example:
            // (0,0) to (3,4) gives length 5 and 53.13°.
            var vectorV = measurement.End - measurement.Start;
            double length = vectorV.Length;
            double angleDeg = Math.Atan2(vectorV.Y, vectorV.X) * 180.0 / Math.PI;
            return $"Lunghezza: {length:0.##} mm | Angolo: {NormalizeDegrees(angleDeg):0.#}°";
        }

        /// <summary>
        /// Parses every panel box into out values. The outs are set first so they are defined even
        /// when parsing fails. secondEnd starts as the current AngleSecondEnd, so kinds other than
        /// angles keep their stored second point.
        /// </summary>
        private bool TryReadQuotePanelValues(
            PinnedMeasurementAnnotation measurement,
            out Point start,
            out Point end,
            out Point secondEnd,
            out double labelOffsetX,
            out double labelOffsetY,
            out string colorHex,
            out double strokeScale,
            out bool showArrowheads)
        {
            start = default;
            end = default;
            secondEnd = measurement.AngleSecondEnd;
            labelOffsetX = 0.0;
            labelOffsetY = 0.0;
            colorHex = "#FFFFD668";
            strokeScale = 1.0;
            showArrowheads = true;

            // The || chain stops at the first box that does not parse. Because the boxes hold text
            // rounded by FormatQuotePanelNumber, a successful read returns coordinates rounded to
            // 0.001.
            if (!TryParseDoubleInvariant(QuoteStartXTextBox.Text, out double startX)
                || !TryParseDoubleInvariant(QuoteStartYTextBox.Text, out double startY)
                || !TryParseDoubleInvariant(QuoteEndXTextBox.Text, out double endX)
                || !TryParseDoubleInvariant(QuoteEndYTextBox.Text, out double endY)
                || !TryParseDoubleInvariant(QuoteLabelOffsetXTextBox.Text, out labelOffsetX)
                || !TryParseDoubleInvariant(QuoteLabelOffsetYTextBox.Text, out labelOffsetY)
                || !TryParseDoubleInvariant(QuoteStrokeScaleTextBox.Text, out strokeScale))
            {
                return false;
            }

            start = new Point(startX, startY);
            end = new Point(endX, endY);
            colorHex = GetSelectedQuoteColorHex();
            // Limits the stroke scale to 0.4–3.0. Example: typing 5 yields 3.0, and 0.1 yields
            // 0.4.
            strokeScale = Math.Clamp(strokeScale, 0.4, 3.0);
            showArrowheads = QuoteArrowHeadsCheckBox.IsChecked == true;

            // The second-arm boxes are parsed only for angles, so bad text in those hidden boxes
            // cannot block other kinds.
            if (measurement.Kind == PinnedMeasurementKind.Angle)
            {
                if (!TryParseDoubleInvariant(QuoteSecondXTextBox.Text, out double secondX)
                    || !TryParseDoubleInvariant(QuoteSecondYTextBox.Text, out double secondY))
                {
                    return false;
                }
                secondEnd = new Point(secondX, secondY);
            }

            return true;
        }

        /// <summary>
        /// Applies the panel values to the selected measurement. It keeps the old values, writes
        /// the new ones after SaveStateForUndo, and validates the result.
        /// </summary>
        private void QuotePropertiesApplyButton_Click(object sender, RoutedEventArgs e)
        {
            var measurement = _selectedPinnedMeasurement;
            // With no selection, the panel is refreshed, which collapses it, and nothing is
            // written.
            if (measurement == null)
            {
                UpdateQuotePropertiesPanel();
                return;
            }

            if (!TryReadQuotePanelValues(
                    measurement,
                    out var newStart,
                    out var newEnd,
                    out var newSecondEnd,
                    out var newLabelOffsetX,
                    out var newLabelOffsetY,
                    out var newColorHex,
                    out var newStrokeScale,
                    out bool showArrowheads))
            {
                LocalizedMessageBox.Show(this, "Inserisci valori numerici validi nelle proprietà quota.", "Quote CAD", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // These copies allow every field to be restored if the edited measurement fails
            // validation.
            var oldStart = measurement.Start;
            var oldEnd = measurement.End;
            var oldSecond = measurement.AngleSecondEnd;
            var oldLabelX = measurement.LabelOffsetX;
            var oldLabelY = measurement.LabelOffsetY;
            var oldColor = measurement.ColorHex;
            var oldScale = measurement.StrokeScale;
            var oldShowArrowheads = measurement.ShowArrowheads;

            SaveStateForUndo(nameof(QuotePropertiesApplyButton_Click));
            measurement.Start = newStart;
            measurement.End = newEnd;
            measurement.AngleSecondEnd = newSecondEnd;
            measurement.LabelOffsetX = newLabelOffsetX;
            measurement.LabelOffsetY = newLabelOffsetY;
            measurement.ColorHex = newColorHex;
            measurement.StrokeScale = newStrokeScale;
            measurement.ShowArrowheads = showArrowheads;

            // If the new points are too close, every field written above is restored and the panel
            // is reloaded from the unchanged measurement.
            if (!IsPinnedMeasurementValid(measurement))
            {
                measurement.Start = oldStart;
                measurement.End = oldEnd;
                measurement.AngleSecondEnd = oldSecond;
                measurement.LabelOffsetX = oldLabelX;
                measurement.LabelOffsetY = oldLabelY;
                measurement.ColorHex = oldColor;
                measurement.StrokeScale = oldScale;
                measurement.ShowArrowheads = oldShowArrowheads;
                LocalizedMessageBox.Show(this, "La quota non è valida: i punti sono troppo vicini.", "Quote CAD", MessageBoxButton.OK, MessageBoxImage.Warning);
                UpdateQuotePropertiesPanel();
                return;
            }

            // After a valid edit, the redraw and the panel refresh run in that order, so both show
            // the values as stored.
            RedrawPinnedMeasurements();
            UpdateQuotePropertiesPanel();
            UpdateStatus(Loc.F("Status.072", $"Quote CAD: proprietà quota #{measurement.Index} aggiornate dal pannello."));
        }

        private void QuotePropertiesCenterLabelButton_Click(object sender, RoutedEventArgs e)
        {
            var measurement = _selectedPinnedMeasurement;
            if (measurement == null)
            {
                UpdateQuotePropertiesPanel();
                return;
            }

            // A label within 0.0001 of center counts as already centered. In that case no undo
            // step is saved and nothing is redrawn.
            if (Math.Abs(measurement.LabelOffsetX) <= 0.0001 && Math.Abs(measurement.LabelOffsetY) <= 0.0001)
            {
                UpdateQuotePropertiesPanel();
                UpdateStatus(Loc.F("Status.073", $"Quote CAD: etichetta quota #{measurement.Index} già centrata."));
                return;
            }

            SaveStateForUndo(nameof(QuotePropertiesCenterLabelButton_Click));
            measurement.LabelOffsetX = 0.0;
            measurement.LabelOffsetY = 0.0;
            RedrawPinnedMeasurements();
            UpdateQuotePropertiesPanel();
            UpdateStatus(Loc.F("FinalDynamic.083", $"Quote CAD: etichetta quota #{measurement.Index} centrata."));
        }

        private void QuotePropertiesDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedPinnedMeasurement == null)
            {
                UpdateQuotePropertiesPanel();
                return;
            }

            // Removal goes through RemovePinnedMeasurement, the same call the context menu's
            // delete item uses.
            RemovePinnedMeasurement(_selectedPinnedMeasurement, true);
        }

        /// <summary>
        /// Reads only the style controls. It returns false only when the stroke-scale text is not a
        /// number, and a valid number is clamped to 0.4–3.0.
        /// </summary>
        private bool TryReadQuoteStylePanelValues(out string colorHex, out double strokeScale, out bool showArrowheads)
        {
            colorHex = GetSelectedQuoteColorHex();
            strokeScale = 1.0;
            showArrowheads = QuoteArrowHeadsCheckBox.IsChecked == true;
            if (!TryParseDoubleInvariant(QuoteStrokeScaleTextBox.Text, out strokeScale))
                return false;
            strokeScale = Math.Clamp(strokeScale, 0.4, 3.0);
            return true;
        }

        private void QuotePropertiesApplyStyleToAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (_pinnedMeasurements.Count == 0)
            {
                UpdateQuotePropertiesPanel();
                UpdateStatus("Quote CAD: nessuna quota a cui applicare lo stile.");
                return;
            }

            if (!TryReadQuoteStylePanelValues(out string colorHex, out double strokeScale, out bool showArrowheads))
            {
                LocalizedMessageBox.Show(this, "Inserisci uno spessore quota valido.", "Quote CAD", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Applies the style only when at least one measurement differs.
            // GetPinnedMeasurementStrokeScale compares the scale each measurement is actually
            // drawn with, allowing 0.0001 for rounding.
            bool differs = _pinnedMeasurements.Any(measurement =>
                !string.Equals(measurement.ColorHex, colorHex, StringComparison.OrdinalIgnoreCase) ||
                Math.Abs(GetPinnedMeasurementStrokeScale(measurement) - strokeScale) > 0.0001 ||
                measurement.ShowArrowheads != showArrowheads);

            if (!differs)
            {
                UpdateQuotePropertiesPanel();
                UpdateStatus("Quote CAD: lo stile scelto è già applicato a tutte le quote.");
                return;
            }

            // One undo step covers the whole batch change, so a single undo restores every
            // measurement.
            SaveStateForUndo(nameof(QuotePropertiesApplyStyleToAllButton_Click));
            foreach (var measurement in _pinnedMeasurements)
            {
                measurement.ColorHex = colorHex;
                measurement.StrokeScale = strokeScale;
                measurement.ShowArrowheads = showArrowheads;
            }

            RedrawPinnedMeasurements();
            UpdateQuotePropertiesPanel();
            UpdateStatus(Loc.F("Status.074", $"Quote CAD: stile applicato a tutte le quote ({_pinnedMeasurements.Count})."));
        }

        /// <summary>
        /// Stores the style in the default fields only. Existing measurements are not changed.
        /// </summary>
        private void QuotePropertiesSetDefaultStyleButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadQuoteStylePanelValues(out string colorHex, out double strokeScale, out bool showArrowheads))
            {
                LocalizedMessageBox.Show(this, "Inserisci uno spessore quota valido.", "Quote CAD", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _defaultPinnedMeasurementColorHex = colorHex;
            _defaultPinnedMeasurementStrokeScale = strokeScale;
            _defaultPinnedMeasurementShowArrowheads = showArrowheads;
            UpdateStatus("Quote CAD: stile predefinito aggiornato per le nuove quote.");
        }

        private void QuotePropertiesApplyPresetButton_Click(object sender, RoutedEventArgs e)
        {
            var (colorHex, strokeScale, showArrowheads, presetName) = GetSelectedQuoteStylePreset();
            // An undo step is requested only when there are measurements to change. With an empty
            // list, only the default changes.
            ApplyQuoteStyleToAllAndDefault(colorHex, strokeScale, showArrowheads, pushUndo: _pinnedMeasurements.Count > 0);
            UpdateQuotePropertiesPanel();
            UpdateStatus(Loc.F("Status.075", $"Quote CAD: preset '{presetName}' applicato a tutte le quote e impostato come default nuove."));
        }

        private void QuotePropertiesResetGlobalStyleButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same fallback values found elsewhere in this file: #FFFFD668, scale 1.0 and
            // arrowheads on.
            ApplyQuoteStyleToAllAndDefault("#FFFFD668", 1.0, true, pushUndo: _pinnedMeasurements.Count > 0);
            UpdateQuotePropertiesPanel();
            UpdateStatus("Quote CAD: stile globale ripristinato a giallo tecnico, spessore 1, frecce attive.");
        }

    }
}
