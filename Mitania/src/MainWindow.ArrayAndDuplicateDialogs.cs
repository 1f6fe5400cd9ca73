/*
 * Builds the modal dialogs that collect parameters for area fills, circular and linear arrays and
 * single offset duplicates, and turns the typed values into checked request objects. The click
 * handlers check the current selection, open a dialog and pass any non-null request on to the
 * matching creation method; a null request means the user cancelled, and only a status message is
 * shown. Each dialog is a code-built Grid with help text, numeric rows, a fixed spacer row and
 * right-aligned Cancel and Create buttons. The Create handler parses the fields and keeps the
 * dialog open with a warning box on bad input. When the input is valid, it stores the request in a
 * captured local and closes the window. The static TryParse methods only check ranges and return
 * false with a message, so they can be tested without a window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Mitania.Localization;
using MessageBox = Mitania.Localization.LocalizedMessageBox;
using Orientation = System.Windows.Controls.Orientation;

namespace Mitania;

public partial class MainWindow : Window, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Plain area fill: the area is the bounds of the whole selection and the copies are made from
    /// the selection itself. Each early exit only sets a status message and creates nothing: an
    /// empty selection, bounds with no valid size, or a cancelled dialog.
    /// </summary>
    private void OpenArrayFillAreaDialog_Click(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
        if (selected.Count == 0)
        {
            UpdateStatus("Seleziona almeno un oggetto per riempire l'area con copie.");
            return;
        }

        // A non-empty selection can still report Rect.Empty, so the bounds are checked on their
        // own before any dialog opens.
        Rect areaBounds = GetSelectionBounds();
        if (areaBounds.IsEmpty)
        {
            UpdateStatus("La selezione non ha dimensioni valide per riempire l'area.");
            return;
        }

        // A null help text makes the dialog fall back to its default explanation of the plain
        // fill.
        ArrayFillAreaRequest? request = ShowArrayFillAreaDialog("Riempi area", null);
        if (request == null)
        {
            UpdateStatus("Riempimento area annullato.");
            return;
        }

        CreateArrayFillArea(selected, areaBounds, request);
    }

    /// <summary>
    /// Guided fill: one selected item serves as the area and stays in place, and the rest are
    /// copied inside it. At least two items are needed because one is used up as the guide.
    /// </summary>
    private void OpenArrayFillGuideAreaDialog_Click(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
        if (selected.Count < 2)
        {
            UpdateStatus("Seleziona almeno un oggetto da copiare e un rettangolo/oggetto area guida.");
            return;
        }

        // GetFillGuideAreaItem chooses the guide. The filter drops entries by reference, so any
        // entry that is that same instance is removed, and the count check below catches a
        // selection where nothing else remains.
        WorkspaceItem guideItem = GetFillGuideAreaItem(selected);
        List<WorkspaceItem> arrayItems = selected.Where(item => !ReferenceEquals(item, guideItem)).ToList();
        if (arrayItems.Count == 0)
        {
            UpdateStatus("Riempi area guidata annullato: manca l'oggetto da copiare.");
            return;
        }

        // Two separate rectangles are used: the guide's own bounds give the region to fill, and
        // the combined bounds of the items to copy give what is repeated. If either one is empty,
        // the command aborts.
        Rect areaBounds = GetItemBounds(guideItem);
        Rect itemsBounds = GetArrayItemsBounds(arrayItems);
        if (areaBounds.IsEmpty || itemsBounds.IsEmpty)
        {
            UpdateStatus("Riempi area guidata annullato: area o oggetti non validi.");
            return;
        }

        // The title and help text are passed untranslated, because ShowArrayFillAreaDialog runs
        // both through Loc.T itself.
        ArrayFillAreaRequest? request = ShowArrayFillAreaDialog(
            "Riempi area guida",
            "Duplica gli oggetti selezionati dentro l'area dell'oggetto più grande selezionato. L'area guida resta al suo posto e non viene copiata.");
        if (request == null)
        {
            UpdateStatus("Riempi area guidata annullato.");
            return;
        }

        CreateArrayFillGuideArea(arrayItems, itemsBounds, guideItem, areaBounds, request);
    }

    /// <summary>
    /// Returns null on cancel. When BuildCircularArrayGuideContext finds a guide, that context
    /// supplies the radius and start angle defaults and enables the pivot option. Without a guide,
    /// the defaults come from the selection bounds instead.
    /// </summary>
    private ArrayCircularRequest? ShowArrayCircularDialog(IReadOnlyList<WorkspaceItem> selected, Rect selectionBounds)
    {
        CircularArrayGuideContext? guideContext = BuildCircularArrayGuideContext(selected);
        // Fallback radius is the larger side of the selection plus 10, and never below 10. For
        // example, a 30×50 selection gives 60, and 0×0 bounds give 10.
        double defaultRadius = guideContext?.SuggestedRadius ?? Math.Max(10.0, Math.Max(selectionBounds.Width, selectionBounds.Height) + 10.0);
        double defaultStartAngle = guideContext?.SuggestedStartAngleDegrees ?? -90.0;
        // MaxHeight keeps 80 units clear of the work area height but never drops below 410: a
        // 1040-high work area gives 960, and a 400-high one gives 410. If a theme resource is
        // missing, a fixed dark background and white text are used instead.
        Window dialog = new Window
        {
            Title = Loc.T("Array circolare"),
            Owner = this,
            Width = 430.0,
            MinWidth = 390.0,
            SizeToContent = SizeToContent.Height,
            MaxHeight = Math.Max(410.0, SystemParameters.WorkArea.Height - 80.0),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = TryFindResource("PanelBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(32, 34, 38)),
            Foreground = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.White
        };

        // Rows are 0 help, 1–4 numeric fields, 5 pivot checkbox, 6 rotate checkbox, 7 a fixed
        // 10-unit spacer and 8 buttons. The row indexes passed below must match this list, so a
        // new field needs a new definition and later indexes shifted.
        Grid root = new Grid { Margin = new Thickness(14.0) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10.0) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118.0) });

        TextBlock helpText = new TextBlock
        {
            Text = guideContext != null
                ? "Crea copie in cerchio. Con piu oggetti selezionati, l'oggetto piu grande puo fare da perno/guida e non viene copiato."
                : "Crea copie attorno al centro della selezione. Se selezioni anche una forma guida piu grande, potrai usarla come perno senza copiarla.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0.0, 0.0, 0.0, 12.0),
            Opacity = 0.88
        };
        Grid.SetRow(helpText, 0);
        Grid.SetColumnSpan(helpText, 2);
        root.Children.Add(helpText);

        // Default values are 8 copies and a full 360 span. Radius and start angle show the
        // defaults computed above, formatted through Fmt.
        TextBox copiesBox = AddProductionFillNumericRow(root, 1, "Copie totali", "8");
        TextBox radiusBox = AddProductionFillNumericRow(root, 2, "Raggio mm", Fmt(defaultRadius));
        TextBox startAngleBox = AddProductionFillNumericRow(root, 3, "Angolo iniziale", Fmt(defaultStartAngle));
        TextBox spanAngleBox = AddProductionFillNumericRow(root, 4, "Angolo totale", "360");

        // Checked and enabled only when a guide context exists. Without one the box is unchecked
        // and cannot be changed, so UseGuidePivot always comes through as false in that case.
        CheckBox useGuidePivotBox = new CheckBox
        {
            Content = guideContext != null
                ? Loc.F("Dynamic.150", $"Usa \"{guideContext.GuideItem.Name}\" come perno/guida (non copiarlo)")
                : "Usa l'oggetto piu grande come perno/guida",
            IsChecked = guideContext != null,
            IsEnabled = guideContext != null,
            Margin = new Thickness(0.0, 4.0, 0.0, 4.0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = guideContext != null
                ? "Il raggio e l'angolo iniziale sono precompilati dalla posizione reale degli oggetti selezionati."
                : "Seleziona almeno due oggetti: una forma guida grande e l'oggetto da ripetere attorno."
        };
        Grid.SetRow(useGuidePivotBox, 5);
        Grid.SetColumnSpan(useGuidePivotBox, 2);
        root.Children.Add(useGuidePivotBox);

        // Rotation is off unless the user ticks it. The value is read only when Create is clicked.
        CheckBox rotateCopiesBox = new CheckBox
        {
            Content = Loc.T("Ruota copie lungo il cerchio"),
            IsChecked = false,
            Margin = new Thickness(0.0, 4.0, 0.0, 8.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(rotateCopiesBox, 6);
        Grid.SetColumnSpan(rotateCopiesBox, 2);
        root.Children.Add(rotateCopiesBox);

        StackPanel buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0.0, 14.0, 0.0, 0.0)
        };
        // IsCancel lets Escape or the Cancel button close the window with no handler. IsDefault
        // makes Enter raise the Create click.
        Button cancelButton = new Button { Content = Loc.T("Annulla"), MinWidth = 82.0, Margin = new Thickness(0.0, 0.0, 8.0, 0.0), Padding = new Thickness(8.0, 4.0, 8.0, 4.0), IsCancel = true };
        Button createButton = new Button { Content = Loc.T("Crea array"), MinWidth = 96.0, Padding = new Thickness(8.0, 4.0, 8.0, 4.0), IsDefault = true };
        buttonsPanel.Children.Add(cancelButton);
        buttonsPanel.Children.Add(createButton);
        Grid.SetRow(buttonsPanel, 8);
        Grid.SetColumnSpan(buttonsPanel, 2);
        root.Children.Add(buttonsPanel);

        // Captured by the Create handler and set only after parsing succeeds. The return also
        // requires ShowDialog to report true, so closing the window any other way yields null.
        ArrayCircularRequest? result = null;
        createButton.Click += delegate
        {
            // Comparing with true turns the nullable IsChecked into a plain bool, so an
            // indeterminate or null state counts as false.
            if (!TryParseArrayCircularValues(copiesBox.Text, radiusBox.Text, startAngleBox.Text, spanAngleBox.Text, rotateCopiesBox.IsChecked == true, useGuidePivotBox.IsChecked == true, out ArrayCircularRequest? request, out string validationMessage))
            {
                // Returning without setting DialogResult keeps the dialog open with the user's
                // text intact so it can be corrected.
                MessageBox.Show(dialog, validationMessage, "Array circolare", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            result = request;
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            dialog.DialogResult = true;
        };

        dialog.Content = root;
        bool? dialogResult = dialog.ShowDialog();
        return dialogResult == true ? result : null;
    }

    /// <summary>
    /// Single copy moved by a fixed offset. It follows the same layout and result pattern as the
    /// circular dialog, with two offset rows, a 10-unit spacer at row 3 and buttons at row 4. The
    /// defaults of 10 and 0 give a copy 10 mm along X only.
    /// </summary>
    private DuplicateOffsetRequest? ShowDuplicateOffsetDialog()
    {
        // The MaxHeight floor here is 320, using the same work area minus 80 rule as the circular
        // dialog.
        Window dialog = new Window
        {
            Title = Loc.T("Duplica con offset"),
            Owner = this,
            Width = 390.0,
            MinWidth = 360.0,
            SizeToContent = SizeToContent.Height,
            MaxHeight = Math.Max(320.0, SystemParameters.WorkArea.Height - 80.0),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = TryFindResource("PanelBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(32, 34, 38)),
            Foreground = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.White
        };

        Grid root = new Grid { Margin = new Thickness(14.0) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10.0) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118.0) });

        TextBlock helpText = new TextBlock
        {
            Text = Loc.T("Crea una copia della selezione spostandola di una distanza precisa. Usa valori negativi per copiare verso sinistra o verso l'alto."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0.0, 0.0, 0.0, 12.0),
            Opacity = 0.88
        };
        Grid.SetRow(helpText, 0);
        Grid.SetColumnSpan(helpText, 2);
        root.Children.Add(helpText);

        TextBox offsetXBox = AddProductionFillNumericRow(root, 1, "Offset X mm", "10");
        TextBox offsetYBox = AddProductionFillNumericRow(root, 2, "Offset Y mm", "0");

        StackPanel buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0.0, 14.0, 0.0, 0.0)
        };
        Button cancelButton = new Button { Content = Loc.T("Annulla"), MinWidth = 82.0, Margin = new Thickness(0.0, 0.0, 8.0, 0.0), Padding = new Thickness(8.0, 4.0, 8.0, 4.0), IsCancel = true };
        Button createButton = new Button { Content = Loc.T("Duplica"), MinWidth = 96.0, Padding = new Thickness(8.0, 4.0, 8.0, 4.0), IsDefault = true };
        buttonsPanel.Children.Add(cancelButton);
        buttonsPanel.Children.Add(createButton);
        Grid.SetRow(buttonsPanel, 4);
        Grid.SetColumnSpan(buttonsPanel, 2);
        root.Children.Add(buttonsPanel);

        DuplicateOffsetRequest? result = null;
        createButton.Click += delegate
        {
            if (!TryParseDuplicateOffsetValues(offsetXBox.Text, offsetYBox.Text, out DuplicateOffsetRequest? request, out string validationMessage))
            {
                MessageBox.Show(dialog, validationMessage, "Duplica con offset", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            result = request;
            dialog.DialogResult = true;
        };

        dialog.Content = root;
        bool? dialogResult = dialog.ShowDialog();
        return dialogResult == true ? result : null;
    }

    /// <summary>
    /// Linear array of a total copy count with a per-step X and Y distance. The defaults are 3
    /// copies, 4 mm on X and 0 on Y. Rows are 0 help, 1–3 fields, 4 spacer and 5 buttons.
    /// </summary>
    private ArrayLinearRequest? ShowArrayLinearDialog()
    {
        // The MaxHeight floor is 340, using the same work area minus 80 rule.
        Window dialog = new Window
        {
            Title = Loc.T("Array lineare"),
            Owner = this,
            Width = 390.0,
            MinWidth = 360.0,
            SizeToContent = SizeToContent.Height,
            MaxHeight = Math.Max(340.0, SystemParameters.WorkArea.Height - 80.0),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = TryFindResource("PanelBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(32, 34, 38)),
            Foreground = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.White
        };

        Grid root = new Grid { Margin = new Thickness(14.0) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10.0) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118.0) });

        TextBlock helpText = new TextBlock
        {
            Text = Loc.T("Crea copie della selezione in una direzione precisa. Usa X per copie orizzontali, Y per copie verticali, oppure entrambi per diagonale."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0.0, 0.0, 0.0, 12.0),
            Opacity = 0.88
        };
        Grid.SetRow(helpText, 0);
        Grid.SetColumnSpan(helpText, 2);
        root.Children.Add(helpText);

        TextBox copiesBox = AddProductionFillNumericRow(root, 1, "Copie totali", "3");
        TextBox gapXBox = AddProductionFillNumericRow(root, 2, "Distanza X mm", "4");
        TextBox gapYBox = AddProductionFillNumericRow(root, 3, "Distanza Y mm", "0");

        StackPanel buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0.0, 14.0, 0.0, 0.0)
        };
        Button cancelButton = new Button { Content = Loc.T("Annulla"), MinWidth = 82.0, Margin = new Thickness(0.0, 0.0, 8.0, 0.0), Padding = new Thickness(8.0, 4.0, 8.0, 4.0), IsCancel = true };
        Button createButton = new Button { Content = Loc.T("Crea array"), MinWidth = 96.0, Padding = new Thickness(8.0, 4.0, 8.0, 4.0), IsDefault = true };
        buttonsPanel.Children.Add(cancelButton);
        buttonsPanel.Children.Add(createButton);
        Grid.SetRow(buttonsPanel, 5);
        Grid.SetColumnSpan(buttonsPanel, 2);
        root.Children.Add(buttonsPanel);

        ArrayLinearRequest? result = null;
        createButton.Click += delegate
        {
            // All range checks live in TryParseArrayLinearValues, so this handler only chooses
            // between the warning box and closing.
            if (!TryParseArrayLinearValues(copiesBox.Text, gapXBox.Text, gapYBox.Text, out ArrayLinearRequest? request, out string validationMessage))
            {
                MessageBox.Show(dialog, validationMessage, "Array lineare", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            result = request;
            dialog.DialogResult = true;
        };

        dialog.Content = root;
        bool? dialogResult = dialog.ShowDialog();
        return dialogResult == true ? result : null;
    }

    /// <summary>
    /// Modal dialog for the gaps of an area fill. The optional help text explains the guided
    /// variant. Null means the dialog was cancelled.
    /// </summary>
    private ArrayFillAreaRequest? ShowArrayFillAreaDialog(string title, string? helpText)
    {
        // Unlike the other dialogs, no MaxHeight is set, so the window height follows its content
        // alone. The title is localized here so callers can pass the raw text.
        Window dialog = new Window
        {
            Title = Loc.T(title),
            Owner = this,
            Width = 390.0,
            MinWidth = 360.0,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = TryFindResource("PanelBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(32, 34, 38)),
            Foreground = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.White
        };

        Grid root = new Grid { Margin = new Thickness(14.0) };
        // Rows: 0 help, 1–2 gaps, 3 spacer, 4 buttons.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10.0) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118.0) });

        TextBlock help = new TextBlock
        {
            Text = Loc.T(helpText ?? "Riempie l'area della selezione con copie, alla distanza indicata tra una copia e l'altra."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0.0, 0.0, 0.0, 12.0),
            Opacity = 0.88
        };
        Grid.SetRow(help, 0);
        Grid.SetColumnSpan(help, 2);
        root.Children.Add(help);

        // Both gaps default to 4 mm, so leaving the fields unchanged spaces the copies evenly in
        // both directions.
        TextBox gapXBox = AddProductionFillNumericRow(root, 1, "Distanza X mm", "4");
        TextBox gapYBox = AddProductionFillNumericRow(root, 2, "Distanza Y mm", "4");

        StackPanel buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0.0, 14.0, 0.0, 0.0)
        };
        Button cancelButton = new Button { Content = Loc.T("Annulla"), MinWidth = 82.0, Margin = new Thickness(0.0, 0.0, 8.0, 0.0), Padding = new Thickness(8.0, 4.0, 8.0, 4.0), IsCancel = true };
        Button createButton = new Button { Content = Loc.T("Riempi"), MinWidth = 96.0, Padding = new Thickness(8.0, 4.0, 8.0, 4.0), IsDefault = true };
        buttonsPanel.Children.Add(cancelButton);
        buttonsPanel.Children.Add(createButton);
        Grid.SetRow(buttonsPanel, 4);
        Grid.SetColumnSpan(buttonsPanel, 2);
        root.Children.Add(buttonsPanel);

        ArrayFillAreaRequest? result = null;
        createButton.Click += delegate
        {
            // Validation is done inline instead of through a TryParse helper. Both gaps must parse
            // and lie from 0 to 1000 inclusive, so zero is accepted and negative values are
            // rejected. Short-circuiting means gapY is parsed only after gapX passes. For example,
            // "4" and "-1" is rejected, and "0" and "0" is accepted.
            if (!TryEvaluateNumericInput(gapXBox.Text, out double gapX) || gapX < 0 || gapX > 1000 ||
                !TryEvaluateNumericInput(gapYBox.Text, out double gapY) || gapY < 0 || gapY > 1000)
            {
                // The warning uses the caller's title, so it matches whichever fill variant opened
                // the dialog.
                MessageBox.Show(dialog, "Inserisci distanze valide da 0 a 1000 mm.", title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The request holds only the two gaps. The caller supplies the area and the items to
            // copy when it runs the fill.
            result = new ArrayFillAreaRequest { GapX = gapX, GapY = gapY };
            dialog.DialogResult = true;
        };

        dialog.Content = root;
        return dialog.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Copies count the original, so at least 2 are needed for one new copy.
    /// </summary>
    private static bool TryParseArrayLinearValues(string copiesText, string gapXText, string gapYText, out ArrayLinearRequest? request, out string validationMessage)
    {
        // Both outputs are set first, so every false return leaves request null with a message,
        // and the true path leaves the message empty.
        request = null;
        validationMessage = string.Empty;
        // Copies are parsed as a double and must be whole within 1e-6 and lie from 2 to 1000
        // inclusive. "3" passes, "3.5" fails, and "2.0000001" passes and later rounds to 2.
        if (!TryEvaluateNumericInput(copiesText, out double copies) || copies < 2 || copies > 1000 || Math.Abs(copies - Math.Round(copies)) > 0.000001)
        {
            validationMessage = "Inserisci un numero intero di copie totali da 2 a 1000.";
            return false;
        }

        // Either distance may be negative, and each magnitude may be at most 10000. If either text
        // fails to parse, the whole check fails with the same message.
        if (!TryEvaluateNumericInput(gapXText, out double gapX) || !TryEvaluateNumericInput(gapYText, out double gapY) ||
            Math.Abs(gapX) > 10000 || Math.Abs(gapY) > 10000)
        {
            validationMessage = "Inserisci distanze X e Y valide da -10000 a 10000 mm.";
            return false;
        }

        // Distances within 1e-6 of zero count as zero. X 0 with Y 5 passes and gives a vertical
        // run, while both near zero is rejected.
        if (Math.Abs(gapX) < 0.000001 && Math.Abs(gapY) < 0.000001)
        {
            validationMessage = "Almeno una distanza deve essere diversa da zero, altrimenti le copie si sovrappongono.";
            return false;
        }

        // Rounding here is safe because the earlier check already limited copies to a whole number
        // from 2 to 1000.
        request = new ArrayLinearRequest { Copies = (int)Math.Round(copies), GapX = gapX, GapY = gapY };
        return true;
    }

    /// <summary>
    /// The copy rule is the same as for the linear array. The radius must be above 0 and at most
    /// 10000, and the start angle may be up to ±3600 degrees, which is ten full turns. The span
    /// must be non-zero with a magnitude up to 360, and negative spans are accepted. The two flags
    /// are copied into the request unchanged. For example, 8 copies, radius 60, start -90 and span
    /// 360 passes.
    /// </summary>
    private static bool TryParseArrayCircularValues(string copiesText, string radiusText, string startAngleText, string spanAngleText, bool rotateCopies, bool useGuidePivot, out ArrayCircularRequest? request, out string validationMessage)
    {
        request = null;
        validationMessage = string.Empty;
        if (!TryEvaluateNumericInput(copiesText, out double copies) || copies < 2 || copies > 1000 || Math.Abs(copies - Math.Round(copies)) > 0.000001)
        {
            validationMessage = "Inserisci un numero intero di copie totali da 2 a 1000.";
            return false;
        }

        if (!TryEvaluateNumericInput(radiusText, out double radius) || radius <= 0 || radius > 10000)
        {
            validationMessage = "Inserisci un raggio valido maggiore di 0 e fino a 10000 mm.";
            return false;
        }

        if (!TryEvaluateNumericInput(startAngleText, out double startAngle) || Math.Abs(startAngle) > 3600)
        {
            validationMessage = "Inserisci un angolo iniziale valido.";
            return false;
        }

        // The zero test here is exact, so a span such as 0.0000001 passes, unlike the 1e-6
        // tolerance used for linear gaps and offsets.
        if (!TryEvaluateNumericInput(spanAngleText, out double spanAngle) || spanAngle == 0 || Math.Abs(spanAngle) > 360)
        {
            validationMessage = "Inserisci un angolo totale diverso da 0 e compreso tra -360 e 360 gradi.";
            return false;
        }

        request = new ArrayCircularRequest
        {
            Copies = (int)Math.Round(copies),
            Radius = radius,
            StartAngleDegrees = startAngle,
            SpanAngleDegrees = spanAngle,
            RotateCopies = rotateCopies,
            UseGuidePivot = useGuidePivot
        };
        return true;
    }

    /// <summary>
    /// Each offset must parse and have a magnitude of at most 10000, and the two may not both be
    /// within 1e-6 of zero. For example, 0 and -3 passes, and 0 and 0.0000005 is rejected.
    /// </summary>
    private static bool TryParseDuplicateOffsetValues(string offsetXText, string offsetYText, out DuplicateOffsetRequest? request, out string validationMessage)
    {
        request = null;
        validationMessage = string.Empty;
        if (!TryEvaluateNumericInput(offsetXText, out double offsetX) || !TryEvaluateNumericInput(offsetYText, out double offsetY) ||
            Math.Abs(offsetX) > 10000 || Math.Abs(offsetY) > 10000)
        {
            validationMessage = "Inserisci offset X e Y validi da -10000 a 10000 mm.";
            return false;
        }

        // Checked after the range test, so a message about overlap is shown only when both values
        // are otherwise valid.
        if (Math.Abs(offsetX) < 0.000001 && Math.Abs(offsetY) < 0.000001)
        {
            validationMessage = "Almeno un offset deve essere diverso da zero, altrimenti la copia si sovrappone all'originale.";
            return false;
        }

        request = new DuplicateOffsetRequest { OffsetX = offsetX, OffsetY = offsetY };
        return true;
    }
}
