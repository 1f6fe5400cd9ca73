/*
 * Computes 3D poses for flat panels in an assembly preview by moving each panel so that its
 * labelled joint edges meet the matching edges of panels that already have a pose. The rigid
 * helpers handle a base wall or a gable roof. Each builds four candidate frame mappings and keeps
 * the one with the lowest weighted penalty score. The universal path seeds the base panel with the
 * identity transform, then mounts one unplaced panel per round, choosing among constraint-derived
 * candidates. It ends with a refinement pass. Poses accumulate in one dictionary, so each later
 * panel's constraints resolve against poses chosen earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Point = System.Windows.Point;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Turns the wall's semantic side into a sort key: side 1 sorts first (0), side 2 last (2),
        /// and every other value, including an unknown side, sorts between them (1).
        /// </summary>
        private static int GetAssemblyPreviewGableSemanticOrder(AssemblyPreviewPanel3D panel)
        {
            return GetAssemblyPreviewWallSemanticSide(panel) switch
            {
                1 => 0,
                2 => 2,
                _ => 1
            };
        }



        /// <summary>
        /// Takes the largest pairwise 2D distance between label positions, comparing every pair.
        /// For example, positions (0,0), (3,4) and (1,0) give 5.
        /// </summary>
        private static double GetAssemblyPreviewLabelSpan(IReadOnlyList<AssemblyPreviewPairLabel3D> labels)
        {
            double best = 0;
            for (int i = 0; i < labels.Count; i++)
            {
                for (int j = i + 1; j < labels.Count; j++)
                {
                    best = Math.Max(best, Distance2D(labels[i].Position, labels[j].Position));
                }
            }

            // With fewer than two labels, or with all positions within 0.001 of each other, the
            // span falls back to the summed Start-to-End length of the labels. An empty list gives
            // 0.
            return best > 0.001
                ? best
                : labels.Sum(label => Distance2D(label.Start, label.End));
        }

        /// <summary>
        /// Builds a grouping key from the label centroid, span and count, so groups with the same
        /// rounded geometry share a key. For example, positions (1,2) and (3,2) give centre
        /// 2.00:2.00, span 2.00 and count 2.
        /// </summary>
        private static string MakeAssemblyPreviewLabelGroupGeometryKey(IReadOnlyList<AssemblyPreviewPairLabel3D> labels)
        {
            // Returning early keeps Average from being called on an empty list, which would throw.
            if (labels.Count == 0)
            {
                return "empty";
            }

            double centerX = labels.Average(label => label.Position.X);
            double centerY = labels.Average(label => label.Position.Y);
            double span = GetAssemblyPreviewLabelSpan(labels);
            return
                $"{Math.Round(centerX, 2):0.00}:" +
                $"{Math.Round(centerY, 2):0.00}:" +
                $"{Math.Round(span, 2):0.00}:" +
                $"{labels.Count}";
        }

        /// <summary>
        /// Poses a wall that stands on the base. It pairs the average of the wall's own labels with
        /// the average of the base's labels, then tries four sign combinations of the edge tangent
        /// and an outward direction. It returns the candidate that
        /// ScoreAssemblyPreviewRigidBaseWallTransform rates lowest.
        /// </summary>
        private static Transform3D CreateAssemblyPreviewRigidBaseWallTransform(
            AssemblyPreviewPanel3D wallPanel,
            AssemblyPreviewPanel3D basePanel,
            AssemblyPreviewMountedConstraint baseConstraint,
            Point origin,
            double thickness)
        {
            // Both anchors are sampled on the same joint plane height, so the frame mapping moves
            // the wall's joint line onto the base's joint line rather than onto its faces.
            double sourceZ = AssemblyPreviewJointPlaneZ(thickness);
            Point3D sourceAnchor = AverageRawPreviewPoint(baseConstraint.MovingLabels, origin, sourceZ);
            // The target labels are in the base panel's flat layout, so they pass through the
            // base's current transform to reach world space.
            Point3D targetAnchor = baseConstraint.TargetTransform.Transform(
                AverageRawPreviewPoint(baseConstraint.TargetLabels, origin, sourceZ));
            Vector3D sourceTangent = ComputePreviewLabelTangent(
                baseConstraint.MovingLabels,
                origin,
                Transform3D.Identity);
            Vector3D targetTangent = ComputePreviewLabelTangent(
                baseConstraint.TargetLabels,
                origin,
                baseConstraint.TargetTransform);
            // Flattening both tangents keeps the wall's bottom edge horizontal. If a tangent
            // collapses to zero, it falls back to the X axis.
            sourceTangent.Z = 0;
            targetTangent.Z = 0;
            NormalizeOrDefault(ref sourceTangent, new Vector3D(1, 0, 0));
            NormalizeOrDefault(ref targetTangent, new Vector3D(1, 0, 0));

            // The base centre is taken at z 0 and is only used to tell which side of the base edge
            // points away from the base.
            Point3D basePanelCenter = ToPreviewPoint3D(
                new Point(
                    basePanel.Bounds.Left + basePanel.Bounds.Width / 2.0,
                    basePanel.Bounds.Top + basePanel.Bounds.Height / 2.0),
                origin,
                0);
            // Outward runs in the XY plane from the base centre toward the joint. The wall's other
            // frame axis is aimed along it, so the wall faces away from the base.
            Vector3D outward = targetAnchor - basePanelCenter;
            outward.Z = 0;
            // If the joint sits on the base centre, outward becomes the target tangent crossed
            // with +Z, which is perpendicular to the edge within the horizontal plane.
            if (outward.Length <= 0.001)
            {
                outward = Vector3D.CrossProduct(targetTangent, new Vector3D(0, 0, 1));
            }

            NormalizeOrDefault(ref outward, new Vector3D(1, 0, 0));

            Transform3D? best = null;
            double bestScore = double.PositiveInfinity;
            // Each of the four candidates maps the wall's local tangent and its +Z normal onto a
            // flipped or unflipped base tangent and outward vector. Together they cover both edge
            // directions and both facing directions.
            foreach (double tangentSign in new[] { 1.0, -1.0 })
            {
                foreach (double outwardSign in new[] { 1.0, -1.0 })
                {
                    Vector3D desiredTangent = targetTangent * tangentSign;
                    Vector3D desiredOutward = outward * outwardSign;
                    Transform3D candidate = CreatePreviewFrameMappingTransform(
                        sourceAnchor,
                        sourceTangent,
                        new Vector3D(0, 0, 1),
                        targetAnchor,
                        desiredTangent,
                        desiredOutward);
                    double score = ScoreAssemblyPreviewRigidBaseWallTransform(
                        wallPanel,
                        candidate,
                        baseConstraint,
                        outward,
                        origin,
                        thickness);
                    // Strict comparison keeps the earliest candidate on ties, so the (+1, +1)
                    // combination wins equal scores.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Rates a wall pose, where lower is better. The constraint mismatch is weighted by 1000,
        /// and much larger weights penalise a tilted wall, a centre or vertices below the base
        /// plane, a top edge lower than 0.45 of the thickness, and a normal facing inward.
        /// </summary>
        private static double ScoreAssemblyPreviewRigidBaseWallTransform(
            AssemblyPreviewPanel3D wallPanel,
            Transform3D transform,
            AssemblyPreviewMountedConstraint baseConstraint,
            Vector3D outward,
            Point origin,
            double thickness)
        {
            AssemblyPreviewEdgeScore edgeScore = ScoreAssemblyPreviewConstraint(
                transform,
                baseConstraint.MovingLabels,
                baseConstraint.TargetLabels,
                origin,
                thickness,
                baseConstraint.TargetTransform);
            Point wallCenter = new(
                wallPanel.Bounds.Left + wallPanel.Bounds.Width / 2.0,
                wallPanel.Bounds.Top + wallPanel.Bounds.Height / 2.0);
            // The wall centre and its normal are transformed so that height and facing can be
            // judged in world space. A zero normal falls back to the outward direction.
            Point3D wallCenter3D = transform.Transform(ToPreviewPoint3D(wallCenter, origin, 0));
            Vector3D wallNormal = transform.Transform(new Vector3D(0, 0, 1));
            NormalizeOrDefault(ref wallNormal, outward);

            double minZ = double.PositiveInfinity;
            double maxZ = double.NegativeInfinity;
            int belowBaseCount = 0;
            foreach (Point point in wallPanel.Outline)
            {
                Point3D transformed = transform.Transform(ToPreviewPoint3D(point, origin, 0));
                minZ = Math.Min(minZ, transformed.Z);
                maxZ = Math.Max(maxZ, transformed.Z);
                // Counts outline vertices below -max(0.4, 0.3 × thickness). For thickness 2 the
                // threshold is -0.6, so a vertex at z -1 adds 90000 to the score.
                if (transformed.Z < -Math.Max(0.4, thickness * 0.3))
                {
                    belowBaseCount++;
                }
            }

            double score = edgeScore.Score * 1000.0;
            // Any vertical component in the wall normal means the wall leans off vertical. That
            // term, at 250000 per unit, dominates the edge mismatch.
            score += Math.Abs(wallNormal.Z) * 250000.0;
            score += Math.Max(0, -wallCenter3D.Z) * 180000.0;
            score += Math.Max(0, thickness * 0.45 - maxZ) * 120000.0;
            score += belowBaseCount * 90000.0;
            // Only a normal pointing against outward is penalised, and only lightly, so it decides
            // between otherwise similar poses.
            score += Math.Max(0, -Vector3D.DotProduct(wallNormal, outward)) * 2500.0;
            // Vertices deeper than -max(1.25 × thickness, 1) add a quadratic penalty. For
            // thickness 2 the limit is -2.5, so a minZ of -3.5 adds 1 × 1 × 50000.
            double hardZMin = -Math.Max(thickness * 1.25, 1.0);
            if (minZ < hardZMin)
            {
                double violation = hardZMin - minZ;
                score += violation * violation * 50000.0;
            }

            return score;
        }

        /// <summary>
        /// Poses a sloped roof panel from at least two constraints. The two target anchors farthest
        /// apart define a ridge or eave line, and the panel is mapped so that its own line between
        /// the matching source anchors lies on it. The four sign choices of baseline and slope are
        /// scored, and the best is kept.
        /// </summary>
        private static Transform3D? CreateAssemblyPreviewRigidGableRoofTransform(
            AssemblyPreviewPanel3D roofPanel,
            IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
            Point origin,
            double thickness,
            double baseCenterX,
            int expectedSide)
        {
            double sourceZ = AssemblyPreviewJointPlaneZ(thickness);
            List<(AssemblyPreviewMountedConstraint Constraint, Point3D Source, Point3D Target)> anchors =
                constraints
                    .Select(constraint => (
                        Constraint: constraint,
                        Source: AverageRawPreviewPoint(constraint.MovingLabels, origin, sourceZ),
                        Target: constraint.TargetTransform.Transform(
                            AverageRawPreviewPoint(constraint.TargetLabels, origin, sourceZ))))
                    .ToList();
            // A single anchor cannot fix a line direction, so callers get null and must place the
            // roof another way.
            if (anchors.Count < 2)
            {
                return null;
            }

            (int sourceIndex, int targetIndex) = FindAssemblyPreviewFarthestAnchorPair(
                anchors.Select(anchor => anchor.Target).ToList());
            // Both indices are -1 when every target anchor coincides, because a zero distance
            // never beats the initial best.
            if (sourceIndex < 0 || targetIndex < 0)
            {
                return null;
            }

            Point3D sourceStart = anchors[sourceIndex].Source;
            Point3D sourceEnd = anchors[targetIndex].Source;
            Point3D targetStart = anchors[sourceIndex].Target;
            Point3D targetEnd = anchors[targetIndex].Target;
            // Source and target anchors are the midpoints of the chosen pair, so the roof is
            // centred on the line instead of pinned at one end.
            Point3D sourceAnchor = new(
                (sourceStart.X + sourceEnd.X) / 2.0,
                (sourceStart.Y + sourceEnd.Y) / 2.0,
                (sourceStart.Z + sourceEnd.Z) / 2.0);
            Point3D targetAnchor = new(
                (targetStart.X + targetEnd.X) / 2.0,
                (targetStart.Y + targetEnd.Y) / 2.0,
                (targetStart.Z + targetEnd.Z) / 2.0);
            // Both baselines fall back to +Y when their two anchors coincide.
            Vector3D sourceBaseLine = sourceEnd - sourceStart;
            Vector3D targetBaseLine = targetEnd - targetStart;
            NormalizeOrDefault(ref sourceBaseLine, new Vector3D(0, 1, 0));
            NormalizeOrDefault(ref targetBaseLine, new Vector3D(0, 1, 0));

            // The slope direction starts from the first anchor's target-edge tangent in world
            // space. Subtracting its component along the baseline leaves only the part
            // perpendicular to the line.
            Vector3D projectedTangent = ComputePreviewLabelTangent(
                anchors[sourceIndex].Constraint.TargetLabels,
                origin,
                anchors[sourceIndex].Constraint.TargetTransform);
            projectedTangent -= Vector3D.DotProduct(projectedTangent, targetBaseLine) * targetBaseLine;
            // If that tangent runs along the baseline, the target panel's transformed normal
            // crossed with the baseline supplies a perpendicular instead.
            if (projectedTangent.Length <= 0.001)
            {
                projectedTangent = Vector3D.CrossProduct(
                    anchors[sourceIndex].Constraint.TargetTransform.Transform(new Vector3D(0, 0, 1)),
                    targetBaseLine);
            }

            // The last fallback leans toward the expected side, for example (-1, 0, 1) for side
            // -1. Side 0 uses +X.
            NormalizeOrDefault(ref projectedTangent, new Vector3D(expectedSide == 0 ? 1 : expectedSide, 0, 1));

            Transform3D? best = null;
            double bestScore = double.PositiveInfinity;
            // Flipping the baseline reverses the roof along the line, and flipping V mirrors the
            // slope. The normal U × V is derived after V is made perpendicular to U, so every
            // candidate frame is orthogonal.
            foreach (double yawSign in new[] { 1.0, -1.0 })
            {
                foreach (double baseLineSign in new[] { 1.0, -1.0 })
                {
                    Vector3D desiredU = targetBaseLine * baseLineSign;
                    Vector3D desiredV = projectedTangent * yawSign;
                    desiredV -= Vector3D.DotProduct(desiredV, desiredU) * desiredU;
                    NormalizeOrDefault(ref desiredV, projectedTangent);
                    Vector3D desiredNormal = Vector3D.CrossProduct(desiredU, desiredV);
                    NormalizeOrDefault(ref desiredNormal, new Vector3D(0, 0, 1));

                    Transform3D candidate = CreatePreviewFrameMappingTransform(
                        sourceAnchor,
                        sourceBaseLine,
                        new Vector3D(0, 0, 1),
                        targetAnchor,
                        desiredU,
                        desiredNormal);
                    double score = ScoreAssemblyPreviewRigidGableRoofTransform(
                        roofPanel,
                        candidate,
                        constraints,
                        origin,
                        thickness,
                        baseCenterX,
                        expectedSide);
                    // Strict comparison keeps the first candidate on ties. If no score is finite,
                    // the result stays null.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Rates a roof pose, where lower is better. It sums every constraint's mismatch weighted
        /// by 1400, then adds penalties for a roof that is almost vertical or almost flat, a centre
        /// below one thickness, a centre on the wrong side of the base, and vertices far below z 0.
        /// </summary>
        private static double ScoreAssemblyPreviewRigidGableRoofTransform(
            AssemblyPreviewPanel3D roofPanel,
            Transform3D transform,
            IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
            Point origin,
            double thickness,
            double baseCenterX,
            int expectedSide)
        {
            double score = 0;
            foreach (AssemblyPreviewMountedConstraint constraint in constraints)
            {
                AssemblyPreviewEdgeScore edgeScore = ScoreAssemblyPreviewConstraint(
                    transform,
                    constraint.MovingLabels,
                    constraint.TargetLabels,
                    origin,
                    thickness,
                    constraint.TargetTransform);
                score += edgeScore.Score * 1400.0;
            }

            Point roofCenter = new(
                roofPanel.Bounds.Left + roofPanel.Bounds.Width / 2.0,
                roofPanel.Bounds.Top + roofPanel.Bounds.Height / 2.0);
            Point3D roofCenter3D = transform.Transform(ToPreviewPoint3D(roofCenter, origin, 0));
            Vector3D roofNormal = transform.Transform(new Vector3D(0, 0, 1));
            NormalizeOrDefault(ref roofNormal, new Vector3D(0, 0, 1));

            // Outside 0.08 ≤ |normal.Z| ≤ 0.97 the panel is close to a wall or close to flat, and
            // a fixed 180000 is added.
            double verticalness = Math.Abs(roofNormal.Z);
            if (verticalness < 0.08 || verticalness > 0.97)
            {
                score += 180000.0;
            }

            score += Math.Max(0, thickness - roofCenter3D.Z) * 120000.0;
            // Side 0 means no preference, so the side test is skipped.
            if (expectedSide != 0)
            {
                // A negative value means the centre lies on the opposite side of baseCenterX. For
                // example, side -1 with centre X 12 and base X 10 gives -2, adding 4 × 180000 +
                // 250000 = 970000.
                double sideDistance = (roofCenter3D.X - baseCenterX) * expectedSide;
                if (sideDistance < 0)
                {
                    score += sideDistance * sideDistance * 180000.0 + 250000.0;
                }
            }

            double minZ = double.PositiveInfinity;
            foreach (Point outlinePoint in roofPanel.Outline)
            {
                Point3D transformed = transform.Transform(ToPreviewPoint3D(outlinePoint, origin, 0));
                minZ = Math.Min(minZ, transformed.Z);
            }

            // The floor is -max(1, thickness), so a thin panel may still dip up to one unit below
            // z 0 without penalty.
            if (minZ < -Math.Max(1.0, thickness))
            {
                double violation = -Math.Max(1.0, thickness) - minZ;
                score += violation * violation * 90000.0;
            }

            return score;
        }

        /// <summary>
        /// Returns the indices of the two points with the largest squared separation, checking
        /// every pair. Ties keep the first pair found. With fewer than two points, or all points
        /// equal, the result is (-1, -1).
        /// </summary>
        private static (int First, int Second) FindAssemblyPreviewFarthestAnchorPair(IReadOnlyList<Point3D> points)
        {
            int first = -1;
            int second = -1;
            double best = 0;
            for (int i = 0; i < points.Count; i++)
            {
                for (int j = i + 1; j < points.Count; j++)
                {
                    double distanceSquared = (points[j] - points[i]).LengthSquared;
                    if (distanceSquared > best)
                    {
                        best = distanceSquared;
                        first = i;
                        second = j;
                    }
                }
            }

            return (first, second);
        }

        /// <summary>
        /// Picks the side a roof panel should fall on from its name: -1 for left and 1 for right.
        /// The left words are checked first, so a name that matches both gets -1.
        /// </summary>
        private static int GetAssemblyPreviewRoofExpectedSide(
            AssemblyPreviewPanel3D panel,
            int index,
            int count)
        {
            string name = panel.Item.Name ?? string.Empty;
            if (name.Contains("sinistr", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("left", StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }

            if (name.Contains("destr", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("right", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            // Without a name hint, a two-panel roof places index 0 on side -1 and the other on
            // side 1. Any other count gives 0, which turns off the side penalty in scoring.
            return count == 2
                ? (index == 0 ? -1 : 1)
                : 0;
        }

        /// <summary>
        /// Uses the same name tests as the expected side but returns a sort key: left 0, right 2,
        /// unnamed 1.
        /// </summary>
        private static int GetAssemblyPreviewRoofSemanticOrder(AssemblyPreviewPanel3D panel)
        {
            string name = panel.Item.Name ?? string.Empty;
            if (name.Contains("sinistr", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("left", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (name.Contains("destr", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("right", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return 1;
        }

        /// <summary>
        /// Mounts panels greedily. Each round, every unplaced panel with a constraint to a placed
        /// panel produces candidate poses, and each raw and refined candidate is scored. The single
        /// best candidate across all panels is committed, and its panel becomes a valid target for
        /// later rounds. Panels that never connect stay out of the returned dictionary.
        /// </summary>
        private static Dictionary<WorkspaceItem, Transform3D> CreateAssemblyPreviewUniversalConstraintTransforms(
            IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
            IReadOnlyList<AssemblyPreviewPanel3D> panels,
            IReadOnlyDictionary<WorkspaceItem, AssemblyPreviewPanel3D> panelByItem,
            AssemblyPreviewPanel3D basePanel,
            Point origin,
            double thickness)
        {
            // The base panel is the fixed reference frame for everything else.
            Dictionary<WorkspaceItem, Transform3D> transforms = new()
            {
                [basePanel.Item] = Transform3D.Identity,
            };

            if (edges.Count == 0 || panels.Count <= 1)
            {
                return transforms;
            }

            HashSet<WorkspaceItem> mounted = new()
            {
                basePanel.Item,
            };
            bool layoutHasGables = panels.Any(HasAssemblyPreviewGablePeak);
            // Caps the rounds at max(32, panels × max(8, edges + 2)). For example, 5 panels and 6
            // edges give 40. Each round mounts at most one panel.
            int iterationLimit = Math.Max(32, panels.Count * Math.Max(8, edges.Count + 2));
            while (mounted.Count < panels.Count && iterationLimit-- > 0)
            {
                AssemblyPreviewMountCandidate? bestCandidate = null;
                foreach (AssemblyPreviewPanel3D panel in panels)
                {
                    if (mounted.Contains(panel.Item))
                    {
                        continue;
                    }

                    // Roof handling applies only when some panel has a gable peak.
                    bool treatAsRoof = layoutHasGables && LooksLikeAssemblyPreviewRoofPanel(panel);
                    // Because layoutHasGables is already true here, a roof waits while any other
                    // unplaced panel is not a roof, so roofs mount only after all walls are
                    // placed.
                    bool deferredGableRoof = treatAsRoof &&
                        panels.Any(other =>
                            !mounted.Contains(other.Item) &&
                            !ReferenceEquals(other.Item, panel.Item) &&
                            (!layoutHasGables || !LooksLikeAssemblyPreviewRoofPanel(other)));
                    if (deferredGableRoof)
                    {
                        continue;
                    }

                    // Keeps constraints whose target already has a pose, one per pair number (the
                    // first), sorted by pair number. Candidate generation and scoring then see a
                    // stable order.
                    List<AssemblyPreviewMountedConstraint> allConstraints = BuildAssemblyPreviewMountedConstraints(
                            panel,
                            edges,
                            transforms,
                            panelByItem)
                        .Where(constraint => transforms.ContainsKey(constraint.TargetItem))
                        .GroupBy(constraint => constraint.Edge.PairNumber)
                        .Select(group => group.First())
                        .OrderBy(constraint => constraint.Edge.PairNumber)
                        .ToList();
                    List<AssemblyPreviewMountedConstraint> constraints = allConstraints;

                    // A panel with no link to the placed set cannot be posed this round and is
                    // revisited in later rounds.
                    if (constraints.Count == 0)
                    {
                        continue;
                    }

                    IEnumerable<Transform3D> candidateTransforms = GenerateAssemblyPreviewUniversalConstraintCandidates(
                        panel,
                        constraints,
                        origin,
                        thickness,
                        treatAsRoof);

                    foreach (Transform3D candidateFromConstraints in candidateTransforms)
                    {
                        Transform3D refinedCandidate = RefineAssemblyPreviewCandidateToMountedConstraints(
                            candidateFromConstraints,
                            constraints,
                            origin,
                            thickness);

                        // The raw and refined poses compete on equal terms, so refinement can
                        // never make the chosen pose score worse than the candidate it started
                        // from.
                        foreach (Transform3D candidate in new[] { candidateFromConstraints, refinedCandidate })
                        {
                            double score = ScoreAssemblyPreviewUniversalConstraintPose(
                                candidate,
                                panel,
                                constraints,
                                transforms,
                                panels,
                                mounted,
                                origin,
                                thickness,
                                treatAsRoof);
                            AssemblyPreviewMountCandidate mountCandidate = new(
                                panel.Item,
                                candidate,
                                score,
                                constraints[0].TargetItem,
                                constraints.Count);

                            // More constraints beat a better score. A panel tied to two placed
                            // panels is mounted before a better-fitting panel tied to one. Equal
                            // counts fall back to the lower score, and equal scores keep the
                            // earlier candidate.
                            if (bestCandidate is null ||
                                mountCandidate.ConstraintCount > bestCandidate.ConstraintCount ||
                                (mountCandidate.ConstraintCount == bestCandidate.ConstraintCount &&
                                 mountCandidate.Score < bestCandidate.Score))
                            {
                                bestCandidate = mountCandidate;
                            }
                        }
                    }
                }

                // No panel can connect to the placed set, so the loop stops and the remaining
                // panels keep no transform.
                if (bestCandidate is null)
                {
                    break;
                }

                transforms[bestCandidate.Item] = bestCandidate.Transform;
                mounted.Add(bestCandidate.Item);
            }

            // The refinement pass runs on whatever was mounted, including when the loop stopped
            // early.
            RefineAssemblyPreviewUniversalConstraintTransforms(
                transforms,
                panels,
                edges,
                panelByItem,
                basePanel.Item,
                origin,
                thickness,
                layoutHasGables);
            return transforms;
        }

        /// <summary>
        /// Yields candidate poses lazily. Number-locked candidates come first, then per-constraint
        /// attach candidates and hinge candidates. Poses whose transform key was already produced
        /// are skipped, so equivalent poses are scored only once.
        /// </summary>
        private static IEnumerable<Transform3D> GenerateAssemblyPreviewUniversalConstraintCandidates(
            AssemblyPreviewPanel3D panel,
            IReadOnlyList<AssemblyPreviewMountedConstraint> constraints,
            Point origin,
            double thickness,
            bool treatAsRoof)
        {
            HashSet<string> emitted = new(StringComparer.Ordinal);
            List<AssemblyPreviewMountedConstraint> lockedConstraints = constraints
                .GroupBy(constraint => constraint.Edge.PairNumber)
                .Select(group => group.First())
                .OrderBy(constraint => constraint.Edge.PairNumber)
                .ToList();
            // Locking by pair numbers needs at least two distinct pairs to fix both position and
            // direction.
            if (lockedConstraints.Count >= 2)
            {
                foreach (Transform3D candidate in CreateAssemblyPreviewNumberLockedCandidates(
                             lockedConstraints,
                             origin,
                             thickness))
                {
                    string key = MakeAssemblyPreviewTransformKey(candidate, panel, origin, thickness);
                    if (emitted.Add(key))
                    {
                        yield return candidate;
                    }
                }
            }

            // Each constraint contributes candidates independently. Because the caller keeps the
            // earliest candidate among equal scores, the yield order decides ties.
            foreach (AssemblyPreviewMountedConstraint constraint in constraints)
            {
                foreach (Transform3D candidate in CreateAssemblyPreviewAttachToTransformedTargetCandidates(
                             panel,
                             constraint.MovingLabels,
                             constraint.TargetLabels,
                             origin,
                             thickness,
                             constraint.TargetTransform))
                {
                    string key = MakeAssemblyPreviewTransformKey(candidate, panel, origin, thickness);
                    if (emitted.Add(key))
                    {
                        yield return candidate;
                    }
                }

                foreach (Transform3D candidate in CreateAssemblyPreviewHardHingeCandidates(
                             panel,
                             constraint,
                             origin,
                             thickness,
                             treatAsRoof))
                {
                    string key = MakeAssemblyPreviewTransformKey(candidate, panel, origin, thickness);
                    if (emitted.Add(key))
                    {
                        yield return candidate;
                    }
                }
            }
        }

        /// <summary>
        /// Yields hinge poses for one constraint. The panel's joint edge is laid on the target
        /// edge, and its normal is set at right angles to the target panel's face, folding the
        /// panel about the shared edge. Each normal is paired with both tangent directions, giving
        /// 4 candidates, or 12 for a roof.
        /// </summary>
        private static IEnumerable<Transform3D> CreateAssemblyPreviewHardHingeCandidates(
            AssemblyPreviewPanel3D panel,
            AssemblyPreviewMountedConstraint constraint,
            Point origin,
            double thickness,
            bool treatAsRoof)
        {
            double sourceZ = AssemblyPreviewJointPlaneZ(thickness);
            Point3D sourceAnchor = AverageRawPreviewPoint(constraint.MovingLabels, origin, sourceZ);
            Point3D targetAnchor = constraint.TargetTransform.Transform(
                AverageRawPreviewPoint(constraint.TargetLabels, origin, sourceZ));
            Vector3D sourceTangent = ComputePreviewLabelTangent(
                constraint.MovingLabels,
                origin,
                Transform3D.Identity);
            Vector3D targetTangent = ComputePreviewLabelTangent(
                constraint.TargetLabels,
                origin,
                constraint.TargetTransform);
            Vector3D targetNormal = constraint.TargetTransform.Transform(new Vector3D(0, 0, 1));
            NormalizeOrDefault(ref sourceTangent, new Vector3D(1, 0, 0));
            NormalizeOrDefault(ref targetTangent, new Vector3D(1, 0, 0));
            NormalizeOrDefault(ref targetNormal, new Vector3D(0, 0, 1));
            // Tangent × target normal lies in the target panel's plane and is perpendicular to the
            // edge. Mapping the panel's +Z onto it stands the panel up square to its target.
            Vector3D hingeNormal = Vector3D.CrossProduct(targetTangent, targetNormal);
            // That cross product vanishes when the edge tangent runs along the target normal, so
            // any vector perpendicular to the tangent is used instead.
            if (hingeNormal.Length <= 0.001)
            {
                hingeNormal = GetAnyPerpendicularVector(targetTangent);
            }

            NormalizeOrDefault(ref hingeNormal, new Vector3D(1, 0, 0));
            List<Vector3D> normals = new()
            {
                hingeNormal,
                -hingeNormal,
            };
            // Roofs also try each of the two normals rotated by 28 and -28 about the edge, which
            // gives sloped poses in addition to the right-angle ones.
            if (treatAsRoof)
            {
                normals.Add(RotateVectorAroundAxis(hingeNormal, targetTangent, 28));
                normals.Add(RotateVectorAroundAxis(hingeNormal, targetTangent, -28));
                normals.Add(RotateVectorAroundAxis(-hingeNormal, targetTangent, 28));
                normals.Add(RotateVectorAroundAxis(-hingeNormal, targetTangent, -28));
            }

            foreach (Vector3D desiredNormalSeed in normals)
            {
                Vector3D desiredNormal = desiredNormalSeed;
                // Removing any tangent component keeps the normal perpendicular to the hinge edge.
                // If nothing remains, the hinge normal is used.
                desiredNormal -= Vector3D.DotProduct(desiredNormal, targetTangent) * targetTangent;
                NormalizeOrDefault(ref desiredNormal, hingeNormal);
                foreach (double tangentSign in new[] { 1.0, -1.0 })
                {
                    Vector3D desiredTangent = targetTangent * tangentSign;
                    NormalizeOrDefault(ref desiredTangent, targetTangent);
                    yield return CreatePreviewFrameMappingTransform(
                        sourceAnchor,
                        sourceTangent,
                        new Vector3D(0, 0, 1),
                        targetAnchor,
                        desiredTangent,
                        desiredNormal);
                }
            }
        }
    }
}
