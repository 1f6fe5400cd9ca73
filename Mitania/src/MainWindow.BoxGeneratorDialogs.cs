/*
 * Holds the helper objects behind the box generator's 3D assembly preview, the transforms applied
 * to pieces and selections, and the dialogs for free slots, slot groups, joints and box sizing.
 * Each helper keeps references to the owning window, its dialog controls and the values it needs,
 * so its methods can be wired directly as event handlers or used as callbacks. For the preview,
 * each face goes through AddFace: the face is rotated into view, projected to screen points,
 * shaded from its normal, decorated with pattern polygons, and then appended as a render layer.
 * The dialog states check their inputs before anything changes. Only after that do they take an
 * undo snapshot, change workspace items, refresh visuals and set DialogResult to close the dialog.
 */
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using ListView = System.Windows.Controls.ListView;
using Panel = System.Windows.Controls.Panel;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Vector = System.Windows.Vector;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace Mitania;

/// <summary>
/// Finestra principale dell'applicazione.
/// </summary>
public partial class MainWindow : Window
{
    #region Anteprima 3D del box generato

    /// <summary>
    /// Proietta e ombreggia le facce del box generato per l'anteprima di assemblaggio.
    /// </summary>
    private sealed partial class Box2AssemblyProjection
    {
        public double boxWidth;
        public double boxDepth;
        public double boxHeight;
        /// <summary>
        /// Cosine and sine of the yaw angle, which turns the box about its vertical axis before the
        /// pitch tilt.
        /// </summary>
        public double cosYaw;
        public double sinYaw;
        public double cosPitch;
        public double sinPitch;
        /// <summary>
        /// Screen position of the box centre; Project adds the scaled rotated coordinates to these
        /// offsets.
        /// </summary>
        public double offsetX;
        public double scale;
        public double offsetY;
        public BoxGenerator2State state;
        /// <summary>
        /// Pattern budget shared by every face of one render: BuildPatternPolygons subtracts from
        /// it, so faces added earlier use up items first and the order of AddFace calls decides
        /// which faces get patterns.
        /// </summary>
        public int remainingPatternItems;
        /// <summary>
        /// Upper limit on pattern items drawn on a single face; values below 1 are treated as 1.
        /// </summary>
        public int perFacePatternBudget;
        /// <summary>
        /// Output list; AddFace appends one layer per face and records its mean view depth on the
        /// layer.
        /// </summary>
        public List<Box2AssemblyRenderLayer> layers;
        public Brush edge;
        /// <summary>
        /// Shift added to the face-local X coordinate by the side wall mappers; bottomOffset shifts
        /// local Y, which becomes world Z on the walls.
        /// </summary>
        public double horizontalOffset;
        public double bottomOffset;

        /// <summary>
        /// Applies yaw around the vertical axis and then pitch around the rotated horizontal axis.
        /// With center set, the point is first moved so the box centre is the origin, which makes
        /// the box rotate about its own middle. With yaw and pitch both 0, (x, y, z) comes back as
        /// X = x, Depth = y, Z = z, so larger y means farther away.
        /// </summary>
        internal (double X, double Depth, double Z) RotateToView(double x, double y, double z, bool center)
        {
            if (center)
            {
                x -= boxWidth / 2d;
                y -= boxDepth / 2d;
                z -= boxHeight / 2d;
            }

            double rotatedX = cosYaw * x - sinYaw * y;
            double rotatedY = sinYaw * x + cosYaw * y;
            double depth = cosPitch * rotatedY - sinPitch * z;
            double height = sinPitch * rotatedY + cosPitch * z;
            return (rotatedX, depth, height);
        }

        /// <summary>
        /// Screen Y is offsetY minus the height because WPF Y grows downward. Example: with scale 2
        /// and offsets (100, 100), a rotated point with X 10 and Z 5 lands at (120, 90).
        /// </summary>
        internal Point Project(double x, double y, double z)
        {
            var rotated = RotateToView(x, y, z, true);
            return new Point(offsetX + rotated.X * scale, offsetY - rotated.Z * scale);
        }

        internal double Depth(double x, double y, double z)
        {
            return RotateToView(x, y, z, true).Depth;
        }

