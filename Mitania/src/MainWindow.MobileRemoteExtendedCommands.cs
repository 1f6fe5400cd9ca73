/*
 * Builds the list of commands that the mobile remote can show and run, and supplies the checks
 * that decide when each one is enabled. The main method receives a snapshot of the window state as
 * bool flags and appends one definition per command through its local Add helper. Most entries
 * invoke an existing click handler with this window as sender and a fresh RoutedEventArgs. Add
 * wraps every enabled check with a licence test for the command's feature. The window-state
 * helpers and CanStartProductionFill are read again on every evaluation. The undo history dialog
 * is built and opened on demand.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Mitania.Licensing;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// The bools are copied into the lambdas as they are at call time, so checks built from idle,
    /// machineIdle or hasSelection keep those values until the list is rebuilt. Lambdas that read
    /// fields or call methods see live state each time they run. Entries land in call order, so one
    /// category can appear in several places. Add does not check ids for duplicates.
    /// </summary>
    private void AppendMobileRemoteExtendedCommandDefinitions(List<MobileRemoteCommandDefinition> commands, bool idle, bool machineIdle, bool hasSelection, bool hasTwoSelections, bool hasSingleSelection)
    {
        // With _selectedItem null, the ?. comparison is false, so the flag is false. With two
        // items selected it is false even if one is an image, because hasSingleSelection is
        // required.
        bool hasImageSelection = hasSingleSelection && _selectedItem?.Kind == WorkspaceItemKind.Image;

        // No feature argument, so only the idle and selection snapshot decide whether cut is
        // enabled.
        Add("Modifica", "edit.cut", "Taglia selezione", "✂", () => CutSelection_Click(this, new RoutedEventArgs()), "Taglia gli oggetti selezionati negli appunti.", () => idle && hasSelection);

        // Passing a feature makes the command enabled only when idle is true and
        // IsProFeatureAvailable(ExternalGCode) also returns true.
        Add("File e import", "project.open-gcode", "Apri G-code", "G", () => OpenExternalGCode_Click(this, new RoutedEventArgs()), "Apre un file G-code già esistente.", () => idle, feature: ProductFeature.ExternalGCode);
        Add("File e import", "project.import-image", "Importa immagine", "▧", () => ImportImage_Click(this, new RoutedEventArgs()), "Importa PNG, JPG, BMP o altro raster supportato.", () => idle, feature: ProductFeature.ProjectImport);
        Add("File e import", "project.import-svg", "Importa SVG", "◇", () => ImportSvg_Click(this, new RoutedEventArgs()), "Importa un file vettoriale SVG.", () => idle, feature: ProductFeature.ProjectImport);
        Add("File e import", "project.save-gcode", "Salva G-code", "G↓", () => SaveGCodeFromMenu_Click(this, new RoutedEventArgs()), "Genera e salva il G-code del progetto.", () => idle, feature: ProductFeature.ExportGCode);
        Add("File e import", "project.print-black", "Stampa in nero", "▣", () => PrintBlackOnly_Click(this, new RoutedEventArgs()), "Stampa il progetto convertendo tutto in nero.", () => idle, feature: ProductFeature.PrintWorkspace);
        Add("File e import", "project.print-color", "Stampa a colori", "▤", () => PrintColor_Click(this, new RoutedEventArgs()), "Stampa mantenendo i colori del progetto.", () => idle, feature: ProductFeature.PrintWorkspace);
        // Close() runs directly on the window. pause and special are both set, so the definition
        // carries RequiresHold and Danger.
        Add("File e import", "project.exit", "Chiudi Vectorforge", "×", () => Close(), "Chiude Vectorforge. Può richiedere il salvataggio del progetto.", () => idle, pause: true, special: true);


        Add("Configurazione", "project.initial-setup", "Configurazione iniziale", "⚙", () => OpenInitialSetupWizard_Click(this, new RoutedEventArgs()), "Apre la procedura iniziale per macchina e area di lavoro.", () => idle);
        // Calls ConnectWiFiCore directly rather than through a click handler.
        Add("Configurazione", "project.wifi", "Collegamento Wi-Fi", "⌁", () => ConnectWiFiCore(), "Configura un collegamento GRBL tramite rete.", () => idle, feature: ProductFeature.WifiConnection);
        Add("Configurazione", "project.camera-setup", "Configura fotocamera", "◉", () => OpenCameraSetup_Click(this, new RoutedEventArgs()), "Apre configurazione e calibrazione della fotocamera.", () => idle, feature: ProductFeature.CameraCalibration);
        // CanOpenRemoteQrMenu is passed as a method group, so it runs at every evaluation. It does
        // not use idle, so the entry stays enabled while a job runs.
        Add("Configurazione", "project.remote", "Vectorforge Remote", "▣", () => OpenLiveCanvas_Click(this, new RoutedEventArgs()), "Apre la finestra QR del Remote.", CanOpenRemoteQrMenu, feature: ProductFeature.Remote);

        // ResetUiLayoutFromSettings is passed directly as the Action, so it must stay
        // parameterless and return void for this line to compile.
        Add("Configurazione", "view.reset-layout", "Ripristina layout interfaccia", "▦", ResetUiLayoutFromSettings, "Ripristina pannelli e disposizione standard dell'interfaccia.", () => idle, pause: true, special: true);

        // Execute negates the field as it is when the command runs, so repeated taps alternate the
        // mode. The isActive lambda reads the same field live, so the remote can show the current
        // state even though enabled uses the idle snapshot.
        Add(ConstructionLayerName, "construction.mode", "Modalità costruzione", "⌗", () => SetConstructionMode(!_constructionModeEnabled), "Attiva o disattiva la creazione di geometrie di costruzione.", () => idle, () => _constructionModeEnabled, feature: ProductFeature.ConstructionCad);
        Add(ConstructionLayerName, "construction.show", "Mostra costruzioni", "◉", () => SetConstructionGeometryVisibility(!_constructionGeometryVisible), "Mostra o nasconde tutte le geometrie di costruzione.", () => idle, () => _constructionGeometryVisible, feature: ProductFeature.ConstructionCad);
        Add(ConstructionLayerName, "construction.lock", "Blocca costruzioni", "▣", () => SetConstructionGeometryLock(!_constructionGeometryLocked), "Blocca o sblocca le geometrie di costruzione.", () => idle, () => _constructionGeometryLocked, feature: ProductFeature.ConstructionCad);
        Add(ConstructionLayerName, "construction.select-all", "Seleziona costruzioni", "⌗", () => SelectAllConstructionGeometry_Click(this, new RoutedEventArgs()), "Seleziona tutte le geometrie di costruzione visibili.", () => idle, feature: ProductFeature.ConstructionCad);


        // Needs the image-only flag from above; a single selected path leaves this disabled.
        Add("Immagine", "image.edit", "Pannello immagine", "▧", () => EditSelectedImage_Click(this, new RoutedEventArgs()), "Apre modifica raster, tracciamento e regolazioni dell'immagine selezionata.", () => idle && hasImageSelection);

        Add("Disponi", "arrange.duplicate-offset", "Duplica con offset", "⧉", () => OpenDuplicateOffsetDialog_Click(this, new RoutedEventArgs()), "Duplica la selezione con distanza e direzione precise.", () => idle && hasSelection);
        Add("Disponi", "arrange.fill-area", "Riempi area", "▦", () => OpenArrayFillAreaDialog_Click(this, new RoutedEventArgs()), "Riempie un'area con copie della selezione.", () => idle && hasSelection);
        Add("Disponi", "arrange.fill-guide", "Riempi area guida", "⌗", () => OpenArrayFillGuideAreaDialog_Click(this, new RoutedEventArgs()), "Riempie una geometria guida con copie della selezione.", () => idle && hasSelection);
        // Does not use the idle snapshot. CanStartProductionFill checks the job flag and the
        // current selection each time it runs.
        Add("Disponi", "arrange.production-fill", "Produzione in serie", "▦", () => OpenProductionFillAreaDialog_Click(this, new RoutedEventArgs()), "Apre il riempimento produzione avanzato.", () => CanStartProductionFill(), feature: ProductFeature.ProductionFill);

        // The four anchors differ only in the NestingAnchorMode passed to ApplyAutomaticNesting,
        // which acts on the current selection when the command runs.
        Add("Disponi", "arrange.nest-top-left", "Nesting alto sinistra", "↖", () => ApplyAutomaticNesting(NestingAnchorMode.TopLeft), "Compatta la selezione partendo dall'angolo alto sinistro.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.nest-top-right", "Nesting alto destra", "↗", () => ApplyAutomaticNesting(NestingAnchorMode.TopRight), "Compatta la selezione partendo dall'angolo alto destro.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.nest-bottom-left", "Nesting basso sinistra", "↙", () => ApplyAutomaticNesting(NestingAnchorMode.BottomLeft), "Compatta la selezione partendo dall'angolo basso sinistro.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.nest-bottom-right", "Nesting basso destra", "↘", () => ApplyAutomaticNesting(NestingAnchorMode.BottomRight), "Compatta la selezione partendo dall'angolo basso destro.", () => idle && hasSelection, feature: ProductFeature.Nesting);

        // Each preset runs the CAD toolbar spacing button for the same value in mm. The icon text
        // is the value itself, e.g. "2" for 2 mm, so change both together.
        Add("Disponi", "arrange.spacing-tight", "Spaziatura stretta", "2", () => SetCadToolSpacingTight_Click(this, new RoutedEventArgs()), "Imposta 2 mm tra gli oggetti del nesting.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.spacing-normal", "Spaziatura normale", "4", () => SetCadToolSpacingNormal_Click(this, new RoutedEventArgs()), "Imposta 4 mm tra gli oggetti del nesting.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.spacing-wide", "Spaziatura larga", "6", () => SetCadToolSpacingWide_Click(this, new RoutedEventArgs()), "Imposta 6 mm tra gli oggetti del nesting.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        // Margins are 3, 6 and 10 mm; spacings are 2, 4 and 6 mm.
        Add("Disponi", "arrange.margin-small", "Margine piccolo", "3", () => SetCadToolMarginSmall_Click(this, new RoutedEventArgs()), "Imposta 3 mm di margine nel nesting.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.margin-normal", "Margine normale", "6", () => SetCadToolMarginNormal_Click(this, new RoutedEventArgs()), "Imposta 6 mm di margine nel nesting.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.margin-large", "Margine ampio", "10", () => SetCadToolMarginLarge_Click(this, new RoutedEventArgs()), "Imposta 10 mm di margine nel nesting.", () => idle && hasSelection, feature: ProductFeature.Nesting);

        // This command and the next set the text and image rotation protection to true and false
        // as a pair.
        Add("Disponi", "arrange.keep-upright", "Proteggi testi e immagini", "T", () => SetCadNestingKeepTextImagesUpright_Click(this, new RoutedEventArgs()), "Impedisce al nesting di ruotare testi e immagini.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.allow-rotation", "Ruota testi e immagini", "↻", () => SetCadNestingAllowTextImagesRotation_Click(this, new RoutedEventArgs()), "Permette al nesting di ruotare anche testi e immagini.", () => idle && hasSelection, feature: ProductFeature.Nesting);

        // BeginInvoke queues the view reset on the dispatcher instead of running it inline.
        // Centering therefore happens after the current call returns.
        Add("Vista", "view.reset", "Centra area di lavoro", "⊙", () => Dispatcher.BeginInvoke(() => ResetView_Click(this, new RoutedEventArgs())), "Riporta la vista al centro dell'area di lavoro.", CanShowCanvasControls);
        // Here the second predicate fills the isActive slot. Enabled depends only on the window
        // being loaded and visible, and the entry reports active whenever the idle snapshot was
        // true.
        Add("Vista", "view.camera-hide", "Nascondi camera", "×", () => HideCameraOverlay_Click(this, new RoutedEventArgs()), "Nasconde l'overlay della fotocamera.", CanShowCanvasControls, () => idle, feature: ProductFeature.CameraCalibration);
        // Gated on CameraVision, not on CameraCalibration like the camera overlay entry above.
        Add("Vista", "view.camera-clear", "Nascondi contorni rilevati", "⌾", () => CameraVisionCloseButton_Click(this, new RoutedEventArgs()), "Rimuove dalla vista i contorni rilevati dalla fotocamera.", () => idle, feature: ProductFeature.CameraVision);
        Add("Vista", "view.virtual-sheets", "Fogli virtuali", "▦", () => VirtualSheetsToolbarButton_Click(this, new RoutedEventArgs()), "Apre o chiude il pannello dei fogli virtuali.", () => idle, feature: ProductFeature.VirtualSheets);
        Add("Vista", "view.sheet-previous", "Foglio precedente", "◀", () => VirtualSheetsPreviousButton_Click(this, new RoutedEventArgs()), "Passa al foglio virtuale precedente.", () => idle, feature: ProductFeature.VirtualSheets);
        Add("Vista", "view.sheet-next", "Foglio successivo", "▶", () => VirtualSheetsNextButton_Click(this, new RoutedEventArgs()), "Passa al foglio virtuale successivo.", () => idle, feature: ProductFeature.VirtualSheets);
        Add("Vista", "view.sheet-add", "Aggiungi foglio", "+", () => VirtualSheetsAddButton_Click(this, new RoutedEventArgs()), "Aggiunge un nuovo foglio virtuale.", () => idle, feature: ProductFeature.VirtualSheets);
        Add("Vista", "view.sheet-close", "Chiudi fogli virtuali", "×", () => VirtualSheetsCloseButton_Click(this, new RoutedEventArgs()), "Chiude il pannello dei fogli virtuali.", () => idle, feature: ProductFeature.VirtualSheets);
        // As with the camera entry, () => idle is the isActive argument, so the sidebar toggle
        // stays enabled during a job.
        Add("Vista", "view.sidebar", "Pannello laterale", "▤", () => RightSidebarToggleButton_Click(this, new RoutedEventArgs()), "Apre o chiude il pannello laterale destro.", CanShowCanvasControls, () => idle);
        // The stored preference is read on each evaluation, so the toggle state follows it. The
        // button's checked state is set first, because its click handler applies that state.
        Add("Vista", "view.measure-labels", "Etichette quote", "↔", () => { QuoteLabelsVisibilityToggleButton.IsChecked = !_uiPreferences.ShowPinnedMeasurementLabels; QuoteLabelsVisibilityToggleButton_Click(QuoteLabelsVisibilityToggleButton, new RoutedEventArgs()); }, "Mostra o nasconde le etichette delle quote fissate.", () => idle, () => _uiPreferences.ShowPinnedMeasurementLabels);

        // Generators need no selection; only the idle snapshot and each one's own feature flag
        // enable them.
        Add("Generatori", "generator.box2", "Generatore di scatole", "▣", () => BoxGenerator2_Click(this, new RoutedEventArgs()), "Apre il generatore di scatole con divisori e anteprima assemblata.", () => idle, feature: ProductFeature.GeneratorBoxes);
        Add("Generatori", "generator.house", "Casetta natalizia", "⌂", () => ChristmasHouseGenerator_Click(this, new RoutedEventArgs()), "Apre il generatore della casetta natalizia.", () => idle, feature: ProductFeature.GeneratorChristmasHouse);
        Add("Generatori", "generator.pyramid", "Piramide", "△", () => PyramidGenerator_Click(this, new RoutedEventArgs()), "Apre il generatore della piramide.", () => idle, feature: ProductFeature.GeneratorPyramid);
        Add("Generatori", "generator.puzzle", "Puzzle", "▦", () => PuzzleGenerator_Click(this, new RoutedEventArgs()), "Apre il generatore di puzzle.", () => idle, feature: ProductFeature.GeneratorPuzzle);
        // This entry calls OpenTemplateGeneratorDialog directly instead of a click handler.
        Add("Generatori", "generator.template", "Sagome e dime", "◇", () => OpenTemplateGeneratorDialog(), "Apre il generatore di sagome e dime.", () => idle, feature: ProductFeature.GeneratorTemplates);
        Add("Generatori", "generator.tag", "Targhette", "▱", () => TagGenerator_Click(this, new RoutedEventArgs()), "Apre il generatore di targhette.", () => idle, feature: ProductFeature.GeneratorTags);
        Add("Generatori", "generator.frame", "Cornici", "▭", () => FrameGenerator_Click(this, new RoutedEventArgs()), "Apre il generatore di cornici.", () => idle, feature: ProductFeature.GeneratorFrames);
        Add("Generatori", "generator.clock", "Orologi", "◷", () => ClockGenerator_Click(this, new RoutedEventArgs()), "Apre il generatore di quadranti per orologi.", () => idle, feature: ProductFeature.GeneratorClocks);
        Add("Generatori", "generator.gear", "Ingranaggi", "⚙", () => GearGenerator_Click(this, new RoutedEventArgs()), "Apre il generatore di ingranaggi.", () => idle, feature: ProductFeature.GeneratorGears);
        Add("Generatori", "generator.cloud", "Nuvola fumetto", "☁", () => ComicCloudGenerator_Click(this, new RoutedEventArgs()), "Apre il generatore di nuvole da fumetto.", () => idle, feature: ProductFeature.GeneratorComicClouds);
        Add("Generatori", "generator.joints", "Gestione incastri", "⌗", () => CreateJointsFromContext_Click(this, new RoutedEventArgs()), "Apre il gestore degli incastri.", () => idle, feature: ProductFeature.GeneratorJoints);
        Add("Generatori", "generator.slots", "Gestione asole", "▥", () => CreateSlotsFromContext_Click(this, new RoutedEventArgs()), "Apre il gestore delle asole.", () => idle, feature: ProductFeature.GeneratorSlots);

        // Shares the ConstructionCad feature with the construction commands but also needs a
        // selection.
        Add("Strumenti", "tool.distance-constraint", "Quota tra oggetti", "↔", () => DistanceConstraintTool_Click(this, new RoutedEventArgs()), "Crea una quota vincolata tra l'oggetto selezionato e un riferimento.", () => idle && hasSelection, feature: ProductFeature.ConstructionCad);
        // The node commands check only idle. Whether a path, node or segment is selected is left
        // to each handler when it runs.
        Add("Nodi", "nodes.select-all", "Seleziona tutti i nodi", "◆", () => SelectAllNodesFromContext_Click(this, new RoutedEventArgs()), "Seleziona tutti i nodi del percorso attivo.", () => idle);
        Add("Nodi", "nodes.insert", "Inserisci nodo", "+", () => InsertBezierNodeOnSelectedSegment_Click(this, new RoutedEventArgs()), "Inserisce un nodo sul segmento Bézier selezionato.", () => idle);
        Add("Nodi", "nodes.segment-line", "Segmento linea", "━", () => ConvertSelectedBezierSegmentToLine_Click(this, new RoutedEventArgs()), "Converte il segmento selezionato in una linea retta.", () => idle);
        Add("Nodi", "nodes.segment-curve", "Segmento curva", "⌒", () => ConvertSelectedBezierSegmentToCurve_Click(this, new RoutedEventArgs()), "Converte il segmento selezionato in curva Bézier.", () => idle);
        // Marked with hold and danger, unlike the other node edits, because it deletes a node.
        Add("Nodi", "nodes.delete-preserve", "Elimina nodo mantenendo curva", "×", () => DeleteSelectedBezierNodePreserveCurve_Click(this, new RoutedEventArgs()), "Elimina il nodo selezionato cercando di conservare la forma della curva.", () => idle, pause: true, special: true);

        // Same image-only condition as the image panel entry, plus the ImageTracing feature. The
        // raster entry below has no feature gate.
        Add("Immagine", "image.trace", "Traccia immagine", "◇", () => TraceSelectedImage_Click(this, new RoutedEventArgs()), "Converte l'immagine raster selezionata in tracciati vettoriali.", () => idle && hasImageSelection, feature: ProductFeature.ImageTracing);
        Add("Immagine", "image.raster", "Incisione raster", "▦", () => RasterEngraveSelectedImage_Click(this, new RoutedEventArgs()), "Apre il flusso raster per l'immagine selezionata.", () => idle && hasImageSelection);

        Add("Disponi", "arrange.center-selection", "Centra selezione", "⊙", () => CenterSelection_Click(this, new RoutedEventArgs()), "Centra gli oggetti selezionati nell'area di lavoro.", () => idle && hasSelection);
        // Runs the same call as "arrange.nest-top-left-rotate" below: automatic nesting from the
        // top-left corner, as the toolbar buttons do with and without rotation.
        Add("Disponi", "arrange.nest-compact", "Compatta selezione", "▦", () => ApplyAutomaticNesting(NestingAnchorMode.TopLeft), "Esegue il nesting compatto automatico della selezione.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.nest-top-left-rotate", "Nesting ruotato alto sinistra", "↖", () => ApplyAutomaticNesting(NestingAnchorMode.TopLeft), "Compatta permettendo rotazioni, partendo dall'alto a sinistra.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.nest-top-right-rotate", "Nesting ruotato alto destra", "↗", () => ApplyAutomaticNesting(NestingAnchorMode.TopRight), "Compatta permettendo rotazioni, partendo dall'alto a destra.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.nest-bottom-left-rotate", "Nesting ruotato basso sinistra", "↙", () => ApplyAutomaticNesting(NestingAnchorMode.BottomLeft), "Compatta permettendo rotazioni, partendo dal basso a sinistra.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.nest-bottom-right-rotate", "Nesting ruotato basso destra", "↘", () => ApplyAutomaticNesting(NestingAnchorMode.BottomRight), "Compatta permettendo rotazioni, partendo dal basso a destra.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        // These two call their own handlers instead of ApplyAutomaticNesting, so they take no
        // anchor mode.
        Add("Disponi", "arrange.nest-ordered", "Nesting ordinato", "▤", () => SetCadNestingOrderedRows_Click(this, new RoutedEventArgs()), "Dispone gli oggetti in righe e colonne ordinate.", () => idle && hasSelection, feature: ProductFeature.Nesting);
        Add("Disponi", "arrange.nest-fill-gaps", "Nesting riempi buchi", "▦", () => SetCadNestingFillGaps_Click(this, new RoutedEventArgs()), "Usa gli spazi vuoti per compattare meglio il materiale.", () => idle && hasSelection, feature: ProductFeature.Nesting);

        Add("Generatori", "generator.maze", "Labirinti", "▦", () => MazeGenerator_Click(this, new RoutedEventArgs()), "Apre il generatore di labirinti.", () => idle, feature: ProductFeature.GeneratorMaze);

        // The sender is a new FrameworkElement whose Tag holds _selectedLayerId as read when the
        // command runs, so a later change of the active layer is picked up.
        Add("Layer", "layer.components", "Componenti layer", "▤", () => LayerComponentsButton_Click(new FrameworkElement { Tag = _selectedLayerId }, new RoutedEventArgs()), "Mostra e gestisce gli oggetti contenuti nel layer attivo.", () => idle);
        Add("Progetto", "project.local-share", "Condivisione locale", "⌁", () => OpenLocalProjectShareDialog_Click(this, new RoutedEventArgs()), "Condivide il progetto nella rete locale.", () => idle, feature: ProductFeature.LocalProjectShare);
        // The macro manager is gated on the GrblConsole feature.
        Add("Progetto", "project.macros", "Macro GRBL", "M", () => OpenGrblMacros_Click(this, new RoutedEventArgs()), "Apre la gestione delle macro GRBL.", () => idle, feature: ProductFeature.GrblConsole);

        // The help entries use the window-only check, so they stay available while a job runs.
        Add("Assistenza", "help.context", "Aiuto contestuale", "?", () => OpenContextualHelpMode_Click(this, new RoutedEventArgs()), "Attiva la modalità di aiuto contestuale.", CanShowHelpMenu);
        Add("Assistenza", "help.guide", "Guida completa", "▤", () => ShowStepInfo_Click(this, new RoutedEventArgs()), "Apre la guida completa di Vectorforge.", CanShowHelpMenu);
        Add("Assistenza", "help.bug-report", "Segnala un problema", "!", () => OpenBugReportWindow_Click(this, new RoutedEventArgs()), "Apre la finestra per inviare una segnalazione con allegati.", CanShowHelpMenu, feature: ProductFeature.BugReporting);
        // Unlike the other help entries, the history list needs the idle snapshot.
        Add("Assistenza", "help.history", "Lista modifiche", "↶", () => ShowUndoModificationListDialog(), "Apre la cronologia Undo/Redo del progetto.", () => idle);
        // No feature argument, so the licence window is never blocked by the licence check itself.
        Add("Assistenza", "help.license", "Licenza e account", "◆", () => OpenLicenseWindow_Click(this, new RoutedEventArgs()), "Apre gestione licenza e account.", () => idle);
        Add("Assistenza", "help.donate", "Donazioni", "♥", () => DonationSupportButton_Click(this, new RoutedEventArgs()), "Apre il collegamento per sostenere Vectorforge.", CanShowHelpMenu);

        // Uses machineIdle rather than idle. The returned Task is discarded, so Execute returns
        // before the origin is stored and no caller awaits its outcome.
        Add("Laser", "laser.set-user-origin", "Imposta origine utente", "⊙", () => _ = SetUserOriginAtCurrentPositionAsync(), "Memorizza la posizione corrente della macchina come origine utente.", () => machineIdle, pause: true, special: true, feature: ProductFeature.MachineMovement);
        Add("Laser", "laser.recovery", "Riprendi lavoro interrotto", "↻", () => MainJobRecoveryButton_Click(this, new RoutedEventArgs()), "Apre il recupero di una lavorazione interrotta.", () => machineIdle, pause: true, special: true, feature: ProductFeature.JobRecovery);
        // Saving the log and opening its folder use the window-only check, so they work during a
        // running job.
        Add("Laser", "laser.save-log", "Salva consolle", "▤", () => MainJobSaveGCodeLogButton_Click(this, new RoutedEventArgs()), "Salva gli eventi mostrati nella consolle di lavoro.", CanShowHelpMenu);
        Add("Laser", "laser.open-log-folder", "Apri cartella log", "▣", () => MainJobOpenGCodeLogFolderButton_Click(this, new RoutedEventArgs()), "Apre la cartella che contiene i log della consolle.", CanShowHelpMenu);

        // pause asks the phone to hold before running, special marks the command as dangerous. A
        // feature the licence does not grant leaves the command disabled.
        void Add(string category, string id, string label, string icon, Action execute, string description, Func<bool> isEnabled, Func<bool>? isActive = null, bool pause = false, bool special = false, ProductFeature? feature = null)
        {
            // The IsEnabled lambda calls the given check first; && skips the licence query when
            // that check is false. When feature is null, the is not pattern is true and no licence
            // check runs. For example, a nesting entry with idle and hasSelection true is enabled
            // exactly when IsProFeatureAvailable(Nesting) returns true. A missing isActive becomes
            // a lambda that always returns false.
            commands.Add(new MobileRemoteCommandDefinition
            {
                Category = category,
                Id = id,
                Label = label,
                Icon = icon,
                Execute = execute,
                Description = description,
                IsEnabled = () => isEnabled() && (feature is not ProductFeature required || IsProFeatureAvailable(required)),
                IsActive = isActive ?? (() => false),
                RequiresHold = pause,
                Danger = special
            });
        }
    }

    // The view, help and Remote QR commands need only the main window up; they stay available
    // while a job runs.
    private bool CanShowCanvasControls() => IsLoaded && IsVisible;

    /// <summary>
    /// The same test as CanShowCanvasControls: IsLoaded and IsVisible are both read live at each
    /// evaluation.
    /// </summary>
    private bool CanShowHelpMenu() => IsLoaded && IsVisible;

    /// <summary>
    /// The same live test again, used only by the Remote QR entry.
    /// </summary>
    private bool CanOpenRemoteQrMenu() => IsLoaded && IsVisible;

    /// <summary>
    /// Series production needs an idle machine and, in the selection, at least one unlocked part
    /// that is neither construction geometry nor an area guide, as its dialog does.
    /// </summary>
    private bool CanStartProductionFill() =>
        !_mainLaserJobRunning && GetSelectedItems().Any(item => !IsItemLocked(item) && !item.IsConstructionGeometry && !IsProductionFillAreaGuideCandidate(item));

    /// <summary>
    /// The undo history list of the toolbar's history button, opened over the window; picking an
    /// entry goes back to it.
    /// </summary>
    private void ShowUndoModificationListDialog()
    {
        // A new menu is made on every call. With Placement Center and this window as
        // PlacementTarget, it opens centred over the main window instead of at the mouse.
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = this, Placement = System.Windows.Controls.Primitives.PlacementMode.Center };
        // Items are filled in before opening, so the menu shows the current history when it
        // appears.
        PopulateHistoryContextMenu(menu);
        // Setting IsOpen shows the popup. No element keeps the menu, so it is not reused on the
        // next call.
        menu.IsOpen = true;
    }
}
