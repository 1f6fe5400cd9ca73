/*
 * Builds CAD construction references: infinite lines, rays, horizontal, vertical and angled axes,
 * and parallels or perpendiculars taken from an edge of an existing item. While a reference tool
 * is active, each mouse move redraws a temporary dashed preview on the workspace canvas, and every
 * preview element is tracked in _constructionReferencePreviewElements so it can be removed before
 * the next redraw. A created reference is an ordinary line item marked as construction geometry
 * that also stores a logical origin and unit direction; the visible segment comes from clipping
 * that infinite line or ray to the workspace rectangle. After a drag, rotate or resize, the
 * logical definition is rebuilt from the displayed line and the line is clipped again. The
 * _isApplyingConstructionReferenceGeometry flag marks the code's own geometry writes so that this
 * rebuild is skipped while they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Point = System.Windows.Point;

namespace Mitania;

public partial class MainWindow
{
    #region Costruzione CAD guidata

    /// <summary>
    /// Returns false when no reference tool is active, so the caller can go on with its other mouse
    /// handling; otherwise it rebuilds the preview for the current tool and returns true.
    /// </summary>
    private bool TryHandleConstructionReferenceToolMouseMove(Point canvasPoint, Point viewportPoint)
    {
        if (!IsConstructionReferenceToolActive()) return false;

        Mouse.OverrideCursor = Cursors.Cross;
        // The preview is rebuilt from scratch on every move, so the previous frame's elements must
        // be removed first or they would pile up on the canvas.
        ClearConstructionReferencePreview();

        switch (_constructionReferenceTool)
        {
            case ConstructionReferenceToolKind.HorizontalAxis:
                ShowConstructionReferenceLinePreview(SnapToCadPoint(canvasPoint), new Vector(1, 0), false, "ASSE H");
                break;
            case ConstructionReferenceToolKind.VerticalAxis:
                // (0, -1) points up on screen because canvas Y grows downward, which matches the
                // CAD convention that a vertical axis lies at 90°.
                ShowConstructionReferenceLinePreview(SnapToCadPoint(canvasPoint), new Vector(0, -1), false, "ASSE V");
                break;
            case ConstructionReferenceToolKind.AngleAxis:
                // The stored angle becomes a screen direction; for example 45° gives about (0.707,
                // -0.707), pointing up and to the right.
                ShowConstructionReferenceLinePreview(SnapToCadPoint(canvasPoint), DirectionFromCadAngle(_constructionReferenceAngleDegrees), false, $"ASSE {_constructionReferenceAngleDegrees:0.###}°");
                break;
            case ConstructionReferenceToolKind.InfiniteLine:
            case ConstructionReferenceToolKind.Ray:
                // Two-click tools: stage 0 is still waiting for the first point, so only a marker
                // at the snapped cursor is shown.
                if (_constructionReferenceToolStage == 0)
                {
                    ShowConstructionReferencePointMarker(SnapToCadPoint(canvasPoint), "1");
                }
                else
                {
                    // After the first click, the direction runs from the stored first point to the
                    // snapped cursor, so the preview passes through both points.
                    Vector direction = SnapToCadPoint(canvasPoint) - _constructionReferenceFirstPoint;
                    ShowConstructionReferencePointMarker(_constructionReferenceFirstPoint, "1");
                    // When the cursor snaps back onto the first point the direction is close to
                    // zero and clipping would fail, so only the marker is drawn.
                    if (direction.Length >= 0.0001)
                    {
                        // A ray is clipped only forward from the first point toward the cursor; an
                        // XLINE extends both ways across the workspace.
                        ShowConstructionReferenceLinePreview(
                            _constructionReferenceFirstPoint,
                            direction,
                            _constructionReferenceTool == ConstructionReferenceToolKind.Ray,
                            _constructionReferenceTool == ConstructionReferenceToolKind.Ray ? "RAY" : "XLINE");
                    }
                }
                break;
            case ConstructionReferenceToolKind.ParallelThroughPoint:
            case ConstructionReferenceToolKind.ParallelAtDistance:
            case ConstructionReferenceToolKind.PerpendicularThroughPoint:
                ShowDerivedConstructionReferencePreview(canvasPoint);
                break;
        }

        return true;
    }

    /// <summary>
    /// In stage 0 only the hovered candidate edge is highlighted; in later stages the fixed source
    /// edge is drawn together with the derived line.
    /// </summary>
    private void ShowDerivedConstructionReferencePreview(Point canvasPoint)
    {
        if (_constructionReferenceToolStage == 0)
        {
            // The nearest edge within tolerance is kept in _constructionReferenceHoverSource,
            // which is reset to null when no edge is close enough.
            _constructionReferenceHoverSource = TryFindConstructionReferenceSegment(canvasPoint, out ConstructionReferenceSegmentCandidate source)
                ? source
                : null;

            if (_constructionReferenceHoverSource != null)
                ShowConstructionReferenceSourcePreview(_constructionReferenceHoverSource, selected: false);

            return;
        }

        // If no source is fixed, nothing beyond the already cleared canvas is drawn.
        if (_constructionReferenceSource == null)
            return;

        ShowConstructionReferenceSourcePreview(_constructionReferenceSource, selected: true);
        Vector sourceDirection = _constructionReferenceSource.B - _constructionReferenceSource.A;
        // A degenerate source edge gives no usable direction, so the derived preview is skipped
        // and only the highlighted source remains.
        if (sourceDirection.Length < 0.0001)
            return;
        sourceDirection.Normalize();

        if (_constructionReferenceTool == ConstructionReferenceToolKind.PerpendicularThroughPoint)
        {
            // (-y, x) turns the unit source direction by 90°; for example a source along (1, 0)
            // gives (0, 1), a vertical line through the snapped cursor.
            ShowConstructionReferenceLinePreview(
                SnapToCadPoint(canvasPoint),
                new Vector(-sourceDirection.Y, sourceDirection.X),
                false,
                "⟂");
            return;
        }

        if (_constructionReferenceTool == ConstructionReferenceToolKind.ParallelAtDistance)
        {
            Vector normal = new Vector(-sourceDirection.Y, sourceDirection.X);
            // The side is the sign of the dot product between the cursor's offset from A and the
            // normal. For example, with a source from (0,0) to (10,0) the normal is (0,1); a
            // cursor at (5,-3) gives -3, so side is -1 and the line lies on the cursor's side.
            double side = Vector.Multiply(canvasPoint - _constructionReferenceSource.A, normal) >= 0 ? 1.0 : -1.0;
            // The offset line passes through A shifted by the distance along the signed normal and
            // keeps the source direction.
            Point preview = _constructionReferenceSource.A + normal * (_constructionReferenceOffsetDistanceMm * side);
            ShowConstructionReferenceLinePreview(
                preview,
                sourceDirection,
                false,
                $"∥ {_constructionReferenceOffsetDistanceMm:0.###} mm");
            return;
        }

        // The only remaining tool here is ParallelThroughPoint: the source direction through the
        // snapped cursor.
        ShowConstructionReferenceLinePreview(SnapToCadPoint(canvasPoint), sourceDirection, false, "∥");
    }

    /// <summary>
    /// Scans the segments of every visible item that is not an image or text and keeps the closest
    /// one within the tolerance. Returns false and leaves result null when none qualifies.
    /// </summary>
    private bool TryFindConstructionReferenceSegment(Point canvasPoint, out ConstructionReferenceSegmentCandidate result)
    {
        result = null;
        // The tolerance is the larger of the default stroke thickness and the snap tolerance, so
        // thin strokes still have a usable pick distance.
        double threshold = Math.Max(DefaultWorkspaceStrokeThickness, GetSnapToleranceMm());
        double bestDistance = double.MaxValue;

        foreach (WorkspaceItem item in _workspaceItems)
        {
            // Images and text items are never offered as a source edge.
            if (!IsItemVisible(item)
                || item.Kind is WorkspaceItemKind.Image or WorkspaceItemKind.Text)
                continue;

            foreach (ConstructionTargetSegment segment in GetConstructionTargetSegments(item))
            {
                // Segments shorter than 0.05 are skipped because their direction would be too
                // unstable to derive a reference from.
                if ((segment.B - segment.A).Length < 0.05)
                    continue;

                double distance = DistanceFromPointToSegment(canvasPoint, segment.A, segment.B);
                // Using >= means a later segment at exactly the same distance does not replace the
                // first one found.
                if (distance > threshold || distance >= bestDistance)
                    continue;

                bestDistance = distance;
                result = new ConstructionReferenceSegmentCandidate
                {
                    Item = item,
                    A = segment.A,
                    B = segment.B,
                    SegmentIndex = segment.Index,
                    Distance = distance,
                };
            }
        }

        return result != null;
    }

    /// <summary>
    /// Returns null, after a status message, when the direction is unusable or the line misses the
    /// workspace; both checks run before the undo snapshot, so a failed creation records no undo
    /// state.
    /// </summary>
    private WorkspaceItem CreateConstructionReferenceLine(
        string kind,
        Point origin,
        Vector direction,
        ConstructionReferenceSegmentCandidate source,
        bool selectResult,
        double? angleDegrees = null,
        double? offsetDistance = null,
        bool saveUndo = true)
    {
        if (!TryNormalizeConstructionDirection(direction, out Vector normalizedDirection))
        {
            UpdateStatus("Direzione del riferimento CAD non valida.");
            return null;
        }

        // Only the ray kind is clipped as a half-line; every other kind is clipped as an infinite
        // line.
        bool ray = string.Equals(kind, ConstructionReferenceRay, StringComparison.Ordinal);
        if (!TryClipConstructionReferenceToWorkspace(origin, normalizedDirection, ray, out Point start, out Point end))
        {
            UpdateStatus("Il riferimento non attraversa l'area di lavoro corrente.");
            return null;
        }

        // Callers that create several references in one action pass saveUndo false and take a
        // single snapshot themselves, as CreateCenterAxesForSelectedObject does.
        if (saveUndo)
            SaveStateForUndo("CreateConstructionReferenceLine");

        // The clipped segment is stored as a line whose width and height are the end-minus-start
        // deltas, so either can be negative.
        WorkspaceItem item = WorkspaceItem.CreateLine(start.X, start.Y, end.X - start.X, end.Y - start.Y);
        SetItemConstructionGeometryState(item, true, _constructionPreviousLayerId);
        item.Name = BuildConstructionReferenceItemName(kind, angleDegrees, offsetDistance);
        item.ConstructionReferenceKind = kind;
        // The logical origin and unit direction are kept apart from the visible segment so that
        // later refreshes can clip the line again from its definition.
        item.ConstructionReferenceOriginX = origin.X;
        item.ConstructionReferenceOriginY = origin.Y;
        item.ConstructionReferenceDirectionX = normalizedDirection.X;
        item.ConstructionReferenceDirectionY = normalizedDirection.Y;
        item.ConstructionReferenceSourceItemId = source?.Item.Id;
        // -1 marks a reference with no source segment.
        item.ConstructionReferenceSourceSegmentIndex = source?.SegmentIndex ?? -1;
        // Without an explicit angle, it is derived from the direction; for example (0, -1) yields
        // 90°.
        item.ConstructionReferenceAngleDegrees = angleDegrees ?? GetConstructionCadAngle(normalizedDirection);
        item.ConstructionReferenceOffsetMm = offsetDistance;
        // Un riferimento derivato resta comunque indipendente dalla geometria sorgente.
        item.ConstructionStartAttachment = null;
        item.ConstructionEndAttachment = null;

        // The flag makes SynchronizeConstructionReferenceDefinitionFromDisplayedLine return early
        // for this write; the finally block resets it even if adding the item throws.
        _isApplyingConstructionReferenceGeometry = true;
        try
        {
            AddWorkspaceItem(item);
        }
        finally
        {
            _isApplyingConstructionReferenceGeometry = false;
        }

        if (selectResult)
            SelectItem(item);

        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        RefreshSelectionVisuals();
        FocusWorkspaceForImmediateKeyboardNudge();
        UpdateStatus(Loc.F("Status.087", $"Creato: {item.Name}. Resta escluso dal G-code come ogni geometria di costruzione."));
        return item;
    }

    /// <summary>
    /// Needs exactly one visible selected item and creates a horizontal and a vertical axis through
    /// its rotation center.
    /// </summary>
    private void CreateCenterAxesForSelectedObject()
    {
        IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
        if (selected.Count != 1 || !IsItemVisible(selected[0]))
        {
            UpdateStatus("Assi centrali: seleziona un solo oggetto visibile.");
            return;
        }

        WorkspaceItem item = selected[0];
        Point pivot = GetItemRotationCenter(item);
        // One undo snapshot covers both axes, so both creations below pass saveUndo false.
        SaveStateForUndo("CreateCenterAxesForSelectedObject");

        // A source candidate built around the pivot records the item's id as the source, with
        // SegmentIndex -1 because no real edge is involved.
        var source = new ConstructionReferenceSegmentCandidate
        {
            Item = item,
            A = pivot,
            B = pivot + new Vector(1, 0),
            SegmentIndex = -1,
            Distance = 0,
        };

        WorkspaceItem horizontal = CreateConstructionReferenceLine(
            ConstructionReferenceHorizontalAxis,
            pivot,
            new Vector(1, 0),
            source,
            selectResult: false,
            saveUndo: false);
        WorkspaceItem vertical = CreateConstructionReferenceLine(
            ConstructionReferenceVerticalAxis,
            pivot,
            new Vector(0, -1),
            source,
            selectResult: false,
            saveUndo: false);

        // Either axis can be null when clipping fails, so only the created ones are kept for
        // selection.
        List<WorkspaceItem> created = new[] { horizontal, vertical }
            .Where(item => item != null)
            .Cast<WorkspaceItem>()
            .ToList();
        if (created.Count > 0)
        {
            // The created axes become the selection, with the last one passed as the second
            // argument.
            SetSelection(created, created[^1]);
            RefreshSelectionVisuals();
            UpdateInspector();
            UpdateStatus(Loc.F("Status.088", $"Creati gli assi centrali di '{item.Name ?? item.KindLabel}'."));
        }
    }

    /// <summary>
    /// Builds the display name from the kind; "Parallel" and "Perpendicular" are matched as literal
    /// strings. The offset is shown as an absolute value, and a missing angle or offset appears as
    /// 0.
    /// </summary>
    private static string BuildConstructionReferenceItemName(string kind, double? angleDegrees, double? offsetDistance)
    {
        return kind switch
        {
            ConstructionReferenceInfinite => "Linea infinita",
            ConstructionReferenceRay => "Semiretta",
            ConstructionReferenceHorizontalAxis => "Asse orizzontale",
            ConstructionReferenceVerticalAxis => "Asse verticale",
            ConstructionReferenceAngleAxis => $"Asse {angleDegrees ?? 0:0.###}°",
            "Parallel" => "Parallela per punto",
            ConstructionReferenceParallelOffset => $"Parallela {Math.Abs(offsetDistance ?? 0):0.###} mm",
            "Perpendicular" => "Perpendicolare per punto",
            _ => "Riferimento CAD",
        };
    }

    /// <summary>
    /// Same mapping as the name builder, but it reads the angle and offset stored on the item.
    /// </summary>
    private static string GetConstructionReferenceItemLabel(WorkspaceItem item)
    {
        return item.ConstructionReferenceKind switch
        {
            ConstructionReferenceInfinite => "Linea infinita",
            ConstructionReferenceRay => "Semiretta",
            ConstructionReferenceHorizontalAxis => "Asse orizzontale",
            ConstructionReferenceVerticalAxis => "Asse verticale",
            ConstructionReferenceAngleAxis => $"Asse {item.ConstructionReferenceAngleDegrees:0.###}°",
            "Parallel" => "Parallela",
            ConstructionReferenceParallelOffset => $"Parallela {Math.Abs(item.ConstructionReferenceOffsetMm ?? 0):0.###} mm",
            "Perpendicular" => "Perpendicolare",
            _ => "Riferimento",
        };
    }

    /// <summary>
    /// For example, 90° gives about (0, -1), which points up on screen.
    /// </summary>
    private static Vector DirectionFromCadAngle(double angleDegrees)
    {
        double radians = angleDegrees * Math.PI / 180.0;
        // In questa app l'asse Y del canvas cresce verso il basso, mentre gli angoli
        // CAD crescono in senso antiorario: da qui l'inversione di sin(angle).
        return new Vector(Math.Cos(radians), -Math.Sin(radians));
    }

    private static double GetConstructionCadAngle(Vector direction)
    {
        // Inverse of DirectionFromCadAngle: negating atan2 undoes the flipped Y axis. For example
        // (0, -1) gives atan2 = -90°, negated to 90°; (-1, 0) gives -180°, which normalizes to
        // 180°.
        double angle = -Math.Atan2(direction.Y, direction.X) * 180.0 / Math.PI;
        return NormalizeConstructionCadAngle(angle);
    }

    private static double NormalizeConstructionCadAngle(double angle)
    {
        // C# % keeps the sign of the dividend, so negatives are shifted once; for example -450 %
        // 360 = -90, which becomes 270.
        double normalized = angle % 360.0;
        return normalized < 0 ? normalized + 360.0 : normalized;
    }

    private static bool TryNormalizeConstructionDirection(Vector direction, out Vector normalized)
    {
        normalized = direction;
        // Rejects NaN or infinite components and vectors shorter than 0.000001, which Normalize
        // could not turn into a usable unit vector.
        if (!double.IsFinite(direction.X) || !double.IsFinite(direction.Y) || direction.Length < 0.000001)
            return false;

        normalized.Normalize();
        return true;
    }

    private Rect GetConstructionReferenceWorkspaceBounds()
    {
        // Uses the explicit canvas size when it is finite and positive (an unset WPF Width is
        // NaN), then the rendered size, then 400; the result is at least 1 in each dimension.
        double width = WorkspaceCanvas != null && double.IsFinite(WorkspaceCanvas.Width) && WorkspaceCanvas.Width > 0
            ? WorkspaceCanvas.Width
            : (WorkspaceCanvas != null && WorkspaceCanvas.ActualWidth > 0 ? WorkspaceCanvas.ActualWidth : 400.0);
        double height = WorkspaceCanvas != null && double.IsFinite(WorkspaceCanvas.Height) && WorkspaceCanvas.Height > 0
            ? WorkspaceCanvas.Height
            : (WorkspaceCanvas != null && WorkspaceCanvas.ActualHeight > 0 ? WorkspaceCanvas.ActualHeight : 400.0);
        return new Rect(0, 0, Math.Max(1, width), Math.Max(1, height));
    }

    /// <summary>
    /// Intersects the parametric line origin + t·direction with the four edges of the workspace
    /// rectangle and picks the outermost hits. Returns false when the line misses the rectangle or
    /// the clipped segment has no length.
    /// </summary>
    private bool TryClipConstructionReferenceToWorkspace(Point origin, Vector direction, bool ray, out Point start, out Point end)
    {
        start = origin;
        end = origin;
        if (!TryNormalizeConstructionDirection(direction, out Vector normalizedDirection))
            return false;

        Rect bounds = GetConstructionReferenceWorkspaceBounds();
        var intersections = new List<(double T, Point Point)>();

        // t is measured along a unit direction, so it equals the distance from the origin. Hits
        // beyond an edge's extension outside the rectangle are dropped. Accepted points are
        // clamped to remove rounding drift. A t within 0.00001 of an existing one is
        // skipped; this happens when the line passes exactly through a corner and meets two edges
        // at the same t.
        void AddIntersection(double t)
        {
            Point point = origin + normalizedDirection * t;
            const double epsilon = 0.0001;
            if (point.X < bounds.Left - epsilon || point.X > bounds.Right + epsilon || point.Y < bounds.Top - epsilon || point.Y > bounds.Bottom + epsilon)
                return;

            point = new Point(
                Math.Clamp(point.X, bounds.Left, bounds.Right),
                Math.Clamp(point.Y, bounds.Top, bounds.Bottom));
            if (!intersections.Any(existing => Math.Abs(existing.T - t) <= 0.00001))
                intersections.Add((t, point));
        }

        // Edges parallel to the direction are skipped to avoid dividing by zero; a horizontal
        // direction only meets the left and right edges.
        if (Math.Abs(normalizedDirection.X) > 0.0000001)
        {
            AddIntersection((bounds.Left - origin.X) / normalizedDirection.X);
            AddIntersection((bounds.Right - origin.X) / normalizedDirection.X);
        }
        if (Math.Abs(normalizedDirection.Y) > 0.0000001)
        {
            AddIntersection((bounds.Top - origin.Y) / normalizedDirection.Y);
            AddIntersection((bounds.Bottom - origin.Y) / normalizedDirection.Y);
        }

        // Sorting by t orders the hits along the direction, so the first and last entries are the
        // extreme points.
        intersections = intersections.OrderBy(entry => entry.T).ToList();
        if (!ray)
        {
            // An infinite line needs two distinct hits; a single hit means it only touches a
            // corner.
            if (intersections.Count < 2)
                return false;
            start = intersections[0].Point;
            end = intersections[^1].Point;
            return (end - start).Length > 0.0001;
        }

        bool originInside = bounds.Contains(origin);
        // For a ray, only hits at or ahead of the origin count, with a small negative tolerance
        // for rounding.
        var validExits = intersections.Where(entry => entry.T >= -0.0001).OrderBy(entry => entry.T).ToList();
        if (validExits.Count == 0)
            return false;

        // With bounds 0..100 and origin (50,50) going (1,0), the hits are t = -50 (dropped) and t
        // = 50, so the ray runs from the origin to (100,50). From (-10,50) the hits are t = 10 and
        // t = 110, giving (0,50) to (100,50).
        if (originInside)
        {
            start = origin;
            end = validExits[^1].Point;
        }
        else
        {
            // An origin outside the rectangle needs both an entry and an exit ahead of it.
            if (validExits.Count < 2)
                return false;
            start = validExits[0].Point;
            end = validExits[^1].Point;
        }

        return (end - start).Length > 0.0001;
    }

    /// <summary>
    /// Draws nothing when the preview line does not cross the workspace.
    /// </summary>
    private void ShowConstructionReferenceLinePreview(Point origin, Vector direction, bool ray, string label)
    {
        if (!TryClipConstructionReferenceToWorkspace(origin, direction, ray, out Point start, out Point end))
            return;

        WorkspaceLayer layer = GetLayerById(ConstructionLayerId);
        Color color = ParseLayerColor(layer?.Color, Color.FromRgb(56, 189, 248));
        var line = new Line
        {
            X1 = start.X,
            Y1 = start.Y,
            X2 = end.X,
            Y2 = end.Y,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = Math.Clamp(1.6 / GetWorkspaceZoomScale(), 0.7, 2.2),
            StrokeDashArray = new DoubleCollection { 6, 4 },
            Opacity = 0.95,
            IsHitTestVisible = false,
        };
        // Z-indexes 2700 to 2703 stack preview lines under source highlights, then point markers,
        // then labels.
        Panel.SetZIndex(line, 2700);
        WorkspaceCanvas.Children.Add(line);
        _constructionReferencePreviewElements.Add(line);
        // A ray is labeled at its start; other lines at the middle of the visible segment.
        Point labelAnchor = ray ? start : new Point((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5);
        AddConstructionReferencePreviewLabel(labelAnchor, label);
    }

    private void ShowConstructionReferenceSourcePreview(ConstructionReferenceSegmentCandidate source, bool selected)
    {
        // Distinct colors tell a hovered candidate apart from the source that is already fixed.
        Color color = selected
            ? Color.FromRgb(74, 222, 128)
            : Color.FromRgb(250, 204, 21);
        var line = new Line
        {
            X1 = source.A.X,
            Y1 = source.A.Y,
            X2 = source.B.X,
            Y2 = source.B.Y,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = Math.Clamp((selected ? 3.0 : 2.2) / GetWorkspaceZoomScale(), 1.1, 4.0),
            Opacity = 0.95,
            IsHitTestVisible = false,
        };
        Panel.SetZIndex(line, 2701);
        WorkspaceCanvas.Children.Add(line);
        _constructionReferencePreviewElements.Add(line);
        Point midpoint = new Point((source.A.X + source.B.X) * 0.5, (source.A.Y + source.B.Y) * 0.5);
        AddConstructionReferencePreviewLabel(midpoint, selected ? "RIFERIMENTO FISSATO" : "RIFERIMENTO");
    }

    private void ShowConstructionReferencePointMarker(Point point, string label)
    {
        double zoom = GetWorkspaceZoomScale();
        // The marker scales inversely with zoom within limits; for example zoom 4 gives 2.5, which
        // is clamped to 4.
        double diameter = Math.Clamp(10.0 / zoom, 4.0, 13.0);
        WorkspaceLayer layer = GetLayerById(ConstructionLayerId);
        Color color = ParseLayerColor(layer?.Color, Color.FromRgb(56, 189, 248));
        var ellipse = new Ellipse
        {
            Width = diameter,
            Height = diameter,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = Math.Clamp(1.5 / zoom, 0.8, 2.0),
            Fill = new SolidColorBrush(Color.FromArgb(72, color.R, color.G, color.B)),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(ellipse, point.X - diameter * 0.5);
        Canvas.SetTop(ellipse, point.Y - diameter * 0.5);
        Panel.SetZIndex(ellipse, 2702);
        WorkspaceCanvas.Children.Add(ellipse);
        _constructionReferencePreviewElements.Add(ellipse);
        // The offsets are divided by zoom so the label sits a fixed screen distance above and to
        // the right of the point.
        AddConstructionReferencePreviewLabel(point, label, offsetX: 8.0 / zoom, offsetY: -24.0 / zoom);
    }

    /// <summary>
    /// The default offsets of 8 are not scaled by zoom; callers that want a fixed screen offset
    /// pass scaled values.
    /// </summary>
    private void AddConstructionReferencePreviewLabel(Point point, string text, double offsetX = 8, double offsetY = 8)
    {
        double zoom = GetWorkspaceZoomScale();
        Border label = CreateWorkspaceOverlayLabel(text, zoom, true, false);
        Canvas.SetLeft(label, point.X + offsetX);
        Canvas.SetTop(label, point.Y + offsetY);
        Panel.SetZIndex(label, 2703);
        WorkspaceCanvas.Children.Add(label);
        _constructionReferencePreviewElements.Add(label);
    }

    /// <summary>
    /// Removes only the elements this preview added and empties the tracking list even when the
    /// canvas is missing.
    /// </summary>
    private void ClearConstructionReferencePreview()
    {
        if (WorkspaceCanvas != null)
        {
            foreach (FrameworkElement element in _constructionReferencePreviewElements)
                WorkspaceCanvas.Children.Remove(element);
        }
        _constructionReferencePreviewElements.Clear();
    }

    /// <summary>
    /// Drops reference data from items that no longer qualify, meaning they are not construction
    /// geometry, not lines, or have an unusable direction, and clips the rest again. Visuals are
    /// touched only for items that have one.
    /// </summary>
    private void NormalizeConstructionReferenceItems()
    {
        foreach (WorkspaceItem item in _workspaceItems)
        {
            if (string.IsNullOrWhiteSpace(item.ConstructionReferenceKind))
                continue;

            if (!item.IsConstructionGeometry || item.Kind != WorkspaceItemKind.Line
                || !TryNormalizeConstructionDirection(new Vector(item.ConstructionReferenceDirectionX, item.ConstructionReferenceDirectionY), out _))
            {
                ClearConstructionReferenceDefinition(item);
                continue;
            }

            UpdateDisplayedConstructionReferenceGeometry(item, updateVisual: item.Visual != null);
        }
    }

    /// <summary>
    /// Clips every reference again and refreshes selection visuals, and optionally the Skia render,
    /// only when at least one line actually moved.
    /// </summary>
    private void RefreshAllConstructionReferenceGeometry(bool queueSkiaRefresh = true)
    {
        bool changed = false;
        foreach (WorkspaceItem item in _workspaceItems.Where(IsSpecialConstructionReference))
            changed |= UpdateDisplayedConstructionReferenceGeometry(item, updateVisual: item.Visual != null);

        if (!changed)
            return;

        RefreshSelectionVisuals();
        if (queueSkiaRefresh)
            QueueSkiaWorkspaceRenderRefresh();
    }

    /// <summary>
    /// Rewrites the item as its stored origin and direction clipped to the workspace. Returns true
    /// only when something differed by more than 0.00001.
    /// </summary>
    private bool UpdateDisplayedConstructionReferenceGeometry(WorkspaceItem item, bool updateVisual, bool queueSkiaRefresh = false)
    {
        // On failure the item is left exactly as it was.
        if (!IsSpecialConstructionReference(item)
            || !TryNormalizeConstructionDirection(new Vector(item.ConstructionReferenceDirectionX, item.ConstructionReferenceDirectionY), out Vector direction))
        {
            return false;
        }

        Point origin = new Point(item.ConstructionReferenceOriginX, item.ConstructionReferenceOriginY);
        bool ray = IsRayConstructionReference(item);
        if (!TryClipConstructionReferenceToWorkspace(origin, direction, ray, out Point start, out Point end))
            return false;

        // Rotation and mirroring count as changes because the clipped line is written back
        // unrotated and unmirrored.
        bool changed = Math.Abs(item.X - start.X) > 0.00001
            || Math.Abs(item.Y - start.Y) > 0.00001
            || Math.Abs(item.Width - (end.X - start.X)) > 0.00001
            || Math.Abs(item.Height - (end.Y - start.Y)) > 0.00001
            || Math.Abs(item.RotationDegrees) > 0.00001
            || item.IsMirroredHorizontal
            || item.IsMirroredVertical;

        _isApplyingConstructionReferenceGeometry = true;
        try
        {
            item.X = start.X;
            item.Y = start.Y;
            item.Width = end.X - start.X;
            item.Height = end.Y - start.Y;
            // The stored direction already carries any rotation or mirroring taken from the
            // displayed line, so these are reset to keep the transform from being applied twice.
            item.RotationDegrees = 0;
            item.IsMirroredHorizontal = false;
            item.IsMirroredVertical = false;
            item.ConstructionReferenceDirectionX = direction.X;
            item.ConstructionReferenceDirectionY = direction.Y;
            if (updateVisual)
                ApplyItemToVisual(item, queueSkiaRefresh, true);
        }
        finally
        {
            _isApplyingConstructionReferenceGeometry = false;
        }

        return changed;
    }

    // Se l'utente sposta o ruota direttamente la linea del riferimento, aggiorna anche
    // l'origine/la direzione logica: al prossimo ricalcolo del foglio la linea verrà
    // clippata dalla nuova posizione e non tornerà improvvisamente alla posa originale.
    private void SynchronizeConstructionReferenceDefinitionFromDisplayedLine(WorkspaceItem item)
    {
        // Skipped during the code's own geometry writes, which would otherwise feed the clipped
        // segment back into the definition.
        if (_isApplyingConstructionReferenceGeometry || !IsSpecialConstructionReference(item))
            return;

        Point localStart = new Point(item.X, item.Y);
        Point localEnd = new Point(item.X + item.Width, item.Y + item.Height);
        // The item transform is applied to both ends so that rotation and mirroring from the
        // interaction show up in the displayed endpoints.
        Point displayedStart = ApplyConstructionItemTransform(item, localStart);
        Point displayedEnd = ApplyConstructionItemTransform(item, localEnd);
        if (!TryNormalizeConstructionDirection(displayedEnd - displayedStart, out Vector direction))
            return;

        // Per XLINE l'anchor logico è il punto medio del tratto visibile; per RAY il vertice iniziale.
        Point anchor = IsRayConstructionReference(item)
            ? displayedStart
            : new Point((displayedStart.X + displayedEnd.X) * 0.5, (displayedStart.Y + displayedEnd.Y) * 0.5);

        item.ConstructionReferenceOriginX = anchor.X;
        item.ConstructionReferenceOriginY = anchor.Y;
        item.ConstructionReferenceDirectionX = direction.X;
        item.ConstructionReferenceDirectionY = direction.Y;
        item.ConstructionReferenceAngleDegrees = GetConstructionCadAngle(direction);
    }

    /// <summary>
    /// Only drag, rotate and resize can move a reference. For each selected reference, the
    /// definition is first rebuilt from the displayed line and the line is then clipped again.
    /// </summary>
    private void CommitConstructionReferenceEditsAfterInteraction(WorkspaceInteractionMode completedMode)
    {
        if (completedMode is not (WorkspaceInteractionMode.Drag
            or WorkspaceInteractionMode.Rotate
            or WorkspaceInteractionMode.Resize))
        {
            return;
        }

        bool changed = false;
        foreach (WorkspaceItem item in GetSelectedItems().Where(IsSpecialConstructionReference))
        {
            SynchronizeConstructionReferenceDefinitionFromDisplayedLine(item);
            // For example, after an XLINE is dragged by (10,0) its midpoint anchor moves with it,
            // and the line is clipped again to reach the workspace edges from its new position.
            changed |= UpdateDisplayedConstructionReferenceGeometry(item, updateVisual: true);
        }

        if (changed)
        {
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
        }
    }

    /// <summary>
    /// Acts only when exactly one reference is selected, with an undo snapshot taken before the
    /// definition is rebuilt and the line clipped again.
    /// </summary>
    private void ReclipSelectedConstructionReference()
    {
        IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
        if (selected.Count != 1 || !IsSpecialConstructionReference(selected[0]))
            return;

        SaveStateForUndo("ReclipSelectedConstructionReference");
        SynchronizeConstructionReferenceDefinitionFromDisplayedLine(selected[0]);
        UpdateDisplayedConstructionReferenceGeometry(selected[0], updateVisual: true, queueSkiaRefresh: true);
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateStatus("Riferimento CAD ricalcolato sui limiti dell'area di lavoro.");
    }
    #endregion
}
