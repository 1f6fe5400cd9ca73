using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfUserControl = System.Windows.Controls.UserControl;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Mitania.Licensing;
using System.Windows.Threading;

namespace Mitania
{
    public partial class MainWindow : System.Windows.Window
    {
        // One zoom step about the viewport centre, as the wheel does about the pointer.
        private void ZoomIn_Click(object sender, RoutedEventArgs e) => ApplyWorkspaceZoomStep(true, GetWorkspaceViewportCenter(), 1);

        private void ZoomOut_Click(object sender, RoutedEventArgs e) => ApplyWorkspaceZoomStep(false, GetWorkspaceViewportCenter(), 1);

        /// <summary>
        /// Back to 100 % through the slider, whose handler keeps the viewport centre in place.
        /// </summary>
        private void ResetZoom_Click(object sender, RoutedEventArgs e)
        {
            if (ZoomSlider == null)
                return;
            ZoomSlider.Value = ZoomSliderValueFromScale(1.0);
            UpdateZoomText();
        }

        private sealed partial class xg
        {
            /// <summary>
            /// Builds the state of one layer that the remote canvas view shows. WorkSpeed goes
            /// through LaserSpeedUnits with the current speed unit mode, so the remote gets the
            /// value in display units, not in the stored unit. The move flags use the layer's
            /// position in movableLayers, not in orderedLayers.
            /// </summary>
            internal LiveCanvas.LiveCanvasLayerControlState jlj(MainWindow.WorkspaceLayer layer)
            {
                // Passes is reported as at least 1, so a stored 0 or negative count shows as 1.
                // Solo is true when this layer is visible and every other layer in orderedLayers
                // is hidden. With A visible and B and C hidden, A is solo. If orderedLayers holds
                // no other layer, All over the empty rest is true, so a lone visible layer counts
                // as solo. Ids are compared ordinally, so ids that differ only in case are
                // different layers. With three movable layers, index 0 gives up false and down
                // true, index 1 gives both true, and index 2 gives up true and down false. A layer
                // missing from movableLayers has index -1, which gives both false.
                return new LiveCanvas.LiveCanvasLayerControlState
                {
                    Id = layer.Id,
                    Name = layer.Name,
                    Color = layer.Color,
                    Operation = MainWindow.GetMobileRemoteOperationKey(layer.Operation),
                    OperationLabel = MainWindow.GetMobileRemoteOperationLabel(layer.Operation),
                    PowerPercent = layer.PowerPercent,
                    WorkSpeed = LaserSpeedUnits.ToDisplayUnit(layer.WorkSpeed, owner.CurrentSpeedUnitMode),
                    Passes = Math.Max(1, layer.Passes),
                    KerfOffset = layer.KerfOffset,
                    AirAssist = layer.EnableAirAssist,
                    LaserMode = MainWindow.NormalizeLayerLaserMode(layer.LaserMode),
                    Visible = layer.IsVisible,
                    Locked = layer.IsLocked,
                    OutputEnabled = layer.IsOutputEnabled,
                    Solo = layer.IsVisible && orderedLayers.Where(candidate => !string.Equals(candidate.Id, layer.Id, StringComparison.Ordinal)).All(candidate => !candidate.IsVisible),
                    Construction = owner.IsConstructionWorkspaceLayer(layer.Id),
                    ItemCount = owner._workspaceItems.Count(item => string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal)),
                    CanMoveUp = movableLayers.FindIndex(candidate => string.Equals(candidate.Id, layer.Id, StringComparison.Ordinal)) > 0,
                    CanMoveDown = movableLayers.FindIndex(candidate => string.Equals(candidate.Id, layer.Id, StringComparison.Ordinal)) >= 0 &&
                        movableLayers.FindIndex(candidate => string.Equals(candidate.Id, layer.Id, StringComparison.Ordinal)) < movableLayers.Count - 1
                };
            }
        }

        /// <summary>
        /// Holds one layer for id tests. jlk matches that layer, jll matches every other layer, and
        /// jlm matches items placed on it. All three compare ids ordinally.
        /// </summary>
        private sealed class xh
        {
            public MainWindow.WorkspaceLayer layer;

            internal bool jlk(MainWindow.WorkspaceLayer candidate)
            {
                return string.Equals(candidate.Id, layer.Id, StringComparison.Ordinal);
            }

            internal bool jll(MainWindow.WorkspaceLayer candidate)
            {
                return !string.Equals(candidate.Id, layer.Id, StringComparison.Ordinal);
            }

