/*
 * Lets the user request a license key by email, or activate an existing key against the license
 * server, and shows the stored license's status and details. It runs in two modes. The normal
 * dialog centres on its owner. The startup gate from CreateStartupGate centres on screen, hides
 * reload and delete, and closes itself with a true result once a loaded or activated license
 * passes FeatureGate.CanUseApplication. Every server call is wrapped in SetBusy, which locks
 * inputs and reruns UpdateTabUi. Results are drawn by RenderLicense. Button availability depends
 * on GetDefaultApiBaseUrl returning a non-blank URL.
 */
using System;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Mitania.Licensing;
using Mitania.Localization;

namespace Mitania
{
    public partial class LicenseActivationWindow : Window
    {
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// Fixed at construction. It decides the close button label, whether reload and delete can
        /// ever show, and whether a usable license closes the window automatically.
        /// </summary>
        private readonly bool _startupGateMode;
        /// <summary>
        /// Set only when a license passes the gate. CloseButton_Click reads it so a successful
        /// activation is not overwritten with a false result.
        /// </summary>
        private bool _activationCompleted;
        /// <summary>
        /// Mirrors the last SetBusy call. UpdateTabUi reads it to disable the activate and request
        /// buttons while a call is pending.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        /// The public constructor always builds the normal, non-gate window.
        /// </summary>
        public LicenseActivationWindow(LicenseManager licenseManager) : this(licenseManager, false) { }

        private LicenseActivationWindow(LicenseManager licenseManager, bool startupGateMode)
        {
            InitializeComponent();
            _licenseManager = licenseManager;
            _startupGateMode = startupGateMode;
            Loaded += LicenseActivationWindow_Loaded;
            Closing += LicenseActivationWindow_Closing;
            // Runs after InitializeComponent because it writes to named controls that only exist
            // once the XAML is loaded.
            ApplyWindowMode();
        }

        public static LicenseActivationWindow CreateStartupGate(LicenseManager licenseManager)
            => new LicenseActivationWindow(licenseManager, true);

        internal void ApplyTheme(bool isLightTheme)
        {
            if (!isLightTheme) return;
            SetBrush("LicenseWindowBackgroundBrush", 244, 247, 250);
            SetBrush("LicenseWindowForegroundBrush",  26,  32,  41);
            SetBrush("PanelBrush",    255, 255, 255);
            SetBrush("InputBrush",    255, 255, 255);
            SetBrush("LicenseInputForegroundBrush", 24, 31, 40);
            SetBrush("LicenseInputBorderBrush", 169, 182, 198);
            SetBrush("BorderBrushDark", 194, 205, 217);
            SetBrush("MutedBrush",     83,  98, 116);
            SetBrush("AccentBrush",     0, 101, 181);
            SetBrush("LicenseButtonForegroundBrush", 25, 32, 41);
            SetBrush("LicenseButtonBackgroundBrush", 225, 231, 238);
            SetBrush("LicenseButtonBorderBrush", 174, 187, 202);
        }

        private void ApplyWindowMode()
        {
            if (_startupGateMode)
            {
                // Clearing Owner lets the gate centre on the screen without depending on any other
                // window.
                Owner = null; WindowStartupLocation = WindowStartupLocation.CenterScreen;
                CloseButton.Content = Loc.T("Esci");
                FooterTextBlock.Text = Loc.K("UI.LicenzaMitania");
                // UpdateTabUi also keeps these collapsed in gate mode, because it recomputes their
                // visibility on every call.
                ReloadButton.Visibility = Visibility.Collapsed;
                DeleteLocalButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                CloseButton.Content = Loc.T("Chiudi");
                FooterTextBlock.Text = Loc.K("UI.LicenzaMitania");
            }
        }

        private async void LicenseActivationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The request tab is forced first. After the local license loads, focus goes to the
            // input of whichever tab is then selected.
            RequestTab.IsSelected = true;
            await ReloadAsync();
            UpdateTabUi();
            if (RequestTab.IsSelected) RequestEmailTextBox.Focus(); else LicenseKeyTextBox.Focus();
        }

