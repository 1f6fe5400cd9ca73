/*
 * SettingsDialogState builds and tracks the settings dialog's controls. It holds the dialog's
 * palette brushes, a reference to every editor control the dialog creates, and a few flags and
 * collections. Factory methods create styled text boxes, check boxes, combo boxes, buttons and
 * titled section panels from those brushes, and pass most labels through Loc.T. The brush fields
 * must be assigned before any factory method runs, because each control copies the brushes at
 * creation time. Slider handlers rewrite the paired value label from the slider's current value,
 * and the Select helpers pick combo items by their Tag, appending a custom item when none matches.
 */
using Microsoft.Win32;
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        private sealed partial class SettingsDialogState
        {
            /// <summary>
            /// Background for text boxes, combo boxes and combo items; CreateComboBox also hands it
            /// to the readable combo style.
            /// </summary>
            public Brush inputBackground;

            public Brush inputForeground;

            public Brush inputBorder;

            public Brush primaryForeground;

            /// <summary>
            /// Accent brushes fill primary buttons and are passed to the combo style as its accent
            /// colors.
            /// </summary>
            public Brush accentBackground;

            public Brush accentBorder;

            /// <summary>
            /// Disabled-state brushes are passed to both the combo and the button styles, so every
            /// styled control greys out the same way.
            /// </summary>
            public Brush disabledInputBackground;

            public Brush disabledInputForeground;

            public Brush buttonBackground;

            public Brush buttonForeground;

            public Brush panelBorder;

            /// <summary>
            /// Picks which hover and pressed colors CreateButton uses. It must be set before
            /// buttons are created, because those brushes are chosen once per button.
            /// </summary>
            public bool isSettingsLight;

            public Brush subtleForeground;

            public Brush panelBackground;

            /// <summary>
            /// Language code recorded when the dialog opened; IsLanguageAtDialogOpen compares
            /// entries against it.
            /// </summary>
            public string languageAtDialogOpen;

            /// <summary>
            /// Each value TextBlock below is paired with the Slider that follows it, and the
            /// matching On...Changed handler writes the slider's formatted value into it.
            /// </summary>
            public TextBlock rotationHandleDistanceValueText;

            public Slider rotationHandleDistanceSlider;

            public TextBlock cornerRadiusHandleDistanceValueText;

            public Slider cornerRadiusHandleDistanceSlider;

            public TextBlock curveHandleDistanceValueText;

            public Slider curveHandleDistanceSlider;

            public Slider uiFontScaleSlider;

            public TextBlock uiFontScaleValueText;

            public TextBlock lineThicknessValueText;

            public Slider lineThicknessSlider;

            /// <summary>
            /// Window whose _uiPreferences the snap-step and snap-tolerance matchers read; it must
            /// be set before those matchers are called.
            /// </summary>
            public MainWindow owner;

            public TextBlock zoomInSpeedValueText;

            public Slider zoomInSpeedSlider;

            public TextBlock zoomOutSpeedValueText;

            public Slider zoomOutSpeedSlider;

            public TextBlock overlayLabelScaleValueText;

            public Slider overlayLabelScaleSlider;

            public TextBlock workspaceContextMenuDistanceValueText;

            public Slider workspaceContextMenuDistanceSlider;

            public ComboBox workspaceGridStepCombo;

            public TextBlock minorGridOpacityValueText;

            public Slider minorGridOpacitySlider;

            public TextBlock majorGridOpacityValueText;

            public Slider majorGridOpacitySlider;

            public TextBlock workspaceBorderThicknessValueText;

            public Slider workspaceBorderThicknessSlider;

            public TextBlock outsideAreaShadeValueText;

            public Slider outsideAreaShadeSlider;

            /// <summary>
            /// Maps each workspace color text box to its preview Border and a brush stored with it
            /// as the automatic color.
            /// </summary>
            public Dictionary<TextBox, (Border Preview, Brush AutomaticBrush)> workspaceColorEditors;

            public TextBlock workspaceRulerTextScaleValueText;

            public Slider workspaceRulerTextScaleSlider;

            public ComboBox interfaceResolutionProfileCombo;

            public CheckBox compactInterfaceModeCheck;

            public TextBlock interfaceResolutionResultText;

            public TextBlock currentWindowsResolutionText;

            public CheckBox laserTestCustomGapCheck;

            public TextBox laserTestCellGapBox;

            public CheckBox laserTestOuterCutCheck;

            public TextBox laserTestOuterCutSpeedBox;

            public TextBox laserTestOuterCutPowerBox;

            public TextBox laserTestOuterCutPassesBox;

            public CheckBox laserTestOuterCutAirAssistCheck;

            public CheckBox laserTestInformationDefaultCheck;

            public CheckBox laserTestIncludeMachineCheck;

            public CheckBox laserTestIncludeDateCheck;

            public CheckBox laserTestIncludeAirAssistCheck;

            public ComboBox settingsSpeedUnitBox;

            /// <summary>
            /// Flag stored with the speed-unit controls; nothing in this class reads or writes it.
            /// </summary>
            public bool updatingSettingsSpeedUnit;

            public TextBox travelSpeedBox;

            public TextBox frameSpeedBox;

            public TextBox laserTestMinSpeedBox;

            public TextBox laserTestMaxSpeedBox;

            public TextBox laserTestLabelSpeedBox;

            public TextBlock settingsSpeedUnitHint;

            public ComboBox settingsLaserTypeBox;

            public TextBox co2RasterOverscanBox;

            public CheckBox co2FirmwareValidationCheck;

            public TextBox framePowerBox;

            public CheckBox co2LowPowerFrameCheck;

            public ComboBox airAssistCommandBox;

            public ComboBox svgDpiModeBox;

            public TextBox svgCustomDpiBox;

            public CheckBox simplifyImportedPathsCheck;

            public TextBox importSimplificationToleranceBox;

            public Window dialog;

            public TextBox defaultExportFolderBox;

            public ComboBox outsideAreaPreflightCombo;

            public ComboBox openCutPathsPreflightCombo;

            public ComboBox tinySegmentsPreflightCombo;

            public ComboBox duplicatePointsPreflightCombo;

            public ComboBox redundantPointsPreflightCombo;

            public ComboBox unsupportedItemsPreflightCombo;

            public ComboBox invalidLayerParametersPreflightCombo;

            public ComboBox rotaryActivePreflightCombo;

            public Grid machineGrid;

            public TextBox grblResponseTimeoutSecondsBox;

            public TextBox grblHandshakeTimeoutSecondsBox;

            public TextBlock machineConnectionDiagnosticResultText;

            public ComboBox jobBaudBox;

            public ComboBox preferredPortBox;

            public Button testMachineConnectionButton;

            public TextBlock machineConnectionSettingsStatusText;

            public TextBlock usbSerialDriverStatusText;

            public Grid importGrid;

            public LaserTestPreferencesConfiguration laserTestPreferencesEditor;

            public Button clearRememberedLaserTestButton;

            public CheckBox projectRecoveryEnabledCheck;

            public TextBox projectRecoveryIdleBox;

            public TextBox projectRecoveryMaximumIntervalBox;

            public TextBox projectRecoveryCopiesBox;

            public CheckBox showWorkspaceLabelsCheck;

            public StackPanel labelCategoriesPanel;

            public CheckBox showPinnedMeasurementsCheck;

            public CheckBox showCadMeasurementLabelsCheck;

            public CheckBox linkGridSnapCheck;

            public ComboBox snapStepCombo;

            public CheckBox showWorkspaceGridCheck;

            public StackPanel workspaceGridOptionsPanel;

            public CheckBox showWorkspaceMinorGridCheck;

            public CheckBox showWorkspaceMajorGridCheck;

            public CheckBox showWorkspaceMachineBorderCheck;

            public CheckBox shadeWorkspaceOutsideAreaCheck;

            public CheckBox showWorkspaceRulerNumbersCheck;

            public CheckBox showWorkspaceRulerTicksCheck;

            public ComboBox workspaceRulerSidesCombo;

            public TextBox workspaceSafetyMarginBox;

            public CheckBox showWorkspaceSafetyMarginCheck;

            public ListBox favoriteFoldersList;

            public List<string> favoriteFoldersEditor;

            public TextBlock recentFilesActionText;

            /// <summary>
            /// Request flags for clearing recent lists; they start false and only code outside this
            /// class sets them.
            /// </summary>
            public bool clearRecentProjectsRequested;

            public bool clearRecentImportedFilesRequested;

            public ComboBox maximumRecentImportedFilesCombo;

            public CheckBox rememberRecentImportedFilesCheck;

            public TextBlock performanceDiagnosticsText;

            public CheckBox automaticLogCleanupCheck;

            public TextBox diagnosticLogRetentionDaysBox;

            public TextBox diagnosticLogMaximumFolderMbBox;

            public Button openControllerSettingsButton;

            public CheckBox checkUpdatesOnStartupCheck;

            public TextBlock updateModeText;

            public TextBlock updateStatusText;

            public Button updateNowButton;

            public Dictionary<string, CheckBox> topToolbarVisibilityChecks;

            public ComboBox themeCombo;

            public ComboBox handleSizeCombo;

            public CheckBox showCreationLabelsCheck;

            public CheckBox showResizeLabelsCheck;

            public CheckBox showRotationAndRadiusLabelsCheck;

            public CheckBox showSnapAndCoordinateLabelsCheck;

            public CheckBox showConstructionConstraintLabelsCheck;

            public CheckBox showLaserPreviewLabelsCheck;

            public ComboBox workspaceMajorGridEveryCombo;

            public ComboBox workspaceGridStyleCombo;

            public CheckBox adaptiveWorkspaceGridCheck;

            public TextBox workspaceMachineAreaColorBox;

            public TextBox workspaceOutsideAreaColorBox;

            public TextBox workspaceMinorGridColorBox;

            public TextBox workspaceMajorGridColorBox;

            public TextBox workspaceBorderColorBox;

            public CheckBox showWorkspaceMachineOriginCheck;

            public CheckBox showWorkspaceMachineAxesCheck;

            public CheckBox showMachinePositionOnWorkspaceCheck;

            public CheckBox showBottomZoomBarCheck;

            public CheckBox showMachineSidebarCheck;

            public CheckBox snapEnabledCheck;

            public CheckBox snapByDefaultCheck;

            public CheckBox snapNodesCheck;

            public CheckBox snapEndpointsCheck;

            public CheckBox snapCentersCheck;

            public CheckBox snapCenterAnchorCheck;

            public CheckBox snapMidpointsCheck;

            public CheckBox snapEdgesCheck;

            public CheckBox snapIntersectionsCheck;

            public ComboBox snapToleranceCombo;

            public ShortcutSettingsEditor shortcutSettingsEditor;

            public CheckBox confirmUnsavedChangesCheck;

            public ComboBox maximumRecentProjectsCombo;

            public CheckBox rememberLastFileDialogFoldersCheck;

            public ComboBox importPlacementCombo;

            public ComboBox dxfUnitlessModeCombo;

            public CheckBox askForDxfUnitlessCheck;

            public CheckBox groupImportedVectorsCheck;

            public CheckBox rememberLastExportFormatCheck;

            public CheckBox exportOnlySelectionCheck;

            public CheckBox exportIncludeHiddenCheck;

            public CheckBox exportIncludeConstructionCheck;

            public ComboBox exportCoordinateDecimalsCombo;

            public CheckBox openExportFolderCheck;

            public ComboBox laserTestDefaultModeCombo;

            public ComboBox laserTestDefaultSizingCombo;

            public TextBox laserTestMinPowerBox;

            public TextBox laserTestMaxPowerBox;

            public TextBox laserTestColumnsBox;

            public TextBox laserTestRowsBox;

            public TextBox laserTestWidthBox;

            public TextBox laserTestHeightBox;

            public TextBox laserTestCellSizeBox;

            public TextBox laserTestSamplePassesBox;

            public CheckBox laserTestSampleAirAssistCheck;

            public TextBox laserTestFillSpacingBox;

            public TextBox laserTestLabelPowerBox;

            public CheckBox laserTestRememberLastValuesCheck;

            public CheckBox requireFrameBeforeStartCheck;

            public CheckBox showSafetyChecklistCheck;

            public TextBox machineWidthBox;

            public TextBox machineHeightBox;

            public ComboBox machineOriginBox;

            public TextBox maxSBox;

            public ComboBox laserModeBox;

            public CheckBox airAssistCheck;

            public CheckBox homeOnConnectCheck;

            public CheckBox returnHomeAtEndCheck;

            public CheckBox autoConnectMachineCheck;

            public CheckBox maintainMachineConnectionCheck;

            public CheckBox rememberLastPortCheck;

            public CheckBox mirrorFullGCodeStreamCheck;

            public ComboBox maximumUndoStatesCombo;

            public ComboBox workspaceFrameRateCombo;

            public ComboBox rasterPreviewQualityCombo;

            public CheckBox simplifyCanvasDuringInteractionCheck;

            public CheckBox graphicsCompatibilityModeCheck;

            /// <summary>
            /// Lookup from a key to a section Border, alongside the contentStack and navPanel the
            /// dialog lays out.
            /// </summary>
            public Dictionary<string, Border> sectionMap;

            public StackPanel contentStack;

            public HashSet<string> resettableSettingsSections;

            public StackPanel navPanel;

            /// <summary>
            /// Font scale recorded as a double; nothing in this class uses it.
            /// </summary>
            public double originalDialogFontScale;

            public ComboBox languageCombo;

            public HashSet<string> hiddenTopToolbarItemsEditor;

            public Button resetButton;

            public Button cancelButton;

            public Button applyButton;

            /// <summary>
            /// Routed handlers kept on the state so they can be reached after the dialog is built.
            /// </summary>
            public RoutedEventHandler primaryRoutedHandler;

            public RoutedEventHandler secondaryRoutedHandler;

            public Func<TopToolbarPreferenceDefinition, bool> topToolbarItemFilter;

            /// <summary>
            /// The constructor sets nothing, so every brush and control field starts null and every
            /// flag false until the dialog code assigns them.
            /// </summary>
            public SettingsDialogState()
            {
            }

            /// <summary>
            /// Builds an opaque brush from RGB bytes; each call allocates a new brush, so the hover
            /// and pressed brushes are not shared between buttons.
            /// </summary>
            private static SolidColorBrush CreateBrush(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

            /// <summary>
            /// Unlike the other factories, the text is shown exactly as given and is not passed
            /// through Loc.T, so numbers and paths are not altered by translation.
            /// </summary>
            internal TextBox CreateTextBox(string value)
            {
                return new TextBox
                {
                    Text = value,
                    Background = inputBackground,
                    Foreground = inputForeground,
                    BorderBrush = inputBorder,
                    BorderThickness = new Thickness(1d),
                    Padding = new Thickness(8d, 6d, 8d, 6d),
                    Margin = new Thickness(0d, 6d, 0d, 0d),
                    MinWidth = 110d
                };
            }

            /// <summary>
            /// Only the label is localized; the checked state is copied once and not bound to any
            /// preference.
            /// </summary>
            internal CheckBox CreateCheckBox(string content, bool isChecked)
            {
                return new CheckBox
                {
                    Content = Loc.T(content),
                    IsChecked = isChecked,
                    Foreground = primaryForeground,
                    Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
                };
            }

            /// <summary>
            /// Plain properties are set first and the readable style is applied last. The style
            /// call receives all seven palette brushes, so it can draw accent and disabled states
            /// without reading fields itself.
            /// </summary>
            internal ComboBox CreateComboBox()
            {
                ComboBox comboBox = new ComboBox();
                comboBox.Background = inputBackground;
                comboBox.Foreground = inputForeground;
                comboBox.BorderBrush = inputBorder;
                comboBox.BorderThickness = new Thickness(1d);
                // The right padding of 28 is much wider than the left padding of 8, which keeps
                // the text clear of the right edge.
                comboBox.Padding = new Thickness(8d, 5d, 28d, 5d);
                comboBox.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
                comboBox.MinHeight = 30d;
                comboBox.MaxDropDownHeight = 260d;
                ApplyVectorforgeReadableComboBoxStyle(comboBox, inputBackground, inputForeground, inputBorder, accentBackground, accentBorder, disabledInputBackground, disabledInputForeground);
                return comboBox;
            }

            /// <summary>
            /// The Tag carries the item's real value, such as an enum or a number.
            /// SelectRecentEntriesCount and SelectWorkspaceGridStep match on it by type, so the
            /// tag's runtime type must match what they test for.
            /// </summary>
            internal ComboBoxItem CreateComboItem(string content, object tag = null)
            {
                return new ComboBoxItem
                {
                    Content = Loc.T(content),
                    Tag = tag,
                    Foreground = inputForeground,
                    Background = inputBackground
                };
            }

            /// <summary>
            /// A primary button gets the accent fill, white text and semi-bold weight; any other
            /// button uses the regular button brushes with medium weight.
            /// </summary>
            internal Button CreateButton(string content, bool primary = false)
            {
                Brush background = (primary ? accentBackground : buttonBackground);
                Brush foreground = (primary ? Brushes.White : buttonForeground);
                Brush borderBrush = (primary ? accentBorder : panelBorder);
                // Hover and pressed fills come from four cases, primary or not, light or dark. In
                // each case the pressed color is darker than the hover color, for example primary
                // light goes from 0,103,184 on hover to 0,88,158 when pressed.
                Brush hoverBackground = (primary ? (isSettingsLight ? CreateBrush(0, 103, 184) : CreateBrush(25, 91, 154)) : (isSettingsLight ? CreateBrush(218, 225, 234) : CreateBrush(45, 52, 61)));
                Brush pressedBackground = (primary ? (isSettingsLight ? CreateBrush(0, 88, 158) : CreateBrush(20, 67, 115)) : (isSettingsLight ? CreateBrush(204, 214, 226) : CreateBrush(27, 32, 39)));
                Button button = new Button
                {
                    Content = Loc.T(content),
                    Height = 36.0,
                    MinWidth = 120.0,
                    Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
                    Padding = new Thickness(14.0, 0.0, 14.0, 0.0),
                    Background = background,
                    BorderBrush = borderBrush,
                    BorderThickness = new Thickness(1d),
                    Foreground = foreground,
                    FontWeight = (primary ? FontWeights.SemiBold : FontWeights.Medium),
                    Cursor = Cursors.Hand,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                // The computed normal, hover and pressed brushes are handed to the style together,
                // so all states are fixed when the button is created.
                ApplyVectorforgeReadableButtonStyle(button, background, foreground, borderBrush, hoverBackground, pressedBackground, disabledInputBackground, disabledInputForeground);
                return button;
            }

            /// <summary>
            /// Stacks a localized title (16 pt, semi-bold), a wrapping subtitle and the given
            /// content inside a rounded panel. The bottom margin of 14 spaces sections when several
            /// are stacked.
            /// </summary>
            internal Border CreateSection(string title, string subtitle, UIElement content)
            {
                StackPanel stackPanel = new StackPanel();
                stackPanel.Children.Add(new TextBlock
                {
                    Text = Loc.T(title),
                    Foreground = primaryForeground,
                    FontSize = 16d,
                    FontWeight = FontWeights.SemiBold
                });
                stackPanel.Children.Add(new TextBlock
                {
                    Text = Loc.T(subtitle),
                    Foreground = subtleForeground,
                    Margin = new Thickness(0.0, 4.0, 0.0, 12.0),
                    TextWrapping = TextWrapping.Wrap
                });
                // The content becomes a child of this panel, so WPF throws if the same element
                // already has a parent elsewhere.
                stackPanel.Children.Add(content);
                return new Border
                {
                    Background = panelBackground,
                    BorderBrush = panelBorder,
                    BorderThickness = new Thickness(1d),
                    CornerRadius = new CornerRadius(8d),
                    Padding = new Thickness(16.0),
                    Margin = new Thickness(0.0, 0.0, 0.0, 14.0),
                    Child = stackPanel
                };
            }

            /// <summary>
            /// The codes are compared ordinally and ignore case, so "IT" matches "it". If no
            /// opening language was recorded, only an entry whose code is also null matches.
            /// </summary>
            internal bool IsLanguageAtDialogOpen((string Code, string DisplayName) item)
            {
                return string.Equals(item.Code, languageAtDialogOpen, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Like the other slider handlers, this ignores sender and e and reads the slider
            /// field. Math.Round uses banker's rounding, so 12.5 shows "12 px" and 13.5 shows "14
            /// px".
            /// </summary>
            internal void OnRotationHandleDistanceChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                // The ! operator only silences a nullable warning; if the slider field is
                // unassigned this line throws.
                rotationHandleDistanceValueText.Text = $"{Math.Round(rotationHandleDistanceSlider!.Value)} px";
            }

            internal void OnCornerRadiusHandleDistanceChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                cornerRadiusHandleDistanceValueText.Text = $"{Math.Round(cornerRadiusHandleDistanceSlider!.Value)} px";
            }

            internal void OnCurveHandleDistanceChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                curveHandleDistanceValueText.Text = $"{Math.Round(curveHandleDistanceSlider!.Value)} px";
            }

            /// <summary>
            /// The label shows the value after the same clamp the scale is limited to. A slider
            /// value of 95 gives 0.95, which is clamped to 1.0 and shown as "100%"; 115 shows
            /// "115%", and anything above 120 shows "120%".
            /// </summary>
            internal void OnUiFontScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                double fontScale = Math.Clamp(uiFontScaleSlider!.Value / 100.0, 1.0, 1.2d);
                uiFontScaleValueText.Text = $"{Math.Round(fontScale * 100.0)}%";
            }

            internal void OnLineThicknessChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                lineThicknessValueText.Text = $"{Math.Round(lineThicknessSlider!.Value)}%";
            }

            /// <summary>
            /// The tolerance of 0.0001 absorbs floating-point error, so 0.30000000000000004 matches
            /// a stored 0.3. The preference is read from owner on every call, not cached.
            /// </summary>
            internal bool MatchesGridSnapStep(double v)
            {
                return Math.Abs(v - owner._uiPreferences.GridSnapStep) < 0.0001;
            }

            /// <summary>
            /// Same comparison as MatchesGridSnapStep, but against the snap tolerance in
            /// millimetres.
            /// </summary>
            internal bool MatchesSnapTolerance(double v)
            {
                return Math.Abs(v - owner._uiPreferences.SnapToleranceMm) < 0.0001;
            }

            internal void OnZoomInSpeedChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                zoomInSpeedValueText.Text = $"{Math.Round(zoomInSpeedSlider!.Value)}%";
            }

            internal void OnZoomOutSpeedChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                zoomOutSpeedValueText.Text = $"{Math.Round(zoomOutSpeedSlider!.Value)}%";
            }

            /// <summary>
            /// Offers three modes, each item tagged with its LaserPreflightRuleMode value.
            /// SelectLaserPreflightRuleMode then chooses the item for selectedMode. The Italian
            /// labels are the source strings passed through Loc.T.
            /// </summary>
            internal ComboBox CreatePreflightRuleCombo(LaserPreflightRuleMode selectedMode)
            {
                ComboBox comboBox = CreateComboBox();
                comboBox.Items.Add(CreateComboItem("Disattivato", LaserPreflightRuleMode.Off));
                comboBox.Items.Add(CreateComboItem("Avvisa", LaserPreflightRuleMode.Warning));
                comboBox.Items.Add(CreateComboItem("Blocca avvio", LaserPreflightRuleMode.Block));
                SelectLaserPreflightRuleMode(comboBox, selectedMode);
                return comboBox;
            }

            internal void SelectRecentEntriesCount(ComboBox combo, int requested, int fallback)
            {
                // A request of zero or less falls back to the default, and the result is clamped
                // between 1 and AbsoluteMaximumRecentEntries. For example, requested 0 with
                // fallback 10 gives 10.
                int count = Math.Clamp((requested <= 0) ? fallback : requested, 1, AbsoluteMaximumRecentEntries);
                // The first item is selected before the search; it stays selected only while an
                // item is being matched.
                combo.SelectedIndex = 0;
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    // Only items whose Tag is a boxed int can match, so an item tagged with
                    // another numeric type is skipped.
                    if (combo.Items[i] is ComboBoxItem { Tag: int tag } && tag == count)
                    {
                        combo.SelectedIndex = i;
                        return;
                    }
                }

                // When no item matches, the count is appended as a new item and selected. With
                // items 5, 10 and 20 and a count of 8, a "8" item tagged 8 is added; a later call
                // with 8 finds it instead of adding a duplicate.
                combo.Items.Add(CreateComboItem(count.ToString(CultureInfo.InvariantCulture), count));
                combo.SelectedIndex = combo.Items.Count - 1;
            }

            internal void OnOverlayLabelScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                overlayLabelScaleValueText.Text = $"{Math.Round(overlayLabelScaleSlider!.Value)}%";
            }

            internal void OnWorkspaceContextMenuDistanceChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                // Formatting is left to FormatWorkspaceContextMenuPointerDistance instead of a
                // fixed unit suffix.
                workspaceContextMenuDistanceValueText.Text = FormatWorkspaceContextMenuPointerDistance(workspaceContextMenuDistanceSlider!.Value);
            }

            internal void SelectWorkspaceGridStep(double requested)
            {
                // NaN or infinity becomes 10; other values are clamped to 0.1–1000, so 2000
                // becomes 1000 and 0.05 becomes 0.1.
                double step = (double.IsFinite(requested) ? Math.Clamp(requested, 0.1, 1000.0) : 10.0);
                for (int i = 0; i < workspaceGridStepCombo!.Items.Count; i++)
                {
                    // Only double tags are compared, within 0.0001, so a step of 2.5000001 selects
                    // the 2.5 item.
                    if (workspaceGridStepCombo.Items[i] is ComboBoxItem { Tag: double tag } && Math.Abs(tag - step) < 0.0001)
                    {
                        workspaceGridStepCombo.SelectedIndex = i;
                        return;
                    }
                }

                // An unmatched step is added as a custom item and selected. The whole label,
                // including the formatted number, is passed through Loc.T, and the item's Tag
                // keeps the clamped step.
                workspaceGridStepCombo.Items.Add(CreateComboItem(Fmt(step) + " mm · personalizzato", step));
                workspaceGridStepCombo.SelectedIndex = workspaceGridStepCombo.Items.Count - 1;
            }

            /// <summary>
            /// The opacity handlers show the slider value as a rounded percentage and do not clamp
            /// it.
            /// </summary>
            internal void OnMinorGridOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                minorGridOpacityValueText.Text = $"{Math.Round(minorGridOpacitySlider!.Value)}%";
            }

            internal void OnMajorGridOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                majorGridOpacityValueText.Text = $"{Math.Round(majorGridOpacitySlider!.Value)}%";
            }

            /// <summary>
            /// The border thickness label is also shown as a percentage of the slider value.
            /// </summary>
            internal void OnWorkspaceBorderThicknessChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                workspaceBorderThicknessValueText.Text = $"{Math.Round(workspaceBorderThicknessSlider!.Value)}%";
            }

            /// <summary>
            /// The outside-area shade is shown the same way as the other percentage sliders, using
            /// Math.Round's banker's rounding.
            /// </summary>
            internal void OnOutsideAreaShadeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                outsideAreaShadeValueText.Text = $"{Math.Round(outsideAreaShadeSlider!.Value)}%";
            }
        }
    }
}
