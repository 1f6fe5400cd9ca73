/*
 * Finds closed regions of distinct tone inside a subject mask and returns them as traced paths
 * ranked by edge contrast. Trace smooths the image into a stable tone map and picks up to three
 * tone thresholds with a multilevel Otsu-style search over the masked histogram. It thresholds the
 * tone map at each level and collects the contours. EvaluateCandidate scores each contour from
 * thin bands just inside and outside its edge, and RemoveNearDuplicates drops repeats found at
 * neighbouring levels. Options.InternalDetailStrength, clamped to 0..100, lowers the tone and
 * gradient bars and raises how many paths are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpenCvSharp;

namespace Mitania.ImageTracing;

internal static class TonalDetailRegionVectorizer
{
    /// <summary>
    /// Both out counts are set on every normal return: the first sums the contours the builder
    /// reports across all levels, the second is the number of paths returned. A strength of zero or
    /// less, or an empty image or mask, yields an empty list.
    /// </summary>
    public static IReadOnlyList<TracedPath> Trace(Mat source, Mat subjectMask, ImageTraceOptions options, out int regionCountBeforeFilter, out int regionCountAfterFilter, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var strength = Math.Clamp(options.InternalDetailStrength, 0, 100);
        if (strength <= 0 || source.Empty() || subjectMask.Empty())
        {
            regionCountBeforeFilter = 0;
            regionCountAfterFilter = 0;
            return Array.Empty<TracedPath>();
        }

        using var gray = ToGray(source);
        using var stableTone = BuildStableToneImage(gray, strength);
        using var preparedMask = PrepareSubjectMask(subjectMask, gray.Size());
        int subjectArea = Cv2.CountNonZero(preparedMask);
        // A mask with fewer than 16 subject pixels returns nothing before any threshold work.
        if (subjectArea < 16)
        {
            regionCountBeforeFilter = 0;
            regionCountAfterFilter = 0;
            return Array.Empty<TracedPath>();
        }

        cancellationToken.ThrowIfCancellationRequested();

        int classCount = strength < 38 ? 3 : 4;                     // 4 = 3 thresholds
        var thresholds = ComputeToneThresholds(
            stableTone,
            preparedMask,
            classCount,
            options.Threshold,
            cancellationToken);

        // Gradient is measured on the smoothed tone rather than the raw gray, so noise the
        // smoothing removed does not add to candidate scores.
        using var gradientMagnitude = BuildGradientMagnitude(stableTone);
        using var elementSmall = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3));
        var candidates = new List<RegionCandidate>();
        regionCountBeforeFilter = 0;

        foreach (var levelThreshold in thresholds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var binary = new Mat();
            // BinaryInv marks pixels at or below the level, so regions darker than the threshold
            // become foreground.
            ThresholdTypes thresholdType = options.InvertForDarkLines ? ThresholdTypes.BinaryInv : ThresholdTypes.Binary;
            Cv2.Threshold(stableTone, binary, levelThreshold, 255, thresholdType);
            // Masking before the 3x3 close keeps outside pixels from bridging into the subject,
            // and masking again afterwards cuts away anything the close added past the mask edge.
            Cv2.BitwiseAnd(binary, preparedMask, binary);
            Cv2.MorphologyEx(binary, binary, MorphTypes.Close, elementSmall, iterations: 1);
            Cv2.BitwiseAnd(binary, preparedMask, binary);

            // A region with a sharp edge can be traced at several levels with a slightly shifted
            // outline; such repeats are left for RemoveNearDuplicates.
            var contours = ImageTraceVectorBuilder.BuildContourPaths(binary, ImageTraceMode.SilhouetteWithDetails, options, out var levelCount, out _);
            regionCountBeforeFilter += levelCount;

            foreach (var path in contours)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var candidate = EvaluateCandidate(path, stableTone, gradientMagnitude, preparedMask, subjectArea, strength, levelThreshold);
                if (candidate is not null)
                {
                    candidates.Add(candidate);
                }
            }
        }

        var filtered = RemoveNearDuplicates(candidates, cancellationToken);
        // Strength 50 keeps at most 114 paths, 100 keeps 164, and anything up to 8 keeps 72.
        int acceptedLimit = Math.Clamp(64 + strength, 72, 164);
        var accepted = filtered
            .OrderByDescending(candidate => candidate.Score)
            .ThenByDescending(candidate => candidate.Path.AreaPx)
            .Take(acceptedLimit)
            .Select(candidate => candidate.Path)
            .ToList();

        regionCountAfterFilter = accepted.Count;
        return accepted;
    }

    /// <summary>
    /// Single-channel input is copied so the using in Trace never disposes the caller's Mat; four
    /// channels are read as BGRA and any other count as BGR.
    /// </summary>
    private static Mat ToGray(Mat source)
    {
        if (source.Channels() == 1)
        {
            return source.Clone();
        }

        var gray = new Mat();
        Cv2.CvtColor(source, gray, source.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        return gray;
    }

    /// <summary>
    /// Two edge-preserving bilateral passes flatten texture within tone areas while keeping the
    /// steps between them, and a light 3x3 Gaussian then softens what speckle remains before
    /// thresholding.
    /// </summary>
    private static Mat BuildStableToneImage(Mat gray, int strength)
    {
        using var firstPass = new Mat();
        var stable = new Mat();
        // This value fills OpenCV's sigmaColor argument, so it sets how far apart in tone
        // neighbours may be and still be averaged; the pixel-distance sigma is the fixed 3.2 and
        // then 2.6. Strength 50 gives 29 then 23.78, strength 100 gives 24 then 19.68.
        double spatialSigma = Math.Clamp(34 - strength * 0.10, 22, 34);
        Cv2.BilateralFilter(gray, firstPass, 7, spatialSigma, 3.2, BorderTypes.Reflect101);
        Cv2.BilateralFilter(firstPass, stable, 7, spatialSigma * 0.82, 2.6, BorderTypes.Reflect101);
        Cv2.GaussianBlur(stable, stable, new Size(3, 3), 0.55, 0.55, BorderTypes.Reflect101);
        return stable;
    }

    /// <summary>
    /// A mask of another size is resized nearest-neighbour so no in-between values appear, then
    /// values above 127 become 255 and the rest 0, which the BitwiseAnd and CountNonZero calls rely
    /// on.
    /// </summary>
    private static Mat PrepareSubjectMask(Mat source, Size targetSize)
    {
        Mat prepared = source.Width == targetSize.Width && source.Height == targetSize.Height
            ? source.Clone()
            : new Mat();

        if (prepared.Empty())
        {
            Cv2.Resize(source, prepared, targetSize, interpolation: InterpolationFlags.Nearest);
        }

        Cv2.Threshold(prepared, prepared, 127, 255, ThresholdTypes.Binary);
        return prepared;
    }

    /// <summary>
    /// With scale 0.25, a sharp step of h tone levels under the 3x3 Sobel kernel gives a magnitude
    /// of about h, so the gradient bars in EvaluateCandidate read in tone units.
    /// </summary>
    private static Mat BuildGradientMagnitude(Mat gray)
    {
        using var gradientX = new Mat();
        using var gradientY = new Mat();
        var magnitude = new Mat();
        Cv2.Sobel(gray, gradientX, MatType.CV_32F, 1, 0, 3, scale: 0.25, borderType: BorderTypes.Reflect101);
        Cv2.Sobel(gray, gradientY, MatType.CV_32F, 0, 1, 3, scale: 0.25, borderType: BorderTypes.Reflect101);
        Cv2.Magnitude(gradientX, gradientY, magnitude);
        return magnitude;
    }

    /// <summary>
    /// Only masked pixels are counted, and cancellation is checked every 16 rows.
    /// </summary>
    private static int[] ComputeToneThresholds(Mat gray, Mat subjectMask, int classCount, int requestedThreshold, CancellationToken cancellationToken)
    {
        var histogram = new long[256];
        long total = 0;
        for (int row = 0; row < gray.Rows; row++)
        {
            if ((row & 15) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            for (int column = 0; column < gray.Cols; column++)
            {
                if (subjectMask.At<byte>(row, column) == 0)
                {
                    continue;
                }

                histogram[gray.At<byte>(row, column)]++;
                total++;
            }
        }

        if (total <= 0)
        {
            return new[] { 96, 144, 192 }.Take(Math.Max(1, classCount - 1)).ToArray();
        }

        // Each bin becomes a 1-2-3-2-1 weighted average of its neighbours; at 0 and 255 the clamp
        // reuses the edge bin in place of missing neighbours.
        var smooth = new double[256];
        for (int value = 0; value < 256; value++)
        {
            double sum = 0;
            double weightSum = 0;
            for (int offset = -2; offset <= 2; offset++)
            {
                var sample = Math.Clamp(value + offset, 0, 255);
                double weight = 3 - Math.Abs(offset);
                sum += histogram[sample] * weight;
                weightSum += weight;
            }
            smooth[value] = sum / weightSum;
        }

        // Prefix sums let IntervalScore read any tone interval's weight and moment in constant
        // time.
        var prefixWeight = new double[257];
        var prefixMoment = new double[257];
        for (int value = 0; value < 256; value++)
        {
            prefixWeight[value + 1] = prefixWeight[value] + smooth[value];
            prefixMoment[value + 1] = prefixMoment[value] + smooth[value] * value;
        }

        // A class must hold at least 4 smoothed pixels or 0.4% of the total, whichever is larger;
        // 50,000 pixels need 200.
        double minimumClassWeight = Math.Max(4, prefixWeight[256] * 0.004);
        // dp[k, end] holds the best sum of IntervalScore over k classes covering tones 0..end, and
        // previous holds the last tone of class k-1 for that best split. Negative infinity marks
        // unreachable states. Maximizing the sum of moment squared over weight is the multilevel
        // Otsu criterion, because the total mean is fixed.
        var dp = new double[classCount + 1, 256];
        var previous = new int[classCount + 1, 256];
        for (int k = 0; k <= classCount; k++)
        {
            for (int j = 0; j < 256; j++)
            {
                dp[k, j] = double.NegativeInfinity;
                previous[k, j] = -1;
            }
        }

        for (int end = 0; end < 256; end++)
        {
            dp[1, end] = IntervalScore(prefixWeight, prefixMoment, 0, end, minimumClassWeight);
        }

        // Each earlier class needs at least one tone, so end starts at k-1 and split, the last
        // tone of class k-1, at k-2.
        for (int k = 2; k <= classCount; k++)
        {
            for (int end = k - 1; end < 256; end++)
            {
                for (int split = k - 2; split < end; split++)
                {
                    if (double.IsNegativeInfinity(dp[k - 1, split]))
                    {
                        continue;
                    }

                    double currentScore = IntervalScore(prefixWeight, prefixMoment, split + 1, end, minimumClassWeight);
                    if (double.IsNegativeInfinity(currentScore))
                    {
                        continue;
                    }

                    double candidateScore = dp[k - 1, split] + currentScore;
                    if (candidateScore > dp[k, end])
                    {
                        dp[k, end] = candidateScore;
                        previous[k, end] = split;
                    }
                }
            }
        }

        // Backtracking from 255 stores each class's last tone as a boundary, which fits
        // Threshold's strictly-greater rule: the boundary value stays with the lower class.
        var boundaries = new int[Math.Max(1, classCount - 1)];
        if (!double.IsNegativeInfinity(dp[classCount, 255]))
        {
            int cursor = 255;
            for (int k = classCount; k >= 2; k--)
            {
                int previousCursor = previous[k, cursor];
                boundaries[k - 2] = previousCursor;
                cursor = previousCursor;
            }
        }
        else
        {
            // When no split meets the minimum weight, as with a mask of nearly one tone, quantile
            // boundaries are used instead.
            boundaries = BuildQuantileFallback(histogram, total, classCount);
        }

        // A non-negative request shifts every boundary by 0.55 per level away from 128: 200 gives
        // round(39.6) = +40, 0 gives -70.
        int requestOffset = requestedThreshold < 0 ? 0 : (int)Math.Round((Math.Clamp(requestedThreshold, 0, 255) - 128) * 0.55);
        for (int i = 0; i < boundaries.Length; i++)
        {
            // Boundaries are clamped to 10..245, then pushed at least 10 apart, which can carry
            // later ones past 245. The filter below drops those at 251 or above, so 238, 244, 245
            // becomes 238, 248, 258 and returns only 238 and 248.
            boundaries[i] = Math.Clamp(boundaries[i] + requestOffset, 10, 245);
            if (i > 0)
            {
                boundaries[i] = Math.Max(boundaries[i], boundaries[i - 1] + 10);
            }
        }

        return [.. boundaries.Where(value => value > 4 && value < 251).Distinct().OrderBy(value => value)];
    }

    /// <summary>
    /// Moment squared over weight for tones start..end inclusive equals the class weight times its
    /// mean squared; classes under minimumWeight score negative infinity so dp skips them.
    /// </summary>
    private static double IntervalScore(double[] prefixWeight, double[] prefixMoment, int start, int end, double minimumWeight)
    {
        double weight = prefixWeight[end + 1] - prefixWeight[start];
        if (weight < minimumWeight)
        {
            return double.NegativeInfinity;
        }
        double moment = prefixMoment[end + 1] - prefixMoment[start];
        return moment * moment / weight;
    }

    /// <summary>
    /// Each boundary is the first tone where the running count reaches its equal-share target; with
    /// classCount 3 and 900 pixels the targets are 300 and 600.
    /// </summary>
    private static int[] BuildQuantileFallback(long[] histogram, long total, int classCount)
    {
        var boundaries = new int[Math.Max(1, classCount - 1)];
        long accumulated = 0;
        int boundaryIndex = 0;
        for (int value = 0; value < 256 && boundaryIndex < boundaries.Length; value++)
        {
            accumulated += histogram[value];
            // At most one boundary is set per tone value, so when one bin passes two targets the
            // next boundary lands on a later value, and one never reached stays 0 until the clamp
            // in ComputeToneThresholds.
            long target = (long)Math.Round(total * ((boundaryIndex + 1d) / classCount));
            if (accumulated >= target)
            {
                boundaries[boundaryIndex++] = value;
            }
        }
        return boundaries;
    }

    private static RegionCandidate? EvaluateCandidate(TracedPath path, Mat stableTone, Mat gradientMagnitude, Mat subjectMask, int subjectArea, int strength, int threshold)
    {
        if (!path.IsValid || !path.Closed || path.Points.Count < 3)
        {
            return null;
        }

        // With a 40,000-pixel subject, regions from 1 to 28,800 pixels pass.
        double sizeRatio = path.AreaPx / Math.Max(1d, subjectArea);
        if (sizeRatio < 0.000025 || sizeRatio > 0.72)
        {
            return null;
        }

        // Rounding and clamping give FillPoly pixel coordinates inside the image.
        var contour = path.Points
            .Select(point => new Point(
                Math.Clamp((int)Math.Round(point.X), 0, stableTone.Cols - 1),
                Math.Clamp((int)Math.Round(point.Y), 0, stableTone.Rows - 1)))
            .ToArray();
        if (contour.Length < 3)
        {
            return null;
        }

        using var filled = new Mat(stableTone.Rows, stableTone.Cols, MatType.CV_8UC1, Scalar.Black);
        Cv2.FillPoly(filled, [contour], Scalar.White);
        Cv2.BitwiseAnd(filled, subjectMask, filled);
        if (Cv2.CountNonZero(filled) < 4)
        {
            return null;
        }

        using var elementLarge = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(5, 5));
        using var interior = new Mat();
        using var ring = new Mat();
        using var interiorInBounds = new Mat();
        using var ringInBounds = new Mat();
        // Erode and dilate with the 5x5 ellipse leave bands about two pixels wide just inside and
        // just outside the edge; masking both keeps non-subject pixels out of the tone comparison.
        Cv2.Erode(filled, interior, elementLarge, iterations: 1);
        Cv2.Dilate(filled, ring, elementLarge, iterations: 1);
        Cv2.Subtract(filled, interior, interiorInBounds);
        Cv2.Subtract(ring, filled, ringInBounds);
        Cv2.BitwiseAnd(interiorInBounds, subjectMask, interiorInBounds);
        Cv2.BitwiseAnd(ringInBounds, subjectMask, ringInBounds);

        int interiorCount = Cv2.CountNonZero(interiorInBounds);
        int ringCount = Cv2.CountNonZero(ringInBounds);
        if (interiorCount < 5 || ringCount < 5)
        {
            return null;
        }

        double interiorTone = Cv2.Mean(stableTone, interiorInBounds).Val0;
        double ringTone = Cv2.Mean(stableTone, ringInBounds).Val0;
        double toneDifference = Math.Abs(interiorTone - ringTone);
        // The tone bar is 14 up to strength 29, 12.25 at 50 and 8.0 at 100.
        double requiredDifference = Math.Clamp(16.5 - strength * 0.085, 7.8, 14.0);
        if (toneDifference < requiredDifference)
        {
            return null;
        }

        using var combinedRegion = new Mat();
        Cv2.BitwiseOr(interiorInBounds, ringInBounds, combinedRegion);
        double meanGradient = Cv2.Mean(gradientMagnitude, combinedRegion).Val0;
        // The gradient bar, averaged over both bands together, is 8.5 up to strength 22, 7.25 at
        // 50 and 5.0 at 100.
        double requiredGradient = Math.Clamp(9.5 - strength * 0.045, 4.5, 8.5);
        if (meanGradient < requiredGradient)
        {
            return null;
        }

        double perimeter = EstimatePerimeter(path.Points);
        // 4πA/P² is 1 for a circle and lower for elongated or ragged outlines; EstimatePerimeter
        // includes the closing edge.
        double compactness = perimeter <= 0.000001 ? 0 : Math.Clamp(4 * Math.PI * path.AreaPx / (perimeter * perimeter), 0, 1);

        bool lightOnWhiteRegion = interiorTone > ringTone;
        // Drops small rounded regions lighter than their surroundings whose contrast and gradient
        // stay modest: at strength 50, a round patch under 7.5% of the subject, 15 levels lighter
        // with gradient 12, is rejected.
        bool looksLikeBorderHalo = lightOnWhiteRegion && sizeRatio < 0.075 && compactness > 0.52 && toneDifference < Math.Max(19d, requiredDifference + 6d) && meanGradient < 25;
        if (looksLikeBorderHalo)
        {
            return null;
        }

        // Tone difference 20, gradient 10 and 400 pixels give 31 + 4.2 + 6.4 = 41.6; the size term
        // stops growing at 18 from about 3,164 pixels.
        double score = toneDifference * 1.55 + meanGradient * 0.42 + Math.Min(18, Math.Sqrt(Math.Max(0, path.AreaPx)) * 0.32);
        return new RegionCandidate(path, score, threshold, GetBounds(path.Points));
    }

    /// <summary>
    /// Candidates are visited best first and kept only if they match none already kept, so in each
    /// group of repeats the highest scoring one survives.
    /// </summary>
    private static List<RegionCandidate> RemoveNearDuplicates(IEnumerable<RegionCandidate> source, CancellationToken cancellationToken)
    {
        var accepted = new List<RegionCandidate>();
        foreach (var candidate in source.OrderByDescending(value => value.Score).ThenByDescending(value => value.Path.AreaPx))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (accepted.Any(existing => AreNearDuplicate(existing, candidate)))
            {
                continue;
            }
            accepted.Add(candidate);
        }
        return accepted;
    }

    /// <summary>
    /// Every test must pass, and the box and centre checks run before the point-sampled outline
    /// distance, which is the costliest step.
    /// </summary>
    private static bool AreNearDuplicate(RegionCandidate first, RegionCandidate second)
    {
        if (first.Path.IsHole != second.Path.IsHole)
        {
            return false;
        }

        double smaller = Math.Min(first.Path.AreaPx, second.Path.AreaPx);
        double larger = Math.Max(first.Path.AreaPx, second.Path.AreaPx);
        if (larger <= 0 || smaller / larger < 0.68)
        {
            return false;
        }

        double intersectionWidth = Math.Max(0, Math.Min(first.Bounds.MaxX, second.Bounds.MaxX) - Math.Max(first.Bounds.MinX, second.Bounds.MinX));
        double intersectionHeight = Math.Max(0, Math.Min(first.Bounds.MaxY, second.Bounds.MaxY) - Math.Max(first.Bounds.MinY, second.Bounds.MinY));
        double intersection = intersectionWidth * intersectionHeight;
        double firstArea = Math.Max(1, first.Bounds.Width * first.Bounds.Height);
        double secondArea = Math.Max(1, second.Bounds.Width * second.Bounds.Height);
        double union = firstArea + secondArea - intersection;
        if (intersection / Math.Max(1, union) < 0.70)
        {
            return false;
        }

        // Tolerances scale with the larger box diagonal: at 100 pixels, centres may lie 6.5 apart
        // and outlines average 2.2 apart, with the outline limit held between 1.6 and 4.2.
        double diagonal = Math.Max(first.Bounds.Diagonal, second.Bounds.Diagonal);
        if (Distance(first.Bounds.CenterX, first.Bounds.CenterY, second.Bounds.CenterX, second.Bounds.CenterY) > Math.Max(2, diagonal * 0.065))
        {
            return false;
        }

        double boundaryDistance = SymmetricBoundaryDistance(first.Path.Points, second.Path.Points);
        return boundaryDistance <= Math.Clamp(diagonal * 0.022, 1.6, 4.2);
    }

    private static double SymmetricBoundaryDistance(IReadOnlyList<TracePoint> first, IReadOnlyList<TracePoint> second)
    {
        return Math.Max(OneWayBoundaryDistance(first, second), OneWayBoundaryDistance(second, first));
    }

    /// <summary>
    /// Gives the mean distance from sampled source points to their nearest sampled target point; an
    /// empty list gives double.MaxValue, which never counts as a duplicate.
    /// </summary>
    private static double OneWayBoundaryDistance(IReadOnlyList<TracePoint> source, IReadOnlyList<TracePoint> target)
    {
        if (source.Count == 0 || target.Count == 0)
        {
            return double.MaxValue;
        }

        // 100 source points use stride 2 and visit 50, while lists shorter than the divisor use
        // every point.
        int sourceStep = Math.Max(1, source.Count / 36);
        int targetStep = Math.Max(1, target.Count / 52);
        double total = 0;
        int samples = 0;

        for (int sourceIndex = 0; sourceIndex < source.Count; sourceIndex += sourceStep)
        {
            double best = double.MaxValue;
            for (int targetIndex = 0; targetIndex < target.Count; targetIndex += targetStep)
            {
                var distance = Distance(source[sourceIndex].X, source[sourceIndex].Y, target[targetIndex].X, target[targetIndex].Y);
                if (distance < best)
                {
                    best = distance;
                }
            }
            total += best;
            samples++;
        }

        return total / Math.Max(1, samples);
    }

    /// <summary>
    /// Fewer than two points give 0, which makes compactness 0 in EvaluateCandidate.
    /// </summary>
    private static double EstimatePerimeter(IReadOnlyList<TracePoint> points)
    {
        if (points.Count < 2)
        {
            return 0;
        }

        double perimeter = 0;
        for (int i = 1; i < points.Count; i++)
        {
            perimeter += Distance(points[i - 1].X, points[i - 1].Y, points[i].X, points[i].Y);
        }
        perimeter += Distance(points[^1].X, points[^1].Y, points[0].X, points[0].Y);
        return perimeter;
    }

    /// <summary>
    /// Min and Max throw on an empty sequence; EvaluateCandidate calls this only after checking for
    /// at least three points.
    /// </summary>
    private static RegionBounds GetBounds(IReadOnlyList<TracePoint> points)
    {
        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        return new RegionBounds(minX, minY, maxX, maxY);
    }

    private static double Distance(double firstX, double firstY, double secondX, double secondY)
    {
        double dx = firstX - secondX;
        double dy = firstY - secondY;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private sealed record RegionCandidate(TracedPath Path, double Score, int Threshold, RegionBounds Bounds);

    /// <summary>
    /// Width and Height are floored at 0, so an inverted box has zero area rather than negative.
    /// </summary>
    private readonly record struct RegionBounds(double MinX, double MinY, double MaxX, double MaxY)
    {
        public double Width => Math.Max(0, MaxX - MinX);
        public double Height => Math.Max(0, MaxY - MinY);
        public double CenterX => (MinX + MaxX) * 0.5;
        public double CenterY => (MinY + MaxY) * 0.5;
        public double Diagonal => Math.Sqrt(Width * Width + Height * Height);
    }
}
