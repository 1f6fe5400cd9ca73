/*
 * Turns a closed outline of points into a chain of cubic Bézier and straight segments, or into a
 * plain polygon when fitting is turned off or fails. Trace drives one fixed sequence. It cleans
 * the input, resamples it to about 0.55 px spacing, and marks corner samples. It then smooths
 * raster stairs everywhere except near corners and cuts the loop into runs between anchors. Each
 * run is fitted recursively with least-squares cubics, and the joined result is checked against
 * the densified path. All members are static and pure: every step builds new lists from its
 * inputs, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mitania.ImageTracing;

internal static class PrecisionSplineTracer
{
    /// <summary>
    /// Used as the cutoff for both plain and squared lengths, and as the zero test after Normalize.
    /// </summary>
    private const double Epsilon = 1e-9;
    /// <summary>
    /// Recursion cap for FitCubic. At this depth a run is emitted as one straight segment instead
    /// of being split again.
    /// </summary>
    private const int MaxFitDepth = 22;
    /// <summary>
    /// Upper bound on how far a smoothed sample may move from its densified position, in pixels.
    /// </summary>
    private const double MaximumAntiStaircaseShiftPx = 1.30;
    /// <summary>
    /// Target spacing for DensifyClosedPath, which never uses a step below 0.2.
    /// </summary>
    private const double DenseStepPx = 0.55;

    /// <summary>
    /// Each early exit returns a polygon built from a different stage: the cleaned input, the
    /// collinear-collapsed dense path, or the smoothed path thinned by BuildSafeSmoothedFallback.
    /// When fitting succeeds, Points holds the segment start points and CurveSegments holds the
    /// fitted chain in path order.
    /// </summary>
    public static Result Trace(
        IReadOnlyList<TracePoint> sourcePath,
        double cornerControl,
        double optimizationControlPx)
    {
        List<TracePoint> closed = NormalizeClosedPath(sourcePath);
        if (closed.Count < 4)
            return BuildPolygonFallback(closed);

        List<TracePoint> dense = DensifyClosedPath(closed, DenseStepPx);
        if (dense.Count < 4)
            return BuildPolygonFallback(closed);

        // Maps cornerControl onto 0..1, so any value of 4/3 or more gives full smoothness. For
        // example, 0.5 gives 0.375, which DetectCorners turns into a minimum corner angle of 48 +
        // 24 = 72 degrees.
        double smoothness = Math.Clamp(cornerControl / 1.3333333333333333d, 0, 1);

        // Corner/Curve Factor 0 must remain a faithful polygon. No corner detection,
        // staircase smoothing, run fitting, or spline optimizer.
        if (cornerControl <= 0.0001)
            return BuildPolygonFallback(CollapseExactCollinearRuns(dense));

        // Corner flags are indexed like dense. Smoothing, anchoring, fitting and the fallback all
        // rely on that alignment.
        bool[] corners = DetectCorners(dense, smoothness);
        List<TracePoint> smoothed = SmoothRasterStaircase(dense, corners);

        // optimizationControlPx is first limited to 0..2, and the result is then limited to
        // 0.68..2.35. An input of 1.0 gives 1.78, while 2.0 gives 2.88 and is capped at 2.35.
        double tolerance = Math.Clamp(0.68 + Math.Clamp(optimizationControlPx, 0, 2.0) * 1.10, 0.68, 2.35);
        List<int> anchors = BuildRunAnchors(smoothed, corners);
        if (anchors.Count < 2)
            return BuildPolygonFallback(closed);

        // The fit works on the smoothed samples, but validation compares against the unsmoothed
        // dense path. A fit that drifted too far through smoothing is therefore rejected.
        List<TraceCurveSegment> segments = FitClosedRuns(smoothed, corners, anchors, tolerance);
        if (segments.Count < 2 || !ValidateClosedCurve(segments, dense, tolerance))
            return BuildSafeSmoothedFallback(smoothed, corners);

        // Segments that survived validation join end to start, so their start points list the
        // loop's vertices once each.
        List<TracePoint> points = BuildAnchorPoints(segments);
        return new Result
        {
            Points = points.Count >= 3 ? points : smoothed,
            CurveSegments = segments
        };
    }

    /// <summary>
    /// Drops points with a non-finite coordinate and any point within 1e-7 of the previously kept
    /// one. It then removes a final point that repeats the first, so the loop is stored without a
    /// closing duplicate. An empty or all-invalid input gives an empty list.
    /// </summary>
    private static List<TracePoint> NormalizeClosedPath(IReadOnlyList<TracePoint> source)
    {
        List<TracePoint> result = new(source.Count);
        foreach (TracePoint p in source)
        {
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y))
                continue;
            if (result.Count == 0 || Distance(result[^1], p) > 1e-7)
                result.Add(p);
        }

        if (result.Count > 1 && Distance(result[0], result[^1]) <= 1e-7)
            result.RemoveAt(result.Count - 1);
        return result;
    }

    /// <summary>
    /// Each edge, including the closing edge from the last point back to the first, is cut into
    /// ceil(length / step) equal pieces. Only each piece's start is emitted, because the edge's end
    /// is the next edge's first point. For example, an edge of length 2.0 with step 0.55 gives 4
    /// pieces and points at t = 0, 0.25, 0.5 and 0.75.
    /// </summary>
    private static List<TracePoint> DensifyClosedPath(IReadOnlyList<TracePoint> source, double maxStep)
    {
        List<TracePoint> output = new(source.Count * 2);
        int n = source.Count;
        for (int i = 0; i < n; i++)
        {
            TracePoint a = source[i];
            TracePoint b = source[(i + 1) % n];
            double length = Distance(a, b);
            int steps = Math.Max(1, (int)Math.Ceiling(length / Math.Max(0.2, maxStep)));
            for (int s = 0; s < steps; s++)
            {
                double t = s / (double)steps;
                TracePoint p = Lerp(a, b, t);
                if (output.Count == 0 || Distance(output[^1], p) > 1e-7)
                    output.Add(p);
            }
        }
        return output;
    }

    /// <summary>
    /// Marks a sample as a corner when it turns sharply over a short window, still turns over a
    /// longer window, and scores highest among its neighbours. Inputs with fewer than 8 samples are
    /// treated as all corners.
    /// </summary>
    private static bool[] DetectCorners(IReadOnlyList<TracePoint> points, double smoothness)
    {
        int n = points.Count;
        bool[] corners = new bool[n];
        if (n < 8)
        {
            Array.Fill(corners, true);
            return corners;
        }

        // Window sizes grow with sample count. For n = 100, localWindow is 7 and longWindow is
        // min(max(12, 21), max(8, 12)) = 12.
        int localWindow = n < 80 ? 4 : n < 320 ? 7 : 10;
        int longWindow = Math.Min(Math.Max(localWindow + 5, localWindow * 3), Math.Max(localWindow + 1, n / 8));
        // smoothness 0 gives a 48 degree threshold, and 1 gives 112 degrees. Higher smoothness
        // therefore keeps only sharper corners.
        double minAngle = (48 + 64d * smoothness) * Math.PI / 180.0;
        double[] score = new double[n];

        for (int i = 0; i < n; i++)
        {
            TracePoint prevLocal = points[Mod(i - localWindow, n)];
            TracePoint current = points[i];
            TracePoint nextLocal = points[Mod(i + localWindow, n)];

            TracePoint local0 = Normalize(Subtract(current, prevLocal));
            TracePoint local1 = Normalize(Subtract(nextLocal, current));
            if (Length(local0) <= Epsilon || Length(local1) <= Epsilon)
                continue;

            // Angle between the incoming and outgoing directions. It is 0 on a straight line and π
            // where the path reverses.
            double localTurn = Math.Acos(Math.Clamp(Dot(local0, local1), -1.0, 1.0));
            if (localTurn < minAngle)
                continue;

            TracePoint wide0 = Normalize(Subtract(current, points[Mod(i - longWindow, n)]));
            TracePoint wide1 = Normalize(Subtract(points[Mod(i + longWindow, n)], current));
            if (Length(wide0) <= Epsilon || Length(wide1) <= Epsilon)
                continue;

            double wideTurn = Math.Acos(Math.Clamp(Dot(wide0, wide1), -1.0, 1.0));

            // Squashed semicircles and red ellipse accumulate small turns at every sample.
            // Keep only high-turn local extrema so those curves remain continuous.
            if (wideTurn < minAngle * 0.70 || wideTurn < localTurn * 0.54)
                continue;

            // Surviving candidates weight the wider turn more heavily. Samples that failed any
            // test keep a score of 0 and cannot become corners.
            score[i] = localTurn * 0.35 + wideTurn * 0.65;
        }

        int suppressRadius = Math.Max(4, localWindow + 1);
        for (int i = 0; i < n; i++)
        {
            if (score[i] <= 0)
                continue;

            // Non-maximum suppression: a candidate survives unless some neighbour within the
            // radius scores strictly higher. Two equal scores inside one radius therefore both
            // stay corners.
            bool best = true;
            for (int o = -suppressRadius; o <= suppressRadius; o++)
            {
                if (o == 0)
                    continue;
                int j = Mod(i + o, n);
                if (score[j] > score[i] + 1e-10)
                {
                    best = false;
                    break;
                }
            }
            if (best)
                corners[i] = true;
        }

        return corners;
    }

    /// <summary>
    /// Runs four passes of a 7-tap binomial filter, then two passes of a 9-tap triangular filter.
    /// Every pass reads only the previous pass's list, so the order of updates within a pass does
    /// not matter. Corner samples are reset to their original position, and nearby samples are
    /// blended toward the original by CornerSmoothingWeight. Every result is limited to
    /// MaximumAntiStaircaseShiftPx from the original sample, not from the previous pass, so
    /// repeated passes cannot add up to a larger shift.
    /// </summary>
    private static List<TracePoint> SmoothRasterStaircase(
        IReadOnlyList<TracePoint> source,
        IReadOnlyList<bool> corners)
    {
        int n = source.Count;
        List<TracePoint> original = source.ToList();
        List<TracePoint> current = source.ToList();

        for (int iteration = 0; iteration < 4; iteration++)
        {
            List<TracePoint> next = new(current);
            for (int i = 0; i < n; i++)
            {
                double w = CornerSmoothingWeight(corners, i, 14);
                if (w <= 0.0001)
                {
                    next[i] = original[i];
                    continue;
                }

                TracePoint p3 = current[Mod(i - 3, n)];
                TracePoint p2 = current[Mod(i - 2, n)];
                TracePoint p1 = current[Mod(i - 1, n)];
                TracePoint p0 = current[i];
                TracePoint n1 = current[Mod(i + 1, n)];
                TracePoint n2 = current[Mod(i + 2, n)];
                TracePoint n3 = current[Mod(i + 3, n)];

                // Seven-point binomial filter: 1 6 15 20 15 6 1, sum = 64.
                TracePoint smoothed = new(
                    (p3.X + 6 * p2.X + 15 * p1.X + 20 * p0.X + 15 * n1.X + 6 * n2.X + n3.X) / 64.0,
                    (p3.Y + 6 * p2.Y + 15 * p1.Y + 20 * p0.Y + 15 * n1.Y + 6 * n2.Y + n3.Y) / 64.0);

                // Blends from the original sample rather than from the current one, so near
                // corners each pass pulls the point back toward its unsmoothed position.
                smoothed = Lerp(original[i], smoothed, w);
                next[i] = ClampShiftFromOriginal(smoothed, original[i], MaximumAntiStaircaseShiftPx);
            }
            current = next;
        }

        for (int iteration = 0; iteration < 2; iteration++)
        {
            List<TracePoint> next = new(current);
            for (int i = 0; i < n; i++)
            {
                double w = CornerSmoothingWeight(corners, i, 14);
                if (w <= 0.0001)
                {
                    next[i] = original[i];
                    continue;
                }

                double sx = 0;
                double sy = 0;
                double sw = 0;
                for (int k = -4; k <= 4; k++)
                {
                    // Weights 1,2,3,4,5,4,3,2,1 sum to 25. The division by sw normalises them.
                    double kw = 5 - Math.Abs(k);
                    TracePoint p = current[Mod(i + k, n)];
                    sx += p.X * kw;
                    sy += p.Y * kw;
                    sw += kw;
                }

                TracePoint smoothed = new(sx / sw, sy / sw);
                smoothed = Lerp(original[i], smoothed, w);
                next[i] = ClampShiftFromOriginal(smoothed, original[i], MaximumAntiStaircaseShiftPx);
            }
            current = next;
        }

        return current;
    }

    /// <summary>
    /// Pulls a candidate back onto the circle of radius maximumShift around original, keeping its
    /// direction. For example, an offset of (3, 4) with a limit of 1.3 becomes (0.78, 1.04).
    /// </summary>
    private static TracePoint ClampShiftFromOriginal(TracePoint candidate, TracePoint original, double maximumShift)
    {
        TracePoint delta = Subtract(candidate, original);
        double length = Length(delta);
        if (length <= maximumShift || length <= Epsilon)
            return candidate;
        return Add(original, Multiply(delta, maximumShift / length));
    }

    /// <summary>
    /// Returns 0 on a corner and 1 when no corner lies within radius samples either way. In
    /// between, it applies a smoothstep of the distance to the nearest corner. With radius 14, a
    /// corner 7 samples away gives x = 0.5 and a weight of 0.5, while a corner 1 sample away gives
    /// about 0.015. Indices wrap around the closed loop.
    /// </summary>
    private static double CornerSmoothingWeight(IReadOnlyList<bool> corners, int index, int radius)
    {
        if (corners.Count == 0 || radius <= 0)
            return 1;
        if (corners[Mod(index, corners.Count)])
            return 0;

        int distance = radius + 1;
        for (int o = 1; o <= radius; o++)
        {
            if (corners[Mod(index - o, corners.Count)] || corners[Mod(index + o, corners.Count)])
            {
                distance = o;
                break;
            }
        }
        if (distance > radius)
            return 1;

        double x = Math.Clamp(distance / (double)radius, 0, 1);
        return x * x * (3 - 2 * x);
    }

    /// <summary>
    /// Uses the corner indices, ascending, when there are at least two. Otherwise it drops any
    /// single corner and places anchors at the samples nearest 0, 1/4, 1/2 and 3/4 of the loop's
    /// length. A zero-length loop yields no anchors, which sends Trace to its polygon fallback.
    /// </summary>
    private static List<int> BuildRunAnchors(IReadOnlyList<TracePoint> points, IReadOnlyList<bool> corners)
    {
        List<int> anchors = new();
        for (int i = 0; i < corners.Count; i++)
        {
            if (corners[i])
                anchors.Add(i);
        }

        if (anchors.Count >= 2)
            return anchors;

        anchors.Clear();
        double length = ClosedPolylineLength(points);
        if (length <= Epsilon)
            return anchors;

        for (int quarter = 0; quarter < 4; quarter++)
        {
            double target = length * quarter / 4.0;
            anchors.Add(IndexAtArcLength(points, target));
        }
        // Short segments can map several quarters to the same index, so duplicates are removed.
        // The list is then re-sorted because FitClosedRuns walks anchors in path order.
        return anchors.Distinct().OrderBy(index => index).ToList();
    }

    /// <summary>
    /// Returns the start index of the edge that contains the target arc length. A target of 0
    /// returns 0, and a target beyond the total returns the last index.
    /// </summary>
    private static int IndexAtArcLength(IReadOnlyList<TracePoint> points, double target)
    {
        double accumulated = 0;
        for (int i = 0; i < points.Count; i++)
        {
            double length = Distance(points[i], points[(i + 1) % points.Count]);
            if (accumulated + length >= target)
                return i;
            accumulated += length;
        }
        return Math.Max(0, points.Count - 1);
    }

    /// <summary>
    /// Fits one run between each pair of consecutive anchors, including the run from the last
    /// anchor back around to the first, so the loop is covered once. tan1 points forward from the
    /// run's start, and tan2 points backward from the run's end into the run, which is the
    /// convention FitCubic and GenerateBezier expect. At a corner the tangent is one-sided toward
    /// the neighbouring sample, so the curve may change direction there. At other anchors it is a
    /// centred estimate, so neighbouring runs share a direction and join smoothly.
    /// </summary>
    private static List<TraceCurveSegment> FitClosedRuns(
        IReadOnlyList<TracePoint> points,
        IReadOnlyList<bool> corners,
        IReadOnlyList<int> anchors,
        double tolerance)
    {
        List<TraceCurveSegment> output = new();
        for (int a = 0; a < anchors.Count; a++)
        {
            int start = anchors[a];
            int end = anchors[(a + 1) % anchors.Count];
            List<TracePoint> run = CollectClosedRun(points, start, end);
            if (run.Count < 2)
                continue;

            bool startCorner = corners[start];
            bool endCorner = corners[end];

            TracePoint tan1 = startCorner
                ? Normalize(Subtract(run[Math.Min(1, run.Count - 1)], run[0]))
                : EstimateForwardTangent(points, start);
            TracePoint tan2 = endCorner
                ? Normalize(Subtract(run[Math.Max(0, run.Count - 2)], run[^1]))
                : EstimateBackwardTangent(points, end);

            if (Length(tan1) <= Epsilon)
                tan1 = Normalize(Subtract(run[^1], run[0]));
            if (Length(tan2) <= Epsilon)
                tan2 = Normalize(Subtract(run[0], run[^1]));

            FitCubic(run, 0, run.Count - 1, tan1, tan2, tolerance, 0, output);
        }
        RemoveDegenerateSegments(output);
        return output;
    }

    /// <summary>
    /// Walks forward from start to end inclusive, wrapping past the last index. For example, with n
    /// = 10, start 8 and end 2 it collects 8, 9, 0, 1, 2. When start equals end the loop never runs
    /// and a single point comes back. The guard limits the walk to n + 1 steps.
    /// </summary>
    private static List<TracePoint> CollectClosedRun(IReadOnlyList<TracePoint> points, int start, int end)
    {
        List<TracePoint> run = new();
        int n = points.Count;
        int cursor = start;
        run.Add(points[cursor]);
        int guard = 0;
        while (cursor != end && guard++ <= n)
        {
            cursor = (cursor + 1) % n;
            run.Add(points[cursor]);
        }
        return run;
    }

    /// <summary>
    /// Central difference spanning span samples on each side. span is n / 12 clamped to 1..3, so 24
    /// samples give 2 and 36 or more give 3.
    /// </summary>
    private static TracePoint EstimateForwardTangent(IReadOnlyList<TracePoint> points, int index)
    {
        int n = points.Count;
        int span = Math.Min(3, Math.Max(1, n / 12));
        return Normalize(Subtract(points[Mod(index + span, n)], points[Mod(index - span, n)]));
    }

    /// <summary>
    /// Negated so the tangent points back into the run from its end, as tan2 must.
    /// </summary>
    private static TracePoint EstimateBackwardTangent(IReadOnlyList<TracePoint> points, int index)
    {
        return Multiply(EstimateForwardTangent(points, index), -1);
    }

    /// <summary>
    /// Least-squares Bézier fitting with recursive subdivision. Segments are appended in path
    /// order, because the left half is fitted before the right. A run of two points, or one at
    /// MaxFitDepth, becomes a line, or nothing if its ends coincide. A long, nearly straight run
    /// also becomes a line. Otherwise a cubic is accepted only if its worst sample error is within
    /// tolerance and its own samples stay close to the polyline. Failing that, the run is split at
    /// the worst-fitting point and both halves are fitted again.
    /// </summary>
    private static void FitCubic(
        IReadOnlyList<TracePoint> points,
        int first,
        int last,
        TracePoint tan1,
        TracePoint tan2,
        double tolerance,
        int depth,
        ICollection<TraceCurveSegment> output)
    {
        int count = last - first + 1;
        if (count < 2)
            return;

        TracePoint a = points[first];
        TracePoint b = points[last];
        double chord = Distance(a, b);

        if (count == 2 || depth >= MaxFitDepth)
        {
            if (chord <= Epsilon)
                return;
            output.Add(CreateLineSegment(a, b));
            return;
        }

        // Straightness allowance grows with tolerance within 0.32..0.72. A tolerance of 0.68 gives
        // about 0.47, and 1.78 is capped at 0.72.
        double chordTolerance = Math.Clamp(0.28 + tolerance * 0.28, 0.32, 0.72);
        if (chord >= 1.25 && MaxDistanceToChord(points, first, last) <= chordTolerance)
        {
            output.Add(CreateLineSegment(a, b));
            return;
        }

        double[] parameters = ChordLengthParameterize(points, first, last);
        TraceCurveSegment curve = GenerateBezier(points, first, last, parameters, tan1, tan2);
        var (maxError, split) = ComputeMaxError(points, first, last, curve, parameters);
        double squared = tolerance * tolerance;

        if (maxError <= squared && CurveStaysNearPolyline(curve, points, first, last, tolerance * 1.55 + 0.08))
        {
            output.Add(curve);
            return;
        }

        // When the worst error is within four times the tolerance in distance (16 times squared),
        // refining the parameters is worth trying before splitting.
        if (maxError <= squared * 16)
        {
            double[] u = parameters;
            for (int i = 0; i < 4; i++)
            {
                u = Reparameterize(points, first, last, u, curve);
                curve = GenerateBezier(points, first, last, u, tan1, tan2);
                (maxError, split) = ComputeMaxError(points, first, last, curve, u);
                if (maxError <= squared && CurveStaysNearPolyline(curve, points, first, last, tolerance * 1.55 + 0.08))
                {
                    output.Add(curve);
                    return;
                }
            }
        }

        // Keeps the split strictly inside the run. Both halves are then shorter than the run, and
        // they share the split point so their segments meet.
        split = Math.Clamp(split, first + 1, last - 1);
        // ComputeCenterTangent returns a direction pointing backward along the path. The left half
        // uses it as its end tangent, and the right half negates it for its start tangent.
        TracePoint center = ComputeCenterTangent(points, split);
        if (Length(center) <= Epsilon)
            center = Normalize(Subtract(points[split + 1], points[split - 1]));
        if (Length(center) <= Epsilon)
            center = Normalize(Subtract(b, a));

        FitCubic(points, first, split, tan1, center, tolerance, depth + 1, output);
        FitCubic(points, split, last, Multiply(center, -1), tan2, tolerance, depth + 1, output);
    }

    /// <summary>
    /// Keeps the end points fixed and places the two control points along t0 and t1. It solves the
    /// 2×2 normal equations for the handle lengths alpha1 and alpha2 that minimise squared distance
    /// at the given parameters. u must hold one parameter per point in first..last.
    /// </summary>
    private static TraceCurveSegment GenerateBezier(
        IReadOnlyList<TracePoint> points,
        int first,
        int last,
        IReadOnlyList<double> u,
        TracePoint tan1,
        TracePoint tan2)
    {
        TracePoint p0 = points[first];
        TracePoint p3 = points[last];
        TracePoint t0 = Normalize(tan1);
        TracePoint t1 = Normalize(tan2);
        int count = last - first + 1;

        double c00 = 0, c01 = 0, c11 = 0, x0 = 0, x1 = 0;
        for (int i = 0; i < count; i++)
        {
            double t = Math.Clamp(u[i], 0, 1);
            double mt = 1 - t;
            double b0 = mt * mt * mt;
            double b1 = 3 * t * mt * mt;
            double b2 = 3 * t * t * mt;
            double b3 = t * t * t;

            TracePoint a1 = Multiply(t0, b1);
            TracePoint a2 = Multiply(t1, b2);
            // Curve position when both handles have zero length. The residual is what the handles
            // must account for.
            TracePoint pointOnFixedCurve = Add(Multiply(p0, b0 + b1), Multiply(p3, b2 + b3));
            TracePoint residual = Subtract(points[first + i], pointOnFixedCurve);
            c00 += Dot(a1, a1);
            c01 += Dot(a1, a2);
            c11 += Dot(a2, a2);
            x0 += Dot(a1, residual);
            x1 += Dot(a2, residual);
        }

        double det = c00 * c11 - c01 * c01;
        double alpha1;
        double alpha2;
        if (Math.Abs(det) > 1e-12)
        {
            alpha1 = (x0 * c11 - x1 * c01) / det;
            alpha2 = (c00 * x1 - c01 * x0) / det;
        }
        else
        {
            alpha1 = alpha2 = 0;
        }

        double chord = Distance(p0, p3);
        double epsilon = 0.0001 * chord;
        // A singular system, a non-finite answer or a handle pointing backward falls back to a
        // third of the chord. A chord of 9 px gives handles of 3.
        if (!double.IsFinite(alpha1) || !double.IsFinite(alpha2) || alpha1 < epsilon || alpha2 < epsilon)
        {
            alpha1 = alpha2 = chord / 3.0;
        }

        // Keep tangent handles within twice the chord length.
        double maxHandle = chord * 2.0;
        alpha1 = Math.Clamp(alpha1, epsilon, maxHandle);
        alpha2 = Math.Clamp(alpha2, epsilon, maxHandle);

        return CreateSegment(
            p0,
            Add(p0, Multiply(t0, alpha1)),
            Add(p3, Multiply(t1, alpha2)),
            p3,
            false);
    }

    /// <summary>
    /// Each parameter is the cumulative distance along the run divided by the total, so u starts at
    /// 0 and ends at 1. Steps of 1, 1 and 2 give 0, 0.25, 0.5 and 1. If all points coincide, the
    /// parameters are evenly spaced instead.
    /// </summary>
    private static double[] ChordLengthParameterize(IReadOnlyList<TracePoint> points, int first, int last)
    {
        int count = last - first + 1;
        double[] u = new double[count];
        double total = 0;
        for (int i = 1; i < count; i++)
        {
            total += Distance(points[first + i - 1], points[first + i]);
            u[i] = total;
        }

        if (total <= Epsilon)
        {
            for (int i = 1; i < count; i++)
                u[i] = i / (double)(count - 1);
            return u;
        }

        for (int i = 1; i < count; i++)
            u[i] /= total;
        return u;
    }

    /// <summary>
    /// Applies one Newton step to each interior parameter, then forces the sequence to rise
    /// strictly by at least 1e-6. It also leaves room below 1 for the remaining points. For five
    /// points, the second parameter is limited to at most 1 − 3e-6. The ends stay pinned at 0 and
    /// 1.
    /// </summary>
    private static double[] Reparameterize(
        IReadOnlyList<TracePoint> points,
        int first,
        int last,
        IReadOnlyList<double> u,
        TraceCurveSegment curve)
    {
        int count = last - first + 1;
        double[] reparameterized = new double[count];
        reparameterized[0] = 0;
        reparameterized[^1] = 1;

        double previous = 0;
        for (int i = 1; i < count - 1; i++)
        {
            double next = NewtonRaphsonRootFind(curve, points[first + i], u[i]);
            double epsilon = 1e-6;
            double low = previous + epsilon;
            double high = 1 - (count - 1 - i) * epsilon;
            if (low > high)
                low = high;
            next = Math.Clamp(next, low, high);
            reparameterized[i] = next;
            previous = next;
        }

        return reparameterized;
    }

    /// <summary>
    /// One Newton step on f(u) = (Q(u) − P)·Q′(u), the derivative of half the squared distance. Its
    /// slope is Q′·Q′ + (Q − P)·Q″. The result can leave 0..1, and Reparameterize clamps it.
    /// </summary>
    private static double NewtonRaphsonRootFind(TraceCurveSegment curve, TracePoint point, double u)
    {
        TracePoint q = Evaluate(curve, u);
        TracePoint q1 = EvaluateFirstDerivative(curve, u);
        TracePoint q2 = EvaluateSecondDerivative(curve, u);

        TracePoint residual = Subtract(q, point);
        double numerator = Dot(residual, q1);
        double denominator = Dot(q1, q1) + Dot(residual, q2);
        if (Math.Abs(denominator) <= 1e-12)
            return u;

        return u - numerator / denominator;
    }

    /// <summary>
    /// Checks interior points only, because the end points lie on the curve by construction. Errors
    /// are squared distances to compare against tolerance². The split stays at the midpoint when
    /// every error is 0, and ties keep the earlier index.
    /// </summary>
    private static (double MaxError, int Split) ComputeMaxError(
        IReadOnlyList<TracePoint> points,
        int first,
        int last,
        TraceCurveSegment curve,
        IReadOnlyList<double> u)
    {
        int split = (first + last) / 2;
        double maxError = 0;
        for (int i = first + 1; i < last; i++)
        {
            TracePoint p = Evaluate(curve, u[i - first]);
            double error = DistanceSquared(p, points[i]);
            if (error > maxError)
            {
                maxError = error;
                split = i;
            }
        }
        return (maxError, split);
    }

    /// <summary>
    /// Samples the curve at samples − 1 interior parameters and requires each sample to lie within
    /// maximumDistance of some polyline edge of the run. This catches curves that pass near the
    /// data points but bulge between them. The inner search stops early once a sample lies within a
    /// fifth of the limit.
    /// </summary>
    private static bool CurveStaysNearPolyline(
        TraceCurveSegment curve,
        IReadOnlyList<TracePoint> points,
        int first,
        int last,
        double maximumDistance)
    {
        double max2 = maximumDistance * maximumDistance;
        int samples = Math.Clamp((last - first) / 2, 10, 28);
        for (int s = 1; s < samples; s++)
        {
            double t = s / (double)samples;
            TracePoint p = Evaluate(curve, t);
            double best = double.PositiveInfinity;
            for (int i = first; i < last; i++)
            {
                best = Math.Min(best, DistancePointToSegmentSquared(p, points[i], points[i + 1]));
                if (best <= max2 * 0.04)
                    break;
            }
            if (best > max2)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Sums the two backward unit directions at the split point. If they cancel, as at a 180 degree
    /// spike, it uses the chord between the neighbours. An index at either end of the list returns
    /// the zero vector.
    /// </summary>
    private static TracePoint ComputeCenterTangent(IReadOnlyList<TracePoint> points, int center)
    {
        if (center <= 0 || center >= points.Count - 1)
            return default;

        TracePoint inTangent = Normalize(Subtract(points[center - 1], points[center]));
        TracePoint outTangent = Normalize(Subtract(points[center], points[center + 1]));
        TracePoint tangent = Normalize(Add(inTangent, outTangent));
        if (Length(tangent) <= Epsilon)
            tangent = Normalize(Subtract(points[center - 1], points[center + 1]));
        return tangent;
    }

    /// <summary>
    /// Returns infinity when the run's ends coincide, so a closed sub-run cannot take the
    /// straight-line shortcut. A run with no interior points returns 0.
    /// </summary>
    private static double MaxDistanceToChord(IReadOnlyList<TracePoint> points, int first, int last)
    {
        TracePoint a = points[first];
        TracePoint b = points[last];
        if (Distance(a, b) <= Epsilon)
            return double.PositiveInfinity;

        double max = 0;
        for (int i = first + 1; i < last; i++)
            max = Math.Max(max, Math.Sqrt(DistancePointToSegmentSquared(points[i], a, b)));
        return max;
    }

    /// <summary>
    /// Rejects the fit if any segment is non-finite, or if any segment end lies more than 0.03 px
    /// from the next start, wrapping from last to first. It also rejects a curve whose sampled area
    /// differs from the raw area by more than 6%, a check applied only above 4 px². Finally, every
    /// sample must lie inside the raw bounding box widened by max(1.15, 2.2 × tolerance). At
    /// tolerance 2.35 that margin is about 5.17 px.
    /// </summary>
    private static bool ValidateClosedCurve(
        IReadOnlyList<TraceCurveSegment> curves,
        IReadOnlyList<TracePoint> raw,
        double fitTolerance)
    {
        if (curves.Count == 0)
            return false;

        for (int i = 0; i < curves.Count; i++)
        {
            TraceCurveSegment curve = curves[i];
            TraceCurveSegment next = curves[(i + 1) % curves.Count];
            if (!IsFinite(curve) || Distance(curve.End, next.Start) > 0.03)
                return false;
        }

        // Absolute values make the area check independent of winding direction.
        double rawArea = Math.Abs(SignedArea(raw));
        List<TracePoint> sampled = SampleCurve(curves, 8);
        double sampledArea = Math.Abs(SignedArea(sampled));
        if (rawArea > 4 && (sampledArea / rawArea < 0.94 || sampledArea / rawArea > 1.06))
            return false;

        var (minX, minY, maxX, maxY) = Bounds(raw);
        double margin = Math.Max(1.15, fitTolerance * 2.2);
        foreach (TracePoint p in sampled)
        {
            if (p.X < minX - margin || p.X > maxX + margin || p.Y < minY - margin || p.Y > maxY + margin)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Keeps corners and any sample lying more than 0.012 px off the line through its two
    /// neighbours, dropping nearly collinear samples. Neighbours are always taken from the full
    /// list, not from the kept points. If fewer than three points remain, the whole list is used.
    /// </summary>
    private static Result BuildSafeSmoothedFallback(IReadOnlyList<TracePoint> points, IReadOnlyList<bool> corners)
    {
        List<TracePoint> kept = new();
        int n = points.Count;
        for (int i = 0; i < n; i++)
        {
            TracePoint prev = points[Mod(i - 1, n)];
            TracePoint current = points[i];
            TracePoint next = points[Mod(i + 1, n)];
            if (corners[i] || DistancePointToSegmentSquared(current, prev, next) > 0.012 * 0.012)
                kept.Add(current);
        }

        if (kept.Count < 3)
            kept = points.ToList();
        return BuildPolygonFallback(kept);
    }

    /// <summary>
    /// Cleans the points again, then emits a straight segment for each edge, including the closing
    /// edge, skipping edges of zero length. A single point yields no segments.
    /// </summary>
    private static Result BuildPolygonFallback(IReadOnlyList<TracePoint> source)
    {
        List<TracePoint> closed = NormalizeClosedPath(source);
        List<TraceCurveSegment> segments = new();
        if (closed.Count >= 2)
        {
            for (int i = 0; i < closed.Count; i++)
            {
                TracePoint a = closed[i];
                TracePoint b = closed[(i + 1) % closed.Count];
                if (Distance(a, b) > Epsilon)
                    segments.Add(CreateLineSegment(a, b));
            }
        }
        return new Result { Points = closed, CurveSegments = segments };
    }

    /// <summary>
    /// Drops a point only when the step into it and the step out of it are parallel (cross product
    /// within 1e-10) and point the same way. Reversals and turns are kept. Inputs under four
    /// points, or results under three points, return a copy of the input.
    /// </summary>
    private static List<TracePoint> CollapseExactCollinearRuns(IReadOnlyList<TracePoint> points)
    {
        if (points.Count < 4)
            return points.ToList();

        List<TracePoint> kept = new();
        int n = points.Count;
        for (int i = 0; i < n; i++)
        {
            TracePoint prev = points[Mod(i - 1, n)];
            TracePoint current = points[i];
            TracePoint next = points[Mod(i + 1, n)];
            TracePoint a = Subtract(current, prev);
            TracePoint b = Subtract(next, current);
            double cross = Math.Abs(Cross(a, b));
            double dot = Dot(a, b);
            if (cross > 1e-10 || dot <= 0)
                kept.Add(current);
        }

        return kept.Count >= 3 ? kept : points.ToList();
    }

    /// <summary>
    /// Iterates backward so each RemoveAt leaves the indices still to be visited unchanged.
    /// </summary>
    private static void RemoveDegenerateSegments(List<TraceCurveSegment> segments)
    {
        for (int i = segments.Count - 1; i >= 0; i--)
        {
            if (!IsFinite(segments[i]) || Distance(segments[i].Start, segments[i].End) <= 1e-7)
                segments.RemoveAt(i);
        }
    }

    /// <summary>
    /// Control points at the thirds make the cubic trace the line at uniform speed, so Evaluate
    /// returns evenly spaced points on it.
    /// </summary>
    private static TraceCurveSegment CreateLineSegment(TracePoint a, TracePoint b)
    {
        TracePoint c1 = Lerp(a, b, 1.0 / 3.0);
        TracePoint c2 = Lerp(a, b, 2.0 / 3.0);
        return CreateSegment(a, c1, c2, b, true);
    }

    private static TraceCurveSegment CreateSegment(TracePoint start, TracePoint c1, TracePoint c2, TracePoint end, bool isLine)
    {
        return new TraceCurveSegment
        {
            Start = start,
            Control1 = c1,
            Control2 = c2,
            End = end,
            IsLine = isLine
        };
    }

    /// <summary>
    /// The last segment's end is not added, because in a closed chain it equals the first start.
    /// </summary>
    private static List<TracePoint> BuildAnchorPoints(IReadOnlyList<TraceCurveSegment> segments)
    {
        List<TracePoint> points = new(segments.Count);
        foreach (TraceCurveSegment s in segments)
        {
            if (points.Count == 0 || Distance(points[^1], s.Start) > 1e-7)
                points.Add(s.Start);
        }
        return points;
    }

    /// <summary>
    /// Each segment contributes t = 0 up to (k − 1)/k. The end is left out because the next segment
    /// starts there.
    /// </summary>
    private static List<TracePoint> SampleCurve(IReadOnlyList<TraceCurveSegment> segments, int samplesPerSegment)
    {
        List<TracePoint> sampled = new(segments.Count * samplesPerSegment);
        foreach (TraceCurveSegment segment in segments)
        {
            for (int i = 0; i < samplesPerSegment; i++)
                sampled.Add(Evaluate(segment, i / (double)samplesPerSegment));
        }
        return sampled;
    }

    /// <summary>
    /// Cubic Bernstein form with weights (1−t)³, 3(1−t)²t, 3(1−t)t² and t³.
    /// </summary>
    private static TracePoint Evaluate(TraceCurveSegment curve, double t)
    {
        double mt = 1 - t;
        double b0 = mt * mt * mt;
        double b1 = 3 * mt * mt * t;
        double b2 = 3 * mt * t * t;
        double b3 = t * t * t;
        return new TracePoint(
            b0 * curve.Start.X + b1 * curve.Control1.X + b2 * curve.Control2.X + b3 * curve.End.X,
            b0 * curve.Start.Y + b1 * curve.Control1.Y + b2 * curve.Control2.Y + b3 * curve.End.Y);
    }

    private static TracePoint EvaluateFirstDerivative(TraceCurveSegment curve, double t)
    {
        double mt = 1 - t;
        TracePoint a = Multiply(Subtract(curve.Control1, curve.Start), 3 * mt * mt);
        TracePoint b = Multiply(Subtract(curve.Control2, curve.Control1), 6 * mt * t);
        TracePoint c = Multiply(Subtract(curve.End, curve.Control2), 3 * t * t);
        return Add(Add(a, b), c);
    }

    private static TracePoint EvaluateSecondDerivative(TraceCurveSegment curve, double t)
    {
        // Second differences of the control points. The second derivative is 6(1−t)·a + 6t·b.
        TracePoint a = Add(Subtract(curve.Control2, Multiply(curve.Control1, 2)), curve.Start);
        TracePoint b = Add(Subtract(curve.End, Multiply(curve.Control2, 2)), curve.Control1);
        return Add(Multiply(a, 6 * (1 - t)), Multiply(b, 6 * t));
    }

    /// <summary>
    /// Projects p onto ab, clamped to the segment's ends. When the segment is shorter than about
    /// the square root of Epsilon, the distance to a is used instead.
    /// </summary>
    private static double DistancePointToSegmentSquared(TracePoint p, TracePoint a, TracePoint b)
    {
        TracePoint ab = Subtract(b, a);
        double lengthSquared = Dot(ab, ab);
        if (lengthSquared <= Epsilon)
            return DistanceSquared(p, a);

        double t = Math.Clamp(Dot(Subtract(p, a), ab) / lengthSquared, 0.0, 1.0);
        TracePoint projection = Add(a, Multiply(ab, t));
        return DistanceSquared(p, projection);
    }

    private static (double MinX, double MinY, double MaxX, double MaxY) Bounds(IReadOnlyList<TracePoint> points)
    {
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        foreach (TracePoint p in points)
        {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }
        return (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Shoelace formula over the closed loop. The sign depends on winding order.
    /// </summary>
    private static double SignedArea(IReadOnlyList<TracePoint> points)
    {
        double area = 0;
        for (int i = 0; i < points.Count; i++)
        {
            TracePoint a = points[i];
            TracePoint b = points[(i + 1) % points.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area * 0.5;
    }

    private static double ClosedPolylineLength(IReadOnlyList<TracePoint> points)
    {
        double length = 0;
        for (int i = 0; i < points.Count; i++)
            length += Distance(points[i], points[(i + 1) % points.Count]);
        return length;
    }

    private static bool IsFinite(TraceCurveSegment segment)
    {
        return IsFinite(segment.Start) && IsFinite(segment.Control1) && IsFinite(segment.Control2) && IsFinite(segment.End);
    }

    private static bool IsFinite(TracePoint p)
    {
        return double.IsFinite(p.X) && double.IsFinite(p.Y);
    }

    /// <summary>
    /// Remainder that is never negative, so wrapped indices stay valid. For example, Mod(-3, 10) is
    /// 7. n must not be 0.
    /// </summary>
    private static int Mod(int value, int n)
    {
        int r = value % n;
        return r < 0 ? r + n : r;
    }

    private static TracePoint Lerp(TracePoint a, TracePoint b, double t)
    {
        return new TracePoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }

    private static TracePoint Add(TracePoint a, TracePoint b)
    {
        return new TracePoint(a.X + b.X, a.Y + b.Y);
    }

    private static TracePoint Subtract(TracePoint a, TracePoint b)
    {
        return new TracePoint(a.X - b.X, a.Y - b.Y);
    }

    private static TracePoint Multiply(TracePoint a, double scalar)
    {
        return new TracePoint(a.X * scalar, a.Y * scalar);
    }

    private static double Dot(TracePoint a, TracePoint b)
    {
        return a.X * b.X + a.Y * b.Y;
    }

    private static double Cross(TracePoint a, TracePoint b)
    {
        return a.X * b.Y - a.Y * b.X;
    }

    private static double Length(TracePoint a)
    {
        return Math.Sqrt(Dot(a, a));
    }

    private static double Distance(TracePoint a, TracePoint b)
    {
        return Math.Sqrt(DistanceSquared(a, b));
    }

    private static double DistanceSquared(TracePoint a, TracePoint b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Returns the zero vector for near-zero input. Many callers test Length ≤ Epsilon after
    /// normalising to detect this case.
    /// </summary>
    private static TracePoint Normalize(TracePoint a)
    {
        double length = Length(a);
        return length > Epsilon ? new TracePoint(a.X / length, a.Y / length) : new TracePoint(0, 0);
    }

    internal sealed class Result
    {
        public required List<TracePoint> Points { get; init; }
        public required List<TraceCurveSegment> CurveSegments { get; init; }
    }
}