        /// <summary>
        /// The normal is a direction, so it is rotated without centring; subtracting the half
        /// dimensions would distort it.
        /// </summary>
        internal Brush ShadeFace(double nx, double ny, double nz, bool floorOrTop)
        {
            var (viewX, viewDepth, viewZ) = RotateToView(nx, ny, nz, false);
            double length = Math.Sqrt(viewX * viewX + viewDepth * viewDepth + viewZ * viewZ);
            // A normal that is close to zero is left as it is. Its light and facing then both come
            // out 0, which gives the neutral factor 0.62.
            if (length > 0.0001)
            {
                viewX /= length;
                viewDepth /= length;
                viewZ /= length;
            }

            // Light is the dot product with a fixed view-space light direction, clamped at 0.
            // Facing favours faces turned toward the viewer, where Depth is negative. Example: a
            // face pointing straight at the viewer (Depth -1) gets light 0.72, facing 1 and factor
            // 0.62 + 0.2448 + 0.12 = 0.9848, so the wall colour 69,84,106 becomes 68,83,104.
            double light = Math.Max(0d, -viewX * 0.22 - viewDepth * 0.72 + viewZ * 0.66);
            double facing = Math.Max(0d, -viewDepth);
            double factor = Math.Max(0.52, Math.Min(1.18, 0.62 + light * 0.34 + facing * 0.12));
            // Floor and top faces start from a lighter base colour than the walls.
            Color baseColor = floorOrTop ? Color.FromRgb(86, 104, 128) : Color.FromRgb(69, 84, 106);
            // Each channel is rounded and clamped to 0..255 before the byte cast, so a large
            // factor cannot wrap around.
            byte red = (byte)Math.Max(0d, Math.Min(255d, Math.Round(baseColor.R * factor)));
            byte green = (byte)Math.Max(0d, Math.Min(255d, Math.Round(baseColor.G * factor)));
            byte blue = (byte)Math.Max(0d, Math.Min(255d, Math.Round(baseColor.B * factor)));
            return new SolidColorBrush(Color.FromArgb(255, red, green, blue));
        }

        /// <summary>
        /// Turns the face's pattern into screen polygons. The pattern is laid out in face-local 2D
        /// coordinates, and localToWorld maps each outline point into box space before it is
        /// projected.
        /// </summary>
        internal List<List<Point>> BuildPatternPolygons(double faceWidth, double faceHeight, Func<Point, (double X, double Y, double Z)> localToWorld)
        {
            var polygons = new List<List<Point>>();
            if (!state.PatternEnabled || remainingPatternItems <= 0)
                return polygons;

            // The inset is taken off every edge. A 100 × 60 face with inset 5 gives a 90 × 50 area
            // at (5, 5). An area narrower or shorter than 1 gives no pattern.
            double inset = GetBox2PatternInset(state);
            var area = new Rect(inset, inset, Math.Max(0d, faceWidth - inset * 2d), Math.Max(0d, faceHeight - inset * 2d));
            if (area.Width < 1d || area.Height < 1d)
                return polygons;

            // The generator is asked for more primitives than can be drawn: 2× the remaining
            // budget while the preview is being dragged and 5× otherwise, capped at the global
            // maximum. The sampled subset then spreads across the whole face.
            List<Box2PatternPrimitive> primitives = BuildBox2PatternPrimitives(
                area,
                state.PatternKind,
                state.PatternCellSize,
                state.PatternWallThickness,
                state.Kerf,
                Math.Min(Box2PatternMaximumGeneratedItems, Math.Max(remainingPatternItems * (state.PreviewIsInteracting ? 2 : 5), remainingPatternItems)),
                null);
            if (primitives.Count == 0)
                return polygons;

            // The number drawn is limited by the shared budget, the per-face budget and the number
            // of primitives actually generated.
            int count = Math.Min(Math.Min(remainingPatternItems, Math.Max(1, perFacePatternBudget)), primitives.Count);
            for (int i = 0; i < count; i++)
            {
                // When fewer primitives are drawn than exist, the indices are spread evenly. With
                // 10 primitives and count 4, i = 0..3 picks floor(i·10/4) = 0, 2, 5, 7.
                int index = count == primitives.Count
                    ? i
                    : Math.Min(primitives.Count - 1, (int)Math.Floor((double)(i * primitives.Count) / count));
                Box2PatternPrimitive primitive = primitives[index];
                // Ellipses are approximated by 8 points during interaction and by 16 otherwise,
                // which keeps dragging cheap.
                IEnumerable<Point> outline = primitive.Kind != Box2PatternPrimitiveKind.Ellipse
                    ? primitive.Points
                    : CreateBox2EllipsePreviewPoints(primitive.EllipseBounds, state.PreviewIsInteracting ? 8 : 16);

                var projected = new List<Point>();
                foreach (Point point in outline)
                {
                    var (x, y, z) = localToWorld(point);
                    projected.Add(Project(x, y, z));
                }

                // Outlines with fewer than 3 points do not form a polygon and are dropped.
                if (projected.Count >= 3)
                    polygons.Add(projected);
            }

            // The budget drops by count even when some outlines were dropped above.
            remainingPatternItems -= count;
            return polygons;
        }

