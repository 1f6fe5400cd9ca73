using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
    }
}
