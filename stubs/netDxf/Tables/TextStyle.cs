// Stands in for netDxf: a STYLE table record, the text style that TEXT, MTEXT and ATTRIB name in group 7.
namespace netDxf.Tables;

public sealed class TextStyle
{
    public TextStyle(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>The TrueType family that the record's ACAD extended data names; null for a shape (SHX) font.</summary>
    public string? FontFamilyName { get; set; }
}
