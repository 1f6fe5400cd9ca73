/*
 * Turns raw camera frames into a corrected, top-down image of the workspace, and computes the
 * calibrations that this needs. A display frame goes through ApplyOrientation, then Undistort
 * (lens model), then brightness correction, then a perspective warp to millimetres. After that
 * come an optional bilinear fine-correction remap and an optional offset. Lens calibration takes
 * ArUco-centre or chessboard samples, filters them with IsLensSampleDistinct and passes them to
 * CalibrateCamera. Alignment calibration detects square and cross references on two views and fits
 * them to a regular grid. It then fits a RANSAC homography from image pixels to millimetres. The
 * only shared state is the fine-correction remap cache, which is guarded by a lock.
 */
using System.Linq;
using OpenCvSharp;
using OpenCvSharp.Aruco;

namespace Mitania;

/// <summary>
/// Raccoglie gli algoritmi di computer vision usati dalla calibrazione della lente, dalla
/// verifica del punto di incisione e dalla correzione fine del pad.
/// </summary>
internal static class CameraCalibrationEngine
{
    /// <summary>
    /// Chessboard detection accepts only all 9 × 6 = 54 inner corners. The printable board draws
    /// one more square on each axis, 10 × 7.
    /// </summary>
    public static readonly Size ChessboardInnerCorners = new(9, 6);
    /// <summary>
    /// The lens ArUco board is 5 columns by 4 rows. Marker ids 0–19 are laid out row-major, so
    /// LensArucoMarkerCount equals columns × rows.
    /// </summary>
    public const int LensArucoColumns = 5;
    public const int LensArucoRows = 4;
    public const float LensArucoMarkerSideUnits = 1f;
    /// <summary>
    /// The gap is in marker-side units, so the centre-to-centre pitch is 1 + 0.35 = 1.35 units.
    /// Calibration works in these units; the physical size does not enter the intrinsics.
    /// </summary>
    public const float LensArucoGapUnits = .35f;
    public const int LensArucoMarkerCount = 20;
    /// <summary>
    /// Besides giving the target number of captures, this value is also used as the
    /// corner-refinement half-window in RefineAlignmentPoint.
    /// </summary>
    public const int RecommendedLensSamples = 10;
    /// <summary>
    /// This is used both as the minimum number of captures and as the minimum number of distinct
    /// markers per capture.
    /// </summary>
    public const int MinimumLensSamples = 6;
    public const int AutomaticAlignmentColumns = 3;
    public const int AutomaticAlignmentRows = 3;

    /// <summary>
    /// Guards both the rebuild and the use of the shared remap maps. Without it, one thread could
    /// dispose the maps while another is remapping with them.
    /// </summary>
    private static readonly object FineCorrectionMapSync = new();
    private static FineCorrectionMapCache? _fineCorrectionMapCache;

    /// <summary>
    /// Returns a new Mat that the caller owns. A null or empty source gives an empty Mat rather
    /// than an exception.
    /// </summary>
    public static Mat BuildDisplayFrame(Mat source, CameraProfileConfiguration configuration)
    {
        if (source is null || source.Empty()) return new Mat();
        if (!configuration.AutoBrightnessCorrection) return source.Clone();
        return ApplyConservativeAutoBrightness(source);
    }

    /// <summary>
    /// Only brightens: frames whose mean grey is at or above 122 come back unchanged. Gamma is
    /// chosen so that the current mean maps to about 48% of full scale. Example: mean 100 →
    /// normalized 0.392 → gamma ln 0.48 / ln 0.392 ≈ 0.784, and 0.392^0.784 ≈ 0.48, so the mean
    /// moves to about 122.
    /// </summary>
    private static Mat ApplyConservativeAutoBrightness(Mat source)
    {
        using var gray = ToGray(source);
        double mean = Cv2.Mean(gray).Val0;
        // Mean 122 is already about the 0.48 target. A mean of 1 or less is treated as a black
        // frame, which gamma cannot recover.
        if (!double.IsFinite(mean) || mean >= 122 || mean <= 1) return source.Clone();

        const double TargetRatio = .48;
        const double MinimumGamma = .55;
        double normalized = Math.Clamp(mean / 255, .01, .99);
        double gamma = Math.Log(TargetRatio) / Math.Log(normalized);
        // The floor of 0.55 limits the boost on very dark frames. Example: mean 60 would ask for
        // gamma ≈ 0.51, which is raised to 0.55.
        gamma = Math.Clamp(gamma, MinimumGamma, 1);
        // A gamma this close to 1 would change almost no pixel values, so the LUT pass is skipped.
        if (gamma >= .995) return source.Clone();

        // The 256-entry single-channel table is applied to every channel of the 8-bit source. Each
        // input level i becomes round((i/255)^gamma × 255).
        using var lookup = new Mat(1, 256, MatType.CV_8UC1);
        for (int index = 0; index < 256; index++)
        {
            double value = Math.Pow(index / 255.0, gamma) * 255.0;
            lookup.Set(0, index, (byte)Math.Clamp((int)Math.Round(value), 0, 255));
        }
        var corrected = new Mat();
        Cv2.LUT(source, lookup, corrected);
        return corrected;
    }

    /// <summary>
    /// Rotation is applied before flipping, so the flip axes refer to the rotated image. Rotation
    /// values other than 90, 180 or 270 leave the image unrotated. Each intermediate Mat is
    /// disposed as soon as it is replaced.
    /// </summary>
    public static Mat ApplyOrientation(Mat source, CameraProfileConfiguration configuration)
    {
        if (source is null || source.Empty()) return new Mat();
        var current = source.Clone();
        RotateFlags? rotation = configuration.RotationDegrees switch
        {
            90 => RotateFlags.Rotate90Clockwise,
            180 => RotateFlags.Rotate180,
            270 => RotateFlags.Rotate90Counterclockwise,
            _ => null,
        };
        if (rotation.HasValue)
        {
            var rotated = new Mat();
            Cv2.Rotate(current, rotated, rotation.Value);
            current.Dispose();
            current = rotated;
        }
        if (configuration.FlipHorizontal || configuration.FlipVertical)
        {
            var flipped = new Mat();
            // In OpenCV, FlipMode.Y mirrors around the vertical axis, which is the horizontal
            // flip. FlipMode.X mirrors vertically, and XY does both.
            var mode = configuration.FlipHorizontal && configuration.FlipVertical
                ? FlipMode.XY
                : configuration.FlipHorizontal ? FlipMode.Y : FlipMode.X;
            Cv2.Flip(current, flipped, mode);
            current.Dispose();
            current = flipped;
        }
        return current;
    }

    /// <summary>
    /// Detects 4×4 dictionary markers and reduces each marker to the mean of its four corners. Ids
    /// outside 0–19 are dropped. The output keeps one centre per id, sorted by id, so corners and
    /// ids are index-aligned for CalibrateLensAruco.
    /// </summary>
    public static bool TryDetectLensAruco(
        Mat orientedFrame,
        out Point2f[] corners,
        out int[] ids,
        out ChessboardPoseDescriptor descriptor)
    {
        corners = Array.Empty<Point2f>();
        ids = Array.Empty<int>();
        descriptor = default;
        if (orientedFrame is null || orientedFrame.Empty()) return false;

        using var dictionary = CvAruco.GetPredefinedDictionary(PredefinedDictionaryType.Dict4X4_50);
        // Sub-pixel refinement of the marker corners makes the averaged centres more precise, and
        // they are used as calibration points.
        var parameters = new DetectorParameters
        {
            CornerRefinementMethod = CornerRefineMethod.Subpix,
            CornerRefinementWinSize = 5,
            CornerRefinementMaxIterations = 50,
            CornerRefinementMinAccuracy = .01,
        };
        using var detector = new ArucoDetector(dictionary, parameters, new RefineParameters());
        detector.DetectMarkers(orientedFrame, out Point2f[][] markerCorners, out int[] detectedIds, out _);
        // Mismatched corner and id arrays are treated as a failed detection rather than indexed.
        if (detectedIds.Length == 0 || markerCorners.Length != detectedIds.Length) return false;

        var points = new List<(int Id, Point2f Center)>();
        for (int index = 0; index < detectedIds.Length; index++)
        {
            int id = detectedIds[index];
            var markerPoints = markerCorners[index];
            if (id is < 0 or >= LensArucoMarkerCount || markerPoints.Length != 4) continue;
            points.Add((id, new Point2f(
                (float)markerPoints.Average(point => point.X),
                (float)markerPoints.Average(point => point.Y))));
        }
        // This check is repeated after duplicates are removed, because a repeated id could
        // otherwise reach the minimum on its own.
        if (points.Count < MinimumLensSamples) return false;

        // If the same id is detected more than once, only its first detection is kept.
        points = points
            .GroupBy(item => item.Id)
            .Select(group => group.First())
            .OrderBy(item => item.Id)
            .ToList();
        if (points.Count < MinimumLensSamples) return false;

        corners = points.Select(item => item.Center).ToArray();
        ids = points.Select(item => item.Id).ToArray();
        // The descriptor summarises position, span and tilt. IsLensSampleDistinct compares it to
        // reject near-identical captures.
        descriptor = DescribeCalibrationPattern(corners, orientedFrame.Size());
        return true;
    }

    /// <summary>
    /// Each marker centre is paired with its planar board position from TryGetLensArucoCenterPoint.
    /// Captures with mismatched arrays, or with fewer than 6 usable markers, are skipped silently.
    /// The call throws only if fewer than 6 captures remain, or if OpenCV returns a non-finite or
    /// zero RMS. The model has 5 distortion coefficients.
    /// </summary>
    public static LensCalibrationResult CalibrateLensAruco(IReadOnlyList<CharucoLensSample> imageSamples, Size imageSize)
    {
        if (imageSamples.Count < MinimumLensSamples)
            throw new InvalidOperationException($"Servono almeno {MinimumLensSamples} acquisizioni ArUco valide.");

        var objectPoints = new List<IEnumerable<Point3f>>();
        var imagePoints = new List<IEnumerable<Point2f>>();
        foreach (var image in imageSamples)
        {
            // A bad capture is skipped rather than failing the whole calibration; the count is
            // checked again after filtering.
            if (image.Corners.Length != image.Ids.Length || image.Corners.Length < MinimumLensSamples) continue;
            var objects = new List<Point3f>(image.Ids.Length);
            var points = new List<Point2f>(image.Ids.Length);
            for (int index = 0; index < image.Ids.Length; index++)
            {
                if (!TryGetLensArucoCenterPoint(image.Ids[index], out var objectPoint)) continue;
                objects.Add(objectPoint);
                points.Add(image.Corners[index]);
            }
            if (objects.Count >= MinimumLensSamples)
            {
                objectPoints.Add(objects);
                imagePoints.Add(points);
            }
        }

        // This second count matters because the first check counted the input list before the
        // per-capture filtering.
        if (objectPoints.Count < MinimumLensSamples)
            throw new InvalidOperationException("I campioni ArUco validi non sono sufficienti per calcolare la lente.");

        var cameraMatrix = new double[3, 3];
        var distortion = new double[5];
        // The returned RMS is the reprojection error in pixels. Rotation and translation vectors
        // for each view are computed and discarded.
        double rms = Cv2.CalibrateCamera(
            objectPoints,
            imagePoints,
            imageSize,
            cameraMatrix,
            distortion,
            out _,
            out _,
            CalibrationFlags.None,
            new TermCriteria(CriteriaTypes.Eps | CriteriaTypes.MaxIter, 120, 1e-8));

        if (!double.IsFinite(rms) || rms <= 0 ||
            cameraMatrix.Cast<double>().Any(value => !double.IsFinite(value)))
            throw new InvalidOperationException("La calibrazione ArUco ha prodotto parametri non validi.");

        return new LensCalibrationResult
        {
            CameraMatrix = cameraMatrix,
            DistortionCoefficients = distortion,
            RmsErrorPixels = rms,
            ImageWidth = imageSize.Width,
            ImageHeight = imageSize.Height,
        };
    }

