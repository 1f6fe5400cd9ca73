/*
 * Recomputes an item's geometry while a resize handle is dragged, always working from resize-start
 * state kept in fields: the start bounds, the active handle and anchor mode, and the single,
 * group, polyline and oriented snapshots. The center-locked corner path builds a box that stays
 * symmetric about the start center. It then sends that box to a group resize, to proportional
 * mapping of polyline or Bezier points, or to snapped box edges. Curved text is scaled through its
 * size, curve and wave values, then shifted so that one anchor point stays in place. After
 * geometry changes, the visual, selection outline, measurement guide and inspector are refreshed
 * in that order.
 */
using Microsoft.Win32;
using OpenCvSharp;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using System.Net.Http;
using System.Text.Json;
using CornerRadius = System.Windows.CornerRadius;
using Polygon = System.Windows.Shapes.Polygon;
using Polyline = System.Windows.Shapes.Polyline;
using QtPoint = System.Drawing.Point;
using QtRect = System.Drawing.Rectangle;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DColor = System.Drawing.Color;
using DPoint = System.Drawing.Point;
using DPointF = System.Drawing.PointF;
using DRect = System.Drawing.Rectangle;
using DSize = System.Drawing.Size;
using MColor = System.Windows.Media.Color;
using MImage = System.Windows.Controls.Image;
using MPoint = System.Windows.Point;
using MSize = System.Windows.Size;
using CPoint = OpenCvSharp.Point;
using CScalar = OpenCvSharp.Scalar;
using CSize = OpenCvSharp.Size;
using SColor = SkiaSharp.SKColor;
using SMatrix = System.Windows.Media.Matrix;
using SPoint = System.Windows.Point;
using SRect = System.Windows.Rect;
using SSize = System.Windows.Size;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using DashStyle = System.Windows.Media.DashStyle;
using Environment = System.Environment;
using File = System.IO.File;
using IOPath = System.IO.Path;
using Pen = System.Windows.Media.Pen;
using PenLineCap = System.Windows.Media.PenLineCap;
using PenLineJoin = System.Windows.Media.PenLineJoin;
using Rect = System.Windows.Rect;
using FontFamily = System.Windows.Media.FontFamily;
using FormattedText = System.Windows.Media.FormattedText;
using PixelFormat = System.Windows.Media.PixelFormat;
using PixelFormats = System.Windows.Media.PixelFormats;

