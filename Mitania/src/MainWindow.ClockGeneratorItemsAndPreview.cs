/*
 * Builds laser workspace items for one clock face and draws a scaled WPF Canvas preview of a grid
 * of clock faces from the same ClockGeneratorSettings. The generator methods add WorkspaceItem
 * objects to a list supplied by the caller. Each clock is placed at an absolute origin (x, y), and
 * every item is tagged Engrave with a name suffix. The preview methods clear the canvas, fit the
 * whole Rows by Columns grid into it, and then draw each clock in canvas pixels: outline, holes,
 * rings, marks, numerals, labels and optional hands. They repeat the generator's angle and radius
 * math, scaled to pixels. OnClosing gates window closing on a multi-laser check and an
 * unsaved-changes prompt. Only on a normal close does it persist preferences and finish recovery
 * shutdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Linq;
using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Mitania.Localization;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using Matrix = System.Windows.Media.Matrix;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Rectangle = System.Windows.Shapes.Rectangle;
using MessageBox = System.Windows.MessageBox;
using MenuItem = System.Windows.Controls.MenuItem;
using Path = System.Windows.Shapes.Path;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using RotateTransform3D = System.Windows.Media.Media3D.RotateTransform3D;
using AxisAngleRotation3D = System.Windows.Media.Media3D.AxisAngleRotation3D;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Application = System.Windows.Application;
using Orientation = System.Windows.Controls.Orientation;
using DrawingColorConverter = System.Drawing.ColorConverter;
using DrawingColor = System.Drawing.Color;
using DrawingRectangleF = System.Drawing.RectangleF;
using EasingMode = System.Windows.Media.Animation.EasingMode;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Adds one engraved outline for the face shape, inset by `inset` on every side from the clock
    /// box at (x, y). Nothing is added when the inset leaves a width or height of 1 or less. For
    /// example, Width 100 with inset 50 gives 0.
    /// </summary>
    private static void AddClockRing(List<WorkspaceItem> items, ClockGeneratorSettings settings, double x, double y, double inset, string name)
    {
        double cutWidth = settings.Width - inset * 2;
        double cutHeight = settings.Height - inset * 2;
        if (cutWidth <= 1 || cutHeight <= 1)
        {
            return;
        }

        WorkspaceItem ring;
        // Circle and Oval both become an ellipse; the flag passed to CreateEllipse is true only
        // for Circle.
        if (settings.Shape is ClockFaceShape.Circle or ClockFaceShape.Oval)
        {
            ring = WorkspaceItem.CreateEllipse(x + inset, y + inset, cutWidth, cutHeight, settings.Shape == ClockFaceShape.Circle);
        }
        else if (settings.Shape == ClockFaceShape.Hexagon)
        {
            // The center uses the full face size, not the inset box; because the inset is
            // symmetric, both give the same point.
            var points = new List<Point>();
            double centerX = x + settings.Width / 2;
            double centerY = y + settings.Height / 2;
            double rx = cutWidth / 2;
            double ry = cutHeight / 2;
            // Vertices start at -90 degrees, which is straight up because y grows downward, and
            // step 60 degrees, so the hexagon has a point at the top. Since rx and ry scale cos
            // and sin separately, a non-square box gives a stretched hexagon.
            for (int i = 0; i < 6; i++)
            {
                double angle = (-90 + i * 60) * Math.PI / 180;
                points.Add(new Point(centerX + Math.Cos(angle) * rx, centerY + Math.Sin(angle) * ry));
            }

            ring = WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(points);
        }
        else
        {
            // Every other shape, RoundedSquare included, becomes a rectangle.
            ring = WorkspaceItem.CreateRectangle(x + inset, y + inset, cutWidth, cutHeight);
            if (settings.Shape == ClockFaceShape.RoundedSquare)
            {
                // The corner radius shrinks by the inset so the inner outline follows the outer
                // corner, and it is clamped at 0. For example, CornerRadius 8 with inset 3 gives
                // 5, and with inset 10 gives 0.
                ring.RectangleCornerRadius = Math.Max(0, settings.CornerRadius - inset);
            }
        }

        ring.Name = name;
        ring.Operation = OperationKind.Engrave;
        ring.StrokeThickness = 0.24;
        items.Add(ring);
    }

    /// <summary>
    /// Adds minute ticks, hour markers and numerals around the face center. DialStyle sets two
    /// switches: Roman and Arabic give numbers only, Lines and Dots give marks only, and the
    /// WithLines styles give both. A style not listed in either test gives neither.
    /// </summary>
    private void AddClockDialItems(List<WorkspaceItem> items, ClockGeneratorSettings settings, double x, double y, string suffix)
    {
        double centerX = x + settings.Width / 2;
        double centerY = y + settings.Height / 2;
        bool numbers = settings.DialStyle is ClockDialStyle.Roman or ClockDialStyle.RomanWithLines or ClockDialStyle.Arabic or ClockDialStyle.ArabicWithLines;
        bool lines = settings.DialStyle is ClockDialStyle.Lines or ClockDialStyle.Dots or ClockDialStyle.RomanWithLines or ClockDialStyle.ArabicWithLines;
        // Markers sit on an ellipse inset by MarkerInset from the face edge, and each radius is
        // floored at 1. For example, Width 100 with MarkerInset 4 gives rx 46.
        double rx = Math.Max(1, settings.Width / 2 - settings.MarkerInset);
        double ry = Math.Max(1, settings.Height / 2 - settings.MarkerInset);

        if (settings.MinuteTicks)
        {
            for (int minute = 0; minute < 60; minute++)
            {
                // When hour marks are drawn, every fifth minute is skipped so minute ticks do not
                // fall on hour marks. With a numbers-only dial, all 60 minute ticks are drawn.
                if (minute % 5 == 0 && lines)
                {
                    continue;
                }

                // Each minute is 6 degrees, offset by -90 so minute 0 points up. Minute 15 gives 0
                // radians, pointing right.
                double angle = (minute * 6 - 90) * Math.PI / 180;
                AddClockTick(items, centerX, centerY, rx, ry, settings.MinuteMarkerLength, settings.MarkerThickness, angle, "Orologio minuto" + suffix);
            }
        }

        for (int h = 0; h < 12; h++)
        {
            // Each hour is 30 degrees from the top; h = 3 gives 0 radians, pointing right.
            double angle = (h * 30 - 90) * Math.PI / 180;
            if (lines)
            {
                if (settings.DialStyle == ClockDialStyle.Dots)
                {
                    double px = centerX + Math.Cos(angle) * rx;
                    double py = centerY + Math.Sin(angle) * ry;
                    // The dot diameter equals MarkerThickness, and the dot is centered on the
                    // marker ellipse at this hour's angle.
                    var dot = WorkspaceItem.CreateEllipse(px - settings.MarkerThickness / 2, py - settings.MarkerThickness / 2, settings.MarkerThickness, settings.MarkerThickness, true);
                    dot.Name = "Orologio punto ora" + suffix;
                    dot.Operation = OperationKind.Engrave;
                    dot.StrokeThickness = 0.22;
                    items.Add(dot);
                }
                else
                {
                    AddClockTick(items, centerX, centerY, rx, ry, settings.HourMarkerLength, settings.MarkerThickness, angle, "Orologio tacca ora" + suffix);
                }
            }

            if (numbers)
            {
                // Position 0 is labelled 12 so the top of the dial reads 12.
                int number = h == 0 ? 12 : h;
                string label = settings.DialStyle is ClockDialStyle.Roman or ClockDialStyle.RomanWithLines ? ClockRomanNumeral(number) : number.ToString(CultureInfo.InvariantCulture);
                // Numerals sit inside the hour marks, pulled in by HourMarkerLength plus 0.9 of
                // NumberHeight, with a floor of 5. For example, rx 46, HourMarkerLength 6 and
                // NumberHeight 8 give 46 - 6 - 7.2 = 32.8.
                double labelRx = Math.Max(5, rx - settings.HourMarkerLength - settings.NumberHeight * 0.9);
                double labelRy = Math.Max(5, ry - settings.HourMarkerLength - settings.NumberHeight * 0.9);
                double px = centerX + Math.Cos(angle) * labelRx;
                double py = centerY + Math.Sin(angle) * labelRy;
                // The text box width is estimated at 0.62 NumberHeight per character, and the box
                // is centered on (px, py). For example, "XII" at height 8 gives 3 * 0.62 * 8 =
                // 14.88.
                double charWidth = Math.Max(0.6, label.Length * 0.62);
                double width = settings.NumberHeight * charWidth;
                var text = WorkspaceItem.CreateText(px - width / 2, py - settings.NumberHeight / 2, label);
                text.Name = "Orologio numero " + label + suffix;
                text.Operation = OperationKind.Engrave;
                text.Width = width;
                text.Height = settings.NumberHeight;
                text.FontSize = settings.NumberHeight;
                text.FontFamilyName = settings.FontFamily;
                text.IsFontBold = settings.BoldNumbers;
                // With radial rotation each numeral turns by its hour angle, so 12 stays upright
                // and 3 is turned 90 degrees.
                text.RotationDegrees = settings.RotateNumbersRadially ? h * 30 : 0;
                text.StrokeThickness = 0.24;
                items.Add(text);
            }
        }
    }

    /// <summary>
    /// Draws a tick inward from a point on the outer ellipse along the same angle. The inner point
    /// is the outer point scaled on each axis by (r - length) / r. For example, rx 46 with length 6
    /// scales x by 40/46. The scale is clamped at 0, so a tick longer than the radius ends at the
    /// center. A radius of 0.001 or less collapses to the center and avoids dividing by zero.
    /// </summary>
    private static void AddClockTick(List<WorkspaceItem> items, double cx, double cy, double rxOuter, double ryOuter, double length, double thickness, double angle, string name)
    {
        double outerX = cx + Math.Cos(angle) * rxOuter;
        double outerY = cy + Math.Sin(angle) * ryOuter;
        double innerScaleX = rxOuter > 0.001 ? Math.Max(0, (rxOuter - length) / rxOuter) : 0;
        double innerScaleY = ryOuter > 0.001 ? Math.Max(0, (ryOuter - length) / ryOuter) : 0;
        double innerX = cx + Math.Cos(angle) * rxOuter * innerScaleX;
        double innerY = cy + Math.Sin(angle) * ryOuter * innerScaleY;
        // The last two arguments are the offset from the inner point to the outer point, not the
        // outer coordinates.
        var tick = WorkspaceItem.CreateLine(innerX, innerY, outerX - innerX, outerY - innerY);
        tick.Name = name;
        tick.Operation = OperationKind.Engrave;
        // Stroke thickness never drops below 0.18.
        tick.StrokeThickness = Math.Max(0.18, thickness);
        items.Add(tick);
    }

    /// <summary>
    /// Upper and lower labels are centered horizontally on the face, with their vertical centers at
    /// 30% and 70% of the face height. Empty or whitespace-only texts are skipped.
    /// </summary>
    private void AddClockCustomText(List<WorkspaceItem> items, ClockGeneratorSettings settings, double x, double y, string suffix)
    {
        double centerX = x + settings.Width / 2;
        if (!string.IsNullOrWhiteSpace(settings.UpperText))
        {
            // Width is estimated at 0.58 LabelHeight per character, is at least LabelHeight, and
            // is capped at half the face width. For example, "ROMA" at LabelHeight 5 gives 11.6,
            // well under a cap of 50 on a face of Width 100.
            double width = Math.Min(settings.Width * 0.5, Math.Max(settings.LabelHeight, settings.UpperText.Length * settings.LabelHeight * 0.58));
            var upper = WorkspaceItem.CreateText(centerX - width / 2, y + settings.Height * 0.3 - settings.LabelHeight / 2, settings.UpperText.Trim());
            upper.Name = "Orologio testo superiore" + suffix;
            upper.Operation = OperationKind.Engrave;
            upper.Width = width;
            upper.Height = settings.LabelHeight;
            upper.FontSize = settings.LabelHeight;
            upper.FontFamilyName = settings.FontFamily;
            upper.StrokeThickness = 0.24;
            items.Add(upper);
        }

        if (!string.IsNullOrWhiteSpace(settings.LowerText))
        {
            double width = Math.Min(settings.Width * 0.5, Math.Max(settings.LabelHeight, settings.LowerText.Length * settings.LabelHeight * 0.58));
            var lower = WorkspaceItem.CreateText(centerX - width / 2, y + settings.Height * 0.7 - settings.LabelHeight / 2, settings.LowerText.Trim());
            lower.Name = "Orologio testo inferiore" + suffix;
            lower.Operation = OperationKind.Engrave;
            lower.Width = width;
            lower.Height = settings.LabelHeight;
            lower.FontSize = settings.LabelHeight;
            lower.FontFamilyName = settings.FontFamily;
            lower.StrokeThickness = 0.24;
            items.Add(lower);
        }
    }

    /// <summary>
    /// Covers 1 to 12 only; any other value falls back to invariant decimal digits.
    /// </summary>
    private static string ClockRomanNumeral(int number) => number switch
    {
        1 => "I",
        2 => "II",
        3 => "III",
        4 => "IV",
        5 => "V",
        6 => "VI",
        7 => "VII",
        8 => "VIII",
        9 => "IX",
        10 => "X",
        11 => "XI",
        12 => "XII",
        _ => number.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Replaces the whole preview with a single wrapped, localized message. MaxWidth follows the
    /// canvas width minus the margins, with a floor of 120.
    /// </summary>
    private static void DrawClockPreviewError(System.Windows.Controls.Canvas canvas, string message)
    {
        canvas.Children.Clear();
        var text = new TextBlock
        {
            Text = Loc.T(message),
            Foreground = new SolidColorBrush(Color.FromRgb(255, 145, 145)),
            Margin = new Thickness(18),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = Math.Max(120, canvas.ActualWidth - 36)
        };
        System.Windows.Controls.Canvas.SetLeft(text, 16);
        System.Windows.Controls.Canvas.SetTop(text, 16);
        canvas.Children.Add(text);
    }

    /// <summary>
    /// Fits the full grid into the canvas with a 20 px margin on each side. When the canvas is not
    /// laid out yet (size 20 or less), it falls back to 520 by 500.
    /// </summary>
    private void DrawClockGeneratorPreview(System.Windows.Controls.Canvas canvas, ClockGeneratorSettings settings)
    {
        canvas.Children.Clear();
        double canvasWidth = canvas.ActualWidth > 20 ? canvas.ActualWidth : 520;
        double canvasHeight = canvas.ActualHeight > 20 ? canvas.ActualHeight : 500;
        double allWidth = settings.Columns * settings.Width + Math.Max(0, settings.Columns - 1) * settings.GapX;
        double allHeight = settings.Rows * settings.Height + Math.Max(0, settings.Rows - 1) * settings.GapY;
        // The smaller axis ratio wins, so the grid keeps its aspect ratio. For example, 2 columns
        // of Width 100 with GapX 10 give allWidth 210, and a 520 px canvas gives 480 / 210, about
        // 2.29. Math.Max(1, ...) guards against zero rows or columns. The scale is then floored at
        // 0.02.
        double scale = Math.Min((canvasWidth - 40) / Math.Max(1, allWidth), (canvasHeight - 40) / Math.Max(1, allHeight));
        scale = Math.Max(0.02, scale);
        // The offsets center the scaled grid in the canvas on both axes.
        double offsetX = (canvasWidth - allWidth * scale) / 2;
        double offsetY = (canvasHeight - allHeight * scale) / 2;

        // These brushes are shared by every clock: cut outlines, engraved marks, and guide or hand
        // lines.
        System.Windows.Media.Brush strokeBrush = new SolidColorBrush(Color.FromRgb(242, 82, 91));
        System.Windows.Media.Brush engraveBrush = new SolidColorBrush(Color.FromRgb(91, 174, 255));
        System.Windows.Media.Brush guideBrush = new SolidColorBrush(Color.FromRgb(150, 158, 172));

        for (int row = 0; row < settings.Rows; row++)
        {
            for (int col = 0; col < settings.Columns; col++)
            {
                // Clock origins are in settings units, spaced by face size plus gap.
                // DrawSingleClockPreview turns them into pixels with the scale and offsets.
                double x = col * (settings.Width + settings.GapX);
                double y = row * (settings.Height + settings.GapY);
                DrawSingleClockPreview(canvas, settings, x, y, scale, offsetX, offsetY, strokeBrush, engraveBrush, guideBrush);
            }
        }
    }

    /// <summary>
    /// Draws one clock whose model origin is (x, y) and maps it to the canvas as drawX = ox + x *
    /// scale. Children are added in a fixed order: outline, holes, rings, guide, ticks, numerals,
    /// labels, then hands. Later children render on top.
    /// </summary>
    private void DrawSingleClockPreview(System.Windows.Controls.Canvas canvas, ClockGeneratorSettings s, double x, double y, double scale, double ox, double oy, System.Windows.Media.Brush cut, System.Windows.Media.Brush engrave, System.Windows.Media.Brush guide)
    {
        double drawX = ox + x * scale;
        double drawY = oy + y * scale;
        double w = s.Width * scale;
        double h = s.Height * scale;

        if (s.Shape is ClockFaceShape.Circle or ClockFaceShape.Oval)
        {
            var outer = new System.Windows.Shapes.Ellipse { Width = w, Height = h, Stroke = cut, StrokeThickness = 1.2, Fill = System.Windows.Media.Brushes.Transparent };
            System.Windows.Controls.Canvas.SetLeft(outer, drawX);
            System.Windows.Controls.Canvas.SetTop(outer, drawY);
            canvas.Children.Add(outer);
        }
        else if (s.Shape == ClockFaceShape.Hexagon)
        {
            var points = new PointCollection();
            for (int i = 0; i < 6; i++)
            {
                double a = (-90 + i * 60) * Math.PI / 180;
                points.Add(new Point(drawX + w / 2 + Math.Cos(a) * w / 2, drawY + h / 2 + Math.Sin(a) * h / 2));
            }

            canvas.Children.Add(new System.Windows.Shapes.Polygon { Points = points, Stroke = cut, StrokeThickness = 1.2, Fill = System.Windows.Media.Brushes.Transparent });
        }
        else
        {
            var outer = new System.Windows.Shapes.Rectangle
            {
                Width = w,
                Height = h,
                Stroke = cut,
                StrokeThickness = 1.2,
                Fill = System.Windows.Media.Brushes.Transparent,
                RadiusX = s.Shape == ClockFaceShape.RoundedSquare ? s.CornerRadius * scale : 0,
                RadiusY = s.Shape == ClockFaceShape.RoundedSquare ? s.CornerRadius * scale : 0
            };
            System.Windows.Controls.Canvas.SetLeft(outer, drawX);
            System.Windows.Controls.Canvas.SetTop(outer, drawY);
            canvas.Children.Add(outer);
        }

        double centerX = drawX + w / 2;
        double centerY = drawY + h / 2;
        // The center hole is always drawn. The hanger hole is centered horizontally, HangerInset
        // below the top edge.
        AddClockPreviewCircle(canvas, centerX, centerY, s.CenterHoleDiameter * scale, cut, 1.0);
        if (s.HangerHole)
        {
            AddClockPreviewCircle(canvas, centerX, drawY + s.HangerInset * scale, s.HangerHoleDiameter * scale, cut, 1.0);
        }

        if (s.OuterRing)
        {
            // The model x and y are passed here, not drawX and drawY, because DrawClockPreviewRing
            // applies the scale and offsets itself.
            DrawClockPreviewRing(canvas, s, x, y, s.OuterRingInset, scale, ox, oy, engrave);
        }

        if (s.InnerRing)
        {
            DrawClockPreviewRing(canvas, s, x, y, s.InnerRingInset, scale, ox, oy, engrave);
        }

        // The center ring is drawn only when it is larger than the center hole.
        if (s.CenterRing && s.CenterRingDiameter > s.CenterHoleDiameter)
        {
            AddClockPreviewCircle(canvas, centerX, centerY, s.CenterRingDiameter * scale, engrave, 0.9);
        }

        if (s.MechanismGuide)
        {
            // The mechanism guide is a dashed rectangle centered on the clock center.
            var mechanism = new System.Windows.Shapes.Rectangle { Width = s.MechanismWidth * scale, Height = s.MechanismHeight * scale, Stroke = guide, StrokeThickness = 0.8, StrokeDashArray = new DoubleCollection { 4, 3 }, Fill = System.Windows.Media.Brushes.Transparent };
            System.Windows.Controls.Canvas.SetLeft(mechanism, centerX - mechanism.Width / 2);
            System.Windows.Controls.Canvas.SetTop(mechanism, centerY - mechanism.Height / 2);
            canvas.Children.Add(mechanism);
        }

        bool lines = s.DialStyle is ClockDialStyle.Lines or ClockDialStyle.Dots or ClockDialStyle.RomanWithLines or ClockDialStyle.ArabicWithLines;
        bool numbers = s.DialStyle is ClockDialStyle.Roman or ClockDialStyle.RomanWithLines or ClockDialStyle.Arabic or ClockDialStyle.ArabicWithLines;
        // This is the same marker ellipse as in AddClockDialItems, but the inset is converted to
        // pixels before subtracting.
        double rx = Math.Max(1, w / 2 - s.MarkerInset * scale);
        double ry = Math.Max(1, h / 2 - s.MarkerInset * scale);

        if (s.MinuteTicks)
        {
            for (int minute = 0; minute < 60; minute++)
            {
                if (minute % 5 == 0 && lines)
                {
                    continue;
                }

                double angle = (minute * 6 - 90) * Math.PI / 180;
                AddClockPreviewTick(canvas, centerX, centerY, rx, ry, s.MinuteMarkerLength * scale, angle, engrave, 0.7);
            }
        }

        for (int hour = 0; hour < 12; hour++)
        {
            double angle = (hour * 30 - 90) * Math.PI / 180;
            if (lines)
            {
                if (s.DialStyle == ClockDialStyle.Dots)
                {
                    // Hour dots are filled and at least 2 px across.
                    AddClockPreviewCircle(canvas, centerX + Math.Cos(angle) * rx, centerY + Math.Sin(angle) * ry, Math.Max(2, s.MarkerThickness * scale), engrave, 0.8, true);
                }
                else
                {
                    AddClockPreviewTick(canvas, centerX, centerY, rx, ry, s.HourMarkerLength * scale, angle, engrave, 1.05);
                }
            }

            if (numbers)
            {
                int number = hour == 0 ? 12 : hour;
                string label = s.DialStyle is ClockDialStyle.Roman or ClockDialStyle.RomanWithLines ? ClockRomanNumeral(number) : number.ToString(CultureInfo.InvariantCulture);
                // The label radius floor here is 8 px, not the generator's floor of 5 model units.
                double labelRx = Math.Max(8, rx - (s.HourMarkerLength + s.NumberHeight * 0.9) * scale);
                double labelRy = Math.Max(8, ry - (s.HourMarkerLength + s.NumberHeight * 0.9) * scale);
                double px = centerX + Math.Cos(angle) * labelRx;
                double py = centerY + Math.Sin(angle) * labelRy;
                // The font size is kept at 7 px or more. RenderTransformOrigin at the center lets
                // the rotation leave the centered position unchanged.
                var text = new TextBlock
                {
                    Text = label,
                    Foreground = engrave,
                    FontFamily = new System.Windows.Media.FontFamily(s.FontFamily),
                    FontWeight = s.BoldNumbers ? FontWeights.Bold : FontWeights.Normal,
                    FontSize = Math.Max(7, s.NumberHeight * scale),
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };
                if (s.RotateNumbersRadially)
                {
                    text.RenderTransform = new System.Windows.Media.RotateTransform(hour * 30);
                }

                // Measuring with infinite space fills DesiredSize before layout, so the text can
                // be centered on (px, py).
                text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                System.Windows.Controls.Canvas.SetLeft(text, px - text.DesiredSize.Width / 2);
                System.Windows.Controls.Canvas.SetTop(text, py - text.DesiredSize.Height / 2);
                canvas.Children.Add(text);
            }
        }

        DrawClockPreviewLabel(canvas, s.UpperText, centerX, drawY + h * 0.3, s.LabelHeight * scale, s.FontFamily, engrave);
        DrawClockPreviewLabel(canvas, s.LowerText, centerX, drawY + h * 0.7, s.LabelHeight * scale, s.FontFamily, engrave);

        if (s.ShowHandsPreview)
        {
            // The hour hand moves 0.5 degrees per minute, and % 12 folds a 24-hour value onto the
            // dial. For example, 3:30 gives 90 + 15 - 90 = 15 degrees, while the minute hand gives
            // 180 - 90 = 90 degrees, pointing down.
            double hourAngle = (s.PreviewHour % 12 * 30 + s.PreviewMinute * 0.5 - 90) * Math.PI / 180;
            double minuteAngle = (s.PreviewMinute * 6 - 90) * Math.PI / 180;
            // Hand lengths are 70% and 88% of the smaller marker radius, so they stay inside oval
            // faces.
            AddClockPreviewHand(canvas, centerX, centerY, Math.Min(rx, ry) * 0.70, hourAngle, guide, 2.2);
            AddClockPreviewHand(canvas, centerX, centerY, Math.Min(rx, ry) * 0.88, minuteAngle, guide, 1.4);
        }
    }

    /// <summary>
    /// Preview counterpart of AddClockRing. It takes model coordinates and scales them itself, and
    /// skips rings of 2 px or less on either axis.
    /// </summary>
    private static void DrawClockPreviewRing(System.Windows.Controls.Canvas canvas, ClockGeneratorSettings s, double x, double y, double inset, double scale, double ox, double oy, System.Windows.Media.Brush stroke)
    {
        double w = (s.Width - inset * 2) * scale;
        double h = (s.Height - inset * 2) * scale;
        if (w <= 2 || h <= 2)
        {
            return;
        }
        double drawX = ox + (x + inset) * scale;
        double drawY = oy + (y + inset) * scale;
        if (s.Shape is ClockFaceShape.Circle or ClockFaceShape.Oval)
        {
            var circle = new System.Windows.Shapes.Ellipse { Width = w, Height = h, Stroke = stroke, StrokeThickness = 0.8, Fill = System.Windows.Media.Brushes.Transparent };
            System.Windows.Controls.Canvas.SetLeft(circle, drawX);
            System.Windows.Controls.Canvas.SetTop(circle, drawY);
            canvas.Children.Add(circle);
        }
        else if (s.Shape == ClockFaceShape.Hexagon)
        {
            var points = new PointCollection();
            for (int i = 0; i < 6; i++)
            {
                double a = (-90 + i * 60) * Math.PI / 180;
                points.Add(new Point(drawX + w / 2 + Math.Cos(a) * w / 2, drawY + h / 2 + Math.Sin(a) * h / 2));
            }

            canvas.Children.Add(new System.Windows.Shapes.Polygon { Points = points, Stroke = stroke, StrokeThickness = 0.8, Fill = System.Windows.Media.Brushes.Transparent });
        }
        else
        {
            var rect = new System.Windows.Shapes.Rectangle
            {
                Width = w,
                Height = h,
                Stroke = stroke,
                StrokeThickness = 0.8,
                Fill = System.Windows.Media.Brushes.Transparent,
                RadiusX = s.Shape == ClockFaceShape.RoundedSquare ? Math.Max(0, (s.CornerRadius - inset) * scale) : 0,
                RadiusY = s.Shape == ClockFaceShape.RoundedSquare ? Math.Max(0, (s.CornerRadius - inset) * scale) : 0
            };
            System.Windows.Controls.Canvas.SetLeft(rect, drawX);
            System.Windows.Controls.Canvas.SetTop(rect, drawY);
            canvas.Children.Add(rect);
        }
    }

    /// <summary>
    /// Adds a circle centered on (cx, cy) with a diameter of at least 1 px; when `fill` is set, the
    /// stroke brush also fills it.
    /// </summary>
    private static void AddClockPreviewCircle(System.Windows.Controls.Canvas canvas, double cx, double cy, double diameter, System.Windows.Media.Brush stroke, double thickness, bool fill = false)
    {
        var e = new System.Windows.Shapes.Ellipse { Width = Math.Max(1, diameter), Height = Math.Max(1, diameter), Stroke = stroke, StrokeThickness = thickness, Fill = fill ? stroke : System.Windows.Media.Brushes.Transparent };
        System.Windows.Controls.Canvas.SetLeft(e, cx - e.Width / 2);
        System.Windows.Controls.Canvas.SetTop(e, cy - e.Height / 2);
        canvas.Children.Add(e);
    }

    private static void AddClockPreviewTick(System.Windows.Controls.Canvas canvas, double cx, double cy, double rx, double ry, double length, double angle, System.Windows.Media.Brush stroke, double thickness)
    {
        double ox = cx + Math.Cos(angle) * rx;
        double oy = cy + Math.Sin(angle) * ry;
        // Uses the same per-axis inward scaling as AddClockTick, but in pixels with a 0.1
        // threshold.
        double sx = rx > 0.1 ? Math.Max(0, (rx - length) / rx) : 0;
        double sy = ry > 0.1 ? Math.Max(0, (ry - length) / ry) : 0;
        double ix = cx + Math.Cos(angle) * rx * sx;
        double iy = cy + Math.Sin(angle) * ry * sy;
        canvas.Children.Add(new System.Windows.Shapes.Line { X1 = ix, Y1 = iy, X2 = ox, Y2 = oy, Stroke = stroke, StrokeThickness = thickness });
    }

    /// <summary>
    /// Draws a hand from the center outward at the given angle with round caps at both ends.
    /// </summary>
    private static void AddClockPreviewHand(System.Windows.Controls.Canvas canvas, double cx, double cy, double length, double angle, System.Windows.Media.Brush stroke, double thickness)
    {
        canvas.Children.Add(new System.Windows.Shapes.Line
        {
            X1 = cx,
            Y1 = cy,
            X2 = cx + Math.Cos(angle) * length,
            Y2 = cy + Math.Sin(angle) * length,
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });
    }

    /// <summary>
    /// Whitespace-only text is skipped. Other text is trimmed, measured, and centered on (cx, cy)
    /// with a font size of at least 7 px.
    /// </summary>
    private static void DrawClockPreviewLabel(System.Windows.Controls.Canvas canvas, string text, double cx, double cy, double fontSize, string fontFamily, System.Windows.Media.Brush stroke)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var label = new TextBlock { Text = text.Trim(), Foreground = stroke, FontFamily = new System.Windows.Media.FontFamily(fontFamily), FontSize = Math.Max(7, fontSize) };
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        System.Windows.Controls.Canvas.SetLeft(label, cx - label.DesiredSize.Width / 2);
        System.Windows.Controls.Canvas.SetTop(label, cy - label.DesiredSize.Height / 2);
        canvas.Children.Add(label);
    }

    /// <summary>
    /// The close guard applies only when the window is loaded and visible, the application is not
    /// shutting down, and confirmation has not already been granted. That last flag stops a second
    /// close pass from prompting again.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        bool applicationShuttingDown = (Application.Current?.Dispatcher.HasShutdownStarted == true)
                                       || Application.Current?.Dispatcher.HasShutdownFinished == true;
        bool shouldGuardWindowClose = IsLoaded && IsVisible && !applicationShuttingDown && !_closeConfirmationGranted;
        bool allowPreferenceCommitAfterClose = false;

        // The multi-laser check runs first and can cancel the close whatever the project state is.
        if (ShouldCancelWindowCloseForMultiLaserSafety(shouldGuardWindowClose))
        {
            e.Cancel = true;
            return;
        }

        // The user is prompted only when there are unsaved changes and the preference asks for
        // confirmation; the default button is Yes.
        if (shouldGuardWindowClose && _projectHasUnsavedChanges && _appConfig.Preferences.ConfirmUnsavedChangesOnClose)
        {
            var result = LocalizedMessageBox.Show(
                this,
                "Il progetto contiene modifiche non salvate.\n\nVuoi salvarle prima di chiudere?",
                "Modifiche non salvate",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Yes);

            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            if (result == MessageBoxResult.Yes)
            {
                // Saving goes through the same handler as the Save command, and afterwards the
                // unsaved flag decides whether the close continues.
                SaveProject_Click(this, new RoutedEventArgs());

                // Se l'utente ha annullato il dialog "Salva progetto",
                // il progetto risulta ancora con modifiche: blocca la chiusura.
                if (_projectHasUnsavedChanges)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Marks the close as confirmed, and records that a later cancel by a Closing handler
            // must revoke that confirmation.
            _closeConfirmationGranted = true;
            allowPreferenceCommitAfterClose = true;
        }

        // The base call raises the Closing event, whose handlers may still set Cancel.
        base.OnClosing(e);

        // A handler cancelled after the user approved, so the confirmation is cleared and the next
        // attempt prompts again.
        if (e.Cancel && allowPreferenceCommitAfterClose)
        {
            _closeConfirmationGranted = false;
            return;
        }
        // Preferences are persisted and recovery is completed only for a close that goes ahead
        // outside application shutdown.
        if (!e.Cancel && !applicationShuttingDown)
        {
            PersistSnapCadPreferences();
            CompleteNormalProjectRecoveryShutdown();
        }
    }
}
