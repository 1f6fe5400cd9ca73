/*
 * Keeps the layout of a remote controller surface: one record per button, a record for the
 * background image, and a static store that saves both in a per-user folder. Each button's
 * Normalize clamps its text, grid cell, millimetre size and position, colors and opacity to the
 * surface passed in. The store reads and writes controller.json, falling back to a default layout
 * when the file is missing or unreadable. It keeps one background image file and adds or clears it
 * apart from the layout.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mitania.LiveCanvas;

/// <summary>
/// One button on the controller; explicit camelCase JSON names fix the file format whatever the
/// serializer's naming policy.
/// </summary>
internal sealed class LiveCanvasRemoteButtonLayout
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("commandId")]
    public string CommandId { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("icon")]
    public string Icon { get; set; } = string.Empty;

    [JsonPropertyName("row")]
    public int Row { get; set; } = 1;

    [JsonPropertyName("column")]
    public int Column { get; set; } = 1;

    [JsonPropertyName("rowSpan")]
    public int RowSpan { get; set; } = 1;

    [JsonPropertyName("columnSpan")]
    public int ColumnSpan { get; set; } = 1;

    [JsonPropertyName("freePositioned")]
    public bool FreePositioned { get; set; }

    [JsonPropertyName("xMm")]
    public double XMm { get; set; }

    [JsonPropertyName("yMm")]
    public double YMm { get; set; }

    [JsonPropertyName("widthMm")]
    public double WidthMm { get; set; }

    [JsonPropertyName("heightMm")]
    public double HeightMm { get; set; }

    /// <summary>
    /// Null means unknown; Normalize then infers it by comparing the normalized size with the
    /// defaults.
    /// </summary>
    [JsonPropertyName("useCustomSize")]
    public bool? UseCustomSize { get; set; }

    [JsonPropertyName("fontSizeMm")]
    public double FontSizeMm { get; set; }

    [JsonPropertyName("iconSizeMm")]
    public double IconSizeMm { get; set; }

    [JsonPropertyName("textColor")]
    public string TextColor { get; set; } = string.Empty;

    [JsonPropertyName("activeColor")]
    public string ActiveColor { get; set; } = string.Empty;

    [JsonPropertyName("buttonColor")]
    public string ButtonColor { get; set; } = string.Empty;

    [JsonPropertyName("opacity")]
    public double Opacity { get; set; } = 1;

    [JsonPropertyName("showLabel")]
    public bool ShowLabel { get; set; } = true;

    [JsonPropertyName("showIcon")]
    public bool ShowIcon { get; set; } = true;

    [JsonPropertyName("visible")]
    public bool Visible { get; set; } = true;

    /// <summary>
    /// Copies the command's id, label and icon; row and column are raised to at least 1, so row 0
    /// becomes 1. Every other field keeps its default.
    /// </summary>
    public static LiveCanvasRemoteButtonLayout FromCommand(LiveCanvasRemoteCommandState command, int row, int column)
        => new()
        {
            CommandId = command.Id,
            Label = command.Label,
            Icon = command.Icon,
            Row = Math.Max(1, row),
            Column = Math.Max(1, column)
        };

    /// <summary>
    /// The copy keeps the same Key, so it names the same button as the source rather than a new
    /// one.
    /// </summary>
    public LiveCanvasRemoteButtonLayout Clone()
        => new()
        {
            Key = Key,
            CommandId = CommandId,
            Label = Label,
            Icon = Icon,
            Row = Row,
            Column = Column,
            RowSpan = RowSpan,
            ColumnSpan = ColumnSpan,
            FreePositioned = FreePositioned,
            XMm = XMm,
            YMm = YMm,
            WidthMm = WidthMm,
            HeightMm = HeightMm,
            UseCustomSize = UseCustomSize,
            FontSizeMm = FontSizeMm,
            IconSizeMm = IconSizeMm,
            TextColor = TextColor,
            ActiveColor = ActiveColor,
            ButtonColor = ButtonColor,
            Opacity = Opacity,
            ShowLabel = ShowLabel,
            ShowIcon = ShowIcon,
            Visible = Visible
        };

    /// <summary>
    /// Surface sizes below 8 mm make the Math.Clamp calls for width and height throw, because their
    /// minimum would exceed their maximum.
    /// </summary>
    public void Normalize(int columns, double surfaceWidthMm, double surfaceHeightMm, double defaultWidthMm, double defaultHeightMm)
    {
        var trimmedKey = (Key ?? string.Empty).Trim();
        var trimmedCommandId = (CommandId ?? string.Empty).Trim();
        var trimmedLabel = (Label ?? string.Empty).Trim();
        var trimmedIcon = (Icon ?? string.Empty).Trim();

        // An empty or blank key is replaced by a new GUID; other strings are trimmed and cut to
        // fixed lengths (80, 120, 80, 16 characters).
        Key = trimmedKey.Length == 0 ? Guid.NewGuid().ToString("N") : trimmedKey[..Math.Min(80, trimmedKey.Length)];
        CommandId = trimmedCommandId[..Math.Min(120, trimmedCommandId.Length)];
        Label = trimmedLabel[..Math.Min(80, trimmedLabel.Length)];
        Icon = trimmedIcon[..Math.Min(16, trimmedIcon.Length)];
        Row = Math.Clamp(Row, 1, 120);
        Column = Math.Clamp(Column, 1, Math.Max(1, columns));
        RowSpan = Math.Clamp(RowSpan, 1, 12);
        ColumnSpan = Math.Clamp(ColumnSpan, 1, Math.Max(1, columns));
        // Keeps the span inside the grid: with 4 columns, Column 3 and ColumnSpan 4, 3+4-1=6
        // exceeds 4, so ColumnSpan becomes 4-3+1=2.
        if (Column + ColumnSpan - 1 > columns)
        {
            ColumnSpan = Math.Max(1, columns - Column + 1);
        }

        var normalizedWidth = NormalizeDimension(WidthMm, 8, surfaceWidthMm, defaultWidthMm);
        var normalizedHeight = NormalizeDimension(HeightMm, 8, surfaceHeightMm, defaultHeightMm);
        // Decided only when missing. For example, with a default width of 20 and a stored width of
        // 0, the fallback gives 20, so the button is not custom unless its height differs by more
        // than 0.01 mm.
        UseCustomSize ??= Math.Abs(normalizedWidth - defaultWidthMm) > 0.01
            || Math.Abs(normalizedHeight - defaultHeightMm) > 0.01;
        // A non-custom button always stores the clamped default size, so the defaults passed on
        // each call replace any saved size.
        WidthMm = UseCustomSize.Value
            ? normalizedWidth
            : Math.Clamp(defaultWidthMm, 8, surfaceWidthMm);
        HeightMm = UseCustomSize.Value
            ? normalizedHeight
            : Math.Clamp(defaultHeightMm, 8, surfaceHeightMm);
        // Keeps the button inside the surface. On a 100 mm surface a 30 mm wide button with X 90
        // moves to 70. A button as wide as the surface or wider gets X 0.
        XMm = NormalizeCoordinate(XMm, Math.Max(0, surfaceWidthMm - WidthMm));
        YMm = NormalizeCoordinate(YMm, Math.Max(0, surfaceHeightMm - HeightMm));
        // Set to true whatever value was read from the file.
        FreePositioned = true;
        // Zero or less, NaN and infinity mean unset and become 0; other values are clamped, so a
        // font size of 0.5 becomes 1.
        FontSizeMm = NormalizeOptional(FontSizeMm, 1, 10);
        IconSizeMm = NormalizeOptional(IconSizeMm, 1.5, 18);
        // Blank colors stay empty; other colors go through the layout's NormalizeColor with an
        // empty fallback.
        TextColor = string.IsNullOrWhiteSpace(TextColor) ? string.Empty : LiveCanvasRemoteControllerLayout.NormalizeColor(TextColor, string.Empty);
        ActiveColor = string.IsNullOrWhiteSpace(ActiveColor) ? string.Empty : LiveCanvasRemoteControllerLayout.NormalizeColor(ActiveColor, string.Empty);
        ButtonColor = string.IsNullOrWhiteSpace(ButtonColor) ? string.Empty : LiveCanvasRemoteControllerLayout.NormalizeColor(ButtonColor, string.Empty);
        // Non-finite opacity resets to fully opaque; other values are clamped to 0.15–1.
        Opacity = double.IsNaN(Opacity) || double.IsInfinity(Opacity) ? 1 : Math.Clamp(Opacity, 0.15, 1);
    }

    private static double NormalizeOptional(double value, double minimum, double maximum)
        => double.IsNaN(value) || double.IsInfinity(value) || value <= 0
            ? 0
            : Math.Clamp(value, minimum, maximum);

    /// <summary>
    /// Unlike NormalizeOptional, an unset value falls back to the clamped default instead of 0.
    /// </summary>
    private static double NormalizeDimension(double value, double minimum, double maximum, double fallback)
        => double.IsNaN(value) || double.IsInfinity(value) || value <= 0
            ? Math.Clamp(fallback, minimum, maximum)
            : Math.Clamp(value, minimum, maximum);

    private static double NormalizeCoordinate(double value, double maximum)
        => double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Clamp(value, 0, maximum);
}

/// <summary>
/// The stored background image, with the MIME type matching its file extension.
/// </summary>
internal sealed class LiveCanvasRemoteBackgroundAsset
{
    public required byte[] Bytes { get; init; }

    public required string ContentType { get; init; }

    public required string Path { get; init; }
}

internal static class LiveCanvasRemoteControllerStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// The order sets which file LoadBackground returns first; .jpg and .jpeg share one MIME type.
    /// </summary>
    private static readonly (string Extension, string ContentType)[] BackgroundFormats =
    [
        (".png", "image/png"),
        (".jpg", "image/jpeg"),
        (".jpeg", "image/jpeg"),
        (".webp", "image/webp")
    ];

    private static string FolderPath
    {
        // Creates the folder on every access, so callers can write into it without checking first.
        // It uses the temp folder when no local application data path is available.
        get
        {
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folder = Path.Combine(string.IsNullOrWhiteSpace(roaming) ? Path.GetTempPath() : roaming,
                "Vectorforge",
                "RemoteController");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    private static string LayoutPath => Path.Combine(FolderPath, "controller.json");

    public static LiveCanvasRemoteControllerLayout Load()
    {
        try
        {
            // A file that deserializes to null also gets the default layout.
            var layout = File.Exists(LayoutPath)
                ? JsonSerializer.Deserialize<LiveCanvasRemoteControllerLayout>(File.ReadAllText(LayoutPath), JsonOptions)
                    ?? LiveCanvasRemoteControllerLayout.CreateDefault()
                : LiveCanvasRemoteControllerLayout.CreateDefault();
            // Checking for the flag reads the whole background file into memory.
            layout.HasBackgroundImage = LoadBackground() is not null;
            layout.Normalize();
            return layout;
        }
        catch
        {
            return LiveCanvasRemoteControllerLayout.CreateDefault();
        }
    }

    public static void Save(LiveCanvasRemoteControllerLayout layout)
    {
        // Normalize changes the caller's object before it is serialized. The layout is written to
        // a .tmp file and then moved over controller.json, so a failed write leaves the previous
        // file whole. Exceptions reach the caller.
        layout.Normalize();
        var temporaryPath = LayoutPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(layout, JsonOptions));
        File.Move(temporaryPath, LayoutPath, overwrite: true);
    }

    /// <summary>
    /// Returns the first existing file in BackgroundFormats order. If reading that file fails it
    /// returns null and skips the later formats.
    /// </summary>
    public static LiveCanvasRemoteBackgroundAsset? LoadBackground()
    {
        foreach (var (extension, contentType) in BackgroundFormats)
        {
            var path = Path.Combine(FolderPath, "background" + extension);
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                return new LiveCanvasRemoteBackgroundAsset
                {
                    Bytes = File.ReadAllBytes(path),
                    ContentType = contentType,
                    Path = path
                };
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    public static LiveCanvasRemoteBackgroundAsset SaveBackground(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Immagine di sfondo non trovata.", sourcePath);
        }

        // Lowercasing the extension accepts ".PNG" or ".JPG"; an unknown extension yields the
        // default tuple, whose null Extension trips the check.
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        var format = BackgroundFormats.FirstOrDefault(item => item.Extension == extension);
        if (string.IsNullOrWhiteSpace(format.Extension))
        {
            throw new InvalidOperationException("Formato non supportato. Usa PNG, JPG, JPEG o WEBP.");
        }

        var bytes = File.ReadAllBytes(sourcePath);
        // The limit is 12 × 1024 × 1024 = 12,582,912 bytes.
        if (bytes.Length > 12 * 1024 * 1024)
        {
            throw new InvalidOperationException("L'immagine supera 12 MB.");
        }

        // Removing every old background first means only the new format remains. Because this
        // happens before the write, a failed write leaves no background at all.
        ClearBackground();
        var target = Path.Combine(FolderPath, "background" + format.Extension);
        var temporaryPath = target + ".tmp";
        File.WriteAllBytes(temporaryPath, bytes);
        File.Move(temporaryPath, target, overwrite: true);
        return new LiveCanvasRemoteBackgroundAsset
        {
            Bytes = bytes,
            ContentType = format.ContentType,
            Path = target
        };
    }

    /// <summary>
    /// Deletes the background file of each supported format; leftover .tmp files are not touched.
    /// </summary>
    public static void ClearBackground()
    {
        foreach (var (extension, _) in BackgroundFormats)
        {
            var path = Path.Combine(FolderPath, "background" + extension);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
