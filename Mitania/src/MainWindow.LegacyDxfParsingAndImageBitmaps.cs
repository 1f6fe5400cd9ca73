/*
 * Reads the entities section of a text DXF into simple entity records, turns polylines into line
 * items placed relative to the drawing's minimum corner, and prepares imported raster images for
 * the workspace. Parsing pairs each code line with the next value line, then hands each recognised
 * entity to a per-type reader that advances a shared index; degenerate entities are dropped at the
 * end. Image import writes a down-scaled, processed PNG copy to a cache folder, sizes the item in
 * millimetres from pixels and DPI, and rebuilds adjustment settings from the item's stored raster
 * fields.
 */
using Microsoft.Win32;

using OpenCvSharp;
using SkiaSharp;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics.Metrics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaPoint = System.Windows.Point;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using DrawingFont = System.Drawing.Font;
using DrawingFontFamily = System.Drawing.FontFamily;
using DrawingColor = System.Drawing.Color;
using DrawingBlendMode = System.Drawing.Drawing2D.CompositingMode;
using DrawingImage = System.Drawing.Image;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingSystemIcons = System.Drawing.SystemIcons;
using DrawingTextRenderingHint = System.Drawing.Text.TextRenderingHint;
using DrawingStringAlignment = System.Drawing.StringAlignment;
using DrawingGraphicsUnit = System.Drawing.GraphicsUnit;
using WinCursor = System.Windows.Input.Cursor;
using WinCursors = System.Windows.Input.Cursors;
using WinSize = System.Windows.Size;
using WinMouse = System.Windows.Input.Mouse;
using IOPath = System.IO.Path;
namespace Mitania;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Builds one line item per consecutive point pair, plus a closing segment from the last point
    /// back to the first when the entity is closed. Each point is shifted so the drawing's minimum
    /// corner lands on insertPoint: with minX 10 and insertPoint.X 5, a vertex at X 12 becomes 7.
    /// Fewer than two points yields an empty list; n points give n-1 segments when open and n when
    /// closed.
    /// </summary>
    private List<WorkspaceItem> CreatePolylineSegments(DxfEntity entity, double minX, double minY, MediaPoint insertPoint)
    {
        var lines = new List<WorkspaceItem>();
        if (entity.Points.Count < 2)
        {
            return lines;
        }

        for (var i = 1; i < entity.Points.Count; i++)
        {
            var p1 = entity.Points[i - 1];
            var p2 = entity.Points[i];
            var normalizedPoint1 = new MediaPoint(p1.X - minX + insertPoint.X, p1.Y - minY + insertPoint.Y);
            var normalizedPoint2 = new MediaPoint(p2.X - minX + insertPoint.X, p2.Y - minY + insertPoint.Y);
            lines.Add(CreateLineItemFromPoints(normalizedPoint1, normalizedPoint2));
        }

        if (entity.IsClosed)
        {
            var p1 = entity.Points[entity.Points.Count - 1];
            var p2 = entity.Points[0];
            var normalizedPoint1 = new MediaPoint(p1.X - minX + insertPoint.X, p1.Y - minY + insertPoint.Y);
            var normalizedPoint2 = new MediaPoint(p2.X - minX + insertPoint.X, p2.Y - minY + insertPoint.Y);
            lines.Add(CreateLineItemFromPoints(normalizedPoint1, normalizedPoint2));
        }

        return lines;
    }

    /// <summary>
    /// Reads the whole file as text and rebuilds its group-code/value pairs by taking lines two at
    /// a time, so the file must alternate code and value lines strictly. Only the ENTITIES section
    /// is examined: pairs before a code-2 ENTITIES marker are skipped, and the first code-0 ENDSEC
    /// after it stops the scan. Entity types other than LINE, CIRCLE, ARC, LWPOLYLINE and POLYLINE
    /// are passed over pair by pair.
    /// </summary>
    private List<DxfEntity> ParseDxfEntities(string filePath)
    {
        var lines = File.ReadAllLines(filePath);
        var pairs = new List<(string Code, string Value)>();
        // An odd trailing line has no partner and is dropped; trimming lets padded codes such as "
        // 0" compare equal to "0".
        for (var i = 0; i < lines.Length - 1; i += 2)
        {
            pairs.Add((lines[i].Trim(), lines[i + 1].Trim()));
        }

        var entities = new List<DxfEntity>();
        var inEntitiesSection = false;
        for (var i = 0; i < pairs.Count; i++)
        {
            var code = pairs[i].Code;
            var value = pairs[i].Value;

            if (!inEntitiesSection)
            {
                if (code == "2" && value.Equals("ENTITIES", StringComparison.OrdinalIgnoreCase))
                {
                    inEntitiesSection = true;
                }

                continue;
            }

            if (code == "0" && value.Equals("ENDSEC", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            // Only a code-0 pair can begin an entity, so any other pair seen here is skipped.
            if (code != "0")
            {
                continue;
            }

            // Each reader receives i by reference and leaves it one before the next code-0 pair,
            // so the loop's i++ lands exactly on the next entity's start. If a reader reaches the
            // end without meeting code 0, i stays where it was and the loop walks the entity's own
            // pairs, none of which starts an entity.
            var upper = value.ToUpperInvariant();
            if (upper == "LINE")
            {
                entities.Add(ParseLineEntity(pairs, ref i));
            }
            else if (upper == "CIRCLE")
            {
                entities.Add(ParseCircleEntity(pairs, ref i));
            }
            else if (upper == "ARC")
            {
                entities.Add(ParseArcEntity(pairs, ref i));
            }
            else if (upper == "LWPOLYLINE")
            {
                entities.Add(ParseLwPolylineEntity(pairs, ref i));
            }
            else if (upper == "POLYLINE")
            {
                entities.Add(ParsePolylineEntity(pairs, ref i));
            }
        }

        // After filtering, callers see only lines of non-zero length, circles and arcs with a
        // usable radius, and polylines with at least two points.
        return entities.Where(IsValidEntity).ToList();
    }



    /// <summary>
    /// Rejects a line whose ends lie within 0.0001 of each other on both axes, a circle or arc with
    /// radius 0.001 or less (which includes a missing code 40 left at 0), a polyline with fewer
    /// than two vertices, and any other type.
    /// </summary>
    private static bool IsValidEntity(DxfEntity entity)
    {
        return entity.Type switch
        {
            DxfEntityType.Line => !(NearlyEqual(entity.X1, entity.X2) && NearlyEqual(entity.Y1, entity.Y2)),
            DxfEntityType.Circle => entity.Radius > 0.001,
            DxfEntityType.Arc => entity.Radius > 0.001,
            DxfEntityType.Polyline => entity.Points.Count >= 2,
            _ => false
        };
    }

    /// <summary>
    /// Start point comes from codes 10/20 and end point from 11/21; Z and all other codes are
    /// ignored, so the line is taken in the XY plane. On meeting the next code-0 pair it sets index
    /// to the pair before it, as ParseDxfEntities expects.
    /// </summary>
    private static DxfEntity ParseLineEntity(List<(string Code, string Value)> pairs, ref int index)
    {
        var entity = new DxfEntity { Type = DxfEntityType.Line };
        for (var i = index + 1; i < pairs.Count; i++)
        {
            var code = pairs[i].Code;
            var value = pairs[i].Value;
            if (code == "0")
            {
                index = i - 1;
                break;
            }

            if (code == "10") entity.X1 = ParseInvariant(value);
            else if (code == "20") entity.Y1 = ParseInvariant(value);
            else if (code == "11") entity.X2 = ParseInvariant(value);
            else if (code == "21") entity.Y2 = ParseInvariant(value);
        }

        return entity;
    }

    /// <summary>
    /// Same scanning contract as ParseLineEntity: center from codes 10/20, radius from 40, stopping
    /// one pair before the next code 0.
    /// </summary>
    private static DxfEntity ParseCircleEntity(List<(string Code, string Value)> pairs, ref int index)
    {
        var entity = new DxfEntity { Type = DxfEntityType.Circle };
        for (var i = index + 1; i < pairs.Count; i++)
        {
            var code = pairs[i].Code;
            var value = pairs[i].Value;
            if (code == "0")
            {
                index = i - 1;
                break;
            }

            if (code == "10") entity.CenterX = ParseInvariant(value);
            else if (code == "20") entity.CenterY = ParseInvariant(value);
            else if (code == "40") entity.Radius = ParseInvariant(value);
        }

        return entity;
    }

    /// <summary>
    /// Adds start and end angles from codes 50 and 51 to the circle fields; they are stored exactly
    /// as read, without wrapping.
    /// </summary>
    private static DxfEntity ParseArcEntity(List<(string Code, string Value)> pairs, ref int index)
    {
        var entity = new DxfEntity { Type = DxfEntityType.Arc };
        for (var i = index + 1; i < pairs.Count; i++)
        {
            var code = pairs[i].Code;
            var value = pairs[i].Value;
            if (code == "0")
            {
                index = i - 1;
                break;
            }

            if (code == "10") entity.CenterX = ParseInvariant(value);
            else if (code == "20") entity.CenterY = ParseInvariant(value);
            else if (code == "40") entity.Radius = ParseInvariant(value);
            else if (code == "50") entity.StartAngle = ParseInvariant(value);
            else if (code == "51") entity.EndAngle = ParseInvariant(value);
        }

        return entity;
    }

    /// <summary>
    /// LWPOLYLINE keeps all vertices inline as repeated 10/20 pairs. An X waits in pendingX until
    /// its Y arrives, so a 20 with no preceding 10 is ignored and two 10s in a row keep only the
    /// later X. Group 70 is a flag word whose bit 1 marks a closed outline: 1 or 129 closes it, 128
    /// does not.
    /// </summary>
    private static DxfEntity ParseLwPolylineEntity(List<(string Code, string Value)> pairs, ref int index)
    {
        var entity = new DxfEntity { Type = DxfEntityType.Polyline };
        var i = index + 1;
        double? pendingX = null;
        while (i < pairs.Count)
        {
            var code = pairs[i].Code;
            var value = pairs[i].Value;
            if (code == "0")
            {
                index = i - 1;
                break;
            }

            if (code == "10")
            {
                pendingX = ParseInvariant(value);
            }
            else if (code == "20" && pendingX is not null)
            {
                entity.Points.Add(new MediaPoint(pendingX.Value, ParseInvariant(value)));
                pendingX = null;
            }
            else if (code == "70")
            {
                entity.IsClosed = ((int)ParseInvariant(value) & 1) == 1;
            }

            i += 1;
        }

        return entity;
    }

    /// <summary>
    /// Old-style POLYLINE keeps its vertices in following VERTEX entities and ends with SEQEND.
    /// Each VERTEX is scanned up to the next code 0, collecting 10/20 pairs as the LWPOLYLINE
    /// reader does. Unlike the other readers, this one sets index to the SEQEND pair itself, so
    /// ParseDxfEntities steps past SEQEND rather than treating it as an entity start.
    /// </summary>
    private static DxfEntity ParsePolylineEntity(List<(string Code, string Value)> pairs, ref int index)
    {
        var entity = new DxfEntity { Type = DxfEntityType.Polyline };
        var i = index + 1;
        double? pendingX = null;
        while (i < pairs.Count)
        {
            var code = pairs[i].Code;
            var value = pairs[i].Value;

            // Only pairs walked by this outer loop reach this test, so a 70 inside a VERTEX, which
            // the inner loop consumes, never sets the closed flag.
            if (code == "70")
            {
                entity.IsClosed = ((int)ParseInvariant(value) & 1) == 1;
            }

            if (code == "0" && value.Equals("VERTEX", StringComparison.OrdinalIgnoreCase))
            {
                // Resetting per vertex stops an X left over from one vertex from pairing with the
                // next vertex's Y.
                pendingX = null;
                i += 1;
                while (i < pairs.Count)
                {
                    var vertexCode = pairs[i].Code;
                    var vertexValue = pairs[i].Value;
                    if (vertexCode == "0")
                    {
                        // Backing up one lets the increment at the bottom of the outer loop land
                        // on this code-0 pair, so the next VERTEX or SEQEND is recognised.
                        i -= 1;
                        break;
                    }

                    if (vertexCode == "10")
                    {
                        pendingX = ParseInvariant(vertexValue);
                    }
                    else if (vertexCode == "20" && pendingX is not null)
                    {
                        entity.Points.Add(new MediaPoint(pendingX.Value, ParseInvariant(vertexValue)));
                        pendingX = null;
                    }

                    i += 1;
                }
            }
            else if (code == "0" && value.Equals("SEQEND", StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                break;
            }

            i += 1;
        }

        return entity;
    }

    /// <summary>
    /// Absolute tolerance of 0.0001 drawing units, whatever the magnitude of the values.
    /// </summary>
    private static bool NearlyEqual(double a, double b)
    {
        return Math.Abs(a - b) < 0.0001;
    }

    /// <summary>
    /// Wraps degrees into 0..360: C# % keeps the dividend's sign, so -90 stays -90 and is lifted to
    /// 270, while 725 becomes 5.
    /// </summary>
    private static double NormalizeAngle(double angle)
    {
        angle %= 360d;
        if (angle < 0)
        {
            angle += 360d;
        }

        return angle;
    }

    private static double ParseInvariant(string value)
    {
        // The invariant culture makes the period the decimal point whatever the system locale;
        // signs and exponents are accepted, and unparsable text gives 0 instead of an exception.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0d;
    }

    /// <summary>
    /// Left edge used to find the drawing's minimum corner. Circles and arcs use center minus
    /// radius, the bound of the full circle whatever the arc's span; an empty polyline reports 0.
    /// </summary>
    private static double GetEntityMinX(DxfEntity entity)
    {
        return entity.Type switch
        {
            DxfEntityType.Line => Math.Min(entity.X1, entity.X2),
            DxfEntityType.Circle or DxfEntityType.Arc => entity.CenterX - entity.Radius,
            DxfEntityType.Polyline => entity.Points.Count > 0 ? entity.Points.Min(p => p.X) : 0d,
            _ => 0d
        };
    }

    /// <summary>
    /// Bottom edge, mirroring GetEntityMinX on the Y axis.
    /// </summary>
    private static double GetEntityMinY(DxfEntity entity)
    {
        return entity.Type switch
        {
            DxfEntityType.Line => Math.Min(entity.Y1, entity.Y2),
            DxfEntityType.Circle or DxfEntityType.Arc => entity.CenterY - entity.Radius,
            DxfEntityType.Polyline => entity.Points.Count > 0 ? entity.Points.Min(p => p.Y) : 0d,
            _ => 0d
        };
    }

    /// <summary>
    /// Bitmaps derived from imported images (previews, baked masks, processed copies) are kept in
    /// local application data, beside the program's other generated files.
    /// </summary>
    private static string GetWorkspaceBitmapCacheDirectory()
    {
        // Nothing here creates the folder; callers run Directory.CreateDirectory before writing.
        return IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vectorforge", "WorkspaceBitmaps");
    }

    /// <summary>
    /// Writes the bitmap as PNG into the cache and returns its path. The name carries the source
    /// name, the purpose and a new GUID, so every save is a separate file.
    /// </summary>
    private static string SaveWorkspaceImageBitmap(string sourcePath, BitmapSource bitmap, string purpose)
    {
        var dir = GetWorkspaceBitmapCacheDirectory();
        // CreateDirectory does nothing when the folder already exists, so it can run before every
        // save.
        Directory.CreateDirectory(dir);
        var fileName = $"{SanitizeFileName(IOPath.GetFileNameWithoutExtension(sourcePath))}_{purpose}_{Guid.NewGuid():N}.png";
        var path = IOPath.Combine(dir, fileName);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // The using block closes the file before the path is returned, so callers can open it
        // straight away.
        using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }

        return path;
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 126.5 becomes 126 and 127.5 becomes 128;
    /// clamping before the cast prevents wraparound such as 300 turning into 44.
    /// </summary>
    private static byte ClampToByte(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);

    /// <summary>
    /// Brightness, contrast around mid-gray, gamma and negative, in that order, as the raster
    /// engrave tone does. The result is a luminance in 0..255.
    /// </summary>
    private static double ApplyWorkspaceImageToneAdjustments(double luminance, WorkspaceImageAdjustmentSettings settings)
    {
        // Worked example with luminance 100, brightness 20, contrast 1.5, gamma 1 and no negative:
        // 120/255 = 0.4706, contrast gives (0.4706-0.5)*1.5+0.5 = 0.4559, gamma leaves it, result
        // 116.25. Each stage clamps to 0..1, so overshoot from one stage is not carried into the
        // next.
        var value = Math.Clamp((luminance + settings.Brightness) / 255.0, 0.0, 1.0);
        value = Math.Clamp((value - 0.5) * settings.Contrast + 0.5, 0.0, 1.0);
        // The 0.05 floor on gamma stops a zero or negative setting from pushing every pixel to 1,
        // that is, white.
        value = Math.Clamp(Math.Pow(value, Math.Max(0.05, settings.Gamma)), 0.0, 1.0);
        if (settings.Negative)
        {
            value = 1.0 - value;
        }

        return value * 255.0;
    }

    /// <summary>
    /// Pushes each pixel away from the mean of its square neighbourhood, like the raster engrave
    /// enhancement: radius 0..20 px, amount 0..5. Transparent pixels are left as they are when
    /// transparency is preserved.
    /// </summary>
    private static void ApplyWorkspaceImageEnhancement(double[] values, byte[] alpha, int width, int height, double enhanceRadius, double enhanceAmount, bool preserveTransparency, CancellationToken cancellationToken)
    {
        // Radius is rounded, then clamped, so 0.4 disables the step and 25 acts as 20. A zero
        // radius, a negligible amount or an empty image leaves values untouched.
        var radius = Math.Clamp((int)Math.Round(enhanceRadius), 0, 20);
        var amount = Math.Clamp(enhanceAmount, 0.0, 5.0);
        if (radius <= 0 || amount <= 0.0001 || width <= 0 || height <= 0)
        {
            return;
        }

        // The integral table has one extra zero row and column, so each box sum takes four lookups.
        var integral = new double[(width + 1) * (height + 1)];
        // Each cell holds the sum of all values above and to the left of it, built as the running
        // row sum plus the cell directly above. Only the first width*height values are read, so a
        // longer rented buffer works.
        for (var y = 0; y < height; y++)
        {
            double rowSum = 0;
            for (var x = 0; x < width; x++)
            {
                rowSum += values[y * width + x];
                integral[(y + 1) * (width + 1) + x + 1] = integral[y * (width + 1) + x + 1] + rowSum;
            }
        }

        // Results go to a separate buffer so every pixel is compared against its unsharpened
        // neighbourhood, not against neighbours already changed in this pass.
        var result = new double[width * height];
        for (var y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The window is clipped at the image edges and the divisor uses the clipped size: at
            // corner (0,0) with radius 1 the window is 2x2, so the mean covers 4 pixels, not 9.
            var minY = Math.Max(0, y - radius);
            var maxY = Math.Min(height - 1, y + radius);
            for (var x = 0; x < width; x++)
            {
                var index = y * width + x;
                // Transparent pixels keep their value but still count in their neighbours' means;
                // ProcessWorkspaceImageBitmap has already set them to 255, so pixels next to
                // transparency are compared against white.
                if (preserveTransparency && alpha[index] < 8)
                {
                    result[index] = values[index];
                    continue;
                }

                var minX = Math.Max(0, x - radius);
                var maxX = Math.Min(width - 1, x + radius);
                var sum = integral[(maxY + 1) * (width + 1) + maxX + 1] - integral[minY * (width + 1) + maxX + 1]
                    - integral[(maxY + 1) * (width + 1) + minX] + integral[minY * (width + 1) + minX];
                var localAverage = sum / Math.Max(1, (maxX - minX + 1) * (maxY - minY + 1));
                // Example: value 100 with local mean 80 and amount 2 gives 100 + 20*2 = 140. A
                // pixel below its mean is pushed darker, and the result is clamped to 0..255.
                result[index] = Math.Clamp(values[index] + (values[index] - localAverage) * amount, 0.0, 255.0);
            }
        }

        // Only width*height entries are copied back, so any extra length in the caller's buffer is
        // left as it was.
        Array.Copy(result, values, result.Length);
    }

    /// <summary>
    /// A dark mask cell becomes a black pixel and a light one white. With preserved transparency,
    /// transparent pixels stay white and keep their alpha; otherwise every pixel is opaque.
    /// </summary>
    private static void WriteWorkspaceBinaryMaskToOutput(bool[,] mask, byte[] alpha, int width, int height, bool preserveTransparency, byte[] outputPixels, int stride, CancellationToken cancellationToken)
    {
        for (var y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                // Output is BGRA with four bytes per pixel and stride bytes per row; the mask is
                // indexed [x, y] while alpha is row-major.
                var offset = y * stride + x * 4;
                var a = preserveTransparency ? alpha[y * width + x] : (byte)255;
                // Alpha below 8 counts as transparent throughout this code; such pixels are
                // written white so they never show up as marks.
                var gray = a < 8 && preserveTransparency ? (byte)255 : mask[x, y] ? (byte)0 : (byte)255;
                outputPixels[offset] = gray;
                outputPixels[offset + 1] = gray;
                outputPixels[offset + 2] = gray;
                outputPixels[offset + 3] = a;
            }
        }
    }

    /// <summary>
    /// Error diffusion with the raster engrave kernels (Floyd–Steinberg, Jarvis, Stucki,
    /// Atkinson); a mode without a kernel gets a plain threshold. Pixels at or below the
    /// threshold become black, and the difference is spread to the unvisited neighbours.
    /// Transparent pixels take no part when transparency is preserved.
    /// </summary>
    private static void ApplyWorkspaceImageErrorDiffusion(double[] values, byte[] alpha, int width, int height, WorkspaceImageAdjustmentMode mode, int threshold, bool preserveTransparency, byte[] outputPixels, int stride, CancellationToken cancellationToken)
    {
        // Looks up the kernel by the mode's enum name; each tap gives an offset from the current
        // pixel and a weight that is divided by denominator.
        TryGetRasterDitherKernel(mode.ToString(), out var kernel, out var denominator);
        var mask = new bool[width, height];
        for (var y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                var index = y * width + x;
                // A skipped transparent pixel leaves its mask cell false and spreads no error of
                // its own.
                if (preserveTransparency && alpha[index] < 8)
                {
                    continue;
                }

                var oldValue = values[index];
                // Example with threshold 150: a value of 140 becomes black and passes +140 of
                // error onward, brightening neighbours; 200 becomes white and passes -55. Values
                // changed by earlier error can fall outside 0..255 and are compared as they are.
                var newValue = oldValue <= threshold ? 0.0 : 255.0;
                mask[x, y] = newValue <= 0;
                var error = oldValue - newValue;
                foreach (var tap in kernel)
                {
                    AddDitherError(values, width, height, x + tap.Dx, y + tap.Dy, error * tap.Weight / denominator);
                }
            }
        }

        WriteWorkspaceBinaryMaskToOutput(mask, alpha, width, height, preserveTransparency, outputPixels, stride, cancellationToken);
    }

    /// <summary>
    /// Decodes the file, scales it so the longer side is at most maxDimension (0 or less means no
    /// limit), converts it to 32-bit BGRA and copies the pixels into a new frozen bitmap. Example:
    /// 4000x3000 with a limit of 800 gives scale 0.2 and 800x600; a 600x400 image keeps its size. A
    /// DPI of 0 or less falls back to SvgDefaultPixelsPerInch.
    /// </summary>
    private static BitmapSource LoadImportBitmapSource(string sourcePath, int maxDimension)
    {
        // OnLoad caching decodes the whole image during this call, so the file is not read again
        // later.
        BitmapSource source = BitmapFrame.Create(
            new Uri(sourcePath, UriKind.Absolute),
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);

        if (maxDimension > 0 && Math.Max(source.PixelWidth, source.PixelHeight) > maxDimension)
        {
            var scale = maxDimension / (double)Math.Max(source.PixelWidth, source.PixelHeight);
            var transform = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            // Freezing makes each intermediate bitmap read-only and usable from any thread.
            transform.Freeze();
            source = transform;
        }

        if (source.Format != PixelFormats.Bgra32)
        {
            var convertedSource = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0d);
            convertedSource.Freeze();
            source = convertedSource;
        }

        var width = source.PixelWidth;
        var height = source.PixelHeight;
        if (width <= 0 || height <= 0)
        {
            throw new InvalidOperationException("L'immagine non contiene pixel validi.");
        }

        // checked makes an image too large for an int byte count throw OverflowException instead
        // of allocating a buffer of the wrong size.
        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        source.CopyPixels(pixels, stride, 0);
        var dpiX = source.DpiX > 0 ? source.DpiX : SvgDefaultPixelsPerInch;
        var dpiY = source.DpiY > 0 ? source.DpiY : SvgDefaultPixelsPerInch;
        // The returned bitmap is built from the pixel array alone and keeps no reference to source
        // or its transforms.
        var prepared = BitmapSource.Create(width, height, dpiX, dpiY, PixelFormats.Bgra32, null, pixels, stride);
        prepared.Freeze();
        return prepared;
    }

    /// <summary>
    /// Creates an image item at (x, y). The preferred path shows a cached preview PNG while
    /// OriginalImagePath keeps the user's file. If no preview can be made, the original file is
    /// displayed and its header size and DPI, when readable, set the millimetre size. Any exception
    /// leaves the default size and the original path, so import still yields an item.
    /// </summary>
    private WorkspaceItem CreateRasterImageItem(string filePath, double x, double y)
    {
        // Default size used only when no pixel dimensions can be read.
        var widthMm = 47.625;
        var heightMm = 31.75;
        var sourcePath = filePath;
        try
        {
            if (TryCreateWorkspaceBitmapCopy(filePath, out var bitmapPath, out var pixelWidth, out var pixelHeight, out var sourceDpiX, out var sourceDpiY))
            {
                sourcePath = bitmapPath;
                // Size comes from the source file's pixel count and DPI as returned by
                // TryCreateWorkspaceBitmapCopy, not from the down-scaled preview, so the item's
                // physical size matches the original image.
                GetRasterImageImportSizeMm(pixelWidth, pixelHeight, sourceDpiX, sourceDpiY, out widthMm, out heightMm);
                var imageItem = WorkspaceItem.CreateImage(x, y, widthMm, heightMm, sourcePath, false);
                imageItem.OriginalImagePath = filePath;
                AssignDefaultImageLayerToRasterItem(imageItem);
                return imageItem;
            }

            // Reached when the preview copy failed; delayed creation lets size and DPI be read
            // without decoding the pixels up front.
            var metadataFrame = BitmapFrame.Create(
                new Uri(filePath, UriKind.Absolute),
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None);
            if (metadataFrame.PixelWidth > 0 && metadataFrame.PixelHeight > 0)
            {
                GetRasterImageImportSizeMm(metadataFrame.PixelWidth, metadataFrame.PixelHeight, metadataFrame.DpiX, metadataFrame.DpiY, out widthMm, out heightMm);
            }
        }
        catch
        {
            // If metadata/conversion fails, keep the original image path.
        }

        var fallbackItem = WorkspaceItem.CreateImage(x, y, widthMm, heightMm, sourcePath, false);
        fallbackItem.OriginalImagePath = filePath;
        AssignDefaultImageLayerToRasterItem(fallbackItem);
        return fallbackItem;
    }

    /// <summary>
    /// Converts each axis as pixels * SvgMillimetresPerInch / DPI, so doubling the DPI halves the
    /// size. A DPI that is NaN, infinite or outside 10..2400 is replaced by
    /// SvgDefaultPixelsPerInch, so a header claiming 1 DPI cannot create a huge item. Pixel counts
    /// are raised to at least 1 and results to at least 0.1 mm.
    /// </summary>
    private static void GetRasterImageImportSizeMm(int pixelWidth, int pixelHeight, double sourceDpiX, double sourceDpiY, out double widthMm, out double heightMm)
    {
        var dpiX = double.IsFinite(sourceDpiX) && sourceDpiX >= 10d && sourceDpiX <= 2400d ? sourceDpiX : SvgDefaultPixelsPerInch;
        var dpiY = double.IsFinite(sourceDpiY) && sourceDpiY >= 10d && sourceDpiY <= 2400d ? sourceDpiY : SvgDefaultPixelsPerInch;
        widthMm = Math.Max(0.1, Math.Max(1, pixelWidth) * SvgMillimetresPerInch / dpiX);
        heightMm = Math.Max(0.1, Math.Max(1, pixelHeight) * SvgMillimetresPerInch / dpiY);
    }

    /// <summary>
    /// Maps an item's stored raster fields to adjustment settings. A settings version of 0 or less
    /// gets the defaults outright; otherwise the mode text is matched by substring, non-positive
    /// numbers are replaced by fixed defaults and everything is clamped to the ranges processing
    /// expects.
    /// </summary>
    private static WorkspaceImageAdjustmentSettings CreateWorkspaceImageAdjustmentSettingsFromItem(WorkspaceItem imageItem)
    {
        if (imageItem.RasterSettingsVersion <= 0)
        {
            return WorkspaceImageAdjustmentSettings.CreateDefault();
        }

        var mode = imageItem.RasterMode ?? string.Empty;
        // Tests run in order and the first hit wins, so text containing both "Floyd" and "Jarvis"
        // maps to FloydSteinberg; "Dithering" must match exactly; text matching nothing, including
        // an empty mode, falls back to Jarvis.
        var adjustmentMode = mode.Contains("Immagine diretta", StringComparison.OrdinalIgnoreCase)
            ? WorkspaceImageAdjustmentMode.Direct
            : mode.Contains("Floyd", StringComparison.OrdinalIgnoreCase)
              || mode.Equals("Dithering", StringComparison.OrdinalIgnoreCase)
                ? WorkspaceImageAdjustmentMode.FloydSteinberg
                : mode.Contains("Jarvis", StringComparison.OrdinalIgnoreCase)
                    ? WorkspaceImageAdjustmentMode.Jarvis
                    : mode.Contains("Stucki", StringComparison.OrdinalIgnoreCase)
                        ? WorkspaceImageAdjustmentMode.Stucki
                        : mode.Contains("Atkinson", StringComparison.OrdinalIgnoreCase)
                            ? WorkspaceImageAdjustmentMode.Atkinson
                            : mode.Contains("Ordin", StringComparison.OrdinalIgnoreCase)
                                ? WorkspaceImageAdjustmentMode.Ordered
                                : mode.Contains("Retino stampa", StringComparison.OrdinalIgnoreCase) || mode.Contains("Newsprint", StringComparison.OrdinalIgnoreCase)
                                    ? WorkspaceImageAdjustmentMode.Newsprint
                                    : mode.Contains("Mezzetinte", StringComparison.OrdinalIgnoreCase) || mode.Contains("Halftone", StringComparison.OrdinalIgnoreCase)
                                        ? WorkspaceImageAdjustmentMode.Halftone
                                    : mode.Contains("Schizzo", StringComparison.OrdinalIgnoreCase) || mode.Contains("Sketch", StringComparison.OrdinalIgnoreCase)
                                        ? WorkspaceImageAdjustmentMode.Sketch
                                    : mode.Contains("soglia", StringComparison.OrdinalIgnoreCase)
                                        ? WorkspaceImageAdjustmentMode.Threshold
                                        : mode.Contains("grigi", StringComparison.OrdinalIgnoreCase) || mode.Contains("variabile", StringComparison.OrdinalIgnoreCase)
                                            ? WorkspaceImageAdjustmentMode.Grayscale
                                            : WorkspaceImageAdjustmentMode.Jarvis;

        // A non-positive gamma counts as 1 before clamping to 0.05..5.
        var grayscaleGamma = Math.Clamp(imageItem.RasterGamma <= 0 ? 1d : imageItem.RasterGamma, 0.05, 5d);
        // Below settings version 2 the stored gamma is inverted: a stored 2 becomes 0.5, and a
        // stored 0.1 gives 10, which is clamped to 5.
        var legacyPreviewGamma = imageItem.RasterSettingsVersion >= 2
            ? grayscaleGamma
            : Math.Clamp(1d / grayscaleGamma, 0.05, 5d);
        // Empty or malformed PhotoStudio JSON, or JSON that deserialises to null, falls back to
        // defaults instead of failing the load.
        var photoStudio = PhotoStudioSettings.CreateDefault();
        if (!string.IsNullOrWhiteSpace(imageItem.PhotoStudioSettingsJson))
        {
            try
            {
                photoStudio = JsonSerializer.Deserialize<PhotoStudioSettings>(imageItem.PhotoStudioSettingsJson) ?? PhotoStudioSettings.CreateDefault();
            }
            catch
            {
                photoStudio = PhotoStudioSettings.CreateDefault();
            }
        }

        // Non-positive contrast becomes 1, threshold 150, cells per inch 50 and output DPI 318.
        // Minimum and maximum power are read only from version 5 on; before that they span 0 to
        // 100. OutputDpi is taken from the item's RasterLpi field.
        return new WorkspaceImageAdjustmentSettings
        {
            Mode = adjustmentMode,
            Negative = imageItem.RasterInvert,
            Brightness = Math.Clamp(imageItem.RasterBrightness, -100d, 100d),
            Contrast = Math.Clamp(imageItem.RasterContrast <= 0 ? 1d : imageItem.RasterContrast, 0.05, 5d),
            Gamma = legacyPreviewGamma,
            Threshold = Math.Clamp(imageItem.RasterThreshold <= 0 ? 150 : imageItem.RasterThreshold, 0, 255),
            MinPowerPercent = imageItem.RasterSettingsVersion >= 5 ? Math.Clamp(imageItem.RasterMinPowerPercent, 0d, 100d) : 0d,
            MaxPowerPercent = imageItem.RasterSettingsVersion >= 5 ? Math.Clamp(imageItem.RasterMaxPowerPercent, 0d, 100d) : 100d,
            EnhanceRadius = Math.Clamp(imageItem.RasterEnhanceRadius, 0d, 20d),
            EnhanceAmount = Math.Clamp(imageItem.RasterEnhanceAmount, 0d, 5d),
            CellsPerInch = Math.Clamp(imageItem.RasterCellsPerInch <= 0 ? 50d : imageItem.RasterCellsPerInch, 5d, 500d),
            DitherAngleDegrees = Math.Clamp(imageItem.RasterDitherAngleDegrees, -180d, 180d),
            OutputDpi = Math.Clamp(imageItem.RasterLpi <= 0 ? 318d : imageItem.RasterLpi, 10d, 1000d),
            PhotoStudio = photoStudio
        };
    }

    /// <summary>
    /// Opens the adjustment dialog only for a real raster image; no selection, another item kind or
    /// an SVG placeholder gets a status message instead.
    /// </summary>
    private void EditSelectedImage_Click(object sender, RoutedEventArgs e)
    {
        var item = _selectedItem;
        if (item is null || item.Kind != WorkspaceItemKind.Image || item.IsSvgPlaceholder)
        {
            UpdateStatus("Seleziona un'immagine raster valida da modificare.");
            return;
        }

        ShowWorkspaceImageAdjustmentDialog(item);
    }

    /// <summary>
    /// Context-menu entry with the same check and dialog as EditSelectedImage_Click.
    /// </summary>
    private void EditSelectedImageFromContext(object sender, RoutedEventArgs e)
    {
        var item = _selectedItem;
        if (item is null || item.Kind != WorkspaceItemKind.Image || item.IsSvgPlaceholder)
        {
            UpdateStatus("Seleziona un'immagine raster valida da modificare.");
            return;
        }

        ShowWorkspaceImageAdjustmentDialog(item);
    }

    /// <summary>
    /// Reads size and DPI from the header, then returns a cached preview PNG named from the
    /// sanitised source name, the file's last-write time in UTC ticks and a fixed suffix. An
    /// existing file with that name is reused, while a changed source gets new ticks and a new
    /// preview. New previews are at most 800 px on the longer side and use default settings. Any
    /// exception resets every out value to its fallback and returns false with bitmapPath set to
    /// the source.
    /// </summary>
    private static bool TryCreateWorkspaceBitmapCopy(string sourcePath, out string bitmapPath, out int pixelWidth, out int pixelHeight, out double sourceDpiX, out double sourceDpiY)
    {
        bitmapPath = sourcePath;
        pixelWidth = 0;
        pixelHeight = 0;
        sourceDpiX = SvgDefaultPixelsPerInch;
        sourceDpiY = SvgDefaultPixelsPerInch;
        try
        {
            var frame = BitmapFrame.Create(new Uri(sourcePath, UriKind.Absolute), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            pixelWidth = frame.PixelWidth;
            pixelHeight = frame.PixelHeight;
            sourceDpiX = frame.DpiX;
            sourceDpiY = frame.DpiY;
            // A zero size means the header gave nothing usable; the caller then falls back to the
            // original file.
            if (pixelWidth <= 0 || pixelHeight <= 0)
            {
                return false;
            }

            var dir = GetWorkspaceBitmapCacheDirectory();
            Directory.CreateDirectory(dir);
            var fileName = SanitizeFileName(IOPath.GetFileNameWithoutExtension(sourcePath));
            var stamp = File.GetLastWriteTimeUtc(sourcePath).Ticks.ToString(CultureInfo.InvariantCulture);
            var outFileName = fileName + "_" + stamp + "_workspace_preview_800.png";
            bitmapPath = IOPath.Combine(dir, outFileName);
            if (File.Exists(bitmapPath))
            {
                return true;
            }

            var bitmap = CreatePreparedWorkspaceBitmap(LoadImportBitmapSource(sourcePath, 800));
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(bitmapPath);
            encoder.Save(stream);
            // Success is reported only if the file exists after encoding.
            return File.Exists(bitmapPath);
        }
        catch
        {
            bitmapPath = sourcePath;
            pixelWidth = 0;
            pixelHeight = 0;
            sourceDpiX = SvgDefaultPixelsPerInch;
            sourceDpiY = SvgDefaultPixelsPerInch;
            return false;
        }
    }

    /// <summary>
    /// Runs the import preview through the full pipeline with default adjustment settings, keeping
    /// transparent areas transparent.
    /// </summary>
    private static BitmapSource CreatePreparedWorkspaceBitmap(BitmapSource source)
    {
        return ProcessWorkspaceImageBitmap(
            source,
            WorkspaceImageAdjustmentSettings.CreateDefault(),
            preserveTransparency: true);
    }

    /// <summary>
    /// Overload for callers that need no cancellation.
    /// </summary>
    private static BitmapSource ProcessWorkspaceImageBitmap(
        BitmapSource source,
        WorkspaceImageAdjustmentSettings settings,
        bool preserveTransparency)
    {
        return ProcessWorkspaceImageBitmap(
            source,
            settings,
            preserveTransparency,
            CancellationToken.None);
    }

    /// <summary>
    /// Direct mode returns the input itself, frozen when possible, with no pixel work. Every other
    /// mode goes through luminance extraction, PhotoStudio preprocessing, local enhancement and
    /// tone adjustment, then renders per mode into a new BGRA array. The loops here check the token
    /// once per row and throw OperationCanceledException when it is set.
    /// </summary>
    private static BitmapSource ProcessWorkspaceImageBitmap(
        BitmapSource source,
        WorkspaceImageAdjustmentSettings settings,
        bool preserveTransparency,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (settings.Mode == WorkspaceImageAdjustmentMode.Direct)
        {
            if (!source.IsFrozen && source.CanFreeze)
            {
                source.Freeze();
            }

            return source;
        }

        var converted = source;
        if (converted.Format != PixelFormats.Bgra32)
        {
            converted = new FormatConvertedBitmap(converted, PixelFormats.Bgra32, null, 0d);
            converted.Freeze();
        }

        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        if (width <= 0 || height <= 0)
        {
            throw new InvalidOperationException("L'immagine non contiene pixel validi.");
        }

        var stride = checked(width * 4);
        var byteLength = checked(stride * height);
        var pixelLength = checked(width * height);
        // Rented buffers may be longer than requested; each loop stays within width*height or
        // stride*height, and all three go back to the pool in finally, even after cancellation or
        // an error.
        var pixels = ArrayPool<byte>.Shared.Rent(byteLength);
        var luminance = ArrayPool<double>.Shared.Rent(pixelLength);
        var alpha = ArrayPool<byte>.Shared.Rent(pixelLength);
        var outputPixels = new byte[byteLength];

        try
        {
            converted.CopyPixels(pixels, stride, 0);

            for (var y = 0; y < height; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var row = y * stride;
                var pixelRow = y * width;
                for (var x = 0; x < width; x++)
                {
                    var offset = row + x * 4;
                    var b = pixels[offset];
                    var g = pixels[offset + 1];
                    var r = pixels[offset + 2];
                    var a = pixels[offset + 3];
                    var value = ComputePhotoStudioLuminance(r, g, b, settings.PhotoStudio);
                    // With transparency preserved, pixels under alpha 8 enter as white so they act
                    // as background during enhancement and dithering; alpha is kept separately for
                    // the output pass.
                    luminance[pixelRow + x] = preserveTransparency && a < 8 ? 255d : value;
                    alpha[pixelRow + x] = a;
                }
            }

            // Preprocessing and enhancement work on raw luminance, and tone adjustment comes after
            // them, so brightness and contrast act on the enhanced values.
            ApplyPhotoStudioPreprocessing(luminance, alpha, width, height, settings.PhotoStudio, preserveTransparency, cancellationToken);
            ApplyWorkspaceImageEnhancement(luminance, alpha, width, height, settings.EnhanceRadius, settings.EnhanceAmount, preserveTransparency, cancellationToken);
            for (var y = 0; y < height; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var pixelRow = y * width;
                for (var x = 0; x < width; x++)
                {
                    var index = pixelRow + x;
                    if (preserveTransparency && alpha[index] < 8)
                    {
                        // Transparent pixels are reset to white after enhancement and skip tone
                        // adjustment, so the negative option never turns them black.
                        luminance[index] = 255d;
                        continue;
                    }

                    luminance[index] = ApplyWorkspaceImageToneAdjustments(luminance[index], settings);
                }
            }

            // Grayscale writes the toned luminance straight into B, G and R.
            if (settings.Mode == WorkspaceImageAdjustmentMode.Grayscale)
            {
                for (var y = 0; y < height; y++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var row = y * stride;
                    var pixelRow = y * width;
                    for (var x = 0; x < width; x++)
                    {
                        var index = pixelRow + x;
                        var outputOffset = row + x * 4;
                        var outputAlpha = preserveTransparency ? alpha[index] : (byte)255;
                        var gray = outputAlpha < 8 && preserveTransparency ? (byte)255 : ClampToByte(luminance[index]);
                        outputPixels[outputOffset] = gray;
                        outputPixels[outputOffset + 1] = gray;
                        outputPixels[outputOffset + 2] = gray;
                        outputPixels[outputOffset + 3] = outputAlpha;
                    }
                }
            }
            else if (settings.Mode == WorkspaceImageAdjustmentMode.Threshold)
            {
                for (var y = 0; y < height; y++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var row = y * stride;
                    var pixelRow = y * width;
                    for (var x = 0; x < width; x++)
                    {
                        var index = pixelRow + x;
                        var outputOffset = row + x * 4;
                        var a = preserveTransparency ? alpha[index] : (byte)255;
                        // Plain cut with no error spreading: with threshold 150 a value of 150 is
                        // black and 151 white.
                        var gray = a < 8 && preserveTransparency ? (byte)255 : luminance[index] <= settings.Threshold ? (byte)0 : (byte)255;
                        outputPixels[outputOffset] = gray;
                        outputPixels[outputOffset + 1] = gray;
                        outputPixels[outputOffset + 2] = gray;
                        outputPixels[outputOffset + 3] = a;
                    }
                }
            }
            else if (settings.Mode == WorkspaceImageAdjustmentMode.Ordered)
            {
                // Mask builders return true for dark cells, which the shared writer turns into
                // black pixels.
                var mask = BuildOrderedRasterMask(luminance, width, height);
                WriteWorkspaceBinaryMaskToOutput(mask, alpha, width, height, preserveTransparency, outputPixels, stride, cancellationToken);
            }
            else if (settings.Mode == WorkspaceImageAdjustmentMode.Newsprint || settings.Mode == WorkspaceImageAdjustmentMode.Halftone)
            {
                // Halftone and newsprint share one builder, with the flag choosing newsprint.
                // OutputDpi goes into the Lpi option, and each value is clamped to the same range
                // used when settings are read from an item.
                var options = new RasterEngraveOptions
                {
                    Lpi = Math.Clamp(settings.OutputDpi, 10d, 1000d),
                    CellsPerInch = Math.Clamp(settings.CellsPerInch, 5d, 500d),
                    DitherAngleDegrees = Math.Clamp(settings.DitherAngleDegrees, -180d, 180d)
                };

                var mask = BuildHalftoneRasterMask(luminance, width, height, options, settings.Mode == WorkspaceImageAdjustmentMode.Newsprint);
                WriteWorkspaceBinaryMaskToOutput(mask, alpha, width, height, preserveTransparency, outputPixels, stride, cancellationToken);
            }
            else if (settings.Mode == WorkspaceImageAdjustmentMode.Sketch)
            {
                // Sketch reuses the threshold setting.
                var mask = BuildSketchRasterMask(luminance, width, height, settings.Threshold);
                WriteWorkspaceBinaryMaskToOutput(mask, alpha, width, height, preserveTransparency, outputPixels, stride, cancellationToken);
            }
            else
            {
                // Every remaining mode, the four kernel modes included, goes through error
                // diffusion, which changes luminance in place; the buffer is not read again
                // afterwards.
                ApplyWorkspaceImageErrorDiffusion(
                    luminance,
                    alpha,
                    width,
                    height,
                    settings.Mode,
                    settings.Threshold,
                    preserveTransparency,
                    outputPixels,
                    stride,
                    cancellationToken);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // DPI is taken from the input bitmap and the pixel size is unchanged, so the output
            // keeps the input's physical size.
            var raster = BitmapSource.Create(
                width,
                height,
                source.DpiX,
                source.DpiY,
                PixelFormats.Bgra32,
                null,
                outputPixels,
                stride);
            raster.Freeze();
            return raster;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(pixels);
            ArrayPool<double>.Shared.Return(luminance);
            ArrayPool<byte>.Shared.Return(alpha);
        }
    }
}
