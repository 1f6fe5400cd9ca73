/*
 * Handles two jobs of the main window: realtime one-byte commands from the embedded console, and
 * loading external G-code files and XML laser projects. A realtime byte goes out over a leased,
 * verified connection. The reply is polled until it goes quiet or a per-byte window ends, and each
 * reply line is logged on the UI thread. After a successful console command, the window updates
 * its homing, origin, frame and guide-laser state. External projects are read as XML into a shared
 * import context, turned into workspace items, mirrored vertically as a group, and then placed
 * either at the insert point or, for bitmap-only projects, at the machine-area center.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns false when the controller fails verification, or when a '?' status request gets no
    /// reply. Every other path returns true, even if the controller stays silent.
    /// </summary>
    private async Task<bool> SendEmbeddedConsoleRealtimeCommandAsync(
        GrblConnectionConfiguration connection,
        byte realtimeByte,
        bool invalidateConnectionAfterSend)
    {
        // One 12 second budget covers acquiring the lease, verifying the controller and reading
        // the reply. If it runs out, an OperationCanceledException escapes to the caller.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        GrblConnectionLease lease = await GrblConnectionSessionManager.AcquireAsync(connection, timeout.Token, true);
        try
        {
            IGrblConnection port = lease.Connection;
            // Nothing is written unless verification passes. The finally block still releases the
            // lease.
            if (!await EnsureEmbeddedConsoleControllerVerifiedAsync(lease, connection, timeout.Token))
            {
                return false;
            }

            port.WriteRealtime(realtimeByte);
            // The wait depends on the byte: 2 s for '?', 3 s for 0x18 so the reset banner can
            // arrive, and 650 ms for everything else.
            TimeSpan responseWindow = realtimeByte == (byte)'?'
                ? TimeSpan.FromSeconds(2)
                : realtimeByte == 0x18
                    ? TimeSpan.FromSeconds(3)
                    : TimeSpan.FromMilliseconds(650);
            string response = await ReadEmbeddedConsoleRealtimeResponseAsync(port, responseWindow, timeout.Token);
            if (!string.IsNullOrWhiteSpace(response))
            {
                AppendEmbeddedConsoleResponseText(response);
            }
            else if (realtimeByte == (byte)'?')
            {
                // Silence after '?' counts as a lost controller. The port is marked unverified and
                // the lease invalidated, so the next command has to verify again.
                GrblConnectionSessionManager.MarkControllerUnverified(port);
                lease.Invalidate();
                AppendMainLaserLog("Nessuna risposta alla richiesta di stato '?'. Il controller non viene più considerato collegato.");
                return false;
            }
            else if (realtimeByte == 0x18)
            {
                AppendMainLaserLog("Reset software inviato; il controller non ha restituito il banner entro il tempo previsto.");
            }
            else
            {
                AppendMainLaserLog("Comando realtime inviato.");
            }

            // Any non-empty reply, including one to '!' or '~', marks the port verified again.
            if (!string.IsNullOrWhiteSpace(response))
            {
                GrblConnectionSessionManager.MarkControllerVerified(port);
            }

            // Only the Ctrl-X spellings set this flag, because a soft reset leaves the current
            // session unusable.
            if (invalidateConnectionAfterSend)
            {
                lease.Invalidate();
            }

            return true;
        }
        finally
        {
            // Runs on every exit, including verification failure and cancellation.
            lease.Dispose();
        }
    }

    /// <summary>
    /// Polls every 35 ms and collects all text until 140 ms pass with no new data, or until the
    /// window ends. For example, a reply arriving at 100 ms with nothing after it stops the loop at
    /// roughly 240 to 275 ms. If nothing ever arrives, the loop waits the whole window and returns
    /// an empty string.
    /// </summary>
    private static async Task<string> ReadEmbeddedConsoleRealtimeResponseAsync(
        IGrblConnection port,
        TimeSpan responseWindow,
        CancellationToken cancellationToken)
    {
        DateTime deadline = DateTime.UtcNow + responseWindow;
        var response = new System.Text.StringBuilder();
        DateTime? lastDataAt = null;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string chunk = SafeReadEmbeddedConsoleText(port);
            if (!string.IsNullOrEmpty(chunk))
            {
                response.Append(chunk);
                lastDataAt = DateTime.UtcNow;
            }
            else if (lastDataAt.HasValue && DateTime.UtcNow - lastDataAt.Value >= TimeSpan.FromMilliseconds(140))
            {
                break;
            }

            // This delay also watches the token, so cancellation can interrupt the wait.
            await Task.Delay(35, cancellationToken);
        }

        return response.ToString();
    }

    /// <summary>
    /// Returns an empty string when the port is closed or the read throws. The poll loop treats
    /// that the same as no data.
    /// </summary>
    private static string SafeReadEmbeddedConsoleText(IGrblConnection port)
    {
        try
        {
            return port.IsOpen ? port.ReadExisting() : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private void AppendEmbeddedConsoleResponseText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Turning every '\r' into '\n' makes CRLF, lone CR and LF all split the same way. The
        // empty pieces this creates are dropped.
        foreach (string line in text.Replace("\r", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            AppendEmbeddedConsoleResponseLine(line);
        }
    }

    private void AppendEmbeddedConsoleResponseLine(string response)
    {
        string clean = (response ?? string.Empty).Trim();
        if (clean.Length == 0)
        {
            return;
        }

        // Replies can arrive off the UI thread. The line is re-posted synchronously through the
        // Dispatcher, so log order matches arrival order.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => AppendEmbeddedConsoleResponseLine(clean));
            return;
        }

        AppendMainLaserLog($"< {clean}");
    }

    /// <summary>
    /// Called after a console command succeeds, to update state the command may have made stale.
    /// One command can trigger more than one of the three blocks: for example, CTRL_X both
    /// invalidates position and resets the guide laser.
    /// </summary>
    private void HandleSuccessfulEmbeddedConsoleCommand(LaserJobOptions options, string command)
    {
        string normalized = NormalizeEmbeddedConsoleCommand(command);
        if (normalized.Equals("$H", StringComparison.OrdinalIgnoreCase))
        {
            // Only an exact "$H" after trimming records the machine as homed for the current
            // connection and profile.
            GrblAutoHomingService.MarkHomed(options.Connection, _appConfig.Machine.ProfileName);
        }

        // If the machine may have moved, the laser frame and the confirmed user origin are dropped
        // so neither is used at the old position.
        if (EmbeddedConsoleCommandMayChangeMachinePosition(normalized))
        {
            InvalidateLaserFrameAfterMachineMove(null);
            InvalidateConfirmedUserOrigin();
        }

        if (normalized.Equals("M5", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("$RST=", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("CTRL_X", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("CTRL+X", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("0X18", StringComparison.OrdinalIgnoreCase))
        {
            ResetMainFrameGuideLaserState();
        }
    }

    /// <summary>
    /// Matches homing, jog ($J=), 0x85, the soft-reset spellings, settings resets, and the motion
    /// and coordinate G-words listed. All checks ignore case, so "g0x5" matches too.
    /// </summary>
    private static bool EmbeddedConsoleCommandMayChangeMachinePosition(string normalizedCommand)
    {
        return normalizedCommand.Equals("$H", StringComparison.OrdinalIgnoreCase) ||
               normalizedCommand.StartsWith("$J=", StringComparison.OrdinalIgnoreCase) ||
               normalizedCommand.Equals("0X85", StringComparison.OrdinalIgnoreCase) ||
               normalizedCommand.Equals("CTRL_X", StringComparison.OrdinalIgnoreCase) ||
               normalizedCommand.Equals("CTRL+X", StringComparison.OrdinalIgnoreCase) ||
               normalizedCommand.Equals("0X18", StringComparison.OrdinalIgnoreCase) ||
               normalizedCommand.StartsWith("$RST=", StringComparison.OrdinalIgnoreCase) ||
               StartsWithEmbeddedConsoleGCodeWord(normalizedCommand, "G0") ||
               StartsWithEmbeddedConsoleGCodeWord(normalizedCommand, "G1") ||
               StartsWithEmbeddedConsoleGCodeWord(normalizedCommand, "G2") ||
               StartsWithEmbeddedConsoleGCodeWord(normalizedCommand, "G3") ||
               StartsWithEmbeddedConsoleGCodeWord(normalizedCommand, "G10") ||
               StartsWithEmbeddedConsoleGCodeWord(normalizedCommand, "G28") ||
               StartsWithEmbeddedConsoleGCodeWord(normalizedCommand, "G30") ||
               StartsWithEmbeddedConsoleGCodeWord(normalizedCommand, "G38") ||
               StartsWithEmbeddedConsoleGCodeWord(normalizedCommand, "G53") ||
               StartsWithEmbeddedConsoleGCodeWord(normalizedCommand, "G92");
    }

    private static bool StartsWithEmbeddedConsoleGCodeWord(string command, string word)
    {
        if (!command.StartsWith(word, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The word must end the command or be followed by whitespace, a letter or '.'. This way
        // "G1" does not match "G10", while "G38" matches "G38.2" and "G0" matches "G0X10".
        return command.Length == word.Length ||
               char.IsWhiteSpace(command[word.Length]) ||
               char.IsLetter(command[word.Length]) ||
               command[word.Length] == '.';
    }

    /// <summary>
    /// Maps the console spellings of realtime commands to their byte. Ctrl-X in any of its three
    /// spellings becomes 0x18 and is the only case that asks to invalidate the connection
    /// afterwards. "0x85" maps to 0x85, and a lone '!', '?' or '~' is sent as its own character.
    /// Anything else returns false with the byte set to 0.
    /// </summary>
    private static bool TryGetEmbeddedConsoleRealtimeByte(string command, out byte realtimeByte, out bool invalidateConnectionAfterSend)
    {
        string normalized = NormalizeEmbeddedConsoleCommand(command);
        invalidateConnectionAfterSend = false;

        if (normalized.Equals("CTRL_X", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("CTRL+X", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("0X18", StringComparison.OrdinalIgnoreCase))
        {
            realtimeByte = 0x18;
            invalidateConnectionAfterSend = true;
            return true;
        }

        if (normalized.Equals("0X85", StringComparison.OrdinalIgnoreCase))
        {
            realtimeByte = 0x85;
            return true;
        }

        // Only a single character after trimming counts, so "?" is realtime but "? " after other
        // text is not.
        if (normalized.Length == 1 && normalized[0] is '!' or '?' or '~')
        {
            realtimeByte = (byte)normalized[0];
            return true;
        }

        realtimeByte = 0;
        return false;
    }

    private static string NormalizeEmbeddedConsoleCommand(string command)
    {
        return (command ?? string.Empty).Trim();
    }

    /// <summary>
    /// Shows all three Ctrl-X spellings as "Ctrl+X"; every other command is shown trimmed.
    /// </summary>
    private static string GetEmbeddedConsoleDisplayCommand(string command)
    {
        string normalized = NormalizeEmbeddedConsoleCommand(command);
        return normalized.Equals("CTRL_X", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("CTRL+X", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("0X18", StringComparison.OrdinalIgnoreCase)
            ? "Ctrl+X"
            : normalized;
    }

    /// <summary>
    /// Asks for a file, rejects files that are empty or larger than 25 MB, reads the file as UTF-8,
    /// analyzes it on a worker thread, and opens the result in a modal window. Every failure ends
    /// in an error box and a failure status, so no exception escapes this async void handler.
    /// </summary>
    private async void OpenExternalGCode_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFeatureAvailable(Mitania.Licensing.ProductFeature.ExternalGCode, "Apertura G-code esterno"))
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.T("Apri file G-code"),
            Filter = "G-code laser|*.gcode;*.nc;*.tap;*.cnc;*.gc|G-code (*.gcode)|*.gcode|Tutti i file|*.*",
            Multiselect = false,
            CheckFileExists = true
        };
        ApplyRememberedDialogFolder(dialog, FileDialogFolderKind.GCode);
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The folder is remembered before the size checks, so it is kept even when the chosen
            // file is rejected.
            RememberDialogFolder(dialog.FileName, FileDialogFolderKind.GCode);
            var info = new FileInfo(dialog.FileName);
            if (info.Length <= 0L)
            {
                throw new InvalidDataException("Il file selezionato è vuoto.");
            }

            // The limit is 25 × 1024 × 1024 = 26,214,400 bytes; a file of exactly that size is
            // still accepted.
            if (info.Length > 25L * 1024L * 1024L)
            {
                throw new InvalidDataException("Il file supera 25 MB. Per sicurezza dividilo in lavorazioni più piccole prima di caricarlo.");
            }

            UpdateStatus("Analisi G-code in corso...");
            string gcode = await File.ReadAllTextAsync(dialog.FileName, Encoding.UTF8).ConfigureAwait(true);
            // The execution context is created on the UI thread before the worker starts.
            // ConfigureAwait(true) brings execution back to the UI thread so the window can be
            // created there.
            DirectLaserExecutionContext executionContext = CreateDirectLaserExecutionContext();
            ExternalGCodeAnalysis analysis = await Task
                .Run(() => ExternalGCodeAnalyzer.Analyze(dialog.FileName, gcode, executionContext))
                .ConfigureAwait(true);

            var window = new GCodeFileWindow(analysis, executionContext, _uiPreferences.Theme == ThemeMode.Light)
            {
                Owner = this
            };
            // The status names the file even when analysis found blocking errors, and it is set
            // before the modal window takes over.
            UpdateStatus(analysis.CanExecute
                ? Loc.F("FinalDynamic.042", $"G-code caricato: {Path.GetFileName(dialog.FileName)}")
                : $"G-code caricato con errori bloccanti: {Path.GetFileName(dialog.FileName)}");
            window.ShowDialog();
        }
        catch (DecoderFallbackException)
        {
            LocalizedMessageBox.Show(this, "Il file non è un testo G-code UTF-8/ASCII valido.", "Apri G-code", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdateStatus("Apertura G-code non riuscita.");
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(this, $"Impossibile caricare il G-code.\n\n{ex.Message}", "Apri G-code", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdateStatus("Apertura G-code non riuscita.");
        }
    }

    /// <summary>
    /// Builds workspace items from an XML project. The steps run in a fixed order: read cut
    /// settings, register shared geometry, import the root shapes, infer line operations, size
    /// text, assign layers, mirror, then place. Any exception shows a warning and returns an empty
    /// list, as does a missing root or a project with no items.
    /// </summary>
    private List<WorkspaceItem> CreateItemsFromExternalProject(string filePath, Point insertPoint)
    {
        try
        {
            var document = XDocument.Load(filePath, LoadOptions.None);
            if (document.Root == null)
            {
                return [];
            }

            var context = new ExternalImportContext();
            // Settings are keyed by index, so when two settings share an index the later one
            // replaces the earlier.
            foreach (ExternalCutSetting setting in ReadExternalCutSettings(document))
            {
                context.CutSettings[setting.Index] = setting;
            }

            RegisterExternalGeometryDefinitions(document.Root, context);

            foreach (XElement shape in EnumerateExternalRootShapes(document.Root))
            {
                // Root shapes start with the identity transform and no parent.
                ImportExternalShape(shape, Matrix.Identity, null, context);
            }

            InferExternalGenericLineOperationsFromGeometry(context);
            PrepareExternalTextMetricSizing(context);
            int assignedLayers = AssignExternalWorkspaceLayers(context);

            if (context.Items.Count == 0)
            {
                LocalizedMessageBox.Show("Il progetto esterno non contiene forme importabili.", "Importa progetto esterno", MessageBoxButton.OK, MessageBoxImage.Information);
                return [];
            }

            // Mirroring happens before placement, so the move or the centering uses the mirrored
            // bounds.
            NormalizeExternalProjectCoordinateSystem(context.Items);
            if (IsExternalBitmapOnlyProject(context.Items))
            {
                CenterExternalItemsOnConfiguredMachineArea(context.Items);
            }
            else
            {
                MoveExternalItemsToInsertPoint(context.Items, insertPoint);
            }

            string unsupportedText = context.UnsupportedShapeCount > 0
                ? $" Forme non convertite: {context.UnsupportedShapeCount}."
                : string.Empty;
            string layerText = assignedLayers > 0
                ? $" Layer ricostruiti: {assignedLayers}."
                : string.Empty;
            UpdateStatus(Loc.F("Status.031", $"Progetto esterno importato: {context.Items.Count} oggetti.{layerText}{unsupportedText}"));
            CrashReportService.TrackAction(
                $"Import progetto esterno | file {Path.GetFileName(filePath)} | oggetti {context.Items.Count} | layer {assignedLayers} | forme {context.ImportedShapeCount} | non supportate {context.UnsupportedShapeCount}");
            return context.Items;
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(Loc.F("Dynamic.064", $"Importazione progetto esterno non riuscita.\n{ex.Message}"), "Importa progetto esterno", MessageBoxButton.OK, MessageBoxImage.Warning);
            return [];
        }
    }

    /// <summary>
    /// Switches each text item to font-metric sizing with a font size of at least 1. If the context
    /// holds a finite placement center for the item, the resized box is re-centered on it. For
    /// example, center (50, 20) with a new size of 30 × 10 gives X = 35 and Y = 15.
    /// </summary>
    private void PrepareExternalTextMetricSizing(ExternalImportContext context)
    {
        foreach (WorkspaceItem item in context.Items)
        {
            if (item.Kind != WorkspaceItemKind.Text)
            {
                continue;
            }

            item.TextHeightMode = TextHeightSizingMode.FontMetrics;
            item.FontSize = Math.Max(1.0, item.FontSize);
            ResizeTextItemToFontMetricSize(item, false);

            if (context.TextPlacementCenters.TryGetValue(item, out Point center) &&
                double.IsFinite(center.X) &&
                double.IsFinite(center.Y))
            {
                item.X = center.X - (item.Width / 2.0);
                item.Y = center.Y - (item.Height / 2.0);
            }
        }
    }

    /// <summary>
    /// Shifts every item by the same amount so the top-left of the combined bounds lands on the
    /// insert point. For example, bounds starting at (10, 5) with insert point (100, 50) move each
    /// item by (90, 45). Empty bounds leave the items untouched.
    /// </summary>
    private static void MoveExternalItemsToInsertPoint(IReadOnlyList<WorkspaceItem> items, Point insertPoint)
    {
        Rect bounds = GetItemsBounds(items);
        if (bounds.IsEmpty)
        {
            return;
        }

        double deltaX = insertPoint.X - bounds.Left;
        double deltaY = insertPoint.Y - bounds.Top;
        foreach (WorkspaceItem item in items)
        {
            item.X += deltaX;
            item.Y += deltaY;
        }
    }

    private static bool IsExternalBitmapOnlyProject(IReadOnlyList<WorkspaceItem> items)
    {
        // An empty list is not bitmap-only, and one SVG placeholder image among the items is
        // enough to make it false.
        return items.Count > 0 && items.All(item => item.Kind == WorkspaceItemKind.Image && !item.IsSvgPlaceholder);
    }

    /// <summary>
    /// Moves the group so its bounds center lands on the middle of the configured machine area. For
    /// example, a 400 × 300 area and bounds from (0, 0) to (100, 50) give a shift of (150, 125).
    /// Nothing moves when the bounds are empty or the area size is non-finite or not positive.
    /// </summary>
    private void CenterExternalItemsOnConfiguredMachineArea(IReadOnlyList<WorkspaceItem> items)
    {
        Rect bounds = GetItemsBounds(items);
        if (bounds.IsEmpty)
        {
            return;
        }

        (double machineWidth, double machineHeight) = GetConfiguredMachineArea();
        if (!double.IsFinite(machineWidth) || machineWidth <= 0 ||
            !double.IsFinite(machineHeight) || machineHeight <= 0)
        {
            return;
        }

        var targetCenter = new Point(machineWidth / 2.0, machineHeight / 2.0);
        var currentCenter = new Point(bounds.Left + (bounds.Width / 2.0), bounds.Top + (bounds.Height / 2.0));
        double deltaX = targetCenter.X - currentCenter.X;
        double deltaY = targetCenter.Y - currentCenter.Y;
        foreach (WorkspaceItem item in items)
        {
            item.X += deltaX;
            item.Y += deltaY;
        }
    }

    /// <summary>
    /// Flips every item about the horizontal midline of the combined bounds, so the group keeps its
    /// overall box. Passing top + bottom lets each new Y be computed as that sum minus the old Y.
    /// </summary>
    private static void NormalizeExternalProjectCoordinateSystem(IReadOnlyList<WorkspaceItem> items)
    {
        Rect bounds = GetItemsBounds(items);
        if (bounds.IsEmpty)
        {
            return;
        }

        double mirrorAxisSum = bounds.Top + bounds.Bottom;
        foreach (WorkspaceItem item in items)
        {
            MirrorExternalItemVertically(item, mirrorAxisSum);
        }
    }

    private static void MirrorExternalItemVertically(WorkspaceItem item, double mirrorAxisSum)
    {
        switch (item.Kind)
        {
            // A line keeps its direction as a signed height. With sum 100, Y = 10 and Height = 20,
            // the line becomes Y = 90 and Height = -20, so its ends go from 10 and 30 to 90 and
            // 70.
            case WorkspaceItemKind.Line:
                double lineTop = item.Y;
                double lineBottom = item.Y + item.Height;
                item.Y = mirrorAxisSum - lineTop;
                item.Height = mirrorAxisSum - lineBottom - item.Y;
                return;

            case WorkspaceItemKind.Polyline:
                // Curved polylines are mirrored through their absolute Bézier control points, so
                // the curves themselves are kept rather than flattened.
                if (item.BezierSegments.Count > 0)
                {
                    List<BezierPathSegment> mirroredSegments = GetAbsoluteBezierSegments(item)
                        .Select(segment => new BezierPathSegment
                        {
                            Start = MirrorExternalPointVertically(segment.Start, mirrorAxisSum),
                            Control1 = MirrorExternalPointVertically(segment.Control1, mirrorAxisSum),
                            Control2 = MirrorExternalPointVertically(segment.Control2, mirrorAxisSum),
                            End = MirrorExternalPointVertically(segment.End, mirrorAxisSum)
                        })
                        .ToList();
                    ApplyBezierSegmentsToPolylineItem(
                        item,
                        mirroredSegments,
                        item.IsClosedPolyline,
                        Math.Max(12, 16));
                    return;
                }

                // Straight polylines are mirrored point by point, normalized, and written back
                // with their closed state unchanged.
                List<Point> mirroredPoints = GetAbsolutePolylinePoints(item)
                    .Select(point => MirrorExternalPointVertically(point, mirrorAxisSum))
                    .ToList();
                SetPolylineFromAbsolutePoints(item, NormalizePathPoints(mirroredPoints, item.IsClosedPolyline), item.IsClosedPolyline);
                return;

            // Box items keep their box. The higher edge becomes the new top, and the height is
            // made positive with a floor of 0.1. For example, with sum 100, Y = 10 and Height =
            // 20, the result is Y = 70 and Height = 20.
            default:
                double transformedTop = Math.Max(item.Y, item.Y + item.Height);
                item.Y = mirrorAxisSum - transformedTop;
                item.Height = Math.Max(0.1, Math.Abs(item.Height));
                // A real bitmap's pixels are not moved by the box flip, so its vertical mirror
                // flag is toggled to flip the picture as well.
                if (item.Kind == WorkspaceItemKind.Image && !item.IsSvgPlaceholder)
                {
                    item.IsMirroredVertical = !item.IsMirroredVertical;
                }
                return;
        }
    }

    private static Point MirrorExternalPointVertically(Point point, double mirrorAxisSum)
    {
        return new Point(point.X, mirrorAxisSum - point.Y);
    }

    /// <summary>
    /// Yields the root's direct Shape children, plus the Shape elements exactly one level inside a
    /// Children, Shapes or ShapeList container. Other elements are skipped.
    /// </summary>
    private static IEnumerable<XElement> EnumerateExternalRootShapes(XElement root)
    {
        foreach (XElement child in root.Elements())
        {
            if (IsExternalShapeElement(child))
            {
                yield return child;
            }
            else if (IsExternalShapeContainer(child))
            {
                foreach (XElement shape in child.Elements().Where(IsExternalShapeElement))
                {
                    yield return shape;
                }
            }
        }
    }

    /// <summary>
    /// Uses the same one-level container rule for a shape's own children.
    /// </summary>
    private static IEnumerable<XElement> EnumerateExternalChildShapes(XElement shape)
    {
        foreach (XElement child in shape.Elements())
        {
            if (IsExternalShapeElement(child))
            {
                yield return child;
            }
            else if (IsExternalShapeContainer(child))
            {
                foreach (XElement nestedShape in child.Elements().Where(IsExternalShapeElement))
                {
                    yield return nestedShape;
                }
            }
        }
    }

    /// <summary>
    /// Names are compared by local name only, ignoring namespace and case.
    /// </summary>
    private static bool IsExternalShapeContainer(XElement element)
    {
        string name = element.Name.LocalName;
        return string.Equals(name, "Children", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(name, "Shapes", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(name, "ShapeList", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsExternalShapeElement(XElement element)
    {
        return string.Equals(element.Name.LocalName, "Shape", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gathers every element anywhere in the document whose local name starts with "CutSetting", in
    /// document order. The layout only has to put them somewhere in the document.
    /// </summary>
    private static IEnumerable<ExternalCutSetting> ReadExternalCutSettings(XDocument document)
    {
        var settings = new List<ExternalCutSetting>();
        int fallbackIndex = 0;
        foreach (XElement element in document.Descendants().Where(IsExternalCutSettingElement))
        {
            // A missing index uses the running fallback, which always moves past the highest index
            // seen so far. For example, explicit 3, then none, then none gives 3, 4, 5. Missing,
            // then an explicit 0, gives two settings at 0.
            int index = ReadExternalIntAttribute(element, "index", "Index", "Idx") ?? fallbackIndex;
            fallbackIndex = Math.Max(fallbackIndex + 1, index + 1);

            string name = ReadExternalScalarValue(element, "name", "Name") ?? $"Layer esterno {index}";
            string? typeText = ReadExternalScalarValue(element, "type", "Type");
            string? modeText = ReadExternalScalarValue(element, "mode", "Mode");
            // Image settings are always treated as engraving and never as the generic line mode.
            bool isImageSetting = IsExternalImageCutSetting(element, typeText, modeText);
            string semanticText = string.Join(" ", new[] { typeText, modeText, name, element.Name.LocalName }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
            // A present speed is multiplied by 60, with a floor of 0.001; for example, 10 becomes
            // 600. A missing speed stays null.
            double? speed = ReadExternalDoubleAttribute(element, "speed", "Speed");
            settings.Add(new ExternalCutSetting
            {
                Index = index,
                Name = name,
                Operation = isImageSetting
                    ? OperationKind.Engrave
                    : GuessExternalOperation(semanticText),
                IsGenericLineMode = !isImageSetting && IsGenericExternalLineMode(typeText, modeText, name),
                IsImageMode = isImageSetting,
                Color = ReadExternalLayerColor(element) ?? GetExternalPaletteColor(index),
                WorkSpeed = speed is null ? null : Math.Max(0.001, speed.Value * 60.0),
                PowerPercent = ReadExternalDoubleAttribute(element, "maxPower", "MaxPower", "power", "Power"),
                MinPowerPercent = ReadExternalDoubleAttribute(element, "minPower", "MinPower"),
                ImageIntervalMm = ReadExternalDoubleAttribute(element, "interval", "Interval", "lineInterval", "LineInterval"),
                ImageDpi = ReadExternalDoubleAttribute(element, "dpi", "Dpi", "DPI"),
                DitherMode = ReadExternalScalarValue(element, "ditherMode", "DitherMode", "dither", "Dither"),
                Passes = ReadExternalIntAttribute(element, "numPasses", "NumPasses", "passes", "Passes", "passCount", "PassCount"),
                IsOutputEnabled = ReadExternalBoolAttribute(element, "output", "Output", "isOutput", "IsOutput", ScanningOffsetEnabled, "Enabled")
            });
        }

        return settings;
    }

    private static bool IsExternalCutSettingElement(XElement element)
    {
        return element.Name.LocalName.StartsWith("CutSetting", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks for image, bitmap, raster or _img in the lowercased element name, type and mode. For
    /// example, an element named CutSetting_Img counts as an image setting.
    /// </summary>
    private static bool IsExternalImageCutSetting(XElement element, string? typeText, string? modeText)
    {
        string joined = $"{element.Name.LocalName} {typeText} {modeText}".ToLowerInvariant();
        return joined.Contains("image", StringComparison.Ordinal) ||
               joined.Contains("bitmap", StringComparison.Ordinal) ||
               joined.Contains("raster", StringComparison.Ordinal) ||
               joined.Contains("_img", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns false when the type or mode mentions fill, scan, image, raster, engrave, mark or
    /// etch, or when the layer name suggests cutting or engraving. Everything else is generic. For
    /// example, type "Cut" with name "Layer 1" is generic, but the name "Cut outline" is not,
    /// because it starts with "cut".
    /// </summary>
    private static bool IsGenericExternalLineMode(string? typeText, string? modeText, string? name)
    {
        string technical = $"{typeText} {modeText}".ToLowerInvariant();
        if (technical.Contains("fill", StringComparison.Ordinal) ||
            technical.Contains("scan", StringComparison.Ordinal) ||
            technical.Contains("image", StringComparison.Ordinal) ||
            technical.Contains("raster", StringComparison.Ordinal) ||
            technical.Contains("engrave", StringComparison.Ordinal) ||
            technical.Contains("mark", StringComparison.Ordinal) ||
            technical.Contains("etch", StringComparison.Ordinal))
        {
            return false;
        }

        string semantic = (name ?? string.Empty).ToLowerInvariant();
        if (semantic.Contains("incis", StringComparison.Ordinal) ||
            semantic.Contains("engrave", StringComparison.Ordinal) ||
            semantic.Contains("mark", StringComparison.Ordinal) ||
            semantic.Contains("etch", StringComparison.Ordinal) ||
            semantic.Contains("taglio", StringComparison.Ordinal) ||
            semantic.Contains("cut ", StringComparison.Ordinal) ||
            semantic.StartsWith("cut", StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }
}
