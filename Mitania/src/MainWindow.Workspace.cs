/*
 * Turns workspace items and the planned laser job into data for drawing and cutting. Rectangle
 * outlines are flattened into point lists, and the job summary becomes a preview snapshot with
 * work paths, rapid moves, counts, lengths and a sync status. It also lays out male and female
 * finger-joint teeth along rectangle sides and places slot items relative to an anchor or source
 * rectangle. Tooth layouts are stored per side through GetJointSegments and SetJointSegments:
 * GetJointSlotSegments rewrites them, and AppendJointedEdgeStable reuses them. Anchored slot
 * updates share the _isUpdatingAnchoredSlots flag and the _workspaceItems list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns the first flattened figure that has at least three distinct points, in item-local
    /// coordinates. If no figure qualifies, or the geometry build throws, it returns the four
    /// corners of the unrotated Width by Height box instead.
    /// </summary>
    private IReadOnlyList<WorkspaceRenderPoint> BuildCustomRectangleRenderPoints(WorkspaceItem item)
    {
        try
        {
            // An absolute tolerance of 0.015 lets curved corners become straight runs that stay
            // within 0.015 units of the true curve.
            var flattened = BuildRectangleGeometry(item, 0.0).GetFlattenedPathGeometry(0.015, ToleranceType.Absolute);
            foreach (var figure in flattened.Figures)
            {
                // The figure's start point seeds the list. Every later point passes through
                // AddRenderPointIfDifferent, so zero-length steps are dropped.
                var renderPoints = new List<WorkspaceRenderPoint> { ToRenderPoint(figure.StartPoint) };
                foreach (var segment in figure.Segments)
                {
                    // A flattened geometry holds line and polyline segments, so only those two
                    // cases add points and any other segment type is ignored.
                    switch (segment)
                    {
                        case PolyLineSegment polyLineSegment:
                            foreach (var point in polyLineSegment.Points)
                            {
                                AddRenderPointIfDifferent(renderPoints, point);
                            }

                            break;
                        case LineSegment lineSegment:
                            AddRenderPointIfDifferent(renderPoints, lineSegment.Point);
                            break;
                    }
                }

                // Figures with fewer than three points enclose no area, so the loop moves on to
                // the next figure instead of returning them.
                if (renderPoints.Count >= 3)
                {
                    return renderPoints;
                }
            }
        }
        catch
        {
        }

        // The fallback outline runs clockwise in screen coordinates from the local origin and
        // ignores any corner shaping.
        return new List<WorkspaceRenderPoint>
        {
            new WorkspaceRenderPoint(0.0, 0.0),
            new WorkspaceRenderPoint(item.Width, 0.0),
            new WorkspaceRenderPoint(item.Width, item.Height),
            new WorkspaceRenderPoint(0.0, item.Height)
        };
    }

    /// <summary>
    /// A point is skipped when it lies within 0.001 of the last stored point on both axes. Only the
    /// previous point is compared, so a closing point equal to the start is still appended.
    /// </summary>
    private static void AddRenderPointIfDifferent(List<WorkspaceRenderPoint> points, Point point)
    {
        if (points.Count > 0)
        {
            var last = points[^1];
            if (Math.Abs(last.X - point.X) < 0.001 && Math.Abs(last.Y - point.Y) < 0.001)
            {
                return;
            }
        }

        points.Add(ToRenderPoint(point));
    }

    /// <summary>
    /// Walks the planned paths in job order, starting from the machine home point. Before each
    /// drawable path it records a rapid move from the previous path's end, and it sums cut, engrave
    /// and rapid lengths for the preview overlay.
    /// </summary>
    private WorkspaceLaserPreviewSnapshot BuildWorkspaceLaserPreviewSnapshot(
        bool includeDeferredRasterPaths,
        LaserJobSummary? preparedSummary = null)
    {
        // When the preview checkbox is unchecked or absent, the empty snapshot is returned without
        // building a job summary.
        if (MainJobShowLaserPreviewCheckBox?.IsChecked != true)
        {
            return WorkspaceLaserPreviewSnapshot.Empty;
        }

        // Passing preparedSummary skips a rebuild, and includeDeferredRasterPaths then has no
        // effect.
        var sourceSummary = preparedSummary ?? BuildLaserJobSummary(includeDeferredRasterPaths);
        var jobOptions = GatherMainLaserJobOptions();
        // Machine size is floored at 1.0 so the outside-bed test always has a positive area.
        var machineWidth = Math.Max(1.0, jobOptions.MachineWidth);
        var machineHeight = Math.Max(1.0, jobOptions.MachineHeight);
        var paths = new List<WorkspaceLaserPreviewPath>();
        var rapidMoves = new List<WorkspaceLaserPreviewPath>();
        var sourcePlannedPathCount = sourceSummary.PlannedPaths.Count;
        var skippedPathCount = 0;

        var machineHome = GetMachineHomePointInCanvasCoordinates(machineWidth, machineHeight, GetConfiguredMachineOriginIndex());
        // Seeding with the home point makes the first rapid move run from home to the first path's
        // start.
        WorkspaceRenderPoint? previousPoint = ToRenderPoint(machineHome);
        var outsideMachinePathCount = 0;
        var suspiciousRapidMoveCount = 0;
        var cutLengthMm = 0.0;
        var engraveLengthMm = 0.0;
        var rapidMoveLengthMm = 0.0;

        for (var plannedPathIndex = 0; plannedPathIndex < sourceSummary.PlannedPaths.Count; plannedPathIndex++)
        {
            var plannedPath = sourceSummary.PlannedPaths[plannedPathIndex];
            var renderPoints = plannedPath.CanvasPath
                .Select(ToRenderPoint)
                .ToList();

            // A path with fewer than two points is not drawn and gets no rapid move, and
            // previousPoint stays unchanged. Because it is counted as skipped, the snapshot
            // reports the preview as not synchronized.
            if (renderPoints.Count < 2)
            {
                skippedPathCount++;
                continue;
            }

            // A path counts as outside the machine if any single vertex lies outside the bed, even
            // when the rest of it is inside.
            var isOutsideMachine = renderPoints.Any(point => IsPreviewPointOutsideMachine(point, machineWidth, machineHeight));
            if (isOutsideMachine)
            {
                outsideMachinePathCount++;
            }

            if (previousPoint is not null)
            {
                var firstPoint = renderPoints[0];
                var distanceMm = Distance(previousPoint.Value, firstPoint);
                // Rapid moves of 120 or more are flagged. For example, a path ending at (10,10)
                // followed by one starting at (130,10) gives exactly 120, which is suspicious.
                var isSuspicious = distanceMm >= 120.0;
                if (isSuspicious)
                {
                    suspiciousRapidMoveCount++;
                }

                rapidMoveLengthMm += distanceMm;
                // A rapid move takes the operation of the path it leads into. Its OrderIndex is
                // the zero-based path index, while the work path it precedes gets that index plus
                // one.
                rapidMoves.Add(new WorkspaceLaserPreviewPath
                {
                    Operation = ToRenderOperation(plannedPath.Operation),
                    Points = new List<WorkspaceRenderPoint> { previousPoint.Value, firstPoint },
                    IsRapidMove = true,
                    IsOutsideMachineArea = IsPreviewPointOutsideMachine(previousPoint.Value, machineWidth, machineHeight) || IsPreviewPointOutsideMachine(firstPoint, machineWidth, machineHeight),
                    IsSuspicious = isSuspicious,
                    OrderIndex = plannedPathIndex,
                    IsPrimaryOuter = false,
                    IsClosed = false,
                    ContainmentDepth = 0
                });
            }

            var pathLengthMm = MeasurePreviewPathLength(renderPoints);
            // Operations that are not engrave-like, including guides, add to the cut length.
            if (IsEngraveLikeOperation(plannedPath.Operation))
            {
                engraveLengthMm += pathLengthMm;
            }
            else
            {
                cutLengthMm += pathLengthMm;
            }

            paths.Add(new WorkspaceLaserPreviewPath
            {
                Operation = ToRenderOperation(plannedPath.Operation),
                Points = renderPoints,
                IsRapidMove = false,
                IsOutsideMachineArea = isOutsideMachine,
                IsSuspicious = false,
                OrderIndex = plannedPathIndex + 1,
                IsPrimaryOuter = plannedPath.IsPrimaryOuter,
                IsClosed = plannedPath.IsClosed,
                IsIntentionalOpenCut = IsIntentionalPuzzleOpenCut(plannedPath.SourceItem),
                ContainmentDepth = plannedPath.ContainmentDepth
            });
            // The next rapid move starts from this path's last point, so paths are assumed to run
            // start to end in stored order.
            previousPoint = renderPoints[^1];
        }

        // Each planned path is either skipped or added, so both conditions hold only when nothing
        // was skipped. For example, 12 planned with 1 skipped gives the message "job 12, preview
        // 11, saltati 1".
        var isSynchronized = sourcePlannedPathCount == paths.Count && skippedPathCount == 0;
        var synchronizationMessage = isSynchronized
            ? "Anteprima sincronizzata con il job G-code."
            : $"Anteprima non allineata: job {sourcePlannedPathCount}, preview {paths.Count}, saltati {skippedPathCount}.";

        // A display flag is true only when its checkbox exists and is checked. Order numbers and
        // cut-role labels also require ShouldShowLaserPreviewLabels.
        return new WorkspaceLaserPreviewSnapshot
        {
            IsVisible = true,
            ShowRapidMoves = MainJobShowLaserRapidMovesCheckBox?.IsChecked == true,
            AttenuateWorkspace = MainJobFadeWorkspaceUnderPreviewCheckBox?.IsChecked == true,
            ShowDirectionArrows = MainJobShowLaserDirectionCheckBox?.IsChecked == true,
            ShowOrderNumbers = ShouldShowLaserPreviewLabels() && MainJobShowLaserOrderNumbersCheckBox?.IsChecked == true,
            ShowCutRoleLabels = ShouldShowLaserPreviewLabels() && MainJobShowLaserCutRoleLabelsCheckBox?.IsChecked == true,
            ShowWarningMarkers = MainJobShowLaserWarningMarkersCheckBox?.IsChecked == true,
            ShowOnlyWarningPaths = MainJobShowOnlyLaserWarningPathsCheckBox?.IsChecked == true,
            MachineWidth = machineWidth,
            MachineHeight = machineHeight,
            Paths = paths,
            RapidMoves = rapidMoves,
            SourcePlannedPathCount = sourcePlannedPathCount,
            PreviewWorkPathCount = paths.Count,
            SkippedPathCount = skippedPathCount,
            DeferredRasterItemCount = sourceSummary.DeferredRasterObjectCount,
            IsSynchronized = isSynchronized,
            SynchronizationMessage = synchronizationMessage,
            CutPathCount = paths.Count(path => path.Operation == WorkspaceRenderOperationKind.Cut),
            EngravePathCount = paths.Count(path => path.Operation == WorkspaceRenderOperationKind.Engrave),
            RapidMoveCount = rapidMoves.Count,
            OutsideMachinePathCount = outsideMachinePathCount,
            SuspiciousRapidMoveCount = suspiciousRapidMoveCount,
            InnerCutPathCount = paths.Count(path => path.Operation == WorkspaceRenderOperationKind.Cut && !path.IsRapidMove && !path.IsPrimaryOuter && path.IsClosed),
            OuterCutPathCount = paths.Count(path => path.Operation == WorkspaceRenderOperationKind.Cut && path.IsPrimaryOuter),
            OpenCutPathCount = paths.Count(path => path.Operation == WorkspaceRenderOperationKind.Cut && !path.IsClosed && !path.IsIntentionalOpenCut),
            CutLengthMm = cutLengthMm,
            EngraveLengthMm = engraveLengthMm,
            RapidMoveLengthMm = rapidMoveLengthMm
        };
    }

    /// <summary>
    /// Sums the straight distances between consecutive points, and returns 0 for fewer than two
    /// points. For example, (0,0), (3,4), (3,10) gives 5 + 6 = 11.
    /// </summary>
    private static double MeasurePreviewPathLength(IReadOnlyList<WorkspaceRenderPoint> points)
    {
        var length = 0.0;
        for (var index = 1; index < points.Count; index++)
        {
            length += Distance(points[index - 1], points[index]);
        }

        return length;
    }

    /// <summary>
    /// The bed spans (0,0) to (width,height). A 0.001 tolerance keeps points that sit on an edge
    /// after rounding counted as inside.
    /// </summary>
    private static bool IsPreviewPointOutsideMachine(WorkspaceRenderPoint point, double machineWidth, double machineHeight)
    {
        const double tolerance = 0.001;
        return point.X < -tolerance ||
               point.Y < -tolerance ||
               point.X > machineWidth + tolerance ||
               point.Y > machineHeight + tolerance;
    }

    private static double Distance(WorkspaceRenderPoint a, WorkspaceRenderPoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Any kind without a mapping falls back to Rectangle.
    /// </summary>
    private static WorkspaceRenderItemKind ToRenderKind(WorkspaceItemKind kind)
    {
        return kind switch
        {
            WorkspaceItemKind.Rectangle => WorkspaceRenderItemKind.Rectangle,
            WorkspaceItemKind.Ellipse => WorkspaceRenderItemKind.Ellipse,
            WorkspaceItemKind.Circle => WorkspaceRenderItemKind.Circle,
            WorkspaceItemKind.Line => WorkspaceRenderItemKind.Line,
            WorkspaceItemKind.Polyline => WorkspaceRenderItemKind.Polyline,
            WorkspaceItemKind.Text => WorkspaceRenderItemKind.Text,
            WorkspaceItemKind.Image => WorkspaceRenderItemKind.Image,
            _ => WorkspaceRenderItemKind.Rectangle
        };
    }

    /// <summary>
    /// Any operation without a mapping falls back to Cut.
    /// </summary>
    private static WorkspaceRenderOperationKind ToRenderOperation(OperationKind operation)
    {
        return operation switch
        {
            OperationKind.Cut => WorkspaceRenderOperationKind.Cut,
            OperationKind.Engrave => WorkspaceRenderOperationKind.Engrave,
            OperationKind.EngraveFill => WorkspaceRenderOperationKind.EngraveFill,
            OperationKind.Guide => WorkspaceRenderOperationKind.Guide,
            _ => WorkspaceRenderOperationKind.Cut
        };
    }

    private static WorkspaceRenderPoint ToRenderPoint(Point point)
    {
        return new WorkspaceRenderPoint(point.X, point.Y);
    }

    private static WorkspaceRenderBezierSegment ToRenderBezierSegment(BezierPathSegment segment)
    {
        return new WorkspaceRenderBezierSegment(
            ToRenderPoint(segment.Start),
            ToRenderPoint(segment.Control1),
            ToRenderPoint(segment.Control2),
            ToRenderPoint(segment.End));
    }

    /// <summary>
    /// Returns 0 when the joint is not male or any size is negligible. Otherwise it fits an odd
    /// number of equal segments, at least 3, that alternate gap and tooth with gaps at both ends,
    /// and returns teeth = segments / 2. For example, a 100 side with offsets of 10 and a tooth
    /// size of 10 leaves 80, giving 8 segments, then 7, then 3 teeth.
    /// </summary>
    private static int ComputeAutoMaleToothCount(double sideLength, JointSettings joint)
    {
        if (joint.Mode != JointMode.Male || joint.Depth <= 0.01 || joint.ToothSize <= 0.01 || sideLength <= 0.001)
        {
            return 0;
        }

        // The start offset is clamped into [0, side-0.001] and the end offset into whatever
        // remains. The active span therefore keeps at least 0.001 length.
        var offset = Math.Max(0.0, Math.Min(joint.Offset, sideLength - 0.001));
        var offsetEnd = Math.Max(0.0, Math.Min(joint.OffsetEnd, Math.Max(0.0, sideLength - offset - 0.001)));
        var active = Math.Max(0.001, sideLength - offset - offsetEnd);
        var segmentCount = Math.Max(3, (int)Math.Floor(active / Math.Max(1.0, joint.ToothSize)));
        if (segmentCount % 2 == 0)
        {
            segmentCount--;
        }

        if (segmentCount < 3)
        {
            segmentCount = 3;
        }

        return Math.Max(1, segmentCount / 2);
    }

    /// <summary>
    /// Splits the active span into 2n+1 equal pitches, where odd indices are teeth and even indices
    /// are gaps. Fit compensation widens each tooth by `male` and shrinks each of the n+1 gaps so
    /// the total still equals active. For example, active 70 with n=3 gives pitch 10, and a fit of
    /// 0.2 makes teeth 10.2 and gaps 9.85 (3×10.2 + 4×9.85 = 70).
    /// </summary>
    private static List<JointSegmentData> BuildMaleJointSegments(double sideLength, JointSettings joint, int? preferredToothCount = null)
    {
        var result = new List<JointSegmentData>();
        if (joint.Mode != JointMode.Male || joint.Depth <= 0.01 || joint.ToothSize <= 0.01 || sideLength <= 0.001)
        {
            return result;
        }

        var offset = Math.Max(0.0, Math.Min(joint.Offset, sideLength - 0.001));
        var offsetEnd = Math.Max(0.0, Math.Min(joint.OffsetEnd, Math.Max(0.0, sideLength - offset - 0.001)));
        var active = Math.Max(0.001, sideLength - offset - offsetEnd);
        var toothCount = preferredToothCount ?? 0;
        if (toothCount <= 0)
        {
            toothCount = ComputeAutoMaleToothCount(sideLength, joint);
        }

        toothCount = Math.Max(1, toothCount);
        var segmentCount = Math.Max(3, (toothCount * 2) + 1);
        var pitch = active / segmentCount;
        var teethCount = toothCount;
        var removalCount = segmentCount - teethCount;
        // The guard is 35% of the pitch, capped at 0.4. The positive bound is the widening at
        // which each gap would shrink to exactly the guard width. For example, pitch 10 with 4
        // gaps and 3 teeth gives (10 − 0.4)×4/3 = 12.8.
        var mechanicalFitGuard = Math.Min(0.4, pitch * 0.35);
        var fitCompensation = joint.FitCompensation;

        if (teethCount > 0 && removalCount > 0)
        {
            var maxPositiveDelta = Math.Max(0.0, (pitch - mechanicalFitGuard) * removalCount / teethCount);
            fitCompensation = ClampSignedJointFit(fitCompensation, maxPositiveDelta, maxPositiveDelta);
        }
        else
        {
            fitCompensation = 0.0;
        }

        // Since removed = −teeth×male/gaps, the extra tooth length and the lost gap length cancel
        // across the span.
        var male = fitCompensation;
        var removed = teethCount > 0 && removalCount > 0
            ? -(teethCount * male) / removalCount
            : 0.0;

        var cursor = offset;
        for (var i = 0; i < segmentCount; i++)
        {
            var isMaterial = i % 2 == 1;
            var length = pitch + (isMaterial ? male : removed);
            // The last segment, always a gap because the count is odd, takes whatever remains up
            // to offset + active. This absorbs rounding so the layout ends exactly at the span
            // end.
            if (i == segmentCount - 1)
            {
                length = Math.Max(0.001, offset + active - cursor);
            }

            // Only teeth longer than 0.1 are stored. Start is measured from the side's start
            // corner and already includes the offset.
            if (isMaterial && length > 0.1)
            {
                result.Add(new JointSegmentData
                {
                    Start = Math.Max(0.0, cursor),
                    Length = length
                });
            }

            cursor += length;
        }

        return result;
    }

    /// <summary>
    /// Reuses the stored tooth count when segments exist, so resizing a side moves and rescales the
    /// teeth without changing how many there are. With nothing stored, it uses the automatic count
    /// for the current length.
    /// </summary>
    private List<JointSegmentData> GetStableMaleJointSegments(WorkspaceItem item, RectangleSide side, JointSettings joint, bool refreshStoredSegments)
    {
        if (item.Kind != WorkspaceItemKind.Rectangle || joint.Mode != JointMode.Male)
        {
            return new();
        }

        var storedSegments = item.GetJointSegments(side);
        var preferredToothCount = storedSegments.Count > 0
            ? storedSegments.Count
            : ComputeAutoMaleToothCount(GetRectangleSideLength(item, side), joint);

        var regenerated = BuildMaleJointSegments(
            GetRectangleSideLength(item, side),
            joint,
            preferredToothCount);

        // Writing the regenerated layout back keeps the stored segments consistent with the side's
        // current length for later edge drawing.
        if (refreshStoredSegments)
        {
            item.SetJointSegments(side, regenerated);
        }

        return regenerated;
    }

    /// <summary>
    /// Converts the current male tooth layout into slot spans sorted by start. It always refreshes
    /// the item's stored segments, so calling it also changes what AppendJointedEdgeStable draws
    /// next.
    /// </summary>
    private List<SlotSegmentDefinition> GetJointSlotSegments(WorkspaceItem item, RectangleSide side, JointSettings joint)
    {
        if (item.Kind != WorkspaceItemKind.Rectangle || joint.Mode != JointMode.Male || joint.Depth <= 0.01 || joint.ToothSize <= 0.01)
        {
            return new();
        }

        return GetStableMaleJointSegments(item, side, joint, refreshStoredSegments: true)
            .Where(s => s.Length > 0.1)
            .Select(s => new SlotSegmentDefinition
            {
                Start = Math.Max(0.0, s.Start),
                Length = s.Length,
            })
            .OrderBy(s => s.Start)
            .ToList();
    }

    /// <summary>
    /// Appends one edge using a saved tooth layout and returns false only when nothing is stored or
    /// the depth is negligible, letting the caller compute a layout instead. The edge's start point
    /// must already be in the list, because it is never added here.
    /// </summary>
    private static bool TryAppendStoredJointSegments(
        List<Point> points,
        Point start,
        Point end,
        Vector outwardNormal,
        JointSettings joint,
        IReadOnlyList<JointSegmentData> storedSegments)
    {
        if (storedSegments.Count == 0 || joint.Depth <= 0.01)
        {
            return false;
        }

        var axis = end - start;
        var axisLength = axis.Length;
        if (axisLength <= 0.001)
        {
            // A degenerate edge collapses to its end point but still counts as handled.
            AddPointIfDifferent(points, end);
            return true;
        }

        axis.Normalize();
        outwardNormal.Normalize();

        // Female joints push the same layout inward, so teeth become notches.
        var depthSign = joint.Mode == JointMode.Female ? -1.0 : 1.0;
        var depthVector = outwardNormal * (joint.Depth * depthSign);
        var processedEnd = 0.0;

        foreach (var segment in storedSegments.OrderBy(s => s.Start))
        {
            // Segments are clamped to the current edge length, so a layout saved for a longer side
            // is cut off at the edge end. Any segment left at 0.001 or shorter is skipped.
            var clampedStart = Math.Max(0.0, Math.Min(axisLength, segment.Start));
            var clampedEnd = Math.Max(0.0, Math.Min(axisLength, segment.Start + segment.Length));
            if (clampedEnd <= clampedStart + 0.001)
            {
                continue;
            }

            // A baseline point is added only when there is a gap since the last segment. Adjacent
            // segments reuse the previous base end.
            if (clampedStart > processedEnd + 0.001)
            {
                AddPointIfDifferent(points, start + (axis * clampedStart));
            }

            // Each segment emits three corners: up at its start, across at its end, and back down
            // to the baseline. Together with the preceding baseline point, they form a rectangular
            // bump.
            var baseStart = start + (axis * clampedStart);
            var baseEnd = start + (axis * clampedEnd);
            AddPointIfDifferent(points, baseStart + depthVector);
            AddPointIfDifferent(points, baseEnd + depthVector);
            AddPointIfDifferent(points, baseEnd);
            processedEnd = clampedEnd;
        }

        AddPointIfDifferent(points, end);
        return true;
    }

    /// <summary>
    /// Appends the points for one rectangle side after the start point that is already in the list.
    /// A side without a usable joint becomes a straight line to its end. Stored segments take
    /// priority, and otherwise the layout is computed here with the same pitch and fit rules as
    /// BuildMaleJointSegments.
    /// </summary>
    private void AppendJointedEdgeStable(
        List<Point> points,
        Point start,
        Point end,
        Vector outwardNormal,
        WorkspaceItem item,
        RectangleSide side)
    {
        var joint = item.GetJoint(side);
        if (joint == null || joint.Depth <= 0.01 || joint.ToothSize <= 0.01)
        {
            AddPointIfDifferent(points, end);
            return;
        }

        var axis = end - start;
        var axisLength = axis.Length;
        if (axisLength <= 0.001)
        {
            AddPointIfDifferent(points, end);
            return;
        }

        axis.Normalize();
        outwardNormal.Normalize();

        var storedSegments = item.GetJointSegments(side);
        if (storedSegments.Count > 0 && TryAppendStoredJointSegments(points, start, end, outwardNormal, joint, storedSegments))
        {
            return;
        }

        var offset = Math.Max(0.0, Math.Min(joint.Offset, axisLength - 0.001));
        var offsetEnd = Math.Max(0.0, Math.Min(joint.OffsetEnd, Math.Max(0.0, axisLength - offset - 0.001)));
        var active = Math.Max(0.001, axisLength - offset - offsetEnd);
        int segmentCount;

        if (joint.Mode == JointMode.Male)
        {
            var toothCount = item.GetJointSegments(side).Count;
            if (toothCount <= 0)
            {
                toothCount = ComputeAutoMaleToothCount(axisLength, joint);
            }

            toothCount = Math.Max(1, toothCount);
            segmentCount = Math.Max(3, (toothCount * 2) + 1);
        }
        else
        {
            // Female sides always size their notches from ToothSize, using the same odd-count rule
            // as ComputeAutoMaleToothCount.
            segmentCount = Math.Max(3, (int)Math.Floor(active / Math.Max(1.0, joint.ToothSize)));
            if (segmentCount % 2 == 0)
            {
                segmentCount--;
            }

            if (segmentCount < 3)
            {
                segmentCount = 3;
            }
        }

        var pitch = active / segmentCount;
        var teethCount = segmentCount / 2;
        var removalCount = segmentCount - teethCount;
        var mechanicalFitGuard = Math.Min(0.4, pitch * 0.35);
        var fitCompensation = joint.FitCompensation;

        if (teethCount > 0 && removalCount > 0)
        {
            // For males the bound spreads the gap loss over the teeth. For females the bound is
            // simply the pitch minus the guard.
            var maxPositiveDelta = joint.Mode == JointMode.Male
                ? Math.Max(0.0, (pitch - mechanicalFitGuard) * removalCount / teethCount)
                : Math.Max(0.0, pitch - mechanicalFitGuard);
            var maxNegativeDelta = maxPositiveDelta;
            fitCompensation = ClampSignedJointFit(fitCompensation, maxPositiveDelta, maxNegativeDelta);
        }
        else
        {
            fitCompensation = 0.0;
        }

        var male = 0.0;
        var removed = 0.0;
        // A compensation smaller than 0.0001 in magnitude is treated as zero, so every segment
        // stays exactly one pitch long.
        if (Math.Abs(fitCompensation) > 0.0001)
        {
            // The sign flips for female joints, so a positive FitCompensation widens male teeth
            // but narrows female notches.
            male = joint.Mode == JointMode.Male ? fitCompensation : -fitCompensation;
            removed = teethCount > 0 && removalCount > 0
                ? -(teethCount * male) / removalCount
                : 0.0;
        }

        var depthSign = joint.Mode == JointMode.Female ? -1.0 : 1.0;
        var depthVector = outwardNormal * (joint.Depth * depthSign);
        // The run from the start corner to the offset point is a straight baseline.
        var cursorPoint = start + (axis * offset);

        AddPointIfDifferent(points, cursorPoint);
        var processedEnd = offset;
        for (var i = 0; i < segmentCount; i++)
        {
            var isMaterial = i % 2 == 1;
            var length = pitch + (isMaterial ? male : removed);
            if (i == segmentCount - 1)
            {
                length = Math.Max(0.001, offset + active - processedEnd);
            }

            var segStart = processedEnd;
            var segEnd = processedEnd + length;
            var baseStart = start + (axis * segStart);
            var baseEnd = start + (axis * segEnd);

            // Only odd-index segments are raised by depthVector. Even-index gaps contribute just
            // their baseline end point.
            if (isMaterial)
            {
                AddPointIfDifferent(points, baseStart + depthVector);
                AddPointIfDifferent(points, baseEnd + depthVector);
            }

            AddPointIfDifferent(points, baseEnd);
            processedEnd = segEnd;
        }

        // The final point closes the straight run across the end offset.
        AddPointIfDifferent(points, end);
    }

    /// <summary>
    /// Top and bottom sides use the width, and left and right use the height. Negative sizes are
    /// treated as zero.
    /// </summary>
    private static double GetRectangleSideLength(WorkspaceItem item, RectangleSide side)
    {
        return side is RectangleSide.Top or RectangleSide.Bottom
            ? Math.Max(0.0, item.Width)
            : Math.Max(0.0, item.Height);
    }

    /// <summary>
    /// The default inset equals the joint depth, but is never less than 0.5.
    /// </summary>
    private static double GetDefaultSlotInset(JointSettings joint)
    {
        return Math.Max(0.5, joint.Depth);
    }

    /// <summary>
    /// The text box value is used only when it parses as non-negative and exceeds 0.01. Otherwise
    /// the fallback is used, floored at 0.1, so an entry of "0" yields the fallback.
    /// </summary>
    private double GetMaterialThicknessOrFallback(double fallback)
    {
        if (MaterialThicknessTextBox != null &&
            TryParseNonNegative(MaterialThicknessTextBox.Text, out var materialThickness) &&
            materialThickness > 0.01)
        {
            return materialThickness;
        }

        return Math.Max(0.1, fallback);
    }

    /// <summary>
    /// A kerf of zero from the text box is accepted. An unparsable entry returns the fallback
    /// floored at 0.
    /// </summary>
    private double GetMaterialKerfOrFallback(double fallback)
    {
        if (MaterialKerfTextBox != null &&
            TryParseNonNegative(MaterialKerfTextBox.Text, out var materialKerf) &&
            materialKerf >= 0)
        {
            return materialKerf;
        }

        return Math.Max(0.0, fallback);
    }

    /// <summary>
    /// Places a slot inside its anchor rectangle, SlotInset in from the target edge and
    /// SlotOffsetAlong along it. The span runs along the edge and the depth runs across it. Anchors
    /// that are missing, not rectangles, or rotated by more than 0.01 degrees are refused, because
    /// the offsets are axis-aligned.
    /// </summary>
    private bool TryPositionAutoSlotItem(WorkspaceItem slotItem)
    {
        if (!slotItem.IsSlotItem || string.IsNullOrWhiteSpace(slotItem.SlotAnchorItemId) || !slotItem.SlotTargetSide.HasValue)
        {
            return false;
        }

        var anchorItem = _workspaceItems.FirstOrDefault(x => x.Id == slotItem.SlotAnchorItemId);
        if (anchorItem == null || anchorItem.Kind != WorkspaceItemKind.Rectangle || Math.Abs(anchorItem.RotationDegrees) > 0.01)
        {
            return false;
        }

        switch (slotItem.SlotTargetSide.Value)
        {
            case RectangleSide.Top:
                slotItem.X = anchorItem.X + slotItem.SlotOffsetAlong;
                slotItem.Y = anchorItem.Y + slotItem.SlotInset;
                slotItem.Width = slotItem.SlotSpan;
                slotItem.Height = slotItem.SlotDepth;
                break;
            case RectangleSide.Bottom:
                slotItem.X = anchorItem.X + slotItem.SlotOffsetAlong;
                // The bottom and right sides measure inward from the far edge. For example, an
                // anchor at Y 50 with height 100, inset 3 and depth 4 gives Y 143, so the slot
                // ends 3 short of 150.
                slotItem.Y = anchorItem.Y + anchorItem.Height - slotItem.SlotInset - slotItem.SlotDepth;
                slotItem.Width = slotItem.SlotSpan;
                slotItem.Height = slotItem.SlotDepth;
                break;
            case RectangleSide.Left:
                slotItem.X = anchorItem.X + slotItem.SlotInset;
                slotItem.Y = anchorItem.Y + slotItem.SlotOffsetAlong;
                slotItem.Width = slotItem.SlotDepth;
                slotItem.Height = slotItem.SlotSpan;
                break;
            case RectangleSide.Right:
                slotItem.X = anchorItem.X + anchorItem.Width - slotItem.SlotInset - slotItem.SlotDepth;
                slotItem.Y = anchorItem.Y + slotItem.SlotOffsetAlong;
                slotItem.Width = slotItem.SlotDepth;
                slotItem.Height = slotItem.SlotSpan;
                break;
        }

        // Rotation is cleared so the slot stays axis-aligned with its unrotated anchor.
        slotItem.RotationDegrees = 0.0;
        return true;
    }

    /// <summary>
    /// Places a slot outside the source rectangle, beyond the chosen side by the gap but never
    /// closer than 4. For example, for Top with source Y 20, gap 2 and depth 5, the separation is 4
    /// and Y becomes 11, so the slot ends at 16.
    /// </summary>
    private void PositionFreeSlotItem(WorkspaceItem slotItem, WorkspaceItem sourceItem, RectangleSide sourceSide, double gap)
    {
        var separation = Math.Max(4.0, gap);
        switch (sourceSide)
        {
            case RectangleSide.Top:
                slotItem.X = sourceItem.X + slotItem.SlotOffsetAlong;
                slotItem.Y = sourceItem.Y - separation - slotItem.SlotDepth;
                slotItem.Width = slotItem.SlotSpan;
                slotItem.Height = slotItem.SlotDepth;
                break;
            case RectangleSide.Bottom:
                slotItem.X = sourceItem.X + slotItem.SlotOffsetAlong;
                slotItem.Y = sourceItem.Y + sourceItem.Height + separation;
                slotItem.Width = slotItem.SlotSpan;
                slotItem.Height = slotItem.SlotDepth;
                break;
            case RectangleSide.Left:
                slotItem.X = sourceItem.X - separation - slotItem.SlotDepth;
                slotItem.Y = sourceItem.Y + slotItem.SlotOffsetAlong;
                slotItem.Width = slotItem.SlotDepth;
                slotItem.Height = slotItem.SlotSpan;
                break;
            case RectangleSide.Right:
                slotItem.X = sourceItem.X + sourceItem.Width + separation;
                slotItem.Y = sourceItem.Y + slotItem.SlotOffsetAlong;
                slotItem.Width = slotItem.SlotDepth;
                slotItem.Height = slotItem.SlotSpan;
                break;
        }

        slotItem.RotationDegrees = 0.0;
    }

    /// <summary>
    /// Repositions and redraws every slot anchored to the given item. Slots that
    /// TryPositionAutoSlotItem refuses keep their position and are not redrawn.
    /// </summary>
    private void UpdateAnchoredSlotGroupsForAnchor(string? anchorItemId)
    {
        if (_isUpdatingAnchoredSlots || string.IsNullOrWhiteSpace(anchorItemId))
        {
            return;
        }

        // The list is copied first, so the loop iterates a fixed set even if the workspace
        // collection changes while visuals are applied.
        var anchored = _workspaceItems
            .Where(x => x.IsSlotItem && x.SlotAnchorItemId == anchorItemId)
            .ToList();
        if (anchored.Count == 0)
        {
            return;
        }

        try
        {
            // While the flag is set, nested calls return at once. The finally block clears it even
            // if positioning or drawing throws.
            _isUpdatingAnchoredSlots = true;
            foreach (var slotItem in anchored)
            {
                if (TryPositionAutoSlotItem(slotItem))
                {
                    ApplyItemToVisual(slotItem, true, true);
                }
            }
        }
        finally
        {
            _isUpdatingAnchoredSlots = false;
        }
    }
}
