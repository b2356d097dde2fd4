using System.Windows;
using System.Windows.Threading;

namespace PrintAgentGui;

/// <summary>Starts with pairing when the config has no key, else with the main window; switches between them.</summary>
public partial class App
{
    private MainViewModel _vm;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Config cfg;
        try { cfg = Config.Load(Config.UserPath()); }
        catch { cfg = new Config(); }
        if (string.IsNullOrEmpty(cfg.apiKey)) ShowPairing(); else ShowMain();
    }

    private void ShowPairing()
    {
        var win = new PairWindow();
        win.Closed += (_, _) => { if (win.Paired) ShowMain(); else Shutdown(); };
        win.Show();
    }

    private void ShowMain()
    {
        var vm = _vm = new MainViewModel();
        var win = new MainWindow { DataContext = vm };
        var toPairing = false;
        vm.ExitRequested += () => win.Close();
        vm.PairingRequested += () => { toPairing = true; win.Close(); };
        win.Closed += (_, _) =>
        {
            vm.Shutdown();
            _vm = null;
            if (toPairing) ShowPairing(); else Shutdown();
        };
        win.Show();
    }

    /// <summary>An error no handler caught goes to the log tab instead of ending the agent.</summary>
    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (_vm == null) return;
        _vm.AddLog(LogLevel.Error, "Алдаа: " + e.Exception.Message);
        e.Handled = true;
    }
}