            internal bool jlm(MainWindow.WorkspaceItem item)
            {
                return string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Holds one layer and tests whether an item is placed on it, using the same ordinal
        /// comparison as xh.jlm.
        /// </summary>
        private sealed class xi
        {
            public MainWindow.WorkspaceLayer layer;

            internal bool jln(MainWindow.WorkspaceItem item)
            {
                return string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// State used while the remote command list is built. idle, hasSelection and the other
        /// flags are fields read each time an enabled callback runs, so the callbacks see whatever
        /// was last stored in them. Callbacks that read jls members, such as the tool, the undo
        /// stack or the clipboard item, see the window's live state. A command that checks both
        /// kinds mixes stored and live values.
        /// </summary>
        private sealed class xl
        {
            public MainWindow jls;
            public List<MainWindow.MobileRemoteCommandDefinition> commands;
            public bool idle;
            public bool hasSelection;
            public bool nodeTool;
            public int selectedNodeCount;
            public bool hasTwoSelections;
            public bool hasSingleSelection;
            public bool machineIdle;

            /// <summary>
            /// Adds one command definition. A command tied to a feature that is not available is
            /// not added at all rather than added disabled, so the remote never lists it. A missing
            /// enabled callback means always enabled, and a missing active callback means never
            /// active. Ids are not checked here, so registering the same id twice gives two
            /// entries.
            /// </summary>
            internal void jlt(string category, string id, string label, string icon, Action execute, string description = "", Func<bool> enabled = null, Func<bool> active = null, bool danger = false, bool hold = false, ProductFeature? feature = null)
            {
                if (feature.HasValue && !jls.IsProFeatureAvailable(feature.Value))
                {
                    return;
                }

                commands.Add(new MainWindow.MobileRemoteCommandDefinition
                {
                    Category = category,
                    Id = id,
                    Label = label,
                    Icon = icon,
                    Description = description,
                    Execute = execute,
                    IsEnabled = enabled ?? (() => true),
                    IsActive = active ?? (() => false),
                    Danger = danger,
                    RequiresHold = hold
                });
            }

            /// <summary>
            /// A shape button shows active only when the tool, the side count and the shape kind
            /// all match. kind defaults to Polygon, so a five-pointed star does not light the
            /// pentagon button, and the pentagon does not light the star.
            /// </summary>
            internal bool jlu(int sides, MainWindow.RegularShapeKind kind = MainWindow.RegularShapeKind.Polygon)
            {
                // The tool, side count and kind are read live from the window at each check.
                return jls._currentTool == MainWindow.WorkspaceTool.RegularPolygon &&
                    jls._regularPolygonSides == sides &&
                    jls._regularShapeKind == kind;
            }

            internal void jlv()
            {
                jls.SetCurrentTool(MainWindow.WorkspaceTool.Select);
            }

            internal bool jlw()
            {
                return idle;
            }

            internal bool jlx()
            {
                return jls._currentTool == MainWindow.WorkspaceTool.Select;
            }

            internal void jly()
            {
                jls.SetCurrentTool(MainWindow.WorkspaceTool.Pan);
            }

            internal bool jlz()
            {
                return idle;
            }

            internal bool jma()
            {
                return jls._currentTool == MainWindow.WorkspaceTool.Pan;
            }

            internal void jmb()
            {
                jls.SetCurrentTool(MainWindow.WorkspaceTool.Line);
            }

            internal bool jmc()
            {
                return idle;
            }

            internal bool jmd()
            {
                return jls._currentTool == MainWindow.WorkspaceTool.Line;
            }

            internal void jme()
            {
                jls.SetCurrentTool(MainWindow.WorkspaceTool.Text);
            }

            internal bool jmf()
            {
                return idle;
            }

            internal bool jmg()
            {
                return jls._currentTool == MainWindow.WorkspaceTool.Text;
            }

            internal void jmh()
            {
                jls.SetCurrentTool(MainWindow.WorkspaceTool.Scissor);
            }

            internal bool jmi()
            {
                return idle;
            }

            internal bool jmj()
            {
                return jls._currentTool == MainWindow.WorkspaceTool.Scissor;
            }

            internal void jmk()
            {
                jls.SetCurrentTool(MainWindow.WorkspaceTool.Nodes);
            }

            internal bool jml()
            {
                return idle;
            }

            internal bool jmm()
            {
                return jls._currentTool == MainWindow.WorkspaceTool.Nodes;
            }

            /// <summary>
            /// Both measurement sub-modes are cleared before switching to Measure, so this command
            /// enters plain measuring. jmp reports plain measuring as active only while neither
            /// sub-mode flag is set.
            /// </summary>
            internal void jmn()
            {
                jls.ResetDirectAngleMeasurementState();
                jls.ResetAutomaticLineMeasurementState();
                jls.SetCurrentTool(MainWindow.WorkspaceTool.Measure);
            }

            internal bool jmo()
            {
                return idle;
            }

            /// <summary>
            /// The Measure tool is shared by three commands, and the two sub-mode flags decide
            /// which one shows active. If both flags are set, both sub-mode commands show active
            /// and the plain one does not.
            /// </summary>
            internal bool jmp()
            {
                return jls._currentTool == MainWindow.WorkspaceTool.Measure && !jls._directAngleMeasurementActive && !jls._automaticLineMeasurementActive;
            }

            internal bool jmq()
            {
                return idle;
            }

            internal bool jmr()
            {
                return jls._currentTool == MainWindow.WorkspaceTool.Measure && jls._automaticLineMeasurementActive;
            }

            internal bool jms()
            {
                return idle;
            }

            internal bool jmt()
            {
                return jls._currentTool == MainWindow.WorkspaceTool.Measure && jls._directAngleMeasurementActive;
            }

            internal void jmu()
            {
                jls.SetCurrentTool(MainWindow.WorkspaceTool.Rectangle);
            }

            internal bool jmv()
            {
                return idle;
            }

            internal bool jmw()
            {
                return jls._currentTool == MainWindow.WorkspaceTool.Rectangle;
            }

            internal void jmx()
            {
                jls.SetCurrentTool(MainWindow.WorkspaceTool.Circle);
            }

            internal bool jmy()
            {
                return idle;
            }

            internal bool jmz()
            {
                return jls._currentTool == MainWindow.WorkspaceTool.Circle;
            }

            internal void jna()
            {
                jls.SetCurrentTool(MainWindow.WorkspaceTool.Ellipse);
            }

            internal bool jnb()
            {
                return idle;
            }

            internal bool jnc()
            {
                return jls._currentTool == MainWindow.WorkspaceTool.Ellipse;
            }

            internal void jnd()
            {
                jls.SetRegularPolygonTool(3);
            }

            internal bool jne()
            {
                return idle;
            }

            internal bool jnf()
            {
                return jlu(3);
            }

            internal void jng()
            {
                jls.SetRegularPolygonTool(5);
            }

            internal bool jnh()
            {
                return idle;
            }

            internal bool jni()
            {
                return jlu(5);
            }

            internal void jnj()
            {
                jls.SetRegularPolygonTool(6);
            }

            internal bool jnk()
            {
                return idle;
            }

            internal bool jnl()
            {
                return jlu(6);
            }

            internal void jnm()
            {
                jls.SetRegularPolygonTool(8);
            }

            internal bool jnn()
            {
                return idle;
            }

            internal bool jno()
            {
                return jlu(8);
            }

            /// <summary>
            /// The side count here and the one checked in jnr use the same value, 10. If only one of
            /// them changes, the button no longer lights after it is pressed.
            /// </summary>
            internal void jnp()
            {
                jls.SetRegularPolygonTool(10);
            }

            internal bool jnq()
            {
                return idle;
            }

            internal bool jnr()
            {
                return jlu(10);
            }

            /// <summary>
            /// false selects the single star. Its active check in jnu expects five sides and the
            /// Star kind.
            /// </summary>
            internal void jns()
            {
                jls.SetRegularStarTool(false);
            }

            internal bool jnt()
            {
                return idle;
            }

            internal bool jnu()
            {
                return jlu(5, MainWindow.RegularShapeKind.Star);
            }

            /// <summary>
            /// true selects the double star. Its active check in jnx expects
            /// 10 sides and the DoubleStar kind.
            /// </summary>
            internal void jnv()
            {
                jls.SetRegularStarTool(true);
            }

            internal bool jnw()
            {
                return idle;
            }

            internal bool jnx()
            {
                return jlu(10, MainWindow.RegularShapeKind.DoubleStar);
            }

            /// <summary>
            /// Calls the desktop click handler with the window as sender and a new RoutedEventArgs,
            /// so the remote and the desktop run the same handler.
            /// </summary>
            internal void jny()
            {
                jls.Undo_Click(jls, new RoutedEventArgs());
            }

            /// <summary>
            /// Undo is offered only when the undo stack holds an entry. The stack is read live,
            /// while idle is the stored flag.
            /// </summary>
            internal bool jnz()
            {
                return idle && jls._undoStack.Count > 0;
            }

            internal void joa()
            {
                jls.Redo_Click(jls, new RoutedEventArgs());
            }

            internal bool joc()
            {
                return idle && jls._redoStack.Count > 0;
            }

            internal void jod()
            {
                jls.SelectAllWorkspaceItems_Click(jls, new RoutedEventArgs());
            }

            /// <summary>
            /// Select all needs at least one visible item, so a workspace that holds only hidden
            /// items leaves it disabled.
            /// </summary>
            internal bool joe()
            {
                return idle && jls._workspaceItems.Any(jls.IsItemVisible);
            }

            internal void jof()
            {
                jls.DeselectAllWorkspaceItems_Click(jls, new RoutedEventArgs());
            }

            internal bool jog()
            {
                return idle && hasSelection;
            }

            internal void joh()
            {
                jls.CopySelection_Click(jls, new RoutedEventArgs());
            }

            internal bool joi()
            {
                return idle && hasSelection;
            }

            internal void joj()
            {
                jls.PasteSelection_Click(jls, new RoutedEventArgs());
            }

            /// <summary>
            /// Paste depends on _clipboardItem being set, not on a selection.
            /// </summary>
            internal bool jok()
            {
                return idle && jls._clipboardItem != null;
            }

            internal void jol()
            {
                jls.DuplicateSelectionGroup_Click(jls, new RoutedEventArgs());
            }

            internal bool jom()
            {
                return idle && hasSelection;
            }

            internal void jon()
            {
                jls.GroupSelectedObjects_Click(jls, new RoutedEventArgs());
            }

            internal bool joo()
            {
                return idle && jls.CanGroupSelectedObjects(jls.GetSelectedItems());
            }

            internal void jop()
            {
                jls.UngroupSelectedObjects_Click(jls, new RoutedEventArgs());
            }

            internal bool joq()
            {
                return idle && jls.CanUngroupSelectedObjects(jls.GetSelectedItems());
            }

            internal void jor()
            {
                jls.DeleteSelection_Click(jls, new RoutedEventArgs());
            }

            internal bool jos()
            {
                return idle && hasSelection;
            }

            internal void jot()
            {
                jls.BringForward_Click(jls, new RoutedEventArgs());
            }

            internal bool jou()
            {
                return idle && hasSelection;
            }

            internal void jov()
            {
                jls.SendBackward_Click(jls, new RoutedEventArgs());
            }

            internal bool jow()
            {
                return idle && hasSelection;
            }

            internal void jox()
            {
                jls.CloseSelectedPath_Click(jls, new RoutedEventArgs());
            }

            internal bool joy()
            {
                return idle && nodeTool;
            }

            internal void joz()
            {
                jls.OpenSelectedPath_Click(jls, new RoutedEventArgs());
            }

            internal bool jpa()
            {
                return idle && nodeTool;
            }

            internal void jpb()
            {
                jls.SplitSelectedPathAtNode_Click(jls, new RoutedEventArgs());
            }

            /// <summary>
            /// Splitting needs at least one selected node.
            /// </summary>
            internal bool jpc()
            {
                return idle && nodeTool && selectedNodeCount > 0;
            }

            internal void jpd()
            {
                jls.JoinSelectedOpenPaths_Click(jls, new RoutedEventArgs());
            }

            /// <summary>
            /// Joining reads the current tool live instead of the stored nodeTool flag, and it
            /// needs hasTwoSelections.
            /// </summary>
            internal bool jpe()
            {
                return idle && jls._currentTool == MainWindow.WorkspaceTool.Nodes && hasTwoSelections;
            }

            internal void jpf()
            {
                jls.ReverseSelectedPath_Click(jls, new RoutedEventArgs());
            }

            internal bool jpg()
            {
                return idle && nodeTool;
            }

            internal void jph()
            {
                jls.SimplifySelectedPath_Click(jls, new RoutedEventArgs());
            }

            internal bool jpi()
            {
                return idle && nodeTool;
            }

            internal void jpj()
            {
                jls.ConvertSelectedPathToBezier_Click(jls, new RoutedEventArgs());
            }

            internal bool jpk()
            {
                return idle && nodeTool;
            }

            internal void jpl()
            {
                jls.FlattenSelectedBezierPath_Click(jls, new RoutedEventArgs());
            }

            internal bool jpm()
            {
                return idle && nodeTool;
            }

            internal void jpn()
            {
                jls.SetSelectedBezierNodesCorner_Click(jls, new RoutedEventArgs());
            }

            internal bool jpo()
            {
                return idle && nodeTool && selectedNodeCount > 0;
            }

            internal void jpp()
            {
                jls.SetSelectedBezierNodesSmooth_Click(jls, new RoutedEventArgs());
            }

            internal bool jpq()
            {
                return idle && nodeTool && selectedNodeCount > 0;
            }

            internal void jpr()
            {
                jls.SetSelectedBezierNodesSymmetric_Click(jls, new RoutedEventArgs());
            }

            internal bool jps()
            {
                return idle && nodeTool && selectedNodeCount > 0;
            }

            internal void jpt()
            {
                jls.AlignSelectedNodesHorizontal_Click(jls, new RoutedEventArgs());
            }

            /// <summary>
            /// Aligning nodes needs at least two selected nodes.
            /// </summary>
            internal bool jpu()
            {
                return idle && nodeTool && selectedNodeCount >= 2;
            }

            internal void jpv()
            {
                jls.AlignSelectedNodesVertical_Click(jls, new RoutedEventArgs());
            }

            internal bool jpw()
            {
                return idle && nodeTool && selectedNodeCount >= 2;
            }

            internal void jpx()
            {
                jls.DistributeSelectedNodesHorizontal_Click(jls, new RoutedEventArgs());
            }

            internal bool jpy()
            {
                // Distributing nodes needs at least three selected nodes, one more than aligning.
                return idle && nodeTool && selectedNodeCount >= 3;
            }

            internal void jpz()
            {
                jls.DistributeSelectedNodesVertical_Click(jls, new RoutedEventArgs());
            }

            internal bool jqa()
            {
                return idle && nodeTool && selectedNodeCount >= 3;
            }

            internal void jqb()
            {
                jls.StraightenSelectedNodes_Click(jls, new RoutedEventArgs());
            }

            internal bool jqc()
            {
                // Straightening needs at least two selected nodes.
                return idle && nodeTool && selectedNodeCount >= 2;
            }

            internal void jqd()
            {
                jls.WeldSelectedNodes_Click(jls, new RoutedEventArgs());
            }

            internal bool jqe()
            {
                // Welding needs at least two selected nodes.
                return idle && nodeTool && selectedNodeCount >= 2;
            }

            internal void jqf()
            {
                jls.ApplyFourWaySymmetry_Click(jls, new RoutedEventArgs());
            }

            internal bool jqg()
            {
                return idle && nodeTool && selectedNodeCount > 0;
            }

            internal void jqh()
            {
                jls.DeleteActiveNode_Click(jls, new RoutedEventArgs());
            }

            internal bool jqi()
            {
                return idle && nodeTool && selectedNodeCount > 0;
            }

            internal void jqj()
            {
                jls.AlignSelectionLeft_Click(jls, new RoutedEventArgs());
            }

            /// <summary>
            /// Object alignment and distribution use hasTwoSelections, so a single selected object
            /// leaves them disabled.
            /// </summary>
            internal bool jqk()
            {
                return idle && hasTwoSelections;
            }

            internal void jql()
            {
                jls.AlignSelectionCenterHorizontal_Click(jls, new RoutedEventArgs());
            }

            internal bool jqm()
            {
                return idle && hasTwoSelections;
            }

            internal void jqn()
            {
                jls.AlignSelectionRight_Click(jls, new RoutedEventArgs());
            }

            internal bool jqo()
            {
                return idle && hasTwoSelections;
            }

            internal void jqp()
            {
                jls.AlignSelectionTop_Click(jls, new RoutedEventArgs());
            }

            internal bool jqq()
            {
                return idle && hasTwoSelections;
            }

            internal void jqr()
            {
                jls.AlignSelectionCenterVertical_Click(jls, new RoutedEventArgs());
            }

            internal bool jqs()
            {
                return idle && hasTwoSelections;
            }

            internal void jqt()
            {
                jls.AlignSelectionBottom_Click(jls, new RoutedEventArgs());
            }

            internal bool jqu()
            {
                return idle && hasTwoSelections;
            }

            internal void jqv()
            {
                jls.DistributeSelectionHorizontal_Click(jls, new RoutedEventArgs());
            }

            internal bool jqw()
            {
                return idle && hasTwoSelections;
            }

            internal void jqx()
            {
                jls.DistributeSelectionVertical_Click(jls, new RoutedEventArgs());
            }

            internal bool jqy()
            {
                return idle && hasTwoSelections;
            }

            internal void jqz()
            {
                jls.MirrorHorizontal_Click(jls, new RoutedEventArgs());
            }

            internal bool jra()
            {
                return idle && hasSelection;
            }

            internal void jrb()
            {
                jls.MirrorVertical_Click(jls, new RoutedEventArgs());
            }

            internal bool jrc()
            {
                return idle && hasSelection;
            }

            internal void jrd()
            {
                jls.MirrorCopyHorizontal_Click(jls, new RoutedEventArgs());
            }

            internal bool jre()
            {
                return idle && hasSelection;
            }

            internal void jrf()
            {
                jls.MirrorCopyVertical_Click(jls, new RoutedEventArgs());
            }

            internal bool jrg()
            {
                return idle && hasSelection;
            }

            internal void jrh()
            {
                jls.CompactNestAuto_Click(jls, new RoutedEventArgs());
            }

            internal bool jri()
            {
                return idle && hasSelection;
            }

            internal void jrj()
            {
                jls.OpenArrayLinearDialog_Click(jls, new RoutedEventArgs());
            }

            internal bool jrk()
            {
                return idle && hasSelection;
            }

            internal void jrl()
            {
                jls.OpenArrayCircularDialog_Click(jls, new RoutedEventArgs());
            }

            internal bool jrm()
            {
                return idle && hasSelection;
            }

            internal void jrn()
            {
                jls.OpenArrayGridDialog_Click(jls, new RoutedEventArgs());
            }

            internal bool jro()
            {
                return idle && hasSelection;
            }

            internal void jrp()
            {
                jls.RepeatLastDuplicateArray_Click(jls, new RoutedEventArgs());
            }

            internal bool jrq()
            {
                return idle;
            }

            internal void jrr()
            {
                jls.OffsetTool_Click(jls, new RoutedEventArgs());
            }

            internal bool jrs()
            {
                return idle && hasSelection;
            }

            internal void jrt()
            {
                jls.BooleanOperations_Click(jls, new RoutedEventArgs());
            }

            internal bool jru()
            {
                // Boolean operations need hasTwoSelections, like weld below.
                return idle && hasTwoSelections;
            }

            internal void jrv()
            {
                jls.WeldSelectedShapes_Click(jls, new RoutedEventArgs());
            }

            internal bool jrw()
            {
                return idle && hasTwoSelections;
            }

            internal void jrx()
            {
                jls.ExplodeSelectedShapes_Click(jls, new RoutedEventArgs());
            }

            internal bool jry()
            {
                return idle && hasSelection;
            }

            internal void jrz()
            {
                jls.OpenAssistedCutSettings_Click(jls, new RoutedEventArgs());
            }

            internal bool jsa()
            {
                return idle && hasSelection;
            }

            internal void jsb()
            {
                jls.OpenCutOrderPreview_Click(jls, new RoutedEventArgs());
            }

            internal bool jsc()
            {
                return idle;
            }

            internal void jsd()
            {
                jls.OpenCutTabsSettings_Click(jls, new RoutedEventArgs());
            }

            internal bool jse()
            {
                return idle;
            }

            internal void jsf()
            {
                jls.OpenPerforationSettings_Click(jls, new RoutedEventArgs());
            }

            internal bool jsg()
            {
                return idle;
            }

            internal void jsh()
            {
                jls.OpenMaterialThicknessAdapter_Click(jls, new RoutedEventArgs());
            }

            internal bool jsi()
            {
                return idle && hasSelection;
            }

            internal void jsj()
            {
                jls.OpenAssemblyCheck_Click(jls, new RoutedEventArgs());
            }

            internal bool jsk()
            {
                return idle;
            }

            internal void jsl()
            {
                jls.OpenGeneratorsHub_Click(jls, new RoutedEventArgs());
            }

            internal bool jsm()
            {
                return idle;
            }

            internal void jsn()
            {
                // Fits the whole workspace into the current view.
                jls.FitWorkspaceToView();
            }

            internal void jso()
            {
                jls.ZoomIn_Click(jls, new RoutedEventArgs());
            }

            internal void jsp()
            {
                jls.ZoomOut_Click(jls, new RoutedEventArgs());
            }

            internal void jsq()
            {
                jls.ResetZoom_Click(jls, new RoutedEventArgs());
            }

            /// <summary>
            /// Reset zoom shows active when the slider's scale is within 0.01 of 1.0 (100 %). A
            /// scale of 1.005 counts and 1.02 does not. A missing slider is treated as 100 %, so the
            /// command then shows active.
            /// </summary>
            internal bool jsr()
            {
                return Math.Abs(ZoomScaleFromSliderValue(jls.ZoomSlider?.Value ?? 0.0) - 1.0) < 0.01;
            }

            /// <summary>
            /// A null IsChecked counts as unchecked, so a press from the indeterminate state turns
            /// snapping on.
            /// </summary>
            internal void jss()
            {
                jls.SnapEnabledToggleButton.IsChecked = !(jls.SnapEnabledToggleButton.IsChecked ?? false);
            }

            internal bool jst()
            {
                return idle;
            }

            internal bool jsu()
            {
                // A missing toggle button reports snapping as off.
                var toggle = jls.SnapEnabledToggleButton;
                return toggle != null && (toggle.IsChecked ?? false);
            }

            internal void jsv()
            {
                jls.ToggleCameraOverlay_Click(jls, new RoutedEventArgs());
            }

            internal bool jsw()
            {
                // Enabled follows the desktop toolbar button, and stays enabled when that button
                // is absent. Unlike most commands, it does not depend on idle.
                return jls.CameraOverlayToolbarButton?.IsEnabled ?? true;
            }

            internal bool jsx()
            {
                // The active state reads the overlay flag live.
                return jls._cameraOverlayShown;
            }

            internal void jsy()
            {
                jls.RefreshCameraOverlay_Click(jls, new RoutedEventArgs());
            }

            internal bool jsz()
            {
                return idle;
            }

            internal void jta()
            {
                jls.CameraVisionDetectButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jtb()
            {
                return idle;
            }

            internal void jtc()
            {
                jls.CameraVisionCenterButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jtd()
            {
                // Centering needs hasSingleSelection, which is stricter than hasSelection.
                return idle && hasSingleSelection;
            }

            internal void jte()
            {
                jls.CameraVisionBatchButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jtf()
            {
                // Batch uses the same single-selection rule as centering.
                return idle && hasSingleSelection;
            }

            internal void jtg()
            {
                jls.AddLayerButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jth()
            {
                return idle;
            }

            internal void jti()
            {
                jls.DuplicateLayerButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jtj()
            {
                return idle;
            }

            internal void jtk()
            {
                jls.DeleteLayerButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jtl()
            {
                return idle;
            }

            internal void jtm()
            {
                jls.ShowAllLayersButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jtn()
            {
                return idle;
            }

            internal void jto()
            {
                jls.NewProject_Click(jls, new RoutedEventArgs());
            }

            internal bool jtp()
            {
                return idle;
            }

            internal void jtq()
            {
                jls.OpenProject_Click(jls, new RoutedEventArgs());
            }

            internal bool jtr()
            {
                return idle;
            }

            internal void jts()
            {
                jls.SaveProject_Click(jls, new RoutedEventArgs());
            }

            internal bool jtt()
            {
                return idle;
            }

            internal void jtu()
            {
                jls.SaveProjectAs_Click(jls, new RoutedEventArgs());
            }

            internal bool jtv()
            {
                return idle;
            }

            internal void jtw()
            {
                jls.ImportAnySupportedFile_Click(jls, new RoutedEventArgs());
            }

            internal bool jtx()
            {
                return idle;
            }

            internal void jty()
            {
                jls.ExportWorkspace_Click(jls, new RoutedEventArgs());
            }

            internal bool jtz()
            {
                return idle;
            }

            internal void jua()
            {
                jls.OpenMaterialsPopup_Click(jls, new RoutedEventArgs());
            }

            internal bool jub()
            {
                return idle;
            }

            internal void juc()
            {
                jls.OpenSettings_Click(jls, new RoutedEventArgs());
            }

            internal bool jud()
            {
                return idle;
            }

            internal void jue()
            {
                jls.OpenMachineProfiles_Click(jls, new RoutedEventArgs());
            }

            internal bool juf()
            {
                return idle;
            }

            internal void jug()
            {
                jls.OpenGrblConsole_Click(jls, new RoutedEventArgs());
            }

            internal bool juh()
            {
                return idle;
            }

            internal void jui()
            {
                jls.RefreshMainLaserJobPanel_Click(jls, new RoutedEventArgs());
            }

            internal bool juj()
            {
                // Job and machine commands are gated on machineIdle rather than idle, so they
                // follow the stored machine flag, not the editor flag.
                return machineIdle;
            }

            internal void juk()
            {
                jls.OpenLaserJobSimulation_Click(jls, new RoutedEventArgs());
            }

            internal bool jul()
            {
                return machineIdle;
            }

            internal void jum()
            {
                jls.MainJobFrameButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jun()
            {
                return machineIdle;
            }

            internal void juo()
            {
                jls.MainJobRefreshPortsButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jup()
            {
                return machineIdle;
            }

            internal void juq()
            {
                jls.MainJobExportButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jur()
            {
                return machineIdle;
            }

            internal void jus()
            {
                jls.MainJobCalibrateTimeButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jut()
            {
                return machineIdle;
            }

            internal void juu()
            {
                // Flips point move mode from its current value, so pressing twice returns to the
                // starting mode.
                jls.SetPointMoveMode(!jls._pointMoveModeEnabled);
            }

            internal bool juv()
            {
                return machineIdle;
            }

            internal bool juw()
            {
                // Active reads the point move flag live.
                return jls._pointMoveModeEnabled;
            }

            internal void jux()
            {
                jls.MainJobJogUpButton_Click(jls, new RoutedEventArgs());
            }

            internal bool juy()
            {
                return machineIdle;
            }

            internal void juz()
            {
                jls.MainJobJogLeftButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jva()
            {
                return machineIdle;
            }

            internal void jvb()
            {
                jls.MainJobHomingButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jvc()
            {
                return machineIdle;
            }

            internal void jvd()
            {
                jls.MainJobJogZeroButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jve()
            {
                return machineIdle;
            }

            internal void jvf()
            {
                jls.MainJobJogRightButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jvg()
            {
                return machineIdle;
            }

            internal void jvh()
            {
                jls.MainJobJogDownButton_Click(jls, new RoutedEventArgs());
            }

            internal bool jvi()
            {
                return machineIdle;
            }

            internal void jvj()
            {
                // The preset text goes through Loc.T. jvl reads the step back through
                // GetMainLaserJogStep and compares it with 0.1, so this preset shows active only
                // if the text reads back as 0.1.
                jls.MainJobJogStepTextBox.Text = Loc.T("0,1");
            }

            internal bool jvk()
            {
                return machineIdle;
            }

            internal bool jvl()
            {
                // The 0.001 tolerance absorbs rounding. A step of 0.1004 counts as 0.1, and 0.102
                // does not.
                return Math.Abs(jls.GetMainLaserJogStep() - 0.1) < 0.001;
            }

            internal void jvm()
            {
                // Sets the step text. The active check compares the value read back with 1.
                jls.MainJobJogStepTextBox.Text = Loc.T("1");
            }

            internal bool jvn()
            {
                return machineIdle;
            }

            internal bool jvo()
            {
                // Same tolerance check against a step of 1.
                return Math.Abs(jls.GetMainLaserJogStep() - 1) < 0.001;
            }

            internal void jvp()
            {
                // Sets the step text. The active check compares the value read back with 10.
                jls.MainJobJogStepTextBox.Text = Loc.T("10");
            }

            internal bool jvq()
            {
                return machineIdle;
            }

            internal bool jvr()
            {
                // Same tolerance check against a step of 10.
                return Math.Abs(jls.GetMainLaserJogStep() - 10) < 0.001;
            }

            internal void jvs()
            {
                // Sets the step text. The active check compares the value read back with 50.
                jls.MainJobJogStepTextBox.Text = Loc.T("50");
            }

            internal bool jvt()
            {
                return machineIdle;
            }

            internal bool jvu()
            {
                // Same tolerance check against a step of 50.
                return Math.Abs(jls.GetMainLaserJogStep() - 50) < 0.001;
            }

            internal void jvv()
            {
                jls.OpenCustomGCodeSettings_Click(jls, new RoutedEventArgs());
            }

            internal bool jvw()
            {
                return machineIdle;
            }

            internal void jvx()
            {
                jls.OpenLaserTestsDialog_Click(jls, new RoutedEventArgs());
            }

            internal bool jvy()
            {
                return machineIdle;
            }
        }

        private sealed partial class xm
        {
            /// <summary>
            /// Builds a further set of remote commands. Its fields mirror xl's, and it adds
            /// hasImageSelection.
            /// </summary>
            public MainWindow jvz;
            public List<MainWindow.MobileRemoteCommandDefinition> commands;
            public bool idle;
            public bool hasSelection;
            public bool machineIdle;
            public bool hasImageSelection;
            public bool hasSingleSelection;

            /// <summary>
            /// Same as the registration helper in xl, except the first command registered with an
            /// id wins. A later add with that id is dropped silently, along with its callbacks.
            /// </summary>
            internal void jwa(string category, string id, string label, string icon, Action execute, string description = "", Func<bool> enabled = null, Func<bool> active = null, bool danger = false, bool hold = false, ProductFeature? feature = null)
            {
                // The feature check runs before the duplicate check, so a command skipped for an
                // unavailable feature does not reserve its id. A later registration with the same
                // id and no feature can still be added.
                if (feature.HasValue && !jvz.IsProFeatureAvailable(feature.Value))
                {
                    return;
                }

                // Scans the whole list on every add. The comparison is ordinal, so ids that differ
                // only in case are both added.
                if (commands.Any(command => string.Equals(command.Id, id, StringComparison.Ordinal)))
                {
                    return;
                }

                commands.Add(new MainWindow.MobileRemoteCommandDefinition
                {
                    Category = category,
                    Id = id,
                    Label = label,
                    Icon = icon,
                    Description = description,
                    Execute = execute,
                    IsEnabled = enabled ?? (() => true),
                    IsActive = active ?? (() => false),
                    Danger = danger,
                    RequiresHold = hold
                });
            }

            internal void jwb()
            {
                jvz.CutSelection_Click(jvz, new RoutedEventArgs());
            }

            /// <summary>
            /// Cut needs a selection, like copy.
            /// </summary>
            internal bool jwc()
            {
                return idle && hasSelection;
            }

            internal void jwd()
            {
                jvz.OpenExternalGCode_Click(jvz, new RoutedEventArgs());
            }

            internal bool jwe()
            {
                return idle;
            }

            internal void jwf()
            {
                jvz.ImportImage_Click(jvz, new RoutedEventArgs());
            }

            internal bool jwg()
            {
                return idle;
            }

            internal void jwh()
            {
                jvz.ImportSvg_Click(jvz, new RoutedEventArgs());
            }

            internal bool jwi()
            {
                return idle;
            }
        }
    }
}
