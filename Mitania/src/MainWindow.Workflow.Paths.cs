/*
 * Orders a flat list of planned laser paths for output: guide paths first, then engrave-like
 * paths, then cut paths grouped into components. A travel anchor starts at (0,0) and is moved to
 * the exit point of the last guide path, then of the last engrave path, so each optimized group
 * begins its nearest-neighbour search where the previous group ended. Each cut path is linked to
 * its smallest closed, non-slot container, and paths are grouped by the outer path they resolve
 * to. Paths inside a component are ordered by the internals-first setting, and the components are
 * then ordered by manual order, travel distance or first appearance. A path's entry and exit
 * points are its first and last canvas points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns a new list, but it holds the same path objects, and it sets ComponentKey and
    /// IsPrimaryOuter on each of them (ContainmentDepth on cut paths too). Paths whose operation is
    /// not guide, engrave-like or cut are left out of the result.
    /// </summary>
    private List<LaserPlannedPath> BuildOrderedLaserPlan(List<LaserPlannedPath> paths)
    {
        var orderedPlan = new List<LaserPlannedPath>();
        var currentAnchor = new Point(0, 0);

        var guidePaths = paths
            .Where(path => path.Operation == OperationKind.Guide)
            .OrderBy(path => path.ItemOrder)
            .ThenBy(path => path.PathOrder)
            .ToList();
        // Manual order wins over travel optimization. With neither, the item/path-order sort above
        // stands.
        var orderedGuidePaths = ManualCutOrderIsActive(guidePaths)
            ? guidePaths
                .OrderBy(GetManualCutOrderValue)
                .ThenBy(path => path.ItemOrder)
                .ThenBy(path => path.PathOrder)
                .ToList()
            : _uiPreferences.GCodeOptimizeTravelOrder
                ? OptimizePathOrderByNearestTravel(guidePaths, currentAnchor, false)
                : guidePaths;

        foreach (var path in orderedGuidePaths)
        {
            path.ComponentKey = "guide:" + path.SourceItem.Id + ":" + path.PathOrder.ToString(CultureInfo.InvariantCulture);
            path.IsPrimaryOuter = false;
            orderedPlan.Add(path);
        }

        if (orderedGuidePaths.Count > 0)
        {
            // The engrave search starts from where the last guide path ends. If there are no guide
            // paths, it stays at (0,0).
            currentAnchor = GetPathExitPoint(orderedGuidePaths[^1]);
        }

        var engraveOperations = paths
            .Where(path => IsEngraveLikeOperation(path.Operation))
            .OrderBy(path => path.ItemOrder)
            .ThenBy(path => path.PathOrder)
            .ToList();
        var orderedEngravePaths = ManualCutOrderIsActive(engraveOperations)
            ? engraveOperations
                .OrderBy(GetManualCutOrderValue)
                .ThenBy(path => path.ItemOrder)
                .ThenBy(path => path.PathOrder)
                .ToList()
            : _uiPreferences.GCodeOptimizeTravelOrder
                ? OptimizeEngravePathOrderPreservingSmartFill(engraveOperations, currentAnchor)
                : engraveOperations;

        foreach (var path in orderedEngravePaths)
        {
            path.ComponentKey = "engrave:" + path.SourceItem.Id + ":" + path.PathOrder.ToString(CultureInfo.InvariantCulture);
            path.IsPrimaryOuter = false;
            orderedPlan.Add(path);
        }

        if (orderedEngravePaths.Count > 0)
        {
            currentAnchor = GetPathExitPoint(orderedEngravePaths[^1]);
        }

        var cutCandidates = paths
            .Where(path => path.Operation == OperationKind.Cut)
            .ToList();

        if (cutCandidates.Count == 0)
        {
            // With no cut paths, the plan holds only the guide and engrave paths.
            return orderedPlan;
        }

        var useManualCutOrder = ManualCutOrderIsActive(cutCandidates);
        // Only closed, non-slot cut paths can act as containers. Sorting by bounding-box area puts
        // the smallest first, which later breaks ties in container search.
        var orderedCutCandidates = cutCandidates
            .Where(path => path.IsClosed && !path.SourceItem.IsSlotItem)
            .OrderBy(path => path.Bounds.Width * path.Bounds.Height)
            .ThenBy(path => path.ItemOrder)
            .ThenBy(path => path.PathOrder)
            .ToList();
        // For each source item, the closed non-slot cut path with the lowest PathOrder, whatever
        // its area.
        var outerByItemId = orderedCutCandidates
            .GroupBy(path => path.SourceItem.Id)
            .ToDictionary(group => group.Key, group => group.OrderBy(path => path.PathOrder).First());

        var immediateContainerByPath = new Dictionary<LaserPlannedPath, LaserPlannedPath?>();
        // A container is looked up for every cut path, open and slot paths included, but only
        // closed non-slot paths can be containers. A path with no container maps to null.
        foreach (var candidate in cutCandidates)
        {
            immediateContainerByPath[candidate] = FindImmediateContainer(candidate, orderedCutCandidates);
        }

        foreach (var path in cutCandidates)
        {
            var outer = ResolveComponentOuter(path, outerByItemId, immediateContainerByPath);
            path.ComponentKey = outer is not null ? BuildPathKey(outer) : BuildPathKey(path);
            path.ContainmentDepth = GetContainmentDepth(path, immediateContainerByPath);
            path.IsPrimaryOuter = outer is not null && ReferenceEquals(path, outer);
            // A path that resolves to no outer becomes its own component (its key is its own path
            // key). It is primary only if it is closed and not a slot, so an open or slot path on
            // its own is handled as an internal path.
            if (outer is null)
            {
                path.IsPrimaryOuter = path.IsClosed && !path.SourceItem.IsSlotItem;
            }
        }

        var orderedComponents = cutCandidates
            .GroupBy(path => path.ComponentKey)
            .Select(group =>
            {
                var all = group.ToList();
                // Within the manual-order value, slots come before other paths, and deeper nested
                // paths come before shallower ones. Position (top, then left) and item/path order
                // break any remaining ties.
                var slotOrSurfacePaths = all
                    .Where(path => !path.IsPrimaryOuter)
                    .OrderBy(GetManualCutOrderValue)
                    .ThenByDescending(path => path.SourceItem.IsSlotItem)
                    .ThenByDescending(path => path.ContainmentDepth)
                    .ThenBy(path => path.Bounds.Top)
                    .ThenBy(path => path.Bounds.Left)
                    .ThenBy(path => path.ItemOrder)
                    .ThenBy(path => path.PathOrder)
                    .ToList();

                var primaryOuter = all
                    .Where(path => path.IsPrimaryOuter)
                    .OrderBy(GetManualCutOrderValue)
                    .ThenBy(path => path.ItemOrder)
                    .ThenBy(path => path.PathOrder)
                    .ToList();

                // This is the start of the first non-primary path in the group's original order,
                // or the first path's start if all are primary. It is not the anchor left by the
                // previous component, so the travel search inside a component begins at one of its
                // own paths.
                var entryAnchor = GetComponentEntryAnchor(all, currentAnchor);
                List<LaserPlannedPath> internalPaths;
                List<LaserPlannedPath> outerPaths;

                if (_uiPreferences.GCodeCutInternalsFirst)
                {
                    internalPaths = _uiPreferences.GCodeOptimizeTravelOrder
                        ? OptimizeInternalCutPathOrderByNearestTravel(slotOrSurfacePaths, entryAnchor, immediateContainerByPath)
                        : slotOrSurfacePaths;
                    // The outer search starts where the last internal path ends. If there are no
                    // internal paths, it starts from the entry anchor.
                    var internalExit = internalPaths.Count > 0 ? GetPathExitPoint(internalPaths[^1]) : entryAnchor;
                    outerPaths = _uiPreferences.GCodeOptimizeTravelOrder
                        ? OptimizePathOrderByNearestTravel(primaryOuter, internalExit, preservePrimaryOuterLast: true)
                        : primaryOuter;
                }
                else
                {
                    outerPaths = _uiPreferences.GCodeOptimizeTravelOrder
                        ? OptimizePathOrderByNearestTravel(primaryOuter, entryAnchor, preservePrimaryOuterLast: false)
                        : primaryOuter;
                    var outerExit = outerPaths.Count > 0 ? GetPathExitPoint(outerPaths[^1]) : entryAnchor;
                    internalPaths = _uiPreferences.GCodeOptimizeTravelOrder
                        ? OptimizeInternalCutPathOrderByNearestTravel(slotOrSurfacePaths, outerExit, immediateContainerByPath)
                        : slotOrSurfacePaths;
                }

                var combined = new List<LaserPlannedPath>();
                if (_uiPreferences.GCodeCutInternalsFirst)
                {
                    combined.AddRange(internalPaths);
                    combined.AddRange(outerPaths);
                }
                else
                {
                    combined.AddRange(outerPaths);
                    combined.AddRange(internalPaths);
                }

                return combined;
            })
            .Where(component => component.Count > 0)
            .ToList();

        // Components are ordered against the anchor left by the engrave paths. The anchor is not
        // moved while the components are being built, so every component sees the same value here.
        var orderedCutComponents = useManualCutOrder
            ? orderedComponents
                .OrderBy(GetComponentManualCutOrderValue)
                .ThenBy(component => component.Min(path => path.ItemOrder))
                .ThenBy(component => component.Min(path => path.Bounds.Top))
                .ThenBy(component => component.Min(path => path.Bounds.Left))
                .ToList()
            : _uiPreferences.GCodeOptimizeTravelOrder
                ? OptimizeComponentOrderByNearestTravel(orderedComponents, currentAnchor)
                : orderedComponents;

        foreach (var component in orderedCutComponents)
        {
            orderedPlan.AddRange(component);
        }

        return orderedPlan;
    }

    private static List<List<LaserPlannedPath>> OptimizeComponentOrderByNearestTravel(
        List<List<LaserPlannedPath>> components,
        Point start)
    {
        // The presort sets the tie-breaking order. Because the distance test below is a strict
        // less-than, equally near components keep this order (lowest item order, then top, then
        // left).
        var remaining = components
            .OrderBy(component => component.Min(path => path.ItemOrder))
            .ThenBy(component => component.Min(path => path.Bounds.Top))
            .ThenBy(component => component.Min(path => path.Bounds.Left))
            .ToList();

        var ordered = new List<List<LaserPlannedPath>>();
        var currentAnchor = start;

        while (remaining.Count > 0)
        {
            var bestIndex = 0;
            var bestDistance = double.MaxValue;

            for (var index = 0; index < remaining.Count; index++)
            {
                // Greedy nearest neighbour. For example, with the anchor at (0,0) and component
                // entries at (3,4) and (6,8), the distances are 5 and 10, so the first component
                // is chosen. The anchor then moves to the exit point of its last path.
                var distance = (GetComponentEntryPoint(remaining[index]) - currentAnchor).Length;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = index;
                }
            }

            var chosen = remaining[bestIndex];
            remaining.RemoveAt(bestIndex);
            ordered.Add(chosen);
            if (chosen.Count > 0)
            {
                currentAnchor = GetPathExitPoint(chosen[^1]);
            }
        }

        return ordered;
    }

    /// <summary>
    /// Greedy nearest-neighbour ordering over a copy of the input. Each step scans all remaining
    /// paths, so the work grows with the square of the count. Ties go to the earliest remaining
    /// path.
    /// </summary>
    private static List<LaserPlannedPath> OptimizePathOrderByNearestTravel(
        IReadOnlyList<LaserPlannedPath> paths,
        Point start,
        bool preservePrimaryOuterLast)
    {
        var remaining = paths.ToList();
        var ordered = new List<LaserPlannedPath>();
        var currentAnchor = start;

        while (remaining.Count > 0)
        {
            var bestIndex = 0;
            var bestDistance = double.MaxValue;

            for (var index = 0; index < remaining.Count; index++)
            {
                var candidate = remaining[index];
                // While any non-primary path remains, primary outers are skipped, so they come out
                // last. Something is always chosen: if a primary path is skipped, a non-primary
                // path is still in the list to be picked.
                if (preservePrimaryOuterLast && candidate.IsPrimaryOuter && remaining.Any(path => !path.IsPrimaryOuter))
                {
                    continue;
                }

                var distance = (GetPathEntryPoint(candidate) - currentAnchor).Length;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = index;
                }
            }

            var chosen = remaining[bestIndex];
            remaining.RemoveAt(bestIndex);
            ordered.Add(chosen);
            currentAnchor = GetPathExitPoint(chosen);
        }

        return ordered;
    }

    /// <summary>
    /// Orders interior cut paths while respecting containment (e.g. a slot that sits inside
    /// another interior surface must be emitted before its container) and, when Manual Order is
    /// active, per-path G-Code order. Among the paths that are currently eligible, the next one is
    /// chosen by preferring lower manual order and using travel distance as the tiebreaker. This
    /// lets Manual Order override containment (an outer surface with a lower order number cuts
    /// before the slots it contains) while nested paths still cut their children first.
    /// </summary>
    private static List<LaserPlannedPath> OptimizeInternalCutPathOrderByNearestTravel(
        IReadOnlyList<LaserPlannedPath> paths,
        Point start,
        IReadOnlyDictionary<LaserPlannedPath, LaserPlannedPath?> immediateContainerByPath)
    {
        var remaining = paths.ToList();
        var ordered = new List<LaserPlannedPath>();
        var currentAnchor = start;

        while (remaining.Count > 0)
        {
            var eligibleIndices = new List<int>();
            for (var index = 0; index < remaining.Count; index++)
            {
                var candidate = remaining[index];
                // A path is held back while some remaining path names it as its immediate
                // container. A container that is not in this list never blocks anything.
                var hasUncutNestedChild = remaining.Any(other =>
                    !ReferenceEquals(other, candidate) &&
                    immediateContainerByPath.TryGetValue(other, out var container) &&
                    ReferenceEquals(container, candidate));

                if (!hasUncutNestedChild)
                {
                    eligibleIndices.Add(index);
                }
            }

            // If every remaining path is blocked (for example, two paths that each list the other
            // as container), all of them become eligible so the loop still ends.
            if (eligibleIndices.Count == 0)
            {
                eligibleIndices.AddRange(Enumerable.Range(0, remaining.Count));
            }

            // Checked again on each pass against the paths still remaining, so whether manual
            // order applies can change as paths are removed.
            var useManualOrder = ManualCutOrderIsActive(remaining);

            var bestIndex = eligibleIndices[0];
            var bestOrder = useManualOrder ? GetManualCutOrderValue(remaining[bestIndex]) : int.MaxValue;
            var bestDistance = (GetPathEntryPoint(remaining[bestIndex]) - currentAnchor).Length;

            foreach (var candidateIndex in eligibleIndices.Skip(1))
            {
                var candidate = remaining[candidateIndex];
                var candidateOrder = useManualOrder ? GetManualCutOrderValue(candidate) : int.MaxValue;
                var candidateDistance = (GetPathEntryPoint(candidate) - currentAnchor).Length;

                // For example, with manual order active and the anchor at (0,0), a path with order
                // 1 at distance 10 beats a path with order 2 at distance 1. Equal order and equal
                // distance keep the earlier eligible index.
                var isBetter = useManualOrder
                    ? candidateOrder < bestOrder || (candidateOrder == bestOrder && candidateDistance < bestDistance)
                    : candidateDistance < bestDistance;

                if (isBetter)
                {
                    bestIndex = candidateIndex;
                    bestOrder = candidateOrder;
                    bestDistance = candidateDistance;
                }
            }

            var chosen = remaining[bestIndex];
            remaining.RemoveAt(bestIndex);
            ordered.Add(chosen);
            currentAnchor = GetPathExitPoint(chosen);
        }

        return ordered;
    }

    private static Point GetComponentEntryAnchor(IReadOnlyList<LaserPlannedPath> component, Point fallback)
    {
        // Gives the fallback only for an empty component.
        if (component.Count == 0)
        {
            return fallback;
        }

        return GetComponentEntryPoint(component);
    }

    private static Point GetComponentEntryPoint(IReadOnlyList<LaserPlannedPath> component)
    {
        // The entry is the start of the first non-primary path, because in the internals-first
        // layout that path is cut first. If every path is primary, the first path's start is used.
        var firstNonPrimary = component.FirstOrDefault(path => !path.IsPrimaryOuter);
        if (firstNonPrimary is null)
        {
            return GetPathEntryPoint(component[0]);
        }

        return GetPathEntryPoint(firstNonPrimary);
    }

    /// <summary>
    /// A path with no points counts as starting at (0,0), so it is measured as if it sat at that
    /// point.
    /// </summary>
    private static Point GetPathEntryPoint(LaserPlannedPath path)
    {
        if (path.CanvasPath.Count == 0)
        {
            return new Point(0, 0);
        }

        return path.CanvasPath[0];
    }

    /// <summary>
    /// A path with no points counts as ending at (0,0), so the anchor after such a path goes back
    /// there.
    /// </summary>
    private static Point GetPathExitPoint(LaserPlannedPath path)
    {
        if (path.CanvasPath.Count == 0)
        {
            return new Point(0, 0);
        }

        return path.CanvasPath[^1];
    }

    /// <summary>
    /// Invariant culture keeps the key the same under any locale. Cut keys have no prefix, unlike
    /// the "guide:" and "engrave:" keys set earlier.
    /// </summary>
    private static string BuildPathKey(LaserPlannedPath path)
    {
        return path.SourceItem.Id + ":" + path.PathOrder.ToString(CultureInfo.InvariantCulture);
    }

    private static LaserPlannedPath? FindImmediateContainer(
        LaserPlannedPath path,
        IReadOnlyList<LaserPlannedPath> outerCandidates)
    {
        // The immediate container is the smallest-area candidate, other than the path itself, that
        // contains the path. Ties go to lower item order, then lower path order. The result is
        // null when no candidate contains the path.
        return outerCandidates
            .Where(candidate => !ReferenceEquals(candidate, path) && PathIsInsideContainer(path, candidate))
            .OrderBy(candidate => candidate.Bounds.Width * candidate.Bounds.Height)
            .ThenBy(candidate => candidate.ItemOrder)
            .ThenBy(candidate => candidate.PathOrder)
            .FirstOrDefault();
    }
}
