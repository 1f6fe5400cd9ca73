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

            // Each entry passes the xl callbacks in the order execute, enabled, active. Tools are
            // enabled while idle and active while they are the current tool.
            Add("Strumenti", "tool.select", "Selezione", "⌖", remote.jlv, "Seleziona e trasforma oggetti.", remote.jlw, remote.jlx);
            Add("Strumenti", "tool.pan", "Muovi tela", "✋", remote.jly, "Sposta la vista del piano.", remote.jlz, remote.jma);
            Add("Strumenti", "tool.line", "Linea", "╱", remote.jmb, "Disegna percorsi a nodi e curve.", remote.jmc, remote.jmd);
            Add("Strumenti", "tool.text", "Testo", "T", remote.jme, "Inserisce testo nel progetto.", remote.jmf, remote.jmg);
            Add("Strumenti", "tool.scissor", "Forbici", "✂", remote.jmh, "Rifila il tratto evidenziato fino alle intersezioni.", remote.jmi, remote.jmj);
            Add("Strumenti", "tool.nodes", "Nodi", "◆", remote.jmk, "Modifica nodi e maniglie Bézier.", remote.jml, remote.jmm);
            Add("Strumenti", "tool.measure", "Misura", "↔", remote.jmn, "Misura liberamente tra due punti.", remote.jmo, remote.jmp);
            Add("Strumenti", "tool.measure.auto", "Quota linea", "▰", StartAutomaticLineMeasurementTool, "Rileva e quota automaticamente una linea.", remote.jmq, remote.jmr);
            Add("Strumenti", "tool.measure.angle", "Quota angolo", "∠", StartDirectAngleMeasurementTool, "Quota angolare con tre punti.", remote.jms, remote.jmt, feature: ProductFeature.ConstructionCad);

            Add("Forme", "shape.rectangle", "Rettangolo", "▭", remote.jmu, "Disegna un rettangolo.", remote.jmv, remote.jmw);
            Add("Forme", "shape.circle", "Cerchio", "○", remote.jmx, "Disegna un cerchio.", remote.jmy, remote.jmz);
            Add("Forme", "shape.ellipse", "Ellisse", "⬭", remote.jna, "Disegna un'ellisse.", remote.jnb, remote.jnc);
            Add("Forme", "shape.triangle", "Triangolo", "△", remote.jnd, "", remote.jne, remote.jnf);
            Add("Forme", "shape.pentagon", "Pentagono", "⬟", remote.jng, "", remote.jnh, remote.jni);
            Add("Forme", "shape.hexagon", "Esagono", "⬡", remote.jnj, "", remote.jnk, remote.jnl);
            Add("Forme", "shape.octagon", "Ottagono", "⯃", remote.jnm, "", remote.jnn, remote.jno);
            Add("Forme", "shape.decagon", "Decagono", "⬡", remote.jnp, "", remote.jnq, remote.jnr);
            Add("Forme", "shape.star", "Stella", "★", remote.jns, "", remote.jnt, remote.jnu);
            Add("Forme", "shape.double-star", "Doppia stella", "✷", remote.jnv, "", remote.jnw, remote.jnx);

            Add("Modifica", "edit.undo", "Annulla", "↶", remote.jny, "", remote.jnz, null);
            Add("Modifica", "edit.redo", "Ripristina", "↷", remote.joa, "", remote.joc, null);
            Add("Modifica", "edit.select-all", "Seleziona tutto", "▣", remote.jod, "", remote.joe, null);
            Add("Modifica", "edit.deselect-all", "Deseleziona tutto", "×", remote.jof, "", remote.jog, null);
            Add("Modifica", "edit.copy", "Copia", "⧉", remote.joh, "", remote.joi, null);
            Add("Modifica", "edit.paste", "Incolla", "▣", remote.joj, "", remote.jok, null);
            Add("Modifica", "edit.duplicate", "Duplica", "⧉+", remote.jol, "", remote.jom, null);
            Add("Modifica", "edit.group", "Raggruppa", "▣", remote.jon, "", remote.joo, null);
            Add("Modifica", "edit.ungroup", "Separa gruppo", "▦", remote.jop, "", remote.joq, null);
            Add("Modifica", "edit.delete", "Elimina", "⌫", remote.jor, "", remote.jos, null, destructive: true);
            Add("Modifica", "edit.forward", "Porta avanti", "⇧", remote.jot, "", remote.jou, null);
            Add("Modifica", "edit.backward", "Porta indietro", "⇩", remote.jov, "", remote.jow, null);

            Add("Nodi", "nodes.close", "Chiudi percorso", "⬡", remote.jox, "", remote.joy, null);
            Add("Nodi", "nodes.open", "Apri percorso", "⌁", remote.joz, "", remote.jpa, null);
            // Splitting needs a selected node. Joining needs the Nodes tool and two selected paths.
            Add("Nodi", "nodes.split", "Spezza al nodo", "⋮", remote.jpb, "", remote.jpc, null);
            Add("Nodi", "nodes.join", "Unisci percorsi", "⌢", remote.jpd, "", remote.jpe, null);
            Add("Nodi", "nodes.reverse", "Inverti percorso", "⇄", remote.jpf, "", remote.jpg, null);
            Add("Nodi", "nodes.simplify", "Semplifica", "⌇", remote.jph, "", remote.jpi, null);
            Add("Nodi", "nodes.bezier", "Converti Bézier", "∿", remote.jpj, "", remote.jpk, null);
            Add("Nodi", "nodes.flatten", "Appiattisci curve", "⌒", remote.jpl, "", remote.jpm, null);
            Add("Nodi", "nodes.corner", "Nodo angolo", "◆", remote.jpn, "", remote.jpo, null);
            Add("Nodi", "nodes.smooth", "Nodo morbido", "●", remote.jpp, "", remote.jpq, null);
            Add("Nodi", "nodes.symmetric", "Nodo simmetrico", "↔", remote.jpr, "", remote.jps, null);
            // Alignment needs two or more nodes, because a single node has nothing to line up
            // with.
            Add("Nodi", "nodes.align-h", "Allinea orizz.", "═", remote.jpt, "", remote.jpu, null);
            Add("Nodi", "nodes.align-v", "Allinea vert.", "║", remote.jpv, "", remote.jpw, null);
            // Distribution needs at least three nodes. The outer two stay fixed and only the ones
            // between them are spaced, so with two there is nothing to move.
            Add("Nodi", "nodes.distribute-h", "Distribuisci orizz.", "⫷", remote.jpx, "", remote.jpy, null);
            Add("Nodi", "nodes.distribute-v", "Distribuisci vert.", "≡", remote.jpz, "", remote.jqa, null);
            Add("Nodi", "nodes.straighten", "Raddrizza", "━", remote.jqb, "", remote.jqc, null);
            Add("Nodi", "nodes.weld", "Salda nodi", "●●", remote.jqd, "", remote.jqe, null);
            Add("Nodi", "nodes.symmetry4", "Simmetria ×4", "✥", remote.jqf, "", remote.jqg, null, feature: ProductFeature.FourWaySymmetry);
            Add("Nodi", "nodes.delete", "Elimina nodo", "×", remote.jqh, "", remote.jqi, null, destructive: true);

            Add("Disponi", "arrange.align-left", "Allinea sinistra", "▏", remote.jqj, "", remote.jqk, null);
            Add("Disponi", "arrange.align-center-h", "Centra orizz.", "↔", remote.jql, "", remote.jqm, null);
            Add("Disponi", "arrange.align-right", "Allinea destra", "▕", remote.jqn, "", remote.jqo, null);
            Add("Disponi", "arrange.align-top", "Allinea alto", "▔", remote.jqp, "", remote.jqq, null);
            Add("Disponi", "arrange.align-center-v", "Centra vert.", "↕", remote.jqr, "", remote.jqs, null);
            Add("Disponi", "arrange.align-bottom", "Allinea basso", "▁", remote.jqt, "", remote.jqu, null);
            Add("Disponi", "arrange.distribute-h", "Distribuisci orizz.", "⫷", remote.jqv, "", remote.jqw, null);
            Add("Disponi", "arrange.distribute-v", "Distribuisci vert.", "≡", remote.jqx, "", remote.jqy, null);
            Add("Disponi", "arrange.mirror-h", "Specchia orizz.", "⇋", remote.jqz, "", remote.jra, null);
            Add("Disponi", "arrange.mirror-v", "Specchia vert.", "⇅", remote.jrb, "", remote.jrc, null);
            Add("Disponi", "arrange.mirror-copy-h", "Copia specchio H", "⇋+", remote.jrd, "", remote.jre, null);
            Add("Disponi", "arrange.mirror-copy-v", "Copia specchio V", "⇅+", remote.jrf, "", remote.jrg, null);
            Add("Disponi", "arrange.nest", "Nesting automatico", "▦", remote.jrh, "", remote.jri, null, feature: ProductFeature.Nesting);
            Add("Disponi", "arrange.array-linear", "Array lineare", "•••", remote.jrj, "", remote.jrk, null);
            Add("Disponi", "arrange.array-circular", "Array circolare", "◌", remote.jrl, "", remote.jrm, null);
            Add("Disponi", "arrange.array-grid", "Array griglia", "▦", remote.jrn, "", remote.jro, null);
            Add("Disponi", "arrange.repeat", "Ripeti array", "↻", remote.jrp, "", remote.jrq, null);

            Add("Produzione", "production.offset", "Offset contorno", "◎", remote.jrr, "", remote.jrs, null);
            Add("Produzione", "production.boolean", "Booleane", "◒", remote.jrt, "", remote.jru, null);
            Add("Produzione", "production.weld", "Forma composta", "⚯", remote.jrv, "", remote.jrw, null);
            Add("Produzione", "production.explode", "Separa tracciati", "✣", remote.jrx, "", remote.jry, null);
            Add("Produzione", "production.cut-pattern", "Ponticelli / tratteggio", "┄", remote.jrz, "", remote.jsa, null, feature: ProductFeature.AdvancedCam);
            Add("Produzione", "production.cut-order", "Ordine di taglio", "①", remote.jsb, "", remote.jsc, null, feature: ProductFeature.AdvancedCam);
            Add("Produzione", "production.tabs", "Ponticelli", "⌒", remote.jsd, "", remote.jse, null, feature: ProductFeature.AdvancedCam);
            Add("Produzione", "production.perforation", "Perforazione", "┈", remote.jsf, "", remote.jsg, null, feature: ProductFeature.AdvancedCam);
            Add("Produzione", "production.thickness", "Adatta spessore", "↔", remote.jsh, "", remote.jsi, null, feature: ProductFeature.MaterialThicknessAdapter);
            Add("Produzione", "production.assembly", "Montaggio 3D", "◫", remote.jsj, "", remote.jsk, null, feature: ProductFeature.Assembly3D);
            // Without any generator feature, this command is left out of the catalogue entirely.
            // It is not listed as disabled.
            if (IsAnyGeneratorFeatureAvailable())
            {
                Add("Produzione", "production.generators", "Generatori", "✦", remote.jsl, "", remote.jsm, null);
            }

            Add("Vista", "view.fit", "Adatta alla vista", "⛶", remote.jsn, "", null, null);
            Add("Vista", "view.zoom-in", "Zoom +", "+", remote.jso, "", () => true, null);
            Add("Vista", "view.zoom-out", "Zoom −", "−", remote.jsp, "", () => true, null);
            Add("Vista", "view.zoom-100", "Zoom 100%", "1:1", remote.jsq, "", () => true, remote.jsr);
            Add("Vista", "view.snap", "Snap CAD", "⌗", remote.jss, "", remote.jst, remote.jsu);
            Add("Vista", "view.camera-overlay", "Overlay camera", "◉", remote.jsv, "", remote.jsw, remote.jsx, feature: ProductFeature.CameraCalibration);
            Add("Vista", "view.camera-refresh", "Aggiorna camera", "↻", remote.jsy, "", remote.jsz, null, feature: ProductFeature.CameraCalibration);
            Add("Vista", "view.camera-detect", "Rileva oggetti", "⌾", remote.jta, "", remote.jtb, null, feature: ProductFeature.CameraVision);
            Add("Vista", "view.camera-center", "Centra su oggetto", "⊙", remote.jtc, "", remote.jtd, null, feature: ProductFeature.CameraVision);
            Add("Vista", "view.camera-repeat", "Ripeti su oggetti", "⧉", remote.jte, "", remote.jtf, null, feature: ProductFeature.CameraVision);

            Add("Layer", "layer.add", "Nuovo layer", "+", remote.jtg, "", remote.jth, null);
            Add("Layer", "layer.duplicate", "Duplica layer", "⧉", remote.jti, "", remote.jtj, null);
            // Layer deletion is marked destructive and needs confirmation.
            Add("Layer", "layer.delete", "Elimina layer", "×", remote.jtk, "", remote.jtl, null, destructive: true, confirm: true);
            // The existing click handlers are reused by passing this window as sender and a fresh
            // RoutedEventArgs with no routed event set.
            Add("Layer", "layer.show-all", "Mostra tutti", "◉", remote.jtm, "", remote.jtn, null);

            // A new project discards the current one, so it is marked destructive and needs
            // confirmation. Open is not marked destructive.
            Add("Progetto", "project.new", "Nuovo progetto", "＋", remote.jto, "", remote.jtp, null, destructive: true, confirm: true);
            Add("Progetto", "project.open", "Apri progetto", "▣", remote.jtq, "", remote.jtr, null);
            Add("Progetto", "project.save", "Salva", "▤", remote.jts, "", remote.jtt, null, feature: ProductFeature.SaveProject);
            Add("Progetto", "project.save-as", "Salva con nome", "▤+", remote.jtu, "", remote.jtv, null, feature: ProductFeature.SaveProject);
            Add("Progetto", "project.import", "Importa file", "⇣", remote.jtw, "", remote.jtx, null, feature: ProductFeature.ProjectImport);
            Add("Progetto", "project.export", "Esporta", "⇡", remote.jty, "", remote.jtz, null, feature: ProductFeature.ExportProject);
            Add("Progetto", "project.materials", "Materiali", "▧", remote.jua, "", remote.jub, null, feature: ProductFeature.MaterialLibrary);
            Add("Progetto", "project.settings", "Impostazioni", "⚙", remote.juc, "", remote.jud, null);
            Add("Progetto", "project.machine", "Profili macchina", "▰", remote.jue, "", remote.juf, null, feature: ProductFeature.MachineProfiles);
            Add("Progetto", "project.console", "Console GRBL", ">_", remote.jug, "", remote.juh, null, feature: ProductFeature.GrblConsole);

            Add("Laser", "laser.preview", "Aggiorna anteprima", "↻", remote.jui, "", remote.juj, null);
            Add("Laser", "laser.simulation", "Simulazione", "▶", remote.juk, "", remote.jul, null, feature: ProductFeature.JobSimulation);
            // Frame test, time calibration, homing and go-to-zero move the machine. They ask for
            // confirmation but are not marked destructive, since they do not change the design.
            Add("Laser", "laser.frame", "Test cornice", "□", remote.jum, "", remote.jun, null, confirm: true, feature: ProductFeature.LaserOutput);
            Add("Laser", "laser.refresh-ports", "Aggiorna porte", "⌁", remote.juo, "", remote.jup, null);
            Add("Laser", "laser.export", "Esporta G-code", "⇡", remote.juq, "", remote.jur, null, feature: ProductFeature.ExportGCode);
            Add("Laser", "laser.calibrate-time", "Calibra tempo", "◷", remote.jus, "", remote.jut, null, confirm: true, feature: ProductFeature.TimeCalibration);
            Add("Laser", "laser.point-move", "Punta e vai", "⌖", remote.juu, "", remote.juv, remote.juw, feature: ProductFeature.MachineMovement);
            // The order of the jog, homing and zero entries below follows the Add calls, so
            // reordering them changes the order the remote receives them.
            Add("Laser", "laser.jog.up", "Jog Y+", "▲", remote.jux, "", remote.juy, null, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.jog.left", "Jog X−", "◀", remote.juz, "", remote.jva, null, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.homing", "Homing macchina", "⌂", remote.jvb, "", remote.jvc, null, confirm: true, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.jog.zero", "Vai a X0 Y0", "X0", remote.jvd, "", remote.jve, null, confirm: true, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.jog.right", "Jog X+", "▶", remote.jvf, "", remote.jvg, null, feature: ProductFeature.MachineMovement);
            Add("Laser", "laser.jog.down", "Jog Y−", "▼", remote.jvh, "", remote.jvi, null, feature: ProductFeature.MachineMovement);
            // Step presets write the desktop jog step box, so both sides show the same step.
            Add("Laser", "laser.step.01", "Passo 0,1 mm", "0,1", remote.jvj, "", remote.jvk, remote.jvl);
            Add("Laser", "laser.step.1", "Passo 1 mm", "1", remote.jvm, "", remote.jvn, remote.jvo);
            Add("Laser", "laser.step.10", "Passo 10 mm", "10", remote.jvp, "", remote.jvq, remote.jvr);
            Add("Laser", "laser.step.50", "Passo 50 mm", "50", remote.jvs, "", remote.jvt, remote.jvu);
            Add("Laser", "laser.custom-gcode", "G-code personalizzato", "{ }", remote.jvv, "", remote.jvw, null, feature: ProductFeature.AdvancedCam);
            Add("Laser", "laser.tests", "Test laser", "▦", remote.jvx, "", remote.jvy, null, feature: ProductFeature.LaserTests);

            // Extended commands are added last and receive the same snapshot flags, so they see
            // the same state as the entries above.
            AppendMobileRemoteExtendedCommandDefinitions(commands, idle, machineIdle, hasSelection, hasTwoSelections, hasSingleSelection);
            return commands;
        }
    }
}
