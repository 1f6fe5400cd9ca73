/*
 * Manages object selection, computes axis-aligned bounds for workspace items, places selection
 * handles, and turns the alignment and nesting menu commands into calls on shared selection state.
 * Selection bounds are the union of GetItemBounds over the selected items. GetItemBounds takes the
 * unrotated box from GetRawItemBounds and rotates its corners about GetItemRotationCenter.
 * Polylines are the exception: their actual points or Bézier control points are rotated, and exact
 * curve extrema are taken through GetCubicBezierBounds. The nesting setting handlers store a
 * value, report it in the status bar, and then call ReapplyLastNestingIfPossible, which reruns
 * nesting with the last anchor when at least two items are selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Toggles a whole object group, not just the clicked item. ExpandItemsForObjectSelection
    /// widens the item to its group. The group is deselected only if every member is already
    /// selected; if only some members are selected, the click completes the group instead. Items
    /// that fail the construction-geometry hit-test check are ignored entirely.
    /// </summary>
    private void ToggleItemSelection(MainWindow.WorkspaceItem item)
    {
        if (!IsConstructionGeometryHitTestEnabled(item))
            return;

        // Node selection is cleared on every toggle, whether the item ends up added or removed.
        ClearNodeSelection();
        List<WorkspaceItem> itemsToChange = ExpandItemsForObjectSelection(new[] { item });
        // The Count > 0 guard matters because All() returns true on an empty list, which would
        // otherwise send an empty expansion into the removal branch.
        if (itemsToChange.Count > 0 && itemsToChange.All(_selectedItems.Contains))
        {
            foreach (WorkspaceItem changedItem in itemsToChange)
                _selectedItems.Remove(changedItem);

            // If the primary item was part of the removed group, the last remaining selected item
            // becomes primary. When nothing is left selected, the primary item becomes null.
            if (_selectedItem is not null && itemsToChange.Contains(_selectedItem))
                _selectedItem = GetSelectedItems().LastOrDefault();
        }
        else
        {
            foreach (WorkspaceItem changedItem in itemsToChange)
                _selectedItems.Add(changedItem);
            // After an add, the clicked item is primary even when other group members were added
            // with it.
            _selectedItem = item;
        }
        UpdateInspector();
        RefreshSelectionVisuals();
        // The status text is built only after the selection set has changed, so the count reflects
        // the toggle.
        UpdateStatus(_selectedItems.Count == 0 ? "Nessuna selezione." : "Selezionato: " + BuildSelectionStatusText());
    }

    /// <summary>
    /// Builds the status text. One item gives its KindLabel. Several items that form one complete
    /// object group give "Gruppo (n elementi)". Any other multi-selection gives just the count.
    /// </summary>
    private string BuildSelectionStatusText()
    {
        IReadOnlyList<WorkspaceItem> selectedItems = GetSelectedItems();
        if (selectedItems.Count == 0)
            return "Nessuna selezione";
        if (selectedItems.Count == 1)
            return selectedItems[0].KindLabel;
        if (TryGetCompleteObjectGroupId(selectedItems, out _))
            return $"Gruppo ({selectedItems.Count} elementi)";
        return $"{selectedItems.Count} elementi";
    }
    /// <summary>
    /// The handle sits beyond the top-center of the quad, along the center-to-top direction, so it
    /// follows the quad's rotation. The preferred gap is clamped, scaled, kept at 8 screen pixels
    /// or more, then divided by zoom to get document units. Example: gap 20, scale 1, zoom 2 gives
    /// 20 screen px and 10 document units.
    /// </summary>
    private Point GetRotationHandlePoint(SelectionQuad quad)
    {
        Rect bounds = quad.Bounds;
        double scale = GetSelectionAdornmentScale(bounds);
        double gap = Math.Clamp(_uiPreferences.RotationHandleDistancePixels, MinimumRotationHandleDistancePixels, MaximumRotationHandleDistancePixels);
        double screenDistance = Math.Max(8, gap * scale);
        double documentDistance = screenDistance / GetWorkspaceZoomScale();
        Point start = quad.TopCenter;
        Vector direction = start - quad.Center;
        // When TopCenter coincides with Center, as in a zero-height quad, normalizing would divide
        // by zero. Straight up (negative Y) is used instead.
        if (direction.Length <= 0.0001)
            direction = new Vector(0, -1);
        else
            direction.Normalize();

        return start + direction * documentDistance;
    }

    private static Point SelectionMidpoint(Point a, Point b) => new((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);

    /// <summary>
    /// Returns the point for each of the eight handles on the unrotated box. Any other handle value
    /// maps to the box center.
    /// </summary>
    private static Point GetBoundsResizeHandlePoint(Rect bounds, ResizeHandleKind handle) => handle switch
    {
        ResizeHandleKind.TopLeft => new Point(bounds.Left, bounds.Top),
        ResizeHandleKind.Top => new Point(bounds.Left + bounds.Width / 2.0, bounds.Top),
        ResizeHandleKind.TopRight => new Point(bounds.Right, bounds.Top),
        ResizeHandleKind.Right => new Point(bounds.Right, bounds.Top + bounds.Height / 2.0),
        ResizeHandleKind.BottomRight => new Point(bounds.Right, bounds.Bottom),
        ResizeHandleKind.Bottom => new Point(bounds.Left + bounds.Width / 2.0, bounds.Bottom),
        ResizeHandleKind.BottomLeft => new Point(bounds.Left, bounds.Bottom),
        ResizeHandleKind.Left => new Point(bounds.Left, bounds.Top + bounds.Height / 2.0),
        _ => new Point(bounds.Left + bounds.Width / 2.0, bounds.Top + bounds.Height / 2.0)
    };

    /// <summary>
    /// Rect.Union mutates the local struct, so bounds grows in place across the loop. An empty
    /// selection returns Rect.Empty before any item is read.
    /// </summary>
    private Rect GetSelectionBounds()
    {
        IReadOnlyList<WorkspaceItem> selectedItems = GetSelectedItems();
        if (selectedItems.Count == 0)
            return Rect.Empty;

        Rect bounds = GetItemBounds(selectedItems[0]);
        for (int i = 1; i < selectedItems.Count; i++)
            bounds.Union(GetItemBounds(selectedItems[i]));

        return bounds;
    }
    /// <summary>
    /// Adorner bounds match the selection bounds; an empty selection yields Rect.Empty.
    /// </summary>
    private Rect GetSelectionAdornerBounds()
    {
        Rect bounds = GetSelectionBounds();
        if (bounds.IsEmpty)
            return Rect.Empty;

        return bounds;
    }

    /// <summary>
    /// Returns the axis-aligned box after the item's own rotation. Example: a 10×10 rectangle at
    /// 45° rotates its four corners about the center and gets a box about 14.14 wide. Polylines
    /// rotate their real geometry instead, which gives a tighter box than rotating their frame.
    /// </summary>
    private Rect GetItemBounds(MainWindow.WorkspaceItem item)
    {
        if (item.Kind == MainWindow.WorkspaceItemKind.Polyline && TryGetPolylineVisualBounds(item, item.RotationDegrees, out Rect rotatedPolylineBounds))
            return rotatedPolylineBounds;

        Rect rawBounds = GetRawItemBounds(item);
        // Rotations within 0.01° are treated as unrotated, and circles never grow their box, so no
        // corner rotation is done in either case.
        if (IsRotationInvariantCircleBounds(item, rawBounds) || Math.Abs(item.RotationDegrees) <= 0.01)
            return rawBounds;

        Point center = GetItemRotationCenter(item);
        var corners = new[]
        {
            new Point(rawBounds.Left, rawBounds.Top),
            new Point(rawBounds.Right, rawBounds.Top),
            new Point(rawBounds.Right, rawBounds.Bottom),
            new Point(rawBounds.Left, rawBounds.Bottom)
        }.Select(p => RotatePoint(p, center, item.RotationDegrees)).ToList();

        return CreateGeometryBounds(corners);
    }
    /// <summary>
    /// Same computation as GetItemBounds, but for a given angle rather than the item's stored
    /// RotationDegrees, so bounds at another rotation are found without changing the item.
    /// </summary>
    private Rect GetItemBoundsForRotation(MainWindow.WorkspaceItem item, double rotationDegrees)
    {
        if (item.Kind == MainWindow.WorkspaceItemKind.Polyline && TryGetPolylineVisualBounds(item, rotationDegrees, out Rect rotatedPolylineBounds))
            return rotatedPolylineBounds;

        Rect rawBounds = GetRawItemBounds(item);
        if (IsRotationInvariantCircleBounds(item, rawBounds) || Math.Abs(rotationDegrees) <= 0.01)
            return rawBounds;

        Point center = GetItemRotationCenter(item);
        var corners = new[]
        {
            new Point(rawBounds.Left, rawBounds.Top),
            new Point(rawBounds.Right, rawBounds.Top),
            new Point(rawBounds.Right, rawBounds.Bottom),
            new Point(rawBounds.Left, rawBounds.Bottom)
        }.Select(p => RotatePoint(p, center, rotationDegrees)).ToList();

        return CreateGeometryBounds(corners);
    }

    /// <summary>
    /// An ellipse whose width and height are both above 0.001 and differ by at most 0.01 counts as
    /// a circle. Example: 20.005 by 20 qualifies. Without this check, rotating such a box by 45°
    /// would widen it by about √2 even though the drawn shape is unchanged.
    /// </summary>
    private static bool IsRotationInvariantCircleBounds(MainWindow.WorkspaceItem item, Rect rawBounds)
    {
        if (item.Kind == MainWindow.WorkspaceItemKind.Circle)
            return true;

        // Some legacy/imported ellipses can have Kind=Ellipse while carrying
        // identical X/Y radii. Rotating their AABB makes it grow continuously.
        return item.Kind == MainWindow.WorkspaceItemKind.Ellipse
            && rawBounds.Width > 0.001
            && rawBounds.Height > 0.001
            && Math.Abs(rawBounds.Width - rawBounds.Height) <= 0.01;
    }

    /// <summary>
    /// Unrotated box per kind. Curved or wave text uses its rendered geometry. Lines normalize
    /// signed Width/Height. Polylines use their stored box. Rectangles add joint margins, or use
    /// their built outline when TextCurveAmount is set. Every other kind returns X, Y, Width,
    /// Height as stored.
    /// </summary>
    private Rect GetRawItemBounds(MainWindow.WorkspaceItem item)
    {
        if (item.Kind == MainWindow.WorkspaceItemKind.Text && (Math.Abs(item.TextCurveAmount) > 0.001 || Math.Abs(item.TextCurveCenterOffset) > 0.001 || item.IsTextWaveEnabled))
            return GetTextVisualItemBounds(item);
        if (item.Kind == MainWindow.WorkspaceItemKind.Line)
        {
            // Lines store a signed extent from the start point. Example: X = 10 with Width = -4
            // gives left 6 and right 10.
            double left = Math.Min(item.X, item.X + item.Width);
            double top = Math.Min(item.Y, item.Y + item.Height);
            double right = Math.Max(item.X, item.X + item.Width);
            double bottom = Math.Max(item.Y, item.Y + item.Height);
            // The 0.1 minimum gives horizontal or vertical lines a non-zero box.
            return new Rect(left, top, Math.Max(0.1, right - left), Math.Max(0.1, bottom - top));
        }

        if (item.Kind == MainWindow.WorkspaceItemKind.Polyline)
            return new Rect(item.X, item.Y, Math.Max(0.1, item.Width), Math.Max(0.1, item.Height));

        if (item.Kind == MainWindow.WorkspaceItemKind.Rectangle)
        {
            // A nonzero TextCurveAmount on a rectangle switches its bounds to the built outline
            // geometry rather than the margin box.
            if (Math.Abs(item.TextCurveAmount) > 0.001)
                return GetRectangleVisualItemBounds(item);
            var margins = GetJointVisualMargins(item);
            return new Rect(item.X - margins.Left, item.Y - margins.Top, item.Width + margins.Left + margins.Right, item.Height + margins.Top + margins.Bottom);
        }

        return new Rect(item.X, item.Y, item.Width, item.Height);
    }

    /// <summary>
    /// Polylines pivot on the center of their actual geometry, which can differ from the stored box
    /// center. Every other kind pivots on the center of its raw bounds. The center does not depend
    /// on the angle, so all rotations of an item share one pivot.
    /// </summary>
    private Point GetItemRotationCenter(MainWindow.WorkspaceItem item)
    {
        if (item.Kind == MainWindow.WorkspaceItemKind.Polyline && TryGetPolylineGeometryCenter(item, out Point geometryCenter))
            return geometryCenter;

        Rect bounds = GetRawItemBounds(item);
        return new Point(bounds.Left + bounds.Width / 2.0, bounds.Top + bounds.Height / 2.0);
    }

    /// <summary>
    /// Bézier segments take precedence over PolylinePoints. Both are local offsets that are added
    /// to item.X/Y. Returns false for non-polylines, for items with no geometry, and when the
    /// resulting center is NaN or infinite.
    /// </summary>
    private bool TryGetPolylineGeometryCenter(MainWindow.WorkspaceItem item, out Point center)
    {
        center = default;
        if (item.Kind != MainWindow.WorkspaceItemKind.Polyline)
            return false;

        Rect geometryBounds = Rect.Empty;
        if (item.BezierSegments.Count > 0)
        {
            foreach (var segment in item.BezierSegments)
            {
                Point start = new(item.X + segment.Start.X, item.Y + segment.Start.Y);
                Point control1 = new(item.X + segment.Control1.X, item.Y + segment.Control1.Y);
                Point control2 = new(item.X + segment.Control2.X, item.Y + segment.Control2.Y);
                Point end = new(item.X + segment.End.X, item.Y + segment.End.Y);
                // Uses the exact curve extent, not the control-point hull, so control points lying
                // off the curve do not inflate the center.
                Rect segmentBounds = GetCubicBezierBounds(start, control1, control2, end);
                if (geometryBounds.IsEmpty)
                    geometryBounds = segmentBounds;
                else
                    geometryBounds.Union(segmentBounds);
            }
        }
        else if (item.PolylinePoints.Count > 0)
        {
            geometryBounds = CreateGeometryBounds(item.PolylinePoints.Select(point => new Point(item.X + point.X, item.Y + point.Y)).ToList());
        }

        if (geometryBounds.IsEmpty)
            return false;

        center = new Point(geometryBounds.Left + geometryBounds.Width / 2.0, geometryBounds.Top + geometryBounds.Height / 2.0);
        return !double.IsNaN(center.X) && !double.IsInfinity(center.X) && !double.IsNaN(center.Y) && !double.IsInfinity(center.Y);
    }

    /// <summary>
    /// Rotating the four control points of a cubic gives the rotated curve, because rotation is
    /// affine. Extrema are then found in the rotated frame, giving a tight box. If there are no
    /// Bézier segments, or they yield an empty box, the rotated point list is used. Fewer than two
    /// points yields false.
    /// </summary>
    private bool TryGetPolylineVisualBounds(MainWindow.WorkspaceItem item, double rotationDegrees, out Rect bounds)
    {
        bounds = Rect.Empty;
        if (item.Kind != MainWindow.WorkspaceItemKind.Polyline)
            return false;

        Point transformCenter = GetItemRotationCenter(item);
        Point TransformPoint(Point point)
            => Math.Abs(rotationDegrees) <= 0.0001 ? point : RotatePoint(point, transformCenter, rotationDegrees);

        if (item.BezierSegments.Count > 0)
        {
            Rect geometryBounds = Rect.Empty;
            foreach (var segment in item.BezierSegments)
            {
                Point start = TransformPoint(new Point(item.X + segment.Start.X, item.Y + segment.Start.Y));
                Point control1 = TransformPoint(new Point(item.X + segment.Control1.X, item.Y + segment.Control1.Y));
                Point control2 = TransformPoint(new Point(item.X + segment.Control2.X, item.Y + segment.Control2.Y));
                Point end = TransformPoint(new Point(item.X + segment.End.X, item.Y + segment.End.Y));
                Rect segmentBounds = GetCubicBezierBounds(start, control1, control2, end);
                if (geometryBounds.IsEmpty)
                    geometryBounds = segmentBounds;
                else
                    geometryBounds.Union(segmentBounds);
            }

            if (!geometryBounds.IsEmpty)
            {
                bounds = EnsureMinimumGeometryBounds(geometryBounds);
                return true;
            }
        }

        if (item.PolylinePoints.Count >= 2)
        {
            // Closed, corner-editable polylines that have a corner treatment are measured along
            // their treated outline, not their raw vertices.
            var points = (item.IsClosedPolyline && IsCornerEditableClosedPolyline(item) && HasAnyShapeCornerTreatment(item)
                    ? BuildCornerTreatedPolylineLocalPoints(item, 0.05)
                    : item.PolylinePoints)
                .Select(point => TransformPoint(new Point(item.X + point.X, item.Y + point.Y)))
                .ToList();
            bounds = CreateGeometryBounds(points);
            return !bounds.IsEmpty;
        }

        return false;
    }

    /// <summary>
    /// Each coordinate of a cubic reaches its extremes either at t = 0 or 1, or where its
    /// derivative is zero. The bounds are therefore the box around the curve evaluated at those
    /// parameters. Distinct drops duplicate parameters shared by the X and Y roots.
    /// </summary>
    private static Rect GetCubicBezierBounds(Point start, Point control1, Point control2, Point end)
    {
        var parameters = new List<double> { 0d, 1d };
        AddCubicDerivativeRoots(start.X, control1.X, control2.X, end.X, parameters);
        AddCubicDerivativeRoots(start.Y, control1.Y, control2.Y, end.Y, parameters);

        var points = parameters
            .Where(t => t >= 0d && t <= 1d)
            .Distinct()
            .Select(t => EvaluateCubicBezier(start, control1, control2, end, t))
            .ToList();
        return CreateGeometryBounds(points);
    }

    /// <summary>
    /// Rewrites the Bernstein cubic for one coordinate as a·t³ + b·t² + c·t + p0. Its derivative is
    /// then 3a·t² + 2b·t + c, and only roots strictly inside (0, 1) are appended.
    /// </summary>
    private static void AddCubicDerivativeRoots(double p0, double p1, double p2, double p3, ICollection<double> parameters)
    {
        double a = (-p0 + 3 * p1 - 3 * p2 + p3);
        double b = (3 * p0 - 6 * p1 + 3 * p2);
        double c = (-3 * p0 + 3 * p1);
        double A = 3 * a;
        double B = 2 * b;
        double C = c;

        // With a near-zero A the derivative is linear. Example: p = 0, 1, 1, 0 gives A = 0, B =
        // -6, C = 3, so t = 0.5. If B is also near zero the derivative is constant, so there is no
        // interior extremum.
        if (Math.Abs(A) <= 1e-10)
        {
            if (Math.Abs(B) > 1e-10)
            {
                double t = -C / B;
                if (t > 0d && t < 1d)
                    parameters.Add(t);
            }
            return;
        }

        double discriminant = B * B - 4 * A * C;
        // A discriminant between -1e-10 and 0 is treated as zero, a double root, so rounding does
        // not drop a real extremum.
        if (discriminant < -1e-10)
            return;

        double sqrt = Math.Sqrt(Math.Max(0d, discriminant));
        double denominator = 2 * A;
        double r1 = (-B + sqrt) / denominator;
        double r2 = (-B - sqrt) / denominator;
        // Endpoints are skipped here because the caller already seeds 0 and 1.
        if (r1 > 0d && r1 < 1d)
            parameters.Add(r1);
        if (r2 > 0d && r2 < 1d)
            parameters.Add(r2);
    }

    /// <summary>
    /// Takes min and max over all points, then enforces the 0.1 minimum size. An empty list gives
    /// Rect.Empty.
    /// </summary>
    private static Rect CreateGeometryBounds(IReadOnlyList<Point> points)
    {
        if (points.Count == 0)
            return Rect.Empty;

        double left = points.Min(point => point.X);
        double top = points.Min(point => point.Y);
        double right = points.Max(point => point.X);
        double bottom = points.Max(point => point.Y);
        return EnsureMinimumGeometryBounds(new Rect(new Point(left, top), new Point(right, bottom)));
    }

    /// <summary>
    /// Widens any side below 0.1 about its center. Example: width 0 at left 5 becomes width 0.1 at
    /// left 4.95. Empty stays empty.
    /// </summary>
    private static Rect EnsureMinimumGeometryBounds(Rect bounds)
    {
        if (bounds.IsEmpty)
            return Rect.Empty;

        double width = Math.Max(0.1, bounds.Width);
        double height = Math.Max(0.1, bounds.Height);
        double left = bounds.Left - (width - bounds.Width) / 2.0;
        double top = bounds.Top - (height - bounds.Height) / 2.0;
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// While a live transform is active, the box comes from the on-canvas Path, offset by its
    /// Canvas position, so it tracks what is drawn. Otherwise the text geometry is rebuilt locally
    /// and offset by the item origin. Degenerate geometry or any exception falls back to the stored
    /// box.
    /// </summary>
    private Rect GetTextVisualItemBounds(MainWindow.WorkspaceItem item)
    {
        Rect boundingRect = new(item.X, item.Y, Math.Max(0.1, item.Width), Math.Max(0.1, item.Height));
        try
        {
            if (IsLiveWorkspaceObjectTransformActive()
                && item.Visual is System.Windows.Shapes.Path visiblePath
                && visiblePath.Data is not null)
            {
                Rect rendered = visiblePath.Data.Bounds;
                double left = System.Windows.Controls.Canvas.GetLeft(visiblePath);
                double top = System.Windows.Controls.Canvas.GetTop(visiblePath);
                // Canvas.GetLeft/GetTop return NaN when unset. The finiteness check routes that
                // case to the rebuilt geometry instead.
                if (!rendered.IsEmpty && rendered.Width > double.Epsilon && rendered.Height > double.Epsilon && double.IsFinite(left) && double.IsFinite(top))
                    return new Rect(left + rendered.Left, top + rendered.Top, Math.Max(0.1, rendered.Width), Math.Max(0.1, rendered.Height));
            }

            var geometry = BuildTextGeometry(item, 0, true);
            Rect visibleGeometryBounds = geometry.Bounds;
            if (visibleGeometryBounds.IsEmpty || visibleGeometryBounds.Width <= double.Epsilon || visibleGeometryBounds.Height <= double.Epsilon)
                return boundingRect;

            // Geometry is generated locally; translate it back to workspace coordinates.
            return new Rect(
                item.X + visibleGeometryBounds.Left,
                item.Y + visibleGeometryBounds.Top,
                Math.Max(0.1, visibleGeometryBounds.Width),
                Math.Max(0.1, visibleGeometryBounds.Height));
        }
        catch
        {
            return boundingRect;
        }
    }
    /// <summary>
    /// Starts from the margin-expanded box and replaces it with the built outline's bounds when
    /// that outline has area. Degenerate geometry or any exception keeps the margin box.
    /// </summary>
    private Rect GetRectangleVisualItemBounds(MainWindow.WorkspaceItem item)
    {
        var margins = GetJointVisualMargins(item);
        Rect boundingRect = new(
            item.X - margins.Left,
            item.Y - margins.Top,
            Math.Max(0.1, item.Width + margins.Left + margins.Right),
            Math.Max(0.1, item.Height + margins.Top + margins.Bottom));

        try
        {
            var geometry = BuildRectangleGeometry(item, 0);
            Rect visibleGeometryBounds = geometry.Bounds;
            if (visibleGeometryBounds.IsEmpty || visibleGeometryBounds.Width <= double.Epsilon || visibleGeometryBounds.Height <= double.Epsilon)
                return boundingRect;

            // Geometry is generated with a local origin at the distorted outline's
            // top-left bounds. Translate that local bounds back to workspace units;
            // otherwise the selection outline stays on the original rectangle while
            // the cutter preview/toolpath correctly moves to the distorted shape.
            double originX = item.X - margins.Left;
            // The local origin is the top-left of the margin box, so both axes subtract the
            // margins before adding the geometry offset.
            double originY = item.Y - margins.Top;
            return new Rect(
                originX + visibleGeometryBounds.Left,
                originY + visibleGeometryBounds.Top,
                Math.Max(0.1, visibleGeometryBounds.Width),
                Math.Max(0.1, visibleGeometryBounds.Height));
        }
        catch
        {
            return boundingRect;
        }
    }

    /// <summary>
    /// Reference box for text curving. Rectangles include joint margins; other kinds use the stored
    /// box. Neither applies rotation or curve geometry, and both sides are at least 0.1.
    /// </summary>
    private Rect GetTextCurveReferenceBounds(MainWindow.WorkspaceItem item)
    {
        if (item.Kind == MainWindow.WorkspaceItemKind.Rectangle)
        {
            var margins = GetJointVisualMargins(item);
            return new Rect(item.X - margins.Left, item.Y - margins.Top, Math.Max(0.1, item.Width + margins.Left + margins.Right), Math.Max(0.1, item.Height + margins.Top + margins.Bottom));
        }

        return new Rect(item.X, item.Y, Math.Max(0.1, item.Width), Math.Max(0.1, item.Height));
    }

    /// <summary>
    /// Standard 2D rotation about center. In WPF's Y-down coordinates a positive angle turns
    /// clockwise on screen. Example: (1, 0) about the origin by 90° gives (0, 1).
    /// </summary>
    private static Point RotatePoint(Point point, Point center, double angleDegrees)
    {
        if (Math.Abs(angleDegrees) <= 0.0001)
            return point;

        double radians = angleDegrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        Vector delta = point - center;
        return new Point(
            center.X + delta.X * cos - delta.Y * sin,
            center.Y + delta.X * sin + delta.Y * cos);
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so negative remainders are shifted up. Example: -90
    /// gives 270, and 725 gives 5.
    /// </summary>
    private static double NormalizeDegrees(double angle)
    {
        angle %= 360.0;
        if (angle < 0) angle += 360.0;
        return angle;
    }

    /// <summary>
    /// Each alignment and distribution handler only forwards a fixed mode to the shared worker.
    /// </summary>
    private void AlignSelectionLeft_Click(object sender, RoutedEventArgs e) => AlignSelectedItems(SelectionAlignmentMode.Left);
    private void AlignSelectionCenterHorizontal_Click(object sender, RoutedEventArgs e) => AlignSelectedItems(SelectionAlignmentMode.CenterHorizontal);
    private void AlignSelectionRight_Click(object sender, RoutedEventArgs e) => AlignSelectedItems(SelectionAlignmentMode.Right);
    private void AlignSelectionTop_Click(object sender, RoutedEventArgs e) => AlignSelectedItems(SelectionAlignmentMode.Top);
    private void AlignSelectionCenterVertical_Click(object sender, RoutedEventArgs e) => AlignSelectedItems(SelectionAlignmentMode.CenterVertical);
    private void AlignSelectionBottom_Click(object sender, RoutedEventArgs e) => AlignSelectedItems(SelectionAlignmentMode.Bottom);
    private void DistributeSelectionHorizontal_Click(object sender, RoutedEventArgs e) => DistributeSelectedItems(horizontal: true);
    private void DistributeSelectionVertical_Click(object sender, RoutedEventArgs e) => DistributeSelectedItems(horizontal: false);
    /// <summary>
    /// CompactNestSelection always anchors top-left, while CompactNestAuto reuses the last anchor
    /// that nesting ran with.
    /// </summary>
    private void CompactNestSelection_Click(object sender, RoutedEventArgs e) => ApplyAutomaticNesting(NestingAnchorMode.TopLeft);
    private void CompactNestAuto_Click(object sender, RoutedEventArgs e) => ApplyAutomaticNesting(_lastCadNestingAnchorMode);
    private void CompactNestTopLeft_Click(object sender, RoutedEventArgs e) => ApplyAutomaticNesting(NestingAnchorMode.TopLeft);
    private void CompactNestTopRight_Click(object sender, RoutedEventArgs e) => ApplyAutomaticNesting(NestingAnchorMode.TopRight);
    private void CompactNestBottomLeft_Click(object sender, RoutedEventArgs e) => ApplyAutomaticNesting(NestingAnchorMode.BottomLeft);
    private void CompactNestBottomRight_Click(object sender, RoutedEventArgs e) => ApplyAutomaticNesting(NestingAnchorMode.BottomRight);

    /// <summary>
    /// Requires the Nesting license feature. It then forces FillGaps packing and re-enables upright
    /// text and images, posting a status line only if that protection was off. True is passed in
    /// the argument slot that ReapplyLastNestingIfPossible fills from
    /// _lastCadNestingAllowQuarterTurnRotation.
    /// </summary>
    private void ApplyAutomaticNesting(MainWindow.NestingAnchorMode anchorMode)
    {
        if (!EnsureFeatureAvailable(Mitania.Licensing.ProductFeature.Nesting, "Nesting automatico"))
            return;

        _cadNestingPackingMode = NestingPackingMode.FillGaps;
        if (!_cadNestingKeepTextAndImagesUpright)
        {
            _cadNestingKeepTextAndImagesUpright = true;
            UpdateStatus("Nesting automatico: protezione testi/immagini riattivata.");
        }

        CompactNestSelectedItems(anchorMode, true, false);
    }
    private void CompactNestTopLeftRotate_Click(object sender, RoutedEventArgs e) => ApplyAutomaticNesting(NestingAnchorMode.TopLeft);
    private void CompactNestTopRightRotate_Click(object sender, RoutedEventArgs e) => ApplyAutomaticNesting(NestingAnchorMode.TopRight);
    private void CompactNestBottomLeftRotate_Click(object sender, RoutedEventArgs e) => ApplyAutomaticNesting(NestingAnchorMode.BottomLeft);
    private void CompactNestBottomRightRotate_Click(object sender, RoutedEventArgs e) => ApplyAutomaticNesting(NestingAnchorMode.BottomRight);
    /// <summary>
    /// Spacing presets are 2, 4 and 6 mm. Margin presets below are 3, 6 and 10 mm.
    /// </summary>
    private void SetCadToolSpacingTight_Click(object sender, RoutedEventArgs e) => SetCadToolSpacing(2.0, "stretta");
    private void SetCadToolSpacingNormal_Click(object sender, RoutedEventArgs e) => SetCadToolSpacing(4.0, "normale");
    private void SetCadToolSpacingWide_Click(object sender, RoutedEventArgs e) => SetCadToolSpacing(6.0, "larga");
    private void SetCadToolMarginSmall_Click(object sender, RoutedEventArgs e) => SetCadToolWorkspaceMargin(3.0, "piccolo");
    private void SetCadToolMarginNormal_Click(object sender, RoutedEventArgs e) => SetCadToolWorkspaceMargin(6.0, "normale");
    private void SetCadToolMarginLarge_Click(object sender, RoutedEventArgs e) => SetCadToolWorkspaceMargin(10.0, "ampio");
    private void SetCadNestingKeepTextImagesUpright_Click(object sender, RoutedEventArgs e) => SetCadNestingTextImageRotationProtection(true);
    private void SetCadNestingAllowTextImagesRotation_Click(object sender, RoutedEventArgs e) => SetCadNestingTextImageRotationProtection(false);
    private void SetCadNestingOrderedRows_Click(object sender, RoutedEventArgs e) => SetCadNestingPackingMode(NestingPackingMode.OrderedRows, "righe/colonne ordinate");
    private void SetCadNestingFillGaps_Click(object sender, RoutedEventArgs e) => SetCadNestingPackingMode(NestingPackingMode.FillGaps, "riempi buchi");

    private void SetCadToolSpacing(double spacingMm, string label)
    {
        // Clamped to 0.5–50 mm before storing, and the status message shows the clamped value.
        CadSelectionSafeSpacingMm = Math.Clamp(spacingMm, 0.5, 50.0);
        UpdateStatus(Loc.F("Status.090", $"Spaziatura CAD/nesting impostata su {CadSelectionSafeSpacingMm:0.##} mm ({label})."));
        ReapplyLastNestingIfPossible("spaziatura");
    }

    private void SetCadToolWorkspaceMargin(double marginMm, string label)
    {
        // Clamped to 0–100 mm, so a zero edge margin is allowed while spacing is not.
        CadSelectionWorkspaceEdgeMarginMm = Math.Clamp(marginMm, 0.0, 100.0);
        UpdateStatus(Loc.F("Status.091", $"Margine bordo CAD/nesting impostato su {CadSelectionWorkspaceEdgeMarginMm:0.##} mm ({label})."));
        ReapplyLastNestingIfPossible("margine");
    }

    private void SetCadNestingTextImageRotationProtection(bool keepUpright)
    {
        // The flag persists and also affects later runs. ApplyAutomaticNesting turns it back on
        // whenever it runs.
        _cadNestingKeepTextAndImagesUpright = keepUpright;
        string message = keepUpright
            ? "Rotazione nesting protetta: testi e immagini restano dritti."
            : "Rotazione nesting libera: anche testi e immagini possono cambiare orientamento.";

        UpdateStatus(message);
        ReapplyLastNestingIfPossible("rotazione nesting");
    }

    private void SetCadNestingPackingMode(MainWindow.NestingPackingMode mode, string label)
    {
        _cadNestingPackingMode = mode;
        UpdateStatus(Loc.F("Status.092", $"Modalità nesting impostata su {label}."));
        ReapplyLastNestingIfPossible("modalità nesting");
    }

    /// <summary>
    /// With fewer than two selected items the new setting is only stored and announced. Otherwise
    /// nesting reruns with the last anchor and rotation flag, passing true where
    /// ApplyAutomaticNesting passes false.
    /// </summary>
    private void ReapplyLastNestingIfPossible(string changedSettingName)
    {
        if (GetSelectedItems().Count < 2)
        {
            UpdateStatus(Loc.F("Status.093", $"{changedSettingName} CAD/nesting aggiornato. Seleziona almeno due oggetti e avvia il nesting per vedere l'effetto."));
            return;
        }

        CompactNestSelectedItems(_lastCadNestingAnchorMode, _lastCadNestingAllowQuarterTurnRotation, true);
    }
    /// <summary>
    /// Groups move as single arrangement units, so at least two units are needed, not two items.
    /// Each unit's move is planned against the union bounds of all units, and every move is clamped
    /// to the workspace before anything is changed.
    /// </summary>
    private void AlignSelectedItems(SelectionAlignmentMode mode)
    {
        IReadOnlyList<WorkspaceItem> selectedItems = GetSelectedItems();
        var units = BuildSelectionArrangementUnits(selectedItems);
        if (units.Count < 2)
        {
            UpdateStatus("Seleziona almeno due oggetti o gruppi da allineare.");
            return;
        }

        var selectionBounds = GetArrangementUnitsBounds(units);
        if (selectionBounds.IsEmpty)
        {
            UpdateStatus("La selezione non ha dimensioni valide.");
            return;
        }

        List<PlannedSelectionMove> moves = units
            .Select(new AlignmentMovePlanner { mode = mode, selectionBounds = selectionBounds }.PlanMove)
            .ToList();

        Rect workspaceBounds = GetWorkspaceBoundsForCadSelectionTools();
        ConstrainPlannedMovesToWorkspace(moves, workspaceBounds);

        // The undo snapshot is taken after planning and before the first move. The early returns
        // therefore leave no undo entry, and one undo reverts every move.
        SaveStateForUndo("AlignSelectedItems");
        foreach (PlannedSelectionMove move in moves)
            ApplyPlannedSelectionMove(move);

        // The visuals, inspector and operation panel are refreshed once, after all moves are
        // applied.
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        UpdateStatus(Loc.F("Status.094", $"{GetSelectionAlignmentStatus(mode)} Distanze originali mantenute sull'asse non allineato."));
    }
}
