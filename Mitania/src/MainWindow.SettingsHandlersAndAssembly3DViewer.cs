/*
 * Handles the settings dialog's actions: the machine connection test, opening the controller
 * settings, per-field color picking and clearing, jumping to a section and resetting it. It also
 * holds the interactive state of the 3D assembly preview. The small helper classes each keep the
 * values an event handler or predicate needs, such as a color box, a section key or a geometry
 * matrix. In the preview state, ApplyAssemblyTransforms refills panelLocalTransforms, and surface
 * features, pair link models and pair labels all read that dictionary. For that reason the
 * handlers run ApplyAssemblyTransforms before RefreshPairOverlays. Mouse handlers track the last
 * pointer position and capture the mouse so the rotation gizmo and the viewport keep receiving
 * input while the user drags.
 */
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using WpfPointCollection = System.Windows.Media.PointCollection;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPoint = System.Windows.Point;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using Colors = System.Windows.Media.Colors;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using ListBox = System.Windows.Controls.ListBox;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBox = System.Windows.Controls.TextBox;
using DrawingImage = System.Windows.Media.DrawingImage;
using ImageSource = System.Windows.Media.ImageSource;
using Pen = System.Windows.Media.Pen;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Media.TextFormatting;

#pragma warning disable CA1416
namespace Mitania

{
    public partial class MainWindow : System.Windows.Window
    {
        private sealed partial class SettingsDialogState
        {
            internal async void TestMachineConnectionClicked(object sender, RoutedEventArgs e)
            {
                // Starts at zero only so the compiler sees it as definitely assigned after the
                // short-circuiting check; its value is used only once every parse and range test
                // has passed.
                double handshakeSeconds = 0d;
                // Commas become dots before an invariant-culture parse, so "2,5" and "2.5" both
                // give 2.5. The checks stop at the first failure, and the inclusive ranges are
                // 2–120 s for the response timeout and 3–120 s for the handshake timeout, so "1.9"
                // for the response is rejected.
                bool invalidTimeouts =
                    !double.TryParse(grblResponseTimeoutSecondsBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double responseSeconds) ||
                    responseSeconds < 2d || responseSeconds > 120d ||
                    !double.TryParse(grblHandshakeTimeoutSecondsBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out handshakeSeconds) ||
                    handshakeSeconds < 3d || handshakeSeconds > 120d;

                // Invalid timeouts only produce a message; no connection configuration is built
                // and no diagnostic runs.
                if (invalidTimeouts)
                {
                    machineConnectionDiagnosticResultText.Text = Loc.T("Controlla i timeout: risposta 2-120 secondi, riconoscimento 3-120 secondi.");
                    return;
                }

                // With no selection the null text fails to parse, and so does non-numeric text;
                // both fall back to the configured default baud rate.
                int baud = int.TryParse(jobBaudBox.SelectedItem?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedBaud)
                    ? parsedBaud
                    : owner._appConfig.Machine.DefaultBaudRate;
                GrblConnectionConfiguration config = owner.BuildMachineDiagnosticConnection(ReadPreferredPortName(preferredPortBox), baud);
                // Seconds become whole milliseconds with rounding, so 2.5 s gives 2500 and 3.0004
                // s gives 3000. The handshake timeout is passed before the response timeout.
                await owner.RunMachineConnectionDiagnosticFromSettingsAsync(
                    dialog,
                    testMachineConnectionButton,
                    machineConnectionDiagnosticResultText,
                    config,
                    (int)Math.Round(handshakeSeconds * 1000d),
                    (int)Math.Round(responseSeconds * 1000d));
                // Runs only after the awaited diagnostic returns, so the summary reflects the
                // state left by the test.
                machineConnectionSettingsStatusText.Text = owner.BuildMachineConnectionSettingsStatusText();
            }

            /// <summary>
            /// async void because it is a UI event handler; the button and dialog are passed along
            /// to the window method.
            /// </summary>
            internal async void OpenControllerSettingsClicked(object sender, RoutedEventArgs e)
            {
                await owner.OpenControllerSettingsWindowAsync(openControllerSettingsButton, dialog);
            }
        }

        /// <summary>
        /// One instance per color field binds that field's text box, the brush used when no color
        /// is stored, and the dialog state that applies edits.
        /// </summary>
        private sealed class ColorFieldHandlers
        {
            public TextBox colorBox;
            public Brush automaticBrush;
            public SettingsDialogState scope;

