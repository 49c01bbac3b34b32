using System.Windows;
using Torvero.App.Services;

namespace Torvero.App;

/// <summary>
/// The start: one instance per user. A second start hands its argument (an invite link such as
/// tata-anytls://invite?code=AB12CD34) to the first instance and exits; the first applies the saved
/// language and theme, builds the services and shows the window.
/// </summary>
public partial class App : Application
{
    private SingleInstanceCoordinator? coordinator;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var activation = e.Args.FirstOrDefault();
        coordinator = new SingleInstanceCoordinator();
        if (!coordinator.IsPrimary)
        {
            coordinator.Forward(activation);
            Shutdown();
            return;
        }
        LocaleManager.Initialize();
        ThemeManager.Initialize();
        var window = new MainWindow(AppServices.Create());
        MainWindow = window;
        // Forwarded activations arrive on the listener's thread.
        coordinator.Activated += forwarded => Dispatcher.BeginInvoke(() => window.HandleActivation(forwarded, true));
        window.HandleActivation(activation, false);
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        coordinator?.Dispose();
        base.OnExit(e);
    }
}