        internal void AddFace(
            IEnumerable<(double X, double Y, double Z)> vertices,
            double nx,
            double ny,
            double nz,
            bool floorOrTop,
            bool patternEnabled,
            double patternWidth,
            double patternHeight,
            Func<Point, (double X, double Y, double Z)>? patternMap = null,
            bool isDivider = false,
            Brush? customFill = null,
            Brush? customStroke = null,
            double customStrokeThickness = 1.25)
        {
            // The vertices are materialised once because they are enumerated twice, once for
            // projection and once for depth.
            List<(double X, double Y, double Z)> worldVertices = vertices.ToList();
            List<Point> points = worldVertices.Select(point => Project(point.X, point.Y, point.Z)).ToList();
            // The layer's depth is the mean view depth of the face's vertices.
            double depth = worldVertices.Average(point => Depth(point.X, point.Y, point.Z));
            // Patterns are built only when the face asks for them and also supplies a mapping from
            // face-local points to box space; otherwise the layer gets an empty pattern list.
            List<List<Point>> patternPolygons = patternEnabled && patternMap != null
                ? BuildPatternPolygons(patternWidth, patternHeight, patternMap)
                : new List<List<Point>>();

            layers.Add(new Box2AssemblyRenderLayer
            {
                Points = points,
                PatternPolygons = patternPolygons,
                Fill = customFill ?? ShadeFace(nx, ny, nz, floorOrTop),
                Stroke = customStroke ?? edge,
                StrokeThickness = customStrokeThickness,
                Depth = depth,
                IsDivider = isDivider
            });
        }

        /// <summary>
        /// Back wall: local X runs along world X, local Y becomes height, and the wall lies in the
        /// plane Y = boxDepth. The front mapper is the same but in the plane Y = 0.
        /// </summary>
        internal (double X, double Y, double Z) MapBackFacePoint(Point point)
        {
            return (horizontalOffset + point.X, boxDepth, bottomOffset + point.Y);
        }

        /// <summary>
        /// Left wall in the plane X = 0, with local X running along world Y. The right mapper uses
        /// the same axes in the plane X = boxWidth.
        /// </summary>
        internal (double X, double Y, double Z) MapLeftFacePoint(Point point)
        {
            return (0d, horizontalOffset + point.X, bottomOffset + point.Y);
        }

        internal (double X, double Y, double Z) MapFrontFacePoint(Point point)
        {
            return (horizontalOffset + point.X, 0d, bottomOffset + point.Y);
        }

        internal (double X, double Y, double Z) MapRightFacePoint(Point point)
        {
            return (boxWidth, horizontalOffset + point.X, bottomOffset + point.Y);
        }

        /// <summary>
        /// The top face uses local coordinates directly as world X and Y at height boxHeight, with
        /// no horizontal or bottom offsets.
        /// </summary>
        internal (double X, double Y, double Z) MapTopFacePoint(Point point)
        {
            return (point.X, point.Y, boxHeight);
        }
    }

    #endregion

    #region Trasformazioni di pezzi e selezioni

    /// <summary>
    /// Applica specchiatura e rotazione di un pezzo attorno al suo centro di trasformazione.
    /// </summary>
    private sealed class ItemPointTransform
    {
        public WorkspaceItem item = null!;
        public Point transformCenter;
        public double rotationDegrees;

        /// <summary>
        /// Mirroring is done first, by reflecting across the centre lines; for example, centre X 50
        /// sends X 20 to 80. Rotation comes after and is skipped when the angle is within 0.0001
        /// degrees. Swapping the two steps would give a different result for mirrored, rotated
        /// pieces.
        /// </summary>
        internal Point Apply(Point point)
        {
            Point result = point;
            if (item.IsMirroredHorizontal)
                result.X = 2d * transformCenter.X - result.X;
            if (item.IsMirroredVertical)
                result.Y = 2d * transformCenter.Y - result.Y;

            if (Math.Abs(rotationDegrees) <= 0.0001)
                return result;

            return RotatePoint(result, transformCenter, rotationDegrees);
        }

        /// <summary>
        /// Local points are relative to the item's X and Y, so the item position is added before
        /// the transform.
        /// </summary>
        internal Point ApplyToLocalPoint(Point point)
        {
            return Apply(new Point(item.X + point.X, item.Y + point.Y));
        }
    }

    /// <summary>
    /// Calcola lo spostamento necessario per allineare un gruppo ai limiti della selezione.
    /// </summary>
    private sealed class AlignmentMovePlanner
    {
        public SelectionAlignmentMode mode;
        public Rect selectionBounds;

