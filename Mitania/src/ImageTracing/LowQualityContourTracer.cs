/*
 * Cleans up a noisy closed contour and then fits it with PrecisionSplineTracer.Trace. Trace first
 * drops non-finite and repeated points, then resamples the loop at even arc-length spacing. It
 * finds sharp turns on the resampled loop and pulls each point toward a Gaussian-smoothed copy,
 * pulling less the closer the point is to a detected corner. The corrected loop is shifted and
 * slightly rescaled to keep the centroid and area of the resampled points before spline fitting.
 * Paths with fewer than 12 usable points skip the correction and are fitted as normalized.
 */
using System;
using System.Collections.Generic;

namespace Mitania.ImageTracing;

internal static class LowQualityContourTracer
{
    private const double Epsilon = 1e-9;

    public static PrecisionSplineTracer.Result Trace(
        IReadOnlyList<TracePoint> sourcePath,
        double correctionStrength,
        double cornerControl,
        double optimizationControlPx)
    {
        List<TracePoint> source = NormalizeClosedPath(sourcePath);
        if (source.Count < 12)
        {
            return PrecisionSplineTracer.Trace(source, cornerControl, optimizationControlPx);
        }

        double strength = Math.Clamp(correctionStrength, 0.0, 1.0);
        // Spacing ranges from 0.85 at strength 0 to 1.6 at strength 1, so stronger correction
        // gives fewer samples and each smoothing index covers more arc length.
        double requestedSpacing = 0.85 + 0.75 * strength;
        List<TracePoint> points = ResampleClosedPath(source, requestedSpacing);
        if (points.Count < 12)
        {
            return PrecisionSplineTracer.Trace(source, cornerControl, optimizationControlPx);
        }

        // Example: strength 0.5 gives 8 + 15 = 23 samples of radius.
        int smoothingRadius = Math.Clamp(8 + (int)Math.Round(30.0 * strength), 8, 40);
        bool[] macroCorners = DetectMacroCorners(points, smoothingRadius, strength);
        int[] distances = BuildCircularDistanceMap(macroCorners);
        List<TracePoint> smoothed = GaussianSmoothClosedPath(points, smoothingRadius);
        double maxSmoothing = 0.50 + 0.40 * strength;
        // Example: radius 23 gives a protected band of 11.04 samples on each side of a corner.
        double protectedDistance = Math.Max(2.0, smoothingRadius * 0.48);
        var corrected = new List<TracePoint>(points.Count);

        for (int index = 0; index < points.Count; index++)
        {
            // cornerFactor is 1 on a corner and falls linearly to 0 at protectedDistance. With
            // strength 0.5, maxSmoothing is 0.7, so a corner point moves 0.7 × 0.18 = 0.126 of the
            // way to its smoothed position, while a distant point moves 0.7.
            double cornerFactor = Math.Clamp(1.0 - distances[index] / protectedDistance, 0.0, 1.0);
            double smoothingAmount = maxSmoothing * (1.0 - 0.82 * cornerFactor);
            corrected.Add(Lerp(points[index], smoothed[index], smoothingAmount));
        }

        // The reference is the resampled points rather than the original source, so both loops are
        // measured at the same sampling.
        PreserveCentroidAndArea(points, corrected);

        return PrecisionSplineTracer.Trace(corrected, cornerControl, optimizationControlPx);
    }

    private static List<TracePoint> NormalizeClosedPath(IReadOnlyList<TracePoint> source)
    {
        var normalized = new List<TracePoint>(source.Count);
        foreach (TracePoint point in source)
        {
            // NaN and infinite coordinates are dropped.
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
            {
                continue;
            }

            // Consecutive points within 1e-7 of each other are collapsed so that later segment
            // lengths and directions are not zero.
            if (normalized.Count == 0 || Distance(normalized[^1], point) > 1e-7)
            {
                normalized.Add(point);
            }
        }

        // The loop is closed implicitly by index wrap-around, so a repeated first point at the end
        // is removed. Keeping it would leave a zero-length closing segment.
        if (normalized.Count > 1 && Distance(normalized[0], normalized[^1]) <= 1e-7)
        {
            normalized.RemoveAt(normalized.Count - 1);
        }

        return normalized;
    }

