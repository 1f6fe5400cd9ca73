/*
 * Backs the professional G-code settings dialog with one shared state object that holds theme
 * brushes, the created controls and the owning window. The Create and AddRow helpers build styled
 * controls from the brush fields, so those brushes must be set before any control is made. Every
 * selection and check handler funnels into UpdateDependentControls, which enables or disables
 * dependent editors and rewrites the warning texts from the current choices. TryApplyAndSave
 * snapshots the owner's preferences, validates and writes the new values through
 * TryApplyProfessionalGCodeUserInterface, and asks the risk confirmations. If the user declines
 * one, it restores the snapshot; otherwise it captures the configuration and saves it to disk.
 */
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using OpenCvSharp;
using Path = System.IO.Path;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow
{
    // Stato condiviso della finestra professionale G-code: pennelli del tema,
    // controlli creati, aggiornamento degli avvisi e salvataggio delle preferenze.
    private sealed partial class ProfessionalGCodeSettingsDialogState
    {
        /// <summary>
        /// The factory methods read these brushes when they create a control. Assigning a different
        /// brush to a field later does not restyle controls that already exist.
        /// </summary>
        public Brush inputBackground;
        public Brush inputForeground;
        public Brush inputBorder;
        public Brush hoverBackground;
        public Brush pressedBackground;
        public Brush disabledBackground;
        public Brush disabledForeground;
        public Brush foreground;
        public Brush buttonBackground;
        public Brush buttonForeground;
        public Brush buttonBorder;
        public Brush subtle;
        public Brush panel;
        public Brush border;
        /// <summary>
        /// Owner window for every message box shown by this state, so warnings appear over the
        /// dialog and not over the main window.
        /// </summary>
        public System.Windows.Window dialog;
        /// <summary>
        /// UpdateDependentControls and TryApplyProfessionalGCodeUserInterface dereference these
        /// controls without null checks, so all of them must be assigned before either method or
        /// any handler runs.
        /// </summary>
        public CheckBox includeHeaderCheck;
        public CheckBox internalsFirstCheck;
        public ComboBox travelStrategyCombo;
        public ComboBox arcModeCombo;
        public ComboBox streamingModeCombo;
        public ComboBox bufferSizeModeCombo;
        public TextBox arcToleranceBox;
        public TextBox arcMinimumRadiusBox;
        public TextBox arcMinimumSweepBox;
        public TextBlock arcWarning;
        public TextBlock orderWarning;
        public TextBox manualBufferBytesBox;
        public TextBox safetyMarginBytesBox;
        public TextBox maximumInFlightLinesBox;
        public CheckBox detailedBufferLogCheck;
        public TextBlock streamingWarning;
        public CheckBox jobJournalCheck;
        public CheckBox interruptedRecoveryCheck;
        public TextBox recoveryUpdateLinesBox;
        public TextBlock recoveryWarning;
        public TextBlock summaryText;
        public ComboBox decimalsCombo;
        public TextBox cutToleranceBox;
        public TextBox engraveToleranceBox;
        public TextBox duplicateToleranceBox;
        public TextBox dwellBox;
        public ComboBox multiPassCombo;
        /// <summary>
        /// Supplies the _uiPreferences object that TryApply mutates in place, plus the capture and
        /// save calls used at the end of TryApplyAndSave.
        /// </summary>
        public MainWindow owner;
        /// <summary>
        /// These three checks are read only when values are applied. No handler or enabling rule in
        /// UpdateDependentControls depends on them.
        /// </summary>
        public CheckBox adaptiveHighSpeedCheck;
        public CheckBox optimizeTravelCheck;
        public CheckBox includeCommentsCheck;
        public Action updateControls;

        /// <summary>
        /// Unlike the other factories, the text is used as given and not passed through Loc.T,
        /// because it holds an editable value and not a label.
        /// </summary>
        internal TextBox CreateTextBox(string text)
        {
            return new TextBox
            {
                Text = text,
                MinWidth = 130,
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(0, 4, 0, 4),
                Background = inputBackground,
                Foreground = inputForeground,
                BorderBrush = inputBorder,
                BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// All seven theme brushes are passed to ApplyVectorforgeReadableComboBoxStyle, so the
        /// drop-down's hover, pressed and disabled states follow the dialog theme. Items are added
        /// separately with CreateComboItem.
        /// </summary>
        internal ComboBox CreateComboBox()
        {
            var combo = new ComboBox
            {
                MinWidth = 250,
                MinHeight = 30,
                MaxDropDownHeight = 260.0,
                Padding = new Thickness(8, 4, 28, 4),
                Margin = new Thickness(0, 4, 0, 4)
            };
            ApplyVectorforgeReadableComboBoxStyle(combo, inputBackground, inputForeground, inputBorder, hoverBackground, pressedBackground, disabledBackground, disabledForeground);
            return combo;
        }

        /// <summary>
        /// The Tag carries the typed value, such as an int decimal count or an enum member, that
        /// UpdateDependentControls and TryApply later pattern-match. For example, a Tag of boxed
        /// int 4 satisfies "Tag is int decimals". An item whose Tag has the wrong type is treated
        /// as no selection, and the method falls back to its default.
        /// </summary>
        internal ComboBoxItem CreateComboItem(string text, object tag)
        {
            return new ComboBoxItem
            {
                Content = Loc.T(text),
                Tag = tag,
                Background = inputBackground,
                Foreground = inputForeground
            };
        }

        /// <summary>
        /// Content is localized through Loc.T, and the initial checked state comes from the caller,
        /// usually the saved preference.
        /// </summary>
        internal CheckBox CreateCheckBox(string text, bool value)
        {
            return new CheckBox
            {
                Content = Loc.T(text),
                IsChecked = value,
                Foreground = foreground,
                Margin = new Thickness(0, 6, 0, 2)
            };
        }

        /// <summary>
        /// The initial Background, Foreground and BorderBrush are set here, and the same brushes
        /// plus the interaction brushes go to ApplyVectorforgeReadableButtonStyle for the hover,
        /// pressed and disabled looks.
        /// </summary>
        internal Button CreateButton(string text)
        {
            var button = new Button
            {
                Content = Loc.T(text),
                MinWidth = 120,
                Height = 34,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 8, 0),
                Background = buttonBackground,
                Foreground = buttonForeground,
                BorderBrush = buttonBorder,
                BorderThickness = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            ApplyVectorforgeReadableButtonStyle(button, buttonBackground, buttonForeground, buttonBorder, hoverBackground, pressedBackground, disabledBackground, disabledForeground);
            return button;
        }

        /// <summary>
        /// Stacks a localized semibold title, a wrapped subtle description and the caller's
        /// content, then wraps them in a rounded panel. The 12-unit bottom margin separates
        /// consecutive sections.
        /// </summary>
        internal Border CreateSection(string title, string description, UIElement content)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = Loc.T(title),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = foreground
            });
            stack.Children.Add(new TextBlock
            {
                Text = Loc.T(description),
                Foreground = subtle,
                Margin = new Thickness(0, 4, 0, 10),
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(content);

            return new Border
            {
                Background = panel,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 12),
                Child = stack
            };
        }

        /// <summary>
        /// Each call appends one Auto-height row definition. The caption goes in the default column
        /// 0 and the editor in column 1. The caller must pass row indices that match the order of
        /// the calls (0, 1, 2…), or captions and editors will land in rows other than the ones just
        /// added.
        /// </summary>
        internal void AddRow(Grid grid, int row, string label, UIElement editor)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var caption = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = subtle,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 5, 12, 5)
            };
            Grid.SetRow(caption, row);
            grid.Children.Add(caption);
            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, 1);
            grid.Children.Add(editor);
        }

        /// <summary>
        /// Setting UseShellExecute to true hands the folder path to the Windows shell, which opens
        /// it in the file browser. Any failure, such as a missing folder, is shown as a warning
        /// owned by the dialog instead of propagating out of the event handler.
        /// </summary>
        internal void OpenRecoveryFolder(object sender, RoutedEventArgs e)
        {
            try
            {
                string folder = LaserJobRecoveryService.RootDirectory;
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(
                    dialog,
                    "Impossibile aprire la cartella dei recuperi.\n" + ex.Message,
                    "Recupero lavori",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Changes only IsEnabled, never IsChecked. A disabled header box can still be checked, but
        /// TryApply saves the header flag only when detailed comments are on.
        /// </summary>
        internal void EnableHeaderCheck(object sender, RoutedEventArgs e)
        {
            includeHeaderCheck.IsEnabled = true;
        }

        /// <summary>
        /// Counterpart of EnableHeaderCheck. It greys the header box out but leaves its checked
        /// state as it is.
        /// </summary>
        internal void DisableHeaderCheck(object sender, RoutedEventArgs e)
        {
            includeHeaderCheck.IsEnabled = false;
        }

        // Abilita i controlli dipendenti e aggiorna gli avvisi in base alle scelte correnti.
        internal void UpdateDependentControls()
        {
            // The fallbacks used when nothing is selected or a Tag has another type (Automatic,
            // ExactGeometryOnly, Buffered, Automatic) are the same ones TryApply uses. This keeps
            // the enabled editors and warnings consistent with what would be saved.
            bool internalsFirst = internalsFirstCheck.IsChecked.GetValueOrDefault();
            var travelStrategy = (travelStrategyCombo.SelectedItem as ComboBoxItem)?.Tag is GCodeLaserTravelStrategy selectedTravel
                ? selectedTravel
                : GCodeLaserTravelStrategy.Automatic;
            var arcMode = (arcModeCombo.SelectedItem as ComboBoxItem)?.Tag is GCodeArcFitMode selectedArcMode
                ? selectedArcMode
                : GCodeArcFitMode.ExactGeometryOnly;
            var streamingMode = (streamingModeCombo.SelectedItem as ComboBoxItem)?.Tag is GrblStreamingMode selectedStreaming
                ? selectedStreaming
                : GrblStreamingMode.Buffered;
            var bufferSizeMode = (bufferSizeModeCombo.SelectedItem as ComboBoxItem)?.Tag is GrblRxBufferSizeMode selectedBufferSize
                ? selectedBufferSize
                : GrblRxBufferSizeMode.Automatic;

            // Any arc mode other than Off, including ExactGeometryOnly, enables the three arc
            // editors. The arc text is chosen by mode, and the discard branch covers Off and any
            // other value.
            bool arcsEnabled = arcMode != GCodeArcFitMode.Off;
            arcToleranceBox.IsEnabled = arcsEnabled;
            arcMinimumRadiusBox.IsEnabled = arcsEnabled;
            arcMinimumSweepBox.IsEnabled = arcsEnabled;
            arcWarning.Text = arcMode switch
            {
                GCodeArcFitMode.ExactGeometryOnly => "Converte cerchi e geometrie circolari native. Con Ottimizzazione alte velocità attiva, sopra 5000 mm/min Vectorforge riconosce automaticamente anche archi locali nelle curve Bézier/polilinee per evitare il movimento a micro-spigoli.",
                GCodeArcFitMode.AdvancedRecognition => "Analizza anche curve e polilinee vettoriali. Se una sequenza non rispetta tolleranza, direzione o raggio, resta automaticamente in G1. Fill, raster, tabs, perforazione e Rotary non vengono convertiti.",
                _ => "Disattivata: Vectorforge continua a generare soltanto segmenti G1, esattamente come prima."
            };

            // There are three outcomes. When internals-first is unchecked, the risk warning
            // appears whatever the travel strategy. When internals-first is checked with
            // ContinuousS0, the M5 note appears. Otherwise the text is empty, which clears any
            // earlier warning.
            orderWarning.Text = !internalsFirst
                ? "ATTENZIONE: tagliare il contorno esterno prima degli elementi interni può liberare o spostare il pezzo durante il lavoro."
                : travelStrategy == GCodeLaserTravelStrategy.ContinuousS0
                    ? "La modalità S0 continua viene usata solo sui gruppi compatibili. Tabs, perforazione, blocchi personalizzati o cambi modalità possono forzare M5."
                    : string.Empty;

            // In line-by-line (non-buffered) mode, every buffer editor is disabled. The manual
            // byte box is enabled only when the mode is both Buffered and Manual, so Automatic
            // sizing greys it out even in buffered mode.
            bool buffered = streamingMode == GrblStreamingMode.Buffered;
            bufferSizeModeCombo.IsEnabled = buffered;
            manualBufferBytesBox.IsEnabled = buffered && bufferSizeMode == GrblRxBufferSizeMode.Manual;
            safetyMarginBytesBox.IsEnabled = buffered;
            maximumInFlightLinesBox.IsEnabled = buffered;
            detailedBufferLogCheck.IsEnabled = buffered;
            // The nested conditional gives three texts: buffered with automatic sizing, buffered
            // with manual sizing, and the compatible ok-per-line mode.
            streamingWarning.Text = buffered
                ? bufferSizeMode == GrblRxBufferSizeMode.Automatic
                    ? "Modalità consigliata: Vectorforge usa il buffer RX dichiarato da $I; se il firmware non lo comunica applica un valore conservativo di 128 byte con margine di sicurezza. STOP, errori e disconnessioni annullano la coda senza reinvii."
                    : "MODALITÀ ESPERTO: un buffer manuale più grande di quello reale può causare errori e perdita di sincronizzazione. Usa il valore dichiarato dal firmware, non quello suggerito dall'ottimismo."
                : "Modalità compatibile: attende un ok dopo ogni riga. È utile con controller anomali, ma può svuotare il planner e produrre tremolio con curve molto segmentate e velocità elevate.";

            // Turning the journal off disables the recovery check and the interval box but leaves
            // their values as they are. TryApply then discards the recovery flag, because it saves
            // recovery only when the journal is on.
            bool journalEnabled = jobJournalCheck.IsChecked.GetValueOrDefault();
            interruptedRecoveryCheck.IsEnabled = journalEnabled;
            recoveryUpdateLinesBox.IsEnabled = journalEnabled;
            // This text depends on the recovery box's checked state even when that box is
            // disabled. With the journal off and recovery still checked, the recovery text is
            // shown, although the saved flag will be false.
            recoveryWarning.Text = interruptedRecoveryCheck.IsChecked.GetValueOrDefault()
                ? "La ripresa non è mai automatica. Vectorforge salva checkpoint soltanto quando il laser è spento e il controller conferma Idle. Con i commenti G-code disattivati resta soltanto il checkpoint iniziale. Posizione, origine e materiale devono essere verificati manualmente prima di continuare. Posizione attuale, Rotary e G-code personalizzato non sono recuperabili nella prima versione."
                : journalEnabled
                    ? "Il diario tecnico registra avanzamento e ultimo checkpoint, ma non proporrà la ripresa dopo un'interruzione. Con i commenti G-code disattivati non vengono creati checkpoint intermedi, per evitare arresti artificiali del planner."
                    : "Diario disattivato: nessun file di recupero viene scritto durante la lavorazione.";

            // The recommended-values summary is constant and is reassigned on every call, so it is
            // rebuilt in the current language each time the controls refresh.
            summaryText.Text = Loc.T("Valori consigliati: 4 decimali, tolleranze 0,02 / 0,05 / 0,005 mm, ottimizzazione adattiva alte velocità attiva, archi nativi G2/G3, buffer GRBL automatico, interni prima degli esterni, modalità laser e multipass automatici, pausa 0 ms, commenti e diario tecnico attivi.");
        }

        /// <summary>
        /// Each of these handlers only calls UpdateDependentControls, so hooking a new control into
        /// the warning logic needs just another such handler.
        /// </summary>
        internal void OnInternalsFirstChecked(object sender, RoutedEventArgs e)
        {
            UpdateDependentControls();
        }

        internal void OnInternalsFirstUnchecked(object sender, RoutedEventArgs e)
        {
            UpdateDependentControls();
        }

        internal void OnTravelStrategyChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDependentControls();
        }

        internal void OnArcModeChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDependentControls();
        }

        internal void OnStreamingModeChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDependentControls();
        }

        internal void OnBufferSizeModeChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDependentControls();
        }

        internal void OnJobJournalChecked(object sender, RoutedEventArgs e)
        {
            UpdateDependentControls();
        }

        internal void OnJobJournalUnchecked(object sender, RoutedEventArgs e)
        {
            UpdateDependentControls();
        }

        internal void OnInterruptedRecoveryChecked(object sender, RoutedEventArgs e)
        {
            UpdateDependentControls();
        }

        internal void OnInterruptedRecoveryUnchecked(object sender, RoutedEventArgs e)
        {
            UpdateDependentControls();
        }

        // Restituisce false e un messaggio quando i valori inseriti non sono validi;
        // altrimenti li scrive nelle preferenze UI.
        internal bool TryApplyProfessionalGCodeUserInterface(out string error)
        {
            // The checks run in a fixed order and the first failure returns with its message.
            // Preferences are written only after every check has passed, so a failed call leaves
            // _uiPreferences unchanged.
            error = string.Empty;
            // The decimals combo's selected item must carry an int Tag. The value is clamped to
            // 2..5 when it is stored.
            if ((decimalsCombo.SelectedItem as ComboBoxItem)?.Tag is not int decimals)
            {
                error = "Seleziona la precisione delle coordinate.";
                return false;
            }
            // Each double field has its own bounds: cut 0–1 mm, engrave 0–0.015 mm, duplicate
            // points 0.0001–0.5 mm, dwell 0–5000 ms, arc tolerance 0.001–0.5 mm, minimum radius
            // 0.05–100000 mm and minimum sweep 1–170°. Parsing and range checking are delegated to
            // TryParseDoubleInRange.
            if (!TryParseDoubleInRange(cutToleranceBox.Text, 0.0, 1.0, out double cutTolerance)) { error = "La tolleranza taglio deve essere tra 0 e 1 mm."; return false; }
            if (!TryParseDoubleInRange(engraveToleranceBox.Text, 0.0, 0.015, out double engraveTolerance)) { error = "La tolleranza incisione deve essere tra 0 e 0,015 mm."; return false; }
            if (!TryParseDoubleInRange(duplicateToleranceBox.Text, 0.0001, 0.5, out double duplicateTolerance)) { error = "La tolleranza dei punti duplicati deve essere tra 0,0001 e 0,5 mm."; return false; }
            if (!TryParseDoubleInRange(dwellBox.Text, 0.0, 5000.0, out double dwell)) { error = "La pausa deve essere compresa tra 0 e 5000 ms."; return false; }
            if (!TryParseDoubleInRange(arcToleranceBox.Text, 0.001, 0.5, out double arcTolerance)) { error = "La tolleranza archi deve essere compresa tra 0,001 e 0,50 mm."; return false; }
            if (!TryParseDoubleInRange(arcMinimumRadiusBox.Text, 0.05, 100000.0, out double arcMinimumRadius)) { error = "Il raggio minimo deve essere compreso tra 0,05 e 100000 mm."; return false; }
            if (!TryParseDoubleInRange(arcMinimumSweepBox.Text, 1.0, 170.0, out double arcMinimumSweep)) { error = "L'angolo minimo deve essere compreso tra 1° e 170°."; return false; }

            // A null Text is treated as empty, which fails to parse. The text is trimmed and
            // parsed with the invariant culture and integer style, so digit grouping and decimals
            // are rejected. The 32–4096 range is enforced even when buffer sizing is Automatic and
            // the box is disabled.
            if (!int.TryParse((manualBufferBytesBox.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int manualBufferBytes)
                || manualBufferBytes < 32 || manualBufferBytes > 4096)
            {
                error = "Il buffer manuale deve essere compreso tra 32 e 4096 byte.";
                return false;
            }
            if (!int.TryParse((safetyMarginBytesBox.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int safetyMarginBytes)
                || safetyMarginBytes < 0 || safetyMarginBytes > 256)
            {
                error = "Il margine di sicurezza deve essere compreso tra 0 e 256 byte.";
                return false;
            }
            if (!int.TryParse((maximumInFlightLinesBox.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int maximumInFlightLines)
                || maximumInFlightLines < 1 || maximumInFlightLines > 256)
            {
                error = "Il numero massimo di righe in volo deve essere compreso tra 1 e 256.";
                return false;
            }

            // This check applies only in Manual mode, where the usable space is bytes minus
            // margin. For example, 128 − 96 = 32 passes, while 128 − 100 = 28 fails. In Automatic
            // mode the pair is saved without this check.
            bool manualBuffer = (bufferSizeModeCombo.SelectedItem as ComboBoxItem)?.Tag is GrblRxBufferSizeMode sizeMode
                && sizeMode == GrblRxBufferSizeMode.Manual;
            if (manualBuffer && manualBufferBytes - safetyMarginBytes < 32)
            {
                error = "Il margine di sicurezza deve lasciare almeno 32 byte utilizzabili nel buffer manuale.";
                return false;
            }
            // The journal update interval must be 1–1000 lines, and it is validated even when the
            // journal is off.
            if (!int.TryParse((recoveryUpdateLinesBox.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int recoveryUpdateLines)
                || recoveryUpdateLines < 1 || recoveryUpdateLines > 1000)
            {
                error = "L'intervallo del diario deve essere compreso tra 1 e 1000 righe.";
                return false;
            }

            // These selections use the same type-pattern fallbacks as UpdateDependentControls.
            // Multipass, which is not read there, defaults to Automatic.
            var travelStrategy = (travelStrategyCombo.SelectedItem as ComboBoxItem)?.Tag is GCodeLaserTravelStrategy selectedTravel
                ? selectedTravel
                : GCodeLaserTravelStrategy.Automatic;
            var multiPass = (multiPassCombo.SelectedItem as ComboBoxItem)?.Tag is GCodeMultiPassStrategy selectedMultiPass
                ? selectedMultiPass
                : GCodeMultiPassStrategy.Automatic;
            var arcMode = (arcModeCombo.SelectedItem as ComboBoxItem)?.Tag is GCodeArcFitMode selectedArcMode
                ? selectedArcMode
                : GCodeArcFitMode.ExactGeometryOnly;
            var streamingMode = (streamingModeCombo.SelectedItem as ComboBoxItem)?.Tag is GrblStreamingMode selectedStreaming
                ? selectedStreaming
                : GrblStreamingMode.Buffered;
            var bufferSizeMode = (bufferSizeModeCombo.SelectedItem as ComboBoxItem)?.Tag is GrblRxBufferSizeMode selectedBufferSize
                ? selectedBufferSize
                : GrblRxBufferSizeMode.Automatic;

            // prefs is the owner's preference object itself, not a copy, so every assignment below
            // is immediately visible to the owner. This is why TryApplyAndSave has to restore
            // values explicitly.
            var prefs = owner._uiPreferences;
            // Clamping keeps the stored decimals within 2–5 even if a combo item carries a Tag
            // outside that range.
            prefs.GCodeCoordinateDecimals = Math.Clamp(decimals, 2, 5);
            prefs.GCodeCutSimplificationToleranceMm = cutTolerance;
            prefs.GCodeEngraveSimplificationToleranceMm = engraveTolerance;
            prefs.GCodeDuplicatePointToleranceMm = duplicateTolerance;
            prefs.GCodeAdaptiveHighSpeedOptimization = adaptiveHighSpeedCheck.IsChecked.GetValueOrDefault();
            prefs.GCodeOptimizeTravelOrder = optimizeTravelCheck.IsChecked.GetValueOrDefault();
            prefs.GCodeCutInternalsFirst = internalsFirstCheck.IsChecked.GetValueOrDefault();
            prefs.GCodeLaserTravelMode = travelStrategy;
            prefs.GCodeMultiPassMode = multiPass;
            prefs.GCodePathStartDwellMilliseconds = dwell;
            prefs.GCodeIncludeDetailedComments = includeCommentsCheck.IsChecked.GetValueOrDefault();
            // The professional header is stored as true only when detailed comments are also on.
            // With comments off, a checked header box still saves false.
            prefs.GCodeIncludeProfessionalHeader = prefs.GCodeIncludeDetailedComments && includeHeaderCheck.IsChecked.GetValueOrDefault();
            prefs.GCodeArcFitMode = arcMode;
            prefs.GCodeArcFitToleranceMm = arcTolerance;
            prefs.GCodeArcMinimumRadiusMm = arcMinimumRadius;
            prefs.GCodeArcMinimumSweepDegrees = arcMinimumSweep;
            prefs.GCodeStreamingMode = streamingMode;
            prefs.GCodeRxBufferSizeMode = bufferSizeMode;
            prefs.GCodeManualRxBufferBytes = manualBufferBytes;
            prefs.GCodeRxSafetyMarginBytes = safetyMarginBytes;
            prefs.GCodeMaximumInFlightLines = maximumInFlightLines;
            prefs.GCodeDetailedBufferLog = detailedBufferLogCheck.IsChecked.GetValueOrDefault();
            prefs.LaserJobJournalEnabled = jobJournalCheck.IsChecked.GetValueOrDefault();
            // Interrupted-job recovery is stored as true only when the job journal is enabled,
            // whatever the state of the recovery check.
            prefs.LaserInterruptedRecoveryEnabled = prefs.LaserJobJournalEnabled && interruptedRecoveryCheck.IsChecked.GetValueOrDefault();
            prefs.LaserRecoveryJournalUpdateEveryLines = recoveryUpdateLines;
            return true;
        }

        // Applica i valori alla configurazione UI e li salva. Se l'utente annulla
        // una conferma di rischio, i valori precedenti vengono ripristinati.
        internal bool TryApplyAndSave(bool askRiskConfirmation)
        {
            // The snapshot holds all 25 preference values in a tuple. C# infers the element names
            // from the member names, which is what allows the later reference
            // previous.LaserInterruptedRecoveryEnabled. A new preference edited by this dialog
            // must be added both here and to the restore deconstruction in the same position.
            var previous = (
                owner._uiPreferences.GCodeCoordinateDecimals,
                owner._uiPreferences.GCodeCutSimplificationToleranceMm,
                owner._uiPreferences.GCodeEngraveSimplificationToleranceMm,
                owner._uiPreferences.GCodeDuplicatePointToleranceMm,
                owner._uiPreferences.GCodeAdaptiveHighSpeedOptimization,
                owner._uiPreferences.GCodeOptimizeTravelOrder,
                owner._uiPreferences.GCodeCutInternalsFirst,
                owner._uiPreferences.GCodeLaserTravelMode,
                owner._uiPreferences.GCodeMultiPassMode,
                owner._uiPreferences.GCodePathStartDwellMilliseconds,
                owner._uiPreferences.GCodeIncludeProfessionalHeader,
                owner._uiPreferences.GCodeIncludeDetailedComments,
                owner._uiPreferences.GCodeArcFitMode,
                owner._uiPreferences.GCodeArcFitToleranceMm,
                owner._uiPreferences.GCodeArcMinimumRadiusMm,
                owner._uiPreferences.GCodeArcMinimumSweepDegrees,
                owner._uiPreferences.GCodeStreamingMode,
                owner._uiPreferences.GCodeRxBufferSizeMode,
                owner._uiPreferences.GCodeManualRxBufferBytes,
                owner._uiPreferences.GCodeRxSafetyMarginBytes,
                owner._uiPreferences.GCodeMaximumInFlightLines,
                owner._uiPreferences.GCodeDetailedBufferLog,
                owner._uiPreferences.LaserJobJournalEnabled,
                owner._uiPreferences.LaserInterruptedRecoveryEnabled,
                owner._uiPreferences.LaserRecoveryJournalUpdateEveryLines);

            // Puts back every value captured in previous, in the same order.
            void RestorePreviousSettings()
            {
                (owner._uiPreferences.GCodeCoordinateDecimals,
                 owner._uiPreferences.GCodeCutSimplificationToleranceMm,
                 owner._uiPreferences.GCodeEngraveSimplificationToleranceMm,
                 owner._uiPreferences.GCodeDuplicatePointToleranceMm,
                 owner._uiPreferences.GCodeAdaptiveHighSpeedOptimization,
                 owner._uiPreferences.GCodeOptimizeTravelOrder,
                 owner._uiPreferences.GCodeCutInternalsFirst,
                 owner._uiPreferences.GCodeLaserTravelMode,
                 owner._uiPreferences.GCodeMultiPassMode,
                 owner._uiPreferences.GCodePathStartDwellMilliseconds,
                 owner._uiPreferences.GCodeIncludeProfessionalHeader,
                 owner._uiPreferences.GCodeIncludeDetailedComments,
                 owner._uiPreferences.GCodeArcFitMode,
                 owner._uiPreferences.GCodeArcFitToleranceMm,
                 owner._uiPreferences.GCodeArcMinimumRadiusMm,
                 owner._uiPreferences.GCodeArcMinimumSweepDegrees,
                 owner._uiPreferences.GCodeStreamingMode,
                 owner._uiPreferences.GCodeRxBufferSizeMode,
                 owner._uiPreferences.GCodeManualRxBufferBytes,
                 owner._uiPreferences.GCodeRxSafetyMarginBytes,
                 owner._uiPreferences.GCodeMaximumInFlightLines,
                 owner._uiPreferences.GCodeDetailedBufferLog,
                 owner._uiPreferences.LaserJobJournalEnabled,
                 owner._uiPreferences.LaserInterruptedRecoveryEnabled,
                 owner._uiPreferences.LaserRecoveryJournalUpdateEveryLines) = previous;
            }

            // On a validation error the preferences are still unchanged, so the message is shown
            // and false is returned without a restore.
            if (!TryApplyProfessionalGCodeUserInterface(out var error))
            {
                LocalizedMessageBox.Show(
                    dialog,
                    error,
                    "Impostazioni G-code",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // When confirmation is requested, this prompt appears on every save with
            // internals-first off, even if it was already off before. Answering anything but Yes
            // rolls back.
            if (askRiskConfirmation
                && !owner._uiPreferences.GCodeCutInternalsFirst
                && LocalizedMessageBox.Show(
                       dialog,
                       "Hai disattivato 'interni prima degli esterni'. Il pezzo può liberarsi o spostarsi prima che i tagli interni siano completati. Salvare comunque?",
                       "Ordine taglio potenzialmente rischioso",
                       MessageBoxButton.YesNo,
                       MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                // The restore is needed because TryApply has already written the new values into
                // the shared preferences. Without it, the rejected settings would stay active for
                // the session despite the false result.
                RestorePreviousSettings();
                return false;
            }

            // This prompt appears only on the false-to-true transition of the saved recovery flag,
            // comparing the snapshot with the new value, so re-saving with recovery already
            // enabled does not ask again.
            if (askRiskConfirmation
                && !previous.LaserInterruptedRecoveryEnabled
                && owner._uiPreferences.LaserInterruptedRecoveryEnabled
                && LocalizedMessageBox.Show(
                       dialog,
                       "La ripresa dei lavori interrotti è una procedura guidata, non una garanzia matematica. Verrà proposta soltanto da checkpoint con laser spento e controller Idle; dovrai comunque verificare homing/origine, materiale e cornice prima di continuare. Abilitare la funzione?",
                       "Ripresa lavori interrotti",
                       MessageBoxButton.YesNo,
                       MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                // Declining recovery rolls back every setting changed in this save, not just the
                // recovery flag.
                RestorePreviousSettings();
                return false;
            }

            // Reached only after validation and any requested confirmations succeed. The owner's
            // configuration capture runs before the disk write, and true is returned once both
            // calls complete.
            owner.CaptureCurrentConfigurationIntoAppConfig();
            owner.SaveAppConfigurationToDisk();
            return true;
        }
    }
}
