using System.Windows;
using Mitania.Licensing;
using Mitania.Localization;

namespace Mitania;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The start: the crash handlers, the language (asked on the first start), the splash while
    /// the licence loads, the licence gate when the licence does not allow use (refused, the
    /// application closes), crash reports left by an earlier run sent in the background, the cached
    /// feature policy applied, then the main window.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Until the main window is up, closing a dialog must not end the application.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        CrashReportService.Install(this);
        try
        {
            LocalizationService.Initialize(e.Args);
            LegacyUiLocalizationBridge.Register();
            if (!LocalizationService.HasExplicitLanguageSelection)
                new LanguageSelectionWindow().ShowDialog();

            var splash = new SplashWindow();
            splash.Show();
            splash.SetStatus(null);
            var licenseManager = new LicenseManager();
            var license = await licenseManager.LoadLocalLicenseAsync();
            if (!FeatureGate.CanUseApplication(license))
            {
                splash.Hide();
                if (LicenseActivationWindow.CreateStartupGate(licenseManager).ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
            }

            _ = CrashReportService.ProcessPendingReportsAsync(licenseManager);
            await FeatureConfigurationService.Shared.InitializeAsync();
            ShowMainWindow(licenseManager, splash.Hide);
            splash.Close();
        }
        catch (Exception exception)
        {
            await CrashReportService.ReportStartupExceptionAsync(exception);
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Written in App.Startup.cs, which builds once MainWindow does.
    /// </summary>
    partial void ShowMainWindow(LicenseManager licenseManager, Action beforeFirstRunWizard);
}
