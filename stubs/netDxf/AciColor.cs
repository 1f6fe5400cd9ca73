// Stands in for netDxf: an entity or layer colour (DXF group 62, true colour group 420).
namespace netDxf;

public sealed class AciColor
{
    public const short ByBlockIndex = 0;
    public const short ByLayerIndex = 256;

    public AciColor(short index)
    {
        Index = index;
    }

    /// <summary>AutoCAD Color Index: 1-255 a colour, 0 ByBlock, 256 ByLayer.</summary>
    public short Index { get; }

    public bool IsByLayer => Index == ByLayerIndex && TrueColor == null;

    public bool IsByBlock => Index == ByBlockIndex && TrueColor == null;

    /// <summary>The 24-bit RGB of group 420, when the file gives one; null for a plain index.</summary>
    public int? TrueColor { get; init; }

    public byte? R => TrueColor is int rgb ? (byte)((rgb >> 16) & 0xFF) : null;

    public byte? G => TrueColor is int rgb ? (byte)((rgb >> 8) & 0xFF) : null;

    public byte? B => TrueColor is int rgb ? (byte)(rgb & 0xFF) : null;

    public static AciColor ByLayer => new(ByLayerIndex);
}
