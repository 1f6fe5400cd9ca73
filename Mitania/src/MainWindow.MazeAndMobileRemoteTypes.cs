/*
 * Declares nested value records and mutable holder classes that the rest of MainWindow can use for
 * maze divider layout and dense sheet packing, mobile remote commands and their payloads, and
 * raster image tracing. Most types are plain property bags whose initializers set their defaults.
 * Only two members hold logic. MobileRemoteCommandDefinition.BuildState turns a command definition
 * into a localized state snapshot by calling its delegates at that moment. The LongEdge
 * constructor puts its two endpoints in a fixed order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using System.Transactions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Xml.Linq;
using Cv2 = OpenCvSharp.Cv2;
using Mat = OpenCvSharp.Mat;
using MatType = OpenCvSharp.MatType;
using Microsoft.Win32;
using SkiaSharp;
using Mitania.LiveCanvas;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using UserControl = System.Windows.Controls.UserControl;
using SketchPoint = System.Windows.Point;
using VectorPoint = System.Windows.Vector;
using WindowsCursor = System.Windows.Input.Cursor;
using WpfCursors = System.Windows.Input.Cursors;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Pairs a grid cell with a row and column offset; as a readonly record struct it compares
        /// by value, so two steps with the same four numbers are equal and can serve as set members
        /// or dictionary keys.
        /// </summary>
        private readonly record struct MazeCellStep(
            int Row,
            int Column,
            int DeltaRow,
            int DeltaColumn);

        /// <summary>
        /// Holds a horizontal span from Left to Right tagged with a kind; nothing here checks that
        /// Left is not greater than Right.
        /// </summary>
        private readonly record struct MazeBottomFeature(
            double Left,
            double Right,
            MazeBottomFeatureKind Kind);

        /// <summary>
        /// Every flag starts false. ReceiverSocketPositions starts empty and has only a getter, so
        /// callers can add positions but cannot swap in another list.
        /// </summary>
        private sealed class MazeRunJointPlan
        {
            public bool StartSideTab { get; set; }
            public bool EndSideTab { get; set; }
            public bool StartInternalTab { get; set; }
            public bool EndInternalTab { get; set; }
            public bool StartReceiverExtension { get; set; }
            public bool EndReceiverExtension { get; set; }

            public List<double> ReceiverSocketPositions { get; } = [];
        }

        private readonly record struct MazeGeneratedDividerPart(
            WorkspaceItem Item,
            double BodyStartOffset,
            double PhysicalStart,
            double PhysicalEnd);

        /// <summary>
        /// Sheet is init-only and defaults to a fresh VirtualWorkspaceSheet. FreeRectangles starts
        /// empty and is getter-only, so it is filled in place.
        /// </summary>
        private sealed class MazeDensePackingSheet
        {
            public VirtualWorkspaceSheet Sheet { get; init; } = new();
            public List<Rect> FreeRectangles { get; } = [];
        }

        /// <summary>
        /// Id, Category, Label and Icon are required and must be set in the object initializer. If
        /// the delegates are left out, the command is enabled, inactive and does nothing when
        /// executed.
        /// </summary>
        private sealed class MobileRemoteCommandDefinition
        {
            public required string Id { get; init; }
            public required string Category { get; init; }
            public required string Label { get; init; }
            public required string Icon { get; init; }
            public string Description { get; init; } = string.Empty;
            public Func<bool> IsEnabled { get; init; } = () => true;
            public Func<bool> IsActive { get; init; } = () => false;
            public Action Execute { get; init; } = () => { };
            public bool Danger { get; init; }
            public bool RequiresHold { get; init; }

            /// <summary>
            /// Builds a new snapshot on each call and invokes IsEnabled and IsActive each time, so
            /// Enabled and Active reflect the moment of the call. Category, Label and Description
            /// go through Loc.T, while Id and Icon pass through unchanged.
            /// </summary>
            public LiveCanvasRemoteCommandState BuildState()
            {
                return new LiveCanvasRemoteCommandState
                {
                    Id = Id,
                    Category = Loc.T(Category),
                    Label = Loc.T(Label),
                    Icon = Icon,
                    Description = Loc.T(Description),
                    Enabled = IsEnabled(),
                    Active = IsActive(),
                    Danger = Danger,
                    RequiresHold = RequiresHold
                };
            }
        }

        /// <summary>
        /// Unset fields keep these defaults: Operation "cut", Passes 1, numeric settings 0 and
        /// AirAssist false.
        /// </summary>
        private sealed class MobileRemoteLayerUpdate
        {
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Operation { get; set; } = "cut";
            public double PowerPercent { get; set; }
            public double WorkSpeed { get; set; }
            public int Passes { get; set; } = 1;
            public double KerfOffset { get; set; }
            public bool AirAssist { get; set; }
        }

        /// <summary>
        /// Every setting is nullable, so a missing value can be told apart from an explicit zero or
        /// false.
        /// </summary>
        private sealed class MobileRemoteLayerFillUpdate
        {
            public string Id { get; set; } = string.Empty;
            public double? Spacing { get; set; }
            public double? Angle { get; set; }
            public bool? CrossHatch { get; set; }
            public bool? SmartTraversal { get; set; }
        }

        /// <summary>
        /// FontSize defaults to 18 and Rotation to 0. X and Y are nullable, so a payload without a
        /// position differs from one placed at 0,0.
        /// </summary>
        private sealed class MobileRemoteVoiceTextPayload
        {
            public string Text { get; set; } = string.Empty;
            public double FontSize { get; set; } = 18d;
            public double Rotation { get; set; }
            public string LayerId { get; set; } = string.Empty;
            public double? X { get; set; }
            public double? Y { get; set; }
        }

        private sealed class MobileRemoteVoiceTargetLayerPayload
        {
            public bool All { get; set; }
            public string Type { get; set; } = string.Empty;
            public string LayerId { get; set; } = string.Empty;
        }

        private sealed class MobileRemoteVoiceTargetResizePayload
        {
            public bool All { get; set; }
            public string Type { get; set; } = string.Empty;
            public double Width { get; set; }
            public double Height { get; set; }
        }

        /// <summary>
        /// Strings default to empty and numbers and Flag to zero or false. The code here gives the
        /// generic Value1 to Value3, Count, Flag, Text and Ordinal fields no fixed meaning.
        /// </summary>
        private sealed class MobileRemoteVoiceShapeWorkflowPayload
        {
            public string Action { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public bool UseSelection { get; set; }
            public bool All { get; set; }
            public string FilterLayerId { get; set; } = string.Empty;
            public string DestinationLayerId { get; set; } = string.Empty;
            public string Direction { get; set; } = string.Empty;
            public string Mode { get; set; } = string.Empty;
            public double Value1 { get; set; }
            public double Value2 { get; set; }
            public double Value3 { get; set; }
            public int Count { get; set; }
            public bool Flag { get; set; }
            public string Text { get; set; } = string.Empty;
            public int Ordinal { get; set; }
        }

        /// <summary>
        /// Record equality compares Gray and Bgra by array reference, not by content, and nothing
        /// here ties their lengths to Width and Height.
        /// </summary>
        private readonly record struct RasterTraceImage(
            int Width,
            int Height,
            byte[] Gray,
            byte[] Bgra);

        /// <summary>
        /// Integer point with value equality, used as the endpoint type of LongEdge.
        /// </summary>
        private readonly record struct LongPoint(int X, int Y);

        private readonly record struct LongEdge
        {
            public LongPoint A { get; }
            public LongPoint B { get; }
            public LongEdge(LongPoint first, LongPoint second)
            {
                // Orders the endpoints by X and then by Y, so A is never after B. For example,
                // (3,1)-(1,5) and (1,5)-(3,1) both store A=(1,5) and B=(3,1) and therefore compare
                // equal as undirected edges. If both points are identical, the flag is false and A
                // takes first.
                bool firstAfterSecond = first.X > second.X
                    || (first.X == second.X && first.Y > second.Y);
                A = firstAfterSecond ? second : first;
                B = firstAfterSecond ? first : second;
            }
        }

        private sealed class TracedPolyline
        {
            /// <summary>
            /// Stores the given list itself rather than a copy, so later changes the caller makes
            /// to that list show through Points.
            /// </summary>
            public TracedPolyline(bool isClosed, List<SketchPoint> points)
            {
                IsClosed = isClosed;
                Points = points;
            }

            public bool IsClosed { get; }
            public List<SketchPoint> Points { get; }
        }

        private sealed partial class ImageTraceOptions
        {
            /// <summary>
            /// Defaults: Contour mode, Otsu automatic thresholding, details included, background
            /// removed, holes kept and one morphological open iteration. Brightness, smoothing,
            /// stroke offset, invert, low-quality mode and raster output mode keep their zero or
            /// false default.
            /// </summary>
            public ImageTraceMode Mode { get; set; } = ImageTraceMode.Contour;

            public ImageThresholdMode ThresholdMode { get; set; } = ImageThresholdMode.AutoOtsu;

            public double Brightness { get; set; }

            public bool IncludeDetails { get; set; } = true;

            public bool Invert { get; set; }

            public bool RemoveBackground { get; set; } = true;

            public bool LowQualityContourMode { get; set; }

            public double BezierSmoothStrength { get; set; }

            public int StrokeWidthOffsetPixels { get; set; }

            public bool KeepHoles { get; set; } = true;

            public int MorphOpenIterations { get; set; } = 1;

            public ImageTraceRasterOutputMode RasterOutputMode { get; set; }
        }
    }
}
