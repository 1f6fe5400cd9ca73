/*
 * Adjusts the 3D poses of panels in an assembly preview by scoring candidate transforms against
 * edge constraints to already-mounted neighbours and accepting a candidate only when it beats the
 * current pose by a margin and stays within movement limits. Lower scores are better throughout.
 * The general refiner runs repeated passes over every mounted panel. The wall attacher reworks
 * only non-base, non-roof panels that share edges with the base. The roof mounter removes
 * roof-like panels and re-adds each one only once it has at least two wall constraints and a good
 * enough fit. All three edit the shared transforms dictionary in place, so panels later in a pass
 * see the poses chosen earlier in that pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Sums weighted penalties for one candidate pose of a panel, lower meaning a better fit.
        /// Each constraint adds edge-match, tangent-alignment and normal-perpendicularity terms.
        /// The transformed local Z axis serves as the panel normal. Global terms then add
        /// strict-number error, physical error, the worst centre distance, an orientation rule that
        /// differs for roofs and walls, and overlap with other mounted panels.
        /// </summary>
        private static double ScoreAssemblyPreviewUniversalConstraintPose(
            Transform3D transform,
            AssemblyPreviewPanel3D panel,
            IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
            IReadOnlyDictionary<WorkspaceItem, Transform3D> mountedTransforms,
            IReadOnlyList<AssemblyPreviewPanel3D> panels,
            IReadOnlySet<WorkspaceItem> mountedItems,
            Point origin,
            double thickness,
            bool treatAsRoof)
        {
            double score = 0;
            // Only the largest centre distance across constraints is kept, and it is squared
            // later, so one badly placed edge costs more than several slightly off ones.
            double worstCenterDistance = 0;

            foreach (AssemblyPreviewMountedConstraint constraint in constraints)
            {
                AssemblyPreviewEdgeScore edgeScore = ScoreAssemblyPreviewConstraint(
                    transform,
                    constraint.MovingLabels,
                    constraint.TargetLabels,
                    origin,
                    thickness,
                    constraint.TargetTransform);

                score += edgeScore.Score * 18;
                worstCenterDistance = Math.Max(worstCenterDistance, edgeScore.CenterDistance);

                Vector3D movingTangent = ComputePreviewLabelTangent(constraint.MovingLabels, origin, transform);
                Vector3D targetTangent = ComputePreviewLabelTangent(constraint.TargetLabels, origin, constraint.TargetTransform);
                Vector3D movingNormal = transform.Transform(new Vector3D(0.0, 0.0, 1.0));
                Vector3D targetNormal = constraint.TargetTransform.Transform(new Vector3D(0.0, 0.0, 1.0));
                NormalizeOrDefault(ref movingTangent, new Vector3D(1.0, 0.0, 0.0));
                NormalizeOrDefault(ref targetTangent, new Vector3D(1.0, 0.0, 0.0));
                NormalizeOrDefault(ref movingNormal, new Vector3D(0.0, 0.0, 1.0));
                NormalizeOrDefault(ref targetNormal, new Vector3D(0.0, 0.0, 1.0));

                // The absolute value makes parallel and antiparallel tangents equally good. A 60°
                // gap gives dot 0.5 and delta 0.5, which adds 26000.
                double tangentDelta = 1.0 - Math.Min(1.0, Math.Abs(Vector3D.DotProduct(movingTangent, targetTangent)));
                // Zero when the two normals are perpendicular, so the moving panel is pushed to
                // meet its target at a right angle. Roofs pay a quarter of the wall weight for
                // this, which lets them meet walls at other angles.
                double normalError = Math.Abs(Vector3D.DotProduct(movingNormal, targetNormal));
                score += tangentDelta * 52000.0;
                score += normalError * (treatAsRoof ? 9000.0 : 36000.0);
            }

            score += ScoreAssemblyPreviewStrictNumberError(transform, constraints, origin, thickness) * 22.0;
            score += ScoreAssemblyPreviewAllConstraintPhysicalError(transform, constraints, origin, thickness) * 60.0;
            // Worked example: a worst centre distance of 2 adds 2·2·12 = 48.
            score += worstCenterDistance * worstCenterDistance * 12.0;

            Vector3D normal = transform.Transform(new Vector3D(0.0, 0.0, 1.0));
            NormalizeOrDefault(ref normal, new Vector3D(0.0, 0.0, 1.0));
            if (treatAsRoof)
            {
                double normalZ = Math.Abs(normal.Z);
                // A roof normal must be tilted, neither nearly horizontal (|Z| < 0.10) nor nearly
                // vertical (|Z| > 0.97). Outside that band a flat 85000 is added regardless of how
                // far out it is.
                if (normalZ < 0.10 || normalZ > 0.97)
                {
                    score += 85000.0;
                }
            }
            else
            {
                // Walls want a horizontal normal along X or Y. Normal (1,0,0) adds nothing here. A
                // horizontal normal at 45° has max component ≈0.707 and adds about 0.293·26000 ≈
                // 7615.
                double horizontalOnly = Math.Max(Math.Abs(normal.X), Math.Abs(normal.Y));
                score += Math.Abs(normal.Z) * 90000.0;
                score += (1.0 - Math.Min(1.0, horizontalOnly)) * 26000.0;
            }

            score += ScoreAssemblyPreviewGrossOverlapPenalty(
                panel,
                transform,
                panels,
                mountedItems,
                mountedTransforms,
                origin,
                thickness) * 5.0;
            return score;
        }

        /// <summary>
        /// Runs improvement passes over all mounted panels. For each panel it scores the current
        /// pose and every generated candidate, plus a rigidly refined copy of each candidate, and
        /// keeps the lowest score. The change is accepted only if it improves by a margin and moves
        /// the centre and normal less than fixed limits. It stops early after a pass in which
        /// nothing moved.
        /// </summary>
        private static void RefineAssemblyPreviewUniversalConstraintTransforms(
            Dictionary<WorkspaceItem, Transform3D> transforms,
            IReadOnlyList<AssemblyPreviewPanel3D> panels,
            IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
            IReadOnlyDictionary<WorkspaceItem, AssemblyPreviewPanel3D> panelByItem,
            WorkspaceItem baseItem,
            Point origin,
            double thickness,
            bool layoutHasGables)
        {
            // At least 4 passes; with 3 panels the limit is 6.
            int maxPasses = Math.Max(4, panels.Count * 2);
            for (int pass = 0; pass < maxPasses; pass++)
            {
                bool movedAny = false;
                // The base panel goes first. When the layout has gables, roof-like panels come
                // next, ahead of the other panels.
                foreach (AssemblyPreviewPanel3D panel in panels
                             .Where(panel => transforms.ContainsKey(panel.Item))
                             .OrderBy(panel => panel.Item == baseItem ? 0 : 1)
                             .ThenByDescending(panel => layoutHasGables && LooksLikeAssemblyPreviewRoofPanel(panel) ? 1 : 0))
                {
                    if (!transforms.TryGetValue(panel.Item, out Transform3D? currentMounted))
                    {
                        continue;
                    }

                    // Keeps constraints whose target already has a transform, takes only the first
                    // constraint for each pair number, and orders them by pair number so scoring
                    // sees a stable sequence.
                    List<AssemblyPreviewMountedConstraint> constraints = BuildAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)
                        .Where(constraint => transforms.ContainsKey(constraint.TargetItem))
                        .GroupBy(constraint => constraint.Edge.PairNumber)
                        .Select(group => group.First())
                        .OrderBy(constraint => constraint.Edge.PairNumber)
                        .ToList();
                    // A panel with no mounted neighbour keeps its pose.
                    if (constraints.Count == 0)
                    {
                        continue;
                    }

                    bool treatAsRoof = layoutHasGables && LooksLikeAssemblyPreviewRoofPanel(panel);
                    // Rebuilt for each panel so the overlap term includes poses accepted earlier
                    // in this pass.
                    HashSet<WorkspaceItem> mountedItems = new(transforms.Keys);
                    double currentScore = ScoreAssemblyPreviewUniversalConstraintPose(
                        currentMounted,
                        panel,
                        constraints,
                        transforms,
                        panels,
                        mountedItems,
                        origin,
                        thickness,
                        treatAsRoof);
                    // The current pose starts as best, so a candidate must score strictly lower to
                    // replace it; ties keep the earlier pose.
                    Transform3D best = currentMounted;
                    double bestScore = currentScore;

                    foreach (Transform3D candidate in GenerateAssemblyPreviewUniversalConstraintCandidates(
                                 panel,
                                 constraints,
                                 origin,
                                 thickness,
                                 treatAsRoof))
                    {
                        Transform3D rigidFit = RefineAssemblyPreviewCandidateToMountedConstraints(
                            candidate,
                            constraints,
                            origin,
                            thickness);
                        // Both the raw candidate and its refined fit compete, because refinement
                        // can make the score worse as well as better.
                        foreach (Transform3D candidateToScore in new[] { candidate, rigidFit })
                        {
                            double score = ScoreAssemblyPreviewUniversalConstraintPose(
                                candidateToScore,
                                panel,
                                constraints,
                                transforms,
                                panels,
                                mountedItems,
                                origin,
                                thickness,
                                treatAsRoof);
                            if (score < bestScore)
                            {
                                bestScore = score;
                                best = candidateToScore;
                            }
                        }
                    }

                    // Reference equality is enough here because best only changes when some
                    // candidate strictly won.
                    if (!ReferenceEquals(best, currentMounted))
                    {
                        double centerMove = GetAssemblyPreviewPanelCenterMove(panel, currentMounted, best, origin, thickness);
                        double normalMove = GetAssemblyPreviewNormalAngleDelta(currentMounted, best);
                        // Roofs may move further. With thickness 3 the walls allow max(32, 30) =
                        // 32 and roofs allow max(40, 36) = 40. With thickness 5 they allow 50 and
                        // 60.
                        double maxCenterMove = treatAsRoof
                            ? Math.Max(40, thickness * 12)
                            : Math.Max(32, thickness * 10);
                        // Limits are in whatever unit GetAssemblyPreviewNormalAngleDelta returns.
                        double maxNormalMove = treatAsRoof ? 55.0 : 38.0;
                        // The improvement must exceed the larger of 0.02 and 1.5% of the current
                        // score. A current score of 10000 needs a best below 9850, which stops
                        // endless tiny moves between passes.
                        if (bestScore + Math.Max(0.02, currentScore * 0.015) < currentScore &&
                            centerMove <= maxCenterMove &&
                            normalMove <= maxNormalMove)
                        {
                            transforms[panel.Item] = best;
                            movedAny = true;
                        }
                    }
                }

                // A pass with no accepted move ends refinement, because the next pass would see
                // the same state.
                if (!movedAny)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Counts distinct positive pair numbers; zero and negative numbers are ignored and repeats
        /// count once. Pair numbers {0, 3, 3, 5} reduce to {3, 5}, so the result is true.
        /// </summary>
        private static bool HasAssemblyPreviewStrictNumberLock(IReadOnlyList<AssemblyPreviewMountedConstraint> constraints)
        {
            return constraints
                .Select(constraint => constraint.Edge.PairNumber)
                .Where(number => number > 0)
                .Distinct()
                .Count() >= 2;
        }

        /// <summary>
        /// Re-seats mounted walls, most-constrained first, against their edges shared with the base
        /// panel. It tries attach candidates for each base constraint and rigidly refines each
        /// against all base constraints. Candidates that move too far or worsen strict-number error
        /// are dropped. A winner is accepted only if base error or squareness clearly improves
        /// without making the other errors much worse.
        /// </summary>
        private static void AttachAssemblyPreviewWallsRigidlyToBaseEdges(
            Dictionary<WorkspaceItem, Transform3D> transforms,
            IReadOnlyList<AssemblyPreviewPanel3D> panels,
            IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
            WorkspaceItem baseItem,
            Point origin,
            double thickness)
        {
            // Fewer than two mounted panels, or no edges, leaves nothing to attach to.
            if (transforms.Count < 2 || edges.Count == 0)
            {
                return;
            }

            // ToDictionary throws if two panels share an Item, so each panel needs a distinct
            // item.
            Dictionary<WorkspaceItem, AssemblyPreviewPanel3D> panelByItem = panels.ToDictionary(panel => panel.Item, panel => panel);
            // At most three passes, ending early when a pass moves nothing.
            for (int pass = 0; pass < 3; pass++)
            {
                bool movedAny = false;
                // The base and roof-like panels are never moved here. Panels with more mounted
                // constraints are handled first so they anchor the rest.
                foreach (AssemblyPreviewPanel3D panel in panels
                             .Where(panel => transforms.ContainsKey(panel.Item) &&
                                             panel.Item != baseItem &&
                                             !LooksLikeAssemblyPreviewRoofPanel(panel))
                             .OrderByDescending(panel => CountAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)))
                {
                    if (!transforms.TryGetValue(panel.Item, out Transform3D? currentMounted))
                    {
                        continue;
                    }

                    List<AssemblyPreviewMountedConstraint> constraints = BuildAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)
                        .Where(constraint => transforms.ContainsKey(constraint.TargetItem))
                        .GroupBy(constraint => constraint.Edge.PairNumber)
                        .Select(group => group.First())
                        .OrderBy(constraint => constraint.Edge.PairNumber)
                        .ToList();
                    List<AssemblyPreviewMountedConstraint> baseConstraints = constraints
                        .Where(constraint => constraint.TargetItem == baseItem)
                        .ToList();
                    // Walls with no edge on the base are left for other steps.
                    if (baseConstraints.Count == 0)
                    {
                        continue;
                    }

                    double currentError = ScoreAssemblyPreviewAllConstraintPhysicalError(currentMounted, baseConstraints, origin, thickness);
                    double currentAllError = ScoreAssemblyPreviewAllConstraintPhysicalError(currentMounted, constraints, origin, thickness);
                    double currentNumberError = ScoreAssemblyPreviewStrictNumberError(currentMounted, constraints, origin, thickness);
                    double currentSquareness = ScoreAssemblyPreviewWallSquareness(currentMounted);
                    Transform3D best = currentMounted;
                    // Base error carries the highest weight (18), then strict-number error (4) and
                    // all-constraint error (3). The current pose has no movement penalty, so
                    // candidates start at a slight disadvantage.
                    double bestScore = currentError * 18.0 + currentAllError * 3.0 + currentNumberError * 4.0 + currentSquareness;
                    double bestBaseError = currentError;
                    double bestAllError = currentAllError;
                    double bestNumberError = currentNumberError;

                    foreach (AssemblyPreviewMountedConstraint constraint in baseConstraints)
                    {
                        foreach (Transform3D candidate in CreateAssemblyPreviewAttachToTransformedTargetCandidates(
                                     panel,
                                     constraint.MovingLabels,
                                     constraint.TargetLabels,
                                     origin,
                                     thickness,
                                     constraint.TargetTransform))
                        {
                            // Refined against base constraints only, so the fit favours the base
                            // edges even when other neighbours disagree.
                            Transform3D rigidCandidate = RefineAssemblyPreviewCandidateToMountedConstraints(
                                candidate,
                                baseConstraints,
                                origin,
                                thickness);
                            double candidateCenterMove = GetAssemblyPreviewPanelCenterMove(panel, currentMounted, rigidCandidate, origin, thickness);
                            double candidateNormalMove = GetAssemblyPreviewNormalAngleDelta(currentMounted, rigidCandidate);
                            // Hard movement cap. With thickness 2 the centre may move up to
                            // max(36, 22) = 36. Any normal change above 42 is rejected.
                            if (candidateCenterMove > Math.Max(36.0, thickness * 11.0) ||
                                candidateNormalMove > 42.0)
                            {
                                continue;
                            }

                            double candidateBaseError = ScoreAssemblyPreviewAllConstraintPhysicalError(rigidCandidate, baseConstraints, origin, thickness);
                            double candidateAllError = ScoreAssemblyPreviewAllConstraintPhysicalError(rigidCandidate, constraints, origin, thickness);
                            double candidateNumberError = ScoreAssemblyPreviewStrictNumberError(rigidCandidate, constraints, origin, thickness);
                            // Strict-number error may rise by at most max(0.75, 0.18·t²).
                            // Thickness 3 gives 1.62; thickness 1 gives 0.75.
                            if (candidateNumberError > currentNumberError + Math.Max(0.75, thickness * thickness * 0.18))
                            {
                                continue;
                            }

                            double candidateSquareness = ScoreAssemblyPreviewWallSquareness(rigidCandidate);
                            // A quadratic penalty that prefers small moves. A centre move of 10
                            // costs 2, and a normal change of 4 costs 20.
                            double candidateMovePenalty = candidateCenterMove * candidateCenterMove * 0.02 +
                                                          candidateNormalMove * candidateNormalMove * 1.25;
                            double candidateScore = candidateBaseError * 18.0 +
                                                    candidateAllError * 3.0 +
                                                    candidateNumberError * 4.0 +
                                                    candidateSquareness +
                                                    candidateMovePenalty;
                            if (candidateScore < bestScore)
                            {
                                best = rigidCandidate;
                                bestScore = candidateScore;
                                bestBaseError = candidateBaseError;
                                bestAllError = candidateAllError;
                                bestNumberError = candidateNumberError;
                            }
                        }
                    }

                    if (!ReferenceEquals(best, currentMounted))
                    {
                        // Accepts when base error drops by more than max(0.05, 8%) or squareness
                        // improves by more than 10. All-constraint error may not rise past
                        // max(1.5, 12%) above its current value, and number error must stay within
                        // the same tolerance used in the candidate filter.
                        bool meaningfullyBetter = bestBaseError + Math.Max(0.05, currentError * 0.08) < currentError;
                        bool allConstraintsBetter = bestAllError <= currentAllError + Math.Max(1.5, currentAllError * 0.12);
                        bool numberConstraintsBetter = bestNumberError <= currentNumberError + Math.Max(0.75, thickness * thickness * 0.18);
                        bool keepsSquare = ScoreAssemblyPreviewWallSquareness(best) + 10.0 < currentSquareness;
                        if ((meaningfullyBetter || keepsSquare) &&
                            allConstraintsBetter &&
                            numberConstraintsBetter)
                        {
                            transforms[panel.Item] = best;
                            movedAny = true;
                        }
                    }
                }

                if (!movedAny)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Penalises a pose that is not an upright wall. The normal should be horizontal and along
        /// X or Y, and either the transformed local X or local Y axis should point straight up. An
        /// upright, axis-aligned wall scores 0. A normal with |Z| = 0.1 adds at least 7000.
        /// </summary>
        private static double ScoreAssemblyPreviewWallSquareness(Transform3D transform)
        {
            Vector3D normal = transform.Transform(new Vector3D(0.0, 0.0, 1.0));
            NormalizeOrDefault(ref normal, new Vector3D(1.0, 0.0, 0.0));
            Vector3D thicknessAxis = transform.Transform(new Vector3D(1.0, 0.0, 0.0));
            Vector3D rise = transform.Transform(new Vector3D(0.0, 1.0, 0.0));
            NormalizeOrDefault(ref thicknessAxis, new Vector3D(1.0, 0.0, 0.0));
            NormalizeOrDefault(ref rise, new Vector3D(0.0, 1.0, 0.0));

            double verticalNormalPenalty = Math.Abs(normal.Z) * 70000.0;
            double horizontalOnly = Math.Max(Math.Abs(normal.X), Math.Abs(normal.Y));
            double horizontalNormalPenalty = (1.0 - Math.Min(1.0, horizontalOnly)) * 22000.0;
            // Whichever of the two in-plane axes is closer to vertical counts, so a wall rotated
            // 90° in its own plane is not penalised.
            double verticalAxis = Math.Max(Math.Abs(thicknessAxis.Z), Math.Abs(rise.Z));
            double skewPenalty = (1.0 - Math.Min(1.0, verticalAxis)) * 18000.0;
            return verticalNormalPenalty + horizontalNormalPenalty + skewPenalty;
        }

        /// <summary>
        /// Remounts roof-like panels, lowest Bounds.Top first, against wall edges only. It scores
        /// slot-locked candidates and their rigid refinements, and accepts the best only if its
        /// score is below a thickness-based threshold. A roof panel that never qualifies stays
        /// absent from transforms.
        /// </summary>
        private static void MountAssemblyPreviewRoofPanelsWithPhysicalSlots(
            Dictionary<WorkspaceItem, Transform3D> transforms,
            IReadOnlyList<AssemblyPreviewPanel3D> panels,
            IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
            WorkspaceItem baseItem,
            Point origin,
            double thickness)
        {
            if (edges.Count == 0 || panels.Count == 0)
            {
                return;
            }

            Dictionary<WorkspaceItem, AssemblyPreviewPanel3D> panelByItem = panels.ToDictionary(panel => panel.Item, panel => panel);
            // The base is excluded even if it looks like a roof, so it keeps its transform.
            List<AssemblyPreviewPanel3D> roofPanels = panels
                .Where(panel => panel.Item != baseItem && LooksLikeAssemblyPreviewRoofPanel(panel))
                .OrderBy(panel => panel.Bounds.Top)
                .ToList();
            // All roof transforms are removed first, so roof poses are rebuilt from wall
            // constraints and not from earlier roof poses.
            foreach (AssemblyPreviewPanel3D panel in roofPanels)
            {
                transforms.Remove(panel.Item);
            }

            // At least 2 passes, or twice the roof count. A roof whose wall neighbours only become
            // usable later can then be mounted in a later pass.
            for (int pass = 0; pass < Math.Max(2, roofPanels.Count * 2); pass++)
            {
                bool movedAny = false;
                foreach (AssemblyPreviewPanel3D panel in roofPanels)
                {
                    // Roofs already mounted in an earlier pass are not revisited.
                    if (transforms.ContainsKey(panel.Item))
                    {
                        continue;
                    }

                    // Constraints whose target is a roof-like panel are discarded, so roofs are
                    // placed only against walls.
                    List<AssemblyPreviewMountedConstraint> wallConstraints = BuildAssemblyPreviewMountedConstraints(panel, edges, transforms, panelByItem)
                        .Where(constraint => !LooksLikeAssemblyPreviewRoofPanel(panelByItem[constraint.TargetItem]))
                        .GroupBy(constraint => constraint.Edge.PairNumber)
                        .Select(group => group.First())
                        .OrderBy(constraint => constraint.Edge.PairNumber)
                        .ToList();
                    // A roof needs edges on at least two distinct wall pairs before it is placed.
                    if (wallConstraints.Count < 2)
                    {
                        continue;
                    }

                    Transform3D? bestCandidate = null;
                    // Starting at infinity lets the first scored candidate become best; the
                    // threshold below still decides acceptance.
                    double bestScore = double.PositiveInfinity;
                    foreach (Transform3D provisionalCandidate in CreateAssemblyPreviewRoofSlotLockedCandidates(panel, wallConstraints, origin, thickness))
                    {
                        Transform3D rigidCandidate = RefineAssemblyPreviewCandidateToMountedConstraints(
                            provisionalCandidate,
                            wallConstraints,
                            origin,
                            thickness);
                        foreach (Transform3D candidate in new[] { provisionalCandidate, rigidCandidate })
                        {
                            double candidateScore = ScoreAssemblyPreviewRoofPhysicalCandidate(
                                candidate,
                                panel,
                                wallConstraints,
                                origin,
                                thickness);
                            if (candidateScore < bestScore)
                            {
                                bestScore = candidateScore;
                                bestCandidate = candidate;
                            }
                        }
                    }

                    // The acceptance threshold grows with the square of
                    // max(2.5, 1.15·thickness).
                    double acceptScore = Math.Pow(Math.Max(2.5, thickness * 1.15), 2.0) * 28.0;
                    // Worked threshold: thickness 2 gives max(2.5, 2.3) = 2.5, so the limit is
                    // 6.25·28 = 175. Thickness 4 gives 4.6² · 28 ≈ 592.5.
                    if (bestCandidate != null && bestScore <= acceptScore)
                    {
                        transforms[panel.Item] = bestCandidate;
                        movedAny = true;
                    }
                }

                // A pass with no new roof mounted ends the loop, because the next pass would see
                // the same mounted set.
                if (!movedAny)
                {
                    break;
                }
            }
        }
    }
}
