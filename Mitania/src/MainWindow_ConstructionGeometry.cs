/*
 * Keeps the endpoints of construction lines and open polylines glued to snap anchors on other
 * workspace items. While drawing, GetConstructionLineSnapPoint asks
 * FindConstructionAttachmentCandidate for the best anchor within snap tolerance and remembers it
 * in _lastConstructionAttachmentCandidate. Start and end drafts are copied from that candidate,
 * and CommitConstructionLineAttachmentDrafts stores them on the finished line. Each stored
 * attachment names a target Id plus anchor kind, index, parameter and relative U/V.
 * ResolveConstructionLineAttachment turns that back into a canvas point, and the Apply methods
 * move endpoints whenever targets change, guarded by _isApplyingConstructionLineAttachments
 * against reentry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Best anchor found so far during one search: the target, the anchor in canvas
        /// coordinates, its distance from the cursor, a tie-break priority, and the attachment that
        /// would be stored if it wins.
        /// </summary>
        private sealed class ConstructionAttachmentCandidate
        {
            public WorkspaceItem Target { get; set; } = null!;

            public Point Point { get; set; }

            public double Distance { get; set; }

            /// <summary>
            /// Compared only when two distances are within 0.000001 of each other; the values used
            /// here run from 35 for a free edge point to 90 for an endpoint.
            /// </summary>
            public int Priority { get; set; }

            public ConstructionLineAttachment Attachment { get; set; } = null!;
        }

        /// <summary>
        /// One edge of a target in canvas coordinates. Index is the node index of A, which is what
        /// gets stored as AnchorIndex for segment anchors, so resolving looks it up by Index rather
        /// than by list position.
        /// </summary>
        private sealed class ConstructionTargetSegment
        {
            public ConstructionTargetSegment(Point a, Point b, int index)
            {
                A = a;
                B = b;
                Index = index;
            }

            public Point A { get; }

            public Point B { get; }

            public int Index { get; }
        }

        /// <summary>
        /// Single gate used by snapping, draft capture and commit: permanent attachments are only
        /// created while construction mode is on.
        /// </summary>
        private bool CanCreatePermanentConstructionLineAttachment()
        {
            return _constructionModeEnabled;
        }

        /// <summary>
        /// Clears the previous candidate and hover indicator first, so a call that finds nothing
        /// never leaves a stale candidate behind. When the mode is off or no anchor is in range,
        /// the result is the ordinary CAD snap with the line being drawn excluded.
        /// </summary>
        private Point GetConstructionLineSnapPoint(Point canvasPoint, WorkspaceItem? ignoredLine)
        {
            _lastConstructionAttachmentCandidate = null;
            HideConstructionCadHoverIndicator();
            if (!CanCreatePermanentConstructionLineAttachment())
            {
                return ignoredLine != null
                    ? SnapToCadPoint(canvasPoint, ignoredLine, true)
                    : SnapToCadPoint(canvasPoint, null, true);
            }

            ConstructionAttachmentCandidate? candidate = FindConstructionAttachmentCandidate(canvasPoint, ignoredLine);
            if (candidate != null)
            {
                // Kept so CloneLastConstructionAttachmentAtPoint can turn it into a draft if the
                // endpoint is then placed at this same point.
                _lastConstructionAttachmentCandidate = candidate;
                ShowConstructionAttachmentCandidateIndicator(candidate);
                return candidate.Point;
            }

            return ignoredLine != null
                ? SnapToCadPoint(canvasPoint, ignoredLine, true)
                : SnapToCadPoint(canvasPoint, null, true);
        }

        /// <summary>
        /// Scans every valid target except the line being edited, offers each enabled kind of
        /// anchor to Consider, and returns the nearest one within tolerance. Returns null when CAD
        /// snap interaction is off or nothing is in range.
        /// </summary>
        private ConstructionAttachmentCandidate? FindConstructionAttachmentCandidate(Point canvasPoint, WorkspaceItem? ignoredLine)
        {
            if (!IsCadSnapInteractionEnabled())
                return null;

            // The tolerance never drops below 0.15, even if the configured snap tolerance is
            // smaller or zero.
            double tolerance = Math.Max(0.15, GetSnapToleranceMm());
            ConstructionAttachmentCandidate? best = null;

            // Closes over best and replaces it only when the new point is closer by more than
            // 0.000001, or equally close with a strictly higher priority. For example, a centre at
            // distance 0.1 (priority 50) considered before a node at distance 0.1 (priority 90) is
            // replaced by the node. In the reverse order the centre is rejected, so the order of
            // Consider calls does not change the winner.
            void Consider(WorkspaceItem target, Point point, string anchorKind, int anchorIndex, double anchorParameter, int priority)
            {
                double distance = (point - canvasPoint).Length;
                if (distance > tolerance)
                    return;

                // An equal distance with an equal priority is rejected, so the first candidate
                // found keeps that tie.
                if (best != null && (distance > best.Distance + 0.000001 || (Math.Abs(distance - best.Distance) <= 0.000001 && priority <= best.Priority)))
                {
                    return;
                }

                // The relative U/V is a fallback position expressed as a fraction of the target's
                // untransformed bounds. For example, bounds with Left 10 and Width 20 and a local
                // X of 25 give U = 0.75. Clamping to [-2, 3] keeps far-off points bounded.
                Point localPoint = InverseConstructionItemTransform(target, point);
                Rect bounds = GetRawItemBounds(target);
                // A floor of 0.1 prevents division by zero for a target with zero width or height.
                double width = Math.Max(0.1, bounds.Width);
                double height = Math.Max(0.1, bounds.Height);
                best = new ConstructionAttachmentCandidate
                {
                    Target = target,
                    Point = point,
                    Distance = distance,
                    Priority = priority,
                    Attachment = new ConstructionLineAttachment
                    {
                        TargetItemId = target.Id,
                        AnchorKind = anchorKind,
                        AnchorIndex = anchorIndex,
                        AnchorParameter = anchorParameter,
                        LocalU = Math.Clamp((localPoint.X - bounds.Left) / width, -2.0, 3.0),
                        LocalV = Math.Clamp((localPoint.Y - bounds.Top) / height, -2.0, 3.0)
                    }
                };
            }

            foreach (WorkspaceItem target in _workspaceItems)
            {
                // Skipping the ignored line stops an endpoint from attaching to its own geometry.
                if (ReferenceEquals(target, ignoredLine) || !IsValidConstructionAttachmentTarget(target))
                    continue;

                // The centre anchor carries index -1 and parameter 0, because
                // ResolveConstructionLineAttachment reads neither for centre anchors.
                if (IsInteractionSnapToCentersEnabled() || IsInteractionSnapCenterAnchorEnabled())
                {
                    Point center = GetItemRotationCenter(target);
                    Consider(target, center, ConstructionAnchorCenter, -1, 0.0, 50);
                }

                // The cursor is normalised by the ellipse radii and its angle is taken as the
                // perimeter parameter. With rx 10, ry 5 and a local cursor offset of (10, 5) from
                // the centre, u = v = 1, so the angle is π/4 and the perimeter point is centre +
                // (7.07, 3.54). This is the parametric point, not the geometrically closest one.
                if (target.Kind is WorkspaceItemKind.Ellipse)
                {
                    Rect rawBounds = GetRawItemBounds(target);
                    // The cursor is mapped back into the item's unrotated, unmirrored frame
                    // because the raw bounds used below are in that frame.
                    Point localPointOnShape = InverseConstructionItemTransform(target, canvasPoint);
                    double rx = Math.Max(0.1, rawBounds.Width * 0.5);
                    double ry = Math.Max(0.1, rawBounds.Height * 0.5);
                    double u = (localPointOnShape.X - rawBounds.Left - rx) / rx;
                    double v = (localPointOnShape.Y - rawBounds.Top - ry) / ry;
                    double angle = Math.Atan2(v, u);

                    if (IsInteractionSnapToEdgesEnabled())
                    {
                        Point localPerimeter = new(rawBounds.Left + rx + (Math.Cos(angle) * rx), rawBounds.Top + ry + (Math.Sin(angle) * ry));
                        Consider(target, ApplyConstructionItemTransform(target, localPerimeter), ConstructionAnchorEllipse, -1, angle, 40);
                    }

                    // Offers four perimeter points at parameters 0, π/2, π and 3π/2 with indexes 0
                    // to 3. Storing the parameter lets them be recomputed from the target's
                    // current radii after a resize.
                    if (IsInteractionSnapToEndpointsEnabled() || IsInteractionSnapToNodesEnabled() || IsInteractionSnapToMidpointsEnabled())
                    {
                        for (int quadrant = 0; quadrant < 4; quadrant++)
                        {
                            double parameter = quadrant * Math.PI * 0.5;
                            Point localPerimeter = new(rawBounds.Left + rx + (Math.Cos(parameter) * rx), rawBounds.Top + ry + (Math.Sin(parameter) * ry));
                            Consider(target, ApplyConstructionItemTransform(target, localPerimeter), ConstructionAnchorEllipse, quadrant, parameter, 70);
                        }
                    }

                    // Ellipse targets stop here, so they only offer centre and ellipse anchors,
                    // never node or segment anchors.
                    continue;
                }

                // The first node is always offered as an endpoint. The last node is offered only
                // when the target is not a closed polyline, where it would just be one more
                // corner.
                List<Point> targetNodes = GetConstructionTargetNodes(target);
                if (IsInteractionSnapToEndpointsEnabled() && targetNodes.Count > 0)
                {
                    Consider(target, targetNodes[0], ConstructionAnchorNode, 0, 0.0, 90);
                    if (targetNodes.Count > 1 && !target.IsClosedPolyline)
                        Consider(target, targetNodes[^1], ConstructionAnchorNode, targetNodes.Count - 1, 0.0, 90);
                }

                // Endpoint nodes are offered again here at priority 85, but at the same distance
                // they lose to their priority-90 entries above.
                if (IsInteractionSnapToNodesEnabled())
                {
                    for (int i = 0; i < targetNodes.Count; i++)
                        Consider(target, targetNodes[i], ConstructionAnchorNode, i, 0.0, 85);
                }

                // At equal distance a midpoint (priority 65) beats a free edge point (priority
                // 35). The edge point stores the projection parameter t, so it stays at the same
                // fraction of the segment after the target changes.
                List<ConstructionTargetSegment> segments = GetConstructionTargetSegments(target);
                for (int i = 0; i < segments.Count; i++)
                {
                    ConstructionTargetSegment segment = segments[i];
                    if (IsInteractionSnapToMidpointsEnabled())
                    {
                        Point midpoint = new((segment.A.X + segment.B.X) * 0.5, (segment.A.Y + segment.B.Y) * 0.5);
                        Consider(target, midpoint, ConstructionAnchorSegment, segment.Index, 0.5, 65);
                    }

                    if (IsInteractionSnapToEdgesEnabled())
                    {
                        double t = GetClosestPointParameterOnSegment(canvasPoint, segment.A, segment.B);
                        Point edgePoint = LerpConstructionPoint(segment.A, segment.B, t);
                        Consider(target, edgePoint, ConstructionAnchorSegment, segment.Index, t, 35);
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Only visible items qualify. Lines are rejected, and polylines qualify only when closed,
        /// so open polylines and lines are never offered as targets by this scan.
        /// </summary>
        private bool IsValidConstructionAttachmentTarget(WorkspaceItem target)
        {
            if (!IsItemVisible(target))
                return false;

            if (target.Kind == WorkspaceItemKind.Line)
                return false;

            return target.Kind != WorkspaceItemKind.Polyline || target.IsClosedPolyline;
        }

        /// <summary>
        /// Returns the projection parameter of point onto segment ab, clamped to [0, 1]. For a =
        /// (0,0), b = (10,0): point (4,3) gives 40/100 = 0.4, and point (-5,2) gives -0.5, which is
        /// clamped to 0. A segment with squared length up to 0.0000001 returns 0, meaning point a.
        /// </summary>
        private static double GetClosestPointParameterOnSegment(Point point, Point a, Point b)
        {
            Vector ab = b - a;
            double lengthSquared = ab.X * ab.X + ab.Y * ab.Y;
            if (lengthSquared <= 0.0000001)
                return 0.0;

            Vector ap = point - a;
            return Math.Clamp((ap.X * ab.X + ap.Y * ab.Y) / lengthSquared, 0.0, 1.0);
        }

        /// <summary>
        /// A parameter of 0 gives a and 1 gives b. Values outside [0,1] extrapolate, so callers
        /// clamp first.
        /// </summary>
        private static Point LerpConstructionPoint(Point a, Point b, double t)
        {
            return new Point(a.X + ((b.X - a.X) * t), a.Y + ((b.Y - a.Y) * t));
        }

        /// <summary>
        /// Maps untransformed item coordinates to canvas coordinates. It mirrors horizontally, then
        /// vertically, both about the rotation centre, and then rotates. Rotations under 0.0001
        /// degrees are skipped.
        /// </summary>
        private Point ApplyConstructionItemTransform(WorkspaceItem item, Point point)
        {
            Point center = GetItemRotationCenter(item);
            Point transformed = point;
            if (item.IsMirroredHorizontal)
                transformed = new Point((center.X * 2.0) - transformed.X, transformed.Y);
            if (item.IsMirroredVertical)
                transformed = new Point(transformed.X, (center.Y * 2.0) - transformed.Y);
            if (Math.Abs(item.RotationDegrees) > 0.0001)
                transformed = RotatePoint(transformed, center, item.RotationDegrees);
            return transformed;
        }

        /// <summary>
        /// Undoes ApplyConstructionItemTransform in reverse order: it rotates by the negative
        /// angle, then undoes the vertical mirror, then the horizontal one. Each mirror is its own
        /// inverse, but swapping the order would give wrong points when rotation and mirroring are
        /// combined.
        /// </summary>
        private Point InverseConstructionItemTransform(WorkspaceItem item, Point point)
        {
            Point center = GetItemRotationCenter(item);
            Point transformed = point;
            if (Math.Abs(item.RotationDegrees) > 0.0001)
                transformed = RotatePoint(transformed, center, -item.RotationDegrees);
            if (item.IsMirroredVertical)
                transformed = new Point(transformed.X, (center.Y * 2.0) - transformed.Y);
            if (item.IsMirroredHorizontal)
                transformed = new Point((center.X * 2.0) - transformed.X, transformed.Y);
            return transformed;
        }

        /// <summary>
        /// Returns target nodes in canvas coordinates. A rectangle with custom geometry uses its
        /// tool path when that path has at least three points; otherwise it falls through to the
        /// bounds corners. A polyline uses its absolute points, and a line uses its two ends.
        /// Everything else uses the four raw-bounds corners in the order top-left, top-right,
        /// bottom-right, bottom-left.
        /// </summary>
        private List<Point> GetConstructionTargetNodes(WorkspaceItem item)
        {
            if (item.Kind == WorkspaceItemKind.Rectangle && RectangleHasCustomGeometry(item))
            {
                List<Point> localPath = BuildAbsoluteRectangleGeometryToolPath(item);
                if (localPath.Count >= 3)
                {
                    // A repeated closing point within 0.01 is dropped so the path yields no
                    // duplicate node and no zero-length closing segment.
                    if ((localPath[0] - localPath[^1]).Length <= 0.01)
                        localPath.RemoveAt(localPath.Count - 1);
                    return localPath.Select(point => ApplyConstructionItemTransform(item, point)).ToList();
                }
            }

            if (item.Kind == WorkspaceItemKind.Polyline)
            {
                List<Point> localPath = GetAbsolutePolylinePoints(item);
                return localPath.Select(point => ApplyConstructionItemTransform(item, point)).ToList();
            }

            if (item.Kind == WorkspaceItemKind.Line)
            {
                return new List<Point>
                {
                    ApplyConstructionItemTransform(item, new Point(item.X, item.Y)),
                    ApplyConstructionItemTransform(item, new Point(item.X + item.Width, item.Y + item.Height))
                };
            }

            Rect bounds = GetRawItemBounds(item);
            return new List<Point>
            {
                ApplyConstructionItemTransform(item, new Point(bounds.Left, bounds.Top)),
                ApplyConstructionItemTransform(item, new Point(bounds.Right, bounds.Top)),
                ApplyConstructionItemTransform(item, new Point(bounds.Right, bounds.Bottom)),
                ApplyConstructionItemTransform(item, new Point(bounds.Left, bounds.Bottom))
            };
        }

        /// <summary>
        /// Builds one segment per pair of consecutive nodes, indexed by the first node. A closing
        /// segment from the last node back to the first, indexed Count - 1, is added for any item
        /// that is not a line or an open polyline and has more than two nodes. A plain rectangle
        /// therefore gets segments 0 to 3, with segment 3 running from bottom-left back to
        /// top-left.
        /// </summary>
        private List<ConstructionTargetSegment> GetConstructionTargetSegments(WorkspaceItem item)
        {
            List<Point> nodes = GetConstructionTargetNodes(item);
            List<ConstructionTargetSegment> segments = new();
            if (nodes.Count < 2)
                return segments;

            for (int i = 0; i < nodes.Count - 1; i++)
                segments.Add(new ConstructionTargetSegment(nodes[i], nodes[i + 1], i));

            if (item.Kind != WorkspaceItemKind.Line && (item.Kind != WorkspaceItemKind.Polyline || item.IsClosedPolyline) && nodes.Count > 2)
                segments.Add(new ConstructionTargetSegment(nodes[^1], nodes[0], nodes.Count - 1));

            return segments;
        }

        private void CaptureConstructionLineEndAttachmentDraft(WorkspaceItem line, Point point)
        {
            _constructionLineEndAttachmentDraft = CloneLastConstructionAttachmentAtPoint(line, point);
        }

        /// <summary>
        /// Returns a clone of the remembered candidate's attachment only when the mode is on, the
        /// line is construction geometry, and the placed point lies within 0.025 of the candidate.
        /// A point that came from ordinary snapping, or that moved after the snap, gets null.
        /// </summary>
        private ConstructionLineAttachment? CloneLastConstructionAttachmentAtPoint(WorkspaceItem line, Point point)
        {
            if (!CanCreatePermanentConstructionLineAttachment() ||
                !line.IsConstructionGeometry ||
                _lastConstructionAttachmentCandidate == null ||
                (_lastConstructionAttachmentCandidate.Point - point).Length > 0.025)
            {
                return null;
            }

            return _lastConstructionAttachmentCandidate.Attachment.Clone();
        }

        /// <summary>
        /// Closed shapes, non-construction geometry, or an inactive mode lose both attachments.
        /// Otherwise each draft, possibly null, becomes the line's start or end attachment. The
        /// drafts are cleared in both cases so they cannot carry over to the next line drawn.
        /// </summary>
        private void CommitConstructionLineAttachmentDrafts(WorkspaceItem line, bool isClosed)
        {
            if (isClosed || !line.IsConstructionGeometry || !CanCreatePermanentConstructionLineAttachment())
            {
                line.ConstructionStartAttachment = null;
                line.ConstructionEndAttachment = null;
                ClearConstructionLineAttachmentDrafts();
                return;
            }

            line.ConstructionStartAttachment = _constructionLineStartAttachmentDraft?.Clone();
            line.ConstructionEndAttachment = _constructionLineEndAttachmentDraft?.Clone();
            ClearConstructionLineAttachmentDrafts();
            UpdateConstructionGeometryUi();
        }

        private void ClearConstructionLineAttachmentDrafts()
        {
            _lastConstructionAttachmentCandidate = null;
            _constructionLineStartAttachmentDraft = null;
            _constructionLineEndAttachmentDraft = null;
            HideConstructionCadHoverIndicator();
        }

        /// <summary>
        /// Runs after an item changes. An item that is no longer a construction line but still
        /// carries attachments loses them. Then the item's own attached endpoints are re-resolved,
        /// followed by every other line whose start or end TargetItemId equals the item's Id. The
        /// flag turns nested calls triggered by these updates into no-ops.
        /// </summary>
        private void ApplyPermanentConstructionLineAttachmentsForChangedItem(WorkspaceItem changedItem)
        {
            if (_isApplyingConstructionLineAttachments || changedItem == null)
                return;

            if ((changedItem.ConstructionStartAttachment != null || changedItem.ConstructionEndAttachment != null) && !IsConstructionLine(changedItem))
            {
                changedItem.ConstructionStartAttachment = null;
                changedItem.ConstructionEndAttachment = null;
                UpdateConstructionGeometryUi();
            }

            bool changedDependsOnConstruction = HasConstructionLineAttachment(changedItem);
            // Checking first lets the common case, where nothing is attached, return before the
            // flag and loop are used.
            bool hasDependentLines = _workspaceItems.Any(line =>
                !ReferenceEquals(line, changedItem) &&
                HasConstructionLineAttachment(line) &&
                (string.Equals(line.ConstructionStartAttachment?.TargetItemId, changedItem.Id, StringComparison.Ordinal) ||
                 string.Equals(line.ConstructionEndAttachment?.TargetItemId, changedItem.Id, StringComparison.Ordinal)));

            if (!changedDependsOnConstruction && !hasDependentLines)
                return;

            _isApplyingConstructionLineAttachments = true;
            try
            {
                if (changedDependsOnConstruction)
                    UpdateAttachedConstructionLine(changedItem);

                // The matching lines are gathered into a list before any of them is updated.
                foreach (WorkspaceItem dependentLine in _workspaceItems
                    .Where(line => !ReferenceEquals(line, changedItem) &&
                                   HasConstructionLineAttachment(line) &&
                                   (string.Equals(line.ConstructionStartAttachment?.TargetItemId, changedItem.Id, StringComparison.Ordinal) ||
                                    string.Equals(line.ConstructionEndAttachment?.TargetItemId, changedItem.Id, StringComparison.Ordinal)))
                    .ToList())
                {
                    UpdateAttachedConstructionLine(dependentLine);
                }
            }
            finally
            {
                _isApplyingConstructionLineAttachments = false;
            }
        }

        /// <summary>
        /// Re-resolves every attached line after pruning attachments whose owner is no longer a
        /// construction line or whose target Id no longer exists. It returns at once if an apply is
        /// already in progress. The construction UI is updated on every completed run, and the
        /// render and selection refresh happen only when queueVisualRefresh is set.
        /// </summary>
        private void ApplyAllPermanentConstructionLineAttachments(bool queueVisualRefresh)
        {
            if (_isApplyingConstructionLineAttachments)
                return;

            _isApplyingConstructionLineAttachments = true;
            try
            {
                // Pruned items are not pushed to their visuals here; lines whose endpoints move
                // get ApplyItemToVisual inside UpdateAttachedConstructionLine.
                PruneInvalidConstructionLineAttachments(updateVisuals: false);
                foreach (WorkspaceItem line in _workspaceItems.Where(HasConstructionLineAttachment).ToList())
                    UpdateAttachedConstructionLine(line);
            }
            finally
            {
                _isApplyingConstructionLineAttachments = false;
            }

            UpdateConstructionGeometryUi();
            if (queueVisualRefresh)
            {
                QueueSkiaWorkspaceRenderRefresh();
                RefreshSelectionVisuals();
            }
        }

        /// <summary>
        /// Returns true only when an endpoint actually moved. A non-construction or closed line
        /// loses its attachments and returns false. An attachment that cannot be resolved yields
        /// null, and that endpoint stays where it is.
        /// </summary>
        private bool UpdateAttachedConstructionLine(WorkspaceItem line)
        {
            if (!IsConstructionLine(line) || line.IsClosedPolyline)
            {
                line.ConstructionStartAttachment = null;
                line.ConstructionEndAttachment = null;
                return false;
            }

            Point? start = ResolveConstructionLineAttachment(line.ConstructionStartAttachment);
            Point? end = ResolveConstructionLineAttachment(line.ConstructionEndAttachment);
            if (!start.HasValue && !end.HasValue)
                return false;

            bool changed = UpdateConstructionLineEndpoints(line, start, end);
            if (changed)
                ApplyItemToVisual(line, queueSkiaRefresh: false);
            return changed;
        }

        /// <summary>
        /// Resolves to a canvas point using the target's current geometry. It returns null for a
        /// missing attachment, a blank target Id, or a target that no longer exists.
        /// </summary>
        private Point? ResolveConstructionLineAttachment(ConstructionLineAttachment? attachment)
        {
            if (attachment == null || string.IsNullOrWhiteSpace(attachment.TargetItemId))
                return null;

            WorkspaceItem? target = _workspaceItems.FirstOrDefault(item => string.Equals(item.Id, attachment.TargetItemId, StringComparison.Ordinal));
            if (target == null)
                return null;

            switch (attachment.AnchorKind)
            {
                case ConstructionAnchorCenter:
                    return GetItemRotationCenter(target);

                // An index that is out of range for the current node count falls through to the
                // relative U/V fallback below.
                case ConstructionAnchorNode:
                    {
                        List<Point> nodes = GetConstructionTargetNodes(target);
                        if (attachment.AnchorIndex >= 0 && attachment.AnchorIndex < nodes.Count)
                            return nodes[attachment.AnchorIndex];
                        break;
                    }

                case ConstructionAnchorSegment:
                    {
                        List<ConstructionTargetSegment> segments = GetConstructionTargetSegments(target);
                        // Found by stored Index rather than list position. The parameter is
                        // clamped so a stored value outside [0,1] still lands on the segment.
                        int index = segments.FindIndex(segment => segment.Index == attachment.AnchorIndex);
                        if (index >= 0)
                        {
                            ConstructionTargetSegment segment = segments[index];
                            return LerpConstructionPoint(segment.A, segment.B, Math.Clamp(attachment.AnchorParameter, 0.0, 1.0));
                        }
                        break;
                    }

                // Uses the target's current radii, so a quadrant or perimeter anchor follows the
                // ellipse when it is resized.
                case ConstructionAnchorEllipse:
                    {
                        Rect bounds = GetRawItemBounds(target);
                        double rx = Math.Max(0.1, bounds.Width * 0.5);
                        double ry = Math.Max(0.1, bounds.Height * 0.5);
                        Point localPoint = new(bounds.Left + rx + (Math.Cos(attachment.AnchorParameter) * rx), bounds.Top + ry + (Math.Sin(attachment.AnchorParameter) * ry));
                        return ApplyConstructionItemTransform(target, localPoint);
                    }
            }

            // Fallback for failed node or segment lookups and unknown anchor kinds. U and V scale
            // onto the current raw bounds: U 0.75 and V 0.5 on bounds (0, 0, 40, 20) give local
            // (30, 10), which is then transformed to canvas.
            Rect rawBounds = GetRawItemBounds(target);
            Point local = new(rawBounds.Left + (rawBounds.Width * attachment.LocalU), rawBounds.Top + (rawBounds.Height * attachment.LocalV));
            return ApplyConstructionItemTransform(target, local);
        }

        /// <summary>
        /// A line or an open polyline counts as a construction line unless it is a special
        /// construction reference.
        /// </summary>
        private static bool IsConstructionLine(WorkspaceItem item)
        {
            return !IsSpecialConstructionReference(item) && (item.Kind == WorkspaceItemKind.Line || (item.Kind == WorkspaceItemKind.Polyline && !item.IsClosedPolyline));
        }

        private static bool HasConstructionLineAttachment(WorkspaceItem item)
        {
            return IsConstructionLine(item) && (item.ConstructionStartAttachment != null || item.ConstructionEndAttachment != null);
        }

        /// <summary>
        /// Moves the first and last points in canvas coordinates. Moves of 0.00001 or less are
        /// ignored and return false, so reapplying an already satisfied attachment changes nothing.
        /// For Bezier paths, every segment is first transformed to canvas space, and the control
        /// point next to a moved end is shifted by the same offset, which keeps the tangent
        /// direction at that end.
        /// </summary>
        private bool UpdateConstructionLineEndpoints(WorkspaceItem line, Point? newStart, Point? newEnd)
        {
            if (line.BezierSegments.Count > 0)
            {
                List<BezierPathSegment> bezierSegments = GetAbsoluteBezierSegments(line)
                    .Select(segment => new BezierPathSegment
                    {
                        Start = ApplyConstructionItemTransform(line, segment.Start),
                        Control1 = ApplyConstructionItemTransform(line, segment.Control1),
                        Control2 = ApplyConstructionItemTransform(line, segment.Control2),
                        End = ApplyConstructionItemTransform(line, segment.End)
                    })
                    .ToList();
                if (bezierSegments.Count == 0)
                    return false;

                bool bezierChanged = false;
                if (newStart.HasValue && (bezierSegments[0].Start - newStart.Value).Length > 0.00001)
                {
                    // For example, moving the start from (0,0) to (2,1) shifts a first control
                    // point at (5,0) to (7,1).
                    Vector offset = newStart.Value - bezierSegments[0].Start;
                    bezierSegments[0].Start = newStart.Value;
                    bezierSegments[0].Control1 += offset;
                    bezierChanged = true;
                }

                int last = bezierSegments.Count - 1;
                if (newEnd.HasValue && (bezierSegments[last].End - newEnd.Value).Length > 0.00001)
                {
                    Vector offset = newEnd.Value - bezierSegments[last].End;
                    bezierSegments[last].End = newEnd.Value;
                    bezierSegments[last].Control2 += offset;
                    bezierChanged = true;
                }

                if (!bezierChanged)
                    return false;

                // The points are now absolute canvas positions, so rotation and mirroring are
                // reset. Keeping them would apply the transform a second time.
                line.RotationDegrees = 0.0;
                line.IsMirroredHorizontal = false;
                line.IsMirroredVertical = false;
                ApplyBezierSegmentsToPolylineItem(line, bezierSegments, false, 18);
                return true;
            }

            // Collects the current ends or polyline points in canvas coordinates, matching the
            // space in which resolved anchors are given.
            List<Point> points = line.Kind == WorkspaceItemKind.Line
                ? new List<Point>
                {
                    ApplyConstructionItemTransform(line, new Point(line.X, line.Y)),
                    ApplyConstructionItemTransform(line, new Point(line.X + line.Width, line.Y + line.Height))
                }
                : GetAbsolutePolylinePoints(line).Select(point => ApplyConstructionItemTransform(line, point)).ToList();
            if (points.Count < 2)
                return false;

            bool changed = false;
            if (newStart.HasValue && (points[0] - newStart.Value).Length > 0.00001)
            {
                points[0] = newStart.Value;
                changed = true;
            }
            if (newEnd.HasValue && (points[^1] - newEnd.Value).Length > 0.00001)
            {
                points[^1] = newEnd.Value;
                changed = true;
            }
            if (!changed)
                return false;

            // Transform flags are reset for the same reason as the Bezier branch. A Line is stored
            // as an origin plus a Width/Height vector, which may be negative: moving from (10,10)
            // to (4,12) gives Width -6 and Height 2.
            line.RotationDegrees = 0.0;
            line.IsMirroredHorizontal = false;
            line.IsMirroredVertical = false;
            if (line.Kind == WorkspaceItemKind.Line)
            {
                line.X = points[0].X;
                line.Y = points[0].Y;
                line.Width = points[1].X - points[0].X;
                line.Height = points[1].Y - points[0].Y;
            }
            else
            {
                SetPolylineFromAbsolutePoints(line, points, isClosed: false);
            }
            return true;
        }

        /// <summary>
        /// Needs exactly one unlocked construction line. It searches for an anchor near the line's
        /// current start or end node with the same search used while drawing, excluding the line
        /// itself, so that node must already lie within snap tolerance of the wanted anchor. Undo
        /// state is saved only once a candidate is found, just before the line is modified.
        /// </summary>
        private void AttachSelectedLineEndpoint(bool attachStart)
        {
            IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
            if (selected.Count != 1 || !IsConstructionLine(selected[0]) || IsItemLocked(selected[0]))
            {
                UpdateStatus("Collegamento coincidente: seleziona una sola linea o polilinea aperta non bloccata.");
                return;
            }

            WorkspaceItem line = selected[0];
            List<Point> nodes = GetConstructionTargetNodes(line);
            if (nodes.Count < 2)
                return;

            Point endpoint = attachStart ? nodes[0] : nodes[^1];
            ConstructionAttachmentCandidate? candidate = FindConstructionAttachmentCandidate(endpoint, line);
            if (candidate == null)
            {
                UpdateStatus("Nessun riferimento Snap valido vicino all'estremità. Avvicina l'estremità al punto desiderato e riprova.");
                return;
            }

            SaveStateForUndo("AttachSelectedLineEndpoint");
            if (attachStart)
                line.ConstructionStartAttachment = candidate.Attachment.Clone();
            else
                line.ConstructionEndAttachment = candidate.Attachment.Clone();

            // Pulls the endpoint exactly onto the resolved anchor, which may sit slightly away
            // from the node used for the search.
            UpdateAttachedConstructionLine(line);
            UpdateConstructionGeometryUi();
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            MarkProjectChangedForRecovery();
            UpdateStatus(attachStart ? "Estremità iniziale collegata in modo permanente al riferimento Snap più vicino." : "Estremità finale collegata in modo permanente al riferimento Snap più vicino.");
        }

        /// <summary>
        /// Does nothing, and records no undo step, unless at least one requested end actually has
        /// an attachment. Detached endpoints keep their current positions.
        /// </summary>
        private void DetachSelectedConstructionLineEndpoint(bool detachStart, bool detachEnd)
        {
            IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
            if (selected.Count != 1 || !IsConstructionLine(selected[0]))
                return;

            WorkspaceItem line = selected[0];
            if (!((detachStart && line.ConstructionStartAttachment != null) || (detachEnd && line.ConstructionEndAttachment != null)))
                return;

            SaveStateForUndo("DetachSelectedConstructionLineEndpoint");
            if (detachStart)
                line.ConstructionStartAttachment = null;
            if (detachEnd)
                line.ConstructionEndAttachment = null;

            UpdateConstructionGeometryUi();
            RefreshSelectionVisuals();
            MarkProjectChangedForRecovery();
            UpdateStatus(detachStart && detachEnd ? "Collegamenti permanenti della linea rimossi." : detachStart ? "Estremità iniziale scollegata." : "Estremità finale scollegata.");
        }

        /// <summary>
        /// The submenu header shows how many of the two ends are attached. Attach entries are
        /// disabled for an end that is already attached or for a locked line, and detach entries
        /// are enabled only when there is something to remove.
        /// </summary>
        private void AddConstructionLineAttachmentMenu(MenuItem constructionMenu, IReadOnlyList<WorkspaceItem> selected)
        {
            if (selected.Count != 1 || !IsConstructionLine(selected[0]))
                return;

            WorkspaceItem line = selected[0];
            bool hasStart = line.ConstructionStartAttachment != null;
            bool hasEnd = line.ConstructionEndAttachment != null;
            int count = (hasStart ? 1 : 0) + (hasEnd ? 1 : 0);

            AddSeparator(constructionMenu);
            MenuItem attachmentsMenu = CreateSubMenu($"Collegamenti coincidenti: {count}/2");
            AddMenuItem(attachmentsMenu, "Collega estremità iniziale al riferimento Snap più vicino", (_, _) => AttachSelectedLineEndpoint(true), !hasStart && !IsItemLocked(line));
            AddMenuItem(attachmentsMenu, "Collega estremità finale al riferimento Snap più vicino", (_, _) => AttachSelectedLineEndpoint(false), !hasEnd && !IsItemLocked(line));
            AddSeparator(attachmentsMenu);
            AddMenuItem(attachmentsMenu, "Scollega estremità iniziale", (_, _) => DetachSelectedConstructionLineEndpoint(true, false), hasStart);
            AddMenuItem(attachmentsMenu, "Scollega estremità finale", (_, _) => DetachSelectedConstructionLineEndpoint(false, true), hasEnd);
            AddMenuItem(attachmentsMenu, "Scollega entrambe", (_, _) => DetachSelectedConstructionLineEndpoint(true, true), hasStart || hasEnd);
            constructionMenu.Items.Add(attachmentsMenu);
        }

        /// <summary>
        /// Clears any start or end attachment that points at the given Id, leaving endpoints where
        /// they are. A blank Id does nothing.
        /// </summary>
        private void RemoveConstructionLineAttachmentsForTarget(string targetItemId)
        {
            if (string.IsNullOrWhiteSpace(targetItemId))
                return;

            foreach (WorkspaceItem line in _workspaceItems.Where(HasConstructionLineAttachment).ToList())
            {
                if (string.Equals(line.ConstructionStartAttachment?.TargetItemId, targetItemId, StringComparison.Ordinal))
                    line.ConstructionStartAttachment = null;
                if (string.Equals(line.ConstructionEndAttachment?.TargetItemId, targetItemId, StringComparison.Ordinal))
                    line.ConstructionEndAttachment = null;
            }
        }

        /// <summary>
        /// Builds the set of existing Ids once, using ordinal comparison. Blank Ids are left out of
        /// the set, so an attachment with a blank target is pruned too. Each item that is not a
        /// construction line loses both attachments, and any end whose target is missing is
        /// cleared.
        /// </summary>
        private void PruneInvalidConstructionLineAttachments(bool updateVisuals)
        {
            HashSet<string> ids = _workspaceItems.Select(item => item.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.Ordinal);
            foreach (WorkspaceItem item in _workspaceItems)
            {
                bool changed = false;
                if (!IsConstructionLine(item) && (item.ConstructionStartAttachment != null || item.ConstructionEndAttachment != null))
                {
                    item.ConstructionStartAttachment = null;
                    item.ConstructionEndAttachment = null;
                    changed = true;
                }
                if (item.ConstructionStartAttachment != null && !ids.Contains(item.ConstructionStartAttachment.TargetItemId))
                {
                    item.ConstructionStartAttachment = null;
                    changed = true;
                }
                if (item.ConstructionEndAttachment != null && !ids.Contains(item.ConstructionEndAttachment.TargetItemId))
                {
                    item.ConstructionEndAttachment = null;
                    changed = true;
                }
                if (changed && updateVisuals)
                    ApplyItemToVisual(item, queueSkiaRefresh: false);
            }
        }
    }
}