            internal void PickColorClicked(object sender, RoutedEventArgs e)
            {
                // The WinForms dialog is disposed by the using block; these options open the
                // custom-color panel at once and limit choices to solid colors.
                using (var colorDialog = new System.Windows.Forms.ColorDialog
                {
                    AllowFullOpen = true,
                    AnyColor = true,
                    FullOpen = true,
                    SolidColorOnly = true
                })
                {
                    // Seeding order: the stored color text first, otherwise the automatic brush if
                    // it is a solid brush, otherwise the dialog's own default. Only R, G and B are
                    // copied, so any alpha is dropped.
                    string current = GetColorBoxTagText(colorBox);
                    // Any exception raised while converting stored text that is not a valid color
                    // seeds the dialog with white instead of stopping the handler.
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(current))
                        {
                            var color = (Color)ColorConverter.ConvertFromString(current);
                            colorDialog.Color = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
                        }
                        else if (automaticBrush is SolidColorBrush solidBrush)
                        {
                            var color = solidBrush.Color;
                            colorDialog.Color = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
                        }
                    }
                    catch
                    {
                        colorDialog.Color = System.Drawing.Color.White;
                    }

                    // Cancelling leaves the field and its stored value untouched.
                    if (colorDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return;

                    var chosen = colorDialog.Color;
                    // Always written as uppercase #RRGGBB with no alpha; for example R=255, G=128,
                    // B=0 becomes "#FF8000".
                    scope.SetEditorColor(colorBox, $"#{chosen.R:X2}{chosen.G:X2}{chosen.B:X2}");
                }
            }

            internal void ClearColorClicked(object sender, RoutedEventArgs e)
            {
                // Passes an empty value, the same state the picker treats as having no stored
                // color when it seeds from the automatic brush.
                scope.SetEditorColor(colorBox, string.Empty);
            }
        }

        /// <summary>
        /// Links a section key to the Border that displays it; the key and scope are read by
        /// SettingsSectionReset through this entry.
        /// </summary>
        private sealed class SettingsSectionEntry
        {
            public string key;
            public Border section;
            public SettingsDialogState scope;

            internal void JumpToSectionClicked(object sender, RoutedEventArgs e)
            {
                // BringIntoView asks the enclosing scroll host to scroll until the section's
                // Border is visible.
                section.BringIntoView();
            }
        }

        private sealed class SettingsSectionReset
        {
            public TextBlock sectionResetStatus;
            public SettingsSectionEntry entry;

            internal void ResetSectionClicked(object sender, RoutedEventArgs e)
            {
                // Resets by the entry's key through the shared dialog state, then writes the
                // status text into the section's own status block.
                entry.scope.ResetSection(entry.key);
                sectionResetStatus.Text = Loc.T("Valori predefiniti pronti. Premi Applica per salvarli.");
            }
        }

        private sealed class ToolbarEditorFilter
        {
            public HashSet<string> toolbarItemsManagedByEditor;

            internal bool IsNotManagedByEditor(string id)
            {
                // Returns true for ids absent from the set, so a caller can use it as a filter;
                // the set must not be null.
                return !toolbarItemsManagedByEditor.Contains(id);
            }
        }

        private sealed class GeometryPointTransform
        {
            public Matrix geometryMatrix;
            public Func<Point, Point> callerTransform;

            internal Point Apply(Point point)
            {
                // The geometry matrix is applied first and the caller's function second; an
                // identity matrix skips the matrix multiply and gives the same point.
                Point transformed = geometryMatrix.IsIdentity ? point : geometryMatrix.Transform(point);
                return callerTransform(transformed);
            }
        }

        private sealed class GeometryPointMapping
        {
            public Func<Point, Point> transform;
            public Matrix geometryMatrix;

            /// <summary>
            /// Same result as GeometryPointTransform.Apply: geometry matrix first, then the
            /// supplied function.
            /// </summary>
            internal Point Apply(Point point)
            {
                Point transformed = geometryMatrix.IsIdentity ? point : geometryMatrix.Transform(point);
                return transform(transformed);
            }
        }