    private static List<TracePoint> ResampleClosedPath(
        IReadOnlyList<TracePoint> source,
        double requestedSpacing)
    {
        int count = source.Count;
        var lengths = new double[count];
        double total = 0.0;
        for (int index = 0; index < count; index++)
        {
            // The last entry is the closing segment from the final point back to the first.
            double length = Distance(source[index], source[(index + 1) % count]);
            lengths[index] = length;
            total += length;
        }

        if (total <= Epsilon)
        {
            return new List<TracePoint>(source);
        }

        // Example: a perimeter of 100 with spacing 1.25 gives 80 samples. Very short loops still
        // get 12, and the spacing is never below 0.35.
        int resampledCount = Math.Max(12, (int)Math.Ceiling(total / Math.Max(0.35, requestedSpacing)));
        // The step is recomputed from the rounded count, so the samples divide the perimeter
        // evenly and the last one falls one step before the start.
        double step = total / resampledCount;
        var resampled = new List<TracePoint>(resampledCount);

        int sourceIndex = 0;
        double sourceStart = 0.0;
        for (int outputIndex = 0; outputIndex < resampledCount; outputIndex++)
        {
            double target = outputIndex * step;
            // Segments are walked forward only because targets increase. The index stops at count
            // - 1, which is the closing segment.
            while (sourceIndex < count - 1 && sourceStart + lengths[sourceIndex] < target)
            {
                sourceStart += lengths[sourceIndex];
                sourceIndex++;
            }

            double length = lengths[sourceIndex];
            double t = length <= Epsilon ? 0.0 : Math.Clamp((target - sourceStart) / length, 0.0, 1.0);
            resampled.Add(Lerp(source[sourceIndex], source[(sourceIndex + 1) % count], t));
        }

        return resampled;
    }

    private static bool[] DetectMacroCorners(
        IReadOnlyList<TracePoint> points,
        int smoothingRadius,
        double strength)
    {
        int count = points.Count;
        var result = new bool[count];
        // Loops with fewer than 20 samples are treated as having no corners.
        if (count < 20)
        {
            return result;
        }

        // Spans are capped relative to loop size. Example: with 200 points and radius 23,
        // shortSpan is 20 and longSpan is clamp(46, 21, 33) = 33.
        int shortSpan = Math.Clamp(smoothingRadius, 4, Math.Max(4, count / 10));
        int longSpan = Math.Clamp(smoothingRadius * 2, shortSpan + 1, Math.Max(shortSpan + 1, count / 6));
        // The threshold is 52° at strength 0 and 64° at strength 1, expressed in radians.
        double threshold = (52.0 + 12.0 * strength) * Math.PI / 180.0;
        var score = new double[count];

        for (int index = 0; index < count; index++)
        {
            double shortAngle = TurningAngle(points, index, shortSpan);
            if (shortAngle < threshold)
            {
                continue;
            }

            double longAngle = TurningAngle(points, index, longSpan);
            // A candidate must also turn over the wider span. This rejects short wiggles whose
            // direction recovers quickly.
            if (longAngle < threshold * 0.66 || longAngle < shortAngle * 0.5)
            {
                continue;
            }

            // Both angles must pass, and the long span is weighted more.
            score[index] = shortAngle * 0.42 + longAngle * 0.58;
        }

        int suppressionRadius = Math.Max(3, smoothingRadius / 2);
        for (int index = 0; index < count; index++)
        {
            if (score[index] <= 0.0)
            {
                continue;
            }

            bool localPeak = true;
            // Non-maximum suppression keeps a point only if no neighbour within the radius scores
            // strictly higher. Equal scores on a plateau can therefore all be kept.
            for (int offset = -suppressionRadius; offset <= suppressionRadius; offset++)
            {
                if (offset == 0)
                {
                    continue;
                }

                int neighbor = Mod(index + offset, count);
                if (score[neighbor] > score[index] + 1e-10)
                {
                    localPeak = false;
                    break;
                }
            }

            result[index] = localPeak;
        }

        return result;
    }

    /// <summary>
    /// Returns the angle between the chord arriving from span samples back and the chord leaving to
    /// span samples ahead. The result is 0 on a straight run and π on a full reversal. It is also 0
    /// when either chord is degenerate.
    /// </summary>
    private static double TurningAngle(IReadOnlyList<TracePoint> points, int index, int span)
    {
        int count = points.Count;
        TracePoint incoming = Normalize(Subtract(points[index], points[Mod(index - span, count)]));
        TracePoint outgoing = Normalize(Subtract(points[Mod(index + span, count)], points[index]));
        if (Length(incoming) <= Epsilon || Length(outgoing) <= Epsilon)
        {
            return 0.0;
        }

        return Math.Acos(Math.Clamp(Dot(incoming, outgoing), -1.0, 1.0));
    }

    /// <summary>
    /// Gives, for each index, the number of steps around the loop to the nearest corner. When there
    /// are no corners, every entry is count.
    /// </summary>
    private static int[] BuildCircularDistanceMap(IReadOnlyList<bool> corners)
    {
        int count = corners.Count;
        var distances = new int[count];
        bool hasCorner = false;
        for (int index = 0; index < count; index++)
        {
            if (corners[index])
            {
                hasCorner = true;
                break;
            }
        }

        if (!hasCorner)
        {
            Array.Fill(distances, count);
            return distances;
        }

        for (int index = 0; index < count; index++)
        {
            distances[index] = corners[index] ? 0 : count;
        }

        // A second forward sweep carries distances from corners near the end of the array across
        // the wrap to the first indices.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int index = 0; index < count; index++)
            {
                int previous = Mod(index - 1, count);
                distances[index] = Math.Min(distances[index], distances[previous] + 1);
            }
        }

