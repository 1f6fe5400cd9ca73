using System.Windows;
using Mitania.Licensing;

namespace Mitania;

public partial class App
{
    /// <summary>
    /// The main window takes over from the start dialogs: closing it ends the application. Its
    /// licence check starts from the licence the gate left.
    /// </summary>
    partial void ShowMainWindow(LicenseManager licenseManager)
    {
        var mainWindow = new MainWindow(licenseManager);
        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
        _ = mainWindow.RunLicensingStartupCheckAsync(licenseManager.CurrentLicense);
    }
}