        /// <summary>
        /// Moves the unit along one axis only, so that the chosen edge or centre matches the
        /// selection bounds. Example: for Left, selection Left 10 and unit Left 35 give delta (-25,
        /// 0). Any other mode gives a zero move.
        /// </summary>
        internal PlannedSelectionMove PlanMove(SelectionArrangementUnit unit)
        {
            Rect bounds = unit.Bounds;
            Vector delta;
            switch (mode)
            {
                case SelectionAlignmentMode.Left:
                    delta = new Vector(selectionBounds.Left - bounds.Left, 0d);
                    break;
                case SelectionAlignmentMode.CenterHorizontal:
                    delta = new Vector(selectionBounds.Left + selectionBounds.Width / 2d - (bounds.Left + bounds.Width / 2d), 0d);
                    break;
                case SelectionAlignmentMode.Right:
                    delta = new Vector(selectionBounds.Right - bounds.Right, 0d);
                    break;
                case SelectionAlignmentMode.Top:
                    delta = new Vector(0d, selectionBounds.Top - bounds.Top);
                    break;
                case SelectionAlignmentMode.CenterVertical:
                    delta = new Vector(0d, selectionBounds.Top + selectionBounds.Height / 2d - (bounds.Top + bounds.Height / 2d));
                    break;
                case SelectionAlignmentMode.Bottom:
                    delta = new Vector(0d, selectionBounds.Bottom - bounds.Bottom);
                    break;
                default:
                    delta = new Vector(0d, 0d);
                    break;
            }

            return new PlannedSelectionMove(unit.Items, bounds, delta, null);
        }
    }

    /// <summary>
    /// Accumula i limiti di un insieme di punti e li riporta all'origine.
    /// </summary>
    private sealed class BoundsAccumulator
    {
        public double minX;
        public double minY;
        public double maxX;
        public double maxY;

        /// <summary>
        /// Only widens the current bounds, so the results depend on the values the fields hold
        /// before the first call.
        /// </summary>
        internal void Include(Point point)
        {
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }

        /// <summary>
        /// Subtracts the same minimum from all four points, which moves the minimum corner to the
        /// origin and leaves the curve shape unchanged.
        /// </summary>
        internal BezierPathSegment NormalizeSegment(BezierPathSegment segment)
        {
            return new BezierPathSegment
            {
                Start = new Point(segment.Start.X - minX, segment.Start.Y - minY),
                Control1 = new Point(segment.Control1.X - minX, segment.Control1.Y - minY),
                Control2 = new Point(segment.Control2.X - minX, segment.Control2.Y - minY),
                End = new Point(segment.End.X - minX, segment.End.Y - minY)
            };
        }

        internal Point NormalizePoint(Point point)
        {
            return new Point(point.X - minX, point.Y - minY);
        }

        internal Point NormalizeVertex(Point point)
        {
            return new Point(point.X - minX, point.Y - minY);
        }
    }

    /// <summary>
    /// Multiplies an offset by the vertical scale factor; for example, offset 4 with scaleY 0.5
    /// gives 2.
    /// </summary>
    private sealed class OffsetScaler
    {
        public double scaleY;

        internal double Scale(double offset)
        {
            return offset * scaleY;
        }
    }

    /// <summary>
    /// Scala i punti di un pezzo durante il ridimensionamento orientato.
    /// </summary>
    private sealed class ResizeTransform
    {
        public MainWindow owner = null!;
        public Point targetCenter;
        public double scaleX;
        public double scaleY;
        public SelectionResizeSnapshot snapshot = null!;

        /// <summary>
        /// All four segment points are scaled with the same start centre, target centre and
        /// factors, and none of them is snapped, so the curve keeps its shape.
        /// </summary>
        internal BezierPathSegment ScaleSegment(BezierPathSegment segment)
        {
            return new BezierPathSegment
            {
                Start = ScaleResizePointAroundCenter(segment.Start, owner._orientedResizeStartCenter, targetCenter, scaleX, scaleY),
                Control1 = ScaleResizePointAroundCenter(segment.Control1, owner._orientedResizeStartCenter, targetCenter, scaleX, scaleY),
                Control2 = ScaleResizePointAroundCenter(segment.Control2, owner._orientedResizeStartCenter, targetCenter, scaleX, scaleY),
                End = ScaleResizePointAroundCenter(segment.End, owner._orientedResizeStartCenter, targetCenter, scaleX, scaleY)
            };
        }

        /// <summary>
        /// Scales around the resize start centre, moves the result to the target centre, and then
        /// snaps it through the owner.
        /// </summary>
        internal Point ScaleAndSnapPoint(Point point)
        {
            return owner.SnapResizePoint(ScaleResizePointAroundCenter(point, owner._orientedResizeStartCenter, targetCenter, scaleX, scaleY));
        }

