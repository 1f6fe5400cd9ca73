/*
 * Decides whether two camera-vision objects have the same outline and, if so, at what rotation. It
 * scores contour registration, chamfer distance, Hu moments, physical size and hole layout.
 * TryMatch builds or reuses one ContourDescriptor per object: the contour is resampled to a fixed
 * point count, centred, scaled to unit RMS radius and scanned for self-symmetry angles. It aligns
 * the target's points to the reference's by trying every cyclic shift with a closed-form best
 * rotation. Hole matching is then run for each symmetry-equivalent rotation. Each check has a pass
 * gate and a graded score, and the scores blend into a confidence.
 */
using System.Runtime.CompilerServices;
using OpenCvSharp;
using Point = System.Windows.Point;

namespace Mitania;

/// <summary>
/// Result of TryMatch. Every property defaults to zero or false, which is exactly what a degenerate
/// pair returns.
/// </summary>
internal sealed class CameraVisionShapeMatch
{
    public bool IsReliable { get; init; }

    /// <summary>
    /// Angle in (-180, 180] that turns the reference onto the target. It is picked among
    /// symmetry-equivalent candidates by hole matching, so it can differ from the raw contour
    /// alignment angle by a symmetry step.
    /// </summary>
    public double RotationDegrees { get; init; }

    /// <summary>
    /// Root mean squared point misfit after alignment, in units where each contour has RMS radius
    /// 1, so it does not depend on part size.
    /// </summary>
    public double RegistrationRmse { get; init; }

    public double ChamferDistance { get; init; }

    public double HuDistance { get; init; }

    public double Confidence { get; init; }

    public double PhysicalSizeScore { get; init; }

    /// <summary>
    /// Average per-hole score for the chosen rotation. It is 1 when neither object has holes, and
    /// 0.5 when the hole counts match but no rotation paired every hole.
    /// </summary>
    public double HoleMatchScore { get; init; }

    public bool TopologyMatches { get; init; }

    /// <summary>
    /// Mean of the resampled contour points, which is an arc-length centroid rather than an area
    /// centroid.
    /// </summary>
    public Point ReferenceCenterMm { get; init; }

    public Point TargetCenterMm { get; init; }

    /// <summary>
    /// Number of reference self-symmetry angles including 0. A shape with no detected symmetry
    /// gives 1; a square gives 4.
    /// </summary>
    public int EquivalentOrientationCount { get; init; }
}

internal static class CameraVisionShapeMatcher
{
    /// <summary>
    /// Every valid descriptor has exactly this many points, so two contours pair index by index.
    /// Alignment tries this many cyclic shifts of this many point pairs each.
    /// </summary>
    private const int SampleCount = 192;
    /// <summary>
    /// The distance limits here are in normalized units (RMS radius 1), so 0.135 allows an average
    /// misfit of about 13.5% of that radius.
    /// </summary>
    private const double MaximumRegistrationRmse = 0.135d;
    private const double MaximumChamferDistance = 0.115d;
    private const double MaximumCompactnessDelta = 0.13d;
    /// <summary>
    /// Bounds on target/reference perimeter divided by RMS radius, which is a scale-free measure of
    /// outline length.
    /// </summary>
    private const double MinimumNormalizedPerimeterRatio = 0.87d;
    private const double MaximumNormalizedPerimeterRatio = 1.15d;
    private const double MaximumHuDistance = 0.46d;
    /// <summary>
    /// A stricter RMSE which, together with chamfer ≤ 0.075, lets a contour pass even when the Hu
    /// distance is too large or not finite.
    /// </summary>
    private const double StrongGeometryRmse = 0.078d;
    private const double SymmetryRmse = 0.08d;
    /// <summary>
    /// Self-alignments turning less than 10° are near-identity fits and are skipped. Accepted
    /// angles within 7° of an already kept angle are merged into it.
    /// </summary>
    private const double MinimumSymmetryAngleDegrees = 10d;
    private const double SymmetryClusterDegrees = 7d;

    /// <summary>
    /// Keyed by object identity and kept alive only as long as the object. A contour changed after
    /// its first match keeps its old descriptor.
    /// </summary>
    private static readonly ConditionalWeakTable<CameraVisionObject, ContourDescriptor> DescriptorCache = [];

    public static bool TryMatch(CameraVisionObject reference, CameraVisionObject target, out CameraVisionShapeMatch match)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(target);