        private sealed partial class AssemblyPreview3DState
        {
            public MainWindow owner;
            public CheckBox isolatePairCheckBox;
            /// <summary>
            /// Index into availablePairNumbers, not a pair number; the handlers below wrap it or
            /// reset it to 0 when it falls out of range.
            /// </summary>
            public int selectedPairIndex;
            public List<int> availablePairNumbers;
            public List<AssemblyPreviewPairLabel3D> pairLabels;
            public TextBlock selectedPairText;
            public Button previousPairButton;
            public Button nextPairButton;
            /// <summary>
            /// Link models added to the scene are tracked here so the next refresh can remove
            /// exactly them.
            /// </summary>
            public List<Model3D> pairLinkModels;
            public Model3DGroup scene;
            public CheckBox showPairLinksCheckBox;
            public Point origin;
            public double thickness;
            /// <summary>
            /// Per-item transform for the current assembly mode; items missing from it are drawn
            /// untransformed.
            /// </summary>
            public Dictionary<WorkspaceItem, Transform3D> panelLocalTransforms;
            /// <summary>
            /// Label visuals live in the viewport's children rather than the scene group, and are
            /// tracked here for removal.
            /// </summary>
            public List<Viewport2DVisual3D> labelVisuals;
            public Viewport3D viewport;
            public CheckBox showPairNumbersCheckBox;
            public PerspectiveCamera previewCamera;
            public List<AssemblyPreviewPanel3D> panels;
            public Transform3DGroup modelTransform;
            public List<(AssemblyPreviewPanel3D, Model3D)> panelModels;
            public List<(WorkspaceItem, GeometryModel3D)> surfaceFeatureModels;
            public TranslateTransform3D modelCenterOffset;
            public CheckBox assembleAllCheckBox;
            public List<AssemblyPreviewPairEdge3D> pairEdges;
            public CheckBox attachSelectedPairCheckBox;
            public CheckBox preAssemblyViewCheckBox;
            public Border rotationGizmo;
            public AxisAngleRotation3D rotateX;
            public AxisAngleRotation3D rotateY;
            public AxisAngleRotation3D rotateZ;
            /// <summary>
            /// Set while a gizmo drag is in progress and cleared on release; mouse moves are
            /// ignored when it is null.
            /// </summary>
            public Point? gizmoLastMouse;
            public Canvas rotationGizmoCanvas;
            /// <summary>
            /// 0 means free rotation; 1, 2 and 3 drive X, Y and Z alone, as the switch in
            /// RotationGizmoMouseMove shows.
            /// </summary>
            public int gizmoAxisMode;
            /// <summary>
            /// Pointer position at the last viewport button press; set on press and cleared on
            /// release.
            /// </summary>
            public Point? lastMouse;
            public TranslateTransform3D viewPan;
            public PerspectiveCamera camera;
            public double size;
            public Window previewWindow;

            internal bool IsEditablePanelItem(WorkspaceItem item)
            {
                // Construction geometry and locked items are both excluded from editing.
                return !item.IsConstructionGeometry && !owner.IsItemLocked(item);
            }

            /// <summary>
            /// Same rule as panels: a feature is editable only if it is neither construction
            /// geometry nor locked.
            /// </summary>
            internal bool IsEditableFeatureItem(WorkspaceItem item)
            {
                return !item.IsConstructionGeometry && !owner.IsItemLocked(item);
            }

            internal IReadOnlyList<AssemblyPreviewPairLabel3D> VisiblePairLabels()
            {
                // Without isolation, or with an out-of-range index, every label is returned;
                // otherwise a new list holds only the labels whose PairNumber equals the selected
                // pair's number.
                if (isolatePairCheckBox.IsChecked != true || selectedPairIndex < 0 || selectedPairIndex >= availablePairNumbers.Count)
                    return pairLabels;

                int selectedPairNumber = availablePairNumbers[selectedPairIndex];
                return pairLabels.Where(label => label.PairNumber == selectedPairNumber).ToList();
            }

