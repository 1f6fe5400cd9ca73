/*
 * Connects a mobile remote to the main window. Zoom button handlers step or reset the workspace
 * zoom, and nested helper classes supply the callbacks behind each remote command and the layer
 * rows the remote shows. RemoteCommandListBuilder and ExtendedRemoteCommandListBuilder append
 * MobileRemoteCommandDefinition entries to their commands list, each with an Execute action and
 * IsEnabled and IsActive predicates. Run methods forward to the window's own click handlers with
 * the window as sender. Can methods gate mostly on flags stored in the builder, and Is methods
 * read the window's live tool, zoom, snap and camera state. RemoteLayerStateBuilder turns one
 * workspace layer into a LiveCanvas layer control state, and the two matcher classes hold a layer
 * for ordinal id tests.
 */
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

        /// <summary>
        /// Takes the same step about the same centre as ZoomIn_Click, with false in place of true
        /// as the first argument, so the two buttons differ only in direction.
        /// </summary>
        private void ZoomOut_Click(object sender, RoutedEventArgs e) => ApplyWorkspaceZoomStep(false, GetWorkspaceViewportCenter(), 1);

        /// <summary>
        /// Back to 100 % through the slider, whose handler keeps the viewport centre in place.
        /// </summary>
        private void ResetZoom_Click(object sender, RoutedEventArgs e)
        {
            // Without the slider there is nothing to drive the reset, so the method returns before
            // it touches the zoom text as well.
            if (ZoomSlider == null)
                return;
            // The scale 1.0 is converted to a slider position rather than applied directly, so the
            // reset goes through the slider's handler. IsResetZoomActive later converts the
            // position back and tests it against 1.0.
            ZoomSlider.Value = ZoomSliderValueFromScale(1.0);
            // The label is refreshed only after the slider has moved, so it shows the new value.
            UpdateZoomText();
        }

        private sealed partial class RemoteLayerStateBuilder
        {
            /// <summary>
            /// Builds the remote's view of one layer from the layer itself and the builder's owner,
            /// orderedLayers and movableLayers. Passes is shown as at least 1, so a stored 0 or -2
            /// appears as 1. Solo is true when this layer is visible and every other entry in
            /// orderedLayers is hidden. With A visible and B and C hidden, A is solo. If
            /// orderedLayers holds only A, All over the empty remainder also gives true. ItemCount
            /// counts workspace items whose LayerId matches ordinally.
            /// </summary>
            internal LiveCanvas.LiveCanvasLayerControlState BuildRemoteLayerState(MainWindow.WorkspaceLayer layer)
            {
                // The move flags come from this layer's index in movableLayers. With [A, B, C], A
                // can only move down, C can only move up and B can move both ways. A layer absent
                // from movableLayers gets index -1, so both flags are false. WorkSpeed is
                // converted into the display unit of the owner's current speed unit mode, and the
                // operation goes out both as a key and as a label.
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
        /// Holds one layer for id tests. IsSameLayer matches that layer, IsOtherLayer matches every other layer, and
        /// IsItemOnLayer matches items placed on it. All three compare ids ordinally.
        /// </summary>
        private sealed class LayerIdMatcher
        {
            /// <summary>
            /// Must be assigned before any test runs, since each test reads layer.Id on every call.
            /// Because the comparison is ordinal, "Cut" and "cut" count as different layers, and
            /// two null ids count as equal.
            /// </summary>
            public MainWindow.WorkspaceLayer layer;

            internal bool IsSameLayer(MainWindow.WorkspaceLayer candidate)
            {
                return string.Equals(candidate.Id, layer.Id, StringComparison.Ordinal);
            }

            internal bool IsOtherLayer(MainWindow.WorkspaceLayer candidate)
            {
                // This is the exact negation of IsSameLayer, so for any candidate exactly one of
                // the two returns true.
                return !string.Equals(candidate.Id, layer.Id, StringComparison.Ordinal);
            }

            internal bool IsItemOnLayer(MainWindow.WorkspaceItem item)
            {
                return string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Holds one layer and tests whether an item is placed on it, using the same ordinal
        /// comparison as LayerIdMatcher.IsItemOnLayer.
        /// </summary>
        private sealed class LayerItemMatcher
        {
            /// <summary>
            /// As in LayerIdMatcher, this must be set before IsItemOnHeldLayer runs.
            /// </summary>
            public MainWindow.WorkspaceLayer layer;

            /// <summary>
            /// An item whose LayerId differs only by letter case is not counted as on the layer. A
            /// null LayerId matches only when the held layer's Id is also null.
            /// </summary>
            internal bool IsItemOnHeldLayer(MainWindow.WorkspaceItem item)
            {
                return string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// State used while the remote command list is built. idle, hasSelection and the other
        /// flags are fields read each time an enabled callback runs, so the callbacks see whatever
        /// was last stored in them. Callbacks that read owner members, such as the tool, the undo
        /// stack or the clipboard item, see the window's live state. A command that checks both
        /// kinds mixes stored and live values.
        /// </summary>
        private sealed class RemoteCommandListBuilder
        {
            /// <summary>
            /// The window whose handlers the Run methods call and whose live fields the Is methods
            /// and some Can methods read.
            /// </summary>
            public MainWindow owner;
            /// <summary>
            /// Destination for AddCommand. Entries are appended in call order and never removed
            /// here.
            /// </summary>
            public List<MainWindow.MobileRemoteCommandDefinition> commands;
            /// <summary>
            /// Stored editing gate. Most Can methods return false while this is false.
            /// </summary>
            public bool idle;
            /// <summary>
            /// Stored flag meaning at least one object is selected. It gates copy, delete, mirror,
            /// arrays and similar commands.
            /// </summary>
            public bool hasSelection;
            /// <summary>
            /// Stored flag read by the path commands in place of a live tool check. CanJoinPaths
            /// reads _currentTool instead.
            /// </summary>
            public bool nodeTool;
            /// <summary>
            /// Stored node count, compared with thresholds: more than 0 for per-node commands, at
            /// least 2 for align, straighten and weld, and at least 3 for distribute.
            /// </summary>
            public int selectedNodeCount;
            /// <summary>
            /// Stored flag for the multi-object commands such as align, distribute, boolean
            /// operations and shape weld.
            /// </summary>
            public bool hasTwoSelections;
            /// <summary>
            /// Stored flag read only by the camera center and camera repeat checks.
            /// </summary>
            public bool hasSingleSelection;
            /// <summary>
            /// Stored gate for machine commands such as preview, framing, jogging, homing and
            /// G-code export. Those checks ignore idle.
            /// </summary>
            public bool machineIdle;

            /// <summary>
            /// A command tied to a product feature that is not available is never added, so the
            /// remote does not list it at all rather than showing it disabled. Missing enabled or
            /// active callbacks default to always enabled and never active, and the description
            /// defaults to an empty string. No id check is made, so registering the same id twice
            /// yields two entries.
            /// </summary>
            internal void AddCommand(string category, string id, string label, string icon, Action execute, string description = "", Func<bool> enabled = null, Func<bool> active = null, bool danger = false, bool hold = false, ProductFeature? feature = null)
            {
                if (feature.HasValue && !owner.IsProFeatureAvailable(feature.Value))
                {
                    return;
                }

                // Execute is stored, not run, so nothing changes in the window until the remote
                // triggers the command.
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
            /// Tool, side count and kind must all match. With the tool on RegularPolygon, 5 sides
            /// and kind Star, the pentagon check fails on kind while the star check passes. With 10
            /// sides and kind Polygon, only the decagon check passes.
            /// </summary>
            internal bool IsRegularShapeToolActive(int sides, MainWindow.RegularShapeKind kind = MainWindow.RegularShapeKind.Polygon)
            {
                return owner._currentTool == MainWindow.WorkspaceTool.RegularPolygon &&
                    owner._regularPolygonSides == sides &&
                    owner._regularShapeKind == kind;
            }

            /// <summary>
            /// Each plain tool command passes one WorkspaceTool value to SetCurrentTool, and its Is
            /// method compares _currentTool with that same value. Changing one without the other
            /// leaves the button unlit after use.
            /// </summary>
            internal void RunSelectTool()
            {
                owner.SetCurrentTool(MainWindow.WorkspaceTool.Select);
            }

            /// <summary>
            /// Switching tools from the remote depends only on the stored idle flag, not on the
            /// selection.
            /// </summary>
            internal bool CanSelectTool()
            {
                return idle;
            }

            /// <summary>
            /// Read live from the window, so the highlight follows the tool even when it was
            /// changed on the desktop.
            /// </summary>
            internal bool IsSelectToolActive()
            {
                return owner._currentTool == MainWindow.WorkspaceTool.Select;
            }

            internal void RunPanTool()
            {
                owner.SetCurrentTool(MainWindow.WorkspaceTool.Pan);
            }

            internal bool CanPanTool()
            {
                return idle;
            }

            internal bool IsPanToolActive()
            {
                return owner._currentTool == MainWindow.WorkspaceTool.Pan;
            }

            internal void RunLineTool()
            {
                owner.SetCurrentTool(MainWindow.WorkspaceTool.Line);
            }

            internal bool CanLineTool()
            {
                return idle;
            }

            internal bool IsLineToolActive()
            {
                return owner._currentTool == MainWindow.WorkspaceTool.Line;
            }

            internal void RunTextTool()
            {
                owner.SetCurrentTool(MainWindow.WorkspaceTool.Text);
            }

            internal bool CanTextTool()
            {
                return idle;
            }

            internal bool IsTextToolActive()
            {
                return owner._currentTool == MainWindow.WorkspaceTool.Text;
            }

            internal void RunScissorTool()
            {
                owner.SetCurrentTool(MainWindow.WorkspaceTool.Scissor);
            }

            internal bool CanScissorTool()
            {
                return idle;
            }

            internal bool IsScissorToolActive()
            {
                return owner._currentTool == MainWindow.WorkspaceTool.Scissor;
            }

            internal void RunNodesTool()
            {
                owner.SetCurrentTool(MainWindow.WorkspaceTool.Nodes);
            }

            internal bool CanNodesTool()
            {
                return idle;
            }

            /// <summary>
            /// Read live, while the node commands below test the stored nodeTool flag. The two can
            /// disagree after this command runs, until the builder's flags are stored again.
            /// </summary>
            internal bool IsNodesToolActive()
            {
                return owner._currentTool == MainWindow.WorkspaceTool.Nodes;
            }

            /// <summary>
            /// Both measurement sub-modes are cleared before switching to Measure, so this command
            /// enters plain measuring. IsMeasureToolActive reports plain measuring as active only while neither
            /// sub-mode flag is set.
            /// </summary>
            internal void RunMeasureTool()
            {
                owner.ResetDirectAngleMeasurementState();
                owner.ResetAutomaticLineMeasurementState();
                owner.SetCurrentTool(MainWindow.WorkspaceTool.Measure);
            }

            internal bool CanMeasureTool()
            {
                return idle;
            }

            internal bool IsMeasureToolActive()
            {
                return owner._currentTool == MainWindow.WorkspaceTool.Measure && !owner._directAngleMeasurementActive && !owner._automaticLineMeasurementActive;
            }

            /// <summary>
            /// Line and angle measuring share the Measure tool and differ only by which flag is
            /// set. Both flags are read live, so if both were set at once, the line and angle
            /// commands would both show active and plain measuring would not.
            /// </summary>
            internal bool CanLineMeasureTool()
            {
                return idle;
            }

            internal bool IsLineMeasureToolActive()
            {
                return owner._currentTool == MainWindow.WorkspaceTool.Measure && owner._automaticLineMeasurementActive;
            }

            internal bool CanAngleMeasureTool()
            {
                return idle;
            }

            internal bool IsAngleMeasureToolActive()
            {
                return owner._currentTool == MainWindow.WorkspaceTool.Measure && owner._directAngleMeasurementActive;
            }

            internal void RunRectangleTool()
            {
                owner.SetCurrentTool(MainWindow.WorkspaceTool.Rectangle);
            }

            internal bool CanRectangleTool()
            {
                return idle;
            }

            internal bool IsRectangleToolActive()
            {
                return owner._currentTool == MainWindow.WorkspaceTool.Rectangle;
            }

            internal void RunCircleTool()
            {
                owner.SetCurrentTool(MainWindow.WorkspaceTool.Circle);
            }

            internal bool CanCircleTool()
            {
                return idle;
            }

            internal bool IsCircleToolActive()
            {
                return owner._currentTool == MainWindow.WorkspaceTool.Circle;
            }

            internal void RunEllipseTool()
            {
                owner.SetCurrentTool(MainWindow.WorkspaceTool.Ellipse);
            }

            internal bool CanEllipseTool()
            {
                return idle;
            }

            internal bool IsEllipseToolActive()
            {
                return owner._currentTool == MainWindow.WorkspaceTool.Ellipse;
            }

            /// <summary>
            /// The side count passed here, 3, must equal the one in IsTriangleToolActive.
            /// </summary>
            internal void RunTriangleTool()
            {
                owner.SetRegularPolygonTool(3);
            }

            internal bool CanTriangleTool()
            {
                return idle;
            }

            internal bool IsTriangleToolActive()
            {
                // With the default Polygon kind, the triangle lights only for a 3-sided polygon,
                // never for a star setting.
                return IsRegularShapeToolActive(3);
            }

            internal void RunPentagonTool()
            {
                owner.SetRegularPolygonTool(5);
            }

            internal bool CanPentagonTool()
            {
                return idle;
            }

            internal bool IsPentagonToolActive()
            {
                return IsRegularShapeToolActive(5);
            }

            internal void RunHexagonTool()
            {
                owner.SetRegularPolygonTool(6);
            }

            internal bool CanHexagonTool()
            {
                return idle;
            }

            internal bool IsHexagonToolActive()
            {
                return IsRegularShapeToolActive(6);
            }

            internal void RunOctagonTool()
            {
                owner.SetRegularPolygonTool(8);
            }

            internal bool CanOctagonTool()
            {
                return idle;
            }

            internal bool IsOctagonToolActive()
            {
                return IsRegularShapeToolActive(8);
            }

            /// <summary>
            /// The side count here and the one checked in IsDecagonToolActive use the same value, 10. If only one of
            /// them changes, the button no longer lights after it is pressed.
            /// </summary>
            internal void RunDecagonTool()
            {
                owner.SetRegularPolygonTool(10);
            }

            internal bool CanDecagonTool()
            {
                return idle;
            }

            internal bool IsDecagonToolActive()
            {
                return IsRegularShapeToolActive(10);
            }

            /// <summary>
            /// false selects the single star. Its active check in IsStarToolActive expects five sides and the
            /// Star kind.
            /// </summary>
            internal void RunStarTool()
            {
                owner.SetRegularStarTool(false);
            }

            internal bool CanStarTool()
            {
                return idle;
            }

            internal bool IsStarToolActive()
            {
                return IsRegularShapeToolActive(5, MainWindow.RegularShapeKind.Star);
            }

            /// <summary>
            /// true selects the double star. Its active check in IsDoubleStarToolActive expects
            /// 10 sides and the DoubleStar kind.
            /// </summary>
            internal void RunDoubleStarTool()
            {
                owner.SetRegularStarTool(true);
            }

            internal bool CanDoubleStarTool()
            {
                return idle;
            }

            internal bool IsDoubleStarToolActive()
            {
                return IsRegularShapeToolActive(10, MainWindow.RegularShapeKind.DoubleStar);
            }

            /// <summary>
            /// Each Run method calls a window click handler with the window itself as sender and a
            /// new RoutedEventArgs with no RoutedEvent set.
            /// </summary>
            internal void RunUndo()
            {
                owner.Undo_Click(owner, new RoutedEventArgs());
            }

            /// <summary>
            /// Mixes stored and live state. With idle true and an empty undo stack, the command is
            /// disabled, and an undo stack filled on the desktop is seen on the next check.
            /// </summary>
            internal bool CanUndo()
            {
                return idle && owner._undoStack.Count > 0;
            }

            internal void RunRedo()
            {
                owner.Redo_Click(owner, new RoutedEventArgs());
            }

            /// <summary>
            /// Same mix as CanUndo, using the redo stack.
            /// </summary>
            internal bool CanRedo()
            {
                return idle && owner._redoStack.Count > 0;
            }

            internal void RunSelectAll()
            {
                owner.SelectAllWorkspaceItems_Click(owner, new RoutedEventArgs());
            }

            internal bool CanSelectAll()
            {
                // Needs at least one item that IsItemVisible accepts. A workspace holding only
                // hidden items leaves the command disabled even though it has items.
                return idle && owner._workspaceItems.Any(owner.IsItemVisible);
            }

            internal void RunDeselectAll()
            {
                owner.DeselectAllWorkspaceItems_Click(owner, new RoutedEventArgs());
            }

            internal bool CanDeselectAll()
            {
                // Uses the stored selection flag, so a selection made after the flags were stored
                // is not seen here.
                return idle && hasSelection;
            }

            internal void RunCopy()
            {
                owner.CopySelection_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCopy()
            {
                return idle && hasSelection;
            }

            internal void RunPaste()
            {
                owner.PasteSelection_Click(owner, new RoutedEventArgs());
            }

            internal bool CanPaste()
            {
                // Reads the clipboard item live rather than a stored flag, so copying on the
                // desktop enables paste on the next check.
                return idle && owner._clipboardItem != null;
            }

            internal void RunDuplicate()
            {
                owner.DuplicateSelectionGroup_Click(owner, new RoutedEventArgs());
            }

            internal bool CanDuplicate()
            {
                return idle && hasSelection;
            }

            internal void RunGroup()
            {
                owner.GroupSelectedObjects_Click(owner, new RoutedEventArgs());
            }

            internal bool CanGroup()
            {
                // Grouping rules are delegated to CanGroupSelectedObjects with the selection
                // fetched at check time, unlike the stored hasSelection used by copy or delete.
                return idle && owner.CanGroupSelectedObjects(owner.GetSelectedItems());
            }

            internal void RunUngroup()
            {
                owner.UngroupSelectedObjects_Click(owner, new RoutedEventArgs());
            }

            internal bool CanUngroup()
            {
                // Like CanGroup, this evaluates the current selection live through the window's
                // own rule.
                return idle && owner.CanUngroupSelectedObjects(owner.GetSelectedItems());
            }

            internal void RunDelete()
            {
                owner.DeleteSelection_Click(owner, new RoutedEventArgs());
            }

            internal bool CanDelete()
            {
                return idle && hasSelection;
            }

            internal void RunBringForward()
            {
                owner.BringForward_Click(owner, new RoutedEventArgs());
            }

            internal bool CanBringForward()
            {
                // The z-order commands need only the stored selection flag. Whether the item can
                // move further is not checked here.
                return idle && hasSelection;
            }

            internal void RunSendBackward()
            {
                owner.SendBackward_Click(owner, new RoutedEventArgs());
            }

            internal bool CanSendBackward()
            {
                return idle && hasSelection;
            }

            internal void RunClosePath()
            {
                owner.CloseSelectedPath_Click(owner, new RoutedEventArgs());
            }

            internal bool CanClosePath()
            {
                // Closing and opening a path need only idle and the stored node-tool flag, with no
                // node count.
                return idle && nodeTool;
            }

            internal void RunOpenPath()
            {
                owner.OpenSelectedPath_Click(owner, new RoutedEventArgs());
            }

            internal bool CanOpenPath()
            {
                return idle && nodeTool;
            }

            internal void RunSplitAtNode()
            {
                owner.SplitSelectedPathAtNode_Click(owner, new RoutedEventArgs());
            }

            internal bool CanSplitAtNode()
            {
                // Splitting needs at least one selected node, so a count of 0 disables it.
                return idle && nodeTool && selectedNodeCount > 0;
            }

            internal void RunJoinPaths()
            {
                owner.JoinSelectedOpenPaths_Click(owner, new RoutedEventArgs());
            }

            internal bool CanJoinPaths()
            {
                // Unlike the other path checks, this reads _currentTool live instead of nodeTool.
                // It also needs the stored two-selection flag.
                return idle && owner._currentTool == MainWindow.WorkspaceTool.Nodes && hasTwoSelections;
            }

            internal void RunReversePath()
            {
                owner.ReverseSelectedPath_Click(owner, new RoutedEventArgs());
            }

            internal bool CanReversePath()
            {
                // Reverse, simplify, convert and flatten are gated like close and open path, on
                // idle and nodeTool only.
                return idle && nodeTool;
            }

            internal void RunSimplifyPath()
            {
                owner.SimplifySelectedPath_Click(owner, new RoutedEventArgs());
            }

            internal bool CanSimplifyPath()
            {
                return idle && nodeTool;
            }

            internal void RunConvertToBezier()
            {
                owner.ConvertSelectedPathToBezier_Click(owner, new RoutedEventArgs());
            }

            internal bool CanConvertToBezier()
            {
                return idle && nodeTool;
            }

            internal void RunFlattenCurves()
            {
                owner.FlattenSelectedBezierPath_Click(owner, new RoutedEventArgs());
            }

            internal bool CanFlattenCurves()
            {
                return idle && nodeTool;
            }

            internal void RunSetNodesCorner()
            {
                owner.SetSelectedBezierNodesCorner_Click(owner, new RoutedEventArgs());
            }

            internal bool CanSetNodesCorner()
            {
                return idle && nodeTool && selectedNodeCount > 0;
            }

            internal void RunSetNodesSmooth()
            {
                owner.SetSelectedBezierNodesSmooth_Click(owner, new RoutedEventArgs());
            }

            internal bool CanSetNodesSmooth()
            {
                return idle && nodeTool && selectedNodeCount > 0;
            }

            internal void RunSetNodesSymmetric()
            {
                owner.SetSelectedBezierNodesSymmetric_Click(owner, new RoutedEventArgs());
            }

            internal bool CanSetNodesSymmetric()
            {
                return idle && nodeTool && selectedNodeCount > 0;
            }

            internal void RunAlignNodesHorizontal()
            {
                owner.AlignSelectedNodesHorizontal_Click(owner, new RoutedEventArgs());
            }

            internal bool CanAlignNodesHorizontal()
            {
                // Two nodes is the minimum here. With exactly two nodes selected, align,
                // straighten and weld are enabled while distribute is not.
                return idle && nodeTool && selectedNodeCount >= 2;
            }

            internal void RunAlignNodesVertical()
            {
                owner.AlignSelectedNodesVertical_Click(owner, new RoutedEventArgs());
            }

            internal bool CanAlignNodesVertical()
            {
                return idle && nodeTool && selectedNodeCount >= 2;
            }

            internal void RunDistributeNodesHorizontal()
            {
                owner.DistributeSelectedNodesHorizontal_Click(owner, new RoutedEventArgs());
            }

            internal bool CanDistributeNodesHorizontal()
            {
                // Distribution needs at least three nodes: it is enabled with 3 selected and
                // disabled with 2.
                return idle && nodeTool && selectedNodeCount >= 3;
            }

            internal void RunDistributeNodesVertical()
            {
                owner.DistributeSelectedNodesVertical_Click(owner, new RoutedEventArgs());
            }

            internal bool CanDistributeNodesVertical()
            {
                return idle && nodeTool && selectedNodeCount >= 3;
            }

            internal void RunStraightenNodes()
            {
                owner.StraightenSelectedNodes_Click(owner, new RoutedEventArgs());
            }

            internal bool CanStraightenNodes()
            {
                return idle && nodeTool && selectedNodeCount >= 2;
            }

            internal void RunWeldNodes()
            {
                owner.WeldSelectedNodes_Click(owner, new RoutedEventArgs());
            }

            internal bool CanWeldNodes()
            {
                return idle && nodeTool && selectedNodeCount >= 2;
            }

            internal void RunFourWaySymmetry()
            {
                owner.ApplyFourWaySymmetry_Click(owner, new RoutedEventArgs());
            }

            internal bool CanFourWaySymmetry()
            {
                // Needs any selected node, the same threshold as delete node and the corner,
                // smooth and symmetric node types.
                return idle && nodeTool && selectedNodeCount > 0;
            }

            internal void RunDeleteNode()
            {
                owner.DeleteActiveNode_Click(owner, new RoutedEventArgs());
            }

            internal bool CanDeleteNode()
            {
                return idle && nodeTool && selectedNodeCount > 0;
            }

            internal void RunAlignLeft()
            {
                owner.AlignSelectionLeft_Click(owner, new RoutedEventArgs());
            }

            internal bool CanAlignLeft()
            {
                // Object alignment reads the stored two-selection flag. With one object selected,
                // all six align commands are disabled.
                return idle && hasTwoSelections;
            }

            internal void RunAlignCenterHorizontal()
            {
                owner.AlignSelectionCenterHorizontal_Click(owner, new RoutedEventArgs());
            }

            internal bool CanAlignCenterHorizontal()
            {
                return idle && hasTwoSelections;
            }

            internal void RunAlignRight()
            {
                owner.AlignSelectionRight_Click(owner, new RoutedEventArgs());
            }

            internal bool CanAlignRight()
            {
                return idle && hasTwoSelections;
            }

            internal void RunAlignTop()
            {
                owner.AlignSelectionTop_Click(owner, new RoutedEventArgs());
            }

            internal bool CanAlignTop()
            {
                return idle && hasTwoSelections;
            }

            internal void RunAlignCenterVertical()
            {
                owner.AlignSelectionCenterVertical_Click(owner, new RoutedEventArgs());
            }

            internal bool CanAlignCenterVertical()
            {
                return idle && hasTwoSelections;
            }

            internal void RunAlignBottom()
            {
                owner.AlignSelectionBottom_Click(owner, new RoutedEventArgs());
            }

            internal bool CanAlignBottom()
            {
                return idle && hasTwoSelections;
            }

            internal void RunDistributeHorizontal()
            {
                owner.DistributeSelectionHorizontal_Click(owner, new RoutedEventArgs());
            }

            internal bool CanDistributeHorizontal()
            {
                // Object distribution uses the same two-selection flag as alignment, not a
                // three-object minimum.
                return idle && hasTwoSelections;
            }

            internal void RunDistributeVertical()
            {
                owner.DistributeSelectionVertical_Click(owner, new RoutedEventArgs());
            }

            internal bool CanDistributeVertical()
            {
                return idle && hasTwoSelections;
            }

            internal void RunMirrorHorizontal()
            {
                owner.MirrorHorizontal_Click(owner, new RoutedEventArgs());
            }

            internal bool CanMirrorHorizontal()
            {
                // The mirror and mirror-copy commands need only one selected object.
                return idle && hasSelection;
            }

            internal void RunMirrorVertical()
            {
                owner.MirrorVertical_Click(owner, new RoutedEventArgs());
            }

            internal bool CanMirrorVertical()
            {
                return idle && hasSelection;
            }

            internal void RunMirrorCopyHorizontal()
            {
                owner.MirrorCopyHorizontal_Click(owner, new RoutedEventArgs());
            }

            internal bool CanMirrorCopyHorizontal()
            {
                return idle && hasSelection;
            }

            internal void RunMirrorCopyVertical()
            {
                owner.MirrorCopyVertical_Click(owner, new RoutedEventArgs());
            }

            internal bool CanMirrorCopyVertical()
            {
                return idle && hasSelection;
            }

            internal void RunAutoNest()
            {
                owner.CompactNestAuto_Click(owner, new RoutedEventArgs());
            }

            internal bool CanAutoNest()
            {
                return idle && hasSelection;
            }

            internal void RunLinearArray()
            {
                owner.OpenArrayLinearDialog_Click(owner, new RoutedEventArgs());
            }

            internal bool CanLinearArray()
            {
                // The array dialogs all require a selection before they can open.
                return idle && hasSelection;
            }

            internal void RunCircularArray()
            {
                owner.OpenArrayCircularDialog_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCircularArray()
            {
                return idle && hasSelection;
            }

            internal void RunGridArray()
            {
                owner.OpenArrayGridDialog_Click(owner, new RoutedEventArgs());
            }

            internal bool CanGridArray()
            {
                return idle && hasSelection;
            }

            internal void RunRepeatArray()
            {
                owner.RepeatLastDuplicateArray_Click(owner, new RoutedEventArgs());
            }

            /// <summary>
            /// Only idle is checked. No selection or earlier array is tested here.
            /// </summary>
            internal bool CanRepeatArray()
            {
                return idle;
            }

            internal void RunOffsetContour()
            {
                owner.OffsetTool_Click(owner, new RoutedEventArgs());
            }

            internal bool CanOffsetContour()
            {
                return idle && hasSelection;
            }

            internal void RunBooleanOperations()
            {
                owner.BooleanOperations_Click(owner, new RoutedEventArgs());
            }

            internal bool CanBooleanOperations()
            {
                // Boolean operations and shape weld need the two-selection flag, while explode
                // needs only one selected object.
                return idle && hasTwoSelections;
            }

            internal void RunWeldShapes()
            {
                owner.WeldSelectedShapes_Click(owner, new RoutedEventArgs());
            }

            internal bool CanWeldShapes()
            {
                return idle && hasTwoSelections;
            }

            internal void RunExplodeShapes()
            {
                owner.ExplodeSelectedShapes_Click(owner, new RoutedEventArgs());
            }

            internal bool CanExplodeShapes()
            {
                return idle && hasSelection;
            }

            internal void RunCutPattern()
            {
                owner.OpenAssistedCutSettings_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCutPattern()
            {
                return idle && hasSelection;
            }

            internal void RunCutOrder()
            {
                owner.OpenCutOrderPreview_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCutOrder()
            {
                // Cut order, tabs and perforation settings open regardless of the selection.
                return idle;
            }

            internal void RunCutTabs()
            {
                owner.OpenCutTabsSettings_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCutTabs()
            {
                return idle;
            }

            internal void RunPerforation()
            {
                owner.OpenPerforationSettings_Click(owner, new RoutedEventArgs());
            }

            internal bool CanPerforation()
            {
                return idle;
            }

            internal void RunThicknessAdapter()
            {
                owner.OpenMaterialThicknessAdapter_Click(owner, new RoutedEventArgs());
            }

            internal bool CanThicknessAdapter()
            {
                // The thickness adapter requires a selection, unlike the neighbouring assembly
                // check and generators hub.
                return idle && hasSelection;
            }

            internal void RunAssembly3D()
            {
                owner.OpenAssemblyCheck_Click(owner, new RoutedEventArgs());
            }

            internal bool CanAssembly3D()
            {
                return idle;
            }

            internal void RunGenerators()
            {
                owner.OpenGeneratorsHub_Click(owner, new RoutedEventArgs());
            }

            internal bool CanGenerators()
            {
                return idle;
            }

            internal void RunFitToView()
            {
                // Fit to view calls a window method directly rather than a click handler. The four
                // view commands have no Can method in this class and never read idle.
                owner.FitWorkspaceToView();
            }

            internal void RunZoomIn()
            {
                owner.ZoomIn_Click(owner, new RoutedEventArgs());
            }

            internal void RunZoomOut()
            {
                owner.ZoomOut_Click(owner, new RoutedEventArgs());
            }

            internal void RunResetZoom()
            {
                owner.ResetZoom_Click(owner, new RoutedEventArgs());
            }

            /// <summary>
            /// Reset zoom shows active when the slider's scale is within 0.01 of 1.0 (100 %). A
            /// scale of 1.005 counts and 1.02 does not. A missing slider is treated as 100 %, so the
            /// command then shows active.
            /// </summary>
            internal bool IsResetZoomActive()
            {
                return Math.Abs(ZoomScaleFromSliderValue(owner.ZoomSlider?.Value ?? 0.0) - 1.0) < 0.01;
            }

            internal void RunSnapToggle()
            {
                // An unset IsChecked counts as false, so an indeterminate toggle becomes checked.
                owner.SnapEnabledToggleButton.IsChecked = !(owner.SnapEnabledToggleButton.IsChecked ?? false);
            }

            internal bool CanSnapToggle()
            {
                return idle;
            }

            internal bool IsSnapToggleActive()
            {
                var toggle = owner.SnapEnabledToggleButton;
                // A missing button and an indeterminate state both read as inactive.
                return toggle != null && (toggle.IsChecked ?? false);
            }

            internal void RunCameraOverlay()
            {
                owner.ToggleCameraOverlay_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCameraOverlay()
            {
                // Follows the toolbar button's own enabled state instead of idle. With no button,
                // the command stays enabled.
                return owner.CameraOverlayToolbarButton?.IsEnabled ?? true;
            }

            internal bool IsCameraOverlayActive()
            {
                // Active reflects the window's live overlay flag, so a change made on the desktop
                // shows here too.
                return owner._cameraOverlayShown;
            }

            internal void RunCameraRefresh()
            {
                owner.RefreshCameraOverlay_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCameraRefresh()
            {
                // Camera refresh and detect need only idle.
                return idle;
            }

            internal void RunCameraDetect()
            {
                owner.CameraVisionDetectButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCameraDetect()
            {
                return idle;
            }

            internal void RunCameraCenter()
            {
                owner.CameraVisionCenterButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCameraCenter()
            {
                // Centering and batch repeat both need the stored single-selection flag.
                return idle && hasSingleSelection;
            }

            internal void RunCameraRepeat()
            {
                owner.CameraVisionBatchButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCameraRepeat()
            {
                return idle && hasSingleSelection;
            }

            internal void RunAddLayer()
            {
                owner.AddLayerButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanAddLayer()
            {
                // The layer commands gate on idle only. Delete layer does not check how many
                // layers exist.
                return idle;
            }

            internal void RunDuplicateLayer()
            {
                owner.DuplicateLayerButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanDuplicateLayer()
            {
                return idle;
            }

            internal void RunDeleteLayer()
            {
                owner.DeleteLayerButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanDeleteLayer()
            {
                return idle;
            }

            internal void RunShowAllLayers()
            {
                owner.ShowAllLayersButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanShowAllLayers()
            {
                return idle;
            }

            internal void RunNewProject()
            {
                owner.NewProject_Click(owner, new RoutedEventArgs());
            }

            internal bool CanNewProject()
            {
                return idle;
            }

            internal void RunOpenProject()
            {
                owner.OpenProject_Click(owner, new RoutedEventArgs());
            }

            internal bool CanOpenProject()
            {
                return idle;
            }

            internal void RunSaveProject()
            {
                owner.SaveProject_Click(owner, new RoutedEventArgs());
            }

            internal bool CanSaveProject()
            {
                return idle;
            }

            internal void RunSaveProjectAs()
            {
                owner.SaveProjectAs_Click(owner, new RoutedEventArgs());
            }

            internal bool CanSaveProjectAs()
            {
                return idle;
            }

            internal void RunImportFile()
            {
                owner.ImportAnySupportedFile_Click(owner, new RoutedEventArgs());
            }

            internal bool CanImportFile()
            {
                return idle;
            }

            internal void RunExportProject()
            {
                owner.ExportWorkspace_Click(owner, new RoutedEventArgs());
            }

            internal bool CanExportProject()
            {
                return idle;
            }

            internal void RunMaterials()
            {
                owner.OpenMaterialsPopup_Click(owner, new RoutedEventArgs());
            }

            internal bool CanMaterials()
            {
                return idle;
            }

            internal void RunSettings()
            {
                owner.OpenSettings_Click(owner, new RoutedEventArgs());
            }

            internal bool CanSettings()
            {
                return idle;
            }

            internal void RunMachineProfiles()
            {
                owner.OpenMachineProfiles_Click(owner, new RoutedEventArgs());
            }

            internal bool CanMachineProfiles()
            {
                return idle;
            }

            internal void RunGrblConsole()
            {
                owner.OpenGrblConsole_Click(owner, new RoutedEventArgs());
            }

            internal bool CanGrblConsole()
            {
                return idle;
            }

            internal void RunLaserPreview()
            {
                // Preview calls the handler that refreshes the main job panel.
                owner.RefreshMainLaserJobPanel_Click(owner, new RoutedEventArgs());
            }

            internal bool CanLaserPreview()
            {
                // Machine-side commands read machineIdle and ignore idle, so a busy editor does
                // not block them.
                return machineIdle;
            }

            internal void RunJobSimulation()
            {
                owner.OpenLaserJobSimulation_Click(owner, new RoutedEventArgs());
            }

            internal bool CanJobSimulation()
            {
                return machineIdle;
            }

            internal void RunFrameTest()
            {
                // Frame test, port refresh, G-code export and time calibration all gate on
                // machineIdle alone.
                owner.MainJobFrameButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanFrameTest()
            {
                return machineIdle;
            }

            internal void RunRefreshPorts()
            {
                owner.MainJobRefreshPortsButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanRefreshPorts()
            {
                return machineIdle;
            }

            internal void RunExportGCode()
            {
                owner.MainJobExportButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanExportGCode()
            {
                return machineIdle;
            }

            internal void RunCalibrateTime()
            {
                owner.MainJobCalibrateTimeButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCalibrateTime()
            {
                return machineIdle;
            }

            internal void RunPointMove()
            {
                // Flips point-move mode from its current live value: enabled becomes disabled and
                // disabled becomes enabled.
                owner.SetPointMoveMode(!owner._pointMoveModeEnabled);
            }

            internal bool CanPointMove()
            {
                return machineIdle;
            }

            internal bool IsPointMoveActive()
            {
                // Read live, so the highlight follows a mode change made on the desktop.
                return owner._pointMoveModeEnabled;
            }

            internal void RunJogUp()
            {
                // The four directional jogs, homing and go-to-zero share the machineIdle gate.
                owner.MainJobJogUpButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanJogUp()
            {
                return machineIdle;
            }

            internal void RunJogLeft()
            {
                owner.MainJobJogLeftButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanJogLeft()
            {
                return machineIdle;
            }

            internal void RunHoming()
            {
                owner.MainJobHomingButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanHoming()
            {
                return machineIdle;
            }

            internal void RunGoToZero()
            {
                owner.MainJobJogZeroButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanGoToZero()
            {
                return machineIdle;
            }

            internal void RunJogRight()
            {
                owner.MainJobJogRightButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanJogRight()
            {
                return machineIdle;
            }

            internal void RunJogDown()
            {
                owner.MainJobJogDownButton_Click(owner, new RoutedEventArgs());
            }

            internal bool CanJogDown()
            {
                return machineIdle;
            }

            internal void RunJogStepPoint1()
            {
                // The preset text goes through Loc.T. IsJogStepPoint1Active reads the step back through
                // GetMainLaserJogStep and compares it with 0.1, so this preset shows active only
                // if the text reads back as 0.1.
                owner.MainJobJogStepTextBox.Text = Loc.T("0,1");
            }

            internal bool CanJogStepPoint1()
            {
                return machineIdle;
            }

            internal bool IsJogStepPoint1Active()
            {
                // The tolerance is 0.001, so a step of 0.1004 shows active and 0.102 does not.
                return Math.Abs(owner.GetMainLaserJogStep() - 0.1) < 0.001;
            }

            internal void RunJogStep1()
            {
                // Follows the 0.1 preset: the text passes through Loc.T, and the Is check compares
                // the read-back step with 1 within 0.001.
                owner.MainJobJogStepTextBox.Text = Loc.T("1");
            }

            internal bool CanJogStep1()
            {
                return machineIdle;
            }

            internal bool IsJogStep1Active()
            {
                return Math.Abs(owner.GetMainLaserJogStep() - 1) < 0.001;
            }

            internal void RunJogStep10()
            {
                owner.MainJobJogStepTextBox.Text = Loc.T("10");
            }

            internal bool CanJogStep10()
            {
                return machineIdle;
            }

            internal bool IsJogStep10Active()
            {
                // A read-back step of 10.0005 counts as this preset, while 10.01 does not.
                return Math.Abs(owner.GetMainLaserJogStep() - 10) < 0.001;
            }

            internal void RunJogStep50()
            {
                owner.MainJobJogStepTextBox.Text = Loc.T("50");
            }

            internal bool CanJogStep50()
            {
                return machineIdle;
            }

            internal bool IsJogStep50Active()
            {
                return Math.Abs(owner.GetMainLaserJogStep() - 50) < 0.001;
            }

            internal void RunCustomGCode()
            {
                owner.OpenCustomGCodeSettings_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCustomGCode()
            {
                // The custom G-code and laser test dialogs are gated like the machine commands, on
                // machineIdle.
                return machineIdle;
            }

            internal void RunLaserTests()
            {
                owner.OpenLaserTestsDialog_Click(owner, new RoutedEventArgs());
            }

            internal bool CanLaserTests()
            {
                return machineIdle;
            }
        }

        private sealed partial class ExtendedRemoteCommandListBuilder
        {
            /// <summary>
            /// Builds a further set of remote commands. Its fields mirror RemoteCommandListBuilder's, and it adds
            /// hasImageSelection.
            /// </summary>
            public MainWindow owner;
            public List<MainWindow.MobileRemoteCommandDefinition> commands;
            /// <summary>
            /// Stored editing gate read by CanCut, CanOpenGCode, CanImportImage and CanImportSvg.
            /// </summary>
            public bool idle;
            /// <summary>
            /// Stored selection flag. Among the checks here, only CanCut reads it.
            /// </summary>
            public bool hasSelection;
            public bool machineIdle;
            public bool hasImageSelection;
            public bool hasSingleSelection;

            /// <summary>
            /// Same as the registration helper in RemoteCommandListBuilder, except the first command registered with an
            /// id wins. A later add with that id is dropped silently, along with its callbacks.
            /// </summary>
            internal void AddCommandOnce(string category, string id, string label, string icon, Action execute, string description = "", Func<bool> enabled = null, Func<bool> active = null, bool danger = false, bool hold = false, ProductFeature? feature = null)
            {
                if (feature.HasValue && !owner.IsProFeatureAvailable(feature.Value))
                {
                    return;
                }

                // Checks every command already in the list, whatever added it, with an ordinal id
                // match, so "cut" and "Cut" both get through. The scan is linear in the list
                // length on every add.
                if (commands.Any(command => string.Equals(command.Id, id, StringComparison.Ordinal)))
                {
                    return;
                }

                // Appended only after both the feature check and the id check pass.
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
            /// Cut forwards to the window's handler with the window as sender, as the other
            /// builder's Run methods do.
            /// </summary>
            internal void RunCut()
            {
                owner.CutSelection_Click(owner, new RoutedEventArgs());
            }

            internal bool CanCut()
            {
                // Needs idle and a stored selection, like copy in the other builder.
                return idle && hasSelection;
            }

            internal void RunOpenGCode()
            {
                owner.OpenExternalGCode_Click(owner, new RoutedEventArgs());
            }

            internal bool CanOpenGCode()
            {
                // Opening external G-code reads only idle, not machineIdle.
                return idle;
            }

            internal void RunImportImage()
            {
                owner.ImportImage_Click(owner, new RoutedEventArgs());
            }

            internal bool CanImportImage()
            {
                // Image and SVG imports need only idle, with no selection requirement.
                return idle;
            }

            internal void RunImportSvg()
            {
                owner.ImportSvg_Click(owner, new RoutedEventArgs());
            }

            internal bool CanImportSvg()
            {
                return idle;
            }
        }
    }
}
