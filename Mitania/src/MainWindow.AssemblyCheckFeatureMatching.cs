/*
 * Finds assembly features on workspace items and scores how well pairs of them fit together.
 * ExtractAssemblyCheckFeatures walks the items and collects joint features from rectangle joint
 * data and from closed straight polylines. It also collects slot features from cut or slot-marked
 * items and from three-segment openings on polyline edges, and each extractor receives the same
 * min/max thickness window. Static helpers then compare features or edge sequences: kind and
 * gender complementarity tried in both orders, position sequences along an axis, and facing or
 * side-by-side geometry with angles folded into [0,180). Order-independent string keys identify
 * sequence pairs, and result rows touching slots are downgraded from error to warning before they
 * are highlighted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns the center of the item's bounds, using absolute point bounds for polylines with
    /// points. It falls back to the mean of the feature centers when computing the bounds throws or
    /// gives a side under 0.001. With no features either, it falls back to the center of the item's
    /// own X/Y/Width/Height.
    /// </summary>
    private Point GetAssemblyCheckItemCenter(WorkspaceItem item, IReadOnlyList<AssemblyCheckFeature> fallbackFeatures)
    {
        try
        {
            var bounds = item.Kind == WorkspaceItemKind.Polyline && item.PolylinePoints.Count > 0
                ? GetBoundsFromPoints(GetAbsolutePolylinePoints(item))
                : new Rect(item.X, item.Y, item.Width, item.Height);
            if (!bounds.IsEmpty && bounds.Width >= 0.001 && bounds.Height >= 0.001)
            {
                return new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            }
        }
        catch
        {
            // Se i limiti non sono calcolabili si usa il centro delle feature.
        }

        // Example: feature centers (0,0) and (10,4) give (5,2).
        if (fallbackFeatures.Count > 0)
        {
            return new Point(
                fallbackFeatures.Average(feature => feature.Center.X),
                fallbackFeatures.Average(feature => feature.Center.Y));
        }

        return new Point(item.X + item.Width / 2, item.Y + item.Height / 2);
    }

    /// <summary>
    /// Lower means a better fit. Pairs of different kinds add nothing, and same-kind pairs with
    /// opposite known genders cost less than other same-kind pairs. Both orderings of the second
    /// list are tried and the smaller score is kept. An empty list returns 10, well above the
    /// highest value of 1 that a scored list can reach.
    /// </summary>
    private static double GetAssemblyCheckKindComplementScore(
        IReadOnlyList<AssemblyCheckFeature> first,
        IReadOnlyList<AssemblyCheckFeature> second)
    {
        if (Math.Min(first.Count, second.Count) == 0)
        {
            return 10;
        }

        var direct = ScoreAssemblyCheckKindComplement(first, second, false);
        var reversed = ScoreAssemblyCheckKindComplement(first, second, true);
        return Math.Min(direct, reversed);
    }

    private static double ScoreAssemblyCheckKindComplement(
        IReadOnlyList<AssemblyCheckFeature> first,
        IReadOnlyList<AssemblyCheckFeature> second,
        bool reverseSecond)
    {
        var count = Math.Min(first.Count, second.Count);
        var score = 0d;
        for (var index = 0; index < count; index++)
        {
            var left = first[index];
            // The reversed order pairs first[i] with second[count-1-i] over only the first count
            // entries of second. Example: with count 3, index 0 pairs with second[2], and any
            // longer tail of second is ignored.
            var right = reverseSecond ? second[count - 1 - index] : second[index];
            if (left.Kind == right.Kind)
            {
                var complementary =
                    left.Gender != AssemblyCheckFeatureGender.Unknown &&
                    right.Gender != AssemblyCheckFeatureGender.Unknown &&
                    left.Gender != right.Gender;
                score += complementary ? 0.35 : 1;
            }
        }

        // Example: two pairs, both of the same kind, one Male/Female (0.35) and one Male/Unknown
        // (1), give 1.35/2 = 0.675.
        return score / Math.Max(1, count);
    }

    /// <summary>
    /// True when the two sequences lie within 12 degrees of parallel and the line between their
    /// centers runs along the first sequence's axis (unit dot product above 0.88 with the axis and
    /// below 0.18 with its normal).
    /// </summary>
    private static bool IsAssemblyCheckSideBySideLayoutOnlyPair(AssemblyCheckEdgeSequence first, AssemblyCheckEdgeSequence second)
    {
        var firstAngle = NormalizeAssemblyCheckAngle(first.AngleDegrees);
        var secondAngle = NormalizeAssemblyCheckAngle(second.AngleDegrees);
        var angleDelta = Math.Abs(firstAngle - secondAngle);
        // Angles are already in [0,180), so a gap above 90 is folded back. Example: 170 and 5 give
        // 165, which becomes 15 and is then rejected by the 12-degree limit.
        if (angleDelta > 90)
        {
            angleDelta = 180 - angleDelta;
        }

        if (angleDelta > 12)
        {
            return false;
        }

        // Coincident centers give no direction, so they never count as side by side.
        var offset = second.Center - first.Center;
        if (offset.Length < 0.001)
        {
            return false;
        }

        offset.Normalize();
        var radians = firstAngle * Math.PI / 180;
        var axis = new Vector(Math.Cos(radians), Math.Sin(radians));
        if (axis.Length < 0.001)
        {
            axis = new Vector(1, 0);
        }

        axis.Normalize();
        var normal = new Vector(-axis.Y, axis.X);
        normal.Normalize();

        var along = Math.Abs(Vector.Multiply(offset, axis));
        var across = Math.Abs(Vector.Multiply(offset, normal));
        return along > 0.88 && across < 0.18;
    }

    /// <summary>
    /// The base score is along minus across, floored at 0, for the unit offset between centers
    /// measured against the first sequence's axis. Near-parallel pairs lying mostly along that axis
    /// get a +2 bonus, and near-perpendicular pairs are quartered. Example: parallel sequences
    /// offset exactly along the axis give 1 + 2 = 3, while perpendicular ones with the same offset
    /// give 0.25.
    /// </summary>
    private static double GetAssemblyCheckFacingScore(AssemblyCheckEdgeSequence first, AssemblyCheckEdgeSequence second)
    {
        var firstAngle = NormalizeAssemblyCheckAngle(first.AngleDegrees);
        var offset = second.Center - first.Center;
        if (offset.Length < 0.001)
        {
            return 0;
        }

        offset.Normalize();
        var radians = firstAngle * Math.PI / 180;
        var axis = new Vector(Math.Cos(radians), Math.Sin(radians));
        if (axis.Length < 0.001)
        {
            axis = new Vector(1, 0);
        }

        axis.Normalize();
        var normal = new Vector(-axis.Y, axis.X);
        normal.Normalize();

        var along = Math.Abs(Vector.Multiply(offset, axis));
        var across = Math.Abs(Vector.Multiply(offset, normal));
        var score = Math.Max(0, along - across);

        var angleDelta = Math.Abs(NormalizeAssemblyCheckAngle(first.AngleDegrees) - NormalizeAssemblyCheckAngle(second.AngleDegrees));
        if (angleDelta > 90)
        {
            angleDelta = 180 - angleDelta;
        }

        if (angleDelta <= 12 && along > 0.82 && across < 0.58)
        {
            score += 2;
        }

        if (angleDelta >= 70 && angleDelta <= 110)
        {
            score *= 0.25;
        }

        return score;
    }

    /// <summary>
    /// Folds any angle into [0,180), so a direction and its reverse compare equal. Example: -30
    /// becomes 150, and 370 becomes 190 and then 10.
    /// </summary>
    private static double NormalizeAssemblyCheckAngle(double angle)
    {
        while (angle < 0)
        {
            angle += 180;
        }

        while (angle >= 180)
        {
            angle -= 180;
        }

        return angle;
    }

    /// <summary>
    /// Builds the key from each sequence's stable key, so the same pair always maps to the same
    /// string.
    /// </summary>
    private static string GetAssemblyCheckPairKey(AssemblyCheckEdgeSequence first, AssemblyCheckEdgeSequence second)
    {
        return GetAssemblyCheckPairKey(GetAssemblyCheckSequenceStableKey(first), GetAssemblyCheckSequenceStableKey(second));
    }

    /// <summary>
    /// Orders the two parts ordinally so that (a,b) and (b,a) give one key. Example: "B","A" gives
    /// "A|B".
    /// </summary>
    private static string GetAssemblyCheckPairKey(string first, string second)
    {
        if (string.CompareOrdinal(first, second) > 0)
        {
            return second + "|" + first;
        }

        return first + "|" + second;
    }

    /// <summary>
    /// The key joins the owner's Id (or its identity hash code when the Id is blank), the folded
    /// angle snapped to a multiple of 2, and each feature's data sorted by center X then Y.
    /// Example: an angle of 91.2 becomes 45.6, then 46, then 92.
    /// </summary>
    private static string GetAssemblyCheckSequenceStableKey(AssemblyCheckEdgeSequence sequence)
    {
        var ownerKey = string.IsNullOrWhiteSpace(sequence.OwnerItem.Id)
            ? RuntimeHelpers.GetHashCode(sequence.OwnerItem).ToString(CultureInfo.InvariantCulture)
            : sequence.OwnerItem.Id;
        // Feature centers are taken relative to the owner's X/Y, so moving the whole item leaves
        // the key unchanged. The values are rounded to 0.1 so that tiny numeric noise does not
        // change it either.
        var angle = Math.Round(NormalizeAssemblyCheckAngle(sequence.AngleDegrees) / 2) * 2;
        var ownerX = sequence.OwnerItem.X;
        var ownerY = sequence.OwnerItem.Y;
        var features = string.Join(
            ";",
            sequence.Features
                .OrderBy(feature => feature.Center.X)
                .ThenBy(feature => feature.Center.Y)
                .Select(feature => string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:0.#}:{1:0.#}:{2:0.#}:{3:0.#}:{4}",
                    Math.Round(feature.Center.X - ownerX, 1),
                    Math.Round(feature.Center.Y - ownerY, 1),
                    Math.Round(feature.SpanSize, 1),
                    Math.Round(feature.ThicknessSize, 1),
                    feature.Kind)));
        return $"{ownerKey}@{angle:0.#}@{features}";
    }

    /// <summary>
    /// Tries both orders of the second list and keeps the one with the lower rank, which is
    /// same×100 − opposite + unknown. Ties keep the direct order. Example: direct same=1,
    /// opposite=2 ranks 98, and reversed same=0, opposite=3 ranks −3, so reversed wins.
    /// </summary>
    private static AssemblyCheckComplementarityResult GetAssemblyCheckComplementarity(
        IReadOnlyList<AssemblyCheckFeature> first,
        IReadOnlyList<AssemblyCheckFeature> second)
    {
        static int DirectRank(AssemblyCheckComplementarityResult result) =>
            result.SameCount * 100 - result.OppositeCount + result.UnknownCount;

        var direct = ScoreAssemblyCheckComplementarity(first, second, false);
        var reversed = ScoreAssemblyCheckComplementarity(first, second, true);
        return DirectRank(reversed) >= DirectRank(direct) ? direct : reversed;
    }

    private static AssemblyCheckComplementarityResult ScoreAssemblyCheckComplementarity(
        IReadOnlyList<AssemblyCheckFeature> first,
        IReadOnlyList<AssemblyCheckFeature> second,
        bool reverseSecond)
    {
        var opposite = 0;
        var same = 0;
        var unknown = 0;
        var count = Math.Min(first.Count, second.Count);
        for (var index = 0; index < count; index++)
        {
            var left = first[index];
            // As in the kind score, the reversed order reads only the first count entries of
            // second, from the back.
            var right = reverseSecond ? second[count - 1 - index] : second[index];
            if (left.Gender == AssemblyCheckFeatureGender.Unknown || right.Gender == AssemblyCheckFeatureGender.Unknown)
            {
                unknown++;
            }
            else if (left.Gender == right.Gender)
            {
                same++;
            }
            else
            {
                opposite++;
            }
        }

        // Any same-gender or unknown pair makes the result a Warning. Empty input has all counts
        // at zero and is Ok.
        var state = same > 0 || unknown > 0 ? AssemblyCheckState.Warning : AssemblyCheckState.Ok;
        return new AssemblyCheckComplementarityResult(state, opposite, same, unknown);
    }

    /// <summary>
    /// Dot product of the point with the unit vector at the given angle. Example: (3,4) at 90
    /// degrees gives about 4.
    /// </summary>
    private static double ProjectAssemblyCheckPointOnSequenceAxis(Point point, double angleDegrees)
    {
        var radians = angleDegrees * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return point.X * cos + point.Y * sin;
    }

    /// <summary>
    /// Lists of different length return double.MaxValue so they never look like the best match.
    /// Otherwise the score is the largest position-wise gap, in direct or reversed order, whichever
    /// is smaller. Example: [0,10,20] vs [21,11,1] scores 21 directly but 1 reversed, so it returns
    /// 1. Two empty lists score 0.
    /// </summary>
    private static double GetAssemblyCheckSequenceScore(IReadOnlyList<double> first, IReadOnlyList<double> second)
    {
        if (first.Count != second.Count)
        {
            return double.MaxValue;
        }

        var direct = 0d;
        var reversed = 0d;
        for (var index = 0; index < first.Count; index++)
        {
            direct = Math.Max(direct, Math.Abs(first[index] - second[index]));
            reversed = Math.Max(reversed, Math.Abs(first[index] - second[second.Count - 1 - index]));
        }

        return Math.Min(direct, reversed);
    }

    /// <summary>
    /// Rows in the Error state that touch a Slot feature of a slot sequence become Warnings. They
    /// get the glyph swapped in the title and an explanation appended to the detail. Other rows
    /// pass through unchanged and in their original order. When there is nothing to check, the
    /// input list itself is returned.
    /// </summary>
    private static List<AssemblyCheckRow> NormalizeAssemblyCheckSlotDetailRows(
        List<AssemblyCheckRow> rows,
        IReadOnlyList<AssemblyCheckEdgeSequence> edgeSequences)
    {
        if (rows.Count == 0 || edgeSequences.Count == 0)
        {
            return rows;
        }

        var slotFeatures = edgeSequences
            .Where(IsAssemblyCheckSlotSequence)
            .SelectMany(sequence => sequence.Features)
            .Where(feature => feature.Kind == AssemblyCheckFeatureKind.Slot)
            .ToHashSet();
        if (slotFeatures.Count == 0)
        {
            return rows;
        }

        var normalized = new List<AssemblyCheckRow>(rows.Count);
        foreach (var row in rows)
        {
            var touchesSlot =
                (row.Feature != null && slotFeatures.Contains(row.Feature)) ||
                (row.Match != null && slotFeatures.Contains(row.Match));
            // Only error rows are rewritten; Ok and Warning rows that touch a slot are kept as
            // they are.
            if (!touchesSlot || row.State != AssemblyCheckState.Error)
            {
                normalized.Add(row);
                continue;
            }

            // Only the error glyph that StateGlyph produces is swapped for the warning glyph, so
            // the rest of the title stays the same.
            var title = row.Title.Replace("✕", "⚠", StringComparison.Ordinal);
            var detail = row.Detail + " Questa asola interna è trattata come sede di montaggio: la compatibilità principale viene calcolata nell'abbinamento bordo/asola, non come singolo rettangolino isolato.";
            normalized.Add(row with { State = AssemblyCheckState.Warning, Title = title, Detail = detail });
        }

        return normalized;
    }

    /// <summary>
    /// A slot is offered every joint except itself, including joints on its own item. Any other
    /// feature is offered every slot except itself, followed by joints on other items only. The
    /// sequence is lazy, so the lists are read when it is enumerated.
    /// </summary>
    private IEnumerable<AssemblyCheckFeature> GetAssemblyCheckMatchCandidates(
        AssemblyCheckFeature feature,
        IReadOnlyList<AssemblyCheckFeature> slots,
        IReadOnlyList<AssemblyCheckFeature> joints)
    {
        if (feature.Kind == AssemblyCheckFeatureKind.Slot)
        {
            foreach (var joint in joints.Where(j => !ReferenceEquals(j, feature)))
            {
                yield return joint;
            }

            yield break;
        }

        foreach (var slot in slots.Where(s => !ReferenceEquals(s, feature)))
        {
            yield return slot;
        }

        foreach (var joint in joints.Where(j => !ReferenceEquals(j, feature) && j.Item != feature.Item))
        {
            yield return joint;
        }
    }

    /// <summary>
    /// Relation label for display. The order follows feature then match, and any pairing other than
    /// slot/joint is labelled profile to profile.
    /// </summary>
    private static string GetAssemblyCheckRelationLabel(AssemblyCheckFeature feature, AssemblyCheckFeature match)
    {
        if (feature.Kind == AssemblyCheckFeatureKind.Slot && match.Kind == AssemblyCheckFeatureKind.Joint)
        {
            return "asola ↔ incastro";
        }

        if (feature.Kind == AssemblyCheckFeatureKind.Joint && match.Kind == AssemblyCheckFeatureKind.Slot)
        {
            return "incastro ↔ asola";
        }

        return "profilo ↔ profilo";
    }

    /// <summary>
    /// Any state other than Ok or Warning, including Error, gets the cross glyph.
    /// </summary>
    private static string StateGlyph(AssemblyCheckState state) => state switch
    {
        AssemblyCheckState.Ok => "✓",
        AssemblyCheckState.Warning => "⚠",
        _ => "✕"
    };

    /// <summary>
    /// The window runs from expectedThickness − tolerance, floored at 0.05, up to expectedThickness
    /// + tolerance. Example: 3 ± 0.2 gives [2.8, 3.2], and 0.1 ± 0.2 gives [0.05, 0.3]. For each
    /// item, features come out in a fixed order: rectangle joints, the single slot, polyline
    /// joints, then edge-opening slots.
    /// </summary>
    private IEnumerable<AssemblyCheckFeature> ExtractAssemblyCheckFeatures(
        IEnumerable<WorkspaceItem> items,
        double expectedThickness,
        double tolerance)
    {
        var min = Math.Max(0.05, expectedThickness - tolerance);
        var max = expectedThickness + tolerance;

        foreach (var item in items)
        {
            foreach (var jointFeature in ExtractRectangleJointFeatures(item, min, max))
            {
                yield return jointFeature;
            }

            if (TryExtractSlotFeature(item, min, max, out var slotFeature) && slotFeature != null)
            {
                yield return slotFeature;
            }

            foreach (var polylineFeature in ExtractPolylineJointFeatures(item, min, max))
            {
                yield return polylineFeature;
            }

            foreach (var edgeSlotFeature in ExtractPolylineEdgeOpeningSlotFeatures(item, min, max))
            {
                yield return edgeSlotFeature;
            }
        }
    }

    /// <summary>
    /// Yields one feature per segment of each joint whose absolute Depth falls inside the window.
    /// The selection flag is read from _selectedItems while the sequence is enumerated.
    /// </summary>
    private IEnumerable<AssemblyCheckFeature> ExtractRectangleJointFeatures(WorkspaceItem item, double min, double max)
    {
        if (item.Kind != WorkspaceItemKind.Rectangle)
        {
            yield break;
        }

        foreach (var pair in item.GetAllJoints())
        {
            var side = pair.Key;
            var joint = pair.Value;
            var depth = Math.Abs(joint.Depth);
            if (depth < min || depth > max)
            {
                continue;
            }

            var segments = item.GetJointSegments(side);
            // A side with no segments is treated as a single segment covering the whole side: the
            // width for top or bottom, the height for left or right.
            if (segments.Count == 0)
            {
                segments = new List<JointSegmentData>
                {
                    new()
                    {
                        Start = 0,
                        Length = (side == RectangleSide.Top || side == RectangleSide.Bottom) ? item.Width : item.Height
                    }
                };
            }

            foreach (var segment in segments)
            {
                // The length is floored at 0.01 so the two endpoints never coincide.
                var length = Math.Max(0.01, segment.Length);
                Point a;
                Point b;
                switch (side)
                {
                    case RectangleSide.Top:
                        a = new Point(item.X + segment.Start, item.Y);
                        b = new Point(item.X + segment.Start + length, item.Y);
                        break;
                    case RectangleSide.Right:
                        a = new Point(item.X + item.Width, item.Y + segment.Start);
                        b = new Point(item.X + item.Width, item.Y + segment.Start + length);
                        break;
                    case RectangleSide.Bottom:
                        a = new Point(item.X + segment.Start, item.Y + item.Height);
                        b = new Point(item.X + segment.Start + length, item.Y + item.Height);
                        break;
                    // The default branch handles the left side, along with any other side value.
                    default:
                        a = new Point(item.X, item.Y + segment.Start);
                        b = new Point(item.X, item.Y + segment.Start + length);
                        break;
                }

                var gender = joint.Mode == JointMode.Male ? "incastro maschio" : "incastro femmina";
                yield return new AssemblyCheckFeature(
                    item,
                    AssemblyCheckFeatureKind.Joint,
                    a,
                    b,
                    Midpoint(a, b),
                    depth,
                    length,
                    $"{gender} {SideLabel(side)}",
                    _selectedItems.Contains(item),
                    joint.Mode == JointMode.Male ? AssemblyCheckFeatureGender.Male : AssemblyCheckFeatureGender.Female);
            }
        }
    }

    /// <summary>
    /// Accepts a rectangle or polyline only if it carries slot metadata or is a cut operation. The
    /// short side of its bounds is taken as the width and the long side as the length. Only Female
    /// slots are produced.
    /// </summary>
    private bool TryExtractSlotFeature(WorkspaceItem item, double min, double max, out AssemblyCheckFeature? feature)
    {
        feature = null;

        if (item.Kind is not WorkspaceItemKind.Rectangle and not WorkspaceItemKind.Polyline)
        {
            return false;
        }

        var hasSlotMetadata = HasAssemblyCheckSlotMetadata(item);
        if (!hasSlotMetadata && !IsAssemblyCheckCutOperation(item))
        {
            return false;
        }

        var bounds = item.Kind == WorkspaceItemKind.Polyline && item.PolylinePoints.Count > 0
            ? GetBoundsFromPoints(GetAbsolutePolylinePoints(item))
            : new Rect(item.X, item.Y, item.Width, item.Height);
        if (bounds.IsEmpty || bounds.Width <= 0.001 || bounds.Height <= 0.001)
        {
            return false;
        }

        var width = Math.Min(bounds.Width, bounds.Height);
        var length = Math.Max(bounds.Width, bounds.Height);

        // Example with a window of [2.8, 3.2] and no metadata: widths from 0.98 to 7.52 pass, and
        // the length must then be at least 1.18× the width. A 3×3 square fails because 3 < 3.54,
        // while 3×4 passes.
        var minimumSlotWidth = Math.Max(0.05, min * 0.35);
        var maximumSlotWidth = hasSlotMetadata ? max * 3.2 : max * 2.35;

        // Asole interne segnate da Vectorforge: possono essere anche strette quanto l'incastro o
        // un po' più grandi, con rapporto lunghezza/larghezza più basso dei vecchi rettangolini.
        var isVectorforgeInteriorSlot =
            hasSlotMetadata &&
            (length >= width * 1.18 ||
             length >= width * 1.02 ||
             (width >= minimumSlotWidth && width <= maximumSlotWidth && length <= max * 3.5));

        // With metadata, a 3×3 square passes: its width of 3 is in range and its length of 3 is
        // within max × 3.5.
        if (width < minimumSlotWidth || width > maximumSlotWidth || (length < width * 1.18 && !isVectorforgeInteriorSlot))
        {
            return false;
        }

        Point a;
        Point b;
        // The segment runs along the long axis through the center of the short side, vertical for
        // tall bounds and horizontal for wide ones. Square bounds take the vertical branch.
        if (bounds.Width <= bounds.Height)
        {
            a = new Point(bounds.Left + bounds.Width / 2, bounds.Top);
            b = new Point(bounds.Left + bounds.Width / 2, bounds.Bottom);
        }
        else
        {
            a = new Point(bounds.Left, bounds.Top + bounds.Height / 2);
            b = new Point(bounds.Right, bounds.Top + bounds.Height / 2);
        }

        // The label follows IsSlotItem, not the metadata check used above.
        var detail = item.IsSlotItem
            ? "asola Vectorforge"
            : "asola compatibile";

        feature = new AssemblyCheckFeature(item, AssemblyCheckFeatureKind.Slot, a, b, Midpoint(a, b), width, length, detail, _selectedItems.Contains(item), AssemblyCheckFeatureGender.Female);
        return true;
    }

    /// <summary>
    /// Handles closed polylines with at least 4 points and no Bezier segments. Each candidate from
    /// the depth adapter gives two offset indices, and candidates with out-of-range indices are
    /// skipped. The feature runs from the vertex before the first index to the vertex after the
    /// second, and its center is the midpoint of the two offset points.
    /// </summary>
    private IEnumerable<AssemblyCheckFeature> ExtractPolylineJointFeatures(WorkspaceItem item, double min, double max)
    {
        if (item.Kind != WorkspaceItemKind.Polyline || !item.IsClosedPolyline || item.PolylinePoints.Count < 4)
        {
            yield break;
        }

        // Per le polilinee Bézier i punti visibili non combaciano necessariamente con i punti reali generati
        // dall'editor, quindi salto il rilevamento dell'incastro polilinea.
        if (item.BezierSegments.Count > 0)
        {
            yield break;
        }

        var candidates = CreatePolylineJointDepthAdapterCandidates(item, min, max);
        foreach (var candidate in candidates)
        {
            var points = GetAbsolutePolylinePoints(item);
            var count = points.Count;
            var firstIndex = candidate.PolylineFirstOffsetPointIndex;
            var secondIndex = candidate.PolylineSecondOffsetPointIndex;
            if (firstIndex < 0 || secondIndex < 0 || firstIndex >= count || secondIndex >= count)
            {
                continue;
            }

            // Neighbors wrap around the closed outline. Example: with 8 points, firstIndex 0 has
            // vertex 7 before it, and secondIndex 7 has vertex 0 after it.
            var beforeIndex = (firstIndex - 1 + count) % count;
            var afterIndex = (secondIndex + 1) % count;
            var notch = points[beforeIndex];
            var edge = points[afterIndex];
            // The distance between the two offset points is passed as this feature's second size
            // value.
            var dx = AssemblyCheckDistance(points[firstIndex], points[secondIndex]);
            var gender = ClassifyAssemblyCheckPolylineJointGender(points, beforeIndex, firstIndex, secondIndex, afterIndex);
            var detail = gender switch
            {
                AssemblyCheckFeatureGender.Male => "incastro maschio su profilo",
                AssemblyCheckFeatureGender.Female => "incastro femmina su profilo",
                _ => "incastro su profilo"
            };

            yield return new AssemblyCheckFeature(
                item,
                AssemblyCheckFeatureKind.Joint,
                notch,
                edge,
                Midpoint(points[firstIndex], points[secondIndex]),
                candidate.CurrentSize,
                dx,
                detail,
                _selectedItems.Contains(item),
                gender);
        }
    }

    /// <summary>
    /// Slides over every run of four consecutive vertices, wrapping at the end, on closed
    /// non-Bezier polylines with at least 6 absolute points. It looks for a middle segment inside
    /// the window flanked by two sides at least 0.35 long, of similar length, pointing opposite
    /// ways and close to perpendicular to the middle. Each hit yields a Female slot from p1 to p2.
    /// </summary>
    private IEnumerable<AssemblyCheckFeature> ExtractPolylineEdgeOpeningSlotFeatures(WorkspaceItem item, double min, double max)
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
        if (count < 6)
        {
            yield break;
        }

        for (var start = 0; start < count; start++)
        {
            var a = start;
            var b = (start + 1) % count;
            var c = (start + 2) % count;
            var d = (start + 3) % count;

            var p0 = points[a];
            var p1 = points[b];
            var p2 = points[c];
            var p3 = points[d];
            var leftDelta = p1 - p0;
            var middleDelta = p2 - p1;
            var rightDelta = p3 - p2;

            var leftLength = leftDelta.Length;
            var rightLength = rightDelta.Length;
            var middleLength = middleDelta.Length;
            if (middleLength < min || middleLength > max || leftLength < 0.35 || rightLength < 0.35)
            {
                continue;
            }

            if (leftLength >= min && leftLength <= max && rightLength >= min && rightLength <= max)
            {
                // Due lati uguali compongono normalmente un profilo vero, non l'edge reale
                // "aperto". Lo lasciamo rilevare dalla normale logica simmetrica di incastro.
                continue;
            }

            // Example: with a window of [2.8, 3.2], sides of 1.0 and 1.1 around a middle of 3.0
            // differ by 0.1, within max(0.3, 1.05), so the run is kept.
            if (Math.Abs(leftLength - rightLength) > Math.Max(0.3, middleLength * 0.35))
            {
                continue;
            }

            var left = leftDelta;
            var right = rightDelta;
            var middle = middleDelta;
            if (left.Length <= 0.001 || right.Length <= 0.001 || middle.Length <= 0.001)
            {
                continue;
            }

            left.Normalize();
            right.Normalize();
            middle.Normalize();

            // Dot products of unit vectors are cosines. −0.92 or below means the sides are within
            // about 23 degrees of opposite, and 0.16 or below means each side is within about 9
            // degrees of perpendicular to the middle.
            var leftOpposite = Vector.Multiply(left, right);
            var leftMiddleAlignment = Math.Abs(Vector.Multiply(left, middle));
            var rightMiddleAlignment = Math.Abs(Vector.Multiply(right, middle));

            var valid =
                leftOpposite <= -0.92 &&
                leftMiddleAlignment <= 0.16 &&
                rightMiddleAlignment <= 0.16 &&
                IsThicknessAdapterPolylineJointOnContinuousEdge(points, a, b, c, d);

            if (!valid)
            {
                continue;
            }

            // The reported depth is the mean of the two side lengths. Example: 1.0 and 1.1 give
            // 1.05.
            var shownDepth = (leftLength + rightLength) * 0.5;
            yield return new AssemblyCheckFeature(
                item,
                AssemblyCheckFeatureKind.Slot,
                p1,
                p2,
                Midpoint(p1, p2),
                middleLength,
                shownDepth,
                "sede su bordo",
                _selectedItems.Contains(item),
                AssemblyCheckFeatureGender.Female);
        }
    }

    /// <summary>
    /// The four indices are the notch start, edge start, edge end and notch end in that order, and
    /// the centroid is taken over the whole outline.
    /// </summary>
    private static AssemblyCheckFeatureGender ClassifyAssemblyCheckPolylineJointGender(
        IReadOnlyList<Point> points,
        int aIndex,
        int bIndex,
        int cIndex,
        int dIndex)
    {
        if (points.Count < 4)
        {
            return AssemblyCheckFeatureGender.Unknown;
        }

        var notchStart = points[aIndex];
        var edgeStart = points[bIndex];
        var edgeEnd = points[cIndex];
        var notchEnd = points[dIndex];

        var notchMidpoint = Midpoint(notchStart, notchEnd);
        var edgeMidpoint = Midpoint(edgeStart, edgeEnd);
        var polygonCenter = GetAssemblyCheckPolygonCentroid(points);

        // Se il verso del lato esterno rispetto al baricentro è concorde con il dente, l'oggetto
        // selezionato contiene "l'aggancio" e quindi è femmina. Se è opposto, è maschio.
        // Se i segni sono incerti lasciamo Unknown, così nessun lato viene segnalato in modo ambiguo.
        var edgeDirection = edgeMidpoint - notchMidpoint;
        var centerDirection = polygonCenter - notchMidpoint;
        if (edgeDirection.Length < 0.001 || centerDirection.Length < 0.001)
        {
            return AssemblyCheckFeatureGender.Unknown;
        }

        edgeDirection.Normalize();
        centerDirection.Normalize();
        var externalSign = Vector.Multiply(edgeDirection, centerDirection);
        // The ±0.2 thresholds leave a dead zone. When the edge direction is nearly perpendicular
        // to the line toward the centroid, the result stays Unknown.
        if (externalSign > 0.2)
        {
            return AssemblyCheckFeatureGender.Female;
        }

        if (externalSign < -0.2)
        {
            return AssemblyCheckFeatureGender.Male;
        }

        return AssemblyCheckFeatureGender.Unknown;
    }

    /// <summary>
    /// Uses the shoelace formula. The signed area cancels in the division, so either winding gives
    /// the same centroid. Example: the unit square (0,0),(1,0),(1,1),(0,1) has area 1, and cx = cy
    /// = 3, giving (0.5, 0.5).
    /// </summary>
    private static Point GetAssemblyCheckPolygonCentroid(IReadOnlyList<Point> points)
    {
        var area = 0d;
        var cx = 0d;
        var cy = 0d;
        for (var index = 0; index < points.Count; index++)
        {
            var p0 = points[index];
            var p1 = points[(index + 1) % points.Count];
            var cross = p0.X * p1.Y - p1.X * p0.Y;
            area += cross;
            cx += (p0.X + p1.X) * cross;
            cy += (p0.Y + p1.Y) * cross;
        }

        area *= 0.5;
        // A near-zero area, such as collinear points, would make the division blow up, so the
        // plain average of the vertices is used instead.
        if (Math.Abs(area) < 0.001)
        {
            return new Point(points.Average(point => point.X), points.Average(point => point.Y));
        }

        return new Point(cx / (6 * area), cy / (6 * area));
    }

    /// <summary>
    /// Previous highlights are cleared first so only the given rows stay highlighted. An empty list
    /// just clears them.
    /// </summary>
    private void HighlightAssemblyCheckRows(IReadOnlyList<AssemblyCheckRow> rows)
    {
        ClearAssemblyCheckHighlights();
        foreach (var row in rows)
        {
            HighlightAssemblyCheckRow(row);
        }
    }
}
