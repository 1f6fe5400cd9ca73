/*
 * Refines the 3D assembly-preview poses of mounted panels so that their paired edges meet. Three
 * pass routines share one pattern. Each walks every non-base panel that has a transform, with
 * roof-like panels last, and keeps one mounted constraint per edge pair number. It then builds
 * candidate poses and writes a candidate into the shared transform dictionary only when it lowers
 * a score by a margin, keeps strict number error within a tolerance and stays within a move limit.
 * Passes repeat until one changes nothing or a pass cap is reached. The weld routine's candidate
 * comes from a rigid in-plane fit over matched mate-point pairs: a clamped rotation about the
 * panel normal, then a clamped translation.
 */
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;
using WpfBinding = System.Windows.Data.Binding;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPoint = System.Windows.Point;
using WpfPen = System.Windows.Media.Pen;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfSize = System.Windows.Size;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfBox = System.Windows.Controls.Image;
using WpfColor = System.Windows.Media.Color;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WinFormsOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WinFormsFontStyle = System.Drawing.FontStyle;
using WinFormsTextBox = System.Windows.Controls.TextBox;

namespace Mitania
{
    public partial class MainWindow
    {
        private static void StabilizeAssemblyPreviewMountedTransformsToCleanPlanes(
            Dictionary<WorkspaceItem, Transform3D> transforms,
            IReadOnlyList<AssemblyPreviewPanel3D> panels,
            IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
            WorkspaceItem baseItem,
            WpfPoint origin,
            double thickness)
        {
            // With fewer than two posed panels or no pair edges there is nothing to mate against,
            // so the dictionary is left untouched.
            if (transforms.Count < 2 || edges.Count == 0)
            {
                return;
            }

            // ToDictionary throws if two panels share the same item, so each item must appear once
            // in panels.
            var panelByItem = panels.ToDictionary(panel => panel.Item, panel => panel);
            // The cap bounds the work even if accepted moves keep nudging neighbours back and
            // forth; for example, 5 panels allow at most 5 passes, and 1 panel still allows 2.
            int maximumPasses = Math.Max(2, panels.Count);
            for (int pass = 0; pass < maximumPasses; pass++)
            {
                bool changed = false;
                // The base item is never moved and anchors the rest. The OrderBy key sends
                // roof-like panels (key 1) after all others (key 0), so roofs are fitted against
                // walls already adjusted in this pass.
                foreach (var panel in panels.Where(panel => transforms.ContainsKey(panel.Item) && !ReferenceEquals(panel.Item, baseItem)).OrderBy(panel => LooksLikeAssemblyPreviewRoofPanel(panel) ? 1 : 0))
                {
                    if (!transforms.TryGetValue(panel.Item, out Transform3D? current))
                    {
                        continue;
                    }

                    // Only the first constraint per pair number survives, so a pair listed twice
                    // is not weighted twice in the scores; sorting by pair number keeps the
                    // candidate and score inputs in a stable order.
                    var constraints = BuildAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)
                        .GroupBy(constraint => constraint.Edge.PairNumber)
                        .Select(group => group.First())
                        .OrderBy(constraint => constraint.Edge.PairNumber)
                        .ToList();
                    if (constraints.Count == 0)
                    {
                        continue;
                    }

                    // Lower scores are better; the current pose is the baseline every candidate
                    // must beat.
                    double currentScore = ScoreAssemblyPreviewCleanPlanePose(current, panel, constraints, origin, thickness);
                    Transform3D best = current;
                    double bestScore = currentScore;
                    foreach (var candidate in GenerateAssemblyPreviewCleanPlaneCandidates(panel, current, constraints, origin, thickness))
                    {
                        // Both the raw candidate and its refined form are scored, so a refinement
                        // that makes things worse cannot hide a good raw candidate.
                        Transform3D refinedCandidate = RefineAssemblyPreviewCandidateToMountedConstraints(candidate, constraints, origin, thickness);
                        foreach (var scoredCandidate in new[] { candidate, refinedCandidate })
                        {
                            double score = ScoreAssemblyPreviewCleanPlanePose(scoredCandidate, panel, constraints, origin, thickness);
                            if (score < bestScore)
                            {
                                bestScore = score;
                                best = scoredCandidate;
                            }
                        }
                    }

                    // Strict number error is checked separately so that a pose that scores better
                    // overall cannot be accepted if it noticeably breaks the numbered pair
                    // matches.
                    double currentNumberError = ScoreAssemblyPreviewStrictNumberError(current, constraints, origin, thickness);
                    double bestNumberError = ScoreAssemblyPreviewStrictNumberError(best, constraints, origin, thickness);
                    double centerMove = GetAssemblyPreviewPanelCenterMove(panel, current, best, origin, thickness);
                    // Largest allowed shift of the panel centre: for thickness 3, Max(12, 15)
                    // gives 15; for thickness 1 the floor of 12 applies.
                    double maximumCenterMove = Math.Max(12.0, thickness * 5.0);
                    // The 0.0001 margin stops floating-point ties from being counted as
                    // improvements and keeping the loop alive.
                    bool clearlyBetter = bestScore + 0.0001 < currentScore;
                    // Tolerance grows with the square of thickness: thickness 3 gives Max(0.35,
                    // 1.62) = 1.62, thickness 1 gives 0.35.
                    bool numberStillStrict = bestNumberError <= currentNumberError + Math.Max(0.35, thickness * thickness * 0.18);
                    if (!clearlyBetter || !numberStillStrict || centerMove > maximumCenterMove)
                    {
                        continue;
                    }

                    // The dictionary is updated in place and is passed to the constraint builder
                    // for every later panel, so later panels in this pass are built against the
                    // new pose.
                    transforms[panel.Item] = best;
                    changed = true;
                }

                // A pass with no accepted move means a fixed point has been reached, so further
                // passes would repeat the same decisions.
                if (!changed)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Same pass structure as the clean-plane step, but it scores by physical mate fit, uses
        /// tighter move limits and a relative improvement margin, and runs up to Max(3, 2 × panel
        /// count) passes.
        /// </summary>
        private static void LockAssemblyPreviewMountedEdgesToPhysicalMates(
            Dictionary<WorkspaceItem, Transform3D> transforms,
            IReadOnlyList<AssemblyPreviewPanel3D> panels,
            IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
            WorkspaceItem baseItem,
            WpfPoint origin,
            double thickness)
        {
            if (transforms.Count < 2 || edges.Count == 0)
            {
                return;
            }

            var panelByItem = panels.ToDictionary(panel => panel.Item, panel => panel);
            int maximumPasses = Math.Max(3, panels.Count * 2);
            for (int pass = 0; pass < maximumPasses; pass++)
            {
                bool changed = false;
                // Within each group (non-roof, then roof), panels with more mounted constraints go
                // first, since they are the most tied to neighbours. The counts are taken when the
                // sequence is first enumerated at the start of the pass.
                foreach (var panel in panels
                    .Where(panel => transforms.ContainsKey(panel.Item) && !ReferenceEquals(panel.Item, baseItem))
                    .OrderBy(panel => LooksLikeAssemblyPreviewRoofPanel(panel) ? 1 : 0)
                    .ThenByDescending(panel => CountAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)))
                {
                    if (!transforms.TryGetValue(panel.Item, out Transform3D? current))
                    {
                        continue;
                    }

                    // Constraints whose target panel has no pose are dropped, because there is no
                    // transform to mate against.
                    var constraints = BuildAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)
                        .Where(constraint => transforms.ContainsKey(constraint.TargetItem))
                        .GroupBy(constraint => constraint.Edge.PairNumber)
                        .Select(group => group.First())
                        .OrderBy(constraint => constraint.Edge.PairNumber)
                        .ToList();
                    if (constraints.Count == 0)
                    {
                        continue;
                    }

                    double currentScore = ScoreAssemblyPreviewPhysicalMateLockPose(current, panel, constraints, origin, thickness);
                    double currentNumberError = ScoreAssemblyPreviewStrictNumberError(current, constraints, origin, thickness);
                    Transform3D best = current;
                    double bestScore = currentScore;
                    foreach (var candidate in GenerateAssemblyPreviewPhysicalMateLockCandidates(panel, current, constraints, origin, thickness))
                    {
                        double candidateScore = ScoreAssemblyPreviewPhysicalMateLockPose(candidate, panel, constraints, origin, thickness);
                        if (candidateScore < bestScore)
                        {
                            bestScore = candidateScore;
                            best = candidate;
                        }
                    }

                    // The candidate identity is still current only if no candidate scored strictly
                    // lower, so there is nothing to check.
                    if (ReferenceEquals(best, current))
                    {
                        continue;
                    }

                    double bestNumberError = ScoreAssemblyPreviewStrictNumberError(best, constraints, origin, thickness);
                    double centerMove = GetAssemblyPreviewPanelCenterMove(panel, current, best, origin, thickness);
                    // Tighter than the clean-plane limit: thickness 3 gives Max(6, 8.25) = 8.25.
                    double maximumCenterMove = Math.Max(6.0, thickness * 2.75);
                    // The required gain scales with the current score: current 10 gives Max(0.05,
                    // 0.15) = 0.15, so the best must be below 9.85; current 2 uses the 0.05 floor.
                    bool clearlyBetter = bestScore + Math.Max(0.05, currentScore * 0.015) < currentScore;
                    // Thickness 3 gives Max(0.25, 1.08) = 1.08 of allowed rise in strict number
                    // error.
                    bool numberStillStrict = bestNumberError <= currentNumberError + Math.Max(0.25, thickness * thickness * 0.12);
                    if (!clearlyBetter || !numberStillStrict || centerMove > maximumCenterMove)
                    {
                        continue;
                    }

                    transforms[panel.Item] = best;
                    changed = true;
                }

                if (!changed)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Tries a single rigid weld candidate per panel per pass and accepts it if either the
        /// all-constraint error or the physical mate score clearly improves, within move,
        /// normal-tilt and strict number limits. Up to Max(4, 3 × panel count) passes are run.
        /// </summary>
        private static void WeldAssemblyPreviewMountedSeamsWithRigidFit(
            Dictionary<WorkspaceItem, Transform3D> transforms,
            IReadOnlyList<AssemblyPreviewPanel3D> panels,
            IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
            WorkspaceItem baseItem,
            WpfPoint origin,
            double thickness)
        {
            if (transforms.Count < 2 || edges.Count == 0)
            {
                return;
            }

            var panelByItem = panels.ToDictionary(panel => panel.Item, panel => panel);
            int maximumPasses = Math.Max(4, panels.Count * 3);
            for (int pass = 0; pass < maximumPasses; pass++)
            {
                bool changed = false;
                foreach (var panel in panels
                    .Where(panel => transforms.ContainsKey(panel.Item) && !ReferenceEquals(panel.Item, baseItem))
                    .OrderBy(panel => LooksLikeAssemblyPreviewRoofPanel(panel) ? 1 : 0)
                    .ThenByDescending(panel => CountAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)))
                {
                    if (!transforms.TryGetValue(panel.Item, out Transform3D? current))
                    {
                        continue;
                    }

                    var constraints = BuildAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)
                        .Where(constraint => transforms.ContainsKey(constraint.TargetItem))
                        .GroupBy(constraint => constraint.Edge.PairNumber)
                        .Select(group => group.First())
                        .OrderBy(constraint => constraint.Edge.PairNumber)
                        .ToList();
                    if (constraints.Count == 0)
                    {
                        continue;
                    }

                    double currentPhysicalScore = ScoreAssemblyPreviewPhysicalMateLockPose(current, panel, constraints, origin, thickness);
                    double currentStrictNumberError = ScoreAssemblyPreviewStrictNumberError(current, constraints, origin, thickness);
                    double currentOverallError = ScoreAssemblyPreviewAllConstraintPhysicalError(current, constraints, origin, thickness);
                    // A null candidate means too few matched points or a negligible correction, so
                    // the panel keeps its pose.
                    Transform3D? candidate = TryCreateAssemblyPreviewRigidEdgeWeldCandidate(panel, current, constraints, origin, thickness);
                    if (candidate == null)
                    {
                        continue;
                    }

                    double candidatePhysicalScore = ScoreAssemblyPreviewPhysicalMateLockPose(candidate, panel, constraints, origin, thickness);
                    double candidateStrictNumberError = ScoreAssemblyPreviewStrictNumberError(candidate, constraints, origin, thickness);
                    double candidateOverallError = ScoreAssemblyPreviewAllConstraintPhysicalError(candidate, constraints, origin, thickness);
                    double centerMove = GetAssemblyPreviewPanelCenterMove(panel, current, candidate, origin, thickness);
                    // Roof-like panels get looser limits: thickness 3 gives Max(14, 15) = 15 for a
                    // roof and Max(9, 9.6) = 9.6 otherwise.
                    double maximumCenterMove = LooksLikeAssemblyPreviewRoofPanel(panel)
                        ? Math.Max(14.0, thickness * 5.0)
                        : Math.Max(9.0, thickness * 3.2);
                    // Degrees between the panel's local Z axis before and after the change; the
                    // limit is 9.5 for roofs and 6 for other panels.
                    double normalAngleDelta = GetAssemblyPreviewNormalAngleDelta(current, candidate);
                    double maximumNormalAngle = LooksLikeAssemblyPreviewRoofPanel(panel) ? 9.5 : 6.0;
                    // Either improvement alone is enough, each with its own relative margin;
                    // overall error 4 must fall below 3.9 (margin Max(0.03, 0.1)).
                    bool overallImproved = candidateOverallError + Math.Max(0.03, currentOverallError * 0.025) < currentOverallError;
                    bool physicalImproved = candidatePhysicalScore + Math.Max(0.05, currentPhysicalScore * 0.01) < currentPhysicalScore;
                    // Thickness 3 allows the strict number error to rise by up to Max(0.2, 0.72) =
                    // 0.72.
                    bool strictNumberStillClean = candidateStrictNumberError <= currentStrictNumberError + Math.Max(0.2, thickness * thickness * 0.08);
                    if ((!overallImproved && !physicalImproved) || !strictNumberStillClean || centerMove > maximumCenterMove || normalAngleDelta > maximumNormalAngle)
                    {
                        continue;
                    }

                    transforms[panel.Item] = candidate;
                    changed = true;
                }

                if (!changed)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a rigid correction that turns the panel within its own plane and then shifts it,
        /// so that its mate points best overlay the target mate points. Returns null if fewer than
        /// two point pairs match or if the correction is negligible.
        /// </summary>
        private static Transform3D? TryCreateAssemblyPreviewRigidEdgeWeldCandidate(
            AssemblyPreviewPanel3D panel,
            Transform3D current,
            IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
            WpfPoint origin,
            double thickness)
        {
            // Pairs from all constraints are pooled so that one rigid fit satisfies every mated
            // edge at once.
            var pairs = new List<AssemblyPreviewMatePointPair>();
            foreach (var constraint in constraints)
            {
                pairs.AddRange(GetAssemblyPreviewMatchedMatePointPairs(current, constraint, origin, thickness));
            }

            // A rotation cannot be estimated from a single point pair.
            if (pairs.Count < 2)
            {
                return null;
            }

            // The panel's local Z axis mapped through its current pose is its plane normal; the
            // rotation is about this axis, so the panel stays in its plane.
            Vector3D movingPlaneNormal = current.Transform(new Vector3D(0, 0, 1));
            NormalizeOrDefault(ref movingPlaneNormal, new Vector3D(0, 0, 1));
            // The in-plane frame axis is the direction between the two farthest-apart moving
            // points, with any out-of-plane part removed. If that leaves a zero vector, any
            // perpendicular of the normal is used.
            Vector3D movingAxis = ComputeAssemblyPreviewDominantPairAxis(pairs);
            movingAxis -= Vector3D.DotProduct(movingAxis, movingPlaneNormal) * movingPlaneNormal;
            NormalizeOrDefault(ref movingAxis, GetAnyPerpendicularVector(movingPlaneNormal));
            // The side axis completes a right-handed in-plane frame (normal, axis, side), so
            // points can be read as 2D coordinates.
            Vector3D movingSide = Vector3D.CrossProduct(movingPlaneNormal, movingAxis);
            NormalizeOrDefault(ref movingSide, GetAnyPerpendicularVector(movingPlaneNormal));

            // Centroids are subtracted first so that the rotation fit is independent of the
            // translation, which is solved afterwards.
            Point3D movingCenter = AveragePreviewPoints(pairs.Select(pair => pair.Moving).ToList());
            Point3D targetCenter = AveragePreviewPoints(pairs.Select(pair => pair.Target).ToList());
            double sinSum = 0;
            double cosSum = 0;
            foreach (var pair in pairs)
            {
                Vector3D movingDelta = pair.Moving - movingCenter;
                Vector3D targetDelta = pair.Target - targetCenter;
                double movingAlong = Vector3D.DotProduct(movingDelta, movingAxis);
                double movingSideways = Vector3D.DotProduct(movingDelta, movingSide);
                double targetAlong = Vector3D.DotProduct(targetDelta, movingAxis);
                double targetSideways = Vector3D.DotProduct(targetDelta, movingSide);
                // Summing dot and cross products of the centred 2D coordinates gives the
                // least-squares best rotation angle. Example: moving offset (1, 0) and target
                // offset (0, 1) add 0 to cosSum and 1 to sinSum, which gives 90°.
                cosSum += movingAlong * targetAlong + movingSideways * targetSideways;
                sinSum += movingAlong * targetSideways - movingSideways * targetAlong;
            }

            // Atan2 returns radians, converted here to degrees for the clamp and for the rotation
            // helper.
            double angle = Math.Atan2(sinSum, cosSum) * 180.0 / Math.PI;
            if (double.IsNaN(angle) || double.IsInfinity(angle))
            {
                angle = 0;
            }

            double maximumAngle = LooksLikeAssemblyPreviewRoofPanel(panel) ? 8.0 : 5.0;
            // The angle is clamped to ±5° (±8° for roofs), so the 90° example becomes 5°; large
            // turns are left to be made over several passes.
            angle = Math.Max(-maximumAngle, Math.Min(maximumAngle, angle));
            // Angles of 0.02° or less are treated as no rotation, and the current transform is
            // reused.
            Transform3D rotated = Math.Abs(angle) > 0.02
                ? AppendAssemblyPreviewRotation(current, movingCenter, movingPlaneNormal, angle)
                : current;

            // Each moving point is taken back to panel-local space through the inverse of the
            // current pose, then mapped by the rotated pose. If the pose cannot be inverted, the
            // world point is used as it is.
            var rotatedMovingPoints = pairs
                .Select(pair => rotated.Transform(((GeneralTransform3D)current).Inverse?.Transform(pair.Moving) ?? pair.Moving))
                .ToList();
            // If any mapped point is NaN, the unrotated moving points are used, so the translation
            // still matches centroids.
            if (rotatedMovingPoints.Count != pairs.Count || rotatedMovingPoints.Any(point => double.IsNaN(point.X) || double.IsNaN(point.Y) || double.IsNaN(point.Z)))
            {
                rotatedMovingPoints = pairs.Select(pair => pair.Moving).ToList();
            }

            Point3D rotatedMovingCenter = AveragePreviewPoints(rotatedMovingPoints);
            // The translation carries the rotated moving centroid onto the target centroid.
            Vector3D translation = targetCenter - rotatedMovingCenter;
            double maximumTranslation = LooksLikeAssemblyPreviewRoofPanel(panel)
                ? Math.Max(12.0, thickness * 4.0)
                : Math.Max(7.0, thickness * 2.8);
            // The length is capped at Max(7, 2.8 × thickness), or Max(12, 4 × thickness) for
            // roofs. Thickness 3 caps a non-roof shift at 8.4 while keeping its direction.
            if (translation.Length > maximumTranslation)
            {
                translation.Normalize();
                translation *= maximumTranslation;
            }

            // When both rotation and shift are negligible there is nothing to apply, and null
            // stops the caller from counting a no-op as a change.
            if (Math.Abs(angle) <= 0.02 && translation.Length <= 0.001)
            {
                return null;
            }

            return AppendAssemblyPreviewTranslation(rotated, translation);
        }

        /// <summary>
        /// Pairs each moving mate point with a target mate point for one constraint. Both sets are
        /// sorted along the target points' axis and paired by rank, with the moving order flipped
        /// if that fits better. This is a lazy iterator, so it runs only when the caller enumerates
        /// it.
        /// </summary>
        private static IEnumerable<AssemblyPreviewMatePointPair> GetAssemblyPreviewMatchedMatePointPairs(
            Transform3D movingTransform,
            AssemblyPreviewMountedConstraint constraint,
            WpfPoint origin,
            double thickness)
        {
            // Moving points use the candidate's pose, and target points use the pose stored in the
            // constraint.
            var movingPoints = GetAssemblyPreviewMatePoints(constraint.MovingLabels, origin, thickness, movingTransform);
            var targetPoints = GetAssemblyPreviewMatePoints(constraint.TargetLabels, origin, thickness, constraint.TargetTransform);
            if (movingPoints.Count == 0 || targetPoints.Count == 0)
            {
                yield break;
            }

            // Both sets are sorted along the same axis taken from the target points, so their
            // ranks are comparable.
            Vector3D axis = ComputePreviewPointSetAxis(targetPoints);
            var orderedMoving = movingPoints.OrderBy(point => DotPreview(point, axis)).ToList();
            var orderedTarget = targetPoints.OrderBy(point => DotPreview(point, axis)).ToList();
            // Unequal counts are paired only up to the shorter set; the extra points at the far
            // end of the longer list are ignored.
            int count = Math.Min(orderedMoving.Count, orderedTarget.Count);

            // Edges can face opposite ways along the axis. Forward pairs A–X, B–Y, while reverse
            // pairs B–X, A–Y; the order with the smaller sum of squared distances is kept, and
            // forward wins ties.
            double forwardError = 0;
            double reverseError = 0;
            for (int index = 0; index < count; index++)
            {
                forwardError += (orderedTarget[index] - orderedMoving[index]).LengthSquared;
                reverseError += (orderedTarget[index] - orderedMoving[count - 1 - index]).LengthSquared;
            }

            bool useReverse = reverseError < forwardError;
            for (int index = 0; index < count; index++)
            {
                Point3D moving = useReverse ? orderedMoving[count - 1 - index] : orderedMoving[index];
                yield return new AssemblyPreviewMatePointPair(moving, orderedTarget[index]);
            }
        }

        /// <summary>
        /// Returns the unit direction between the two moving points that are farthest apart, found
        /// by checking every pair (quadratic in the pair count). It falls back to the X axis when
        /// there are fewer than two pairs or the points coincide.
        /// </summary>
        private static Vector3D ComputeAssemblyPreviewDominantPairAxis(IReadOnlyList<AssemblyPreviewMatePointPair> pairs)
        {
            // Starting at -1 makes the first point pair always become the best, even at zero
            // distance.
            double bestLength = -1;
            Vector3D best = new Vector3D(1, 0, 0);
            for (int first = 0; first < pairs.Count; first++)
            {
                for (int second = first + 1; second < pairs.Count; second++)
                {
                    Vector3D delta = pairs[second].Moving - pairs[first].Moving;
                    double length = delta.LengthSquared;
                    if (length <= bestLength)
                    {
                        continue;
                    }

                    bestLength = length;
                    best = delta;
                }
            }

            // Coincident points give a zero or tiny vector that cannot be normalised into a
            // direction.
            if (best.Length <= 0.001)
            {
                return new Vector3D(1, 0, 0);
            }

            best.Normalize();
            return best;
        }

        /// <summary>
        /// Measures how far a change of pose tilts the panel plane, by comparing where each
        /// transform sends the local Z axis.
        /// </summary>
        private static double GetAssemblyPreviewNormalAngleDelta(Transform3D a, Transform3D b)
        {
            Vector3D normalA = a.Transform(new Vector3D(0, 0, 1));
            Vector3D normalB = b.Transform(new Vector3D(0, 0, 1));
            NormalizeOrDefault(ref normalA, new Vector3D(0, 0, 1));
            NormalizeOrDefault(ref normalB, new Vector3D(0, 0, 1));
            // Vector3D.AngleBetween returns degrees, so the weld limits of 6 and 9.5 are in
            // degrees.
            return Math.Abs(Vector3D.AngleBetween(normalA, normalB));
        }
    }
}
