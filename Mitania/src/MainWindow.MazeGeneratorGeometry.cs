/*
 * Turns a maze layout into laser-cut parts for an open-top box: the box panels, one slotted
 * divider strip for each maze run, and rectangular cut-outs that hold the strips in place.
 * `CreateMazeGeneratorItems` drives the process. First `BuildMazeRunJointPlans` decides which run
 * ends carry tabs and where a run must take another run's tab. Next `GetMazePhysicalRunRange`
 * trims or extends each run to match that plan, and `CreateMazeDividerPolyline` draws each strip's
 * outline. After all strips are placed, the socket helpers cut holes in the strips and in the
 * outer walls. Every generated divider and slot shares one slot group id and is anchored to the
 * panel it is cut into.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Builds the box, then lays out one divider for each run below it, longest first. Dividers
    /// wrap into rows limited by the machine width. Where enabled, mount slots are cut into the
    /// bottom, then tab sockets are added to the dividers and the outer walls. If there is no
    /// "Bottom" item or no runs, only the plain box items are returned.
    /// </summary>
    private List<WorkspaceItem> CreateMazeGeneratorItems(
        MazeGeneratorState state,
        MazeLayout layout)
    {
        // The box is always open at the top. Only the kerf and tolerance together set the joint
        // fit; neither is used alone.
        var items = CreateBoxGenerator2BaseItems(
            state.Width,
            state.Depth,
            state.WallHeight,
            state.Thickness,
            state.Gap,
            openTop: true,
            useFingerJoints: state.UseFingerJoints,
            fitCompensation: GetEffectiveJointFitFromKerfAndTolerance(state.Kerf, state.Tolerance));

        // The bottom panel is the anchor for the mount slots, and its position and size fix where
        // those slots land.
        var bottom = items.FirstOrDefault(item => string.Equals(item.Name, "Bottom", StringComparison.Ordinal));
        var runs = ExtractMazeRuns(layout);

        if (bottom is null || runs.Count == 0)
        {
            return items;
        }

        // Maze coordinates run from 0 to these inner sizes, so a run's Start, End and Fixed values
        // are measured in the same space as the box interior.
        var innerWidth = layout.Columns * layout.CellWidth;
        var innerDepth = layout.Rows * layout.CellDepth;
        // The slot is one sheet thickness wide plus the tolerance. For example, thickness 3 and
        // tolerance 0.2 give 3.2.
        var slotWidth = Math.Max(0.4, state.Thickness + state.Tolerance);

        // Each crossing slot cuts half the divider height. A vertical strip is slotted from one
        // edge and a horizontal strip from the other, so the two halves interlock.
        var dividerHeight = Math.Max(0.4, state.DividerHeight / 2d);
        var tabDepthInBottom = Math.Max(0.8, state.Thickness);
        var tabLength = Math.Max(6d, state.Thickness * 3d);
        var sideTabDepth = Math.Max(0.8, state.Thickness);
        // The side-tab height is 38% of the divider height, but never less than 2.5 slot widths
        // and never more than the height minus 0.4. For example, DividerHeight 20 with slotWidth
        // 3.2 gives max(8, 7.6) = 8.
        var dividerSocketHeight = Math.Max(slotWidth * 2.5, Math.Min(state.DividerHeight * 0.38d, state.DividerHeight - 1d));
        dividerSocketHeight = Math.Max(1d, Math.Min(dividerSocketHeight, state.DividerHeight - 0.4));

        // The socket and notch height is the tab height plus the tolerance, so every socket is
        // looser than its tab. With the numbers above, 8 + 0.2 = 8.2.
        var dividerTopTabHeight = Math.Max(0.4, Math.Min(state.DividerHeight - 0.4, dividerSocketHeight + state.Tolerance));

        // A new group id is made on every call, so parts from two separate generations are never
        // grouped together.
        var slotGroupId = $"maze-{Guid.NewGuid():N}";

        // Plans must exist before the physical ranges, because the tab and extension flags in a
        // plan move each run's start and end.
        var jointPlans = BuildMazeRunJointPlans(
            runs,
            innerWidth,
            innerDepth);

        var physicalRanges = runs.ToDictionary(
            run => run,
            run => GetMazePhysicalRunRange(
                run,
                jointPlans[run],
                state.Thickness,
                slotWidth));

        // Crossings are stored as distances from each run's physical start, which is the
        // coordinate system `CreateMazeDividerPolyline` expects for slot centres.
        var crossingPositionsByRun = new Dictionary<MazeRun, List<double>>();
        foreach (var run in runs)
        {
            crossingPositionsByRun[run] = new List<double>();
        }

        var verticalRuns = runs.Where(run => run.IsVertical).ToList();
        var horizontalRuns = runs.Where(run => !run.IsVertical).ToList();

        foreach (var vertical in verticalRuns)
        {
            foreach (var horizontal in horizontalRuns)
            {
                // Only true crossings get half-lap slots. T and L junctions are handled by the
                // joint plans instead.
                if (!MazeRunsCrossInternally(vertical, horizontal))
                {
                    continue;
                }

                crossingPositionsByRun[vertical].Add(
                    horizontal.Fixed - physicalRanges[vertical].Start);
                crossingPositionsByRun[horizontal].Add(
                    vertical.Fixed - physicalRanges[horizontal].Start);
            }
        }

        // Dividers are laid out from the left edge of the generated box, one gap below its lowest
        // point.
        var bottomBounds = GetGeneratedItemsBounds(items);
        var (machineWidth, _) = GetConfiguredMachineArea();
        // The row width is the machine width minus 16, but never less than 180, even on a very
        // small configured machine.
        var available = Math.Max(180d, machineWidth - 16d);
        var x = bottomBounds.Left;
        var y = bottomBounds.Bottom + state.Gap;
        var rowHeight = 0d;
        var verticalIndex = 0;
        var horizontalIndex = 0;
        // These offsets turn maze coordinates into positions inside the bottom panel, past its
        // border or joint area.
        var bottomInnerLeft = GetBox2PanelInnerStart(bottom.Width, innerWidth);
        var bottomInnerBottom = GetBox2PanelInnerStart(bottom.Height, innerDepth);
        var generatedPartsByRun = new Dictionary<MazeRun, MazeGeneratedDividerPart>();

        // I pezzi più lunghi vengono impaginati per primi, riga per riga.
        foreach (var run in runs.OrderByDescending(run => physicalRanges[run].End - physicalRanges[run].Start))
        {
            var plan = jointPlans[run];
            var physicalRun = physicalRanges[run];
            // The length is at least 1, so a run with a degenerate range still gives a valid
            // outline.
            var physicalLength = Math.Max(1d, physicalRun.End - physicalRun.Start);
            // Crossings within 0.05 of either end are dropped, because an end joint is already
            // handled by a tab or notch.
            var centers = crossingPositionsByRun[run]
                .Where(value => value > 0.05d && value < physicalLength - 0.05d)
                .Distinct()
                .OrderBy(value => value)
                .ToList();

            var bottomTabCenters = state.AddBottomSlots
                ? GetMazeMountTabCenters(
                    physicalLength,
                    tabLength,
                    slotWidth,
                    centers)
                : new List<double>();

            // The index counters advance in descending-length order, so divider numbers follow
            // layout order, not maze position.
            string name;
            var vertical = run.IsVertical;
            if (vertical)
            {
                verticalIndex++;
                name = $"Labirinto - separatore verticale {verticalIndex}";
            }
            else
            {
                horizontalIndex++;
                name = $"Labirinto - separatore orizzontale {horizontalIndex}";
            }

            // Arguments in order: `dividerHeight` is the crossing slot depth,
            // `dividerSocketHeight` the side-tab height, `slotWidth` the receiver notch depth, and
            // `dividerTopTabHeight` the notch height.
            var divider = CreateMazeDividerPolyline(
                name,
                0,
                0,
                physicalLength,
                state.DividerHeight,
                slotWidth,
                dividerHeight,
                centers,
                vertical,
                bottomTabCenters,
                tabLength,
                tabDepthInBottom,
                plan.StartSideTab,
                plan.EndSideTab,
                sideTabDepth,
                dividerSocketHeight,
                plan.StartReceiverExtension,
                plan.EndReceiverExtension,
                slotWidth,
                dividerTopTabHeight);

            // A row breaks only when it already holds a part. The first divider of a row is placed
            // even if it is wider than the available width.
            if (x > bottomBounds.Left && x + divider.Width > bottomBounds.Left + available)
            {
                x = bottomBounds.Left;
                y = y + rowHeight + state.Gap;
                rowHeight = 0;
            }

            divider.X = x;
            divider.Y = y;
            divider.SlotGroupId = slotGroupId;
            items.Add(divider);

            // A start side tab shifts the body to the right inside the polyline. This offset lets
            // `AddMazeInternalWallSockets` map run positions onto the item.
            var startSidePieceWidth = plan.StartSideTab ? sideTabDepth : 0d;
            generatedPartsByRun[run] = new MazeGeneratedDividerPart(
                divider,
                startSidePieceWidth,
                physicalRun.Start,
                physicalRun.End);

            x += divider.Width + state.Gap;
            rowHeight = Math.Max(rowHeight, divider.Height);

            if (!state.AddBottomSlots)
            {
                continue;
            }

            // Each bottom slot lies on the run's fixed line. It is centred on the tab's position
            // along the run, counted from the physical start. The slot is `tabLength + tolerance`
            // long and one slot width across, with its axes swapped for horizontal runs.
            foreach (var tabCenter in bottomTabCenters)
            {
                if (vertical)
                {
                    AddMazeBottomSlot(
                        items,
                        bottom.X + bottomInnerLeft + (run.Fixed - slotWidth / 2),
                        bottom.Y + bottomInnerBottom + physicalRun.Start + tabCenter - (tabLength + state.Tolerance) / 2,
                        slotWidth,
                        tabLength + state.Tolerance,
                        $"Labirinto - asola base verticale {verticalIndex}",
                        slotGroupId,
                        bottom.Id);
                    continue;
                }

                AddMazeBottomSlot(
                    items,
                    bottom.X + bottomInnerLeft + physicalRun.Start + tabCenter - (tabLength + state.Tolerance) / 2,
                    bottom.Y + bottomInnerBottom + (run.Fixed - slotWidth / 2),
                    tabLength + state.Tolerance,
                    slotWidth,
                    $"Labirinto - asola base orizzontale {horizontalIndex}",
                    slotGroupId,
                    bottom.Id);
            }
        }

        // Sockets are added only after every divider has its final X/Y, because socket rectangles
        // are placed from the parent item's position.
        AddMazeInternalWallSockets(
            items,
            runs,
            jointPlans,
            generatedPartsByRun,
            slotWidth,
            dividerTopTabHeight,
            state.DividerHeight,
            slotGroupId);

        AddMazeExternalWallSockets(
            items,
            runs,
            jointPlans,
            generatedPartsByRun,
            innerWidth,
            innerDepth,
            slotWidth,
            dividerTopTabHeight,
            state.DividerHeight,
            slotGroupId);

        return items;
    }

    /// <summary>
    /// Decides, for each run, which ends carry tabs and where the run must take other strips' tabs.
    /// Every match uses a 0.05 tolerance.
    /// </summary>
    // A vertical and a horizontal run cross inside both strips, not where one only ends on the
    // other.
    private static bool MazeRunsCrossInternally(MazeRun vertical, MazeRun horizontal)
    {
        // A tiny epsilon is used here, unlike the 0.05 tolerance of the joint plans, so only a
        // position strictly between the two ends counts as inside.
        const double epsilon = 1e-6;
        return horizontal.Fixed > vertical.Start + epsilon && horizontal.Fixed < vertical.End - epsilon &&
               vertical.Fixed > horizontal.Start + epsilon && vertical.Fixed < horizontal.End - epsilon;
    }

    /// <summary>
    /// Each plan starts with no tabs. First every vertical/horizontal pair is classified as a
    /// crossing, a T junction or an L corner. Then any run end that touches the box interior
    /// boundary also gets a side tab for the outer wall.
    /// </summary>
    private static Dictionary<MazeRun, MazeRunJointPlan> BuildMazeRunJointPlans(
        IReadOnlyList<MazeRun> runs,
        double innerWidth,
        double innerDepth)
    {
        var plans = runs.ToDictionary(
            run => run,
            _ => new MazeRunJointPlan());

        var verticalRuns = runs.Where(run => run.IsVertical).ToList();
        var horizontalRuns = runs.Where(run => !run.IsVertical).ToList();

        foreach (var vertical in verticalRuns)
        {
            foreach (var horizontal in horizontalRuns)
            {
                // The pair is skipped unless the two runs touch or overlap within the 0.05
                // tolerance on both axes.
                if (vertical.Fixed < horizontal.Start - 0.05d ||
                    vertical.Fixed > horizontal.End + 0.05d ||
                    horizontal.Fixed < vertical.Start - 0.05d ||
                    horizontal.Fixed > vertical.End + 0.05d)
                {
                    continue;
                }

                // Each flag says that one run lies at an end of the other. For example,
                // `horizontalStart` means the vertical run starts on the horizontal's line.
                var horizontalStart = Math.Abs(horizontal.Fixed - vertical.Start) <= 0.05d;
                var horizontalEnd = Math.Abs(horizontal.Fixed - vertical.End) <= 0.05d;
                var verticalStart = Math.Abs(vertical.Fixed - horizontal.Start) <= 0.05d;
                var verticalEnd = Math.Abs(vertical.Fixed - horizontal.End) <= 0.05d;

                var verticalIsStraight = !horizontalStart && !horizontalEnd;
                var horizontalIsStraight = !verticalStart && !verticalEnd;
                // The runs cross through each other. That case is handled by the crossing slots,
                // not by tabs.
                if (verticalIsStraight && horizontalIsStraight)
                {
                    continue;
                }

                // T junction: the vertical run ends on a horizontal run that continues through.
                // The vertical gets a tab at that end, and the horizontal gets a socket at the
                // vertical's fixed position.
                if ((horizontalStart || horizontalEnd) && horizontalIsStraight)
                {
                    MarkMazeTerminalConnection(
                        plans[vertical],
                        horizontalStart,
                        plans[horizontal],
                        vertical.Fixed,
                        receiverAtStart: false,
                        receiverAtEnd: false);
                    continue;
                }

                // The mirrored T junction: the horizontal run ends on a vertical run that
                // continues through.
                if ((verticalStart || verticalEnd) && verticalIsStraight)
                {
                    MarkMazeTerminalConnection(
                        plans[horizontal],
                        verticalStart,
                        plans[vertical],
                        horizontal.Fixed,
                        receiverAtStart: false,
                        receiverAtEnd: false);
                    continue;
                }

                // L corner: the two runs end on each other. The horizontal strip always carries
                // the tab, and the vertical strip is extended at the matching end to receive it.
                if ((horizontalStart || horizontalEnd) &&
                    (verticalStart || verticalEnd))
                {
                    MarkMazeTerminalConnection(
                        plans[horizontal],
                        verticalStart,
                        plans[vertical],
                        horizontal.Fixed,
                        horizontalStart,
                        horizontalEnd);
                }
            }
        }

        // Ends within 0.05 of 0, or of the inner width or depth, meet an outer wall. They get a
        // side tab without an internal tab, which is what `AddMazeExternalWallSockets` checks for.
        foreach (var run in runs)
        {
            var plan = plans[run];
            if (run.IsVertical)
            {
                if (run.Start <= 0.05d)
                {
                    plan.StartSideTab = true;
                }

                if (run.End >= innerDepth - 0.05d)
                {
                    plan.EndSideTab = true;
                }
            }
            else
            {
                if (run.Start <= 0.05d)
                {
                    plan.StartSideTab = true;
                }

                if (run.End >= innerWidth - 0.05d)
                {
                    plan.EndSideTab = true;
                }
            }
        }

        return plans;
    }

    /// <summary>
    /// Marks one end of the terminal run as having both a side tab and an internal tab. Records the
    /// socket position on the receiving run, and flags any receiver end extension needed at an L
    /// corner.
    /// </summary>
    private static void MarkMazeTerminalConnection(
        MazeRunJointPlan terminalPlan,
        bool terminalAtStart,
        MazeRunJointPlan receiverPlan,
        double receiverPosition,
        bool receiverAtStart,
        bool receiverAtEnd)
    {
        if (terminalAtStart)
        {
            terminalPlan.StartSideTab = true;
            terminalPlan.StartInternalTab = true;
        }
        else
        {
            terminalPlan.EndSideTab = true;
            terminalPlan.EndInternalTab = true;
        }

        // Positions within 0.05 of an existing one are merged, so two runs meeting at the same
        // point share one socket.
        if (!receiverPlan.ReceiverSocketPositions.Any(value =>
            Math.Abs(value - receiverPosition) <= 0.05d))
        {
            receiverPlan.ReceiverSocketPositions.Add(receiverPosition);
        }

        if (receiverAtStart)
        {
            receiverPlan.StartReceiverExtension = true;
        }

        if (receiverAtEnd)
        {
            receiverPlan.EndReceiverExtension = true;
        }
    }

    /// <summary>
    /// Turns a run's nominal span into the strip body's span. An internal tab shortens the end by
    /// half the thickness. A receiver extension lengthens it by the socket half width, which is the
    /// larger of half the thickness and half the slot width plus 0.1. For example, thickness 3 and
    /// slotWidth 3.2 give 1.5 and 1.7.
    /// </summary>
    private static (double Start, double End) GetMazePhysicalRunRange(
        MazeRun run,
        MazeRunJointPlan plan,
        double thickness,
        double slotWidth)
    {
        var halfThickness = Math.Max(0d, thickness / 2d);
        var receiverSocketHalfWidth = Math.Max(halfThickness, slotWidth / 2d + 0.1d);

        var start = run.Start;
        var end = run.End;

        // An internal tab takes priority over a receiver extension at the same end, so the two
        // never add together.
        if (plan.StartInternalTab)
        {
            // Piega interna: la pezza inizia a metà spessore del muro ricevente.
            start += halfThickness;
        }
        else if (plan.StartReceiverExtension)
        {
            // Piega interna di un altro separatore: la pezza prosegue quanto
            // basta per ricevere la linguetta.
            start -= receiverSocketHalfWidth;
        }

        if (plan.EndInternalTab)
        {
            end -= halfThickness;
        }
        else if (plan.EndReceiverExtension)
        {
            end += receiverSocketHalfWidth;
        }

        // Niente deve diventare negativo né collassare se muri e incroci hanno spessori molto ravvicinati.
        if (end - start < Math.Max(1d, thickness))
        {
            // For example, with thickness 3 a 4 mm run with internal tabs at both ends would
            // shrink to 1, which is below 3, so the nominal span is used.
            return (run.Start, run.End);
        }

        return (start, end);
    }

    /// <summary>
    /// Cuts a hole through each receiving divider wherever another strip's tab ends on it. The hole
    /// is placed in the divider item's own coordinates and numbered by one counter shared across
    /// all runs.
    /// </summary>
    private static void AddMazeInternalWallSockets(
        List<WorkspaceItem> items,
        IReadOnlyList<MazeRun> runs,
        IReadOnlyDictionary<MazeRun, MazeRunJointPlan> plans,
        IReadOnlyDictionary<MazeRun, MazeGeneratedDividerPart> generatedParts,
        double slotWidth,
        double slotHeight,
        double dividerBodyHeight,
        string slotGroupId)
    {
        var registeredSocketCount = 0;

        foreach (var run in runs)
        {
            var plan = plans[run];
            if (plan.ReceiverSocketPositions.Count == 0 ||
                !generatedParts.TryGetValue(run, out var parentPart))
            {
                continue;
            }

            // The hole is centred on the divider height, as the side tab is. For example, height
            // 20 and socket 8.2 give 5.9, and the 8 mm tab, starting at 6, fits inside.
            var lacePositionInParent = Math.Max(
                0.1d,
                (dividerBodyHeight - slotHeight) / 2d);

            var orderedCrossings = plan.ReceiverSocketPositions
                .Distinct()
                .OrderBy(value => value)
                .ToList();

            foreach (var crossing in orderedCrossings)
            {
                // Positions at an extended end are served by the receiver notch cut into the
                // outline, not by a hole.
                var isAtStart = plan.StartReceiverExtension &&
                    Math.Abs(crossing - run.Start) <= 0.05d;
                var isAtEnd = plan.EndReceiverExtension &&
                    Math.Abs(crossing - run.End) <= 0.05d;

                // Alle estremità con prolungamento ricevente non si crea alcun foro.
                if (isAtStart || isAtEnd)
                {
                    continue;
                }

                // The run position is converted to physical-body distance, then to item X by
                // adding the start side tab width, and then to the slot's left edge.
                var localPhysicalPosition = crossing - parentPart.PhysicalStart;
                var localX = parentPart.BodyStartOffset +
                    localPhysicalPosition -
                    slotWidth / 2d;

                // A hole falling outside the item by more than 0.05 is skipped, not clipped.
                if (localX < -0.05d ||
                    localX + slotWidth > parentPart.Item.Width + 0.05d)
                {
                    continue;
                }

                // The counter increases before the call, so numbers can skip if
                // `AddMazePanelSocket` rejects a tiny socket.
                registeredSocketCount++;
                AddMazePanelSocket(
                    items,
                    parentPart.Item,
                    localX,
                    lacePositionInParent,
                    slotWidth,
                    slotHeight,
                    $"Labirinto - incastro parete interno {registeredSocketCount}",
                    slotGroupId);
            }
        }
    }

    /// <summary>
    /// Cuts outer-wall holes for run ends that meet the box boundary without an internal tab.
    /// Vertical runs use the Front and Back panels, and horizontal runs use Left and Right. Walls
    /// are looked up by exact name, and a wall that is not found is simply skipped.
    /// </summary>
    private static void AddMazeExternalWallSockets(
        List<WorkspaceItem> items,
        IReadOnlyList<MazeRun> runs,
        IReadOnlyDictionary<MazeRun, MazeRunJointPlan> plans,
        IReadOnlyDictionary<MazeRun, MazeGeneratedDividerPart> generatedParts,
        double innerWidth,
        double innerDepth,
        double slotWidth,
        double slotHeight,
        double dividerBodyHeight,
        string slotGroupId)
    {
        var front = items.FirstOrDefault(item => string.Equals(item.Name, "Front", StringComparison.Ordinal));
        var back = items.FirstOrDefault(item => string.Equals(item.Name, "Back", StringComparison.Ordinal));
        var left = items.FirstOrDefault(item => string.Equals(item.Name, "Left", StringComparison.Ordinal));
        var right = items.FirstOrDefault(item => string.Equals(item.Name, "Right", StringComparison.Ordinal));
        var registeredSocketCount = 0;

        foreach (var run in runs)
        {
            if (!generatedParts.ContainsKey(run))
            {
                continue;
            }

            var plan = plans[run];
            if (run.IsVertical)
            {
                // La linguetta laterale esterna entra in un foro del muro frontale o posteriore.
                var localSocketX = run.Fixed - slotWidth / 2d;

                // The front wall uses the run's fixed X directly, measured from the wall's inner
                // start.
                if (plan.StartSideTab &&
                    !plan.StartInternalTab &&
                    run.Start <= 0.05d &&
                    front is not null)
                {
                    registeredSocketCount++;
                    AddMazePanelSocket(
                        items,
                        front,
                        GetBox2PanelInnerStart(front.Width, innerWidth) + localSocketX,
                        Math.Max(
                            0.1d,
                            front.Height - dividerBodyHeight + (dividerBodyHeight - slotHeight) / 2d),
                        slotWidth,
                        slotHeight,
                        $"Labirinto - incastro parete frontale {registeredSocketCount}",
                        slotGroupId);
                }

                if (plan.EndSideTab &&
                    !plan.EndInternalTab &&
                    run.End >= innerDepth - 0.05d &&
                    back is not null)
                {
                    registeredSocketCount++;
                    // The back wall's X is mirrored (innerWidth − Fixed), so its local axis runs
                    // opposite to the maze X axis.
                    AddMazePanelSocket(
                        items,
                        back,
                        GetBox2PanelInnerStart(back.Width, innerWidth) + innerWidth - run.Fixed - slotWidth / 2d,
                        Math.Max(
                            0.1d,
                            back.Height - dividerBodyHeight + (dividerBodyHeight - slotHeight) / 2d),
                        slotWidth,
                        slotHeight,
                        $"Labirinto - incastro parete posteriore {registeredSocketCount}",
                        slotGroupId);
                }

                // Vertical runs have no side wall sockets, so the horizontal branch below is
                // skipped.
                continue;
            }

            // Stessa regola per gli orizzontali sui muri sinistro e destro.
            var localSideSocketX = run.Fixed - slotWidth / 2d;

            if (plan.StartSideTab &&
                !plan.StartInternalTab &&
                run.Start <= 0.05d &&
                left is not null)
            {
                registeredSocketCount++;
                // The left wall is mirrored with innerDepth − Fixed, and the right wall uses Fixed
                // directly.
                AddMazePanelSocket(
                    items,
                    left,
                    GetBox2PanelInnerStart(left.Width, innerDepth) + innerDepth - run.Fixed - slotWidth / 2d,
                    Math.Max(
                        0.1d,
                        left.Height - dividerBodyHeight + (dividerBodyHeight - slotHeight) / 2d),
                    slotWidth,
                    slotHeight,
                    $"Labirinto - incastro parete sinistra {registeredSocketCount}",
                    slotGroupId);
            }

            // The vertical socket position centres the hole within the divider-height band at the
            // wall's far edge. For example, wall height 40, divider 20 and socket 8.2 give 40 − 20
            // + 5.9 = 25.9.
            if (plan.EndSideTab &&
                !plan.EndInternalTab &&
                run.End >= innerWidth - 0.05d &&
                right is not null)
            {
                registeredSocketCount++;
                AddMazePanelSocket(
                    items,
                    right,
                    GetBox2PanelInnerStart(right.Width, innerDepth) + localSideSocketX,
                    Math.Max(
                        0.1d,
                        right.Height - dividerBodyHeight + (dividerBodyHeight - slotHeight) / 2d),
                    slotWidth,
                    slotHeight,
                    $"Labirinto - incastro parete destra {registeredSocketCount}",
                    slotGroupId);
            }
        }
    }

    /// <summary>
    /// Adds a cut rectangle positioned relative to the panel's current X/Y. It is marked as a slot
    /// in the shared group and anchored to the panel's id.
    /// </summary>
    private static void AddMazePanelSocket(
        List<WorkspaceItem> items,
        WorkspaceItem panel,
        double localX,
        double localY,
        double width,
        double height,
        string name,
        string slotGroupId)
    {
        // Sockets whose width or height is 0.1 or less are not created.
        if (width <= 0.1d || height <= 0.1d)
        {
            return;
        }

        var item = WorkspaceItem.CreateRectangle(
            panel.X + localX,
            panel.Y + localY,
            width,
            height);
        item.Name = name;
        item.Operation = OperationKind.Cut;
        item.IsSlotItem = true;
        item.SlotGroupId = slotGroupId;
        item.SlotAnchorItemId = panel.Id;
        items.Add(item);
    }

    /// <summary>
    /// Spreads mount tab centres evenly between the end margins. Positions too close to crossing
    /// slots are dropped, and any tab closer than one tab plus pitch to the previous tab is
    /// removed. The result is sorted and can be empty.
    /// </summary>
    private static List<double> GetMazeMountTabCenters(
        double length,
        double tabLength,
        double slotWidth,
        IReadOnlyList<double> crossingPositions)
    {
        var centers = new List<double>();
        // For example, length 100, tabLength 9 and slotWidth 3.2 give endMargin 7.7. Runs of 15.4
        // or less get no tabs.
        var endMargin = tabLength / 2d + Math.Max(1d, slotWidth);

        if (length <= endMargin * 2d)
        {
            return centers;
        }

        // With the same numbers, occupied = 12.2 and usable = 84.6, so capacity = floor(6.93) + 1
        // = 7.
        var tabPitch = Math.Max(1d, slotWidth);
        var occupiedLength = tabLength + tabPitch;
        var usableLength = Math.Max(0d, length - endMargin * 2d);
        var capacity = Math.Max(1, (int)Math.Floor(usableLength / occupiedLength) + 1);

        // Una maschiatura ogni 85 mm o frazione, mai più delle posizioni disponibili.
        var targetCount = Math.Clamp((int)Math.Ceiling(length / 85d) + 1, 1, 6);
        // For length 100, ceil(100/85) + 1 = 3 tabs, which is within the capacity of 7, at centres
        // 7.7, 50 and 92.3.
        targetCount = Math.Min(targetCount, capacity);

        for (var index = 0; index < targetCount; index++)
        {
            var center = targetCount == 1
                ? length / 2d
                : endMargin + usableLength * (index / (double)(targetCount - 1));

            // The 9.3 clearance (4.5 + 1.5 × 3.2) keeps a tab from overlapping a crossing slot on
            // the same edge, which would tangle the outline.
            if (crossingPositions.Any(cross => Math.Abs(cross - center) < tabLength / 2d + slotWidth * 1.5d))
            {
                continue;
            }

            centers.Add(center);
        }

        // When every evenly spaced tab was dropped, a single middle tab is tried with a smaller
        // clearance of tabLength/2 + slotWidth.
        if (centers.Count == 0)
        {
            var center = length / 2d;
            if (!crossingPositions.Any(cross => Math.Abs(cross - center) < tabLength / 2d + slotWidth))
            {
                centers.Add(center);
            }
        }

        // Scarta i centri troppo vicini al precedente.
        var ordered = new List<double>();
        // Only tabs at least 12.19 apart (occupied − 0.01) survive, checked in ascending order
        // against the last kept centre.
        foreach (var center in centers.OrderBy(value => value))
        {
            if (ordered.Count > 0 && center - ordered[^1] < occupiedLength - 0.01d)
            {
                continue;
            }
            ordered.Add(center);
        }
        return ordered;
    }

    /// <summary>
    /// Traces a closed outline clockwise in item space. The top edge runs from left to right, with
    /// top-opened crossing slots. Then comes the end side, with a tab or notch, and the far edge
    /// from right to left, with lower slots and mount tabs. Last comes the start side. The x and y
    /// arguments only set the item position, never the points.
    /// </summary>
    private static WorkspaceItem CreateMazeDividerPolyline(
        string name,
        double x,
        double y,
        double length,
        double height,
        double slotWidth,
        double slotDepth,
        IReadOnlyList<double> crossingPositions,
        bool slotFromTop,
        IReadOnlyList<double> tabCenters,
        double tabLength,
        double tabDepth,
        bool addStartSideTab,
        bool addEndSideTab,
        double sideTabDepth,
        double sideTabHeight,
        bool addStartReceiverNotch,
        bool addEndReceiverNotch,
        double receiverNotchDepth,
        double receiverNotchHeight)
    {
        // The clamps keep every feature inside the body. Slot width is capped at 40% of the
        // length, and depths and heights leave at least 0.2 of material.
        length = Math.Max(1, length);
        height = Math.Max(1, height);

        slotWidth = Math.Max(0.2, Math.Min(slotWidth, length * 0.4));
        slotDepth = Math.Max(0.2, Math.Min(slotDepth, height - 0.2));
        tabDepth = Math.Max(0, tabDepth);
        sideTabDepth = Math.Max(0, sideTabDepth);
        sideTabHeight = Math.Max(0.4, Math.Min(sideTabHeight, height - 0.2));
        receiverNotchDepth = Math.Max(0.2, receiverNotchDepth);
        receiverNotchHeight = Math.Max(0.4, Math.Min(receiverNotchHeight, height - 0.2));

        // Se su un'estremità c'è già una linguetta laterale, non si crea
        // anche la tacca ricevente.
        addStartReceiverNotch = addStartReceiverNotch && !addStartSideTab;
        // A side tab and a receiver notch at the same end would share the same edge, so the tab
        // wins.
        addEndReceiverNotch = addEndReceiverNotch && !addEndSideTab;

        // The body is offset by the start tab depth, so every point is non-negative and the item
        // width equals `totalEnd`.
        var bodyStart = addStartSideTab ? sideTabDepth : 0d;
        var bodyEnd = bodyStart + length;
        var totalEnd = bodyEnd + (addEndSideTab ? sideTabDepth : 0d);
        // The side tab and notch bands are centred vertically and kept at least 0.1 from both long
        // edges.
        var sideY0 = Math.Max(0.1, (height - sideTabHeight) / 2d);
        var sideY1 = Math.Min(height - 0.1, sideY0 + sideTabHeight);
        var notchY0 = Math.Max(0.1, (height - receiverNotchHeight) / 2d);
        var notchY1 = Math.Min(height - 0.1, notchY0 + receiverNotchHeight);
        // The notch never reaches past the whole body. For example, a 0.3 long body allows a notch
        // only 0.2 deep, however deep it was asked to be.
        var notchDepth = Math.Min(receiverNotchDepth, Math.Max(0.2, length - 0.2));

        // Crossing centres are relative to the body start. Each slot is clipped to stay 0.1 inside
        // the body, and slots narrower than 0.05 after clipping are dropped.
        var crossSlots = crossingPositions
            .Select(center => (
                left: Math.Max(bodyStart + 0.1, bodyStart + center - slotWidth / 2),
                right: Math.Min(bodyEnd - 0.1, bodyStart + center + slotWidth / 2)))
            .Where(interval => interval.right > interval.left + 0.05)
            .OrderBy(interval => interval.left)
            .ToList();

        var points = new List<Point>
        {
            new(bodyStart, 0)
        };

        // Tacche degli incroci aperte dal lato superiore.
        if (slotFromTop)
        {
            foreach (var (left, right) in crossSlots)
            {
                points.Add(new Point(left, 0));
                points.Add(new Point(left, slotDepth));
                points.Add(new Point(right, slotDepth));
                points.Add(new Point(right, 0));
            }
        }

        points.Add(new Point(bodyEnd, 0));

        // An end tab sticks out past `bodyEnd`, while a receiver notch cuts back into the body by
        // `notchDepth`.
        if (addEndSideTab)
        {
            points.Add(new Point(bodyEnd, sideY0));
            points.Add(new Point(totalEnd, sideY0));
            points.Add(new Point(totalEnd, sideY1));
            points.Add(new Point(bodyEnd, sideY1));
        }
        else if (addEndReceiverNotch)
        {
            points.Add(new Point(bodyEnd, notchY0));
            points.Add(new Point(bodyEnd - notchDepth, notchY0));
            points.Add(new Point(bodyEnd - notchDepth, notchY1));
            points.Add(new Point(bodyEnd, notchY1));
        }

        points.Add(new Point(bodyEnd, height));

        // Lower crossing slots and mount tabs share one list, so they can be emitted together in a
        // single right-to-left pass along the far edge.
        var bottomFeatures = new List<MazeBottomFeature>();
        if (!slotFromTop)
        {
            bottomFeatures.AddRange(crossSlots.Select(slot =>
                new MazeBottomFeature(slot.left, slot.right, MazeBottomFeatureKind.CrossSlot)));
        }

        foreach (var tabCenter in tabCenters)
        {
            var left = Math.Max(bodyStart + 0.1, bodyStart + tabCenter - tabLength / 2d);
            var right = Math.Min(bodyEnd - 0.1, bodyStart + tabCenter + tabLength / 2d);
            if (right > left + 0.05d)
            {
                bottomFeatures.Add(new MazeBottomFeature(left, right, MazeBottomFeatureKind.MountTab));
            }
        }

        // Sorting by descending right edge matches the right-to-left direction of the far edge.
        // Slots cut inward by `slotDepth`, and mount tabs stick out past the edge by `tabDepth`.
        foreach (var feature in bottomFeatures.OrderByDescending(feature => feature.Right))
        {
            points.Add(new Point(feature.Right, height));
            if (feature.Kind == MazeBottomFeatureKind.CrossSlot)
            {
                points.Add(new Point(feature.Right, height - slotDepth));
                points.Add(new Point(feature.Left, height - slotDepth));
            }
            else
            {
                points.Add(new Point(feature.Right, height + tabDepth));
                points.Add(new Point(feature.Left, height + tabDepth));
            }
            points.Add(new Point(feature.Left, height));
        }

        // The start side is traced from top to bottom, the reverse of the end side, to close the
        // loop back at (bodyStart, 0).
        points.Add(new Point(bodyStart, height));
        if (addStartSideTab)
        {
            points.Add(new Point(bodyStart, sideY1));
            points.Add(new Point(0, sideY1));
            points.Add(new Point(0, sideY0));
            points.Add(new Point(bodyStart, sideY0));
        }
        else if (addStartReceiverNotch)
        {
            points.Add(new Point(bodyStart, notchY1));
            points.Add(new Point(bodyStart + notchDepth, notchY1));
            points.Add(new Point(bodyStart + notchDepth, notchY0));
            points.Add(new Point(bodyStart, notchY0));
        }

        points.Add(new Point(bodyStart, 0));

        // Zero-length segments appear where features touch the body corners, for example a slot
        // clipped to the edge. Removing the repeated points keeps the node list clean.
        points = RemoveConsecutiveDuplicatePoints(points);

        // The height adds `tabDepth` whenever any tab centre was requested, even if clipping then
        // dropped every tab. Every node is a sharp corner.
        return new WorkspaceItem
        {
            Kind = WorkspaceItemKind.Polyline,
            Name = name,
            Operation = OperationKind.Cut,
            X = x,
            Y = y,
            Width = totalEnd,
            Height = height + (tabCenters.Count > 0 ? tabDepth : 0),
            IsClosedPolyline = true,
            PolylinePoints = points,
            BezierNodeModes = points.Select(_ => BezierNodeMode.Corner).ToList(),
        };
    }

    /// <summary>
    /// Like `AddMazePanelSocket`, but positions are absolute and the anchor is passed as an id. It
    /// is used for the bottom mount slots.
    /// </summary>
    private static void AddMazeBottomSlot(
        List<WorkspaceItem> items,
        double x,
        double y,
        double width,
        double height,
        string name,
        string slotGroupId,
        string anchorItemId)
    {
        // Rectangles 0.1 or less in either size are not created.
        if (width <= 0.1d || height <= 0.1d)
        {
            return;
        }

        var slot = WorkspaceItem.CreateRectangle(x, y, width, height);
        slot.Name = name;
        slot.Operation = OperationKind.Cut;
        slot.IsSlotItem = true;
        slot.SlotGroupId = slotGroupId;
        slot.SlotAnchorItemId = anchorItemId;
        items.Add(slot);
    }
}
