/*
 * Routes each window key press through an ordered chain of handlers, each of which either consumes
 * the key and returns true or returns false so the next one sees it; the order decides which
 * feature wins a key. A typed CAD command lives in _cadCommandBuffer, which the shortcut seeding,
 * the Backspace/Enter handling, the text routing and Escape all read or reset. The rest reads the
 * import and export preferences. Placement modes and DXF unit modes convert to and from lowercase
 * strings. Unitless DXF coordinates are rescaled, optionally after a modal prompt with a size
 * preview. Imported polylines are simplified, export items are filtered, and the export extension
 * and folder are remembered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mitania.Licensing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns false when nothing is being created. Rectangle and numeric-shape creation go through
    /// their own cancel routines. Any other kind is torn down by hand: its visual and item are
    /// removed, the creation fields and numeric input states are reset, and mouse capture and the
    /// cursor override are dropped. All three paths then share the cleanup below.
    /// </summary>
    private bool CancelActiveCreationFromDelete()
    {
        if (_creationItem == null)
        {
            return false;
        }

        // The else branch sets _creationItem to null, so the label is read first for the status
        // message at the end.
        var itemKindLabel = _creationItem.KindLabel;
        if (IsLiveRectangleCreation())
        {
            CancelRectangleCreation(null);
        }
        else if (IsLiveNumericShapeCreation())
        {
            CancelNumericShapeCreation(null);
        }
        else
        {
            var item = _creationItem;
            if (item.Visual != null)
            {
                WorkspaceCanvas.Children.Remove(item.Visual);
            }

            _workspaceItems.Remove(item);
            _creationItem = null;
            _creationRegularPolygonSides = 0;
            _creationRegularShapeKind = RegularShapeKind.Polygon;
            _creationPerfectShape = false;
            _interactionMode = WorkspaceInteractionMode.None;
            ResetRectangleNumericCreationState();
            ResetShapeNumericCreationState();
            ResetAdvancedLineNumericInputState();
            // Releasing capture and the cursor override keeps later pointer input from still going
            // to the canvas as part of the cancelled creation gesture.
            WorkspaceCanvas.ReleaseMouseCapture();
            Mouse.OverrideCursor = null;
            ClearWorkspaceCreationProjectionGuide();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
        }

        // Shared cleanup for every branch: it deselects, clears both the dynamic input and the CAD
        // command buffers, and refreshes the inspector, the previews and the status.
        SelectItem(null);
        HideSnapCadGuide();
        ClearWorkspaceCreationProjectionGuide();
        _cadDynamicInputBuffer = string.Empty;
        ClearCadCommandBuffer();
        HideCadDynamicInputOverlay();
        RefreshSelectionVisuals();
        UpdateInspector();
        RefreshLaserPreviewDiagnostics();
        RefreshCamPreviewOverlayFromCurrentWorkspace();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(Loc.F("Status.013", $"{itemKindLabel} in creazione eliminato."));
        return true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so this check
        // and the ones below look at SystemKey. Screenshot keys stay unhandled so the system still
        // receives them.
        if (IsWindowsScreenshotKey(e.Key == Key.System ? e.SystemKey : e.Key))
        {
            e.Handled = false;
            return;
        }

        if (TryHandleInlineTextEditorKeyDown(e))
        {
            return;
        }

        // While a text box has the key, only Escape goes on through the chain. History shortcuts
        // are still offered in the transform inspector context, and everything else is left to the
        // text box.
        if (IsTextEntryShortcutContext(e) && e.Key != Key.Escape)
        {
            if (IsTransformInspectorHistoryShortcutContext(e))
            {
                TryHandleHistoryShortcut(sender, e);
            }
            return;
        }

        if (TryHandleHistoryShortcut(sender, e))
        {
            return;
        }

        // Escape first cancels a typed CAD command or a point command. Only when neither is active
        // does it return to selection, and the key is marked handled either way.
        if (e.Key == Key.Escape)
        {
            if (TryHandleCadModeEscape(e))
            {
                return;
            }

            ReturnToSelectionFromEscape();
            e.Handled = true;
            return;
        }

        if (TryHandleContextualHelpKey(e))
        {
            return;
        }

        if (TryHandleCameraVisionKey(e))
        {
            return;
        }

        if (TryHandleAdvancedNodeShortcut(e.Key))
        {
            e.Handled = true;
            return;
        }

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;

        if (TryHandleShapeCornerNumericInputKey(e))
        {
            return;
        }

        if (TryHandleRotationNumericInputKey(e))
        {
            return;
        }

        // D and Q with no modifier start the distance constraint tool only when the pro feature is
        // available. The key is consumed in both cases, so it never reaches the shortcuts further
        // down.
        if (modifiers == ModifierKeys.None && (key == Key.D || key == Key.Q))
        {
            if (IsProFeatureAvailable(ProductFeature.ConstructionCad))
            {
                StartDistanceConstraintTool();
            }

            e.Handled = true;
            return;
        }

        // Numeric creation input is checked before the CAD handlers so that digits, Tab and Enter
        // typed into a size go to the shape and do not extend or run a CAD command.
        if (TryHandleNativeCreationNumericInputBeforeCad(e))
        {
            return;
        }

        if (TryHandleCadModeKeyDown(e, key, modifiers))
        {
            return;
        }

        if (ShouldRouteCadTextInput(e, key, modifiers))
        {
            return;
        }

        if (TryHandleRectangleNumericCreationKey(e))
        {
            return;
        }

        if (TryHandleShapeNumericCreationKey(e))
        {
            return;
        }

        if (TryHandleAdvancedLineNumericKey(e))
        {
            return;
        }

        // Pressing Ctrl switches to temporary selection. Handled is not set, so the event keeps
        // routing.
        if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
        {
            BeginTemporarySelectShortcut();
            return;
        }

        key = e.Key == Key.System ? e.SystemKey : e.Key;
        modifiers = Keyboard.Modifiers;
        // Line-tool shortcuts apply only while no manual perforation line is pending.
        if (_currentTool == WorkspaceTool.Line && !_pendingManualPerforationLine && TryHandleAdvancedLineShortcut(e))
        {
            return;
        }

        if (TryHandleObjectNudgeKey(e))
        {
            return;
        }

        // This runs without returning. For example, a plain L that begins a registered alias seeds
        // the CAD buffer with "L", and the key still reaches the configured shortcut handler next.
        if (modifiers == ModifierKeys.None && IsImmediateWorkspaceShortcutKey(key))
        {
            SeedCadCommandAliasFromImmediateShortcut(key);
        }

        if (TryHandleConfiguredWorkspaceShortcut(sender, e))
        {
            return;
        }

        // Delete has a fixed priority: a shape under creation, then the active node of a polyline
        // in the Nodes tool, then a pinned measurement, then the whole selection. Other keys are
        // left unhandled.
        switch (e.Key)
        {
            case Key.Delete:
                if (_creationItem != null)
                {
                    CancelActiveCreationFromDelete();
                    e.Handled = true;
                    break;
                }

                if (_currentTool == WorkspaceTool.Nodes && _selectedItem != null && _selectedItem.Kind == WorkspaceItemKind.Polyline)
                {
                    DeleteActiveNode_Click(sender, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                }

                if (_selectedPinnedMeasurement != null)
                {
                    RemovePinnedMeasurement(_selectedPinnedMeasurement);
                    e.Handled = true;
                    break;
                }

                if (GetSelectedItems().Count > 0)
                {
                    DeleteSelection_Click(sender, new RoutedEventArgs());
                    e.Handled = true;
                }
                break;
        }
    }

    private void SnapHelpButton_Click(object sender, RoutedEventArgs e)
    {
        // The popup may be absent, and then the button does nothing. Otherwise each click toggles
        // it.
        if (SnapHelpPopup == null)
        {
            return;
        }

        SnapHelpPopup.IsOpen = !SnapHelpPopup.IsOpen;
    }

    private void SnapOptionsButton_Click(object sender, RoutedEventArgs e)
    {
        // The options popup opens only while CAD snapping is enabled in the preferences.
        if (SnapOptionsPopup == null || !_uiPreferences.SnapCadEnabled)
        {
            return;
        }

        SnapOptionsPopup.IsOpen = !SnapOptionsPopup.IsOpen;
    }

    /// <summary>
    /// Arrow keys move the unlocked selection: 1 mm, 10 mm with Shift, 0.1 mm with Ctrl and
    /// 0.01 mm with Ctrl+Shift. Without such a selection the key is left to other handlers.
    /// </summary>
    private bool TryHandleObjectNudgeKey(KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is not (Key.Left or Key.Right or Key.Up or Key.Down))
        {
            return false;
        }

        // Locked items are never moved. If every selected item is locked, the arrow key falls
        // through to later handlers.
        var selected = GetSelectedItems().Where(item => !IsItemLocked(item)).ToList();
        if (selected.Count == 0)
        {
            return false;
        }

        // Any other modifier combination, such as Alt, uses the standard step.
        double step = Keyboard.Modifiers switch
        {
            ModifierKeys.Shift => KeyboardNudgeLargeMillimeters,
            ModifierKeys.Control => KeyboardNudgeFineMillimeters,
            ModifierKeys.Control | ModifierKeys.Shift => KeyboardNudgeUltraFineMillimeters,
            _ => KeyboardNudgeStandardMillimeters
        };
        double deltaX = key == Key.Left ? -step : key == Key.Right ? step : 0;
        // Y grows downward on the canvas, so Up gives a negative deltaY. For example, Shift+Up
        // gives (0, -KeyboardNudgeLargeMillimeters).
        double deltaY = key == Key.Up ? -step : key == Key.Down ? step : 0;
        // Each key press takes its own undo snapshot before moving, so one undo reverses one
        // nudge.
        SaveStateForUndo("TryHandleObjectNudgeKey");
        NudgeSelectedObjectsFromKeyboard(selected, deltaX, deltaY);
        MarkProjectChangedForRecovery();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// A plain letter that begins a registered CAD alias, such as L for LINE or C for CIRCLE.
    /// </summary>
    private bool IsImmediateWorkspaceShortcutKey(Key key)
    {
        // For A–Z, Key.ToString() is the single letter, which is compared case-insensitively as a
        // prefix. For example, Key.C matches an alias "CIRCLE".
        return key >= Key.A && key <= Key.Z &&
               _cadCommandRegistry.Keys.Any(alias => alias.StartsWith(key.ToString(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Starts the CAD command buffer with the shortcut letter, so typing on completes the alias.
    /// The flag lets the next workspace click clear the seed instead of being spent on it.
    /// </summary>
    private void SeedCadCommandAliasFromImmediateShortcut(Key key)
    {
        // The buffer is replaced, not appended. In the key chain this is only reached with an
        // empty buffer, because ShouldRouteCadTextInput stops plain letters earlier once a command
        // is being typed.
        _cadCommandBuffer = key.ToString();
        _cadCommandBufferSeededByShortcut = true;
        RefreshCadDynamicInputOverlay();
    }

    /// <summary>
    /// While a shape or line is being created with numeric entry, its own handlers get the key
    /// first, so digits, Tab and Enter are not taken as a CAD command.
    /// </summary>
    private bool TryHandleNativeCreationNumericInputBeforeCad(KeyEventArgs e)
    {
        // The handlers short-circuit, so the first one that consumes the key wins and the others
        // never see it.
        return IsNativeCreationNumericInputActive() &&
               (TryHandleRectangleNumericCreationKey(e) || TryHandleShapeNumericCreationKey(e) || TryHandleAdvancedLineNumericKey(e));
    }

    /// <summary>
    /// Escape first cancels a typed CAD command or a pending move/copy point command; only when
    /// neither is active does it fall through to the return to selection.
    /// </summary>
    private bool TryHandleCadModeEscape(KeyEventArgs e)
    {
        // A buffer holding only whitespace counts as empty here. With no point command pending,
        // Escape is left to ReturnToSelectionFromEscape.
        if (string.IsNullOrWhiteSpace(_cadCommandBuffer) && _cadPointCommand == CadPointCommandKind.None)
        {
            return false;
        }

        ClearCadCommandBuffer();
        // The point command kind, stage and captured items are reset together, so a later command
        // does not resume halfway through an old one.
        _cadPointCommand = CadPointCommandKind.None;
        _cadPointCommandStage = 0;
        _cadPointCommandItems = Array.Empty<WorkspaceItem>();
        HideCadDynamicInputOverlay();
        UpdateStatus("Comando CAD annullato.");
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// While a CAD command is typed, Backspace corrects it and Enter or Space runs the registered
    /// alias, as the dynamic input hint says. Anything else, and every key with Ctrl or Alt, is
    /// left to the other handlers.
    /// </summary>
    private bool TryHandleCadModeKeyDown(KeyEventArgs e, Key key, ModifierKeys modifiers)
    {
        // Keys with Ctrl or Alt bypass the buffer, so those shortcuts keep working while a command
        // is being typed.
        if (string.IsNullOrEmpty(_cadCommandBuffer) || (modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0)
        {
            return false;
        }

        if (key == Key.Back)
        {
            // The check above guarantees at least one character, so dropping the last one is
            // always possible. For example, "LIN" becomes "LI".
            _cadCommandBuffer = _cadCommandBuffer[..^1];
            if (_cadCommandBuffer.Length == 0)
            {
                // When the last character is erased, the buffer is cleared through
                // ClearCadCommandBuffer instead of being left as an empty string.
                ClearCadCommandBuffer();
            }

            RefreshCadDynamicInputOverlay();
            e.Handled = true;
            return true;
        }

        if (key is Key.Enter or Key.Space)
        {
            // The alias is trimmed and the buffer cleared before the command runs, so the command
            // starts with an empty buffer. An unknown alias only produces a status message.
            string alias = _cadCommandBuffer.Trim();
            ClearCadCommandBuffer();
            RefreshCadDynamicInputOverlay();
            if (_cadCommandRegistry.TryGetValue(alias, out CadCommandRegistration? registration))
            {
                registration.Execute();
            }
            else
            {
                UpdateStatus(Loc.F("Comando CAD sconosciuto: {0}", alias));
            }

            e.Handled = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// While a CAD command is being typed, letters and digits are left unhandled so they reach the
    /// text input that extends the command instead of the configured shortcuts.
    /// </summary>
    private bool ShouldRouteCadTextInput(KeyEventArgs e, Key key, ModifierKeys modifiers)
    {
        // Returning true without setting Handled ends the key-down chain but leaves the event
        // unhandled. The character can then still arrive as text input and extend the command.
        return !string.IsNullOrEmpty(_cadCommandBuffer) &&
               (modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == 0 &&
               ((key >= Key.A && key <= Key.Z) || (key >= Key.D0 && key <= Key.D9) || (key >= Key.NumPad0 && key <= Key.NumPad9));
    }

    private void UpdateStatus(string text)
    {
        // The text is passed through Loc.T, so callers pass either a key or an already formatted
        // message.
        StatusTextBlock.Text = Loc.T(text);
    }

    private static ImportPlacementMode ParseImportPlacementMode(string? value)
    {
        // Null, blank and unknown values all parse to CurrentBehavior. Matching ignores case and
        // surrounding spaces, so " Viewport-Center " gives ViewportCenter.
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "machine-center" => ImportPlacementMode.MachineCenter,
            "viewport-center" => ImportPlacementMode.ViewportCenter,
            "workspace-origin" => ImportPlacementMode.WorkspaceOrigin,
            _ => ImportPlacementMode.CurrentBehavior
        };
    }

    private static string SerializeImportPlacementMode(ImportPlacementMode value)
    {
        // CurrentBehavior is written as "current", which has no case in the parser and so maps
        // back to CurrentBehavior through its default arm. The round trip is therefore stable.
        return value switch
        {
            ImportPlacementMode.MachineCenter => "machine-center",
            ImportPlacementMode.ViewportCenter => "viewport-center",
            ImportPlacementMode.WorkspaceOrigin => "workspace-origin",
            _ => "current"
        };
    }

    private static DxfUnitlessMode ParseDxfUnitlessMode(string? value)
    {
        // "automatic" is written for AutomaticMillimeters and is parsed back through the default
        // arm, like any unknown or missing value.
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "millimeters" => DxfUnitlessMode.Millimeters,
            "centimeters" => DxfUnitlessMode.Centimeters,
            "inches" => DxfUnitlessMode.Inches,
            _ => DxfUnitlessMode.AutomaticMillimeters
        };
    }

    private static string SerializeDxfUnitlessMode(DxfUnitlessMode value)
    {
        return value switch
        {
            DxfUnitlessMode.Millimeters => "millimeters",
            DxfUnitlessMode.Centimeters => "centimeters",
            DxfUnitlessMode.Inches => "inches",
            _ => "automatic"
        };
    }

    private void ResolveConfiguredImportPlacement(ref Point startCanvasPoint, ref bool centerFirstItemOnPoint)
    {
        // CurrentBehavior has no case, so it leaves both ref arguments as the caller set them. The
        // two center modes center the first item on the point, while WorkspaceOrigin places it at
        // canvas (0,0) without centering.
        switch (_uiPreferences.ImportPlacement)
        {
            case ImportPlacementMode.MachineCenter:
                startCanvasPoint = GetImportCenterCanvasPoint();
                centerFirstItemOnPoint = true;
                break;
            case ImportPlacementMode.ViewportCenter:
                startCanvasPoint = ScreenToCanvas(GetWorkspaceViewportCenter());
                centerFirstItemOnPoint = true;
                break;
            case ImportPlacementMode.WorkspaceOrigin:
                startCanvasPoint = new Point();
                centerFirstItemOnPoint = false;
                break;
        }
    }

    private bool TryApplyConfiguredDxfUnits(DxfImportResult import, string filePath)
    {
        // Files that declare their units pass unchanged. False is returned only when the unit
        // prompt is cancelled, which tells the caller to abort the import.
        if (!IsDxfUnitless(import)) return true;
        var mode = _uiPreferences.DxfUnitlessHandling;
        // The preference supplies the mode, and when asking is enabled the dialog's choice
        // replaces it through the out argument.
        if (_uiPreferences.AskForDxfUnitlessUnits && !TryPromptForDxfUnitlessMode(filePath, import, mode, out mode))
        {
            return false;
        }
        var scale = GetDxfUnitScale(mode);
        // A scale of 1 skips rewriting every point. For example, centimeters gives scale 10, so a
        // point at (12.5, 4) becomes (125, 40).
        if (Math.Abs(scale - 1d) > 0.0000001)
        {
            ScaleDxfImportResult(import, scale);
        }
        var label = mode switch
        {
            DxfUnitlessMode.Centimeters => "centimetri",
            DxfUnitlessMode.Inches => "pollici",
            _ => "millimetri"
        };
        import.SourceUnits = $"Unità non dichiarate (interpretate come {label})";
        return true;
    }

    private static bool IsDxfUnitless(DxfImportResult import)
    {
        // Unitless input is recognised only from the SourceUnits text, by either the Italian or
        // the English marker. After relabelling at the end of the method, the text still contains
        // "non dichiarate".
        return import.SourceUnits.Contains("non dichiarate", StringComparison.OrdinalIgnoreCase)
            || import.SourceUnits.Contains("unitless", StringComparison.OrdinalIgnoreCase);
    }

    private static double GetDxfUnitScale(DxfUnitlessMode mode)
    {
        // Millimeters and AutomaticMillimeters both map to 1, so only centimeters and inches
        // change the coordinates.
        return mode switch
        {
            DxfUnitlessMode.Centimeters => 10d,
            DxfUnitlessMode.Inches => SvgMillimetresPerInch,
            _ => 1d
        };
    }

    /// <summary>
    /// Path points, text positions and text heights are scaled in place. UnitScaleToMillimeters is
    /// multiplied, not set, so it also carries any scale that was already applied.
    /// </summary>
    private static void ScaleDxfImportResult(DxfImportResult import, double scale)
    {
        foreach (var path in import.Paths)
        {
            for (var i = 0; i < path.Points.Count; i++)
            {
                var point = path.Points[i];
                path.Points[i] = new Point(point.X * scale, point.Y * scale);
            }
        }
        foreach (var text in import.Texts)
        {
            text.Position = new Point(text.Position.X * scale, text.Position.Y * scale);
            text.Height *= scale;
        }
        import.UnitScaleToMillimeters *= scale;
    }

    private bool TryPromptForDxfUnitlessMode(
        string filePath,
        DxfImportResult import,
        DxfUnitlessMode initialMode,
        out DxfUnitlessMode selectedMode)
    {
        // The dialog offers only explicit units, so AutomaticMillimeters is preselected as
        // Millimeters. The out value is set before the dialog opens, so it holds a value even when
        // the dialog is cancelled.
        selectedMode = initialMode == DxfUnitlessMode.AutomaticMillimeters
            ? DxfUnitlessMode.Millimeters
            : initialMode;
        var dialog = new Window
        {
            Title = Loc.T("Unità DXF non dichiarate"),
            Owner = this,
            Width = 520,
            MinWidth = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            ShowInTaskbar = false
        };
        ResponsiveWindowSizing.AttachDialogBounds(dialog, 420, 280, 680, 560);

        // Five auto-height rows hold, from top to bottom, the file name, the message, the unit
        // list, the size preview and the buttons.
        var grid = new Grid { Margin = new Thickness(18) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var fileTitle = new TextBlock
        {
            Text = Path.GetFileName(filePath),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        grid.Children.Add(fileTitle);

        var message = new TextBlock
        {
            Text = Loc.T("Il file non dichiara l'unità di misura. Scegli come interpretare le coordinate prima dell'importazione."),
            Margin = new Thickness(0, 10, 0, 10),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(message, 1);
        grid.Children.Add(message);

        var units = new ComboBox { MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
        units.Items.Add(new ComboBoxItem { Content = Loc.T("Millimetri"), Tag = DxfUnitlessMode.Millimeters });
        units.Items.Add(new ComboBoxItem { Content = Loc.T("Centimetri"), Tag = DxfUnitlessMode.Centimeters });
        units.Items.Add(new ComboBoxItem { Content = Loc.T("Pollici"), Tag = DxfUnitlessMode.Inches });
        units.SelectedIndex = selectedMode == DxfUnitlessMode.Centimeters ? 1 : selectedMode == DxfUnitlessMode.Inches ? 2 : 0;
        Grid.SetRow(units, 2);
        grid.Children.Add(units);

        var preview = new TextBlock
        {
            Margin = new Thickness(0, 12, 0, 0),
            Foreground = Brushes.DimGray,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(preview, 3);
        grid.Children.Add(preview);

        // The bounds are taken once from the unscaled import, and each refresh only multiplies
        // them. For example, 100 × 50 raw units shown as centimeters read "1000.000 × 500.000 mm".
        var rawBounds = GetDxfImportBounds(import);
        void RefreshPreview()
        {
            var scale = GetDxfUnitScale(units.SelectedItem is ComboBoxItem item && item.Tag is DxfUnitlessMode parsed ? parsed : DxfUnitlessMode.Millimeters);
            var width = rawBounds.Width * scale;
            var height = rawBounds.Height * scale;
            preview.Text = $"Anteprima: {width:0.000} × {height:0.000} mm";
        }

        units.SelectionChanged += (_, _) => RefreshPreview();
        RefreshPreview();

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // IsCancel and IsDefault bind Escape and Enter to these buttons.
        var cancel = new Button { Content = Loc.T("Annulla"), Width = 90, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var ok = new Button { Content = Loc.T("Importa"), Width = 90, IsDefault = true };
        cancel.Click += (_, _) => dialog.DialogResult = false;
        ok.Click += (_, _) => dialog.DialogResult = true;
        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        Grid.SetRow(actions, 4);
        grid.Children.Add(actions);

        dialog.Content = new ScrollViewer
        {
            Content = grid,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Any close other than Importa, including the window's close button, gives false and the
        // import stops.
        if (dialog.ShowDialog() != true) return false;
        selectedMode = (units.SelectedItem as ComboBoxItem)?.Tag is DxfUnitlessMode parsed ? parsed : DxfUnitlessMode.Millimeters;
        return true;
    }

    private static Rect GetDxfImportBounds(DxfImportResult import)
    {
        // Text anchors count toward the extent, and points with NaN or infinite coordinates are
        // dropped. With no usable points, Rect.Empty is returned.
        var points = import.Paths
            .SelectMany(path => path.Points)
            .Concat(import.Texts.Select(text => text.Position))
            .Where(point => double.IsFinite(point.X) && double.IsFinite(point.Y))
            .ToList();
        if (points.Count == 0) return Rect.Empty;
        var left = points.Min(point => point.X);
        var top = points.Min(point => point.Y);
        var right = points.Max(point => point.X);
        var bottom = points.Max(point => point.Y);
        return new Rect(left, top, Math.Max(0d, right - left), Math.Max(0d, bottom - top));
    }

    private void ApplyConfiguredImportSimplification(List<WorkspaceItem> items)
    {
        if (!_uiPreferences.SimplifyImportedPaths) return;
        // The tolerance is clamped to 0.001–5 mm. Polylines with fewer than four points are left
        // alone.
        var tolerance = Math.Clamp(_uiPreferences.ImportSimplificationToleranceMm, 0.001d, 5d);
        foreach (var item in items)
        {
            if (item.Kind != WorkspaceItemKind.Polyline || item.PolylinePoints.Count < 4) continue;
            var simplified = SimplifyPolylineByTolerance(item.PolylinePoints, item.IsClosedPolyline, tolerance);
            var minimumPoints = item.IsClosedPolyline ? 3 : 2;
            // The simplified points are kept only if a closed shape still has at least three of
            // them and an open one at least two, and only if the count actually dropped.
            if (simplified.Count >= minimumPoints && simplified.Count < item.PolylinePoints.Count)
            {
                item.PolylinePoints = simplified;
            }
        }
    }

    private List<WorkspaceItem> GetWorkspaceItemsForExport()
    {
        // The export takes either the selection or all items. Hidden items and construction
        // geometry are then filtered out according to the preferences, and Distinct removes any
        // item listed twice.
        IEnumerable<WorkspaceItem> items = _uiPreferences.ExportOnlySelection ? GetSelectedItems() : _workspaceItems;
        if (!_uiPreferences.ExportIncludeHiddenItems)
        {
            items = items.Where(IsItemVisible);
        }
        if (!_uiPreferences.ExportIncludeConstructionGeometry)
        {
            items = items.Where(item => !item.IsConstructionGeometry);
        }
        return items.Distinct().ToList();
    }

    private string GetConfiguredExportInitialDirectory()
    {
        var configured = (_uiPreferences.DefaultExportFolder ?? string.Empty).Trim();
        // A blank folder, or one that does not exist, yields an empty string.
        return Directory.Exists(configured) ? configured : string.Empty;
    }

    private void RememberSuccessfulExport(string filePath)
    {
        // Only .svg and .png are remembered as the last export extension. The configuration is
        // saved to disk after every successful export whatever the extension.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension == ".svg" || extension == ".png")
        {
            _uiPreferences.LastExportExtension = extension;
        }
        CaptureCurrentConfigurationIntoAppConfig();
        SaveAppConfigurationToDisk();
        if (_uiPreferences.OpenExportFolderWhenDone)
        {
            try
            {
                var folder = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                {
                    // The folder is opened through the shell. Any exception is swallowed, so the
                    // export still counts as successful.
                    Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
                }
            }
            catch
            {
                // Eseguire l'export resta piu importante della finestra del file manager.
            }
        }
    }
}
