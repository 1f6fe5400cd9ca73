/*
 * Turns the selected workspace items into compound outline groups, separates those groups again,
 * opens and closes the right sidebar, and keeps the SkiaSharp workspace overlay in step with the
 * model. The weld path converts each source into polylines with
 * ConvertWorkspaceItemToWeldablePolylines, tags them with a shared BooleanCompoundGroupId and
 * swaps them in for the sources. The explode path clears that id again. Both then queue a render
 * refresh. Rendering uses two snapshots on WorkspaceGridOverlay: a throttled full snapshot, and an
 * interactive snapshot for items being created or transformed, which the full refresh skips while
 * such an action is live.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Shapes = System.Windows.Shapes;
using WpfPath = System.Windows.Shapes.Path;
using WpfLine = System.Windows.Shapes.Line;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using SkiaSharp;
using System.Text.Json.Serialization;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Welds the unlocked selection. Each item is flattened into weldable polylines, the
        /// sources are replaced by those polylines, and all of them share one compound group id and
        /// one set of output settings.
        /// </summary>
        private void WeldSelectedShapes_Click(object sender, RoutedEventArgs e)
        {
            // Locked and null items are dropped before the count check, so two selected items of
            // which one is locked count as too few.
            IReadOnlyList<WorkspaceItem> selectedItems = GetSelectedItems()
                .Where(item => item != null && !IsItemLocked(item))
                .ToList();

            // A weld needs at least two participants. With fewer, the message is shown and nothing
            // is changed or pushed onto the undo stack.
            if (selectedItems.Count < 2)
            {
                LocalizedMessageBox.Show("Seleziona almeno due forme, linee o testi da convertire in una forma composta.", "Converti in forma composta", MessageBoxButton.OK, MessageBoxImage.Information);
                UpdateStatus("Conversione in forma composta annullata: selezione insufficiente.");
                return;
            }

            // normalizedParts collects the new polylines from every source. convertedSources holds
            // only the sources that produced at least one part, and only those are removed later.
            List<WorkspaceItem> normalizedParts = new();
            List<WorkspaceItem> convertedSources = new();
            foreach (WorkspaceItem item in selectedItems)
            {
                List<WorkspaceItem> weldableParts = ConvertWorkspaceItemToWeldablePolylines(item);
                if (weldableParts.Count > 0)
                {
                    convertedSources.Add(item);
                    normalizedParts.AddRange(weldableParts);
                }
            }

            // One source can yield several parts, for example a text with many glyph outlines.
            // This check still demands two distinct convertible sources, so a single text alone is
            // rejected.
            if (convertedSources.Count < 2 || normalizedParts.Count == 0)
            {
                LocalizedMessageBox.Show("Servono almeno due oggetti convertibili. Sono supportati rettangoli, cerchi, ellissi, linee, polilinee e testi. Immagini e altri oggetti non compatibili restano intatti.", "Converti in forma composta", MessageBoxButton.OK, MessageBoxImage.Warning);
                UpdateStatus("Conversione in forma composta annullata: meno di due geometrie valide.");
                return;
            }

            // All settings of the result come from the converted sources. Operation is taken from
            // the first one. The layer is kept when every source shares the same id, compared
            // ordinally, and otherwise falls back to the default layer for that operation.
            // Detached is set only when every source was detached. Stroke is the largest source
            // stroke, never below DefaultWorkspaceStrokeThickness.
            string groupId = Guid.NewGuid().ToString("N");
            OperationKind outputOperation = convertedSources[0].Operation;
            string layerId = convertedSources.Select(item => item.LayerId).Distinct(StringComparer.Ordinal).Count() == 1
                ? convertedSources[0].LayerId
                : GetDefaultLayerIdForOperation(outputOperation);
            bool detachedFromLayer = convertedSources.All(item => item.IsLayerDetached);
            double strokeThickness = Math.Max(DefaultWorkspaceStrokeThickness, convertedSources.Max(item => item.StrokeThickness));

            // The undo state is captured after validation but before any removal, so one undo
            // restores the original sources in a single step.
            SaveStateForUndo(nameof(WeldSelectedShapes_Click));

            // pushUndo is false because the undo entry was already saved above. A second entry per
            // item would split the weld into several undo steps.
            foreach (WorkspaceItem source in convertedSources)
            {
                RemoveWorkspaceItem(source, pushUndo: false);
            }

            // Each part gets a fresh id and the shared group id. Slot data and rotation are
            // cleared, because the points were already rotated into absolute coordinates during
            // conversion. The output settings computed above then replace those copied from its
            // own source.
            for (int i = 0; i < normalizedParts.Count; i++)
            {
                WorkspaceItem part = normalizedParts[i];
                part.Id = Guid.NewGuid().ToString("N");
                part.BooleanCompoundGroupId = groupId;
                part.SlotGroupId = null;
                part.SlotAnchorItemId = null;
                part.SlotTargetSide = null;
                part.IsSlotItem = false;
                part.Operation = outputOperation;
                part.LayerId = layerId;
                part.IsLayerDetached = detachedFromLayer;
                part.StrokeThickness = strokeThickness;
                part.RotationDegrees = 0;
                // A lone part is named without a number. Otherwise the parts are numbered from 1,
                // for example the third part becomes "Forma composta 3".
                part.Name = normalizedParts.Count == 1 ? "Forma composta" : $"Forma composta {i + 1}";
                AddWorkspaceItem(part, false, false);
            }

            SetSelection(normalizedParts, normalizedParts[0]);
            UpdateOperationPanelUI();
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();

            // Items that were selected but produced no geometry, such as images, stay on the
            // canvas untouched, and only their count is reported. With 5 selected and 3 converted,
            // the status mentions 2 skipped items.
            int skippedCount = selectedItems.Count - convertedSources.Count;
            string skippedMessage = skippedCount > 0 ? Loc.F("Status.064", $" {skippedCount} oggetti non compatibili sono rimasti intatti.") : string.Empty;
            UpdateStatus(Loc.F("Status.065", $"Convertiti {convertedSources.Count} oggetti in una forma composta ({normalizedParts.Count} tracciati).{skippedMessage} Usa Separa tracciati composti per dividerli."));
        }

        /// <summary>
        /// Separates compound groups. Every polyline sharing a group id with any selected item
        /// loses that id and becomes an independent item, even if only one member of the group was
        /// selected.
        /// </summary>
        private void ExplodeSelectedShapes_Click(object sender, RoutedEventArgs e)
        {
            IReadOnlyList<WorkspaceItem> selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0)
            {
                LocalizedMessageBox.Show("Seleziona una forma composta da separare nei suoi tracciati.", "Separa tracciati composti", MessageBoxButton.OK, MessageBoxImage.Information);
                UpdateStatus("Separazione tracciati annullata: nessuna selezione.");
                return;
            }

            // Group ids are gathered with ordinal comparison and blank ids are ignored, so
            // selecting two members of one group yields a single id.
            HashSet<string> groupIds = selectedItems
                .Select(item => item.BooleanCompoundGroupId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Cast<string>()
                .ToHashSet(StringComparer.Ordinal);

            // When ids were found, all polylines in the workspace with those ids are collected. If
            // none were found, the fallback keeps only selected items whose id is not null, which
            // here can only be blank ids.
            List<WorkspaceItem> targets = groupIds.Count > 0
                ? _workspaceItems
                    .Where(item => item.Kind == WorkspaceItemKind.Polyline
                        && item.BooleanCompoundGroupId != null
                        && groupIds.Contains(item.BooleanCompoundGroupId))
                    .ToList()
                : selectedItems
                    .Where(item => item.BooleanCompoundGroupId != null)
                    .ToList();

            if (targets.Count == 0)
            {
                LocalizedMessageBox.Show("La selezione non contiene tracciati composti da separare.", "Separa tracciati composti", MessageBoxButton.OK, MessageBoxImage.Information);
                UpdateStatus("Separazione tracciati annullata: nessun gruppo composto trovato.");
                return;
            }

            // Undo is saved only once there is something to separate.
            SaveStateForUndo(nameof(ExplodeSelectedShapes_Click));

            foreach (WorkspaceItem target in targets)
            {
                target.BooleanCompoundGroupId = null;
                // Only empty names or names with the weld or compound prefixes are replaced. A
                // custom name given by the user survives the separation. The new name depends on
                // whether the polyline is closed.
                if (string.IsNullOrWhiteSpace(target.Name) || target.Name.StartsWith("Forma saldata", StringComparison.OrdinalIgnoreCase) || target.Name.StartsWith("Forma composta", StringComparison.OrdinalIgnoreCase))
                {
                    target.Name = target.IsClosedPolyline ? "Forma separata" : "Linea separata";
                }
                // The visual is refreshed per item because the group id and the name changed on
                // the model.
                ApplyItemToVisual(target, false, true);
            }

            SetSelection(targets, targets[0]);
            UpdateOperationPanelUI();
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(Loc.F("Status.066", $"Separati {targets.Count} tracciati dalla forma composta."));
        }

        /// <summary>
        /// Reports whether any selected item belongs to a compound group that still has at least
        /// one polyline in the workspace. A null sequence returns false.
        /// </summary>
        private bool CanExplodeSelectedShapes(IEnumerable<WorkspaceItem> selected)
        {
            if (selected == null)
            {
                return false;
            }

            return selected.Any(CanExplodeShape);
        }

        /// <summary>
        /// An item qualifies only when its group id is not blank and some workspace polyline
        /// carries the same id, compared ordinally. The item itself counts when it is a polyline.
        /// </summary>
        private bool CanExplodeShape(WorkspaceItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.BooleanCompoundGroupId))
            {
                return false;
            }

            string groupId = item.BooleanCompoundGroupId;
            return _workspaceItems.Count(other => other.Kind == WorkspaceItemKind.Polyline && string.Equals(other.BooleanCompoundGroupId, groupId, StringComparison.Ordinal)) > 0;
        }

        /// <summary>
        /// Flattens one item into absolute, unrotated polylines. Lines and plain polylines use
        /// their points, rotated polylines with Bézier segments keep their curves, and every other
        /// kind goes through BuildBooleanGeometry and figure extraction. It returns an empty list
        /// when nothing usable comes out.
        /// </summary>
        private List<WorkspaceItem> ConvertWorkspaceItemToWeldablePolylines(WorkspaceItem item)
        {
            List<WorkspaceItem> result = new();

            // A line's end point is X plus Width and Y plus Height, so a negative Width or Height
            // encodes the direction. The item's rotation is then applied, giving an open two-point
            // polyline.
            if (item.Kind == WorkspaceItemKind.Line)
            {
                List<Point> lineAbsolutePoints = ApplyItemRotation(new List<Point>
                {
                    new Point(item.X, item.Y),
                    new Point(item.X + item.Width, item.Y + item.Height)
                }, item);
                AddOpenWeldPolyline(result, lineAbsolutePoints, item);
                return result;
            }

            if (item.Kind == WorkspaceItemKind.Polyline)
            {
                // Curved polylines are rotated segment by segment around the item's rotation
                // center instead of being flattened. Representative points are rebuilt from the
                // rotated segments so that the points and the curves agree.
                if (item.BezierSegments.Count > 0)
                {
                    Point rotationCenter = GetItemRotationCenter(item);
                    List<BezierPathSegment> bezierSegments = GetAbsoluteBezierSegments(item)
                        .Select(new ItemRotation { item = item, rotationCenter = rotationCenter }.RotateSegment)
                        .ToList();
                    WorkspaceItem bezierItem = CreateWorkspaceItemFromCurveFigure(new CurvePathFigureData
                    {
                        IsClosed = item.IsClosedPolyline,
                        HasCurves = true,
                        BezierSegments = bezierSegments,
                        Points = BuildBezierRepresentativePoints(bezierSegments, item.IsClosedPolyline)
                    });
                    if (bezierItem != null)
                    {
                        CopyBasicShapeWeldProperties(item, bezierItem);
                        result.Add(bezierItem);
                    }
                    return result;
                }

                // Straight polylines are rotated into absolute points and keep their open or
                // closed state.
                List<Point> polylineAbsolutePoints = ApplyItemRotation(GetAbsolutePolylinePoints(item), item);
                if (item.IsClosedPolyline)
                {
                    AddClosedWeldPolyline(result, polylineAbsolutePoints, item);
                }
                else
                {
                    AddOpenWeldPolyline(result, polylineAbsolutePoints, item);
                }
                return result;
            }

            // Empty or null geometry, or geometry with empty bounds, yields no parts. That is how
            // images and other unsupported kinds end up skipped by the weld.
            Geometry geometry = BuildBooleanGeometry(item);
            if (geometry == null || ReferenceEquals(geometry, Geometry.Empty) || geometry.Bounds.IsEmpty)
            {
                return result;
            }

            // Each figure of the geometry becomes its own item, so an outline with holes or
            // several glyphs produces several parts.
            foreach (CurvePathFigureData figure in ExtractCurvePathFigures(geometry, null, true, 0.015))
            {
                WorkspaceItem converted = CreateWorkspaceItemFromCurveFigure(figure);
                if (converted != null)
                {
                    CopyBasicShapeWeldProperties(item, converted);
                    result.Add(converted);
                }
            }

            return result;
        }

        /// <summary>
        /// Adds a closed polyline after normalizing its points. A ring with fewer than three points
        /// after normalization is dropped, because it encloses no area.
        /// </summary>
        private static void AddClosedWeldPolyline(List<WorkspaceItem> result, IReadOnlyList<Point> absolutePoints, WorkspaceItem source)
        {
            List<Point> points = NormalizePathPoints(absolutePoints, isClosed: true);
            if (points.Count < 3)
            {
                return;
            }

            WorkspaceItem polyline = WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(points);
            CopyBasicShapeWeldProperties(source, polyline);
            result.Add(polyline);
        }

        /// <summary>
        /// Adds an open polyline. It is dropped when fewer than two points remain or when its ends
        /// lie within 0.01 of each other, which rejects zero-length lines such as a line with both
        /// Width and Height at 0.
        /// </summary>
        private static void AddOpenWeldPolyline(List<WorkspaceItem> result, IReadOnlyList<Point> absolutePoints, WorkspaceItem source)
        {
            List<Point> points = NormalizePathPoints(absolutePoints, isClosed: false);
            if (points.Count < 2 || (points[0] - points[points.Count - 1]).Length < 0.01)
            {
                return;
            }

            WorkspaceItem polyline = CreateOpenPolylineFromAbsolutePoints(points);
            CopyBasicShapeWeldProperties(source, polyline);
            result.Add(polyline);
        }

        /// <summary>
        /// Copies the output settings and locks of the source onto a converted part. A stroke of
        /// zero or less becomes DefaultWorkspaceStrokeThickness. The weld later overwrites
        /// operation, layer, detachment and stroke with values shared by the group, but the
        /// overrides, locks and ObjectGroupId survive from each part's own source.
        /// </summary>
        private static void CopyBasicShapeWeldProperties(WorkspaceItem source, WorkspaceItem target)
        {
            target.Operation = source.Operation;
            target.LayerId = source.LayerId;
            target.IsLayerDetached = source.IsLayerDetached;
            target.StrokeThickness = source.StrokeThickness <= 0 ? DefaultWorkspaceStrokeThickness : source.StrokeThickness;
            target.WorkSpeedOverride = source.WorkSpeedOverride;
            target.PowerPercentOverride = source.PowerPercentOverride;
            target.LockAspectRatio = source.LockAspectRatio;
            target.LockWidth = source.LockWidth;
            target.LockHeight = source.LockHeight;
            target.ObjectGroupId = source.ObjectGroupId;
        }

        /// <summary>
        /// Expanded width depends on the compact interface preference. The collapsed width is
        /// handled separately in UpdateRightSidebarLayout.
        /// </summary>
        private double GetExpandedRightSidebarWidth()
        {
            return _uiPreferences.CompactInterfaceMode ? CompactRightSidebarWidth : StandardRightSidebarWidth;
        }

        /// <summary>
        /// Applies the collapsed flag to the grid column, the content border and the toggle button.
        /// It returns early while any of those controls is still null.
        /// </summary>
        private void UpdateRightSidebarLayout()
        {
            if (RightSidebarColumnDefinition == null || RightSidebarContentBorder == null || RightSidebarToggleButton == null)
            {
                return;
            }

            // MinWidth is pinned to the collapsed width, so the column cannot be shrunk below the
            // strip that holds the toggle button.
            RightSidebarColumnDefinition.MinWidth = CollapsedRightSidebarWidth;
            RightSidebarColumnDefinition.Width = new GridLength(_rightSidebarCollapsed ? CollapsedRightSidebarWidth : GetExpandedRightSidebarWidth());
            RightSidebarContentBorder.Visibility = _rightSidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
            RightSidebarToggleButton.Content = _rightSidebarCollapsed ? "❯" : "❮";
            RightSidebarToggleButton.ToolTip = _rightSidebarCollapsed ? "Apri pannello Layer e Laser" : "Chiudi pannello Layer e Laser";
        }

        /// <summary>
        /// Updates both the field and the dock layout state, so the saved layout matches what is
        /// shown. Persisting happens only when save is true.
        /// </summary>
        private void SetRightSidebarCollapsed(bool collapsed, bool save)
        {
            _rightSidebarCollapsed = collapsed;
            _uiDockLayoutState.IsRightSidebarCollapsed = collapsed;
            UpdateRightSidebarLayout();
            if (save)
            {
                SaveUiDockLayoutState();
            }
        }

        /// <summary>
        /// Toggles the sidebar, saves the change and reports the new state.
        /// </summary>
        private void RightSidebarToggleButton_Click(object sender, RoutedEventArgs e)
        {
            SetRightSidebarCollapsed(!_rightSidebarCollapsed, save: true);
            UpdateStatus(_rightSidebarCollapsed ? "Pannello Layer e Laser chiuso." : "Pannello Layer e Laser aperto.");
        }

        /// <summary>
        /// Opening the contextual help forces the sidebar open and saves that state, because the
        /// help panel is not visible while the sidebar is collapsed.
        /// </summary>
        private void ContextualHelpPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (ContextualHelpPanel?.Visibility == Visibility.Visible && _rightSidebarCollapsed)
            {
                SetRightSidebarCollapsed(false, save: true);
            }
        }

        /// <summary>
        /// Live creation requires both Create mode and an item under construction.
        /// </summary>
        private bool IsLiveWorkspaceCreationActive()
        {
            return _interactionMode == WorkspaceInteractionMode.Create && _creationItem != null;
        }

        /// <summary>
        /// Drag counts as live only once movement has actually started, so a click without moving
        /// does not switch to the interactive preview.
        /// </summary>
        private bool IsLiveWorkspaceObjectDragActive()
        {
            return _interactionMode == WorkspaceInteractionMode.Drag && _dragMovementStarted;
        }

        /// <summary>
        /// Resize, rotate and text curve editing count as live transforms only while an item is
        /// selected. Dragging needs no selection check here.
        /// </summary>
        private bool IsLiveWorkspaceObjectTransformActive()
        {
            return IsLiveWorkspaceObjectDragActive()
                || (_selectedItem != null && (_interactionMode == WorkspaceInteractionMode.Resize
                    || _interactionMode == WorkspaceInteractionMode.Rotate
                    || _interactionMode == WorkspaceInteractionMode.TextCurve));
        }

        /// <summary>
        /// Decides whether an item is drawn in the interactive snapshot. Only visible rectangles,
        /// ellipses, lines, polylines and text qualify, and only when the item is the one being
        /// created or is selected during a live transform.
        /// </summary>
        private bool ShouldRenderWithSkiaInteractivePreview(WorkspaceItem item)
        {
            if (item == null || !IsItemVisible(item))
            {
                return false;
            }

            // Any other kind, such as an image, keeps its normal rendering during interaction.
            if (item.Kind is not (WorkspaceItemKind.Rectangle or WorkspaceItemKind.Ellipse or WorkspaceItemKind.Line or WorkspaceItemKind.Polyline or WorkspaceItemKind.Text))
            {
                return false;
            }

            if (IsLiveWorkspaceCreationActive() && ReferenceEquals(item, _creationItem))
            {
                return true;
            }

            return IsLiveWorkspaceObjectTransformActive() && IsItemSelected(item);
        }

        /// <summary>
        /// Reports whether the interactive snapshot has anything to draw. The live item under
        /// creation takes priority, then any selected item during a transform.
        /// </summary>
        private bool HasSkiaInteractivePreviewItems()
        {
            if (IsLiveWorkspaceCreationActive() && _creationItem != null && ShouldRenderWithSkiaInteractivePreview(_creationItem))
            {
                return true;
            }

            return IsLiveWorkspaceObjectTransformActive()
                && GetSelectedItems().Any(ShouldRenderWithSkiaInteractivePreview);
        }

        /// <summary>
        /// Schedules one interactive preview rebuild at Render priority. When nothing qualifies,
        /// the preview is cleared at once instead of being queued.
        /// </summary>
        private void QueueSkiaWorkspaceInteractivePreviewRefresh()
        {
            if (WorkspaceGridOverlay == null)
            {
                return;
            }

            if (!HasSkiaInteractivePreviewItems())
            {
                ClearSkiaWorkspaceInteractivePreview();
                return;
            }

            // The flag merges repeated requests, for example several mouse moves before the
            // dispatcher runs, into one rebuild.
            if (_skiaInteractivePreviewRefreshQueued)
            {
                return;
            }

            _skiaInteractivePreviewRefreshQueued = true;
            Dispatcher.BeginInvoke(new Action(ExecuteQueuedSkiaWorkspaceInteractivePreviewRefresh), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// The flag is cleared before rebuilding, so a request made during the rebuild can queue
        /// again.
        /// </summary>
        private void ExecuteQueuedSkiaWorkspaceInteractivePreviewRefresh()
        {
            _skiaInteractivePreviewRefreshQueued = false;
            RefreshSkiaWorkspaceInteractivePreviewSnapshot();
        }

        /// <summary>
        /// Rebuilds the interactive snapshot from the item being created or from the selected items
        /// under transform. The creation item takes priority over the transform branch.
        /// </summary>
        private void RefreshSkiaWorkspaceInteractivePreviewSnapshot()
        {
            if (WorkspaceGridOverlay == null)
            {
                return;
            }

            var previewItems = new List<WorkspaceRenderItem>();

            if (IsLiveWorkspaceCreationActive()
                && _creationItem != null
                && ShouldRenderWithSkiaInteractivePreview(_creationItem))
            {
                previewItems.Add(ToWorkspaceRenderItem(_creationItem));
            }
            else if (IsLiveWorkspaceObjectTransformActive())
            {
                foreach (WorkspaceItem item in GetSelectedItems())
                {
                    if (ShouldRenderWithSkiaInteractivePreview(item))
                    {
                        previewItems.Add(ToWorkspaceRenderItem(item));
                    }
                }
            }

            // An empty list is stored as the shared Empty snapshot, which lets
            // ClearSkiaWorkspaceInteractivePreview detect the cleared state by reference.
            WorkspaceGridOverlay.InteractiveItemsSnapshot = previewItems.Count == 0
                ? WorkspaceRenderSnapshot.Empty
                : new WorkspaceRenderSnapshot { Items = previewItems };
            WorkspaceGridOverlay.InvalidateVisual();
        }

        /// <summary>
        /// Drops any queued rebuild and clears the preview. Invalidation is skipped when the
        /// snapshot is already the Empty instance, which avoids needless repaints.
        /// </summary>
        private void ClearSkiaWorkspaceInteractivePreview()
        {
            _skiaInteractivePreviewRefreshQueued = false;
            if (WorkspaceGridOverlay == null || ReferenceEquals(WorkspaceGridOverlay.InteractiveItemsSnapshot, WorkspaceRenderSnapshot.Empty))
            {
                return;
            }

            WorkspaceGridOverlay.InteractiveItemsSnapshot = WorkspaceRenderSnapshot.Empty;
            WorkspaceGridOverlay.InvalidateVisual();
        }

        /// <summary>
        /// Requests a full snapshot rebuild, throttled by the workspace frame rate limit. A limit
        /// of zero or less disables throttling.
        /// </summary>
        private void QueueSkiaWorkspaceRenderRefresh()
        {
            UpdateWorkspaceInteractionPerformanceMode();

            // While a refresh is already pending, further requests are ignored, because the
            // pending one reads the latest model state anyway.
            if (_skiaRenderSnapshotRefreshQueued)
            {
                return;
            }

            int frameRateLimit = GetWorkspaceFrameRateLimit();
            if (frameRateLimit <= 0)
            {
                QueueImmediateSkiaWorkspaceRenderRefresh();
                return;
            }

            // Example: at a limit of 60 the interval is about 16.7 ms. If 10 ms have passed since
            // the last refresh, the timer waits about 6.7 ms. If 20 ms have passed, the delay is
            // negative and the refresh is dispatched immediately.
            TimeSpan interval = TimeSpan.FromSeconds(1.0 / frameRateLimit);
            TimeSpan elapsed = DateTime.UtcNow - _lastSkiaSnapshotRefreshUtc;
            TimeSpan delay = interval - elapsed;
            if (delay <= TimeSpan.Zero)
            {
                QueueImmediateSkiaWorkspaceRenderRefresh();
                return;
            }

            _skiaRenderSnapshotRefreshQueued = true;
            // One timer is created lazily and reused. It is stopped before its interval changes so
            // the new delay starts counting from now.
            _skiaRenderThrottleTimer ??= CreateSkiaRenderThrottleTimer();
            _skiaRenderThrottleTimer.Stop();
            // The delay is clamped to at least 1 ms.
            _skiaRenderThrottleTimer.Interval = delay < TimeSpan.FromMilliseconds(1.0)
                ? TimeSpan.FromMilliseconds(1.0)
                : delay;
            _skiaRenderThrottleTimer.Start();
        }

        /// <summary>
        /// The timer stops itself on each tick, so every queued throttle fires only once.
        /// </summary>
        private DispatcherTimer CreateSkiaRenderThrottleTimer()
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16.0) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                ExecuteQueuedSkiaWorkspaceRenderRefresh();
            };
            return timer;
        }

        /// <summary>
        /// Marks the refresh as pending and runs it on the dispatcher at Render priority.
        /// </summary>
        private void QueueImmediateSkiaWorkspaceRenderRefresh()
        {
            _skiaRenderSnapshotRefreshQueued = true;
            Dispatcher.BeginInvoke(new Action(ExecuteQueuedSkiaWorkspaceRenderRefresh), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// The pending flag is cleared first. During live creation or a transform the full snapshot
        /// is left unchanged and only the interactive preview draws the moving items.
        /// </summary>
        private void ExecuteQueuedSkiaWorkspaceRenderRefresh()
        {
            _skiaRenderSnapshotRefreshQueued = false;
            UpdateWorkspaceInteractionPerformanceMode();
            if (IsLiveWorkspaceCreationActive() || IsLiveWorkspaceObjectTransformActive())
            {
                return;
            }

            RefreshSkiaWorkspaceRenderSnapshot();
        }

        /// <summary>
        /// Builds the full overlay snapshot. Every item first has its Skia backed visual state set,
        /// then layer fill previews are added, then every other visible item that renders with
        /// Skia. Afterwards the selection adorners, the laser preview and the interactive preview
        /// are brought in line.
        /// </summary>
        private void RefreshSkiaWorkspaceRenderSnapshot()
        {
            if (WorkspaceGridOverlay == null)
            {
                return;
            }

            var renderItems = new List<WorkspaceRenderItem>();
            // This runs for every item, including hidden ones, so each visual learns whether Skia
            // or the interactive preview now draws it.
            foreach (WorkspaceItem item in _workspaceItems)
            {
                ApplySkiaBackedVisualState(item, ShouldRenderWithSkia(item) || ShouldRenderWithSkiaInteractivePreview(item));
            }

            // Fill previews come first in the list. The returned ids let the next loop skip those
            // items so they are not drawn a second time as plain outlines.
            HashSet<string> fillPreviewItemIds = AppendLayerFillPreviewRenderItems(renderItems);
            foreach (WorkspaceItem item in _workspaceItems)
            {
                if (!IsItemVisible(item) || fillPreviewItemIds.Contains(item.Id))
                {
                    continue;
                }

                if (ShouldRenderWithSkia(item))
                {
                    renderItems.Add(ToWorkspaceRenderItem(item));
                }
            }

            // During a live transform, selection adorners and the laser preview are left empty and
            // the CAM preview overlay is cleared, so stale paths do not stay visible while items
            // move.
            bool liveObjectTransform = IsLiveWorkspaceObjectTransformActive();
            WorkspaceGridOverlay.ItemsSnapshot = new WorkspaceRenderSnapshot
            {
                Items = renderItems,
                Selection = liveObjectTransform ? WorkspaceSelectionAdornerSnapshot.Empty : BuildWorkspaceSelectionAdornerSnapshot(),
                LaserPreview = liveObjectTransform ? WorkspaceLaserPreviewSnapshot.Empty : BuildWorkspaceLaserPreviewSnapshot(includeDeferredRasterPaths: false)
            };
            if (liveObjectTransform)
            {
                ClearCamPreviewOverlay();
            }

            // The interactive snapshot is rebuilt or cleared here as well, keeping both snapshots
            // consistent after each full refresh.
            if (HasSkiaInteractivePreviewItems())
            {
                RefreshSkiaWorkspaceInteractivePreviewSnapshot();
            }
            else
            {
                ClearSkiaWorkspaceInteractivePreview();
            }

            WorkspaceGridOverlay.InvalidateVisual();
            // The timestamp is taken after the rebuild finishes, and it is what the throttle in
            // QueueSkiaWorkspaceRenderRefresh measures from.
            _lastSkiaSnapshotRefreshUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Groups the items of EngraveFill layers into batches filled as one area: same layer and
        /// same effective speed, power, spacing and pass handling. Raster images are not filled.
        /// Batches keep the order of their first item.
        /// </summary>
        private List<LayerFillBatch> BuildLayerFillBatches(IReadOnlyList<WorkspaceItem> items)
        {
            // The list keeps batches in the order of their first item. The dictionary finds an
            // existing batch by its key.
            var batches = new List<LayerFillBatch>();
            var batchesByKey = new Dictionary<string, LayerFillBatch>(StringComparer.Ordinal);
            for (int index = 0; index < items.Count; index++)
            {
                WorkspaceItem item = items[index];
                WorkspaceLayer layer = GetEffectiveLayerForItem(item);
                // The operation is read from the item's effective layer, not from the item itself,
                // and raster images are excluded even on fill layers.
                if (layer.Operation != OperationKind.EngraveFill || IsWorkspaceRasterImage(item))
                {
                    continue;
                }

                // Item overrides take precedence over the layer values. A null override falls back
                // to the layer.
                double workSpeed = item.WorkSpeedOverride ?? layer.WorkSpeed;
                double powerPercent = item.PowerPercentOverride ?? layer.PowerPercent;
                double fillSpacing = item.FillSpacingOverride ?? layer.FillSpacing;
                // Numbers use the round-trip format with the invariant culture, so equal doubles
                // always give equal text. For example, layer L1 with speed 1000, power 50, spacing
                // 0.1 and pass handling false joins to "L1|1000|50|0.1|False|" followed by the
                // manual order index.
                string key = string.Join("|",
                    layer.Id,
                    workSpeed.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    powerPercent.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    fillSpacing.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    item.CompletePassesBeforeNextItem,
                    item.ManualCutOrderIndex);
                // Settings such as passes, air assist and laser mode come from the layer of the
                // first item that opens the batch. Later items only need to match the key.
                if (!batchesByKey.TryGetValue(key, out LayerFillBatch? batch))
                {
                    batch = new LayerFillBatch
                    {
                        Layer = layer,
                        FirstItemIndex = index,
                        Key = key,
                        WorkSpeed = workSpeed,
                        PowerPercent = powerPercent,
                        FillSpacing = fillSpacing,
                        Passes = layer.Passes,
                        CompletePassesBeforeNextItem = item.CompletePassesBeforeNextItem,
                        UseSmartFillTraversal = layer.FillSmartTraversal,
                        EnableAirAssist = layer.EnableAirAssist,
                        LaserMode = layer.LaserMode,
                        ManualCutOrderIndex = item.ManualCutOrderIndex
                    };
                    batchesByKey.Add(key, batch);
                    batches.Add(batch);
                }

                // Every item that reaches this point joins exactly one batch, either new or
                // existing.
                batch.Items.Add(item);
            }

            return batches;
        }

        /// <summary>
        /// Adds hatch fill paths for the visible, output enabled items on fill layers to
        /// renderItems. It returns the ids of items that produced fill source paths. A null list
        /// returns an empty set.
        /// </summary>
        private HashSet<string> AppendLayerFillPreviewRenderItems(List<WorkspaceRenderItem> renderItems)
        {
            HashSet<string> sourceItemIds = new(StringComparer.Ordinal);
            if (renderItems == null)
            {
                return sourceItemIds;
            }

            // Items being created or transformed live are left out, so their fill is not computed
            // on every frame while the interactive preview shows them.
            List<WorkspaceItem> previewItems = _workspaceItems
                .Where(item => IsItemVisible(item)
                    && IsItemOutputEnabled(item)
                    && !(IsLiveWorkspaceCreationActive() && ReferenceEquals(item, _creationItem))
                    && !(IsLiveWorkspaceObjectTransformActive() && IsItemSelected(item)))
                .ToList();

            // Paths of all items in one batch are filled together, so overlapping shapes of one
            // layer and one setting set are hatched as a single area.
            foreach (LayerFillBatch batch in BuildLayerFillBatches(previewItems))
            {
                List<List<Point>> sourcePaths = new();
                List<WorkspaceItem> sourceItems = new();
                foreach (WorkspaceItem item in batch.Items)
                {
                    // Items without fill source paths are not reported as covered, so the caller
                    // still draws them as normal items.
                    List<List<Point>> itemPaths = BuildLayerFillSourcePathsForItem(item);
                    if (itemPaths.Count == 0)
                    {
                        continue;
                    }

                    sourceItemIds.Add(item.Id);
                    sourceItems.Add(item);
                    sourcePaths.AddRange(itemPaths);
                }

                if (sourcePaths.Count == 0)
                {
                    continue;
                }

                // Hatching uses the batch spacing, which includes item overrides, while the angle
                // and the cross hatch setting always come from the layer.
                List<List<Point>> fillPaths = BuildFilledEngraveToolPaths(
                    sourcePaths,
                    batch.FillSpacing,
                    batch.Layer.FillAngleDegrees,
                    batch.Layer.FillCrossHatch);
                // When the layer enables an outline, finishing contours of the source paths are
                // added to the hatch lines.
                if (batch.Layer.FillOutlineEnabled)
                {
                    fillPaths.AddRange(BuildLayerFillFinishingContours(sourcePaths));
                }

                // The whole batch is drawn as selected when any of its items is selected. Stroke
                // is the largest item stroke, never below 0.5.
                bool isSelected = sourceItems.Any(item => IsItemSelected(item));
                double strokeThickness = sourceItems.Count == 0
                    ? 0.5
                    : Math.Max(0.5, sourceItems.Max(item => item.StrokeThickness));

                foreach (List<Point> fillPath in fillPaths)
                {
                    // Paths with fewer than two points cannot be drawn as a line and are skipped.
                    if (fillPath.Count < 2)
                    {
                        continue;
                    }

                    // Fill paths are already in absolute coordinates, so position, size, rotation
                    // and mirroring are zero or false, and only Points carry the geometry.
                    renderItems.Add(new WorkspaceRenderItem
                    {
                        Kind = WorkspaceRenderItemKind.Polyline,
                        Operation = WorkspaceRenderOperationKind.EngraveFill,
                        ColorHex = "#FFC084FC",
                        IsSelected = isSelected,
                        IsClosed = false,
                        IsFilledTraceArea = false,
                        X = 0,
                        Y = 0,
                        Width = 0,
                        Height = 0,
                        StrokeThickness = strokeThickness,
                        RotationDegrees = 0,
                        MirrorHorizontal = false,
                        MirrorVertical = false,
                        Points = fillPath.Select(ToRenderPoint).ToList(),
                        BezierSegments = Array.Empty<WorkspaceRenderBezierSegment>(),
                        OutlinePaths = Array.Empty<WorkspaceRenderPath>()
                    });
                }
            }

            return sourceItemIds;
        }

        /// <summary>
        /// Shows the creation guide from the start point to the current point. HasCurrentPoint lets
        /// the overlay draw the start alone before the pointer has moved.
        /// </summary>
        private void ShowWorkspaceCreationProjectionGuide(Point start, Point current, bool hasCurrentPoint)
        {
            if (WorkspaceGridOverlay == null)
            {
                return;
            }

            // A new snapshot is assigned on every call, never reusing Empty, so the clear method
            // can detect the cleared state by reference.
            WorkspaceGridOverlay.CreationGuide = new WorkspaceCreationGuideSnapshot
            {
                IsVisible = true,
                StartX = start.X,
                StartY = start.Y,
                CurrentX = current.X,
                CurrentY = current.Y,
                HasCurrentPoint = hasCurrentPoint
            };
            WorkspaceGridOverlay.InvalidateVisual();
        }

        /// <summary>
        /// Hides the creation guide. It does nothing when the guide is already the shared Empty
        /// snapshot, which avoids a redundant repaint.
        /// </summary>
        private void ClearWorkspaceCreationProjectionGuide()
        {
            if (WorkspaceGridOverlay == null || ReferenceEquals(WorkspaceGridOverlay.CreationGuide, WorkspaceCreationGuideSnapshot.Empty))
            {
                return;
            }

            WorkspaceGridOverlay.CreationGuide = WorkspaceCreationGuideSnapshot.Empty;
            WorkspaceGridOverlay.InvalidateVisual();
        }
    }
}
