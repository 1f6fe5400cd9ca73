// Stands in for netDxf: the ARC entity; angles in degrees, counter-clockwise from start to end.
namespace netDxf.Entities;

public sealed class Arc : EntityObject
{
    public Vector3 Center { get; set; }

    public double Radius { get; set; }

    public double StartAngle { get; set; }

    public double EndAngle { get; set; }
}
