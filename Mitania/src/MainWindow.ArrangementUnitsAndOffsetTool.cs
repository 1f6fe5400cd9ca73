/*
 * Groups selected workspace items into units that move together, applies a planned move or
 * rotation to them, and runs the contour offset tool. The offset dialog first filters the
 * selection to supported, unlocked items. On every input change it calls
 * BuildOffsetPreviewPolygons, which calls BuildOffsetFiguresForItem for each item, and then
 * DrawOffsetPreview scales the originals and offsets into a small canvas. Apply is handed to a
 * dialog context object. ApplyOffsetToSelection saves undo state, checks each item again, creates
 * the new outline items with the source's settings, and deletes the originals only after all items
 * are processed.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Shapes;
using Microsoft.Win32;
using SkiaSharp;
using sd = System.Drawing;
using sdi = System.Drawing.Imaging;
using swf = System.Windows.Forms;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfVector = System.Windows.Vector;
using IOPath = System.IO.Path;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Splits the selection into units that move as one: items sharing a non-blank
        /// ObjectGroupId, else items sharing a BooleanCompoundGroupId, else single items. The loop
        /// walks _workspaceItems rather than the selection, so units and their members come out in
        /// workspace order. Group members that are not selected are left out of the unit.
        /// </summary>
        private List<SelectionArrangementUnit> BuildSelectionArrangementUnits(
            IReadOnlyList<WorkspaceItem> selected)
        {
            var units = new List<SelectionArrangementUnit>();
            var processed = new HashSet<WorkspaceItem>();
            // A null selection becomes an empty set, so the method returns an empty list.
            var selectedSet = selected?.ToHashSet() ?? new HashSet<WorkspaceItem>();

            foreach (var item in _workspaceItems.Where(selectedSet.Contains))
            {
                // Skips items already placed in an earlier unit through their group id.
                if (!processed.Add(item))
                {
                    continue;
                }

                List<WorkspaceItem> members;
                // ObjectGroupId wins: an item carrying both ids is grouped only by its object
                // group. The item itself always matches its own id, so it is one of the members.
                if (!string.IsNullOrWhiteSpace(item.ObjectGroupId))
                {
                    members = _workspaceItems
                        .Where(candidate => selectedSet.Contains(candidate) &&
                            string.Equals(
                                candidate.ObjectGroupId,
                                item.ObjectGroupId,
                                StringComparison.Ordinal))
                        .ToList();
                }
                else if (!string.IsNullOrWhiteSpace(item.BooleanCompoundGroupId))
                {
                    members = _workspaceItems
                        .Where(candidate => selectedSet.Contains(candidate) &&
                            string.Equals(
                                candidate.BooleanCompoundGroupId,
                                item.BooleanCompoundGroupId,
                                StringComparison.Ordinal))
                        .ToList();
                }
                else
                {
                    members = new List<WorkspaceItem> { item };
                }

                foreach (var member in members)
                {
                    processed.Add(member);
                }

                // Unions the members' bounds and ignores empty ones. For example, members at
                // (0,0,10,10) and (20,5,5,5) give a unit of (0,0,25,10).
                var unit = Rect.Empty;
                foreach (var member in members)
                {
                    var memberBounds = GetItemBounds(member);
                    if (memberBounds.IsEmpty)
                    {
                        continue;
                    }

                    unit = unit.IsEmpty ? memberBounds : Rect.Union(unit, memberBounds);
                }

                // A unit with no measurable bounds is dropped. Its members stay in processed, so
                // they are not tried again as single items.
                if (!unit.IsEmpty)
                {
                    units.Add(new SelectionArrangementUnit
                    {
                        Items = members,
                        Bounds = unit
                    });
                }
            }

            return units;
        }

        /// <summary>
        /// Returns the union of all non-empty unit bounds, or Rect.Empty when the list is empty or
        /// every unit's bounds are empty.
        /// </summary>
        private static Rect GetArrangementUnitsBounds(
            IReadOnlyList<SelectionArrangementUnit> units)
        {
            var result = Rect.Empty;
            foreach (var unit in units)
            {
                if (unit.Bounds.IsEmpty)
                {
                    continue;
                }

                result = result.IsEmpty ? unit.Bounds : Rect.Union(result, unit.Bounds);
            }

            return result;
        }

        /// <summary>
        /// Rotates first, and only when the delta is above 0.01 degrees. Every item is then
        /// translated by Delta and its visual is refreshed, whether or not a rotation happened.
        /// </summary>
        private void ApplyPlannedSelectionMove(PlannedSelectionMove move)
        {
            if (Math.Abs(move.RotationDeltaDegrees) > 0.01)
            {
                // A single item turns in place: only its angle changes, and its position is left
                // to the translation below.
                if (move.Items.Count == 1)
                {
                    var item = move.Items[0];
                    item.RotationDegrees = NormalizeDegrees(
                        item.RotationDegrees + move.RotationDeltaDegrees);
                }
                else
                {
                    // With several items, the pivot is the center of the selection's original
                    // bounds. Each item's own rotation center orbits that pivot by the same delta.
                    var rotationCenter = new WpfPoint(
                        move.OriginalBounds.Left + move.OriginalBounds.Width / 2d,
                        move.OriginalBounds.Top + move.OriginalBounds.Height / 2d);

                    foreach (var item in move.Items)
                    {
                        var itemCenter = GetItemRotationCenter(item);
                        var rotatedCenter = RotatePoint(
                            itemCenter,
                            rotationCenter,
                            move.RotationDeltaDegrees);
                        // Shifts the item by the distance between its rotated and current centers,
                        // so its center lands on the orbited point. The item's angle also grows by
                        // the delta, keeping the group rigid.
                        var positionDelta = rotatedCenter - itemCenter;
                        item.X += positionDelta.X;
                        item.Y += positionDelta.Y;
                        item.RotationDegrees = NormalizeDegrees(
                            item.RotationDegrees + move.RotationDeltaDegrees);
                    }
                }
            }

            // Translation comes after the rotation, so Delta is added to positions that have
            // already been orbited.
            foreach (var item in move.Items)
            {
                MoveWorkspaceItem(item, move.Delta);
                ApplyItemToVisual(item, true, true);
            }
        }

        private void OffsetTool_Click(object sender, RoutedEventArgs e)
        {
            OpenOffsetToolDialog();
        }

        private void OpenOffsetToolDialog()
        {
            // The filtered list is captured once. Preview and Apply therefore work on the same
            // items even if the main selection changes while the dialog is open.
            var selectedItems = GetSelectedItems()
                .Where(item => IsOffsetSupported(item) && !IsItemLocked(item))
                .ToList();

            // When nothing qualifies, only an information message is shown and no dialog opens.
            if (selectedItems.Count == 0)
            {
                LocalizedMessageBox.Show("Seleziona almeno un rettangolo, cerchio, ellisse, polilinea chiusa o testo. Gli oggetti bloccati vengono ignorati.",
                    "Offset contorno",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // These are declared before UpdatePreview so the local function can capture them. They
            // are assigned later, which is why UpdatePreview null-checks each one.
            Window? dialog = null;
            System.Windows.Controls.ComboBox? directionCombo = null;
            System.Windows.Controls.TextBox? distanceBox = null;
            System.Windows.Controls.ComboBox? joinCombo = null;
            System.Windows.Controls.CheckBox? deleteOriginalCheckBox = null;
            System.Windows.Controls.Canvas? previewCanvas = null;
            System.Windows.Controls.Button? applyButton = null;
            System.Windows.Controls.TextBlock? previewStatus = null;

            // Parses the distance, reads the direction and join choices, rebuilds and redraws the
            // offset polygons, then updates the status text and the Apply button.
            void UpdatePreview(bool showWarnings)
            {
                if (previewCanvas == null)
                {
                    return;
                }

                var distance = 0.0;
                if (distanceBox != null)
                {
                    // Commas are turned into dots and the text is parsed with the invariant
                    // culture, so "2,5" and "2.5" both give 2.5. If parsing fails, TryParse leaves
                    // distance at 0, which the check below catches.
                    double.TryParse(
                        distanceBox.Text.Replace(',', '.'),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out distance);
                }

                // Empty, invalid, zero or negative input all land here. The preview is cleared, a
                // hint is shown and Apply is disabled.
                if (distance <= 0.0001)
                {
                    previewCanvas.Children.Clear();
                    AddOffsetPreviewMessage(previewCanvas, "Inserisci una distanza maggiore di zero.");
                    if (previewStatus != null)
                    {
                        previewStatus.Text = Loc.T("Inserisci una distanza per visualizzare l'anteprima.");
                    }
                    if (applyButton != null)
                    {
                        applyButton.IsEnabled = false;
                    }
                    return;
                }

                var directionIndex = directionCombo?.SelectedIndex ?? 0;
                // Index 1 is "Interno", so an inward offset is a negative distance. For example,
                // "3" with Interno gives -3.
                var signedDistance = directionIndex == 1 ? -distance : distance;
                // Index 1 maps to Round, 2 to Bevel, and anything else, including -1 when nothing
                // is selected, falls back to Miter.
                var joinMode = (joinCombo?.SelectedIndex ?? 0) switch
                {
                    1 => OffsetJoinMode.Round,
                    2 => OffsetJoinMode.Bevel,
                    _ => OffsetJoinMode.Miter
                };

                var offsetPolygons = BuildOffsetPreviewPolygons(
                    selectedItems,
                    signedDistance,
                    joinMode,
                    out var sourceFigureCount,
                    out var failedFigureCount);

                DrawOffsetPreview(previewCanvas, selectedItems, offsetPolygons, out var originalFigureCount);

                var statusParts = new List<string>();
                // Picks the singular or plural ending for "original": one figure gives the "e"
                // ending, any other count gives "i".
                statusParts.Add(Loc.F("Anteprima offset: {0} original{1}, {2} offset.", originalFigureCount, originalFigureCount == 1 ? Loc.T("e") : Loc.T("i"), offsetPolygons.Count));
                // A failure count takes precedence over the "no valid contour" note, so at most
                // one of the two is added.
                if (failedFigureCount > 0)
                {
                    statusParts.Add(Loc.F("{0} non generati nell'anteprima", failedFigureCount));
                }
                else if (sourceFigureCount == 0)
                {
                    statusParts.Add(Loc.T("nessun contorno valido"));
                }

                if (previewStatus != null)
                {
                    previewStatus.Text = string.Join(" · ", statusParts);
                }

                if (applyButton != null)
                {
                    // Apply is usable only when at least one offset polygon was produced.
                    applyButton.IsEnabled = offsetPolygons.Count > 0;
                }
            }

            // Fixed 520-wide dialog whose height follows its content; the user cannot resize it.
            var window = new Window
            {
                Title = Loc.T("Offset contorno"),
                Owner = this,
                Width = 520,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 32, 38)),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 242, 247))
            };
            dialog = window;

            // Six auto-height rows, indices 0 to 5: summary, fields, preview, status, delete
            // checkbox and buttons.
            var root = new Grid
            {
                Margin = new Thickness(16)
            };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var summary = new System.Windows.Controls.TextBlock
            {
                Text = Loc.F("Dynamic.141", $"Oggetti compatibili selezionati: {selectedItems.Count}. L'anteprima mostra originale e offset prima di creare nuovi contorni."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 12)
            };
            Grid.SetRow(summary, 0);
            root.Children.Add(summary);

            var fields = new Grid
            {
                Margin = new Thickness(0, 0, 0, 10)
            };
            // The label column is a fixed 130 wide; the control column takes the rest.
            fields.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(130)
            });
            fields.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            for (var i = 0; i < 3; i++)
            {
                fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            // The item order here must match UpdatePreview's index mapping: direction 0 is outward
            // and 1 is inward; join 0 is Miter, 1 is Round, 2 is Bevel. Reordering these items
            // changes what each index means.
            directionCombo = CreateOffsetComboBox(["Esterno", "Interno"], 0);
            distanceBox = CreateOffsetTextBox("2");
            joinCombo = CreateOffsetComboBox(["Spigolo", "Arrotondato", "Smussato"], 0);

            AddOffsetField(fields, 0, "Direzione", directionCombo);
            AddOffsetField(fields, 1, "Distanza mm", distanceBox);
            AddOffsetField(fields, 2, "Angoli", joinCombo);

            Grid.SetRow(fields, 1);
            root.Children.Add(fields);

            // The canvas Width and Height are what DrawOffsetPreview scales into and what
            // AddOffsetPreviewMessage sizes its text from. The border is 192 high to fit the 190
            // canvas plus its 1-pixel edges.
            previewCanvas = new System.Windows.Controls.Canvas
            {
                Width = 468,
                Height = 190,
                ClipToBounds = true,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 19, 23))
            };
            var previewBorder = new Border
            {
                Child = previewCanvas,
                Height = 192,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 72, 84)),
                BorderThickness = new Thickness(1),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 19, 23)),
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(previewBorder, 2);
            root.Children.Add(previewBorder);

            previewStatus = new System.Windows.Controls.TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(previewStatus, 3);
            root.Children.Add(previewStatus);

            deleteOriginalCheckBox = new System.Windows.Controls.CheckBox
            {
                Content = Loc.T("Elimina originale dopo aver creato l'offset"),
                IsChecked = false,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(deleteOriginalCheckBox, 4);
            root.Children.Add(deleteOriginalCheckBox);

            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            applyButton = CreateOffsetDialogButton("Applica", true);
            var cancelButton = CreateOffsetDialogButton("Annulla", false);
            cancelButton.Margin = new Thickness(8, 0, 0, 0);
            buttons.Children.Add(applyButton);
            buttons.Children.Add(cancelButton);
            Grid.SetRow(buttons, 5);
            root.Children.Add(buttons);

            // Setting DialogResult on a window shown with ShowDialog closes it.
            cancelButton.Click += (_, _) => window.DialogResult = false;
            // Apply is the dialog context's: it creates the offsets, then selects them and
            // refreshes the panel, the view and the status.
            var context = new OffsetDialogContext { owner = this, dialog = window, selectedItems = selectedItems, distanceBox = distanceBox, directionCombo = directionCombo, joinCombo = joinCombo, deleteOriginalCheckBox = deleteOriginalCheckBox };
            applyButton.Click += context.OnApply;

            // Each change to direction, distance or join re-runs the preview. The delete checkbox
            // does not, because it has no effect on the geometry.
            directionCombo.SelectionChanged += (_, _) => UpdatePreview(false);
            distanceBox.TextChanged += (_, _) => UpdatePreview(false);
            joinCombo.SelectionChanged += (_, _) => UpdatePreview(false);

            window.Content = root;
            // These handlers are attached after the default distance "2" was set, so nothing has
            // fired yet. The first preview is drawn here when the window loads, followed by the
            // dark title bar and the fit to the screen.
            window.Loaded += (_, _) =>
            {
                UpdatePreview(false);
                DarkTitleBar.Apply(window);
                SafeWindowLauncher.Fit(window);
            };
            // Blocks until the window closes through Cancel, Apply's context or the close box.
            window.ShowDialog();
        }

        /// <summary>
        /// sourceFigureCount sums every item's figures. An item that yields no offsets adds
        /// Math.Max(1, its figure count) failures, so an item with zero figures still counts as one
        /// failure. An item that yields some offsets, even fewer than its figures, adds none.
        /// </summary>
        private List<List<WpfPoint>> BuildOffsetPreviewPolygons(
            IReadOnlyList<WorkspaceItem> sourceItems,
            double signedDistanceMm,
            OffsetJoinMode joinMode,
            out int sourceFigureCount,
            out int failedFigureCount)
        {
            sourceFigureCount = 0;
            failedFigureCount = 0;
            var offsetPolygons = new List<List<WpfPoint>>();
            foreach (var sourceItem in sourceItems)
            {
                var sourceFigures = GetOffsetSourceFigures(sourceItem);
                sourceFigureCount += sourceFigures.Count;
                var itemOffsets = BuildOffsetFiguresForItem(sourceItem, sourceFigures, signedDistanceMm, joinMode);
                if (itemOffsets.Count == 0)
                {
                    failedFigureCount += Math.Max(1, sourceFigures.Count);
                    continue;
                }

                offsetPolygons.AddRange(itemOffsets);
            }

            return offsetPolygons;
        }

        /// <summary>
        /// Maps a figure point into the preview, leaving the 14-unit margin on the left and top.
        /// </summary>
        private static WpfPoint ToPreviewPoint(WpfPoint point, double minX, double minY, double scale)
        {
            // For example, with minX 5 and scale 2, an x of 10 maps to 14 + 5 * 2 = 24.
            return new WpfPoint(14 + (point.X - minX) * scale, 14 + (point.Y - minY) * scale);
        }

        /// <summary>
        /// Redraws the canvas from scratch. The original figures with at least 3 points are drawn
        /// dashed and the offsets solid yellow, both within one shared scale. Only those filtered
        /// originals are reported through originalFigureCount.
        /// </summary>
        private void DrawOffsetPreview(
            System.Windows.Controls.Canvas previewCanvas,
            IReadOnlyList<WorkspaceItem> sourceItems,
            IReadOnlyList<List<WpfPoint>> offsetPolygons,
            out int originalFigureCount)
        {
            previewCanvas.Children.Clear();

            var sourcePolygons = sourceItems
                .SelectMany(GetOffsetSourceFigures)
                .Where(points => points.Count >= 3)
                .ToList();
            originalFigureCount = sourcePolygons.Count;

            var allPolygons = sourcePolygons.Concat(offsetPolygons).ToList();
            if (allPolygons.Count == 0)
            {
                AddOffsetPreviewMessage(previewCanvas, "Nessun contorno chiuso valido da mostrare.");
                return;
            }

            // The bounding box covers originals and offsets together, so an outward offset is
            // never clipped and an inward one keeps its place inside its source.
            var minX = allPolygons.SelectMany(points => points).Min(point => point.X);
            var minY = allPolygons.SelectMany(points => points).Min(point => point.Y);
            var maxX = allPolygons.SelectMany(points => points).Max(point => point.X);
            var maxY = allPolygons.SelectMany(points => points).Max(point => point.Y);
            // Sizes are floored at 1 so a degenerate, flat or single-point box cannot divide by
            // zero.
            var contentWidth = Math.Max(1, maxX - minX);
            var contentHeight = Math.Max(1, maxY - minY);
            var viewWidth = Math.Max(80, previewCanvas.Width);
            var viewHeight = Math.Max(60, previewCanvas.Height);
            var canvasWidth = viewWidth;
            var canvasHeight = viewHeight;
            // Using the smaller axis ratio keeps the aspect ratio, and 28 leaves the 14-unit
            // margin on both sides. For a 468x190 canvas with 100x40 content, the ratios are 4.4
            // and 4.05, so the scale is 4.05.
            var scale = Math.Min(
                (canvasWidth - 28) / contentWidth,
                (canvasHeight - 28) / contentHeight);

            foreach (var points in sourcePolygons)
            {
                var polygon = new System.Windows.Shapes.Polygon
                {
                    Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(105, 120, 140)),
                    StrokeThickness = 1,
                    Fill = System.Windows.Media.Brushes.Transparent,
                    StrokeDashArray = new DoubleCollection
                    {
                        4,
                        3
                    },
                    Opacity = 0.8
                };

                foreach (var point in points.Select(point => ToPreviewPoint(point, minX, minY, scale)))
                {
                    polygon.Points.Add(point);
                }

                previewCanvas.Children.Add(polygon);
            }

            // Offsets are added after the originals, so they draw on top of them.
            foreach (var points in offsetPolygons)
            {
                var polygon = new System.Windows.Shapes.Polygon
                {
                    Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(250, 204, 21)),
                    StrokeThickness = 2,
                    Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 250, 204, 21))
                };

                foreach (var point in points.Select(point => ToPreviewPoint(point, minX, minY, scale)))
                {
                    polygon.Points.Add(point);
                }

                previewCanvas.Children.Add(polygon);
            }

            // Added last, so the legend sits above all polygons in the top-left corner.
            var legend = new System.Windows.Controls.TextBlock
            {
                Text = Loc.T("tratteggio = originale | giallo = offset"),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                FontSize = 10,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(160, 17, 19, 23)),
                Padding = new Thickness(5, 2, 5, 2)
            };
            System.Windows.Controls.Canvas.SetLeft(legend, 8);
            System.Windows.Controls.Canvas.SetTop(legend, 8);
            previewCanvas.Children.Add(legend);
        }

        /// <summary>
        /// Localizes the message itself, so callers pass the untranslated key. The text width never
        /// drops below 120.
        /// </summary>
        private static void AddOffsetPreviewMessage(System.Windows.Controls.Canvas canvas, string message)
        {
            var text = new System.Windows.Controls.TextBlock
            {
                Text = Loc.T(message),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Width = Math.Max(120, canvas.Width - 24)
            };
            System.Windows.Controls.Canvas.SetLeft(text, 12);
            System.Windows.Controls.Canvas.SetTop(text, 12);
            canvas.Children.Add(text);
        }

        private OffsetToolResult ApplyOffsetToSelection(
            IReadOnlyList<WorkspaceItem> sourceItems,
            double signedDistanceMm,
            OffsetJoinMode joinMode,
            bool deleteOriginals)
        {
            // The undo snapshot is taken once, before any item is added or removed.
            SaveStateForUndo("ApplyOffsetToSelection");
            var result = new OffsetToolResult();
            var itemsToDelete = new List<WorkspaceItem>();

            foreach (var sourceItem in sourceItems)
            {
                // Items are checked again here; each unsupported or locked item adds one warning
                // and is skipped.
                if (!IsOffsetSupported(sourceItem) || IsItemLocked(sourceItem))
                {
                    result.WarningCount++;
                    continue;
                }

                var sourceFigures = GetOffsetSourceFigures(sourceItem);
                if (sourceFigures.Count == 0)
                {
                    result.WarningCount++;
                    continue;
                }

                var offsetFigures = BuildOffsetFiguresForItem(sourceItem, sourceFigures, signedDistanceMm, joinMode);

                // outputIndex advances only on items actually created, so their name suffixes stay
                // consecutive. The figure count passed to the name builder still includes figures
                // that failed.
                var outputIndex = 1;
                var createdFigureCount = 0;
                foreach (var points in offsetFigures)
                {
                    if (!TryCreateOffsetWorkspaceItem(points, out var offsetItem))
                    {
                        result.WarningCount++;
                        continue;
                    }

                    offsetItem.Name = BuildOffsetItemName(sourceItem, signedDistanceMm, offsetFigures.Count, outputIndex);
                    offsetItem.Operation = sourceItem.Operation;
                    offsetItem.LayerId = sourceItem.LayerId;
                    offsetItem.IsLayerDetached = sourceItem.IsLayerDetached;
                    offsetItem.StrokeThickness = sourceItem.StrokeThickness;
                    offsetItem.PowerPercentOverride = sourceItem.PowerPercentOverride;
                    offsetItem.WorkSpeedOverride = sourceItem.WorkSpeedOverride;

                    AddWorkspaceItem(offsetItem, false, false);
                    result.CreatedItems.Add(offsetItem);
                    createdFigureCount++;
                    outputIndex++;
                }

                // Same rule as the preview: an item with no offset figures adds Math.Max(1, its
                // figure count) warnings.
                if (offsetFigures.Count == 0)
                {
                    result.WarningCount += Math.Max(1, sourceFigures.Count);
                }

                // An original is deleted only when the user asked for it and at least one offset
                // was created from it.
                if (deleteOriginals && createdFigureCount > 0)
                {
                    itemsToDelete.Add(sourceItem);
                }
            }

            // Removals wait until every offset has been created. Distinct stops a source listed
            // twice from being removed twice.
            foreach (var item in itemsToDelete.Distinct().ToList())
            {
                RemoveWorkspaceItem(item, false);
            }

            return result;
        }

        /// <summary>
        /// For example, source "Cerchio", distance -1.5, two figures, index 2 gives "Offset interno
        /// 1.5 mm - Cerchio 2". A zero distance is labelled "esterno", and "0.###" trims 2.12345 to
        /// 2.123.
        /// </summary>
        private static string BuildOffsetItemName(
            WorkspaceItem sourceItem,
            double signedDistanceMm,
            int figureCount,
            int figureIndex)
        {
            // A blank name falls back to the item's KindLabel.
            var sourceName = string.IsNullOrWhiteSpace(sourceItem.Name)
                ? sourceItem.KindLabel
                : sourceItem.Name;
            var directionLabel = signedDistanceMm >= 0 ? "esterno" : "interno";
            var suffix = figureCount <= 1 ? "" : $" {figureIndex}";
            return $"Offset {directionLabel} {Math.Abs(signedDistanceMm).ToString("0.###", CultureInfo.InvariantCulture)} mm - {sourceName}{suffix}";
        }

        /// <summary>
        /// An outward text offset takes a separate path over the whole item and ignores
        /// sourceFigures. Inward text and every other kind offset each figure on its own.
        /// </summary>
        private List<List<WpfPoint>> BuildOffsetFiguresForItem(
            WorkspaceItem sourceItem,
            IReadOnlyList<List<WpfPoint>> sourceFigures,
            double signedDistanceMm,
            OffsetJoinMode joinMode)
        {
            if (sourceItem.Kind == WorkspaceItemKind.Text && signedDistanceMm > 0.001)
            {
                return BuildTextExternalOffsetFigures(sourceItem, signedDistanceMm, joinMode);
            }

            var offsetFigures = new List<List<WpfPoint>>();
            foreach (var source in sourceFigures)
            {
                var offsetPoints = OffsetClosedPolygon(source, signedDistanceMm, joinMode);
                // A figure whose result is null, has fewer than 3 points or fails validation is
                // dropped without notice. Callers count failures only when the whole list comes
                // back empty.
                if (offsetPoints == null ||
                    offsetPoints.Count < 3 ||
                    !IsValidOffsetPolygon(offsetPoints))
                {
                    continue;
                }

                offsetFigures.Add(offsetPoints);
            }

            return offsetFigures;
        }
    }
}
