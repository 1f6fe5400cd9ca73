/*
 * Builds, once for the whole run, the static tables that every MainWindow instance reads:
 * resolution presets, a map from control names to help topic titles, image and PhotoStudio
 * presets, default keyboard shortcuts, top-toolbar definitions, a layer colour palette, machine
 * timing values and several attached properties. Several tables are tied together by string ids:
 * the pro-only and compact sets name ids that also appear in ShortcutCommandDefinitions or
 * TopToolbarPreferenceDefinitions. Two image presets repeat the settings of two PhotoStudio
 * profiles value for value. The constructor ends by registering a class-level Loaded handler, so
 * every window instance runs it without wiring it up itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Mitania.Licensing;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Shapes = System.Windows.Shapes;
using WpfPoint = System.Windows.Point;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The runtime runs this static constructor at most once, after all static field
        /// initializers and before the first MainWindow is created or any static member is used. An
        /// exception thrown here would make every later use of the type fail with
        /// TypeInitializationException. In the shown code only two assignments depend on anything
        /// outside themselves: LayerColorPalette reads LayerDetachedColorHex, and the final class
        /// handler needs MainWindow_MobileRemoteLoaded to be static. The resolution presets are
        /// ordered by ascending width, then height, from 1024 x 600 to 3840 x 2160. Each key
        /// repeats the numeric size, for example "1366x768" with 1366.0 and 768.0.
        /// </summary>
        static MainWindow()
        {
            // The first argument is the key and the second is the Italian label
            // shown to the user.
            InterfaceResolutionPresets = new[]
            {
                new InterfaceResolutionPreset("1024x600", "1024 x 600 - netbook / portatile molto piccolo", 1024.0, 600.0),
                new InterfaceResolutionPreset("1024x768", "1024 x 768 - portatile vecchio", 1024.0, 768.0),
                new InterfaceResolutionPreset("1280x720", "1280 x 720 - HD compatto", 1280.0, 720.0),
                new InterfaceResolutionPreset("1366x768", "1366 x 768 - portatile piccolo comune", 1366.0, 768.0),
                new InterfaceResolutionPreset("1440x900", "1440 x 900 - portatile medio", 1440.0, 900.0),
                new InterfaceResolutionPreset("1600x900", "1600 x 900 - HD+ / portatile grande", 1600.0, 900.0),
                new InterfaceResolutionPreset("1920x1080", "1920 x 1080 - Full HD", 1920.0, 1080.0),
                new InterfaceResolutionPreset("2560x1440", "2560 x 1440 - QHD", 2560.0, 1440.0),
                new InterfaceResolutionPreset("3840x2160", "3840 x 2160 - 4K", 3840.0, 2160.0)
            };
            // With OrdinalIgnoreCase, a lookup of "posxtextbox" still finds the "PosXTextBox"
            // entry. Many controls share one topic title. For example, fourteen keys map to
            // "Posizione e dimensione": the four position and size text boxes, the nine
            // TransformAnchor buttons and MetricsDockModule. Entries use indexer syntax, so a
            // repeated key would silently replace the earlier value rather than throw as Add does.
            // The keys as written are all distinct.
            ContextualHelpTopicsByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ContextualHelpModeButton"] = "Guida contestuale",
                ["ConstructionDockModule"] = "Costruzione: attivazione e uso",
                ["ConstructionModeToggleButton"] = "Costruzione: attivazione e uso",
                ["ConstructionModeMenuItem"] = "Costruzione: attivazione e uso",
                ["ConstructionGeometryInfoTextBlock"] = "Gestire le geometrie di costruzione",
                ["ShowConstructionGeometryMenuItem"] = "Gestire le geometrie di costruzione",
                ["LockConstructionGeometryMenuItem"] = "Gestire le geometrie di costruzione",
                ["CadDynamicInputOverlay"] = "Alias CAD e input dinamico",
                ["CadDynamicInputTextBlock"] = "Alias CAD e input dinamico",
                ["CadDynamicInputHintTextBlock"] = "Alias CAD e input dinamico",
                ["BugReportTopButton"] = "Segnala bug",
                ["UndoToolbarButton"] = "Annulla, Cronologia e Ripristina",
                ["HistoryToolbarButton"] = "Annulla, Cronologia e Ripristina",
                ["RedoToolbarButton"] = "Annulla, Cronologia e Ripristina",
                ["LaserJobSimulationToolbarButton"] = "Simulazione lavoro",
                ["CameraOverlayToolbarButton"] = "Fotocamera",
                ["CameraVisionToolbarButton"] = "Visione camera",
                ["LiveCanvasToolbarButton"] = "Mitania Remote",
                ["LiveCanvasMenuItem"] = "Mitania Remote",
                ["DuplicateToolbarButton"] = "Duplica",
                ["FourWaySymmetryToolbarButton"] = "Simmetria 4",
                ["CutPatternToolbarButton"] = "Ponticelli e taglio tratteggiato",
                ["MaterialThicknessAdapterToolbarButton"] = "Adatta spessore materiale",
                ["AssemblyCheckToolbarButton"] = "Montaggio 3D",
                ["SelectToolButton"] = "Seleziona",
                ["PanToolButton"] = "Muovi canvas",
                ["RectToolButton"] = "Forme",
                ["LineToolButton"] = "Linea",
                ["TextToolButton"] = "Testo",
                ["ScissorToolButton"] = "Forbici — X",
                ["NodesToolButton"] = "Entrare in modalità Nodi",
                ["MeasureToolButton"] = "Misure",
                ["BooleanToolButton"] = "Operazioni booleane",
                ["OffsetToolButton"] = "Offset contorno",
                ["VirtualSheetsToolbarButton"] = "Fogli virtuali",
                ["MenuOpenMultiLaserItem"] = "Multi-Laser",
                ["MultiLaserButtonBorder"] = "Multi-Laser",
                ["ProductionFillMenuItem"] = "Produzione in serie",
                ["RecentProjectsMenuItem"] = "Nuovo e progetti recenti",
                ["FavoriteFoldersMenuItem"] = "Nuovo e progetti recenti",
                ["RecentImportedFilesMenuItem"] = "Nuovo e progetti recenti",
                ["MenuLaserTestsItem"] = "Tipi di test",
                ["MenuTraceImageItem"] = "Tracciamento vettoriale",
                ["MenuGeneratorMazeItem"] = "Labirinti",
                ["MenuGeneratorClocksItem"] = "Orologi",
                ["PosXTextBox"] = "Posizione e dimensione",
                ["PosYTextBox"] = "Posizione e dimensione",
                ["WidthTextBox"] = "Posizione e dimensione",
                ["HeightTextBox"] = "Posizione e dimensione",
                ["ScaleXPercentTextBox"] = "Scala percentuale X",
                ["ScaleYPercentTextBox"] = "Scala percentuale Y",
                ["RotationTextBox"] = "Rotazione",
                ["LockWidthButton"] = "Ridimensionamento",
                ["LockHeightButton"] = "Ridimensionamento",
                ["LockAspectRatioButton"] = "Mantieni proporzioni",
                ["TransformAnchorTopLeftButton"] = "Posizione e dimensione",
                ["TransformAnchorTopCenterButton"] = "Posizione e dimensione",
                ["TransformAnchorTopRightButton"] = "Posizione e dimensione",
                ["TransformAnchorMiddleLeftButton"] = "Posizione e dimensione",
                ["TransformAnchorCenterButton"] = "Posizione e dimensione",
                ["TransformAnchorMiddleRightButton"] = "Posizione e dimensione",
                ["TransformAnchorBottomLeftButton"] = "Posizione e dimensione",
                ["TransformAnchorBottomCenterButton"] = "Posizione e dimensione",
                ["TransformAnchorBottomRightButton"] = "Posizione e dimensione",
                ["TransformPropertiesTopBar"] = "Barra proprietà superiore",
                ["MetricsDockModule"] = "Posizione e dimensione",
                ["TextDockModule"] = "Modificare il testo",
                ["QuotePropertiesDockModule"] = "Pannello Quote CAD",
                ["TextContentTextBox"] = "Modificare il testo",
                ["FontFamilyComboBox"] = "Modificare il testo",
                ["DownloadFontsButton"] = "Scaricare nuovi font da Google Fonts",
                ["FontSizeTextBox"] = "Modificare il testo",
                ["FontBoldCheckBox"] = "Modificare il testo",
                ["FontItalicCheckBox"] = "Modificare il testo",
                ["TextUppercaseCheckBox"] = "Modificare il testo",
                ["WorkspaceHostBorder"] = "Area centrale",
                ["WorkspaceCanvas"] = "Area centrale",
                ["WorkspaceGridOverlay"] = "Snap, griglia e Zoom",
                ["StatusTextBlock"] = "Stato, progresso e tempo",
                ["RightDockModulesHost"] = "Pannello laser destro",
                ["MachineWidthTextBox"] = "Profili macchina",
                ["MachineHeightTextBox"] = "Profili macchina",
                ["MachineOriginComboBox"] = "Profili macchina",
                ["MaterialThicknessTextBox"] = "Parametri del layer attivo",
                ["MaterialKerfTextBox"] = "Kerf del layer",
                ["AddLayerButton"] = "Riga del layer",
                ["DuplicateLayerButton"] = "Riga del layer",
                ["DeleteLayerButton"] = "Riga del layer",
                ["ShowAllLayersButton"] = "Visibile, bloccato e output",
                ["LayerRowsPanel"] = "Layer e lavorazioni",
                ["MainJobPortComboBox"] = "Collegamento",
                ["MainJobBaudComboBox"] = "Collegamento",
                ["MainJobRefreshPortsButton"] = "Collegamento",
                ["MainJobPreviewButton"] = "Controlli automatici",
                ["MainJobFrameButton"] = "Sequenza sicura di avvio",
                ["MainJobFrameGuideLaserCheckBox"] = "CO2 con controller GRBL",
                ["MainJobFrameGuideLaserPowerTextBox"] = "CO2 con controller GRBL",
                ["MainJobExportButton"] = "G-code del progetto",
                ["MainJobCalibrateTimeButton"] = "Calibra tempo",
                ["MainJobPointMoveToggleButton"] = "Punta e vai",
                ["MainJobStartModeComboBox"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobStartAnchorGrid"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobStartAnchorPanel"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobStartAnchorTopLeftButton"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobStartAnchorTopCenterButton"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobStartAnchorTopRightButton"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobStartAnchorMiddleLeftButton"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobStartAnchorCenterButton"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobStartAnchorMiddleRightButton"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobStartAnchorBottomLeftButton"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobStartAnchorBottomCenterButton"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobStartAnchorBottomRightButton"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobSetUserOriginButton"] = "Origine e punto di ancoraggio del lavoro",
                ["MainJobRecoveryButton"] = "Riprendi lavoro interrotto",
                ["CameraVisionPanel"] = "Visione camera",
                ["CameraVisionCenterButton"] = "Centrare la selezione su un oggetto",
                ["CameraVisionBatchButton"] = "Vision Batch",
                ["MainJobStartButton"] = "Sequenza sicura di avvio",
                ["MainJobPauseButton"] = "Pausa e STOP",
                ["MainJobStopButton"] = "Pausa e STOP",
                ["MainJobMoveTab"] = "Scheda Spostamento",
                ["MainJobPreviewTab"] = "Scheda Anteprima",
                ["MainJobConsoleTab"] = "Consolle integrata nel pannello laser",
                ["MainJobLogTextBox"] = "Consolle integrata nel pannello laser",
                ["MainJobConsoleCommandBar"] = "Consolle integrata nel pannello laser",
                ["MainJobConsoleCommandTextBox"] = "Consolle integrata nel pannello laser",
                ["MainJobConsolePresetComboBox"] = "Consolle integrata nel pannello laser",
                ["MainJobConsoleSendButton"] = "Consolle integrata nel pannello laser",
                ["MainJobSaveGCodeLogButton"] = "Consolle integrata nel pannello laser",
                ["MainJobOpenGCodeLogFolderButton"] = "Consolle integrata nel pannello laser"
            };
            // Four built-in presets, each a separate object. The PhotoStudioSettings in "Foto
            // legno" equals the "Legno · naturale" profile below field by field, and the one in
            // "Dettaglio netto" equals "Legno · dettagli". They are separate instances, so a value
            // changed in one place is not changed in the other; keeping them identical means
            // editing both.
            BuiltInImagePanelPresets = new[]
            {
                new ImagePanelPreset
                {
                    // All four presets share Brightness 0, ContrastPercent 0, Gamma 1.00, zero
                    // enhance values, CellsPerInch 50, DitherAngleDegrees 22.5 and Threshold 150.
                    // They differ only in Mode, Dpi and PhotoStudio. "Base" and "Neutro" differ
                    // only in Mode, and neither sets PhotoStudio. Dpi 254 works out to 10 dots per
                    // millimetre (254 / 25.4). The 318 used by "Dettaglio netto" is about 12.5 per
                    // millimetre.
                    Name = "Base",
                    Mode = "Jarvis",
                    Brightness = 0.0,
                    ContrastPercent = 0.0,
                    Gamma = 1.00,
                    EnhanceRadius = 0.0,
                    EnhanceAmountPercent = 0.0,
                    CellsPerInch = 50.0,
                    DitherAngleDegrees = 22.5,
                    Dpi = 254.0,
                    Threshold = 150
                },
                new ImagePanelPreset
                {
                    Name = "Neutro",
                    Mode = "Scala grigi",
                    Brightness = 0.0,
                    ContrastPercent = 0.0,
                    Gamma = 1.00,
                    EnhanceRadius = 0.0,
                    EnhanceAmountPercent = 0.0,
                    CellsPerInch = 50.0,
                    DitherAngleDegrees = 22.5,
                    Dpi = 254.0,
                    Threshold = 150
                },
                new ImagePanelPreset
                {
                    Name = "Foto legno",
                    Mode = "Jarvis",
                    Brightness = 0.0,
                    ContrastPercent = 0.0,
                    Gamma = 1.00,
                    EnhanceRadius = 0.0,
                    EnhanceAmountPercent = 0.0,
                    CellsPerInch = 50.0,
                    DitherAngleDegrees = 22.5,
                    Dpi = 254.0,
                    Threshold = 150,
                    PhotoStudio = new PhotoStudioSettings
                    {
                        Enabled = true,
                        ProfileName = "Legno · naturale",
                        BrightnessPercent = -5.0,
                        ContrastPercent = -7.0,
                        InputBlack = 30.0,
                        InputWhite = 220.0,
                        OutputBlack = 0.0,
                        OutputWhite = 255.0,
                        MidtoneGamma = 1.20,
                        SharpenAmount = 100.0,
                        SharpenRadius = 10.0,
                        WhiteProtection = 4.0
                    }
                },
                new ImagePanelPreset
                {
                    Name = "Dettaglio netto",
                    Mode = "Stucki",
                    Brightness = 0.0,
                    ContrastPercent = 0.0,
                    Gamma = 1.00,
                    EnhanceRadius = 0.0,
                    EnhanceAmountPercent = 0.0,
                    CellsPerInch = 50.0,
                    DitherAngleDegrees = 22.5,
                    Dpi = 318.0,
                    Threshold = 150,
                    PhotoStudio = new PhotoStudioSettings
                    {
                        Enabled = true,
                        ProfileName = "Legno · dettagli",
                        AutoRefineStrength = 100.0,
                        AutoRefineClipLimit = 5.0,
                        AutoRefineTiles = 15.0,
                        Shadows = -30.0,
                        Highlights = -16.0,
                        OutputBlack = 22.0,
                        OutputWhite = 255.0,
                        MidtoneLift = 13.0,
                        FilmContrast = 35.0,
                        ToneMapMidpoint = 41.0,
                        ToneMapStrength = 85.0,
                        Clarity = 15.0,
                        ClarityRadius = 2.5,
                        HighlightProtection = 3.0,
                        WhiteProtection = 5.0
                    }
                }
            };
            // A single converter instance is created here and shared by every window and binding
            // that reads this field, so any state it kept would be shared between them as well.
            WorkspaceInverseZoomConverter = new InverseWorkspaceZoomConverter();
            // A fixed 180 ms TimeSpan, common to all windows; changing it here changes it for
            // every instance.
            KeyboardNudgePreviewDelay = TimeSpan.FromMilliseconds(180);
            // Each entry gives a command id, a group name, a label and then one or two default
            // gestures. "edit.redo", "tool.line" and "tool.text" carry a second gesture.
            // "app.settings" passes an empty gesture, so it starts with no default key. The three
            // "laser." entries pass two empty gestures plus a sixth argument of true, and they are
            // the only entries that do. As listed, no two commands share a default gesture; for
            // example, the single key "X" for the scissor tool is distinct from "Ctrl+X" for cut.
            // The collection is a List, so it can still grow after this constructor runs.
            ShortcutCommandDefinitions = new List<ShortcutCommandDefinition>
            {
                new("edit.undo", "Modifica", "Annulla", "Ctrl+Z"),
                new("edit.redo", "Modifica", "Ripristina", "Ctrl+Y", "Ctrl+Shift+Z"),
                new("edit.select-all", "Modifica", "Seleziona tutto", "Ctrl+A"),
                new("edit.deselect-all", "Modifica", "Deseleziona tutto", "Ctrl+Shift+A"),
                new("edit.cut", "Modifica", "Taglia", "Ctrl+X"),
                new("edit.copy", "Modifica", "Copia", "Ctrl+C"),
                new("edit.paste", "Modifica", "Incolla", "Ctrl+V"),
                new("edit.duplicate", "Modifica", "Duplica", "Ctrl+D"),
                new("edit.group", "Modifica", "Raggruppa", "Ctrl+G"),
                new("edit.ungroup", "Modifica", "Separa gruppo", "Ctrl+Shift+G"),
                new("edit.weld", "Modifica", "Converti in forma composta", "Ctrl+W"),
                new("edit.boolean", "Modifica", "Operazioni booleane", "Alt+B"),
                new("edit.offset", "Modifica", "Offset", "Alt+O"),
                new("edit.bring-forward", "Modifica", "Porta avanti", "PageUp"),
                new("edit.send-backward", "Modifica", "Porta dietro", "PageDown"),
                new("file.new", "File", "Nuovo progetto", "Ctrl+N"),
                new("file.open", "File", "Apri progetto", "Ctrl+O"),
                new("file.import", "File", "Importa file", "Ctrl+I"),
                new("file.save", "File", "Salva progetto", "Ctrl+S"),
                new("file.save-as", "File", "Salva progetto con nome", "Ctrl+Shift+S"),
                new("file.export", "File", "Esporta area di lavoro", "Alt+X"),
                new("file.export-gcode", "File", "Salva G-code", "Alt+Shift+L"),
                new("file.print-black", "File", "Stampa in nero", "Ctrl+P"),
                new("file.print-color", "File", "Stampa a colori", "Ctrl+Shift+P"),
                new("file.close", "File", "Chiudi Vectorforge", "Ctrl+Q"),
                new("tool.select", "Strumenti", "Selezione", "V"),
                new("tool.pan", "Strumenti", "Sposta vista", "H"),
                new("tool.rectangle", "Strumenti", "Rettangolo", "R"),
                new("tool.ellipse", "Strumenti", "Ellisse", "E"),
                new("tool.line", "Strumenti", "Linea", "L", "Ctrl+L"),
                new("tool.text", "Strumenti", "Testo", "T", "Ctrl+T"),
                new("tool.scissor", "Strumenti", "Forbice", "X"),
                new("tool.nodes", "Strumenti", "Nodi", "N"),
                new("tool.measure", "Strumenti", "Misure", "M"),
                new("tool.measure-angle", "Strumenti", "Quota angolare", "Ctrl+Shift+M"),
                new("tool.trace-image", "Strumenti", "Traccia immagine", "Alt+T"),
                new("tool.toggle-snap", "Strumenti", "Attiva/disattiva Snap CAD", "F9"),
                new("app.settings", "Strumenti", "Apri impostazioni", string.Empty),
                new("remote.voice.push-to-talk", "Remote", "Attiva microfono telefono", "F11"),
                new("laser.frame", "Macchina", "Test cornice", string.Empty, string.Empty, true),
                new("laser.start", "Macchina", "Avvia lavoro", string.Empty, string.Empty, true),
                new("laser.stop", "Macchina", "Arresta lavoro", string.Empty, string.Empty, true)
            };
            // Ids here are compared case-insensitively against the ids in
            // ShortcutCommandDefinitions, and all three ("tool.measure-angle", "tool.trace-image",
            // "remote.voice.push-to-talk") appear there. A HashSet makes each membership test a
            // constant-time lookup.
            ProOnlyShortcutCommandIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "tool.measure-angle",
                "tool.trace-image",
                "remote.voice.push-to-talk"
            };
            // Twenty-four entries. Each literal uses WPF's #AARRGGBB notation with alpha FF, so
            // every literal colour is fully opaque. LayerDetachedColorHex is at index 22, next to
            // last. Because it is read here, it must already hold its value, which is the case for
            // a const or a static field initializer, since both are set before this body runs.
            LayerColorPalette = new[]
            {
                "#FFFF5C5C",
                "#FF4DB6FF",
                "#FFA6B0BE",
                "#FFFFD166",
                "#FF22C55E",
                "#FFFF7A1A",
                "#FF8B5CF6",
                "#FFEC4899",
                "#FF14B8A6",
                "#FF2563EB",
                "#FF84CC16",
                "#FFF97316",
                "#FF06B6D4",
                "#FFDB2777",
                "#FF7C3AED",
                "#FF10B981",
                "#FFEAB308",
                "#FFEF4444",
                "#FF3B82F6",
                "#FF65A30D",
                "#FF92400E",
                "#FF64748B",
                LayerDetachedColorHex,
                "#FF111827"
            };
            // Both indicator brushes are created once here and shared by every window, rather than
            // being built for each instance.
            MachineConnectedIndicatorBrush = CreateFrozenMachineIndicatorBrush(34, 197, 94);
            MachineDisconnectedIndicatorBrush = CreateFrozenMachineIndicatorBrush(239, 68, 68);
            // The poll interval is 1000 ms and the status timeout is 220 ms, so one timeout takes
            // less than a quarter of an interval.
            MachinePositionPollInterval = TimeSpan.FromMilliseconds(1000);
            MachinePositionStatusTimeout = TimeSpan.FromMilliseconds(220);

            // ConditionalWeakTable keys on each Window by reference and does not keep it alive, so
            // an entry disappears once its window is garbage-collected. Whether a window appears
            // as a key is the only information the table holds.
            PreparedLightWindows = new ConditionalWeakTable<Window, object>();
            // An empty object with no state of its own, created once. Its identity is what gets
            // stored as a value, not any content.
            PreparedMarker = new object();
            // These attached bool properties are registered with MainWindow as owner but can be
            // set on any DependencyObject. The default of false means an element never marked
            // reads as not hooked. Registering the same name twice for the same owner type throws,
            // and this static constructor runs only once, so the three names are registered
            // exactly once.
            LightComboHookedProperty = DependencyProperty.RegisterAttached(
                "LightComboHooked",
                typeof(bool),
                typeof(MainWindow),
                new PropertyMetadata(false));
            LightComboItemHookedProperty = DependencyProperty.RegisterAttached(
                "LightComboItemHooked",
                typeof(bool),
                typeof(MainWindow),
                new PropertyMetadata(false));
            LightTabItemHookedProperty = DependencyProperty.RegisterAttached(
                "LightTabItemHooked",
                typeof(bool),
                typeof(MainWindow),
                new PropertyMetadata(false));
            // Fields left out keep the PhotoStudioSettings defaults.
            BuiltInPhotoStudioProfiles = new[]
            {
                new PhotoStudioProfile
                {
                    // "Neutro" is the only profile with Enabled set to false, and it sets nothing
                    // but ProfileName. Each of the eight profiles repeats its Name as
                    // Settings.ProfileName, including the middle dot in the wood names, so
                    // comparing either string gives the same text.
                    Name = "Neutro",
                    Hint = "Nessuna preparazione extra. Utile per confrontare la sorgente senza correzioni.",
                    Settings = new PhotoStudioSettings { Enabled = false, ProfileName = "Neutro" }
                },
                new PhotoStudioProfile
                {
                    Name = "Legno · naturale",
                    Hint = "Toni morbidi e dettagli controllati per compensato, acero, betulla e legni chiari.",
                    Settings = new PhotoStudioSettings
                    {
                        Enabled = true,
                        ProfileName = "Legno · naturale",
                        BrightnessPercent = -5.0,
                        ContrastPercent = -7.0,
                        InputBlack = 30.0,
                        InputWhite = 220.0,
                        OutputBlack = 0.0,
                        OutputWhite = 255.0,
                        MidtoneGamma = 1.20,
                        SharpenAmount = 100.0,
                        SharpenRadius = 10.0,
                        WhiteProtection = 4.0
                    }
                },
                new PhotoStudioProfile
                {
                    Name = "Legno · dettagli",
                    Hint = "Recupera micro-dettaglio e comprime i toni estremi. Buon punto di partenza per fotografie complesse.",
                    Settings = new PhotoStudioSettings
                    {
                        Enabled = true,
                        ProfileName = "Legno · dettagli",
                        AutoRefineStrength = 100.0,
                        AutoRefineClipLimit = 5.0,
                        AutoRefineTiles = 15.0,
                        Shadows = -30.0,
                        Highlights = -16.0,
                        OutputBlack = 22.0,
                        OutputWhite = 255.0,
                        MidtoneLift = 13.0,
                        FilmContrast = 35.0,
                        ToneMapMidpoint = 41.0,
                        ToneMapStrength = 85.0,
                        Clarity = 15.0,
                        ClarityRadius = 2.5,
                        HighlightProtection = 3.0,
                        WhiteProtection = 5.0
                    }
                },
                new PhotoStudioProfile
                {
                    Name = "Ritratto · legno",
                    Hint = "Protegge pelle e alte luci, apre le ombre e riduce il rumore prima del dithering.",
                    Settings = new PhotoStudioSettings
                    {
                        Enabled = true,
                        ProfileName = "Ritratto · legno",
                        AutoLevels = true,
                        AutoRefineStrength = 45.0,
                        AutoRefineClipLimit = 2.2,
                        AutoRefineTiles = 10.0,
                        ExposureStops = 0.08,
                        Shadows = 22.0,
                        Highlights = -24.0,
                        MidtoneGamma = 1.08,
                        MidtoneLift = 10.0,
                        FilmContrast = 12.0,
                        Denoise = 18.0,
                        LocalContrast = 24.0,
                        LocalContrastRadius = 18.0,
                        Clarity = 8.0,
                        ClarityRadius = 3.0,
                        SharpenAmount = 55.0,
                        SharpenRadius = 2.0,
                        HighlightProtection = 45.0,
                        WhiteProtection = 7.0,
                        RedMix = 112.0,
                        GreenMix = 100.0,
                        BlueMix = 82.0
                    }
                },
                new PhotoStudioProfile
                {
                    Name = "Ardesia nera",
                    Hint = "Apre le ombre, protegge le alte luci e prepara una gamma leggibile su superfici scure. In genere richiede Negativo nel pannello principale.",
                    Settings = new PhotoStudioSettings
                    {
                        Enabled = true,
                        ProfileName = "Ardesia nera",
                        Shadows = 27.0,
                        Highlights = -15.0,
                        AutoRefineStrength = 35.0,
                        AutoRefineClipLimit = 1.0,
                        AutoRefineTiles = 10.0,
                        MidtoneLift = 18.0,
                        FilmContrast = 12.0,
                        LocalContrast = 10.0,
                        LocalContrastRadius = 12.0,
                        Clarity = 35.0,
                        ClarityRadius = 3.0,
                        Denoise = 10.0,
                        HighlightProtection = 50.0,
                        WhiteProtection = 2.0
                    }
                },
                new PhotoStudioProfile
                {
                    Name = "Vetro / acrilico",
                    Hint = "Contrasto deciso e bordi puliti per materiali che richiedono separazione netta dei toni. Spesso si usa Negativo.",
                    Settings = new PhotoStudioSettings
                    {
                        Enabled = true,
                        ProfileName = "Vetro / acrilico",
                        AutoLevels = true,
                        AutoRefineStrength = 55.0,
                        AutoRefineClipLimit = 2.8,
                        AutoRefineTiles = 12.0,
                        Shadows = -12.0,
                        Highlights = -20.0,
                        MidtoneGamma = 1.05,
                        FilmContrast = 28.0,
                        LocalContrast = 42.0,
                        LocalContrastRadius = 12.0,
                        Clarity = 25.0,
                        ClarityRadius = 2.5,
                        SharpenAmount = 85.0,
                        SharpenRadius = 2.0,
                        SharpenThreshold = 3.0,
                        HighlightProtection = 25.0,
                        WhiteProtection = 8.0
                    }
                },
                new PhotoStudioProfile
                {
                    Name = "Alluminio anodizzato",
                    Hint = "Separazione tonale forte e nitidezza elevata per superfici uniformi ad alto contrasto.",
                    Settings = new PhotoStudioSettings
                    {
                        Enabled = true,
                        ProfileName = "Alluminio anodizzato",
                        AutoLevels = true,
                        AutoRefineStrength = 40.0,
                        AutoRefineClipLimit = 2.2,
                        AutoRefineTiles = 10.0,
                        Shadows = -8.0,
                        Highlights = -12.0,
                        FilmContrast = 34.0,
                        LocalContrast = 32.0,
                        LocalContrastRadius = 10.0,
                        Clarity = 30.0,
                        ClarityRadius = 2.0,
                        SharpenAmount = 110.0,
                        SharpenRadius = 1.5,
                        SharpenThreshold = 2.0,
                        WhiteProtection = 4.0
                    }
                },
                new PhotoStudioProfile
                {
                    Name = "Foto vecchia / bassa qualità",
                    Hint = "Riduce rumore e compressione, recupera il contrasto locale e rifinisce i bordi senza esagerare.",
                    Settings = new PhotoStudioSettings
                    {
                        Enabled = true,
                        ProfileName = "Foto vecchia / bassa qualità",
                        AutoLevels = true,
                        AutoRefineStrength = 50.0,
                        AutoRefineClipLimit = 1.8,
                        AutoRefineTiles = 10.0,
                        Shadows = 16.0,
                        Highlights = -18.0,
                        MidtoneGamma = 1.10,
                        Denoise = 35.0,
                        LocalContrast = 22.0,
                        LocalContrastRadius = 20.0,
                        Clarity = 10.0,
                        ClarityRadius = 3.0,
                        SharpenAmount = 45.0,
                        SharpenRadius = 2.5,
                        SharpenThreshold = 8.0,
                        HighlightProtection = 40.0,
                        WhiteProtection = 5.0
                    }
                }
            };
            // The thirteen ProductFeature values for the generators, in the order written; the
            // array is built once and shared by all windows.
            GeneratorFeatures = new[]
            {
                ProductFeature.GeneratorBoxes,
                ProductFeature.GeneratorMaze,
                ProductFeature.GeneratorChristmasHouse,
                ProductFeature.GeneratorPyramid,
                ProductFeature.GeneratorPuzzle,
                ProductFeature.GeneratorTemplates,
                ProductFeature.GeneratorTags,
                ProductFeature.GeneratorFrames,
                ProductFeature.GeneratorClocks,
                ProductFeature.GeneratorGears,
                ProductFeature.GeneratorComicClouds,
                ProductFeature.GeneratorJoints,
                ProductFeature.GeneratorSlots
            };
            // One second, as a TimeSpan.
            RecoveryInteractionRetryDelay = TimeSpan.FromSeconds(1);
            // LocalApplicationData is a per-user folder, so each user gets a separate cache file.
            // Path.Combine only builds the string: neither the subfolder nor the file is created
            // here. Writing the file fails with DirectoryNotFoundException unless the folder
            // already exists.
            ReleaseHistoryCachePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Vectorforge",
                "release-history-cache.json");
            CadSelectionSafeSpacingMm = 4.0;
            CadSelectionWorkspaceEdgeMarginMm = 6.0;
            // Fifteen definitions, each with an id, a label and a one-line description. These ids
            // are the strings that CompactTopToolbarItemIds and ProOnlyTopToolbarItemIds below
            // refer to.
            TopToolbarPreferenceDefinitions = new[]
            {
                new TopToolbarPreferenceDefinition("history", "Cronologia modifiche", "Mostra il pulsante con l'elenco degli stati Annulla/Ripristina."),
                new TopToolbarPreferenceDefinition("simulation", "Simulazione lavoro", "Mostra il pulsante per simulare il percorso laser."),
                new TopToolbarPreferenceDefinition("camera-overlay", "Overlay fotocamera", "Mostra il comando per configurare o visualizzare la fotocamera sul piano."),
                new TopToolbarPreferenceDefinition("camera-vision", "Visione camera", "Mostra gli strumenti di riconoscimento degli oggetti tramite fotocamera."),
                new TopToolbarPreferenceDefinition("live-canvas", "Vectorforge Remote", "Mostra il pulsante per il controllo e il canvas da telefono."),
                new TopToolbarPreferenceDefinition("align", "Allineamento", "Mostra il menu con i comandi di allineamento della selezione."),
                new TopToolbarPreferenceDefinition("distribute", "Distribuzione", "Mostra il menu per distribuire uniformemente gli oggetti selezionati."),
                new TopToolbarPreferenceDefinition("duplicate", "Duplica", "Mostra il pulsante di duplicazione rapida."),
                new TopToolbarPreferenceDefinition("nesting", "Nesting", "Mostra il menu per nesting e ottimizzazione della disposizione."),
                new TopToolbarPreferenceDefinition("mirror", "Specchia", "Mostra il menu per specchiare o creare copie specchiate."),
                new TopToolbarPreferenceDefinition("four-way-symmetry", "Simmetria 4", "Mostra lo strumento di modifica simmetrica sui quattro quadranti."),
                new TopToolbarPreferenceDefinition("array", "Array e riempimento", "Mostra il menu per array lineari, circolari, griglie e riempimento area."),
                new TopToolbarPreferenceDefinition("cut-pattern", "Ponticelli e tratteggio", "Mostra il comando per ponticelli e taglio tratteggiato."),
                new TopToolbarPreferenceDefinition("material-thickness", "Adatta spessore materiale", "Mostra lo strumento per adattare asole e incastri allo spessore."),
                new TopToolbarPreferenceDefinition("assembly-check", "Montaggio 3D", "Mostra il comando di controllo e montaggio 3D automatico.")
            };
            // All four ids exist in TopToolbarPreferenceDefinitions and match case-insensitively.
            // "live-canvas" is also in ProOnlyTopToolbarItemIds, so it belongs to both sets.
            CompactTopToolbarItemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "history",
                "simulation",
                "live-canvas",
                "duplicate"
            };
            // Eight of the fifteen toolbar ids. The remaining seven (history, simulation, align,
            // distribute, duplicate, mirror and array) are absent from this set.
            ProOnlyTopToolbarItemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "camera-overlay",
                "camera-vision",
                "live-canvas",
                "nesting",
                "four-way-symmetry",
                "cut-pattern",
                "material-thickness",
                "assembly-check"
            };
            // WPF calls this callback with the popup size, the target size and an offset, which is
            // ignored here. WPF tries the returned placements in order and uses the first that
            // fits on screen. The first places the submenu 6 px to the right of the target and 8
            // px above its top edge. The fallback places the submenu's right edge 6 px to the left
            // of the target. For example, a 200-wide target and a 150-wide popup give (206, -8),
            // then (-156, -8).
            ContextSubmenuRightPlacementCallback = (popupSize, targetSize, _) => new[]
            {
                new CustomPopupPlacement(new Point(targetSize.Width + 6.0, -8.0), PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(-popupSize.Width - 6.0, -8.0), PopupPrimaryAxis.Horizontal)
            };
            // No real font size is NaN, so a NaN default means no original size has been stored on
            // that element. Test for it with double.IsNaN, because NaN == NaN is false.
            OriginalUiFontSizeProperty = DependencyProperty.RegisterAttached(
                "OriginalUiFontSize",
                typeof(double),
                typeof(MainWindow),
                new PropertyMetadata(double.NaN));
            // Registered here only once, the class handler runs on the Loaded event of every
            // MainWindow instance, before that instance's own Loaded handlers. No instance exists
            // in a static constructor, so MainWindow_MobileRemoteLoaded has to be a static method.
            // With this overload, the handler is not called for events already marked handled.
            EventManager.RegisterClassHandler(typeof(MainWindow), FrameworkElement.LoadedEvent, new RoutedEventHandler(MainWindow_MobileRemoteLoaded));
        }

        /// <summary>
        /// A named PhotoStudio preset of the built-in list: the hint is shown under the profile
        /// picker, and the settings are copied when the profile is chosen.
        /// </summary>
        private sealed class PhotoStudioProfile
        {
            /// <summary>
            /// The init-only setter lets object initializers such as those in the built-in list set
            /// Name once. The empty-string default keeps a profile built without a Name from
            /// holding null.
            /// </summary>
            public string Name { get; init; } = string.Empty;
            /// <summary>
            /// Same pattern as Name: set once through an initializer, and an empty string when
            /// omitted.
            /// </summary>
            public string Hint { get; init; } = string.Empty;
            /// <summary>
            /// Each profile built without Settings gets its own new PhotoStudioSettings rather than
            /// sharing one. Init only stops the reference from being replaced later; it does not
            /// stop changes inside the settings object, if that object's own properties allow them.
            /// </summary>
            public PhotoStudioSettings Settings { get; init; } = new();
        }
    }
}