            internal void UpdatePairSelectionUi()
            {
                // With no pairs, navigation and isolation are all disabled and the text shows the
                // empty state.
                if (availablePairNumbers.Count == 0)
                {
                    selectedPairText.Text = Loc.T("Nessuna");
                    previousPairButton.IsEnabled = false;
                    nextPairButton.IsEnabled = false;
                    isolatePairCheckBox.IsEnabled = false;
                    return;
                }

                previousPairButton.IsEnabled = true;
                nextPairButton.IsEnabled = true;
                isolatePairCheckBox.IsEnabled = true;
                // When isolating, the text shows the pair number at selectedPairIndex; otherwise
                // it shows the text for all pairs.
                selectedPairText.Text = isolatePairCheckBox.IsChecked == true
                    ? $"Coppia {availablePairNumbers[selectedPairIndex]}"
                    : "Tutte";
            }

            internal void RefreshPairLinks()
            {
                // Old links are removed first even when links are about to be hidden, so toggling
                // never leaves duplicates in the scene.
                foreach (Model3D model in pairLinkModels)
                    scene.Children.Remove(model);
                pairLinkModels.Clear();

                if (showPairLinksCheckBox.IsChecked != true)
                    return;

                // Links are offset by half the thickness plus 0.45; for a thickness of 18 that
                // gives 9.45. They are placed with the current panelLocalTransforms.
                foreach (GeometryModel3D linkModel in owner.CreateAssemblyPreviewPairLinkModels(VisiblePairLabels(), origin, thickness / 2d + 0.45, panelLocalTransforms))
                {
                    scene.Children.Add(linkModel);
                    pairLinkModels.Add(linkModel);
                }
            }

            internal void RefreshPairLabels()
            {
                // Earlier label visuals are always removed, so unchecking the box or lacking a
                // camera leaves no labels behind.
                foreach (Viewport2DVisual3D visual in labelVisuals)
                    viewport.Children.Remove(visual);
                labelVisuals.Clear();

                if (showPairNumbersCheckBox.IsChecked != true)
                    return;

                if (previewCamera == null)
                    return;

                // Labels are rebuilt for the visible pairs only, and the isolate flag is passed so
                // the display builder knows a single pair is shown.
                foreach (AssemblyPreviewPairLabel3D label in BuildAssemblyPreviewDisplayPanelLabels(VisiblePairLabels(), panels, isolatePairCheckBox.IsChecked == true))
                {
                    // Labels are offset by half the thickness plus 2.2 (11.2 for a thickness of
                    // 18) and receive the model transform and camera as they are now.
                    Viewport2DVisual3D visual = owner.CreateAssemblyPreviewPairLabelVisual(label, origin, thickness / 2d + 2.2, modelTransform, previewCamera, panelLocalTransforms);
                    viewport.Children.Add(visual);
                    labelVisuals.Add(visual);
                }
            }

            internal void RecenterModel()
            {
                // Starts empty so the bounds become the union of every transformed panel and
                // surface-feature geometry.
                Rect3D bounds = Rect3D.Empty;

                foreach (var (_, model) in panelModels)
                {
                    Rect3D modelBounds = TransformAssemblyPreviewModelGeometryBounds(model);
                    UnionAssemblyPreviewBounds(ref bounds, modelBounds);
                }

                foreach (var (_, featureModel) in surfaceFeatureModels)
                {
                    Rect3D featureBounds = TransformAssemblyPreviewModelGeometryBounds(featureModel);
                    UnionAssemblyPreviewBounds(ref bounds, featureBounds);
                }

                // With nothing to measure, the offset goes back to zero instead of keeping a stale
                // center.
                if (bounds.IsEmpty)
                {
                    modelCenterOffset.OffsetX = 0d;
                    modelCenterOffset.OffsetY = 0d;
                    modelCenterOffset.OffsetZ = 0d;
                    return;
                }

                // The center is min plus half the size on each axis, and the offset is its
                // negation. For example, bounds X=10 with SizeX=40 give a center of 30 and
                // OffsetX=-30, which moves the model's center to the origin.
                double centerX = bounds.X + bounds.SizeX / 2d;
                double centerY = bounds.Y + bounds.SizeY / 2d;
                double centerZ = bounds.Z + bounds.SizeZ / 2d;
                modelCenterOffset.OffsetX = -centerX;
                modelCenterOffset.OffsetY = -centerY;
                modelCenterOffset.OffsetZ = -centerZ;
            }

