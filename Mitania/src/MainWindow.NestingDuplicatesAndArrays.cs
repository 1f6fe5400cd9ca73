/*
 * Places a group of planned selection moves inside a rectangular workspace, scores the resulting
 * layouts, and runs the selection Duplicate and Array commands. ApplyFreeRectangleNestingLayout
 * goes through the moves in the given order. For each move it draws candidate corners from
 * EnumerateNestingCandidatePoints, filters them with NestingCandidateFits and keeps the
 * lowest-scoring spot, writing the result into each move's Delta and RotateQuarterTurn.
 * AnchorPlannedMovesToWorkspace and ConstrainPlannedMovesToWorkspace then shift every move by one
 * shared vector, and ScoreNestingLayout ranks finished layouts. The click handlers check the
 * selection and read a dialog or the stored last command; the Create methods shown save undo
 * state, add clones, reselect, refresh and record the command for repeat.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System.IO.Ports;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Controls;
using OpenCvSharp;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = Mitania.Localization.LocalizedMessageBox;
using NumberStyles = System.Globalization.NumberStyles;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using UserControl = System.Windows.Controls.UserControl;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
        // ==========================================================
        // NESTING AVANZATO
        // Ogni nuovo oggetto viene
        // provato in più punti e cerca il miglior buco disponibile.
        // Tenta anche l'inserimento iniziale a 90°.
        // ==========================================================
        private static bool ApplyFreeRectangleNestingLayout(
            List<MainWindow.PlannedSelectionMove> ordered,
            Rect workspaceBounds,
            double spacing)
        {
            // A move list with nothing in it, or a workspace with no real width or height, leaves
            // every move untouched and reports failure.
            if (ordered.Count == 0 || workspaceBounds.Width <= 0.0001 || workspaceBounds.Height <= 0.0001)
            {
                return false;
            }

            // Both values carry over from one move to the next: placedBounds holds the final
            // rectangle of each move already placed, and occupiedBounds is their running union.
            List<Rect> placedBounds = new List<Rect>();
            Rect occupiedBounds = Rect.Empty;

            foreach (MainWindow.PlannedSelectionMove move in ordered)
            {
                // bestBounds and bestRotation are always set together, so bestRotation has a value
                // whenever bestBounds does.
                Rect? bestBounds = null;
                bool? bestRotation = null;
                double bestScore = double.PositiveInfinity;
                // Total area of the pieces already placed. The score subtracts it from the
                // enlarged envelope, so only the empty space inside the envelope is measured.
                double objectArea = placedBounds.Sum(rect => rect.Width * rect.Height);

                // Prova prima l'orientamento originale e poi la rotazione a 90°.
                bool[] rotationOptions = move.QuarterTurnBounds.HasValue
                    ? new[] { false, true }
                    : new[] { false };

                // With both orientations allowed, each one is tried at every candidate point, and
                // the best spot over both orientations wins.
                foreach (bool rotation in rotationOptions)
                {
                    // LayoutBounds is read right after this assignment, so it gives the footprint
                    // for the orientation under trial. This leaves the move's rotation flag
                    // changed until the final choice below sets it again.
                    move.RotateQuarterTurn = rotation;
                    Rect candidateLayoutBounds = move.LayoutBounds;

                    // An orientation whose footprint has no usable width or height is skipped
                    // instead of being placed as a zero-size rectangle.
                    if (candidateLayoutBounds.Width <= 0.0001 || candidateLayoutBounds.Height <= 0.0001)
                    {
                        continue;
                    }

                    // The candidate points depend on the current footprint size, so they are
                    // rebuilt for each orientation.
                    foreach (Point point in EnumerateNestingCandidatePoints(
                                 placedBounds,
                                 workspaceBounds,
                                 candidateLayoutBounds,
                                 spacing))
                    {
                        Rect candidate = new Rect(
                            point.X,
                            point.Y,
                            candidateLayoutBounds.Width,
                            candidateLayoutBounds.Height);

                        // Points that push the piece past the right or bottom edge, or into a
                        // placed piece's spacing zone, are produced by the enumerator and rejected
                        // here.
                        if (!NestingCandidateFits(candidate, placedBounds, workspaceBounds, spacing))
                        {
                            continue;
                        }

                        // The envelope the layout would have if this candidate were accepted. The
                        // first piece has no envelope yet, so the candidate itself is used.
                        Rect expandedOccupiedBounds = occupiedBounds.IsEmpty
                            ? candidate
                            : Rect.Union(occupiedBounds, candidate);

                        // Each side is floored at 1 so a very thin envelope still gives a positive
                        // area of at least 1.
                        double expandedOccupiedArea =
                            Math.Max(1d, expandedOccupiedBounds.Width) *
                            Math.Max(1d, expandedOccupiedBounds.Height);

                        // Empty space left inside the enlarged envelope: its area minus the pieces
                        // already placed and minus this candidate.
                        double usefulAreaLeft = expandedOccupiedArea - objectArea - candidate.Width * candidate.Height;

                        // Envelope area dominates the score, and wasted space, envelope height and
                        // width, then distance from the workspace top and left break near ties.
                        // Example: the first 50×20 piece at the workspace top-left gives area 1000
                        // and waste 0. The score is 10000 + 0 + 20×0.25 + 50×0.1 + 0 + 0 = 10010.
                        double score =
                            expandedOccupiedArea * 10d +
                            usefulAreaLeft * 1.5 +
                            (expandedOccupiedBounds.Height * 0.25) +
                            (expandedOccupiedBounds.Width * 0.1) +
                            (candidate.Top - workspaceBounds.Top) * 0.01 +
                            (candidate.Left - workspaceBounds.Left) * 0.001;

                        // The comparison is strict, so on equal scores the first candidate found
                        // stays. Points come top row first and left to right, and the unrotated
                        // orientation is tried first.
                        if (score < bestScore)
                        {
                            bestScore = score;
                            bestBounds = candidate;
                            bestRotation = rotation;
                        }
                    }
                }

                // One move with no valid spot fails the whole layout. Moves placed before it keep
                // the Delta and rotation already written to them.
                if (!bestBounds.HasValue)
                {
                    return false;
                }

                // The winning orientation is set again because the trial loop left the flag at
                // whichever option it tried last. LayoutBounds on the next line then matches the
                // chosen footprint.
                move.RotateQuarterTurn = bestRotation!.Value;
                Rect originalBounds = move.LayoutBounds;
                Rect finalBounds = bestBounds.Value;

                // Delta is the shift from the move's own layout position to the chosen spot.
                // Example: layout left/top (40, 15), chosen spot (5, 5), so Delta is (−35, −10).
                move.Delta = new Vector(
                    finalBounds.Left - originalBounds.Left,
                    finalBounds.Top - originalBounds.Top);

                // Recording the final rectangle here makes it both an obstacle and a source of
                // candidate edges for every later move.
                placedBounds.Add(finalBounds);
                occupiedBounds = occupiedBounds.IsEmpty
                    ? finalBounds
                    : Rect.Union(occupiedBounds, finalBounds);
            }

            // Reached only when every move found a spot.
            return true;
        }

        /// <summary>
        /// Builds top-left positions worth trying: the workspace edges plus, for each placed
        /// rectangle, spots flush with its left or top edge, one spacing past its right or bottom
        /// edge, or with the piece's far side lined up with the rectangle's far side. Results are
        /// ordered by y, then x.
        /// </summary>
        private static IEnumerable<Point> EnumerateNestingCandidatePoints(
            IReadOnlyList<Rect> placedBounds,
            Rect workspaceBounds,
            Rect layoutBounds,
            double spacing)
        {
            // The two x values put the piece against the workspace's left edge or its right edge.
            List<double> xCandidates = new List<double>
            {
                workspaceBounds.Left,
                workspaceBounds.Right - layoutBounds.Width
            };

            // The two y values put the piece against the workspace's top edge or its bottom edge.
            List<double> yCandidates = new List<double>
            {
                workspaceBounds.Top,
                workspaceBounds.Bottom - layoutBounds.Height
            };

            // Example for a placed rectangle spanning x 0–60, a 30-wide piece and spacing 2: the x
            // candidates added are 0, 62 and 30.
            foreach (Rect rect in placedBounds)
            {
                xCandidates.Add(rect.Left);
                xCandidates.Add(rect.Right + spacing);
                xCandidates.Add(rect.Right - layoutBounds.Width);

                yCandidates.Add(rect.Top);
                yCandidates.Add(rect.Bottom + spacing);
                yCandidates.Add(rect.Bottom - layoutBounds.Height);
            }

            // Near-equal values are merged by NestingDoubleComparer.Instance before sorting, so
            // the same position is not tried twice.
            IEnumerable<double> orderedYCandidates = yCandidates
                .Distinct(NestingDoubleComparer.Instance)
                .OrderBy(value => value);

            foreach (double y in orderedYCandidates)
            {
                // The x list is deduplicated and sorted again for every y. Every y row therefore
                // walks the full x list from left to right.
                IEnumerable<double> orderedXCandidates = xCandidates
                    .Distinct(NestingDoubleComparer.Instance)
                    .OrderBy(value => value);

                foreach (double x in orderedXCandidates)
                {
                    // Only points left of or above the workspace are dropped here. Points that
                    // overflow to the right or bottom are left for NestingCandidateFits to reject.
                    if (x < workspaceBounds.Left - 0.0001 || y < workspaceBounds.Top - 0.0001)
                    {
                        continue;
                    }

                    yield return new Point(x, y);
                }
            }
        }

        /// <summary>
        /// A candidate fits when it lies inside the workspace, within 0.0001, and keeps at least
        /// the spacing from every placed rectangle. With no placed rectangles, only the workspace
        /// test applies.
        /// </summary>
        private static bool NestingCandidateFits(
            Rect candidateBounds,
            IReadOnlyList<Rect> placedBounds,
            Rect workspaceBounds,
            double spacing)
        {
            // The piece's own bounds must lie inside the workspace. The spacing is checked only
            // between pieces, not against the workspace edges.
            if (candidateBounds.Left < workspaceBounds.Left - 0.0001 ||
                candidateBounds.Top < workspaceBounds.Top - 0.0001 ||
                candidateBounds.Right > workspaceBounds.Right + 0.0001 ||
                candidateBounds.Bottom > workspaceBounds.Bottom + 0.0001)
            {
                return false;
            }

            // Inflating both rectangles by half the spacing turns the clearance check into an
            // overlap test between the inflated rects, where touching edges still count as clear.
            Rect inflatedCandidate = InflateRectForNestingSpacing(candidateBounds, spacing * 0.5);

            foreach (Rect placed in placedBounds)
            {
                Rect inflatedPlaced = InflateRectForNestingSpacing(placed, spacing * 0.5);
                Rect overlap = Rect.Intersect(inflatedCandidate, inflatedPlaced);
                // Overlaps thinner than 0.0001 in either direction are ignored. Example with
                // spacing 2: a placed piece ending at x 10 and a candidate starting at 12 both
                // inflate to 11 and only touch, so they fit. A start of 11.5 overlaps by 0.5 and
                // is rejected.
                if (!overlap.IsEmpty && overlap.Width > 0.0001 && overlap.Height > 0.0001)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rect is a value type, so the caller's rectangle is never changed. A spacing of 0.0001 or
        /// less returns it unchanged.
        /// </summary>
        private static Rect InflateRectForNestingSpacing(Rect rect, double amount)
        {
            if (amount <= 0.0001)
            {
                return rect;
            }

            Rect result = rect;
            result.Inflate(amount, amount);
            return result;
        }

        /// <summary>
        /// Extends a placed rectangle right and down by the spacing, stopping at the workspace
        /// edge, so that area counts as taken. Example: a piece ending at x 95 with spacing 10 in a
        /// workspace ending at 100 gets its right edge at 100, not 105.
        /// </summary>
        private static Rect GetNestingOccupiedBounds(Rect placedBounds, Rect workspaceBounds, double spacing)
        {
            double right = Math.Min(workspaceBounds.Right, placedBounds.Right + spacing);
            double bottom = Math.Min(workspaceBounds.Bottom, placedBounds.Bottom + spacing);

            return new Rect(
                placedBounds.Left,
                placedBounds.Top,
                Math.Max(0d, right - placedBounds.Left),
                Math.Max(0d, bottom - placedBounds.Top));
        }

        /// <summary>
        /// Replaces every free rectangle that touches the occupied area with up to four pieces: the
        /// strips left and right of it at full height, and the strips above and below it at full
        /// width. These pieces can overlap one another.
        /// </summary>
        private static void SplitFreeRectanglesAroundOccupiedArea(List<Rect> freeRects, Rect occupiedBounds)
        {
            // The loop runs backwards because new pieces are appended at the end of the list. They
            // sit above the current index and are never revisited, and RemoveAt does not shift the
            // entries still to be visited.
            for (int index = freeRects.Count - 1; index >= 0; index--)
            {
                Rect freeRect = freeRects[index];
                if (!freeRect.IntersectsWith(occupiedBounds))
                {
                    continue;
                }

                // The original free rectangle is dropped even when the occupied area only grazes
                // it. Slivers are filtered out by AddFreeRectIfUseful.
                freeRects.RemoveAt(index);

                // Each strip is made only when the occupied area leaves a gap on that side of the
                // free rectangle.
                if (occupiedBounds.Left > freeRect.Left)
                {
                    AddFreeRectIfUseful(freeRects, new Rect(
                        freeRect.Left,
                        freeRect.Top,
                        occupiedBounds.Left - freeRect.Left,
                        freeRect.Height));
                }

                if (occupiedBounds.Right < freeRect.Right)
                {
                    AddFreeRectIfUseful(freeRects, new Rect(
                        occupiedBounds.Right,
                        freeRect.Top,
                        freeRect.Right - occupiedBounds.Right,
                        freeRect.Height));
                }

                if (occupiedBounds.Top > freeRect.Top)
                {
                    AddFreeRectIfUseful(freeRects, new Rect(
                        freeRect.Left,
                        freeRect.Top,
                        freeRect.Width,
                        occupiedBounds.Top - freeRect.Top));
                }

                if (occupiedBounds.Bottom < freeRect.Bottom)
                {
                    AddFreeRectIfUseful(freeRects, new Rect(
                        freeRect.Left,
                        occupiedBounds.Bottom,
                        freeRect.Width,
                        freeRect.Bottom - occupiedBounds.Bottom));
                }
            }
        }

        /// <summary>
        /// Drops pieces no more than 0.01 wide or tall, so rounding slivers do not build up as free
        /// space.
        /// </summary>
        private static void AddFreeRectIfUseful(List<Rect> freeRects, Rect rect)
        {
            if (rect.Width <= 0.01 || rect.Height <= 0.01)
            {
                return;
            }

            freeRects.Add(rect);
        }

        /// <summary>
        /// Removes every free rectangle contained, within 0.01, in another one. It then sorts the
        /// rest by top, then left, then smallest area first.
        /// </summary>
        private static void PruneFreeRectangles(List<Rect> freeRects)
        {
            for (int index = freeRects.Count - 1; index >= 0; index--)
            {
                Rect candidate = freeRects[index];
                // When two rectangles are identical, the higher-indexed one is removed first. Its
                // twin then has nothing left to be contained in and survives, so exactly one copy
                // remains.
                for (int other = freeRects.Count - 1; other >= 0; other--)
                {
                    if (index == other)
                    {
                        continue;
                    }

                    if (RectContainsWithTolerance(freeRects[other], candidate))
                    {
                        // After removal the outer loop goes on with the next lower index, which
                        // RemoveAt did not shift.
                        freeRects.RemoveAt(index);
                        break;
                    }
                }
            }

            // The sort gives the free rectangles a stable order for later scans: top-most first,
            // then left-most, then the smaller one on an exact tie.
            freeRects.Sort(delegate (Rect a, Rect b)
            {
                int top = a.Top.CompareTo(b.Top);
                if (top != 0)
                {
                    return top;
                }

                int left = a.Left.CompareTo(b.Left);
                if (left != 0)
                {
                    return left;
                }

                return (a.Width * a.Height).CompareTo(b.Width * b.Height);
            });
        }

        /// <summary>
        /// Containment test with 0.01 slack on each side, so rectangles that differ only by
        /// rounding still count as inside.
        /// </summary>
        private static bool RectContainsWithTolerance(Rect outer, Rect inner)
        {
            return inner.Left >= outer.Left - 0.01 &&
                   inner.Top >= outer.Top - 0.01 &&
                   inner.Right <= outer.Right + 0.01 &&
                   inner.Bottom <= outer.Bottom + 0.01;
        }

        /// <summary>
        /// Moves the whole planned layout as one block so that its bounding box touches the chosen
        /// workspace corner. Pieces keep their positions relative to each other.
        /// </summary>
        private static void AnchorPlannedMovesToWorkspace(
            IReadOnlyList<MainWindow.PlannedSelectionMove> plannedMoves,
            Rect workspaceBounds,
            MainWindow.NestingAnchorMode anchorMode)
        {
            if (plannedMoves.Count == 0)
            {
                return;
            }

            Rect plannedBounds = GetPlannedMovesBounds(plannedMoves);
            // Example for BottomRight: workspace right/bottom (300, 200) and layout right/bottom
            // (250, 150) give a shift of (50, 50). Unknown modes behave like TopLeft.
            Vector anchorDelta = anchorMode switch
            {
                MainWindow.NestingAnchorMode.TopLeft => new Vector(
                    workspaceBounds.Left - plannedBounds.Left,
                    workspaceBounds.Top - plannedBounds.Top),
                MainWindow.NestingAnchorMode.TopRight => new Vector(
                    workspaceBounds.Right - plannedBounds.Right,
                    workspaceBounds.Top - plannedBounds.Top),
                MainWindow.NestingAnchorMode.BottomLeft => new Vector(
                    workspaceBounds.Left - plannedBounds.Left,
                    workspaceBounds.Bottom - plannedBounds.Bottom),
                MainWindow.NestingAnchorMode.BottomRight => new Vector(
                    workspaceBounds.Right - plannedBounds.Right,
                    workspaceBounds.Bottom - plannedBounds.Bottom),
                _ => new Vector(
                    workspaceBounds.Left - plannedBounds.Left,
                    workspaceBounds.Top - plannedBounds.Top)
            };

            // A shift of 0.0001 or less on both axes is skipped, leaving the Deltas exactly as
            // they were.
            if (Math.Abs(anchorDelta.X) <= 0.0001 && Math.Abs(anchorDelta.Y) <= 0.0001)
            {
                return;
            }

            // Adding to Delta keeps the placement each move already has and moves it by the same
            // amount as the others.
            foreach (MainWindow.PlannedSelectionMove move in plannedMoves)
            {
                move.Delta += anchorDelta;
            }
        }

        /// <summary>
        /// Italian status-text name for the anchor corner. Any mode not listed falls back to the
        /// top-left label.
        /// </summary>
        private static string GetNestingAnchorLabel(MainWindow.NestingAnchorMode anchorMode)
        {
            return anchorMode switch
            {
                MainWindow.NestingAnchorMode.TopLeft => "angolo alto sinistro",
                MainWindow.NestingAnchorMode.TopRight => "angolo alto destro",
                MainWindow.NestingAnchorMode.BottomLeft => "angolo basso sinistro",
                MainWindow.NestingAnchorMode.BottomRight => "angolo basso destro",
                _ => "angolo alto sinistro"
            };
        }

        /// <summary>
        /// FillGaps lists three layout strategies to try. Every other packing mode, including
        /// OrderedRows, gets only the shelf layout. ShapeAwareBestFit is not returned by either
        /// branch.
        /// </summary>
        private static IEnumerable<MainWindow.NestingLayoutStrategy> GetNestingLayoutStrategies(MainWindow.NestingPackingMode packingMode)
        {
            return packingMode switch
            {
                MainWindow.NestingPackingMode.FillGaps => new[]
                {
                    MainWindow.NestingLayoutStrategy.MaxRectsBestFit,
                    MainWindow.NestingLayoutStrategy.FreeRectangles,
                    MainWindow.NestingLayoutStrategy.Shelf
                },
                _ => new[] { MainWindow.NestingLayoutStrategy.Shelf }
            };
        }

        /// <summary>
        /// Any mode not listed is labelled as FillGaps.
        /// </summary>
        private static string GetNestingPackingModeLabel(MainWindow.NestingPackingMode packingMode)
        {
            return packingMode switch
            {
                MainWindow.NestingPackingMode.OrderedRows => "righe ordinate",
                MainWindow.NestingPackingMode.FillGaps => "riempi buchi",
                _ => "riempi buchi"
            };
        }

        /// <summary>
        /// Display label for each strategy. Unknown values read as the plain gap-filling label.
        /// </summary>
        private static string GetNestingLayoutStrategyLabel(MainWindow.NestingLayoutStrategy layoutStrategy)
        {
            return layoutStrategy switch
            {
                MainWindow.NestingLayoutStrategy.ShapeAwareBestFit => "riempi buchi con rotazione angolare",
                MainWindow.NestingLayoutStrategy.MaxRectsBestFit => "riempi buchi best-fit",
                MainWindow.NestingLayoutStrategy.FreeRectangles => "riempi buchi",
                MainWindow.NestingLayoutStrategy.Shelf => "righe ordinate",
                _ => "riempi buchi"
            };
        }

        /// <summary>
        /// Lower is better. The score is built from the layout's bounding area, a height penalty
        /// scaled by workspace width, the longest side, the isolation of long thin pieces, and a
        /// heavy overflow term. A small per-strategy offset breaks ties, and shelf layouts get a
        /// large extra penalty. An empty layout scores positive infinity.
        /// </summary>
        private static double ScoreNestingLayout(
            IReadOnlyList<MainWindow.PlannedSelectionMove> plannedMoves,
            Rect workspaceBounds,
            MainWindow.NestingLayoutStrategy layoutStrategy)
        {
            if (plannedMoves.Count == 0)
            {
                return double.PositiveInfinity;
            }

            Rect plannedBounds = GetPlannedMovesBounds(plannedMoves);
            // Each side is floored at 1 so a flat or point-sized layout still has a positive area.
            double occupiedArea = Math.Max(1d, plannedBounds.Width) * Math.Max(1d, plannedBounds.Height);
            double spanPenalty = Math.Max(plannedBounds.Width, plannedBounds.Height) * 0.1;
            // Example: a layout 50 tall in a workspace 300 wide adds 50 × 300 × 0.035 = 525.
            // Because the height is multiplied by the workspace width, shorter layouts are
            // strongly preferred.
            double topPenalty = plannedBounds.Height * Math.Max(1d, workspaceBounds.Width) * 0.035;
            double longStripIsolationPenalty = CalculateNestingLongStripIsolationPenalty(plannedMoves);
            // Every millimetre over the workspace edge costs one million. An overflowing layout
            // therefore loses to any layout that fits unless the other terms are of similar size.
            double overflowPenalty = CalculateWorkspaceOverflow(plannedBounds, workspaceBounds) * 1000000d;
            // These offsets are under one unit, so they only decide between layouts whose other
            // terms are nearly equal.
            double strategyTieBreak = layoutStrategy switch
            {
                MainWindow.NestingLayoutStrategy.ShapeAwareBestFit => -0.75,
                MainWindow.NestingLayoutStrategy.MaxRectsBestFit => -0.5,
                MainWindow.NestingLayoutStrategy.FreeRectangles => -0.25,
                _ => 0d
            };
            // The shelf layout pays about a hundred times its own area plus span. Example: a
            // 100×50 shelf layout has area 5000 and span 10, so it gets 501000 extra, and a
            // non-shelf layout of similar size wins unless it overflows.
            double shelfPenalty =
                layoutStrategy == MainWindow.NestingLayoutStrategy.Shelf
                    ? Math.Max(1d, occupiedArea + spanPenalty) * 100d
                    : 0d;

            return occupiedArea +
                   topPenalty +
                   longStripIsolationPenalty +
                   spanPenalty +
                   overflowPenalty + strategyTieBreak +
                   shelfPenalty;
        }

        /// <summary>
        /// Adds a cost for each long thin piece whose nearest neighbour is further away than the
        /// effective spacing plus 0.05. The cost grows with that extra distance and with the
        /// piece's longest side.
        /// </summary>
        private static double CalculateNestingLongStripIsolationPenalty(
            IReadOnlyList<MainWindow.PlannedSelectionMove> plannedMoves)
        {
            // A single piece has no neighbour to measure against.
            if (plannedMoves.Count < 2)
            {
                return 0d;
            }

            // The effective spacing is never taken below 0.5 mm, whatever
            // CadSelectionSafeSpacingMm holds.
            double minimumEffectiveSpacing = Math.Max(0.5, CadSelectionSafeSpacingMm);
            double penalty = 0d;

            foreach (MainWindow.PlannedSelectionMove move in plannedMoves)
            {
                Rect moveBounds = move.PlannedBounds;
                // The limit 3.25 is compared with the ratio returned by GetNestingAspectRatio.
                // Pieces below it add nothing.
                double aspectRatio = GetNestingAspectRatio(moveBounds);

                // Only very long/narrow pieces should be protected.
                if (aspectRatio < 3.25)
                {
                    continue;
                }

                double nearestSlimClearance = double.PositiveInfinity;
                foreach (MainWindow.PlannedSelectionMove other in plannedMoves)
                {
                    if (ReferenceEquals(move, other))
                    {
                        continue;
                    }

                    Rect otherBounds = other.PlannedBounds;
                    // Each gap is the empty distance between the two boxes on one axis, and is
                    // zero when they overlap or touch on that axis.
                    double horizontalGap = Math.Max(0d, Math.Max(otherBounds.Left - moveBounds.Right, moveBounds.Left - otherBounds.Right));
                    double verticalGap = Math.Max(0d, Math.Max(otherBounds.Top - moveBounds.Bottom, moveBounds.Top - otherBounds.Bottom));
                    // The two gaps are combined into a straight-line distance. Boxes that are
                    // apart on both axes are measured corner to corner, and boxes that are apart
                    // on one axis are measured edge to edge.
                    double gap = Math.Sqrt((horizontalGap * horizontalGap) + (verticalGap * verticalGap));
                    nearestSlimClearance = Math.Min(nearestSlimClearance, gap);
                }

                // This stays infinite only when there are no other moves, which the count check
                // above already excludes.
                if (double.IsInfinity(nearestSlimClearance))
                {
                    continue;
                }

                // Only distance beyond the effective spacing plus 0.05 counts. A piece sitting at
                // or below that distance from a neighbour adds nothing.
                double missingClearance = Math.Max(0d, nearestSlimClearance - minimumEffectiveSpacing - 0.05d);
                if (missingClearance <= 0d)
                {
                    continue;
                }

                double longestAxis = Math.Max(moveBounds.Width, moveBounds.Height);
                // Example with an effective spacing of 2: a 200-long piece whose nearest neighbour
                // is 10 away misses by 10 − 2 − 0.05 = 7.95, adding 7.95 × 200 × 1.5 = 2385.
                penalty += missingClearance * longestAxis * 1.5d;
            }

            return penalty;
        }

        /// <summary>
        /// Sums how far the bounds stick out past each workspace side, so it is 0 when they lie
        /// inside. Example: bounds from −3 to 305 against 0–300 give 3 + 5 = 8.
        /// </summary>
        private static double CalculateWorkspaceOverflow(Rect bounds, Rect workspaceBounds)
        {
            double overflow = 0d;
            if (bounds.Left < workspaceBounds.Left)
            {
                overflow += workspaceBounds.Left - bounds.Left;
            }

            if (bounds.Top < workspaceBounds.Top)
            {
                overflow += workspaceBounds.Top - bounds.Top;
            }

            if (bounds.Right > workspaceBounds.Right)
            {
                overflow += bounds.Right - workspaceBounds.Right;
            }

            if (bounds.Bottom > workspaceBounds.Bottom)
            {
                overflow += bounds.Bottom - workspaceBounds.Bottom;
            }

            return overflow;
        }

        /// <summary>
        /// Checks the layout's overall bounding box, not each piece, with 0.01 slack per side. An
        /// empty list counts as fitting.
        /// </summary>
        private static bool PlannedMovesFitWithinWorkspace(
            IReadOnlyList<MainWindow.PlannedSelectionMove> plannedMoves,
            Rect workspaceBounds)
        {
            if (plannedMoves.Count == 0)
            {
                return true;
            }

            Rect plannedBounds = GetPlannedMovesBounds(plannedMoves);
            return plannedBounds.Left >= workspaceBounds.Left - 0.01 &&
                   plannedBounds.Top >= workspaceBounds.Top - 0.01 &&
                   plannedBounds.Right <= workspaceBounds.Right + 0.01 &&
                   plannedBounds.Bottom <= workspaceBounds.Bottom + 0.01;
        }

        /// <summary>
        /// Rect is a value type, so Union here grows only the local copy and never the moves' own
        /// bounds. An empty list returns Rect.Empty.
        /// </summary>
        private static Rect GetPlannedMovesBounds(IReadOnlyList<MainWindow.PlannedSelectionMove> plannedMoves)
        {
            if (plannedMoves.Count == 0)
            {
                return Rect.Empty;
            }

            Rect result = plannedMoves[0].PlannedBounds;
            for (int index = 1; index < plannedMoves.Count; index++)
            {
                result.Union(plannedMoves[index].PlannedBounds);
            }

            return result;
        }

        /// <summary>
        /// The workspace starts at (0, 0) and takes its size from the configured machine area. Each
        /// side is floored at 1 mm before the edge margin is taken off.
        /// </summary>
        private Rect GetWorkspaceBoundsForCadSelectionTools()
        {
            (double machineAreaWidthMm, double machineAreaLengthMm) = GetConfiguredMachineArea();
            double workspaceWidth = Math.Max(1d, machineAreaWidthMm);
            double workspaceHeight = Math.Max(1d, machineAreaLengthMm);

            // Tutti i riordini CAD devono ragionare in coordinate globali complete:
            // lo zero della macchina non apre uno spazio logico extra fuori dai bordi.
            return InsetWorkspaceBoundsForCadSelection(new Rect(0, 0, workspaceWidth, workspaceHeight));
        }

        private static Rect InsetWorkspaceBoundsForCadSelection(Rect workspaceBounds)
        {
            // The margin on each axis is capped at half of (size − 1), so the inset area is never
            // narrower than 1. Example: if the edge margin were 20 and the width 10, the margin
            // becomes 4.5 and the width left is 1.
            double marginX = Math.Min(CadSelectionWorkspaceEdgeMarginMm, Math.Max(0d, (workspaceBounds.Width - 1d) / 2d));
            double marginY = Math.Min(CadSelectionWorkspaceEdgeMarginMm, Math.Max(0d, (workspaceBounds.Height - 1d) / 2d));
            return new Rect(
                workspaceBounds.Left + marginX,
                workspaceBounds.Top + marginY,
                Math.Max(1d, workspaceBounds.Width - (marginX * 2d)),
                Math.Max(1d, workspaceBounds.Height - (marginY * 2d)));
        }

        /// <summary>
        /// Moves the whole group back toward the workspace with one shared correction, never
        /// changing the pieces' relative positions.
        /// </summary>
        private static void ConstrainPlannedMovesToWorkspace(
            IReadOnlyList<MainWindow.PlannedSelectionMove> plannedMoves,
            Rect workspaceBounds)
        {
            if (plannedMoves.Count == 0)
            {
                return;
            }

            Rect plannedBounds = plannedMoves[0].PlannedBounds;
            for (int index = 1; index < plannedMoves.Count; index++)
            {
                plannedBounds.Union(plannedMoves[index].PlannedBounds);
            }

            Vector correction = new Vector(0d, 0d);
            // A group that fits on an axis is moved just enough to bring the overflowing side back
            // to the edge. Example: workspace from 10, group left at 5 and 100 wide, so the
            // correction is +5.
            if (plannedBounds.Width <= workspaceBounds.Width)
            {
                if (plannedBounds.Left < workspaceBounds.Left)
                {
                    correction.X = workspaceBounds.Left - plannedBounds.Left;
                }
                else if (plannedBounds.Right > workspaceBounds.Right)
                {
                    correction.X = workspaceBounds.Right - plannedBounds.Right;
                }
            }
            else if (plannedBounds.Left < workspaceBounds.Left)
            {
                // A group wider than the workspace can only line up one edge. Its left edge is
                // pinned when it sticks out on the left; otherwise the right edge is lined up with
                // the workspace's right edge.
                correction.X = workspaceBounds.Left - plannedBounds.Left;
            }
            else if (plannedBounds.Right > workspaceBounds.Right)
            {
                correction.X = workspaceBounds.Right - plannedBounds.Right;
            }

            // The vertical axis follows the same rules, using top and bottom.
            if (plannedBounds.Height <= workspaceBounds.Height)
            {
                if (plannedBounds.Top < workspaceBounds.Top)
                {
                    correction.Y = workspaceBounds.Top - plannedBounds.Top;
                }
                else if (plannedBounds.Bottom > workspaceBounds.Bottom)
                {
                    correction.Y = workspaceBounds.Bottom - plannedBounds.Bottom;
                }
            }
            else if (plannedBounds.Top < workspaceBounds.Top)
            {
                correction.Y = workspaceBounds.Top - plannedBounds.Top;
            }
            else if (plannedBounds.Bottom > workspaceBounds.Bottom)
            {
                correction.Y = workspaceBounds.Bottom - plannedBounds.Bottom;
            }

            // A correction of 0.0001 or less on both axes leaves every Delta exactly as it was.
            if (Math.Abs(correction.X) <= 0.0001 && Math.Abs(correction.Y) <= 0.0001)
            {
                return;
            }

            foreach (MainWindow.PlannedSelectionMove move in plannedMoves)
            {
                move.Delta += correction;
            }
        }

        private static double GetRectCenterX(Rect rect) => rect.Left + (rect.Width / 2.0);

        private static double GetRectCenterY(Rect rect) => rect.Top + (rect.Height / 2.0);

        /// <summary>
        /// The parameter is a copy, so only the returned rectangle is moved and the caller's value
        /// stays as it was.
        /// </summary>
        private static Rect OffsetRect(Rect rect, Vector delta)
        {
            rect.Offset(delta);
            return rect;
        }

        /// <summary>
        /// Shifts the item in place. A move of 0.0001 or less on both axes is skipped, so X and Y
        /// are not changed by rounding noise.
        /// </summary>
        private static void MoveWorkspaceItem(MainWindow.WorkspaceItem item, Vector delta)
        {
            if (Math.Abs(delta.X) <= 0.0001 && Math.Abs(delta.Y) <= 0.0001)
            {
                return;
            }

            item.X += delta.X;
            item.Y += delta.Y;
        }

        /// <summary>
        /// Italian status message for the alignment just applied. Unknown modes get the generic
        /// message.
        /// </summary>
        private static string GetSelectionAlignmentStatus(MainWindow.SelectionAlignmentMode mode)
        {
            return mode switch
            {
                MainWindow.SelectionAlignmentMode.Left => "Oggetti allineati a sinistra.",
                MainWindow.SelectionAlignmentMode.CenterHorizontal => "Oggetti allineati al centro orizzontale.",
                MainWindow.SelectionAlignmentMode.Right => "Oggetti allineati a destra.",
                MainWindow.SelectionAlignmentMode.Top => "Oggetti allineati in alto.",
                MainWindow.SelectionAlignmentMode.CenterVertical => "Oggetti allineati al centro verticale.",
                MainWindow.SelectionAlignmentMode.Bottom => "Oggetti allineati in basso.",
                _ => "Oggetti allineati."
            };
        }

        /// <summary>
        /// Makes one copy of the selected items at an offset chosen by BuildSafeDuplicateOffset and
        /// selects the copies. The choice is recorded as the auto-duplicate command for Repeat.
        /// </summary>
        private void DuplicateSelectionGroup_Click(object sender, RoutedEventArgs e)
        {
            IReadOnlyList<MainWindow.WorkspaceItem> selected = GetSelectedItems();
            if (selected.Count == 0)
            {
                UpdateStatus("Seleziona almeno un oggetto da duplicare.");
                return;
            }

            // The offset is built from the selection's overall bounds, so a selection without a
            // size cannot be duplicated.
            Rect selectionBounds = GetSelectionBounds();
            if (selectionBounds.IsEmpty)
            {
                UpdateStatus("La selezione non ha dimensioni valide per la duplicazione.");
                return;
            }

            // A zero offset is how the result says no safe spot was found. A copy placed there
            // would sit exactly on the original, so the command stops with a warning.
            Vector uniqueOffset = BuildSafeDuplicateOffset(selectionBounds, 8d);
            if (Math.Abs(uniqueOffset.X) <= 0.0001 && Math.Abs(uniqueOffset.Y) <= 0.0001)
            {
                MessageBox.Show(
                    "Non c'è spazio sufficiente nell'area griglia per creare una copia sicura della selezione.",
                    "Duplica selezione",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                UpdateStatus("Duplicazione annullata: spazio insufficiente nell'area griglia.");
                return;
            }

            // Undo state is saved before any item is added, so one undo removes all the copies at
            // once.
            SaveStateForUndo("DuplicateSelectionGroup_Click");

            // Every selected item is copied with the same offset, so the group keeps its internal
            // layout.
            List<MainWindow.WorkspaceItem> duplicated = CloneSelectedItemsWithOffset(selected, uniqueOffset);
            foreach (MainWindow.WorkspaceItem item in duplicated)
            {
                AddWorkspaceItem(item, false, false);
            }

            // Selecting the copies makes a further Duplicate or Repeat act on the new copies
            // instead of the originals.
            SetSelection(duplicated, duplicated.LastOrDefault());
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            // Recorded only after a successful duplicate. An aborted run leaves the previously
            // stored command in place.
            StoreLastDuplicateAutoCommand();
            UpdateStatus(Loc.F("Status.097", $"Duplicati {duplicated.Count} oggetti con offset X{Fmt(uniqueOffset.X)} Y{Fmt(uniqueOffset.Y)} mm."));
        }

        /// <summary>
        /// Runs the last stored Duplicate/Array command again on the current selection, passing the
        /// selected items and their bounds to the matching Create or Repeat method.
        /// </summary>
        private void RepeatLastDuplicateArray_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is repeated until some Duplicate/Array command has been stored.
            if (_lastDuplicateArrayCommand is null)
            {
                UpdateStatus("Nessun comando Duplica/Array da ripetere.");
                return;
            }

            IReadOnlyList<MainWindow.WorkspaceItem> selected = GetSelectedItems();
            if (selected.Count == 0)
            {
                UpdateStatus("Seleziona almeno un oggetto prima di ripetere l'ultimo comando Duplica/Array.");
                return;
            }

            Rect selectionBounds = GetSelectionBounds();
            if (selectionBounds.IsEmpty)
            {
                UpdateStatus("La selezione non ha dimensioni valide per ripetere l'ultimo comando Duplica/Array.");
                return;
            }

            // Every Kind except DuplicateAuto is matched only when its stored request is present.
            // A kind whose request is missing drops to the default case and is reported as
            // invalid.
            switch (_lastDuplicateArrayCommand.Kind)
            {
                case MainWindow.DuplicateArrayCommandKind.DuplicateAuto:
                    RepeatDuplicateAuto(selected, selectionBounds);
                    break;

                case MainWindow.DuplicateArrayCommandKind.DuplicateOffset when _lastDuplicateArrayCommand.DuplicateOffset != null:
                    // The Create method gets the result of the Clone call, not the stored request
                    // object itself.
                    CreateDuplicateOffset(selected, selectionBounds, CloneDuplicateOffsetRequest(_lastDuplicateArrayCommand.DuplicateOffset));
                    break;

                case MainWindow.DuplicateArrayCommandKind.ArrayLinear when _lastDuplicateArrayCommand.Linear != null:
                    CreateArrayLinear(selected, selectionBounds, CloneArrayLinearRequest(_lastDuplicateArrayCommand.Linear));
                    break;

                case MainWindow.DuplicateArrayCommandKind.ArrayCircular when _lastDuplicateArrayCommand.Circular != null:
                    CreateArrayCircular(selected, selectionBounds, CloneArrayCircularRequest(_lastDuplicateArrayCommand.Circular));
                    break;

                case MainWindow.DuplicateArrayCommandKind.ArrayFillArea when _lastDuplicateArrayCommand.FillArea != null:
                    CreateArrayFillArea(selected, selectionBounds, CloneArrayFillAreaRequest(_lastDuplicateArrayCommand.FillArea));
                    break;

                case MainWindow.DuplicateArrayCommandKind.ArrayGrid when _lastDuplicateArrayCommand.Grid != null:
                    CreateArrayGrid(selected, selectionBounds, CloneArrayGridRequest(_lastDuplicateArrayCommand.Grid));
                    break;

                default:
                    UpdateStatus("Ultimo comando Duplica/Array non valido: ripetizione annullata.");
                    break;
            }
        }

        /// <summary>
        /// Same steps and checks as the Duplicate click handler, with its own messages and undo
        /// label. It stores the auto command again after success.
        /// </summary>
        private void RepeatDuplicateAuto(IReadOnlyList<MainWindow.WorkspaceItem> selected, Rect selectionBounds)
        {
            // The offset is worked out again from the current selection instead of reusing the
            // previous offset, so the copy goes wherever there is room now.
            Vector uniqueOffset = BuildSafeDuplicateOffset(selectionBounds, 8d);
            if (Math.Abs(uniqueOffset.X) <= 0.0001 && Math.Abs(uniqueOffset.Y) <= 0.0001)
            {
                MessageBox.Show(
                    "Non c'è spazio sufficiente nell'area griglia per ripetere la duplicazione automatica.",
                    "Ripeti duplicazione",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                UpdateStatus("Ripeti duplicazione annullato: spazio insufficiente nell'area griglia.");
                return;
            }

            SaveStateForUndo("RepeatDuplicateAuto");

            List<MainWindow.WorkspaceItem> duplicated = CloneSelectedItemsWithOffset(selected, uniqueOffset);
            foreach (MainWindow.WorkspaceItem item in duplicated)
            {
                AddWorkspaceItem(item, false, false);
            }

            SetSelection(duplicated, duplicated.LastOrDefault());
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            StoreLastDuplicateAutoCommand();
            UpdateStatus(Loc.F("Status.098", $"Ripetuta duplicazione automatica: creati {duplicated.Count} oggetti con offset X{Fmt(uniqueOffset.X)} Y{Fmt(uniqueOffset.Y)} mm."));
        }

        /// <summary>
        /// Checks the selection first so the dialog only opens when there is something to copy.
        /// </summary>
        private void OpenDuplicateOffsetDialog_Click(object sender, RoutedEventArgs e)
        {
            IReadOnlyList<MainWindow.WorkspaceItem> selected = GetSelectedItems();
            if (selected.Count == 0)
            {
                UpdateStatus("Seleziona almeno un oggetto da duplicare con offset.");
                return;
            }

            Rect selectionBounds = GetSelectionBounds();
            if (selectionBounds.IsEmpty)
            {
                UpdateStatus("La selezione non ha dimensioni valide per la duplicazione con offset.");
                return;
            }

            // A null request means the dialog was cancelled. Nothing is changed and no undo state
            // is saved.
            MainWindow.DuplicateOffsetRequest? request = ShowDuplicateOffsetDialog();
            if (request is null)
            {
                UpdateStatus("Duplica con offset annullato.");
                return;
            }

            CreateDuplicateOffset(selected, selectionBounds, request);
        }

        /// <summary>
        /// Same flow as the offset handler: check the selection, read the dialog, then build the
        /// grid from the request.
        /// </summary>
        private void OpenArrayGridDialog_Click(object sender, RoutedEventArgs e)
        {
            IReadOnlyList<MainWindow.WorkspaceItem> selected = GetSelectedItems();
            if (selected.Count == 0)
            {
                UpdateStatus("Seleziona almeno un oggetto per creare un array.");
                return;
            }

            Rect selectionBounds = GetSelectionBounds();
            if (selectionBounds.IsEmpty)
            {
                UpdateStatus("La selezione non ha dimensioni valide per l'array.");
                return;
            }

            MainWindow.ArrayGridRequest? request = ShowArrayGridDialog();
            if (request is null)
            {
                UpdateStatus("Array griglia annullato.");
                return;
            }

            CreateArrayGrid(selected, selectionBounds, request);
        }

        /// <summary>
        /// Same flow for the linear array: the selection must exist and have bounds before the
        /// dialog opens.
        /// </summary>
        private void OpenArrayLinearDialog_Click(object sender, RoutedEventArgs e)
        {
            IReadOnlyList<MainWindow.WorkspaceItem> selected = GetSelectedItems();
            if (selected.Count == 0)
            {
                UpdateStatus("Seleziona almeno un oggetto per creare un array lineare.");
                return;
            }

            Rect selectionBounds = GetSelectionBounds();
            if (selectionBounds.IsEmpty)
            {
                UpdateStatus("La selezione non ha dimensioni valide per l'array lineare.");
                return;
            }

            MainWindow.ArrayLinearRequest? request = ShowArrayLinearDialog();
            if (request is null)
            {
                UpdateStatus("Array lineare annullato.");
                return;
            }

            CreateArrayLinear(selected, selectionBounds, request);
        }

        /// <summary>
        /// Same flow for the circular array. Unlike the other dialogs, this one also receives the
        /// selection and its bounds.
        /// </summary>
        private void OpenArrayCircularDialog_Click(object sender, RoutedEventArgs e)
        {
            IReadOnlyList<MainWindow.WorkspaceItem> selected = GetSelectedItems();
            if (selected.Count == 0)
            {
                UpdateStatus("Seleziona almeno un oggetto per creare un array circolare.");
                return;
            }

            Rect selectionBounds = GetSelectionBounds();
            if (selectionBounds.IsEmpty)
            {
                UpdateStatus("La selezione non ha dimensioni valide per l'array circolare.");
                return;
            }

            // The selection and bounds are passed to the dialog as well. A null result means it
            // was cancelled.
            MainWindow.ArrayCircularRequest? request = ShowArrayCircularDialog(selected, selectionBounds);
            if (request is null)
            {
                UpdateStatus("Array circolare annullato.");
                return;
            }

            CreateArrayCircular(selected, selectionBounds, request);
        }

        /// <summary>
        /// Modal dialog for a grid array: columns and rows count the original, the gaps are the
        /// distances between copies. Null means the dialog was cancelled.
        /// </summary>
        private MainWindow.ArrayGridRequest? ShowArrayGridDialog()
        {
            // A fresh request supplies the default values shown in the four fields.
            var defaults = new MainWindow.ArrayGridRequest();
            // The dialog is owned by the main window and centred over it. Theme brushes are used
            // when the resources exist, with dark-grey and white fallbacks.
            System.Windows.Window dialog = new System.Windows.Window
            {
                Title = Loc.T("Array griglia"),
                Owner = this,
                Width = 390.0,
                MinWidth = 360.0,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = TryFindResource("PanelBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(32, 34, 38)),
                Foreground = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.White
            };

            Grid root = new Grid { Margin = new Thickness(14.0) };
            // Rows: 0 help, 1–4 fields, 5 spacer, 6 buttons.
            for (var row = 0; row < 5; row++)
            {
                // Auto height lets each row size to its label and text box.
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            // Row 5 is a fixed 10-unit gap between the fields and the buttons.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10.0) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            // The second column is a fixed 118 wide for the input boxes, and the first column
            // takes the rest for the labels.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118.0) });

            TextBlock helpText = new TextBlock
            {
                Text = Loc.T("Crea una griglia di copie della selezione. Colonne e righe contano anche l'originale."),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 0.0, 0.0, 12.0),
                Opacity = 0.88
            };
            Grid.SetRow(helpText, 0);
            Grid.SetColumnSpan(helpText, 2);
            root.Children.Add(helpText);

            // Columns and rows start as invariant-culture integers. The gaps are formatted through
            // Fmt.
            TextBox columnsBox = AddProductionFillNumericRow(root, 1, "Colonne", defaults.Columns.ToString(CultureInfo.InvariantCulture));
            TextBox rowsBox = AddProductionFillNumericRow(root, 2, "Righe", defaults.Rows.ToString(CultureInfo.InvariantCulture));
            TextBox gapXBox = AddProductionFillNumericRow(root, 3, "Distanza X mm", Fmt(defaults.GapX));
            TextBox gapYBox = AddProductionFillNumericRow(root, 4, "Distanza Y mm", Fmt(defaults.GapY));

            StackPanel buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0.0, 14.0, 0.0, 0.0)
            };
            // IsCancel lets Escape and this button close the dialog with a false result. IsDefault
            // lets Enter press Create.
            Button cancelButton = new Button { Content = Loc.T("Annulla"), MinWidth = 82.0, Margin = new Thickness(0.0, 0.0, 8.0, 0.0), Padding = new Thickness(8.0, 4.0, 8.0, 4.0), IsCancel = true };
            Button createButton = new Button { Content = Loc.T("Crea array"), MinWidth = 96.0, Padding = new Thickness(8.0, 4.0, 8.0, 4.0), IsDefault = true };
            buttonsPanel.Children.Add(cancelButton);
            buttonsPanel.Children.Add(createButton);
            Grid.SetRow(buttonsPanel, 6);
            Grid.SetColumnSpan(buttonsPanel, 2);
            root.Children.Add(buttonsPanel);

            // Stays null unless Create passes validation, so closing by any other route returns
            // null.
            MainWindow.ArrayGridRequest? result = null;
            createButton.Click += delegate
            {
                // Whole numbers from 1 to 1000 for columns and rows, and at least two copies in
                // all; the gaps may be negative to overlap the copies.
                if (!TryEvaluateNumericInput(columnsBox.Text, out double columns) || columns < 1 || columns > 1000 || Math.Abs(columns - Math.Round(columns)) > 0.000001 ||
                    !TryEvaluateNumericInput(rowsBox.Text, out double rows) || rows < 1 || rows > 1000 || Math.Abs(rows - Math.Round(rows)) > 0.000001 ||
                    Math.Round(columns) * Math.Round(rows) < 2)
                {
                    MessageBox.Show(dialog, Loc.T("Inserisci colonne e righe intere da 1 a 1000, per almeno due copie totali."), "Array griglia", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Gaps are only checked for being readable as numbers. Any value, including zero
                // or a negative one, is accepted.
                if (!TryEvaluateNumericInput(gapXBox.Text, out double gapX) || !TryEvaluateNumericInput(gapYBox.Text, out double gapY))
                {
                    MessageBox.Show(dialog, Loc.T("Inserisci distanze X e Y valide in mm."), "Array griglia", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // The counts are rounded to the nearest integer, since validation let through
                // values within 0.000001 of a whole number.
                result = new MainWindow.ArrayGridRequest
                {
                    Columns = (int)Math.Round(columns),
                    Rows = (int)Math.Round(rows),
                    GapX = gapX,
                    GapY = gapY
                };
                // Setting DialogResult closes the modal dialog. Invalid input returns before this
                // line, so the dialog stays open for correction.
                dialog.DialogResult = true;
            };

            dialog.Content = root;
            // ShowDialog blocks until the dialog closes. A true result together with a filled
            // request is the only way to return one.
            bool? dialogResult = dialog.ShowDialog();
            return dialogResult == true ? result : null;
        }

        /// <summary>
        /// Copies counts the original, which stays at the start angle; the others follow around
        /// the circle by the step angle. With the guide pivot the largest selected item is the
        /// centre and only the other items are copied; otherwise the centre lies one radius from
        /// the selection, opposite the start angle.
        /// </summary>
        private void CreateArrayCircular(IReadOnlyList<WorkspaceItem> selected, Rect selectionBounds, ArrayCircularRequest request)
        {
            // Without the guide pivot the whole selection and its bounds are the source. With it,
            // the guide context supplies the items, the bounds and the centre.
            var guideContext = request.UseGuidePivot ? BuildCircularArrayGuideContext(selected) : null;
            IReadOnlyList<WorkspaceItem> sources = guideContext?.SourceItems ?? selected;
            var sourceBounds = guideContext?.SourceBounds ?? selectionBounds;
            var sourceCenter = new Point(GetRectCenterX(sourceBounds), GetRectCenterY(sourceBounds));
            // The centre lies one radius away at start angle + 180°, so the source centre itself
            // sits on the circle at the start angle.
            var pivot = guideContext?.Pivot ?? GetPointOnCircle(sourceCenter, request.Radius, request.StartAngleDegrees + 180.0);
            // The copy count is copies minus the original, never below zero. Declining the prompt
            // returns before undo state is saved, so nothing changes.
            if (!ConfirmArrayCreationBudget("Array circolare", "array circolare", sources.Count, Math.Max(0L, request.Copies - 1L)))
            {
                return;
            }

            // The step angle comes from the copy count and the requested span.
            var stepAngle = GetCircularArrayStepAngle(request.Copies, request.SpanAngleDegrees);
            SaveStateForUndo("CreateArrayCircular");
            var createdItems = new List<WorkspaceItem>();
            // Index 0 stands for the original, which stays where it is, so only copies 1 to Copies
            // − 1 are made.
            for (var copyIndex = 1; copyIndex < request.Copies; copyIndex++)
            {
                // The offset moves the source centre onto the circle point for this copy. Example:
                // if the start angle is 0 and the step is 90°, copies 1–3 land at 90°, 180° and
                // 270° around the centre.
                var offset = GetPointOnCircle(pivot, request.Radius, request.StartAngleDegrees + copyIndex * stepAngle) - sourceCenter;
                // When rotation is requested, each copy is also turned by its own total angle from
                // the start, so copy 2 with a 90° step turns 180°.
                var clones = request.RotateCopies
                    ? CloneSelectedItemsWithOffsetAndRotation(sources, offset, copyIndex * stepAngle)
                    : CloneSelectedItemsWithOffset(sources, offset);
                foreach (var clone in clones)
                {
                    AddWorkspaceItem(clone);
                }
                createdItems.AddRange(clones);
            }

            // When no copies were made, for example with Copies of 1 or less, the original
            // selection stays selected.
            SetSelection(createdItems.Count > 0 ? createdItems : selected, createdItems.LastOrDefault() ?? selected.LastOrDefault());
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            // The request is stored only after a run that gets past the budget prompt, so Repeat
            // replays it.
            StoreLastArrayCircularCommand(request);
            UpdateStatus(Loc.F("Array circolare creato: {0} copie totali, raggio {1} mm.", request.Copies, Fmt(request.Radius)));
        }
    

        /// <summary>
        /// One copy of the selection, moved by the requested offset. Like the other arrays it
        /// undoes as one step and leaves the copy selected.
        /// </summary>
        private void CreateDuplicateOffset(IReadOnlyList<WorkspaceItem> selected, Rect selectionBounds, DuplicateOffsetRequest request)
        {
            // No space or budget check is made here. The copy goes exactly where the offset puts
            // it, even outside the workspace.
            SaveStateForUndo("CreateDuplicateOffset");
            // The offset comes straight from the request in X and Y, and every selected item moves
            // by the same amount.
            var clones = CloneSelectedItemsWithOffset(selected, new Vector(request.OffsetX, request.OffsetY));
            foreach (var clone in clones)
            {
                AddWorkspaceItem(clone, false, false);
            }

            SetSelection(clones, clones.LastOrDefault());
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            StoreLastDuplicateOffsetCommand(request);
            UpdateStatus("Duplicato con offset creato.");
        }
    }
}
