// Stands in for netDxf: a LAYER table record.
namespace netDxf.Tables;

public sealed class Layer
{
    public Layer(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>The layer colour; a negative group 62 in the file means the layer is off.</summary>
    public AciColor Color { get; set; } = new(7);

    public bool IsVisible { get; set; } = true;

    /// <summary>Bit 1 of the layer's group 70.</summary>
    public bool IsFrozen { get; set; }
}
