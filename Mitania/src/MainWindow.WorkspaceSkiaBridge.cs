/*
 * Turns workspace items and the current selection into plain render data for a Skia-based
 * renderer. BuildWorkspaceSelectionAdornerSnapshot takes the selection bounds, widened to a
 * minimum on-screen size, and adds node and Bezier handles when the Nodes tool edits a single
 * polyline. It also adds capped outline paths and handle-visibility flags, and packs all of it
 * into one snapshot. ToWorkspaceRenderItem converts one item into a WorkspaceRenderItem,
 * rebuilding custom rectangles and corner-treated closed polylines from their WPF geometry.
 * ShouldRenderWithSkia and ApplySkiaBackedVisualState choose which items Skia draws and collapse
 * the WPF visuals of those items. Geometry becomes paths through ExtractCurvePathFigures at
 * tolerance 0.015, and any exception there yields an empty result instead of propagating.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns WorkspaceSelectionAdornerSnapshot.Empty when nothing is selected or the normalized
    /// bounds have no area. Node, handle and marker lists stay empty unless exactly one polyline is
    /// selected under the Nodes tool.
    /// </summary>
    private WorkspaceSelectionAdornerSnapshot BuildWorkspaceSelectionAdornerSnapshot()
    {
        var selectedItems = GetSelectedItems();
        if (selectedItems.Count == 0)
        {
            return WorkspaceSelectionAdornerSnapshot.Empty;
        }

        // Normalizing only grows a non-empty rectangle, so the area check below catches
        // Rect.Empty, whose width and height are negative infinity in WPF.
        var selectionBounds = NormalizeSelectionAdornerBounds(GetSelectionAdornerBounds());
        if (selectionBounds.Width <= 0 || selectionBounds.Height <= 0)
        {
            return WorkspaceSelectionAdornerSnapshot.Empty;
        }

        var nodePoints = new List<WorkspaceRenderPoint>();
        var bezierHandles = new List<WorkspaceRenderBezierHandle>();
        var selectedBezierSegments = new List<WorkspaceRenderBezierSegment>();
        var bezierNodeModeMarkers = new List<WorkspaceRenderBezierNodeModeMarker>();
        // Node editing needs all four conditions: a single selection, a non-null _selectedItem,
        // the Nodes tool, and a Polyline kind. Any other selection leaves nodePoints,
        // bezierHandles, selectedBezierSegments and bezierNodeModeMarkers empty.
        if (selectedItems.Count == 1 &&
            _selectedItem is not null &&
            _currentTool == WorkspaceTool.Nodes &&
            _selectedItem.Kind == WorkspaceItemKind.Polyline)
        {
            // A polyline with Bezier segments shows curve nodes, handles and mode markers. One
            // without segments shows only its straight polyline vertices.
            if (_selectedItem.BezierSegments.Count > 0)
            {
                foreach (var point in GetAbsoluteBezierNodePoints(_selectedItem))
                {
                    nodePoints.Add(ToRenderPoint(point));
                }

                // This runs before BuildBezierNodeModeMarkers reads BezierNodeModes at the end of
                // this branch. That reader falls back to Smooth for any node index past the end of
                // the list.
                EnsureBezierNodeModesForBezierItem(_selectedItem, BezierNodeMode.Smooth);
                for (var index = 0; index < _selectedItem.BezierSegments.Count; index++)
                {
                    var bezierSegment = _selectedItem.BezierSegments[index];
                    // Segment coordinates are relative to the item's X/Y, so the offset is added
                    // to get canvas coordinates. For example, an item at (100, 50) with Start (10,
                    // 5) gives (110, 55). Rotation and mirroring are not applied here.
                    var absoluteStart = new Point(
                        _selectedItem.X + bezierSegment.Start.X,
                        _selectedItem.Y + bezierSegment.Start.Y);
                    var absoluteControl1 = new Point(
                        _selectedItem.X + bezierSegment.Control1.X,
                        _selectedItem.Y + bezierSegment.Control1.Y);
                    var absoluteEnd = new Point(
                        _selectedItem.X + bezierSegment.End.X,
                        _selectedItem.Y + bezierSegment.End.Y);
                    var absoluteControl2 = new Point(
                        _selectedItem.X + bezierSegment.Control2.X,
                        _selectedItem.Y + bezierSegment.Control2.Y);
                    // Only the segment whose index equals _selectedBezierSegmentIndex is emitted.
                    // An index outside 0..Count-1 emits none.
                    if (index == _selectedBezierSegmentIndex)
                    {
                        selectedBezierSegments.Add(new WorkspaceRenderBezierSegment(
                            ToRenderPoint(absoluteStart),
                            ToRenderPoint(absoluteControl1),
                            ToRenderPoint(absoluteControl2),
                            ToRenderPoint(absoluteEnd)));
                    }
                    // Each segment adds two handles, start to Control1 and end to Control2, so N
                    // segments give 2N handles. A node shared by two adjacent segments gets one
                    // handle from each side.
                    bezierHandles.Add(new WorkspaceRenderBezierHandle
                    {
                        Anchor = ToRenderPoint(absoluteStart),
                        Control = ToRenderPoint(absoluteControl1)
                    });
                    bezierHandles.Add(new WorkspaceRenderBezierHandle
                    {
                        Anchor = ToRenderPoint(absoluteEnd),
                        Control = ToRenderPoint(absoluteControl2)
                    });
                }

                // BuildBezierNodeModeMarkers is a lazy iterator. AddRange runs it here, after the
                // mode list was ensured above.
                bezierNodeModeMarkers.AddRange(BuildBezierNodeModeMarkers(_selectedItem));
            }
            else
            {
                foreach (var point in GetAbsolutePolylinePoints(_selectedItem))
                {
                    nodePoints.Add(ToRenderPoint(point));
                }
            }
        }

        // Outline paths are built for every selected item, not only in node editing, and are
        // capped inside BuildSelectionShapeOutlinePaths.
        var selectionShapeOutlinePaths = BuildSelectionShapeOutlinePaths(selectedItems);
        // Full handles for a single selection require the item to be unlocked. A locked single
        // item gets no side handles, rotation handle or center anchor.
        var showSideHandles = selectedItems.Count == 1 &&
            _selectedItem is not null &&
            !IsItemLocked(_selectedItem);
        // True for a multi-selection only when no member is locked. An empty selection never
        // reaches this line.
        var showLockedSideHandles = selectedItems.Count > 1 && selectedItems.All(item => !IsItemLocked(item));
        var isUnlockedBooleanCompoundSelection = IsUnlockedBooleanCompoundSelection(selectedItems);
        // Side handles, the center anchor and the rotation handle all share this same three-way
        // condition.
        var showSideHandlesForSelection = showSideHandles || showLockedSideHandles || isUnlockedBooleanCompoundSelection;
        var showRotationHandle = showSideHandles || showLockedSideHandles || isUnlockedBooleanCompoundSelection;
        // Wave controls apply only to an unlocked single text item with waves enabled. When they
        // show, the curve handle on the next line is suppressed.
        var showTextWaveControls = showSideHandles && _selectedItem?.Kind == WorkspaceItemKind.Text && _selectedItem.IsTextWaveEnabled;
        // The curve handle is offered for text and also for rectangles, but never alongside wave
        // controls.
        var showTextCurveHandle = showSideHandles && (_selectedItem?.Kind == WorkspaceItemKind.Text || _selectedItem?.Kind == WorkspaceItemKind.Rectangle) && !showTextWaveControls;
        var showRectangleCornerRadiusHandle = showSideHandles &&
            _selectedItem is not null &&
            CanUseRectangleCornerRadiusHandle(_selectedItem);
        // The radius measurement needs the radius handle. It then shows while numeric corner input
        // is active, or while labels are allowed and the user is either dragging the radius or
        // hovering its measurement.
        var showRectangleCornerRadiusMeasurement = showRectangleCornerRadiusHandle &&
            (_shapeCornerNumericInputActive ||
            (ShouldShowRotationAndRadiusLabels() &&
            (_interactionMode == WorkspaceInteractionMode.RectangleCornerRadius ||
            _isRectangleCornerRadiusMeasurementHovered)));
        // When no rotation handle is shown, a placeholder at the top center of the bounds is still
        // computed, so the snapshot always carries a finite point.
        var rotationHandlePoint = showRotationHandle
            ? GetRotationHandlePoint(selectionBounds)
            : new Point(selectionBounds.Left + selectionBounds.Width * 0.5, selectionBounds.Top);
        // A single selected item uses its own rotation center, which can differ from the bounds
        // center. Multi-selections use the middle of the normalized bounds.
        var selectedItemCenter = selectedItems.Count == 1 && _selectedItem is not null
            ? GetItemRotationCenter(_selectedItem)
            : new Point(
                selectionBounds.Left + selectionBounds.Width * 0.5,
                selectionBounds.Top + selectionBounds.Height * 0.5);
        // The fallback anchor is the bottom center of the bounds. The null test inside the true
        // branch covers a shown handle without a _selectedItem.
        var textCurveAnchorPoint = showTextCurveHandle
            ? (_selectedItem is null ? new Point(selectionBounds.Left + selectionBounds.Width * 0.5, selectionBounds.Bottom) : GetTextCurveAnchorPoint(_selectedItem))
            : new Point(selectionBounds.Left + selectionBounds.Width * 0.5, selectionBounds.Bottom);
        // The fallback handle sits 12 units below the bottom center, in canvas units, so it does
        // not follow zoom.
        var textCurveHandlePoint = showTextCurveHandle
            ? (_selectedItem is null ? new Point(selectionBounds.Left + selectionBounds.Width * 0.5, selectionBounds.Bottom + 12) : GetTextCurveHandlePoint(selectionBounds, _selectedItem))
            : new Point(selectionBounds.Left + selectionBounds.Width * 0.5, selectionBounds.Bottom + 12);
        // Wave guide and node points come from the item itself. They are empty arrays unless wave
        // controls are shown.
        IReadOnlyList<Point> textWaveGuidePoints = showTextWaveControls && _selectedItem is not null
            ? GetTextWaveGuideCanvasPoints(_selectedItem)
            : System.Array.Empty<Point>();
        IReadOnlyList<Point> textWaveNodePoints = showTextWaveControls && _selectedItem is not null
            ? GetTextWaveNodeCanvasPoints(_selectedItem)
            : System.Array.Empty<Point>();
        // Radius handle and anchor are placed from the item's own reference bounds, not from the
        // padded selection bounds. When hidden, both fall back to the top-right corner of the
        // selection bounds.
        var rectangleCornerRadiusHandlePoint = showRectangleCornerRadiusHandle && _selectedItem is not null
            ? GetRectangleCornerRadiusHandlePoint(GetRectangleCornerRadiusReferenceBounds(_selectedItem), _selectedItem)
            : new Point(selectionBounds.Right, selectionBounds.Top);
        var rectangleCornerRadiusAnchorPoint = showRectangleCornerRadiusHandle && _selectedItem is not null
            ? GetRectangleCornerRadiusAnchorPoint(GetRectangleCornerRadiusReferenceBounds(_selectedItem), _selectedItem)
            : new Point(selectionBounds.Right, selectionBounds.Top);
        // Corner markers depend only on corner-selection mode and a selected item, not on
        // showSideHandles. A locked item can therefore still show them.
        IReadOnlyList<Point> shapeCornerMarkerPoints = _shapeCornerSelectionModeActive && _selectedItem is not null
            ? GetShapeCornerMarkerCanvasPoints(_selectedItem)
            : System.Array.Empty<Point>();
        // HasCustomQuad is always false here. The selected corner and node indices are copied in
        // ascending order, so the renderer gets a stable order whatever order the indices were
        // added in.
        return new WorkspaceSelectionAdornerSnapshot
        {
            HasSelection = true,
            Left = selectionBounds.Left,
            Top = selectionBounds.Top,
            Right = selectionBounds.Right,
            Bottom = selectionBounds.Bottom,
            HasCustomQuad = false,
            ShowSideHandles = showSideHandlesForSelection,
            ShowRotationHandle = showRotationHandle,
            RotationHandle = ToRenderPoint(rotationHandlePoint),
            ShowCenterAnchor = showSideHandlesForSelection,
            CenterAnchor = ToRenderPoint(selectedItemCenter),
            ShowTextCurveHandle = showTextCurveHandle,
            TextCurveAnchor = ToRenderPoint(textCurveAnchorPoint),
            TextCurveHandle = ToRenderPoint(textCurveHandlePoint),
            TextCurveAmount = _selectedItem?.TextCurveAmount ?? 0,
            ShowTextWaveControls = showTextWaveControls,
            TextWaveGuidePoints = textWaveGuidePoints.Select(ToRenderPoint).ToList(),
            TextWaveNodePoints = textWaveNodePoints.Select(ToRenderPoint).ToList(),
            ActiveTextWaveNodeIndex = _activeTextWaveNodeIndex,
            ShowRectangleCornerRadiusHandle = showRectangleCornerRadiusHandle,
            RectangleCornerRadiusHandle = ToRenderPoint(rectangleCornerRadiusHandlePoint),
            RectangleCornerRadiusAnchor = ToRenderPoint(rectangleCornerRadiusAnchorPoint),
            RectangleCornerRadius = _selectedItem?.RectangleCornerRadius ?? 0,
            IsRectangleCornerChamfered = _selectedItem is not null && GetPrimaryShapeCornerChamfered(_selectedItem),
            ShowRectangleCornerRadiusMeasurement = showRectangleCornerRadiusMeasurement,
            RectangleCornerRadiusMeasurementText = _selectedItem is null
                ? String.Empty
                : GetRectangleCornerRadiusMeasurementText(_selectedItem),
            RectangleCornerRadiusRotationDegrees = _selectedItem?.RotationDegrees ?? 0,
            ShowShapeCornerSelectionMarkers = _shapeCornerSelectionModeActive && shapeCornerMarkerPoints.Count > 0,
            ShapeCornerSelectionMarkers = shapeCornerMarkerPoints.Select(ToRenderPoint).ToList(),
            SelectedShapeCornerIndices = _shapeCornerSelectedIndices.OrderBy(index => index).ToList(),
            ShapeOutlinePaths = selectionShapeOutlinePaths,
            NodePoints = nodePoints,
            BezierHandles = bezierHandles,
            SelectedBezierSegments = selectedBezierSegments,
            BezierNodeModeMarkers = bezierNodeModeMarkers,
            SelectedNodeIndices = _selectedNodeIndices.OrderBy(index => index).ToList(),
            ActiveNodeIndex = _activeNodeIndex
        };
    }

    /// <summary>
    /// Widens each axis to the minimum extent around its original center, without moving the
    /// center. Rect.Empty passes through unchanged.
    /// </summary>
    private Rect NormalizeSelectionAdornerBounds(Rect bounds)
    {
        if (bounds.IsEmpty)
        {
            return Rect.Empty;
        }

        // Flooring the zoom at 0.05 keeps the division finite. The minimum extent is
        // 18 in screen terms, so at zoom 0.5 the box is at
        // least 36 units wide and high.
        var zoomScale = Math.Max(0.05, GetWorkspaceZoomScale());
        // The 0.1 floor matters only when zoom is above 180. For example, zoom 200 gives 18 / 200
        // = 0.09, which is raised to 0.1.
        var minimumSelectionExtent = Math.Max(0.1, 18.0 / zoomScale);
        var left = bounds.Left;
        var top = bounds.Top;
        var width = bounds.Width;
        var height = bounds.Height;

        // At zoom 2 the minimum is 9. A width of 5 gives padding 2, so left moves 2 units left and
        // width becomes 9, keeping the same center.
        if (width < minimumSelectionExtent)
        {
            var padding = (minimumSelectionExtent - width) * 0.5;
            left -= padding;
            width = minimumSelectionExtent;
        }

        if (height < minimumSelectionExtent)
        {
            var padding = (minimumSelectionExtent - height) * 0.5;
            top -= padding;
            height = minimumSelectionExtent;
        }

        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// True only for at least two selected items that are all unlocked and all share the first
    /// item's non-blank BooleanCompoundGroupId, compared ordinally. The selection must also contain
    /// every workspace item in that group.
    /// </summary>
    private bool IsUnlockedBooleanCompoundSelection(IReadOnlyList<WorkspaceItem> selectedItems)
    {
        if (selectedItems is null || selectedItems.Count < 2)
        {
            return false;
        }

        var groupId = selectedItems[0].BooleanCompoundGroupId;
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return false;
        }

        foreach (var item in selectedItems)
        {
            if (IsItemLocked(item) || !string.Equals(item.BooleanCompoundGroupId, groupId, StringComparison.Ordinal))
            {
                return false;
            }
        }

        // Counting the whole workspace makes a partial selection fail. A group of three with two
        // selected gives 3 != 2, so the result is false.
        return _workspaceItems.Count(item =>
            !string.IsNullOrWhiteSpace(item.BooleanCompoundGroupId) &&
            string.Equals(item.BooleanCompoundGroupId, groupId, StringComparison.Ordinal)) == selectedItems.Count;
    }

    /// <summary>
    /// Collects outline paths from the visible selected items until the limit is reached. The cap
    /// is 220 paths or 9000 counted vertices, and the path that crosses the limit is still kept.
    /// </summary>
    private IReadOnlyList<WorkspaceRenderPath> BuildSelectionShapeOutlinePaths(
        IReadOnlyList<WorkspaceItem> selectedItems)
    {
        if (selectedItems is null || selectedItems.Count == 0)
        {
            return Array.Empty<WorkspaceRenderPath>();
        }

        var paths = new List<WorkspaceRenderPath>();
        var totalVertexCount = 0;

        foreach (var item in selectedItems)
        {
            if (!IsItemVisible(item))
            {
                continue;
            }

            foreach (var path in BuildVisualSelectionOutlinePaths(item))
            {
                // A Bezier path with N segments has N + 1 vertices, so 4 segments count as 5.
                // Polyline paths count their points.
                var pathVertexCount = path.BezierSegments.Count > 0
                    ? path.BezierSegments.Count + 1
                    : path.Points.Count;
                // Paths with fewer than two vertices are skipped and do not count toward either
                // limit.
                if (pathVertexCount < 2)
                {
                    continue;
                }

                totalVertexCount += pathVertexCount;
                paths.Add(path);
                if (paths.Count >= 220 || totalVertexCount >= 9000)
                {
                    break;
                }
            }

            // The inner break leaves only the per-item loop, so the same test here stops the scan
            // of the remaining items.
            if (paths.Count >= 220 || totalVertexCount >= 9000)
            {
                break;
            }
        }

        return paths;
    }

    /// <summary>
    /// Builds the item's outline geometry and splits it into figures. Closed kinds are forced
    /// closed, and curves are kept within tolerance 0.015. A curved figure keeps only its Bezier
    /// segments and a straight one only its points. A null or empty geometry, or any exception,
    /// returns an empty list.
    /// </summary>
    private IReadOnlyList<WorkspaceRenderPath> BuildVisualSelectionOutlinePaths(WorkspaceItem item)
    {
        var geometry = BuildSelectionOutlineGeometry(item);
        // Geometry.Empty is checked by reference because BuildSelectionOutlineGeometry already
        // maps it to null. A non-empty instance can still have empty bounds.
        if (geometry is null || ReferenceEquals(geometry, Geometry.Empty) || geometry.Bounds.IsEmpty)
        {
            return Array.Empty<WorkspaceRenderPath>();
        }

        try
        {
            var paths = new List<WorkspaceRenderPath>();
            foreach (var figure in ExtractCurvePathFigures(
                geometry,
                null,
                IsClosedVisualSelectionItem(item),
                0.015))
            {
                IReadOnlyList<WorkspaceRenderBezierSegment> bezierSegments = figure.HasCurves
                    ? figure.BezierSegments.Select(ToRenderBezierSegment).ToList()
                    : Array.Empty<WorkspaceRenderBezierSegment>();
                IReadOnlyList<WorkspaceRenderPoint> points = figure.HasCurves
                    ? Array.Empty<WorkspaceRenderPoint>()
                    : figure.Points.Select(ToRenderPoint).ToList();
                // Figures with neither segments nor at least two points add nothing drawable and
                // are dropped.
                if (bezierSegments.Count == 0 && points.Count < 2)
                {
                    continue;
                }

                paths.Add(new WorkspaceRenderPath
                {
                    Points = points,
                    BezierSegments = bezierSegments,
                    IsClosed = figure.IsClosed
                });
            }

            return paths;
        }
        catch
        {
            return Array.Empty<WorkspaceRenderPath>();
        }
    }

    /// <summary>
    /// Maps each item kind to its directional selection geometry, with Circle and Ellipse sharing
    /// one builder. Unlisted kinds and Geometry.Empty both come back as null, so callers handle a
    /// single missing-geometry case.
    /// </summary>
    private Geometry? BuildSelectionOutlineGeometry(WorkspaceItem item)
    {
        var geometry = item.Kind switch
        {
            WorkspaceItemKind.Rectangle => BuildDirectionalSelectionRectangleGeometry(item),
            WorkspaceItemKind.Circle => BuildDirectionalSelectionEllipseGeometry(item),
            WorkspaceItemKind.Ellipse => BuildDirectionalSelectionEllipseGeometry(item),
            WorkspaceItemKind.Line => BuildDirectionalSelectionLineGeometry(item),
            WorkspaceItemKind.Polyline => BuildDirectionalSelectionPolylineGeometry(item),
            WorkspaceItemKind.Text => BuildDirectionalSelectionTextGeometry(item),
            WorkspaceItemKind.Image => BuildDirectionalSelectionImageGeometry(item),
            _ => null
        };

        return geometry is null || ReferenceEquals(geometry, Geometry.Empty)
            ? null
            : geometry;
    }

    /// <summary>
    /// Rectangles, circles, ellipses, text and images are always treated as closed, and lines never
    /// are. A polyline is closed only when IsClosedPolyline is set.
    /// </summary>
    private static bool IsClosedVisualSelectionItem(WorkspaceItem item)
    {
        return item.Kind is WorkspaceItemKind.Rectangle or
                WorkspaceItemKind.Circle or
                WorkspaceItemKind.Ellipse or
                WorkspaceItemKind.Text or
                WorkspaceItemKind.Image ||
            (item.Kind == WorkspaceItemKind.Polyline && item.IsClosedPolyline);
    }

    /// <summary>
    /// Yields one mode marker per Bezier node in canvas coordinates. A closed path has one node per
    /// segment, placed at each segment's Start. An open path has one node more. For example, three
    /// open segments yield S0.Start, S0.End, S1.End and S2.End.
    /// </summary>
    private IEnumerable<WorkspaceRenderBezierNodeModeMarker> BuildBezierNodeModeMarkers(WorkspaceItem item)
    {
        if (item.BezierSegments.Count == 0)
        {
            yield break;
        }

        var nodeCount = item.IsClosedPolyline
            ? item.BezierSegments.Count
            : item.BezierSegments.Count + 1;
        if (nodeCount <= 0)
        {
            yield break;
        }

        for (var nodeIndex = 0; nodeIndex < nodeCount; nodeIndex++)
        {
            Point absolutePoint;
            if (item.IsClosedPolyline)
            {
                // This bound can only trip if BezierSegments changes while the iterator is being
                // enumerated, because nodeCount equals Count for closed paths.
                if (nodeIndex >= item.BezierSegments.Count)
                {
                    yield break;
                }

                var segment = item.BezierSegments[nodeIndex];
                absolutePoint = new Point(item.X + segment.Start.X, item.Y + segment.Start.Y);
            }
            else if (nodeIndex == 0)
            {
                var segment = item.BezierSegments[0];
                absolutePoint = new Point(item.X + segment.Start.X, item.Y + segment.Start.Y);
            }
            else
            {
                var segmentIndex = nodeIndex - 1;
                if (segmentIndex < 0 || segmentIndex >= item.BezierSegments.Count)
                {
                    yield break;
                }

                var segment = item.BezierSegments[segmentIndex];
                absolutePoint = new Point(item.X + segment.End.X, item.Y + segment.End.Y);
            }

            // Modes are read by node index. Indices past the end of BezierNodeModes default to
            // Smooth.
            var mode = nodeIndex < item.BezierNodeModes.Count
                ? item.BezierNodeModes[nodeIndex]
                : BezierNodeMode.Smooth;
            yield return new WorkspaceRenderBezierNodeModeMarker
            {
                Position = ToRenderPoint(absolutePoint),
                Label = GetBezierNodeModeShortLabel(mode)
            };
        }
    }

    /// <summary>
    /// Maps modes to one-letter labels. Smooth and any mode not listed fall to "S".
    /// </summary>
    private static string GetBezierNodeModeShortLabel(BezierNodeMode mode)
    {
        return mode switch
        {
            BezierNodeMode.Corner => "C",
            BezierNodeMode.Symmetric => "M",
            _ => "S"
        };
    }

    /// <summary>
    /// Items that are selected during a live transform, and the item being created, return false.
    /// Their WPF visuals stay in use, presumably because those are updated live. SVG images also
    /// stay on WPF, and kinds outside the listed set return false.
    /// </summary>
    private bool ShouldRenderWithSkia(WorkspaceItem item)
    {
        if (IsLiveWorkspaceObjectTransformActive() && IsItemSelected(item))
        {
            return false;
        }

        if (ReferenceEquals(item, _creationItem))
        {
            return false;
        }

        if (item.Kind == WorkspaceItemKind.Image)
        {
            return !IsSvgWorkspaceImage(item);
        }

        return item.Kind is WorkspaceItemKind.Rectangle
            or WorkspaceItemKind.Circle
            or WorkspaceItemKind.Ellipse
            or WorkspaceItemKind.Line
            or WorkspaceItemKind.Polyline
            or WorkspaceItemKind.Text
            or WorkspaceItemKind.Image;
    }

    /// <summary>
    /// An image counts as SVG when it is flagged as a placeholder or its path has a .svg extension
    /// in any letter case, for example "logo.SVG".
    /// </summary>
    private static bool IsSvgWorkspaceImage(WorkspaceItem item)
    {
        if (item.Kind != WorkspaceItemKind.Image)
        {
            return false;
        }

        if (item.IsSvgPlaceholder)
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(item.ImagePath) &&
               string.Equals(Path.GetExtension(item.ImagePath), ".svg", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A Skia-backed item's WPF visual is made invisible and collapsed so it is not drawn twice.
    /// Hit testing is switched off in both cases, and an item without a visual is left alone.
    /// </summary>
    private static void ApplySkiaBackedVisualState(WorkspaceItem item, bool isSkiaBacked)
    {
        if (item.Visual is null)
        {
            return;
        }

        item.Visual.Opacity = isSkiaBacked ? 0 : 1;
        item.Visual.Visibility = isSkiaBacked ? Visibility.Collapsed : Visibility.Visible;
        item.Visual.IsHitTestVisible = false;
    }

    /// <summary>
    /// Converts one item to render data. Custom rectangles become closed polylines rebuilt from
    /// their geometry, corner-treated closed polylines are rebuilt the same way, and every other
    /// item passes its raw relative points and segments. Stroke thickness is floored at 0.001 for
    /// the geometry builders and at 0.5 for rendering.
    /// </summary>
    private WorkspaceRenderItem ToWorkspaceRenderItem(WorkspaceItem item)
    {
        var isCustomRectangle = item.Kind == WorkspaceItemKind.Rectangle && RectangleHasCustomGeometry(item);
        var isCornerTreatedClosedPolyline = item.Kind == WorkspaceItemKind.Polyline &&
            item.IsClosedPolyline &&
            IsCornerEditableClosedPolyline(item) &&
            HasAnyShapeCornerTreatment(item);
        IReadOnlyList<WorkspaceRenderPoint> points;
        IReadOnlyList<WorkspaceRenderBezierSegment> bezierSegments;
        if (isCustomRectangle)
        {
            var customRectanglePath = BuildGeometryRenderPath(BuildRectangleGeometry(item, Math.Max(0.001, item.StrokeThickness)), forceClosed: true);
            // A curved rebuilt path has no points, so only its segments carry the shape.
            // BuildCustomRectangleRenderPoints is used only when the geometry gives no usable
            // figure at all.
            points = customRectanglePath.Points.Count > 0 || customRectanglePath.BezierSegments.Count > 0
                ? customRectanglePath.Points
                : BuildCustomRectangleRenderPoints(item);
            bezierSegments = customRectanglePath.BezierSegments;
        }
        else if (isCornerTreatedClosedPolyline)
        {
            // Falls back to corner-treated local points, flattened at tolerance 0.015, when the
            // geometry path comes back with neither points nor segments.
            var cornerTreatedPath = BuildGeometryRenderPath(BuildCornerTreatedPolylineGeometry(item, Math.Max(0.001, item.StrokeThickness)), forceClosed: true);
            points = cornerTreatedPath.Points.Count > 0 || cornerTreatedPath.BezierSegments.Count > 0
                ? cornerTreatedPath.Points
                : BuildCornerTreatedPolylineLocalPoints(item, 0.015).Select(ToRenderPoint).ToList();
            bezierSegments = cornerTreatedPath.BezierSegments;
        }
        else
        {
            points = item.PolylinePoints.Select(ToRenderPoint).ToList();
            bezierSegments = item.BezierSegments.Select(ToRenderBezierSegment).ToList();
        }
        // Only text items get glyph outline paths. Every other kind gets an empty array.
        var outlinePaths = item.Kind == WorkspaceItemKind.Text
            ? BuildTextOutlineRenderPaths(item)
            : Array.Empty<WorkspaceRenderPath>();
        // Joint margins widen the render box of a custom rectangle only. With X 10, width 100,
        // margin left 2 and margin right 3, the result is X 8 and width 105.
        var margins = isCustomRectangle ? GetJointVisualMargins(item) : new JointVisualMargins(0, 0, 0, 0);
        var renderX = isCustomRectangle ? item.X - margins.Left : item.X;
        var renderY = isCustomRectangle ? item.Y - margins.Top : item.Y;
        var renderWidth = isCustomRectangle ? item.Width + margins.Left + margins.Right : item.Width;
        var renderHeight = isCustomRectangle ? item.Height + margins.Top + margins.Bottom : item.Height;
        // The transform center is stored relative to the render origin. Shifting renderX by a
        // margin therefore leaves the rotation center at the same canvas position.
        var rotationCenter = GetItemRotationCenter(item);

        // Detached items always render as Cut operations in LayerDetachedColorHex and are never
        // drawn as filled trace areas. Other items take the operation and color of their effective
        // layer. FontSize is floored at 6.
        return new WorkspaceRenderItem
        {
            Kind = isCustomRectangle ? WorkspaceRenderItemKind.Polyline : ToRenderKind(item.Kind),
            Operation = item.IsLayerDetached
                ? WorkspaceRenderOperationKind.Cut
                : ToRenderOperation(GetEffectiveLayerForItem(item).Operation),
            ColorHex = item.IsLayerDetached ? LayerDetachedColorHex : GetEffectiveLayerForItem(item).Color,
            IsSelected = IsItemSelected(item),
            IsLayerDetached = item.IsLayerDetached,
            IsConstructionGeometry = item.IsConstructionGeometry,
            IsConstructionPoint = IsConstructionPoint(item),
            IsConstructionPointBroken = IsConstructionPointBroken(item),
            IsClosed = isCustomRectangle || item.IsClosedPolyline,
            IsFilledTraceArea = !item.IsLayerDetached && item.IsTraceFilledArea,
            X = renderX,
            Y = renderY,
            Width = renderWidth,
            Height = renderHeight,
            TransformCenterX = rotationCenter.X - renderX,
            TransformCenterY = rotationCenter.Y - renderY,
            StrokeThickness = Math.Max(0.5, item.StrokeThickness),
            RotationDegrees = item.RotationDegrees,
            MirrorHorizontal = item.IsMirroredHorizontal,
            MirrorVertical = item.IsMirroredVertical,
            Text = item.Text,
            FontSize = Math.Max(6, item.FontSize),
            ImagePath = item.ImagePath,
            ImageMaskPaths = item.Kind == WorkspaceItemKind.Image ? BuildImageMaskRenderPaths(item) : Array.Empty<WorkspaceRenderPath>(),
            ImageMaskUsesEvenOddFill = item.Kind == WorkspaceItemKind.Image && ImageMaskUsesEvenOddFill(item),
            IsSvgPlaceholder = item.IsSvgPlaceholder,
            Points = points,
            BezierSegments = bezierSegments,
            OutlinePaths = outlinePaths
        };
    }

    /// <summary>
    /// Builds the text geometry with curves materialized and converts each usable figure into a
    /// path. Passing false means figures are not forced closed, so they keep their own closed
    /// flags. Any exception yields an empty list.
    /// </summary>
    private IReadOnlyList<WorkspaceRenderPath> BuildTextOutlineRenderPaths(WorkspaceItem item)
    {
        try
        {
            var textGeometry = BuildTextGeometry(item, 0, materializeCurves: true);
            var pathOutlines = new List<WorkspaceRenderPath>();
            foreach (var figure in ExtractCurvePathFigures(textGeometry, null, false, 0.015))
            {
                IReadOnlyList<WorkspaceRenderBezierSegment> bezierSegments = figure.HasCurves
                    ? figure.BezierSegments.Select(ToRenderBezierSegment).ToList()
                    : Array.Empty<WorkspaceRenderBezierSegment>();
                IReadOnlyList<WorkspaceRenderPoint> points = figure.HasCurves
                    ? Array.Empty<WorkspaceRenderPoint>()
                    : figure.Points.Select(ToRenderPoint).ToList();
                if (bezierSegments.Count == 0 && points.Count < 2)
                {
                    continue;
                }

                pathOutlines.Add(new WorkspaceRenderPath
                {
                    Points = points,
                    BezierSegments = bezierSegments,
                    IsClosed = figure.IsClosed
                });
            }

            return pathOutlines;
        }
        catch
        {
            return Array.Empty<WorkspaceRenderPath>();
        }
    }

    /// <summary>
    /// Returns only the first figure with segments or at least two points, and ignores any later
    /// figures. When no figure qualifies or an exception occurs, a new empty WorkspaceRenderPath is
    /// returned. ToWorkspaceRenderItem treats a path with no points and no segments as a signal to
    /// use its fallback.
    /// </summary>
    private WorkspaceRenderPath BuildGeometryRenderPath(Geometry geometry, bool forceClosed)
    {
        try
        {
            foreach (var figure in ExtractCurvePathFigures(geometry, null, forceClosed, 0.015))
            {
                IReadOnlyList<WorkspaceRenderBezierSegment> bezierSegments = figure.HasCurves
                    ? figure.BezierSegments.Select(ToRenderBezierSegment).ToList()
                    : Array.Empty<WorkspaceRenderBezierSegment>();
                IReadOnlyList<WorkspaceRenderPoint> points = figure.HasCurves
                    ? Array.Empty<WorkspaceRenderPoint>()
                    : figure.Points.Select(ToRenderPoint).ToList();
                if (bezierSegments.Count == 0 && points.Count < 2)
                {
                    continue;
                }

                return new WorkspaceRenderPath
                {
                    Points = points,
                    BezierSegments = bezierSegments,
                    IsClosed = figure.IsClosed
                };
            }
        }
        catch
        {
        }

        return new WorkspaceRenderPath();
    }
}
