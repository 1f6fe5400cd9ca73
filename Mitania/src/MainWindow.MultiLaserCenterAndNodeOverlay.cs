/*
 * Runs the Multi-Laser center popup, the close-time safety check for Multi-Laser jobs, and the
 * node-editor overlay markers on the canvas. ToggleMultiLaserCenter builds the popup once and then
 * reuses it. RebuildMultiLaserCenter makes one card per workspace and records its controls in
 * _multiLaserCenterCardVisuals, keyed by workspace Id. RefreshMultiLaserCenterLiveUi then writes
 * the current job and connection state into those stored controls. Pause and STOP actions only set
 * flags and the phase text on each workspace's Job, then refresh the UI. The node overlay picks a
 * Bezier or polyline path, sizes its markers against the zoom, and filters out overlapping or
 * redundant nodes while keeping each node's original index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Point = System.Windows.Point;
using Mitania.Localization;


namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true to cancel the close, and false when Multi-Laser is not initialized or the user
    /// cannot be asked. A running job always cancels the close, even when the user answers Yes,
    /// because Yes only flags the stop requests. Unsaved changes in inactive workspaces cancel the
    /// close only when the ConfirmUnsavedChangesOnClose preference is on. The active workspace is
    /// not counted in that check.
    /// </summary>
    private bool ShouldCancelWindowCloseForMultiLaserSafety(bool canAskUser)
    {
        if (!_multiLaserInitialized || !canAskUser) return false;
        // Runs before the scans below read _multiLaserWorkspaces.
        CaptureActiveMultiLaserWorkspace();
        var running = _multiLaserWorkspaces.Where(workspace => workspace.Job.Running).ToList();
        if (running.Count > 0)
        {
            var answer = LocalizedMessageBox.Show(
                this,
                Loc.F("Ci sono {0} lavorazioni Multi-Laser ancora attive.\n\nVuoi inviare STOP a tutte? Vectorforge resterà aperto per completare l'arresto in sicurezza.", running.Count),
                Loc.T("Lavorazioni ancora attive"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No);
            // Yes only flags the jobs for stopping; the method still returns true, so the window
            // stays open while they stop.
            if (answer == System.Windows.MessageBoxResult.Yes) RequestStopAllMultiLaserJobs();
            return true;
        }

        // ReferenceEquals excludes the active workspace by identity rather than by any equality
        // override.
        var otherUnsaved = _multiLaserWorkspaces.Count(workspace => !ReferenceEquals(workspace, ActiveMultiLaserWorkspace) && workspace.HasUnsavedChanges);
        if (otherUnsaved > 0 && _appConfig.Preferences.ConfirmUnsavedChangesOnClose)
        {
            LocalizedMessageBox.Show(
                this,
                Loc.F("Ci sono {0} workspace non attivi con modifiche non salvate. Aprili e salvali oppure chiudi le relative schede prima di uscire.", otherUnsaved),
                Loc.T("Modifiche non salvate"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Closes the popup if it is open; otherwise it opens it. The Popup and its Border are created
    /// only on the first open, and later opens reuse them. The card content is rebuilt on every
    /// open. Nothing happens while the anchor button is null.
    /// </summary>
    private void ToggleMultiLaserCenter()
    {
        if (_multiLaserCenterButton == null) return;
        if (_multiLaserCenterPopup?.IsOpen == true)
        {
            _multiLaserCenterPopup.IsOpen = false;
            return;
        }

        if (_multiLaserCenterPopup == null)
        {
            _multiLaserCenterContent = new StackPanel { Margin = new Thickness(10) };
            var border = new Border
            {
                Width = 560,
                MaxHeight = 560,
                Background = TryFindResource("PanelBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(28, 32, 38)),
                BorderBrush = TryFindResource("StrongBorderBrush") as Brush ?? Brushes.Gray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _multiLaserCenterContent }
            };
            // StaysOpen = false lets a click outside the popup close it without going through this
            // toggle.
            _multiLaserCenterPopup = new Popup
            {
                Placement = PlacementMode.Bottom,
                PlacementTarget = _multiLaserCenterButton,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = border
            };
        }

        RebuildMultiLaserCenter();
        _multiLaserCenterPopup.IsOpen = true;
    }

    /// <summary>
    /// Does a full rebuild only when the cards no longer match the workspaces: the counts differ,
    /// or some workspace Id has no card. For example, if one workspace closes and another opens,
    /// the count stays at 3 but the new Id is missing, so a rebuild follows. Otherwise only the
    /// existing controls are updated.
    /// </summary>
    private void RefreshMultiLaserCenterIfOpen()
    {
        if (_multiLaserCenterPopup?.IsOpen != true) return;
        if (_multiLaserCenterCardVisuals.Count != _multiLaserWorkspaces.Count ||
            _multiLaserWorkspaces.Any(workspace => !_multiLaserCenterCardVisuals.ContainsKey(workspace.Id)))
        {
            RebuildMultiLaserCenter();
            return;
        }
        RefreshMultiLaserCenterLiveUi();
    }

    private void RebuildMultiLaserCenter()
    {
        if (_multiLaserCenterContent == null) return;
        // Clearing the visuals dictionary together with the children keeps no entry for a
        // workspace that no longer exists.
        _multiLaserCenterContent.Children.Clear();
        _multiLaserCenterCardVisuals.Clear();
        _multiLaserCenterContent.Children.Add(new TextBlock
        {
            Text = Loc.T("Centro Multi-Laser"),
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.White
        });
        _multiLaserCenterContent.Children.Add(new TextBlock
        {
            Text = Loc.T("Una sola finestra, più macchine indipendenti. Ogni STOP resta legato al suo laser."),
            Margin = new Thickness(0, 2, 0, 10),
            Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.LightGray,
            TextWrapping = TextWrapping.Wrap
        });

        var global = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        _multiLaserPauseAllButton = CreateMultiLaserChromeButton(Loc.T("Pausa / Riprendi tutto"), Loc.T("Invia la richiesta a tutti i job attivi"), 160);
        // Toggles as a group: if any running job is neither paused nor pause-requested, every
        // running job gets PauseRequested = true. Otherwise every running job gets PauseRequested
        // = false. Example: one job paused and one job active gives pause = true for both; two
        // paused jobs give a resume for both.
        _multiLaserPauseAllButton.Click += (_, _) =>
        {
            var pause = _multiLaserWorkspaces.Any(workspace => workspace.Job.Running && !workspace.Job.PauseRequested && !workspace.Job.Paused);
            foreach (var workspace in _multiLaserWorkspaces.Where(workspace => workspace.Job.Running))
            {
                workspace.Job.PauseRequested = pause;
                workspace.Job.Phase = pause ? Loc.T("Pausa richiesta") : Loc.T("Ripresa richiesta");
            }
            RefreshMultiLaserWorkspaceLiveUi();
            RefreshMultiLaserCenterLiveUi();
        };
        global.Children.Add(_multiLaserPauseAllButton);
        _multiLaserStopAllButton = CreateMultiLaserChromeButton(Loc.T("STOP tutto"), Loc.T("Arresta tutte le lavorazioni attive"), 105);
        _multiLaserStopAllButton.Margin = new Thickness(6, 0, 0, 0);
        _multiLaserStopAllButton.Click += (_, _) =>
        {
            // The default button is No, so pressing Enter does not stop the jobs.
            var answer = LocalizedMessageBox.Show(this, Loc.T("Arrestare tutte le lavorazioni Multi-Laser attive?"), Loc.T("STOP Multi-Laser"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No);
            if (answer == System.Windows.MessageBoxResult.Yes) RequestStopAllMultiLaserJobs();
        };
        global.Children.Add(_multiLaserStopAllButton);
        _multiLaserCenterContent.Children.Add(global);

        foreach (var workspace in _multiLaserWorkspaces)
        {
            _multiLaserCenterContent.Children.Add(BuildMultiLaserCenterCard(workspace));
        }
        // Cards are created with empty texts, so this fills them right away.
        RefreshMultiLaserCenterLiveUi();
    }

    /// <summary>
    /// Size factor of the selection handles from the preference: small 0.75, normal 1, large 1.35.
    /// </summary>
    private double GetSelectionHandlePreferenceScale()
    {
        // Any value other than Compact or Large, Normal included, falls to 1.0.
        return _uiPreferences.SelectionHandleSize switch
        {
            SelectionHandleSizeMode.Compact => 0.75,
            SelectionHandleSizeMode.Large => 1.35,
            _ => 1.0
        };
    }

    private Button CreateMultiLaserChromeButton(string content, string toolTip, double width)
    {
        return new Button
        {
            Content = content,
            ToolTip = toolTip,
            Width = width,
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Lays the card out as three auto-height rows over a star column and an auto column. The
    /// heading, details and job texts start empty and are written later by
    /// RefreshMultiLaserCenterLiveUi through the visuals stored under workspace.Id. A second card
    /// with the same Id replaces the first entry.
    /// </summary>
    private Border BuildMultiLaserCenterCard(MultiLaserWorkspaceState workspace)
    {
        var grid = new Grid { Margin = new Thickness(10, 8, 10, 8) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var heading = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.White
        };
        Grid.SetRow(heading, 0);
        grid.Children.Add(heading);

        var open = CreateMultiLaserChromeButton(Loc.T("Apri"), Loc.T("Passa a questo workspace"), 62);
        // Closes the popup before the awaited switch starts.
        open.Click += async (_, _) => { if (_multiLaserCenterPopup != null) _multiLaserCenterPopup.IsOpen = false; await SwitchMultiLaserWorkspaceAsync(workspace); };
        Grid.SetRow(open, 0);
        Grid.SetColumn(open, 1);
        grid.Children.Add(open);

        var details = new TextBlock
        {
            Margin = new Thickness(0, 4, 8, 0),
            Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.LightGray
        };
        Grid.SetRow(details, 1);
        Grid.SetColumnSpan(details, 2);
        grid.Children.Add(details);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 7, 0, 0) };
        var jobText = new TextBlock
        {
            Width = 265,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = TryFindResource("SecondaryTextBrush") as Brush ?? Brushes.Gainsboro
        };
        actions.Children.Add(jobText);
        var pauseButton = CreateMultiLaserChromeButton(Loc.T("Pausa"), Loc.T("Pausa o riprendi questo laser"), 76);
        pauseButton.Click += (_, _) =>
        {
            // Does nothing for a job that is not running. Otherwise it flips only PauseRequested.
            // The button label is set later from PauseRequested or Paused.
            if (!workspace.Job.Running) return;
            workspace.Job.PauseRequested = !workspace.Job.PauseRequested;
            workspace.Job.Phase = workspace.Job.PauseRequested ? Loc.T("Pausa richiesta") : Loc.T("Ripresa richiesta");
            RefreshMultiLaserWorkspaceLiveUi();
            RefreshMultiLaserCenterLiveUi();
        };
        actions.Children.Add(pauseButton);
        var stopButton = CreateMultiLaserChromeButton("STOP", Loc.T("Arresta soltanto questo laser"), 68);
        stopButton.Margin = new Thickness(6, 0, 0, 0);
        stopButton.Click += (_, _) =>
        {
            // A job that is not running, or already has a stop request, is ignored, so repeated
            // clicks log only once. Any pending pause request is cleared along with it.
            if (!workspace.Job.Running || workspace.Job.StopRequested) return;
            workspace.Job.StopRequested = true;
            workspace.Job.PauseRequested = false;
            workspace.Job.Phase = Loc.T("STOP richiesto");
            AppendMultiLaserLog(workspace, Loc.T("STOP richiesto dal Centro Multi-Laser."));
            RefreshMultiLaserWorkspaceLiveUi();
            RefreshMultiLaserCenterLiveUi();
        };
        actions.Children.Add(stopButton);
        Grid.SetRow(actions, 2);
        Grid.SetColumnSpan(actions, 2);
        grid.Children.Add(actions);

        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Background = TryFindResource("PanelInnerBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(16, 19, 24)),
            BorderBrush = TryFindResource("AppBorderBrush") as Brush ?? Brushes.DimGray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Child = grid
        };
        _multiLaserCenterCardVisuals[workspace.Id] = new MultiLaserCenterCardVisual
        {
            Card = card,
            Heading = heading,
            Details = details,
            JobText = jobText,
            OpenButton = open,
            PauseButton = pauseButton,
            StopButton = stopButton
        };
        return card;
    }

    private void RefreshMultiLaserCenterLiveUi()
    {
        // Returns until the popup content has been built once.
        if (_multiLaserCenterContent == null) return;
        bool anyRunning = IsAnyMultiLaserJobRunning();
        if (_multiLaserPauseAllButton != null) _multiLaserPauseAllButton.IsEnabled = anyRunning;
        if (_multiLaserStopAllButton != null) _multiLaserStopAllButton.IsEnabled = anyRunning;

        foreach (var workspace in _multiLaserWorkspaces)
        {
            // A workspace added since the last rebuild has no card yet and is skipped here.
            if (!_multiLaserCenterCardVisuals.TryGetValue(workspace.Id, out var visuals)) continue;
            bool active = ReferenceEquals(workspace, ActiveMultiLaserWorkspace);
            string project = GetMultiLaserWorkspaceProjectName(workspace, active);
            // Shows the profile name when the machine name is blank.
            string machine = string.IsNullOrWhiteSpace(workspace.Machine.MachineName) ? workspace.Machine.ProfileName : workspace.Machine.MachineName;
            visuals.Heading.Text = project + "   ·   " + machine;
            visuals.OpenButton.Content = active ? Loc.T("Aperto") : Loc.T("Apri");
            // Disabled for the card that is already active and during any workspace switch.
            visuals.OpenButton.IsEnabled = !active && !_multiLaserWorkspaceSwitchInProgress;

            var connection = BuildMultiLaserWorkspaceConnection(workspace);
            // Three states, checked in order: verified, then open, then Offline. An unconfigured
            // connection always shows Offline.
            string connectionState = connection.IsConfigured && GrblConnectionSessionManager.IsControllerVerifiedForSession(connection.SessionKey)
                ? Loc.T("Verificato") : connection.IsConfigured && GrblConnectionSessionManager.IsConnectionOpenForSession(connection.SessionKey)
                    ? Loc.T("Collegamento aperto") : Loc.T("Offline");
            visuals.Details.Text = (connection.IsConfigured ? connection.DisplayName : Loc.T("Connessione non configurata")) + "  ·  " + connectionState;
            // The percent is formatted with no decimals, so 42.6 shows as "43%". A job that is not
            // running shows only its phase.
            visuals.JobText.Text = workspace.Job.Running
                ? $"{workspace.Job.Phase}  {workspace.Job.ProgressPercent:0}%"
                : workspace.Job.Phase;

            if (visuals.PauseButton != null)
            {
                visuals.PauseButton.Visibility = workspace.Job.Running ? Visibility.Visible : Visibility.Collapsed;
                visuals.PauseButton.Content = workspace.Job.PauseRequested || workspace.Job.Paused ? Loc.T("Riprendi") : Loc.T("Pausa");
                visuals.PauseButton.IsEnabled = workspace.Job.Running && !workspace.Job.StopRequested;
            }
            if (visuals.StopButton != null)
            {
                visuals.StopButton.Visibility = workspace.Job.Running ? Visibility.Visible : Visibility.Collapsed;
                visuals.StopButton.IsEnabled = workspace.Job.Running && !workspace.Job.StopRequested;
            }
            // The active workspace's card gets the selected-tool border; all others get the normal
            // app border.
            visuals.Card.BorderBrush = active
                ? TryFindResource("SelectedToolBorderBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(127, 167, 214))
                : TryFindResource("AppBorderBrush") as Brush ?? Brushes.DimGray;
        }
    }

    /// <summary>
    /// Flags every running job, including one already flagged, and adds a log line for each. After
    /// that it refreshes the active job UI and the headers. The center is refreshed only when it is
    /// open.
    /// </summary>
    private void RequestStopAllMultiLaserJobs()
    {
        foreach (var workspace in _multiLaserWorkspaces.Where(workspace => workspace.Job.Running))
        {
            workspace.Job.StopRequested = true;
            workspace.Job.PauseRequested = false;
            workspace.Job.Phase = Loc.T("STOP richiesto");
            AppendMultiLaserLog(workspace, Loc.T("STOP generale richiesto dal Centro Multi-Laser."));
        }
        RefreshActiveMultiLaserJobUi();
        RefreshMultiLaserWorkspaceHeaders();
        RefreshMultiLaserCenterIfOpen();
    }

    /// <summary>
    /// Draws node markers only when exactly one item is selected, the Nodes tool is active and the
    /// item is a polyline. Items that have Bezier segments get the variant with control handles.
    /// </summary>
    private void AddAdvancedNodeEditorWpfOverlay(IReadOnlyList<WorkspaceItem> selectedItems)
    {
        if (WorkspaceCanvas == null) return;
        if (selectedItems.Count != 1 || _selectedItem == null) return;
        if (_currentTool != WorkspaceTool.Nodes) return;
        if (_selectedItem.Kind != WorkspaceItemKind.Polyline) return;

        if (_selectedItem.BezierSegments.Count > 0)
        {
            AddAdvancedBezierNodeEditorWpfOverlay(_selectedItem);
        }
        else
        {
            AddAdvancedPolylineNodeEditorWpfOverlay(_selectedItem);
        }
    }

    private void AddAdvancedBezierNodeEditorWpfOverlay(WorkspaceItem item)
    {
        // The zoom is floored at 0.05 so the divisions below stay finite. Sizes are in canvas
        // units divided by zoom. At zoom 2 the stroke is max(0.45, 0.525) = 0.525; at zoom 0.5 it
        // is 2.1.
        double zoom = Math.Max(0.05, GetWorkspaceZoomScale());
        double anchorSize = GetNodeEditorMarkerCanvasDiameter();
        // Handles are 78% of the anchor diameter, but never smaller than 3/zoom.
        double handleSize = Math.Max(GetNodeEditorMarkerCanvasDiameter() * 0.78, 3.0 / zoom);
        double strokeThickness = Math.Max(0.45, 1.05 / zoom);

        // The normal, selected and hover brushes are the same yellow. Selected and hovered nodes
        // differ only by a stroke 1.55 times thicker.
        Brush activeBrush = new SolidColorBrush(Color.FromRgb(255, 235, 55));
        Brush selectedBrush = activeBrush;
        Brush hoverBrush = activeBrush;
        Brush centerDotBrush = new SolidColorBrush(Color.FromRgb(18, 18, 18));
        Brush handleBrush = new SolidColorBrush(Color.FromRgb(80, 185, 255));
        Brush handleFillBrush = new SolidColorBrush(Color.FromRgb(5, 25, 45));
        Brush handleLineBrush = new SolidColorBrush(Color.FromArgb(230, 80, 185, 255));

        var anchors = GetAdvancedBezierNodePointsForOverlay(item);
        var displayAnchors = BuildNodeOverlayDisplayPoints(anchors, item.IsClosedPolyline);

        // For each segment, draws a line from the start to control1 and from the end to control2,
        // plus a hollow marker at each control point. All positions are offset by the item's X and
        // Y.
        for (int i = 0; i < item.BezierSegments.Count; i++)
        {
            var segment = item.BezierSegments[i];
            var start = new Point(item.X + segment.Start.X, item.Y + segment.Start.Y);
            var control1 = new Point(item.X + segment.Control1.X, item.Y + segment.Control1.Y);
            var control2 = new Point(item.X + segment.Control2.X, item.Y + segment.Control2.Y);
            var end = new Point(item.X + segment.End.X, item.Y + segment.End.Y);

            AddAdvancedNodeOverlayLine(start, control1, handleLineBrush, strokeThickness);
            AddAdvancedNodeOverlayLine(end, control2, handleLineBrush, strokeThickness);

            AddAdvancedNodeOverlayMarker(control1, handleSize, handleBrush, handleFillBrush, strokeThickness, true);
            AddAdvancedNodeOverlayMarker(control2, handleSize, handleBrush, handleFillBrush, strokeThickness, true);
        }

        // Anchor markers come after the handles. anchor.Index is the anchor's position in the
        // unfiltered anchor list, and it is compared with _activeNodeIndex and
        // _selectedNodeIndices.
        foreach (var anchor in displayAnchors)
        {
            Brush brush = anchor.Index == _activeNodeIndex
                ? hoverBrush
                : _selectedNodeIndices.Contains(anchor.Index)
                    ? selectedBrush
                    : activeBrush;
            double thickness = anchor.Index == _activeNodeIndex || _selectedNodeIndices.Contains(anchor.Index)
                ? strokeThickness * 1.55
                : strokeThickness;
            AddAdvancedNodeOverlayMarker(anchor.Point, anchorSize, brush, centerDotBrush, thickness, false);
        }
    }

    private void AddAdvancedPolylineNodeEditorWpfOverlay(WorkspaceItem item)
    {
        var points = GetAbsolutePolylinePoints(item);
        // An item with no points draws no overlay.
        if (points.Count == 0) return;

        double zoom = Math.Max(0.05, GetWorkspaceZoomScale());
        double anchorSize = GetNodeEditorMarkerCanvasDiameter();
        double strokeThickness = Math.Max(0.45, 1.05 / zoom);

        Brush activeBrush = new SolidColorBrush(Color.FromRgb(255, 235, 55));
        Brush selectedBrush = activeBrush;
        Brush hoverBrush = activeBrush;
        Brush centerDotBrush = new SolidColorBrush(Color.FromRgb(18, 18, 18));

        var displayPoints = BuildNodeOverlayDisplayPoints(points, item.IsClosedPolyline);
        foreach (var anchor in displayPoints)
        {
            Brush brush = anchor.Index == _activeNodeIndex
                ? hoverBrush
                : _selectedNodeIndices.Contains(anchor.Index)
                    ? selectedBrush
                    : activeBrush;
            double thickness = anchor.Index == _activeNodeIndex || _selectedNodeIndices.Contains(anchor.Index)
                ? strokeThickness * 1.55
                : strokeThickness;
            AddAdvancedNodeOverlayMarker(anchor.Point, anchorSize, brush, centerDotBrush, thickness, false);
        }
    }

    /// <summary>
    /// The diameter is 6 times the preference scale, clamped to the range 3 to 9, then divided by
    /// zoom. Compact gives 4.5, normal 6 and large 8.1. Normal at zoom 2 gives 3 canvas units.
    /// </summary>
    private double GetNodeEditorMarkerCanvasDiameter()
    {
        double zoom = Math.Max(0.05, GetWorkspaceZoomScale());
        double size = Math.Clamp(6.0 * GetSelectionHandlePreferenceScale(), 3.0, 9.0);
        return size / zoom;
    }

    /// <summary>
    /// Keeps the points worth drawing, each with its original index i. It skips a closing last
    /// point that repeats the first, any point near the last kept one, and, for closed shapes,
    /// interior points on a straight run. The epsilon is max(0.04, diameter × 0.22), so normal size
    /// at zoom 1 gives 1.32. The collinear tolerance shrinks as zoom grows: 0.035 at zoom 1, 0.0175
    /// at zoom 4 and 0.07 at zoom 0.25.
    /// </summary>
    private List<NodeOverlayDisplayPoint> BuildNodeOverlayDisplayPoints(IReadOnlyList<Point> points, bool isClosed)
    {
        var result = new List<NodeOverlayDisplayPoint>();
        if (points.Count == 0) return result;

        double zoom = Math.Max(0.05, GetWorkspaceZoomScale());
        double epsilon = Math.Max(0.04, GetNodeEditorMarkerCanvasDiameter() * 0.22);
        double collinearTolerance = Math.Max(0.015, 0.035 / Math.Sqrt(zoom));

        for (int i = 0; i < points.Count; i++)
        {
            var point = points[i];
            // Only applies to shapes with more than two points, so a two-point closed shape keeps
            // both points.
            if (isClosed && points.Count > 2 && i == points.Count - 1 && ArePointsNear(point, points[0], epsilon))
            {
                continue;
            }

            // Compares with the last kept point, not the previous raw one, so a run of close
            // points collapses to its first point.
            if (result.Count > 0 && ArePointsNear(result[^1].Point, point, epsilon))
            {
                continue;
            }

            // Checks only interior indices and uses the raw neighbours, not the kept ones. The
            // first and last points are never dropped by this rule.
            if (isClosed && i > 0 && i < points.Count - 1 && IsVisuallyRedundantCollinearNode(points[i - 1], point, points[i + 1], collinearTolerance))
            {
                continue;
            }

            result.Add(new NodeOverlayDisplayPoint(i, point));
        }

        // Catches a last kept point that coincides with the first kept point after earlier points
        // were skipped.
        if (isClosed && result.Count > 2 && ArePointsNear(result[0].Point, result[^1].Point, epsilon))
        {
            result.RemoveAt(result.Count - 1);
        }

        return result;
    }

    /// <summary>
    /// Treats the node as redundant when either adjacent edge is shorter than 0.08. Otherwise the
    /// node must lie within the tolerance of the previous-to-next segment, and both edges must
    /// point the same way. Example: (0,0),(1,0),(2,0) gives distance 0 and a dot product of 1, so
    /// the node is redundant.
    /// </summary>
    private static bool IsVisuallyRedundantCollinearNode(Point previous, Point current, Point next, double tolerance)
    {
        var a = current - previous;
        var b = next - current;
        if (a.Length < 0.08 || b.Length < 0.08) return true;
        if (DistanceFromPointToSegment(current, previous, next) > tolerance) return false;
        // Vector.Multiply of two vectors is their dot product. A value of zero or less means the
        // path turns back, so the node stays.
        double dot = Vector.Multiply(a, b);
        return dot > 0;
    }

    /// <summary>
    /// Returns absolute anchor positions. A closed path gets one anchor per segment start, and
    /// segment ends are not added. An open path gets the first start and then every end, so N
    /// segments give N + 1 anchors.
    /// </summary>
    private List<Point> GetAdvancedBezierNodePointsForOverlay(WorkspaceItem item)
    {
        var result = new List<Point>();
        if (item.BezierSegments.Count == 0) return result;

        if (item.IsClosedPolyline)
        {
            foreach (var segment in item.BezierSegments)
            {
                result.Add(new Point(item.X + segment.Start.X, item.Y + segment.Start.Y));
            }
            return result;
        }

        var first = item.BezierSegments[0];
        result.Add(new Point(item.X + first.Start.X, item.Y + first.Start.Y));
        foreach (var segment in item.BezierSegments)
        {
            result.Add(new Point(item.X + segment.End.X, item.Y + segment.End.Y));
        }
        return result;
    }
}
