using System.Windows;
using System.Windows.Interop;
using Mitania.Licensing;

namespace Mitania;

public partial class App
{
    /// <summary>
    /// The main window takes over from the start dialogs: closing it ends the application. Before
    /// it is shown, its startup gate applies the saved configuration and, on the first run, opens
    /// the set-up wizard (owned by the main window, so the window gets its handle first); a wizard
    /// left unfinished closes the application. Its licence check starts from the licence the gate
    /// left.
    /// </summary>
    partial void ShowMainWindow(LicenseManager licenseManager, Action beforeFirstRunWizard)
    {
        var mainWindow = new MainWindow(licenseManager);
        new WindowInteropHelper(mainWindow).EnsureHandle();
        if (!mainWindow.RunStartupGate(beforeFirstRunWizard))
        {
            Shutdown();
            return;
        }

        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
        _ = mainWindow.RunLicensingStartupCheckAsync(licenseManager.CurrentLicense);
    }
}