        // The backward sweeps do the same in the other direction, so each entry ends as the
        // smaller of the two circular distances.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int index = count - 1; index >= 0; index--)
            {
                int next = (index + 1) % count;
                distances[index] = Math.Min(distances[index], distances[next] + 1);
            }
        }

        return distances;
    }

    /// <summary>
    /// Each output point is a normalized Gaussian-weighted mean of the 2·radius+1 neighbours around
    /// it, with indices wrapping around the closed loop.
    /// </summary>
    private static List<TracePoint> GaussianSmoothClosedPath(IReadOnlyList<TracePoint> points, int radius)
    {
        int count = points.Count;
        double sigma = Math.Max(1.0, radius * 0.42);
        double denominator = 2.0 * sigma * sigma;
        var result = new List<TracePoint>(count);

        for (int center = 0; center < count; center++)
        {
            double x = 0.0;
            double y = 0.0;
            double weightSum = 0.0;

            for (int offset = -radius; offset <= radius; offset++)
            {
                double weight = Math.Exp(-(offset * offset) / denominator);
                TracePoint sample = points[Mod(center + offset, count)];
                x += sample.X * weight;
                y += sample.Y * weight;
                weightSum += weight;
            }

            result.Add(new TracePoint(x / weightSum, y / weightSum));
        }

        return result;
    }

    private static void PreserveCentroidAndArea(
        IReadOnlyList<TracePoint> source,
        List<TracePoint> corrected)
    {
        // These centroids are vertex averages, not area centroids.
        TracePoint sourceCentroid = Average(source);
        TracePoint correctedCentroid = Average(corrected);
        double sourceArea = Math.Abs(SignedArea(source));
        double correctedArea = Math.Abs(SignedArea(corrected));
        // Area scales with the square of a length, so the square root of the area ratio is the
        // linear factor. Example: areas of 1000 and 960 give 1.0206, which the clamp limits to
        // 1.015.
        double scale = correctedArea <= Epsilon ? 1.0 : Math.Sqrt(sourceArea / correctedArea);
        // Only corrections of up to ±1.5% are applied.
        scale = Math.Clamp(scale, 0.985, 1.015);

        for (int index = 0; index < corrected.Count; index++)
        {
            TracePoint offset = Subtract(corrected[index], correctedCentroid);
            corrected[index] = new TracePoint(
                sourceCentroid.X + offset.X * scale,
                sourceCentroid.Y + offset.Y * scale);
        }
    }

    private static TracePoint Average(IReadOnlyList<TracePoint> points)
    {
        double x = 0.0;
        double y = 0.0;
        for (int index = 0; index < points.Count; index++)
        {
            x += points[index].X;
            y += points[index].Y;
        }

        return new TracePoint(x / points.Count, y / points.Count);
    }

    /// <summary>
    /// Uses the shoelace formula. The sign follows the winding direction, which is why callers take
    /// the absolute value.
    /// </summary>
    private static double SignedArea(IReadOnlyList<TracePoint> points)
    {
        double sum = 0.0;
        for (int index = 0; index < points.Count; index++)
        {
            TracePoint a = points[index];
            TracePoint b = points[(index + 1) % points.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }

        return sum * 0.5;
    }

    private static TracePoint Lerp(TracePoint a, TracePoint b, double t)
    {
        return new TracePoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }

    private static TracePoint Subtract(TracePoint a, TracePoint b)
    {
        return new TracePoint(a.X - b.X, a.Y - b.Y);
    }

    private static TracePoint Normalize(TracePoint value)
    {
        double length = Length(value);
        // Near-zero vectors map to the zero vector, which TurningAngle checks for.
        return length <= Epsilon ? new TracePoint(0.0, 0.0) : new TracePoint(value.X / length, value.Y / length);
    }

    private static double Dot(TracePoint a, TracePoint b)
    {
        return a.X * b.X + a.Y * b.Y;
    }

    private static double Length(TracePoint value)
    {
        return Math.Sqrt(value.X * value.X + value.Y * value.Y);
    }

    private static double Distance(TracePoint a, TracePoint b)
    {
        return Length(Subtract(a, b));
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so negative results are shifted up. Example: Mod(-1,
    /// 10) returns 9.
    /// </summary>
    private static int Mod(int value, int modulo)
    {
        int result = value % modulo;
        return result < 0 ? result + modulo : result;
    }
}
