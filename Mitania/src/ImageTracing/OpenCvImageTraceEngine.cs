/*
 * Decodes an encoded image with OpenCV and turns it into vector paths in one of four modes,
 * returning the paths in the decoded image's pixel coordinates along with timing and contour-count
 * diagnostics. TraceAsync runs TraceCore on the thread pool. TraceCore resizes the image with
 * BuildHighQualityTracingSource or BuildInteractivePreviewSource, builds a binary mask through
 * ImageTracePreprocess, and hands it to ImageTraceVectorBuilder and ImageTraceSkeletonizer.
 * SilhouetteWithDetails traces an outer boundary and its holes on one upscaled copy and tonal
 * regions on a second working copy, then merges them and filters details that repeat the outer
 * boundary. TechnicalCenterline separates thick masses, traced as filled regions, from thin
 * strokes, traced as skeleton centerlines. The static helpers share no state, and every Mat they
 * return is a new instance that the caller must dispose.
 */
using OpenCvSharp;

namespace Mitania.ImageTracing;

/// <summary>
/// Implements IImageTraceEngine and has no mutable instance fields, so each call to TraceAsync
/// works only on its own request and locals.
/// </summary>
public sealed class OpenCvImageTraceEngine : IImageTraceEngine
{
    public string Name => "Vectorforge.OpenCvTraceEngine";

