/*
 * Declares small nested types for the main window: SVG viewport, layer and figure records, an
 * interface profile that cleans up its inputs, a converter that inverts workspace zoom,
 * curved-text glyph holders, a CAD snap result, laser job simulation segments, and shortcut
 * settings types. Most of them are immutable holders of values set at construction. The simulation
 * path layer is the exception. Lines added to it wait in a pending list that is drawn into the
 * active visual when Refresh is called. Every 512 lines, that visual is kept as a finished batch
 * and a new one is started.
 */
#pragma warning disable SKEXPERIMENTAL0001
#pragma warning disable WFO0001
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using WpfImage = System.Windows.Controls.Image;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfVector = System.Windows.Vector;
using WpfMouse = System.Windows.Input.Mouse;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfClipboard = System.Windows.Clipboard;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfGeometry = System.Windows.Media.Geometry;
using WpfPen = System.Windows.Media.Pen;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfMatrix = System.Windows.Media.Matrix;

using System.IO.Ports;
using System.IO.Compression;
using System.Text.Json.Serialization;

namespace Mitania
{
	public partial class MainWindow : Window
	{
		private readonly partial record struct SvgViewport
		{
			/// <summary>
			/// Gives the seven viewport values in a fixed order so positional deconstruction works.
			/// For example, var (minX, minY, w, h, wMm, hMm, hasSize) = viewport binds the values
			/// in exactly this order.
			/// </summary>
			public void Deconstruct(
				out double MinX,
				out double MinY,
				out double ViewBoxWidth,
				out double ViewBoxHeight,
				out double WidthMm,
				out double HeightMm,
				out bool HasExplicitPhysicalSize)
			{
				MinX = this.MinX;
				MinY = this.MinY;
				ViewBoxWidth = this.ViewBoxWidth;
				ViewBoxHeight = this.ViewBoxHeight;
				WidthMm = this.WidthMm;
				HeightMm = this.HeightMm;
				HasExplicitPhysicalSize = this.HasExplicitPhysicalSize;
			}
		}


		private readonly record struct SvgLayerContext(string SourceKey, string DisplayName);

		private readonly record struct SvgLayerMetadata(string SourceKey, string DisplayName, string Color);

		/// <summary>
		/// BezierSegments defaults to null and Layer to default, whose strings are null, so readers
		/// must allow for figures built without them.
		/// </summary>
		private readonly record struct SvgVectorFigure(
			List<WpfPoint> Points,
			bool IsClosed,
			List<BezierPathSegment> BezierSegments = null,
			SvgLayerMetadata Layer = default);

		private readonly record struct SvgLength(double ValueMm, bool IsPhysicalUnit);

		private sealed class InterfaceProfileDefinition
		{
			public InterfaceProfileDefinition(
				InterfaceProfilePreset preset,
				string label,
				string description,
				IEnumerable<string> hiddenTopToolbarItems,
				bool compactInterface,
				double overlayLabelScale,
				bool showPinnedMeasurements,
				bool showSafetyChecklist,
				bool showMachinePanel,
				SelectionHandleSizeMode handleSize)
			{
				Preset = preset;
				Label = label;
				Description = description;
				// Null input becomes an empty list. Blank entries are dropped, and the rest are
				// trimmed and lowercased invariantly before duplicates are removed. For example,
				// [" Save", "save", ""] becomes ["save"].
				HiddenTopToolbarItems = (hiddenTopToolbarItems ?? Array.Empty<string>())
					.Where(value => !string.IsNullOrWhiteSpace(value))
					.Select(value => value.Trim().ToLowerInvariant())
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.ToList();
				CompactInterface = compactInterface;
				// Keeps the label scale in range: 2.0 becomes 1.75 and 0.5 becomes 0.75.
				OverlayLabelScale = Math.Clamp(overlayLabelScale, 0.75, 1.75);
				ShowPinnedMeasurements = showPinnedMeasurements;
				ShowSafetyChecklist = showSafetyChecklist;
				ShowMachinePanel = showMachinePanel;
				HandleSize = handleSize;
			}

			public InterfaceProfilePreset Preset { get; }
			public string Label { get; }
			public string Description { get; }
			public List<string> HiddenTopToolbarItems { get; }
			public bool CompactInterface { get; }
			public double OverlayLabelScale { get; }
			public bool ShowPinnedMeasurements { get; }
			public bool ShowSafetyChecklist { get; }
			public bool ShowMachinePanel { get; }
			public SelectionHandleSizeMode HandleSize { get; }
		}

