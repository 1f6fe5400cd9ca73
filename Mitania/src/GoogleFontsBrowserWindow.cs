using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mitania;

/// <summary>
/// The Google Fonts browser: the catalogue (GoogleFontsCatalogService) filtered by name, a preview
/// of the selected family from one of its files, and the install of the family into the local font
/// store (GoogleFontsRepositoryService). Each install is reported to the caller by family name.
/// </summary>
internal sealed class GoogleFontsBrowserWindow : Window
{
    private readonly Action<string> _onInstalled;
    /// <summary>
    /// Every request is linked to this source, so closing the window stops the catalogue load, any
    /// preview download and any install in progress.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    private readonly TextBox _searchBox = new() { Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(6, 4, 6, 4) };
    private readonly ListBox _fontsList = new() { DisplayMemberPath = nameof(GoogleFontCatalogItem.Family) };
    private readonly TextBlock _familyText = new() { FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _detailsText = new() { Margin = new Thickness(0, 4, 0, 12), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(166, 178, 190)) };
    private readonly TextBlock _previewText = new() { FontSize = 30, TextWrapping = TextWrapping.Wrap, Text = "Aa Bb Cc 0123456789" };
    private readonly TextBlock _statusText = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(166, 178, 190)) };
    private readonly Button _installButton = new() { Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
    private IReadOnlyList<GoogleFontCatalogItem> _catalog = Array.Empty<GoogleFontCatalogItem>();
    private GoogleFontPackageInfo? _package;
    private CancellationTokenSource? _previewRequest;

    public GoogleFontsBrowserWindow(Window owner, Action<string> onInstalled)
    {
        _onInstalled = onInstalled;
        Owner = owner;
        Title = Loc.T("Google Fonts");
        Width = 860;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Background = new SolidColorBrush(Color.FromRgb(24, 29, 36));
        Foreground = Brushes.White;
        ResponsiveWindowSizing.Attach(this, 640, 460, 10);

        _installButton.Content = Loc.T("Installa font");
        var closeButton = new Button { Content = Loc.T("Chiudi"), Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        closeButton.Click += (_, _) => Close();
        _installButton.Click += async (_, _) => await InstallSelectedAsync();
        _searchBox.TextChanged += (_, _) => ApplyFilter();
        _fontsList.SelectionChanged += async (_, _) => await ShowSelectedAsync();

        var left = new DockPanel { Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(_searchBox, Dock.Top);
        left.Children.Add(_searchBox);
        left.Children.Add(_fontsList);

        var preview = new StackPanel();
        preview.Children.Add(_familyText);
        preview.Children.Add(_detailsText);
        preview.Children.Add(_previewText);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(closeButton, Dock.Right);
        DockPanel.SetDock(_installButton, Dock.Right);
        footer.Children.Add(closeButton);
        footer.Children.Add(_installButton);
        footer.Children.Add(_statusText);

        var root = new Grid { Margin = new Thickness(16) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(preview, 1);
        Grid.SetRow(footer, 1);
        Grid.SetColumnSpan(footer, 2);
        root.Children.Add(left);
        root.Children.Add(preview);
        root.Children.Add(footer);
        Content = root;

        Loaded += async (_, _) => await LoadCatalogAsync();
        // Cancelling here ends the pending awaits with OperationCanceledException, which each
        // handler swallows, so nothing writes to the controls after the window has closed.
        Closed += (_, _) => _closing.Cancel();
    }

    private async Task LoadCatalogAsync()
    {
        _statusText.Text = Loc.T("Caricamento catalogo Google Fonts...");
        try
        {
            // The catalogue is never empty: without network or cache it is the built-in list.
            _catalog = await GoogleFontsCatalogService.GetCatalogAsync(_closing.Token);
            // The filter is applied after loading, so any text typed while the catalogue was
            // downloading takes effect at once.
            ApplyFilter();
            _statusText.Text = Loc.F("{0} famiglie disponibili.", _catalog.Count);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ApplyFilter()
    {
        var search = _searchBox.Text.Trim();
        _fontsList.ItemsSource = search.Length == 0
            ? _catalog
            : _catalog.Where(font => font.Family.Contains(search, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    /// <summary>
    /// Resolves the selected family in the repository and previews it. A newer selection cancels
    /// the previous request, so only the last one updates the pane.
    /// </summary>
    private async Task ShowSelectedAsync()
    {
        // The previous request is cancelled and the install state is cleared before the selection
        // is checked. This way an empty selection also leaves the Install button disabled.
        _previewRequest?.Cancel();
        _package = null;
        _installButton.IsEnabled = false;
        if (_fontsList.SelectedItem is not GoogleFontCatalogItem font)
            return;

        // The request is linked to the window's token so that either a newer selection or closing
        // the window can cancel it.
        var request = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _previewRequest = request;
        _familyText.Text = font.Family;
        _detailsText.Text = $"{font.CategoryDisplay} · {font.DetailsDisplay}";
        // Until the new file arrives, the preview falls back to the window's own font, so the
        // previous family is never shown under the new name.
        _previewText.FontFamily = FontFamily;
        _statusText.Text = Loc.T("Scarico l'anteprima...");
        try
        {
            var package = await GoogleFontsRepositoryService.GetPackageInfoAsync(font.Family, request.Token);
            var previewFont = await GoogleFontsRepositoryService.EnsurePreviewFontAsync(package, request.Token);
            // The service may finish even after a newer selection has cancelled this request.
            // Without this check, a stale package and preview font would overwrite the current
            // selection.
            if (request.IsCancellationRequested)
                return;

            _package = package;
            _previewText.FontFamily = previewFont;
            _installButton.IsEnabled = true;
            _statusText.Text = VectorforgeDownloadedFontStore.IsInstalled(package.Family)
                ? Loc.T("Font già installato: puoi reinstallarlo.")
                : Loc.F("{0} file · licenza {1}", package.Files.Count, package.License);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (!request.IsCancellationRequested)
        {
            _statusText.Text = ex.Message;
        }
    }

    private async Task InstallSelectedAsync()
    {
        if (_package is null)
            return;

        // The package is copied to a local before anything is awaited, so the install keeps
        // working on the family that was selected when the button was clicked.
        var package = _package;
        _installButton.IsEnabled = false;
        // Locking the list stops a selection change during the install, because that would clear
        // _package and start a new preview.
        _fontsList.IsEnabled = false;
        try
        {
            // The Progress instance is created on the UI thread, so its callbacks run there and
            // can set the status text directly.
            var progress = new Progress<string>(message => _statusText.Text = message);
            var record = await GoogleFontsRepositoryService.InstallFamilyAsync(package, progress, _closing.Token);
            _statusText.Text = Loc.F("{0} installato.", record.Family);
            // The caller is notified only after a successful install, and it receives the family
            // name returned by the store.
            _onInstalled(record.Family);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _statusText.Text = ex.Message;
        }
        finally
        {
            _fontsList.IsEnabled = true;
            // The button is re-enabled only if a package is still resolved.
            _installButton.IsEnabled = _package is not null;
        }
    }
}
