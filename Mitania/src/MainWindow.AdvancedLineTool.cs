/*
 * Builds a polyline item node by node from mouse and keyboard input while the line tool is active.
 * The committed nodes and the per-node in and out Bezier handles live in the shared
 * _activeLinePath* fields. A mouse down starts the path or appends a node and arms a drag on that
 * node. A mouse move then either turns that drag into a mirrored handle or moves the rubber-band
 * point, and changes rebuild the live item through UpdateAdvancedLinePreview and
 * ApplyAdvancedLineGeometry. Enter, Escape, clicking the first node, Delete or Backspace end the
 * session through FinishAdvancedLinePath or CancelAdvancedLinePath, and both of these reset the
 * shared state and release mouse capture.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Mitania.LiveCanvas;
using Mitania.Licensing;
using OpenCvSharp;
using PathFigure = System.Windows.Media.PathFigure;
using D2D = System.Drawing;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using SkiaSharp.Views.Desktop;
using Mitania.Localization;
using Point = System.Windows.Point;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Turns a click into the next node. The snapped point passes through the Shift or CAD
        /// drafting constraint relative to the last node, then through numeric input. It is
        /// appended only when it lies at least AdvancedLineMinimumSegmentMm from the last node, so
        /// a second click on the same spot adds nothing. In both cases the last node becomes the
        /// drag anchor, so dragging right after the click bends that node.
        /// </summary>
        private void HandleAdvancedLineMouseDown(Point canvasPoint, Point viewportPoint)
        {
            var point = GetAdvancedLineSnapPoint(canvasPoint);
            if (_activeLinePathItem == null)
            {
                // The undo snapshot is taken once per path, before the item exists.
                // StartAdvancedLinePath then adds it without a snapshot of its own.
                SaveStateForUndo(nameof(HandleAdvancedLineMouseDown));
                StartAdvancedLinePath(point, viewportPoint);
                return;
            }

            // Clicking near the first node closes the path. This needs at least two nodes and no
            // numeric entry in progress, so a pending typed value is not replaced by the close.
            if (!_advancedLineNumericInputActive &&
                _activeLinePathNodes.Count >= 2 &&
                IsNearAdvancedLineStart(point))
            {
                FinishAdvancedLinePath(closePath: true, selectResult: true);
                return;
            }

            // Shift takes priority over the ortho and polar drafting aids, and both are measured
            // from the last committed node.
            if (_activeLinePathNodes.Count > 0 && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                point = GetShiftConstrainedCreationPoint(_activeLinePathNodes[^1], point);
            }
            else if (_activeLinePathNodes.Count > 0)
            {
                point = ApplyCadDraftingConstraint(_activeLinePathNodes[^1], point);
            }

            point = ApplyAdvancedLineNumericPoint(point);
            if (_activeLinePathNodes.Count == 0 || (point - _activeLinePathNodes[^1]).Length >= AdvancedLineMinimumSegmentMm)
            {
                // The end-attachment draft and the handle lists are updated together with the node
                // so the lists keep one slot per node. The numeric input is reset so the next node
                // starts with no typed value.
                _activeLinePathNodes.Add(point);
                CaptureConstructionLineEndAttachmentDraft(_activeLinePathItem, point);
                EnsureAdvancedLineTangentLists();
                ResetAdvancedLineNumericInputState();
            }

            // Premendo il mouse non si crea ancora una linea: si inizia a trascinare l'ultimo nodo.
            // Il trascinamento genera una maniglia; il successivo spostamento usa quella maniglia per proseguire
            // la traiettoria in modo coerente.
            _activeLinePathSmoothNodeIndex = Math.Max(0, _activeLinePathNodes.Count - 1);
            _activeLinePathSmoothNodeAnchor = _activeLinePathNodes[_activeLinePathSmoothNodeIndex];
            _activeLinePathMouseDownViewportPoint = viewportPoint;
            _activeLinePathDraggingSmoothNode = true;
            _activeLinePathSmoothDragStarted = false;
            _activeLinePathLastPreviewPoint = point;
            UpdateAdvancedLinePreview(point);
            // Capturing the mouse keeps move and release events coming to the canvas while the
            // node is dragged past its edge. FinishAdvancedLineSmoothDrag and the finish and
            // cancel paths release it.
            WorkspaceCanvas.CaptureMouse();
            Mouse.OverrideCursor = Cursors.Cross;
            UpdateStatus("Linea: nodo aggiunto. Muovi il mouse per continuare, trascina prima del rilascio per renderlo curvo, Enter termina.");
        }
/// <summary>
/// Updates either the rubber band from the last node to the pointer or the handle of the node being
/// dragged. When the pointer is close enough to close the path, it is pinned to the first node,
/// matching the click test, so the preview ends exactly on the start node.
/// </summary>
private void HandleAdvancedLineMouseMove(Point canvasPoint, Point viewportPoint)
        {
            if (_activeLinePathItem == null || _activeLinePathNodes.Count == 0)
            {
                return;
            }

            var point = GetAdvancedLineSnapPoint(canvasPoint);
            if (!_advancedLineNumericInputActive && _activeLinePathNodes.Count >= 2 && IsNearAdvancedLineStart(point))
            {
                point = _activeLinePathNodes[0];
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                point = GetShiftConstrainedCreationPoint(_activeLinePathNodes[^1], point);
            }
            else
            {
                point = ApplyCadDraftingConstraint(_activeLinePathNodes[^1], point);
            }

            point = ApplyAdvancedLineNumericPoint(point);

            if (_activeLinePathDraggingSmoothNode)
            {
                var dragVector = viewportPoint - _activeLinePathMouseDownViewportPoint;
                // The 3.0 threshold compares viewport positions rather than canvas positions.
                // Smaller movements while the button is held leave the node a corner.
                if (!_activeLinePathSmoothDragStarted && dragVector.Length >= 3.0)
                {
                    _activeLinePathSmoothDragStarted = true;
                }

                if (_activeLinePathSmoothDragStarted)
                {
                    // The handle runs from the anchored node to the pointer. With the node at
                    // (10,10) and the pointer at (14,10), the out handle is (4,0) and the in
                    // handle is (-4,0), unless 4 is below AdvancedLineHandleMinimumMm, in which
                    // case both are cleared.
                    var tangent = point - _activeLinePathSmoothNodeAnchor;
                    SetAdvancedLineNodeTangent(_activeLinePathSmoothNodeIndex, tangent);
                    _activeLinePathLastPreviewPoint = point;
                    UpdateAdvancedLinePreview(point);
                    UpdateStatus("Linea: nodo curvo. Rilascia e poi continua a muovere il mouse: il tratto resta attaccato come un percorso a nodi.");
                    // Returning here skips the measurement guide and the numeric status update
                    // while a handle is being dragged.
                    return;
                }
            }

            _activeLinePathLastPreviewPoint = point;
            UpdateAdvancedLinePreview(point);
            ShowAdvancedLineCreationMeasurementGuide(point);
            UpdateAdvancedLineNumericStatus();
        }
/// <summary>
/// Ends a handle drag on mouse release. The node and any handle set during the drag are kept, and
/// the preview is redrawn from the last pointer position so the rubber band continues from that
/// node.
/// </summary>
private void FinishAdvancedLineSmoothDrag()
        {
            _activeLinePathDraggingSmoothNode = false;
            _activeLinePathSmoothNodeIndex = -1;
            _activeLinePathSmoothDragStarted = false;
            WorkspaceCanvas.ReleaseMouseCapture();
            if (_activeLinePathItem != null)
            {
                UpdateAdvancedLinePreview(_activeLinePathLastPreviewPoint);
            }
        }

        /// <summary>
        /// Returns true only when the line tool consumed the key. Other keys, and Delete or
        /// Backspace with no active path, fall through to their usual handling.
        /// </summary>
        private bool TryHandleAdvancedLineShortcut(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter counts as handled even with no active path, because FinishAdvancedLinePath
                // simply returns when there is no item.
                FinishAdvancedLinePath(closePath: false, selectResult: true);
                e.Handled = true;
                return true;
            }

            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                if (_activeLinePathItem != null)
                {
                    CancelAdvancedLinePath(removeStartedItem: true);
                    SelectItem(null);
                    RefreshSelectionVisuals();
                    UpdateInspector();
                    UpdateOperationPanelUI();
                    RefreshLaserPreviewDiagnostics();
                    RefreshCamPreviewOverlayFromCurrentWorkspace();
                    QueueSkiaWorkspaceRenderRefresh();
                    Mouse.OverrideCursor = Cursors.Cross;
                    UpdateStatus("Linea: percorso annullato. Strumento Linea ancora attivo, clicca per iniziare una nuova linea.");
                    e.Handled = true;
                    return true;
                }
                return false;
            }

            // Escape steps back one level. With no path it switches to the Select tool. With one
            // node or none it discards the started item. Otherwise it keeps what was drawn as an
            // open path.
            if (e.Key == Key.Escape)
            {
                if (_activeLinePathItem == null)
                {
                    SetCurrentTool(WorkspaceTool.Select);
                }
                else
                {
                    if (_activeLinePathNodes.Count <= 1)
                    {
                        CancelAdvancedLinePath(removeStartedItem: true);
                        SelectItem(null);
                        Mouse.OverrideCursor = Cursors.Cross;
                        UpdateStatus("Linea: annullata. Strumento Linea ancora attivo.");
                        e.Handled = true;
                        return true;
                    }

                    FinishAdvancedLinePath(closePath: false, selectResult: true);
                }
                e.Handled = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Begins a new path at startPoint. It removes any unfinished path first, then creates an
        /// open polyline with the selected layer and construction mode and adds it to the workspace
        /// and the selection. It also arms a drag on node 0, so dragging straight away bends the
        /// first node.
        /// </summary>
        private void StartAdvancedLinePath(Point startPoint, Point viewportPoint)
        {
            // The attachment candidate is read before CancelAdvancedLinePath clears the attachment
            // drafts, and only if it lies within 0.025 of the start point. It is later kept only
            // when the new item is construction geometry.
            ConstructionLineAttachment? startAttachmentCandidate =
                CanCreatePermanentConstructionLineAttachment() &&
                _lastConstructionAttachmentCandidate != null &&
                (_lastConstructionAttachmentCandidate.Point - startPoint).Length <= 0.025
                    ? _lastConstructionAttachmentCandidate.Attachment.Clone()
                    : null;

            CancelAdvancedLinePath(removeStartedItem: true);
            ResetAdvancedLineNumericInputState();
            _activeLinePathNodes.Clear();
            _activeLinePathOutTangents.Clear();
            _activeLinePathInTangents.Clear();
            _activeLinePathNodes.Add(startPoint);
            EnsureAdvancedLineTangentLists();
            _activeLinePathLastPreviewPoint = startPoint;
            // Seeds the numeric-input pointer 1.0 to the right of the start, so it never coincides
            // with the first node.
            _advancedLineNumericLastPointerPoint = new Point(startPoint.X + 1.0, startPoint.Y);

            var item = new WorkspaceItem
            {
                Kind = WorkspaceItemKind.Polyline,
                IsClosedPolyline = false,
                Name = $"Linea {_workspaceItems.Count + 1}"
            };
            ApplySelectedLayerToNewItem(item);
            ApplyConstructionModeToNewItem(item);

            _activeLinePathItem = item;
            AddWorkspaceItem(item, false, false);

            _constructionLineStartAttachmentDraft = item.IsConstructionGeometry ? startAttachmentCandidate : null;
            _constructionLineEndAttachmentDraft = null;

            SelectItem(item);
            _activeLinePathSmoothNodeIndex = 0;
            _activeLinePathSmoothNodeAnchor = startPoint;
            _activeLinePathMouseDownViewportPoint = viewportPoint;
            _activeLinePathDraggingSmoothNode = true;
            _activeLinePathSmoothDragStarted = false;
            UpdateAdvancedLinePreview(startPoint);
            WorkspaceCanvas.CaptureMouse();
            Mouse.OverrideCursor = Cursors.Cross;
            UpdateStatus("Linea: primo nodo fissato. Il capo della linea resta attaccato al puntatore; click aggiunge nodi, Enter termina.");
        }

        private Point GetAdvancedLineSnapPoint(Point canvasPoint)
        {
            return GetConstructionLineSnapPoint(canvasPoint, _activeLinePathItem);
        }

        /// <summary>
        /// The close radius follows the node handle size, with a floor of 2.0. A handle diameter of
        /// 4 gives 3, while a diameter of 2 gives 1.5, which is raised to 2.
        /// </summary>
        private bool IsNearAdvancedLineStart(Point point)
        {
            if (_activeLinePathNodes.Count == 0)
            {
                return false;
            }

            var radius = Math.Max(2.0, GetNodeHandleCanvasDiameter() * 0.75);
            return (point - _activeLinePathNodes[0]).Length <= radius;
        }

        /// <summary>
        /// Makes both handle lists exactly as long as the node list by padding with null (no
        /// handle) or trimming the tail. After the call, index i in each list refers to node i.
        /// </summary>
        private void EnsureAdvancedLineTangentLists()
        {
            while (_activeLinePathOutTangents.Count < _activeLinePathNodes.Count)
            {
                _activeLinePathOutTangents.Add(null);
            }
            while (_activeLinePathInTangents.Count < _activeLinePathNodes.Count)
            {
                _activeLinePathInTangents.Add(null);
            }
            if (_activeLinePathOutTangents.Count > _activeLinePathNodes.Count)
            {
                _activeLinePathOutTangents.RemoveRange(_activeLinePathNodes.Count, _activeLinePathOutTangents.Count - _activeLinePathNodes.Count);
            }
            if (_activeLinePathInTangents.Count > _activeLinePathNodes.Count)
            {
                _activeLinePathInTangents.RemoveRange(_activeLinePathNodes.Count, _activeLinePathInTangents.Count - _activeLinePathNodes.Count);
            }
        }

        /// <summary>
        /// Sets mirrored handles on one node so the curve passes through it smoothly. Indices
        /// outside the node list are ignored, and a handle shorter than AdvancedLineHandleMinimumMm
        /// clears both, turning the node back into a corner.
        /// </summary>
        private void SetAdvancedLineNodeTangent(int nodeIndex, Vector tangent)
        {
            if (nodeIndex < 0 || nodeIndex >= _activeLinePathNodes.Count)
            {
                return;
            }

            EnsureAdvancedLineTangentLists();
            if (tangent.Length < AdvancedLineHandleMinimumMm)
            {
                _activeLinePathOutTangents[nodeIndex] = null;
                _activeLinePathInTangents[nodeIndex] = null;
                return;
            }
            _activeLinePathOutTangents[nodeIndex] = tangent;
            _activeLinePathInTangents[nodeIndex] = -tangent;
        }

/// <summary>
/// Rebuilds the live item from a copy of the committed nodes plus the pointer. The pointer is
/// appended when there is a single node or when it is at least the minimum segment length from the
/// last node. Committed nodes are not changed here.
/// </summary>
private void UpdateAdvancedLinePreview(Point previewPoint)
        {
            var item = _activeLinePathItem;
            if (item == null || _activeLinePathNodes.Count == 0)
            {
                return;
            }

            var previewNodes = _activeLinePathNodes.ToList();
            var shouldUsePreview = previewNodes.Count == 1 || (previewPoint - previewNodes[^1]).Length >= AdvancedLineMinimumSegmentMm;
            if (shouldUsePreview)
            {
                previewNodes.Add(previewPoint);
            }
            else if (previewNodes.Count == 1)
            {
                // No area/rectangle/bounding-box feedback is allowed before a
                // real segment exists. Keep a temporary degenerate single-point
                // path until the pointer moves far enough to form the first line.
                previewNodes.Add(new Point(previewPoint.X + AdvancedLineMinimumSegmentMm, previewPoint.Y));
            }

            // includePreviewPoint tells the Bezier builder that the last point is the pointer
            // rather than a node, so no in-handle is applied there.
            ApplyAdvancedLineGeometry(item, previewNodes, isClosed: false, includePreviewPoint: shouldUsePreview);
            ApplyItemToVisual(item, false, true);
            RefreshSelectionVisuals();
            UpdateInspector();
        }

        /// <summary>
        /// CAD drafting aids for the next line node: ortho keeps the dominant axis from the anchor
        /// (horizontal or vertical), polar tracking takes the 45° steps of the Shift constraint.
        /// With both off the point is unchanged.
        /// </summary>
        private System.Windows.Point ApplyCadDraftingConstraint(System.Windows.Point anchor, System.Windows.Point point)
        {
            if (_cadOrthoEnabled)
            {
                // Ortho wins over polar tracking. The larger offset picks the axis and a tie goes
                // horizontal: anchor (0,0) with point (5,5) gives (5,0), while point (2,7) gives
                // (0,7).
                return Math.Abs(point.X - anchor.X) >= Math.Abs(point.Y - anchor.Y)
                    ? new System.Windows.Point(point.X, anchor.Y)
                    : new System.Windows.Point(anchor.X, point.Y);
            }

            return _cadPolarTrackingEnabled ? GetShiftConstrainedCreationPoint(anchor, point) : point;
        }

        /// <summary>
        /// Commits the active path. It drops each node that lies closer than
        /// AdvancedLineMinimumSegmentMm to the node before it in the list, and discards the item if
        /// fewer than two nodes remain. It closes the path only when asked and when at least three
        /// nodes remain, so closing with two nodes yields an open line.
        /// </summary>
        private void FinishAdvancedLinePath(bool closePath, bool selectResult)
        {
            var item = _activeLinePathItem;
            if (item == null)
            {
                return;
            }

            _activeLinePathDraggingSmoothNode = false;
            _activeLinePathSmoothDragStarted = false;
            WorkspaceCanvas.ReleaseMouseCapture();

            var finalNodes = _activeLinePathNodes
                .Where((point, index) => index == 0 || (point - _activeLinePathNodes[index - 1]).Length >= AdvancedLineMinimumSegmentMm)
                .ToList();

            if (finalNodes.Count < 2)
            {
                CancelAdvancedLinePath(removeStartedItem: true);
                UpdateStatus("Linea: troppo corta, rimossa.");
                return;
            }

            var shouldCloseFinalPath = closePath && finalNodes.Count >= 3;
            // Geometry and attachments are applied while the node and handle lists are still
            // filled, because ApplyAdvancedLineGeometry reads the handle lists. The lists are
            // cleared only afterwards.
            ApplyAdvancedLineGeometry(item, finalNodes, isClosed: shouldCloseFinalPath, includePreviewPoint: false);

            CommitConstructionLineAttachmentDrafts(item, shouldCloseFinalPath);
            ApplyItemToVisual(item, true, true);
            _activeLinePathItem = null;
            _activeLinePathNodes.Clear();
            _activeLinePathOutTangents.Clear();
            _activeLinePathInTangents.Clear();
            _activeLinePathSmoothNodeIndex = -1;
            _activeLinePathDraggingSmoothNode = false;
            _activeLinePathSmoothDragStarted = false;
            ResetAdvancedLineNumericInputState();
            HideSnapCadGuide();

            if (selectResult)
            {
                SelectItem(item);
            }
            RefreshSelectionVisuals();
            UpdateInspector();
            UpdateOperationPanelUI();
            RefreshLaserPreviewDiagnostics();
            RefreshCamPreviewOverlayFromCurrentWorkspace();
            QueueSkiaWorkspaceRenderRefresh();
            // The status line reports how many permanent coincident attachments the committed item
            // now has.
            var attachmentCount = GetConstructionLineAttachmentCount(item);
            var attachmentSuffix = attachmentCount > 0 ? Loc.F("FinalDynamic.033", $" · {attachmentCount} vincolo/i coincidente/i permanente/i") : string.Empty;
            UpdateStatus((shouldCloseFinalPath ? "Linea: percorso chiuso creato" : "Linea: percorso aperto creato") + attachmentSuffix + ".");
        }

        /// <summary>
        /// Drops the in-progress path state. With removeStartedItem, the item is also taken off the
        /// canvas and out of the item list and deselected. Otherwise it stays in the workspace as
        /// last drawn.
        /// </summary>
        private void CancelAdvancedLinePath(bool removeStartedItem)
        {
            if (_activeLinePathItem != null && removeStartedItem)
            {
                var item = _activeLinePathItem;
                if (item.Visual != null)
                {
                    WorkspaceCanvas.Children.Remove(item.Visual);
                }
                _workspaceItems.Remove(item);
                if (ReferenceEquals(_selectedItem, item))
                {
                    SelectItem(null);
                }
            }

            _activeLinePathItem = null;
            _activeLinePathNodes.Clear();
            _activeLinePathOutTangents.Clear();
            _activeLinePathInTangents.Clear();
            _activeLinePathSmoothNodeIndex = -1;
            _activeLinePathDraggingSmoothNode = false;
            _activeLinePathSmoothDragStarted = false;
            ResetAdvancedLineNumericInputState();
            ClearConstructionLineAttachmentDrafts();
            HideSnapCadGuide();
            WorkspaceCanvas.ReleaseMouseCapture();
        }

/// <summary>
/// Writes the point list into the item. With fewer than two points it stores a horizontal stub of
/// minimum length, starting at the origin for an empty list. With no handle of usable length it
/// stores a plain polyline. Otherwise it hands cubic segments to ApplyBezierSegmentsToPolylineItem.
/// </summary>
private void ApplyAdvancedLineGeometry(WorkspaceItem item, IReadOnlyList<Point> absolutePoints, bool isClosed, bool includePreviewPoint)
        {
            if (absolutePoints.Count < 2)
            {
                var fallbackStart = absolutePoints.Count == 1 ? absolutePoints[0] : new Point(0.0, 0.0);
                SetPolylineFromAbsolutePoints(
                    item,
                    new[] { fallbackStart, new Point(fallbackStart.X + AdvancedLineMinimumSegmentMm, fallbackStart.Y) },
                    isClosed: false);
                return;
            }

            var anyCustomTangent =
                _activeLinePathOutTangents.Any(t => t.HasValue && t.Value.Length >= AdvancedLineHandleMinimumMm) ||
                _activeLinePathInTangents.Any(t => t.HasValue && t.Value.Length >= AdvancedLineHandleMinimumMm);

            if (!anyCustomTangent)
            {
                SetPolylineFromAbsolutePoints(item, absolutePoints, isClosed);
                return;
            }

            var segments = BuildAdvancedLineBezierSegments(absolutePoints, isClosed, includePreviewPoint);
            if (segments.Count == 0)
            {
                SetPolylineFromAbsolutePoints(item, absolutePoints, isClosed);
                return;
            }

            // There is one mode per node: one per committed node on a closed path, or one per
            // point including the pointer on an open path, with at least two. Nodes with a usable
            // handle become Smooth and the rest stay Corner, so the pointer point is left Corner.
            item.BezierNodeModes = Enumerable.Repeat(BezierNodeMode.Corner, isClosed ? _activeLinePathNodes.Count : Math.Max(2, absolutePoints.Count)).ToList();
            for (var i = 0; i < item.BezierNodeModes.Count && i < _activeLinePathOutTangents.Count; i++)
            {
                if (!(_activeLinePathOutTangents[i]?.Length >= AdvancedLineHandleMinimumMm || _activeLinePathInTangents[i]?.Length >= AdvancedLineHandleMinimumMm))
                {
                    continue;
                }

                item.BezierNodeModes[i] = BezierNodeMode.Smooth;
            }

            ApplyBezierSegmentsToPolylineItem(item, segments, isClosed, 18);
        }

        /// <summary>
        /// Builds one cubic segment per consecutive pair of points, plus a segment wrapping back to
        /// point 0 when closed; three points give two segments open and three closed. Control
        /// points default to the segment ends, so a segment without handles stays a straight line.
        /// </summary>
        private List<BezierPathSegment> BuildAdvancedLineBezierSegments(IReadOnlyList<Point> absolutePoints, bool isClosed, bool includePreviewPoint)
        {
            var segments = new List<BezierPathSegment>();
            var segmentCount = isClosed ? absolutePoints.Count : absolutePoints.Count - 1;
            for (var i = 0; i < segmentCount; i++)
            {
                var nextIndex = (i + 1) % absolutePoints.Count;
                var start = absolutePoints[i];
                var end = absolutePoints[nextIndex];
                var control1 = start;
                var control2 = end;

                if (i < _activeLinePathOutTangents.Count && _activeLinePathOutTangents[i] is { } out1 && out1.Length >= AdvancedLineHandleMinimumMm)
                {
                    control1 = start + out1;
                }

                // Il segmento temporaneo verso il puntatore deve restare collegato al nodo attivo.
                // Per i nodi già confermati, invece, usa la maniglia in entrata quando presente.
                var isPreviewTarget = includePreviewPoint && nextIndex >= _activeLinePathNodes.Count;
                var isClosingToStart = isClosed && nextIndex == 0;
                // The end node's in-handle is also skipped on the closing segment, so that segment
                // reaches the start node shaped only by the previous node's out-handle.
                if (!isPreviewTarget && !isClosingToStart && nextIndex < _activeLinePathInTangents.Count && _activeLinePathInTangents[nextIndex] is { } in2 && in2.Length >= AdvancedLineHandleMinimumMm)
                {
                    control2 = end + in2;
                }

                segments.Add(new BezierPathSegment
                {
                    Start = start,
                    Control1 = control1,
                    Control2 = control2,
                    End = end
                });
            }

            return segments;
        }
    }
}
