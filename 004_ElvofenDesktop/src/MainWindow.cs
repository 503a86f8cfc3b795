using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Elvofen.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Opens the Let's Encrypt terms and the portal in the user's browser; a window doesn't follow
    /// its links by itself.
    /// </summary>
    private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
