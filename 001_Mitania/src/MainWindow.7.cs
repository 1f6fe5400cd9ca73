using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Mitania.Licensing;
using MediaBrushes = System.Windows.Media.Brushes;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        private void ChristmasHouseGenerator_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAvailable(ProductFeature.GeneratorChristmasHouse, "Casetta natalizia"))
                return;

            // The dock module is hidden before the dialog opens; nothing happens when the field is
            // null.
            if (_christmasHouseAccessoryDockModule != null)
                _christmasHouseAccessoryDockModule.Visibility = Visibility.Collapsed;

            var uiState = new ChristmasHouseGeneratorUiState();
            var dialog = new Window
            {
                Title = Loc.T("Generatore casetta natalizia"),
                Width = 1180,
                Height = Math.Min(790.0, Math.Max(UiDockMaxHorizontalFreeOffset, SystemParameters.WorkArea.Height - 90.0)),
                MinWidth = 820,
                MinHeight = CompactMainWindowMinimumHeight,
                MaxHeight = Math.Max(CompactMainWindowMinimumHeight, SystemParameters.WorkArea.Height - 40.0),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.CanResize,
                Background = new SolidColorBrush(Color.FromRgb(24, 27, 32)),
                Foreground = MediaBrushes.White
            };
            ApplyCompactGeneratorScrollbars(dialog);

            var root = new Grid { Margin = new Thickness(12) };
            // The settings column is a fixed 390 wide with an 8-wide gutter, and the preview takes
            // the rest. The Auto second row holds the status and buttons across all three columns.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(StandardRightSidebarWidth) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var controls = new StackPanel { Margin = new Thickness(2, 0, 2, 0) };
            // Horizontal scrolling is off so the help texts wrap to the column width. The right
            // padding keeps the vertical bar off the fields.
            var controlsScroll = new ScrollViewer
            {
                Content = controls,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(controlsScroll, 0);
            Grid.SetRow(controlsScroll, 0);
            root.Children.Add(controlsScroll);

            controls.Children.Add(new TextBlock
            {
                Text = Loc.T("Casetta natalizia"),
                Foreground = MediaBrushes.White,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            controls.Children.Add(new TextBlock
            {
                Text = Loc.T("Progetta la casetta già montata: dimensioni, incastri, porte, finestre e decorazioni vengono gestiti qui. Gli elementi sulle pareti si trascinano direttamente nell'anteprima 3D."),
                Foreground = new SolidColorBrush(Color.FromRgb(178, 190, 203)),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 12)
            });

            var structureCard = ChristmasHouseGeneratorCard("Struttura");
            // This cast relies on ChristmasHouseGeneratorCard returning a border whose child is a
            // StackPanel that already holds the title.
            var structure = (StackPanel)structureCard.Child!;
            controls.Children.Add(structureCard);
            var widthBox = MakeTextBox("100");
            var depthBox = MakeTextBox("70");
            var wallHeightBox = MakeTextBox("80");
            var roofHeightBox = MakeTextBox("35");
            var thicknessBox = MakeTextBox("3");
            // 0.1 is passed as the fallback kerf for the current material.
            var kerfBox = MakeTextBox(Fmt(GetMaterialKerfOrFallback(0.1)));
            var toleranceBox = MakeTextBox("0.10");
            var gapBox = MakeTextBox("12");
            var centerCheck = new CheckBox
            {
                Content = Loc.T("Centra automaticamente nell'area macchina"),
                Foreground = MediaBrushes.White,
                IsChecked = true,
                Margin = new Thickness(0, 7, 0, 2)
            };
            AddChristmasGeneratorControlRow(structure, "Larghezza fronte", widthBox);
            AddChristmasGeneratorControlRow(structure, "Profondità", depthBox);
            AddChristmasGeneratorControlRow(structure, "Altezza pareti", wallHeightBox);
            AddChristmasGeneratorControlRow(structure, "Altezza tetto", roofHeightBox);
            AddChristmasGeneratorControlRow(structure, "Spessore materiale", thicknessBox);
            AddChristmasGeneratorControlRow(structure, "Kerf laser", kerfBox);
            AddChristmasGeneratorControlRow(structure, "Tolleranza incastro", toleranceBox);
            AddChristmasGeneratorControlRow(structure, "Distanza pannelli", gapBox);
            structure.Children.Add(centerCheck);

            var accessoryCard = ChristmasHouseGeneratorCard("Porte, finestre e decorazioni");
            var accessories = (StackPanel)accessoryCard.Child!;
            controls.Children.Add(accessoryCard);
            var targetFaceCombo = MakeDarkComboBox(new[] { "Fronte", "Retro", "Lato sinistro", "Lato destro" }, 0);
            AddChristmasGeneratorControlRow(accessories, "Parete di inserimento", targetFaceCombo);

            var doorButtons = new WrapPanel { Margin = new Thickness(0, 5, 0, 2) };
            var buttonDoorArch = MakeButton("Porta arco");
            var buttonDoorRect = MakeButton("Porta rett.");
            var buttonDoubleDoor = MakeButton("Doppia porta");
            doorButtons.Children.Add(buttonDoorArch);
            doorButtons.Children.Add(buttonDoorRect);
            doorButtons.Children.Add(buttonDoubleDoor);
            accessories.Children.Add(new TextBlock
            {
                Text = Loc.T("Porte"),
                Foreground = new SolidColorBrush(Color.FromRgb(155, 210, 255)),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 2)
            });
            accessories.Children.Add(doorButtons);

            var windowButtons = new WrapPanel { Margin = new Thickness(0, 3, 0, 2) };
            var buttonCrossWindow = MakeButton("Finestra croce");
            var buttonRectWindow = MakeButton("Finestra rett.");
            var buttonArchWindow = MakeButton("Finestra arco");
            var buttonRoundWindow = MakeButton("Finestra tonda");
            windowButtons.Children.Add(buttonCrossWindow);
            windowButtons.Children.Add(buttonRectWindow);
            windowButtons.Children.Add(buttonArchWindow);
            windowButtons.Children.Add(buttonRoundWindow);
            accessories.Children.Add(new TextBlock
            {
                Text = Loc.T("Finestre"),
                Foreground = new SolidColorBrush(Color.FromRgb(155, 210, 255)),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 2)
            });
            accessories.Children.Add(windowButtons);

            var ornamentButtons = new WrapPanel { Margin = new Thickness(0, 3, 0, 2) };
            var buttonStar = MakeButton("Stella");
            var buttonHeart = MakeButton("Cuore");
            var buttonSnowflake = MakeButton("Fiocco neve");
            ornamentButtons.Children.Add(buttonStar);
            ornamentButtons.Children.Add(buttonHeart);
            ornamentButtons.Children.Add(buttonSnowflake);
            accessories.Children.Add(new TextBlock
            {
                Text = Loc.T("Decorazioni parete"),
                Foreground = new SolidColorBrush(Color.FromRgb(155, 210, 255)),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 2)
            });
            accessories.Children.Add(ornamentButtons);
            var chimneyCheck = new CheckBox
            {
                Content = Loc.T("Aggiungi comignolo 3D"),
                Foreground = MediaBrushes.White,
                Margin = new Thickness(0, 10, 0, 2)
            };
            // The slider value is passed to the generator unchanged as the chimney position, so it
            // always lies between 0.18 and 0.82. The start value comes from uiState.
            var chimneyPositionSlider = new Slider
            {
                Minimum = 0.18,
                Maximum = 0.82,
                Value = uiState.ChimneyPosition,
                TickFrequency = 0.05,
                Width = 210,
                Margin = new Thickness(0, 2, 0, 3)
            };
            accessories.Children.Add(chimneyCheck);
            AddChristmasGeneratorControlRow(accessories, "Posizione comignolo", chimneyPositionSlider);

            var selectedCard = ChristmasHouseGeneratorCard("Elemento selezionato");
            var selectedPanel = (StackPanel)selectedCard.Child!;
            controls.Children.Add(selectedCard);
            var selectedLabel = new TextBlock
            {
                Text = Loc.T("Nessun elemento selezionato"),
                Foreground = new SolidColorBrush(Color.FromRgb(185, 200, 214)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 5)
            };
            // These items match the insertion combo and the face names matched on Generate.
            var selectedFaceCombo = MakeDarkComboBox(new[] { "Fronte", "Retro", "Lato sinistro", "Lato destro" }, 0);
            var selectedWidthBox = MakeTextBox("0");
            var selectedHeightBox = MakeTextBox("0");
            var deleteSelectedButton = MakeButton("Elimina elemento");
            // The button starts disabled because nothing is selected yet.
            deleteSelectedButton.IsEnabled = false;
            selectedPanel.Children.Add(selectedLabel);
            AddChristmasGeneratorControlRow(selectedPanel, "Parete", selectedFaceCombo);
            AddChristmasGeneratorControlRow(selectedPanel, "Larghezza", selectedWidthBox);
            AddChristmasGeneratorControlRow(selectedPanel, "Altezza", selectedHeightBox);
            selectedPanel.Children.Add(deleteSelectedButton);

            controls.Children.Add(new TextBlock
            {
                Text = Loc.T("Anteprima: trascina un elemento per spostarlo. Il quadratino giallo ridimensiona direttamente; Maiusc mantiene le proporzioni. La linea tratteggiata indica la zona sicura, fuori dagli incastri. Trascina lo sfondo per ruotare la casetta."),
                Foreground = new SolidColorBrush(Color.FromRgb(152, 177, 198)),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 10.5,
                Margin = new Thickness(2, 10, 2, 4)
            });

            var previewBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(18, 22, 29)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(65, 76, 91)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8)
            };
            var previewGrid = new Grid();
            previewGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            previewGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            previewBorder.Child = previewGrid;

            var previewToolbar = new Grid { Margin = new Thickness(4, 0, 4, 6) };
            previewToolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            previewToolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var previewTitle = new TextBlock
            {
                Text = Loc.T("Anteprima 3D montata"),
                Foreground = MediaBrushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            previewToolbar.Children.Add(previewTitle);
            var previewButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var fitPreviewButton = MakeButton("Adatta");
            var resetPreviewButton = MakeButton("Vista iniziale");
            fitPreviewButton.Padding = new Thickness(8, 3, 8, 3);
            resetPreviewButton.Padding = new Thickness(8, 3, 8, 3);
            previewButtons.Children.Add(fitPreviewButton);
            previewButtons.Children.Add(resetPreviewButton);
            Grid.SetColumn(previewButtons, 1);
            previewToolbar.Children.Add(previewButtons);
            previewGrid.Children.Add(previewToolbar);

            // ClipToBounds keeps preview drawing that leaves the canvas from painting over the
            // toolbar.
            var previewCanvas = new Canvas
            {
                Background = new SolidColorBrush(Color.FromRgb(23, 28, 36)),
                ClipToBounds = true,
                MinWidth = 260,
                MinHeight = 260
            };
            Grid.SetRow(previewCanvas, 1);
            previewGrid.Children.Add(previewCanvas);

            Grid.SetColumn(previewBorder, 2);
            Grid.SetRow(previewBorder, 0);
            root.Children.Add(previewBorder);

            var statusText = new TextBlock
            {
                Text = string.Empty,
                Foreground = new SolidColorBrush(Color.FromRgb(155, 210, 255)),
                Margin = new Thickness(4, 8, 4, 0),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            var bottomButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancelButton = MakeButton("Annulla");
            var createButton = MakeButton("Genera", true);
            bottomButtons.Children.Add(cancelButton);
            bottomButtons.Children.Add(createButton);
            var bottomGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottomGrid.Children.Add(statusText);
            Grid.SetColumn(bottomButtons, 1);
            bottomGrid.Children.Add(bottomButtons);
            Grid.SetRow(bottomGrid, 1);
            Grid.SetColumnSpan(bottomGrid, 3);
            root.Children.Add(bottomGrid);

            // These controls are never placed in the window. They only supply fixed default texts
            // (door 22×42, window 16×18, window count 0), which are parsed on Generate like the
            // visible fields.
            var decorationsCheck = new CheckBox { IsChecked = false, Visibility = Visibility.Collapsed };
            var doorStyleBox = MakeDarkComboBox(new[] { "Arco", "Rettangolare", "Doppia porta" }, 0);
            var windowStyleBox = MakeDarkComboBox(new[] { "Rettangolare", "Arco", "Tonda", "Croce" }, 0);
            var windowCountBox = MakeTextBox("0");
            var doorWidthBox = MakeTextBox("22");
            var doorHeightBox = MakeTextBox("42");
            var windowWidthBox = MakeTextBox("16");
            var windowHeightBox = MakeTextBox("18");
            bool synchronizingSelectedFields = false;
            bool previewRefreshQueued = false;
            bool rotatingPreview = false;
            Guid? draggingAccessoryId = null;
            Guid? resizingAccessoryId = null;
            double resizeAnchorXmm = 0;
            double resizeAnchorYmm = 0;
            double resizeInitialWidth = 1;
            double resizeInitialHeight = 1;
            var lastPointer = new Point(0, 0);
            var lastProjection = default(ChristmasHousePreviewProjection);
            bool hasProjection = false;

            // The preview, selection and accessory handlers live in ChristmasHouseGeneratorWindow,
            // which shares these controls and the UI state.
            var house = new ChristmasHouseGeneratorWindow
            {
                owner = this, uiState = uiState, dialog = dialog, root = root, controlsScroll = controlsScroll,
                previewBorder = previewBorder, bottomGrid = bottomGrid, previewCanvas = previewCanvas, statusText = statusText,
                createButton = createButton, centerCheck = centerCheck, targetFaceCombo = targetFaceCombo,
                chimneyPositionSlider = chimneyPositionSlider, widthBox = widthBox, depthBox = depthBox,
                wallHeightBox = wallHeightBox, roofHeightBox = roofHeightBox, thicknessBox = thicknessBox, kerfBox = kerfBox,
                toleranceBox = toleranceBox, gapBox = gapBox, decorationsCheck = decorationsCheck, doorStyleBox = doorStyleBox,
                windowStyleBox = windowStyleBox, windowCountBox = windowCountBox, doorWidthBox = doorWidthBox,
                doorHeightBox = doorHeightBox, windowWidthBox = windowWidthBox, windowHeightBox = windowHeightBox,
                selectedFaceCombo = selectedFaceCombo, selectedWidthBox = selectedWidthBox, selectedHeightBox = selectedHeightBox,
                deleteSelectedButton = deleteSelectedButton, selectedLabel = selectedLabel, lastPointer = lastPointer,
                lastProjection = lastProjection, hasProjection = hasProjection
            };
            buttonDoorArch.Click += house.OnAddArchDoor;
            buttonDoorRect.Click += house.OnAddRectangularDoor;
            buttonDoubleDoor.Click += house.OnAddDoubleDoor;
            buttonCrossWindow.Click += house.OnAddCrossWindow;
            buttonRectWindow.Click += house.OnAddRectangularWindow;
            buttonArchWindow.Click += house.OnAddArchWindow;
            buttonRoundWindow.Click += house.OnAddRoundWindow;
            buttonStar.Click += house.OnAddStar;
            buttonHeart.Click += house.OnAddHeart;
            buttonSnowflake.Click += house.OnAddSnowflake;
            chimneyCheck.Checked += house.OnAddChimney;
            chimneyCheck.Unchecked += house.OnRemoveChimney;
            chimneyPositionSlider.ValueChanged += house.ChimneyPositionSlider_ValueChanged;
            deleteSelectedButton.Click += house.RemoveSelectedAccessory_Click;
            selectedFaceCombo.SelectionChanged += house.SelectedFaceCombo_SelectionChanged;
            selectedWidthBox.TextChanged += house.SelectedWidthBox_TextChanged;
            selectedHeightBox.TextChanged += house.SelectedHeightBox_TextChanged;
            // Every keystroke in these dimension fields queues one preview refresh rather than a
            // direct refresh.
            foreach (var box in new[] { widthBox, depthBox, wallHeightBox, roofHeightBox, thicknessBox, kerfBox, toleranceBox, gapBox })
                box.TextChanged += house.PositionBox_TextChanged;
            previewCanvas.SizeChanged += house.Body_SizeChanged;
            fitPreviewButton.Click += house.PreviewZoomOutButton_Click;
            resetPreviewButton.Click += house.PreviewResetButton_Click;
            previewCanvas.PreviewMouseWheel += house.PreviewCanvas_MouseWheel;
            previewCanvas.PreviewMouseLeftButtonDown += house.PreviewCanvas_MouseLeftButtonDown;
            previewCanvas.PreviewMouseMove += house.PreviewCanvas_MouseMove;
            previewCanvas.PreviewMouseLeftButtonUp += house.PreviewCanvas_MouseUp;
            previewCanvas.LostMouseCapture += house.PreviewCanvas_LostMouseCapture;
            // The first refresh waits for Loaded, when the canvas has been laid out.
            dialog.Loaded += house.Dialog_Loaded;
            dialog.SizeChanged += house.Dialog_SizeChanged;
            cancelButton.Click += house.CancelChristmasHouse_Click;
            createButton.Click += (_, _) =>
            {
                // Restore runs before the first log line of each press, and again on every early
                // return and in the outer catch.
                MainDebugLogger.Restore();
                MainDebugLogger.Log("[Casetta] Pulsante GENERA ricevuto");
                try
                {
                    // Availability is checked again when Generate is pressed, not only when the
                    // dialog opens.
                    if (!EnsureFeatureAvailable(ProductFeature.GeneratorChristmasHouse, "Casetta natalizia"))
                    {
                        MainDebugLogger.Restore();
                        return;
                    }

                    int sheetLength = GetHpglSheetLengthMm();
                    int sheetWidth = GetHpglSheetWidthMm();
                    MainDebugLogger.Log($"[Casetta] Foglio disponibile={sheetLength}×{sheetWidth}mm");

                    DxfGenerators.ChristmasHouseParameters parameters;
                    try
                    {
                        // Any exception here, from ParsePositive or the constructor, lands in the
                        // catch below and keeps the dialog open. Window count never throws: text
                        // that is not an integer gives 0, and the value is clamped to 0–4, so 7
                        // becomes 4 and -2 becomes 0.
                        parameters = new DxfGenerators.ChristmasHouseParameters(
                            width: ParsePositive(widthBox.Text, "Larghezza"),
                            depth: ParsePositive(depthBox.Text, "Profondità"),
                            wallHeight: ParsePositive(wallHeightBox.Text, "Altezza pareti"),
                            roofHeight: ParsePositive(roofHeightBox.Text, "Altezza tetto"),
                            thickness: ParsePositive(thicknessBox.Text, "Spessore"),
                            kerf: ParsePositive(kerfBox.Text, "Kerf"),
                            tolerance: ParsePositive(toleranceBox.Text, "Tolleranza"),
                            gap: ParsePositive(gapBox.Text, "Distanza pannelli"),
                            centerMachine: centerCheck.IsChecked == true,
                            placeAccessories: false,
                            decorations: false,
                            doorStyle: "Arco",
                            windowStyle: "Rettangolare",
                            windowCount: int.TryParse(windowCountBox.Text, out int count) ? Math.Max(0, Math.Min(4, count)) : 0,
                            doorWidth: ParsePositive(doorWidthBox.Text, "Larghezza porta"),
                            doorHeight: ParsePositive(doorHeightBox.Text, "Altezza porta"),
                            windowWidth: ParsePositive(windowWidthBox.Text, "Larghezza finestra"),
                            windowHeight: ParsePositive(windowHeightBox.Text, "Altezza finestra"),
                            placeChimney: chimneyCheck.IsChecked == true,
                            chimneyPosition: chimneyPositionSlider.Value);
                        MainDebugLogger.Log($"[Casetta] Parametri parsed OK: W={parameters.Width} D={parameters.Depth} H={parameters.WallHeight} R={parameters.RoofHeight} T={parameters.Thickness} kerf={parameters.Kerf} tol={parameters.Tolerance} gap={parameters.Gap}");
                    }
                    catch (Exception ex)
                    {
                        MainDebugLogger.LogException("[Casetta] ERRORE parsing dimensioni", ex);
                        System.Windows.MessageBox.Show(dialog, "Controlla i campi numerici. Sono richiesti valori tutti maggiori di zero.", "Casetta natalizia", MessageBoxButton.OK, MessageBoxImage.Warning);
                        MainDebugLogger.Restore();
                        return;
                    }

                    // decorationsCheck is collapsed and never added to the window, so this reads
                    // its initial unchecked state.
                    var placeDecorations = decorationsCheck.IsChecked == true;
                    var placeAccessories = uiState.previewAccessories.Count > 0;
                    string doorLayout = string.Join("+", uiState.previewAccessories.Where(a => a.Type == "Door").Select(a => a.Kind.ToString()).DefaultIfEmpty("assenti"));
                    string windowLayout = string.Join("+", uiState.previewAccessories.Where(a => a.Type == "Window").Select(a => a.Kind.ToString()).DefaultIfEmpty("assenti"));
                    MainDebugLogger.Log($"[Casetta] Porte/finestre={uiState.previewAccessories.Count} layout={doorLayout};{windowLayout} decorazioni={placeDecorations}");
                    // The parameters are rebuilt with every parsed value carried over; only the
                    // accessory flags and the two style names change. Accessories are placed when
                    // the preview holds at least one element. Both style names become
                    // PreviewLayout in place of the fixed Arco and Rettangolare.
                    parameters = new DxfGenerators.ChristmasHouseParameters(
                        parameters.Width, parameters.Depth, parameters.WallHeight, parameters.RoofHeight,
                        parameters.Thickness, parameters.Kerf, parameters.Tolerance, parameters.Gap,
                        parameters.CenterMachine, placeAccessories || placeDecorations, placeDecorations,
                        "PreviewLayout", "PreviewLayout", parameters.WindowCount,
                        parameters.DoorWidth, parameters.DoorHeight, parameters.WindowWidth, parameters.WindowHeight,
                        parameters.PlaceChimney, parameters.ChimneyPosition);

                    var acc = BuildChristmasHousePreviewAccessories();

                    var geometry = new DxfGenerators.ChristmasHouseGeometry(parameters);
                    // ToDictionary throws when two parts share a name, which also ends in the
                    // outer catch.
                    var partsByName = geometry.Parts.ToDictionary(p => p.Name, p => p);
                    var extraFacts = new List<string>();
                    // When any placement name contains TopBack, the face panel is taken as two
                    // wall heights less one thickness: 2 × 80 − 3 = 157 mm with the defaults.
                    // Otherwise it is the wall height.
                    double facePanelHeight = geometry.Placements.Any(p =>
                            p.Name.Contains("TopBack", StringComparison.OrdinalIgnoreCase))
                        ? parameters.WallHeight * 2.0 - parameters.Thickness
                        : parameters.WallHeight;
                    // Divider and chimney vent cut placements are not counted as panels. Max
                    // throws when no placement remains, which ends in the outer catch.
                    double largestPanelWidth = geometry.Placements
                        .Where(p => !p.Name.Contains("Divider", StringComparison.OrdinalIgnoreCase)
                            && !p.Name.Contains("Chimney_VentCut", StringComparison.OrdinalIgnoreCase))
                        .Max(p => p.Polygon.BoundingWidth);
                    // This returns null when the layout is accepted. The depth argument is depth
                    // plus wall height, 70 + 80 = 150 mm with the defaults.
                    string rejectionReason = ChristmasHousePreviewValidator.ValidateLayout(
                        acc, parameters.Width, facePanelHeight, parameters.Depth + parameters.WallHeight,
                        sheetLength, sheetWidth);
                    // A rejection is only recorded here, and the per-face estimates still run. The
                    // throw further down then hands over to the outer catch, whose message comes
                    // from the exception rather than from these facts.
                    if (rejectionReason != null)
                        extraFacts.Add($"TROPPO GRANDE: {rejectionReason}");
                    else if (largestPanelWidth > sheetLength || parameters.WallHeight > sheetWidth)
                        extraFacts.Add($"Elemento rotante sul foglio: larghezza {largestPanelWidth:0.0}mm");

                    // The first name of each pair must equal the face text stored on the
                    // accessories. The second is the part name looked up in the geometry. A face
                    // whose part is missing is skipped.
                    foreach (var (faceName, sel) in new[] {
                        ("Fronte", "Frontale"), ("Retro", "Posteriore"),
                        ("Lato sinistro", "SideLeft_Normal"), ("Lato destro", "SideRight_Normal") })
                    {
                        if (!partsByName.TryGetValue(sel, out var panel)) continue;
                        var df = DxfGenerators.PanelFaceAnchors.Get(sel, parameters.Width, parameters.Depth,
                            parameters.WallHeight, parameters.RoofHeight);
                        var acceptedOnFace = acc.Where(a => a.Face == faceName).ToList();
                        if (acceptedOnFace.Count > 0)
                        {
                            // This fixed bed size in millimetres does not depend on the sheet size
                            // read above.
                            const double bedHmm = 400.0, bedVmm = 300.0;
                            // These scale from the panel outline's size to the face anchor's size.
                            // The divisor never drops below 1, so a degenerate outline cannot
                            // divide by zero. Each element is then clamped between 0.4 and the
                            // face's own width or height.
                            double mmToPanelX = df.Width / Math.Max(1.0, panel.Polygon.BoundingWidth);
                            double mmToPanelY = df.Height / Math.Max(1.0, panel.Polygon.BoundingHeight);
                            // Sorted by largest area first, so big elements claim bed space before
                            // small ones.
                            var sortedDims = acceptedOnFace
                                .Select(a => new { Wm = ChristmasHouseGeneratorWindow.Clamp(a.WidthMeters * mmToPanelX, 0.4, df.Width),
                                                   Hm = ChristmasHouseGeneratorWindow.Clamp(a.HeightMeters * mmToPanelY, 0.4, df.Height) })
                                .OrderByDescending(d => d.Wm * d.Hm)
                                .ToList();
                            var usedOnSheet = new bool[sortedDims.Count];
                            var matExtraParts = new List<string>();
                            int matSheets = 0;
                            // Packs this face's elements onto fixed 400×300 mm beds, filling the
                            // 300 mm direction of each bed. Each element takes its longer side
                            // plus 12 mm and is repeated as many times as fit. A 100×50 element
                            // fits floor(412 / 112) = 3 times and uses 336 mm, so nothing else
                            // fits on that bed.
                            while (Array.IndexOf(usedOnSheet, false) >= 0)
                            {
                                matSheets++;
                                double usedInSheet = 0;
                                bool placedOnSheet = false;
                                for (int k = 0; k < sortedDims.Count; k++)
                                {
                                    if (usedOnSheet[k]) continue;
                                    var d = sortedDims[k];
                                    // Landscape means wider than tall. Its width is then checked
                                    // against the space left in the 300 mm direction, and its
                                    // height against 400 mm.
                                    bool landscape = d.Wm > d.Hm;
                                    bool fits = landscape
                                        ? (d.Hm <= bedHmm && d.Wm <= bedVmm - usedInSheet)
                                        : (d.Wm <= bedHmm && d.Hm <= bedVmm - usedInSheet);
                                    if (!fits) continue;
                                    usedOnSheet[k] = true;
                                    placedOnSheet = true;
                                    double alongMm = Math.Max(d.Wm, d.Hm) + 12.0;
                                    // Landscape elements repeat across the 400 mm side, and
                                    // portrait ones along the space left. An empty bed holds a
                                    // 40×60 portrait element floor((300 + 12) / 72) = 4 times.
                                    int tiles = landscape
                                        ? Math.Max(1, (int)Math.Floor((bedHmm + 12.0) / alongMm))
                                        : Math.Max(1, (int)Math.Floor((bedVmm - usedInSheet + 12.0) / alongMm));
                                    usedInSheet += alongMm * tiles;
                                    if (tiles > 1)
                                        matExtraParts.Add($"colore {Math.Max(1, matExtraParts.Count + 1)}: {acceptedOnFace[k].Kind}×{tiles}");
                                }
                                // A bed on which nothing fits is not counted and ends the loop.
                                // Elements too large even for an empty bed are therefore left out
                                // of the count, and the count can be 0.
                                if (!placedOnSheet)
                                {
                                    matSheets--;
                                    break;
                                }
                            }
                            // Any count other than 1, including 0, takes the second message.
                            extraFacts.Add(matSheets == 1 ? $"Parete rotante libera: materiale stimato {matSheets} foglio A4." :
                                $"Parete non rotante: stimati {matSheets} fogli A4 per disporre tutti gli elementi.");
                            if (matExtraParts.Count > 0) extraFacts.Add($"Colori rotanti multipli: {string.Join("; ", matExtraParts)}.");
                        }
                    }

                    // The total sheet count is added only when there is at least one other fact,
                    // and it goes first in the message.
                    if (extraFacts.Count > 0)
                        extraFacts.Insert(0, $"Fogli A4 richiesti: {GetChristmasPreviewSheetCount(acc, sheetLength, sheetWidth)}.");

                    // This is thrown only after the estimates. The outer catch logs it, shows it
                    // and leaves the dialog open.
                    if (rejectionReason != null)
                        throw new InvalidOperationException(rejectionReason);

                    MainDebugLogger.Log("[Casetta] Chiamata GenerateChristmasHouseLayout…");
                    // A null or blank path ends the click without a message and leaves the dialog
                    // open.
                    string? dxfPath = GenerateChristmasHouseLayout(parameters, acc);
                    if (string.IsNullOrWhiteSpace(dxfPath))
                    {
                        MainDebugLogger.Log("[Casetta] GenerateChristmasHouseLayout ha restituito path vuoto o null");
                        MainDebugLogger.Restore();
                        return;
                    }

                    MainDebugLogger.Log($"[Casetta] DXF generato: {dxfPath}");
                    MessageBox.Show(dialog,
                        $"Casetta natalizia generata:\n\n{dxfPath}" +
                        (extraFacts.Count > 0 ? "\n\n" + string.Join("\n", extraFacts) : string.Empty),
                        "Casetta natalizia",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    // Setting DialogResult closes the modal window and makes ShowDialog return.
                    // The cancel button does the same with false.
                    dialog.DialogResult = true;
                }
                catch (Exception ex)
                {
                    MainDebugLogger.LogException("[Casetta] ERRORE inatteso Click GENERA", ex);
                    System.Windows.MessageBox.Show(dialog, GetFriendlyExceptionMessage(ex), "Casetta natalizia", MessageBoxButton.OK, MessageBoxImage.Warning);
                    MainDebugLogger.Restore();
                }
            };

            dialog.Content = root;
            // This blocks until the dialog closes; its result is not read here.
            dialog.ShowDialog();
        }

        /// <summary>
        /// This builds a titled card. Callers add their rows to the StackPanel child of the
        /// returned border, after the title.
        /// </summary>
        private static Border ChristmasHouseGeneratorCard(string title)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = Loc.T(title),
                Foreground = new SolidColorBrush(Color.FromRgb(155, 210, 255)),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 6)
            });
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(29, 34, 42)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 68, 82)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 9)
            };
            card.Child = panel;
            return card;
        }

        /// <summary>
        /// The caption is translated, but the editor receives the untranslated label. The caption
        /// column is a fixed 145 wide, and the editor stretches over the rest.
        /// </summary>
        private static void AddChristmasGeneratorControlRow(Panel panel, string label, FrameworkElement control)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var caption = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = new SolidColorBrush(Color.FromRgb(205, 211, 220)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            row.Children.Add(caption);
            var editor = CreateGeneratorMeasurementEditor(label, control);
            Grid.SetColumn(editor, 1);
            editor.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.Children.Add(editor);
            panel.Children.Add(row);
        }

        // The generator dialogs share the dark box-generator fields and buttons.
        private static TextBox MakeTextBox(string value) => Box2TextBox(value);

        private static Button MakeButton(string text, bool primary = false) => Box2Button(text, primary);

        /// <summary>
        /// Narrows the scroll bars of every scroll viewer in the window to 10 px through the system
        /// size keys its templates read.
        /// </summary>
        private static void ApplyCompactGeneratorScrollbars(Window window)
        {
            window.Resources[SystemParameters.VerticalScrollBarWidthKey] = 10.0;
            window.Resources[SystemParameters.HorizontalScrollBarHeightKey] = 10.0;
        }
    }
}
