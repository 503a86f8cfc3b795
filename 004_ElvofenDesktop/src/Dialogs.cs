using System.Windows;

namespace Elvofen.Desktop;

/// <summary>The message boxes the view models show, titled by what went wrong.</summary>
public static class Dialogs
{
    public static void Error(string title, string message) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    public static void Warning(string title, string message) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// True only on an explicit Yes; closing the box counts as No.
    /// </summary>
    public static bool Confirm(string title, string message, MessageBoxImage image) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, image) == MessageBoxResult.Yes;
}
