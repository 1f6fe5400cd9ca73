/*
 * Records breadcrumb actions for crash reports, runs auxiliary laser jobs, and drives the
 * interactive distance-constraint tool. The preview mouse, wheel and key handlers describe the
 * clicked UI area by walking up the element tree and pass short text lines to
 * CrashReportService.TrackAction. Wheel steps over the canvas are counted and written as one zoom
 * entry when the next key or snapshot calls FlushPendingDiagnosticZoom.
 * CreateDirectLaserExecutionContext gives callers ExecuteAuxiliaryLaserJobAsync, which validates a
 * request, rebuilds it with machine settings and runs it with LaserJobRunner between
 * BeginMainLaserRun and FinishMainLaserRun. StartDistanceConstraintTool arms a pick mode that
 * HandleDistanceConstraintTargetClick consumes to create a pinned distance annotation.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow : Window
{
	private void MainWindow_DiagnosticPreviewMouseUp(object? sender, MouseButtonEventArgs e)
	{
		// Diagnostics must never disturb input handling, so every failure here is swallowed.
		try
		{
			// Debounce: alcune azioni sintetiche WPF possono passare sia dall'handler diretto Click
			// sia dal bubbling Preview/Bubble, generando due eventi ravvicinati e duplicati.
			if (_lastDiagnosticMouseActionUtc == DateTime.MinValue ||
				(DateTime.UtcNow - _lastDiagnosticMouseActionUtc).TotalMilliseconds < 120)
			{
				// This branch is also taken while the timestamp is still DateTime.MinValue, so no
				// mouse-up is logged until that field has been set elsewhere.
				return;
			}

			var area = DescribeDiagnosticArea(e.OriginalSource);
			if (ShouldSkipDiagnosticMouseAction(area)) return;

			var isCanvasArea = IsDiagnosticCanvasArea(area);
			// A pointer position is taken only over the canvas or its host border, relative to
			// WorkspaceCanvas. Elsewhere the entry has no coordinate text.
			var point = isCanvasArea
				? e.GetPosition(WorkspaceCanvas)
				: default;
			var pointText = isCanvasArea
				? $" | canvas X {point.X:0.##}, Y {point.Y:0.##}"
				: string.Empty;

			// The tool text shows a change when the tool saved for the last mouse action differs
			// from the current one, for example "tool Select -> Measure".
			CrashReportService.TrackAction(
				$"Mouse up: {e.ChangedButton} | area {area} | {DescribeDiagnosticToolTransition(_lastDiagnosticMouseTool, _currentTool)}{pointText} | selezionati {_selectedItems.Count}/{_workspaceItems.Count}");
		}
		catch
		{
		}
	}

	private void MainWindow_DiagnosticPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
	{
		try
		{
			var area = DescribeDiagnosticArea(e.OriginalSource);
			// Only wheel turns over the canvas or its host count as zoom, so scrolling lists and
			// panels is not logged.
			if (!IsDiagnosticCanvasArea(area)) return;

			// The first step of a burst saves the label as the starting zoom. Later steps only
			// update the last label.
			if (_diagnosticZoomSteps == 0)
			{
				_diagnosticZoomStartLabel = ZoomInfoTextBlock?.Text ?? string.Empty;
				_diagnosticZoomLastLabel = _diagnosticZoomStartLabel;
			}

			_diagnosticZoomSteps++;

			// Lascia che la rotella venga applicata prima di leggere il valore finale dello zoom.
			Dispatcher.BeginInvoke(
				new Action(() =>
				{
					try
					{
						// If the label is gone, the previous last value is kept, so the flushed
						// entry still has an end value.
						_diagnosticZoomLastLabel = ZoomInfoTextBlock?.Text ?? _diagnosticZoomLastLabel;
					}
					catch
					{
					}
				}),
				System.Windows.Threading.DispatcherPriority.Background);
		}
		catch
		{
		}
	}

	private void MainWindow_DiagnosticPreviewKeyDown(object? sender, KeyEventArgs e)
	{
		try
		{
			// Pending zoom is written first, so the zoom entry comes before the key entry in the
			// log.
			FlushPendingDiagnosticZoom();

			var isControlDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
			var isShiftDown = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
			var isAltDown = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
			// Only editing, navigation and common shortcuts are logged. Plain typing, such as text
			// in a field, is dropped. The 'is Key.A or ...' pattern applies only when Ctrl is
			// held.
			var isInterestingKey =
				e.Key == Key.Delete ||
				e.Key == Key.Back ||
				e.Key == Key.Escape ||
				e.Key == Key.Enter ||
				(isControlDown && e.Key is Key.A or Key.C or Key.O or Key.S or Key.V or Key.X or Key.Y or Key.Z) ||
				(isShiftDown && e.Key == Key.S);

			if (!isInterestingKey) return;

			// Modifiers are always written in the order Ctrl, Shift, Alt. For example Ctrl+Shift+S
			// becomes "Tasto: Ctrl+Shift+S".
			var modifiers = string.Empty;
			if (isControlDown) modifiers += "Ctrl+";
			if (isShiftDown) modifiers += "Shift+";
			if (isAltDown) modifiers += "Alt+";
			CrashReportService.TrackAction($"Tasto: {modifiers}{e.Key} | tool {_currentTool} | selezionati {_selectedItems.Count}/{_workspaceItems.Count}");
		}
		catch
		{
		}
	}

	private void TrackDiagnosticSnapshot(string title)
	{
		try
		{
			FlushPendingDiagnosticZoom();
			// Writes a labelled state line with tool, counts and the zoom label. Any pending zoom
			// burst is flushed first, so it appears before this line.
			CrashReportService.TrackAction($"{title} | tool {_currentTool} | oggetti {_workspaceItems.Count} | selezionati {_selectedItems.Count} | {ZoomInfoTextBlock?.Text ?? string.Empty}");
		}
		catch
		{
		}
	}

	private void FlushPendingDiagnosticZoom()
	{
		try
		{
			// Returning here still runs the finally block, which clears both labels.
			if (_diagnosticZoomSteps <= 0) return;

			var from = string.IsNullOrWhiteSpace(_diagnosticZoomStartLabel) ? "zoom iniziale sconosciuto" : _diagnosticZoomStartLabel;
			// A blank last label falls back to the live zoom text, and then to a placeholder if
			// the text block is missing.
			var to = string.IsNullOrWhiteSpace(_diagnosticZoomLastLabel) ? ZoomInfoTextBlock?.Text ?? "zoom finale sconosciuto" : _diagnosticZoomLastLabel;
			// One step gives "from -> to". Three steps give "from -> to in 3 step".
			if (_diagnosticZoomSteps == 1)
			{
				CrashReportService.TrackAction("Zoom canvas: " + from + " -> " + to);
			}
			else
			{
				CrashReportService.TrackAction($"Zoom canvas: {from} -> {to} in {_diagnosticZoomSteps} step");
			}
		}
		catch
		{
		}
		finally
		{
			// The reset is in finally, so a failed TrackAction cannot leave a stale count that
			// would merge into the next burst.
			_diagnosticZoomSteps = 0;
			_diagnosticZoomStartLabel = string.Empty;
			_diagnosticZoomLastLabel = string.Empty;
		}
	}

	private static string DescribeDiagnosticToolTransition(WorkspaceTool before, WorkspaceTool after)
	{
		return before != after
			? $"tool {before} -> {after}"
			: $"tool {after}";
	}

	private static bool IsDiagnosticCanvasArea(string area)
	{
		return area == "Canvas" || area == "Area lavoro";
	}

	/// <summary>
	/// Walks from the event source toward the root, and the innermost match wins. A TextBox placed
	/// inside WorkspaceCanvas yields "Campo testo", not "Canvas". Unnamed buttons fall back to
	/// their tooltip text, and any unmatched chain yields "UI".
	/// </summary>
	private static string DescribeDiagnosticArea(object? source)
	{
		for (DependencyObject? current = source as DependencyObject; current is not null; current = GetDiagnosticParent(current))
		{
			if (current is FrameworkElement element)
			{
				if (string.Equals(element.Name, "WorkspaceCanvas", StringComparison.Ordinal))
				{
					return "Canvas";
				}

				if (string.Equals(element.Name, "WorkspaceHostBorder", StringComparison.Ordinal))
				{
					return "Area lavoro";
				}

				if (element is System.Windows.Controls.Button button)
				{
					var name = string.IsNullOrWhiteSpace(button.Name)
						? button.ToolTip?.ToString() ?? "Button"
						: button.Name;
					return "Pulsante " + name;
				}

				if (element is System.Windows.Controls.TextBox) return "Campo testo";
				if (element is System.Windows.Controls.ComboBox) return "Tendina";
				if (element is System.Windows.Controls.DataGrid) return "Tabella";
			}
		}

		return "UI";
	}

	private static DependencyObject? GetDiagnosticParent(DependencyObject current)
	{
		try
		{
			// VisualTreeHelper.GetParent throws for elements that are not Visual or Visual3D, such
			// as text content elements. For those the logical parent is used.
			return System.Windows.Media.VisualTreeHelper.GetParent(current);
		}
		catch
		{
			return System.Windows.LogicalTreeHelper.GetParent(current);
		}
	}

	private static bool ShouldSkipDiagnosticMouseAction(string area)
	{
		// Tastiera e scroll sono leggibili dal log sotto forma di comandi/stato. Il click sulle
		// tendine e sui campi testo conteneva solo rumore locale, tipo "Ho cliccato qui".
		return area == "Campo testo" || area == "Tendina" || area == "Tabella";
	}

	private DirectLaserExecutionContext CreateDirectLaserExecutionContext()
	{
		// The configuration is normalized first, so every machine value copied below is already
		// normalized.
		_appConfig.Normalize();
		var area = GetConfiguredMachineArea();
		var baud = GetSelectedComboBoxInt(MainJobBaudComboBox, _appConfig.Machine.DefaultBaudRate);
		var connection = BuildActiveGrblConnectionConfiguration();

		// InitialPortName is empty for network connections. Jobs started from this context run
		// through ExecuteAuxiliaryLaserJobAsync.
		return new DirectLaserExecutionContext
		{
			InitialConnection = connection,
			InitialPortName = connection.Kind == GrblConnectionKind.Serial ? connection.SerialPortName : string.Empty,
			InitialBaudRate = baud,
			MachineProfileName = _appConfig.Machine.ProfileName,
			WorkAreaWidthMm = area.Item1,
			WorkAreaHeightMm = area.Item2,
			MaxSValue = _appConfig.Machine.MaxSValue,
			DefaultTravelSpeedMmMin = _appConfig.Machine.DefaultTravelSpeedMmMin,
			ExecuteJobAsync = ExecuteAuxiliaryLaserJobAsync
		};
	}

	/// <summary>
	/// Checks run in a fixed order: license, controller dialog, running job, connection, baud rate,
	/// G-code, guide laser. The first failure throws, with OperationCanceledException for user or
	/// license refusals and InvalidOperationException for invalid state. The guide-laser check
	/// comes last because it may ask the user to confirm.
	/// </summary>
	private async Task ExecuteAuxiliaryLaserJobAsync(LaserJobRequest sourceRequest)
	{
		ArgumentNullException.ThrowIfNull(sourceRequest);

		var actionName = string.IsNullOrWhiteSpace(sourceRequest.JobKind)
			? "Esecuzione G-code"
			: sourceRequest.JobKind.Trim();

		if (!await EnsureLicensedForLaserOutputAsync(actionName))
		{
			throw new OperationCanceledException("Operazione annullata: licenza laser non disponibile.");
		}

		if (_controllerSettingsDialogOpen)
		{
			throw new InvalidOperationException("Chiudi prima il pannello Parametri controller laser.");
		}

		if (_mainLaserJobRunning)
		{
			throw new InvalidOperationException("È già in corso un'altra operazione laser. Arrestala o attendi il completamento prima di continuare.");
		}

		var connection = sourceRequest.ResolveConnection();
		if (!connection.IsConfigured)
		{
			throw new InvalidOperationException(connection.ValidationError);
		}

		if (connection.Kind == GrblConnectionKind.Serial && connection.BaudRate <= 0)
		{
			throw new InvalidOperationException("Baud rate non valido.");
		}

		if (string.IsNullOrWhiteSpace(sourceRequest.GCode))
		{
			throw new InvalidOperationException("Il G-code da eseguire è vuoto.");
		}

		if (!await EnsureMainFrameGuideLaserOffBeforeOperationAsync("eseguire il G-code ausiliario"))
		{
			throw new OperationCanceledException("Operazione annullata: spegnimento del laser guida non confermato.");
		}

		// The caller's callbacks are saved because the new request replaces them with wrappers
		// that also write to the main window logs.
		var windowLog = sourceRequest.UserLog;
		var windowTechnicalLog = sourceRequest.TechnicalLog;
		var windowShouldStop = sourceRequest.ShouldStop;
		var runStarted = false;
		var completed = false;

		// For network connections PortName carries the host and BaudRate is 0, because baud
		// applies only to serial links.
		var request = new LaserJobRequest
		{
			Connection = connection,
			PortName = connection.Kind == GrblConnectionKind.Serial ? connection.SerialPortName : connection.NetworkHost,
			BaudRate = connection.Kind == GrblConnectionKind.Serial ? connection.BaudRate : 0,
			GCode = sourceRequest.GCode,
			JobId = sourceRequest.JobId,
			JobKind = actionName,
			MachineProfile = string.IsNullOrWhiteSpace(sourceRequest.MachineProfile) ? _appConfig.Machine.ProfileName : sourceRequest.MachineProfile,
			LaserType = _appConfig.Machine.LaserType,
			ExpectedMaxSValue = _appConfig.Machine.MaxSValue,
			RequireFirmwareSettingsValidation = LaserSpeedUnits.IsCo2(_appConfig.Machine.LaserType) && _appConfig.Machine.RequireCo2FirmwareValidation,
			HomeOnConnect = _appConfig.Machine.HomeOnConnect,
			AllowSingleRetry = sourceRequest.AllowSingleRetry,
			MirrorFullStreamToTechnicalLog = sourceRequest.MirrorFullStreamToTechnicalLog,
			// 12000 ms is LaserJobRequest's default: a caller that kept it gets the configured timeout.
			ResponseTimeoutMs = sourceRequest.ResponseTimeoutMs == 12000
				? GetConfiguredGrblResponseTimeoutMs()
				: sourceRequest.ResponseTimeoutMs,
			RequireMachineHandshake = sourceRequest.RequireMachineHandshake,
			HandshakeTimeoutMs = sourceRequest.HandshakeTimeoutMs == 12000
				? GetConfiguredGrblHandshakeTimeoutMs()
				: sourceRequest.HandshakeTimeoutMs,
			StreamingMode = sourceRequest.StreamingMode,
			RxBufferSizeMode = sourceRequest.RxBufferSizeMode,
			ManualRxBufferBytes = sourceRequest.ManualRxBufferBytes,
			RxBufferSafetyMarginBytes = sourceRequest.RxBufferSafetyMarginBytes,
			MaximumInFlightLines = sourceRequest.MaximumInFlightLines,
			DetailedBufferLog = sourceRequest.DetailedBufferLog,
			ShouldStop = () => _mainLaserStopRequested || (windowShouldStop?.Invoke() ?? false),
			UserLog = message =>
			{
				// Each message is posted to the dispatcher, so both logs are written on the UI
				// thread in posting order.
				_ = Dispatcher.BeginInvoke(new Action(() =>
				{
					AppendMainLaserLog(message);
					windowLog?.Invoke(message);
				}));
			},
			TechnicalLog = message =>
			{
				_ = Dispatcher.BeginInvoke(new Action(() =>
				{
					// The main G-code log gets only messages that count as important, unless full
					// mirroring was asked for. The caller's technical log always gets every
					// message.
					if (sourceRequest.MirrorFullStreamToTechnicalLog || IsImportantTechnicalLaserMessage(message))
					{
						AppendMainGCodeLog(message);
					}

					windowTechnicalLog?.Invoke(message);
				}));
			}
		};

		// The console's serial port is released before the job starts.
		ReleaseGrblConsoleSerialForLaserUse(actionName);

		try
		{
			// runStarted is set only after BeginMainLaserRun returns, so FinishMainLaserRun is
			// never called for a run that did not begin.
			BeginMainLaserRun(TimeSpan.FromSeconds(30), $"{actionName} in corso", false);
			runStarted = true;

			AppendMainLaserLog($"> {actionName} su {connection.DisplayName}");
			// No cancellation token is passed. Stopping depends on the ShouldStop delegate, which
			// checks the main stop flag and the caller's own stop condition.
			var result = await new LaserJobRunner().RunAsync(request, CancellationToken.None);
			if (!result.Success)
			{
				// A user stop is raised as a cancellation. Other failures become IOException, so
				// callers can tell them apart.
				if (result.StoppedByUser)
				{
					throw new OperationCanceledException(string.IsNullOrWhiteSpace(result.Message)
						? "Operazione laser arrestata dall'utente."
						: result.Message);
				}

				throw new IOException(string.IsNullOrWhiteSpace(result.Message)
					? "Invio G-code non riuscito."
					: result.Message);
			}

			if (!string.IsNullOrWhiteSpace(result.LogFilePath))
			{
				AppendMainLaserLog("Log completo stream seriale: " + result.LogFilePath);
				windowLog?.Invoke("Log completo stream seriale: " + result.LogFilePath);
			}

			completed = true;
		}
		finally
		{
			if (runStarted)
			{
				// Runs on success, exception and cancellation alike. completed is true only when
				// the runner succeeded, which picks the "completata" or "interrotta" wording.
				FinishMainLaserRun(completed ? actionName + " completata" : actionName + " interrotta");
			}
		}
	}

	private void DistanceConstraintTool_Click(object sender, RoutedEventArgs e)
	{
		// The tool is behind the ConstructionCad license feature. Without it nothing is armed.
		if (!EnsureFeatureAvailable(Mitania.Licensing.ProductFeature.ConstructionCad, "Quota e vincolo tra oggetti"))
		{
			return;
		}

		StartDistanceConstraintTool();
	}

	private void StartDistanceConstraintTool()
	{
		HideManualMeasurementPointer();
		var selected = GetSelectedItems().ToList();
		// Exactly one object must be selected. Zero or several objects show the hint and leave the
		// tool off.
		if (selected.Count != 1)
		{
			LocalizedMessageBox.Show(this,
				"Seleziona un solo oggetto da posizionare, poi riapri lo strumento.\n\nIl lato che cliccherai dopo sarà il riferimento della quota.",
				"Quota tra oggetti",
				MessageBoxButton.OK,
				MessageBoxImage.Information);
			return;
		}

		var item = selected[0];
		if (IsItemLocked(item))
		{
			LocalizedMessageBox.Show(this,
				"L'oggetto da posizionare è bloccato. Sbloccalo prima di creare la quota.",
				"Quota tra oggetti",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
			return;
		}

		// The other measurement pick modes are cleared first, so only this one responds to the
		// next canvas click.
		ResetDirectAngleMeasurementState();
		ResetAutomaticLineMeasurementState();
		ResetDistanceConstraintToolState();

		// The source item and the active flag are the state that
		// HandleDistanceConstraintTargetClick reads. Both stay set after a constraint is created,
		// so more edges can be clicked.
		_distanceConstraintSourceItem = item;
		_distanceConstraintPickActive = true;
		_currentTool = WorkspaceTool.Measure;
		CurrentToolTextBlock.Text = Loc.T("Strumento: Quota tra oggetti");
		HintTextBlock.Text = Loc.T("Quota tra oggetti: clicca un lato orizzontale o verticale dell'oggetto di riferimento. Esc annulla.");
		SelectionInfoTextBlock.Text = Loc.F("Dynamic.102", $"Oggetto da posizionare: {GetWorkspaceItemDisplayName(item)}");
		UpdateToolButtonsVisualState();
		WorkspaceCanvas.Focus();
		Mouse.OverrideCursor = System.Windows.Input.Cursors.Cross;
		UpdateStatus("Quota tra oggetti: ora clicca il lato della forma da usare come riferimento.");
	}

	private void ResetDistanceConstraintToolState(bool clearStatus = false)
	{
		_distanceConstraintPickActive = false;
		_distanceConstraintSourceItem = null;
		if (clearStatus)
		{
			UpdateStatus("Quota tra oggetti annullata.");
		}
	}

	/// <summary>
	/// Returns true whenever the click belongs to this tool, including failed picks and cancelled
	/// dialogs, so the caller does not treat it as a normal click. Returns false only when the tool
	/// is not armed.
	/// </summary>
	private bool HandleDistanceConstraintTargetClick(Point viewportPoint, Point canvasPoint)
	{
		if (!_distanceConstraintPickActive || _distanceConstraintSourceItem is null)
		{
			return false;
		}

		var source = _distanceConstraintSourceItem;
		// The source may have been deleted while the tool was armed. The tool then turns itself
		// off instead of measuring a missing item.
		if (!_workspaceItems.Contains(source))
		{
			ResetDistanceConstraintToolState(clearStatus: false);
			UpdateStatus("Quota tra oggetti annullata: l'oggetto da posizionare non esiste più.");
			return true;
		}

		if (!TryPickDistanceConstraintTargetEdge(source, viewportPoint, out var target, out var edge))
		{
			UpdateStatus("Quota tra oggetti: clicca vicino a un lato orizzontale o verticale di un'altra forma.");
			return true;
		}

		// The suggested distance uses the source centre. For example, a centre at X 30 and a
		// target edge at X 50 give 20 mm, in the direction sign computed for that layout.
		var sourceReference = DistanceConstraintSourceReference.Center;
		var sourceBounds = GetItemBounds(source);
		var targetBounds = GetItemBounds(target!);
		var targetCoordinate = GetDistanceConstraintTargetCoordinate(targetBounds, edge);
		var defaultDirectionSign = GetDefaultDistanceConstraintDirection(sourceBounds, targetCoordinate, edge);
		var defaultSourceCoordinate = GetDistanceConstraintSourceCoordinate(sourceBounds, edge, sourceReference, defaultDirectionSign);
		var defaultDistanceMm = Math.Abs(defaultSourceCoordinate - targetCoordinate);
		var defaultDirection = defaultDirectionSign;

		var dialogResult = ShowDistanceConstraintDialog(source,
			target!,
			edge,
			Math.Max(0d, defaultDistanceMm),
			defaultDirection,
			sourceReference,
			null);
		if (dialogResult is null)
		{
			// The state is not reset, so the user can pick another edge without reopening the
			// tool.
			UpdateStatus("Quota tra oggetti: operazione annullata. Lo strumento resta attivo per scegliere un altro lato.");
			return true;
		}

		// The cycle check runs only for permanent constraints, because simple dimensions do not
		// move objects.
		if (dialogResult.IsPermanent && WouldCreateDistanceConstraintCycle(source.Id, target!.Id))
		{
			LocalizedMessageBox.Show(this,
				"Questo vincolo creerebbe un collegamento circolare tra gli oggetti.\n\nUn oggetto non può dipendere, direttamente o indirettamente, da sé stesso.",
				"Vincolo non valido",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
			return true;
		}

		// Una quota permanente scrive sulla coordinata principale dell'oggetto come un concentrico
		// o una tangenza: due relazioni sullo stesso asse si sovrascriverebbero e alla fine
		// lascerebbero solo l'ultima creata.
		if (dialogResult.IsPermanent && HasConstructionPositionRelation(source.Id))
		{
			LocalizedMessageBox.Show(this,
				"L'oggetto ha già una relazione CAD che governa la sua posizione (concentrico, tangenza o distanza diretta).\n\nRimuovi prima quella relazione oppure crea questa come quota semplice non permanente.",
				"Vincolo di posizione già presente",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
			return true;
		}

		// The undo snapshot is taken after all refusals and before any change, so undo returns to
		// the state before this constraint.
		SaveStateForUndo();

		var constraintAxis = GetDistanceConstraintAxis(edge);
		if (dialogResult.IsPermanent)
		{
			RemoveExistingPermanentConstraintOnAxis(source.Id, constraintAxis);
		}

		// The counter is updated only after the annotation is styled and added, so numbering
		// advances only when a constraint is created.
		var index = _pinnedMeasureCounter + 1;
		var annotation = new PinnedMeasurementAnnotation
		{
			Index = index,
			Kind = PinnedMeasurementKind.DistanceConstraint,
			ConstraintSourceItemId = source.Id,
			ConstraintTargetItemId = target!.Id,
			ConstraintTargetEdge = edge,
			ConstraintSourceReference = dialogResult.SourceReference,
			ConstraintDistanceMm = Math.Max(0d, dialogResult.DistanceMm),
			ConstraintDirectionSign = dialogResult.DirectionSign < 0 ? -1 : 1,
			IsPermanentDistanceConstraint = dialogResult.IsPermanent
		};

		ApplyDefaultStyleToPinnedMeasurement(annotation);

		_pinnedMeasureCounter = index;
		_pinnedMeasurements.Add(annotation);
		// The source is moved first, then the measurement geometry is rebuilt from the new
		// position before selection and redraw.
		ApplyDistanceConstraintPosition(annotation);
		UpdateDistanceConstraintMeasurementGeometry(annotation);
		SelectPinnedMeasurement(annotation);
		RedrawPinnedMeasurements();
		RefreshSelectionVisuals();
		UpdateInspector();
		QueueSkiaWorkspaceRenderRefresh();
		QueueVirtualWorkspaceSheetPreviewRefresh();
		var kindText = dialogResult.IsPermanent ? "vincolo permanente" : "quota semplice";
		UpdateStatus(Loc.F("Status.063", $"Quota #{annotation.Index} creata come {kindText}. Clicca un altro lato per aggiungere una seconda quota oppure premi Esc."));
		return true;
	}

	private bool TryPickDistanceConstraintTargetEdge(
		WorkspaceItem source,
		Point viewportPoint,
		out WorkspaceItem? target,
		out DistanceConstraintTargetEdge edge)
	{
		target = null;
		edge = DistanceConstraintTargetEdge.Left;
		var bestDistance = double.MaxValue;
		// The source and everything that moves with it are skipped, so an object cannot be
		// measured against itself or its own group.
		var movementUnit = GetDistanceConstraintMovementUnit(source).ToHashSet();

		foreach (var candidate in _workspaceItems)
		{
			if (movementUnit.Contains(candidate) || !IsItemVisible(candidate)) continue;

			foreach (var (start, end) in GetItemSnapSegments(candidate))
			{
				var delta = end - start;
				// Segments shorter than 0.05 are ignored. An edge counts when one coordinate
				// changes by at most 0.02 and the other by more than 0.05.
				if (delta.Length <= 0.05) continue;

				// Here "horizontal" means a segment with constant X. It becomes a Left or Right
				// edge, and the constant-Y case becomes Top or Bottom.
				var horizontal = Math.Abs(delta.X) <= 0.02 && Math.Abs(delta.Y) > 0.05;
				var vertical = Math.Abs(delta.Y) <= 0.02 && Math.Abs(delta.X) > 0.05;
				if (!horizontal && !vertical) continue;

				var edgeStart = CanvasToScreen(start);
				var edgeEnd = CanvasToScreen(end);
				var distance = DistanceFromPointToSegment(viewportPoint, edgeStart, edgeEnd);
				// Distance is measured in screen pixels, so the 12 px pick radius stays the same
				// at any zoom. With strict comparison, the earlier segment wins a tie.
				if (distance > 12d || distance >= bestDistance) continue;

				var bounds = GetItemBounds(candidate);
				var middle = new Point((start.X + end.X) / 2.0, (start.Y + end.Y) / 2.0);
				DistanceConstraintTargetEdge selectedEdge;
				if (horizontal)
				{
					// The edge side comes from the segment midpoint against the bounds centre.
					// Bounds from Left 10 with width 40 give centre 30, so a segment at X 10 is
					// Left and one at X 50 is Right. A midpoint exactly at the centre gives Left
					// or Top.
					selectedEdge = middle.X <= bounds.Left + bounds.Width / 2.0
						? DistanceConstraintTargetEdge.Left
						: DistanceConstraintTargetEdge.Right;
				}
				else
				{
					selectedEdge = middle.Y <= bounds.Top + bounds.Height / 2.0
						? DistanceConstraintTargetEdge.Top
						: DistanceConstraintTargetEdge.Bottom;
				}

				bestDistance = distance;
				target = candidate;
				edge = selectedEdge;
			}
		}

		return target is not null;
	}
}
