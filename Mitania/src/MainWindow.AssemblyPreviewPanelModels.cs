/*
 * Decides in 2D whether a smaller piece lies on a larger panel and builds WPF 3D models for panels
 * and surface marks. Low-level helpers supply the geometry: bounds, even-odd point-in-polygon,
 * squared point-to-segment distance and segment intersection. The placement tests combine them
 * with area and size ratios to choose whether a feature becomes a closed hole, a surface mark, or
 * is suppressed. The model builders clean each outline and extrude it between two Z planes. They
 * then attach plywood-style materials, with panel edges split into coloured layers. Nothing here
 * keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using SkBlendMode = SkiaSharp.SKBlendMode;
using SkPath = SkiaSharp.SKPath;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Treats a feature as on the owner only if it has under 55% of the owner's area and its bounds
    /// meet the owner bounds grown by a tolerance. Its centre, a vertex or an edge must also lie
    /// inside or near the owner outline. Features whose longest side exceeds 82% of the owner's
    /// longest side are rejected.
    /// </summary>
    private static bool IsAssemblyPreviewFeatureProbablyOnPanel(
        AssemblyPreviewPanel3D feature,
        AssemblyPreviewPanel3D owner)
    {
        if (feature.Outline.Count < 3 || owner.Outline.Count < 3)
        {
            return false;
        }

        var ownerArea = Math.Abs(SignedPolygonArea(owner.Outline));
        var featureArea = Math.Abs(SignedPolygonArea(feature.Outline));
        if (ownerArea <= 0.01d || featureArea <= 0.01d || featureArea >= ownerArea * 0.55d)
        {
            return false;
        }

        var featureBounds = GetBoundsFromPointsStatic(feature.Outline);
        if (featureBounds.IsEmpty || owner.Bounds.IsEmpty)
        {
            return false;
        }

        // The tolerance is 3.5% of the square root of the owner area, clamped to 0.75–6. Area 400
        // gives 0.7, raised to 0.75; area 10000 gives 3.5; area 40000 gives 7, capped at 6.
        var tolerance = Math.Max(0.75d, Math.Min(6d, Math.Sqrt(ownerArea) * 0.035d));
        // Rect is a struct, so inflating this copy leaves owner.Bounds unchanged.
        var inflatedOwnerBounds = owner.Bounds;
        inflatedOwnerBounds.Inflate(tolerance, tolerance);
        if (!inflatedOwnerBounds.IntersectsWith(featureBounds))
        {
            return false;
        }

        var featureCenter = new Point(featureBounds.Left + featureBounds.Width / 2d, featureBounds.Top + featureBounds.Height / 2d);
        var centerOnPanel = IsPointInsidePreviewPolygon(featureCenter, owner.Outline) ||
                            IsPointNearPreviewPolygonEdge(featureCenter, owner.Outline, tolerance);
        var pointsOnPanel = feature.Outline.Count(point =>
            IsPointInsidePreviewPolygon(point, owner.Outline) ||
            IsPointNearPreviewPolygonEdge(point, owner.Outline, tolerance));
        var edgeTouchesPanel = false;
        for (var index = 0; index < feature.Outline.Count; index++)
        {
            var a = feature.Outline[index];
            // The modulo wraps the last vertex to the first, so the closing edge is tested too.
            var b = feature.Outline[(index + 1) % feature.Outline.Count];
            if (IsAssemblyPreviewSegmentNearOrCrossingPolygon(a, b, owner.Outline, tolerance))
            {
                edgeTouchesPanel = true;
                break;
            }
        }

        if (!centerOnPanel && pointsOnPanel == 0 && !edgeTouchesPanel)
        {
            return false;
        }

        var featureMaxDimension = Math.Max(featureBounds.Width, featureBounds.Height);
        var ownerMaxDimension = Math.Max(owner.Bounds.Width, owner.Bounds.Height);
        // Rejects long, thin features even when their area is small: with a 100 by 50 owner, any
        // feature longer than 82 fails.
        if (ownerMaxDimension > 0.001d && featureMaxDimension > ownerMaxDimension * 0.82d)
        {
            return false;
        }

        // The vertex threshold uses integer division with a floor of 1. A triangle needs one
        // vertex on the panel, and an 8-point outline needs four.
        return centerOnPanel || pointsOnPanel >= Math.Max(1, feature.Outline.Count / 2) || edgeTouchesPanel;
    }

    /// <summary>
    /// A segment counts when its midpoint is inside or within tolerance of an outline edge, or when
    /// it intersects any polygon edge, including the closing one.
    /// </summary>
    private static bool IsAssemblyPreviewSegmentNearOrCrossingPolygon(
        Point a,
        Point b,
        IReadOnlyList<Point> polygon,
        double tolerance)
    {
        if (polygon.Count < 2)
        {
            return false;
        }

        var midpoint = new Point((a.X + b.X) * 0.5d, (a.Y + b.Y) * 0.5d);
        if (IsPointInsidePreviewPolygon(midpoint, polygon) || IsPointNearPreviewPolygonEdge(midpoint, polygon, tolerance))
        {
            return true;
        }

        for (var index = 0; index < polygon.Count; index++)
        {
            var c = polygon[index];
            var d = polygon[(index + 1) % polygon.Count];
            if (SegmentsIntersect2D(a, b, c, d))
            {
                return true;
            }
        }

        return false;
    }

    private static bool CanUseAssemblyPreviewFeatureAsClosedHole(
        AssemblyPreviewPanel3D feature,
        AssemblyPreviewPanel3D owner)
    {
        // Only cut pieces can become holes.
        if (feature.Item.Operation != OperationKind.Cut)
        {
            return false;
        }

        // Only owners matching one of these four names accept slot features. These owners also get
        // the looser placement test below.
        var ownerCanReceiveSlotFeatures =
            HasAssemblyPreviewPanelName(owner, "casetta - fronte", "casetta - retro", "casetta - lato sinistro", "casetta - lato destro");
        if (owner.Item.IsSlotItem && !ownerCanReceiveSlotFeatures)
        {
            return false;
        }

        // Ordinary owners require strict containment. The named owners may instead pass the
        // heuristic IsAssemblyPreviewFeatureProbablyOnPanel test.
        if (!IsAssemblyPreviewOutlineContainedInPanel(feature.Outline, owner.Outline, owner.Bounds) &&
            (!ownerCanReceiveSlotFeatures || !IsAssemblyPreviewFeatureProbablyOnPanel(feature, owner)))
        {
            return false;
        }

        var featureBounds = GetBoundsFromPointsStatic(feature.Outline);
        // The edge tolerance is 0.4% of the square root of the owner area, at least 0.12. An area
        // of 10000 gives 0.4.
        var edgeTolerance = Math.Max(0.12d, Math.Sqrt(Math.Abs(SignedPolygonArea(owner.Outline))) * 0.004d);
        // For ordinary owners, a cut with a vertex on the outline, or a bounds side level with an
        // owner bounds side, is refused as a closed hole.
        if (!ownerCanReceiveSlotFeatures)
        {
            var touchesOuterEdge = feature.Outline.Any(point => IsPointNearPreviewPolygonEdge(point, owner.Outline, edgeTolerance)) ||
                                   Math.Abs(featureBounds.Left - owner.Bounds.Left) <= edgeTolerance ||
                                   Math.Abs(featureBounds.Right - owner.Bounds.Right) <= edgeTolerance ||
                                   Math.Abs(featureBounds.Top - owner.Bounds.Top) <= edgeTolerance ||
                                   Math.Abs(featureBounds.Bottom - owner.Bounds.Bottom) <= edgeTolerance;
            if (touchesOuterEdge)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A surface mark may cover up to 65% of the owner's area, looser than the 55% used for holes.
    /// It passes if its bounds centre is inside or near the outline, or if the probable-on-panel
    /// test accepts it.
    /// </summary>
    private static bool CanUseAssemblyPreviewFeatureAsSurfaceMark(
        AssemblyPreviewPanel3D feature,
        AssemblyPreviewPanel3D owner)
    {
        if (feature.Outline.Count < 3)
        {
            return false;
        }

        var ownerArea = Math.Abs(SignedPolygonArea(owner.Outline));
        var featureArea = Math.Abs(SignedPolygonArea(feature.Outline));
        if (ownerArea <= 0.01d || featureArea <= 0.01d || featureArea >= ownerArea * 0.65d)
        {
            return false;
        }

        var featureBounds = GetBoundsFromPointsStatic(feature.Outline);
        if (featureBounds.IsEmpty || owner.Bounds.IsEmpty)
        {
            return false;
        }

        var tolerance = Math.Max(0.75d, Math.Min(6d, Math.Sqrt(ownerArea) * 0.035d));
        var inflatedOwnerBounds = owner.Bounds;
        inflatedOwnerBounds.Inflate(tolerance, tolerance);
        if (!inflatedOwnerBounds.IntersectsWith(featureBounds))
        {
            return false;
        }

        var center = new Point(featureBounds.Left + featureBounds.Width / 2d, featureBounds.Top + featureBounds.Height / 2d);
        return IsPointInsidePreviewPolygon(center, owner.Outline) ||
               IsPointNearPreviewPolygonEdge(center, owner.Outline, tolerance) ||
               IsAssemblyPreviewFeatureProbablyOnPanel(feature, owner);
    }

    /// <summary>
    /// Returns true to drop a feature, with rules applied in this order. Structural joints always
    /// keep it. Any slot data always drops it, as does a near-zero area. A lone piece with no
    /// sizeable other panel is kept. Otherwise the feature is dropped when it is small relative to
    /// the largest other panel.
    /// </summary>
    private static bool ShouldSuppressAssemblyPreviewLooseFeature(
        AssemblyPreviewPanel3D candidateFeature,
        IReadOnlyList<AssemblyPreviewPanel3D> rawPanels)
    {
        if (HasAssemblyPreviewStructuralJoints(candidateFeature.Item))
        {
            return false;
        }

        if (candidateFeature.Item.IsSlotItem ||
            !string.IsNullOrWhiteSpace(candidateFeature.Item.SlotGroupId) ||
            !string.IsNullOrWhiteSpace(candidateFeature.Item.SlotAnchorItemId) ||
            candidateFeature.Item.SlotTargetSide.HasValue)
        {
            return true;
        }

        var featureArea = Math.Abs(SignedPolygonArea(candidateFeature.Outline));
        if (featureArea <= 0.01d)
        {
            return true;
        }

        // Comparing Item by reference excludes every panel built from the candidate's own item.
        // DefaultIfEmpty supplies 0 so Max does not throw when there are no other panels.
        var largestOtherArea = rawPanels
            .Where(panel => !ReferenceEquals(panel.Item, candidateFeature.Item))
            .Select(panel => Math.Abs(SignedPolygonArea(panel.Outline)))
            .DefaultIfEmpty(0d)
            .Max();
        if (largestOtherArea <= 0.01d)
        {
            return false;
        }

        var featureBounds = GetBoundsFromPointsStatic(candidateFeature.Outline);
        var featureMaxDimension = Math.Max(featureBounds.Width, featureBounds.Height);
        var largestOtherDimension = rawPanels
            .Where(panel => !ReferenceEquals(panel.Item, candidateFeature.Item))
            .Select(panel => Math.Max(panel.Bounds.Width, panel.Bounds.Height))
            .DefaultIfEmpty(0d)
            .Max();
        // Either ratio is enough to drop the feature. With a largest other area of 1000, an area
        // of 250 is dropped. An area of 400 is still dropped if its longest side is 40 against
        // 100, since 40 is at most 45.
        return featureArea <= largestOtherArea * 0.28d || featureMaxDimension <= largestOtherDimension * 0.45d;
    }

    /// <summary>
    /// Containment needs four things. All four inner bounds corners must be within the outer
    /// bounds. The inner bounds centre must be inside the outer polygon. All vertices but one, and
    /// never fewer than 3, must be inside or within 0.08 of an edge.
    /// </summary>
    private static bool IsAssemblyPreviewOutlineContainedInPanel(
        IReadOnlyList<Point> inner,
        IReadOnlyList<Point> outer,
        Rect outerBounds)
    {
        if (inner.Count < 3 || outer.Count < 3 || outerBounds.IsEmpty)
        {
            return false;
        }

        var innerBounds = GetBoundsFromPointsStatic(inner);
        if (innerBounds.IsEmpty ||
            !outerBounds.Contains(innerBounds.TopLeft) ||
            !outerBounds.Contains(innerBounds.TopRight) ||
            !outerBounds.Contains(innerBounds.BottomLeft) ||
            !outerBounds.Contains(innerBounds.BottomRight))
        {
            return false;
        }

        var innerCenter = new Point(
            innerBounds.Left + innerBounds.Width / 2d,
            innerBounds.Top + innerBounds.Height / 2d);
        if (!IsPointInsidePreviewPolygon(innerCenter, outer))
        {
            return false;
        }

        var pointsOnPanel = inner.Count(point =>
            IsPointInsidePreviewPolygon(point, outer) ||
            IsPointNearPreviewPolygonEdge(point, outer, 0.08));
        // A 4-point outline needs 3 vertices on the panel; a 10-point outline needs 9.
        return pointsOnPanel >= Math.Max(3, inner.Count - 1);
    }

    /// <summary>
    /// Returns Rect.Empty only for no points. A single point, or collinear points, give a
    /// zero-width or zero-height rect that is not empty, so IsEmpty checks in callers still pass.
    /// </summary>
    private static Rect GetBoundsFromPointsStatic(IReadOnlyList<Point> points)
    {
        if (points.Count == 0)
        {
            return Rect.Empty;
        }

        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    private static bool IsPointNearPreviewPolygonEdge(Point point, IReadOnlyList<Point> polygon, double tolerance)
    {
        if (polygon.Count < 2)
        {
            return false;
        }

        // Comparing squared values avoids a square root for each edge.
        var toleranceSquared = tolerance * tolerance;
        for (var index = 0; index < polygon.Count; index++)
        {
            var a = polygon[index];
            var b = polygon[(index + 1) % polygon.Count];
            if (DistancePointToSegmentSquared(point, a, b) <= toleranceSquared)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses an even-odd ray cast toward +X, flipping inside at each edge crossing to the right of
    /// the point. An edge is taken only when its ends lie on opposite sides of point.Y, so
    /// horizontal edges are skipped and the division never sees a zero denominator. Points exactly
    /// on the boundary can fall either way, which is why callers pair this with the near-edge test.
    /// An empty polygon yields false.
    /// </summary>
    private static bool IsPointInsidePreviewPolygon(Point point, IReadOnlyList<Point> polygon)
    {
        var inside = false;
        var count = polygon.Count;
        for (int index = 0, previous = count - 1; index < count; previous = index++)
        {
            var current = polygon[index];
            var prior = polygon[previous];
            var crosses = (current.Y > point.Y) != (prior.Y > point.Y);
            if (!crosses)
            {
                continue;
            }

            var xIntersection = prior.X + (point.Y - prior.Y) * (current.X - prior.X) / (current.Y - prior.Y);
            if (point.X < xIntersection)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Collinear cases come first: a near-zero orientation with the point inside the other
    /// segment's box counts as touching. Otherwise the segments cross only if each one's endpoints
    /// lie on opposite sides of the other.
    /// </summary>
    private static bool SegmentsIntersect2D(Point a, Point b, Point c, Point d)
    {
        var o1 = Orientation2D(a, b, c);
        var o2 = Orientation2D(a, b, d);
        var o3 = Orientation2D(c, d, a);
        var o4 = Orientation2D(c, d, b);

        const double epsilon = 1e-6;
        if (Math.Abs(o1) <= epsilon && IsPointOnSegment2D(c, a, b)) return true;
        if (Math.Abs(o2) <= epsilon && IsPointOnSegment2D(d, a, b)) return true;
        if (Math.Abs(o3) <= epsilon && IsPointOnSegment2D(a, c, d)) return true;
        if (Math.Abs(o4) <= epsilon && IsPointOnSegment2D(b, c, d)) return true;

        // Orientation values of exactly zero count as not positive here. Collinear cases that were
        // not on-segment fall through to this test.
        return (o1 > 0d) != (o2 > 0d) && (o3 > 0d) != (o4 > 0d);
    }

    private static double Orientation2D(Point a, Point b, Point c)
    {
        // Returns the cross product of b minus a with c minus a. Its sign tells which side of line
        // ab point c is on, and zero means collinear.
        return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    }

    /// <summary>
    /// Only checks the bounding box with a small slack. That is enough because SegmentsIntersect2D
    /// calls it only after the orientation shows the three points are collinear.
    /// </summary>
    private static bool IsPointOnSegment2D(Point point, Point a, Point b)
    {
        const double epsilon = 1e-6;
        return point.X >= Math.Min(a.X, b.X) - epsilon &&
               point.X <= Math.Max(a.X, b.X) + epsilon &&
               point.Y >= Math.Min(a.Y, b.Y) - epsilon &&
               point.Y <= Math.Max(a.Y, b.Y) + epsilon;
    }

    private static double DistancePointToSegmentSquared(Point point, Point a, Point b)
    {
        var ab = b - a;
        var lengthSquared = ab.X * ab.X + ab.Y * ab.Y;
        // A near-zero-length segment is treated as the point a, which also avoids dividing by zero
        // below.
        if (lengthSquared <= 1e-7)
        {
            var pointToA = point - a;
            return pointToA.X * pointToA.X + pointToA.Y * pointToA.Y;
        }

        var ap = point - a;
        // Clamping t to 0–1 keeps the nearest point on the segment. For a at (0,0), b at (10,0)
        // and point (15,3), t is 1.5, clamped to 1. The projection is then (10,0), giving a
        // squared distance of 25 + 9 = 34.
        var t = Math.Clamp((ap.X * ab.X + ap.Y * ab.Y) / lengthSquared, 0d, 1d);
        var projection = new Point(a.X + ab.X * t, a.Y + ab.Y * t);
        var delta = point - projection;
        return delta.X * delta.X + delta.Y * delta.Y;
    }

    private static List<Point> CleanPreviewOutline(IReadOnlyList<Point> points)
    {
        var cleaned = new List<Point>();
        foreach (var point in points)
        {
            // Drops consecutive points within 0.001 of the last kept point.
            if (cleaned.Count == 0 || Distance2D(cleaned[^1], point) > 0.001d)
            {
                cleaned.Add(point);
            }
        }

        // Drops a repeated closing point, so the outline is implicitly closed.
        if (cleaned.Count > 1 && Distance2D(cleaned[0], cleaned[^1]) <= 0.001d)
        {
            cleaned.RemoveAt(cleaned.Count - 1);
        }

        var changed = true;
        // Removes one vertex per pass whose CrossPreview magnitude with its neighbours is at most
        // 0.0001. The scan restarts after each removal because the indices shift. It stops when no
        // vertex qualifies or fewer than 3 remain.
        while (changed && cleaned.Count >= 3)
        {
            changed = false;
            for (var index = 0; index < cleaned.Count; index++)
            {
                var previous = cleaned[(index - 1 + cleaned.Count) % cleaned.Count];
                var current = cleaned[index];
                var next = cleaned[(index + 1) % cleaned.Count];
                var cross = Math.Abs(CrossPreview(previous, current, next));
                var edgeLength = Distance2D(previous, current) + Distance2D(current, next);
                if (cross <= 0.0001d && edgeLength > 0.001d)
                {
                    cleaned.RemoveAt(index);
                    changed = true;
                    break;
                }
            }
        }

        return cleaned;
    }

    private GeometryModel3D? CreateAssemblyPreviewSurfaceFeatureModel(
        IReadOnlyList<IReadOnlyList<Point>> outlines,
        Point origin,
        double thickness)
    {
        if (outlines.Count == 0)
        {
            return null;
        }

        var geometry = new MeshGeometry3D();
        // The caps sit 0.07 beyond each half-thickness. For a thickness of 4, the top is at 2.07
        // and the bottom at -2.07, just outside both faces of a panel of the same thickness. Only
        // the two caps are built, with no side walls.
        var offset = thickness / 2d + 0.07d;
        var minZ = -thickness / 2d - 0.07d;

        foreach (var rawOutline in outlines)
        {
            var outline = CleanPreviewOutline(rawOutline);
            if (outline.Count < 3 || Math.Abs(SignedPolygonArea(outline)) <= 0.001d)
            {
                continue;
            }

            var topIndices = new List<int>();
            var bottomIndices = new List<int>();
            foreach (var point in outline)
            {
                // Each outline vertex is added twice, top and bottom. Both index lists share the
                // outline's order, so a triangle's A, B and C map onto either cap.
                topIndices.Add(AddMeshPoint(geometry, ToPreviewPoint3D(point, origin, offset)));
                bottomIndices.Add(AddMeshPoint(geometry, ToPreviewPoint3D(point, origin, minZ)));
            }

            var triangles = TriangulatePreviewPolygon(outline);
            // If triangulation yields nothing, CreatePreviewFanFallback supplies the triangles
            // instead.
            if (triangles.Count == 0)
            {
                triangles = CreatePreviewFanFallback(outline);
            }

            var polygonArea = SignedPolygonArea(outline);
            // The winding is chosen from the sign of the outline area. The top and bottom caps
            // always get opposite winding from each other, whichever way the source runs.
            var sourceIsClockwise = polygonArea < 0d;
            foreach (var triangle in triangles)
            {
                if (sourceIsClockwise)
                {
                    AddTriangle(geometry, topIndices[triangle.A], topIndices[triangle.B], topIndices[triangle.C]);
                    AddTriangle(geometry, bottomIndices[triangle.A], bottomIndices[triangle.C], bottomIndices[triangle.B]);
                }
                else
                {
                    AddTriangle(geometry, topIndices[triangle.A], topIndices[triangle.C], topIndices[triangle.B]);
                    AddTriangle(geometry, bottomIndices[triangle.A], bottomIndices[triangle.B], bottomIndices[triangle.C]);
                }
            }
        }

        // Returns null when every outline was skipped, so callers must handle a missing model.
        if (geometry.Positions.Count == 0 || geometry.TriangleIndices.Count == 0)
        {
            return null;
        }

        var materialGroup = new MaterialGroup();
        materialGroup.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(225, 70, 38, 18))));
        materialGroup.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(54, 34, 18, 8))));
        // BackMaterial reuses the same material, so the mark looks the same from either side.
        return new GeometryModel3D(geometry, materialGroup)
        {
            BackMaterial = materialGroup,
        };
    }

    private Model3D? CreateAssemblyPreviewPanelModel(
        AssemblyPreviewPanel3D panel,
        Point origin,
        double thickness,
        int index)
    {
        var outline = panel.Outline;
        if (outline.Count < 3)
        {
            return null;
        }

        var geometry = new MeshGeometry3D();
        var halfT = thickness / 2d;
        var minZ = -halfT;
        // AddAssemblyPreviewPanelFacesWithHoles builds the faces between minZ and halfT, given the
        // panel's holes.
        AddAssemblyPreviewPanelFacesWithHoles(geometry, outline, panel.Holes, origin, halfT, minZ);

        var group = new Model3DGroup();
        var faceMaterial = CreateAssemblyPreviewPlywoodSurfaceMaterial(index);
        var model = new GeometryModel3D(geometry, faceMaterial)
        {
            BackMaterial = faceMaterial,
        };
        group.Children.Add(model);

        var layerCount = GetAssemblyPreviewPlywoodLayerCount(thickness);
        var layerThickness = thickness / layerCount;
        // The side walls are split into stacked layers, each its own model with its own material.
        for (var layer = 0; layer < layerCount; layer++)
        {
            var layerMinZ = minZ + layer * layerThickness;
            // The last layer ends exactly at halfT rather than an accumulated sum, so rounding
            // cannot leave a gap at the top face.
            var layerMaxZ = layer == layerCount - 1 ? halfT : layerMinZ + layerThickness;
            var edgeGeometry = new MeshGeometry3D();
            AddAssemblyPreviewContourWalls(edgeGeometry, outline, origin, layerMaxZ, layerMinZ, false);
            foreach (var hole in panel.Holes)
            {
                // Hole walls are built with reverse set, unlike the outer contour.
                AddAssemblyPreviewContourWalls(edgeGeometry, hole, origin, layerMaxZ, layerMinZ, reverse: true);
            }

            // A layer is skipped when no wall geometry was produced for it.
            if (edgeGeometry.Positions.Count == 0)
            {
                continue;
            }

            var edgeMaterial = CreateAssemblyPreviewPlywoodEdgeMaterial(layer, layerCount);
            var edgeModel = new GeometryModel3D(edgeGeometry, edgeMaterial)
            {
                BackMaterial = edgeMaterial,
            };
            group.Children.Add(edgeModel);
        }

        return group;
    }

    /// <summary>
    /// Combines the face brush with a faint emissive tint and a weak specular highlight of power
    /// 10.
    /// </summary>
    private static Material CreateAssemblyPreviewPlywoodSurfaceMaterial(int index)
    {
        var group = new MaterialGroup();
        group.Children.Add(new DiffuseMaterial(CreateAssemblyPreviewPlywoodFaceBrush(index)));
        group.Children.Add(new EmissiveMaterial(
            new SolidColorBrush(Color.FromArgb(6, 245, 226, 190))));
        group.Children.Add(new SpecularMaterial(
            new SolidColorBrush(Color.FromArgb(24, 255, 238, 205)),
            10d));
        return group;
    }

    /// <summary>
    /// Tries to load the packaged plywood image as a brush. On any exception it draws a fallback
    /// pattern instead. The index only matters in the fallback, where even and odd indices get
    /// slightly different base colours.
    /// </summary>
    private static Brush CreateAssemblyPreviewPlywoodFaceBrush(int index)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(
                "pack://application:,,,/Assets/Materials/plywood_face.png",
                UriKind.Absolute);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            // With a 0–1 viewport relative to the bounding box, one copy of the image spans each
            // face.
            var imageBrush = new ImageBrush(bitmap)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0d, 0d, 1d, 1d),
                ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                Stretch = Stretch.UniformToFill,
                Opacity = 1d,
            };
            imageBrush.Freeze();
            return imageBrush;
        }
        catch
        {
            var baseColor = index % 2 == 0
                ? Color.FromRgb(238, 213, 165)
                : Color.FromRgb(229, 201, 150);
            var ringColor = Color.FromArgb(55, 130, 93, 48);
            var drawingGroup = new DrawingGroup();
            drawingGroup.Children.Add(new GeometryDrawing(
                new SolidColorBrush(baseColor),
                null,
                new RectangleGeometry(new Rect(0d, 0d, 96d, 96d))));

            var ringPen = new Pen(new SolidColorBrush(ringColor), 0.8d);
            // The fallback tile is 96 by 96 with wavy vertical lines every 13 units from x = 8,
            // giving seven lines at 8, 21, 34, 47, 60, 73 and 86.
            for (var x = 8; x < 96; x += 13)
            {
                var figure = new PathFigure(
                    new Point(x, 0d),
                    new[]
                    {
                        new BezierSegment(new Point(x - 3d, 22d), new Point(x + 4d, 45d), new Point(x + 1d, 68d), true),
                        new BezierSegment(new Point(x - 2d, 78d), new Point(x + 2d, 88d), new Point(x, 96d), true),
                    },
                    false);
                drawingGroup.Children.Add(new GeometryDrawing(
                    null,
                    ringPen,
                    new PathGeometry(new[] { figure })));
            }

            // The 96-unit drawing is tiled in 72 by 72 absolute cells.
            var drawingBrush = new DrawingBrush(drawingGroup)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0d, 0d, 72d, 72d),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None,
            };
            drawingBrush.Freeze();
            return drawingBrush;
        }
    }

    private static Material CreateAssemblyPreviewPlywoodEdgeMaterial(int layerIndex, int layerCount)
    {
        // Odd interior layers get the darker colour and all others the lighter one. With 5 layers,
        // indices 1 and 3 are dark and 0, 2 and 4 are light.
        var edgeColor = layerIndex > 0 && layerIndex < layerCount - 1 && layerIndex % 2 == 1
            ? Color.FromRgb(64, 43, 25)
            : Color.FromRgb(118, 76, 36);
        // The outermost layers get a stronger emissive alpha, 130 against 90 for inner layers.
        var glueColor = layerIndex == 0 || layerIndex == layerCount - 1
            ? Color.FromArgb(130, 35, 24, 16)
            : Color.FromArgb(90, 30, 21, 14);
        var group = new MaterialGroup();
        group.Children.Add(new DiffuseMaterial(new SolidColorBrush(edgeColor)));
        group.Children.Add(new EmissiveMaterial(new SolidColorBrush(glueColor)));
        return group;
    }

    private static int GetAssemblyPreviewPlywoodLayerCount(double thickness)
    {
        // The layer count is 2.4 layers per unit of thickness. The
        // result is at least 5 before clamping.
        var layers = (int)Math.Round(Math.Max(5d, thickness * 2.4));
        // The count is clamped to 5–13, and an even result is raised by one, so it is always odd.
        // A thickness of 3 gives 7.2, rounded to 7. A thickness of 4 gives 10, made 11. A
        // thickness of 6 gives 14, capped at 13.
        layers = Math.Clamp(layers, 5, 13);
        return layers % 2 == 0 ? layers + 1 : layers;
    }
}
