/*
 * Builds a grid of tag items for cutting and engraving from TagGeneratorSettings, and draws a
 * scaled preview of the same grid on a WPF Canvas. CreateTagGeneratorItems computes each cell's
 * origin and hands it to AddSingleTagItems. That method either takes the text-offset keychain path
 * (ShapeIndex 4 with text) or emits a border, an optional inner frame, holes and text lines. Text
 * placement comes from CalculateTagTextLayout fitting lines into GetTagTextSafeRect, and hole
 * positions come from ResolveTagHoleCenters. The preview calls these same layout methods, so the
 * drawing and the generated items share one geometry, and above 120 cells it draws outlines only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using SystemIcons = System.Drawing.SystemIcons;
using TextBox = System.Windows.Controls.TextBox;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Cell origins step by pitch (size plus gap), so with Width 50 and GapX 5 the columns start at
    /// 0, 55 and 110. Zero rows or columns give an empty list.
    /// </summary>
    private List<WorkspaceItem> CreateTagGeneratorItems(TagGeneratorSettings settings)
    {
        var items = new List<WorkspaceItem>();
        var pitchX = settings.Width + settings.GapX;
        var pitchY = settings.Height + settings.GapY;

        for (var rowIndex = 0; rowIndex < settings.Rows; rowIndex++)
        {
            for (var columnIndex = 0; columnIndex < settings.Columns; columnIndex++)
            {
                var x = columnIndex * pitchX;
                var y = rowIndex * pitchY;
                // Column and row numbers are passed 1-based and are used only in item names.
                AddSingleTagItems(items, settings, x, y, columnIndex + 1, rowIndex + 1);
            }
        }

        return items;
    }

    /// <summary>
    /// Appends one tag's items at origin (x, y) in a fixed order: border, optional inner frame,
    /// holes, then text lines. Each item gets its operation and stroke thickness here.
    /// </summary>
    private void AddSingleTagItems(List<WorkspaceItem> items, TagGeneratorSettings settings, double x, double y, int columnNumber, int rowNumber)
    {
        // The keychain path needs non-blank text. With ShapeIndex 4 and blank text the ordinary
        // border path below runs instead.
        if (settings.ShapeIndex == 4 && !string.IsNullOrWhiteSpace(settings.Text))
        {
            AddSingleTextOffsetKeychainItems(items, settings, x, y, columnNumber, rowNumber);
            return;
        }

        var border = CreateTagBorderItem(settings, x, y);
        border.Name = $"Targhetta bordo {columnNumber}-{rowNumber}";
        border.Operation = OperationKind.Cut;
        border.StrokeThickness = 0.42;
        items.Add(border);

        // The pattern match drops a frame that CreateTagInnerFrameItem rejects, which happens for
        // ShapeIndex 4 or when the inset leaves a side of 0.5 or less.
        if (settings.InnerFrameEnabled && CreateTagInnerFrameItem(settings, x, y) is { } innerFrame)
        {
            innerFrame.Name = $"Targhetta cornice interna {columnNumber}-{rowNumber}";
            innerFrame.Operation = OperationKind.Engrave;
            innerFrame.StrokeThickness = 0.26;
            items.Add(innerFrame);
        }

        var holeCenters = ResolveTagHoleCenters(settings, x, y);
        for (var holeIndex = 0; holeIndex < holeCenters.Count; holeIndex++)
        {
            var hole = CreateTagHoleItem(settings, holeCenters[holeIndex]);
            // A lone hole keeps the plain name. With several holes a 1-based suffix follows the
            // order ResolveTagHoleCenters returns.
            hole.Name = holeCenters.Count == 1
                ? $"Targhetta foro {columnNumber}-{rowNumber}"
                : $"Targhetta foro {columnNumber}-{rowNumber}-{holeIndex + 1}";
            hole.Operation = OperationKind.Cut;
            hole.StrokeThickness = 0.32;
            items.Add(hole);
        }

        // Index 0 is the primary text because CalculateTagTextLayout adds it first. Any second
        // line is the secondary text.
        foreach (var (lineIndex, line) in CalculateTagTextLayout(settings, x, y).Select((line, index) => (index, line)))
        {
            var text = WorkspaceItem.CreateText(line.Bounds.Left, line.Bounds.Top, line.Text);
            text.Name = lineIndex == 0 ? $"Targhetta testo {columnNumber}-{rowNumber}" : $"Targhetta testo secondario {columnNumber}-{rowNumber}";
            text.Operation = OperationKind.Engrave;
            // line.Height is already the scaled height. The floors keep the box at least 0.5 and
            // the font size at least 1.
            text.Width = Math.Max(0.5, line.Bounds.Width);
            text.Height = Math.Max(0.5, line.Bounds.Height);
            text.FontSize = Math.Max(1, line.Height);
            text.FontFamilyName = settings.FontFamilyName;
            text.IsFontBold = settings.IsFontBold;
            text.StrokeThickness = 0.26;
            items.Add(text);
        }
    }

    /// <summary>
    /// Stacks up to two lines (primary, then secondary unless ShapeIndex is 4) inside the safe
    /// rect, using one shared scale factor capped at 1, so text can only shrink and never grow. It
    /// returns an empty list when there is no text or the safe rect is 0.5 or less in either
    /// direction.
    /// </summary>
    private List<TagTextLayoutLine> CalculateTagTextLayout(TagGeneratorSettings settings, double x, double y)
    {
        var lines = new List<(string Text, double Height)>();
        if (!string.IsNullOrWhiteSpace(settings.Text))
        {
            lines.Add((settings.Text, settings.FontSize));
        }

        if (!string.IsNullOrWhiteSpace(settings.SecondaryText) && settings.ShapeIndex != 4)
        {
            lines.Add((settings.SecondaryText, settings.SecondaryFontSize));
        }

        if (lines.Count == 0)
        {
            return new List<TagTextLayoutLine>();
        }

        var textSafeRect = GetTagTextSafeRect(settings, x, y);
        if (textSafeRect.Width <= 0.5 || textSafeRect.Height <= 0.5)
        {
            return new List<TagTextLayoutLine>();
        }

        var naturalAspects = new List<double>(lines.Count);
        foreach (var line in lines)
        {
            var naturalSize = MeasureTagTextNaturalSize(
                line.Text,
                line.Height,
                settings.FontFamilyName,
                settings.IsFontBold);
            // The aspect ratio is measured width over height, with a floor of 0.05. If the
            // measured height is negligible, it falls back to 0.55 per character, with a minimum
            // of 0.5.
            naturalAspects.Add(naturalSize.Height > 0.01 ? Math.Max(0.05, naturalSize.Width / naturalSize.Height) : Math.Max(0.5, line.Text.Length * 0.55));
        }

        var gapBetweenLines = lines.Count > 1 ? settings.TextLineGap : 0;
        // Worked example: FontSize 10, SecondaryFontSize 6 and TextLineGap 2 request 18. A safe
        // height of 12 then gives scale 12/18 ≈ 0.667.
        var totalRequestedHeight = lines.Sum(item => item.Height) + gapBetweenLines;
        var scale = totalRequestedHeight > 0.01 ? Math.Min(1, textSafeRect.Height / totalRequestedHeight) : 1;
        for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            var requestedWidth = naturalAspects[lineIndex] * lines[lineIndex].Height;
            if (requestedWidth > 0.01)
            {
                // Each line's width at its requested height can shrink the scale further. With
                // aspect 6 and height 10 the width is 60, so a safe width of 40 lowers the scale
                // to 0.667.
                scale = Math.Min(scale, textSafeRect.Width / requestedWidth);
            }
        }

        scale = Math.Clamp(scale, 0.01, 1);
        var scaledGap = gapBetweenLines * scale;
        var scaledHeights = lines.Select(item => item.Height * scale).ToArray();
        var totalHeight = scaledHeights.Sum() + scaledGap;
        // Centres the stack vertically. The Max(0) pins it to the top edge if the total ever
        // exceeds the safe height.
        var cursorY = textSafeRect.Top + Math.Max(0, (textSafeRect.Height - totalHeight) / 2d);
        var layout = new List<TagTextLayoutLine>(lines.Count);

        for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            // The 0.5 floor can make the stack slightly taller than totalHeight. The cursor
            // advances by the floored height.
            var lineHeight = Math.Max(0.5, scaledHeights[lineIndex]);
            var requestedWidth = naturalAspects[lineIndex] * lineHeight;
            var width = Math.Min(textSafeRect.Width, Math.Max(0.5, requestedWidth));
            double left;
            // Left and Right hug the safe rect edges. Every other alignment value centres the
            // line.
            switch (settings.TextAlignment)
            {
                case TagTextAlignment.Left:
                    left = textSafeRect.Left;
                    break;
                case TagTextAlignment.Right:
                    left = textSafeRect.Right - width;
                    break;
                default:
                    left = textSafeRect.Left + ((textSafeRect.Width - width) / 2d);
                    break;
            }

            layout.Add(new TagTextLayoutLine(
                lines[lineIndex].Text,
                new Rect(left, cursorY, width, lineHeight),
                lineHeight));
            // The gap shrinks by the same factor as the text, keeping the proportions of the
            // request.
            cursorY += lineHeight + scaledGap;
        }

        return layout;
    }

    /// <summary>
    /// Returns the region text may occupy. The margin is the larger of TextMargin and the inner
    /// frame inset plus 1, and the rect is then trimmed away from the hole side or sides. Width and
    /// height are clamped to 0 if the trims cross.
    /// </summary>
    private static Rect GetTagTextSafeRect(TagGeneratorSettings settings, double x, double y)
    {
        var innerFrameInset = settings.InnerFrameEnabled ? settings.InnerFrameInset + 1 : 0;
        var contentMargin = Math.Max(settings.TextMargin, innerFrameInset);
        var left = x + contentMargin;
        var top = y + contentMargin;
        var right = x + settings.Width - contentMargin;
        var bottom = y + settings.Height - contentMargin;
        if (!settings.HasHole)
        {
            return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        var holeRadiusX = settings.HoleWidth / 2d;
        var holeRadiusY = settings.HoleHeight / 2d;
        // Worked example: TextMargin 3 gives separation max(1, 1.35) = 1.35. A left hole with
        // HoleOffset 5 and HoleWidth 4 then moves the left edge to x + 5 + 2 + 1.35 = x + 8.35, if
        // that exceeds the margin.
        var separation = Math.Max(1, settings.TextMargin * 0.45);
        switch (settings.HoleLayout)
        {
            case TagHoleLayout.Single:
                // HoleSideIndex 1 trims the right side, 2 the top and 3 the bottom, and any other
                // value trims the left.
                switch (settings.HoleSideIndex)
                {
                    case 1:
                        right = Math.Min(right, x + settings.Width - settings.HoleOffset - holeRadiusX - separation);
                        break;
                    case 2:
                        top = Math.Max(top, y + settings.HoleOffset + holeRadiusY + separation);
                        break;
                    case 3:
                        bottom = Math.Min(bottom, y + settings.Height - settings.HoleOffset - holeRadiusY - separation);
                        break;
                    default:
                        left = Math.Max(left, x + settings.HoleOffset + holeRadiusX + separation);
                        break;
                }
                break;
            case TagHoleLayout.TwoHorizontal:
                left = Math.Max(left, x + settings.HoleOffset + holeRadiusX + separation);
                right = Math.Min(right, x + settings.Width - settings.HoleOffset - holeRadiusX - separation);
                break;
            case TagHoleLayout.TwoVertical:
                top = Math.Max(top, y + settings.HoleOffset + holeRadiusY + separation);
                bottom = Math.Min(bottom, y + settings.Height - settings.HoleOffset - holeRadiusY - separation);
                break;
            case TagHoleLayout.FourCorners:
                left = Math.Max(left, x + settings.HoleOffset + holeRadiusX + separation);
                right = Math.Min(right, x + settings.Width - settings.HoleOffset - holeRadiusX - separation);
                top = Math.Max(top, y + settings.HoleOffset + holeRadiusY + separation);
                bottom = Math.Min(bottom, y + settings.Height - settings.HoleOffset - holeRadiusY - separation);
                break;
        }

        return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>
    /// Only the four known layouts have holes; any other value maps to 0.
    /// </summary>
    private static int GetTagHoleCount(TagHoleLayout layout)
    {
        return layout switch
        {
            TagHoleLayout.Single => 1,
            TagHoleLayout.TwoHorizontal or TagHoleLayout.TwoVertical => 2,
            TagHoleLayout.FourCorners => 4,
            _ => 0,
        };
    }

    /// <summary>
    /// Returns absolute hole centres, with HoleOffset measured from each tag edge to a centre. For
    /// example, x = 0, Width 50, Height 20 and offset 4 give TwoHorizontal centres (4, 10) and (46,
    /// 10). It returns an empty array without a hole or for an unknown layout.
    /// </summary>
    private static IReadOnlyList<Point> ResolveTagHoleCenters(TagGeneratorSettings settings, double x, double y)
    {
        if (!settings.HasHole)
        {
            return Array.Empty<Point>();
        }

        var left = x + settings.HoleOffset;
        var right = x + settings.Width - settings.HoleOffset;
        var top = y + settings.HoleOffset;
        var bottom = y + settings.Height - settings.HoleOffset;
        var centerX = x + (settings.Width / 2d);
        var centerY = y + (settings.Height / 2d);

        return settings.HoleLayout switch
        {
            TagHoleLayout.Single => new[] { ResolveTagHoleCenter(settings, x, y) },
            TagHoleLayout.TwoHorizontal => new[]
            {
                new Point(left, centerY),
                new Point(right, centerY),
            },
            TagHoleLayout.TwoVertical => new[]
            {
                new Point(centerX, top),
                new Point(centerX, bottom),
            },
            TagHoleLayout.FourCorners => new[]
            {
                new Point(left, top),
                new Point(right, top),
                new Point(right, bottom),
                new Point(left, bottom),
            },
            _ => Array.Empty<Point>(),
        };
    }

    /// <summary>
    /// A circle uses HoleDiameter. Any other kind becomes a rounded rectangle centred on the point.
    /// </summary>
    private static WorkspaceItem CreateTagHoleItem(TagGeneratorSettings settings, Point center)
    {
        if (settings.HoleKind == TagHoleKind.Circle)
        {
            var radius = settings.HoleDiameter / 2d;
            return WorkspaceItem.CreateEllipse(center.X - radius, center.Y - radius, settings.HoleDiameter, settings.HoleDiameter, circle: true);
        }

        var width = settings.HoleWidth;
        var height = settings.HoleHeight;
        var item = WorkspaceItem.CreateRectangle(
            center.X - (width / 2d),
            center.Y - (height / 2d),
            width,
            height);
        // A radius of half the shorter side turns the short ends fully round. An 8 by 3 hole gets
        // radius 1.5.
        item.RectangleCornerRadius = Math.Min(width, height) / 2d;
        return item;
    }

    /// <summary>
    /// Returns null for the keychain shape or when the inset leaves too little room. ShapeIndex 3
    /// becomes an ellipse; other values become a rectangle.
    /// </summary>
    private static WorkspaceItem? CreateTagInnerFrameItem(TagGeneratorSettings settings, double x, double y)
    {
        if (!settings.InnerFrameEnabled || settings.ShapeIndex == 4)
        {
            return null;
        }

        var inset = settings.InnerFrameInset;
        var width = settings.Width - (inset * 2);
        var height = settings.Height - (inset * 2);
        if (width <= 0.5 || height <= 0.5)
        {
            return null;
        }

        if (settings.ShapeIndex == 3)
        {
            return WorkspaceItem.CreateEllipse(x + inset, y + inset, width, height, circle: false);
        }

        var item = WorkspaceItem.CreateRectangle(x + inset, y + inset, width, height);
        // Shape 1 shrinks the outer Radius by the inset so the frame stays concentric (Radius 5
        // with inset 2 gives 3), clamped to half the shorter side. Shape 2 is fully rounded, and
        // every other value has square corners.
        item.RectangleCornerRadius = settings.ShapeIndex switch
        {
            1 => Math.Clamp(settings.Radius - inset, 0, Math.Min(width, height) / 2d),
            2 => Math.Min(width, height) / 2d,
            _ => 0,
        };
        return item;
    }

    /// <summary>
    /// Checks the holes in tag-local coordinates by resolving them at origin (0, 0). It samples
    /// each hole's outline into points and fails on the first point outside the border. With no
    /// holes the loop is empty and the result is true.
    /// </summary>
    private static bool AreTagHolesInsideBorder(TagGeneratorSettings settings)
    {
        var centers = ResolveTagHoleCenters(settings, 0, 0);
        foreach (var center in centers)
        {
            var holeWidth = settings.HoleWidth;
            var holeHeight = settings.HoleHeight;
            // The circle radius here comes from HoleWidth / 2.
            var cornerRadius = settings.HoleKind == TagHoleKind.Circle ? holeWidth / 2d : Math.Min(holeWidth, holeHeight) / 2d;
            List<Point> points;
            if (settings.HoleKind == TagHoleKind.Circle)
            {
                points = new List<Point>();
                // A circle is approximated by 16 points spaced 22.5 degrees apart.
                for (var segment = 0; segment < 16; segment++)
                {
                    var angle = (Math.PI * 2d * segment) / 16d;
                    points.Add(new Point(center.X + (Math.Cos(angle) * cornerRadius), center.Y + (Math.Sin(angle) * cornerRadius)));
                }
            }
            else
            {
                points = CreateRoundedRectanglePoints(
                    center.X - (holeWidth / 2d),
                    center.Y - (holeHeight / 2d),
                    holeWidth,
                    holeHeight,
                    cornerRadius,
                    5);
            }

            if (points.Any(point => !IsPointInsideTagBorder(settings, point)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Tests a tag-local point against the border shape with small tolerances. A bounding check
    /// with 0.02 slack comes first, then an ellipse test for ShapeIndex 3 or a rounded-rectangle
    /// test otherwise.
    /// </summary>
    private static bool IsPointInsideTagBorder(TagGeneratorSettings settings, Point point)
    {
        if (point.X < -0.02 || point.Y < -0.02 || point.X > settings.Width + 0.02 || point.Y > settings.Height + 0.02)
        {
            return false;
        }

        if (settings.ShapeIndex == 3)
        {
            var radiusX = settings.Width / 2d;
            var radiusY = settings.Height / 2d;
            if (radiusX <= 0.02 || radiusY <= 0.02)
            {
                return false;
            }

            // These are the normalised ellipse coordinates. A point is inside when x² + y² ≤ 1,
            // with a tiny slack for rounding.
            var normalizedX = (point.X - radiusX) / radiusX;
            var normalizedY = (point.Y - radiusY) / radiusY;
            return (normalizedX * normalizedX) + (normalizedY * normalizedY) <= 1.000001;
        }

        var cornerRadius = settings.ShapeIndex switch
        {
            1 => Math.Clamp(settings.Radius, 0, Math.Min(settings.Width, settings.Height) / 2d),
            2 => Math.Min(settings.Width, settings.Height) / 2d,
            _ => 0,
        };
        // With square corners the bounding check above is already exact.
        if (cornerRadius <= 0.02)
        {
            return true;
        }

        var innerLeft = cornerRadius;
        var innerRight = settings.Width - cornerRadius;
        var innerTop = cornerRadius;
        var innerBottom = settings.Height - cornerRadius;
        // Points within the central cross of the rounded rectangle are inside. Only the four
        // corner squares need the circle test.
        if (point.X >= innerLeft && point.X <= innerRight)
        {
            return true;
        }
        if (point.Y >= innerTop && point.Y <= innerBottom)
        {
            return true;
        }

        // Picks the corner circle's centre in the point's quadrant. For example, Width 40, Height
        // 20, radius 5 and point (1, 1) use centre (5, 5); the squared distance 32 exceeds 25, so
        // the point is outside.
        var centerX = point.X < innerLeft ? innerLeft : innerRight;
        var centerY = point.Y < innerTop ? innerTop : innerBottom;
        var dx = point.X - centerX;
        var dy = point.Y - centerY;
        return (dx * dx) + (dy * dy) <= (cornerRadius * cornerRadius) + 0.000001;
    }

    /// <summary>
    /// Sizes and centres the keychain text. It reserves room on the hole side equal to HoleOffset +
    /// hole radius + separation + offset distance, then scales the text down (never up) to fit. For
    /// example, Width 80, Height 30, TextMargin 3, a left hole with HoleOffset 5, diameter 4 and
    /// offset 2 give separation 3, a reserve of 12, and an available size of 62 by 24.
    /// </summary>
    private Rect CalculateTextOffsetKeychainTextBounds(TagGeneratorSettings settings, double x, double y)
    {
        var offset = Math.Max(0.5, settings.TextOffsetDistance);
        var holeRadius = settings.HasHole ? settings.HoleDiameter / 2d : 0;
        var holeSeparation = settings.HasHole ? Math.Max(offset + 1, settings.TextMargin * 0.45) : 0;
        var naturalSize = MeasureTagTextNaturalSize(settings.Text, settings.FontSize, settings.FontFamilyName, settings.IsFontBold);
        var textWidth = Math.Max(1, naturalSize.Width);
        var textHeight = Math.Max(1, naturalSize.Height);
        var naturalAspect = Math.Max(0.05, textWidth / textHeight);

        // Only the side chosen by HoleSideIndex gets a reserve. The other three stay 0.
        var holeLeftLeave = settings.HasHole && settings.HoleSideIndex == 0 ? settings.HoleOffset + holeRadius + holeSeparation + offset : 0;
        var holeRightLeave = settings.HasHole && settings.HoleSideIndex == 1 ? settings.HoleOffset + holeRadius + holeSeparation + offset : 0;
        var holeTopLeave = settings.HasHole && settings.HoleSideIndex == 2 ? settings.HoleOffset + holeRadius + holeSeparation + offset : 0;
        var holeBottomLeave = settings.HasHole && settings.HoleSideIndex == 3 ? settings.HoleOffset + holeRadius + holeSeparation + offset : 0;

        var availableWidth = Math.Max(1, settings.Width - (settings.TextMargin * 2) - holeLeftLeave - holeRightLeave);
        var availableHeight = Math.Max(1, settings.Height - (settings.TextMargin * 2) - holeTopLeave - holeBottomLeave);
        var requestedHeight = Math.Max(1, settings.FontSize);
        var requestedWidth = Math.Max(1, naturalAspect * requestedHeight);
        var scale = Math.Min(1, Math.Min(availableWidth / requestedWidth, availableHeight / requestedHeight));
        // A degenerate scale falls back to 1, which keeps the requested size rather than
        // collapsing the text.
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0.01)
        {
            scale = 1;
        }

        var effectiveTextWidth = Math.Max(1, requestedWidth * scale);
        var effectiveFontSize = Math.Max(1, requestedHeight * scale);
        var textLeft = x + settings.TextMargin + holeLeftLeave;
        var textTop = y + settings.TextMargin + holeTopLeave;
        // Taking the maximum with the text size keeps the centring offsets from going negative.
        var textAvailableWidth = Math.Max(effectiveTextWidth, settings.Width - (settings.TextMargin * 2) - holeLeftLeave - holeRightLeave);
        var textAvailableHeight = Math.Max(effectiveFontSize, settings.Height - (settings.TextMargin * 2) - holeTopLeave - holeBottomLeave);
        var textLeftAligned = textLeft + ((textAvailableWidth - effectiveTextWidth) / 2d);
        var textTopAligned = textTop + ((textAvailableHeight - effectiveFontSize) / 2d);
        // The rect height is the effective font size, not the measured ink height.
        return new Rect(textLeftAligned, textTopAligned, effectiveTextWidth, effectiveFontSize);
    }

    /// <summary>
    /// Builds the text item first because the outline is derived from its geometry. Items are added
    /// as outline, hole, then text. The hole here is always a circle of HoleDiameter, whatever
    /// HoleKind is set.
    /// </summary>
    private void AddSingleTextOffsetKeychainItems(
        List<WorkspaceItem> items,
        TagGeneratorSettings settings,
        double x,
        double y,
        int columnNumber,
        int rowNumber)
    {
        var holeRadius = settings.HasHole ? settings.HoleDiameter / 2d : 0;
        var textBounds = CalculateTextOffsetKeychainTextBounds(settings, x, y);
        var text = WorkspaceItem.CreateText(textBounds.Left, textBounds.Top, settings.Text);
        text.Name = $"Targhetta testo {columnNumber}-{rowNumber}";
        text.Operation = OperationKind.Engrave;
        text.Width = textBounds.Width;
        text.Height = textBounds.Height;
        text.FontSize = textBounds.Height;
        text.FontFamilyName = settings.FontFamilyName;
        text.IsFontBold = settings.IsFontBold;
        text.StrokeThickness = 0.26;

        // A null outline leaves the hole and text in place without an error.
        if (TryCreateTextOffsetKeychainOutline(settings, text, x, y, columnNumber, rowNumber) is { } outline)
        {
            items.Add(outline);
        }

        if (settings.HasHole)
        {
            var holeCenter = ResolveTextOffsetKeychainHoleCenter(settings, text, x, y);
            var hole = WorkspaceItem.CreateEllipse(
                holeCenter.X - holeRadius,
                holeCenter.Y - holeRadius,
                settings.HoleDiameter,
                settings.HoleDiameter,
                circle: true);
            hole.Name = $"Targhetta foro {columnNumber}-{rowNumber}";
            hole.Operation = OperationKind.Cut;
            hole.StrokeThickness = 0.32;
            items.Add(hole);
        }

        items.Add(text);
    }

    /// <summary>
    /// Any exception thrown while building the envelope is caught and turned into null. It also
    /// returns null for fewer than 3 points or a near-zero area; Math.Abs makes the area check
    /// independent of winding.
    /// </summary>
    private WorkspaceItem? TryCreateTextOffsetKeychainOutline(
        TagGeneratorSettings settings,
        WorkspaceItem textItem,
        double tagX,
        double tagY,
        int columnNumber,
        int rowNumber)
    {
        try
        {
            var envelope = BuildTextOffsetKeychainEnvelope(settings, textItem, tagX, tagY);
            if (envelope.Count < 3 || Math.Abs(TagPolygonArea(envelope)) < 0.001)
            {
                return null;
            }

            var outline = WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(envelope);
            outline.Name = $"Targhetta offset testo {columnNumber}-{rowNumber}";
            outline.Operation = OperationKind.Cut;
            outline.StrokeThickness = 0.42;
            return outline;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Grows the text outline by the offset distance and turns it into one closed point list. It
    /// returns an empty list when the text geometry is empty or too few boundary samples come back.
    /// </summary>
    private List<Point> BuildTextOffsetKeychainEnvelope(
        TagGeneratorSettings settings,
        WorkspaceItem textItem,
        double tagX,
        double tagY)
    {
        var textPath = BuildBooleanTextGeometry(textItem);
        if (ReferenceEquals(textPath, System.Windows.Media.Geometry.Empty) || textPath.Bounds.IsEmpty)
        {
            return new List<Point>();
        }

        var offsetDistance = Math.Max(0.5, settings.TextOffsetDistance);
        // A pen twice the offset wide, with round joins and caps, widens every contour by the
        // offset on each side with rounded corners.
        var textPen = new System.Windows.Media.Pen(Brushes.Black, offsetDistance * 2)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            MiterLimit = 2,
        };
        var widenedText = textPath.GetWidenedPathGeometry(textPen, tolerance: 0.02, ToleranceType.Absolute);
        // Union with the filled text fills the interior, so the result is the glyphs grown by the
        // offset rather than a hollow band.
        var inflatedTextPath = System.Windows.Media.Geometry.Combine(
            textPath,
            widenedText,
            System.Windows.Media.GeometryCombineMode.Union,
            null,
            tolerance: 0.02,
            ToleranceType.Absolute);

        var textSamples = SampleGeometryBoundary(inflatedTextPath, 0.35);
        if (textSamples.Count < 6)
        {
            return new List<Point>();
        }

        // With a hole, extra tab samples around it are merged in before the envelope is built, so
        // the outline can reach around the hole.
        if (settings.HasHole)
        {
            textSamples.AddRange(CreateTextOffsetKeychainTabSamples(
                settings,
                inflatedTextPath.Bounds,
                textItem,
                tagX,
                tagY,
                0.35));
        }

        var envelopeSamples = BuildVerticalEnvelopeFromSamples(textSamples, 0.5, 2);

        // Simplification with tolerance 0.05 reduces the sample count before the points are
        // normalised as a closed path.
        var simplified = SimplifyPolyline(envelopeSamples, tolerance: 0.05, closed: true);

        return NormalizePathPoints(simplified, isClosed: true);
    }

    /// <summary>
    /// Convenience overload that measures with a fixed default family at regular weight.
    /// </summary>
    private Size MeasureTagTextNaturalSize(string text, double fontSize)
    {
        return MeasureTagTextNaturalSize(text, fontSize, "Segoe UI", false);
    }

    /// <summary>
    /// Measures the ink bounds of the glyph geometry rather than the advance width. Blank text
    /// returns width 8 and height max(1, fontSize).
    /// </summary>
    private Size MeasureTagTextNaturalSize(string text, double fontSize, string fontFamilyName, bool isBold)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new Size(8, Math.Max(1, fontSize));
        }

        double pixelsPerDip;
        try
        {
            // If reading the DPI throws, measurement continues at 1 pixel per DIP.
            pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        }
        catch
        {
            pixelsPerDip = 1;
        }

        var formattedText = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(
                ResolveFontFamily(fontFamilyName),
                FontStyles.Normal,
                isBold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal),
            Math.Max(1, fontSize),
            Brushes.White,
            pixelsPerDip);
        var bounds = formattedText.BuildGeometry(new Point(0, 0)).Bounds;
        if (bounds.IsEmpty || bounds.Width <= 0.01 || bounds.Height <= 0.01)
        {
            // When the geometry has no usable bounds, width is estimated as 0.62 × length × size,
            // so 5 characters at size 10 give 31.
            return new Size(Math.Max(1, text.Length * fontSize * 0.62), Math.Max(1, fontSize));
        }

        return new Size(bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Replaces the whole preview with the message passed through Loc.T, wrapped, at a 16 px inset.
    /// The width floor of 120 keeps it readable even before the canvas has a measured size.
    /// </summary>
    private static void DrawTagGeneratorPreviewError(Canvas canvas, string message)
    {
        canvas.Children.Clear();
        var text = new TextBlock
        {
            Text = Loc.T(message),
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 145, 145)),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = Math.Max(120, canvas.ActualWidth - 32),
        };
        Canvas.SetLeft(text, 16);
        Canvas.SetTop(text, 16);
        canvas.Children.Add(text);
    }

    /// <summary>
    /// Redraws the grid scaled uniformly to fit the canvas with 24 px on each side, centred. A
    /// canvas of 20 px or less falls back to 460 by 360. For example, a 460 px wide canvas and a
    /// 206 mm wide grid give scale 412/206 = 2, unless the height is tighter. An empty grid draws
    /// nothing.
    /// </summary>
    private void DrawTagGeneratorPreview(Canvas canvas, TagGeneratorSettings settings)
    {
        canvas.Children.Clear();
        var width = canvas.ActualWidth > 20 ? canvas.ActualWidth : 460;
        var height = canvas.ActualHeight > 20 ? canvas.ActualHeight : 360.0;
        var gridWidth = settings.Columns * settings.Width + Math.Max(0, settings.Columns - 1) * settings.GapX;
        var gridHeight = settings.Rows * settings.Height + Math.Max(0, settings.Rows - 1) * settings.GapY;
        if (gridWidth <= 0.01 || gridHeight <= 0.01)
        {
            return;
        }

        var scale = Math.Min(Math.Max(0.01, (width - 48) / gridWidth), Math.Max(0.01, (height - 48) / gridHeight));
        var originX = (width - (gridWidth * scale)) / 2d;
        var originY = (height - (gridHeight * scale)) / 2d;
        var stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 82, 91));
        var textBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 174, 255));
        var mutedBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(65, 77, 96));
        // Above 120 cells only the outer borders or dashed boxes are drawn, which limits the
        // number of shapes added.
        var previewFull = settings.Columns * settings.Rows <= 120;

        for (var rowIndex = 0; rowIndex < settings.Rows; rowIndex++)
        {
            for (var columnIndex = 0; columnIndex < settings.Columns; columnIndex++)
            {
                var x = columnIndex * (settings.Width + settings.GapX);
                var y = rowIndex * (settings.Height + settings.GapY);

                if (settings.ShapeIndex == 4)
                {
                    if (previewFull)
                    {
                        DrawTagTextOffsetPreview(canvas, settings, x, y, scale, originX, originY, stroke, textBrush);
                    }
                    else
                    {
                        AddTagPreviewBoundingBox(canvas, x, y, settings.Width, settings.Height, scale, originX, originY, mutedBrush);
                    }
                    continue;
                }

                // The outer border is drawn in both modes. The inner frame reuses the same
                // routine, shifted by InnerFrameInset.
                AddTagPreviewBorder(canvas, settings, x, y, 0, scale, originX, originY, stroke, 1.25);
                if (previewFull)
                {
                    if (settings.InnerFrameEnabled)
                    {
                        AddTagPreviewBorder(canvas, settings, x, y, settings.InnerFrameInset, scale, originX, originY, textBrush, 1.0);
                    }

                    foreach (var holeCenter in ResolveTagHoleCenters(settings, x, y))
                    {
                        AddTagPreviewHole(canvas, settings, holeCenter, scale, originX, originY, stroke);
                    }

                    foreach (var line in CalculateTagTextLayout(settings, x, y))
                    {
                        AddTagPreviewText(canvas, settings, line, scale, originX, originY, textBrush);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws a dashed placeholder at a cell. Tag coordinates map to canvas pixels as origin +
    /// coordinate × scale, with sides at least 1 px.
    /// </summary>
    private static void AddTagPreviewBoundingBox(
        Canvas canvas,
        double x,
        double y,
        double width,
        double height,
        double scale,
        double originX,
        double originY,
        Brush stroke)
    {
        var rectangle = new Rectangle
        {
            Stroke = stroke,
            StrokeThickness = 0.8,
            StrokeDashArray = new DoubleCollection { 3, 3 },
            Fill = Brushes.Transparent,
            Width = Math.Max(1, width * scale),
            Height = Math.Max(1, height * scale),
        };
        Canvas.SetLeft(rectangle, originX + x * scale);
        Canvas.SetTop(rectangle, originY + y * scale);
        canvas.Children.Add(rectangle);
    }

    /// <summary>
    /// Draws the border or an inset frame, skipping it when the inset consumes the shape. The
    /// corner rule matches CreateTagInnerFrameItem, so the preview agrees with the generated items,
    /// and the radius is converted to pixels by the same scale.
    /// </summary>
    private static void AddTagPreviewBorder(
        Canvas canvas,
        TagGeneratorSettings settings,
        double x,
        double y,
        double inset,
        double scale,
        double originX,
        double originY,
        Brush stroke,
        double strokeThickness)
    {
        var innerWidth = settings.Width - inset * 2;
        var innerHeight = settings.Height - inset * 2;
        if (innerWidth <= 0.01 || innerHeight <= 0.01)
        {
            return;
        }

        var borderX = originX + (x + inset) * scale;
        var borderY = originY + (y + inset) * scale;
        var borderWidth = Math.Max(1, innerWidth * scale);
        var borderHeight = Math.Max(1, innerHeight * scale);
        if (settings.ShapeIndex == 3)
        {
            var ellipse = new Ellipse
            {
                Stroke = stroke,
                StrokeThickness = strokeThickness,
                Fill = Brushes.Transparent,
                Width = borderWidth,
                Height = borderHeight,
            };
            Canvas.SetLeft(ellipse, borderX);
            Canvas.SetTop(ellipse, borderY);
            canvas.Children.Add(ellipse);
            return;
        }

        var cornerRadius = settings.ShapeIndex switch
        {
            1 => Math.Clamp(settings.Radius - inset, 0, Math.Min(innerWidth, innerHeight) / 2d),
            2 => Math.Min(innerWidth, innerHeight) / 2d,
            _ => 0,
        };
        var borderRectangle = new Rectangle
        {
            Stroke = stroke,
            StrokeThickness = strokeThickness,
            Fill = Brushes.Transparent,
            Width = borderWidth,
            Height = borderHeight,
            RadiusX = cornerRadius * scale,
            RadiusY = cornerRadius * scale,
        };
        Canvas.SetLeft(borderRectangle, borderX);
        Canvas.SetTop(borderRectangle, borderY);
        canvas.Children.Add(borderRectangle);
    }
}
