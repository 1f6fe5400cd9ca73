/*
 * Provides the MainWindow pieces behind the image trace studio. It maps trace options onto the
 * engine's mode and supplies a centerline preset. It also builds the styled controls for the
 * studio dialog and renders a preview bitmap of a trace result over its source image.
 * TraceSelectedImage_Click runs the whole command: it checks the selection, shows the dialog, and
 * traces (with optional background removal) on a worker thread. Back on the UI thread it records
 * undo, assigns layers, replaces or updates the source image and adds the new items. The
 * _imageTraceInProgress flag and the button fields are shared state, and SetImageTraceBusyState
 * switches them on and off around the work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using Mitania.Licensing;
using Mitania.ImageTracing;
using Mitania.Localization;
using Forms = System.Windows.Forms;
using MediaColor = System.Windows.Media.Color;
using MediaMatrix = System.Windows.Media.Matrix;
using MediaPen = System.Windows.Media.Pen;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;
using TextDataFormat = System.Windows.TextDataFormat;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using Microsoft.Win32;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only Outline, Centerline and SilhouetteDetails get their own engine mode; every other
        /// option mode falls through to the engine's Silhouette mode.
        /// </summary>
        private static Mitania.ImageTracing.ImageTraceMode ResolveTraceStudioEngineMode(ImageTraceOptions options) => options.Mode switch
        {
            ImageTraceMode.Outline => Mitania.ImageTracing.ImageTraceMode.LineArt,
            ImageTraceMode.Centerline => Mitania.ImageTracing.ImageTraceMode.TechnicalCenterline,
            ImageTraceMode.SilhouetteDetails => Mitania.ImageTracing.ImageTraceMode.SilhouetteWithDetails,
            _ => Mitania.ImageTracing.ImageTraceMode.Silhouette
        };
        /// <summary>
        /// Fixed preset for centerline tracing: adaptive threshold, no blur, holes dropped, the
        /// original image kept, the result set to an engrave operation and no raster output.
        /// </summary>
        private static ImageTraceOptions CreateCenterlineImageTraceOptions() => new()
        {
            Mode = ImageTraceMode.Centerline,
            ThresholdMode = ImageThresholdMode.Adaptive,
            ManualThreshold = 160,
            BlurPasses = 0,
            MinFeaturePixels = 8,
            SimplifyTolerancePx = 0.7,
            Contrast = 1.12,
            Gamma = 1.0,
            CloseGaps = true,
            KeepHoles = false,
            PreferLargestContour = false,
            TargetResolution = 1800,
            KeepOriginalImage = true,
            BezierSmoothStrength = 46,
            ResultOperation = OperationKind.Engrave,
            RasterOutputMode = ImageTraceRasterOutputMode.None
        };
        /// <summary>
        /// Traced paths go on the layer of their operation, created when missing, so a trace never
        /// points at a layer that does not exist. Detached items keep no layer.
        /// </summary>
        private void PrepareImageTraceOutputLayers(IReadOnlyList<WorkspaceItem> items)
        {
            foreach (WorkspaceItem item in items)
            {
                // The lookup only runs when the id is non-blank, because of short-circuiting. A
                // blank id or one that names no existing layer gets the layer returned for the
                // item's operation.
                if (!item.IsLayerDetached && (string.IsNullOrWhiteSpace(item.LayerId) || GetLayerById(item.LayerId) == null))
                {
                    item.LayerId = EnsureWorkspaceLayerForOperation(item.Operation).Id;
                }
            }
        }

        /// <summary>
        /// This factory and the two below pass their text through Loc.T, so callers hand in the
        /// untranslated source text and each control shows the localized form.
        /// </summary>
        private static TextBlock CreateTraceStudioSectionTitle(string text) => new()
        {
            Text = Loc.T(text),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Margin = new Thickness(0, 8, 0, 8),
            Foreground = Brushes.White
        };

        private static Button CreateTraceStudioPresetButton(string text) => new()
        {
            Content = Loc.T(text),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 6, 6),
            MinWidth = 78,
            Cursor = Cursors.Hand
        };

        private static CheckBox CreateTraceStudioCheckBox(string text, bool isChecked) => new()
        {
            Content = Loc.T(text),
            IsChecked = isChecked,
            Margin = new Thickness(0, 5, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White
        };

        /// <summary>
        /// Builds a two-row grid: the label sits top-left, the formatted value sits in an
        /// auto-width column top-right, and the slider spans both columns below. The slider and
        /// value block are returned with the row so callers can read the value or hook further
        /// handlers.
        /// </summary>
        private static (FrameworkElement Row, Slider Control, TextBlock Value) CreateTraceStudioSliderRow(string label, double minimum, double maximum, double value, Func<double, string> formatter)
        {
            var grid = new Grid { Margin = new Thickness(0, 7, 0, 0) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labelBlock = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = new SolidColorBrush(MediaColor.FromRgb(210, 216, 226)),
                FontSize = 11.5
            };
            grid.Children.Add(labelBlock);

            var valueBlock = new TextBlock
            {
                Text = formatter(value),
                Foreground = new SolidColorBrush(MediaColor.FromRgb(156, 204, 255)),
                FontSize = 11.5,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(valueBlock, 1);
            grid.Children.Add(valueBlock);

            var slider = new Slider
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = value,
                Margin = new Thickness(0, 2, 0, 0),
                IsSnapToTickEnabled = false
            };
            Grid.SetRow(slider, 1);
            Grid.SetColumnSpan(slider, 2);
            grid.Children.Add(slider);
            // The handler is attached after Value is set in the initializer, so the initial value
            // never raises it. That is why valueBlock gets formatter(value) when it is created;
            // after that every slider move reformats the text.
            slider.ValueChanged += (_, _) => valueBlock.Text = formatter(slider.Value);

            return (grid, slider, valueBlock);
        }

        /// <summary>
        /// Legend entry: a 16×3 rounded colour bar followed by a localized label, laid out
        /// horizontally with a 16 px gap after it.
        /// </summary>
        private static FrameworkElement CreateTraceStudioLegendItem(MediaColor color, string text)
        {
            var panel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(new Border
            {
                Width = 16,
                Height = 3,
                Background = new SolidColorBrush(color),
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 6, 0)
            });
            panel.Children.Add(new TextBlock
            {
                Text = Loc.T(text),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(MediaColor.FromRgb(190, 198, 210)),
                FontSize = 11.5
            });
            return panel;
        }

        /// <summary>
        /// Raises the value to at least 3 and bumps even numbers up by one. For example, 1 gives 3,
        /// 4 gives 5 and 7 stays 7.
        /// </summary>
        private static int MakeOdd(int value)
        {
            value = Math.Max(3, value);
            return value % 2 == 0 ? value + 1 : value;
        }

        /// <summary>
        /// Scales the source so its longer side is at most 1100 px and never enlarges it. A
        /// 2200×1000 image gives scale 0.5 and a 1100×500 preview, while 800×600 stays at scale 1.
        /// Layers are drawn in order: checkerboard, the source at the chosen opacity, translucent
        /// filled regions, stroked paths, then optional node dots.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource RenderImageTraceStudioPreview(System.Windows.Media.Imaging.BitmapSource source, ImageTraceResult result, double imageOpacity, bool showNodes, double smoothnessStrength)
        {
            var scale = Math.Min(1.0, 1100.0 / Math.Max(source.PixelWidth, source.PixelHeight));
            var width = Math.Max(1, (int)Math.Round(source.PixelWidth * scale));
            var height = Math.Max(1, (int)Math.Round(source.PixelHeight * scale));
            var rect = new Rect(0, 0, width, height);

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawRectangle(new SolidColorBrush(MediaColor.FromRgb(37, 41, 49)), null, rect);
                var gridBrush = new SolidColorBrush(MediaColor.FromRgb(47, 52, 61));
                // Checkerboard of 20 px cells where only cells whose column plus row index is even
                // get the lighter brush. Edge cells are clipped, so a 510 px width ends with a 10
                // px cell at x=500.
                for (var y = 0; y < height; y += 20)
                {
                    for (var x = 0; x < width; x += 20)
                    {
                        if ((x / 20 + y / 20) % 2 == 0)
                        {
                            context.DrawRectangle(gridBrush, null, new Rect(x, y, Math.Min(20, width - x), Math.Min(20, height - y)));
                        }
                    }
                }

                // An opacity at or below 0.001 skips the image entirely. Otherwise the opacity is
                // clamped to 0..1, and the Pop undoes PushOpacity so later drawing is opaque.
                if (imageOpacity > 0.001)
                {
                    context.PushOpacity(Math.Clamp(imageOpacity, 0.0, 1.0));
                    context.DrawImage(source, rect);
                    context.Pop();
                }

                // Factors mapping trace coordinates (result source pixels) onto preview pixels.
                // For example, SourceWidth 2200 with a preview width of 1100 gives sx = 0.5. The
                // Max(1, …) keeps a zero size from dividing by zero.
                var sx = (double)width / Math.Max(1, result.SourceWidth);
                var sy = (double)height / Math.Max(1, result.SourceHeight);
                var shapeLineThickness = 0.34;
                // Filled-region paths sharing a FillGroupId become one geometry, added outer-first
                // by HierarchyDepth. With the EvenOdd rule a contour nested inside another is
                // drawn as a hole.
                var filledShapeRegions = result.Paths
                    .Where(path => path.Semantic == PathSemantic.FilledRegion)
                    .GroupBy(path => path.FillGroupId);
                foreach (var shape in filledShapeRegions)
                {
                    var geometry = new System.Windows.Media.StreamGeometry
                    {
                        FillRule = System.Windows.Media.FillRule.EvenOdd
                    };
                    using (var geometryContext = geometry.Open())
                    {
                        foreach (var path in shape.OrderBy(path => path.HierarchyDepth))
                        {
                            // Fewer than three points enclose no area, so such contours are left
                            // out of the shape.
                            if (path.Points.Count < 3)
                            {
                                continue;
                            }

                            var first = path.Points[0];
                            geometryContext.BeginFigure(new Point(first.X * sx, first.Y * sy), true, true);
                            geometryContext.PolyLineTo(path.Points.Skip(1).Select(point => new Point(point.X * sx, point.Y * sy)).ToList(), true, false);
                        }
                    }

                    geometry.Freeze();
                    var fill = System.Windows.Media.Color.FromRgb(192, 132, 252);
                    var stroke = System.Windows.Media.Color.FromRgb(192, 132, 252);
                    // Fill uses alpha 118 of 255 for a translucent purple, and the outline uses
                    // the same colour at full opacity with the thin 0.34 px pen.
                    context.DrawGeometry(
                        new SolidColorBrush(System.Windows.Media.Color.FromArgb(118, fill.R, fill.G, fill.B)),
                        new MediaPen(new SolidColorBrush(stroke), shapeLineThickness),
                        geometry);
                }

                // Second pass strokes every non-filled path, unfilled. A closed path needs at
                // least 3 points and an open one at least 2; anything shorter is skipped, which
                // keeps screenPoints[0] below always valid.
                foreach (var path in result.Paths)
                {
                    if (path.Semantic == PathSemantic.FilledRegion || path.Points.Count < (path.Closed ? 3 : 2))
                    {
                        continue;
                    }

                    var color = System.Windows.Media.Color.FromRgb(22, 163, 255);
                    var geometry = new System.Windows.Media.StreamGeometry();
                    using (var geometryContext = geometry.Open())
                    {
                        var screenPoints = path.Points.Select(point => new Point(point.X * sx, point.Y * sy)).ToList();
                        var effectiveSmoothness = path.Semantic == PathSemantic.FilledRegion ? 0.0 : Math.Clamp(smoothnessStrength, 0.0, 100.0);
                        // Precedence: the engine's own Bezier segments are used first. Next comes
                        // smoothing of the point list when the clamped strength is above 0.001,
                        // and otherwise a straight polyline. Each figure is unfilled and closed
                        // only when the path is.
                        if (path.BezierSegments.Count > 0)
                        {
                            var first = path.BezierSegments[0];
                            geometryContext.BeginFigure(new Point(first.Start.X * sx, first.Start.Y * sy), false, path.Closed);
                            foreach (var segment in path.BezierSegments)
                            {
                                geometryContext.BezierTo(
                                    new Point(segment.Control1.X * sx, segment.Control1.Y * sy),
                                    new Point(segment.Control2.X * sx, segment.Control2.Y * sy),
                                    new Point(segment.End.X * sx, segment.End.Y * sy),
                                    isStroked: true,
                                    isSmoothJoin: false);
                            }
                        }
                        else if (effectiveSmoothness > 0.001)
                        {
                            var continuousSegments = BuildContinuousTraceBezierSegments(
                                BuildTraceBezierGuidePoints(screenPoints, path.Closed, effectiveSmoothness),
                                path.Closed,
                                effectiveSmoothness);
                            // When the smoothing helpers return no segments, the path is still
                            // drawn, as a plain polyline.
                            if (continuousSegments.Count > 0)
                            {
                                geometryContext.BeginFigure(continuousSegments[0].Start, false, path.Closed);
                                foreach (var segment in continuousSegments)
                                {
                                    geometryContext.BezierTo(segment.Control1, segment.Control2, segment.End, isStroked: true, isSmoothJoin: false);
                                }
                            }
                            else
                            {
                                geometryContext.BeginFigure(screenPoints[0], false, path.Closed);
                                geometryContext.PolyLineTo(screenPoints.Skip(1).ToList(), true, false);
                            }
                        }
                        else
                        {
                            geometryContext.BeginFigure(screenPoints[0], false, path.Closed);
                            geometryContext.PolyLineTo(screenPoints.Skip(1).ToList(), true, false);
                        }
                    }

                    geometry.Freeze();
                    context.DrawGeometry(null, new MediaPen(new SolidColorBrush(color), shapeLineThickness), geometry);

                    // Dots are thinned to a stride of count/900 using integer division. 2700
                    // points gives step 3 and 900 dots, while anything under 1800 gives step 1 and
                    // a dot on every node. The radius never drops below 1 px.
                    if (showNodes)
                    {
                        var brush = new SolidColorBrush(color);
                        var radius = Math.Max(1.0, 1.6 * scale);
                        if (path.BezierSegments.Count > 0)
                        {
                            var step = Math.Max(1, path.BezierSegments.Count / 900);
                            for (var i = 0; i < path.BezierSegments.Count; i += step)
                            {
                                var point = path.BezierSegments[i].Start;
                                context.DrawEllipse(brush, null, new Point(point.X * sx, point.Y * sy), radius, radius);
                            }
                        }
                        else
                        {
                            var step = Math.Max(1, path.Points.Count / 900);
                            for (var i = 0; i < path.Points.Count; i += step)
                            {
                                var point = path.Points[i];
                                context.DrawEllipse(brush, null, new Point(point.X * sx, point.Y * sy), radius, radius);
                            }
                        }
                    }
                }
            }

            System.Windows.Media.RenderOptions.SetBitmapScalingMode(visual, System.Windows.Media.BitmapScalingMode.HighQuality);

            // Rendering at twice the pixel size with 192 DPI keeps the DIP size equal to
            // width×height, so the drawing coordinates above still fit while the pixel density
            // doubles. Freezing makes the bitmap immutable so it can be handed around freely.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width * 2, height * 2, 192, 192, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Creates the trace button only once: it returns when the image panel is missing or the
        /// button already exists. The button starts collapsed, its Click goes to
        /// EditSelectedImage_Click, and _rasterEngraveButton is cleared so the busy-state update
        /// skips it.
        /// </summary>
        private void EnsureImageTracingUi()
        {
            if (ImagePathPanel is null || _traceImageButton is not null)
            {
                return;
            }

            _traceImageButton = MakeButton("Immagine / Raster / Traccia", true);
            _traceImageButton.Margin = new Thickness(0, 8, 0, 0);
            _traceImageButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            _traceImageButton.Visibility = Visibility.Collapsed;
            _traceImageButton.Click += EditSelectedImage_Click;
            ImagePathPanel.Children.Add(_traceImageButton);

            _rasterEngraveButton = null;
        }

        /// <summary>
        /// Checks run in order: feature availability, a trace already running, a valid raster
        /// selection, the file still on disk, then the dialog. Any failed check returns before the
        /// busy state is touched.
        /// </summary>
        private async void TraceSelectedImage_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAvailable(ProductFeature.ImageTracing, "Studio tracciamento vettoriale"))
            {
                return;
            }

            // Re-entry guard. No await lies between this check and setting the flag, so a second
            // click while a trace runs returns here.
            if (_imageTraceInProgress)
            {
                return;
            }

            if (_selectedItem is null || _selectedItem.Kind != WorkspaceItemKind.Image || _selectedItem.IsSvgPlaceholder || string.IsNullOrWhiteSpace(_selectedItem.ImagePath))
            {
                UpdateStatus("Seleziona prima un'immagine raster valida da tracciare.");
                return;
            }

            // The chosen item is held in a local so that selection changes during the await do not
            // change which image gets replaced or updated.
            var sourceImage = _selectedItem;
            if (!File.Exists(sourceImage.ImagePath))
            {
                LocalizedMessageBox.Show(this, "Il file immagine selezionato non esiste più sul disco.", "Traccia immagine", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ShowImageTraceDialog(sourceImage, out var options))
            {
                UpdateStatus("Tracciamento immagine annullato.");
                return;
            }

            try
            {
                _imageTraceInProgress = true;
                SetImageTraceBusyState(true);
                Mouse.OverrideCursor = Cursors.Wait;
                UpdateStatus("Tracciamento immagine in corso... il lavoro pesante gira fuori dal thread UI, che è sempre meglio di vedere tutto congelato come un fossile WPF.");

                // Yielding at Background priority lets WPF paint the wait cursor and the busy
                // button text before the heavy work starts.
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                // Tracing runs on a pool thread. Background removal also runs there, but only when
                // the trace produced items and the options ask for both RemoveBackground and
                // KeepOriginalImage. Both results come back together as a tuple.
                var traceWork = await Task.Run(() =>
                {
                    var traced = ExecuteImageTraceWithIsolatedEngine(sourceImage, options);
                    var backgroundRemovedPath = traced.Count > 0 && options.RemoveBackground && options.KeepOriginalImage
                        ? CreateBackgroundRemovedTraceImage(sourceImage.ImagePath, options.BackgroundTolerance)
                        : null;
                    return (Traced: traced, BackgroundRemovedPath: backgroundRemovedPath);
                });
                var created = traceWork.Traced;
                var backgroundRemovedPath = traceWork.BackgroundRemovedPath;

                // Returning here still passes through finally, so the flag, button and cursor are
                // restored.
                if (created.Count == 0)
                {
                    LocalizedMessageBox.Show(this, "Nessun tracciato utile generato da questa immagine.", "Traccia immagine", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The undo snapshot is taken only after output is known to exist and before any
                // workspace change, so one undo restores the pre-trace state.
                SaveStateForUndo("TraceSelectedImage_Click");
                PrepareImageTraceOutputLayers(created);

                // Without KeepOriginalImage the source item is removed. When it is kept and a
                // background-removed file was saved, that file replaces the item's image.
                if (!options.KeepOriginalImage)
                {
                    RemoveWorkspaceItem(sourceImage, false);
                }
                else if (!string.IsNullOrWhiteSpace(backgroundRemovedPath))
                {
                    ApplyBackgroundRemovedTraceImage(sourceImage, backgroundRemovedPath);
                }

                foreach (var item in created)
                {
                    AddWorkspaceItem(item);
                }

                // The last created item ends up selected.
                SelectItem(created.Last());
                UpdateStatus(Loc.F("Dynamic.119", $"Tracciamento completato: {created.Count} tracciati generati ({options.ModeLabel})."));
            }
            catch (Exception ex)
            {
                // Any exception from the worker surfaces at the await and is reported here with
                // its message. The finally block still clears the busy state.
                LocalizedMessageBox.Show(this, Loc.F("Dynamic.120", $"Errore durante il tracciamento dell'immagine:\n{ex.Message}"), "Traccia immagine", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _imageTraceInProgress = false;
                SetImageTraceBusyState(false);
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Toggles the trace button's enabled state and its localized busy or action label. The
        /// raster engrave button stays disabled while its own job runs, even after tracing ends.
        /// </summary>
        private void SetImageTraceBusyState(bool busy)
        {
            if (_traceImageButton is not null)
            {
                _traceImageButton.IsEnabled = !busy;
                _traceImageButton.Content = busy ? Loc.K("Trace.Busy") : Loc.K("Trace.Action");
            }

            if (_rasterEngraveButton is not null)
            {
                _rasterEngraveButton.IsEnabled = !busy && !_rasterEngraveInProgress;
            }
        }

        /// <summary>
        /// Runs on the worker thread from the trace command. It loads the source, removes the
        /// background with the given tolerance, and returns the path of the saved copy tagged
        /// "background_removed".
        /// </summary>
        private static string CreateBackgroundRemovedTraceImage(string sourcePath, double tolerance)
        {
            var source = LoadImportBitmapSource(sourcePath, 0);
            var removed = CreateBackgroundRemovedBitmap(source, tolerance);
            return SaveWorkspaceImageBitmap(sourcePath, removed, "background_removed");
        }

        /// <summary>
        /// OriginalImagePath is only set when it is blank or points at a missing file. Repeated
        /// removals therefore keep the first original instead of overwriting it with an
        /// intermediate image.
        /// </summary>
        private void ApplyBackgroundRemovedTraceImage(WorkspaceItem imageItem, string backgroundRemovedImagePath)
        {
            if (string.IsNullOrWhiteSpace(imageItem.OriginalImagePath) || !File.Exists(imageItem.OriginalImagePath))
            {
                imageItem.OriginalImagePath = imageItem.ImagePath;
            }

            imageItem.ImagePath = backgroundRemovedImagePath;
            imageItem.IsSvgPlaceholder = false;
            // Cached raster CAM data for this item id is dropped because the image behind it
            // changed. The visual, selection, operation panel and Skia render are refreshed
            // afterwards.
            InvalidateDeferredRasterCamCache(imageItem.Id);
            ApplyItemToVisual(imageItem);
            RefreshSelectionVisuals();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
        }
    }
}