    /// <summary>
    /// Restituisce il centro fisico del marcatore nella griglia di calibrazione della lente.
    /// </summary>
    private static bool TryGetLensArucoCenterPoint(int markerId, out Point3f point)
    {
        // Converts a row-major id into the centre of that marker on the board plane, with z fixed
        // at 0. Example: id 7 → row 1, column 2 → x = 2 × 1.35 + 0.5 = 3.2, y = 1 × 1.35 + 0.5 =
        // 1.85 units.
        point = default;
        if (markerId is < 0 or >= LensArucoMarkerCount) return false;

        int row = markerId / LensArucoColumns;
        int column = markerId % LensArucoColumns;
        float pitch = LensArucoMarkerSideUnits + LensArucoGapUnits;
        point = new Point3f(
            column * pitch + LensArucoMarkerSideUnits * .5f,
            row * pitch + LensArucoMarkerSideUnits * .5f,
            0);
        return true;
    }

    /// <summary>
    /// The marker is drawn into a 6×6 image with a one-cell border, so each pixel is one cell. A
    /// cell is true when it is dark (below 128). The id must exist in the 50-marker dictionary.
    /// </summary>
    public static bool[,] BuildArucoMarkerCells(int markerId)
    {
        using var dictionary = CvAruco.GetPredefinedDictionary(PredefinedDictionaryType.Dict4X4_50);
        using Mat marker = new();
        dictionary.GenerateImageMarker(markerId, 6, marker, 1);
        var cells = new bool[6, 6];
        for (int row = 0; row < 6; row++)
            for (int column = 0; column < 6; column++)
                cells[row, column] = marker.At<byte>(row, column) < 128;
        return cells;
    }

    /// <summary>
    /// Compone le due viste acquisite separatamente: la parte superiore proviene dalla prima,
    /// quella inferiore dalla seconda, con una sfumatura lungo Y attorno alla riga centrale.
    /// </summary>
    public static Mat BuildBridgeFreeComposite(Mat topAreaFree, Mat bottomAreaFree)
    {
        // Both views must share size and pixel type, because the method blends and copies rows
        // between them pixel for pixel.
        if (topAreaFree is null || topAreaFree.Empty() || bottomAreaFree is null || bottomAreaFree.Empty())
            throw new ArgumentException("Le due viste necessarie per comporre il piano non sono disponibili.");
        if (topAreaFree.Size() != bottomAreaFree.Size() || topAreaFree.Type() != bottomAreaFree.Type())
            throw new InvalidOperationException("Le due viste del piano non hanno lo stesso formato.");

        var composite = topAreaFree.Clone();
        // Example: 720 rows → bridgeRow 360, halfBlend clamp(18, 6, 32) = 18. Rows 0–341 come from
        // the top view, rows 342–377 are blended, and rows 378 onward come from the bottom view.
        int bridgeRow = composite.Rows / 2;
        int halfBlend = Math.Clamp(composite.Rows / 40, 6, 32);
        int blendStart = Math.Min(composite.Rows, bridgeRow + halfBlend);
        if (blendStart < composite.Rows)
        {
            // These ROI Mats share memory with their parents, so CopyTo writes straight into the
            // lower part of the composite.
            using var remainingSource = new Mat(bottomAreaFree, new Rect(0, blendStart, composite.Cols, composite.Rows - blendStart));
            using var remainingDestination = new Mat(composite, new Rect(0, blendStart, composite.Cols, composite.Rows - blendStart));
            remainingSource.CopyTo(remainingDestination);
        }

        int blendFirst = Math.Max(0, bridgeRow - halfBlend);
        int blendLast = Math.Min(composite.Rows, bridgeRow + halfBlend);
        for (int row = blendFirst; row < blendLast; row++)
        {
            // Alpha rises linearly from 0 on the first blended row to 1 on the last. With 36
            // blended rows the step is 1/35. The Max(1, …) guard prevents division by zero when
            // the band has a single row.
            double alpha = (double)(row - blendFirst) / Math.Max(1, blendLast - blendFirst - 1);
            using var topRow = new Mat(topAreaFree, new Rect(0, row, composite.Cols, 1));
            using var bottomRow = new Mat(bottomAreaFree, new Rect(0, row, composite.Cols, 1));
            using var output = new Mat(composite, new Rect(0, row, composite.Cols, 1));
            Cv2.AddWeighted(topRow, 1 - alpha, bottomRow, alpha, 0, output);
        }
        return composite;
    }

    /// <summary>
    /// Quattro bersagli ArUco vicini agli angoli dell'area di lavoro reale, con lato
    /// proporzionale alla dimensione minore del piano.
    /// </summary>
    public static IReadOnlyList<(int Id, Point2d Target, double SideMm)> BuildGuidedArucoTargets(
        double widthMm,
        double heightMm)
    {
        double side = Math.Clamp(Math.Max(1, Math.Min(widthMm, heightMm)) * .055, 14, 24);
        double marginX = Math.Max(side * .75, widthMm * .10);
        double marginY = Math.Max(side * .75, heightMm * .10);
        return new[]
        {
            (0, new Point2d(marginX, marginY), side),
            (1, new Point2d(widthMm - marginX, marginY), side),
            (2, new Point2d(widthMm - marginX, heightMm - marginY), side),
            (3, new Point2d(marginX, heightMm - marginY), side),
        };
    }

    /// <summary>
    /// Only ids 0–3 are accepted, each reduced to its corner centroid. If the selected area is
    /// larger than 1 pixel on both axes, centres outside it are ignored. All four must be found; a
    /// later detection of the same id replaces an earlier one. With four points, CalibrateAlignment
    /// requires all four to be inliers.
    /// </summary>
    public static AlignmentCalibrationResult CalibrateGuidedAruco(
        Mat composite,
        Rect2d selectedImageArea,
        double workspaceWidthMm,
        double workspaceHeightMm)
    {
        if (composite is null || composite.Empty()) throw new InvalidOperationException("Immagine completa del piano non disponibile.");
        using var dictionary = CvAruco.GetPredefinedDictionary(PredefinedDictionaryType.Dict4X4_50);
        var parameters = new DetectorParameters
        {
            CornerRefinementMethod = CornerRefineMethod.Subpix,
            CornerRefinementWinSize = 5,
            CornerRefinementMaxIterations = 50,
            CornerRefinementMinAccuracy = .01,
        };
        using var detector = new ArucoDetector(dictionary, parameters, new RefineParameters());
        detector.DetectMarkers(composite, out Point2f[][] corners, out int[] ids, out _);
        var targets = BuildGuidedArucoTargets(workspaceWidthMm, workspaceHeightMm);
        var expectedTargets = targets.ToDictionary(target => target.Id, target => target.Target);
        var detected = new Dictionary<int, Point2d>();
        for (int index = 0; index < ids.Length; index++)
        {
            int id = ids[index];
            if (!expectedTargets.ContainsKey(id) || corners[index].Length != 4) continue;
            var point = new Point2d(corners[index].Average(point => point.X), corners[index].Average(point => point.Y));
            // A selection 1 pixel wide or smaller on either axis is treated as no selection, so
            // the whole composite is searched.
            if (selectedImageArea.Width > 1 && selectedImageArea.Height > 1 &&
                (point.X < selectedImageArea.X || point.X > selectedImageArea.X + selectedImageArea.Width ||
                 point.Y < selectedImageArea.Y || point.Y > selectedImageArea.Y + selectedImageArea.Height))
                continue;
            detected[id] = point;
        }

        var imagePoints = new List<Point2d>();
        var workspacePoints = new List<Point2d>();
        // Points are collected in id order so that image and workspace lists stay paired index by
        // index.
        foreach (var target in targets.OrderBy(item => item.Id))
        {
            if (!detected.TryGetValue(target.Id, out var imagePoint)) continue;
            imagePoints.Add(imagePoint);
            workspacePoints.Add(target.Target);
        }
        if (imagePoints.Count != targets.Count)
            throw new InvalidOperationException($"Riconosciuti {imagePoints.Count}/{targets.Count} marker ArUco. Aumenta contrasto o potenza dell'incisione e riprova.");
        return CalibrateAlignment(imagePoints, workspacePoints);
    }

    /// <summary>
    /// Rivalida una calibrazione già salvata confrontando i riferimenti rilevati
    /// sull'acquisizione più recente con la posizione attesa dall'omografia salvata.
    /// Restituisce lo stesso tipo di diagnostica della calibrazione, così il chiamante può
    /// decidere se la geometria è ancora valida oppure serve una nuova passata.
    /// </summary>
    public static AlignmentCalibrationResult EvaluateAlignment(
        IReadOnlyList<double> homographyToWorkspaceMm,
        IReadOnlyList<Point2d> imagePoints,
        IReadOnlyList<Point2d> workspacePointsMm)
    {
        if (homographyToWorkspaceMm.Count != 9 || imagePoints.Count != workspacePointsMm.Count || imagePoints.Count < 4)
            throw new InvalidOperationException("Dati insufficienti per verificare l'allineamento.");

        var projected = new List<Point2d>(imagePoints.Count);
        var residuals = new List<Point2d>(imagePoints.Count);
        double squaredSum = 0;
        double maxError = 0;
        for (int index = 0; index < imagePoints.Count; index++)
        {
            var mapped = TransformPoint(imagePoints[index], homographyToWorkspaceMm);
            double errorX = mapped.X - workspacePointsMm[index].X;
            double errorY = mapped.Y - workspacePointsMm[index].Y;
            double error = Math.Sqrt(errorX * errorX + errorY * errorY);
            // TransformPoint returns NaN for points on the homography's horizon line. That NaN
            // surfaces here as a non-finite error and stops the evaluation.
            if (!double.IsFinite(error))
                throw new InvalidOperationException("Errore non valido durante la verifica dei riferimenti di precisione.");

            projected.Add(mapped);
            residuals.Add(new Point2d(errorX, errorY));
            squaredSum += error * error;
            maxError = Math.Max(maxError, error);
        }

        return new AlignmentCalibrationResult
        {
            HomographyToWorkspaceMm = homographyToWorkspaceMm.ToArray(),
            RmsErrorMm = Math.Sqrt(squaredSum / imagePoints.Count),
            MaxErrorMm = maxError,
            InlierCount = imagePoints.Count,
            ProjectedWorkspacePointsMm = projected,
            ResidualErrorsMm = residuals,
        };
    }

    /// <summary>
    /// Inverts the stored image-to-millimetre homography with LU decomposition, then maps a
    /// workspace point back to image pixels. It uses the same projective division as
    /// TransformPoint.
    /// </summary>
    public static Point2d ProjectWorkspacePointToImage(Point2d workspacePointMm, IReadOnlyList<double> homographyToWorkspaceMm)
    {
        if (homographyToWorkspaceMm.Count != 9)
            throw new InvalidOperationException("Omografia di allineamento incompleta.");
        using var forward = CreateMatrix(homographyToWorkspaceMm, 3, 3);
        using var inverse = (Mat)forward.Inv(DecompTypes.LU);
        var values = ReadMatrix(inverse, 3, 3);
        return TransformPoint(workspacePointMm, values);
    }

    /// <summary>
    /// Works on greyscale and requires all 54 inner corners. The corners are then refined to
    /// sub-pixel accuracy with half-window 11 and no dead zone, for up to 45 iterations or until
    /// they move by 0.001.
    /// </summary>
    public static bool TryDetectChessboard(Mat orientedFrame, out Point2f[] corners, out ChessboardPoseDescriptor descriptor)
    {
        corners = Array.Empty<Point2f>();
        descriptor = default;
        if (orientedFrame is null || orientedFrame.Empty()) return false;

        using var gray = ToGray(orientedFrame);
        if (!Cv2.FindChessboardCorners(
                gray,
                ChessboardInnerCorners,
                out var detected,
                ChessboardFlags.AdaptiveThresh | ChessboardFlags.NormalizeImage))
            return false;
        if (detected.Length != ChessboardInnerCorners.Width * ChessboardInnerCorners.Height) return false;

        detected = Cv2.CornerSubPix(
            gray,
            detected,
            new Size(11, 11),
            new Size(-1, -1),
            new TermCriteria(CriteriaTypes.Eps | CriteriaTypes.MaxIter, 45, .001));
        corners = detected;
        descriptor = DescribeChessboard(detected, orientedFrame.Size());
        return true;
    }

