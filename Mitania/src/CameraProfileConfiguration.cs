/*
 * Holds a persisted camera profile: the capture source and format, display and overlay settings, a
 * vision background image, and two calibration stages. The first stage is the lens matrix and
 * distortion coefficients; the second is a nine-value homography to workspace millimetres, with an
 * optional fine correction grid and a fine offset. The Has* properties judge validity purely from
 * field values and list lengths, and they are kept out of JSON. Normalize repairs a loaded or
 * edited instance in place: it clamps values, drops malformed lists and wipes any calibration data
 * that no longer fits together. Clone copies the properties into new lists and normalizes the
 * copy. The Clear* methods reset nested subsets; ClearAlignment also drops the background, which
 * depends on the alignment.
 */
using System.Text.Json.Serialization;


namespace Mitania;

/// <summary>
/// Configurazione camera associata al progetto corrente.
/// </summary>
internal sealed class CameraProfileConfiguration
{
    /// <summary>
    /// A lens calibration stored with a lower LensProjectionVersion is treated as outdated:
    /// Normalize discards the alignment and then stamps this value.
    /// </summary>
    public const int CurrentLensProjectionVersion = 2;

    public string SourceKind { get; set; } = "device";
    public int DeviceIndex { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    /// <summary>Backend preferito per la camera: auto, msmf o dshow. Utile per alcuni telefoni e dispositivi infrarossi.</summary>
    public string PreferredBackend { get; set; } = "auto";
    /// <summary>URL dello stream di rete MJPEG/HTTP.</summary>
    public string NetworkStreamUrl { get; set; } = string.Empty;
    public int CaptureWidth { get; set; } = 1920;
    public int CaptureHeight { get; set; } = 1080;
    public int CaptureFps { get; set; } = 15;
    public int RotationDegrees { get; set; }
    public bool FlipHorizontal { get; set; }
    public bool FlipVertical { get; set; }
    public bool LockFocusAndExposure { get; set; } = true;
    public bool AutoBrightnessCorrection { get; set; } = true;
    public bool LiveOverlay { get; set; } = true;
    public double OverlayOpacity { get; set; } = 0.82;
    /// <summary>
    /// Migration marker: Normalize runs the opacity migration only while this is below its internal
    /// version constant, then raises it so the migration happens once.
    /// </summary>
    public int DisplaySettingsVersion { get; set; }
    /// <summary>Qualita visuale della fusione in tempo reale: fast, balanced oppure sharp.</summary>
    public string OverlayQualityMode { get; set; } = "balanced";
    /// <summary>Offset fine dell'immagine importata nella macchina, applicato in live e al PNG del taglio.</summary>
    public double WorkspaceOffsetXmm { get; set; }
    public double WorkspaceOffsetYmm { get; set; }
    /// <summary>Sfondo raster persistente della modalità visione: allineato agli oggetti CAD, ma non GCode.</summary>
    public string VisionBackgroundImagePath { get; set; } = string.Empty;
    public int VisionBackgroundImageWidth { get; set; }
    public int VisionBackgroundImageHeight { get; set; }
    public double VisionBackgroundWorkAreaWidthMm { get; set; }
    public double VisionBackgroundWorkAreaHeightMm { get; set; }
    public DateTime? VisionBackgroundCapturedUtc { get; set; }

    public int CalibrationImageWidth { get; set; }
    public int CalibrationImageHeight { get; set; }
    public double CalibratedWorkAreaWidthMm { get; set; }
    public double CalibratedWorkAreaHeightMm { get; set; }
    public List<double> CameraMatrix { get; set; } = [];
    public List<double> DistortionCoefficients { get; set; } = [];
    /// <summary>
    /// Exactly nine finite values are required. Any other count, or any NaN or infinity, makes
    /// Normalize empty the list, which makes HasAlignmentCalibration false.
    /// </summary>
    public List<double> HomographyToWorkspaceMm { get; set; } = [];
    /// <summary>Numero colonne reticolo di verifica fine.</summary>
    public int AlignmentCorrectionColumns { get; set; }
    /// <summary>Numero righe reticolo di verifica fine.</summary>
    public int AlignmentCorrectionRows { get; set; }
    /// <summary>Coordinate note del reticolo: x,y ripetuti per ogni nodo.</summary>
    public List<double> AlignmentCorrectionTargetPointsMm { get; set; } = [];
    public double AlignmentMaxErrorMm { get; set; }

    public double LensRmsErrorPixels { get; set; }
    public bool LensCorrectionSkipped { get; set; }
    public int LensProjectionVersion { get; set; }
    /// <summary>Vettori dx/dy di errore nei nodi del reticolo di verifica fine.</summary>
    public List<double> AlignmentCorrectionErrorsMm { get; set; } = [];
    public double AlignmentRmsErrorMm { get; set; }
    public int AlignmentInlierCount { get; set; }
    public DateTime? LensCalibratedUtc { get; set; }
    public DateTime? AlignmentCalibratedUtc { get; set; }

    /// <summary>
    /// Computed from field values only: needs a positive calibration image size, nine matrix values
    /// and at least four distortion coefficients.
    /// </summary>
    [JsonIgnore]
    public bool HasLensCalibration =>
        CalibrationImageWidth > 0 &&
        CalibrationImageHeight > 0 &&
        CameraMatrix.Count == 9 &&
        DistortionCoefficients.Count >= 4;

    [JsonIgnore]
    public bool HasAlignmentCalibration =>
        HomographyToWorkspaceMm.Count == 9 &&
        CalibratedWorkAreaWidthMm > 0 &&
        CalibratedWorkAreaHeightMm > 0;

    /// <summary>
    /// Needs an x,y pair per grid node in both lists and at least a 2×2 grid; for example, 3
    /// columns by 2 rows needs 12 values in each list.
    /// </summary>
    [JsonIgnore]
    public bool HasAlignmentFineCorrection =>
        HasAlignmentCalibration &&
        AlignmentCorrectionColumns >= 2 &&
        AlignmentCorrectionRows >= 2 &&
        AlignmentCorrectionTargetPointsMm.Count == AlignmentCorrectionColumns * AlignmentCorrectionRows * 2 &&
        AlignmentCorrectionErrorsMm.Count == AlignmentCorrectionTargetPointsMm.Count;

    /// <summary>
    /// True only when an alignment exists and either offset exceeds 0.0005 mm in magnitude, so tiny
    /// rounding residue counts as no offset.
    /// </summary>
    [JsonIgnore]
    public bool HasWorkspaceFineOffset =>
        HasAlignmentCalibration &&
        (Math.Abs(WorkspaceOffsetXmm) > 0.0005 || Math.Abs(WorkspaceOffsetYmm) > 0.0005);

    [JsonIgnore]
    public bool IsFullyCalibrated => HasLensCalibration && HasAlignmentCalibration;

    /// <summary>
    /// Requires a non-blank path plus positive pixel and millimetre sizes; when this is false,
    /// Normalize clears every background field.
    /// </summary>
    [JsonIgnore]
    public bool HasVisionBackground =>
        !string.IsNullOrWhiteSpace(VisionBackgroundImagePath) &&
        VisionBackgroundImageWidth > 0 &&
        VisionBackgroundImageHeight > 0 &&
        VisionBackgroundWorkAreaWidthMm > 0 &&
        VisionBackgroundWorkAreaHeightMm > 0;

    /// <summary>
    /// The order of steps matters. Lists are validated first, then the fine correction grid, then
    /// lens data, then alignment, because each later check reads Has* properties that depend on the
    /// earlier results.
    /// </summary>
    public void Normalize()
    {
        // Only "network", in any letter case, keeps network mode; anything else, including null,
        // becomes "device".
        SourceKind = string.Equals(SourceKind, "network", StringComparison.OrdinalIgnoreCase)
            ? "network"
            : "device";
        DeviceIndex = Math.Clamp(DeviceIndex, 0, 32);
        DeviceName = DeviceName?.Trim() ?? string.Empty;
        // This match is case-sensitive, so for example "DShow" or null falls back to "auto".
        PreferredBackend = PreferredBackend switch
        {
            "dshow" => "dshow",
            "msmf" => "msmf",
            _ => "auto"
        };
        NetworkStreamUrl = NetworkStreamUrl?.Trim() ?? string.Empty;
        // Zero or negative sizes take the defaults before clamping; for example, width 0 becomes
        // 1920, width 100 becomes 320 and width 10000 becomes 7680.
        CaptureWidth = Math.Clamp(CaptureWidth <= 0 ? 1920 : CaptureWidth, 320, 7680);
        CaptureHeight = Math.Clamp(CaptureHeight <= 0 ? 1080 : CaptureHeight, 240, 4320);
        CaptureFps = Math.Clamp(CaptureFps <= 0 ? 15 : CaptureFps, 1, 60);
        RotationDegrees = NormalizeRotation(RotationDegrees);
        // A non-finite opacity returns to the 0.82 default; any other value is clamped to 0.1–1.0.
        OverlayOpacity = double.IsFinite(OverlayOpacity) ? Math.Clamp(OverlayOpacity, 0.1, 1.0) : 0.82;
        // Offsets are kept within ±100 mm, and NaN or infinity becomes 0.
        WorkspaceOffsetXmm = NormalizeSigned(WorkspaceOffsetXmm, 0.0, 100.0);
        WorkspaceOffsetYmm = NormalizeSigned(WorkspaceOffsetYmm, 0.0, 100.0);
        OverlayQualityMode = NormalizeOverlayQualityMode(OverlayQualityMode);
        VisionBackgroundImagePath = VisionBackgroundImagePath?.Trim() ?? string.Empty;
        VisionBackgroundImageWidth = Math.Clamp(VisionBackgroundImageWidth, 0, 12000);
        VisionBackgroundImageHeight = Math.Clamp(VisionBackgroundImageHeight, 0, 12000);
        VisionBackgroundWorkAreaWidthMm = NormalizePositive(VisionBackgroundWorkAreaWidthMm, 0, 10000);
        VisionBackgroundWorkAreaHeightMm = NormalizePositive(VisionBackgroundWorkAreaHeightMm, 0, 10000);
        // Partial background data, such as a path with width 0, is wiped as a whole so the
        // background fields never disagree.
        if (!HasVisionBackground)
            ClearVisionBackground();

        const int displaySettingsVersion = 1;
        if (DisplaySettingsVersion < displaySettingsVersion)
        {
            // One-time migration: a stored opacity of 0.58 (within 0.0005) becomes 0.82. Because
            // the version is raised afterwards, a later user choice of 0.58 is kept.
            if (Math.Abs(OverlayOpacity - 0.58) < 0.0005)
                OverlayOpacity = 0.82;
            DisplaySettingsVersion = displaySettingsVersion;
        }
        CalibrationImageWidth = Math.Clamp(CalibrationImageWidth, 0, 7680);
        CalibrationImageHeight = Math.Clamp(CalibrationImageHeight, 0, 7680);
        CalibratedWorkAreaWidthMm = NormalizePositive(CalibratedWorkAreaWidthMm, 0, 10000);
        CalibratedWorkAreaHeightMm = NormalizePositive(CalibratedWorkAreaHeightMm, 0, 10000);
        // An invalid list is replaced by a new empty list rather than trimmed, so a matrix with 8
        // values or a single NaN is dropped entirely.
        CameraMatrix = NormalizeFiniteList(CameraMatrix, expectedCount: 9);
        DistortionCoefficients = NormalizeFiniteList(DistortionCoefficients, minimumCount: 4, maximumCount: 14);
        HomographyToWorkspaceMm = NormalizeFiniteList(HomographyToWorkspaceMm, expectedCount: 9);
        AlignmentCorrectionColumns = Math.Clamp(AlignmentCorrectionColumns, 0, 16);
        AlignmentCorrectionRows = Math.Clamp(AlignmentCorrectionRows, 0, 16);
        AlignmentCorrectionTargetPointsMm = NormalizeFiniteList(AlignmentCorrectionTargetPointsMm, minimumCount: 0, maximumCount: 512);
        AlignmentCorrectionErrorsMm = NormalizeFiniteList(AlignmentCorrectionErrorsMm, minimumCount: 0, maximumCount: 512);
        AlignmentMaxErrorMm = NormalizePositive(AlignmentMaxErrorMm, 0, 10000);
        // Two doubles per grid node; for example, a 4×4 grid needs 32. Rows and columns are capped
        // at 16, so the largest grid needs 512 values, the same as the list cap.
        int correctionNodeCount = AlignmentCorrectionColumns * AlignmentCorrectionRows * 2;
        if (AlignmentCorrectionColumns < 2 ||
            AlignmentCorrectionRows < 2 ||
            AlignmentCorrectionTargetPointsMm.Count != correctionNodeCount ||
            AlignmentCorrectionErrorsMm.Count != correctionNodeCount)
        {
            ClearAlignmentFineCorrection();
        }
        LensRmsErrorPixels = NormalizePositive(LensRmsErrorPixels, 0, 1000);
        LensProjectionVersion = Math.Clamp(LensProjectionVersion, 0, CurrentLensProjectionVersion);
        AlignmentRmsErrorMm = NormalizePositive(AlignmentRmsErrorMm, 0, 10000);
        AlignmentInlierCount = Math.Clamp(AlignmentInlierCount, 0, 1000);

        // Lens data that fails HasLensCalibration is reset together with its RMS, skip flag,
        // version and timestamp, so that metadata never outlives the matrices.
        if (!HasLensCalibration)
        {
            CameraMatrix.Clear();
            DistortionCoefficients.Clear();
            LensRmsErrorPixels = 0;
            LensCorrectionSkipped = false;
            LensProjectionVersion = 0;
            LensCalibratedUtc = null;
        }
        else if (LensProjectionVersion < CurrentLensProjectionVersion)
        {
            // Calibrazione lente di una versione precedente: l'allineamento
            // non è più valido e va rifatto.
            ClearAlignment();
            // Stamped after the clear so that the next Normalize does not discard the alignment
            // recalibrated under the new version.
            LensProjectionVersion = CurrentLensProjectionVersion;
        }

        // Runs after the lens branch, so an alignment just cleared there also loses its fine
        // correction, offset and statistics here.
        if (!HasAlignmentCalibration)
        {
            HomographyToWorkspaceMm.Clear();
            ClearAlignmentFineCorrection();
            ClearWorkspaceFineOffset();
            AlignmentMaxErrorMm = 0;
            AlignmentRmsErrorMm = 0;
            AlignmentInlierCount = 0;
            AlignmentCalibratedUtc = null;
        }
    }

    /// <summary>
    /// The list properties are rebuilt with spreads, so edits to the clone's lists do not reach
    /// this instance. Because the copy is normalized, it can differ from a source that was never
    /// normalized.
    /// </summary>
    public CameraProfileConfiguration Clone()
    {
        var clone = new CameraProfileConfiguration
        {
            SourceKind = SourceKind,
            DeviceIndex = DeviceIndex,
            DeviceName = DeviceName,
            PreferredBackend = PreferredBackend,
            NetworkStreamUrl = NetworkStreamUrl,
            CaptureWidth = CaptureWidth,
            CaptureHeight = CaptureHeight,
            CaptureFps = CaptureFps,
            RotationDegrees = RotationDegrees,
            FlipHorizontal = FlipHorizontal,
            FlipVertical = FlipVertical,
            LockFocusAndExposure = LockFocusAndExposure,
            AutoBrightnessCorrection = AutoBrightnessCorrection,
            LiveOverlay = LiveOverlay,
            OverlayOpacity = OverlayOpacity,
            DisplaySettingsVersion = DisplaySettingsVersion,
            WorkspaceOffsetXmm = WorkspaceOffsetXmm,
            WorkspaceOffsetYmm = WorkspaceOffsetYmm,
            OverlayQualityMode = OverlayQualityMode,
            VisionBackgroundImagePath = VisionBackgroundImagePath,
            VisionBackgroundImageWidth = VisionBackgroundImageWidth,
            VisionBackgroundImageHeight = VisionBackgroundImageHeight,
            VisionBackgroundWorkAreaWidthMm = VisionBackgroundWorkAreaWidthMm,
            VisionBackgroundWorkAreaHeightMm = VisionBackgroundWorkAreaHeightMm,
            VisionBackgroundCapturedUtc = VisionBackgroundCapturedUtc,
            CalibrationImageWidth = CalibrationImageWidth,
            CalibrationImageHeight = CalibrationImageHeight,
            CalibratedWorkAreaWidthMm = CalibratedWorkAreaWidthMm,
            CalibratedWorkAreaHeightMm = CalibratedWorkAreaHeightMm,
            CameraMatrix = [.. CameraMatrix],
            DistortionCoefficients = [.. DistortionCoefficients],
            HomographyToWorkspaceMm = [.. HomographyToWorkspaceMm],
            AlignmentCorrectionColumns = AlignmentCorrectionColumns,
            AlignmentCorrectionRows = AlignmentCorrectionRows,
            AlignmentCorrectionTargetPointsMm = [.. AlignmentCorrectionTargetPointsMm],
            AlignmentCorrectionErrorsMm = [.. AlignmentCorrectionErrorsMm],
            AlignmentMaxErrorMm = AlignmentMaxErrorMm,
            LensRmsErrorPixels = LensRmsErrorPixels,
            LensCorrectionSkipped = LensCorrectionSkipped,
            LensProjectionVersion = LensProjectionVersion,
            AlignmentRmsErrorMm = AlignmentRmsErrorMm,
            AlignmentInlierCount = AlignmentInlierCount,
            LensCalibratedUtc = LensCalibratedUtc,
            AlignmentCalibratedUtc = AlignmentCalibratedUtc
        };
        clone.Normalize();
        return clone;
    }

    /// <summary>
    /// Wipes the background, lens and alignment data but leaves the capture source, format and
    /// display settings untouched.
    /// </summary>
    public void ClearCalibration()
    {
        ClearVisionBackground();
        CalibrationImageWidth = 0;
        CalibrationImageHeight = 0;
        CalibratedWorkAreaWidthMm = 0;
        CalibratedWorkAreaHeightMm = 0;
        CameraMatrix.Clear();
        DistortionCoefficients.Clear();
        HomographyToWorkspaceMm.Clear();
        ClearAlignmentFineCorrection();
        ClearWorkspaceFineOffset();
        AlignmentMaxErrorMm = 0;
        LensRmsErrorPixels = 0;
        LensCorrectionSkipped = false;
        LensProjectionVersion = 0;
        AlignmentRmsErrorMm = 0;
        AlignmentInlierCount = 0;
        LensCalibratedUtc = null;
        AlignmentCalibratedUtc = null;
    }

    /// <summary>
    /// Keeps the lens calibration; only the homography, its fine correction and offset, the
    /// statistics, the work area size and the timestamp are reset.
    /// </summary>
    public void ClearAlignment()
    {
        // Lo sfondo è incorniciato dall'allineamento corrente:
        // non può sopravvivere a un nuovo allineamento.
        ClearVisionBackground();
        CalibratedWorkAreaWidthMm = 0;
        CalibratedWorkAreaHeightMm = 0;
        HomographyToWorkspaceMm.Clear();
        ClearAlignmentFineCorrection();
        ClearWorkspaceFineOffset();
        AlignmentMaxErrorMm = 0;
        AlignmentRmsErrorMm = 0;
        AlignmentInlierCount = 0;
        AlignmentCalibratedUtc = null;
    }

    public void ClearAlignmentFineCorrection()
    {
        AlignmentCorrectionColumns = 0;
        AlignmentCorrectionRows = 0;
        AlignmentCorrectionTargetPointsMm.Clear();
        AlignmentCorrectionErrorsMm.Clear();
    }

    public void ClearWorkspaceFineOffset()
    {
        WorkspaceOffsetXmm = 0;
        WorkspaceOffsetYmm = 0;
    }

    public void ClearVisionBackground()
    {
        VisionBackgroundImagePath = string.Empty;
        VisionBackgroundImageWidth = 0;
        VisionBackgroundImageHeight = 0;
        VisionBackgroundWorkAreaWidthMm = 0;
        VisionBackgroundWorkAreaHeightMm = 0;
        VisionBackgroundCapturedUtc = null;
    }

    private static int NormalizeRotation(int value)
    {
        // The double modulo maps negative angles into 0–359 before snapping to the nearest quarter
        // turn; for example, -100 becomes 260 and then 270, and 400 becomes 40 and then 0.
        int normalized = ((value % 360) + 360) % 360;
        return normalized switch
        {
            >= 45 and < 135 => 90,
            >= 135 and < 225 => 180,
            >= 225 and < 315 => 270,
            _ => 0
        };
    }

    /// <summary>
    /// Non-finite, zero or negative values give the fallback; for example, (-5, 0, 10000) gives 0
    /// and 20000 gives 10000.
    /// </summary>
    private static double NormalizePositive(double value, double fallback, double maximum) =>
        !double.IsFinite(value) || value <= 0 ? fallback : Math.Clamp(value, 0, maximum);

    private static double NormalizeSigned(double value, double fallback, double maximumAbs) =>
        double.IsFinite(value) ? Math.Clamp(value, -maximumAbs, maximumAbs) : fallback;

    /// <summary>
    /// Trimmed and matched without regard to case; unknown, empty or null values become "balanced".
    /// </summary>
    private static string NormalizeOverlayQualityMode(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "fast" => "fast",
        "sharp" => "sharp",
        _ => "balanced"
    };

    /// <summary>
    /// Returns a fresh copy or an empty list. expectedCount demands an exact count, while a range
    /// check applies only when minimumCount is given, and maximumCount is read only in that check.
    /// </summary>
    private static List<double> NormalizeFiniteList(
        List<double>? values,
        int expectedCount = -1,
        int minimumCount = -1,
        int maximumCount = int.MaxValue)
    {
        if (values is null || values.Any(value => !double.IsFinite(value)))
            return [];
        if (expectedCount >= 0 && values.Count != expectedCount)
            return [];
        if (minimumCount >= 0 && (values.Count < minimumCount || values.Count > maximumCount))
            return [];
        return [.. values];
    }
}
