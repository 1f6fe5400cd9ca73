/*
 * Builds WPF mesh geometry for the assembly preview and computes transformed bounding boxes of
 * preview models. A panel outline becomes front and back faces at two Z depths, plus side walls
 * along its contours. A face without holes is ear-clipped into triangles, with a fan as fallback.
 * A face with holes is instead covered by an axis-aligned grid of quads, keeping only cells inside
 * the outline and clear of every hole. Every vertex added here goes through ToPreviewPoint3D and
 * AddMeshPoint. Those two shift the point by the origin, flip Y and append a new, unshared
 * position with a matching texture coordinate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Strict interior test: a point that is inside but within 0.0001 of any edge counts as
        /// outside. This way a grid corner lying on a hole outline does not mark the cell as
        /// covered.
        /// </summary>
        private static bool AssemblyPreviewSimplePolygonContains(Point point, IReadOnlyList<Point> polygon) =>
            IsPointInsidePreviewPolygon(point, polygon) && !IsPointNearPreviewPolygonEdge(point, polygon, 0.0001);

        /// <summary>
        /// Inclusive test: a point within 0.0001 of an edge counts as inside even if the raw inside
        /// test rejects it. It is used for cell centres, so a cell whose centre lies on a hole
        /// outline is dropped.
        /// </summary>
        private static bool AssemblyPreviewSimplePolygonContainsWithBoundary(Point point, IReadOnlyList<Point> polygon) =>
            IsPointInsidePreviewPolygon(point, polygon) || IsPointNearPreviewPolygonEdge(point, polygon, 0.0001);

        /// <summary>
        /// Fills a holed face by cutting the outline's bounding box into rectangular cells and
        /// emitting a front/back quad pair for each cell that passes the outer and hole tests.
        /// Cells crossing a slanted or curved edge are dropped whole, so such edges come out as a
        /// fine staircase. Grid lines run through the vertex coordinates, so axis-aligned edges are
        /// reproduced exactly.
        /// </summary>
        private static void AddAssemblyPreviewPanelFacesWithHoles(MeshGeometry3D mesh, IReadOnlyList<Point> outer, IReadOnlyList<IReadOnlyList<Point>> holes, Point origin, double zFront, double zBack)
        {
            var cleanOuter = CleanPreviewOutline(outer);
            // Holes left with fewer than three points after cleaning are dropped; if none remain,
            // the plain triangulation below is used.
            var cleanHoles = holes
                .Select(hole => CleanPreviewOutline(hole))
                .Where(hole => hole.Count >= 3)
                .ToList();

            // Uses a 0.02 tolerance, 200 times the 0.0001 of the hole tests, so small rounding in
            // grid values does not shave cells off the panel edge.
            bool OuterContains(Point p)
            {
                // Sono ammessi anche i punti allineati al bordo della plancia.
                return IsPointInsidePreviewPolygon(p, cleanOuter)
                    || IsPointNearPreviewPolygonEdge(p, cleanOuter, 0.02);
            }

            if (cleanOuter.Count < 3)
                return;

            if (cleanHoles.Count == 0)
            {
                AddAssemblyPreviewSimplePolygonFaces(mesh, cleanOuter, origin, zFront, zBack);
                return;
            }

            var xs = BuildAssemblyPreviewFaceGridCoordinates(cleanOuter, cleanHoles, true);
            var ys = BuildAssemblyPreviewFaceGridCoordinates(cleanOuter, cleanHoles, false);

            // Empty bounds yield no grid lines; the face is then still drawn by plain
            // triangulation, without its holes.
            if (xs.Count < 2 || ys.Count < 2)
            {
                AddAssemblyPreviewSimplePolygonFaces(mesh, cleanOuter, origin, zFront, zBack);
                return;
            }

            for (int xi = 0; xi < xs.Count - 1; xi++)
            {
                double x0 = xs[xi];
                double x1 = xs[xi + 1];

                // Adjacent grid values within 0.0001 would give a sliver cell, so that column is
                // skipped; rows are treated the same way below.
                if (Math.Abs(x1 - x0) <= 0.0001)
                    continue;

                for (int yi = 0; yi < ys.Count - 1; yi++)
                {
                    double y0 = ys[yi];
                    double y1 = ys[yi + 1];

                    if (Math.Abs(y1 - y0) <= 0.0001)
                        continue;

                    var a = new Point(x0, y0);
                    var b = new Point(x1, y0);
                    var c = new Point(x1, y1);
                    var d = new Point(x0, y1);
                    var center = new Point((x0 + x1) * 0.5, (y0 + y1) * 0.5);

                    // All five sample points must be inside; testing only the centre would let a
                    // cell jut past a concave corner of the outline.
                    if (!OuterContains(center) || !OuterContains(a) || !OuterContains(b) ||
                        !OuterContains(c) || !OuterContains(d))
                    {
                        continue;
                    }

                    // A cell is dropped if any hole overlaps it in one of three ways: a sample
                    // point lies in the hole, a hole vertex lies strictly inside the cell, or a
                    // hole edge properly crosses a cell side.
                    bool insideHole = cleanHoles.Any(hole =>
                    {
                        // Corners use the strict test, so a cell that only shares its border with
                        // a hole is kept; the centre uses the inclusive test.
                        if (AssemblyPreviewSimplePolygonContainsWithBoundary(center, hole) ||
                            AssemblyPreviewSimplePolygonContains(a, hole) ||
                            AssemblyPreviewSimplePolygonContains(b, hole) ||
                            AssemblyPreviewSimplePolygonContains(c, hole) ||
                            AssemblyPreviewSimplePolygonContains(d, hole))
                        {
                            return true;
                        }

                        // Se un vertice del foro cade nella cella, la cella è scartata.
                        if (hole.Any(point =>
                                point.X > x0 + 0.0001 && point.X < x1 - 0.0001 &&
                                point.Y > y0 + 0.0001 && point.Y < y1 - 0.0001))
                        {
                            return true;
                        }

                        // Edge crossings catch a hole that passes through a cell without a vertex
                        // or cell corner inside it, such as a thin slot. Only strict crossings
                        // count, so a hole edge that touches the cell outline does not drop it.
                        for (int hi = 0; hi < hole.Count; hi++)
                        {
                            Point h0 = hole[hi];
                            // The index wraps to 0, so the closing edge from the last vertex back
                            // to the first is tested too.
                            Point h1 = hole[(hi + 1) % hole.Count];

                            if (LayerFillSegmentsProperlyIntersect(h0, h1, a, b) ||
                                LayerFillSegmentsProperlyIntersect(h0, h1, b, c) ||
                                LayerFillSegmentsProperlyIntersect(h0, h1, c, d) ||
                                LayerFillSegmentsProperlyIntersect(h0, h1, d, a))
                            {
                                return true;
                            }
                        }

                        return false;
                    });

                    if (insideHole)
                        continue;

                    // Each kept cell gets its own eight vertices; neighbouring cells share no
                    // positions.
                    AddAssemblyPreviewFaceQuad(mesh, a, b, c, d, origin, zFront, zBack);
                }
            }
        }

        /// <summary>
        /// Triangulates the cleaned outline once and reuses the same index triples for the front
        /// and back faces, choosing the winding from the outline's orientation.
        /// </summary>
        private static void AddAssemblyPreviewSimplePolygonFaces(
            MeshGeometry3D mesh,
            IReadOnlyList<Point> polygon,
            Point origin,
            double zFront,
            double zBack)
        {
            var clean = CleanPreviewOutline(polygon);

            if (clean.Count < 3)
                return;

            var front = new List<int>();
            var back = new List<int>();

            foreach (var p in clean)
            {
                // The two lists grow in step, so index k in either list is clean[k], which is the
                // numbering the triangulator returns.
                front.Add(AddMeshPoint(mesh, ToPreviewPoint3D(p, origin, zFront)));
                back.Add(AddMeshPoint(mesh, ToPreviewPoint3D(p, origin, zBack)));
            }

            var triangles = TriangulatePreviewPolygon(clean);

            if (triangles.Count == 0)
            {
                // A fan from vertex 0 is used when ear clipping returns nothing.
                triangles = CreatePreviewFanFallback(clean);
            }

            // With negative shoelace area, a,b,c already winds counter-clockwise seen from +Z once
            // ToPreviewPoint3D negates Y; the other orientation swaps b and c. Either way, front
            // triangles face +Z, WPF's counter-clockwise front side, and back triangles face the
            // reverse.
            bool clockwise = SignedPolygonArea(clean) < 0;

            foreach (var tri in triangles)
            {
                int a = tri.A;
                int b = tri.B;
                int c = tri.C;

                // Normale davanti.
                if (clockwise)
                {
                    AddTriangle(mesh, front[a], front[b], front[c]);
                    AddTriangle(mesh, back[a], back[c], back[b]);
                }
                else
                {
                    AddTriangle(mesh, front[a], front[c], front[b]);
                    AddTriangle(mesh, back[a], back[b], back[c]);
                }
            }
        }

        /// <summary>
        /// Emits one cell as two triangles per side. With a=(x0,y0) around to d=(x0,y1) and y0
        /// below y1, the cell runs counter-clockwise before the Y flip. The front therefore uses
        /// a,c,b order, matching the front winding of AddAssemblyPreviewSimplePolygonFaces.
        /// </summary>
        private static void AddAssemblyPreviewFaceQuad(
            MeshGeometry3D mesh,
            Point a,
            Point b,
            Point c,
            Point d,
            Point origin,
            double zFront,
            double zBack)
        {
            int f0 = AddMeshPoint(mesh, ToPreviewPoint3D(a, origin, zFront));
            int f1 = AddMeshPoint(mesh, ToPreviewPoint3D(b, origin, zFront));
            int f2 = AddMeshPoint(mesh, ToPreviewPoint3D(c, origin, zFront));
            int f3 = AddMeshPoint(mesh, ToPreviewPoint3D(d, origin, zFront));

            int b0 = AddMeshPoint(mesh, ToPreviewPoint3D(a, origin, zBack));
            int b1 = AddMeshPoint(mesh, ToPreviewPoint3D(b, origin, zBack));
            int b2 = AddMeshPoint(mesh, ToPreviewPoint3D(c, origin, zBack));
            int b3 = AddMeshPoint(mesh, ToPreviewPoint3D(d, origin, zBack));

            AddTriangle(mesh, f0, f2, f1);
            AddTriangle(mesh, f0, f3, f2);

            AddTriangle(mesh, b0, b1, b2);
            AddTriangle(mesh, b0, b2, b3);
        }

        /// <summary>
        /// Collects the ordered grid lines for one axis: every outline and hole vertex coordinate,
        /// the two bounds, and evenly spaced values between them.
        /// </summary>
        private static List<double> BuildAssemblyPreviewFaceGridCoordinates(
            IReadOnlyList<Point> outer,
            IReadOnlyList<List<Point>> holes,
            bool useX)
        {
            var b = GetBoundsFromPointsStatic(outer);

            if (b.IsEmpty)
                return new List<double>();

            double min = useX ? b.Left : b.Top;
            double max = useX ? b.Right : b.Bottom;

            // The 0.001 floor keeps a flat outline from giving a zero span.
            double size = Math.Max(0.001, max - min);

            // Griglia fine per curve e fori sottili.
            double targetStep = Math.Clamp(size / 42.0, 3.0, 12.0);

            // Values are ordered and merged through AssemblyPreviewDoubleComparer, so a vertex
            // coordinate equal to a subdivision value yields one line.
            var values = new SortedSet<double>(new AssemblyPreviewDoubleComparer());

            void Add(double value) => values.Add(value);

            foreach (var p in outer)
                Add(useX ? p.X : p.Y);

            foreach (var hole in holes)
            foreach (var p in hole)
                Add(useX ? p.X : p.Y);

            Add(min);
            Add(max);

            int segments = (int)Math.Ceiling(size / targetStep);
            // Only interior lines are added, since min and max are already present; for span 84
            // these are min+3 up to min+81.
            for (int i = 1; i < segments; i++)
                Add(min + (size * i / segments));

            return values.ToList();
        }

        /// <summary>
        /// Builds one rectangle between zFront and zBack for each contour edge, including the
        /// closing edge from the last point back to the first. reverse flips the winding of both
        /// triangles, so the caller picks which side of the wall is the front.
        /// </summary>
        private static void AddAssemblyPreviewContourWalls(
            MeshGeometry3D mesh,
            IReadOnlyList<Point> contour,
            Point origin,
            double zFront,
            double zBack,
            bool reverse)
        {
            if (contour.Count < 2)
                return;

            var clean = CleanPreviewOutline(contour);

            // A cleaned contour of exactly two points yields two walls over the same segment, one
            // in each direction.
            if (clean.Count < 2)
                return;

            int n = clean.Count;

            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;

                // Four fresh vertices per edge, shared with no neighbouring wall or face.
                int a0 = AddMeshPoint(mesh, ToPreviewPoint3D(clean[i], origin, zFront));
                int b0 = AddMeshPoint(mesh, ToPreviewPoint3D(clean[i], origin, zBack));
                int a1 = AddMeshPoint(mesh, ToPreviewPoint3D(clean[j], origin, zFront));
                int b1 = AddMeshPoint(mesh, ToPreviewPoint3D(clean[j], origin, zBack));

                if (!reverse)
                {
                    AddTriangle(mesh, a0, b0, b1);
                    AddTriangle(mesh, a0, b1, a1);
                }
                else
                {
                    AddTriangle(mesh, a0, b1, b0);
                    AddTriangle(mesh, a0, a1, b1);
                }
            }
        }

        /// <summary>
        /// Repeatedly clips the first vertex of the remaining ring whose corner turns with the
        /// outline and whose triangle holds no other remaining vertex. Each clip adds a triangle of
        /// indices into points. An empty result means that at some step no ear was found.
        /// </summary>
        private static List<(int A, int B, int C)> TriangulatePreviewPolygon(IReadOnlyList<Point> points)
        {
            // Ear clipping iterativo su poligono semplice.
            var result = new List<(int A, int B, int C)>();

            if (points.Count < 3)
                return result;

            var remaining = Enumerable.Range(0, points.Count).ToList();
            bool clockwise = SignedPolygonArea(points) < 0;

            int guard = points.Count * points.Count;

            while (remaining.Count > 3 && guard-- > 0)
            {
                bool clipped = false;

                for (int i = 0; i < remaining.Count; i++)
                {
                    // Neighbours come from the remaining ring, not the original list, with
                    // wrap-around at both ends.
                    int ia = remaining[(i - 1 + remaining.Count) % remaining.Count];
                    int ib = remaining[i];
                    int ic = remaining[(i + 1) % remaining.Count];

                    Point a = points[ia];
                    Point b = points[ib];
                    Point c = points[ic];

                    if (!IsPreviewConvex(a, b, c, clockwise))
                        continue;

                    // Vertices on the candidate's edges count as inside through the 0.001
                    // tolerance, so an ear touching another vertex is rejected.
                    bool hasPointInside = remaining.Any(idx =>
                        idx != ia && idx != ib && idx != ic &&
                        IsPointInsidePreviewTriangle(points[idx], a, b, c));

                    if (hasPointInside)
                        continue;

                    result.Add((ia, ib, ic));
                    remaining.RemoveAt(i);
                    clipped = true;
                    break;
                }

                // No ear could be clipped at this step, so the partial result is discarded rather
                // than returned.
                if (!clipped)
                {
                    result.Clear();
                    return result;
                }
            }

            // The last three indices form the final triangle; a three-point input yields only this
            // one.
            if (remaining.Count == 3)
                result.Add((remaining[0], remaining[1], remaining[2]));

            return result;
        }

        /// <summary>
        /// Fans from vertex 0: n points give n-2 triangles. For example, 5 points give (0,1,2),
        /// (0,2,3) and (0,3,4).
        /// </summary>
        private static List<(int A, int B, int C)> CreatePreviewFanFallback(IReadOnlyList<Point> points)
        {
            var result = new List<(int A, int B, int C)>();

            for (int i = 1; i < points.Count - 1; i++)
            {
                result.Add((0, i, i + 1));
            }

            return result;
        }

        /// <summary>
        /// The cross product of the incoming and outgoing edges must match the outline orientation.
        /// Values within 0.000001 of zero count as not convex, so collinear vertices are never
        /// clipped as ears.
        /// </summary>
        private static bool IsPreviewConvex(Point previous, Point current, Point next, bool clockwise)
        {
            double cross = ((current.X - previous.X) * (next.Y - current.Y)) -
                           ((current.Y - previous.Y) * (next.X - current.X));

            return clockwise ? cross < -0.000001 : cross > 0.000001;
        }

        /// <summary>
        /// Area test with doubled areas: the point is inside or on the triangle when the three
        /// sub-areas sum to the whole within 0.001. For a=(0,0), b=(4,0), c=(0,4) the whole is 16;
        /// point (1,1) gives 4+8+4=16, so it is inside, and point (5,5) gives 20+24+20=64, so it is
        /// outside.
        /// </summary>
        private static bool IsPointInsidePreviewTriangle(Point point, Point a, Point b, Point c)
        {
            double area = Math.Abs(CrossPreview(a, b, c));
            if (area < 0.000001)
                return false;

            double ab = Math.Abs(CrossPreview(point, a, b));
            double bc = Math.Abs(CrossPreview(point, b, c));
            double ca = Math.Abs(CrossPreview(point, c, a));

            return Math.Abs((ab + bc + ca) - area) <= 0.001;
        }

        /// <summary>
        /// Twice the signed area of a,b,c; the value is positive when c lies to the left of a→b
        /// with Y up.
        /// </summary>
        private static double CrossPreview(Point a, Point b, Point c)
        {
            return ((b.X - a.X) * (c.Y - a.Y)) - ((b.Y - a.Y) * (c.X - a.X));
        }

        /// <summary>
        /// Returns 0 for every thickness.
        /// </summary>
        private static double AssemblyPreviewJointPlaneZ(double thickness)
        {
            return 0.0;
        }

        private static Rect3D TransformAssemblyPreviewModelGeometryBounds(Model3D model)
        {
            return TransformAssemblyPreviewModelGeometryBounds(model, Transform3D.Identity);
        }

        /// <summary>
        /// Walks the model tree, composing each level's transform, and returns the axis-aligned box
        /// of all geometry in the caller's space. Null models, missing geometry and model kinds
        /// other than GeometryModel3D and Model3DGroup contribute Rect3D.Empty.
        /// </summary>
        private static Rect3D TransformAssemblyPreviewModelGeometryBounds(Model3D model, Transform3D parentTransform)
        {
            if (model == null)
                return Rect3D.Empty;

            var combinedTransform = CombineAssemblyPreviewTransforms(model.Transform, parentTransform);

            if (model is GeometryModel3D geometryModel)
            {
                var localBounds = geometryModel.Geometry?.Bounds ?? Rect3D.Empty;

                if (localBounds.IsEmpty)
                    return Rect3D.Empty;

                return TransformAssemblyPreviewBounds(localBounds, combinedTransform);
            }

            if (model is Model3DGroup group)
            {
                var total = Rect3D.Empty;

                foreach (var child in group.Children)
                {
                    var childBounds = TransformAssemblyPreviewModelGeometryBounds(child, combinedTransform);
                    UnionAssemblyPreviewBounds(ref total, childBounds);
                }

                return total;
            }

            return Rect3D.Empty;
        }

        /// <summary>
        /// Only the shared Transform3D.Identity instance counts as absent. When only one side is
        /// present, that transform is returned as is, without wrapping it in a new group.
        /// </summary>
        private static Transform3D CombineAssemblyPreviewTransforms(Transform3D localTransform, Transform3D parentTransform)
        {
            bool hasLocal = localTransform != null && !ReferenceEquals(localTransform, Transform3D.Identity);
            bool hasParent = parentTransform != null && !ReferenceEquals(parentTransform, Transform3D.Identity);

            if (!hasLocal && !hasParent)
                return Transform3D.Identity;

            if (!hasParent)
                return localTransform ?? Transform3D.Identity;

            if (!hasLocal)
                return parentTransform ?? Transform3D.Identity;

            // Ordine corretto: geometria locale del Model3D, poi transform del parent/group.
            var result = new Transform3DGroup();
            result.Children.Add(localTransform);
            result.Children.Add(parentTransform);
            return result;
        }

        /// <summary>
        /// An empty addition leaves target unchanged and an empty target is replaced outright, so a
        /// group whose children are all empty stays Empty.
        /// </summary>
        private static void UnionAssemblyPreviewBounds(ref Rect3D target, Rect3D addition)
        {
            if (addition.IsEmpty)
                return;

            if (target.IsEmpty)
            {
                target = addition;
                return;
            }

            target.Union(addition);
        }

        /// <summary>
        /// Transforms all eight corners and takes their axis-aligned box; after a rotation this box
        /// encloses the rotated one and is usually larger.
        /// </summary>
        private static Rect3D TransformAssemblyPreviewBounds(Rect3D bounds, Transform3D transform)
        {
            if (bounds.IsEmpty)
                return Rect3D.Empty;

            var p000 = new Point3D(bounds.X, bounds.Y, bounds.Z);
            var p100 = new Point3D(bounds.X + bounds.SizeX, bounds.Y, bounds.Z);
            var p010 = new Point3D(bounds.X, bounds.Y + bounds.SizeY, bounds.Z);
            var p001 = new Point3D(bounds.X, bounds.Y, bounds.Z + bounds.SizeZ);
            var p110 = new Point3D(bounds.X + bounds.SizeX, bounds.Y + bounds.SizeY, bounds.Z);
            var p101 = new Point3D(bounds.X + bounds.SizeX, bounds.Y, bounds.Z + bounds.SizeZ);
            var p011 = new Point3D(bounds.X, bounds.Y + bounds.SizeY, bounds.Z + bounds.SizeZ);
            var p111 = new Point3D(bounds.X + bounds.SizeX, bounds.Y + bounds.SizeY, bounds.Z + bounds.SizeZ);

            var points = new[] { p000, p100, p010, p001, p110, p101, p011, p111 };
            var result = Rect3D.Empty;

            foreach (var p in points)
            {
                var tp = transform.Transform(p);

                if (result.IsEmpty)
                {
                    // The first corner seeds a zero-size box so that later corners are unioned
                    // into it.
                    result = new Rect3D(tp, new Size3D(0, 0, 0));
                }
                else
                {
                    result.Union(tp);
                }
            }

            return result;
        }

        /// <summary>
        /// C# % keeps the dividend's sign, so 540 gives 180, 270 gives -90 and -270 gives 90;
        /// exactly 180 and -180 stay unchanged.
        /// </summary>
        private static double NormalizePreviewAngle(double angle)
        {
            angle %= 360.0;
            if (angle > 180.0)
                angle -= 360.0;
            else if (angle < -180.0)
                angle += 360.0;

            return angle;
        }

        /// <summary>
        /// Example: (110,40) with origin (100,50) becomes (10,10,z), since a larger 2D Y gives a
        /// lower 3D Y.
        /// </summary>
        private static Point3D ToPreviewPoint3D(Point point, Point origin, double z)
        {
            return new Point3D(
                point.X - origin.X,
                -(point.Y - origin.Y),
                z);
        }

        /// <summary>
        /// Appends a position and its texture coordinate together, keeping both collections the
        /// same length, and returns the new index; nothing is deduplicated. Texture coordinates are
        /// the position divided by 42, so (84,-42) maps to (2,-1).
        /// </summary>
        private static int AddMeshPoint(MeshGeometry3D mesh, Point3D point)
        {
            mesh.Positions.Add(point);
            mesh.TextureCoordinates.Add(new Point(point.X / 42.0, point.Y / 42.0));
            return mesh.Positions.Count - 1;
        }

        private static void AddTriangle(MeshGeometry3D mesh, int a, int b, int c)
        {
            mesh.TriangleIndices.Add(a);
            mesh.TriangleIndices.Add(b);
            mesh.TriangleIndices.Add(c);
        }

        /// <summary>
        /// Shoelace formula with wrap-around; positive for counter-clockwise order with Y up. The
        /// unit square (0,0),(1,0),(1,1),(0,1) gives 1 and the reverse order gives -1; fewer than
        /// three points give 0.
        /// </summary>
        private static double SignedPolygonArea(IReadOnlyList<Point> points)
        {
            double area = 0;

            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                var n = points[(i + 1) % points.Count];
                area += (p.X * n.Y) - (n.X * p.Y);
            }

            return area * 0.5;
        }

        private static double Distance2D(Point a, Point b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

    }
}
