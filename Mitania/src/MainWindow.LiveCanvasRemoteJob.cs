/*
 * Checks whether the current laser job may be started remotely from the live canvas, exports
 * visible workspace items as a simple overlay, and queues remote start and stop requests onto the
 * UI thread. The preview and overlay methods read window state, so a call from another thread is
 * re-run synchronously on the dispatcher. The preview runs its checks in a fixed order, and the
 * first failing check returns with a message. The G-code it builds is hashed into a fingerprint,
 * so a later start request can carry the same value as expectedFingerprint.
 */
using System.Windows;
using Mitania.LiveCanvas;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Ready becomes true only after every check passes. An early return leaves Ready false,
        /// and any field assigned after that check keeps its default value.
        /// </summary>
        private LiveCanvasJobPreview GetLiveCanvasJobPreviewThreadSafe()
        {
            if (!Dispatcher.CheckAccess())
            {
                // The whole method runs again on the UI thread, and the calling thread blocks
                // until the result comes back.
                return Dispatcher.Invoke(GetLiveCanvasJobPreviewThreadSafe);
            }

            var preview = new LiveCanvasJobPreview();
            try
            {
                // Busy states are checked first, before any options are gathered or any G-code is
                // built.
                if (_automaticHomingAttemptInProgress)
                {
                    preview.Message = "Homing automatico in corso. Attendi il completamento.";
                    return preview;
                }

                if (_mainLaserJobRunning)
                {
                    preview.Message = "Una lavorazione laser è già in corso.";
                    return preview;
                }

                var options = GatherMainLaserJobOptions();
                // A remote start is refused when the job starts from the current position, because
                // the head could have moved after confirmation. The user has to start that job
                // locally.
                if (options.StartMode == LaserJobStartMode.CurrentPosition)
                {
                    preview.Message = "Avvio remoto non disponibile con Posizione attuale: la testa potrebbe essere stata spostata dopo la conferma. Avvia localmente da Mitania.";
                    return preview;
                }

                if (!TryValidateLaserJobOriginForExecution(options, out var originError))
                {
                    preview.Message = originError;
                    return preview;
                }

                // Deferred raster paths are included so that the path count and bounds cover the
                // whole job.
                var summary = BuildLaserJobSummary(includeDeferredRasterPaths: true);
                // These fields are filled before the empty-project check, so even a preview with
                // no paths still reports counts, port and bounds.
                preview.PathCount = summary.Paths.Count;
                preview.ObjectCount = summary.SupportedObjectCount;
                preview.Port = options.PortName;
                // For example, width 120.5, height 80, left 10 and top 5 give "120.5 × 80 mm · X
                // 10 Y 5". Empty bounds give "--".
                preview.Bounds = summary.Bounds.IsEmpty
                    ? "--"
                    : $"{summary.Bounds.Width:0.##} × {summary.Bounds.Height:0.##} mm · X {summary.Bounds.Left:0.##} Y {summary.Bounds.Top:0.##}";

                if (summary.Paths.Count == 0)
                {
                    preview.Message = "Non c'è nessun percorso lavorabile nel progetto.";
                    return preview;
                }

                if (string.IsNullOrWhiteSpace(options.PortName))
                {
                    preview.Message = "Seleziona la porta COM del laser nel pannello Mitania.";
                    return preview;
                }

                // Being outside the machine area blocks the start only when
                // ShouldBlockOutsideMachineArea says so. Otherwise insideMachine and boundsMessage
                // are kept for the warning step further down.
                var insideMachine = ValidateMainLaserJobInsideMachineArea(summary, options, out var boundsMessage);
                if (!insideMachine && ShouldBlockOutsideMachineArea())
                {
                    preview.Message = boundsMessage;
                    return preview;
                }

                if (!ValidateLaserPreviewAgainstCurrentJob(summary, out var previewError))
                {
                    preview.Message = previewError;
                    return preview;
                }

                // The frame test is required only when the profile or start mode demands it. The
                // message depends on whether absolute coordinates or a user origin is in use.
                if (IsFrameMandatoryForLaserJob(options) && !_mainLaserFrameExecuted)
                {
                    preview.Message = options.StartMode == LaserJobStartMode.AbsoluteCoordinates
                        ? "Il profilo richiede il test cornice prima dell'avvio."
                        : "Con Origine utente il test cornice locale è obbligatorio prima dell'avvio remoto.";
                    return preview;
                }

                // The G-code is generated once. The fingerprint and both reports use that same
                // text, so every check concerns exactly what would be sent.
                var gcode = BuildLaserGCode(options, summary);
                // The fingerprint is assigned before the report checks, so a preview blocked by a
                // report still carries it.
                preview.Fingerprint = ComputeLiveCanvasJobFingerprint(gcode, options);
                var safetyReport = BuildMainLaserSafetyPreflightReport(summary, options, gcode);
                var generatedCheckReport = BuildGeneratedGCodeComparisonReport(summary, options, gcode);
                // Safety preflight errors take precedence over G-code comparison errors. Only the
                // first of the two blocks is reported.
                if (safetyReport.HasErrors)
                {
                    preview.Message = "Preflight laser bloccato: " + string.Join(" ", safetyReport.Errors);
                    return preview;
                }
                if (generatedCheckReport.HasErrors)
                {
                    preview.Message = "Controllo G-code bloccato: " +
                        FormatGeneratedGCodeComparisonReport(generatedCheckReport, includeDetails: false);
                    return preview;
                }

                // The bounds warning is added only in Warning mode. It is skipped when a safety
                // warning already mentions "area macchina" (case-insensitive), which avoids a
                // duplicate.
                if (!insideMachine && GetOutsideMachineAreaPreflightMode() == LaserPreflightRuleMode.Warning &&
                    !string.IsNullOrWhiteSpace(boundsMessage))
                {
                    bool alreadyReported = safetyReport.Warnings.Any(message =>
                        message.Contains("area macchina", StringComparison.OrdinalIgnoreCase));
                    if (!alreadyReported)
                    {
                        preview.Warnings.Add(boundsMessage);
                    }
                }

                // At most four safety warnings are passed on. All comparison warnings are reduced
                // to one generic line.
                preview.Warnings.AddRange(safetyReport.Warnings.Take(4));
                if (generatedCheckReport.HasWarnings)
                {
                    preview.Warnings.Add("Il confronto finale segnala differenze non bloccanti: verifica il riepilogo prima di confermare.");
                }

                preview.EstimatedSeconds = EstimateMainLaserDuration(options, summary).TotalSeconds;
                preview.Ready = true;
                preview.Message = preview.Warnings.Count == 0
                    ? "Controlli completati."
                    : "Controlli completati con avvisi.";
                return preview;
            }
            catch (Exception exception)
            {
                // Any exception becomes a preview that is not ready, with the exception message
                // attached, so no exception reaches the caller.
                preview.Message = "Controllo lavoro non riuscito: " + exception.Message;
                return preview;
            }
        }

        private IReadOnlyList<LiveCanvasProjectElement> GetLiveCanvasProjectOverlayThreadSafe()
        {
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(GetLiveCanvasProjectOverlayThreadSafe);
            }

            var elements = new List<LiveCanvasProjectElement>();
            // Items whose Id starts with LiveCanvasWorkspaceIdPrefix are skipped, and so are
            // hidden items. Take(500) applies before the kind switch, so items of unsupported
            // kinds still use up places among the 500.
            foreach (var item in _workspaceItems.Where(item => !item.Id.StartsWith(LiveCanvasWorkspaceIdPrefix, StringComparison.Ordinal) && IsItemVisible(item)).Take(500))
            {
                var layer = GetEffectiveLayerForItem(item);
                var element = new LiveCanvasProjectElement
                {
                    Id = item.Id,
                    Operation = layer.Operation is OperationKind.Engrave or OperationKind.EngraveFill ? "engrave" : "cut",
                    X = item.X,
                    Y = item.Y,
                    Width = item.Width,
                    Height = item.Height,
                    Rotation = item.RotationDegrees,
                    FontSize = item.FontSize,
                    Text = item.Text ?? string.Empty
                };

                switch (item.Kind)
                {
                    case WorkspaceItemKind.Rectangle:
                        element.Type = "rectangle";
                        break;
                    case WorkspaceItemKind.Ellipse:
                    case WorkspaceItemKind.Circle:
                        element.Type = "ellipse";
                        break;
                    // A line is stored as an origin plus a width and height vector. For example, X
                    // 10, Y 5, width 20 and height -5 give the end point (30, 0).
                    case WorkspaceItemKind.Line:
                        element.Type = "line";
                        element.Points = new List<LiveCanvasPoint>
                        {
                            new() { X = item.X, Y = item.Y },
                            new() { X = item.X + item.Width, Y = item.Y + item.Height }
                        };
                        break;
                    case WorkspaceItemKind.Polyline:
                        element.Type = "polyline";
                        element.Closed = item.IsClosedPolyline;
                        // Polyline points are stored relative to the item, so the item origin is
                        // added to each one. The number of points is capped at 3000.
                        element.Points = item.PolylinePoints.Take(3000).Select(point => new LiveCanvasPoint
                        {
                            X = item.X + point.X,
                            Y = item.Y + point.Y
                        }).ToList();
                        break;
                    case WorkspaceItemKind.Text:
                        element.Type = "text";
                        break;
                    default:
                        // Kinds not handled above add no element.
                        continue;
                }
                elements.Add(element);
            }
            return elements;
        }

        private void QueueLiveCanvasLaserStart(string expectedFingerprint)
        {
            // BeginInvoke returns at once. The start task is discarded, so the caller does not
            // wait for the job or see its failures.
            Dispatcher.BeginInvoke(() => _ = StartLiveCanvasRemoteLaserJobAsync(expectedFingerprint), System.Windows.Threading.DispatcherPriority.Normal);
        }

        private void QueueLiveCanvasLaserStop()
        {
            // Send is the highest dispatcher priority, so the stop runs ahead of normal-priority
            // work already queued, such as a pending start. It goes through the same handler as
            // the stop button.
            Dispatcher.BeginInvoke(() => MainJobStopButton_Click(this, new RoutedEventArgs()), System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// CR characters are removed, and lines beginning with "; Created:" after leading
        /// whitespace are dropped, so a regenerated header timestamp does not change the hash. The
        /// session key, the machine size (round-trip, invariant culture) and the G-code are joined
        /// with "|". The result is hashed with SHA-256 into 64 uppercase hex characters, so a
        /// different connection session or machine size also gives a different fingerprint.
        /// </summary>
        private static string ComputeLiveCanvasJobFingerprint(string gcode, LaserJobOptions options)
        {
            var normalized = string.Join("\n", (gcode ?? string.Empty).Replace("\r", string.Empty).Split('\n').Where(line => !line.TrimStart().StartsWith("; Created:", StringComparison.OrdinalIgnoreCase)));
            var source = string.Join("|", options.Connection.SessionKey, options.MachineWidth.ToString("R", System.Globalization.CultureInfo.InvariantCulture), options.MachineHeight.ToString("R", System.Globalization.CultureInfo.InvariantCulture), normalized);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source)));
        }
    }
}
