// Stands in for netDxf: the LINE entity.
namespace netDxf.Entities;

public sealed class Line : EntityObject
{
    public Vector3 StartPoint { get; set; }

    public Vector3 EndPoint { get; set; }
}
