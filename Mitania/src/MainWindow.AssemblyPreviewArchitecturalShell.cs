/*
 * Places the panels of a house-like shell in 3D for the assembly preview, building one transform
 * per workspace item: the base panel stays at identity, walls are mounted rigidly onto the base,
 * and roof panels are mounted onto the gable-peaked walls. The main routine runs these stages in a
 * fixed order because each stage builds its constraints against the transforms already placed, so
 * walls can only see the base and roofs can see the walls. Words in panel names (Italian or
 * English front, back, left, right and roof-side words) act as side hints that can redirect which
 * base or gable labels a wall or roof is matched to. Once every roof is placed, an iterative pass
 * moves roofs toward their neighbours only when the error scores improve within fixed limits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using SkiaSharp;
using WpfColor = System.Windows.Media.Color;
using WpfControls = System.Windows.Controls;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when the base, every wall and every roof have a transform. Any stage
    /// failure returns false with an empty dictionary, except the first size check, which returns
    /// with the base entry still present.
    /// </summary>
    private static bool TryCreateAssemblyPreviewArchitecturalShellTransforms(
        IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
        IReadOnlyList<AssemblyPreviewPanel3D> panels,
        IReadOnlyDictionary<WorkspaceItem, AssemblyPreviewPanel3D> panelByItem,
        AssemblyPreviewPanel3D basePanel,
        Point origin,
        double thickness,
        out Dictionary<WorkspaceItem, Transform3D> transforms)
    {
        transforms = new Dictionary<WorkspaceItem, Transform3D>
        {
            [basePanel.Item] = Transform3D.Identity,
        };
        // A shell needs at least five panels, for example a base, two gables, one more wall and a
        // roof.
        if (edges.Count == 0 || panels.Count < 5)
        {
            return false;
        }

        // A panel with a gable peak that also passes the roof test lands in both lists. The wall
        // list below excludes only roofs, so such a panel is placed as a roof.
        var gablePanels = panels
            .Where(panel => panel.Item != basePanel.Item && HasAssemblyPreviewGablePeak(panel))
            .ToList();
        var roofPanels = panels
            .Where(panel => panel.Item != basePanel.Item && LooksLikeAssemblyPreviewRoofPanel(panel))
            .ToList();
        if (gablePanels.Count < 2 || roofPanels.Count == 0)
        {
            transforms.Clear();
            return false;
        }

        var roofItems = roofPanels
            .Select(panel => panel.Item)
            .ToHashSet();
        // Walls are every non-base, non-roof panel, so gable panels are placed here as walls.
        var wallPanels = panels
            .Where(panel => panel.Item != basePanel.Item && !roofItems.Contains(panel.Item))
            .ToList();
        if (wallPanels.Count < 3)
        {
            transforms.Clear();
            return false;
        }

        var wallTransforms = new Dictionary<WorkspaceItem, Transform3D>
        {
            [basePanel.Item] = Transform3D.Identity,
        };
        var wallConstraintByPanel = new Dictionary<WorkspaceItem, AssemblyPreviewMountedConstraint>();
        var baseWallConstraints = new List<AssemblyPreviewMountedConstraint>();
        // At this point the wall transform map holds only the base, so the only mount targets each
        // wall can find are base labels. Duplicate pair numbers are collapsed, and the constraint
        // with the most labels matched on both sides comes first.
        foreach (var wallPanel in wallPanels)
        {
            var wallBaseConstraints = BuildAssemblyPreviewMountedConstraints(
                    wallPanel,
                    edges,
                    wallTransforms,
                    panelByItem)
                .Where(constraint => constraint.TargetItem == basePanel.Item)
                .GroupBy(constraint => constraint.Edge.PairNumber)
                .Select(group => group.First())
                .OrderByDescending(constraint => Math.Min(constraint.MovingLabels.Count, constraint.TargetLabels.Count))
                .ToList();
            if (wallBaseConstraints.Count == 0)
            {
                transforms.Clear();
                return false;
            }

            // The best constraint is kept per wall, and every wall's base constraints are pooled
            // so a named wall can borrow base labels found through another wall.
            wallConstraintByPanel[wallPanel.Item] = wallBaseConstraints[0];
            baseWallConstraints.AddRange(wallBaseConstraints);
        }

        // Walls are placed only after all base constraints are pooled, because the semantic
        // selection compares against the full pool.
        foreach (var wallPanel in wallPanels)
        {
            var mount = SelectAssemblyPreviewSemanticBaseConstraint(
                wallPanel,
                basePanel,
                wallConstraintByPanel[wallPanel.Item],
                baseWallConstraints,
                origin);
            var transform = CreateAssemblyPreviewRigidBaseWallTransform(
                wallPanel,
                basePanel,
                mount,
                origin,
                thickness);
            if (transform is null)
            {
                transforms.Clear();
                return false;
            }

            transforms[wallPanel.Item] = transform;
        }

        // The centre of the base bounds, mapped into preview space at zero height, is the
        // reference for deciding which side a roof or target lies on.
        var platformCenter = ToPreviewPoint3D(
            new Point(
                basePanel.Bounds.Left + basePanel.Bounds.Width / 2d,
                basePanel.Bounds.Top + basePanel.Bounds.Height / 2d),
            origin, 0d);
        // Roofs are processed in semantic order, with ties broken by the horizontal centre of
        // their bounds. The index in this order also feeds the expected-side choice.
        var semanticRoofOrder = roofPanels
            .OrderBy(GetAssemblyPreviewRoofSemanticOrder)
            .ThenBy(panel => panel.Bounds.Left + panel.Bounds.Width / 2d)
            .ToList();
        var semanticRoofConstraints = new Dictionary<WorkspaceItem, List<AssemblyPreviewMountedConstraint>>();
        var allSemanticRoofConstraints = new List<AssemblyPreviewMountedConstraint>();
        // Roof constraints are built against the transforms holding the base and walls, and only
        // those that land on gable-peaked panels are kept.
        foreach (var roofPanel in semanticRoofOrder)
        {
            var constraints = BuildAssemblyPreviewMountedConstraints(
                    roofPanel,
                    edges,
                    transforms,
                    panelByItem)
                .Where(constraint => panelByItem.TryGetValue(constraint.TargetItem, out var targetPanel)
                                     && HasAssemblyPreviewGablePeak(targetPanel))
                .GroupBy(constraint => constraint.Edge.PairNumber)
                .Select(group => group.First())
                .ToList();
            semanticRoofConstraints[roofPanel.Item] = constraints;
            allSemanticRoofConstraints.AddRange(constraints);
        }

        for (var index = 0; index < semanticRoofOrder.Count; index++)
        {
            var roofPanel = semanticRoofOrder[index];
            var expectedSide = GetAssemblyPreviewRoofExpectedSide(roofPanel, index, semanticRoofOrder.Count);
            // A roof whose name already states its side keeps its own constraints. Otherwise its
            // constraints are re-paired with gable labels lying on the expected side of the base
            // centre.
            var filteredConstraints = HasAssemblyPreviewExplicitRoofSide(roofPanel)
                ? semanticRoofConstraints[roofPanel.Item]
                : RewireAssemblyPreviewRoofConstraintsBySemanticSide(
                    roofPanel,
                    semanticRoofConstraints[roofPanel.Item],
                    allSemanticRoofConstraints,
                    transforms,
                    panelByItem,
                    origin,
                    platformCenter.X,
                    expectedSide);
            // A rigid roof needs anchors on at least two different panels; a single target would
            // leave it free to rotate.
            if (filteredConstraints.Select(constraint => constraint.TargetItem)
                    .Distinct()
                    .Count() < 2)
            {
                transforms.Clear();
                return false;
            }

            var transform = CreateAssemblyPreviewRigidGableRoofTransform(
                roofPanel,
                filteredConstraints,
                origin,
                thickness,
                platformCenter.X,
                expectedSide);
            if (transform is null)
            {
                transforms.Clear();
                return false;
            }

            transforms[roofPanel.Item] = transform;
        }

        // The base, wall and roof sets are disjoint, so the count matches unless panels share an
        // item, which collapses entries in the dictionary.
        if (transforms.Count != panels.Count)
        {
            transforms.Clear();
            return false;
        }

        RefineAssemblyPreviewArchitecturalRoofMates(
            transforms,
            roofPanels,
            edges,
            panelByItem,
            origin,
            thickness);
        return true;
    }

    /// <summary>
    /// Any one of these substrings in the name marks the roof side explicitly; a null name counts
    /// as no hint.
    /// </summary>
    private static bool HasAssemblyPreviewExplicitRoofSide(AssemblyPreviewPanel3D panel)
    {
        var name = panel.Item.Name ?? string.Empty;
        return name.Contains("tetto sinistr", StringComparison.OrdinalIgnoreCase)
               || name.Contains("tetto destr", StringComparison.OrdinalIgnoreCase)
               || name.Contains("roof left", StringComparison.OrdinalIgnoreCase)
               || name.Contains("roof right", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Repeatedly replaces roof transforms with edge-weld candidates, updating the map in place.
    /// Roofs later in the same pass therefore see earlier roofs' new positions.
    /// </summary>
    private static void RefineAssemblyPreviewArchitecturalRoofMates(
        Dictionary<WorkspaceItem, Transform3D> transforms,
        IReadOnlyList<AssemblyPreviewPanel3D> roofPanels,
        IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
        IReadOnlyDictionary<WorkspaceItem, AssemblyPreviewPanel3D> panelByItem,
        Point origin,
        double thickness)
    {
        if (roofPanels.Count == 0 || edges.Count == 0)
        {
            return;
        }

        // With two roofs this allows six passes; the loop also stops early after a pass that moves
        // nothing.
        var maxPasses = Math.Max(3, roofPanels.Count * 3);
        for (var pass = 0; pass < maxPasses; pass++)
        {
            var moved = false;
            foreach (var roofPanel in roofPanels)
            {
                if (!transforms.TryGetValue(roofPanel.Item, out var currentTransform))
                {
                    continue;
                }

                // Constraints are rebuilt from the current transforms, so they can target other
                // roofs as well as gables. Self targets are dropped and the list is ordered by
                // pair number.
                var constraints = BuildAssemblyPreviewMountedConstraints(
                        roofPanel,
                        edges,
                        transforms,
                        panelByItem)
                    .Where(constraint => constraint.TargetItem != roofPanel.Item)
                    .GroupBy(constraint => constraint.Edge.PairNumber)
                    .Select(group => group.First())
                    .OrderBy(constraint => constraint.Edge.PairNumber)
                    .ToList();
                if (constraints.Select(constraint => constraint.TargetItem).Distinct().Count() < 2)
                {
                    continue;
                }

                var candidate = TryCreateAssemblyPreviewRigidEdgeWeldCandidate(
                    roofPanel,
                    currentTransform,
                    constraints,
                    origin,
                    thickness);
                if (candidate is null)
                {
                    continue;
                }

                var currentNormalError = ScoreAssemblyPreviewAllConstraintPhysicalError(
                    currentTransform,
                    constraints,
                    origin,
                    thickness);
                var candidateNormalError = ScoreAssemblyPreviewAllConstraintPhysicalError(
                    candidate,
                    constraints,
                    origin,
                    thickness);
                var currentNumberError = ScoreAssemblyPreviewStrictNumberError(
                    currentTransform,
                    constraints,
                    origin,
                    thickness);
                var candidateNumberError = ScoreAssemblyPreviewStrictNumberError(
                    candidate,
                    constraints,
                    origin,
                    thickness);
                var move = GetAssemblyPreviewPanelCenterMove(
                    roofPanel,
                    currentTransform,
                    candidate,
                    origin,
                    thickness);
                var angleDelta = GetAssemblyPreviewNormalAngleDelta(currentTransform, candidate);
                // The candidate must beat the current physical error by a margin of at least 0.02
                // or 2 percent; for a current error of 3 it must come in below 2.94.
                var improvedNormalError = candidateNormalError + Math.Max(0.02, currentNormalError * 0.02)
                                           < currentNormalError;
                // The label-number error may get worse only by a bounded slack; with thickness 4
                // that slack is max(0.15, 16 × 0.06) = 0.96.
                var numberStillSafe = candidateNumberError
                                       <= currentNumberError
                                          + Math.Max(
                                              0.15,
                                              thickness * thickness * 0.06);
                // A candidate is accepted only if every test passes, including a centre move of at
                // most max(10, 3.5 × thickness) (14 for thickness 4) and a normal change of at
                // most 7.
                if (improvedNormalError
                    && numberStillSafe
                    && move <= Math.Max(10d, thickness * 3.5)
                    && angleDelta <= 7d)
                {
                    transforms[roofPanel.Item] = candidate;
                    moved = true;
                }
            }

            if (!moved)
            {
                break;
            }
        }
    }

    /// <summary>
    /// For a wall with a side hint, looks through every wall's base constraints for target labels
    /// on that side of the base centre. It returns a new constraint that keeps the wall's own edge
    /// and moving labels but uses the chosen base labels.
    /// </summary>
    private static AssemblyPreviewMountedConstraint SelectAssemblyPreviewSemanticBaseConstraint(
        AssemblyPreviewPanel3D wallPanel,
        AssemblyPreviewPanel3D basePanel,
        AssemblyPreviewMountedConstraint original,
        IReadOnlyList<AssemblyPreviewMountedConstraint> allBaseConstraints,
        Point origin)
    {
        var expectedSide = GetAssemblyPreviewWallSemanticSide(wallPanel);
        if (expectedSide == 0)
        {
            return original;
        }

        var platformCenter = ToPreviewPoint3D(
            new Point(
                basePanel.Bounds.Left + basePanel.Bounds.Width / 2d,
                basePanel.Bounds.Top + basePanel.Bounds.Height / 2d),
            origin, 0d);
        AssemblyPreviewMountedConstraint? best = null;
        var bestScore = double.PositiveInfinity;
        // Scoring works in tiers: a wrong side adds 1,000,000, each unit of label-count difference
        // adds 5,000, and each unit of span difference adds 120. For example, a correct-side
        // candidate with equal counts and spans differing by 2 scores 240. Ties keep the earlier
        // candidate.
        foreach (var candidate in allBaseConstraints)
        {
            var targetCenter = candidate.TargetTransform.Transform(
                AverageRawPreviewPoint(candidate.TargetLabels, origin));
            var side = GetAssemblyPreviewCardinalSide(targetCenter - platformCenter);
            var score = (side == expectedSide ? 0d : 1_000_000d)
                         + Math.Abs(
                             GetAssemblyPreviewLabelSpan(original.MovingLabels)
                             - GetAssemblyPreviewLabelSpan(candidate.TargetLabels)) * 120d
                         + Math.Abs(
                             original.MovingLabels.Count - candidate.TargetLabels.Count) * 5_000d;
            if (score < bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        // If even the best candidate lies on the wrong side, the original constraint is returned
        // unchanged.
        return best is not null
               && GetAssemblyPreviewCardinalSide(
                   best.TargetTransform.Transform(AverageRawPreviewPoint(best.TargetLabels, origin))
                   - platformCenter) == expectedSide
            ? new AssemblyPreviewMountedConstraint(
                original.Edge,
                basePanel.Item,
                Transform3D.Identity,
                original.MovingLabels,
                best.TargetLabels)
            : original;
    }

    /// <summary>
    /// Pairs a roof's distinct moving label groups with gable target groups on the expected side of
    /// the base centre, matching the highest moving group to the first gable in semantic order, and
    /// so on in order.
    /// </summary>
    private static List<AssemblyPreviewMountedConstraint> RewireAssemblyPreviewRoofConstraintsBySemanticSide(
        AssemblyPreviewPanel3D roofPanel,
        IReadOnlyList<AssemblyPreviewMountedConstraint> originalConstraints,
        IReadOnlyList<AssemblyPreviewMountedConstraint> allRoofConstraints,
        IReadOnlyDictionary<WorkspaceItem, Transform3D> mountedTransforms,
        IReadOnlyDictionary<WorkspaceItem, AssemblyPreviewPanel3D> panelByItem,
        Point origin,
        double baseCenterX,
        int expectedSide)
    {
        // Without at least two constraints or a side hint, nothing is re-paired and a copy of the
        // input is returned.
        if (originalConstraints.Count < 2 || expectedSide == 0)
        {
            return originalConstraints.ToList();
        }

        // Moving groups are deduplicated by label geometry and sorted by the average raw,
        // untransformed label Y, largest first.
        var moving = originalConstraints
            .GroupBy(constraint => MakeAssemblyPreviewLabelGroupGeometryKey(constraint.MovingLabels))
            .Select(group => group.First())
            .OrderBy(constraint => -AverageRawPreviewPoint(
                constraint.MovingLabels,
                origin).Y)
            .ToList();
        // Target candidates come from every roof's constraints, so a gable found through another
        // roof can be used. Only groups on already-mounted gable panels that lie on the expected
        // side are kept, with 0.5 of slack. With expected side -1 and the base centre at X 0, a
        // target at X 2 gives -2 and is dropped. Each gable panel then keeps only its group
        // closest to the base centre X.
        var targets = allRoofConstraints
            .Where(constraint => mountedTransforms.ContainsKey(constraint.TargetItem)
                                && panelByItem.TryGetValue(constraint.TargetItem, out var panel)
                                && HasAssemblyPreviewGablePeak(panel))
            .GroupBy(constraint => constraint.TargetItem.Id
                                    + ":"
                                    + MakeAssemblyPreviewLabelGroupGeometryKey(constraint.TargetLabels))
            .Select(group => group.First())
            .Where(constraint => (constraint.TargetTransform.Transform(
                AverageRawPreviewPoint(constraint.TargetLabels, origin)).X - baseCenterX) * expectedSide
                             >= -0.5)
            .OrderBy(constraint => GetAssemblyPreviewGableSemanticOrder(
                panelByItem[constraint.TargetItem]))
            .ThenByDescending(constraint => constraint.TargetTransform.Transform(
                AverageRawPreviewPoint(constraint.TargetLabels, origin)).Y)
            .GroupBy(constraint => constraint.TargetItem)
            .Select(group => group
                .OrderBy(constraint => Math.Abs(
                    constraint.TargetTransform.Transform(
                        AverageRawPreviewPoint(constraint.TargetLabels, origin)).X - baseCenterX))
                .First())
            .OrderBy(constraint => GetAssemblyPreviewGableSemanticOrder(
                panelByItem[constraint.TargetItem]))
            .ThenByDescending(constraint => constraint.TargetTransform.Transform(
                AverageRawPreviewPoint(constraint.TargetLabels, origin)).Y)
            .ToList();
        // Fewer than two moving groups or two gable targets cannot give a two-panel anchor, so the
        // originals are kept.
        if (moving.Count < 2 || targets.Count < 2)
        {
            return originalConstraints.ToList();
        }

        // Any extra moving groups or targets beyond the shorter list are left unpaired.
        var count = Math.Min(moving.Count, targets.Count);
        var rewired = new List<AssemblyPreviewMountedConstraint>();
        for (var index = 0; index < count; index++)
        {
            var movingConstraint = moving[index];
            var targetConstraint = targets[index];
            rewired.Add(new AssemblyPreviewMountedConstraint(
                movingConstraint.Edge,
                targetConstraint.TargetItem,
                targetConstraint.TargetTransform,
                movingConstraint.MovingLabels,
                targetConstraint.TargetLabels));
        }

        return rewired;
    }

    /// <summary>
    /// Maps name hints to side codes: front 1, back 2, left 3, right 4, and 0 for no hint. The
    /// checks run in this order, so a name containing both a front and a left word returns 1.
    /// </summary>
    private static int GetAssemblyPreviewWallSemanticSide(AssemblyPreviewPanel3D panel)
    {
        var name = panel.Item.Name ?? string.Empty;
        if (name.Contains("fronte", StringComparison.OrdinalIgnoreCase)
            || name.Contains("front", StringComparison.OrdinalIgnoreCase)
            || name.Contains("anteriore", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (name.Contains("retro", StringComparison.OrdinalIgnoreCase)
            || name.Contains("back", StringComparison.OrdinalIgnoreCase)
            || name.Contains("posteriore", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (name.Contains("sinistr", StringComparison.OrdinalIgnoreCase)
            || name.Contains("left", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        return name.Contains("destr", StringComparison.OrdinalIgnoreCase)
               || name.Contains("right", StringComparison.OrdinalIgnoreCase)
            ? 4
            : 0;
    }

    /// <summary>
    /// Uses the same codes as the wall hints: positive Y is 1, negative Y is 2, negative X is 3,
    /// positive X is 4. Equal magnitudes go to the Y axis, so a zero offset gives 1, and an offset
    /// of (3, -5) gives 2.
    /// </summary>
    private static int GetAssemblyPreviewCardinalSide(Vector3D offset)
    {
        return Math.Abs(offset.Y) >= Math.Abs(offset.X)
            ? offset.Y >= 0 ? 1 : 2
            : offset.X < 0 ? 3 : 4;
    }
}