		private sealed class InverseWorkspaceZoomConverter : IValueConverter
		{
			#region Public methods

			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				const double DefaultWorkspaceZoom = 1.0;
				// A non-double value, NaN or infinity falls back to a zoom of 1.0.
				double workspaceZoom = value is double zoom && double.IsFinite(zoom) ? zoom : DefaultWorkspaceZoom;
				// Flooring the zoom at 0.05 caps the result at 20 and avoids division by zero or
				// by a negative. Zoom 4 gives 0.25, and zoom 0 or -2 gives 20.
				return 1.0 / Math.Max(0.05, workspaceZoom);
			}

			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{
				// DoNothing leaves the binding source untouched, so this converter works one way
				// only.
				return System.Windows.Data.Binding.DoNothing;
			}

			#endregion
		}

		private sealed class CurvedRectangleLiveDragLayout
		{
			/// <summary>
			/// Init-only properties, so a layout is fixed once it is created.
			/// </summary>
			public double CanvasOffsetX { get; init; }
			public double CanvasOffsetY { get; init; }
			public double Width { get; init; }
			public double Height { get; init; }
		}

		private sealed class CurvedTextGlyphPrototype
		{
			/// <summary>
			/// Defaults to Geometry.Empty, so a glyph created without an outline draws nothing
			/// instead of holding null.
			/// </summary>
			public Geometry Geometry { get; init; } = Geometry.Empty;
			public double NaturalStartX { get; init; }
			public double Advance { get; init; }
			public double Baseline { get; init; }
			public int LineIndex { get; init; }
			public int ElementIndex { get; init; }
		}

		private sealed class CurvedTextGlyphPreparation
		{
			/// <summary>
			/// Defaults to an empty array, so a preparation created without glyphs enumerates as
			/// empty.
			/// </summary>
			public IReadOnlyList<CurvedTextGlyphPrototype> Glyphs { get; init; } = Array.Empty<CurvedTextGlyphPrototype>();
		}

		private readonly struct CadSnapResult
		{
			public CadSnapResult(WpfPoint point, CadSnapKind kind, double distance)
			{
				Point = point;
				Kind = kind;
				Distance = distance;
			}

			public WpfPoint Point { get; }
			public CadSnapKind Kind { get; }
			public double Distance { get; }
			/// <summary>
			/// True for every kind except None. Point and Distance are stored whether or not a snap
			/// happened.
			/// </summary>
			public bool IsSnapped => Kind != CadSnapKind.None;
		}

		private sealed class LaserJobSimulationSegment
		{
			public WpfPoint Start { get; init; }
			public WpfPoint End { get; init; }
			public OperationKind Operation { get; init; }
			public bool IsTravel { get; init; }
			public bool IsRaster { get; init; }
			public double RasterLineSpacingMm { get; init; }
			public double DurationSeconds { get; init; }
			public double LengthMm { get; init; }
			public int PassNumber { get; init; }
			/// <summary>
			/// Unless set, a segment counts as laser-on at 100 percent power.
			/// </summary>
			public bool IsLaserOn { get; init; } = true;
			public double LaserPowerPercent { get; init; } = 100.0;
			public string Label { get; init; } = string.Empty;
		}

		private sealed class LaserJobSimulationPathLayer : FrameworkElement
		{
			/// <summary>
			/// Number of pending lines drawn into one DrawingVisual before a new visual is started.
			/// </summary>
			private const int LinesPerVisualBatch = 512;

			private readonly VisualCollection _visuals;
			private DrawingVisual _activeVisual;
			private readonly List<(WpfPoint Start, WpfPoint End, WpfPen Pen)> _pendingLines = new();

			public LaserJobSimulationPathLayer()
			{
				// Passing this as the parent attaches each added visual to the layer's visual
				// tree. VisualChildrenCount and GetVisualChild expose them to WPF for rendering.
				_visuals = new VisualCollection(this);
				_activeVisual = new DrawingVisual();
				_visuals.Add(_activeVisual);
				// Lets mouse input pass through the drawn path to whatever lies beneath.
				IsHitTestVisible = false;
			}

			protected override int VisualChildrenCount => _visuals?.Count ?? 0;

