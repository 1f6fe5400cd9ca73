// Stands in for netDxf: the TEXT and MTEXT entities and the ATTRIB values of an INSERT.
using netDxf.Tables;

namespace netDxf.Entities;

public sealed class Text : EntityObject
{
    public string Value { get; set; } = string.Empty;

    /// <summary>The first alignment point (group 10/20/30).</summary>
    public Vector3 Position { get; set; }

    public double Height { get; set; }

    /// <summary>Degrees.</summary>
    public double Rotation { get; set; }

    public TextStyle Style { get; set; } = new("Standard");
}

public sealed class MText : EntityObject
{
    /// <summary>The raw text with its formatting codes (groups 3 then 1).</summary>
    public string Value { get; set; } = string.Empty;

    public Vector3 Position { get; set; }

    public double Height { get; set; }

    /// <summary>Degrees.</summary>
    public double Rotation { get; set; }

    public TextStyle Style { get; set; } = new("Standard");
}

public sealed class Attribute : EntityObject
{
    public string Tag { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public Vector3 Position { get; set; }

    public double Height { get; set; }

    /// <summary>Degrees.</summary>
    public double Rotation { get; set; }

    public TextStyle Style { get; set; } = new("Standard");
}
