// Stands in for netDxf: the POINT entity.
namespace netDxf.Entities;

public sealed class Point : EntityObject
{
    public Vector3 Position { get; set; }
}
