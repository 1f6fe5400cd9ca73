/*
 * Nested records for camera setup choices; ToString turns resolutions into "width × height" text
 * and rotations into their label.
 */
using System.Windows;

namespace Mitania;

public partial class CameraSetupWindow : Window
{
    private sealed partial record ResolutionChoice(int Width, int Height)
    {
        public override string ToString()
        {
            return $"{Width} × {Height}";
        }
    }

    private sealed record RotationChoice(int Degrees, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// Width and height are nullable, so a preset can carry no page size.
    /// </summary>
    private sealed record ChessboardPagePreset(string Label, double? WidthMm, double? HeightMm);
}