    /// <summary>
    /// The token is passed to Task.Run, so a token that is already cancelled keeps TraceCore from
    /// starting. Decode failures and cancellations inside TraceCore surface through the returned
    /// task.
    /// </summary>
    public Task<ImageTraceResult> TraceAsync(ImageTraceRequest request, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => TraceCore(request, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Has two exits: an early return for SilhouetteWithDetails, and a shared tail for Silhouette,
    /// LineArt and TechnicalCenterline. Any other mode throws ArgumentOutOfRangeException, but only
    /// after the mask has been built.
    /// </summary>
    private ImageTraceResult TraceCore(ImageTraceRequest request, CancellationToken cancellationToken)
    {
        // total runs until just before the result is built. preprocessWatch is stopped separately
        // in each branch once the masks are ready, so PreprocessDuration and TraceDuration add up
        // to roughly TotalDuration.
        var total = System.Diagnostics.Stopwatch.StartNew();
        var preprocessWatch = System.Diagnostics.Stopwatch.StartNew();
        // Preview requests swap in WithPreviewDefaults here. The detail branch also applies it
        // separately to its outer options, because those can come from OuterSilhouetteOptions
        // instead.
        var workingOptions = request.PreviewOnly
            ? request.Options.WithPreviewDefaults()
            : request.Options;

        // ImreadModes.Unchanged keeps an alpha channel when the format has one, which the
        // alpha-threshold options and the BGRA branch in IsFlatForegroundArtwork depend on. Bytes
        // that cannot be decoded give an empty Mat and end in the exception below.
        using var source = Cv2.ImDecode(request.EncodedImageBytes, ImreadModes.Unchanged);
        if (source.Empty())
        {
            throw new InvalidOperationException("Impossibile decodificare l'immagine di input per il tracing.");
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Filled by whichever branch runs. skeletonBranchCount is set only by TechnicalCenterline
        // and stays 0 in every other mode.
        var contoursBefore = 0;
        var contoursAfter = 0;
        var skeletonBranchCount = 0;
        string? notes = null;

        if (request.Mode == ImageTraceMode.SilhouetteWithDetails)
        {
            // The outer boundary uses OuterSilhouetteOptions when present and falls back to the
            // main options. The interior details always use workingOptions.
            var autoDetailOptions = request.OuterSilhouetteOptions ?? request.Options;
            var effectiveAutoDetailOptions = request.PreviewOnly ? autoDetailOptions.WithPreviewDefaults() : autoDetailOptions;
            var hqOuter = effectiveAutoDetailOptions.LowQualityContourMode;
            // LowQualityContourStrength is clamped to 0..100 and mapped to 0..1; for example, 50
            // becomes 0.5. With low-quality mode off the strength is 0, so every
            // strength-dependent value below falls to its base.
            var hqStrength = hqOuter
                ? Math.Clamp(effectiveAutoDetailOptions.LowQualityContourStrength, 0, 100) / 100.0
                : 0.0;
            // Target long side for the outer pass. At strength 0.5, a final trace targets 2800 +
            // 400 = 3200 px and a preview targets 1800 + 200 = 2000 px; without low-quality mode
            // the targets are 2800 and 1800.
            var outerTargetMaximum = request.PreviewOnly
                ? 1800 + (int)Math.Round(400 * hqStrength)
                : 2800 + (int)Math.Round(800 * hqStrength);
            var detailWorkingMaximum = request.PreviewOnly ? 720 : 2400;
            // The upscale factor is capped at 4, or at up to 6 in low-quality mode. Example: an
            // 800 px source with target 3200 and strength 0.5 has a cap of 800 × 5 = 4000, so it
            // is scaled by 4 to 3200 px and outerSourceScaleX is 0.25.
            using var outerSource = BuildHighQualityTracingSource(
                source,
                outerTargetMaximum,
                hqOuter ? 4.0 + 2.0 * hqStrength : 4.0,
                out var outerSourceScaleX,
                out var outerSourceScaleY);
            // Working limits are raised to at least the upscaled size so they never fall below the
            // image just produced. The outer pass keeps only external contours without holes. When
            // alpha defines the foreground, the alpha cutoff is fixed at 96.
            var outerOptions = CloneOptions(
                effectiveAutoDetailOptions,
                preferExternalContourOnly: true,
                keepHoles: false,
                preferLargestContour: false,
                workingMaxDimension: Math.Max(outerTargetMaximum, Math.Max(outerSource.Width, outerSource.Height)),
                alphaThreshold: effectiveAutoDetailOptions.UseAlphaAsForeground ? (byte)96 : null);
            // Low-quality mode raises simplification, point spacing and smoothing on the outer
            // options only; the detail options keep their values.
            if (hqOuter)
            {
                outerOptions = CreateLowQualityContourOptions(outerOptions);
            }

            // The detail pass keeps holes and nested contours, and sets both blur kernels to 0 so
            // tonal edges are not softened before TonalDetailRegionVectorizer sees them.
            var detailOptions = CloneOptions(
                workingOptions,
                preferExternalContourOnly: false,
                keepHoles: true,
                workingMaxDimension: detailWorkingMaximum,
                alphaThreshold: workingOptions.UseAlphaAsForeground ? (byte)96 : null,
                medianBlurKernel: 0,
                gaussianBlurKernel: 0);
            // The outer mask is always built in Silhouette mode, whatever request.Mode says, and
            // on the upscaled outerSource, so its scale factors chain with outerSourceScaleX/Y.
            using var outerMask = ImageTracePreprocess.BuildBinaryMask(
                outerSource,
                ImageTraceMode.Silhouette,
                outerOptions);

            // A preview shrinks the source with area interpolation to at most 720 px. A final
            // trace upscales to at most 2400 px, but by no more than 1.35×. Example: a 2000 px
            // source gets a cap of 2700, so its target is 2400 and its factor 1.2. A 3000 px
            // source is copied unchanged.
            using var autoDetailWorkingSource = request.PreviewOnly
                ? BuildInteractivePreviewSource(source, detailWorkingMaximum, out var detailScaleX, out var detailScaleY)
                : BuildHighQualityTracingSource(source, detailWorkingMaximum, 1.35, out detailScaleX, out detailScaleY);
            // This is null when low-quality mode is off. A using declaration accepts null, so
            // disposal still works on both paths.
            using var lowQualityOuterMask = hqOuter
                ? BuildLowQualityContourMask(outerMask.BinaryMask, effectiveAutoDetailOptions.LowQualityContourStrength)
                : null;
            // This one mask feeds both contour passes, the closed subject mask and the coverage
            // mask. Changing it here changes all four consistently.
            var outerTraceMask = lowQualityOuterMask ?? outerMask.BinaryMask;
            preprocessWatch.Stop();
            cancellationToken.ThrowIfCancellationRequested();

            var detailModeTraceWatch = System.Diagnostics.Stopwatch.StartNew();
            // The builder's after-filter count is discarded because
            // KeepSignificantDisconnectedContours decides how many outer paths remain;
            // contoursAfter is recomputed later from the final lists.
            var outerPaths = KeepSignificantDisconnectedContours(ImageTraceVectorBuilder.BuildContourPaths(
                outerTraceMask,
                ImageTraceMode.Silhouette,
                outerOptions,
                out var outerBefore,
                out _));

            // A second pass over the same mask with holes and hierarchy enabled. The first pass
            // cannot yield interior contours because it keeps external contours only.
            var outerHierarchyOptions = CloneOptions(
                outerOptions,
                preferExternalContourOnly: false,
                keepHoles: true,
                preferLargestContour: false);

            // Keeps only contours nested at depth 1 or more and rewrites each as a closed Hole or
            // InnerDetail path with depth at least 1, so they sort ahead of the outer boundary
            // later.
            var interiorMaskPaths = ImageTraceVectorBuilder.BuildContourPaths(
                    outerTraceMask,
                    ImageTraceMode.Silhouette,
                    outerHierarchyOptions,
                    out var outerHierarchyBefore,
                    out _)
                .Where(path => path.HierarchyDepth > 0)
                .Select(AsInternalMaskPath)
                .ToList();

            // Interior details are traced only inside the closed subject of the outer mask.
            using var trustedInternalMask = BuildClosedSubjectMask(outerTraceMask);
            // Nearest-neighbour resizing into the frame of the detail working source. The
            // threshold then forces the mask back to strictly 0/255 before it is used as a region
            // limit.
            using var trustedInternalMaskWorkingSize = ResizeMaskTo(trustedInternalMask, autoDetailWorkingSource.Size());
            Cv2.Threshold(trustedInternalMaskWorkingSize, trustedInternalMaskWorkingSize, 127, 255, ThresholdTypes.Binary);
            // Unlike the closed subject mask, this coverage mask is the plain outer mask, without
            // enclosed holes filled. It is used only to choose pixels for the flatness test.
            using var detailCoverageMask = ResizeMaskTo(outerTraceMask, autoDetailWorkingSource.Size());
            Cv2.Threshold(detailCoverageMask, detailCoverageMask, 127, 255, ThresholdTypes.Binary);

            // The flatness test runs only when the outer mask has interior paths; the &&
            // short-circuits it otherwise. Flat artwork skips tonal tracing, so its interior comes
            // only from the holes and islands of the outer mask.
            var flatOuterHierarchy = interiorMaskPaths.Count > 0
                && IsFlatForegroundArtwork(autoDetailWorkingSource, detailCoverageMask, workingOptions.InvertForDarkLines, cancellationToken);

            var detailBefore = 0;
            var detailAfter = 0;
            var tonalPaths = flatOuterHierarchy
                ? System.Array.Empty<TracedPath>()
                : TonalDetailRegionVectorizer.Trace(
                    autoDetailWorkingSource,
                    trustedInternalMaskWorkingSize,
                    detailOptions,
                    out detailBefore,
                    out detailAfter,
                    cancellationToken);

            // Outer and hole paths live in the frame of the outer mask built on the outer source;
            // tonal paths live in the frame of the interior working source.
            var outerSourcePaths = ImageTraceVectorBuilder.ScaleToSource(
                outerPaths,
                outerMask.ScaleToSourceX * outerSourceScaleX,
                outerMask.ScaleToSourceY * outerSourceScaleY)
                .ToList();

            // Interior mask paths come from the same mask as the outer paths, so they use the same
            // combined factor. For example, a mask scale of 1 times an outer source scale of 0.25
            // gives 0.25.
            var trustedInteriorPaths = ImageTraceVectorBuilder.ScaleToSource(
                interiorMaskPaths,
                outerMask.ScaleToSourceX * outerSourceScaleX,
                outerMask.ScaleToSourceY * outerSourceScaleY)
                .ToList();

            // Tonal paths were traced directly on autoDetailWorkingSource, so only the detail
            // resize factor maps them back to source pixels.
            var tonalSourcePaths = ImageTraceVectorBuilder.ScaleToSource(tonalPaths, detailScaleX, detailScaleY).ToList();
            // Mask-derived interior paths are always kept; a tonal path is added only if it does
            // not run along one of them, in either direction.
            var interiorDetailPaths = MergeTrustedInternalMaskPaths(trustedInteriorPaths, tonalSourcePaths);
            if (outerSourcePaths.Count > 0)
            {
                // Drop detail contours that merely duplicate the outer boundary.
                interiorDetailPaths = RemoveOuterLikeDetailContours(interiorDetailPaths, outerSourcePaths);
            }

            // Deepest paths come first, and paths of equal depth are ordered smallest area first.
            // For example, a depth-2 island precedes a depth-1 hole, and every outer boundary is
            // placed after all interior paths.
            var allPaths = interiorDetailPaths
                .OrderByDescending(path => path.HierarchyDepth)
                .ThenBy(path => path.AreaPx)
                .Concat(outerSourcePaths)
                .ToList();

            // contoursBefore adds up the raw counts of all three passes. contoursAfter counts the
            // kept paths before the IsValid filter below, so it can exceed the number of returned
            // paths.
            contoursBefore = outerBefore + outerHierarchyBefore + detailBefore;
            contoursAfter = outerSourcePaths.Count + interiorDetailPaths.Count;
            // Every path has already been scaled to source pixels, so the reported working size
            // equals the source size and both scales are 1.
            var workingWidth = source.Width;
            var workingHeight = source.Height;
            var scaleX = 1.0;
            var scaleY = 1.0;
            var detailSummary = flatOuterHierarchy
                ? $"{trustedInteriorPaths.Count} vuoti/isole dalla maschera del bordo"
                : $"{trustedInteriorPaths.Count} vuoti esatti + {interiorDetailPaths.Count - trustedInteriorPaths.Count} regioni tonali";
            if (hqOuter)
            {
                notes = $"Bordo + dettagli: {outerSourcePaths.Count} bordo esterno ricostruito da sorgente a bassa qualità + {detailSummary}.";
            }
            else
            {
                notes = $"Bordo + dettagli: {outerSourcePaths.Count} bordo esterno completo + {detailSummary}.";
            }
            detailModeTraceWatch.Stop();
            total.Stop();

            // Invalid paths are dropped only here, after the counts and notes were computed.
            return new ImageTraceResult
            {
                Paths = allPaths.Where(path => path.IsValid).ToList(),
                SourceWidth = source.Width,
                SourceHeight = source.Height,
                WorkingWidth = workingWidth,
                WorkingHeight = workingHeight,
                ScaleToSourceX = scaleX,
                ScaleToSourceY = scaleY,
                Diagnostics = new ImageTraceDiagnostics
                {
                    EngineName = Name,
                    Mode = request.Mode,
                    TotalDuration = total.Elapsed,
                    PreprocessDuration = preprocessWatch.Elapsed,
                    TraceDuration = detailModeTraceWatch.Elapsed,
                    ContoursBeforeFilter = contoursBefore,
                    ContoursAfterFilter = contoursAfter,
                    SkeletonBranchCount = 0,
                    Notes = notes
                }
            };
        }

        // Only Silhouette and LineArt get an upscaled contour source. TechnicalCenterline works at
        // the decoded resolution.
        var usesContourSource = request.Mode is ImageTraceMode.Silhouette or ImageTraceMode.LineArt;
        // Low-quality smoothing applies only to plain Silhouette, never to LineArt or
        // TechnicalCenterline.
        var lowQualityOuter = workingOptions.LowQualityContourMode && request.Mode == ImageTraceMode.Silhouette;
        var sourceStrength = lowQualityOuter
            ? Math.Clamp(workingOptions.LowQualityContourStrength, 0, 100) / 100.0
            : 0.0;
        var targetMaximum = request.PreviewOnly
            ? 1800 + (int)Math.Round(400 * sourceStrength)
            : 2800 + (int)Math.Round(800 * sourceStrength);
        // For TechnicalCenterline the target equals the current long side and the cap is 1, so
        // BuildHighQualityTracingSource returns a copy with both scales set to 1. Example for
        // Silhouette: a 1000 px source with target 2800 is scaled to 2800 px, giving a scale of
        // about 0.357.
        using var contourSource = BuildHighQualityTracingSource(
            source,
            usesContourSource ? targetMaximum : Math.Max(source.Width, source.Height),
            usesContourSource ? lowQualityOuter ? 4.0 + 2.0 * sourceStrength : 4.0 : 1.0,
            out var visibleSourceScaleX,
            out var visibleSourceScaleY);

        // Only the contour modes get cloned options. Silhouette forces preferLargestContour to
        // false, while LineArt passes null and so keeps the caller's value. TechnicalCenterline
        // uses workingOptions unchanged.
        var traceOptions = usesContourSource
            ? CloneOptions(
                workingOptions,
                preferLargestContour: request.Mode == ImageTraceMode.Silhouette ? false : null,
                workingMaxDimension: Math.Max(targetMaximum, Math.Max(contourSource.Width, contourSource.Height)),
                alphaThreshold: workingOptions.UseAlphaAsForeground ? (byte)96 : null)
            : workingOptions;
        if (lowQualityOuter)
        {
            traceOptions = CreateLowQualityContourOptions(traceOptions);
        }

        // workingMask records its own scale back to contourSource. The final scale multiplies that
        // by visibleSourceScaleX/Y.
        using var workingMask = ImageTracePreprocess.BuildBinaryMask(contourSource, request.Mode, traceOptions);
        using var finalWorkingMask = lowQualityOuter
            ? BuildLowQualityContourMask(workingMask.BinaryMask, workingOptions.LowQualityContourStrength)
            : null;
        var tracingMask = finalWorkingMask ?? workingMask.BinaryMask;
        preprocessWatch.Stop();
        cancellationToken.ThrowIfCancellationRequested();

        var traceWatch = System.Diagnostics.Stopwatch.StartNew();
        IReadOnlyList<TracedPath> paths;

        switch (request.Mode)
        {
            case ImageTraceMode.Silhouette:
            case ImageTraceMode.LineArt:
            {
                // Both counts come from the builder. For Silhouette, contoursAfter is overwritten
                // below with the number of components that survive the significance filter.
                paths = ImageTraceVectorBuilder.BuildContourPaths(tracingMask, request.Mode, traceOptions, out contoursBefore, out contoursAfter);
                if (request.Mode == ImageTraceMode.Silhouette)
                {
                    // Keeps the largest closed non-hole component plus separate components of at
                    // least 0.25% of its area. Holes are dropped here.
                    paths = KeepSignificantDisconnectedContours(paths);
                    contoursAfter = paths.Count;
                    notes = lowQualityOuter
                        ? paths.Count <= 1
                            ? "Bordo bassa qualità: sagoma ricampionata e ricostruita con levigatura anti-pixel."
                            : $"Bordo bassa qualità: ricostruiti {paths.Count} componenti separati con levigatura anti-pixel."
                        : paths.Count <= 1
                            ? "Bordo esterno: componente principale tracciato con fitting sub-pixel."
                            : $"Bordo esterno: conservati {paths.Count} componenti separati significativi.";
                }
                if (request.Mode == ImageTraceMode.LineArt)
                {
                    notes = "Line art: contorni reali dei tratti scuri, con levigatura anti-scalino. Usa Centerline solo se vuoi una linea singola al centro del tratto.";
                }
                break;
            }
            // Splits the mask into thick filled masses and thin strokes. The masses become filled
            // paths; the skeleton of what remains becomes centerlines.
            case ImageTraceMode.TechnicalCenterline:
            {
                using var distance = new Mat();
                // Float map of each foreground pixel's L2 distance to the nearest background
                // pixel. On the skeleton this is about half the local stroke width.
                Cv2.DistanceTransform(workingMask.BinaryMask, distance, DistanceTypes.L2, DistanceTransformMasks.Mask5);
                var binary = ImageTraceVectorBuilder.ToBinaryArray(workingMask.BinaryMask);
                // This skeleton of the full mask is used only to estimate the typical stroke
                // radius. The centerlines come from a second skeleton built after the masses are
                // removed.
                var skeleton = ImageTraceSkeletonizer.ZhangSuenThin(binary);
                var baseStrokeRadius = EstimateDominantStrokeRadius(distance, skeleton);
                var filledRegionRadius = ResolveFilledRegionRadius(baseStrokeRadius);
                using var recoveredMask = BuildRecoveredFilledMask(
                    workingMask.BinaryMask,
                    distance,
                    baseStrokeRadius,
                    filledRegionRadius,
                    workingOptions);

                // contoursAfter > 0 means at least one thick mass survived recovery. It drives
                // both the subtraction below and the choice of note.
                var filledPaths = ImageTraceVectorBuilder.BuildFilledRegionPaths(
                    recoveredMask,
                    workingOptions,
                    out contoursBefore,
                    out contoursAfter);

                // The recovered masses, grown by one 3×3 step, are cut out of a copy of the
                // foreground so their edges do not leave skeleton spurs. The copy keeps
                // workingMask.BinaryMask unchanged.
                using var cleanedForeground = workingMask.BinaryMask.Clone();
                if (contoursAfter > 0)
                {
                    using var recoveredStrokes = recoveredMask.Clone();
                    using var repairKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3));
                    Cv2.Dilate(recoveredStrokes, recoveredStrokes, repairKernel);
                    Cv2.BitwiseNot(recoveredStrokes, recoveredStrokes);
                    Cv2.BitwiseAnd(cleanedForeground, recoveredStrokes, cleanedForeground);
                }

                var cleanedBinary = ImageTraceVectorBuilder.ToBinaryArray(cleanedForeground);
                var thinnedSkeleton = ImageTraceSkeletonizer.ZhangSuenThin(cleanedBinary);
                // Example with MinBranchLengthPx 10: bridgeDistance = round(5.5) = 6 (clamped to
                // 2..10) and shortBranchLimit = max(4, 5) = 5.
                var bridgeDistance = Math.Clamp((int)Math.Round(Math.Max(2.0, workingOptions.MinBranchLengthPx * 0.55)), 2, 10);
                var shortBranchLimit = Math.Max(4, workingOptions.MinBranchLengthPx / 2);
                // Order matters: endpoints are bridged first, short branches are pruned next, and
                // a second bridge one pixel tighter (at least 2) runs on the pruned skeleton. With
                // the values above, that is 6, then prune below 5, then 5.
                ImageTraceSkeletonizer.BridgeNearbyEndpoints(thinnedSkeleton, bridgeDistance);
                ImageTraceSkeletonizer.PruneShortBranches(thinnedSkeleton, shortBranchLimit);
                ImageTraceSkeletonizer.BridgeNearbyEndpoints(thinnedSkeleton, Math.Max(2, bridgeDistance - 1));

                var skeletonPaths = ImageTraceVectorBuilder.BuildCenterlinePaths(thinnedSkeleton, workingOptions, out skeletonBranchCount);
                // Centerlines come before filled regions, and within each group longer polylines
                // come first, measured by EstimatePathLength.
                var combinedPaths = skeletonPaths
                    .Concat(filledPaths)
                    .OrderBy(path => path.Semantic == PathSemantic.FilledRegion ? 1 : 0)
                    .ThenByDescending(path => EstimatePathLength(path.Points))
                    .ToList();

                paths = combinedPaths;
                // The area count is the number of distinct FillGroupId values among the filled
                // paths, so one mass with holes counts once.
                notes = contoursAfter > 0
                    ? $"Centerline ibrida: {skeletonPaths.Count} linee pulite + {contoursAfter} contorni in {filledPaths.Select(path => path.FillGroupId).Distinct().Count()} aree piene. Spessore base ~{baseStrokeRadius * 2d:0.0}px, riempimento oltre ~{filledRegionRadius * 2d:0.0}px."
                    : $"Centerline pulita: {skeletonPaths.Count} linee, bridge gap={bridgeDistance}px e prune<{shortBranchLimit}px. Nessuna massa nettamente più spessa rilevata.";
                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(request.Mode), request.Mode, null);
        }

        traceWatch.Stop();
        total.Stop();

        // Invalid paths are removed before scaling. The scale combines the mask's own factor with
        // the upscale factor; for example, 1 × 0.357 maps 2800 px work coordinates back onto a
        // 1000 px source.
        var validPaths = paths.Where(p => p.IsValid).ToList();
        var scaledBack = ImageTraceVectorBuilder.ScaleToSource(
            validPaths,
            workingMask.ScaleToSourceX * visibleSourceScaleX,
            workingMask.ScaleToSourceY * visibleSourceScaleY);

        return new ImageTraceResult
        {
            Paths = scaledBack,
            SourceWidth = source.Width,
            SourceHeight = source.Height,
            WorkingWidth = workingMask.WorkingWidth,
            WorkingHeight = workingMask.WorkingHeight,
            ScaleToSourceX = workingMask.ScaleToSourceX * visibleSourceScaleX,
            ScaleToSourceY = workingMask.ScaleToSourceY * visibleSourceScaleY,
            Diagnostics = new ImageTraceDiagnostics
            {
                EngineName = Name,
                Mode = request.Mode,
                TotalDuration = total.Elapsed,
                PreprocessDuration = preprocessWatch.Elapsed,
                TraceDuration = traceWatch.Elapsed,
                ContoursBeforeFilter = contoursBefore,
                ContoursAfterFilter = contoursAfter,
                SkeletonBranchCount = skeletonBranchCount,
                Notes = notes
            }
        };
    }


    /// <summary>
    /// Returns the subject's silhouette with enclosed gaps filled: a 3×3 elliptical close, then a
    /// flood fill of the background from every border pixel. Everything the flood does not reach
    /// counts as subject.
    /// </summary>
    private static Mat BuildClosedSubjectMask(Mat strokeMask)
    {
        using var cleaned = strokeMask.Clone();
        using (var repair = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
        {
            Cv2.MorphologyEx(cleaned, cleaned, MorphTypes.Close, repair);
        }

        // Flooded pixels become 128, foreground stays 255 and enclosed background stays 0. This
        // lets InRange pick out exactly the reachable background.
        var flood = cleaned.Clone();
        try
        {
            // Seeding runs along all four borders. Pixels already flooded or set to foreground are
            // skipped by FloodBackgroundSeed, so each background region reachable from the border
            // is filled only once.
            for (var x = 0; x < flood.Cols; x++)
            {
                FloodBackgroundSeed(flood, x, 0);
                FloodBackgroundSeed(flood, x, flood.Rows - 1);
            }

            for (var y = 0; y < flood.Rows; y++)
            {
                FloodBackgroundSeed(flood, 0, y);
                FloodBackgroundSeed(flood, flood.Cols - 1, y);
            }

            using var background = new Mat();
            Cv2.InRange(flood, new Scalar(128), new Scalar(128), background);
            var subject = new Mat();
            Cv2.BitwiseNot(background, subject);

            // Both areas are fractions of the image. For example, with a stroke area of 0.10 the
            // subject must cover more than 0.105, so a mask that encloses almost nothing falls
            // back to the closed mask.
            var strokeArea = Cv2.CountNonZero(strokeMask) / (double)Math.Max(1, strokeMask.Rows * strokeMask.Cols);
            var subjectArea = Cv2.CountNonZero(subject) / (double)Math.Max(1, subject.Rows * subject.Cols);
            // A subject of over 94% usually means the border flood found almost no background.
            // Either case returns a clone of the closed mask instead of the filled subject.
            if (subjectArea > 0.94 || subjectArea < Math.Max(0.002, strokeArea * 1.05))
            {
                subject.Dispose();
                subject = cleaned.Clone();
            }
            return subject;
        }
        finally
        {
            flood.Dispose();
        }
    }

    /// <summary>
    /// Fills only in-bounds pixels that are still 0, using OpenCV's default 4-connectivity.
    /// Out-of-range coordinates and pixels already filled are ignored.
    /// </summary>
    private static void FloodBackgroundSeed(Mat mask, int x, int y)
    {
        if (x < 0 || y < 0 || x >= mask.Cols || y >= mask.Rows || mask.At<byte>(y, x) != 0)
        {
            return;
        }

        Cv2.FloodFill(mask, new Point(x, y), new Scalar(128));
    }

    /// <summary>
    /// Copies every listed ImageTraceOptions property, and each non-null argument replaces one of
    /// them. A property added to ImageTraceOptions but not listed here falls back to its
    /// initializer value in every clone.
    /// </summary>
    private static ImageTraceOptions CloneOptions(
        ImageTraceOptions source,
        bool? preferExternalContourOnly = null,
        bool? keepHoles = null,
        bool? preferLargestContour = null,
        int? workingMaxDimension = null,
        byte? alphaThreshold = null,
        int? medianBlurKernel = null,
        int? gaussianBlurKernel = null,
        double? simplifyTolerancePx = null,
        double? minPointSpacingPx = null,
        int? smoothPasses = null,
        double? curveSmoothness = null)
    {
        return new ImageTraceOptions
        {
            WorkingMaxDimension = workingMaxDimension ?? source.WorkingMaxDimension,
            PreviewMaxDimension = source.PreviewMaxDimension,
            Brightness = source.Brightness,
            Contrast = source.Contrast,
            Gamma = source.Gamma,
            MedianBlurKernel = medianBlurKernel ?? source.MedianBlurKernel,
            GaussianBlurKernel = gaussianBlurKernel ?? source.GaussianBlurKernel,
            Threshold = source.Threshold,
            InvertForDarkLines = source.InvertForDarkLines,
            MorphOpenIterations = source.MorphOpenIterations,
            MorphCloseIterations = source.MorphCloseIterations,
            MinContourAreaPx = source.MinContourAreaPx,
            MinHoleAreaPx = source.MinHoleAreaPx,
            MinBranchLengthPx = source.MinBranchLengthPx,
            SimplifyTolerancePx = simplifyTolerancePx ?? source.SimplifyTolerancePx,
            MinPointSpacingPx = minPointSpacingPx ?? source.MinPointSpacingPx,
            SmoothPolylines = source.SmoothPolylines,
            SmoothPasses = smoothPasses ?? source.SmoothPasses,
            KeepHoles = keepHoles ?? source.KeepHoles,
            UseAdaptiveThresholdForLineArt = source.UseAdaptiveThresholdForLineArt,
            AdaptiveBlockSize = source.AdaptiveBlockSize,
            AdaptiveC = source.AdaptiveC,
            PreferExternalContourOnly = preferExternalContourOnly ?? source.PreferExternalContourOnly,
            UseCenterlineForLineArt = source.UseCenterlineForLineArt,
            CannyThreshold1 = source.CannyThreshold1,
            CannyThreshold2 = source.CannyThreshold2,
            RemoveTinyIslands = source.RemoveTinyIslands,
            UseAlphaAsForeground = source.UseAlphaAsForeground,
            AlphaThreshold = alphaThreshold ?? source.AlphaThreshold,
            DetectUniformBackground = source.DetectUniformBackground,
            BackgroundTolerance = source.BackgroundTolerance,
            PreferLargestContour = preferLargestContour ?? source.PreferLargestContour,
            OrderHolesFirst = source.OrderHolesFirst,
            InternalDetailStrength = source.InternalDetailStrength,
            CurveSmoothness = curveSmoothness ?? source.CurveSmoothness,
            LowQualityContourMode = source.LowQualityContourMode,
            LowQualityContourStrength = source.LowQualityContourStrength
        };
    }

    /// <summary>
    /// Loosens tracing in proportion to strength. Example at strength 100 with tolerance 0.5,
    /// spacing 0.3, 2 passes and smoothness 40: the result is 1.75, 0.75, 4 passes and 40 + 40 ×
    /// 0.75 = 70.
    /// </summary>
    private static ImageTraceOptions CreateLowQualityContourOptions(ImageTraceOptions source)
    {
        var strength = Math.Clamp(source.LowQualityContourStrength, 0d, 100d) / 100d;
        var simplifyTolerancePx = Math.Clamp(source.SimplifyTolerancePx + 1.25 * strength, 0.12, 2.2);
        var minPointSpacingPx = Math.Clamp(source.MinPointSpacingPx + 0.45 * strength, 0.18, 1.3);
        var safeBaseSmoothPasses = Math.Clamp(source.SmoothPasses, 0, 5);
        // Clamping with the base as the lower bound means the extra passes can only add, never
        // remove, and the total stays at 5 or fewer.
        var smoothPasses = Math.Clamp(safeBaseSmoothPasses + (int)Math.Ceiling(2 * strength), safeBaseSmoothPasses, 5);
        var safeBaseCurveSmoothness = Math.Clamp(source.CurveSmoothness, 0, 80);
        // Moves smoothness up to 75% of the way toward 80. It never drops below the base value
        // clamped to 0..80.
        var curveSmoothness = Math.Clamp(
            safeBaseCurveSmoothness + ((80 - safeBaseCurveSmoothness) * strength * 0.75),
            safeBaseCurveSmoothness,
            80);

        return CloneOptions(
            source,
            simplifyTolerancePx: simplifyTolerancePx,
            minPointSpacingPx: minPointSpacingPx,
            smoothPasses: smoothPasses,
            curveSmoothness: curveSmoothness);
    }

    /// <summary>
    /// Returns a new binarized mask whose boundary comes from a blurred signed distance field, or a
    /// binarized copy of the input when the mask is nearly empty, nearly full, or when smoothing
    /// would change the filled area too much.
    /// </summary>
    private static Mat BuildLowQualityContourMask(Mat sourceMask, double correctionStrength)
    {
        using var foreground = new Mat();
        // Forces the input to 0/255, since the distance transforms treat any nonzero pixel as
        // foreground.
        Cv2.Threshold(sourceMask, foreground, 127, 255, ThresholdTypes.Binary);
        var foregroundFraction = Cv2.CountNonZero(foreground) / Math.Max(1d, foreground.Rows * (double)foreground.Cols);
        // Below 0.01% or at 99.5% and above there is effectively no boundary to smooth, and one of
        // the two distance transforms would have little to measure.
        if (foregroundFraction <= 0.0001 || foregroundFraction >= 0.995)
        {
            return foreground.Clone();
        }

        // Smooth the signed distance field of the binary mask instead of the raster
        // pixels, so the extracted polygon loses its pixel steps.
        using var background = new Mat();
        // Each pixel of the background's distance transform holds the distance to the nearest
        // foreground pixel, which is the outside half of the signed field.
        Cv2.BitwiseNot(foreground, background);
        using var foregroundDistance = new Mat();
        using var backgroundDistance = new Mat();
        Cv2.DistanceTransform(foreground, foregroundDistance, DistanceTypes.L2, DistanceTransformMasks.Mask5);
        Cv2.DistanceTransform(background, backgroundDistance, DistanceTypes.L2, DistanceTransformMasks.Mask5);

        using var signedDistance = new Mat();
        // Positive inside, negative outside. The blur anti-aliases the resulting
        // polygon instead of scaling one pixel into a visible block.
        Cv2.Subtract(foregroundDistance, backgroundDistance, signedDistance);

        // Sigma ranges from 0.45 to 3.25 px. The kernel is 2·clamp(ceil(3σ), 2, 10) + 1: strength
        // 0 gives ceil(1.35) = 2, so 5; strength 100 gives ceil(9.75) = 10, so 21.
        var correction = Math.Clamp(correctionStrength, 0d, 100d) / 100d;
        var sigmaPixels = 0.45 + 2.8 * correction;
        var kernel = Math.Clamp((int)Math.Ceiling(sigmaPixels * 3d), 2, 10) * 2 + 1;
        using var smooth = new Mat();
        Cv2.GaussianBlur(signedDistance, smooth, new Size(kernel, kernel), sigmaPixels, sigmaPixels, BorderTypes.Reflect101);
        using var thresholded = new Mat();
        // Keeps strictly positive smoothed distances, which places the new boundary on the zero
        // level of the blurred field. The float result is converted to 8-bit below.
        Cv2.Threshold(smooth, thresholded, 0, 255, ThresholdTypes.Binary);
        var result = new Mat();
        thresholded.ConvertTo(result, MatType.CV_8UC1);

        // Never let the correction change the total filled area materially.
        var resultFraction = Cv2.CountNonZero(result) / Math.Max(1d, result.Rows * (double)result.Cols);
        // The allowed drift is the larger of 0.6% of the image and 2.5–5% of the foreground.
        // Example: foreground 0.30 at strength 100 allows 0.015, so a result of 0.32 is rejected.
        var allowedFillDifference = Math.Max(0.006, foregroundFraction * (0.025 + 0.025 * correction));
        if (Math.Abs(resultFraction - foregroundFraction) > allowedFillDifference)
        {
            result.Dispose();
            return foreground.Clone();
        }

        return result;
    }

    /// <summary>
    /// Only ever upscales, with cubic interpolation. The target is at least 512 px and at most
    /// currentMax × maximumScale. The out parameters hold the source-to-result ratios needed to
    /// scale traced points back.
    /// </summary>
    private static Mat BuildHighQualityTracingSource(
        Mat source,
        int targetMaxDimension,
        double maximumScale,
        out double scaleToOriginalX,
        out double scaleToOriginalY)
    {
        var currentMax = Math.Max(source.Width, source.Height);
        var safeMaximumScale = Math.Max(1, maximumScale);
        // Example: a 300×200 source with target 2800 and cap 4 has a ceiling of 1200, so the
        // target is 1200, the factor 4, the output 1200×800, and both scales 0.25.
        var ceiling = Math.Max(currentMax, (int)Math.Round(currentMax * safeMaximumScale));
        var target = Math.Max(currentMax, Math.Min(Math.Max(512, targetMaxDimension), ceiling));
        // When the source is already at least as large as the target, a copy is returned so the
        // caller can always dispose the result.
        if (target <= currentMax)
        {
            scaleToOriginalX = 1;
            scaleToOriginalY = 1;
            return source.Clone();
        }

        var factor = target / (double)currentMax;
        var width = Math.Max(1, (int)Math.Round(source.Width * factor));
        var height = Math.Max(1, (int)Math.Round(source.Height * factor));
        var hq = new Mat();
        Cv2.Resize(source, hq, new Size(width, height), 0, 0, InterpolationFlags.Cubic);
        scaleToOriginalX = source.Width / (double)width;
        scaleToOriginalY = source.Height / (double)height;
        return hq;
    }

    /// <summary>
    /// Riduce la sorgente per la preview interattiva a un lato maggiore compreso tra 384 e 1100 px,
    /// con interpolazione Area. Le sorgenti già più piccole vengono solo copiate.
    /// </summary>
    private static Mat BuildInteractivePreviewSource(
        Mat source,
        int maximumDimension,
        out double scaleToOriginalX,
        out double scaleToOriginalY)
    {
        var currentMax = Math.Max(source.Width, source.Height);
        // Whatever the caller asks for, the long side ends up between 384 and 1100 px. Example: a
        // 2000×1000 source with 720 gives factor 0.36, an output of 720×360 and scales of about
        // 2.78.
        var target = Math.Clamp(maximumDimension, 384, 1100);
        if (currentMax <= target)
        {
            scaleToOriginalX = 1;
            scaleToOriginalY = 1;
            return source.Clone();
        }

        var factor = target / (double)currentMax;
        var width = Math.Max(1, (int)Math.Round(source.Width * factor));
        var height = Math.Max(1, (int)Math.Round(source.Height * factor));
        var output = new Mat();
        var interpolation = InterpolationFlags.Area;
        Cv2.Resize(source, output, new Size(width, height), 0, 0, interpolation);
        scaleToOriginalX = source.Width / (double)width;
        scaleToOriginalY = source.Height / (double)height;
        return output;
    }

    /// <summary>
    /// Nearest-neighbour interpolation introduces no intermediate values into a 0/255 mask. A new
    /// Mat is returned even when the size already matches.
    /// </summary>
    private static Mat ResizeMaskTo(Mat source, Size targetSize)
    {
        if (source.Width == targetSize.Width && source.Height == targetSize.Height)
        {
            return source.Clone();
        }

        var output = new Mat();
        Cv2.Resize(source, output, targetSize, 0, 0, InterpolationFlags.Nearest);
        return output;
    }

    /// <summary>
    /// Keeps only valid, closed, non-hole paths, largest first. The largest always stays, others
    /// need at least 0.25% of its area, and at most 96 are returned. Example: a largest area of
    /// 400000 px² sets the threshold at 1000.
    /// </summary>
    private static List<TracedPath> KeepSignificantDisconnectedContours(IReadOnlyList<TracedPath> paths)
    {
        var ordered = paths
            .Where(path => path.IsValid && path.Closed && !path.IsHole)
            .OrderByDescending(path => path.AreaPx)
            .ToList();

        if (ordered.Count <= 1)
        {
            return ordered;
        }

        // Math.Max(1, …) keeps the threshold positive when the largest area is 0. Because the list
        // is sorted by area, the Where stops admitting paths once one falls below the threshold.
        var dominant = Math.Max(1, ordered[0].AreaPx);
        var relativeMinimum = dominant * 0.0025;
        return ordered
            .Where((path, index) => index == 0 || path.AreaPx >= relativeMinimum)
            .Take(96)
            .ToList();
    }

    /// <summary>
    /// Rebuilds the path with new point and Bezier lists, marks it closed, gives it the Hole or
    /// InnerDetail semantic and the Trace/Engrave layer hint, and raises its depth to at least 1.
    /// </summary>
    private static TracedPath AsInternalMaskPath(TracedPath path)
    {
        return new TracedPath
        {
            Points = path.Points.ToList(),
            BezierSegments = path.BezierSegments.ToList(),
            Closed = true,
            IsHole = path.IsHole,
            Semantic = path.IsHole ? PathSemantic.Hole : PathSemantic.InnerDetail,
            AreaPx = path.AreaPx,
            LayerHint = "Trace/Engrave",
            HierarchyDepth = Math.Max(1, path.HierarchyDepth),
            FillGroupId = path.FillGroupId
        };
    }

    /// <summary>
    /// Reports whether most foreground pixels fall on one side of a fixed gray band, suggesting
    /// flat artwork rather than shaded content. foregroundMask must have the same size as source,
    /// which the caller ensures with ResizeMaskTo.
    /// </summary>
    private static bool IsFlatForegroundArtwork(
        Mat source,
        Mat foregroundMask,
        bool darkForeground,
        CancellationToken cancellationToken)
    {
        using var gray = new Mat();
        if (source.Channels() == 1)
        {
            source.CopyTo(gray);
        }
        else
        {
            Cv2.CvtColor(source, gray, source.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        }

        // The sampling step keeps about 900 samples along the long side. For example, 2400 px
        // gives step 2 and 720 px gives step 1.
        var step = Math.Max(1, Math.Max(gray.Width, gray.Height) / 900);
        long total = 0;
        long matching = 0;
        for (var y = 0; y < gray.Rows; y += step)
        {
            // Cancellation is checked only on sampled rows whose index is a multiple of 32,
            // keeping the check out of the inner loop.
            if ((y & 31) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            for (var x = 0; x < gray.Cols; x += step)
            {
                if (foregroundMask.At<byte>(y, x) == 0)
                {
                    continue;
                }

                var value = gray.At<byte>(y, x);
                total++;
                // For dark foreground a pixel matches at 142 or below; otherwise it matches at 113
                // or above. Mask pixels of 0 are never sampled.
                if (darkForeground ? value <= 142 : value >= 113)
                {
                    matching++;
                }
            }
        }

        // At least 32 samples are required, so a tiny or empty coverage mask always counts as not
        // flat, and then at least 80% must match.
        return total >= 32 && matching / (double)total >= 0.80;
    }

    /// <summary>
    /// Keeps every mask-derived path and appends each tonal path unless it runs along a mask path.
    /// The test runs in both directions because FollowsOuterBoundary checks only the first
    /// argument's samples against the second path.
    /// </summary>
    private static List<TracedPath> MergeTrustedInternalMaskPaths(
        IReadOnlyList<TracedPath> trustedMaskPaths,
        IReadOnlyList<TracedPath> tonalPaths)
    {
        if (trustedMaskPaths.Count == 0)
        {
            return tonalPaths.ToList();
        }

        var merged = trustedMaskPaths.ToList();
        foreach (var tonalPath in tonalPaths)
        {
            if (!trustedMaskPaths.Any(trusted =>
                    FollowsOuterBoundary(tonalPath.Points, trusted.Points) || FollowsOuterBoundary(trusted.Points, tonalPath.Points)))
            {
                merged.Add(tonalPath);
            }
        }

        return merged;
    }

    /// <summary>
    /// Drops detail paths with fewer than 3 points, and any detail path that either matches an
    /// outer path's bounding box or runs along an outer path.
    /// </summary>
    private static List<TracedPath> RemoveOuterLikeDetailContours(
        IReadOnlyList<TracedPath> detailPaths,
        IReadOnlyList<TracedPath> outerPaths)
    {
        if (detailPaths.Count == 0 || outerPaths.Count == 0)
        {
            return detailPaths.ToList();
        }

        // Confronta ciascun candidato con ogni contorno esterno singolarmente,
        // non con l'unione dei bounds di tutti i contorni esterni.
        var outerBounds = outerPaths
            .Where(path => path.Points.Count >= 3)
            .Select(path =>
            {
                var bounds = GetTraceBounds(path.Points);
                var w = Math.Max(1d, bounds.Right - bounds.Left);
                var h = Math.Max(1d, bounds.Bottom - bounds.Top);
                // The per-outer edge tolerance is 1.8% of the shorter side, clamped to 2..18 px.
                // For example, a 1000×600 outer boundary gives 10.8 px.
                return (Bounds: bounds, Width: w, Height: h, Tolerance: Math.Clamp(Math.Min(w, h) * 0.018, 2d, 18d));
            })
            .ToList();
        if (outerBounds.Count == 0)
        {
            return detailPaths.ToList();
        }

        var filtered = new List<TracedPath>(detailPaths.Count);
        foreach (var tonalPath in detailPaths)
        {
            if (tonalPath.Points.Count < 3)
            {
                continue;
            }

            var bounds = GetTraceBounds(tonalPath.Points);
            var isSymmetric = false;
            foreach (var outer in outerBounds)
            {
                var detailWidthRatio = Math.Max(0d, bounds.Right - bounds.Left) / outer.Width;
                var detailHeightRatio = Math.Max(0d, bounds.Bottom - bounds.Top) / outer.Height;
                var similarEdges = 0;
                if (Math.Abs(bounds.Left - outer.Bounds.Left) <= outer.Tolerance)
                {
                    similarEdges++;
                }
                if (Math.Abs(bounds.Right - outer.Bounds.Right) <= outer.Tolerance)
                {
                    similarEdges++;
                }
                if (Math.Abs(bounds.Top - outer.Bounds.Top) <= outer.Tolerance)
                {
                    similarEdges++;
                }
                if (Math.Abs(bounds.Bottom - outer.Bounds.Bottom) <= outer.Tolerance)
                {
                    similarEdges++;
                }

                // A box match needs the detail to span at least 82% of the outer's width and
                // height, with at least 3 of the 4 box edges within tolerance. One matching outer
                // path is enough to reject the detail.
                if (detailWidthRatio >= 0.82
                    && detailHeightRatio >= 0.82
                    && similarEdges >= 3)
                {
                    isSymmetric = true;
                    break;
                }
            }

            // Scarta anche i candidati che seguono il contorno esterno per quasi tutti i campioni.
            if (!isSymmetric && !outerPaths.Any(outer => FollowsOuterBoundary(tonalPath.Points, outer.Points)))
            {
                filtered.Add(tonalPath);
            }
        }

        return filtered;
    }

    /// <summary>
    /// True when at least 88% of the sampled detail points lie within tolerance of the closed outer
    /// polyline. The test is one-directional: it checks only detail points against the outer path.
    /// </summary>
    private static bool FollowsOuterBoundary(
        IReadOnlyList<TracePoint> detail,
        IReadOnlyList<TracePoint> outer)
    {
        if (detail.Count < 3 || outer.Count < 3)
        {
            return false;
        }

        var outerBounds = GetTraceBounds(outer);
        var outerWidth = Math.Max(1d, outerBounds.Right - outerBounds.Left);
        var outerHeight = Math.Max(1d, outerBounds.Bottom - outerBounds.Top);
        // The tolerance is 0.28% of the outer's shorter side, clamped to 0.85..3.5 px. For
        // example, a 1000×600 outer gives 1.68 px.
        var tolerance = Math.Clamp(Math.Min(outerWidth, outerHeight) * 0.0028, 0.85, 3.5);
        var toleranceSquared = tolerance * tolerance;
        // The stride caps the samples at roughly 128 to 255 per detail, because each sample scans
        // every outer segment.
        var stride = Math.Max(1, detail.Count / 128);
        var sampled = 0;
        var near = 0;
        for (var i = 0; i < detail.Count; i += stride)
        {
            sampled++;
            if (IsNearClosedPath(detail[i], outer, toleranceSquared))
            {
                near++;
            }
        }

        // At least 3 samples are required. Since detail.Count ≥ 3 and stride 1 applies below 256
        // points, this only fails for very short inputs.
        return sampled >= 3 && near / (double)sampled >= 0.88;
    }

    /// <summary>
    /// The modulo index includes the closing segment from the last point back to the first, so the
    /// path is treated as closed. The scan returns on the first segment within range.
    /// </summary>
    private static bool IsNearClosedPath(
        TracePoint point,
        IReadOnlyList<TracePoint> path,
        double maximumDistanceSquared)
    {
        for (var i = 0; i < path.Count; i++)
        {
            var a = path[i];
            var b = path[(i + 1) % path.Count];
            if (DistanceToSegmentSquared(point, a, b) <= maximumDistanceSquared)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Projects the point onto the segment with t clamped to [0,1]. Example: segment (0,0)–(10,0)
    /// and point (15,3) give t = 1.5, clamped to 1, for a distance² of 25 + 9 = 34.
    /// </summary>
    private static double DistanceToSegmentSquared(TracePoint point, TracePoint start, TracePoint end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;
        // A zero-length segment falls back to the point-to-point distance and avoids dividing by
        // zero.
        if (lengthSquared <= 1e-12)
        {
            var px = point.X - start.X;
            var py = point.Y - start.Y;
            return px * px + py * py;
        }

        var t = Math.Clamp(((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared, 0, 1);
        var x = start.X + dx * t;
        var y = start.Y + dy * t;
        var rx = point.X - x;
        var ry = point.Y - y;
        return rx * rx + ry * ry;
    }

    /// <summary>
    /// With no points the bounds stay at ±infinity, so every caller first requires at least 3
    /// points.
    /// </summary>
    private static (double Left, double Top, double Right, double Bottom) GetTraceBounds(IReadOnlyList<TracePoint> points)
    {
        var left = double.PositiveInfinity;
        var top = double.PositiveInfinity;
        var right = double.NegativeInfinity;
        var bottom = double.NegativeInfinity;
        foreach (var point in points)
        {
            left = Math.Min(left, point.X);
            top = Math.Min(top, point.Y);
            right = Math.Max(right, point.X);
            bottom = Math.Max(bottom, point.Y);
        }
        return (left, top, right, bottom);
    }

    /// <summary>
    /// Takes distance values at interior skeleton pixels and returns their 40th percentile as the
    /// typical stroke half-width, clamped to 1..12. With no usable samples it returns 1.5.
    /// </summary>
    private static double EstimateDominantStrokeRadius(Mat distanceMap, byte[,] skeleton)
    {
        var samples = new List<double>();
        var rows = skeleton.GetLength(0);
        var cols = skeleton.GetLength(1);

        for (var row = 1; row < rows - 1; row++)
        {
            for (var col = 1; col < cols - 1; col++)
            {
                if (skeleton[row, col] == 0)
                {
                    continue;
                }

                var value = distanceMap.At<float>(row, col);
                // Values below 0.9 are skipped as skeleton pixels on the outline of one-pixel
                // features, along with NaN and infinity.
                if (value >= 0.9f && !float.IsNaN(value) && !float.IsInfinity(value))
                {
                    samples.Add(value);
                }
            }
        }

        if (samples.Count == 0)
        {
            return 1.5;
        }

        samples.Sort();
        // Example: 11 sorted samples give index round(10 × 0.4) = 4. The percentile sits below the
        // median, so thick masses, which produce larger values, pull it less.
        var percentileIndex = Math.Clamp((int)Math.Round((samples.Count - 1) * 0.4), 0, samples.Count - 1);
        var stableRadius = samples[percentileIndex];

        // With fewer than 18 samples the estimate is capped at 1.8, so a small sample of thick
        // pixels cannot set a large base radius.
        if (samples.Count < 18)
        {
            stableRadius = Math.Min(stableRadius, 1.8);
        }

        return Math.Clamp(stableRadius, 1.0, 12.0);
    }

    /// <summary>
    /// Example: base 2 gives max(3.9, 3.75) = 3.9. Base 1 gives 2.75, which is raised to 3; base 12
    /// gives 23.4. The result stays within 3..24.
    /// </summary>
    private static double ResolveFilledRegionRadius(double baseStrokeRadius)
    {
        var adaptive = Math.Max(baseStrokeRadius * 1.95, baseStrokeRadius + 1.75);
        return Math.Clamp(adaptive, 3.0, 24.0);
    }

    /// <summary>
    /// Finds thick cores, grows them inside a thickness envelope, dilates the result and clips it
    /// to sourceMask. Weakly supported and small components are then removed. Returns a new 8-bit
    /// mask that is all zero when no core exists.
    /// </summary>
    private static Mat BuildRecoveredFilledMask(
        Mat sourceMask,
        Mat distanceMap,
        double baseStrokeRadius,
        double filledRegionRadius,
        ImageTraceOptions options)
    {
        using var stableCore = BuildStableFilledCoreMask(distanceMap, baseStrokeRadius, filledRegionRadius);
        if (Cv2.CountNonZero(stableCore) == 0)
        {
            return stableCore.Clone();
        }

        var envelope = new Mat();
        try
        {
            // The envelope holds the foreground pixels that are clearly thicker
            // than a regular stroke.
            var envelopeRadius = Math.Max(
                Math.Max(baseStrokeRadius * 1.2, baseStrokeRadius + 0.55),
                filledRegionRadius * 0.73);
            using (var envelopeDistanceMask = new Mat())
            {
                Cv2.Threshold(distanceMap, envelopeDistanceMask, envelopeRadius, 255, ThresholdTypes.Binary);
                envelopeDistanceMask.ConvertTo(envelope, MatType.CV_8UC1);
            }

            using var element = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3));
            using var region = stableCore.Clone();
            using var expanded = new Mat();
            using var added = new Mat();
            // Example: filled 3.9 gives ceil(15.6) = 16 steps, within 12..96, as a cap on growth
            // if it never converges.
            var maximumExpansionSteps = Math.Clamp((int)Math.Ceiling(filledRegionRadius * 4.0), 12, 96);
            for (var step = 0; step < maximumExpansionSteps; step++)
            {
                // Grow the stable cores inside the envelope until nothing more is added.
                Cv2.Dilate(region, expanded, element);
                Cv2.BitwiseAnd(expanded, envelope, expanded);
                // Because the envelope contains the region, the dilated region only grows. Absdiff
                // therefore holds just the newly added pixels, and zero means the growth has
                // stopped.
                Cv2.Absdiff(expanded, region, added);
                expanded.CopyTo(region);
                if (Cv2.CountNonZero(added) == 0)
                {
                    break;
                }
            }

            // Preserve the outward shape of the original silhouette while adding a
            // small safety margin only inside the original mask.
            var closureIterations = Math.Clamp((int)Math.Ceiling(baseStrokeRadius * 1.1), 2, 12);
            using var dilated = new Mat();
            Cv2.Dilate(region, dilated, element, null, closureIterations);
            Cv2.BitwiseAnd(dilated, sourceMask, dilated);
            using (var closeKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
            {
                Cv2.MorphologyEx(dilated, dilated, MorphTypes.Close, closeKernel);
                Cv2.BitwiseAnd(dilated, sourceMask, dilated);
            }
            // Erases connected components in which fewer than 17% of pixels are stable core, so
            // regions made mostly of dilation are dropped.
            RemoveWeakRecoveredComponents(dilated, stableCore, 0.17);

            // Remove isolated islands created by sparse cores. Keep enough area
            // so small genuine punctuation/details in a filled symbol survive.
            var minimumRecoveredArea = Math.Max(
                options.MinContourAreaPx,
                (int)Math.Round(filledRegionRadius * filledRegionRadius * 1.15));
            RemoveSmallMaskComponents(dilated, minimumRecoveredArea);
            return dilated.Clone();
        }
        finally
        {
            envelope.Dispose();
        }
    }

    /// <summary>
    /// Groups pixels whose distance is at least filledRegionRadius into 8-connected components and
    /// keeps those that are long and thick enough, or peak clearly above the threshold. Pixels in
    /// the outer one-pixel border are never visited.
    /// </summary>
    private static Mat BuildStableFilledCoreMask(
        Mat distanceMap,
        double baseStrokeRadius,
        double filledRegionRadius)
    {
        var rows = distanceMap.Rows;
        var cols = distanceMap.Cols;
        var output = new Mat(rows, cols, MatType.CV_8UC1, Scalar.Black);
        var visited = new bool[rows, cols];
        // Example: base 2 needs round(4.88) = 5 px for sustained thickness and round(max(3, 1.36))
        // = 3 px for an oversized mass.
        var minimumAreaForSustainedThickness = Math.Clamp(
            (int)Math.Round(Math.Max(4.0, baseStrokeRadius * baseStrokeRadius * 1.22)),
            4,
            180);
        var minimumAreaForOversizedMass = Math.Clamp(
            (int)Math.Round(Math.Max(3.0, baseStrokeRadius * baseStrokeRadius * 0.34)),
            3,
            60);
        // Example: filled 3.9 and base 2 give max(5.265, 5.2) = 5.265 as the peak needed for an
        // oversized mass.
        var massDistanceThreshold = Math.Max(filledRegionRadius * 1.35, baseStrokeRadius + 3.2);

        for (var row = 1; row < rows - 1; row++)
        {
            for (var col = 1; col < cols - 1; col++)
            {
                if (visited[row, col] || distanceMap.At<float>(row, col) < filledRegionRadius)
                {
                    continue;
                }

                var queue = new Queue<int>();
                var component = new List<int>();
                // Pixels are encoded as row × cols + col and decoded with / and %, which requires
                // cols > 0. The visited flag is set on enqueue so no pixel is queued twice.
                queue.Enqueue((row * cols) + col);
                visited[row, col] = true;

                var maxDistance = 0d;
                var minCol = col;
                var maxCol = col;
                var minRow = row;
                var maxRow = row;

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    var currentCol = current % cols;
                    var currentRow = current / cols;
                    component.Add(current);

                    maxDistance = Math.Max(maxDistance, distanceMap.At<float>(currentRow, currentCol));
                    minCol = Math.Min(minCol, currentCol);
                    maxCol = Math.Max(maxCol, currentCol);
                    minRow = Math.Min(minRow, currentRow);
                    maxRow = Math.Max(maxRow, currentRow);

                    for (var deltaRow = -1; deltaRow <= 1; deltaRow++)
                    {
                        for (var deltaCol = -1; deltaCol <= 1; deltaCol++)
                        {
                            if (deltaRow == 0 && deltaCol == 0)
                            {
                                continue;
                            }

                            var neighborCol = currentCol + deltaCol;
                            var neighborRow = currentRow + deltaRow;
                            if (neighborCol <= 0
                                || neighborRow <= 0
                                || neighborCol >= cols - 1
                                || neighborRow >= rows - 1
                                || visited[neighborRow, neighborCol]
                                || distanceMap.At<float>(neighborRow, neighborCol) < filledRegionRadius)
                            {
                                continue;
                            }

                            visited[neighborRow, neighborCol] = true;
                            queue.Enqueue((neighborRow * cols) + neighborCol);
                        }
                    }
                }

                // Extents are max − min, so a single-pixel component has a diagonal of 0 and can
                // only qualify as an oversized mass.
                var width = maxCol - minCol;
                var height = maxRow - minRow;
                var diagonal = Math.Sqrt((width * width) + (height * height));
                // Example with base 2 and filled 3.9: sustained thickness needs at least 5 px, a
                // diagonal of at least 2.84 and a peak of at least 4.173.
                var hasSustainedThickness = component.Count >= minimumAreaForSustainedThickness
                    && diagonal >= Math.Max(2.0, baseStrokeRadius * 1.42)
                    && maxDistance >= filledRegionRadius * 1.07;
                var isOversizedMass = component.Count >= minimumAreaForOversizedMass
                    && maxDistance >= massDistanceThreshold;
                if (hasSustainedThickness || isOversizedMass)
                {
                    foreach (var value in component)
                    {
                        var componentCol = value % cols;
                        var componentRow = value / cols;
                        output.Set(componentRow, componentCol, (byte)255);
                    }
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Erases, in place, every 8-connected component of recoveredMask whose share of stableCoreMask
    /// pixels is below minimumCoreCoverage. Example: 30 core pixels out of 200 gives 0.15, which is
    /// removed at 0.17.
    /// </summary>
    private static void RemoveWeakRecoveredComponents(
        Mat recoveredMask,
        Mat stableCoreMask,
        double minimumCoreCoverage)
    {
        var rows = recoveredMask.Rows;
        var cols = recoveredMask.Cols;
        var visited = new bool[rows, cols];

        // Like the core search, the scan skips the outer one-pixel border, so border pixels are
        // never counted or erased here.
        for (var row = 1; row < rows - 1; row++)
        {
            for (var col = 1; col < cols - 1; col++)
            {
                if (visited[row, col] || recoveredMask.At<byte>(row, col) == 0)
                {
                    continue;
                }

                var queue = new Queue<int>();
                var component = new List<int>();
                queue.Enqueue((row * cols) + col);
                visited[row, col] = true;
                var stableCoreCount = 0;

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    var currentCol = current % cols;
                    var currentRow = current / cols;
                    component.Add(current);
                    if (stableCoreMask.At<byte>(currentRow, currentCol) > 0)
                    {
                        stableCoreCount++;
                    }

                    for (var deltaRow = -1; deltaRow <= 1; deltaRow++)
                    {
                        for (var deltaCol = -1; deltaCol <= 1; deltaCol++)
                        {
                            if (deltaRow == 0 && deltaCol == 0)
                            {
                                continue;
                            }

                            var neighborCol = currentCol + deltaCol;
                            var neighborRow = currentRow + deltaRow;
                            if (neighborCol <= 0
                                || neighborRow <= 0
                                || neighborCol >= cols - 1
                                || neighborRow >= rows - 1
                                || visited[neighborRow, neighborCol]
                                || recoveredMask.At<byte>(neighborRow, neighborCol) == 0)
                            {
                                continue;
                            }

                            visited[neighborRow, neighborCol] = true;
                            queue.Enqueue((neighborRow * cols) + neighborCol);
                        }
                    }
                }

                var coreCoverage = stableCoreCount / (double)Math.Max(1, component.Count);
                if (coreCoverage >= minimumCoreCoverage)
                {
                    continue;
                }

                foreach (var value in component)
                {
                    var currentCol = value % cols;
                    var currentRow = value / cols;
                    recoveredMask.Set(currentRow, currentCol, (byte)0);
                }
            }
        }
    }

    /// <summary>
    /// Blacks out every external contour whose polygon area is below minimumArea, along with
    /// anything inside it. A minimumArea of 1 or less, or an empty mask, leaves the mask untouched.
    /// </summary>
    private static void RemoveSmallMaskComponents(Mat mask, int minimumArea)
    {
        if (minimumArea <= 1 || mask.Empty())
        {
            return;
        }

        // FindContours runs on a clone so its output cannot disturb the mask that is being
        // redrawn.
        using var probe = mask.Clone();
        Cv2.FindContours(
            probe,
            out var contours,
            out _,
            RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);

        foreach (var contour in contours)
        {
            // ContourArea measures the polygon through boundary pixel centres, which is smaller
            // than the pixel count. A 3×3 square, for example, measures 4.
            if (Math.Abs(Cv2.ContourArea(contour)) < minimumArea)
            {
                Cv2.DrawContours(mask, new[] { contour }, -1, Scalar.Black, -1);
            }
        }
    }

    private static System.Windows.Rect GetPathBounds(IReadOnlyList<TracePoint> points)
    {
        if (points.Count == 0)
        {
            return System.Windows.Rect.Empty;
        }

        var minX = points.Min(p => p.X);
        var minY = points.Min(p => p.Y);
        var maxX = points.Max(p => p.X);
        var maxY = points.Max(p => p.Y);
        return new System.Windows.Rect(new System.Windows.Point(minX, minY), new System.Windows.Point(maxX, maxY));
    }

    /// <summary>
    /// Sums the lengths of consecutive segments without the closing segment, so closed paths are
    /// measured as open polylines. Zero or one point gives 0.
    /// </summary>
    private static double EstimatePathLength(IReadOnlyList<TracePoint> points)
    {
        var total = 0d;
        for (var i = 1; i < points.Count; i++)
        {
            var dx = points[i].X - points[i - 1].X;
            var dy = points[i].Y - points[i - 1].Y;
            total += Math.Sqrt((dx * dx) + (dy * dy));
        }
        return total;
    }
}
