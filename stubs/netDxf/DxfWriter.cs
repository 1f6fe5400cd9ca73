// Stands in for netDxf: the ASCII DXF writer behind DxfDocument.Save (AutoCAD 2000, AC1015).
using System.Globalization;
using System.Text;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Tables;

namespace netDxf;

internal sealed class DxfWriter
{
    private readonly StringBuilder output = new();
    private int nextHandle = 0x20;

    public static string Write(DxfDocument document) => new DxfWriter().WriteDocument(document);

    /// <summary>
    /// The output has only HEADER, TABLES, BLOCKS and ENTITIES sections, and the header holds just
    /// three variables. There are no CLASSES or OBJECTS sections, no VPORT, LTYPE, BLOCK_RECORD or
    /// DIMSTYLE tables, and no model or paper space blocks, all of which netDxf writes.
    /// </summary>
    private string WriteDocument(DxfDocument document)
    {
        var layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase) { ["0"] = new Layer("0") };
        var blocks = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);
        var styles = new Dictionary<string, TextStyle>(StringComparer.OrdinalIgnoreCase);
        Collect(document.Entities, layers, blocks, styles);
        styles.TryAdd("Standard", new TextStyle("Standard"));

        Section("HEADER");
        Pair(9, "$ACADVER");
        Pair(1, "AC1015");
        Pair(9, "$DWGCODEPAGE");
        Pair(3, "ANSI_1252");
        Pair(9, "$INSUNITS");
        Pair(70, ((int)document.DrawingVariables.InsUnits).ToString(CultureInfo.InvariantCulture));
        Pair(0, "ENDSEC");

        Section("TABLES");
        Pair(0, "TABLE");
        Pair(2, "LAYER");
        Handle();
        Pair(100, "AcDbSymbolTable");
        Pair(70, layers.Count.ToString(CultureInfo.InvariantCulture));
        foreach (Layer layer in layers.Values)
        {
            Pair(0, "LAYER");
            Handle();
            Pair(100, "AcDbSymbolTableRecord");
            Pair(100, "AcDbLayerTableRecord");
            Pair(2, layer.Name);
            Pair(70, layer.IsFrozen ? "1" : "0");
            // A layer that is off keeps its colour with a negative sign.
            int index = Math.Clamp((int)layer.Color.Index, 1, 255);
            Pair(62, (layer.IsVisible ? index : -index).ToString(CultureInfo.InvariantCulture));
            if (layer.Color.TrueColor is int rgb)
            {
                Pair(420, rgb.ToString(CultureInfo.InvariantCulture));
            }

            // In this stub every layer is written with CONTINUOUS whatever its linetype, and no
            // lineweight is written. netDxf writes the layer's own linetype and lineweight.
            Pair(6, "CONTINUOUS");
        }

        Pair(0, "ENDTAB");

        // The ACAD application is registered for the font family that STYLE records carry in extended data.
        Pair(0, "TABLE");
        Pair(2, "APPID");
        Handle();
        Pair(100, "AcDbSymbolTable");
        Pair(70, "1");
        Pair(0, "APPID");
        Handle();
        Pair(100, "AcDbSymbolTableRecord");
        Pair(100, "AcDbRegAppTableRecord");
        Pair(2, "ACAD");
        Pair(70, "0");
        Pair(0, "ENDTAB");

        Pair(0, "TABLE");
        Pair(2, "STYLE");
        Handle();
        Pair(100, "AcDbSymbolTable");
        Pair(70, styles.Count.ToString(CultureInfo.InvariantCulture));
        foreach (TextStyle style in styles.Values)
        {
            Pair(0, "STYLE");
            Handle();
            Pair(100, "AcDbSymbolTableRecord");
            Pair(100, "AcDbTextStyleTableRecord");
            Pair(2, style.Name);
            Pair(70, "0");
            // Here height, width factor, oblique angle and font file are fixed values rather than
            // taken from the TextStyle as netDxf does.
            Number(40, 0.0);
            Number(41, 1.0);
            Number(50, 0.0);
            Pair(71, "0");
            Number(42, 2.5);
            Pair(3, style.FontFamilyName == null ? "txt" : string.Empty);
            Pair(4, string.Empty);
            if (style.FontFamilyName != null)
            {
                Pair(1001, "ACAD");
                Pair(1000, style.FontFamilyName);
                Pair(1071, "0");
            }
        }

        Pair(0, "ENDTAB");
        Pair(0, "ENDSEC");

        Section("BLOCKS");
        foreach (Block block in blocks.Values)
        {
            Pair(0, "BLOCK");
            Handle();
            Pair(100, "AcDbEntity");
            Pair(8, "0");
            Pair(100, "AcDbBlockBegin");
            Pair(2, block.Name);
            Pair(70, "0");
            Point(10, block.Origin);
            Pair(3, block.Name);
            Pair(1, string.Empty);
            foreach (EntityObject entity in block.Entities)
            {
                WriteEntity(entity);
            }

            Pair(0, "ENDBLK");
            Handle();
            Pair(100, "AcDbEntity");
            Pair(8, "0");
            Pair(100, "AcDbBlockEnd");
        }

        Pair(0, "ENDSEC");

        Section("ENTITIES");
        foreach (EntityObject entity in document.Entities)
        {
            WriteEntity(entity);
        }

        Pair(0, "ENDSEC");
        Pair(0, "EOF");
        return output.ToString();
    }

    private static void Collect(
        IEnumerable<EntityObject> entities,
        Dictionary<string, Layer> layers,
        Dictionary<string, Block> blocks,
        Dictionary<string, TextStyle> styles)
    {
        foreach (EntityObject entity in entities)
        {
            layers.TryAdd(entity.Layer.Name, entity.Layer);
            TextStyle? style = entity switch
            {
                Text text => text.Style,
                MText mText => mText.Style,
                Entities.Attribute attribute => attribute.Style,
                _ => null
            };
            if (style != null)
            {
                styles.TryAdd(style.Name, style);
            }

            if (entity is Insert insert)
            {
                Collect(insert.Attributes, layers, blocks, styles);
                if (blocks.TryAdd(insert.Block.Name, insert.Block))
                {
                    Collect(insert.Block.Entities, layers, blocks, styles);
                }
            }
        }
    }

    private void WriteEntity(EntityObject entity)
    {
        // This stub silently drops entity kinds that no case below matches, such as Hatch,
        // Dimension, Solid or Face3D. netDxf writes them.
        switch (entity)
        {
            case Line line:
                Begin("LINE", entity, "AcDbLine");
                Point(10, line.StartPoint);
                Point(11, line.EndPoint);
                break;
            case Circle circle:
                Begin("CIRCLE", entity, "AcDbCircle");
                Point(10, circle.Center);
                Number(40, circle.Radius);
                break;
            case Arc arc:
                Begin("ARC", entity, "AcDbCircle");
                Point(10, arc.Center);
                Number(40, arc.Radius);
                Pair(100, "AcDbArc");
                Number(50, arc.StartAngle);
                Number(51, arc.EndAngle);
                break;
            case Ellipse ellipse:
            {
                Begin("ELLIPSE", entity, "AcDbEllipse");
                Point(10, ellipse.Center);
                double radians = ellipse.Rotation * Math.PI / 180.0;
                double radius = ellipse.MajorAxis * 0.5;
                Point(11, new Vector3(Math.Cos(radians) * radius, Math.Sin(radians) * radius, 0.0));
                Number(40, ellipse.MajorAxis > 0.0 ? ellipse.MinorAxis / ellipse.MajorAxis : 1.0);
                Number(41, ellipse.StartAngle * Math.PI / 180.0);
                Number(42, ellipse.EndAngle * Math.PI / 180.0);
                break;
            }
            case LwPolyline lwPolyline:
                Begin("LWPOLYLINE", entity, "AcDbPolyline");
                Pair(90, lwPolyline.Vertexes.Count.ToString(CultureInfo.InvariantCulture));
                Pair(70, lwPolyline.IsClosed ? "1" : "0");
                foreach (LwPolylineVertex vertex in lwPolyline.Vertexes)
                {
                    Number(10, vertex.Position.X);
                    Number(20, vertex.Position.Y);
                    if (vertex.Bulge != 0.0)
                    {
                        Number(42, vertex.Bulge);
                    }
                }

                break;
            case Polyline2D polyline2D:
                Begin("POLYLINE", entity, "AcDb2dPolyline");
                Pair(66, "1");
                Point(10, default);
                Pair(70, polyline2D.IsClosed ? "1" : "0");
                foreach (Polyline2DVertex vertex in polyline2D.Vertexes)
                {
                    Begin("VERTEX", entity, "AcDbVertex");
                    Pair(100, "AcDb2dVertex");
                    Point(10, new Vector3(vertex.Position.X, vertex.Position.Y, 0.0));
                    if (vertex.Bulge != 0.0)
                    {
                        Number(42, vertex.Bulge);
                    }
                }

                Begin("SEQEND", entity, null);
                break;
            case Polyline3D polyline3D:
                Begin("POLYLINE", entity, "AcDb3dPolyline");
                Pair(66, "1");
                Point(10, default);
                Pair(70, polyline3D.IsClosed ? "9" : "8");
                foreach (Polyline3DVertex vertex in polyline3D.Vertexes)
                {
                    Begin("VERTEX", entity, "AcDbVertex");
                    Pair(100, "AcDb3dPolylineVertex");
                    Point(10, vertex.Position);
                    Pair(70, "32");
                }

                Begin("SEQEND", entity, null);
                break;
            case Spline spline:
            {
                Begin("SPLINE", entity, "AcDbSpline");
                bool rational = spline.Weights.Any(weight => weight != 1.0);
                int flags = (spline.IsClosed ? 1 : 0) | (spline.IsClosedPeriodic ? 2 : 0) | (rational ? 4 : 0) | 8;
                Pair(70, flags.ToString(CultureInfo.InvariantCulture));
                Pair(71, spline.Degree.ToString(CultureInfo.InvariantCulture));
                Pair(72, spline.Knots.Count.ToString(CultureInfo.InvariantCulture));
                Pair(73, spline.ControlPoints.Count.ToString(CultureInfo.InvariantCulture));
                Pair(74, spline.FitPoints.Count.ToString(CultureInfo.InvariantCulture));
                foreach (double knot in spline.Knots)
                {
                    Number(40, knot);
                }

                for (int index = 0; index < spline.ControlPoints.Count; index++)
                {
                    Point(10, spline.ControlPoints[index]);
                    if (rational)
                    {
                        Number(41, index < spline.Weights.Count ? spline.Weights[index] : 1.0);
                    }
                }

                foreach (Vector3 fitPoint in spline.FitPoints)
                {
                    Point(11, fitPoint);
                }

                break;
            }
            case Insert insert:
                Begin("INSERT", entity, "AcDbBlockReference");
                if (insert.Attributes.Count > 0)
                {
                    Pair(66, "1");
                }

                Pair(2, insert.Block.Name);
                Point(10, insert.Position);
                Number(41, insert.Scale.X);
                Number(42, insert.Scale.Y);
                Number(43, insert.Scale.Z);
                Number(50, insert.Rotation);
                if (insert.Columns > 1 || insert.Rows > 1)
                {
                    Pair(70, insert.Columns.ToString(CultureInfo.InvariantCulture));
                    Pair(71, insert.Rows.ToString(CultureInfo.InvariantCulture));
                    Number(44, insert.ColumnSpacing);
                    Number(45, insert.RowSpacing);
                }

                if (insert.Attributes.Count > 0)
                {
                    foreach (Entities.Attribute attribute in insert.Attributes)
                    {
                        Begin("ATTRIB", attribute, "AcDbText");
                        Point(10, attribute.Position);
                        Number(40, attribute.Height);
                        Pair(1, EncodeText(attribute.Value));
                        Number(50, attribute.Rotation);
                        Pair(7, attribute.Style.Name);
                        Pair(100, "AcDbAttribute");
                        Pair(2, attribute.Tag);
                        Pair(70, "0");
                    }

                    Begin("SEQEND", entity, null);
                }

                break;
            // The text's alignment, width factor and oblique angle are not written here, unlike
            // netDxf.
            case Text text:
                Begin("TEXT", entity, "AcDbText");
                Point(10, text.Position);
                Number(40, text.Height);
                Pair(1, EncodeText(text.Value));
                Number(50, text.Rotation);
                Pair(7, text.Style.Name);
                Pair(100, "AcDbText");
                break;
            case MText mText:
            {
                Begin("MTEXT", entity, "AcDbMText");
                Point(10, mText.Position);
                Number(40, mText.Height);
                string value = EncodeText(mText.Value);
                for (; value.Length > 250; value = value[250..])
                {
                    Pair(3, value[..250]);
                }

                Pair(1, value);
                Pair(7, mText.Style.Name);
                double radians = mText.Rotation * Math.PI / 180.0;
                Point(11, new Vector3(Math.Cos(radians), Math.Sin(radians), 0.0));
                break;
            }
            case Entities.Point point:
                Begin("POINT", entity, "AcDbPoint");
                Point(10, point.Position);
                break;
        }
    }

    /// <summary>
    /// Only the layer and colour of the entity are written. The linetype, lineweight, transparency
    /// and normal vector that netDxf writes are left out.
    /// </summary>
    private void Begin(string type, EntityObject entity, string? subclass)
    {
        Pair(0, type);
        Handle();
        Pair(100, "AcDbEntity");
        Pair(8, entity.Layer.Name);
        if (!entity.Color.IsByLayer)
        {
            Pair(62, entity.Color.Index.ToString(CultureInfo.InvariantCulture));
        }

        if (entity.Color.TrueColor is int rgb)
        {
            Pair(420, rgb.ToString(CultureInfo.InvariantCulture));
        }

        if (subclass != null)
        {
            Pair(100, subclass);
        }
    }

    private void Section(string name)
    {
        Pair(0, "SECTION");
        Pair(2, name);
    }

    private void Handle() => Pair(5, (nextHandle++).ToString("X", CultureInfo.InvariantCulture));

    private void Point(int xCode, Vector3 point)
    {
        Number(xCode, point.X);
        Number(xCode + 10, point.Y);
        Number(xCode + 20, point.Z);
    }

    private void Number(int code, double value)
        => Pair(code, value.ToString("0.0###############", CultureInfo.InvariantCulture));

    private void Pair(int code, string value)
    {
        output.Append(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n");
        output.Append(value).Append("\r\n");
    }

    // An AC1015 file is in an ANSI code page (names are written in Latin-1); text characters
    // outside ASCII are written as \U+XXXX.
    private static string EncodeText(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (char character in value)
        {
            if (character < 128)
            {
                builder.Append(character);
            }
            else
            {
                builder.Append("\\U+").Append(((int)character).ToString("X4", CultureInfo.InvariantCulture));
            }
        }

        return builder.ToString();
    }
}
