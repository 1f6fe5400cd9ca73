/*
 * Shows the release history in a window: a list of versions on one side and the selected version's
 * details and rendered notes on the other. The constructor stores the document, normalizes the
 * installed version, applies the optional light palette and fills the list. Choosing a list item
 * drives the detail pane through the selection handler. The window closes from its button or the
 * Escape key.
 */
using System.Linq;
using System.Windows.Media;

namespace Mitania;

public partial class PatchNotesWindow
{
    private readonly ReleaseHistoryDocument _document;
    private readonly string _installedVersion;
    private readonly bool _isLightTheme;

    internal PatchNotesWindow(ReleaseHistoryDocument document, string installedVersion, bool isLightTheme)
    {
        // InitializeComponent must run first so the named controls and the Resources dictionary
        // exist before the theme and list are set.
        InitializeComponent();
        _document = document;
        // Normalized with the catalog's rule so the header text matches the form used for each
        // entry's IsInstalled flag.
        _installedVersion = PatchNotesCatalog.NormalizeVersion(installedVersion);
        _isLightTheme = isLightTheme;
        ApplyWindowTheme(isLightTheme);
        PopulateHistory();
    }

    private void PopulateHistory()
    {
        InstalledVersionTextBlock.Text = Loc.F("Direct.002", $"Versione installata: {_installedVersion}");
        AvailabilityTextBlock.Text = _document.StatusMessage;
        VersionsListBox.ItemsSource = _document.Releases;
        // Preselects the installed release, or else the first one, which is the newest when the
        // list came through NormalizeEntries. Setting SelectedItem raises SelectionChanged, which
        // fills the detail pane.
        VersionsListBox.SelectedItem = _document.Releases.FirstOrDefault(entry => entry.IsInstalled) ?? _document.Releases.FirstOrDefault();
    }

    private void VersionsListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // When the selection is cleared or not an entry, the pane is emptied so stale notes are
        // not left showing.
        if (VersionsListBox.SelectedItem is not ReleaseHistoryEntry entry)
        {
            SelectedVersionTextBlock.Text = Loc.T("Nessuna versione selezionata");
            SelectedPublishedTextBlock.Text = string.Empty;
            SelectedNotesPanel.Children.Clear();
            return;
        }

        SelectedVersionTextBlock.Text = entry.IsInstalled
            ? "Versione " + entry.Version + "  •  installata"
            : "Versione " + entry.Version;
        // PublishedDisplay is used only when the raw date string is non-blank.
        SelectedPublishedTextBlock.Text = string.IsNullOrWhiteSpace(entry.PublishedUtc)
            ? "Data di pubblicazione non disponibile"
            : "Pubblicata il " + entry.PublishedDisplay;
        RenderReleaseNotes(entry);
    }

    private void RenderReleaseNotes(ReleaseHistoryEntry entry)
    {
        ReleaseNotesRichRenderer.RenderIntoPanel(SelectedNotesPanel, entry.Content, entry.Notes, _isLightTheme);
    }

    private void ApplyWindowTheme(bool isLightTheme)
    {
        // The dark palette defined with the window is kept as is; only the light theme replaces
        // brushes.
        if (!isLightTheme)
            return;

        // Override locale: nessuna rivisitazione delle altre finestre.
        SetBrush("PatchNotesWindowBackgroundBrush", 244, 247, 250);
        SetBrush("PatchNotesHeaderBackgroundBrush", 255, 255, 255);
        SetBrush("PatchNotesPanelBackgroundBrush", 255, 255, 255);
        SetBrush("PatchNotesPrimaryTextBrush", 28, 38, 50);
        SetBrush("PatchNotesMutedTextBrush", 83, 99, 117);
        SetBrush("PatchNotesBorderBrush", 190, 202, 216);
        SetBrush("PatchNotesAccentBrush", 42, 132, 192);
        SetBrush("PatchNotesButtonBackgroundBrush", 226, 233, 241);
        SetBrush("PatchNotesButtonHoverBrush", 211, 224, 237);
        SetBrush("PatchNotesSelectionBrush", 219, 235, 247);
    }

    private void SetBrush(string key, byte red, byte green, byte blue)
    {
        // Replacing the entry under an existing key affects only this window's resource
        // dictionary.
        Resources[key] = new SolidColorBrush(Color.FromRgb(red, green, blue));
    }

    private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    private void PatchNotesWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // PreviewKeyDown tunnels, so Escape is caught before any focused child sees it. Marking it
        // handled stops further processing.
        if (e.Key != System.Windows.Input.Key.Escape)
            return;

        e.Handled = true;
        Close();
    }
}
