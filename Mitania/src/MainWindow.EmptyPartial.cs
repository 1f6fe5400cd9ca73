using System.Windows;

namespace Mitania
{
    public partial class MainWindow : Window
    {
    }
}
