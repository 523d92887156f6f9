/*
 * Starts the WPF application: it loads saved settings to pick language, theme and render mode,
 * hooks the global error handlers, and records any package or preset path given on the command
 * line. It then shows a splash window and queues creation of a hidden main window on the
 * dispatcher. A StartupCoordinator, given both windows, raises ReadyToTransition when loading is
 * done, and the handler queues the async switch from splash to main window. If building the main
 * window throws, startup is abandoned with a log file, a message box and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Ui;
using MineLix.Views;

namespace MineLix
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The store is initialized before loading; LoadIfExists may return null, and the
            // null-conditional reads below then pass null or false, leaving defaults in place.
            AppSettingsStore.Initialize();
            var startupSettings = AppSettingsStore.LoadIfExists();
            LocalizationManager.PrepareForStartup(startupSettings?.AppLanguageName);
            GalbevelThemeManager.PrepareForStartup(GalbevelThemeManager.ParseThemeName(startupSettings?.AppThemeName));
            // Software-only rendering is chosen if the setting is true or the environment variable
            // is exactly "1" (ordinal compare), and it is set before any window exists.
            RenderOptions.ProcessRenderMode = startupSettings?.UiForceSoftwareRendering == true
                || string.Equals(Environment.GetEnvironmentVariable("GALBEVEL_EQ_SOFTWARE_RENDER"), "1", StringComparison.Ordinal)
                ? System.Windows.Interop.RenderMode.SoftwareOnly
                : System.Windows.Interop.RenderMode.Default;
            // Both handlers are attached before any window is built, so failures during startup
            // are also reported.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            base.OnStartup(e);
            // A measurement package or preset passed on the command line (a double-clicked file)
            // is left for the startup coordinator, which opens it once the main window is ready.
            if (StartupMeasurementPackageContext.TryParseFromArgs(e.Args) is { } packagePath)
                StartupMeasurementPackageContext.SetPendingPackagePath(packagePath);
            else if (StartupPresetContext.TryParseFromArgs(e.Args) is { } presetPath)
                StartupPresetContext.SetPendingPresetPath(presetPath);
            PresetFileAssociationRegistrar.EnsureRegisteredForCurrentUser();
            SafeShellThemeResources.EnsureMergedIntoApplicationResources();

            // A splash that fails to construct or show is dropped, and the coordinator is handed
            // null instead.
            SplashWindow? splash = null;
            try
            {
                splash = new SplashWindow();
                splash.Show();
            }
            catch
            {
                splash = null;
            }

            // Main window construction is queued on the dispatcher rather than run inline, so it
            // happens only after OnStartup returns and the message loop is running.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The window starts transparent, out of the taskbar and not activated; only
                    // the coordinator's transition is expected to reveal it.
                    var window = new MainWindow
                    {
                        Opacity = 0,
                        ShowInTaskbar = false,
                        ShowActivated = false
                    };
                    MainWindow = window;

                    var coordinator = new StartupCoordinator();
                    coordinator.Attach(splash, window);
                    coordinator.ReadyToTransition += () =>
                    {
                        // The transition is queued rather than awaited inside the event, so it
                        // runs after whatever raised ReadyToTransition has returned.
                        Dispatcher.BeginInvoke(new Func<Task>(async () =>
                        {
                            await coordinator.TransitionToMainAsync().ConfigureAwait(true);
                        }), DispatcherPriority.Normal);
                    };

                    window.Show();
                    coordinator.Begin();
                }
                catch (Exception ex)
                {
                    // Each cleanup step has its own empty catch, so a failure closing the splash
                    // or writing the log still lets the message box and Shutdown(1) run.
                    try
                    {
                        splash?.Close();
                    }
                    catch
                    {
                    }

                    try
                    {
                        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalbevelAutoEQ");
                        Directory.CreateDirectory(dir);
                        File.WriteAllText(Path.Combine(dir, "startup-error.log"), ex.ToString());
                    }
                    catch
                    {
                    }

                    try
                    {
                        System.Windows.MessageBox.Show(ex.ToString(),
                            "Galbevel Tools Analyzer — không mở được cửa sổ chính",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    catch
                    {
                    }

                    Shutdown(1);
                }
            }), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Every UI-thread exception ends up marked handled, so the app keeps running; benign
        /// animation errors are swallowed silently, the rest are shown first.
        /// </summary>
        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            if (IsBenignUiAnimationException(args.Exception))
            {
                args.Handled = true;
                return;
            }

            try
            {
                System.Windows.MessageBox.Show(args.Exception.ToString(),
                    "Galbevel Tools Analyzer — lỗi (UI thread)",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
            }

            args.Handled = true;
        }

        private static bool IsBenignUiAnimationException(Exception ex)
        {
            // Walks the exception and each InnerException; a RenderTransform
            // InvalidOperationException or a NullReferenceException whose stack trace mentions
            // GetClippingRect at any depth counts as benign.
            for (Exception? cur = ex; cur != null; cur = cur.InnerException)
            {
                if (cur is InvalidOperationException inv
                    && inv.Message.Contains("RenderTransform", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (cur is NullReferenceException && cur.StackTrace?.Contains("GetClippingRect", StringComparison.OrdinalIgnoreCase) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike the dispatcher handler, this event cannot mark the exception handled, so it only
        /// reports it; non-Exception objects are not shown.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            if (args.ExceptionObject is Exception ex)
            {
                try
                {
                    System.Windows.MessageBox.Show(ex.ToString(),
                        "Galbevel Tools Analyzer — lỗi nghiêm trọng",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch
                {
                }
            }
        }
    }
}
