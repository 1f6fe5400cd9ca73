/*
 * Drives the live drag of a resize handle for the current selection, one pointer sample at a time.
 * ApplyResizeFromCurrentPoint is the entry: it offsets and CAD-snaps the pointer, then tries, in
 * order, the complex group preview, corner perspective, oriented (rotated) single-item resize and
 * center-locked resize. If none of these takes the point, it builds new edges from
 * _resizeStartBounds for the active handle. Every pass derives its result from start-of-drag state
 * (_resizeStartBounds, the start snapshots, _activeResizeHandle, _activeResizeAnchorMode) rather
 * than from the previous pass, so moving back restores the original size. Each applied pass ends
 * by pushing the item to its visual, refreshing selection visuals, showing the measurement guide
 * and updating the inspector.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Resizes one rotated item in its own unrotated (raw) frame while the pointer moves over its
    /// axis-aligned bounding box. It returns false when oriented mode is off or start state is
    /// missing, or when the handle is unknown, so the caller falls back to the axis-aligned path.
    /// </summary>
    private bool ApplyOrientedSingleItemResize(Point effectiveCanvasPoint, bool aspectLock, double itemMinSize, CadSnapKind snapKind)
    {
        // All of these are captured at drag start; without them there is no raw frame to scale
        // from.
        if (!_useOrientedSingleItemResize || _selectedItem == null || _orientedResizeStartSnapshot == null || _orientedResizeStartRawBounds.IsEmpty || _resizeStartBounds.IsEmpty)
        {
            return false;
        }

        // Curved text gets its own routine first; only when it declines does the generic raw-box
        // math below run.
        if (ApplyCurvedTextSingleItemResize(effectiveCanvasPoint, aspectLock, itemMinSize, snapKind))
        {
            return true;
        }

        // Floored above zero because these divide into the scale factors further down.
        var startRawWidth = Math.Max(0.0001, _orientedResizeStartRawBounds.Width);
        var startRawHeight = Math.Max(0.0001, _orientedResizeStartRawBounds.Height);
        var rotationRadians = _orientedResizeStartRotationDegrees * Math.PI / 180.0;
        // Absolute cos and sin give the bounding box of a w×h box rotated by θ: W = w·|cos| +
        // h·|sin| and H = w·|sin| + h·|cos|.
        var cosine = Math.Abs(Math.Cos(rotationRadians));
        var sine = Math.Abs(Math.Sin(rotationRadians));

        var startAxisAlignedBounds = _resizeStartBounds;
        var startAxisAlignedCenter = new Point(startAxisAlignedBounds.Left + startAxisAlignedBounds.Width / 2.0, startAxisAlignedBounds.Top + startAxisAlignedBounds.Height / 2.0);
        var cornerResize = IsCornerResizeHandle(_activeResizeHandle);
        var oppositeAnchoredAxisAlignedBounds = Rect.Empty;
        // The minimum-scale argument is the larger of itemMinSize/width and itemMinSize/height,
        // the same floor used for uniformScale below.
        var aspectAnchoredToOppositeCorner = aspectLock
                                             && cornerResize
                                             && _activeResizeAnchorMode == ResizeAnchorMode.OppositeHandle
                                             && TryBuildOppositeAnchoredAspectResizeBounds(
                                                 startAxisAlignedBounds,
                                                 effectiveCanvasPoint,
                                                 Math.Max(itemMinSize / startRawWidth, itemMinSize / startRawHeight),
                                                 out oppositeAnchoredAxisAlignedBounds);

        double targetAxisAlignedWidth;
        double targetAxisAlignedHeight;
        if (aspectAnchoredToOppositeCorner)
        {
            targetAxisAlignedWidth = oppositeAnchoredAxisAlignedBounds.Width;
            targetAxisAlignedHeight = oppositeAnchoredAxisAlignedBounds.Height;
        }
        else if (_activeResizeAnchorMode == ResizeAnchorMode.CenterLocked && cornerResize)
        {
            // The pointer's distance from the fixed center is doubled: center (100,50) and pointer
            // (130,70) give a 60×40 target box.
            targetAxisAlignedWidth = Math.Max(0.0001, Math.Abs(effectiveCanvasPoint.X - startAxisAlignedCenter.X) * 2.0);
            targetAxisAlignedHeight = Math.Max(0.0001, Math.Abs(effectiveCanvasPoint.Y - startAxisAlignedCenter.Y) * 2.0);
        }
        else
        {
            // The dragged edges follow the pointer and the opposite edges stay at their start
            // positions. Side handles keep the other dimension unchanged.
            switch (_activeResizeHandle)
            {
                case ResizeHandleKind.TopLeft:
                    targetAxisAlignedWidth = Math.Max(0.0001, startAxisAlignedBounds.Right - effectiveCanvasPoint.X);
                    targetAxisAlignedHeight = Math.Max(0.0001, startAxisAlignedBounds.Bottom - effectiveCanvasPoint.Y);
                    break;
                case ResizeHandleKind.TopRight:
                    targetAxisAlignedWidth = Math.Max(0.0001, effectiveCanvasPoint.X - startAxisAlignedBounds.Left);
                    targetAxisAlignedHeight = Math.Max(0.0001, startAxisAlignedBounds.Bottom - effectiveCanvasPoint.Y);
                    break;
                case ResizeHandleKind.BottomRight:
                    targetAxisAlignedWidth = Math.Max(0.0001, effectiveCanvasPoint.X - startAxisAlignedBounds.Left);
                    targetAxisAlignedHeight = Math.Max(0.0001, effectiveCanvasPoint.Y - startAxisAlignedBounds.Top);
                    break;
                case ResizeHandleKind.BottomLeft:
                    targetAxisAlignedWidth = Math.Max(0.0001, startAxisAlignedBounds.Right - effectiveCanvasPoint.X);
                    targetAxisAlignedHeight = Math.Max(0.0001, effectiveCanvasPoint.Y - startAxisAlignedBounds.Top);
                    break;
                case ResizeHandleKind.Top:
                    targetAxisAlignedWidth = startAxisAlignedBounds.Width;
                    targetAxisAlignedHeight = Math.Max(0.0001, startAxisAlignedBounds.Bottom - effectiveCanvasPoint.Y);
                    break;
                case ResizeHandleKind.Right:
                    targetAxisAlignedWidth = Math.Max(0.0001, effectiveCanvasPoint.X - startAxisAlignedBounds.Left);
                    targetAxisAlignedHeight = startAxisAlignedBounds.Height;
                    break;
                case ResizeHandleKind.Bottom:
                    targetAxisAlignedWidth = startAxisAlignedBounds.Width;
                    targetAxisAlignedHeight = Math.Max(0.0001, effectiveCanvasPoint.Y - startAxisAlignedBounds.Top);
                    break;
                case ResizeHandleKind.Left:
                    targetAxisAlignedWidth = Math.Max(0.0001, startAxisAlignedBounds.Right - effectiveCanvasPoint.X);
                    targetAxisAlignedHeight = startAxisAlignedBounds.Height;
                    break;
                default:
                    // An unrecognised handle leaves the item untouched and lets the caller try its
                    // own path.
                    return false;
            }
        }

        double targetRawWidth;
        double targetRawHeight;
        if (aspectLock && cornerResize)
        {
            var scaleX = targetAxisAlignedWidth / Math.Max(0.0001, startAxisAlignedBounds.Width);
            var scaleY = targetAxisAlignedHeight / Math.Max(0.0001, startAxisAlignedBounds.Height);
            // The axis that moved further from 1 wins. With scaleX 1.5 and scaleY 0.9, both raw
            // sides scale by 1.5.
            var uniformScale = Math.Abs(scaleX - 1.0) >= Math.Abs(scaleY - 1.0) ? scaleX : scaleY;
            // The floor keeps the smaller raw side from dropping under itemMinSize.
            uniformScale = Math.Max(Math.Max(itemMinSize / startRawWidth, itemMinSize / startRawHeight), uniformScale);
            targetRawWidth = startRawWidth * uniformScale;
            targetRawHeight = startRawHeight * uniformScale;
        }
        else
        {
            // Inverts the bounding-box relation. Adding dW = c·dw + s·dh and dH = s·dw + c·dh
            // gives dW + dH = (c+s)(dw+dh), so projectedCommonDelta is (dw+dh)/2.
            var axisAlignedWidthDelta = targetAxisAlignedWidth - startAxisAlignedBounds.Width;
            var axisAlignedHeightDelta = targetAxisAlignedHeight - startAxisAlignedBounds.Height;
            var projectedCommonDelta = (axisAlignedWidthDelta + axisAlignedHeightDelta) / 2.0 / Math.Max(0.0001, cosine + sine);
            var diagonal = cosine - sine;
            // Subtracting gives dW − dH = (c−s)(dw−dh), so this term is (dw−dh)/2. It uses
            // d/(d²+0.06²) instead of 1/d. At 0° (d=1) it is about 0.996·(dW−dH)/2, so width
            // follows dW and height follows dH. At 45° (d=0) it becomes 0 and both raw sides grow
            // by the same amount instead of dividing by zero.
            var candidateWidth = (axisAlignedWidthDelta - axisAlignedHeightDelta) / 2.0 * diagonal / (diagonal * diagonal + 0.06 * 0.06);
            targetRawWidth = Math.Max(itemMinSize, startRawWidth + projectedCommonDelta + candidateWidth);
            targetRawHeight = Math.Max(itemMinSize, startRawHeight + projectedCommonDelta - candidateWidth);
        }

        // Dimension locks override whatever the math above produced.
        if (_selectedItem.LockWidth)
        {
            targetRawWidth = startRawWidth;
        }

        if (_selectedItem.LockHeight)
        {
            targetRawHeight = startRawHeight;
        }

        var deltaWidth = targetRawWidth - startRawWidth;
        var deltaHeight = targetRawHeight - startRawHeight;
        // Maps the final raw change forward into the axis-aligned box size. That box, not the
        // pointer box, is then anchored.
        var newAxisAlignedWidth = Math.Max(0.0001, startAxisAlignedBounds.Width + cosine * deltaWidth + sine * deltaHeight);
        var newAxisAlignedHeight = Math.Max(0.0001, startAxisAlignedBounds.Height + sine * deltaWidth + cosine * deltaHeight);

        Point targetAxisAlignedCenter;
        // The center is chosen so that the edges opposite the dragged handle keep their start
        // positions. For TopLeft, Right and Bottom stay put.
        if (_activeResizeAnchorMode == ResizeAnchorMode.CenterLocked && cornerResize)
        {
            targetAxisAlignedCenter = startAxisAlignedCenter;
        }
        else
        {
            switch (_activeResizeHandle)
            {
                case ResizeHandleKind.TopLeft:
                    targetAxisAlignedCenter = new Point(startAxisAlignedBounds.Right - newAxisAlignedWidth / 2.0, startAxisAlignedBounds.Bottom - newAxisAlignedHeight / 2.0);
                    break;
                case ResizeHandleKind.TopRight:
                    targetAxisAlignedCenter = new Point(startAxisAlignedBounds.Left + newAxisAlignedWidth / 2.0, startAxisAlignedBounds.Bottom - newAxisAlignedHeight / 2.0);
                    break;
                case ResizeHandleKind.BottomRight:
                    targetAxisAlignedCenter = new Point(startAxisAlignedBounds.Left + newAxisAlignedWidth / 2.0, startAxisAlignedBounds.Top + newAxisAlignedHeight / 2.0);
                    break;
                case ResizeHandleKind.BottomLeft:
                    targetAxisAlignedCenter = new Point(startAxisAlignedBounds.Right - newAxisAlignedWidth / 2.0, startAxisAlignedBounds.Top + newAxisAlignedHeight / 2.0);
                    break;
                case ResizeHandleKind.Top:
                    targetAxisAlignedCenter = new Point(startAxisAlignedCenter.X, startAxisAlignedBounds.Bottom - newAxisAlignedHeight / 2.0);
                    break;
                case ResizeHandleKind.Right:
                    targetAxisAlignedCenter = new Point(startAxisAlignedBounds.Left + newAxisAlignedWidth / 2.0, startAxisAlignedCenter.Y);
                    break;
                case ResizeHandleKind.Bottom:
                    targetAxisAlignedCenter = new Point(startAxisAlignedCenter.X, startAxisAlignedBounds.Top + newAxisAlignedHeight / 2.0);
                    break;
                case ResizeHandleKind.Left:
                    targetAxisAlignedCenter = new Point(startAxisAlignedBounds.Right - newAxisAlignedWidth / 2.0, startAxisAlignedCenter.Y);
                    break;
                default:
                    targetAxisAlignedCenter = startAxisAlignedCenter;
                    break;
            }
        }

        // Only the shift of the box center is reused. It is added to the item's own start center,
        // which need not equal the bounding-box center.
        var centerDelta = targetAxisAlignedCenter - startAxisAlignedCenter;
        var targetCenter = new Point(_orientedResizeStartCenter.X + centerDelta.X, _orientedResizeStartCenter.Y + centerDelta.Y);
        var scaleXFactor = targetRawWidth / startRawWidth;
        var scaleYFactor = targetRawHeight / startRawHeight;
        SelectionResizeSnapshot snapshot = _orientedResizeStartSnapshot;

        // Polylines with path data are rebuilt point by point, each scaled about the start center
        // and moved to targetCenter. Items of any other kind, or polylines without enough points,
        // take the size-and-translate branch below.
        if (_selectedItem.Kind == WorkspaceItemKind.Polyline && (snapshot.AbsoluteBezierSegments.Count > 0 || snapshot.AbsolutePolylinePoints.Count >= 2))
        {
            if (snapshot.AbsoluteBezierSegments.Count > 0)
            {
                // Bezier control points are not snapped, so curve shape follows the scale exactly.
                var scaledSegments = snapshot.AbsoluteBezierSegments
                    .Select(segment => new BezierPathSegment
                    {
                        Start = ScaleResizePointAroundCenter(segment.Start, _orientedResizeStartCenter, targetCenter, scaleXFactor, scaleYFactor),
                        Control1 = ScaleResizePointAroundCenter(segment.Control1, _orientedResizeStartCenter, targetCenter, scaleXFactor, scaleYFactor),
                        Control2 = ScaleResizePointAroundCenter(segment.Control2, _orientedResizeStartCenter, targetCenter, scaleXFactor, scaleYFactor),
                        End = ScaleResizePointAroundCenter(segment.End, _orientedResizeStartCenter, targetCenter, scaleXFactor, scaleYFactor)
                    })
                    .ToList();
                ApplyBezierSegmentsToPolylineItem(_selectedItem, scaledSegments, snapshot.IsClosedPolyline, 16);
                // Node modes come back from the snapshot as a new list and are then normalised
                // with Smooth as the default mode.
                _selectedItem.BezierNodeModes = snapshot.BezierNodeModes
                    .ToList();
                EnsureBezierNodeModesForBezierItem(_selectedItem, BezierNodeMode.Smooth);
            }
            else
            {
                // Plain vertices are snapped after scaling and normalised for the closed or open
                // state from the snapshot.
                var scaledPolylinePoints = snapshot.AbsolutePolylinePoints
                    .Select(point => ScaleResizePointAroundCenter(point, _orientedResizeStartCenter, targetCenter, scaleXFactor, scaleYFactor))
                    .Select(SnapResizePoint)
                    .ToList();
                SetPolylineFromAbsolutePoints(_selectedItem, NormalizePathPoints(scaledPolylinePoints, snapshot.IsClosedPolyline), snapshot.IsClosedPolyline);
            }

            if (snapshot.AbsoluteTraceSourcePoints.Count >= 2)
            {
                // Trace points are snapped only in the non-Bezier case, matching how the main path
                // was built. They are stored relative to the item's X and Y as they stand after
                // the path was applied above.
                _selectedItem.TraceSourcePolylinePoints = snapshot.AbsoluteTraceSourcePoints
                    .Select(point => snapshot.AbsoluteBezierSegments.Count > 0
                        ? ScaleResizePointAroundCenter(point, _orientedResizeStartCenter, targetCenter, scaleXFactor, scaleYFactor)
                        : SnapResizePoint(ScaleResizePointAroundCenter(point, _orientedResizeStartCenter, targetCenter, scaleXFactor, scaleYFactor)))
                    .Select(point => new Point(point.X - _selectedItem.X, point.Y - _selectedItem.Y))
                    .ToList();
            }
        }
        else
        {
            // The item is sized at its snapshot origin and then translated by the gap between its
            // measured raw center and targetCenter, instead of computing X and Y directly.
            _selectedItem.X = snapshot.X;
            _selectedItem.Y = snapshot.Y;
            _selectedItem.Width = Math.Max(itemMinSize, snapshot.Width * scaleXFactor);
            _selectedItem.Height = Math.Max(itemMinSize, snapshot.Height * scaleYFactor);

            var actualRawBounds = GetRawItemBounds(_selectedItem);
            var actualCenter = new Point(actualRawBounds.Left + actualRawBounds.Width / 2.0, actualRawBounds.Top + actualRawBounds.Height / 2.0);
            var centerCorrection = targetCenter - actualCenter;
            _selectedItem.X += centerCorrection.X;
            _selectedItem.Y += centerCorrection.Y;
        }

        ApplyItemToVisual(_selectedItem, true, true);
        RefreshSelectionVisuals();
        ShowResizeCadMeasurementGuide(GetItemBounds(_selectedItem), aspectLock, snapKind);
        UpdateInspector();
        return true;
    }





    /// <summary>
    /// Entry point for every pointer move during a resize drag. It hands the point to the first
    /// specialised path that accepts it, otherwise it resizes the selection axis-aligned from
    /// _resizeStartBounds.
    /// </summary>
    private void ApplyResizeFromCurrentPoint(Point canvasPoint)
    {
        if (_selectedItem == null)
        {
            return;
        }

        // In oriented mode the pointer is shifted by the offset stored at drag start before any
        // snapping.
        var effectiveCanvasPoint = _useOrientedSingleItemResize
            ? canvasPoint + _axisAlignedResizePointerOffset
            : canvasPoint;

        var cadResizeSnap = GetCadSnapForResizeHandle(effectiveCanvasPoint, _selectedItem);
        // A CAD snap replaces the point for every later step, and its Kind is passed on to the
        // measurement guide.
        var snappedCanvasPoint = cadResizeSnap.IsSnapped ? cadResizeSnap.Point : effectiveCanvasPoint;

        var isGroupResize = _resizeStartSelectionSnapshots.Count > 1;
        // Shift on a corner handle forces proportional scaling, except for a lone Line item.
        var isPointyCornerResize = IsCornerResizeHandle(_activeResizeHandle)
                                   && ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                                   && (isGroupResize || _selectedItem.Kind != WorkspaceItemKind.Line);
        var groupDimensionLocks = isGroupResize
            ? GetActiveResizeGroupDimensionLockState()
            : new GroupDimensionLockState();
        var allowLineEndpointModifierResize = IsCornerResizeHandle(_activeResizeHandle)
            && ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            && (isGroupResize || _selectedItem.Kind != WorkspaceItemKind.Line);
        // shouldPreserveAspectRatio is the single-item rule (circles, font-shaped text, the item's
        // own lock, Shift-corner). preserveAspectRatio is the group rule (group lock state or
        // Shift-corner).
        var shouldPreserveTextFontShape = _selectedItem.Kind == WorkspaceItemKind.Circle || ShouldPreserveTextFontShape(_selectedItem);
        var shouldPreserveAspectRatio = shouldPreserveTextFontShape || _selectedItem.LockAspectRatio || isPointyCornerResize || allowLineEndpointModifierResize;
        var preserveAspectRatio = groupDimensionLocks.AspectRatioLocked || isPointyCornerResize || allowLineEndpointModifierResize;
        var itemMinSize = GetItemMinimumSize(_selectedItem);

        // In complex group preview only the preview outline moves; no item is changed in this
        // pass.
        if (_complexGroupResizePreviewActive && isGroupResize)
        {
            var previewBounds = BuildComplexGroupResizeTargetBounds(
                snappedCanvasPoint,
                preserveAspectRatio,
                itemMinSize);
            UpdateComplexGroupResizePreviewVisual(previewBounds, preserveAspectRatio, cadResizeSnap.Kind);
            return;
        }

        // If corner perspective declines the point, resizing falls through to the ordinary paths.
        if (_activeResizeAnchorMode == ResizeAnchorMode.CornerPerspective
            && ApplyCornerPerspectiveFromCurrentPoint(snappedCanvasPoint))
        {
            return;
        }

        // The oriented path is single-item only, so it gets the single-item aspect flag.
        if (ApplyOrientedSingleItemResize(snappedCanvasPoint, shouldPreserveAspectRatio, itemMinSize, cadResizeSnap.Kind))
        {
            return;
        }

        // Groups use the group rule and single items use the single-item rule from here on.
        var preserveFontShape = isGroupResize
            ? preserveAspectRatio
            : shouldPreserveAspectRatio;


        if (_activeResizeAnchorMode == ResizeAnchorMode.CenterLocked
            && ApplyCenterLockedResizeFromCurrentPoint(snappedCanvasPoint, preserveFontShape, itemMinSize))
        {
            return;
        }

        var oppositeAnchoredAspectResize = Rect.Empty;
        // Widths are floored to itemMinSize before dividing. For 200×50 start bounds and a minimum
        // of 10, the minimum scale is max(10/200, 10/50) = 0.2.
        var useOppositeAnchoredAspectResize = preserveFontShape
                                              && IsCornerResizeHandle(_activeResizeHandle)
                                              && _activeResizeAnchorMode == ResizeAnchorMode.OppositeHandle
                                              && TryBuildOppositeAnchoredAspectResizeBounds(
                                                  _resizeStartBounds,
                                                  snappedCanvasPoint,
                                                  Math.Max(itemMinSize / Math.Max(itemMinSize, _resizeStartBounds.Width), itemMinSize / Math.Max(itemMinSize, _resizeStartBounds.Height)),
                                                  out oppositeAnchoredAspectResize);

        var left = useOppositeAnchoredAspectResize ? oppositeAnchoredAspectResize.Left : _resizeStartBounds.Left;
        var top = useOppositeAnchoredAspectResize ? oppositeAnchoredAspectResize.Top : _resizeStartBounds.Top;
        var right = useOppositeAnchoredAspectResize ? oppositeAnchoredAspectResize.Right : _resizeStartBounds.Right;
        var bottom = useOppositeAnchoredAspectResize ? oppositeAnchoredAspectResize.Bottom : _resizeStartBounds.Bottom;

        if (!useOppositeAnchoredAspectResize)
        {
            // Each dragged edge follows the pointer but is clamped to leave at least itemMinSize.
            // With Right at 100 and a minimum of 10, a TopLeft drag to X 95 gives left 90, not 95.
            switch (_activeResizeHandle)
            {
                case ResizeHandleKind.TopLeft:
                    left = Math.Min(snappedCanvasPoint.X, _resizeStartBounds.Right - itemMinSize);
                    top = Math.Min(snappedCanvasPoint.Y, _resizeStartBounds.Bottom - itemMinSize);
                    break;
                case ResizeHandleKind.TopRight:
                    right = Math.Max(snappedCanvasPoint.X, _resizeStartBounds.Left + itemMinSize);
                    top = Math.Min(snappedCanvasPoint.Y, _resizeStartBounds.Bottom - itemMinSize);
                    break;
                case ResizeHandleKind.BottomLeft:
                    left = Math.Min(snappedCanvasPoint.X, _resizeStartBounds.Right - itemMinSize);
                    bottom = Math.Max(snappedCanvasPoint.Y, _resizeStartBounds.Top + itemMinSize);
                    break;
                case ResizeHandleKind.BottomRight:
                    right = Math.Max(snappedCanvasPoint.X, _resizeStartBounds.Left + itemMinSize);
                    bottom = Math.Max(snappedCanvasPoint.Y, _resizeStartBounds.Top + itemMinSize);
                    break;
                case ResizeHandleKind.Top:
                    top = Math.Min(snappedCanvasPoint.Y, _resizeStartBounds.Bottom - itemMinSize);
                    break;
                case ResizeHandleKind.Right:
                    right = Math.Max(snappedCanvasPoint.X, _resizeStartBounds.Left + itemMinSize);
                    break;
                case ResizeHandleKind.Bottom:
                    bottom = Math.Max(snappedCanvasPoint.Y, _resizeStartBounds.Top + itemMinSize);
                    break;
                case ResizeHandleKind.Left:
                    left = Math.Min(snappedCanvasPoint.X, _resizeStartBounds.Right - itemMinSize);
                    break;
            }
        }

        if (_resizeStartSelectionSnapshots.Count > 1)
        {
            // Min and Abs give a well-formed rectangle even if edges arrive crossed.
            var groupLeft = Math.Min(left, right);
            var groupTop = Math.Min(top, bottom);
            var groupWidth = Math.Max(itemMinSize, Math.Abs(right - left));
            var groupHeight = Math.Max(itemMinSize, Math.Abs(bottom - top));

            // The aspect fit shrinks the dimension that overshoots rather than growing the other.
            // Start 200×100 (aspect 2) dragged to 300×100 gives ratio 3 > 2, so the width becomes
            // 200.
            if (preserveAspectRatio && !useOppositeAnchoredAspectResize)
            {
                var aspect = Math.Max(itemMinSize, _resizeStartBounds.Width) / Math.Max(itemMinSize, _resizeStartBounds.Height);
                if (groupHeight <= 0.0001)
                {
                    groupHeight = itemMinSize;
                }

                if (groupWidth / groupHeight > aspect)
                {
                    groupWidth = groupHeight * aspect;
                }
                else
                {
                    groupHeight = groupWidth / aspect;
                }

                // Corner handles re-anchor to the opposite corner of the start bounds. Side
                // handles keep the origin computed above.
                switch (_activeResizeHandle)
                {
                    case ResizeHandleKind.TopLeft:
                        groupLeft = _resizeStartBounds.Right - groupWidth;
                        groupTop = _resizeStartBounds.Bottom - groupHeight;
                        break;
                    case ResizeHandleKind.TopRight:
                        groupLeft = _resizeStartBounds.Left;
                        groupTop = _resizeStartBounds.Bottom - groupHeight;
                        break;
                    case ResizeHandleKind.BottomLeft:
                        groupLeft = _resizeStartBounds.Right - groupWidth;
                        groupTop = _resizeStartBounds.Top;
                        break;
                    case ResizeHandleKind.BottomRight:
                        groupLeft = _resizeStartBounds.Left;
                        groupTop = _resizeStartBounds.Top;
                        break;
                }
            }

            var targetBounds = new Rect(groupLeft, groupTop, groupWidth, groupHeight);
            // Group dimension locks are applied last, then ResizeSelectedItemsFromBounds spreads
            // the target box over the members.
            targetBounds = ApplyGroupDimensionLocksToInteractiveTargetBounds(
                targetBounds,
                preserveAspectRatio,
                false);
            ResizeSelectedItemsFromBounds(targetBounds);

            RefreshSelectionVisuals();
            ShowResizeCadMeasurementGuide(GetSelectionBounds(), preserveAspectRatio, cadResizeSnap.Kind);
            UpdateInspector();
            return;
        }

        // Lines and polylines remap their geometry instead of taking plain X/Y/Width/Height.
        if (_selectedItem.Kind == WorkspaceItemKind.Line)
        {
            ResizeLineFromCurrentBounds(left, top, right, bottom);
        }
        else if (_selectedItem.Kind == WorkspaceItemKind.Polyline)
        {
            ResizePolylineFromCurrentPoint(left, top, right, bottom);
        }
        else
        {
            var width = Math.Max(itemMinSize, right - left);
            var height = Math.Max(itemMinSize, bottom - top);
            // Same overshoot-shrinking fit and opposite-corner anchoring as the group case,
            // applied to one item.
            if (preserveFontShape && !useOppositeAnchoredAspectResize)
            {
                var aspect = Math.Max(itemMinSize, _resizeStartBounds.Width) / Math.Max(itemMinSize, _resizeStartBounds.Height);
                if (height <= 0.0001)
                {
                    height = itemMinSize;
                }

                if (width / height > aspect)
                {
                    width = height * aspect;
                }
                else
                {
                    height = width / aspect;
                }

                switch (_activeResizeHandle)
                {
                    case ResizeHandleKind.TopLeft:
                        left = _resizeStartBounds.Right - width;
                        top = _resizeStartBounds.Bottom - height;
                        break;
                    case ResizeHandleKind.TopRight:
                        right = _resizeStartBounds.Left + width;
                        top = _resizeStartBounds.Bottom - height;
                        break;
                    case ResizeHandleKind.BottomLeft:
                        left = _resizeStartBounds.Right - width;
                        bottom = _resizeStartBounds.Top + height;
                        break;
                    case ResizeHandleKind.BottomRight:
                        right = _resizeStartBounds.Left + width;
                        bottom = _resizeStartBounds.Top + height;
                        break;
                }
            }

            // Locks run after the aspect fit, so a locked dimension wins over the aspect ratio.
            ApplyDimensionLocksToResizeBounds(_selectedItem, ref left, ref top, ref right, ref bottom);

            _selectedItem.X = left;
            _selectedItem.Y = top;
            _selectedItem.Width = Math.Max(itemMinSize, right - left);
            _selectedItem.Height = Math.Max(itemMinSize, bottom - top);
        }

        // Skipped for the opposite-anchored case, whose box was already built from the snapped
        // point.
        if (!useOppositeAnchoredAspectResize)
        {
            SnapResizedItemIfNeeded();
        }

        ApplyItemToVisual(_selectedItem, true, true);
        RefreshSelectionVisuals();
        ShowResizeCadMeasurementGuide(GetItemBounds(_selectedItem), preserveFontShape, cadResizeSnap.Kind);
        UpdateInspector();
    }

    /// <summary>
    /// Lines store their start in X/Y and the offset to their end in Width/Height, which may be
    /// negative to keep direction. Both endpoints are remapped from the start box into the new box,
    /// then written back in that form.
    /// </summary>
    private void ResizeLineFromCurrentBounds(double left, double top, double right, double bottom)
    {
        if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Line)
        {
            return;
        }

        var startSnapshot = _singleItemResizeStartSnapshot;
        // Without a snapshot for this exact item, the edges are written directly and direction is
        // not preserved.
        if (startSnapshot == null || !ReferenceEquals(startSnapshot.Item, _selectedItem) || _resizeStartBounds.IsEmpty)
        {
            _selectedItem.X = left;
            _selectedItem.Y = top;
            _selectedItem.Width = right - left;
            _selectedItem.Height = bottom - top;
            return;
        }

        // Edges are normalised and each side is floored at 0.1 so the target box never collapses.
        var targetBounds = new Rect(
            Math.Min(left, right),
            Math.Min(top, bottom),
            Math.Max(0.1, Math.Abs(right - left)),
            Math.Max(0.1, Math.Abs(bottom - top)));

        var absoluteStart = new Point(startSnapshot.X, startSnapshot.Y);
        var absoluteEnd = new Point(startSnapshot.X + startSnapshot.Width, startSnapshot.Y + startSnapshot.Height);
        // The endpoints come from the start snapshot, not the current item, so repeated passes do
        // not drift.
        var remappedStart = MapResizePoint(absoluteStart, _resizeStartBounds, targetBounds);
        var remappedEnd = MapResizePoint(absoluteEnd, _resizeStartBounds, targetBounds);

        _selectedItem.X = remappedStart.X;
        _selectedItem.Y = remappedStart.Y;
        _selectedItem.Width = remappedEnd.X - remappedStart.X;
        _selectedItem.Height = remappedEnd.Y - remappedStart.Y;
    }



    /// <summary>
    /// Restores a locked dimension to its start size, floored by the item's minimum. The edge that
    /// moves is the one on the dragged side. For example, a Left drag with right 300 and original
    /// width 120 gives left 180.
    /// </summary>
    private void ApplyDimensionLocksToResizeBounds(WorkspaceItem? item, ref double left, ref double top, ref double right, ref double bottom)
    {
        if (item == null)
        {
            return;
        }

        var originalWidth = Math.Max(GetItemMinimumSize(item), _resizeStartBounds.Width);
        var originalHeight = Math.Max(GetItemMinimumSize(item), _resizeStartBounds.Height);

        if (item.LockWidth)
        {
            switch (_activeResizeHandle)
            {
                // Left-side handles move the left edge; every other handle, including top and
                // bottom sides, moves the right edge.
                case ResizeHandleKind.TopLeft:
                case ResizeHandleKind.BottomLeft:
                case ResizeHandleKind.Left:
                    left = right - originalWidth;
                    break;
                default:
                    right = left + originalWidth;
                    break;
            }
        }

        if (item.LockHeight)
        {
            switch (_activeResizeHandle)
            {
                // Top-side handles move the top edge; every other handle moves the bottom edge.
                case ResizeHandleKind.TopLeft:
                case ResizeHandleKind.TopRight:
                case ResizeHandleKind.Top:
                    top = bottom - originalHeight;
                    break;
                default:
                    bottom = top + originalHeight;
                    break;
            }
        }
    }



    /// <summary>
    /// Lines and polylines do not support an aspect-ratio lock.
    /// </summary>
    private static bool SupportsAspectRatioLock(WorkspaceItem item)
    {
        return item.Kind != WorkspaceItemKind.Line
               && item.Kind != WorkspaceItemKind.Polyline;
    }

    /// <summary>
    /// Polylines qualify for dimension locks only when closed with at least three points; lines
    /// never qualify.
    /// </summary>
    private static bool SupportsDimensionLocks(WorkspaceItem item)
    {
        if (item.Kind == WorkspaceItemKind.Line)
        {
            return false;
        }

        return item.Kind != WorkspaceItemKind.Polyline || (item.IsClosedPolyline && item.PolylinePoints.Count >= 3);
    }



    /// <summary>
    /// Toggles whether the transform fields in the inspector can be edited. Each box is
    /// null-checked separately, so a missing one is skipped without affecting the others.
    /// </summary>
    private void SetTransformInspectorReadOnly(bool isReadOnly)
    {
        if (ObjectNameTextBox != null)
        {
            ObjectNameTextBox.IsReadOnly = isReadOnly;
        }

        if (PosXTextBox != null)
        {
            PosXTextBox.IsReadOnly = isReadOnly;
        }

        if (PosYTextBox != null)
        {
            PosYTextBox.IsReadOnly = isReadOnly;
        }

        if (WidthTextBox != null)
        {
            WidthTextBox.IsReadOnly = isReadOnly;
        }

        if (HeightTextBox != null)
        {
            HeightTextBox.IsReadOnly = isReadOnly;
        }

        if (ScaleXPercentTextBox != null)
        {
            ScaleXPercentTextBox.IsReadOnly = isReadOnly;
        }

        if (ScaleYPercentTextBox != null)
        {
            ScaleYPercentTextBox.IsReadOnly = isReadOnly;
        }

        if (RotationTextBox != null)
        {
            RotationTextBox.IsReadOnly = isReadOnly;
        }
    }
}
