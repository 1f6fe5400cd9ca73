/*
 * Shows the result of an external G-code analysis and lets the user send that file to a GRBL
 * laser. The constructor fills the summary, the error and warning lists, a truncated text view and
 * a vector preview of the motion segments. It also sets up either a chosen serial port and baud
 * rate or a fixed network connection. RunButton_Click asks for confirmation, builds a
 * LaserJobRequest and awaits the context's ExecuteJobAsync. Stopping is cooperative: the Stop
 * button and OnClosing only set _stopRequested, which the request's ShouldStop delegate reads.
 * _isRunning gates re-entry, closing and log updates, and SetRunningState is the single place that
 * toggles the controls for it.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Mitania.Localization;
using MediaColor = System.Windows.Media.Color;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;

namespace Mitania;

public partial class GCodeFileWindow : Window
{
    private readonly ExternalGCodeAnalysis _analysis;
    private readonly DirectLaserExecutionContext _context;
    private readonly bool _isLightTheme;
    /// <summary>
    /// Volatile because the ShouldStop delegate reads it from whatever thread ExecuteJobAsync polls
    /// it on, while the UI thread writes it.
    /// </summary>
    private volatile bool _stopRequested;
    /// <summary>
    /// Set only through SetRunningState. OnClosing, RefreshPorts and UpdateExecutionStatusFromLog
    /// read it to tell whether a job is in progress.
    /// </summary>
    private bool _isRunning;

    internal GCodeFileWindow(
        ExternalGCodeAnalysis analysis,
        DirectLaserExecutionContext context,
        bool isLightTheme)
    {
        // Assigned before ApplyWindowTheme and the ThemeBrush calls below, because both read it.
        _isLightTheme = isLightTheme;
        InitializeComponent(); // Loads XAML UI Layout structure
        ResponsiveWindowSizing.Attach(this, 760, 520, 10);
        ApplyWindowTheme();
        // Assigned before BuildSummary, RefreshPorts and BuildPreviewImage, which all read these
        // fields.
        _analysis = analysis;
        _context = context;

        HeaderFileText.Text = analysis.SourcePath;
        PreviewAreaText.Text = Loc.F("Dynamic.015", $"Area macchina {context.WorkAreaWidthMm:0.###} × {context.WorkAreaHeightMm:0.###} mm");
        SummaryText.Text = BuildSummary();

        ErrorsItemsControl.ItemsSource = analysis.Errors;
        WarningsItemsControl.ItemsSource = analysis.Warnings;
        ErrorsBorder.Visibility = analysis.Errors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        WarningsBorder.Visibility = analysis.Warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (analysis.CanExecute)
        {
            // ThemeBrush takes the dark RGB triple first and the light one second, so each call
            // here holds two colours.
            ValidationBadgeBorder.Background = ThemeBrush(23, 49, 37, 232, 247, 237);
            ValidationBadgeBorder.BorderBrush = ThemeBrush(56, 130, 89, 101, 166, 123);
            ValidationBadgeText.Foreground = ThemeBrush(116, 230, 161, 24, 105, 57);
            ValidationBadgeText.Text = analysis.Warnings.Count == 0
                ? Loc.K("GCode.Validation.Passed")
                : Loc.K("GCode.Validation.Warnings");
        }
        else
        {
            ValidationBadgeBorder.Background = ThemeBrush(55, 27, 31, 253, 235, 237);
            ValidationBadgeBorder.BorderBrush = ThemeBrush(137, 57, 68, 194, 104, 114);
            ValidationBadgeText.Foreground = ThemeBrush(255, 143, 153, 145, 38, 49);
            ValidationBadgeText.Text = Loc.T("ESECUZIONE BLOCCATA");
        }

        // Only the displayed text is cut at 600,000 characters. A 700,000-character file shows its
        // first 600,000 characters, two newlines and a note, while execution later uses
        // BuildSafeExecutionGCode from the full analysis.
        GCodeTextBox.Text = analysis.GCode.Length <= 600_000
            ? analysis.GCode
            : analysis.GCode[..600_000] + Environment.NewLine + Environment.NewLine + "; Anteprima testuale abbreviata da Vectorforge: il file completo resta caricato.";

        var supportedBaudRates = new[] { 115200, 230400, 250000, 57600, 38400, 9600 };
        LaserBaudComboBox.ItemsSource = supportedBaudRates;
        // An initial rate outside the list, for example 100000, falls back to 115200 so the combo
        // always has a valid selection.
        LaserBaudComboBox.SelectedItem = supportedBaudRates.Contains(context.InitialBaudRate)
            ? context.InitialBaudRate
            : 115200;
        // Runs for network connections too, where it only shows the single display name. The block
        // below then also locks the port, baud and refresh controls.
        RefreshPorts(context.InitialPortName);
        if (context.InitialConnection.IsNetwork)
        {
            LaserPortComboBox.ItemsSource = new[] { context.InitialConnection.DisplayName };
            LaserPortComboBox.SelectedIndex = 0;
            LaserPortComboBox.IsEnabled = false;
            LaserBaudComboBox.IsEnabled = false;
            RefreshPortsButton.IsEnabled = false;
        }

        // Run requires both a clean analysis and an execution delegate. SetRunningState recomputes
        // the same condition after each run.
        RunButton.IsEnabled = analysis.CanExecute && context.ExecuteJobAsync != null;

        // When the file can execute but no port was found, neither branch runs, so the "no COM
        // port" message written by RefreshPorts stays visible.
        if (!analysis.CanExecute)
        {
            ExecutionStatusText.Text = Loc.T("Correggi gli errori indicati nel file prima di poterlo inviare al laser.");
        }
        else if (LaserPortComboBox.Items.Count > 0)
        {
            ExecutionStatusText.Text = Loc.T("File caricato e controllato. Verifica l'anteprima, scegli la porta e avvia soltanto con la macchina presidiata.");
        }

        GCodePreviewImage.Source = BuildPreviewImage();
    }

    /// <summary>
    /// In the dark theme nothing is replaced, so the resources keep the values they already had.
    /// </summary>
    private void ApplyWindowTheme()
    {
        if (_isLightTheme)
        {
            Resources["GCodeWindowBackgroundBrush"] = new SolidColorBrush(MediaColor.FromRgb(244, 247, 250));
            Resources["GCodePrimaryTextBrush"] = new SolidColorBrush(MediaColor.FromRgb(25, 32, 41));
            Resources["Panel"] = new SolidColorBrush(MediaColor.FromRgb(255, 255, 255));
            Resources["Panel2"] = new SolidColorBrush(MediaColor.FromRgb(238, 242, 246));
            Resources["Border"] = new SolidColorBrush(MediaColor.FromRgb(196, 207, 219));
            Resources["Muted"] = new SolidColorBrush(MediaColor.FromRgb(82, 97, 114));
            Resources["Accent"] = new SolidColorBrush(MediaColor.FromRgb(0, 112, 193));
            Resources["Good"] = new SolidColorBrush(MediaColor.FromRgb(23, 116, 59));
            Resources["Warning"] = new SolidColorBrush(MediaColor.FromRgb(131, 86, 0));
            Resources["GCodeChromeBackgroundBrush"] = new SolidColorBrush(MediaColor.FromRgb(230, 236, 243));
            Resources["GCodeChromeBorderBrush"] = new SolidColorBrush(MediaColor.FromRgb(190, 202, 216));
            Resources["GCodeButtonForegroundBrush"] = new SolidColorBrush(MediaColor.FromRgb(25, 32, 41));
            Resources["GCodeButtonBackgroundBrush"] = new SolidColorBrush(MediaColor.FromRgb(225, 231, 238));
            Resources["GCodeButtonBorderBrush"] = new SolidColorBrush(MediaColor.FromRgb(174, 187, 202));
            Resources["GCodeButtonHoverBrush"] = new SolidColorBrush(MediaColor.FromRgb(211, 222, 234));
            Resources["GCodeButtonPressedBrush"] = new SolidColorBrush(MediaColor.FromRgb(197, 219, 238));
            Resources["GCodePrimaryButtonForegroundBrush"] = new SolidColorBrush(MediaColor.FromRgb(255, 255, 255));
            Resources["GCodeInputForegroundBrush"] = new SolidColorBrush(MediaColor.FromRgb(24, 31, 40));
            Resources["GCodeInputBackgroundBrush"] = new SolidColorBrush(MediaColor.FromRgb(255, 255, 255));
            Resources["GCodeInputBorderBrush"] = new SolidColorBrush(MediaColor.FromRgb(168, 181, 197));
            Resources["GCodeSummaryTextBrush"] = new SolidColorBrush(MediaColor.FromRgb(43, 53, 65));
            Resources["GCodeErrorBackgroundBrush"] = new SolidColorBrush(MediaColor.FromRgb(253, 238, 240));
            Resources["GCodeErrorBorderBrush"] = new SolidColorBrush(MediaColor.FromRgb(201, 120, 130));
            Resources["GCodeErrorTitleBrush"] = new SolidColorBrush(MediaColor.FromRgb(145, 38, 49));
            Resources["GCodeErrorTextBrush"] = new SolidColorBrush(MediaColor.FromRgb(111, 39, 47));
            Resources["GCodeWarningBackgroundBrush"] = new SolidColorBrush(MediaColor.FromRgb(255, 247, 226));
            Resources["GCodeWarningBorderBrush"] = new SolidColorBrush(MediaColor.FromRgb(207, 174, 91));
            Resources["GCodeWarningTitleBrush"] = new SolidColorBrush(MediaColor.FromRgb(125, 82, 0));
            Resources["GCodeWarningTextBrush"] = new SolidColorBrush(MediaColor.FromRgb(101, 70, 8));
        }
    }


    /// <summary>
    /// Returns a new brush on each call, built from the light triple when _isLightTheme is set and
    /// from the dark triple otherwise.
    /// </summary>
    private SolidColorBrush ThemeBrush(byte darkR, byte darkG, byte darkB, byte lightR, byte lightG, byte lightB)
    {
        return _isLightTheme
            ? new SolidColorBrush(MediaColor.FromRgb(lightR, lightG, lightB))
            : new SolidColorBrush(MediaColor.FromRgb(darkR, darkG, darkB));
    }

    /// <summary>
    /// During a run, closing is turned into a stop request and the close is cancelled, so the
    /// window stays open. The finally block in RunButton_Click then clears the flag, and the user
    /// has to close again once the job has ended.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_isRunning)
        {
            e.Cancel = true;
            _stopRequested = true;
            StopButton.IsEnabled = false;
            ExecutionStatusText.Foreground = ThemeBrush(255, 198, 92, 126, 82, 0);
            ExecutionStatusText.Text = Loc.T("Arresto richiesto. Attendi la conferma GRBL prima di chiudere.");
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Builds the multi-line summary text from the analysis counters plus the current file size on
    /// disk. A missing or unreadable file, an empty bounds rectangle or a non-positive duration
    /// each shows as "—".
    /// </summary>
    private string BuildSummary()
    {
        FileInfo? fileInfo = null;
        try
        {
            if (File.Exists(_analysis.SourcePath))
            {
                fileInfo = new FileInfo(_analysis.SourcePath);
            }
        }
        catch
        {
            // Display the metadata already known to the analysis if the file becomes unavailable.
        }

        // Top and Bottom are the smaller and larger Y of the rectangle as the analysis stores it.
        // The preview flips Y only when drawing.
        var bounds = _analysis.MotionBoundsMm.IsEmpty
            ? "—"
            : $"X {_analysis.MotionBoundsMm.Left:0.###}…{_analysis.MotionBoundsMm.Right:0.###} · Y {_analysis.MotionBoundsMm.Top:0.###}…{_analysis.MotionBoundsMm.Bottom:0.###} mm";
        var fileSize = fileInfo == null ? "—" : FormatFileSize(fileInfo.Length);
        var duration = _analysis.EstimatedDuration <= TimeSpan.Zero
            ? "—"
            : FormatDuration(_analysis.EstimatedDuration);

        return $"Dimensione file: {fileSize}\n" +
               $"Righe: {_analysis.SourceLineCount:N0} · comandi: {_analysis.CommandLineCount:N0}\n" +
               $"Movimenti: {_analysis.MotionCount:N0} · laser attivo: {_analysis.PoweredMotionCount:N0} · rapidi: {_analysis.RapidMotionCount:N0} · archi: {_analysis.ArcMotionCount:N0}\n" +
               $"Ingombro rilevato: {bounds}\n" +
               $"Percorso laser: {_analysis.WorkDistanceMm:0.##} mm · rapidi: {_analysis.RapidDistanceMm:0.##} mm\n" +
               $"Potenza massima: S{_analysis.MaxPowerValue:0.###} / S{_context.MaxSValue} · feed massimo: {_analysis.MaxFeedMmMin:0.###} mm/min\n" +
               $"Stima minima movimento: {duration}\n" +
               $"Comandi non interpretati nell'anteprima: {_analysis.UnknownCommandCount}";
    }

    /// <summary>
    /// Draws in millimetre units over a work area clamped to at least 1 mm per side. Pen widths
    /// scale with penScale: a 400×400 area gives 400/520 ≈ 0.77, so the powered pen is max(0.4,
    /// 0.77) ≈ 0.77 mm and the grid pen max(0.15, 0.29) ≈ 0.29 mm.
    /// </summary>
    private ImageSource BuildPreviewImage()
    {
        double width = Math.Max(1.0, _context.WorkAreaWidthMm);
        double height = Math.Max(1.0, _context.WorkAreaHeightMm);
        var bounds = new Rect(0, 0, width, height);
        double penScale = Math.Max(width, height) / 520.0;

        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            context.DrawRectangle(
                new SolidColorBrush(MediaColor.FromRgb(10, 14, 19)),
                null,
                bounds);

            var gridBrush = new SolidColorBrush(MediaColor.FromRgb(34, 43, 53));
            var gridPen = new Pen(gridBrush, Math.Max(0.15, penScale * 0.38));
            // For a 400 mm maximum side ChooseGridStep returns 50. The loops below then draw lines
            // at 50…350, because they start one step in and stop before the edge, which the final
            // border rectangle covers.
            double gridSpacing = ChooseGridStep(Math.Max(width, height));
            for (double x = gridSpacing; x < width; x += gridSpacing)
            {
                context.DrawLine(gridPen, new Point(x, 0), new Point(x, height));
            }

            for (double y = gridSpacing; y < height; y += gridSpacing)
            {
                context.DrawLine(gridPen, new Point(0, y), new Point(width, y));
            }

            // Clips the toolpaths to the work area, so segments outside it are cut off and not
            // drawn beyond the machine rectangle.
            context.PushClip(new RectangleGeometry(bounds));
            var rapidGeometry = BuildGeometry(segment => segment.IsRapid, height);
            var poweredGeometry = BuildGeometry(segment => segment.IsPowered, height);
            // Segments that are neither rapid nor powered form a third set. A segment flagged both
            // rapid and powered would appear in both of the first two geometries.
            var unpoweredGeometry = BuildGeometry(segment => !segment.IsRapid && !segment.IsPowered, height);

            var rapidPen = new Pen(new SolidColorBrush(MediaColor.FromRgb(77, 157, 220)), Math.Max(0.25, penScale * 0.55))
            {
                DashStyle = new DashStyle([4, 3], 0)
            };
            var unpoweredPen = new Pen(new SolidColorBrush(MediaColor.FromRgb(133, 145, 158)), Math.Max(0.28, penScale * 0.6));
            var poweredPen = new Pen(new SolidColorBrush(MediaColor.FromRgb(255, 105, 81)), Math.Max(0.4, penScale));

            // Draw order sets the stacking: dashed rapids at the bottom, unpowered moves next and
            // powered moves on top. Pop then ends the clip, so the border drawn afterwards is not
            // clipped.
            context.DrawGeometry(null, rapidPen, rapidGeometry);
            context.DrawGeometry(null, unpoweredPen, unpoweredGeometry);
            context.DrawGeometry(null, poweredPen, poweredGeometry);
            context.Pop();

            context.DrawRectangle(
                null,
                new Pen(new SolidColorBrush(MediaColor.FromRgb(112, 132, 154)), Math.Max(0.25, penScale * 0.75)),
                bounds);
        }

        // Freezing the drawing and the image makes them immutable, so WPF can render them without
        // tracking changes.
        drawing.Freeze();
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Each matching segment becomes its own open, unfilled figure with a single stroked line. Y is
    /// flipped against the area height to put the machine origin at the lower left: with height
    /// 300, y = 0 maps to 300 and y = 300 maps to 0.
    /// </summary>
    private StreamGeometry BuildGeometry(Func<ExternalGCodePreviewSegment, bool> predicate, double areaHeight)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            foreach (var segment in _analysis.PreviewSegments.Where(predicate))
            {
                var start = new Point(segment.From.X, areaHeight - segment.From.Y);
                var end = new Point(segment.To.X, areaHeight - segment.To.Y);
                context.BeginFigure(start, isFilled: false, isClosed: false);
                context.LineTo(end, isStroked: true, isSmoothJoin: false);
            }
        }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Async void because it is a WPF event handler. The guard repeats the RunButton conditions in
    /// case the handler is reached while a job runs or execution is not allowed.
    /// </summary>
    private async void RunButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRunning || !_analysis.CanExecute || _context.ExecuteJobAsync == null)
        {
            return;
        }

        // Falls back to 115200 if the combo has no integer selection.
        var baudRate = LaserBaudComboBox.SelectedItem is int selectedBaudRate
            ? selectedBaudRate
            : 115200;
        // Network jobs use a clone of the initial connection. Serial jobs build a fresh
        // configuration from the selected port, or from an empty name when nothing is selected,
        // which the IsConfigured check below then judges.
        var connection = _context.InitialConnection.IsNetwork
            ? _context.InitialConnection.Clone()
            : GrblConnectionConfiguration.CreateSerial(LaserPortComboBox.SelectedItem?.ToString()?.Trim() ?? string.Empty, baudRate);
        if (!connection.IsConfigured)
        {
            Localization.LocalizedMessageBox.Show(
                this,
                connection.ValidationError,
                "Apri G-code",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The warning count is appended to the confirmation text only when there are warnings, so
        // the user is pointed back to the list before starting.
        var warningSummary = _analysis.Warnings.Count == 0
            ? string.Empty
            : Loc.F("Dynamic.016", $"\n\nSono presenti {_analysis.Warnings.Count} avvisi: leggili nella finestra prima di continuare.");
        var confirmationResult = Localization.LocalizedMessageBox.Show(
            this,
            Loc.F("Dynamic.017", $"Stai per inviare il file:\n{Path.GetFileName(_analysis.SourcePath)}\n\n") +
            $"Collegamento: {connection.DisplayName}\n" +
            $"Ingombro: {FormatBounds(_analysis.MotionBoundsMm)}\n" +
            $"Potenza massima: S{_analysis.MaxPowerValue:0.###}\n" +
            "Verifica origine, materiale, messa a fuoco e area libera. Resta presente per tutta la lavorazione." + warningSummary + "\n\nAvviare il laser?",
            "Conferma esecuzione G-code",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirmationResult != MessageBoxResult.Yes)
        {
            return;
        }

        // Cleared before the run starts so a stop left over from earlier cannot end this job at
        // once.
        _stopRequested = false;
        SetRunningState(true);
        ExecutionStatusText.Foreground = ThemeBrush(61, 155, 233, 0, 91, 158);
        ExecutionStatusText.Text = Loc.F("Dynamic.018", $"Invio a {connection.DisplayName}...");

        try
        {
            // PortName carries the serial port or the network host, and BaudRate is 0 for network
            // links. The G-code sent comes from BuildSafeExecutionGCode, not from the possibly
            // truncated text box. ShouldStop and UserLog connect the job back to this window's
            // state.
            var request = new LaserJobRequest
            {
                Connection = connection,
                PortName = connection.Kind == GrblConnectionKind.Serial ? connection.SerialPortName : connection.NetworkHost,
                BaudRate = connection.Kind == GrblConnectionKind.Serial ? connection.BaudRate : 0,
                GCode = _analysis.BuildSafeExecutionGCode(),
                JobId = LaserJobReportService.CreateJobId(),
                JobKind = "Esecuzione file G-code importato",
                MachineProfile = _context.MachineProfileName,
                AllowSingleRetry = true,
                ShouldStop = () => _stopRequested,
                UserLog = UpdateExecutionStatusFromLog
            };

            await _context.ExecuteJobAsync(request);

            // A job that returns normally after a stop request is reported as stopped, not as
            // completed, by turning it into a cancellation.
            if (_stopRequested)
            {
                throw new OperationCanceledException("Esecuzione arrestata dall'utente.");
            }

            ExecutionStatusText.Foreground = ThemeBrush(67, 209, 123, 23, 116, 59);
            ExecutionStatusText.Text = Loc.T("G-code completato correttamente. Laser spento.");
        }
        catch (OperationCanceledException ex)
        {
            ExecutionStatusText.Foreground = ThemeBrush(255, 198, 92, 126, 82, 0);
            // Shows the exception message, or a localized fallback when that message is blank.
            ExecutionStatusText.Text = string.IsNullOrWhiteSpace(ex.Message) ? Loc.K("GCode.Execution.Stopped") : ex.Message;
        }
        catch (Exception ex)
        {
            ExecutionStatusText.Foreground = ThemeBrush(255, 139, 149, 153, 42, 53);
            ExecutionStatusText.Text = Loc.T("Esecuzione non riuscita: ") + ex.Message;
        }
        finally
        {
            // Always re-enables the controls and clears the stop flag, whether the job completed,
            // stopped or failed.
            SetRunningState(false);
            _stopRequested = false;
        }
    }

    /// <summary>
    /// Only raises the flag and disables the button against repeated clicks. The actual stop
    /// happens when ExecuteJobAsync next reads ShouldStop and returns or throws.
    /// </summary>
    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isRunning)
        {
            return;
        }

        _stopRequested = true;
        StopButton.IsEnabled = false;
        ExecutionStatusText.Foreground = ThemeBrush(255, 198, 92, 126, 82, 0);
            ExecutionStatusText.Text = Loc.T("ARRESTO richiesto: attendo la conferma del controller GRBL...");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void RefreshPortsButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshPorts(LaserPortComboBox.SelectedItem?.ToString());
    }

    /// <summary>
    /// Lists serial ports with blanks removed, sorted case-insensitively, then selects the
    /// preferred port, else the initial port, else the first one, else none. For ports "COM3" and
    /// "com1", the order is com1 then COM3, and a preferred "COM1" selects com1.
    /// </summary>
    private void RefreshPorts(string? preferredPort)
    {
        if (_context.InitialConnection.IsNetwork)
        {
            LaserPortComboBox.ItemsSource = new[] { _context.InitialConnection.DisplayName };
            LaserPortComboBox.SelectedIndex = 0;
            return;
        }

        string[] currentPorts = SerialPort.GetPortNames()
            .Where(port => !string.IsNullOrWhiteSpace(port))
            .OrderBy(port => port, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        LaserPortComboBox.ItemsSource = currentPorts;
        string? selectedPort = currentPorts.FirstOrDefault(port => string.Equals(port, preferredPort, StringComparison.OrdinalIgnoreCase))
            ?? currentPorts.FirstOrDefault(port => string.Equals(port, _context.InitialPortName, StringComparison.OrdinalIgnoreCase));
        if (selectedPort != null)
        {
            LaserPortComboBox.SelectedItem = selectedPort;
        }
        else
        {
            LaserPortComboBox.SelectedIndex = currentPorts.Length > 0 ? 0 : -1;
        }

        // The "no ports" warning is suppressed during a run so it does not overwrite the progress
        // status.
        if (currentPorts.Length == 0 && !_isRunning)
        {
            ExecutionStatusText.Foreground = ThemeBrush(255, 198, 92, 126, 82, 0);
            ExecutionStatusText.Text = Loc.T("Nessuna porta COM rilevata. Collega e accendi il laser, quindi premi Aggiorna.");
        }
    }

    /// <summary>
    /// For network connections, port and baud stay disabled even when idle, matching the lock
    /// applied in the constructor.
    /// </summary>
    private void SetRunningState(bool running)
    {
        _isRunning = running;
        RunButton.IsEnabled = !running && _analysis.CanExecute && _context.ExecuteJobAsync != null;
        StopButton.IsEnabled = running;
        CloseButton.IsEnabled = !running;
        LaserPortComboBox.IsEnabled = !running && !_context.InitialConnection.IsNetwork;
        LaserBaudComboBox.IsEnabled = !running && !_context.InitialConnection.IsNetwork;
        RunProgressBar.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Job log callbacks may arrive off the UI thread. They are re-posted through the Dispatcher,
    /// and once the run has ended they are dropped, so late messages cannot overwrite the final
    /// status.
    /// </summary>
    private void UpdateExecutionStatusFromLog(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => UpdateExecutionStatusFromLog(message)));
            return;
        }

        if (_isRunning)
        {
            ExecutionStatusText.Text = message;
        }
    }

    /// <summary>
    /// Chooses the grid spacing in mm from the larger work-area side. For example, 1000 mm falls in
    /// the ≤1400 band and gives 100.
    /// </summary>
    private static double ChooseGridStep(double maximumDimension)
    {
        if (maximumDimension <= 100) return 10;
        if (maximumDimension <= 300) return 25;
        if (maximumDimension <= 700) return 50;
        if (maximumDimension <= 1_400) return 100;
        return 200;
    }

    /// <summary>
    /// Same X and Y ranges as the summary line, but with a comma separator, for the confirmation
    /// dialog.
    /// </summary>
    private static string FormatBounds(Rect bounds)
    {
        return bounds.IsEmpty
            ? "—"
            : $"X {bounds.Left:0.###}…{bounds.Right:0.###}, Y {bounds.Top:0.###}…{bounds.Bottom:0.###} mm";
    }

    /// <summary>
    /// Switches to an hours field from one hour up. 1 h 5 min 3 s gives "1:05:03", and 2 min 30 s
    /// gives "2:30".
    /// </summary>
    private static string FormatDuration(TimeSpan value)
    {
        return value.TotalHours >= 1
            ? value.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : value.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses binary units and invariant culture, so the decimal separator is always a dot. 1536
    /// bytes gives "1.5 KB", 1048576 gives "1 MB", and 800 gives "800 byte".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes >= 1048576)
        {
            return (bytes / 1048576.0).ToString("0.##", CultureInfo.InvariantCulture) + " MB";
        }

        if (bytes >= 1024)
        {
            return (bytes / 1024.0).ToString("0.##", CultureInfo.InvariantCulture) + " KB";
        }

        return bytes.ToString(CultureInfo.InvariantCulture) + " byte";
    }
}
