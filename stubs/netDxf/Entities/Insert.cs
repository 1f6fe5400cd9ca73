// Stands in for netDxf: the INSERT entity (a block reference, optionally a MINSERT array).
using netDxf.Blocks;

namespace netDxf.Entities;

public sealed class Insert : EntityObject
{
    public Insert(Block block)
    {
        Block = block;
    }

    public Block Block { get; }

    public Vector3 Position { get; set; }

    /// <summary>Degrees.</summary>
    public double Rotation { get; set; }

    public Vector3 Scale { get; set; } = new(1.0, 1.0, 1.0);

    /// <summary>Groups 70 and 71: the columns and rows of a MINSERT array.</summary>
    public int Columns { get; set; } = 1;

    public int Rows { get; set; } = 1;

    public double ColumnSpacing { get; set; }

    public double RowSpacing { get; set; }

    public List<Attribute> Attributes { get; } = new();
}
