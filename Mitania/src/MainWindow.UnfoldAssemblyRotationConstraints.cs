/*
 * Straightens an assembly preview so that each non-base panel meets the panels it is mounted on at
 * a right-angled hinge. EnforceAssemblyPreviewOrthogonalHingeSeams repeats passes over the panels
 * and updates the shared transforms dictionary in place, so a panel moved early in a pass changes
 * the constraints seen by panels handled after it. For each panel,
 * GenerateAssemblyPreviewOrthogonalHingeCandidates proposes frame-mapped poses and
 * ScoreAssemblyPreviewOrthogonalHingePose ranks them. Acceptance gates then keep a winner only if
 * it improves the fit without jumping too far. A second family of methods builds small in-plane
 * rotation and translation mate candidates and scores them with a looser pose score.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System.Text.Json.Nodes;
using Point = System.Windows.Point;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Relaxes every panel except baseItem toward an orthogonal hinge pose by writing accepted
        /// transforms back into transforms. It stops after a pass that changes nothing, or when the
        /// pass limit is reached.
        /// </summary>
        private static void EnforceAssemblyPreviewOrthogonalHingeSeams(
            Dictionary<WorkspaceItem, Transform3D> transforms,
            IReadOnlyList<AssemblyPreviewPanel3D> panels,
            IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
            WorkspaceItem baseItem,
            Point origin,
            double thickness)
        {
            // With fewer than two placed panels or no pair edges, no hinge relation can exist.
            if (transforms.Count < 2 || edges.Count == 0)
            {
                return;
            }

            // ToDictionary throws on a repeated Item, so each panel must have its own
            // WorkspaceItem.
            var panelByItem = panels.ToDictionary(panel => panel.Item, panel => panel);
            // Sets the pass limit to at least four, otherwise twice the panel count, e.g. 3 panels
            // give 6 passes and 1 panel gives 4.
            var passes = Math.Max(4, panels.Count * 2);
            for (var pass = 0; pass < passes; pass++)
            {
                var changedAnyPanel = false;
                // Skips the base and unplaced panels, then handles wall-like panels before
                // roof-like ones, and better-connected panels first within each group. The sort
                // buffers its keys from transforms as they stand when the pass starts.
                foreach (var panel in panels
                             .Where(panel => transforms.ContainsKey(panel.Item) && !ReferenceEquals(panel.Item, baseItem))
                             .OrderBy(panel => LooksLikeAssemblyPreviewRoofPanel(panel) ? 1 : 0)
                             .ThenByDescending(panel => CountAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)))
                {
                    if (!transforms.TryGetValue(panel.Item, out var current))
                    {
                        continue;
                    }

                    // Keeps only constraints whose target is placed and the first constraint per
                    // pair number. The result is sorted by pair number so scores and candidate
                    // order stay deterministic.
                    var constraints = BuildAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)
                        .Where(constraint => transforms.ContainsKey(constraint.TargetItem))
                        .GroupBy(constraint => constraint.Edge.PairNumber)
                        .Select(group => group.First())
                        .OrderBy(constraint => constraint.Edge.PairNumber)
                        .ToList();
                    // A panel with no placed neighbour has nothing to hinge against.
                    if (constraints.Count == 0)
                    {
                        continue;
                    }

                    // These three baseline scores are what every candidate and the acceptance
                    // gates below are measured against.
                    var currentAllConstraintError = ScoreAssemblyPreviewAllConstraintPhysicalError(current, constraints, origin, thickness);
                    var currentStrictError = ScoreAssemblyPreviewStrictNumberError(current, constraints, origin, thickness);
                    var currentOrthogonalError = ScoreAssemblyPreviewOrthogonalHingePose(current, panel, constraints, origin, thickness);
                    // Starting from current means only a strictly lower orthogonal score can
                    // replace it; ties keep the earlier pose.
                    var best = current;
                    var bestOrthogonalError = currentOrthogonalError;
                    var bestAllConstraintError = currentAllConstraintError;
                    var bestStrictError = currentStrictError;
                    // Each candidate is tried raw and after refinement toward the mounted
                    // constraints, and only the orthogonal score picks between them. The other two
                    // errors are recorded for the gates.
                    foreach (var candidate in GenerateAssemblyPreviewOrthogonalHingeCandidates(panel, current, constraints, origin, thickness))
                    {
                        var refined = RefineAssemblyPreviewCandidateToMountedConstraints(candidate, constraints, origin, thickness);
                        foreach (var variant in new[] { candidate, refined })
                        {
                            var orthogonalError = ScoreAssemblyPreviewOrthogonalHingePose(variant, panel, constraints, origin, thickness);
                            var allConstraintError = ScoreAssemblyPreviewAllConstraintPhysicalError(variant, constraints, origin, thickness);
                            var strictError = ScoreAssemblyPreviewStrictNumberError(variant, constraints, origin, thickness);
                            if (orthogonalError < bestOrthogonalError)
                            {
                                best = variant;
                                bestOrthogonalError = orthogonalError;
                                bestAllConstraintError = allConstraintError;
                                bestStrictError = strictError;
                            }
                        }
                    }

                    // Candidates are new objects, so reference equality means no candidate beat
                    // the current pose.
                    if (ReferenceEquals(best, current))
                    {
                        continue;
                    }

                    // Measures how far the panel centre and its normal would move, so a
                    // better-scoring but distant pose can be rejected.
                    var bestCenterMove = GetAssemblyPreviewPanelCenterMove(panel, current, best, origin, thickness);
                    var bestNormalAngleDelta = GetAssemblyPreviewNormalAngleDelta(current, best);
                    // Roof panels may travel further, e.g. thickness 4 gives max(28, 36) = 36 for
                    // a roof and max(18, 24) = 24 for a wall.
                    var maxCenterMove = LooksLikeAssemblyPreviewRoofPanel(panel)
                        ? Math.Max(28.0, thickness * 9.0)
                        : Math.Max(18.0, thickness * 6.0);
                    var maxNormalAngleDelta = LooksLikeAssemblyPreviewRoofPanel(panel)
                        ? 28.0
                        : 18.0;

                    // Each improvement test needs a margin, e.g. an all-constraint error of 1.0
                    // must drop below 1.0 - max(0.02, 0.08) = 0.92, and an orthogonal score of
                    // 10000 must drop below 9800.
                    var improvesConstraintGeometry = bestAllConstraintError + Math.Max(0.02, currentAllConstraintError * 0.08) < currentAllConstraintError;
                    var preservesOrReducesHingeError = bestOrthogonalError + Math.Max(0.05, currentOrthogonalError * 0.02) < currentOrthogonalError;
                    // The strict numeric error may worsen by only a small allowance, e.g.
                    // thickness 3 allows max(0.35, 1.44) = 1.44.
                    var preservesNumericContract = bestStrictError <= currentStrictError + Math.Max(0.35, thickness * thickness * 0.16);
                    // Accepts a pose only if it is a real improvement on either measure, keeps the
                    // strict error within its allowance and stays inside both movement limits.
                    if ((improvesConstraintGeometry || preservesOrReducesHingeError) &&
                        preservesNumericContract &&
                        bestCenterMove <= maxCenterMove &&
                        bestNormalAngleDelta <= maxNormalAngleDelta)
                    {
                        transforms[panel.Item] = best;
                        changedAnyPanel = true;
                    }
                }

                // A pass with no accepted change would repeat identically, so further passes are
                // skipped.
                if (!changedAnyPanel)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Lazily yields candidate poses that place the panel's connected labels onto each target's
        /// labels. Each pose uses one of up to four normals and both tangent directions, giving at
        /// most 8 per constraint before duplicates are dropped.
        /// </summary>
        private static IEnumerable<Transform3D> GenerateAssemblyPreviewOrthogonalHingeCandidates(
            AssemblyPreviewPanel3D panel,
            Transform3D current,
            IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
            Point origin,
            double thickness)
        {
            // Candidates from different constraints can coincide, so keys from
            // MakeAssemblyPreviewTransformKey suppress repeats.
            var emitted = new HashSet<string>();
            var currentNormal = current.Transform(new Vector3D(0, 0, 1));
            NormalizeOrDefault(ref currentNormal, new Vector3D(0, 0, 1));

            foreach (var constraint in constraints)
            {
                // The source anchor is taken in the panel's own untransformed space at the joint
                // plane. The target anchor is mapped into world space through the target's
                // transform.
                var sourceAnchor = AverageRawPreviewPoint(constraint.MovingLabels, origin, AssemblyPreviewJointPlaneZ(thickness));
                var targetAnchor = constraint.TargetTransform.Transform(
                    AverageRawPreviewPoint(constraint.TargetLabels, origin, AssemblyPreviewJointPlaneZ(thickness)));
                // Passing Identity keeps the source tangent local, matching the local anchor and
                // the local +Z passed to the frame mapping below.
                var sourceTangent = ComputePreviewLabelTangent(constraint.MovingLabels, origin, Transform3D.Identity);
                var targetTangent = ComputePreviewLabelTangent(constraint.TargetLabels, origin, constraint.TargetTransform);
                var targetNormal = constraint.TargetTransform.Transform(new Vector3D(0, 0, 1));
                // These fallbacks keep later cross products defined when labels are degenerate.
                NormalizeOrDefault(ref sourceTangent, new Vector3D(1, 0, 0));
                NormalizeOrDefault(ref targetTangent, new Vector3D(1, 0, 0));
                NormalizeOrDefault(ref targetNormal, new Vector3D(0, 0, 1));

                // The mounted wall is the parent for this hinge. Its local normal
                // tells us which side of the connected label the child should fold
                // onto; the current child normal only decides roof hinges between
                // the two opposite sides of that wall.
                var targetFoldNormal = Vector3D.CrossProduct(targetTangent, targetNormal);
                // If the target tangent runs along the target normal, their cross product
                // vanishes, so world Z is used instead.
                if (targetFoldNormal.Length <= 0.001)
                {
                    targetFoldNormal = Vector3D.CrossProduct(targetTangent, new Vector3D(0, 0, 1));
                }
                // If both cross products vanish, the fold keeps the panel's current normal.
                NormalizeOrDefault(ref targetFoldNormal, currentNormal);

                // Both sides of the fold are offered; the scorer decides which side the panel
                // lands on.
                var desiredNormals = new List<Vector3D>
                {
                    targetFoldNormal,
                    -targetFoldNormal
                };
                // Roof panels may also keep their current facing, either way round.
                if (LooksLikeAssemblyPreviewRoofPanel(panel))
                {
                    desiredNormals.Add(currentNormal);
                    desiredNormals.Add(-currentNormal);
                }

                // Normals closest to the current facing, by absolute dot product, come first, so a
                // nearly unchanged pose is emitted before a flip. Near-zero normals are dropped.
                foreach (var desiredNormalCandidate in desiredNormals
                             .Where(normal => normal.Length > 0.001)
                             .OrderByDescending(normal => Math.Abs(Vector3D.DotProduct(normal, currentNormal))))
                {
                    var desiredNormal = desiredNormalCandidate;
                    NormalizeOrDefault(ref desiredNormal, currentNormal);
                    foreach (var tangentSign in new[] { 1.0, -1.0 })
                    {
                        var desiredTangent = targetTangent * tangentSign;
                        // Removes the normal component so the tangent lies in the new panel plane.
                        // If nothing remains, it falls back to any perpendicular of the normal.
                        desiredTangent -= Vector3D.DotProduct(desiredTangent, desiredNormal) * desiredNormal;
                        NormalizeOrDefault(ref desiredTangent, GetAnyPerpendicularVector(desiredNormal));
                        // Pairs the panel's local anchor, tangent and +Z with the target anchor,
                        // adjusted tangent and chosen normal.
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
        /// Lower is better. Constraint errors are weighted 36 and 18, and each constraint adds
        /// hinge penalties in the tens of thousands, so orientation dominates small positional
        /// differences.
        /// </summary>
        private static double ScoreAssemblyPreviewOrthogonalHingePose(
            Transform3D transform,
            AssemblyPreviewPanel3D panel,
            IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
            Point origin,
            double thickness)
        {
            var score = ScoreAssemblyPreviewAllConstraintPhysicalError(transform, constraints, origin, thickness) * 36.0;
            score += ScoreAssemblyPreviewStrictNumberError(transform, constraints, origin, thickness) * 18.0;

            var panelNormal = transform.Transform(new Vector3D(0, 0, 1));
            NormalizeOrDefault(ref panelNormal, new Vector3D(0, 0, 1));

            foreach (var constraint in constraints)
            {
                var movingTangent = ComputePreviewLabelTangent(constraint.MovingLabels, origin, transform);
                var targetTangent = ComputePreviewLabelTangent(constraint.TargetLabels, origin, constraint.TargetTransform);
                var targetNormal = constraint.TargetTransform.Transform(new Vector3D(0, 0, 1));
                NormalizeOrDefault(ref movingTangent, new Vector3D(1, 0, 0));
                NormalizeOrDefault(ref targetTangent, new Vector3D(1, 0, 0));
                NormalizeOrDefault(ref targetNormal, new Vector3D(0, 0, 1));

                // The absolute values make antiparallel tangents count as aligned, since label
                // direction along a seam has no fixed sign.
                var tangentParallelism = Math.Abs(Vector3D.DotProduct(movingTangent, targetTangent));
                // Parallel normals are penalised because an orthogonal hinge needs the panel
                // normal perpendicular to its parent's normal.
                var normalParallelism = Math.Abs(Vector3D.DotProduct(panelNormal, targetNormal));
                // The fold axis lies in the parent plane, across the seam. A perfect right-angle
                // hinge has tangent parallelism 1, normal parallelism 0 and fold alignment 1,
                // which adds 0.
                var foldAxis = Vector3D.CrossProduct(targetTangent, targetNormal);
                NormalizeOrDefault(ref foldAxis, panelNormal);
                var foldNormalAlignment = Math.Abs(Vector3D.DotProduct(panelNormal, foldAxis));

                score += (1.0 - Math.Min(1.0, tangentParallelism)) * 52000.0;
                score += normalParallelism * 42000.0;
                score += (1.0 - Math.Min(1.0, foldNormalAlignment)) * 18000.0;
            }

            if (LooksLikeAssemblyPreviewRoofPanel(panel))
            {
                // A roof must be tilted: |Z| below 0.12 (nearly vertical) or above 0.96 (nearly
                // flat) costs a flat 65000.
                var zAlignment = Math.Abs(panelNormal.Z);
                if (zAlignment < 0.12 || zAlignment > 0.96)
                {
                    score += 65000.0;
                }
            }
            else
            {
                // Walls should face horizontally, e.g. normal (0.6, 0, 0.8) adds 0.8 × 70000 =
                // 56000 plus 0.4 × 22000 = 8800.
                var horizontalAlignment = Math.Max(Math.Abs(panelNormal.X), Math.Abs(panelNormal.Y));
                score += Math.Abs(panelNormal.Z) * 70000.0;
                score += (1.0 - Math.Min(1.0, horizontalAlignment)) * 22000.0;
            }

            return score;
        }

        /// <summary>
        /// Counts distinct pair numbers, so several constraints on one pair count once; this is
        /// used as the sort key for panel order.
        /// </summary>
        private static int CountAssemblyPreviewMountedConstraints(
            AssemblyPreviewPanel3D panel,
            IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
            IReadOnlyDictionary<WorkspaceItem, Transform3D> transforms,
            IReadOnlyDictionary<WorkspaceItem, AssemblyPreviewPanel3D> panelByItem)
        {
            return BuildAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)
                .Select(constraint => constraint.Edge.PairNumber)
                .Distinct()
                .Count();
        }

        /// <summary>
        /// Yields translation-only mates from the current pose first. It then tries rotations of up
        /// to 14 degrees about the panel normal through the panel centre, each followed by
        /// translation-only mates. One key set removes duplicates across both stages.
        /// </summary>
        private static IEnumerable<Transform3D> GenerateAssemblyPreviewPhysicalMateLockCandidates(
            AssemblyPreviewPanel3D panel,
            Transform3D currentTransform,
            IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
            Point origin,
            double thickness)
        {
            var emitted = new HashSet<string>();

            foreach (var candidate in GenerateAssemblyPreviewTranslationOnlyMateCandidates(panel, currentTransform, constraints, origin, thickness))
            {
                var key = MakeAssemblyPreviewTransformKey(candidate, panel, origin, thickness);
                if (emitted.Add(key))
                {
                    yield return candidate;
                }
            }

            // Normal and centre are taken once from the current pose and shared by every rotation
            // built below.
            var panelNormal = currentTransform.Transform(new Vector3D(0, 0, 1));
            NormalizeOrDefault(ref panelNormal, new Vector3D(0, 0, 1));
            var panelCenter = GetAssemblyPreviewPanelCenter3D(panel, currentTransform, origin, thickness);

            foreach (var constraint in constraints)
            {
                var movingTangent = ComputePreviewLabelTangent(constraint.MovingLabels, origin, currentTransform);
                var targetTangent = ComputePreviewLabelTangent(constraint.TargetLabels, origin, constraint.TargetTransform);
                // Projects both tangents into the panel plane so the rotation only turns the panel
                // within its own plane. A tangent lying along the normal is skipped.
                movingTangent -= Vector3D.DotProduct(movingTangent, panelNormal) * panelNormal;
                targetTangent -= Vector3D.DotProduct(targetTangent, panelNormal) * panelNormal;
                if (movingTangent.Length <= 0.001 || targetTangent.Length <= 0.001)
                {
                    continue;
                }

                NormalizeOrDefault(ref movingTangent, new Vector3D(1, 0, 0));
                NormalizeOrDefault(ref targetTangent, new Vector3D(1, 0, 0));
                var signedAngle = SignedAssemblyPreviewAngleAroundAxis(movingTangent, targetTangent, panelNormal);
                var flippedSignedAngle = SignedAssemblyPreviewAngleAroundAxis(movingTangent, -targetTangent, panelNormal);
                // Picks whichever of the tangent and its reverse needs less turning, e.g. 170
                // against -10 yields -10, because seam direction has no fixed sign.
                var angle = Math.Abs(signedAngle) <= Math.Abs(flippedSignedAngle) ? signedAngle : flippedSignedAngle;
                // Vector3D.AngleBetween works in degrees, so only small corrections of 14 degrees
                // or less are attempted.
                if (Math.Abs(angle) > 14.0)
                {
                    continue;
                }

                // Tries a half and a full correction; rotations under 0.05 degrees are too small
                // to matter and are skipped.
                foreach (var rotationScale in new[] { 0.5, 1.0 })
                {
                    if (Math.Abs(angle * rotationScale) <= 0.05)
                    {
                        continue;
                    }

                    var rotated = AppendAssemblyPreviewRotation(
                        currentTransform,
                        panelCenter,
                        panelNormal,
                        angle * rotationScale);
                    foreach (var candidate in GenerateAssemblyPreviewTranslationOnlyMateCandidates(panel, rotated, constraints, origin, thickness))
                    {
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
        /// Yields up to three shifted copies of baseTransform: the trimmed mean of all point
        /// corrections, the mean for the worst constraint, and their midpoint. Each is omitted if
        /// shorter than 0.001.
        /// </summary>
        private static IEnumerable<Transform3D> GenerateAssemblyPreviewTranslationOnlyMateCandidates(
            AssemblyPreviewPanel3D panel,
            Transform3D baseTransform,
            IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
            Point origin,
            double thickness)
        {
            var translations = new List<Vector3D>();
            foreach (var constraint in constraints)
            {
                translations.AddRange(ComputeAssemblyPreviewConstraintPointCorrections(
                    baseTransform,
                    constraint.MovingLabels,
                    constraint.TargetLabels,
                    origin,
                    thickness,
                    constraint.TargetTransform));
            }

            // No corrections means no candidate at all, not even baseTransform itself.
            if (translations.Count == 0)
            {
                yield break;
            }

            // A keep ratio of 0.8 discards the longest fifth of corrections, limiting the pull of
            // outliers.
            var average = TrimmedAverageAssemblyPreviewVector(translations, 0.8);
            if (average.Length > 0.001)
            {
                yield return AppendAssemblyPreviewTranslation(baseTransform, average);
            }

            // Finds the constraint with the largest strict pair-point error. The strict comparison
            // keeps the first one on ties.
            AssemblyPreviewMountedConstraint? worstConstraint = null;
            var worstScore = double.NegativeInfinity;
            foreach (var constraint in constraints)
            {
                var score = ScoreAssemblyPreviewStrictPairPointError(
                    baseTransform,
                    constraint,
                    origin,
                    thickness);
                if (score > worstScore)
                {
                    worstScore = score;
                    worstConstraint = constraint;
                }
            }

            if (worstConstraint is not null)
            {
                var worstTranslations = ComputeAssemblyPreviewConstraintPointCorrections(
                    baseTransform,
                    worstConstraint.MovingLabels,
                    worstConstraint.TargetLabels,
                    origin,
                    thickness,
                    worstConstraint.TargetTransform).ToList();
                // A ratio of 1.0 keeps every non-NaN correction for this single constraint.
                var worstAverage = TrimmedAverageAssemblyPreviewVector(worstTranslations, 1.0);
                if (worstAverage.Length > 0.001)
                {
                    yield return AppendAssemblyPreviewTranslation(baseTransform, worstAverage);
                    // Splits the difference, e.g. averages (2, 0, 0) and (0, 4, 0) give (1, 2, 0).
                    var compromise = new Vector3D(
                        (average.X + worstAverage.X) * 0.5,
                        (average.Y + worstAverage.Y) * 0.5,
                        (average.Z + worstAverage.Z) * 0.5);
                    if (compromise.Length > 0.001)
                    {
                        yield return AppendAssemblyPreviewTranslation(baseTransform, compromise);
                    }
                }
            }
        }

        /// <summary>
        /// Transform3DGroup applies its children in order, so the translation happens after
        /// baseTransform, in world space. The base object is added as a child, not copied.
        /// </summary>
        private static Transform3D AppendAssemblyPreviewTranslation(Transform3D baseTransform, Vector3D translation)
        {
            var group = new Transform3DGroup();
            group.Children.Add(baseTransform);
            group.Children.Add(new TranslateTransform3D(translation.X, translation.Y, translation.Z));
            return group;
        }

        /// <summary>
        /// Averages the shortest vectors after removing any with a NaN component. It returns the
        /// zero vector when the input is empty or all NaN.
        /// </summary>
        private static Vector3D TrimmedAverageAssemblyPreviewVector(IReadOnlyList<Vector3D> vectors, double keepRatio)
        {
            if (vectors.Count == 0)
            {
                return new Vector3D();
            }

            // Keeps ceil(count × ratio) vectors, with the ratio clamped to 0.1 through 1 and at
            // least one kept, e.g. 5 vectors at 0.8 keep the 4 shortest. The count includes
            // dropped NaN entries.
            var kept = vectors
                .Where(vector => !double.IsNaN(vector.X) && !double.IsNaN(vector.Y) && !double.IsNaN(vector.Z))
                .OrderBy(vector => vector.LengthSquared)
                .Take(Math.Max(1, (int)Math.Ceiling(vectors.Count * Math.Max(0.1, Math.Min(1.0, keepRatio)))))
                .ToList();
            if (kept.Count == 0)
            {
                return new Vector3D();
            }

            return new Vector3D(
                kept.Average(vector => vector.X),
                kept.Average(vector => vector.Y),
                kept.Average(vector => vector.Z));
        }

        /// <summary>
        /// Lifts the centre of the panel's 2D bounds to the joint plane and maps it through the
        /// given transform.
        /// </summary>
        private static Point3D GetAssemblyPreviewPanelCenter3D(
            AssemblyPreviewPanel3D panel,
            Transform3D transform,
            Point origin,
            double thickness)
        {
            var center = new Point(panel.Bounds.Left + panel.Bounds.Width / 2.0, panel.Bounds.Top + panel.Bounds.Height / 2.0);
            return transform.Transform(ToPreviewPoint3D(center, origin, AssemblyPreviewJointPlaneZ(thickness)));
        }

        /// <summary>
        /// AngleBetween returns an unsigned angle in degrees from 0 to 180. The sign comes from
        /// which way the cross product points along the axis, and exactly opposite or equal vectors
        /// count as positive.
        /// </summary>
        private static double SignedAssemblyPreviewAngleAroundAxis(Vector3D from, Vector3D to, Vector3D axis)
        {
            NormalizeOrDefault(ref from, new Vector3D(1, 0, 0));
            NormalizeOrDefault(ref to, new Vector3D(1, 0, 0));
            NormalizeOrDefault(ref axis, new Vector3D(0, 0, 1));
            var angle = Vector3D.AngleBetween(from, to);
            var sign = Vector3D.DotProduct(Vector3D.CrossProduct(from, to), axis) >= 0.0 ? 1.0 : -1.0;
            return angle * sign;
        }

        /// <summary>
        /// A gentler pose score than the hinge one. Strict error is weighted 10 and physical error
        /// 12, tangent misalignment costs 18000 per constraint, roof tilt need only be between 0.08
        /// and 0.98, and wall penalties are 45000 and 14000.
        /// </summary>
        private static double ScoreAssemblyPreviewPhysicalMateLockPose(
            Transform3D transform,
            AssemblyPreviewPanel3D panel,
            IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
            Point origin,
            double thickness)
        {
            var score = ScoreAssemblyPreviewStrictNumberError(transform, constraints, origin, thickness) * 10.0;
            score += ScoreAssemblyPreviewAllConstraintPhysicalError(transform, constraints, origin, thickness) * 12.0;

            foreach (var constraint in constraints)
            {
                var movingTangent = ComputePreviewLabelTangent(constraint.MovingLabels, origin, transform);
                var targetTangent = ComputePreviewLabelTangent(constraint.TargetLabels, origin, constraint.TargetTransform);
                NormalizeOrDefault(ref movingTangent, new Vector3D(1, 0, 0));
                NormalizeOrDefault(ref targetTangent, new Vector3D(1, 0, 0));
                var alignment = Math.Abs(Vector3D.DotProduct(movingTangent, targetTangent));
                score += (1.0 - Math.Min(1.0, alignment)) * 18000.0;
            }

            var panelNormal = transform.Transform(new Vector3D(0, 0, 1));
            NormalizeOrDefault(ref panelNormal, new Vector3D(0, 0, 1));
            if (LooksLikeAssemblyPreviewRoofPanel(panel))
            {
                var zAlignment = Math.Abs(panelNormal.Z);
                if (zAlignment < 0.08 || zAlignment > 0.98)
                {
                    score += 40000.0;
                }
            }
            else
            {
                var horizontalAlignment = Math.Max(Math.Abs(panelNormal.X), Math.Abs(panelNormal.Y));
                score += Math.Abs(panelNormal.Z) * 45000.0;
                score += (1.0 - horizontalAlignment) * 14000.0;
            }

            return score;
        }
    }
}