        /// <summary>
        /// When the snapshot contains Bézier segments, points are only scaled. Without segments,
        /// they are also snapped.
        /// </summary>
        internal Point ScalePoint(Point point)
        {
            return snapshot.AbsoluteBezierSegments.Count > 0
                ? ScaleResizePointAroundCenter(point, owner._orientedResizeStartCenter, targetCenter, scaleX, scaleY)
                : owner.SnapResizePoint(ScaleResizePointAroundCenter(point, owner._orientedResizeStartCenter, targetCenter, scaleX, scaleY));
        }

        /// <summary>
        /// Requires a selected item and converts an absolute point into coordinates relative to
        /// that item's position.
        /// </summary>
        internal Point ToSelectedItemLocal(Point point)
        {
            return new Point(point.X - owner._selectedItem!.X, point.Y - owner._selectedItem.Y);
        }
    }

    /// <summary>
    /// Ruota i punti di un pezzo attorno al centro di rotazione.
    /// </summary>
    private sealed class ItemRotation
    {
        public WorkspaceItem item = null!;
        public Point rotationCenter;

        /// <summary>
        /// Rotations within 0.01 degrees are treated as none, and the point is returned unchanged.
        /// </summary>
        internal Point Rotate(Point point)
        {
            if (Math.Abs(item.RotationDegrees) <= 0.01)
                return point;

            return RotatePoint(point, rotationCenter, item.RotationDegrees);
        }

        /// <summary>
        /// Rotates the endpoints and both control points, so the curve turns as a whole.
        /// </summary>
        internal BezierPathSegment RotateSegment(BezierPathSegment segment)
        {
            return new BezierPathSegment
            {
                Start = Rotate(segment.Start),
                Control1 = Rotate(segment.Control1),
                Control2 = Rotate(segment.Control2),
                End = Rotate(segment.End)
            };
        }
    }

    private sealed class MachineBoundsFilter
    {
        public double machineWidth;
        public double machineHeight;

        /// <summary>
        /// Lets the machine size be passed along with the point as a single predicate.
        /// </summary>
        internal bool IsOutside(WorkspaceRenderPoint point)
        {
            return IsPreviewPointOutsideMachine(point, machineWidth, machineHeight);
        }
    }

    #endregion

    #region Asole libere da un lato

    private sealed class SlotGroupFilter
    {
        public string slotGroupId = null!;

        /// <summary>
        /// Matches only slot items whose group id equals the stored one; items that are not slots
        /// never match, even with the same id.
        /// </summary>
        internal bool Matches(WorkspaceItem x)
        {
            return x.IsSlotItem && x.SlotGroupId == slotGroupId;
        }
    }

    /// <summary>
    /// Stato della finestra che genera asole libere lungo il lato scelto del pannello selezionato.
    /// </summary>
    private sealed class FreeSlotDialogState
    {
        public MainWindow owner = null!;
        public TextBlock selectedSideText = null!;
        public RectangleSide selectedSourceSide;
        public Dictionary<RectangleSide, Button> sideButtons = null!;
        public Brush activeSideBrush = null!;
        public Brush inactiveSideBrush = null!;
        public TextBox insetBox = null!;
        public TextBox slotThicknessBox = null!;
        public TextBlock infoText = null!;
        public Window dialog = null!;

        /// <summary>
        /// The selected side's button gets the active brush, black text and an active border. The
        /// others get the inactive brush, a grey border and white text.
        /// </summary>
        internal void RefreshSelectedSide()
        {
            selectedSideText.Text = SideLabel(selectedSourceSide);
            foreach (var kvp in sideButtons)
            {
                kvp.Value.Background = kvp.Key == selectedSourceSide ? activeSideBrush : inactiveSideBrush;
                kvp.Value.BorderBrush = kvp.Key == selectedSourceSide ? activeSideBrush : new SolidColorBrush(Color.FromRgb(92, 102, 115));
                kvp.Value.Foreground = kvp.Key == selectedSourceSide ? Brushes.Black : Brushes.White;
            }
        }

        /// <summary>
        /// The inset and thickness boxes are reset from the side's joint only when one exists; for
        /// a side without a joint they keep their previous text.
        /// </summary>
        internal void SelectSide(RectangleSide side)
        {
            selectedSourceSide = side;
            JointSettings? joint = owner._selectedItem!.GetJoint(side);
            if (joint != null)
            {
                insetBox.Text = Fmt(GetDefaultSlotInset(joint));
                slotThicknessBox.Text = Fmt(owner.GetMaterialThicknessOrFallback(joint.Depth));
            }

            RefreshSelectedSide();
            UpdateInfoText();
        }

