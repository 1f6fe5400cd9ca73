// Stands in for netDxf: the common part of every DXF entity (layer group 8, colour groups 62/420).
using netDxf.Tables;

namespace netDxf.Entities;

public abstract class EntityObject
{
    public Layer Layer { get; set; } = new("0");

    public AciColor Color { get; set; } = AciColor.ByLayer;
}
