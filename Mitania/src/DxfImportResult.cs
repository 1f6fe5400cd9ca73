/*
 * Holds what a DXF import produced: the extracted paths and texts, the set of unsupported entity
 * types (compared case-insensitively), counts of imported source entities and of skipped invisible
 * ones, and the declared units with their scale to millimetres. Geometry and source type are
 * init-only, while layer name and colour can be set after an item is created.
 */
using System.Collections.Generic;
using System.Windows;

namespace Mitania;

internal sealed class DxfImportResult
{
    public List<DxfImportedPath> Paths { get; } = new();
    public List<DxfImportedText> Texts { get; } = new();
    public HashSet<string> UnsupportedEntityTypes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int ImportedSourceEntityCount { get; set; }
    public int SkippedInvisibleEntityCount { get; set; }
    public string SourceUnits { get; set; } = "Unità non dichiarate";
    public double UnitScaleToMillimeters { get; set; } = 1.0;
}

internal sealed class DxfImportedPath
{
    public List<Point> Points { get; init; } = new();
    public bool IsClosed { get; init; }
    public string SourceType { get; init; } = string.Empty;
    public string? SourceLayerName { get; set; }
    public string? SourceLayerColor { get; set; }
}

internal sealed class DxfImportedText
{
    public string Value { get; init; } = string.Empty;
    public Point Position { get; set; }
    public double Height { get; set; }
    public double RotationDegrees { get; set; }
    public string? FontFamilyName { get; init; }
    public string? SourceLayerName { get; set; }
    public string? SourceLayerColor { get; set; }
}