        internal void UpdateInfoText()
        {
            RectangleSide side = selectedSourceSide;
            JointSettings? joint = owner._selectedItem!.GetJoint(side);
            if (joint == null)
            {
                infoText.Text = Loc.T("Il lato sorgente non ha un giunto valido.");
                return;
            }

            // An unparsable value, or a thickness of 0.01 or less, falls back to the material
            // thickness for the info text only. OnGenerate rejects those values.
            double slotThickness = TryParseNonNegative(slotThicknessBox.Text, out double parsedThickness) && parsedThickness > 0.01
                ? parsedThickness
                : owner.GetMaterialThicknessOrFallback(joint.Depth);
            // The slot count shown is the number of slot segments derived from the side's joint.
            List<SlotSegmentDefinition> segments = owner.GetJointSlotSegments(owner._selectedItem, side, joint);
            infoText.Text = Loc.F("Dynamic.195", $"Creo {segments.Count} asole libere dal lato {SideLabel(side)} usando la stessa geometria del giunto maschio. Larghezza asola = larghezza dente. Spessore asola: {Fmt(slotThickness)} mm.");
        }

        internal void OnInputChanged(object sender, TextChangedEventArgs e)
        {
            UpdateInfoText();
        }

        internal void OnCancel(object sender, RoutedEventArgs e)
        {
            dialog.DialogResult = false;
        }

