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
        /// Builds the full command catalogue for the phone remote in one pass. Commands appear in
        /// the list in the order of the Add calls below, grouped by the first argument. Commands
        /// with a feature argument require that licensed feature.
        /// </summary>
        private List<MobileRemoteCommandDefinition> BuildMobileRemoteCommandDefinitions()
        {
            // The flags below are evaluated once, when the list is built. The lambdas capture
            // these local copies, so a catalogue built during a job keeps treating the machine as
            // busy until it is rebuilt. Lambdas that read fields such as _currentTool or
            // _selectedItems directly see the live value each time they run.
            bool idle = !_mainLaserJobRunning;
            // An automatic homing attempt also counts as busy. Commands that move the head or
            // replace the project are gated on this stricter flag rather than on idle.
            bool machineIdle = idle && !_automaticHomingAttemptInProgress;
            bool hasSelection = _selectedItems.Count > 0;
            bool hasTwoSelections = _selectedItems.Count >= 2;
            // Requires both a count of exactly one and a non-null _selectedItem. The collection
            // and the single-item field are checked separately.
            bool hasSingleSelection = _selectedItems.Count == 1 && _selectedItem != null;
            // Node commands need the Nodes tool and exactly one selected object, because they act
            // on that object's path.
            bool nodeTool = _currentTool == WorkspaceTool.Nodes && hasSingleSelection;
            int selectedNodeCount = _selectedNodeIndices.Count;
            var commands = new List<MobileRemoteCommandDefinition>();
            var remote = new xl { jls = this, commands = commands, idle = idle, machineIdle = machineIdle, hasSelection = hasSelection, hasTwoSelections = hasTwoSelections, hasSingleSelection = hasSingleSelection, nodeTool = nodeTool, selectedNodeCount = selectedNodeCount };
            // destructive marks the command as dangerous; confirm asks the phone to hold it.
            void Add(string category, string id, string label, string icon, Action execute, string description, Func<bool> enabled, Func<bool> active, bool destructive = false, bool confirm = false, ProductFeature? feature = null) =>
                remote.jlt(category, id, label, icon, execute, description, enabled, active, destructive, confirm, feature);

            // In the tool entries, the first check compares against the current tool and the
            // second decides availability. Most tools are always available, whatever the machine
            // state.
            Add("Strumenti", "tool.select", "Selezione", "⌖", () => ActivateManualPrimaryTool(WorkspaceTool.Select), "Seleziona e trasforma oggetti.", () => _currentTool == WorkspaceTool.Select, () => true);
            Add("Strumenti", "tool.pan", "Muovi tela", "✋", () => ActivateManualPrimaryTool(WorkspaceTool.Pan), "Sposta la vista del piano.", () => _currentTool == WorkspaceTool.Pan, () => true);
            Add("Strumenti", "tool.line", "Linea", "╱", () => ActivateManualPrimaryTool(WorkspaceTool.Line), "Disegna percorsi a nodi e curve.", () => _currentTool == WorkspaceTool.Line, () => true);
            // Text entry is available while idle, or when the Text tool is already current, so it
            // stays reachable during a job only if it was already chosen.
            Add("Strumenti", "tool.text", "Testo", "T", () => StartCanvasTextEntryTool(), "Inserisce testo nel progetto.", () => _currentTool == WorkspaceTool.Text, () => idle || _currentTool == WorkspaceTool.Text);
            Add("Strumenti", "tool.scissor", "Forbici", "✂", () => ActivateManualPrimaryTool(WorkspaceTool.Scissor), "Rifila il tratto evidenziato fino alle intersezioni.", () => _currentTool == WorkspaceTool.Scissor, () => true);
            Add("Strumenti", "tool.nodes", "Nodi", "◆", () => ActivateManualPrimaryTool(WorkspaceTool.Nodes), "Modifica nodi e maniglie Bézier.", () => _currentTool == WorkspaceTool.Nodes, () => true);
            Add("Strumenti", "tool.measure", "Misura", "↔", () => ActivateManualPrimaryTool(WorkspaceTool.Measure), "Misura liberamente tra due punti.", () => _currentTool == WorkspaceTool.Measure, () => true);
            // Automatic line measurement needs something selected to detect a line on.
            Add("Strumenti", "tool.measure.auto", "Quota linea", "▰", StartAutomaticLineMeasurementTool, "Rileva e quota automaticamente una linea.", () => _currentTool == WorkspaceTool.MeasureAuto, () => hasSelection);
            Add("Strumenti", "tool.measure.angle", "Quota angolo", "∠", StartDirectAngleMeasurementTool, "Quota angolare con tre punti.", () => _currentTool == WorkspaceTool.MeasureAngle, () => true, feature: ProductFeature.ConstructionCad);

            Add("Forme", "shape.rectangle", "Rettangolo", "▭", () => BeginCreateShape(ShapeType.Rectangle), "Disegna un rettangolo.", () => _currentTool == WorkspaceTool.Rectangle, () => true);
            Add("Forme", "shape.circle", "Cerchio", "○", () => BeginCreateShape(ShapeType.Circle), "Disegna un cerchio.", () => _currentTool == WorkspaceTool.Circle, () => true);
            Add("Forme", "shape.ellipse", "Ellisse", "⬭", () => BeginCreateShape(ShapeType.Ellipse), "Disegna un'ellisse.", () => _currentTool == WorkspaceTool.Ellipse, () => true);
            Add("Forme", "shape.triangle", "Triangolo", "△", () => BeginCreateShape(ShapeType.Triangle), "", () => _currentTool == WorkspaceTool.Triangle, () => true);
            Add("Forme", "shape.pentagon", "Pentagono", "⬟", () => BeginCreateShape(ShapeType.Pentagon), "", () => _currentTool == WorkspaceTool.Pentagon, () => true);
            Add("Forme", "shape.hexagon", "Esagono", "⬡", () => BeginCreateShape(ShapeType.Hexagon), "", () => _currentTool == WorkspaceTool.Hexagon, () => true);
            Add("Forme", "shape.octagon", "Ottagono", "⯃", () => BeginCreateShape(ShapeType.Octagon), "", () => _currentTool == WorkspaceTool.Octagon, () => true);
            Add("Forme", "shape.decagon", "Decagono", "⬡", () => BeginCreateShape(ShapeType.Decagon), "", () => _currentTool == WorkspaceTool.Decagon, () => true);
            Add("Forme", "shape.star", "Stella", "★", () => BeginCreateShape(ShapeType.Star), "", () => _currentTool == WorkspaceTool.Star, () => true);
            Add("Forme", "shape.double-star", "Doppia stella", "✷", () => BeginCreateShape(ShapeType.DoubleStar), "", () => _currentTool == WorkspaceTool.DoubleStar, () => true);

            Add("Modifica", "edit.undo", "Annulla", "↶", () => Undo(false), "", () => CanUndoCanvasChange(), null);
            Add("Modifica", "edit.redo", "Ripristina", "↷", () => Redo(false), "", () => CanRedoCanvasChange(), null);
            Add("Modifica", "edit.select-all", "Seleziona tutto", "▣", () => SelectAllObjects(), "", () => _objects.Count > 0, null);
            Add("Modifica", "edit.deselect-all", "Deseleziona tutto", "×", () => ClearSelection(), "", () => hasSelection, null);
            Add("Modifica", "edit.copy", "Copia", "⧉", () => CopySelectedObjects(), "", () => hasSelection, null);
            Add("Modifica", "edit.paste", "Incolla", "▣", () => PasteObjects(false), "", () => _objectClipboard.Count > 0, null);
            Add("Modifica", "edit.duplicate", "Duplica", "⧉+", () => DuplicateSelectedObjects(), "", () => hasSelection, null);
            Add("Modifica", "edit.group", "Raggruppa", "▣", () => GroupSelectedObjects(), "", () => hasTwoSelections, null);
            Add("Modifica", "edit.ungroup", "Separa gruppo", "▦", () => UngroupSelectedObjects(), "", () => EditingObject is GroupCanvasObject, null);
            Add("Modifica", "edit.delete", "Elimina", "⌫", () => DeleteSelectedObject(), "", () => hasSelection, null, destructive: true);
            // Z-order moves check only the collection count, not _selectedItem as
            // hasSingleSelection does.
            Add("Modifica", "edit.forward", "Porta avanti", "⇧", () => MoveSelectedZOrder(1), "", () => _selectedItems.Count == 1, null);
            Add("Modifica", "edit.backward", "Porta indietro", "⇩", () => MoveSelectedZOrder(-1), "", () => _selectedItems.Count == 1, null);

            Add("Nodi", "nodes.close", "Chiudi percorso", "⬡", () => CloseSelectedNodePath(), "", () => nodeTool, null);
            Add("Nodi", "nodes.open", "Apri percorso", "⌁", () => OpenSelectedNodePath(), "", () => nodeTool, null);
            // Splitting needs exactly one node as the split point. Joining below needs at least
            // two.
            Add("Nodi", "nodes.split", "Spezza al nodo", "⋮", () => SplitSelectedPathAtNode(), "", () => nodeTool && selectedNodeCount == 1, null);
            Add("Nodi", "nodes.join", "Unisci percorsi", "⌢", () => ConnectSelectedNodes(), "", () => nodeTool && selectedNodeCount > 1, null);
            Add("Nodi", "nodes.reverse", "Inverti percorso", "⇄", () => ReverseSelectedNodePath(), "", () => nodeTool, null);
            Add("Nodi", "nodes.simplify", "Semplifica", "⌇", () => SimplifySelectedNodePath(), "", () => nodeTool, null);
            Add("Nodi", "nodes.bezier", "Converti Bézier", "∿", () => ConvertSelectedNodePathToBezier(), "", () => nodeTool, null);
            Add("Nodi", "nodes.flatten", "Appiattisci curve", "⌒", () => FlattenSelectedNodePathCurves(), "", () => nodeTool, null);
            Add("Nodi", "nodes.corner", "Nodo angolo", "◆", () => SetNodeTypeOnSelectedNodes(BezierNodeType.Corner), "", () => nodeTool, null);
            Add("Nodi", "nodes.smooth", "Nodo morbido", "●", () => SetNodeTypeOnSelectedNodes(BezierNodeType.Smooth), "", () => nodeTool, null);
            Add("Nodi", "nodes.symmetric", "Nodo simmetrico", "↔", () => SetNodeTypeOnSelectedNodes(BezierNodeType.Symmetric), "", () => nodeTool, null);
            // Alignment needs two or more nodes, because a single node has nothing to line up
            // with.
            Add("Nodi", "nodes.align-h", "Allinea orizz.", "═", () => AlignSelectedNodesHorizontal(), "", () => nodeTool && selectedNodeCount >= 2, null);
            Add("Nodi", "nodes.align-v", "Allinea vert.", "║", () => AlignSelectedNodesVertical(), "", () => nodeTool && selectedNodeCount >= 2, null);
            // Distribution needs at least three nodes. The outer two stay fixed and only the ones
            // between them are spaced, so with two there is nothing to move.
            Add("Nodi", "nodes.distribute-h", "Distribuisci orizz.", "⫷", () => DistributeSelectedNodesHorizontally(), "", () => nodeTool && selectedNodeCount >= 3, null);
            Add("Nodi", "nodes.distribute-v", "Distribuisci vert.", "≡", () => DistributeSelectedNodesVertically(), "", () => nodeTool && selectedNodeCount >= 3, null);
            Add("Nodi", "nodes.straighten", "Raddrizza", "━", () => StraightenSelectedNodePath(), "", () => nodeTool, null);
            Add("Nodi", "nodes.weld", "Salda nodi", "●●", () => WeldSelectedNodes(), "", () => nodeTool && selectedNodeCount >= 2, null);
            Add("Nodi", "nodes.symmetry4", "Simmetria ×4", "✥", () => ApplySymmetricNodePathCommand(), "", () => nodeTool, null, feature: ProductFeature.FourWaySymmetry);
            Add("Nodi", "nodes.delete", "Elimina nodo", "×", () => DeleteSelectedNode(), "", () => nodeTool && selectedNodeCount > 0, null, destructive: true);

            Add("Disponi", "arrange.align-left", "Allinea sinistra", "▏", () => AlignSelectedObjects(AlignmentKind.Left), "", () => hasTwoSelections, null);
            Add("Disponi", "arrange.align-center-h", "Centra orizz.", "↔", () => AlignSelectedObjects(AlignmentKind.CenterHorizontal), "", () => hasTwoSelections, null);
            Add("Disponi", "arrange.align-right", "Allinea destra", "▕", () => AlignSelectedObjects(AlignmentKind.Right), "", () => hasTwoSelections, null);
            Add("Disponi", "arrange.align-top", "Allinea alto", "▔", () => AlignSelectedObjects(AlignmentKind.Top), "", () => hasTwoSelections, null);
            Add("Disponi", "arrange.align-center-v", "Centra vert.", "↕", () => AlignSelectedObjects(AlignmentKind.CenterVertical), "", () => hasTwoSelections, null);
            Add("Disponi", "arrange.align-bottom", "Allinea basso", "▁", () => AlignSelectedObjects(AlignmentKind.Bottom), "", () => hasTwoSelections, null);
            // Needs at least three objects for the same reason as node distribution.
            Add("Disponi", "arrange.distribute-h", "Distribuisci orizz.", "⫷", () => DistributeSelectedObjects(DistributionDirection.Horizontal), "", () => _selectedItems.Count >= 3, null);
            Add("Disponi", "arrange.distribute-v", "Distribuisci vert.", "≡", () => DistributeSelectedObjects(DistributionDirection.Vertical), "", () => _selectedItems.Count >= 3, null);
            // Plain mirroring stays enabled with no selection as long as the canvas has objects.
            // The mirror-copy entries below need a selection.
            Add("Disponi", "arrange.mirror-h", "Specchia orizz.", "⇋", () => MirrorSelectedObjects(MirrorAxisRole.Horizontal, false), "", () => _selectedItems.Count > 0 || _objects.Count > 0, null);
            Add("Disponi", "arrange.mirror-v", "Specchia vert.", "⇅", () => MirrorSelectedObjects(MirrorAxisRole.Vertical, false), "", () => _selectedItems.Count > 0 || _objects.Count > 0, null);
            Add("Disponi", "arrange.mirror-copy-h", "Copia specchio H", "⇋+", () => MirrorSelectedObjects(MirrorAxisRole.Horizontal, true), "", () => _selectedItems.Count > 0, null);
            Add("Disponi", "arrange.mirror-copy-v", "Copia specchio V", "⇅+", () => MirrorSelectedObjects(MirrorAxisRole.Vertical, true), "", () => _selectedItems.Count > 0, null);
            Add("Disponi", "arrange.nest", "Nesting automatico", "▦", () => AutoNestSelectedObjects(), "", () => _selectedItems.Count >= 2, null, feature: ProductFeature.Nesting);
            Add("Disponi", "arrange.array-linear", "Array lineare", "•••", () => CreateObjectArray(CanvasObjectArrayMode.Linear), "", () => hasSelection, null);
            Add("Disponi", "arrange.array-circular", "Array circolare", "◌", () => CreateObjectArray(CanvasObjectArrayMode.Circular), "", () => hasSelection, null);
            Add("Disponi", "arrange.array-grid", "Array griglia", "▦", () => CreateObjectArray(CanvasObjectArrayMode.Grid), "", () => hasSelection, null);
            // Enabled only after an array has been made, since it repeats the last mode stored in
            // _lastObjectArrayMode.
            Add("Disponi", "arrange.repeat", "Ripeti array", "↻", () => RepeatLastObjectArray(), "", () => _lastObjectArrayMode != CanvasObjectArrayMode.None, null);

            Add("Produzione", "production.offset", "Offset contorno", "◎", () => OffsetSelectedClosedPath(), "", () => IsSingleClosedPath(), null);
            Add("Produzione", "production.boolean", "Booleane", "◒", () => ApplyBooleanOperation(), "", () => _selectedItems.Count >= 2, null);
            Add("Produzione", "production.weld", "Forma composta", "⚯", () => ApplyCompoundPathOperation(), "", () => _selectedItems.Count >= 2, null);
            Add("Produzione", "production.explode", "Separa tracciati", "✣", () => ExplodeSelectedSubpaths(), "", () => SelectedVectorPaths().Count > 0, null);
            Add("Produzione", "production.cut-pattern", "Ponticelli / tratteggio", "┄", () => CreateCutPathPattern(), "", () => _selectedItems.Count > 0, null, feature: ProductFeature.AdvancedCam);
            Add("Produzione", "production.cut-order", "Ordine di taglio", "①", () => OptimizeCutOrder(), "", () => _selectedItems.Count > 0 || _objects.Count > 0, null, feature: ProductFeature.AdvancedCam);
            // Tabs, perforation and thickness adapters all need at least one visible editable path
            // with a closed path to work on. The check walks the entries each time it runs and
            // stops at the first match.
            Add("Produzione", "production.tabs", "Ponticelli", "⌒", () => AddTabsAutomatically(), "", () => VisibleNodeEditablePathEntries().Any(entry => CountClosedPathsForTabs(entry.Path) > 0), null, feature: ProductFeature.AdvancedCam);
            Add("Produzione", "production.perforation", "Perforazione", "┈", () => AddPerforationMicroTabs(), "", () => VisibleNodeEditablePathEntries().Any(entry => CountClosedPathsForTabs(entry.Path) > 0), null, feature: ProductFeature.AdvancedCam);
            Add("Produzione", "production.thickness", "Adatta spessore", "↔", () => AddMaterialThicknessMicroJointAdapters(), "", () => VisibleNodeEditablePathEntries().Any(entry => CountClosedPathsForTabs(entry.Path) > 0), null, feature: ProductFeature.MaterialThicknessAdapter);
            Add("Produzione", "production.assembly", "Montaggio 3D", "◫", () => OpenVisibleLayerAssemblyView(), "", () => HasVisibleLayerData(), null, feature: ProductFeature.Assembly3D);
            // Without any generator feature, this command is left out of the catalogue entirely.
            // It is not listed as disabled.
            if (IsAnyGeneratorFeatureAvailable())
            {
                Add("Produzione", "production.generators", "Generatori", "✦", () => ExecuteDesignAssistantAiCommand(), "", () => DesignAssistantCanUseSelection() || HasDesignAssistantAiTarget(), null);
            }

            Add("Vista", "view.fit", "Adatta alla vista", "⛶", () => FitCanvasToView(), "", () => DesignAssistantHasWorkspaceGeometry(), null);
            Add("Vista", "view.zoom-in", "Zoom +", "+", () => ZoomIn(), "", () => true, null);
            Add("Vista", "view.zoom-out", "Zoom −", "−", () => ZoomOut(), "", () => true, null);
            Add("Vista", "view.zoom-100", "Zoom 100%", "1:1", () => SetCanvasZoom(1), "", () => true, () => AreSameZoom(_canvasZoom, 1));
            Add("Vista", "view.snap", "Snap CAD", "⌗", () => ToggleCadSnapping(), "", () => true, () => _cadSnapEnabled);
            Add("Vista", "view.camera-overlay", "Overlay camera", "◉", () => ToggleCameraOverlay(), "", () => _cameraOverlayEnabled, () => _cameraOverlayEnabled, feature: ProductFeature.CameraCalibration);
            Add("Vista", "view.camera-refresh", "Aggiorna camera", "↻", () => RefreshCameraCalibration(), "", () => true, null, feature: ProductFeature.CameraCalibration);
            // Camera vision commands work from either the live overlay or a captured frame, so
            // either one is enough.
            Add("Vista", "view.camera-detect", "Rileva oggetti", "⌾", () => DetectCameraObjects(), "", () => _cameraOverlayEnabled || _cameraCaptureFrame != null, null, feature: ProductFeature.CameraVision);
            Add("Vista", "view.camera-center", "Centra su oggetto", "⊙", () => CenterToolOnCameraObject(), "", () => _cameraOverlayEnabled || _cameraCaptureFrame != null, null, feature: ProductFeature.CameraVision);
            Add("Vista", "view.camera-repeat", "Ripeti su oggetti", "⧉", () => RepeatToolOnCameraObjects(), "", () => _cameraOverlayEnabled || _cameraCaptureFrame != null, null, feature: ProductFeature.CameraVision);

            Add("Layer", "layer.add", "Nuovo layer", "+", () => AddLayer(), "", () => true, null);
            Add("Layer", "layer.duplicate", "Duplica layer", "⧉", () => DuplicateLayer(), "", () => _selectedLayer != null, null);
            // Layer deletion is refused while only one layer exists, so the project always keeps
            // at least one. It is marked destructive and needs confirmation.
            Add("Layer", "layer.delete", "Elimina layer", "×", () => DeleteLayer(), "", () => _layers.Count > 1, null, destructive: true, confirm: true);
            // The existing click handlers are reused by passing this window as sender and a fresh
            // RoutedEventArgs with no routed event set.
            Add("Layer", "layer.show-all", "Mostra tutti", "◉", () => ShowAllLayers_Click(this, new RoutedEventArgs()), "", () => _layers.Count > 0, null);

            // A new project discards the current one, so it is marked destructive, needs
            // confirmation and waits for the machine to be idle. Open is gated the same way but is
            // not marked destructive.
            Add("Progetto", "project.new", "Nuovo progetto", "＋", () => NewProject_Click(this, new RoutedEventArgs()), "", () => machineIdle, null, destructive: true, confirm: true);
            Add("Progetto", "project.open", "Apri progetto", "▣", () => OpenProject_Click(this, new RoutedEventArgs()), "", () => machineIdle, null);
            // Save, export and import are not gated on machine state, so they remain available
            // during a job.
            Add("Progetto", "project.save", "Salva", "▤", () => SaveProject_Click(this, new RoutedEventArgs()), "", () => true, null, feature: ProductFeature.SaveProject);
            Add("Progetto", "project.save-as", "Salva con nome", "▤+", () => SaveProjectAs_Click(this, new RoutedEventArgs()), "", () => true, null, feature: ProductFeature.SaveProject);
            Add("Progetto", "project.import", "Importa file", "⇣", () => ImportDesignFile_Click(this, new RoutedEventArgs()), "", () => true, null, feature: ProductFeature.ProjectImport);
            Add("Progetto", "project.export", "Esporta", "⇡", () => ExportAllObjects_Click(this, new RoutedEventArgs()), "", () => true, null, feature: ProductFeature.ExportProject);
            Add("Progetto", "project.materials", "Materiali", "▧", () => ShowMaterialsLibrary_Click(this, new RoutedEventArgs()), "", () => true, null, feature: ProductFeature.MaterialLibrary);
            Add("Progetto", "project.settings", "Impostazioni", "⚙", () => ShowSettingsTool(), "", () => true, null);
            Add("Progetto", "project.machine", "Profili macchina", "▰", () => ShowMachineProfilesTool(), "", () => true, null, feature: ProductFeature.MachineProfiles);
            Add("Progetto", "project.console", "Console GRBL", ">_", () => ShowConsoleEditor(), "", () => true, null, feature: ProductFeature.GrblConsole);

            Add("Laser", "laser.preview", "Aggiorna anteprima", "↻", () => RefreshCamSimulation_Click(this, new RoutedEventArgs()), "", () => true, null);
            Add("Laser", "laser.simulation", "Simulazione", "▶", () => SimulateCamJob_Click(this, new RoutedEventArgs()), "", () => machineIdle, null, feature: ProductFeature.JobSimulation);
            // Frame test, time calibration, homing and go-to-zero move the machine. They ask for
            // confirmation but are not marked destructive, since they do not change the design.
            Add("Laser", "laser.frame", "Test cornice", "□", () => RunFrameJob(), "", () => machineIdle, null, confirm: true, feature: ProductFeature.LaserOutput);
            Add("Laser", "laser.refresh-ports", "Aggiorna porte", "⌁", () => RefreshSerialPorts(), "", () => machineIdle, null);
            Add("Laser", "laser.export", "Esporta G-code", "⇡", () => ExportGCode_Click(this, new RoutedEventArgs()), "", () => true, null, feature: ProductFeature.ExportGCode);
            Add("Laser", "laser.calibrate-time", "Calibra tempo", "◷", () => RunTimeCalibrationJob(), "", () => machineIdle, null, confirm: true, feature: ProductFeature.TimeCalibration);
            Add("Laser", "laser.point-move", "Punta e vai", "⌖", () => PointAndMove(), "", () => machineIdle, () => _pointAndMoveActive, feature: ProductFeature.MachineMovement);
            // The order of the jog, homing and zero entries below follows the Add calls, so
            // reordering them changes the order the remote receives them.
            Add("Laser", "laser.jog.up", "Jog Y+", "▲", () => Jog(0, 1), "", () => machineIdle, null, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.jog.left", "Jog X−", "◀", () => Jog(-1, 0), "", () => machineIdle, null, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.homing", "Homing macchina", "⌂", () => StartMachineHoming(manual: true), "", () => machineIdle, null, confirm: true, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.jog.zero", "Vai a X0 Y0", "X0", () => GoToZeroZero(), "", () => machineIdle, null, confirm: true, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.jog.right", "Jog X+", "▶", () => Jog(1, 0), "", () => machineIdle, null, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.jog.down", "Jog Y−", "▼", () => Jog(0, -1), "", () => machineIdle, null, feature: ProductFeature.MachineMovement);
            // Step presets stay available during a job because they only set _jogStepMm.
            // UpdateJogStepButtons keeps the desktop step buttons in step with a change made from
            // the phone. The match against each preset goes through AreSameZoom rather than ==,
            // the same helper used for the 100% zoom check.
            Add("Laser", "laser.step.01", "Passo 0,1 mm", "0,1", () => { _jogStepMm = 0.1; UpdateJogStepButtons(); }, "", () => true, () => AreSameZoom(_jogStepMm, 0.1));
            Add("Laser", "laser.step.1", "Passo 1 mm", "1", () => { _jogStepMm = 1; UpdateJogStepButtons(); }, "", () => true, () => AreSameZoom(_jogStepMm, 1));
            Add("Laser", "laser.step.10", "Passo 10 mm", "10", () => { _jogStepMm = 10; UpdateJogStepButtons(); }, "", () => true, () => AreSameZoom(_jogStepMm, 10));
            Add("Laser", "laser.step.50", "Passo 50 mm", "50", () => { _jogStepMm = 50; UpdateJogStepButtons(); }, "", () => true, () => AreSameZoom(_jogStepMm, 50));
            Add("Laser", "laser.custom-gcode", "G-code personalizzato", "{ }", () => ShowCustomGCodeDialog(), "", () => machineIdle, null, feature: ProductFeature.AdvancedCam);
            Add("Laser", "laser.tests", "Test laser", "▦", () => ShowLaserTestGeneratorDialog(), "", () => machineIdle, null, feature: ProductFeature.LaserTests);

            // Extended commands are added last and receive the same snapshot flags, so they see
            // the same state as the entries above.
            AppendMobileRemoteExtendedCommandDefinitions(commands, idle, machineIdle, hasSelection, hasTwoSelections, hasSingleSelection);
            return commands;
        }
    }
}
