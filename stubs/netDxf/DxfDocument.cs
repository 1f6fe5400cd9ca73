// Stands in for netDxf: a DXF drawing, loaded from and saved to an ASCII DXF file.
using netDxf.Entities;
using netDxf.Header;

namespace netDxf;

public sealed class DxfDocument
{
    public HeaderVariables DrawingVariables { get; } = new();

    /// <summary>The entities of the ENTITIES section (model space).</summary>
    public List<EntityObject> Entities { get; } = new();

    /// <summary>
    /// Reads an ASCII DXF. Throws <see cref="NotSupportedException"/> for a binary DXF or a version
    /// before AutoCAD 2000 (AC1015), and <see cref="InvalidDataException"/> for a file that is not DXF.
    /// </summary>
    public static DxfDocument Load(string file) => new DxfReader(File.ReadAllBytes(file)).Read();

    /// <summary>Writes the drawing as an AutoCAD 2000 (AC1015) ASCII DXF.</summary>
    public void Save(string file) => File.WriteAllText(file, DxfWriter.Write(this), System.Text.Encoding.Latin1);
}
