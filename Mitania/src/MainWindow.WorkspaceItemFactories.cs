/*
 * Holds per-item job overrides and cut-order settings, builds display labels, deep-copies items,
 * stores joint profiles and segments per rectangle side, and builds primitive shapes through
 * static factories. Shapes from the factories keep X and Y as the top-left of a bounding box, and
 * their polyline points and Bezier segments are relative to that corner. Width and height never
 * drop below 0.1 from these factories. Clone also fills defaults and clamps several values, so a
 * copy can differ from an item whose values were out of range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WinPoint = System.Windows.Point;
using WinVector = System.Windows.Vector;

namespace Mitania;
partial class MainWindow {
    private sealed partial class WorkspaceItem
    {
        /// <summary>
        /// Nullable, so Clone carries an unset override across as null, distinct from an explicit
        /// zero.
        /// </summary>
        public double? WorkSpeedOverride { get; set; }
        public double? PowerPercentOverride { get; set; }
        public double? FillSpacingOverride { get; set; }
        public bool CompletePassesBeforeNextItem { get; set; }
        public int ManualCutOrderIndex { get; set; }
        public bool HasManualStartPoint { get; set; }
        public WinPoint ManualStartPoint { get; set; }
        /// <summary>
        /// Circles double as CAD construction points: a non-blank ConstructionPointKind switches
        /// the label, and closed polylines and SVG placeholders get their own labels too.
        /// </summary>
        public string KindLabel => Kind switch
        {
            WorkspaceItemKind.Rectangle => "Rettangolo",
            WorkspaceItemKind.Ellipse => "Ellisse",
            WorkspaceItemKind.Circle => string.IsNullOrWhiteSpace(ConstructionPointKind) ? "Cerchio" : "Punto CAD",
            WorkspaceItemKind.Line => "Linea",
            WorkspaceItemKind.Polyline => IsClosedPolyline ? "Forma" : "Polilinea",
            WorkspaceItemKind.Text => "Testo",
            WorkspaceItemKind.Image => IsSvgPlaceholder ? "SVG" : "Immagine",
            _ => "Oggetto"
        };
        public string DisplayLabel
        {
            get
            {
                // Both forms end with the Fmt-formatted size in millimetres; a blank or whitespace
                // Name drops the name prefix.
                var text = string.IsNullOrWhiteSpace(Name)
                    ? $"{KindLabel} ({Fmt(Width)} × {Fmt(Height)} mm)"
                    : $"{Name} · {KindLabel} ({Fmt(Width)} × {Fmt(Height)} mm)";
                // The construction suffix is added after either form, so named and unnamed items
                // are flagged the same way.
                return IsConstructionGeometry
                    ? $"{text} · costruzione"
                    : text;
            }
        }

        public WorkspaceItem Clone()
        {
            // Copies the listed properties, keeping the same Id as the source. Values are
            // normalized on the way: StrokeThickness and FontSize at or below zero become the
            // default and 18, and a blank font family becomes Segoe UI. A TextWaveNodeCount of 0
            // becomes 3, and 1 is clamped up to 2. A tab width of 80 is clamped to 50, and a
            // raster power override of 120 becomes 100. Lists are rebuilt with ToList or Select,
            // so editing the clone's lists leaves the source's lists unchanged, and null lists
            // become empty.
            var clone = new WorkspaceItem
            {
                Kind = Kind,
                Operation = Operation,
                Id = Id,
                LayerId = LayerId,
                IsLayerDetached = IsLayerDetached,
                IsConstructionGeometry = IsConstructionGeometry,
                ConstructionSourceLayerId = ConstructionSourceLayerId,
                ConstructionStartAttachment = ConstructionStartAttachment?.Clone(),
                ConstructionEndAttachment = ConstructionEndAttachment?.Clone(),
                ConstructionReferenceKind = ConstructionReferenceKind,
                ConstructionReferenceOriginX = ConstructionReferenceOriginX,
                ConstructionReferenceOriginY = ConstructionReferenceOriginY,
                ConstructionReferenceDirectionX = ConstructionReferenceDirectionX,
                ConstructionReferenceDirectionY = ConstructionReferenceDirectionY,
                ConstructionReferenceSourceItemId = ConstructionReferenceSourceItemId,
                ConstructionReferenceSourceSegmentIndex = ConstructionReferenceSourceSegmentIndex,
                ConstructionReferenceAngleDegrees = ConstructionReferenceAngleDegrees,
                ConstructionReferenceOffsetMm = ConstructionReferenceOffsetMm,
                ConstructionGeometricConstraints = ConstructionGeometricConstraints.Select(
                    constraint => constraint.Clone()).ToList(),
                ConstructionPointKind = ConstructionPointKind,
                ConstructionPointSourceItemId = ConstructionPointSourceItemId,
                ConstructionPointSourceSegmentIndex = ConstructionPointSourceSegmentIndex,
                ConstructionPointSecondSourceItemId = ConstructionPointSecondSourceItemId,
                ConstructionPointSecondSourceSegmentIndex = ConstructionPointSecondSourceSegmentIndex,
                ConstructionPointParameter = ConstructionPointParameter,
                Text = Text,
                Name = Name,
                X = X,
                Y = Y,
                Width = Width,
                Height = Height,
                StrokeThickness = StrokeThickness <= 0 ? DefaultWorkspaceStrokeThickness : StrokeThickness,
                FontSize = FontSize <= 0 ? 18 : FontSize,
                TextHeightMode = TextHeightMode,
                FontFamilyName = string.IsNullOrWhiteSpace(FontFamilyName) ? "Segoe UI" : FontFamilyName,
                IsFontBold = IsFontBold,
                IsFontItalic = IsFontItalic,
                IsTextUppercase = IsTextUppercase,
                TextHorizontalSpacing = TextHorizontalSpacing,
                TextVerticalSpacing = TextVerticalSpacing,
                TextCurveAmount = TextCurveAmount,
                TextCurveCenterOffset = TextCurveCenterOffset,
                IsTextWaveEnabled = IsTextWaveEnabled,
                TextWaveNodeCount = Math.Clamp(TextWaveNodeCount <= 0 ? 3 : TextWaveNodeCount, 2, MaxTextWaveNodeCount),
                TextWaveNodeOffsets = TextWaveNodeOffsets?.ToList() ?? new List<double>(),
                RectangleCornerRadius = RectangleCornerRadius,
                IsRectangleCornerChamfered = IsRectangleCornerChamfered,
                ShapeCornerValues = ShapeCornerValues?.ToList() ?? new List<double>(),
                ShapeCornerChamfered = ShapeCornerChamfered?.ToList() ?? new List<bool>(),
                RotationDegrees = RotationDegrees,
                IsMirroredHorizontal = IsMirroredHorizontal,
                IsMirroredVertical = IsMirroredVertical,
                LockAspectRatio = LockAspectRatio,
                LockWidth = LockWidth,
                LockHeight = LockHeight,
                ImagePath = ImagePath,
                OriginalImagePath = OriginalImagePath,
                PhotoStudioSettingsJson = PhotoStudioSettingsJson,
                ImageMaskItemIds = ImageMaskItemIds?.ToList() ?? new List<string>(),
                IsSvgPlaceholder = IsSvgPlaceholder,
                IsClosedPolyline = IsClosedPolyline,
                IsImageTraceResult = IsImageTraceResult,
                IsRasterEngraveSource = IsRasterEngraveSource,
                IsRasterPowerLine = IsRasterPowerLine,
                RasterSegmentPowerPercentOverrides = RasterSegmentPowerPercentOverrides?.Select(power => Math.Clamp(power, 0d, 100d)).ToList() ?? [],
                RasterSettingsVersion = RasterSettingsVersion,
                RasterMode = RasterMode,
                RasterDirection = RasterDirection,
                RasterBrightness = RasterBrightness,
                RasterContrast = RasterContrast,
                RasterGamma = RasterGamma,
                RasterEnhanceRadius = RasterEnhanceRadius,
                RasterEnhanceAmount = RasterEnhanceAmount,
                RasterCellsPerInch = RasterCellsPerInch,
                RasterDitherAngleDegrees = RasterDitherAngleDegrees,
                RasterInvert = RasterInvert,
                RasterThreshold = RasterThreshold,
                RasterLpi = RasterLpi,
                RasterMaxRuns = RasterMaxRuns,
                RasterCleanupRuns = RasterCleanupRuns,
                RasterMergeGapMm = RasterMergeGapMm,
                RasterMinSegmentMm = RasterMinSegmentMm,
                RasterMinPowerPercent = RasterMinPowerPercent,
                RasterMaxPowerPercent = RasterMaxPowerPercent,
                RasterToneLevels = RasterToneLevels,
                RasterWhiteSkipPercent = RasterWhiteSkipPercent,
                IsTraceFilledArea = IsTraceFilledArea,
                TraceBezierStrength = TraceBezierStrength,
                TraceSourcePolylinePoints = TraceSourcePolylinePoints.Select(p => new WinPoint(p.X, p.Y)).ToList(),
                PolylinePoints = PolylinePoints.Select(p => new WinPoint(p.X, p.Y)).ToList(),
                BezierSegments = BezierSegments.Select(s => s.Clone()).ToList(),
                BezierNodeModes = BezierNodeModes.ToList(),
                FourWaySymmetryEnabled = FourWaySymmetryEnabled,
                FourWaySymmetryCenterX = FourWaySymmetryCenterX,
                FourWaySymmetryCenterY = FourWaySymmetryCenterY,
                IsSlotItem = IsSlotItem,
                SlotGroupId = SlotGroupId,
                BooleanCompoundGroupId = BooleanCompoundGroupId,
                ObjectGroupId = ObjectGroupId,
                SlotAnchorItemId = SlotAnchorItemId,
                SlotTargetSide = SlotTargetSide,
                SlotOffsetAlong = SlotOffsetAlong,
                SlotSpan = SlotSpan,
                SlotDepth = SlotDepth,
                SlotInset = SlotInset,
                CutPatternMode = string.IsNullOrWhiteSpace(CutPatternMode) ? CutPatternModeNormal : CutPatternMode,
                CutPatternTabWidthMm = Math.Clamp(CutPatternTabWidthMm <= 0 ? 2.0 : CutPatternTabWidthMm, 0.1, 50),
                CutPatternTabCount = Math.Clamp(CutPatternTabCount <= 0 ? 4 : CutPatternTabCount, 1, 64),
                CutPatternPerforationCutMm = Math.Clamp(CutPatternPerforationCutMm <= 0 ? 6.0 : CutPatternPerforationCutMm, 0.1, 200),
                CutPatternPerforationGapMm = Math.Clamp(CutPatternPerforationGapMm <= 0 ? 2.0 : CutPatternPerforationGapMm, 0.1, 200),
                WorkSpeedOverride = WorkSpeedOverride,
                PowerPercentOverride = PowerPercentOverride,
                FillSpacingOverride = FillSpacingOverride,
                CompletePassesBeforeNextItem = CompletePassesBeforeNextItem,
                ManualCutOrderIndex = ManualCutOrderIndex,
                HasManualStartPoint = HasManualStartPoint,
                ManualStartPoint = ManualStartPoint
            };

            // The joint dictionaries are filled after the initializer, entry by entry. Each
            // JointSettings is cloned, so changing a joint on the copy does not reach the source.
            foreach (var pair in _rectangleJoints)
            {
                clone._rectangleJoints[pair.Key] = pair.Value.Clone();
            }
            foreach (var pair in _rectangleJointSegments)
            {
                // Each segment is rebuilt from its Start and Length alone, giving the clone its
                // own segment objects.
                clone._rectangleJointSegments[pair.Key] = pair.Value.Select(s => new JointSegmentData { Start = s.Start, Length = s.Length }).ToList();
            }

            return clone;
        }

        // Restituisce il profilo di giunzione salvato per il lato indicato.
        public JointSettings? GetJoint(RectangleSide side)
            => _rectangleJoints.TryGetValue(side, out var joint) ? joint : null;

        // Restituisce tutti i profili di giunzione salvati.
        public IEnumerable<KeyValuePair<RectangleSide, JointSettings>> GetAllJoints()
            => _rectangleJoints;

        /// <summary>
        /// When the side has segments, returns the stored list itself behind a read-only type. An
        /// unknown side yields an empty array instead of null.
        /// </summary>
        public IReadOnlyList<JointSegmentData> GetJointSegments(RectangleSide side)
            => _rectangleJointSegments.TryGetValue(side, out var segments) ? segments : Array.Empty<JointSegmentData>();

        // Salva il profilo di giunzione per il lato indicato.
        public void SetJoint(RectangleSide side, JointSettings joint)
            => _rectangleJoints[side] = joint;

        /// <summary>
        /// Replaces any earlier list for that side. Only Start and Length are copied into new
        /// objects, so later changes to the caller's segments do not affect the item. Unlike
        /// SetJointSegments, SetJoint keeps the given instance.
        /// </summary>
        public void SetJointSegments(RectangleSide side, IEnumerable<JointSegmentData> segments)
            => _rectangleJointSegments[side] = segments.Select(s => new JointSegmentData { Start = s.Start, Length = s.Length }).ToList();

        // Rimuove profilo e segmenti di giunzione del lato indicato, conservando gli altri.
        public void RemoveJoint(RectangleSide side)
        {
            // Dictionary.Remove simply returns false for a side with no entry, so removing an
            // absent joint is harmless.
            _rectangleJoints.Remove(side);
            _rectangleJointSegments.Remove(side);
        }

        /// <summary>
        /// Sets the corner radius to 0 explicitly, so new rectangles start with square corners.
        /// </summary>
        public static WorkspaceItem CreateRectangle(double x, double y, double width, double height) => new()
        {
            Kind = WorkspaceItemKind.Rectangle,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            RectangleCornerRadius = 0
        };

        /// <summary>
        /// The circle flag only chooses the Kind; width and height are stored as given and are not
        /// made equal.
        /// </summary>
        public static WorkspaceItem CreateEllipse(double x, double y, double width, double height, bool circle) => new()
        {
            Kind = circle ? WorkspaceItemKind.Circle : WorkspaceItemKind.Ellipse,
            X = x,
            Y = y,
            Width = width,
            Height = height
        };

        /// <summary>
        /// Stores the line only as a box. No polyline points are created here.
        /// </summary>
        public static WorkspaceItem CreateLine(double x, double y, double width, double height) => new()
        {
            Kind = WorkspaceItemKind.Line,
            X = x,
            Y = y,
            Width = width,
            Height = height
        };

        /// <summary>
        /// Builds one cubic Bezier with its control points at the thirds of the chord, so a bow of
        /// 0 gives a straight curve. A non-zero bow pushes both control points the same distance
        /// sideways. Example: start (0,0), end (30,0), bow 5 gives control points (10,5) and
        /// (20,5). The box is then Height 5, while the curve itself peaks at 3.75 when t is 0.5.
        /// </summary>
        public static WorkspaceItem CreateOpenBezierLine(WinPoint start, WinPoint end, double bow = 0)
        {
            var item = new WorkspaceItem { Kind = WorkspaceItemKind.Polyline, IsClosedPolyline = false, Name = "Curva" };
            var direction = end - start;
            var length = direction.Length;
            var first = InterpolateModelPoint(start, end, 1d / 3d);
            var second = InterpolateModelPoint(start, end, 2d / 3d);
            // Skips the bend when the bow is tiny or the endpoints coincide. Normalizing a
            // zero-length vector would produce NaN coordinates.
            if (Math.Abs(bow) > 0.001 && length > 0.001)
            {
                // Rotating the direction (dx,dy) by 90° gives (-dy,dx). A positive bow therefore
                // moves toward +Y for a chord running toward +X.
                var offset = new WinVector(-direction.Y, direction.X);
                offset.Normalize();
                first += offset * bow;
                second += offset * bow;
            }

            // The bounds take in the control points as well as the endpoints. A cubic always stays
            // inside the hull of its four points, so the box contains the curve, though it may be
            // loose.
            var minX = Math.Min(Math.Min(start.X, end.X), Math.Min(first.X, second.X));
            var minY = Math.Min(Math.Min(start.Y, end.Y), Math.Min(first.Y, second.Y));
            var maxX = Math.Max(Math.Max(start.X, end.X), Math.Max(first.X, second.X));
            var maxY = Math.Max(Math.Max(start.Y, end.Y), Math.Max(first.Y, second.Y));
            item.X = minX;
            item.Y = minY;
            // The 0.1 floor keeps a perfectly horizontal or vertical straight curve from having a
            // zero-size box.
            item.Width = Math.Max(0.1, maxX - minX);
            item.Height = Math.Max(0.1, maxY - minY);
            item.BezierSegments =
            [
                new BezierPathSegment
                {
                    // Segment coordinates are stored relative to the box corner, matching X and Y
                    // set just above.
                    Start = new WinPoint(start.X - minX, start.Y - minY),
                    Control1 = new WinPoint(first.X - minX, first.Y - minY),
                    Control2 = new WinPoint(second.X - minX, second.Y - minY),
                    End = new WinPoint(end.X - minX, end.Y - minY)
                }
            ];
            // Holds one mode per endpoint node of the single segment.
            item.BezierNodeModes = [BezierNodeMode.Smooth, BezierNodeMode.Smooth];
            item.PolylinePoints = new List<WinPoint>();
            // Samples the curve into 17 points, from t = 0 to t = 1 inclusive, as a polyline
            // stored next to the Bezier data. These points use the same box-relative offset.
            const int samples = 16;
            for (var i = 0; i <= samples; i++)
            {
                var t = i / (double)samples;
                var point = EvaluateModelCubicBezier(start, first, second, end, t);
                item.PolylinePoints.Add(new WinPoint(point.X - minX, point.Y - minY));
            }
            return item;
        }

        /// <summary>
        /// Linear interpolation: t = 0 returns a, t = 1 returns b, and t = 1/3 returns the point
        /// one third of the way along.
        /// </summary>
        private static WinPoint InterpolateModelPoint(WinPoint a, WinPoint b, double t) =>
            new(a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t);

        private static WinPoint EvaluateModelCubicBezier(
            WinPoint p0,
            WinPoint p1,
            WinPoint p2,
            WinPoint p3,
            double t)
        {
            // Bernstein form of a cubic. At t = 0.5 the four weights are 1/8, 3/8, 3/8 and 1/8, so
            // the midpoint leans equally on both control points.
            var inverse = 1d - t;
            var tt = t * t;
            var ii = inverse * inverse;
            var iii = ii * inverse;
            var ttt = tt * t;
            return new WinPoint(
                iii * p0.X + 3d * ii * t * p1.X + 3d * inverse * tt * p2.X + ttt * p3.X,
                iii * p0.Y + 3d * ii * t * p1.Y + 3d * inverse * tt * p2.Y + ttt * p3.Y);
        }

        public static WorkspaceItem CreateRegularPolygon(double x, double y, double width, double height, int sides)
        {
            // Clamps the sides to 3..64 here as well, because SetRegularPolygonGeometry is public
            // and clamps on its own.
            sides = Math.Clamp(sides, 3, 64);
            var item = new WorkspaceItem { Kind = WorkspaceItemKind.Polyline, IsClosedPolyline = true };
            SetRegularPolygonGeometry(item, x, y, width, height, sides);
            return item;
        }

        public static void SetRegularPolygonGeometry(WorkspaceItem item, double x, double y, double width, double height, int sides)
        {
            // Also used to reshape an existing item. It overwrites position, size, closed flag and
            // points, and keeps everything else.
            sides = Math.Clamp(sides, 3, 64);
            width = Math.Max(0.1, width);
            height = Math.Max(0.1, height);
            var centerX = width / 2d;
            var centerY = height / 2d;
            var radiusX = width / 2d;
            var radiusY = height / 2d;
            // The first vertex normally sits at minimum Y, the top in WPF's y-down coordinates.
            // For four sides the start angle is rotated by 45°, so the result is an axis-aligned
            // rectangle rather than a diamond.
            var angle = sides == 4 ? -Math.PI / 4d : -Math.PI / 2d;
            var source = new List<WinPoint>();
            for (var i = 0; i < sides; i++)
            {
                var a = angle + Math.PI * 2 * i / sides;
                source.Add(new WinPoint(centerX + Math.Cos(a) * radiusX, centerY + Math.Sin(a) * radiusY));
            }

            // Vertices on an inscribed ellipse do not always reach every edge of the box, so they
            // are stretched to fill it. A pentagon of height 100 reaches only about 90.45 before
            // this step and is then scaled to 100. A square of width 100 spans about 14.6..85.4
            // before scaling to 0..100.
            var sourceMinX = source.Min(p => p.X);
            var sourceMinY = source.Min(p => p.Y);
            // The 0.1 floor guards the division below against a degenerate extent.
            var sourceWidth = Math.Max(0.1, source.Max(p => p.X) - sourceMinX);
            var sourceHeight = Math.Max(0.1, source.Max(p => p.Y) - sourceMinY);
            var points = source
                .Select(point => new WinPoint(
                    (point.X - sourceMinX) / sourceWidth * width,
                    (point.Y - sourceMinY) / sourceHeight * height))
                .ToList();
            item.X = x;
            item.Y = y;
            item.Width = width;
            item.Height = height;
            // Forces the shape closed even if the passed item was open.
            item.IsClosedPolyline = true;
            item.PolylinePoints = points;
        }

        public static WorkspaceItem CreateStar(double x, double y, double width, double height, bool doubleStar)
        {
            var item = new WorkspaceItem { Kind = WorkspaceItemKind.Polyline, IsClosedPolyline = true };
            // SetStarGeometry assigns the same name again, so this line does not change the
            // result.
            item.Name = doubleStar ? "Doppia stella" : "Stella";
            SetStarGeometry(item, x, y, width, height, doubleStar);
            return item;
        }

        public static void SetStarGeometry(WorkspaceItem item, double x, double y, double width, double height, bool doubleStar)
        {
            width = Math.Max(0.1, width);
            height = Math.Max(0.1, height);
            // Vertices alternate outer and inner, 10 for a star and 20 for a double star. The
            // inner radius is 45% or 58% of the outer one on each axis.
            var points = doubleStar ? 10 : 5;
            var innerRatio = doubleStar ? 0.58 : 0.45;
            var centerX = width / 2d;
            var centerY = height / 2d;
            var radiusX = width / 2d;
            var radiusY = height / 2d;
            var innerX = radiusX * innerRatio;
            var innerY = radiusY * innerRatio;
            var angle = -Math.PI / 2d;
            var pointCount = points * 2;
            var pathPoints = new List<WinPoint>();
            // Unlike the polygon, these points are not rescaled to the box. With height 100, the
            // lower tips of a five-point star reach only about y = 90.45, so the shape does not
            // fill the stored Height.
            for (var i = 0; i < pointCount; i++)
            {
                var outer = i % 2 == 0;
                var a = angle + Math.PI * 2 * i / pointCount;
                var rx = outer ? radiusX : innerX;
                var ry = outer ? radiusY : innerY;
                pathPoints.Add(new WinPoint(centerX + Math.Cos(a) * rx, centerY + Math.Sin(a) * ry));
            }

            item.X = x;
            item.Y = y;
            item.Width = width;
            item.Height = height;
            item.IsClosedPolyline = true;
            item.PolylinePoints = pathPoints;
            // Reapplying star geometry always resets the name, replacing any name the user gave
            // the item.
            item.Name = doubleStar ? "Doppia stella" : "Stella";
        }

        /// <summary>
        /// New text starts in a fixed 170×36 box. Three wave nodes with three zero offsets keep the
        /// offset count matching TextWaveNodeCount.
        /// </summary>
        public static WorkspaceItem CreateText(double x, double y, string text) => new()
        {
            Kind = WorkspaceItemKind.Text,
            X = x,
            Y = y,
            Width = 170,
            Height = 36,
            Text = text,
            FontSize = 18,
            TextHeightMode = TextHeightSizingMode.ExactMillimeters,
            FontFamilyName = "Segoe UI",
            TextHorizontalSpacing = 0,
            TextVerticalSpacing = 0,
            TextCurveAmount = 0,
            TextCurveCenterOffset = 0,
            IsTextWaveEnabled = false,
            TextWaveNodeCount = 3,
            TextWaveNodeOffsets = [0, 0, 0]
        };

        /// <summary>
        /// The current and original image paths start out identical, and the aspect ratio is locked
        /// by default.
        /// </summary>
        public static WorkspaceItem CreateImage(double x, double y, double width, double height, string imagePath, bool isSvgPlaceholder) => new()
        {
            Kind = WorkspaceItemKind.Image,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            ImagePath = imagePath,
            OriginalImagePath = imagePath,
            IsSvgPlaceholder = isSvgPlaceholder,
            LockAspectRatio = true
        };

        /// <summary>
        /// Turns absolute points, such as a boolean result, into a closed polyline. Fewer than
        /// three points after normalization throws instead of returning an empty shape.
        /// </summary>
        public static WorkspaceItem CreateClosedPolylineFromAbsolutePoints(IReadOnlyList<WinPoint> absolutePoints)
        {
            var points = NormalizePathPoints(absolutePoints, isClosed: true);
            if (points.Count < 3)
                throw new InvalidOperationException("Una booleana valida deve generare almeno tre punti distinti.");
            // A closed input that repeats its first point at the end, within 0.01, loses that
            // duplicate. Five points for a square become four.
            if (ArePointsNear(points[0], points[^1], 0.01))
                points.RemoveAt(points.Count - 1);
            // Example: (10,20), (40,20), (40,50) gives X 10, Y 20, Width 30, Height 30, with
            // relative points (0,0), (30,0), (30,30).
            var minX = points.Min(p => p.X);
            var minY = points.Min(p => p.Y);
            var maxX = points.Max(p => p.X);
            var maxY = points.Max(p => p.Y);
            var item = new WorkspaceItem
            {
                Kind = WorkspaceItemKind.Polyline,
                X = minX,
                Y = minY,
                Width = Math.Max(0.1, maxX - minX),
                Height = Math.Max(0.1, maxY - minY),
                IsClosedPolyline = true,
                PolylinePoints = points.Select(p => new WinPoint(p.X - minX, p.Y - minY)).ToList()
            };
            return item;
        }
    }
}
