/*
 * Lets the user create CAD reference lines on the workspace canvas: infinite lines, rays,
 * horizontal, vertical and angled axes, and parallels or perpendiculars derived from an existing
 * segment. It also adds their menus and draws hover and constraint indicator overlays. A menu
 * entry either activates a tool directly or first asks for an angle or distance in a modal dialog,
 * then activates it. Activation resets the shared state: the tool kind, the click stage, the
 * source segment and the hover source. Canvas clicks are then routed through
 * TryHandleConstructionReferenceToolMouseDown, which either creates a line at once or stores a
 * first point or source segment at stage 1 and creates the line on the next click. After each line
 * is created the stage goes back to 0, so the same tool stays active until it is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Mitania;

public partial class MainWindow : Window
{
    // =======================================================
    // STRUMENTI DI RIFERIMENTO CAD
    // Linee infinite, semirette, assi, paralleli e perpendicolari.
    // =======================================================

    private void AddConstructionConstraintEndpointIndicator(
        WorkspaceItem line,
        ConstructionLineAttachment attachment,
        string endpointLabel)
    {
        // The attachment is resolved to a canvas point first. If it cannot be resolved, or there
        // is no attachment or canvas, no marker is drawn.
        Point? snapPoint = ResolveConstructionLineAttachment(attachment);
        if (snapPoint == null || attachment == null || WorkspaceCanvas == null)
        {
            return;
        }

        // The target object is matched by exact, case-sensitive Id only to build the tooltip text.
        // If no object matches, the generic word "oggetto" is shown, and a blank name falls back
        // to the kind label.
        WorkspaceItem? target = _workspaceItems.FirstOrDefault(item =>
            string.Equals(item.Id, attachment.TargetItemId, StringComparison.Ordinal));
        string targetName = target == null
            ? "oggetto"
            : (string.IsNullOrWhiteSpace(target.Name) ? target.KindLabel : target.Name.Trim());
        string anchorName = GetConstructionAnchorDisplayName(attachment);
        double scale = GetWorkspaceZoomScale();
        // The marker size is divided by the zoom scale so that it stays about 9 screen pixels wide
        // at any zoom. For example, at a zoom of 2 it is 4.5 canvas units.
        double markerSize = 9d / scale;
        Brush indicatorBrush = new SolidColorBrush(Color.FromRgb(0x4A, 0xDE, 0x80));
        Grid marker = CreateConstructionSnapMarker(
            markerSize,
            indicatorBrush,
            new SolidColorBrush(Color.FromArgb(0x4E, 0x4A, 0xDE, 0x80)),
            MapConstructionAttachmentToSnapKind(attachment),
            showConstraintBadge: true);

        marker.ToolTip =
            Loc.F("Direct.015", $"Vincolo coincidente · {endpointLabel} → {targetName} ({anchorName})");

        // The left and top edges are offset by half the marker size, which centres the marker on
        // the snap point instead of putting its corner there.
        Canvas.SetLeft(marker, snapPoint.Value.X - markerSize * 0.5d);
        Canvas.SetTop(marker, snapPoint.Value.Y - markerSize * 0.5d);
        // The marker is stored with the constraint indicators, not the hover indicators, so
        // ClearConstructionConstraintSelectionIndicators removes it.
        AddConstructionConstraintIndicatorElement(marker);
    }

    /// <summary>
    /// Hover overlays ignore hit testing so that mouse clicks still reach the canvas and the
    /// objects beneath them. Their z-index of 65000 keeps them above the constraint indicators at
    /// 64000. Each added element is recorded, so HideConstructionCadHoverIndicator can remove
    /// exactly these elements and nothing else.
    /// </summary>
    private void AddConstructionCadHoverElement(FrameworkElement element)
    {
        if (WorkspaceCanvas == null)
        {
            return;
        }

        element.IsHitTestVisible = false;
        Panel.SetZIndex(element, 65000);
        WorkspaceCanvas.Children.Add(element);
        _constructionCadHoverIndicatorElements.Add(element);
    }

    /// <summary>
    /// Same pattern as the hover overlays, but one layer lower. Elements go into their own list so
    /// the two kinds of indicator can be cleared independently.
    /// </summary>
    private void AddConstructionConstraintIndicatorElement(FrameworkElement element)
    {
        if (WorkspaceCanvas == null)
        {
            return;
        }

        element.IsHitTestVisible = false;
        Panel.SetZIndex(element, 64000);
        WorkspaceCanvas.Children.Add(element);
        _constructionConstraintIndicatorElements.Add(element);
    }

    private void HideConstructionCadHoverIndicator()
    {
        if (WorkspaceCanvas != null)
        {
            foreach (FrameworkElement element in _constructionCadHoverIndicatorElements)
            {
                WorkspaceCanvas.Children.Remove(element);
            }
        }

        // The list is cleared even when the canvas is gone, so stale references never build up
        // between calls.
        _constructionCadHoverIndicatorElements.Clear();
    }

    private void ClearConstructionConstraintSelectionIndicators()
    {
        if (WorkspaceCanvas != null)
        {
            foreach (FrameworkElement element in _constructionConstraintIndicatorElements)
            {
                WorkspaceCanvas.Children.Remove(element);
            }
        }

        // As with the hover list, the tracking list is emptied whether or not the canvas still
        // exists.
        _constructionConstraintIndicatorElements.Clear();
    }

    /// <summary>
    /// Removes both overlay groups. Each group is tracked in its own list, so this needs both
    /// calls.
    /// </summary>
    private void ClearConstructionCadIndicators()
    {
        HideConstructionCadHoverIndicator();
        ClearConstructionConstraintSelectionIndicators();
    }

    /// <summary>
    /// A reference tool counts as active whenever the tool kind is anything other than None. The
    /// click stage is not considered.
    /// </summary>
    private bool IsConstructionReferenceToolActive()
    {
        return _constructionReferenceTool != ConstructionReferenceToolKind.None;
    }

    /// <summary>
    /// A special reference is a construction-geometry line whose reference kind is not blank. An
    /// ordinary construction line has no kind, so it fails this test and gets no reference item
    /// menu.
    /// </summary>
    private static bool IsSpecialConstructionReference(WorkspaceItem? item)
    {
        return item != null &&
               item.IsConstructionGeometry &&
               item.Kind == WorkspaceItemKind.Line &&
               !string.IsNullOrWhiteSpace(item.ConstructionReferenceKind);
    }

    /// <summary>
    /// A ray is identified by an ordinal comparison of the reference kind with
    /// ConstructionReferenceRay, and only after the special-reference test passes.
    /// </summary>
    private static bool IsRayConstructionReference(WorkspaceItem? item)
    {
        return IsSpecialConstructionReference(item) &&
               string.Equals(item?.ConstructionReferenceKind, ConstructionReferenceRay, StringComparison.Ordinal);
    }

    private void AddConstructionReferenceToolsMenu(MenuItem toolsMenu)
    {
        // When a tool is running, its label is added to the submenu title, so the menu shows which
        // tool is currently in use.
        string activeSuffix = IsConstructionReferenceToolActive()
            ? " · " + GetConstructionReferenceToolLabel(_constructionReferenceTool)
            : string.Empty;

        MenuItem referenceMenu = CreateSubMenu("Riferimenti CAD" + activeSuffix);

        AddMenuItem(referenceMenu, "↔ Linea infinita (XLINE)", (_, _) =>
        {
            ActivateConstructionReferenceTool(ConstructionReferenceToolKind.InfiniteLine);
        });

        AddMenuItem(referenceMenu, "⇥ Semiretta (RAY)", (_, _) =>
        {
            ActivateConstructionReferenceTool(ConstructionReferenceToolKind.Ray);
        });

        AddSeparator(referenceMenu);

        MenuItem axisMenu = CreateSubMenu("Assi di costruzione");
        AddMenuItem(axisMenu, "Asse orizzontale", (_, _) =>
        {
            ActivateConstructionReferenceTool(ConstructionReferenceToolKind.HorizontalAxis);
        });
        AddMenuItem(axisMenu, "Asse verticale", (_, _) =>
        {
            ActivateConstructionReferenceTool(ConstructionReferenceToolKind.VerticalAxis);
        });
        AddMenuItem(axisMenu, "Asse con angolo...", (_, _) =>
        {
            // The angled axis goes through the angle prompt instead of activating directly.
            // Cancelling the prompt leaves the current tool unchanged.
            StartAngledConstructionAxisTool();
        });

        // The centre-axes entry is enabled only when exactly one item is selected and that item is
        // visible. With no selection or several selected items, it is disabled.
        IReadOnlyList<WorkspaceItem> selectedItems = GetSelectedItems();
        bool hasSelection = selectedItems.Count == 1 && IsItemVisible(selectedItems[0]);
        AddSeparator(axisMenu);
        AddMenuItem(axisMenu, "Assi centrali dell'oggetto selezionato", (_, _) =>
        {
            CreateCenterAxesForSelectedObject();
        }, hasSelection);

        referenceMenu.Items.Add(axisMenu);

        AddSeparator(referenceMenu);

        AddMenuItem(referenceMenu, "Parallela passante per un punto", (_, _) =>
        {
            ActivateConstructionReferenceTool(ConstructionReferenceToolKind.ParallelThroughPoint);
        });
        AddMenuItem(referenceMenu, "Parallela a distanza...", (_, _) =>
        {
            // The distance prompt comes first. The tool is activated only after a valid distance
            // has been confirmed.
            StartParallelAtDistanceTool();
        });
        AddMenuItem(referenceMenu, "Perpendicolare passante per un punto", (_, _) =>
        {
            ActivateConstructionReferenceTool(ConstructionReferenceToolKind.PerpendicularThroughPoint);
        });

        // The cancel entry is added only while a reference tool is running. Otherwise there would
        // be nothing to cancel.
        if (IsConstructionReferenceToolActive())
        {
            AddSeparator(referenceMenu);
            AddMenuItem(referenceMenu, "Annulla strumento riferimento", (_, _) =>
            {
                CancelConstructionReferenceTool(showStatus: true);
            });
        }

        toolsMenu.Items.Add(referenceMenu);
    }

    private void AddConstructionReferenceItemMenu(MenuItem editMenu, WorkspaceItem? item, bool enabled)
    {
        // Only special references get this submenu. Ordinary lines and other items leave the edit
        // menu unchanged.
        if (!IsSpecialConstructionReference(item))
        {
            return;
        }

        AddSeparator(editMenu);

        MenuItem referenceMenu = CreateSubMenu("Riferimento CAD · " + GetConstructionReferenceItemLabel(item));
        AddMenuItem(referenceMenu, "Ricalcola estensione sul piano", (_, _) =>
        {
            ReclipSelectedConstructionReference();
        }, enabled);

        // Reversing direction makes sense only for a ray, so infinite lines and axes do not get
        // this entry.
        if (IsRayConstructionReference(item))
        {
            AddMenuItem(referenceMenu, "Inverti direzione semiretta", (_, _) =>
            {
                ReverseSelectedConstructionRay();
            }, enabled);
        }

        AddMenuItem(referenceMenu, "Converti in linea di costruzione normale", (_, _) =>
        {
            ConvertSelectedReferenceToNormalConstructionLine();
        }, enabled);

        editMenu.Items.Add(referenceMenu);
    }

    private void StartAngledConstructionAxisTool()
    {
        // The previous angle is the default value, and any value from -360 to 360 degrees is
        // accepted. If the dialog is cancelled or rejected, the stored angle and the active tool
        // are left as they are.
        if (!TryPromptConstructionNumericValue(
            "Asse di costruzione",
            "Angolo CAD (0° = destra, 90° = alto)",
            _constructionReferenceAngleDegrees,
            -360d,
            360d,
            "°",
            out double angle))
        {
            return;
        }

        // The angle is normalised before it is stored, so the instruction text and the created
        // axis both use the same normalised value.
        _constructionReferenceAngleDegrees = NormalizeConstructionCadAngle(angle);
        ActivateConstructionReferenceTool(ConstructionReferenceToolKind.AngleAxis);
    }

    private void StartParallelAtDistanceTool()
    {
        // A stored distance of 0.0001 or less (for example, the initial zero) is replaced by a
        // default of 10 mm. Otherwise the last confirmed distance is offered again.
        double defaultDistance = _constructionReferenceOffsetDistanceMm > 0.0001
            ? _constructionReferenceOffsetDistanceMm
            : 10d;
        if (!TryPromptConstructionNumericValue(
            "Parallela a distanza",
            "Distanza dalla linea o dal bordo di riferimento",
            defaultDistance,
            0.01,
            100000,
            "mm",
            out double distance))
        {
            return;
        }

        // Only a confirmed distance within 0.01 to 100000 mm reaches this line, so the parallel
        // offset can never be zero or negative.
        _constructionReferenceOffsetDistanceMm = distance;
        ActivateConstructionReferenceTool(ConstructionReferenceToolKind.ParallelAtDistance);
    }

    private bool TryPromptConstructionNumericValue(
        string title,
        string label,
        double currentValue,
        double minValue,
        double maxValue,
        string unit,
        out double result)
    {
        // The result is preset so that the out parameter holds the original value when the user
        // cancels or closes the dialog.
        result = currentValue;

        Window dialog = new()
        {
            Owner = this,
            Title = title,
            Width = 460,
            MinWidth = 360,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            Background = new SolidColorBrush(Color.FromRgb(20, 25, 35)),
            Foreground = Brushes.White,
            ShowInTaskbar = false
        };
        // Registers minimum and maximum dialog bounds with the shared sizing helper. The dialog
        // width and height set above are starting values within those bounds.
        Mitania.ResponsiveWindowSizing.AttachDialogBounds(dialog, 360d, 220d, 560d, 520d, 24d);

        Grid content = new()
        {
            Margin = new Thickness(20)
        };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        TextBlock labelBlock = new()
        {
            Text = Loc.T(label),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(labelBlock, 0);
        content.Children.Add(labelBlock);

        Grid inputGrid = new();
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition());
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The current value is shown with at most three decimals in the user's culture. For
        // example, 12.34567 appears as 12.346 (12,346 with a comma decimal separator).
        TextBox input = new()
        {
            Text = currentValue.ToString("0.###", CultureInfo.CurrentCulture),
            Height = 34,
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 14,
            Background = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
            BorderThickness = new Thickness(1)
        };

        TextBlock unitBlock = new()
        {
            Text = unit,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184))
        };

        Grid.SetColumn(input, 0);
        Grid.SetColumn(unitBlock, 1);
        inputGrid.Children.Add(input);
        inputGrid.Children.Add(unitBlock);
        Grid.SetRow(inputGrid, 1);
        content.Children.Add(inputGrid);

        TextBlock errorBlock = new()
        {
            Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)),
            Margin = new Thickness(0, 8, 0, 0),
            MinHeight = 20,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(errorBlock, 2);
        content.Children.Add(errorBlock);

        StackPanel buttonsPanel = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        Button cancelButton = new()
        {
            Content = Loc.T("Annulla"),
            MinWidth = 92,
            Height = 34,
            Margin = new Thickness(0, 0, 8, 0),
            IsCancel = true
        };
        Button okButton = new()
        {
            Content = Loc.T("Conferma"),
            MinWidth = 100,
            Height = 34,
            IsDefault = true
        };
        buttonsPanel.Children.Add(cancelButton);
        buttonsPanel.Children.Add(okButton);
        Grid.SetRow(buttonsPanel, 3);
        content.Children.Add(buttonsPanel);

        // The Click handler below sets these captured locals. The method reads them after
        // ShowDialog returns.
        bool accepted = false;
        double parsedValue = currentValue;
        okButton.Click += (_, _) =>
        {
            string text = input.Text.Trim();
            // The text is parsed in the current culture first and then in the invariant culture,
            // so a dot decimal works even where the comma is the separator. Under a comma culture,
            // "2.5" fails the first parse because NumberStyles.Float does not allow thousands
            // separators, and the invariant parse then gives 2.5.
            bool parsed = double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsedValue) ||
                          double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValue);
            // Both bounds are inclusive, and NaN and infinities are rejected. An invalid entry
            // shows the message, selects the text and keeps the dialog open, because DialogResult
            // is not set.
            if (!parsed || !double.IsFinite(parsedValue) || parsedValue < minValue || parsedValue > maxValue)
            {
                errorBlock.Text = Loc.F("Dynamic.140", $"Inserisci un valore compreso tra {minValue:0.###} e {maxValue:0.###}.");
                input.SelectAll();
                input.Focus();
                return;
            }

            // Setting DialogResult closes the modal dialog. The accepted flag records that a value
            // passed validation.
            accepted = true;
            dialog.DialogResult = true;
        };

        dialog.Content = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Focus and selection wait for the Loaded event so the text box exists in the visual tree.
        // The user can then type over the old value immediately.
        dialog.Loaded += (_, _) =>
        {
            input.SelectAll();
            input.Focus();
        };

        // The result is written only when the dialog returned true and a value was accepted. The
        // tuple assigns parsedValue to result and yields true in one expression. Closing with
        // Cancel or Esc returns false and leaves the preset value.
        return dialog.ShowDialog() == true && accepted
            ? (result = parsedValue, true).Item2
            : false;
    }

    private void ActivateConstructionReferenceTool(ConstructionReferenceToolKind tool)
    {
        // Without the ConstructionCad feature, the method returns before touching any tool state,
        // so the previous tool stays as it was.
        if (!IsProFeatureAvailable(Mitania.Licensing.ProductFeature.ConstructionCad))
        {
            return;
        }

        // Reference tools need construction mode, so it is switched on when it is off.
        if (!_constructionModeEnabled)
        {
            SetConstructionMode(true);
        }

        // Any running construction point tool is stopped without its own status message or
        // presentation refresh. The status and presentation for the new tool are set a few lines
        // below.
        CancelConstructionPointTool(showStatus: false, refreshToolPresentation: false);
        SetCurrentTool(WorkspaceTool.Select);

        // The state resets below start every tool at stage 0, with no source segment, hover source
        // or preview left from an earlier tool.
        _constructionReferenceTool = tool;
        _constructionReferenceToolStage = 0;
        _constructionReferenceSource = null;
        _constructionReferenceHoverSource = null;
        ClearConstructionReferencePreview();
        ApplyConstructionReferenceToolPresentation();

        WorkspaceCanvas.Focus();
        // A cross cursor is forced for the whole application while the tool is active.
        // CancelConstructionReferenceTool removes it by setting null.
        Mouse.OverrideCursor = Cursors.Cross;
        UpdateStatus(GetConstructionReferenceToolInstruction());
    }

    private void CancelConstructionReferenceTool(bool showStatus, bool refreshToolPresentation = true)
    {
        // The active state is captured before the reset. This makes the tool refresh and the
        // status message conditional on something actually having been cancelled, while the cursor
        // override is always cleared.
        bool wasActive = IsConstructionReferenceToolActive();

        _constructionReferenceTool = ConstructionReferenceToolKind.None;
        _constructionReferenceToolStage = 0;
        _constructionReferenceSource = null;
        _constructionReferenceHoverSource = null;
        ClearConstructionReferencePreview();
        Mouse.OverrideCursor = null;

        if (refreshToolPresentation && wasActive)
        {
            SetCurrentTool(WorkspaceTool.Select);
        }

        if (showStatus && wasActive)
        {
            UpdateStatus("Strumento riferimento CAD annullato. Modalità Costruzione ancora attiva.");
        }
    }

    private void ApplyConstructionReferenceToolPresentation()
    {
        // Does nothing when no reference tool is active, so the normal tool texts are not
        // overwritten.
        if (!IsConstructionReferenceToolActive())
        {
            return;
        }

        if (CurrentToolTextBlock != null)
        {
            CurrentToolTextBlock.Text = Loc.F("Direct.021", $"Strumento: {GetConstructionReferenceToolLabel(_constructionReferenceTool)} · COSTRUZIONE");
        }

        if (HintTextBlock != null)
        {
            HintTextBlock.Text = GetConstructionReferenceToolInstruction();
        }
    }

    private string GetConstructionReferenceToolInstruction()
    {
        // The instruction depends on the tool and, for two-step tools, on the stage. Stage 0 asks
        // for the first point or source segment, and stage 1 asks for the second click. The
        // single-click axis tools have no stage variants.
        return _constructionReferenceTool switch
        {
            ConstructionReferenceToolKind.InfiniteLine => _constructionReferenceToolStage == 0
                ? "Linea infinita: clicca il primo punto. Snap CAD attivo. Esc o tasto destro annulla."
                : "Linea infinita: clicca un secondo punto per definire la direzione.",

            ConstructionReferenceToolKind.Ray => _constructionReferenceToolStage == 0
                ? "Semiretta: clicca il punto di origine."
                : "Semiretta: clicca un secondo punto per definire la direzione.",

            ConstructionReferenceToolKind.HorizontalAxis =>
                "Asse orizzontale: clicca il punto attraversato dall'asse.",

            ConstructionReferenceToolKind.VerticalAxis =>
                "Asse verticale: clicca il punto attraversato dall'asse.",

            ConstructionReferenceToolKind.AngleAxis =>
                $"Asse {_constructionReferenceAngleDegrees:0.###}°: clicca il punto attraversato dall'asse.",

            ConstructionReferenceToolKind.ParallelThroughPoint => _constructionReferenceToolStage == 0
                ? "Parallela: clicca una linea o un bordo di riferimento."
                : "Parallela: clicca il punto attraversato dalla nuova linea.",

            ConstructionReferenceToolKind.ParallelAtDistance => _constructionReferenceToolStage == 0
                ? $"Parallela a {_constructionReferenceOffsetDistanceMm:0.###} mm: clicca una linea o un bordo di riferimento."
                : "Sposta il puntatore sul lato desiderato e clicca per creare la parallela.",

            ConstructionReferenceToolKind.PerpendicularThroughPoint => _constructionReferenceToolStage == 0
                ? "Perpendicolare: clicca una linea o un bordo di riferimento."
                : "Perpendicolare: clicca il punto attraversato dalla nuova linea.",

            _ => "Modalità Costruzione."
        };
    }

    /// <summary>
    /// Maps each tool to its display name. None and any unknown value show the selection label.
    /// </summary>
    private static string GetConstructionReferenceToolLabel(ConstructionReferenceToolKind tool)
    {
        return tool switch
        {
            ConstructionReferenceToolKind.InfiniteLine => "Linea infinita",
            ConstructionReferenceToolKind.Ray => "Semiretta",
            ConstructionReferenceToolKind.HorizontalAxis => "Asse orizzontale",
            ConstructionReferenceToolKind.VerticalAxis => "Asse verticale",
            ConstructionReferenceToolKind.AngleAxis => "Asse angolare",
            ConstructionReferenceToolKind.ParallelThroughPoint => "Parallela per punto",
            ConstructionReferenceToolKind.ParallelAtDistance => "Parallela a distanza",
            ConstructionReferenceToolKind.PerpendicularThroughPoint => "Perpendicolare per punto",
            _ => "Selezione"
        };
    }

    private bool TryHandleConstructionReferenceToolMouseDown(Point canvasPoint, Point viewportPoint)
    {
        // Returns false only when no reference tool is active, which lets the caller handle the
        // click normally. Every other path returns true and consumes the click.
        if (!IsConstructionReferenceToolActive())
        {
            return false;
        }

        // The cross cursor is set again on each click in case something else changed the override
        // while the tool was active.
        Mouse.OverrideCursor = Cursors.Cross;

        switch (_constructionReferenceTool)
        {
            // The axis tools finish with one snapped click. Horizontal uses the direction (1,0).
            // Vertical uses (0,-1) because canvas Y grows downward, so -1 points up, which matches
            // the "90° = up" convention in the angle prompt.
            case ConstructionReferenceToolKind.HorizontalAxis:
                CreateConstructionReferenceLine(
                    ConstructionReferenceHorizontalAxis,
                    SnapToCadPoint(canvasPoint, null, true),
                    new Vector(1, 0),
                    null,
                    true);
                return true;

            case ConstructionReferenceToolKind.VerticalAxis:
                CreateConstructionReferenceLine(
                    ConstructionReferenceVerticalAxis,
                    SnapToCadPoint(canvasPoint, null, true),
                    new Vector(0, -1),
                    null,
                    true);
                return true;

            // The angled axis converts the stored CAD angle into a direction and also passes the
            // angle itself on to the created line.
            case ConstructionReferenceToolKind.AngleAxis:
                CreateConstructionReferenceLine(
                    ConstructionReferenceAngleAxis,
                    SnapToCadPoint(canvasPoint, null, true),
                    DirectionFromCadAngle(_constructionReferenceAngleDegrees),
                    null,
                    true,
                    angleDegrees: _constructionReferenceAngleDegrees);
                return true;

            case ConstructionReferenceToolKind.InfiniteLine:
            case ConstructionReferenceToolKind.Ray:
                return HandleTwoPointConstructionReferenceClick(canvasPoint);

            case ConstructionReferenceToolKind.ParallelThroughPoint:
            case ConstructionReferenceToolKind.ParallelAtDistance:
            case ConstructionReferenceToolKind.PerpendicularThroughPoint:
                return HandleDerivedConstructionReferenceClick(canvasPoint);
        }

        // Reached only for tool kinds not listed above. The click is still consumed, so it does
        // not fall through to selection.
        return true;
    }

    private bool HandleTwoPointConstructionReferenceClick(Point canvasPoint)
    {
        // Both clicks are snapped, so the stored first point and the direction both use snapped
        // coordinates.
        Point snapped = SnapToCadPoint(canvasPoint, null, true);

        // Stage 0 only stores the first point, shows a marker labelled "1" and moves to stage 1.
        // No line is created yet.
        if (_constructionReferenceToolStage == 0)
        {
            _constructionReferenceFirstPoint = snapped;
            _constructionReferenceToolStage = 1;
            ShowConstructionReferencePointMarker(snapped, "1");
            ApplyConstructionReferenceToolPresentation();
            UpdateStatus(GetConstructionReferenceToolInstruction());
            return true;
        }

        // The direction is the unnormalised difference between the two snapped points. Points
        // closer than 0.05 are rejected and the tool stays at stage 1. For example, (10,10) and
        // (10.03,10.02) are about 0.036 apart.
        Vector direction = snapped - _constructionReferenceFirstPoint;
        if (direction.Length < 0.05)
        {
            UpdateStatus("Il secondo punto è troppo vicino al primo. Definisci una direzione reale, non un concetto filosofico di linea.");
            return true;
        }

        // Ray tools create a ray kind. The infinite-line tool creates an infinite kind from the
        // same two points.
        string kind = _constructionReferenceTool == ConstructionReferenceToolKind.Ray
            ? ConstructionReferenceRay
            : ConstructionReferenceInfinite;

        CreateConstructionReferenceLine(
            kind,
            _constructionReferenceFirstPoint,
            direction,
            null,
            true);

        // Going back to stage 0 keeps the tool active, so the next click starts a new line.
        _constructionReferenceToolStage = 0;
        ClearConstructionReferencePreview();
        ApplyConstructionReferenceToolPresentation();
        return true;
    }

    private bool HandleDerivedConstructionReferenceClick(Point canvasPoint)
    {
        if (_constructionReferenceToolStage == 0)
        {
            // Stage 0 needs a linear segment near the pointer. If none is found, the click is
            // consumed, an explanation is shown, and the stage stays at 0.
            if (!TryFindConstructionReferenceSegment(canvasPoint, out ConstructionReferenceSegmentCandidate? segment) ||
                segment == null)
            {
                UpdateStatus("Nessuna linea o bordo lineare trovato vicino al puntatore. Avvicinati al segmento di riferimento.");
                return true;
            }

            _constructionReferenceSource = segment;
            _constructionReferenceToolStage = 1;
            ShowConstructionReferenceSourcePreview(segment, true);
            ApplyConstructionReferenceToolPresentation();
            UpdateStatus(GetConstructionReferenceToolInstruction());
            return true;
        }

        // The stored source can be missing at stage 1. In that case the tool quietly returns to
        // stage 0 instead of creating anything.
        ConstructionReferenceSegmentCandidate? source = _constructionReferenceSource;
        if (source == null)
        {
            _constructionReferenceToolStage = 0;
            return true;
        }

        Vector sourceDirection = source.B - source.A;
        // A segment whose endpoints coincide has no direction. The tool resets to stage 0 and
        // drops the source, so the user must pick a segment again.
        if (sourceDirection.Length < 0.0001)
        {
            UpdateStatus("Il segmento scelto non ha una direzione valida.");
            _constructionReferenceToolStage = 0;
            _constructionReferenceSource = null;
            return true;
        }
        // Normalising to unit length makes the perpendicular and the offset normal also unit
        // vectors, so the offset below is measured exactly in the stored distance.
        sourceDirection.Normalize();

        double? offset = null;
        Point through;
        Vector direction;
        string kind;

        if (_constructionReferenceTool == ConstructionReferenceToolKind.PerpendicularThroughPoint)
        {
            through = SnapToCadPoint(canvasPoint, null, true);
            // Rotating the unit direction by 90° turns (x,y) into (-y,x). For example, a source
            // along (1,0) gives a perpendicular along (0,1) through the snapped click point.
            direction = new Vector(-sourceDirection.Y, sourceDirection.X);
            kind = "Perpendicular";
        }
        else if (_constructionReferenceTool == ConstructionReferenceToolKind.ParallelAtDistance)
        {
            Vector normal = new Vector(-sourceDirection.Y, sourceDirection.X);
            // The sign of the dot product decides the side. For a source from (0,0) to (10,0), the
            // normal is (0,1), and a click at (5,3) gives +3, so the side is +1. A click exactly
            // on the line also counts as +1.
            double side = Vector.Multiply(canvasPoint - source.A, normal) >= 0 ? 1d : -1d;
            // The new line passes through the source start point shifted along the normal, so the
            // pointer position only chooses the side and is never snapped. With 10 mm on side +1
            // this gives (0,10), and on side -1 it gives (0,-10).
            through = source.A + normal * (_constructionReferenceOffsetDistanceMm * side);
            direction = sourceDirection;
            kind = ConstructionReferenceParallelOffset;
            // The signed offset is passed on so the created line records both the distance and the
            // chosen side.
            offset = _constructionReferenceOffsetDistanceMm * side;
        }
        else
        {
            // A plain parallel keeps the source direction and passes through the snapped click
            // point.
            through = SnapToCadPoint(canvasPoint, null, true);
            direction = sourceDirection;
            kind = "Parallel";
        }

        // The source segment is passed with every derived line. Afterwards the stage and source
        // are reset so the same tool can immediately derive another line.
        CreateConstructionReferenceLine(kind, through, direction, source, true, offsetDistance: offset);
        _constructionReferenceToolStage = 0;
        _constructionReferenceSource = null;
        ClearConstructionReferencePreview();
        ApplyConstructionReferenceToolPresentation();
        return true;
    }
}
