/*
 * Builds and sizes vector outlines for text items on the workspace canvas, and places their
 * visuals with mirror and rotation transforms. BuildTextGeometry is the main entry: it resolves a
 * typeface, converts spacing into source-font units, and then either fits a straight outline into
 * the item's box or hands off to the curved or wave builder after normalizing the wave nodes. The
 * sizing helpers run the same measurement in reverse, deriving the item's width from its height or
 * a font size from a target ink height. The live-drag layout dictionaries and the
 * glyph-preparation cache are shared state held on the window. Cached drag layouts are reused
 * until ClearCurvedRectangleLiveDragLayouts empties them, and cached glyph preparations are
 * evicted oldest-first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CoreShapesPath = System.Windows.Shapes.Path;
using FontFamily = System.Windows.Media.FontFamily;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// During a drag, or a resize, rotate or text-curve gesture on a selected item, positions a
        /// curved text path from a cached layout instead of rebuilding it on every move. It returns
        /// false without touching textPath when no such gesture is active, when the item is not
        /// text, or when the curve amount is within 0.001 of zero.
        /// </summary>
        private bool TryApplyCurvedTextLiveDragLayout(WorkspaceItem item, CoreShapesPath textPath, double visualPadding, bool rebuildGeometry)
        {
            var isTextRelatedInteraction =
                IsLiveWorkspaceObjectDragActive() ||
                (_interactionMode == WorkspaceInteractionMode.Resize && IsItemSelected(item)) ||
                (_interactionMode == WorkspaceInteractionMode.Rotate && IsItemSelected(item)) ||
                (_interactionMode == WorkspaceInteractionMode.TextCurve && IsItemSelected(item));
            if (!isTextRelatedInteraction ||
                item.Kind != WorkspaceItemKind.Text ||
                Math.Abs(item.TextCurveAmount) <= 0.001)
            {
                return false;
            }

            // The && binds tighter than the ||s. The geometry is rebuilt when a resize or curve
            // gesture on the selected item asks for it, or when no layout is cached yet. A rotate
            // or move gesture reuses the cached layout, because the outline's shape does not
            // change.
            if (((_interactionMode == WorkspaceInteractionMode.Resize && IsItemSelected(item)) ||
                 (_interactionMode == WorkspaceInteractionMode.TextCurve && IsItemSelected(item))) &&
                rebuildGeometry ||
                !_curvedTextLiveDragLayouts.TryGetValue(item, out var layout) ||
                layout == null)
            {
                // The outline is built with padding but without materialized curves, which keeps
                // it cheaper while the pointer is moving.
                var geometry = BuildTextGeometry(item, visualPadding, false);
                var bounds = geometry.Bounds;
                if (bounds.IsEmpty || bounds.Width <= double.Epsilon || bounds.Height <= double.Epsilon)
                {
                    return false;
                }

                // A margin of at least 0.05 keeps the outline clear of the path's edges, so the
                // stroke is not clipped at the zoomed stroke thickness.
                var softenStrokeThickness = Math.Max(0.05, GetZoomAdjustedWorkspaceStrokeThickness(item.StrokeThickness));
                var translatedGeometry = geometry.CloneCurrentValue();
                // This shifts the outline so that its ink bounds start at the margin. For example,
                // with bounds.Left 5 and a margin of 1, the outline moves by -4 and its left ink
                // edge lands at local x = 1.
                translatedGeometry.Transform = new TranslateTransform(
                    softenStrokeThickness - bounds.Left,
                    softenStrokeThickness - bounds.Top);
                if (translatedGeometry.CanFreeze)
                {
                    translatedGeometry.Freeze();
                }

                textPath.Data = translatedGeometry;

                // The offsets cancel the translation above. Continuing the example with
                // visualPadding 2, CanvasOffsetX is -2 + 5 - 1 = 2, so the ink edge lands at
                // item.X + 3, which is where the padded outline would put it. Width and Height add
                // the margin on both sides and never fall below 0.1.
                layout = new CurvedRectangleLiveDragLayout
                {
                    CanvasOffsetX = -visualPadding + bounds.Left - softenStrokeThickness,
                    CanvasOffsetY = -visualPadding + bounds.Top - softenStrokeThickness,
                    Width = Math.Max(0.1, bounds.Width + (softenStrokeThickness * 2d)),
                    Height = Math.Max(0.1, bounds.Height + (softenStrokeThickness * 2d))
                };
                _curvedTextLiveDragLayouts[item] = layout;
            }

            // Only size and position are applied on a cache hit. The offsets are relative to the
            // item, so moving X and Y is enough to follow a drag.
            textPath.Width = layout.Width;
            textPath.Height = layout.Height;
            Canvas.SetLeft(textPath, item.X + layout.CanvasOffsetX);
            Canvas.SetTop(textPath, item.Y + layout.CanvasOffsetY);
            return true;
        }

        /// <summary>
        /// Cached layouts stay valid until this runs. If it is not called after an edit, later
        /// drags keep the old outline and its old size.
        /// </summary>
        private void ClearCurvedRectangleLiveDragLayouts()
        {
            _curvedRectangleLiveDragLayouts.Clear();
            _curvedTextLiveDragLayouts.Clear();
        }

        /// <summary>
        /// Applies mirror and rotation as a RenderTransform. The pivot is expressed in the visual's
        /// own coordinates, so it matches the item's rotation center however the visual is offset
        /// on the canvas.
        /// </summary>
        private void ApplyRotationToVisual(WorkspaceItem item)
        {
            if (item.Visual == null)
            {
                return;
            }

            var rawBounds = GetRawItemBounds(item);
            // Rectangle and ellipse visuals are larger than the item by the stroke padding on each
            // side, so their center moves inward by that amount.
            var visualStrokePadding = item.Kind is WorkspaceItemKind.Rectangle or WorkspaceItemKind.Ellipse
                ? GetVisualStrokePadding(item)
                : 0d;
            var rotationCenterX = (rawBounds.Width / 2d) + visualStrokePadding;
            var rotationCenterY = (rawBounds.Height / 2d) + visualStrokePadding;
            if (item.Kind == WorkspaceItemKind.Polyline)
            {
                var rotationCenter = GetItemRotationCenter(item);
                // Polylines pivot on GetItemRotationCenter, converted to local coordinates. The
                // padding term is always 0 here, because only rectangles and ellipses get padding.
                rotationCenterX = rotationCenter.X - (item.X - visualStrokePadding);
                rotationCenterY = rotationCenter.Y - (item.Y - visualStrokePadding);
            }
            else if (item.Kind == WorkspaceItemKind.Line ||
                     (item.Kind == WorkspaceItemKind.Text && _curvedTextLiveDragLayouts.ContainsKey(item)))
            {
                // For lines, and for text that is currently laid out by a live-drag layout, the
                // visual's real canvas position is used, because that position differs from item.X
                // and item.Y. If Canvas.Left or Canvas.Top is not finite, for example NaN when
                // unset, the default center is kept.
                if (item.Visual is CoreShapesPath path)
                {
                    var left = Canvas.GetLeft(path);
                    var top = Canvas.GetTop(path);
                    if (double.IsFinite(left) && double.IsFinite(top))
                    {
                        var rotationCenter = GetItemRotationCenter(item);
                        rotationCenterX = rotationCenter.X - left;
                        rotationCenterY = rotationCenter.Y - top;
                    }
                }
            }
            var hasMirror = item.IsMirroredHorizontal || item.IsMirroredVertical;
            var hasRotation = Math.Abs(item.RotationDegrees) > 0.01;

            // Rotations of 0.01 degrees or less count as none. When there is no mirror either, the
            // identity transform replaces any earlier group.
            if (!hasMirror && !hasRotation)
            {
                item.Visual.RenderTransform = Transform.Identity;
                return;
            }

            // TransformGroup applies its children in order, so the mirror is applied about the
            // pivot before the rotation.
            var group = new TransformGroup();
            if (hasMirror)
            {
                group.Children.Add(
                    new ScaleTransform(
                        item.IsMirroredHorizontal ? -1 : 1,
                        item.IsMirroredVertical ? -1 : 1,
                        rotationCenterX,
                        rotationCenterY));
            }

            if (hasRotation)
            {
                group.Children.Add(new RotateTransform(
                    item.RotationDegrees,
                    rotationCenterX,
                    rotationCenterY));
            }

            item.Visual.RenderTransform = group;
        }

        /// <summary>
        /// Looks in the downloaded-font store first, then lets WPF resolve the name. A blank name,
        /// or an exception from the FontFamily constructor, falls back to Segoe UI.
        /// </summary>
        private static FontFamily ResolveFontFamily(string? fontFamilyName)
        {
            if (string.IsNullOrWhiteSpace(fontFamilyName))
            {
                return new FontFamily("Segoe UI");
            }

            if (VectorforgeDownloadedFontStore.TryResolveFontFamily(fontFamilyName, out var downloadedFontFamily))
            {
                return downloadedFontFamily;
            }

            try
            {
                return new FontFamily(fontFamilyName);
            }
            catch
            {
                return new FontFamily("Segoe UI");
            }
        }

        /// <summary>
        /// Only bold and italic are carried over from the item, and the stretch is always Normal.
        /// </summary>
        private static Typeface ResolveTextTypeface(WorkspaceItem item)
        {
            return new Typeface(
                ResolveFontFamily(item.FontFamilyName),
                item.IsFontItalic ? FontStyles.Italic : FontStyles.Normal,
                item.IsFontBold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);
        }

        /// <summary>
        /// Returns a frozen outline fitted to the item's Width and Height and offset by padding, or
        /// Geometry.Empty when the text is blank or has no measurable ink.
        /// </summary>
        private Geometry BuildTextGeometry(WorkspaceItem item, double padding = 0d, bool materializeCurves = true)
        {
            var displayText = item.Text ?? string.Empty;
            if (item.IsTextUppercase && !string.IsNullOrEmpty(displayText))
            {
                // Uppercasing uses the current culture, so results can differ by locale, for
                // example with the Turkish dotted i. The emptiness check comes after this step.
                displayText = displayText.ToUpper(CultureInfo.CurrentCulture);
            }

            if (string.IsNullOrWhiteSpace(displayText))
            {
                return Geometry.Empty;
            }

            var pixelsPerDip = 1d;
            try
            {
                // GetDpi can throw when the window has no presentation source yet, so the method
                // falls back to a scale of 1.
                pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            }
            catch
            {
                pixelsPerDip = 1d;
            }

            var typeface = ResolveTextTypeface(item);
            var sourceFontSize = GetEffectiveTextSourceFontSize(item);
            var targetHeight = Math.Max(GetItemMinimumSize(item), item.Height);
            var currentSpacingScale = EstimateTextSpacingScale(displayText, typeface, sourceFontSize, pixelsPerDip, targetHeight);
            // The item's spacing is given in workspace units. Dividing it by the estimated scale
            // between source font units and the item's size converts it to source units, so the
            // spacing looks the same once the outline is scaled.
            var horizontalSpacing = item.TextHorizontalSpacing / currentSpacingScale;
            var verticalSpacing = item.TextVerticalSpacing / currentSpacingScale;
            var targetWidth = Math.Max(GetItemMinimumSize(item), item.Width);
            var useTextWaveGeometry =
                item.IsTextWaveEnabled &&
                item.TextWaveNodeOffsets != null &&
                item.TextWaveNodeOffsets.Count >= 2;
            // When wave is enabled, the circular curve amount is forced to 0, so wave and curve
            // never combine. The bend angle is 0 in both branches.
            var visualCurveAmount = item.IsTextWaveEnabled ? 0d : item.TextCurveAmount;
            var visualCurveBendAngleDegrees = item.IsTextWaveEnabled ? 0d : 0d;

            Geometry fittedGeometry;
            if ((Math.Abs(visualCurveAmount) > 0.001 ||
                 Math.Abs(visualCurveBendAngleDegrees) > 0.001) ||
                useTextWaveGeometry)
            {
                // This normalizes the item's node count and offsets in place before the curved
                // builder reads TextWaveNodeOffsets, so building geometry can change the item.
                EnsureTextWaveNodeOffsets(item);
                fittedGeometry = BuildNonDeformingCurvedTextGeometry(
                    displayText,
                    typeface,
                    sourceFontSize,
                    pixelsPerDip,
                    horizontalSpacing,
                    verticalSpacing,
                    targetWidth,
                    targetHeight,
                    visualCurveAmount,
                    visualCurveBendAngleDegrees,
                    item.IsTextWaveEnabled,
                    item.TextWaveNodeOffsets,
                    padding,
                    ShouldPreserveTextFontShape(item),
                    materializeCurves);
            }
            else
            {
                var baseGeometry = BuildTextSourceGeometry(
                    displayText,
                    typeface,
                    sourceFontSize,
                    pixelsPerDip,
                    horizontalSpacing,
                    verticalSpacing);
                var baseBounds = baseGeometry.Bounds;
                if (baseBounds.IsEmpty || baseBounds.Width <= double.Epsilon || baseBounds.Height <= double.Epsilon)
                {
                    return Geometry.Empty;
                }

                // Without shape preservation the outline is stretched independently on each axis.
                // For example, base bounds of 50×10 and a target of 200×20 give scales of 4 and 2.
                var scaleX = targetWidth / baseBounds.Width;
                var scaleY = targetHeight / baseBounds.Height;
                // Text items always preserve shape, so both axes use the height ratio. In the
                // example the outline becomes 100×20 and does not fill the 200 width. A non-finite
                // ratio, or one of 0.001 or less, leaves the stretch scales in place.
                if (ShouldPreserveTextFontShape(item))
                {
                    var preservedFontScale = targetHeight / baseBounds.Height;
                    if (double.IsFinite(preservedFontScale) && preservedFontScale > 0.001)
                    {
                        scaleX = preservedFontScale;
                        scaleY = preservedFontScale;
                    }
                }

                // The transforms run in order: move the ink bounds to the origin, scale, then
                // shift by padding so the ink starts at (padding, padding).
                var transformGroup = new TransformGroup();
                transformGroup.Children.Add(new TranslateTransform(-baseBounds.Left, -baseBounds.Top));
                transformGroup.Children.Add(new ScaleTransform(scaleX, scaleY));
                transformGroup.Children.Add(new TranslateTransform(padding, padding));

                var straightGeometry = baseGeometry.CloneCurrentValue();
                straightGeometry.Transform = transformGroup;
                var materializedGeometry = CreateMaterializedCurvePathGeometry(straightGeometry);
                // EvenOdd lets the inner contours of glyphs such as O or A show as holes.
                materializedGeometry.FillRule = FillRule.EvenOdd;
                fittedGeometry = materializedGeometry;
            }

            if (fittedGeometry.CanFreeze)
            {
                fittedGeometry.Freeze();
            }

            return fittedGeometry;
        }

        /// <summary>
        /// True only for Text items. A null item gives false.
        /// </summary>
        private static bool ShouldPreserveTextFontShape(WorkspaceItem item)
        {
            return item?.Kind == WorkspaceItemKind.Text;
        }

        private static bool UsesFontMetricTextHeight(WorkspaceItem item)
        {
            return item?.Kind == WorkspaceItemKind.Text &&
                   item.TextHeightMode == TextHeightSizingMode.FontMetrics;
        }

        /// <summary>
        /// A floor of 1 applies in font-metric mode and a floor of 6 otherwise, and the optional
        /// override replaces item.FontSize before the floor.
        /// </summary>
        private static double GetEffectiveTextSourceFontSize(WorkspaceItem item, double? overrideFontSize = null)
        {
            var fontSize = overrideFontSize ?? item.FontSize;
            return UsesFontMetricTextHeight(item)
                ? Math.Max(1d, fontSize)
                : Math.Max(6d, fontSize);
        }

        /// <summary>
        /// The height editor shows the font size in font-metric mode and the box height otherwise,
        /// with a minimum of 1 either way.
        /// </summary>
        private static double GetTextHeightEditorValue(WorkspaceItem item)
        {
            return UsesFontMetricTextHeight(item)
                ? Math.Max(1d, item.FontSize)
                : Math.Max(1d, item.Height);
        }

        /// <summary>
        /// Computes the box that a shape-preserving text item would need at the given height. It
        /// repeats the straight-path measurement in BuildTextGeometry, so the width is the ink
        /// width scaled by the height ratio. For example, base bounds of 40×10 at a height of 30
        /// give a scale of 3 and a size of 120×30.
        /// </summary>
        private bool TryGetTextNaturalSizeForHeight(WorkspaceItem item, double targetHeight, out Size naturalSize)
        {
            naturalSize = new Size(0d, 0d);
            if (!ShouldPreserveTextFontShape(item))
            {
                return false;
            }

            var displayText = item.Text ?? string.Empty;
            if (item.IsTextUppercase && !string.IsNullOrEmpty(displayText))
            {
                displayText = displayText.ToUpper(CultureInfo.CurrentCulture);
            }

            if (string.IsNullOrWhiteSpace(displayText))
            {
                return false;
            }

            var height = Math.Max(GetItemMinimumSize(item), targetHeight);
            var pixelsPerDip = 1d;
            try
            {
                pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            }
            catch
            {
                pixelsPerDip = 1d;
            }

            var typeface = ResolveTextTypeface(item);
            var sourceFontSize = GetEffectiveTextSourceFontSize(item);
            var spacingScale = EstimateTextSpacingScale(displayText, typeface, sourceFontSize, pixelsPerDip, height);
            var horizontalSpacing = item.TextHorizontalSpacing / spacingScale;
            var verticalSpacing = item.TextVerticalSpacing / spacingScale;
            var baseGeometry = BuildTextSourceGeometry(
                displayText,
                typeface,
                sourceFontSize,
                pixelsPerDip,
                horizontalSpacing,
                verticalSpacing);
            var baseBounds = baseGeometry.Bounds;
            if (baseBounds.IsEmpty || baseBounds.Width <= double.Epsilon || baseBounds.Height <= double.Epsilon)
            {
                return false;
            }

            var preservedFontScale = height / baseBounds.Height;
            if (!double.IsFinite(preservedFontScale) || preservedFontScale <= 0.001)
            {
                return false;
            }

            // Both sides are raised to the item's minimum size, so very short text still gets a
            // box of at least that size.
            naturalSize = new Size(
                Math.Max(GetItemMinimumSize(item), baseBounds.Width * preservedFontScale),
                Math.Max(GetItemMinimumSize(item), baseBounds.Height * preservedFontScale));
            return naturalSize.Width > 0d && naturalSize.Height > 0d;
        }

        /// <summary>
        /// Measures the ink bounds of the text at a given font size with no extra spacing. These
        /// are glyph outline bounds, not line height, so the result depends on which characters are
        /// present.
        /// </summary>
        private bool TryGetFontMetricReferenceBounds(
            WorkspaceItem item,
            double nominalFontSize,
            out Rect bounds)
        {
            bounds = Rect.Empty;
            if (item == null || item.Kind != WorkspaceItemKind.Text)
            {
                return false;
            }

            var displayText = item.Text ?? string.Empty;
            if (item.IsTextUppercase && !string.IsNullOrEmpty(displayText))
            {
                displayText = displayText.ToUpper(CultureInfo.CurrentCulture);
            }

            if (string.IsNullOrWhiteSpace(displayText))
            {
                return false;
            }

            var pixelsPerDip = 1d;
            try
            {
                pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            }
            catch
            {
                pixelsPerDip = 1d;
            }

            var typeface = ResolveTextTypeface(item);
            var fontSize = Math.Max(1d, nominalFontSize);
            var geometry = BuildTextSourceGeometry(displayText, typeface, fontSize, pixelsPerDip, 0d, 0d);
            bounds = geometry.Bounds;
            return !bounds.IsEmpty &&
                   bounds.Width > double.Epsilon &&
                   bounds.Height > double.Epsilon &&
                   double.IsFinite(bounds.Width) &&
                   double.IsFinite(bounds.Height);
        }

        /// <summary>
        /// In font-metric mode the box height becomes the ink height at the current font size, and
        /// the width then follows from that height. Otherwise the method only refits the width.
        /// </summary>
        private void ResizeTextItemToFontMetricSize(WorkspaceItem item, bool preserveCenter = false)
        {
            if (!UsesFontMetricTextHeight(item))
            {
                ResizeTextItemToNaturalWidthForCurrentHeight(item, preserveCenter);
                return;
            }

            // The center is captured before the size changes, so preserveCenter can recenter on
            // the old midpoint.
            var centerX = item.X + (item.Width * 0.5);
            var centerY = item.Y + (item.Height * 0.5);
            item.FontSize = Math.Max(1d, item.FontSize);
            if (!TryGetFontMetricReferenceBounds(item, item.FontSize, out var naturalBounds))
            {
                return;
            }

            item.Height = Math.Max(GetItemMinimumSize(item), naturalBounds.Height);
            // false is passed because centering is handled below against the center captured
            // before the height changed.
            ResizeTextItemToNaturalWidthForCurrentHeight(item, false);

            if (preserveCenter)
            {
                item.X = centerX - (item.Width * 0.5);
                item.Y = centerY - (item.Height * 0.5);
            }
        }

        private void ResizeTextItemAfterTypographyChange(WorkspaceItem item, bool preserveCenter = false)
        {
            if (UsesFontMetricTextHeight(item))
            {
                ResizeTextItemToFontMetricSize(item, preserveCenter);
            }
            else
            {
                ResizeTextItemToNaturalWidthForCurrentHeight(item, preserveCenter);
            }
        }

        /// <summary>
        /// Reverses ResizeTextItemToFontMetricSize by choosing a font size whose ink height matches
        /// the current box height. The result is clamped to the range 1 to 100000.
        /// </summary>
        private void SynchronizeFontMetricTextHeightValue(WorkspaceItem item)
        {
            if (!UsesFontMetricTextHeight(item) ||
                item == null ||
                item.Kind != WorkspaceItemKind.Text ||
                item.Height <= double.Epsilon)
            {
                return;
            }

            var baselineFontSize = Math.Max(1d, item.FontSize);
            if (!TryGetFontMetricReferenceBounds(item, baselineFontSize, out var baselineBounds) ||
                baselineBounds.Height <= double.Epsilon)
            {
                return;
            }

            var desiredHeight = Math.Max(GetItemMinimumSize(item), item.Height);
            // Ink height is assumed roughly proportional to font size. For example, a font size of
            // 20 with 14 units of ink and a desired height of 28 gives 40.
            var correctedFontSize = baselineFontSize * (desiredHeight / baselineBounds.Height);
            if (!double.IsFinite(correctedFontSize) || correctedFontSize <= 0d)
            {
                return;
            }

            correctedFontSize = Math.Clamp(correctedFontSize, 1d, 100000d);
            // One verification pass corrects any non-linearity. If size 40 actually measures 27.8,
            // the size is multiplied by 28/27.8. A failed measurement keeps the first estimate.
            if (TryGetFontMetricReferenceBounds(item, correctedFontSize, out var verificationBounds) &&
                verificationBounds.Height > double.Epsilon)
            {
                var residualScale = desiredHeight / verificationBounds.Height;
                if (double.IsFinite(residualScale) && residualScale > 0d)
                {
                    correctedFontSize = Math.Clamp(
                        correctedFontSize * residualScale,
                        1d,
                        100000d);
                }
            }

            item.FontSize = correctedFontSize;
        }

        /// <summary>
        /// Keeps the current height and sets the width to match the text's natural proportions. If
        /// the measurement fails, the item is left unchanged.
        /// </summary>
        private void ResizeTextItemToNaturalWidthForCurrentHeight(WorkspaceItem item, bool preserveCenter = false)
        {
            var centerX = item.X + (item.Width * 0.5);
            var centerY = item.Y + (item.Height * 0.5);
            if (!TryGetTextNaturalSizeForHeight(item, Math.Max(GetItemMinimumSize(item), item.Height), out var fittedSize))
            {
                return;
            }

            item.Width = fittedSize.Width;
            item.Height = fittedSize.Height;
            if (preserveCenter)
            {
                item.X = centerX - (item.Width * 0.5);
                item.Y = centerY - (item.Height * 0.5);
            }
        }

        /// <summary>
        /// True only when a text item has wave enabled, at least two nodes, and at least one offset
        /// larger than 0.001 in magnitude.
        /// </summary>
        private static bool HasVisibleTextWave(WorkspaceItem item)
        {
            return item.Kind == WorkspaceItemKind.Text &&
                   item.IsTextWaveEnabled &&
                   item.TextWaveNodeOffsets is { Count: >= 2 } &&
                   item.TextWaveNodeOffsets.Any(offset => Math.Abs(offset) > 0.001);
        }

        /// <summary>
        /// Makes TextWaveNodeCount and TextWaveNodeOffsets consistent. A count of 0 or less becomes
        /// 3, and the count is clamped to 2..MaxTextWaveNodeCount. Offsets with the matching count
        /// are copied with non-finite values replaced by 0; any other count is resampled along the
        /// curve.
        /// </summary>
        private static void EnsureTextWaveNodeOffsets(WorkspaceItem item)
        {
            var desiredCount = Math.Clamp(
                item.TextWaveNodeCount <= 0 ? 3 : item.TextWaveNodeCount,
                2,
                MaxTextWaveNodeCount);
            item.TextWaveNodeCount = desiredCount;

            IReadOnlyList<double> existingOffsets = item.TextWaveNodeOffsets ?? new List<double>();
            if (existingOffsets.Count == desiredCount)
            {
                item.TextWaveNodeOffsets = existingOffsets
                    .Select(value => double.IsFinite(value) ? value : 0d)
                    .ToList();
                return;
            }

            item.TextWaveNodeOffsets = ResampleTextWaveNodeOffsets(existingOffsets, desiredCount);
        }

        /// <summary>
        /// Changes the node count while keeping the wave's shape, by resampling the existing
        /// offsets instead of padding or truncating them.
        /// </summary>
        private static void SetTextWaveNodeCount(WorkspaceItem item, int requestedCount)
        {
            var sanitizedCount = Math.Clamp(requestedCount, 2, MaxTextWaveNodeCount);
            IReadOnlyList<double> existingOffsets = item.TextWaveNodeOffsets ?? new List<double>();
            item.TextWaveNodeCount = sanitizedCount;
            item.TextWaveNodeOffsets = ResampleTextWaveNodeOffsets(existingOffsets, sanitizedCount);
        }

        /// <summary>
        /// Returns requestedCount offsets, clamped to at least 2. Fewer than two source values
        /// produce a flat all-zero wave. A source of the same count is returned sanitized. Any
        /// other count is sampled at evenly spaced positions, and both endpoints are kept.
        /// </summary>
        private static List<double> ResampleTextWaveNodeOffsets(IReadOnlyList<double> source, int requestedCount)
        {
            var sanitizedCount = Math.Clamp(requestedCount, 2, MaxTextWaveNodeCount);
            if (source == null || source.Count < 2)
            {
                return Enumerable.Repeat(0d, sanitizedCount).ToList();
            }

            var sanitizedSource = source
                .Select(value => double.IsFinite(value) ? value : 0d)
                .ToList();

            if (sanitizedSource.Count == sanitizedCount)
            {
                return sanitizedSource;
            }

            var result = new List<double>(sanitizedCount);
            // For example, resampling [0, 10, 0] to 5 nodes evaluates positions 0, 0.25, 0.5, 0.75
            // and 1. The position 0.25 maps to scaled 0.5 on the first segment and gives 5.625, so
            // the result is [0, 5.625, 10, 5.625, 0].
            for (var index = 0; index < sanitizedCount; index++)
            {
                var normalizedPosition = sanitizedCount <= 1
                    ? 0d
                    : (double)index / (sanitizedCount - 1);
                result.Add(EvaluateTextWaveOffset(sanitizedSource, normalizedPosition));
            }

            return result;
        }

        /// <summary>
        /// Evaluates a uniform Catmull-Rom spline through the offsets at a position between 0 and
        /// 1, where 0 is the first node and 1 is the last. The curve passes through every node.
        /// </summary>
        private static double EvaluateTextWaveOffset(IReadOnlyList<double> offsets, double normalizedPosition)
        {
            if (offsets == null || offsets.Count == 0)
            {
                return 0d;
            }

            if (offsets.Count == 1)
            {
                if (!double.IsFinite(offsets[0]))
                {
                    return 0d;
                }

                return offsets[0];
            }

            var scaled = Math.Clamp(normalizedPosition, 0d, 1d) * (offsets.Count - 1);
            // The index is capped at Count - 2, so position 1 falls on the last segment with
            // localT 1 instead of indexing past the end.
            var index = Math.Min(offsets.Count - 2, (int)Math.Floor(scaled));
            var localT = scaled - index;
            // At the ends the neighbor indexes are clamped, which repeats the end node as its own
            // outer neighbor.
            var p0 = offsets[Math.Max(0, index - 1)];
            var p1 = offsets[index];
            var p2 = offsets[Math.Min(offsets.Count - 1, index + 1)];
            var p3 = offsets[Math.Min(offsets.Count - 1, index + 2)];
            var squared = localT * localT;
            var cubed = squared * localT;
            return 0.5 * (
                (2d * p1) +
                ((-p0 + p2) * localT) +
                (((2d * p0) - (5d * p1) + (4d * p2) - p3) * squared) +
                ((-p0 + (3d * p1) - (3d * p2) + p3) * cubed));
        }

        /// <summary>
        /// The curve amount that gives a full circle is 2.5 times the available height, with at
        /// least 1 used for both the height and the result.
        /// </summary>
        private static double GetTextCurveMaximumAmount(double availableHeight)
        {
            return Math.Max(1d, Math.Max(1d, availableHeight) * 2.5d);
        }

        /// <summary>
        /// Maps the magnitude of the curve amount linearly onto a sweep from 0 to 2π, and the sign
        /// is ignored. For example, with a height of 10 the maximum is 25, so an amount of 12.5
        /// sweeps π, which is 180 degrees.
        /// </summary>
        private static double GetTextCurveSweepRadians(double curveAmountMm, double availableHeight)
        {
            var maximum = GetTextCurveMaximumAmount(availableHeight);
            return Math.Clamp(Math.Abs(curveAmountMm) / maximum, 0d, 1d) * (Math.PI * 2d);
        }

        private static double GetTextCurveSweepDegrees(double curveAmountMm, double availableHeight)
        {
            return GetTextCurveSweepRadians(curveAmountMm, availableHeight) * 180d / Math.PI;
        }

        /// <summary>
        /// The culture is part of the key because FormattedText measures with the current culture.
        /// The doubles use round-trip "R" invariant formatting, so distinct sizes never share a
        /// key. The unit separator U+001F keeps the fields from running into one another.
        /// </summary>
        private static string BuildTextGeometryCacheKey(
            string text,
            Typeface typeface,
            double fontSize,
            double pixelsPerDip)
        {
            return string.Concat(
                CultureInfo.CurrentCulture.Name, "\u001F",
                typeface.FontFamily?.Source ?? string.Empty, "\u001F",
                typeface.Style.ToString(), "\u001F",
                typeface.Weight.ToString(), "\u001F",
                typeface.Stretch.ToString(), "\u001F",
                fontSize.ToString("R", CultureInfo.InvariantCulture), "\u001F",
                pixelsPerDip.ToString("R", CultureInfo.InvariantCulture), "\u001F",
                text);
        }

        /// <summary>
        /// Evicts entries in insertion order until the cache is within capacity. Keys are enqueued
        /// only when inserted, so a cache hit does not make an entry newer.
        /// </summary>
        private static void TrimTextGeometryCache<T>(
            Dictionary<string, T> cache,
            Queue<string> order,
            int capacity)
        {
            while (cache.Count > capacity && order.Count > 0)
            {
                var key = order.Dequeue();
                cache.Remove(key);
            }
        }

        /// <summary>
        /// Splits the text into lines and grapheme clusters, and records for each visible cluster
        /// its outline at the origin, its start x on the line, its advance and its baseline.
        /// Results are cached by font, size, DPI, culture and text.
        /// </summary>
        private CurvedTextGlyphPreparation GetOrCreateCurvedTextGlyphPreparation(
            string text,
            Typeface typeface,
            double fontSize,
            double pixelsPerDip)
        {
            double MeasureAdvance(string value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return 0d;
                }

                var formattedText = new FormattedText(
                    value,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    Brushes.White,
                    pixelsPerDip);
                // The width including trailing whitespace is preferred, so a prefix that ends in a
                // space still advances. Width is the fallback, and anything not positive counts as
                // 0.
                var advance = formattedText.WidthIncludingTrailingWhitespace;
                if (!double.IsFinite(advance) || advance <= double.Epsilon)
                {
                    advance = formattedText.Width;
                }

                return double.IsFinite(advance) && advance > 0d
                    ? advance
                    : 0d;
            }

            var cacheKey = BuildTextGeometryCacheKey(text, typeface, fontSize, pixelsPerDip);
            if (_curvedTextGlyphPreparationCache.TryGetValue(cacheKey, out var cachedPreparation) &&
                cachedPreparation != null)
            {
                return cachedPreparation;
            }

            // CRLF and lone CR are normalized to LF before splitting. Empty lines produce no
            // glyphs but still use up a line index, so later lines keep their row.
            var rawLines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var glyphs = new List<CurvedTextGlyphPrototype>();
            for (var lineIndex = 0; lineIndex < rawLines.Length; lineIndex++)
            {
                var sourceLine = rawLines[lineIndex];
                if (sourceLine.Length == 0)
                {
                    continue;
                }

                var elements = new List<string>();
                // Text elements keep surrogate pairs and combining marks together, so a cluster
                // such as e with an acute accent becomes a single glyph.
                var textElementEnumerator = StringInfo.GetTextElementEnumerator(sourceLine);
                while (textElementEnumerator.MoveNext())
                {
                    elements.Add(textElementEnumerator.GetTextElement());
                }

                var cumulativeValue = new StringBuilder();
                var previousAdvance = 0d;
                for (var elementIndex = 0; elementIndex < elements.Count; elementIndex++)
                {
                    var element = elements[elementIndex];
                    cumulativeValue.Append(element);
                    // Each advance is the growth of the measured prefix, which includes kerning
                    // against the previous cluster. For example, if "A" measures 10 and "AV"
                    // measures 18, V starts at 10 with an advance of 8.
                    var cumulativeAdvance = MeasureAdvance(cumulativeValue.ToString());
                    var advance = cumulativeAdvance - previousAdvance;

                    var formattedText = new FormattedText(
                        element,
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        fontSize,
                        Brushes.White,
                        pixelsPerDip);
                    // If the prefix width did not grow, the cluster's own width is used instead,
                    // and the advance never falls below 0.1.
                    if (!double.IsFinite(advance) || advance <= double.Epsilon)
                    {
                        advance = formattedText.WidthIncludingTrailingWhitespace;
                    }
                    if (!double.IsFinite(advance) || advance <= double.Epsilon)
                    {
                        advance = formattedText.Width;
                    }
                    advance = Math.Max(0.1, advance);

                    var geometry = formattedText.BuildGeometry(new Point(0d, 0d));
                    // Clusters without ink, such as spaces, are not stored, but previousAdvance
                    // still moves on, so the following glyph starts after the gap.
                    if (geometry.Bounds.IsEmpty)
                    {
                        previousAdvance = cumulativeAdvance;
                        continue;
                    }

                    if (geometry.CanFreeze)
                    {
                        geometry.Freeze();
                    }

                    glyphs.Add(new CurvedTextGlyphPrototype
                    {
                        Geometry = geometry,
                        NaturalStartX = previousAdvance,
                        Advance = advance,
                        Baseline = formattedText.Baseline,
                        LineIndex = lineIndex,
                        ElementIndex = elementIndex
                    });
                    previousAdvance = cumulativeAdvance;
                }
            }

            var preparation = new CurvedTextGlyphPreparation
            {
                Glyphs = glyphs
            };
            // The entry is added to the cache and to the eviction queue together, then trimmed to
            // TextGeometryCacheCapacity. The preparation just returned may be evicted on a later
            // call.
            _curvedTextGlyphPreparationCache[cacheKey] = preparation;
            _curvedTextGlyphPreparationCacheOrder.Enqueue(cacheKey);
            TrimTextGeometryCache(
                _curvedTextGlyphPreparationCache,
                _curvedTextGlyphPreparationCacheOrder,
                TextGeometryCacheCapacity);
            return preparation;
        }
    }
}
