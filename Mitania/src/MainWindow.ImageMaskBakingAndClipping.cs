/*
 * Turns a set of vector mask items into a clip for an image item, and either applies that clip
 * live or bakes it into new bitmap files. BuildImageMaskLocalGeometry converts the combined
 * world-space mask into image-local polygons using WorldToImageLocal. TryBakeImageMask renders the
 * clipped pixels with the two TryRender methods, saves them, and resizes and re-centres the item
 * so the kept area stays where it was on screen. The Refresh and Detach methods find the images
 * that reference a mask id, reapply the clip and invalidate their raster caches.
 * ApplyImageMaskToDeferredRasterPaths cuts engraving path segments against the mask edges through
 * ClipSegmentToMask.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using SkiaSharp;
using Mitania.Localization;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using SkiaSharp.Views.WPF;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns null rather than an empty geometry whenever nothing usable is left, so callers only
    /// need a single null check to mean "no clip".
    /// </summary>
    private Geometry? BuildImageMaskLocalGeometry(WorkspaceItem image, IReadOnlyList<WorkspaceItem> maskItems)
    {
        Geometry? combinedWorldGeometry = BuildCombinedImageMaskWorldGeometry(maskItems);
        if (combinedWorldGeometry == null || combinedWorldGeometry == Geometry.Empty || combinedWorldGeometry.Bounds.IsEmpty)
        {
            return null;
        }

        // Curves are materialized first so the flattening below approximates arcs and Béziers to
        // the absolute tolerance rather than losing them.
        PathGeometry curveAwareWorldGeometry = CreateMaterializedCurvePathGeometry(combinedWorldGeometry);
        if (curveAwareWorldGeometry.Figures.Count == 0 || curveAwareWorldGeometry.Bounds.IsEmpty)
        {
            return null;
        }

        PathGeometry flattenedWorld = curveAwareWorldGeometry.GetFlattenedPathGeometry(ImageMaskFlattenToleranceMm, ToleranceType.Absolute);
        PathGeometry imageLocalGeometry = new()
        {
            FillRule = flattenedWorld.FillRule
        };

        foreach (PathFigure figure in flattenedWorld.Figures)
        {
            // A figure needs at least three distinct points to enclose an area; degenerate slivers
            // are dropped, and no figure is emitted for them.
            List<Point> pointsWorld = ExtractFlattenedFigurePoints(figure);
            if (pointsWorld.Count < 3)
            {
                continue;
            }

            // Each world vertex is mapped separately, so rotation and mirroring of the image are
            // applied point by point; the figure is forced closed and filled because it is used as
            // a clip area.
            PathFigure localFigure = new()
            {
                StartPoint = WorldToImageLocal(image, pointsWorld[0]),
                IsClosed = true,
                IsFilled = true
            };
            PolyLineSegment linePoints = new();
            for (int i = 1; i < pointsWorld.Count; i++)
            {
                linePoints.Points.Add(WorldToImageLocal(image, pointsWorld[i]));
            }

            localFigure.Segments.Add(linePoints);
            imageLocalGeometry.Figures.Add(localFigure);
        }

        // Flattening keeps the original fill rule, so overlapping or nested figures still cut
        // holes under EvenOdd.
        return imageLocalGeometry.Figures.Count == 0 ? null : imageLocalGeometry;
    }

    /// <summary>
    /// Returns false after showing a message for each failure; the workspace is changed only after
    /// both bitmaps have been rendered and saved, so a failure leaves the item untouched.
    /// </summary>
    private bool TryBakeImageMask(
        WorkspaceItem image,
        IReadOnlyList<WorkspaceItem> masks,
        bool removeMaskVectors,
        string dialogTitle)
    {
        Geometry? maskGeometry = BuildImageMaskLocalGeometry(image, masks);
        if (maskGeometry == null || maskGeometry == Geometry.Empty || maskGeometry.Bounds.IsEmpty)
        {
            LocalizedMessageBox.Show(
                this,
                "La maschera non contiene un'area valida da mantenere.",
                dialogTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        // The visible path prefers ImagePath and falls back to OriginalImagePath, while the
        // editable path prefers OriginalImagePath, so two different files are involved only when
        // both exist and differ.
        string visibleSourcePath = GetImageMaskVisibleSourcePath(image);
        string editableSourcePath = GetImageMaskEditableSourcePath(image, visibleSourcePath);
        if (string.IsNullOrWhiteSpace(visibleSourcePath) || !File.Exists(visibleSourcePath))
        {
            LocalizedMessageBox.Show(
                this,
                "Il file visualizzato dell'immagine non è disponibile.",
                dialogTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        BitmapSource baked;
        BitmapSource originalBaked;
        Rect localCropRect;
        try
        {
            BitmapSource source = LoadImportBitmapSource(visibleSourcePath, 0);
            // This call fixes localCropRect; the editable source is then rendered into the same
            // image-local rectangle, so both baked files cover the same area even if their
            // resolutions differ.
            if (!TryRenderBakedImageMaskBitmap(image, source, maskGeometry, out baked, out localCropRect))
            {
                LocalizedMessageBox.Show(
                    this,
                    "La maschera non interseca l'immagine oppure produce un ritaglio vuoto.",
                    dialogTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            if (!string.IsNullOrWhiteSpace(editableSourcePath) &&
                File.Exists(editableSourcePath) &&
                !string.Equals(editableSourcePath, visibleSourcePath, StringComparison.OrdinalIgnoreCase))
            {
                BitmapSource originalSource = LoadImportBitmapSource(editableSourcePath, 0);
                // If the editable source cannot be cropped, both outputs fall back to the visible
                // bitmap, which keeps the item consistent instead of failing the whole bake.
                if (!TryRenderBakedImageMaskBitmapToCrop(image, originalSource, maskGeometry, localCropRect, out originalBaked))
                {
                    originalBaked = baked;
                    editableSourcePath = visibleSourcePath;
                }
            }
            else
            {
                originalBaked = baked;
                editableSourcePath = visibleSourcePath;
            }
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(
                this,
                Loc.F("Dynamic.027", $"Impossibile elaborare l'immagine:\n{ex.Message}"),
                dialogTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        string bakedImagePath;
        string bakedOriginalPath;
        try
        {
            bakedImagePath = SaveWorkspaceImageBitmap(visibleSourcePath, baked, "mask_baked");
            // When no separate editable bitmap exists, the same saved file serves as both the
            // active and the original path, avoiding a second identical write.
            bakedOriginalPath = string.Equals(editableSourcePath, visibleSourcePath, StringComparison.OrdinalIgnoreCase) &&
                                ReferenceEquals(originalBaked, baked)
                ? bakedImagePath
                : SaveWorkspaceImageBitmap(
                    string.IsNullOrWhiteSpace(editableSourcePath) ? visibleSourcePath : editableSourcePath,
                    originalBaked,
                    "mask_source");
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(
                this,
                Loc.F("Dynamic.028", $"Impossibile salvare l'immagine ritagliata:\n{ex.Message}"),
                dialogTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        // The centre of the crop is mapped through the image transform, so the cropped item keeps
        // its on-screen position even when rotated or mirrored. Example: a 100×50 item at X=0, Y=0
        // with no rotation and a crop of (10,5)-(30,25) has its centre at (20,15), which gives
        // X=10, Y=5, Width=20, Height=20.
        Point localCenter = new(
            localCropRect.Left + (localCropRect.Width / 2.0),
            localCropRect.Top + (localCropRect.Height / 2.0));
        Point worldCenter = ImageLocalToWorld(image, localCenter);

        // The undo snapshot is taken after the files are written but before any property changes,
        // so undo restores the pre-bake paths and geometry.
        SaveStateForUndo("TryBakeImageMask");

        // The floor of 0.001 keeps the size strictly positive, which the render checks (<=
        // 0.000001) and later divisions by Width and Height rely on.
        image.Width = Math.Max(0.001, localCropRect.Width);
        image.Height = Math.Max(0.001, localCropRect.Height);
        image.X = worldCenter.X - (image.Width / 2.0);
        image.Y = worldCenter.Y - (image.Height / 2.0);
        image.ImagePath = bakedImagePath;
        image.OriginalImagePath = bakedOriginalPath;
        // Mask references are cleared because the baked pixels already carry the mask; keeping
        // them would clip the image a second time.
        image.ImageMaskItemIds.Clear();
        image.IsSvgPlaceholder = false;

        // A mask vector is deleted only if no other image still lists its id; the id set excludes
        // blank ids, so masks without an id are never treated as still referenced.
        if (removeMaskVectors)
        {
            HashSet<string> maskIds = masks
                .Where(mask => !string.IsNullOrWhiteSpace(mask.Id))
                .Select(mask => mask.Id)
                .ToHashSet(StringComparer.Ordinal);

            // Iterates a copy because RemoveWorkspaceItem may change the lists being walked.
            foreach (WorkspaceItem mask in masks.ToList())
            {
                bool stillReferenced = _workspaceItems.Any(candidate =>
                    candidate != image &&
                    candidate.Kind == WorkspaceItemKind.Image &&
                    candidate.ImageMaskItemIds != null &&
                    candidate.ImageMaskItemIds.Any(id => maskIds.Contains(id) && string.Equals(id, mask.Id, StringComparison.Ordinal)));
                if (!stillReferenced && _workspaceItems.Contains(mask))
                {
                    RemoveWorkspaceItem(mask, false);
                }
            }
        }

        InvalidateDeferredRasterCamCache(image.Id);
        ApplyItemToVisual(image, rebuildGeometry: false);
        SetSelection(new[] { image }, image);
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        QueueVirtualWorkspaceSheetPreviewRefresh();
        MarkProjectChangedForRecovery();
        return true;
    }

    /// <summary>
    /// Crops to the pixel bounding box of the mask inside the image, and renders only the masked
    /// pixels into a transparent Pbgra32 bitmap of that size. localCropRect returns that pixel box
    /// back in image-local units.
    /// </summary>
    private static bool TryRenderBakedImageMaskBitmap(
        WorkspaceItem image,
        BitmapSource source,
        Geometry localMask,
        out BitmapSource baked,
        out Rect localCropRect)
    {
        baked = null!;
        localCropRect = Rect.Empty;
        if (image.Width <= 0.000001 || image.Height <= 0.000001 || source.PixelWidth <= 0 || source.PixelHeight <= 0)
        {
            return false;
        }

        // The mask is intersected with the image rectangle so areas of the mask outside the
        // picture do not enlarge the crop.
        Geometry clippedMask = Geometry.Combine(
            localMask,
            new RectangleGeometry(new Rect(0, 0, image.Width, image.Height)),
            GeometryCombineMode.Intersect,
            null,
            ImageMaskFlattenToleranceMm,
            ToleranceType.Absolute);
        if (clippedMask == Geometry.Empty || clippedMask.Bounds.IsEmpty || clippedMask.Bounds.Width <= 0.000001 || clippedMask.Bounds.Height <= 0.000001)
        {
            return false;
        }

        Rect maskBounds = clippedMask.Bounds;
        // The scale factors map image-local units to source pixels; non-uniform values are allowed
        // when the item was stretched.
        double pixelsPerUnitX = source.PixelWidth / image.Width;
        double pixelsPerUnitY = source.PixelHeight / image.Height;

        // Left and top are floored and right and bottom are ceiled so partial pixels are kept, and
        // the clamps guarantee at least one pixel in each direction within the source. Example: 10
        // px per unit and a mask left edge at 12.34 gives cropX 123.
        int cropX = Math.Clamp((int)Math.Floor(maskBounds.Left * pixelsPerUnitX), 0, source.PixelWidth - 1);
        int cropY = Math.Clamp((int)Math.Floor(maskBounds.Top * pixelsPerUnitY), 0, source.PixelHeight - 1);
        int cropRight = Math.Clamp((int)Math.Ceiling(maskBounds.Right * pixelsPerUnitX), cropX + 1, source.PixelWidth);
        int cropBottom = Math.Clamp((int)Math.Ceiling(maskBounds.Bottom * pixelsPerUnitY), cropY + 1, source.PixelHeight);
        int cropWidth = cropRight - cropX;
        int cropHeight = cropBottom - cropY;
        if (cropWidth <= 0 || cropHeight <= 0)
        {
            return false;
        }

        // Converting the integer pixel edges back to units snaps the crop rectangle to whole
        // pixels, so the resized item matches the bitmap exactly; in the example above the left
        // edge becomes 12.3, not 12.34.
        double exactCropX = cropX / pixelsPerUnitX;
        double exactCropY = cropY / pixelsPerUnitY;
        double exactCropRight = cropRight / pixelsPerUnitX;
        double exactCropBottom = cropBottom / pixelsPerUnitY;
        localCropRect = new Rect(
            new Point(exactCropX, exactCropY),
            new Point(exactCropRight, exactCropBottom));

        // The mask is cloned before setting a transform so the caller's geometry keeps its own
        // transform; scaling and then translating by the crop origin puts the clip in the output
        // bitmap's pixel space.
        Geometry colorMask = clippedMask.Clone();
        Matrix maskMatrix = Matrix.Identity;
        maskMatrix.Scale(pixelsPerUnitX, pixelsPerUnitY);
        maskMatrix.Translate(-cropX, -cropY);
        colorMask.Transform = new MatrixTransform(maskMatrix);

        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.PushClip(colorMask);
            // The full source is drawn offset by the crop origin at its pixel size; only the part
            // under the clip lands inside the render target.
            context.DrawImage(source, new Rect(-cropX, -cropY, source.PixelWidth, source.PixelHeight));
            context.Pop();
        }

        // The render target is sized in pixels, and rendering at SvgDefaultPixelsPerInch is what
        // lets one drawing unit equal one output pixel here.
        RenderTargetBitmap rendered = new(
            cropWidth,
            cropHeight,
            SvgDefaultPixelsPerInch,
            SvgDefaultPixelsPerInch,
            PixelFormats.Pbgra32);
        rendered.Render(visual);
        // Freezing lets the bitmap be used for saving without being tied to this thread's
        // rendering objects.
        rendered.Freeze();
        baked = rendered;
        return true;
    }

    /// <summary>
    /// Same rendering as TryRenderBakedImageMaskBitmap, but the crop is taken from the given local
    /// rectangle instead of the mask bounds, so a source of a different resolution yields a
    /// matching region.
    /// </summary>
    private static bool TryRenderBakedImageMaskBitmapToCrop(
        WorkspaceItem image,
        BitmapSource source,
        Geometry localMask,
        Rect localCropRect,
        out BitmapSource baked)
    {
        baked = null!;
        if (image.Width <= 0.000001 || image.Height <= 0.000001 || source.PixelWidth <= 0 || source.PixelHeight <= 0)
        {
            return false;
        }

        Geometry clippedMask = Geometry.Combine(
            localMask,
            new RectangleGeometry(new Rect(0, 0, image.Width, image.Height)),
            GeometryCombineMode.Intersect,
            null,
            ImageMaskFlattenToleranceMm,
            ToleranceType.Absolute);
        if (clippedMask == Geometry.Empty || clippedMask.Bounds.IsEmpty)
        {
            return false;
        }

        Rect crop = localCropRect;
        // The supplied rectangle is clipped to the image area first; a crop lying wholly outside
        // gives false.
        crop.Intersect(new Rect(0, 0, image.Width, image.Height));
        if (crop.IsEmpty || crop.Width <= 0.000001 || crop.Height <= 0.000001)
        {
            return false;
        }

        double pixelsPerUnitX = source.PixelWidth / image.Width;
        double pixelsPerUnitY = source.PixelHeight / image.Height;

        int cropX = Math.Clamp((int)Math.Floor(crop.Left * pixelsPerUnitX), 0, source.PixelWidth - 1);
        int cropY = Math.Clamp((int)Math.Floor(crop.Top * pixelsPerUnitY), 0, source.PixelHeight - 1);
        int cropRight = Math.Clamp((int)Math.Ceiling(crop.Right * pixelsPerUnitX), cropX + 1, source.PixelWidth);
        int cropBottom = Math.Clamp((int)Math.Ceiling(crop.Bottom * pixelsPerUnitY), cropY + 1, source.PixelHeight);
        int cropWidth = cropRight - cropX;
        int cropHeight = cropBottom - cropY;
        if (cropWidth <= 0 || cropHeight <= 0)
        {
            return false;
        }

        Geometry colorMask = clippedMask.Clone();
        Matrix maskMatrix = Matrix.Identity;
        maskMatrix.Scale(pixelsPerUnitX, pixelsPerUnitY);
        maskMatrix.Translate(-cropX, -cropY);
        colorMask.Transform = new MatrixTransform(maskMatrix);

        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.PushClip(colorMask);
            context.DrawImage(source, new Rect(-cropX, -cropY, source.PixelWidth, source.PixelHeight));
            context.Pop();
        }

        RenderTargetBitmap rendered = new(
            cropWidth,
            cropHeight,
            SvgDefaultPixelsPerInch,
            SvgDefaultPixelsPerInch,
            PixelFormats.Pbgra32);
        rendered.Render(visual);
        rendered.Freeze();
        baked = rendered;
        return true;
    }

    /// <summary>
    /// Returns the active path when that file exists, otherwise the original path if it exists; if
    /// neither exists it still returns the active value, possibly empty, and the caller checks
    /// File.Exists.
    /// </summary>
    private static string GetImageMaskVisibleSourcePath(WorkspaceItem image)
    {
        string activePath = image.ImagePath ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(activePath) && File.Exists(activePath))
        {
            return activePath;
        }

        string originalPath = image.OriginalImagePath ?? string.Empty;
        return !string.IsNullOrWhiteSpace(originalPath) && File.Exists(originalPath)
            ? originalPath
            : activePath;
    }

    /// <summary>
    /// Falls back to the visible path when there is no usable original, so a bake always has some
    /// editable source to record.
    /// </summary>
    private static string GetImageMaskEditableSourcePath(WorkspaceItem image, string fallbackPath)
    {
        string originalPath = image.OriginalImagePath ?? string.Empty;
        return string.IsNullOrWhiteSpace(originalPath) || !File.Exists(originalPath)
            ? fallbackPath
            : originalPath;
    }

    /// <summary>
    /// Inverse of WorldToImageLocal: the offset from the image centre is mirrored first and then
    /// rotated, so a round trip through both returns the same point up to rounding.
    /// </summary>
    private static Point ImageLocalToWorld(WorkspaceItem image, Point localPoint)
    {
        double centerX = image.X + (image.Width / 2.0);
        double centerY = image.Y + (image.Height / 2.0);

        double x = localPoint.X - (image.Width / 2.0);
        double y = localPoint.Y - (image.Height / 2.0);

        if (image.IsMirroredHorizontal) x = -x;
        if (image.IsMirroredVertical) y = -y;

        double rotation = image.RotationDegrees * Math.PI / 180.0;
        // Rotations too small to matter skip the trigonometry and leave the offset exactly
        // unchanged.
        if (Math.Abs(rotation) > 0.0000001)
        {
            double cos = Math.Cos(rotation);
            double sin = Math.Sin(rotation);
            double rotatedX = x * cos - y * sin;
            double rotatedY = x * sin + y * cos;
            x = rotatedX;
            y = rotatedY;
        }

        return new Point(centerX + x, centerY + y);
    }

    /// <summary>
    /// Items that SupportsImageMaskVector rejects, and items without an id, cannot be referenced as
    /// masks, so nothing is refreshed for them.
    /// </summary>
    private void RefreshImagesUsingMaskItem(WorkspaceItem? changedMaskItem, bool queueSkiaRefresh = true)
    {
        if (!SupportsImageMaskVector(changedMaskItem) || string.IsNullOrWhiteSpace(changedMaskItem!.Id))
        {
            return;
        }

        bool changedAny = false;
        foreach (WorkspaceItem candidate in _workspaceItems.Where(candidate => candidate.Kind == WorkspaceItemKind.Image &&
                                                                               candidate.ImageMaskItemIds != null &&
                                                                               candidate.ImageMaskItemIds.Contains(changedMaskItem.Id, StringComparer.Ordinal)))
        {
            InvalidateDeferredRasterCamCache(candidate.Id);
            // Only items whose visual is a Border wrapping a Grid get a legacy clip; others only
            // have their raster cache invalidated.
            if (candidate.Visual is Border container && container.Child is Grid grid)
            {
                ApplyImageMaskClipToLegacyVisual(candidate, grid);
            }

            changedAny = true;
        }

        // The Skia refresh is queued once, and only if some image actually referenced the mask;
        // callers that batch changes can pass false and refresh themselves.
        if (changedAny && queueSkiaRefresh)
        {
            QueueSkiaWorkspaceRenderRefresh();
        }
    }

    /// <summary>
    /// Batch form of RefreshImagesUsingMaskItem: collecting the ids first means each image is
    /// visited once even when several of its masks changed.
    /// </summary>
    private void RefreshImagesUsingMaskItems(IEnumerable<WorkspaceItem> changedMaskItems, bool queueSkiaRefresh = true)
    {
        HashSet<string> ids = changedMaskItems
            .Where(item => SupportsImageMaskVector(item) && !string.IsNullOrWhiteSpace(item.Id))
            .Select(item => item.Id)
            .ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0) return;

        bool changedAny = false;
        foreach (WorkspaceItem candidate in _workspaceItems.Where(candidate =>
            candidate.Kind == WorkspaceItemKind.Image && candidate.ImageMaskItemIds != null))
        {
            if (!candidate.ImageMaskItemIds.Any(ids.Contains)) continue;
            InvalidateDeferredRasterCamCache(candidate.Id);
            if (candidate.Visual is Border container && container.Child is Grid grid)
            {
                ApplyImageMaskClipToLegacyVisual(candidate, grid);
            }
            changedAny = true;
        }

        if (changedAny && queueSkiaRefresh) QueueSkiaWorkspaceRenderRefresh();
    }

    /// <summary>
    /// Removes every occurrence of the removed item's id from image mask lists, including
    /// duplicates, and re-clips only the images that actually changed.
    /// </summary>
    private void DetachRemovedItemFromImageMasks(WorkspaceItem removedItem)
    {
        if (string.IsNullOrWhiteSpace(removedItem.Id))
        {
            return;
        }

        // A snapshot list is iterated so clip updates cannot disturb the enumeration of
        // _workspaceItems.
        foreach (WorkspaceItem imageCandidate in _workspaceItems.Where(candidate => candidate.Kind == WorkspaceItemKind.Image &&
                                                                                   candidate.ImageMaskItemIds != null).ToList())
        {
            int removedCount = imageCandidate.ImageMaskItemIds.RemoveAll(id => string.Equals(id, removedItem.Id, StringComparison.Ordinal));
            if (removedCount == 0)
            {
                continue;
            }

            InvalidateDeferredRasterCamCache(imageCandidate.Id);
            if (imageCandidate.Visual is Border container && container.Child is Grid grid)
            {
                ApplyImageMaskClipToLegacyVisual(imageCandidate, grid);
            }
        }
    }

    private void ApplyImageMaskClipToLegacyVisual(WorkspaceItem image, Grid grid)
    {
        // A null result removes the clip entirely and shows the whole image.
        grid.Clip = BuildImageMaskLocalGeometry(image);
    }

    private bool ImageMaskUsesEvenOddFill(WorkspaceItem image)
    {
        return BuildImageMaskLocalGeometry(image) is PathGeometry pathGeometry && pathGeometry.FillRule == FillRule.EvenOdd;
    }

    /// <summary>
    /// Produces closed polygons in image-local coordinates for the Skia renderer; figures with
    /// fewer than three points are omitted, and with no mask the list is empty.
    /// </summary>
    private IReadOnlyList<WorkspaceRenderPath> BuildImageMaskRenderPaths(WorkspaceItem image)
    {
        Geometry? geometry = BuildImageMaskLocalGeometry(image);
        if (geometry == null)
        {
            return Array.Empty<WorkspaceRenderPath>();
        }

        PathGeometry flattened = geometry.GetFlattenedPathGeometry(ImageMaskFlattenToleranceMm, ToleranceType.Absolute);
        List<WorkspaceRenderPath> maskPaths = new();
        foreach (PathFigure figure in flattened.Figures)
        {
            List<Point> points = ExtractFlattenedFigurePoints(figure);
            if (points.Count < 3)
            {
                continue;
            }

            maskPaths.Add(new WorkspaceRenderPath
            {
                Points = points.Select(point => new WorkspaceRenderPoint(point.X, point.Y)).ToList(),
                IsClosed = true
            });
        }

        return maskPaths;
    }

    /// <summary>
    /// Collects the vertices of a flattened figure; segment kinds other than polyline and line are
    /// skipped.
    /// </summary>
    private static List<Point> ExtractFlattenedFigurePoints(PathFigure figure)
    {
        List<Point> points = new() { figure.StartPoint };
        foreach (PathSegment segment in figure.Segments)
        {
            if (segment is PolyLineSegment polyline)
            {
                points.AddRange(polyline.Points);
            }
            else if (segment is LineSegment line)
            {
                points.Add(line.Point);
            }
        }

        // A last point equal to the first is removed because consumers close the polygon
        // themselves; keeping it would create a zero-length closing edge.
        if (points.Count > 1 && (points[0] - points[^1]).Length <= 0.000001)
        {
            points.RemoveAt(points.Count - 1);
        }

        return points;
    }

    /// <summary>
    /// Moves the point into the image's unrotated frame: the offset from the centre is rotated by
    /// the negative angle and then mirrored, and the result is made relative to the top-left
    /// corner. Example: with no rotation, an image at X=10 maps world x=15 to local 5.
    /// </summary>
    private static Point WorldToImageLocal(WorkspaceItem image, Point worldPoint)
    {
        double centerX = image.X + (image.Width / 2.0);
        double centerY = image.Y + (image.Height / 2.0);
        double x = worldPoint.X - centerX;
        double y = worldPoint.Y - centerY;
        double rotation = -image.RotationDegrees * Math.PI / 180.0;
        if (Math.Abs(rotation) > 0.0000001)
        {
            double cos = Math.Cos(rotation);
            double sin = Math.Sin(rotation);
            double rotatedX = x * cos - y * sin;
            double rotatedY = x * sin + y * cos;
            x = rotatedX;
            y = rotatedY;
        }

        if (image.IsMirroredHorizontal) x = -x;
        if (image.IsMirroredVertical) y = -y;

        return new Point((centerX + x) - image.X, (centerY + y) - image.Y);
    }

    /// <summary>
    /// Returns the input unchanged when there is no mask, but an empty list when the mask has no
    /// usable edges, so a degenerate mask suppresses all raster output rather than none.
    /// </summary>
    private List<DeferredRasterCamPath> ApplyImageMaskToDeferredRasterPaths(
        WorkspaceItem image,
        List<DeferredRasterCamPath> sourcePaths)
    {
        Geometry? worldMask = BuildCombinedImageMaskWorldGeometry(image);
        if (worldMask == null || sourcePaths.Count == 0)
        {
            return sourcePaths;
        }

        PathGeometry flattenedMask = worldMask.GetFlattenedPathGeometry(ImageMaskFlattenToleranceMm, ToleranceType.Absolute);
        List<MaskBoundaryEdge> maskEdges = BuildMaskBoundaryEdges(flattenedMask);
        if (maskEdges.Count == 0)
        {
            return [];
        }

        List<DeferredRasterCamPath> clippedPaths = new();
        foreach (DeferredRasterCamPath sourcePath in sourcePaths)
        {
            if (sourcePath.CanvasPath.Count < 2)
            {
                continue;
            }

            double? pathPowerOverride = sourcePath.PowerPercentOverride;
            // Per-segment power values are used only when there is exactly one per segment;
            // otherwise the path-level override applies to every segment.
            bool hasPerSegmentOverrides = sourcePath.SegmentPowerPercentOverrides.Count == sourcePath.CanvasPath.Count - 1;

            for (int segmentIndex = 0; segmentIndex < sourcePath.CanvasPath.Count - 1; segmentIndex++)
            {
                Point start = sourcePath.CanvasPath[segmentIndex];
                Point end = sourcePath.CanvasPath[segmentIndex + 1];
                double? segmentPowerOverride = hasPerSegmentOverrides
                    ? sourcePath.SegmentPowerPercentOverrides[segmentIndex]
                    : pathPowerOverride;
                // Segments whose power is effectively zero are dropped before clipping because
                // they would not mark anything.
                if (segmentPowerOverride.HasValue && segmentPowerOverride.Value <= 0.001)
                {
                    continue;
                }

                IEnumerable<(Point Start, Point End)> clippedSegments = ClipSegmentToMask(start, end, worldMask, maskEdges);
                foreach ((Point clippedStart, Point clippedEnd) in clippedSegments)
                {
                    // Each kept piece becomes its own two-point path carrying its effective power
                    // as a path-level override, with an empty per-segment list.
                    clippedPaths.Add(new DeferredRasterCamPath(
                        new List<Point> { clippedStart, clippedEnd },
                        segmentPowerOverride,
                        new List<double>()));
                }
            }
        }

        return clippedPaths;
    }

    /// <summary>
    /// Turns every flattened figure into closed boundary edges, with the modulo index adding the
    /// edge from the last vertex back to the first.
    /// </summary>
    private static List<MaskBoundaryEdge> BuildMaskBoundaryEdges(PathGeometry flattenedMask)
    {
        List<MaskBoundaryEdge> edges = new();
        foreach (PathFigure figure in flattenedMask.Figures)
        {
            List<Point> polygon = ExtractFlattenedFigurePoints(figure);
            if (polygon.Count < 3)
            {
                continue;
            }

            for (int i = 0; i < polygon.Count; i++)
            {
                Point a = polygon[i];
                Point b = polygon[(i + 1) % polygon.Count];
                Rect bounds = new(a, b);
                // Inflating the bounds gives horizontal and vertical edges a nonzero extent and a
                // little slack, so the bounding-box prefilter in ClipSegmentToMask does not skip
                // edges that just touch a segment.
                bounds.Inflate(0.000001, 0.000001);
                edges.Add(new MaskBoundaryEdge(a, b, bounds));
            }
        }

        return edges;
    }

    /// <summary>
    /// Splits the segment at every crossing with a mask edge, then keeps the pieces whose midpoint
    /// lies inside the mask fill, which respects the mask's fill rule. Example: from (0,0) to
    /// (10,0) against a mask spanning x 2 to 6, the cuts are 0, 0.2, 0.6 and 1, only the midpoint
    /// at 0.4 is inside, and (2,0)-(6,0) is yielded.
    /// </summary>
    private static IEnumerable<(Point Start, Point End)> ClipSegmentToMask(
        Point a,
        Point b,
        Geometry maskGeometry,
        IReadOnlyList<MaskBoundaryEdge> maskEdges)
    {
        Vector delta = b - a;
        // Zero-length segments produce nothing, so later steps never work on a point.
        if (delta.LengthSquared <= 0.000000000001)
        {
            yield break;
        }

        Rect segmentBounds = new(a, b);
        segmentBounds.Inflate(0.000001, 0.000001);
        // The endpoints 0 and 1 are always cut positions, so a segment with no crossings is tested
        // as one piece.
        List<double> cuts = new() { 0.0, 1.0 };
        foreach (MaskBoundaryEdge edge in maskEdges)
        {
            if (!segmentBounds.IntersectsWith(edge.Bounds))
            {
                continue;
            }

            if (TryGetSegmentIntersectionParameter(a, b, edge.A, edge.B, out double t))
            {
                cuts.Add(Math.Clamp(t, 0.0, 1.0));
            }
        }

        // Sorting and merging cuts closer than 0.000001 removes duplicates, such as when the
        // segment passes exactly through a mask vertex shared by two edges.
        cuts.Sort();
        List<double> unique = new();
        foreach (double cut in cuts)
        {
            if (unique.Count == 0 || Math.Abs(cut - unique[^1]) > 0.000001)
            {
                unique.Add(cut);
            }
        }

        for (int i = 0; i < unique.Count - 1; i++)
        {
            double localT0 = unique[i];
            double localT1 = unique[i + 1];
            if (localT1 - localT0 <= 0.000001)
            {
                continue;
            }

            double mid = (localT0 + localT1) * 0.5;
            Point midPoint = new(a.X + (delta.X * mid), a.Y + (delta.Y * mid));
            // Between two adjacent cuts the segment does not cross the boundary, so one midpoint
            // test classifies the whole piece.
            if (maskGeometry.FillContains(midPoint, ImageMaskFlattenToleranceMm, ToleranceType.Absolute))
            {
                Point start = new(a.X + (delta.X * localT0), a.Y + (delta.Y * localT0));
                Point end = new(a.X + (delta.X * localT1), a.Y + (delta.Y * localT1));
                double spacingX = (end - start).Length;
                if (spacingX > 0.000001)
                {
                    yield return (start, end);
                }
            }
        }
    }

    /// <summary>
    /// Solves p + t·(p2−p) = q + u·(q2−q) for the two segment parameters; t is the position along
    /// the first segment.
    /// </summary>
    private static bool TryGetSegmentIntersectionParameter(Point p, Point p2, Point q, Point q2, out double t)
    {
        Vector r = p2 - p;
        Vector s = q2 - q;
        double denom = Cross(r, s);
        Vector qMinusP = q - p;
        // A near-zero denominator means the segments are parallel or collinear; no cut is
        // reported, and the midpoint test still decides whether an overlapping stretch lies
        // inside.
        if (Math.Abs(denom) <= 0.000001)
        {
            t = 0.0;
            return false;
        }

        double uT = Cross(qMinusP, s) / denom;
        double uS = Cross(qMinusP, r) / denom;
        // Both parameters must fall within 0 to 1, with a small slack, so crossings just beyond an
        // endpoint still count and are later clamped by the caller.
        if (uT < -0.000001 || uT > 1.000001 || uS < -0.000001 || uS > 1.000001)
        {
            t = 0.0;
            return false;
        }

        t = uT;
        return true;
    }
}
