// Stands in for netDxf: a block definition of the BLOCKS section (BLOCK ... ENDBLK).
using netDxf.Entities;

namespace netDxf.Blocks;

public sealed class Block
{
    public Block(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>The base point (group 10/20/30) that an INSERT places at its position.</summary>
    public Vector3 Origin { get; set; }

    public List<EntityObject> Entities { get; } = new();
}
