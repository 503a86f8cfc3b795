/*
 * A window that only loads the content and behavior defined in its XAML.
 */
using System.Windows;

namespace Elvofen.Desktop;

public partial class UpdateWindow : Window
{
    public UpdateWindow()
    {
        InitializeComponent();
    }
}
