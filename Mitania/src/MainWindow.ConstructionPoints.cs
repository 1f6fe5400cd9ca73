/*
 * Creates and keeps up to date associative CAD construction points: small size-locked circle items
 * on a construction layer whose centre is derived from other workspace items as an object centre,
 * segment midpoint, equal division, intersection or perpendicular projection. Each creation
 * command checks the current selection, often uses the last context-menu canvas point to pick a
 * segment or intersection, saves an undo state, then adds the item with source ids, segment
 * indexes and a parameter. When geometry changes, ApplyConstructionPointsForChangedItem spreads
 * updates breadth-first to dependent points, while ApplyAllPermanentConstructionPoints re-solves
 * every derived point in repeated passes until nothing moves. Points that cannot be resolved keep
 * their last position and are listed in _brokenConstructionPointIds, and the shared
 * _isApplyingConstructionPoints flag blocks re-entrant solving. A separate transient preview
 * marker and label can be drawn on the canvas and cleared again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaces any earlier preview with a non-interactive circle-and-cross marker centred on
        /// point plus a label. Marker size is inverse to zoom and clamped to 3.5–13 canvas units,
        /// so it stays a similar size on screen. For example, scale 2 gives 10 / 2 = 5, while scale
        /// 0.5 gives 20, which is clamped to 13. Stroke width is 0.9 / scale, but never below 0.5.
        /// </summary>
        private void ShowConstructionPointPreview(Point point, string label)
        {
            // Clearing first keeps at most one preview set on the canvas, even when this is called
            // on every pointer move.
            ClearConstructionPointPreview();
            if (WorkspaceCanvas is null) return;
            double scale = GetWorkspaceZoomScale();
            double size = Math.Clamp(10.0 / scale, 3.5, 13.0);
            Brush brush = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            var marker = new Grid { Width = size, Height = size, IsHitTestVisible = false };
            marker.Children.Add(new Ellipse
            {
                Width = size * 0.72,
                Height = size * 0.72,
                Stroke = brush,
                Fill = new SolidColorBrush(Color.FromArgb(45, 56, 189, 248)),
                StrokeThickness = Math.Max(0.5, 0.9 / scale),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            marker.Children.Add(new Line { X1 = size * 0.12, Y1 = size * 0.5, X2 = size * 0.88, Y2 = size * 0.5, Stroke = brush, StrokeThickness = Math.Max(0.5, 0.9 / scale) });
            marker.Children.Add(new Line { X1 = size * 0.5, Y1 = size * 0.12, X2 = size * 0.5, Y2 = size * 0.88, Stroke = brush, StrokeThickness = Math.Max(0.5, 0.9 / scale) });
            // Canvas.Left/Top place the top-left corner, so half the size is subtracted to centre
            // the marker on the point.
            Canvas.SetLeft(marker, point.X - size * 0.5);
            Canvas.SetTop(marker, point.Y - size * 0.5);
            AddConstructionPointPreviewElement(marker);
            // The label goes through the same add path, so the next clear removes it together with
            // the marker.
            Border labelBorder = CreateConstructionCadLabel(point, label, brush, false);
            AddConstructionPointPreviewElement(labelBorder);
        }

        /// <summary>
        /// Every preview element passes through here. That makes it ignore hit testing, draws it
        /// above canvas children with a lower z-index, and records it so
        /// ClearConstructionPointPreview can remove exactly these elements later.
        /// </summary>
        private void AddConstructionPointPreviewElement(FrameworkElement element)
        {
            if (WorkspaceCanvas is null) return;
            element.IsHitTestVisible = false;
            Panel.SetZIndex(element, 65500);
            WorkspaceCanvas.Children.Add(element);
            _constructionPointPreviewElements.Add(element);
        }

        /// <summary>
        /// The tracking list is emptied even when the canvas is null, so no stale element
        /// references are kept for a later clear.
        /// </summary>
        private void ClearConstructionPointPreview()
        {
            if (WorkspaceCanvas is not null)
            {
                foreach (FrameworkElement element in _constructionPointPreviewElements)
                    WorkspaceCanvas.Children.Remove(element);
            }
            _constructionPointPreviewElements.Clear();
        }
        /// <summary>
        /// Builds, but does not add, a guide circle marker on the construction layer. X and Y are
        /// the top-left corner, offset by half the fixed diameter so the circle's centre lands on
        /// point. The width, height and aspect locks keep the size fixed, so the bounding-box
        /// centre read by GetConstructionPointPosition stays the point's true position. Callers set
        /// the source references and then add the item.
        /// </summary>
        private WorkspaceItem CreateConstructionPointItem(Point point, string kind, string name)
        {
            double size = ConstructionPointMarkerDiameterMm;
            WorkspaceLayer layer = EnsureConstructionWorkspaceLayer(true);
            return new WorkspaceItem
            {
                Kind = WorkspaceItemKind.Circle,
                Operation = OperationKind.Guide,
                LayerId = layer.Id,
                IsConstructionGeometry = true,
                ConstructionPointKind = kind,
                Name = name,
                X = point.X - size * 0.5,
                Y = point.Y - size * 0.5,
                Width = size,
                Height = size,
                StrokeThickness = 1.0,
                LockAspectRatio = true,
                LockWidth = true,
                LockHeight = true
            };
        }

        /// <summary>
        /// A point's position is its bounding-box centre, which is the inverse of how
        /// CreateConstructionPointItem and SetConstructionPointPosition place it.
        /// </summary>
        private static Point GetConstructionPointPosition(WorkspaceItem item) => new(item.X + item.Width * 0.5, item.Y + item.Height * 0.5);

        /// <summary>
        /// Lines and most other kinds use their bounding-box centre. A closed polyline with at
        /// least three nodes uses its area centroid from the shoelace formula instead. For the
        /// square (0,0),(2,0),(2,2),(0,2) the crosses are 0, 4, 4 and 0, so area is 8, sumX and
        /// sumY are both 24, and the centroid is 24 / (3·8) = (1,1).
        /// </summary>
        private Point GetConstructionGeometricCenter(WorkspaceItem item)
        {
            if (item.Kind == WorkspaceItemKind.Line)
                return new Point(item.X + item.Width * 0.5, item.Y + item.Height * 0.5);

            if (item.Kind == WorkspaceItemKind.Polyline && item.IsClosedPolyline)
            {
                List<Point> controlPoints = GetConstructionTargetNodes(item);
                if (controlPoints.Count >= 3)
                {
                    // area gathers twice the signed area, which is why the centroid divides by
                    // 3·area rather than 6·A. The sign cancels, so clockwise and counter-clockwise
                    // node order give the same result.
                    double area = 0.0;
                    double sumX = 0.0;
                    double sumY = 0.0;
                    for (int i = 0; i < controlPoints.Count; i++)
                    {
                        Point a = controlPoints[i];
                        Point b = controlPoints[(i + 1) % controlPoints.Count];
                        double cross = a.X * b.Y - b.X * a.Y;
                        area += cross;
                        sumX += (a.X + b.X) * cross;
                        sumY += (a.Y + b.Y) * cross;
                    }
                    // A degenerate polygon, such as collinear nodes, has an area near zero and
                    // would divide by almost nothing, so it falls through to the bounding-box
                    // centre.
                    if (Math.Abs(area) > 1e-6)
                        return new Point(sumX / (3.0 * area), sumY / (3.0 * area));
                }
            }

            return new Point(item.X + item.Width * 0.5, item.Y + item.Height * 0.5);
        }

        private static void SetConstructionPointPosition(WorkspaceItem item, Point point)
        {
            // Keeps the marker square on its larger side, never below
            // 0.25, and centred on the given point.
            double size = Math.Max(0.25, Math.Max(item.Width, item.Height));
            item.Width = size;
            item.Height = size;
            item.X = point.X - size * 0.5;
            item.Y = point.Y - size * 0.5;
        }

        /// <summary>
        /// Needs exactly one visible item that is not itself a construction point. The created
        /// point stores the target's id, so later solving recomputes the centre from the current
        /// geometry.
        /// </summary>
        private void CreateConstructionPointAtSelectedObjectCenter()
        {
            IReadOnlyList<WorkspaceItem> selectedItems = GetSelectedItems();
            WorkspaceItem? target = selectedItems.Count == 1 ? selectedItems[0] : null;
            if (target is null || IsConstructionPoint(target) || !IsItemVisible(target))
            {
                UpdateStatus("Centro CAD: seleziona un solo oggetto valido.");
                return;
            }

            Point center = GetConstructionGeometricCenter(target);
            // The undo state is saved only after all checks pass, so a rejected command leaves no
            // empty undo step.
            SaveStateForUndo(nameof(CreateConstructionPointAtSelectedObjectCenter));
            WorkspaceItem point = CreateConstructionPointItem(center, ConstructionPointObjectCenter, "Centro oggetto");
            point.ConstructionPointSourceItemId = target.Id;
            AddWorkspaceItem(point, true, true);
            SelectItem(point);
            UpdateStatus(Loc.F("Status.080", $"Punto centro collegato a '{target.Name ?? target.KindLabel}'."));
        }

        /// <summary>
        /// The segment is chosen near the last context-menu point, which lets a right-click on one
        /// side of a rectangle or polyline pick that side. Its index is stored so the midpoint
        /// follows that same segment when the geometry changes.
        /// </summary>
        private void CreateConstructionPointAtSelectedSegmentMidpoint()
        {
            IReadOnlyList<WorkspaceItem> selectedItems = GetSelectedItems();
            WorkspaceItem? target = selectedItems.Count == 1 ? selectedItems[0] : null;
            if (target is null || !IsConstructionPointLinearEntity(target))
            {
                UpdateStatus("Punto medio: seleziona una linea o una geometria con segmenti rettilinei.");
                return;
            }

            int segmentIndex = ResolveConstructionConstraintSourceSegmentIndex(target, _lastContextMenuCanvasPoint);
            if (segmentIndex < 0 || !TryGetConstructionPointSegment(target, segmentIndex, out Point a, out Point b))
            {
                UpdateStatus("Punto medio: non trovo un segmento valido vicino al punto del menu.");
                return;
            }

            Point midpoint = new((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
            SaveStateForUndo(nameof(CreateConstructionPointAtSelectedSegmentMidpoint));
            WorkspaceItem point = CreateConstructionPointItem(midpoint, ConstructionPointSegmentMidpoint, "Punto medio");
            point.ConstructionPointSourceItemId = target.Id;
            point.ConstructionPointSourceSegmentIndex = segmentIndex;
            AddWorkspaceItem(point, true, true);
            SelectItem(point);
            // The segment index is shown 1-based to the user, so index 0 is reported as segment 1.
            UpdateStatus(Loc.F("Status.081", $"Punto medio associativo creato sul segmento {segmentIndex + 1}."));
        }

        /// <summary>
        /// Needs exactly two selected items. Among all crossings found, the one nearest the
        /// context-menu point is created. When the point is solved again later, it takes the
        /// crossing nearest its own current position, so it stays on the same branch while the
        /// shapes move.
        /// </summary>
        private void CreateConstructionPointAtSelectedIntersection()
        {
            IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
            if (selected.Count != 2)
            {
                UpdateStatus("Intersezione CAD: seleziona esattamente due geometrie.");
                return;
            }

            List<Point> intersections = FindConstructionGeometryIntersections(selected[0], selected[1]);
            if (intersections.Count == 0)
            {
                UpdateStatus("Le due geometrie selezionate non hanno intersezioni rilevabili.");
                return;
            }

            Point preferred = _lastContextMenuCanvasPoint;
            Point intersection = intersections.OrderBy(point => (point - preferred).LengthSquared).First();
            SaveStateForUndo(nameof(CreateConstructionPointAtSelectedIntersection));
            WorkspaceItem point = CreateConstructionPointItem(intersection, ConstructionPointIntersection, "Intersezione");
            // Source order follows the selection order. Solving reads the same two ids, so
            // swapping them would only change the order in which segments are tested.
            point.ConstructionPointSourceItemId = selected[0].Id;
            point.ConstructionPointSecondSourceItemId = selected[1].Id;
            AddWorkspaceItem(point, true, true);
            SelectItem(point);
            UpdateStatus(intersections.Count == 1
                ? "Punto di intersezione associativo creato."
                : $"Trovate {intersections.Count} intersezioni: creata quella più vicina al punto del menu.");
        }

        /// <summary>
        /// Needs one construction point and one linear item in either order. The target segment is
        /// chosen relative to the source point's position rather than the menu point. The foot
        /// point comes from GetClosestPointOnSegment and is linked to both items, so moving either
        /// one updates the projection.
        /// </summary>
        private void CreateConstructionPointProjectionFromSelection()
        {
            if (!TryResolveConstructionPointProjectionSelection(GetSelectedItems(), out WorkspaceItem? sourcePoint, out WorkspaceItem? target) ||
                sourcePoint is null || target is null)
            {
                UpdateStatus("Proiezione: seleziona un punto CAD e una geometria lineare.");
                return;
            }

            Point sourcePosition = GetConstructionPointPosition(sourcePoint);
            int targetSegmentIndex = ResolveConstructionConstraintReferenceSegmentIndex(target, sourcePosition);
            if (targetSegmentIndex < 0 || !TryGetConstructionPointSegment(target, targetSegmentIndex, out Point a, out Point b))
            {
                UpdateStatus("Proiezione: non trovo un segmento valido sulla geometria di destinazione.");
                return;
            }

            Point projection = GetClosestPointOnSegment(sourcePosition, a, b);
            SaveStateForUndo(nameof(CreateConstructionPointProjectionFromSelection));
            WorkspaceItem point = CreateConstructionPointItem(projection, ConstructionPointProjection, "Proiezione perpendicolare");
            point.ConstructionPointSourceItemId = sourcePoint.Id;
            point.ConstructionPointSecondSourceItemId = target.Id;
            point.ConstructionPointSecondSourceSegmentIndex = targetSegmentIndex;
            AddWorkspaceItem(point, true, true);
            SelectItem(point);
            UpdateStatus("Punto di proiezione associativo creato.");
        }

        /// <summary>
        /// Splits one segment into N equal parts and creates the N−1 inner points. Each point
        /// stores its fraction along the segment, so N = 4 gives parameters 0.25, 0.5 and 0.75.
        /// Each point stays at its fraction when the segment's endpoints move.
        /// </summary>
        private void CreateConstructionDivisionPointsFromSelection()
        {
            IReadOnlyList<WorkspaceItem> selectedItems = GetSelectedItems();
            WorkspaceItem? target = selectedItems.Count == 1 ? selectedItems[0] : null;
            if (target is null || !IsConstructionPointLinearEntity(target))
            {
                UpdateStatus("Divisione CAD: seleziona una geometria lineare.");
                return;
            }

            int segmentIndex = ResolveConstructionConstraintSourceSegmentIndex(target, _lastContextMenuCanvasPoint);
            if (segmentIndex < 0 || !TryGetConstructionPointSegment(target, segmentIndex, out Point a, out Point b))
            {
                UpdateStatus("Divisione CAD: non trovo un segmento valido vicino al punto del menu.");
                return;
            }

            // The prompt offers a default of 2 within a range of 2–100. If the user cancels, the
            // command ends before any undo state is saved.
            if (!TryPromptConstructionNumericValue("Dividi segmento", "Numero di parti uguali", 2.0, 2.0, 100.0, "parti", out double rawDivisions))
                return;

            // The value is rounded and clamped again, so the result is always a whole number from
            // 2 to 100. For example, 3.6 becomes 4.
            int divisions = Math.Clamp((int)Math.Round(rawDivisions), 2, 100);
            SaveStateForUndo(nameof(CreateConstructionDivisionPointsFromSelection));
            List<WorkspaceItem> created = new();
            for (int division = 1; division < divisions; division++)
            {
                double parameter = division / (double)divisions;
                Point position = new(a.X + (b.X - a.X) * parameter, a.Y + (b.Y - a.Y) * parameter);
                WorkspaceItem point = CreateConstructionPointItem(position, ConstructionPointDivision, $"Divisione {division}/{divisions}");
                point.ConstructionPointSourceItemId = target.Id;
                point.ConstructionPointSourceSegmentIndex = segmentIndex;
                point.ConstructionPointParameter = parameter;
                // Panel and render refreshes are suppressed for each point and done once after the
                // loop, so a 100-part division does not trigger 99 refreshes.
                AddWorkspaceItem(point, updateOperationPanel: false, queueSkiaRefresh: false);
                created.Add(point);
            }

            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            SetSelection(created, created.LastOrDefault());
            UpdateStatus(Loc.F("Status.082", $"Creati {created.Count} punti associativi: segmento diviso in {divisions} parti uguali."));
        }

        /// <summary>
        /// The first construction point in the selection is the source, and the other item by
        /// reference is the target. The target must be linear, which excludes a second construction
        /// point. The outs can be non-null even when this returns false, so callers must check the
        /// return value.
        /// </summary>
        private static bool TryResolveConstructionPointProjectionSelection(
            IReadOnlyList<WorkspaceItem> selected,
            out WorkspaceItem? sourcePoint,
            out WorkspaceItem? target)
        {
            sourcePoint = null;
            target = null;
            if (selected.Count != 2)
                return false;
            WorkspaceItem? resolvedSourcePoint = selected.FirstOrDefault(IsConstructionPoint);
            sourcePoint = resolvedSourcePoint;
            target = selected.FirstOrDefault(item => !ReferenceEquals(item, resolvedSourcePoint));
            return sourcePoint is not null && target is not null && IsConstructionPointLinearEntity(target);
        }

        /// <summary>
        /// Items that IsSpecialConstructionReference accepts act as one segment from (X,Y) to
        /// (X+Width,Y+Height), and segmentIndex is ignored for them. That segment fails when it is
        /// shorter than 1e-4. All other items use the indexed constraint segment.
        /// </summary>
        private bool TryGetConstructionPointSegment(WorkspaceItem item, int segmentIndex, out Point start, out Point end)
        {
            if (IsSpecialConstructionReference(item))
            {
                start = new Point(item.X, item.Y);
                end = new Point(item.X + item.Width, item.Y + item.Height);
                return (end - start).Length >= 1e-4;
            }
            return TryGetConstructionConstraintSegment(item, segmentIndex, out start, out end);
        }

        /// <summary>
        /// Only lines, rectangles and polylines count as linear. Ellipses, circles and construction
        /// points are rejected, so they cannot be midpoint, division or projection targets.
        /// </summary>
        private static bool IsConstructionPointLinearEntity(WorkspaceItem item)
            => item is not null && !IsConstructionPoint(item) && item.Kind is WorkspaceItemKind.Line or WorkspaceItemKind.Rectangle or WorkspaceItemKind.Polyline;

        /// <summary>
        /// Tests every segment of the first item against every segment of the second. Hits within
        /// 0.02 of one already found are dropped, so a crossing exactly at a shared vertex of two
        /// adjacent segments is counted once. Results follow segment order, not distance.
        /// </summary>
        private List<Point> FindConstructionGeometryIntersections(WorkspaceItem first, WorkspaceItem second)
        {
            List<(Point A, Point B)> firstSegments = GetConstructionIntersectionSegments(first);
            List<(Point A, Point B)> secondSegments = GetConstructionIntersectionSegments(second);
            List<Point> result = new();
            foreach ((Point a, Point b) in firstSegments)
            {
                foreach ((Point c, Point d) in secondSegments)
                {
                    if (TryGetCadSnapSegmentIntersection(a, b, c, d, out Point point) &&
                        !result.Any(existing => ArePointsNear(existing, point, 0.02)))
                    {
                        result.Add(point);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Turns the item's tool paths into straight segments and skips zero-length steps. If
        /// building the paths throws, the segments gathered so far are returned, which can mean no
        /// intersections.
        /// </summary>
        private List<(Point A, Point B)> GetConstructionIntersectionSegments(WorkspaceItem item)
        {
            List<(Point A, Point B)> segments = new();
            try
            {
                foreach (List<Point> path in BuildToolPaths(item))
                {
                    for (int i = 1; i < path.Count; i++)
                    {
                        if (!ArePointsNear(path[i - 1], path[i], 0.0001))
                            segments.Add((path[i - 1], path[i]));
                    }
                    // A closing segment is added only for rectangles, ellipses, circles and closed
                    // polylines with more than two path points, and only when the path does not
                    // already end at its start. This avoids a duplicate zero-length edge.
                    if ((item.Kind != WorkspaceItemKind.Line &&
                         (item.Kind is WorkspaceItemKind.Rectangle or WorkspaceItemKind.Ellipse or WorkspaceItemKind.Circle || item.IsClosedPolyline)) &&
                        path.Count > 2 &&
                        !ArePointsNear(path[^1], path[0], 0.0001))
                    {
                        segments.Add((path[^1], path[0]));
                    }
                }
            }
            catch
            {
            }
            return segments;
        }
        /// <summary>
        /// Spreads one change breadth-first. Each dequeued item is re-solved if it is derived, then
        /// every derived point that names it as a first or second source is updated. Only
        /// dependents that actually moved are queued, so their own dependents are visited in turn.
        /// The flag makes nested calls from item updates return at once.
        /// </summary>
        private void ApplyConstructionPointsForChangedItem(WorkspaceItem changedItem)
        {
            if (_isApplyingConstructionPoints || changedItem is null)
                return;
            _isApplyingConstructionPoints = true;
            try
            {
                NormalizeConstructionPoints();
                Queue<WorkspaceItem> queue = new();
                // Ids leave the set when dequeued, so a point can be queued again if a later
                // source moves it a second time.
                HashSet<string> queued = new(StringComparer.Ordinal);
                queue.Enqueue(changedItem);
                queued.Add(changedItem.Id);

                // The guard caps the number of dequeues at max(16, 3·items + 8), for example 38
                // for 10 items. This ends the loop if two points depend on each other and keep
                // moving.
                int guard = Math.Max(16, _workspaceItems.Count * 3 + 8);
                while (queue.Count > 0 && guard-- > 0)
                {
                    WorkspaceItem current = queue.Dequeue();
                    queued.Remove(current.Id);
                    if (IsDerivedConstructionPoint(current))
                        UpdateDerivedConstructionPoint(current, queueVisualRefresh: false);

                    // Dependents are gathered into a list before any of them is updated.
                    foreach (WorkspaceItem dependency in _workspaceItems
                                 .Where(point => IsDerivedConstructionPoint(point) &&
                                         (string.Equals(point.ConstructionPointSourceItemId, current.Id, StringComparison.Ordinal) ||
                                          string.Equals(point.ConstructionPointSecondSourceItemId, current.Id, StringComparison.Ordinal)))
                                 .ToList())
                    {
                        if (!UpdateDerivedConstructionPoint(dependency, queueVisualRefresh: false))
                            continue;
                        if (queued.Add(dependency.Id))
                            queue.Enqueue(dependency);
                    }
                }
            }
            finally
            {
                _isApplyingConstructionPoints = false;
            }
        }

        /// <summary>
        /// Re-solves every derived point in passes until a pass moves nothing, with at most max(2,
        /// items + 1) passes. A chain whose points come before their sources in the list moves only
        /// one link per pass, so it needs one pass per link. The visual refresh runs after the flag
        /// is cleared.
        /// </summary>
        private void ApplyAllPermanentConstructionPoints(bool queueVisualRefresh)
        {
            if (_isApplyingConstructionPoints)
                return;
            _isApplyingConstructionPoints = true;
            try
            {
                NormalizeConstructionPoints();
                int guard = Math.Max(2, _workspaceItems.Count + 1);
                for (int pass = 0; pass < guard; pass++)
                {
                    bool changed = false;
                    foreach (WorkspaceItem point in _workspaceItems.Where(IsDerivedConstructionPoint).ToList())
                        changed |= UpdateDerivedConstructionPoint(point, queueVisualRefresh: false);
                    if (!changed)
                        break;
                }
            }
            finally
            {
                _isApplyingConstructionPoints = false;
            }

            if (queueVisualRefresh)
            {
                RefreshSelectionVisuals();
                QueueSkiaWorkspaceRenderRefresh();
            }
        }

        /// <summary>
        /// Returns true only when the point actually moved by more than 1e-4. An unresolvable point
        /// is added to the broken set and keeps its position. A resolvable one leaves the broken
        /// set, and if it is already in place only its operation visual state is reapplied.
        /// </summary>
        private bool UpdateDerivedConstructionPoint(WorkspaceItem point, bool queueVisualRefresh)
        {
            if (!IsDerivedConstructionPoint(point))
            {
                _brokenConstructionPointIds.Remove(point.Id);
                return false;
            }

            Point current = GetConstructionPointPosition(point);
            if (!TryResolveDerivedConstructionPoint(point, current, out Point resolved))
            {
                _brokenConstructionPointIds.Add(point.Id);
                ApplyOperationVisualState(point);
                return false;
            }

            _brokenConstructionPointIds.Remove(point.Id);
            if ((resolved - current).Length <= 1e-4)
            {
                ApplyOperationVisualState(point);
                return false;
            }
            SetConstructionPointPosition(point, resolved);
            ApplyItemToVisual(point, queueVisualRefresh);
            return true;
        }

        /// <summary>
        /// resolved starts as the current position, so every failure path leaves the point where it
        /// is. The first source is looked up once and shared by all kinds, while intersection and
        /// projection also look up the second source. An unknown kind falls through to false.
        /// </summary>
        private bool TryResolveDerivedConstructionPoint(WorkspaceItem point, Point current, out Point resolved)
        {
            resolved = current;
            WorkspaceItem? source = FindConstructionPointSource(point.ConstructionPointSourceItemId);
            switch (point.ConstructionPointKind)
            {
                case ConstructionPointObjectCenter:
                    if (source is null)
                        return false;
                    resolved = GetConstructionGeometricCenter(source);
                    return true;

                case ConstructionPointSegmentMidpoint:
                    if (source is null || !TryGetConstructionPointSegment(source, point.ConstructionPointSourceSegmentIndex, out Point midpointA, out Point midpointB))
                        return false;
                    resolved = new Point((midpointA.X + midpointB.X) * 0.5, (midpointA.Y + midpointB.Y) * 0.5);
                    return true;

                case ConstructionPointDivision:
                    if (source is null || !TryGetConstructionPointSegment(source, point.ConstructionPointSourceSegmentIndex, out Point divisionA, out Point divisionB))
                        return false;
                    // The stored parameter is clamped to 0–1, so the point always lies on the
                    // segment, between its endpoints inclusive.
                    double parameter = Math.Clamp(point.ConstructionPointParameter, 0.0, 1.0);
                    resolved = new Point(
                        divisionA.X + (divisionB.X - divisionA.X) * parameter,
                        divisionA.Y + (divisionB.Y - divisionA.Y) * parameter);
                    return true;

                case ConstructionPointIntersection:
                    WorkspaceItem? secondIntersectionSource = FindConstructionPointSource(point.ConstructionPointSecondSourceItemId);
                    if (source is null || secondIntersectionSource is null)
                        return false;
                    List<Point> intersections = FindConstructionGeometryIntersections(source, secondIntersectionSource);
                    if (intersections.Count == 0)
                        return false;
                    // Picking the crossing nearest the current position keeps the point on the
                    // same crossing when several exist, instead of jumping to the first one found.
                    resolved = intersections.OrderBy(candidate => (candidate - current).LengthSquared).First();
                    return true;

                case ConstructionPointProjection:
                    WorkspaceItem? projectionTarget = FindConstructionPointSource(point.ConstructionPointSecondSourceItemId);
                    // The projection source must still be a construction point. If that item is no
                    // longer a construction point, the projection counts as broken.
                    if (source is null || projectionTarget is null ||
                        !IsConstructionPoint(source) ||
                        !TryGetConstructionPointSegment(projectionTarget, point.ConstructionPointSecondSourceSegmentIndex, out Point projectionA, out Point projectionB))
                    {
                        return false;
                    }
                    resolved = GetClosestPointOnSegment(GetConstructionPointPosition(source), projectionA, projectionB);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds an item by exact ordinal id with a linear scan. A null or blank id finds nothing.
        /// </summary>
        private WorkspaceItem? FindConstructionPointSource(string? id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;
            return _workspaceItems.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
        }

        /// <summary>
        /// Repairs point definitions before any solving. Broken ids of items that no longer exist
        /// are dropped. Definitions are stripped from items with no kind, or that are not
        /// construction circles. Unknown kinds become free points with their references reset.
        /// Every remaining point gets the standard marker diameter around its unchanged centre and
        /// its locks back.
        /// </summary>
        private void NormalizeConstructionPoints()
        {
            HashSet<string> ids = _workspaceItems.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
            _brokenConstructionPointIds.RemoveWhere(id => !ids.Contains(id));
            foreach (WorkspaceItem item in _workspaceItems)
            {
                if (string.IsNullOrWhiteSpace(item.ConstructionPointKind))
                {
                    ClearConstructionPointDefinition(item);
                    continue;
                }

                if (!item.IsConstructionGeometry || item.Kind != WorkspaceItemKind.Circle)
                {
                    ClearConstructionPointDefinition(item);
                    continue;
                }

                if (!IsKnownConstructionPointKind(item.ConstructionPointKind!))
                {
                    item.ConstructionPointKind = ConstructionPointFree;
                    item.ConstructionPointSourceItemId = null;
                    item.ConstructionPointSecondSourceItemId = null;
                    item.ConstructionPointSourceSegmentIndex = -1;
                    item.ConstructionPointSecondSourceSegmentIndex = -1;
                    item.ConstructionPointParameter = 0.0;
                }

                // The centre is read before the size changes. Otherwise resizing would shift the
                // point by half the size difference.
                Point position = GetConstructionPointPosition(item);
                item.Width = ConstructionPointMarkerDiameterMm;
                item.Height = ConstructionPointMarkerDiameterMm;
                SetConstructionPointPosition(item, position);
                item.LockAspectRatio = true;
                item.LockWidth = true;
                item.LockHeight = true;

                // Only derived points can be broken, so any other point is removed from the broken
                // set here.
                if (!IsDerivedConstructionPoint(item))
                    _brokenConstructionPointIds.Remove(item.Id);
            }
        }

        private static bool IsKnownConstructionPointKind(string kind)
            => kind == ConstructionPointFree ||
               kind == ConstructionPointObjectCenter ||
               kind == ConstructionPointSegmentMidpoint ||
               kind == ConstructionPointIntersection ||
               kind == ConstructionPointProjection ||
               kind == ConstructionPointDivision;

        /// <summary>
        /// Index −1 means "no segment" and matches what the creation paths leave unset.
        /// </summary>
        private static void ClearConstructionPointDefinition(WorkspaceItem item)
        {
            item.ConstructionPointKind = null;
            item.ConstructionPointSourceItemId = null;
            item.ConstructionPointSourceSegmentIndex = -1;
            item.ConstructionPointSecondSourceItemId = null;
            item.ConstructionPointSecondSourceSegmentIndex = -1;
            item.ConstructionPointParameter = 0.0;
        }

        /// <summary>
        /// Called with a removed item's id. It drops that item's own broken entry and marks each
        /// derived point that referenced it as broken. The points keep their positions and
        /// definitions, so they only become broken rather than being deleted.
        /// </summary>
        private void RemoveConstructionPointReferencesForItem(string? itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId))
                return;
            _brokenConstructionPointIds.Remove(itemId);
            foreach (WorkspaceItem point in _workspaceItems.Where(IsDerivedConstructionPoint))
            {
                if (!string.Equals(point.ConstructionPointSourceItemId, itemId, StringComparison.Ordinal) &&
                    !string.Equals(point.ConstructionPointSecondSourceItemId, itemId, StringComparison.Ordinal))
                {
                    continue;
                }
                _brokenConstructionPointIds.Add(point.Id);
                ApplyOperationVisualState(point);
            }
        }

        /// <summary>
        /// Acts only when exactly one construction point is selected and it is derived. It
        /// re-solves that point and reports whether it is broken, was moved, or was already in
        /// place.
        /// </summary>
        private void RefreshSelectedConstructionPoint()
        {
            List<WorkspaceItem> selectedPoints = GetSelectedItems().Where(IsConstructionPoint).ToList();
            WorkspaceItem? selected = selectedPoints.Count == 1 ? selectedPoints[0] : null;
            if (selected is null || !IsDerivedConstructionPoint(selected))
                return;
            bool moved = UpdateDerivedConstructionPoint(selected, queueVisualRefresh: true);
            RefreshSelectionVisuals();
            UpdateStatus(IsConstructionPointBroken(selected)
                ? "Il punto resta nella posizione precedente: una geometria sorgente non è più disponibile o non si interseca."
                : moved ? "Punto CAD aggiornato dal riferimento." : "Punto CAD già allineato al riferimento.");
        }
    }
}
