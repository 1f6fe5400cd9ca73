/*
 * Plans where a selection of items goes when nested into a workspace rectangle, and records each
 * item's result as a Delta and rotation on its PlannedSelectionMove. The main search tries layouts
 * anchored on up to three long, thin items, then a set of fixed and seeded item orderings, all
 * within one shared 7-second budget. Each attempt is packed greedily by
 * ApplyShapeAwareNestingLayout under its own deadline. Attempts work on cloned moves with zero
 * delta, are anchored to the workspace, then checked for fit and scored, and a layout that fits
 * always beats one that does not. Separate helpers choose quarter-turn rotations and pack items in
 * shelf rows or columns, and TrySlideNestingMove pushes one placed move toward the top or left.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaImage = System.Windows.Controls.Image;
using MediaPath = System.Windows.Shapes.Path;
using MediaPen = System.Windows.Media.Pen;
using MediaRectangle = System.Windows.Shapes.Rectangle;
using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using DrawingColor = System.Drawing.Color;
using SystemPoint = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace Mitania
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Slides one move along a single axis toward the top or left. The other moves are held at
        /// their planned positions. Candidate stops are the workspace edge, just past the far edge
        /// of each other shape plus spacing, and just before its near edge. Only stops that lie
        /// farther than the current position are tried, lowest first, so the first one that fits is
        /// the largest move. Example: current top 100, a shape with bottom 40, spacing 5, workspace
        /// top 0: 0 is tried first, then 45. Returns false and leaves Delta unchanged if nothing
        /// farther fits.
        /// </summary>
        private static bool TrySlideNestingMove(
            PlannedSelectionMove move,
            IReadOnlyList<PlannedSelectionMove> allMoves,
            Rect workspaceBounds,
            double spacing,
            bool towardTop)
        {
            // The candidate keeps the PlannedBounds position on the axis that does not move and
            // takes its size from LayoutBounds. Delta is later measured from the LayoutBounds
            // corner.
            Rect plannedBounds = move.PlannedBounds;
            Rect layoutBounds = move.LayoutBounds;
            if (plannedBounds.IsEmpty || layoutBounds.IsEmpty)
            {
                return false;
            }

            // ReferenceEquals leaves out only the move being slid, so every other move acts as an
            // obstacle at its current planned bounds.
            List<NestingPlacedShape> placedShapes = allMoves
                .Where(candidate => !ReferenceEquals(candidate, move))
                .Select(candidate => BuildNestingPlacedShape(candidate, candidate.PlannedBounds))
                .ToList();
            List<double> candidateAxisValues = new List<double>();
            if (towardTop)
            {
                candidateAxisValues.Add(workspaceBounds.Top);
                foreach (NestingPlacedShape placedShape in placedShapes)
                {
                    candidateAxisValues.Add(placedShape.Bounds.Bottom + spacing);
                    // This is the position that places the item fully above the other shape, with
                    // a gap of spacing between them.
                    candidateAxisValues.Add(placedShape.Bounds.Top - layoutBounds.Height - spacing);
                }
            }
            else
            {
                candidateAxisValues.Add(workspaceBounds.Left);
                foreach (NestingPlacedShape placedShape in placedShapes)
                {
                    candidateAxisValues.Add(placedShape.Bounds.Right + spacing);
                    candidateAxisValues.Add(placedShape.Bounds.Left - layoutBounds.Width - spacing);
                }
            }

            double currentAxis = towardTop ? plannedBounds.Top : plannedBounds.Left;
            double bestAxis = currentAxis;
            // The 0.001 tolerance drops stops that equal the current position. Distinct removes
            // near-duplicate values, and ascending order puts the farthest stop first, so break
            // ends the loop on the biggest move that fits.
            foreach (double candidateAxis in candidateAxisValues
                         .Where(value => value < currentAxis - 0.001)
                         .Distinct(NestingDoubleComparer.Instance)
                         .OrderBy(value => value))
            {
                Rect candidateBounds = towardTop
                    ? new Rect(plannedBounds.Left, candidateAxis, layoutBounds.Width, layoutBounds.Height)
                    : new Rect(candidateAxis, plannedBounds.Top, layoutBounds.Width, layoutBounds.Height);
                if (!ShapeAwareCandidateFits(move, candidateBounds, placedShapes, workspaceBounds, spacing))
                {
                    continue;
                }

                bestAxis = candidateAxis;
                break;
            }

            // No farther stop passed ShapeAwareCandidateFits, so the move stays where it is.
            if (bestAxis >= currentAxis - 0.001)
            {
                return false;
            }

            Rect slidBounds = towardTop
                ? new Rect(plannedBounds.Left, bestAxis, layoutBounds.Width, layoutBounds.Height)
                : new Rect(bestAxis, plannedBounds.Top, layoutBounds.Width, layoutBounds.Height);
            // Only one component of the new delta changes in value, because the other coordinate
            // was copied from PlannedBounds.
            move.Delta = new Vector(slidBounds.Left - layoutBounds.Left, slidBounds.Top - layoutBounds.Top);
            return true;
        }

        /// <summary>
        /// Lower scores are better, and empty bounds score infinity. Any workspace overflow is
        /// multiplied by 1,000,000, so overflow outweighs every compactness term. Example: bounds
        /// 100x50 in a workspace 200 wide with no overflow give area 5000 + height bias
        /// 50*200*0.035 = 350 + (100+50)*0.25 = 37.5 + 100*0.10 = 10, for a total of 5397.5.
        /// </summary>
        private static double ScoreCompactNestingBounds(Rect bounds, Rect workspaceBounds)
        {
            if (bounds.IsEmpty)
            {
                return double.PositiveInfinity;
            }

            double usedArea = GetNestingRectArea(bounds);
            double perimeter = bounds.Width + bounds.Height;
            double longestSide = Math.Max(bounds.Width, bounds.Height);
            double overflow = CalculateWorkspaceOverflow(bounds, workspaceBounds);
            double lowerHeightBias = bounds.Height * Math.Max(1.0, workspaceBounds.Width) * 0.035;
            return usedArea + lowerHeightBias + (perimeter * 0.25) + (longestSide * 0.10) + (overflow * 1000000.0);
        }

        /// <summary>
        /// Empty bounds give 0, and negative sides are clamped to 0 so the area is never negative.
        /// </summary>
        private static double GetNestingRectArea(Rect bounds)
        {
            return bounds.IsEmpty
                ? 0.0
                : Math.Max(0.0, bounds.Width) * Math.Max(0.0, bounds.Height);
        }

        /// <summary>
        /// Gives long, thin items a high rank. The aspect ratio is capped at 20, and the short side
        /// is floored at 0.01 so a zero-width item cannot divide by zero. Example: 200x10 gives
        /// aspect 20 and a priority of 200*21 = 4200, while 100x100 gives 100*2 = 200.
        /// </summary>
        private static double GetNestingLongThinPriority(PlannedSelectionMove move)
        {
            double longSide = Math.Max(move.OriginalBounds.Width, move.OriginalBounds.Height);
            double shortSide = Math.Max(0.01, Math.Min(move.OriginalBounds.Width, move.OriginalBounds.Height));
            double aspect = Math.Min(20.0, longSide / shortSide);
            return longSide * (1.0 + aspect);
        }

        /// <summary>
        /// Returns the best layout found, or null when there are no moves, more than 96 moves, or
        /// no attempt could be packed. bestScore and bestFits describe the returned layout; they
        /// stay at infinity and false when the result is null. All attempts share one deadline 7000
        /// ms from the start, measured with Environment.TickCount64.
        /// </summary>
        private static List<PlannedSelectionMove>? BuildBestBoundedShapeAwareNestingLayout(
            IReadOnlyList<PlannedSelectionMove> sourceMoves,
            Rect workspaceBounds,
            NestingAnchorMode anchorMode,
            double spacing,
            out double bestScore,
            out bool bestFits)
        {
            bestScore = double.PositiveInfinity;
            bestFits = false;
            if (sourceMoves.Count == 0 || sourceMoves.Count > 96)
            {
                return null;
            }

            long deadlineTick = Environment.TickCount64 + 7000;
            List<PlannedSelectionMove>? bestMoves = null;
            // Anchor phase: each long-strip attempt gets at most 1100 ms, and none may run past
            // the shared deadline.
            foreach (int anchorIndex in GetLongStripNestingAnchorIndexes(sourceMoves, workspaceBounds))
            {
                long remainingTicks = Environment.TickCount64;
                if (remainingTicks >= deadlineTick)
                {
                    break;
                }

                long anchorDeadlineTick = Math.Min(deadlineTick, remainingTicks + 1100);
                List<PlannedSelectionMove>? anchoredMoves = BuildLongStripAnchoredNestingLayout(
                    sourceMoves,
                    anchorIndex,
                    workspaceBounds,
                    spacing,
                    anchorDeadlineTick);
                if (anchoredMoves is null)
                {
                    continue;
                }

                // The layout is anchored before the fit check and scoring, so both judge the final
                // position.
                AnchorPlannedMovesToWorkspace(anchoredMoves, workspaceBounds, anchorMode);
                bool anchoredFits = PlannedMovesFitWithinWorkspace(anchoredMoves, workspaceBounds);
                double anchoredScore = ScoreNestingLayout(anchoredMoves, workspaceBounds, NestingLayoutStrategy.ShapeAwareBestFit);
                if (ShouldReplaceNestingCandidate(anchoredFits, anchoredScore, bestFits, bestScore))
                {
                    bestMoves = anchoredMoves;
                    bestScore = anchoredScore;
                    bestFits = anchoredFits;
                }
            }

            // Ordering phase: this runs with whatever time the anchor phase left over. The best
            // result so far carries across both phases.
            List<List<PlannedSelectionMove>> orderings = BuildShapeAwareNestingOrderings(sourceMoves);
            for (int orderingIndex = 0; orderingIndex < orderings.Count; orderingIndex++)
            {
                long remainingTicks = Environment.TickCount64;
                if (remainingTicks >= deadlineTick)
                {
                    break;
                }

                // The remaining time is split evenly across the orderings still to run, with a
                // floor of 400 ms, but an attempt never runs past the shared deadline. Example: 10
                // orderings with 5000 ms left gives 500 ms each. At index 8 with 300 ms left, the
                // floor gives 400 ms, but the deadline caps it at 300 ms.
                int remainingOrderings = Math.Max(1, orderings.Count - orderingIndex);
                long remainingTimeMs = Math.Max(1, deadlineTick - remainingTicks);
                long perOrderingLimitMs = Math.Max(400, remainingTimeMs / remainingOrderings);
                long orderingDeadlineTick = Math.Min(deadlineTick, remainingTicks + perOrderingLimitMs);
                // Each ordering packs fresh move objects with zero delta, so the Delta and
                // rotation written during one attempt do not carry into the next.
                List<PlannedSelectionMove> candidateMoves = ClonePlannedMoves(orderings[orderingIndex]);
                if (!ApplyShapeAwareNestingLayout(candidateMoves, workspaceBounds, spacing, orderingDeadlineTick))
                {
                    continue;
                }

                AnchorPlannedMovesToWorkspace(candidateMoves, workspaceBounds, anchorMode);
                bool candidateFits = PlannedMovesFitWithinWorkspace(candidateMoves, workspaceBounds);
                double candidateScore = ScoreNestingLayout(candidateMoves, workspaceBounds, NestingLayoutStrategy.ShapeAwareBestFit);
                if (ShouldReplaceNestingCandidate(candidateFits, candidateScore, bestFits, bestScore))
                {
                    bestMoves = candidateMoves;
                    bestScore = candidateScore;
                    bestFits = candidateFits;
                }
            }

            return bestMoves;
        }

        /// <summary>
        /// Builds ten orderings. Six are fixed rankings: long-thin priority, area, longest side,
        /// width plus height, aspect ratio, and contour availability with point count. Four are
        /// seeded pseudo-random shuffles. Most rankings break ties by area, largest first.
        /// </summary>
        private static List<List<PlannedSelectionMove>> BuildShapeAwareNestingOrderings(
            IReadOnlyList<PlannedSelectionMove> sourceMoves)
        {
            List<List<PlannedSelectionMove>> orderings = new List<List<PlannedSelectionMove>>
            {
                sourceMoves.OrderByDescending(GetNestingLongThinPriority).ThenByDescending(move => move.OriginalBounds.Width * move.OriginalBounds.Height).ToList(),
                sourceMoves.OrderByDescending(move => move.OriginalBounds.Width * move.OriginalBounds.Height).ThenByDescending(GetNestingLongThinPriority).ToList(),
                sourceMoves.OrderByDescending(move => Math.Max(move.OriginalBounds.Width, move.OriginalBounds.Height))
                    .ThenByDescending(move => move.OriginalBounds.Width * move.OriginalBounds.Height)
                    .ToList(),
                sourceMoves.OrderByDescending(move => move.OriginalBounds.Width + move.OriginalBounds.Height)
                    .ThenByDescending(move => move.OriginalBounds.Width * move.OriginalBounds.Height)
                    .ToList(),
                sourceMoves.OrderByDescending(move => GetNestingAspectRatio(move.OriginalBounds))
                    .ThenByDescending(move => move.OriginalBounds.Width * move.OriginalBounds.Height)
                    .ToList(),
                sourceMoves.OrderByDescending(move => CanUseShapeAwareNestingContour(move))
                    .ThenByDescending(move => move.CurrentOrientation.ContourPoints?.Count ?? 0)
                    .ThenByDescending(move => move.OriginalBounds.Width * move.OriginalBounds.Height)
                    .ToList()
            };

            // The seed is copied into a local so the lambda captures this iteration's value. Each
            // seed gives a different but repeatable order for the same input.
            for (int seed = 1; seed <= 4; seed++)
            {
                int localSeed = seed;
                orderings.Add(sourceMoves
                    .Select((move, index) => new
                    {
                        Move = move,
                        DeterministicKey = GetDeterministicNestingOrderKey(move, index, localSeed)
                    })
                    .OrderBy(entry => entry.DeterministicKey)
                    .ThenByDescending(entry => GetNestingLongThinPriority(entry.Move))
                    .Select(entry => entry.Move)
                    .ToList());
            }

            return orderings;
        }

        /// <summary>
        /// Mixes the index, seed, and size into a hash using FNV-1a style offset and prime
        /// constants. Width and height are rounded to hundredths, so tiny size differences give the
        /// same key. unchecked lets the multiplications wrap, and the final mask clears the sign
        /// bit so keys are never negative.
        /// </summary>
        private static long GetDeterministicNestingOrderKey(PlannedSelectionMove move, int index, int seed)
        {
            unchecked
            {
                long value = 1469598103934665603L;
                value = (value ^ (index + 1)) * 1099511628211L;
                value = (value ^ seed) * 1099511628211L;
                value = (value ^ (long)Math.Round(move.OriginalBounds.Width * 100.0)) * 1099511628211L;
                value = (value ^ (long)Math.Round(move.OriginalBounds.Height * 100.0)) * 1099511628211L;
                return value & long.MaxValue;
            }
        }

        /// <summary>
        /// A fitting candidate beats a non-fitting best. When both have the same fit status, only a
        /// strictly lower score replaces the best, so ties keep the earlier layout. Because
        /// bestFits starts false and bestScore at infinity, the first candidate with a finite score
        /// is accepted.
        /// </summary>
        private static bool ShouldReplaceNestingCandidate(
            bool candidateFits,
            double candidateScore,
            bool bestFits,
            double bestScore)
        {
            return (candidateFits && !bestFits) || (candidateFits == bestFits && candidateScore < bestScore);
        }

        /// <summary>
        /// Picks up to three anchor candidates, highest long-thin priority first. An item qualifies
        /// when its aspect ratio is at least 3.25 and its long side is at least 28% of the
        /// workspace width, with a minimum of 20. Example: a workspace 500 wide needs a long side
        /// of at least 140. The result is materialised with ToList.
        /// </summary>
        private static IEnumerable<int> GetLongStripNestingAnchorIndexes(
            IReadOnlyList<PlannedSelectionMove> sourceMoves,
            Rect workspaceBounds)
        {
            double minimumUsefulLength = Math.Max(20.0, workspaceBounds.Width * 0.28);
            return sourceMoves
                .Select((move, index) => new
                {
                    Index = index,
                    LongSide = Math.Max(move.OriginalBounds.Width, move.OriginalBounds.Height),
                    Aspect = GetNestingAspectRatio(move.OriginalBounds),
                    Priority = GetNestingLongThinPriority(move)
                })
                .Where(entry => entry.Aspect >= 3.25 && entry.LongSide >= minimumUsefulLength)
                .OrderByDescending(entry => entry.Priority)
                .Take(3)
                .Select(entry => entry.Index)
                .ToList();
        }

        /// <summary>
        /// The short side is floored at 0.01, so a degenerate rectangle gives a very large ratio
        /// instead of dividing by zero.
        /// </summary>
        private static double GetNestingAspectRatio(Rect bounds)
        {
            double longSide = Math.Max(bounds.Width, bounds.Height);
            double shortSide = Math.Max(0.01, Math.Min(bounds.Width, bounds.Height));
            return longSide / shortSide;
        }

        /// <summary>
        /// Places one long item first in a fixed orientation, then packs the rest around it. The
        /// anchor's orientation is the one that fits the workspace with the smallest height, with
        /// the greater width breaking ties. The other items follow in long-thin priority order.
        /// Returns null if the index is out of range, no orientation fits, or packing fails.
        /// </summary>
        private static List<PlannedSelectionMove>? BuildLongStripAnchoredNestingLayout(
            IReadOnlyList<PlannedSelectionMove> sourceMoves,
            int anchorIndex,
            Rect workspaceBounds,
            double spacing,
            long deadlineTick)
        {
            if (anchorIndex < 0 || anchorIndex >= sourceMoves.Count)
            {
                return null;
            }

            List<PlannedSelectionMove> candidateMoves = ClonePlannedMoves(sourceMoves);
            PlannedSelectionMove anchor = candidateMoves[anchorIndex];
            NestingOrientation? fittingLongOrientation = anchor.NestingOrientations
                .Where(orientation => orientation.Bounds.Width <= workspaceBounds.Width + 0.0001
                    && orientation.Bounds.Height <= workspaceBounds.Height + 0.0001)
                .OrderBy(orientation => orientation.Bounds.Height)
                .ThenByDescending(orientation => orientation.Bounds.Width)
                .FirstOrDefault();
            if (fittingLongOrientation is null)
            {
                return null;
            }

            // The rebuilt anchor is given only the chosen orientation, so the packer cannot turn
            // it into a different one.
            PlannedSelectionMove anchoredCandidate = new PlannedSelectionMove(
                anchor.Items,
                anchor.OriginalBounds,
                new Vector(0.0, 0.0),
                new[] { fittingLongOrientation });
            List<PlannedSelectionMove> ordered = new List<PlannedSelectionMove>
            {
                anchoredCandidate
            };
            ordered.AddRange(candidateMoves
                .Where((move, index) => index != anchorIndex)
                .OrderByDescending(GetNestingLongThinPriority)
                .ThenByDescending(move => move.OriginalBounds.Width * move.OriginalBounds.Height));

            return ApplyShapeAwareNestingLayout(ordered, workspaceBounds, spacing, deadlineTick)
                ? ordered
                : null;
        }

        /// <summary>
        /// Copies Items, OriginalBounds and NestingOrientations into new move objects with zero
        /// delta. Rotation and placement are left for the caller to set.
        /// </summary>
        private static List<PlannedSelectionMove> ClonePlannedMoves(IEnumerable<PlannedSelectionMove> moves)
        {
            return moves.Select(move => new PlannedSelectionMove(
                    move.Items,
                    move.OriginalBounds,
                    new Vector(0.0, 0.0),
                    move.NestingOrientations))
                .ToList();
        }

        /// <summary>
        /// Sets RotateQuarterTurn on each move from the chosen strategy. A move without
        /// QuarterTurnBounds is never rotated. The wide and tall rules only rotate when the turn
        /// does not make that side longer. Example: a move of 80x30 with quarter-turn bounds of
        /// 30x80 under RotateWideItems rotates, because 30 &lt;= 80.
        /// </summary>
        private static void ApplyNestingRotationStrategy(
            List<PlannedSelectionMove> moves,
            NestingRotationStrategy strategy,
            bool horizontalRows)
        {
            foreach (PlannedSelectionMove move in moves)
            {
                if (move.QuarterTurnBounds is null)
                {
                    move.RotateQuarterTurn = false;
                    continue;
                }

                Rect original = move.OriginalBounds;
                Rect quarterTurned = move.QuarterTurnBounds.Value;
                move.RotateQuarterTurn = strategy switch
                {
                    NestingRotationStrategy.RotateAll => true,
                    NestingRotationStrategy.RotateWideItems => original.Width > original.Height && quarterTurned.Width <= original.Width,
                    NestingRotationStrategy.RotateTallItems => original.Height > original.Width && quarterTurned.Height <= original.Height,
                    NestingRotationStrategy.PreferNarrowForRows => horizontalRows && quarterTurned.Width < original.Width,
                    NestingRotationStrategy.PreferShortForColumns => !horizontalRows && quarterTurned.Height < original.Height,
                    _ => false
                };
            }
        }

        /// <summary>
        /// For rows, items are sorted by height, tallest first, then by width. For columns, they
        /// are sorted by width first, then by height. LayoutBounds is read here, so rotation
        /// choices must already be set.
        /// </summary>
        private static List<PlannedSelectionMove> ReorderForCurrentNestingOrientation(
            IEnumerable<PlannedSelectionMove> moves,
            bool horizontalRows)
        {
            return horizontalRows
                ? moves.OrderByDescending(move => move.LayoutBounds.Height).ThenByDescending(move => move.LayoutBounds.Width).ToList()
                : moves.OrderByDescending(move => move.LayoutBounds.Width).ThenByDescending(move => move.LayoutBounds.Height).ToList();
        }

        /// <summary>
        /// Packs items in shelves, either rows left to right or columns top to bottom. A new shelf
        /// starts when an item would cross the far edge. The shelf advances by the largest item
        /// extent on it plus spacing. Example for rows: left 0, right 100, spacing 5, widths 60
        /// then 50. The first item goes at x 0, moving currentX to 65. Since 65 + 50 &gt; 100, the
        /// second item wraps to a new row. Returns false only for an empty list. Items are not
        /// checked against the bottom or right edge.
        /// </summary>
        private static bool ApplyShelfNestingLayout(
            List<PlannedSelectionMove> ordered,
            Rect workspaceBounds,
            bool horizontalRows,
            double spacing)
        {
            if (ordered.Count == 0)
            {
                return false;
            }

            double currentX = workspaceBounds.Left;
            double currentY = workspaceBounds.Top;
            double shelfExtent = 0.0;
            foreach (PlannedSelectionMove move in ordered)
            {
                Rect bounds = move.LayoutBounds;
                double itemWidth = bounds.Width;
                double itemHeight = bounds.Height;

                if (horizontalRows)
                {
                    // Wrapping only happens when something is already on the shelf. An item wider
                    // than the workspace therefore sits alone at the start of a row instead of
                    // leaving an empty row behind it.
                    if (currentX > workspaceBounds.Left + 0.0001 && currentX + itemWidth > workspaceBounds.Right)
                    {
                        currentX = workspaceBounds.Left;
                        currentY += shelfExtent + spacing;
                        shelfExtent = 0.0;
                    }

                    move.Delta = new Vector(currentX - bounds.Left, currentY - bounds.Top);
                    currentX += itemWidth + spacing;
                    shelfExtent = Math.Max(shelfExtent, itemHeight);
                }
                else
                {
                    if (currentY > workspaceBounds.Top + 0.0001 && currentY + itemHeight > workspaceBounds.Bottom)
                    {
                        currentY = workspaceBounds.Top;
                        currentX += shelfExtent + spacing;
                        shelfExtent = 0.0;
                    }

                    move.Delta = new Vector(currentX - bounds.Left, currentY - bounds.Top);
                    currentY += itemHeight + spacing;
                    shelfExtent = Math.Max(shelfExtent, itemWidth);
                }
            }

            return true;
        }

        /// <summary>
        /// Places items greedily in the given order. For each item, every orientation and candidate
        /// point is tried, and the fitting placement with the lowest ScoreShapeAwarePlacement wins.
        /// That placement's rotation and delta are written back, and its shape becomes an obstacle
        /// for later items. If the deadline passes, the remaining items go to
        /// CompleteShapeAwareNestingFast, starting at the current index, with the shapes placed so
        /// far. Returns false for an empty list, a degenerate workspace, or an item that cannot be
        /// placed before the deadline.
        /// </summary>
        private static bool ApplyShapeAwareNestingLayout(
            List<PlannedSelectionMove> ordered,
            Rect workspaceBounds,
            double spacing,
            long deadlineTick)
        {
            if (ordered.Count == 0 || workspaceBounds.Width <= 0.0001 || workspaceBounds.Height <= 0.0001)
            {
                return false;
            }

            List<NestingPlacedShape> placedShapes = new List<NestingPlacedShape>();
            Rect usedBounds = Rect.Empty;
            for (int itemIndex = 0; itemIndex < ordered.Count; itemIndex++)
            {
                if (Environment.TickCount64 >= deadlineTick)
                {
                    return CompleteShapeAwareNestingFast(ordered, itemIndex, placedShapes, workspaceBounds, spacing, ref usedBounds);
                }

                PlannedSelectionMove move = ordered[itemIndex];
                Rect? bestBounds = null;
                double bestScore = double.PositiveInfinity;
                double bestRotationDeltaDegrees = 0.0;
                IEnumerable<NestingOrientation> orientations = OrderNestingOrientationsForPacking(move, usedBounds, workspaceBounds);
                // The placed area is summed once per item from bounding boxes and passed to every
                // placement score for that item.
                double placedArea = placedShapes.Sum(shape => shape.Bounds.Width * shape.Bounds.Height);
                bool candidateBudgetReached = false;
                foreach (NestingOrientation orientation in orientations)
                {
                    // The rotation is set before LayoutBounds is read, so candidateBounds has this
                    // orientation's size.
                    move.RotationDeltaDegrees = orientation.RotationDeltaDegrees;
                    Rect candidateBounds = move.LayoutBounds;
                    if (candidateBounds.Width <= 0.0001 || candidateBounds.Height <= 0.0001)
                    {
                        continue;
                    }

                    foreach (SystemPoint candidatePoint in EnumerateShapeAwareNestingCandidatePoints(move, placedShapes, workspaceBounds, candidateBounds, spacing))
                    {
                        if (Environment.TickCount64 >= deadlineTick)
                        {
                            candidateBudgetReached = true;
                            break;
                        }

                        Rect shiftedBounds = new Rect(candidatePoint.X, candidatePoint.Y, candidateBounds.Width, candidateBounds.Height);
                        if (!ShapeAwareCandidateFits(move, shiftedBounds, placedShapes, workspaceBounds, spacing))
                        {
                            continue;
                        }

                        double score = ScoreShapeAwarePlacement(shiftedBounds, usedBounds, placedArea, workspaceBounds);
                        if (score < bestScore)
                        {
                            bestScore = score;
                            bestBounds = shiftedBounds;
                            bestRotationDeltaDegrees = orientation.RotationDeltaDegrees;
                        }
                    }

                    if (candidateBudgetReached)
                    {
                        break;
                    }
                }

                // No fitting point was found. If the budget ran out, the fast completion gets a
                // chance with this item. Otherwise the layout fails.
                if (bestBounds is null)
                {
                    return candidateBudgetReached
                        && CompleteShapeAwareNestingFast(ordered, itemIndex, placedShapes, workspaceBounds, spacing, ref usedBounds);
                }

                // The loop left the last tried orientation set, so the winning rotation is
                // restored before LayoutBounds is used to compute the delta.
                move.RotationDeltaDegrees = bestRotationDeltaDegrees;
                Rect originalBounds = move.LayoutBounds;
                Rect targetBounds = bestBounds.Value;
                move.Delta = new Vector(targetBounds.Left - originalBounds.Left, targetBounds.Top - originalBounds.Top);
                placedShapes.Add(BuildNestingPlacedShape(move, targetBounds));
                // usedBounds grows to cover every placed item and feeds both placement scoring and
                // orientation ordering.
                usedBounds = usedBounds.IsEmpty ? targetBounds : Rect.Union(usedBounds, targetBounds);
                // The deadline passed during this item's search, but a placement was found, so
                // this item keeps it and only the items after it are completed fast.
                if (candidateBudgetReached)
                {
                    return CompleteShapeAwareNestingFast(ordered, itemIndex + 1, placedShapes, workspaceBounds, spacing, ref usedBounds);
                }
            }

            return true;
        }

        /// <summary>
        /// Sorts orientations by a cost; ties go to the lower height, then the lower width. The
        /// cost is area, plus 2% of the area times the log distance between the orientation's
        /// aspect ratio and the workspace's, plus growth beyond usedBounds. Before anything is
        /// placed, the growth term leans toward lower height instead. Order matters when the
        /// deadline cuts the search, and when scores tie, since only a strictly lower score
        /// replaces the best. Example in a 200x100 workspace with nothing placed: a 100x50
        /// orientation costs 5000 + 0 + 25 = 5025, while 50x100 costs 5000 + about 138.6 + 35 =
        /// about 5173.6, so the wider one is tried first.
        /// </summary>
        private static IEnumerable<NestingOrientation> OrderNestingOrientationsForPacking(
            PlannedSelectionMove move,
            Rect usedBounds,
            Rect workspaceBounds)
        {
            return move.NestingOrientations
                .OrderBy(orientation =>
                {
                    Rect bounds = orientation.Bounds;
                    double area = Math.Max(1.0, bounds.Width * bounds.Height);
                    double targetAspect = workspaceBounds.Width / Math.Max(1.0, workspaceBounds.Height);
                    double orientationAspect = bounds.Width / Math.Max(1.0, bounds.Height);
                    double aspectPenalty = Math.Abs(Math.Log(Math.Max(0.001, orientationAspect / Math.Max(0.001, targetAspect))));
                    double unionPenalty = usedBounds.IsEmpty
                        ? bounds.Height * 0.30 + bounds.Width * 0.10
                        : Math.Max(0.0, bounds.Width - usedBounds.Width) + Math.Max(0.0, bounds.Height - usedBounds.Height);
                    return area + (area * aspectPenalty * 0.02) + unionPenalty;
                })
                .ThenBy(orientation => orientation.Bounds.Height)
                .ThenBy(orientation => orientation.Bounds.Width);
        }
    }
}
