/*
 * Starts the WPF app: it sends exceptions from the dispatcher, the AppDomain and unobserved tasks
 * to the log, then loads settings, builds the shared services and sets the language, and only then
 * shows the main window and awaits its view model's initialization.
 */
using System.Runtime.Versioning;
using System.Windows;
using MiteZo.Core.Util;
using MiteZo.UI.Services;
using MiteZo.UI.ViewModels;

namespace MiteZo.UI;

[SupportedOSPlatform("windows")]
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            Logging.WriteException(args.Exception);
            // Marking it handled keeps the app running after a UI-thread exception instead of
            // letting it terminate.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) Logging.WriteException(ex);
        };
        TaskScheduler.UnobservedTaskException += (_, args) => Logging.WriteException(args.Exception);

        var settings = AppSettings.Load();
        // The constructor publishes itself as AppServices.Current, which the window and view
        // models read, so it must run before they are created.
        new AppServices(settings);
        Strings.Translator = k => Localization.Instance[k];
        Localization.Instance.SetLanguage(settings.Language);

        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        MainWindow = window;
        window.Show();
        await vm.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Current is still null if startup failed before AppServices was built.
        AppServices.Current?.Dispose();
        base.OnExit(e);
    }
}
