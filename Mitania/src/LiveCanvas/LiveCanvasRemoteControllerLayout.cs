using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Mitania.LiveCanvas;

/// <summary>
/// The phone's controller: "default" shows the stock command grid, "custom" shows Buttons on a
/// surface of SurfaceWidthMm × SurfaceHeightMm. Ranges and defaults are the ones the web app
/// applies when it draws the layout.
/// </summary>
internal sealed class LiveCanvasRemoteControllerLayout
{
    private const double DefaultGapMm = 2.2;
    private const double DefaultPaddingMm = 2.5;

    [JsonPropertyName("mode")] public string Mode { get; set; } = "default";
    [JsonPropertyName("name")] public string Name { get; set; } = "Controller personalizzato";
    [JsonPropertyName("revision")] public long Revision { get; set; } = 1;
    [JsonPropertyName("hasBackgroundImage")] public bool HasBackgroundImage { get; set; }
    [JsonPropertyName("columns")] public int Columns { get; set; } = 4;
    [JsonPropertyName("surfaceWidthMm")] public double SurfaceWidthMm { get; set; } = 98;
    [JsonPropertyName("surfaceHeightMm")] public double SurfaceHeightMm { get; set; } = 150;
    [JsonPropertyName("keyWidthMm")] public double KeyWidthMm { get; set; } = 21;
    [JsonPropertyName("keyHeightMm")] public double KeyHeightMm { get; set; } = 21;
    [JsonPropertyName("gapMm")] public double GapMm { get; set; } = DefaultGapMm;
    [JsonPropertyName("paddingMm")] public double PaddingMm { get; set; } = DefaultPaddingMm;
    [JsonPropertyName("buttons")] public List<LiveCanvasRemoteButtonLayout> Buttons { get; set; } = new();

    public static LiveCanvasRemoteControllerLayout CreateDefault()
    {
        var layout = new LiveCanvasRemoteControllerLayout();
        layout.Normalize();
        return layout;
    }

    public LiveCanvasRemoteControllerLayout Clone()
        => new()
        {
            Mode = Mode,
            Name = Name,
            Revision = Revision,
            HasBackgroundImage = HasBackgroundImage,
            Columns = Columns,
            SurfaceWidthMm = SurfaceWidthMm,
            SurfaceHeightMm = SurfaceHeightMm,
            KeyWidthMm = KeyWidthMm,
            KeyHeightMm = KeyHeightMm,
            GapMm = GapMm,
            PaddingMm = PaddingMm,
            Buttons = (Buttons ?? new List<LiveCanvasRemoteButtonLayout>()).Select(button => button.Clone()).ToList()
        };

    /// <summary>
    /// Brings every field into range in place. Buttons still on the grid get their millimetre
    /// position from row and column before the button itself is normalized.
    /// </summary>
    public void Normalize()
    {
        Mode = string.Equals(Mode?.Trim(), "custom", StringComparison.OrdinalIgnoreCase) ? "custom" : "default";
        var trimmedName = (Name ?? string.Empty).Trim();
        Name = trimmedName.Length == 0 ? "Controller personalizzato" : trimmedName[..Math.Min(80, trimmedName.Length)];
        Revision = Math.Max(1, Revision);
        Columns = Math.Clamp(Columns <= 0 ? 4 : Columns, 1, 12);
        SurfaceWidthMm = NormalizeRange(SurfaceWidthMm, 98, 60, 400);
        SurfaceHeightMm = NormalizeRange(SurfaceHeightMm, 150, 80, 1600);
        KeyWidthMm = NormalizeRange(KeyWidthMm, 21, 12, 45);
        KeyHeightMm = NormalizeRange(KeyHeightMm, 21, 12, 45);
        GapMm = NormalizeRange(GapMm, DefaultGapMm, 0, 12);
        PaddingMm = NormalizeRange(PaddingMm, DefaultPaddingMm, 0, 15);
        Buttons = (Buttons ?? new List<LiveCanvasRemoteButtonLayout>()).Where(button => button is not null).Take(240).ToList();
        foreach (var button in Buttons)
        {
            if (!button.FreePositioned)
            {
                button.XMm = PaddingMm + (Math.Max(1, button.Column) - 1) * (KeyWidthMm + GapMm);
                button.YMm = PaddingMm + (Math.Max(1, button.Row) - 1) * (KeyHeightMm + GapMm);
            }

            button.Normalize(Columns, SurfaceWidthMm, SurfaceHeightMm, KeyWidthMm, KeyHeightMm);
        }
    }

    /// <summary>
    /// Replaces the buttons with one key per command, row by row, as many as fit on the surface.
    /// </summary>
    public void PopulateStarterButtons(IReadOnlyList<LiveCanvasRemoteCommandState> commands)
    {
        Normalize();
        var rows = Math.Max(1, (int)Math.Floor((SurfaceHeightMm - 2 * PaddingMm + GapMm) / (KeyHeightMm + GapMm)));
        Buttons = (commands ?? Array.Empty<LiveCanvasRemoteCommandState>())
            .Where(command => command is not null && !string.IsNullOrWhiteSpace(command.Id))
            .Take(rows * Columns)
            .Select((command, index) => LiveCanvasRemoteButtonLayout.FromCommand(command, index / Columns + 1, index % Columns + 1))
            .ToList();
        Normalize();
    }

    /// <summary>
    /// Accepts "#RRGGBB" or "#RRGGBBAA" (surrounding spaces ignored); anything else gives the
    /// fallback.
    /// </summary>
    public static string NormalizeColor(string value, string fallback)
    {
        var text = (value ?? string.Empty).Trim();
        return Regex.IsMatch(text, "^#[0-9a-fA-F]{6}(?:[0-9a-fA-F]{2})?$", RegexOptions.CultureInvariant)
            ? text.ToUpperInvariant()
            : fallback;
    }

    private static double NormalizeRange(double value, double fallback, double minimum, double maximum)
        => double.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : fallback;
}