namespace Mitania;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Returns false, without touching the item, when there is no selection, the handle is not a
    /// corner or no start bounds were recorded. The same happens later for a single Line item, so
    /// that another resize path can handle it.
    /// </summary>
    private bool ApplyCenterLockedResizeFromCurrentPoint(
        Point effectiveCanvasPoint,
        bool aspectLock,
        double itemMinSize)
    {
        if (_selectedItem == null
            || !IsCornerResizeHandle(_activeResizeHandle)
            || _resizeStartBounds.IsEmpty)
        {
            return false;
        }

        var center = new Point(
            _resizeStartBounds.Left + (_resizeStartBounds.Width / 2),
            _resizeStartBounds.Top + (_resizeStartBounds.Height / 2));
        // Each half size is the pointer's distance from the start center, floored at half the
        // minimum. Example: start (0,0,100,50) has its center at (50,25); with the pointer at
        // (80,10) and a minimum of 10, this gives 60 by 30, growing equally on both sides of the
        // center.
        var halfWidth = Math.Max(itemMinSize / 2, Math.Abs(effectiveCanvasPoint.X - center.X));
        var halfHeight = Math.Max(itemMinSize / 2, Math.Abs(effectiveCanvasPoint.Y - center.Y));
        var width = halfWidth * 2;
        var height = halfHeight * 2;

        if (aspectLock)
        {
            var startWidth = Math.Max(itemMinSize, _resizeStartBounds.Width);
            var startHeight = Math.Max(itemMinSize, _resizeStartBounds.Height);
            var aspect = startWidth / Math.Max(0.0001, startHeight);
            // Keeps the start aspect by shrinking whichever side is too long, so the box never
            // exceeds the pointer's extent. Example: a start of 100x50 gives an aspect of 2; a box
            // of 60x40 has a ratio of 1.5, which is below 2, so its height becomes 30.
            if (width / Math.Max(0.0001, height) > aspect)
            {
                width = height * aspect;
            }
            else
            {
                height = width / aspect;
            }
        }

        var isGroupResize = _resizeStartSelectionSnapshots.Count > 1;
        // Per-item width and height locks apply only to a single item; for a group,
        // ApplyGroupDimensionLocksToInteractiveTargetBounds handles the locks below. A lock puts
        // back the start size even if the aspect lock above changed it.
        if (!isGroupResize)
        {
            if (_selectedItem.LockWidth)
            {
                width = Math.Max(itemMinSize, _resizeStartBounds.Width);
            }

            if (_selectedItem.LockHeight)
            {
                height = Math.Max(itemMinSize, _resizeStartBounds.Height);
            }
        }

        var targetBounds = new Rect(
            center.X - width / 2,
            center.Y - height / 2,
            Math.Max(itemMinSize, width),
            Math.Max(itemMinSize, height));

        // A group resize scales every selection snapshot from the start bounds into this box, and
        // sizes the guide from the whole selection rather than from one item.
        if (isGroupResize)
        {
            targetBounds = ApplyGroupDimensionLocksToInteractiveTargetBounds(targetBounds, aspectLock, true);
            ResizeSelectedItemsFromBounds(targetBounds);
            RefreshSelectionVisuals();
            ShowResizeCadMeasurementGuide(GetSelectionBounds(), aspectLock, CadSnapKind.None);
            UpdateInspector();
            return true;
        }

        if (_selectedItem.Kind == WorkspaceItemKind.Line)
        {
            return false;
        }

        // A polyline is resized by mapping its snapshot points; other items snap their left/top
        // and right/bottom edges separately. The size therefore runs between two snapped edges
        // rather than being a snapped width.
        if (_selectedItem.Kind == WorkspaceItemKind.Polyline)
        {
            ResizePolylineFromCurrentPoint(
                targetBounds.Left,
                targetBounds.Top,
                targetBounds.Right,
                targetBounds.Bottom);
        }
        else
        {
            _selectedItem.X = Snap(targetBounds.Left);
            _selectedItem.Y = Snap(targetBounds.Top);
            _selectedItem.Width = Math.Max(itemMinSize, Snap(targetBounds.Right) - _selectedItem.X);
            _selectedItem.Height = Math.Max(itemMinSize, Snap(targetBounds.Bottom) - _selectedItem.Y);
        }

        // For box items this is a second snap pass, whose floor is MinResizableItemSize rather
        // than itemMinSize; polylines are skipped there.
        SnapResizedItemIfNeeded();
        ApplyItemToVisual(_selectedItem, true, true);
        RefreshSelectionVisuals();
        ShowResizeCadMeasurementGuide(GetItemBounds(_selectedItem), aspectLock, CadSnapKind.None);
        UpdateInspector();
        return true;
    }

    /// <summary>
    /// Sorts the incoming corners so that a drag past the opposite edge still gives a positive box,
    /// floored at the item's minimum size. A compound path (more than one snapshot) redraws each
    /// part itself; the single-item case leaves redrawing to the caller.
    /// </summary>
    private void ResizePolylineFromCurrentPoint(
        double left,
        double top,
        double right,
        double bottom)
    {
        if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Polyline)
        {
            return;
        }

        var minSize = GetItemMinimumSize(_selectedItem);
        var minX = Math.Min(left, right);
        var minY = Math.Min(top, bottom);
        var width = Math.Max(minSize, Math.Abs(right - left));
        var height = Math.Max(minSize, Math.Abs(bottom - top));
        var targetBounds = new Rect(minX, minY, width, height);

        if (_resizeStartCompoundPolylineSnapshots.Count > 1)
        {
            foreach (var snapshot in _resizeStartCompoundPolylineSnapshots)
            {
                ResizePolylineGeometryFromSnapshot(
                    snapshot.Item,
                    snapshot.AbsolutePoints,
                    snapshot.AbsoluteBezierSegments,
                    snapshot.BezierNodeModes,
                    snapshot.AbsoluteTraceSourcePoints,
                    snapshot.IsClosed,
                    _resizeStartBounds,
                    targetBounds);
                ApplyItemToVisual(snapshot.Item, true, true);
            }

            return;
        }

        // The single snapshot is used only if it belongs to the item now selected; otherwise the
        // geometry stays as it is.
        var singleSnapshot = _singleItemResizeStartSnapshot;
        if (singleSnapshot == null || !ReferenceEquals(singleSnapshot.Item, _selectedItem))
        {
            return;
        }

        ResizePolylineGeometryFromSnapshot(
            _selectedItem,
            singleSnapshot.AbsolutePolylinePoints,
            singleSnapshot.AbsoluteBezierSegments,
            singleSnapshot.BezierNodeModes,
            singleSnapshot.AbsoluteTraceSourcePoints,
            singleSnapshot.IsClosedPolyline,
            _resizeStartBounds,
            targetBounds);
    }

    /// <summary>
    /// Linear proportional mapping: the point keeps its relative position within the box. Example:
    /// source (0,0,100,50), target (10,10,200,100), point (50,25) gives ratios of 0.5, so the
    /// result is (110,60). Points outside the source extrapolate, and a zero-size source is clamped
    /// to avoid dividing by zero.
    /// </summary>
    private Point MapResizePoint(Point sourcePoint, Rect sourceBounds, Rect targetBounds)
    {
        var sourceWidth = Math.Max(0.0001, sourceBounds.Width);
        var sourceHeight = Math.Max(0.0001, sourceBounds.Height);
        var ratioX = (sourcePoint.X - sourceBounds.Left) / sourceWidth;
        var ratioY = (sourcePoint.Y - sourceBounds.Top) / sourceHeight;
        return new Point(
            targetBounds.Left + (ratioX * targetBounds.Width),
            targetBounds.Top + (ratioY * targetBounds.Height));
    }

    /// <summary>
    /// Bezier paths are mapped without snapping, so control points keep their exact proportions.
    /// Plain polylines snap each mapped point and are normalized before they are stored; with fewer
    /// than two points the call does nothing, trace points included.
    /// </summary>
    private void ResizePolylineGeometryFromSnapshot(
        WorkspaceItem item,
        IReadOnlyList<Point> absolutePolylinePoints,
        IReadOnlyList<BezierPathSegment> absoluteBezierSegments,
        IReadOnlyList<BezierNodeMode> bezierNodeModes,
        IReadOnlyList<Point> absoluteTraceSourcePoints,
        bool isClosed,
        Rect sourceBounds,
        Rect targetBounds)
    {
        if (item == null || sourceBounds.IsEmpty || targetBounds.IsEmpty)
        {
            return;
        }

        if (absoluteBezierSegments.Count > 0)
        {
            var mappedSegments = absoluteBezierSegments
                .Select(segment => new BezierPathSegment
                {
                    Start = this.MapResizePoint(segment.Start, sourceBounds, targetBounds),
                    Control1 = this.MapResizePoint(segment.Control1, sourceBounds, targetBounds),
                    Control2 = this.MapResizePoint(segment.Control2, sourceBounds, targetBounds),
                    End = this.MapResizePoint(segment.End, sourceBounds, targetBounds),
                })
                .ToList();
            var mappedPoints = absolutePolylinePoints
                .Select(point => this.MapResizePoint(point, sourceBounds, targetBounds))
                .ToList();
            ApplyResizedBezierGeometryWithoutResampling(item, mappedSegments, mappedPoints, isClosed, bezierNodeModes);
        }
        else
        {
            if (absolutePolylinePoints.Count < 2)
            {
                return;
            }

            var mappedPoints = absolutePolylinePoints
                .Select(point => this.SnapResizePoint(this.MapResizePoint(point, sourceBounds, targetBounds)))
                .ToList();
            SetPolylineFromAbsolutePoints(item, NormalizePathPoints(mappedPoints, isClosed), isClosed);
        }

        // Trace points go through the same mapping as the geometry, snapped only when the geometry
        // was. They are made relative to item.X/Y, which is why this must run after the geometry
        // step has set the item's new position.
        if (absoluteTraceSourcePoints.Count >= 2)
        {
            item.TraceSourcePolylinePoints = absoluteTraceSourcePoints
                .Select(point => absoluteBezierSegments.Count > 0
                    ? this.MapResizePoint(point, sourceBounds, targetBounds)
                    : this.SnapResizePoint(this.MapResizePoint(point, sourceBounds, targetBounds)))
                .Select(point => new Point(point.X - item.X, point.Y - item.Y))
                .ToList();
        }
    }

    /// <summary>
    /// Sets the item's origin and size from the absolute segments and stores everything relative to
    /// that origin, reusing the mapped points rather than rebuilding them from the curves. With no
    /// segments, the item is left unchanged.
    /// </summary>
    private static void ApplyResizedBezierGeometryWithoutResampling(
        WorkspaceItem item,
        IReadOnlyList<BezierPathSegment> absoluteSegments,
        IReadOnlyList<Point> absolutePolylinePoints,
        bool isClosed,
        IReadOnlyList<BezierNodeMode> nodeModes)
    {
        if (absoluteSegments.Count == 0)
        {
            return;
        }

        // The bounding box includes both control points of every segment, so it can be larger than
        // the drawn curve. These min values are captured by ToRelativeSegment, which is therefore
        // only called after the loop below has filled them in.
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;

        void IncludePoint(Point point)
        {
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }

        BezierPathSegment ToRelativeSegment(BezierPathSegment segment)
        {
            return new BezierPathSegment
            {
                Start = new Point(segment.Start.X - minX, segment.Start.Y - minY),
                Control1 = new Point(segment.Control1.X - minX, segment.Control1.Y - minY),
                Control2 = new Point(segment.Control2.X - minX, segment.Control2.Y - minY),
                End = new Point(segment.End.X - minX, segment.End.Y - minY),
            };
        }

        foreach (var segment in absoluteSegments)
        {
            IncludePoint(segment.Start);
            IncludePoint(segment.Control1);
            IncludePoint(segment.Control2);
            IncludePoint(segment.End);
        }

        item.X = minX;
        item.Y = minY;
        // Width and height are floored at 0.1, so a path that is flat on one axis still has a
        // non-zero size.
        item.Width = Math.Max(0.1, maxX - minX);
        item.Height = Math.Max(0.1, maxY - minY);
        item.IsClosedPolyline = isClosed;
        item.BezierSegments = absoluteSegments
            .Select(ToRelativeSegment)
            .ToList();
        // Uses the mapped polyline points when there are at least two; otherwise a point list is
        // flattened from the segments. Both results are shifted to the same origin as the
        // segments.
        item.PolylinePoints = absolutePolylinePoints.Count >= 2
            ? absolutePolylinePoints.Select(point => new Point(point.X - minX, point.Y - minY)).ToList()
            : FlattenAbsoluteBezierSegments(absoluteSegments, 16, isClosed).Select(point => new Point(point.X - minX, point.Y - minY)).ToList();
        // Node modes are copied, then EnsureBezierNodeModesForBezierItem is called with Smooth as
        // the default mode.
        item.BezierNodeModes = nodeModes.ToList();
        EnsureBezierNodeModesForBezierItem(item, BezierNodeMode.Smooth);
    }

    /// <summary>
    /// Snaps each axis on its own with the same Snap used for box edges.
    /// </summary>
    private Point SnapResizePoint(Point point)
    {
        return new Point(Snap(point.X), Snap(point.Y));
    }

    /// <summary>
    /// Snap pass over the edges of the resized item, keeping the minimum size. Lines (whose size
    /// is a signed end offset) and polylines (resized through their points) are left as they are.
    /// </summary>
    private void SnapResizedItemIfNeeded()
    {
        if (_selectedItem == null || _selectedItem.Kind is WorkspaceItemKind.Line or WorkspaceItemKind.Polyline)
        {
            return;
        }

        // The far edges are computed from the unsnapped origin before the origin itself is
        // snapped, so each of the four edges snaps from where it actually was.
        double right = Snap(_selectedItem.X + _selectedItem.Width);
        double bottom = Snap(_selectedItem.Y + _selectedItem.Height);
        _selectedItem.X = Snap(_selectedItem.X);
        _selectedItem.Y = Snap(_selectedItem.Y);
        _selectedItem.Width = Math.Max(MinResizableItemSize, right - _selectedItem.X);
        _selectedItem.Height = Math.Max(MinResizableItemSize, bottom - _selectedItem.Y);
    }

    /// <summary>
    /// Places the point's offset from the source center, scaled on each axis, around the target
    /// center. Example: point (60,30), source center (50,25), target center (100,100) and scales 2
    /// and 3 give (120,115).
    /// </summary>
    private static Point ScaleResizePointAroundCenter(
        Point point,
        Point sourceCenter,
        Point targetCenter,
        double scaleX,
        double scaleY)
    {
        return new Point(
            targetCenter.X + ((point.X - sourceCenter.X) * scaleX),
            targetCenter.Y + ((point.Y - sourceCenter.Y) * scaleY));
    }

    /// <summary>
    /// Does nothing unless more than one item was captured at resize start and start bounds exist.
    /// </summary>
    private void ResizeSelectedItemsFromBounds(Rect targetBounds)
    {
        if (_resizeStartSelectionSnapshots.Count <= 1 || _resizeStartBounds.IsEmpty)
        {
            return;
        }

        ResizeSelectionSnapshotsFromBounds(_resizeStartSelectionSnapshots, _resizeStartBounds, targetBounds);
    }

    /// <summary>
    /// Applies only to a Text item whose curve amount exceeds 0.001 or whose wave is visible, and
    /// only when an oriented snapshot and start bounds exist; otherwise it returns false with
    /// nothing changed.
    /// </summary>
    private bool ApplyCurvedTextSingleItemResize(
        Point effectiveCanvasPoint,
        bool aspectLock,
        double itemMinSize,
        CadSnapKind snapKind)
    {
        if (_selectedItem == null
            || (_selectedItem.Kind != WorkspaceItemKind.Text)
            || (Math.Abs(_selectedItem.TextCurveAmount) <= 0.001
                && !HasVisibleTextWave(_selectedItem))
            || _orientedResizeStartSnapshot == null
            || _resizeStartBounds.IsEmpty)
        {
            return false;
        }

        var snapshot = _orientedResizeStartSnapshot;
        var startBounds = _resizeStartBounds;
        var center = new Point(
            startBounds.Left + (startBounds.Width / 2),
            startBounds.Top + (startBounds.Height / 2));
        // True whenever the active handle is a corner, whatever the anchor mode.
        var centerLocked = IsCornerResizeHandle(_activeResizeHandle);
        var projectedAspectBounds = Rect.Empty;
        // Uses the opposite-anchored aspect box only for an aspect-locked corner drag in
        // OppositeHandle mode, and only if that box can be built. The minimum scale passed in is
        // the larger of the two per-axis minimum ratios.
        var uniformProjectedAspect = aspectLock
                                   && centerLocked
                                   && _activeResizeAnchorMode == ResizeAnchorMode.OppositeHandle
                                   && TryBuildOppositeAnchoredAspectResizeBounds(
                                       startBounds,
                                       effectiveCanvasPoint,
                                       Math.Max(
                                           itemMinSize / Math.Max(itemMinSize, snapshot.Width),
                                           itemMinSize / Math.Max(itemMinSize, snapshot.Height)),
                                       out projectedAspectBounds);

        var targetWidth = startBounds.Width;
        var targetHeight = startBounds.Height;
        // Edge handles change just one axis; the other axis keeps a scale of 1 below.
        var affectsHorizontal = _activeResizeHandle is
            ResizeHandleKind.TopLeft or
            ResizeHandleKind.TopRight or
            ResizeHandleKind.BottomLeft or
            ResizeHandleKind.BottomRight or
            ResizeHandleKind.Right or
            ResizeHandleKind.Left;
        var affectsVertical = _activeResizeHandle is
            ResizeHandleKind.TopLeft or
            ResizeHandleKind.TopRight or
            ResizeHandleKind.BottomLeft or
            ResizeHandleKind.BottomRight or
            ResizeHandleKind.Top or
            ResizeHandleKind.Bottom;

        if (uniformProjectedAspect)
        {
            targetWidth = projectedAspectBounds.Width;
            targetHeight = projectedAspectBounds.Height;
        }
        else if (_activeResizeAnchorMode == ResizeAnchorMode.CenterLocked && centerLocked)
        {
            // Center-locked mode doubles the pointer's distance from the start center, so both
            // sides move together.
            targetWidth = Math.Max(
                0.0001,
                Math.Abs(effectiveCanvasPoint.X - center.X) * 2);
            targetHeight = Math.Max(
                0.0001,
                Math.Abs(effectiveCanvasPoint.Y - center.Y) * 2);
        }
        else
        {
            // Measures from the pointer to the fixed opposite edge of the start bounds. Example:
            // TopLeft with start (0,0,100,50) and the pointer at (20,10) gives 80x40. Dragging
            // past the fixed edge floors at 0.0001 instead of flipping.
            switch (_activeResizeHandle)
            {
                case ResizeHandleKind.TopLeft:
                    targetWidth = Math.Max(0.0001, startBounds.Right - effectiveCanvasPoint.X);
                    targetHeight = Math.Max(0.0001, startBounds.Bottom - effectiveCanvasPoint.Y);
                    break;
                case ResizeHandleKind.TopRight:
                    targetWidth = Math.Max(0.0001, effectiveCanvasPoint.X - startBounds.Left);
                    targetHeight = Math.Max(0.0001, startBounds.Bottom - effectiveCanvasPoint.Y);
                    break;
                case ResizeHandleKind.BottomRight:
                    targetWidth = Math.Max(0.0001, effectiveCanvasPoint.X - startBounds.Left);
                    targetHeight = Math.Max(0.0001, effectiveCanvasPoint.Y - startBounds.Top);
                    break;
                case ResizeHandleKind.BottomLeft:
                    targetWidth = Math.Max(0.0001, startBounds.Right - effectiveCanvasPoint.X);
                    targetHeight = Math.Max(0.0001, effectiveCanvasPoint.Y - startBounds.Top);
                    break;
                case ResizeHandleKind.Top:
                    targetHeight = Math.Max(0.0001, startBounds.Bottom - effectiveCanvasPoint.Y);
                    break;
                case ResizeHandleKind.Right:
                    targetWidth = Math.Max(0.0001, effectiveCanvasPoint.X - startBounds.Left);
                    break;
                case ResizeHandleKind.Bottom:
                    targetHeight = Math.Max(0.0001, effectiveCanvasPoint.Y - startBounds.Top);
                    break;
                case ResizeHandleKind.Left:
                    targetWidth = Math.Max(0.0001, startBounds.Right - effectiveCanvasPoint.X);
                    break;
                // An unknown handle returns false before the item is changed.
                default:
                    return false;
            }
        }

        var scaleX = affectsHorizontal
            ? targetWidth / Math.Max(0.0001, startBounds.Width)
            : 1;
        var scaleY = affectsVertical
            ? targetHeight / Math.Max(0.0001, startBounds.Height)
            : 1;
        if (aspectLock && centerLocked)
        {
            // Aspect lock picks the scale that departs more from 1. Example: scaleX 1.2 and scaleY
            // 0.9 give deviations of 0.2 and 0.1, so both become 1.2.
            var uniformScale = Math.Abs(scaleX - 1) >= Math.Abs(scaleY - 1)
                ? scaleX
                : scaleY;
            scaleX = uniformScale;
            scaleY = uniformScale;
        }

        // The floor keeps the result at or above itemMinSize. Example: a snapshot 200 wide with a
        // minimum of 10 can scale down to 0.05; a snapshot 5 wide gives 10/10, so it cannot shrink
        // at all.
        scaleX = Math.Max(itemMinSize / Math.Max(itemMinSize, snapshot.Width), scaleX);
        scaleY = Math.Max(itemMinSize / Math.Max(itemMinSize, snapshot.Height), scaleY);

        // Locks are applied after the aspect step, so a locked axis stays at 1 even when the
        // aspect lock asked for something else.
        if (_selectedItem.LockWidth)
        {
            scaleX = 1;
        }

        if (_selectedItem.LockHeight)
        {
            scaleY = 1;
        }

        // Each call starts again from the snapshot, so repeated pointer moves do not add up
        // scaling. The position is corrected afterwards through keepPoint.
        _selectedItem.X = snapshot.X;
        _selectedItem.Y = snapshot.Y;
        _selectedItem.Width = Math.Max(itemMinSize, snapshot.Width * scaleX);
        _selectedItem.Height = Math.Max(itemMinSize, snapshot.Height * scaleY);
        // The curve's center offset follows the horizontal scale; the curve amount and each wave
        // node offset follow the vertical scale.
        _selectedItem.TextCurveCenterOffset = snapshot.TextCurveCenterOffset * scaleX;
        _selectedItem.TextCurveAmount = snapshot.TextCurveAmount * scaleY;
        if (_selectedItem.Kind == WorkspaceItemKind.Text)
        {
            _selectedItem.TextWaveNodeOffsets = snapshot.TextWaveNodeOffsets
                .Select(offset => offset * scaleY)
                .ToList();
            EnsureTextWaveNodeOffsets(_selectedItem);
        }
        // The new size and curve are applied before GetItemBounds reads the resulting bounds used
        // for placement.
        ApplyItemToVisual(_selectedItem, false, true);

        var resultBounds = GetItemBounds(_selectedItem);
        // With empty bounds, the item keeps its snapshot position and the guide is not shown.
        if (resultBounds.IsEmpty)
        {
            return true;
        }

        // keepPoint is where the result's center must end up so that the anchored side stays put.
        // Example: BottomRight with start (0,0,100,50) and a result of 120x60 gives (60,30), which
        // keeps the top-left at the start corner.
        Point keepPoint;
        if (_activeResizeAnchorMode == ResizeAnchorMode.CenterLocked && centerLocked)
        {
            keepPoint = center;
        }
        else
        {
            keepPoint = _activeResizeHandle switch
            {
                ResizeHandleKind.TopLeft => new Point(
                    startBounds.Right - (resultBounds.Width / 2),
                    startBounds.Bottom - (resultBounds.Height / 2)),
                ResizeHandleKind.TopRight => new Point(
                    startBounds.Left + (resultBounds.Width / 2),
                    startBounds.Bottom - (resultBounds.Height / 2)),
                ResizeHandleKind.BottomRight => new Point(
                    startBounds.Left + (resultBounds.Width / 2),
                    startBounds.Top + (resultBounds.Height / 2)),
                ResizeHandleKind.BottomLeft => new Point(
                    startBounds.Right - (resultBounds.Width / 2),
                    startBounds.Top + (resultBounds.Height / 2)),
                ResizeHandleKind.Top => new Point(
                    center.X,
                    startBounds.Bottom - (resultBounds.Height / 2)),
                ResizeHandleKind.Right => new Point(
                    startBounds.Left + (resultBounds.Width / 2),
                    center.Y),
                ResizeHandleKind.Bottom => new Point(
                    center.X,
                    startBounds.Top + (resultBounds.Height / 2)),
                ResizeHandleKind.Left => new Point(
                    startBounds.Right - (resultBounds.Width / 2),
                    center.Y),
                _ => center
            };
        }

        var resultCenter = new Point(
            resultBounds.Left + (resultBounds.Width / 2),
            resultBounds.Top + (resultBounds.Height / 2));
        // Moves the item by the gap between the wanted center and the actual center, then applies
        // the visual again at the corrected position before the guide is shown.
        var centerOffset = keepPoint - resultCenter;
        _selectedItem.X += centerOffset.X;
        _selectedItem.Y += centerOffset.Y;
        ApplyItemToVisual(_selectedItem, false, false);
        ShowResizeCadMeasurementGuide(GetItemBounds(_selectedItem), aspectLock, snapKind);
        return true;
    }
}
