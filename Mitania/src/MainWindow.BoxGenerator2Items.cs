/*
 * Lays out a box as flat, named panels, links their edges with male and female finger joints, and
 * adds interlocking dividers with matching wall slots and bottom guide lines.
 * CreateBoxGenerator2BaseItems builds the walls, bottom and optional top first.
 * CreateBoxGenerator2DividerItems then reads those panels twice: their overall bounds decide where
 * the divider pieces start, and the panels named "Front", "Back", "Left", "Right" and "Bottom"
 * receive the slots and guides. Each divider is split into runs, which are stretches of
 * consecutive segments that have not been removed, and every run becomes its own closed polyline
 * with half-depth notches where the crossing dividers pass.
 * BoxGenerator2HasItemsOutsideMachineGrid checks the finished items against the configured machine
 * area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true as soon as one item pokes past the machine area, and false when the area is not
    /// a finite positive size, so no check is possible without a valid machine size.
    /// </summary>
    private bool BoxGenerator2HasItemsOutsideMachineGrid(IReadOnlyList<WorkspaceItem> items)
    {
        var (machineWidth, machineHeight) = GetConfiguredMachineArea();
        if (!IsFinitePositive(machineWidth) || !IsFinitePositive(machineHeight))
        {
            return false;
        }

        var machineBounds = new Rect(0d, 0d, machineWidth, machineHeight);
        // Math.Max(0.001, 0.25) is always 0.25, so the area grows by 0.25 on every side; on a 300
        // x 200 machine an item whose right edge is at 300.2 still fits, while one at 300.3 is
        // outside.
        machineBounds.Inflate(Math.Max(0.001d, 0.25d), Math.Max(0.001d, 0.25d));
        foreach (var item in items)
        {
            var bounds = GetItemBounds(item);
            // Items with empty or near-zero bounds are skipped, so a degenerate item never makes
            // the result true.
            if (bounds.IsEmpty || bounds.Width <= 0.001d || bounds.Height <= 0.001d)
            {
                continue;
            }

            // Testing the top-left and bottom-right corners covers the whole axis-aligned
            // rectangle, since a rectangle lies inside another only when both of those corners do.
            if (!machineBounds.Contains(new Point(bounds.Left, bounds.Top)) || !machineBounds.Contains(new Point(bounds.Right, bounds.Bottom)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Panels are placed side by side in a flat layout: an optional top row, then left, front,
    /// right and back in one row, then the bottom underneath. When finger joints are on, the joint
    /// settings are attached after every panel exists.
    /// </summary>
    private List<WorkspaceItem> CreateBoxGenerator2BaseItems(
        double outerWidth,
        double outerDepth,
        double outerHeight,
        double thickness,
        double gap,
        bool openTop,
        bool useFingerJoints,
        double fitCompensation)
    {
        var depth = outerDepth;
        var panelDepth = depth;
        // The front and back lose one thickness for the bottom joint, plus one more when a top
        // closes the box. With thickness 3 and a closed top this is 6, so a height of 50 leaves a
        // panel height of 44.
        var frontBackTopTabHeight = useFingerJoints ? thickness + (openTop ? 0d : thickness) : 0d;
        var sideTopTabHeight = useFingerJoints ? thickness : 0d;
        var sideBottomTabHeight = useFingerJoints && !openTop ? thickness : 0d;
        var panelHeight = Math.Max(1d, outerHeight - frontBackTopTabHeight);
        // The front and back are narrowed by two thicknesses so the side joints make up the full
        // outer width; with width 100 and thickness 3 they are 94 wide.
        var sidePanelWidth = Math.Max(1d, outerWidth - (useFingerJoints ? thickness * 2d : 0d));
        var panelWidth = Math.Max(1d, outerWidth);
        var rowTop = 0d;
        // When the box is closed, the top takes the first row and everything else moves down by
        // depth + gap; with depth 60 and gap 5 the wall row starts at y 65.
        var rowBase = rowTop + (openTop ? 0d : depth + gap);

        // rowTop is 0 here, so this is simply the left panel's width plus the gap, used as an x
        // position.
        var columnLongPanelX = rowTop + panelDepth + gap;
        var columnSideY = rowBase + sideBottomTabHeight;
        var columnFrontX = columnLongPanelX;
        // Worked example (width 100, depth 60, gap 5): front column at 65, right at 170, back at
        // 235, with the front and back shifted right by sideTopTabHeight.
        var columnRightX = columnFrontX + outerWidth + gap;
        var columnBackX = columnRightX + panelDepth + gap;
        var columnBottomX = columnLongPanelX;
        // The bottom sits one full outer height plus the gap below the wall row, at y 120 in the
        // example above.
        var columnBottomY = rowBase + outerHeight + gap;

        WorkspaceItem? top = null;
        if (!openTop)
        {
            top = WorkspaceItem.CreateRectangle(columnLongPanelX, rowTop, panelWidth, depth);
            top.Name = "Top";
        }

        var left = WorkspaceItem.CreateRectangle(0d, columnSideY, panelDepth, panelHeight);
        var front = WorkspaceItem.CreateRectangle(columnFrontX + sideTopTabHeight, columnSideY, sidePanelWidth, panelHeight);
        var right = WorkspaceItem.CreateRectangle(columnRightX, columnSideY, panelDepth, panelHeight);
        var back = WorkspaceItem.CreateRectangle(columnBackX + sideTopTabHeight, columnSideY, sidePanelWidth, panelHeight);
        var bottom = WorkspaceItem.CreateRectangle(columnBottomX, columnBottomY, panelWidth, depth);
        left.Name = "Left";
        front.Name = "Front";
        right.Name = "Right";
        back.Name = "Back";
        bottom.Name = "Bottom";

        // Items are returned as top (when present), left, front, right, back, bottom. The socket
        // code later finds these panels by the names set above, so renaming them breaks the
        // divider slots.
        var items = new List<WorkspaceItem>();
        if (top != null) items.Add(top);
        items.Add(left);
        items.Add(front);
        items.Add(right);
        items.Add(back);
        items.Add(bottom);

        if (useFingerJoints)
        {
            ApplyBoxGenerator2BaseJoints(top, left, front, right, back, bottom, thickness, fitCompensation);
        }

        return items;
    }

    /// <summary>
    /// Every wall's bottom edge is male into one edge of the bottom panel. The front and back are
    /// male on both vertical edges, so the left and right panels take female slots on both of
    /// theirs. The back's left edge pairs with the right panel and its right edge with the left
    /// panel, which closes the ring of walls.
    /// </summary>
    private static void ApplyBoxGenerator2BaseJoints(
        WorkspaceItem? top,
        WorkspaceItem left,
        WorkspaceItem front,
        WorkspaceItem right,
        WorkspaceItem back,
        WorkspaceItem bottom,
        double thickness,
        double fitCompensation)
    {
        SetJointPair(front, RectangleSide.Bottom, bottom, RectangleSide.Top, thickness, fitCompensation);
        SetJointPair(back, RectangleSide.Bottom, bottom, RectangleSide.Bottom, thickness, fitCompensation);
        SetJointPair(left, RectangleSide.Bottom, bottom, RectangleSide.Left, thickness, fitCompensation);
        SetJointPair(right, RectangleSide.Bottom, bottom, RectangleSide.Right, thickness, fitCompensation);

        SetJointPair(front, RectangleSide.Left, left, RectangleSide.Right, thickness, fitCompensation);
        SetJointPair(front, RectangleSide.Right, right, RectangleSide.Left, thickness, fitCompensation);
        SetJointPair(back, RectangleSide.Left, right, RectangleSide.Right, thickness, fitCompensation);
        SetJointPair(back, RectangleSide.Right, left, RectangleSide.Left, thickness, fitCompensation);

        // Top joints are added only for a closed box; with an open top the upper wall edges keep
        // whatever joint they had before.
        if (top != null)
        {
            SetJointPair(front, RectangleSide.Top, top, RectangleSide.Bottom, thickness, fitCompensation);
            SetJointPair(back, RectangleSide.Top, top, RectangleSide.Top, thickness, fitCompensation);
            SetJointPair(left, RectangleSide.Top, top, RectangleSide.Left, thickness, fitCompensation);
            SetJointPair(right, RectangleSide.Top, top, RectangleSide.Right, thickness, fitCompensation);
        }
    }

    /// <summary>
    /// The first edge gets the male teeth and the second the matching female slots, both sized
    /// from the material thickness and carrying the same fit compensation.
    /// </summary>
    private static void SetJointPair(
        WorkspaceItem male,
        RectangleSide maleSide,
        WorkspaceItem female,
        RectangleSide femaleSide,
        double thickness,
        double fitCompensation)
    {
        var maleJoint = JointSettings.FromThickness(thickness);
        maleJoint.FitCompensation = fitCompensation;
        // The female settings start as a clone of the male ones, and only their mode is changed,
        // so the thickness-based sizing and fit compensation stay the same on both sides.
        var femaleJoint = maleJoint.Clone();
        femaleJoint.Mode = JointMode.Female;
        male.SetJoint(maleSide, maleJoint);
        female.SetJoint(femaleSide, femaleJoint);
    }

    /// <summary>
    /// Returns an empty list when there are no dividers on either axis. Otherwise every run of
    /// every divider becomes a polyline, laid out in a single row under the base items, followed by
    /// the wall sockets and bottom guides.
    /// </summary>
    private List<WorkspaceItem> CreateBoxGenerator2DividerItems(
        BoxGenerator2State state,
        IReadOnlyList<WorkspaceItem> baseItems)
    {
        var items = new List<WorkspaceItem>();
        if (state.DividersX <= 0 && state.DividersY <= 0)
        {
            return items;
        }

        // The fractions and removed segments are prepared before any run or slot is computed,
        // because both helpers below read them from the state.
        NormalizeBox2DividerFractions(state);
        PruneBox2RemovedDividerSegments(state);
        var internalWidth = Math.Max(1d, state.Width - state.Thickness * 2d);
        var internalDepth = Math.Max(1d, state.Depth - state.Thickness * 2d);
        // The inner height always loses one thickness for the bottom and a second one only when
        // the top is closed: with height 50 and thickness 3 it is 44 closed and 47 open.
        var internalHeight = Math.Max(1d, state.Height - state.Thickness - (state.OpenTop ? 0d : state.Thickness));
        var runGap = Math.Max(4d, state.Gap);
        // The slot width is the material thickness plus the tolerance, so a divider fits into its
        // crossing piece; it never drops below 0.4.
        var slotWidth = Math.Max(0.4d, state.Thickness + state.Tolerance);
        // Each crossing takes half the inner height from each piece. Dividers on the X axis are
        // notched from the top and those on the Y axis from the bottom, so the two halves
        // interlock.
        var slotDepth = Math.Max(0.4d, internalHeight / 2d);
        var generatedBounds = GetGeneratedItemsBounds(baseItems);
        // The pieces start one gap (at least 4) below the bottom edge of the base items, which
        // keeps them clear of the panels.
        var nextY = generatedBounds.Bottom + runGap;

        var nextX = generatedBounds.Left;
        for (var index = 0; index < state.DividersX; index++)
        {
            var addedAnyRun = false;
            foreach (var run in GetBox2DividerRuns(state, "X", index, internalDepth))
            {
                var runLength = run.Length;
                var slotCenters = GetBox2DividerRunSlotCenters(state, "X", index, run, internalDepth);
                var divider = CreateBoxGenerator2DividerPolyline(BuildBox2DividerRunName("Divisore verticale", index, run), nextX, nextY, runLength, internalHeight, slotWidth, slotDepth, slotCenters, slotFromTop: true, endTabLength: slotWidth);
                items.Add(divider);
                nextX += divider.Width + runGap;
                addedAnyRun = true;
            }

            // A divider whose segments are all removed produces no piece, but it still moves the
            // cursor by one gap.
            if (!addedAnyRun)
            {
                nextX += runGap;
            }
        }

        // One extra gap separates the X group from the Y group, but only when both groups exist.
        if (state.DividersX > 0 && state.DividersY > 0)
        {
            nextX += runGap;
        }

        for (var index = 0; index < state.DividersY; index++)
        {
            var addedAnyRun = false;
            foreach (var run in GetBox2DividerRuns(state, "Y", index, internalWidth))
            {
                var runLength = run.Length;
                var slotCenters = GetBox2DividerRunSlotCenters(state, "Y", index, run, internalWidth);
                var divider = CreateBoxGenerator2DividerPolyline(BuildBox2DividerRunName("Divisore orizzontale", index, run), nextX, nextY, runLength, internalHeight, slotWidth, slotDepth, slotCenters, slotFromTop: false, endTabLength: slotWidth);
                items.Add(divider);
                nextX += divider.Width + runGap;
                addedAnyRun = true;
            }

            if (!addedAnyRun)
            {
                nextX += runGap;
            }
        }

        AddBox2ExternalDividerSockets(state, baseItems, items, internalWidth, internalDepth, internalHeight, slotWidth);

        return items;
    }

    /// <summary>
    /// Indices are shown one-based. For divider index 1, a run over segment 2 gives "... 2.3", and
    /// a run over segments 0 to 2 gives "... 2.1-3".
    /// </summary>
    private static string BuildBox2DividerRunName(string baseName, int dividerIndex, Box2DividerRun run)
    {
        if (run.StartSegmentIndex == run.EndSegmentIndex)
        {
            return $"{baseName} {dividerIndex + 1}.{run.StartSegmentIndex + 1}";
        }

        return $"{baseName} {dividerIndex + 1}.{run.StartSegmentIndex + 1}-{run.EndSegmentIndex + 1}";
    }

    /// <summary>
    /// Walks the segments between consecutive boundaries and merges each stretch of present
    /// segments into one run. A run's length in the same units as totalLength comes from the
    /// boundary fractions, and each end is clamped to the range 0 to totalLength.
    /// </summary>
    private static List<Box2DividerRun> GetBox2DividerRuns(
        BoxGenerator2State state,
        string axis,
        int dividerIndex,
        double totalLength)
    {
        var runs = new List<Box2DividerRun>();
        var boundaries = GetBox2SegmentBoundaries(state, axis);
        var runStart = -1;

        for (var segmentIndex = 0; segmentIndex < boundaries.Count - 1; segmentIndex++)
        {
            var present = !IsBox2DividerSegmentRemoved(state, axis, dividerIndex, segmentIndex);
            if (present && runStart < 0)
            {
                runStart = segmentIndex;
            }

            var isLast = segmentIndex == boundaries.Count - 2;
            // Because && binds tighter than ||, the loop continues while a run is still open on a
            // middle segment, or while no run is open at all. It reaches the closing code only
            // when a run ends at a removed segment or at the last segment.
            if (present && !isLast || runStart < 0)
            {
                continue;
            }

            // Trace with boundaries [0, 0.3, 0.6, 1], totalLength 100 and only segment 1 removed.
            // Segment 1 closes the run 0..0 at 0 to 30, and the last segment closes the run 2..2
            // at 60 to 100.
            var runEnd = present && isLast ? segmentIndex : segmentIndex - 1;
            var from = Math.Max(0d, Math.Min(totalLength, boundaries[runStart] * totalLength));
            var to = Math.Max(0d, Math.Min(totalLength, boundaries[runEnd + 1] * totalLength));
            // Runs no longer than 0.1 are dropped, so a removed-segment pattern never yields a
            // sliver piece.
            if (to > from + 0.1d)
            {
                runs.Add(new Box2DividerRun(runStart, runEnd, from, to));
            }

            runStart = -1;
        }

        return runs;
    }

    /// <summary>
    /// Gives the notch centres for one run, measured from the run's start. Crossing dividers come
    /// from the other axis's fractions scaled by totalLength; a crossing is skipped if it lies
    /// within 0.1 of either run end or outside the run, or if Box2DividerIntersectionExists rejects
    /// it.
    /// </summary>
    private static List<double> GetBox2DividerRunSlotCenters(
        BoxGenerator2State state,
        string axis,
        int dividerIndex,
        Box2DividerRun run,
        double totalLength)
    {
        var centers = new List<double>();
        if (axis == "X")
        {
            for (var crossingIndex = 0; crossingIndex < state.DividerYFractions.Count; crossingIndex++)
            {
                var center = state.DividerYFractions[crossingIndex] * totalLength;
                if (center <= run.From + 0.1d || center >= run.To - 0.1d || !Box2DividerIntersectionExists(state, "X", dividerIndex, crossingIndex))
                {
                    continue;
                }

                // Example: a crossing fraction of 0.5 with a length of 80 sits at 40, so inside a
                // run from 30 to 80 the notch centre is 10.
                centers.Add(center - run.From);
            }
        }
        else
        {
            for (var crossingIndex = 0; crossingIndex < state.DividerXFractions.Count; crossingIndex++)
            {
                var center = state.DividerXFractions[crossingIndex] * totalLength;
                if (center <= run.From + 0.1d || center >= run.To - 0.1d || !Box2DividerIntersectionExists(state, "Y", dividerIndex, crossingIndex))
                {
                    continue;
                }

                centers.Add(center - run.From);
            }
        }

        return centers;
    }

    /// <summary>
    /// A crossing is notched only when the main divider has both segments next to the crossing,
    /// with indices crossing and crossing + 1, and the crossing divider keeps at least one of its
    /// two segments next to the main divider. A crossing piece that is removed on both sides
    /// therefore leaves no notch.
    /// </summary>
    private static bool Box2DividerIntersectionExists(
        BoxGenerator2State state,
        string axis,
        int mainDividerIndex,
        int crossingDividerIndex)
    {
        if (axis == "X")
        {
            var mainSegmentA = !IsBox2DividerSegmentRemoved(state, "X", mainDividerIndex, crossingDividerIndex);
            var mainSegmentB = !IsBox2DividerSegmentRemoved(state, "X", mainDividerIndex, crossingDividerIndex + 1);
            var crossingSegmentA = !IsBox2DividerSegmentRemoved(state, "Y", crossingDividerIndex, mainDividerIndex);
            var crossingSegmentB = !IsBox2DividerSegmentRemoved(state, "Y", crossingDividerIndex, mainDividerIndex + 1);
            return mainSegmentA && mainSegmentB && (crossingSegmentA || crossingSegmentB);
        }

        var verticalMainSegmentA = !IsBox2DividerSegmentRemoved(state, "Y", mainDividerIndex, crossingDividerIndex);
        var verticalMainSegmentB = !IsBox2DividerSegmentRemoved(state, "Y", mainDividerIndex, crossingDividerIndex + 1);
        var verticalCrossingSegmentA = !IsBox2DividerSegmentRemoved(state, "X", crossingDividerIndex, mainDividerIndex);
        var verticalCrossingSegmentB = !IsBox2DividerSegmentRemoved(state, "X", crossingDividerIndex, mainDividerIndex + 1);
        return verticalMainSegmentA && verticalMainSegmentB && (verticalCrossingSegmentA || verticalCrossingSegmentB);
    }

/// <summary>
/// Every socket and guide made in one call shares a single new group id. Panels are found by name,
/// and an absent panel simply gets nothing. A run that starts at 0 reaches the front or left wall,
/// and a run that ends at the full inner length reaches the back or right wall, within 0.1.
/// </summary>
private void AddBox2ExternalDividerSockets(
    BoxGenerator2State state,
    IReadOnlyList<WorkspaceItem> baseItems,
    List<WorkspaceItem> items,
    double internalWidth,
    double internalDepth,
    double internalHeight,
    double slotWidth)
{
    var front = baseItems.FirstOrDefault(item => string.Equals(item.Name, "Front", StringComparison.Ordinal));
    var back = baseItems.FirstOrDefault(item => string.Equals(item.Name, "Back", StringComparison.Ordinal));
    var left = baseItems.FirstOrDefault(item => string.Equals(item.Name, "Left", StringComparison.Ordinal));
    var right = baseItems.FirstOrDefault(item => string.Equals(item.Name, "Right", StringComparison.Ordinal));
    var bottom = baseItems.FirstOrDefault(item => string.Equals(item.Name, "Bottom", StringComparison.Ordinal));
    var groupId = Guid.NewGuid().ToString("N");
    // The socket is 42% of the inner height, but never more than the inner height minus 0.5 and
    // never less than three slot widths. With inner height 44 and slot 3.2 this gives 18.48.
    var socketHeight = Math.Max(slotWidth * 3d, Math.Min(internalHeight * 0.42d, internalHeight - 0.5d));
    // A ratio of 0.5 places the socket at the vertical middle of the wall.
    var baseSocketRatio = 0.5d;

    if (front != null || back != null || bottom != null)
    {
        for (var index = 0; index < state.DividerXFractions.Count; index++)
        {
            var fraction = state.DividerXFractions[index];
            foreach (var run in GetBox2DividerRuns(state, "X", index, internalDepth))
            {
                if (front != null && run.From <= 0.1d)
                {
                    AddBox2PanelSocket(
                        items,
                        front,
                        GetBox2PanelInnerStart(front.Width, internalWidth) + internalWidth * fraction - slotWidth / 2d,
                        GetBox2CenteredPanelY(front.Height, socketHeight, baseSocketRatio),
                        slotWidth,
                        socketHeight,
                        $"Asola parete frontale divisore verticale {index + 1}",
                        groupId);
                }

                if (back != null && run.To >= internalDepth - 0.1d)
                {
                    AddBox2PanelSocket(
                        items,
                        back,
                        GetBox2PanelInnerStart(back.Width, internalWidth) + internalWidth * (1d - fraction) - slotWidth / 2d,
                        GetBox2CenteredPanelY(back.Height, socketHeight, baseSocketRatio),
                        slotWidth,
                        socketHeight,
                        $"Asola parete posteriore divisore verticale {index + 1}",
                        groupId);
                }

                if (bottom != null && state.AddBottomGuideLines)
                {
                    var innerX = GetBox2PanelInnerStart(bottom.Width, internalWidth);
                    var innerY = GetBox2PanelInnerStart(bottom.Height, internalDepth);
                    // The guide is shortened at each end by a quarter slot width, and by at least
                    // 0.3.
                    var guideOffset = Math.Max(0.3d, slotWidth * 0.25d);
                    AddBox2PanelGuideLine(
                        items,
                        bottom,
                        innerX + internalWidth * fraction,
                        innerY + run.From + guideOffset,
                        innerX + internalWidth * fraction,
                        innerY + run.To - guideOffset,
                        $"Guida fondo divisore verticale {index + 1}.{run.StartSegmentIndex + 1}-{run.EndSegmentIndex + 1}",
                        groupId);
                }
            }
        }
    }

    if (left != null || right != null || bottom != null)
    {
        for (var index = 0; index < state.DividerYFractions.Count; index++)
        {
            var fraction = state.DividerYFractions[index];
            foreach (var run in GetBox2DividerRuns(state, "Y", index, internalWidth))
            {
                if (left != null && run.From <= 0.1d)
                {
                    AddBox2PanelSocket(
                        items,
                        left,
                        GetBox2PanelInnerStart(left.Width, internalDepth) + internalDepth * (1d - fraction) - slotWidth / 2d,
                        GetBox2CenteredPanelY(left.Height, socketHeight, baseSocketRatio),
                        slotWidth,
                        socketHeight,
                        $"Asola parete sinistra divisore orizzontale {index + 1}",
                        groupId);
                }

                if (right != null && run.To >= internalWidth - 0.1d)
                {
                    AddBox2PanelSocket(
                        items,
                        right,
                        GetBox2PanelInnerStart(right.Width, internalDepth) + internalDepth * fraction - slotWidth / 2d,
                        GetBox2CenteredPanelY(right.Height, socketHeight, baseSocketRatio),
                        slotWidth,
                        socketHeight,
                        $"Asola parete destra divisore orizzontale {index + 1}",
                        groupId);
                }

                if (bottom != null && state.AddBottomGuideLines)
                {
                    var innerX = GetBox2PanelInnerStart(bottom.Width, internalWidth);
                    var innerY = GetBox2PanelInnerStart(bottom.Height, internalDepth);
                    var guideOffset = Math.Max(0.3d, slotWidth * 0.25d);
                    AddBox2PanelGuideLine(
                        items,
                        bottom,
                        innerX + run.From + guideOffset,
                        innerY + internalDepth * fraction,
                        innerX + run.To - guideOffset,
                        innerY + internalDepth * fraction,
                        $"Guida fondo divisore orizzontale {index + 1}.{run.StartSegmentIndex + 1}-{run.EndSegmentIndex + 1}",
                        groupId);
                }
            }
        }
    }
}


    /// <summary>
    /// Adds a rectangular cut at a position relative to the panel's origin. Sockets that are 0.1 or
    /// less in either size are not added.
    /// </summary>
    private static void AddBox2PanelSocket(
        List<WorkspaceItem> items,
        WorkspaceItem panel,
        double localX,
        double localY,
        double width,
        double height,
        string name,
        string groupId)
    {
        if (width <= 0.1d || height <= 0.1d)
        {
            return;
        }

        var item = WorkspaceItem.CreateRectangle(panel.X + localX, panel.Y + localY, width, height);
        item.Name = name;
        item.Operation = OperationKind.Cut;
        item.SlotGroupId = groupId;
        items.Add(item);
    }

    /// <summary>
    /// Adds a guide line at a position relative to the panel, passing the start point and the
    /// signed offsets to the end point. A line shorter than 0.1 on both axes is not added.
    /// </summary>
    private static void AddBox2PanelGuideLine(
        List<WorkspaceItem> items,
        WorkspaceItem panel,
        double localX1,
        double localY1,
        double localX2,
        double localY2,
        string name,
        string groupId)
    {
        if (Math.Abs(localX2 - localX1) < 0.1d && Math.Abs(localY2 - localY1) < 0.1d)
        {
            return;
        }

        var item = WorkspaceItem.CreateLine(panel.X + localX1, panel.Y + localY1, localX2 - localX1, localY2 - localY1);
        item.Name = name;
        item.Operation = OperationKind.Guide;
        item.SlotGroupId = groupId;
        items.Add(item);
    }

    /// <summary>
    /// Half the difference between the panel and inner sizes, floored at 0. For example, a 60 wide
    /// side panel with an inner depth of 54 gives 3.
    /// </summary>
    private static double GetBox2PanelInnerStart(double panelSize, double innerSize)
    {
        return Math.Max(0d, (panelSize - innerSize) / 2d);
    }

/// <summary>
/// Places the socket within the free height, with the ratio clamped to 0..1. For a 44 high wall and
/// an 18.48 socket, the free height is 25.52, so a ratio of 0.5 gives y 12.76.
/// </summary>
private static double GetBox2CenteredPanelY(double panelHeight, double socketHeight, double ratio)
{
    var available = Math.Max(0d, panelHeight - socketHeight);
    return Math.Max(0d, available * Math.Max(0d, Math.Min(1d, ratio)));
}

    /// <summary>
    /// Builds a closed outline in local coordinates starting at (x, y): a body of the given length
    /// and height, a centred tab beyond each end, and rectangular notches of depth slotDepth cut
    /// from the top or the bottom edge.
    /// </summary>
    private static WorkspaceItem CreateBoxGenerator2DividerPolyline(
        string name,
        double x,
        double y,
        double length,
        double height,
        double slotWidth,
        double slotDepth,
        IReadOnlyList<double> slotCenters,
        bool slotFromTop,
        double endTabLength)
    {
        length = Math.Max(1d, length);
        height = Math.Max(1d, height);
        // The slot can take at most half the length and the notch depth leaves at least 0.1 of
        // material, so a notch never cuts the piece in two.
        slotWidth = Math.Max(0.1d, Math.Min(slotWidth, length * 0.5d));
        slotDepth = Math.Max(0.1d, Math.Min(slotDepth, height - 0.1d));
        // Each end tab is at most 35% of the length. With length 94 and an end tab of 3.2 the body
        // spans 3.2 to 97.2 and the total width is 100.4.
        var endTab = Math.Max(0d, Math.Min(endTabLength, Math.Max(0d, length * 0.35d)));
        var nominalStart = endTab;
        var nominalEnd = endTab + length;
        var totalWidth = length + endTab * 2d;
        // With height 44, slot 3.2 and depth 22 the tab is max(6.4, min(16.72, 16.5)) = 16.5 high
        // and centred, spanning 13.75 to 30.25.
        var bottomTabHeight = Math.Max(slotWidth * 2d, Math.Min(height * 0.38d, slotDepth * 0.75d));
        bottomTabHeight = Math.Min(bottomTabHeight, Math.Max(0.1d, height - 0.2d));
        var bottomTabTop = Math.Max(0.05d, (height - bottomTabHeight) / 2d);
        var bottomTabBottom = Math.Min(height - 0.05d, bottomTabTop + bottomTabHeight);
        var slots = slotCenters
            .Select(center =>
            {
                // Slot centres are shifted by nominalStart into polyline coordinates and kept 0.05
                // inside the body. A centre at 40 gives a notch from 41.6 to 44.8; notches
                // narrowed to 0.05 or less are dropped and the rest are sorted.
                var from = Math.Max(nominalStart + 0.05d, nominalStart + center - slotWidth / 2d);
                var to = Math.Min(nominalEnd - 0.05d, nominalStart + center + slotWidth / 2d);
                return (From: from, To: to);
            })
            .Where(slot => slot.To > slot.From + 0.05d)
            .OrderBy(slot => slot.From)
            .ToList();

        var points = new List<Point>();
        // The outline runs along the top edge from left to right with each notch dipping down,
        // then around the right tab, back along the bottom edge and around the left tab.
        if (slotFromTop)
        {
            points.Add(new Point(nominalStart, 0d));
            foreach (var slot in slots)
            {
                var from = slot.From;
                var to = slot.To;
                points.Add(new Point(from, 0d));
                points.Add(new Point(from, slotDepth));
                points.Add(new Point(to, slotDepth));
                points.Add(new Point(to, 0d));
            }

            points.Add(new Point(nominalEnd, 0d));
            points.Add(new Point(nominalEnd, bottomTabTop));
            points.Add(new Point(totalWidth, bottomTabTop));
            points.Add(new Point(totalWidth, bottomTabBottom));
            points.Add(new Point(nominalEnd, bottomTabBottom));
            points.Add(new Point(nominalEnd, height));
            points.Add(new Point(nominalStart, height));
            points.Add(new Point(nominalStart, bottomTabBottom));
            points.Add(new Point(0d, bottomTabBottom));
            points.Add(new Point(0d, bottomTabTop));
            points.Add(new Point(nominalStart, bottomTabTop));
        }
        else
        {
            points.Add(new Point(nominalStart, 0d));
            points.Add(new Point(nominalEnd, 0d));
            points.Add(new Point(nominalEnd, bottomTabTop));
            points.Add(new Point(totalWidth, bottomTabTop));
            points.Add(new Point(totalWidth, bottomTabBottom));
            points.Add(new Point(nominalEnd, bottomTabBottom));
            points.Add(new Point(nominalEnd, height));

            // Here the notches sit on the bottom edge, which the outline travels from right to
            // left, so the slots are visited in reverse order to keep the points in sequence.
            for (var index = slots.Count - 1; index >= 0; index--)
            {
                var slot = slots[index];
                var from = slot.From;
                var to = slot.To;
                points.Add(new Point(to, height));
                points.Add(new Point(to, height - slotDepth));
                points.Add(new Point(from, height - slotDepth));
                points.Add(new Point(from, height));
            }

            points.Add(new Point(nominalStart, height));
            points.Add(new Point(nominalStart, bottomTabBottom));
            points.Add(new Point(0d, bottomTabBottom));
            points.Add(new Point(0d, bottomTabTop));
            points.Add(new Point(nominalStart, bottomTabTop));
        }

        return new WorkspaceItem
        {
            Kind = WorkspaceItemKind.Polyline,
            Name = name,
            Operation = OperationKind.Cut,
            X = x,
            Y = y,
            Width = totalWidth,
            Height = height,
            IsClosedPolyline = true,
            PolylinePoints = points,
            BezierNodeModes = points.Select(_ => BezierNodeMode.Corner).ToList()
        };
    }

    /// <summary>
    /// Creates a dark-themed text box with white text and caret, prefilled with the given value.
    /// </summary>
    private static TextBox Box2TextBox(string value)
    {
        return new TextBox
        {
            Text = value,
            Margin = new Thickness(0, 3, 0, 3),
            Padding = new Thickness(8, 5, 8, 5),
            MinWidth = 110,
            Background = new SolidColorBrush(Color.FromRgb(34, 40, 51)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(70, 82, 104)),
            CaretBrush = Brushes.White
        };
    }
}
