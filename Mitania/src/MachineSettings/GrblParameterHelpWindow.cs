/*
 * Builds a modal window that explains one controller setting. It shows a header with the setting's
 * code and name, the description, and then either the current value or a notice that the firmware
 * did not report it. Below that come up to six titled help sections taken from the catalog entry,
 * followed by a Close button. The text stack sits in a scrolling row above a fixed button row, so
 * long help scrolls while Close stays in view. AddSection appends to the shared _body panel, so it
 * can run only after _body has been created in the constructor.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mitania.MachineSettings;

/// <summary>
/// Modal explanation of one controller setting, built from GrblParameterHelpCatalog; a null current
/// value means the firmware did not report the setting.
/// </summary>
internal sealed class GrblParameterHelpWindow : Window
{
    private readonly GrblSettingsPalette _palette;
    private readonly StackPanel _body;

    public GrblParameterHelpWindow(GrblParameterDefinition definition, GrblSettingsPalette palette, double? currentValue)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // The palette is also kept in a field because AddSection is a separate method and styles
        // its section titles and text with it.
        _palette = palette ?? throw new ArgumentNullException(nameof(palette));
        var help = GrblParameterHelpCatalog.Get(definition);

        Title = definition.Code + " · " + definition.Name;
        Width = 640;
        Height = 620;
        MinWidth = 420;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = palette.WindowBackground;

        var root = new Grid { Margin = new Thickness(18) };
        // Row 0 takes all the height that is left, for the scrolling body, and row 1 sizes itself
        // to the Close button.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Content = root;

        _body = new StackPanel();
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _body
        };
        root.Children.Add(scroller);

        _body.Children.Add(new TextBlock
        {
            Text = definition.Code + "  " + definition.Name,
            Foreground = palette.PrimaryText,
            FontWeight = FontWeights.SemiBold,
            FontSize = 17,
            TextWrapping = TextWrapping.Wrap
        });
        _body.Children.Add(new TextBlock
        {
            Text = definition.Description,
            Foreground = palette.SecondaryText,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        _body.Children.Add(new TextBlock
        {
            Text = currentValue.HasValue
                ? Loc.T("Valore attuale: ") + currentValue.Value.ToString("0.######", CultureInfo.CurrentCulture) + " " + definition.Unit
                : Loc.T("Non rilevato dal firmware"),
            Foreground = palette.Accent,
            FontFamily = new FontFamily("Consolas"),
            Margin = new Thickness(0, 8, 0, 4)
        });

        // The titles are passed untranslated, and AddSection localizes them. The order of these
        // calls is the order on screen.
        AddSection("A cosa serve", help.Purpose);
        AddSection("Valore più alto o attivo", help.HigherOrEnabledEffect);
        AddSection("Valore più basso o disattivo", help.LowerOrDisabledEffect);
        AddSection("Rischi", help.Risks);
        AddSection("Procedura sicura", help.SafeProcedure);
        AddSection("Note tecniche", help.TechnicalNotes);

        var closeButton = GrblSettingsButtonFactory.Create(
            "Chiudi",
            110,
            34,
            new Thickness(12, 4, 12, 4),
            new Thickness(0, 14, 0, 0),
            palette,
            primary: true);
        closeButton.HorizontalAlignment = HorizontalAlignment.Right;
        // IsCancel makes the Escape key press this button, so Escape closes the window too.
        closeButton.IsCancel = true;
        closeButton.Click += (_, _) => Close();
        // The button goes in row 1, outside the scroller, so it does not scroll away with the
        // text.
        Grid.SetRow(closeButton, 1);
        root.Children.Add(closeButton);
    }

    /// <summary>
    /// Sections left empty by the help catalog are skipped.
    /// </summary>
    private void AddSection(string title, string text)
    {
        // Whitespace-only text also counts as empty, so no title is ever shown without text under
        // it.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        _body.Children.Add(new TextBlock
        {
            Text = Loc.T(title),
            Foreground = _palette.PrimaryText,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 3)
        });
        _body.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = _palette.SecondaryText,
            TextWrapping = TextWrapping.Wrap
        });
    }
}
