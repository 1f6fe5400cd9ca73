/*
 * Holds camera calibration outputs: lens intrinsics with their RMS error, ChArUco corner samples,
 * a homography alignment fit with per-point residuals, automatic grid detection output, and image
 * brightness and sharpness checks. Only the detection result and the image quality class contain
 * logic. The other classes are init-only data holders.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mitania;

internal sealed class LensCalibrationResult
{
    public double[,] CameraMatrix { get; init; } = new double[3, 3];

    public double[] DistortionCoefficients { get; init; } = Array.Empty<double>();

    public double RmsErrorPixels { get; init; }

    public int ImageWidth { get; init; }

    public int ImageHeight { get; init; }
}

internal sealed class CharucoLensSample
{
    public Point2f[] Corners { get; init; } = Array.Empty<Point2f>();

    public int[] Ids { get; init; } = Array.Empty<int>();
}

internal sealed class AlignmentCalibrationResult
{
    public double[] HomographyToWorkspaceMm { get; init; } = Array.Empty<double>();

    public IReadOnlyList<Point2d> ProjectedWorkspacePointsMm { get; init; } = Array.Empty<Point2d>();

    public IReadOnlyList<Point2d> ResidualErrorsMm { get; init; } = Array.Empty<Point2d>();

    public double RmsErrorMm { get; init; }

    public double MaxErrorMm { get; init; }

    public int InlierCount { get; init; }
}

internal sealed class AutomaticAlignmentDetectionResult
{
    public IReadOnlyList<Point2d> ImagePoints { get; init; } = Array.Empty<Point2d>();
    public IReadOnlyList<Point2d> WorkspacePointsMm { get; init; } = Array.Empty<Point2d>();
    public IReadOnlyList<int> GridIndices { get; init; } = Array.Empty<int>();
    public string DiagnosticMessage { get; init; } = string.Empty;
    public int CandidateCount { get; init; }
    public int ExpectedCount { get; init; }

    /// <summary>
    /// Requires exactly one detected image point per grid cell; unlike the coverage check, it does
    /// not compare the other lists.
    /// </summary>
    public bool IsComplete(int columns, int rows) =>
        ImagePoints.Count == columns * rows;

    public bool HasSufficientAutomaticCoverage(int columns, int rows)
    {
        var expectedCount = columns * rows;
        // At least 60% of the grid, rounded up, and never fewer than 6: a 5×4 grid needs 12
        // points, while any grid of 10 or fewer cells needs 6.
        var minimumCoverage = Math.Max(6, (int)Math.Ceiling(expectedCount * 0.6));
        // The three lists are treated as parallel, so their counts must match.
        return ImagePoints.Count >= minimumCoverage &&
               WorkspacePointsMm.Count == ImagePoints.Count &&
               GridIndices.Count == ImagePoints.Count;
    }
}

internal sealed class CameraImageQuality
{
    public double MeanBrightness { get; init; }

    public double SharpnessVariance { get; init; }

    public bool IsBrightnessAcceptable =>
        MeanBrightness is >= 42 and <= 220;

    public bool IsSharpnessAcceptable =>
        SharpnessVariance >= 65;

    public string BuildSummary()
    {
        // Values below 42 read as too dark and values above 220 as overexposed; the labels and
        // summary text are in Italian.
        var brightnessLabel = IsBrightnessAcceptable
            ? "luce corretta"
            : MeanBrightness < 42 ? "immagine troppo scura" : "immagine sovraesposta";
        var focusLabel = IsSharpnessAcceptable ? "fuoco buono" : "immagine poco nitida";

        return $"Luminosità {MeanBrightness:0} ({brightnessLabel}) · Nitidezza {SharpnessVariance:0} ({focusLabel})";
    }
}