            internal void ApplyAssemblyTransforms()
            {
                // Every model starts back at identity and the dictionary is cleared, so nothing
                // from the previous mode survives a mode change.
                panelLocalTransforms.Clear();

                foreach (var (_, model) in panelModels)
                    model.Transform = Transform3D.Identity;

                foreach (var (_, featureModel) in surfaceFeatureModels)
                    featureModel.Transform = Transform3D.Identity;

                // Modes are checked in priority order (assemble all, then attach the selected
                // pair, then pre-assembly), and each branch returns after recentering.
                if (assembleAllCheckBox.IsChecked == true)
                {
                    Dictionary<WorkspaceItem, Transform3D> assemblyTransforms = CreateAssemblyPreviewAutoAssemblyTransforms(pairEdges, panels, origin, thickness);
                    foreach (var (panel, model) in panelModels)
                    {
                        // A panel without a computed transform stays at identity and gets no
                        // dictionary entry, so its features stay at identity too.
                        if (assemblyTransforms.TryGetValue(panel.Item, out Transform3D transform))
                        {
                            model.Transform = transform;
                            panelLocalTransforms[panel.Item] = transform;
                        }
                    }

                    ApplySurfaceFeatureTransforms();
                    RecenterModel();
                    return;
                }

                if (attachSelectedPairCheckBox.IsChecked == true)
                {
                    // With no pairs this returns with every model at identity and without
                    // recentering.
                    if (availablePairNumbers.Count == 0)
                        return;

                    // An out-of-range index is reset to the first pair before use.
                    if (selectedPairIndex < 0 || selectedPairIndex >= availablePairNumbers.Count)
                        selectedPairIndex = 0;

                    // Mounting a single pair implies isolating it, so the checkbox is forced on
                    // before the transforms are computed.
                    isolatePairCheckBox.IsChecked = true;
                    int pairNumber = availablePairNumbers[selectedPairIndex];
                    Dictionary<WorkspaceItem, Transform3D> mountTransforms = CreateAssemblyPreviewSinglePairMountTransforms(pairLabels, pairNumber, panels, origin, thickness);
                    foreach (var (panel, model) in panelModels)
                    {
                        if (mountTransforms.TryGetValue(panel.Item, out Transform3D transform))
                        {
                            model.Transform = transform;
                            panelLocalTransforms[panel.Item] = transform;
                        }
                    }

                    ApplySurfaceFeatureTransforms();
                    RecenterModel();
                    return;
                }

                // Pre-assembly needs the checkbox and at least two panels; otherwise the
                // untransformed models are only recentered.
                if (preAssemblyViewCheckBox.IsChecked != true || panelModels.Count <= 1)
                {
                    RecenterModel();
                    return;
                }

                // The chosen base panel stays at identity; every other panel, matched by reference
                // to its item, gets a pre-mount transform relative to the base.
                AssemblyPreviewPanel3D basePanel = ChooseAssemblyPreviewBasePanel(panels);
                foreach (var (panel, model) in panelModels)
                {
                    if (!ReferenceEquals(panel.Item, basePanel.Item))
                    {
                        Transform3D transform = CreateAssemblyPreviewPreMountTransform(panel, basePanel, origin);
                        model.Transform = transform;
                        panelLocalTransforms[panel.Item] = transform;
                    }
                }

                ApplySurfaceFeatureTransforms();
                RecenterModel();
            }

            internal void ApplySurfaceFeatureTransforms()
            {
                foreach (var (item, featureModel) in surfaceFeatureModels)
                {
                    // Each feature follows the transform of the item it belongs to, or identity
                    // when that item has none.
                    featureModel.Transform = panelLocalTransforms.TryGetValue(item, out Transform3D transform)
                        ? transform
                        : Transform3D.Identity;
                }
            }

            internal void RefreshPairOverlays()
            {
                // Links first, then labels; both read VisiblePairLabels and panelLocalTransforms.
                RefreshPairLinks();
                RefreshPairLabels();
            }

            internal void ShowPairNumbersChecked(object sender, RoutedEventArgs e)
            {
                RefreshPairLabels();
            }

            internal void ShowPairNumbersUnchecked(object sender, RoutedEventArgs e)
            {
                RefreshPairLabels();
            }

            internal void ShowPairLinksChecked(object sender, RoutedEventArgs e)
            {
                RefreshPairLinks();
            }

            internal void ShowPairLinksUnchecked(object sender, RoutedEventArgs e)
            {
                RefreshPairLinks();
            }

