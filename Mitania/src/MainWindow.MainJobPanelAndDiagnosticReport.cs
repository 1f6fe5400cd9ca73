/*
 * Builds the plain-text job reports and handles the main job panel's export, start and stop
 * buttons, plus the frame guide laser power field. Export and start share one pipeline: gather
 * options, build the summary including deferred raster paths, generate G-code, then run a safety
 * preflight and a job/preview/G-code comparison, logging both before any dialog. Comparison errors
 * block, comparison warnings need a Yes, then the preflight result decides. Export writes the
 * G-code with a diagnostic report beside it, while start adds connection, origin, area, preview,
 * frame, readback and recovery-journal checks before handing off. The frame power percent comes
 * from the text box or config, is clamped to 0.1–2 and persisted, and a flag suppresses re-entrant
 * handling while the box is rewritten.
 */
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Mitania.Licensing;
using Mitania.Localization;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingImage = System.Drawing.Image;
using WpfColor = System.Windows.Media.Color;
using WpfClipboard = System.Windows.Clipboard;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfPoint = System.Windows.Point;
using WpfPath = System.Windows.Shapes.Path;
using WpfColors = System.Windows.Media.Colors;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfCursors = System.Windows.Input.Cursors;

namespace Mitania;

public partial class MainWindow
{
    private static string FormatRectForReport(Rect rect)
    {
        // An empty WPF Rect carries infinite coordinates, so it is shown as "-" instead of being
        // formatted.
        if (rect.IsEmpty)
        {
            return "-";
        }

        // A rect at (10,20) sized 30x40 gives X10-40 Y20-60 mm, with each number passed through
        // Fmt.
        return $"X{Fmt(rect.Left)}-{Fmt(rect.Right)} Y{Fmt(rect.Top)}-{Fmt(rect.Bottom)} mm";
    }

    /// <summary>
    /// Produces a one-line summary of move counts and distances; with includeDetails it appends a
    /// bounds line and the error and warning blocks on further lines.
    /// </summary>
    private static string FormatGeneratedGCodeComparisonReport(GeneratedGCodeComparisonReport report, bool includeDetails)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(report.StatusLabel);
        builder.Append($" | movimenti laser {report.Stats.WorkMoveCount}");
        // The arc count is added only when nonzero, so jobs made purely of lines do not show
        // "(G2/G3 0)".
        if (report.Stats.ArcMoveCount > 0)
        {
            builder.Append($" (G2/G3 {report.Stats.ArcMoveCount})");
        }

        builder.Append($" | G0 {report.Stats.RapidMoveCount}");
        builder.Append($" | M3/M4 {report.Stats.LaserOnCount}");
        builder.Append($" | M5 {report.Stats.LaserOffCount}");
        builder.Append($" | lavoro {Fmt(report.Stats.PoweredWorkDistanceMm)} mm");
        builder.Append($" | rapidi {Fmt(report.Stats.RapidDistanceMm)} mm");
        builder.Append($" (tra percorsi {Fmt(report.Stats.BetweenPathRapidDistanceMm)} mm)");

        // The compact form stops here, before any bounds, errors or warnings.
        if (!includeDetails)
        {
            return builder.ToString();
        }

        // The bounds line is skipped only when both rectangles are empty; if just one is empty,
        // that side prints "-".
        if (!report.ExpectedWorkBounds.IsEmpty || !report.Stats.WorkBounds.IsEmpty)
        {
            builder.AppendLine();
            builder.Append("Ingombro atteso: ");
            builder.Append(FormatRectForReport(report.ExpectedWorkBounds));
            builder.Append(" | Ingombro G-code: ");
            builder.Append(FormatRectForReport(report.Stats.WorkBounds));
        }