        private void LicenseTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes that fire before the window is loaded are ignored. The Loaded
            // handler calls UpdateTabUi itself after the reload.
            if (!IsLoaded) return;
            UpdateTabUi();
        }

        private async void RequestLicenseButton_Click(object sender, RoutedEventArgs e)
            => await RequestLicenseAsync();

        private void BuyLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            LocalizedMessageBox.Show(this,
                Loc.K("Edition.PurchaseUnavailable"),
                Loc.K("UI.AcquistoNonDisponibile"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private async void ReloadButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

        private async void ActivateButton_Click(object sender, RoutedEventArgs e) => await ActivateAsync();

        private async void DeleteLocalButton_Click(object sender, RoutedEventArgs e)
        {
            if (LocalizedMessageBox.Show(this, Loc.K("UI.VuoiEliminareIlFileLicenzaLocaleNonDisattiva"),
                Loc.K("UI.EliminaLicenzaLocale"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The local file is deleted only after an explicit Yes. The reload then renders
            // whatever LoadLocalLicenseAsync returns without it.
            _licenseManager.DeleteLocalLicense();
            await ReloadAsync();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // In gate mode, closing without a completed activation reports false, so a caller
            // using ShowDialog sees the gate as refused.
            if (_startupGateMode && !_activationCompleted) TrySetDialogResult(false);
            Close();
        }

        /// <summary>
        /// Subscribed but empty, so closing is never cancelled here.
        /// </summary>
        private void LicenseActivationWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e) { }

        private async Task RequestLicenseAsync()
        {
            // The request always sends an empty name. Only the trimmed email comes from the form.
            var name = string.Empty;
            var email = RequestEmailTextBox.Text.Trim();
            // Email is checked before the server URL, so a bad address is reported even when no
            // server is configured.
            if (!IsValidEmail(email))
            {
                ShowRequestError(Loc.K("UI.InserisciIndirizzoEmailValido"));
                RequestEmailTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(LicenseManager.GetDefaultApiBaseUrl()))
            {
                ShowRequestError(Loc.K("UI.ServerLicenzeNonDisponibile"));
                return;
            }

            // SetBusy writes its message to StatusTextBlock. Progress and the outcome of the
            // request appear in RequestStatusTextBlock instead.
            SetBusy(true, Loc.K("UI.InvioRichiestaInCorso"));
            RequestStatusTextBlock.Foreground = (Brush)FindResource("AccentBrush");
            RequestStatusTextBlock.Text = Loc.K("UI.PreparazioneChiaveBetaEmail");

            var result = await _licenseManager.RequestLicenseByEmailAsync(name, email);
            SetBusy(false);

            if (result.Ok)
            {
                var message = Loc.K("Licensing.AccessRequestAccepted");
                // Green marks success. ShowRequestError uses red, and failures show the server
                // error code mapped through LocalizeApiError.
                RequestStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(70, 190, 115));
                RequestStatusTextBlock.Text = message;
                LocalizedMessageBox.Show(this, message, Loc.K("UI.RichiestaRegistrata"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ShowRequestError(LicenseManager.LocalizeApiError(result.ErrorCode));
        }

        private static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            try
            {
                // The MailAddress constructor throws for malformed input, and the catch turns that
                // into false.
                var address = new MailAddress(email);
                return string.Equals(address.Address, email, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void ShowRequestError(string message)
        {
            RequestStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(225, 92, 92));
            RequestStatusTextBlock.Text = message;
        }

        private void UpdateTabUi()
        {
            bool isRequest = RequestTab.IsSelected;
            bool serverConfigured = !string.IsNullOrWhiteSpace(LicenseManager.GetDefaultApiBaseUrl());
            ActivateButton.Visibility = isRequest ? Visibility.Collapsed : Visibility.Visible;
            // In gate mode, reload and delete stay hidden on both tabs.
            ReloadButton.Visibility = isRequest || _startupGateMode ? Visibility.Collapsed : Visibility.Visible;
            DeleteLocalButton.Visibility = isRequest || _startupGateMode ? Visibility.Collapsed : Visibility.Visible;
            // This runs inside SetBusy(false), which comes after RenderLicense. So the enabled
            // state set here overrides the one RenderLicense assigned.
            ActivateButton.IsEnabled = serverConfigured && !_isBusy;
            RequestLicenseButton.IsEnabled = serverConfigured && !_isBusy;

            if (isRequest)
            {
                IntroTextBlock.Text = Loc.K("UI.AttivaUnaChiaveEsistenteOppureRichiediGratuitamenteLa");
                FooterTextBlock.Text = Loc.K("UI.BetaTesterRequestFooter");
                // Focus is skipped while busy because SetBusy has disabled the email box.
                if (!_isBusy) RequestEmailTextBox.Focus();
            }
            else
            {
                IntroTextBlock.Text = Loc.K("UI.InserisciLaChiaveRicevutaViaEmailEAttiva");
                FooterTextBlock.Text = Loc.K("UI.LicenzaMitania");
            }
        }

        private async Task ReloadAsync()
        {
            SetBusy(true, Loc.K("UI.CaricamentoLicenzaLocale"));
            var license = await _licenseManager.LoadLocalLicenseAsync();
            RenderLicense(license);
            SetBusy(false);
            // A stored license that is already usable closes the gate right after loading, so the
            // user never has to interact with it.
            if (_startupGateMode && FeatureGate.CanUseApplication(license))
            {
                // The flag is set before Close so the close path cannot replace the true result
                // with false.
                _activationCompleted = true; TrySetDialogResult(true); Close();
            }
        }

        private async Task ActivateAsync()
        {
            // The URL is read once here and passed explicitly to the activation call.
            var apiBaseUrl = LicenseManager.GetDefaultApiBaseUrl();
            var customerEmail = ActivationEmailTextBox.Text.Trim();
            // The key is only trimmed. A blank key is still sent, and any validation is left to
            // LicenseManager.ActivateAsync.
            var licenseKey = LicenseKeyTextBox.Text.Trim();
            if (!IsValidEmail(customerEmail))
            {
                LocalizedMessageBox.Show(this, Loc.K("UI.InserisciIndirizzoEmailValido"), Loc.K("UI.AttivazioneNonRiuscita"), MessageBoxButton.OK, MessageBoxImage.Warning);
                ActivationEmailTextBox.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
            {
                LocalizedMessageBox.Show(this, Loc.K("UI.ServerLicenzeNonConfiguratoNellaBuildImpostaLicensingConfiguration"), Loc.K("UI.ServerLicenzeMancante"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetBusy(true, Loc.K("UI.AttivazioneOnlineInCorso"));
            var license = await _licenseManager.ActivateAsync(apiBaseUrl, licenseKey, customerEmail);
            RenderLicense(license);
            SetBusy(false);

            // In both modes a usable license after activation closes the window. In normal mode
            // TrySetDialogResult may have no effect.
            if (FeatureGate.CanUseApplication(license))
            {
                LocalizedMessageBox.Show(this, Loc.K("Edition.ActivationSuccess"), Loc.K("UI.LicenzaAttivata"), MessageBoxButton.OK, MessageBoxImage.Information);
                _activationCompleted = true; TrySetDialogResult(true); Close(); return;
            }
            // A failed activation opens a message box only when the returned license carries error
            // text. Otherwise only the rendered status shows the failure.
            if (!string.IsNullOrWhiteSpace(license.LastError))
                LocalizedMessageBox.Show(this, license.LastError, Loc.K("UI.AttivazioneNonRiuscita"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void RenderLicense(LicenseInfo license)
        {
            // The license counts as missing either by status or when no key is stored, even if the
            // status reports otherwise.
            bool missing = license.Status == LicenseStatus.Missing || string.IsNullOrWhiteSpace(license.LicenseKey);
            StatusTextBlock.Text = missing ? Loc.K("UI.NessunaLicenzaAttiva") : license.GetDisplayStatus();
            LicenseKeyTextBox.Text = license.LicenseKey;
            if (!string.IsNullOrWhiteSpace(license.CustomerEmail))
                ActivationEmailTextBox.Text = license.CustomerEmail;
            DetailsTextBox.Text = BuildDetailsText(license);

            // Purchase is always disabled, and SetBusy forces the same value.
            BuyLicenseButton.IsEnabled = false;
            BuyLicenseButton.ToolTip = Loc.K("Edition.PurchaseUnavailable");

            // Without a server URL the hint explains this and returns before any edition logic
            // runs.
            if (string.IsNullOrWhiteSpace(LicenseManager.GetDefaultApiBaseUrl()))
            {
                HintTextBlock.Text = Loc.K("UI.ServerLicenzeNonDisponibile");
                ActivateButton.IsEnabled = false;
                return;
            }

            var edition = FeatureGate.ResolveEdition(license);
            if (edition == ProductEdition.Base)
            {
                // Only a usable license whose type is Base gets the "active" hint. Other
                // Base-edition results fall through to a prompt to enter a key.
                if (FeatureGate.CanUseApplication(license) && license.Type == LicenseType.Base)
                {
                    HintTextBlock.Text = Loc.K("Edition.BaseActive");
                    ActivateButton.IsEnabled = true;
                    return;
                }
                // The error-style hint appears when a key exists or the status is one of the four
                // listed failures. Otherwise the plain "enter the key" text is shown.
                var needsActivation = !string.IsNullOrWhiteSpace(license.LicenseKey)
                    || license.Status is LicenseStatus.Expired or LicenseStatus.Disabled or LicenseStatus.Revoked or LicenseStatus.DeviceLimitReached;
                HintTextBlock.Text = needsActivation
                    ? Loc.K("UI.LicenzaNonAttivaInserisciChiaveValida")
                    : Loc.K("UI.InserisciLaChiaveRicevutaViaEmailEAttiva");
                ActivateButton.IsEnabled = true;
                return;
            }

            // Trial is the only edition whose hint is formatted. The key is passed with a
            // FormattableString that embeds the days-remaining label computed at the current UTC
            // time.
            HintTextBlock.Text = edition switch
            {
                ProductEdition.Beta => Loc.K("Edition.BetaActive"),
                ProductEdition.Trial => Loc.F("Edition.TrialActive",
                    $"Trial attivo: {license.GetDaysRemainingLabel(DateTimeOffset.UtcNow)}. Per 7 giorni tutte le funzioni Pro sono disponibili, comprese le esportazioni."),
                ProductEdition.Pro => Loc.K("Edition.ProActive"),
                ProductEdition.Dev => Loc.K("Edition.DevActive"),
                _ => Loc.K("Edition.ValidLicense"),
            };
            ActivateButton.IsEnabled = true;
        }

        // ─── Details text ─────────────────────────────────────────────────────

        private string BuildDetailsText(LicenseInfo license)
        {
            // Builds one line per available detail. Blank or absent values are skipped, and the
            // device line appears only when MaxDevices is positive. For example, 2 active of 3
            // allowed shows "2/3".
            var d = new System.Text.StringBuilder();
            d.AppendLine($"{Loc.K("License.Details.PC")}: {_licenseManager.MachineName}");
            d.AppendLine($"{Loc.K("License.Details.Status")}: {license.GetDisplayStatus()}");
            if (!string.IsNullOrWhiteSpace(license.CustomerEmail)) d.AppendLine($"{Loc.K("License.Details.Customer")}: {license.CustomerEmail}");
            if (!string.IsNullOrWhiteSpace(license.LicenseId))    d.AppendLine($"{Loc.K("License.Details.LicenseId")}: {license.LicenseId}");
            if (license.MaxDevices > 0) d.AppendLine($"{Loc.K("License.Details.ActiveDevices")}: {license.ActiveDevices}/{license.MaxDevices}");
            if (license.ExpiresAt.HasValue)
            {
                // The " UTC" suffix is literal text added after a fixed yyyy-MM-dd HH:mm:ss
                // pattern. The value is not converted here.
                d.AppendLine($"{Loc.K("License.Details.ExpiresAt")}: {license.ExpiresAt.Value:yyyy-MM-dd HH:mm:ss} UTC");
                d.AppendLine($"{Loc.K("License.Details.TimeRemaining")}: {license.GetDaysRemainingLabel(DateTimeOffset.UtcNow)}");
            }
            if (license.ActivatedAt.HasValue)   d.AppendLine($"{Loc.K("License.Details.ActivatedAt")}: {license.ActivatedAt.Value:yyyy-MM-dd HH:mm:ss} UTC");
            if (license.LastValidatedAt.HasValue) d.AppendLine($"{Loc.K("License.Details.LastCheck")}: {license.LastValidatedAt.Value:yyyy-MM-dd HH:mm:ss} UTC");
            if (!string.IsNullOrWhiteSpace(license.LastError)) d.AppendLine($"{Loc.K("License.Details.Error")}: {license.LastError}");
            // TrimEnd removes the line break left by the last AppendLine.
            return d.ToString().TrimEnd();
        }

        // ─── Helpers ──────────────────────────────────────────────────────────

        private void TrySetDialogResult(bool result)
        {
            // Setting DialogResult throws InvalidOperationException when the window was not opened
            // with ShowDialog. That case is swallowed so the caller can still close it.
            try { DialogResult = result; }
            catch (InvalidOperationException) { /* non-modal — close without result */ }
        }

        /// <summary>
        /// A null or blank message leaves StatusTextBlock unchanged. So SetBusy(false) keeps
        /// whatever text RenderLicense or the busy call last wrote.
        /// </summary>
        private void SetBusy(bool isBusy, string? message = null)
        {
            _isBusy = isBusy;
            if (!string.IsNullOrWhiteSpace(message)) StatusTextBlock.Text = message;
            LicenseKeyTextBox.IsEnabled = !isBusy;
            RequestNameTextBox.IsEnabled = !isBusy;
            RequestEmailTextBox.IsEnabled = !isBusy;
            BuyLicenseButton.IsEnabled = false;
            ReloadButton.IsEnabled = !isBusy;
            CloseButton.IsEnabled = !isBusy;
            DeleteLocalButton.IsEnabled = !isBusy;
            // Rerunning UpdateTabUi applies the new busy flag to the activate and request buttons,
            // which are not toggled directly above.
            UpdateTabUi();
        }

        private void SetBrush(string key, byte r, byte g, byte b)
            => Resources[key] = new SolidColorBrush(Color.FromRgb(r, g, b));
    }
}