        // Uses the registration contour when it has at least three points, else the plain contour.
        // The factory runs only on the first lookup for each object.
        var referenceDescriptor = DescriptorCache.GetValue(
            reference,
            item => CreateDescriptor(item.RegistrationContourMm.Count >= 3 ? item.RegistrationContourMm : item.ContourMm));
        var targetDescriptor = DescriptorCache.GetValue(
            target,
            item => CreateDescriptor(item.RegistrationContourMm.Count >= 3 ? item.RegistrationContourMm : item.ContourMm));
        // Only degenerate outlines return false: fewer than three distinct finite points, zero
        // perimeter or zero spread. Every other pair returns true, and IsReliable carries the
        // verdict.
        if (!referenceDescriptor.IsValid || !targetDescriptor.IsValid)
        {
            match = new CameraVisionShapeMatch();
            return false;
        }

        var targetPoints = targetDescriptor.NormalizedPoints;
        // Opposite signs mean the outlines are traced in opposite directions. Reversing the target
        // makes index-for-index pairing walk both outlines the same way; without it a mirrored
        // traversal would never align.
        if (Math.Sign(referenceDescriptor.SignedArea) != Math.Sign(targetDescriptor.SignedArea))
        {
            targetPoints = targetPoints.Reverse().ToArray();
        }

        // The rotation found here turns reference points onto target points, and the chamfer check
        // reuses it.
        var alignment = FindBestAlignment(referenceDescriptor.NormalizedPoints, targetPoints);
        var rmse = Math.Sqrt(Math.Max(0d, alignment.MeanSquaredError));
        var chamferDistance = CalculateBidirectionalChamfer(
            referenceDescriptor.NormalizedPoints,
            targetPoints,
            alignment.RotationDegrees);
        var huDistance = CalculateHuDistance(referenceDescriptor, targetDescriptor);
        // Example: a circle gives about 2π ≈ 6.28 and a square 4√3 ≈ 6.93, a ratio near 1.10 that
        // passes. Compactness (1 vs π/4 ≈ 0.785, delta 0.215 > 0.13) is what rejects that pair.
        var perimeterRatio = targetDescriptor.NormalizedPerimeter /
                             Math.Max(1e-9, referenceDescriptor.NormalizedPerimeter);
        var compactnessDelta = Math.Abs(targetDescriptor.Compactness - referenceDescriptor.Compactness);
        var physical = ComparePhysicalDimensions(
            reference,
            target,
            referenceDescriptor,
            targetDescriptor);
        // The rotation this step chooses, not the raw alignment angle, is the one reported.
        var topology = ChooseRotationAndMatchTopology(
            reference,
            target,
            referenceDescriptor,
            targetDescriptor,
            alignment.RotationDegrees);

        var contourAccepted = rmse <= MaximumRegistrationRmse &&
                              chamferDistance <= MaximumChamferDistance;
        var perimeterAccepted = perimeterRatio is >= MinimumNormalizedPerimeterRatio and
                                                 <= MaximumNormalizedPerimeterRatio &&
                                                 compactnessDelta <= MaximumCompactnessDelta;
        // A non-finite Hu distance fails the first test, so only the strong-geometry branch can
        // accept such a pair.
        var huAccepted = huDistance <= MaximumHuDistance ||
                         (rmse <= StrongGeometryRmse && chamferDistance <= 0.075d);
        // Example: RMSE 0.0675 and chamfer 0.0575 are each half their limits, giving 1 - (0.5·0.58
        // + 0.5·0.42) = 0.5.
        var geometryScore = 1d - Math.Clamp(
            (rmse / MaximumRegistrationRmse * 0.58d) + (chamferDistance / MaximumChamferDistance * 0.42d),
            0d,
            1d);
        var huScore = double.IsFinite(huDistance)
            ? 1d - Math.Clamp(huDistance / MaximumHuDistance, 0d, 1d)
            : 0d;
        var compactnessScore = 1d - Math.Clamp(compactnessDelta / MaximumCompactnessDelta, 0d, 1d);
        // The weights sum to 1. Example: geometry 0.5 with every other score 1 gives 0.21 + 0.27 +
        // 0.20 + 0.07 + 0.04 = 0.79.
        var confidence = Math.Clamp(
            (geometryScore * 0.42d) +
            (physical.Score * 0.27d) +
            (topology.Score * 0.20d) +
            (compactnessScore * 0.07d) +
            (huScore * 0.04d),
            0d,
            1d);
        // Every gate must pass and confidence must reach 0.64. Unequal hole counts alone make the
        // pair unreliable, because topology is then never compatible.
        var isReliable = contourAccepted &&
                         perimeterAccepted &&
                         huAccepted &&
                         physical.IsCompatible &&
                         topology.IsCompatible &&
                         confidence >= 0.64d;

