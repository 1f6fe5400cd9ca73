// Stands in for netDxf: the LWPOLYLINE entity and its vertices (groups 10/20 and bulge 42).
namespace netDxf.Entities;

public sealed class LwPolyline : EntityObject
{
    public List<LwPolylineVertex> Vertexes { get; } = new();

    /// <summary>Bit 1 of group 70.</summary>
    public bool IsClosed { get; set; }
}

public sealed class LwPolylineVertex
{
    public Vector2 Position { get; set; }

    /// <summary>tan(sweep / 4) of the arc from this vertex to the next; 0 is a straight segment.</summary>
    public double Bulge { get; set; }
}
