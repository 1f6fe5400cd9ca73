/*
 * Builds, on each call, a fresh ordered list of remote command definitions for the main window.
 * Each entry has a category, an id, a label, an icon glyph, an execute action, optional enabled
 * and active predicates, destructive and confirm flags and an optional product feature. Selection,
 * tool and job state is read once at the start and copied into a RemoteCommandListBuilder, whose
 * methods supply most of the callbacks. Entries appear in the order of the Add calls, grouped by
 * category. A second method then appends the extended commands to the same list.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Mitania.Licensing;
using OpenCvSharp;

namespace Mitania
{
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Returns a new list on every call, so callers never share one list between calls.
        /// Categories come out in this order: Strumenti, Forme, Modifica, Nodi, Disponi,
        /// Produzione, Vista, Layer, Progetto, Laser, then whatever the extended step appends. The
        /// ids written here are all distinct, even where labels repeat. For example,
        /// nodes.distribute-h and arrange.distribute-h both show "Distribuisci orizz.", and
        /// nodes.weld and production.weld are also distinct, so code that tells commands apart must
        /// use the id and not the label.
        /// </summary>
        private List<MobileRemoteCommandDefinition> BuildMobileRemoteCommandDefinitions()
        {
            // Idle only means that no main laser job is running. An automatic homing attempt in
            // progress does not clear this flag.
            bool idle = !_mainLaserJobRunning;
            // machineIdle is stricter than idle: it also needs no automatic homing attempt. With a
            // job stopped but homing under way, idle is true and machineIdle is false.
            bool machineIdle = idle && !_automaticHomingAttemptInProgress;
            // The selection flags overlap. With three items selected, hasSelection and
            // hasTwoSelections are true and hasSingleSelection is false.
            bool hasSelection = _selectedItems.Count > 0;
            bool hasTwoSelections = _selectedItems.Count >= 2;
            // A count of one is not enough on its own. If _selectedItems has one entry but
            // _selectedItem is null, hasSingleSelection is false, and so is nodeTool.
            bool hasSingleSelection = _selectedItems.Count == 1 && _selectedItem != null;
            // nodeTool needs the Nodes tool to be current and also a single selection. With the
            // Nodes tool active and two items selected, nodeTool is false.
            bool nodeTool = _currentTool == WorkspaceTool.Nodes && hasSingleSelection;
            // Counts the selected node indices, which are separate from the selected items. It is
            // zero when no node is picked, even if a path is selected.
            int selectedNodeCount = _selectedNodeIndices.Count;
            // Every Add call below appends to this list, and it is handed on to the extended step
            // before being returned, so the order of the calls is the order of the result.
            var commands = new List<MobileRemoteCommandDefinition>();
            // The flags and the node count are copied into the builder as plain values. The
            // builder's copies therefore hold the state from the moment the list is built and do
            // not follow later changes. To reflect a new selection or job state, build the list
            // again.
            var remote = new RemoteCommandListBuilder { owner = this, commands = commands, idle = idle, machineIdle = machineIdle, hasSelection = hasSelection, hasTwoSelections = hasTwoSelections, hasSingleSelection = hasSingleSelection, nodeTool = nodeTool, selectedNodeCount = selectedNodeCount };
            // destructive marks the command as dangerous; confirm asks the phone to hold it.
            void Add(string category, string id, string label, string icon, Action execute, string description, Func<bool> enabled, Func<bool> active, bool destructive = false, bool confirm = false, ProductFeature? feature = null) =>
                remote.AddCommand(category, id, label, icon, execute, description, enabled, active, destructive, confirm, feature);

            // Each entry passes the RemoteCommandListBuilder callbacks in the order execute, enabled, active. Tools are
            // enabled while idle and active while they are the current tool.
            Add("Strumenti", "tool.select", "Selezione", "⌖", remote.RunSelectTool, "Seleziona e trasforma oggetti.", remote.CanSelectTool, remote.IsSelectToolActive);
            Add("Strumenti", "tool.pan", "Muovi tela", "✋", remote.RunPanTool, "Sposta la vista del piano.", remote.CanPanTool, remote.IsPanToolActive);
            Add("Strumenti", "tool.line", "Linea", "╱", remote.RunLineTool, "Disegna percorsi a nodi e curve.", remote.CanLineTool, remote.IsLineToolActive);
            Add("Strumenti", "tool.text", "Testo", "T", remote.RunTextTool, "Inserisce testo nel progetto.", remote.CanTextTool, remote.IsTextToolActive);
            Add("Strumenti", "tool.scissor", "Forbici", "✂", remote.RunScissorTool, "Rifila il tratto evidenziato fino alle intersezioni.", remote.CanScissorTool, remote.IsScissorToolActive);
            Add("Strumenti", "tool.nodes", "Nodi", "◆", remote.RunNodesTool, "Modifica nodi e maniglie Bézier.", remote.CanNodesTool, remote.IsNodesToolActive);
            Add("Strumenti", "tool.measure", "Misura", "↔", remote.RunMeasureTool, "Misura liberamente tra due punti.", remote.CanMeasureTool, remote.IsMeasureToolActive);
            // Unlike the other tools, the execute action here is a MainWindow method passed
            // directly rather than a builder Run method. The enabled and active checks still come
            // from the builder.
            Add("Strumenti", "tool.measure.auto", "Quota linea", "▰", StartAutomaticLineMeasurementTool, "Rileva e quota automaticamente una linea.", remote.CanLineMeasureTool, remote.IsLineMeasureToolActive);
            // Like automatic line measurement, this passes a MainWindow method directly as the
            // action. It is the only entry in Strumenti that carries a feature, ConstructionCad.
            Add("Strumenti", "tool.measure.angle", "Quota angolo", "∠", StartDirectAngleMeasurementTool, "Quota angolare con tre punti.", remote.CanAngleMeasureTool, remote.IsAngleMeasureToolActive, feature: ProductFeature.ConstructionCad);

            // Each shape entry has both an enabled and an active predicate, in the same way as the
            // tools. From the triangle onward the description is an empty string.
            Add("Forme", "shape.rectangle", "Rettangolo", "▭", remote.RunRectangleTool, "Disegna un rettangolo.", remote.CanRectangleTool, remote.IsRectangleToolActive);
            Add("Forme", "shape.circle", "Cerchio", "○", remote.RunCircleTool, "Disegna un cerchio.", remote.CanCircleTool, remote.IsCircleToolActive);
            Add("Forme", "shape.ellipse", "Ellisse", "⬭", remote.RunEllipseTool, "Disegna un'ellisse.", remote.CanEllipseTool, remote.IsEllipseToolActive);
            Add("Forme", "shape.triangle", "Triangolo", "△", remote.RunTriangleTool, "", remote.CanTriangleTool, remote.IsTriangleToolActive);
            Add("Forme", "shape.pentagon", "Pentagono", "⬟", remote.RunPentagonTool, "", remote.CanPentagonTool, remote.IsPentagonToolActive);
            Add("Forme", "shape.hexagon", "Esagono", "⬡", remote.RunHexagonTool, "", remote.CanHexagonTool, remote.IsHexagonToolActive);
            Add("Forme", "shape.octagon", "Ottagono", "⯃", remote.RunOctagonTool, "", remote.CanOctagonTool, remote.IsOctagonToolActive);
            Add("Forme", "shape.decagon", "Decagono", "⬡", remote.RunDecagonTool, "", remote.CanDecagonTool, remote.IsDecagonToolActive);
            Add("Forme", "shape.star", "Stella", "★", remote.RunStarTool, "", remote.CanStarTool, remote.IsStarToolActive);
            Add("Forme", "shape.double-star", "Doppia stella", "✷", remote.RunDoubleStarTool, "", remote.CanDoubleStarTool, remote.IsDoubleStarToolActive);

            // From here on, most entries pass null for the active callback and supply only an
            // enabled check. Only a few later entries, such as zoom 100%, snap, camera overlay,
            // point move and the jog step presets, pass an active predicate.
            Add("Modifica", "edit.undo", "Annulla", "↶", remote.RunUndo, "", remote.CanUndo, null);
            Add("Modifica", "edit.redo", "Ripristina", "↷", remote.RunRedo, "", remote.CanRedo, null);
            Add("Modifica", "edit.select-all", "Seleziona tutto", "▣", remote.RunSelectAll, "", remote.CanSelectAll, null);
            Add("Modifica", "edit.deselect-all", "Deseleziona tutto", "×", remote.RunDeselectAll, "", remote.CanDeselectAll, null);
            Add("Modifica", "edit.copy", "Copia", "⧉", remote.RunCopy, "", remote.CanCopy, null);
            Add("Modifica", "edit.paste", "Incolla", "▣", remote.RunPaste, "", remote.CanPaste, null);
            Add("Modifica", "edit.duplicate", "Duplica", "⧉+", remote.RunDuplicate, "", remote.CanDuplicate, null);
            Add("Modifica", "edit.group", "Raggruppa", "▣", remote.RunGroup, "", remote.CanGroup, null);
            Add("Modifica", "edit.ungroup", "Separa gruppo", "▦", remote.RunUngroup, "", remote.CanUngroup, null);
            // Delete is marked destructive but, unlike layer deletion and new project, it does not
            // set confirm.
            Add("Modifica", "edit.delete", "Elimina", "⌫", remote.RunDelete, "", remote.CanDelete, null, destructive: true);
            Add("Modifica", "edit.forward", "Porta avanti", "⇧", remote.RunBringForward, "", remote.CanBringForward, null);
            Add("Modifica", "edit.backward", "Porta indietro", "⇩", remote.RunSendBackward, "", remote.CanSendBackward, null);

            // Each node command has its own enabled check on the builder. The flags for the Nodes
            // tool, single selection and selected node count are available to those checks through
            // the builder's fields.
            Add("Nodi", "nodes.close", "Chiudi percorso", "⬡", remote.RunClosePath, "", remote.CanClosePath, null);
            Add("Nodi", "nodes.open", "Apri percorso", "⌁", remote.RunOpenPath, "", remote.CanOpenPath, null);
            // Splitting needs a selected node. Joining needs the Nodes tool and two selected paths.
            Add("Nodi", "nodes.split", "Spezza al nodo", "⋮", remote.RunSplitAtNode, "", remote.CanSplitAtNode, null);
            Add("Nodi", "nodes.join", "Unisci percorsi", "⌢", remote.RunJoinPaths, "", remote.CanJoinPaths, null);
            Add("Nodi", "nodes.reverse", "Inverti percorso", "⇄", remote.RunReversePath, "", remote.CanReversePath, null);
            Add("Nodi", "nodes.simplify", "Semplifica", "⌇", remote.RunSimplifyPath, "", remote.CanSimplifyPath, null);
            Add("Nodi", "nodes.bezier", "Converti Bézier", "∿", remote.RunConvertToBezier, "", remote.CanConvertToBezier, null);
            Add("Nodi", "nodes.flatten", "Appiattisci curve", "⌒", remote.RunFlattenCurves, "", remote.CanFlattenCurves, null);
            Add("Nodi", "nodes.corner", "Nodo angolo", "◆", remote.RunSetNodesCorner, "", remote.CanSetNodesCorner, null);
            Add("Nodi", "nodes.smooth", "Nodo morbido", "●", remote.RunSetNodesSmooth, "", remote.CanSetNodesSmooth, null);
            Add("Nodi", "nodes.symmetric", "Nodo simmetrico", "↔", remote.RunSetNodesSymmetric, "", remote.CanSetNodesSymmetric, null);
            // Node alignment and distribution use their own ids, nodes.align-h and
            // nodes.distribute-h. They stay separate from the object arrangement commands even
            // where the labels match.
            Add("Nodi", "nodes.align-h", "Allinea orizz.", "═", remote.RunAlignNodesHorizontal, "", remote.CanAlignNodesHorizontal, null);
            Add("Nodi", "nodes.align-v", "Allinea vert.", "║", remote.RunAlignNodesVertical, "", remote.CanAlignNodesVertical, null);
            Add("Nodi", "nodes.distribute-h", "Distribuisci orizz.", "⫷", remote.RunDistributeNodesHorizontal, "", remote.CanDistributeNodesHorizontal, null);
            Add("Nodi", "nodes.distribute-v", "Distribuisci vert.", "≡", remote.RunDistributeNodesVertical, "", remote.CanDistributeNodesVertical, null);
            Add("Nodi", "nodes.straighten", "Raddrizza", "━", remote.RunStraightenNodes, "", remote.CanStraightenNodes, null);
            Add("Nodi", "nodes.weld", "Salda nodi", "●●", remote.RunWeldNodes, "", remote.CanWeldNodes, null);
            // This is the only node command that carries a feature, FourWaySymmetry. Removing the
            // feature argument changes only what is passed to AddCommand, not the enabled check.
            Add("Nodi", "nodes.symmetry4", "Simmetria ×4", "✥", remote.RunFourWaySymmetry, "", remote.CanFourWaySymmetry, null, feature: ProductFeature.FourWaySymmetry);
            // Node deletion is marked destructive without confirm, like object deletion.
            Add("Nodi", "nodes.delete", "Elimina nodo", "×", remote.RunDeleteNode, "", remote.CanDeleteNode, null, destructive: true);

            // The object arrangement commands follow, each with its own builder Run and Can pair
            // and no active state.
            Add("Disponi", "arrange.align-left", "Allinea sinistra", "▏", remote.RunAlignLeft, "", remote.CanAlignLeft, null);
            Add("Disponi", "arrange.align-center-h", "Centra orizz.", "↔", remote.RunAlignCenterHorizontal, "", remote.CanAlignCenterHorizontal, null);
            Add("Disponi", "arrange.align-right", "Allinea destra", "▕", remote.RunAlignRight, "", remote.CanAlignRight, null);
            Add("Disponi", "arrange.align-top", "Allinea alto", "▔", remote.RunAlignTop, "", remote.CanAlignTop, null);
            Add("Disponi", "arrange.align-center-v", "Centra vert.", "↕", remote.RunAlignCenterVertical, "", remote.CanAlignCenterVertical, null);
            Add("Disponi", "arrange.align-bottom", "Allinea basso", "▁", remote.RunAlignBottom, "", remote.CanAlignBottom, null);
            Add("Disponi", "arrange.distribute-h", "Distribuisci orizz.", "⫷", remote.RunDistributeHorizontal, "", remote.CanDistributeHorizontal, null);
            Add("Disponi", "arrange.distribute-v", "Distribuisci vert.", "≡", remote.RunDistributeVertical, "", remote.CanDistributeVertical, null);
            Add("Disponi", "arrange.mirror-h", "Specchia orizz.", "⇋", remote.RunMirrorHorizontal, "", remote.CanMirrorHorizontal, null);
            Add("Disponi", "arrange.mirror-v", "Specchia vert.", "⇅", remote.RunMirrorVertical, "", remote.CanMirrorVertical, null);
            Add("Disponi", "arrange.mirror-copy-h", "Copia specchio H", "⇋+", remote.RunMirrorCopyHorizontal, "", remote.CanMirrorCopyHorizontal, null);
            Add("Disponi", "arrange.mirror-copy-v", "Copia specchio V", "⇅+", remote.RunMirrorCopyVertical, "", remote.CanMirrorCopyVertical, null);
            // Auto nesting is the only arrangement entry tied to a feature, Nesting.
            Add("Disponi", "arrange.nest", "Nesting automatico", "▦", remote.RunAutoNest, "", remote.CanAutoNest, null, feature: ProductFeature.Nesting);
            // The three array kinds and the repeat command are separate ids. Repeat has its own
            // enabled check, CanRepeatArray.
            Add("Disponi", "arrange.array-linear", "Array lineare", "•••", remote.RunLinearArray, "", remote.CanLinearArray, null);
            Add("Disponi", "arrange.array-circular", "Array circolare", "◌", remote.RunCircularArray, "", remote.CanCircularArray, null);
            Add("Disponi", "arrange.array-grid", "Array griglia", "▦", remote.RunGridArray, "", remote.CanGridArray, null);
            Add("Disponi", "arrange.repeat", "Ripeti array", "↻", remote.RunRepeatArray, "", remote.CanRepeatArray, null);

            // Production entries up to the explode command carry no feature. The cut pattern, cut
            // order, tabs and perforation entries all pass AdvancedCam.
            Add("Produzione", "production.offset", "Offset contorno", "◎", remote.RunOffsetContour, "", remote.CanOffsetContour, null);
            Add("Produzione", "production.boolean", "Booleane", "◒", remote.RunBooleanOperations, "", remote.CanBooleanOperations, null);
            Add("Produzione", "production.weld", "Forma composta", "⚯", remote.RunWeldShapes, "", remote.CanWeldShapes, null);
            Add("Produzione", "production.explode", "Separa tracciati", "✣", remote.RunExplodeShapes, "", remote.CanExplodeShapes, null);
            Add("Produzione", "production.cut-pattern", "Ponticelli / tratteggio", "┄", remote.RunCutPattern, "", remote.CanCutPattern, null, feature: ProductFeature.AdvancedCam);
            Add("Produzione", "production.cut-order", "Ordine di taglio", "①", remote.RunCutOrder, "", remote.CanCutOrder, null, feature: ProductFeature.AdvancedCam);
            Add("Produzione", "production.tabs", "Ponticelli", "⌒", remote.RunCutTabs, "", remote.CanCutTabs, null, feature: ProductFeature.AdvancedCam);
            Add("Produzione", "production.perforation", "Perforazione", "┈", remote.RunPerforation, "", remote.CanPerforation, null, feature: ProductFeature.AdvancedCam);
            Add("Produzione", "production.thickness", "Adatta spessore", "↔", remote.RunThicknessAdapter, "", remote.CanThicknessAdapter, null, feature: ProductFeature.MaterialThicknessAdapter);
            Add("Produzione", "production.assembly", "Montaggio 3D", "◫", remote.RunAssembly3D, "", remote.CanAssembly3D, null, feature: ProductFeature.Assembly3D);
            // The generators entry is left out of the list entirely when no generator feature is
            // available at build time. Other feature-gated entries are always added and only pass
            // their feature along, so the length of the list can change between calls.
            if (IsAnyGeneratorFeatureAvailable())
            {
                // No single feature is passed here; the availability test above takes its place.
                Add("Produzione", "production.generators", "Generatori", "✦", remote.RunGenerators, "", remote.CanGenerators, null);
            }

            // Fit to view passes null for enabled, while the zoom entries below pass a lambda that
            // always returns true. These are two different values handed to AddCommand.
            Add("Vista", "view.fit", "Adatta alla vista", "⛶", remote.RunFitToView, "", null, null);
            Add("Vista", "view.zoom-in", "Zoom +", "+", remote.RunZoomIn, "", () => true, null);
            Add("Vista", "view.zoom-out", "Zoom −", "−", remote.RunZoomOut, "", () => true, null);
            // Zoom 100% is the only view zoom entry with an active predicate, IsResetZoomActive.
            Add("Vista", "view.zoom-100", "Zoom 100%", "1:1", remote.RunResetZoom, "", () => true, remote.IsResetZoomActive);
            Add("Vista", "view.snap", "Snap CAD", "⌗", remote.RunSnapToggle, "", remote.CanSnapToggle, remote.IsSnapToggleActive);
            // The camera overlay and refresh entries pass CameraCalibration. The detect, center
            // and repeat entries pass CameraVision instead.
            Add("Vista", "view.camera-overlay", "Overlay camera", "◉", remote.RunCameraOverlay, "", remote.CanCameraOverlay, remote.IsCameraOverlayActive, feature: ProductFeature.CameraCalibration);
            Add("Vista", "view.camera-refresh", "Aggiorna camera", "↻", remote.RunCameraRefresh, "", remote.CanCameraRefresh, null, feature: ProductFeature.CameraCalibration);
            Add("Vista", "view.camera-detect", "Rileva oggetti", "⌾", remote.RunCameraDetect, "", remote.CanCameraDetect, null, feature: ProductFeature.CameraVision);
            Add("Vista", "view.camera-center", "Centra su oggetto", "⊙", remote.RunCameraCenter, "", remote.CanCameraCenter, null, feature: ProductFeature.CameraVision);
            Add("Vista", "view.camera-repeat", "Ripeti su oggetti", "⧉", remote.RunCameraRepeat, "", remote.CanCameraRepeat, null, feature: ProductFeature.CameraVision);

            // Layer commands have enabled checks only. Of the four, only deletion is marked
            // destructive.
            Add("Layer", "layer.add", "Nuovo layer", "+", remote.RunAddLayer, "", remote.CanAddLayer, null);
            Add("Layer", "layer.duplicate", "Duplica layer", "⧉", remote.RunDuplicateLayer, "", remote.CanDuplicateLayer, null);
            // Layer deletion is marked destructive and needs confirmation.
            Add("Layer", "layer.delete", "Elimina layer", "×", remote.RunDeleteLayer, "", remote.CanDeleteLayer, null, destructive: true, confirm: true);
            Add("Layer", "layer.show-all", "Mostra tutti", "◉", remote.RunShowAllLayers, "", remote.CanShowAllLayers, null);

            // A new project discards the current one, so it is marked destructive and needs
            // confirmation. Open is not marked destructive.
            Add("Progetto", "project.new", "Nuovo progetto", "＋", remote.RunNewProject, "", remote.CanNewProject, null, destructive: true, confirm: true);
            // Save and save-as both pass SaveProject. Open, settings and new project carry no
            // feature.
            Add("Progetto", "project.open", "Apri progetto", "▣", remote.RunOpenProject, "", remote.CanOpenProject, null);
            Add("Progetto", "project.save", "Salva", "▤", remote.RunSaveProject, "", remote.CanSaveProject, null, feature: ProductFeature.SaveProject);
            Add("Progetto", "project.save-as", "Salva con nome", "▤+", remote.RunSaveProjectAs, "", remote.CanSaveProjectAs, null, feature: ProductFeature.SaveProject);
            Add("Progetto", "project.import", "Importa file", "⇣", remote.RunImportFile, "", remote.CanImportFile, null, feature: ProductFeature.ProjectImport);
            Add("Progetto", "project.export", "Esporta", "⇡", remote.RunExportProject, "", remote.CanExportProject, null, feature: ProductFeature.ExportProject);
            Add("Progetto", "project.materials", "Materiali", "▧", remote.RunMaterials, "", remote.CanMaterials, null, feature: ProductFeature.MaterialLibrary);
            Add("Progetto", "project.settings", "Impostazioni", "⚙", remote.RunSettings, "", remote.CanSettings, null);
            Add("Progetto", "project.machine", "Profili macchina", "▰", remote.RunMachineProfiles, "", remote.CanMachineProfiles, null, feature: ProductFeature.MachineProfiles);
            Add("Progetto", "project.console", "Console GRBL", ">_", remote.RunGrblConsole, "", remote.CanGrblConsole, null, feature: ProductFeature.GrblConsole);

            // Laser preview carries no feature, while simulation passes JobSimulation.
            Add("Laser", "laser.preview", "Aggiorna anteprima", "↻", remote.RunLaserPreview, "", remote.CanLaserPreview, null);
            Add("Laser", "laser.simulation", "Simulazione", "▶", remote.RunJobSimulation, "", remote.CanJobSimulation, null, feature: ProductFeature.JobSimulation);
            // The frame test sets confirm without destructive. The time calibration, homing and
            // go-to-zero entries do the same.
            Add("Laser", "laser.frame", "Test cornice", "□", remote.RunFrameTest, "", remote.CanFrameTest, null, confirm: true, feature: ProductFeature.LaserOutput);
            Add("Laser", "laser.refresh-ports", "Aggiorna porte", "⌁", remote.RunRefreshPorts, "", remote.CanRefreshPorts, null);
            Add("Laser", "laser.export", "Esporta G-code", "⇡", remote.RunExportGCode, "", remote.CanExportGCode, null, feature: ProductFeature.ExportGCode);
            Add("Laser", "laser.calibrate-time", "Calibra tempo", "◷", remote.RunCalibrateTime, "", remote.CanCalibrateTime, null, confirm: true, feature: ProductFeature.TimeCalibration);
            // Point move is the only motion entry with an active predicate. Every motion entry
            // passes MachineMovement.
            Add("Laser", "laser.point-move", "Punta e vai", "⌖", remote.RunPointMove, "", remote.CanPointMove, remote.IsPointMoveActive, feature: ProductFeature.MachineMovement);
            // The jog entries are added in the order up, left, homing, zero, right, down.
            // Reordering these calls changes their order in the list.
            Add("Laser", "laser.jog.up", "Jog Y+", "▲", remote.RunJogUp, "", remote.CanJogUp, null, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.jog.left", "Jog X−", "◀", remote.RunJogLeft, "", remote.CanJogLeft, null, feature: ProductFeature.MachineMovement);
            // Homing and going to X0 Y0 ask for confirmation, while the four single-direction jogs
            // do not.
            Add("Laser", "laser.homing", "Homing macchina", "⌂", remote.RunHoming, "", remote.CanHoming, null, confirm: true, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.jog.zero", "Vai a X0 Y0", "X0", remote.RunGoToZero, "", remote.CanGoToZero, null, confirm: true, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.jog.right", "Jog X+", "▶", remote.RunJogRight, "", remote.CanJogRight, null, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.jog.down", "Jog Y−", "▼", remote.RunJogDown, "", remote.CanJogDown, null, feature: ProductFeature.MachineMovement);
            // Step presets write the desktop jog step box, so both sides show the same step.
            Add("Laser", "laser.step.01", "Passo 0,1 mm", "0,1", remote.RunJogStepPoint1, "", remote.CanJogStepPoint1, remote.IsJogStepPoint1Active);
            // Each step preset pairs a setter with an active check, so the preset that matches the
            // current step can report itself active. None of the presets carries a feature.
            Add("Laser", "laser.step.1", "Passo 1 mm", "1", remote.RunJogStep1, "", remote.CanJogStep1, remote.IsJogStep1Active);
            Add("Laser", "laser.step.10", "Passo 10 mm", "10", remote.RunJogStep10, "", remote.CanJogStep10, remote.IsJogStep10Active);
            Add("Laser", "laser.step.50", "Passo 50 mm", "50", remote.RunJogStep50, "", remote.CanJogStep50, remote.IsJogStep50Active);
            // Custom G-code sits in the Laser category but passes AdvancedCam, the same feature as
            // the cut options under Produzione.
            Add("Laser", "laser.custom-gcode", "G-code personalizzato", "{ }", remote.RunCustomGCode, "", remote.CanCustomGCode, null, feature: ProductFeature.AdvancedCam);
            // Laser tests pass their own feature, LaserTests, and are the last entry this method
            // adds before the extended ones.
            Add("Laser", "laser.tests", "Test laser", "▦", remote.RunLaserTests, "", remote.CanLaserTests, null, feature: ProductFeature.LaserTests);

            // The extended step receives the same list and appends to it, so its commands always
            // follow the Laser entries. It gets idle, machineIdle and the three selection flags,
            // but not nodeTool or selectedNodeCount.
            AppendMobileRemoteExtendedCommandDefinitions(commands, idle, machineIdle, hasSelection, hasTwoSelections, hasSingleSelection);
            // The returned list includes both the entries added here and those appended by the
            // extended step.
            return commands;
        }
    }
}
