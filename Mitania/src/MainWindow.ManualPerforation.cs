/*
 * Handles two ways of giving cut paths a tab or perforation pattern. The first is a modal dialog
 * that applies tabs or perforation to the current selection. The second is a manual drawing mode
 * in which lines drawn one after another are chained into a draft and turned into one perforated
 * polyline when a segment ends on another item's edge. The draft state lives in
 * _pendingManualPerforationLine, _manualPerforationDraftActive, _manualPerforationDraftPoints and
 * _manualPerforationDraftItems. GetManualPerforationCreationStartPoint picks where each new line
 * begins, and HandlePendingManualPerforationSegment takes the finished line and may call
 * FinalizeManualPerforationDraft. Boundary snapping goes through
 * TryFindManualPerforationBoundaryHit, which walks item edges from
 * EnumerateManualPerforationBoundarySegments and projects onto them with ProjectPointOnSegment.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System.Windows.Threading;
using Mitania.Licensing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Window = System.Windows.Window;
using Canvas = System.Windows.Controls.Canvas;
using IOPath = System.IO.Path;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Mitania
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Builds the dialog in code and keeps its controls on an AssistedCutDialogState instance,
        /// so that object's handlers and ApplyToSelection can read them. Nothing is written to the
        /// items until Apply passes validation.
        /// </summary>
        private void OpenAssistedCutSettings_Click(object sender, RoutedEventArgs e)
        {
            // When the feature check fails, the method returns before any draft or runtime state
            // is touched.
            if (!EnsureFeatureAvailable(ProductFeature.AdvancedCam, "Ponticelli e taglio tratteggiato"))
            {
                return;
            }

            _appConfig.Normalize();
            // Opening the dialog discards any half-drawn manual perforation chain together with
            // its guide segments and leaves pending mode. A stale chain can then no longer be
            // finalized from a later line.
            ClearManualPerforationDraft(removeDraftItems: true);
            _pendingManualPerforationLine = false;
            EnsureCutTabsRuntimeState();
            EnsurePerforationRuntimeState();

            var selectedItems = GetSelectedItems();
            // Each brush falls back to a fixed color when the theme resource is missing, so the
            // dialog still renders. The two styles may stay null and are handled further down.
            var dialogBg = TryFindResource("PanelBackgroundBrush") as Brush ?? new SolidColorBrush(MediaColor.FromRgb(31, 35, 41));
            var panelBg = TryFindResource("SecondaryPanelBackgroundBrush") as Brush ?? new SolidColorBrush(MediaColor.FromRgb(41, 47, 55));
            var border = TryFindResource("AppBorderBrush") as Brush ?? new SolidColorBrush(MediaColor.FromRgb(78, 88, 102));
            var primaryText = TryFindResource("PrimaryTextBrush") as Brush ?? MediaBrushes.WhiteSmoke;
            var secondaryText = TryFindResource("SecondaryTextBrush") as Brush ?? new SolidColorBrush(MediaColor.FromRgb(190, 198, 210));
            var warningText = TryFindResource("WarningPanelTextBrush") as Brush ?? new SolidColorBrush(MediaColor.FromRgb(255, 210, 120));
            var inputStyle = TryFindResource("SmallDarkTextBoxStyle") as Style;
            var buttonStyle = TryFindResource("SidebarButtonStyle") as Style;

            var dialog = new Window
            {
                Title = Loc.T("Ponticelli e taglio tratteggiato"),
                Owner = this,
                Width = 520,
                MinHeight = 390,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = dialogBg
            };
            // This single state object is shared by the switch handlers, the key handler, the row
            // helper and the Apply click below.
            var cut = new AssistedCutDialogState { owner = this, dialog = dialog };

            var root = new StackPanel { Margin = new Thickness(16) };
            var title = new TextBlock
            {
                Text = Loc.T("Ponticelli e taglio tratteggiato"),
                Foreground = primaryText,
                FontWeight = FontWeights.Bold,
                FontSize = 16,
                Margin = new Thickness(0, 0, 0, 6)
            };

            // The help text is picked by selection size: 0, 1 or more. In the fallback text for
            // more than one item, the count is formatted with invariant culture, so 3 selected
            // items give "a 3 oggetti selezionati".
            var help = new TextBlock
            {
                Text = selectedItems.Count switch
                {
                    0 => Loc.K("CAM.Assisted.HelpNone"),
                    1 => Loc.K("CAM.Assisted.HelpOne"),
                    _ => Loc.F("CAM.Assisted.HelpMany", $"Applica ponticelli o taglio tratteggiato a {selectedItems.Count.ToString(CultureInfo.InvariantCulture)} oggetti selezionati. Se non usi questo comando, il taglio resta normale.")
                },
                Foreground = secondaryText,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };

            var modeBorder = new Border
            {
                Background = panelBg,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var modeStack = new StackPanel();

            // The Count check matters because All returns true on an empty sequence. Without it,
            // an empty selection would start with perforation on instead of tabs.
            bool allSelectedIntricatePerforation =
                selectedItems.Count > 0 &&
                selectedItems.All(ItemUsesPerforation);

            // The flag is cleared before the switches exist and before any handler is attached to
            // them.
            cut.updatingCutPatternSwitches = false;
            cut.tabsSwitch = new CheckBox
            {
                Content = Loc.T("Ponticelli sul contorno della selezione"),
                Foreground = primaryText,
                Margin = new Thickness(0, 0, 0, 8),
                IsChecked = !allSelectedIntricatePerforation
            };

            cut.perforationSwitch = new CheckBox
            {
                Content = Loc.T("Taglio tratteggiato / perforazione sulla selezione"),
                Foreground = primaryText,
                IsChecked = allSelectedIntricatePerforation
            };

            modeStack.Children.Add(cut.tabsSwitch);
            modeStack.Children.Add(cut.perforationSwitch);
            modeBorder.Child = modeStack;

            cut.form = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            cut.form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cut.form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            // Four rows, matching the cut.AddFormRow indices 0..3.
            for (int i = 0; i < 4; i++)
            {
                cut.form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            // Initial field values come from the first selected item that has a cut pattern, else
            // the first selected item, else nothing. Each pair falls back to the runtime defaults
            // when that item does not use the matching mode. For example, an item using only
            // perforation shows its own cut and gap but _cutTabsRuntimeWidthMm and
            // _cutTabsRuntimeCount for the tab fields.
            var first = selectedItems.FirstOrDefault(ItemHasCutPattern) ?? selectedItems.FirstOrDefault();

            double currentTabWidth = first != null && ItemUsesTabs(first) ? first.CutPatternTabWidthMm : _cutTabsRuntimeWidthMm;
            int currentTabCount = first != null && ItemUsesTabs(first) ? first.CutPatternTabCount : _cutTabsRuntimeCount;
            double currentPerfCut = first != null && ItemUsesPerforation(first) ? first.CutPatternPerforationCutMm : _perforationRuntimeCutMm;
            double currentPerfGap = first != null && ItemUsesPerforation(first) ? first.CutPatternPerforationGapMm : _perforationRuntimeGapMm;

            cut.tabWidthLabel = new TextBlock
            {
                Text = Loc.T("Larghezza ponticello (mm)"),
                Foreground = secondaryText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 8)
            };

            cut.tabWidthBox = new TextBox
            {
                Text = Fmt(currentTabWidth),
                Margin = new Thickness(0, 0, 0, 8),
                MinWidth = 100
            };

            cut.tabCountLabel = new TextBlock
            {
                Text = Loc.T("Numero ponticelli"),
                Foreground = secondaryText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 12)
            };

            cut.tabCountBox = new TextBox
            {
                Text = currentTabCount.ToString(CultureInfo.InvariantCulture),
                Margin = new Thickness(0, 0, 0, 12),
                MinWidth = 100
            };

            cut.perfCutLabel = new TextBlock
            {
                Text = Loc.T("Tratto tagliato (mm)"),
                Foreground = secondaryText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 8)
            };

            cut.perfCutBox = new TextBox
            {
                Text = Fmt(currentPerfCut),
                Margin = new Thickness(0, 0, 0, 8),
                MinWidth = 100
            };

            cut.perfGapLabel = new TextBlock
            {
                Text = Loc.T("Spazio non tagliato (mm)"),
                Foreground = secondaryText,
                VerticalAlignment = VerticalAlignment.Center
            };

            cut.perfGapBox = new TextBox
            {
                Text = Fmt(currentPerfGap),
                MinWidth = 100
            };

            // With a shared input style the boxes take it whole; otherwise only background, text
            // and border colors are set by hand.
            foreach (var tb in new[] { cut.tabWidthBox, cut.tabCountBox, cut.perfCutBox, cut.perfGapBox })
            {
                if (inputStyle != null)
                {
                    tb.Style = inputStyle;
                }
                else
                {
                    tb.Background = panelBg;
                    tb.Foreground = primaryText;
                    tb.BorderBrush = border;
                }
            }

            // Label in column 0 and box in column 1, one row per parameter.
            cut.AddFormRow(cut.tabWidthLabel, cut.tabWidthBox, 0);
            cut.AddFormRow(cut.tabCountLabel, cut.tabCountBox, 1);
            cut.AddFormRow(cut.perfCutLabel, cut.perfCutBox, 2);
            cut.AddFormRow(cut.perfGapLabel, cut.perfGapBox, 3);

            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            var cancelButton = new Button { Content = Loc.T("Annulla"), Width = 92, Margin = new Thickness(0, 0, 8, 0) };
            cut.applyButton = new Button { Content = Loc.T("Applica alla selezione"), Width = 170 };

            if (buttonStyle != null)
            {
                cancelButton.Style = buttonStyle;
                cut.applyButton.Style = buttonStyle;
            }

            // Handlers are attached only after the initial IsChecked values are set, so building
            // the controls raises no Checked events. The two update calls then sync visibility and
            // the button text to that starting state by hand.
            cut.tabsSwitch.Checked += cut.TabsSwitch_Checked;
            cut.perforationSwitch.Checked += cut.PerforationSwitch_Checked;
            cut.tabsSwitch.Unchecked += cut.TabsSwitch_Unchecked;
            cut.perforationSwitch.Unchecked += cut.PerforationSwitch_Unchecked;
            cut.UpdatePatternVisibility();
            cut.UpdateApplyButtonText();

            cancelButton.Click += (_, _) => dialog.Close();
            cut.applyButton.Click += (_, _) =>
            {
                // With both switches off the dialog stays open and only a status and log message
                // are shown.
                if ((cut.tabsSwitch.IsChecked != true) && (cut.perforationSwitch.IsChecked != true))
                {
                    UpdateStatus(Loc.T("Attiva i ponticelli o il taglio tratteggiato."));
                    AppendMainLaserLog(Loc.T("Attiva i ponticelli o il taglio tratteggiato."));
                    return;
                }

                // Only the fields of an enabled mode are checked. Commas become periods so that
                // "2,5" parses as 2.5 under invariant culture.
                if (cut.perforationSwitch.IsChecked == true &&
                    (!double.TryParse(cut.perfCutBox.Text.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out double perfCut) ||
                     !double.TryParse(cut.perfGapBox.Text.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out double perfGap)))
                {
                    UpdateStatus(Loc.K("Validation.InvalidValues"));
                    return;
                }

                // The tab count is parsed as a plain integer without comma replacement, so "3.0"
                // or "3,0" is rejected.
                if (cut.tabsSwitch.IsChecked == true &&
                    (!double.TryParse(cut.tabWidthBox.Text.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out double tabWidth) ||
                     !int.TryParse(cut.tabCountBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tabCount)))
                {
                    UpdateStatus(Loc.K("Validation.InvalidValues"));
                    return;
                }

                // The draft is cleared again right before applying. Setting DialogResult to true
                // then closes the modal window.
                ClearManualPerforationDraft(removeDraftItems: true);
                _pendingManualPerforationLine = false;
                cut.ApplyToSelection();
                dialog.DialogResult = true;
            };

            // All four numeric boxes share one key handler on the dialog state.
            cut.tabWidthBox.KeyDown += cut.Dialog_KeyDown;
            cut.tabCountBox.KeyDown += cut.Dialog_KeyDown;
            cut.perfCutBox.KeyDown += cut.Dialog_KeyDown;
            cut.perfGapBox.KeyDown += cut.Dialog_KeyDown;

            buttons.Children.Add(cancelButton);
            buttons.Children.Add(cut.applyButton);

            root.Children.Add(title);
            root.Children.Add(help);
            root.Children.Add(modeBorder);
            root.Children.Add(cut.form);
            root.Children.Add(buttons);
            dialog.Content = root;
            // ShowDialog blocks until the window closes; its result is not read here, since the
            // work is done inside the Apply handler.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Picks where a new line starts. While a draft chain is active it continues from the
        /// chain's last point, so segments join end to end. In pending mode with no chain yet, it
        /// snaps to another item's edge within the hit tolerance, else to a CAD point. Outside
        /// pending mode it uses ordinary node snapping with a grid fallback.
        /// </summary>
        private Point GetManualPerforationCreationStartPoint(Point canvasPoint)
        {
            if (_pendingManualPerforationLine && _manualPerforationDraftActive && _manualPerforationDraftPoints.Count > 0)
            {
                return _manualPerforationDraftPoints[_manualPerforationDraftPoints.Count - 1];
            }

            if (_pendingManualPerforationLine)
            {
                if (TryFindManualPerforationBoundaryHit(canvasPoint, null, out Point boundaryPoint, out _))
                {
                    return boundaryPoint;
                }

                return SnapToCadPoint(canvasPoint, null);
            }

            return SnapToExistingNode(canvasPoint, null, snapToGridFallback: true);
        }

        private void HandlePendingManualPerforationSegment(WorkspaceItem lineItem)
        {
            // Lines drawn outside pending perforation mode, and items that are not lines, are left
            // untouched.
            if (!_pendingManualPerforationLine || lineItem.Kind != WorkspaceItemKind.Line)
            {
                return;
            }

            // A value of zero or less falls back to 6 mm cut and 2 mm gap, and all values are
            // clamped to 0.1..200. For example, a pending cut of 0 becomes 6, 500 becomes 200 and
            // 0.05 becomes 0.1.
            double cut = Math.Clamp(_pendingManualPerforationCutMm <= 0 ? 6.0 : _pendingManualPerforationCutMm, 0.1, 200.0);
            double gap = Math.Clamp(_pendingManualPerforationGapMm <= 0 ? 2.0 : _pendingManualPerforationGapMm, 0.1, 200.0);

            // A line item stores its start in X and Y and a signed extent in Width and Height, so
            // its end is start plus extent.
            Point segmentStart = new Point(lineItem.X, lineItem.Y);
            Point segmentEndCandidate = new Point(lineItem.X + lineItem.Width, lineItem.Y + lineItem.Height);

            // The end snaps to the nearest edge of another item, leaving out this line and earlier
            // draft segments. Only when no edge is within tolerance does it fall back to CAD
            // snapping.
            bool boundaryHit = TryFindManualPerforationBoundaryHit(segmentEndCandidate, lineItem, out Point snappedSegmentEnd, out WorkspaceItem? boundaryItem);
            Point segmentEndAbs = boundaryHit
                ? snappedSegmentEnd
                : SnapToCadPoint(segmentEndCandidate, lineItem);

            // The first segment opens a new chain seeded with its own start point, so the check
            // just below does not add it twice.
            if (!_manualPerforationDraftActive)
            {
                _manualPerforationDraftActive = true;
                _manualPerforationDraftPoints.Clear();
                _manualPerforationDraftItems.Clear();
                _manualPerforationDraftPoints.Add(segmentStart);
            }

            // A start that ArePointsNear does not match to the chain's last point, at 0.01
            // tolerance, is added as an extra vertex instead of being dropped.
            if (_manualPerforationDraftPoints.Count == 0 || !ArePointsNear(_manualPerforationDraftPoints[_manualPerforationDraftPoints.Count - 1], segmentStart, 0.01))
            {
                _manualPerforationDraftPoints.Add(segmentStart);
            }

            // The line is moved to start exactly at the chain's last point and re-aimed at the
            // snapped end, so the drawn guide matches the stored path.
            lineItem.X = _manualPerforationDraftPoints[_manualPerforationDraftPoints.Count - 1].X;
            lineItem.Y = _manualPerforationDraftPoints[_manualPerforationDraftPoints.Count - 1].Y;
            lineItem.Width = segmentEndAbs.X - lineItem.X;
            lineItem.Height = segmentEndAbs.Y - lineItem.Y;
            // While drawing, each segment is a Guide with the normal pattern and a draft name. It
            // is visible but is not the perforated cut itself.
            lineItem.Operation = OperationKind.Guide;
            lineItem.CutPatternMode = CutPatternModeNormal;
            lineItem.Name = Loc.K("CAM.Assisted.DraftName");
            ApplyItemToVisual(lineItem, true, true);

            _manualPerforationDraftItems.Add(lineItem);
            _manualPerforationDraftPoints.Add(segmentEndAbs);

            // Reaching another item's edge ends the chain at once and turns all collected points
            // into the final path.
            if (boundaryHit && _manualPerforationDraftPoints.Count >= 2)
            {
                FinalizeManualPerforationDraft(cut, gap, boundaryItem);
                return;
            }

            // With no edge hit, pending mode stays on and the Line tool is re-selected, so the
            // next line continues the chain.
            _pendingManualPerforationLine = true;
            SetCurrentTool(WorkspaceTool.Line);
            UpdateStatus(Loc.K("CAM.Assisted.DraftStatus"));
            AppendMainLaserLog(Loc.K("CAM.Assisted.DraftSegmentLog"));
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
        }

        /// <summary>
        /// Turns the draft points into one open polyline with the perforation pattern. If
        /// normalizing leaves fewer than two points, everything is discarded and only a status is
        /// shown. Otherwise the guide segments are removed, the new item takes the selected layer,
        /// and it is added and selected. Drafting mode then ends and the tool returns to Select.
        /// </summary>
        private void FinalizeManualPerforationDraft(double cutMm, double gapMm, WorkspaceItem? boundaryItem)
        {
            var path = NormalizePathPoints(_manualPerforationDraftPoints, isClosed: false);
            if (path.Count < 2)
            {
                ClearManualPerforationDraft(removeDraftItems: true);
                UpdateStatus(Loc.K("CAM.Assisted.DraftTooShort"));
                return;
            }

            // Iterates a copy of the draft list while removing each segment's visual and its
            // workspace entry.
            foreach (var draft in _manualPerforationDraftItems.ToList())
            {
                if (draft.Visual != null)
                {
                    WorkspaceCanvas.Children.Remove(draft.Visual);
                }
                _workspaceItems.Remove(draft);
            }

            // The count in the fallback name is read after the draft segments have been removed
            // from _workspaceItems.
            var item = new WorkspaceItem
            {
                Kind = WorkspaceItemKind.Polyline,
                Name = Loc.F("CAM.Assisted.PerforationName", $"Linea tratteggiata {_workspaceItems.Count.ToString(CultureInfo.InvariantCulture)}"),
                Operation = OperationKind.Cut,
                StrokeThickness = Math.Max(0.5, DefaultWorkspaceStrokeThickness),
                CutPatternMode = CutPatternModePerforation,
                CutPatternPerforationCutMm = cutMm,
                CutPatternPerforationGapMm = gapMm
            };

            ApplySelectedLayerToNewItem(item);
            SetPolylineFromAbsolutePoints(item, path, isClosed: false);
            AddWorkspaceItem(item, true, true);
            SelectItem(item);

            // The segments are already gone, so this call only empties the lists and clears the
            // active flag.
            ClearManualPerforationDraft(removeDraftItems: false);
            _pendingManualPerforationLine = false;
            SetCurrentTool(WorkspaceTool.Select);
            RefreshMainLaserJobPanel();
            RefreshSelectionVisuals();
            RefreshLaserPreviewDiagnostics();
            QueueSkiaWorkspaceRenderRefresh();

            // The boundary is named by its Name, else its KindLabel, else a default text when no
            // item was hit.
            string boundaryName = boundaryItem != null ? boundaryItem.Name ?? boundaryItem.KindLabel : Loc.K("CAM.Assisted.BoundaryDefault");
            UpdateStatus(Loc.F("Status.023", $"Linea tratteggiata chiusa su {boundaryName}: tratto {Fmt(cutMm)} mm / spazio {Fmt(gapMm)} mm."));
            AppendMainLaserLog(Loc.F("CAM.Assisted.FinalizedLog", $"Linea tratteggiata manuale finalizzata su {boundaryName}: {path.Count.ToString(CultureInfo.InvariantCulture)} punti, tratto {Fmt(cutMm)} mm / spazio {Fmt(gapMm)} mm."));
        }

        /// <summary>
        /// Removing draft items takes their visuals off the canvas and drops them from the
        /// workspace. The lists and the active flag are reset in every case, but
        /// _pendingManualPerforationLine is left for callers to reset themselves.
        /// </summary>
        private void ClearManualPerforationDraft(bool removeDraftItems)
        {
            if (removeDraftItems)
            {
                foreach (var draft in _manualPerforationDraftItems.ToList())
                {
                    if (draft.Visual != null)
                    {
                        WorkspaceCanvas.Children.Remove(draft.Visual);
                    }
                    _workspaceItems.Remove(draft);
                }
            }

            _manualPerforationDraftItems.Clear();
            _manualPerforationDraftPoints.Clear();
            _manualPerforationDraftActive = false;
        }

        /// <summary>
        /// Finds the nearest edge point within a zoom-dependent tolerance. The tolerance is 10
        /// divided by zoom, floored at 1.5 canvas units, and zoom itself is floored at 0.01 to
        /// avoid dividing by zero. Zoom 2 gives 5 units; zoom 10 gives the 1.5 floor. Each accepted
        /// hit shrinks the tolerance to its distance, so later candidates must be as close or
        /// closer. With "&lt;=", a later candidate at an equal distance replaces an earlier one. On
        /// a miss, snappedPoint stays the input point and boundaryItem stays null.
        /// </summary>
        private bool TryFindManualPerforationBoundaryHit(
            Point canvasPoint,
            WorkspaceItem? ignoreItem,
            out Point snappedPoint,
            out WorkspaceItem? boundaryItem)
        {
            snappedPoint = canvasPoint;
            boundaryItem = null;

            double zoom = Math.Max(0.01, WorkspaceScaleTransform?.ScaleX ?? 1.0);
            double tolerance = Math.Max(1.5, 10.0 / zoom);

            foreach (var item in _workspaceItems)
            {
                // The line being snapped and the chain's own segments are left out, so a draft can
                // never end on itself.
                if (item == ignoreItem || _manualPerforationDraftItems.Contains(item))
                {
                    continue;
                }

                foreach (var seg in EnumerateManualPerforationBoundarySegments(item))
                {
                    Point candidate = ProjectPointOnSegment(canvasPoint, seg.A, seg.B);
                    double distance = (candidate - canvasPoint).Length;
                    if (distance <= tolerance)
                    {
                        tolerance = distance;
                        snappedPoint = candidate;
                        boundaryItem = item;
                    }
                }
            }

            return boundaryItem != null;
        }

        /// <summary>
        /// Rectangles, images and text use the four edges of their box. A line gives its single
        /// segment. A polyline gives each consecutive pair, plus a closing edge only when it is
        /// closed and has more than two points. Ellipses and circles are approximated by 72 chords
        /// of 5 degrees each. Any other kind yields nothing and can never be hit.
        /// </summary>
        private IEnumerable<(Point A, Point B)> EnumerateManualPerforationBoundarySegments(WorkspaceItem item)
        {
            switch (item.Kind)
            {
                case WorkspaceItemKind.Rectangle:
                case WorkspaceItemKind.Image:
                case WorkspaceItemKind.Text:
                    {
                        Point tl = new Point(item.X, item.Y);
                        Point tr = new Point(item.X + item.Width, item.Y);
                        Point br = new Point(item.X + item.Width, item.Y + item.Height);
                        Point bl = new Point(item.X, item.Y + item.Height);
                        yield return (tl, tr);
                        yield return (tr, br);
                        yield return (br, bl);
                        yield return (bl, tl);
                        yield break;
                    }
                case WorkspaceItemKind.Line:
                    yield return (new Point(item.X, item.Y), new Point(item.X + item.Width, item.Y + item.Height));
                    yield break;
                case WorkspaceItemKind.Polyline:
                    {
                        var points = GetAbsolutePolylinePoints(item);
                        for (int i = 1; i < points.Count; i++)
                        {
                            yield return (points[i - 1], points[i]);
                        }
                        if (item.IsClosedPolyline && points.Count > 2)
                        {
                            yield return (points[points.Count - 1], points[0]);
                        }
                        yield break;
                    }
                case WorkspaceItemKind.Ellipse:
                case WorkspaceItemKind.Circle:
                    {
                        // Width and height are floored at 0.01 so a zero-size ellipse still yields
                        // chords around a point.
                        Rect bounds = new Rect(item.X, item.Y, Math.Max(0.01, item.Width), Math.Max(0.01, item.Height));
                        const int segments = 72;
                        // Sampling starts at angle 0, the rightmost point, and ends at 2π, which
                        // brings the last chord back to that start.
                        Point prev = new Point(bounds.X + bounds.Width, bounds.Y + bounds.Height * 0.5);
                        for (int i = 1; i <= segments; i++)
                        {
                            double a = Math.PI * 2.0 * i / segments;
                            Point cur = new Point(
                                bounds.X + bounds.Width * 0.5 + Math.Cos(a) * bounds.Width * 0.5,
                                bounds.Y + bounds.Height * 0.5 + Math.Sin(a) * bounds.Height * 0.5);
                            yield return (prev, cur);
                            prev = cur;
                        }
                        yield break;
                    }
            }
        }

        /// <summary>
        /// Returns the closest point on segment ab. It takes t as dot(ap, ab) divided by the
        /// squared length of ab and clamps t to 0..1 so the result stays between the endpoints. For
        /// a at (0,0) and b at (10,0), point (4,3) gives t = 0.4 and so (4,0), while point (15,2)
        /// gives t = 1.5, clamped to 1, and so (10,0).
        /// </summary>
        private static Point ProjectPointOnSegment(Point point, Point a, Point b)
        {
            Vector ab = b - a;
            double denom = ab.X * ab.X + ab.Y * ab.Y;
            // A segment whose squared length is near zero is treated as the single point a, which
            // also avoids dividing by zero.
            if (denom <= 0.000001)
            {
                return a;
            }

            Vector ap = point - a;
            double t = (ap.X * ab.X + ap.Y * ab.Y) / denom;
            t = Math.Clamp(t, 0.0, 1.0);
            return new Point(a.X + ab.X * t, a.Y + ab.Y * t);
        }
    }
}
