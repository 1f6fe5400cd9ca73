/*
 * Builds, scores and refines candidate poses for panels in a 3D assembly preview, where each panel
 * is held to already-placed neighbours by mounted constraints made of paired labels. The two
 * candidate generators are lazy iterators. Each one maps a source frame, built from the panel's
 * own labels in local coordinates, onto a target frame, built from the neighbours' labels in world
 * coordinates, and skips any pose whose transform key was already emitted. The scoring methods add
 * number or point errors to orientation penalties that favour vertical walls and pitched roofs; a
 * lower score is better. The refinement loop rewrites entries of the shared transforms dictionary
 * in place, pass after pass, until a pass changes nothing.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// For each constraint, each desired normal and both tangent signs, one frame-mapping transform
    /// is built, so at most constraints × normals × 2 poses come out, fewer after duplicates.
    /// Nothing runs until the result is enumerated, and each enumeration starts with a fresh
    /// duplicate set.
    /// </summary>
    private static IEnumerable<Transform3D> GenerateAssemblyPreviewCleanPlaneCandidates(
        AssemblyPreviewPanel3D panel,
        Transform3D currentTransform,
        IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
        Point origin,
        double thickness)
    {
        // Different constraints or normals can land on the same pose; the key set keeps that pose
        // from being yielded twice.
        HashSet<string> emitted = [];
        bool isRoof = LooksLikeAssemblyPreviewRoofPanel(panel);
        // The panel's local +Z, mapped as a direction, is its current face normal; the later
        // normals are built relative to it.
        var currentNormal = currentTransform.Transform(new Vector3D(0, 0, 1));
        NormalizeOrDefault(ref currentNormal, new Vector3D(0, 0, 1));
        // Roofs get their current normal in both signs plus pitched normals taken from pairs of
        // constraints. Walls get only the two horizontal axes closest to their current normal.
        var desiredNormals = isRoof
            ? BuildAssemblyPreviewRoofCleanNormals(currentNormal, constraints, origin, thickness)
            : BuildAssemblyPreviewWallCleanNormals(currentNormal);

        foreach (var constraint in constraints)
        {
            // The source anchor stays in the panel's local frame, because the candidate itself
            // will map it. The target anchor is moved into world space by the neighbour's
            // transform, so the two anchors can be matched.
            var sourceAnchor = AverageRawPreviewPoint(constraint.MovingLabels, origin, AssemblyPreviewJointPlaneZ(thickness));
            var targetAnchor = constraint.TargetTransform.Transform(
                AverageRawPreviewPoint(constraint.TargetLabels, origin, AssemblyPreviewJointPlaneZ(thickness)));
            // The identity transform keeps the source tangent local, in the same frame as
            // sourceAnchor.
            var sourceTangent = ComputePreviewLabelTangent(constraint.MovingLabels, origin, Transform3D.Identity);
            NormalizeOrDefault(ref sourceTangent, new Vector3D(1, 0, 0));
            var targetTangent = ComputePreviewLabelTangent(constraint.TargetLabels, origin, constraint.TargetTransform);
            NormalizeOrDefault(ref targetTangent, new Vector3D(1, 0, 0));

            foreach (var desiredNormalRaw in desiredNormals)
            {
                var desiredNormal = desiredNormalRaw;
                NormalizeOrDefault(ref desiredNormal, currentNormal);

                foreach (var tangentSign in new[] { 1d, -1d })
                {
                    var desiredTangent = targetTangent * tangentSign;
                    // This strips from the tangent its part along the normal, which puts the
                    // tangent in the target plane. For example, (1,0,0.5) against the normal
                    // (0,0,1) becomes (1,0,0).
                    desiredTangent -= Vector3D.DotProduct(desiredTangent, desiredNormal) * desiredNormal;
                    // When the tangent is parallel to the normal, the projection is zero, so any
                    // perpendicular vector is used to keep the frame valid.
                    NormalizeOrDefault(ref desiredTangent, GetAnyPerpendicularVector(desiredNormal));

                    // The local frame (sourceAnchor, sourceTangent, local +Z) is mapped onto
                    // (targetAnchor, desiredTangent, desiredNormal). This puts the panel's face
                    // normal on desiredNormal and its label tangent along the neighbour's tangent.
                    var candidate = CreatePreviewFrameMappingTransform(
                        sourceAnchor,
                        sourceTangent,
                        new Vector3D(0, 0, 1),
                        targetAnchor,
                        desiredTangent,
                        desiredNormal);
                    var key = MakeAssemblyPreviewTransformKey(candidate, panel, origin, thickness);
                    if (emitted.Add(key))
                    {
                        yield return candidate;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The four horizontal axes are sorted by the absolute dot product with the current normal, and
    /// the first two are kept. For (0.8,0.6,0) the scores are 0.8, 0.8, 0.6 and 0.6, so +X and −X
    /// win. Since the sort is stable, a vertical normal such as (0,0,1) ties all four at 0 and also
    /// gets ±X.
    /// </summary>
    private static List<Vector3D> BuildAssemblyPreviewWallCleanNormals(Vector3D currentNormal)
    {
        return new Vector3D[]
        {
            new Vector3D(1, 0, 0),
            new Vector3D(-1, 0, 0),
            new Vector3D(0, 1, 0),
            new Vector3D(0, -1, 0),
        }
            .OrderByDescending(axis => Math.Abs(Vector3D.DotProduct(axis, currentNormal)))
            .Take(2)
            .ToList();
    }

    /// <summary>
    /// Starts with the current normal in both signs. For every pair of constraints it adds the
    /// normal of the plane that holds the line between their target anchors and their averaged
    /// label direction, but only if that plane is pitched. Near-duplicates are then removed.
    /// </summary>
    private static List<Vector3D> BuildAssemblyPreviewRoofCleanNormals(
        Vector3D currentNormal,
        IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
        Point origin,
        double thickness)
    {
        var normals = new List<Vector3D>();
        var roofNormal = currentNormal;
        NormalizeOrDefault(ref roofNormal, new Vector3D(0, 0, 1));
        normals.Add(roofNormal);
        normals.Add(roofNormal * -1.0);

        // Only constraints with labels on both sides take part in the pairing.
        var usable = constraints
            .Where(constraint => constraint.MovingLabels.Count > 0 && constraint.TargetLabels.Count > 0)
            .ToList();
        for (var firstIndex = 0; firstIndex < usable.Count; firstIndex++)
        {
            for (var secondIndex = firstIndex + 1; secondIndex < usable.Count; secondIndex++)
            {
                var firstPoint = usable[firstIndex].TargetTransform.Transform(
                    AverageRawPreviewPoint(usable[firstIndex].TargetLabels, origin, AssemblyPreviewJointPlaneZ(thickness)));
                var secondPoint = usable[secondIndex].TargetTransform.Transform(
                    AverageRawPreviewPoint(usable[secondIndex].TargetLabels, origin, AssemblyPreviewJointPlaneZ(thickness)));
                var along = secondPoint - firstPoint;
                // Anchors that coincide give no direction to span a plane with.
                if (along.Length <= 0.001)
                {
                    continue;
                }

                var acrossAxis = AverageAssemblyPreviewFeatureAxis(
                    usable[firstIndex].TargetLabels,
                    usable[secondIndex].TargetLabels,
                    origin,
                    usable[firstIndex].TargetTransform,
                    usable[secondIndex].TargetTransform);
                NormalizeOrDefault(ref along, new Vector3D(1, 0, 0));
                NormalizeOrDefault(ref acrossAxis, new Vector3D(0, 1, 0));
                // The cross product is perpendicular to both the anchor line and the label
                // direction, so it is the normal of the plane that holds both. It is zero when the
                // two are parallel.
                var roofAxis = Vector3D.CrossProduct(along, acrossAxis);
                if (roofAxis.Length <= 0.001)
                {
                    continue;
                }

                NormalizeOrDefault(ref roofAxis, roofNormal);
                // Keeps only pitched planes. If |Z| is 0.1 or less the plane is close to vertical,
                // like a wall; if it is 0.96 or more the plane is almost flat. A normal with |Z|
                // of 0.5 passes.
                if (Math.Abs(roofAxis.Z) <= 0.1 || Math.Abs(roofAxis.Z) >= 0.96)
                {
                    continue;
                }

                normals.Add(roofAxis);
                normals.Add(roofAxis * -1.0);
            }
        }

        // After normalising, normals are grouped by components rounded to two decimals, and the
        // first of each group is kept. The current normal was added first, so it wins over any
        // derived normal close to it. For example, (0.6,0,0.8) and (0.601,0,0.799) share the key
        // 0.6|0|0.8.
        return normals
            .Where(normal => normal.Length > 0.001)
            .Select(normal =>
            {
                NormalizeOrDefault(ref normal, roofNormal);
                return normal;
            })
            .GroupBy(normal => $"{Math.Round(normal.X, 2)}|{Math.Round(normal.Y, 2)}|{Math.Round(normal.Z, 2)}")
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Crosses the normal with Z, or with X when |Z| is 0.85 or more, so the two vectors are never
    /// nearly parallel and the result never nearly vanishes. For example, (0,0,1) × (1,0,0) gives
    /// (0,1,0).
    /// </summary>
    private static Vector3D GetAnyPerpendicularVector(Vector3D normal)
    {
        NormalizeOrDefault(ref normal, new Vector3D(0, 0, 1));
        var axis = Math.Abs(normal.Z) < 0.85
            ? Vector3D.CrossProduct(normal, new Vector3D(0, 0, 1))
            : Vector3D.CrossProduct(normal, new Vector3D(1, 0, 0));
        NormalizeOrDefault(ref axis, new Vector3D(1, 0, 0));
        return axis;
    }

    /// <summary>
    /// The score is the strict number error × 12, plus the physical error × 4.5, plus an
    /// orientation penalty. A roof pays 60000 when |Z| &lt; 0.1, 50000 when |Z| &gt; 0.97, and
    /// otherwise |Z − 0.55| × 1200, so |Z| of 0.7 adds 180. A wall pays |Z| × 25000 + (1 −
    /// max(|X|,|Y|)) × 7000, so (0.6,0.8,0) adds 1400 and (1,0,0) adds nothing.
    /// </summary>
    private static double ScoreAssemblyPreviewCleanPlanePose(
        Transform3D transform,
        AssemblyPreviewPanel3D panel,
        IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
        Point origin,
        double thickness)
    {
        var score = ScoreAssemblyPreviewStrictNumberError(transform, constraints, origin, thickness) * 12.0;
        score += ScoreAssemblyPreviewAllConstraintPhysicalError(transform, constraints, origin, thickness) * 4.5;

        var normal = transform.Transform(new Vector3D(0, 0, 1));
        NormalizeOrDefault(ref normal, new Vector3D(0, 0, 1));
        if (LooksLikeAssemblyPreviewRoofPanel(panel))
        {
            var roofZ = Math.Abs(normal.Z);
            if (roofZ < 0.1)
            {
                score += 60000.0;
            }
            else if (roofZ > 0.97)
            {
                score += 50000.0;
            }
            else
            {
                score += Math.Abs(roofZ - 0.55) * 1200.0;
            }
        }
        else
        {
            var zPenalty = Math.Abs(normal.Z) * 25000.0;
            var planarStrength = Math.Max(Math.Abs(normal.X), Math.Abs(normal.Y));
            score += zPenalty + (1.0 - planarStrength) * 7000.0;
        }

        return score;
    }

    /// <summary>
    /// Returns the mean plus three times the worst of the finite pair errors; infinite or NaN
    /// errors are skipped. Errors 2 and 4 give 3 + 12 = 15. If no error is finite, 1,000,000 is
    /// returned so that pose ranks poorly.
    /// </summary>
    private static double ScoreAssemblyPreviewAllConstraintPhysicalError(
        Transform3D transform,
        IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
        Point origin,
        double thickness)
    {
        var total = 0.0;
        var worst = 0.0;
        var count = 0;
        foreach (var constraint in constraints)
        {
            var error = ScoreAssemblyPreviewStrictPairPointError(transform, constraint, origin, thickness);
            if (double.IsInfinity(error) || double.IsNaN(error))
            {
                continue;
            }

            total += error;
            worst = Math.Max(worst, error);
            count++;
        }

        if (count == 0)
        {
            return 1_000_000.0;
        }

        return total / count + worst * 3.0;
    }

    /// <summary>
    /// The distance the centre of the panel's bounds moves between two poses, measured at the
    /// joint-plane depth.
    /// </summary>
    private static double GetAssemblyPreviewPanelCenterMove(
        AssemblyPreviewPanel3D panel,
        Transform3D from,
        Transform3D to,
        Point origin,
        double thickness)
    {
        var center = ToPreviewPoint3D(
            new Point(panel.Bounds.Left + panel.Bounds.Width / 2.0, panel.Bounds.Top + panel.Bounds.Height / 2.0),
            origin,
            AssemblyPreviewJointPlaneZ(thickness));
        var a = from.Transform(center);
        var b = to.Transform(center);
        return (a - b).Length;
    }

    /// <summary>
    /// For every pair of constraints with labels on both sides and different pair numbers, it
    /// builds a source frame and a target frame. Across is the vector between the two anchors,
    /// along is the averaged label direction, and the normal is their cross product. Each frame
    /// mapping is yielded with both normal signs, and each of those also with an added 180-degree
    /// rotation about targetAcross at targetA. That makes up to four poses per pair, with
    /// duplicates removed.
    /// </summary>
    private static IEnumerable<Transform3D> CreateAssemblyPreviewRoofSlotLockedCandidates(
        AssemblyPreviewPanel3D roofPanel,
        IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
        Point origin,
        double thickness)
    {
        HashSet<string> emitted = [];
        var usable = constraints
            .Where(constraint => constraint.MovingLabels.Count > 0 && constraint.TargetLabels.Count > 0)
            .ToList();
        for (var firstIndex = 0; firstIndex < usable.Count; firstIndex++)
        {
            for (var secondIndex = firstIndex + 1; secondIndex < usable.Count; secondIndex++)
            {
                var first = usable[firstIndex];
                var second = usable[secondIndex];
                // Two constraints with the same pair number describe the same joint and cannot
                // span the across direction.
                if (first.Edge.PairNumber == second.Edge.PairNumber)
                {
                    continue;
                }

                var sourceA = AverageRawPreviewPoint(first.MovingLabels, origin, AssemblyPreviewJointPlaneZ(thickness));
                var sourceB = AverageRawPreviewPoint(second.MovingLabels, origin, AssemblyPreviewJointPlaneZ(thickness));
                var targetA = first.TargetTransform.Transform(
                    AverageRawPreviewPoint(first.TargetLabels, origin, AssemblyPreviewJointPlaneZ(thickness)));
                var targetB = second.TargetTransform.Transform(
                    AverageRawPreviewPoint(second.TargetLabels, origin, AssemblyPreviewJointPlaneZ(thickness)));
                var sourceAcross = sourceB - sourceA;
                var targetAcross = targetB - targetA;
                // Coincident anchors on either side give no across direction.
                if (sourceAcross.Length <= 0.001 || targetAcross.Length <= 0.001)
                {
                    continue;
                }

                var sourceAlong = AverageAssemblyPreviewFeatureAxis(first.MovingLabels, second.MovingLabels, origin, Transform3D.Identity);
                var targetAlong = AverageAssemblyPreviewFeatureAxis(
                    first.TargetLabels,
                    second.TargetLabels,
                    origin,
                    first.TargetTransform,
                    second.TargetTransform);
                NormalizeOrDefault(ref sourceAcross, new Vector3D(1, 0, 0));
                NormalizeOrDefault(ref targetAcross, new Vector3D(1, 0, 0));
                NormalizeOrDefault(ref sourceAlong, new Vector3D(0, 1, 0));
                NormalizeOrDefault(ref targetAlong, new Vector3D(0, 1, 0));
                var sourceNormal = Vector3D.CrossProduct(sourceAcross, sourceAlong);
                var targetNormal = Vector3D.CrossProduct(targetAcross, targetAlong);
                // If across is parallel to along, no plane is defined, so the pair is skipped.
                if (sourceNormal.Length <= 0.001 || targetNormal.Length <= 0.001)
                {
                    continue;
                }

                NormalizeOrDefault(ref sourceNormal, new Vector3D(0, 0, 1));
                NormalizeOrDefault(ref targetNormal, new Vector3D(0, 0, 1));

                foreach (var normalSign in new[] { 1d, -1d })
                {
                    var desiredNormal = targetNormal * normalSign;
                    NormalizeOrDefault(ref desiredNormal, targetNormal);
                    var transform = CreatePreviewFrameMappingTransform(
                        sourceA,
                        sourceAcross,
                        sourceNormal,
                        targetA,
                        targetAcross,
                        desiredNormal);

                    var key = MakeAssemblyPreviewTransformKey(transform, roofPanel, origin, thickness);
                    if (emitted.Add(key))
                    {
                        yield return transform;
                    }

                    // The rotated variant is keyed separately, so it is yielded even when the
                    // unrotated pose was a duplicate.
                    var rotated = AppendAssemblyPreviewRotation(transform, targetA, targetAcross, 180.0);
                    var rotatedKey = MakeAssemblyPreviewTransformKey(rotated, roofPanel, origin, thickness);
                    if (emitted.Add(rotatedKey))
                    {
                        yield return rotated;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses one transform for both label sets.
    /// </summary>
    private static Vector3D AverageAssemblyPreviewFeatureAxis(
        IReadOnlyList<AssemblyPreviewPairLabel3D> firstLabels,
        IReadOnlyList<AssemblyPreviewPairLabel3D> secondLabels,
        Point origin,
        Transform3D transform)
    {
        return AverageAssemblyPreviewFeatureAxis(firstLabels, secondLabels, origin, transform, transform);
    }

    /// <summary>
    /// Averages label directions after turning each one to agree with the first, so labels drawn in
    /// opposite directions add up instead of cancelling. For example, (1,0,0) and (−1,0,0) sum to
    /// (2,0,0), which becomes (1,0,0). With no usable axis the result is (1,0,0).
    /// </summary>
    private static Vector3D AverageAssemblyPreviewFeatureAxis(
        IReadOnlyList<AssemblyPreviewPairLabel3D> firstLabels,
        IReadOnlyList<AssemblyPreviewPairLabel3D> secondLabels,
        Point origin,
        Transform3D firstTransform,
        Transform3D secondTransform)
    {
        var axes = new List<Vector3D>();
        AddAssemblyPreviewFeatureAxes(axes, firstLabels, origin, firstTransform);
        AddAssemblyPreviewFeatureAxes(axes, secondLabels, origin, secondTransform);
        if (axes.Count == 0)
        {
            return new Vector3D(1, 0, 0);
        }

        var reference = axes[0];
        NormalizeOrDefault(ref reference, new Vector3D(1, 0, 0));
        var sum = new Vector3D();
        foreach (var rawAxis in axes)
        {
            var axis = rawAxis;
            NormalizeOrDefault(ref axis, reference);
            if (Vector3D.DotProduct(axis, reference) < 0)
            {
                axis = -axis;
            }

            sum += axis;
        }

        NormalizeOrDefault(ref sum, reference);
        return sum;
    }

    private static void AddAssemblyPreviewFeatureAxes(
        List<Vector3D> axes,
        IReadOnlyList<AssemblyPreviewPairLabel3D> labels,
        Point origin,
        Transform3D transform)
    {
        foreach (var label in labels)
        {
            // Both ends sit at the same depth, so only the direction of each label feeds the axis.
            var start = transform.Transform(ToPreviewPoint3D(label.Start, origin, AssemblyPreviewJointPlaneZ(0.0)));
            var end = transform.Transform(ToPreviewPoint3D(label.End, origin, AssemblyPreviewJointPlaneZ(0.0)));
            var axis = end - start;
            // Labels whose two ends nearly coincide are dropped, so they do not bend the average.
            if (axis.Length > 0.001)
            {
                axes.Add(axis);
            }
        }
    }

    /// <summary>
    /// For each constraint it adds the point error, with non-finite errors set to 1,000,000, plus
    /// 2200 × the slot misalignment. It then adds orientation and height terms. The total is
    /// divided by the constraint count, and six times the worst point error is added, so the
    /// orientation terms are averaged as well. With no constraints the result is positive infinity.
    /// </summary>
    private static double ScoreAssemblyPreviewRoofPhysicalCandidate(
        Transform3D candidate,
        AssemblyPreviewPanel3D roofPanel,
        IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
        Point origin,
        double thickness)
    {
        var score = 0.0;
        var worst = 0.0;
        var counted = 0;
        foreach (var constraint in constraints)
        {
            var numberError = ScoreAssemblyPreviewStrictPairPointError(candidate, constraint, origin, thickness);
            if (double.IsInfinity(numberError) || double.IsNaN(numberError))
            {
                numberError = 1_000_000.0;
            }

            var movingTangent = ComputePreviewLabelTangent(constraint.MovingLabels, origin, candidate);
            var targetTangent = ComputePreviewLabelTangent(constraint.TargetLabels, origin, constraint.TargetTransform);
            NormalizeOrDefault(ref movingTangent, new Vector3D(1, 0, 0));
            NormalizeOrDefault(ref targetTangent, new Vector3D(1, 0, 0));
            // The penalty is 0 for parallel or opposite tangents and 1 for perpendicular ones,
            // which adds 2200.
            var slotPenalty = 1.0 - Math.Abs(Vector3D.DotProduct(movingTangent, targetTangent));

            score += numberError + slotPenalty * 2200.0;
            worst = Math.Max(worst, numberError);
            counted++;
        }

        if (counted == 0)
        {
            return double.PositiveInfinity;
        }

        var normal = candidate.Transform(new Vector3D(0, 0, 1));
        NormalizeOrDefault(ref normal, new Vector3D(0, 0, 1));
        var zAmount = Math.Abs(normal.Z);
        // Near-vertical and near-flat roofs are penalised. A pitch between the two limits earns a
        // 1800 bonus.
        if (zAmount < 0.12)
        {
            score += 60000.0;
        }
        else if (zAmount > 0.96)
        {
            score += 45000.0;
        }
        else
        {
            score -= 1800.0;
        }

        var roofCenter = new Point(
            roofPanel.Bounds.Left + roofPanel.Bounds.Width / 2.0,
            roofPanel.Bounds.Top + roofPanel.Bounds.Height / 2.0);
        var transformedRoofCenter = candidate.Transform(ToPreviewPoint3D(roofCenter, origin, AssemblyPreviewJointPlaneZ(thickness)));
        // The mean world position of all target labels stands for the height of the supporting
        // structure.
        var supportingCenter = AveragePoint3D(constraints.SelectMany(constraint =>
            constraint.TargetLabels.Select(label =>
                constraint.TargetTransform.Transform(ToPreviewPoint3D(label.Position, origin, AssemblyPreviewJointPlaneZ(thickness))))));
        // A roof centre that sits below the supports by more than the tolerance is penalised. The
        // tolerance is max(1, 0.35 × thickness), so a thickness of 6 gives 2.1.
        if (transformedRoofCenter.Z < supportingCenter.Z - Math.Max(1.0, thickness * 0.35))
        {
            score += 35000.0;
        }

        return score / Math.Max(1, counted) + worst * 6.0;
    }

    /// <summary>
    /// Needs at least three placed panels and at least one edge. Each pass goes through the placed
    /// non-base panels, most distinct pair numbers first. The sort runs when the loop starts, so
    /// the order is fixed for the whole pass. An update made earlier in a pass changes the
    /// constraints built for later panels.
    /// </summary>
    private static void RefineAssemblyPreviewMountedTransformsByStrictNumbers(
        Dictionary<WorkspaceItem, Transform3D> transforms,
        IReadOnlyList<AssemblyPreviewPanel3D> panels,
        IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
        WorkspaceItem? baseItem,
        Point origin,
        double thickness)
    {
        if (transforms.Count < 3 || edges.Count == 0)
        {
            return;
        }

        var panelByItem = panels.ToDictionary(panel => panel.Item, panel => panel);
        // The pass limit is max(4, 2 × panel count): five panels get 10 passes, one panel gets 4.
        var maxPasses = Math.Max(4, panels.Count * 2);
        for (var pass = 0; pass < maxPasses; pass++)
        {
            var changed = false;
            var solvedNonBasePanels = panels
                .Where(panel => transforms.ContainsKey(panel.Item) && panel.Item != baseItem)
                .OrderByDescending(panel => BuildAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)
                    .Select(constraint => constraint.Edge.PairNumber)
                    .Distinct()
                    .Count()
                );

            foreach (var panel in solvedNonBasePanels)
            {
                // Only the first constraint for each pair number is kept, so no joint counts
                // twice. A panel needs two distinct joints before it is reconsidered.
                var constraints = BuildAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)
                    .GroupBy(constraint => constraint.Edge.PairNumber)
                    .Select(group => group.First())
                    .OrderBy(constraint => constraint.Edge.PairNumber)
                    .ToList();
                if (constraints.Count < 2)
                {
                    continue;
                }

                var currentTransform = transforms[panel.Item];
                var currentScore = ScoreAssemblyPreviewStrictNumberError(
                        currentTransform,
                        constraints,
                        origin,
                        thickness);
                var best = currentTransform;
                var bestScore = currentScore;

                // Each seed is tried both as it comes and after refinement; the lower score wins.
                foreach (var seed in CreateAssemblyPreviewNumberLockedCandidates(constraints, origin, thickness))
                {
                    var seedScore = ScoreAssemblyPreviewStrictNumberError(seed, constraints, origin, thickness);
                    if (seedScore < bestScore)
                    {
                        bestScore = seedScore;
                        best = seed;
                    }

                    var refined = RefineAssemblyPreviewCandidateToMountedConstraints(seed, constraints, origin, thickness);
                    var refinedScore = ScoreAssemblyPreviewStrictNumberError(refined, constraints, origin, thickness);
                    if (refinedScore < bestScore)
                    {
                        bestScore = refinedScore;
                        best = refined;
                    }
                }

                // The best score starts at the current score, so only strictly better poses
                // compete. The 0.0001 margin keeps gains at the level of rounding from counting as
                // a change and keeping the loop running.
                if (!double.IsInfinity(bestScore)
                    && !double.IsNaN(bestScore)
                    && bestScore + 0.0001 < currentScore)
                {
                    transforms[panel.Item] = best;
                    changed = true;
                }
            }

            // A pass that changes nothing would repeat exactly, so the loop stops.
            if (!changed)
            {
                break;
            }
        }
    }
}