    /// <summary>
    /// A candidate is rejected only if some earlier sample is close on all three measures at once.
    /// These are: centre distance under 0.075 image fractions, span difference under 0.035 and tilt
    /// difference under 7.5°. An empty list accepts anything.
    /// </summary>
    public static bool IsLensSampleDistinct(ChessboardPoseDescriptor candidate, IReadOnlyList<ChessboardPoseDescriptor> existing)
    {
        foreach (var other in existing)
        {
            double centerDistance = Math.Sqrt(Math.Pow(candidate.CenterX - other.CenterX, 2) + Math.Pow(candidate.CenterY - other.CenterY, 2));
            double scaleDelta = Math.Abs(candidate.RelativeScale - other.RelativeScale);
            // Normalizing the difference treats 175° and −175° as 10° apart rather than 350°.
            double angleDelta = Math.Abs(NormalizeAngle(candidate.AngleDegrees - other.AngleDegrees));
            if (centerDistance < .075 && scaleDelta < .035 && angleDelta < 7.5) return false;
        }
        return true;
    }

    /// <summary>
    /// Every sample is paired with the same 9×6 board, in square units, so each sample must hold
    /// the 54 corners of TryDetectChessboard. Unlike the ArUco path, samples are not filtered one
    /// by one.
    /// </summary>
    public static LensCalibrationResult CalibrateLens(IReadOnlyList<Point2f[]> imageSamples, Size imageSize)
    {
        if (imageSamples.Count < MinimumLensSamples)
            throw new InvalidOperationException($"Servono almeno {MinimumLensSamples} acquisizioni valide della scacchiera.");

        var objectPattern = BuildChessboardObjectPoints();
        var objectPoints = imageSamples.Select(_ => (IEnumerable<Point3f>)objectPattern).ToList();
        var imagePoints = imageSamples.Select(sample => (IEnumerable<Point2f>)sample).ToList();
        var cameraMatrix = new double[3, 3];
        var distortion = new double[5];
        double rms = Cv2.CalibrateCamera(
            objectPoints,
            imagePoints,
            imageSize,
            cameraMatrix,
            distortion,
            out _,
            out _,
            CalibrationFlags.None,
            new TermCriteria(CriteriaTypes.Eps | CriteriaTypes.MaxIter, 100, 1e-7));

        if (!double.IsFinite(rms) || rms <= 0 ||
            cameraMatrix.Cast<double>().Any(value => !double.IsFinite(value)))
            throw new InvalidOperationException("OpenCV non ha prodotto una calibrazione ottica valida. Ripeti le foto variando maggiormente posizione e inclinazione della scacchiera.");

        return new LensCalibrationResult
        {
            CameraMatrix = cameraMatrix,
            DistortionCoefficients = distortion,
            RmsErrorPixels = rms,
            ImageWidth = imageSize.Width,
            ImageHeight = imageSize.Height,
        };
    }

    /// <summary>
    /// With no lens calibration this returns a clone, so the caller always owns a new Mat. The
    /// calibration is tied to its capture resolution, and any other frame size throws.
    /// </summary>
    public static Mat Undistort(Mat orientedFrame, CameraProfileConfiguration configuration)
    {
        if (!configuration.HasLensCalibration) return orientedFrame.Clone();
        if (orientedFrame.Width != configuration.CalibrationImageWidth ||
            orientedFrame.Height != configuration.CalibrationImageHeight)
            throw new InvalidOperationException(
                $"La calibrazione è valida per {configuration.CalibrationImageWidth}×{configuration.CalibrationImageHeight}, " +
                $"ma la camera sta fornendo {orientedFrame.Width}×{orientedFrame.Height}. Ripristina la risoluzione usata o ricalibra.");

        double[,] source = ToMatrix(configuration.CameraMatrix, 3, 3);
        double[] distortion = configuration.DistortionCoefficients.ToArray();
        // Alpha 1 keeps every source pixel inside the corrected image, at the cost of black
        // borders. If OpenCV gives back no matrix, the original camera matrix is used instead.
        double[,] optimized = Cv2.GetOptimalNewCameraMatrix(source, distortion, orientedFrame.Size(), 1, orientedFrame.Size(), out _, false) ?? source;
        using var cameraMatrix = CreateMatrix(configuration.CameraMatrix, 3, 3);
        // The distortion coefficients are passed as a single row whose length is the stored count.
        using var distortionMatrix = CreateMatrix(configuration.DistortionCoefficients, 1, configuration.DistortionCoefficients.Count);
        using var optimizedMatrix = CreateMatrix(optimized.Cast<double>().ToArray(), 3, 3);
        var corrected = new Mat();
        Cv2.Undistort(orientedFrame, corrected, cameraMatrix, distortionMatrix, optimizedMatrix);
        return corrected;
    }

    /// <summary>
    /// Snaps a clicked point to the nearest corner using a half-window of 10 pixels. The refined
    /// point is used only if it moved 14 pixels or less and stays inside the image. Otherwise, and
    /// on any OpenCV exception, the original click is returned.
    /// </summary>
    public static Point2d RefineAlignmentPoint(Mat undistortedFrame, Point2d clickedPoint)
    {
        using var gray = ToGray(undistortedFrame);
        var point = new[] { new Point2f((float)clickedPoint.X, (float)clickedPoint.Y) };
        try
        {
            point = Cv2.CornerSubPix(
                gray,
                point,
                new Size(RecommendedLensSamples, RecommendedLensSamples),
                new Size(-1, -1),
                new TermCriteria(CriteriaTypes.Eps | CriteriaTypes.MaxIter, 35, .005));
            double movement = Math.Sqrt(Math.Pow(point[0].X - clickedPoint.X, 2) + Math.Pow(point[0].Y - clickedPoint.Y, 2));
            if (double.IsFinite(movement) && movement <= 14 &&
                point[0].X >= 0 && point[0].Y >= 0 && point[0].X < gray.Width && point[0].Y < gray.Height)
                return new Point2d(point[0].X, point[0].Y);
        }
        catch
        {
            // OpenCV non riesce a rifinire ogni bersaglio: in quel caso resta valido il punto cliccato.
        }
        return clickedPoint;
    }

    /// <summary>
    /// Fits an image-to-millimetre homography with RANSAC. The 2.5 threshold is in destination
    /// units (mm); the fit runs up to 4000 iterations at 0.999 confidence. Residuals are measured
    /// for every point, inlier or not. The result is rejected if the matrix is degenerate or too
    /// few points agree.
    /// </summary>
    public static AlignmentCalibrationResult CalibrateAlignment(
        IReadOnlyList<Point2d> imagePoints,
        IReadOnlyList<Point2d> workspacePointsMm)
    {
        if (imagePoints.Count != workspacePointsMm.Count || imagePoints.Count < 4)
            throw new InvalidOperationException("I punti immagine e i bersagli macchina non coincidono.");

        using var inlierMask = new Mat();
        using var matrix = Cv2.FindHomography(imagePoints, workspacePointsMm, HomographyMethods.Ransac, 2.5, inlierMask, 4000, .999);
        if (matrix.Empty() || matrix.Rows != 3 || matrix.Cols != 3)
            throw new InvalidOperationException("Non è stato possibile calcolare l'allineamento prospettico. Verifica l'ordine dei nove punti e riprova.");

        double[] values = ReadMatrix(matrix, 3, 3);
        // The cofactor expansion reads the 9 values as a row-major 3×3 matrix. A determinant near
        // zero means the mapping collapses the plane.
        double determinant = values[0] * (values[4] * values[8] - values[5] * values[7])
                             - values[1] * (values[3] * values[8] - values[5] * values[6])
                             + values[2] * (values[3] * values[7] - values[4] * values[6]);
        if (values.Any(value => !double.IsFinite(value)) || !double.IsFinite(determinant) || Math.Abs(determinant) < 1e-12)
            throw new InvalidOperationException("La trasformazione calcolata è instabile. Verifica l'ordine dei punti e distribuiscili su tutta l'area.");

        int inliers = 0;
        double squaredSum = 0;
        double maxError = 0;
        var projected = new List<Point2d>(imagePoints.Count);
        var residuals = new List<Point2d>(imagePoints.Count);
        for (int index = 0; index < imagePoints.Count; index++)
        {
            // If OpenCV leaves the mask empty, every point counts as an inlier.
            if (inlierMask.Empty() || inlierMask.Get<byte>(index, 0) != 0) inliers++;
            var mapped = TransformPoint(imagePoints[index], values);
            double errorX = mapped.X - workspacePointsMm[index].X;
            double errorY = mapped.Y - workspacePointsMm[index].Y;
            double error = Math.Sqrt(errorX * errorX + errorY * errorY);
            if (!double.IsFinite(error)) throw new InvalidOperationException("L'errore di allineamento calcolato non è valido.");
            squaredSum += error * error;
            maxError = Math.Max(maxError, error);
            projected.Add(mapped);
            residuals.Add(new Point2d(errorX, errorY));
        }
        // Examples: with 9 points at least 8 must be inliers, so one outlier is allowed; with 4
        // points all 4 must be. With 12 points, ceil(10.2) = 11 must be.
        int minimumInliers = imagePoints.Count <= 9
            ? Math.Min(imagePoints.Count, 8)
            : Math.Max(4, (int)Math.Ceiling(imagePoints.Count * .85));
        if (inliers < minimumInliers)
            throw new InvalidOperationException($"Troppi bersagli risultano incoerenti ({inliers}/{imagePoints.Count}). Ripeti l'acquisizione: Vectorforge non salverà una calibrazione che funziona bene solo in una parte del piano.");
        double rms = Math.Sqrt(squaredSum / imagePoints.Count);
        if (!double.IsFinite(rms)) throw new InvalidOperationException("L'errore di allineamento calcolato non è valido.");

        return new AlignmentCalibrationResult
        {
            HomographyToWorkspaceMm = values,
            RmsErrorMm = rms,
            MaxErrorMm = maxError,
            InlierCount = inliers,
            ProjectedWorkspacePointsMm = projected,
            ResidualErrorsMm = residuals,
        };
    }

    /// <summary>
    /// Orients, undistorts and brightens the frame, then warps it into a millimetre grid at `ratio`
    /// pixels per mm. Example: default quality on a 300 × 200 mm workspace gives 1800/300 = 6,
    /// clamped to 4, so the output is 1200 × 800. Each intermediate is disposed; the caller owns
    /// the returned Mat.
    /// </summary>
    public static Mat BuildWorkspaceOverlay(
        Mat rawFrame,
        CameraProfileConfiguration configuration,
        double workspaceWidthMm,
        double workspaceHeightMm)
    {
        using var oriented = ApplyOrientation(rawFrame, configuration);
        using var corrected = Undistort(oriented, configuration);
        using var displayFrame = BuildDisplayFrame(corrected, configuration);
        // CreateMatrix throws when the stored homography does not have exactly 9 values.
        using var homography = CreateMatrix(configuration.HomographyToWorkspaceMm, 3, 3);
        double maximum = Math.Max(workspaceWidthMm, workspaceHeightMm);
        var (targetPixels, pixelScale) = GetWorkspaceOverlayQuality(configuration);
        double ratio = Math.Clamp(targetPixels / Math.Max(1, maximum), 1, pixelScale);
        int outputWidth = Math.Max(1, (int)Math.Round(workspaceWidthMm * ratio));
        int outputHeight = Math.Max(1, (int)Math.Round(workspaceHeightMm * ratio));

        using var scaledHomography = homography.Clone();
        // Scales only rows 0 and 1 of the mm homography, so the output is in pixels at `ratio`
        // px/mm. Example: ratio 4 turns a 400 mm wide workspace into 1600 px.
        for (int column = 0; column < 3; column++)
        {
            // Row 2 is left alone, so the projective denominator is unchanged. Multiplying only
            // the numerator rows therefore scales the final x and y uniformly.
            scaledHomography.Set(0, column, scaledHomography.Get<double>(0, column) * ratio);
            scaledHomography.Set(1, column, scaledHomography.Get<double>(1, column) * ratio);
        }
        var warped = new Mat();
        // The homography maps source to destination, so OpenCV inverts it internally to sample
        // each output pixel. Areas outside the camera view become black.
        Cv2.WarpPerspective(
            displayFrame,
            warped,
            scaledHomography,
            new Size(outputWidth, outputHeight),
            InterpolationFlags.Linear,
            BorderTypes.Constant,
            Scalar.Black);

        Mat calibrated = warped;
        // If fine correction throws, the plain warp is used instead. On success the warp is
        // disposed, because ownership passes to the corrected image.
        if (configuration.HasAlignmentFineCorrection)
        {
            try
            {
                calibrated = ApplyWorkspaceFineCorrection(warped, configuration, ratio);
                warped.Dispose();
            }
            catch
            {
                calibrated = warped;
            }
        }

        // ApplyWorkspaceFineOffset takes ownership: it either returns the same Mat or disposes it
        // and returns a shifted copy.
        return ApplyWorkspaceFineOffset(calibrated, configuration, ratio);
    }

