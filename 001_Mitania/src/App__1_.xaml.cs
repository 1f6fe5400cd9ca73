using System.Windows;

namespace Mitania;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application;
