/*
 * Installs the running executable for the current Windows user, and uninstalls that copy, in a way
 * that proves ownership first. Ownership is checked against a marker file holding the executable's
 * SHA-256, a shortcut that must point at the installed file, and registry values that must equal
 * this program's own launch and uninstall commands. HandleCommand dispatches three flags. An
 * uninstall started from the installed copy copies itself to a fresh temp folder and relaunches
 * that copy with the stage flag and its own process id. The staged copy waits for the first
 * process to exit, validates itself, restores configuration through the engine, deletes the
 * install, then schedules its own removal.
 */
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows.Controls;

namespace SolriVo;

internal static class DesktopInstaller
{
    /// <summary>
    /// Per-user uninstall entry; it counts as ours only when its UninstallString equals
    /// UninstallCommand.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolriVoDesktop";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The quoted path is also the exact token compared against the Run value to decide ownership
    /// of the startup entry.
    /// </summary>
    private static string LaunchCommand => "\"" + InstallPaths.Executable + "\"";
    private static string UninstallCommand => LaunchCommand + " --uninstall";

    /// <summary>
    /// Returns false when the first argument is none of the three flags, so normal startup
    /// continues. Returns true once a flag is handled, including refusals and cancellations. The
    /// stage form needs exactly two arguments with a numeric second one; the others need exactly
    /// one. For example, ["--uninstall-stage","1234"] passes, while ["--install","x"] throws.
    /// </summary>
    internal static bool HandleCommand(string[] args)
    {
        if (args.Length == 0 || args[0] is not ("--install" or "--uninstall" or "--uninstall-stage"))
        {
            return false;
        }
        bool stage = args[0] == "--uninstall-stage";
        if (stage ? args.Length != 2 || !int.TryParse(args[1], out _) : args.Length != 1)
        {
            throw new ArgumentException("Invalid installation option.");
        }
        if (stage)
        {
            try
            {
                // Waits up to 60 seconds for the process that launched this stage. If that process
                // has already exited, GetProcessById throws ArgumentException, which is swallowed
                // so the stage continues.
                using var original = Process.GetProcessById(int.Parse(args[1]));
                if (!original.WaitForExit(60_000))
                {
                    throw new InvalidOperationException("The uninstaller is still closing. Try again later.");
                }
            }
            catch (ArgumentException)
            {
            }
        }
        // Uses the mutex names of default options, the lock a running app instance holds.
        // Acquisition does not wait, so any running instance makes this refuse at once; ExitCode 1
        // marks that refusal.
        using var instanceLock = new InstanceLock(HostOptions.Parse([]).MutexNames);
        if (!instanceLock.TryAcquire(TimeSpan.Zero))
        {
            System.Windows.MessageBox.Show("Choose Quit in the SolriVo tray menu and allow settings restoration to finish, then run installation or uninstall again. No processes were terminated.", "SolriVo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            Environment.ExitCode = 1;
            return true;
        }
        try
        {
            if (args[0] == "--install")
            {
                OfferInstall();
                return true;
            }
            if (!stage)
            {
                // Only the copy at the install path may start an uninstall, so a portable copy
                // cannot remove an installed one.
                if (Environment.ProcessPath is null || !InstallPaths.Same(Environment.ProcessPath, InstallPaths.Executable))
                {
                    throw new InvalidOperationException("Use the installed SolriVo uninstall entry in Windows Settings.");
                }
                if (System.Windows.MessageBox.Show("Uninstall SolriVo? Its SolriVo will stop and the previous Codex configuration will be restored safely. Profiles and recovery backups will be retained.", "SolriVo", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                {
                    return true;
                }
                // The random suffix gives each runner a unique directory. ValidateStage later
                // requires this exact prefix and that the directory sits directly under the temp
                // path.
                string stageDirectory = Path.Combine(Path.GetTempPath(), "SolriVoUninstall-" + Guid.NewGuid().ToString("N"));
                InstallPaths.RefuseLinks(stageDirectory);
                Directory.CreateDirectory(stageDirectory);
                string runner = Path.Combine(stageDirectory, "SolriVoUninstall.exe");
                File.Copy(InstallPaths.Executable, runner);
                var start = new ProcessStartInfo(runner) { UseShellExecute = false };
                start.ArgumentList.Add("--uninstall-stage");
                // The runner receives this process id so it can wait for this process to exit
                // before deleting the installed executable.
                start.ArgumentList.Add(Environment.ProcessId.ToString());
                (Process.Start(start) ?? throw new IOException("The uninstall runner could not start.")).Dispose();
                return true;
            }
            // ExecuteStageUninstall validates the runner first. Once validation passes, it
            // schedules the runner's self-removal even if uninstalling throws.
            ExecuteStageUninstall(() =>
            {
                UninstallAsync().GetAwaiter().GetResult();
                System.Windows.MessageBox.Show("SolriVo was uninstalled. Profiles and recovery backups were retained.", "SolriVo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            });
            return true;
        }
        finally
        {
            instanceLock.Release();
        }
    }

    internal static void OfferInstallFromApp(HostOptions options)
    {
        // Does nothing in fixture mode, without a process path, or when already running from the
        // install location.
        if (options.Fixture || Environment.ProcessPath is null || InstallPaths.Same(Environment.ProcessPath, InstallPaths.Executable))
        {
            return;
        }
        OfferInstall();
    }

    internal static void OfferIfPortable(HostOptions options)
    {
        // Same guard as OfferInstallFromApp, but asks Yes/No before showing the install dialog.
        if (options.Fixture || Environment.ProcessPath is null || InstallPaths.Same(Environment.ProcessPath, InstallPaths.Executable)) return;
        if (System.Windows.MessageBox.Show("Install SolriVo for this Windows user? Installation adds a Start menu shortcut and an uninstall entry. You can also continue using this portable file.", "Install SolriVo", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
        {
            OfferInstall();
        }
    }

    private static void OfferInstall()
    {
        // Probes for the WebView2 runtime. If it is missing, it optionally opens the download page
        // and returns without installing.
        try { CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (WebView2RuntimeNotFoundException)
        {
            if (System.Windows.MessageBox.Show("Microsoft Edge WebView2 Runtime is required. Open Microsoft's download page, install the runtime for your user, then retry SolriVo installation?", "SolriVo", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information) == System.Windows.MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true })?.Dispose();
            }
            return;
        }
        var startWithWindows = new System.Windows.Controls.CheckBox { Content = "Start SolriVo when I sign in to Windows", IsChecked = false, Margin = new System.Windows.Thickness(0, 12, 0, 16) };
        var install = new System.Windows.Controls.Button { Content = "Install SolriVo", MinWidth = 140, IsDefault = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Install for this user", FontSize = 21, FontWeight = System.Windows.FontWeights.SemiBold });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "No administrator access is needed. Start with Windows is optional and off by default.", TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 12, 0, 0) });
        panel.Children.Add(startWithWindows);
        panel.Children.Add(install);
        var dialog = new System.Windows.Window { Title = "Install SolriVo", Width = 460, SizeToContent = System.Windows.SizeToContent.Height, ResizeMode = System.Windows.ResizeMode.NoResize, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen, Content = panel };
        // The only button sets DialogResult to true. Closing the window any other way leaves it
        // not true, so nothing is installed.
        install.Click += (_, _) => { dialog.DialogResult = true; };
        if (dialog.ShowDialog() != true) return;
        Install(startWithWindows.IsChecked == true);
        System.Windows.MessageBox.Show("SolriVo is installed. Open it from the Start menu after closing this portable instance.", "SolriVo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Reads the whole file and returns uppercase hex. Marker and runner comparisons are plain
    /// string equality on this form.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    internal static void Install(bool startWithWindows)
    {
        // Every ownership check runs before the first write, so an unrelated existing item aborts
        // the install with nothing changed.
        string source = Environment.ProcessPath ?? throw new IOException("The application file is unavailable.");
        InstallPaths.RefuseLinks(InstallPaths.DirectoryPath);
        InstallPaths.RefuseLinks(InstallPaths.Shortcut);
        InstallPaths.RefuseLinks(source);
        // If either file is present, VerifyOwnedInstall needs both. A missing marker makes reading
        // it throw, which stops the install.
        if (File.Exists(InstallPaths.Executable) || File.Exists(InstallPaths.Marker))
        {
            VerifyOwnedInstall();
        }
        VerifyShortcutOwnership();
        using var existingEntry = Registry.CurrentUser.OpenSubKey(UninstallKey);
        if (existingEntry is not null && (existingEntry.GetValue("UninstallString") as string) != UninstallCommand)
        {
            throw new IOException("An unrelated uninstall entry exists. It was left untouched.");
        }
        // Opens or creates the Run key, kept open so the value can be set or removed after the
        // files are in place.
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        string? existingRun = run.GetValue("SolriVoDesktop") as string;
        if (existingRun is not null && existingRun != LaunchCommand)
        {
            throw new IOException("A custom startup entry exists. It was left untouched.");
        }
        Directory.CreateDirectory(InstallPaths.DirectoryPath);
        // The GUID-named temporary file lives in the install directory. The executable path is
        // replaced only by the move of a complete copy.
        string pending = Path.Combine(InstallPaths.DirectoryPath, "SolriVo-" + Guid.NewGuid().ToString("N") + ".pending");
        try
        {
            File.Copy(source, pending);
            File.Move(pending, InstallPaths.Executable, overwrite: true);
            // The hash is taken from the file now at the install path, which later ownership
            // checks compare against.
            File.WriteAllText(InstallPaths.Marker, JsonSerializer.Serialize(new { product = "SolriVoDesktop", version = HostOptions.ProductVersion, sha256 = Hash(InstallPaths.Executable) }), new UTF8Encoding(false));
            SaveShortcut();
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", "SolriVo Desktop");
            key.SetValue("DisplayVersion", HostOptions.ProductVersion);
            key.SetValue("Publisher", "SolriVo");
            key.SetValue("InstallLocation", InstallPaths.DirectoryPath);
            key.SetValue("DisplayIcon", InstallPaths.Executable);
            key.SetValue("UninstallString", UninstallCommand);
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
            // When unchecked, only an existing value is removed, and the earlier check ensures it
            // equals LaunchCommand.
            if (startWithWindows) run.SetValue("SolriVoDesktop", LaunchCommand);
            else run.DeleteValue("SolriVoDesktop", throwOnMissingValue: false);
        }
        finally
        {
            // The pending file remains only if the copy or move failed; removing it leaves no
            // stray file behind.
            if (File.Exists(pending)) File.Delete(pending);
        }
    }

    private static void VerifyShortcutOwnership()
    {
        // A missing shortcut passes. An existing one must target the installed executable, and the
        // WScript.Shell COM objects are released either way.
        if (!File.Exists(InstallPaths.Shortcut)) return;
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic shortcut = shell.CreateShortcut(InstallPaths.Shortcut);
        try
        {
            if (!InstallPaths.Same((string)shortcut.TargetPath, InstallPaths.Executable))
            {
                throw new IOException("An unrelated Start menu shortcut exists. It was left untouched.");
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(shortcut);
            Marshal.FinalReleaseComObject(shell);
        }
    }

    private static void SaveShortcut()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(InstallPaths.Shortcut)!);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic shortcut = shell.CreateShortcut(InstallPaths.Shortcut);
        try
        {
            shortcut.TargetPath = InstallPaths.Executable;
            shortcut.WorkingDirectory = InstallPaths.DirectoryPath;
            // ",0" selects the first icon resource in the executable.
            shortcut.IconLocation = InstallPaths.Executable + ",0";
            shortcut.Description = "SolriVo Desktop";
            shortcut.Save();
        }
        finally
        {
            Marshal.FinalReleaseComObject(shortcut);
            Marshal.FinalReleaseComObject(shell);
        }
    }

    private static async Task UninstallAsync()
    {
        // Checks happen before the engine starts: marker and hash, shortcut target, then that the
        // shortcut is not a link.
        VerifyOwnedInstall();
        VerifyShortcutOwnership();
        InstallPaths.RefuseLinks(InstallPaths.Shortcut);
        await using var engine = await EngineProcess.StartAsync(HostOptions.ForUninstall(), CancellationToken.None);
        // A not-ready engine means recovery is still running, so uninstall stops before asking it
        // to quit.
        if (!engine.IsReady) throw new InvalidOperationException("Configuration recovery is still running. Installation files were retained.");
        // Marks the coming exit as expected before sending app.quit, which ends the engine after
        // the restore.
        engine.ExpectExit();
        var restore = await engine.SendAsync("app.quit", JsonSerializer.SerializeToElement(new { }), "uninstall-restore", CancellationToken.None);
        // The reply must carry restored exactly true. Then the engine must exit within 60 seconds
        // with code 0. Any failure throws before anything is deleted.
        if (!restore.TryGetProperty("restored", out var restored) || restored.ValueKind != JsonValueKind.True)
        {
            throw new InvalidOperationException("Configuration restore did not succeed. Installation files were retained.");
        }
        if (!await engine.WaitForExitAsync(TimeSpan.FromSeconds(60)) || engine.ExitCode != 0)
        {
            throw new InvalidOperationException("The owned helper is still closing. Installation files were retained.");
        }
        // Checked again just before deletion, so files are removed only if they still match the
        // marker.
        VerifyOwnedInstall();
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        // Registry items are deleted only when their values equal this program's commands; foreign
        // values are left.
        bool ownsRegistration = key?.GetValue("UninstallString") as string == UninstallCommand;
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            if (run.GetValue("SolriVoDesktop") as string == LaunchCommand) run.DeleteValue("SolriVoDesktop", throwOnMissingValue: false);
        }
        if (ownsRegistration) Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        if (File.Exists(InstallPaths.Shortcut)) File.Delete(InstallPaths.Shortcut);
        File.Delete(InstallPaths.Executable);
        File.Delete(InstallPaths.Marker);
        // The directory is removed only when empty, so anything else placed there remains.
        if (Directory.GetFileSystemEntries(InstallPaths.DirectoryPath).Length == 0)
        {
            Directory.Delete(InstallPaths.DirectoryPath);
        }
    }

    internal static void ExecuteStageUninstall(Action action, string? runnerPath = null, string? expectedExecutablePath = null, int? waitProcessId = null)
    {
        // Set only after validation succeeds, so a runner that fails validation never schedules
        // deleting itself.
        bool cleanupAfter = false;
        try
        {
            ValidateStage(runnerPath, expectedExecutablePath);
            cleanupAfter = true;
            action();
        }
        finally
        {
            if (cleanupAfter)
            {
                ScheduleStageCleanup(runnerPath, waitProcessId);
            }
        }
    }

    /// <summary>
    /// Passes only for a file named SolriVoUninstall.exe inside a directory whose name starts with
    /// "SolriVoUninstall-" directly under the temp path, with bytes hashing equal to the source.
    /// For example, %TEMP%\SolriVoUninstall-&lt;guid&gt;\SolriVoUninstall.exe passes when it is a
    /// byte-identical copy. The parameters default to the current process path and the install
    /// path.
    /// </summary>
    internal static void ValidateStage(string? runnerPath = null, string? expectedExecutablePath = null)
    {
        string runner = runnerPath ?? Environment.ProcessPath ?? "";
        string source = expectedExecutablePath ?? InstallPaths.Executable;
        string runnerDirectory = Path.GetDirectoryName(runner) ?? "";
        InstallPaths.RefuseLinks(runner);
        if (!InstallPaths.Same(Path.GetDirectoryName(runnerDirectory)!, Path.GetTempPath()) ||
            !Path.GetFileName(runnerDirectory).StartsWith("SolriVoUninstall-", StringComparison.Ordinal) ||
            Path.GetFileName(runner) != "SolriVoUninstall.exe" ||
            Hash(runner) != Hash(source))
        {
            throw new IOException("Uninstall runner identity mismatch. Files were retained.");
        }
    }

    internal static void VerifyOwnedInstall(string? executablePath = null, string? markerPath = null)
    {
        string executable = executablePath ?? InstallPaths.Executable;
        string marker = markerPath ?? InstallPaths.Marker;
        InstallPaths.RefuseLinks(executable);
        InstallPaths.RefuseLinks(marker);
        // A missing marker file, invalid JSON or an absent property throws. The version field is
        // not checked.
        using var document = JsonDocument.Parse(File.ReadAllText(marker));
        if (document.RootElement.GetProperty("product").GetString() != "SolriVoDesktop" ||
            document.RootElement.GetProperty("sha256").GetString() != Hash(executable))
        {
            throw new IOException("Installed files changed outside SolriVo. They were left untouched.");
        }
    }

    internal static void ScheduleStageCleanup(string? runnerPath = null, int? waitProcessId = null)
    {
        string runner = runnerPath ?? Environment.ProcessPath!;
        int processId = waitProcessId ?? Environment.ProcessId;
        string directory = Path.GetDirectoryName(runner)!;
        // Single quotes are doubled because that is how PowerShell escapes them inside
        // single-quoted literals, keeping paths like O'Neil intact.
        string escapedRunner = runner.Replace("'", "''");
        string escapedDirectory = directory.Replace("'", "''");
        // The script waits for the given process to exit, since a running executable cannot be
        // deleted. It then removes the runner and deletes the directory only if it is empty.
        string command = $"Wait-Process -Id {processId} -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '{escapedRunner}' -ErrorAction SilentlyContinue; if ((Get-ChildItem -LiteralPath '{escapedDirectory}' -Force | Measure-Object).Count -eq 0) {{ Remove-Item -LiteralPath '{escapedDirectory}' -ErrorAction SilentlyContinue }}";
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        start.ArgumentList.Add("-NoProfile");
        start.ArgumentList.Add("-NonInteractive");
        start.ArgumentList.Add("-EncodedCommand");
        // -EncodedCommand expects base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no command-line quoting. PowerShell is started hidden and not awaited.
        start.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(command)));
        Process.Start(start)?.Dispose();
    }
}