    public static IReadOnlyList<Point2d> BuildAutomaticWorkspaceAlignmentTargets(double widthMm, double heightMm) =>
        BuildRegularWorkspaceTargets(widthMm, heightMm, AutomaticAlignmentColumns, AutomaticAlignmentRows);

    /// <summary>
    /// Selects the target output size of the long side in pixels and the upper limit on pixels per
    /// mm. Unrecognized or missing modes fall to the default pair.
    /// </summary>
    private static (double TargetPixels, double MaximumScale) GetWorkspaceOverlayQuality(
        CameraProfileConfiguration configuration) => configuration.OverlayQualityMode switch
    {
        "fast" => (1300d, 3.0),
        "sharp" => (2400d, 5.0),
        _ => (1800d, 4.0),
    };

    /// <summary>
    /// Offsets in millimetres become pixel shifts at the overlay scale. Example: 0.5 mm at 4 px/mm
    /// moves the image 2 pixels, right or down for positive values. Uncovered edges are filled with
    /// black, and the input Mat is disposed when a shift happens.
    /// </summary>
    private static Mat ApplyWorkspaceFineOffset(Mat workspace, CameraProfileConfiguration configuration, double pixelsPerMm)
    {
        if (!configuration.HasWorkspaceFineOffset) return workspace;

        double shiftXPixels = configuration.WorkspaceOffsetXmm * pixelsPerMm;
        double shiftYPixels = configuration.WorkspaceOffsetYmm * pixelsPerMm;
        using var transform = new Mat(2, 3, MatType.CV_64FC1, Scalar.All(0));
        transform.Set(0, 0, 1d);
        transform.Set(1, 1, 1d);
        transform.Set(0, 2, shiftXPixels);
        transform.Set(1, 2, shiftYPixels);

        var shifted = new Mat();
        Cv2.WarpAffine(
            workspace,
            shifted,
            transform,
            workspace.Size(),
            InterpolationFlags.Linear,
            BorderTypes.Constant,
            Scalar.Black);
        workspace.Dispose();
        return shifted;
    }

    /// <summary>
    /// Problems are returned as a diagnostic result rather than thrown. Square and cross candidates
    /// from both views are merged. A complete regular grid is tried first; if that fails, a partial
    /// grid is tried for the default 3×3 only. ImagePoints and WorkspacePointsMm are index-aligned,
    /// and GridIndices records each point's row-major grid position.
    /// </summary>
    public static AutomaticAlignmentDetectionResult DetectAutomaticAlignmentTargets(
        Mat topView,
        Mat bottomView,
        double workspaceWidthMm,
        double workspaceHeightMm,
        int columns = AutomaticAlignmentColumns,
        int rows = AutomaticAlignmentRows)
    {
        int expectedCount = columns * rows;
        if (topView is null || topView.Empty() || bottomView is null || bottomView.Empty())
            return new AutomaticAlignmentDetectionResult
            {
                ExpectedCount = expectedCount,
                DiagnosticMessage = "Le due acquisizioni automatiche non sono disponibili.",
            };
        if (topView.Width != bottomView.Width || topView.Height != bottomView.Height)
            return new AutomaticAlignmentDetectionResult
            {
                ExpectedCount = expectedCount,
                DiagnosticMessage = "Le due acquisizioni hanno risoluzioni differenti.",
            };

        double markerSideMm = GetAutomaticAlignmentMarkerSideMm(workspaceWidthMm, workspaceHeightMm);
        var candidates = new List<CalibrationSquareCandidate>();
        candidates.AddRange(DetectCalibrationSquares(topView, workspaceWidthMm, workspaceHeightMm, markerSideMm));
        candidates.AddRange(DetectCalibrationSquares(bottomView, workspaceWidthMm, workspaceHeightMm, markerSideMm));
        candidates.AddRange(DetectCalibrationCrossCenters(topView, workspaceWidthMm, workspaceHeightMm, markerSideMm));
        candidates.AddRange(DetectCalibrationCrossCenters(bottomView, workspaceWidthMm, workspaceHeightMm, markerSideMm));

        // The scale is estimated from view size over workspace size, with a floor of 0.5. Example:
        // a 1600 × 1200 view of 400 × 300 mm gives 4 px/mm. The marker side is 9.6 mm, so
        // candidates within 9.6 × 4 × 0.42 ≈ 16 pixels are merged.
        double pixelsPerMm = Math.Max(.5, Math.Min(topView.Width / Math.Max(1d, workspaceWidthMm), topView.Height / Math.Max(1d, workspaceHeightMm)));
        double mergeDistance = Math.Clamp(markerSideMm * pixelsPerMm * 0.42, 4d, 28d);
        var merged = MergeCalibrationCandidates(candidates, mergeDistance);
        var allTargets = BuildRegularWorkspaceTargets(workspaceWidthMm, workspaceHeightMm, columns, rows);
        var orderedByGrid = SelectRegularCalibrationGrid(merged, columns, rows);
        if (orderedByGrid.Count == expectedCount)
        {
            // On a full match the image points are already row-major and left to right, so they
            // pair directly with allTargets by index.
            return new AutomaticAlignmentDetectionResult
            {
                ImagePoints = orderedByGrid,
                WorkspacePointsMm = allTargets,
                GridIndices = Enumerable.Range(0, expectedCount).ToArray(),
                CandidateCount = merged.Count,
                ExpectedCount = expectedCount,
                DiagnosticMessage = $"{expectedCount}/{expectedCount} riferimenti riconosciuti direttamente ({merged.Count} candidati utili).",
            };
        }

        // Se alcuni riferimenti mancano si accetta una griglia parziale, purché distribuita su
        // righe e colonne: vengono restituiti soltanto i punti realmente acquisiti.
        if (columns != AutomaticAlignmentColumns ||
            rows != AutomaticAlignmentRows ||
            !TrySelectPartialRegularCalibrationGrid(merged, topView.Width, topView.Height, columns, rows, out var partial) ||
            partial is null)
        {
            // The partial path is also refused here when the caller asked for a grid size other
            // than 3×3.
            string diagnostic = $"Riferimenti utili: {merged.Count}/{expectedCount}, ma non sono distribuiti " +
                                "abbastanza bene sull'intera griglia. Non aumentare le passate: servono riferimenti " +
                                "presenti in piu' righe e colonne, non incisioni piu' profonde.";
            return new AutomaticAlignmentDetectionResult
            {
                CandidateCount = merged.Count,
                ExpectedCount = expectedCount,
                DiagnosticMessage = diagnostic,
            };
        }

        // Each accepted grid index selects its own workspace target, so a missing reference drops
        // the same entry from both lists.
        var partialWorkspaceTargets = partial.GridIndices.Select(index => allTargets[index]).ToList();
        return new AutomaticAlignmentDetectionResult
        {
            ImagePoints = partial.ImagePoints,
            WorkspacePointsMm = partialWorkspaceTargets,
            GridIndices = partial.GridIndices,
            CandidateCount = merged.Count,
            ExpectedCount = expectedCount,
            DiagnosticMessage = $"{partial.ImagePoints.Count}/{expectedCount} riferimenti letti direttamente e distribuiti " +
                                $"sulla griglia. I {expectedCount - partial.ImagePoints.Count} mancanti non bloccano piu' " +
                                "la calibrazione: la correzione locale viene interpolata dai punti realmente misurati.",
        };
    }

    /// <summary>
    /// Example: 400 × 300 mm gives 300 × 0.032 = 9.6 mm. 200 mm gives 6.4, raised to 8, and 500 mm
    /// gives 16, capped at 13.
    /// </summary>
    public static double GetAutomaticAlignmentMarkerSideMm(double widthMm, double heightMm) =>
        // Lato costante su tutta la griglia, scalato sulla dimensione MINORE del pad.
        Math.Clamp(Math.Max(1, Math.Min(widthMm, heightMm)) * .032, 8, 13);

    /// <summary>
    /// Inconsistent grid data gives an uncorrected clone instead of an exception. The maps are
    /// costly, so they are built once for each key and size and then reused across frames. Remap
    /// also runs inside the lock so the cached maps cannot be swapped out mid-call.
    /// </summary>
    private static Mat ApplyWorkspaceFineCorrection(Mat warped, CameraProfileConfiguration configuration, double pixelsPerMm)
    {
        int columns = configuration.AlignmentCorrectionColumns;
        int rows = configuration.AlignmentCorrectionRows;
        int pointCount = columns * rows;
        if (pointCount < 4 ||
            configuration.AlignmentCorrectionTargetPointsMm.Count != pointCount * 2 ||
            configuration.AlignmentCorrectionErrorsMm.Count != pointCount * 2)
            return warped.Clone();

        // The key changes whenever size, grid shape, calibration time or any target or error value
        // changes. The explicit size comparison below adds a second guard.
        int cacheKey = BuildFineCorrectionCacheKey(warped.Width, warped.Height, configuration);
        lock (FineCorrectionMapSync)
        {
            if (_fineCorrectionMapCache is null ||
                _fineCorrectionMapCache.Key != cacheKey ||
                _fineCorrectionMapCache.Width != warped.Width ||
                _fineCorrectionMapCache.Height != warped.Height)
            {
                _fineCorrectionMapCache?.Dispose();
                _fineCorrectionMapCache = BuildFineCorrectionMaps(warped.Width, warped.Height, pixelsPerMm, configuration, cacheKey);
            }

            var corrected = new Mat();
            Cv2.Remap(warped, corrected, _fineCorrectionMapCache.MapX, _fineCorrectionMapCache.MapY, InterpolationFlags.Linear, BorderTypes.Constant, Scalar.Black);
            return corrected;
        }
    }

