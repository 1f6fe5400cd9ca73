// Stands in for netDxf: the ELLIPSE entity.
namespace netDxf.Entities;

public sealed class Ellipse : EntityObject
{
    public Vector3 Center { get; set; }

    /// <summary>The full length of the major axis (twice the major radius).</summary>
    public double MajorAxis { get; set; }

    /// <summary>The full length of the minor axis.</summary>
    public double MinorAxis { get; set; }

    /// <summary>The angle of the major axis in degrees.</summary>
    public double Rotation { get; set; }

    /// <summary>The start parameter in degrees (DXF group 41 holds it in radians).</summary>
    public double StartAngle { get; set; }

    /// <summary>The end parameter in degrees (DXF group 42 holds it in radians).</summary>
    public double EndAngle { get; set; } = 360.0;

    public bool IsFullEllipse => Math.Abs(EndAngle - StartAngle) >= 360.0 - 1e-9;
}
