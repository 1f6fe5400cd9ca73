/*
 * Converts a DXF file into millimetre-based 2D paths and text items collected in a
 * DxfImportResult. TryImport loads the document through netDxf, retrying from a temporary copy
 * whose legacy version label has been rewritten, then passes each non-null top-level entity to
 * ProcessEntity. ProcessEntity dispatches on the runtime type name to per-kind importers, which
 * tessellate curves and push every point through an accumulated DxfAffine transform. Properties
 * are read by reflection from lists of alternative names, so a missing member falls back to a
 * default instead of throwing. Inserts recurse into block contents under a shared name stack and a
 * depth limit, and layer name and colour are stamped onto whatever each entity appended.
 * CleanupAndNormalize finally moves the result into a top-left, Y-down frame, and a legacy spline
 * fallback is consulted before netDxf and again after any failure.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using netDxf;

namespace Mitania;

/// <summary>
/// Holds no mutable state of its own; everything an import builds lives in the result object and in
/// the block stack passed from call to call.
/// </summary>
internal static class DxfImportService
{
    /// <summary>
    /// Maximum allowed gap, in output millimetres, between a true curve and the chords that replace
    /// it; GetCurveSegmentCount derives the largest segment angle from it and also uses it as a
    /// floor for the radius.
    /// </summary>
    private const double GeometryToleranceMm = 0.02;
    /// <summary>
    /// Upper bound on the number of segments produced for a single curve piece, whatever the
    /// tolerance asks for.
    /// </summary>
    private const int MaxCurveSegments = 2048;
    /// <summary>
    /// Nesting limit for ProcessEntity recursion through inserts and exploded entities; anything
    /// deeper is dropped silently and is counted neither as imported nor as unsupported.
    /// </summary>
    private const int MaxBlockDepth = 24;
    /// <summary>
    /// Per-axis distance under which two points count as the same, checked in output units by
    /// AreClose; the same value is also the minimum radius for circles, arcs and ellipses and the
    /// minimum chord for bulge segments, checked in source units.
    /// </summary>
    private const double PointEpsilon = 0.00001;

    /// <summary>
    /// Tries up to three routes in order: the legacy spline fallback when it claims the whole file,
    /// then netDxf, then the fallback again after any failure or an empty netDxf result. It returns
    /// true only with at least one path or text; on failure the result is replaced by an empty
    /// instance so partial geometry is not returned, and the error joins the netDxf message with
    /// the fallback message.
    /// </summary>
    public static bool TryImport(string filePath, out DxfImportResult result, out string error)
    {
        result = new DxfImportResult();
        error = string.Empty;
        string? compatibilityCopy = null;
        string primaryError = string.Empty;
        try
        {
            // If the fallback claims the file and succeeds, netDxf is never invoked; if it claims
            // the file but fails, control continues through netDxf and the fallback is tried once
            // more at the end.
            if (LegacyDxfSplineFallback.ShouldHandleEntireDocument(filePath)
                && LegacyDxfSplineFallback.TryImport(filePath, out DxfImportResult splineResult, out string splineError))
            {
                result = splineResult;
                error = string.Empty;
                return true;
            }

            // compatibilityCopy is set only when a temporary file was written; the finally block
            // deletes it whatever happens afterwards.
            DxfDocument? document = LoadDocumentWithLegacyCompatibility(filePath, out compatibilityCopy, out primaryError);

            if (document != null)
            {
                // The unit factor becomes the root transform, so every importer already produces
                // millimetres and the tessellation tolerance in GetCurveSegmentCount is judged in
                // millimetres.
                var (unitScale, unitName) = ResolveUnits(document);
                result.UnitScaleToMillimeters = unitScale;
                // A suffix marks documents that were read from the rewritten copy rather than from
                // the original file.
                result.SourceUnits = compatibilityCopy == null
                    ? unitName
                    : unitName + " · compatibilità AutoCAD R14";
                var transform = DxfAffine.Scale(unitScale, unitScale);
                // Names of the blocks currently being expanded, compared case-insensitively;
                // ImportInsert uses it to stop a block that references itself directly or through
                // other blocks.
                var blockStack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Top-level entities start at depth 0 with no inherited layer, so an entity on
                // layer "0" here keeps its own name and colour.
                foreach (object? item in Enumerate(document.Entities))
                {
                    ProcessEntity(item, transform, result, blockStack, 0, inheritedLayer: null);
                }

                // Must run after the whole walk, because the shift and flip depend on the bounds
                // of all paths and texts together.
                CleanupAndNormalize(result);
                if (result.Paths.Count > 0 || result.Texts.Count > 0)
                {
                    return true;
                }

                // Reached when the document loaded but yielded nothing usable; the message lists
                // the rejected type names sorted alphabetically and is shown only if the fallback
                // below also fails.
                primaryError = result.UnsupportedEntityTypes.Count > 0
                    ? "Il DXF contiene soltanto entità non convertibili: "
                      + string.Join(", ", result.UnsupportedEntityTypes.OrderBy(x => x)) + "."
                    : "Il DXF non contiene geometrie 2D utilizzabili.";
            }
        }
        catch (Exception ex)
        {
            // Any exception during loading or the walk becomes the primary message instead of
            // propagating, so the fallback below still runs.
            primaryError = ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            // Runs before the fallback, so the temporary copy is already gone when the fallback
            // reads the original path.
            TryDeleteCompatibilityCopy(compatibilityCopy);
        }

        // Second chance for every failure route: a load error, an exception during the walk, or a
        // document that produced no paths or texts.
        if (LegacyDxfSplineFallback.TryImport(filePath, out DxfImportResult fallbackResult, out string fallbackError))
        {
            result = fallbackResult;
            error = string.Empty;
            return true;
        }

        result = new DxfImportResult();
        // When the fallback gives no message, only the netDxf message is reported.
        error = string.IsNullOrWhiteSpace(fallbackError)
            ? primaryError
            : primaryError + " Compatibilità spline legacy: " + fallbackError;
        return false;
    }

    /// <summary>
    /// Loads the file directly first. A null document, or an exception recognised as an unsupported
    /// legacy version, leads to a patched temporary copy that is loaded instead; any other
    /// exception returns null at once with its message. On success through the copy,
    /// compatibilityCopy holds its path and the caller must delete it.
    /// </summary>
    private static DxfDocument? LoadDocumentWithLegacyCompatibility(
        string filePath,
        out string? compatibilityCopy,
        out string error)
    {
        compatibilityCopy = null;
        error = string.Empty;

        try
        {
            DxfDocument? loaded = DxfDocument.Load(filePath);
            if (loaded != null)
            {
                return loaded;
            }

            // There is no return here: a null document also falls through to the
            // compatibility-copy attempt, with this text kept as the base error.
            error = "Il lettore DXF non è riuscito ad aprire il documento.";
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            // Only version-related failures are retried; for any other exception a patched copy
            // would fail in the same way.
            if (!IsUnsupportedLegacyVersion(ex))
            {
                return null;
            }
        }

        // If no copy could be made, the reason for that is appended to the original load error so
        // both are reported.
        if (!TryCreateAutoCad2000CompatibilityCopy(filePath, out compatibilityCopy, out string conversionError))
        {
            if (!string.IsNullOrWhiteSpace(conversionError))
            {
                error = (error + " " + conversionError).Trim();
            }

            return null;
        }

        try
        {
            DxfDocument? converted = DxfDocument.Load(compatibilityCopy);
            if (converted == null)
            {
                error = "Il DXF R14 è stato riconosciuto, ma il lettore non è riuscito a interpretarne le entità.";
            }

            return converted;
        }
        catch (Exception ex)
        {
            // A failure of the second load replaces the first message, since that one only
            // described the unsupported version.
            error = ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Recognises version rejections by substrings of the exception type name and message instead
    /// of by a specific exception type; any single match is enough.
    /// </summary>
    private static bool IsUnsupportedLegacyVersion(Exception exception)
    {
        string typeName = exception.GetType().Name;
        string message = exception.Message ?? string.Empty;

        return typeName.Contains("VersionNotSupported", StringComparison.OrdinalIgnoreCase)
            || message.Contains("version not supported", StringComparison.OrdinalIgnoreCase)
            || message.Contains("AutoCad14", StringComparison.OrdinalIgnoreCase)
            || message.Contains("AutoCad12", StringComparison.OrdinalIgnoreCase)
            || message.Contains("AC1014", StringComparison.OrdinalIgnoreCase)
            || message.Contains("AC1009", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the whole file, refuses empty and binary DXF, finds the $ACADVER header variable, and
    /// looks for a legacy label in the text just after it. The earliest match is overwritten in
    /// place by a label of the same length, and the bytes go to a new temporary file. On any
    /// failure compatibilityCopy is null and error explains why.
    /// </summary>
    private static bool TryCreateAutoCad2000CompatibilityCopy(
        string filePath,
        out string? compatibilityCopy,
        out string error)
    {
        compatibilityCopy = null;
        error = string.Empty;

        try
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            if (bytes.Length == 0)
            {
                error = "Il file DXF è vuoto.";
                return false;
            }

            // Only the first 64 bytes are decoded, which is enough to see the binary DXF sentinel
            // at the start of the file.
            string head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 64));
            if (head.StartsWith("AutoCAD Binary DXF", StringComparison.OrdinalIgnoreCase))
            {
                error = "La conversione di compatibilità automatica è disponibile solo per DXF ASCII legacy.";
                return false;
            }

            // ASCII decoding turns each byte into exactly one character, replacing non-ASCII bytes
            // with '?', so a character index in text is also the byte offset in bytes; that is
            // what lets versionPosition be used directly with Buffer.BlockCopy.
            string text = Encoding.ASCII.GetString(bytes);
            int variableIndex = text.IndexOf("$ACADVER", StringComparison.OrdinalIgnoreCase);
            if (variableIndex < 0)
            {
                error = "Nel DXF non è presente la variabile $ACADVER.";
                return false;
            }

            // The search window stops a matching label elsewhere in the file from being patched;
            // the clamp keeps IndexOf inside the string when $ACADVER sits near the end.
            int searchLength = Math.Min(160, text.Length - variableIndex);

            // AC1012/AC1014 (AutoCAD R13/R14) e AC1009 (AutoCAD R12) non sono
            // supportate dal lettore DXF.
            // Cambiamo quindi solo l'etichetta di versione in AC1015 (AutoCAD 2000):
            // la lunghezza del contenuto resta invariata e l'input
            // originale non viene mai modificato.
            int versionPosition = -1;
            // The label at the smallest position wins, not the first one in this list, so the
            // value closest to $ACADVER is the one patched.
            string[] legacyVersions = ["AC1014", "AC1012", "AC1009"];
            foreach (string legacyVersion in legacyVersions)
            {
                int position = text.IndexOf(legacyVersion, variableIndex, searchLength, StringComparison.OrdinalIgnoreCase);
                if (position >= 0 && (versionPosition < 0 || position < versionPosition))
                {
                    versionPosition = position;
                }
            }

            if (versionPosition < 0)
            {
                error = "La versione DXF legacy non è riconosciuta come R12/R13/R14.";
                return false;
            }

            // Six bytes replace six bytes, so the file length and every later offset stay
            // unchanged.
            byte[] replacement = Encoding.ASCII.GetBytes("AC1015");
            Buffer.BlockCopy(replacement, 0, bytes, versionPosition, replacement.Length);

            // A new GUID per call keeps concurrent or repeated imports from writing to the same
            // temporary file.
            compatibilityCopy = Path.Combine(
                Path.GetTempPath(),
                $"vectorforge_dxf_compat_{Guid.NewGuid():N}.dxf");
            File.WriteAllBytes(compatibilityCopy, bytes);
            return true;
        }
        catch (Exception ex)
        {
            error = "Impossibile preparare la copia DXF compatibile: " + ex.Message;
            // If writing failed after the path was chosen, any partial file is removed before the
            // path is cleared.
            TryDeleteCompatibilityCopy(compatibilityCopy);
            compatibilityCopy = null;
            return false;
        }
    }

    /// <summary>
    /// Best-effort removal of a temporary copy; a null or blank path is ignored.
    /// </summary>
    private static void TryDeleteCompatibilityCopy(string? compatibilityCopy)
    {
        if (string.IsNullOrWhiteSpace(compatibilityCopy))
        {
            return;
        }

        try
        {
            if (File.Exists(compatibilityCopy))
            {
                File.Delete(compatibilityCopy);
            }
        }
        catch
        {
            // La copia è temporanea; l'eliminazione non deve influenzare l'esito dell'import.
        }
    }

    /// <summary>
    /// Central dispatch for one entity, also reached recursively from inserts and exploded
    /// entities. Null or too-deep entities are skipped without counting; entities on hidden or
    /// frozen layers are counted as skipped. The path and text counts taken before importing mark
    /// exactly which items this entity appended, so its layer metadata can be stamped on them
    /// alone.
    /// </summary>
    private static void ProcessEntity(
        object? entity,
        DxfAffine transform,
        DxfImportResult result,
        HashSet<string> blockStack,
        int depth,
        DxfLayerMetadata? inheritedLayer)
    {
        if (entity == null || depth > MaxBlockDepth)
        {
            return;
        }

        if (!IsEntityVisible(entity))
        {
            result.SkippedInvisibleEntityCount++;
            return;
        }

        // Resolved before importing, because inserts and exploded entities hand it to their
        // children as the inherited layer.
        DxfLayerMetadata entityLayer = ResolveDxfLayerMetadata(entity, inheritedLayer);
        int pathStartIndex = result.Paths.Count;
        int textStartIndex = result.Texts.Count;
        // Dispatch uses the simple type name, so any type with one of these names matches,
        // whatever its namespace.
        string type = entity.GetType().Name;
        bool pathShouldKeepResolvedEntityLayer = false;
        // Each importer returns false when required properties are missing or the shape is
        // degenerate; that sends the entity on to the Explode attempt below.
        bool imported = type switch
        {
            "Line" => ImportLine(entity, transform, result),
            "Circle" => ImportCircle(entity, transform, result),
            "Arc" => ImportArc(entity, transform, result),
            "Ellipse" => ImportEllipse(entity, transform, result),
            "LwPolyline" or "Polyline2D" or "Polyline3D" => ImportPolyline(entity, transform, result, type),
            "Spline" => ImportSpline(entity, transform, result),
            "Insert" => ImportInsert(entity, transform, result, blockStack, depth, entityLayer),
            "Text" => ImportText(entity, transform, result, multiline: false),
            "MText" => ImportText(entity, transform, result, multiline: true),
            "Hatch" => ImportHatch(entity, transform, result, blockStack, depth),
            "Solid" or "Trace" or "Face3D" => ImportVertexShape(entity, transform, result, type),
            "Leader" => ImportVertexCollection(entity, transform, result, type, closed: false),
            "Point" => ImportPoint(entity, transform, result),
            _ => false
        };

        // Children of an insert already received their own layers through their own ProcessEntity
        // calls; stamping the insert's layer over them here would erase those per-child layers.
        if (imported && string.Equals(type, "Insert", StringComparison.Ordinal))
        {
            pathShouldKeepResolvedEntityLayer = true;
        }

        if (!imported)
        {
            // Also covers known types whose importer rejected the entity, for example an Arc with
            // no readable radius, as long as the type offers a parameterless Explode.
            imported = TryExplodeEntity(entity, transform, result, blockStack, depth, entityLayer);
            pathShouldKeepResolvedEntityLayer = imported;
        }

        if (imported && !pathShouldKeepResolvedEntityLayer)
        {
            // Overwrites every path and text appended since the start indexes, including texts an
            // importer added.
            ApplyDxfLayerMetadata(result, pathStartIndex, textStartIndex, entityLayer);
        }

        if (imported)
        {
            // Counted once per source entity at every level, so an insert and each of its imported
            // children all add to this total.
            result.ImportedSourceEntityCount++;
        }
        else
        {
            // Records the type name, which TryImport lists when nothing at all could be imported.
            result.UnsupportedEntityTypes.Add(type);
        }
    }

    /// <summary>
    /// Overwrites layer name and colour on every path and text from the given start indexes to the
    /// end of each list; the Math.Max guard makes a negative start act as 0.
    /// </summary>
    private static void ApplyDxfLayerMetadata(
        DxfImportResult result,
        int pathStartIndex,
        int textStartIndex,
        DxfLayerMetadata metadata)
    {
        for (int index = Math.Max(0, pathStartIndex); index < result.Paths.Count; index++)
        {
            result.Paths[index].SourceLayerName = metadata.Name;
            result.Paths[index].SourceLayerColor = metadata.Color;
        }

        for (int index = Math.Max(0, textStartIndex); index < result.Texts.Count; index++)
        {
            result.Texts[index].SourceLayerName = metadata.Name;
            result.Texts[index].SourceLayerColor = metadata.Color;
        }
    }

    /// <summary>
    /// The name comes from the entity's Layer; a blank name takes the inherited name, or "0" at top
    /// level. The colour comes from the entity's explicit colour, then the layer's colour, then the
    /// inherited colour. For example, a block entity on "0" inside an insert on layer "WALLS" in
    /// red comes out as ("WALLS", red), even if it has a colour of its own.
    /// </summary>
    private static DxfLayerMetadata ResolveDxfLayerMetadata(
        object entity,
        DxfLayerMetadata? inheritedLayer)
    {
        object? layer = GetProperty(entity, "Layer");
        string name = Convert.ToString(
            GetProperty(layer, "Name"),
            CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            name = inheritedLayer?.Name ?? "0";
        }

        // In DXF, layer "0" nelle entità dei blocchi è ByBlock (non ByLayer).
        if (string.Equals(name, "0", StringComparison.OrdinalIgnoreCase) && inheritedLayer != null)
        {
            return inheritedLayer.Value;
        }

        // ReadDxfColor returns null for ByLayer and ByBlock, which is what lets each step fall
        // through to the next source.
        string? color = ReadDxfColor(entity) ?? ReadDxfColor(layer) ?? inheritedLayer?.Color;
        return new DxfLayerMetadata(name, color);
    }

    /// <summary>
    /// Tries, in order, explicit RGB properties, the RGB of the object returned by ToColor(), and
    /// an Index or AciIndex looked up in the basic table. ByLayer, ByBlock and unreadable colours
    /// give null. The text is ARGB hex with full alpha, so R=255, G=128, B=0 becomes "#FFFF8000".
    /// </summary>
    private static string? ReadDxfColor(object? owner)
    {
        object? color = GetProperty(owner, "Color");
        if (color == null || GetBool(color, false, "IsByLayer", "ByLayer")
            || GetBool(color, false, "IsByBlock", "ByBlock"))
        {
            return null;
        }

        if (TryReadDxfRgb(color, out int red, out int green, out int blue))
        {
            return $"#FF{red:X2}{green:X2}{blue:X2}";
        }

        object? legacyColor = null;
        // A failing reflection call leaves legacyColor null, and TryReadDxfRgb then rejects it.
        try { legacyColor = color.GetType().GetMethod("ToColor", Type.EmptyTypes)?.Invoke(color, null); }
        catch { }
        if (TryReadDxfRgb(legacyColor, out red, out green, out blue))
        {
            return $"#FF{red:X2}{green:X2}{blue:X2}";
        }

        // The index is rounded before the lookup, and only indexes 1 to 9 give a colour.
        if (TryConvertDouble(GetProperty(color, "Index", "AciIndex"), out double aci))
        {
            return GetBasicAciColor((int)Math.Round(aci));
        }

        return null;
    }

    /// <summary>
    /// All three channels must be readable; each is rounded and clamped to 0..255, so 300.4 becomes
    /// 255 and -2 becomes 0.
    /// </summary>
    private static bool TryReadDxfRgb(object? color, out int red, out int green, out int blue)
    {
        red = green = blue = 0;
        if (color == null
            || !TryConvertDouble(GetProperty(color, "R", "Red"), out double r)
            || !TryConvertDouble(GetProperty(color, "G", "Green"), out double g)
            || !TryConvertDouble(GetProperty(color, "B", "Blue"), out double b))
        {
            return false;
        }

        red = Math.Clamp((int)Math.Round(r), 0, 255);
        green = Math.Clamp((int)Math.Round(g), 0, 255);
        blue = Math.Clamp((int)Math.Round(b), 0, 255);
        return true;
    }

    /// <summary>
    /// Maps only the first nine colour indexes; any other index returns null, which leaves the
    /// colour to the next source in ResolveDxfLayerMetadata.
    /// </summary>
    private static string? GetBasicAciColor(int index) => index switch
    {
        1 => "#FFFF0000", 2 => "#FFFFFF00", 3 => "#FF00FF00", 4 => "#FF00FFFF",
        5 => "#FF0000FF", 6 => "#FFFF00FF", 7 => "#FFFFFFFF", 8 => "#FF808080",
        9 => "#FFC0C0C0", _ => null
    };

    /// <summary>
    /// Both endpoints are required; the line becomes a two-point open path. AddPath may still
    /// discard it if the transformed endpoints coincide, and the return value only reports that the
    /// endpoints could be read.
    /// </summary>
    private static bool ImportLine(object entity, DxfAffine transform, DxfImportResult result)
    {
        if (!TryGetPoint(entity, out Point start, "StartPoint", "Start")
            || !TryGetPoint(entity, out Point end, "EndPoint", "End"))
        {
            return false;
        }

        AddPath(result, new[] { transform.Apply(start), transform.Apply(end) }, false, "LINE");
        return true;
    }

    private static bool ImportCircle(object entity, DxfAffine transform, DxfImportResult result)
    {
        // Radii at or below PointEpsilon in source units are rejected so that ProcessEntity can
        // try Explode.
        if (!TryGetPoint(entity, out Point center, "Center")
            || !TryGetDouble(entity, out double radius, "Radius")
            || radius <= PointEpsilon)
        {
            return false;
        }

        // The radius is scaled by MaxScale so the tolerance is judged in output millimetres; a 10
        // mm circle at scale 1 gets 50 segments (see GetCurveSegmentCount).
        int segmentCount = GetCurveSegmentCount(radius * transform.MaxScale, Math.PI * 2.0);
        var points = new List<Point>(segmentCount);
        for (int index = 0; index < segmentCount; index++)
        {
            // Points are spaced 2π/n apart for i < n, with no repeated start point; the closed
            // flag supplies the final segment. Sampling happens before the transform, so a
            // non-uniform or rotated insert distorts the circle into the right shape.
            double angle = (Math.PI * 2.0 * index) / segmentCount;
            Point p = new(
                center.X + Math.Cos(angle) * radius,
                center.Y + Math.Sin(angle) * radius);
            points.Add(transform.Apply(p));
        }

        AddPath(result, points, true, "CIRCLE");
        return true;
    }

    /// <summary>
    /// Angles are in degrees; the arc always runs counterclockwise from start to end, producing
    /// segmentCount+1 points with both ends included, as an open path.
    /// </summary>
    private static bool ImportArc(object entity, DxfAffine transform, DxfImportResult result)
    {
        if (!TryGetPoint(entity, out Point center, "Center")
            || !TryGetDouble(entity, out double radius, "Radius")
            || !TryGetDouble(entity, out double startAngle, "StartAngle")
            || !TryGetDouble(entity, out double endAngle, "EndAngle")
            || radius <= PointEpsilon)
        {
            return false;
        }

        // For example, start 350 and end 10 give a sweep of 20, while equal angles give a full
        // 360.
        double sweep = PositiveSweepDegrees(startAngle, endAngle);
        IReadOnlyList<Point> points = SampleArc(center, radius, startAngle, sweep, transform);
        AddPath(result, points, false, "ARC");
        return true;
    }

    /// <summary>
    /// MajorAxis and MinorAxis are read as full axis lengths and halved into the semi-axes a and b.
    /// Rotation and the start and end angles are optional and default to 0. The angle is used as
    /// the ellipse parameter, and each point is rotated about the centre afterwards.
    /// </summary>
    private static bool ImportEllipse(object entity, DxfAffine transform, DxfImportResult result)
    {
        if (!TryGetPoint(entity, out Point center, "Center")
            || !TryGetDouble(entity, out double major, "MajorAxis")
            || !TryGetDouble(entity, out double minor, "MinorAxis")
            || major <= PointEpsilon
            || minor <= PointEpsilon)
        {
            return false;
        }

        TryGetDouble(entity, out double rotationDegrees, "Rotation");
        TryGetDouble(entity, out double startAngle, "StartAngle");
        TryGetDouble(entity, out double endAngle, "EndAngle");
        // The fallback is true, so an entity without IsFullEllipse is treated as full even when
        // its angles differ; equal angles after normalisation also mean full.
        bool fullEllipse = GetBool(entity, true, "IsFullEllipse")
            || NearlyEqualAngles(startAngle, endAngle);
        double sweep = fullEllipse ? 360.0 : PositiveSweepDegrees(startAngle, endAngle);
        double a = major * 0.5;
        double b = minor * 0.5;
        int segmentCount = GetCurveSegmentCount(
            Math.Max(a, b) * transform.MaxScale,
            sweep * Math.PI / 180.0);
        // A full ellipse has no repeated start point because the closed flag supplies the last
        // segment; a partial one needs one extra point so both ends are included.
        int pointCount = fullEllipse ? segmentCount : segmentCount + 1;
        double rotation = rotationDegrees * Math.PI / 180.0;
        double cos = Math.Cos(rotation);
        double sin = Math.Sin(rotation);
        var points = new List<Point>(pointCount);

        for (int index = 0; index < pointCount; index++)
        {
            // segmentCount is at least 2 from GetCurveSegmentCount, so the Math.Max guard never
            // changes the result.
            double ratio = fullEllipse
                ? index / (double)segmentCount
                : index / (double)Math.Max(1, segmentCount);
            double angle = (startAngle + sweep * ratio) * Math.PI / 180.0;
            double x = Math.Cos(angle) * a;
            double y = Math.Sin(angle) * b;
            Point p = new(
                center.X + x * cos - y * sin,
                center.Y + x * sin + y * cos);
            points.Add(transform.Apply(p));
        }

        AddPath(result, points, fullEllipse, "ELLIPSE");
        return true;
    }

    /// <summary>
    /// Collects vertices with an optional bulge, 0 when missing, and needs at least two usable
    /// vertices. A closed polyline adds a wrap-around segment from the last vertex to the first,
    /// using the last vertex's bulge. Only X and Y are read, so Polyline3D loses its Z values. The
    /// source type is upper-cased, for example "LWPOLYLINE".
    /// </summary>
    private static bool ImportPolyline(
        object entity,
        DxfAffine transform,
        DxfImportResult result,
        string sourceType)
    {
        object? vertices = GetProperty(entity, "Vertexes", "Vertices");
        var source = new List<(Point Point, double Bulge)>();
        foreach (object? vertex in Enumerate(vertices))
        {
            if (TryGetPoint(vertex, out Point point, "Position", "Location", "Point"))
            {
                TryGetDouble(vertex, out double bulge, "Bulge");
                source.Add((point, bulge));
            }
        }

        if (source.Count < 2)
        {
            return false;
        }

        bool closed = GetBool(entity, false, "IsClosed", "Closed");
        var points = new List<Point>();
        // Open polylines have one segment fewer than vertices; closed ones have as many segments
        // as vertices.
        int segmentCount = closed ? source.Count : source.Count - 1;
        for (int index = 0; index < segmentCount; index++)
        {
            (Point start, double bulge) = source[index];
            // The modulo only wraps for the closing segment; on open polylines index+1 always
            // stays inside the list.
            Point end = source[(index + 1) % source.Count].Point;
            // AppendBulgeSegment adds the start point only for the first segment, so vertices
            // shared by neighbouring segments are not duplicated.
            AppendBulgeSegment(points, start, end, bulge, transform);
        }

        AddPath(result, points, closed, sourceType.ToUpperInvariant());
        return true;
    }

    /// <summary>
    /// Needs a PolygonalVertexes(int) method on the entity; without it the method returns false and
    /// ProcessEntity tries Explode. The curve is tessellated in source coordinates and the points
    /// are transformed afterwards.
    /// </summary>
    private static bool ImportSpline(object entity, DxfAffine transform, DxfImportResult result)
    {
        // GetProperty returns the first readable property, so when ControlPoints exists, FitPoints
        // is not consulted even if ControlPoints is empty.
        int controlCount = Enumerate(GetProperty(entity, "ControlPoints", "FitPoints")).Count();
        // 24 steps per control point, clamped to 64..512: 2 points give 64, 5 give 120, and 30
        // give 512.
        int steps = Math.Clamp(Math.Max(64, controlCount * 24), 64, 512);
        MethodInfo? method = entity.GetType().GetMethod(
            "PolygonalVertexes",
            new[] { typeof(int) });
        if (method == null)
        {
            return false;
        }

        // An exception thrown here is not caught locally; it ends the netDxf pass in TryImport's
        // catch, after which the legacy fallback is tried.
        object? vertices = method.Invoke(entity, new object[] { steps });
        var points = new List<Point>();
        foreach (object? vertex in Enumerate(vertices))
        {
            if (TryConvertPoint(vertex, out Point point))
            {
                points.Add(transform.Apply(point));
            }
        }

        bool closed = GetBool(entity, false, "IsClosed")
            || GetBool(entity, false, "IsClosedPeriodic");
        AddPath(result, points, closed, "SPLINE");
        return points.Count >= 2;
    }

    /// <summary>
    /// Expands a block reference by recursing into the block's entities once per array cell. A
    /// block already on the stack returns true without drawing anything, so the insert counts as
    /// imported. The name is removed in finally, which lets sibling inserts of the same block
    /// expand; only the insert's ancestors are blocked. Children inherit this insert's resolved
    /// layer and go one level deeper.
    /// </summary>
    private static bool ImportInsert(
        object entity,
        DxfAffine parentTransform,
        DxfImportResult result,
        HashSet<string> blockStack,
        int depth,
        DxfLayerMetadata inheritedLayer)
    {
        object? block = GetProperty(entity, "Block");
        object? children = GetProperty(block, "Entities");
        if (block == null || children == null)
        {
            return false;
        }

        // A block without a readable name gets a name built from its hash code, so recursion
        // through that block can still be detected.
        string blockName = Convert.ToString(
            GetProperty(block, "Name"),
            CultureInfo.InvariantCulture) ?? "BLOCK_" + block.GetHashCode().ToString("X");
        // HashSet.Add returns false when the name is already on the stack, meaning this block is
        // being expanded inside itself.
        if (!blockStack.Add(blockName))
        {
            return true;
        }

        try
        {
            // All of these are optional: the insertion point and block origin default to (0,0),
            // rotation and spacing to 0, and the row and column counts to at least 1.
            TryGetPoint(entity, out Point insertion, "Position", "InsertionPoint");
            TryGetPoint(block, out Point blockOrigin, "Origin");
            TryGetDouble(entity, out double rotationDegrees, "Rotation");
            (double scaleX, double scaleY) = GetScale2D(entity);
            int rows = Math.Max(1, GetInt(entity, 1, "Rows", "RowCount"));
            int columns = Math.Max(1, GetInt(entity, 1, "Columns", "ColumnCount"));
            TryGetDouble(entity, out double rowSpacing, "RowSpacing");
            TryGetDouble(entity, out double columnSpacing, "ColumnSpacing");

            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    var arrayOffset = new Point(column * columnSpacing, row * rowSpacing);
                    // Applied to a child point in reverse order: shift by array offset minus block
                    // origin, scale, rotate, then move to the insertion point. With origin (5,0),
                    // insertion (100,50), rotation 90 and scale 2, the point (6,0) becomes (1,0),
                    // then (2,0), then (0,2), then (100,52). Array spacing is applied before
                    // scaling, so it is scaled along with the block.
                    DxfAffine insertTransform = DxfAffine.Translation(insertion.X, insertion.Y)
                        .Then(DxfAffine.Rotation(rotationDegrees))
                        .Then(DxfAffine.Scale(scaleX, scaleY))
                        .Then(DxfAffine.Translation(
                            arrayOffset.X - blockOrigin.X,
                            arrayOffset.Y - blockOrigin.Y));

                    // The parent transform is applied last, so nested inserts and the unit scale
                    // add to this insert's transform.
                    DxfAffine childTransform = parentTransform.Then(insertTransform);
                    foreach (object? child in Enumerate(children))
                    {
                        ProcessEntity(
                            child,
                            childTransform,
                            result,
                            blockStack,
                            depth + 1,
                            inheritedLayer);
                    }
                }
            }

            // Attributes are placed with parentTransform, not the insert transform, and only once
            // rather than per array cell. They bypass ProcessEntity, so they are not
            // visibility-checked or counted, and their layers are resolved here with the insert's
            // layer as inherited.
            foreach (object? attribute in Enumerate(GetProperty(entity, "Attributes")))
            {
                int pathCount = result.Paths.Count;
                int textCount = result.Texts.Count;
                if (ImportText(attribute, parentTransform, result, false))
                {
                    ApplyDxfLayerMetadata(
                        result,
                        pathCount,
                        textCount,
                        ResolveDxfLayerMetadata(attribute, inheritedLayer));
                }
            }

            return true;
        }
        finally
        {
            blockStack.Remove(blockName);
        }
    }

    /// <summary>
    /// Needs a non-blank text value and a position. A missing height becomes 0 and is then raised
    /// to the 1.0 minimum. The font comes from the style's FontFamilyName or FontName, and a blank
    /// font becomes null. For multiline text, GetTextValue prefers the plain-text rendering.
    /// </summary>
    private static bool ImportText(
        object entity,
        DxfAffine transform,
        DxfImportResult result,
        bool multiline)
    {
        string raw = GetTextValue(entity, multiline);
        if (string.IsNullOrWhiteSpace(raw)
            || !TryGetPoint(entity, out Point position, "Position", "InsertionPoint"))
        {
            return false;
        }

        TryGetDouble(entity, out double height, "Height", "TextHeight");
        TryGetDouble(entity, out double rotationDegrees, "Rotation");
        string? fontName = Convert.ToString(
            GetProperty(GetProperty(entity, "Style"), "FontFamilyName", "FontName"),
            CultureInfo.InvariantCulture);
        // The rotation is found by pushing a unit direction vector through the linear part and
        // taking its angle, so rotated or mirrored inserts turn the text correctly: rotation 30
        // inside an insert rotated 90 gives 120.
        Point vector = transform.ApplyVector(new Point(
            Math.Cos(rotationDegrees * Math.PI / 180.0),
            Math.Sin(rotationDegrees * Math.PI / 180.0)));
        double transformedRotation = Math.Atan2(vector.Y, vector.X) * 180.0 / Math.PI;

        result.Texts.Add(new DxfImportedText
        {
            Value = raw,
            Position = transform.Apply(position),
            Height = Math.Max(1.0, height * transform.AverageScale),
            RotationDegrees = transformedRotation,
            FontFamilyName = string.IsNullOrWhiteSpace(fontName) ? null : fontName
        });
        return true;
    }

    /// <summary>
    /// Imports only the boundary edges, each as a separate path, not the fill; it returns true if
    /// at least one edge produced a path.
    /// </summary>
    private static bool ImportHatch(
        object entity,
        DxfAffine transform,
        DxfImportResult result,
        HashSet<string> blockStack,
        int depth)
    {
        object? boundaries = GetProperty(entity, "BoundaryPaths");
        bool imported = false;
        foreach (object? boundaryPath in Enumerate(boundaries))
        {
            foreach (object? edge in Enumerate(GetProperty(boundaryPath, "Edges")))
            {
                imported |= ImportHatchEdge(edge, transform, result);
            }
        }

        return imported;
    }

    /// <summary>
    /// Dispatches on the edge's type name. Arc and ellipse edges run counterclockwise unless the
    /// edge reports otherwise, with counterclockwise as the fallback. Polyline and spline edges are
    /// handled by their own helpers, and unknown edge types return false.
    /// </summary>
    private static bool ImportHatchEdge(
        object edge,
        DxfAffine transform,
        DxfImportResult result)
    {
        switch (edge.GetType().Name)
        {
            case "Line":
                if (TryGetPoint(edge, out Point lineStart, "Start")
                    && TryGetPoint(edge, out Point lineEnd, "End"))
                {
                    AddPath(result,
                        new[] { transform.Apply(lineStart), transform.Apply(lineEnd) },
                        false,
                        "HATCH-LINE");
                    return true;
                }
                break;
            case "Arc":
                if (TryGetPoint(edge, out Point arcCenter, "Center")
                    && TryGetDouble(edge, out double arcRadius, "Radius")
                    && TryGetDouble(edge, out double arcStart, "StartAngle")
                    && TryGetDouble(edge, out double arcEnd, "EndAngle"))
                {
                    bool ccw = GetBool(edge, true, "IsCounterclockwise", "IsCounterClockwise");
                    IReadOnlyList<Point> points = SampleArc(
                        arcCenter,
                        arcRadius,
                        arcStart,
                        ccw ? PositiveSweepDegrees(arcStart, arcEnd) : -PositiveSweepDegrees(arcEnd, arcStart),
                        transform);
                    AddPath(result, points, false, "HATCH-ARC");
                    return true;
                }
                break;
            case "Ellipse":
                // Here the major axis is a vector from the centre to the axis end point; its
                // length is used directly as the semi-axis and its direction as the rotation, so
                // no halving is needed as in ImportEllipse.
                if (TryGetPoint(edge, out Point ellipseCenter, "Center")
                    && TryGetPoint(edge, out Point major, "EndMajorAxis", "MajorAxisEndPoint")
                    && TryGetDouble(edge, out double ratio, "MinorRatio", "MinorAxisRatio")
                    && TryGetDouble(edge, out double ellipseStart, "StartAngle")
                    && TryGetDouble(edge, out double ellipseEnd, "EndAngle"))
                {
                    bool ccw = GetBool(edge, true, "IsCounterclockwise", "IsCounterClockwise");
                    var points = new List<Point>();
                    double majorLength = Math.Sqrt(major.X * major.X + major.Y * major.Y);
                    // For example, a major vector (0,4) with ratio 0.5 gives semi-axes 4 and 2 and
                    // a rotation of 90°.
                    double minorLength = majorLength * Math.Abs(ratio);
                    double rotation = Math.Atan2(major.Y, major.X);
                    double sweep = ccw
                        ? PositiveSweepDegrees(ellipseStart, ellipseEnd)
                        : -PositiveSweepDegrees(ellipseEnd, ellipseStart);
                    int segmentCount = GetCurveSegmentCount(
                        Math.Max(majorLength, minorLength) * transform.MaxScale,
                        Math.Abs(sweep) * Math.PI / 180.0);
                    // The loop is inclusive, so segmentCount+1 points cover both ends of the open
                    // edge.
                    for (int index = 0; index <= segmentCount; index++)
                    {
                        double angle = (ellipseStart + sweep * index / Math.Max(1, segmentCount)) * Math.PI / 180.0;
                        double x = Math.Cos(angle) * majorLength;
                        double y = Math.Sin(angle) * minorLength;
                        Point p = new(
                            ellipseCenter.X + x * Math.Cos(rotation) - y * Math.Sin(rotation),
                            ellipseCenter.Y + x * Math.Sin(rotation) + y * Math.Cos(rotation));
                        points.Add(transform.Apply(p));
                    }

                    AddPath(result, points, false, "HATCH-ELLIPSE");
                    return true;
                }
                break;
            case "Polyline":
                return ImportHatchPolylineEdge(edge, transform, result);
            case "Spline":
                return ImportHatchSplineEdge(edge, transform, result);
        }

        return false;
    }

    /// <summary>
    /// Vertices may be point-like objects themselves or may carry the point in Position or Point.
    /// Bulges come from a separate Bulges collection matched by index, with 0 where it is shorter
    /// or a value will not convert. Needs at least two vertices.
    /// </summary>
    private static bool ImportHatchPolylineEdge(
        object edge,
        DxfAffine transform,
        DxfImportResult result)
    {
        var vertices = new List<Point>();
        foreach (object? vertex in Enumerate(GetProperty(edge, "Vertexes", "Vertices")))
        {
            if (TryConvertPoint(vertex, out Point point)
                || TryGetPoint(vertex, out point, "Position", "Point"))
            {
                vertices.Add(point);
            }
        }

        var bulges = Enumerate(GetProperty(edge, "Bulges")).Select(value =>
            TryConvertDouble(value, out double v) ? v : 0.0).ToList();
        if (vertices.Count < 2)
        {
            return false;
        }

        // The fallback here is true, so a polyline edge without a closed flag is treated as
        // closed, unlike most entities in this file.
        bool closed = GetBool(edge, true, "IsClosed", "Closed");
        var points = new List<Point>();
        int segmentCount = closed ? vertices.Count : vertices.Count - 1;
        for (int index = 0; index < segmentCount; index++)
        {
            double bulge = index < bulges.Count ? bulges[index] : 0.0;
            AppendBulgeSegment(points, vertices[index], vertices[(index + 1) % vertices.Count], bulge, transform);
        }

        AddPath(result, points, closed, "HATCH-POLYLINE");
        return true;
    }

    /// <summary>
    /// Tessellates with 192 steps when the edge has PolygonalVertexes(int). If that method is
    /// missing or returns null, the raw control or fit points are used directly as polyline
    /// vertices. The closed flag defaults to false.
    /// </summary>
    private static bool ImportHatchSplineEdge(
        object edge,
        DxfAffine transform,
        DxfImportResult result)
    {
        MethodInfo? method = edge.GetType().GetMethod("PolygonalVertexes", new[] { typeof(int) });
        object? vertices = method?.Invoke(edge, new object[] { 192 })
            ?? GetProperty(edge, "ControlPoints", "FitPoints");
        var points = new List<Point>();
        foreach (object? vertex in Enumerate(vertices))
        {
            if (TryConvertPoint(vertex, out Point point))
            {
                points.Add(transform.Apply(point));
            }
        }

        bool closed = GetBool(edge, false, "IsClosed", "Closed");
        AddPath(result, points, closed, "HATCH-SPLINE");
        return points.Count >= 2;
    }

    /// <summary>
    /// Reads up to four corners, each under three alternative names, skipping missing ones.
    /// Consecutive duplicates are removed after the transform, so a triangle stored with its fourth
    /// corner equal to its third becomes three points. At least three distinct points are needed,
    /// and the shape is always closed.
    /// </summary>
    private static bool ImportVertexShape(
        object entity,
        DxfAffine transform,
        DxfImportResult result,
        string sourceType)
    {
        string[][] names =
        {
            new[] { "FirstVertex", "FirstCorner", "Vertex1" },
            new[] { "SecondVertex", "SecondCorner", "Vertex2" },
            new[] { "ThirdVertex", "ThirdCorner", "Vertex3" },
            new[] { "FourthVertex", "FourthCorner", "Vertex4" }
        };

        var points = new List<Point>();
        foreach (string[] group in names)
        {
            if (TryGetPoint(entity, out Point point, group))
            {
                points.Add(transform.Apply(point));
            }
        }

        points = RemoveConsecutiveDuplicates(points);
        if (points.Count < 3)
        {
            return false;
        }

        AddPath(result, points, true, sourceType.ToUpperInvariant());
        return true;
    }

    /// <summary>
    /// Gathers vertices that are points themselves or that carry Position or Location, and builds
    /// one path whose closed flag comes from the caller (open for Leader). It returns true with two
    /// or more points before AddPath's duplicate removal.
    /// </summary>
    private static bool ImportVertexCollection(
        object entity,
        DxfAffine transform,
        DxfImportResult result,
        string sourceType,
        bool closed)
    {
        var points = new List<Point>();
        foreach (object? vertex in Enumerate(GetProperty(entity, "Vertexes", "Vertices")))
        {
            if (TryConvertPoint(vertex, out Point point)
                || TryGetPoint(vertex, out point, "Position", "Location"))
            {
                points.Add(transform.Apply(point));
            }
        }

        AddPath(result, points, closed, sourceType.ToUpperInvariant());
        return points.Count >= 2;
    }

    /// <summary>
    /// Draws a cross of two 1.2 mm strokes centred on the transformed point.
    /// </summary>
    private static bool ImportPoint(object entity, DxfAffine transform, DxfImportResult result)
    {
        if (!TryGetPoint(entity, out Point point, "Position", "Location"))
        {
            return false;
        }

        Point p = transform.Apply(point);
        // Applied after the transform, so the marker keeps the same output size whatever scale the
        // enclosing inserts use.
        const double markerHalfSize = 0.6;
        AddPath(result, new[]
        {
            new Point(p.X - markerHalfSize, p.Y),
            new Point(p.X + markerHalfSize, p.Y)
        }, false, "POINT");
        AddPath(result, new[]
        {
            new Point(p.X, p.Y - markerHalfSize),
            new Point(p.X, p.Y + markerHalfSize)
        }, false, "POINT");
        return true;
    }

    /// <summary>
    /// Looks up a public parameterless Explode by reflection and imports each resulting entity
    /// through ProcessEntity, one level deeper, with the same transform and the exploded entity's
    /// layer as inherited. Each child then receives its own layer metadata.
    /// </summary>
    private static bool TryExplodeEntity(
        object entity,
        DxfAffine transform,
        DxfImportResult result,
        HashSet<string> blockStack,
        int depth,
        DxfLayerMetadata inheritedLayer)
    {
        MethodInfo? method = entity.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(method => method.Name == "Explode" && method.GetParameters().Length == 0);
        if (method == null)
        {
            return false;
        }

        object? exploded;
        try
        {
            // An exception from Explode is treated as "cannot explode", so the entity ends up in
            // the unsupported list.
            exploded = method.Invoke(entity, null);
        }
        catch
        {
            return false;
        }

        var children = Enumerate(exploded).ToList();
        // An empty result, or one that contains the entity itself by reference, is rejected so the
        // recursion cannot loop on the same object.
        if (children.Count == 0 || children.Any(child => child == entity))
        {
            return false;
        }

        foreach (object? child in children)
        {
            ProcessEntity(child, transform, result, blockStack, depth + 1, inheritedLayer);
        }

        return true;
    }

    /// <summary>
    /// Appends one polyline segment to destination: a straight line when the bulge or the chord is
    /// negligible, otherwise an arc whose sweep is 4·atan(bulge), counterclockwise when positive.
    /// The start point is added only when destination is empty, and the loop from index 1 ends on
    /// the end point.
    /// </summary>
    private static void AppendBulgeSegment(
        List<Point> destination,
        Point start,
        Point end,
        double bulge,
        DxfAffine transform)
    {
        if (destination.Count == 0)
        {
            destination.Add(transform.Apply(start));
        }

        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double chord = Math.Sqrt(dx * dx + dy * dy);
        if (chord <= PointEpsilon || Math.Abs(bulge) <= 0.0000001)
        {
            destination.Add(transform.Apply(end));
            return;
        }

        double sweep = 4.0 * Math.Atan(bulge);
        // This value is the signed distance from the chord midpoint to the centre along the
        // left-hand normal, c(1−b²)/(4b), not the arc height; it changes sign when the bulge
        // exceeds 1 and the arc is longer than a half circle.
        double sagitta = chord * (1.0 - bulge * bulge) / (4.0 * bulge);
        double midpointX = (start.X + end.X) * 0.5;
        double midpointY = (start.Y + end.Y) * 0.5;
        double normalX = -dy / chord;
        double normalY = dx / chord;
        var center = new Point(
            midpointX + normalX * sagitta,
            midpointY + normalY * sagitta);
        // For start (0,0), end (2,0) and bulge 1: sweep π, distance 0, centre (1,0), radius 1,
        // start angle π; the samples pass through (1,-1) and finish at (2,0).
        double radius = chord * (1.0 + bulge * bulge) / (4.0 * Math.Abs(bulge));

        double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
        int segmentCount = GetCurveSegmentCount(radius * transform.MaxScale, Math.Abs(sweep));
        for (int index = 1; index <= segmentCount; index++)
        {
            double angle = startAngle + sweep * index / segmentCount;
            Point p = new(
                center.X + Math.Cos(angle) * radius,
                center.Y + Math.Sin(angle) * radius);
            destination.Add(transform.Apply(p));
        }
    }

    /// <summary>
    /// Returns segmentCount+1 points including both ends, in output space. The sweep is in degrees
    /// and may be negative for clockwise edges; only its size drives the segment count.
    /// </summary>
    private static IReadOnlyList<Point> SampleArc(
        Point center,
        double radius,
        double startAngleDegrees,
        double sweepDegrees,
        DxfAffine transform)
    {
        double sweepRadians = sweepDegrees * Math.PI / 180.0;
        int segmentCount = GetCurveSegmentCount(radius * transform.MaxScale, Math.Abs(sweepRadians));
        var points = new List<Point>(segmentCount + 1);
        for (int index = 0; index <= segmentCount; index++)
        {
            double angle = (startAngleDegrees + sweepDegrees * index / Math.Max(1, segmentCount))
                * Math.PI / 180.0;
            Point p = new(
                center.X + Math.Cos(angle) * radius,
                center.Y + Math.Sin(angle) * radius);
            points.Add(transform.Apply(p));
        }

        return points;
    }

    /// <summary>
    /// The gap between a chord spanning angle θ and a circle of radius r is r(1−cos(θ/2)); setting
    /// that gap to the tolerance gives θ = 2·acos(1 − tolerance/r). For r = 10: cos = 0.998, θ ≈
    /// 0.1265 rad, so a full circle takes ceil(2π/0.1265) = 50 segments. θ is kept between 1° and
    /// 15°, and the result between 2 and MaxCurveSegments.
    /// </summary>
    private static int GetCurveSegmentCount(double radiusMm, double sweepRadians)
    {
        // Radii below the tolerance are raised to it, which makes θ = π before the clamp brings it
        // down to 15°.
        radiusMm = Math.Max(GeometryToleranceMm, Math.Abs(radiusMm));
        sweepRadians = Math.Max(0.0001, Math.Abs(sweepRadians));
        double cosine = Math.Clamp(1.0 - GeometryToleranceMm / radiusMm, -1.0, 1.0);
        double maxSegmentAngle = 2.0 * Math.Acos(cosine);
        // For very large radii, 1 − tolerance/r rounds to 1 and acos returns 0; that case takes a
        // 5° step, which the later clamp leaves unchanged.
        if (!double.IsFinite(maxSegmentAngle) || maxSegmentAngle <= 0.0001)
        {
            maxSegmentAngle = Math.PI / 36.0;
        }

        maxSegmentAngle = Math.Clamp(maxSegmentAngle, Math.PI / 180.0, Math.PI / 12.0);
        return Math.Clamp(
            (int)Math.Ceiling(sweepRadians / maxSegmentAngle),
            2,
            MaxCurveSegments);
    }

    /// <summary>
    /// Removes non-finite points and consecutive near-duplicates, drops an explicit closing point
    /// on closed paths, and silently discards paths left with fewer than 3 (closed) or 2 (open)
    /// points. Callers' return values do not depend on whether the path was kept.
    /// </summary>
    private static void AddPath(
        DxfImportResult result,
        IEnumerable<Point> source,
        bool closed,
        string sourceType)
    {
        var points = RemoveConsecutiveDuplicates(source.Where(IsFinitePoint).ToList());
        if (closed && points.Count > 2 && AreClose(points[0], points[^1]))
        {
            points.RemoveAt(points.Count - 1);
        }

        if (points.Count < (closed ? 3 : 2))
        {
            return;
        }

        result.Paths.Add(new DxfImportedPath
        {
            Points = points,
            IsClosed = closed,
            SourceType = sourceType
        });
    }

    /// <summary>
    /// Drops short paths and blank or non-finite texts, then maps every point (x, y) to (x − minX,
    /// maxY − y) across all paths and text positions together. The leftmost point lands on x = 0
    /// and the topmost on y = 0, with Y growing downward: (10,20) and (30,50) become (0,30) and
    /// (20,0).
    /// </summary>
    private static void CleanupAndNormalize(DxfImportResult result)
    {
        result.Paths.RemoveAll(path => path.Points.Count < (path.IsClosed ? 3 : 2));
        result.Texts.RemoveAll(text => string.IsNullOrWhiteSpace(text.Value) || !IsFinitePoint(text.Position));

        Point[] points = result.Paths.SelectMany(path => path.Points)
            .Concat(result.Texts.Select(text => text.Position))
            .ToArray();
        if (points.Length == 0)
        {
            return;
        }

        double minX = points.Min(point => point.X);
        double maxY = points.Max(point => point.Y);
        foreach (DxfImportedPath path in result.Paths)
        {
            for (int index = 0; index < path.Points.Count; index++)
            {
                Point original = path.Points[index];
                // Point is a struct, so the new value is written back by index rather than
                // changing the old element in place.
                path.Points[index] = new Point(original.X - minX, maxY - original.Y);
            }
        }

        foreach (DxfImportedText text in result.Texts)
        {
            text.Position = new Point(text.Position.X - minX, maxY - text.Position.Y);
            // Flipping Y reverses the direction of rotation, so a counterclockwise angle in the
            // source must be negated to look the same after the flip.
            text.RotationDegrees = -text.RotationDegrees;
        }
    }

    /// <summary>
    /// Reads the insertion-units variable by reflection and matches its upper-cased text against
    /// known unit names to get millimetres per drawing unit: "Inches" gives 25.4, so 2 units become
    /// 50.8 mm. A missing value reads as "Unitless". Unknown or unitless drawings use 1.0, which
    /// treats them as millimetres, and the unitless label is replaced by a localised string.
    /// </summary>
    private static (double Scale, string Name) ResolveUnits(DxfDocument document)
    {
        object? variables = GetProperty(document, "DrawingVariables");
        object? insertionUnits = GetProperty(variables, "InsUnits", "InsertionUnits");
        string unitsName = Convert.ToString(
            insertionUnits,
            CultureInfo.InvariantCulture) ?? "Unitless";
        double scale = unitsName.ToUpperInvariant() switch
        {
            "INCHES" or "INCH" => 25.4,
            "FEET" or "FOOT" => 304.8,
            "MILE" or "MILES" => 1_609_344.0,
            "MILLIMETERS" or "MILLIMETER" => 1.0,
            "CENTIMETERS" or "CENTIMETER" => 10.0,
            "METERS" or "METER" => 1000.0,
            "KILOMETERS" or "KILOMETER" => 1_000_000.0,
            "MICROINCHES" or "MICROINCH" => 0.0000254,
            "MILS" or "MIL" => 0.0254,
            "YARD" or "YARDS" => 914.4,
            "ANGSTROMS" or "ANGSTROM" => 0.0000001,
            "NANOMETERS" or "NANOMETER" => 0.000001,
            "MICRON" or "MICROMETERS" or "MICRONS" => 0.001,
            "DECIMETERS" or "DECIMETER" => 100.0,
            "DEKAMETERS" or "DECAMETERS" or "DEKAMETER" => 10000.0,
            "HECTOMETERS" or "HECTOMETER" => 100000.0,
            "GIGAMETERS" or "GIGAMETER" => 1_000_000_000_000.0,
            "ASTRONOMICALUNITS" => 149597870700.0 * 1000.0,
            "LIGHTYEARS" => 9.4607304725808E18,
            "PARSECS" => 30856775814913700000.0,
            "USSURVEYFEET" or "USSURVEYFOOT" => 304.8006096012192,
            "USSURVEYINCH" or "USSURVEYINCHES" => 25.4000508001016,
            "USSURVEYYARD" or "USSURVEYYARDS" => 914.4018288036576,
            "USSURVEYMILE" or "USSURVEYMILES" => 1_609_347.2186944373,
            _ => 1.0
        };

        return (scale, unitsName.Equals("Unitless", StringComparison.OrdinalIgnoreCase)
            ? Loc.K("DXF.UnitsUndeclared")
            : unitsName);
    }

    /// <summary>
    /// Only the entity's own layer is checked. A missing layer, or a layer with no readable flags,
    /// counts as visible because of the fallbacks; an invisible or frozen layer hides the entity.
    /// </summary>
    private static bool IsEntityVisible(object entity)
    {
        object? layer = GetProperty(entity, "Layer");
        if (layer == null)
        {
            return true;
        }

        if (!GetBool(layer, true, "IsVisible", "Visible"))
        {
            return false;
        }

        if (GetBool(layer, false, "IsFrozen", "Frozen"))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// For multiline text the PlainText() rendering is preferred when it exists, does not throw and
    /// is non-blank. Otherwise the first of Value, Text or String is normalised, and an empty
    /// string comes back when none is readable.
    /// </summary>
    private static string GetTextValue(object entity, bool multiline)
    {
        if (multiline)
        {
            MethodInfo? plainText = entity.GetType().GetMethod("PlainText", Type.EmptyTypes);
            if (plainText != null)
            {
                try
                {
                    string? value = Convert.ToString(
                        plainText.Invoke(entity, null),
                        CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return NormalizeDxfTextValue(value);
                    }
                }
                catch
                {
                }
            }
        }

        return NormalizeDxfTextValue(Convert.ToString(
            GetProperty(entity, "Value", "Text", "String"),
            CultureInfo.InvariantCulture) ?? string.Empty);
    }

    /// <summary>
    /// Converts inline text codes into readable text in a fixed order: line breaks and non-breaking
    /// spaces, the %% symbol codes, stacked fractions written as a/b, then removal of formatting
    /// codes and braces. For example "\H2.5;R%%p\S1#2;" becomes "R±1/2". Replacements are
    /// case-insensitive, so "\p" also becomes a line break.
    /// </summary>
    private static string NormalizeDxfTextValue(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        string value = raw
            .Replace("\\P", Environment.NewLine, StringComparison.OrdinalIgnoreCase)
            .Replace("\\~", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("%%c", "Ø", StringComparison.OrdinalIgnoreCase)
            .Replace("%%d", "°", StringComparison.OrdinalIgnoreCase)
            .Replace("%%p", "±", StringComparison.OrdinalIgnoreCase);

        value = Regex.Replace(value,
            @"\\S(?<stack>[^;]*);",
            match => match.Groups["stack"].Value.Replace("#", "/", StringComparison.Ordinal).Replace("^", "/", StringComparison.Ordinal));

        // Removes codes that take an argument up to the next ';', such as height, font or colour
        // changes.
        value = Regex.Replace(
            value,
            @"\\[AaCcFfHhQqTtWw][^;]*;",
            string.Empty);
        // Removes the single-letter underline, overline and strike toggles, which take no
        // argument.
        value = Regex.Replace(value, @"\\[LlOoKk]", string.Empty);
        value = value.Replace("{", string.Empty).Replace("}", string.Empty);
        return value.Trim();
    }

    /// <summary>
    /// Prefers a Scale vector and otherwise separate ScaleX/ScaleY values, with 1 as the default. A
    /// component near zero is replaced by 1 so block contents do not collapse to a line or point,
    /// while negative values are kept for mirroring.
    /// </summary>
    private static (double X, double Y) GetScale2D(object entity)
    {
        object? scale = GetProperty(entity, "Scale");
        if (scale != null)
        {
            double sx = GetVectorComponent(scale, "X", 1.0);
            double sy = GetVectorComponent(scale, "Y", 1.0);
            return (NearlyZero(sx) ? 1.0 : sx, NearlyZero(sy) ? 1.0 : sy);
        }

        double scaleX = GetDouble(entity, 1.0, "ScaleX", "XScale");
        double scaleY = GetDouble(entity, 1.0, "ScaleY", "YScale");
        return (NearlyZero(scaleX) ? 1.0 : scaleX, NearlyZero(scaleY) ? 1.0 : scaleY);
    }

    /// <summary>
    /// Returns the value of the first public, non-indexed instance property whose name matches
    /// case-insensitively and whose getter does not throw. A property that exists but returns null
    /// ends the search, so later names are not tried. A null source gives null.
    /// </summary>
    private static object? GetProperty(object? source, params string[] names)
    {
        if (source == null)
        {
            return null;
        }

        Type type = source.GetType();
        foreach (string name in names)
        {
            PropertyInfo? property = type.GetProperty(
                name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            try
            {
                return property.GetValue(source);
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Yields the non-null items of any enumerable. Null, non-enumerable values and strings yield
    /// nothing, so a string is never read character by character.
    /// </summary>
    private static IEnumerable<object?> Enumerate(object? value)
    {
        if (value == null)
        {
            yield break;
        }

        if (value is not System.Collections.IEnumerable enumerable || value is string)
        {
            yield break;
        }

        foreach (object? item in enumerable)
        {
            if (item != null)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Tries the names in order and returns the first value that converts to a finite point;
    /// otherwise point is (0,0) and the result is false.
    /// </summary>
    private static bool TryGetPoint(object? source, out Point point, params string[] names)
    {
        foreach (string name in names)
        {
            if (TryConvertPoint(GetProperty(source, name), out point))
            {
                return true;
            }
        }

        point = default;
        return false;
    }

    /// <summary>
    /// Accepts a Point directly or any object with X and Y readable as finite doubles; Z and other
    /// members are ignored.
    /// </summary>
    private static bool TryConvertPoint(object? value, out Point point)
    {
        switch (value)
        {
            case Point windowsPoint:
                point = windowsPoint;
                return IsFinitePoint(point);
        }

        if (value == null)
        {
            point = default;
            return false;
        }

        object? xValue = GetProperty(value, "X");
        object? yValue = GetProperty(value, "Y");
        if (TryConvertDouble(xValue, out double x) && TryConvertDouble(yValue, out double y))
        {
            point = new Point(x, y);
            return IsFinitePoint(point);
        }

        point = default;
        return false;
    }

    private static bool TryGetDouble(object? source, out double value, params string[] names)
    {
        foreach (string name in names)
        {
            if (TryConvertDouble(GetProperty(source, name), out value))
            {
                return true;
            }
        }

        value = 0.0;
        return false;
    }

    private static double GetDouble(object? source, double fallback, params string[] names)
        => TryGetDouble(source, out double value, names) ? value : fallback;

    /// <summary>
    /// Numeric types convert directly; anything else is parsed from its invariant-culture text, so
    /// "1.5" is accepted but "1,5" is not. NaN and infinities are rejected in every branch.
    /// </summary>
    private static bool TryConvertDouble(object? source, out double value)
    {
        switch (source)
        {
            case double number:
                value = number;
                return double.IsFinite(number);
            case float number:
                value = number;
                return float.IsFinite(number);
            case decimal number:
                value = (double)number;
                return double.IsFinite(value);
            case byte:
            case sbyte:
            case short:
            case ushort:
            case int:
            case uint:
            case long:
            case ulong:
                value = Convert.ToDouble(source, CultureInfo.InvariantCulture);
                return double.IsFinite(value);
            default:
                return double.TryParse(
                           Convert.ToString(source, CultureInfo.InvariantCulture),
                           NumberStyles.Float,
                           CultureInfo.InvariantCulture,
                           out value)
                       && double.IsFinite(value);
        }
    }

    /// <summary>
    /// For each name in turn, accepts a bool or a value whose text parses as true or false; the
    /// first readable one wins and the fallback applies when none is found.
    /// </summary>
    private static bool GetBool(object? source, bool fallback, params string[] names)
    {
        foreach (string name in names)
        {
            object? raw = GetProperty(source, name);
            if (raw is bool b)
            {
                return b;
            }

            if (bool.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out b))
            {
                return b;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Parses the invariant text of the value, so a double 2.0 reads as 2, while 2.5 fails and the
    /// next name or the fallback is used.
    /// </summary>
    private static int GetInt(object? source, int fallback, params string[] names)
    {
        foreach (string name in names)
        {
            object? raw = GetProperty(source, name);
            if (raw != null && int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture),
                                            NumberStyles.Integer,
                                            CultureInfo.InvariantCulture,
                                            out int value))
            {
                return value;
            }
        }

        return fallback;
    }

    private static double GetVectorComponent(object source, string name, double fallback)
        => TryConvertDouble(GetProperty(source, name), out double value) ? value : fallback;

    /// <summary>
    /// Compares each point with the last one kept, not the last one seen: with steps of 0.000006,
    /// the second point is dropped and the third, 0.000012 from the first, is kept. Equal points
    /// that are not next to each other stay.
    /// </summary>
    private static List<Point> RemoveConsecutiveDuplicates(List<Point> points)
    {
        var result = new List<Point>(points.Count);
        foreach (Point point in points)
        {
            if (result.Count == 0 || !AreClose(result[^1], point))
            {
                result.Add(point);
            }
        }

        return result;
    }

    /// <summary>
    /// A per-axis box test rather than a Euclidean distance.
    /// </summary>
    private static bool AreClose(Point first, Point second)
        => Math.Abs(first.X - second.X) <= PointEpsilon
           && Math.Abs(first.Y - second.Y) <= PointEpsilon;

    private static bool IsFinitePoint(Point point)
        => double.IsFinite(point.X) && double.IsFinite(point.Y);

    private static bool NearlyZero(double value)
        => Math.Abs(value) <= 0.0000001;

    /// <summary>
    /// Compares angles after normalisation, so 0 and 360 are equal, and so are -90 and 270.
    /// </summary>
    private static bool NearlyEqualAngles(double first, double second)
        => Math.Abs(NormalizeDegrees(first) - NormalizeDegrees(second)) <= 0.000001;

    /// <summary>
    /// C# % keeps the sign of the dividend, so negative results are shifted up: -30 becomes 330,
    /// and every result lies in [0, 360).
    /// </summary>
    private static double NormalizeDegrees(double angle)
    {
        angle %= 360.0;
        return angle < 0.0 ? angle + 360.0 : angle;
    }

    /// <summary>
    /// Counterclockwise sweep from start to end in (0, 360]; equal or nearly equal angles give a
    /// full 360 rather than 0.
    /// </summary>
    private static double PositiveSweepDegrees(double start, double end)
    {
        double sweep = NormalizeDegrees(end) - NormalizeDegrees(start);
        if (sweep <= 0.000001)
        {
            sweep += 360.0;
        }

        return sweep;
    }

    /// <summary>
    /// Immutable 2D affine map: the linear part has columns (A,B) and (C,D), which are the images
    /// of the x and y unit vectors, followed by the translation (Tx,Ty).
    /// </summary>
    private readonly struct DxfAffine
    {
        public DxfAffine(
            double a,
            double b,
            double c,
            double d,
            double tx,
            double ty)
        {
            A = a;
            B = b;
            C = c;
            D = d;
            Tx = tx;
            Ty = ty;
        }

        public double A { get; }

        public double B { get; }

        public double C { get; }

        public double D { get; }

        public double Tx { get; }

        public double Ty { get; }

        /// <summary>
        /// The length of the longer transformed unit axis, so tessellation meets the tolerance in
        /// the most stretched direction: scale (2,3) gives 3.
        /// </summary>
        public double MaxScale => Math.Max(
            Math.Sqrt(A * A + B * B),
            Math.Sqrt(C * C + D * D));

        /// <summary>
        /// Mean length of the two transformed unit axes; used only for text height.
        /// </summary>
        public double AverageScale => (Math.Sqrt(A * A + B * B) + Math.Sqrt(C * C + D * D)) * 0.5;

        public Point Apply(Point point)
            => new(
                A * point.X + C * point.Y + Tx,
                B * point.X + D * point.Y + Ty);

        /// <summary>
        /// Same as Apply but without translation, for directions such as text rotation.
        /// </summary>
        public Point ApplyVector(Point vector)
            => new(A * vector.X + C * vector.Y, B * vector.X + D * vector.Y);

        /// <summary>
        /// Composition where next is applied first: a.Then(b).Apply(p) equals a.Apply(b.Apply(p)).
        /// ImportInsert depends on this order when it chains translation, rotation and scale.
        /// </summary>
        public DxfAffine Then(DxfAffine next)
            => new(
                A * next.A + C * next.B,
                B * next.A + D * next.B,
                A * next.C + C * next.D,
                B * next.C + D * next.D,
                A * next.Tx + C * next.Ty + Tx,
                B * next.Tx + D * next.Ty + Ty);

        public static DxfAffine Translation(double x, double y)
            => new(1.0, 0.0, 0.0, 1.0, x, y);

        public static DxfAffine Scale(double x, double y)
            => new(x, 0.0, 0.0, y, 0.0, 0.0);

        /// <summary>
        /// Positive degrees rotate counterclockwise in the Y-up source space: 90 maps (1,0) to
        /// (0,1).
        /// </summary>
        public static DxfAffine Rotation(double degrees)
        {
            double radians = degrees * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            return new DxfAffine(cos, sin, -sin, cos, 0.0, 0.0);
        }
    }

    /// <summary>
    /// Layer name paired with an ARGB hex colour such as "#FFFF0000"; a null colour means no colour
    /// could be resolved.
    /// </summary>
    private readonly record struct DxfLayerMetadata(string Name, string? Color);
}