        match = new CameraVisionShapeMatch
        {
            IsReliable = isReliable,
            RotationDegrees = topology.RotationDegrees,
            RegistrationRmse = rmse,
            ChamferDistance = chamferDistance,
            HuDistance = huDistance,
            Confidence = confidence,
            PhysicalSizeScore = physical.Score,
            HoleMatchScore = topology.Score,
            TopologyMatches = topology.IsCompatible,
            ReferenceCenterMm = referenceDescriptor.CenterMm,
            TargetCenterMm = targetDescriptor.CenterMm,
            EquivalentOrientationCount = referenceDescriptor.SymmetryAnglesDegrees.Count
        };
        return true;
    }

    /// <summary>
    /// Compares raw millimetre sizes, since the normalized descriptors discard scale. Width is
    /// compared with width and height with height, as given.
    /// </summary>
    private static PhysicalComparison ComparePhysicalDimensions(
        CameraVisionObject reference,
        CameraVisionObject target,
        ContourDescriptor referenceDescriptor,
        ContourDescriptor targetDescriptor)
    {
        var referenceSize = Math.Max(reference.WidthMm, reference.HeightMm);
        var targetSize = Math.Max(target.WidthMm, target.HeightMm);
        // The tolerance is 6.5% of the larger maximum dimension, kept within 0.75–3 mm. Examples:
        // 20 mm gives 1.3 mm, 10 mm clamps up to 0.75 mm, 60 mm clamps down to 3 mm.
        var maximumDimensionDelta = Math.Clamp(
            Math.Max(referenceSize, targetSize) * 0.065d,
            0.75d,
            3.0d);
        var widthDelta = Math.Abs(reference.WidthMm - target.WidthMm);
        var heightDelta = Math.Abs(reference.HeightMm - target.HeightMm);
        // Area comes from the objects, while perimeter comes from the resampled descriptor
        // contours. The 0.001 floors avoid division by zero.
        var areaRatio = target.AreaMm2 / Math.Max(0.001d, reference.AreaMm2);
        var perimeterRatio = targetDescriptor.PerimeterMm / Math.Max(0.001d, referenceDescriptor.PerimeterMm);

        var compatible =
            widthDelta <= maximumDimensionDelta &&
            heightDelta <= maximumDimensionDelta &&
            areaRatio is >= 0.78d and <= 1.28d &&
            perimeterRatio is >= 0.84d and <= 1.18d;

        var dimensionScore = 1d - Math.Clamp(
            ((widthDelta + heightDelta) * 0.5d) / Math.Max(0.001d, maximumDimensionDelta),
            0d,
            1d);
        // The log makes ratios symmetric: 1.28 and 1/1.28 both score 0. A ratio of 1.13 gives ln
        // 1.13 / ln 1.28 ≈ 0.495, so a score of about 0.505.
        var areaScore = 1d - Math.Clamp(
            Math.Abs(Math.Log(Math.Max(1e-9, areaRatio))) / Math.Log(1.28d),
            0d,
            1d);
        var perimeterScore = 1d - Math.Clamp(
            Math.Abs(Math.Log(Math.Max(1e-9, perimeterRatio))) / Math.Log(1.18d),
            0d,
            1d);
        var score = Math.Clamp(
            (dimensionScore * 0.50d) +
            (areaScore * 0.30d) +
            (perimeterScore * 0.20d),
            0d,
            1d);
        return new PhysicalComparison(compatible, score);
    }

    /// <summary>
    /// Expands the alignment angle by each reference symmetry angle and runs hole matching at each
    /// candidate. The best compatible one is returned, with near-ties going to the smallest
    /// absolute rotation.
    /// </summary>
    private static RotationTopologyComparison ChooseRotationAndMatchTopology(
        CameraVisionObject reference,
        CameraVisionObject target,
        ContourDescriptor referenceDescriptor,
        ContourDescriptor targetDescriptor,
        double baseRotation)
    {
        var equivalentRotations = new List<double>();
        foreach (var orientation in referenceDescriptor.SymmetryAnglesDegrees)
        {
            var candidate = NormalizeDegrees(baseRotation + orientation);
            // Candidates within 1° of one already listed are dropped.
            if (equivalentRotations.All(existing => AngularDistance(existing, candidate) >= 1.0d))
            {
                equivalentRotations.Add(candidate);
            }
        }

        // Guards against an empty symmetry list, so there is always at least the base rotation.
        if (equivalentRotations.Count == 0)
        {
            equivalentRotations.Add(NormalizeDegrees(baseRotation));
        }

        // Returned when no candidate is compatible: the smallest-magnitude rotation, with partial
        // credit only if the hole counts agree.
        var best = new RotationTopologyComparison(
            isCompatible: false,
            rotationDegrees: ChooseLeastAbsoluteRotation(equivalentRotations),
            score: reference.Holes.Count == target.Holes.Count ? 0.5d : 0d);

        foreach (var rotation in equivalentRotations)
        {
            var candidate = MatchHolesForRotation(
                reference,
                target,
                referenceDescriptor.CenterMm,
                targetDescriptor.CenterMm,
                rotation);
            if (candidate.IsCompatible &&
                (!best.IsCompatible || candidate.Score > best.Score + 1e-9))
            {
                best = candidate;
                continue;
            }

            // Scores within 0.015 count as equal, and the smaller turn wins. Example: for a
            // hole-less square aligned at 95°, the candidates 95, -175, -85 and 5 all score 1, so
            // 5 is kept.
            if (candidate.IsCompatible &&
                best.IsCompatible &&
                Math.Abs(candidate.Score - best.Score) <= 0.015d &&
                Math.Abs(candidate.RotationDegrees) < Math.Abs(best.RotationDegrees))
            {
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// Pairs every reference hole with a distinct target hole at this rotation. Compatible means
    /// every hole paired; the score is the mean pairing quality.
    /// </summary>
    private static RotationTopologyComparison MatchHolesForRotation(
        CameraVisionObject reference,
        CameraVisionObject target,
        Point referenceCenter,
        Point targetCenter,
        double rotationDegrees)
    {
        if (reference.Holes.Count != target.Holes.Count)
        {
            return new RotationTopologyComparison(false, rotationDegrees, 0d);
        }

        // Equal counts of zero holes are a perfect topological match.
        if (reference.Holes.Count == 0)
        {
            return new RotationTopologyComparison(true, rotationDegrees, 1d);
        }

        // Offsets are divided by the part's larger dimension, floored at 1 mm, so the position
        // gate is relative to part size.
        var referenceScale = Math.Max(1d, Math.Max(reference.WidthMm, reference.HeightMm));
        var targetScale = Math.Max(1d, Math.Max(target.WidthMm, target.HeightMm));
        var usedTargets = new bool[target.Holes.Count];
        var totalScore = 0d;

        // Larger reference holes choose first, and each choice is fixed before smaller holes are
        // considered.
        foreach (var referenceHole in reference.Holes.OrderByDescending(hole => hole.AreaMm2))
        {
            // The reference offset is turned by the candidate rotation in the same sense as the
            // alignment, so the right rotation lands it on the target hole's offset.
            var referenceNormalized = RotateVector(
                new Point(
                    (referenceHole.CenterMm.X - referenceCenter.X) / referenceScale,
                    (referenceHole.CenterMm.Y - referenceCenter.Y) / referenceScale),
                rotationDegrees);
            var bestTargetIndex = -1;
            var bestCost = double.PositiveInfinity;
            var bestScore = 0d;

            for (var index = 0; index < target.Holes.Count; index++)
            {
                if (usedTargets[index])
                {
                    continue;
                }

                var targetHole = target.Holes[index];
                var areaRatio = targetHole.AreaMm2 / Math.Max(0.001d, referenceHole.AreaMm2);
                if (areaRatio is < 0.65d or > 1.55d)
                {
                    continue;
                }

                var targetNormalized = new Point(
                    (targetHole.CenterMm.X - targetCenter.X) / targetScale,
                    (targetHole.CenterMm.Y - targetCenter.Y) / targetScale);
                var positionDistance = (targetNormalized - referenceNormalized).Length;
                var circularityDelta = Math.Abs(targetHole.Circularity - referenceHole.Circularity);
                var contourPenalty = CalculateHoleContourDistance(
                    referenceHole.ContourMm,
                    targetHole.ContourMm);

                // Example: on a 40 mm part, a 2 mm centre offset is 0.05 normalized and passes the
                // 0.09 gate.
                if (positionDistance > 0.09d || circularityDelta > 0.30d || contourPenalty > 0.20d)
                {
                    continue;
                }

                // Ratios 1.55 and 1/1.55 give a penalty of 1. The area gate keeps the penalty just
                // under 1.
                var sizePenalty = Math.Abs(Math.Log(Math.Max(1e-9, areaRatio))) / Math.Log(1.55d);
                // Each term is its gated quantity as a fraction of its limit, weighted
                // 0.48/0.24/0.10/0.18, so cost stays within [0, 1]. In the 2 mm example the
                // position term alone is 0.05/0.09·0.48 ≈ 0.27.
                var cost = (positionDistance / 0.09d * 0.48d) +
                           (Math.Clamp(sizePenalty, 0d, 1d) * 0.24d) +
                           (circularityDelta / 0.30d * 0.10d) +
                           (contourPenalty / 0.20d * 0.18d);
                if (cost < bestCost)
                {
                    bestCost = cost;
                    bestTargetIndex = index;
                    bestScore = 1d - Math.Clamp(cost, 0d, 1d);
                }
            }

            // One unmatched reference hole makes the whole rotation incompatible.
            if (bestTargetIndex < 0)
            {
                return new RotationTopologyComparison(false, rotationDegrees, 0d);
            }

            // A target hole can be used only once.
            usedTargets[bestTargetIndex] = true;
            totalScore += bestScore;
        }

        return new RotationTopologyComparison(
            isCompatible: true,
            rotationDegrees: rotationDegrees,
            score: Math.Clamp(totalScore / reference.Holes.Count, 0d, 1d));
    }

    /// <summary>
    /// Returns the scale- and rotation-free registration RMSE of two hole outlines. It gives 0,
    /// meaning no penalty, when either outline is too short or degenerate. Descriptors here are not
    /// cached, so each call also runs symmetry detection on both holes.
    /// </summary>
    private static double CalculateHoleContourDistance(
        IReadOnlyList<Point> reference,
        IReadOnlyList<Point> target)
    {
        if (reference.Count < 3 || target.Count < 3)
        {
            return 0d;
        }

        var referenceDescriptor = CreateDescriptor(reference);
        var targetDescriptor = CreateDescriptor(target);
        if (!referenceDescriptor.IsValid || !targetDescriptor.IsValid)
        {
            return 0d;
        }

        var targetPoints = targetDescriptor.NormalizedPoints;
        if (Math.Sign(referenceDescriptor.SignedArea) != Math.Sign(targetDescriptor.SignedArea))
        {
            targetPoints = targetPoints.Reverse().ToArray();
        }

        var alignment = FindBestAlignment(referenceDescriptor.NormalizedPoints, targetPoints);
        return Math.Sqrt(Math.Max(0d, alignment.MeanSquaredError));
    }

    /// <summary>
    /// Turns a raw outline into the normalized form all comparisons use. The steps are cleaning,
    /// arc-length resampling, centring on the mean point and dividing by RMS radius.
    /// </summary>
    private static ContourDescriptor CreateDescriptor(IReadOnlyList<Point> source)
    {
        var cleaned = new List<Point>(source.Count);
        foreach (var point in source)
        {
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
            {
                continue;
            }

            // Drops non-finite points and consecutive duplicates closer than 1e-6, which would
            // create zero-length segments.
            if (cleaned.Count == 0 || (cleaned[^1] - point).Length > 1e-6)
            {
                cleaned.Add(point);
            }
        }

        // A closing point that repeats the first is removed, because the resampler already closes
        // the loop itself.
        if (cleaned.Count > 1 && (cleaned[0] - cleaned[^1]).Length <= 1e-6)
        {
            cleaned.RemoveAt(cleaned.Count - 1);
        }

        if (cleaned.Count < 3)
        {
            return ContourDescriptor.Invalid;
        }

        var resampled = ResampleClosedContour(cleaned, SampleCount, out var perimeter);
        if (resampled.Length != SampleCount || !double.IsFinite(perimeter) || perimeter <= 1e-6)
        {
            return ContourDescriptor.Invalid;
        }

        var center = new Point(
            resampled.Average(point => point.X),
            resampled.Average(point => point.Y));
        var meanSquaredRadius = resampled.Average(point =>
        {
            var dx = point.X - center.X;
            var dy = point.Y - center.Y;
            return (dx * dx) + (dy * dy);
        });
        // Dividing by RMS radius gives the normalized points a mean squared distance of 1 from the
        // origin, which is what the fixed RMSE limits assume.
        var scale = Math.Sqrt(Math.Max(0d, meanSquaredRadius));
        if (!double.IsFinite(scale) || scale <= 1e-6)
        {
            return ContourDescriptor.Invalid;
        }

        var normalized = resampled
            .Select(point => new Point(
                (point.X - center.X) / scale,
                (point.Y - center.Y) / scale))
            .ToArray();
        var signedArea = CalculateSignedArea(normalized);
        // Compactness uses the unscaled area with the unscaled perimeter, so the ratio stays
        // dimensionless.
        var originalSignedArea = Math.Abs(CalculateSignedArea(resampled));
        // 4πA/P² is near 1 for a circle and π/4 ≈ 0.785 for a square.
        var compactness = Math.Clamp(
            (4d * Math.PI * originalSignedArea) / Math.Max(1e-9, perimeter * perimeter),
            0d,
            1d);

        return new ContourDescriptor
        {
            IsValid = true,
            CenterMm = center,
            NormalizedPoints = normalized,
            SignedArea = signedArea,
            PerimeterMm = perimeter,
            NormalizedPerimeter = perimeter / scale,
            Compactness = compactness,
            SymmetryAnglesDegrees = DetectSymmetryAngles(normalized),
            CvContour = normalized
                .Select(point => new OpenCvSharp.Point(
                    (int)Math.Round(point.X * 10000d),
                    (int)Math.Round(point.Y * 10000d)))
                .ToArray()
        };
    }

    /// <summary>
    /// Places sampleCount points at equal arc-length spacing around the closed polygon. It outputs
    /// the total perimeter, or returns an empty array when the perimeter is not positive and
    /// finite.
    /// </summary>
    private static Point[] ResampleClosedContour(
        IReadOnlyList<Point> contour,
        int sampleCount,
        out double totalLength)
    {
        // distances[i] is the cumulative length up to vertex i. The last entry includes the
        // closing segment back to vertex 0.
        var distances = new double[contour.Count + 1];
        totalLength = 0d;

        for (var index = 0; index < contour.Count; index++)
        {
            var start = contour[index];
            var end = contour[(index + 1) % contour.Count];
            totalLength += (end - start).Length;
            distances[index + 1] = totalLength;
        }

        if (!double.IsFinite(totalLength) || totalLength <= 1e-6)
        {
            return Array.Empty<Point>();
        }

        var result = new Point[sampleCount];
        var segmentIndex = 0;
        for (var index = 0; index < sampleCount; index++)
        {
            // Example: for a unit square with 4 vertices, L = 4 and sample 50 sits at 1.0417. That
            // is on segment 1, at t ≈ 0.042.
            var distance = index * totalLength / sampleCount;
            // Sample distances only increase, so the segment index only moves forward and the
            // whole pass is linear.
            while (segmentIndex < contour.Count - 1 && distances[segmentIndex + 1] < distance)
            {
                segmentIndex++;
            }

            var start = contour[segmentIndex];
            var end = contour[(segmentIndex + 1) % contour.Count];
            var segmentLength = distances[segmentIndex + 1] - distances[segmentIndex];
            var t = segmentLength <= 1e-9
                ? 0d
                : Math.Clamp((distance - distances[segmentIndex]) / segmentLength, 0d, 1d);
            result[index] = new Point(
                start.X + ((end.X - start.X) * t),
                start.Y + ((end.Y - start.Y) * t));
        }

        return result;
    }

    /// <summary>
    /// Tries every cyclic shift of the target, keeps the lowest mean squared error, and keeps the
    /// earliest shift on ties. If no error compares below infinity, the infinite error fails every
    /// RMSE gate.
    /// </summary>
    private static AlignmentCandidate FindBestAlignment(
        IReadOnlyList<Point> reference,
        IReadOnlyList<Point> target)
    {
        var best = new AlignmentCandidate(0d, double.PositiveInfinity);
        for (var shift = 0; shift < reference.Count; shift++)
        {
            var candidate = EvaluateAlignment(reference, target, shift);
            if (candidate.MeanSquaredError < best.MeanSquaredError)
            {
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// For one pairing of reference[i] with target[i+shift], computes the least-squares rotation in
    /// closed form and its mean squared error. Both point sets are centred at the origin, so no
    /// translation term is needed.
    /// </summary>
    private static AlignmentCandidate EvaluateAlignment(
        IReadOnlyList<Point> reference,
        IReadOnlyList<Point> target,
        int shift)
    {
        double correlation = 0d;
        double crossProduct = 0d;
        var count = reference.Count;
        for (var index = 0; index < count; index++)
        {
            var p = reference[index];
            var q = target[(index + shift) % count];
            correlation += (p.X * q.X) + (p.Y * q.Y);
            crossProduct += (p.X * q.Y) - (p.Y * q.X);
        }

        // atan2 of the summed cross and dot products is the angle that best turns p onto q. If
        // every q is p turned by 30°, the ratio is tan 30° and the angle comes out as 30°.
        var angle = Math.Atan2(crossProduct, correlation);
        var cosine = Math.Cos(angle);
        var sine = Math.Sin(angle);
        double error = 0d;
        for (var index = 0; index < count; index++)
        {
            var p = reference[index];
            var q = target[(index + shift) % count];
            var rotatedX = (p.X * cosine) - (p.Y * sine);
            var rotatedY = (p.X * sine) + (p.Y * cosine);
            var dx = rotatedX - q.X;
            var dy = rotatedY - q.Y;
            error += (dx * dx) + (dy * dy);
        }

        return new AlignmentCandidate(
            NormalizeDegrees(angle * 180d / Math.PI),
            error / Math.Max(1, count));
    }

    /// <summary>
    /// Symmetric chamfer: it averages the mean squared nearest-point distances in both directions
    /// and takes the root, so neither outline can hide extra parts.
    /// </summary>
    private static double CalculateBidirectionalChamfer(
        IReadOnlyList<Point> reference,
        IReadOnlyList<Point> target,
        double rotationDegrees)
    {
        var rotatedReference = reference
            .Select(point => RotateVector(point, rotationDegrees))
            .ToArray();
        var referenceToTarget = CalculateDirectedChamfer(rotatedReference, target);
        var targetToReference = CalculateDirectedChamfer(target, rotatedReference);
        return Math.Sqrt(Math.Max(0d, (referenceToTarget + targetToReference) * 0.5d));
    }

    /// <summary>
    /// Brute-force nearest-point search. An empty source gives 0 through the Max(1, ...) divisor.
    /// </summary>
    private static double CalculateDirectedChamfer(
        IReadOnlyList<Point> source,
        IReadOnlyList<Point> target)
    {
        double total = 0d;
        foreach (var point in source)
        {
            var closest = double.PositiveInfinity;
            foreach (var candidate in target)
            {
                var dx = point.X - candidate.X;
                var dy = point.Y - candidate.Y;
                var squared = (dx * dx) + (dy * dy);
                if (squared < closest)
                {
                    closest = squared;
                }
            }

            total += closest;
        }

        return total / Math.Max(1, source.Count);
    }

    /// <summary>
    /// Finds rotations that map the contour onto itself by aligning it with its own cyclic shifts.
    /// Example: a square sampled at 48 points per side fits exactly at shifts 48, 96 and 144,
    /// giving 90°, 180° and -90°.
    /// </summary>
    private static IReadOnlyList<double> DetectSymmetryAngles(IReadOnlyList<Point> points)
    {
        var candidates = new List<AlignmentCandidate>();
        // Shift 0 is skipped because the identity is added explicitly below.
        for (var shift = 1; shift < points.Count; shift++)
        {
            var candidate = EvaluateAlignment(points, points, shift);
            if (Math.Abs(NormalizeDegrees(candidate.RotationDegrees)) >= MinimumSymmetryAngleDegrees &&
                Math.Sqrt(Math.Max(0d, candidate.MeanSquaredError)) <= SymmetryRmse)
            {
                candidates.Add(candidate);
            }
        }

        var angles = new List<double> { 0d };
        // Best fits come first, so each kept angle represents its cluster. Nearby shifts such as
        // 47 fit almost as well and are merged away by the 7° rule.
        foreach (var candidate in candidates.OrderBy(item => item.MeanSquaredError))
        {
            var angle = NormalizeDegrees(candidate.RotationDegrees);
            if (angles.All(existing => AngularDistance(existing, angle) >= SymmetryClusterDegrees))
            {
                angles.Add(angle);
            }

            // The list is capped at 24 angles, counting the identity.
            if (angles.Count >= 24)
            {
                break;
            }
        }

        return angles;
    }

    /// <summary>
    /// Returns the angle closest to 0, keeping the first one on ties, or 0 for an empty sequence.
    /// </summary>
    private static double ChooseLeastAbsoluteRotation(IEnumerable<double> rotations)
    {
        var result = 0d;
        var hasValue = false;
        foreach (var rotation in rotations)
        {
            var normalized = NormalizeDegrees(rotation);
            if (!hasValue || Math.Abs(normalized) < Math.Abs(result))
            {
                result = normalized;
                hasValue = true;
            }
        }

        return result;
    }

    /// <summary>
    /// Positive angles turn +X toward +Y, the same sense as the rotation in EvaluateAlignment.
    /// </summary>
    private static Point RotateVector(Point point, double angleDegrees)
    {
        var radians = angleDegrees * Math.PI / 180d;
        var cosine = Math.Cos(radians);
        var sine = Math.Sin(radians);
        return new Point(
            point.X * cosine - point.Y * sine,
            point.X * sine + point.Y * cosine);
    }

    private static double CalculateHuDistance(ContourDescriptor reference, ContourDescriptor target)
    {
        try
        {
            // Mode I1 compares log-scaled Hu moment invariants, which are unaffected by
            // translation, scale and rotation.
            var distance = Cv2.MatchShapes(
                reference.CvContour,
                target.CvContour,
                ShapeMatchModes.I1,
                0d);
            return double.IsFinite(distance) ? Math.Abs(distance) : double.PositiveInfinity;
        }
        catch
        {
            // Any exception from OpenCV counts as an unusable distance rather than failing the
            // match.
            return double.PositiveInfinity;
        }
    }

    /// <summary>
    /// Shoelace formula. Only the sign is compared across contours, so the axis orientation does
    /// not matter.
    /// </summary>
    private static double CalculateSignedArea(IReadOnlyList<Point> points)
    {
        var area = 0d;
        for (var index = 0; index < points.Count; index++)
        {
            var current = points[index];
            var next = points[(index + 1) % points.Count];
            area += (current.X * next.Y) - (next.X * current.Y);
        }

        return area * 0.5d;
    }

    /// <summary>
    /// Shortest angular gap. Example: 170° and -170° give 340, which normalizes to -20, so the gap
    /// is 20.
    /// </summary>
    private static double AngularDistance(double first, double second)
    {
        return Math.Abs(NormalizeDegrees(first - second));
    }

    /// <summary>
    /// Maps an angle into (-180, 180], so 540 becomes 180 and -180 becomes 180. NaN passes through
    /// unchanged.
    /// </summary>
    private static double NormalizeDegrees(double angle)
    {
        while (angle > 180d)
        {
            angle -= 360d;
        }

        while (angle <= -180d)
        {
            angle += 360d;
        }

        return angle;
    }

    private readonly struct AlignmentCandidate(double rotationDegrees, double meanSquaredError)
    {
        public double RotationDegrees { get; } = rotationDegrees;

        public double MeanSquaredError { get; } = meanSquaredError;
    }

    private readonly struct PhysicalComparison(bool isCompatible, double score)
    {
        public bool IsCompatible { get; } = isCompatible;

        public double Score { get; } = score;
    }

    private readonly struct RotationTopologyComparison(
        bool isCompatible,
        double rotationDegrees,
        double score)
    {
        public bool IsCompatible { get; } = isCompatible;

        public double RotationDegrees { get; } = rotationDegrees;

        public double Score { get; } = score;
    }

    /// <summary>
    /// Shared normalized form of one outline. The static Invalid instance has IsValid false and
    /// empty arrays, and callers must check IsValid before using the other properties.
    /// </summary>
    private sealed class ContourDescriptor
    {
        public static ContourDescriptor Invalid { get; } = new();

        public bool IsValid { get; init; }

        public Point CenterMm { get; init; }

        public Point[] NormalizedPoints { get; init; } = Array.Empty<Point>();

        public double SignedArea { get; init; }

        public double PerimeterMm { get; init; }

        public double NormalizedPerimeter { get; init; }

        public double Compactness { get; init; }

        public IReadOnlyList<double> SymmetryAnglesDegrees { get; init; } = Array.Empty<double>();

        public OpenCvSharp.Point[] CvContour { get; init; } = Array.Empty<OpenCvSharp.Point>();
    }
}