            internal void IsolatePairChecked(object sender, RoutedEventArgs e)
            {
                UpdatePairSelectionUi();
                RefreshPairOverlays();
            }

            internal void IsolatePairUnchecked(object sender, RoutedEventArgs e)
            {
                // Attaching a pair requires isolation, so turning isolation off also turns
                // attachment off before the transforms are recomputed.
                if (attachSelectedPairCheckBox.IsChecked == true)
                    attachSelectedPairCheckBox.IsChecked = false;

                UpdatePairSelectionUi();
                ApplyAssemblyTransforms();
                RefreshPairOverlays();
            }

            internal void PreviousPairClicked(object sender, RoutedEventArgs e)
            {
                if (availablePairNumbers.Count == 0)
                    return;

                // Wraps backwards; with 5 pairs, index 0 becomes (0 - 1 + 5) % 5 = 4.
                selectedPairIndex = (selectedPairIndex - 1 + availablePairNumbers.Count) % availablePairNumbers.Count;
                isolatePairCheckBox.IsChecked = true;
                UpdatePairSelectionUi();
                // Transforms are recomputed before the overlays because links and labels read the
                // new panelLocalTransforms.
                ApplyAssemblyTransforms();
                RefreshPairOverlays();
            }

            internal void NextPairClicked(object sender, RoutedEventArgs e)
            {
                if (availablePairNumbers.Count == 0)
                    return;

                // Wraps forwards; with 5 pairs, index 4 becomes 0.
                selectedPairIndex = (selectedPairIndex + 1) % availablePairNumbers.Count;
                isolatePairCheckBox.IsChecked = true;
                UpdatePairSelectionUi();
                ApplyAssemblyTransforms();
                RefreshPairOverlays();
            }

            internal void PreAssemblyViewChecked(object sender, RoutedEventArgs e)
            {
                ApplyAssemblyTransforms();
                RefreshPairOverlays();
            }

            internal void PreAssemblyViewUnchecked(object sender, RoutedEventArgs e)
            {
                ApplyAssemblyTransforms();
                RefreshPairOverlays();
            }

            internal void AttachSelectedPairChecked(object sender, RoutedEventArgs e)
            {
                // Assemble-all has priority in ApplyAssemblyTransforms, so it must be cleared for
                // the single-pair branch to run.
                if (assembleAllCheckBox.IsChecked == true)
                    assembleAllCheckBox.IsChecked = false;

                isolatePairCheckBox.IsChecked = true;
                ApplyAssemblyTransforms();
                UpdatePairSelectionUi();
                RefreshPairOverlays();
            }

            internal void AttachSelectedPairUnchecked(object sender, RoutedEventArgs e)
            {
                ApplyAssemblyTransforms();
                RefreshPairOverlays();
            }

            internal void AssembleAllChecked(object sender, RoutedEventArgs e)
            {
                // Assemble-all excludes the other modes, so attachment, pre-assembly and isolation
                // are switched off and overlays cover every pair.
                if (attachSelectedPairCheckBox.IsChecked == true)
                    attachSelectedPairCheckBox.IsChecked = false;

                if (preAssemblyViewCheckBox.IsChecked == true)
                    preAssemblyViewCheckBox.IsChecked = false;

                isolatePairCheckBox.IsChecked = false;
                ApplyAssemblyTransforms();
                UpdatePairSelectionUi();
                RefreshPairOverlays();
            }

            internal void AssembleAllUnchecked(object sender, RoutedEventArgs e)
            {
                ApplyAssemblyTransforms();
                RefreshPairOverlays();
            }

            internal void UpdateRotationGizmoToolTip()
            {
                // The "0.#" format keeps at most one decimal, so 12.34° shows as 12.3 and 90° as
                // 90.
                rotationGizmo.ToolTip = Loc.F("Dynamic.220",
                    $"Rotazione 3D\nX: {rotateX.Angle:0.#}°   Y: {rotateY.Angle:0.#}°   Z: {rotateZ.Angle:0.#}°\nTrascina la palla. Vicino alle linee: rosso=X, verde=Y, blu=Z.");
            }

