/*
 * Starts the desktop app by registering a UI-thread error handler, setting up themes and creating
 * one AgentClient that the main view model uses, then disposes that client on exit.
 */
using System.Windows;
using System.Windows.Threading;
using Elvofen.Core.Api;
using Elvofen.Desktop.ViewModels;
using Elvofen.Desktop.Themes;

namespace Elvofen.Desktop;

public partial class App : System.Windows.Application
{
    private AgentClient? _client;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Registered before theme and window setup, so UI-thread exceptions raised there also
        // reach the message box.
        DispatcherUnhandledException += OnUnhandledException;

        ThemeManager.Initialize();

        _client = new AgentClient("elvofen-agent");
        var vm = new MainViewModel(_client);

        var window = new MainWindow
        {
            DataContext = vm
        };
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Null-conditional because the client stays null if startup fails before it is assigned.
        _client?.Dispose();
        base.OnExit(e);
    }

    private static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        System.Windows.MessageBox.Show(e.Exception.Message, "Elvofen", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the app running after the message instead of
        // terminating.
        e.Handled = true;
    }
}
