// Stands in for netDxf: the 2D and 3D coordinate values of the DXF entities.
namespace netDxf;

/// <summary>A 2D point or direction (DXF group pairs 10/20).</summary>
public readonly record struct Vector2(double X, double Y);

/// <summary>A 3D point or direction (DXF group triples 10/20/30).</summary>
public readonly record struct Vector3(double X, double Y, double Z);
