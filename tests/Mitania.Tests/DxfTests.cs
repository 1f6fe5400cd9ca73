/*
 * Tests that write small ASCII DXF drawings into a per-test temporary folder, load them with
 * DxfDocument.Load and check what comes back: entities in file order, layer and colour data,
 * blocks with attributes, text styles and spline sampling. Other tests cover the refusal of a
 * non-DXF file and of an R14 header, the save-and-reload round trip, and which drawings
 * LegacyDxfSplineFallback claims whole. Each test builds its own files through WriteDxf, and
 * Dispose removes the whole folder afterwards.
 */
using System.Globalization;
using netDxf;
using netDxf.Entities;
using netDxf.Units;

namespace Mitania.Tests;

// DxfImportService walks the DxfDocument that netDxf loads, by entity type name and property name.
// Its TryImport (and LegacyDxfSplineFallback.TryImport) cannot run here: DxfImportResult holds
// System.Windows.Point (WindowsBase), which does not load without the Windows desktop runtime.
// These tests cover the document it walks and the choice of the legacy spline parser.
public class DxfTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and file names
    /// such as "drawing.dxf" never clash between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("mitania-dxf-test-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    // One "code value" pair per line; written out as the two lines of an ASCII DXF.
    private string WriteDxf(string name, string pairs)
    {
        // Trimming strips the raw string's indentation, and blank lines are dropped. Each line
        // splits at its first space only, so "3 Prima parte\P" keeps its inner space in the value.
        // A line with no space gets an empty value line.
        var lines = pairs.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .SelectMany(line =>
            {
                var space = line.IndexOf(' ');
                return space < 0 ? new[] { line, string.Empty } : new[] { line[..space], line[(space + 1)..] };
            });
        var path = Path.Combine(_root, name);
        // The trailing CRLF ends the final "EOF" value line like every other line.
        File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
        return path;
    }

    /// <summary>
    /// One entity of each kind the import reads, plus a HATCH it skips. The layers cover a plain
    /// colour (Cut), a layer turned off by a negative 62 (Hidden), one frozen by 70 = 1 (Frozen)
    /// and a 420 true colour (Engrave). The Titoli style names Arial in ACAD extended data, and the
    /// block Bolt has its base point at (5, 5).
    /// </summary>
    private const string Drawing = """
        0 SECTION
        2 HEADER
        9 $ACADVER
        1 AC1015
        9 $INSUNITS
        70 4
        0 ENDSEC
        0 SECTION
        2 TABLES
        0 TABLE
        2 LAYER
        70 4
        0 LAYER
        2 Cut
        70 0
        62 1
        0 LAYER
        2 Hidden
        70 0
        62 -3
        0 LAYER
        2 Frozen
        70 1
        62 5
        0 LAYER
        2 Engrave
        70 0
        62 30
        420 16744448
        0 ENDTAB
        0 TABLE
        2 STYLE
        70 1
        0 STYLE
        2 Titoli
        70 0
        3 arial.ttf
        1001 ACAD
        1000 Arial
        0 ENDTAB
        0 ENDSEC
        0 SECTION
        2 BLOCKS
        0 BLOCK
        8 0
        2 Bolt
        70 0
        10 5
        20 5
        30 0
        0 CIRCLE
        8 0
        10 5
        20 5
        40 2
        0 LINE
        8 Cut
        10 3
        20 5
        11 7
        21 5
        0 ENDBLK
        0 ENDSEC
        0 SECTION
        2 ENTITIES
        0 LINE
        8 Cut
        62 3
        10 0
        20 0
        30 0
        11 100
        21 0
        31 0
        0 ARC
        8 0
        10 50
        20 50
        40 25
        50 0
        51 90
        0 CIRCLE
        8 Hidden
        10 10
        20 10
        40 5
        0 HATCH
        8 0
        2 SOLID
        0 LWPOLYLINE
        8 Engrave
        90 3
        70 1
        10 0
        20 0
        42 1
        10 10
        20 0
        10 10
        20 10
        0 POLYLINE
        8 0
        66 1
        70 0
        0 VERTEX
        8 0
        10 0
        20 0
        0 VERTEX
        8 0
        10 20
        20 0
        42 -0.5
        0 VERTEX
        8 0
        10 20
        20 20
        0 SEQEND
        0 SPLINE
        8 0
        70 8
        71 2
        72 6
        73 3
        40 0
        40 0
        40 0
        40 1
        40 1
        40 1
        10 0
        20 0
        10 5
        20 10
        10 10
        20 0
        0 ELLIPSE
        8 0
        10 0
        20 0
        11 10
        21 0
        40 0.5
        41 0
        42 6.283185307179586
        0 INSERT
        8 0
        66 1
        2 Bolt
        10 100
        20 100
        41 2
        42 2
        50 90
        0 ATTRIB
        8 Cut
        10 100
        20 90
        40 2
        1 B1
        2 ID
        0 SEQEND
        0 TEXT
        8 0
        7 Titoli
        10 1
        20 2
        40 3.5
        1 Ciao
        50 30
        0 MTEXT
        8 0
        10 4
        20 5
        40 2.5
        3 Prima parte\P
        1 \U+00D8 fine
        50 90
        0 POINT
        8 Frozen
        10 7
        20 8
        0 ENDSEC
        0 EOF
        """;

    [Fact]
    public void LoadReadsTheEntitiesLayersBlocksAndUnitsTheImportWalks()
    {
        // The stub Arc, Line and other entity types are what Load returns here, so casts by
        // position below depend on the order of the ENTITIES section.
        var document = DxfDocument.Load(WriteDxf("drawing.dxf", Drawing));

        // The import dispatches on these type names; HATCH is not read, so it is not there.
        Assert.Equal(
            new[] { "Line", "Arc", "Circle", "LwPolyline", "Polyline2D", "Spline", "Ellipse", "Insert", "Text", "MText", "Point" },
            document.Entities.Select(entity => entity.GetType().Name));
        // The import turns the unit's name into its millimetre scale.
        Assert.Equal(nameof(DrawingUnits.Millimeters), document.DrawingVariables.InsUnits.ToString());

        // Group 62 on the LINE sets its own index 3, while the layer keeps index 1 from the LAYER
        // table.
        var line = (Line)document.Entities[0];
        Assert.Equal((new Vector3(0, 0, 0), new Vector3(100, 0, 0)), (line.StartPoint, line.EndPoint));
        Assert.Equal(("Cut", 1, 3), (line.Layer.Name, (int)line.Layer.Color.Index, (int)line.Color.Index));
        // An entity coloured only by index carries no RGB component.
        Assert.Null(line.Color.R);
        var arc = (Arc)document.Entities[1];
        Assert.Equal((50.0, 50.0, 25.0, 0.0, 90.0), (arc.Center.X, arc.Center.Y, arc.Radius, arc.StartAngle, arc.EndAngle));
        // The ARC has no group 62, so it takes its colour from its layer.
        Assert.True(arc.Color.IsByLayer);
        var circle = (Circle)document.Entities[2];
        // The Hidden layer's 62 is -3, which turns the layer off.
        Assert.Equal((10.0, 5.0, false), (circle.Center.X, circle.Radius, circle.Layer.IsVisible));

        var lwPolyline = (LwPolyline)document.Entities[3];
        // Group 70 = 1 sets the closed bit.
        Assert.True(lwPolyline.IsClosed);
        // A 42 belongs to the vertex written before it, so only the first vertex gets bulge 1,
        // that is tan(sweep / 4) = 1: a half circle to the next vertex.
        Assert.Equal(new[] { (0.0, 0.0, 1.0), (10.0, 0.0, 0.0), (10.0, 10.0, 0.0) },
            lwPolyline.Vertexes.Select(vertex => (vertex.Position.X, vertex.Position.Y, vertex.Bulge)));
        // 420 = 16744448 = 0xFF8000, split into R 0xFF, G 0x80, B 0x00.
        Assert.Equal(((byte?)0xFF, (byte?)0x80, (byte?)0x00), (lwPolyline.Layer.Color.R, lwPolyline.Layer.Color.G, lwPolyline.Layer.Color.B));
        var polyline = (Polyline2D)document.Entities[4];
        // For POLYLINE the bulge sits on the second VERTEX record, and 70 = 0 leaves it open.
        Assert.Equal(new[] { 0.0, -0.5, 0.0 }, polyline.Vertexes.Select(vertex => vertex.Bulge));
        Assert.False(polyline.IsClosed);

        // A quadratic Bezier: the curve's middle is (5, 5), its ends the outer control points.
        var spline = (Spline)document.Entities[5];
        // With precision 3 on an open curve, steps = 2 and u = 0, 0.5, 1. The middle is 0.25·(0,0)
        // + 0.5·(5,10) + 0.25·(10,0) = (5,5).
        var samples = spline.PolygonalVertexes(3);
        Assert.Equal(new[] { (0.0, 0.0), (5.0, 5.0), (10.0, 0.0) },
            samples.Select(point => (Math.Round(point.X, 9), Math.Round(point.Y, 9))));

        var ellipse = (Ellipse)document.Entities[6];
        // The major-axis end point (10, 0) relative to the centre gives a full axis of 20, and
        // ratio 0.5 makes the minor axis 10. Parameters 0 to 2π make it a full ellipse.
        Assert.Equal((20.0, 10.0, 0.0, true), (ellipse.MajorAxis, ellipse.MinorAxis, ellipse.Rotation, ellipse.IsFullEllipse));

        var insert = (Insert)document.Entities[7];
        // The block's origin comes from its BLOCK base point (groups 10/20).
        Assert.Equal(("Bolt", new Vector3(5, 5, 0)), (insert.Block.Name, insert.Block.Origin));
        Assert.Equal(new[] { "Circle", "Line" }, insert.Block.Entities.Select(entity => entity.GetType().Name));
        // Only 41 and 42 are given, so the Z scale keeps its default of 1.
        Assert.Equal((new Vector3(100, 100, 0), new Vector3(2, 2, 1), 90.0), (insert.Position, insert.Scale, insert.Rotation));
        // The ATTRIB after the INSERT (66 = 1) has its tag in group 2, its value in group 1 and
        // its own layer.
        Assert.Equal(("ID", "B1", "Cut"), (insert.Attributes[0].Tag, insert.Attributes[0].Value, insert.Attributes[0].Layer.Name));

        var text = (Text)document.Entities[8];
        // The family comes from the ACAD extended data (1000 Arial), not from the arial.ttf file
        // name in group 3.
        Assert.Equal(("Ciao", 3.5, 30.0, "Arial"), (text.Value, text.Height, text.Rotation, text.Style.FontFamilyName));
        var mText = (MText)document.Entities[9];
        // Group 3 comes before group 1 in the joined value, and the \U+00D8 escape is read as Ø.
        // Rounding to 9 places absorbs floating error in the rotation.
        Assert.Equal((@"Prima parte\PØ fine", 90.0), (mText.Value, Math.Round(mText.Rotation, 9)));
        var point = (netDxf.Entities.Point)document.Entities[10];
        Assert.Equal((7.0, 8.0, true), (point.Position.X, point.Position.Y, point.Layer.IsFrozen));
    }

    [Fact]
    public void RationalSplineWithWeightsIsSampledOnItsCircle()
    {
        // A quarter of the unit circle as a rational quadratic: the middle weight is cos(45°).
        var path = WriteDxf("arc-spline.dxf", """
            0 SECTION
            2 ENTITIES
            0 SPLINE
            8 0
            70 12
            71 2
            40 0
            40 0
            40 0
            40 1
            40 1
            40 1
            10 1
            20 0
            41 1
            10 1
            20 1
            41 0.7071067811865476
            10 0
            20 1
            41 1
            0 ENDSEC
            0 EOF
            """);

        var spline = (Spline)Assert.Single(DxfDocument.Load(path).Entities);

        // At u = 0.5 the weights blend to 0.25 + 0.5·0.7071 + 0.25 = 0.8536, and x = (0.25 +
        // 0.3536) / 0.8536 = 0.7071, which lies on the circle. Nine samples check the whole
        // quarter.
        Assert.All(spline.PolygonalVertexes(9), point => Assert.Equal(1.0, Math.Sqrt(point.X * point.X + point.Y * point.Y), 9));
    }

    [Fact]
    public void LoadRejectsAFileThatIsNotDxf()
    {
        var path = Path.Combine(_root, "note.dxf");
        // Plain prose with no group codes, so parsing fails at once.
        File.WriteAllText(path, "Questo non è un disegno\nma un appunto.\n");

        // The import catches this and reports "InvalidDataException: ..." as its error.
        var error = Assert.Throws<InvalidDataException>(() => DxfDocument.Load(path));
        Assert.Contains("line 1", error.Message);
    }

    [Fact]
    public void LoadRefusesR14AndReadsTheCopyRelabelledAsAutoCad2000()
    {
        const string r14 = """
            0 SECTION
            2 HEADER
            9 $ACADVER
            1 AC1014
            0 ENDSEC
            0 SECTION
            2 ENTITIES
            0 LINE
            8 0
            10 0
            20 0
            11 1
            21 1
            0 ENDSEC
            0 EOF
            """;
        var path = WriteDxf("r14.dxf", r14);

        // The import recognises the refusal by this wording and then loads a copy labelled AC1015.
        var error = Assert.Throws<NotSupportedException>(() => DxfDocument.Load(path));
        // Checked without regard to case; the message must also name the version found.
        Assert.Contains("version not supported", error.Message, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("AC1014", error.Message);

        // Only the version label changes, so the same LINE must now load.
        var copy = WriteDxf("r14-as-2000.dxf", r14.Replace("AC1014", "AC1015"));
        Assert.IsType<Line>(Assert.Single(DxfDocument.Load(copy).Entities));
    }

    [Fact]
    public void OnlyR13AndR14SplineOnlyDrawingsGoWhollyToTheLegacySplineParser()
    {
        // Builds a header with the given version and one minimal entity (only layer 8) per name.
        // The file name joins version and entity names, so each call writes a distinct file.
        string Drawing(string version, params string[] entities) => WriteDxf(version + string.Concat(entities) + ".dxf",
            $"0 SECTION\n2 HEADER\n9 $ACADVER\n1 {version}\n0 ENDSEC\n0 SECTION\n2 ENTITIES\n"
            + string.Concat(entities.Select(entity => $"0 {entity}\n8 0\n"))
            + "0 ENDSEC\n0 EOF\n");

        // AC1014 is R14 and AC1012 is R13; drawings holding only splines in these versions are
        // claimed whole.
        Assert.True(LegacyDxfSplineFallback.ShouldHandleEntireDocument(Drawing("AC1014", "SPLINE", "SPLINE")));
        Assert.True(LegacyDxfSplineFallback.ShouldHandleEntireDocument(Drawing("AC1012", "SPLINE")));
        // Any other entity, a newer version or no spline at all leaves the drawing to the main import.
        Assert.False(LegacyDxfSplineFallback.ShouldHandleEntireDocument(Drawing("AC1014", "SPLINE", "LINE")));
        Assert.False(LegacyDxfSplineFallback.ShouldHandleEntireDocument(Drawing("AC1015", "SPLINE")));
        Assert.False(LegacyDxfSplineFallback.ShouldHandleEntireDocument(Drawing("AC1014")));
    }

    [Fact]
    public void SaveWritesADxfThatLoadsBackTheSameDrawing()
    {
        var document = DxfDocument.Load(WriteDxf("drawing.dxf", Drawing));
        // Changing the units before saving shows the header is written out, not just kept from the
        // loaded file.
        document.DrawingVariables.InsUnits = DrawingUnits.Inches;
        var saved = Path.Combine(_root, "saved.dxf");
        document.Save(saved);

        var reloaded = DxfDocument.Load(saved);

        Assert.Equal(nameof(DrawingUnits.Inches), reloaded.DrawingVariables.InsUnits.ToString());
        // Comparing Describe strings compares each entity's type, layer state, colour and geometry
        // in file order.
        Assert.Equal(document.Entities.Select(Describe), reloaded.Entities.Select(Describe));
        // Characters outside ASCII travel as \U+XXXX escapes in an AutoCAD 2000 file.
        Assert.Contains(@"\U+00D8 fine", File.ReadAllText(saved));
    }

    /// <summary>
    /// Builds a one-line fingerprint of an entity, so two loads of the same drawing give equal
    /// strings. A spline adds its degree, knots and eight sampled points, and an insert adds its
    /// block contents and attributes. An entity type not listed gives only the head plus "?".
    /// </summary>
    private static string Describe(EntityObject entity)
    {
        // Rounding to 9 places hides tiny float differences after the save and reload, and the
        // invariant culture keeps the decimal point the same on every machine.
        static string F(double value) => Math.Round(value, 9).ToString(CultureInfo.InvariantCulture);
        static string P(Vector3 point) => $"({F(point.X)},{F(point.Y)},{F(point.Z)})";
        var layer = entity.Layer;
        // The head records layer name, colour index, red component, visibility and frozen state,
        // then the entity's own colour index.
        var head = $"{entity.GetType().Name} {layer.Name}:{layer.Color.Index}/{layer.Color.R}/{layer.IsVisible}/{layer.IsFrozen} {entity.Color.Index}";
        return head + " " + entity switch
        {
            Line line => P(line.StartPoint) + P(line.EndPoint),
            Arc arc => $"{P(arc.Center)} {F(arc.Radius)} {F(arc.StartAngle)} {F(arc.EndAngle)}",
            Circle circle => $"{P(circle.Center)} {F(circle.Radius)}",
            LwPolyline lw => $"{lw.IsClosed} " + string.Join(";", lw.Vertexes.Select(v => $"{F(v.Position.X)},{F(v.Position.Y)},{F(v.Bulge)}")),
            Polyline2D pl => $"{pl.IsClosed} " + string.Join(";", pl.Vertexes.Select(v => $"{F(v.Position.X)},{F(v.Position.Y)},{F(v.Bulge)}")),
            Spline spline => $"{spline.Degree} {string.Join(",", spline.Knots.Select(F))} " + string.Join("", spline.PolygonalVertexes(8).Select(P)),
            Ellipse ellipse => $"{P(ellipse.Center)} {F(ellipse.MajorAxis)} {F(ellipse.MinorAxis)} {F(ellipse.Rotation)} {F(ellipse.StartAngle)} {F(ellipse.EndAngle)}",
            Insert insert => $"{insert.Block.Name} {P(insert.Block.Origin)} {insert.Block.Entities.Count} {P(insert.Position)} {P(insert.Scale)} {F(insert.Rotation)} "
                             + string.Join(";", insert.Attributes.Select(a => $"{a.Tag}={a.Value}@{P(a.Position)}/{a.Layer.Name}")),
            Text text => $"{text.Value} {P(text.Position)} {F(text.Height)} {F(text.Rotation)} {text.Style.FontFamilyName}",
            MText mText => $"{mText.Value} {P(mText.Position)} {F(mText.Height)} {F(mText.Rotation)} {mText.Style.FontFamilyName}",
            netDxf.Entities.Point point => P(point.Position),
            _ => "?"
        };
    }
}