        // Errors are appended before warnings, each block under its own heading through the shared
        // validation helper.
        AppendFinalValidationMessages(builder, "Errori G-code", report.Errors);
        AppendFinalValidationMessages(builder, "Warning G-code", report.Warnings);
        return builder.ToString();
    }

    /// <summary>
    /// Assembles the report that export writes next to the .gcode file. It only reads its inputs,
    /// so preflight and comparison must come from the same gcode string passed in for the sections
    /// to agree with each other.
    /// </summary>
    private string BuildLaserJobDiagnosticReport(
        LaserJobOptions options,
        LaserJobSummary summary,
        string gcode,
        LaserSafetyPreflightReport preflight,
        GeneratedGCodeComparisonReport comparison)
    {
        // The estimate is computed from options and summary, not from the G-code text, so it can
        // differ from the runtime profile that the start path builds from the generated G-code.
        var estimate = EstimateMainLaserDurationDetailed(options, summary);
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("VECTORFORGE - REPORT DIAGNOSTICO JOB LASER");
        builder.AppendLine(new string('=', 60));
        // Local time, not UTC.
        builder.AppendLine($"Creato: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine($"Job: {options.JobName}");
        builder.AppendLine();

        builder.AppendLine("MACCHINA");
        builder.AppendLine($"- Area macchina: {Fmt(options.MachineWidth)} x {Fmt(options.MachineHeight)} mm");
        builder.AppendLine($"- Collegamento macchina: {GetLaserConnectionDisplayName(options)}");
        // Baudrate only means something for a serial link, so it is omitted for other connection
        // kinds.
        if (options.Connection.Kind == GrblConnectionKind.Serial)
        {
            builder.AppendLine($"- Baudrate: {options.Connection.BaudRate}");
        }
        builder.AppendLine($"- Coordinate: {GetLaserJobCoordinateModeDescription(options)}");
        builder.AppendLine($"- Posizione lavoro: {GetLaserJobPlacementDescription(options)}");
        builder.AppendLine($"- Modalita laser: {GetLaserModeSummary(options, summary)}");
        builder.AppendLine($"- Max S: {options.MaxSValue}");
        var usesAirAssist = JobUsesAirAssist(options, summary);
        builder.AppendLine($"- Air assist macchina: {(options.EnableAirAssist ? "disponibile" : "non disponibile")}");
        builder.AppendLine($"- Air assist usato nel job: {(usesAirAssist ? "si" : "no")}");
        builder.AppendLine($"- Ritorno origine lavoro finale: {(options.ReturnHomeAtEnd ? "si" : "no")}");
        builder.AppendLine();

        builder.AppendLine("PARAMETRI LAVORAZIONE");
        // Math.Max(1, ...) reports at least one pass even when the stored pass count is zero or
        // negative.
        builder.AppendLine($"- Taglio: potenza {Fmt(options.PowerPercent)}% / S{options.PowerValue}, velocita {FormatSpeedForUnitWithFeed(options.WorkSpeed, options.SpeedUnitMode)}, passaggi {Math.Max(1, options.Passes)}");
        builder.AppendLine($"- Incisione: potenza {Fmt(options.EngravePowerPercent)}% / S{options.EngravePowerValue}, velocita {FormatSpeedForUnitWithFeed(options.EngraveWorkSpeed, options.SpeedUnitMode)}, passaggi {Math.Max(1, options.EngravePasses)}");
        builder.AppendLine($"- Rapidi G0: {FormatRapidG0SpeedForReport(options.TravelSpeed, options.SpeedUnitMode)}");
        builder.AppendLine($"- Dwell: {Fmt(options.DwellMilliseconds)} ms");
        builder.AppendLine($"- Tabs/ponticelli taglio: {(options.EnableCutTabs ? "attivi" : "non attivi")} | larghezza {Fmt(options.CutTabWidthMm)} mm | numero {options.CutTabCount.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"- Perforation mode: {(options.EnablePerforationMode ? "attivo" : "non attivo")} | tratto {Fmt(options.PerforationCutMm)} mm | spazio {Fmt(options.PerforationGapMm)} mm");
        builder.AppendLine();

        builder.AppendLine("GEOMETRIA E ORDINE");
        // The shown precision is clamped to 2..5, so a stored 7 appears as 5 and a stored 1 as 2.
        builder.AppendLine($"- Precisione coordinate: {Math.Clamp(options.CoordinateDecimals, 2, 5)} decimali");
        builder.AppendLine($"- Semplificazione taglio/incisione: {Fmt(options.CutSimplificationToleranceMm)} / {Fmt(options.EngraveSimplificationToleranceMm)} mm");
        builder.AppendLine($"- Punti quasi duplicati: {Fmt(options.DuplicatePointToleranceMm)} mm");
        builder.AppendLine($"- Ottimizzazione spostamenti: {(options.OptimizeTravelOrder ? "attiva" : "disattivata")}");
        builder.AppendLine($"- Ordine tagli: {(options.CutInternalsFirst ? "interni prima degli esterni" : "esterni prima degli interni")}");
        builder.AppendLine($"- Strategia laser tra percorsi: {SerializeGCodeLaserTravelStrategy(options.LaserTravelStrategy)}");
        builder.AppendLine($"- Strategia multipass: {SerializeGCodeMultiPassStrategy(options.MultiPassStrategy)}");
        builder.AppendLine($"- Archi G2/G3: {SerializeGCodeArcFitMode(options.ArcFitMode)} | tolleranza {Fmt(options.ArcFitToleranceMm)} mm | raggio minimo {Fmt(options.ArcMinimumRadiusMm)} mm | angolo minimo {Fmt(options.ArcMinimumSweepDegrees)}°");
        // The header is reported as active only when detailed comments are also enabled, even if
        // the header option alone is set.
        builder.AppendLine($"- Commenti G-code: {(options.IncludeDetailedComments ? "attivi" : "disattivati")} | intestazione: {(options.IncludeProfessionalHeader && options.IncludeDetailedComments ? "attiva" : "disattivata")}");
        builder.AppendLine($"- Oggetti supportati: {summary.SupportedObjectCount}");
        builder.AppendLine($"- Oggetti ignorati: {summary.UnsupportedObjectCount}");
        builder.AppendLine($"- Percorsi pianificati: {summary.PlannedPaths.Count}");
        // Cuts are counted by equality with Cut, but engraves go through IsEngraveLikeOperation;
        // the diagnostic section below counts Engrave and EngraveFill explicitly instead.
        builder.AppendLine($"- Percorsi taglio: {summary.PlannedPaths.Count(path => path.Operation == OperationKind.Cut)}");
        builder.AppendLine($"- Percorsi incisione: {summary.PlannedPaths.Count(path => IsEngraveLikeOperation(path.Operation))}");
        builder.AppendLine($"- Segmenti totali: {summary.TotalSegments}");
        builder.AppendLine($"- Ingombro canvas: {FormatRectForReport(summary.Bounds)}");
        builder.AppendLine($"- Ingombro macchina previsto: {FormatRectForReport(comparison.ExpectedWorkBounds)}");
        builder.AppendLine($"- Ingombro G-code rilevato: {FormatRectForReport(comparison.Stats.WorkBounds)}");
        builder.AppendLine();

        builder.AppendLine("STIMA TEMPO");
        builder.AppendLine($"- Totale stimato: {FormatMainLaserTime(estimate.TotalTime)}");
        builder.AppendLine($"- Lavoro G1: {FormatMainLaserTime(TimeSpan.FromSeconds(estimate.WorkSeconds))}");
        builder.AppendLine($"- Rapidi G0: {FormatMainLaserTime(TimeSpan.FromSeconds(estimate.TravelSeconds))}");
        // Overhead is the sum of five components: motion, serial, stop/start, dwell and fixed
        // safety time.
        builder.AppendLine($"- Overhead: {FormatMainLaserTime(TimeSpan.FromSeconds(estimate.MotionOverheadSeconds + estimate.SerialOverheadSeconds + estimate.StopStartSeconds + estimate.DwellSeconds + estimate.FixedSafetySeconds))}");
        builder.AppendLine($"- Distanza taglio: {Fmt(estimate.CutDistanceMm)} mm");
        builder.AppendLine($"- Distanza incisione: {Fmt(estimate.EngraveDistanceMm)} mm");
        builder.AppendLine($"- Distanza rapidi: {Fmt(estimate.TravelDistanceMm)} mm");
        builder.AppendLine();

        builder.AppendLine("PREFLIGHT");
        builder.AppendLine(FormatLaserPreflightReport(preflight, true));
        builder.AppendLine();

        builder.AppendLine("CONFRONTO JOB / ANTEPRIMA / G-CODE");
        builder.AppendLine(FormatGeneratedGCodeComparisonReport(comparison, includeDetails: true));
        builder.AppendLine();

        builder.AppendLine("STATISTICHE G-CODE");
        builder.AppendLine($"- G0: {comparison.Stats.RapidMoveCount}");
        builder.AppendLine($"- Movimenti con laser acceso: {comparison.Stats.WorkMoveCount} | archi G2/G3: {comparison.Stats.ArcMoveCount}");
        builder.AppendLine($"- M3/M4: {comparison.Stats.LaserOnCount}");
        builder.AppendLine($"- M5: {comparison.Stats.LaserOffCount}");
        // Tabs are counted from the comment lines in the generated G-code: a line counts when it
        // starts with "; Tabs taglio:" and does not say "non applicati". With no such lines the
        // count is 0. Splitting on both CRLF and LF handles either line ending.
        var tabPathCount = gcode
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Count(line =>
            {
                var trimmed = line.TrimStart();
                return trimmed.StartsWith("; Tabs taglio:", StringComparison.OrdinalIgnoreCase) &&
                    !trimmed.Contains("non applicati", StringComparison.OrdinalIgnoreCase);
            });
        builder.AppendLine($"- Percorsi con tabs applicati: {tabPathCount}");
        // Counted the same way, from lines beginning with "; Perforation mode: cut".
        var perforationPathCount = gcode
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Count(line => line.TrimStart().StartsWith("; Perforation mode: cut", StringComparison.OrdinalIgnoreCase));
        builder.AppendLine($"- Percorsi con perforation mode applicato: {perforationPathCount}");
        builder.AppendLine($"- G0 con laser acceso: {comparison.Stats.UnsafeRapidWithLaserOnCount}");
        builder.AppendLine($"- Distanza lavoro G-code: {Fmt(comparison.Stats.PoweredWorkDistanceMm)} mm");
        builder.AppendLine($"- Distanza rapidi G-code: {Fmt(comparison.Stats.RapidDistanceMm)} mm");
        builder.AppendLine($"- G0 iniziale prima del primo percorso: {Fmt(comparison.Stats.InitialRapidDistanceMm)} mm");
        builder.AppendLine($"- G0 tra percorsi: {Fmt(comparison.Stats.BetweenPathRapidDistanceMm)} mm");
        builder.AppendLine($"- G0 ritorno origine lavoro finale: {Fmt(comparison.Stats.FinalReturnHomeRapidDistanceMm)} mm");
        builder.AppendLine();

        builder.AppendLine("DIAGNOSTICA OPERAZIONI");
        var diagCutPaths = summary.PlannedPaths.Count(path => path.Operation == OperationKind.Cut);
        var diagEngravePaths = summary.PlannedPaths.Count(path => path.Operation == OperationKind.Engrave);
        var diagFilledEngravePaths = summary.PlannedPaths.Count(path => path.Operation == OperationKind.EngraveFill);
        // Only Engrave and EngraveFill count as non-cut here; any other engrave-like kind is left
        // out of this sum.
        var diagNonCutPaths = diagEngravePaths + diagFilledEngravePaths;
        builder.AppendLine($"- Percorsi classificati come taglio: {diagCutPaths}");
        builder.AppendLine($"- Percorsi classificati come incisione linea: {diagEngravePaths}");
        builder.AppendLine($"- Percorsi classificati come incisione riempita/fill: {diagFilledEngravePaths}");
        // The note appears only with more than one path, more than one cut and no engraves; for
        // example 5 cut-only paths trigger it, while a single cut path gets the coherent message.
        if (summary.PlannedPaths.Count > 1 && diagCutPaths > 1 && diagNonCutPaths == 0)
        {
            builder.AppendLine("- NOTA: non risultano incisioni. Se l'immagine contiene linee interne da incidere, assegna quegli oggetti/livelli a Incisione prima di inviare il lavoro reale.");
        }
        else
        {
            builder.AppendLine("- Classificazione operazioni coerente con il job pianificato.");
        }

        builder.AppendLine();
        builder.AppendLine("NOTE SICUREZZA");
        builder.AppendLine("- Vectorforge deve tenere il laser spento durante i movimenti rapidi G0.");
        builder.AppendLine("- Incisioni/segni devono precedere i tagli.");
        builder.AppendLine("- I tagli interni devono precedere i contorni esterni quando riconosciuti.");
        builder.AppendLine("- Se il report indica BLOCCATO, non inviare il job al laser.");
        builder.AppendLine();
        builder.AppendLine("G-CODE");
        // The split keeps a trailing empty element, so "G0\nG1\n" counts as 3 lines.
        builder.AppendLine($"- Righe totali: {gcode.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Length}");
        builder.AppendLine("- Il file .gcode resta la sorgente esecutiva. Questo report serve per controllo, archivio e debug.");
        return builder.ToString();
    }
    /// <summary>
    /// Lets the user rebuild the job panel on demand.
    /// </summary>
    private void RefreshMainLaserJobPanel_Click(object sender, RoutedEventArgs e)
    {
        RefreshMainLaserJobPanel();
    }

    private async void MainJobExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Export is gated by the licensing check before any work is done.
        if (!await EnsureFeatureAvailableAsync(ProductFeature.ExportGCode, "Esportazione G-code"))
        {
            return;
        }

        // Deferred raster paths are included, as for job start, so exported G-code matches what Start
        // would send.
        var summary = BuildLaserJobSummary(includeDeferredRasterPaths: true);
        // With nothing to export, only a log line is written, whereas start shows a dialog in the
        // same case.
        if (summary.Paths.Count == 0)
        {
            AppendMainLaserLog("Nessun percorso lavorabile da esportare.");
            return;
        }

        var options = GatherMainLaserJobOptions();
        var gcode = BuildLaserGCode(options, summary);
        // Preflight and comparison are both logged before any dialog, so the log keeps them even
        // if the user cancels.
        var preflight = BuildMainLaserSafetyPreflightReport(summary, options, gcode);
        AppendMainLaserLog(FormatLaserPreflightReport(preflight, true));
        var comparison = BuildGeneratedGCodeComparisonReport(summary, options, gcode);
        AppendMainLaserLog(FormatGeneratedGCodeComparisonReport(comparison, includeDetails: true));

        // Comparison errors block export outright with no override, and they are checked before
        // the preflight.
        if (comparison.HasErrors)
        {
            LocalizedMessageBox.Show(
                FormatGeneratedGCodeComparisonReport(comparison, includeDetails: true),
                "Esporta G-code - controllo finale",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // A comparison warning needs an explicit Yes; closing the dialog counts as no.
        if (comparison.HasWarnings)
        {
            var message = FormatGeneratedGCodeComparisonReport(comparison, includeDetails: true) +
                "\n\nIl file sembra esportabile, ma c'è una differenza da verificare tra job/anteprima/G-code. Continuare con l'esportazione?";
            var confirmed = LocalizedMessageBox.Show(
                message,
                "Esporta G-code - warning confronto",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirmed != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Preflight errors block export unless every error is of a kind allowed for export, in
        // which case the user may still export for analysis after a second confirmation.
        if (preflight.HasErrors)
        {
            var message = FormatLaserPreflightReport(preflight, true);
            if (!PreflightHasOnlyExportAllowedErrors(preflight))
            {
                LocalizedMessageBox.Show(
                    message,
                    "Esporta G-code",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var confirmed = LocalizedMessageBox.Show(
                message + "\n\nUno o più controlli sono configurati su 'Blocca avvio': il file NON va inviato al laser così. Puoi esportare il G-code soltanto per analisi, archivio o correzione esterna. Continuare con l'esportazione?",
                "Esporta G-code con blocchi preflight",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirmed != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The default file name comes from the sanitized job name plus .gcode.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Loc.T("Esporta G-code"),
            Filter = "G-code|*.gcode;*.nc|Tutti i file|*.*",
            FileName = SanitizeFileName(options.JobName) + ".gcode"
        };

        if (dialog.ShowDialog(this) == true)
        {
            try
            {
                // The G-code is written first, then the report path swaps the extension, turning
                // "job.gcode" into "job.report.txt". A failure in either write lands in the catch,
                // which logs the error and shows it.
                File.WriteAllText(dialog.FileName, gcode);
                var reportPath = System.IO.Path.ChangeExtension(dialog.FileName, ".report.txt");
                var report = BuildLaserJobDiagnosticReport(options, summary, gcode, preflight, comparison);
                File.WriteAllText(reportPath, report);
                AppendMainLaserLog("G-code esportato: " + dialog.FileName);
                AppendMainLaserLog("Report diagnostico esportato: " + reportPath);
            }
            catch (Exception ex)
            {
                AppendMainLaserLog("Esportazione G-code non riuscita: " + ex.Message);
                LocalizedMessageBox.Show(
                    "Esportazione G-code non riuscita: " + ex.Message,
                    "Esporta G-code",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Start runs its cheap local checks first and the machine-facing async checks (guide laser
    /// off, coordinate readback) only once those pass, and generates G-code only after all of them
    /// succeed.
    /// </summary>
    private async void MainJobStartButton_Click(object sender, RoutedEventArgs e)
    {
        // Homing is checked on entry and again right before starting, so the state is tested both
        // when the click arrives and after all the modal confirmations.
        if (BlockLaserActionWhileAutomaticHoming("l'avvio del lavoro"))
        {
            return;
        }

        if (!await EnsureLicensedForLaserOutputAsync("Avvio lavorazione laser"))
        {
            return;
        }

        var options = GatherMainLaserJobOptions();

        // Deferred raster paths are included, the same as in export.
        var summary = BuildLaserJobSummary(includeDeferredRasterPaths: true);
        if (summary.Paths.Count == 0)
        {
            LocalizedMessageBox.Show(
                "Non c'è nessun percorso lavorabile da inviare al laser.",
                "Avvia lavoro",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (!IsLaserConnectionConfigured(options))
        {
            LocalizedMessageBox.Show(
                GetLaserConnectionValidationError(options),
                "Avvia lavoro",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (!ValidateLaserJobOriginForExecution(options, "Avvia lavoro"))
        {
            return;
        }

        // Leaving the machine area blocks the start only when ShouldBlockOutsideMachineArea allows
        // blocking; otherwise the job continues to the next checks.
        if (!ValidateMainLaserJobInsideMachineArea(summary, options, out var outsideAreaMessage) && ShouldBlockOutsideMachineArea())
        {
            LocalizedMessageBox.Show(
                outsideAreaMessage,
                "Avvia lavoro",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            RefreshMainLaserJobPanel();
            return;
        }

        // The preview must match the current job; on a mismatch the panel is refreshed so the user
        // sees the current state.
        if (!ValidateLaserPreviewAgainstCurrentJob(summary, out var previewMismatchMessage))
        {
            LocalizedMessageBox.Show(
                previewMismatchMessage,
                "Avvia lavoro",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            RefreshMainLaserJobPanel();
            return;
        }

        // When the profile or start mode requires a frame test and none has been executed, start
        // stops here. The message differs between the default start mode and the others.
        if (IsFrameMandatoryForLaserJob(options) && !_mainLaserFrameExecuted)
        {
            LocalizedMessageBox.Show(
                options.StartMode == default(MainWindow.LaserJobStartMode)
                    ? "Il profilo richiede il test cornice prima dell'avvio."
                    : Loc.F("Dynamic.031", $"Con {GetLaserJobStartModeDisplayName(options.StartMode)} il test cornice è obbligatorio, perché Vectorforge non può verificare lo spazio fisico attorno al punto scelto."),
                "Avvia lavoro",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The frame guide laser must be confirmed off before the job can use the connection.
        if (!await EnsureMainFrameGuideLaserOffBeforeOperationAsync("avviare la lavorazione"))
        {
            return;
        }

        // The absolute coordinate system is read back from the machine before any G-code is
        // generated.
        if (!await VerifyAbsoluteCoordinateSystemReadbackAsync(options, "avviare il lavoro"))
        {
            return;
        }

        var gcode = BuildLaserGCode(options, summary);
        // The base estimate is refined into a profile using the generated G-code, and its detailed
        // estimate drives both the final message and the runtime passed to the job.
        var baseEstimate = EstimateMainLaserDurationDetailed(options, summary);
        var estimateProfile = BuildMainLaserRuntimeEstimateProfile(options, gcode, baseEstimate);
        var preflight = BuildMainLaserSafetyPreflightReport(summary, options, gcode);
        AppendMainLaserLog(FormatLaserPreflightReport(preflight, true));
        var comparison = BuildGeneratedGCodeComparisonReport(summary, options, gcode);
        AppendMainLaserLog(FormatGeneratedGCodeComparisonReport(comparison, includeDetails: true));

        // Comparison errors block the start with no override.
        if (comparison.HasErrors)
        {
            LocalizedMessageBox.Show(
                FormatGeneratedGCodeComparisonReport(comparison, includeDetails: true),
                "Avvia lavoro - controllo G-code BLOCCATO",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            RefreshMainLaserJobPanel();
            return;
        }

        // Comparison warnings need a Yes before the final validation is even shown.
        if (comparison.HasWarnings)
        {
            var primaryResult = LocalizedMessageBox.Show(
                FormatGeneratedGCodeComparisonReport(comparison, includeDetails: true) +
                "\n\nIl G-code non è bloccato, ma c'è una differenza da verificare. Continuare comunque con la validazione finale?",
                "Avvia lavoro - warning confronto G-code",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (primaryResult != MessageBoxResult.Yes)
            {
                AppendMainLaserLog("Invio annullato dal controllo confronto G-code.");
                RefreshMainLaserJobPanel();
                return;
            }
        }

        var finalMessage = FormatFinalLaserStartValidationReport(
            summary,
            options,
            preflight,
            estimateProfile.DetailedEstimate);
        // Unlike export, preflight errors at start cannot be overridden.
        if (preflight.HasErrors)
        {
            LocalizedMessageBox.Show(
                finalMessage,
                "Validazione finale laser - BLOCCATO",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            RefreshMainLaserJobPanel();
            return;
        }

        // The icon and title reflect whether preflight warnings are present; without warnings it
        // is a plain question.
        var finalImage = preflight.HasWarnings ? MessageBoxImage.Warning : MessageBoxImage.Question;
        var finalTitle = preflight.HasWarnings
            ? "Validazione finale laser - warning"
            : "Validazione finale laser";
        var finalResult = LocalizedMessageBox.Show(
            finalMessage,
            finalTitle,
            MessageBoxButton.YesNo,
            finalImage);
        if (finalResult != MessageBoxResult.Yes)
        {
            AppendMainLaserLog("Invio annullato dalla validazione finale.");
            return;
        }

        // The console's serial port is released so the job can open the connection itself.
        ReleaseGrblConsoleSerialForLaserUse("lavorazione");
        if (BlockLaserActionWhileAutomaticHoming("l'avvio del lavoro"))
        {
            return;
        }

        var runtimeEstimate = estimateProfile.DetailedEstimate.TotalTime;
        // A recovery journal is created for the job. When guided recovery is enabled, a null
        // session aborts the start; when it is disabled, null is passed through.
        var recoverySession = CreateLaserJobRecoverySession(
            gcode,
            options,
            runtimeEstimate);
        if (_uiPreferences.LaserInterruptedRecoveryEnabled && recoverySession is null)
        {
            LocalizedMessageBox.Show(
                this,
                "La ripresa guidata è attiva, ma Vectorforge non è riuscito a creare il diario di sicurezza. Il lavoro non è stato avviato.",
                "Diario lavoro non disponibile",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // If the detached job fails to start, the frame state is left untouched.
        if (!TryStartDetachedMultiLaserJob(options, gcode, runtimeEstimate, estimateProfile, recoverySession))
        {
            return;
        }

        // Starting from the current head position invalidates the frame, so a later start must run
        // the frame test again where it is mandatory.
        if (options.StartMode == MainWindow.LaserJobStartMode.CurrentPosition)
        {
            InvalidateLaserFrameAfterMachineMove("Posizione attuale: dopo l'avvio la posizione della testa deve essere verificata di nuovo.");
        }
    }

    private async void MainJobStopButton_Click(object sender, RoutedEventArgs e)
    {
        // The guide laser state is reset and the frame invalidated before any branching, so every
        // stop path leaves the frame unverified.
        ResetMainFrameGuideLaserState();
        InvalidateLaserFrameAfterMachineMove("Lo STOP può lasciare la testa in una posizione diversa da quella verificata.");

        // A stop handled by the multi-laser workspace ends here.
        if (HandleMultiLaserStopRequestFromActiveWorkspace())
        {
            return;
        }

        // The flag is set and the stop and pause buttons are disabled first, so repeated clicks
        // cannot queue more stops.
        _mainLaserStopRequested = true;
        MainJobStopButton.IsEnabled = false;
        if (MainJobPauseButton is not null)
        {
            MainJobPauseButton.IsEnabled = false;
        }

        MainJobPhaseTextBlock.Text = Loc.T("STOP richiesto");
        AppendMainLaserLog("STOP richiesto: invio comando immediato sulla connessione laser attiva.");
        AppendMainGCodeLog("; STOP richiesto dall'utente");

        // While a job is running, the method returns after setting the flag and updating the UI;
        // the direct stop below is sent only when no job is running.
        if (_mainLaserJobRunning)
        {
            return;
        }

        var options = GatherMainLaserJobOptions();
        if (!IsLaserConnectionConfigured(options))
        {
            AppendMainLaserLog("STOP: " + GetLaserConnectionValidationError(options));
            return;
        }

        // The console serial is released so the immediate stop can use the port.
        ReleaseGrblConsoleSerialForLaserUse("STOP immediato");

        try
        {
            // The progress callback may run off the UI thread, so each message is marshalled
            // through the Dispatcher before it is logged.
            await SendImmediateStopAsync(options.Connection, message =>
            {
                Dispatcher.BeginInvoke(new Action(() => AppendMainLaserLog(message)));
            });
            // The run is finished only after the stop was sent; on failure the error is only
            // logged and the UI stays in the stop-requested state.
            FinishMainLaserRun("Stop inviato");
        }
        catch (Exception ex)
        {
            AppendMainLaserLog("STOP immediato non riuscito: " + ex.Message);
        }
    }


    /// <summary>
    /// The percent starts from the config default, falling back to 0.5 when the setting is missing,
    /// non-finite or not positive. A positive, finite value in the text box overrides it, and the
    /// result is clamped to 0.1..2. For example, text "5" gives 2, and text "abc" with a config of
    /// 0 gives 0.5.
    /// </summary>
    private double GetMainFrameGuideLaserPowerPercent(bool normalizeTextBox = true)
    {
        var configuredPercent = _appConfig?.Machine?.DefaultFramePowerPercent ?? 0.5;
        var percent = double.IsFinite(configuredPercent) && configuredPercent > 0d ? configuredPercent : 0.5;
        if (TryParsePositive(MainJobFrameGuideLaserPowerTextBox?.Text ?? string.Empty, out var parsedPercent) &&
            double.IsFinite(parsedPercent))
        {
            percent = parsedPercent;
        }

        percent = Math.Clamp(percent, 0.1, 2d);

        if (normalizeTextBox && MainJobFrameGuideLaserPowerTextBox is not null)
        {
            // The flag stays set during the rewrite, so the focus handler ignores any events this
            // assignment causes; finally clears it even if the assignment throws.
            _mainFrameGuideLaserPowerUpdating = true;
            try
            {
                // The value is written back with up to three decimals in the current culture, so
                // the box shows exactly the value that was used.
                MainJobFrameGuideLaserPowerTextBox.Text = percent.ToString("0.###", CultureInfo.CurrentCulture);
            }
            finally
            {
                _mainFrameGuideLaserPowerUpdating = false;
            }
        }

        return percent;
    }

    /// <summary>
    /// Shows the configured default in the box, with the same fallback and clamp, but ignores
    /// whatever the box currently holds.
    /// </summary>
    private void ApplyConfiguredMainFrameGuideLaserPowerToUi()
    {
        if (MainJobFrameGuideLaserPowerTextBox is null)
        {
            return;
        }

        var configuredPercent = _appConfig?.Machine?.DefaultFramePowerPercent ?? 0.5;
        var percent = double.IsFinite(configuredPercent) && configuredPercent > 0d ? configuredPercent : 0.5;
        percent = Math.Clamp(percent, 0.1, 2d);

        _mainFrameGuideLaserPowerUpdating = true;
        try
        {
            MainJobFrameGuideLaserPowerTextBox.Text = percent.ToString("0.###", CultureInfo.CurrentCulture);
        }
        finally
        {
            _mainFrameGuideLaserPowerUpdating = false;
        }
    }

    private void PersistMainFrameGuideLaserPowerPercent(double percent)
    {
        // The tolerance comparison skips saving when the clamped value is unchanged, which avoids
        // rewriting the config on every focus loss.
        percent = Math.Clamp(percent, 0.1, 2d);
        if (Math.Abs(_appConfig.Machine.DefaultFramePowerPercent - percent) < 0.0000001d)
        {
            return;
        }

        _appConfig.Machine.DefaultFramePowerPercent = percent;
        // The active machine profile is stored and the timestamp updated before saving. A save
        // failure is only logged; the in-memory value keeps the new percent.
        EnsureActiveMachineProfileStored();
        _appConfig.LastUpdatedUtc = DateTime.UtcNow;
        try
        {
            SaveAppConfigurationToDisk();
        }
        catch (Exception ex)
        {
            AppendMainLaserLog("Impossibile salvare la potenza Laser frame: " + ex.Message);
        }
    }

    /// <summary>
    /// Converts the percent to an S value. With MaxSValue 1000 and 0.5%, round(5) gives S5. With
    /// MaxSValue 255 and 0.1%, 0.255 rounds to 0 and is clamped up to 1, so an enabled guide laser
    /// never gets S0.
    /// </summary>
    private int GetMainFrameGuideLaserPowerValue(LaserJobOptions options)
    {
        var percent = GetMainFrameGuideLaserPowerPercent(normalizeTextBox: true);
        var max = Math.Max(1, options.MaxSValue);
        return Math.Clamp((int)Math.Round(max * percent / 100d, MidpointRounding.AwayFromZero), 1, max);
    }

    private async void MainJobFrameGuideLaserPowerTextBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // Skips events raised while the code itself is rewriting the box.
        if (_mainFrameGuideLaserPowerUpdating)
        {
            return;
        }

        var percent = GetMainFrameGuideLaserPowerPercent(normalizeTextBox: true);
        PersistMainFrameGuideLaserPowerPercent(percent);

        // The new value is applied live only when the guide laser is on and no toggle is in
        // progress.
        if (!_mainFrameGuideLaserActive || _mainFrameGuideLaserToggleBusy)
        {
            return;
        }

        // During a job that is not in manual command mode, the value is stored but not sent now.
        if (_mainLaserJobRunning && !_manualLaserCommandModeActive)
        {
            AppendMainLaserLog("Nuova potenza Laser frame memorizzata; verrà applicata al termine dell'operazione corrente.");
            return;
        }

        // Re-enabling the guide laser applies the new power to the running guide.
        await SetMainFrameGuideLaserAsync(enabled: true);
    }

    private void MainJobFrameGuideLaserPowerTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter commits the value; other keys pass through.
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        e.Handled = true;
        var percent = GetMainFrameGuideLaserPowerPercent(normalizeTextBox: true);
        PersistMainFrameGuideLaserPowerPercent(percent);
        (sender as UIElement)?.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
    }
}
