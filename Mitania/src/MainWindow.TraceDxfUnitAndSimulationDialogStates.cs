/*
 * Supports the main window's import and simulation dialogs. The image-trace dialog state turns its
 * controls into trace options and keeps a live vector preview. Control handlers call
 * QueuePreviewRefresh, which cancels any running preview and starts a timer. The timer tick runs
 * one worker that calls RefreshPreviewAsync for as long as requests keep arriving. Each refresh
 * bumps a shared version number so results from superseded runs are dropped. Smaller helpers
 * sample background pixels, map DXF content into millimetres at an insertion point, preview DXF
 * sizes for a chosen unit, and draw the laser simulation sheet with cached pens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Mitania.ImageTracing;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace Mitania
{
	public partial class MainWindow : Window, IComponentConnector, IStyleConnector
	{
		/// <summary>
		/// Grid spacing in mm for the simulation sheet, chosen from the larger machine side so a
		/// sheet shows about ten lines: 10 mm up to 100 mm, then 25, 50, 100 and 200 mm.
		/// </summary>
		private static double ChooseSimulationGridStep(double machineWidth, double machineHeight)
		{
			// Example: a 600 × 400 machine has a larger side of 600, which falls in the third
			// band, so the grid step is 50 mm.
			double maximumDimension = Math.Max(machineWidth, machineHeight);
			if (maximumDimension <= 100.0) return 10.0;
			if (maximumDimension <= 300.0) return 25.0;
			if (maximumDimension <= 700.0) return 50.0;
			if (maximumDimension <= 1400.0) return 100.0;
			return 200.0;
		}

		private sealed partial class ImageTraceDialogState
		{
			internal ImageTraceOptions BuildOptionsFromUi()
			{
				// Index 2 selects centerline tracing and index 1 selects silhouette with details;
				// any other index, including 0, traces the plain contour.
				bool isCenterline = ui.ModeCombo.SelectedIndex == 2;
				bool withDetails = ui.ModeCombo.SelectedIndex == 1;
				// Higher cleanup gives a smaller factor and a squared curve, so the minimum
				// feature size drops fast near full cleanup. At slider 65 the factor is 0.35,
				// giving 4 + 0.1225 × 92 ≈ 15 px and holes of 5 px. At slider 100 it gives 4 px,
				// and holes go to 2 px through the Max floor. At slider 0 it gives 96 px.
				double cleanupStrength = Math.Clamp(ui.MinFeatureSlider.Value, 0.0, 100.0);
				double featureFactor = (100.0 - cleanupStrength) / 100.0;
				int minFeaturePixels = Math.Max(4, (int)Math.Round(4.0 + featureFactor * featureFactor * 92.0));
				int minHolePixels = Math.Max(2, minFeaturePixels / 3);
				// Starts from the centerline or external base options, then overwrites every
				// tracing field below so the result depends only on the current controls.
				ImageTraceOptions imageTraceOptions = (isCenterline ? CreateCenterlineImageTraceOptions() : CreateExternalImageTraceOptions());
				imageTraceOptions.Mode = ((!isCenterline) ? ((!withDetails) ? ImageTraceMode.Contour : ImageTraceMode.SilhouetteDetails) : ImageTraceMode.Centerline);
				// Centerline output is engraved and outline output is cut.
				imageTraceOptions.ResultOperation = ((!isCenterline) ? OperationKind.Cut : OperationKind.Engrave);
				imageTraceOptions.IncludeDetails = withDetails;
				imageTraceOptions.KeepHoles = withDetails;
				imageTraceOptions.PreferLargestContour = false;
				imageTraceOptions.ThresholdMode = ImageThresholdMode.Manual;
				// The slider value is rounded and clamped to the 0–255 range of an 8-bit
				// threshold.
				imageTraceOptions.ManualThreshold = Math.Clamp((int)Math.Round(ui.ManualThresholdSlider.Value), 0, 255);
				imageTraceOptions.Brightness = 0.0;
				imageTraceOptions.Contrast = ((!isCenterline) ? 1.15 : 1.1);
				imageTraceOptions.Gamma = 1.0;
				imageTraceOptions.BlurPasses = ((!isCenterline) ? 1 : 0);
				imageTraceOptions.MinFeaturePixels = minFeaturePixels;
				imageTraceOptions.MinHoleAreaPixels = minHolePixels;
				imageTraceOptions.InternalDetailCleanupStrength = cleanupStrength;
				imageTraceOptions.SimplifyTolerancePx = ((!isCenterline) ? 0.8 : 0.7);
				imageTraceOptions.AdaptiveBlockSize = 31;
				imageTraceOptions.AdaptiveC = 7.0;
				imageTraceOptions.MorphOpenIterations = 0;
				imageTraceOptions.MorphCloseIterations = 1;
				imageTraceOptions.CloseGaps = true;
				imageTraceOptions.Invert = ui.InvertCheck.IsChecked == true;
				imageTraceOptions.RemoveBackground = ui.RemoveBackgroundCheck.IsChecked == true;
				// Low-quality contour mode is forced off in centerline mode whatever the checkbox
				// shows.
				imageTraceOptions.LowQualityContourMode = !isCenterline && ui.LowQualityContourCheck.IsChecked == true;
				imageTraceOptions.LowQualityContourStrength = ui.LowQualityContourStrengthSlider.Value;
				imageTraceOptions.OrderHolesFirst = withDetails;
				imageTraceOptions.UseAlphaAsForeground = true;
				// Uniform background detection follows the remove-background choice.
				imageTraceOptions.DetectUniformBackground = imageTraceOptions.RemoveBackground;
				imageTraceOptions.BackgroundTolerance = ui.BackgroundToleranceSlider.Value;
				imageTraceOptions.KeepOriginalImage = ui.KeepOriginalCheck.IsChecked == true;
				imageTraceOptions.RasterOutputMode = ImageTraceRasterOutputMode.None;
				imageTraceOptions.TargetResolution = 1800;
				imageTraceOptions.BezierSmoothStrength = ui.SmoothnessSlider.Value;
				return imageTraceOptions;
			}

			internal async Task RefreshPreviewAsync()
			{
				// Captures this run's version; any later call bumps the field, so the comparisons
				// below can tell a stale run from the current one.
				previewVersion++;
				long currentVersion = previewVersion;
				// Cancels the previous run's token before a new source replaces it, so an older
				// preview stops at its next await.
				previewCts?.Cancel();
				previewCts?.Dispose();
				previewCts = new CancellationTokenSource();
				CancellationToken token = previewCts.Token;
				ImageTraceOptions previewOptions = BuildOptionsFromUi();
				// The preview normally draws over the dialog frame. It is replaced below by a
				// background-removed bitmap when that option is on.
				BitmapSource previewSource = frame;
				try
				{
					if (previewOptions.RemoveBackground)
					{
						ui.PreviewStatus.Text = Loc.T("Rimozione sfondo dall'anteprima...");
						BitmapSource backgroundRemovedBitmap;
						// The cached background-removed bitmap is reused only when its tolerance
						// is within 0.01 of the current slider value. Otherwise it is rebuilt on a
						// worker thread from the image file.
						if (backgroundRemovedPreview == null || !backgroundRemovedPreviewTolerance.HasValue || Math.Abs(backgroundRemovedPreviewTolerance.Value - previewOptions.BackgroundTolerance) > 0.01)
						{
							BitmapSource background = await Task.Run(() => MainWindow.CreateBackgroundRemovedBitmap(MainWindow.LoadImportBitmapSource(imageItem.ImagePath, 1100), previewOptions.BackgroundTolerance), token);
							// Checked again after the await so a cancelled run never overwrites
							// the cache.
							token.ThrowIfCancellationRequested();
							backgroundRemovedPreview = background;
							backgroundRemovedPreviewTolerance = previewOptions.BackgroundTolerance;
							backgroundRemovedBitmap = background;
						}
						else
						{
							backgroundRemovedBitmap = backgroundRemovedPreview;
						}
						previewSource = backgroundRemovedBitmap;
					}
				}
				catch (OperationCanceledException)
				{
					// Cancellation means a newer request took over, so nothing is shown.
					return;
				}
				catch (Exception ex)
				{
					// A failure from a superseded run is ignored. For the current run, clearing
					// latestResult stops the fade and node handlers from redrawing an outdated
					// trace.
					if (currentVersion != previewVersion)
					{
						return;
					}
					latestResult = null;
					ui.PreviewStatus.Text = Loc.F("Dynamic.116", $"Rimozione sfondo non disponibile: {ex.Message}");
					ui.DiagnosticsText.Text = string.Empty;
					return;
				}
				// For SilhouetteWithDetails a second option set is built for the outer silhouette
				// pass; other modes send no outer options.
				Mitania.ImageTracing.ImageTraceMode imageTraceMode = MainWindow.ResolveTraceStudioEngineMode(previewOptions);
				Mitania.ImageTracing.ImageTraceOptions options = MainWindow.BuildExternalTraceOptions(previewOptions, imageItem, imageTraceMode, detailPassForSilhouetteWithDetails: false);
				Mitania.ImageTracing.ImageTraceOptions outerSilhouetteOptions = ((imageTraceMode == Mitania.ImageTracing.ImageTraceMode.SilhouetteWithDetails) ? MainWindow.BuildExternalTraceOptions(previewOptions, imageItem, Mitania.ImageTracing.ImageTraceMode.Silhouette, detailPassForSilhouetteWithDetails: true) : null);
				ImageTraceRequest request = new ImageTraceRequest
				{
					EncodedImageBytes = encodedImageBytes,
					Mode = imageTraceMode,
					Options = options,
					OuterSilhouetteOptions = outerSilhouetteOptions,
					PreviewOnly = true
				};
				ui.PreviewStatus.Text = Loc.T("Calcolo anteprima vettoriale...");
				ui.GenerateButton.IsEnabled = true;
				try
				{
					ImageTraceResult result = await MainWindow.CreateTraceService().TraceAsync(request, token);
					// The result is applied only if this run was not cancelled and no newer
					// refresh started during the trace.
					if (!token.IsCancellationRequested && currentVersion == previewVersion)
					{
						latestResult = result;
						latestPreviewSource = previewSource;
						ui.PreviewImage.Source = MainWindow.RenderImageTraceStudioPreview(previewSource, result, ui.FadeImageSlider.Value, ui.ShowNodesCheck.IsChecked == true, ui.SmoothnessSlider.Value);
						// Filled regions are counted both as paths and as distinct FillGroupId
						// values; the diagnostics line reports the group count.
						int filledCount = result.Paths.Count((TracedPath path) => path.Semantic == PathSemantic.FilledRegion);
						int fillGroupCount = result.Paths.Where((TracedPath path) => path.Semantic == PathSemantic.FilledRegion).Select((TracedPath path) => path.FillGroupId).Distinct()
							.Count();
						int holeCount = result.Paths.Count((TracedPath path) => path.Semantic != PathSemantic.FilledRegion && (path.IsHole || path.Semantic == PathSemantic.Hole));
						int centerlineCount = result.Paths.Count((TracedPath path) => path.Semantic == PathSemantic.Centerline);
						int detailCount = result.Paths.Count((TracedPath path) => path.Semantic == PathSemantic.Detail);
						// Outer paths are whatever the other counts leave. Example: 10 paths with
						// 2 holes, 1 centerline, 3 filled and 0 details give 4 outer.
						int outerCount = result.Paths.Count - holeCount - centerlineCount - filledCount - detailCount;
						int nodeCount = result.Paths.Sum((TracedPath path) => path.Points.Count);
						int bezierCount = result.Paths.Sum((TracedPath path) => path.BezierSegments.Count);
						ui.PreviewStatus.Text = (result.HasPaths ? "Anteprima aggiornata. Le linee colorate sono i vettori effettivi." : "Nessun percorso rilevato: prova a invertire, cambiare soglia o ridurre l'area minima.");
						// Chooses one of three layouts: fill groups if any exist, else native
						// Bezier counts if any exist, else node counts.
						ui.DiagnosticsText.Text = ((fillGroupCount > 0) ? Loc.F("Dynamic.117", $"{"Vectorforge"}  •  Esterni {outerCount}  •  Centerline {centerlineCount}  •  Aree piene {fillGroupCount}\nNodi {nodeCount:N0}  •  {result.Diagnostics.TotalDuration.TotalMilliseconds:0} ms") : ((bezierCount > 0) ? $"{"Vectorforge"}  •  Esterni {outerCount}  •  Dettagli {detailCount}  •  Fori {holeCount}\nBezier native {bezierCount:N0}  •  {result.Diagnostics.TotalDuration.TotalMilliseconds:0} ms" : $"{"Vectorforge"}  •  Esterni {outerCount}  •  Dettagli {detailCount}  •  Centerline {centerlineCount}\nNodi {nodeCount:N0}  •  {result.Diagnostics.TotalDuration.TotalMilliseconds:0} ms"));
						ui.GenerateButton.IsEnabled = true;
					}
				}
				catch (OperationCanceledException)
				{
				}
				catch (Exception ex)
				{
					if (currentVersion != previewVersion)
					{
						return;
					}
					latestResult = null;
					ui.PreviewStatus.Text = Loc.F("Dynamic.118", $"Anteprima non disponibile: {ex.Message}");
					ui.DiagnosticsText.Text = string.Empty;
					ui.GenerateButton.IsEnabled = true;
				}
			}

			internal void QueuePreviewRefresh()
			{
				// suppressRefresh lets presets set several controls while queuing a single refresh
				// at the end instead of one per change.
				if (!suppressRefresh)
				{
					previewRefreshQueued = true;
					// Cancels the in-flight preview right away so its now-outdated result is never
					// shown.
					previewCts?.Cancel();
					ui.GenerateButton.IsEnabled = true;
					ui.PreviewStatus.Text = Loc.T("Aggiornamento anteprima in tempo reale...");
					ApplyModeDefaults();
					// The timer is started only when idle, so a burst of changes gives one tick
					// timed from the first change rather than restarting it.
					if (!previewTimer.IsEnabled)
					{
						previewTimer.Start();
					}
				}
			}

			internal async Task RunPreviewWorkerAsync()
			{
				// Reentrancy guard, because a timer tick can arrive while an earlier worker is
				// still awaiting a refresh.
				if (previewWorkerRunning)
				{
					return;
				}
				previewWorkerRunning = true;
				try
				{
					while (previewRefreshQueued && dialog.IsVisible)
					{
						// The flag is cleared before refreshing, so any change made during the
						// refresh sets it again and causes another loop pass.
						previewRefreshQueued = false;
						await RefreshPreviewAsync();
						if (previewRefreshQueued)
						{
							// Yields so pending UI input is processed between back-to-back
							// refreshes.
							await Task.Yield();
						}
					}
				}
				finally
				{
					previewWorkerRunning = false;
					// If a request is still pending when the loop ends, restarting the timer makes
					// sure it is picked up later.
					if (previewRefreshQueued && dialog.IsVisible && !previewTimer.IsEnabled)
					{
						previewTimer.Start();
					}
				}
			}

			internal void ApplyCenterlinePreset()
			{
				// The finally block resets the suppress flag even if setting a control throws,
				// then queues exactly one refresh for all preset values.
				suppressRefresh = true;
				try
				{
					ui.ModeCombo.SelectedIndex = 2;
					ui.ManualThresholdSlider.Value = 160.0;
					ui.MinFeatureSlider.Value = 72.0;
					ui.SmoothnessSlider.Value = 46.0;
					ui.InvertCheck.IsChecked = false;
				}
				finally
				{
					suppressRefresh = false;
					ApplyModeDefaults();
					QueuePreviewRefresh();
				}
			}

			internal async void OnPreviewTimerTick(object? sender, EventArgs e)
			{
				// Stopping first makes the timer fire once per queued burst. The worker then
				// drains any further requests itself.
				previewTimer.Stop();
				await RunPreviewWorkerAsync();
			}

			internal void OnModeChanged(object? sender, SelectionChangedEventArgs e)
			{
				QueuePreviewRefresh();
			}

			internal void OnSettingSliderChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
			{
				QueuePreviewRefresh();
			}

			internal void OnSmoothnessChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
			{
				// Redraws the existing trace with the new smoothness at once. A full retrace is
				// still queued, because smoothness also feeds BezierSmoothStrength in the options.
				if (latestResult != null)
				{
					ui.PreviewImage.Source = MainWindow.RenderImageTraceStudioPreview(latestPreviewSource, latestResult, ui.FadeImageSlider.Value, ui.ShowNodesCheck.IsChecked == true, ui.SmoothnessSlider.Value);
				}
				QueuePreviewRefresh();
			}

			internal void OnInvertChecked(object? sender, RoutedEventArgs e)
			{
				QueuePreviewRefresh();
			}

			internal void OnInvertUnchecked(object? sender, RoutedEventArgs e)
			{
				QueuePreviewRefresh();
			}

			internal void OnLowQualityContourChecked(object? sender, RoutedEventArgs e)
			{
				QueuePreviewRefresh();
			}

			internal void OnLowQualityContourUnchecked(object? sender, RoutedEventArgs e)
			{
				QueuePreviewRefresh();
			}

			internal void OnRemoveBackgroundChecked(object? sender, RoutedEventArgs e)
			{
				// The label shows which image is kept: the background-removed one when removal is
				// on, the original otherwise.
				ui.KeepOriginalCheck.Content = Loc.T("Mantieni anche l'immagine senza sfondo");
				QueuePreviewRefresh();
			}

			internal void OnRemoveBackgroundUnchecked(object? sender, RoutedEventArgs e)
			{
				ui.KeepOriginalCheck.Content = Loc.T("Mantieni anche l'immagine originale");
				QueuePreviewRefresh();
			}

			internal void OnFadeImageChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
			{
				// Fade only changes how the last result is drawn, so no retrace is queued.
				if (latestResult != null)
				{
					ui.PreviewImage.Source = MainWindow.RenderImageTraceStudioPreview(latestPreviewSource, latestResult, ui.FadeImageSlider.Value, ui.ShowNodesCheck.IsChecked == true, ui.SmoothnessSlider.Value);
				}
			}

			internal void OnShowNodesChecked(object? sender, RoutedEventArgs e)
			{
				if (latestResult != null)
				{
					ui.PreviewImage.Source = MainWindow.RenderImageTraceStudioPreview(latestPreviewSource, latestResult, ui.FadeImageSlider.Value, showNodes: true, ui.SmoothnessSlider.Value);
				}
			}

			internal void OnShowNodesUnchecked(object? sender, RoutedEventArgs e)
			{
				if (latestResult != null)
				{
					ui.PreviewImage.Source = MainWindow.RenderImageTraceStudioPreview(latestPreviewSource, latestResult, ui.FadeImageSlider.Value, showNodes: false, ui.SmoothnessSlider.Value);
				}
			}

			internal void OnCenterlinePresetClick(object? sender, RoutedEventArgs e)
			{
				ApplyCenterlinePreset();
			}

			internal void OnCancelClick(object? sender, RoutedEventArgs e)
			{
				dialog.Close();
			}

			internal void OnGenerateClick(object? sender, RoutedEventArgs e)
			{
				// Options are read before closing so the caller can use pendingOptions once
				// accepted is true.
				pendingOptions = BuildOptionsFromUi();
				accepted = true;
				dialog.Close();
			}

			internal void OnDialogClosed(object? sender, EventArgs e)
			{
				// Clearing the queued flag ends the worker loop, and cancelling stops any trace
				// still running after the dialog closes.
				previewTimer.Stop();
				previewRefreshQueued = false;
				previewCts?.Cancel();
				previewCts?.Dispose();
			}

			internal void OnSilhouettePresetClick(object? sender, RoutedEventArgs e)
			{
				// Same pattern as ApplyCenterlinePreset: refreshes are suppressed while the preset
				// sets the mode and sliders, then one refresh is queued.
				suppressRefresh = true;
				ui.ModeCombo.SelectedIndex = 0;
				ui.ManualThresholdSlider.Value = 128.0;
				ui.MinFeatureSlider.Value = 65.0;
				ui.SmoothnessSlider.Value = 32.0;
				suppressRefresh = false;
				ApplyModeDefaults();
				QueuePreviewRefresh();
			}
		}
		/// <summary>
		/// Reads colours from a BGRA pixel buffer, keeping only nearly opaque pixels, and measures
		/// how far a colour lies from a stored local average.
		/// </summary>
		private sealed class BackgroundColorSampler
		{
			/// <summary>
			/// Bytes per row of the bgra buffer, which can exceed width × 4.
			/// </summary>
			public int stride;

			public byte[] bgra;

			public List<(byte R, byte G, byte B)> samples;

			public double localAvgR;

			public double localAvgG;

			public double localAvgB;

			internal void SampleOpaquePixel(int x, int y)
			{
				// Example: x = 3, y = 2 with stride 40 gives offset 92. Bytes run B, G, R, A, so
				// alpha is at +3 and red at +2. Pixels with alpha below 220 are skipped.
				int offset = y * stride + x * 4;
				if (bgra[offset + 3] >= 220)
				{
					samples.Add((R: bgra[offset + 2], G: bgra[offset + 1], B: bgra[offset]));
				}
			}

			internal double DistanceFromLocalAverage((byte R, byte G, byte B) s)
			{
				// Euclidean distance in RGB space. Example: (255, 255, 255) against an average of
				// 250 per channel gives √75 ≈ 8.66.
				return Math.Sqrt(Math.Pow(s.R - localAvgR, 2.0) + Math.Pow(s.G - localAvgG, 2.0) + Math.Pow(s.B - localAvgB, 2.0));
			}
		}
		private sealed class DxfInsertTransform
		{
			public Point insertPoint;

			public Rect contentBounds;

			public double unitToMmX;

			public double unitToMmY;

			public Func<BezierPathSegment, BezierPathSegment> segmentMapper;

			internal Point MapPoint(Point point)
			{
				// Moves the content's top-left corner to insertPoint and scales each axis on its
				// own. Example: bounds at (10, 20), factor 25.4 and insert (5, 5) map (11, 21) to
				// (30.4, 30.4).
				return new Point(insertPoint.X + (point.X - contentBounds.Left) * unitToMmX, insertPoint.Y + (point.Y - contentBounds.Top) * unitToMmY);
			}

			internal BezierPathSegment MapSegment(BezierPathSegment segment)
			{
				// All four Bezier points go through the same affine map, so the curve keeps its
				// shape under the scaling.
				return new BezierPathSegment
				{
					Start = MapPoint(segment.Start),
					Control1 = MapPoint(segment.Control1),
					Control2 = MapPoint(segment.Control2),
					End = MapPoint(segment.End)
				};
			}
		}
		private sealed class DxfUnitDialogState
		{
			public ComboBox units;

			public TextBlock preview;

			public Rect rawBounds;

			public Window dialog;

			internal void UpdatePreview()
			{
				// The unit comes from the selected item's Tag. It falls back to millimetres when
				// nothing is selected or the tag is not a DxfUnitlessMode.
				DxfUnitlessMode mode = ((units.SelectedItem as ComboBoxItem)?.Tag as DxfUnitlessMode?) ?? DxfUnitlessMode.Millimeters;
				double dxfUnitScale = MainWindow.GetDxfUnitScale(mode);
				// An empty rawBounds shows a placeholder text. Otherwise raw width and height are
				// scaled; for example, a scale of 10 turns a raw width of 12.5 into 125 mm.
				preview.Text = ((!rawBounds.IsEmpty) ? $"Dimensione risultante: {(rawBounds.Width * dxfUnitScale).ToString("0.###", CultureInfo.CurrentCulture)} × {(rawBounds.Height * dxfUnitScale).ToString("0.###", CultureInfo.CurrentCulture)} mm" : "Dimensioni non disponibili prima della conversione.");
			}

			internal void OnUnitsChanged(object? sender, SelectionChangedEventArgs e)
			{
				UpdatePreview();
			}

			internal void OnCancelClick(object? sender, RoutedEventArgs e)
			{
				// Setting DialogResult closes the window when it is shown modally and returns this
				// value to the caller.
				dialog.DialogResult = false;
			}

			internal void OnOkClick(object? sender, RoutedEventArgs e)
			{
				dialog.DialogResult = true;
			}
		}
		private sealed partial class LaserSimulationState
		{
			public Slider speedSlider;

			/// <summary>
			/// Canvas pixels per machine millimetre, applied by ToCanvas and by all sheet and grid
			/// sizes.
			/// </summary>
			public double scale;

			public TranslateTransform headTransform;

			public Ellipse headDot;

			public Canvas simulationCanvas;

			public LaserJobSimulationPathLayer completedPathLayer;

			public Path activePath;

			public double machineWidth;

			public double machineHeight;

			public double maxRasterPower;

			/// <summary>
			/// Pens keyed by line width × 1000 (rounded) and alpha, so raster segments with equal
			/// appearance share one frozen pen.
			/// </summary>
			public Dictionary<(int LineSpacingMicrons, byte Alpha), Pen> rasterPenCache;

			public Pen travelPen;

			public Pen engravePen;

			public Pen cutPen;

			public CheckBox showRapidCheck;

			public CheckBox fadeTravelCheck;

			public LineGeometry activeLineGeometry;

			public DoubleCollection travelDash;

			public DispatcherTimer playbackTimer;

			public bool isPlaying;

			public Stopwatch frameClock;

			public double simulatedSeconds;

			public double targetSimulatedSeconds;

			public int segmentIndex;

			public double currentSegmentStartSeconds;

			public Stopwatch uiRefreshClock;

			public Stopwatch pathRefreshClock;

			public List<LaserJobSimulationSegment> segments;

			public ProgressBar progress;

			public TextBlock stateText;

			public TextBlock timeText;

			public double totalSegmentSeconds;

			public TextBlock speedLabel;

			public Window window;

			internal double GetSpeedMultiplier()
			{
				// The slider is an exponent of two: value 3 gives 8× speed. Value −3 would give
				// 0.125 but is clamped to 0.25.
				return Math.Clamp(Math.Pow(2.0, speedSlider.Value), 0.25, 256.0);
			}

			internal Point ToCanvas(Point p)
			{
				// Both axes get the same scale and padding, with no flip, so larger machine Y is
				// drawn lower on the canvas.
				return new Point(p.X * scale + WorkspaceViewPadding, p.Y * scale + WorkspaceViewPadding);
			}

			internal void MoveHead(Point p)
			{
				Point point = ToCanvas(p);
				// The translate moves the dot's top-left corner, so half its size is subtracted to
				// centre it on the head position.
				headTransform.X = point.X - headDot.Width / 2.0;
				headTransform.Y = point.Y - headDot.Height / 2.0;
				headDot.Visibility = Visibility.Visible;
			}

			internal void DrawBackground()
			{
				// Clears everything and redraws the sheet. The completed-path layer, active path
				// and head are added last so they draw above the grid and label.
				simulationCanvas.Children.Clear();
				completedPathLayer.Clear();
				activePath.Visibility = Visibility.Collapsed;
				Rectangle rectangle = new Rectangle
				{
					Width = machineWidth * scale,
					Height = machineHeight * scale,
					Fill = Brushes.White,
					Stroke = new SolidColorBrush(Color.FromRgb(35, 45, 55)),
					StrokeThickness = 1.4
				};
				Canvas.SetLeft(rectangle, WorkspaceViewPadding);
				Canvas.SetTop(rectangle, WorkspaceViewPadding);
				simulationCanvas.Children.Add(rectangle);
				double gridStep = MainWindow.ChooseSimulationGridStep(machineWidth, machineHeight) * scale;
				// The grid is skipped when its lines would be less than 8 px apart on screen.
				if (gridStep >= 8.0)
				{
					Brush brush = new SolidColorBrush(Color.FromArgb(35, 0, 0, 0));
					// The 0.1 margin keeps the final line on the far edge despite floating-point
					// drift from repeated additions.
					for (double x = WorkspaceViewPadding; x <= WorkspaceViewPadding + machineWidth * scale + 0.1; x += gridStep)
					{
						Line verticalLine = new Line
						{
							X1 = x,
							Y1 = WorkspaceViewPadding,
							X2 = x,
							Y2 = WorkspaceViewPadding + machineHeight * scale,
							Stroke = brush,
							StrokeThickness = 1.0
						};
						simulationCanvas.Children.Add(verticalLine);
					}
					for (double y = WorkspaceViewPadding; y <= WorkspaceViewPadding + machineHeight * scale + 0.1; y += gridStep)
					{
						Line horizontalLine = new Line
						{
							X1 = WorkspaceViewPadding,
							Y1 = y,
							X2 = WorkspaceViewPadding + machineWidth * scale,
							Y2 = y,
							Stroke = brush,
							StrokeThickness = 1.0
						};
						simulationCanvas.Children.Add(horizontalLine);
					}
				}
				TextBlock textBlock = new TextBlock
				{
					Text = Loc.T("0,0 macchina"),
					Foreground = new SolidColorBrush(Color.FromRgb(70, 80, 90)),
					FontSize = 12.0
				};
				Canvas.SetLeft(textBlock, 32.0);
				// The label is placed 22 px above the bottom edge of the sheet.
				Canvas.SetTop(textBlock, WorkspaceViewPadding + machineHeight * scale - 22.0);
				simulationCanvas.Children.Add(textBlock);
				simulationCanvas.Children.Add(completedPathLayer);
				simulationCanvas.Children.Add(activePath);
				simulationCanvas.Children.Add(headDot);
			}

			internal Pen GetRasterPen(LaserJobSimulationSegment segment)
			{
				// Width is 78 % of the scaled line spacing, or 0.22 when spacing is about zero,
				// and is clamped to 0.12–0.7. Example: spacing 0.1 mm at scale 4 gives 0.312.
				double lineWidth = Math.Clamp((segment.RasterLineSpacingMm > 0.0001) ? (segment.RasterLineSpacingMm * scale * 0.78) : 0.22, 0.12, 0.7);
				double powerRatio = Math.Clamp(segment.LaserPowerPercent / maxRasterPower, 0.0, 1.0);
				// Alpha rises with power relative to maxRasterPower. At half power, 115 + 70 =
				// 185; the result is clamped to 90–255.
				byte alpha = (byte)Math.Clamp((int)Math.Round(115.0 + 140.0 * powerRatio), 90, 255);
				int widthMicrons = (int)Math.Round(lineWidth * 1000.0);
				var key = (widthMicrons, alpha);
				if (rasterPenCache.TryGetValue(key, out Pen cachedPen))
				{
					return cachedPen;
				}
				SolidColorBrush solidColorBrush = new SolidColorBrush(Color.FromArgb(alpha, 36, 113, 200));
				// Freezing the brush and pen makes them read-only, so one cached instance can be
				// shared by many drawn segments.
				solidColorBrush.Freeze();
				Pen pen = new Pen(solidColorBrush, lineWidth)
				{
					StartLineCap = PenLineCap.Flat,
					EndLineCap = PenLineCap.Flat,
					LineJoin = PenLineJoin.Miter
				};
				pen.Freeze();
				rasterPenCache[key] = pen;
				return pen;
			}

			internal Pen GetSegmentPen(LaserJobSimulationSegment segment)
			{
				// Checked in order: travel, then raster, then operation type, so a raster segment
				// never falls through to the cut or engrave pen.
				if (segment.IsTravel)
				{
					return travelPen;
				}
				if (segment.IsRaster)
				{
					return GetRasterPen(segment);
				}
				if (!MainWindow.IsEngraveLikeOperation(segment.Operation))
				{
					return cutPen;
				}
				return engravePen;
			}

			internal bool ShouldDrawCompleted(LaserJobSimulationSegment segment)
			{
				if (segment.IsTravel)
				{
					// A finished travel move stays drawn only when rapids are shown and travel
					// fading is on. Laser-off non-travel segments are never kept.
					if (showRapidCheck.IsChecked == true)
					{
						return fadeTravelCheck.IsChecked == true;
					}
					return false;
				}
				return segment.IsLaserOn;
			}

			internal bool AddCompletedSegment(LaserJobSimulationSegment segment)
			{
				// Returns false when nothing is drawn, so callers can tell whether the layer
				// changed.
				if (!ShouldDrawCompleted(segment))
				{
					return false;
				}
				completedPathLayer.AddLine(ToCanvas(segment.Start), ToCanvas(segment.End), GetSegmentPen(segment));
				return true;
			}
		}
	}
}
