/*
 * Finds and scores rigid transforms that seat a moving panel against panels that already have
 * transforms in the 3D assembly preview. BuildAssemblyPreviewMountedConstraints turns the pair
 * edges linking the moving panel to such panels into constraints that carry both sides' labels and
 * the other panel's transform. GenerateAssemblyPreviewMountCandidates turns those constraints into
 * candidate transforms, removing duplicates through rounded string keys.
 * RefineAssemblyPreviewCandidateToMountedConstraints nudges a candidate by an averaged
 * translation, and ScoreAssemblyPreviewStrictNumberError rates a candidate by squared distances
 * between mate points. All the methods are static and share no state, and every 2D label point is
 * lifted to the plane from AssemblyPreviewJointPlaneZ before any transform is applied.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// The score is the mean pair error plus eight times the worst one, so a single badly placed
    /// pair outweighs several good ones. For example, errors 2 and 4 give 3 + 32 = 35. If no pair
    /// yields a finite error, the result is positive infinity.
    /// </summary>
    private static double ScoreAssemblyPreviewStrictNumberError(
        Transform3D candidate,
        IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
        Point origin,
        double thickness)
    {
        double total = 0d;
        double worst = 0d;
        int count = 0;

        // Only the first constraint for each pair number, in the order given, is scored, so a pair
        // number that appears on several constraints counts once.
        foreach (AssemblyPreviewMountedConstraint constraint in constraints
            .GroupBy(item => item.Edge.PairNumber)
            .Select(group => group.First()))
        {
            double error = ScoreAssemblyPreviewStrictPairPointError(candidate, constraint, origin, thickness);
            // A non-finite pair error is dropped, so it neither poisons the sum nor counts toward
            // the mean.
            if (double.IsInfinity(error) || double.IsNaN(error))
            {
                continue;
            }

            total += error;
            worst = Math.Max(worst, error);
            count++;
        }

        return count == 0 ? double.PositiveInfinity : total / count + worst * 8d;
    }

    /// <summary>
    /// Returns a squared-distance error for one constraint, comparing the candidate-placed moving
    /// mate points with the target mate points placed by the target's own transform.
    /// </summary>
    private static double ScoreAssemblyPreviewStrictPairPointError(
        Transform3D candidate,
        AssemblyPreviewMountedConstraint constraint,
        Point origin,
        double thickness)
    {
        List<Point3D> moving = GetAssemblyPreviewMatePoints(constraint.MovingLabels, origin, thickness, candidate);
        List<Point3D> target = GetAssemblyPreviewMatePoints(constraint.TargetLabels, origin, thickness, constraint.TargetTransform);
        // When either side has no mate points, the error falls back to the squared distance
        // between the two label centroids on the joint plane.
        if (moving.Count == 0 || target.Count == 0)
        {
            Point3D movingCenter = candidate.Transform(AverageRawPreviewPoint(constraint.MovingLabels, origin, AssemblyPreviewJointPlaneZ(thickness)));
            Point3D targetCenter = constraint.TargetTransform.Transform(AverageRawPreviewPoint(constraint.TargetLabels, origin, AssemblyPreviewJointPlaneZ(thickness)));
            return (movingCenter - targetCenter).LengthSquared;
        }

        // Both point sets are sorted along the axis that ComputePreviewPointSetAxis derives from
        // the target points, so that index i on each side is the i-th point along the same line.
        Vector3D targetAxis = ComputePreviewPointSetAxis(target);
        List<Point3D> movingByAxis = moving.OrderBy(point => DotPreview(point, targetAxis)).ToList();
        List<Point3D> targetByAxis = target.OrderBy(point => DotPreview(point, targetAxis)).ToList();
        int pairCount = Math.Min(movingByAxis.Count, targetByAxis.Count);
        if (pairCount <= 0)
        {
            return double.PositiveInfinity;
        }

        double forward = 0d;
        double reverse = 0d;
        // Both pairings are tried, because the two labels may run in opposite directions. With
        // moving a,b and target c,d, forward pairs a with c and b with d, and reverse pairs b with
        // c and a with d.
        for (int i = 0; i < pairCount; i++)
        {
            forward += (movingByAxis[i] - targetByAxis[i]).LengthSquared;
            reverse += (movingByAxis[pairCount - 1 - i] - targetByAxis[i]).LengthSquared;
        }

        // The smaller pairing, divided by the pair count, gives a mean squared distance. The
        // centroid gap of the paired points is added with weight 3 to favour candidates whose sets
        // overlap as a whole.
        double pointError = Math.Min(forward, reverse) / pairCount;
        Point3D movingAvg = AveragePoint3D(movingByAxis.Take(pairCount));
        Point3D targetAvg = AveragePoint3D(targetByAxis.Take(pairCount));
        return pointError + (movingAvg - targetAvg).LengthSquared * 3d;
    }

    /// <summary>
    /// Returns the plain arithmetic mean, or the origin when the sequence is empty.
    /// </summary>
    private static Point3D AveragePoint3D(IEnumerable<Point3D> points)
    {
        double x = 0d;
        double y = 0d;
        double z = 0d;
        int count = 0;
        foreach (Point3D point in points)
        {
            x += point.X;
            y += point.Y;
            z += point.Z;
            count++;
        }

        return count == 0
            ? new Point3D(0d, 0d, 0d)
            : new Point3D(x / count, y / count, z / count);
    }

    /// <summary>
    /// Builds one constraint for each edge that touches the moving panel, but only when the other
    /// item already has a transform, appears in panelByItem, and both sides have labels. Items are
    /// matched by reference.
    /// </summary>
    private static List<AssemblyPreviewMountedConstraint> BuildAssemblyPreviewMountedConstraints(
        AssemblyPreviewPanel3D movingPanel,
        IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
        IReadOnlyDictionary<WorkspaceItem, Transform3D> mountedTransforms,
        IReadOnlyDictionary<WorkspaceItem, AssemblyPreviewPanel3D> panelByItem)
    {
        List<AssemblyPreviewMountedConstraint> constraints = [];
        foreach (AssemblyPreviewPairEdge3D edge in edges.Where(edge => AssemblyPreviewEdgeContainsItem(edge, movingPanel.Item)))
        {
            WorkspaceItem? otherItem = AssemblyPreviewGetOtherEdgeItem(edge, movingPanel.Item);
            if (otherItem is null
                || !mountedTransforms.TryGetValue(otherItem, out Transform3D? targetTransform)
                || !panelByItem.ContainsKey(otherItem))
            {
                continue;
            }

            IReadOnlyList<AssemblyPreviewPairLabel3D> movingLabels = AssemblyPreviewGetEdgeLabelsForItem(edge, movingPanel.Item);
            IReadOnlyList<AssemblyPreviewPairLabel3D> targetLabels = AssemblyPreviewGetEdgeLabelsForItem(edge, otherItem);
            if (movingLabels.Count == 0 || targetLabels.Count == 0)
            {
                continue;
            }

            constraints.Add(new AssemblyPreviewMountedConstraint(edge, otherItem, targetTransform, movingLabels, targetLabels));
        }

        // Constraints with more usable labels on their poorer side come first, and ties are broken
        // by ascending pair number.
        return constraints
            .OrderByDescending(constraint => Math.Min(constraint.MovingLabels.Count, constraint.TargetLabels.Count))
            .ThenBy(constraint => constraint.Edge.PairNumber)
            .ToList();
    }

    private static bool AssemblyPreviewEdgeContainsItem(
        AssemblyPreviewPairEdge3D edge,
        WorkspaceItem item)
    {
        // Reference equality is used, so an equal but distinct WorkspaceItem does not match.
        return ReferenceEquals(edge.FirstItem, item) || ReferenceEquals(edge.SecondItem, item);
    }

    private static WorkspaceItem? AssemblyPreviewGetOtherEdgeItem(
        AssemblyPreviewPairEdge3D edge,
        WorkspaceItem item)
    {
        // If both ends of an edge are the same item, the first-item branch wins and the item
        // itself is returned.
        if (ReferenceEquals(edge.FirstItem, item))
        {
            return edge.SecondItem;
        }

        if (ReferenceEquals(edge.SecondItem, item))
        {
            return edge.FirstItem;
        }

        return null;
    }

    /// <summary>
    /// Returns the labels on the given item's side of the edge, or an empty list when the item is
    /// on neither side.
    /// </summary>
    private static IReadOnlyList<AssemblyPreviewPairLabel3D> AssemblyPreviewGetEdgeLabelsForItem(
        AssemblyPreviewPairEdge3D edge,
        WorkspaceItem item)
    {
        if (ReferenceEquals(edge.FirstItem, item))
        {
            return edge.FirstLabels;
        }

        if (ReferenceEquals(edge.SecondItem, item))
        {
            return edge.SecondLabels;
        }

        return [];
    }

    /// <summary>
    /// Lazily yields unique candidate transforms. With two or more distinct pair numbers, only
    /// number-locked candidates are produced.
    /// </summary>
    private static IEnumerable<Transform3D> GenerateAssemblyPreviewMountCandidates(
        AssemblyPreviewPanel3D movingPanel,
        IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
        Point origin,
        double thickness)
    {
        HashSet<string> seen = [];
        List<AssemblyPreviewMountedConstraint> orderedConstraints = constraints
            .GroupBy(constraint => constraint.Edge.PairNumber)
            .Select(group => group.First())
            .OrderBy(constraint => constraint.Edge.PairNumber)
            .ToList();

        // The yield break makes number-locked mode exclusive: if it yields nothing, the
        // per-constraint attach candidates are not tried either.
        if (orderedConstraints.Count >= 2)
        {
            foreach (Transform3D candidate in CreateAssemblyPreviewNumberLockedCandidates(
                         orderedConstraints,
                         origin,
                         thickness))
            {
                // The key rounds the panel's transformed centre and normal, so candidates that
                // differ only below that precision are yielded once.
                string key = MakeAssemblyPreviewTransformKey(candidate, movingPanel, origin, thickness);
                if (seen.Add(key))
                {
                    yield return candidate;
                }
            }

            yield break;
        }

        // This branch walks the full constraint list, not the list with duplicate pair numbers
        // removed.
        foreach (AssemblyPreviewMountedConstraint constraint in constraints)
        {
            foreach (Transform3D candidate in CreateAssemblyPreviewAttachToTransformedTargetCandidates(
                         movingPanel,
                         constraint.MovingLabels,
                         constraint.TargetLabels,
                         origin,
                         thickness,
                         constraint.TargetTransform))
            {
                string key = MakeAssemblyPreviewTransformKey(candidate, movingPanel, origin, thickness);
                if (!seen.Add(key))
                {
                    continue;
                }

                yield return candidate;
            }
        }
    }

    /// <summary>
    /// Each anchor pairs a source point in the moving panel's frame with a target point in world
    /// space. Every ordered pair of anchors (n anchors give n(n-1)/2 pairs) defines a source axis
    /// and a target axis, which are mapped onto each other.
    /// </summary>
    private static IEnumerable<Transform3D> CreateAssemblyPreviewNumberLockedCandidates(
        IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
        Point origin,
        double thickness)
    {
        List<AssemblyPreviewNumberAnchor> anchors = constraints
            .Select(constraint => CreateAssemblyPreviewNumberAnchor(constraint, origin, thickness))
            .Where(anchor => anchor is not null)
            .Select(anchor => anchor!.Value)
            .OrderBy(anchor => anchor.PairNumber)
            .ToList();
        if (anchors.Count < 2)
        {
            yield break;
        }

        HashSet<string> emitted = [];
        for (int firstIndex = 0; firstIndex < anchors.Count; firstIndex++)
        {
            for (int secondIndex = firstIndex + 1; secondIndex < anchors.Count; secondIndex++)
            {
                AssemblyPreviewNumberAnchor firstAnchor = anchors[firstIndex];
                AssemblyPreviewNumberAnchor secondAnchor = anchors[secondIndex];
                Vector3D sourceAxis = secondAnchor.Source - firstAnchor.Source;
                Vector3D targetAxis = secondAnchor.Target - firstAnchor.Target;
                // If two anchors almost coincide, the axis between them has no direction, so the
                // pair is skipped.
                if (sourceAxis.Length <= 0.001 || targetAxis.Length <= 0.001)
                {
                    continue;
                }

                NormalizeOrDefault(ref sourceAxis, new Vector3D(1d, 0d, 0d));
                NormalizeOrDefault(ref targetAxis, new Vector3D(1d, 0d, 0d));
                foreach (Vector3D lockedTargetNormal in CreateAssemblyPreviewNumberLockedNormals(
                             targetAxis,
                             firstAnchor.TargetNormal,
                             secondAnchor.TargetNormal))
                {
                    // Maps the source frame (first anchor, source axis, +Z as normal) onto the
                    // target frame (first target point, target axis, one candidate normal). This
                    // tries each allowed rotation about the locked axis.
                    Transform3D candidate = CreatePreviewFrameMappingTransform(
                        firstAnchor.Source,
                        sourceAxis,
                        new Vector3D(0d, 0d, 1d),
                        firstAnchor.Target,
                        targetAxis,
                        lockedTargetNormal);
                    // The key includes the pair numbers, so identical transforms from different
                    // anchor pairs pass here. The caller's panel-centre key still removes such
                    // duplicates.
                    string key = $"{firstAnchor.PairNumber}:{secondAnchor.PairNumber}:{MakeAssemblyPreviewTransformDebugKey(candidate, firstAnchor.Source)}";
                    if (emitted.Add(key))
                    {
                        yield return candidate;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The anchor is the centroid of each side's labels on the joint plane. Only the target side is
    /// moved by its transform, since the source stays in the moving panel's local frame.
    /// </summary>
    private static AssemblyPreviewNumberAnchor? CreateAssemblyPreviewNumberAnchor(
        AssemblyPreviewMountedConstraint constraint,
        Point origin,
        double thickness)
    {
        if (constraint.MovingLabels.Count == 0 || constraint.TargetLabels.Count == 0)
        {
            return null;
        }

        Point3D source = AverageRawPreviewPoint(
            constraint.MovingLabels,
            origin,
            AssemblyPreviewJointPlaneZ(thickness));
        Point3D target = AverageRawPreviewPoint(
            constraint.TargetLabels,
            origin,
            AssemblyPreviewJointPlaneZ(thickness));
        target = constraint.TargetTransform.Transform(target);

        // The target panel's facing direction is its transformed +Z. It falls back to +Z if
        // normalizing fails.
        Vector3D targetNormal = constraint.TargetTransform.Transform(new Vector3D(0d, 0d, 1d));
        NormalizeOrDefault(ref targetNormal, new Vector3D(0d, 0d, 1d));
        return new AssemblyPreviewNumberAnchor(
            constraint.Edge.PairNumber,
            source,
            target,
            targetNormal);
    }

    /// <summary>
    /// Yields unit normals perpendicular to the target axis, in priority order: the anchors' own
    /// normals and their opposites, the world axes, then four directions built around the axis.
    /// </summary>
    private static IEnumerable<Vector3D> CreateAssemblyPreviewNumberLockedNormals(
        Vector3D targetAxis,
        Vector3D firstTargetNormal,
        Vector3D secondTargetNormal)
    {
        NormalizeOrDefault(ref targetAxis, new Vector3D(1d, 0d, 0d));
        List<Vector3D> candidates =
        [
            firstTargetNormal,
            -firstTargetNormal,
            secondTargetNormal,
            -secondTargetNormal,
            new Vector3D(0d, 0d, 1d),
            new Vector3D(0d, 0d, -1d),
            new Vector3D(0d, 1d, 0d),
            new Vector3D(0d, -1d, 0d),
            new Vector3D(1d, 0d, 0d),
            new Vector3D(-1d, 0d, 0d)
        ];

        // Crossing with Z gives a perpendicular. For an axis of (1,0,0) it is (0,-1,0). For an
        // axis along Z the cross product is zero, so Y is used instead, giving (-1,0,0).
        Vector3D arbitrary = Vector3D.CrossProduct(targetAxis, new Vector3D(0d, 0d, 1d));
        if (arbitrary.Length <= 0.001)
        {
            arbitrary = Vector3D.CrossProduct(targetAxis, new Vector3D(0d, 1d, 0d));
        }

        NormalizeOrDefault(ref arbitrary, new Vector3D(0d, 1d, 0d));
        candidates.Add(arbitrary);
        candidates.Add(-arbitrary);
        candidates.Add(RotateVectorAroundAxis(arbitrary, targetAxis, 90d));
        candidates.Add(RotateVectorAroundAxis(arbitrary, targetAxis, -90d));

        HashSet<string> seen = [];
        foreach (Vector3D candidateRaw in candidates)
        {
            // Removes the component along the axis. For an axis of (1,0,0), the candidate (1,0,0)
            // projects to zero and is skipped, while (0,0,1) is kept unchanged.
            Vector3D projected = candidateRaw - Vector3D.DotProduct(candidateRaw, targetAxis) * targetAxis;
            if (projected.Length <= 0.001)
            {
                continue;
            }

            NormalizeOrDefault(ref projected, arbitrary);
            // Rounding to three decimals lets near-identical normals, such as a normal and a
            // projected world axis, collapse into one.
            string key = $"{Math.Round(projected.X, 3)}|{Math.Round(projected.Y, 3)}|{Math.Round(projected.Z, 3)}";
            if (!seen.Add(key))
            {
                continue;
            }

            yield return projected;
        }
    }

    /// <summary>
    /// Builds a key from the transformed source point, rounded to 0.1, and the normalized
    /// transformed +Z, rounded to 0.01. The invariant culture keeps the decimal separator the same
    /// everywhere.
    /// </summary>
    private static string MakeAssemblyPreviewTransformDebugKey(Transform3D transform, Point3D source)
    {
        Point3D center = transform.Transform(source);
        Vector3D normal = transform.Transform(new Vector3D(0d, 0d, 1d));
        NormalizeOrDefault(ref normal, new Vector3D(0d, 0d, 1d));
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Math.Round(center.X, 1)}|{Math.Round(center.Y, 1)}|{Math.Round(center.Z, 1)}|{Math.Round(normal.X, 2)}|{Math.Round(normal.Y, 2)}|{Math.Round(normal.Z, 2)}");
    }

    /// <summary>
    /// Builds a key from the panel bounds' centre lifted to the joint plane and transformed. For
    /// example, x values of 10.04 and 10.01 both become 10.0. The transformed normal is rounded
    /// without being normalized.
    /// </summary>
    private static string MakeAssemblyPreviewTransformKey(
        Transform3D transform,
        AssemblyPreviewPanel3D panel,
        Point origin,
        double thickness)
    {
        Point center = new(panel.Bounds.Left + panel.Bounds.Width / 2d, panel.Bounds.Top + panel.Bounds.Height / 2d);
        Point3D point = transform.Transform(ToPreviewPoint3D(center, origin, AssemblyPreviewJointPlaneZ(thickness)));
        Vector3D normal = transform.Transform(new Vector3D(0d, 0d, 1d));
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Math.Round(point.X, 1)}|{Math.Round(point.Y, 1)}|{Math.Round(point.Z, 1)}|{Math.Round(normal.X, 2)}|{Math.Round(normal.Y, 2)}|{Math.Round(normal.Z, 2)}");
    }

    /// <summary>
    /// The base term is the larger of 1600 and (max(8, 10 × thickness))², and each constraint adds
    /// 850. Thickness 3 gives max(1600, 900) = 1600, and two constraints raise it to 3300.
    /// Thickness 5 gives 2500 before constraints.
    /// </summary>
    private static double ComputeAssemblyPreviewConfidenceLimit(double thickness, int constraintCount)
    {
        return Math.Max(1600d, Math.Pow(Math.Max(8d, thickness * 10d), 2d)) + constraintCount * 850d;
    }

    private static Transform3D RefineAssemblyPreviewCandidateToMountedConstraints(
        Transform3D candidate,
        IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
        Point origin,
        double thickness)
    {
        // Collects one target-minus-moving vector for each paired mate point across all
        // constraints.
        List<Vector3D> corrections = [];
        foreach (AssemblyPreviewMountedConstraint constraint in constraints)
        {
            corrections.AddRange(ComputeAssemblyPreviewConstraintPointCorrections(
                candidate,
                constraint.MovingLabels,
                constraint.TargetLabels,
                origin,
                thickness,
                constraint.TargetTransform));
        }

        if (corrections.Count == 0)
        {
            return candidate;
        }

        // Keeps the smallest 75 percent by length, rounded up and never fewer than one, so outlier
        // pairs do not drag the average. Four corrections keep 3, and five keep ceil(3.75) = 4.
        corrections = corrections
            .OrderBy(vector => vector.LengthSquared)
            .Take(Math.Max(1, (int)Math.Ceiling(corrections.Count * 0.75)))
            .ToList();

        Vector3D correction = new(
            corrections.Average(vector => vector.X),
            corrections.Average(vector => vector.Y),
            corrections.Average(vector => vector.Z));
        // A correction below 0.001 returns the original candidate object unchanged.
        if (correction.Length <= 0.001)
        {
            return candidate;
        }

        // Children of a Transform3DGroup apply in order, so the translation shifts the result
        // after the candidate has placed the panel.
        Transform3DGroup refined = new();
        refined.Children.Add(candidate);
        refined.Children.Add(new TranslateTransform3D(correction.X, correction.Y, correction.Z));
        return refined;
    }

    /// <summary>
    /// Lazily yields, for each paired point, the vector that would move the moving point onto its
    /// target. It uses the same axis sort and forward or reverse choice as the pair error.
    /// </summary>
    private static IEnumerable<Vector3D> ComputeAssemblyPreviewConstraintPointCorrections(
        Transform3D candidate,
        IReadOnlyList<AssemblyPreviewPairLabel3D> movingLabels,
        IReadOnlyList<AssemblyPreviewPairLabel3D> targetLabels,
        Point origin,
        double thickness,
        Transform3D targetTransform)
    {
        List<Point3D> moving = GetAssemblyPreviewMatePoints(movingLabels, origin, thickness, candidate);
        List<Point3D> target = GetAssemblyPreviewMatePoints(targetLabels, origin, thickness, targetTransform);
        if (moving.Count == 0 || target.Count == 0)
        {
            yield break;
        }

        Vector3D targetAxis = ComputePreviewPointSetAxis(target);
        List<Point3D> orderedMoving = moving.OrderBy(point => DotPreview(point, targetAxis)).ToList();
        List<Point3D> orderedTarget = target.OrderBy(point => DotPreview(point, targetAxis)).ToList();
        int count = Math.Min(orderedMoving.Count, orderedTarget.Count);
        double forward = 0d;
        double reverse = 0d;
        for (int i = 0; i < count; i++)
        {
            forward += (orderedTarget[i] - orderedMoving[i]).LengthSquared;
            reverse += (orderedTarget[i] - orderedMoving[count - 1 - i]).LengthSquared;
        }

        // Reverse pairing is used only when strictly better, so a tie keeps forward order.
        bool useReverse = reverse < forward;
        for (int i = 0; i < count; i++)
        {
            Point3D source = useReverse ? orderedMoving[count - 1 - i] : orderedMoving[i];
            yield return orderedTarget[i] - source;
        }
    }

    /// <summary>
    /// Each label contributes three points in order: Start, Position, End. Each is placed on the
    /// joint plane and then mapped by the given transform.
    /// </summary>
    private static List<Point3D> GetAssemblyPreviewMatePoints(
        IReadOnlyList<AssemblyPreviewPairLabel3D> labels,
        Point origin,
        double thickness,
        Transform3D transform)
    {
        List<Point3D> points = new(labels.Count * 3);
        foreach (AssemblyPreviewPairLabel3D label in labels)
        {
            foreach (Point mateFeaturePoint in GetAssemblyPreviewFeatureMatePoints(label))
            {
                points.Add(transform.Transform(ToPreviewPoint3D(
                    mateFeaturePoint,
                    origin,
                    AssemblyPreviewJointPlaneZ(thickness))));
            }
        }

        return points;
    }

    private static IEnumerable<Point> GetAssemblyPreviewFeatureMatePoints(AssemblyPreviewPairLabel3D label)
    {
        yield return label.Start;
        yield return label.Position;
        yield return label.End;
    }
}