        /// <summary>
        /// The checks run in this order: male joint on the side, inset, thickness above 0.01, at
        /// least one segment. Any failure shows a warning and returns before the undo snapshot, so
        /// rejected input leaves no undo entry.
        /// </summary>
        internal void OnGenerate(object sender, RoutedEventArgs e)
        {
            RectangleSide side = selectedSourceSide;
            JointSettings? joint = owner._selectedItem!.GetJoint(side);
            if (joint == null || joint.Mode != JointMode.Male)
            {
                Mitania.Localization.LocalizedMessageBox.Show("Il lato sorgente deve avere un giunto maschio valido.", "Genera Asole", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TryParseNonNegative(insetBox.Text, out double inset))
            {
                Mitania.Localization.LocalizedMessageBox.Show("Inserisci una distanza libera valida in millimetri.", "Genera Asole", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TryParseNonNegative(slotThicknessBox.Text, out double slotThickness) || slotThickness <= 0.01)
            {
                Mitania.Localization.LocalizedMessageBox.Show("Inserisci uno spessore asola valido in millimetri.", "Genera Asole", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            List<SlotSegmentDefinition> segments = owner.GetJointSlotSegments(owner._selectedItem, side, joint);
            if (segments.Count == 0)
            {
                Mitania.Localization.LocalizedMessageBox.Show("Da questo lato non sono state generate asole valide. Controlla passo, offset e profondità del giunto.", "Genera Asole", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            owner.SaveStateForUndo("SlotManager_Click");

            // The "N" format gives 32 hex digits without hyphens. Every slot created in this run
            // shares this id, which later lets the group be found and removed together.
            string slotGroupId = Guid.NewGuid().ToString("N");
            var createdItems = new List<WorkspaceItem>();
            int slotNumber = 1;
            foreach (SlotSegmentDefinition segment in segments)
            {
                // Each slot starts as a 10 × 10 rectangle at the origin; PositionFreeSlotItem then
                // places it from the slot fields and the inset.
                WorkspaceItem slot = WorkspaceItem.CreateRectangle(0d, 0d, 10d, 10d);
                slot.Name = $"Asola {slotNumber}";
                slot.Operation = OperationKind.Cut;
                // The slot's stroke is never thinner than the default workspace stroke.
                slot.StrokeThickness = Math.Max(DefaultWorkspaceStrokeThickness, owner._selectedItem.StrokeThickness);
                slot.IsSlotItem = true;
                slot.SlotGroupId = slotGroupId;
                // Anchor and target side are cleared, so the slot is not tied to another item.
                slot.SlotAnchorItemId = null;
                slot.SlotTargetSide = null;
                slot.SlotOffsetAlong = segment.Start;
                slot.SlotSpan = segment.Length;
                slot.SlotDepth = slotThickness;
                slot.SlotInset = inset;
                owner.PositionFreeSlotItem(slot, owner._selectedItem, side, inset);
                owner.AddWorkspaceItem(slot, true, true);
                createdItems.Add(slot);
                slotNumber++;
            }

            // The whole new group becomes the selection, with the last slot as the primary item;
            // the dialog then closes with a positive result.
            owner.SetSelection(createdItems, createdItems.LastOrDefault());
            dialog.DialogResult = true;
            owner.UpdateStatus(Loc.F("Dynamic.196", $"Create {segments.Count} asole libere dal lato {SideLabel(side)} con spessore {Fmt(slotThickness)} mm."));
        }
    }

    /// <summary>
    /// Removes every slot item of the group. The caller takes the undo snapshot first.
    /// </summary>
    private void RemoveSlotGroup(string slotGroupId)
    {
        // The matches are copied to a list first because removing items while still enumerating
        // the workspace collection would break the enumeration.
        foreach (WorkspaceItem item in _workspaceItems.Where(x => x.IsSlotItem && x.SlotGroupId == slotGroupId).ToList())
        {
            RemoveWorkspaceItem(item, false);
        }
    }

    /// <summary>
    /// Stato della finestra che gestisce un gruppo di asole già creato.
    /// </summary>
    private sealed class ExistingSlotGroupDialogState
    {
        public string slotGroupId = null!;
        public Window moveDialog = null!;
        public FreeSlotDialogState dialogState = null!;

        internal bool Matches(WorkspaceItem x)
        {
            return x.IsSlotItem && x.SlotGroupId == slotGroupId;
        }

        internal void OnClose(object sender, RoutedEventArgs e)
        {
            moveDialog.DialogResult = true;
        }

        /// <summary>
        /// Takes the undo snapshot before removing the group, then closes the dialog and reports
        /// the deletion.
        /// </summary>
        internal void OnDelete(object sender, RoutedEventArgs e)
        {
            dialogState.owner.SaveStateForUndo("SlotManager_Click");
            dialogState.owner.RemoveSlotGroup(slotGroupId);
            moveDialog.DialogResult = true;
            dialogState.owner.UpdateStatus("Gruppo asole eliminato.");
        }
    }

    /// <summary>
    /// One handler per side button, each holding its own side, so every button selects a different
    /// side through the shared dialog state.
    /// </summary>
    private sealed class SideButtonHandler
    {
        public RectangleSide side;
        public FreeSlotDialogState dialogState = null!;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            dialogState.SelectSide(side);
        }
    }

    #endregion

    #region Gestore giunti

    /// <summary>
    /// Stato della finestra che applica, modifica o rimuove il giunto su un lato del pannello.
    /// </summary>
    private sealed class JointManagerDialogState
    {
        public WorkspaceItem targetItem = null!;
        public RectangleSide side;
        public ComboBox modeCombo = null!;
        public TextBox toothBox = null!;
        public TextBox depthBox = null!;
        public TextBox offsetBox = null!;
        public TextBox offsetEndBox = null!;
        public TextBox fitBox = null!;
        public TextBlock infoText = null!;
        public MainWindow owner = null!;
        public Window dialog = null!;

        /// <summary>
        /// A side without a joint shows defaults: male mode, tooth 10, depth 3, both offsets 0 and
        /// fit 0. An existing joint's values are shown instead.
        /// </summary>
        internal void LoadJoint()
        {
            JointSettings? joint = targetItem.GetJoint(side);
            if (joint == null)
            {
                modeCombo.SelectedItem = JointMode.Male;
                toothBox.Text = Loc.T("10");
                depthBox.Text = Loc.T("3");
                offsetBox.Text = Loc.T("0");
                offsetEndBox.Text = Loc.T("0");
                fitBox.Text = Loc.T("0");
                infoText.Text = Loc.F("Dynamic.199", $"Nessun giunto sul lato {SideLabel(side)}. Applico un finger joint base.");
                return;
            }

            modeCombo.SelectedItem = joint.Mode;
            toothBox.Text = Fmt(joint.ToothSize);
            depthBox.Text = Fmt(joint.Depth);
            offsetBox.Text = Fmt(joint.Offset);
            offsetEndBox.Text = Fmt(joint.OffsetEnd);
            fitBox.Text = Fmt(joint.FitCompensation);
            infoText.Text = Loc.F("Dynamic.200", $"Giunto già presente sul lato {SideLabel(side)}. Puoi modificarlo o rimuoverlo.");
        }

        /// <summary>
        /// The side-pick state is cleared on every close, whatever the dialog result.
        /// </summary>
        internal void OnDialogClosed(object? sender, EventArgs e)
        {
            owner.ClearJointSidePickState();
        }

        internal void OnCancel(object sender, RoutedEventArgs e)
        {
            dialog.DialogResult = false;
        }

        /// <summary>
        /// Undo snapshot first, then removal, then the item is redrawn and the selection visuals
        /// refreshed so the old joint outline disappears.
        /// </summary>
        internal void OnRemove(object sender, RoutedEventArgs e)
        {
            owner.SaveStateForUndo("OpenJointManagerDialog");
            targetItem.RemoveJoint(side);
            owner.ApplyItemToVisual(targetItem, true, true);
            owner.RefreshSelectionVisuals();
            dialog.DialogResult = true;
            owner.UpdateStatus(Loc.F("Status.139", $"Giunto rimosso dal lato {SideLabel(side)}."));
        }

        internal void OnApply(object sender, RoutedEventArgs e)
        {
            // Tooth size and depth must be positive and both offsets non-negative; the fit
            // compensation may be negative. A single warning covers any failure, and nothing
            // changes.
            if (!TryParsePositive(toothBox.Text, out double toothSize)
                || !TryParsePositive(depthBox.Text, out double depth)
                || !TryParseNonNegative(offsetBox.Text, out double offset)
                || !TryParseNonNegative(offsetEndBox.Text, out double offsetEnd)
                || !TryParseSignedJointTolerance(fitBox.Text, out double fitCompensation))
            {
                Mitania.Localization.LocalizedMessageBox.Show("Controlla i valori del giunto. La compensazione può essere negativa, ma non può diventare una licenza poetica.", "Gestore Giunti", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var joint = new JointSettings
            {
                ToothSize = toothSize,
                Depth = depth,
                Offset = offset,
                OffsetEnd = offsetEnd,
                FitCompensation = fitCompensation,
                Mode = (JointMode)modeCombo.SelectedItem
            };

            owner.SaveStateForUndo("OpenJointManagerDialog");
            targetItem.SetJoint(side, joint);
            // The joint segments are rebuilt from the current length of the side, so the stored
            // geometry matches the panel as it is now.
            targetItem.SetJointSegments(side, BuildMaleJointSegments(GetRectangleSideLength(targetItem, side), joint, null));
            owner.ApplyItemToVisual(targetItem, true, true);
            owner.RefreshSelectionVisuals();
            dialog.DialogResult = true;
            owner.UpdateStatus(Loc.F("Dynamic.201", $"Giunto applicato sul lato {SideLabel(side)}."));
        }
    }

    #endregion

    #region Generatore box

    /// <summary>
    /// Aggiorna il testo di anteprima della finestra del generatore box.
    /// </summary>
    private sealed partial class BoxDialogPreview
    {
        public TextBox widthBox = null!;
        public TextBox depthBox = null!;
        public TextBox heightBox = null!;
        public TextBox thicknessBox = null!;
        public TextBox gapBox = null!;
        public TextBox kerfBox = null!;
        public TextBox toleranceBox = null!;
        public TextBlock previewText = null!;
        public ComboBox typeCombo = null!;
        public ComboBox sizeModeCombo = null!;
        public Window dialog = null!;
        public ComboBox jointCombo = null!;
        public MainWindow owner = null!;
        public CheckBox centerCheck = null!;

        /// <summary>
        /// Any unparsable field replaces the summary with a hint. Otherwise the outer size, the
        /// panel count, the effective fit and the gap are shown.
        /// </summary>
        internal void UpdatePreview()
        {
            if (!TryParsePositive(widthBox.Text, out double width)
                || !TryParsePositive(depthBox.Text, out double depth)
                || !TryParsePositive(heightBox.Text, out double height)
                || !TryParsePositive(thicknessBox.Text, out double thickness)
                || !TryParseNonNegative(gapBox.Text, out double gap)
                || !TryParseNonNegative(kerfBox.Text, out double kerf)
                || !TryParseSignedJointTolerance(toleranceBox.Text, out double tolerance))
            {
                previewText.Text = Loc.T("Anteprima: inserisci valori numerici validi. La tolleranza incastro accetta anche valori negativi.");
                return;
            }

            // Both choices are read from the item position, so they depend on the order of the
            // combo items: index 1 means open top and internal dimensions.
            bool openTop = typeCombo.SelectedIndex == 1;
            bool internalDimensions = sizeModeCombo.SelectedIndex == 1;
            // Internal sizes gain one panel thickness per side. Height gains the bottom thickness,
            // plus the top thickness unless the box is open. Example: internal 100 × 80 × 50 with
            // thickness 3 gives 106 × 86 × 56 when closed and 106 × 86 × 53 with an open top.
            double outerWidth = width + (internalDimensions ? thickness * 2d : 0d);
            double outerDepth = depth + (internalDimensions ? thickness * 2d : 0d);
            double outerHeight = height + (internalDimensions ? thickness + (openTop ? 0d : thickness) : 0d);
            double effectiveFit = GetEffectiveJointFitFromKerfAndTolerance(kerf, tolerance);
            // An open-top box omits the lid, so it has 5 panels instead of 6.
            int panelCount = openTop ? 5 : 6;
            previewText.Text = Loc.F("Dynamic.202", $"Anteprima: {panelCount} pannelli · ingombro finale {Fmt(outerWidth)} × {Fmt(outerDepth)} × {Fmt(outerHeight)} mm · compensazione incastro {Fmt(effectiveFit)} mm · gap {Fmt(gap)} mm.");
        }

        internal void OnWidthChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        internal void OnDepthChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        internal void OnHeightChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        internal void OnThicknessChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        internal void OnGapChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        internal void OnKerfChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePreview();
        }
    }

    #endregion
}
