/*
 * Chooses a compact nesting layout for a set of planned moves inside a workspace rectangle. It
 * runs a multi-start search over spacing, item order, page-height orientation, quarter-turn
 * rotation and packing strategy, and keeps the best scored candidate, with layouts that fit always
 * preferred. In FillGaps mode it also tries a bounded shape-aware layout. If the chosen result
 * fits and has at most 96 items, three time-boxed repair stages follow: relocating high-priority
 * pieces, reinserting small pieces into holes, and sliding items up and left. The repair stages
 * change each move's RotationDeltaDegrees and Delta in place, restore them when no gain is found,
 * and re-anchor to the top-left between passes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Xml.Linq;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using Matrix = System.Windows.Media.Matrix;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;
using System.Text.Json.Serialization;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns null when there are no moves or the workspace is degenerate; otherwise returns
        /// the winning clone list. The out values report that layout's spacing, whether it fits,
        /// and a label for the strategy that produced it.
        /// </summary>
        private static List<PlannedSelectionMove>? BuildBestCompactNestingLayout(
            IReadOnlyList<PlannedSelectionMove> sourceMoves,
            Rect workspaceBounds,
            NestingAnchorMode anchorMode,
            bool allowQuarterTurnRotation,
            NestingPackingMode packingMode,
            out double usedSpacing,
            out bool fitsInsideWorkspace,
            out string layoutStrategyLabel)
        {
            // Out parameters are set before the early return because C# requires them to be
            // assigned on every path. Note that usedSpacing defaults to the unclamped constant,
            // not the clamped value below.
            usedSpacing = CadSelectionSafeSpacingMm;
            fitsInsideWorkspace = false;
            layoutStrategyLabel = GetNestingPackingModeLabel(packingMode);

            // A workspace narrower or shorter than 0.0001 cannot hold anything, so the search is
            // skipped and null is returned with the defaults above.
            if (sourceMoves.Count == 0 || workspaceBounds.Width <= 0.0001 || workspaceBounds.Height <= 0.0001)
                return null;

            // Limits the base spacing to the range 0.5 to 50 before candidates are derived from
            // it.
            var spacing = Math.Clamp(CadSelectionSafeSpacingMm, 0.5, 50d);

            // Candidates shrink from the base spacing. For example, a base of 3 gives 3, 2, 1,
            // 0.5, and a base of 0.5 gives four copies of 0.5 that Distinct collapses into one.
            // Because of the break after the loop, the largest spacing that yields a fitting
            // layout wins, even if a smaller spacing would score better.
            var spacingCandidates = new List<double>
            {
                spacing,
                Math.Max(0.5, spacing - 1d),
                Math.Max(0.5, spacing - 2d),
                0.5
            };

            // Five item orders are tried: long-thin priority then area, area, height then width,
            // width then height, and longest side then area. LINQ ordering is stable, so ties keep
            // the source order.
            var orderingCandidates = new List<Func<IEnumerable<PlannedSelectionMove>, IEnumerable<PlannedSelectionMove>>>
            {
                moves => moves
                    .OrderByDescending(GetNestingLongThinPriority)
                    .ThenByDescending(move => move.OriginalBounds.Width * move.OriginalBounds.Height),
                moves => moves.OrderByDescending(move => move.OriginalBounds.Width * move.OriginalBounds.Height),
                moves => moves
                    .OrderByDescending(move => move.OriginalBounds.Height)
                    .ThenByDescending(move => move.OriginalBounds.Width),
                moves => moves
                    .OrderByDescending(move => move.OriginalBounds.Width)
                    .ThenByDescending(move => move.OriginalBounds.Height),
                moves => moves
                    .OrderByDescending(move => Math.Max(move.OriginalBounds.Width, move.OriginalBounds.Height))
                    .ThenByDescending(move => move.OriginalBounds.Width * move.OriginalBounds.Height)
            };

            List<PlannedSelectionMove>? best = null;
            // Lower scores are better, so the search starts at positive infinity; any packed
            // candidate replaces it.
            var bestScore = double.PositiveInfinity;
            var bestSpacing = CadSelectionSafeSpacingMm;
            var bestFits = false;
            // Without quarter turns only the unrotated strategy is tried; with them, six rotation
            // strategies multiply the search.
            var rotationStrategies = allowQuarterTurnRotation
                ? new[]
                {
                    NestingRotationStrategy.None,
                    NestingRotationStrategy.RotateWideItems,
                    NestingRotationStrategy.RotateTallItems,
                    NestingRotationStrategy.PreferNarrowForRows,
                    NestingRotationStrategy.PreferShortForColumns,
                    NestingRotationStrategy.RotateAll
                }
                : new[] { NestingRotationStrategy.None };

            // Per spacing, the candidate count is 5 orders × 2 page-height choices × rotation
            // strategies × layout strategies for the packing mode.
            foreach (var candidateSpacing in spacingCandidates.Distinct())
            {
                foreach (var orderingStrategy in orderingCandidates)
                {
                    // The ordering is materialised once per strategy; each candidate then clones
                    // it so that rotation and layout changes never leak between candidates.
                    var orderedMoves = orderingStrategy(sourceMoves).ToList();

                    foreach (var preservePageHeight in new[] { true, false })
                    {
                        foreach (var rotationStrategy in rotationStrategies)
                        {
                            foreach (var layoutStrategy in GetNestingLayoutStrategies(packingMode))
                            {
                                // The clone is required: rotation, reordering and packing all
                                // mutate the moves, and the next candidate must start from the
                                // same ordered state.
                                var candidateMoves = ClonePlannedMoves(orderedMoves);
                                ApplyNestingRotationStrategy(candidateMoves, rotationStrategy, preservePageHeight);
                                candidateMoves = ReorderForCurrentNestingOrientation(candidateMoves, preservePageHeight);

                                // ShapeAwareBestFit yields false here, so that strategy is always
                                // skipped in this loop; shape-aware placement comes only from the
                                // FillGaps branch below.
                                var candidatePacked = layoutStrategy switch
                                {
                                    NestingLayoutStrategy.ShapeAwareBestFit => false,
                                    NestingLayoutStrategy.MaxRectsBestFit => ApplyMaxRectsNestingLayout(candidateMoves, workspaceBounds, candidateSpacing),
                                    NestingLayoutStrategy.FreeRectangles => ApplyFreeRectangleNestingLayout(candidateMoves, workspaceBounds, candidateSpacing),
                                    _ => ApplyShelfNestingLayout(candidateMoves, workspaceBounds, preservePageHeight, candidateSpacing)
                                };

                                // A candidate that failed to pack is dropped entirely and is never
                                // kept as a fallback.
                                if (!candidatePacked)
                                    continue;

                                // Anchoring happens before scoring so that the score and the fit
                                // test see the final position.
                                AnchorPlannedMovesToWorkspace(candidateMoves, workspaceBounds, anchorMode);

                                var score = ScoreNestingLayout(candidateMoves, workspaceBounds, layoutStrategy);
                                var fitsWorkspace = PlannedMovesFitWithinWorkspace(candidateMoves, workspaceBounds);

                                // A fitting candidate always replaces a non-fitting best, whatever
                                // the scores; the continue skips the score comparison for this
                                // case.
                                if (fitsWorkspace && !bestFits)
                                {
                                    bestScore = score;
                                    best = candidateMoves;
                                    bestSpacing = candidateSpacing;
                                    bestFits = true;
                                    layoutStrategyLabel = GetNestingLayoutStrategyLabel(layoutStrategy);
                                    continue;
                                }

                                // Within the same fit status only a strictly lower score wins, so
                                // on ties the earlier spacing, order or strategy is kept.
                                if (fitsWorkspace == bestFits && score < bestScore)
                                {
                                    bestScore = score;
                                    best = candidateMoves;
                                    bestSpacing = candidateSpacing;
                                    bestFits = fitsWorkspace;
                                    layoutStrategyLabel = GetNestingLayoutStrategyLabel(layoutStrategy);
                                }
                            }
                        }
                    }
                }

                // Once any spacing produces a fitting layout, smaller spacings are not tried.
                if (bestFits)
                    break;
            }

            // "Riempi gli spazi vuoti" is deliberately more aggressive than
            // bounding-box-only nesting. It keeps the already-nested groups if
            // it cannot find a better result, but it will try true shape-aware
            // placements to reduce real unused material.
            if (packingMode == NestingPackingMode.FillGaps)
            {
                // Reuses the spacing of the multi-start winner so that both results are compared
                // at the same spacing; without a winner it falls back to the clamped base spacing.
                var fillCandidateSpacing = best != null ? bestSpacing : spacing;
                var fillMoves = BuildBestBoundedShapeAwareNestingLayout(
                    sourceMoves,
                    workspaceBounds,
                    anchorMode,
                    fillCandidateSpacing,
                    out var fillScore,
                    out var fillFits);

                // Uses the same acceptance rule as the loop: fitting beats non-fitting, otherwise
                // a strictly lower score must be found.
                if (fillMoves != null && ((fillFits && !bestFits) || (fillFits == bestFits && fillScore < bestScore)))
                {
                    best = fillMoves;
                    bestScore = fillScore;
                    bestSpacing = fillCandidateSpacing;
                    bestFits = fillFits;
                    layoutStrategyLabel = GetNestingLayoutStrategyLabel(NestingLayoutStrategy.ShapeAwareBestFit);
                }
            }

            if (best != null)
            {
                // After the best multi-start placement is selected, spend a
                // bounded time improving holes around the actual rotated
                // shapes. Then compact the result by sliding every item up and
                // left as long as its outline still clears the others.
                if (packingMode == NestingPackingMode.FillGaps && bestFits && best.Count <= 96)
                {
                    var repairDeadlineTick = Environment.TickCount64 + 2400L;
                    var repaired = ImproveShapeAwareNestingLayout(
                        best,
                        workspaceBounds,
                        bestSpacing,
                        repairDeadlineTick);
                    // Large holes first. Then reinsert the smallest pieces into
                    // whatever waste remains; this finds the extra jigsaw that
                    // the first placement order intentionally left for later.
                    var holeDeadlineTick = Environment.TickCount64 + 1800L;
                    // The compound |= always evaluates the call, so the hole-filling stage runs
                    // whether or not the first stage changed anything.
                    repaired |= ImproveNestingByReinsertingSmallPieces(
                        best,
                        workspaceBounds,
                        bestSpacing,
                        holeDeadlineTick);
                    var directionalDeadlineTick = Environment.TickCount64 + 1400L;
                    // The non-short-circuit | makes compaction run even when repaired is already
                    // true.
                    if (repaired | ApplyDirectionalNestingCompaction(
                        best,
                        workspaceBounds,
                        bestSpacing,
                        directionalDeadlineTick))
                    {
                        // Any repaired layout is rescored as ShapeAwareBestFit, whatever strategy
                        // produced it, and the fit is checked again because pieces moved.
                        bestScore = ScoreNestingLayout(
                            best,
                            workspaceBounds,
                            NestingLayoutStrategy.ShapeAwareBestFit);
                        bestFits = PlannedMovesFitWithinWorkspace(best, workspaceBounds);
                        layoutStrategyLabel = "multi-start + riempimento vuoti + compattazione globale";
                    }
                }

                // The repair stages work top-left anchored, so the final layout is re-anchored to
                // the mode the caller asked for.
                AnchorPlannedMovesToWorkspace(best, workspaceBounds, anchorMode);
                // Constraining applies only to layouts already known to fit; a non-fitting layout
                // is returned as anchored.
                if (bestFits)
                    ConstrainPlannedMovesToWorkspace(best, workspaceBounds);
            }

            usedSpacing = bestSpacing;
            fitsInsideWorkspace = bestFits;
            return best;
        }

        /// <summary>
        /// Relocates up to ShapeAwareNestingRepairMaxItemsPerPass pieces per pass, over up to three
        /// passes. For each piece it tries every orientation and every repair candidate point, and
        /// keeps the position and rotation that most shrink the combined bounding box. It returns
        /// true if any piece was moved, leaving the moves mutated in place.
        /// </summary>
        private static bool ImproveShapeAwareNestingLayout(
            List<PlannedSelectionMove> moves,
            Rect workspaceBounds,
            double spacing,
            long deadlineTick)
        {
            // With fewer than two moves there is no neighbour to pack against.
            if (moves.Count < 2)
                return false;

            // Candidate points and tie-break biases favour the top-left, so the group is anchored
            // there first.
            AnchorPlannedMovesToWorkspace(moves, workspaceBounds, NestingAnchorMode.TopLeft);
            var changedAnything = false;

            // A few passes are useful because moving/rotating one chunk can
            // open an opportunity for the next one. The bounded number of
            // passes keeps the wizard responsive on large sheets.
            for (var pass = 0; pass < 3; pass++)
            {
                if (Environment.TickCount64 >= deadlineTick)
                    break;

                var totalBounds = GetPlannedMovesBounds(moves);
                var totalArea = GetNestingRectArea(totalBounds);

                var repairCandidates = moves
                    .Select(move =>
                    {
                        // holeArea is how much the total bounding box shrinks when this piece is
                        // removed. For example, a total of 100×50 = 5000 against 80×50 = 4000
                        // without it gives 1000. This recomputes bounds for every move, so each
                        // pass costs O(n²).
                        var otherBounds = GetPlannedMovesBounds(moves.Where(candidate => !ReferenceEquals(candidate, move)).ToList());
                        var holeArea = Math.Max(0d, totalArea - GetNestingRectArea(otherBounds));
                        var currentBounds = move.PlannedBounds;

                        // Prioritize pieces that were placed lower-right or
                        // whose removal is likely to open valuable edge gaps.
                        var edgePriority =
                            (Math.Abs(currentBounds.Right - totalBounds.Right) <= 0.01 ? currentBounds.Height : 0d) +
                            (Math.Abs(currentBounds.Bottom - totalBounds.Bottom) <= 0.01 ? currentBounds.Width : 0d);

                        // The weights 100 and 10 let hole area dominate, then edge contact, with
                        // long-thin priority as the last tie-break.
                        return (Move: move, Priority: holeArea * 100d + edgePriority * 10d + GetNestingLongThinPriority(move));
                    })
                    .OrderByDescending(entry => entry.Priority)
                    .Take(ShapeAwareNestingRepairMaxItemsPerPass)
                    .Select(entry => entry.Move)
                    .ToList();

                var improvedThisPass = false;

                foreach (var move in repairCandidates)
                {
                    if (Environment.TickCount64 >= deadlineTick)
                        break;

                    // The originals are saved because the orientation loop mutates the move and
                    // must be undone when nothing better is found.
                    var originalRotationDelta = move.RotationDeltaDegrees;
                    var originalDelta = move.Delta;
                    var others = moves.Where(candidate => !ReferenceEquals(candidate, move)).ToList();
                    // Neighbour shapes are fixed at their current bounds for this piece's whole
                    // search.
                    var placedShapes = others
                        .Select(other => BuildNestingPlacedShape(other, other.PlannedBounds))
                        .ToList();
                    var otherBounds = GetPlannedMovesBounds(others);
                    // The reference score is the compactness of the layout with the piece left
                    // where it is; a candidate must beat it.
                    var referenceScore = ScoreCompactNestingBounds(
                        otherBounds.IsEmpty ? move.PlannedBounds : Rect.Union(otherBounds, move.PlannedBounds),
                        workspaceBounds);

                    var bestScore = referenceScore;
                    var bestRotationDelta = originalRotationDelta;
                    var bestDelta = originalDelta;

                    // Unlike the reinsertion stage, which takes the first 10, this stage tries
                    // every orientation offered.
                    foreach (var orientation in OrderNestingOrientationsForPacking(move, otherBounds, workspaceBounds))
                    {
                        if (Environment.TickCount64 >= deadlineTick)
                            break;

                        // Temporarily evaluate the item in this orientation.
                        move.RotationDeltaDegrees = orientation.RotationDeltaDegrees;
                        var candidateBounds = move.LayoutBounds;
                        // An orientation that collapses the piece to zero width or height cannot
                        // be placed.
                        if (candidateBounds.Width <= 0.0001 || candidateBounds.Height <= 0.0001)
                            continue;

                        foreach (var point in BuildRepairNestingCandidatePoints(
                            move,
                            placedShapes,
                            otherBounds,
                            workspaceBounds,
                            candidateBounds,
                            spacing))
                        {
                            if (Environment.TickCount64 >= deadlineTick)
                                break;

                            var placed = new Rect(point.X, point.Y, candidateBounds.Width, candidateBounds.Height);
                            if (!ShapeAwareCandidateFits(move, placed, placedShapes, workspaceBounds, spacing))
                                continue;

                            // The compactness score rewards a smaller
                            // combined bounding box. This tiny extra bias
                            // breaks ties toward the top/left.
                            var compactness = ScoreCompactNestingBounds(
                                otherBounds.IsEmpty ? placed : Rect.Union(otherBounds, placed),
                                workspaceBounds)
                                + ((placed.Top - workspaceBounds.Top) * 0.002)
                                + ((placed.Left - workspaceBounds.Left) * 0.0002);

                            if (compactness < bestScore)
                            {
                                bestScore = compactness;
                                bestRotationDelta = orientation.RotationDeltaDegrees;
                                // Delta is the shift from the piece's unmoved layout bounds at
                                // this rotation to the chosen point, so it pairs only with
                                // bestRotationDelta.
                                bestDelta = new Vector(
                                    placed.Left - candidateBounds.Left,
                                    placed.Top - candidateBounds.Top);
                            }
                        }
                    }

                    // The tolerance is the larger of 0.1 and 0.01 % of the reference. For example,
                    // a reference of 50000 needs a best below 49995, so near-equal placements do
                    // not churn the layout.
                    var tolerance = Math.Max(0.1, referenceScore * 0.0001);
                    if (bestScore < referenceScore - tolerance)
                    {
                        move.RotationDeltaDegrees = bestRotationDelta;
                        move.Delta = bestDelta;
                        improvedThisPass = true;
                        changedAnything = true;
                    }
                    else
                    {
                        // Restoring is needed because the loop left the piece at the last
                        // orientation it tried.
                        move.RotationDeltaDegrees = originalRotationDelta;
                        move.Delta = originalDelta;
                    }
                }

                // A pass with no accepted move would repeat identically, so the loop stops.
                if (!improvedThisPass)
                    break;

                // Moving pieces can leave empty margin at the top or left; re-anchoring shifts the
                // whole group back before the next pass.
                AnchorPlannedMovesToWorkspace(moves, workspaceBounds, NestingAnchorMode.TopLeft);
            }

            return changedAnything;
        }

        /// <summary>
        /// Returns top-left positions for a piece of the given layout size, deduplicated and
        /// clamped into the workspace. They come from the workspace corner, from the union of the
        /// other pieces' bounds, from each neighbour's bounds, and finally from the shape-aware
        /// enumerator. The ShapeAwareNestingRepairMaxCandidates cap is checked only while the
        /// enumerated points are appended.
        /// </summary>
        private static IReadOnlyList<Point> BuildRepairNestingCandidatePoints(
            PlannedSelectionMove move,
            IReadOnlyList<NestingPlacedShape> placedShapes,
            Rect otherBounds,
            Rect workspaceBounds,
            Rect layoutBounds,
            double spacing)
        {
            // Keep this faster than EnumerateShapeAwareNestingCandidatePoints:
            // these candidates are refined angle-by-angle.
            var candidates = new List<Point>(ShapeAwareNestingRepairMaxCandidates);
            // Points are deduplicated on a 0.01-unit grid.
            var seen = new HashSet<(long X, long Y)>();

            void add(double x, double y)
            {
                var clampedX = Math.Clamp(x, workspaceBounds.Left, workspaceBounds.Right - layoutBounds.Width);
                var clampedY = Math.Clamp(y, workspaceBounds.Top, workspaceBounds.Bottom - layoutBounds.Height);
                if (clampedX < workspaceBounds.Left - 0.0001 || clampedX > workspaceBounds.Right - layoutBounds.Width + 0.0001 ||
                    clampedY < workspaceBounds.Top - 0.0001 || clampedY > workspaceBounds.Bottom - layoutBounds.Height + 0.0001)
                    return;

                // For example, x = 12.3456 becomes 1234.56 and rounds to 1235, so points closer
                // than about 0.005 merge.
                var quantized = ((long)Math.Round(clampedX * 100d), (long)Math.Round(clampedY * 100d));
                if (!seen.Add(quantized))
                    return;

                candidates.Add(new Point(clampedX, clampedY));
            }

            // The workspace corner goes first, so it is always the first candidate tried.
            add(workspaceBounds.Left, workspaceBounds.Top);
            if (!otherBounds.IsEmpty)
            {
                // Slots one spacing below or right of the others' union, aligned with its left,
                // right, top or bottom edge, plus the union's inner corners.
                var belowOthers = otherBounds.Bottom + spacing;
                var rightOfOthers = otherBounds.Right + spacing;
                add(workspaceBounds.Left, belowOthers);
                add(otherBounds.Left, belowOthers);
                add(otherBounds.Right - layoutBounds.Width, belowOthers);
                add(rightOfOthers, workspaceBounds.Top);
                add(rightOfOthers, otherBounds.Top);
                add(rightOfOthers, otherBounds.Bottom - layoutBounds.Height);
                add(otherBounds.Left, otherBounds.Top);
                add(otherBounds.Right - layoutBounds.Width, otherBounds.Top);
                add(otherBounds.Left, otherBounds.Bottom - layoutBounds.Height);
            }

            // Repeats the below and right slots for each neighbour's own bounds, so pieces can
            // tuck beside single shapes rather than only the whole group.
            foreach (var placedShape in placedShapes)
            {
                var bounds = placedShape.Bounds;
                var below = bounds.Bottom + spacing;
                var right = bounds.Right + spacing;
                add(workspaceBounds.Left, below);
                add(bounds.Left, below);
                add(bounds.Right - layoutBounds.Width, below);
                add(right, workspaceBounds.Top);
                add(right, bounds.Top);
                add(right, bounds.Bottom - layoutBounds.Height);
            }

            // Shape-aware points are appended until the cap is reached; points already seen or
            // clamped to duplicates do not add to the count.
            foreach (var point in EnumerateShapeAwareNestingCandidatePoints(move, placedShapes, workspaceBounds, layoutBounds, spacing))
            {
                add(point.X, point.Y);
                if (candidates.Count >= ShapeAwareNestingRepairMaxCandidates)
                    break;
            }

            return candidates;
        }

        /// <summary>
        /// Lifts the smallest pieces and tries to reinsert them into remaining waste, over up to
        /// two passes. It needs at least three moves and returns true if any piece moved.
        /// </summary>
        private static bool ImproveNestingByReinsertingSmallPieces(
            List<PlannedSelectionMove> moves,
            Rect workspaceBounds,
            double spacing,
            long deadlineTick)
        {
            if (moves.Count < 3)
                return false;

            AnchorPlannedMovesToWorkspace(moves, workspaceBounds, NestingAnchorMode.TopLeft);
            var changedAnything = false;

            // Two passes are enough because each accepted move changes the
            // shape of the holes. Later passes can then relocate the small
            // pieces that unlocked the bigger improvement.
            for (var pass = 0; pass < 2; pass++)
            {
                if (Environment.TickCount64 >= deadlineTick)
                    break;

                var totalBounds = GetPlannedMovesBounds(moves);
                // Pieces are sorted by area, then by longest side. The count is
                // min(ShapeAwareNestingHoleFillMaxItemsPerPass, max(8, n / 2)); for example, 40
                // moves give max(8, 20) = 20 before the cap.
                var repairCandidates = moves
                    .OrderBy(move => move.PlannedBounds.Width * move.PlannedBounds.Height)
                    .ThenBy(move => Math.Max(move.PlannedBounds.Width, move.PlannedBounds.Height))
                    .Take(Math.Min(ShapeAwareNestingHoleFillMaxItemsPerPass, Math.Max(8, moves.Count / 2)))
                    .ToList();

                var improvedThisPass = false;
                foreach (var move in repairCandidates)
                {
                    if (Environment.TickCount64 >= deadlineTick)
                        break;

                    var originalRotationDelta = move.RotationDeltaDegrees;
                    var originalDelta = move.Delta;
                    var originalPlacedBounds = move.PlannedBounds;
                    var others = moves.Where(candidate => !ReferenceEquals(candidate, move)).ToList();
                    var placedShapes = others
                        .Select(other => BuildNestingPlacedShape(other, other.PlannedBounds))
                        .ToList();
                    var otherBounds = GetPlannedMovesBounds(others);
                    // The reference uses the same scoring function at the piece's current
                    // position, so candidates are compared like for like, including the contact
                    // reward.
                    var referenceScore = ScoreNestingReinsertCandidate(totalBounds, originalPlacedBounds, placedShapes, workspaceBounds, spacing);
                    var bestScore = referenceScore;
                    var bestRotationDelta = originalRotationDelta;
                    var bestDelta = originalDelta;

                    // Only the first 10 orientations from
                    // OrderNestingOrientationsForPacking are tried here.
                    foreach (var orientation in OrderNestingOrientationsForPacking(move, otherBounds, workspaceBounds).Take(10))
                    {
                        if (Environment.TickCount64 >= deadlineTick)
                            break;

                        move.RotationDeltaDegrees = orientation.RotationDeltaDegrees;
                        var candidateBounds = move.LayoutBounds;
                        if (candidateBounds.Width <= 0.0001 || candidateBounds.Height <= 0.0001)
                            continue;

                        foreach (var point in BuildRepairNestingCandidatePoints(move, placedShapes, otherBounds, workspaceBounds, candidateBounds, spacing))
                        {
                            if (Environment.TickCount64 >= deadlineTick)
                                break;

                            var placed = new Rect(point.X, point.Y, candidateBounds.Width, candidateBounds.Height);
                            if (!ShapeAwareCandidateFits(move, placed, placedShapes, workspaceBounds, spacing))
                                continue;

                            var combined = otherBounds.IsEmpty ? placed : Rect.Union(otherBounds, placed);
                            // A placement that grows both the total width and height is rejected
                            // outright; growing only one of them is still allowed and left to the
                            // score.
                            if (combined.Width > totalBounds.Width + 0.01 && combined.Height > totalBounds.Height + 0.01)
                                continue;

                            var score = ScoreNestingReinsertCandidate(combined, placed, placedShapes, workspaceBounds, spacing);
                            if (score < bestScore)
                            {
                                bestScore = score;
                                bestRotationDelta = orientation.RotationDeltaDegrees;
                                bestDelta = new Vector(placed.Left - candidateBounds.Left, placed.Top - candidateBounds.Top);
                            }
                        }
                    }

                    // The relative term, 1e-7 of the reference, matters only for scores above
                    // about 100000; below that the 0.01 floor applies.
                    var tolerance = Math.Max(0.01, Math.Abs(referenceScore) * 0.0000001);
                    if (bestScore < referenceScore - tolerance)
                    {
                        move.RotationDeltaDegrees = bestRotationDelta;
                        move.Delta = bestDelta;
                        improvedThisPass = true;
                        changedAnything = true;
                        // Total bounds are refreshed after acceptance so that later pieces'
                        // reference scores and growth checks see the new layout.
                        totalBounds = GetPlannedMovesBounds(moves);
                    }
                    else
                    {
                        move.RotationDeltaDegrees = originalRotationDelta;
                        move.Delta = originalDelta;
                    }
                }

                if (!improvedThisPass)
                    break;

                AnchorPlannedMovesToWorkspace(moves, workspaceBounds, NestingAnchorMode.TopLeft);
            }

            return changedAnything;
        }

        /// <summary>
        /// Lower is better. Area compactness is scaled by 1000 so that it dominates; each mm down
        /// from the top adds 0.25, each mm right adds 0.025, and each mm of contact subtracts 0.15.
        /// For example, 10 mm lower costs 2.5, while 100 mm of contact saves 15.
        /// </summary>
        private static double ScoreNestingReinsertCandidate(
            Rect combinedBounds,
            Rect candidateBounds,
            IReadOnlyList<NestingPlacedShape> placedShapes,
            Rect workspaceBounds,
            double spacing)
        {
            var areaScore = ScoreCompactNestingBounds(combinedBounds, workspaceBounds);

            // Slight preference for top/left if two scores are close. It is
            // intentionally tiny so it cannot override material compactness.
            var placementBias = ((candidateBounds.Top - workspaceBounds.Top) * 0.25)
                + ((candidateBounds.Left - workspaceBounds.Left) * 0.025);
            var contactReward = CalculateNestingContactReward(candidateBounds, placedShapes, workspaceBounds, spacing);
            return areaScore * 1000d + placementBias - (contactReward * 0.15);
        }

        /// <summary>
        /// Sums contact length in millimetres. It adds the width for touching the workspace top and
        /// the height for touching its left. It also adds the overlap with each neighbour whose gap
        /// equals spacing within 0.08.
        /// </summary>
        private static double CalculateNestingContactReward(
            Rect candidateBounds,
            IReadOnlyList<NestingPlacedShape> placedShapes,
            Rect workspaceBounds,
            double spacing)
        {
            var reward = 0d;

            // The 0.08 tolerance absorbs rounding from earlier placement arithmetic.
            if (Math.Abs(candidateBounds.Top - workspaceBounds.Top) <= 0.08)
                reward += candidateBounds.Width;
            if (Math.Abs(candidateBounds.Left - workspaceBounds.Left) <= 0.08)
                reward += candidateBounds.Height;

            foreach (var shape in placedShapes)
            {
                var other = shape.Bounds;
                // Overlaps are the shared extent along each axis, clipped at zero. For example, a
                // candidate spanning x 10–40 and a neighbour spanning x 30–70 give 10.
                var horizontalOverlap = Math.Max(0d, Math.Min(candidateBounds.Right, other.Right) - Math.Max(candidateBounds.Left, other.Left));
                var verticalOverlap = Math.Max(0d, Math.Min(candidateBounds.Bottom, other.Bottom) - Math.Max(candidateBounds.Top, other.Top));

                // For example, with spacing 2, a candidate bottom of 50 and a neighbour top of 52
                // match, so the horizontal overlap is added.
                if (horizontalOverlap > 0 && (
                    Math.Abs(candidateBounds.Bottom + spacing - other.Top) <= 0.08 ||
                    Math.Abs(other.Bottom + spacing - candidateBounds.Top) <= 0.08))
                    reward += horizontalOverlap;

                if (verticalOverlap > 0 && (
                    Math.Abs(candidateBounds.Right + spacing - other.Left) <= 0.08 ||
                    Math.Abs(other.Right + spacing - candidateBounds.Left) <= 0.08))
                    reward += verticalOverlap;
            }

            return reward;
        }

        /// <summary>
        /// Slides pieces toward the top, then toward the left, through TrySlideNestingMove, over up
        /// to seven passes within the deadline. It stops early when a pass changes nothing and
        /// returns true if any pass did.
        /// </summary>
        private static bool ApplyDirectionalNestingCompaction(
            List<PlannedSelectionMove> moves,
            Rect workspaceBounds,
            double spacing,
            long deadlineTick)
        {
            if (moves.Count < 2)
                return false;

            AnchorPlannedMovesToWorkspace(moves, workspaceBounds, NestingAnchorMode.TopLeft);
            var changedAnything = false;

            for (var pass = 0; pass < 7; pass++)
            {
                if (Environment.TickCount64 >= deadlineTick)
                    break;

                var changed = false;

                // The order is snapshotted with ToList before sliding changes the bounds used as
                // sort keys. Pieces nearer the top are tried first.
                foreach (var move in moves.OrderBy(candidate => candidate.PlannedBounds.Top).ThenBy(candidate => candidate.PlannedBounds.Left).ToList())
                {
                    if (Environment.TickCount64 >= deadlineTick)
                        break;

                    // The |= keeps every piece being tried after an earlier success.
                    changed |= TrySlideNestingMove(move, moves, workspaceBounds, spacing, towardTop: true);
                }

                // The left-slide pass orders by Left then Top, so pieces nearer the left edge are
                // tried first.
                foreach (var move in moves.OrderBy(candidate => candidate.PlannedBounds.Left).ThenBy(candidate => candidate.PlannedBounds.Top).ToList())
                {
                    if (Environment.TickCount64 >= deadlineTick)
                        break;

                    changed |= TrySlideNestingMove(move, moves, workspaceBounds, spacing, towardTop: false);
                }

                if (!changed)
                    break;

                changedAnything = true;
                // Re-anchoring keeps the group at the top-left before the next pass slides again.
                AnchorPlannedMovesToWorkspace(moves, workspaceBounds, NestingAnchorMode.TopLeft);
            }

            return changedAnything;
        }
    }
}
