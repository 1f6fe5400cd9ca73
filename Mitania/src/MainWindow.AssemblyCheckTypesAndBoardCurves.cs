/*
 * Gathers geometry and assembly-check helpers for the main window. The nesting search adds
 * placement candidates by pairing sampled contour points of the moving shape with sampled points
 * of each placed shape, nudged one spacing step in eight directions. It stops when a shared cap of
 * 520 candidates is reached. Board curves become point lists, from stepped angles for ellipses and
 * arcs and from blended neighbouring control points for Catmull-Rom splines. A string-keyed
 * union-find, held in a struct passed by ref, groups assembly-check ids, and records carry
 * features and report rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Drawing = System.Drawing;
using Imaging = System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace Mitania;

public partial class MainWindow : Window
{
    private static void TryAddCuttingAvoidZoneCandidates(ref NestingCandidateSearchContext context)
    {
        // Nothing can be touched when no shape is placed, and the 520 cap is shared with other
        // candidate sources that may already have filled it.
        if (context.placedShapes.Count == 0 || context.candidates.Count >= 520)
            return;

        // Sixteen samples per outline keep the pairing loop at a fixed size of at most 16 × 16 × 8
        // tries per placed shape.
        var currentBoundaryPoints = SampleNestingContourPoints(
            BuildNestingPolygon(context.move, context.layoutBounds), 16);
        Vector[] offsets =
        {
            new(-context.spacing, 0), new(context.spacing, 0), new(0, -context.spacing), new(0, context.spacing),
            new(-context.spacing, -context.spacing), new(context.spacing, -context.spacing),
            new(-context.spacing, context.spacing), new(context.spacing, context.spacing)
        };
        int remainingShapes = context.placedShapes.Count;
        foreach (var other in context.placedShapes)
        {
            int remainingCandidateBudget = 520 - context.candidates.Count;
            if (remainingCandidateBudget <= 0)
                break;
            // Each placed shape gets an equal share of what is left of the cap, never below 32.
            // For example, with 200 left and 3 shapes the first gets 66; if it uses all of them,
            // 134 remain, so the next gets 67.
            int budget = Math.Max(32, remainingCandidateBudget / Math.Max(1, remainingShapes));
            int startCount = context.candidates.Count;
            foreach (var otherPoint in SampleNestingContourPoints(other.Points, 16))
            {
                foreach (var currentPoint in currentBoundaryPoints)
                {
                    // The shift is how far the boundary point lies from the layout's top-left
                    // corner. Subtracting it from the other shape's point gives a layout origin
                    // that puts the two points on top of each other before the offset is added.
                    double shiftX = currentPoint.X - context.layoutBounds.Left;
                    double shiftY = currentPoint.Y - context.layoutBounds.Top;
                    foreach (var offset in offsets)
                    {
                        AddNestingCandidate(otherPoint.X - shiftX + offset.X, otherPoint.Y - shiftY + offset.Y, ref context);
                        if (context.candidates.Count - startCount >= budget || context.candidates.Count >= 520) break;
                    }
                    // The budget and cap checks repeat at every loop level so that a stop in the
                    // innermost loop ends the whole pairing for this shape.
                    if (context.candidates.Count - startCount >= budget) break;
                    if (context.candidates.Count >= 520) break;
                }
                if (context.candidates.Count - startCount >= budget) break;
                if (context.candidates.Count >= 520) break;
            }
            remainingShapes--;
        }
    }

    internal static List<Point> ToQuadraticPoints(
        (double X, double Y)[] points) => points.Select(point => new Point(point.X, point.Y)).ToList();

    internal static List<Point> CreateBoardEllipsisPoints(
        double centerX,
        double centerY,
        double radiusX,
        double radiusY,
        int segments = 48)
    {
        // At least 24 segments are used, and the loop makes segments + 1 points, so the last point
        // repeats the first and closes the outline. The first point is (centerX, centerY -
        // radiusY).
        segments = Math.Max(24, segments);
        var points = new List<Point>();
        for (int index = 0; index <= segments; index++)
        {
            double angle = -Math.PI / 2 + index * Math.PI * 2 / segments;
            points.Add(new Point(centerX + Math.Cos(angle) * radiusX,
                centerY + Math.Sin(angle) * radiusY));
        }
        return points;
    }

    internal static List<Point> CreateBoardCircularArcPoints(
        double centerX,
        double centerY,
        double radiusX,
        double radiusY,
        double startDegrees,
        double endDegrees,
        int segments = 28)
    {
        // At least 16 segments are used, with both ends included. The angle moves linearly, so an
        // endDegrees below startDegrees traces the arc backwards; 0 to 90 with 16 segments steps
        // by 5.625 degrees.
        segments = Math.Max(16, segments);
        var points = new List<Point>();
        for (int index = 0; index <= segments; index++)
        {
            double ratio = (double)index / segments;
            double degrees = startDegrees + (endDegrees - startDegrees) * ratio;
            double radians = degrees * Math.PI / 180;
            points.Add(new Point(centerX + Math.Cos(radians) * radiusX,
                centerY + Math.Sin(radians) * radiusY));
        }
        return points;
    }

    internal static List<Point> CreateBoardCatmullRomPoints(
        (double X, double Y)[] controlPoints)
    {
        // With fewer than three control points there is nothing to blend, so they come back as a
        // plain polyline.
        if (controlPoints.Length < 3)
            return ToQuadraticPoints(controlPoints);

        var points = new List<Point>();
        const int stepsPerSegment = 7;
        for (int segment = 0; segment < controlPoints.Length - 1; segment++)
        {
            // At the first and last segments the missing neighbour is the endpoint itself, so the
            // curve still starts and ends exactly on the outer control points.
            var p0 = controlPoints[Math.Max(0, segment - 1)];
            var p1 = controlPoints[segment];
            var p2 = controlPoints[segment + 1];
            var p3 = controlPoints[Math.Min(controlPoints.Length - 1, segment + 2)];

            // After the first segment, step 0 is skipped because it equals the previous segment's
            // last point. Four control points give 8 + 7 + 7 = 22 points.
            for (int step = segment == 0 ? 0 : 1; step <= stepsPerSegment; step++)
            {
                double ratio = step / (double)stepsPerSegment;
                double ratio2 = ratio * ratio;
                double ratio3 = ratio2 * ratio;
                // A ratio of 0 yields p1 and a ratio of 1 yields p2, so the curve passes through
                // every control point.
                double x = 0.5 * (
                    2 * p1.X
                    + (-p0.X + p2.X) * ratio
                    + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * ratio2
                    + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * ratio3);
                double y = 0.5 * (
                    2 * p1.Y
                    + (-p0.Y + p2.Y) * ratio
                    + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * ratio2
                    + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * ratio3);
                points.Add(new Point(x, y));
            }
        }
        return points;
    }

    /// <summary>
    /// The endpoints come back unchanged as a tuple.
    /// </summary>
    internal static (double X1, double Y1, double X2, double Y2) CreateLinearDimensionGeometry(
        double x1, double y1, double x2, double y2)
        => (x1, y1, x2, y2);

    /// <summary>
    /// An id not seen before becomes its own root. Path compression then points every id visited on
    /// the way directly at the root.
    /// </summary>
    private static string FindAssemblyCheckRoot(string id, ref AssemblyCheckDisjointSet parents)
    {
        if (!parents.parent.TryGetValue(id, out string? parent))
        {
            parents.parent[id] = id;
            return id;
        }
        if (!string.Equals(parent, id, StringComparison.Ordinal))
            parents.parent[id] = FindAssemblyCheckRoot(parent, ref parents);
        return parents.parent[id];
    }

    private static void UnionAssemblyCheckParents(string left, string right, ref AssemblyCheckDisjointSet parents)
    {
        // Blank ids or ids not yet registered through the find helper are ignored, so a union
        // never adds entries. When the roots differ, the right root is hung under the left.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)
            || !parents.parent.ContainsKey(left) || !parents.parent.ContainsKey(right))
            return;
        string leftRoot = FindAssemblyCheckRoot(left, ref parents);
        string rightRoot = FindAssemblyCheckRoot(right, ref parents);
        if (!string.Equals(leftRoot, rightRoot, StringComparison.Ordinal))
            parents.parent[rightRoot] = leftRoot;
    }

    // Parent links of the union-find used by the two helpers above.
    private struct AssemblyCheckDisjointSet
    {
        /// <summary>
        /// Maps each id to its parent, and a root maps to itself. It must be assigned before either
        /// helper runs.
        /// </summary>
        public Dictionary<string, string> parent;
    }

    private readonly record struct InterfaceResolutionPreset(
        string Id, string Label, double Width, double Height);
    private sealed record AssemblyCheckFeature(
        WorkspaceItem Item,
        AssemblyCheckFeatureKind Kind,
        Point Start,
        Point End,
        Point Center,
        double ThicknessSize,
        double SpanSize,
        string Label,
        bool IsFromSelectedItem,
        AssemblyCheckFeatureGender Gender);
    /// <summary>
    /// The group lists, pair key, decision flag and number default to null, null, null, false and
    /// 0, so a row for a single feature needs only the first five values.
    /// </summary>
    private sealed record AssemblyCheckRow(
        AssemblyCheckState State,
        string Title,
        string Detail,
        AssemblyCheckFeature? Feature,
        AssemblyCheckFeature? Match,
        IReadOnlyList<AssemblyCheckFeature>? FeatureGroup = null,
        IReadOnlyList<AssemblyCheckFeature>? MatchGroup = null,
        string? PairKey = null,
        bool CanUserDecide = false,
        int PairNumber = 0);
}
