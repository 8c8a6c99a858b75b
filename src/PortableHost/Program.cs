/*
 * Entry point. Update and install command lines are handled first, and the program exits after
 * either. Otherwise it takes the single-instance lock without waiting, offers installation, and
 * runs the WPF host window until it closes. Any exception escaping these steps shows a warning and
 * sets exit code 1.
 */
using System.Windows;

namespace SolriVo;

static class Program {
  [STAThread]
  static void Main(string[] args) {
    try {
      if (UpdateHandoff.HandleCommand(args) || DesktopInstaller.HandleCommand(args)) return;
      var options = HostOptions.Parse(args);
      using var instanceLock = new InstanceLock(options.MutexNames);
      // A zero timeout fails at once if another process holds any of the lock names.
      if (!instanceLock.TryAcquire(TimeSpan.Zero)) {
        _ = MessageBox.Show("SolriVo Desktop is already open. Close the current version before starting another one.", "SolriVo", MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }
      DesktopInstaller.OfferIfPortable(options);
      var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
      var window = new HostWindow(options);
      app.MainWindow = window;
      // When Windows ends the session, the window is asked to shut down before the app closes.
      app.SessionEnding += (_, _) => window.RequestSystemShutdown();
      // Unhandled UI-thread exceptions are marked handled, reported, and end the app with exit
      // code -1.
      app.DispatcherUnhandledException += (_, eventArguments) => {
        eventArguments.Handled = true;
        _ = MessageBox.Show("SolriVo stopped unexpectedly. Its helper will receive a private-pipe EOF and attempt configuration recovery.", "SolriVo", MessageBoxButton.OK, MessageBoxImage.Error);
        app.Shutdown(-1);
      };
      _ = app.Run(window);
      // The lock is released on this same STA thread that acquired it.
      instanceLock.Release();
    } catch (Exception) {
      _ = MessageBox.Show("SolriVo could not complete this action. Check the app folder and Windows WebView2 installation. For uninstall, choose normal Quit first; a configuration conflict must be resolved before removing SolriVo. Recovery files were retained.", "SolriVo", MessageBoxButton.OK, MessageBoxImage.Warning);
      Environment.ExitCode = 1;
    }
  }
}
