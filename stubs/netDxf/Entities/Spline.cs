// Stands in for netDxf: the SPLINE entity (a NURBS curve or a curve through fit points).
namespace netDxf.Entities;

/// <summary>
/// Turns the curve into a polyline of sample points. With at least two control points it evaluates
/// the NURBS by de Boor's algorithm on weight-scaled coordinates and divides by the blended weight
/// at the end. When the stored knots have the wrong count or ever decrease, it uses a clamped
/// uniform vector instead: three control points of degree 2 give 0,0,0,1,1,1. With fewer control
/// points it joins the fit points with Catmull-Rom segments, wrapping indices when closed and
/// repeating the end points when open. Degree is clamped to 1 through count − 1, and precision is
/// raised to at least 2.
/// </summary>
public sealed class Spline : EntityObject
{
    public short Degree { get; set; } = 3;

    public List<Vector3> ControlPoints { get; } = new();

    /// <summary>One weight per control point; empty means every weight is 1 (not rational).</summary>
    public List<double> Weights { get; } = new();

    public List<double> Knots { get; } = new();

    public List<Vector3> FitPoints { get; } = new();

    /// <summary>Bit 1 of group 70.</summary>
    public bool IsClosed { get; set; }

    /// <summary>Bit 2 of group 70.</summary>
    public bool IsClosedPeriodic { get; set; }

    /// <summary>
    /// Samples the curve at <paramref name="precision"/> parameters over its whole domain. An open
    /// curve gets both end points; a closed one leaves out the end, which repeats the start.
    /// </summary>
    public List<Vector3> PolygonalVertexes(int precision)
    {
        precision = Math.Max(2, precision);
        bool closed = IsClosed || IsClosedPeriodic;
        if (ControlPoints.Count < 2)
        {
            return SampleFitPoints(precision, closed);
        }

        int count = ControlPoints.Count;
        int degree = Math.Clamp((int)Degree, 1, count - 1);
        List<double> knots = HasValidKnots(count, degree) ? Knots : ClampedUniformKnots(count, degree);
        double start = knots[degree];
        double end = knots[count];
        var result = new List<Vector3>(precision);
        if (end - start <= 1e-12)
        {
            result.AddRange(ControlPoints);
            return result;
        }

        int steps = closed ? precision : precision - 1;
        for (int index = 0; index < precision; index++)
        {
            double u = index == steps ? end : start + (end - start) * index / steps;
            result.Add(Evaluate(knots, degree, u));
        }

        return result;
    }

    private bool HasValidKnots(int count, int degree)
    {
        if (Knots.Count != count + degree + 1)
        {
            return false;
        }

        for (int index = 1; index < Knots.Count; index++)
        {
            if (Knots[index] < Knots[index - 1])
            {
                return false;
            }
        }

        return true;
    }

    private static List<double> ClampedUniformKnots(int count, int degree)
    {
        var knots = new List<double>(count + degree + 1);
        int interior = count - degree - 1;
        for (int index = 0; index <= degree; index++)
        {
            knots.Add(0.0);
        }

        for (int index = 1; index <= interior; index++)
        {
            knots.Add(index / (interior + 1.0));
        }

        for (int index = 0; index <= degree; index++)
        {
            knots.Add(1.0);
        }

        return knots;
    }

    // De Boor's algorithm in homogeneous coordinates, so weights make the curve rational.
    private Vector3 Evaluate(List<double> knots, int degree, double u)
    {
        int count = ControlPoints.Count;
        int span = degree;
        for (int k = degree; k < count; k++)
        {
            if (knots[k] <= u && knots[k] < knots[k + 1])
            {
                span = k;
            }
        }

        var x = new double[degree + 1];
        var y = new double[degree + 1];
        var z = new double[degree + 1];
        var w = new double[degree + 1];
        for (int j = 0; j <= degree; j++)
        {
            int i = j + span - degree;
            double weight = i < Weights.Count && Weights[i] > 0.0 ? Weights[i] : 1.0;
            x[j] = ControlPoints[i].X * weight;
            y[j] = ControlPoints[i].Y * weight;
            z[j] = ControlPoints[i].Z * weight;
            w[j] = weight;
        }

        for (int r = 1; r <= degree; r++)
        {
            for (int j = degree; j >= r; j--)
            {
                double left = knots[j + span - degree];
                double right = knots[j + 1 + span - r];
                double alpha = right - left <= 0.0 ? 0.0 : (u - left) / (right - left);
                x[j] = (1.0 - alpha) * x[j - 1] + alpha * x[j];
                y[j] = (1.0 - alpha) * y[j - 1] + alpha * y[j];
                z[j] = (1.0 - alpha) * z[j - 1] + alpha * z[j];
                w[j] = (1.0 - alpha) * w[j - 1] + alpha * w[j];
            }
        }

        return new Vector3(x[degree] / w[degree], y[degree] / w[degree], z[degree] / w[degree]);
    }

    // A curve given only by fit points passes through them: Catmull-Rom segments between them.
    private List<Vector3> SampleFitPoints(int precision, bool closed)
    {
        var result = new List<Vector3>(precision);
        int count = FitPoints.Count;
        if (count < 2)
        {
            result.AddRange(FitPoints);
            return result;
        }

        int segments = closed ? count : count - 1;
        int steps = closed ? precision : precision - 1;
        for (int index = 0; index < precision; index++)
        {
            double t = segments * (double)index / steps;
            int segment = Math.Min((int)Math.Floor(t), segments - 1);
            double f = t - segment;
            Vector3 p0 = FitPoint(segment - 1, closed);
            Vector3 p1 = FitPoint(segment, closed);
            Vector3 p2 = FitPoint(segment + 1, closed);
            Vector3 p3 = FitPoint(segment + 2, closed);
            result.Add(new Vector3(
                CatmullRom(p0.X, p1.X, p2.X, p3.X, f),
                CatmullRom(p0.Y, p1.Y, p2.Y, p3.Y, f),
                CatmullRom(p0.Z, p1.Z, p2.Z, p3.Z, f)));
        }

        return result;
    }

    private Vector3 FitPoint(int index, bool closed)
    {
        int count = FitPoints.Count;
        return FitPoints[closed ? ((index % count) + count) % count : Math.Clamp(index, 0, count - 1)];
    }

    private static double CatmullRom(double p0, double p1, double p2, double p3, double t)
        => 0.5 * ((2.0 * p1) + (-p0 + p2) * t + (2.0 * p0 - 5.0 * p1 + 4.0 * p2 - p3) * t * t
                  + (-p0 + 3.0 * p1 - 3.0 * p2 + p3) * t * t * t);
}
