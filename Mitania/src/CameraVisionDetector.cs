/*
 * Finds objects lying on a rectified, top-down image of a workspace whose size in millimetres is
 * known, and reports each object's outline, centre, size, angle, area and interior holes in
 * millimetres. Detect blurs the frame and picks the best-scoring of several candidate foreground
 * masks. It lets Canny edges fill gaps only along that mask's perimeter, rebuilds solid shapes,
 * and may swap in a stricter brightness-core mask before tracing contours. Each outer contour then
 * passes area, size, border-contact and shape gates, and a suitable direct hole can give it a
 * pointing direction. Survivors are de-duplicated, ordered top-to-bottom then left-to-right,
 * capped at 100 and numbered from 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using OpenCvSharp;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = OpenCvSharp.Size;

namespace Mitania;

/// <summary>
/// Holds no fields; every method works only on its arguments and on the Mats it creates, so
/// separate calls share no state held by this class.
/// </summary>
internal static class CameraVisionDetector
{
    /// <summary>
    /// Runs the whole pipeline on one frame. The input frame and the optional background reference
    /// are only read. Intermediate Mats are released through using declarations and the finally
    /// block, and the result carries plain millimetre geometry rather than image data. The
    /// background reference is used only when it has the same pixel width and height as the frame;
    /// otherwise detection relies on the reference-free candidates.
    /// </summary>
    public static CameraVisionDetectionResult Detect(
        Mat rectifiedWorkspaceFrame,
        double workspaceWidthMm,
        double workspaceHeightMm,
        CameraVisionDetectionSettings? sourceSettings = null,
        Mat? backgroundReference = null)
    {
        ArgumentNullException.ThrowIfNull(rectifiedWorkspaceFrame);
        if (rectifiedWorkspaceFrame.Empty())
            throw new ArgumentException("Il fotogramma rettificato è vuoto.", nameof(rectifiedWorkspaceFrame));
        if (!double.IsFinite(workspaceWidthMm) || !double.IsFinite(workspaceHeightMm) ||
            workspaceWidthMm <= 0 || workspaceHeightMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(workspaceWidthMm), "L'area macchina non è valida.");

        var settings = sourceSettings ?? new CameraVisionDetectionSettings();
        // Example: a setting of 1.2 becomes 0.95 and NaN becomes 0.55. Higher sensitivity lowers
        // most thresholds below and widens the closing kernel.
        var sensitivity = double.IsFinite(settings.Sensitivity) ? Math.Clamp(settings.Sensitivity, 0.15, 0.95) : 0.55;
        // The upper bound is the shorter workspace side, so on a 200 × 150 mm workspace a 500 mm
        // setting becomes 150 mm; a non-finite value becomes 12 mm.
        var minimumObjectSizeMm = double.IsFinite(settings.MinimumObjectSizeMm)
            ? Math.Clamp(settings.MinimumObjectSizeMm, 3, Math.Min(workspaceWidthMm, workspaceHeightMm))
            : 12.0;

        // EnsureBgr returns a new three-channel Mat, so the caller's frame is not modified by the
        // steps below.
        using var bgr = EnsureBgr(rectifiedWorkspaceFrame);
        using var blurredColor = new Mat();
        using var unblurredGray = new Mat();
        using var gray = new Mat();

        // The colour image is blurred once and its gray version is blurred a second time. As a
        // result gray, which is used for Canny and the brightness masks, is smoother than
        // blurredColor, which is used for the Lab comparisons. The Mat named unblurredGray is
        // already derived from the blurred colour image.
        Cv2.GaussianBlur(bgr, blurredColor, new Size(5, 5), 0, 0, BorderTypes.Reflect101);
        Cv2.CvtColor(blurredColor, unblurredGray, ColorConversionCodes.BGR2GRAY);
        Cv2.GaussianBlur(unblurredGray, gray, new Size(5, 5), 0, 0, BorderTypes.Reflect101);

        // The scale factors map pixels to millimetres separately per axis. Example: a 1000 × 600
        // px frame of a 500 × 300 mm workspace gives 2 px/mm on both axes. Most kernel sizes below
        // scale with averagePixelsPerMm.
        var pixelsPerMmX = bgr.Width / workspaceWidthMm;
        var pixelsPerMmY = bgr.Height / workspaceHeightMm;
        var averagePixelsPerMm = (pixelsPerMmX + pixelsPerMmY) * .5;
        // The smallest contour area worth keeping is 10% of the minimum size squared, converted to
        // pixels, and never below 28 px. Example: 12 mm at 2 px/mm gives 12·12·2·2·0.10 = 57.6 px;
        // 5 mm at 1 px/mm gives 2.5, which is raised to 28.
        var minimumAreaPx = Math.Max(28, minimumObjectSizeMm * minimumObjectSizeMm * pixelsPerMmX * pixelsPerMmY * .10);

        // Returns a new mask owned here and released in the finally block below. It also reports
        // which candidate won (detectionMode) and whether that was the empty-plane comparison.
        var foreground = BuildIlluminationStableForegroundMask(
            blurredColor,
            gray,
            backgroundReference,
            sensitivity,
            averagePixelsPerMm,
            minimumAreaPx,
            out var detectionMode,
            out var usedBackgroundReference);
        try
        {
            // Canny thresholds follow image brightness and sensitivity. Example: mean gray 120 and
            // sensitivity 0.55 give low = (0.52 − 0.099)·120 ≈ 50.5 and high ≈ 116.2. A dark image
            // with mean 40 is treated as 72, so the thresholds do not collapse.
            var imageAverage = Cv2.Mean(gray).Val0;
            var cannyLow = Math.Clamp((.52 - sensitivity * .18) * Math.Max(72, imageAverage), 22, 86);
            var cannyHigh = Math.Clamp(cannyLow * 2.3, 66, 210);
            using var cannyEdges = new Mat();
            // The last argument selects the L2 gradient magnitude, and 3 is the Sobel aperture.
            Cv2.Canny(gray, cannyEdges, cannyLow, cannyHigh, 3, true);
            // Edges are kept only in a band around the foreground outline, so Canny lines from
            // texture far from any mask blob are not added.
            using var edges = BuildEdgeConstrainedMask(foreground, cannyEdges, averagePixelsPerMm);
            // Closing bridges small gaps left between the mask and its edges. Example: at 10 px/mm
            // and sensitivity 0.55 the size is round(10·0.596) = 6, made odd to 7; at 2 px/mm it
            // rounds to 1 and is clamped to 3.
            var closeSize = MakeOdd(Math.Clamp((int)Math.Round(averagePixelsPerMm * (.42 + sensitivity * .32)), 3, 11));
            using var closeKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(closeSize, closeSize));
            Cv2.MorphologyEx(edges, edges, MorphTypes.Close, closeKernel);

            // A small opening of 3 or 5 px removes specks that the closing may have attached.
            var openSize = MakeOdd(Math.Clamp((int)Math.Round(averagePixelsPerMm * .24), 3, 5));
            using var openKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(openSize, openSize));
            Cv2.MorphologyEx(edges, edges, MorphTypes.Open, openKernel);
            // Fills each traced outer shape and carves only sizeable, reasonably round holes back
            // in.
            using var solidObjectMask = RebuildSolidObjectMask(edges, averagePixelsPerMm, minimumAreaPx);
            // Built independently from the gray image rather than from the foreground mask; it
            // only competes with solidObjectMask for the final mask.
            using var tightObjectMask = BuildTightObjectMask(
                gray,
                sensitivity,
                averagePixelsPerMm,
                minimumAreaPx,
                out var tightDetectionMode);
            // Returns one of the two masks as a new Mat and rewrites detectionMode when the tight
            // mask wins. Both source masks are still disposed by their using declarations.
            using var detectionMask = ChooseFinalDetectionMask(
                solidObjectMask,
                tightObjectMask,
                minimumAreaPx,
                tightDetectionMode,
                ref detectionMode);

            // Tree retrieval keeps the parent/child links that ExtractDirectHoles needs to find an
            // object's holes. ApproxNone keeps every boundary pixel for area and moments.
            Cv2.FindContours(detectionMask, out var contours, out var hierarchy, RetrievalModes.Tree, ContourApproximationModes.ApproxNone);
            var workspaceArea = workspaceWidthMm * workspaceHeightMm;
            var candidates = new List<CameraVisionObject>();
            for (var index = 0; index < contours.Length; index++)
            {
                // Only outer contours become objects; nested contours are reached later as holes.
                // The length check guards against a hierarchy that does not line up with the
                // contour list.
                if (hierarchy.Length == contours.Length && hierarchy[index].Parent >= 0)
                    continue;

                var contour = contours[index];
                if (contour.Length < 4)
                    continue;

                // Non-finite or undersized areas are dropped before any of the more expensive
                // geometry below runs.
                var areaPx = Math.Abs(Cv2.ContourArea(contour));
                if (!double.IsFinite(areaPx) || areaPx < minimumAreaPx)
                    continue;

                // The rotated minimum rectangle gives size and angle. Its width is scaled with the
                // X resolution and its height with the Y resolution.
                var minimumRectangle = Cv2.MinAreaRect(contour);
                var rawWidthMm = minimumRectangle.Size.Width / pixelsPerMmX;
                var rawHeightMm = minimumRectangle.Size.Height / pixelsPerMmY;
                if (!double.IsFinite(rawWidthMm) || !double.IsFinite(rawHeightMm) || rawWidthMm <= 0 || rawHeightMm <= 0)
                    continue;

                // A shape covering more than 82% of the workspace area is skipped, so a blob
                // spanning nearly the whole plane never becomes an object. Example: on a 500 × 300
                // mm workspace anything above 123,000 mm² is skipped.
                var areaMm2 = areaPx / Math.Max(1e-9, pixelsPerMmX * pixelsPerMmY);
                if (areaMm2 > workspaceArea * .82)
                    continue;

                // Normalises the rectangle so width is the longer side and the angle lies in [−90,
                // 90).
                CanonicalizeRotatedRectangle(rawWidthMm, rawHeightMm, minimumRectangle.Angle, out var widthMm, out var heightMm, out var angleDegrees);
                var minimumRectangleArea = Math.Max(1, minimumRectangle.Size.Width * minimumRectangle.Size.Height);
                // Fraction of the rotated rectangle covered by the contour: about 1 for a
                // rectangle, about 0.785 for a circle, and lower for L-shapes.
                var rectangleFill = Math.Clamp(areaPx / minimumRectangleArea, 0, 1);
                // The gate uses both the rectangle and the fill ratio; PassesVisionSizeGate has
                // two acceptance paths.
                if (!PassesVisionSizeGate(widthMm, heightMm, areaMm2, rectangleFill, minimumObjectSizeMm))
                    continue;

                // Counts the image sides that lie within 2 px of the contour's bounding box. One
                // side is allowed, so an object cut by one edge survives. A blob touching two
                // sides, such as a corner patch or a band across the frame, is dropped.
                var boundingRect = Cv2.BoundingRect(contour);
                var touchingPaperCount = 0;
                if (boundingRect.Left <= 2) touchingPaperCount++;
                if (boundingRect.Top <= 2) touchingPaperCount++;
                if (boundingRect.Right >= bgr.Width - 2) touchingPaperCount++;
                if (boundingRect.Bottom >= bgr.Height - 2) touchingPaperCount++;
                if (touchingPaperCount >= 2)
                    continue;

                // approximatedContour serves only as a vertex count, for the check below and for
                // hasUnambiguousRectangle. Its tolerance is 0.6% of the perimeter, at least 1 px.
                var perimeterPx = Cv2.ArcLength(contour, true);
                var approximationEpsilon = Math.Max(1, perimeterPx * .006);
                var approximatedContour = Cv2.ApproxPolyDP(contour, approximationEpsilon, true);
                if (approximatedContour.Length < 3)
                    continue;
                // The coarser of the two simplifications feeds ContourMm. Its tolerance is the
                // larger of 0.72 mm in pixels and 0.35% of the perimeter. Example: 4 px/mm and an
                // 800 px perimeter give max(2.88, 2.8) = 2.88 px.
                var holeExtractionEpsilon = Math.Max(1, Math.Max(
                    averagePixelsPerMm * .72,
                    perimeterPx * .0035));
                var holeExtractionContour = Cv2.ApproxPolyDP(contour, holeExtractionEpsilon, true);
                // A finer simplification feeds RegistrationContourMm: max(0.28 mm in pixels, 0.15%
                // of the perimeter), at least 0.75 px. Example: 4 px/mm and an 800 px perimeter
                // give max(1.12, 1.2) = 1.2 px.
                var smoothingEpsilon = Math.Max(0.75, Math.Max(
                    averagePixelsPerMm * .28,
                    perimeterPx * .0015));
                var smoothedContour = Cv2.ApproxPolyDP(contour, smoothingEpsilon, true);

                // If simplification leaves fewer than three points, the raw contour is used
                // instead so that a polygon can still be formed.
                var sourceContourMm = ConvertContourToMillimeters(
                    holeExtractionContour.Length >= 3 ? holeExtractionContour : contour,
                    pixelsPerMmX,
                    pixelsPerMmY,
                    workspaceWidthMm,
                    workspaceHeightMm);
                var sourceRegistrationContourMm = ConvertContourToMillimeters(
                    smoothedContour.Length >= 3 ? smoothedContour : contour,
                    pixelsPerMmX,
                    pixelsPerMmY,
                    workspaceWidthMm,
                    workspaceHeightMm);
                // The arguments are the target point spacing and the smoothing radius in
                // millimetres. The registration contour keeps finer spacing and a smaller radius.
                var contourMm = SmoothClosedContour(sourceContourMm, .55, .65);
                var registrationContourMm = SmoothClosedContour(sourceRegistrationContourMm, .35, .55);
                if (contourMm.Count < 3 || registrationContourMm.Count < 3)
                    continue;

                // Bounds come from the smoothed outline, and objects narrower than 2 mm on either
                // axis are skipped.
                var boundsMm = GetBounds(contourMm);
                if (boundsMm.IsEmpty || boundsMm.Width < 2 || boundsMm.Height < 2)
                    continue;

                // The centre is the area centroid from image moments; a degenerate zero-area
                // contour uses the rotated rectangle centre instead. The result is clamped into
                // the workspace.
                var moments = Cv2.Moments(contour);
                var centerX = Math.Abs(moments.M00) > 1e-6 ? moments.M10 / moments.M00 : minimumRectangle.Center.X;
                var centerY = Math.Abs(moments.M00) > 1e-6 ? moments.M01 / moments.M00 : minimumRectangle.Center.Y;
                var centerMm = new Point(
                    Math.Clamp(centerX / pixelsPerMmX, 0, workspaceWidthMm),
                    Math.Clamp(centerY / pixelsPerMmY, 0, workspaceHeightMm));

                // Holes are searched only among this contour's direct children in the tree
                // hierarchy.
                var directHoles = ExtractDirectHoles(
                    index,
                    contour,
                    contours,
                    hierarchy,
                    pixelsPerMmX,
                    pixelsPerMmY,
                    workspaceWidthMm,
                    workspaceHeightMm,
                    areaMm2);
                // Returns null when no hole is off-centre, small and round enough; the object then
                // has no directed orientation.
                var orientationHole = SelectOrientationHole(directHoles, centerMm, widthMm, heightMm, areaMm2);

                // A direct hole is an object-specific orientation key. Never
                // fall back to the full minimal rectangle ambiguity gate: that
                // can erase non-square/non-rectangular holes such as stars,
                // triangles, ellipses and polygons.
                bool hasDirectedOrientation = orientationHole != null;
                // The directed angle points from the orientation hole to the object centre, in
                // degrees normalised to (−180, 180], with Y growing downward as in the image.
                // Example: a hole at (10, 20) mm and a centre at (30, 20) mm give 0°; a hole
                // directly below the centre (larger Y) gives −90°.
                var orientationAngle = hasDirectedOrientation
                    ? NormalizeDirectedAngle(
                        Math.Atan2(
                            centerMm.Y - orientationHole!.CenterMm.Y,
                            centerMm.X - orientationHole.CenterMm.X) * 180.0 /
                        Math.PI)
                    : 0.0;

                // Hole areas are subtracted from the outer area, and the floor of 0.001 mm² keeps
                // the later ratios positive.
                var netAreaMm2 = Math.Max(0.001, areaMm2 - directHoles.Sum(hole => hole.AreaMm2));
                var netFillRatio = Math.Clamp(netAreaMm2 * pixelsPerMmX * pixelsPerMmY / minimumRectangleArea, 0, 1);
                // The rectangle angle is trusted only for elongated shapes (short side divided by
                // long side below 0.9) with at most 20 simplified vertices. Example: 40 × 30 mm
                // gives 0.75 and qualifies; 40 × 38 mm gives 0.95 and does not.
                var hasUnambiguousRectangle = Math.Min(widthMm, heightMm) / Math.Max(widthMm, heightMm) < .9 &&
                                              approximatedContour.Length <= 20;
                var hasReliableOrientation = hasDirectedOrientation || hasUnambiguousRectangle;
                // Confidence starts at 0.38, adds up to 0.42 for net fill and up to 0.20 as the
                // net area approaches 1200 mm². Example: fill 0.8 and 600 mm² give 0.38 + 0.336 +
                // 0.10 = 0.816.
                var confidence = Math.Clamp(0.38 + netFillRatio * .42 + Math.Min(1, netAreaMm2 / 1200) * .20, 0, 1);
                // AngleDegrees is the directed hole angle when there is one. Otherwise it is the
                // canonical rectangle angle when the rectangle is unambiguous, and 0 in every
                // other case.
                candidates.Add(new CameraVisionObject
                {
                    CenterMm = centerMm,
                    WidthMm = widthMm,
                    HeightMm = heightMm,
                    AngleDegrees = hasDirectedOrientation
                        ? orientationAngle
                        : hasReliableOrientation
                            ? angleDegrees
                            : 0,
                    HasReliableOrientation = hasReliableOrientation,
                    HasDirectedOrientation = hasDirectedOrientation,
                    OrientationAnchorMm = orientationHole?.CenterMm,
                    AreaMm2 = netAreaMm2,
                    Confidence = confidence,
                    BoundsMm = boundsMm,
                    ContourMm = contourMm,
                    RegistrationContourMm = registrationContourMm,
                    Holes = directHoles
                });
            }

            // Duplicates are removed before sorting, and numbering follows the final reading
            // order: by centre Y, then X, with at most 100 objects kept.
            var objects = SuppressDuplicates(candidates)
                .OrderBy(candidate => candidate.CenterMm.Y)
                .ThenBy(candidate => candidate.CenterMm.X)
                .Take(100)
                .ToList();
            for (var index = 0; index < objects.Count; index++)
                objects[index].Number = index + 1;

            // An empty result gets a hint that depends on whether the stored empty plane was used;
            // otherwise BuildDiagnosticMessage summarises the count, mode and holes.
            return new CameraVisionDetectionResult
            {
                Objects = objects,
                UsedBackgroundReference = usedBackgroundReference,
                DetectionMode = detectionMode,
                DiagnosticMessage = objects.Count == 0
                    ? usedBackgroundReference
                        ? "Nessun oggetto affidabile rilevato rispetto al piano memorizzato. Controlla che il piano sia libero da riflessi nuovi oppure aumenta la sensibilità."
                        : "Nessun contorno affidabile rilevato in modalità adattiva. Memorizza il piano vuoto per la massima precisione oppure aumenta la sensibilità."
                    : BuildDiagnosticMessage(objects, detectionMode, usedBackgroundReference)
            };
        }
        finally
        {
            // The foreground mask is disposed here even if anything above throws.
            foreground.Dispose();
        }
    }

    /// <summary>
    /// Accepts a rotated rectangle by either of two rules. The first needs the long side at least
    /// the minimum size and the short side at least max(1.5 mm, 12% of it). The second accepts
    /// smaller, compact shapes: long side ≥ max(3, 55%), short side ≥ max(2, 42%), area ≥ max(7,
    /// 16% of size²) and fill ≥ 0.42. Example with a 12 mm minimum: a 10 × 6 mm shape of 40 mm²
    /// with fill 0.67 fails the first rule (10 &lt; 12) but passes the second (10 ≥ 6.6, 6 ≥ 5.04,
    /// 40 ≥ 23.04).
    /// </summary>
    private static bool PassesVisionSizeGate(
        double widthMm,
        double heightMm,
        double outerAreaMm2,
        double fillRatio,
        double minimumSizeMm)
    {
        // Non-finite inputs or sides of zero or less are rejected outright.
        if (!double.IsFinite(widthMm) || !double.IsFinite(heightMm) ||
            !double.IsFinite(outerAreaMm2) || !double.IsFinite(fillRatio) ||
            widthMm <= 0 || heightMm <= 0)
            return false;

        var majorSideMm = Math.Max(widthMm, heightMm);
        var minorSideMm = Math.Min(widthMm, heightMm);

        // Keep the historical threshold semantics for ordinary tall/flat
        // rectangles and squares. Some real objects expand the minimal
        // rectangle beyond the threshold on one axis while still having an
        // orientation-bearing interior hole.
        var legacyMinimumPassed = majorSideMm >= minimumSizeMm &&
                                  minorSideMm >= Math.Max(1.5, minimumSizeMm * .12);
        if (legacyMinimumPassed)
            return true;

        // The alternate path is intentionally gated by a high rectangle fill
        // ratio, preventing isolated edge fragments from being accepted.
        var fragmentSizeThresholdMm = Math.Max(3.0, minimumSizeMm * .55);
        var fragmentMinorThresholdMm = Math.Max(2.0, minimumSizeMm * .42);
        var fragmentAreaThresholdMm2 = Math.Max(7.0, minimumSizeMm * minimumSizeMm * .16);
        return majorSideMm >= fragmentSizeThresholdMm &&
               minorSideMm >= fragmentMinorThresholdMm &&
               outerAreaMm2 >= fragmentAreaThresholdMm2 &&
               fillRatio >= .42;
    }

    /// <summary>
    /// Collects holes by walking the outer contour's first child and then its Next siblings, so
    /// only direct children are seen, never holes nested deeper. A hole is kept when it has at
    /// least four points and at least 1 mm² of area, also in pixels at least max(8, one square
    /// millimetre). It must cover at most 38% of the outer area, have circularity of at least 0.12,
    /// and have its centroid inside or on the outer contour. The twelve largest are returned,
    /// biggest first; an invalid outer index returns an empty list.
    /// </summary>
    private static List<CameraVisionHole> ExtractDirectHoles(
        int outerIndex,
        OpenCvSharp.Point[] outerContour,
        IReadOnlyList<OpenCvSharp.Point[]> contours,
        IReadOnlyList<HierarchyIndex> hierarchy,
        double pixelsPerMmX,
        double pixelsPerMmY,
        double workspaceWidthMm,
        double workspaceHeightMm,
        double outerAreaMm2)
    {
        var holes = new List<CameraVisionHole>();
        if (outerIndex < 0 || outerIndex >= hierarchy.Count)
            return holes;
        var pixelArea = Math.Max(1e-9, pixelsPerMmX * pixelsPerMmY);
        // Example: at 2 × 2 px/mm a square millimetre is 4 px, so the 8 px floor applies; at 5 × 5
        // px/mm it is 25 px.
        var minimumHoleAreaPx = Math.Max(8, pixelArea * 1.0);
        var child = hierarchy[outerIndex].Child;
        while (child >= 0 && child < contours.Count)
        {
            var holeContour = contours[child];
            if (holeContour.Length >= 4)
            {
                var holeAreaPx = Math.Abs(Cv2.ContourArea(holeContour));
                var holeAreaMm2 = holeAreaPx / pixelArea;
                if (double.IsFinite(holeAreaPx) && holeAreaPx >= minimumHoleAreaPx &&
                    holeAreaMm2 >= 1.0 && holeAreaMm2 <= outerAreaMm2 * .38)
                {
                    var holePerimeter = Cv2.ArcLength(holeContour, true);
                    if (double.IsFinite(holePerimeter) && holePerimeter > 1)
                    {
                        // Circularity 4πA/P² is 1 for a circle and about 0.785 for a square; the
                        // 0.12 cutoff drops slits and thin cracks.
                        var circularity = Math.Clamp(4 * Math.PI * holeAreaPx / (holePerimeter * holePerimeter), 0, 1);
                        if (circularity >= .12)
                        {
                            var moments = Cv2.Moments(holeContour);
                            if (Math.Abs(moments.M00) >= 1e-6)
                            {
                                var centerPxX = moments.M10 / moments.M00;
                                var centerPxY = moments.M01 / moments.M00;
                                // With measureDist false the test returns +1 inside, 0 on the edge
                                // and −1 outside, so a centroid on the boundary still counts.
                                var containsCenter = Cv2.PointPolygonTest(outerContour, new Point2f((float)centerPxX, (float)centerPxY), false) >= 0;
                                if (containsCenter)
                                {
                                    // The simplified hole is only checked for at least three
                                    // vertices. The stored outline comes from the raw hole
                                    // contour, resampled every 0.4 mm and smoothed over 0.5 mm.
                                    var approximatedHole = Cv2.ApproxPolyDP(holeContour, Math.Max(.75, holePerimeter * .008), true);
                                    if (approximatedHole.Length >= 3)
                                    {
                                        holes.Add(new CameraVisionHole
                                        {
                                            CenterMm = new Point(
                                                Math.Clamp(centerPxX / pixelsPerMmX, 0, workspaceWidthMm),
                                                Math.Clamp(centerPxY / pixelsPerMmY, 0, workspaceHeightMm)),
                                            AreaMm2 = holeAreaMm2,
                                            Circularity = circularity,
                                            ContourMm = SmoothClosedContour(
                                                ConvertContourToMillimeters(
                                                    holeContour,
                                                    pixelsPerMmX,
                                                    pixelsPerMmY,
                                                    workspaceWidthMm,
                                                    workspaceHeightMm),
                                                targetSpacingMm: .4,
                                                smoothingRadiusMm: .5)
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            child = hierarchy[child].Next;
        }
        return holes
            .OrderByDescending(hole => hole.AreaMm2)
            .Take(12)
            .ToList();
    }

    /// <summary>
    /// Chooses the hole that best marks a direction. It must lie at least max(1.5 mm, 10% of the
    /// shorter side) from the object centre, cover at most 22% of the outer area and have
    /// circularity of at least 0.32; all of these are stricter than ExtractDirectHoles. Among the
    /// holes that qualify, the largest offset·√area wins. Example on a 40 × 20 mm object (minimum
    /// offset 2 mm): a 9 mm² hole 10 mm away scores 30 and beats a 25 mm² hole 4 mm away, which
    /// scores 20. Returns null when nothing qualifies.
    /// </summary>
    private static CameraVisionHole? SelectOrientationHole(
        IReadOnlyList<CameraVisionHole> holes,
        Point centerMm,
        double widthMm,
        double heightMm,
        double outerAreaMm2)
    {
        var minimumOffsetMm = Math.Max(1.5, Math.Min(widthMm, heightMm) * .10);
        return holes
            .Select(hole => (Hole: hole, Offset: (hole.CenterMm - centerMm).Length))
            .Select(entry => (
                entry.Hole,
                entry.Offset,
                Score: entry.Offset * Math.Sqrt(Math.Max(.1, entry.Hole.AreaMm2))))
            .Where(entry => entry.Offset >= minimumOffsetMm)
            .Where(entry => entry.Hole.AreaMm2 <= outerAreaMm2 * .22)
            .Where(entry => entry.Hole.Circularity >= .32)
            .OrderByDescending(entry => entry.Score)
            .Select(entry => entry.Hole)
            .FirstOrDefault();
    }

    /// <summary>
    /// Wraps an angle into (−180, 180]. Example: 190 becomes −170, −180 becomes 180, and 540
    /// becomes 180.
    /// </summary>
    private static double NormalizeDirectedAngle(double angle)
    {
        while (angle > 180) angle -= 360;
        while (angle <= -180) angle += 360;
        return angle;
    }


    /// <summary>
    /// Builds the Italian summary, starting with the object count and mode. It then adds either the
    /// number of objects with holes and with a directed orientation, or, when no object has holes
    /// and no empty-plane reference was used, a suggestion to store the empty plane.
    /// </summary>
    private static string BuildDiagnosticMessage(
        IReadOnlyList<CameraVisionObject> objects,
        string detectionMode,
        bool usedBackgroundReference)
    {
        var directHoleObjectCount = objects.Count(item => item.Holes.Count > 0);
        var confidentOrientationCount = objects.Count(item => item.HasDirectedOrientation);
        var message = $"Rilevati {objects.Count} oggetti con {detectionMode}.";
        if (directHoleObjectCount > 0)
        {
            message += $" Fori interni riconosciuti su {directHoleObjectCount} oggetti";
            message += confidentOrientationCount > 0
                ? $"; verso determinato su {confidentOrientationCount}."
                : ".";
        }
        else if (!usedBackgroundReference)
        {
            message += " Per risultati più stabili su materiali e luci diverse, memorizza il piano vuoto.";
        }
        return message;
    }

    /// <summary>
    /// Returns a new three-channel BGR Mat that the caller must dispose. Four-channel input drops
    /// alpha, three-channel input is copied, and single-channel input is expanded. Any other
    /// channel count disposes the new Mat and throws.
    /// </summary>
    private static Mat EnsureBgr(Mat source)
    {
        var bgr = new Mat();
        switch (source.Channels())
        {
            case 4:
                Cv2.CvtColor(source, bgr, ColorConversionCodes.BGRA2BGR);
                break;
            case 3:
                source.CopyTo(bgr);
                break;
            case 1:
                Cv2.CvtColor(source, bgr, ColorConversionCodes.GRAY2BGR);
                break;
            default:
                bgr.Dispose();
                throw new InvalidOperationException("Formato colore del fotogramma non supportato.");
        }
        return bgr;
    }

    /// <summary>
    /// Builds up to six cleaned candidate masks: the empty-plane Lab comparison when a same-sized
    /// reference exists, border-colour contrast, bright polarity, dark polarity, local contrast and
    /// an Otsu split. Each gets a quality score from EvaluateMaskQuality plus a fixed bias (+20,
    /// +2, +7.5, +6, −8 and −5 respectively). The result is a new Mat owned by the caller, and
    /// every candidate mask is disposed in the finally block whichever path returns.
    /// </summary>
    private static Mat BuildIlluminationStableForegroundMask(
        Mat smoothedColor,
        Mat smoothedGray,
        Mat? backgroundReference,
        double sensitivity,
        double averagePixelsPerMm,
        double minimumAreaPx,
        out string detectionMode,
        out bool usedBackgroundReference)
    {
        var maskCandidates = new List<(string Mode, Mat Mask, double ModeBias, bool UsesReference)>();
        try
        {
            // Preferred path: compare the rectified plane with a captured empty
            // plane in Lab rather than raw RGB. Lab differences remain more
            // stable under changing brightness and directional light than a
            // plain RGB distance.
            if (backgroundReference != null && !backgroundReference.Empty() &&
                backgroundReference.Width == smoothedColor.Width &&
                backgroundReference.Height == smoothedColor.Height)
            {
                using var backgroundBgr = EnsureBgr(backgroundReference);
                using var blurredBackgroundColor = new Mat();
                using var blurredBackgroundGray = new Mat();
                Cv2.GaussianBlur(
                    backgroundBgr,
                    blurredBackgroundColor,
                    new Size(5, 5),
                    0,
                    0,
                    BorderTypes.Reflect101);
                Cv2.CvtColor(
                    blurredBackgroundColor,
                    blurredBackgroundGray,
                    ColorConversionCodes.BGR2GRAY);
                var referenceMask = BuildReferenceDifferenceMask(
                    smoothedColor,
                    smoothedGray,
                    blurredBackgroundColor,
                    blurredBackgroundGray,
                    sensitivity,
                    averagePixelsPerMm);
                // CleanupCandidateMask returns a copy, so the raw difference mask is disposed
                // straight away; the raw masks below are released by their using declarations.
                maskCandidates.Add(("confronto con il piano memorizzato", CleanupCandidateMask(referenceMask, averagePixelsPerMm), 20, true));
                referenceMask.Dispose();
            }

            using var colorContrast = BuildBorderColorDifferenceMask(smoothedColor, sensitivity);
            maskCandidates.Add(("contrasto cromatico adattivo", CleanupCandidateMask(colorContrast, averagePixelsPerMm), 2, false));

            using var bright = BuildBrightnessPolarityMask(smoothedGray, sensitivity, brightObjects: true);
            maskCandidates.Add(("oggetti chiari su piano scuro", CleanupCandidateMask(bright, averagePixelsPerMm), 7.5, false));

            using var dark = BuildBrightnessPolarityMask(smoothedGray, sensitivity, brightObjects: false);
            maskCandidates.Add(("oggetti scuri su piano chiaro", CleanupCandidateMask(dark, averagePixelsPerMm), 6, false));

            using var local = BuildLocalContrastMask(smoothedGray, sensitivity, averagePixelsPerMm);
            // Keep local contrast only as a late fallback. Contour count cannot
            // reliably distinguish a true hole from surface texture or printing.
            maskCandidates.Add(("contrasto locale", CleanupCandidateMask(local, averagePixelsPerMm), -8, false));

            using var otsu = BuildBorderAwareOtsuMask(smoothedGray);
            // Otsu treats perimeter touches as foreground and therefore tends
            // to join the object, its broken-up shadow and surface texture.
            maskCandidates.Add(("soglia automatica", CleanupCandidateMask(otsu, averagePixelsPerMm), -5, false));

            // Quality is measured on the cleaned masks, using the same minimum area as Detect's
            // contour filter.
            var qualities = new MaskQuality[maskCandidates.Count];
            for (var index = 0; index < maskCandidates.Count; index++)
                qualities[index] = EvaluateMaskQuality(maskCandidates[index].Mask, minimumAreaPx);

            var selectedIndex = -1;
            var selectedScore = double.NegativeInfinity;
            var selectedQuality = default(MaskQuality);

            // Once a captured empty plane exists, use that perceptual diff
            // as the primary signal. Raw RGB/local-contrast candidates can
            // win the UI score while reporting many more, smaller contours:
            // that is exactly how printed text gets detected as tiny objects.
            var referenceIndex = maskCandidates.FindIndex(candidate => candidate.UsesReference);
            // A plausible reference mask becomes the provisional choice even when it is not fully
            // usable. The loop below can still replace it, but only with a usable candidate whose
            // biased score is higher.
            if (referenceIndex >= 0 && qualities[referenceIndex].HasPlausibleObjects)
            {
                selectedIndex = referenceIndex;
                selectedScore = qualities[referenceIndex].Score + maskCandidates[referenceIndex].ModeBias;
                selectedQuality = qualities[referenceIndex];
            }

            for (var index = 0; index < maskCandidates.Count; index++)
            {
                var quality = qualities[index];
                var score = quality.Score + maskCandidates[index].ModeBias;
                if (quality.IsUsable && score > selectedScore)
                {
                    selectedIndex = index;
                    selectedScore = score;
                    selectedQuality = quality;
                }
            }
            // If no candidate is usable and the reference was not plausible, the highest biased
            // score wins regardless of usability.
            if (selectedIndex < 0)
            {
                for (var index = 0; index < maskCandidates.Count; index++)
                {
                    var quality = qualities[index];
                    var score = quality.Score + maskCandidates[index].ModeBias;
                    if (score > selectedScore)
                    {
                        selectedIndex = index;
                        selectedScore = score;
                        selectedQuality = quality;
                    }
                }
            }

            // Reached only if no biased score beats negative infinity, for example when scores are
            // NaN; an all-black mask of the frame size is returned.
            if (selectedIndex < 0)
            {
                detectionMode = "analisi adattiva";
                usedBackgroundReference = false;
                return new Mat(smoothedGray.Rows, smoothedGray.Cols, MatType.CV_8UC1, Scalar.Black);
            }

            // Cloned because the candidate masks are disposed in the finally block.
            var selectedMask = maskCandidates[selectedIndex].Mask.Clone();
            // When the empty-plane reference found objects, do not OR it with
            // other candidates: those candidates infer the missing paper layer
            // and can add tiny text/noise/highlight contours. The reference
            // mask is already the intended physical outline.
            if (!maskCandidates[selectedIndex].UsesReference && selectedQuality.IsUsable)
            {
                // Finds the best other usable non-reference candidate. It is merged only when its
                // pixels agree with the selection at an intersection-over-union of at least 0.58,
                // so a mask that adds unrelated regions is left out.
                var supportingIndex = -1;
                var supportingScore = double.NegativeInfinity;
                for (var index = 0; index < maskCandidates.Count; index++)
                {
                    if (index == selectedIndex || maskCandidates[index].UsesReference)
                        continue;
                    var quality = qualities[index];
                    var score = quality.Score + maskCandidates[index].ModeBias;
                    if (quality.IsUsable && score > supportingScore)
                    {
                        supportingIndex = index;
                        supportingScore = score;
                    }
                }
                if (supportingIndex >= 0 &&
                    CalculateMaskAgreement(selectedMask, maskCandidates[supportingIndex].Mask) >= .58)
                {
                    Cv2.BitwiseOr(selectedMask, maskCandidates[supportingIndex].Mask, selectedMask);
                }
            }

            // The reported mode and reference flag describe the selected candidate even when a
            // supporting mask was OR-ed in.
            detectionMode = maskCandidates[selectedIndex].Mode;
            usedBackgroundReference = maskCandidates[selectedIndex].UsesReference;
            return selectedMask;
        }
        finally
        {
            foreach (var candidate in maskCandidates)
                candidate.Mask.Dispose();
        }
    }

    /// <summary>
    /// Scores how much each pixel differs from the empty plane, as the maximum of four signals.
    /// These are the larger of the Lab a and b differences, the gray difference scaled by 0.62, a
    /// change in fine texture, and the local deviation of the gray difference from its own wide
    /// blur. ThresholdByBorderNoise then turns the score into a binary mask that is returned to the
    /// caller.
    /// </summary>
    private static Mat BuildReferenceDifferenceMask(
        Mat currentColor,
        Mat currentGray,
        Mat backgroundColor,
        Mat backgroundGray,
        double sensitivity,
        double averagePixelsPerMm)
    {
        using var currentLab = new Mat();
        using var backgroundLab = new Mat();
        using var labDifference = new Mat();
        Cv2.CvtColor(currentColor, currentLab, ColorConversionCodes.BGR2Lab);
        Cv2.CvtColor(backgroundColor, backgroundLab, ColorConversionCodes.BGR2Lab);
        Cv2.Absdiff(currentLab, backgroundLab, labDifference);

        // Split returns three new Mats, which are released in the finally block.
        var channels = Cv2.Split(labDifference);
        try
        {
            using var chromaDifference = new Mat();
            using var grayDifference = new Mat();
            using var weakLightDifference = new Mat();
            using var score = new Mat();
            Cv2.Max(channels[1], channels[2], chromaDifference);
            Cv2.Absdiff(currentGray, backgroundGray, grayDifference);
            // Scaling by 0.62 weakens a pure brightness change relative to a colour change.
            // Example: a gray difference of 40 becomes about 25, so a chroma difference of 30 at
            // the same pixel still dominates.
            grayDifference.ConvertTo(weakLightDifference, MatType.CV_8UC1, .62);
            Cv2.Max(chromaDifference, weakLightDifference, score);

            // Compare the fine texture of the current and reference frames,
            // each taken relative to its own wide blur, and add where it
            // changed to the score.
            var textureRejectionSigmaPx = Math.Clamp(averagePixelsPerMm * 3.5, 5, 24);
            using var currentSmooth = new Mat();
            using var referenceSmooth = new Mat();
            Cv2.GaussianBlur(
                currentGray,
                currentSmooth,
                new Size(0, 0),
                textureRejectionSigmaPx,
                0,
                BorderTypes.Reflect101);
            Cv2.GaussianBlur(
                backgroundGray,
                referenceSmooth,
                new Size(0, 0),
                textureRejectionSigmaPx,
                0,
                BorderTypes.Reflect101);
            using var currentTexture = new Mat();
            using var referenceTexture = new Mat();
            using var sameSiteTextureDifference = new Mat();
            Cv2.Absdiff(currentGray, currentSmooth, currentTexture);
            Cv2.Absdiff(backgroundGray, referenceSmooth, referenceTexture);
            Cv2.Absdiff(currentTexture, referenceTexture, sameSiteTextureDifference);
            Cv2.Max(score, sameSiteTextureDifference, score);

            // The sigma is 6 mm in pixels, clamped to 8–36 px. Subtracting the blurred gray
            // difference from itself keeps changes that stand out from their surroundings and
            // weakens broad, even shifts across the plane.
            var structuralRejectionSigmaPx = Math.Clamp(averagePixelsPerMm * 6, 8, 36);
            using var currentStructure = new Mat();
            using var referenceStructure = new Mat();
            Cv2.GaussianBlur(
                grayDifference,
                currentStructure,
                new Size(0, 0),
                structuralRejectionSigmaPx,
                0,
                BorderTypes.Reflect101);
            Cv2.Absdiff(grayDifference, currentStructure, referenceStructure);
            Cv2.Max(score, referenceStructure, score);
            // A base threshold of 9 sets the floor used by ThresholdByBorderNoise.
            return ThresholdByBorderNoise(score, sensitivity, baseThreshold: 9);
        }
        finally
        {
            foreach (var channel in channels)
                channel.Dispose();
        }
    }

    /// <summary>
    /// Estimates the plane colour as the mean Lab value in the border band. It then marks pixels
    /// whose largest per-channel difference (L, a or b) exceeds 37 − 25·sensitivity, clamped to
    /// 13–33. Example: sensitivity 0.55 gives 23.25, and 0.15 gives 33.25, clamped to 33. The
    /// returned mask belongs to the caller, and the three extracted channel Mats are disposed
    /// before returning.
    /// </summary>
    private static Mat BuildBorderColorDifferenceMask(Mat smoothedColor, double sensitivity)
    {
        using var lab = new Mat();
        Cv2.CvtColor(smoothedColor, lab, ColorConversionCodes.BGR2Lab);
        using var border = CreateBorderMask(lab.Rows, lab.Cols);
        var average = Cv2.Mean(lab, border);
        using var background = new Mat(lab.Rows, lab.Cols, lab.Type(), average);
        using var difference = new Mat();
        Cv2.Absdiff(lab, background, difference);

        var lightnessDifference = difference.ExtractChannel(0);
        var greenRedDifference = difference.ExtractChannel(1);
        var blueYellowDifference = difference.ExtractChannel(2);
        using var chromaDifference = new Mat();
        var score = new Mat();
        Cv2.Max(greenRedDifference, blueYellowDifference, chromaDifference);
        Cv2.Max(lightnessDifference, chromaDifference, score);
        var localColorThreshold = Math.Clamp(37 - sensitivity * 25, 13, 33);
        Cv2.Threshold(score, score, localColorThreshold, 255, ThresholdTypes.Binary);

        lightnessDifference.Dispose();
        greenRedDifference.Dispose();
        blueYellowDifference.Dispose();
        return score;
    }

    /// <summary>
    /// Thresholds the gray image against the border-band mean, upward for bright objects or
    /// downward for dark ones. The margin is the larger of a sensitivity margin (28 − 18s, clamped
    /// 8–24) and a border-noise margin (std·(1.12 − 0.34s), clamped 3–30). Example: border mean
    /// 140, std 6 and s 0.55 give margins 18.1 and 5.6, so bright pixels above 158.1 or dark pixels
    /// below 121.9 pass.
    /// </summary>
    private static Mat BuildBrightnessPolarityMask(Mat smoothedGray, double sensitivity, bool brightObjects)
    {
        using var border = CreateBorderMask(smoothedGray.Rows, smoothedGray.Cols);
        Cv2.MeanStdDev(smoothedGray, out var borderMean, out var borderStdDev, border);
        var localMinimumDifference = Math.Clamp(28 - sensitivity * 18, 8, 24);
        // Do not allow the global noise term to eat a large field of weak
        // displacement. Real raised objects usually produce a much stronger
        // gray response than texture at a safe overhead camera gain.
        var noiseAdaptiveDifference = Math.Clamp(borderStdDev.Val0 * (1.12 - sensitivity * .34), 3, 30);
        var threshold = Math.Max(localMinimumDifference, noiseAdaptiveDifference);
        var brightThreshold = brightObjects
            ? Math.Clamp(borderMean.Val0 + threshold, 0, 255)
            : Math.Clamp(borderMean.Val0 - threshold, 0, 255);

        var mask = new Mat();
        Cv2.Threshold(
            smoothedGray,
            mask,
            brightThreshold,
            255,
            brightObjects ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv);

        // A locally elevated plateau can be detected even when its centre has
        // the same average gray as the paper. Apply the wide-local subtraction
        // only as a secondary signal so a centred square is still rebuilt as a
        // single solid surface.
        var sigma = Math.Clamp(Math.Min(smoothedGray.Width, smoothedGray.Height) * .02, 11, 45);
        using var blurred = new Mat();
        using var localExcess = new Mat();
        using var localMask = new Mat();
        // The sigma is 2% of the shorter image side, clamped 11–45 px, so a 1000 × 700 px image
        // gives 14. Byte subtraction saturates at zero, so localExcess keeps only the chosen
        // polarity.
        Cv2.GaussianBlur(smoothedGray, blurred, new Size(0, 0), sigma, 0, BorderTypes.Reflect101);
        if (brightObjects)
            Cv2.Subtract(smoothedGray, blurred, localExcess);
        else
            Cv2.Subtract(blurred, smoothedGray, localExcess);
        // The secondary signal needs both a local excess over the blur (18 − 9s, clamped 6–16, so
        // 13.05 at s 0.55) and an absolute offset from the border mean of max(5, 0.48·threshold),
        // about 8.7 in the example above. Only pixels meeting both tests are added to the main
        // mask.
        var localThreshold = Math.Clamp(18 - sensitivity * 9, 6, 16);
        Cv2.Threshold(localExcess, localMask, localThreshold, 255, ThresholdTypes.Binary);

        using var localAbsolute = new Mat();
        var localAbsoluteThreshold = Math.Max(5, threshold * .48);
        var localAbsoluteValue = brightObjects
            ? Math.Clamp(borderMean.Val0 + localAbsoluteThreshold, 0, 255)
            : Math.Clamp(borderMean.Val0 - localAbsoluteThreshold, 0, 255);
        Cv2.Threshold(
            smoothedGray,
            localAbsolute,
            localAbsoluteValue,
            255,
            brightObjects ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv);
        Cv2.BitwiseAnd(localMask, localAbsolute, localMask);
        Cv2.BitwiseOr(mask, localMask, mask);
        return mask;
    }

    /// <summary>
    /// Builds bright and dark core masks and keeps the one whose quality shows plausible objects.
    /// Bright is preferred when both qualify and its score is at least the dark one. The quality
    /// check uses a smaller minimum area: 55% of minimumAreaPx, but at least 12 px. Returns a clone
    /// with mode "bordo fisico chiaro" or "bordo fisico scuro", or an all-black mask with mode
    /// "bordo fisico" when neither qualifies.
    /// </summary>
    private static Mat BuildTightObjectMask(
        Mat smoothedGray,
        double sensitivity,
        double averagePixelsPerMm,
        double minimumAreaPx,
        out string detectionMode)
    {
        using var brightCore = BuildBrightnessCoreMask(
            smoothedGray,
            sensitivity,
            averagePixelsPerMm,
            brightObjects: true);
        using var darkCore = BuildBrightnessCoreMask(
            smoothedGray,
            sensitivity,
            averagePixelsPerMm,
            brightObjects: false);

        var brightQuality = EvaluateMaskQuality(brightCore, Math.Max(12, minimumAreaPx * .55));
        var darkQuality = EvaluateMaskQuality(darkCore, Math.Max(12, minimumAreaPx * .55));
        var useBright = brightQuality.HasPlausibleObjects &&
                         (!darkQuality.HasPlausibleObjects || brightQuality.Score >= darkQuality.Score);
        var useDark = darkQuality.HasPlausibleObjects && !useBright;

        if (useBright)
        {
            detectionMode = "bordo fisico chiaro";
            return brightCore.Clone();
        }
        if (useDark)
        {
            detectionMode = "bordo fisico scuro";
            return darkCore.Clone();
        }

        detectionMode = "bordo fisico";
        return new Mat(smoothedGray.Rows, smoothedGray.Cols, MatType.CV_8UC1, Scalar.Black);
    }

    /// <summary>
    /// Has the same structure as BuildBrightnessPolarityMask but with stricter margins: 38 − 16s
    /// (clamped 18–34) and std·(1.65 − 0.35s) (clamped 12–52). Example: s 0.55 and border std 6
    /// give 29.2 and 8.7, raised to 12, so the threshold is 29.2. An Otsu split, restricted to
    /// pixels at least max(8, 0.58·threshold) from the border mean, and a local-excess signal add
    /// pixels before CleanupTightObjectMask runs.
    /// </summary>
    private static Mat BuildBrightnessCoreMask(
        Mat smoothedGray,
        double sensitivity,
        double averagePixelsPerMm,
        bool brightObjects)
    {
        using var border = CreateBorderMask(smoothedGray.Rows, smoothedGray.Cols);
        Cv2.MeanStdDev(smoothedGray, out var borderMean, out var borderStdDev, border);

        var localMinimumDifference = Math.Clamp(38 - sensitivity * 16, 18, 34);
        var noiseAdaptiveDifference = Math.Clamp(borderStdDev.Val0 * (1.65 - sensitivity * .35), 12, 52);
        var threshold = Math.Max(localMinimumDifference, noiseAdaptiveDifference);
        var brightThreshold = brightObjects
            ? Math.Clamp(borderMean.Val0 + threshold, 0, 255)
            : Math.Clamp(borderMean.Val0 - threshold, 0, 255);

        var mask = new Mat();
        Cv2.Threshold(
            smoothedGray,
            mask,
            brightThreshold,
            255,
            brightObjects ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv);

        using var otsu = new Mat();
        // With the Otsu flag the threshold argument 0 is ignored; Otsu picks the threshold from
        // the histogram.
        Cv2.Threshold(
            smoothedGray,
            otsu,
            0,
            255,
            (brightObjects ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv) | ThresholdTypes.Otsu);

        using var otsuSupported = new Mat();
        var supportThreshold = Math.Max(8, threshold * .58);
        var supportedBrightThreshold = brightObjects
            ? Math.Clamp(borderMean.Val0 + supportThreshold, 0, 255)
            : Math.Clamp(borderMean.Val0 - supportThreshold, 0, 255);
        Cv2.Threshold(
            smoothedGray,
            otsuSupported,
            supportedBrightThreshold,
            255,
            brightObjects ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv);
        Cv2.BitwiseAnd(otsu, otsuSupported, otsu);

        // Only add the automatic split where it does not contain a large
        // perimeter component. This keeps its additional pixels local without
        // allowing it to join texture or surrounding surface artefacts.
        if (CalculateBorderForegroundFraction(otsu) <= .32)
            Cv2.BitwiseOr(mask, otsu, mask);

        // The sigma is 5 mm in pixels, clamped 9–38 px. The local test needs an excess of 24 − 8s
        // (clamped 10–22) and an absolute offset of max(10, 0.72·threshold) from the border mean.
        // At s 0.55 and threshold 29.2 these are 19.6 and about 21.0.
        var sigma = Math.Clamp(averagePixelsPerMm * 5, 9, 38);
        using var blurred = new Mat();
        using var localExcess = new Mat();
        using var localMask = new Mat();
        Cv2.GaussianBlur(smoothedGray, blurred, new Size(0, 0), sigma, 0, BorderTypes.Reflect101);
        if (brightObjects)
            Cv2.Subtract(smoothedGray, blurred, localExcess);
        else
            Cv2.Subtract(blurred, smoothedGray, localExcess);

        var localThreshold = Math.Clamp(24 - sensitivity * 8, 10, 22);
        Cv2.Threshold(localExcess, localMask, localThreshold, 255, ThresholdTypes.Binary);

        using var localAbsolute = new Mat();
        var localAbsoluteThreshold = Math.Max(10, threshold * .72);
        var localAbsoluteValue = brightObjects
            ? Math.Clamp(borderMean.Val0 + localAbsoluteThreshold, 0, 255)
            : Math.Clamp(borderMean.Val0 - localAbsoluteThreshold, 0, 255);
        Cv2.Threshold(
            smoothedGray,
            localAbsolute,
            localAbsoluteValue,
            255,
            brightObjects ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv);
        Cv2.BitwiseAnd(localMask, localAbsolute, localMask);
        Cv2.BitwiseOr(mask, localMask, mask);

        // The cleaned copy is cloned once more so the using declaration can release the
        // intermediate; the raw mask is disposed explicitly.
        using var cleanedMask = CleanupTightObjectMask(mask, averagePixelsPerMm);
        mask.Dispose();
        return cleanedMask.Clone();
    }

    /// <summary>
    /// A median of 3 removes salt noise. Then an opening of 3 or 5 px runs before the closing,
    /// which is the reverse of CleanupCandidateMask, so specks are removed before gaps are bridged.
    /// Returns a new Mat and leaves the source unchanged.
    /// </summary>
    private static Mat CleanupTightObjectMask(Mat source, double averagePixelsPerMm)
    {
        var cleaned = source.Clone();
        Cv2.MedianBlur(cleaned, cleaned, 3);
        var openSize = MakeOdd(Math.Clamp((int)Math.Round(averagePixelsPerMm * .18), 3, 5));
        using (var openKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(openSize, openSize)))
            Cv2.MorphologyEx(cleaned, cleaned, MorphTypes.Open, openKernel);
        var closeSize = MakeOdd(Math.Clamp((int)Math.Round(averagePixelsPerMm * .24), 3, 5));
        using (var closeKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(closeSize, closeSize)))
            Cv2.MorphologyEx(cleaned, cleaned, MorphTypes.Close, closeKernel);
        return cleaned;
    }

    /// <summary>
    /// Switches to the tight mask only when it is usable and one of three conditions holds. It
    /// finds more plausible objects, or its average shape score is at least 0.16 higher, or the
    /// general mask looks fragmented while the tight one keeps at least 70% of its object count.
    /// The general mask counts as fragmented when its average shape score is below 0.36 or its mode
    /// is "contrasto locale". Example: a fragmented general mask with 10 objects needs at least 7
    /// tight objects. Either way a clone is returned.
    /// </summary>
    private static Mat ChooseFinalDetectionMask(
        Mat generalDetectionMask,
        Mat tightObjectMask,
        double minimumAreaPx,
        string tightDetectionMode,
        ref string detectionMode)
    {
        var generalQuality = EvaluateMaskQuality(generalDetectionMask, minimumAreaPx);
        var tightQuality = EvaluateMaskQuality(tightObjectMask, Math.Max(12, minimumAreaPx * .55));
        var generalLooksFragmented = generalQuality.HasPlausibleObjects &&
                                     (generalQuality.AverageShapeScore < .36 ||
                                      detectionMode.Contains("contrasto locale", StringComparison.OrdinalIgnoreCase));
        var tightSeparatesCleanly = tightQuality.PlausibleObjectCount > generalQuality.PlausibleObjectCount;
        var tightHasBetterShapeEvidence = tightQuality.AverageShapeScore >=
                                          generalQuality.AverageShapeScore + .16;
        var consistentObjectCount = tightQuality.PlausibleObjectCount >=
                                    Math.Max(1, (int)Math.Ceiling(generalQuality.PlausibleObjectCount * .70));
        if (tightQuality.IsUsable &&
            (tightSeparatesCleanly || tightHasBetterShapeEvidence ||
             (generalLooksFragmented && consistentObjectCount)))
        {
            detectionMode = tightDetectionMode;
            return tightObjectMask.Clone();
        }

        return generalDetectionMask.Clone();
    }

    /// <summary>
    /// Marks pixels that differ from a wide Gaussian blur in either direction, since Absdiff
    /// ignores polarity. The sigma is 5 mm in pixels, clamped 7–34 px. The threshold is 31 − 20s,
    /// clamped 10–27, which gives 20 at s 0.55. Returns a mask owned by the caller.
    /// </summary>
    private static Mat BuildLocalContrastMask(Mat smoothedGray, double sensitivity, double averagePixelsPerMm)
    {
        var sigma = Math.Clamp(averagePixelsPerMm * 5, 7, 34);
        using var background = new Mat();
        using var difference = new Mat();
        Cv2.GaussianBlur(smoothedGray, background, new Size(0, 0), sigma, 0, BorderTypes.Reflect101);
        Cv2.Absdiff(smoothedGray, background, difference);
        var mask = new Mat();
        var localThreshold = Math.Clamp(31 - sensitivity * 20, 10, 27);
        Cv2.Threshold(difference, mask, localThreshold, 255, ThresholdTypes.Binary);
        return mask;
    }

    /// <summary>
    /// Binarises a difference score at the larger of two values, then clamps the result to 8–78.
    /// The first is a fixed floor, baseThreshold + 10·(1 − s). The second is the border band's mean
    /// plus (2.65 − 1.25s) standard deviations. Example: s 0.55, base 9, border mean 4 and std 3
    /// give 13.5 against 4 + 3·1.9625 ≈ 9.9, so 13.5 is used.
    /// </summary>
    private static Mat ThresholdByBorderNoise(Mat score, double sensitivity, double baseThreshold)
    {
        using var border = CreateBorderMask(score.Rows, score.Cols);
        Cv2.MeanStdDev(score, out var mean, out var stdDev, border);
        var stdDeviations = 2.65 - sensitivity * 1.25;
        var adaptiveThreshold = mean.Val0 + stdDev.Val0 * stdDeviations;
        var threshold = Math.Clamp(Math.Max(baseThreshold + (1 - sensitivity) * 10, adaptiveThreshold), 8, 78);
        var mask = new Mat();
        Cv2.Threshold(score, mask, threshold, 255, ThresholdTypes.Binary);
        return mask;
    }

    /// <summary>
    /// Otsu alone implies a normal binary threshold, so bright pixels become foreground. If more
    /// than half of the border band is foreground, the mask is inverted so that the plane around
    /// the edges becomes background.
    /// </summary>
    private static Mat BuildBorderAwareOtsuMask(Mat smoothedGray)
    {
        var mask = new Mat();
        Cv2.Threshold(smoothedGray, mask, 0, 255, ThresholdTypes.Otsu);
        if (CalculateBorderForegroundFraction(mask) > .5)
            Cv2.BitwiseNot(mask, mask);
        return mask;
    }

    /// <summary>
    /// Returns a cleaned copy and leaves the source unchanged. Closing (0.48 mm in pixels, 3–9 px)
    /// joins parts first, then opening (0.22 mm, 3–5 px) deletes grains. Example at 10 px/mm: the
    /// closing is 5 px and the opening is round(2.2) = 2, clamped to 3.
    /// </summary>
    private static Mat CleanupCandidateMask(Mat source, double averagePixelsPerMm)
    {
        var cleanedMask = source.Clone();
        Cv2.MedianBlur(cleanedMask, cleanedMask, 3);

        // Main-object cleanup first. These kernels are intentionally much
        // larger than the historical 3 px heuristic: a real receipt can have
        // bright paper, highlighted labels, shadowed gaps and table texture,
        // but those fragments have no reason to stay connected without mask
        // evidence.
        var closeSize = MakeOdd(Math.Clamp((int)Math.Round(averagePixelsPerMm * .48), 3, 9));
        using (var closeKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(closeSize, closeSize)))
            Cv2.MorphologyEx(cleanedMask, cleanedMask, MorphTypes.Close, closeKernel);

        // Remove small print and surface texture before any object inference.
        // Later edge fusion can add edge support around retained blobs but must
        // not recreate deleted grains.
        var openSize = MakeOdd(Math.Clamp((int)Math.Round(averagePixelsPerMm * .22), 3, 5));
        using (var openKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(openSize, openSize)))
            Cv2.MorphologyEx(cleanedMask, cleanedMask, MorphTypes.Open, openKernel);
        return cleanedMask;
    }

    /// <summary>
    /// The band is the dilation minus the erosion of the foreground, using an elliptical kernel of
    /// 0.8 mm in pixels (3–11 px, odd). Canny pixels inside that band are OR-ed onto the
    /// foreground, and the result is a new Mat owned by the caller. Example: at 4 px/mm the kernel
    /// is round(3.2) = 3 px.
    /// </summary>
    private static Mat BuildEdgeConstrainedMask(
        Mat foregroundMask,
        Mat edgeMask,
        double averagePixelsPerMm)
    {
        // Reconstruct the outer/inner contour band without filling the object
        // itself. This lets Canny completion compensate for broken gray masks
        // on the perimeter while isolated texture cannot become an outline.
        var bandSize = MakeOdd(Math.Clamp((int)Math.Round(averagePixelsPerMm * .8), 3, 11));
        using var band = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(bandSize, bandSize));
        using var dilated = new Mat();
        using var eroded = new Mat();
        using var perimeterBand = new Mat();
        using var supportedEdges = new Mat();
        var merged = new Mat();
        Cv2.Dilate(foregroundMask, dilated, band);
        Cv2.Erode(foregroundMask, eroded, band);
        Cv2.Subtract(dilated, eroded, perimeterBand);
        Cv2.BitwiseAnd(edgeMask, perimeterBand, supportedEdges);
        Cv2.BitwiseOr(foregroundMask, supportedEdges, merged);
        return merged;
    }

    /// <summary>
    /// A median of 5, a closing of 0.7 mm (3–13 px) and a small opening smooth the edge mask. Then
    /// every top-level shape of at least max(16 px, 35% of minimumAreaPx) is drawn filled onto a
    /// fresh black canvas. Direct child holes are drawn back in black only when they are at least
    /// max(6 px, 0.8 mm² in pixels), at most 38% of the shape, and have circularity of at least
    /// 0.1. Other holes stay filled, and shapes inside holes are not redrawn.
    /// </summary>
    private static Mat RebuildSolidObjectMask(Mat source, double averagePixelsPerMm, double minimumAreaPx)
    {
        using var filled = source.Clone();
        Cv2.MedianBlur(filled, filled, 5);
        var closeSize = MakeOdd(Math.Clamp((int)Math.Round(averagePixelsPerMm * .7), 3, 13));
        using (var closeKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(closeSize, closeSize)))
            Cv2.MorphologyEx(filled, filled, MorphTypes.Close, closeKernel);
        var openSize = MakeOdd(Math.Clamp((int)Math.Round(averagePixelsPerMm * .16), 3, 5));
        using (var openKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(openSize, openSize)))
            Cv2.MorphologyEx(filled, filled, MorphTypes.Open, openKernel);

        // Contours can be measured from this raster. A hole from the first
        // nesting level is restored as an interior hole; isolated texture does
        // not have such a closed hole and remains outside as background.
        using var traceSource = filled.Clone();
        // Traces a separate copy, and Tree retrieval is needed to reach each shape's holes.
        Cv2.FindContours(traceSource, out var contours, out var hierarchy, RetrievalModes.Tree, ContourApproximationModes.ApproxSimple);
        var rebuilt = new Mat(filled.Rows, filled.Cols, MatType.CV_8UC1, Scalar.Black);
        var minimumSolidAreaPx = Math.Max(16, minimumAreaPx * .35);
        var minimumHoleAreaPx = Math.Max(6, averagePixelsPerMm * averagePixelsPerMm * .8);
        for (var index = 0; index < contours.Length; index++)
        {
            if (hierarchy.Length == contours.Length && hierarchy[index].Parent >= 0)
                continue;

            var contour = contours[index];
            if (contour.Length < 3)
                continue;

            var contourArea = Math.Abs(Cv2.ContourArea(contour));
            if (!double.IsFinite(contourArea) || contourArea < minimumSolidAreaPx)
                continue;

            // A thickness of −1 fills the contour.
            Cv2.DrawContours(
                rebuilt,
                contours,
                index,
                Scalar.White,
                -1,
                LineTypes.Link8);

            if (hierarchy.Length == contours.Length)
            {
                var childIndex = hierarchy[index].Child;
                while (childIndex >= 0 && childIndex < contours.Length)
                {
                    var holeContour = contours[childIndex];
                    if (holeContour.Length >= 3)
                    {
                        var holeArea = Math.Abs(Cv2.ContourArea(holeContour));
                        if (double.IsFinite(holeArea) &&
                            holeArea >= minimumHoleAreaPx &&
                            holeArea <= contourArea * .38)
                        {
                            var holePerimeter = Cv2.ArcLength(holeContour, true);
                            if (double.IsFinite(holePerimeter) && holePerimeter > 1)
                            {
                                var holeCircularity = 4 * Math.PI * holeArea / (holePerimeter * holePerimeter);
                                if (Math.Clamp(holeCircularity, 0, 1) >= .1)
                                {
                                    Cv2.DrawContours(
                                        rebuilt,
                                        contours,
                                        childIndex,
                                        Scalar.Black,
                                        -1,
                                        LineTypes.Link8);
                                }
                            }
                        }
                    }
                    childIndex = hierarchy[childIndex].Next;
                }
            }
        }
        return rebuilt;
    }

    /// <summary>
    /// Scores a binary mask by how object-like its external contours are. A contour counts as
    /// plausible when its area lies between 42% of minimumAreaPx and 82% of the frame, it touches
    /// fewer than two sides, it fills at least 3.5% of its bounding box and it has a real
    /// perimeter. Each plausible contour gets a shape score from box fill, convex solidity and
    /// circularity, reduced when its perimeter greatly exceeds its hull's. Frame coverage, border
    /// coverage, largest component and average shape then decide HasPlausibleObjects and the
    /// stricter IsUsable, and combine into Score.
    /// </summary>
    private static MaskQuality EvaluateMaskQuality(Mat mask, double minimumAreaPx)
    {
        var totalArea = Math.Max(1, (double)mask.Rows * mask.Cols);
        var coverage = Cv2.CountNonZero(mask) / totalArea;
        var borderCoverage = CalculateBorderForegroundFraction(mask);
        // External retrieval ignores holes, so only outer outlines are rated.
        Cv2.FindContours(mask, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var plausibleContourCount = 0;
        var totalPlausibleAreaPx = 0.0;
        var largestComponentAreaPx = 0.0;
        var shapeScoreSum = 0.0;
        var fragmentationSum = 0.0;
        foreach (var contour in contours)
        {
            if (contour.Length < 3)
                continue;
            var areaPx = Math.Abs(Cv2.ContourArea(contour));
            if (!double.IsFinite(areaPx) || areaPx < minimumAreaPx * .42 || areaPx > totalArea * .82)
                continue;
            var bounds = Cv2.BoundingRect(contour);
            var touchingPaperCount = 0;
            if (bounds.Left <= 2) touchingPaperCount++;
            if (bounds.Top <= 2) touchingPaperCount++;
            if (bounds.Right >= mask.Width - 2) touchingPaperCount++;
            if (bounds.Bottom >= mask.Height - 2) touchingPaperCount++;
            if (touchingPaperCount >= 2)
                continue;
            var boundsArea = Math.Max(1, (double)bounds.Width * bounds.Height);
            var rectangleFill = areaPx / boundsArea;
            if (rectangleFill < .035)
                continue;
            var perimeterPx = Cv2.ArcLength(contour, true);
            if (!double.IsFinite(perimeterPx) || perimeterPx <= 1)
                continue;
            var convexHull = Cv2.ConvexHull(contour);
            var hullAreaPx = convexHull.Length >= 3 ? Math.Abs(Cv2.ContourArea(convexHull)) : areaPx;
            var hullPerimeterPx = convexHull.Length >= 3 ? Cv2.ArcLength(convexHull, true) : perimeterPx;
            var solidity = hullAreaPx <= 1e-9 ? 1 : Math.Clamp(areaPx / hullAreaPx, 0, 1);
            var circularity = Math.Clamp(4 * Math.PI * areaPx / (perimeterPx * perimeterPx), 0, 1);
            // The ratio is at least 1, because a convex hull's perimeter cannot exceed the
            // contour's.
            var hullPerimeterRatio = hullPerimeterPx <= 1e-9 ? 1 : Math.Max(1, perimeterPx / hullPerimeterPx);

            // Real objects are broadly filled; scattered texture has sparse
            // rectangles, isolated grains and contours overlapping the paper
            // border. A long line may have acceptable circularity, but its low
            // convex fill and extreme contour/hull ratio identify it as an edge
            // or texture fragment.
            var fillScore = Math.Clamp((rectangleFill - .06) / .54, 0, 1);
            // Example: a filled square has fill 1, solidity 1 and circularity 0.785, so all three
            // sub-scores reach 1 and the shape score is 1. A jagged outline whose perimeter is
            // twice its hull's gets fragmentation 0.65, which subtracts 0.182.
            var solidityScore = Math.Clamp((solidity - .34) / .58, 0, 1);
            var circularityScore = Math.Clamp(circularity / .70, 0, 1);
            var fragmentationScore = Math.Max(0, hullPerimeterRatio - 1.35);
            var shapeScore = fillScore * .34 + solidityScore * .44 + circularityScore * .22;
            shapeScore = Math.Clamp(shapeScore - Math.Min(.42, fragmentationScore * .28), 0, 1);

            plausibleContourCount++;
            totalPlausibleAreaPx += areaPx;
            largestComponentAreaPx = Math.Max(largestComponentAreaPx, areaPx);
            shapeScoreSum += shapeScore;
            fragmentationSum += fragmentationScore;
        }

        var plausibleAreaFraction = totalPlausibleAreaPx / totalArea;
        var largestComponentFraction = largestComponentAreaPx / totalArea;
        var averageShapeScore = plausibleContourCount == 0 ? 0 : shapeScoreSum / plausibleContourCount;
        var averageFragmentation = plausibleContourCount == 0 ? 0 : fragmentationSum / plausibleContourCount;
        // Plausible needs coverage between 0.01% and 74% of the frame, at most 70% of the border
        // band set, no single component above 78% of the frame, and an average shape of at least
        // 0.12.
        var hasPlausibleObjects = plausibleContourCount > 0 &&
                                  coverage >= .0001 &&
                                  coverage <= .74 &&
                                  borderCoverage <= .70 &&
                                  largestComponentFraction <= .78 &&
                                  averageShapeScore >= .12;
        // A mask must contain at least one geometrically credible object. A
        // non-empty result that is only a perimeter seam, a stroke or a broad
        // area touching every page edge is not usable camera contour data.
        var isUsable = hasPlausibleObjects &&
                       coverage >= .00015 &&
                       coverage <= .70 &&
                       borderCoverage <= .62 &&
                       largestComponentFraction <= .72 &&
                       averageShapeScore >= .20;

        // Bound the count reward: hundreds of tiny high-fill fragments are
        // more likely texture/print than real objects. Fragmentation and
        // illumination-background penalties are correspondingly stronger.
        var acceptableContourScore = plausibleContourCount <= 18
            ? plausibleContourCount * 2.4
            : 43.2 - Math.Min(22, plausibleContourCount - 18) * 1.15;
        // The count reward gives 2.4 per contour up to 18 contours (43.2), then loses 1.15 per
        // extra contour down to 17.9 from 58 contours on; 25 contours give 35.15. Plausible area,
        // capped at 35%, adds up to 7.7 and average shape up to 32. Penalties subtract for border
        // coverage, coverage beyond 48%, fragmentation, a component above 60%, and not being
        // usable.
        var score = acceptableContourScore +
                    Math.Min(.35, plausibleAreaFraction) * 22 +
                    averageShapeScore * 32 -
                    borderCoverage * 14 -
                    Math.Max(0, coverage - .48) * 18 -
                    averageFragmentation * 10 -
                    (largestComponentFraction > .60 ? 8 : 0) -
                    (isUsable ? 0 : 12);
        return new MaskQuality(
            isUsable,
            hasPlausibleObjects,
            coverage,
            borderCoverage,
            plausibleContourCount,
            averageShapeScore,
            score);
    }

    /// <summary>
    /// Immutable result of EvaluateMaskQuality, passed between the mask selectors.
    /// </summary>
    private readonly struct MaskQuality(
        bool isUsable,
        bool hasPlausibleObjects,
        double coverage,
        double borderCoverage,
        int plausibleObjectCount,
        double averageShapeScore,
        double score)
    {
        public bool IsUsable { get; } = isUsable;
        public bool HasPlausibleObjects { get; } = hasPlausibleObjects;
        public double Coverage { get; } = coverage;
        public double BorderCoverage { get; } = borderCoverage;
        public int PlausibleObjectCount { get; } = plausibleObjectCount;
        public double AverageShapeScore { get; } = averageShapeScore;
        public double Score { get; } = score;
    }

    /// <summary>
    /// Fraction of border-band pixels that are foreground. The divisor is at least 1, so an empty
    /// band gives 0.
    /// </summary>
    private static double CalculateBorderForegroundFraction(Mat mask)
    {
        using var border = CreateBorderMask(mask.Rows, mask.Cols);
        using var intersection = new Mat();
        Cv2.BitwiseAnd(mask, border, intersection);
        var borderPixels = Math.Max(1, Cv2.CountNonZero(border));
        return Cv2.CountNonZero(intersection) / (double)borderPixels;
    }

    /// <summary>
    /// Draws a rectangle outline along the image edges with a line thickness of 2.5% of the shorter
    /// side, clamped 5–42 px; a 720 px side gives 18 px. All the border statistics in this class
    /// treat this band as the plane.
    /// </summary>
    private static Mat CreateBorderMask(int rows, int columns)
    {
        var borderThickness = Math.Clamp((int)Math.Round(Math.Min(columns, rows) * .025), 5, 42);
        var mask = new Mat(rows, columns, MatType.CV_8UC1, Scalar.Black);
        Cv2.Rectangle(mask, new OpenCvSharp.Rect(0, 0, columns, rows), Scalar.White, borderThickness, LineTypes.Link8);
        return mask;
    }

    /// <summary>
    /// Intersection over union of the non-zero pixels of two binary masks; two empty masks give 0.
    /// </summary>
    private static double CalculateMaskAgreement(Mat first, Mat second)
    {
        using var intersection = new Mat();
        using var union = new Mat();
        Cv2.BitwiseAnd(first, second, intersection);
        Cv2.BitwiseOr(first, second, union);
        var unionPixels = Cv2.CountNonZero(union);
        return unionPixels <= 0 ? 0 : Cv2.CountNonZero(intersection) / (double)unionPixels;
    }

    /// <summary>
    /// Bumps even sizes by one so that kernels have a centre pixel, so 4 becomes 5. Every clamp
    /// upper bound used with it is odd, so those bounds are never exceeded.
    /// </summary>
    private static int MakeOdd(int value) => value % 2 == 0 ? value + 1 : value;

    /// <summary>
    /// Swaps the sides so width is the longer one, adding 90° when it swaps. It then folds the
    /// angle into [−90, 90) in steps of 180°, which keeps the same undirected axis. Example: 20 ×
    /// 50 at 30° becomes 50 × 20 at 120°, folded to −60°.
    /// </summary>
    private static void CanonicalizeRotatedRectangle(
        double rawWidth,
        double rawHeight,
        double rawAngle,
        out double width,
        out double height,
        out double angle)
    {
        width = rawWidth;
        height = rawHeight;
        angle = rawAngle;
        if (width < height)
        {
            (width, height) = (height, width);
            angle += 90;
        }
        while (angle >= 90)
            angle -= 180;
        while (angle < -90)
            angle += 180;
    }

    /// <summary>
    /// Divides by the per-axis scale and clamps each point into the workspace, so outlines touching
    /// the frame edge stay on the plane.
    /// </summary>
    private static List<Point> ConvertContourToMillimeters(
        IReadOnlyList<OpenCvSharp.Point> contour,
        double pixelsPerMmX,
        double pixelsPerMmY,
        double workspaceWidthMm,
        double workspaceHeightMm)
    {
        return contour
            .Select(point => new Point(
                Math.Clamp(point.X / pixelsPerMmX, 0, workspaceWidthMm),
                Math.Clamp(point.Y / pixelsPerMmY, 0, workspaceHeightMm)))
            .ToList();
    }

    /// <summary>
    /// Cleans, resamples and smooths a closed outline. Non-finite points and consecutive duplicates
    /// are dropped, as is a final point repeating the first. Fewer than three points or a zero
    /// perimeter return the cleaned polygon unchanged. Otherwise the outline is resampled at even
    /// arc-length steps and smoothed by a circular Gaussian. It is then rescaled about its centre
    /// so that its RMS radius stays within 1.5% of the resampled one, which limits the shrinkage
    /// smoothing causes.
    /// </summary>
    private static List<Point> SmoothClosedContour(
        IReadOnlyList<Point> source,
        double targetSpacingMm,
        double smoothingRadiusMm)
    {
        var polygon = new List<Point>(source.Count);
        foreach (var point in source)
        {
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                continue;
            if (polygon.Count == 0 || (polygon[^1] - point).Length > 1e-6)
                polygon.Add(point);
        }
        if (polygon.Count > 1 && (polygon[0] - polygon[^1]).Length <= 1e-6)
            polygon.RemoveAt(polygon.Count - 1);
        if (polygon.Count < 3)
            return polygon;

        var cumulative = new double[polygon.Count + 1];
        var perimeter = 0.0;
        for (var index = 0; index < polygon.Count; index++)
        {
            perimeter += (polygon[(index + 1) % polygon.Count] - polygon[index]).Length;
            cumulative[index + 1] = perimeter;
        }
        if (!double.IsFinite(perimeter) || perimeter <= 1e-6)
            return polygon;

        // Example: a 100 mm perimeter with 0.55 mm spacing gives ceil(181.8) = 182 samples. Counts
        // stay between 24 and 720, so very large outlines are spaced more coarsely than requested.
        var sampleCount = Math.Clamp(
            (int)Math.Ceiling(perimeter / Math.Max(.12, targetSpacingMm)),
            24,
            720);
        var sampled = new List<Point>(sampleCount);
        var segment = 0;
        for (var sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
        {
            var distance = sampleIndex * perimeter / sampleCount;
            // Distances only grow, so segment advances monotonically and the resampling takes a
            // single pass; the last segment wraps back to the first point.
            while (segment < polygon.Count - 1 && cumulative[segment + 1] < distance)
                segment++;

            var start = polygon[segment];
            var end = polygon[(segment + 1) % polygon.Count];
            var segmentLength = cumulative[segment + 1] - cumulative[segment];
            var t = segmentLength <= 1e-9
                ? 0
                : Math.Clamp((distance - cumulative[segment]) / segmentLength, 0, 1);
            sampled.Add(new Point(
                start.X + (end.X - start.X) * t,
                start.Y + (end.Y - start.Y) * t));
        }

        var sampleSpacing = perimeter / sampleCount;
        // Example continued: a spacing of 100/182 ≈ 0.549 mm and a radius of 0.65 mm give
        // ceil(1.18) = 2 neighbours on each side and sigma max(0.8, 1.24) = 1.24. The radius is
        // capped at 6 samples.
        var radius = Math.Clamp((int)Math.Ceiling(Math.Max(sampleSpacing, smoothingRadiusMm) / sampleSpacing), 1, 6);
        var sigma = Math.Max(.8, radius * .62);
        var smoothed = new List<Point>(sampleCount);
        for (var index = 0; index < sampleCount; index++)
        {
            double sumX = 0, sumY = 0, sumWeight = 0;
            for (var offset = -radius; offset <= radius; offset++)
            {
                // Indices wrap around, so smoothing stays continuous across the start of the
                // outline.
                var point = sampled[(index + offset + sampleCount) % sampleCount];
                var weight = Math.Exp(-.5 * offset * offset / (sigma * sigma));
                sumX += point.X * weight;
                sumY += point.Y * weight;
                sumWeight += weight;
            }
            smoothed.Add(new Point(sumX / sumWeight, sumY / sumWeight));
        }

        var sourceCenter = new Point(
            sampled.Average(point => point.X),
            sampled.Average(point => point.Y));
        var smoothedCenter = new Point(
            smoothed.Average(point => point.X),
            smoothed.Average(point => point.Y));
        var sourceRadius = Math.Sqrt(sampled.Average(point =>
            Math.Pow(point.X - sourceCenter.X, 2) + Math.Pow(point.Y - sourceCenter.Y, 2)));
        var smoothedRadius = Math.Sqrt(smoothed.Average(point =>
            Math.Pow(point.X - smoothedCenter.X, 2) + Math.Pow(point.Y - smoothedCenter.Y, 2)));
        // Clamped to 0.985–1.015, so the correction can only undo slight shrinkage and cannot
        // reshape the outline.
        var radiusCorrection = smoothedRadius <= 1e-9
            ? 1
            : Math.Clamp(sourceRadius / smoothedRadius, .985, 1.015);
        return smoothed
            .Select(point => new Point(
                sourceCenter.X + (point.X - smoothedCenter.X) * radiusCorrection,
                sourceCenter.Y + (point.Y - smoothedCenter.Y) * radiusCorrection))
            .ToList();
    }

    /// <summary>
    /// Axis-aligned bounds with width and height of at least 0.001, so a degenerate outline still
    /// gives a non-empty Rect; an empty list gives Rect.Empty.
    /// </summary>
    private static Rect GetBounds(IReadOnlyList<Point> points)
    {
        if (points.Count == 0)
            return Rect.Empty;
        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        return new Rect(minX, minY, Math.Max(.001, maxX - minX), Math.Max(.001, maxY - minY));
    }

    /// <summary>
    /// Works greedily, taking candidates largest area first. A candidate is dropped when an already
    /// accepted object overlaps its bounds with an IoU of at least 0.64. It is also dropped when an
    /// accepted object's Contains accepts its centre and its area is at most 74% of that object's.
    /// Larger objects thus absorb smaller duplicates.
    /// </summary>
    private static IEnumerable<CameraVisionObject> SuppressDuplicates(IEnumerable<CameraVisionObject> candidates)
    {
        var accepted = new List<CameraVisionObject>();
        foreach (var candidate in candidates.OrderByDescending(item => item.AreaMm2))
        {
            var duplicate = accepted.Any(existing =>
                IntersectionOverUnion(existing.BoundsMm, candidate.BoundsMm) >= .64 ||
                (existing.Contains(candidate.CenterMm) && candidate.AreaMm2 <= existing.AreaMm2 * .74));
            if (!duplicate)
                accepted.Add(candidate);
        }
        return accepted;
    }

    /// <summary>
    /// Ratio of the shared area to the combined area of two rectangles; no overlap gives 0.
    /// Example: two 10 × 10 squares offset by 5 mm give 50 / 150 ≈ 0.33.
    /// </summary>
    private static double IntersectionOverUnion(Rect first, Rect second)
    {
        var intersection = Rect.Intersect(first, second);
        if (intersection.IsEmpty)
            return 0;
        var intersectionArea = intersection.Width * intersection.Height;
        var unionArea = first.Width * first.Height + second.Width * second.Height - intersectionArea;
        return unionArea <= 1e-9 ? 0 : intersectionArea / unionArea;
    }
}
