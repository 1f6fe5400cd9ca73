/*
 * Serves a mobile remote control surface for the main window: it answers state queries and runs
 * commands that arrive from the LiveCanvas integration. Calls from other threads are marshalled
 * onto the WPF dispatcher, so all layer, item and job fields are read and changed on the UI
 * thread. Command ids are routed by prefix: layer ids go to a local switch, voice and laser ids to
 * their own handlers, and anything else is looked up in the remote command definitions and checked
 * for availability and hold confirmation. Every path returns an ok flag and a user-facing message
 * instead of throwing. Layer edits refuse to change or remove the Construction layer, and each
 * real edit calls SaveStateForUndo before any field is changed.
 */
using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Mitania.LiveCanvas;
using WpfApplication = System.Windows.Application;

namespace Mitania
{
    // Main WPF window that coordinates machine setup, layers, editing, and laser job execution.
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Static handler that takes the window from sender rather than from this; it does nothing
        /// if sender is not a MainWindow.
        /// </summary>
        private static void MainWindow_MobileRemoteLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is MainWindow window)
            {
                window.InitializeLiveCanvasIntegration();
            }
        }

        /// <summary>
        /// Adds a copy of the selected layer's settings under a new id and selects it. The copy
        /// shares the source's order, and the name breaks the tie, so it lands right after the
        /// source. Items stay on the source layer.
        /// </summary>
        private void DuplicateSelectedWorkspaceLayer()
        {
            // A null result means no layer is selected, and the method then does nothing, with no
            // undo entry and no UI refresh.
            WorkspaceLayer? source = GetSelectedWorkspaceLayer();
            if (source == null)
                return;

            // Called before the copy is added, so the recorded state still has only the source
            // layer.
            SaveStateForUndo("DuplicateSelectedWorkspaceLayer");
            WorkspaceLayer copy = source.Clone();
            // A fresh 32-character hex Guid ("N" format) keeps the copy's id distinct from every
            // existing layer id, because the clone would otherwise carry the source's id.
            copy.Id = Guid.NewGuid().ToString("N");
            copy.Name = source.Name + " copia";
            _workspaceLayers.Add(copy);
            NormalizeLayerOrders();
            _selectedLayerId = copy.Id;
            UpdateOperationPanelUI();
        }

        /// <summary>
        /// Returns one state object per remote command definition, built fresh on each call from
        /// the current window state.
        /// </summary>
        private IReadOnlyList<LiveCanvasRemoteCommandState> GetMobileRemoteCommandsThreadSafe()
        {
            // When called from a server or worker thread, the method re-enters itself
            // synchronously through Dispatcher.Invoke; on the UI thread the check passes and the
            // list is built directly.
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(new System.Func<IReadOnlyList<LiveCanvasRemoteCommandState>>(GetMobileRemoteCommandsThreadSafe));
            }

            return BuildMobileRemoteCommandDefinitions()
                .Select(command => command.BuildState())
                .ToArray();
        }

        /// <summary>
        /// The returned task completes only after the command has run on the UI thread, so callers
        /// on other threads can await the result without touching WPF objects themselves.
        /// </summary>
        private Task<LiveCanvasApiResult> ExecuteMobileRemoteCommandAsync(LiveCanvasCommandRequest request)
        {
            if (!Dispatcher.CheckAccess())
            {
                // InvokeAsync queues the work on the dispatcher and does not block the calling
                // thread; the task's result is the LiveCanvasApiResult of the core method.
                return Dispatcher.InvokeAsync(() => ExecuteMobileRemoteCommandCore(request)).Task;
            }

            // Already on the UI thread, so the command runs right away and its result is wrapped
            // in an already completed task.
            return Task.FromResult(ExecuteMobileRemoteCommandCore(request));
        }

        /// <summary>
        /// Prefix routing runs before the definition lookup, so ids under remote.voice.,
        /// remote.layer. and remote.laser. never reach the generic checks below. Matching is
        /// ordinal and case-sensitive.
        /// </summary>
        private LiveCanvasApiResult ExecuteMobileRemoteCommandCore(LiveCanvasCommandRequest request)
        {
            if (request.Id.StartsWith("remote.voice.", StringComparison.Ordinal))
            {
                return ExecuteMobileRemoteVoiceCommand(request);
            }

            if (request.Id.StartsWith("remote.layer.", StringComparison.Ordinal))
            {
                return ExecuteMobileRemoteLayerCommand(request);
            }

            if (request.Id.StartsWith("remote.laser.", StringComparison.Ordinal))
            {
                return ExecuteMobileRemoteLaserControlCommand(request);
            }

            // Definitions are rebuilt on every request, so IsEnabled and Execute reflect the state
            // at the moment the command arrives.
            var command = BuildMobileRemoteCommandDefinitions()
                .FirstOrDefault(candidate => string.Equals(candidate.Id, request.Id, StringComparison.Ordinal));
            if (command == null)
            {
                return new LiveCanvasApiResult { Ok = false, Message = "Comando sconosciuto." };
            }

            if (!command.IsEnabled())
            {
                return new LiveCanvasApiResult
                {
                    Ok = false,
                    Message = command.Label + " non è disponibile nello stato corrente."
                };
            }

            // A hold command passes if either the Confirmed flag is set or Value is exactly
            // "hold-confirmed" (ordinal). A plain tap with neither is refused before Execute runs.
            if (command.RequiresHold && !request.Confirmed && !string.Equals(request.Value, "hold-confirmed", StringComparison.Ordinal))
            {
                return new LiveCanvasApiResult
                {
                    Ok = false,
                    Message = command.Label + " richiede una pressione prolungata."
                };
            }

            // An exception thrown by Execute is turned into a failed result carrying its message,
            // so the caller always gets a result instead of a faulted task.
            try
            {
                command.Execute();
                return new LiveCanvasApiResult { Ok = true, Message = command.Label + ": comando eseguito." };
            }
            catch (Exception ex)
            {
                return new LiveCanvasApiResult { Ok = false, Message = command.Label + ": " + ex.Message };
            }
        }

        /// <summary>
        /// Builds the full snapshot the remote shows: every listed layer with its settings and move
        /// flags, plus the machine and job panel state. Like the command list, it runs on the UI
        /// thread through Dispatcher.Invoke.
        /// </summary>
        private LiveCanvasWorkspaceControlState GetMobileRemoteWorkspaceControlStateThreadSafe()
        {
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(new System.Func<LiveCanvasWorkspaceControlState>(GetMobileRemoteWorkspaceControlStateThreadSafe));
            }

            // Called before reading _workspaceLayers, so the snapshot is built after the default
            // layers have been checked.
            EnsureDefaultWorkspaceLayers();
            // Layers are sorted by Order first and then filtered; default guide layers that
            // IsUnusedDefaultGuideLayer matches are left out of the list and also out of the solo
            // test below.
            List<WorkspaceLayer> orderedLayers = _workspaceLayers
                .OrderBy(layer => layer.Order)
                .Where(layer => !IsUnusedDefaultGuideLayer(layer))
                .ToList();
            WorkspaceLayer selectedLayer = GetSelectedWorkspaceLayer();
            // Only non-Construction layers take part in reordering. For a Construction layer
            // FindIndex returns -1, so both CanMoveUp and CanMoveDown come out false.
            List<WorkspaceLayer> movableLayers = orderedLayers
                .Where(layer => !IsConstructionWorkspaceLayer(layer.Id))
                .ToList();
            IReadOnlyList<LiveCanvasLayerControlState> layers = orderedLayers
                .Select(layer =>
                {
                    // Example with three movable layers: index 0 gives CanMoveUp false and
                    // CanMoveDown true; index 2 gives CanMoveUp true and CanMoveDown false.
                    int movableIndex = movableLayers.FindIndex(candidate => string.Equals(candidate.Id, layer.Id, StringComparison.Ordinal));
                    // Solo means this layer is visible and every other listed layer is hidden.
                    // With only one listed layer the All over an empty sequence is true, so a lone
                    // visible layer reports Solo.
                    bool isSoloVisible =
                        layer.IsVisible &&
                        orderedLayers.Where(candidate => !string.Equals(candidate.Id, layer.Id, StringComparison.Ordinal))
                            .All(candidate => !candidate.IsVisible);
                    return new LiveCanvasLayerControlState
                    {
                        Id = layer.Id,
                        Name = layer.Name,
                        Color = layer.Color,
                        Operation = GetMobileRemoteOperationKey(layer.Operation),
                        OperationLabel = GetMobileRemoteOperationLabel(layer.Operation),
                        PowerPercent = layer.PowerPercent,
                        WorkSpeed = LaserSpeedUnits.ToDisplayUnit(layer.WorkSpeed, CurrentSpeedUnitMode),
                        Passes = Math.Max(1, layer.Passes),
                        KerfOffset = layer.KerfOffset,
                        AirAssist = layer.EnableAirAssist,
                        LaserMode = NormalizeLayerLaserMode(layer.LaserMode),
                        Visible = layer.IsVisible,
                        Locked = layer.IsLocked,
                        OutputEnabled = layer.IsOutputEnabled,
                        Solo = isSoloVisible,
                        Construction = IsConstructionWorkspaceLayer(layer.Id),
                        ItemCount = _workspaceItems.Count(item => string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal)),
                        CanMoveUp = movableIndex > 0,
                        CanMoveDown = movableIndex >= 0 && movableIndex < movableLayers.Count - 1
                    };
                })
                .ToArray();
            // Connected requires both a configured connection and a controller verified for that
            // session key; the display name is only looked up when connected.
            var connection = BuildActiveGrblConnectionConfiguration();
            bool connected = connection.IsConfigured && GrblConnectionSessionManager.IsControllerVerifiedForSession(connection.SessionKey);
            MultiLaserJobState multiJob = ActiveMultiLaserWorkspace?.Job;
            // A running multi-laser job takes priority: its Paused, PauseRequested, Phase and
            // Progress values replace the ones read from the main job panel.
            bool multiRunning = multiJob?.Running == true;
            bool localRunning = _mainLaserJobRunning;
            bool machineRunning = multiRunning || localRunning;
            // Movement is offered only while no job of either kind runs and no automatic homing
            // attempt is in progress; CanStart, FrameLaserAvailable and PointMove depend on it.
            bool canMove = !machineRunning && !_automaticHomingAttemptInProgress;
            var laser = new LiveCanvasLaserControlState
            {
                MachineName = GetMachineConnectionIndicatorName(),
                Connected = connected,
                ConnectionName = connected ? GrblConnectionSessionManager.GetConnectionDisplayName(connection.SessionKey) : string.Empty,
                Running = machineRunning,
                Paused = multiRunning ? multiJob.Paused : _mainLaserPaused,
                PauseRequested = multiRunning ? multiJob.PauseRequested : _mainLaserPauseRequested,
                Phase = multiRunning ? multiJob.Phase : MainJobPhaseTextBlock?.Text ?? (localRunning ? "Lavorazione in corso" : "Pronto"),
                Progress = multiRunning ? multiJob.ProgressPercent : MainJobProgressBar?.Value ?? 0,
                Time = MainJobTimeTextBlock?.Text ?? string.Empty,
                FrameLaserEnabled = _mainFrameGuideLaserActive,
                FrameLaserAvailable = canMove && !_mainFrameGuideLaserToggleBusy && !IsCurrentMachineCo2,
                FrameLaserPower = GetMainFrameGuideLaserPowerPercent(),
                JogStep = GetMainLaserJogStep(),
                JogSpeed = LaserSpeedUnits.ToDisplayUnit(GetMainLaserJogSpeed(), CurrentSpeedUnitMode),
                SpeedUnit = CurrentSpeedUnitLabel,
                StartMode = _laserJobStartMode.ToString(),
                StartAnchor = _laserJobStartAnchor.ToString(),
                PointMoveEnabled = _pointMoveModeEnabled,
                CanMove = canMove,
                CanStart = canMove && MainJobStartButton?.IsEnabled == true,
                CanPause = machineRunning && MainJobPauseButton?.IsEnabled == true,
                CanStop = machineRunning,
                Summary = LimitMobileRemoteText(MainJobSummaryTextBlock?.Text, 6000),
                GCodeLog = TailMobileRemoteText(MainJobLogTextBox?.Text, 9000)
            };

            // HasSelection reports whether any canvas items are selected; the layer assign command
            // refuses when it is false.
            return new LiveCanvasWorkspaceControlState
            {
                SelectedLayerId = selectedLayer?.Id ?? string.Empty,
                SpeedUnit = CurrentSpeedUnitLabel,
                HasSelection = _selectedItems.Count > 0,
                Layers = layers,
                Laser = laser
            };
        }

        /// <summary>
        /// Maps operations to the keys the remote sends back; ParseMobileRemoteOperation reverses
        /// it for these four keys. Any value not listed is shown as "cut".
        /// </summary>
        private static string GetMobileRemoteOperationKey(OperationKind operation)
        {
            switch (operation)
            {
                case OperationKind.Engrave:
                    return "engrave";
                case OperationKind.EngraveFill:
                    return "fill";
                case OperationKind.Guide:
                    return "guide";
                default:
                    return "cut";
            }
        }

        private static string GetMobileRemoteOperationLabel(OperationKind operation)
        {
            switch (operation)
            {
                case OperationKind.Engrave:
                    return Loc.T("Incisione");
                case OperationKind.EngraveFill:
                    return Loc.T("Riempimento");
                case OperationKind.Guide:
                    return Loc.T("Segno / guida");
                default:
                    return Loc.T("Taglio");
            }
        }

        /// <summary>
        /// Input is trimmed and lower-cased, so " Fill " parses as EngraveFill. Null, empty or
        /// unknown text becomes Cut without an error.
        /// </summary>
        private static OperationKind ParseMobileRemoteOperation(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "engrave":
                    return OperationKind.Engrave;
                case "fill":
                    return OperationKind.EngraveFill;
                case "guide":
                    return OperationKind.Guide;
                default:
                    return OperationKind.Cut;
            }
        }

        /// <summary>
        /// Keeps the start of the text. Example: a 7000-character summary with maximumLength 6000
        /// returns characters 0 to 5999; null gives an empty string.
        /// </summary>
        private static string LimitMobileRemoteText(string value, int maximumLength)
        {
            var text = value ?? string.Empty;
            return text.Length <= maximumLength ? text : text.Substring(0, maximumLength);
        }

        /// <summary>
        /// Keeps the end of the text, so the newest part of a log survives. Example: 10000
        /// characters with maximumLength 9000 gives Substring(1000, 9000).
        /// </summary>
        private static string TailMobileRemoteText(string value, int maximumLength)
        {
            var text = value ?? string.Empty;
            return text.Length <= maximumLength ? text : text.Substring(text.Length - maximumLength, maximumLength);
        }

        /// <summary>
        /// Request.Value carries a layer id, a JSON payload, or "id|value" depending on the
        /// command. Any exception thrown while handling it becomes a failed result with the
        /// exception message.
        /// </summary>
        private LiveCanvasApiResult ExecuteMobileRemoteLayerCommand(LiveCanvasCommandRequest request)
        {
            try
            {
                switch (request.Id)
                {
                    case "remote.layer.add":
                        AddLayerButton_Click(this, new RoutedEventArgs());
                        return MobileRemoteSuccess("Nuovo layer creato e selezionato.");

                    case "remote.layer.duplicate":
                        // An optional id in Value makes that layer the selected one first, because
                        // DuplicateSelectedWorkspaceLayer copies whatever layer is selected.
                        if (!string.IsNullOrWhiteSpace(request.Value))
                        {
                            SelectWorkspaceLayer(request.Value);
                        }

                        DuplicateSelectedWorkspaceLayer();
                        return MobileRemoteSuccess("Layer duplicato.");

                    case "remote.layer.delete":
                        return DeleteWorkspaceLayerFromMobileRemote(request.Value);

                    case "remote.layer.show-all":
                        ShowAllWorkspaceLayers();
                        return MobileRemoteSuccess("Tutti i layer sono visibili.");

                    case "remote.layer.select":
                        // The layer is checked before selection so an unknown id is reported
                        // rather than passed to SelectWorkspaceLayer.
                        if (GetLayerById(request.Value) == null)
                        {
                            return MobileRemoteFailure("Layer non trovato.");
                        }

                        SelectWorkspaceLayer(request.Value);
                        return MobileRemoteSuccess("Layer attivo: " + GetLayerById(request.Value)?.Name + ".");

                    case "remote.layer.update":
                        return UpdateWorkspaceLayerFromMobileRemote(request.Value);

                    case "remote.layer.fill-settings":
                        return UpdateWorkspaceLayerFillFromMobileRemote(request.Value);

                    case "remote.layer.color":
                        // Split with a count of 2 cuts only at the first '|': "id|#12AB34" gives
                        // the id and the colour text; without a '|' the length is 1 and the
                        // command fails.
                        var colorParts = (request.Value ?? string.Empty).Split('|', 2);
                        if (colorParts.Length != 2 ||
                            GetLayerById(colorParts[0]) == null ||
                            !TryNormalizeMobileRemoteColor(colorParts[1], out string normalizedColor))
                        {
                            return MobileRemoteFailure("Colore layer non valido.");
                        }

                        ApplyLayerColor(colorParts[0], normalizedColor);
                        return MobileRemoteSuccess("Colore layer aggiornato.");

                    case "remote.layer.visible":
                        // The four flag commands share one handler; the flag name picks which
                        // property is read and changed.
                        return ToggleWorkspaceLayerFlagFromMobileRemote(request.Value, "visible");
                    case "remote.layer.locked":
                        return ToggleWorkspaceLayerFlagFromMobileRemote(request.Value, "locked");
                    case "remote.layer.output":
                        return ToggleWorkspaceLayerFlagFromMobileRemote(request.Value, "output");
                    case "remote.layer.laser-mode":
                        return ToggleWorkspaceLayerFlagFromMobileRemote(request.Value, "laser-mode");

                    case "remote.layer.solo":
                        ShowOnlyWorkspaceLayer(request.Value);
                        return MobileRemoteSuccess("Mostrato soltanto il layer selezionato.");

                    case "remote.layer.move-up":
                        // The direction argument is -1 for up and 1 for down.
                        MoveLayer(request.Value, -1);
                        return MobileRemoteSuccess("Layer spostato verso l'alto.");

                    case "remote.layer.move-down":
                        MoveLayer(request.Value, 1);
                        return MobileRemoteSuccess("Layer spostato verso il basso.");

                    case "remote.layer.assign":
                        // Assignment needs at least one selected canvas item; with none it fails
                        // before the target layer is looked at.
                        if (_selectedItems.Count == 0)
                        {
                            return MobileRemoteFailure("Nessun oggetto selezionato sul progetto.");
                        }

                        AssignSelectedItemsToLayer(request.Value);
                        return MobileRemoteSuccess("Selezione assegnata al layer.");

                    case "remote.layer.items":
                        var selectedLayer = GetLayerById(request.Value);
                        // The item count is only computed for a known layer; an unknown id yields
                        // the "not found" failure.
                        int itemCount = selectedLayer == null
                            ? 0
                            : _workspaceItems.Count(item => string.Equals(item.LayerId, selectedLayer.Id, StringComparison.Ordinal));
                        return selectedLayer == null
                            ? MobileRemoteFailure("Layer non trovato.")
                            : MobileRemoteSuccess(selectedLayer.Name + ": " + itemCount + " oggetti.");

                    default:
                        return MobileRemoteFailure("Comando layer sconosciuto.");
                }
            }
            catch (Exception ex)
            {
                return MobileRemoteFailure("Comando layer non eseguito: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies a JSON payload of name, operation, power, speed, passes, kerf and air assist to
        /// one layer. Bad JSON, an unknown or protected layer, or any out-of-range value fails
        /// without changing anything.
        /// </summary>
        private LiveCanvasApiResult UpdateWorkspaceLayerFromMobileRemote(string json)
        {
            MobileRemoteLayerUpdate data;
            try
            {
                // Property names are matched case-insensitively, so "powerPercent" and
                // "PowerPercent" both bind. Only JsonException is caught here; other exceptions
                // reach the catch in ExecuteMobileRemoteLayerCommand.
                data = JsonSerializer.Deserialize<MobileRemoteLayerUpdate>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (JsonException)
            {
                return MobileRemoteFailure("Parametri layer non validi.");
            }

            // data?.Id keeps the lookup from throwing when the JSON was the literal null; the next
            // check then reports the layer as not found.
            WorkspaceLayer layer = GetLayerById(data?.Id);
            if (data == null || layer == null)
            {
                return MobileRemoteFailure("Layer non trovato.");
            }

            if (IsConstructionWorkspaceLayer(layer.Id))
            {
                return MobileRemoteFailure("Il layer Costruzione è protetto.");
            }

            // A blank name becomes "Layer"; other names are trimmed and cut to 48 characters.
            string normalizedName = string.IsNullOrWhiteSpace(data.Name) ? "Layer" : data.Name.Trim();
            normalizedName = normalizedName.Length <= 48 ? normalizedName : normalizedName.Substring(0, 48);
            OperationKind normalizedOperation = ParseMobileRemoteOperation(data.Operation);
            // The speed arrives in the remote's display unit and is stored in internal units,
            // mirroring the ToDisplayUnit call in the state snapshot.
            double normalizedSpeed = LaserSpeedUnits.FromDisplayUnit(data.WorkSpeed, CurrentSpeedUnitMode);
            // Power must be 0–100, passes 1–99 and kerf 0–20. NaN and infinities are rejected for
            // every double. Speed is checked after conversion to internal units, at most 100000
            // mm/min.
            bool outsideParameterRange =
                !double.IsFinite(data.PowerPercent) || data.PowerPercent < 0 || data.PowerPercent > 100 ||
                !double.IsFinite(normalizedSpeed) || normalizedSpeed <= 0 || normalizedSpeed > 100000.0 ||
                data.Passes is < 1 or > 99 ||
                !double.IsFinite(data.KerfOffset) || data.KerfOffset < 0 || data.KerfOffset > 20;
            if (outsideParameterRange)
            {
                return MobileRemoteFailure("Controlla potenza, velocità, passaggi e kerf.");
            }

            // Doubles are compared with a 0.0001 tolerance, so power 50 against 50.00005 counts as
            // unchanged. When nothing differs the method returns success without an undo entry or
            // any refresh.
            bool hasChanges =
                !string.Equals(layer.Name, normalizedName, StringComparison.Ordinal) ||
                layer.Operation != normalizedOperation ||
                Math.Abs(layer.PowerPercent - data.PowerPercent) > 0.0001 ||
                Math.Abs(layer.WorkSpeed - normalizedSpeed) > 0.0001 ||
                layer.Passes != data.Passes ||
                Math.Abs(layer.KerfOffset - data.KerfOffset) > 0.0001 ||
                layer.EnableAirAssist != data.AirAssist;
            if (!hasChanges)
            {
                return MobileRemoteSuccess("Parametri layer già aggiornati.");
            }

            SaveStateForUndo("UpdateWorkspaceLayerFromMobileRemote");
            bool operationChanged = layer.Operation != normalizedOperation;
            // Decided before the operation is overwritten: the colour is replaced only when the
            // operation changes and the current colour is blank or one
            // IsKnownOperationDefaultColor accepts, so a user-chosen colour is kept.
            bool replaceKnownDefaultColor = operationChanged &&
                (string.IsNullOrWhiteSpace(layer.Color) || IsKnownOperationDefaultColor(layer.Color));
            layer.Name = normalizedName;
            layer.Operation = normalizedOperation;
            layer.PowerPercent = data.PowerPercent;
            layer.WorkSpeed = normalizedSpeed;
            layer.Passes = data.Passes;
            layer.KerfOffset = data.KerfOffset;
            layer.EnableAirAssist = data.AirAssist;
            if (replaceKnownDefaultColor)
            {
                layer.Color = ColorToHex(GetOperationColor(layer.Operation));
            }

            // The edited layer becomes the selected layer, so the operation panel refreshed below
            // shows it.
            _selectedLayerId = layer.Id;
            if (operationChanged)
            {
                // Items on the layer are updated only when the operation changed; power, speed and
                // the other values are stored on the layer alone.
                ApplyLayerOperationToItems(layer, true);
            }

            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            RefreshMainLaserJobPanel();
            UpdateStatus(Loc.F("Status.086", $"Layer aggiornato dal Remote: {layer.Name}."));
            return MobileRemoteSuccess("Layer " + layer.Name + " aggiornato.");
        }

        /// <summary>
        /// Value is "layerId" to flip the flag, or "layerId|true" / "layerId|false" to set it. A
        /// second part that bool.TryParse rejects, such as "yes", also flips.
        /// </summary>
        private LiveCanvasApiResult ToggleWorkspaceLayerFlagFromMobileRemote(string value, string flag)
        {
            var parts = (value ?? string.Empty).Split('|', 2);
            string layerId = parts[0];
            bool? requestedState = parts.Length == 2 && bool.TryParse(parts[1], out bool parsedState)
                ? parsedState
                : null;
            WorkspaceLayer layer = GetLayerById(layerId);
            // Local function reads the current flag value; it is called only after the null check
            // below. For laser-mode, true means the layer uses M4.
            bool CurrentState() => flag switch
            {
                "visible" => layer.IsVisible,
                "locked" => layer.IsLocked,
                "output" => layer.IsOutputEnabled,
                "laser-mode" => NormalizeLayerLaserMode(layer.LaserMode) == LayerLaserModeM4,
                _ => false
            };

            if (layer == null)
            {
                return MobileRemoteFailure("Layer non trovato.");
            }

            // When the requested value already holds, success is returned without an undo entry,
            // so repeated taps from the remote change nothing.
            if (requestedState.HasValue && CurrentState() == requestedState.Value)
            {
                return MobileRemoteSuccess("Layer " + layer.Name + ": stato già corretto.");
            }

            SaveStateForUndo("ToggleWorkspaceLayerFlagFromMobileRemote");
            switch (flag)
            {
                case "visible":
                    layer.IsVisible = requestedState ?? !layer.IsVisible;
                    if (IsConstructionWorkspaceLayer(layer.Id))
                    {
                        // The Construction layer's visibility is copied to the construction
                        // geometry field; hiding it also drops construction geometry from the
                        // current selection.
                        _constructionGeometryVisible = layer.IsVisible;
                        if (!layer.IsVisible)
                        {
                            RemoveConstructionGeometryFromCurrentSelection();
                        }
                    }
                    QueueSkiaWorkspaceRenderRefresh();
                    break;
                case "locked":
                    layer.IsLocked = requestedState ?? !layer.IsLocked;
                    if (IsConstructionWorkspaceLayer(layer.Id))
                    {
                        // Locking the Construction layer likewise copies the value to the
                        // construction lock field and clears construction geometry from the
                        // selection.
                        _constructionGeometryLocked = layer.IsLocked;
                        if (layer.IsLocked)
                        {
                            RemoveConstructionGeometryFromCurrentSelection();
                        }
                    }
                    break;
                case "output":
                    if (IsConstructionWorkspaceLayer(layer.Id))
                    {
                        return MobileRemoteFailure("Il layer Costruzione non genera output laser.");
                    }
                    layer.IsOutputEnabled = requestedState ?? !layer.IsOutputEnabled;
                    break;
                case "laser-mode":
                    if (IsConstructionWorkspaceLayer(layer.Id))
                    {
                        return MobileRemoteFailure("Il layer Costruzione non usa M3/M4.");
                    }
                    // M4 is true when the normalized mode equals LayerLaserModeM4; any other
                    // normalized value counts as M3 and flips to M4.
                    bool currentM4 = NormalizeLayerLaserMode(layer.LaserMode) == LayerLaserModeM4;
                    bool enableM4 = requestedState ?? !currentM4;
                    layer.LaserMode = enableM4 ? LayerLaserModeM4 : LayerLaserModeM3;
                    break;
                default:
                    return MobileRemoteFailure("Comando layer non valido.");
            }

            // The Construction layer is never made the selected layer; any other toggled layer
            // becomes the selected one.
            if (!IsConstructionWorkspaceLayer(layer.Id))
            {
                _selectedLayerId = layer.Id;
            }
            UpdateOperationPanelUI();
            RefreshSelectionVisuals();
            RefreshMainLaserJobPanel();
            MarkProjectChangedForRecovery();
            return MobileRemoteSuccess("Layer " + layer.Name + " aggiornato.");
        }

        /// <summary>
        /// Removes a user layer and moves its items to another layer. It fails for an unknown id,
        /// for the Construction layer, and when no other non-Construction layer would remain.
        /// </summary>
        private LiveCanvasApiResult DeleteWorkspaceLayerFromMobileRemote(string layerId)
        {
            EnsureDefaultWorkspaceLayers();
            WorkspaceLayer layer = GetLayerById(layerId);
            if (layer == null)
            {
                return MobileRemoteFailure("Layer non trovato.");
            }

            if (IsConstructionWorkspaceLayer(layer.Id))
            {
                return MobileRemoteFailure("Il layer Costruzione è protetto.");
            }

            List<WorkspaceLayer> userLayers = _workspaceLayers
                .Where(candidate => !string.Equals(candidate.Id, layer.Id, StringComparison.Ordinal) && !IsConstructionWorkspaceLayer(candidate.Id))
                .ToList();
            if (userLayers.Count == 0)
            {
                return MobileRemoteFailure("Deve rimanere almeno un layer laser.");
            }

            // The replacement prefers a layer with the same operation, then the lowest Order.
            // Example: deleting a Cut layer with Engrave (Order 1) and Cut (Order 3) left picks
            // the Cut layer.
            WorkspaceLayer replacement = userLayers
                .OrderBy(candidate => candidate.Operation == layer.Operation ? 0 : 1)
                .ThenBy(candidate => candidate.Order)
                .First();
            // The item list is materialized before any change, so the count in the final message
            // is the number of items actually moved.
            List<WorkspaceItem> assignedItems = _workspaceItems
                .Where(item => string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal))
                .ToList();

            SaveStateForUndo("DeleteWorkspaceLayerFromMobileRemote");
            foreach (WorkspaceItem item in assignedItems)
            {
                // Each moved item takes the replacement's id and operation and is attached to it
                // again, then its visual is refreshed.
                item.LayerId = replacement.Id;
                item.IsLayerDetached = false;
                item.Operation = replacement.Operation;
                ApplyItemToVisual(item, true, true);
            }

            // Orders are normalized after removal, and the replacement becomes the selected layer.
            _workspaceLayers.Remove(layer);
            NormalizeLayerOrders();
            _selectedLayerId = replacement.Id;
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            RefreshMainLaserJobPanel();
            return MobileRemoteSuccess(
                assignedItems.Count == 0
                    ? "Layer " + layer.Name + " eliminato."
                    : $"Layer {layer.Name} eliminato; {assignedItems.Count} oggetti spostati su {replacement.Name}.");
        }

        /// <summary>
        /// Accepts "#RRGGBB" or "#" plus eight hex digits and returns the eight-digit form in upper
        /// case; anything else returns false with an empty colour.
        /// </summary>
        private static bool TryNormalizeMobileRemoteColor(string value, out string color)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 7 && text[0] == '#')
            {
                // Six-digit input gets FF put in front of its digits. Example: "#12ab34" becomes
                // "#FF12ab34" and leaves as "#FF12AB34".
                text = "#FF" + text[1..];
            }

            // The eight digits must parse as a uint in hex, which rejects non-hex characters; the
            // parsed number itself is discarded.
            if (text.Length == 9 &&
                text[0] == '#' &&
                uint.TryParse(
                    text[1..],
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out _))
            {
                color = text.ToUpperInvariant();
                return true;
            }

            color = string.Empty;
            return false;
        }
    }
}
