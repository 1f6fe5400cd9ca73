/*
 * Builds the pyramid generator dialog, turns its form into validated settings, and lays out the
 * cut panels those settings describe. The flow runs from the form, through the settings check, to
 * the outline builders, and then into either the live preview or the project as one undo step.
 * RefreshPreview may first rewrite the joint width box and only then reads the settings. The
 * generate button reads the boxes again instead of reusing the preview's copy. The file also holds
 * shared generator helpers for the preview panel and the responsive layout, plus removal of a
 * workspace item together with the slot items anchored to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Collects one closed point list per figure, taking the start point and then the points of
        /// line and polyline segments in order. Other segment kinds add nothing, so their end
        /// points are lost. After NormalizePathPoints, a figure with fewer than three points is
        /// dropped. For example, a square drawn as a start point plus three line segments gives
        /// four points, and the first point is appended again to close it.
        /// </summary>
        private static List<List<Point>> ExtractClosedFigurePoints(PathGeometry geometry)
        {
            List<List<Point>> figures = new List<List<Point>>();
            foreach (PathFigure figure in geometry.Figures)
            {
                List<Point> points = new List<Point> { figure.StartPoint };
                foreach (PathSegment segment in figure.Segments)
                {
                    // A polyline segment adds all its points and a line segment adds its one end
                    // point.
                    if (segment is PolyLineSegment polyLineSegment)
                    {
                        points.AddRange(polyLineSegment.Points);
                    }
                    else if (segment is LineSegment lineSegment)
                    {
                        points.Add(lineSegment.Point);
                    }
                }

                List<Point> normalized = NormalizePathPoints(points, true);
                // Two points cannot make a closed outline, so such figures are left out of the
                // result entirely.
                if (normalized.Count >= 3)
                {
                    // The first point is repeated only when the last point is not already within
                    // 0.03 of it, so a figure that is already closed gets no duplicate end.
                    if (!ArePointsNear(normalized[0], normalized[normalized.Count - 1], 0.03))
                        normalized.Add(normalized[0]);
                    figures.Add(normalized);
                }
            }
            return figures;
        }

        /// <summary>
        /// Takes the undo snapshot before anything changes, so one undo brings back the item, its
        /// slot items and every reference cleared below. References held by id are cleaned first,
        /// then the visual, the list entry and the selection. The UI refresh calls at the end run
        /// once, even when slot items were removed too.
        /// </summary>
        private void RemoveWorkspaceItem(WorkspaceItem item, bool pushUndo)
        {
            if (pushUndo)
                SaveStateForUndo("RemoveWorkspaceItem");

            RemoveDistanceConstraintsForItem(item.Id);
            RemoveConstructionLineAttachmentsForTarget(item.Id);
            RemoveConstructionGeometricConstraintsForItem(item.Id);
            ClearConstructionParametricConstraintHealthForItem(item);
            RemoveConstructionPointReferencesForItem(item.Id);
            DetachRemovedItemFromImageMasks(item);
            if (item.Visual != null)
                WorkspaceCanvas.Children.Remove(item.Visual);
            _workspaceItems.Remove(item);
            // Clearing the selection stops later code from acting on an item that is no longer in
            // the workspace.
            if (_selectedItem == item)
                _selectedItem = null;

            // Slot items never own slots of their own, so only a non-slot item triggers the sweep
            // for items anchored to it.
            if (!item.IsSlotItem)
            {
                // ToList takes a copy because the loop removes entries from _workspaceItems, and
                // changing a List<T> while it is being enumerated throws
                // InvalidOperationException. Each slot item gets the same cleanup as the main item
                // but is not searched for further attachments.
                foreach (WorkspaceItem slotItem in _workspaceItems.Where(candidate => IsSlotAttachedToItem(candidate, item)).ToList())
                {
                    RemoveDistanceConstraintsForItem(slotItem.Id);
                    RemoveConstructionLineAttachmentsForTarget(slotItem.Id);
                    RemoveConstructionGeometricConstraintsForItem(slotItem.Id);
                    ClearConstructionParametricConstraintHealthForItem(slotItem);
                    RemoveConstructionPointReferencesForItem(slotItem.Id);
                    DetachRemovedItemFromImageMasks(slotItem);
                    if (slotItem.Visual != null)
                        WorkspaceCanvas.Children.Remove(slotItem.Visual);
                    _workspaceItems.Remove(slotItem);
                    if (_selectedItem == slotItem)
                        _selectedItem = null;
                }
            }

            UpdateConstructionGeometryUi();
            QueueLayerRowsPanelRefresh();
            QueueVirtualWorkspaceSheetPreviewRefresh();
            MarkProjectChangedForRecovery();
        }

        /// <summary>
        /// Opens the modal pyramid generator. It returns at once when the feature is not available.
        /// Otherwise it builds the form and preview, wires every input to the live preview, and
        /// blocks in ShowDialog until the user cancels or generates.
        /// </summary>
        private void PyramidGenerator_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAvailable(Licensing.ProductFeature.GeneratorPyramid, "Piramide"))
                return;

            Window dialog = new Window
            {
                Title = Loc.T("Generatore piramide"),
                Width = 1080d,
                Height = 780d,
                MinWidth = 720d,
                MinHeight = 630d
            };
            // This keeps the dialog inside the work area less 60, but never below 630, which
            // equals MinHeight. A work area 1040 high gives 980, and one 600 high still gives 630.
            dialog.MaxHeight = Math.Max(630d, SystemParameters.WorkArea.Height - 60d);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = this;
            dialog.ResizeMode = ResizeMode.CanResize;
            dialog.Background = new SolidColorBrush(Color.FromRgb(24, 27, 32));
            dialog.Foreground = Brushes.White;
            // The dark background and white foreground set above are inherited by the form
            // controls that do not set their own colours.
            ApplyCompactGeneratorScrollbars(dialog);

            Grid root = new Grid { Margin = new Thickness(12d) };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid content = new Grid();
            Grid.SetRow(content, 0);
            root.Children.Add(content);

            ScrollViewer formScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(8d, 0d, 8d, 0d)
            };

            Grid form = new Grid { Margin = new Thickness(0d, 0d, 0d, 8d) };
            // Thirty auto-height rows leave room beyond rows 0 to 20, which are the ones used
            // below.
            for (int row = 0; row < 30; row++)
                form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(165d) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });

            // Both local helpers close over form, so they can only be used after form exists.
            void AddSpanningRow(UIElement element, int row)
            {
                Grid.SetRow(element, row);
                Grid.SetColumnSpan(element, 2);
                form.Children.Add(element);
            }

            CheckBox MakeOption(string text, bool isChecked, double topMargin)
            {
                return new CheckBox
                {
                    Content = Loc.T(text),
                    Foreground = Brushes.White,
                    Margin = new Thickness(0d, topMargin, 0d, 0d),
                    IsChecked = isChecked
                };
            }

            AddSpanningRow(new TextBlock
            {
                Text = Loc.T("Piramide"),
                Foreground = Brushes.White,
                FontSize = 20d,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0d, 0d, 0d, 4d)
            }, 0);
            AddSpanningRow(new TextBlock
            {
                Text = Loc.T("Genera una piramide costruibile con incastri alternati, base opzionale, chiusura superiore e fori tecnici concentrici."),
                Foreground = new SolidColorBrush(Color.FromRgb(180, 190, 200)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0d, 0d, 0d, 12d),
                FontSize = 11d
            }, 1);

            // These are the default dimensions. The kerf starts from the current material's kerf,
            // or 0.1 when none is available.
            TextBox baseSideBox = MakeTextBox("80");
            TextBox pyramidHeightBox = MakeTextBox("90");
            TextBox topSideBox = MakeTextBox("30");
            TextBox thicknessBox = MakeTextBox("3");
            TextBox kerfBox = MakeTextBox(Fmt(GetMaterialKerfOrFallback(0.1)));
            TextBox toleranceBox = MakeTextBox("-0.05");
            TextBox sideTabCountBox = MakeTextBox("3");
            TextBox sideTabWidthBox = MakeTextBox("14");
            TextBox gapBox = MakeTextBox("12");
            TextBox baseHoleDiameterBox = MakeTextBox("10");
            TextBox topHoleDiameterBox = MakeTextBox("8");

            CheckBox flatTopCheck = MakeOption("Senza punta: genera piramide tronca con chiusura piana", false, 6d);
            CheckBox autoTabWidthCheck = MakeOption("Dimensiona automaticamente la larghezza degli incastri", false, 6d);
            CheckBox baseCheck = MakeOption("Genera base/fondo con incastri sui quattro lati", true, 6d);
            CheckBox baseHoleCheck = MakeOption("Foro centrale nella base", false, 6d);
            CheckBox topCapCheck = MakeOption("Genera pannello di chiusura superiore, solo se senza punta", true, 6d);
            CheckBox topHoleCheck = MakeOption("Foro centrale nella chiusura superiore", false, 6d);
            CheckBox centerCheck = MakeOption("Centra automaticamente nell'area macchina", true, 8d);

            // The row indexes must match the row slots above. Two controls placed in the same row
            // would overlap.
            AddFormRow(form, 2, "Lato base", baseSideBox);
            AddFormRow(form, 3, "Altezza piramide", pyramidHeightBox);
            AddFormRow(form, 4, "Lato chiusura superiore", topSideBox);
            AddFormRow(form, 5, "Spessore materiale", thicknessBox);
            AddFormRow(form, 6, "Kerf lama/laser", kerfBox);
            AddFormRow(form, 7, "Tolleranza incastro", toleranceBox);
            AddFormRow(form, 8, "Incastri per lato inclinato", sideTabCountBox);
            AddFormRow(form, 9, "Larghezza incastro", sideTabWidthBox);
            AddSpanningRow(autoTabWidthCheck, 10);
            AddFormRow(form, 11, "Distanza pannelli", gapBox);
            AddSpanningRow(flatTopCheck, 12);
            AddSpanningRow(baseCheck, 13);
            AddSpanningRow(baseHoleCheck, 14);
            AddFormRow(form, 15, "Diametro foro base", baseHoleDiameterBox);
            AddSpanningRow(topCapCheck, 16);
            AddSpanningRow(topHoleCheck, 17);
            AddFormRow(form, 18, "Diametro foro superiore", topHoleDiameterBox);
            AddSpanningRow(centerCheck, 19);
            AddSpanningRow(new TextBlock
            {
                Text = Loc.T("I fori tecnici sono utili per passaggio cavi, lampade o fissaggi. Con larghezza incastri automatica il generatore ricalcola una misura sicura quando cambi dimensioni o numero di incastri."),
                Foreground = new SolidColorBrush(Color.FromRgb(176, 188, 205)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0d, 12d, 0d, 0d),
                FontSize = 11d
            }, 20);

            formScroll.Content = form;
            content.Children.Add(formScroll);

            Border previewPanel = CreateStandardGeneratorPreviewPanel("Anteprima pannelli piramide", out Canvas previewCanvas, out TextBlock previewText);
            content.Children.Add(previewPanel);
            // The split is applied after both children are in content, because it sets grid
            // positions on them and rewrites the columns as the dialog resizes.
            ApplyResponsiveGeneratorSplit(dialog, content, formScroll, previewPanel, 900d);

            // These variables are shared by RefreshPreview and the canvas resize handler. The last
            // valid settings let a resize redraw without reading the boxes again, and
            // hasPreviewSettings stops a redraw after the input has become invalid.
            PyramidGeneratorSettings lastPreviewSettings = default(PyramidGeneratorSettings);
            bool hasPreviewSettings = false;
            // Guards against re-entry: ApplyAutomaticPyramidTabWidth writes the width box, which
            // raises TextChanged and calls RefreshPreview again. The nested call returns at once,
            // and the outer call goes on with the new width.
            bool updatingAutoTabs = false;

            bool TryReadSettings(out PyramidGeneratorSettings settings, out string error)
            {
                return TryReadPyramidSettings(baseSideBox, pyramidHeightBox, topSideBox, thicknessBox, kerfBox, toleranceBox, sideTabCountBox, sideTabWidthBox, gapBox, baseHoleDiameterBox, topHoleDiameterBox,
                    flatTopCheck.IsChecked == true, baseCheck.IsChecked == true, topCapCheck.IsChecked == true, baseHoleCheck.IsChecked == true, topHoleCheck.IsChecked == true,
                    out settings, out error);
            }

            void RefreshPreview()
            {
                if (updatingAutoTabs)
                    return;
                // The automatic width is applied before the settings are read, so the preview and
                // the width check both see the recalculated value.
                if (autoTabWidthCheck.IsChecked == true)
                {
                    updatingAutoTabs = true;
                    try
                    {
                        // The finally block resets the flag even if the call throws; otherwise
                        // every later refresh would return early and the preview would freeze.
                        ApplyAutomaticPyramidTabWidth(baseSideBox, pyramidHeightBox, topSideBox, thicknessBox, sideTabCountBox, sideTabWidthBox, flatTopCheck.IsChecked == true);
                    }
                    finally
                    {
                        updatingAutoTabs = false;
                    }
                }

                // On invalid input the canvas is emptied and the error shown. Marking the settings
                // as missing stops a resize from redrawing an outdated drawing.
                if (!TryReadSettings(out PyramidGeneratorSettings settings, out string error))
                {
                    hasPreviewSettings = false;
                    previewCanvas.Children.Clear();
                    previewText.Text = Loc.T(error);
                    return;
                }

                lastPreviewSettings = settings;
                hasPreviewSettings = true;
                // The items are built fresh on every refresh and used only for drawing. None of
                // them reaches the project.
                RenderGeneratorPreview(previewCanvas, previewText, CreatePyramidGeneratorItems(settings));
            }

            foreach (TextBox textBox in new[] { baseSideBox, pyramidHeightBox, topSideBox, thicknessBox, kerfBox, toleranceBox, sideTabCountBox, sideTabWidthBox, gapBox, baseHoleDiameterBox, topHoleDiameterBox })
            {
                textBox.TextChanged += (_, _) => RefreshPreview();
            }

            // centerCheck is not subscribed, because centring changes only the placement at
            // generation time, not the panels drawn.
            foreach (CheckBox checkBox in new[] { flatTopCheck, autoTabWidthCheck, baseCheck, baseHoleCheck, topCapCheck, topHoleCheck })
            {
                checkBox.Checked += (_, _) => RefreshPreview();
                checkBox.Unchecked += (_, _) => RefreshPreview();
            }

            previewCanvas.SizeChanged += (_, _) =>
            {
                if (hasPreviewSettings)
                    RenderGeneratorPreview(previewCanvas, previewText, CreatePyramidGeneratorItems(lastPreviewSettings));
            };

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0d, 12d, 0d, 0d)
            };
            Button cancelButton = MakeButton("Annulla", false);
            Button generateButton = MakeButton("Genera nel progetto", true);
            buttons.Children.Add(cancelButton);
            buttons.Children.Add(generateButton);
            Grid.SetRow(buttons, 1);
            root.Children.Add(buttons);

            cancelButton.Click += (_, _) => dialog.Close();
            // The settings are validated again here rather than taken from lastPreviewSettings. An
            // error goes to a message box and the dialog stays open. On success the items are
            // added and the dialog closes.
            generateButton.Click += (_, _) =>
            {
                if (!TryReadSettings(out PyramidGeneratorSettings settings, out string error))
                {
                    MessageBox.Show(dialog, Loc.T(error), Loc.T("Generatore piramide"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                AddGeneratorItemsToProject(CreatePyramidGeneratorItems(settings), "Piramide", centerCheck.IsChecked == true);
                dialog.Close();
            };

            dialog.Content = root;
            // The first refresh runs before the modal loop starts, so the preview is already
            // filled when the dialog appears.
            RefreshPreview();
            dialog.ShowDialog();
        }

        /// <summary>
        /// Checks the inputs in a fixed order and stops at the first failure. On failure, settings
        /// stays default and error holds a text that callers pass through Loc.T. The hole diameters
        /// and the top side stay 0 whenever their options are off, which the item builders rely on.
        /// </summary>
        private static bool TryReadPyramidSettings(TextBox baseSideBox, TextBox pyramidHeightBox, TextBox topSideBox, TextBox thicknessBox, TextBox kerfBox, TextBox toleranceBox, TextBox sideTabCountBox, TextBox sideTabWidthBox, TextBox gapBox, TextBox baseHoleDiameterBox, TextBox topHoleDiameterBox, bool isFlatTop, bool includeBase, bool includeTopCap, bool includeBaseHole, bool includeTopHole, out PyramidGeneratorSettings settings, out string error)
        {
            settings = default(PyramidGeneratorSettings);
            error = null;
            if (!TryParsePositive(baseSideBox.Text, out double baseSide) ||
                !TryParsePositive(pyramidHeightBox.Text, out double pyramidHeight) ||
                !TryParsePositive(thicknessBox.Text, out double thickness) ||
                !TryParseNonNegative(kerfBox.Text, out double kerf) ||
                !TryParseSignedJointTolerance(toleranceBox.Text, out double tolerance) ||
                !TryParseNonNegative(gapBox.Text, out double gap))
            {
                error = "Inserisci valori numerici validi. La tolleranza incastro accetta anche valori negativi.";
                return false;
            }

            // Without a flat top the top side stays 0, so the faces meet in a single apex point.
            double topSide = 0d;
            if (isFlatTop)
            {
                if (!TryParsePositive(topSideBox.Text, out topSide))
                {
                    error = "Il lato della chiusura superiore deve essere un numero positivo.";
                    return false;
                }
                // The top must be smaller than the base less two thicknesses. With a base of 80
                // and a thickness of 3, the top must stay below 74.
                if (topSide >= baseSide - thickness * 2d)
                {
                    error = "Il lato superiore deve essere più piccolo del lato base.";
                    return false;
                }
            }

            // The count is parsed with the invariant culture and must be from 1 to 8. Blank or
            // null text fails the parse.
            if (!int.TryParse((sideTabCountBox.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int sideTabCount) || sideTabCount < 1 || sideTabCount > 8)
            {
                error = "Gli incastri per lato inclinato devono essere tra 1 e 8.";
                return false;
            }

            if (!TryParsePositive(sideTabWidthBox.Text, out double sideTabWidth))
            {
                error = "Larghezza incastro non valida.";
                return false;
            }

            // With a thickness of 3, the base must be at least 24 and the height at least 18, so
            // the defaults of 80 and 90 pass.
            if (baseSide < thickness * 8d || pyramidHeight < thickness * 6d)
            {
                error = "Piramide troppo piccola rispetto allo spessore materiale.";
                return false;
            }

            // Worked example with the defaults and a pointed top: halfInset is 40 and slantHeight
            // is √9700 ≈ 98.5. The next root is √11300 ≈ 106.3, which is capped by the base at 80,
            // and 12 is taken off to leave 68. Three joints of 14 use 42 of that, so the check
            // passes.
            double halfInset = (baseSide - topSide) * 0.5;
            double slantHeight = Math.Sqrt(pyramidHeight * pyramidHeight + Math.Pow(halfInset, 2d));
            double usableSideLength = Math.Min(Math.Sqrt(slantHeight * slantHeight + Math.Pow(halfInset, 2d)), baseSide) - thickness * 4d;
            if (sideTabWidth * sideTabCount > usableSideLength)
            {
                error = $"Incastri laterali troppo larghi: {sideTabCount} × {Fmt(sideTabWidth)} mm superano lo spazio utile sul lato inclinato.";
                return false;
            }

            // The female slot sizes are the tab width and the thickness, each shifted by the
            // delta. With a thickness of 3, the width must stay at least 1.8 and the thickness at
            // least 1.35, so any delta below −1.65 is rejected.
            double femaleJointDelta = GetPyramidFemaleJointDelta(kerf, tolerance);
            if (sideTabWidth + femaleJointDelta < Math.Max(1d, thickness * 0.6) || thickness + femaleJointDelta < Math.Max(0.8, thickness * 0.45))
            {
                error = "Tolleranza/kerf rendono gli incastri femmina troppo piccoli. Riduci il valore negativo.";
                return false;
            }

            double baseHoleDiameter = 0d;
            // The base hole is checked only when the base itself is generated. It must be smaller
            // than the base less six thicknesses, which is 62 with the defaults.
            if (includeBase && includeBaseHole)
            {
                if (!TryParsePositive(baseHoleDiameterBox.Text, out baseHoleDiameter) || baseHoleDiameter >= baseSide - thickness * 6d)
                {
                    error = "Il foro base deve essere positivo e lasciare materiale sufficiente attorno agli incastri.";
                    return false;
                }
            }

            double topHoleDiameter = 0d;
            // The top hole needs a flat top, a top cap and the hole option all together. It must
            // stay below the top side less three thicknesses, so 21 for a top of 30 and a
            // thickness of 3.
            if (isFlatTop && includeTopCap && includeTopHole)
            {
                if (!TryParsePositive(topHoleDiameterBox.Text, out topHoleDiameter) || topHoleDiameter >= topSide - thickness * 3d)
                {
                    error = "Il foro superiore deve essere positivo e più piccolo del pannello di chiusura.";
                    return false;
                }
            }

            settings = new PyramidGeneratorSettings(baseSide, pyramidHeight, topSide, thickness, kerf, tolerance, sideTabCount, sideTabWidth, gap, isFlatTop, includeBase, includeTopCap, includeBaseHole, baseHoleDiameter, includeTopHole, topHoleDiameter);
            return true;
        }

        /// <summary>
        /// Lays out the panels in local coordinates: base, then the optional top cap, then faces 1
        /// and 2 on the first row, and faces 3 and 4 on a second row starting at x = 0. With the
        /// defaults and a pointed top, the base sits at x 0 and the faces at x 92 and 184. A hole
        /// is a separate circle item that shares a new group id with its panel, so each call,
        /// preview included, makes new ids.
        /// </summary>
        private static List<WorkspaceItem> CreatePyramidGeneratorItems(PyramidGeneratorSettings settings)
        {
            List<WorkspaceItem> items = new List<WorkspaceItem>();
            double baseSide = settings.BaseSide;
            double topSide = settings.TopSide;
            double faceHeight = settings.FaceHeight;
            double gap = settings.Gap;
            double x = 0d;
            double y = 0d;

            if (settings.IncludeBase)
            {
                WorkspaceItem basePanel = CreatePyramidPolylineItem("Piramide - base con incastri", x, y, BuildPyramidBaseWithJoints(settings), true, OperationKind.Cut);
                if (settings.IncludeBaseHole)
                {
                    // The "N" format gives the GUID as 32 hex digits without hyphens. Setting the
                    // same id on the panel and its circle is what ties the two together as one
                    // compound.
                    string groupId = Guid.NewGuid().ToString("N");
                    basePanel.BooleanCompoundGroupId = groupId;
                    items.Add(basePanel);
                    // The circle is centred on the square panel, because its centre is the panel's
                    // origin plus half the side on both axes.
                    WorkspaceItem baseHole = CreatePyramidCircleItem("Piramide - foro base", x + baseSide * 0.5, y + baseSide * 0.5, settings.BaseHoleDiameter);
                    baseHole.BooleanCompoundGroupId = groupId;
                    items.Add(baseHole);
                }
                else
                {
                    items.Add(basePanel);
                }
                x += baseSide + gap;
            }

            if (settings.IsFlatTop && settings.IncludeTopCap)
            {
                // The top cap is a plain square with no joints, generated only for a flat-top
                // pyramid.
                WorkspaceItem topCap = CreatePyramidPolylineItem("Piramide - chiusura piana superiore", x, y, BuildPyramidRectanglePoints(topSide, topSide), true, OperationKind.Cut);
                if (settings.IncludeTopHole)
                {
                    string groupId = Guid.NewGuid().ToString("N");
                    topCap.BooleanCompoundGroupId = groupId;
                    items.Add(topCap);
                    WorkspaceItem topHole = CreatePyramidCircleItem("Piramide - foro superiore", x + topSide * 0.5, y + topSide * 0.5, settings.TopHoleDiameter);
                    topHole.BooleanCompoundGroupId = groupId;
                    items.Add(topHole);
                }
                else
                {
                    items.Add(topCap);
                }
                x += topSide + gap;
            }

            for (int face = 0; face < 4; face++)
            {
                // The second row steps down by the tallest first-row panel plus two thicknesses
                // plus the gap. Each face advances x by baseSide + gap, since the bottom edge is
                // the widest part.
                if (face == 2)
                {
                    x = 0d;
                    y += Math.Max(faceHeight, Math.Max(settings.IncludeBase ? baseSide : 0d, settings.IsFlatTop && settings.IncludeTopCap ? topSide : 0d)) + settings.Thickness * 2d + gap;
                }
                // All four faces share one outline. A new point list is built for each face so
                // that no two items share the same list.
                items.Add(CreatePyramidPolylineItem($"Piramide - faccia {face + 1} incastri laterali", x, y, BuildPyramidFaceWithSideJoints(settings), true, OperationKind.Cut));
                x += baseSide + gap;
            }
            return items;
        }

        /// <summary>
        /// Approximates a circle with 128 points spaced 2π/128 apart, starting at the top (angle
        /// −π/2). The points are local to a diameter-sized box, and X and Y shift that box so its
        /// centre lands on (centerX, centerY). The first point is not repeated; IsClosedPolyline
        /// marks the shape as closed instead.
        /// </summary>
        private static WorkspaceItem CreatePyramidCircleItem(string name, double centerX, double centerY, double diameter)
        {
            double radius = diameter * 0.5;
            List<Point> points = new List<Point>(128);
            for (int i = 0; i < 128; i++)
            {
                double angle = -Math.PI / 2d + 2d * Math.PI * i / 128d;
                points.Add(new Point(radius + Math.Cos(angle) * radius, radius + Math.Sin(angle) * radius));
            }
            return new WorkspaceItem
            {
                Kind = WorkspaceItemKind.Polyline,
                X = centerX - radius,
                Y = centerY - radius,
                Width = diameter,
                Height = diameter,
                IsClosedPolyline = true,
                PolylinePoints = points,
                Name = name,
                Operation = OperationKind.Cut
            };
        }

        /// <summary>
        /// Builds one face as a trapezoid, or as a triangle when the top is pointed, with its
        /// bottom edge at y = faceHeight. With a base of 80 and a top of 30, the top edge runs from
        /// x 25 to x 55. Without a flat top, both top corners become the apex at x 40. The edges
        /// are traced left side up, then across the top, then right side down, then along the
        /// bottom back to the start. The same point, at 58% of the height on the centre line, is
        /// passed to every jointed edge as the face's interior.
        /// </summary>
        private static List<Point> BuildPyramidFaceWithSideJoints(PyramidGeneratorSettings settings)
        {
            double baseSide = settings.BaseSide;
            double topSide = settings.TopSide;
            double faceHeight = settings.FaceHeight;
            double topLeftX = (baseSide - topSide) * 0.5;
            double topRightX = topLeftX + topSide;
            Point bottomLeft = new Point(0d, faceHeight);
            Point topLeft = settings.IsFlatTop ? new Point(topLeftX, 0d) : new Point(baseSide * 0.5, 0d);
            Point topRight = settings.IsFlatTop ? new Point(topRightX, 0d) : topLeft;
            Point bottomRight = new Point(baseSide, faceHeight);
            Point interiorReference = new Point(baseSide * 0.5, faceHeight * 0.58);

            List<Point> points = new List<Point>();
            AddPyramidEdgeWithJoints(points, bottomLeft, topLeft, interiorReference, settings, true, true);
            // Only a flat top adds the plain top edge between the two top corners. On a pointed
            // face those corners are the same point, so the right edge starts at the apex.
            if (settings.IsFlatTop)
            {
                AddPlainEdge(points, topLeft, topRight, false);
                AddPyramidEdgeWithJoints(points, topRight, bottomRight, interiorReference, settings, false, false);
            }
            else
            {
                AddPyramidEdgeWithJoints(points, topRight, bottomRight, interiorReference, settings, false, false);
            }
            AddPyramidEdgeWithJoints(points, bottomRight, bottomLeft, interiorReference, settings, false, false);
            // Appending the start point closes the outline before it is moved by
            // NormalizePolylineToBounds and cleaned by RemoveConsecutiveDuplicatePoints.
            points.Add(bottomLeft);
            NormalizePolylineToBounds(points, out _, out _, out _, out _);
            return RemoveConsecutiveDuplicatePoints(points);
        }

        /// <summary>
        /// Builds the base square with joints on all four edges, traced from the top-left corner
        /// across, down, back and up again, with the centre as the interior point. Only the first
        /// edge gets true as its last argument.
        /// </summary>
        private static List<Point> BuildPyramidBaseWithJoints(PyramidGeneratorSettings settings)
        {
            double side = settings.BaseSide;
            Point topLeft = new Point(0d, 0d);
            Point topRight = new Point(side, 0d);
            Point bottomRight = new Point(side, side);
            Point bottomLeft = new Point(0d, side);
            Point center = new Point(side / 2d, side / 2d);

            List<Point> points = new List<Point>();
            AddPyramidEdgeWithJoints(points, topLeft, topRight, center, settings, true, true);
            AddPyramidEdgeWithJoints(points, topRight, bottomRight, center, settings, true, false);
            AddPyramidEdgeWithJoints(points, bottomRight, bottomLeft, center, settings, true, false);
            AddPyramidEdgeWithJoints(points, bottomLeft, topLeft, center, settings, true, false);
            points.Add(topLeft);
            NormalizePolylineToBounds(points, out _, out _, out _, out _);
            return RemoveConsecutiveDuplicatePoints(points);
        }

        private readonly partial struct PyramidGeneratorSettings
        {
            /// <summary>
            /// Assigns every argument unchanged and checks nothing, so the ranges the generators
            /// rely on come only from TryReadPyramidSettings.
            /// </summary>
            public PyramidGeneratorSettings(double baseSide, double pyramidHeight, double topSide, double thickness, double kerf, double tolerance, int sideTabCount, double sideTabWidth, double gap, bool isFlatTop, bool includeBase, bool includeTopCap, bool includeBaseHole, double baseHoleDiameter, bool includeTopHole, double topHoleDiameter)
            {
                BaseSide = baseSide;
                PyramidHeight = pyramidHeight;
                TopSide = topSide;
                Thickness = thickness;
                Kerf = kerf;
                Tolerance = tolerance;
                SideTabCount = sideTabCount;
                SideTabWidth = sideTabWidth;
                Gap = gap;
                IsFlatTop = isFlatTop;
                IncludeBase = includeBase;
                IncludeTopCap = includeTopCap;
                IncludeBaseHole = includeBaseHole;
                BaseHoleDiameter = baseHoleDiameter;
                IncludeTopHole = includeTopHole;
                TopHoleDiameter = topHoleDiameter;
            }
        }

        /// <summary>
        /// A slot item belongs to the item its anchor id names.
        /// </summary>
        private static bool IsSlotAttachedToItem(WorkspaceItem candidate, WorkspaceItem item) =>
            candidate.IsSlotItem && string.Equals(candidate.SlotAnchorItemId, item.Id, StringComparison.Ordinal);

        /// <summary>
        /// Forgets the broken marks of the item's own length and angle dimensions, so a removed
        /// item leaves none behind.
        /// </summary>
        private void ClearConstructionParametricConstraintHealthForItem(WorkspaceItem item)
        {
            // An item without geometric constraints has nothing to clear.
            if (item.ConstructionGeometricConstraints == null)
                return;

            // Only ids of this item's own constraints are removed; broken marks belonging to other
            // items stay.
            foreach (var constraint in item.ConstructionGeometricConstraints)
                _brokenConstructionParametricConstraintIds.Remove(constraint.Id);
        }

        /// <summary>
        /// The bordered white preview used beside the generator forms: a title above, the drawing
        /// canvas, and a summary line below.
        /// </summary>
        private Border CreateStandardGeneratorPreviewPanel(string title, out Canvas previewCanvas, out TextBlock previewText)
        {
            // The canvas clips to its bounds, so outlines that overflow the preview area are cut
            // off at its edge.
            previewCanvas = new Canvas
            {
                Margin = new Thickness(8d),
                ClipToBounds = true,
                Background = Brushes.White
            };
            previewText = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(60, 66, 76)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8d, 0d, 8d, 8d),
                FontSize = 11d
            };
            TextBlock titleText = new TextBlock
            {
                Text = Loc.T(title),
                Foreground = new SolidColorBrush(Color.FromRgb(32, 36, 42)),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8d, 8d, 8d, 0d)
            };
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(titleText, Dock.Top);
            DockPanel.SetDock(previewText, Dock.Bottom);
            panel.Children.Add(titleText);
            panel.Children.Add(previewText);
            // The canvas is added last because a DockPanel by default stretches its last child
            // over the space left between the title and the summary line.
            panel.Children.Add(previewCanvas);
            return new Border
            {
                Margin = new Thickness(8d, 0d, 0d, 0d),
                Background = Brushes.White,
                BorderBrush = TryFindResource("InnerDividerBrush") as Brush ?? Brushes.Gray,
                BorderThickness = new Thickness(1d),
                CornerRadius = new CornerRadius(8d),
                ClipToBounds = true,
                Child = panel
            };
        }

        /// <summary>
        /// Puts the form beside the preview, or above it when the dialog is narrower than
        /// breakpointWidth, and keeps doing so as the dialog is resized.
        /// </summary>
        private static void ApplyResponsiveGeneratorSplit(Window dialog, Grid content, FrameworkElement form, FrameworkElement preview, double breakpointWidth)
        {
            // These column and row definitions exist only so that Arrange has two of each to
            // rewrite; their first sizes are overwritten straight away.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(370d) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0d) });

            void Arrange()
            {
                // Before the first layout ActualWidth is 0, so the requested Width decides.
                double dialogWidth = dialog.ActualWidth > 0 ? dialog.ActualWidth : dialog.Width;
                // With a breakpoint of 900, a dialog 1080 wide shows the form and preview side by
                // side, while one 800 wide stacks them.
                bool oneColumn = dialogWidth < breakpointWidth;
                content.ColumnDefinitions[0].Width = oneColumn ? new GridLength(1d, GridUnitType.Star) : new GridLength(370d);
                content.ColumnDefinitions[1].Width = oneColumn ? new GridLength(0d) : new GridLength(1d, GridUnitType.Star);
                content.RowDefinitions[0].Height = oneColumn ? GridLength.Auto : new GridLength(1d, GridUnitType.Star);
                // Stacked, the preview takes the star row below the form; side by side, that row
                // collapses to zero height.
                content.RowDefinitions[1].Height = oneColumn ? new GridLength(1d, GridUnitType.Star) : new GridLength(0d);

                Grid.SetColumn(form, 0);
                Grid.SetRow(form, 0);
                Grid.SetColumnSpan(form, oneColumn ? 2 : 1);
                form.Margin = oneColumn ? new Thickness(0d, 0d, 0d, 12d) : new Thickness(0d, 0d, 8d, 0d);
                // Stacked, the form takes 44 % of the dialog height, kept between 230 and 330.
                form.MaxHeight = oneColumn ? Math.Max(230d, Math.Min(330d, dialog.ActualHeight * 0.44)) : double.PositiveInfinity;

                Grid.SetColumn(preview, oneColumn ? 0 : 1);
                Grid.SetRow(preview, oneColumn ? 1 : 0);
                Grid.SetColumnSpan(preview, oneColumn ? 2 : 1);
            }

            // Re-arranging on every size change lets the layout switch back and forth as the user
            // resizes across the breakpoint.
            dialog.SizeChanged += (_, _) => Arrange();
            Arrange();
        }

        /// <summary>
        /// Sets the joint width so the joints and the equal gaps between them fill the usable
        /// slanted edge, the same length TryReadPyramidSettings checks, in half-millimetre
        /// steps. Unreadable sizes leave the width box as it is.
        /// </summary>
        private static void ApplyAutomaticPyramidTabWidth(TextBox baseSideBox, TextBox pyramidHeightBox, TextBox topSideBox, TextBox thicknessBox, TextBox sideTabCountBox, TextBox sideTabWidthBox, bool isFlatTop)
        {
            // Uses the same parsing rules as TryReadPyramidSettings but returns silently on any
            // failure, because the validation error is reported later by the settings read.
            if (!TryParsePositive(baseSideBox.Text, out double baseSide) ||
                !TryParsePositive(pyramidHeightBox.Text, out double pyramidHeight) ||
                !TryParsePositive(thicknessBox.Text, out double thickness) ||
                !int.TryParse((sideTabCountBox.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int sideTabCount) ||
                sideTabCount < 1)
                return;

            double topSide = 0d;
            if (isFlatTop && !TryParsePositive(topSideBox.Text, out topSide))
                return;

            double halfInset = (baseSide - topSide) * 0.5;
            double slantHeight = Math.Sqrt(pyramidHeight * pyramidHeight + Math.Pow(halfInset, 2d));
            double usableSideLength = Math.Min(Math.Sqrt(slantHeight * slantHeight + Math.Pow(halfInset, 2d)), baseSide) - thickness * 4d;
            // Splits the usable length into one joint and one gap for each joint, then rounds down
            // to half a millimetre. For a usable length of 68 and 3 joints, 68 / 6 is 11.33,
            // doubled is 22.67, floored is 22 and halved is 11.
            double width = Math.Floor(usableSideLength / (2d * sideTabCount) * 2d) / 2d;
            // A base too small for the four-thickness margin gives a zero or negative length, and
            // the box is then left unchanged.
            if (width <= 0d)
                return;

            string text = Fmt(width);
            // The box is written only when the text differs, so repeating the same value raises no
            // extra TextChanged.
            if (!string.Equals(sideTabWidthBox.Text, text, StringComparison.Ordinal))
                sideTabWidthBox.Text = text;
        }

        /// <summary>
        /// Draws the generated outlines and reports their overall size and whether it fits the
        /// machine area with 10 mm to spare on each axis.
        /// </summary>
        private void RenderGeneratorPreview(Canvas previewCanvas, TextBlock previewText, List<WorkspaceItem> items)
        {
            // The canvas is drawn before the empty check, so an empty list still clears the old
            // drawing and shows the placeholder.
            DrawGeneratorItemsPreview(previewCanvas, items, "Nessun percorso da mostrare.");
            if (items.Count == 0)
            {
                previewText.Text = Loc.T("Nessun percorso da mostrare.");
                return;
            }

            Rect bounds = GetGeneratedItemsBounds(items);
            (double machineWidth, double machineHeight) = GetConfiguredMachineArea();
            // With a machine area of 400 × 300, the layout fits only up to 390 × 290.
            bool fitsMachine = bounds.Width <= machineWidth - 10.0 && bounds.Height <= machineHeight - 10.0;
            previewText.Text = Loc.F("{0} pannelli · ingombro {1} × {2} mm · area macchina: {3}.", items.Count, Fmt(bounds.Width), Fmt(bounds.Height), fitsMachine ? Loc.T("OK") : Loc.T("FUORI"));
        }

        /// <summary>
        /// Places the generated items (centred on the machine when asked) and adds them as one undo
        /// step, selecting the first. A refused placement adds nothing.
        /// </summary>
        private void AddGeneratorItemsToProject(List<WorkspaceItem> items, string generatorName, bool centerOnMachine)
        {
            // Placement may move the items or refuse them. The undo snapshot is taken only after
            // placement succeeds, so a refused generation leaves no empty undo step.
            if (!TryPlaceGeneratedItems(items, centerOnMachine, Loc.T(generatorName)))
                return;

            // One snapshot before the loop makes all the generated panels disappear together with
            // a single undo.
            SaveStateForUndo("AddGeneratorItemsToProject");
            foreach (WorkspaceItem item in items)
                AddWorkspaceItem(item, true, true);

            // Selecting the first item gives immediate feedback; for the pyramid this is the base
            // panel when one was generated.
            if (items.Count > 0)
                SelectItem(items[0]);

            UpdateStatus(Loc.F("{0} generata: {1} pannelli aggiunti al progetto.", Loc.T(generatorName), items.Count));
        }
    }
}
