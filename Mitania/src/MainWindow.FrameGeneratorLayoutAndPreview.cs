/*
 * Builds the geometry for one frame cell and draws a scaled preview of a grid of cells. Engraved
 * text goes through CreateFrameText, then GetFrameTextBounds, which combines three inputs: the
 * horizontal limits left free by aligned mounting holes, the band sizes from
 * GetEffectiveFrameBands, and a per-character width estimate, before ApplyFrameTextOffset adds the
 * user offset. Mounting holes, slots and corner diamonds are emitted as cut or engrave items, and
 * point-in-shape tests check whether a hole stays inside the outer outline and outside the inner
 * window. The preview builds the items for a single cell at the origin once. It then sizes the
 * canvas transform from the grid plus the rotated text extents and redraws those items shifted
 * into every row and column.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using DrawingPoint = System.Drawing.Point;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// A circle uses HoleDiameter, while slots use HoleWidth and HoleHeight. The corner radius of
    /// min(width, height)/2 makes the rounded rectangle a stadium, so an 8 x 3 slot gets
    /// semicircular ends of radius 1.5.
    /// </summary>
    private static void AddFrameMountingElement(List<WorkspaceItem> items, FrameGeneratorSettings settings, Point center)
    {
        if (settings.HoleKind == FrameHoleKind.Circle)
        {
            AddFrameHole(items, center.X, center.Y, settings.HoleDiameter / 2.0);
            return;
        }

        var width = settings.HoleWidth;
        var height = settings.HoleHeight;
        var item = CreateFrameRoundedPolyline(center.X - width / 2.0, center.Y - height / 2.0, width, height, Math.Min(width, height) / 2.0);
        item.Operation = OperationKind.Cut;
        item.Name = settings.HoleKind == FrameHoleKind.HorizontalSlot ? "Asola orizzontale cornice" : "Asola verticale cornice";
        items.Add(item);
    }

    /// <summary>
    /// The bounds are already shrunk to fit, so scale compares them with the unscaled estimate to
    /// derive the reduced font size. For example, a 40-wide estimate in 30-wide bounds gives 0.75,
    /// and 12 pt becomes 9 pt. The scale never exceeds 1, so text is never enlarged, and the font
    /// size is floored at 1.
    /// </summary>
    private static WorkspaceItem CreateFrameText(FrameGeneratorSettings settings, double x, double y)
    {
        var bounds = GetFrameTextBounds(settings, x, y);
        var fitWidth = Math.Max(1, EstimateFrameTextWidth(settings.Text, settings.FontSize));
        var fitHeight = Math.Max(1, GetEstimatedFrameTextHeight(settings.FontSize));
        var scale = Math.Min(1.0, Math.Min(bounds.Width / fitWidth, bounds.Height / fitHeight));
        var item = WorkspaceItem.CreateText(bounds.Left, bounds.Top, settings.Text);
        item.Width = bounds.Width;
        item.Height = bounds.Height;
        item.FontSize = Math.Max(1.0, settings.FontSize * scale);
        item.FontFamilyName = settings.FontFamilyName;
        item.IsFontBold = settings.IsFontBold;
        item.RotationDegrees = settings.TextRotationDegrees;
        item.Operation = OperationKind.Engrave;
        item.Name = "Testo inciso cornice";
        return item;
    }

    /// <summary>
    /// Returns the unrotated, offset rectangle for the text of a cell whose top-left corner is (x,
    /// y), using one of three layouts. With IntegrateTextOffset the text is centred on an edge
    /// line. Without an inner window it sits in the full height minus margins. With an inner window
    /// it is centred in the top or bottom band.
    /// </summary>
    private static Rect GetFrameTextBounds(FrameGeneratorSettings settings, double x, double y)
    {
        var textHeight = GetEstimatedFrameTextHeight(settings.FontSize);
        var textWidth = Math.Max(8, EstimateFrameTextWidth(settings.Text, settings.FontSize));
        GetFrameTextHorizontalLimits(settings, x, y, out var left, out var right);
        var availableWidth = Math.Max(4, right - left);
        // In integrated mode the text is centred vertically on a line rather than inside a band:
        // TextPositionIndex 1 uses the top edge (or the inner window's top edge), 2 uses
        // mid-height, and any other value uses the bottom edge. Its height may use at most 78% of
        // the frame height.
        if (settings.IntegrateTextOffset)
        {
            var maxRadialHeight = Math.Max(2, settings.Height * 0.78);
            var radialScale = Math.Min(1.0, Math.Min(availableWidth / textWidth, maxRadialHeight / textHeight));
            var fittedWidth = Math.Max(2, textWidth * radialScale);
            var fittedHeight = Math.Max(2, textHeight * radialScale);
            var fittedLeft = left + (availableWidth - fittedWidth) / 2.0;
            double centerY;
            if (settings.HasInnerWindow)
            {
                centerY = settings.TextPositionIndex switch
                {
                    1 => y + settings.InnerMargin,
                    2 => y + settings.Height / 2.0,
                    _ => y + settings.Height - settings.InnerMargin
                };
            }
            else
            {
                centerY = settings.TextPositionIndex switch
                {
                    1 => y,
                    2 => y + settings.Height / 2.0,
                    _ => y + settings.Height
                };
            }

            return ApplyFrameTextOffset(settings, new Rect(fittedLeft, centerY - fittedHeight / 2.0, fittedWidth, fittedHeight));
        }

        // Without an inner window the whole frame height minus two text margins is the band. Index
        // 1 pins the text to the top margin, index 2 centres it, and anything else pins it to the
        // bottom margin.
        if (!settings.HasInnerWindow)
        {
            var bandHeight = Math.Max(2.0, settings.Height - settings.TextMargin * 2.0);
            var scale = Math.Min(1.0, Math.Min(availableWidth / textWidth, bandHeight / textHeight));
            var fittedWidth = Math.Max(2, textWidth * scale);
            var fittedHeight = Math.Max(2, textHeight * scale);
            var fittedLeft = left + (availableWidth - fittedWidth) / 2.0;
            var fittedTop = settings.TextPositionIndex switch
            {
                1 => y + settings.TextMargin,
                2 => y + (settings.Height - fittedHeight) / 2.0,
                _ => y + settings.Height - settings.TextMargin - fittedHeight
            };
            return ApplyFrameTextOffset(settings, new Rect(fittedLeft, fittedTop, fittedWidth, fittedHeight));
        }

        // With an inner window only index 1 selects the top band. Every other index, including 2,
        // uses the bottom band, and the text is centred vertically inside it.
        GetEffectiveFrameBands(settings, out var topBand, out var bottomBand);

        double bandTop;
        double bandHeightValue;
        if (settings.TextPositionIndex == 1)
        {
            bandTop = y;
            bandHeightValue = topBand;
        }
        else
        {
            bandHeightValue = bottomBand;
            bandTop = y + settings.Height - bottomBand;
        }

        var fittedBandHeight = Math.Max(2.0, bandHeightValue - settings.TextMargin * 2.0);
        var fittedScale = Math.Min(1.0, Math.Min(availableWidth / textWidth, fittedBandHeight / textHeight));
        var finalWidth = Math.Max(2, textWidth * fittedScale);
        var finalHeight = Math.Max(2, textHeight * fittedScale);
        var finalLeft = left + (availableWidth - finalWidth) / 2.0;
        var finalTop = bandTop + (bandHeightValue - finalHeight) / 2.0;

        return ApplyFrameTextOffset(settings, new Rect(finalLeft, finalTop, finalWidth, finalHeight));
    }

    /// <summary>
    /// Shifts the fitted rectangle by the user's X/Y offset without resizing it. Any clamping to
    /// the frame happens before this step, so the offset can move text past the edges.
    /// </summary>
    private static Rect ApplyFrameTextOffset(FrameGeneratorSettings settings, Rect bounds)
        => new(
            bounds.X + settings.TextOffsetX,
            bounds.Y + settings.TextOffsetY,
            bounds.Width,
            bounds.Height);

    /// <summary>
    /// Returns the axis-aligned box around the text rectangle after rotating its four corners about
    /// its centre with RotatePoint. Rotations within 0.0001 degrees skip the work. A 10 x 4 box
    /// rotated 90 degrees yields a 4 x 10 box on the same centre, and each side is floored at 0.01.
    /// </summary>
    private static Rect GetFrameRotatedTextBounds(FrameGeneratorSettings settings, double x, double y)
    {
        var bounds = GetFrameTextBounds(settings, x, y);
        if (Math.Abs(settings.TextRotationDegrees) <= 0.0001)
        {
            return bounds;
        }

        var center = new Point(bounds.Left + bounds.Width / 2.0, bounds.Top + bounds.Height / 2.0);
        var points = new[]
        {
            new Point(bounds.Left, bounds.Top),
            new Point(bounds.Right, bounds.Top),
            new Point(bounds.Right, bounds.Bottom),
            new Point(bounds.Left, bounds.Bottom)
        }.Select(point => RotatePoint(point, center, settings.TextRotationDegrees)).ToArray();

        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        return new Rect(minX, minY, Math.Max(0.01, maxX - minX), Math.Max(0.01, maxY - minY));
    }

    /// <summary>
    /// Maps an angle into (-180, 180]. For example, 540 becomes 180 and is kept, while -190 becomes
    /// 170. The C# remainder keeps the dividend's sign, so only one correction step is ever needed.
    /// </summary>
    private static double NormalizeFrameGeneratorSignedDegrees(double angle)
    {
        angle %= 360.0;
        if (angle > 180.0)
        {
            angle -= 360.0;
        }
        else if (angle <= -180.0)
        {
            angle += 360.0;
        }

        return angle;
    }

    /// <summary>
    /// Starts from the cell width minus TextMargin on both sides. The span is narrowed between the
    /// holes only when the hole layout puts holes on the same edge as the text: index 0 matches
    /// bottom holes, 1 matches top holes, and any other index matches the left/right pair.
    /// </summary>
    private static void GetFrameTextHorizontalLimits(FrameGeneratorSettings settings, double x, double y, out double left, out double right)
    {
        left = x + settings.TextMargin;
        right = x + settings.Width - settings.TextMargin;

        if (settings.HoleLayout == FrameHoleLayout.None)
        {
            return;
        }

        var align = settings.TextPositionIndex == 0
            ? settings.HoleLayout is FrameHoleLayout.FourCorners or FrameHoleLayout.BottomPair
            : settings.TextPositionIndex == 1
                ? settings.HoleLayout is FrameHoleLayout.FourCorners or FrameHoleLayout.TopPair
                : settings.HoleLayout == FrameHoleLayout.LeftRightPair;
        if (!align)
        {
            return;
        }

        var centers = ResolveFrameHoleCenters(settings, x, y);
        if (centers.Count < 2)
        {
            return;
        }

        // Example: width 100, TextMargin 5, HoleInset 6, HoleWidth 4. The holes are at x 6 and 94,
        // giving a pitch of 88, which exceeds 4 + 2 x 2. The limits become left = max(5, 6+2+2) =
        // 10 and right = min(95, 94-2-2) = 90. When the holes are too close together, the limits
        // are left unchanged.
        var holeHalfWidth = settings.HoleWidth / 2.0;
        var innerGap = Math.Max(2.0, settings.TextMargin * 0.35);
        var minHoleX = centers.Min(point => point.X);
        var maxHoleX = centers.Max(point => point.X);
        var holePitch = maxHoleX - minHoleX;
        if (holePitch > settings.HoleWidth + innerGap * 2.0)
        {
            left = Math.Max(left, minHoleX + holeHalfWidth + innerGap);
            right = Math.Min(right, maxHoleX - holeHalfWidth - innerGap);
        }
    }

    /// <summary>
    /// Band heights default to InnerMargin with an inner window, or to the full height without one.
    /// Only a non-integrated text on an inner-window frame can widen a band. Example: FontSize 12
    /// and TextMargin 3 need 18, so an InnerMargin of 10 grows to 18 on the text's side. Index 2
    /// widens neither band.
    /// </summary>
    private static void GetEffectiveFrameBands(FrameGeneratorSettings settings, out double topBand, out double bottomBand)
    {
        topBand = settings.HasInnerWindow ? settings.InnerMargin : settings.Height;
        bottomBand = settings.HasInnerWindow ? settings.InnerMargin : settings.Height;
        if (!settings.HasInnerWindow || !settings.HasText || string.IsNullOrWhiteSpace(settings.Text) || settings.IntegrateTextOffset)
        {
            return;
        }

        var requiredTextBand = GetEstimatedFrameTextHeight(settings.FontSize) + settings.TextMargin * 2.0;
        if (settings.TextPositionIndex == 1)
        {
            topBand = Math.Max(topBand, requiredTextBand);
        }
        else if (settings.TextPositionIndex == 0)
        {
            bottomBand = Math.Max(bottomBand, requiredTextBand);
        }
    }

    /// <summary>
    /// The text height is estimated as the font size itself, with a floor of 1.
    /// </summary>
    private static double GetEstimatedFrameTextHeight(double fontSize)
        => Math.Max(1.0, fontSize);

    /// <summary>
    /// Estimates text width from character classes as multiples of the font size: whitespace 0.36,
    /// narrow glyphs 0.45, wide glyphs 1.25 and everything else 0.9. At size 10, "Hi" scores 9 +
    /// 4.5 = 13.5. Blank text and very short results both return the minimum of 8.
    /// </summary>
    private static double EstimateFrameTextWidth(string text, double fontSize)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 8;
        }

        var score = 0.0;
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character))
            {
                score += fontSize * 0.36;
            }
            else if ("ilI1.,'`|!".IndexOf(character) >= 0)
            {
                score += fontSize * 0.45;
            }
            else if ("mwMW@#%&".IndexOf(character) >= 0)
            {
                score += fontSize * 1.25;
            }
            else
            {
                score += fontSize * 0.9;
            }
        }

        return Math.Max(8, score);
    }

    /// <summary>
    /// FourCorners gives four holes, any pair layout gives two, and None or unknown values give
    /// zero.
    /// </summary>
    private static int GetFrameHoleCount(FrameHoleLayout layout)
        => layout switch
        {
            FrameHoleLayout.FourCorners => 4,
            FrameHoleLayout.TopPair or FrameHoleLayout.BottomPair or FrameHoleLayout.LeftRightPair => 2,
            _ => 0
        };

    /// <summary>
    /// Hole centres sit HoleInset inward from each edge of the cell at (x, y), and the left/right
    /// pair is placed at mid-height. Layouts without holes return an empty list, which callers
    /// treat as nothing to place or avoid.
    /// </summary>
    private static List<Point> ResolveFrameHoleCenters(FrameGeneratorSettings settings, double x, double y)
    {
        var centers = new List<Point>();
        var left = x + settings.HoleInset;
        var right = x + settings.Width - settings.HoleInset;
        var top = y + settings.HoleInset;
        var bottom = y + settings.Height - settings.HoleInset;

        switch (settings.HoleLayout)
        {
            case FrameHoleLayout.FourCorners:
                centers.Add(new Point(left, top));
                centers.Add(new Point(right, top));
                centers.Add(new Point(left, bottom));
                centers.Add(new Point(right, bottom));
                break;
            case FrameHoleLayout.TopPair:
                centers.Add(new Point(left, top));
                centers.Add(new Point(right, top));
                break;
            case FrameHoleLayout.BottomPair:
                centers.Add(new Point(left, bottom));
                centers.Add(new Point(right, bottom));
                break;
            case FrameHoleLayout.LeftRightPair:
                centers.Add(new Point(left, y + settings.Height / 2.0));
                centers.Add(new Point(right, y + settings.Height / 2.0));
                break;
        }

        return centers;
    }

    /// <summary>
    /// The test uses the frame at the origin, so the hole centre must be in cell-local coordinates.
    /// Every boundary sample and the centre itself must lie inside the outer shape and, when an
    /// inner window exists, outside it. A single failing sample rejects the placement.
    /// </summary>
    private static bool FrameMountingElementFits(FrameGeneratorSettings settings, Point center)
    {
        var samples = BuildFrameMountingBoundarySamples(settings, center);
        samples.Add(center);
        foreach (var sample in samples)
        {
            if (!IsPointInsideFrameOuterShape(settings, sample.X, sample.Y))
            {
                return false;
            }

            if (settings.HasInnerWindow && IsPointInsideFrameRawInnerWindow(settings, sample.X, sample.Y))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// This is a box test that ignores rounding. Two holes overlap when their centres are closer
    /// than one hole size plus 0.75 on both axes at once, so 4 x 3 holes 4.5 apart horizontally but
    /// 10 apart vertically do not overlap.
    /// </summary>
    private static bool FrameMountingElementsOverlap(FrameGeneratorSettings settings, Point a, Point b)
    {
        var gap = 0.75;
        return Math.Abs(a.X - b.X) < settings.HoleWidth + gap
            && Math.Abs(a.Y - b.Y) < settings.HoleHeight + gap;
    }

    /// <summary>
    /// Samples are taken from HoleWidth and HoleHeight. Equal sizes or the circle kind give 24
    /// points on an ellipse. Otherwise the outline is a stadium built from two 13-point semicircles
    /// of radius min/2, centred (long - short)/2 either side of the centre, and the cap end points
    /// also lie on the straight sides.
    /// </summary>
    private static List<Point> BuildFrameMountingBoundarySamples(FrameGeneratorSettings settings, Point center)
    {
        var samples = new List<Point>();
        var width = settings.HoleWidth;
        var height = settings.HoleHeight;
        var rectangleRadius = Math.Min(width, height) / 2.0;

        if (settings.HoleKind == FrameHoleKind.Circle || Math.Abs(width - height) < 0.001)
        {
            for (var i = 0; i < 24; i++)
            {
                var angle = Math.PI * 2.0 * i / 24.0;
                samples.Add(new Point(center.X + Math.Cos(angle) * width / 2.0, center.Y + Math.Sin(angle) * height / 2.0));
            }

            return samples;
        }

        // For a horizontal slot, the left cap sweeps from 90 to 270 degrees and the right cap from
        // -90 to 90, so together they trace the whole outline.
        if (width > height)
        {
            var offset = (width - height) / 2.0;
            var leftX = center.X - offset;
            var rightX = center.X + offset;
            for (var i = 0; i <= 12; i++)
            {
                var angle = Math.PI / 2.0 + Math.PI * i / 12.0;
                samples.Add(new Point(leftX + Math.Cos(angle) * rectangleRadius, center.Y + Math.Sin(angle) * rectangleRadius));
            }

            for (var i = 0; i <= 12; i++)
            {
                var angle = -Math.PI / 2.0 + Math.PI * i / 12.0;
                samples.Add(new Point(rightX + Math.Cos(angle) * rectangleRadius, center.Y + Math.Sin(angle) * rectangleRadius));
            }
        }
        else
        {
            // For a vertical slot, the top cap sweeps from 180 to 360 degrees, which is upward in
            // canvas coordinates where y grows down, and the bottom cap sweeps from 0 to 180.
            var offset = (height - width) / 2.0;
            var topY = center.Y - offset;
            var bottomY = center.Y + offset;
            for (var i = 0; i <= 12; i++)
            {
                var angle = Math.PI + Math.PI * i / 12.0;
                samples.Add(new Point(center.X + Math.Cos(angle) * rectangleRadius, topY + Math.Sin(angle) * rectangleRadius));
            }

            for (var i = 0; i <= 12; i++)
            {
                var angle = Math.PI * i / 12.0;
                samples.Add(new Point(center.X + Math.Cos(angle) * rectangleRadius, bottomY + Math.Sin(angle) * rectangleRadius));
            }
        }

        return samples;
    }

    /// <summary>
    /// Tests a point against the frame outline placed at (0, 0), using the configured shape and
    /// corner radius.
    /// </summary>
    private static bool IsPointInsideFrameOuterShape(FrameGeneratorSettings settings, double px, double py)
        => IsPointInsideFrameShape(settings.ShapeIndex, px, py, 0, 0, settings.Width, settings.Height, settings.Radius);

    /// <summary>
    /// The inner window is the outer shape shrunk by InnerMargin on every side, with its corner
    /// radius reduced by the same amount down to a floor of 0. A window that has collapsed to 0.01
    /// or less in either direction contains no point.
    /// </summary>
    private static bool IsPointInsideFrameRawInnerWindow(FrameGeneratorSettings settings, double px, double py)
    {
        var inner = settings.InnerMargin;
        var ix = inner;
        var iy = inner;
        var iw = settings.Width - inner * 2.0;
        var ih = settings.Height - inner * 2.0;
        if (iw <= 0.01 || ih <= 0.01)
        {
            return false;
        }

        var innerRadius = Math.Max(0.0, settings.Radius - inner);
        return IsPointInsideFrameShape(settings.ShapeIndex, px, py, ix, iy, iw, ih, innerRadius);
    }

    /// <summary>
    /// Shape 3 is an ellipse, 2 uses the largest possible corner radius, 1 uses the clamped radius,
    /// and any other value is a sharp rectangle. A tolerance of 0.001 lets points exactly on the
    /// border count as inside.
    /// </summary>
    private static bool IsPointInsideFrameShape(int shapeIndex, double px, double py, double x, double y, double width, double height, double radius)
    {
        var localX = px - x;
        var localY = py - y;
        if (localX < -0.001 || localY < -0.001 || localX > width + 0.001 || localY > height + 0.001)
        {
            return false;
        }

        if (shapeIndex == 3)
        {
            var ellipseRadiusX = width / 2.0;
            var ellipseRadiusY = height / 2.0;
            if (ellipseRadiusX <= 0.001 || ellipseRadiusY <= 0.001)
            {
                return false;
            }

            var ex = (localX - ellipseRadiusX) / ellipseRadiusX;
            var ey = (localY - ellipseRadiusY) / ellipseRadiusY;
            return ex * ex + ey * ey <= 1.0005;
        }

        var cornerRadius = shapeIndex switch
        {
            2 => Math.Min(width, height) / 2.0,
            1 => Math.Clamp(radius, 0.0, Math.Min(width, height) / 2.0),
            _ => 0.0
        };

        if (cornerRadius <= 0.001)
        {
            return true;
        }

        // A point inside the central horizontal or vertical strip is inside. Otherwise it must
        // fall within the circle of the nearest corner. Example: in a 100 x 60 frame with radius
        // 10, the point (2, 3) tests against centre (10, 10): 64 + 49 = 113 > 100, so it is
        // outside.
        if ((localX >= cornerRadius && localX <= width - cornerRadius) ||
            (localY >= cornerRadius && localY <= height - cornerRadius))
        {
            return true;
        }

        var cx = localX < cornerRadius ? cornerRadius : width - cornerRadius;
        var cy = localY < cornerRadius ? cornerRadius : height - cornerRadius;
        var dx = localX - cx;
        var dy = localY - cy;
        return dx * dx + dy * dy <= cornerRadius * cornerRadius + 0.001;
    }

    /// <summary>
    /// On a rounded corner the arc meets the diagonal at r(1 - 1/sqrt 2) from the square corner on
    /// each axis. Radius 10 gives 2.93 plus 0.75 = 3.68, and DecorativeInset wins whenever it is
    /// larger.
    /// </summary>
    private static double GetEffectiveFrameCornerDecorationInset(FrameGeneratorSettings settings)
    {
        var radius = settings.ShapeIndex switch
        {
            1 => settings.Radius,
            2 => Math.Min(settings.Width, settings.Height) / 2.0,
            _ => 0.0
        };
        var geometricInset = radius > 0.01 ? radius * (1.0 - 1.0 / Math.Sqrt(2.0)) + 0.75 : 0.0;
        return Math.Max(settings.DecorativeInset, geometricInset);
    }

    /// <summary>
    /// The diamond half-size is 4.5% of the shorter side, clamped to the range 2.5 to 7. The inset
    /// must also clear half the corner radius plus the diamond, and is then capped so the diamond
    /// stays 0.5 short of the centre line. Example: 100 x 60 with radius 10 gives 2.7, then
    /// max(3.68, 7.7) = 7.7, well under the cap of 26.8.
    /// </summary>
    private static void AddCornerDiamondDecoration(List<WorkspaceItem> items, FrameGeneratorSettings settings, double x, double y)
    {
        var diamondRadius = Math.Clamp(Math.Min(settings.Width, settings.Height) * 0.045, 2.5, 7.0);
        var cornerRadius = settings.ShapeIndex switch
        {
            1 => settings.Radius,
            2 => Math.Min(settings.Width, settings.Height) / 2.0,
            _ => 0.0
        };
        var inset = Math.Max(GetEffectiveFrameCornerDecorationInset(settings), cornerRadius * 0.5 + diamondRadius);
        inset = Math.Min(inset, Math.Min(settings.Width, settings.Height) / 2.0 - diamondRadius - 0.5);
        var centers = new[]
        {
            new Point(x + inset, y + inset),
            new Point(x + settings.Width - inset, y + inset),
            new Point(x + inset, y + settings.Height - inset),
            new Point(x + settings.Width - inset, y + settings.Height - inset)
        };

        foreach (var center in centers)
        {
            var item = WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(new List<Point>
            {
                new(center.X, center.Y - diamondRadius),
                new(center.X + diamondRadius, center.Y),
                new(center.X, center.Y + diamondRadius),
                new(center.X - diamondRadius, center.Y)
            });
            item.Operation = OperationKind.Engrave;
            item.Name = "Rombo angolare inciso";
            items.Add(item);
        }
    }

    /// <summary>
    /// Replaces the canvas content with a centred, wrapped, localised message. When the canvas has
    /// not been laid out yet (20 or less), a fixed 440 x 320 area is assumed.
    /// </summary>
    private static void DrawFrameGeneratorPreviewError(Canvas canvas, string message)
    {
        canvas.Children.Clear();
        var width = canvas.ActualWidth > 20 ? canvas.ActualWidth : 440.0;
        var height = canvas.ActualHeight > 20 ? canvas.ActualHeight : 320.0;
        var text = new TextBlock
        {
            Text = Loc.T(message),
            Foreground = new SolidColorBrush(Color.FromRgb(255, 150, 150)),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Width = Math.Max(120, width - 40)
        };
        // The block must be measured before DesiredSize is read, otherwise the height would be
        // zero and the vertical centring would be wrong.
        text.Measure(new Size(text.Width, double.PositiveInfinity));
        Canvas.SetLeft(text, 20);
        Canvas.SetTop(text, Math.Max(16, (height - text.DesiredSize.Height) / 2.0));
        canvas.Children.Add(text);
    }

    /// <summary>
    /// The grid extent is columns x width plus the gaps between them, and the same for rows. Offset
    /// or rotated text can reach outside the cells. Only the first and last row and column are
    /// checked for it, because those cells hold the extreme positions. Each text box is padded by
    /// 1, plus the outline offset when the text is integrated.
    /// </summary>
    private static Rect GetFramePreviewContentBounds(FrameGeneratorSettings settings)
    {
        var casingWidth = settings.Columns * settings.Width + Math.Max(0, settings.Columns - 1) * settings.GapX;
        var casingHeight = settings.Rows * settings.Height + Math.Max(0, settings.Rows - 1) * settings.GapY;
        var bounds = new Rect(0, 0, Math.Max(0.01, casingWidth), Math.Max(0.01, casingHeight));
        if (!settings.HasText || string.IsNullOrWhiteSpace(settings.Text))
        {
            return bounds;
        }

        var textPreviewMargin = settings.IntegrateTextOffset ? settings.TextOutlineOffset + 1.0 : 1.0;
        foreach (var row in settings.Rows > 1 ? new[] { 0, settings.Rows - 1 } : new[] { 0 })
        {
            foreach (var column in settings.Columns > 1 ? new[] { 0, settings.Columns - 1 } : new[] { 0 })
            {
                var cellX = column * (settings.Width + settings.GapX);
                var cellY = row * (settings.Height + settings.GapY);
                var textBounds = GetFrameRotatedTextBounds(settings, cellX, cellY);
                textBounds.Inflate(textPreviewMargin, textPreviewMargin);
                bounds.Union(textBounds);
            }
        }

        return bounds;
    }

    /// <summary>
    /// The transform fits the content into the canvas minus a 24-unit margin on each side,
    /// preserving the aspect ratio, and centres it. Example: a 500 x 380 canvas with 100 x 60
    /// content gives scale min(4.52, 5.53) = 4.52, with origins 24 and 54.4. Degenerate content
    /// returns false so nothing is drawn.
    /// </summary>
    private static bool TryGetFramePreviewTransform(Canvas canvas, FrameGeneratorSettings settings, out double scale, out double originX, out double originY)
    {
        scale = 1;
        originX = 0;
        originY = 0;
        var contentBounds = GetFramePreviewContentBounds(settings);
        if (contentBounds.IsEmpty || contentBounds.Width <= 0.01 || contentBounds.Height <= 0.01)
        {
            return false;
        }

        var width = canvas.ActualWidth > 20 ? canvas.ActualWidth : 500.0;
        var height = canvas.ActualHeight > 20 ? canvas.ActualHeight : 380.0;
        scale = Math.Min(Math.Max(0.01, (width - 48) / contentBounds.Width), Math.Max(0.01, (height - 48) / contentBounds.Height));
        originX = (width - contentBounds.Width * scale) / 2.0 - contentBounds.Left * scale;
        originY = (height - contentBounds.Height * scale) / 2.0 - contentBounds.Top * scale;
        return true;
    }

    /// <summary>
    /// Items are generated once for a single cell at (0, 0). Any exception from generation is
    /// turned into an on-canvas message instead of propagating.
    /// </summary>
    private void DrawFrameGeneratorPreview(Canvas canvas, FrameGeneratorSettings settings)
    {
        canvas.Children.Clear();

        var preview = new List<WorkspaceItem>();
        try
        {
            AddSingleFrameItems(preview, settings, 0, 0);
        }
        catch
        {
            DrawFrameGeneratorPreviewError(canvas, "Anteprima temporaneamente non valida: sposta leggermente la scritta o riduci l'offset.");
            return;
        }

        if (preview.Count == 0)
        {
            return;
        }

        if (!TryGetFramePreviewTransform(canvas, settings, out var scale, out var originX, out var originY))
        {
            return;
        }
        var cutBrush = new SolidColorBrush(Color.FromRgb(242, 82, 91));
        var engraveBrush = new SolidColorBrush(Color.FromRgb(91, 174, 255));
        var guideBrush = new SolidColorBrush(Color.FromRgb(145, 155, 170));

        // When rows x columns x items exceeds 900, only the items named "Cornice esterna" are
        // drawn in each cell. For example, a 3 x 3 grid with 120 items (1080) draws only the
        // outlines.
        var drawAllCells = settings.Columns * settings.Rows * preview.Count <= 900;
        for (var row = 0; row < settings.Rows; row++)
        {
            for (var column = 0; column < settings.Columns; column++)
            {
                var offsetX = column * (settings.Width + settings.GapX);
                var offsetY = row * (settings.Height + settings.GapY);
                foreach (var item in preview)
                {
                    if (!drawAllCells && !string.Equals(item.Name, "Cornice esterna", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Cut items are drawn red and guide items grey. Every other operation,
                    // including engraving, is drawn blue.
                    var brush = item.Operation == OperationKind.Cut ? cutBrush : item.Operation == OperationKind.Guide ? guideBrush : engraveBrush;
                    DrawFramePreviewItem(canvas, item, offsetX, offsetY, originX, originY, scale, brush);
                }
            }
        }
    }
}
