/*
 * Builds the main window in code: the menu bar, toolbar, properties bar, status bar, left dock,
 * workspace and right sidebar, mostly from controls already held in MainWindow's fields.
 * BuildMainWindowView nests them through small helpers such as Fill, Header, Add, Row, Column,
 * Field and Caption. Each helper sets something on the control it receives and returns that same
 * control, so calls can sit inside one another. Command sets used in several menus come from local
 * functions that build new items on each call. The build ends by using reflection to give each
 * element held in a declared instance field that field's name.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Mitania
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// The view that placed the controls, once MainWindow.xaml: menu bar, toolbar and
        /// properties bar at the top, status bar at the bottom, then the left dock, the workspace
        /// and the right sidebar. Captions are the Italian source text, which
        /// LegacyUiLocalizationBridge translates as the controls load. The unnamed commands are
        /// created where they are placed. The dock modules start in the zones
        /// UiDockLayoutState.CreateDefault gives; InitializeUiDockLayout moves them on Loaded.
        /// </summary>
        private void BuildMainWindowView()
        {
            Title = "Mitania";
            Width = 1440;
            Height = 900;
            MinWidth = StandardMainWindowMinimumWidth;
            MinHeight = StandardMainWindowMinimumHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // These are resource references, not one-off lookups, so the window's colours follow
            // when the brush behind a key is replaced, for example by a theme change. If a key is
            // missing, the property keeps its default value.
            SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
            SetResourceReference(ForegroundProperty, "WindowForegroundBrush");
            // Content is set to the root panel while it is still empty. The bars and the grid
            // added to that same panel object further down appear in the window.
            Content = RootDockPanel;

            // Each command set appears in the menu bar, in the toolbar and in the compact menu,
            // so each use gets fresh items.
            object[] AlignItems() =>
            [
                Cmd("Allinea sinistra", AlignSelectionLeft_Click), Cmd("Centra orizz.", AlignSelectionCenterHorizontal_Click),
                Cmd("Allinea destra", AlignSelectionRight_Click), Cmd("Allinea alto", AlignSelectionTop_Click),
                Cmd("Centra vert.", AlignSelectionCenterVertical_Click), Cmd("Allinea basso", AlignSelectionBottom_Click)
            ];
            // WPF gives an element only one logical parent, so one MenuItem shared between two
            // menus would fail when the second menu added it. That is why every call builds new
            // items.
            object[] DistributeItems() => [Cmd("Distribuisci orizz.", DistributeSelectionHorizontal_Click), Cmd("Distribuisci vert.", DistributeSelectionVertical_Click)];
            // Five nesting commands. The Disponi nesting submenu and the toolbar nesting menu add
            // SpacingItems after them, while the compact menu uses these five alone.
            object[] NestItems() =>
            [
                Cmd("Nesting automatico", CompactNestAuto_Click), Cmd("Nesting alto sinistra", CompactNestTopLeft_Click),
                Cmd("Nesting alto destra", CompactNestTopRight_Click), Cmd("Nesting basso sinistra", CompactNestBottomLeft_Click),
                Cmd("Nesting basso destra", CompactNestBottomRight_Click)
            ];
            // Three spacing commands, appended after NestItems in the Disponi nesting submenu and
            // in the toolbar nesting menu.
            object[] SpacingItems() =>
                [Cmd("Spaziatura stretta", SetCadToolSpacingTight_Click), Cmd("Spaziatura normale", SetCadToolSpacingNormal_Click), Cmd("Spaziatura larga", SetCadToolSpacingWide_Click)];
            // Four mirror commands: two flip in place and two make a mirrored copy. The Disponi
            // menu, the toolbar and the compact menu each get their own set.
            object[] MirrorItems() =>
            [
                Cmd("Specchia orizz.", MirrorHorizontal_Click), Cmd("Specchia vert.", MirrorVertical_Click),
                Cmd("Copia specchio H", MirrorCopyHorizontal_Click), Cmd("Copia specchio V", MirrorCopyVertical_Click)
            ];
            // The toolbar and the compact menu take this set. The Disponi menu lists the same
            // handlers as separate Cmd calls, so a change made here does not reach that menu.
            object[] ArrayItems() =>
            [
                Cmd("Array lineare", OpenArrayLinearDialog_Click), Cmd("Array circolare", OpenArrayCircularDialog_Click),
                Cmd("Array griglia", OpenArrayGridDialog_Click), Cmd("Riempi area", OpenArrayFillAreaDialog_Click),
                Cmd("Riempi area guida", OpenArrayFillGuideAreaDialog_Click), Cmd("Ripeti array", RepeatLastDuplicateArray_Click)
            ];

            // The submenus filled on SubmenuOpened hold a placeholder, since a MenuItem without
            // children opens no submenu and so never raises the event.
            var mainMenu = Fill(new Menu { VerticalAlignment = VerticalAlignment.Center },
                Sub("File",
                    Header(MenuNewProjectItem, "Nuovo progetto"),
                    Header(MenuOpenMultiLaserItem, "Multi-Laser"),
                    Header(RecentProjectsMenuItem, "Progetti recenti", new Separator()),
                    Header(FavoriteFoldersMenuItem, "Cartelle preferite", new Separator()),
                    Header(MenuOpenProjectItem, "Apri progetto"),
                    Header(MenuOpenExternalGCodeItem, "Apri G-code"),
                    Header(MenuImportRootItem, "Importa",
                        Header(MenuImportSupportedItem, "Importa file"),
                        Cmd("Importa immagine", ImportImage_Click),
                        Cmd("Importa SVG", ImportSvg_Click),
                        Header(RecentImportedFilesMenuItem, "File importati recenti", new Separator())),
                    Header(MenuSaveProjectItem, "Salva progetto"),
                    Header(MenuSaveProjectAsItem, "Salva con nome..."),
                    Header(MenuSaveGCodeItem, "Salva G-code"),
                    Header(MenuExportWorkspaceItem, "Esporta area di lavoro"),
                    Header(MenuPrintBlackItem, "Stampa in nero"),
                    Header(MenuPrintColorItem, "Stampa a colori"),
                    Header(MenuExitItem, "Chiudi Mitania")),
                Sub("Modifica",
                    Header(MenuUndoItem, "Annulla"),
                    Header(MenuRedoItem, "Ripristina"),
                    Header(MenuSelectAllItem, "Seleziona tutto"),
                    Header(MenuDeselectAllItem, "Deseleziona tutto"),
                    Header(MenuCutItem, "Taglia"),
                    Header(MenuCopyItem, "Copia"),
                    Header(MenuPasteItem, "Incolla"),
                    Header(MenuDuplicateItem, "Duplica"),
                    Header(MenuDeleteSelectionItem, "Elimina"),
                    Cmd("Configurazione iniziale", OpenInitialSetupWizard_Click),
                    Header(MenuSettingsItem, "Impostazioni")),
                Sub("Strumenti",
                    Header(MenuSelectToolItem, "Selezione"),
                    Header(MenuPanToolItem, "Sposta vista"),
                    Header(ConstructionModeMenuItem, "Modalità costruzione"),
                    ConstructionModeProSeparator,
                    Header(MenuLineToolItem, "Linea"),
                    Header(MenuRectangleToolItem, "Rettangolo"),
                    Header(MenuCircleToolItem, "Cerchio"),
                    Header(MenuEllipseToolItem, "Ellisse"),
                    Header(MenuScissorToolItem, "Forbice"),
                    Header(MenuNodesToolItem, "Nodi"),
                    Header(MenuTextToolItem, "Testo"),
                    Header(MenuMeasureToolItem, "Misure"),
                    Cmd("Quota linea", AutomaticLineMeasureTool_Click),
                    Header(DistanceConstraintMenuItem, "Quota tra oggetti"),
                    Header(MenuAngleMeasureToolItem, "Quota angolare"),
                    Header(MenuOffsetToolItem, "Offset"),
                    Header(AssemblyCheckMenuItem, "Montaggio 3D"),
                    Header(MenuWeldToolItem, "Converti in forma composta"),
                    Cmd("Separa tracciati", ExplodeSelectedShapes_Click),
                    Header(MenuBooleanToolItem, "Operazioni booleane"),
                    Header(MenuTraceImageItem, "Traccia immagine")),
                Sub("Vista",
                    Cmd("Centra area di lavoro", ResetView_Click),
                    Header(ConstructionGeometryViewMenuItem, "Vista e gestione costruzioni",
                        Header(ShowConstructionGeometryMenuItem, "Mostra costruzioni"),
                        Header(LockConstructionGeometryMenuItem, "Blocca costruzioni"),
                        Cmd("Seleziona costruzioni", SelectAllConstructionGeometry_Click)),
                    ConstructionViewProSeparator,
                    Header(MenuMaterialLibraryItem, "Materiali"),
                    Cmd("Ripristina layout interfaccia", ResetUiDockLayout_Click)),
                Sub("Macchina",
                    Header(MenuWifiConnectionItem, "Collegamento Wi-Fi"),
                    Header(MenuGrblConsoleItem, "Console GRBL"),
                    Header(MenuMachineProfilesItem, "Profili macchina"),
                    Header(MachineCameraMenuItem, "Fotocamera",
                        Cmd("Configura fotocamera", OpenCameraSetup_Click),
                        Cmd("Offset webcam", OpenCameraOverlayTuning_Click),
                        Cmd("Overlay camera", ToggleCameraOverlay_Click),
                        Cmd("Aggiorna camera", RefreshCameraOverlay_Click),
                        Cmd("Nascondi camera", HideCameraOverlay_Click),
                        Cmd("Rileva oggetti", CameraVisionDetectButton_Click),
                        Cmd("Centra su oggetto", CameraVisionCenterButton_Click),
                        Cmd("Ripeti su oggetti", CameraVisionBatchButton_Click),
                        Cmd("Nascondi contorni rilevati", CameraVisionCloseButton_Click)),
                    LiveCanvasMenuItem,
                    Header(AdvancedCamMenuItem, "Strumenti CAM avanzati",
                        Cmd("Ponticelli / tratteggio", OpenAssistedCutSettings_Click),
                        Cmd("G-code personalizzato", OpenCustomGCodeSettings_Click),
                        Cmd("Ordine di taglio", OpenCutOrderPreview_Click),
                        Cmd("Ponticelli", OpenCutTabsSettings_Click),
                        Cmd("Perforazione", OpenPerforationSettings_Click)),
                    Header(MenuLaserTestsItem, "Test laser"),
                    Header(MenuTimeCalibrationItem, "Calibra tempo")),
                Sub("Disponi",
                    Cmd("Rettangolo", AddRectangle_Click),
                    Cmd("Cerchio", AddCircle_Click),
                    Cmd("Ellisse", AddEllipse_Click),
                    Cmd("Linea", AddLine_Click),
                    Cmd("Testo", AddText_Click),
                    Cmd("Offset contorno", OffsetTool_Click),
                    Header(MenuGroupObjectsItem, "Raggruppa"),
                    Header(MenuUngroupObjectsItem, "Separa gruppo"),
                    Sub("Allinea", AlignItems()),
                    Sub("Distribuisci", DistributeItems()),
                    Cmd("Duplica", DuplicateSelectionGroup_Click),
                    Cmd("Forma composta", WeldSelectedShapes_Click),
                    Cmd("Separa tracciati", ExplodeSelectedShapes_Click),
                    Cmd("Ripeti array", RepeatLastDuplicateArray_Click),
                    Cmd("Duplica con offset", OpenDuplicateOffsetDialog_Click),
                    Cmd("Array lineare", OpenArrayLinearDialog_Click),
                    Cmd("Array circolare", OpenArrayCircularDialog_Click),
                    Cmd("Riempi area", OpenArrayFillAreaDialog_Click),
                    Cmd("Riempi area guida", OpenArrayFillGuideAreaDialog_Click),
                    Header(ProductionFillMenuItem, "Produzione in serie"),
                    Cmd("Array griglia", OpenArrayGridDialog_Click),
                    Header(NestingMenuItem, "Nesting automatico",
                    [
                        .. NestItems(), .. SpacingItems(),
                        Cmd("Margine piccolo", SetCadToolMarginSmall_Click),
                        Cmd("Margine normale", SetCadToolMarginNormal_Click),
                        Cmd("Margine ampio", SetCadToolMarginLarge_Click),
                        Cmd("Proteggi testi e immagini", SetCadNestingKeepTextImagesUpright_Click),
                        Cmd("Ruota testi e immagini", SetCadNestingAllowTextImagesRotation_Click)
                    ]),
                    Sub("Specchia", MirrorItems()),
                    QuoteCadProSeparator,
                    Header(QuoteCadMenuItem, "Quote CAD",
                        Cmd("Quota tra oggetti", DistanceConstraintTool_Click),
                        Cmd("Quota angolare", AngleMeasureTool_Click))),
                Sub("Nodi e curve",
                    Cmd("Elimina nodo", DeleteActiveNode_Click),
                    Cmd("Chiudi percorso", CloseSelectedPath_Click),
                    Cmd("Apri percorso", OpenSelectedPath_Click),
                    Cmd("Spezza al nodo", SplitSelectedPathAtNode_Click),
                    Cmd("Salda nodi", WeldSelectedNodes_Click),
                    Cmd("Unisci percorsi", JoinSelectedOpenPaths_Click),
                    Cmd("Allinea orizz.", AlignSelectedNodesHorizontal_Click),
                    Cmd("Allinea vert.", AlignSelectedNodesVertical_Click),
                    Cmd("Distribuisci orizz.", DistributeSelectedNodesHorizontal_Click),
                    Cmd("Distribuisci vert.", DistributeSelectedNodesVertical_Click),
                    Cmd("Raddrizza", StraightenSelectedNodes_Click),
                    Cmd("Converti Bézier", ConvertSelectedPathToBezier_Click),
                    Cmd("Appiattisci curve", FlattenSelectedBezierPath_Click),
                    Cmd("Nodo angolo", SetSelectedBezierNodesCorner_Click),
                    Cmd("Nodo morbido", SetSelectedBezierNodesSmooth_Click),
                    Cmd("Nodo simmetrico", SetSelectedBezierNodesSymmetric_Click),
                    Cmd("Inverti percorso", ReverseSelectedPath_Click),
                    Cmd("Semplifica", SimplifySelectedPath_Click)),
                Cmd("Licenza e account", OpenLicenseWindow_Click),
                Header(GenerateMenuItem, "Genera",
                    Header(MenuGeneratorsHubItem, "Hub generatori"),
                    MenuGeneratorsHubSeparator,
                    Header(MenuGeneratorBoxesItem, "Generatore di scatole"),
                    Header(MenuGeneratorMazeItem, "Labirinti"),
                    Header(MenuGeneratorChristmasHouseItem, "Casetta natalizia"),
                    Header(MenuGeneratorPyramidItem, "Piramide"),
                    Header(MenuGeneratorPuzzleItem, "Puzzle"),
                    Header(MenuGeneratorTemplatesItem, "Sagome e dime"),
                    Header(MenuGeneratorTagsItem, "Targhette"),
                    Header(MenuGeneratorFramesItem, "Cornici"),
                    Header(MenuGeneratorClocksItem, "Orologi"),
                    Header(MenuGeneratorGearsItem, "Ingranaggi"),
                    Header(MenuGeneratorComicCloudsItem, "Nuvola fumetto"),
                    MenuGeneratorJoinerySeparator,
                    Header(MenuGeneratorJointsItem, "Gestione incastri"),
                    Header(MenuGeneratorSlotsItem, "Gestione asole")),
                Sub("Guida",
                    Cmd("Aiuto contestuale", OpenContextualHelpMode_Click),
                    Cmd("Guida completa", ShowStepInfo_Click),
                    Cmd("Contratto di licenza (EULA)", OpenEulaDocument_Click),
                    Cmd("Disclaimer operativo", OpenOperationalDisclaimer_Click)));

            // A Border has no Click event, so a left-button release on the version badge triggers
            // its handler. Badge puts VersionBadgeTextBlock inside the border with padding and the
            // version background brush.
            var versionBadgeBorder = Badge(new Border(), VersionBadgeTextBlock, "VersionBadgeBackgroundBrush");
            versionBadgeBorder.MouseLeftButtonUp += VersionBadge_Click;
            // The bug-fixed badge starts collapsed and takes no space. It is already in the badge
            // row, so making it visible is all it takes to show it.
            BugFixedBadgeBorder.Visibility = Visibility.Collapsed;
            // The badges and buttons sit in a wrapping Row. Docked right in the chrome bar, the
            // row keeps its own width while the menu takes what is left.
            var badges = Row(
                Caption(ContextualHelpModeButton, "? GUIDA"),
                Caption(BugReportTopButton, "Segnala bug"),
                Badge(BugFixedBadgeBorder, BugFixedBadgeTextBlock, "BadgeBackgroundBrush"),
                Badge(LicenseModeBadgeBorder, LicenseModeBadgeTextBlock, "LicenseBadgeBackgroundBrush"),
                Caption(DonationSupportButton, "Donazioni"),
                versionBadgeBorder);
            // In the chrome bar's DockPanel the badge row is docked right, and the menu, added
            // last, fills the remaining width because DockPanel fills with its last child by
            // default. The menu keeps its top-level entries in the order written, including
            // Licenza e account, a command placed directly on the bar rather than inside a
            // submenu.
            var chromeBar = Themed(new Border { Child = Add(new DockPanel(), Docked(badges, Dock.Right), mainMenu) }, "ChromeBackgroundBrush");

            // Toolbar: the Borders one unit wide with no child are the separators
            // RefreshTopToolbarSeparators shows and hides (SetToolDockButtonMargins sizes the same
            // kind of separator in the tool dockbar).
            Fill(AlignToolbarMenu, Sub("Allineamento", AlignItems()));
            // Each toolbar menu gets a single top-level item whose submenu holds a new command
            // set. Passing the returned object[] as the params argument makes its elements the
            // children, not the array itself.
            Fill(DistributeToolbarMenu, Sub("Distribuzione", DistributeItems()));
            // The spread builds one array of eight items: the five nesting commands followed by
            // the three spacing commands.
            Fill(NestingToolbarMenu, Sub("Nesting", [.. NestItems(), .. SpacingItems()]));
            Fill(MirrorToolbarMenu, Sub("Specchia", MirrorItems()));
            Fill(ArrayToolbarMenu, Sub("Array e riempimento", ArrayItems()));
            // The order of children is the toolbar's visual order. Undo and history come first,
            // then simulation and camera tools, then arrangement tools, then production tools.
            // Each group is separated by a new ToolbarSeparator, because one separator element
            // cannot sit in two places.
            Add(TopToolbarItemsHost,
                Caption(UndoToolbarButton, "Annulla"), Caption(HistoryToolbarButton, "Cronologia"), Caption(RedoToolbarButton, "Ripristina"),
                ToolbarSeparator(),
                Caption(LaserJobSimulationToolbarButton, "Simulazione lavoro"), Caption(CameraOverlayToolbarButton, "Overlay fotocamera"),
                Caption(CameraVisionToolbarButton, "Visione camera"), Caption(LiveCanvasToolbarButton, "Mitania Remote"),
                Caption(VirtualSheetsToolbarButton, "Fogli virtuali"),
                ToolbarSeparator(),
                AlignToolbarMenu, DistributeToolbarMenu, Caption(DuplicateToolbarButton, "Duplica"), NestingToolbarMenu, MirrorToolbarMenu,
                Caption(FourWaySymmetryToolbarButton, "Simmetria 4"), ArrayToolbarMenu,
                ToolbarSeparator(),
                Caption(CutPatternToolbarButton, "Ponticelli e tratteggio"), Caption(MaterialThicknessAdapterToolbarButton, "Adatta spessore materiale"),
                Caption(AssemblyCheckToolbarButton, "Montaggio 3D"));
            TopToolbarItemsHost.Orientation = Orientation.Horizontal;
            // The compact More menu repeats toolbar commands under one Altro root item. Its
            // nesting entry takes NestItems only, without the spacing choices, and
            // CompactProToolsSeparator sets off the four items after it.
            Fill(CompactToolbarMoreMenu,
                Header(CompactToolbarMoreRootMenuItem, "Altro",
                    Header(CompactCameraMenuItem, "Fotocamera",
                        Cmd("Overlay camera", ToggleCameraOverlay_Click),
                        Cmd("Offset webcam", OpenCameraOverlayTuning_Click),
                        Cmd("Rileva oggetti", CameraVisionDetectButton_Click)),
                    Sub("Allineamento", AlignItems()),
                    Sub("Distribuzione", DistributeItems()),
                    Header(CompactNestingMenuItem, "Nesting", NestItems()),
                    Sub("Specchia", MirrorItems()),
                    Sub("Array e riempimento", ArrayItems()),
                    CompactProToolsSeparator,
                    Header(CompactFourWaySymmetryMenuItem, "Simmetria 4"),
                    Header(CompactAdvancedCamMenuItem, "Ponticelli e tratteggio"),
                    Header(CompactMaterialThicknessMenuItem, "Adatta spessore materiale"),
                    Header(CompactAssemblyCheckMenuItem, "Montaggio 3D")));
            // HorizontalScroll puts the toolbar items in a viewer that scrolls sideways only, so a
            // toolbar wider than the window scrolls instead of growing taller.
            var topToolbarScrollViewer = HorizontalScroll(new ScrollViewer(), TopToolbarItemsHost);
            // The wheel handler is attached at the Preview stage, which tunnels to this viewer
            // before the bubbling MouseWheel event that a ScrollViewer handles itself.
            topToolbarScrollViewer.PreviewMouseWheel += UiDockHorizontalWheelScroll_PreviewMouseWheel;
            // The More menu is docked right and the scroller fills the rest, so the More menu
            // stays in view however far the toolbar is scrolled.
            var toolbar = Themed(new Border { Child = Add(new DockPanel(), Docked(CompactToolbarMoreMenu, Dock.Right), topToolbarScrollViewer) }, "ToolbarBackgroundBrush");

            // Properties bar: dock zone Top, holding the metrics, text and quote modules.
            Add(MetricsDockStackPanel,
                Handle(MetricsDockDragHandle),
                Column(
                    Row(Field("X", PosXTextBox), Field("L", WidthTextBox), Field("Scala X %", ScaleXPercentTextBox), Field("Rot. °", RotationTextBox)),
                    Row(Field("Y", PosYTextBox), Field("A", HeightTextBox), Field("Scala Y %", ScaleYPercentTextBox))),
                LockWidthButton, LockHeightButton, LockAspectRatioButton,
                Anchors(new Grid(),
                    TransformAnchorTopLeftButton, TransformAnchorTopCenterButton, TransformAnchorTopRightButton,
                    TransformAnchorMiddleLeftButton, TransformAnchorCenterButton, TransformAnchorMiddleRightButton,
                    TransformAnchorBottomLeftButton, TransformAnchorBottomCenterButton, TransformAnchorBottomRightButton));
            // Only the aspect lock, of the three lock buttons, is given a minimum width here.
            LockAspectRatioButton.MinWidth = 24;
            // Each dock module is a Border whose single child is its stack panel. Themed sets the
            // module background below, where the three modules join TopPropertiesDockModulesHost.
            MetricsDockModule.Child = MetricsDockStackPanel;
            TextContentPanel.Children.Add(TextContentTextBox);
            TextContentTextBox.MinWidth = 140;
            // The font row holds the family list followed by a button captioned Google Fonts.
            Add(FontFamilyPanel, FontFamilyComboBox, Caption(DownloadFontsButton, "Google Fonts"));
            FontFamilyPanel.Orientation = Orientation.Horizontal;
            FontFamilyComboBox.Width = 160;
            // The custom template replaces the default ComboBox look with a toggle and a drop-down
            // holding a search box above the list.
            FontFamilyComboBox.Template = CreateFontFamilyComboBoxTemplate();
            // Hovering a font in the list previews it on the selected text.
            FontFamilyComboBox.ItemContainerStyle = new Style(typeof(ComboBoxItem)) { Setters = { new EventSetter(PreviewMouseMoveEvent, new MouseEventHandler(FontFamilyComboBoxItem_PreviewMouseMove)) } };
            // Text height is a number field plus a two-entry mode list, in which index 0 is
            // Altezza reale and index 1 is Corpo del font.
            Add(FontSizePanel, Field("Altezza", FontSizeTextBox),
                Fill(TextHeightModeComboBox, "Altezza reale", "Corpo del font"));
            FontSizePanel.Orientation = Orientation.Horizontal;
            Add(TextDockStackPanel,
                Handle(TextDockDragHandle), TextContentPanel, FontFamilyPanel, FontSizePanel,
                Caption(FontBoldCheckBox, "Grassetto"), Caption(FontItalicCheckBox, "Corsivo"), Caption(TextUppercaseCheckBox, "Maiuscolo"),
                Caption(TextWaveCheckBox, "Onda"), Field("Nodi onda", TextWaveNodeCountTextBox),
                Field("Spaziatura", TextHorizontalSpacingTextBox), Field("Interlinea", TextVerticalSpacingTextBox));
            TextDockModule.Child = TextDockStackPanel;
            // The second-arm coordinates get their own panel, placed as one row of the quote panel
            // below, so the pair can be shown or hidden as a unit through that panel's Visibility.
            Add(QuoteSecondArmPanel, Field("Braccio B X", QuoteSecondXTextBox), Field("Braccio B Y", QuoteSecondYTextBox));
            QuoteSecondArmPanel.Orientation = Orientation.Horizontal;
            // End X and End Y take their captions from separate TextBlock fields instead of Field
            // labels. Sized gives their inputs the same 52-unit minimum width that Field would.
            // Each Choice keeps a colour value or a preset key in its Tag, apart from the caption
            // shown.
            QuotePropertiesPanel.Child = Column(
                QuotePropertiesHeaderTextBlock,
                Row(QuotePropertiesTitleTextBlock, QuotePropertiesKindTextBlock, QuotePropertiesMetricTextBlock),
                Row(Field("Colore", Fill(QuoteColorComboBox, Choice("Giallo", "#FFFFD668"), Choice("Bianco", "#FFFFFFFF"), Choice("Rosso", "#FFFF6B6B"), Choice("Azzurro", "#FF66C7FF"))),
                    Field("Spessore", QuoteStrokeScaleTextBox), Caption(QuoteArrowHeadsCheckBox, "Frecce"), Caption(QuoteLabelsVisibilityToggleButton, "Etichette"),
                    Caption(QuotePropertiesApplyButton, "Applica"), Caption(QuotePropertiesCenterLabelButton, "Centra etichetta"), Caption(QuotePropertiesDeleteButton, "Elimina")),
                Row(Field("Inizio X", QuoteStartXTextBox), Field("Inizio Y", QuoteStartYTextBox),
                    QuoteEndXCaptionTextBlock, Sized(QuoteEndXTextBox), QuoteEndYCaptionTextBlock, Sized(QuoteEndYTextBox)),
                QuoteSecondArmPanel,
                Row(Field("Etichetta X", QuoteLabelOffsetXTextBox), Field("Etichetta Y", QuoteLabelOffsetYTextBox),
                    Field("Stile", Fill(QuoteStylePresetComboBox, Choice("Giallo tecnico", "technical-yellow"), Choice("Bianco pulito", "clean-white"), Choice("Rosso controllo", "control-red"), Choice("Azzurro rilievo", "draft-blue"))),
                    Caption(QuotePropertiesApplyPresetButton, "Applica stile"), Caption(QuotePropertiesApplyStyleToAllButton, "Applica a tutte"),
                    Caption(QuotePropertiesSetDefaultStyleButton, "Imposta predefinito"), Caption(QuotePropertiesResetGlobalStyleButton, "Ripristina stile")));
            // Both indices are set after the lists are filled, so the quote controls start on
            // Giallo and on Giallo tecnico.
            QuoteColorComboBox.SelectedIndex = 0;
            QuoteStylePresetComboBox.SelectedIndex = 0;
            // The properties start collapsed, so the quote module shows only its drag handle until
            // they are made visible.
            QuotePropertiesPanel.Visibility = Visibility.Collapsed;
            Add(QuoteDockStackPanel, Handle(QuoteDockDragHandle), QuotePropertiesPanel);
            QuotePropertiesDockModule.Child = QuoteDockStackPanel;
            // The image path with its trace command and the Bezier smoothing of a traced path,
            // which UpdateInspector shows for an image and for a traced path.
            Add(ImagePathPanel, ImagePathTextBox);
            ImagePathTextBox.Width = 180;
            // The smoothing label is built with Field, using TraceBezierValueTextBlock as its
            // input, so the value text sits right after the label. The slider itself gets a
            // 120-unit minimum width.
            Add(TraceBezierPanel, Field("Bézier", TraceBezierValueTextBlock), Sized(TraceBezierSlider, 120));
            // Minimum keeps its default of 0, so the smoothing range runs from 0 to 100.
            TraceBezierSlider.Maximum = 100;
            // The three modules get the dock bar background here, after their children were set
            // above. ImagePathPanel and TraceBezierPanel join the same host without a dock
            // background or a drag handle.
            Add(TopPropertiesDockModulesHost,
                Themed(MetricsDockModule, "DockBarBackgroundBrush"), Themed(TextDockModule, "DockBarBackgroundBrush"), Themed(QuotePropertiesDockModule, "DockBarBackgroundBrush"),
                ImagePathPanel, TraceBezierPanel);
            TopPropertiesDockModulesHost.Orientation = Orientation.Horizontal;
            // TopDockModulesScrollViewer scrolls the properties row sideways only, so a row wider
            // than the window does not widen the layout.
            TransformPropertiesTopBar.Child = HorizontalScroll(TopDockModulesScrollViewer, TopPropertiesDockModulesHost);
            Themed(TransformPropertiesTopBar, "PanelBackgroundBrush");

            // Selection info is docked right and the status message fills the rest of the bar.
            var statusBar = Themed(new Border { Padding = new Thickness(8, 3, 8, 3), Child = Add(new DockPanel(), Docked(SelectionInfoTextBlock, Dock.Right), StatusTextBlock) }, "StatusBackgroundBrush");

            // The material library, opened by the menu and by the sidebar button.
            Flyout(MaterialsPopup, WorkspaceHostBorder, PlacementMode.Center, Column(
                Field("Cerca", MaterialLibrarySearchTextBox),
                MaterialLibraryComboBox,
                Row(Caption(AddMaterialButton, "Nuovo"), Caption(DuplicateMaterialButton, "Duplica"), Caption(DeleteMaterialButton, "Elimina"),
                    Caption(ImportMaterialLibraryButton, "Importa"), Caption(ExportMaterialLibraryButton, "Esporta")),
                Field("Nome", MaterialLibraryNameTextBox), Field("Categoria", MaterialLibraryCategoryTextBox),
                Field("Spessore mm", MaterialLibraryThicknessTextBox), Field("Kerf mm", MaterialLibraryKerfTextBox),
                Field("Lavorazione", MaterialPresetOperationComboBox), Caption(MaterialPresetAirAssistCheckBox, "Air assist"),
                Field("Potenza %", MaterialPresetPowerTextBox), Field("Velocità", MaterialPresetSpeedTextBox), Field("Passate", MaterialPresetPassesTextBox),
                Field("Note", MaterialLibraryNotesTextBox),
                Row(Caption(ApplyMaterialPresetToLayerButton, "Applica al layer"), Caption(ApplyMaterialPresetToCurrentButton, "Applica ai parametri globali"),
                    Caption(SaveMaterialLibraryButton, "Salva libreria"))));
            // Field already ran Sized, which set MinWidth to 52, so this later assignment raises
            // the notes field's minimum to 220.
            MaterialLibraryNotesTextBox.MinWidth = 220;

            // Left column: dock zone Left, with the tool dockbar and the machine section.
            Add(ShapeInspectorHiddenControls, InspectorTypeTextBlock, StrokeThicknessTextBox, ObjectNameTextBox,
                Fill(OperationTypeComboBox, "Taglio", "Incisione", "Incisione riempita", "Segno / guida"));
            // These controls stay in the tree but are collapsed: code can still read and write
            // them, yet they take no space in the left column.
            ShapeInspectorHiddenControls.Visibility = Visibility.Collapsed;
            // MaxWidth 240 makes the shape buttons wrap into several rows inside the flyout.
            var shapes = new WrapPanel { MaxWidth = 240 };
            // Nine shape names, each used both as a button caption and as that button's Tag.
            foreach (string shape in new[] { "Rettangolo", "Ellisse", "Triangolo", "Pentagono", "Esagono", "Ottagono", "Decagono", "Stella", "Doppia stella" })
            {
                // ShapeFlyoutTool_Click picks the tool by these Tags.
                var shapeButton = Caption(CreateButton(ShapeFlyoutTool_Click), shape);
                // Caption already put the name in Content; the Tag holds a separate copy for the
                // click handler.
                shapeButton.Tag = shape;
                shapes.Children.Add(shapeButton);
            }
            // Flyout anchors the popup to the right of the Forme button. The popup is then added
            // to the tool stack next to that button, which puts it in the window's tree.
            Flyout(ShapeToolPopup, RectToolButton, PlacementMode.Right, shapes);
            // Tool dock order: handle, then selection and pan, then shapes, line and text, then
            // scissors, nodes and measures, then boolean and offset, with a new separator between
            // groups.
            Add(ToolsDockStackPanel,
                Handle(ToolsDockDragHandle), Caption(SelectToolButton, "Seleziona"), Caption(PanToolButton, "Muovi"), ToolbarSeparator(),
                Caption(RectToolButton, "Forme"), ShapeToolPopup, Caption(LineToolButton, "Linea"), Caption(TextToolButton, "Testo"), ToolbarSeparator(),
                Caption(ScissorToolButton, "Forbici"), Caption(NodesToolButton, "Nodi"), Caption(MeasureToolButton, "Misure"), ToolbarSeparator(),
                Caption(BooleanToolButton, "Booleane"), Caption(OffsetToolButton, "Offset"));
            LeftVerticalDockBar.Child = ToolsDockStackPanel;
            // The machine section holds a plain label, width and height fields, and an origin list
            // of four corners, indexed 0 for Basso sinistra through 3 for Alto destra.
            Add(SidebarMachineSection, new TextBlock { Text = "Macchina" }, Field("L", MachineWidthTextBox), Field("A", MachineHeightTextBox),
                Fill(MachineOriginComboBox, "Basso sinistra", "Alto sinistra", "Basso destra", "Alto destra"));
            // Children stack top to bottom. The hidden inspector controls come first but take no
            // height because they are collapsed.
            Add(LeftDockModulesHost, ShapeInspectorHiddenControls, Themed(LeftVerticalDockBar, "DockBarBackgroundBrush"), SidebarMachineSection, SidebarMachineSectionBottomSeparator);
            LeftDockModulesScrollViewer.Content = LeftDockModulesHost;
            // A vertical scroll bar appears only when the left column is taller than the window.
            LeftDockModulesScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

            // Centre: header row, workspace, dock zone Bottom.
            TopDockModulesHost.Orientation = Orientation.Horizontal;
            // In the header DockPanel the two Dock.Right children stack inward. TopDockModulesHost
            // sits at the far right, SnapCadLiveInfoTextBlock sits just left of it, and
            // HintTextBlock, added last, fills the gap after CurrentToolTextBlock.
            var workspaceHeader = Themed(Add(new DockPanel(),
                Docked(CurrentToolTextBlock, Dock.Left), Docked(TopDockModulesHost, Dock.Right),
                Docked(SnapCadLiveInfoTextBlock, Dock.Right), HintTextBlock), "WorkspaceHeaderBackgroundBrush");
            // The banner text is fixed here. The banner starts collapsed and shares grid row 0
            // with the header.
            ContextualHelpModeBanner.Child = new TextBlock { Text = "Guida contestuale attiva: clicca un comando per leggerne la funzione. Esc annulla.", Margin = new Thickness(8, 4, 8, 4) };
            ContextualHelpModeBanner.Visibility = Visibility.Collapsed;
            Themed(ContextualHelpModeBanner, "ContextHelpCalloutBackgroundBrush");
            // The dynamic input overlay shows the value line above the hint line and starts
            // collapsed.
            CadDynamicInputOverlay.Child = Column(CadDynamicInputTextBlock, CadDynamicInputHintTextBlock);
            CadDynamicInputOverlay.Visibility = Visibility.Collapsed;
            // The camera vision panel holds the object count with a close button, the minimum
            // size, the sensitivity, the rotation option, the three actions and a hint line.
            CameraVisionPanel.Child = Column(
                Row(CameraVisionCountTextBlock, Btn("Chiudi", CameraVisionCloseButton_Click)),
                Field("Dimensione minima mm", CameraVisionMinSizeTextBox),
                Field("Sensibilità", Fill(CameraVisionSensitivityComboBox, "Bassa", "Media", "Alta")),
                Caption(CameraVisionAlignRotationCheckBox, "Allinea rotazione"),
                Row(Btn("Rileva oggetti", CameraVisionDetectButton_Click), Caption(CameraVisionCenterButton, "Centra su oggetto"), Caption(CameraVisionBatchButton, "Ripeti su oggetti")),
                CameraVisionHintTextBlock);
            // Index 1 selects Media among Bassa, Media and Alta.
            CameraVisionSensitivityComboBox.SelectedIndex = 1;
            CameraVisionPanel.Visibility = Visibility.Collapsed;
            // The virtual sheets strip holds a title row with the navigation and add/close
            // buttons, then a sideways-scrolling row of sheet previews.
            VirtualSheetsHostBorder.Child = Column(
                Row(VirtualSheetsTitleTextBlock, Caption(VirtualSheetsPreviousButton, "Foglio precedente"), Caption(VirtualSheetsNextButton, "Foglio successivo"),
                    Caption(VirtualSheetsAddButton, "Aggiungi foglio"), Caption(VirtualSheetsCloseButton, "Chiudi fogli virtuali")),
                HorizontalScroll(VirtualSheetsPreviewScrollViewer, VirtualSheetsPreviewPanel));
            VirtualSheetsPreviewPanel.Orientation = Orientation.Horizontal;
            VirtualSheetsHostBorder.Visibility = Visibility.Collapsed;
            FloatingDockDropPreview.Visibility = Visibility.Collapsed;
            // With hit testing off, the drop preview never takes mouse or drag events from the
            // workspace beneath it, even while shown.
            FloatingDockDropPreview.IsHitTestVisible = false;
            // Aligned top-left, the canvas is not stretched across the host grid, so its own size
            // sets its extent from the host's corner.
            WorkspaceCanvas.HorizontalAlignment = HorizontalAlignment.Left;
            WorkspaceCanvas.VerticalAlignment = VerticalAlignment.Top;
            // All children share the grid's single cell, so later ones draw over earlier ones. The
            // grid overlay lies under the canvas, the overlays lie above it, and
            // FloatingDockModulesHost is on top of all. Place pins each overlay to a corner or
            // edge with an 8-unit margin.
            WorkspaceHostBorder.Child = Add(new Grid(),
                WorkspaceGridOverlay, WorkspaceCanvas,
                Place(CadDynamicInputOverlay, HorizontalAlignment.Left, VerticalAlignment.Top),
                Place(Themed(CameraVisionPanel, "OverlayBackgroundBrush"), HorizontalAlignment.Right, VerticalAlignment.Top),
                Place(ZoomOverlayTextBlock, HorizontalAlignment.Right, VerticalAlignment.Bottom),
                Place(Themed(VirtualSheetsHostBorder, "OverlayBackgroundBrush"), HorizontalAlignment.Stretch, VerticalAlignment.Bottom),
                Themed(FloatingDockDropPreview, "SelectedToolBackgroundBrush"), FloatingDockModulesHost);
            // The workspace gets a one-unit border; its brush is not set here.
            WorkspaceHostBorder.BorderThickness = new Thickness(1);
            Themed(WorkspaceHostBorder, "CanvasBackgroundBrush");
            // Files dropped on the workspace are imported at the drop point.
            WorkspaceHostBorder.AllowDrop = true;
            // The handlers sit on the host border rather than on the canvas, so drag events raised
            // on the canvas or on an overlay bubble up to them.
            WorkspaceHostBorder.DragEnter += WorkspaceCanvas_DragEnter;
            WorkspaceHostBorder.DragOver += WorkspaceCanvas_DragOver;
            WorkspaceHostBorder.DragLeave += WorkspaceCanvas_DragLeave;
            WorkspaceHostBorder.Drop += WorkspaceCanvas_Drop;
            // The construction toggle starts captioned OFF, with the construction info text beside
            // it.
            ConstructionDockModule.Child = Row(Caption(ConstructionModeToggleButton, "Costruzione OFF"), ConstructionGeometryInfoTextBlock);
            // Eight snap checkboxes in one column, shown by the options popup.
            var snapOptions = Column(Caption(SnapGridCheckBox, "Snap alla griglia"), Caption(SnapNodesCheckBox, "Snap ai nodi"),
                Caption(SnapEndpointsCheckBox, "Snap agli endpoint"), Caption(SnapCentersCheckBox, "Snap al centro oggetto"),
                Caption(SnapCenterAnchorCheckBox, "Snap punto centrale selezione"), Caption(SnapMidpointsCheckBox, "Snap ai midpoint"),
                Caption(SnapEdgesCheckBox, "Snap ai bordi"), Caption(SnapIntersectionsCheckBox, "Snap alle intersezioni"));
            // Both snap popups open above their buttons and close on a click elsewhere, because
            // Flyout sets StaysOpen to false.
            Flyout(SnapHelpPopup, SnapHelpButton, PlacementMode.Top,
                new TextBlock { Text = "Attiva/disattiva Snap CAD [F9] · Ctrl: inverti temporaneamente · Alt: aggancio più sensibile e guide", MaxWidth = 320, TextWrapping = TextWrapping.Wrap });
            Flyout(SnapOptionsPopup, SnapOptionsButton, PlacementMode.Top, snapOptions);
            // The popups are children of the snap stack next to their buttons. A Popup renders in
            // its own window, so it adds nothing to the row's width.
            Add(SnapDockStackPanel, Handle(SnapDockDragHandle), Caption(SnapEnabledToggleButton, "Snap OFF"), Caption(SnapHelpButton, "?"), SnapHelpPopup,
                Caption(SnapOptionsButton, "⚙"), SnapOptionsPopup, SnapCadInfoTextBlock);
            SnapDockModule.Child = SnapDockStackPanel;
            // Add returns ZoomDockStackPanel, so the stack is filled and made the module's child
            // in one step.
            ZoomDockModule.Child = Add(ZoomDockStackPanel, Handle(ZoomDockDragHandle), ZoomInfoTextBlock, ZoomSlider);
            // Dock zone Bottom starts with the construction, snap and zoom modules side by side.
            Add(BottomDockModulesHost,
                Themed(ConstructionDockModule, "DockBarBackgroundBrush"), Themed(SnapDockModule, "DockBarBackgroundBrush"), Themed(ZoomDockModule, "DockBarBackgroundBrush"));
            BottomDockModulesHost.Orientation = Orientation.Horizontal;
            // Auto rows fit their content, so the header and the bottom dock take only their own
            // height. The middle row, star-sized by default, gives the workspace the rest.
            CenterTopDockRowDefinition.Height = GridLength.Auto;
            CenterBottomDockRowDefinition.Height = GridLength.Auto;
            // The header and the banner both stay in row 0, column 0, so the banner, added later,
            // covers the header while it is visible. The workspace goes in row 1 and the bottom
            // dock scroller in row 2.
            var centerGrid = Add(new Grid(),
                workspaceHeader, ContextualHelpModeBanner, Cell(WorkspaceHostBorder, 1, 0),
                Cell(HorizontalScroll(BottomDockModulesScrollViewer, BottomDockModulesHost), 2, 0));
            // The row definitions are added after the children. Grid reads them only when it lays
            // out, so this order does not matter.
            centerGrid.RowDefinitions.Add(CenterTopDockRowDefinition);
            centerGrid.RowDefinitions.Add(new RowDefinition());
            centerGrid.RowDefinitions.Add(CenterBottomDockRowDefinition);

            // Right sidebar: the 28-unit toggle strip, then dock zone Right, the job settings,
            // the layers, the connection state, the job progress and the job tabs. The help panel
            // lies over it.
            var jog = Grid3x3(new Grid(),
                null, Btn("Jog Y+", MainJobJogUpButton_Click), null,
                Btn("Jog X−", MainJobJogLeftButton_Click), Btn("Homing macchina", MainJobHomingButton_Click), Btn("Jog X+", MainJobJogRightButton_Click),
                null, Btn("Jog Y−", MainJobJogDownButton_Click), Btn("Vai a X0 Y0", MainJobJogZeroButton_Click));
            // Anchors fills MainJobStartAnchorGrid with the nine start-anchor toggles. The grid
            // then goes into the anchor panel, which forms one row of the Spostamento tab.
            MainJobStartAnchorPanel.Children.Add(Anchors(MainJobStartAnchorGrid,
                MainJobStartAnchorTopLeftButton, MainJobStartAnchorTopCenterButton, MainJobStartAnchorTopRightButton,
                MainJobStartAnchorMiddleLeftButton, MainJobStartAnchorCenterButton, MainJobStartAnchorMiddleRightButton,
                MainJobStartAnchorBottomLeftButton, MainJobStartAnchorBottomCenterButton, MainJobStartAnchorBottomRightButton));
            // Left-aligned, the grid of Auto columns keeps its natural width instead of
            // stretching.
            MainJobStartAnchorGrid.HorizontalAlignment = HorizontalAlignment.Left;
            MainJobMoveTab.Header = "Spostamento";
            // In the jog grid, Grid3x3 fills nine cells left to right. The null at index 0 leaves
            // the top-left empty, Jog Y+ at index 1 lands in row 0, column 1, Homing at index 4
            // sits in the centre, and Vai a X0 Y0 at index 8 lands in row 2, column 2. Each start
            // mode choice carries its mode name in Tag.
            MainJobMoveTab.Content = Column(
                Row(Caption(MainJobFrameGuideLaserCheckBox, "Laser guida"), Field("Potenza %", MainJobFrameGuideLaserPowerTextBox)),
                Row(Field("Passo mm", MainJobJogStepTextBox), MainJobJogSpeedLabelTextBlock, Sized(MainJobJogSpeedTextBox)),
                jog,
                Row(Caption(MainJobFrameButton, "Test cornice"), Caption(MainJobPointMoveToggleButton, "Sposta su punto")),
                Field("Avvio", Fill(MainJobStartModeComboBox, Choice("Coordinate assolute (G54)", "AbsoluteCoordinates"), Choice("Posizione attuale", "CurrentPosition"), Choice("Origine utente", "UserOrigin"))),
                MainJobStartAnchorPanel,
                Caption(MainJobSetUserOriginButton, "Imposta origine utente"),
                MainJobOriginModeInfoTextBlock,
                Row(Caption(MainJobMachinesButton, "Profili macchina"), Caption(MainJobRefreshPortsButton, "Aggiorna porte")),
                Row(Caption(MainJobImportGCodeButton, "Apri G-code"), Caption(MainJobExportButton, "Esporta G-code")),
                Caption(MainJobRecoveryButton, "Riprendi lavoro interrotto"),
                Row(Caption(MainJobStartButton, "Avvia lavoro"), Caption(MainJobPauseButton, "Ⅱ Pausa"), Caption(MainJobStopButton, "STOP")));
            // The preview tab holds the laser-preview display options followed by the diagnostics
            // text.
            MainJobPreviewTab.Header = "Anteprima";
            MainJobPreviewTab.Content = Column(
                Caption(MainJobShowLaserPreviewCheckBox, "Anteprima laser"), Caption(MainJobShowLaserRapidMovesCheckBox, "Movimenti rapidi"),
                Caption(MainJobFadeWorkspaceUnderPreviewCheckBox, "Attenua area di lavoro"), Caption(MainJobShowLaserDirectionCheckBox, "Direzione di taglio"),
                Caption(MainJobShowLaserOrderNumbersCheckBox, "Numeri d'ordine"), Caption(MainJobShowLaserCutRoleLabelsCheckBox, "Ruoli di taglio"),
                Caption(MainJobShowLaserWarningMarkersCheckBox, "Segnalini di avviso"), Caption(MainJobShowOnlyLaserWarningPathsCheckBox, "Solo percorsi con avvisi"),
                MainJobPreviewDiagnosticsTextBlock);
            // The quick commands put a GRBL command from the console's own list in the input box.
            var quickCommands = new StackPanel { Orientation = Orientation.Horizontal };
            // Five GRBL commands. Each button shows its command as the caption and keeps it in Tag
            // for the click handler.
            foreach (string command in new[] { "?", "$X", "$H", "$$", "$G" })
            {
                var quickCommandButton = Caption(CreateButton(MainJobConsoleQuickCommandButton_Click), command);
                quickCommandButton.Tag = command;
                quickCommands.Children.Add(quickCommandButton);
            }
            // The command bar holds the input box with Invia, then the preset list, then the quick
            // buttons.
            MainJobConsoleCommandBar.Child = Column(
                Row(Sized(MainJobConsoleCommandTextBox, 180), Caption(MainJobConsoleSendButton, "Invia")),
                MainJobConsolePresetComboBox, quickCommands);
            // Log makes both the console log and the G-code log read-only, 120 units tall,
            // wrapping, and vertically scrolling when needed.
            MainJobConsoleTab.Header = "Consolle";
            MainJobConsoleTab.Content = Column(
                Log(MainJobLogTextBox), MainJobConsoleCommandBar,
                Row(Caption(MainJobSaveGCodeLogButton, "Salva consolle"), Caption(MainJobOpenGCodeLogFolderButton, "Apri cartella log")),
                Caption(MainJobShowVerboseGCodeCheckBox, "Mostra tutto il G-code inviato"),
                Log(MainJobGCodeLogTextBox));
            // This order gives the tabs indices 0 for Spostamento, 1 for Anteprima and 2 for
            // Consolle.
            Fill(MainJobTabs, MainJobMoveTab, MainJobPreviewTab, MainJobConsoleTab);
            // The connection dot has a fixed 10 by 10 size with a 6-unit gap before the status
            // text.
            MachineConnectionStatusDot.Width = 10;
            MachineConnectionStatusDot.Height = 10;
            MachineConnectionStatusDot.Margin = new Thickness(0, 0, 6, 0);
            Add(MachineConnectionStatusHost, MachineConnectionStatusDot, MachineConnectionStatusText);
            MachineConnectionStatusHost.Orientation = Orientation.Horizontal;
            MainJobProgressBar.Height = 8;
            // Right sidebar, top to bottom: the Right dock zone, job summary, port and baud,
            // material thickness and kerf, engrave and cut settings, layer buttons and rows,
            // connection, progress and the job tabs. The baud list holds strings and has no
            // selection set here.
            Add(RightSidebarRootStackPanel,
                RightDockModulesHost,
                MainJobSummaryTextBlock,
                Row(Field("Porta", MainJobPortComboBox), Field("Baud", Fill(MainJobBaudComboBox, "115200", "230400", "250000", "57600", "38400", "9600"))),
                Row(Field("Spessore mm", MaterialThicknessTextBox), Field("Kerf mm", MaterialKerfTextBox)),
                Row(MainJobEngraveCountTextBlock, Field("Potenza %", MainJobEngravePowerTextBox), Field("Velocità", MainJobEngraveSpeedTextBox), Field("Passate", MainJobEngravePassesTextBox)),
                Row(MainJobCutCountTextBlock, Field("Potenza %", MainJobPowerTextBox), Field("Velocità", MainJobSpeedTextBox), Field("Passate", MainJobPassesTextBox)),
                Row(Caption(AddLayerButton, "Nuovo layer"), Caption(DuplicateLayerButton, "Duplica layer"), Caption(DeleteLayerButton, "Elimina layer"), Caption(ShowAllLayersButton, "Mostra tutti")),
                Row(SelectedLayerNameTextBlock, Caption(MaterialLibraryQuickButton, "Materiali")),
                LayerRowsPanel,
                MachineConnectionStatusHost,
                MainJobPhaseTextBlock, MainJobProgressBar, MainJobTimeTextBlock,
                MainJobTabs);
            // The stack scrolls vertically inside RightSidebarContentBorder, which is placed in
            // the sidebar shell below.
            RightDockModulesScrollViewer.Content = RightSidebarRootStackPanel;
            RightDockModulesScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            RightSidebarContentBorder.Child = RightDockModulesScrollViewer;
            // In the help panel, a close row with the breadcrumb, the title and a search row are
            // docked to the top in that order. The two navigation buttons go to the bottom, and
            // the content scroller, added last, fills the middle.
            ContextualHelpPanel.Child = Add(new DockPanel { Margin = new Thickness(8) },
                Docked(Add(new DockPanel(), Docked(Btn("Chiudi", CloseContextualHelpPanel_Click), Dock.Right), ContextualHelpBreadcrumbTextBlock), Dock.Top),
                Docked(ContextualHelpTitleTextBlock, Dock.Top),
                Docked(Add(new DockPanel(), Docked(Btn("Cerca", SearchContextualHelp_Click), Dock.Right), ContextualHelpSearchTextBox), Dock.Top),
                Docked(Row(Btn("Apri guida", OpenFullGuideFromContext_Click), Btn("Seleziona altro", SelectAnotherContextualHelpTarget_Click)), Dock.Bottom),
                new ScrollViewer { Content = ContextualHelpContentPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            // The help panel starts collapsed.
            ContextualHelpPanel.Visibility = Visibility.Collapsed;
            // Column 0 has the fixed collapsed width and holds the toggle; column 1 takes the
            // remaining width for the content.
            RightSidebarShell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CollapsedRightSidebarWidth) });
            RightSidebarShell.ColumnDefinitions.Add(new ColumnDefinition());
            // The toggle keeps the default column 0. The content border and the help panel both go
            // in column 1, and the help panel, added later, draws over the content when it is
            // visible.
            Add(RightSidebarShell, RightSidebarToggleButton,
                Cell(Themed(RightSidebarContentBorder, "PanelBackgroundBrush"), 0, 1), Cell(Themed(ContextualHelpPanel, "ContextHelpPanelBackgroundBrush"), 0, 1));

            // The Auto side columns size to the left dock and the right shell. The middle column,
            // star-sized by default, gives the centre grid the rest of the width.
            LeftDockColumnDefinition.Width = GridLength.Auto;
            RightSidebarColumnDefinition.Width = GridLength.Auto;
            // The left scroller stays in the default column 0, the centre goes in column 1, and
            // the right shell in column 2.
            var mainGrid = Add(new Grid(), LeftDockModulesScrollViewer, Cell(centerGrid, 0, 1), Cell(RightSidebarShell, 0, 2));
            mainGrid.ColumnDefinitions.Add(LeftDockColumnDefinition);
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition());
            mainGrid.ColumnDefinitions.Add(RightSidebarColumnDefinition);

            // The last child fills what the bars leave.
            Add(RootDockPanel,
                Docked(chromeBar, Dock.Top), Docked(toolbar, Dock.Top),
                Docked(TransformPropertiesTopBar, Dock.Top), Docked(statusBar, Dock.Bottom),
                MaterialsPopup, mainGrid);

            // As x:Name did: each control InitializeComponent assigned to a field carries the
            // field's name, by which contextual help looks up its topic.
            foreach (FieldInfo field in typeof(MainWindow).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Fields holding null, or anything that is not one of the two element kinds below,
                // match no case and are skipped. DeclaredOnly keeps inherited Window fields out of
                // the list.
                switch (field.GetValue(this))
                {
                    // Both cases do the same thing. FrameworkElement and FrameworkContentElement
                    // each declare their own Name, so a single case cannot cover both.
                    case FrameworkElement element:
                        element.Name = field.Name;
                        break;
                    // This case covers content elements held in fields, which are not
                    // FrameworkElements.
                    case FrameworkContentElement element:
                        element.Name = field.Name;
                        break;
                }
            }
        }

        /// <summary>
        /// The font list's template: the selected name on a toggle, and a drop-down with the
        /// search box and the list, under the part names EnsureFontFamilyPopupParts looks up.
        /// </summary>
        private static ControlTemplate CreateFontFamilyComboBoxTemplate()
        {
            // One two-way binding to the ComboBox's IsDropDownOpen drives both the toggle and the
            // popup. Checking the toggle opens the list, and anything that closes the drop-down
            // unchecks the toggle.
            var dropDownBinding = new Binding(nameof(ComboBox.IsDropDownOpen)) { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay };
            // A FrameworkElementFactory tree is instantiated anew for each ComboBox that uses the
            // template.
            var toggle = new FrameworkElementFactory(typeof(ToggleButton));
            toggle.SetBinding(ToggleButton.IsCheckedProperty, dropDownBinding);
            // The toggle shows SelectionBoxItem, the ComboBox's display form of the selected item.
            toggle.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ComboBox.SelectionBoxItem)) { RelativeSource = RelativeSource.TemplatedParent });
            toggle.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
            // Names given to the factories become template part names, which can be looked up on
            // the applied template.
            var search = new FrameworkElementFactory(typeof(TextBox), "FontSearchTextBox");
            search.SetValue(DockPanel.DockProperty, Dock.Top);
            var list = new FrameworkElementFactory(typeof(ScrollViewer), "FontListScrollViewer");
            // The literal must be a double because MaxHeight is a double property;
            // FrameworkElementFactory.SetValue rejects a value of the wrong type.
            list.SetValue(FrameworkElement.MaxHeightProperty, 320d);
            // The ItemsPresenter is where the ComboBox places its items. Inside the scroller,
            // lists taller than 320 units scroll.
            list.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            var popupContent = new FrameworkElementFactory(typeof(DockPanel));
            // The search box, docked top, comes first; the list scroller, added last, fills the
            // rest of the DockPanel.
            popupContent.AppendChild(search);
            popupContent.AppendChild(list);
            var popupRoot = new FrameworkElementFactory(typeof(Border), "FontPopupRoot");
            // Resource references keep the drop-down in step with the theme brushes.
            popupRoot.SetResourceReference(Border.BackgroundProperty, "InputBackgroundBrush");
            popupRoot.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            popupRoot.SetResourceReference(Border.BorderBrushProperty, "InputBorderBrush");
            // MinWidth tracks the ComboBox's ActualWidth, so the drop-down is never narrower than
            // the box itself.
            popupRoot.SetBinding(FrameworkElement.MinWidthProperty, new Binding(nameof(FrameworkElement.ActualWidth)) { RelativeSource = RelativeSource.TemplatedParent });
            popupRoot.AppendChild(popupContent);
            // PART_Popup is the part name a ComboBox looks for in its template to find its
            // drop-down.
            var popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
            popup.SetBinding(Popup.IsOpenProperty, dropDownBinding);
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.AppendChild(popupRoot);
            // The toggle and the popup share the Grid's single cell. The popup takes no layout
            // space, so the toggle alone fills the box.
            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(toggle);
            root.AppendChild(popup);
            // The template targets ComboBox, so the TemplatedParent bindings above resolve against
            // the ComboBox's properties.
            return new ControlTemplate(typeof(ComboBox)) { VisualTree = root };
        }

        /// <summary>
        /// Adds each item in the order given and returns the same control, so calls can be nested.
        /// An existing object[] passed as items supplies its elements. A UIElement item that
        /// already has a parent cannot be added again.
        /// </summary>
        private static T Fill<T>(T control, params object[] items) where T : ItemsControl
        {
            foreach (object item in items)
            {
                control.Items.Add(item);
            }

            return control;
        }

        /// <summary>
        /// Sets the caption, then lets Fill append any children after those already present, and
        /// returns the item it was given.
        /// </summary>
        private static MenuItem Header(MenuItem item, string header, params object[] items)
        {
            item.Header = header;
            return Fill(item, items);
        }

        /// <summary>
        /// A new submenu item, used for entries that no field refers to.
        /// </summary>
        private static MenuItem Sub(string header, params object[] items) => Header(new MenuItem(), header, items);

        /// <summary>
        /// CreateMenuItem receives the click handler; Header then sets the caption and adds no
        /// children.
        /// </summary>
        private static MenuItem Cmd(string header, RoutedEventHandler click) => Header(CreateMenuItem(click), header);

        /// <summary>
        /// Sets Content to the given caption and returns the same control, so it can sit inline in
        /// a parent's child list.
        /// </summary>
        private static T Caption<T>(T control, object content) where T : ContentControl
        {
            control.Content = content;
            return control;
        }

        /// <summary>
        /// Builds a new button with its handler and caption, for buttons that are not held in
        /// fields.
        /// </summary>
        private static Button Btn(string caption, RoutedEventHandler click) => Caption(CreateButton(click), caption);

        /// <summary>
        /// Tag holds the value the code reads; Content is only the caption.
        /// </summary>
        private static ComboBoxItem Choice(string caption, string tag) => new() { Content = caption, Tag = tag };

        /// <summary>
        /// Children are added in order. For StackPanel, WrapPanel and DockPanel this is the layout
        /// order, and within a shared Grid cell it is the drawing order.
        /// </summary>
        private static T Add<T>(T panel, params UIElement[] children) where T : Panel
        {
            foreach (UIElement child in children)
            {
                panel.Children.Add(child);
            }

            return panel;
        }

        /// <summary>
        /// A row that wraps where its panel is narrower than it, as in the right sidebar.
        /// </summary>
        private static WrapPanel Row(params UIElement[] children) => Add(new WrapPanel { Margin = new Thickness(0, 2, 0, 2) }, children);

        /// <summary>
        /// A StackPanel stacks children vertically, its default orientation.
        /// </summary>
        private static StackPanel Column(params UIElement[] children) => Add(new StackPanel(), children);

        /// <summary>
        /// The default minimum width is 52. Centring vertically lines an input up with a label
        /// beside it in a Row.
        /// </summary>
        private static T Sized<T>(T input, double minWidth = 52) where T : FrameworkElement
        {
            input.MinWidth = minWidth;
            input.VerticalAlignment = VerticalAlignment.Center;
            return input;
        }

        /// <summary>
        /// The label gets 4 units of margin on the left and 3 on the right. Sized gives the input
        /// its 52-unit minimum, which a later MinWidth assignment can replace.
        /// </summary>
        private static WrapPanel Field(string label, FrameworkElement input) =>
            Row(new TextBlock { Text = label, Margin = new Thickness(4, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center }, Sized(input));

        /// <summary>
        /// Makes the log read-only and 120 units tall, wraps long lines, and scrolls vertically
        /// only when needed.
        /// </summary>
        private static TextBox Log(TextBox log)
        {
            log.IsReadOnly = true;
            log.Height = 120;
            log.TextWrapping = TextWrapping.Wrap;
            log.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            return log;
        }

        /// <summary>
        /// Sets the attached Dock value, which only a DockPanel parent reads.
        /// </summary>
        private static T Docked<T>(T element, Dock dock) where T : UIElement
        {
            DockPanel.SetDock(element, dock);
            return element;
        }

        /// <summary>
        /// Row and column are attached values read by a parent Grid; an element never given them
        /// sits in row 0, column 0.
        /// </summary>
        private static T Cell<T>(T element, int row, int column) where T : UIElement
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            return element;
        }

        /// <summary>
        /// The alignment pins an overlay to a side or corner of its Grid cell, and the 8-unit
        /// margin keeps it off the edge.
        /// </summary>
        private static T Place<T>(T element, HorizontalAlignment horizontal, VerticalAlignment vertical) where T : FrameworkElement
        {
            element.HorizontalAlignment = horizontal;
            element.VerticalAlignment = vertical;
            element.Margin = new Thickness(8);
            return element;
        }

        /// <summary>
        /// The background is a dynamic resource reference, so replacing the brush behind the key
        /// recolours the element.
        /// </summary>
        private static T Themed<T>(T element, string backgroundKey) where T : FrameworkElement
        {
            // Border, Panel and Control share one Background property.
            element.SetResourceReference(Panel.BackgroundProperty, backgroundKey);
            return element;
        }

        /// <summary>
        /// Puts the text inside the badge with 6 by 2 padding and a 4-unit gap on each side,
        /// centred vertically in the badge row.
        /// </summary>
        private static Border Badge(Border badge, TextBlock text, string backgroundKey)
        {
            badge.Child = text;
            badge.Padding = new Thickness(6, 2, 6, 2);
            badge.Margin = new Thickness(4, 0, 4, 0);
            badge.VerticalAlignment = VerticalAlignment.Center;
            return Themed(badge, backgroundKey);
        }

        /// <summary>
        /// Each call makes a new one-unit grey Border, because one separator element can have only
        /// one parent.
        /// </summary>
        private static Border ToolbarSeparator() => new() { Width = 1, Margin = new Thickness(6, 4, 6, 4), Background = System.Windows.Media.Brushes.Gray };

        /// <summary>
        /// A fixed 12 by 26 grip with a SizeAll cursor and 6 units of space before the module
        /// content. The brush key fills it with the dock button border colour.
        /// </summary>
        private static Border Handle(Border handle)
        {
            handle.Width = 12;
            handle.Height = 26;
            handle.Margin = new Thickness(0, 0, 6, 0);
            handle.Cursor = Cursors.SizeAll;
            return Themed(handle, "DockToolButtonBorderBrush");
        }

        /// <summary>
        /// The horizontal scroll bar appears only when the content is wider than the viewer.
        /// </summary>
        private static ScrollViewer HorizontalScroll(ScrollViewer viewer, UIElement content)
        {
            viewer.Content = content;
            viewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Disabling vertical scrolling makes the content fit the viewer's height instead of
            // growing past it.
            viewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            return viewer;
        }

        /// <summary>
        /// Rows and columns fill left to right, top to bottom; a null leaves its cell empty.
        /// </summary>
        private static Grid Grid3x3(Grid grid, params UIElement?[] cells)
        {
            // Three Auto rows and three Auto columns, each sized to its largest cell.
            for (int index = 0; index < 3; index++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }

            // Each cell index maps to row index / 3 and column index % 3; index 5, for example,
            // goes to row 1, column 2. A cell past the ninth would get a row number beyond the
            // last definition.
            for (int index = 0; index < cells.Length; index++)
            {
                // The pattern match skips nulls, which leaves those cells empty.
                if (cells[index] is UIElement cell)
                {
                    grid.Children.Add(Cell(cell, index / 3, index % 3));
                }
            }

            return grid;
        }

        /// <summary>
        /// The nine anchor toggles, top-left to bottom-right, each showing the corner it stands for
        /// and tagged with its name, which the click handlers parse as a LaserJobStartAnchor or a
        /// NumericTransformAnchor (both list the same names in this order).
        /// </summary>
        private static Grid Anchors(Grid grid, params ToggleButton[] anchors)
        {
            // The glyphs follow the same top-left to bottom-right order; more than nine toggles
            // would index past this table.
            string[] glyphs = { "↖", "↑", "↗", "←", "●", "→", "↙", "↓", "↘" };
            for (int index = 0; index < anchors.Length; index++)
            {
                anchors[index].Content = glyphs[index];
                // Index 4, the centre, gets the ● glyph and the name of enum member 4 in its Tag,
                // and Grid3x3 places it at row 1, column 1.
                anchors[index].Tag = ((LaserJobStartAnchor)index).ToString();
            }

            return Grid3x3(grid, anchors);
        }

        /// <summary>
        /// Sets the popup's target, placement and framed content. IsOpen is not set here.
        /// </summary>
        private static void Flyout(Popup popup, UIElement target, PlacementMode placement, UIElement content)
        {
            popup.PlacementTarget = target;
            popup.Placement = placement;
            // With StaysOpen false, the popup closes when a click lands outside it.
            popup.StaysOpen = false;
            // The content sits in a themed frame with 8-unit padding and a one-unit border in the
            // strong border brush.
            var frame = Themed(new Border { Padding = new Thickness(8), BorderThickness = new Thickness(1), Child = content }, "PanelBackgroundBrush");
            frame.SetResourceReference(Border.BorderBrushProperty, "StrongBorderBrush");
            popup.Child = frame;
        }
    }
}
