/*
 * Places a list of planned moves inside a workspace rectangle, one move after another, and writes
 * each result back into the move's Delta and RotationDeltaDegrees. The shape-aware path tries up
 * to four orientations per move and a capped set of candidate origins. It rejects origins whose
 * outline polygon overlaps, or comes closer than the spacing to, an already placed polygon. It
 * keeps the origin with the lowest bounding-growth score. The placedShapes list and usedBounds
 * grow as each move commits, so later moves depend on earlier ones. A second, rectangle-only path
 * packs layout bounds into split free rectangles; the remaining helpers are the polygon, segment
 * and contour geometry both rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WpfPoint = System.Windows.Point;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lower scores are better. The score is dominated by the combined bounding area and its
    /// growth, with tie-breaking by how high and how far left the candidate sits. Example: with
    /// nothing placed, a 10x20 candidate at the workspace's top-left corner in a 100-wide workspace
    /// gives 200*10 + 200*5 + 0 + 30 + 30*0.35 + 20*0.25 = 3045.5, plus the overflow term.
    /// </summary>
    private static double ScoreShapeAwarePlacement(
        Rect candidateBounds,
        Rect usedBounds,
        double placedArea,
        Rect workspaceBounds)
    {
        // An empty usedBounds means nothing has been placed yet, so the candidate alone is the
        // combined box.
        Rect combinedBounds = usedBounds.IsEmpty ? candidateBounds : Rect.Union(usedBounds, candidateBounds);
        // Flooring each side at 1 keeps a zero-width or zero-height box from giving a zero area
        // and an artificially low score.
        double boundingArea = Math.Max(1, combinedBounds.Width) * Math.Max(1, combinedBounds.Height);
        double usedBoundingArea = usedBounds.IsEmpty ? 0 : Math.Max(1, usedBounds.Width) * Math.Max(1, usedBounds.Height);
        double boundingAreaIncrease = Math.Max(0, boundingArea - usedBoundingArea);
        // Counts empty space inside the combined box using rectangle areas of the placed shapes
        // and the candidate, not their polygon areas. It is clamped at zero when those areas add
        // up to more than the box.
        double wastedArea = Math.Max(0, boundingArea - placedArea - candidateBounds.Width * candidateBounds.Height);
        double perimeterProxy = combinedBounds.Width + combinedBounds.Height;
        double longestSide = Math.Max(combinedBounds.Width, combinedBounds.Height);
        const double bottomRowBias = 0.015;
        // Makes the layout's height cost in proportion to the workspace width, so filling a row
        // sideways scores better than stacking downward.
        double bottomRowScore = combinedBounds.Height * Math.Max(1, workspaceBounds.Width) * bottomRowBias;
        double overflow = CalculateWorkspaceOverflow(combinedBounds, workspaceBounds);
        // The million weight makes any overflow outweigh every other term, so a candidate that
        // stays inside always wins over one that spills out.
        double overflowPenalty = overflow * 1_000_000;
        return boundingArea * 10
            + boundingAreaIncrease * 5
            + wastedArea * 1.5
            + bottomRowScore
            + perimeterProxy * 0.35
            + longestSide * 0.25
            + overflowPenalty
            + (candidateBounds.Top - workspaceBounds.Top) * 0.02
            + (candidateBounds.Left - workspaceBounds.Left) * 0.002;
    }
    /// <summary>
    /// Greedy placement from startIndex to the end of ordered. It returns false at the first move
    /// for which no orientation yields a fitting origin. Moves committed before that keep their
    /// Delta and stay in placedShapes and usedBounds, which the caller passes in and sees updated.
    /// </summary>
    private static bool CompleteShapeAwareNestingFast(
        List<PlannedSelectionMove> ordered,
        int startIndex,
        List<NestingPlacedShape> placedShapes,
        Rect workspaceBounds,
        double spacing,
        ref Rect usedBounds)
    {
        // A negative startIndex is clamped to zero.
        for (int orderIndex = Math.Max(0, startIndex); orderIndex < ordered.Count; orderIndex++)
        {
            PlannedSelectionMove move = ordered[orderIndex];
            Rect? bestBounds = null;
            double bestScore = double.PositiveInfinity;
            double bestRotationDelta = 0;
            // Recomputed for every move because placedShapes grows each time a move commits.
            double placedArea = placedShapes.Sum(shape => shape.Bounds.Width * shape.Bounds.Height);
            List<Rect> referenceRects = placedShapes.Select(shape => shape.Bounds).ToList();
            // Only the first four orientations of the packing order are tried, bounding the work
            // per move.
            IReadOnlyList<NestingOrientation> candidateOrientations = OrderNestingOrientationsForPacking(move, usedBounds, workspaceBounds)
                .Take(4)
                .ToList();

            foreach (NestingOrientation orientation in candidateOrientations)
            {
                // LayoutBounds is read after setting the rotation, so its size reflects the
                // orientation being tried.
                move.RotationDeltaDegrees = orientation.RotationDeltaDegrees;
                Rect layoutBounds = move.LayoutBounds;
                // Orientations whose layout collapses to near-zero width or height are skipped
                // rather than placed.
                if (layoutBounds.Width <= 0.0001 || layoutBounds.Height <= 0.0001)
                {
                    continue;
                }

                // At most 320 origins per orientation are scored. Each one is checked against the
                // full polygon test below, which is the costly step.
                IReadOnlyList<WpfPoint> origins = EnumerateNestingCandidatePoints(referenceRects, workspaceBounds, layoutBounds, spacing).Take(320).ToList();
                foreach (WpfPoint origin in origins)
                {
                    Rect candidateBounds = new(origin.X, origin.Y, layoutBounds.Width, layoutBounds.Height);
                    if (!ShapeAwareCandidateFits(move, candidateBounds, placedShapes, workspaceBounds, spacing))
                    {
                        continue;
                    }

                    double score = ScoreShapeAwarePlacement(candidateBounds, usedBounds, placedArea, workspaceBounds);
                    // The strict comparison keeps the first of equally scored candidates, so
                    // earlier orientations and earlier origins win ties.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestBounds = candidateBounds;
                        bestRotationDelta = orientation.RotationDeltaDegrees;
                    }
                }
            }

            if (bestBounds is null)
            {
                return false;
            }

            // The loop leaves the last tried orientation on the move, so the winning rotation is
            // set again before computing the commit.
            move.RotationDeltaDegrees = bestRotationDelta;
            Rect committedLayoutBounds = move.LayoutBounds;
            Rect committedBounds = bestBounds.Value;
            // Delta is the shift from where the layout currently sits to the chosen origin.
            // Example: a layout left edge of 5 and a chosen left of 20 give a Delta X of 15.
            move.Delta = new Vector(
                committedBounds.Left - committedLayoutBounds.Left,
                committedBounds.Top - committedLayoutBounds.Top);
            // The polygon is built after the winning rotation is restored, so it matches the
            // committed orientation.
            placedShapes.Add(BuildNestingPlacedShape(move, committedBounds));
            usedBounds = usedBounds.IsEmpty ? committedBounds : Rect.Union(usedBounds, committedBounds);
        }

        return true;
    }

    /// <summary>
    /// Collects candidate top-left origins for a layout of the given size. It starts with the
    /// workspace corner, then adds alignments against each placed shape, a cross grid of
    /// breakpoints, and finally a regular grid near the occupied area. Every point passes through
    /// AddCandidate, which enforces the workspace bounds and removes near-duplicates. The result is
    /// sorted top-to-bottom, then left-to-right.
    /// </summary>
    private static IReadOnlyList<WpfPoint> EnumerateShapeAwareNestingCandidatePoints(
        PlannedSelectionMove move,
        IReadOnlyList<NestingPlacedShape> placedShapes,
        Rect workspaceBounds,
        Rect layoutBounds,
        double spacing)
    {
        List<WpfPoint> candidates = new();
        // Keys are coordinates at 0.01 resolution, so points closer than that collapse to one.
        HashSet<(long QuantizedX, long QuantizedY)> seen = new();

        void AddCandidate(double x, double y)
        {
            // Rounding to three decimals before storing keeps emitted coordinates stable against
            // floating-point noise from the alignment arithmetic.
            x = Math.Round(x, 3);
            y = Math.Round(y, 3);
            // Rejects origins whose layout would leave the workspace, with a 0.0001 tolerance on
            // each edge.
            if (x < workspaceBounds.Left - 0.0001 ||
                y < workspaceBounds.Top - 0.0001 ||
                x + layoutBounds.Width > workspaceBounds.Right + 0.0001 ||
                y + layoutBounds.Height > workspaceBounds.Bottom + 0.0001)
            {
                return;
            }

            (long quantizedX, long quantizedY) = (
                (long)Math.Round(x * 100, MidpointRounding.AwayFromZero),
                (long)Math.Round(y * 100, MidpointRounding.AwayFromZero));
            // Example: x values 10.001 and 10.004 both quantize to 1000, so the second one is
            // dropped.
            if (!seen.Add((quantizedX, quantizedY)))
            {
                return;
            }

            candidates.Add(new WpfPoint(x, y));
        }

        AddCandidate(workspaceBounds.Left, workspaceBounds.Top);

        List<double> xBreakpoints = new()
        {
            workspaceBounds.Left,
        };
        List<double> yBreakpoints = new()
        {
            workspaceBounds.Top,
        };

        foreach (NestingPlacedShape placedShape in placedShapes)
        {
            Rect shapeBounds = placedShape.Bounds;
            // Horizontal alignments: flush left, centred, flush right, aligned at the quarter and
            // three-quarter points, just right of the shape past the spacing, and just left of it
            // with the spacing.
            double[] xValues =
            {
                shapeBounds.Left,
                GetRectCenterX(shapeBounds) - layoutBounds.Width / 2,
                shapeBounds.Right - layoutBounds.Width,
                shapeBounds.Left + shapeBounds.Width * 0.25 - layoutBounds.Width * 0.25,
                shapeBounds.Left + shapeBounds.Width * 0.75 - layoutBounds.Width * 0.75,
                shapeBounds.Right + spacing,
                shapeBounds.Left - layoutBounds.Width - spacing,
            };
            double[] yValues =
            {
                shapeBounds.Top,
                GetRectCenterY(shapeBounds) - layoutBounds.Height / 2,
                shapeBounds.Bottom - layoutBounds.Height,
                shapeBounds.Top + shapeBounds.Height * 0.25 - layoutBounds.Height * 0.25,
                shapeBounds.Top + shapeBounds.Height * 0.75 - layoutBounds.Height * 0.75,
                shapeBounds.Bottom + spacing,
                shapeBounds.Top - layoutBounds.Height - spacing,
            };

            // All 49 combinations per shape are added without checking the 520 cap, so this phase
            // alone can exceed it when many shapes are placed.
            foreach (double yValue in yValues)
            {
                foreach (double xValue in xValues)
                {
                    AddCandidate(xValue, yValue);
                }
            }

            // Breakpoints mostly repeat the alignments above. The quarter entry uses the shape's
            // quarter line directly, and the three-quarter entry puts the layout's right edge on
            // that line. Crossing the x and y lists below mixes alignments from different shapes.
            xBreakpoints.Add(shapeBounds.Left);
            xBreakpoints.Add(shapeBounds.Right + spacing);
            xBreakpoints.Add(shapeBounds.Left - layoutBounds.Width - spacing);
            xBreakpoints.Add(GetRectCenterX(shapeBounds) - layoutBounds.Width / 2);
            xBreakpoints.Add(shapeBounds.Right - layoutBounds.Width);
            xBreakpoints.Add(shapeBounds.Left + shapeBounds.Width * 0.25);
            xBreakpoints.Add(shapeBounds.Left + shapeBounds.Width * 0.75 - layoutBounds.Width);

            yBreakpoints.Add(shapeBounds.Top);
            yBreakpoints.Add(shapeBounds.Bottom + spacing);
            yBreakpoints.Add(shapeBounds.Top - layoutBounds.Height - spacing);
            yBreakpoints.Add(GetRectCenterY(shapeBounds) - layoutBounds.Height / 2);
            yBreakpoints.Add(shapeBounds.Bottom - layoutBounds.Height);
            yBreakpoints.Add(shapeBounds.Top + shapeBounds.Height * 0.25);
            yBreakpoints.Add(shapeBounds.Top + shapeBounds.Height * 0.75 - layoutBounds.Height);
        }

        // Distinct uses the nesting tolerance comparer before sorting, so nearly equal breakpoints
        // produce one row or column. Both loops stop once 520 candidates exist.
        foreach (double y in yBreakpoints.Distinct(NestingDoubleComparer.Instance).OrderBy(value => value))
        {
            foreach (double x in xBreakpoints.Distinct(NestingDoubleComparer.Instance).OrderBy(value => value))
            {
                AddCandidate(x, y);
                if (candidates.Count >= 520)
                {
                    break;
                }
            }
            if (candidates.Count >= 520)
            {
                break;
            }
        }

        // The grid fill runs only when there are placed shapes and the cap has room left.
        if (placedShapes.Count > 0 && candidates.Count < 520)
        {
            // Rect is a value type, so the in-place Union below changes only this local copy, not
            // the stored shape bounds.
            Rect occupiedBounds = placedShapes[0].Bounds;
            for (int index = 1; index < placedShapes.Count; index++)
            {
                occupiedBounds.Union(placedShapes[index].Bounds);
            }

            // The step is a seventh of the layout's shorter side, held between max(0.5,
            // spacing*0.35) and 4. Example: a 14x28 layout with spacing 2 gives 14/7 = 2, inside
            // the 0.7 to 4 range.
            double gridStep = Math.Clamp(Math.Min(layoutBounds.Width, layoutBounds.Height) / 7.0, Math.Max(0.5, spacing * 0.35), 4.0);
            // The grid extends at most one layout size plus spacing beyond the occupied area, and
            // never past the workspace edge.
            double maximumX = Math.Min(workspaceBounds.Right - layoutBounds.Width, occupiedBounds.Right + layoutBounds.Width + spacing);
            double maximumY = Math.Min(workspaceBounds.Bottom - layoutBounds.Height, occupiedBounds.Bottom + layoutBounds.Height + spacing);
            for (double y = workspaceBounds.Top; y <= maximumY + 0.0001 && candidates.Count < 520; y += gridStep)
            {
                for (double x = workspaceBounds.Left; x <= maximumX + 0.0001 && candidates.Count < 520; x += gridStep)
                {
                    AddCandidate(x, y);
                }
            }
        }

        // Sorting by Y then X means a caller that takes only the first N points gets the topmost,
        // then leftmost, origins.
        return candidates
            .OrderBy(point => point.Y)
            .ThenBy(point => point.X)
            .ToList();
    }

    /// <summary>
    /// Picks at most maximumCount points from a closed polygon in priority order. Concave vertices
    /// come first, then the four extreme vertices, then evenly spaced vertices, then points spread
    /// evenly along the perimeter. Any point within 0.01 of one already chosen is skipped.
    /// </summary>
    private static IReadOnlyList<WpfPoint> SampleNestingContourPoints(IReadOnlyList<WpfPoint> points, int maximumCount)
    {
        if (points.Count == 0 || maximumCount <= 0)
        {
            return Array.Empty<WpfPoint>();
        }

        if (points.Count == 1)
        {
            return new[]
            {
                points[0],
            };
        }

        List<WpfPoint> sampled = new(maximumCount);
        void AddUnique(WpfPoint point)
        {
            if (sampled.Count >= maximumCount)
            {
                return;
            }

            if (sampled.Any(existing => (existing - point).Length <= 0.01))
            {
                return;
            }

            sampled.Add(point);
        }

        // The sign of the signed area gives the winding. A zero-area polygon has no winding, so
        // concave detection is skipped for it.
        double polygonSignedArea = GetNestingPolygonSignedArea(points);
        double orientation = Math.Sign(polygonSignedArea);
        if (Math.Abs(orientation) > 0.0001 && points.Count >= 3)
        {
            List<WpfPoint> concavePoints = new();
            for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
            {
                WpfPoint previous = points[(pointIndex - 1 + points.Count) % points.Count];
                WpfPoint current = points[pointIndex];
                WpfPoint next = points[(pointIndex + 1) % points.Count];
                // The cross product of the incoming and outgoing edges has the same sign as the
                // winding at convex vertices. An opposite sign marks a reflex (concave) vertex;
                // collinear vertices near zero are ignored.
                double cross = NestingCross(current - previous, next - current);
                if (Math.Abs(cross) > 0.0001 && Math.Sign(cross) != Math.Sign(orientation))
                {
                    concavePoints.Add(current);
                }
            }

            // Concave points get up to half the budget, but at least 2, and are spread evenly over
            // the concave list. Example: maximumCount 20 with 30 concave vertices gives a budget
            // of 10, taking indices 0, 3, 6 through 27.
            int concaveBudget = Math.Min(concavePoints.Count, Math.Max(2, maximumCount / 2));
            for (int index = 0; index < concaveBudget; index++)
            {
                int sourceIndex = (int)Math.Floor((double)index * concavePoints.Count / concaveBudget);
                AddUnique(concavePoints[Math.Min(concavePoints.Count - 1, sourceIndex)]);
            }
        }

        // Leftmost, rightmost, topmost and bottommost vertices, each with a tie-break on the other
        // axis, so the sample keeps the outline's extent.
        AddUnique(points.OrderBy(point => point.X).ThenBy(point => point.Y).First());
        AddUnique(points.OrderByDescending(point => point.X).ThenBy(point => point.Y).First());
        AddUnique(points.OrderBy(point => point.Y).ThenBy(point => point.X).First());
        AddUnique(points.OrderByDescending(point => point.Y).ThenBy(point => point.X).First());

        // Targets three quarters of maximumCount, at least 4 and never more than maximumCount. The
        // loop condition counts points already sampled, so concave and extreme points use up part
        // of this budget. Example: maximumCount 20 gives 15.
        int uniformBudget = Math.Min(maximumCount, Math.Max(4, maximumCount * 3 / 4));
        for (int index = 0; index < uniformBudget && sampled.Count < uniformBudget; index++)
        {
            int sourceIndex = (int)Math.Floor((double)index * points.Count / uniformBudget);
            AddUnique(points[Math.Min(points.Count - 1, sourceIndex)]);
        }

        if (sampled.Count >= maximumCount)
        {
            return sampled;
        }

        // Edge lengths include the closing edge from the last vertex back to the first.
        double[] edgeLengths = new double[points.Count];
        double totalLength = 0;
        for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
        {
            double length = (points[(pointIndex + 1) % points.Count] - points[pointIndex]).Length;
            edgeLengths[pointIndex] = length;
            totalLength += length;
        }

        if (totalLength <= 0.0001)
        {
            return sampled;
        }

        // Distances sit at the midpoints of equal arcs. Example: a perimeter of 100 with a target
        // of 10 samples at 5, 15 and so on up to 95.
        int sampleTarget = Math.Max(maximumCount, 8);
        for (int index = 0; index < sampleTarget && sampled.Count < maximumCount; index++)
        {
            double distance = totalLength * (index + 0.5) / sampleTarget;
            double travelled = 0;
            for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
            {
                double edgeLength = edgeLengths[pointIndex];
                // Choosing the last edge unconditionally catches distances that slightly exceed
                // the summed lengths through rounding.
                if (distance <= travelled + edgeLength || pointIndex == points.Count - 1)
                {
                    WpfPoint a = points[pointIndex];
                    WpfPoint b = points[(pointIndex + 1) % points.Count];
                    // Zero-length edges use their start vertex instead of dividing by a near-zero
                    // length.
                    double fraction = edgeLength <= 0.0001 ? 0 : Math.Clamp((distance - travelled) / edgeLength, 0, 1);
                    AddUnique(new WpfPoint(
                        a.X + (b.X - a.X) * fraction,
                        a.Y + (b.Y - a.Y) * fraction));
                    break;
                }

                travelled += edgeLength;
            }
        }

        return sampled;
    }
    /// <summary>
    /// A candidate fits only if its bounds lie inside the workspace (with 0.0001 tolerance) and its
    /// polygon neither overlaps nor comes closer than spacing to any placed polygon. Inflated
    /// bounding boxes serve as a cheap pre-check, so the polygon tests run only for nearby shapes.
    /// </summary>
    private static bool ShapeAwareCandidateFits(
        PlannedSelectionMove move,
        Rect candidateBounds,
        IReadOnlyList<NestingPlacedShape> placedShapes,
        Rect workspaceBounds,
        double spacing)
    {
        if (candidateBounds.Left < workspaceBounds.Left - 0.0001 ||
            candidateBounds.Top < workspaceBounds.Top - 0.0001 ||
            candidateBounds.Right > workspaceBounds.Right + 0.0001 ||
            candidateBounds.Bottom > workspaceBounds.Bottom + 0.0001)
        {
            return false;
        }

        NestingPlacedShape candidateShape = BuildNestingPlacedShape(move, candidateBounds);
        Rect candidateReserveBounds = InflateRectForNestingSpacing(candidateShape.Bounds, spacing);
        foreach (NestingPlacedShape placedShape in placedShapes)
        {
            Rect placedReserveBounds = InflateRectForNestingSpacing(placedShape.Bounds, spacing);
            if (!candidateReserveBounds.IntersectsWith(placedReserveBounds))
            {
                continue;
            }

            // The distance check only measures edge to edge, so the intersection test is what
            // catches one polygon lying wholly inside another.
            if (NestingPolygonsIntersect(candidateShape.Points, placedShape.Points) ||
                GetMinimumDistanceBetweenPolygons(candidateShape.Points, placedShape.Points) < spacing - 0.0001)
            {
                return false;
            }
        }

        return true;
    }

    private static NestingPlacedShape BuildNestingPlacedShape(PlannedSelectionMove move, Rect placedBounds)
    {
        return new NestingPlacedShape(placedBounds, BuildNestingPolygon(move, placedBounds));
    }

    /// <summary>
    /// A contour of at least three points is moved from the orientation's own bounds to the placed
    /// bounds. Otherwise a multi-item move becomes a rectangle, an ellipse-like single item becomes
    /// a 28-sided polygon, and anything else becomes its bounds rectangle.
    /// </summary>
    private static List<WpfPoint> BuildNestingPolygon(PlannedSelectionMove move, Rect bounds)
    {
        NestingOrientation orientation = move.CurrentOrientation;
        if (orientation.ContourPoints is { Count: >= 3 })
        {
            Vector placementDelta = new(bounds.Left - orientation.Bounds.Left, bounds.Top - orientation.Bounds.Top);
            return orientation.ContourPoints
                .Select(point => point + placementDelta)
                .ToList();
        }

        if (move.Items.Count != 1)
        {
            return BuildRectanglePolygon(bounds);
        }

        WorkspaceItem item = move.Item;
        if (IsNestingEllipseLike(move, bounds))
        {
            return BuildEllipsePolygon(bounds, 28);
        }

        return BuildRectanglePolygon(bounds);
    }

    /// <summary>
    /// Circles always count as ellipse-like. An ellipse counts when its sides differ by at most 8%
    /// of the longer one, or when its total rotation is a whole number of quarter turns, so its
    /// axes line up with the bounds. Example: 100x93 gives 7/100 = 0.07, which counts.
    /// </summary>
    private static bool IsNestingEllipseLike(PlannedSelectionMove move, Rect bounds)
    {
        WorkspaceItem item = move.Item;
        if (item.Kind == WorkspaceItemKind.Circle)
        {
            return true;
        }

        if (item.Kind == WorkspaceItemKind.Ellipse)
        {
            double maximumDimension = Math.Max(bounds.Width, bounds.Height);
            if (maximumDimension <= 0.0001)
            {
                return false;
            }

            if (Math.Abs(bounds.Width - bounds.Height) / maximumDimension <= 0.08)
            {
                return true;
            }

            return TryGetNestingQuarterTurns(item.RotationDegrees + move.RotationDeltaDegrees, out _);
        }

        return false;
    }

    /// <summary>
    /// Vertices lie on the ellipse inscribed in the bounds, starting at the right-middle point. The
    /// output has exactly segments points; the max with 12 affects only the initial capacity. Radii
    /// are floored at 0.001 so a flat bounds still yields distinct points.
    /// </summary>
    private static List<WpfPoint> BuildEllipsePolygon(Rect bounds, int segments)
    {
        List<WpfPoint> points = new(Math.Max(12, segments));
        double centerX = GetRectCenterX(bounds);
        double centerY = GetRectCenterY(bounds);
        double radiusX = Math.Max(0.001, bounds.Width / 2);
        double radiusY = Math.Max(0.001, bounds.Height / 2);

        for (int segmentIndex = 0; segmentIndex < segments; segmentIndex++)
        {
            double angle = Math.PI * 2 * segmentIndex / segments;
            points.Add(new WpfPoint(
                centerX + Math.Cos(angle) * radiusX,
                centerY + Math.Sin(angle) * radiusY));
        }

        return points;
    }

    /// <summary>
    /// Corners run top-left, top-right, bottom-right, bottom-left, which is clockwise on screen
    /// because Y grows downward.
    /// </summary>
    private static List<WpfPoint> BuildRectanglePolygon(Rect bounds)
    {
        return new List<WpfPoint>
        {
            new(bounds.Left, bounds.Top),
            new(bounds.Right, bounds.Top),
            new(bounds.Right, bounds.Bottom),
            new(bounds.Left, bounds.Bottom),
        };
    }

    /// <summary>
    /// Succeeds when the angle is within 0.01 degrees of a multiple of 90, giving that multiple
    /// modulo 4. Example: a normalized 359.995 rounds to 4, which wraps to 0; the raw gap of
    /// 359.995 folds to 0.005, so it succeeds with 0 quarter turns.
    /// </summary>
    private static bool TryGetNestingQuarterTurns(double rotationDegrees, out int quarterTurns)
    {
        double normalized = NormalizeDegrees(rotationDegrees);
        int rounded = (int)Math.Round(normalized / 90.0) % 4;
        double target = rounded * 90.0;
        double delta = Math.Abs(normalized - target);
        // Folds the gap across the 0/360 seam so angles just below 360 match 0.
        delta = Math.Min(delta, Math.Abs(360.0 - delta));
        if (delta > 0.01)
        {
            quarterTurns = 0;
            return false;
        }

        quarterTurns = rounded;
        return true;
    }

    /// <summary>
    /// Requires at least one item, at least one orientation, and original bounds that are not
    /// degenerate in either direction.
    /// </summary>
    private static bool CanUseShapeAwareNestingContour(PlannedSelectionMove move)
    {
        return move.Items.Count > 0 &&
            move.NestingOrientations.Count > 0 &&
            move.OriginalBounds.Width > 0.0001 &&
            move.OriginalBounds.Height > 0.0001;
    }

    /// <summary>
    /// Polygons with fewer than three points never intersect. Otherwise every edge pair is tested
    /// (cost grows as the product of the vertex counts). If no edges cross, one polygon may still
    /// contain the other, which checking one vertex of each against the other detects.
    /// </summary>
    private static bool NestingPolygonsIntersect(
        IReadOnlyList<WpfPoint> polygonA,
        IReadOnlyList<WpfPoint> polygonB)
    {
        if (polygonA.Count < 3 || polygonB.Count < 3)
        {
            return false;
        }

        for (int a = 0; a < polygonA.Count; a++)
        {
            WpfPoint a1 = polygonA[a];
            WpfPoint a2 = polygonA[(a + 1) % polygonA.Count];
            for (int b = 0; b < polygonB.Count; b++)
            {
                WpfPoint b1 = polygonB[b];
                WpfPoint b2 = polygonB[(b + 1) % polygonB.Count];
                if (SegmentsIntersect(a1, a2, b1, b2))
                {
                    return true;
                }
            }
        }

        return PointInsideNestingPolygon(polygonA[0], polygonB) ||
            PointInsideNestingPolygon(polygonB[0], polygonA);
    }

    /// <summary>
    /// Casts a horizontal ray toward +X and toggles on each crossing. A point on an edge counts as
    /// inside. The half-open Y test counts a shared vertex once and guarantees the division below
    /// never has equal Y values.
    /// </summary>
    private static bool PointInsideNestingPolygon(WpfPoint point, IReadOnlyList<WpfPoint> polygon)
    {
        bool inside = false;
        for (int index = 0, previousIndex = polygon.Count - 1; index < polygon.Count; previousIndex = index++)
        {
            WpfPoint current = polygon[index];
            WpfPoint previous = polygon[previousIndex];
            if (Math.Abs(NestingCross(current - previous, point - previous)) <= 0.0001 &&
                PointOnSegment(point, previous, current))
            {
                return true;
            }

            if ((previous.Y > point.Y) != (current.Y > point.Y) &&
                previous.X + (point.Y - previous.Y) * (current.X - previous.X) / (current.Y - previous.Y) >= point.X - 0.0001)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Measures only edge to edge, so an empty polygon gives infinity and a polygon inside another
    /// still reports its gap to the outer edges. Returns 0 as soon as any pair touches.
    /// </summary>
    private static double GetMinimumDistanceBetweenPolygons(
        IReadOnlyList<WpfPoint> polygonA,
        IReadOnlyList<WpfPoint> polygonB)
    {
        double minimum = double.PositiveInfinity;
        for (int a = 0; a < polygonA.Count; a++)
        {
            WpfPoint a1 = polygonA[a];
            WpfPoint a2 = polygonA[(a + 1) % polygonA.Count];
            for (int b = 0; b < polygonB.Count; b++)
            {
                WpfPoint b1 = polygonB[b];
                WpfPoint b2 = polygonB[(b + 1) % polygonB.Count];
                minimum = Math.Min(minimum, DistanceSegmentToSegment(a1, a2, b1, b2));
                if (minimum <= 0.0001)
                {
                    return 0;
                }
            }
        }

        return minimum;
    }

    /// <summary>
    /// When two segments do not cross, their closest approach always involves an endpoint of one of
    /// them, so four point-to-segment distances cover every case.
    /// </summary>
    private static double DistanceSegmentToSegment(WpfPoint a1, WpfPoint a2, WpfPoint b1, WpfPoint b2)
    {
        if (SegmentsIntersect(a1, a2, b1, b2))
        {
            return 0;
        }

        return Math.Min(
            Math.Min(
                NestingDistancePointToSegment(a1, b1, b2),
                NestingDistancePointToSegment(a2, b1, b2)),
            Math.Min(
                NestingDistancePointToSegment(b1, a1, a2),
                NestingDistancePointToSegment(b2, a1, a2)));
    }

    /// <summary>
    /// The strict sign tests catch proper crossings. The tolerance branch catches touching and
    /// collinear overlaps, where an endpoint lies on the other segment's line and within its
    /// extent.
    /// </summary>
    private static bool SegmentsIntersect(WpfPoint a1, WpfPoint a2, WpfPoint b1, WpfPoint b2)
    {
        double d1 = NestingCross(b2 - b1, a1 - b1);
        double d2 = NestingCross(b2 - b1, a2 - b1);
        double d3 = NestingCross(a2 - a1, b1 - a1);
        double d4 = NestingCross(a2 - a1, b2 - a1);

        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
            ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
        {
            return true;
        }

        return (Math.Abs(d1) <= 0.0001 && PointOnSegment(a1, b1, b2)) ||
            (Math.Abs(d2) <= 0.0001 && PointOnSegment(a2, b1, b2)) ||
            (Math.Abs(d3) <= 0.0001 && PointOnSegment(b1, a1, a2)) ||
            (Math.Abs(d4) <= 0.0001 && PointOnSegment(b2, a1, a2));
    }

    /// <summary>
    /// Checks only the segment's bounding box with tolerance. It is meaningful as an on-segment
    /// test only because both callers first confirm collinearity through a near-zero cross product.
    /// </summary>
    private static bool PointOnSegment(WpfPoint point, WpfPoint a, WpfPoint b)
    {
        return point.X >= Math.Min(a.X, b.X) - 0.0001 &&
            point.X <= Math.Max(a.X, b.X) + 0.0001 &&
            point.Y >= Math.Min(a.Y, b.Y) - 0.0001 &&
            point.Y <= Math.Max(a.Y, b.Y) + 0.0001;
    }

    /// <summary>
    /// Projects the point onto the segment's line and clamps the fraction to [0,1], so points
    /// beyond an end measure to that endpoint. A near-zero-length segment is treated as its start
    /// point.
    /// </summary>
    private static double NestingDistancePointToSegment(WpfPoint point, WpfPoint a, WpfPoint b)
    {
        Vector ab = b - a;
        double lengthSquared = ab.LengthSquared;
        if (lengthSquared <= 0.000001)
        {
            return (point - a).Length;
        }

        double fraction = Dot(point - a, ab) / lengthSquared;
        fraction = Math.Clamp(fraction, 0, 1);
        WpfPoint projected = new(a.X + ab.X * fraction, a.Y + ab.Y * fraction);
        return (point - projected).Length;
    }

    private static double Dot(Vector a, Vector b) => a.X * b.X + a.Y * b.Y;

    /// <summary>
    /// The z component of the 2D cross product. Its sign tells which way b turns from a, and it is
    /// zero when they are parallel.
    /// </summary>
    private static double NestingCross(Vector a, Vector b) => a.X * b.Y - a.Y * b.X;

    /// <summary>
    /// Rectangle-only packing without rotation. Each move's layout bounds is tried at the top-left
    /// of every free rectangle, and the one leaving the smallest short-side remainder wins. The
    /// area the placed rectangle occupies is then cut out of the free list, and contained
    /// rectangles are pruned. Returns false on an empty list, a degenerate workspace or layout, or
    /// a move with no fitting free rectangle; earlier moves keep their Delta.
    /// </summary>
    private static bool ApplyMaxRectsNestingLayout(
        List<PlannedSelectionMove> ordered,
        Rect workspaceBounds,
        double spacing)
    {
        if (ordered.Count == 0 || workspaceBounds.Width <= 0.0001 || workspaceBounds.Height <= 0.0001)
        {
            return false;
        }

        List<Rect> freeRectangles = new()
        {
            workspaceBounds,
        };
        List<Rect> placedRects = new();

        foreach (PlannedSelectionMove move in ordered)
        {
            Rect layoutBounds = move.LayoutBounds;
            if (layoutBounds.Width <= 0.0001 || layoutBounds.Height <= 0.0001)
            {
                return false;
            }

            Rect? bestBounds = null;
            double bestScore = double.PositiveInfinity;
            foreach (Rect freeRect in freeRectangles)
            {
                if (layoutBounds.Width > freeRect.Width + 0.0001 ||
                    layoutBounds.Height > freeRect.Height + 0.0001)
                {
                    continue;
                }

                Rect candidateBounds = new(
                    freeRect.Left,
                    freeRect.Top,
                    layoutBounds.Width,
                    layoutBounds.Height);
                if (!NestingCandidateFits(candidateBounds, placedRects, workspaceBounds, spacing))
                {
                    continue;
                }

                // Example: a 50x30 free rectangle and a 40x25 layout leave 10 and 5, so short is
                // 5, long is 10 and the area left is 1500 - 1000 = 500. The short side's weight of
                // 1000 dominates the score.
                double leftover = Math.Max(0, freeRect.Width - layoutBounds.Width);
                double extraHeight = Math.Max(0, freeRect.Height - layoutBounds.Height);
                double shortLeft = Math.Min(leftover, extraHeight);
                double longLeft = Math.Max(leftover, extraHeight);
                double areaLeft = freeRect.Width * freeRect.Height - layoutBounds.Width * layoutBounds.Height;
                // The union of all placed rectangles is rebuilt for every candidate, so this
                // step's cost grows with the number placed.
                Rect combinedBounds = placedRects.Count == 0
                    ? candidateBounds
                    : Rect.Union(GetPlannedRectsBounds(placedRects), candidateBounds);
                double boundingArea = Math.Max(1, combinedBounds.Width) * Math.Max(1, combinedBounds.Height);
                double score = shortLeft * 1000
                    + longLeft * 10
                    + areaLeft * 0.15
                    + boundingArea * 0.02
                    + (candidateBounds.Top - workspaceBounds.Top) * 0.01
                    + (candidateBounds.Left - workspaceBounds.Left) * 0.001;
                if (score < bestScore)
                {
                    bestScore = score;
                    bestBounds = candidateBounds;
                }
            }

            if (bestBounds is null)
            {
                return false;
            }

            Rect placedBounds = bestBounds.Value;
            move.Delta = new Vector(placedBounds.Left - layoutBounds.Left, placedBounds.Top - layoutBounds.Top);
            placedRects.Add(placedBounds);
            // The occupied area, not the bare placed bounds, is cut from the free list, so later
            // placements keep their distance from this one.
            Rect occupiedBounds = GetNestingOccupiedBounds(placedBounds, workspaceBounds, spacing);
            SplitFreeRectanglesAroundOccupiedArea(freeRectangles, occupiedBounds);
            PruneFreeRectangles(freeRectangles);
        }

        return true;
    }

    /// <summary>
    /// Returns Rect.Empty for no rectangles, otherwise the union of all of them.
    /// </summary>
    private static Rect GetPlannedRectsBounds(IReadOnlyList<Rect> rects)
    {
        if (rects.Count == 0)
        {
            return Rect.Empty;
        }

        Rect bounds = rects[0];
        for (int index = 1; index < rects.Count; index++)
        {
            bounds = Rect.Union(bounds, rects[index]);
        }

        return bounds;
    }
}