    /// <summary>
    /// Converts each output pixel to millimetres and locates it in the target grid. The four
    /// surrounding measured errors are interpolated bilinearly. The pixel then samples from its own
    /// position plus that error in pixels. Outside the grid the edge errors are held constant,
    /// because ResolveGridInterval clamps.
    /// </summary>
    private static FineCorrectionMapCache BuildFineCorrectionMaps(
        int width,
        int height,
        double pixelsPerMm,
        CameraProfileConfiguration configuration,
        int cacheKey)
    {
        int columns = configuration.AlignmentCorrectionColumns;
        int rows = configuration.AlignmentCorrectionRows;
        var targetX = new double[columns];
        var targetY = new double[rows];
        // Column positions are taken from the X values of the first row, which reads the targets
        // as a row-major regular grid.
        for (int column = 0; column < columns; column++)
            targetX[column] = configuration.AlignmentCorrectionTargetPointsMm[column * 2];
        // Row positions are taken from the Y values of each row's first column, at pair index row
        // × columns.
        for (int row = 0; row < rows; row++)
            targetY[row] = configuration.AlignmentCorrectionTargetPointsMm[(row * columns) * 2 + 1];

        var mapX = new float[width * height];
        var mapY = new float[width * height];
        var columnIndexes = new int[width];
        var horizontalFractions = new double[width];
        // The horizontal interval depends only on x, so it is computed once per column rather than
        // for every pixel.
        for (int x = 0; x < width; x++)
            ResolveGridInterval(x / pixelsPerMm, targetX, out columnIndexes[x], out horizontalFractions[x]);

        int outputIndex = 0;
        for (int y = 0; y < height; y++)
        {
            ResolveGridInterval(y / pixelsPerMm, targetY, out int row, out double verticalFraction);
            int nextRow = Math.Min(rows - 1, row + 1);
            for (int x = 0; x < width; x++)
            {
                int column = columnIndexes[x];
                int nextColumn = Math.Min(columns - 1, column + 1);
                double horizontalFraction = horizontalFractions[x];

                var topLeft = GetCorrectionError(configuration, row, column);
                var topRight = GetCorrectionError(configuration, row, nextColumn);
                var bottomLeft = GetCorrectionError(configuration, nextRow, column);
                var bottomRight = GetCorrectionError(configuration, nextRow, nextColumn);
                // Example: top-left 0.2 mm, top-right 0.6 mm with horizontal fraction 0.5 gives
                // 0.4 on top. A bottom value of 0 with vertical fraction 0.5 then gives errorX 0.2
                // mm, which is 0.8 pixels at 4 px/mm.
                double top = topLeft.X + (topRight.X - topLeft.X) * horizontalFraction;
                double bottom = bottomLeft.X + (bottomRight.X - bottomLeft.X) * horizontalFraction;
                double errorX = top + (bottom - top) * verticalFraction;

                top = topLeft.Y + (topRight.Y - topLeft.Y) * horizontalFraction;
                bottom = bottomLeft.Y + (bottomRight.Y - bottomLeft.Y) * horizontalFraction;
                double errorY = top + (bottom - top) * verticalFraction;

                // remap crea un campo di output: il contenuto si sposta del proprio errore
                // rilevato verso il punto desiderato del pad.
                mapX[outputIndex] = (float)(x + errorX * pixelsPerMm);
                mapY[outputIndex] = (float)(y + errorY * pixelsPerMm);
                outputIndex++;
            }
        }

        // Newly allocated Mats are continuous, so each row-major float array is copied in one
        // block. If the copy fails, both Mats are disposed before the exception is rethrown, so
        // nothing leaks.
        var mapXMat = new Mat(height, width, MatType.CV_32FC1);
        var mapYMat = new Mat(height, width, MatType.CV_32FC1);
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(mapX, 0, mapXMat.Data, mapX.Length);
            System.Runtime.InteropServices.Marshal.Copy(mapY, 0, mapYMat.Data, mapY.Length);
            return new FineCorrectionMapCache(cacheKey, width, height, mapXMat, mapYMat);
        }
        catch
        {
            mapXMat.Dispose();
            mapYMat.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds a hash of everything that shapes the maps: size, grid, calibration time and every
    /// target and error value.
    /// </summary>
    private static int BuildFineCorrectionCacheKey(int width, int height, CameraProfileConfiguration configuration)
    {
        var hash = new HashCode();
        hash.Add(width);
        hash.Add(height);
        hash.Add(configuration.AlignmentCorrectionColumns);
        hash.Add(configuration.AlignmentCorrectionRows);
        // A missing calibration time contributes 0, so profiles without one still hash
        // consistently.
        hash.Add(configuration.AlignmentCalibratedUtc?.Ticks ?? 0L);
        foreach (double value in configuration.AlignmentCorrectionTargetPointsMm)
            hash.Add(value);
        foreach (double value in configuration.AlignmentCorrectionErrorsMm)
            hash.Add(value);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Errors are stored row-major as x, y pairs. Example: with 3 columns, row 1 column 2 reads
    /// indexes (3 + 2) × 2 = 10 and 11.
    /// </summary>
    private static Point2d GetCorrectionError(CameraProfileConfiguration configuration, int row, int column)
    {
        int pair = (row * configuration.AlignmentCorrectionColumns + column) * 2;
        return new Point2d(
            configuration.AlignmentCorrectionErrorsMm[pair],
            configuration.AlignmentCorrectionErrorsMm[pair + 1]);
    }

    /// <summary>
    /// Returns the left index of the interval containing value, and the fraction across it. Example
    /// with {20, 200, 380}: 110 gives index 0, t 0.5; 10 gives 0, 0; 400 gives 1, 1. With fewer
    /// than two coordinates the result is 0, 0.
    /// </summary>
    private static void ResolveGridInterval(
        double value,
        IReadOnlyList<double> coordinates,
        out int index,
        out double t)
    {
        if (coordinates.Count < 2)
        {
            index = 0;
            t = 0;
            return;
        }
        if (value <= coordinates[0])
        {
            index = 0;
            t = 0;
            return;
        }
        if (value >= coordinates[^1])
        {
            index = coordinates.Count - 2;
            t = 1;
            return;
        }
        for (int candidate = 0; candidate < coordinates.Count - 1; candidate++)
        {
            if (value <= coordinates[candidate + 1])
            {
                index = candidate;
                // The tiny floor on the span avoids division by zero when two coordinates
                // coincide.
                double span = Math.Max(1e-9, coordinates[candidate + 1] - coordinates[candidate]);
                t = Math.Clamp((value - coordinates[candidate]) / span, 0, 1);
                return;
            }
        }
        index = coordinates.Count - 2;
        t = 1;
    }

    /// <summary>
    /// Targets are row-major, top row first. Example for 400 × 300 mm: margin = min(clamp(16.5, 8,
    /// 30), 60) = 16.5. The columns are at x 16.5, 200 and 383.5, and the rows at y 16.5, 150 and
    /// 283.5. A single row or column is centred.
    /// </summary>
    private static IReadOnlyList<Point2d> BuildRegularWorkspaceTargets(double widthMm, double heightMm, int columns, int rows)
    {
        double minimum = Math.Max(1, Math.Min(widthMm, heightMm));
        double margin = Math.Min(Math.Clamp(minimum * .055, 8, 30), minimum * .2);
        var values = new List<Point2d>(columns * rows);
        for (int row = 0; row < rows; row++)
        {
            double y = rows == 1 ? heightMm * .5 : margin + (heightMm - 2 * margin) * row / (rows - 1d);
            for (int column = 0; column < columns; column++)
            {
                double x = columns == 1 ? widthMm * .5 : margin + (widthMm - 2 * margin) * column / (columns - 1d);
                values.Add(new Point2d(x, y));
            }
        }
        return values;
    }

    private static IReadOnlyList<CalibrationSquareCandidate> DetectCalibrationSquares(
        Mat frame,
        double workspaceWidthMm,
        double workspaceHeightMm,
        double markerSideMm)
    {
        // Rileva i quadrati neri prima dai bordi, poi con una soglia adattiva.
        using var gray = ToGray(frame);
        // Canny thresholds follow scene brightness. Example: mean 120 gives low 36 and high 93.6.
        using var blurred = new Mat();
        using var edges = new Mat();
        Cv2.GaussianBlur(gray, blurred, new Size(3, 3), 0, 0, BorderTypes.Reflect101);
        double brightness = Cv2.Mean(blurred).Val0;
        double cannyLow = Math.Clamp(brightness * .30, 24, 70);
        Cv2.Canny(blurred, edges, cannyLow, Math.Clamp(cannyLow * 2.6, 70, 190), 3, true);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
        Cv2.MorphologyEx(edges, edges, MorphTypes.Close, kernel, iterations: 1);
        Cv2.FindContours(edges, out var contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);

        double pixelsPerMm = Math.Max(.5, Math.Min(frame.Width / Math.Max(1d, workspaceWidthMm), frame.Height / Math.Max(1d, workspaceHeightMm)));
        // Sizes are in pixels of this frame. Example: a 9.6 mm marker at 4 px/mm is 38.4 pixels,
        // so the accepted window runs from about 12.3 to 122.9 pixels.
        double minimumSide = markerSideMm * pixelsPerMm;
        double minimumWindowPixels = Math.Max(5, minimumSide * .32);
        double maximumWindowPixels = Math.Max(minimumWindowPixels + 2, minimumSide * 3.2);
        var squares = new List<CalibrationSquareCandidate>();
        foreach (var contour in contours)
        {
            if (contour.Length < 4) continue;
            double rawPerimeter = Cv2.ArcLength(contour, true);
            if (!double.IsFinite(rawPerimeter) || rawPerimeter < minimumWindowPixels * 2.5 || rawPerimeter > maximumWindowPixels * 6) continue;
            var approx = Cv2.ApproxPolyDP(contour, rawPerimeter * .035, true);
            // Only convex four-corner outlines count in the edge pass; the adaptive pass below
            // accepts 4 to 7 vertices.
            if (approx.Length != 4 || !Cv2.IsContourConvex(approx)) continue;
            double area = Math.Abs(Cv2.ContourArea(approx));
            if (area < minimumWindowPixels * minimumWindowPixels * .25 || area > maximumWindowPixels * maximumWindowPixels * 1.8) continue;
            var rect = Cv2.MinAreaRect(approx);
            double width = Math.Abs(rect.Size.Width);
            double height = Math.Abs(rect.Size.Height);
            double meanSide = (width + height) * .5;
            if (width < minimumWindowPixels || height < minimumWindowPixels || width > maximumWindowPixels || height > maximumWindowPixels) continue;
            double ratio = Math.Max(width, height) / Math.Max(1, Math.Min(width, height));
            if (ratio > 1.85) continue;

            var points = approx.Select(point => new Point2f(point.X, point.Y)).ToArray();
            // Sub-pixel refinement is best effort; if it throws, the unrefined vertices are used.
            try { points = Cv2.CornerSubPix(gray, points, new Size(5, 5), new Size(-1, -1), new TermCriteria(CriteriaTypes.Eps | CriteriaTypes.MaxIter, 30, .01)); }
            catch { }
            // Points 0–2 and 1–3 are opposite vertices. The crossing of a quadrilateral's
            // diagonals stays the centre of the square under perspective. If the diagonals are
            // parallel, the rotated-rectangle centre is used instead.
            if (!TryIntersectInfiniteLines(points[0], points[2], points[1], points[3], out var intersection))
                intersection = new Point2d(rect.Center.X, rect.Center.Y);
            if (intersection.X < 0 || intersection.Y < 0 || intersection.X >= frame.Width || intersection.Y >= frame.Height) continue;
            double sizeError = Math.Abs(Math.Log(Math.Max(1e-6, meanSide / Math.Max(1, minimumSide))));
            double ratioError = Math.Abs(Math.Log(Math.Max(1e-6, ratio)));
            // A lower score is better: the log error of size against the expected side, plus 1.5 ×
            // the log of the aspect ratio. Example: a side 10% too large scores about 0.095.
            squares.Add(new CalibrationSquareCandidate { Center = intersection, Score = sizeError + ratioError * 1.5 });
        }

        // Secondo passaggio con soglia adattiva.
        using var adaptive = new Mat();
        // With BinaryInv, dark marks become white foreground. The 31-pixel block compares each
        // pixel with its own neighbourhood, which tolerates uneven lighting.
        Cv2.AdaptiveThreshold(blurred, adaptive, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.BinaryInv, 31, 5);
        Cv2.MorphologyEx(adaptive, adaptive, MorphTypes.Close, kernel, iterations: 1);
        Cv2.FindContours(adaptive, out var adaptiveContours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);
        foreach (var contour in adaptiveContours)
        {
            if (contour.Length < 4) continue;
            var rect = Cv2.MinAreaRect(contour);
            double width = Math.Abs(rect.Size.Width);
            double height = Math.Abs(rect.Size.Height);
            if (width < minimumWindowPixels || height < minimumWindowPixels || width > maximumWindowPixels || height > maximumWindowPixels) continue;
            double ratio = Math.Max(width, height) / Math.Max(1, Math.Min(width, height));
            if (ratio > 1.85) continue;
            double rawPerimeter = Cv2.ArcLength(contour, true);
            var approx = Cv2.ApproxPolyDP(contour, Math.Max(1, rawPerimeter * .04), true);
            if (approx.Length is < 4 or > 7) continue;
            double area = Math.Abs(Cv2.ContourArea(contour));
            if (area < minimumWindowPixels * minimumWindowPixels * .08 || area > maximumWindowPixels * maximumWindowPixels * 1.9) continue;
            Point2d center = new(rect.Center.X, rect.Center.Y);
            // Per i quadrilateri usa l'intersezione delle diagonali rifinite.
            if (approx.Length == 4)
            {
                var refined = approx.Select(point => new Point2f(point.X, point.Y)).ToArray();
                try { refined = Cv2.CornerSubPix(gray, refined, new Size(5, 5), new Size(-1, -1), new TermCriteria(CriteriaTypes.Eps | CriteriaTypes.MaxIter, 30, .01)); }
                catch { }
                if (TryIntersectInfiniteLines(refined[0], refined[2], refined[1], refined[3], out var estimated)) center = estimated;
            }
            double meanSide = (width + height) * .5;
            double sizeError = Math.Abs(Math.Log(Math.Max(1e-6, meanSide / Math.Max(1, minimumSide))));
            double ratioError = Math.Abs(Math.Log(Math.Max(1e-6, ratio)));
            // The fixed 0.28 added here makes an edge-pass detection win over an adaptive-pass one
            // at the same place when the two are merged.
            squares.Add(new CalibrationSquareCandidate { Center = center, Score = sizeError + ratioError * 1.5 + 0.28 });
        }
        // Duplicates from the two passes within 30% of a marker side, clamped to 3–16 pixels,
        // collapse to the best-scored one.
        return MergeCalibrationCandidates(squares, Math.Clamp(minimumSide * .30, 3, 16));
    }

    /// <summary>
    /// Looks for cross-shaped marks expected at about 0.44 of the marker side. The image is
    /// thresholded at three neighbourhood sizes. Shapes are kept by their size, aspect ratio and
    /// fill of their bounding box.
    /// </summary>
    private static IReadOnlyList<CalibrationSquareCandidate> DetectCalibrationCrossCenters(
        Mat frame,
        double workspaceWidthMm,
        double workspaceHeightMm,
        double markerSideMm)
    {
        using var gray = ToGray(frame);
        using var normalized = new Mat();
        using var blurred = new Mat();
        Cv2.Normalize(gray, normalized, 0, 255, NormTypes.MinMax);
        Cv2.GaussianBlur(normalized, blurred, new Size(3, 3), 0, 0, BorderTypes.Reflect101);

        double pixelsPerMm = Math.Max(.5, Math.Min(frame.Width / Math.Max(1d, workspaceWidthMm), frame.Height / Math.Max(1d, workspaceHeightMm)));
        double expectedCross = markerSideMm * .44 * pixelsPerMm;
        double minimumPixels = Math.Max(3, expectedCross * .2);
        double maximumPixels = Math.Max(minimumPixels + 3, expectedCross * 4);
        var crosses = new List<CalibrationSquareCandidate>();
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
        // Each block size and offset pair suits a different stroke width and contrast. The three
        // passes overlap, and their duplicates are merged at the end.
        foreach (var (blockSize, offset) in new[] { (21, 3d), (31, 5d), (45, 7d) })
        {
            using var binary = new Mat();
            Cv2.AdaptiveThreshold(blurred, binary, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.BinaryInv, blockSize, offset);
            Cv2.MorphologyEx(binary, binary, MorphTypes.Close, kernel, iterations: 1);
            Cv2.Dilate(binary, binary, kernel, iterations: 1);
            Cv2.FindContours(binary, out var contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);
            foreach (var contour in contours)
            {
                if (contour.Length < 4) continue;
                var rect = Cv2.MinAreaRect(contour);
                double width = Math.Abs(rect.Size.Width);
                double height = Math.Abs(rect.Size.Height);
                if (width < minimumPixels || height < minimumPixels || width > maximumPixels || height > maximumPixels) continue;
                double ratio = Math.Max(width, height) / Math.Max(1, Math.Min(width, height));
                if (ratio > 1.95) continue;
                double boxArea = Math.Max(1, width * height);
                double fill = Math.Abs(Cv2.ContourArea(contour)) / boxArea;
                // A cross covers only part of its bounding box. Fill outside 2.5–90% rejects
                // specks and filled blocks, and the score favours fill near 24%.
                if (fill < .025 || fill > .9) continue;
                var center = new Point2d(rect.Center.X, rect.Center.Y);
                if (center.X < 0 || center.Y < 0 || center.X >= frame.Width || center.Y >= frame.Height) continue;
                double meanSide = (width + height) * .5;
                double sizeError = Math.Abs(Math.Log(Math.Max(1e-6, meanSide / Math.Max(1, expectedCross))));
                double ratioError = Math.Abs(Math.Log(Math.Max(1e-6, ratio)));
                double fillError = Math.Abs(fill - .24) * .35;
                crosses.Add(new CalibrationSquareCandidate { Center = center, Score = sizeError + ratioError * 1.25 + fillError + .1 });
            }
        }
        return MergeCalibrationCandidates(crosses, Math.Clamp(expectedCross * .55, 3, 14));
    }

    /// <summary>
    /// Candidates are taken best score first, so whenever a later candidate lies within distance of
    /// a kept one, the kept one has the lower or equal score. Candidates with no kept neighbour
    /// start a new entry.
    /// </summary>
    private static List<CalibrationSquareCandidate> MergeCalibrationCandidates(IEnumerable<CalibrationSquareCandidate> source, double distance)
    {
        var merged = new List<CalibrationSquareCandidate>();
        foreach (var candidate in source.OrderBy(item => item.Score))
        {
            int existing = merged.FindIndex(existingCandidate => Distance(existingCandidate.Center, candidate.Center) <= distance);
            if (existing < 0) merged.Add(candidate);
            else if (candidate.Score < merged[existing].Score) merged[existing] = candidate;
        }
        return merged;
    }

    /// <summary>
    /// Accepts an incomplete grid only if enough points, at least 60% and no fewer than 6, land
    /// near fitted column and row lines. They must also cover the rows, the columns and all four
    /// quadrants. Output indices are sorted, so points stay row-major.
    /// </summary>
    private static bool TrySelectPartialRegularCalibrationGrid(
        IReadOnlyList<CalibrationSquareCandidate> candidates,
        int frameWidth,
        int frameHeight,
        int columns,
        int rows,
        out PartialCalibrationGridSelection? selection)
    {
        selection = null;
        int expectedCount = columns * rows;

        // Servono almeno il 60% dei punti (minimo 6), distribuiti sull'intera griglia.
        int minimumUsefulPoints = Math.Max(6, (int)Math.Ceiling(expectedCount * 0.60));
        if (candidates.Count < minimumUsefulPoints) return false;

        var columnCenters = FitRegularAxisCenters(
            candidates.Select(item => item.Center.X),
            columns,
            frameWidth);
        var rowCenters = FitRegularAxisCenters(
            candidates.Select(item => item.Center.Y),
            rows,
            frameHeight);
        if (columnCenters is null || rowCenters is null) return false;

        double xSpacing = MedianPositiveSpacing(columnCenters);
        double ySpacing = MedianPositiveSpacing(rowCenters);
        if (!double.IsFinite(xSpacing) || !double.IsFinite(ySpacing) || xSpacing <= 2 || ySpacing <= 2)
            return false;

        // Per ogni colonna/riga previste conserva il candidato più vicino, ma accetta solo
        // un offset ragionevole. Questo tollera un punto mancante o rumoroso senza aprire la
        // porta a detection totalmente arbitrarie.
        var cells = new Dictionary<int, (CalibrationSquareCandidate Candidate, double Cost)>();
        foreach (var candidate in candidates)
        {
            int column = NearestCenter(candidate.Center.X, columnCenters);
            int row = NearestCenter(candidate.Center.Y, rowCenters);
            double xOffset = Math.Abs(candidate.Center.X - columnCenters[column]);
            double yOffset = Math.Abs(candidate.Center.Y - rowCenters[row]);
            // A candidate farther than 36% of the median spacing from its nearest line is dropped
            // instead of being forced into a cell.
            if (xOffset > xSpacing * .36 || yOffset > ySpacing * .36) continue;

            int index = row * columns + column;
            // When two candidates fall in the same cell, the one with the lower detection score
            // plus offset cost wins.
            double cost = candidate.Score + xOffset / xSpacing * .8 + yOffset / ySpacing * .8;
            if (!cells.TryGetValue(index, out var existing) || cost < existing.Cost)
                cells[index] = (candidate, cost);
        }

        if (cells.Count < minimumUsefulPoints) return false;
        var occupiedRows = cells.Keys.Select(index => index / columns).ToHashSet();
        var occupiedColumns = cells.Keys.Select(index => index % columns).ToHashSet();

        // Fino a tre righe/colonne devono essere tutte occupate; oltre ne può mancare una.
        int minimumOccupiedRows = rows <= 3 ? rows : Math.Max(2, rows - 1);
        int minimumOccupiedColumns = columns <= 3 ? columns : Math.Max(2, columns - 1);
        if (occupiedRows.Count < minimumOccupiedRows || occupiedColumns.Count < minimumOccupiedColumns)
            return false;

        // Each quadrant includes the middle row and column. In a 3 × 3 grid the centre cell
        // therefore counts toward all four quadrants.
        int middleColumn = columns / 2;
        int middleRow = rows / 2;
        bool hasTopLeft = cells.Keys.Any(index => index / columns <= middleRow && index % columns <= middleColumn);
        bool hasTopRight = cells.Keys.Any(index => index / columns <= middleRow && index % columns >= middleColumn);
        bool hasBottomLeft = cells.Keys.Any(index => index / columns >= middleRow && index % columns <= middleColumn);
        bool hasBottomRight = cells.Keys.Any(index => index / columns >= middleRow && index % columns >= middleColumn);
        if (!(hasTopLeft && hasTopRight && hasBottomLeft && hasBottomRight)) return false;

        int[] indices = cells.Keys.OrderBy(index => index).ToArray();
        var points = indices.Select(index => cells[index].Candidate.Center).ToArray();
        selection = new PartialCalibrationGridSelection
        {
            GridIndices = indices,
            ImagePoints = points,
        };
        return true;
    }

    private sealed class PartialCalibrationGridSelection
    {
        public IReadOnlyList<Point2d> ImagePoints { get; init; } = Array.Empty<Point2d>();
        public IReadOnlyList<int> GridIndices { get; init; } = Array.Empty<int>();
    }

    /// <summary>
    /// Clusters the sorted values into one-dimensional groups with a running mean. It then tries
    /// every choice of N clusters from the most populated N + 4 and keeps the choice with the
    /// lowest cost. Choices with near-equal spacing and wide span win, and well-populated clusters
    /// earn a bonus. Returns null if no choice passes.
    /// </summary>
    private static double[]? FitRegularAxisCenters(IEnumerable<double> source, int expectedCount, double dimension)
    {
        var values = source
            .Where(double.IsFinite)
            .OrderBy(value => value)
            .ToArray();
        if (values.Length < expectedCount) return null;

        // Example: a 1600-pixel axis with 3 expected centres gives 1600 / max(12, 15) ≈ 107,
        // capped at 60 pixels.
        double mergeThreshold = Math.Clamp(dimension / Math.Max(12, expectedCount * 5), 6, 60);
        var clusters = new List<AxisCluster>();
        foreach (double value in values)
        {
            var nearest = clusters.OrderBy(cluster => Math.Abs(cluster.Center - value)).FirstOrDefault();
            if (nearest is not null && Math.Abs(nearest.Center - value) <= mergeThreshold)
            {
                nearest.Center = (nearest.Center * nearest.Count + value) / (nearest.Count + 1);
                nearest.Count++;
            }
            else
            {
                clusters.Add(new AxisCluster { Center = value, Count = 1 });
            }
        }
        clusters = clusters.OrderBy(cluster => cluster.Center).ToList();
        if (clusters.Count < expectedCount) return null;

        // In passate difficili possono comparire più quadri adiacenti. Si valutano i
        // cluster più robusti e si scelgono espressamente N centri, favorendo
        // la combinazione con spaziatura più regolare.
        int selectionPoolCount = Math.Min(clusters.Count, expectedCount + 4);
        var pool = clusters
            .OrderByDescending(cluster => cluster.Count)
            .ThenBy(cluster => cluster.Center)
            .Take(selectionPoolCount)
            .OrderBy(cluster => cluster.Center)
            .ToList();
        if (pool.Count < expectedCount) return null;

        double bestCost = double.PositiveInfinity;
        double[]? bestCenters = null;
        foreach (var choices in EnumerateAxisChoices(pool, expectedCount))
        {
            var centers = choices.Select(cluster => cluster.Center).OrderBy(value => value).ToArray();
            var spacings = centers.Zip(centers.Skip(1), (a, b) => b - a).ToArray();
            if (spacings.Length == 0) continue;
            // Combinazioni con centri troppo vicini vengono respinte.
            if (spacings.Any(value => value <= mergeThreshold * 1.15))
                continue;
            double mean = spacings.Average();
            double standardDeviation = Math.Sqrt(spacings.Average(value => Math.Pow(value - mean, 2)));
            double spacingError = standardDeviation / Math.Max(1, mean);
            // Spacing error is the standard deviation over the mean. Above 0.34 the centres are
            // too uneven to be a regular grid.
            if (spacingError > .34) continue;

            double occupiedSpan = Math.Max(1, clusters[^1].Center - clusters[0].Center);
            double selectedSpan = centers[^1] - centers[0];
            // Example: centres spanning 600 of 1000 occupied pixels add (0.72 − 0.6) × 3 = 0.36.
            // Spans of 72% or more add nothing.
            double spanPenalty = Math.Max(0, .72 - selectedSpan / occupiedSpan) * 3;
            double confidenceBonus = choices.Sum(cluster => cluster.Count) * .018;
            double total = spacingError * 5 + spanPenalty - confidenceBonus;
            if (total < bestCost)
            {
                bestCost = total;
                bestCenters = centers;
            }
        }
        return bestCenters;
    }

    /// <summary>
    /// This is a mutable accumulator for a cluster's running mean centre and member count.
    /// </summary>
    private sealed class AxisCluster
    {
        public double Center { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Yields every combination of `count` clusters in source index order. The shared buffer is
    /// copied before each yield, so callers may keep the results.
    /// </summary>
    private static IEnumerable<IReadOnlyList<AxisCluster>> EnumerateAxisChoices(IReadOnlyList<AxisCluster> values, int count)
    {
        var buffer = new AxisCluster[count];
        IEnumerable<IReadOnlyList<AxisCluster>> Enumerate(int sourceIndex, int selected)
        {
            if (selected == count)
            {
                yield return buffer.ToArray();
                yield break;
            }
            int remainingNeeded = count - selected;
            for (int index = sourceIndex; index <= values.Count - remainingNeeded; index++)
            {
                buffer[selected] = values[index];
                foreach (var combination in Enumerate(index + 1, selected + 1))
                    yield return combination;
            }
        }
        return Enumerate(0, 0);
    }

    /// <summary>
    /// Example: centres 100, 400 and 700 give spacings 300 and 300, and the median is 300.
    /// Non-positive gaps are ignored, and an empty result gives NaN.
    /// </summary>
    private static double MedianPositiveSpacing(IReadOnlyList<double> centers)
    {
        double[] spacings = centers
            .Zip(centers.Skip(1), (a, b) => b - a)
            .Where(value => value > 0)
            .OrderBy(value => value)
            .ToArray();
        if (spacings.Length == 0) return double.NaN;
        int middle = spacings.Length / 2;
        return spacings.Length % 2 == 0 ? (spacings[middle - 1] + spacings[middle]) * .5 : spacings[middle];
    }

    /// <summary>
    /// Fills a residual for every grid target. An observation within 0.001 mm is copied directly.
    /// Otherwise the residual is an inverse-square-distance average of up to 6 nearest
    /// observations, with distances floored at 1 mm. Example: errors 0.4 and 0.1 at 10 and 20 mm
    /// give weights 0.01 and 0.0025, so the result is 0.34.
    /// </summary>
    public static IReadOnlyList<Point2d> InterpolateAlignmentResiduals(
        IReadOnlyList<Point2d> allWorkspaceTargets,
        IReadOnlyList<Point2d> observedWorkspaceTargets,
        IReadOnlyList<Point2d> observedResidualErrors)
    {
        if (observedWorkspaceTargets.Count != observedResidualErrors.Count || observedWorkspaceTargets.Count < 4)
            throw new InvalidOperationException("I residui osservati non sono sufficienti per costruire la correzione locale.");

        var result = new List<Point2d>(allWorkspaceTargets.Count);
        foreach (var target in allWorkspaceTargets)
        {
            int exact = -1;
            for (int index = 0; index < observedWorkspaceTargets.Count; index++)
                if (Distance(target, observedWorkspaceTargets[index]) < .001) { exact = index; break; }
            if (exact >= 0) { result.Add(observedResidualErrors[exact]); continue; }

            var nearest = observedWorkspaceTargets
                .Select((point, index) => new { point, index, distance = Distance(target, point) })
                .OrderBy(item => item.distance)
                .Take(Math.Min(6, observedWorkspaceTargets.Count))
                .ToArray();
            double totalWeight = 0, weightedX = 0, weightedY = 0;
            foreach (var item in nearest)
            {
                double weight = 1 / Math.Max(1, item.distance * item.distance);
                totalWeight += weight;
                weightedX += observedResidualErrors[item.index].X * weight;
                weightedY += observedResidualErrors[item.index].Y * weight;
            }
            result.Add(totalWeight <= 0 ? default : new Point2d(weightedX / totalWeight, weightedY / totalWeight));
        }
        return result;
    }

    /// <summary>
    /// Keeps the best 3N candidates by score and groups their Y values into `rows` clusters by
    /// iterating to means. Each row must then yield exactly `columns` evenly spaced points. The
    /// output is row-major, left to right, and empty on any failure.
    /// </summary>
    private static IReadOnlyList<Point2d> SelectRegularCalibrationGrid(
        IReadOnlyList<CalibrationSquareCandidate> candidates,
        int columns,
        int rows)
    {
        int expectedCount = columns * rows;
        if (candidates.Count < expectedCount) return Array.Empty<Point2d>();

        var best = candidates
            .OrderBy(item => item.Score)
            .Take(Math.Min(candidates.Count, expectedCount * 3))
            .ToList();
        double[] rowCenters = InitializeClusterCenters(best.Select(item => item.Center.Y).ToArray(), rows);
        var assignments = new int[best.Count];
        // This is one-dimensional k-means with at most 18 rounds. It stops early once no centre
        // moves more than 0.05 pixels.
        for (int iteration = 0; iteration < 18; iteration++)
        {
            for (int index = 0; index < best.Count; index++)
                assignments[index] = NearestCenter(best[index].Center.Y, rowCenters);

            bool changed = false;
            for (int row = 0; row < rows; row++)
            {
                var members = best
                    .Where((_, index) => assignments[index] == row)
                    .Select(item => item.Center.Y)
                    .ToArray();
                if (members.Length == 0) continue;
                double mean = members.Average();
                changed |= Math.Abs(mean - rowCenters[row]) > .05;
                rowCenters[row] = mean;
            }
            // Sorting after every round keeps row index 0 at the top, so the output stays ordered
            // top to bottom.
            Array.Sort(rowCenters);
            if (!changed) break;
        }

        var result = new List<Point2d>(expectedCount);
        for (int row = 0; row < rows; row++)
        {
            var rowCandidates = best
                .Where(item => NearestCenter(item.Center.Y, rowCenters) == row)
                .OrderBy(item => item.Center.X)
                .ToList();
            if (rowCandidates.Count < columns) return Array.Empty<Point2d>();
            var selected = SelectMostRegularRow(rowCandidates, columns);
            if (selected.Count != columns) return Array.Empty<Point2d>();
            result.AddRange(selected.OrderBy(item => item.Center.X).Select(item => item.Center));
        }
        return result.Count == expectedCount ? result : Array.Empty<Point2d>();
    }

    /// <summary>
    /// Tries each contiguous run of `columns` to `columns` + 2 candidates in X order, and every way
    /// of dropping the surplus from it. The score is 4 × the relative spacing spread plus the mean
    /// detection score, and the lowest wins.
    /// </summary>
    private static IReadOnlyList<CalibrationSquareCandidate> SelectMostRegularRow(
        IReadOnlyList<CalibrationSquareCandidate> rowCandidates,
        int columns)
    {
        if (rowCandidates.Count == columns) return rowCandidates;
        double bestScore = double.PositiveInfinity;
        List<CalibrationSquareCandidate>? best = null;
        int maximumWindow = Math.Min(rowCandidates.Count, columns + 2);
        for (int count = columns; count <= maximumWindow; count++)
        {
            for (int start = 0; start + count <= rowCandidates.Count; start++)
            {
                var orderedWindow = rowCandidates.Skip(start).Take(count).ToList();
                foreach (var window in EnumerateRowChoices(orderedWindow, columns))
                {
                    var spacings = window.Zip(window.Skip(1), (a, b) => b.Center.X - a.Center.X).ToArray();
                    if (spacings.Length == 0) continue;
                    // Spaziature nulle o quasi indicano candidati duplicati.
                    if (spacings.Any(value => value <= 1d)) continue;
                    double mean = spacings.Average();
                    double stdDev = Math.Sqrt(spacings.Average(value => Math.Pow(value - mean, 2)));
                    double score = (stdDev / Math.Max(1, mean)) * 4 + window.Average(candidate => candidate.Score);
                    if (score < bestScore) { bestScore = score; best = window; }
                }
            }
        }
        return best ?? (IReadOnlyList<CalibrationSquareCandidate>)Array.Empty<CalibrationSquareCandidate>();
    }

    /// <summary>
    /// Yields subsets of exactly `count` by leaving out zero, one or two items, each pair at most
    /// once. Inputs longer than count + 2 yield nothing; the caller caps window size to match.
    /// </summary>
    private static IEnumerable<List<CalibrationSquareCandidate>> EnumerateRowChoices(
        IReadOnlyList<CalibrationSquareCandidate> values,
        int count)
    {
        if (values.Count == count)
        {
            yield return values.ToList();
            yield break;
        }
        for (int omitted = 0; omitted < values.Count; omitted++)
        {
            var once = values.Where((_, index) => index != omitted).ToList();
            if (once.Count == count) yield return once;
            else if (once.Count == count + 1)
            {
                for (int omittedSecond = omitted; omittedSecond < once.Count; omittedSecond++)
                {
                    var nested = once.Where((_, index) => index != omittedSecond).ToList();
                    if (nested.Count == count) yield return nested;
                }
            }
        }
    }

    /// <summary>
    /// Seeds centres at evenly spaced quantiles of the sorted values. Example: 9 values and 3
    /// centres take sorted indexes 1, 4 and 7. The array passed in is sorted in place.
    /// </summary>
    private static double[] InitializeClusterCenters(double[] values, int count)
    {
        Array.Sort(values);
        var centers = new double[count];
        for (int index = 0; index < count; index++)
        {
            int sampleIndex = Math.Clamp((int)Math.Floor((index + .5) * values.Length / count), 0, values.Length - 1);
            centers[index] = values[sampleIndex];
        }
        return centers;
    }

    /// <summary>
    /// On a tie the lower index wins, and an empty list gives 0.
    /// </summary>
    private static int NearestCenter(double value, IReadOnlyList<double> centers)
    {
        int best = 0;
        double distance = double.PositiveInfinity;
        for (int index = 0; index < centers.Count; index++)
        {
            double current = Math.Abs(value - centers[index]);
            if (current < distance) { distance = current; best = index; }
        }
        return best;
    }

    /// <summary>
    /// Intersects the infinite lines through a1–a2 and b1–b2 using the determinant form. Parallel
    /// or near-parallel lines, with a denominator under 1e-9, return false.
    /// </summary>
    private static bool TryIntersectInfiniteLines(Point2f a1, Point2f a2, Point2f b1, Point2f b2, out Point2d intersection)
    {
        double x1 = a1.X, y1 = a1.Y, x2 = a2.X, y2 = a2.Y, x3 = b1.X, y3 = b1.Y, x4 = b2.X, y4 = b2.Y;
        double denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
        if (Math.Abs(denominator) < 1e-9) { intersection = default; return false; }
        double a = x1 * y2 - y1 * x2;
        double b = x3 * y4 - y3 * x4;
        intersection = new Point2d(
            (a * (x3 - x4) - (x1 - x2) * b) / denominator,
            (a * (y3 - y4) - (y1 - y2) * b) / denominator);
        return double.IsFinite(intersection.X) && double.IsFinite(intersection.Y);
    }

    private static double Distance(Point2d a, Point2d b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Sharpness is the variance of the Laplacian, so blur lowers it. Brightness is the mean grey
    /// level.
    /// </summary>
    public static CameraImageQuality AnalyzeImageQuality(Mat frame)
    {
        using var gray = ToGray(frame);
        using var laplacian = new Mat();
        Cv2.Laplacian(gray, laplacian, MatType.CV_64FC1, 1, 1, 0, BorderTypes.Reflect101);
        Cv2.MeanStdDev(laplacian, out _, out Scalar deviation);
        return new CameraImageQuality
        {
            MeanBrightness = Cv2.Mean(gray).Val0,
            SharpnessVariance = deviation.Val0 * deviation.Val0,
        };
    }

    /// <summary>
    /// Draws 10 × 7 squares of 120 pixels inside a 120-pixel white margin. Squares whose row plus
    /// column is even are black, so the top-left square is black. This gives the 9 × 6 inner
    /// corners that detection expects.
    /// </summary>
    public static Mat CreatePrintableChessboard()
    {
        const int Cell = 120;
        int squaresX = ChessboardInnerCorners.Width + 1;
        int squaresY = ChessboardInnerCorners.Height + 1;
        var board = new Mat(squaresY * Cell + 240, squaresX * Cell + 240, MatType.CV_8UC3, Scalar.White);
        for (int row = 0; row < squaresY; row++)
            for (int column = 0; column < squaresX; column++)
            {
                if ((row + column) % 2 != 0) continue;
                var rectangle = new Rect(120 + column * Cell, 120 + row * Cell, Cell, Cell);
                Cv2.Rectangle(board, rectangle, Scalar.Black, -1);
            }
        Cv2.PutText(board, "VECTORFORGE - CALIBRAZIONE OTTICA 9 x 6", new Point(120, 58), HersheyFonts.HersheySimplex, .9, new Scalar(35, 35, 35), 2, LineTypes.AntiAlias);
        return board;
    }

    public static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(Mat frame)
    {
        if (frame is null || frame.Empty()) throw new ArgumentException("Immagine vuota.", nameof(frame));
        using var output = new Mat();
        // Every input is normalized to four-channel BGRA, so the byte layout always matches
        // Bgra32.
        if (frame.Channels() == 4) frame.CopyTo(output);
        else if (frame.Channels() == 3) Cv2.CvtColor(frame, output, ColorConversionCodes.BGR2BGRA);
        else Cv2.CvtColor(frame, output, ColorConversionCodes.GRAY2BGRA);

        // The freshly produced BGRA Mat is continuous, so a stride of width × 4 covers one row
        // exactly. Freezing makes the bitmap read-only and usable from other threads.
        int stride = output.Width * 4;
        byte[] pixels = new byte[stride * output.Height];
        System.Runtime.InteropServices.Marshal.Copy(output.Data, pixels, 0, pixels.Length);
        var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
            output.Width,
            output.Height,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            pixels,
            stride);
        bitmap.Freeze();
        return bitmap;
    }

    public static SkiaSharp.SKBitmap ToSkBitmap(Mat frame)
    {
        if (frame is null || frame.Empty()) throw new ArgumentException("Immagine vuota.", nameof(frame));
        using var output = new Mat();
        if (frame.Channels() == 4) frame.CopyTo(output);
        else if (frame.Channels() == 3) Cv2.CvtColor(frame, output, ColorConversionCodes.BGR2BGRA);
        else Cv2.CvtColor(frame, output, ColorConversionCodes.GRAY2BGRA);

        var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(output.Width, output.Height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
        try
        {
            // The checked multiply throws on sizes too large for an int. On any failure the
            // unmanaged bitmap is disposed before the exception is rethrown.
            int length = checked(output.Width * output.Height * 4);
            byte[] pixels = new byte[length];
            System.Runtime.InteropServices.Marshal.Copy(output.Data, pixels, 0, length);
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), length);
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Nove bersagli sul pad (angoli, centri dei bordi e centro), a un margine
    /// proporzionale alla dimensione minore dell'area di lavoro.
    /// </summary>
    public static IReadOnlyList<Point2d> BuildWorkspaceAlignmentTargets(double widthMm, double heightMm)
    {
        double minimum = Math.Max(1, Math.Min(widthMm, heightMm));
        double margin = Math.Min(Math.Clamp(minimum * .09, 5, 38), minimum * .25);
        double[] targetX = { margin, widthMm * .5, widthMm - margin };
        double[] targetY = { margin, heightMm * .5, heightMm - margin };
        var result = new List<Point2d>(9);
        foreach (double y in targetY)
            foreach (double x in targetX)
                result.Add(new Point2d(x, y));
        return result;
    }

    /// <summary>
    /// Flattens row-major, which is the same order CreateMatrix and ToMatrix read back.
    /// </summary>
    public static double[] Flatten(double[,] matrix)
    {
        var result = new double[matrix.GetLength(0) * matrix.GetLength(1)];
        int index = 0;
        for (int row = 0; row < matrix.GetLength(0); row++)
            for (int column = 0; column < matrix.GetLength(1); column++)
                result[index++] = matrix[row, column];
        return result;
    }

    /// <summary>
    /// Corners are one square unit apart, with x running along the 9-corner width. CalibrateCamera
    /// then reports intrinsics independent of the printed square size.
    /// </summary>
    private static Point3f[] BuildChessboardObjectPoints()
    {
        var points = new List<Point3f>(ChessboardInnerCorners.Width * ChessboardInnerCorners.Height);
        for (int row = 0; row < ChessboardInnerCorners.Height; row++)
            for (int column = 0; column < ChessboardInnerCorners.Width; column++)
                points.Add(new Point3f(column, row, 0));
        return points.ToArray();
    }

    /// <summary>
    /// The centre is normalized to image size, and the span is the bounding-box diagonal over the
    /// image diagonal. The angle is the principal axis of the point cloud, within −90° to 90°.
    /// Using the cloud tolerates missing markers, since no fixed corner has to be present.
    /// </summary>
    private static ChessboardPoseDescriptor DescribeCalibrationPattern(
        IReadOnlyList<Point2f> corners,
        Size imageSize)
    {
        double centerX = corners.Average(point => point.X) / Math.Max(1, imageSize.Width);
        double centerY = corners.Average(point => point.Y) / Math.Max(1, imageSize.Height);
        double minimumX = corners.Min(point => point.X);
        double maximumX = corners.Max(point => point.X);
        double minimumY = corners.Min(point => point.Y);
        double maximumY = corners.Max(point => point.Y);
        double span = Math.Sqrt(Math.Pow(maximumX - minimumX, 2) + Math.Pow(maximumY - minimumY, 2)) /
                      Math.Sqrt(Math.Pow(imageSize.Width, 2) + Math.Pow(imageSize.Height, 2));

        // Angolo dell'asse principale della nuvola dei marcatori, in gradi.
        double meanX = corners.Average(point => point.X);
        double meanY = corners.Average(point => point.Y);
        double covarianceXx = 0, covarianceYy = 0, covarianceXy = 0;
        foreach (var corner in corners)
        {
            double dx = corner.X - meanX;
            double dy = corner.Y - meanY;
            covarianceXx += dx * dx;
            covarianceYy += dy * dy;
            covarianceXy += dx * dy;
        }
        // For an axis-aligned cloud wider than tall, the X variance dominates and the angle is 0.
        // A tall cloud gives 90°.
        double angle = 0.5 * Math.Atan2(2 * covarianceXy, covarianceXx - covarianceYy) * 180 / Math.PI;
        return new ChessboardPoseDescriptor(centerX, centerY, span, angle);
    }

    /// <summary>
    /// Span comes from the first to the last corner. Tilt comes from the first corner row, so the
    /// angle can take any value in −180° to 180°.
    /// </summary>
    private static ChessboardPoseDescriptor DescribeChessboard(IReadOnlyList<Point2f> corners, Size imageSize)
    {
        double centerX = corners.Average(point => point.X) / Math.Max(1, imageSize.Width);
        double centerY = corners.Average(point => point.Y) / Math.Max(1, imageSize.Height);
        var topLeft = corners[0];
        var topRight = corners[ChessboardInnerCorners.Width - 1];
        var bottomRight = corners[^1];
        double span = Math.Sqrt(Math.Pow(bottomRight.X - topLeft.X, 2) + Math.Pow(bottomRight.Y - topLeft.Y, 2)) /
                      Math.Sqrt(Math.Pow(imageSize.Width, 2) + Math.Pow(imageSize.Height, 2));
        double angle = Math.Atan2(topRight.Y - topLeft.Y, topRight.X - topLeft.X) * 180 / Math.PI;
        return new ChessboardPoseDescriptor(centerX, centerY, span, angle);
    }

    /// <summary>
    /// Wraps an angle into −180° to 180°. Example: 350 becomes −10.
    /// </summary>
    private static double NormalizeAngle(double angle)
    {
        while (angle > 180) angle -= 360;
        while (angle < -180) angle += 360;
        return angle;
    }

    /// <summary>
    /// Always returns a new Mat that the caller must dispose, including for input that is already
    /// single-channel.
    /// </summary>
    private static Mat ToGray(Mat frame)
    {
        if (frame.Channels() == 1) return frame.Clone();
        var gray = new Mat();
        Cv2.CvtColor(frame, gray, frame.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        return gray;
    }

    /// <summary>
    /// Fills a 64-bit float matrix row-major, and throws when the value count does not match the
    /// shape.
    /// </summary>
    private static Mat CreateMatrix(IReadOnlyList<double> values, int rows, int columns)
    {
        if (values.Count != rows * columns) throw new InvalidOperationException("Matrice di calibrazione incompleta.");
        var result = new Mat(rows, columns, MatType.CV_64FC1);
        int index = 0;
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
                result.Set(row, column, values[index++]);
        return result;
    }

    private static double[,] ToMatrix(IReadOnlyList<double> values, int rows, int columns)
    {
        if (values.Count != rows * columns) throw new InvalidOperationException("Matrice di calibrazione incompleta.");
        var result = new double[rows, columns];
        int index = 0;
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
                result[row, column] = values[index++];
        return result;
    }

    /// <summary>
    /// Reads the matrix as 64-bit floats, which is the element type FindHomography and Inv produce
    /// here.
    /// </summary>
    private static double[] ReadMatrix(Mat matrix, int rows, int columns)
    {
        var result = new double[rows * columns];
        int index = 0;
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
                result[index++] = matrix.Get<double>(row, column);
        return result;
    }

    /// <summary>
    /// Applies a row-major 3×3 homography with projective division. When the denominator is nearly
    /// zero the result is NaN, and callers turn that into errors.
    /// </summary>
    private static Point2d TransformPoint(Point2d point, IReadOnlyList<double> homography)
    {
        double denominator = homography[6] * point.X + homography[7] * point.Y + homography[8];
        if (Math.Abs(denominator) < 1e-12) return new Point2d(double.NaN, double.NaN);
        return new Point2d(
            (homography[0] * point.X + homography[1] * point.Y + homography[2]) / denominator,
            (homography[3] * point.X + homography[4] * point.Y + homography[5]) / denominator);
    }

    /// <summary>
    /// Owns the two remap maps together with the key and size they were built for. Dispose releases
    /// both.
    /// </summary>
    private sealed class FineCorrectionMapCache : IDisposable
    {
        public FineCorrectionMapCache(int key, int width, int height, Mat mapX, Mat mapY)
        {
            Key = key;
            Width = width;
            Height = height;
            MapX = mapX;
            MapY = mapY;
        }

        public int Key { get; }
        public int Width { get; }
        public int Height { get; }
        public Mat MapX { get; }
        public Mat MapY { get; }

        public void Dispose()
        {
            MapX.Dispose();
            MapY.Dispose();
        }
    }

    /// <summary>
    /// A detected reference centre with a quality score; lower scores are better throughout merging
    /// and grid selection.
    /// </summary>
    private sealed class CalibrationSquareCandidate
    {
        public Point2d Center { get; init; }
        public double Score { get; init; }
    }
}