            internal void RotationGizmoMouseDown(object sender, MouseButtonEventArgs args)
            {
                gizmoLastMouse = args.GetPosition(rotationGizmoCanvas);
                // The axis is chosen once at press time by hit testing and is kept for the whole
                // drag.
                gizmoAxisMode = HitTestRotationGizmoAxis(gizmoLastMouse.Value);
                // Capture keeps move and up events flowing to the gizmo when the pointer leaves it
                // during a drag.
                rotationGizmo.CaptureMouse();
                args.Handled = true;
            }

            internal void RotationGizmoMouseUp(object sender, MouseButtonEventArgs args)
            {
                gizmoLastMouse = null;
                gizmoAxisMode = 0;
                rotationGizmo.ReleaseMouseCapture();
                args.Handled = true;
            }

            internal void RotationGizmoMouseMove(object sender, MouseEventArgs args)
            {
                if (!gizmoLastMouse.HasValue || args.LeftButton != MouseButtonState.Pressed)
                    return;

                Point position = args.GetPosition(rotationGizmoCanvas);
                Vector delta = position - gizmoLastMouse.Value;
                // Angles are in degrees, so each pixel of drag turns 0.62°; 10 px gives 6.2°.
                double sensitivity = 0.62;

                switch (gizmoAxisMode)
                {
                    case 1:
                        // The vertical delta is negated, so dragging up 10 px (delta.Y = -10)
                        // raises the X angle by 6.2°.
                        rotateX.Angle = NormalizePreviewAngle(rotateX.Angle - delta.Y * sensitivity);
                        break;
                    case 2:
                        rotateY.Angle = NormalizePreviewAngle(rotateY.Angle + delta.X * sensitivity);
                        break;
                    case 3:
                        rotateZ.Angle = NormalizePreviewAngle(rotateZ.Angle + delta.X * sensitivity);
                        break;
                    // Free mode maps horizontal drag to Z and vertical drag to X, the same as the
                    // single-axis cases.
                    default:
                        rotateZ.Angle = NormalizePreviewAngle(rotateZ.Angle + delta.X * sensitivity);
                        rotateX.Angle = NormalizePreviewAngle(rotateX.Angle - delta.Y * sensitivity);
                        break;
                }

                // Storing the new position makes each move apply only the change since the
                // previous event.
                gizmoLastMouse = position;
                UpdateRotationGizmoToolTip();
                // Labels are rebuilt on every move so they are recreated with the current
                // rotation.
                RefreshPairLabels();
                args.Handled = true;
            }

            internal void ViewportLeftButtonDown(object sender, MouseButtonEventArgs args)
            {
                // Left, right and middle presses all share lastMouse and the same viewport
                // capture.
                lastMouse = args.GetPosition(viewport);
                viewport.CaptureMouse();
            }

            internal void ViewportRightButtonDown(object sender, MouseButtonEventArgs args)
            {
                lastMouse = args.GetPosition(viewport);
                viewport.CaptureMouse();
            }

            internal void ViewportMouseDown(object sender, MouseButtonEventArgs args)
            {
                if (args.ChangedButton == MouseButton.Middle)
                {
                    lastMouse = args.GetPosition(viewport);
                    viewport.CaptureMouse();
                }
            }

            internal void ViewportLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                // Capture is kept while another button is still held, so a drag using two buttons
                // is not cut short.
                if (Mouse.RightButton != MouseButtonState.Pressed && Mouse.MiddleButton != MouseButtonState.Pressed)
                {
                    lastMouse = null;
                    viewport.ReleaseMouseCapture();
                }
            }

            internal void ViewportRightButtonUp(object sender, MouseButtonEventArgs e)
            {
                if (Mouse.LeftButton != MouseButtonState.Pressed && Mouse.MiddleButton != MouseButtonState.Pressed)
                {
                    lastMouse = null;
                    viewport.ReleaseMouseCapture();
                }
            }

            internal void ViewportMouseUp(object sender, MouseButtonEventArgs args)
            {
                // The middle button is released only through this general handler, so its
                // ChangedButton is checked before the other buttons' state.
                if (args.ChangedButton == MouseButton.Middle &&
                    Mouse.LeftButton != MouseButtonState.Pressed &&
                    Mouse.RightButton != MouseButtonState.Pressed)
                {
                    lastMouse = null;
                    viewport.ReleaseMouseCapture();
                }
            }
        }

    }
}
