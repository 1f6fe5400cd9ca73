/*
 * Builds the generators hub dialog from cards filtered by licensed features, opens the GRBL
 * console on a chosen view, copies a console-confirmed serial connection into the main laser
 * profile, and releases the console's controller link before another laser operation. The rest
 * manages group dimension locks for width, height and aspect ratio. The selection-based lock
 * helpers accept a selection only when it forms a complete object group with no locked item. The
 * resize helpers read the resize's starting snapshots, starting bounds and active handle, and they
 * map every item from its starting snapshot toward a target rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mitania;

public partial class MainWindow
{
    private void OpenGeneratorsHub_Click(object sender, RoutedEventArgs e)
    {
        // When no generator feature is available, only a status message is shown, so an empty hub
        // is never opened.
        if (!IsAnyGeneratorFeatureAvailable())
        {
            UpdateStatus(Loc.T("Nessun generatore è disponibile per l'edizione corrente."));
            return;
        }

        // The hub is owned by the main window and centred on it; ShowDialog at the end makes it
        // modal.
        var hubWindow = new Window
        {
            Title = Loc.T("Generatori Mitania"),
            Owner = this,
            Width = 760,
            Height = 560,
            MinWidth = 680,
            MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            Background = new SolidColorBrush(Color.FromRgb(24, 29, 36)),
            Foreground = Brushes.White
        };
        ApplyCompactGeneratorScrollbars(hubWindow);

        // Three rows: the header and footer size to their content, and the star row in the middle
        // takes all remaining height so the card area scrolls instead of pushing the footer away.
        var root = new Grid { Margin = new Thickness(18) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = Loc.T("Hub generatori"),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 4)
        });
        header.Children.Add(new TextBlock
        {
            Text = Loc.T("Crea geometrie parametriche per scatole, puzzle, incastri e asole. I test macchina sono disponibili nel menu Macchina."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(176, 186, 201)),
            Margin = new Thickness(0, 0, 0, 14)
        });
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // Horizontal scrolling is disabled so the WrapPanel receives a bounded width and wraps
        // cards into rows; only vertical scrolling appears when the rows overflow.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        var cardsPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        // Every card is built before the feature check, but it is added only when
        // IsProFeatureAvailable accepts its feature, so the panel order is the order of these
        // calls. Each open action calls the existing click handler with the hub as sender and a
        // fresh RoutedEventArgs, and the hub is not closed first.
        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorBoxes, CreateGeneratorCard(
            "Generatore di scatole",
            "▦",
            "Genera scatole con anteprima interattiva: misure vive, divisori aggiungibili o eliminabili in tempo reale, incastri e guide fondo opzionali.",
            "Apri generatore di scatole",
            () => BoxGenerator2_Click(hubWindow, new RoutedEventArgs())));

        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorMaze, CreateGeneratorCard(
            "Labirinto 3D",
            "▥",
            "Genera una scatola aperta con labirinto interno, difficoltà regolabile, sezioni personalizzabili, asole sul fondo e incastri a mezzo legno.",
            "Apri generatore labirinto",
            () => MazeGenerator_Click(hubWindow, new RoutedEventArgs())));

        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorChristmasHouse, CreateGeneratorCard(
            "Casetta natalizia",
            "⌂",
            "Genera fronte, retro, lati, base e due falde tetto con incastri derivati dal generatore scatole, senza toccare il generatore scatole.",
            "Apri generatore casetta",
            () => ChristmasHouseGenerator_Click(hubWindow, new RoutedEventArgs())));


        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorPyramid, CreateGeneratorCard(
            "Piramide",
            "△",
            "Genera una piramide laser-ready con base quadrata, asole e quattro facce triangolari con linguette inferiori.",
            "Apri generatore piramide",
            () => PyramidGenerator_Click(hubWindow, new RoutedEventArgs())));

        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorPuzzle, CreateGeneratorCard(
            "Puzzle",
            "🧩",
            "Crea pezzi puzzle per taglio laser, utile per giochi, sagome e incastri decorativi.",
            "Apri generatore puzzle",
            () => PuzzleGenerator_Click(hubWindow, new RoutedEventArgs())));

        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorJoints, CreateGeneratorCard(
            "Incastro / Joinery",
            "⚙",
            "Gestisce giunti, incastri e collegamenti tra pezzi, aiutando a verificare stabilità e correttezza del montaggio.",
            "Apri gestore giunti",
            () => JointManager_Click(hubWindow, new RoutedEventArgs())));

        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorSlots, CreateGeneratorCard(
            "Asole / Slot",
            "⌷",
            "Genera asole e sedi per fissaggi, passaggi, linguette e assemblaggi ripetibili.",
            "Apri gestore asole",
            () => SlotManager_Click(hubWindow, new RoutedEventArgs())));

        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorTemplates, CreateGeneratorCard(
            "Dime / Template",
            "⌖",
            "Crea dime forate, riferimenti e guide di montaggio con griglie di fori controllate e centrate sul piano macchina.",
            "Apri generatore dime",
            () => TemplateGenerator_Click(hubWindow, new RoutedEventArgs())));

        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorTags, CreateGeneratorCard(
            "Targhette / Portachiavi",
            "🏷",
            "Genera targhette, etichette e portachiavi con bordo taglio, foro opzionale, testo inciso e copie in griglia.",
            "Apri generatore targhette",
            () => TagGenerator_Click(hubWindow, new RoutedEventArgs())));

        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorFrames, CreateGeneratorCard(
            "Cornici / Decorazioni",
            "◇",
            "Genera cornici rettangolari, arrotondate, capsule o ovali con bordo taglio, finestra interna, decorazioni incise, fori angolari e testo opzionale.",
            "Apri generatore cornici",
            () => FrameGenerator_Click(hubWindow, new RoutedEventArgs())));

        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorClocks, CreateGeneratorCard(
            "Orologi",
            "◷",
            "Crea quadranti per orologi con foro asse, tacche ore/minuti, numeri arabi o romani, anelli decorativi, testi e guide per il meccanismo.",
            "Apri generatore orologi",
            () => ClockGenerator_Click(hubWindow, new RoutedEventArgs())));

        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorGears, CreateGeneratorCard(
            "Ingranaggi",
            "⚙",
            "Genera ingranaggi laser-ready con denti trapezoidali semplificati e foro centrale opzionale.",
            "Apri generatore ingranaggi",
            () => GearGenerator_Click(hubWindow, new RoutedEventArgs())));

        AddGeneratorCardIfAvailable(cardsPanel, Mitania.Licensing.ProductFeature.GeneratorComicClouds, CreateGeneratorCard(
            "Nuvolette fumetto",
            "☁",
            "Crea nuvolette da fumetto con gobbe controllabili, codina opzionale e copie in griglia.",
            "Apri generatore nuvolette",
            () => ComicCloudGenerator_Click(hubWindow, new RoutedEventArgs())));

        scroll.Content = cardsPanel;
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        // LastChildFill is off so the close button, docked last, keeps its own width on the right
        // instead of stretching over the footer.
        var footer = new DockPanel
        {
            Margin = new Thickness(0, 14, 0, 0),
            LastChildFill = false
        };
        var footerText = new TextBlock
        {
            Text = Loc.T("Hub unico con scatole, casette natalizie, piramidi, puzzle, dime, targhette, cornici, orologi, ingranaggi e nuvolette. Test laser spostato in Macchina. Finger joint, asole e G-code restano intatti."),
            Foreground = new SolidColorBrush(Color.FromRgb(146, 157, 174)),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 540,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(footerText, Dock.Left);
        footer.Children.Add(footerText);
        var closeBtn = new Button
        {
            Content = Loc.T("Chiudi"),
            MinWidth = 96,
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(14, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Closing the hub ends the modal ShowDialog call below and returns control to this
        // handler.
        closeBtn.Click += (_, _) => hubWindow.Close();
        DockPanel.SetDock(closeBtn, Dock.Right);
        footer.Children.Add(closeBtn);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);

        hubWindow.Content = root;
        hubWindow.ShowDialog();
    }

    /// <summary>
    /// Only controls visibility: a card whose feature is unavailable is dropped silently, with no
    /// placeholder or message.
    /// </summary>
    private void AddGeneratorCardIfAvailable(WrapPanel panel, Mitania.Licensing.ProductFeature feature, Border card)
    {
        if (IsProFeatureAvailable(feature))
        {
            panel.Children.Add(card);
        }
    }

    /// <summary>
    /// Stacks icon, title, description and a stretched button; the title and description go through
    /// Loc.T here. The description's MinHeight of 72 gives short texts the same block height, which
    /// keeps buttons at a similar level across a row.
    /// </summary>
    private Border CreateGeneratorCard(string title, string icon, string description, string buttonText, Action openAction)
    {
        var card = CreateBaseGeneratorCard();
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = icon, FontSize = 27, Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left });
        content.Children.Add(new TextBlock { Text = Loc.T(title), FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 6) });
        content.Children.Add(new TextBlock { Text = Loc.T(description), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(189, 198, 211)), MinHeight = 72, Margin = new Thickness(0, 0, 0, 12) });
        var button = new Button { Content = buttonText, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10, 7, 10, 7), Cursor = System.Windows.Input.Cursors.Hand };
        button.Click += (_, _) => openAction();
        content.Children.Add(button);
        card.Child = content;
        return card;
    }

    /// <summary>
    /// Each card takes 218 plus a 12 right margin, 230 in the WrapPanel, so a row holds three cards
    /// only when the content width is at least 690.
    /// </summary>
    private Border CreateBaseGeneratorCard()
    {
        return new Border { Width = 218, MinHeight = 214, Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(14), Background = new SolidColorBrush(Color.FromRgb(34, 40, 50)), BorderBrush = new SolidColorBrush(Color.FromRgb(70, 82, 99)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12) };
    }

    /// <summary>
    /// Both console handlers forward to OpenGrblConsoleAsync and differ only in the initial view
    /// they request.
    /// </summary>
    private async void OpenGrblConsole_Click(object sender, RoutedEventArgs e)
    {
        await OpenGrblConsoleAsync(GrblConsoleInitialView.Console);
    }

    private async void OpenGrblMacros_Click(object sender, RoutedEventArgs e)
    {
        await OpenGrblConsoleAsync(GrblConsoleInitialView.Macros);
    }

    /// <summary>
    /// The window is restored first because activating a minimized window would leave it minimized.
    /// Then the view is switched, and only then is the window activated and focused, so the
    /// requested view is what comes to the front.
    /// </summary>
    private static void BringGrblConsoleWindowToFront(GrblConsoleWindow window, GrblConsoleInitialView initialView)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.ShowView(initialView);
        window.Activate();
        window.Focus();
    }

    /// <summary>
    /// Only a serial connection with a non-blank port name updates the machine profile; TCP,
    /// WebSocket or a blank port return with no change and no log entry.
    /// </summary>
    private void SynchronizeMainLaserConnectionFromConsole(GrblConnectionConfiguration connection)
    {
        if (connection.Kind != GrblConnectionKind.Serial || string.IsNullOrWhiteSpace(connection.SerialPortName))
        {
            return;
        }

        try
        {
            var portName = connection.SerialPortName.Trim();
            // A non-positive baud rate falls back to 115200, for example 0 becomes 115200, while
            // 250000 stays 250000.
            var baudRate = connection.BaudRate > 0 ? connection.BaudRate : 115200;
            // The config fields are assigned before the refresh, save and log calls, so a later
            // exception leaves these in-memory values changed while the catch below only logs the
            // failure.
            _appConfig.Machine.ConnectionKind = GrblConnectionKind.Serial;
            _appConfig.Machine.PreferredPortName = portName;
            _appConfig.Machine.DefaultBaudRate = baudRate;
            RefreshMainLaserPorts(false, true);
            if (MainJobBaudComboBox is not null)
            {
                // The baud rate is formatted with the invariant culture so the text to select does
                // not depend on the user's locale.
                SelectComboBoxText(MainJobBaudComboBox, baudRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            SaveAppConfigurationToDisk();
            AppendMainLaserLog($"GRBL confermato su {portName}: porta principale aggiornata a {baudRate} baud.");
        }
        catch (Exception ex)
        {
            AppendMainLaserLog("GRBL rilevato dalla console, ma il profilo macchina non è stato aggiornato: " + ex.Message);
        }
    }

    /// <summary>
    /// The controller accepts one connection at a time, so the console's link (serial, TCP or
    /// WebSocket) is released before another operation uses the laser. Nothing happens if the
    /// console is not connected. A blank operation name falls back to a generic localized label.
    /// </summary>
    private void ReleaseGrblConsoleSerialForLaserUse(string operationName)
    {
        // The null-conditional comparison with true covers both cases at once: no console window,
        // or a window that is not connected.
        if (_grblConsoleWindow?.IsConnected != true)
        {
            return;
        }

        var portName = _grblConsoleWindow.ConnectedPortName;
        var operation = string.IsNullOrWhiteSpace(operationName)
            ? Loc.K("Patch20260901.Console.DefaultOperation")
            : operationName;
        // The message carries the connected port name and the operation, and it is handed to the
        // console, which performs the disconnect.
        _grblConsoleWindow.DisconnectForExternalLaserUse(Loc.F(
            "Patch20260901.Console.ReleaseForOperation",
            $"Libero {portName} per {operation}: il controller può essere usato da una sola connessione alla volta."));
    }


    /// <summary>
    /// Succeeds only when the selection is a complete object group and none of its items is locked.
    /// On failure the output is an empty array, never null, so callers can iterate it without a
    /// null check.
    /// </summary>
    private bool TryGetCompleteDimensionLockGroup(out IReadOnlyList<WorkspaceItem> groupItems)
    {
        var selectedItems = GetSelectedItems();
        if (!TryGetCompleteObjectGroupId(selectedItems, out _) || selectedItems.Any(IsItemLocked))
        {
            groupItems = Array.Empty<WorkspaceItem>();
            return false;
        }

        groupItems = selectedItems;
        return true;
    }

    /// <summary>
    /// Each flag is true only when every item has it, so a mixed group reads as unlocked: LockWidth
    /// values true, true, false give WidthLocked false. A null or empty list gives all three flags
    /// false.
    /// </summary>
    private static GroupDimensionLockState GetGroupDimensionLockState(IReadOnlyList<WorkspaceItem> items)
    {
        if (items is null || items.Count == 0)
        {
            return new GroupDimensionLockState(false, false, false);
        }

        return new GroupDimensionLockState(
            items.All(item => item.LockWidth),
            items.All(item => item.LockHeight),
            items.All(item => item.LockAspectRatio));
    }

    /// <summary>
    /// Combines the group check with the flag state and reports all-false flags when the selection
    /// is not a usable group.
    /// </summary>
    private bool TryGetCompleteGroupDimensionLockState(out IReadOnlyList<WorkspaceItem> groupItems, out GroupDimensionLockState state)
    {
        if (!TryGetCompleteDimensionLockGroup(out groupItems))
        {
            state = new GroupDimensionLockState(false, false, false);
            return false;
        }

        state = GetGroupDimensionLockState(groupItems);
        return true;
    }

    /// <summary>
    /// Returns false only when the selection is not a complete, unlocked group. When every item
    /// already has the requested value, it returns true without writing anything or saving undo.
    /// </summary>
    private bool TrySetCompleteGroupDimensionLock(GroupDimensionLockKind kind, bool locked)
    {
        if (!TryGetCompleteDimensionLockGroup(out var items))
        {
            return false;
        }

        // A change is needed when any single item differs: locking width on items with LockWidth
        // true and false counts as changed, and both end up true. An unknown kind counts as
        // unchanged, so the method returns true and does nothing.
        var changed = kind switch
        {
            GroupDimensionLockKind.Width => items.Any(item => item.LockWidth != locked),
            GroupDimensionLockKind.Height => items.Any(item => item.LockHeight != locked),
            GroupDimensionLockKind.AspectRatio => items.Any(item => item.LockAspectRatio != locked),
            _ => false
        };
        if (!changed)
        {
            return true;
        }

        // Only aspect-ratio changes save an undo state, and they do it before any item is
        // modified, so that state holds the previous flags.
        if (kind == GroupDimensionLockKind.AspectRatio)
        {
            SaveStateForUndo();
        }

        foreach (var item in items)
        {
            switch (kind)
            {
                case GroupDimensionLockKind.Width:
                    item.LockWidth = locked;
                    break;
                case GroupDimensionLockKind.Height:
                    item.LockHeight = locked;
                    break;
                case GroupDimensionLockKind.AspectRatio:
                    item.LockAspectRatio = locked;
                    break;
            }
        }

        return true;
    }

    /// <summary>
    /// True only for a complete unlocked group in which every item has its aspect ratio locked.
    /// </summary>
    private bool IsCompleteGroupAspectRatioLinked()
    {
        return TryGetCompleteGroupDimensionLockState(out _, out var state) && state.AspectRatioLocked;
    }

    private GroupDimensionLockState GetActiveResizeGroupDimensionLockState()
    {
        if (_resizeStartSelectionSnapshots.Count <= 1)
        {
            // Single-object resizes intentionally ignore per-axis locks.
            return new GroupDimensionLockState(false, false, false);
        }

        // Uses the items recorded at resize start rather than the current selection, so the lock
        // state follows what the resize is actually moving.
        var snapshotItems = _resizeStartSelectionSnapshots
            .Select(snapshot => snapshot.Item)
            .ToList();
        if (!TryGetCompleteObjectGroupId(snapshotItems, out _))
        {
            return new GroupDimensionLockState(false, false, false);
        }

        return GetGroupDimensionLockState(snapshotItems);
    }

    /// <summary>
    /// Replaces a locked axis with its starting size and repositions the rectangle. For example,
    /// with start bounds (10,20,100,50), width locked, and a Left-handle drag to (0,20,110,60), the
    /// width returns to 100 and the left edge becomes 110-100=10, giving (10,20,100,60).
    /// </summary>
    private Rect ApplyGroupDimensionLocksToInteractiveTargetBounds(Rect targetBounds, bool aspectRatioLinked, bool centerLocked)
    {
        var state = GetActiveResizeGroupDimensionLockState();
        var widthLocked = state.WidthLocked;
        var heightLocked = state.HeightLocked;

        // A linked aspect ratio is itself a dimensional constraint: locking one
        // axis keeps both axes at their starting size.
        if (aspectRatioLinked && (widthLocked || heightLocked))
        {
            widthLocked = true;
            heightLocked = true;
        }

        // With neither axis locked, the target passes through unchanged, including its position.
        if (!widthLocked && !heightLocked)
        {
            return targetBounds;
        }

        var width = widthLocked ? _resizeStartBounds.Width : targetBounds.Width;
        var height = heightLocked ? _resizeStartBounds.Height : targetBounds.Height;
        var left = targetBounds.Left;
        var top = targetBounds.Top;

        // When the centre is locked, the result stays centred on the starting centre. Start
        // (10,20,100,50) has centre (60,45), so a width of 100 and height of 60 give left 10 and
        // top 15.
        if (centerLocked)
        {
            var center = new Point(
                _resizeStartBounds.Left + (_resizeStartBounds.Width / 2.0),
                _resizeStartBounds.Top + (_resizeStartBounds.Height / 2.0));
            left = center.X - (width / 2.0);
            top = center.Y - (height / 2.0);
        }
        else
        {
            if (widthLocked)
            {
                // A handle on the left edge moves the left side, so the fixed edge is the starting
                // right edge. Every other handle keeps the starting left edge.
                var anchorLeft = _activeResizeHandle is ResizeHandleKind.TopLeft or ResizeHandleKind.BottomLeft or ResizeHandleKind.Left;
                left = anchorLeft ? _resizeStartBounds.Right - width : _resizeStartBounds.Left;
            }

            if (heightLocked)
            {
                // Likewise, a top-edge handle keeps the starting bottom edge fixed, and any other
                // handle keeps the starting top.
                var anchorTop = _activeResizeHandle is ResizeHandleKind.TopLeft or ResizeHandleKind.TopRight or ResizeHandleKind.Top;
                top = anchorTop ? _resizeStartBounds.Bottom - height : _resizeStartBounds.Top;
            }
        }

        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Places the new size so the anchor point stays put, scaled by the anchor factors. With anchor
    /// (50,50), size 40 by 20 and factors of 0.5, the result is (30,40,40,20), centred on the
    /// anchor; a factor of 0 puts the anchor on the left or top edge.
    /// </summary>
    private Rect BuildNumericResizeTargetBounds(Rect sourceBounds, double targetWidth, double targetHeight)
    {
        var anchor = GetNumericTransformAnchorPoint(sourceBounds);
        var (anchorXFactor, anchorYFactor) = GetNumericTransformAnchorFactors();
        return new Rect(
            anchor.X - (targetWidth * anchorXFactor),
            anchor.Y - (targetHeight * anchorYFactor),
            targetWidth,
            targetHeight);
    }

    private void ResizeSelectionSnapshotsFromBounds(IReadOnlyList<SelectionResizeSnapshot> snapshots, Rect sourceBounds, Rect targetBounds)
    {
        // Single-item selections and an empty source rectangle are left untouched; only multi-item
        // resizes are mapped here.
        if (snapshots is null || snapshots.Count <= 1 || sourceBounds.IsEmpty)
        {
            return;
        }

        const double epsilon = 0.01;
        // The maximum of 0.1 and the epsilon is 0.1, so a target width or height of 0 becomes 0.1
        // and the mapping never collapses an axis to nothing. The left and top of the target are
        // kept as given.
        var minimumExtent = Math.Max(0.1, epsilon);
        var safeTarget = new Rect(
            targetBounds.Left,
            targetBounds.Top,
            Math.Max(minimumExtent, targetBounds.Width),
            Math.Max(minimumExtent, targetBounds.Height));

        // Every item is mapped from its starting snapshot, not from its current values, so the
        // result depends only on the start state and the current target, however many times this
        // runs during a drag.
        foreach (var snapshot in snapshots)
        {
            var item = snapshot.Item;
            if (item.Kind == WorkspaceItemKind.Polyline)
            {
                // Polylines are rescaled through their stored absolute points, Bezier segments,
                // node modes and trace source points, so curve data moves together with the
                // vertices.
                ResizePolylineGeometryFromSnapshot(
                    item,
                    snapshot.AbsolutePolylinePoints,
                    snapshot.AbsoluteBezierSegments,
                    snapshot.BezierNodeModes,
                    snapshot.AbsoluteTraceSourcePoints,
                    snapshot.IsClosedPolyline,
                    sourceBounds,
                    safeTarget);
                ApplyItemToVisual(item, queueSkiaRefresh: false);
                continue;
            }

            if (item.Kind == WorkspaceItemKind.Line)
            {
                // Lines keep a signed width and height: both endpoints are mapped and snapped, and
                // the extent is the snapped end minus the snapped start. A mirrored mapping
                // therefore flips the line's direction, and no minimum size is applied.
                var start = MapResizePoint(new Point(snapshot.X, snapshot.Y), sourceBounds, safeTarget);
                var end = MapResizePoint(new Point(snapshot.X + snapshot.Width, snapshot.Y + snapshot.Height), sourceBounds, safeTarget);
                item.X = Snap(start.X);
                item.Y = Snap(start.Y);
                item.Width = Snap(end.X) - item.X;
                item.Height = Snap(end.Y) - item.Y;
                ApplyItemToVisual(item, queueSkiaRefresh: false);
                continue;
            }

            var mappedStart = MapResizePoint(new Point(snapshot.X, snapshot.Y), sourceBounds, safeTarget);
            var mappedEnd = MapResizePoint(new Point(snapshot.X + snapshot.Width, snapshot.Y + snapshot.Height), sourceBounds, safeTarget);

            // For other kinds, the corners are reordered with Min and Max so a mirroring target
            // still yields a positive width and height.
            var left = Math.Min(mappedStart.X, mappedEnd.X);
            var top = Math.Min(mappedStart.Y, mappedEnd.Y);
            var right = Math.Max(mappedStart.X, mappedEnd.X);
            var bottom = Math.Max(mappedStart.Y, mappedEnd.Y);

            item.X = Snap(left);
            item.Y = Snap(top);
            // The size is the snapped far edge minus the already snapped left or top, then raised
            // to GetItemMinimumSize, so an item mapped to almost nothing keeps at least its
            // minimum size.
            item.Width = Math.Max(GetItemMinimumSize(item), Snap(right) - item.X);
            item.Height = Math.Max(GetItemMinimumSize(item), Snap(bottom) - item.Y);
            ApplyItemToVisual(item, queueSkiaRefresh: false);
        }
    }
}