			protected override Visual GetVisualChild(int index)
			{
				if (_visuals == null || index < 0 || index >= _visuals.Count)
				{
					throw new ArgumentOutOfRangeException(nameof(index));
				}

				return _visuals[index];
			}

			public void Clear()
			{
				// Drops both the pending lines and every finished batch, then creates a fresh
				// active visual so AddLine and Refresh always have a target.
				_pendingLines.Clear();
				_visuals.Clear();
				_activeVisual = new DrawingVisual();
				_visuals.Add(_activeVisual);
			}

			public void AddLine(WpfPoint start, WpfPoint end, WpfPen pen)
			{
				// Lines are not shown when added. They appear when a batch fills or Refresh runs.
				// With 1000 lines, the first 512 are committed on the 512th call, and the other
				// 488 stay invisible until Refresh.
				_pendingLines.Add((start, end, pen));
				if (_pendingLines.Count >= LinesPerVisualBatch)
				{
					CommitCurrentBatch();
				}
			}

			public void Refresh()
			{
				// Redraws all currently pending lines into the active visual. Calling it
				// repeatedly redraws the whole pending set each time.
				RedrawActiveVisual();
			}

			private void CommitCurrentBatch()
			{
				if (_pendingLines.Count == 0)
				{
					return;
				}

				// Draws before clearing. Clearing first would leave the batch's visual empty.
				RedrawActiveVisual();
				_pendingLines.Clear();
				// The old visual keeps its drawing as a finished batch, and new lines go into this
				// one.
				_activeVisual = new DrawingVisual();
				_visuals.Add(_activeVisual);
			}

			private void RedrawActiveVisual()
			{
				using DrawingContext context = _activeVisual.RenderOpen();
				foreach ((WpfPoint start, WpfPoint end, WpfPen pen) in _pendingLines)
				{
					context.DrawLine(pen, start, end);
				}
			}
		}

		private sealed class ShortcutBindingConfiguration
		{
			public string CommandId { get; set; } = string.Empty;
			public string PrimaryGesture { get; set; } = string.Empty;
			public string SecondaryGesture { get; set; } = string.Empty;
			public bool IsEnabled { get; set; } = true;

			public ShortcutBindingConfiguration Clone()
			{
				// Returns a new instance holding the same four values, so an edited copy leaves
				// the original unchanged.
				return new ShortcutBindingConfiguration
				{
					CommandId = CommandId,
					PrimaryGesture = PrimaryGesture,
					SecondaryGesture = SecondaryGesture,
					IsEnabled = IsEnabled
				};
			}
		}

		private sealed class ShortcutCommandDefinition
		{
			public ShortcutCommandDefinition(
				string id,
				string category,
				string title,
				string primaryGesture = "",
				string secondaryGesture = "",
				bool requiresModifier = false)
			{
				// Gestures default to empty strings when the caller gives none.
				Id = id;
				SourceCategory = category;
				SourceTitle = title;
				DefaultPrimaryGesture = primaryGesture;
				DefaultSecondaryGesture = secondaryGesture;
				RequiresModifier = requiresModifier;
			}

			public string Id { get; }
			private string SourceCategory { get; }
			private string SourceTitle { get; }
			/// <summary>
			/// Category and Title are translated through Loc.T on every read, from the untranslated
			/// source strings stored at construction.
			/// </summary>
			public string Category => Loc.T(SourceCategory);
			public string Title => Loc.T(SourceTitle);
			public string DefaultPrimaryGesture { get; }
			public string DefaultSecondaryGesture { get; }
			public bool RequiresModifier { get; }
		}

		private readonly struct ParsedShortcutGesture
		{
			public ParsedShortcutGesture(Key key, ModifierKeys modifiers)
			{
				Key = key;
				Modifiers = modifiers;
			}

			public Key Key { get; }
			public ModifierKeys Modifiers { get; }
		}

		private sealed partial class ShortcutSettingsEditor
		{
			/// <summary>
			/// The owner window and styling brushes are readonly, so they cannot be replaced once
			/// the editor is constructed.
			/// </summary>
			private readonly Window _owner;
			private readonly Brush _panelBackground;
			private readonly Brush _panelBorder;
			private readonly Brush _primaryForeground;
			private readonly Brush _subtleForeground;
			private readonly Brush _inputBackground;
			private readonly Brush _inputForeground;
			private readonly Brush _accentBackground;
			private readonly Brush _buttonBackground;
			private readonly System.Windows.Controls.TextBox _searchBox;
		}
	}
}
