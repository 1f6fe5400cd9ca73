/*
 * Reads an ASCII DXF as a list of group-code/value pairs and turns every SPLINE entity in its
 * ENTITIES section into a polyline in millimetres. ShouldHandleEntireDocument accepts a file only
 * if it is not binary, its header version is AC1012 or AC1014, and its ENTITIES section holds at
 * least one SPLINE and no other named entity. TryImport reads the file again, takes the unit scale
 * from $INSUNITS and splits ENTITIES into per-entity pair lists. Each SPLINE is sampled either as
 * a NURBS from its control points or as a Catmull-Rom curve through its fit points, then thinned
 * with Douglas–Peucker. Once every path is collected, Normalize moves all paths so X starts at
 * zero and flips Y about the highest point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Point = System.Windows.Point;

namespace Mitania;

/// <summary>
/// Parser complementare per DXF ASCII R12/R14 contenenti entità SPLINE.
/// Accetta anche omissioni tipiche dei file AutoCAD legacy/altimetrici:
/// fit point senza knot, knot/control point aggiuntivi e trailer parziali.
/// </summary>
internal static class LegacyDxfSplineFallback
{
    /// <summary>
    /// Shared tolerance for knot spans, weights, denominators and point equality; two points count
    /// as equal when X and Y each differ by no more than this.
    /// </summary>
    private const double Epsilon = 1e-7;
    /// <summary>
    /// Simplification runs on samples that are already scaled, so this deviation is in millimetres
    /// whatever the source units.
    /// </summary>
    private const double SimplifyToleranceMm = 0.025;
    /// <summary>
    /// Caps NURBS sampling, which otherwise takes 12 samples per control point with a floor of 64.
    /// </summary>
    private const int MaxSamples = 4096;

    /// <summary>
    /// Any exception, such as a missing or unreadable file, ends in false rather than propagating.
    /// </summary>
    public static bool ShouldHandleEntireDocument(string filePath)
    {
        try
        {
            // Sized to the file when it is shorter than 64 bytes, so Read never asks for more than
            // exists.
            var prefix = new byte[Math.Min(new FileInfo(filePath).Length, 64)];
            using (var stream = File.OpenRead(filePath))
            {
                _ = stream.Read(prefix, 0, prefix.Length);
            }
            if (Encoding.ASCII.GetString(prefix).StartsWith("AutoCAD Binary DXF", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Parses the whole file into pairs; header and entities are both searched in this one
            // list.
            var pairs = ReadPairs(filePath);
            var version = ReadAcadVersion(pairs);
            // A file with no HEADER section or no $ACADVER variable yields an empty string and is
            // rejected here.
            if (!version.Equals("AC1012", StringComparison.OrdinalIgnoreCase)
                && !version.Equals("AC1014", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!TryFindSection(pairs, "ENTITIES", out var start, out var end))
            {
                return false;
            }
            // Code 0 opens an entity. A blank entity name is ignored, and any other non-SPLINE
            // name rejects the whole document; for example, SPLINE, SPLINE, LINE returns false.
            var splineCount = 0;
            for (var index = start; index < end; index++)
            {
                if (pairs[index].Code != 0)
                {
                    continue;
                }
                var entityName = pairs[index].Value.Trim();
                if (entityName.Equals("SPLINE", StringComparison.OrdinalIgnoreCase))
                {
                    splineCount++;
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(entityName))
                {
                    return false;
                }
            }
            // An ENTITIES section that holds only blank or no entity names gives zero splines and
            // is rejected.
            return splineCount > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike ShouldHandleEntireDocument, this does not check the version and does not reject other
    /// entity types; non-SPLINE entities are read and then skipped.
    /// </summary>
    public static bool TryImport(
        string filePath,
        out DxfImportResult result,
        out string error)
    {
        // Both out values are assigned before any exit, so callers always get a non-null result
        // and error.
        result = new DxfImportResult();
        error = string.Empty;
        try
        {
            var prefix = new byte[Math.Min(new FileInfo(filePath).Length, 64)];
            using (var stream = File.OpenRead(filePath))
            {
                _ = stream.Read(prefix, 0, prefix.Length);
            }
            if (Encoding.ASCII.GetString(prefix).StartsWith("AutoCAD Binary DXF", StringComparison.OrdinalIgnoreCase))
            {
                error = "Il parser spline legacy supporta solo DXF ASCII.";
                return false;
            }

            var pairs = ReadPairs(filePath);
            if (!TryFindSection(pairs, "ENTITIES", out var start, out var end))
            {
                error = "Sezione ENTITIES non trovata.";
                return false;
            }

            // This scale multiplies every coordinate before sampling, so later tolerances and
            // Normalize work in millimetres.
            var (scale, unitName) = ResolveUnits(pairs);
            result.UnitScaleToMillimeters = scale;
            result.SourceUnits = unitName + " · DXF legacy";
            var importedSplines = 0;
            // The inner loop consumes every pair up to the next code 0, so the outer loop normally
            // lands on the next entity header; the code check only skips stray pairs before the
            // first entity.
            for (var index = start; index < end;)
            {
                if (pairs[index].Code != 0)
                {
                    index++;
                    continue;
                }
                var entityType = pairs[index].Value.Trim().ToUpperInvariant();
                index++;
                var data = new List<Pair>();
                while (index < end && pairs[index].Code != 0)
                {
                    data.Add(pairs[index]);
                    index++;
                }
                if (entityType != "SPLINE")
                {
                    continue;
                }
                if (TryImportSpline(data, scale, result))
                {
                    importedSplines++;
                }
            }
            // Fails when no SPLINE yielded a usable polyline, even if the section had several
            // SPLINE entities.
            if (importedSplines == 0 || result.Paths.Count == 0)
            {
                error = "Nel DXF legacy non sono presenti SPLINE importabili.";
                return false;
            }
            // Runs once after all splines so that every path shares the same origin and Y flip.
            Normalize(result);
            result.ImportedSourceEntityCount = importedSplines;
            return true;
        }
        catch (Exception exception)
        {
            // Discards any paths added before the exception so the caller never sees a half-built
            // result.
            result = new DxfImportResult();
            error = exception.GetType().Name + ": " + exception.Message;
            return false;
        }
    }

    private static bool TryImportSpline(
        IReadOnlyList<Pair> data,
        double unitScale,
        DxfImportResult result)
    {
        // Flag bit 1 (closed) and bit 2 (periodic) are both treated as a closed curve.
        var flags = FirstInt(data, 70, 0);
        // Defaults to cubic when code 71 is missing or unparseable; SampleNurbs later clamps it to
        // a usable range.
        var degree = FirstInt(data, 71, 3);
        var closed = (flags & 1) != 0 || (flags & 2) != 0;
        var layerName = FirstValue(data, 8) ?? "0";
        var sourceColor = ReadLegacyDxfEntityColor(data);
        // Unparseable knots and weights are dropped rather than kept as NaN, which can shorten the
        // knot list so it fails validation and is regenerated.
        var knots = Values(data, 40).Select(ParseDouble).Where(double.IsFinite).ToList();
        var weights = Values(data, 41).Select(ParseDouble).Where(double.IsFinite).ToList();
        // Only X and Y are read; control points use codes 10/20 and fit points use 11/21.
        var controlPoints = ReadPoints(data, 10, 20);
        var fitPoints = ReadPoints(data, 11, 21);

        List<Point> polyline;
        // Control points take priority; fit points are used only when fewer than two control
        // points exist.
        if (controlPoints.Count >= 2)
        {
            polyline = SampleNurbs(controlPoints, weights, knots, degree, closed, unitScale);
        }
        else if (fitPoints.Count >= 2)
        {
            polyline = SampleFitCurve(fitPoints, closed, unitScale);
        }
        else
        {
            return false;
        }
        // Drops non-finite samples and collapses neighbours closer than Epsilon before the closure
        // and count checks.
        polyline = RemoveConsecutiveDuplicates(polyline);
        // Il flag chiuso è applicato separatamente.
        if (closed && polyline.Count > 2 && AreClose(polyline[0], polyline[^1]))
        {
            polyline.RemoveAt(polyline.Count - 1);
        }
        // A closed path needs at least three distinct points and an open path at least two,
        // otherwise the spline is skipped.
        if (polyline.Count < (closed ? 3 : 2))
        {
            return false;
        }

        result.Paths.Add(new DxfImportedPath
        {
            Points = polyline,
            IsClosed = closed,
            SourceType = "SPLINE",
            SourceLayerName = layerName,
            SourceLayerColor = sourceColor
        });
        return true;
    }

    private static List<Point> SampleNurbs(
        IReadOnlyList<Point> controlPoints,
        IReadOnlyList<double> sourceWeights,
        IReadOnlyList<double> sourceKnots,
        int sourceDegree,
        bool closed,
        double unitScale)
    {
        var lastControlPoint = controlPoints.Count - 1;
        // Keeps the degree between 1 and count-1; for example, degree 3 with three control points
        // becomes 2, and degree 0 becomes 1.
        var degree = Math.Clamp(sourceDegree, 1, lastControlPoint);
        // A knot list of the wrong length, or one that is non-finite or decreasing, is replaced by
        // a clamped uniform vector.
        var knots = IsValidKnotVector(sourceKnots, controlPoints.Count, degree)
            ? sourceKnots.ToList()
            : CreateClampedUniformKnots(controlPoints.Count, degree);
        // The valid parameter range runs from knots[degree] to knots[count]; with four points,
        // degree 3 and knots 0,0,0,0,1,1,1,1, that is 0 to 1.
        var domainStart = knots[degree];
        var domainEnd = knots[lastControlPoint + 1];
        if (!double.IsFinite(domainStart)
            || !double.IsFinite(domainEnd)
            || domainEnd - domainStart <= Epsilon)
        {
            // An empty or non-finite range cannot be sampled, so the scaled control polygon is
            // returned without simplification.
            return controlPoints.Select(point =>
                new Point(point.X * unitScale, point.Y * unitScale)).ToList();
        }

        // A missing, non-finite or near-zero weight becomes 1, which makes that control point
        // non-rational.
        var weights = new double[controlPoints.Count];
        for (var index = 0; index < weights.Length; index++)
        {
            var value = index < sourceWeights.Count ? sourceWeights[index] : 1.0;
            weights[index] = double.IsFinite(value) && Math.Abs(value) > Epsilon
                ? value
                : 1.0;
        }

        // For example, 10 control points give 120 samples, 3 give 36 raised to 64, and 400 give
        // 4800 lowered to 4096.
        var pointCount = Math.Clamp(controlPoints.Count * 12, 64, MaxSamples);
        // A closed curve stops one step before domainEnd; an open curve adds one more sample at
        // domainEnd itself.
        var end = closed ? pointCount : pointCount + 1;
        var samples = new List<Point>(end);
        for (var sample = 0; sample < end; sample++)
        {
            var parameter = domainStart + ((domainEnd - domainStart) * sample / pointCount);
            if (!closed && sample == pointCount)
            {
                // Uses domainEnd exactly, because the division above can land a hair off it and
                // miss EvaluateNurbs's end case.
                parameter = domainEnd;
            }
            var point = EvaluateNurbs(
                controlPoints,
                weights,
                knots,
                degree,
                parameter,
                domainEnd);
            samples.Add(new Point(point.X * unitScale, point.Y * unitScale));
        }
        return Simplify(samples, SimplifyToleranceMm, closed);
    }

    /// <summary>
    /// Evaluates one point by the Cox–de Boor recursion: it starts from degree-0 step functions and
    /// raises them one order at a time, then forms the weighted rational average of the control
    /// points.
    /// </summary>
    private static Point EvaluateNurbs(
        IReadOnlyList<Point> controlPoints,
        IReadOnlyList<double> weights,
        IReadOnlyList<double> knots,
        int degree,
        double parameter,
        double domainEnd)
    {
        var lastControlPoint = controlPoints.Count - 1;
        var basis = new double[lastControlPoint + 1];
        // The half-open spans below give an all-zero basis at the very end of the range, so the
        // end parameter is pinned to the last control point.
        if (Math.Abs(parameter - domainEnd) <= Epsilon)
        {
            basis[lastControlPoint] = 1.0;
        }
        else
        {
            // Degree-0 basis is 1 only on the half-open span [knots[i], knots[i+1]) that contains
            // the parameter.
            for (var index = 0; index <= lastControlPoint; index++)
            {
                basis[index] = knots[index] <= parameter && parameter < knots[index + 1]
                    ? 1.0
                    : 0.0;
            }
            // Each pass blends neighbouring lower-order values; a zero-length span from repeated
            // knots adds nothing instead of dividing by zero.
            for (var order = 1; order <= degree; order++)
            {
                var next = new double[lastControlPoint + 1];
                for (var index = 0; index <= lastControlPoint; index++)
                {
                    var left = 0.0;
                    var leftDenominator = knots[index + order] - knots[index];
                    if (Math.Abs(leftDenominator) > Epsilon)
                    {
                        left = ((parameter - knots[index]) / leftDenominator) * basis[index];
                    }
                    var right = 0.0;
                    // Basis functions past the last control point are taken as zero, so the right
                    // term is skipped for the final index.
                    if (index + 1 <= lastControlPoint)
                    {
                        var rightDenominator = knots[index + order + 1] - knots[index + 1];
                        if (Math.Abs(rightDenominator) > Epsilon)
                        {
                            right = ((knots[index + order + 1] - parameter) / rightDenominator) * basis[index + 1];
                        }
                    }
                    next[index] = left + right;
                }
                basis = next;
            }
        }

        // Rational combination: each point is weighted by basis times weight and divided by their
        // sum.
        var denominator = 0.0;
        var x = 0.0;
        var y = 0.0;
        for (var index = 0; index <= lastControlPoint; index++)
        {
            var scale = basis[index] * weights[index];
            denominator += scale;
            x += scale * controlPoints[index].X;
            y += scale * controlPoints[index].Y;
        }
        // A near-zero weighted sum, when no span covers the parameter, falls back to the last
        // control point instead of dividing by zero.
        return Math.Abs(denominator) <= Epsilon
            ? controlPoints[^1]
            : new Point(x / denominator, y / denominator);
    }

    /// <summary>
    /// Uniform Catmull-Rom through the fit points, 16 samples per segment, so the curve passes
    /// through every fit point.
    /// </summary>
    private static List<Point> SampleFitCurve(
        IReadOnlyList<Point> fitPoints,
        bool closed,
        double unitScale)
    {
        // Two fit points form a straight segment; they are scaled and returned without sampling or
        // simplification.
        if (fitPoints.Count == 2)
        {
            return fitPoints.Select(point => new Point(point.X * unitScale, point.Y * unitScale)).ToList();
        }

        var samples = new List<Point>();
        // A closed curve adds a segment from the last fit point back to the first.
        var segments = closed ? fitPoints.Count : fitPoints.Count - 1;
        for (var segment = 0; segment < segments; segment++)
        {
            // Open curves clamp neighbour indexes, so the end segments reuse the endpoint as their
            // outer neighbour; closed curves wrap around.
            var p0 = fitPoints[WrapIndex(segment - 1, fitPoints.Count, closed)];
            var p1 = fitPoints[WrapIndex(segment, fitPoints.Count, closed)];
            var p2 = fitPoints[WrapIndex(segment + 1, fitPoints.Count, closed)];
            var p3 = fitPoints[WrapIndex(segment + 2, fitPoints.Count, closed)];
            // t runs from 0 to 15/16, so each segment's end is produced as the next segment's
            // start; four open fit points give 3×16 = 48 samples plus the final point, 49 in all.
            for (var sub = 0; sub < 16; sub++)
            {
                var t = sub / 16.0;
                var t2 = t * t;
                var t3 = t2 * t;
                var x = 0.5 * ((2.0 * p1.X) + (-p0.X + p2.X) * t + (2.0 * p0.X - 5.0 * p1.X + 4.0 * p2.X - p3.X) * t2 + (-p0.X + 3.0 * p1.X - 3.0 * p2.X + p3.X) * t3);
                var y = 0.5 * ((2.0 * p1.Y) + (-p0.Y + p2.Y) * t + (2.0 * p0.Y - 5.0 * p1.Y + 4.0 * p2.Y - p3.Y) * t2 + (-p0.Y + 3.0 * p1.Y - 3.0 * p2.Y + p3.Y) * t3);
                samples.Add(new Point(x * unitScale, y * unitScale));
            }
        }
        // An open curve would otherwise stop short of its last fit point, so that point is
        // appended exactly.
        if (!closed)
        {
            var last = fitPoints[^1];
            samples.Add(new Point(last.X * unitScale, last.Y * unitScale));
        }
        return Simplify(samples, SimplifyToleranceMm, closed);
    }

    /// <summary>
    /// For example, with count 5, index -1 gives 4 when closed and 0 when open, and index 6 gives 1
    /// when closed and 4 when open.
    /// </summary>
    private static int WrapIndex(int index, int count, bool closed) =>
        closed ? ((index % count) + count) % count : Math.Clamp(index, 0, count - 1);

    private static List<Point> Simplify(IReadOnlyList<Point> source, double tolerance, bool closed)
    {
        var points = RemoveConsecutiveDuplicates(source);
        // Four or fewer points are returned as they are, after duplicate removal only.
        if (points.Count <= 4)
        {
            return points;
        }
        if (closed)
        {
            var farthestIndex = 1;
            var farthestDistance = 0.0;
            for (var index = 1; index < points.Count; index++)
            {
                var dx = points[index].X - points[0].X;
                var dy = points[index].Y - points[0].Y;
                var distance = (dx * dx) + (dy * dy);
                if (distance > farthestDistance)
                {
                    farthestDistance = distance;
                    farthestIndex = index;
                }
            }
            var first = points.Take(farthestIndex + 1).ToList();
            // The second half runs from the farthest point to the end and back to the first point,
            // closing the loop.
            var second = points.Skip(farthestIndex).Concat(new[] { points[0] }).ToList();
            var left = SimplifyOpen(first, tolerance);
            var right = SimplifyOpen(second, tolerance);
            // The left half's last point is the right half's first, and the right half's last is
            // points[0], the left half's first; removing both avoids duplicates.
            left.RemoveAt(left.Count - 1);
            right.RemoveAt(right.Count - 1);
            left.AddRange(right);
            return RemoveConsecutiveDuplicates(left);
        }
        return SimplifyOpen(points, tolerance);
    }

    /// <summary>
    /// Douglas–Peucker: the endpoints are always kept, and SimplifySection marks the interior
    /// points that must stay.
    /// </summary>
    private static List<Point> SimplifyOpen(List<Point> points, double tolerance)
    {
        var keep = new bool[points.Count];
        keep[0] = true;
        keep[^1] = true;
        // Compares squared distances throughout, so no square root is needed.
        SimplifySection(points, 0, points.Count - 1, tolerance * tolerance, keep);
        var result = new List<Point>();
        for (var index = 0; index < points.Count; index++)
        {
            if (keep[index])
            {
                result.Add(points[index]);
            }
        }
        return result;
    }

    /// <summary>
    /// Finds the interior point farthest from the chord first–last; if it lies beyond the tolerance
    /// it is kept and both sub-ranges are processed recursively, otherwise every interior point is
    /// dropped.
    /// </summary>
    private static void SimplifySection(
        IReadOnlyList<Point> points,
        int first,
        int last,
        double toleranceSquared,
        bool[] keep)
    {
        // Adjacent indexes have no interior points to test.
        if (last <= first + 1)
        {
            return;
        }
        var maxDistance = -1.0;
        var maxIndex = -1;
        for (var index = first + 1; index < last; index++)
        {
            var distance = DistanceToSegmentSquared(points[index], points[first], points[last]);
            if (distance > maxDistance)
            {
                maxDistance = distance;
                maxIndex = index;
            }
        }
        if (maxIndex < 0 || maxDistance <= toleranceSquared)
        {
            return;
        }
        keep[maxIndex] = true;
        SimplifySection(points, first, maxIndex, toleranceSquared, keep);
        SimplifySection(points, maxIndex, last, toleranceSquared, keep);
    }

    /// <summary>
    /// Returns the squared distance from the point to the closest point on the segment, not on the
    /// infinite line.
    /// </summary>
    private static double DistanceToSegmentSquared(Point point, Point start, Point end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var squaredLength = (dx * dx) + (dy * dy);
        // A segment shorter than the threshold is treated as a single point at start.
        if (squaredLength <= Epsilon)
        {
            var px = point.X - start.X;
            var py = point.Y - start.Y;
            return (px * px) + (py * py);
        }
        // The projection is clamped to the segment; for example, t = 1.4 becomes 1, so the
        // distance is measured to end.
        var t = Math.Clamp((((point.X - start.X) * dx) + ((point.Y - start.Y) * dy)) / squaredLength, 0.0, 1.0);
        var deltaX = point.X - (start.X + t * dx);
        var deltaY = point.Y - (start.Y + t * dy);
        return (deltaX * deltaX) + (deltaY * deltaY);
    }

    /// <summary>
    /// A usable knot vector has count + degree + 1 finite, non-decreasing values; four control
    /// points of degree 3 need eight.
    /// </summary>
    private static bool IsValidKnotVector(IReadOnlyList<double> knots, int controlPointCount, int degree)
    {
        if (knots.Count != controlPointCount + degree + 1)
        {
            return false;
        }
        for (var index = 0; index < knots.Count; index++)
        {
            if (!double.IsFinite(knots[index]) || (index > 0 && knots[index] < knots[index - 1]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Degree+1 zeros, evenly spaced interior knots, then degree+1 ones; five points of degree 2
    /// give 0,0,0,1/3,2/3,1,1,1.
    /// </summary>
    private static List<double> CreateClampedUniformKnots(int controlPointCount, int degree)
    {
        var knotCount = controlPointCount + degree + 1;
        var interior = knotCount - (2 * (degree + 1));
        var result = new List<double>(knotCount);
        for (var index = 0; index <= degree; index++)
        {
            result.Add(0.0);
        }
        for (var index = 1; index <= interior; index++)
        {
            result.Add(index / (interior + 1.0));
        }
        for (var index = 0; index <= degree; index++)
        {
            result.Add(1.0);
        }
        return result;
    }

    private readonly record struct Pair(int Code, string Value);

    /// <summary>
    /// Lines are taken two at a time. A code line that is not an integer drops that pair, and
    /// reading continues with the next two lines.
    /// </summary>
    private static List<Pair> ReadPairs(string filePath)
    {
        var lines = File.ReadAllLines(filePath, Encoding.Latin1);
        var pairs = new List<Pair>(lines.Length / 2);
        for (var index = 0; index + 1 < lines.Length; index += 2)
        {
            if (int.TryParse(lines[index].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
            {
                // Only trailing CR/LF are removed, so values may keep surrounding spaces and
                // callers trim them.
                pairs.Add(new Pair(code, lines[index + 1].TrimEnd('\r', '\n')));
            }
        }
        return pairs;
    }

    /// <summary>
    /// On success, start is the first pair after the section name and end is the index of its
    /// ENDSEC, which is exclusive. If a matching header has no ENDSEC, the search goes on with any
    /// later matching header.
    /// </summary>
    private static bool TryFindSection(
        IReadOnlyList<Pair> pairs,
        string sectionName,
        out int start,
        out int end)
    {
        for (var index = 0; index + 1 < pairs.Count; index++)
        {
            if (pairs[index].Code != 0
                || !pairs[index].Value.Equals("SECTION", StringComparison.OrdinalIgnoreCase)
                || pairs[index + 1].Code != 2
                || !pairs[index + 1].Value.Equals(sectionName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            start = index + 2;
            for (var cursor = start; cursor < pairs.Count; cursor++)
            {
                if (pairs[cursor].Code == 0
                    && pairs[cursor].Value.Equals("ENDSEC", StringComparison.OrdinalIgnoreCase))
                {
                    end = cursor;
                    return true;
                }
            }
        }
        start = 0;
        end = 0;
        return false;
    }

    /// <summary>
    /// Returns the first code-1 value after $ACADVER and before the next header variable, or an
    /// empty string.
    /// </summary>
    private static string ReadAcadVersion(IReadOnlyList<Pair> pairs)
    {
        if (!TryFindSection(pairs, "HEADER", out var start, out var end))
        {
            return string.Empty;
        }
        for (var index = start; index < end; index++)
        {
            if (pairs[index].Code == 9
                && pairs[index].Value.Equals("$ACADVER", StringComparison.OrdinalIgnoreCase))
            {
                for (var cursor = index + 1; cursor < end && pairs[cursor].Code != 9; cursor++)
                {
                    if (pairs[cursor].Code == 1)
                    {
                        return pairs[cursor].Value.Trim();
                    }
                }
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Maps the $INSUNITS code to millimetres per unit; for example, 6 means metres, so a
    /// coordinate of 2.5 becomes 2500. A missing variable, code 0 or an unlisted code falls back to
    /// 1.
    /// </summary>
    private static (double Scale, string Name) ResolveUnits(IReadOnlyList<Pair> pairs)
    {
        if (TryFindSection(pairs, "HEADER", out var start, out var end))
        {
            for (var index = start; index < end; index++)
            {
                if (pairs[index].Code != 9
                    || !pairs[index].Value.Equals("$INSUNITS", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                for (var cursor = index + 1; cursor < end && pairs[cursor].Code != 9; cursor++)
                {
                    if (pairs[cursor].Code != 70
                        || !int.TryParse(pairs[cursor].Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var unit))
                    {
                        continue;
                    }
                    return unit switch
                    {
                        1 => (25.4, "Pollici"),
                        2 => (304.8, "Piedi"),
                        4 => (1.0, "Millimetri"),
                        5 => (10.0, "Centimetri"),
                        6 => (1000.0, "Metri"),
                        7 => (1_000_000.0, "Chilometri"),
                        9 => (0.0254, "Mils"),
                        10 => (914.4, "Iarde"),
                        13 => (0.001, "Micron"),
                        14 => (100.0, "Decimetri"),
                        _ => (1.0, "Unità non dichiarate (assunte mm)")
                    };
                }
            }
        }
        return (1.0, "Unità non dichiarate (assunte mm)");
    }

    /// <summary>
    /// X and Y must come in that order: a new X replaces an unpaired one, a Y with no pending X is
    /// ignored, and a pair with a non-finite coordinate is dropped.
    /// </summary>
    private static List<Point> ReadPoints(IEnumerable<Pair> data, int xCode, int yCode)
    {
        var points = new List<Point>();
        double? pendingX = null;
        foreach (var pair in data)
        {
            if (pair.Code == xCode)
            {
                pendingX = ParseDouble(pair.Value);
            }
            else if (pair.Code == yCode && pendingX.HasValue)
            {
                var y = ParseDouble(pair.Value);
                if (double.IsFinite(pendingX.Value) && double.IsFinite(y))
                {
                    points.Add(new Point(pendingX.Value, y));
                }
                pendingX = null;
            }
        }
        return points;
    }

    private static IEnumerable<string> Values(IEnumerable<Pair> data, int code) =>
        data.Where(pair => pair.Code == code).Select(pair => pair.Value);

    /// <summary>
    /// Blank values are skipped, so the first non-blank occurrence of the code wins.
    /// </summary>
    private static string? FirstValue(IEnumerable<Pair> data, int code)
    {
        foreach (var pair in data)
        {
            if (pair.Code == code && !string.IsNullOrWhiteSpace(pair.Value))
            {
                return pair.Value.Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// Code 420 holds a 24-bit RGB integer that becomes an opaque ARGB string; for example,
    /// 16711680 gives #FFFF0000. Without it, colour indexes 1–9 map to fixed colours.
    /// </summary>
    private static string? ReadLegacyDxfEntityColor(IEnumerable<Pair> data)
    {
        var trueColor = FirstValue(data, 420);
        if (trueColor is not null && int.TryParse(
            trueColor,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var rgb))
        {
            return $"#FF{rgb & 0xFFFFFF:X6}";
        }
        // The fallback 256, index 0 and any index above 9 all reach the default arm and yield
        // null.
        return Math.Abs(FirstInt(data, 62, 256)) switch
        {
            1 => "#FFFF0000",
            2 => "#FFFFFF00",
            3 => "#FF00FF00",
            4 => "#FF00FFFF",
            5 => "#FF0000FF",
            6 => "#FFFF00FF",
            7 => "#FFFFFFFF",
            8 => "#FF808080",
            9 => "#FFC0C0C0",
            _ => null
        };
    }

    private static int FirstInt(IEnumerable<Pair> data, int code, int fallback)
    {
        foreach (var pair in data)
        {
            if (pair.Code == code
                && int.TryParse(pair.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Invariant culture so a decimal point parses the same on any system; failures become NaN,
    /// which callers filter out with IsFinite.
    /// </summary>
    private static double ParseDouble(string value) =>
        double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result
            : double.NaN;

    /// <summary>
    /// Shifts every path so the smallest X is 0, and flips Y as maxY − y so the highest point gets
    /// Y 0 and Y grows downward; (10,5) and (20,15) become (0,10) and (10,0).
    /// </summary>
    private static void Normalize(DxfImportResult result)
    {
        var allPoints = result.Paths.SelectMany(path => path.Points).ToArray();
        if (allPoints.Length == 0)
        {
            return;
        }
        var originX = allPoints.Min(point => point.X);
        var maximumY = allPoints.Max(point => point.Y);
        foreach (var path in result.Paths)
        {
            for (var index = 0; index < path.Points.Count; index++)
            {
                // Overwrites the points in place, so each path's Points list is changed rather
                // than replaced.
                path.Points[index] = new Point(
                    path.Points[index].X - originX,
                    maximumY - path.Points[index].Y);
            }
        }
    }

    /// <summary>
    /// Drops non-finite points and any point within Epsilon of the one kept before it; the last
    /// point is not compared with the first.
    /// </summary>
    private static List<Point> RemoveConsecutiveDuplicates(IEnumerable<Point> source)
    {
        var result = new List<Point>();
        foreach (var point in source)
        {
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
            {
                continue;
            }
            if (result.Count == 0 || !AreClose(result[^1], point))
            {
                result.Add(point);
            }
        }
        return result;
    }

    private static bool AreClose(Point first, Point second) =>
        Math.Abs(first.X - second.X) <= Epsilon && Math.Abs(first.Y - second.Y) <= Epsilon;
}
