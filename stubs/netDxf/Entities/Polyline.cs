// Stands in for netDxf: the POLYLINE entity with its VERTEX records, as a 2D or a 3D polyline.
namespace netDxf.Entities;

public sealed class Polyline2D : EntityObject
{
    public List<Polyline2DVertex> Vertexes { get; } = new();

    public bool IsClosed { get; set; }
}

public sealed class Polyline2DVertex
{
    public Vector2 Position { get; set; }

    public double Bulge { get; set; }
}

/// <summary>A POLYLINE whose group 70 has bit 8 set.</summary>
public sealed class Polyline3D : EntityObject
{
    public List<Polyline3DVertex> Vertexes { get; } = new();

    public bool IsClosed { get; set; }
}

public sealed class Polyline3DVertex
{
    public Vector3 Position { get; set; }
}
