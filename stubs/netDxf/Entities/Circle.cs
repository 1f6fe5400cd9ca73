// Stands in for netDxf: the CIRCLE entity.
namespace netDxf.Entities;

public sealed class Circle : EntityObject
{
    public Vector3 Center { get; set; }

    public double Radius { get; set; }
}
