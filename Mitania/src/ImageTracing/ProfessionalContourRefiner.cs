/*
 * Turns a closed pixel contour from OpenCV into a smoother, sparser polyline and measures how far
 * the result strays from its input. TryRefineClosedContour runs a fixed pipeline: near-duplicate
 * removal, arc-length resampling, corner detection, a masked Taubin smoothing, corner-preserving
 * Douglas–Peucker simplification, winding correction and then a fidelity gate. EvaluateFidelity
 * compares the deduplicated input with the candidate by two-way sampled distances plus area,
 * perimeter and bounding-box drift, and IsSafe turns those numbers into a per-mode pass or fail.
 * Corner indices are found once on the resampled list and reused by later steps, so every step
 * before simplification must keep the point count unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace Mitania.ImageTracing;

/// <summary>
/// Last-stage cleanup for canny contours.
///
/// This class intentionally does not invent a new outline. It keeps points that lie on meaningful
/// corners and then applies a conservative, corner-protected Taubin polish.
/// The original contour is used as the geometric truth: the refined version is rejected if it
/// drifts from that truth too far.
/// </summary>
internal static class ProfessionalContourRefiner
{
    /// <summary>
    /// Distances are in pixels; the two drift ratios are fractions of the reference value, so 0.015
    /// means 1.5 percent.
    /// </summary>
    internal readonly record struct FidelityMetrics(
        double RmsDistancePx,
        double MaxDistancePx,
        double RelativeAreaDrift,
        double RelativePerimeterDrift,
        double BoundsDriftPx);

    public static bool TryRefineClosedContour(
        IReadOnlyList<Point> rawContour,
        ImageTraceOptions options,
        ImageTraceMode mode,
        out List<TracePoint> refined,
        out FidelityMetrics metrics)
    {
        // Callers get the unrefined points whenever this returns false, and metrics stay zeroed on
        // every early exit before the fidelity check.
        refined = rawContour.Select(p => new TracePoint(p.X, p.Y)).ToList();
        metrics = default;

        if (rawContour.Count < 12)
            return false;

        // Deliberately light: OpenCV already pixel-aligns the lines.
        var deduped = RemoveNearDuplicates(refined, minimumSpacing: 0.05, closed: true);
        if (deduped.Count < 10)
            return false;

        var smoothingProfile = mode switch
        {
            ImageTraceMode.Silhouette             => 0.48,
            ImageTraceMode.SilhouetteWithDetails  => 0.40,
            ImageTraceMode.LineArt                => 0.30,
            _                                     => 0.46
        };

        // A touch denser than the raw pixel contour, but sparse enough to avoid re-introducing
        // one-pixel staircases that produce visible nodes after simplification.
        var resampleSpacing = smoothingProfile;
        // The spacing is the larger of the mode profile and the clamped option. For LineArt (0.30)
        // with MinPointSpacingPx 1.0 it becomes 0.55; with 0.2 the option gives 0.11, which clamps
        // to 0.18, so 0.30 wins.
        resampleSpacing = Math.Max(resampleSpacing, Math.Clamp(options.MinPointSpacingPx * 0.55, 0.18, 0.78));
        var sampled = ResampleClosed(deduped, resampleSpacing);
        if (sampled.Count < 10)
            return false;

        // Corner indices refer to positions in sampled; the smoothing passes keep the same count,
        // so the indices stay valid for polished too.
        var corners = DetectStableCorners(sampled, mode);
        // A radius of 3 freezes seven consecutive points around each corner, wrapping across the
        // start of the loop.
        var protectedMask = BuildProtectedMask(sampled.Count, corners, radius: mode == ImageTraceMode.LineArt ? 2 : 3);

        // Each Taubin pass builds a new list, so sampled keeps its pre-smoothing positions for the
        // corner restore below.
        var polished = sampled;
        var iterations = mode switch
        {
            ImageTraceMode.Silhouette             => 2,
            ImageTraceMode.SilhouetteWithDetails  => 2,
            ImageTraceMode.LineArt                => 1,
            _                                     => 1
        };

        for (var i = 0; i < iterations; i++)
            polished = AdaptiveTaubinPass(polished, protectedMask, mode);

        // Corners are re-materialized from the source pixel contour after smoothing. This prevents
        // even slight corner erosion from lowering the imported SVG fidelity.
        foreach (var index in corners)
        {
            if (index >= 0 && index < polished.Count)
                polished[index] = sampled[index];
        }

        // For Silhouette, SimplifyTolerancePx 1.0 gives 0.34, while 2.0 gives 0.68, which clamps
        // to 0.52.
        double tolerance = mode switch
        {
            ImageTraceMode.Silhouette             => Math.Clamp(options.SimplifyTolerancePx * 0.34, 0.16, 0.52),
            ImageTraceMode.SilhouetteWithDetails  => Math.Clamp(options.SimplifyTolerancePx * 0.28, 0.12, 0.42),
            ImageTraceMode.LineArt                => Math.Clamp(options.SimplifyTolerancePx * 0.20, 0.07, 0.28),
            _                                     => Math.Clamp(options.SimplifyTolerancePx * 0.30, 0.12, 0.48)
        };

        // Crucially, simplify the refined polyline but keep every stable corner. Without this the
        // last stage could erase the very fidelity it just polished.
        var simplified = SimplifyClosedPreservingCorners(polished, corners, tolerance);
        // With a spacing of 0.46 this drops points closer than 0.138 px to the last kept point.
        simplified = RemoveNearDuplicates(simplified, minimumSpacing: Math.Max(0.08, resampleSpacing * 0.30), closed: true);
        if (simplified.Count < 3)
            return false;

        // The shoelace areas have opposite signs when the windings differ, so reversing keeps the
        // output in the raw contour's direction.
        if (SignedArea(deduped) * SignedArea(simplified) < 0)
            simplified.Reverse();

        // On a failed gate the metrics stay set, so callers can see which measure was exceeded.
        metrics = EvaluateFidelity(deduped, simplified);
        if (!IsSafe(metrics, mode, options))
            return false;

        refined = simplified;
        return true;
    }

    public static FidelityMetrics EvaluateFidelity(
        IReadOnlyList<TracePoint> reference,
        IReadOnlyList<TracePoint> candidate)
    {
        // Too few points yields worst-case metrics, which never pass IsSafe.
        if (reference.Count < 3 || candidate.Count < 3)
            return new FidelityMetrics(double.MaxValue, double.MaxValue, 1, 1, double.MaxValue);

        // Forward measures how far input points sit from the candidate outline; reverse catches
        // candidate points that stray from the input. Both are pooled into one RMS.
        var forward = SampleDistance(reference, candidate, 320);
        var reverse = SampleDistance(candidate, reference, 220);
        int sampleCount = Math.Max(1, forward.samples + reverse.samples);
        var rms = Math.Sqrt((forward.sumSquared + reverse.sumSquared) / sampleCount);
        var max = Math.Max(forward.max, reverse.max);

        double referenceArea = Math.Abs(SignedArea(reference));
        double candidateArea = Math.Abs(SignedArea(candidate));
        // A near-zero reference area reports no drift instead of dividing by zero. Example: areas
        // 1000 and 985 give 0.015.
        double areaDrift = referenceArea <= 0.0001 ? 0 : Math.Abs(candidateArea - referenceArea) / referenceArea;

        double referencePerimeter = ClosedPerimeter(reference);
        double candidatePerimeter = ClosedPerimeter(candidate);
        double perimeterDrift = referencePerimeter <= 0.0001 ? 0 : Math.Abs(candidatePerimeter - referencePerimeter) / referencePerimeter;

        var referenceBounds = GetBounds(reference);
        var candidateBounds = GetBounds(candidate);
        // The largest shift of any of the four box edges, so moving only the right edge by 0.6 px
        // reports 0.6.
        var boundsDrift = Math.Max(Math.Max(Math.Abs(referenceBounds.MinX - candidateBounds.MinX), Math.Abs(referenceBounds.MaxX - candidateBounds.MaxX)),
                                    Math.Max(Math.Abs(referenceBounds.MinY - candidateBounds.MinY), Math.Abs(referenceBounds.MaxY - candidateBounds.MaxY)));

        return new FidelityMetrics(rms, max, areaDrift, perimeterDrift, boundsDrift);
    }

    private static bool IsSafe(FidelityMetrics metrics, ImageTraceMode mode, ImageTraceOptions options)
    {
        // The clamp keeps extreme option values from widening or shrinking the distance allowance
        // without limit.
        var clampedTolerance = Math.Clamp(options.SimplifyTolerancePx, 0.10, 4.0);
        // Silhouette falls to the default branch. Tolerance 1.0 gives max(1.0, 1.08) = 1.08;
        // tolerance 4.0 gives 4.32, cut by the cap below to 1.4; LineArt at 0.5 gives 0.72.
        var maxAllowedDistance = mode switch
        {
            ImageTraceMode.SilhouetteWithDetails  => Math.Max(0.88, clampedTolerance * 1.0),
            ImageTraceMode.LineArt                => Math.Max(0.72, clampedTolerance * 0.9),
            _                                     => Math.Max(1.0, clampedTolerance * 1.08)
        };

        // The mode cap keeps the allowance conservative even when the simplify tolerance is large.
        maxAllowedDistance = Math.Min(maxAllowedDistance, mode == ImageTraceMode.LineArt ? 1.15 : 1.4);

        var maxRms = mode switch
        {
            ImageTraceMode.SilhouetteWithDetails  => 0.42,
            ImageTraceMode.LineArt                => 0.34,
            _                                     => 0.50
        };

        var maxArea = mode switch
        {
            ImageTraceMode.SilhouetteWithDetails  => 0.020,
            ImageTraceMode.LineArt                => 0.025,
            _                                     => 0.018
        };

        var maxPerimeter = mode switch
        {
            ImageTraceMode.SilhouetteWithDetails  => 0.065,
            ImageTraceMode.LineArt                => 0.075,
            _                                     => 0.060
        };

        // Bounds drift caps extend the truth-based gate so the outline cannot drift out of
        // its original extent even when the per-point RMS still looks acceptable.
        var maxBoundsDrift = 0.85;

        // Every measure must pass; a single breach rejects the refinement.
        return metrics.RmsDistancePx <= maxRms
            && metrics.MaxDistancePx <= maxAllowedDistance
            && metrics.RelativeAreaDrift <= maxArea
            && metrics.RelativePerimeterDrift <= maxPerimeter
            && metrics.BoundsDriftPx <= maxBoundsDrift;
    }

    /// <summary>
    /// A point is a corner when its turn is sharp over both a short and a longer neighbourhood and
    /// it is the strongest such point nearby.
    /// </summary>
    private static HashSet<int> DetectStableCorners(IReadOnlyList<TracePoint> points, ImageTraceMode mode)
    {
        int count = points.Count;
        var result = new HashSet<int>();
        if (count < 12)
            return result;

        // LineArt uses tighter windows and a higher angle threshold; Silhouette keeps a wider
        // window while still ignoring tiny stair-steps.
        int lag = mode == ImageTraceMode.LineArt ? 2 : 3;
        int span = mode == ImageTraceMode.LineArt ? 6 : 7;
        var minAngle = mode switch
        {
            ImageTraceMode.Silhouette               => 43.0,
            ImageTraceMode.SilhouetteWithDetails    => 48.0,
            ImageTraceMode.LineArt                  => 56.0,
            _                                       => 48.0
        };

        // Keep the raw corner prominence separately so the window test below cannot be biased by
        // a corner being a little nearer to one side of its local window.
        var prominence = new double[count];
        for (int i = 0; i < count; i++)
        {
            // TurnDegrees is 0 on a straight run and 90 at a right angle. The local and broad
            // turns use neighbours lag and span steps away, wrapping around the loop.
            var local = TurnDegrees(points[Wrap(i - lag, count)], points[i], points[Wrap(i + lag, count)]);
            var broad = TurnDegrees(points[Wrap(i - span, count)], points[i], points[Wrap(i + span, count)]);

            // Example in SilhouetteWithDetails (48°): broad 60 and local 40 pass, since 40 ≥
            // 24.96, giving prominence 60·0.68 + 40·0.32 = 53.6. Points that fail keep 0 and are
            // skipped.
            if (broad >= minAngle && local >= minAngle * 0.52)
                prominence[i] = broad * 0.68 + local * 0.32;
        }

        // The lag is at least 2 in both modes, so the peak window equals the lag.
        int window = Math.Max(2, lag);
        for (int i = 0; i < count; i++)
        {
            if (prominence[i] <= 0)
                continue;

            bool isLocalPeak = true;
            for (int offset = -window; offset <= window; offset++)
            {
                if (offset == 0)
                    continue;

                // Only a strictly larger neighbour disqualifies, so equal neighbouring peaks are
                // both kept as corners.
                if (prominence[Wrap(i + offset, count)] > prominence[i])
                {
                    isLocalPeak = false;
                    break;
                }
            }

            if (isLocalPeak)
                result.Add(i);
        }

        return result;
    }

    /// <summary>
    /// Overlapping radii of nearby corners simply merge into one frozen run.
    /// </summary>
    private static bool[] BuildProtectedMask(int count, IEnumerable<int> corners, int radius)
    {
        var protectedMask = new bool[count];
        foreach (var corner in corners)
        {
            for (int offset = -radius; offset <= radius; offset++)
                protectedMask[Wrap(corner + offset, count)] = true;
        }

        return protectedMask;
    }

    /// <summary>
    /// Each call moves every unprotected point twice, first toward and then slightly away from its
    /// neighbours' midpoint.
    /// </summary>
    private static List<TracePoint> AdaptiveTaubinPass(
        IReadOnlyList<TracePoint> points,
        IReadOnlyList<bool> protectedMask,
        ImageTraceMode mode)
    {
        // First pass: pull tiny pixel jags toward the local line. Second pass: subtract about
        // the same amount to avoid a net inward shrink. Corner protection keeps intentional folds.
        var positive = AdaptiveLaplacian(points, protectedMask, mode, factor: mode == ImageTraceMode.LineArt ? 0.18 : 0.26);
        // The negative factor is a little larger in size than the positive one, which offsets the
        // shrink the first step causes.
        return AdaptiveLaplacian(positive, protectedMask, mode, factor: mode == ImageTraceMode.LineArt ? -0.19 : -0.27);
    }

    /// <summary>
    /// Every output point is computed from the input list, not from already-moved points, so the
    /// result does not depend on loop order; the count is unchanged.
    /// </summary>
    private static List<TracePoint> AdaptiveLaplacian(
        IReadOnlyList<TracePoint> points,
        IReadOnlyList<bool> protectedMask,
        ImageTraceMode mode,
        double factor)
    {
        int count = points.Count;
        var result = new List<TracePoint>(count);
        var localStraightness = mode == ImageTraceMode.LineArt ? 35.0 : 30.0;

        for (int i = 0; i < count; i++)
        {
            var current = points[i];
            // Frozen points are copied as they are, so corners keep their positions through every
            // pass.
            if (protectedMask[i])
            {
                result.Add(current);
                continue;
            }

            var previous = points[Wrap(i - 1, count)];
            var next = points[Wrap(i + 1, count)];

            var turn = TurnDegrees(previous, current, next);
            // Straighter spans respond more. Curved spans are allowed to preserve their form.
            var straightness = 1.0 - Math.Clamp(turn / localStraightness, 0, 0.88);
            var localFactor = factor * straightness;

            var midX = (previous.X + next.X) * 0.5;
            var midY = (previous.Y + next.Y) * 0.5;
            // A positive factor pulls the point toward the midpoint of its neighbours; a negative
            // one pushes it away by the same rule.
            result.Add(new TracePoint(
                current.X + (midX - current.X) * localFactor,
                current.Y + (midY - current.Y) * localFactor));
        }

        return result;
    }

    /// <summary>
    /// The loop is cut into arcs between consecutive corners, the last arc wrapping to the first
    /// corner, and each arc is simplified with its ends fixed.
    /// </summary>
    private static List<TracePoint> SimplifyClosedPreservingCorners(
        IReadOnlyList<TracePoint> points,
        IReadOnlyCollection<int> cornerIndices,
        double tolerance)
    {
        int count = points.Count;
        if (count <= 4)
            return points.ToList();

        var sortedCorners = cornerIndices
            .Where(index => index >= 0 && index < count)
            .Distinct()
            .OrderBy(index => index)
            .ToList();

        // With fewer than two corners there is no pair to form arcs, so the unanchored closed
        // simplifier is used.
        if (sortedCorners.Count < 2)
            return SimplifyClosed(points, tolerance);

        var output = new List<TracePoint>();
        for (int c = 0; c < sortedCorners.Count; c++)
        {
            int start = sortedCorners[c];
            int end = sortedCorners[(c + 1) % sortedCorners.Count];

            var arc = CollectClosedArc(points, start, end);
            var simplifiedArc = SimplifyOpen(arc, tolerance);
            if (simplifiedArc.Count == 0)
                continue;

            // The first arc keeps its start corner and drops its end; later arcs keep only
            // interior points. Corner endpoints dropped here are restored by the loop below and
            // put in place by OrderLikeSource.
            if (output.Count == 0)
                output.AddRange(simplifiedArc.Take(Math.Max(1, simplifiedArc.Count - 1)));
            else
                output.AddRange(simplifiedArc.Skip(1).Take(Math.Max(0, simplifiedArc.Count - 2)));
        }

        // Add any stable corners that might still be missing after arc weaving.
        foreach (var corner in sortedCorners)
        {
            var point = points[corner];
            // The 0.025 px test avoids adding a corner that is already present.
            if (!output.Any(existing => Distance(existing, point) < 0.025))
                output.Add(point);
        }

        // Falling back to the full input keeps the result a valid polygon.
        if (output.Count < 3)
            return points.ToList();

        return OrderLikeSource(output, points);
    }

    /// <summary>
    /// Each point is sorted by the source index it matches or lies nearest to, which puts re-added
    /// corners back between their neighbouring arc points.
    /// </summary>
    private static List<TracePoint> OrderLikeSource(
        IReadOnlyList<TracePoint> points,
        IReadOnlyList<TracePoint> source)
    {
        // If the source holds duplicate points, the later index wins.
        var sourceIndex = new Dictionary<TracePoint, int>();
        for (int i = 0; i < source.Count; i++)
            sourceIndex[source[i]] = i;

        // LINQ's OrderBy is stable, so points that map to the same index keep their current order.
        return points
            .Select(point => new
            {
                Point = point,
                Index = FindNearestSourceIndex(point, source, sourceIndex)
            })
            .OrderBy(entry => entry.Index)
            .Select(entry => entry.Point)
            .ToList();
    }

    private static int FindNearestSourceIndex(
        TracePoint point,
        IReadOnlyList<TracePoint> source,
        IReadOnlyDictionary<TracePoint, int> exact)
    {
        // Points found by key equality skip the linear nearest-point search.
        if (exact.TryGetValue(point, out var exactIndex))
            return exactIndex;

        int bestIndex = 0;
        double best = double.MaxValue;
        for (int i = 0; i < source.Count; i++)
        {
            var dist = DistanceSquared(point, source[i]);
            if (dist < best)
            {
                best = dist;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Walks forward from start, wrapping, and includes both ends; for 10 points, start 8 and end 2
    /// give indices 8, 9, 0, 1, 2. The guard caps the walk at one lap.
    /// </summary>
    private static List<TracePoint> CollectClosedArc(IReadOnlyList<TracePoint> points, int start, int end)
    {
        var result = new List<TracePoint> { points[start] };
        int guard = 0;
        for (int i = start; i != end && guard++ <= points.Count; i = Wrap(i + 1, points.Count))
            result.Add(points[Wrap(i + 1, points.Count)]);
        return result;
    }

    /// <summary>
    /// Places evenly spaced points by arc length around the closed loop; the returned list does not
    /// repeat the start point at its end.
    /// </summary>
    private static List<TracePoint> ResampleClosed(IReadOnlyList<TracePoint> points, double spacing)
    {
        if (points.Count < 3 || spacing <= 0.05)
            return points.ToList();

        // Appending the first point adds the closing edge to the length table.
        var open = points.ToList();
        open.Add(open[0]);

        var cumulative = new double[open.Count];
        for (int i = 1; i < open.Count; i++)
            cumulative[i] = cumulative[i - 1] + Distance(open[i - 1], open[i]);

        // Lengths under three spacings, like spacings of 0.05 or less, return the points
        // unchanged.
        double totalLength = cumulative[^1];
        if (totalLength < spacing * 3)
            return points.ToList();

        // The count is rounded up, so the true spacing is never larger than asked. Example: length
        // 10 and spacing 0.46 give 22 points 0.4545 px apart.
        int target = Math.Max(3, (int)Math.Ceiling(totalLength / spacing));
        var spacingActual = totalLength / target;
        var result = new List<TracePoint>(target);

        int segment = 1;
        for (int i = 0; i < target; i++)
        {
            double distance = i * spacingActual;
            // Sample distances only grow, so the segment cursor only moves forward and the whole
            // pass is linear.
            while (segment < cumulative.Length - 1 && cumulative[segment] < distance)
                segment++;

            double start = cumulative[segment - 1];
            // The floor prevents division by zero on zero-length segments.
            double end = Math.Max(0.000001, cumulative[segment] - start);
            double t = Math.Clamp((distance - start) / end, 0, 1);

            var a = open[segment - 1];
            var b = open[segment];
            result.Add(new TracePoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
        }

        return result;
    }

    private static List<TracePoint> RemoveNearDuplicates(
        IReadOnlyList<TracePoint> points,
        double minimumSpacing,
        bool closed)
    {
        if (points.Count == 0)
            return new List<TracePoint>();

        var result = new List<TracePoint>(points.Count) { points[0] };
        for (int i = 1; i < points.Count; i++)
        {
            // Each point is compared with the last kept point, not its input neighbour, so a run
            // of tiny steps is thinned until the gap reaches the minimum.
            if (Distance(result[^1], points[i]) >= minimumSpacing)
                result.Add(points[i]);
        }

        // For a closed loop the last point is dropped when it nearly repeats the first, as long as
        // more than two points remain.
        if (closed && result.Count > 2 && Distance(result[0], result[^1]) < minimumSpacing)
            result.RemoveAt(result.Count - 1);

        return result;
    }

    /// <summary>
    /// Ramer–Douglas–Peucker on an open polyline; both end points are always kept, which is what
    /// anchors corners in the arc-based caller.
    /// </summary>
    private static List<TracePoint> SimplifyOpen(IReadOnlyList<TracePoint> points, double tolerance)
    {
        if (points.Count <= 2)
            return points.ToList();

        var keep = new bool[points.Count];
        keep[0] = true;
        keep[^1] = true;
        // Squared tolerance lets the recursion compare squared distances without square roots.
        SimplifyOpenRange(points, 0, points.Count - 1, tolerance * tolerance, keep);

        var result = new List<TracePoint>();
        for (int i = 0; i < points.Count; i++)
        {
            if (keep[i])
                result.Add(points[i]);
        }

        return result;
    }

    private static void SimplifyOpenRange(
        IReadOnlyList<TracePoint> points,
        int start,
        int end,
        double toleranceSquared,
        bool[] keep)
    {
        if (end <= start + 1)
            return;

        var maxDistance = -1.0;
        var maxIndex = -1;
        for (int i = start + 1; i < end; i++)
        {
            var distance = DistanceToSegmentSquared(points[i], points[start], points[end]);
            if (distance > maxDistance)
            {
                maxDistance = distance;
                maxIndex = i;
            }
        }

        // If the farthest interior point is within tolerance, the whole span collapses to its two
        // ends.
        if (maxIndex < 0 || maxDistance <= toleranceSquared)
            return;

        keep[maxIndex] = true;
        SimplifyOpenRange(points, start, maxIndex, toleranceSquared, keep);
        SimplifyOpenRange(points, maxIndex, end, toleranceSquared, keep);
    }

    private static List<TracePoint> SimplifyClosed(IReadOnlyList<TracePoint> points, double tolerance)
    {
        // Fallback used only if protected corners are too sparse.
        if (points.Count <= 4)
            return points.ToList();

        // The loop is split at the point farthest from the first point, giving two open halves
        // that share both split points.
        int bestIndex = 1;
        var best = 0.0;
        for (int i = 1; i < points.Count; i++)
        {
            var d = Distance(points[0], points[i]);
            if (d > best)
            {
                best = d;
                bestIndex = i;
            }
        }

        // A split next to the start or at the last point cannot form two useful halves, so the
        // input is returned.
        if (bestIndex <= 1 || bestIndex >= points.Count - 1)
            return points.ToList();

        var first = SimplifyOpen(points.Take(bestIndex + 1).ToList(), tolerance);
        var second = SimplifyOpen(points.Skip(bestIndex).Concat(new[] { points[0] }).ToList(), tolerance);
        var result = new List<TracePoint>(first);
        // The second half begins at the split point and ends at points[0], both already in the
        // first half, so its first and last points are dropped.
        result.AddRange(second.Skip(1).Take(Math.Max(0, second.Count - 2)));
        return result.Count < 3 ? points.ToList() : result;
    }

    /// <summary>
    /// Measures at most about maximumSamples evenly stepped source points; 1000 points with a cap
    /// of 320 give step 4 and 250 samples.
    /// </summary>
    private static (double sumSquared, double max, int samples) SampleDistance(
        IReadOnlyList<TracePoint> source,
        IReadOnlyList<TracePoint> polyline,
        int maximumSamples)
    {
        int step = Math.Max(1, (int)Math.Ceiling(source.Count / (double)Math.Max(1, maximumSamples)));
        double sumSquared = 0;
        double max = 0;
        int samples = 0;

        for (int i = 0; i < source.Count; i += step)
        {
            var d = DistanceToClosedPolylineSquared(source[i], polyline);
            sumSquared += d;
            max = Math.Max(max, Math.Sqrt(d));
            samples++;
        }

        return (sumSquared, max, samples);
    }

    /// <summary>
    /// The polyline is treated as closed: the final edge joins its last point back to the first.
    /// </summary>
    private static double DistanceToClosedPolylineSquared(TracePoint point, IReadOnlyList<TracePoint> polyline)
    {
        double best = double.MaxValue;
        for (int i = 0; i < polyline.Count; i++)
        {
            var a = polyline[i];
            var b = polyline[(i + 1) % polyline.Count];
            best = Math.Min(best, DistanceToSegmentSquared(point, a, b));
        }
        return best;
    }

    private static double DistanceToSegmentSquared(TracePoint point, TracePoint a, TracePoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        if (lengthSquared <= 0.0000001)
            return DistanceSquared(point, a);

        // t is the projection of the point onto the segment, clamped so that points beyond either
        // end measure to that end point.
        var t = ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared;
        t = Math.Clamp(t, 0, 1);

        var x = a.X + dx * t;
        var y = a.Y + dy * t;
        var ddx = point.X - x;
        var ddy = point.Y - y;
        return ddx * ddx + ddy * ddy;
    }

    private static double TurnDegrees(TracePoint previous, TracePoint current, TracePoint next)
    {
        var ax = current.X - previous.X;
        var ay = current.Y - previous.Y;
        var bx = next.X - current.X;
        var by = next.Y - current.Y;

        var alen = Math.Sqrt(ax * ax + ay * ay);
        var blen = Math.Sqrt(bx * bx + by * by);
        // A zero-length leg has no direction, so the turn counts as straight.
        if (alen <= 0.000001 || blen <= 0.000001)
            return 0;

        var dot = (ax * bx + ay * by) / (alen * blen);
        return Math.Acos(Math.Clamp(dot, -1, 1)) * 180 / Math.PI;
    }

    /// <summary>
    /// Shoelace formula over the closed loop; the sign gives the winding, and the magnitude is the
    /// enclosed area.
    /// </summary>
    private static double SignedArea(IReadOnlyList<TracePoint> points)
    {
        double area = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            area += a.X * b.Y - b.X * a.Y;
        }

        return area * 0.5;
    }

    private static double ClosedPerimeter(IReadOnlyList<TracePoint> points)
    {
        double length = 0;
        for (int i = 0; i < points.Count; i++)
            length += Distance(points[i], points[(i + 1) % points.Count]);
        return length;
    }

    private readonly record struct Bounds(double MinX, double MinY, double MaxX, double MaxY);

    /// <summary>
    /// Only called after EvaluateFidelity's count check, so the lists are not empty.
    /// </summary>
    private static Bounds GetBounds(IReadOnlyList<TracePoint> points)
    {
        return new Bounds(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }

    /// <summary>
    /// Maps any integer into range, including negatives: Wrap(-2, 10) gives 8 and Wrap(12, 10)
    /// gives 2.
    /// </summary>
    private static int Wrap(int index, int count) => ((index % count) + count) % count;

    private static double Distance(TracePoint a, TracePoint b) => Math.Sqrt(DistanceSquared(a, b));

    private static double DistanceSquared(TracePoint a, TracePoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }
}
