using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FileServer.Core;
using FileServer.Core.Media;

namespace FileServer.App;

/// <summary>
/// Application entry point: creates the server host, the tray icon and
/// the main window, wires their events together, and handles startup,
/// unhandled exceptions and clean shutdown.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>Cross-session mutex name enforcing one instance per machine.</summary>
    private const string InstanceMutexName = @"Global\GoldenFileServer.SingleInstance";

    /// <summary>
    /// Null when the named mutex could not be created; the app then runs without a single-instance
    /// lock.
    /// </summary>
    private Mutex? _instanceMutex;
    /// <summary>
    /// Only the creating process owns the mutex, so only it may call ReleaseMutex on exit; calling
    /// it without ownership throws.
    /// </summary>
    private bool _ownsInstanceMutex;

    private ServerHost? _host;
    private TrayManager? _tray;
    private MainWindow? _window;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Containment for unexpected failures so the process stays alive.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        try
        {
            StartUp();
        }
        catch (Exception ex)
        {
            ReportFatal("application startup", ex);
        }
    }

    private void StartUp()
    {
        StartupLog.Write($"Starting. base={AppContext.BaseDirectory}");

        // One copy per machine; a second process exits.
        if (!TryAcquireSingleInstanceLock())
        {
            StartupLog.Write("Another instance holds the lock; exiting.");
            System.Windows.MessageBox.Show(
                "Gloss Media Server is already running. Look for its icon " +
                "in the notification area.",
                "Already running", MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Shutdown leaves _host, _tray and _window null, which OnExit and the handlers all
            // tolerate.
            Shutdown();
            return;
        }

        StartupLog.Write("Loading settings...");
        _host = new ServerHost();
        StartupLog.Write(
            $"Settings loaded. port={_host.Settings.PrimaryPort} " +
            $"shares={_host.Settings.Shares.Count} " +
            $"minimised={_host.Settings.StartMinimisedToTray}");

        // Scratch left by an unclean shutdown goes first; the initialisation then reuses the stored
        // encoder selection when it still fits, so only a changed machine pays for the probe.
        TranscodeManager.CleanOrphanedScratch();
        _ = InitialiseTranscoderAsync();

        StartupLog.Write("Creating main window...");
        _window = new MainWindow(_host);
        // The tray is created after the window, so this lambda reads _tray when the event fires,
        // not when it is subscribed.
        _window.HiddenToTray += () =>
            _tray?.Notify("Still running",
                "Gloss Media Server is in the notification area.",
                System.Windows.Forms.ToolTipIcon.Info);
        StartupLog.Write("Main window created.");

        // Show it now only when not configured to start hidden; otherwise it
        // stays hidden and the window is first displayed when the user opens
        // it from the notification area.
        if (!_host.Settings.StartMinimisedToTray)
        {
            ShowWindow();
            StartupLog.Write(
                $"Window shown. handle={new System.Windows.Interop.WindowInteropHelper(_window).Handle}");
        }
        else
            StartupLog.Write("Configured to start minimised to the notification area.");

        // Called after the window exists so that, if the tray fails, the fallback can show the
        // window and parent the message box to it.
        SetUpTray();

        if (_host.Settings.AutoStartServer)
        {
            StartupLog.Write("Auto-starting the server...");
            // Fire-and-forget; StartServerAsync catches and reports its own failures, so the
            // discarded task never faults unobserved.
            _ = StartServerAsync();
        }

        StartupLog.Write("Startup complete.");
    }

    /// <summary>
    /// Acquire the machine-wide instance lock. Continues without one if the
    /// named mutex cannot be created — a missing lock must not block startup.
    /// </summary>
    private bool TryAcquireSingleInstanceLock()
    {
        try
        {
            _instanceMutex = new Mutex(initiallyOwned: true, InstanceMutexName,
                                       out bool createdNew);
            // When the name already exists, the existing mutex is opened without ownership, and
            // createdNew being false means another instance is running.
            _ownsInstanceMutex = createdNew;
            return createdNew;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
                                   or NotSupportedException)
        {
            StartupLog.WriteException("single-instance lock (continuing without it)", ex);
            _instanceMutex = null;
            _ownsInstanceMutex = false;
            // Returning true treats a lock failure as "no other instance", so startup goes on
            // unprotected rather than aborting.
            return true;
        }
    }

    private void SetUpTray()
    {
        if (_host is null)
            return;

        try
        {
            StartupLog.Write("Creating notification-area icon...");
            _tray = new TrayManager();
            _tray.ShowRequested += ShowWindow;
            _tray.ExitRequested += () => _ = ExitApplicationAsync();
            _tray.StartRequested += () => _ = StartServerAsync();
            _tray.StopRequested += () => _ = StopServerAsync();
            _tray.OpenRequested += () => TrayManager.OpenUrl(_host.PrimaryUrl());

            // The host raises this from server threads; marshal to the UI.
            _host.StatusChanged += status => Dispatcher.Invoke(() =>
                _tray?.Update(status.State, status.Port, _host.PrimaryUrl()));
            // Initial state before any StatusChanged; no URL is passed yet.
            _tray.Update(_host.State, _host.Settings.PrimaryPort, null);
            StartupLog.Write("Notification-area icon created.");
        }
        catch (Exception ex)
        {
            StartupLog.WriteException("notification-area icon", ex);
            // Without a tray icon there is no other way back to a hidden window, so it is forced
            // visible.
            ShowWindow();
            System.Windows.MessageBox.Show(_window,
                "The notification-area icon could not be created. The main "
                + "window will stay available.\n\n" + ex.Message,
                "Tray icon unavailable", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async Task StartServerAsync()
    {
        if (_host is null) return;
        try { await _host.StartAsync(); }
        catch (Exception ex)
        {
            StartupLog.WriteException("starting the server", ex);
            // The await may resume off the UI thread, so the message box is marshalled to the
            // dispatcher.
            Dispatcher.Invoke(() => System.Windows.MessageBox.Show(_window,
                "The server could not be started.\n\n" + ex.Message,
                "Server error", MessageBoxButton.OK, MessageBoxImage.Error));
        }
    }

    private async Task StopServerAsync()
    {
        if (_host is null) return;
        try { await _host.StopAsync(); }
        catch (Exception ex)
        {
            StartupLog.WriteException("stopping the server", ex);
            Dispatcher.Invoke(() => System.Windows.MessageBox.Show(_window,
                "The server could not be stopped.\n\n" + ex.Message,
                "Server error", MessageBoxButton.OK, MessageBoxImage.Error));
        }
    }

    /// <summary>Runs in the background; a failure is logged and leaves transcoding unavailable.</summary>
    private async Task InitialiseTranscoderAsync()
    {
        if (_host is null) return;
        try { await _host.InitialiseTranscoderAsync(); }
        catch (Exception ex)
        {
            StartupLog.WriteException("initialising the transcoder", ex);
        }
    }

    /// <summary>
    /// Safe to call from any thread; tray events and the startup path both use it.
    /// </summary>
    private void ShowWindow() => Dispatcher.Invoke(() =>
    {
        if (_window is null) return;
        _window.Show();
        // Restores a minimised window, since Show alone does not un-minimise it.
        _window.WindowState = WindowState.Normal;
        _window.Activate();
    });

    private async Task ExitApplicationAsync()
    {
        if (_host is not null)
        {
            // The server is stopped before any UI is torn down.
            await _host.DisposeAsync();
            _host = null;
        }

        Dispatcher.Invoke(() =>
        {
            if (_window is not null)
            {
                // Otherwise the window's close handler would just hide it again and Shutdown would
                // leave no way back.
                _window.HideInsteadOfClose = false;   // permit the real close
                _window.Close();
                _window = null;
            }
            _tray?.Dispose();
            _tray = null;
            Shutdown();
        });
    }

    private void OnDispatcherUnhandledException(object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        StartupLog.WriteException("a UI operation", e.Exception);
        // A null window means the exception came from StartUp before the UI existed.
        if (_window is null)
        {
            // Failed during startup, before the UI was built.
            ReportFatal("a UI operation", e.Exception);
            e.Handled = true;
            return;
        }

        System.Windows.MessageBox.Show(_window,
            "An unexpected error occurred.\n\n" + e.Exception.Message +
            "\n\nDetails: " + StartupLog.FilePath,
            "Gloss Media Server", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;   // contain it; the server keeps running
    }

    private void OnDomainUnhandledException(object sender,
        UnhandledExceptionEventArgs e)
    {
        // Logged only; this event cannot stop the runtime from terminating the process.
        if (e.ExceptionObject is Exception ex)
            StartupLog.WriteException("a background operation", ex);
    }

    /// <summary>
    /// A failure during startup left the UI unusable, so the process exits.
    /// </summary>
    private void ReportFatal(string context, Exception exception)
    {
        StartupLog.WriteException(context, exception);
        System.Windows.MessageBox.Show(
            $"Gloss Media Server could not start.\n\n" +
            $"{exception.GetType().Name}: {exception.Message}\n\n" +
            $"A full report was written to:\n{StartupLog.FilePath}",
            "Startup failed", MessageBoxButton.OK, MessageBoxImage.Error);
        Shutdown(1);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        // Blocks the UI thread until disposal finishes, because OnExit cannot await. After
        // ExitApplicationAsync, _host is already null, so nothing is disposed twice.
        _host?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // ReleaseMutex must run on the thread that acquired it; OnStartup and OnExit both run on
        // the UI thread.
        if (_ownsInstanceMutex)
            _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
