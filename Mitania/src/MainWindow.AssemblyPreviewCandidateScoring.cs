/*
 * Ranks candidate 3D placements for panels in an assembly preview and picks the panel that anchors
 * the assembly. The candidate generator turns the mate labels of a moving panel and a transformed
 * target panel into a frame-mapping transform. It then adds mirrored, re-normaled and flipped
 * variants of that transform. Each candidate is scored by summing the depth cost, the joint fit,
 * the tilt, the height above ground, the overlap with panels already mounted and the worst joint
 * distance. Misfit terms add and satisfied joints subtract, so a smaller total means a better
 * placement. A separate heuristic picks the base panel, and there the highest score wins. All
 * members are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Point = System.Windows.Point;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Builds the total from independent terms, and each term only adds or subtracts. A candidate
    /// can therefore be reasoned about by summing its pieces: depth and joint fit, tilt, ground
    /// clearance, overlap, then the square of the worst joint distance.
    /// </summary>
    private static double ScoreAssemblyPreviewMountedPanelCandidate(
        AssemblyPreviewPanel3D movingPanel,
        Transform3D candidateTransform,
        IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
        IReadOnlyDictionary<WorkspaceItem, Transform3D> mountedTransforms,
        IReadOnlyList<AssemblyPreviewPanel3D> panels,
        IReadOnlySet<WorkspaceItem> mountedItems,
        Point origin,
        double thickness,
        int targetDepth,
        bool targetIsBase)
    {
        // Deeper targets cost 180 per level, so with targetDepth 2 the score starts at 360.
        var score = targetDepth * 180.0;
        if (targetIsBase)
        {
            // A base target costs 260 less.
            score -= 260.0;
        }

        var constraintCount = 0;
        var maxConstraintDistance = 0.0;
        foreach (var constraint in constraints)
        {
            // Each constraint contributes its fit score. Only the largest center distance over all
            // constraints is kept for the quadratic term at the end.
            var pairScore = ScoreAssemblyPreviewConstraint(
                candidateTransform,
                constraint.MovingLabels,
                constraint.TargetLabels,
                origin,
                thickness,
                constraint.TargetTransform);
            score += pairScore.Score;
            maxConstraintDistance = Math.Max(maxConstraintDistance, pairScore.CenterDistance);
            constraintCount++;
        }

        // Every joint this placement satisfies earns 520. Two or more joints earn a further 420,
        // so two constraints subtract 1460 in total, which lets multi-joint placements beat single
        // joints with a better fit.
        score -= constraintCount * 520.0;
        if (constraintCount >= 2)
        {
            score -= 420.0;
        }

        // Takes the 2D bounds center of the moving panel, lifts it onto the joint plane and then
        // moves it with the candidate, so it can be checked against the ground.
        var movingCenter = ToPreviewPoint3D(new Point(
            movingPanel.Bounds.Left + (movingPanel.Bounds.Width / 2.0),
            movingPanel.Bounds.Top + (movingPanel.Bounds.Height / 2.0)), origin, AssemblyPreviewJointPlaneZ(thickness));
        var movingTransformedCenter = candidateTransform.Transform(movingCenter);
        // WPF applies no translation when it transforms a Vector3D, so this is purely the rotated
        // face normal. If |Z| is near 1 the panel still lies flat, which costs up to 760.
        var movingNormal = candidateTransform.Transform(new Vector3D(0, 0, 1));
        NormalizeOrDefault(ref movingNormal, new Vector3D(0, 0, 1));
        var movingVerticalMagnitude = Math.Abs(movingNormal.Z);
        score += movingVerticalMagnitude * 760.0;
        // The ground threshold is max(0.5, 0.2·thickness). For a thickness of 18 it is 3.6, and a
        // center below it costs 950.
        if (movingTransformedCenter.Z < Math.Max(0.5, thickness * 0.2))
        {
            score += 950.0;
        }
        else
        {
            // A center above the threshold earns a small reward for height, capped at 180·0.18 =
            // 32.4, so height only breaks near-ties.
            score -= Math.Min(movingTransformedCenter.Z, 180.0) * 0.18;
        }

        score += ScoreAssemblyPreviewGrossOverlapPenalty(
            movingPanel,
            candidateTransform,
            panels,
            mountedItems,
            mountedTransforms,
            origin,
            thickness);

        // The worst joint gap grows quadratically: a gap of 10 units adds 8, and a gap of 50 adds
        // 200.
        score += maxConstraintDistance * maxConstraintDistance * 0.08;

        return score;
    }

    /// <summary>
    /// Scores a single joint. Mate points are placed by each side's own transform, then compared on
    /// center distance, point-by-point match, direction agreement and point count. The center
    /// distance is also returned for the caller's worst-gap term.
    /// </summary>
    private static AssemblyPreviewEdgeScore ScoreAssemblyPreviewConstraint(
        Transform3D candidate,
        IReadOnlyList<AssemblyPreviewPairLabel3D> movingLabels,
        IReadOnlyList<AssemblyPreviewPairLabel3D> targetLabels,
        Point origin,
        double thickness,
        Transform3D targetTransform)
    {
        var movingPoints = GetAssemblyPreviewMatePoints(movingLabels, origin, thickness, candidate);
        var targetPoints = GetAssemblyPreviewMatePoints(targetLabels, origin, thickness, targetTransform);
        var movingCenter = AveragePreviewPoints(movingPoints);
        var targetCenter = AveragePreviewPoints(targetPoints);
        // Center distance enters squared at 0.65, so a gap of 4 adds 10.4.
        var centerDistance = (movingCenter - targetCenter).Length;

        var matchScore = ScoreAssemblyPreviewPointSetMatch(movingPoints, targetPoints);
        var tangentMismatch = ScoreAssemblyPreviewTangentMismatch(movingPoints, targetPoints);
        var tangentPenalty = tangentMismatch * 160.0;
        // A count mismatch is charged here at 420 per point. It is charged again inside the
        // point-set match at 250 per point, which gets scaled by 1.35 in the total.
        var countMismatchPenalty = Math.Abs(movingPoints.Count - targetPoints.Count) * 420.0;
        return new AssemblyPreviewEdgeScore(
            (centerDistance * centerDistance * 0.65) + (matchScore * 1.35) + tangentPenalty + countMismatchPenalty,
            centerDistance);
    }

    /// <summary>
    /// Returns 0 when the two point sets run parallel or anti-parallel and 1 when they are
    /// perpendicular. With fewer than two points on either side no direction exists, so it returns
    /// 0.
    /// </summary>
    private static double ScoreAssemblyPreviewTangentMismatch(
        IReadOnlyList<Point3D> movingPoints,
        IReadOnlyList<Point3D> targetPoints)
    {
        if (movingPoints.Count < 2 || targetPoints.Count < 2)
        {
            return 0.0;
        }

        var movingAxis = ComputePreviewPointSetAxis(movingPoints);
        var targetAxis = ComputePreviewPointSetAxis(targetPoints);
        var alignment = Math.Abs(Vector3D.DotProduct(movingAxis, targetAxis));
        return Math.Max(0.0, 1.0 - Math.Min(1.0, alignment));
    }

    /// <summary>
    /// An empty list yields the origin (0,0,0).
    /// </summary>
    private static Point3D AveragePreviewPoints(IReadOnlyList<Point3D> points)
    {
        if (points.Count == 0)
        {
            return default;
        }

        return new Point3D(
            points.Average(point => point.X),
            points.Average(point => point.Y),
            points.Average(point => point.Z));
    }

    /// <summary>
    /// Charges for the moving panel's XY bounding box overlapping the boxes of panels already
    /// mounted. The panel itself and panels not yet mounted are skipped. The charge is 0.18 per
    /// unit area when the faces are nearly parallel, where |dot| &gt; 0.78, and 0.035 otherwise.
    /// The total is capped at 6500. For example, a parallel overlap of 100×50 adds 900.
    /// </summary>
    private static double ScoreAssemblyPreviewGrossOverlapPenalty(
        AssemblyPreviewPanel3D movingPanel,
        Transform3D candidateTransform,
        IReadOnlyList<AssemblyPreviewPanel3D> panels,
        IReadOnlySet<WorkspaceItem> mountedItems,
        IReadOnlyDictionary<WorkspaceItem, Transform3D> mountedTransforms,
        Point origin,
        double thickness)
    {
        var movingFootprint = GetAssemblyPreviewTransformedFootprint(movingPanel, candidateTransform, origin, thickness);
        var movingNormal = candidateTransform.Transform(new Vector3D(0, 0, 1));
        NormalizeOrDefault(ref movingNormal, new Vector3D(0, 0, 1));

        var penalty = 0.0;
        foreach (var otherPanel in panels)
        {
            if (ReferenceEquals(otherPanel.Item, movingPanel.Item) || !mountedItems.Contains(otherPanel.Item))
            {
                continue;
            }

            // A mounted panel with no stored transform is treated as sitting at its flat layout
            // position.
            var otherTransform = mountedTransforms.TryGetValue(otherPanel.Item, out var placedTransform)
                ? placedTransform
                : Transform3D.Identity;
            var otherFootprint = GetAssemblyPreviewTransformedFootprint(otherPanel, otherTransform, origin, thickness);
            // Rect.Intersect yields an empty rect when the boxes are disjoint or either box is
            // empty, so those pairs cost nothing.
            var footprintOverlap = Rect.Intersect(movingFootprint, otherFootprint);
            if (footprintOverlap.IsEmpty)
            {
                continue;
            }

            var otherNormal = otherTransform.Transform(new Vector3D(0, 0, 1));
            NormalizeOrDefault(ref otherNormal, new Vector3D(0, 0, 1));
            var normalAlignment = Math.Abs(Vector3D.DotProduct(movingNormal, otherNormal));
            var overlapArea = footprintOverlap.Width * footprintOverlap.Height;
            penalty += overlapArea * (normalAlignment > 0.78 ? 0.18 : 0.035);
        }

        return Math.Min(penalty, 6500.0);
    }

    /// <summary>
    /// Moves the outline at mid-thickness by the transform, then drops Z and returns the
    /// axis-aligned XY bounds. An empty outline gives Rect.Empty.
    /// </summary>
    private static Rect GetAssemblyPreviewTransformedFootprint(
        AssemblyPreviewPanel3D panel,
        Transform3D transform,
        Point origin,
        double thickness)
    {
        var points = panel.Outline
            .Select(point => transform.Transform(ToPreviewPoint3D(point, origin, thickness / 2.0)))
            .ToList();
        if (points.Count == 0)
        {
            return Rect.Empty;
        }

        var minX = points.Min(point => point.X);
        var maxX = points.Max(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxY = points.Max(point => point.Y);
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    /// <summary>
    /// A lazy iterator that yields nothing if either label list is empty. Otherwise it yields 2
    /// tangent signs × 2 normal signs × 3 variants = 12 frame candidates, then 2 hinge fallbacks,
    /// for 14 in all.
    /// </summary>
    private static IEnumerable<Transform3D> CreateAssemblyPreviewAttachToTransformedTargetCandidates(
        AssemblyPreviewPanel3D movingPanel,
        IReadOnlyList<AssemblyPreviewPairLabel3D> movingLabels,
        IReadOnlyList<AssemblyPreviewPairLabel3D> targetLabels,
        Point origin,
        double thickness,
        Transform3D targetTransform)
    {
        if (movingLabels.Count == 0 || targetLabels.Count == 0)
        {
            yield break;
        }

        // The source point stays in the moving panel's untransformed layout coordinates, because
        // the candidate transforms are built to map layout space onto world space.
        var rawSource = AverageRawPreviewPoint(movingLabels, origin, AssemblyPreviewJointPlaneZ(thickness));
        var target = AverageRawPreviewPoint(targetLabels, origin, AssemblyPreviewJointPlaneZ(thickness));
        target = targetTransform.Transform(target); // transform target into world space for label-based candidate

        // Measured with the identity transform for the same reason as rawSource: the moving frame
        // must be expressed in layout space.
        var movingTangent = ComputePreviewLabelTangent(movingLabels, origin, Transform3D.Identity);
        var targetTangent = ComputePreviewLabelTangent(targetLabels, origin, targetTransform);
        var targetNormal = targetTransform.Transform(new Vector3D(0, 0, 1));
        if (movingTangent.Length <= 0.001)
        {
            movingTangent = ComputePairHingeAxis(movingLabels, movingPanel, origin);
        }

        NormalizeOrDefault(ref movingTangent, new Vector3D(1, 0, 0));
        // If the target's direction is degenerate, the moving panel's own direction is used, so
        // the mapping adds no twist around the joint.
        NormalizeOrDefault(ref targetTangent, movingTangent);
        NormalizeOrDefault(ref targetNormal, new Vector3D(0, 0, 1));

        foreach (var mirrorSign in new[] { 1.0, -1.0 })
        {
            var desiredTangent = targetTangent * mirrorSign;
            NormalizeOrDefault(ref desiredTangent, new Vector3D(1, 0, 0));
            foreach (var normalSign in new[] { 1.0, -1.0 })
            {
                // Rotates the target's face normal ±90° about the joint line, so the moving panel
                // stands perpendicular to the target along that line.
                var desiredNormal = RotateVectorAroundAxis(targetNormal, desiredTangent, 90.0 * normalSign);
                NormalizeOrDefault(ref desiredNormal, new Vector3D(0, 0, 1));
                // Maps the moving panel's frame (tangent, +Z) at rawSource onto the desired frame
                // at the target point.
                var frameTransform = CreatePreviewFrameMappingTransform(
                    rawSource,
                    movingTangent,
                    new Vector3D(0, 0, 1),
                    target,
                    desiredTangent,
                    desiredNormal);
                yield return frameTransform;
                // These two 180° turns about the target point add a variant that reverses the
                // panel along its joint and one that turns the panel over onto its other face.
                yield return AppendAssemblyPreviewRotation(frameTransform, target, desiredNormal, 180.0);
                yield return AppendAssemblyPreviewRotation(frameTransform, target, desiredTangent, 180.0);
            }
        }

        var fallbackAxis = ComputePairHingeAxis(movingLabels, movingPanel, origin);
        NormalizeOrDefault(ref fallbackAxis, new Vector3D(1, 0, 0));
        // Two extra candidates from a hinge axis derived from the labels and the panel, at +90°
        // and −90°, in case no frame candidate fits.
        yield return CreateSinglePairCandidateTransform(rawSource, target, fallbackAxis, 90.0);
        yield return CreateSinglePairCandidateTransform(rawSource, target, fallbackAxis, -90.0);
    }

    /// <summary>
    /// Transform3DGroup applies its children in order, so the base placement happens first and the
    /// rotation then pivots the placed panel about the center.
    /// </summary>
    private static Transform3D AppendAssemblyPreviewRotation(
        Transform3D baseTransform,
        Point3D center,
        Vector3D axis,
        double angleDegrees)
    {
        NormalizeOrDefault(ref axis, new Vector3D(0, 0, 1));
        var group = new Transform3DGroup();
        group.Children.Add(baseTransform);
        group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(axis, angleDegrees), center));
        return group;
    }

    /// <summary>
    /// Compares point sets that may be listed in different orders. Both are sorted along the
    /// target's longest axis and paired by rank, and the smaller of the forward and reversed
    /// pairings counts. For example, moving (0,0,0),(10,0,0) against target (10,0,0),(0,0,0) sorts
    /// to the same order and scores 0. Empty input returns 1,000,000.
    /// </summary>
    private static double ScoreAssemblyPreviewPointSetMatch(
        IReadOnlyList<Point3D> movingPoints,
        IReadOnlyList<Point3D> targetPoints)
    {
        if (movingPoints.Count == 0 || targetPoints.Count == 0)
        {
            return 1_000_000.0;
        }

        var axis = ComputePreviewPointSetAxis(targetPoints);
        var sortedMoving = movingPoints
            .OrderBy(point => DotPreview(point, axis))
            .ToList();
        var sortedTarget = targetPoints
            .OrderBy(point => DotPreview(point, axis))
            .ToList();
        var pairCount = Math.Min(sortedMoving.Count, sortedTarget.Count);
        var forwardScore = 0.0;
        var reverseScore = 0.0;
        for (var i = 0; i < pairCount; i++)
        {
            var forwardDelta = sortedMoving[i] - sortedTarget[i];
            // Reversed pairing covers a moving panel whose points run the other way along the
            // axis, such as a mirrored candidate.
            var reverseDelta = sortedMoving[pairCount - 1 - i] - sortedTarget[i];
            forwardScore += forwardDelta.LengthSquared;
            reverseScore += reverseDelta.LengthSquared;
        }

        // The sum is divided into a mean squared distance per pair, so longer joints are not
        // penalized merely for having more points.
        var normalized = Math.Min(forwardScore, reverseScore) / Math.Max(1, pairCount);
        if (sortedMoving.Count != sortedTarget.Count)
        {
            normalized += Math.Abs(sortedMoving.Count - sortedTarget.Count) * 250.0;
        }

        return normalized;
    }

    /// <summary>
    /// Uses the direction between the farthest-apart pair of points, comparing every pair. Fewer
    /// than two points, or all points coincident, fall back to +X. The sign depends on which point
    /// comes first in the list.
    /// </summary>
    private static Vector3D ComputePreviewPointSetAxis(IReadOnlyList<Point3D> points)
    {
        if (points.Count < 2)
        {
            return new Vector3D(1, 0, 0);
        }

        var maxDistance = -1.0;
        var axis = new Vector3D(1, 0, 0);
        for (var i = 0; i < points.Count; i++)
        {
            for (var j = i + 1; j < points.Count; j++)
            {
                var candidate = points[j] - points[i];
                var lengthSquared = candidate.LengthSquared;
                // Ties keep the earlier pair, since only a strictly longer distance replaces the
                // current axis.
                if (lengthSquared <= maxDistance)
                {
                    continue;
                }

                maxDistance = lengthSquared;
                axis = candidate;
            }
        }

        if (axis.Length <= 0.001)
        {
            return new Vector3D(1, 0, 0);
        }

        axis.Normalize();
        return axis;
    }

    /// <summary>
    /// Projects a point, read as a position vector, onto the axis to give its sort key.
    /// </summary>
    private static double DotPreview(Point3D point, Vector3D axis)
    {
        return (point.X * axis.X) + (point.Y * axis.Y) + (point.Z * axis.Z);
    }

    /// <summary>
    /// Picks the longest span among each label's Start→End segment and between every pair of label
    /// Positions, all transformed at z = 0. A pair of positions only replaces a segment when it is
    /// strictly longer. The result is unit length, with +X when nothing is longer than 0.001.
    /// </summary>
    private static Vector3D ComputePreviewLabelTangent(
        IReadOnlyList<AssemblyPreviewPairLabel3D> labels,
        Point origin,
        Transform3D transform)
    {
        if (labels.Count == 0)
        {
            return new Vector3D(1, 0, 0);
        }

        var maxLengthSquared = -1.0;
        var bestTangent = new Vector3D(1, 0, 0);
        foreach (var label in labels)
        {
            var start = transform.Transform(ToPreviewPoint3D(label.Start, origin, 0));
            var end = transform.Transform(ToPreviewPoint3D(label.End, origin, 0));
            var tangent = end - start;
            var lengthSquared = tangent.LengthSquared;
            if (lengthSquared <= maxLengthSquared)
            {
                continue;
            }

            maxLengthSquared = lengthSquared;
            bestTangent = tangent;
        }

        for (var i = 0; i < labels.Count; i++)
        {
            var firstPoint = transform.Transform(ToPreviewPoint3D(labels[i].Position, origin, 0));
            for (var j = i + 1; j < labels.Count; j++)
            {
                var secondPoint = transform.Transform(ToPreviewPoint3D(labels[j].Position, origin, 0));
                var candidate = secondPoint - firstPoint;
                var lengthSquared = candidate.LengthSquared;
                if (lengthSquared <= maxLengthSquared)
                {
                    continue;
                }

                maxLengthSquared = lengthSquared;
                bestTangent = candidate;
            }
        }

        if (bestTangent.Length <= 0.001)
        {
            return new Vector3D(1, 0, 0);
        }

        bestTangent.Normalize();
        return bestTangent;
    }

    /// <summary>
    /// Builds an orthonormal basis for each side. U is the tangent, W is the normal with its U
    /// component removed, and V = W × U. The rotation sends each source axis onto the matching
    /// desired axis. WPF multiplies row vectors, so rotX, rotY and rotZ are the images of the unit
    /// X, Y and Z axes and fill the matrix rows. The translation then puts the rotated source point
    /// exactly on target.
    /// </summary>
    private static Transform3D CreatePreviewFrameMappingTransform(
        Point3D source,
        Vector3D sourceTangent,
        Vector3D sourceNormal,
        Point3D target,
        Vector3D targetTangent,
        Vector3D targetNormal)
    {
        var sourceU = sourceTangent;
        var sourceW = sourceNormal;
        NormalizeOrDefault(ref sourceU, new Vector3D(1, 0, 0));
        NormalizeOrDefault(ref sourceW, new Vector3D(0, 0, 1));
        sourceW -= Vector3D.DotProduct(sourceW, sourceU) * sourceU;
        NormalizeOrDefault(ref sourceW, new Vector3D(0, 0, 1));
        var sourceV = Vector3D.CrossProduct(sourceW, sourceU);
        NormalizeOrDefault(ref sourceV, new Vector3D(0, 1, 0));

        var desiredU = targetTangent;
        var desiredW = targetNormal;
        NormalizeOrDefault(ref desiredU, new Vector3D(1, 0, 0));
        NormalizeOrDefault(ref desiredW, new Vector3D(0, 0, 1));
        desiredW -= Vector3D.DotProduct(desiredW, desiredU) * desiredU;
        NormalizeOrDefault(ref desiredW, new Vector3D(0, 0, 1));
        var desiredV = Vector3D.CrossProduct(desiredW, desiredU);
        NormalizeOrDefault(ref desiredV, new Vector3D(0, 1, 0));

        // Each row sums desired axes weighted by the source basis components, which is the
        // rotation D·Sᵀ applied to a unit axis.
        var rotX = (desiredU * sourceU.X) + (desiredV * sourceV.X) + (desiredW * sourceW.X);
        var rotY = (desiredU * sourceU.Y) + (desiredV * sourceV.Y) + (desiredW * sourceW.Y);
        var rotZ = (desiredU * sourceU.Z) + (desiredV * sourceV.Z) + (desiredW * sourceW.Z);

        var rotatedSource = new Point3D(
            (source.X * rotX.X) + (source.Y * rotY.X) + (source.Z * rotZ.X),
            (source.X * rotX.Y) + (source.Y * rotY.Y) + (source.Z * rotZ.Y),
            (source.X * rotX.Z) + (source.Y * rotY.Z) + (source.Z * rotZ.Z));
        var translation = target - rotatedSource;
        return new MatrixTransform3D(new Matrix3D(
            rotX.X, rotX.Y, rotX.Z, 0,
            rotY.X, rotY.Y, rotY.Z, 0,
            rotZ.X, rotZ.Y, rotZ.Z, 0,
            translation.X, translation.Y, translation.Z, 1));
    }

    /// <summary>
    /// Vectors no longer than 0.001 are replaced by the fallback. The result is always normalized,
    /// so callers get unit vectors whenever the fallback is non-zero.
    /// </summary>
    private static void NormalizeOrDefault(ref Vector3D vector, Vector3D fallback)
    {
        if (vector.Length <= 0.001)
        {
            vector = fallback;
        }

        vector.Normalize();
    }

    /// <summary>
    /// Rodrigues' rotation, with a zero axis leaving the vector unchanged. For example, (0,0,1)
    /// rotated by 90° about (1,0,0) gives term2 = (0,−1,0) and the result (0,−1,0).
    /// </summary>
    private static Vector3D RotateVectorAroundAxis(Vector3D vector, Vector3D axis, double angleDegrees)
    {
        if (axis.Length <= 0.001)
        {
            return vector;
        }

        axis.Normalize();
        var angleRadians = angleDegrees * Math.PI / 180.0;
        var cos = Math.Cos(angleRadians);
        var sin = Math.Sin(angleRadians);
        var term1 = vector * cos;
        var term2 = Vector3D.CrossProduct(axis, vector) * sin;
        var term3 = axis * (Vector3D.DotProduct(axis, vector) * (1.0 - cos));
        return term1 + term2 + term3;
    }

    /// <summary>
    /// Returns the text after the last " - ", so "Cabinet - Left side" becomes "Left side". A blank
    /// name falls back to the panel label. A name ending in " - " is returned whole.
    /// </summary>
    private static string GetAssemblyPreviewShortPanelName(AssemblyPreviewPanel3D panel)
    {
        var value = panel.Item.Name ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return panel.Label;
        }

        var separatorIndex = value.LastIndexOf(" - ", StringComparison.Ordinal);
        if (separatorIndex >= 0 && separatorIndex + 3 < value.Length)
        {
            return value[(separatorIndex + 3)..];
        }

        return value;
    }

    /// <summary>
    /// Selects the base/root panel for assembly preview. This is the bottom or primary panel
    /// used as the anchor for assembling the rest of the furniture.
    /// </summary>
    private static AssemblyPreviewPanel3D ChooseAssemblyPreviewBasePanel(IReadOnlyList<AssemblyPreviewPanel3D> panels)
    {
        // With no edges every connection count is zero, so only geometry and names decide.
        return ChooseAssemblyPreviewBasePanel(panels, Array.Empty<AssemblyPreviewPairEdge3D>());
    }

    /// <summary>
    /// Overload that takes pair edges to account for neighbor connections when determining
    /// the best base anchor panel. Panels with more connections are preferred as base.
    /// </summary>
    private static AssemblyPreviewPanel3D ChooseAssemblyPreviewBasePanel(
        IReadOnlyList<AssemblyPreviewPanel3D> panels,
        IReadOnlyList<AssemblyPreviewPairEdge3D> edges)
    {
        // Count connections per panel to prefer more-connected candidates as base
        var connectionCounts = new Dictionary<WorkspaceItem, int>();
        // Each edge counts once toward both of its panels.
        foreach (var edge in edges)
        {
            connectionCounts.TryGetValue(edge.FirstItem, out var firstCount);
            connectionCounts[edge.FirstItem] = firstCount + 1;
            connectionCounts.TryGetValue(edge.SecondItem, out var secondCount);
            connectionCounts[edge.SecondItem] = secondCount + 1;
        }

        // Requires at least one panel. The union gives the overall layout box, and its center X is
        // used for the off-center penalty.
        var bounds = panels[0].Bounds;
        for (var i = 1; i < panels.Count; i++)
        {
            // Rect is a struct, so Union only grows this local copy and leaves the panel's bounds
            // untouched.
            bounds.Union(panels[i].Bounds);
        }

        var layoutCenterX = bounds.Left + (bounds.Width / 2.0);
        // The highest score wins. OrderByDescending is stable, so on a tie the earlier panel in
        // the list is chosen.
        return panels
            .OrderByDescending(panel => ScoreAssemblyPreviewBaseRootCandidate(panel, layoutCenterX, connectionCounts))
            .First();
    }

    /// <summary>
    /// Scores a candidate panel for becoming the base/root of an assembly.
    /// Considers: horizontal panels, lower position, central location, connection count,
    /// outline shape, and hole presence.
    /// </summary>
    private static double ScoreAssemblyPreviewBaseRootCandidate(
        AssemblyPreviewPanel3D panel,
        double layoutCenterX,
        IReadOnlyDictionary<WorkspaceItem, int> connectionCounts)
    {
        var bounds = panel.Bounds;
        // Area and height are floored at 1, which keeps the square root and the aspect ratio
        // finite for degenerate bounds.
        var area = Math.Max(1, bounds.Width * bounds.Height);
        var aspectRatio = bounds.Width / Math.Max(1, bounds.Height);
        var centerX = bounds.Left + (bounds.Width / 2.0);
        var score = 0.0;

        // Prefer panels with base/fondo/bottom/pavimento in their name
        var name = panel.Item.Name ?? string.Empty;
        // A name match adds 100,000, which usually outweighs all the geometric terms combined.
        if (name.Contains("base", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("bottom", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("fondo", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("pavimento", StringComparison.OrdinalIgnoreCase))
        {
            score += 100_000.0;
        }

        // Prefer lower panels (floor, base, bottom panel)
        score += bounds.Bottom * 12.0;

        // Reward larger area (bigger panel)
        score += Math.Sqrt(area) * 18.0;

        // Reward connectivity - more connected panels are more likely to be the base/hub
        var connection = connectionCounts.TryGetValue(panel.Item, out var count) ? count : 0;
        // Each connecting edge adds 220.
        score += connection * 220.0;

        // Slight penalty for being off-center
        score -= Math.Abs(centerX - layoutCenterX) * 1.7;

        // Reward horizontal panels (wider than tall)
        if (aspectRatio >= 1.15)
        {
            // The panel needs to be at least 15% wider than tall: 600×500 gives 1.2 and qualifies.
            score += 1400.0;
        }

        // Prefer solid shapes over gable/roof-like shapes
        if (panel.Holes.Count == 0)
        {
            score += 950.0;
        }
        else
        {
            // Each hole costs 420 instead of earning the 950 that a solid panel gets.
            score -= panel.Holes.Count * 420.0;
        }

        if (HasAssemblyPreviewGablePeak(panel))
        {
            // The gable and roof penalties of 6000 and 8000 outweigh the shape bonuses, so pointed
            // or slotted panels rarely win without a name match.
            score -= 6000.0;
        }

        if (LooksLikeAssemblyPreviewRoofPanel(panel))
        {
            score -= 8000.0;
        }

        return score;
    }

    /// <summary>
    /// Y grows downward, so Top is the highest edge. The outline needs at least 5 points, at least
    /// one sloped edge (dx and dy both over 0.5) lying entirely in the top 45%, and few points in
    /// the top 20% band, at most max(3, n/3). A house-shaped pentagon qualifies: its only peak
    /// point sits in the band and its roof edges slope.
    /// </summary>
    private static bool HasAssemblyPreviewGablePeak(AssemblyPreviewPanel3D panel)
    {
        var outline = panel.Outline;
        if (outline.Count < 5)
        {
            return false;
        }

        var bounds = panel.Bounds;
        var topBand = bounds.Top + Math.Max(1, bounds.Height * 0.2);
        var pointsInTopBand = outline.Count(point => point.Y <= topBand);
        var hasObliqueEdgeNearTop = false;
        for (var i = 0; i < outline.Count; i++)
        {
            var start = outline[i];
            // The modulo wraps the last point back to the first, closing the outline.
            var end = outline[(i + 1) % outline.Count];
            if (start.Y > bounds.Top + (bounds.Height * 0.45) ||
                end.Y > bounds.Top + (bounds.Height * 0.45))
            {
                continue;
            }

            var dx = Math.Abs(end.X - start.X);
            var dy = Math.Abs(end.Y - start.Y);
            if (dx > 0.5 && dy > 0.5)
            {
                hasObliqueEdgeNearTop = true;
                break;
            }
        }

        return hasObliqueEdgeNearTop && pointsInTopBand <= Math.Max(3, outline.Count / 3);
    }

    /// <summary>
    /// Treated as roof-like when at least two holes are slots, meaning the long side of the hole's
    /// bounds is at least 2.2 times the short side, and the panel is not much taller than wide
    /// (aspect ≥ 0.75). A 40×10 hole has a ratio of 4.
    /// </summary>
    private static bool LooksLikeAssemblyPreviewRoofPanel(AssemblyPreviewPanel3D panel)
    {
        if (panel.Holes.Count == 0)
        {
            return false;
        }

        var bounds = panel.Bounds;
        var aspectRatio = bounds.Width / Math.Max(1, bounds.Height);
        var narrowHoleCount = panel.Holes.Count(hole =>
        {
            var holeBounds = GetBoundsFromPointsStatic(hole);
            // The 0.001 floors prevent division by zero for flat holes. Taking the larger of the
            // ratio and its inverse makes the slot's orientation irrelevant.
            var ratio = Math.Max(holeBounds.Width, 0.001) / Math.Max(holeBounds.Height, 0.001);
            return Math.Max(ratio, 1.0 / ratio) >= 2.2;
        });

        return narrowHoleCount >= 2 && aspectRatio >= 0.75;
    }
}
