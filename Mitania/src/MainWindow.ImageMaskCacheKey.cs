/*
 * Produces the mask section of an image's cache key: a text fragment that changes whenever any
 * mask linked to the image changes in identity, shape, placement or text. For each linked mask id
 * it looks up the workspace item, writes its scalar properties, then its raw polyline and Bezier
 * points, then the points of its flattened world geometry. Every number is written with round-trip
 * formatting in the invariant culture, so equal values always give equal text whatever the current
 * locale.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        private void AppendImageMaskCacheKey(StringBuilder key, WorkspaceItem image)
        {
            key.Append("|mask:");
            // A null or empty id list gives "|mask:none". A list holding only blank ids writes
            // just "|mask:" with nothing after it.
            if (image.ImageMaskItemIds == null || image.ImageMaskItemIds.Count == 0)
            {
                key.Append("none");
                return;
            }

            // Ordinal sorting means the same set of ids gives the same key whatever order they are
            // stored in. Duplicate ids are not removed, so each copy is written again.
            foreach (string maskId in image.ImageMaskItemIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .OrderBy(id => id, StringComparer.Ordinal))
            {
                // This is a linear scan of the workspace items for each mask id, and it takes the
                // first item whose id matches exactly.
                WorkspaceItem? mask = _workspaceItems.FirstOrDefault(item =>
                    string.Equals(item.Id, maskId, StringComparison.Ordinal));
                if (mask == null)
                {
                    // A dangling id still changes the key, so a mask that is removed and later
                    // restored yields a different key from the one with the mask present.
                    key.Append(maskId).Append(":missing;");
                    continue;
                }

                key.Append(mask.Id).Append(':').Append(mask.Kind).Append(':')
                    .Append(mask.X.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(mask.Y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(mask.Width.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(mask.Height.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(mask.RotationDegrees.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(mask.IsMirroredHorizontal).Append(',')
                    .Append(mask.IsMirroredVertical).Append(',')
                    .Append(mask.RectangleCornerRadius.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(mask.IsRectangleCornerChamfered).Append(',')
                    .Append(mask.ObjectGroupId).Append(',')
                    .Append(mask.BooleanCompoundGroupId).Append(',')
                    .Append(mask.Text).Append(';');

                // The raw points and segments are written as well as the flattened outline below,
                // so an edit that flattens to the same outline still changes the key.
                foreach (Point point in mask.PolylinePoints)
                {
                    key.Append(point.X.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                        .Append(point.Y.ToString("R", CultureInfo.InvariantCulture)).Append('|');
                }

                foreach (BezierPathSegment segment in mask.BezierSegments)
                {
                    key.Append(segment.Start.X.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                        .Append(segment.Start.Y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                        .Append(segment.Control1.X.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                        .Append(segment.Control1.Y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                        .Append(segment.Control2.X.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                        .Append(segment.Control2.Y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                        .Append(segment.End.X.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                        .Append(segment.End.Y.ToString("R", CultureInfo.InvariantCulture)).Append('|');
                }

                Geometry? maskGeometry = BuildImageMaskVectorWorldGeometry(mask);
                // The properties and raw points written above stay in the key even when the mask
                // has no usable geometry.
                if (maskGeometry == null || ReferenceEquals(maskGeometry, Geometry.Empty) || maskGeometry.Bounds.IsEmpty)
                {
                    continue;
                }

                // The geometry is flattened with an absolute tolerance, so the number of points
                // written depends on the mask's world size and not on its relative size.
                foreach (PathFigure figure in maskGeometry.GetFlattenedPathGeometry(ImageMaskFlattenToleranceMm, ToleranceType.Absolute).Figures)
                {
                    foreach (Point point in ExtractFlattenedFigurePoints(figure))
                    {
                        key.Append(point.X.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                            .Append(point.Y.ToString("R", CultureInfo.InvariantCulture)).Append('/');
                    }

                    // "#" closes each figure, so two figures cannot run together into the same
                    // text as one longer figure.
                    key.Append('#');
                }
            }
        }
    }
}
