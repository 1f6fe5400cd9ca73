/*
 * Finds features on workspace items whose measured size falls in a caller-given min–max range and
 * lets them be highlighted and resized. Each feature becomes a ThicknessAdapterCandidate holding
 * the item, the measured size, the axis to resize and, for polyline steps, the indices of the
 * step's two inner vertices. There are three kinds: narrow rectangles or closed polylines,
 * rectangle side joints, and four-vertex steps on closed polylines, which must pass several
 * geometric filters. Highlights are dashed gold WPF shapes added to WorkspaceCanvas and tracked in
 * _materialThicknessAdapterHighlights so the next call can remove them.
 * CalculateAdaptedThicknessSize computes a new size, and ApplyThicknessAdapterSize writes it back
 * into the item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Treats the shorter side of a rectangle, or of a closed straight-edged polyline's bounds, as
    /// the measured size and resizes along that axis. Returns false with a default candidate when
    /// the shape is degenerate, out of range or not elongated enough.
    /// </summary>
    private bool TryCreateSlotGeometryAdapterCandidate(
        WorkspaceItem item,
        double minSize,
        double maxSize,
        out ThicknessAdapterCandidate candidate)
    {
        candidate = default;

        if (item.Kind == WorkspaceItemKind.Rectangle)
        {
            var width = Math.Abs(item.Width);
            var height = Math.Abs(item.Height);
            if (width <= 0.01 || height <= 0.01)
                return false;

            // The narrow axis is resized, and a square picks width. For a 3 × 20 rectangle,
            // resizeWidth is true, size is 3 and longer is 20.
            var resizeWidth = width <= height;
            var size = Math.Min(width, height);
            var longer = Math.Max(width, height);
            // Plain items must be elongated: longer must be at least 1.2 × size, so 3 × 20 passes
            // (20 ≥ 3.6) and 3 × 3 fails. Slot items and selected items skip this test.
            if (!item.IsSlotItem && longer < size * 1.2 && !IsItemSelected(item))
                return false;
            if (size < minSize || size > maxSize)
                return false;

            candidate = new ThicknessAdapterCandidate(
                item,
                size,
                resizeWidth,
                item.IsSlotItem ? "asola Vectorforge" : "rettangolo compatibile",
                ThicknessAdapterCandidateKind.SlotGeometry,
                null,
                -1,
                -1);
            return true;
        }

        if (item.Kind == WorkspaceItemKind.Polyline &&
            item.IsClosedPolyline &&
            item.PolylinePoints.Count >= 4 &&
            item.BezierSegments.Count == 0)
        {
            // Uses the raw PolylinePoints, with no absolute conversion, since only the width and
            // height of the bounds are compared here.
            var localBounds = GetLocalPolylineBounds(item);
            if (localBounds.IsEmpty || localBounds.Width <= 0.01 || localBounds.Height <= 0.01)
                return false;

            var resizeWidth = localBounds.Width <= localBounds.Height;
            var size = Math.Min(localBounds.Width, localBounds.Height);
            var longer = Math.Max(localBounds.Width, localBounds.Height);
            if (!item.IsSlotItem && longer < size * 1.2 && !IsItemSelected(item))
                return false;
            if (size < minSize || size > maxSize)
                return false;

            candidate = new ThicknessAdapterCandidate(
                item,
                size,
                resizeWidth,
                item.IsSlotItem ? "asola Vectorforge" : "polilinea chiusa compatibile",
                ThicknessAdapterCandidateKind.SlotGeometry,
                null,
                -1,
                -1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Yields one JointDepth candidate per joint of a rectangle whose absolute Depth lies in
    /// [minSize, maxSize]. The candidate records the joint's side and uses -1 for both polyline
    /// indices.
    /// </summary>
    private IEnumerable<ThicknessAdapterCandidate> CreateJointDepthAdapterCandidates(
        WorkspaceItem item,
        double minSize,
        double maxSize)
    {
        if (item.Kind != WorkspaceItemKind.Rectangle)
            yield break;

        foreach (var pair in item.GetAllJoints())
        {
            var joint = pair.Value;
            var depth = Math.Abs(joint.Depth);
            if (depth < minSize || depth > maxSize)
                continue;

            // A joint on the left or right side extends along X, so its depth is applied to the
            // width. Top and bottom joints resize the height.
            var resizeWidth = pair.Key is RectangleSide.Right or RectangleSide.Left;
            var kind = joint.Mode == JointMode.Male ? "maschio" : "femmina";
            yield return new ThicknessAdapterCandidate(
                item,
                depth,
                resizeWidth,
                $"incastro {kind} {SideLabel(pair.Key)}",
                ThicknessAdapterCandidateKind.JointDepth,
                pair.Key,
                -1,
                -1);
        }
    }

    /// <summary>
    /// Scans every window of four consecutive vertices a, b, c, d, with wraparound, on a closed
    /// straight-edged polyline. It looks for a rectangular step: a "top" edge a→b, a "shoulder" b→c
    /// and a "bottom" c→d that runs back opposite to the top. A window yields a candidate only if
    /// it passes every filter below, and the candidate stores b and c as its offset vertices.
    /// </summary>
    private IEnumerable<ThicknessAdapterCandidate> CreatePolylineJointDepthAdapterCandidates(
        WorkspaceItem item,
        double minSize,
        double maxSize)
    {
        if (item.Kind != WorkspaceItemKind.Polyline ||
            !item.IsClosedPolyline ||
            item.PolylinePoints.Count < 4 ||
            item.BezierSegments.Count > 0)
        {
            yield break;
        }

        var points = GetAbsolutePolylinePoints(item);
        var count = points.Count;
        if (count < 4)
            yield break;

        // The modulo lets a window wrap past the end. With 6 points, i = 4 gives a = 4, b = 5, c =
        // 0, d = 1.
        for (var i = 0; i < count; i++)
        {
            var a = i;
            var b = (i + 1) % count;
            var c = (i + 2) % count;
            var d = (i + 3) % count;

            var p0 = points[a];
            var p1 = points[b];
            var p2 = points[c];
            var p3 = points[d];

            var top = p1 - p0;
            var bottom = p3 - p2;
            var shoulder = p2 - p1;
            var topLength = top.Length;
            var bottomLength = bottom.Length;
            var shoulderLength = shoulder.Length;

            // Both side edges must measure within range. The shoulder must be at least 0.35 long.
            // The step must sit on an otherwise straight edge of the outline.
            if (topLength < minSize || topLength > maxSize ||
                bottomLength < minSize || bottomLength > maxSize ||
                shoulderLength < 0.35 ||
                !IsThicknessAdapterPolylineJointOnContinuousEdge(points, a, b, c, d))
            {
                continue;
            }

            // The top and bottom may differ by at most max(0.15, 0.35 × range width). For a range
            // of 2.8–3.2, 0.35 × 0.4 = 0.14, so the limit is 0.15.
            if (Math.Abs(topLength - bottomLength) > Math.Max(0.15, Math.Abs(maxSize - minSize) * 0.35))
                continue;

            var topUnit = top;
            var bottomUnit = bottom;
            var shoulderUnit = shoulder;
            topUnit.Normalize();
            bottomUnit.Normalize();
            shoulderUnit.Normalize();

            // Dot products of unit vectors give cosines. The top and bottom must point opposite
            // within about 23° (cos ≤ -0.92). The shoulder must be within about 7° of
            // perpendicular to each (|cos| ≤ 0.12).
            var parallel = Vector.Multiply(topUnit, bottomUnit);
            var leftPerpendicular = Math.Abs(Vector.Multiply(topUnit, shoulderUnit));
            var rightPerpendicular = Math.Abs(Vector.Multiply(bottomUnit, shoulderUnit));
            if (parallel > -0.92 || leftPerpendicular > 0.12 || rightPerpendicular > 0.12)
                continue;

            // Drops steps that are tiny both in absolute size and relative to the whole outline.
            // The arguments fill the helper's depth and topLength parameters in that order.
            if (IsLikelyDecorativeTinyPolylineJoint(points, a, b, c, d, topLength, shoulderLength))
                continue;

            // Drops the window when its shoulder corners b and c line up with a long chord between
            // other nearby vertices.
            if (IsThicknessAdapterPolylineJointInnerPointOnLongProfileChord(points, a, b, c, d, topLength))
                continue;

            // Drops the window when a and d lie on a longer look-ahead line and b or c also lies
            // along it.
            if (IsThicknessAdapterPolylineJointOnLookAheadProfileLine(points, a, b, c, d, topLength))
                continue;

            // The axis follows the top edge's dominant direction. A top of (3, 0) gives
            // resizeWidth true, and the size is the mean of the top and bottom lengths.
            var resizeWidth = Math.Abs(top.X) >= Math.Abs(top.Y);
            var size = (topLength + bottomLength) * 0.5;
            yield return new ThicknessAdapterCandidate(
                item,
                size,
                resizeWidth,
                "incastro su polilinea",
                ThicknessAdapterCandidateKind.PolylineJointDepth,
                null,
                b,
                c);
        }
    }

    /// <summary>
    /// Checks that the step a→b→c→d interrupts a straight edge. The incoming edge before→a and the
    /// outgoing edge d→after must both run along the shoulder direction and along the line a→d. The
    /// vertices before and after must lie near that line, and both neighbouring edges must be long
    /// enough. For example, before (0,-10), a (0,0), b (3,0), c (3,5), d (0,5), after (0,15)
    /// passes.
    /// </summary>
    private static bool IsThicknessAdapterPolylineJointOnContinuousEdge(
        IReadOnlyList<Point> points,
        int aIndex,
        int bIndex,
        int cIndex,
        int dIndex)
    {
        var total = points.Count;
        // At least six vertices are needed, so that before and after are distinct from the four
        // step vertices.
        if (total < 6)
            return false;

        var beforeIndex = (aIndex - 1 + total) % total;
        var afterIndex = (dIndex + 1) % total;
        var before = points[beforeIndex];
        var start = points[aIndex];
        var end = points[bIndex];
        var next = points[cIndex];
        var last = points[dIndex];
        var after = points[afterIndex];

        var incoming = start - before;
        var top = end - start;
        var shoulder = next - end;
        var bottom = last - next;
        var outgoing = after - last;

        if (incoming.Length <= 0.001 || top.Length <= 0.001 || shoulder.Length <= 0.001 ||
            bottom.Length <= 0.001 || outgoing.Length <= 0.001)
        {
            return false;
        }

        var topUnit = top;
        var bottomUnit = bottom;
        var shoulderUnit = shoulder;
        topUnit.Normalize();
        bottomUnit.Normalize();
        shoulderUnit.Normalize();

        var parallel = Vector.Multiply(topUnit, bottomUnit);
        var leftPerpendicular = Math.Abs(Vector.Multiply(topUnit, shoulderUnit));
        var rightPerpendicular = Math.Abs(Vector.Multiply(bottomUnit, shoulderUnit));
        // The angle limits are slightly looser than the caller's (0.16 instead of 0.12), so this
        // check never rejects a window for perpendicularity that the caller already accepted.
        if (parallel > -0.92 || leftPerpendicular > 0.16 || rightPerpendicular > 0.16)
            return false;

        var incomingUnit = incoming;
        var outgoingUnit = outgoing;
        incomingUnit.Normalize();
        outgoingUnit.Normalize();

        // Both neighbouring edges must be within about 28° of the shoulder direction (|cos| ≥
        // 0.88). Either sense of direction is accepted.
        var incomingAlongShoulder = Math.Abs(Vector.Multiply(incomingUnit, shoulderUnit));
        var outgoingAlongShoulder = Math.Abs(Vector.Multiply(outgoingUnit, shoulderUnit));
        if (incomingAlongShoulder < 0.88 || outgoingAlongShoulder < 0.88)
            return false;

        var profileLine = last - start;
        if (profileLine.Length <= 0.001)
            return false;

        var profileLength = profileLine.Length;
        var profileUnit = profileLine;
        profileUnit.Normalize();
        // The line a→d must run nearly along the shoulder (|cos| ≥ 0.9). This holds for a
        // rectangular step whose top and bottom are equal length.
        if (Math.Abs(Vector.Multiply(profileUnit, shoulderUnit)) < 0.9)
            return false;

        var incomingAlongProfile = Math.Abs(Vector.Multiply(incomingUnit, profileUnit));
        var outgoingAlongProfile = Math.Abs(Vector.Multiply(outgoingUnit, profileUnit));
        if (incomingAlongProfile < 0.9 || outgoingAlongProfile < 0.9)
            return false;

        // The tolerance scales with the shorter side edge and is never below 0.18. Side edges of 3
        // and 3.2 give max(0.18, 0.36) = 0.36.
        var collinearTolerance = Math.Max(0.18, Math.Min(top.Length, bottom.Length) * 0.12);
        if (DistancePointToLine(before, start, profileUnit) > collinearTolerance ||
            DistancePointToLine(after, start, profileUnit) > collinearTolerance)
        {
            return false;
        }

        var projectedMinimum = Math.Abs(Vector.Multiply(start - before, profileUnit));
        var projectedMaximum = Math.Abs(Vector.Multiply(after - last, profileUnit));
        // Each neighbouring edge, measured along the profile line, must be at least min(0.65, 0.2
        // × |a→d|). In the example above, |a→d| is 5, so both edges must be at least 0.65 long;
        // they are 10.
        return Math.Min(projectedMinimum, projectedMaximum) >= Math.Min(0.65, profileLength * 0.2);
    }

    /// <summary>
    /// Returns the perpendicular distance from point to the infinite line through linePoint, and
    /// needs a unit direction. For point (2,3), linePoint (0,0) and direction (1,0): along = 2, the
    /// projection is (2,0) and the result is 3.
    /// </summary>
    private static double DistancePointToLine(Point point, Point linePoint, Vector unitLineDirection)
    {
        var along = Vector.Multiply(point - linePoint, unitLineDirection);
        var projection = linePoint + unitLineDirection * along;
        return (point - projection).Length;
    }

    /// <summary>
    /// Reports whether the step's corners b and c lie on a chord of length at least max(3, 3.2 ×
    /// depth) between two other vertices. Chord ends are searched up to maximumLookAhead vertices
    /// away. Any chord that contains the step's own vertices is skipped. Outlines with fewer than 8
    /// vertices always return false.
    /// </summary>
    private static bool IsThicknessAdapterPolylineJointInnerPointOnLongProfileChord(
        IReadOnlyList<Point> points,
        int aIndex,
        int bIndex,
        int cIndex,
        int dIndex,
        double depth)
    {
        var total = points.Count;
        if (total < 8)
            return false;

        bool IsCandidateIndex(int index) => index == aIndex || index == bIndex || index == cIndex || index == dIndex;

        var shoulderA = points[bIndex];
        var shoulderB = points[cIndex];
        var tolerance = Math.Max(0.12, Math.Abs(depth) * 0.1);
        // For a depth of 3: tolerance = max(0.12, 0.3) = 0.3 and minimumChordLength = max(3, 9.6)
        // = 9.6. For 8 vertices, maximumLookAhead = min(12, max(4, 4)) = 4.
        var minimumChordLength = Math.Max(3.0, Math.Abs(depth) * 3.2);
        var maximumLookAhead = Math.Min(12, Math.Max(4, total / 2));

        // First pass: chords from a vertex before a to a vertex after d, so they span the whole
        // step.
        for (var beforeOffset = 1; beforeOffset <= maximumLookAhead; beforeOffset++)
        {
            var chordStartIndex = (aIndex - beforeOffset + total) % total;
            if (IsCandidateIndex(chordStartIndex))
                continue;

            var chordStart = points[chordStartIndex];
            for (var afterOffset = 1; afterOffset <= maximumLookAhead; afterOffset++)
            {
                var chordEndIndex = (dIndex + afterOffset) % total;
                if (IsCandidateIndex(chordEndIndex) || chordEndIndex == chordStartIndex)
                    continue;

                if (IsThicknessAdapterInnerPointOnChord(shoulderA, shoulderB, chordStart, points[chordEndIndex], tolerance, minimumChordLength))
                    return true;
            }
        }

        // Second pass: both ends lie within ±maximumLookAhead of a, with the end offset larger
        // than the start offset. This covers chords that lie entirely on one side of the step.
        for (var beforeOffset = -maximumLookAhead; beforeOffset <= maximumLookAhead; beforeOffset++)
        {
            if (beforeOffset == 0)
                continue;

            var chordStartIndex = (aIndex + beforeOffset + total) % total;
            if (IsCandidateIndex(chordStartIndex))
                continue;

            for (var afterOffset = beforeOffset + 1; afterOffset <= maximumLookAhead; afterOffset++)
            {
                if (afterOffset == 0)
                    continue;

                var chordEndIndex = (aIndex + afterOffset + total) % total;
                if (IsCandidateIndex(chordEndIndex) || chordEndIndex == chordStartIndex)
                    continue;

                if (IsThicknessAdapterInnerPointOnChord(shoulderA, shoulderB, points[chordStartIndex], points[chordEndIndex], tolerance, minimumChordLength))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tests the two corners against the chord. A corner is on it when it lies within tolerance of
    /// the chord's line and its projection falls between the chord's ends, give or take tolerance.
    /// Chords shorter than minimumChordLength never match.
    /// </summary>
    private static bool IsThicknessAdapterInnerPointOnChord(
        Point shoulderA,
        Point shoulderB,
        Point chordStart,
        Point chordEnd,
        double tolerance,
        double minimumChordLength)
    {
        var chord = chordEnd - chordStart;
        var chordLength = chord.Length;
        if (chordLength < minimumChordLength)
            return false;

        var unitChord = chord;
        unitChord.Normalize();

        var shoulderAOnChord = DistancePointToLine(shoulderA, chordStart, unitChord) <= tolerance &&
                               IsProjectionBetweenSegmentEnds(shoulderA, chordStart, unitChord, chordLength, tolerance);
        var shoulderBOnChord = DistancePointToLine(shoulderB, chordStart, unitChord) <= tolerance &&
                               IsProjectionBetweenSegmentEnds(shoulderB, chordStart, unitChord, chordLength, tolerance);

        // Neither corner on the chord: no match. Both on it: match. Only one on it: the other may
        // stray at most max(3 × tolerance, 0.35).
        if (!shoulderAOnChord && !shoulderBOnChord)
            return false;
        if (shoulderAOnChord && shoulderBOnChord)
            return true;

        var deviation = shoulderAOnChord
            ? DistancePointToLine(shoulderB, chordStart, unitChord)
            : DistancePointToLine(shoulderA, chordStart, unitChord);
        return deviation <= Math.Max(tolerance * 3.0, 0.35);
    }

    /// <summary>
    /// Looks for a chord from a vertex before a to a vertex after d on which a and d lie within
    /// tolerance. On such a chord, b or c must also lie within the segment. The result then depends
    /// on how far the other vertex strays from the line. Outlines with fewer than 7 vertices always
    /// return false.
    /// </summary>
    private static bool IsThicknessAdapterPolylineJointOnLookAheadProfileLine(
        IReadOnlyList<Point> points,
        int aIndex,
        int bIndex,
        int cIndex,
        int dIndex,
        double depth)
    {
        var total = points.Count;
        if (total < 7)
            return false;

        var topA = points[aIndex];
        var topB = points[bIndex];
        var shoulderA = points[cIndex];
        var shoulderB = points[dIndex];
        var tolerance = Math.Max(0.16, Math.Abs(depth) * 0.16);
        // For a depth of 3: tolerance = max(0.16, 0.48) = 0.48 and minimum chord = max(2, 9) = 9.
        // With 9 vertices, maximumLookAhead = min(7, max(2, 3)) = 3.
        var maximumLookAhead = Math.Min(7, Math.Max(2, total / 3));

        for (var beforeOffset = 1; beforeOffset <= maximumLookAhead; beforeOffset++)
        {
            var chordStartIndex = (aIndex - beforeOffset + total) % total;
            if (chordStartIndex == bIndex || chordStartIndex == cIndex || chordStartIndex == dIndex)
                continue;

            var chordStart = points[chordStartIndex];
            for (var afterOffset = 1; afterOffset <= maximumLookAhead; afterOffset++)
            {
                var chordEndIndex = (dIndex + afterOffset) % total;
                if (chordEndIndex == aIndex || chordEndIndex == bIndex || chordEndIndex == cIndex)
                    continue;

                var chord = points[chordEndIndex] - chordStart;
                var chordLength = chord.Length;
                if (chordLength < Math.Max(2.0, depth * 3.0))
                    continue;

                var unitChord = chord;
                unitChord.Normalize();

                var topADeviation = DistancePointToLine(topA, chordStart, unitChord);
                var shoulderBDeviation = DistancePointToLine(shoulderB, chordStart, unitChord);
                // Chords that miss a or d are skipped, and the search continues with the next end
                // vertex.
                if (topADeviation > tolerance || shoulderBDeviation > tolerance)
                    continue;

                var topMoveDeviation = DistancePointToLine(topB, chordStart, unitChord);
                var shoulderMoveDeviation = DistancePointToLine(shoulderA, chordStart, unitChord);
                var topBOnChord = topMoveDeviation <= tolerance && IsProjectionBetweenSegmentEnds(topB, chordStart, unitChord, chordLength, tolerance);
                var shoulderAOnChord = shoulderMoveDeviation <= tolerance && IsProjectionBetweenSegmentEnds(shoulderA, chordStart, unitChord, chordLength, tolerance);
                if (!topBOnChord && !shoulderAOnChord)
                    continue;

                var opposite = topBOnChord ? shoulderMoveDeviation : topMoveDeviation;
                // The first chord that holds a, d and one of b or c decides the result, and no
                // later chord is tried. With a depth of 3, the other vertex may deviate up to
                // max(4.05, 1.92) = 4.05.
                return opposite <= Math.Max(depth * 1.35, tolerance * 4.0);
            }
        }

        return false;
    }

    /// <summary>
    /// Compares the scalar projection of point onto the unit direction with the segment's extent,
    /// widened by tolerance at both ends. For length 10 and tolerance 0.3, projections from -0.3 to
    /// 10.3 pass.
    /// </summary>
    private static bool IsProjectionBetweenSegmentEnds(Point point, Point segmentStart, Vector unitLineDirection, double segmentLength, double tolerance)
    {
        var projection = Vector.Multiply(point - segmentStart, unitLineDirection);
        return projection >= -tolerance && projection <= segmentLength + tolerance;
    }

    /// <summary>
    /// Both conditions must hold for the result to be true: topLength &lt; max(0.8, 0.45 × depth),
    /// and both values below 1.2% of the larger bounds dimension. With itemScale 100, depth 0.5 and
    /// topLength 0.7: 0.7 &lt; 0.8, and both values are below 1.2, so the result is true.
    /// </summary>
    private static bool IsLikelyDecorativeTinyPolylineJoint(
        IReadOnlyList<Point> points,
        int aIndex,
        int bIndex,
        int cIndex,
        int dIndex,
        double depth,
        double topLength)
    {
        if (points.Count < 6)
            return false;

        var bounds = GetBoundsFromPoints(points);
        var itemScale = Math.Max(bounds.Width, bounds.Height);
        if (itemScale <= 0.001)
            return false;

        var shortAbsolute = topLength < Math.Max(0.8, depth * 0.45);
        var shortRelative = topLength < itemScale * 0.012 && depth < itemScale * 0.012;
        return shortAbsolute && shortRelative;
    }

    /// <summary>
    /// Replaces any previous highlights with one per candidate and selects every distinct item that
    /// owns a candidate. An empty list only clears the highlights and requests a redraw; the
    /// selection and status are left unchanged.
    /// </summary>
    private void SelectAndHighlightThicknessAdapterCandidates(IReadOnlyList<ThicknessAdapterCandidate> candidates)
    {
        ClearMaterialThicknessAdapterHighlights();
        if (candidates.Count == 0)
        {
            QueueSkiaWorkspaceRenderRefresh();
            return;
        }

        // Several candidates can belong to one item, such as a rectangle with several joints, so
        // each item is selected once.
        var items = candidates.Select(c => c.Item).Distinct().ToList();
        SetSelection(items, items.LastOrDefault());
        foreach (var candidate in candidates)
            AddMaterialThicknessAdapterHighlight(candidate);

        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(Loc.F("Status.078", $"Analisi spessore: evidenziati {candidates.Count.ToString(CultureInfo.InvariantCulture)} incastri/asole compatibili."));
    }

    /// <summary>
    /// Removes every tracked highlight from the canvas and empties the list, so a later call does
    /// not remove them twice.
    /// </summary>
    private void ClearMaterialThicknessAdapterHighlights()
    {
        if (_materialThicknessAdapterHighlights.Count == 0)
            return;

        foreach (var highlight in _materialThicknessAdapterHighlights)
            WorkspaceCanvas.Children.Remove(highlight);

        _materialThicknessAdapterHighlights.Clear();
    }

    /// <summary>
    /// Builds the shape that fits the candidate kind and adds it to both the canvas and the
    /// tracking list. A JointDepth candidate without a side falls back to the slot outline. A null
    /// shape is skipped.
    /// </summary>
    private void AddMaterialThicknessAdapterHighlight(ThicknessAdapterCandidate candidate)
    {
        FrameworkElement? highlight = candidate.CandidateKind switch
        {
            ThicknessAdapterCandidateKind.JointDepth when candidate.Side.HasValue => CreateJointDepthHighlight(candidate.Item, candidate.Side.Value),
            ThicknessAdapterCandidateKind.PolylineJointDepth => CreatePolylineJointDepthHighlight(candidate),
            _ => CreateSlotGeometryHighlight(candidate.Item)
        };

        if (highlight is null)
            return;

        // Highlights must not take mouse hits from the items beneath. The z-index puts them above
        // ordinary content while leaving a little headroom below int.MaxValue.
        highlight.IsHitTestVisible = false;
        Panel.SetZIndex(highlight, int.MaxValue - 12);
        WorkspaceCanvas.Children.Add(highlight);
        _materialThicknessAdapterHighlights.Add(highlight);
    }

    /// <summary>
    /// Draws a dashed gold rectangle over the item's highlight bounds, with each dimension at least
    /// 1. Returns null when the bounds are empty or thinner than 0.001.
    /// </summary>
    private FrameworkElement? CreateSlotGeometryHighlight(WorkspaceItem item)
    {
        var bounds = GetWorkspaceItemHighlightBounds(item);
        if (bounds.IsEmpty || bounds.Width <= 0.001 || bounds.Height <= 0.001)
            return null;

        // An alpha of 18 out of 255 gives a fill about 7% opaque, so the item stays visible
        // through it.
        var rect = new Rectangle
        {
            Width = Math.Max(1.0, bounds.Width),
            Height = Math.Max(1.0, bounds.Height),
            Stroke = Brushes.Gold,
            StrokeThickness = 1.0,
            StrokeDashArray = new DoubleCollection { 4.0, 2.0 },
            Fill = new SolidColorBrush(Color.FromArgb(18, 255, 210, 32))
        };
        Canvas.SetLeft(rect, bounds.Left);
        Canvas.SetTop(rect, bounds.Top);
        return rect;
    }

    /// <summary>
    /// Draws a dashed line along one side of a rectangle widened by its joint margins. Shapes other
    /// than rectangles get the slot outline instead.
    /// </summary>
    private FrameworkElement? CreateJointDepthHighlight(WorkspaceItem item, RectangleSide side)
    {
        if (item.Kind != WorkspaceItemKind.Rectangle)
            return CreateSlotGeometryHighlight(item);

        var margins = GetJointVisualMargins(item);
        var x0 = item.X - margins.Left;
        var y0 = item.Y - margins.Top;
        var width = item.Width + margins.Left + margins.Right;
        var height = item.Height + margins.Top + margins.Bottom;
        if (width <= 0.001 || height <= 0.001)
            return null;

        Point start;
        Point end;
        // The corners go clockwise in screen coordinates, with y pointing down: top left to right,
        // right top to bottom, bottom right to left. The default case draws the left side from
        // bottom to top.
        switch (side)
        {
            case RectangleSide.Top:
                start = new Point(x0, y0);
                end = new Point(x0 + width, y0);
                break;
            case RectangleSide.Right:
                start = new Point(x0 + width, y0);
                end = new Point(x0 + width, y0 + height);
                break;
            case RectangleSide.Bottom:
                start = new Point(x0 + width, y0 + height);
                end = new Point(x0, y0 + height);
                break;
            default:
                start = new Point(x0, y0 + height);
                end = new Point(x0, y0);
                break;
        }

        var line = new Line
        {
            X1 = start.X,
            Y1 = start.Y,
            X2 = end.X,
            Y2 = end.Y,
            Stroke = Brushes.Gold,
            StrokeThickness = 1.0,
            StrokeDashArray = new DoubleCollection { 4.0, 2.0 },
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        return line;
    }

    /// <summary>
    /// Draws the four-vertex step whose offset vertices the candidate stores. The highlight falls
    /// back to the slot outline when the item is no longer a polyline or the indices are missing.
    /// </summary>
    private FrameworkElement? CreatePolylineJointDepthHighlight(ThicknessAdapterCandidate candidate)
    {
        var item = candidate.Item;
        if (item.Kind != WorkspaceItemKind.Polyline ||
            candidate.PolylineFirstOffsetPointIndex < 0 ||
            candidate.PolylineSecondOffsetPointIndex < 0)
        {
            return CreateSlotGeometryHighlight(item);
        }

        var points = GetAbsolutePolylinePoints(item);
        var count = points.Count;
        // The stored indices are the step's b and c, so the neighbours before and after are a and
        // d. The polyline traces top, shoulder and bottom.
        var aIndex = candidate.PolylineFirstOffsetPointIndex;
        var bIndex = candidate.PolylineSecondOffsetPointIndex;
        var before = (aIndex - 1 + count) % count;
        var after = (bIndex + 1) % count;
        // Indices saved at detection time can exceed the current vertex count if the polyline has
        // since changed. In that case the slot outline is drawn instead.
        if (before < 0 || aIndex >= count || bIndex >= count || after >= count)
            return CreateSlotGeometryHighlight(item);

        var line = new Polyline
        {
            Stroke = Brushes.Gold,
            StrokeThickness = 1.0,
            StrokeDashArray = new DoubleCollection { 4.0, 2.0 },
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Fill = Brushes.Transparent
        };
        line.Points.Add(points[before]);
        line.Points.Add(points[aIndex]);
        line.Points.Add(points[bIndex]);
        line.Points.Add(points[after]);
        return line;
    }

    /// <summary>
    /// A polyline uses the bounds of its absolute points. A rectangle uses its box widened by its
    /// joint margins. Other kinds use the plain box, with negative sizes clamped to 0.
    /// </summary>
    private Rect GetWorkspaceItemHighlightBounds(WorkspaceItem item)
    {
        if (item.Kind == WorkspaceItemKind.Polyline && item.PolylinePoints.Count > 0)
        {
            var points = GetAbsolutePolylinePoints(item);
            return GetBoundsFromPoints(points);
        }

        var margins = item.Kind == WorkspaceItemKind.Rectangle
            ? GetJointVisualMargins(item)
            : new JointVisualMargins(0.0, 0.0, 0.0, 0.0);

        return new Rect(
            item.X - margins.Left,
            item.Y - margins.Top,
            Math.Max(0.0, item.Width + margins.Left + margins.Right),
            Math.Max(0.0, item.Height + margins.Top + margins.Bottom));
    }

    /// <summary>
    /// In UniformFinalSize mode, every feature gets target + clearance. Otherwise the thickness
    /// change is added to the current size. With current 3.2, original 3, target 4 and clearance
    /// 0.1, the result is 4.3, or 4.1 in uniform mode. Results are clamped to [0.1, 5000].
    /// </summary>
    private static double CalculateAdaptedThicknessSize(
        double currentSize,
        double originalThickness,
        double targetThickness,
        double clearance,
        ThicknessAdapterMode mode)
    {
        var value = mode == ThicknessAdapterMode.UniformFinalSize
            ? targetThickness + clearance
            : currentSize + (targetThickness - originalThickness) + clearance;
        return Math.Clamp(value, 0.1, 5000.0);
    }

    /// <summary>
    /// Writes newSize into the item in the way that fits the candidate, refreshes its visual and
    /// returns true. It returns false when nothing was changed.
    /// </summary>
    private bool ApplyThicknessAdapterSize(ThicknessAdapterCandidate candidate, double newSize)
    {
        var item = candidate.Item;
        // Changes smaller than 0.001 count as no change, so the caller can tell which candidates
        // were actually modified.
        if (Math.Abs(newSize - candidate.CurrentSize) < 0.001)
            return false;

        if (candidate.CandidateKind == ThicknessAdapterCandidateKind.JointDepth && candidate.Side.HasValue)
        {
            var currentJoint = item.GetJoint(candidate.Side.Value);
            if (currentJoint is null)
                return false;

            // The joint is cloned and then stored with SetJoint, rather than edited in place.
            var updated = currentJoint.Clone();
            updated.Depth = Math.Max(0.1, newSize);
            item.SetJoint(candidate.Side.Value, updated);
            ApplyItemToVisual(item, true, true);
            return true;
        }

        if (candidate.CandidateKind == ThicknessAdapterCandidateKind.PolylineJointDepth)
            return ApplyPolylineJointDepthAdapterSize(candidate, newSize);

        if (item.Kind == WorkspaceItemKind.Rectangle)
        {
            if (candidate.ResizeWidth)
            {
                // The rectangle keeps its centre. X = 10 and Width = 3 give a centre of 11.5; a
                // new width of 4 moves X to 9.5.
                var centerX = item.X + item.Width / 2.0;
                item.Width = Math.Max(0.1, newSize);
                item.X = centerX - item.Width / 2.0;
            }
            else
            {
                var centerY = item.Y + item.Height / 2.0;
                item.Height = Math.Max(0.1, newSize);
                item.Y = centerY - item.Height / 2.0;
            }

            // Slot items also record the new extent as SlotDepth. When the width changes,
            // SlotInset takes the new X.
            if (item.IsSlotItem)
            {
                item.SlotDepth = candidate.ResizeWidth ? item.Width : item.Height;
                if (candidate.ResizeWidth)
                    item.SlotInset = item.X;
            }

            ApplyItemToVisual(item, true, true);
            return true;
        }

        // Scales the polyline's absolute points along one axis about the centre of their bounds.
        // Bounds from 0 to 3 with a new size of 4 give centre 1.5 and scale about 1.333, so x = 0
        // maps to -0.5 and x = 3 maps to 3.5.
        if (item.Kind == WorkspaceItemKind.Polyline && item.PolylinePoints.Count >= 2 && item.BezierSegments.Count == 0)
        {
            var absolutePoints = GetAbsolutePolylinePoints(item);
            var bounds = GetBoundsFromPoints(absolutePoints);
            if (bounds.IsEmpty)
                return false;

            var currentAxisSize = candidate.ResizeWidth ? bounds.Width : bounds.Height;
            if (currentAxisSize <= 0.001)
                return false;

            var center = candidate.ResizeWidth ? bounds.Left + bounds.Width / 2.0 : bounds.Top + bounds.Height / 2.0;
            var scale = newSize / currentAxisSize;
            var transformed = absolutePoints.Select(point => candidate.ResizeWidth
                ? new Point(center + (point.X - center) * scale, point.Y)
                : new Point(point.X, center + (point.Y - center) * scale)).ToList();

            SetPolylineFromAbsolutePoints(item, transformed, item.IsClosedPolyline);
            ApplyItemToVisual(item, true, true);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Moves the step's two offset vertices along the top-edge direction. Both the top and the
    /// bottom then measure clampedSize, and the shoulder shifts parallel to itself. The stored
    /// indices must still fit the current point list.
    /// </summary>
    private bool ApplyPolylineJointDepthAdapterSize(ThicknessAdapterCandidate candidate, double newSize)
    {
        var item = candidate.Item;
        if (item.Kind != WorkspaceItemKind.Polyline || candidate.PolylineFirstOffsetPointIndex < 0 || candidate.PolylineSecondOffsetPointIndex < 0)
            return false;

        var points = GetAbsolutePolylinePoints(item);
        var count = points.Count;
        var aIndex = candidate.PolylineFirstOffsetPointIndex;
        var bIndex = candidate.PolylineSecondOffsetPointIndex;
        if (count < 4 || aIndex >= count || bIndex >= count)
            return false;

        var before = (aIndex - 1 + count) % count;
        var after = (bIndex + 1) % count;
        var beforePoint = points[before];
        var start = points[aIndex];
        var end = points[bIndex];
        var afterPoint = points[after];

        // The top direction runs from a to b. With a (0,0), b (3,0), d (0,5) and a size of 4: b
        // becomes (4,0) and c becomes d + (4,0) = (4,5).
        var direction = start - beforePoint;
        if (direction.Length <= 0.001)
            return false;
        direction.Normalize();

        var clampedSize = Math.Max(0.1, newSize);
        points[aIndex] = beforePoint + direction * clampedSize;
        points[bIndex] = afterPoint + direction * clampedSize;

        SetPolylineFromAbsolutePoints(item, points, item.IsClosedPolyline);
        ApplyItemToVisual(item, true, true);
        return true;
    }

    /// <summary>
    /// Measures the stored PolylinePoints directly, without converting to absolute points. It
    /// returns Rect.Empty when there are no points, which callers detect with IsEmpty.
    /// </summary>
    private static Rect GetLocalPolylineBounds(WorkspaceItem item)
    {
        if (item.PolylinePoints.Count == 0)
            return Rect.Empty;

        return GetBoundsFromPoints(item.PolylinePoints);
    }

    /// <summary>
    /// Returns the smallest axis-aligned rectangle that holds every point, or Rect.Empty for a null
    /// or empty list. A single point gives a zero-size rectangle.
    /// </summary>
    private static Rect GetBoundsFromPoints(IReadOnlyList<Point> points)
    {
        if (points is null || points.Count == 0)
            return Rect.Empty;

        var minX = points.Min(p => p.X);
        var minY = points.Min(p => p.Y);
        var maxX = points.Max(p => p.X);
        var maxY = points.Max(p => p.Y);
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }
}
