// Stands in for netDxf: the HEADER section variables that Mitania reads.
using netDxf.Units;

namespace netDxf.Header;

public sealed class HeaderVariables
{
    /// <summary>$ACADVER, the drawing version label (AC1015 = AutoCAD 2000).</summary>
    public string AcadVer { get; set; } = "AC1015";

    /// <summary>$INSUNITS, the units of the drawing coordinates.</summary>
    public DrawingUnits InsUnits { get; set; } = DrawingUnits.Unitless;
}
