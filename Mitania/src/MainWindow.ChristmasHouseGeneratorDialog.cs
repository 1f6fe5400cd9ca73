/*
 * Builds and shows the modal Christmas house generator dialog. It has a 390-pixel column of
 * scrolling settings cards, a 3D preview canvas on the right, and a status line with Annulla and
 * Genera at the bottom. ChristmasHouseGenerator_Click checks the feature gate, hides the accessory
 * dock module and builds every control. It then hands the controls and a fresh
 * ChristmasHouseGeneratorUiState to one ChristmasHouseGeneratorWindow instance, wires the control
 * events to that instance's handlers, and blocks in ShowDialog. Handlers are attached only after
 * all controls hold their starting values, so the initial texts, checks and selections raise no
 * change events. The static helpers build the titled cards and caption-plus-editor rows, and
 * narrow the dialog's scroll bars.
 */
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
        /// <summary>
        /// Builds and runs the whole dialog in one call; it returns only after the modal window
        /// closes, because ShowDialog blocks until then.
        /// </summary>
        private void ChristmasHouseGenerator_Click(object sender, RoutedEventArgs e)
        {
            // When EnsureFeatureAvailable returns false the method leaves before any window or
            // control is created; the second argument is the caption passed along with the
            // feature.
            if (!EnsureFeatureAvailable(ProductFeature.GeneratorChristmasHouse, "Casetta natalizia"))
                return;

            // The accessory dock module, if one exists, is collapsed before the dialog opens;
            // nothing in this method makes it visible again.
            if (_christmasHouseAccessoryDockModule != null)
                _christmasHouseAccessoryDockModule.Visibility = Visibility.Collapsed;

            // A new state object is made on every click, so each opening starts from its defaults;
            // the house object and the chimney slider's start value both read this same instance.
            var uiState = new ChristmasHouseGeneratorUiState();
            // Height follows the screen's work area and is clamped between 620 and 790. With a
            // 1040 work area, 1040 - 90 = 950 gives Height 790 and MaxHeight 1000; with 680, 590
            // is raised to 620 and MaxHeight is 640. With a 600 work area, MaxHeight works out to
            // 600 and WPF lets it override the 620 Height, so the window opens at its 600
            // MinHeight.
            var dialog = new Window
            {
                Title = Loc.T("Generatore casetta natalizia"),
                Width = 1180,
                Height = Math.Min(790.0, Math.Max(620.0, SystemParameters.WorkArea.Height - 90.0)),
                MinWidth = 820,
                MinHeight = 600,
                MaxHeight = Math.Max(600.0, SystemParameters.WorkArea.Height - 40.0),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.CanResize,
                Background = new SolidColorBrush(Color.FromRgb(24, 27, 32)),
                Foreground = MediaBrushes.White
            };
            // The scroll bar sizes go into this window's own resources, so only elements inside
            // the dialog get the narrow bars.
            ApplyCompactGeneratorScrollbars(dialog);

            // Three columns: 390 px of settings, an 8 px gutter, and the preview taking the rest.
            // Row 0 stretches and row 1 sizes to the bottom bar, which later spans all three
            // columns.
            var root = new Grid { Margin = new Thickness(12) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(390) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var controls = new StackPanel { Margin = new Thickness(2, 0, 2, 0) };
            // Disabling horizontal scrolling makes the panel measure at the column width, which is
            // what lets the wrapped help texts wrap; the right padding keeps the cards clear of
            // the vertical bar.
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

            // The cast depends on ChristmasHouseGeneratorCard always making a StackPanel its
            // Border's Child; rows added to it land below the card's title TextBlock.
            var structureCard = ChristmasHouseGeneratorCard("Struttura");
            var structure = (StackPanel)structureCard.Child!;
            controls.Children.Add(structureCard);
            var widthBox = MakeTextBox("100");
            var depthBox = MakeTextBox("70");
            var wallHeightBox = MakeTextBox("80");
            var roofHeightBox = MakeTextBox("35");
            var thicknessBox = MakeTextBox("3");
            // The kerf field is seeded from GetMaterialKerfOrFallback, called with 0.1 and
            // formatted by Fmt; the other structure fields start from fixed texts.
            var kerfBox = MakeTextBox(Fmt(GetMaterialKerfOrFallback(0.1)));
            var toleranceBox = MakeTextBox("0.10");
            var gapBox = MakeTextBox("12");
            // Checked by default; the box is handed to the house object, which owns what the flag
            // does.
            var centerCheck = new CheckBox
            {
                Content = Loc.T("Centra automaticamente nell'area macchina"),
                Foreground = MediaBrushes.White,
                IsChecked = true,
                Margin = new Thickness(0, 7, 0, 2)
            };
            // Labels are passed unchanged; AddChristmasGeneratorControlRow applies Loc.T to the
            // caption itself.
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
            // The four wall names start at index 0, and selectedFaceCombo below lists the same
            // entries in the same order.
            var targetFaceCombo = MakeDarkComboBox(new[] { "Fronte", "Retro", "Lato sinistro", "Lato destro" }, 0);
            AddChristmasGeneratorControlRow(accessories, "Parete di inserimento", targetFaceCombo);

            // A WrapPanel lets the buttons flow onto a second line when they do not fit the 390 px
            // column.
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
            // IsChecked is left false, and the Checked and Unchecked handlers are attached later,
            // so only a user toggle reaches OnAddChimney or OnRemoveChimney.
            var chimneyCheck = new CheckBox
            {
                Content = Loc.T("Aggiungi comignolo 3D"),
                Foreground = MediaBrushes.White,
                Margin = new Thickness(0, 10, 0, 2)
            };
            // Minimum and Maximum are set before Value in the initializer, so WPF coerces the
            // state's position into 0.18 to 0.82; a stored 0.1 would show as 0.18.
            // IsSnapToTickEnabled is not set, so TickFrequency does not make Value snap.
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
            // The label text starts as the empty-selection message, matching the disabled delete
            // button and the zero size fields.
            var selectedLabel = new TextBlock
            {
                Text = Loc.T("Nessun elemento selezionato"),
                Foreground = new SolidColorBrush(Color.FromRgb(185, 200, 214)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 5)
            };
            var selectedFaceCombo = MakeDarkComboBox(new[] { "Fronte", "Retro", "Lato sinistro", "Lato destro" }, 0);
            var selectedWidthBox = MakeTextBox("0");
            var selectedHeightBox = MakeTextBox("0");
            var deleteSelectedButton = MakeButton("Elimina elemento");
            // Starts disabled because nothing is selected when the dialog opens.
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

            // The preview border goes in column 2 of the root grid; inside it, an auto-height
            // toolbar row sits above the star-height canvas row.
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

            // The title takes the star column, and the Adatta and Vista iniziale buttons sit
            // right-aligned in the auto column.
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
            // Both preview buttons get a smaller padding than MakeButton gives, to fit the toolbar
            // row.
            fitPreviewButton.Padding = new Thickness(8, 3, 8, 3);
            resetPreviewButton.Padding = new Thickness(8, 3, 8, 3);
            previewButtons.Children.Add(fitPreviewButton);
            previewButtons.Children.Add(resetPreviewButton);
            Grid.SetColumn(previewButtons, 1);
            previewToolbar.Children.Add(previewButtons);
            previewGrid.Children.Add(previewToolbar);

            // ClipToBounds keeps preview drawings that go past the canvas edge from painting over
            // the settings column or the bottom bar; the 260 px minimums keep a usable drawing
            // area when the window is shrunk.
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

            // Starts empty; the house object receives it and writes messages there.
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
            // Only Genera passes true as the primary flag to MakeButton.
            var createButton = MakeButton("Genera", true);
            bottomButtons.Children.Add(cancelButton);
            bottomButtons.Children.Add(createButton);
            // The status text fills the star column so long messages wrap, while the buttons keep
            // their natural width on the right.
            var bottomGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottomGrid.Children.Add(statusText);
            Grid.SetColumn(bottomButtons, 1);
            bottomGrid.Children.Add(bottomButtons);
            Grid.SetRow(bottomGrid, 1);
            // Spanning all three root columns puts the status line and buttons under both the
            // settings and the preview.
            Grid.SetColumnSpan(bottomGrid, 3);
            root.Children.Add(bottomGrid);

            // These hidden or unplaced controls are never added to the layout; they only carry
            // defaults into the house object: door 22 by 42, window 16 by 18, window count 0, and
            // index 0 for both style lists.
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
            // lastPointer, lastProjection and hasProjection seed the matching fields of the house
            // object below; Point and bool are value types, so the house works on its own copies
            // from then on.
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
            // Each door, window and ornament button gets its own handler, so the kind of element
            // added is fixed by which button was pressed.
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
            // Checked and Unchecked are paired, so toggling the box adds or removes the chimney
            // element.
            chimneyCheck.Checked += house.OnAddChimney;
            chimneyCheck.Unchecked += house.OnRemoveChimney;
            chimneyPositionSlider.ValueChanged += house.ChimneyPositionSlider_ValueChanged;
            deleteSelectedButton.Click += house.RemoveSelectedAccessory_Click;
            // The face combo and both size boxes feed edits back to the currently selected element
            // through the house object's handlers.
            selectedFaceCombo.SelectionChanged += house.SelectedFaceCombo_SelectionChanged;
            selectedWidthBox.TextChanged += house.SelectedWidthBox_TextChanged;
            selectedHeightBox.TextChanged += house.SelectedHeightBox_TextChanged;
            // Every keystroke in these dimension fields queues one preview refresh rather than a
            // direct refresh.
            foreach (var box in new[] { widthBox, depthBox, wallHeightBox, roofHeightBox, thicknessBox, kerfBox, toleranceBox, gapBox })
                box.TextChanged += house.PositionBox_TextChanged;
            // A canvas size change reaches the house object so the preview can be redrawn for the
            // new area.
            previewCanvas.SizeChanged += house.Body_SizeChanged;
            fitPreviewButton.Click += house.PreviewZoomOutButton_Click;
            resetPreviewButton.Click += house.PreviewResetButton_Click;
            // Preview (tunneling) mouse events reach the canvas before any shape drawn on it, so
            // dragging, resizing and rotating work even when the pointer is over a drawn element.
            previewCanvas.PreviewMouseWheel += house.PreviewCanvas_MouseWheel;
            previewCanvas.PreviewMouseLeftButtonDown += house.PreviewCanvas_MouseLeftButtonDown;
            previewCanvas.PreviewMouseMove += house.PreviewCanvas_MouseMove;
            previewCanvas.PreviewMouseLeftButtonUp += house.PreviewCanvas_MouseUp;
            // Losing mouse capture, for example when focus moves away in the middle of a drag, is
            // reported to the house object as well as the left-button-up event.
            previewCanvas.LostMouseCapture += house.PreviewCanvas_LostMouseCapture;
            // The first refresh waits for Loaded, when the canvas has been laid out.
            dialog.Loaded += house.Dialog_Loaded;
            dialog.SizeChanged += house.Dialog_SizeChanged;
            // Annulla and Genera both go to the house object, which has the dialog reference
            // needed to close it.
            cancelButton.Click += house.CancelChristmasHouse_Click;
            createButton.Click += house.InsertChristmasHouse_Click;

            // The content is assigned only after every control exists and every handler is wired,
            // just before the blocking ShowDialog call.
            dialog.Content = root;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Returns a dark rounded Border whose Child is a StackPanel that already holds the title
        /// TextBlock; callers cast Child back to StackPanel and append their rows, so changing the
        /// child type here would make those casts throw.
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
            // The panel is set as the Border's only child, which is what the callers' casts rely
            // on.
            card.Child = panel;
            return card;
        }

        /// <summary>
        /// Adds one two-column row to the panel: a translated caption in a fixed 145 px column, and
        /// the editor stretched across the remaining width.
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
            // CreateGeneratorMeasurementEditor receives the untranslated label together with the
            // control, and the element it returns, not the bare control, is what goes into column
            // 1.
            var editor = CreateGeneratorMeasurementEditor(label, control);
            Grid.SetColumn(editor, 1);
            editor.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.Children.Add(editor);
            panel.Children.Add(row);
        }

        // The generator dialogs share the dark box-generator fields and buttons.
        private static TextBox MakeTextBox(string value) => Box2TextBox(value);

        /// <summary>
        /// Forwards the primary flag to Box2Button; in this dialog only the Genera button sets it.
        /// </summary>
        private static Button MakeButton(string text, bool primary = false) => Box2Button(text, primary);

        /// <summary>
        /// Narrows the scroll bars of every scroll viewer in the window to 10 px through the system
        /// size keys its templates read.
        /// </summary>
        private static void ApplyCompactGeneratorScrollbars(Window window)
        {
            // The literal is 10.0 so the resource is boxed as a double; an int 10 would be stored
            // as Int32 and could not be applied to the double-typed Width and Height that read
            // these keys.
            window.Resources[SystemParameters.VerticalScrollBarWidthKey] = 10.0;
            window.Resources[SystemParameters.HorizontalScrollBarHeightKey] = 10.0;
        }
    }
}
